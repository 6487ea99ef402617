/*
 * Draws a horizontal progress bar in _Draw from a ratio held between 0 and 1. It is either one
 * sunken well with a proportional fill, or ten equal cells that each fill from their share of the
 * ratio. Setting Ratio or Ink queues a redraw. Setting Segments does not, so that change shows at
 * the next redraw.
 */
using Godot;

namespace MirNext;

/// <summary>
/// Experience meter drawn with rounded style boxes: a sunken dark well with a gold
/// fill clipped to the progress ratio. With `Segments` on, the bar is split into
/// ten cells that fill one after another.
/// </summary>
public partial class ExpMeter : Control
{
    private float ratio;
    public bool Segments { get; set; } = true;

    public float Ratio
    {
        get => ratio;
        // Clamping here lets _Draw trust ratio, so 1.4 is stored as 1 and -0.2 as 0.
        set { ratio = Mathf.Clamp(value, 0f, 1f); QueueRedraw(); }
    }

    private Color ink = new(0.86f, 0.68f, 0.28f, 1f);
    public Color Ink { get => ink; set { ink = value; QueueRedraw(); } }

    public override void _Draw()
    {
        Color base_ = new(0.14f, 0.11f, 0.08f, 1f);
        // The bar is inset one pixel from the top and kept at least 3 pixels high even when the
        // control is shorter.
        Rect2 meter = new(0, 1, Size.X, Mathf.Max(3f, Size.Y - 2f));
        if (!Segments)
        {
            DrawRound(meter, base_, sunken: true);
            if (ratio > 0f)
                DrawFill(new Rect2(meter.Position, new Vector2(Mathf.Max(1f, meter.Size.X * ratio), meter.Size.Y)),
                    ratio < 0.999f);
            return;
        }
        const int cells = 10;
        float gap = 2f;
        // At width 200 each cell is (200 - 18) / 10 = 18.2 pixels; below width 28 the cell is
        // under 1 and nothing is drawn.
        float cell = (meter.Size.X - gap * (cells - 1)) / cells;
        if (cell < 1f) return;
        float fill = ratio * cells;
        for (int i = 0; i < cells; i++)
        {
            Rect2 r = new(i * (cell + gap), meter.Position.Y, cell, meter.Size.Y);
            DrawRound(r, base_, sunken: true);
            // With ratio 0.37, fill is 3.7: cells 0 to 2 get f = 1, cell 3 gets 0.7 with a head,
            // and the rest stay empty.
            float f = Mathf.Clamp(fill - i, 0f, 1f);
            if (f <= 0f) continue;
            DrawFill(new Rect2(r.Position, new Vector2(Mathf.Max(1f, r.Size.X * f), r.Size.Y)),
                f < 0.999f);
        }
    }

    private void DrawFill(Rect2 rect, bool head)
    {
        DrawRound(rect, ink, sunken: false);
        float gloss = Mathf.Max(1f, Mathf.Floor(rect.Size.Y * 0.45f));
        // The gloss band is 45% of the fill height (at least 1) and inset a pixel each side, so
        // fills under 3 pixels wide get none.
        Rect2 band = new(rect.Position.X + 1, rect.Position.Y + 1,
            Mathf.Max(0f, rect.Size.X - 2), gloss);
        if (band.Size.X >= 1f)
            DrawRect(band, new Color(1f, 1f, 1f, 0.22f));
        if (head && rect.Size.X > 3f)
        {
            Color tip = new(ink.R + 0.3f, ink.G + 0.3f, ink.B + 0.2f, 0.9f);
            DrawRect(new Rect2(rect.End.X - 1.5f, rect.Position.Y, 1.5f, rect.Size.Y), tip);
        }
    }

    private void DrawRound(Rect2 rect, Color color, bool sunken)
    {
        if (rect.Size.X < 1f || rect.Size.Y < 1f) return;
        StyleBoxFlat box = new() { BgColor = color };
        // A 4-pixel-tall rect gives 4 * 0.45 = 1.8, rounded to a radius of 2; the result always
        // stays between 1 and 3.
        int r = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(3f,
            Mathf.Min(rect.Size.Y, rect.Size.X) * 0.45f)), 1, 3);
        box.SetCornerRadiusAll(r);
        if (sunken)
        {
            box.BorderColor = new Color(0, 0, 0, 0.55f);
            box.SetBorderWidth(Side.Top, 1);
        }
        box.Draw(GetCanvasItem(), rect);
    }
}
