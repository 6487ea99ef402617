/*
 * Draws its text centred just below the node origin at font size 15. When Bubble is set, the text
 * is white on a rounded translucent pill. Otherwise it is drawn in Ink over eight black copies
 * that form an outline. Show sets all the style fields together, hides the label when the text is
 * empty, and queues a redraw only when something changed. The label also redraws when UiSkin
 * raises TextScaleChanged: it subscribes in the constructor and unsubscribes when it leaves the
 * tree.
 */
using Godot;

namespace MirNext;

/// A small world-space text label for player names, monster nameplates and item
/// drop labels, drawn with a black outline or inside a rounded tint bubble.
public partial class WorldName : Node2D
{
    public string Text = "";
    public Color Ink = Colors.White;
    public bool Outlined;     // black outline around the text

    public bool Bubble;       // rounded tint pill with dark border
    StyleBoxFlat bubble;

    public WorldName()
    {
        TextureFilter = TextureFilterEnum.Linear;
        UiSkin.TextScaleChanged += QueueRedraw;
    }
    public override void _ExitTree() => UiSkin.TextScaleChanged -= QueueRedraw;

    public override void _Draw()
    {
        if (string.IsNullOrEmpty(Text)) return;
        Font f = UiSkin.RegularFont();
        float scale = UiSkin.DeviceScale(this);
        // Half the measured width is used as the left offset to centre the text; y 4.8 is the
        // baseline, just below the origin.
        float tw = f.GetStringSize(Text, HorizontalAlignment.Left, -1, 15).X;
        // Snapping to device pixels keeps the glyph edges sharp at fractional scales.
        Vector2 pos = UiSkin.SnapToDevice(new(-tw * 0.5f, 4.8f), scale);
        if (Bubble)
        {
            float asc = f.GetAscent(15), desc = f.GetDescent(15);
            // pos.Y is the baseline, so the pill top is 3 px above the ascent. The pill pads 8 px
            // left and right and spans ascent plus descent plus 6.
            Rect2 pill = new(pos.X - 8f, pos.Y - asc - 3f, tw + 16f, asc + desc + 6f);
            pill.Position = UiSkin.SnapToDevice(pill.Position, scale);
            pill.Size = UiSkin.SnapToDevice(pill.Size, scale);
            // Created on first use and then reused on every draw.
            bubble ??= new StyleBoxFlat { BgColor = new Color(0.16f, 0.16f, 0.17f, 0.78f), BorderColor = new Color(0, 0, 0, 0.40f) };
            bubble.SetBorderWidthAll(1);
            // A radius of half the height gives round ends, with 4 as the minimum.
            bubble.SetCornerRadiusAll(Mathf.Max(4, Mathf.RoundToInt(pill.Size.Y * 0.5f)));
            bubble.Draw(GetCanvasItem(), pill);
            DrawString(f, pos, Text, HorizontalAlignment.Left, -1, 15, Colors.White, oversampling: scale);
            return;
        }
        // Each outline copy is offset by one device pixel; at scale 2 that is 0.5 units.
        float shadowStep = 1f / scale;
        Color dark = new(0, 0, 0, 1f);
        for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
        {
            if (dx == 0 && dy == 0) continue;
            DrawString(f, pos + new Vector2(dx * shadowStep, dy * shadowStep), Text,
                HorizontalAlignment.Left, -1, 15, dark, oversampling: scale);
        }
        DrawString(f, pos, Text, HorizontalAlignment.Left, -1, 15, Ink, oversampling: scale);
    }

    /// Set text + style and show/hide; redraws only when something changed.
    public void Show(string text, Color ink, bool shown, bool outlined, bool bubble = false)
    {
        // Visibility is not part of this check, because hiding or showing needs no redraw.
        bool changed = text != Text || ink != Ink || outlined != Outlined || bubble != Bubble;
        Text = text ?? "";
        Ink = ink;
        Outlined = outlined;
        Bubble = bubble;
        Visible = shown && Text.Length > 0;
        if (changed) QueueRedraw();
    }
}
