/*
 * Turns the local player's mouse and keyboard input in the map scene into ground-pile inspection,
 * hover and plate targets, melee swings, spell casts, socket edits and minimap blips, and sends
 * the matching Move, Cast, Talk and socket messages through net. The methods share a few pieces of
 * state: swingLockId is the melee mark, castLockId with castLockX/castLockY is the spell target,
 * and castHold, castHoldLeft and castGrace time the pose after an action. nextSwing and nextCastAt
 * are tick deadlines that gate repeats, and armedSlot, chargeSlot and castLatch track what a held
 * bar key has already done. LockAim picks a spell target first, and then ReleaseCast, SendReady,
 * CastAt or ReleaseCharged send the cast. Actor lookups check IsInstanceValid each time, because
 * entries in actors can outlive their nodes.
 */
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Main : Node2D
{
    // Control held over something on the ground shows the whole pile there; Shift adds the worn pieces of the same kind.
    private void SyncGroundInspect()
    {
        // The card closes when there is no hud or map, when Ctrl is up, or when the pointer is
        // over UI. Clearing groundStack makes the next opening count as a fresh pile, because
        // sameHeap needs the stored count to match the new pile, and a shown pile always has at
        // least one item.
        if (!(hud != null && map != null
                && Input.IsKeyPressed(Key.Ctrl)) || HoveringUi())
        {
            groundStack.Clear();
            hud?.HideGround();
            return;
        }

        // Picks the item actor whose drop area holds the cursor and whose position is nearest to
        // it by squared distance. The strict comparison keeps the first one found on a tie.
        Vector2 local = map.ToLocal(GetGlobalMousePosition());
        ActorView? pointedDrop = null;
        float shortest = float.MaxValue;
        foreach (ActorView actor in actors.Values)
        {
            if (!GodotObject.IsInstanceValid(actor) || actor.Kind != "item" || !actor.HitDrop(local))
                continue;
            float d = actor.Position.DistanceSquaredTo(local);
            if (d >= shortest)
                continue;
            shortest = d;
            pointedDrop = actor;
        }
        if (pointedDrop == null)
        {
            groundStack.Clear();
            hud.HideGround();
            return;
        }

        // The pile is every item actor that is not dead and stands on the pointed drop's cell.
        // Sorting by Id gives a fixed order, so groundIndex points at the same item from one call
        // to the next.
        List<ActorView> pile = new();
        foreach (ActorView actor in actors.Values)
        {
            if (!GodotObject.IsInstanceValid(actor) || actor.Kind != "item" || actor.Dead) continue;
            if (actor.CellX != pointedDrop.CellX || actor.CellY != pointedDrop.CellY) continue;
            pile.Add(actor);
        }
        pile.Sort((a, b) => a.Id.CompareTo(b.Id));

        // A fresh pile opens on the thing beneath the cursor; the same pile keeps the number.
        bool sameHeap = groundCellX == pointedDrop.CellX && groundCellY == pointedDrop.CellY
            && groundStack.Count == pile.Count;
        // The cell and the ordered ids are rewritten on every call, so groundStack always mirrors
        // the pile that is shown right now.
        groundCellX = pointedDrop.CellX;
        groundCellY = pointedDrop.CellY;
        groundStack.Clear();
        foreach (ActorView actor in pile) groundStack.Add(actor.Id);
        // For a new pile the index starts on the pointed item. For example, ids [4, 9, 12] with
        // the cursor over 9 give groundIndex 1 and the note "2 of 3". For the same pile the kept
        // index is reset to 0 only if it no longer fits.
        if (!sameHeap)
        {
            groundIndex = 0;
            for (int k = 0; k < pile.Count; k++)
                if (pile[k].Id == pointedDrop.Id) groundIndex = k;
        }
        else if (groundIndex >= pile.Count) groundIndex = 0;

        ActorView shownDrop = pile[groundIndex];
        // The ground item's text is built from the actor's server fields through GroundFact, with
        // the local wearer passed in so the description can take the player into account.
        ItemFact shownFact = GroundFact(shownDrop, data, hud.LocalWearer());
        if (pile.Count > 1) shownFact.Notes.Insert(0, $"{groundIndex + 1} of {pile.Count}    left / right");
        List<ItemFact> facts = new() { shownFact };
        List<Texture2D> icons = new() { shownDrop.DropIcon };
        // Shift adds one card for each equipped bag item whose Kind matches the ground item's
        // ClassId. Each card gets its own icon, so facts and icons stay the same length and in
        // the same order.
        if (Input.IsKeyPressed(Key.Shift))
        {
            foreach (Item mine in items)
            {
                // An item counts as worn only when its Equipped string is non-empty, and it is
                // compared on its Kind against the ground actor's ClassId.
                if (mine == null || string.IsNullOrEmpty(mine.Equipped) || mine.Kind != shownDrop.ClassId) continue;
                ItemFact wornFact = ItemText.Describe(mine, data, hud.LocalWearer());
                wornFact.Banner = "Equipped";
                facts.Add(wornFact);
                icons.Add(hud.ItemTexture(mine));
            }
        }
        hud.ShowGround(facts, icons);
    }

    private static ItemFact GroundFact(ActorView actor, GameData data, ItemText.Wearer? wearer = null)
    {
        // A shown name can end in a count such as "Arrow (25)": the last " (" sits at index 5, the
        // substring from 7 with length 10 - 5 - 3 gives "25", and the result is name "Arrow" with
        // count 25. A count of 1 or a name that starts with " (" stays as it is.
        string name = actor.ShownName ?? "";
        int count = 1;
        int marker = name.LastIndexOf(" (", System.StringComparison.Ordinal);
        if (marker > 0 && name.EndsWith(")")
                && int.TryParse(name.Substring(marker + 2, name.Length - marker - 3), out int piled)
                && piled > 1)
        {
            name = name.Substring(0, marker);
            count = piled;
        }
        int shape = 0;
        int tier = 0;
        int image = 0;
        string sprite = actor.Sprite ?? "";
        // A sprite of the form "gem:<shape>:<tier>" fills shape and tier and leaves image at 0.
        // Any other sprite is read as a plain image number, which stays 0 if it does not parse.
        if (sprite.StartsWith("gem:")
                && sprite.Split(':') is { Length: 3 } parts
                && int.TryParse(parts[1], out shape) && int.TryParse(parts[2], out tier))
            image = 0;
        else int.TryParse(sprite, out image);
        // A throwaway Item lets ground drops share ItemText.Describe with bag items. The actor's
        // Ailment string is passed in as the item's Stats.
        Item item = new()
        {
            Id = actor.Id, Kind = actor.ClassId ?? "", Name = name,
            Stats = actor.Ailment ?? "", Count = count, Image = image,
            Shape = shape, Tier = tier,
        };
        return ItemText.Describe(item, data, wearer);
    }

    // Control can be held with the cursor over the stat card or a menu, where the pile must not open.
    private bool HoveringUi()
    {
        // Only a hovered Control that takes mouse input counts. Controls that sit anywhere under
        // an ActorView are treated as part of the world, so pointing at an actor never counts as
        // pointing at UI.
        Control? over = GetViewport().GuiGetHoveredControl();
        if (over == null || !GodotObject.IsInstanceValid(over) || over.MouseFilter == Control.MouseFilterEnum.Ignore)
            return false;
        for (Node? n = over; n != null; n = n.GetParent())
            if (n is ActorView) return false;
        return true;
    }

    // NPCs never take the hover; a pile on the ground is hovered but is no cursor target.
    private void TrackHover()
    {
        // Both fields are reset first, so a call that finds nothing never leaves a stale target.
        // hoverId still records items, which cursorTarget skips.
        cursorTarget = null;
        hoverId = 0;
        if (HoveringUi()) return;
        ActorView? actor = HoveredActor();
        if (actor == null || actor.Kind == "npc") return;
        hoverId = actor.Id;
        if (actor.Kind != "item") cursorTarget = actor;
    }

    private ActorView? HoveredActor()
    {
        // Among living actors other than the player whose body area holds the cursor, the one
        // nearest by squared distance wins. On a tie the first one found is kept.
        Vector2 local = map.ToLocal(GetGlobalMousePosition());
        ActorView? hit = null;
        float nearest = float.MaxValue;
        foreach (ActorView actor in actors.Values)
        {
            if (!GodotObject.IsInstanceValid(actor) || actor.Id == selfId || actor.Dead || !actor.HitBody(local))
                continue;
            float d = actor.Position.DistanceSquaredTo(local);
            if (d >= nearest) continue;
            nearest = d;
            hit = actor;
        }
        return hit;
    }

    // Mine reads the fresh numbers this session holds; an actor is what the server last sent.
    private UnitView? UnitOf(ActorView? actor, string name, int knownLevel, bool mine)
    {
        // Level always comes from knownLevel and never from the actor. Name falls back to the
        // actor's shown name when the given name is empty. Portrait is set for the player and for
        // other players, and Leans is set for everyone but the player.
        if (actor == null || !GodotObject.IsInstanceValid(actor)) return null;
        return new UnitView
        {
            Name = string.IsNullOrEmpty(name) ? actor.ShownName : name,
            Kind = actor.Kind ?? "",
            ClassId = mine ? classId : actor.ClassId,
            Ailment = actor.Ailment ?? "",
            Level = knownLevel,
            Hp = mine ? hp : actor.Hp,
            MaxHp = mine ? maxHp : actor.MaxHp,
            Mp = mine ? mp : actor.Mp,
            MaxMp = mine ? maxMp : actor.MaxMp,
            Portrait = mine || actor.Kind == "player",
            Leans = !mine,
        };
    }

    private ActorView? ActorById(ulong id)
    {
        // An id of 0 means no actor and returns null without a lookup.
        return id != 0 && actors.TryGetValue(id, out ActorView? a) && GodotObject.IsInstanceValid(a) ? a : null;
    }

    private ActorView? ActorAt(int x, int y)
    {
        // Item actors and dead actors are ignored. A mob or dummy on the cell is returned at once;
        // otherwise the last matching actor found is returned. For example, a player and then a
        // mob on one cell give the mob.
        ActorView? occupant = null;
        foreach (ActorView actor in actors.Values)
        {
            if (!GodotObject.IsInstanceValid(actor) || actor.Dead || actor.Kind == "item" || !actor.OnCell(x, y))
                continue;
            occupant = actor; // ground beneath never stands between the caster and what shares its square
            if (actor.Kind == "mob" || actor.Kind == "dummy") return actor;
        }
        return occupant;
    }

    private bool Living(ulong id, out ActorView? actor)
    {
        actor = null;
        // The out value can hold an actor even when the result is false, for example when the
        // actor is dead, so callers should use it only after a true result.
        return id != 0 && actors.TryGetValue(id, out actor) && GodotObject.IsInstanceValid(actor) && !actor.Dead;
    }

    private Vector2I CastTarget()
    {
        // While the locked actor is alive, the target follows its server cell. Otherwise the cell
        // stored at lock time is used.
        return Living(castLockId, out ActorView? a) ? a!.ServerCell() : new Vector2I(castLockX, castLockY);
    }

    private void Travel(int x, int y, bool running, float pace = 1f)
    {
        // The move is predicted on this side: the old cell goes into pendingFrom, selfX/selfY
        // change at once, and movePending with moveSentAt marks it unconfirmed. The Move message
        // is sent last.
        if (!map.Walkable(x, y) || Occupied(x, y)) return;
        pendingFromX = selfX;
        pendingFromY = selfY;
        Vector2 targetWorld = map.CellToWorld(x, y);
        // Facing comes from the sign of each step. For example, a move from (10,10) to (11,9)
        // gives DirectionOf(1, -1).
        selfDir = DirectionOf(System.Math.Sign(x - selfX), System.Math.Sign(y - selfY));
        selfX = x;
        selfY = y;
        movePending = true;
        moveSentAt = Time.GetTicksMsec();
        Self()?.BeginTravel(selfX, selfY, targetWorld, selfDir, running, pace);
        GameAudio.Footstep(running, map.HardGround(x, y), footRight);
        // Flipping footRight after each step makes the footstep sounds alternate feet.
        footRight = !footRight;
        net.Send(new Move { X = selfX, Y = selfY }, MsgType.Move);
    }

    private void TickCastHold(double delta)
    {
        // Counts down the pose that a swing or cast starts. When it runs out while movement input
        // is held, castGrace is set, and ReleaseCast then holds back further casts for as long as
        // WantsMove stays true.
        if (!castHold) return;
        castHoldLeft -= (float)delta;
        if (castHoldLeft > 0f) return;
        castHold = false;
        if (WantsMove()) castGrace = true;
    }

    private int HeldSpellIndex()
    {
        // A clicked bar slot counts as held while its cast is sent. While a LineEdit has focus,
        // every key belongs to the text, so no spell counts as held.
        return clickedSlot >= 0 ? clickedSlot : Typing() ? -1 : hud.HeldAction();
    }

    private bool Typing()
    {
        return GetViewport().GuiGetFocusOwner() is LineEdit;
    }

    private bool WantsMove()
    {
        // Directing tests the same keys and the same right-button steering, only in the other
        // order.
        if (steerMove && Input.IsMouseButtonPressed(MouseButton.Right)) return true;
        return Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.A)
            || Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Up)
            || Input.IsKeyPressed(Key.Down);
    }

    private static bool AreaSpell(int id)
    {
        // Casts of these four spell ids never keep an actor lock; ReleaseCast and TryHeldCast
        // clear castLockId for them.
        return id == 38 || id == 42 || id == 46 || id == 49;
    }

    private void ReleaseFarLock()
    {
        // The melee mark is dropped through DropLock, which schedules a return to idle, when the
        // target is gone, or when it is out of AttackReach while movement is being directed. The
        // cast lock is cleared without that timer when its target dies or leaves the held spell's
        // range.
        if (swingLockId != 0)
        {
            if (!Living(swingLockId, out ActorView? mark)) DropLock();
            else if (Cheb(selfX, selfY, mark!.CellX, mark.CellY) > AttackReach() && Directing())
                DropLock();
        }
        if (castLockId == 0) return;
        if (!Living(castLockId, out ActorView? castTarget) || !InHeldRange(castTarget))
            castLockId = 0;
    }

    private bool InHeldRange(ActorView? actor)
    {
        if (actor == null) return false;
        // The reach is 1 unless a spell is held and its Range is positive. For example, a held
        // spell with Range 6 keeps any actor whose Cheb distance from the player's cell is 6 or
        // less.
        int reach = 1;
        int held = HeldSpellIndex();
        if (held >= 0)
        {
            SpellRow? row = data?.Spell(hud.SpellIdAt(held));
            if (row != null && row.Range > 0) reach = row.Range;
        }
        return Cheb(selfX, selfY, actor.CellX, actor.CellY) <= reach;
    }

    private void TrySwing()
    {
        if (Typing()) return;
        ActorView? me = Self();
        // Once the player is dead, the mark is cleared and any pending idle drop is cancelled, so
        // nothing fires later.
        if (hp <= 0 || (me is { Dead: true }))
        {
            swingLockId = 0;
            standDropAt = 0;
            return;
        }
        if (heldBeltFrom >= 0)
        {
            // leftWasDown turns the held button into a single press. The belt hold clears on the
            // frame the button goes down, not on every frame it stays down.
            bool stroke = Input.IsMouseButtonPressed(MouseButton.Left) && !HoveringUi();
            if (stroke && !leftWasDown) ClearBeltHold();
            leftWasDown = stroke;
            if (swingLockId != 0) DropLock();
            return;
        }
        // While the cursor aims at a drop at the player's feet and nothing is held, only the
        // button state is recorded, so no swing starts.
        if (AimingAtFeetDrop() && heldId == 0)
        {
            leftWasDown = Input.IsMouseButtonPressed(MouseButton.Left);
            return;
        }
        // While an item is held, a fresh left press outside UI drops it instead of attacking, and
        // any melee mark is released.
        if (heldId != 0)
        {
            bool dropping = Input.IsMouseButtonPressed(MouseButton.Left) && !HoveringUi();
            if (dropping && !leftWasDown) DropHeld();
            leftWasDown = dropping;
            if (swingLockId != 0) DropLock();
            return;
        }
        // The button state is saved before the early returns below, so the branches above always
        // see a true press edge on the next call.
        leftWasDown = Input.IsMouseButtonPressed(MouseButton.Left) && !HoveringUi();
        if (Directing()) return;
        // Holding a spell key stops auto-swings for every class except warrior, and so does an
        // active pose further down.
        if (HeldSpellIndex() >= 0 && classId != "warrior") return;
        if (!Living(swingLockId, out ActorView? target))
        {
            if (swingLockId != 0) DropLock();
            return;
        }
        if (castHold && classId != "warrior") return;
        if (movePending || me is { IsWalking: true }) return;
        if (me is { IsCasting: true }) return;
        // If the target is out of reach, the player walks toward it, but only while no movement
        // input is held.
        if (Cheb(selfX, selfY, target!.CellX, target.CellY) > AttackReach())
        {
            if (!Directing()) Approach(target.CellX, target.CellY);
            return;
        }
        // The player turns to face the target even while the swing is still on cooldown.
        int sx = System.Math.Sign(target.CellX - selfX);
        int sy = System.Math.Sign(target.CellY - selfY);
        if (me != null && (sx != 0 || sy != 0))
        {
            int facing = DirectionOf(sx, sy);
            me.FaceToward(facing);
            selfDir = facing;
        }
        // A swing is sent as a Cast with SpellId 0. It starts a 0.6 s pose and blocks the next
        // swing for 900 ms, and the Shift key state goes with it.
        if (Time.GetTicksMsec() < nextSwing) return;
        castHold = true;
        castGrace = false;
        castHoldLeft = 0.6f;
        nextSwing = Time.GetTicksMsec() + 900;
        net.Send(new Cast
        {
            SpellId = 0,
            TargetX = target.CellX,
            TargetY = target.CellY,
            Shift = Input.IsKeyPressed(Key.Shift),
        }, MsgType.Cast);
    }

    private void CloseTalkIfUnseen()
    {
        // The dialog closes when its NPC actor is gone or when the NPC's body center leaves the
        // visible rect after the canvas transform.
        if (talk == null || !talk.Visible) return;
        if (!actors.TryGetValue(talk.NpcId, out ActorView? a) || !GodotObject.IsInstanceValid(a))
        {
            talk.Hide();
            return;
        }
        Rect2 screen = GetViewport()?.GetVisibleRect() ?? default;
        // A visible rect under 2 pixels wide, including the default rect when there is no
        // viewport, skips the on-screen test so the dialog is not closed.
        if (screen.Size.X < 2f) return;
        Vector2 at = GetViewport().GetCanvasTransform() * a.BodyCenter();
        if (!screen.HasPoint(at)) talk.Hide();
    }

    private static int NpcPortrait(ActorView? actor)
    {
        if (actor == null) return -1;
        string sprite = actor.Sprite ?? "";
        // Only sprites of the form "npc/<number>" give a portrait: "npc/12" gives 12, and anything
        // else gives -1.
        return sprite.StartsWith("npc/") && int.TryParse(sprite.Substring(4), out int n) ? n : -1;
    }

    private int NpcPortrait(ulong id)
    {
        // An unknown id leaves a null here, which gives -1.
        actors.TryGetValue(id, out ActorView? a);
        return NpcPortrait(a);
    }

    private void NoteMeleeClick()
    {
        ActorView? hit = HoveredActor();
        // Frame geometry decides which actor covers the cell, so it also decides which
        // one a click means. A mark already taken stays put; clicking empty ground,
        // an item or an NPC drops it.
        if (hit == null || hit.Kind == "item" || hit.Kind == "npc")
        {
            if (swingLockId != 0) DropLock();
            // A Talk message is sent only for actors whose sprite starts with "npc/", and only
            // while the player is not downed.
            if (!Downed() && hit is { Sprite: string sprite } && sprite.StartsWith("npc/"))
                net.Send(new Talk { NpcId = hit.Id }, MsgType.Talk);
            return;
        }
        // Clicking the current mark again does nothing. A new mark cancels any pending return to
        // idle.
        if (hit.Id == swingLockId) return;
        swingLockId = hit.Id;
        standDropAt = 0;
    }

    private void DropLock()
    {
        swingLockId = 0;
        // The idle timer is set only if none is pending, so dropping the lock over and over never
        // pushes the 1.5 s deadline back.
        if (standDropAt == 0) standDropAt = Time.GetTicksMsec() + 1500;
    }

    private void TickStandDrop()
    {
        // When the deadline passes, the player's actor is sent back to idle, unless it is dead.
        if (standDropAt == 0 || Time.GetTicksMsec() < standDropAt) return;
        standDropAt = 0;
        ActorView? me = Self();
        if (me != null && !me.Dead) me.ReleaseToIdle();
    }

    private bool Directing()
    {
        if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.A)
            || Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Up)
            || Input.IsKeyPressed(Key.Down)) return true;
        return steerMove && Input.IsMouseButtonPressed(MouseButton.Right);
    }

    private void TryHeldCast()
    {
        ActorView? me = Self();
        if (hp <= 0 || (me is { Dead: true })) return;
        int held = HeldSpellIndex();
        // When the key is let go during a charge, the charge is sent with how long it was held;
        // for example, chargeFrom 10000 and a current tick of 11250 give 1250 ms. Letting go also
        // clears armedSlot and the latch for the next press.
        if (held < 0)
        {
            if (chargeSlot >= 0)
            {
                int chargedSlot = chargeSlot;
                int heldFor = (int)(Time.GetTicksMsec() - chargeFrom);
                chargeSlot = -1;
                ReleaseCharged(chargedSlot, heldFor);
            }
            armedSlot = -1;
            castLatch = false;
            return;
        }
        SpellRow? spell = data?.Spell(hud.SpellIdAt(held));
        // Toggles and stances send a single cast per press: castLatch stays set until the key is
        // released.
        if (spell != null && (spell.Kernel == "toggle" || spell.Kernel == "stance"))
        {
            if (!castLatch)
            {
                castLatch = true;
                armedSlot = held;
                LockAim();
                Vector2I at = CastTarget();
                net.Send(new Cast { SpellId = spell.Id, TargetX = at.X, TargetY = at.Y }, MsgType.Cast);
            }
            return;
        }
        // Ready-mode spells and ids 6 and 8 target the player's own cell. Id 6 is held back while
        // twinCharged is set, and id 8 fires once per press through castLatch. The others repeat
        // every 350 ms through nextCastAt.
        if (spell != null && (spell.Mode == "ready" || spell.Id == 6 || spell.Id == 8))
        {
            if (spell.Id == 6 && twinCharged) return;
            if (spell.Id == 8 && castLatch) return;
            if (Time.GetTicksMsec() < nextCastAt) return;
            if (spell.Id == 8) castLatch = true;
            SendReady(spell);
        }
        else if (spell != null && spell.Mode == "charge")
        {
            // A charge starts timing and locks its aim only on the first call for a slot. Later
            // calls while the key stays held keep the same start.
            if (chargeSlot != held)
            {
                chargeSlot = held;
                chargeFrom = Time.GetTicksMsec();
                LockAim();
            }
            armedSlot = held;
        }
        else
        {
            // Before a normal cast, the target is settled in this order: area spells drop any
            // actor lock, a newly held slot locks fresh aim, then a ready party aim is taken, and
            // then a hovered living actor in range that differs from the current lock. For single
            // heals the last two must pass the heal checks.
            chargeSlot = -1;
            if (spell != null && AreaSpell(spell.Id)) castLockId = 0;
            else if (held != armedSlot) LockAim();
            else if (PartyAimReady(held) && (!SingleHeal(spell) || HealBody(hud.PartyAimId))) { castLockId = hud.PartyAimId; castLockX = hud.PartyAimX; castLockY = hud.PartyAimY; }
            else if (Living(hoverId, out ActorView? under) && under!.Id != castLockId
                && InHeldRange(under) && (!SingleHeal(spell) || CanHeal(under)))
            { castLockId = under.Id; castLockX = under.CellX; castLockY = under.CellY; }
            armedSlot = held;
            ReleaseCast(held);
        }
    }

    private void ShowPartyGlow()
    {
        hud?.DecayPartyAim();
        ulong wanted = 0;
        int held = HeldSpellIndex();
        if (held >= 0 && hud != null && PartyAimReady(held)) wanted = hud.PartyAimId;
        // The glow moves from the old target to the wanted one, and wanted is 0 when no spell is
        // held, so a released key removes the glow.
        if (partyGlowId != 0 && partyGlowId != wanted && actors.TryGetValue(partyGlowId, out ActorView? previousGlow)
            && GodotObject.IsInstanceValid(previousGlow)) previousGlow.SetAimGlow(false);
        partyGlowId = wanted;
        if (wanted != 0 && actors.TryGetValue(wanted, out ActorView? glowTarget) && GodotObject.IsInstanceValid(glowTarget))
            glowTarget.SetAimGlow(true);
    }

    private bool PartyAimReady(int index)
    {
        // A party aim is used only when it is switched on and has an id. If it names a map, that
        // map must be the current one. The held spell's Range must also cover the aim cell, with
        // anything under 1 treated as 1.
        if (hud == null || !hud.PartyAimOn || hud.PartyAimId == 0) return false;
        if (!string.IsNullOrEmpty(hud.PartyAimMap) && hud.PartyAimMap != mapId) return false;
        SpellRow? spell = data?.Spell(hud.SpellIdAt(index));
        if (spell == null) return false;
        int reach = spell.Range < 1 ? 1 : spell.Range;
        return Cheb(selfX, selfY, hud.PartyAimX, hud.PartyAimY) <= reach;
    }

    private void LockAim()
    {
        // Aim is chosen in this order: the party aim, then the hovered living actor in range, then
        // the player for a single heal that found no other body, and last the cell under the
        // cursor with no actor lock.
        int held = HeldSpellIndex();
        SpellRow? spell = held >= 0 ? data?.Spell(hud.SpellIdAt(held)) : null;
        bool single = SingleHeal(spell);
        if (held >= 0 && PartyAimReady(held) && (!single || HealBody(hud.PartyAimId)))
        { castLockId = hud.PartyAimId; castLockX = hud.PartyAimX; castLockY = hud.PartyAimY; return; }
        if (Living(hoverId, out ActorView? under) && InHeldRange(under) && (!single || CanHeal(under)))
        { castLockId = hoverId; castLockX = under!.CellX; castLockY = under.CellY; return; }
        if (single) { castLockId = selfId; castLockX = selfX; castLockY = selfY; return; }
        castLockId = 0;
        Vector2I aim = map.WorldToCell(map.ToLocal(GetGlobalMousePosition()));
        castLockX = aim.X;
        castLockY = aim.Y;
    }

    private static bool SingleHeal(SpellRow? spell)
    {
        // Only heal-kernel spells in ally or cleanse mode count as single-target heals.
        return spell != null && spell.Kernel == "heal"
            && (spell.Mode == "ally" || spell.Mode == "cleanse");
    }

    private bool HealBody(ulong id)
    {
        return Living(id, out ActorView? a) && CanHeal(a);
    }

    private bool CanHeal(ActorView? actor)
    {
        // Only living players and summons can take a single heal, and only within the held spell's
        // reach.
        if (actor == null || actor.Dead) return false;
        if (actor.Kind != "player" && actor.Kind != "summon") return false;
        return InHeldRange(actor);
    }

    private void SendReady(SpellRow spell)
    {
        if (spell == null) return;
        // Ready casts target the player's own cell and set the 350 ms gate. socketSpellId also
        // moves to this spell, so the socket panel follows the latest cast.
        nextCastAt = Time.GetTicksMsec() + 350;
        socketSpellId = spell.Id;
        lastNote = spell.Name;
        net.Send(new Cast { SpellId = spell.Id, TargetX = selfX, TargetY = selfY }, MsgType.Cast);
    }

    private void ReleaseCast(int index)
    {
        ActorView? me = Self();
        if (hp <= 0 || (me is { Dead: true })) return;
        int spellId = hud.SpellIdAt(index);
        SpellRow? spell = data.Spell(spellId);
        if (spell != null && (spell.Kernel == "toggle" || spell.Kernel == "stance"))
        {
            Vector2I at = CastTarget();
            net.Send(new Cast { SpellId = spell.Id, TargetX = at.X, TargetY = at.Y }, MsgType.Cast);
            return;
        }
        // Ready-mode spells skip the pose and the movement gates below, so they can be cast while
        // moving.
        if (spell != null && (spell.Mode == "ready" || spell.Id == 6 || spell.Id == 8))
        {
            if (spell.Id == 6 && twinCharged) return;
            if (Time.GetTicksMsec() < nextCastAt) return;
            SendReady(spell);
            return;
        }
        // Other casts wait for the current pose, the cooldown, an unconfirmed move or walking to
        // end. After a pose they also wait while movement input is held during the grace period.
        if (castHold || Time.GetTicksMsec() < nextCastAt) return;
        if (movePending || me is { IsWalking: true }) return;
        if (castGrace && WantsMove()) return;
        LockAim();
        if (spell == null) return;
        if (AreaSpell(spell.Id)) castLockId = 0;
        // A cast also selects the spell for the socket panel, which is refreshed before the cast
        // goes out.
        socketSpellId = spellId;
        slot = index;
        hud.SetSkillChoices(KnownSpells(), socketSpellId);
        RefreshSockets();
        castHold = true;
        castGrace = false;
        // Melee-kernel spells hold a 0.6 s pose, and other spells hold for SpellFx.PoseSeconds.
        castHoldLeft = (spell.Kernel ?? "").StartsWith("melee") ? 0.6f : SpellFx.PoseSeconds(spell.Id);
        nextCastAt = Time.GetTicksMsec() + (ulong)SpellCooldown(spell);
        if (spell.Id == 5)
        {
            // Spell 5 targets the cell in front of the player's facing. The & 7 mask keeps the
            // index in Deltas between 0 and 7.
            var (sx, sy) = Deltas[selfDir & 7];
            lastNote = spell.Name;
            net.Send(new Cast { SpellId = spell.Id, TargetX = selfX + sx, TargetY = selfY + sy }, MsgType.Cast);
            return;
        }
        // These three spell ids always aim at the cursor cell with no actor lock. The player turns
        // toward that cell unless it is the player's own cell.
        if (spell.Id == 39 || spell.Id == 38 || spell.Id == 46)
        {
            castLockId = 0;
            Vector2I at = map.WorldToCell(map.ToLocal(GetGlobalMousePosition()));
            int rx = at.X - selfX;
            int ry = at.Y - selfY;
            if (rx != 0 || ry != 0) { selfDir = DirFrom(rx, ry); Self()?.Face(selfDir); }
            lastNote = spell.Name;
            net.Send(new Cast { SpellId = spell.Id, TargetX = at.X, TargetY = at.Y }, MsgType.Cast);
            return;
        }
        if (spell.Id == 11 || spell.Id == 35
                || spell.Id == 40 || spell.Id == 42
                || spell.Id == 49)
        {
            // These spell ids need a direction away from the player. When the cursor is on the
            // player's own cell, the neighboring cell in the cursor's world-space direction is
            // used instead.
            Vector2 aim = map.ToLocal(GetGlobalMousePosition());
            Vector2I at = map.WorldToCell(aim);
            int rx = at.X - selfX;
            int ry = at.Y - selfY;
            if (rx == 0 && ry == 0)
            {
                int toward = ActorView.FacingOf(aim - map.CellToWorld(selfX, selfY));
                var (fx, fy) = Deltas[toward & 7];
                rx = fx; ry = fy; at = new Vector2I(selfX + rx, selfY + ry);
            }
            selfDir = DirFrom(rx, ry);
            Self()?.Face(selfDir);
            lastNote = spell.Name;
            net.Send(new Cast { SpellId = spell.Id, TargetX = at.X, TargetY = at.Y }, MsgType.Cast);
            return;
        }
        // All other spells go to the locked target, or to the stored lock cell when that target is
        // gone.
        Vector2I aimAt = CastTarget();
        CastAt(aimAt.X, aimAt.Y);
    }

    private void CastAt(int x, int y)
    {
        SpellRow? spell = data.Spell(socketSpellId);
        if (spell == null) return;
        lastNote = spell.Name;
        // Facing uses the world-space vector between cell positions rather than cell signs, and is
        // left unchanged when the target is the player's own cell.
        int dx = x - selfX;
        int dy = y - selfY;
        if (dx != 0 || dy != 0)
        {
            Vector2 from = map.CellToWorld(selfX, selfY);
            selfDir = ActorView.FacingOf(map.CellToWorld(x, y) - from);
            Self()?.Face(selfDir);
        }
        net.Send(new Cast { SpellId = spell.Id, TargetX = x, TargetY = y }, MsgType.Cast);
    }

    private void ReleaseCharged(int index, int chargeMs)
    {
        ActorView? me = Self();
        if (hp <= 0 || (me is { Dead: true })) return;
        // These are the same gates as for a normal cast, so a charge let go during a pose, a
        // cooldown or a walk is dropped rather than queued.
        if (castHold || Time.GetTicksMsec() < nextCastAt) return;
        if (movePending || me is { IsWalking: true }) return;
        int spellId = hud.SpellIdAt(index);
        SpellRow? spell = data.Spell(spellId);
        if (spell == null) return;
        LockAim();
        socketSpellId = spellId;
        castHold = true;
        castGrace = false;
        castHoldLeft = 0.6f;
        nextCastAt = Time.GetTicksMsec() + (ulong)SpellCooldown(spell);
        Vector2I at = CastTarget();
        int dx = at.X - selfX;
        int dy = at.Y - selfY;
        if (dx != 0 || dy != 0)
        {
            Vector2 from = map.CellToWorld(selfX, selfY);
            selfDir = ActorView.FacingOf(map.CellToWorld(at.X, at.Y) - from);
            Self()?.Face(selfDir);
        }
        lastNote = spell.Name;
        // A negative held time is sent as 0.
        if (chargeMs < 0) chargeMs = 0;
        net.Send(new Cast { SpellId = spell.Id, TargetX = at.X, TargetY = at.Y, ChargeMs = chargeMs }, MsgType.Cast);
    }

    private void EnterOrLeave()
    {
        ActorView? me = Self();
        if (hp <= 0 || (me is { Dead: true })) return;
        // The player goes into or out of a cave depending on whether the map is a cave; the player
        // must be alive.
        if (map.InCave) net.Send(new LeaveCave(), MsgType.LeaveCave);
        else net.Send(new EnterCave(), MsgType.EnterCave);
    }

    private void OnSlot(int index)
    {
        // Setting clickedSlot makes HeldSpellIndex report this slot while LockAim and ReleaseCast
        // run. Resetting it to -1 afterwards hands control back to the held keys.
        clickedSlot = index;
        LockAim();
        armedSlot = index;
        ReleaseCast(index);
        clickedSlot = -1;
    }

    private void OnOpenSocket()
    {
        Item? stone = null;
        // The first bag item of kind "stone" is used. A missing stone, or no selected spell, only
        // sets a note.
        foreach (Item item in items)
        {
            if (item.Kind == "stone") { stone = item; break; }
        }
        if (stone == null || socketSpellId == 0)
        {
            lastNote = "No socket stone.";
            return;
        }
        net.Send(new OpenSocket { SpellId = socketSpellId, StoneId = stone.Id }, MsgType.OpenSocket);
    }

    private void OnSocketGem(ulong gemId)
    {
        if (!skills.TryGetValue(socketSpellId, out SkillState? skill)) return;
        // The gem goes into the lowest opened socket that has no gem. For example, 3 opened
        // sockets with gems at 0 and 2 give index 1. When all opened sockets are filled, the index
        // is OpenedSockets.
        int socketIndex = skill.OpenedSockets;
        for (int i = 0; i < skill.OpenedSockets; i++)
        {
            bool used = false;
            foreach (SocketedGem current in skill.Sockets)
            {
                if (current.Index == i) used = true;
            }
            if (!used)
            {
                socketIndex = i;
                break;
            }
        }
        net.Send(new SocketGem { SpellId = socketSpellId, GemId = gemId, SocketIndex = socketIndex }, MsgType.SocketGem);
    }

    private void RebuildBar()
    {
        hud.NoteSkills(skills);
        hud.SetSpellBook(KnownSpells());
    }

    private void RefreshSockets()
    {
        skills.TryGetValue(socketSpellId, out SkillState? skill);
        SpellRow? spell = data.Spell(socketSpellId);
        List<string> lines = new() { spell?.Name ?? "Spell" };
        // The card always lists three sockets: those at or past the opened count show "locked".
        // For example, 2 opened sockets with a gem at 0 show the gem, then "empty", then "locked".
        int opened = skill?.OpenedSockets ?? 0;
        lines.Add($"Sockets {opened}/3");
        for (int i = 0; i < 3; i++)
        {
            if (i >= opened)
            {
                lines.Add($"{i + 1}. locked");
                continue;
            }
            string fitted = "empty";
            if (skill != null)
            {
                foreach (SocketedGem gem in skill.Sockets)
                {
                    if (gem.Index == i) fitted = data.ShapeName(gem.Shape) + " " + Tier(gem.Tier);
                }
            }
            lines.Add($"{i + 1}. {fitted}");
        }
        hud.SetSkillDetail(string.Join("\n", lines), items, data);
        hud.SetBag(items, data);
        hud.NoteSkills(skills);
    }

    private ActorView? PlateTarget()
    {
        // A live cursor target is shown and kept for 1 s after the cursor leaves it. Without one,
        // the melee mark comes first, then the cast target, then that lingering target.
        if (cursorTarget != null && GodotObject.IsInstanceValid(cursorTarget)
                && !cursorTarget.Dead && cursorTarget.Kind != "item")
        {
            plateLingerId = cursorTarget.Id;
            plateLingerUntil = Time.GetTicksMsec() + 1000;
            return cursorTarget;
        }
        if (Living(swingLockId, out ActorView? mark)) return mark;
        if (Living(castLockId, out ActorView? casting)) return casting;
        if (Time.GetTicksMsec() < plateLingerUntil && Living(plateLingerId, out ActorView? lingered)) return lingered;
        return null;
    }

    private List<MapBlip> MapBlips()
    {
        // The MapBlip objects in radarBlips are reused, new ones are added only when more are
        // needed, and the extra ones are removed at the end. The returned list is that same field,
        // so the next call rewrites it. Actors whose MapRank is under 1 get no blip.
        int count = 0;
        foreach (ActorView actor in actors.Values)
        {
            if (!GodotObject.IsInstanceValid(actor) || actor.Dead || actor.Id == selfId) continue;
            int rank = MapRank(actor);
            if (rank < 1) continue;
            Vector2I cell = actor.ServerCell();
            MapBlip blip;
            if (count < radarBlips.Count)
                blip = radarBlips[count];
            else
            {
                blip = new MapBlip();
                radarBlips.Add(blip);
            }
            blip.X = cell.X;
            blip.Y = cell.Y;
            blip.Rank = rank;
            count++;
        }
        if (radarBlips.Count > count) radarBlips.RemoveRange(count, radarBlips.Count - count);
        return radarBlips;
    }
}
