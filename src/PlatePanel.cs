using System;
using System.Collections.Generic;
using Godot;

namespace MirNext;

/// <summary>The carved-stone panel plate: a layered bronze outline around a tiled stone fill.
///
/// Use for FILLED panels (bag, tabs, trays, info popup). Transparent rows get the bevel via
/// PlateArt.Tray instead. The user's panel opacity sets the fill alpha and follows changes to it.
/// </summary>
public partial class PlatePanel : PanelContainer
{
    private float alpha = 0.92f;

    /// <summary>Fill tile alpha; 0 = the fill-less glass look (bevel and rivets only).</summary>
    public float Alpha { get => alpha; set { alpha = value; QueueRedraw(); } }

    /// <summary>Corner rivets: for top-level frames (bag, tabs), off for stacked rows.</summary>
    public bool Rivets { get; set; }

    public PlatePanel(int margin = 8)
    {
        AddThemeStyleboxOverride("panel", UiSkin.PlateMargins(margin));
        // Set through the property so the first draw is queued with the user's opacity.
        Alpha = UiLook.PanelOpacity;
        // The static event holds this panel; the handler is removed in _ExitTree, so a panel that
        // leaves the tree stops following opacity changes.
        UiLook.Changed += OnLookChanged;
    }

    public override void _ExitTree()
    {
        UiLook.Changed -= OnLookChanged;
        base._ExitTree();
    }

    private void OnLookChanged() => Alpha = UiLook.PanelOpacity;

    public override void _Draw()
        => PlateArt.Plate(this, new Rect2(Vector2.Zero, Size), 6f, alpha, Rivets, true);
}

/// <summary>The shared carved-plate art: reusable pieces (plate, tray, bevel, rivets) for plain
/// Controls and the PlatePanel frames.</summary>
public static class PlateArt
{
    public static readonly Color Bronze = new(0.36f, 0.26f, 0.12f, 1f);
    public static readonly Color BrightGold = new(0.88f, 0.7f, 0.36f, 1f);
    private const float TileSpan = 220f;
    private static Texture2D tile;
    private static bool tileTried;

    public static Texture2D Tile()
    {
        // The flag, not a null check, guards the load, so a missing tile is looked up only once
        // and later calls return null at once.
        if (!tileTried)
        {
            tileTried = true;
            tile = HudArt.PlateTile();
        }

        return tile;
    }

    /// <summary>Plates draw their own polygons, so the item needs TextureRepeat for the stone tile
    /// to wrap instead of stretching across the plate.</summary>
    public static void Prepare(CanvasItem item)
    {
        if (item.TextureRepeat != CanvasItem.TextureRepeatEnum.Enabled)
            item.TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled;
    }

    /// <summary>Soft two-pass drop shadow under the outline.</summary>
    public static void Shadow(CanvasItem item, List<Vector2> outline)
    {
        // The deeper, darker pass goes first so the lighter close pass is painted over it.
        item.DrawColoredPolygon(Shift(outline, new Vector2(0, 3)).ToArray(),
            new Color(0, 0, 0, 0.42f));
        item.DrawColoredPolygon(Shift(outline, new Vector2(0, 1.5f)).ToArray(),
            new Color(0, 0, 0, 0.3f));
    }

    public static void Fill(CanvasItem item, List<Vector2> outline, float height, float alpha,
        float lift = 1f)
    {
        Texture2D t = Tile();
        Vector2[] pts = outline.ToArray();
        var colors = new Color[pts.Length];
        var uv = new Vector2[pts.Length];
        // Clamped to at least 1 so the Y / height ratio below never divides by zero on a flat
        // rect.
        height = Mathf.Max(1f, height);
        for (int i = 0; i < pts.Length; i++)
        {
            // Vertex tint runs from 2.1 at the top edge to 1.25 at the bottom, lighting the plate
            // from above; points outside the rect are clamped to the end values.
            float v = Mathf.Lerp(2.1f, 1.25f, Mathf.Clamp(pts[i].Y / height, 0f, 1f)) * lift;
            colors[i] = new Color(v * 1.04f, v, v * 0.92f, alpha);

            // The art tile is 220px world scale: world position / 220 == uv, so the pattern never
            // resizes with the plate.
            uv[i] = pts[i] / TileSpan;
        }

        if (t != null)
        {
            item.DrawPolygon(pts, colors, uv, t);
        }
        else
        {
            // With no tile texture the tint is scaled down to a near-black stone tone; at the top
            // that gives about 0.098, 0.076, 0.058 before lift.
            for (int i = 0; i < colors.Length; i++)
                colors[i] = new Color(0.045f * colors[i].R, 0.036f * colors[i].G,
                    0.030f * colors[i].B, alpha);
            item.DrawPolygon(pts, colors);
        }
    }

    /// <summary>Layered bezel: bronze frame, bright gold inner, dark undercut, faint
    /// top glint.</summary>
    public static void Bevel(CanvasItem item, List<Vector2> outline,
        Func<float, List<Vector2>> inset)
    {
        item.DrawPolyline(Closed(outline), Bronze, 2.6f, true);
        item.DrawPolyline(Closed(inset(1.5f)), BrightGold, 1.2f, true);
        item.DrawPolyline(Closed(inset(3.5f)), new Color(0, 0, 0, 0.55f), 1.2f, true);
        item.DrawPolyline(Closed(inset(4.5f)), new Color(1f, 0.9f, 0.7f, 0.07f), 1f, true);
    }

    public static void Rivet(CanvasItem item, Vector2 at)
    {
        item.DrawCircle(at + new Vector2(0.6f, 0.9f), 4.2f, new Color(0, 0, 0, 0.6f));
        item.DrawCircle(at, 3.6f, new Color(0.30f, 0.22f, 0.10f, 1f));
        item.DrawCircle(at, 2.8f, new Color(0.62f, 0.48f, 0.24f, 1f));
        item.DrawCircle(at + new Vector2(-0.9f, -1f), 1.1f, new Color(0.98f, 0.90f, 0.66f, 0.85f));
    }

    /// <summary>Recessed rounded well for equipment slots and sell trays.</summary>
    public static void Tray(CanvasItem item, Rect2 rect)
    {
        var box = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.38f),
            BorderColor = new Color(0, 0, 0, 0.5f) };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(4);
        box.Draw(item.GetCanvasItem(), rect);
        item.DrawLine(new Vector2(rect.Position.X + 4, rect.End.Y - 0.5f),
            new Vector2(rect.End.X - 4, rect.End.Y - 0.5f),
            new Color(1f, 0.86f, 0.6f, 0.14f), 1f, true);
    }

    /// <summary>Rounded-rect plate: shadow + stoneware + bevel + optional corner rivets.</summary>
    public static void Plate(CanvasItem item, Rect2 rect, float radius, float alpha,
        bool rivets, bool shadow = true)
    {
        // Below 8px the insets of the bevel (up to 5.5px) would cross over, so nothing is drawn.
        if (rect.Size.X < 8f || rect.Size.Y < 8f)
            return; // no room for fill and bevel

        Prepare(item);
        // Grown in by 1px so the 2.6px bronze stroke and the shadow stay inside the control's
        // rect.
        var outline = RoundRect(rect.Grow(-1f), radius);
        if (shadow)
            Shadow(item, outline);
        Fill(item, outline, rect.Size.Y, alpha);
        // Each bevel ring shrinks the radius by its inset so the rings stay parallel; the floor of
        // 1 keeps a tiny radius from going zero or negative.
        Bevel(item, outline, d => RoundRect(rect.Grow(-1f - d), Mathf.Max(1f, radius - d)));
        // Rivets sit 8.5px in from each corner, so small rects skip them to keep them off the
        // bevel and each other.
        if (rivets && rect.Size.X > 60f && rect.Size.Y > 40f)
        {
            Rivet(item, rect.Position + new Vector2(8.5f, 8.5f));
            Rivet(item, new Vector2(rect.End.X - 8.5f, rect.Position.Y + 8.5f));
            Rivet(item, new Vector2(rect.Position.X + 8.5f, rect.End.Y - 8.5f));
            Rivet(item, rect.End - new Vector2(8.5f, 8.5f));
        }
    }

    public static Vector2[] Closed(List<Vector2> pts)
    {
        // Repeats the first point at the end so DrawPolyline closes the loop.
        var arr = new Vector2[pts.Count + 1];
        pts.CopyTo(arr);
        arr[^1] = pts[0];
        return arr;
    }

    public static List<Vector2> Shift(List<Vector2> pts, Vector2 by)
    {
        var moved = new List<Vector2>(pts.Count);
        foreach (Vector2 p in pts)
            moved.Add(p + by);
        return moved;
    }

    public static List<Vector2> RoundRect(Rect2 rect, float radius)
    {
        // The radius is capped at 45% of the shorter side so the two arcs on that side never
        // overlap; a 10px-high rect gets at most r = 4.5.
        float r = Mathf.Min(radius, Mathf.Min(rect.Size.X, rect.Size.Y) * 0.45f);
        var pts = new List<Vector2>();
        // Corners run clockwise in screen space from top-left, each a quarter sweep, so the points
        // form one closed outline for the polygon calls.
        Arc(pts, new Vector2(rect.Position.X + r, rect.Position.Y + r),
            r, Mathf.Pi, Mathf.Pi / 2f);
        Arc(pts, new Vector2(rect.End.X - r, rect.Position.Y + r),
            r, -Mathf.Pi / 2f, Mathf.Pi / 2f);
        Arc(pts, new Vector2(rect.End.X - r, rect.End.Y - r),
            r, 0f, Mathf.Pi / 2f);
        Arc(pts, new Vector2(rect.Position.X + r, rect.End.Y - r),
            r, Mathf.Pi / 2f, Mathf.Pi / 2f);
        return pts;
    }

    public static void Arc(List<Vector2> pts, Vector2 center, float radius,
        float from, float sweep, int steps = 7)
    {
        // Inclusive bound adds steps + 1 points per arc, so each corner's end touches the next
        // edge; 4 corners give 32 points.
        for (int i = 0; i <= steps; i++)
        {
            float a = from + sweep * ((float)i / steps);
            pts.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
        }
    }
}
