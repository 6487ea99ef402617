/*
 * Draws raw icon frames from MapLinkIcon.mir at a requested size, and draws the compass chart into
 * a rounded board. MapLinkArt opens the library on first need and caches each frame by index.
 * MapChartView hashes its view state every frame and redraws only when it changes. A redraw maps
 * the chart texture onto a rounded polygon, then lays five fading shadow rings and a gold rim over
 * it.
 */
using System.Collections.Generic;
using Godot;

namespace MirNext;

// Raw Mir3 portal/ship icons from MapLinkIcon.mir.
internal static class MapLinkArt
{
    public const int Cave = 6, Door = 7, Ship = 127;

    static MirLib lib;
    static bool missing;
    static readonly Dictionary<int, Texture2D> frames = new();

    /// <summary>
    /// Scales the frame so its longer side is pixels long and centres it on at. For example, a
    /// 40x20 frame at pixels 16 gives scale 0.4 and a 16x8 rect starting at at minus (8,4). Returns
    /// false when nothing was drawn.
    /// </summary>
    public static bool Draw(CanvasItem item, Vector2 at, int index, float pixels)
    {
        if (index < 0) return false;
        var texture = Frame(index);
        if (texture is null) return false;
        var size = texture.GetSize();
        var longest = Mathf.Max(size.X, size.Y);
        if (longest < 1) return false;
        var scale = pixels / longest;
        var drawn = new Vector2(size.X * scale, size.Y * scale);
        item.DrawTextureRect(texture, new Rect2(at - drawn * 0.5f, drawn), false);
        return true;
    }

    static Texture2D Frame(int index)
    {
        // Null results are cached too, so a frame that failed to load is not fetched again.
        if (frames.TryGetValue(index, out var cached)) return cached;
        // Once the library has failed to open, every uncached index returns null without another
        // attempt.
        if (missing) return null;
        lib ??= MirLib.Open("MapLinkIcon.mir");
        if (lib is null) { missing = true; return null; }
        cached = lib.Frame(index)?.Texture;
        frames[index] = cached;
        return cached;
    }
}

// The compass map: the current chart drawn into a rounded board with an inner shadow and a gold rim,
// redrawn only when the view changes.
public partial class MapChartView : Control
{
    public MapMarks Marks;
    int seen = int.MinValue;

    /// <summary>
    /// Folds every input of the drawing into one hash and queues a redraw only when it differs from
    /// the last one seen.
    /// </summary>
    public override void _Process(double dt)
    {
        if (Marks is null || !IsVisibleInTree()) return;
        var key = System.HashCode.Combine(Marks.Chart, Marks.MapW, Marks.MapH, Marks.Zoom, Marks.HasPan);
        key = System.HashCode.Combine(key, Marks.Pan.X, Marks.Pan.Y, Size.X, Size.Y);
        if (key == seen) return;
        seen = key;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (Marks?.Chart is null || Size.X < 8 || Size.Y < 8 || !Marks.View(out var sx, out var sy, out var sw, out var sh)) return;
        if (sw < 1 || sh < 1) return;
        var rim = new Rect2(0.5f, 0.5f, Mathf.Max(1, Size.X - 1), Mathf.Max(1, Size.Y - 1));
        // The corner radius is at most 12 and at most one less than half the shorter side.
        var round = Mathf.Min(12f, Mathf.Min(rim.Size.X, rim.Size.Y) * 0.5f - 1f);
        var outline = Rounded(rim, round);
        var colours = new Color[outline.Length]; var uvs = new Vector2[outline.Length];
        // The UVs map the view window sx..sx+sw and sy..sy+sh of control space onto texture 0..1,
        // so the polygon shows that part of the chart.
        for (var i = 0; i < outline.Length; i++) { colours[i] = Colors.White; uvs[i] = new Vector2((outline[i].X - sx) / sw, (outline[i].Y - sy) / sh); }
        DrawPolygon(outline, colours, uvs, Marks.Chart);
        // Five rings step inward by 2.2 from an inset of 1.6, while alpha fades from 0.24 to
        // 0.048, building the inner shadow.
        for (var i = 0; i < 5; i++)
        {
            var inset = 1.6f + i * 2.2f;
            var alpha = 0.24f * (1f - i / 5f);
            var shadow = Rounded(rim.Grow(-inset), Mathf.Max(3f, round - inset), 5);
            DrawPolyline(PlateArt.Closed([.. shadow]), new Color(0, 0, 0, alpha), 2.4f, true);
        }
        var wall = Rounded(rim.Grow(-1.2f), Mathf.Max(3f, round - 1.2f));
        DrawPolyline(PlateArt.Closed([.. wall]), new Color(0.86f, 0.68f, 0.32f, 0.9f), 1.6f, true);
    }

    /// <summary>
    /// Joins four quarter arcs, starting top-left and running clockwise on screen, each with
    /// steps+1 points, for 4*(steps+1) points in all.
    /// </summary>
    static Vector2[] Rounded(Rect2 rect, float radius, int steps = 6)
    {
        radius = Mathf.Clamp(radius, 0f, Mathf.Min(rect.Size.X, rect.Size.Y) * 0.5f);
        var pts = new System.Collections.Generic.List<Vector2>(steps * 4 + 4);
        void Corner(Vector2 center, float from, float to)
        { for (var i = 0; i <= steps; i++) { var angle = Mathf.Lerp(from, to, i / (float)steps); pts.Add(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius); } }
        Corner(new Vector2(rect.Position.X + radius, rect.Position.Y + radius), Mathf.Pi, Mathf.Pi * 1.5f);
        Corner(new Vector2(rect.End.X - radius, rect.Position.Y + radius), Mathf.Pi * 1.5f, Mathf.Tau);
        Corner(new Vector2(rect.End.X - radius, rect.End.Y - radius), 0f, Mathf.Pi * 0.5f);
        Corner(new Vector2(rect.Position.X + radius, rect.End.Y - radius), Mathf.Pi * 0.5f, Mathf.Pi);
        return pts.ToArray();
    }
}
