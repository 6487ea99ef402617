/*
 * Draws a status effect over a character sprite. It uses a tinted copy of the sprite's texture
 * (the wash), a fixed pool of small child sprites and lines, and, for shock only, tip-lightning
 * arcs. The constructor builds every child once and picks blend modes from the effect name. Each
 * Paint call then derives all state from its time, body and rig arguments: it mirrors the body
 * into the wash, measures the body's opaque area in rig space, tints the wash, and hands that area
 * to a single per-effect animator that moves the shared motes.
 */
using Godot;

namespace MirNext;

/// <summary>
/// Looping elemental feedback generated as one continuous stream of time;
/// seeking the time therefore seeks every visibility, colour, and particle.
/// </summary>
internal sealed partial class EffectLayer : Node2D
{
    /// <summary>
    /// glow is one soft disc; after Paint returns only Flames has left it visible, because Ice,
    /// Bubbles and Bleed switch it off again.
    /// </summary>
    private readonly Sprite2D wash, glow;
    /// <summary>
    /// True for every effect except bleed, so bleed motes draw with normal blending and all others
    /// add light.
    /// </summary>
    private readonly bool additive;
    /// <summary>
    /// Paint rereads this every call, but blend modes and whether crackle arcs exist are fixed by
    /// the name given to the constructor.
    /// </summary>
    public string Effect = "";

    // Reused at full capacity so re-emitting an effect can never allocate.
    private readonly Sprite2D[] motes = new Sprite2D[6];
    /// <summary>
    /// Bolts are only made visible while the effect is shock.
    /// </summary>
    private readonly Line2D[] bolts = new Line2D[3];
    // Shock additionally crackles: tip-lightning arcs radiating from the body.
    private readonly TipLightning[] crackle = new TipLightning[3];

    public EffectLayer(string effect)
    {
        Effect = effect;
        additive = effect != "bleed";
        var add = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        // These named effects tint the wash with normal blending so their colour can darken the
        // body; any other name gets an additive wash.
        bool mixed = effect is "bleed" or "green_poison" or "red_poison"
                              or "burn" or "slow" or "frozen" or "shock";
        wash = new Sprite2D { Centered = false, Material = mixed ? null : add };
        AddChild(wash);
        glow = new Sprite2D { Texture = GradeLook.Disc(), Centered = true, Visible = false, Material = add };
        AddChild(glow);
        for (int i = 0; i < motes.Length; i++)
        {
            motes[i] = new Sprite2D
            {
                Texture = GradeLook.Disc(), Centered = true,
                Material = additive ? add : null
            };
            AddChild(motes[i]);
        }
        for (int i = 0; i < bolts.Length; i++)
        {
            bolts[i] = new Line2D
            {
                Width = 1.8f, JointMode = Line2D.LineJointMode.Round,
                BeginCapMode = Line2D.LineCapMode.Round,
                EndCapMode = Line2D.LineCapMode.Round,
                Antialiased = true, Visible = false
            };
            AddChild(bolts[i]);
        }
        // For any other effect the crackle slots stay null, which Paint checks before touching
        // them.
        if (effect == "shock")
        {
            // One outward direction per arc: straight up, then down-right and down-left.
            Vector2[] jets = { Vector2.Up, new Vector2(0.85f, 0.4f), new Vector2(-0.85f, 0.4f) };
            for (int i = 0; i < crackle.Length; i++)
            {
                crackle[i] = new TipLightning
                {
                    Bold = false, Outward = jets[i],
                    Tint = new Color(1.25f, 1.12f, 0.28f, 0.22f)
                };
                AddChild(crackle[i]);
            }
        }
    }

    /// <summary>
    /// Mirror must run first so the wash matches the body before TintWash colours it; BodyOf then
    /// gives the rig-local area that every animator below positions against.
    /// </summary>
    public void Paint(float time, Sprite2D body, Node2D rig)
    {
        Mirror(body);
        bool cold = Effect is "slow" or "frozen";
        bool crackling = Effect == "shock";
        glow.Visible = cold;
        foreach (var bolt in bolts) bolt.Visible = crackling;
        Color c = AuraLook.ColorOf(Effect);
        // Bleed squares only the positive half of its sine, so it rests at 0.45 for half of each
        // period and peaks at 1.0. The default case swings between 0.44 and 1.0.
        float pulse = Effect switch
        {
            "shock" => 1.0f,
            "burn" => 0.7f + 0.3f * Mathf.Abs(Mathf.Sin(time * 14)),
            "bleed" => 0.45f + 0.55f * Mathf.Pow(Mathf.Max(0, Mathf.Sin(time * 5.2f)), 2),
            "frozen" => 0.92f,
            "slow" => 0.9f,
            "green_poison" or "red_poison" => 1.0f,
            _ => 0.72f + 0.28f * Mathf.Sin(time * 3.4f)
        };
        // The wash alpha is strength times pulse; for example, burn at a pulse of 1.0 gives 0.58,
        // and an unnamed effect never exceeds 0.34.
        float strength = Effect switch
        {
            "bleed" => 0.55f, "frozen" => 0.78f, "slow" => 0.7f, "shock" => 0.72f,
            "green_poison" => 0.86f, "red_poison" => 0.62f, "burn" => 0.58f,
            _ => 0.34f
        };
        // Center and Size are in the rig's local space, and the motes, bolts and arcs are
        // positioned with them directly.
        var spot = BodyOf(body, rig);
        TintWash(c, strength * pulse);
        if (crackling)
        {
            HideMotes();
            for (int i = 0; i < bolts.Length; i++) Bolt(bolts[i], spot.Center, time, i);
            for (int i = 0; i < crackle.Length; i++)
            {
                // Guards against an effect switched to shock after construction, when no arcs were
                // built.
                if (crackle[i] == null) continue;
                // SetActive is only called on the transition, not every frame.
                if (!crackle[i].Visible) crackle[i].SetActive(true);
                crackle[i].Position = spot.Center;
            }
        }
        else
        {
            // Deactivates arcs when the effect is no longer shock; the null check covers non-shock
            // layers.
            for (int i = 0; i < crackle.Length; i++) crackle[i]?.SetActive(false);
            // Any effect not matched here, including unknown names, falls through to green
            // bubbles.
            if (cold) Ice(spot, time, c);
            else if (Effect == "bleed") Bleed(spot.Center, time);
            else if (Effect == "burn") Flames(spot, time);
            else Bubbles(spot, time, Effect == "red_poison");
        }
    }

    /// <summary>
    /// Poison, cold, shock and burn use fixed wash colours; only bleed and unnamed effects take the
    /// colour passed in.
    /// </summary>
    private void TintWash(Color color, float alpha)
    {
        if (Effect == "green_poison") wash.Modulate = new Color(0.010f, 0.160f, 0.010f, alpha);
        else if (Effect == "red_poison") wash.Modulate = new Color(0.280f, 0.000f, 0.020f, alpha);
        else if (Effect == "slow") wash.Modulate = new Color(0.28f, 0.48f, 0.78f, alpha);
        else if (Effect == "frozen") wash.Modulate = new Color(0.12f, 0.32f, 0.72f, alpha);
        else if (Effect == "shock") wash.Modulate = new Color(0.72f, 0.52f, 0.02f, alpha);
        else if (Effect == "burn") wash.Modulate = new Color(0.9f, 0.28f, 0.02f, alpha);
        else wash.Modulate = new Color(color.R, color.G, color.B, alpha);
    }

    private void Ice(BodySpot spot, float time, Color color)
    {
        glow.Visible = false;
        bool frozen = Effect == "frozen";
        // The orbit is an ellipse with minimum radii; a body 40 wide gives a horizontal radius of
        // 8.8, while one 20 wide is held at 6.
        float horizontal = Mathf.Max(6, spot.Size.X * 0.22f);
        float vertical = Mathf.Max(8, spot.Size.Y * 0.2f);
        for (int i = 0; i < motes.Length; i++)
        {
            // Six evenly spaced angles rotate together, slower when frozen.
            float angle = i * Mathf.Tau / motes.Length + time * (frozen ? 0.18f : 0.45f);
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            float orbit = (frozen ? 0.85f : 0.62f) *
                (0.7f + 0.3f * Mathf.Sin(time * 2.1f + i));
            motes[i].Visible = true;
            motes[i].Position = spot.Center + new Vector2(direction.X * horizontal,
                direction.Y * vertical) * orbit;
            // Adding a quarter turn points each sprite's long Y axis along its radius, so the
            // shards face outward from the centre.
            motes[i].Rotation = direction.Angle() + Mathf.Pi / 2;
            motes[i].Scale = new Vector2(frozen ? 0.10f : 0.08f, frozen ? 0.36f : 0.26f);
            float glint = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(time * 2.1f + i * 1.3f));
            motes[i].Modulate = new Color(color.R, color.G, color.B, glint);
        }
    }

    private void Bubbles(BodySpot spot, float time, bool red)
    {
        glow.Visible = false;
        float speed = red ? 0.62f : 0.48f;
        var tint = red ? new Color(1.7f, 0.08f, 0.05f) : new Color(0.12f, 1.45f, 0.10f);
        float travel = Mathf.Max(28, spot.Size.Y * 0.9f);
        float width = Mathf.Clamp(spot.Size.X * 0.28f, 6, 16);
        for (int i = 0; i < motes.Length; i++)
        {
            // Cycle runs from 0 to 1 and wraps; the 0.17 offset per index staggers the bubbles so
            // they do not rise in step.
            float cycle = Fract(time * speed + i * 0.17f);
            float lateral = Mathf.Sin(time * 1.5f + i * 2.2f) * width * 0.35f;
            motes[i].Visible = true;
            float y = spot.Size.Y * 0.28f - cycle * travel;
            // (i - 2.5) spreads the six bubbles from -2.5 to 2.5 widths around the centre line.
            motes[i].Position = spot.Center + new Vector2(lateral + (i - 2.5f) * width * 0.22f, y);
            float size = Mathf.Lerp(0.12f, red ? 0.4f : 0.38f, cycle);
            motes[i].Scale = new Vector2(size, size);
            // Alpha follows sin(cycle·π), which is zero at both ends, so the jump from top back to
            // bottom is invisible.
            motes[i].Modulate = new Color(tint.R, tint.G, tint.B,
                Mathf.Sin(cycle * Mathf.Pi));
        }
    }

    private void Bleed(Vector2 origin, float time)
    {
        glow.Visible = false;
        var tint = AuraLook.ColorOf("bleed");
        for (int i = 0; i < motes.Length; i++)
        {
            float cycle = Fract(time * 0.85f + i * 0.16f);
            // Drops are stretched for the first fifth of each cycle, just after they appear.
            float stretch = cycle < 0.2f ? 1.7f : 1f;
            float throb = 0.8f + 0.5f * Mathf.Pow(Mathf.Max(0, Mathf.Sin(time * 5.2f + i)), 2);
            motes[i].Visible = true;
            // Each drop keeps a fixed horizontal offset by index and falls 34 units from just
            // above the origin.
            motes[i].Position = origin + new Vector2(Mathf.Sin(i * 1.7f) * 8, -4 + cycle * 34);
            motes[i].Scale = new Vector2(0.12f, 0.3f) * stretch * throb;
            motes[i].Modulate = new Color(tint.R, tint.G, tint.B, (1f - cycle) * 0.95f);
        }
    }

    private void Flames(BodySpot spot, float time)
    {
        glow.Visible = true;
        glow.Position = spot.Center;
        float flicker = 0.9f + 0.1f * Mathf.Sin(time * 9);
        // A body 28 wide gives radius 1.0, which the clamp raises to 1.1.
        float radius = Mathf.Clamp(spot.Size.X / 28f, 1.1f, 2.2f);
        glow.Scale = new Vector2(radius, radius * 0.72f) * flicker;
        glow.Modulate = new Color(1.5f, 0.32f, 0.04f, 0.55f);
        float travel = Mathf.Max(32, spot.Size.Y * 0.95f);
        float width = Mathf.Clamp(spot.Size.X * 0.22f, 5, 14);
        for (int i = 0; i < motes.Length; i++)
        {
            float cycle = Fract(time * 1.35f + i * 0.15f);
            float lateral = Mathf.Sin(time * 3.2f + i * 1.4f) * width * 0.45f;
            motes[i].Visible = true;
            float y = spot.Size.Y * 0.32f - cycle * travel;
            motes[i].Position = spot.Center + new Vector2(lateral + (i - 2.5f) * width * 0.28f, y);
            // Flames start tall, travel/70, and shrink to 0.14 as they rise.
            float height = Mathf.Lerp(travel / 70f, 0.14f, cycle);
            float stretch = 0.18f + 0.08f * Mathf.Abs(Mathf.Sin(time * 12 + i));
            motes[i].Scale = new Vector2(stretch, height);
            var hot = new Color(1.7f, 1.05f, 0.25f);
            var cool = new Color(1.3f, 0.12f, 0.02f);
            // Colour moves from hot yellow at the base to deep red at the top of the rise.
            var tint = hot.Lerp(cool, cycle);
            motes[i].Modulate = new Color(tint.R, tint.G, tint.B, Mathf.Sin(cycle * Mathf.Pi));
        }
    }

    private void Bolt(Line2D line, Vector2 origin, float time, int index)
    {
        // Sixteen discrete zaps per second, deterministic in time.
        int step = (int)(time * 16);
        // The seed depends only on the time step and bolt index; at time 1.03, index 2 gives step
        // 16 and seed 1621, so seeking reproduces the same zigzag.
        var random = new RandomNumberGenerator { Seed = (ulong)(step * 97 + index * 29 + 11) };
        line.ClearPoints();
        var start = origin + new Vector2(random.RandfRange(-8, 8), -28);
        line.AddPoint(start);
        var point = start;
        // Four segments of 9 downward each, so a bolt runs 36 units down from 28 above the origin,
        // jittering sideways.
        for (int i = 0; i < 4; i++) line.AddPoint(point += new Vector2(random.RandfRange(-9, 9), 9));
        float flash = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(time * 24 + index * 1.7f));
        line.Width = 1.2f + flash * 1.4f;
        line.DefaultColor = new Color(1.45f, 1.2f, 0.35f, flash);
        line.Visible = flash > 0.2f;
    }

    private void HideMotes()
    {
        foreach (var mote in motes) mote.Visible = false;
    }

    private void Mirror(Sprite2D body)
    {
        // The wash hides when the body is missing or hidden, but BodyOf still places motes, so
        // particles keep drawing over an invisible body.
        if (body == null || body.Texture == null || !body.Visible)
        {
            wash.Visible = false; return;
        }
        var pixels = BodyPixels(body);
        wash.Visible = true;
        wash.Texture = body.Texture;
        wash.Centered = false;
        wash.RegionEnabled = true;
        wash.RegionRect = pixels;
        wash.FlipH = body.FlipH;
        wash.FlipV = body.FlipV;
        // Copying global scale and rotation makes the wash match the body whatever nodes lie
        // between them.
        wash.GlobalScale = body.GlobalScale;
        wash.GlobalRotation = body.GlobalRotation;
        // Keep the wash on the same texture pixel as the source, including
        // offsets and negative scales.
        wash.GlobalPosition = body.ToGlobal(WashCorner(body, pixels));
    }

    /// <summary>
    /// Gives the body-local top-left of the measured pixel rect inside the drawn sprite rect; with
    /// FlipH, a drawn width of 64 and pixels spanning X 10 to 30, the corner X becomes 64 − 30 =
    /// 34.
    /// </summary>
    private static Vector2 WashCorner(Sprite2D body, Rect2 pixels)
    {
        var drawn = body.GetRect();
        var origin = body.RegionEnabled ? body.RegionRect.Position : Vector2.Zero;
        var corner = pixels.Position - origin;
        if (body.FlipH) corner.X = drawn.Size.X - (pixels.End.X - origin.X);
        if (body.FlipV) corner.Y = drawn.Size.Y - (pixels.End.Y - origin.Y);
        return drawn.Position + corner;
    }

    private readonly struct BodySpot { public Vector2 Center { get; init; } public Vector2 Size { get; init; } }

    /// <summary>
    /// Without a textured body a fixed default area is returned; otherwise rig must be non-null for
    /// ToLocal.
    /// </summary>
    private static BodySpot BodyOf(Sprite2D body, Node2D rig)
    {
        if (body == null || body.Texture == null)
            return new BodySpot { Center = new Vector2(0, -24), Size = new Vector2(28, 48) };
        var pixels = BodyPixels(body);
        var global = body.ToGlobal(WashCorner(body, pixels) + pixels.Size * 0.5f);
        return new BodySpot
        {
            Center = rig.ToLocal(global),
            Size = pixels.Size * body.GlobalScale.Abs()
        };
    }

    /// <summary>Uses the sprite's opaque pixel bound from its metadata when present;
    /// otherwise the region or the whole texture.</summary>
    private static Rect2 BodyPixels(Sprite2D body)
    {
        // Metadata is used only when both opaque dimensions are at least 2; smaller values fall
        // back to the region or the texture.
        if (body.HasMeta("opaque_w"))
        {
            int width = (int)body.GetMeta("opaque_w"), height = (int)body.GetMeta("opaque_h");
            if (width >= 2 && height >= 2)
                return new Rect2((int)body.GetMeta("opaque_x"),
                                 (int)body.GetMeta("opaque_y"), width, height);
        }
        var region = body.RegionEnabled ? body.RegionRect.Size : body.Texture.GetSize();
        var offset = body.RegionEnabled ? body.RegionRect.Position : Vector2.Zero;
        return new Rect2(offset, region);
    }

    /// <summary>
    /// Keeps the result in [0, 1) even for negative input: -0.25 gives 0.75.
    /// </summary>
    private static float Fract(float value) => value - Mathf.Floor(value);
}
