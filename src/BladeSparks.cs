using Godot;

namespace MirNext;

/// <summary>
/// Swing energy bound to a weapon's tip: soft wisps and thin streaks for most elements,
/// and lightning bolts for lightning, tinted by the weapon's element.
/// </summary>
public partial class BladeSparks : Node2D
{
    // Generated once and shared by every instance.
    private static Texture2D wisp;
    private static Texture2D streak;

    private GpuParticles2D motes;
    private GpuParticles2D streaks;
    private ParticleProcessMaterial moteProcess;
    private ParticleProcessMaterial streakProcess;
    private TipLightning bolts;

    /// <summary>
    /// Shared by every instance and both layers; changing it changes every spark in the game.
    /// </summary>
    private static readonly CanvasItemMaterial Additive = new() { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };

    /// <summary>What is on show, so the colour ramp is only rebuilt when it changes rather than every frame.</summary>
    private string shownElement = "\0";

    public static BladeSparks Make(bool bold)
    {
        var sparks = new BladeSparks();
        sparks.Build(bold);
        return sparks;
    }

    /// <summary>
    /// The blade's tip and outward direction for a frame. Of the frame's two ends, the one further
    /// along the facing is the tip and the other the pivot; the tip is pulled slightly back toward
    /// the pivot so the effect sits on the blade rather than past its end.
    /// </summary>
    public static (Vector2 tip, Vector2 outward) End(MirFrame frame, Vector2 face)
    {
        var a = new Vector2(frame.EndAX, frame.EndAY);
        var b = new Vector2(frame.EndBX, frame.EndBY);
        var worldA = new Vector2(frame.X + a.X, frame.Y + a.Y);
        var worldB = new Vector2(frame.X + b.X, frame.Y + b.Y);
        // The comparison is done on world positions, but the returned tip stays in the frame's own
        // coordinates. On a tie, end A is the tip.
        var aFacing = worldA.Dot(face) >= worldB.Dot(face);
        var tip = aFacing ? a : b;
        var pivot = aFacing ? b : a;
        var outward = tip - pivot;
        // Ends that nearly coincide give no usable direction, so the facing stands in; if the
        // facing is zero too, the result is zero, which SetOutward ignores.
        outward = outward.LengthSquared() > 1 ? outward.Normalized() : face.Normalized();
        var reach = pivot - tip;
        float length = reach.Length();
        // Pulls the tip back by 6% to 18% of the blade, at most about 12 units: a 100-unit blade
        // moves 12 (0.12), a 40-unit one moves 7.2 (the 0.18 cap). Blades of 4 or less are left
        // alone.
        if (length > 4f) tip += reach * Mathf.Clamp(12f / length, 0.06f, 0.18f);
        return (tip, outward);
    }

    /// <summary>Points the lightning outward along the blade.</summary>
    public void SetOutward(Vector2 dir)
    {
        // Near-zero directions are dropped, so the bolts keep their last outward direction rather
        // than taking a degenerate one.
        if (dir.LengthSquared() > 0.01f) bolts.Outward = dir.Normalized();
    }

    /// <summary>Switches the swing energy on or off, tinted by the element.</summary>
    public void Apply(string element, bool on)
    {
        // Null is treated as empty, and empty is tinted as fire below, yet it is still cached
        // under the empty key.
        element ??= "";
        bool lightning = element == "lightning";
        // Lightning gets no wisps or streaks; its bolts carry it.
        bool clouds = on && !lightning;
        motes.Emitting = clouds;
        motes.Visible = clouds;
        streaks.Emitting = clouds;
        streaks.Visible = clouds;
        bolts.SetActive(on && lightning);

        // Turning off leaves the cached ramp and gravity in place, so switching back on with the
        // same element does no rebuild.
        if (!on) return;

        // One element has one colour, so the ramps are only rebuilt when the element changes.
        if (element != shownElement)
        {
            shownElement = element;
            var tint = VfxPlayer.ElementColor(element.Length == 0 ? "fire" : element);
            Texture2D ramp = ShadeRamp(tint);
            // Both layers share one ramp texture; the particles themselves are white, so the ramp
            // supplies all of the colour.
            moteProcess.ColorInitialRamp = ramp;
            streakProcess.ColorInitialRamp = ramp;
            bolts.Tint = tint;
        }

        // Ice and poison sink, everything else rises.
        Vector3 gravity = element switch
        {
            "ice" or "poison" => new Vector3(0, bolts.Bold ? 28 : 8, 0),
            "lightning" => new Vector3(0, bolts.Bold ? -16 : -2, 0),
            _ => new Vector3(0, bolts.Bold ? -28 : -6, 0),
        };
        moteProcess.Gravity = gravity;
        streakProcess.Gravity = gravity;
    }

    // The lightning plus two particle layers of one element: soft wisps and thin streaks, both drawn additively.
    private void Build(bool bold)
    {
        Name = "Sparks";

        bolts = new TipLightning { Bold = bold };
        AddChild(bolts);

        moteProcess = SoftProcess(bold);
        streakProcess = LineProcess(bold);
        motes = Particles("Wisps", WispTexture(), bold ? 14 : 9, bold ? 0.8 : 0.55, moteProcess);
        streaks = Particles("Streaks", StreakTexture(), bold ? 11 : 6, bold ? 0.45 : 0.32, streakProcess);

        AddChild(motes);
        AddChild(streaks);
    }

    private static GpuParticles2D Particles(string name, Texture2D texture, int amount, double life, ParticleProcessMaterial process)
    {
        return new GpuParticles2D
        {
            Name = name,
            Texture = texture,
            Amount = amount,
            Lifetime = life,
            LocalCoords = true,
            Emitting = false,
            VisibilityRect = new Rect2(-120, -120, 240, 240),
            Material = Additive,
            ProcessMaterial = process,
        };
    }

    // The soft wisp layer: randomly turned wisps from a small sphere, drifting upward.
    private static ParticleProcessMaterial SoftProcess(bool bold)
    {
        return new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = bold ? 7f : 4f,
            Direction = new Vector3(0, -1, 0),
            Spread = bold ? 62f : 36f,
            InitialVelocityMin = bold ? 10f : 2f,
            InitialVelocityMax = bold ? 28f : 9f,
            Gravity = new Vector3(0, -22, 0),
            ScaleMin = bold ? 0.20f : 0.10f,
            ScaleMax = bold ? 0.42f : 0.20f,
            AngleMin = -Mathf.Pi,
            AngleMax = Mathf.Pi,
            Color = Colors.White,
        };
    }

    // The streak layer: thin particles aligned to their motion.
    private static ParticleProcessMaterial LineProcess(bool bold)
    {
        return new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = bold ? 4f : 2f,
            Direction = new Vector3(0, -1, 0),
            Spread = bold ? 28f : 18f,
            InitialVelocityMin = bold ? 16f : 6f,
            InitialVelocityMax = bold ? 40f : 16f,
            Gravity = new Vector3(0, -22, 0),
            ScaleMin = bold ? 0.45f : 0.22f,
            ScaleMax = bold ? 0.9f : 0.4f,
            ParticleFlagAlignY = true,
            Color = Colors.White,
        };
    }

    /// <summary>
    /// A life ramp over shades of the tint, from dim and faint to bright and bloomed,
    /// stored as HDR so gains above one glow.
    /// </summary>
    private static Texture2D ShadeRamp(Color tint)
    {
        var ramp = new Gradient();
        // A new Gradient already has two points, so the ends are set in place before the middle
        // points are added.
        ramp.SetOffset(0, 0f);
        ramp.SetColor(0, Shade(tint, 0.45f, 0.22f));
        ramp.SetOffset(1, 1f);
        ramp.SetColor(1, Shade(tint, 1.45f, 0.92f));
        ramp.AddPoint(0.22f, Shade(tint, 0.70f, 0.40f));
        ramp.AddPoint(0.48f, Shade(tint, 1.00f, 0.78f));
        ramp.AddPoint(0.72f, Shade(tint, 1.20f, 0.32f));
        // Without HDR the texture would clamp to one, and shades with a gain above one would lose
        // their bloom.
        return new GradientTexture1D { Gradient = ramp, Width = 16, UseHdr = true };
    }

    // Gain above one is what blooms it; each channel is capped at three.
    private static Color Shade(Color tint, float gain, float alpha)
        => new(Mathf.Clamp(tint.R * gain, 0f, 3f), Mathf.Clamp(tint.G * gain, 0f, 3f), Mathf.Clamp(tint.B * gain, 0f, 3f), alpha);

    // A soft, slightly irregular cloud rather than a round ball, so the wisps read as
    // energy lifting off the blade instead of a cloud of dust.
    private static Texture2D WispTexture()
    {
        // Both textures are static and built lazily on first use, so creating them is not
        // thread-safe and they live for the whole run.
        if (wisp != null) return wisp;
        var img = Image.CreateEmpty(48, 48, false, Image.Format.Rgba8);
        for (int y = 0; y < 48; y++)
        {
            for (int x = 0; x < 48; x++)
            {
                float v = 0f;
                v = Mathf.Max(v, Blob(x, y, 22, 28, 16, 9));   // the main body, slightly below centre
                v = Mathf.Max(v, Blob(x, y, 30, 18, 7, 14));   // the upper rise
                v = Mathf.Max(v, Blob(x, y, 15, 20, 8, 5));    // a side tail
                v = Mathf.Max(v, Blob(x, y, 26, 14, 4, 8));    // a narrow sliver
                // Scales brightness to between 65% and 100% per pixel, using the hash so the
                // result is identical every run.
                v *= Mathf.Lerp(0.65f, 1f, Hash(x, y));        // uneven, so it is not a perfect blob
                img.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp(v, 0f, 1f)));
            }
        }
        wisp = ImageTexture.CreateFromImage(img);
        return wisp;
    }

    // An elongated, feathered capsule, thick at the middle and pointed at both ends.
    private static Texture2D StreakTexture()
    {
        if (streak != null) return streak;
        var img = Image.CreateEmpty(10, 56, false, Image.Format.Rgba8);
        // This is the centre of the columns 0..9, so the streak is symmetric across its width.
        float cx = 4.5f;
        for (int y = 0; y < 56; y++)
        {
            // Divides by 55 so the first and last rows reach 0 and 1 exactly, and the sine fades
            // both ends to zero.
            float along = y / 55f;
            float tipFade = Mathf.Sin(along * Mathf.Pi);   // zero at both ends
            for (int x = 0; x < 10; x++)
            {
                float across = (x - cx) / 1.35f;
                float side = Mathf.Exp(-across * across);
                float v = side * tipFade;
                img.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp(v, 0f, 1f)));
            }
        }
        streak = ImageTexture.CreateFromImage(img);
        return streak;
    }

    // An elliptical blob with a falloff, so a cluster of them reads as one cloud.
    private static float Blob(float x, float y, float cx, float cy, float rx, float ry)
    {
        float nx = (x - cx) / rx;
        float ny = (y - cy) / ry;
        float d = nx * nx + ny * ny;
        if (d >= 1f) return 0f;
        // The exponent above one sharpens the falloff toward the edge while keeping the middle
        // full.
        return Mathf.Pow(1f - d, 1.7f);
    }

    // A small integer hash into 0..1, used to make the wisp texture irregular but identical
    // on every run.
    private static float Hash(int x, int y)
    {
        // Integer overflow wraps, as C# defaults to unchecked arithmetic, and the hash relies on
        // that.
        int h = x * 374761393 + y * 668265263;
        h = (h ^ (h >> 13)) * 1274126177;
        // The low eight bits give 256 even steps from 0 to 1.
        return ((h ^ (h >> 16)) & 255) / 255f;
    }
}
