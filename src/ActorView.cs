/*
 * Keeps one map entity's node in step with server state and plays its motion and poses between
 * updates. Setup builds the children for the entity's kind, and Apply takes each EntityState and
 * picks a snap, a walk, a cell-by-cell chase or no move at all while a dash, slide, flinch, death
 * or paralysis is playing. Each frame, Drive calls Advance, which interpolates from walkFrom to
 * goal over moveSeconds. When a step ends, Advance continues a dash, then a chase, then a queued
 * swing, then a queued cast. Poses run until poseTime passes poseLimit, and swings or casts that
 * arrive mid-step are queued rather than cutting the step short.
 */
using Godot;
using System;
using System.Collections.Generic;
using MirNext.Protocol;

namespace MirNext;

public partial class ActorView : Node2D
{
    public ulong Id;
    public bool Female { get; private set; }
    private string weaponId;
    public int CellX, CellY;
    /// <summary>
    /// While a chase is running, CellX and CellY lag behind the server, so the chase target is
    /// reported instead.
    /// </summary>
    public Vector2I ServerCell() => chasing ? new Vector2I(chaseX, chaseY) : new Vector2I(CellX, CellY);
    /// <summary>
    /// Matches either the shown cell or the chase target, so a lookup finds a mob whether or not it
    /// has caught up.
    /// </summary>
    public bool OnCell(int x, int y) => (CellX == x && CellY == y) || (chasing && chaseX == x && chaseY == y);
    public string Sprite => spriteKey;
    public Texture2D DropIcon => icon?.Texture;
    public bool Wanted => Kind == "player" && shownGrade == "wanted";
    public bool IsWalking => walking;
    public bool IsDashing => dashing;
    /// <summary>
    /// Apply will not move the actor while this is true.
    /// </summary>
    public bool IsFlinching => pose == Pose.Struck && poseTime < poseLimit;
    public bool IsCasting => pose == Pose.Spell && poseTime < poseLimit;
    /// <summary>
    /// A strikeDir of -1 means no ready stance is held; FaceToward sets it and most pose changes
    /// clear it.
    /// </summary>
    bool HoldingReady => strikeDir >= 0;
    private Paperdoll doll;
    private Sprite2D blob, icon;
    private Sprite2D mobSprite;
    private MirLib mobLib;
    private bool dead;
    private WorldName nameTag;
    private QuestBang questBang;

    public bool Dead => dead;

    public int Hp { get; private set; }
    public int Mp { get; private set; }
    public int MaxMp { get; private set; }
    public string Ailment => shownAilment;
    public string ShownName => shownName;

    public bool Revealed { get => revealed; set => revealed = value; }
    /// <summary>
    /// These are action indices asked of the monster library; Strip uses fixed frame ranges when
    /// the library lacks an action.
    /// </summary>
    private const int ActStanding = 0, ActWalking = 1, ActAttack = 9, ActStruck = 18, ActDie = 21, ActDead = 22;
    private int[] npcFrames;
    private bool mobAnchorReady;
    private Vector2 mobAnchor;
    public bool Pointed, IsSelf;
    public ulong GuildId;
    private ColorRect hpBack, hpFill;

    private Vector2 goal, walkFrom;
    private float walkTime;
    /// <summary>
    /// settle is set when a step ends with nothing queued, and Face ignores turns while it is set;
    /// BeginTravel and SnapTo clear it.
    /// </summary>
    private bool walking, placed, voiced, seen, audible, settle;
    private float idleFor;
    private int facing;
    private bool revealed;
    private Sprite2D outline, hairOutline, aimOutline;
    private bool aimGlow;
    static ShaderMaterial outlineMaterial, solidMaterial;
    static ShaderMaterial aimMaterial;
    private Node2D gradeFx;
    private Sprite2D gradeBeam;
    private Sprite2D gradePool;
    private Sprite2D dust;
    private Sprite2D holyFx, mobFx;
    private CanvasItemMaterial mobFxAdd;
    private Sprite2D shieldFx;
    private MirLib shieldLib;
    private AfflictionRig afflictions;
    /// <summary>
    /// The target cell and its world position for a mob that walks there one cell at a time through
    /// StepChase.
    /// </summary>
    private int chaseX, chaseY;
    private Vector2 chaseWorld;
    private bool chasing;
    private ActorView.Pose pose;
    private float poseTime;
    private bool castQueued;
    public bool DriveMotion, RowOcclusion;
    private bool dashing, sliding;
    private int dashEndX, dashEndY;
    private float slideTime, slideSeconds;
    private Vector2 slideFrom, slideTo;
    private bool charging;
    private float chargeTime;
    private Sprite2D chargeFx;
    private MirLib chargeLib;
    private CanvasItemMaterial chargeAdd;

    /// <summary>
    /// Health bar parts start hidden; SetHp only resizes the fill. Entities that are not players or
    /// items get the soft blob, shown smaller and flatter for dummies.
    /// </summary>
    public void Setup(string kind, Texture2D soft)
    {
        Kind = kind;
        if (kind == "player")
        {
            doll = new Paperdoll();
            AddChild(doll);
        }
        else if (kind == "item")
        {
            icon = new Sprite2D { Centered = true, Position = new Vector2(24, 16) };
            AddChild(icon);
            BuildDropGlow();
            // Redraws the icon when art options change, so smoothing takes effect without a new
            // state.
            ArtOptions.Changed += RefreshDrop;
        }
        else
        {
            blob = new Sprite2D { Texture = soft, TextureFilter = CanvasItem.TextureFilterEnum.Linear, Scale = kind == "dummy" ? new Vector2(0.7f, 0.45f) : new Vector2(0.42f, 0.42f) };
            AddChild(blob);
        }
        nameTag = new WorldName { ZIndex = 8 };
        AddChild(nameTag);
        hpBack = new ColorRect { Position = new Vector2(-16, -62), Size = new Vector2(32, 4), Color = new Color(0, 0, 0, 0.65f), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        AddChild(hpBack);
        hpFill = new ColorRect { Position = new Vector2(-16, -62), Size = new Vector2(32, 4), Color = new Color(0.75f, 0.15f, 0.12f), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        AddChild(hpFill);
        BuildAilment();
    }

    /// <summary>
    /// With move false the state and look are still updated but the position is left alone.
    /// </summary>
    public void Apply(EntityState state, Vector2 world, bool snap, bool move = true)
    {
        Id = state.Id;
        Kind = state.Kind;
        ClassId = state.ClassId ?? "";
        // Clone summons skip the death animation.
        MistOnDeath = Kind == "summon" && (state.Name ?? "").StartsWith("Clone(", StringComparison.Ordinal);
        // Any other gender value keeps the earlier Female flag.
        if (state.Gender == "female" || state.Gender == "male") Female = state.Gender == "female";
        // The old dead flag counts too, so a corpse never starts walking. A MaxHp of 0 means
        // health is unknown, so Hp 0 does not count as dead.
        bool dying = dead || state.Dead || (Kind != "item" && Kind != "dummy" && state.MaxHp > 0 && state.Hp <= 0);
        // A dash is dropped only if the server reports a cell other than its end; reaching the end
        // lets it finish playing.
        if (dashing && (state.X != dashEndX || state.Y != dashEndY)) dashing = false;
        bool stunned = (state.Ailment ?? "").Contains("paralyze");
        // Paralysis drops the chase and queued swing and cuts an attack or struck pose, so the
        // actor stands still.
        if (stunned)
        {
            chasing = false;
            queuedAttackDir = -1;
            if (pose == Pose.Attack || pose == Pose.Struck)
            {
                pose = Pose.None;
                poseTime = 0;
            }
        }
        // During a slide, or a dash toward the reported cell, the glide already carries the actor
        // there.
        bool gliding = sliding || (dashing && state.X == dashEndX && state.Y == dashEndY);
        if (!gliding && move && !IsFlinching && !dying && !stunned)
        {
            // Already stepping toward this cell, so the step is not restarted.
            bool stepping = walking && state.X == CellX && state.Y == CellY;
            if (!stepping)
            {
                int oldX = CellX;
                int oldY = CellY;
                // Chebyshev distance: from (10,10) to (12,11) the span is 2, which travels as a
                // run. Before first placement it is 0.
                int span = placed ? Math.Max(Math.Abs(state.X - CellX), Math.Abs(state.Y - CellY)) : 0;
                bool moved = placed && span > 0;
                Vector2 from = Position;
                CellX = state.X;
                CellY = state.Y;
                // The first placement or an explicit snap teleports.
                if (!placed || snap)
                {
                    facing = state.Direction;
                    SnapTo(state.X, state.Y, world, state.Direction);
                }
                else if (moved && mobLib != null)
                {
                    CellX = oldX;
                    CellY = oldY;
                    chaseX = state.X;
                    chaseY = state.Y;
                    chaseWorld = world;
                    chasing = true;
                    if (!walking) StepChase();
                }
                else if (moved && IsCasting)
                {
                    Position = walkFrom = goal = world;
                    walking = false;
                }
                else if (moved)
                {
                    BeginTravel(state.X, state.Y, world, FacingOf(world - from), span >= 2);
                }
                else goal = world;
            }
        }
        bool wasDead = dead;
        bool nowDead = state.Dead || (Kind != "item" && Kind != "dummy" && state.MaxHp > 0 && state.Hp <= 0);
        // dies is true only on the transition, so the death animation starts once.
        bool dies = nowDead && !dead;
        dead = nowDead;
        if (Kind == "item") ShowDrop(state.Sprite);
        else if (doll == null) EnsureMob(state.Sprite);
        shownGrade = state.Grade ?? "";
        GuildId = state.GuildId;
        shownAilment = state.Ailment ?? "";
        if (Kind == "item" && icon != null) icon.Modulate = GradeLook.Tint(shownGrade);
        if (blob != null && blob.Visible) blob.Modulate = state.Dead ? new Color(0.35f, 0.35f, 0.35f) : Tint(state.Sprite);
        // A non-player with a class and a known gender gets a paperdoll in place of the blob;
        // index 0 draws it beneath the name tag and health bar.
        if (doll == null && Kind != "item" && !string.IsNullOrEmpty(state.ClassId) && (state.Gender == "female" || state.Gender == "male"))
        {
            if (blob != null) blob.Visible = false;
            doll = new Paperdoll();
            AddChild(doll);
            MoveChild(doll, 0);
        }
        if (doll != null)
        {
            PaintBody();
            if ((Kind == "player" || !string.IsNullOrEmpty(state.ClassId)) && (state.Gender != "" || state.WeaponShape > 0 || state.ArmourShape > 0))
            {
                // Shapes become two-digit ids; ArmourShape 3 gives "03". WeaponShape counts from 1
                // with 0 meaning none, so shape 5 gives "04".
                armourId = state.ArmourShape.ToString("00");
                weaponId = state.WeaponShape > 0 ? (state.WeaponShape - 1).ToString("00") : null;
                doll.SetLook(ClassId, Female, armourId, weaponId);
            }
        }
        // The death animation, a revival or a refreshed standing frame for an idle mob, whichever
        // applies first.
        if (dies && !MistOnDeath) BeginDeath();
        else if (wasDead && !dead) Revive();
        else if (mobLib != null && !dead && !walking && pose == Pose.None && !HoldingReady) ShowStanding();
        RawName = state.Name ?? "";
        shownName = Kind == "npc" ? NpcNames.Display(state.Name) : RawName;
        // A floor of 1 keeps SetHp from dividing by zero.
        MaxHp = state.MaxHp > 0 ? state.MaxHp : 1;
        Hp = state.Hp;
        MaxMp = state.MaxMp;
        Mp = state.Mp;
        SetHp(state.Hp);
        PlaceName();
    }

    private void RefreshDrop()
    {
        if (Kind == "item") ShowDrop(spriteKey);
    }

    /// <summary>
    /// spriteKey is stored before the icon check so RefreshDrop can redraw later. A numeric id
    /// reads the next library index, so "12" reads image 13 of Items.mir; a negative or non-numeric
    /// id hides the icon.
    /// </summary>
    private void ShowDrop(string sprite)
    {
        spriteKey = sprite ?? "";
        if (icon == null) return;
        bool smooth = ArtOptions.SmoothItems;
        MirFrame frame = null;
        // Gem sprites are "gem:shape:tier". Anything else with the wrong number of parts or
        // non-numeric fields shows no icon.
        if (sprite != null && sprite.StartsWith("gem:"))
        {
            string[] parts = sprite.Split(':');
            if (parts.Length == 3 && int.TryParse(parts[1], out int shape) && int.TryParse(parts[2], out int tier))
                frame = ItemArt.Gem(shape, tier, smooth);
        }
        else if (int.TryParse(sprite, out int image) && image >= 0)
            frame = MirLib.Open("Items.mir")?.Shown(image + 1, smooth);
        icon.Texture = frame?.Texture;
        icon.TextureFilter = smooth ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.Nearest;
        icon.Visible = frame != null;
    }

    public void SetHp(int hp)
    {
        Hp = hp;
        // Hp 30 of 120 gives 0.25, a fill 8 pixels wide; values outside 0 to MaxHp are clamped.
        float ratio = MaxHp <= 0 ? 0 : Mathf.Clamp((float)hp / MaxHp, 0, 1);
        hpFill.Size = new Vector2(32 * ratio, 4);
    }

    /// <summary>
    /// Holds a ready stance toward a direction; it is ignored while the actor is dead, walking,
    /// attacking or dying.
    /// </summary>
    public void FaceToward(int direction)
    {
        if (dead || walking || pose == Pose.Attack || pose == Pose.Die) return;
        facing = direction;
        strikeDir = direction;
        if (pose == Pose.None) ShowReady();
    }

    public void ReleaseReady() { strikeDir = -1; }

    /// <summary>
    /// The ready direction is cleared even when the idle pose cannot be shown yet.
    /// </summary>
    public void ReleaseToIdle()
    {
        strikeDir = -1;
        if (dead || walking || pose == Pose.Attack || pose == Pose.Die) return;
        ShowIdle();
    }

    public Vector2 AimPoint() => doll != null && doll.RestCenter(out Vector2 rest) ? doll.ToGlobal(rest) : GlobalPosition;

    /// <summary>
    /// Turn only works with no pose and drops the ready stance. Face refuses during an attack, a
    /// held stance or a settle, and redraws the doll only when idle.
    /// </summary>
    public void Turn(int direction)
    {
        if (dead || walking || pose != Pose.None) return;
        facing = direction;
        strikeDir = -1;
        doll?.SetDirection(direction);
    }

    public void Face(int direction)
    {
        if (pose == Pose.Attack || HoldingReady || settle) return;
        facing = direction;
        if (!walking && pose == Pose.None) doll?.SetDirection(direction);
    }

    public void PlayAttack(int direction)
    {
        pendingAction = ActAttack;
        PlaySwing(direction, ActAttack);
    }

    public void PlayLibAttack(int direction, int action)
    {
        // An action below 1 falls back to the default attack.
        if (action < 1) action = ActAttack;
        pendingAction = action;
        PlaySwing(direction, action);
    }

    // The swing queued mid-step, with the library action it came with (the default attack for
    // PlayAttack's).
    private void PlayQueuedAttack()
    {
        int direction = queuedAttackDir;
        queuedAttackDir = -1;
        PlayLibAttack(direction, pendingAction);
    }

    private void PlaySwing(int direction, int action)
    {
        // attackAction is recorded even when the swing is dropped or queued.
        attackAction = action;
        if (dead) return;
        // A swing that arrives mid-step is queued in queuedAttackDir and played when the step ends.
        // pendingAction keeps the library action for that replay.
        if (walking || chasing)
        {
            queuedAttackDir = direction;
            return;
        }
        facing = direction;
        strikeDir = direction;
        pose = Pose.Attack;
        poseTime = 0;
        poseLimit = 0.6f;
        FitSwing(action);
        if (doll != null) doll.BeginAction(facing, 136, 6, 6, poseLimit);
        else if (mobLib != null)
        {
            ShowAttack(0);
            if (audible) GameAudio.Monster(spriteKey, 1);
        }
    }

    /// <summary>
    /// Stretches a library attack to its strip length: 8 frames at 120 ms give 0.96 s, and 2 frames
    /// at 100 ms give 0.2, raised to 0.3. The default attack keeps 0.6 s.
    /// </summary>
    private void FitSwing(int action)
    {
        if (action == ActAttack || mobLib == null || !mobLib.TryAction(action, out MirActionStrip strip) || strip.Count < 1) return;
        int ms = strip.Interval > 0 ? strip.Interval : 100;
        poseLimit = strip.Count * ms / 1000f;
        if (poseLimit < 0.3f) poseLimit = 0.3f;
    }

    public void PlayShot(int direction)
    {
        if (dead) return;
        if (walking || chasing)
        {
            queuedAttackDir = direction;
            return;
        }
        facing = direction;
        strikeDir = direction;
        pose = Pose.Attack;
        poseTime = 0;
        poseLimit = 0.8f;
        doll?.BeginBowShot(facing);
    }

    public void SetEquip(string classId, bool female, string armourId, string weaponId)
    {
        // An empty classId keeps the current class; an empty armour id becomes "00".
        if (!string.IsNullOrEmpty(classId)) ClassId = classId;
        Female = female;
        this.armourId = string.IsNullOrEmpty(armourId) ? "00" : armourId;
        this.weaponId = string.IsNullOrEmpty(weaponId) ? null : weaponId;
        doll?.SetLook(ClassId, Female, this.armourId, this.weaponId);
    }

    public void SetWeaponGlow(string element) => doll?.SetGlow(element);

    /// <summary>
    /// Lasts 0.4 s for a paperdoll, 1.4 s for a scarecrow, and 1 s for other mobs, or 0.1 s per
    /// frame when their death strip has more than 10 frames (14 frames give 1.4 s). All queued work
    /// is cleared and the health bar is hidden.
    /// </summary>
    private void BeginDeath()
    {
        walking = false;
        pose = Pose.Die;
        poseTime = 0;
        poseLimit = doll != null ? 0.4f : (Scarecrow() ? 1.4f : 1);
        if (doll == null && mobLib != null && !Scarecrow())
        {
            int deathFrames = DeathFrames();
            if (deathFrames > 10) poseLimit = deathFrames * 0.1f;
        }
        strikeDir = -1;
        chasing = false;
        queuedAttackDir = -1;
        castQueued = false;
        if (hpFill != null) hpFill.Visible = false;
        if (hpBack != null) hpBack.Visible = false;
        if (doll != null)
        {
            doll.BeginAction(facing, 384, 4, 4, 0.4f);
            GameAudio.Play(10144);
        }
        else if (mobLib != null)
        {
            ShowDeathFrame(0);
            if (seen && audible) GameAudio.Monster(spriteKey, 3);
        }
    }

    public bool MistOnDeath { get; private set; }

    /// <summary>
    /// Dead flag set locally; Clone summons get no animation, and items and dummies are ignored.
    /// </summary>
    public void MarkDead()
    {
        if (dead || Kind == "item" || Kind == "dummy") return;
        dead = true;
        if (MistOnDeath) return;
        BeginDeath();
    }

    private void Revive()
    {
        pose = Pose.None;
        poseTime = 0;
        walking = false;
        strikeDir = -1;
        doll?.SetDirection(facing);
        if (mobLib != null && !dead) ShowStanding();
    }

    /// <summary>
    /// A mob without a paperdoll plays its attack instead. A walking paperdoll queues the cast, and
    /// Advance later calls PlayCast with no argument, so the stored castPoseSeconds applies.
    /// </summary>
    public void PlayCast(float seconds = 0)
    {
        // Cast durations under 0.05 s are ignored, and the previous castPoseSeconds is kept.
        if (seconds >= 0.05f) castPoseSeconds = seconds;
        if (dead) return;
        if (doll == null)
        {
            if (mobLib != null) PlayAttack(facing);
            return;
        }
        if (walking)
        {
            castQueued = true;
            return;
        }
        castQueued = false;
        pose = Pose.Spell;
        poseTime = 0;
        poseLimit = castPoseSeconds;
        doll.BeginAction(facing, 296, 6, 6, poseLimit);
    }

    public void PlayStruck()
    {
        if (dead || pose == Pose.Die) return;
        // A hit in the first 0.08 s of a step restores the facing from before the step.
        if (walking && walkTime < 0.08f) facing = facingBeforeStep;
        // The actor jumps to its chase target or step end, and queued work is dropped, so the
        // flinch plays in place.
        if (chasing)
        {
            CellX = chaseX;
            CellY = chaseY;
            goal = chaseWorld;
            Position = chaseWorld;
        }
        else if (walking) Position = goal;
        walking = false;
        chasing = false;
        queuedAttackDir = -1;
        castQueued = false;
        if (sliding)
        {
            Position = slideTo;
            sliding = false;
        }
        pose = Pose.Struck;
        poseTime = 0;
        poseLimit = 0.4f;
        if (doll != null) doll.BeginAction(facing, 360, 3, 3, poseLimit);
        else if (mobLib != null)
        {
            ShowStruck();
            if (audible) GameAudio.Monster(spriteKey, 2);
        }
    }

    public void Drive(double delta)
    {
        if (walking) Advance(delta);
    }

    /// <summary>
    /// Needs at least two cells with a matching world list, or nothing happens. The first entry is
    /// the start and is taken at once; the rest are queued. At pace 3.6 a paperdoll step takes
    /// about 0.14 s.
    /// </summary>
    public void BeginDash(IReadOnlyList<Vector2I> cells, IReadOnlyList<Vector2> worlds)
    {
        dashLeft.Clear();
        dashWorld.Clear();
        dashing = false;
        if (cells == null || worlds == null || cells.Count < 2 || worlds.Count != cells.Count) return;
        walking = false;
        chasing = false;
        sliding = false;
        Position = worlds[0];
        CellX = cells[0].X;
        CellY = cells[0].Y;
        goal = Position;
        walkFrom = Position;
        for (int a = 1; a < cells.Count; a++)
        {
            dashLeft.Enqueue(cells[a]);
            dashWorld.Enqueue(worlds[a]);
        }
        Vector2I end = cells[cells.Count - 1];
        dashEndX = end.X;
        dashEndY = end.Y;
        dashing = true;
        StepDash();
    }

    private void StepDash()
    {
        if (dashLeft.Count == 0 || dashWorld.Count == 0)
        {
            dashing = false;
            return;
        }
        Vector2I cell = dashLeft.Dequeue();
        Vector2 world = dashWorld.Dequeue();
        // Each dash step is a running travel, and Advance calls this again until both queues are
        // empty.
        BeginTravel(cell.X, cell.Y, world, FacingOf(world - Position), true, 3.6f);
    }

    /// <summary>
    /// The time is at least 0.08 s. With faceTravel false the facing turns by 4 of 8 directions, so
    /// sliding toward direction 2 faces 6.
    /// </summary>
    public void BeginSlide(int x, int y, Vector2 world, float seconds, bool faceTravel = true)
    {
        if (dead) return;
        walking = false;
        chasing = false;
        dashing = false;
        queuedAttackDir = -1;
        sliding = true;
        slideFrom = Position;
        slideTo = world;
        slideTime = 0;
        slideSeconds = seconds < 0.08f ? 0.08f : seconds;
        CellX = x;
        CellY = y;
        goal = world;
        int newFacing = FacingOf(world - Position);
        if (!faceTravel) newFacing = (newFacing + 4) % 8;
        facing = newFacing;
        if (doll != null) doll.SetDirection(facing);
        else if (mobLib != null) ShowStanding();
        PaintBody();
    }

    /// <summary>
    /// Everything moving or queued stops before the shove pose.
    /// </summary>
    public void PlayDashFail()
    {
        if (dead) return;
        walking = false;
        chasing = false;
        dashing = false;
        sliding = false;
        queuedAttackDir = -1;
        castQueued = false;
        pose = Pose.Shove;
        poseTime = 0;
        poseLimit = 0.45f;
        if (doll != null) doll.BeginShove(facing, poseLimit);
    }

    private void TickSlide(float delta)
    {
        if (!sliding) return;
        slideTime += delta;
        // Linear over slideSeconds; the body tint is repainted at the end so the slide grey
        // clears.
        float along = Mathf.Clamp(slideTime / slideSeconds, 0, 1);
        Position = slideFrom.Lerp(slideTo, along);
        if (along < 1) return;
        sliding = false;
        Position = slideTo;
        PaintBody();
    }

    public void ShowCharge(bool on)
    {
        // The library and additive sprite are made on first use and kept for later charges.
        charging = on;
        chargeTime = 0;
        if (!on)
        {
            if (chargeFx != null) chargeFx.Visible = false;
            return;
        }
        if (chargeLib == null) chargeLib = MirLib.Open("Magic2.mir");
        if (chargeFx == null)
        {
            chargeAdd = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            chargeFx = new Sprite2D { Name = "TwinCharge", Centered = false, ZIndex = 7, Material = chargeAdd };
            AddChild(chargeFx);
        }
        chargeFx.Visible = true;
        TickCharge(0);
    }

    private void TickCharge(float delta)
    {
        if (!charging || chargeFx == null || chargeLib == null) return;
        chargeTime += delta;
        // Six frames of 0.08 s each loop: at 0.5 s the frame is 6 mod 6, which is 0, so image 210
        // shows.
        int frame = (int)(chargeTime / 0.08f) % 6;
        MirFrame f = chargeLib.Presentation(210 + frame);
        if (f == null)
        {
            chargeFx.Visible = false;
            return;
        }
        chargeFx.Texture = f.Texture;
        chargeFx.Centered = false;
        float lift = f.Y > -24 ? -56 : 0;
        chargeFx.Position = new Vector2(f.X, f.Y + lift);
        chargeFx.Visible = true;
    }

    /// <summary>
    /// Paralysis or a slide greys the body, tdstun brightens it to yellow only when not paralyzed,
    /// and stealth halves the alpha of either.
    /// </summary>
    private void PaintBody()
    {
        bool stunned = !dead && shownAilment != null && shownAilment.Contains("paralyze");
        bool shaken = !dead && !stunned && shownAilment != null && shownAilment.Contains("tdstun");
        bool unseen = !dead && shownAilment != null && shownAilment.Contains("stealth");
        Color body = Colors.White;
        if (!dead && (sliding || stunned)) body = new Color(0.48f, 0.48f, 0.52f);
        else if (shaken) body = new Color(1.15f, 1.02f, 0.42f);
        if (unseen) body = new Color(body.R, body.G, body.B, 0.5f);
        if (doll != null) doll.Modulate = body;
        if (mobSprite != null) mobSprite.Modulate = body;
    }

    /// <summary>
    /// A step takes 0.5 s for a paperdoll and 0.6 s for a mob, divided by pace; a pace of 0 or less
    /// counts as 1.
    /// </summary>
    public void BeginTravel(int x, int y, Vector2 world, int direction, bool running, float pace = 1f)
    {
        CellX = x;
        CellY = y;
        facingBeforeStep = facing;
        facing = direction;
        walkFrom = Position;
        goal = world;
        walkTime = 0;
        walking = true;
        walkPace = pace > 0 ? pace : 1f;
        if (doll != null) moveSeconds = 0.5f / walkPace;
        else moveSeconds = 0.6f / walkPace;
        placed = true;
        settle = false;
        idleFor = 0;
        pose = Pose.None;
        strikeDir = -1;
        doll?.BeginMove(direction, running, moveSeconds);
        if (mobLib != null) ShowWalking();
    }

    /// <summary>
    /// Clears all motion and queued work; a dead actor shows its corpse, or a hidden scarecrow.
    /// </summary>
    public void SnapTo(int x, int y, Vector2 world, int direction)
    {
        CellX = x;
        CellY = y;
        facing = direction;
        Position = walkFrom = goal = world;
        walking = false;
        settle = false;
        idleFor = 0;
        placed = true;
        pose = Pose.None;
        strikeDir = -1;
        chasing = false;
        queuedAttackDir = -1;
        castQueued = false;
        if (dead)
        {
            doll?.ShowDead(facing);
            if (Scarecrow()) HideScarecrow();
            else if (mobLib != null) ShowCorpse();
        }
        else
        {
            doll?.SetDirection(direction);
            if (mobLib != null) ShowStanding();
        }
    }

    /// <summary>
    /// Runs on arrival in order: the next dash cell, the next chase cell, a queued swing, a queued
    /// cast, or settle.
    /// </summary>
    private void Advance(double delta)
    {
        walkTime += (float)delta;
        float along = Mathf.Clamp(walkTime / moveSeconds, 0, 1);
        Position = walkFrom.Lerp(goal, along);
        doll?.TickMove((float)delta);
        if (mobLib != null) ShowWalking();
        if (along < 1) return;
        walking = false;
        Position = goal;
        // The doll's own direction is taken as the final facing.
        if (doll != null) facing = doll.Direction;
        if (dashing)
        {
            StepDash();
            if (walking) return;
            dashing = false;
        }
        if (mobLib != null && (chasing || queuedAttackDir >= 0))
        {
            StepChase();
            if (walking) return;
        }
        if (queuedAttackDir >= 0) PlayQueuedAttack();
        else if (castQueued)
        {
            PlayCast();
        }
        else settle = true;
    }

    /// <summary>
    /// Moves one cell toward the target. A diagonal step is used only when both gaps are 1;
    /// otherwise the longer axis moves first, so dx 3 and dy 1 moves along x, and equal gaps of 2
    /// move along x. World positions are offset from chaseWorld by cell size.
    /// </summary>
    private void StepChase()
    {
        int dx = chaseX - CellX;
        int dy = chaseY - CellY;
        int stepX = Math.Sign(dx);
        int stepY = Math.Sign(dy);
        if (stepX == 0 && stepY == 0)
        {
            chasing = false;
            if (queuedAttackDir >= 0) PlayQueuedAttack();
            return;
        }
        int ax = Math.Abs(dx);
        int ay = Math.Abs(dy);
        if (ax > 0 && ay > 0 && (ax > 1 || ay > 1))
        {
            if (ax < ay) stepX = 0;
            else stepY = 0;
        }
        int nextX = CellX + stepX;
        int nextY = CellY + stepY;
        Vector2 world = chaseWorld + new Vector2((nextX - chaseX) * MirMap.CellW, (nextY - chaseY) * MirMap.CellH);
        BeginTravel(nextX, nextY, world, FacingOf(new Vector2(stepX, stepY)), false);
    }

    /// <summary>
    /// The sprite's opaque rectangle meta is in its own local space; the map point goes through the
    /// grandparent's transform. Anything narrower or shorter than 2 pixels never hits.
    /// </summary>
    public bool HitBody(Vector2 mapPoint)
    {
        Sprite2D sprite = BodySprite();
        if (sprite == null || !sprite.HasMeta("opaque_w")) return false;
        int width = (int)sprite.GetMeta("opaque_w");
        int height = (int)sprite.GetMeta("opaque_h");
        if (width < 2 || height < 2) return false;
        Rect2 inside = new Rect2((int)sprite.GetMeta("opaque_x"), (int)sprite.GetMeta("opaque_y"), width, height);
        Vector2 global = ((Node2D)GetParent().GetParent()).ToGlobal(mapPoint);
        return inside.HasPoint(sprite.ToLocal(global));
    }

    public Vector2 BodyCenter()
    {
        Sprite2D sprite = BodySprite();
        if (sprite == null || !sprite.HasMeta("opaque_w")) return GlobalPosition;
        float x = (int)sprite.GetMeta("opaque_x") + (int)sprite.GetMeta("opaque_w") * 0.5f;
        float y = (int)sprite.GetMeta("opaque_y") + (int)sprite.GetMeta("opaque_h") * 0.5f;
        return sprite.ToGlobal(new Vector2(x, y));
    }

    /// <summary>
    /// Adds the positions of the nodes between the sprite and this node, ignoring their scale and
    /// rotation, and gives the box in this node's parent space.
    /// </summary>
    public Rect2 BodyRect()
    {
        Sprite2D sprite = BodySprite();
        if (sprite == null) return new Rect2(Position, Vector2.Zero);
        Rect2 box = sprite.GetRect();
        Vector2 offset = sprite.Position;
        for (Node2D node = sprite.GetParent() as Node2D; node != null && node != this; node = node.GetParent() as Node2D)
            offset += node.Position;
        box.Position += Position + offset;
        return box;
    }

    /// <summary>
    /// Uses the library's strip for the action when it has frames, else the given fallback range.
    /// </summary>
    private MobStrip Strip(int action, int start, int count, int skip)
    {
        if (mobLib != null && mobLib.TryAction(action, out MirActionStrip strip) && strip.Count > 0)
            return new MobStrip(strip.Start, strip.Count, strip.Skip);
        return new MobStrip(start, count, skip);
    }

    /// <summary>
    /// True when the death strips equal the fallback values, including when the library lacks them;
    /// DeathFrames then uses 10.
    /// </summary>
    private bool TunedDeath()
    {
        MobStrip died = Strip(ActDie, 144, 10, 0);
        MobStrip gone = Strip(ActDead, 153, 1, 9);
        return died.Start == 144 && died.Count == 10 && died.Skip == 0
            && gone.Start == 153 && gone.Skip == 9;
    }

    private int DeathFrames()
    {
        if (spriteKey == "deer") return 7;
        if (Scarecrow() || TunedDeath()) return 10;
        return Strip(ActDie, 144, 10, 0).Count;
    }

    private void ShowStanding()
    {
        HideMobFx();
        // NPC sprite keys take their own stand frame; other mobs show frame 1 of the standing
        // strip when it has more than one frame.
        if (spriteKey.StartsWith("npc/"))
        {
            DrawMob(NpcStandFrame());
            return;
        }
        MobStrip strip = Strip(ActStanding, 0, 4, 0);
        ShowStrip(strip, strip.Count > 1 ? 1 : 0);
    }

    /// <summary>
    /// The frame follows walk progress: a 6-frame strip has a span of 5, so over 0.6 s each frame
    /// lasts 0.12 s. At 0.3 s step 2 shows strip frame 3, and the clamp holds frame 5 at the end,
    /// skipping frame 0.
    /// </summary>
    private void ShowWalking()
    {
        HideMobFx();
        MobStrip strip = Strip(ActWalking, 32, 6, 0);
        int span = strip.Count > 1 ? strip.Count - 1 : 1;
        float seconds = moveSeconds > 0.05f ? moveSeconds : 0.6f;
        int step = (int)(walkTime / (seconds / span));
        if (step > span - 1) step = span - 1;
        if (step < 0) step = 0;
        ShowStrip(strip, strip.Count > 1 ? 1 + step : 0);
    }
}
