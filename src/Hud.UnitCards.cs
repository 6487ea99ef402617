using System;
using System.Collections.Generic;
using Godot;

namespace MirNext
{
    // Party-style unit cards (you / target) drawn with the shared UiSkin look:
    // name, class portrait plate, HP/MP meters, resistances and auras.
    public partial class Hud : CanvasLayer
    {
        void Paint(UiWindow window, UnitCard card, UnitView unit, bool required)
        {
            if (window == null || card == null) return;
            bool has = unit != null && !string.IsNullOrEmpty(unit.Name);
            // A required window stays visible with no unit; its labels keep whatever was painted
            // last, because painting stops on the next line.
            window.Visible = required || has;
            if (!has) return;
            card.Name.Text = unit.Name;
            // The aura sheet supplies the life state, the resistances and a
            // level that overrides the unit's own when present.
            AuraLook.Sheet sheet = AuraLook.ReadSheet(unit.Ailment);
            // A sheet level of 0 or less falls back to the unit's own level.
            int level = sheet.Level > 0 ? sheet.Level : unit.Level;
            // A level of 0 or less leaves the level text blank instead of showing "Lv 0".
            card.Level.Text = level > 0 ? "Lv " + level : "";
            PaintLife(card, sheet.Life);
            card.HpFill.Show(unit.Hp, unit.MaxHp, UiSkin.Health);
            bool mpVisible = unit.MaxMp > 0;
            card.MpRow.Visible = mpVisible;
            if (mpVisible) card.MpFill.Show(unit.Mp, unit.MaxMp, UiSkin.Mana);
            card.Portrait.Visible = unit.Portrait;
            if (unit.Portrait) {
                card.Letter.Text = Mark(unit.ClassId, unit.Name);
                card.PortraitPlate.BgColor = ClassColor(unit.ClassId);
            }
            // A classless unit returns an empty lean signature, so switching between classed and
            // classless units changes the fit signature and forces a refit.
            string leanSig = unit.Leans ? PaintResists(card, sheet) : HideResists(card);
            string auraSig = PaintAuras(card, unit.Ailment);
            // The aura plate is hidden when no auras are parsed, so a bare chip never shows empty.
            if (card.AuraPlate != null) card.AuraPlate.Visible = !string.IsNullOrEmpty(auraSig);
            // Bare mode is a live switch: the chrome is re-applied whenever
            // the option changes.
            string chromeSig = PartyViewOptions.Bare ? "bare" : "plate";
            if (card.ChromeSig != chromeSig) {
                card.ChromeSig = chromeSig;
                ApplyBare(window, card);
            }
            // Refit only when sizing inputs changed; deferred so the label sizes
            // (name / level / resists / auras) have settled before FitContents.
            string sig = level + "|" + sheet.Life + "|" + (mpVisible ? 1 : 0)
                + "|" + (unit.Portrait ? 1 : 0) + "|" + leanSig + "|" + auraSig + "|" + chromeSig;
            // The signature covers every input that changes the card's size, so health and mana
            // changes alone never trigger FitContents.
            if (sig != card.FitSig) {
                card.FitSig = sig;
                Callable.From(window.FitContents).CallDeferred();
            }
        }

        // Live chrome refit after a settings toggle: both unit windows re-apply
        // their chrome and the cached frame signature is invalidated.
        public void ApplyPartyChrome()
        {
            // Only the party card's title is checked here; ApplyBare returns early by itself if
            // the target window or card is missing.
            if (partyWindow == null || partyCard?.Title == null) return;
            ApplyBare(partyWindow, partyCard);
            ApplyBare(targetWindow, targetCard);
            // Clearing frameSig makes the following PaintParty redraw even if no party data
            // changed.
            frameSig = "";
            PaintParty();
        }

        // Bare-mode chrome for one unit window: in bare mode the title locks
        // movement and the window drops its chrome; in plate mode the lock is
        // restored and the chrome returns. The size is refit either way.
        static void ApplyBare(UiWindow window, UnitCard card)
        {
            if (window == null || card?.Title == null) return;
            // This keeps ChromeSig in step so Paint does not apply the same chrome a second time.
            card.ChromeSig = PartyViewOptions.Bare ? "bare" : "plate";
            if (PartyViewOptions.Bare) window.MoveLock(card.Title);
            else window.RestoreLock();
            window.SetChrome(!PartyViewOptions.Bare);
            // Bare: chips show as translucent dark boxes hugging their labels;
            // plate: plain labels over skin.
            card.TitlePlate?.AddThemeStyleboxOverride("panel",
                PartyViewOptions.Bare ? PartyChipBox() : new StyleBoxEmpty());
            card.AuraPlate?.AddThemeStyleboxOverride("panel",
                PartyViewOptions.Bare ? PartyChipBox() : new StyleBoxEmpty());
            // Clearing FitSig makes the next Paint refit as well, since chrome changes the
            // window's outer size.
            card.FitSig = "";
            Callable.From(window.FitContents).CallDeferred();
        }

        static StyleBox PartyChipBox()
        {
            var box = new StyleBoxFlat { BgColor = new Color(0.04f, 0.035f, 0.03f, 0.78f) };
            box.ContentMarginLeft = box.ContentMarginRight = 4f;
            box.ContentMarginTop = box.ContentMarginBottom = 1f;
            box.SetCornerRadiusAll(4);
            return box;
        }

        // Attack-mode caption on its button.
        public void SetAttackMode(string mode)
        {
            if (attackMode == null) return;
            // Any unrecognized mode, including null, is captioned as "Peaceful".
            attackMode.Text = mode switch {
                "group" => "Group",
                "guild" => "Guild",
                "wanted" => "Wanted",
                "all" => "All",
                _ => "Peaceful",
            };
        }

        // Wanted vs friendly caption, tinted red when wanted.
        public void SetWantedStatus(bool wanted)
        {
            if (wantedCaption == null) return;
            wantedCaption.Text = wanted ? "Wanted" : "Friendly";
            wantedCaption.AddThemeColorOverride("font_color",
                wanted ? new Color(1f, 0.38f, 0.28f) : new Color(0.78f, 0.7f, 0.42f));
        }

        // Popup of the five modes placed just above the button; the pick is
        // raised through AttackModePicked.
        void ShowAttackModes()
        {
            if (attackMode == null) return;
            var menu = new PopupMenu();
            attackMode.AddChild(menu);
            string[] labels = { "Peaceful", "Group", "Guild", "Wanted", "All" };
            string[] modes = { "peaceful", "group", "guild", "wanted", "all" };
            // Each item id equals its index, which IdPressed uses to look up the mode string.
            for (int i = 0; i < labels.Length; i++) menu.AddItem(labels[i], i);
            menu.IdPressed += id => {
                if (id >= 0 && id < modes.Length) AttackModePicked?.Invoke(modes[id]);
                menu.QueueFree();
            };
            // The menu is freed whether a mode is picked or it is dismissed, so each click builds
            // a new one.
            menu.PopupHide += () => menu.QueueFree();
            Rect2 rect = attackMode.GetGlobalRect();
            menu.Popup(new Rect2I((int)rect.Position.X, (int)rect.Position.Y, 96, 0));
            // The popup's height is only known after Popup, so the menu first opens at the
            // button's top-left with height 0 and is moved above the button one frame later. For
            // example, with the button at y=500 and a 120-pixel menu, the menu lands at y=378.
            Callable.From(() => {
                // The button or the menu can be freed before the deferred call runs.
                if (!GodotObject.IsInstanceValid(menu) || !GodotObject.IsInstanceValid(attackMode)) return;
                Rect2 slot = attackMode.GetGlobalRect();
                menu.Position = new Vector2I((int)slot.Position.X,
                    (int)slot.Position.Y - menu.Size.Y - 2);
            }).CallDeferred();
        }

        // Classless leans hide the band and reset its signature; classed units
        // wear a class letter inside a class-colored portrait plate.
        static string HideResists(UnitCard card)
        {
            card.Leans.Visible = false;
            card.LeanSig = "";
            return "";
        }

        /// <summary>
        /// Known classes get a two-letter mark. Any other class takes the name's first letter in
        /// upper case, or "?" when the name is empty.
        /// </summary>
        static string Mark(string classId, string name) => classId switch {
            "warrior" => "Wa", "wizard" => "Wi", "taoist" => "Ta",
            "assassin" => "As", "archer" => "Ar",
            _ => string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant(),
        };

        // Muted class-ink panel colors.
        static Color ClassColor(string classId) => classId switch {
            "warrior" => new Color(0.48f, 0.20f, 0.14f),
            "wizard" => new Color(0.16f, 0.24f, 0.52f),
            "taoist" => new Color(0.14f, 0.38f, 0.24f),
            "assassin" => new Color(0.32f, 0.16f, 0.40f),
            "archer" => new Color(0.42f, 0.32f, 0.12f),
            _ => new Color(0.22f, 0.2f, 0.16f),
        };

        // Element resistance lines under each unit's stats: signed values
        // rendered in plain words.
        // Labels are rebuilt only when the signature differs from the cached
        // `LeanSig`; the built signature is returned.
        static string PaintResists(UnitCard card, AuraLook.Sheet sheet)
        {
            var lines = new List<(string Text, Color Color)>();
            AddResistLine(lines, "Fire", sheet.Fire, new Color(1f, 0.55f, 0.28f));
            AddResistLine(lines, "Ice", sheet.Ice, new Color(0.55f, 0.82f, 1f));
            AddResistLine(lines, "Lightning", sheet.Lightning, new Color(0.95f, 0.9f, 0.4f));
            AddResistLine(lines, "Wind", sheet.Wind, new Color(0.6f, 0.9f, 0.62f));
            AddResistLine(lines, "Holy", sheet.Holy, new Color(1f, 0.9f, 0.55f));
            AddResistLine(lines, "Poison", sheet.Poison, new Color(0.55f, 0.9f, 0.4f));
            // Each element always uses the same color, so the line texts alone identify the band's
            // content.
            string sig = string.Join("|", lines.ConvertAll(line => line.Text));
            // Visibility is set before the signature check so the band still shows or hides when
            // its content is unchanged.
            card.Leans.Visible = lines.Count > 0;
            if (sig == card.LeanSig) return sig;
            card.LeanSig = sig;
            // Old labels are queued for freeing rather than removed at once, so they stay in the
            // tree until the end of the frame.
            foreach (var child in card.Leans.GetChildren(false)) child.QueueFree();
            foreach (var line in lines) {
                var label = new Label {
                    Text = line.Text,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                label.AddThemeFontSizeOverride("font_size", 11);
                label.AddThemeColorOverride("font_color", line.Color);
                card.Leans.AddChild(label);
            }
            return sig;
        }

        // Life state line ("alive"/"undead") above the resistances; hidden
        // when unknown.
        static void PaintLife(UnitCard card, string life)
        {
            // A card without a life label skips this line completely.
            if (card.Life == null) return;
            if (life == "undead") {
                card.Life.Visible = true;
                card.Life.Text = "Undead";
                card.Life.AddThemeColorOverride("font_color", new Color(0.72f, 0.7f, 0.78f));
            } else if (life == "alive") {
                card.Life.Visible = true;
                card.Life.Text = "Alive";
                card.Life.AddThemeColorOverride("font_color", new Color(0.45f, 0.78f, 0.48f));
            } else {
                // Unknown or empty life states hide the line and clear its text.
                card.Life.Visible = false;
                card.Life.Text = "";
            }
        }

        static void AddResistLine(List<(string, Color)> lines, string element, int value, Color color)
        {
            // A zero resistance adds no line, so a sheet with all zeros yields an empty band and
            // an empty signature.
            if (value == 0) return;
            int magnitude = Math.Abs(value);
            // A magnitude of 1–19 reads "Slightly", 20–49 "Moderately" and 50 or more "Heavily".
            // For example, -35 gives "Moderately Fire Weak".
            string degree = magnitude < 20 ? "Slightly" : magnitude < 50 ? "Moderately" : "Heavily";
            string quality = value > 0 ? "Resistant" : "Weak";
            lines.Add(($"{degree} {element} {quality}", color));
        }

        // Aura icons with a hover caption (title + detail). Returns the
        // signature of that state, which is compared against the card's cached
        // `AuraSig`.
        static string PaintAuras(UnitCard card, string raw)
        {
            // The parsed list drives both the signature and the icons, so both follow the same
            // order.
            List<AuraView> parsed = AuraLook.Parse(raw);
            string[] pieces = new string[parsed.Count];
            for (int i = 0; i < parsed.Count; i++) {
                AuraView view = parsed[i];
                // Seconds is part of the signature, so the icons are rebuilt every time a
                // remaining duration changes, not only when auras are added or removed.
                pieces[i] = view.Kind + ":" + view.Name + ":" + view.Seconds + ":" + view.Power;
            }
            string sig = string.Join("|", pieces);
            if (sig == card.AuraSig) return sig; // no change
            card.AuraSig = sig;
            foreach (var child in card.Auras.GetChildren(false)) child.QueueFree();
            foreach (AuraView aura in parsed) {
                var icon = new TextureRect {
                    Texture = AuraLook.Icon(aura.Name),
                    CustomMinimumSize = new Vector2(22, 22),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                    MouseFilter = Control.MouseFilterEnum.Stop,
                    TooltipText = AuraLook.Title(aura.Name) + "\n" + AuraLook.Detail(aura),
                };
                card.Auras.AddChild(icon);
            }
            return sig;
        }
    }
}
