/*
 * Builds and positions a hover card that describes one item. Present clears the previous content
 * and restyles the panel from the item's grade. It then rebuilds a vertical stack: a title row of
 * identity labels with an optional icon, then powers after a divider, quality, grouped stat lines,
 * and notes after a second divider. Place reads the card's combined minimum size, so it reflects
 * the new layout only after Present has run. Each control the card creates ignores the mouse, so
 * the card never takes hover away from what lies beneath it.
 */
using Godot;

namespace MirNext;

/// <summary>Hover card describing one item.</summary>
public partial class ItemCard : PanelContainer
{
    public void Present(ItemFact fact, Texture2D icon)
    {
        // A null fact only hides the card and leaves its earlier children in place.
        if (fact == null) { Visible = false; return; }

        foreach (Node child in GetChildren())
        {
            // Detaching before QueueFree takes old children out of the layout at once, so
            // ResetSize below measures only the new content.
            RemoveChild(child);
            child.QueueFree();
        }

        Color color = PlateColor(fact.Grade);
        AddThemeStyleboxOverride("panel", UiSkin.ItemPlate(color));
        AddThemeFontOverride("font", UiSkin.RegularFont());
        AddThemeColorOverride("font_color", UiSkin.Ink);
        AddThemeFontSizeOverride("font_size", 13);
        MouseFilter = MouseFilterEnum.Ignore;

        VBoxContainer content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        content.AddThemeConstantOverride("separation", 3);
        content.CustomMinimumSize = new Vector2(228f, 0f);
        AddChild(content);

        HBoxContainer title = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeConstantOverride("separation", 8);
        content.AddChild(title);
        VBoxContainer identity = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        identity.AddThemeConstantOverride("separation", 1);
        title.AddChild(identity);
        if (!string.IsNullOrEmpty(fact.Banner)) identity.AddChild(Line(fact.Banner, 12, UiSkin.Gold));
        // An empty name falls back to "Item", and both name and subtitle take the grade's color.
        identity.AddChild(Line(string.IsNullOrEmpty(fact.Name) ? "Item" : fact.Name, 16, GradeLook.Ui(fact.Grade)));
        if (!string.IsNullOrEmpty(fact.Subtitle)) identity.AddChild(Line(fact.Subtitle, 13, GradeLook.Ui(fact.Grade)));
        if (!string.IsNullOrEmpty(fact.Sale)) identity.AddChild(Line(fact.Sale, 13, UiSkin.Gold));
        if (fact.ItemLevel > 0) identity.AddChild(Line("Item level " + fact.ItemLevel, 12, UiSkin.Dim));
        // Each requirement goes through Gate, which marks it when it also appears in the fact's
        // Unmet list.
        foreach (string requirement in fact.Requirements) identity.AddChild(Gate(fact, requirement));
        if (!string.IsNullOrEmpty(fact.Element)) identity.AddChild(Line(Title(fact.Element), 12, ElementColor(fact.Element)));
        if (!string.IsNullOrEmpty(fact.SetName)) identity.AddChild(Line(fact.SetName, 12, GradeLook.Ui("set")));
        if (icon != null)
            title.AddChild(new TextureRect { Texture = icon, CustomMinimumSize = new Vector2(48f, 48f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore });

        if (fact.Powers.Count > 0)
        {
            content.AddChild(Rule(color));
            foreach (ItemStat power in fact.Powers) content.AddChild(StatRow(power, 15));
        }
        if (fact.Quality > 0)
        {
            // Clamping keeps the shown value in 1–100: 140 shows "100%", and 30 shows "30%  Poor"
            // in the low-quality color.
            int value = Mathf.Clamp(fact.Quality, 1, 100);
            string text = value + "%";
            if (value < 50) text += "  Poor";
            content.AddChild(Pair("Quality", text, 13, QualityColor(value)));
        }
        // A header is added whenever a line's group differs from the one before, starting from
        // empty, so lines in an empty group get no header. Groups A, A, B, A give three headers:
        // A, B, A.
        string group = "";
        foreach (ItemStat line in fact.Lines)
        {
            if (line.Group != group)
            {
                group = line.Group;
                content.AddChild(Line(group.ToUpperInvariant(), 11, UiSkin.Gold));
            }
            content.AddChild(StatRow(line, 13));
        }
        if (fact.Notes.Count > 0)
        {
            content.AddChild(Rule(color));
            foreach (string note in fact.Notes) content.AddChild(Gate(fact, note));
        }

        // Walks the whole new subtree once more so every control it holds ignores the mouse.
        Ignore(this);
        Visible = true;
        // Shrinks the panel to fit the new content when an earlier item left it larger.
        ResetSize();
    }

    public void Place(Vector2 mouse, Vector2 view)
    {
        Vector2 minimum = GetCombinedMinimumSize();
        // The minimum is adopted only when both sides exceed 8 px; otherwise the current Size is
        // kept.
        if (minimum.X > 8f && minimum.Y > 8f) Size = minimum;
        Vector2 point = mouse + new Vector2(16f, 18f);
        // Flips the card to the cursor's left near the right edge. For example, view 1280, mouse.X
        // 1200 and width 240 give 1216 + 240 > 1272, so X becomes 1200 − 240 − 14 = 946.
        if (point.X + Size.X > view.X - 8f) point.X = mouse.X - Size.X - 14f;
        // Near the bottom, the card sits 8 px above the edge but never higher than 8 px from the
        // top.
        if (point.Y + Size.Y > view.Y - 8f) point.Y = Mathf.Max(8f, view.Y - Size.Y - 8f);
        // Keeps an 8 px left margin after a flip for wide cards.
        if (point.X < 8f) point.X = 8f;
        Position = point;
    }

    private static void Ignore(Node node)
    {
        if (node is Control control) control.MouseFilter = MouseFilterEnum.Ignore;
        foreach (Node child in node.GetChildren()) Ignore(child);
    }

    /// <summary>
    /// An empty or "common" grade gets a fixed warm tone; every other grade uses its GradeLook
    /// color.
    /// </summary>
    private static Color PlateColor(string grade) =>
        string.IsNullOrEmpty(grade) || grade == "common" ? new Color(0.72f, 0.56f, 0.28f, 1.0f) : GradeLook.Ui(grade);

    /// <summary>
    /// Thresholds: below 50 red, 50–74 ink, 75–89 green, 90 and above gold.
    /// </summary>
    private static Color QualityColor(int quality) =>
        quality < 50 ? new Color(0.92f, 0.38f, 0.30f, 1.0f) :
        quality < 75 ? UiSkin.Ink :
        quality < 90 ? new Color(0.48f, 0.86f, 0.45f, 1.0f) :
        new Color(1.0f, 0.84f, 0.42f, 1.0f);

    private static Color ElementColor(string element)
    {
        // Matching is exact and case-sensitive, and any other element falls back to ink.
        return element switch
        {
            "fire" => new Color(1.0f, 0.48f, 0.20f, 1.0f),
            "ice" => new Color(0.50f, 0.74f, 1.0f, 1.0f),
            "lightning" => new Color(0.96f, 0.90f, 0.38f, 1.0f),
            "wind" => new Color(0.55f, 0.90f, 0.72f, 1.0f),
            "holy" => new Color(1.0f, 0.92f, 0.70f, 1.0f),
            "poison" => new Color(0.48f, 0.86f, 0.32f, 1.0f),
            _ => UiSkin.Ink,
        };
    }

    private static string Title(string value)
    {
        // Only the first character is uppercased, so "fire" becomes "Fire".
        return string.IsNullOrEmpty(value) ? "" : char.ToUpperInvariant(value[0]) + value[1..];
    }

    private static Label Gate(ItemFact fact, string text)
    {
        // A line counts as blocked only when its exact text is in Unmet; a null fact or null Unmet
        // never blocks.
        bool blocked = fact?.Unmet?.Contains(text) == true;
        Label line = Line(text, 12, blocked ? UiSkin.Blocked : UiSkin.Dim);
        if (blocked) line.AddThemeFontOverride("font", UiSkin.BoldFont());
        return line;
    }

    private static Label Line(string text, int size, Color color)
    {
        Label label = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static Control Rule(Color color)
    {
        // A 1 px divider in the plate color at 55% alpha; its width comes from the parent
        // container.
        return new ColorRect
        {
            Color = new Color(color.R, color.G, color.B, 0.55f),
            CustomMinimumSize = new Vector2(0f, 1f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    private static Control Pair(string name, string value, int size, Color valueColor)
    {
        HBoxContainer line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 8);
        Label left = Line(name, size, UiSkin.Ink);
        // The expanding name pushes the value label to the right edge.
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(left);
        line.AddChild(Line(value, size, valueColor));
        return line;
    }

    private static Control StatRow(ItemStat stat, int size)
    {
        HBoxContainer row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new TextureRect
        {
            Texture = UiIcons.ForStat(stat.Id),
            CustomMinimumSize = new Vector2(16f, 16f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        Label label = Line(stat.Label, size, UiSkin.Ink);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);
        // The value text comes from ItemText.FormatPair, built from the stat's minimum, maximum
        // and percent flag.
        row.AddChild(Line(ItemText.FormatPair(stat.Min, stat.Max, stat.Percent), size, new Color(0.97f, 0.93f, 0.84f, 1f)));
        return row;
    }
}
