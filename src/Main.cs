/*
 * Runs the game client's main scene: `_Ready` builds the map view, effects, camera, HUD and
 * dialogs, then ties each HUD and dialog event to a network send or a local handler. Server
 * replies arrive through `OnMessage`. Each frame, `_Process` first waits on the patcher and holds
 * the login screen until patching stops blocking. While `playing` is true, it then runs a fixed
 * sequence of steps: hover, cast, movement, swing, pickup, camera and HUD ticks. `_Input` acts
 * only while `playing`, and the shared fields (held item, own cell, `hp`, pending move) gate what
 * each click or key may send.
 */
using Godot;
using MirNext.Protocol;
using System;
using System.Collections.Generic;

namespace MirNext;

/// <summary>
/// Wires the map, HUD and network, and drives the input.
/// </summary>
public partial class Main : Node2D
{
	private NetGame net = null!;
	private MapView map = null!;
	private VfxPlayer vfx = null!;
	private Hud hud = null!;
	private NpcDialog talk = null!;
	private QuestDialog questDialog = null!;
	private Camera2D camera = null!;
	private GameData data = null!;
	private Texture2D soft = null!;
	private Shader? campShader;
	private int groundIndex;
	/// <summary>
	/// Id of the item carried on the pointer, with 0 meaning nothing is held; item use and belt use
	/// check this before sending.
	/// </summary>
	private ulong heldId;
	private bool heldFromStorage;
	private bool heldFromGuild;
	private bool pairedUi;
	private ulong storageNpc;
	private int bankGold;
	/// <summary>
	/// Set when a move goes out; the frame loop clears it and snaps back if no walk starts within
	/// 600 ms of `moveSentAt`.
	/// </summary>
	private ulong pendingHold;
	private bool gatherBusy;
	private ulong gatherSentAt;
	/// <summary>
	/// Time of the last left click on the world, with 0 meaning no first click is pending; together
	/// with `lastClickX` and `lastClickY` it detects a double click on the same cell.
	/// </summary>
	private ulong lastClickAt;
	private int lastClickX;
	private int lastClickY;
	private ulong holdPickupAt;
	private string? heldBeltName;

	private ulong selfId;
	private ulong partyGlowId;
	private int selfX;
	private int selfY;
	private int hp;
	/// <summary>
	/// `waitingRespawn` is raised by `OnResurrect`; once `revealRespawn` is set, the frame loop
	/// clears both and lifts the respawn cover.
	/// </summary>
	private bool waitingRespawn;
	private bool revealRespawn;
	private int maxHp;
	private int mp;
	private int maxMp;
	private int gold;
	private int xp;
	private bool admin;
	/// <summary>
	/// Gates the per-frame game steps, all input handling, chat and the bar resend; it is cleared
	/// on disconnect and logout.
	/// </summary>
	private bool playing;
	private bool movePending;
	private ulong moveSentAt;
	private bool castHold;
	private bool castGrace;
	private float castHoldLeft;
	private ulong nextCastAt;
	private ulong chargeFrom;
	private bool castLatch;
	private bool twinCharged;
	private ulong hoverId;
	private ActorView? cursorTarget;
	private ulong plateLingerId;
	private ulong plateLingerUntil;
	private ulong castLockId;
	private int castLockX, castLockY;
	private ulong swingLockId;
	private bool leftWasDown, rightDown, steerMove, steerAimed;
	private ulong rightDownAt, nextSwing, standDropAt;
	private int gaitWalks;
	private bool pacedMove;
	private bool female;
	private bool dressOn;
	private string weaponId = "";
	private int weaponImage;
	private int armourImage;
	private int pendingFromX, pendingFromY;
	private int stepY;
	private bool footRight;
	private int slot;
	private int socketSpellId;
	/// <summary>
	/// True while the patcher blocks the login screen; `relaunching` ensures the updated client is
	/// started at most once, and `newsApplied` ensures news is pushed to the HUD once.
	/// </summary>
	private bool patchHolding;
	private bool relaunching;
	private bool newsApplied;

	/// <summary>
	/// Replaces the stored marks with the log's marks; a null log leaves no marks and is still
	/// passed to the HUD, after which every actor is repainted.
	/// </summary>
	private void ApplyQuestLog(QuestLog log)
	{
		questMarks.Clear();
		if (log?.Marks != null) foreach (QuestMark m in log.Marks) questMarks.Add(m);
		hud.ShowQuestLog(log);
		PaintQuestActors();
	}

	/// <summary>
	/// Builds a name-to-kind table from marks on the current map only, skipping marks with no name,
	/// then repaints every known actor from it.
	/// </summary>
	private void PaintQuestActors()
	{
		questByName.Clear();
		foreach (QuestMark m in questMarks)
		{
			if (m.MapId != mapId || string.IsNullOrEmpty(m.Name)) continue;
			// On a shared name, the most urgent kind wins.
			if (!questByName.TryGetValue(m.Name, out string? kept) || QuestRank(m.Kind) > QuestRank(kept)) questByName[m.Name] = m.Kind ?? "";
		}
		foreach (ActorView a in actors.Values) PaintQuest(a);
	}

	/// <summary>
	/// Freed actors are skipped. Any actor that is not an NPC, or an NPC without a raw name, keeps
	/// `kind` as "" and so has its mark cleared.
	/// </summary>
	private void PaintQuest(ActorView? actor)
	{
		if (actor == null || !GodotObject.IsInstanceValid(actor)) return;
		string kind = "";
		if (actor.Kind == "npc" && !string.IsNullOrEmpty(actor.RawName)) questByName.TryGetValue(actor.RawName, out kind!);
		actor.SetQuestMark(kind);
	}

	/// <summary>
	/// Ranks "ready" 3, "available" 2 and "daily" 1; anything else, null included, ranks 0.
	/// </summary>
	private static int QuestRank(string? kind) => kind switch { "ready" => 3, "available" => 2, "daily" => 1, _ => 0 };

	public override void _Ready()
	{
		// The display option applies before a single pixel is drawn — re-opening the game must not
		// flash the editor window's design size first.
		DisplaySettings.Apply(DisplaySettings.Load());
		ArtOptions.Load();
		map = new MapView();
		AddChild(map);
		AddChild(new GameAudio());
		vfx = new VfxPlayer();
		map.AddChild(vfx);
		// `vfx` is bound to the map after being parented under it, so effects share the map's
		// coordinate space.
		vfx.Bind(map);
		soft = GD.Load<Texture2D>("res://assets/soft.png");
		campShader = GD.Load<Shader>("res://Shaders/spell_core.gdshader");
		camera = new Camera2D { Zoom = new Vector2(1.25f, 1.25f), PositionSmoothingEnabled = false };
		AddChild(camera);
		camera.MakeCurrent();
		BuildGlow();
		hud = new Hud();
		AddChild(hud);
		talk = new NpcDialog();
		hud.AddChild(talk); // child of the UI
		hud.SaleOf = SaleLine;
		// These handlers read the `net` field when they fire, so assigning it further down in this
		// method is enough.
		talk.Order += (id, name, count, itemId) => net.Send(new MirNext.Protocol.ShopOrder { NpcId = id, Name = name, Count = count, ItemId = itemId }, MirNext.Protocol.MsgType.Shop);
		talk.Choose += (id, choice) => net.Send(new MirNext.Protocol.Talk { NpcId = id, Choice = choice }, MirNext.Protocol.MsgType.Talk);
		// The quest window opens only when the dialog currently holds a page.
		talk.QuestPressed += () => { if (talk.Page != null) questDialog.Show(talk.Page); };
		questDialog = new QuestDialog();
		hud.AddChild(questDialog);
		questDialog.Act += (npc, op, id) => net.Send(new MirNext.Protocol.QuestAct { NpcId = npc, Op = op, Id = id }, MirNext.Protocol.MsgType.QuestAct);
		talk.VisibilityChanged += OnTalkVisibility;
		hud.StorageClosed += OnStorageClosed;
		hud.ConnectPressed += () => OnAccount(false);
		hud.RegisterPressed += () => OnAccount(true);
		hud.CreateCharacterPressed += OnCreateCharacter;
		hud.EnterCharacterPressed += OnEnterCharacter;
		hud.SignOutPressed += LogOut;
		hud.ExitPressed += () => GetTree().Quit();
		hud.SlotPressed += OnSlot;
		hud.OpenSocketPressed += OnOpenSocket;
		hud.GemPressed += OnSocketGem;
		// Picking a skill changes which spell the socket view shows, so sockets are redrawn at
		// once.
		hud.SkillPicked += id => { socketSpellId = id; RefreshSockets(); };
		hud.SpellCast += id =>
		{
			// A cast from the HUD always targets the player's own cell.
			net.Send(new Cast { SpellId = id, TargetX = selfX, TargetY = selfY }, MsgType.Cast);
		};
		hud.ResurrectPressed += OnResurrect;
		hud.BagClicked += OnBag;
		hud.StorageClicked += OnStorage;
		hud.GuildStorageClicked += OnGuildStorage;
		hud.AttackModePicked += mode => net.Send(new MirNext.Protocol.AttackMode { Mode = mode }, MirNext.Protocol.MsgType.AttackMode);
		hud.PetRecallAll += () => net.Send(new MirNext.Protocol.PetAct { Op = "recall_all" }, MirNext.Protocol.MsgType.Pet);
		hud.PetRecall += id => net.Send(new MirNext.Protocol.PetAct { Op = "recall", Id = id }, MirNext.Protocol.MsgType.Pet);
		hud.PetDismiss += id => net.Send(new MirNext.Protocol.PetAct { Op = "dismiss", Id = id }, MirNext.Protocol.MsgType.Pet);
		hud.PetModePicked += mode => net.Send(new MirNext.Protocol.PetAct { Op = "mode", Mode = mode }, MirNext.Protocol.MsgType.Pet);
		hud.GroupInvitePressed += name => net.Send(new MirNext.Protocol.PartyAct { Op = "invite", Name = name }, MirNext.Protocol.MsgType.Party);
		hud.GroupAcceptPressed += () => net.Send(new MirNext.Protocol.PartyAct { Op = "accept" }, MirNext.Protocol.MsgType.Party);
		hud.GroupDeclinePressed += () => net.Send(new MirNext.Protocol.PartyAct { Op = "decline" }, MirNext.Protocol.MsgType.Party);
		hud.GroupLeavePressed += () => net.Send(new MirNext.Protocol.PartyAct { Op = "leave" }, MirNext.Protocol.MsgType.Party);
		hud.GroupKickPressed += id => net.Send(new MirNext.Protocol.PartyAct { Op = "kick", MemberId = id }, MirNext.Protocol.MsgType.Party);
		hud.LookPressed += id => net.Send(new MirNext.Protocol.LookAct { CharacterId = id }, MirNext.Protocol.MsgType.Look);
		hud.FriendCommand += act => net.Send(act, MirNext.Protocol.MsgType.Friend);
		hud.RankPressed += () => net.Send(new MirNext.Protocol.RankBoard(), MirNext.Protocol.MsgType.Rank);
		// Resend the bar whenever it changes while playing.
		hud.BarChanged += spells =>
		{
			if (!playing || spells == null) return;
			var bar = new MirNext.Protocol.SetBar();
			bar.Spells.AddRange(spells);
			net.Send(bar, MirNext.Protocol.MsgType.SetBar);
		};
		hud.GroupPromotePressed += id => net.Send(new MirNext.Protocol.PartyAct { Op = "promote", MemberId = id }, MirNext.Protocol.MsgType.Party);
		hud.GroupInvitesPressed += on => net.Send(new MirNext.Protocol.PartyAct { Op = "set_invites", AllowInvites = on }, MirNext.Protocol.MsgType.Party);
		hud.GuildInvitesPressed += on => net.Send(new MirNext.Protocol.GuildAct { Op = "set_invites", AllowInvites = on }, MirNext.Protocol.MsgType.Guild);
		hud.GuildCommand += act => net.Send(act, MirNext.Protocol.MsgType.Guild);
		hud.GuildCreateNamed += name => net.Send(new MirNext.Protocol.GuildAct { Op = "create", Name = name }, MirNext.Protocol.MsgType.Guild);
		hud.InventoryGoldPressed += OnInventoryGold;
		hud.BankGoldPressed += OnBankGold;
		hud.DepositGoldPressed += () => hud.PromptGold(true, gold);
		hud.WithdrawGoldPressed += () => hud.PromptGold(false, bankGold);
		hud.GoldConfirmed += OnGoldConfirmed;
		hud.GoldDropped += OnGoldDropped;
		// Storage purchases go to the NPC stored in `storageNpc`.
		hud.BuySlotsPressed += tab => SendStorage(new MirNext.Protocol.StorageAct { NpcId = storageNpc, Op = "buy_slots", Tab = tab });
		hud.BuyTabPressed += () => SendStorage(new MirNext.Protocol.StorageAct { NpcId = storageNpc, Op = "buy_tab" });
		hud.HomePressed += () => net.Send(new MirNext.Protocol.HomeAct { Op = "go" }, MirNext.Protocol.MsgType.Home);
		hud.GearClicked += OnGear;
		// A downed player cannot use items; using the item that is on the pointer drops the hold
		// first.
		hud.ItemUsePressed += id => { if (!Downed()) { if (heldId == id) ClearHold(); net.Send(new ItemAction { ItemId = id }, MsgType.UseItem); } };
		hud.BeltPressed += OnBelt;
		// Belt use is refused while downed or while an item or belt entry is on the pointer, which
		// matches the 1–6 keys in `_Input`.
		hud.BeltUsePressed += slot => { if (!Downed() && heldId == 0 && heldBeltFrom < 0) net.Send(new ItemAction { Slot = slot }, MsgType.UseItem); };
		hud.BeltClearPressed += slot => { ClearBeltHold(); net.Send(new ItemAction { Slot = slot }, MsgType.SetBelt); };
		data = GameData.Load();
		hud.NoteClasses(data);
		hud.FillItemMaker(data);
		hud.FillMonsters(data);
		// Game data is loaded before the HUD lists and the province map are filled from it.
		map.ShowProvince(data.Province);
		net = GetNode<NetGame>("/root/NetGame");
		net.Message += OnMessage;
		// The staff and GM handlers below send only when `admin` is set; the warp, boss, mode and
		// spawn handlers also require a live connection.
		hud.StaffPressed += (nextClass, nextLevel, nextGender) =>
		{
			if (admin) net.Send(new StaffEdit { ClassId = nextClass, Level = nextLevel, Gender = nextGender }, MsgType.StaffEdit);
		};
		hud.WarpMapPressed += mapId =>
		{
			if (admin && net.Connected) net.Send(new GmWarp { MapId = mapId }, MsgType.GmWarp);
		};
		hud.BossRefresh += () =>
		{
			if (admin && net.Connected) net.Send(new BossBoard(), MsgType.BossBoard);
		};
		hud.ModePressed += (superman, hidden) =>
		{
			if (admin && net.Connected) net.Send(new GmMode { Superman = superman, Hidden = hidden }, MsgType.GmMode);
		};
		hud.CreateItemPressed += (id, element) =>
		{
			// An element is appended after a bar, so id "sword" with element "fire" becomes
			// "sword|fire"; an empty element sends the bare id.
			net.Send(new GrantItem { BaseId = string.IsNullOrEmpty(element) ? id : id + "|" + element }, MsgType.GrantItem);
		};
		hud.SpawnPressed += (monsterId, count, atFeet, x, y) =>
		{
			if (admin && net.Connected) net.Send(new GmSpawn { MonsterId = monsterId, Count = count, AtFeet = atFeet, X = x, Y = y }, MsgType.GmSpawn);
		};
		hud.SendMark = mark => net.Send(mark, MsgType.MapMark);
		hud.WarpRequested += (x, y) =>
		{
			// For admins, a warp is just a move request to any cell.
			if (admin) net.Send(new Move { X = x, Y = y }, MsgType.Move);
		};
		hud.SaySubmitted += line =>
		{
			if (!playing) { hud.Log("Not connected."); return; }
			net.Send(new Say { Text = line }, MsgType.Say);
		};
		net.Disconnected += reason =>
		{
			// Clearing `playing` stops the frame steps and input before the login screen returns.
			playing = false;
			hud.ShowLogin(reason);
		};
		hud.ShowLogin("One province. Every class spell. Gems change the cast.");
		PatchNews.Begin();
		// In the editor there is no deployed install to compare against, so never wait on one.
		if (!OS.HasFeature("editor"))
		{
			// Raising `patchHolding` makes `_Process` poll the patcher before the account screen
			// accepts input.
			patchHolding = true;
			hud.SetLoginBusy(true, "Checking game files…");
			Patcher.Begin(ClientPaths.InstallRoot());
		}
	}

	public override void _Process(double delta)
	{
		// News arrives asynchronously, so it is handed to the HUD on the first frame it is ready.
		if (!newsApplied && PatchNews.Ready)
		{
			newsApplied = true;
			hud.SetNews(PatchNews.Items);
		}
		if (patchHolding)
		{
			Patcher.View patch = Patcher.Read();
			// While patching runs, or once a restart is flagged, the frame does nothing but show
			// progress.
			if (Patcher.Running || patch.Restart)
			{
				if (!relaunching) hud.ShowPatch(patch);
				// The client was rewritten: start the new one and quit.
				if (!Patcher.Running && patch.Restart && !relaunching)
				{
					relaunching = true;
					// A new instance started with no extra arguments replaces this one; if it
					// fails to start, the user is told to restart by hand, and `relaunching` stops
					// further attempts and progress updates.
					long pid = OS.CreateInstance(Array.Empty<string>());
					if (pid > 0) GetTree().Quit();
					else hud.SetLoginBusy(true, "The game program was updated. Close Mir Next and start it again. This window is still the old program.");
				}
				return;
			}
			// After patching stops blocking, audio is reloaded once, since `patchHolding` then
			// stays false and this branch no longer runs.
			patchHolding = Patcher.Blocking;
			hud.SetLoginBusy(patchHolding, Patcher.Status);
			if (!patchHolding) GameAudio.Reload();
			if (patchHolding) return; // the account screen waits its turn
		}
		if (playing)
		{
			// `pacedMove` is reset every frame; if no step in this frame set it and no move is
			// pending or walking, the gait counter resets to 0.
			pacedMove = false;
			TrackHover();
			TickCastHold(delta);
			TryHeldCast();
			ShowPartyGlow();
			Self()?.Drive(delta);
			ReleaseFarLock();
			TrySwing();
			TickStandDrop();
			TryMove();
			ActorView? paced = Self();
			if (!pacedMove && !movePending && (paced == null || !paced.IsWalking)) gaitWalks = 0;
			// Example: a move sent at 1000 ms with no walk started by 1700 ms is 700 ms old, over
			// 600, so the pending flag clears and the actor snaps back.
			if (movePending && Time.GetTicksMsec() - moveSentAt > 600 && (paced == null || !paced.IsWalking))
			{
				movePending = false;
				SnapSelf(); // a step the server never answered snaps back
			}
			ActorView? self = Self();
			if (self != null)
			{
				camera.Position = self.Position;
				// The held light sits slightly right of and below the player's global position.
				map.SetHeldLight(self.GlobalPosition + new Vector2(24, 4), heldTorch);
			}
			map.Focus(selfX, selfY, camera.Position.Y);
			HearNearby();
			if (revealRespawn)
			{
				revealRespawn = false;
				waitingRespawn = false;
				hud.LiftRespawn();
			}
			CloseTalkIfUnseen(); // leaving the screen ends an NPC conversation
			RevealHiddenActors();
			SyncGroundInspect();
			// Holding Tab keeps gathering every frame, on top of the single gather on key press in
			// `_Input`.
			if (Input.IsKeyPressed(Key.Tab) && !Typing()) TryGather();
			TryHoldPickup();
			hud.Tick(Time.GetTicksMsec());
			RefreshVitals();
		}
	}

	public override void _Input(InputEvent @event)
	{
		if (!playing) return;
		if (@event is InputEventKey key)
		{
			// Ctrl+Left / Ctrl+Right steps the selection through the ground items around you.
			if ((key.Keycode == Key.Left || key.Keycode == Key.Right) && key.Pressed && !(GetViewport().GuiGetFocusOwner() is LineEdit) && Input.IsKeyPressed(Key.Ctrl))
			{
				// Ctrl+arrow is consumed only when there was ground to cycle through; otherwise
				// the key falls through.
				if (CycleGround(key.Keycode == Key.Right ? 1 : -1)) { GetViewport().SetInputAsHandled(); return; }
			}
			// Tab collects the ground items.
			if (key.Keycode == Key.Tab && !(GetViewport().GuiGetFocusOwner() is LineEdit))
			{
				// Tab is always consumed outside the chat box, but only a fresh press gathers
				// here.
				if (key.Pressed && !key.Echo) TryGather();
				GetViewport().SetInputAsHandled();
				return;
			}
			// Releases and key repeats stop here, so every shortcut below fires once per press.
			if (!key.Pressed || key.Echo) return;
			if (key.Keycode == Key.Escape)
			{
				// Escape leaves the chat box first; otherwise it closes the NPC dialog and the open windows.
				if (GetViewport().GuiGetFocusOwner() is LineEdit line) { line.ReleaseFocus(); GetViewport().SetInputAsHandled(); return; }
				// If Escape closed nothing, it falls through to the HUD and the shortcuts.
				bool closed = talk != null && talk.Visible;
				if (closed) talk!.Hide();
				if (hud.CloseWindows()) closed = true;
				if (closed) { GetViewport().SetInputAsHandled(); return; }
			}
			// The HUD sees the key before the world shortcuts and may claim it.
			if (hud.OfferKey(key.Keycode)) { GetViewport().SetInputAsHandled(); return; }
			// While a text field has focus, typed keys never trigger game shortcuts.
			if (GetViewport().GuiGetFocusOwner() is LineEdit) return;
			// Space or Enter (main row and keypad) opens the chat box to type.
			if (key.Keycode == Key.Space || key.Keycode == Key.Enter || key.Keycode == Key.KpEnter) { hud.FocusChat(); GetViewport().SetInputAsHandled(); return; }
			if (key.Keycode == Key.E) EnterOrLeave();
			else if (key.Keycode == Key.M) { hud.SetMinimapShown(!MapViewOptions.Minimap); GetViewport().SetInputAsHandled(); }
			else if (key.Keycode == Key.B && !key.CtrlPressed && !key.AltPressed && !key.ShiftPressed) { hud.ToggleMap(); GetViewport().SetInputAsHandled(); } // bare B only
			else if (!key.CtrlPressed && !key.AltPressed && !key.ShiftPressed && hud.WindowFor(key.Keycode) is { } win)
			{
				hud.Toggle(win);
				GetViewport().SetInputAsHandled();
			}
			else if (key.Keycode >= Key.Key1 && key.Keycode <= Key.Key6)
			{
				// Belt slots count from 0, so Key3 uses slot 2; the key is consumed even when the
				// use is refused.
				if (!Downed() && heldId == 0 && heldBeltFrom < 0) net.Send(new ItemAction { Slot = (int)key.Keycode - (int)Key.Key1 }, MsgType.UseItem);
				GetViewport().SetInputAsHandled();
			}
		}
		if (@event is InputEventMouseButton mouse && mouse.Pressed)
		{
			if (mouse.ButtonIndex == MouseButton.Right && mouse.CtrlPressed && !HoveringUi())
			{
				ActorView? hit = HoveredActor();
				if (hit != null && hit.Kind == "player")
				{
					Vector2 anchor = hit.GetGlobalTransformWithCanvas().Origin;
					// The player menu opens at an offset of (36, -48) from the target's on-screen
					// origin.
					hud.ShowPlayerMenu(hit.Id, hit.ShownName, new Vector2(anchor.X + 36, anchor.Y - 48));
					GetViewport().SetInputAsHandled();
					return;
				}
			}
			// A click on the world leaves the chat box.
			if (mouse.ButtonIndex != MouseButton.Right && !HoveringUi() && GetViewport().GuiGetFocusOwner() is LineEdit chat) chat.ReleaseFocus();
			// A right click cancels any item, belt entry or gold held on the pointer.
			if (mouse.ButtonIndex == MouseButton.Right && (heldId != 0 || heldBeltFrom >= 0 || hud.HoldingGold))
			{
				// right click drops what the pointer carries
				ClearHold();
				ClearBeltHold();
				GetViewport().SetInputAsHandled();
			}
			else if (mouse.ButtonIndex == MouseButton.Left && hud.HoldingGold && !HoveringUi())
			{
				// Dropping gold from the bag asks for the amount first.
				if (hud.GoldFrom == "bag") hud.PromptDrop(gold);
				else ClearHold();
				GetViewport().SetInputAsHandled();
			}
			else if (mouse.ButtonIndex == MouseButton.Left && !Typing() && heldId == 0 && heldBeltFrom < 0 && !hud.HoldingGold && !HoveringUi())
			{
				NoteMeleeClick();
				Vector2I cell = map.WorldToCell(map.ToLocal(GetGlobalMousePosition()));
				ulong now = Time.GetTicksMsec();
				// Example: clicks at 5000 ms and 5300 ms on the same cell are 300 ms apart, within
				// 400, so they count as a double click even without the platform flag.
				bool doubled = mouse.DoubleClick || (lastClickAt != 0 && now - lastClickAt <= 400 && lastClickX == cell.X && lastClickY == cell.Y);
				// A double click on your own cell picks up the item lying there.
				if (doubled && cell.X == selfX && cell.Y == selfY && !Downed())
				{
					// Resetting to 0 stops a third click from counting as another double click.
					lastClickAt = 0;
					ActorView? item = ItemOnCell(selfX, selfY);
					if (item != null)
					{
						net.Send(new ItemAction { ItemId = item.Id }, MsgType.Pickup);
						// The click is consumed only when an item was found to pick up.
						GetViewport().SetInputAsHandled();
					}
				}
				else
				{
					lastClickAt = now;
					lastClickX = cell.X;
					lastClickY = cell.Y;
				}
			}
		}
	}

	private bool Downed()
	{
		ActorView? self = Self();
		// Either the local `hp` or the actor's dead flag marks the player as downed; a missing
		// actor falls back to `hp` alone.
		return hp <= 0 || (self != null && self.Dead);
	}

	private void OnResurrect()
	{
		ActorView? self = Self();
		// A resurrect request goes out only while downed; the cover stays up until `revealRespawn`
		// lets the frame loop lift it.
		if (hp > 0 && (self == null || !self.Dead)) return;
		waitingRespawn = true;
		revealRespawn = false;
		hud.CoverRespawn();
		net.Send(new LeaveCave(), MsgType.Resurrect);
	}

	private void HearNearby()
	{
		foreach (ActorView a in actors.Values)
		{
			if (!GodotObject.IsInstanceValid(a)) continue;
			// Actors within 12 cells of the player's cell, measured by `Cheb`, are audible, with
			// 12 itself included.
			a.Hear(Cheb(selfX, selfY, a.CellX, a.CellY) <= 12);
		}
	}

	private void LogOut()
	{
		// `playing` is cleared before disconnecting so no frame step or input sends on the closed
		// connection.
		playing = false;
		talk?.Hide();
		net.Disconnect();
		hud.ShowLogin("");
	}

	private void OnAccount(bool register)
	{
		// The connection is opened on demand, and the auth message goes out only once it exists.
		if (!EnsureOnline()) return;
		net.Send(new Auth { Name = hud.AccountName, Password = hud.Password, Register = register }, MsgType.Auth);
		hud.SetLoginStatus(register ? "Creating account…" : "Signing in…");
	}

	private void OnCreateCharacter()
	{
		if (!net.Connected) { hud.SetLoginStatus("Sign in first."); return; }
		net.Send(new CreateCharacter { Name = hud.NewCharacterName, ClassId = hud.ClassId, Gender = hud.Gender }, MsgType.CreateCharacter);
		hud.SetLoginStatus("Creating character…");
	}

	private void OnEnterCharacter(ulong id)
	{
		if (!net.Connected) return;
		net.Send(new EnterWorld { CharacterId = id }, MsgType.EnterWorld);
		hud.SetLoginStatus("Entering…");
	}

	/// <summary>Connects to the host typed on the login screen ("host" or "host:port", port 7400 by default).</summary>
	private bool EnsureOnline()
	{
		if (net.Connected) return true;
		string text = hud.HostText;
		string host = text;
		int port = 7400;
		int colon = text.LastIndexOf(':');
		// Only the last colon splits, and only past position 0 with a numeric tail: "myhost:7500"
		// gives port 7500, while ":7500" or "myhost:abc" stay whole as the host with port 7400.
		if (colon > 0 && int.TryParse(text.Substring(colon + 1), out int parsed))
		{
			host = text.Substring(0, colon);
			port = parsed;
		}
		try
		{
			net.Connect(host, port);
			GameAudio.Play(10103);
			return true;
		}
		catch (Exception e)
		{
			// A failed connect is reported on the login screen instead of throwing.
			hud.SetLoginStatus(e.Message);
			return false;
		}
	}
}
