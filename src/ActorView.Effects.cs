/*
 * Draws the per-tick effects layered on an actor: monster body frames, the glow under graded
 * dropped items, ailment marks and the mage-shield bubble. TickPresentation drives the effects
 * each tick. It shows and pulses the glow nodes made by BuildDropGlow, hands the ailment tag and a
 * target sprite to the rig from BuildAilment, updates the shield, and repaints the body. The
 * fields dead, Kind, shownGrade, shownAilment and pose decide which effects appear.
 */
using Godot;
using System;
using System.Linq;

namespace MirNext;

/// <summary>
/// One actor's look in the world.
/// </summary>
public partial class ActorView : Node2D
{
    /// <summary>
    /// The "omalord" key draws at double size from Frame with nearest filtering and SolidMaterial.
    /// Every other key draws at native size from Presentation with linear filtering and no
    /// material.
    /// </summary>
    private void DrawMob(int index)
    {
        if (mobSprite == null || mobLib == null) return;
        float scale = spriteKey == "omalord" ? 2f : 1f;
        var f = scale > 1f ? mobLib.Frame(index) : mobLib.Presentation(index);
        // A frame at most 4 wide and 1 high counts as empty, so the sprite keeps whatever it
        // showed before.
        if (f == null || (f.Width <= 4 && f.Height <= 1)) return;
        mobSprite.Texture = f.Texture;
        mobSprite.Centered = false;
        mobSprite.Scale = new Vector2(scale, scale);
        // The frame offset is scaled with the texture, so an offset of (10, -20) becomes (20, -40)
        // at double size.
        mobSprite.Position = new Vector2(f.X * scale, f.Y * scale);
        mobSprite.TextureFilter = scale > 1f
            ? CanvasItem.TextureFilterEnum.Nearest
            : CanvasItem.TextureFilterEnum.Linear;
        mobSprite.Material = scale > 1f ? SolidMaterial() : null;
        mobSprite.Visible = true;
        // A corpse that has finished its death motion draws dimmed.
        bool settledDown = dead && pose != Pose.Die;
        mobSprite.Modulate = settledDown
            ? new Color(0.75f, 0.75f, 0.75f, 1f) : Colors.White;
        Paperdoll.MarkBody(mobSprite, f);
    }

    /// The light column and ground pool a graded item glows with.
    void BuildDropGlow()
    {
        // The glow sits behind the actor at (24, 16) and stays hidden until TickPresentation turns
        // it on.
        gradeFx = new Node2D { Visible = false, ZIndex = -1, Position = new Vector2(24, 16) };
        // The beam and the pool share one additive material, so both brighten what lies beneath
        // them.
        var additive = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        gradeBeam = new Sprite2D
        {
            Texture = GradeLook.Beam(),
            Centered = true,
            Position = new Vector2(0, -56),
            Material = additive,
        };
        gradePool = new Sprite2D
        {
            Texture = GradeLook.Disc(),
            Centered = true,
            Scale = new Vector2(2.1f, 0.8f),
            Position = new Vector2(0, 4),
            Material = additive,
        };
        gradeFx.AddChild(gradeBeam);
        gradeFx.AddChild(gradePool);
        AddChild(gradeFx);
    }

    /// The rig that draws the timed marks a body carries.
    void BuildAilment()
    {
        afflictions = new AfflictionRig { ZIndex = 6 };
        AddChild(afflictions);
    }

    /// <summary>
    /// Prefers the body sprite and falls back to the blob only if the blob is visible and textured;
    /// null means neither qualifies.
    /// </summary>
    private Sprite2D PresentSprite()
    {
        var body = BodySprite();
        if (body != null) return body;
        if (blob != null && blob.Visible && blob.Texture != null) return blob;
        return null;
    }

    private void TickPresentation()
    {
        float now = Godot.Time.GetTicksMsec() / 1000f;
        bool showBeam = Kind == "item" && !dead
            && GradeLook.Glows(shownGrade) && gradeFx != null;
        if (gradeFx != null) gradeFx.Visible = showBeam;
        if (showBeam)
        {
            var gradeColor = GradeLook.Ui(shownGrade);
            // The alpha factor swings between 0.64 and 1.0, faster for legendary and mythic
            // grades. At the peak the beam alpha is 0.9 and the pool alpha is 0.55.
            float pulse = 0.82f + 0.18f * Mathf.Sin(now
                * (shownGrade is "legendary" or "mythic" ? 3.4f : 2.1f));
            gradeBeam.Modulate = new Color(gradeColor.R, gradeColor.G, gradeColor.B, 0.9f * pulse);
            gradePool.Modulate = new Color(gradeColor.R, gradeColor.G, gradeColor.B, 0.55f * pulse);
            // The beam is stretched vertically: 1.2 for legendary and mythic, 1.08 for rare, 1 for
            // every other grade.
            float rise = shownGrade is "legendary" or "mythic" ? 1.2f
                : shownGrade == "rare" ? 1.08f : 1f;
            gradeBeam.Scale = new Vector2(1f, rise);
        }

        // The rig gets true for dead actors and for items.
        afflictions?.Tick(shownAilment, dead || Kind == "item", PresentSprite());

        TickShield();

        // Every pose but the death motion repaints the body each tick.
        if (pose != Pose.Die) PaintBody();
    }

    /// Whether the ailment tag carries a learned mage shield: one of the
    /// comma-separated names after any `#` starts with `shield:`.
    static bool HasShield(string ailment)
    {
        if (string.IsNullOrEmpty(ailment)) return false;
        // For "poison#shield:3,slow" only "shield:3,slow" is searched, so the result is true. A
        // tag with no '#' is searched whole.
        int hashAt = ailment.IndexOf('#');
        string names = hashAt >= 0 ? ailment[(hashAt + 1)..] : ailment;
        foreach (string name in names.Split(','))
            if (name.StartsWith("shield:")) return true;
        return false;
    }

    /// Draw `Magic.mir` frames 3890..3892 — the mage-shield bubble — over
    /// the actor, three frames at 200 ms a frame. Built lazily.
    private void TickShield()
    {
        bool want = !dead && Kind != "item" && HasShield(shownAilment);
        if (!want)
        {
            if (shieldFx != null) shieldFx.Visible = false;
            return;
        }

        // The library is opened once and cached. A failed open stays null and is retried on the
        // next tick.
        shieldLib ??= MirLib.Open("Magic.mir");
        if (shieldLib == null) return;
        // Integer milliseconds divided by 200, modulo 3. For example, 1450 ms gives 7 % 3 = 1,
        // which selects frame 3891.
        int frame = (int)((Godot.Time.GetTicksMsec() / 200) % 3);
        var f = shieldLib.Frame(3890 + frame);
        if (f?.Texture == null) return;

        // The sprite is created on first need, then hidden rather than freed when the shield ends.
        if (shieldFx == null)
        {
            shieldFx = new Sprite2D
            {
                Name = "MagicShield",
                Centered = false,
                ZIndex = 6,
                Material = new CanvasItemMaterial
                    { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            };
            AddChild(shieldFx);
        }
        shieldFx.Texture = f.Texture;
        shieldFx.Position = new Vector2(f.X, f.Y);
        shieldFx.Visible = true;
    }
    

    /// <summary>
    /// Only the low three bits count, so direction 9 behaves like 1. Diagonals use 11 so each kick
    /// stays about 16 pixels long.
    /// </summary>
    static Vector2 ShoveKick(int direction) => (direction & 7) switch
    {
        0 => new Vector2(0, 16),
        1 => new Vector2(-11, 11),
        2 => new Vector2(-16, 0),
        3 => new Vector2(-11, -11),
        4 => new Vector2(0, -16),
        5 => new Vector2(11, -11),
        6 => new Vector2(16, 0),
        _ => new Vector2(11, 11),
    };
    /// 0..7 facing index from a step delta.
    public static int FacingOf(Vector2 delta)
    {
        // A delta shorter than one pixel yields Down.
        if (delta.LengthSquared() < 1f) return (int)Direction.Down;
        double ang = Math.Atan2(delta.X, -delta.Y) * 180 / Math.PI; // 0° = north, clockwise
        if (ang < 0) ang += 360;
        // A delta of (10, 0) gives 90°, and (90 + 22.5) / 45 = 2. An angle of 350° gives 8, which
        // wraps to 0.
        return ((int)(ang + 22.5) / 45) % 8;
    }

    /// <summary>
    /// Unlisted sprite keys fall back to the last entry. Some channels exceed 1.
    /// </summary>
    static Color Tint(string sprite) => sprite switch
    {
        "wolf" => new(0.72f, 0.5f, 0.32f),
        "poacher" => new(0.4f, 0.68f, 0.38f),
        "dummy" => new(0.72f, 0.72f, 0.78f),
        "scarecrow" => new(0.86f, 0.72f, 0.32f),
        "bandit" => new(0.86f, 0.42f, 0.22f),
        "warden" => new(0.85f, 0.2f, 0.22f),
        "crawler" => new(0.45f, 0.4f, 0.32f),
        "spitter" => new(0.35f, 0.7f, 0.45f),
        "skeleton" => new(0.85f, 0.85f, 0.75f),
        "shinsu" => new(0.35f, 0.75f, 1.1f),
        "deva" => new(1.2f, 1.05f, 0.55f),
        _ => new(0.78f, 0.72f, 0.85f),
    };
}
