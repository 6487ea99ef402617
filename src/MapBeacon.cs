using Godot;

namespace MirNext;

/// <summary>
/// Ground beacon for an on-map mark, visible all the time — a bright column
/// at the pin's cell, so pins read at a glance.
/// </summary>
public partial class MapBeacon : Node2D
{
    public int CellX, CellY, Icon, ColorIndex;
    public string Label = "";

    PointLight2D glow;

    public override void _Ready()
    {
        // The light colour is set from ColorIndex here; Apply keeps it in step later.
        glow = new PointLight2D
        {
            Texture = GD.Load<Texture2D>("res://assets/soft.png"),
            Energy = 0.55f,
            TextureScale = 1.1f,
            Color = MapGlyph.MarkColor(ColorIndex),
        };
        AddChild(glow);
    }

    public void Apply(MapPin pin)
    {
        // The change is measured before the fields are overwritten; a null pin label counts as ""
        // so it matches the stored Label.
        bool changed = CellX != pin.X || CellY != pin.Y || Icon != pin.Icon
            || ColorIndex != pin.Color || Label != (pin.Label ?? "");
        CellX = pin.X;
        CellY = pin.Y;
        Icon = pin.Icon;
        ColorIndex = pin.Color;
        Label = pin.Label ?? "";
        // The glow may not exist yet if Apply runs before _Ready.
        if (glow != null) glow.Color = MapGlyph.MarkColor(ColorIndex);
        // Redraw only on a real change; the glow colour is updated regardless.
        if (changed) QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // depth by the pin's own world row
        int row = Mathf.FloorToInt(Position.Y / MirMap.CellH);
        ZIndex = MirMap.DepthAt(row, 15);
    }

    public override void _Draw()
    {
        // 24 is taken as the cell centre in local coordinates; the column and head are all placed
        // relative to it.
        float cx = 24;      // the pin sits at its cell's centre
        float height = 280;
        Color col = MapGlyph.MarkColor(ColorIndex);

        // a tapering column: a broad faint veil for presence, a bright core for
        // "look here". Built from triangles rather than a rect so it can taper.
        float halfDown = 22;
        // The veil narrows from 44 px wide at the base to 14 px at the top, 280 px up.
        float halfUp = 7;
        var bright = new Color(col.R, col.G, col.B, 0.38f);
        var fade = new Color(col.R, col.G, col.B, 0f);
        // The bottom vertices are opaque and the top ones transparent, so vertex colour
        // interpolation fades the column upward.
        DrawPolygon(new[]
        {
            new Vector2(cx - halfDown, 6),
            new Vector2(cx + halfDown, 6),
            new Vector2(cx + halfUp, -height),
            new Vector2(cx - halfUp, -height),
        }, new[] { bright, bright, fade, fade });

        // bright core
        var core = new Color(col.R, col.G, col.B, 0.95f);
        DrawPolygon(new[]
        {
            new Vector2(cx - 5, 4), new Vector2(cx + 5, 4),
            new Vector2(cx + 1.5f, -height), new Vector2(cx - 1.5f, -height),
        }, new[] { core, core, fade, fade });

        // head glyph + label at the top of the column
        MapGlyph.DrawMark(this, new Vector2(cx, -height + 16), Icon, ColorIndex, 1.45f,
            Label, UiSkin.RegularFont());
    }
}
