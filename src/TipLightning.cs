using Godot;

namespace MirNext;

/// <summary>
/// SHOCK TIP "lightning" at a sword tip: short, forked, jagged discharge bolts flicker
/// from the point around the blade's outward direction (plasma-sword arcs, not a sustained
/// ribbon).
/// </summary>
public partial class TipLightning : Node2D
{
    /// <summary>
    /// Each bolt is a pair of lines, a wide additive glow under a thin core, so glow and core
    /// always share index and points.
    /// </summary>
    private const int Bolts = 5;
    private readonly Line2D[] glow = new Line2D[Bolts];
    private readonly Line2D[] core = new Line2D[Bolts];
    private readonly Curve taper = new();
    private float wait;

    public bool Bold { get; set; }                  // one of the two heaviest tiers
    public Vector2 Outward { get; set; } = new(0, -1);
    /// <summary>Per-element bolt colour (ice blue / amber / emerald…). Alpha scales the
    /// strength the flicker picks each strike.</summary>
    public Color Tint { get; set; } = new(0.7f, 0.75f, 1.6f, 1f);

    public override void _Ready()
    {
        // Wide at the point, tapering to nothing along its length.
        taper.AddPoint(new Vector2(0, 1));
        taper.AddPoint(new Vector2(1, 0.02f));
        var add = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        for (var b = 0; b < Bolts; b++)
        {
            // Bold is read only here, so it has to be set before the node enters the tree;
            // changing it later alters length and sway but not these base widths.
            glow[b] = Bolt(add, Bold ? 3.2f : 2.0f);
            core[b] = Bolt(add, Bold ? 1.15f : 0.8f);
            AddChild(glow[b]);
            AddChild(core[b]);
        }
        Visible = false;
    }

    public void SetActive(bool on)
    {
        Visible = on;
        // Zeroing the wait makes the next _Process strike at once instead of finishing a leftover
        // beat.
        if (on) wait = 0;                       // start striking straight away
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        wait -= (float)delta;
        if (wait > 0) return;

        // One strike, then the next after a beat (not every frame — that's what read as a
        // glitchy strobe rather than lightning). Some beats come up dark between strikes.
        wait = (float)GD.RandRange(0.045, 0.09);
        var length = Bold ? 34f : 16f;
        // Perpendicular to Outward, so sway bends the bolt sideways; this assumes Outward is unit
        // length.
        var across = new Vector2(-Outward.Y, Outward.X);
        for (var b = 0; b < Bolts; b++)
        {
            // About 22% of bolts go dark each beat; if every bolt misses, the beat shows nothing.
            var lit = GD.Randf() > 0.22f;
            glow[b].Visible = lit;
            core[b].Visible = lit;
            if (!lit) continue;

            var spread = (float)GD.RandRange(-0.85, 0.85);      // forked — fans around the tip
            var heading = Outward.Rotated(spread);
            // Integer overload, both ends included, so steps is always 3 to 5 and steps - 1 is
            // never zero.
            var steps = GD.RandRange(3, 5);                     // a jagged zig-zag, not a ribbon
            var reach = length * (float)GD.RandRange(0.4, 1.0);
            var points = new Vector2[steps];
            var at = Vector2.Zero;
            for (var s = 0; s < steps; s++)
            {
                points[s] = at;
                // Sway shrinks toward the far end; with 4 steps the factor runs 1, 0.75, 0.5,
                // 0.25.
                var sway = (float)GD.RandRange(-1.0, 1.0) * (Bold ? 7f : 3.5f) * (1f - (float)s / steps);
                // Each step advances reach / (steps - 1), so the last point is placed at reach
                // along the heading; the point after it is computed but never stored.
                at += heading * (reach / (steps - 1)) + across * sway;
            }
            glow[b].Points = points;
            core[b].Points = points;

            // Tint alpha caps brightness: an alpha of 0.5 gives strength between 0.175 and 0.5.
            var strength = (float)GD.RandRange(0.35, 1.0) * Tint.A;
            glow[b].DefaultColor = new Color(Tint.R, Tint.G, Tint.B, strength * 0.55f);
            // Core is the element's own colour pushed toward white — keeps the colour, stays bright.
            core[b].DefaultColor = new Color(
                Mathf.Lerp(Tint.R, 1.9f, 0.7f), Mathf.Lerp(Tint.G, 2.0f, 0.7f), Mathf.Lerp(Tint.B, 2.3f, 0.7f), strength);
            // Only the glow width is re-rolled; the core keeps the width it was built with.
            glow[b].Width = (float)GD.RandRange(Bold ? 2.2 : 1.3, Bold ? 3.6 : 2.2);
        }
    }

    private Line2D Bolt(CanvasItemMaterial material, float width) => new()
    {
        Width = width, WidthCurve = taper,
        JointMode = Line2D.LineJointMode.Sharp,
        BeginCapMode = Line2D.LineCapMode.None, EndCapMode = Line2D.LineCapMode.None,
        Material = material, Antialiased = false,
    };
}
