/*
 * Draws one actor each frame and keeps its name, quest mark and outlines on its body. _Process
 * advances slides, walks or a timed pose, then calls ApplyDepth, which sets draw order by map row
 * and re-syncs the hover outline, the aim outline and the name tag; PlaceName in turn places the
 * quest mark. Monster art comes from a frame library (mobLib), read through strips of start, count
 * and stride offset by facing, with a holy aura layer and an additive effect layer drawn to match
 * some frames. Outline ghosts and the name tag can be moved onto the map's overlay or screen
 * layer, so _ExitTree frees what no longer hangs under this node.
 */
using System.Collections.Generic;
using Godot;

namespace MirNext;

// One character on the map: me, another player, a monster, a townsperson or
// a ground item. A player draws the real paperdoll; a monster draws the
// frames of its own .dat.
public partial class ActorView : Node2D
{
    // Where the lettering belongs. Every body's art sits differently in its
    // own strip, so each anchor is derived from the .dat it actually draws
    // with rather than a common figure. A player takes its resting frame if
    // one is named, else the live paint's opaque band, else the sprite's own
    // rectangle.
    Vector2 NameAnchor()
    {
        // Monsters, dummies and townspeople take the anchor cached from their own art; everything
        // after this line serves players and items.
        if (Kind is "mob" or "dummy" or "npc") return MobNameAnchor();
        // A resting centre from the paperdoll wins over the live sprite's band.
        if (doll != null && doll.RestCenter(out var rest)) return rest;
        var sprite = BodySprite();
        // The opaque band is read from metadata on the sprite; a band under 2 pixels wide or high
        // counts as absent.
        if (sprite != null && sprite.Visible && sprite.Texture != null
            && sprite.HasMeta("opaque_w")
            && (int)sprite.GetMeta("opaque_w", 0) >= 2
            && (int)sprite.GetMeta("opaque_h", 0) >= 2)
        {
            // Centre of the band in the sprite's own space, e.g. opaque_x 10 and opaque_w 20 give
            // cx 20.
            float cx = (int)sprite.GetMeta("opaque_x", 0) + (int)sprite.GetMeta("opaque_w", 0) * 0.5f;
            float cy = (int)sprite.GetMeta("opaque_y", 0) + (int)sprite.GetMeta("opaque_h", 0) * 0.5f;
            // Going through global space carries the sprite's offset and scale into this node's
            // space; rounding keeps the label on whole pixels.
            var p = ToLocal(sprite.ToGlobal(new Vector2(cx, cy)));
            return new Vector2(Mathf.Round(p.X), Mathf.Round(p.Y));
        }
        // Last resort: an item takes its icon's position, anything else the node's origin.
        return Kind == "item" && icon != null ? new Vector2(Mathf.Round(icon.Position.X), Mathf.Round(icon.Position.Y)) : Vector2.Zero;
    }
    // Head over the visible body. A monster without a .dat on this machine
    // keeps the generic height above its ground oval.
    Vector2 MobNameAnchor()
    {
        // A computed anchor is reused; the fallback below is never cached, so an actor without
        // usable art returns it afresh on each call.
        if (mobAnchorReady) return mobAnchor;
        // Frame 17 of the library is the reference; with no library this is null and the fallback
        // is used.
        var stand = mobLib?.Frame(17);
        if (stand == null || stand.OpaqueW < 2 || stand.OpaqueH < 2)
            return new Vector2(Mathf.Round(24f), Mathf.Round(-16f));
        // Centre of the opaque box plus the frame's own draw offset, e.g. X -30, OpaqueX 12,
        // OpaqueW 40 give -30 + 12 + 20 = 2.
        mobAnchor = new Vector2(Mathf.Round(stand.X + stand.OpaqueX + stand.OpaqueW * 0.5f),
            Mathf.Round(stand.Y + stand.OpaqueY + stand.OpaqueH * 0.5f));
        // This monster's art is drawn at double size, so every landmark read
        // off its sheet must be doubled to land on the doubled art.
        if (spriteKey == "omalord") mobAnchor *= 2f;
        mobAnchorReady = true;
        return mobAnchor;
    }
    // Ink an actor's name. A wanted player wears its mark first; then guild
    // wars, the party, the player's own guild and its allies; else the
    // grade decides.
    Color NameInk()
    {
        // The wanted colour comes first and is not limited by IsSelf.
        if (Kind == "player" && shownGrade == "wanted")
            return new Color(1f, 0.28f, 0.22f, 1f);
        // Only other players who belong to a guild reach these checks, taken in order, so a guild
        // listed both at war and as an ally reads as war, and a party member reads blue before
        // own-guild green.
        if (Kind == "player" && !IsSelf && GuildId != 0)
        {
            if (SocialView.Wars.Contains((long)GuildId)) return new Color(1f, 0.55f, 0.20f, 1f);
            if (SocialView.Party.Contains(Id)) return new Color(0.43f, 0.78f, 0.94f, 1f);
            if ((long)GuildId == SocialView.GuildId) return new Color(0.40f, 0.80f, 0.45f, 1f);
            if (SocialView.Allies.Contains((long)GuildId)) return new Color(0.35f, 0.78f, 0.72f, 1f);
        }
        // A party member outside any guild still reads blue.
        if (Kind == "player" && !IsSelf && SocialView.Party.Contains(Id))
            return new Color(0.43f, 0.78f, 0.94f, 1f);
        if (Kind == "npc") return new Color(0.20f, 1f, 0.22f, 1f);
        // An item colours its name only when its grade glows.
        if (Kind == "item" && GradeLook.Glows(shownGrade)) return GradeLook.Ui(shownGrade);
        // A pet wears the colour of its rank, `pl<n>`.
        if (shownGrade.Length > 2 && shownGrade.StartsWith("pl")
            && int.TryParse(shownGrade.Substring(2), out int petLevel))
            return GradeLook.PetColor(petLevel);
        // A rare or elite mob reads by its grade; anything else is white.
        if (Kind == "mob" && shownGrade is "rare" or "elite")
            return GradeLook.ColorOf(shownGrade);
        // Townspeople, glowing items, pets and graded mobs have returned above; everything else
        // falls through to white.
        return Colors.White;
    }
    /// <summary>
    /// One material shared by every actor through a static field, rebuilt when the cached one was
    /// freed or lost its shader; null when the shader cannot be loaded, and the caller then hides
    /// its ghost.
    /// </summary>
    static ShaderMaterial OutlineMaterial()
    {
        if (outlineMaterial != null && GodotObject.IsInstanceValid(outlineMaterial) && outlineMaterial.Shader != null)
            return outlineMaterial;
        var shader = GD.Load<Shader>("res://Shaders/outline.gdshader");
        if (shader == null) return null;
        outlineMaterial = new ShaderMaterial { Shader = shader };
        return outlineMaterial;
    }
    /// <summary>
    /// Same lazy, shared caching for the solid shader.
    /// </summary>
    static ShaderMaterial SolidMaterial()
    {
        if (solidMaterial != null && GodotObject.IsInstanceValid(solidMaterial) && solidMaterial.Shader != null)
            return solidMaterial;
        var shader = GD.Load<Shader>("res://Shaders/solid.gdshader");
        if (shader == null) return null;
        solidMaterial = new ShaderMaterial { Shader = shader };
        return solidMaterial;
    }
    /// The single visible body layer for this actor: the paperdoll's armour
    /// when dressed, else a monster's `.dat` sprite.
    Sprite2D BodySprite()
    {
        // Armour counts only when visible and textured; otherwise a dressed actor falls through to
        // the monster sprite.
        if (doll != null)
        {
            var armour = doll.GetNodeOrNull<Sprite2D>("Armour");
            if (armour != null && armour.Visible && armour.Texture != null) return armour;
        }
        // Null means there is no body to outline or anchor to.
        return mobSprite != null && mobSprite.Visible && mobSprite.Texture != null ? mobSprite : null;
    }

    /// <summary>
    /// Seconds an actor rests after arriving before its idle or ready stance is drawn.
    /// </summary>
    const float IdleSettleSeconds = 0.12f;

    public override void _Process(double delta)
    {
        // A dead actor first plays out its death pose; after that its final state is redrawn each
        // tick: a hidden scarecrow, a hidden summon, a monster corpse or a dead paperdoll.
        if (dead)
        {
            if (pose == Pose.Die) TickPose((float)delta);
            else if (Scarecrow()) HideScarecrow();
            else if (FadeSummon()) HideSummonBody();
            else if (mobLib != null) ShowCorpse();
            else doll?.ShowDead(facing);
            // Depth and presentation still run for the dead so a corpse sorts under the living and
            // its name follows it.
            ApplyDepth();
            TickPresentation();
            return;
        }
        // Slide and charge tick on every living frame, whether walking, posing or idle.
        TickSlide((float)delta);
        TickCharge((float)delta);
        // While walking, Advance moves the actor only when DriveMotion is false.
        if (walking)
        { if (!DriveMotion) Advance(delta); }
        else if (pose != Pose.None) TickPose((float)delta);
        else if (settle)
        {
            // A short pause after arriving before the stance is shown.
            idleFor += (float)delta;
            // At 60 fps each tick adds about 0.0167 s, so the eighth tick after arrival reaches
            // 0.12 and shows the stance.
            if (idleFor >= IdleSettleSeconds)
            {
                settle = false;
                if (HoldingReady) ShowReady(); else ShowIdle();
            }
        }
        else if (HoldingReady) ShowReady();
        else if (mobLib != null && !dead) ShowStanding();
        ApplyDepth();
        TickPresentation();
    }

    void ShowReady()
    {
        // A non-negative strike direction turns the actor to face it before the strike is held.
        int direction = strikeDir >= 0 ? strikeDir : facing;
        facing = direction;
        if (doll != null) doll.HoldStrike(direction);
        else if (mobLib != null && !dead) ShowStanding();
    }

    void ShowIdle()
    {
        doll?.SetDirection(facing);
        if (mobLib != null && !dead) ShowStanding();
    }

    void TickPose(float delta)
    {
        poseTime += delta;
        // The limit is read once so the end check below uses the same value as this tick's
        // drawing.
        float limit = poseLimit;
        if (pose == Pose.Shove)
        {
            // The shove kicks out from goal and back along a half sine, furthest at half the pose;
            // a limit of zero or less jumps to t 1, where the offset is about zero.
            float t = limit <= 0 ? 1f : Mathf.Clamp(poseTime / limit, 0f, 1f);
            Position = goal + ShoveKick(facing) * Mathf.Sin(t * Mathf.Pi);
        }
        // A paperdoll animates its own action; the monster branches run only without one.
        if (doll != null) doll.TickAction(delta);
        else if (mobLib != null && pose == Pose.Die)
        {
            bool isScarecrow = Scarecrow();
            // A scarecrow spreads ten frames over the pose length at no less than 0.08 s each;
            // other monsters use 0.1 s per frame.
            int count = isScarecrow ? 10 : DeathFrames();
            float frameSeconds = isScarecrow
                ? Mathf.Max(0.08f, poseLimit / 10f)
                : 0.1f;
            // E.g. 0.35 s into a 0.1 s-per-frame death gives frame 3, held at the last frame once
            // time runs past it.
            int played = Mathf.Clamp((int)(poseTime / frameSeconds), 0, count - 1);
            ShowDeathFrame(played);
            if (isScarecrow && mobSprite != null)
            {
                // The scarecrow fades out over the whole fall.
                float fade = poseLimit <= 0 ? 1f : Mathf.Clamp(poseTime / poseLimit, 0f, 1f);
                // Alpha stays near 1 until 15% of the pose, then eases to 0 at its end.
                float vanish = 1f - Mathf.SmoothStep(0.15f, 1f, fade);
                mobSprite.Modulate = new Color(1f, 1f, 1f, vanish);
                // The dust puffs in over its opening frames and is gone
                // again before the scarecrow is.
                float puff = Mathf.SmoothStep(0f, 0.2f, fade)
                    * (1f - Mathf.SmoothStep(0.7f, 1f, fade));
                // E.g. at fade 0.5 the first ease is already 1 and the second not yet started, so
                // the dust shows at full strength.
                ShowScarecrowDust(played, puff);
            }
        }
        else if (mobLib != null && pose == Pose.Struck) ShowStruck();
        else if (mobLib != null && pose == Pose.Attack) ShowAttack(poseTime);
        // Pose not finished: keep it for the next tick.
        if (poseTime < limit) return;
        // The finished pose is kept aside so pose can be cleared before choosing what to show
        // next.
        var done = pose;
        pose = Pose.None;
        // Snaps back to goal, since the sine may not land exactly on zero.
        if (done == Pose.Shove) Position = goal;
        if (done == Pose.Die)
        {
            if (doll != null) doll.ShowDead(facing);
            // A scarecrow and a fading summon leave no corpse.
            else if (Scarecrow()) HideScarecrow();
            else if (FadeSummon()) HideSummonBody();
            else if (mobLib != null) ShowCorpse();
        }
        else if (!dead)
        {
            // Back into the sword hand when fighting on, else a relaxed stance.
            if (HoldingReady) ShowReady(); else ShowIdle();
        }
    }

    void ApplyDepth()
    {
        // Floor keeps positions above row zero in a negative row instead of rounding them into row
        // zero.
        int row = Mathf.FloorToInt(Position.Y / MirMap.CellH);
        // A corpse sorts under the living bodies on its row.
        bool lying = dead && Kind != "item";
        // Without row occlusion, items sit at -1, under actors at 0.
        if (Kind == "item") ZIndex = RowOcclusion ? MirMap.DepthAt(row, MirMap.DepthItem) : -1;
        else if (!RowOcclusion) ZIndex = 0;
        else if (lying) ZIndex = MirMap.DepthCorpse(row);
        else ZIndex = MirMap.DepthAt(row, MirMap.DepthActor);
        // Any partial fade on this node is reset to opaque white each tick.
        if (Modulate.A < 1f) Modulate = Colors.White;
        // Outlines and the name live on other layers and do not move with this node, so they are
        // re-placed every tick.
        SyncOutline();
        if (aimGlow) SyncAimGlow();
        PlaceName();
    }

    public override void _ExitTree()
    {
        // Drops the handler from the static event so it is not called after this node is gone.
        ArtOptions.Changed -= RefreshDrop;
        // Outline ghosts are children of the map overlay, so they would outlive this node.
        if (outline != null && GodotObject.IsInstanceValid(outline)) outline.QueueFree();
        if (aimOutline != null && GodotObject.IsInstanceValid(aimOutline)) aimOutline.QueueFree();
        if (hairOutline != null && GodotObject.IsInstanceValid(hairOutline)) hairOutline.QueueFree();
        // The name tag and quest mark are freed here only when they sit on another parent; under
        // this node they go with it.
        if (nameTag != null && GodotObject.IsInstanceValid(nameTag) && nameTag.GetParent() != this) nameTag.QueueFree();
        if (questBang != null && GodotObject.IsInstanceValid(questBang) && questBang.GetParent() != this) questBang.QueueFree();
    }

    public void SetQuestMark(string kind)
    {
        // Null clears the mark the same as an empty kind.
        string next = kind ?? "";
        // An unchanged kind is skipped only once the mark exists, so the first call always places
        // it.
        if (next == questKind && questBang != null) return;
        questKind = next;
        PlaceName();
    }

    /// Outline the visible body, and the hair over it as a separate ghost.
    void SyncOutline()
    {
        // Outline only while revealed; otherwise a null source hides any ghost.
        var shell = revealed ? BodySprite() : null;
        PlaceOutline(ref outline, shell);
        Sprite2D hairShell = null;
        if (shell != null && doll != null)
        {
            hairShell = doll.GetNodeOrNull<Sprite2D>("Hair");
            // Hidden or textureless hair gets no outline.
            if (hairShell != null && (!hairShell.Visible || hairShell.Texture == null)) hairShell = null;
        }
        PlaceOutline(ref hairOutline, hairShell);
    }

    /// Coat the visible shell in the screen overlay, or hide it.
    void PlaceOutline(ref Sprite2D ghost, Sprite2D source)
    {
        if (source == null)
        {
            if (ghost != null && GodotObject.IsInstanceValid(ghost)) ghost.Visible = false;
            return;
        }
        // The overlay sits on the map view two parents up; without it the ghost is left as it was.
        var overlay = (GetParent()?.GetParent() as MapView)?.Overlay;
        if (overlay == null) return;
        // The ghost is made once and moved back to the overlay if something reparented it.
        if (ghost == null || !GodotObject.IsInstanceValid(ghost))
        {
            ghost = new Sprite2D { Name = "HoverOutline", Centered = false, ZIndex = 1, Material = OutlineMaterial() };
            overlay.AddChild(ghost);
        }
        else if (ghost.GetParent() != overlay)
        {
            ghost.GetParent()?.RemoveChild(ghost);
            overlay.AddChild(ghost);
        }
        var material = OutlineMaterial();
        // Without the shader the ghost is hidden rather than drawn as a plain copy.
        if (material == null) { ghost.Visible = false; return; }
        ghost.Material = material;
        // Texture, region, flips and global position and scale are copied so the ghost lies
        // exactly over the source; rotation is reset to zero rather than copied.
        ghost.Texture = source.Texture;
        ghost.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        ghost.Centered = source.Centered;
        ghost.RegionEnabled = source.RegionEnabled;
        ghost.RegionRect = source.RegionRect;
        ghost.FlipH = source.FlipH;
        ghost.FlipV = source.FlipV;
        ghost.Position = overlay.ToLocal(source.GlobalPosition);
        ghost.Rotation = 0f;
        ghost.Scale = source.GlobalScale;
        ghost.Modulate = Colors.White;
        ghost.Visible = true;
    }

    public void SetAimGlow(bool on)
    {
        // A repeated call with the same value does nothing.
        if (aimGlow == on) return;
        aimGlow = on;
        if (on) SyncAimGlow();
        else if (aimOutline != null && GodotObject.IsInstanceValid(aimOutline)) aimOutline.Visible = false;
    }

    // The aim outline: a green ring over the body, above the hover line.
    void SyncAimGlow()
    {
        // Shown only while aiming and revealed; otherwise any aim ring is hidden.
        var body = aimGlow && revealed ? BodySprite() : null;
        if (body == null)
        {
            if (aimOutline != null && GodotObject.IsInstanceValid(aimOutline)) aimOutline.Visible = false;
            return;
        }
        var overlay = (GetParent()?.GetParent() as MapView)?.Overlay;
        if (overlay == null) return;
        // Made once and kept on the overlay, at ZIndex 2 so it draws over the hover ghost at 1.
        if (aimOutline == null || !GodotObject.IsInstanceValid(aimOutline))
        {
            aimOutline = new Sprite2D { Name = "AimOutline", Centered = false, ZIndex = 2, Material = AimMaterial() };
            overlay.AddChild(aimOutline);
        }
        else if (aimOutline.GetParent() != overlay)
        {
            aimOutline.GetParent()?.RemoveChild(aimOutline);
            overlay.AddChild(aimOutline);
        }
        var material = AimMaterial();
        if (material == null) { aimOutline.Visible = false; return; }
        aimOutline.Material = material;
        aimOutline.Texture = body.Texture;
        aimOutline.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        aimOutline.Centered = body.Centered;
        aimOutline.RegionEnabled = body.RegionEnabled;
        aimOutline.RegionRect = body.RegionRect;
        aimOutline.FlipH = body.FlipH;
        aimOutline.FlipV = body.FlipV;
        aimOutline.Position = overlay.ToLocal(body.GlobalPosition);
        aimOutline.Rotation = 0f;
        aimOutline.Scale = body.GlobalScale;
        aimOutline.Modulate = Colors.White;
        aimOutline.Visible = true;
    }

    static ShaderMaterial AimMaterial()
    {
        // Unlike the hover material, this cache is not checked for validity before reuse.
        if (aimMaterial != null) return aimMaterial;
        // Same outline shader but a separate material, so the green colour and width set below
        // leave the hover outline untouched.
        var shader = ResourceLoader.Load<Shader>("res://Shaders/outline.gdshader", null,
            ResourceLoader.CacheMode.Reuse);
        if (shader == null) return null;
        aimMaterial = new ShaderMaterial { Shader = shader };
        aimMaterial.SetShaderParameter("outline_color", new Color(0.35f, 0.92f, 0.42f, 0.9f));
        aimMaterial.SetShaderParameter("width", 1.5f);
        return aimMaterial;
    }

    public bool HitDrop(Vector2 mapPoint)
    {
        // Only a visible, textured icon can be hit.
        if (icon == null || !icon.Visible || icon.Texture == null) return false;
        // The point is in the grandparent's space; it goes to global, then into the icon's space,
        // where GetRect is measured.
        var global = ((Node2D)GetParent().GetParent()).ToGlobal(mapPoint);
        return icon.GetRect().HasPoint(icon.ToLocal(global));
    }

    void PlaceName()
    {
        // Without a tag neither the name nor the quest mark is placed.
        if (nameTag == null) return;
        var anchor = NameAnchor();
        // Crisp in step with the map's own canvas transform: the screen layer
        // places the name at final scale, so the map's zoom cannot soften it.
        var screenLayer = (GetParent()?.GetParent() as MapView)?.ScreenNames;
        if (screenLayer != null)
        {
            if (nameTag.GetParent() != screenLayer)
            {
                nameTag.GetParent()?.RemoveChild(nameTag);
                screenLayer.AddChild(nameTag);
            }
            nameTag.ZIndex = 10;
            // The canvas transform turns world into screen pixels, e.g. zoom 2 with offset (100,
            // 50) puts global (10, 20) at (120, 90).
            var onScreen = GetViewport().GetCanvasTransform() * ToGlobal(anchor);
            // The lift is in screen pixels, so it stays 26 at any zoom.
            if (Kind == "item") onScreen.Y -= 26; // lifted above the drop
            nameTag.Position = new Vector2(Mathf.Round(onScreen.X), Mathf.Round(onScreen.Y));
        }
        else
        {
            if (nameTag.GetParent() != this)
            {
                nameTag.GetParent()?.RemoveChild(nameTag);
                AddChild(nameTag);
            }
            // Under this node the tag sits at the raw anchor in map units.
            nameTag.ZIndex = 8;
            nameTag.Position = anchor;
        }
        // A townsperson and an item on the ground always carry a pill.
        bool showPill = Kind == "npc" || Kind == "item";
        // Nameplates decides visibility from kind, self and pointing; the last flag marks an item.
        nameTag.Show(shownName, NameInk(), Nameplates.Visible(Kind, IsSelf, Pointed), showPill, Kind == "item");
        // The mark takes the tag's position, which is in the coordinates of the same parent the
        // mark joins.
        PlaceQuestBang(screenLayer, nameTag.Position);
    }

    void PlaceQuestBang(Node screenLayer, Vector2 at)
    {
        if (string.IsNullOrEmpty(questKind))
        {
            if (questBang != null && GodotObject.IsInstanceValid(questBang)) questBang.Visible = false;
            return;
        }
        // Made lazily and reused while it stays valid.
        if (questBang == null || !GodotObject.IsInstanceValid(questBang)) questBang = new QuestBang();
        // Follows the name tag: the screen layer when there is one, else this node.
        var parent = screenLayer ?? this;
        if (questBang.GetParent() != parent)
        {
            questBang.GetParent()?.RemoveChild(questBang);
            parent.AddChild(questBang);
        }
        questBang.ZIndex = 20;
        // Default half height 22; frame 17 taller than 8 opaque pixels uses half its height, e.g.
        // 60 gives 30 and a gap of 54 before the zoom scaling.
        float halfHeight = 22f;
        var stand = mobLib?.Frame(17);
        if (stand != null && stand.OpaqueH > 8) halfHeight = stand.OpaqueH * 0.5f;
        float gap = halfHeight + 24f;
        // Screen pixels when the name sits on the screen layer.
        if (screenLayer != null)
            gap *= Mathf.Max(0.5f, GetViewport().GetCanvasTransform().Scale.Y);
        questBang.Position = at + new Vector2(0, -gap);
        questBang.Show(questKind);
    }

    public void RefreshName() => PlaceName();

    void EnsureMob(string sprite)
    {
        // Same key with a live sprite: nothing to rebuild.
        if (spriteKey == sprite && mobSprite != null) return;
        // The old sprite is freed before the new art is opened, so a failed open leaves no mob
        // sprite.
        if (mobSprite != null && GodotObject.IsInstanceValid(mobSprite)) { mobSprite.QueueFree(); mobSprite = null; }
        HideHoly();
        spriteKey = sprite ?? "";
        // A key of the form npc/<n> opens townsperson art by number, e.g. "npc/12" opens 12; any
        // other key opens monster art by name.
        mobLib = spriteKey.StartsWith("npc/") && int.TryParse(spriteKey[4..], out int npcIndex)
            ? MonsterArt.OpenNpc(npcIndex) : MonsterArt.Open(spriteKey);
        // With no art, the blob is left as it was and no sprite is made.
        if (mobLib == null) return;
        if (blob != null) blob.Visible = false;
        // ZIndex -1 puts the body under the aura, effect and dust layers.
        mobSprite = new Sprite2D { Name = "Mob", Centered = false, ZIndex = -1 };
        AddChild(mobSprite);
        CacheNpcFrames();
    }

    // A monster speaks once, the first time it is heard in view.
    public void Hear(bool inView)
    {
        // Only a living monster in view with art and a real key is audible; dummies and
        // townspeople never are.
        audible = inView && !dead && mobLib != null
            && spriteKey.Length > 0 && spriteKey != "dummy" && !spriteKey.StartsWith("npc/");
        if (!audible) return;
        // seen is set on every audible hearing, but the voice plays only once.
        seen = true;
        if (voiced) return;
        voiced = true;
        GameAudio.Monster(spriteKey, 0);
    }

    void CacheNpcFrames()
    {
        // Cleared first so anything but a townsperson ends with no frame list.
        npcFrames = null;
        npcInterval = 450;
        if (mobLib == null || !spriteKey.StartsWith("npc/")) return;
        // The action's own interval when its header names one, else 450 ms.
        if (mobLib.TryAction(ActStanding, out MirActionStrip stand) && stand.Interval >= 20) npcInterval = stand.Interval;
        // The standing strip's frames that exist are kept; if none do, every frame present in the
        // library is used instead.
        var strip = Strip(ActStanding, 0, 4, 0);
        var listed = new List<int>();
        for (int n = 0; n < strip.Count; n++)
            if (mobLib.Frame(strip.Start + n) != null) listed.Add(strip.Start + n);
        if (listed.Count == 0)
            for (int n = 0; n < mobLib.Count; n++)
                if (mobLib.Frame(n) != null) listed.Add(n);
        npcFrames = listed.ToArray();
    }

    // A townsperson cycles its standing frames by wall clock.
    int NpcStandFrame()
    {
        if (npcFrames == null || npcFrames.Length == 0) return 0;
        if (npcFrames.Length == 1) return npcFrames[0];
        // E.g. interval 450 ms and three frames at 2000 ms: 2000 / 450 = 4, and 4 % 3 = 1.
        int n = (int)(Time.GetTicksMsec() / (ulong)npcInterval) % npcFrames.Length;
        if (n < 0) n = 0;
        return npcFrames[n];
    }

    void ShowAttack(float time)
    {
        // A set attack action overrides the default one.
        int action = attackAction > 0 ? attackAction : ActAttack;
        var strip = Strip(action, 80, 6, 0);
        int interval = 100;
        // The action header's interval when positive, else 100 ms per frame.
        if (mobLib != null && mobLib.TryAction(action, out MirActionStrip act) && act.Interval > 0) interval = act.Interval;
        // An empty lead frame is skipped.
        int first = strip.Count > 1 && BlankFrame(strip, 0) ? 1 : 0;
        // E.g. six frames with a blank lead: first 1 and span 4, so frames 1 to 5 are played.
        int span = Mathf.Max(0, strip.Count - 1 - first);
        float frameSeconds = interval / 1000f;
        // E.g. 0.25 s at 100 ms per frame gives 2, plus first 1, so frame 3.
        int frame = first + (span == 0 ? 0 : Mathf.Clamp((int)(time / frameSeconds), 0, span));
        ShowStrip(strip, frame);
        PaintMobFx(action, frame);
    }

    void ShowStruck()
    {
        // Effects are cleared; the struck frame is the second one when the strip has two.
        HideMobFx();
        var strip = Strip(ActStruck, 128, 2, 0);
        ShowStrip(strip, strip.Count > 1 ? 1 : 0);
    }

    void ShowDeathFrame(int frame)
    {
        if (spriteKey == "deer")
        {
            HideMobFx();
            // The deer uses its own range: seven frames per facing, ten apart.
            DrawMob(148 + facing * 10 + Mathf.Clamp(frame, 0, 6));
        }
        else if (Scarecrow() || TunedDeath())
        {
            HideMobFx();
            DieStrip(out int start, out int count);
            // E.g. facing 2 at frame 4 draws 145 + 20 + 4 = 169.
            DrawMob(start + facing * 10 + Mathf.Clamp(frame, 0, count - 1));
        }
        else
        {
            var strip = Strip(ActDie, 144, 10, 0);
            int shown = frame;
            // A blank lead frame is skipped only at the very start of the fall.
            if (shown == 0 && strip.Count > 1 && BlankFrame(strip, 0)) shown = 1;
            shown = Mathf.Clamp(shown, 0, strip.Count - 1);
            ShowStrip(strip, shown);
            PaintMobFx(ActDie, shown);
        }
    }

    // A frame too small to hold any art.
    bool BlankFrame(MobStrip strip, int frame)
    {
        if (mobLib == null) return false;
        // Indexed the same as ShowStrip: start, plus facing times stride, plus frame.
        var art = mobLib.Frame(strip.Start + facing * strip.Stride + frame);
        // A missing frame counts as blank, as does one at most 4 wide and 1 high.
        return art == null || art.Width <= 4 && art.Height <= 1;
    }

    bool BoneOnGround() => spriteKey is "skeleton" or "22" or "600" or "601" or "602" or "603";

    // A summon fades away on death unless it leaves bones behind.
    bool FadeSummon() => Kind == "summon" && !BoneOnGround();

    void HideSummonBody()
    {
        if (mobSprite != null) mobSprite.Visible = false;
        HideHoly();
        HideMobFx();
    }

    void ShowCorpse()
    {
        if (Scarecrow()) HideScarecrow();
        else if (spriteKey == "deer" || TunedDeath()) DrawMob(154 + facing * 10);
        else
        {
            // One corpse frame per facing, nine apart by default.
            var strip = Strip(ActDead, 153, 1, 9);
            DrawMob(strip.Start + facing * strip.Stride);
            HideHoly();
            HideMobFx();
        }
    }

    void ShowStrip(MobStrip strip, int frame)
    {
        int count = strip.Count;
        if (frame < 0) frame = 0;
        if (frame >= count) frame = count - 1;
        DrawMob(strip.Start + facing * strip.Stride + frame);
        // The aura layer follows every strip frame drawn.
        PaintHoly(strip, frame);
    }

    void ShowScarecrowDust(int frame, float alpha)
    {
        if (mobLib == null) return;
        if (dust == null)
        {
            dust = new Sprite2D
            {
                Name = "Dust", Centered = false, ZIndex = 5,
                Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            };
            AddChild(dust);
        }
        // Dust frames start at 225 and follow the death frame regardless of facing.
        var art = mobLib.Frame(225 + frame);
        if (art == null) { dust.Visible = false; return; }
        dust.Texture = art.Texture;
        dust.Position = new Vector2(art.X, art.Y);
        dust.Modulate = new Color(1f, 1f, 1f, Mathf.Clamp(alpha, 0f, 1f));
        // Nearly transparent dust is hidden outright.
        dust.Visible = alpha > 0.02f;
    }

    /// <summary>
    /// A dummy never counts as a scarecrow, even on the same art key.
    /// </summary>
    bool Scarecrow() => Kind != "dummy" && (spriteKey == "5" || spriteKey == "scarecrow");

    void HideScarecrow()
    {
        // The node itself is hidden, not only its sprites.
        Visible = false;
        if (mobSprite != null) mobSprite.Visible = false;
        if (dust != null) dust.Visible = false;
    }

    void DieStrip(out int start, out int count)
    {
        if (spriteKey == "deer") { start = 148; count = 7; }
        else { start = 145; count = 10; }
    }

    // The holy deva wears its aura over each of its strips.
    void PaintHoly(MobStrip strip, int frame)
    {
        // Only the two deva keys carry an aura; any other hides it.
        if (spriteKey != "deva" && spriteKey != "117") { HideHoly(); return; }
        int from, stride;
        // Each known strip start maps to its aura range and per-facing stride, e.g. start 80,
        // frame 2, facing 3 gives 306 + 2 + 18 = 326.
        if (strip.Start == 0) { from = 226; stride = 4; }
        else if (strip.Start == 32) { from = 258; stride = 6; }
        else if (strip.Start == 80) { from = 306; stride = 6; }
        else if (strip.Start == 128) { from = 354; stride = 2; }
        else if (strip.Start == 144)
        {
            // The death aura covers only the first seven frames.
            if (frame > 6) { HideHoly(); return; }
            from = 370; stride = 6;
        }
        else { HideHoly(); return; }
        DrawHoly(from + frame + facing * stride);
    }

    void DrawHoly(int index)
    {
        if (mobLib == null) return;
        if (holyFx == null || !GodotObject.IsInstanceValid(holyFx))
        {
            holyFx = new Sprite2D { Name = "Holy", Centered = false, ZIndex = 0 };
            AddChild(holyFx);
        }
        // Aura art comes from Presentation rather than Frame; a missing or tiny image hides the
        // layer.
        var art = mobLib.Presentation(index);
        if (art == null || art.Width <= 4 && art.Height <= 1) { holyFx.Visible = false; return; }
        holyFx.Texture = art.Texture;
        holyFx.Position = new Vector2(art.X, art.Y);
        holyFx.Visible = true;
    }

    void HideHoly()
    {
        if (holyFx != null && GodotObject.IsInstanceValid(holyFx)) holyFx.Visible = false;
    }

    void PaintMobFx(int action, int frame)
    {
        // MobFx decides whether this key, action, frame and facing have an effect frame, and which
        // one.
        if (!MobFx.Index(spriteKey, action, frame, facing, out int index)) HideMobFx();
        else DrawMobFx(index);
    }

    void DrawMobFx(int index)
    {
        if (mobLib == null) return;
        if (mobFx == null || !GodotObject.IsInstanceValid(mobFx))
        {
            // Additive blending, so the effect brightens the body under it.
            mobFxAdd = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            mobFx = new Sprite2D { Name = "MobFx", Centered = false, ZIndex = 1, Material = mobFxAdd };
            AddChild(mobFx);
        }
        var art = mobLib.Presentation(index);
        if (art == null || art.Width <= 4 && art.Height <= 1) { mobFx.Visible = false; return; }
        // The doubled monster gets a doubled effect, offset included, to stay over its doubled
        // art.
        float scale = spriteKey == "omalord" ? 2f : 1f;
        mobFx.Texture = art.Texture;
        mobFx.Scale = new Vector2(scale, scale);
        mobFx.Position = new Vector2(art.X * scale, art.Y * scale);
        mobFx.Visible = true;
    }

    void HideMobFx()
    {
        if (mobFx != null && GodotObject.IsInstanceValid(mobFx)) mobFx.Visible = false;
    }
}
