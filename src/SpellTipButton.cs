using System;
using Godot;

namespace MirNext
{
    // A button whose hover tips can carry a line naming this spell's element
    // beside that element's icon. Godot renders the tooltip string as a plain
    // Label, so the icon and its tint only appear when the button supplies its
    // own tooltip content — which is all this changes.
    public partial class SpellTipButton : Button
    {
        // The element of the hit this spell deals. Empty for a spell that deals
        // none — a heal, a summon, a raised guard — so no line gets an icon.
        public string HitElement = "";

        /// <summary>
        /// The tooltip text is split on newlines and empty lines are dropped. The first line that
        /// is kept is gold and the rest use ink. A null string gives an empty panel.
        /// </summary>
        public override Control _MakeCustomTooltip(string forText)
        {
            var tooltip = new VBoxContainer();
            tooltip.AddThemeConstantOverride("separation", 2);
            tooltip.MouseFilter = MouseFilterEnum.Ignore;

            // An empty or null HitElement gives "", so the check below never adds an icon.
            string element = PrettyElement(HitElement);
            bool first = true;
            foreach (string line in (forText ?? "").Split('\n'))
            {
                if (line.Length == 0) continue;
                var label = new Label { Text = line, MouseFilter = MouseFilterEnum.Ignore };
                label.AddThemeFontOverride("font", UiSkin.RegularFont());
                label.AddThemeFontSizeOverride("font_size", 13);
                // The first kept line is gold even when it is also the element line.
                label.AddThemeColorOverride("font_color", first ? UiSkin.Gold : UiSkin.Ink);
                first = false;

                // The line naming the element gets the element's own icon in
                // front of it.
                if (element != "" && line == element)
                {
                    var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
                    row.AddThemeConstantOverride("separation", 4);
                    // The icon keeps its aspect inside a 16×16 minimum box, whatever the texture's
                    // own size.
                    row.AddChild(new TextureRect
                    {
                        Texture = UiIcons.ForStat(StatOf(HitElement)),
                        CustomMinimumSize = new Vector2(16, 16),
                        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                        MouseFilter = MouseFilterEnum.Ignore,
                    });
                    // Centres the text against the icon in the row.
                    label.VerticalAlignment = VerticalAlignment.Center;
                    row.AddChild(label);
                    tooltip.AddChild(row);
                }
                else tooltip.AddChild(label);
            }

            var style = new StyleBoxFlat { BgColor = new Color(0.10f, 0.07f, 0.04f, 0.98f), BorderColor = UiSkin.Gold };
            style.SetBorderWidthAll(1);
            style.SetContentMarginAll(8);
            style.SetCornerRadiusAll(4);

            // Every node in the tooltip ignores the mouse.
            var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            panel.AddThemeStyleboxOverride("panel", style);
            panel.AddChild(tooltip);
            return panel;
        }

        // "wind" → "Wind" — the wire element is lower-case.
        public static string PrettyElement(string element)
        {
            if (string.IsNullOrEmpty(element)) return "";
            element = element.ToLowerInvariant();
            // Only the first character is upper-cased. For example, "FIRE" and "fire" both give
            // "Fire".
            return char.ToUpperInvariant(element[0]) + element.Substring(1);
        }

        // element → status key whose icon stands for it.
        private static string StatOf(string element)
        {
            // Physical and any unknown element share the attack-power icon. Null is treated as
            // empty, which also falls to the default.
            switch ((element ?? "").ToLowerInvariant())
            {
                case "fire": return "fireDamage";
                case "ice": return "iceDamage";
                case "lightning": return "lightningDamage";
                case "wind": return "windDamage";
                case "holy": return "holyDamage";
                case "poison": return "poisonDamage";
                case "physical": return "attackPower";
                default: return "attackPower";
            }
        }
    }
}
