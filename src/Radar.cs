/*
 * Draws the compass's fixed player disc and the overlay that places blips, map sites with quest
 * marks, and pins over a map area fitted into the control.
 */
using Godot;

namespace MirNext;

// The local player pinned at the compass centre — a small green disc with a dark rim.
public partial class RadarPlayer : Control
{
    public override void _Draw()
    {
        var c = Size * 0.5f;
        var r = 5.1200004f;
        // The darker disc is 1.2 larger and drawn first, so the green disc leaves it showing as a
        // rim.
        DrawCircle(c, r + 1.2f, new Color(0.04f, 0.14f, 0.05f, 1f));
        DrawCircle(c, r, new Color(0.25f, 0.9f, 0.32f, 1f));
    }
}

// The compass overlay for the current map: blips by rank, site icons with a quest bang on spots, and pins,
// all scaled to fit the control.
public partial class RadarMarks : Control
{
    public System.Collections.Generic.List<MapBlip> Blips { get; set; }
    public System.Collections.Generic.List<MapPin> Pins { get; set; }
    public System.Collections.Generic.IReadOnlyList<ChartMark> Sites { get; set; }
    public int SpanX = 1, SpanY = 1, OriginX, OriginY;
    public string MapId = "";
    public System.Collections.Generic.Dictionary<string, string> Quests;

    public override void _Draw()
    {
        if (Size.X < 2 || Size.Y < 2) return;
        // fit scales a SpanX*4 by SpanY*4 area to fit inside the control, and ox and oy centre
        // that area.
        var fit = Mathf.Min(Size.X / (SpanX * 4f), Size.Y / (SpanY * 4f));
        var wx = SpanX * 4f * fit; var wy = SpanY * 4f * fit;
        var ox = (Size.X - wx) * 0.5f; var oy = (Size.Y - wy) * 0.5f;

        if (Blips is not null) foreach (var b in Blips)
        { var u = (b.X - OriginX + 0.5f) / SpanX; var v = (b.Y - OriginY + 0.5f) / SpanY;
            if (u < 0 || v < 0 || u > 1 || v > 1) continue;
            MapGlyph.Draw(this, new Vector2(ox + u * wx, oy + v * wy), b.Rank, 1.6f); }

        if (Sites is not null) foreach (var m in Sites)
        { var u = (m.X - OriginX + 0.5f) / SpanX; var v = (m.Y - OriginY + 0.5f) / SpanY;
            if (u < 0 || v < 0 || u > 1 || v > 1) continue;
            var c = new Vector2(ox + u * wx, oy + v * wy);
            MapGlyph.DrawSite(this, c, m.Kind, m.Kind is "province" or "cave" ? 1.5f : 1.15f);
            if (m.Spot) MapGlyph.DrawBang(this, c, MapGlyph.QuestKind(Quests, MapId, m.Name, m.X, m.Y)); }

        // Pins come last, so they draw over sites and blips.
        if (Pins is not null) foreach (var p in Pins)
        { var u = (p.X - OriginX + 0.5f) / SpanX; var v = (p.Y - OriginY + 0.5f) / SpanY;
            if (u < 0 || v < 0 || u > 1 || v > 1) continue;
            MapGlyph.DrawMark(this, new Vector2(ox + u * wx, oy + v * wy), p.Icon, p.Color, 1.15f, "", null); }
    }
}
