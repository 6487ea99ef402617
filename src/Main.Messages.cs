/*
 * Turns decoded server envelopes into client state and HUD updates, and handles the bag, gold,
 * storage, guild and belt clicks that send requests back. OnMessage parses each payload by its
 * message type and passes it to an Apply method or straight to the HUD. Login, progress, snapshot
 * and entity updates rewrite the player's own fields (position, stats, class, skills, items),
 * which the rest of the partial class reads. The click handlers share one hand state: heldId with
 * its heldFromStorage/heldFromGuild flags, heldBeltFrom, and the HUD's gold hold. Each gesture
 * checks what is held, sends its request, and then calls ClearHold or ClearBeltHold. The lists are
 * rebuilt later, when the server's replies arrive.
 */
using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Main : Node2D
{
    // --- protocol ---

    void OnMessage(Envelope env)
    {
        // Each case parses the payload with the generated parser for its type, so a payload that
        // fails to parse throws out of this method. Types that have no case fall through the
        // switch and are ignored.
        switch (env.Type)
        {
            case MsgType.AuthOk:
                ApplyAuth(AuthOk.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.LoginOk:
                ApplyLogin(LoginOk.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.LoginFail:
                hud.SetLoginStatus(LoginFail.Parser.ParseFrom(env.Payload).Reason);
                break;
            case MsgType.Reject:
                ApplyReject(Reject.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Snapshot:
                ApplySnapshot(WorldSnapshot.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Entity:
                Upsert(EntityState.Parser.ParseFrom(env.Payload), false);
                break;
            case MsgType.Despawn:
                RemoveActor(Despawn.Parser.ParseFrom(env.Payload).Id);
                break;
            case MsgType.CastResult:
                ApplyCast(CastResult.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.ActionResult:
                ApplyAction(ActionResult.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.CaveMap:
                ApplyCave(CaveMap.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Camp:
                ApplyCamp(CampEvent.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Progress:
                ApplyProgress(Progress.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.MapMark:
                hud.ApplyShared(MapMark.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.NpcPage:
                // A shop page also opens the inventory and sets ShopOpen, which the right-click
                // sell path in OnBag checks. questDialog may be null and is skipped then.
                var page = NpcPage.Parser.ParseFrom(env.Payload);
                talk.Show(page, NpcPortrait(page.NpcId));
                hud.ShopOpen = page.Shop;
                if (page.Shop) hud.ShowWindow("inventory");
                questDialog?.Follow(page);
                break;
            case MsgType.QuestLog:
                ApplyQuestLog(QuestLog.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Chat:
                hud.LogServer(ChatLine.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Sky:
                // The red-moon flag goes both to the map and to the HUD, and the HUD also gets the
                // end time.
                var sky = Protocol.Sky.Parser.ParseFrom(env.Payload);
                map.RedMoon = sky.RedMoon;
                hud.SetRedMoon(sky.RedMoon, sky.UntilUnix);
                break;
            case MsgType.BossBoard:
                // Non-admin sessions drop the board without parsing its payload.
                if (admin)
                    hud.ShowBosses(BossBoard.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.GmMode:
                // Only staff sessions keep this on; nothing else should.
                if (admin)
                {
                    var mode = GmMode.Parser.ParseFrom(env.Payload);
                    hud.NoteModes(mode.Superman, mode.Hidden);
                }
                break;
            case MsgType.Storage:
                ApplyStorage(StorageState.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Home:
                ApplyHome(HomeState.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Party:
                ApplyParty(PartyState.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Guild:
                ApplyGuild(GuildState.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.AttackMode:
                hud.SetAttackMode(AttackMode.Parser.ParseFrom(env.Payload).Mode);
                break;
            case MsgType.Look:
                hud.ShowInspect(LookResult.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Friend:
                hud.ShowFriends(FriendState.Parser.ParseFrom(env.Payload));
                break;
            case MsgType.Rank:
                hud.ShowRankings(RankBoard.Parser.ParseFrom(env.Payload), charName);
                break;
            // Verbs the server only consumes; a client that receives one acts on nothing.
            case MsgType.Move:
            case MsgType.Cast:
            case MsgType.OpenSocket:
            case MsgType.SocketGem:
            case MsgType.EnterCave:
            case MsgType.LeaveCave:
            case MsgType.CreateCharacter:
            case MsgType.EnterWorld:
            case MsgType.GrantItem:
            case MsgType.Talk:
            case MsgType.Shop:
            case MsgType.StaffEdit:
            case MsgType.Say:
            case MsgType.GmWarp:
            case MsgType.GmSpawn:
            case MsgType.SetBar:
            case MsgType.Pet:
            case MsgType.QuestAct:
                break;
        }
    }

    /// <summary>
    /// An invite opens the group window only when its sender differs from the last one seen, so
    /// repeated updates carrying the same pending invite do not reopen it. For example, sender A
    /// then A again opens once, but A, then an empty sender, then A opens twice.
    /// </summary>
    void ApplyParty(PartyState state)
    {
        bool inviteNew = !string.IsNullOrEmpty(state.InviteFrom)
            && state.InviteFrom != lastPartyInvite;
        lastPartyInvite = state.InviteFrom ?? "";
        hud.ShowParty(state, selfId);
        if (inviteNew) hud.Open("group");
        RefreshNameplates();
    }

    /// <summary>
    /// Rebuilds guildItems from the rows, skipping rows without an item, so FindGuildItem searches
    /// only the latest list. The invite check works as in ApplyParty. An item held from the guild
    /// is released once the new list arrives.
    /// </summary>
    void ApplyGuild(GuildState state)
    {
        bool inviteNew = !string.IsNullOrEmpty(state.InviteName)
            && state.InviteName != lastGuildInvite;
        lastGuildInvite = state.InviteName ?? "";
        guildItems.Clear();
        foreach (var row in state.Items)
        {
            if (row?.Item != null) guildItems.Add(row.Item);
        }
        hud.ShowGuild(state);
        if (inviteNew) hud.Open("guild");
        if (heldFromGuild) ClearHold();
        RefreshNameplates();
    }

    // Re-letter everyone on screen after a party/guild/pk change.
    void RefreshNameplates()
    {
        // Actors that the engine has freed but that are still in the dictionary are skipped rather
        // than touched.
        foreach (var actor in actors.Values)
        {
            if (GodotObject.IsInstanceValid(actor)) actor.RefreshName();
        }
    }

    void ApplyStorage(StorageState state)
    {
        // A zero NpcId keeps the remembered storage NPC so that SendStorage can still address it.
        // Gold and the item list are replaced wholesale, and ClearHold runs on every update, which
        // releases whatever was in the hand.
        if (state.NpcId != 0) storageNpc = state.NpcId;
        bankGold = state.Gold;
        storageItems.Clear();
        foreach (var row in state.Items)
        {
            if (row?.Item != null) storageItems.Add(row.Item);
        }
        hud.ShowStorage(state, data);
        if (state.Open) hud.Open("storage");
        ClearHold();
    }

    // Talk closed -> the storage shuts with it, and reopening it means talking again.
    void OnTalkVisibility()
    {
        // Hiding the talk window also hides the quest dialog and clears ShopOpen, so a later
        // right-click in the bag stops selling.
        if (talk != null && !talk.Visible)
        {
            questDialog?.Hide();
            hud.ShopOpen = false;
        }

        // pairedUi is raised around the paired close, so if the close re-enters OnStorageClosed or
        // this method, that call returns early instead of the two bouncing between each other.
        if (pairedUi || talk == null || talk.Visible) return;
        pairedUi = true;
        hud.CloseStorage();
        pairedUi = false;
    }

    // Esc still closes the storage; take the dialog with it.
    void OnStorageClosed()
    {
        if (pairedUi || talk == null || !talk.Visible) return;
        pairedUi = true;
        talk.Hide();
        pairedUi = false;
    }

    void ApplyHome(HomeState state)
    {
        hud.SetHome(state.Name, state.ReadyUnix);
    }

    /// <summary>
    /// Requests are dropped while no storage NPC is known (storageNpc is 0). Otherwise the
    /// remembered NPC id is stamped onto the act, overriding anything the caller set.
    /// </summary>
    void SendStorage(StorageAct act)
    {
        if (act == null || storageNpc == 0) return;
        act.NpcId = storageNpc;
        net.Send(act, MsgType.Storage);
    }

    void ApplyAuth(AuthOk ok)
    {
        // Falls back to the HUD's account name when the server sends no name.
        hud.ShowRoster(string.IsNullOrEmpty(ok.Name) ? hud.AccountName : ok.Name, ok.Role, ok.Characters);
    }

    void ApplyLogin(LoginOk ok)
    {
        talk?.Hide();
        // Admin status and the HUD flag are set before the protocol check, so they are updated
        // even when a protocol mismatch stops the login. Only protocol 1 goes on to play.
        admin = ok.Role == "admin" || ok.Role == "gamemaster";
        hud.SetAdmin(admin);
        if (ok.Protocol != 1)
        {
            hud.SetLoginStatus($"Protocol {ok.Protocol} does not match this client (1).");
            return;
        }

        playing = true;
        selfId = ok.CharacterId;
        charName = ok.Name;
        classId = ok.ClassId;
        female = ok.Gender == "female";
        selfX = ok.X;
        selfY = ok.Y;
        selfDir = ok.Direction;
        hp = ok.Hp;
        maxHp = ok.MaxHp; mp = ok.Mp; maxMp = ok.MaxMp;
        gold = ok.Gold;
        // Level is clamped to at least 1, and a non-positive XP threshold becomes 50, so the HUD
        // is never handed a zero threshold.
        level = ok.Level < 1 ? 1 : ok.Level;
        xp = ok.Xp;
        xpNext = ok.XpToNext < 1 ? 50 : ok.XpToNext;
        mapId = ok.MapId ?? "0";
        skills.Clear();
        foreach (var state in ok.Skills) skills[state.SpellId] = state;
        items.Clear();
        items.AddRange(ok.Items);
        slot = 0;
        // When ShowMirMap fails for this map id, the province map is shown instead.
        if (!map.ShowMirMap(mapId)) map.ShowProvince(data.Province);
        hud.ShowPlay();
        hud.NoteIdentity(classId, level, female ? "female" : "male");
        hud.PublishShared();
        RebuildBar();
        var spells = Castable();
        // The first castable spell becomes the socket default, or 0 when nothing can be cast.
        socketSpellId = spells.Count > 0 ? spells[0].Id : 0;
        hud.SetSkillChoices(KnownSpells(), socketSpellId);
        RefreshSockets();
        SyncGear();
        hud.SetBelt(ok.Belt);
        // A non-empty server bar is applied; an empty one leaves the HUD's ClaimActionBar to run
        // instead.
        if (ok.ActionBar.Count > 0) hud.ApplyActionBar(ok.ActionBar);
        else hud.ClaimActionBar();
        hud.SetProgress(level, xp, xpNext);
        lastNote = "Walk out of town before offensive spells.";
        PlantView();
    }

    void ApplyProgress(Progress progress)
    {
        // Level and threshold use the same clamps as at login.
        level = progress.Level < 1 ? 1 : progress.Level;
        xp = progress.Xp;
        xpNext = progress.XpToNext < 1 ? 50 : progress.XpToNext;
        // The class changes only on a non-empty, different id, and the gender only on an exact
        // "female" or "male", so blank fields leave both as they were.
        bool classChanged = !string.IsNullOrEmpty(progress.ClassId) && progress.ClassId != classId;
        if (classChanged) classId = progress.ClassId;
        bool genderChanged = false;
        if (progress.Gender == "female" || progress.Gender == "male")
        {
            bool isFemale = progress.Gender == "female";
            genderChanged = isFemale != female;
            female = isFemale;
        }
        // Skills are replaced only when the message carries some, so an empty list means
        // unchanged, not forgotten. Gear is reapplied only when class or gender actually changed.
        if (progress.Skills.Count > 0)
        {
            skills.Clear();
            foreach (var state in progress.Skills) skills[state.SpellId] = state;
            hud.NoteSkills(skills);
        }
        if (classChanged || progress.Skills.Count > 0)
            hud.SetSkillChoices(KnownSpells(), socketSpellId);
        hud.SetProgress(level, xp, xpNext);
        hud.NoteIdentity(classId, level, female ? "female" : "male");
        hud.RefreshStats(items, classId, data, maxHp, maxMp);
        if (classChanged || genderChanged) ApplyGear();
    }

    void ApplySnapshot(WorldSnapshot snap)
    {
        // In a cave snapshot the map and the map id are left alone and camps are not spawned,
        // because ApplyCave draws the cave. Otherwise a real map change hides the talk window.
        if (!snap.Cave)
        {
            if (!string.IsNullOrEmpty(snap.MapId) && snap.MapId != mapId) talk?.Hide();
            if (!string.IsNullOrEmpty(snap.MapId)) mapId = snap.MapId;
            if (!map.ShowMirMap(mapId)) map.ShowProvince(data.Province);
        }
        // Every actor, camp and foreign HUD entry is cleared and rebuilt from the snapshot's
        // entity list.
        ClearActors();
        ClearCamps();
        hud.ClearForeign();
        // selfX and selfY are set before the Upsert loop so its 48-cell cull measures from the
        // snapshot position. They are set again afterwards because Upsert on the player's own
        // entity can overwrite them.
        selfX = snap.X;
        selfY = snap.Y;
        foreach (var state in snap.Entities) Upsert(state, true);
        PaintQuestActors();
        if (!snap.Cave)
        {
            foreach (var camp in snap.Camps) SpawnCamp(camp);
        }
        selfX = snap.X;
        selfY = snap.Y;
        // Clearing movePending keeps the next Upsert from treating the player as mid-step.
        movePending = false;
        SnapSelf();
        PlantView();
        if (waitingRespawn) revealRespawn = true;
    }

    void ApplyCave(CaveMap cave)
    {
        // The Rle bytes go to the map as a plain array, together with the size and exit cell.
        // Camps are cleared here because cave snapshots never spawn them.
        map.ShowCave(cave.Width, cave.Height, cave.Rle.ToByteArray(), cave.ExitX, cave.ExitY);
        ClearCamps();
        lastNote = "Generated cave. Stand on the exit and press E to leave.";
    }

    void Upsert(EntityState state, bool snap)
    {
        // Other entities whose Cheb distance from the player exceeds 48 are removed instead of
        // drawn. The player's own entity is never culled.
        if (state.Id != selfId && Cheb(selfX, selfY, state.X, state.Y) > 48)
        {
            RemoveActor(state.Id);
            return;
        }

        // A missing actor, or one the engine has freed, is replaced by a fresh ActorView added
        // under the map's Sort node.
        if (!actors.TryGetValue(state.Id, out var actor) || !GodotObject.IsInstanceValid(actor))
        {
            actor = new ActorView();
            map.Sort.AddChild(actor);
            actor.Setup(state.Kind, soft);
            actors[state.Id] = actor;
        }

        bool isSelf = state.Id == selfId;
        bool respawning = isSelf && waitingRespawn && state.Hp > 0 && !state.Dead;
        if (isSelf) actor.DriveMotion = true;
        // keep holds the locally predicted cell when all of these are true: the player has already
        // left pendingFrom, the server still reports that cell, it is within Cheb 2, and a move is
        // pending or was sent at most 300 ms ago. For example, a reply arriving 120 ms after the
        // step is ignored for position.
        bool steppedAway = selfX != pendingFromX || selfY != pendingFromY;
        bool stepInFlight = movePending || (Godot.Time.GetTicksMsec() - moveSentAt <= 300);
        bool keep = isSelf
            && steppedAway
            && state.X == pendingFromX && state.Y == pendingFromY
            && Cheb(selfX, selfY, state.X, state.Y) <= 2 && stepInFlight;
        if (isSelf)
        {
            if (!string.IsNullOrEmpty(state.ClassId) && state.ClassId != classId)
            {
                classId = state.ClassId;
                hud.SetSkillChoices(KnownSpells(), socketSpellId);
            }
            if (state.Gender == "female" || state.Gender == "male")
                female = state.Gender == "female";
            hud.NoteIdentity(classId, level, female ? "female" : "male");
            hp = state.Hp;
            maxHp = state.MaxHp;
            // Mana updates only when MaxMp is positive, so states that carry no mana do not zero
            // it.
            if (state.MaxMp > 0) { mp = state.Mp; maxMp = state.MaxMp; }
            if (!keep)
            {
                // Without keep, the server cell wins: a mismatch with the actor forces a snap. A
                // jump of more than 2 cells also drops the swing lock and the stand timer and
                // calls ReleaseReady.
                int moved = Cheb(actor.CellX, actor.CellY, state.X, state.Y);
                bool onServerCell = actor.CellX == state.X && actor.CellY == state.Y;
                selfX = state.X;
                selfY = state.Y;
                movePending = false;
                if (!onServerCell) snap = true;
                if (moved > 2)
                {
                    swingLockId = 0;
                    standDropAt = 0;
                    actor.ReleaseReady();
                }
            }
            // Death or zero HP clears the same swing and stand state.
            if (state.Dead || state.Hp <= 0)
            {
                swingLockId = 0;
                standDropAt = 0;
                actor.ReleaseReady();
            }
        }
        // The walk renders at the player's true cell until the server says
        // differently, so a reply landing mid-step cannot yank it back.
        actor.Apply(state, map.CellToWorld(keep ? selfX : state.X, keep ? selfY : state.Y), snap && !keep, !keep);
        // If Apply left the living player's actor off the server cell, it is snapped there
        // directly.
        if (isSelf && !keep && !state.Dead && state.Hp > 0
            && (actor.CellX != state.X || actor.CellY != state.Y))
            actor.SnapTo(state.X, state.Y, map.CellToWorld(state.X, state.Y), state.Direction);
        // respawning was worked out before the state was applied, so it fires on the first living
        // update while waitingRespawn is set.
        if (respawning)
        {
            PlantView();
            revealRespawn = true;
        }
        PaintQuest(actor);

        if (isSelf)
        {
            hud.SetWantedStatus(actor.Wanted);
            actor.SetEquip(classId, female, armourId, weaponId);
            actor.SetWeaponGlow(WeaponGlow());
        }

        // While the predicted cell is kept, the actor faces selfDir rather than the server's
        // direction.
        if (keep) actor.Face(selfDir);
    }

    void OnGear(string slotName, bool hold)
    {
        // Nothing happens while downed or with something in the hand. Otherwise Equip is sent for
        // the first item worn in that slot, and a hold request records it in pendingHold. An empty
        // slot sends nothing.
        if (Downed() || heldId != 0) return;
        foreach (var item in items)
        {
            if (item.Equipped != slotName) continue;
            if (hold) pendingHold = item.Id;
            net.Send(new ItemAction { ItemId = item.Id }, MsgType.Equip);
            return;
        }
    }

    /// <summary>
    /// Kinds outside this list are never sent for Equip by the bag's right-click.
    /// </summary>
    static bool Wearable(string kind) => kind is "weapon" or "armour" or "helmet"
        or "necklace" or "bracelet" or "ring" or "torch" or "amulet" or "boots" or "belt"
        or "stone" or "poison" or "mount" or "arrow";

    // Rings and bracelets answer to two sockets; the first free socket wins.
    string PreferSlot(string kind)
    {
        // When both sockets are taken the first one is returned; for example, rings in ring and
        // ring2 gives ring. Other kinds map to the slot of the same name.
        string[] preference = kind switch
        {
            "ring" => new[] { "ring", "ring2" },
            "bracelet" => new[] { "bracelet", "bracelet2" },
            _ => new[] { kind },
        };
        foreach (string slot in preference)
        {
            bool taken = false;
            foreach (var item in items)
            {
                if (item.Equipped == slot) taken = true;
            }
            if (!taken) return slot;
        }
        return preference[0];
    }

    // --- storage ---

    // Gold is a one-stone drag too: the bag's money swatch and the strongbox's
    // are source and destination, and the same slot again lays the stone back.
    void OnInventoryGold()
    {
        // With gold already held, a bank-sourced hold opens the withdraw prompt with bankGold, and
        // a bag-sourced hold is put back. Otherwise any item in the hand is released and a bag
        // gold hold starts.
        if (hud.HoldingGold)
        {
            if (hud.GoldFrom == "bank") hud.PromptGold(deposit: false, bankGold);
            else ClearHold();
            return;
        }
        if (heldId != 0) ClearHold();
        hud.ShowGoldHold("bag");
    }

    void OnBankGold()
    {
        // With gold held, a bag-sourced hold opens the deposit prompt with the bag's gold. With an
        // item in the hand, the click only clears it and starts no gold hold.
        if (hud.HoldingGold)
        {
            if (hud.GoldFrom == "bag") hud.PromptGold(deposit: true, gold);
            else ClearHold();
            return;
        }
        if (heldId != 0) ClearHold();
        else hud.ShowGoldHold("bank");
    }

    void OnGoldConfirmed(bool deposit, int amount)
    {
        // Amounts below 1 leave the hold in place. Otherwise the request goes through SendStorage
        // and the hold is cleared whether or not it was sent.
        if (amount < 1) return;
        SendStorage(new StorageAct { Op = deposit ? "deposit_gold" : "withdraw_gold", Gold = amount });
        ClearHold();
    }

    void OnStorage(int tab, int slot, ulong id, bool right)
    {
        // A gold hold blocks all storage clicks. Right-click withdraws at once with Slot -1.
        if (hud.HoldingGold) return;
        if (right && id != 0)
        {
            SendStorage(new StorageAct { Op = "withdraw", ItemId = id, Slot = -1 });
            ClearHold();
            return;
        }

        // With an empty hand a left click picks up the storage item; a click on an empty cell (id
        // 0) finds nothing.
        if (heldId == 0)
        {
            var item = FindStorageItem(id);
            if (item != null) BeginStorageHold(item);
            return;
        }

        // With something held, the drop becomes a move inside storage or a deposit from the bag,
        // at the clicked tab and slot.
        if (heldFromStorage)
            SendStorage(new StorageAct { Op = "move", ItemId = heldId, Tab = tab, Slot = slot });
        else
            SendStorage(new StorageAct { Op = "deposit", ItemId = heldId, Tab = tab, Slot = slot });
        ClearHold();
    }

    /// <summary>
    /// Mirrors OnStorage for the guild vault, but sends GuildAct messages directly rather than
    /// through SendStorage, so no NPC id is needed.
    /// </summary>
    void OnGuildStorage(int tab, int slot, ulong id, bool right)
    {
        if (hud.HoldingGold) return;
        if (right && id != 0)
        {
            net.Send(new GuildAct { Op = "withdraw", ItemId = id }, MsgType.Guild);
            ClearHold();
            return;
        }

        if (heldId == 0)
        {
            var item = FindGuildItem(id);
            if (item != null) BeginGuildHold(item);
            return;
        }

        if (heldFromStorage)
        {
            // Two masters' things do not mix under one roof.
            ClearHold();
            return;
        }

        if (heldFromGuild)
            net.Send(new GuildAct { Op = "move", ItemId = heldId, Tab = tab, Slot = slot }, MsgType.Guild);
        else
            net.Send(new GuildAct { Op = "deposit", ItemId = heldId, Tab = tab, Slot = slot }, MsgType.Guild);
        ClearHold();
    }

    Item FindGuildItem(ulong id)
    {
        // Linear scan of the last guild list; id 0 stands for an empty cell and finds nothing.
        if (id == 0) return null;
        foreach (var item in guildItems)
        {
            if (item.Id == id) return item;
        }
        return null;
    }

    void BeginGuildHold(Item item)
    {
        // The two source flags never both stay set; which one is set decides whether a later drop
        // becomes a move, deposit or withdraw.
        heldId = item.Id;
        heldFromStorage = false;
        heldFromGuild = true;
        // Stones get a "Stone" caption on the cursor; other kinds get none.
        hud.ShowHeld(item.Id, hud.ItemTexture(item), item.Kind == "stone" ? "Stone" : "");
        hud.SetBag(items, data);
    }

    Item FindStorageItem(ulong id)
    {
        if (id == 0) return null;
        foreach (var item in storageItems)
        {
            if (item.Id == id) return item;
        }
        return null;
    }

    void BeginStorageHold(Item item)
    {
        heldId = item.Id;
        heldFromStorage = true;
        heldFromGuild = false;
        hud.ShowHeld(item.Id, hud.ItemTexture(item), item.Kind == "stone" ? "Stone" : "");
        hud.SetBag(items, data);
        // Unlike the guild hold, this also refreshes the storage view.
        hud.RefreshStorage();
    }

    void OnBag(ulong id, int slot, bool right)
    {
        // The order of the checks matters. A storage or guild item in the hand is withdrawn by any
        // left click on the bag before the gold and belt holds are looked at.
        if (heldFromStorage && !right)
        {
            SendStorage(new StorageAct { Op = "withdraw", ItemId = heldId, Slot = slot });
            ClearHold();
            return;
        }
        if (heldFromGuild && !right)
        {
            // The guild withdraw carries no slot, unlike the storage one.
            net.Send(new GuildAct { Op = "withdraw", ItemId = heldId }, MsgType.Guild);
            ClearHold();
            return;
        }
        // A bag-sourced gold hold stays put on a bag click; only a bank hold prompts.
        if (hud.HoldingGold)
        {
            if (hud.GoldFrom == "bank") hud.PromptGold(deposit: false, bankGold);
            return;
        }
        // A belt entry dragged onto the bag sends SetBelt naming only its source slot.
        if (heldBeltFrom >= 0 && !right)
        {
            net.Send(new ItemAction { Slot = heldBeltFrom }, MsgType.SetBelt);
            ClearBeltHold();
            return;
        }

        if (right)
        {
            // Right-click uses the clicked item, or the held one on an empty cell. It then tries,
            // in order: deposit to open storage, deposit to the guild when storage is closed,
            // selling to a visible shop, and equipping.
            var item = id == 0 ? FindItem(heldId) : FindItem(id);
            if (item != null && hud.StorageOpen && string.IsNullOrEmpty(item.Equipped))
            {
                SendStorage(new StorageAct { Op = "deposit", ItemId = item.Id, Tab = hud.StorageTab, Slot = -1 });
                ClearHold();
                return;
            }
            if (item != null && hud.GuildOpen && !hud.StorageOpen && string.IsNullOrEmpty(item.Equipped))
            {
                net.Send(new GuildAct { Op = "deposit", ItemId = item.Id, Tab = hud.GuildTab, Slot = -1 },
                    MsgType.Guild);
                ClearHold();
                return;
            }

            if (item != null && hud.ShopOpen && talk != null && talk.Visible
                && string.IsNullOrEmpty(item.Equipped))
            {
                // Selling sends the whole stack as a negative count, and a count below 1 counts as
                // 1; for example, Count 5 sends -5 and Count 0 sends -1.
                int qty = item.Count < 1 ? 1 : item.Count;
                net.Send(new ShopOrder { NpcId = talk.NpcId, Name = item.Name, Count = -qty,
                    ItemId = item.Id }, MsgType.Shop);
                ClearHold();
                return;
            }

            if (item != null && Wearable(item.Kind))
            {
                // Putting on the very item in your hand is done with the hand, not
                // left on the cursor waiting for a second gesture.
                if (heldId == item.Id) ClearHold();
                net.Send(new ItemAction { ItemId = item.Id, Name = PreferSlot(item.Kind) }, MsgType.Equip);
            }
            return;
        }

        // A left click with an empty hand picks the item up, clicking the held item itself puts it
        // back, and any other cell sends Place with the target slot.
        if (heldId == 0)
        {
            var picked = FindItem(id);
            if (picked != null) BeginHold(picked);
            return;
        }

        if (id == heldId)
        {
            ClearHold();
            return;
        }

        net.Send(new ItemAction { ItemId = heldId, Slot = slot }, MsgType.Place);
        ClearHold();
    }

    void BeginHold(Item item)
    {
        heldId = item.Id;
        heldFromStorage = false;
        heldFromGuild = false;
        hud.ShowHeld(item.Id, hud.ItemTexture(item), item.Kind == "stone" ? "Stone" : "");
        hud.SetBag(items, data);
    }

    void ClearHold()
    {
        // Resets the id and both source flags, then redraws the bag and storage so they no longer
        // show the hold.
        heldId = 0;
        heldFromStorage = false;
        heldFromGuild = false;
        hud.ClearHeld();
        hud.SetBag(items, data);
        hud.RefreshStorage();
    }

    void OnGoldDropped(int amount)
    {
        if (Downed() || amount < 1) return;
        ClearHold();
        // The amount rides in the Slot field of the DropItem action, with no item id.
        net.Send(new ItemAction { Slot = amount }, MsgType.DropItem);
    }

    void DropHeld()
    {
        if (Downed() || heldId == 0) return;
        // The id is copied first because ClearHold zeroes heldId.
        ulong id = heldId;
        ClearHold();
        net.Send(new ItemAction { ItemId = id }, MsgType.DropItem);
    }

    // --- gathering and belt ---

    void TryGather()
    {
        if (Downed()) return;
        // gatherBusy throttles pickups: a new request waits until 800 ms after the last one, and
        // the flag is dropped here once that time has passed.
        if (gatherBusy)
        {
            if (Godot.Time.GetTicksMsec() - gatherSentAt <= 800) return;
            gatherBusy = false;
        }

        var actor = NearestDrop();
        if (actor == null) return;
        gatherBusy = true;
        gatherSentAt = Godot.Time.GetTicksMsec();
        net.Send(new ItemAction { ItemId = actor.Id }, MsgType.Pickup);
    }

    ActorView NearestDrop()
    {
        // Walks the GatherOrder offsets around the player and returns the first cell holding an
        // item, so that table's order sets the pickup priority.
        foreach (var (dx, dy) in GatherOrder)
        {
            var found = ItemOnCell(selfX + dx, selfY + dy);
            if (found != null) return found;
        }
        return null;
    }

    Item FindItem(ulong id)
    {
        if (id == 0) return null;
        foreach (var item in items)
        {
            if (item.Id == id) return item;
        }
        return null;
    }

    string SaleLine(ulong id)
    {
        // An empty string means no sale line to show. Equipped items get none.
        if (talk == null || !talk.Visible || talk.Page == null || !talk.Page.Shop) return "";
        var item = FindItem(id);
        if (item == null || !string.IsNullOrEmpty(item.Equipped)) return ""; // remove gear first
        int price = 0;
        // The price comes from the first entry that is not a buyback, has the same name and has a
        // positive sell price. For example, price 12 with Count 5 gives "Sells for 12 gold each
        // (60 for the stack)."
        foreach (var good in talk.Page.Goods)
        {
            if (good == null || good.Buyback || good.Name != item.Name || good.Sell < 1) continue;
            price = good.Sell;
            break;
        }
        if (price < 1) return "This shop does not buy this.";
        int qty = item.Count < 1 ? 1 : item.Count;
        return qty == 1 ? "Sells for " + price + " gold."
            : "Sells for " + price + " gold each (" + price * qty + " for the stack).";
    }

    void OnBelt(int slot)
    {
        if (Downed()) return;
        // An item in the hand goes to the slot only if it is a potion or a bundle; any other kind
        // stays in the hand.
        if (heldId != 0)
        {
            var item = FindItem(heldId);
            if (item != null && (item.Kind == "potion" || item.Kind == "bundle"))
            {
                net.Send(new ItemAction { ItemId = heldId, Slot = slot }, MsgType.SetBelt);
                ClearHold();
            }
            return;
        }

        // A held belt entry dropped on another slot is written to the new slot first and then
        // cleared from its old one. Dropping it back on its own slot only releases it.
        if (heldBeltFrom >= 0)
        {
            if (heldBeltFrom != slot && !string.IsNullOrEmpty(heldBeltName))
            {
                net.Send(new ItemAction { Slot = slot, Name = heldBeltName }, MsgType.SetBelt);
                net.Send(new ItemAction { Slot = heldBeltFrom }, MsgType.SetBelt);
            }
            ClearBeltHold();
            return;
        }

        // With an empty hand, the slot's entry is picked up by name.
        string name = hud.BeltAt(slot);
        if (string.IsNullOrEmpty(name)) return;
        heldBeltFrom = slot;
        heldBeltName = name;
        var supply = data?.Supply(name);
        // The cursor picture comes from the supply table's library index, or else from the first
        // owned item with that name, using its Image plus one. Either lookup may leave it null.
        Texture2D tex = null;
        if (supply != null)
            tex = MirLib.Open("Items.mir")?.Frame(supply.LibraryIndex)?.Texture;
        else
        {
            foreach (var owned in items)
            {
                if (owned.Name != name || owned.Image < 0) continue;
                tex = MirLib.Open("Items.mir")?.Frame(owned.Image + 1)?.Texture;
                break;
            }
        }
        hud.ShowBeltHold(tex);
        hud.SetBag(items, data);
    }

    void ClearBeltHold()
    {
        // Returns early when neither this class nor the HUD holds a belt entry. The cursor is
        // cleared only if no bag item shares it.
        if (heldBeltFrom < 0 && !hud.BeltHolding) return;
        heldBeltFrom = -1;
        heldBeltName = null;
        if (heldId == 0) hud.ClearHeld();
        hud.SetBag(items, data);
    }

    // Holding the left button with nothing in the hand while aimed at the
    // drop at your feet picks it up.
    void TryHoldPickup()
    {
        // Any failed condition resets the timer, so the left button must stay pressed over the
        // drop at the player's feet.
        if (Downed() || heldId != 0 || heldBeltFrom >= 0 || Typing() || HoveringUi()
            || !Godot.Input.IsMouseButtonPressed(Godot.MouseButton.Left))
        {
            holdPickupAt = 0;
            return;
        }
        if (!AimingAtFeetDrop())
        {
            holdPickupAt = 0;
            return;
        }

        ulong now = Godot.Time.GetTicksMsec();
        if (holdPickupAt == 0) holdPickupAt = now;
        // The first Pickup goes 160 ms after the press (pressed at 1000 ms, sent at 1160 ms or
        // later). gatherBusy is shared with TryGather, so the two cannot both send.
        if (gatherBusy || now - holdPickupAt < 160) return;

        var actor = ItemOnCell(selfX, selfY);
        if (actor == null) return;
        gatherBusy = true;
        gatherSentAt = now;
        net.Send(new ItemAction { ItemId = actor.Id }, MsgType.Pickup);
    }

    bool AimingAtFeetDrop()
    {
        if (ItemOnCell(selfX, selfY) == null) return false;
        // The drop is checked first; only then is the mouse position converted to a map cell and
        // compared with the player's.
        var cell = map.WorldToCell(map.ToLocal(GetGlobalMousePosition()));
        return cell.X == selfX && cell.Y == selfY;
    }

    ActorView ItemOnCell(int x, int y)
    {
        ActorView found = null;
        foreach (var kv in actors)
        {
            if (!GodotObject.IsInstanceValid(kv.Value) || kv.Value.Kind != "item"
                || kv.Value.CellX != x || kv.Value.CellY != y) continue;
            // With several drops on one cell the lowest id is returned, so repeated pickups take
            // them in a fixed order.
            if (found == null || kv.Value.Id < found.Id) found = kv.Value;
        }
        return found;
    }

    bool HasDropAt(int x, int y)
    {
        return ItemOnCell(x, y) != null;
    }
}
