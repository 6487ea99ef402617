using Godot;
using System;
using System.Collections.Generic;
using Proto = MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
	public override void _Ready()
	{
		Layer = 10;
		var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore }; root.TextureFilter = CanvasItem.TextureFilterEnum.Nearest; root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); var font = UiSkin.RegularFont(); root.AddThemeFontOverride("font", font); root.AddThemeFontOverride("normal_font", font); root.AddThemeFontSizeOverride("font_size", 13); AddChild(root);
		loginBackdrop = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Stop };
		loginBackdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); root.AddChild(loginBackdrop);
		BuildLogin(root);
		BuildPlay(root);
		play.Visible = false;
		// one small line in the corner for frame rate and draw stats
		debugReadout = new Label { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(8, 6) };
		debugReadout.AddThemeFontSizeOverride("font_size", 14);
		debugReadout.AddThemeColorOverride("font_color", new Color(0.86f, 0.92f, 0.76f));
		debugReadout.AddThemeColorOverride("font_outline_color", Colors.Black);
		debugReadout.AddThemeConstantOverride("outline_size", 1);
		root.AddChild(debugReadout);
		// the screen changes size with the window, so the designed sizes track it both at
		// startup and after
		var gameWindow = GetWindow();
		if (gameWindow != null) gameWindow.SizeChanged += () => DisplaySettings.Fit(gameWindow, gameWindow.Size);
		Callable.From(() => DisplaySettings.Fit(GetWindow(), GetWindow().Size)).CallDeferred();
	}

	// Any press on a window raises that window above the others, the way a click on a
	// window in any desktop system does. A shortcut can still open a window hidden behind
	// another, but bringing it forward has to be one plain act, and it is a press on the
	// window itself.
	public override void _Input(InputEvent @event)
	{
		if (@event is not InputEventMouseButton press || !press.Pressed
			|| press.ButtonIndex != MouseButton.Left && press.ButtonIndex != MouseButton.Right) return;
		BringForward(GetViewport()?.GuiGetHoveredControl());
	}

	// Walks out of whatever the press landed on to the window that holds it, and puts that
	// window at the top of the play screen. Input arrives once per press, so ordering the
	// tree here is all it takes.
	void BringForward(Control hovered)
	{
		if (play == null || hovered == null) return;
		UiWindow window = null;
		bool onStats = false; bool onLib = false;
		for (Node n = hovered; n != null; n = n.GetParent())
		{
			if (n == statsDrawer) onStats = true;
			if (n == libPreview) onLib = true;
			if (n is not UiWindow w) continue;
			window = w; break;
		}
		if (window != null && window.LayoutId != "bar" && window.GetParent() == play)
		{
			// The index of the top child is its count minus one, so this moves the
			// window to the last spot, drawn after everything else.
			play.MoveChild(window, play.GetChildCount() - 1);
			if (window.LayoutId == "character" && statsDrawer != null && statsDrawer.Visible) play.MoveChild(statsDrawer, play.GetChildCount() - 1);
			if (window.LayoutId == "libs" && libPreview != null && libPreview.Visible) play.MoveChild(libPreview, play.GetChildCount() - 1);
		}
		else if (onStats && statsDrawer != null) play.MoveChild(statsDrawer, play.GetChildCount() - 1);
		else if (onLib && libPreview != null)
		{
			// the magnifier belongs to the library window, so bring both forward
			if (windows.TryGetValue("libs", out var libsWindow)) play.MoveChild(libsWindow, play.GetChildCount() - 1);
			play.MoveChild(libPreview, play.GetChildCount() - 1);
		}
		KeepActionBarOnTop();
	}

	// Some windows open from somewhere else and are not raised by the press that built
	// them. Raising one by hand right after keeps it over its own button instead of
	// landing below whatever opened it.
	void RaiseWindow(UiWindow window)
	{
		if (play == null || window == null || window.LayoutId == "bar" || window.GetParent() != play) return;
		play.MoveChild(window, play.GetChildCount() - 1);
		if (window.LayoutId == "character" && statsDrawer != null && statsDrawer.Visible) play.MoveChild(statsDrawer, play.GetChildCount() - 1);
		KeepActionBarOnTop();
	}

	// Bringing another window forward passes the action bar by, so it is pulled to the
	// very top after every raise, with the death screens above it when they are up.
	void KeepActionBarOnTop()
	{
		if (play == null || !windows.TryGetValue("bar", out var bar)) return;
		play.MoveChild(bar, play.GetChildCount() - 1);
		if (deathShade != null && deathShade.Visible) play.MoveChild(deathShade, play.GetChildCount() - 1);
		if (deathCard != null && deathCard.Visible) play.MoveChild(deathCard, play.GetChildCount() - 1);
		if (respawnCurtain != null && respawnCurtain.Visible) play.MoveChild(respawnCurtain, play.GetChildCount() - 1);
	}

	public override void _Process(double delta)
	{
		TickAuraClocks();
		RefreshHomeButton();
		SyncItemCard();
		SyncStatsDrawer(delta);
		SyncLibraryPreview(delta);
		// the two fast things at a glance, frame rate and draw count, a few times a second
		debugWait += delta;
		if (debugReadout == null || debugWait < 0.25) return;
		debugWait = 0;
		double fps = Engine.GetFramesPerSecond();
		double frameMs = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;
		double draws = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
		debugReadout.Text = $"FPS {fps:0}\n{frameMs:0.0} ms\n{draws:0} draws";
	}

	// --- the item that follows the pointer

	public bool BeltHolding => beltHold;
	public string BeltAt(int slot) => slot >= 0 && slot < belt.Length ? belt[slot] : null;

	public void ShowHeld(ulong id, Texture2D tex, string caption)
	{
		beltHold = false; holdingGold = false; goldFrom = "";
		heldItemId = id;
		ShowCursor(tex, caption);
	}

	public void ShowBeltHold(Texture2D tex)
	{
		beltHold = true; holdingGold = false; goldFrom = "";
		heldItemId = 0;
		ShowCursor(tex, "");
	}

	public void ClearHeld()
	{
		beltHold = false; holdingGold = false; goldFrom = "";
		heldItemId = 0;
		if (heldCursor != null) { heldCursor.Visible = false; heldCursor.Texture = null; }
		if (heldCaption != null) heldCaption.Visible = false;
	}

	// a picture when there is one, otherwise the caption in its place
	void ShowCursor(Texture2D tex, string caption)
	{
		if (heldCursor == null || heldCaption == null) return;
		heldCursor.Texture = tex;
		heldCursor.Visible = tex != null;
		heldCaption.Text = caption ?? "";
		heldCaption.Visible = tex == null && heldCaption.Text != "";
	}

	void BuildPlay(Control root)
	{
		play = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		play.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		root.AddChild(play);

		heldCursor = new TextureRect
		{
			MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, ZIndex = 100,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(36, 32),
		};
		heldCursor.Size = new Vector2(36, 32);
		play.AddChild(heldCursor);
		heldCaption = new Label { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, ZIndex = 100 };
		play.AddChild(heldCaption);

		BuildChrome();

		// the held item moves up to the layer itself, so it draws over every window on the
		// play screen
		heldCursor.Reparent(this);
		heldCaption.Reparent(this);
		heldCursor.ZIndex = 110; heldCaption.ZIndex = 110;
	}

	static int Percent(long n, long d) => d <= 0 ? 0 : n >= d ? 100 : (int)(n * 100 / d);

	// --- the three screens

	public void ShowLogin(string status)
	{
		login.Visible = true; if (loginShell != null) loginShell.Visible = true; play.Visible = false; if (loginBackdrop != null) loginBackdrop.Visible = true;
		if (accountPage != null) accountPage.Visible = true;
		if (rosterPage != null) rosterPage.Visible = false;
		loginStatus.Text = status ?? "";
	}

	// While connecting or patching there is one thing to do, so the button says what it is
	// doing and cannot be pressed twice.
	public void SetLoginBusy(bool busy, string status)
	{
		if (signInButton != null) { signInButton.Disabled = busy; if (!busy) signInButton.Text = "Sign in"; }
		if (registerButton != null && registerButton.Disabled != busy) registerButton.Disabled = busy;
		if (patchBox != null && !busy) patchBox.Visible = false;
		if (loginStatus != null && status != null && loginStatus.Text != status) loginStatus.Text = status;
	}

	// The patcher's progress, shown where the sign-in button and the wait note are. The
	// overall bar always shows; the per-file bar only while a file is downloading.
	public void ShowPatch(Patcher.View view)
	{
		if (signInButton != null) { signInButton.Disabled = true; signInButton.Text = "Updating…"; }
		if (registerButton != null) registerButton.Disabled = true;
		if (loginStatus != null && loginStatus.Text.Length > 0) loginStatus.Text = "";
		if (patchBox == null) return;
		patchBox.Visible = true;
		bool big = view.FileSize > 0;
		patchFileLabel.Visible = big; patchFile.Visible = big;
		if (big)
		{
			patchFileLabel.Text = view.FileName + "  " + Percent(view.FileBytes, view.FileSize) + "%";
			patchFile.Value = Percent(view.FileBytes, view.FileSize);
		}
		int step = view.Steps <= 0 ? 0 : Mathf.Clamp(view.Step, 0, view.Steps);
		int steps = Mathf.Max(view.Steps, 0);
		patchAllLabel.Text = steps == 0 ? "Waiting for the file list"
			: (big ? step + " of " + steps + " files" : "Checked " + step + " of " + steps)
			+ "  " + Percent(step, steps) + "%";
		patchAll.Value = steps == 0 ? 0 : Percent(step, steps);
	}

	// The patch notes beside the sign-in form: a gold title over each note.
	public void SetNews(IReadOnlyList<(string title, string body)> items)
	{
		if (newsItems == null) return;
		foreach (Node c in newsItems.GetChildren()) { newsItems.RemoveChild(c); c.QueueFree(); }
		if (items == null || items.Count == 0) { newsItems.AddChild(NewsNote("No notes yet.")); return; }
		foreach ((string title, string body) in items)
		{
			if (!string.IsNullOrWhiteSpace(title))
			{
				var heading = new Label { Text = title };
				heading.AddThemeFontSizeOverride("font_size", 12);
				heading.AddThemeColorOverride("font_color", UiSkin.Gold);
				newsItems.AddChild(heading);
			}
			newsItems.AddChild(NewsNote(body));
		}
	}

	public void ShowRoster(string account, string role, IReadOnlyList<Proto.CharacterChoice> characters)
	{
		login.Visible = true; if (loginShell != null) loginShell.Visible = true; play.Visible = false; if (loginBackdrop != null) loginBackdrop.Visible = true;
		accountPage.Visible = false;
		rosterPage.Visible = true;
		// name plate, with the role after the account when there is one
		string title = string.IsNullOrEmpty(role) ? account : account + " (" + role + ")";
		rosterTitle.Text = title;
		SetAdmin(role == "admin" || role == "gamemaster");
		foreach (Node n in rosterList.GetChildren()) n.QueueFree();
		if (characters == null || characters.Count == 0)
			rosterList.AddChild(FieldLabel("No characters yet. Create one below."));
		else foreach (var ch in characters) rosterList.AddChild(CharacterCard(ch));
		rosterStatus.Text = "";
	}

	// The staff shortcuts, the library and item windows and the cross-class spell pick are
	// gamemaster tools; everyone else has them hidden.
	public void SetAdmin(bool admin)
	{
		adminAccount = admin;
		if (libraryButton != null) libraryButton.Visible = admin;
		if (itemButton != null) itemButton.Visible = admin;
		if (warpButton != null) warpButton.Visible = admin;
		if (staffButton != null) staffButton.Visible = admin;
		if (spellClassPick != null) spellClassPick.Visible = admin;
		if (!admin && windows.TryGetValue("libs", out var libsWindow)) libsWindow.Visible = false;
		if (!admin && windows.TryGetValue("items", out var itemsWindow)) itemsWindow.Visible = false;
		if (!admin && windows.TryGetValue("staff", out var staffWindow)) staffWindow.Visible = false;
	}

	public void ShowPlay()
	{
		login.Visible = false; if (loginShell != null) loginShell.Visible = false; play.Visible = true; if (loginBackdrop != null) loginBackdrop.Visible = false;
		var focus = GetViewport()?.GuiGetFocusOwner(); if (focus != null) focus.ReleaseFocus();
		if (voicedNote != "welcome") { voicedNote = "welcome"; Log("Drag a window by its title. Lock keeps it still. Place spells on the bar, and potions or scrolls on the belt."); }
	}

	public void SetLoginStatus(string text)
	{
		text ??= "";
		if (rosterPage != null && rosterPage.Visible && rosterStatus != null) rosterStatus.Text = text;
		else if (loginStatus != null) loginStatus.Text = text;
	}
	public void SetVitals(string text)
	{
		if (nameLabel == null) return;
		string s = text ?? "";
		int cut = s.IndexOf('\n');
		nameLabel.Text = cut < 0 ? s : s[..cut];   // the first line only
	}

	public void SetGold(int amount)
	{
		string t = amount.ToString("N0");
		if (goldLabel != null) goldLabel.Text = t;
		if (storageBagGold != null) storageBagGold.Text = t;
		if (barGold != null) barGold.Text = t;   // the action bar's mirror
	}

	// the running effects under the stats
	public void SetBuffs(string text)
	{
		if (buffLabel == null) return;
		buffLabel.Text = string.IsNullOrWhiteSpace(text) ? "" : text.Replace(",", "  ");
	}

	// the curtain hides the death card and is kept on top of everything else while it is up
	public void CoverRespawn()
	{
		if (respawnCurtain != null) respawnCurtain.Visible = true;
		if (deathCard != null) deathCard.Visible = false;
		KeepActionBarOnTop();
	}
	public void LiftRespawn() { if (respawnCurtain != null) respawnCurtain.Visible = false; }

	// on death the shade and the card are moved to the top of the play screen
	public void SetDead(bool dead)
	{
		if (deathShade != null) deathShade.Visible = dead;
		if (deathCard != null) deathCard.Visible = dead;
		if (resurrect != null) resurrect.Visible = dead;
		if (!dead || play == null) return;
		if (deathShade != null) play.MoveChild(deathShade, play.GetChildCount() - 1);
		if (deathCard != null) play.MoveChild(deathCard, play.GetChildCount() - 1);
	}

	public void SetEquip(bool dress, string weaponId, int weaponImage, int armourImage, bool female, bool assassin)
	{
		stateDoll?.SetFigure(female, assassin);
		stateDoll?.ShowGear(dress, weaponId, weaponImage, armourImage);
		// a default frame until the panel has given the doll its own size
		stateDoll?.FitInto(dollSize.X < 8 ? new Vector2(264, 340) : dollSize);
	}
	public void SetFigure(bool female, bool assassin) { stateDoll?.SetFigure(female, assassin); }

	// the glow around the character's feet while a buff is up
	public void SetGlow(string element) { shownGlow = element ?? ""; stateDoll?.SetGlow(shownGlow); }

	void ShowCharacterPage(string page)
	{
		if (equipPage != null) equipPage.Visible = page == "equip";
		if (statusPage != null) statusPage.Visible = page == "status";
		if (statePage != null) statePage.Visible = page == "state";
		if (skillPage != null) skillPage.Visible = page == "skill";
	}

	// the book's page from the server and the slot highlighted in it
	public void SetSpells(IReadOnlyList<SpellRow> page, int selected, int pageIndex, int pageCount) { SetSpellBook(page); SelectSlot(selected); }

	// one class's whole book, in slot order, behind the skill picker
	public void SetSkillChoices(IReadOnlyList<SpellRow> spells, int selectedId)
	{
		if (skillPick == null || spells == null) return;
		skillPick.Clear();
		int pick = 0;
		for (int i = 0; i < spells.Count; i++)
		{
			skillPick.AddItem(spells[i].Name ?? "", spells[i].Id);
			if (spells[i].Id == selectedId) pick = i;
		}
		if (spells.Count > 0) skillPick.Select(pick);
	}

	// the open page's words and the gem sockets under them. The sockets are gems out of
	// the bag with their own picture; pressing one reports that gem's id.
	public void SetSkillDetail(string text, IReadOnlyList<Proto.Item> items, GameData data)
	{
		if (skillInfo == null || gems == null) return;
		skillInfo.Text = text ?? "";
		foreach (Node c in gems.GetChildren()) c.QueueFree();
		foreach (var item in items)
		{
			if (item.Kind != "gem") continue;
			ulong id = item.Id;
			string tier = item.Tier == 1 ? "I" : item.Tier == 2 ? "II" : "III";
			var b = new Button { Text = "Socket " + data.ShapeName(item.Shape) + " " + tier };
			var icon = ItemArt.Gem(item.Shape, item.Tier, false);
			if (icon != null) { b.Icon = icon.Texture; UiSkin.FitIcon(b, 22); }
			b.Pressed += () => GemPressed?.Invoke(id);
			gems.AddChild(b);
		}
	}

	public void SetCooldown(int spellId, ulong untilMsec)   // server msec
	{
		if (spellId > 0) cooldowns[spellId] = (Godot.Time.GetTicksMsec(), untilMsec);
	}

	// Shrinks each action button's dark panel as its spell comes ready and counts down the
	// seconds left, then keeps the held item under the pointer.
	public void Tick(ulong now)
	{
		foreach (var a in actions)
		{
			if (a?.Button == null || a.SpellId <= 0) continue;
			bool cooling = cooldowns.TryGetValue(a.SpellId, out var c) && c.end > now;
			var shade = a.Button.GetNodeOrNull<ColorRect>("Cool");
			var clock = a.Button.GetNodeOrNull<Label>("Timer");
			if (!cooling)
			{
				if (shade != null) shade.Visible = false;
				if (clock != null) clock.Visible = false;
				continue;
			}
			float total = Mathf.Max(1f, c.end - c.start);
			float remain = Mathf.Clamp((c.end - now) / total, 0f, 1f);
			if (shade != null)
			{
				shade.Visible = true;
				shade.OffsetLeft = 0; shade.OffsetRight = 0; shade.OffsetBottom = 0;
				shade.OffsetTop = -a.Button.Size.Y * remain;
			}
			if (clock != null)
			{
				clock.Visible = true;
				clock.Text = ((c.end - now) / 1000f).ToString("0.0");
			}
		}
		FadeBanner(now);
		// the held item follows the pointer, centred on it
		if (heldCursor != null && (heldCursor.Visible || heldCaption.Visible))
		{
			Vector2 size = heldCursor.Size; if (size.X < 2) size = new Vector2(36, 32);
			Vector2 at = GetViewport().GetMousePosition() - size * 0.5f;
			heldCursor.GlobalPosition = at;
			heldCaption.GlobalPosition = at;
		}
	}

	void SubmitLogin() { if (signInButton != null && signInButton.Disabled) return; SaveLoginMemory(); ConnectPressed?.Invoke(); }

	// Reads what the last sign-in on this machine left on the disk. The server name is
	// picked by whether the editor is running, so a copy left by the other build cannot
	// point this one anywhere else.
	void LoadLoginMemory()
	{
		if (accountEdit == null || passwordEdit == null || rememberLogin == null) return;
		var cfg = new ConfigFile();
		if (cfg.LoadEncryptedPass("user://login.cfg", OS.GetUniqueId()) != Error.Ok) return;
		bool remember = cfg.GetValue("login", "remember", false).AsBool();
		rememberLogin.ButtonPressed = remember;
		if (hostEdit != null) hostEdit.Text = OS.HasFeature("editor") ? "127.0.0.1:7400" : "play.example:7400";
		if (!remember) return;
		accountEdit.Text = cfg.GetValue("login", "account", "").AsString();
		passwordEdit.Text = cfg.GetValue("login", "password", "").AsString();
		// A server remembered on an ordinary machine wins over the address built in, so
		// the place it is kept can change without shipping a new build. The editor keeps
		// the one it always used: that is where a remembered address can only be a leftover.
		string remembered = cfg.GetValue("login", "host", "").AsString();
		if (hostEdit != null && !OS.HasFeature("editor")
			&& !string.IsNullOrWhiteSpace(remembered) && remembered != "127.0.0.1:7400"
			&& remembered != "203.0.113.10:7400") hostEdit.Text = remembered;
	}

	// Writes or clears the memory to match what is on screen. Nothing is kept under an
	// account other than the one in the boxes, so switching accounts cannot drag the
	// previous account's password along with it. The file is encrypted with this machine's
	// id, so the password is never on disk in clear text.
	void SaveLoginMemory()
	{
		if (rememberLogin == null) return;
		var cfg = new ConfigFile();
		cfg.LoadEncryptedPass("user://login.cfg", OS.GetUniqueId());
		bool remember = rememberLogin.ButtonPressed;
		cfg.SetValue("login", "remember", remember);
		if (remember)
		{
			cfg.SetValue("login", "account", accountEdit?.Text.Trim() ?? "");
			cfg.SetValue("login", "password", passwordEdit?.Text ?? "");
			if (!OS.HasFeature("editor")) cfg.SetValue("login", "host", hostEdit?.Text.Trim() ?? "");
		}
		else
		{
			cfg.SetValue("login", "account", "");
			cfg.SetValue("login", "password", "");
		}
		cfg.SaveEncryptedPass("user://login.cfg", OS.GetUniqueId());
	}

	Control BuildNews()
	{
		var card = new PlatePanel(12) { CustomMinimumSize = new Vector2(340, 0) };
		var m = LoginPad(); var box = new VBoxContainer(); box.AddThemeConstantOverride("separation", 10); m.AddChild(box); card.AddChild(m);
		var t = new Label { Text = "Patch notes" }; t.AddThemeFontSizeOverride("font_size", 13); t.AddThemeColorOverride("font_color", UiSkin.Gold); box.AddChild(t);
		// The list scrolls within a fixed window so long notes never push the sign-in form off
		// the bottom of the screen.
		var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 390), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		box.AddChild(scroll);
		newsItems = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; newsItems.AddThemeConstantOverride("separation", 10);
		scroll.AddChild(newsItems);
		newsItems.AddChild(NewsNote("Loading notes…"));
		return card;
	}
}
