/*
 * Builds the in-game HUD chrome: the menu strip, the action bar (orbs, meters, belt and three
 * banks of nine action slots), the death overlay and the hover item card, then calls the other
 * Build methods to make their windows. Every window made through Window is added to play and
 * stored in the windows dictionary by id, and CloseWindows and PlaceFreshWindows later walk or
 * look up that dictionary. Layout that needs real sizes, such as fitting the menu and first
 * placement of windows, is deferred with CallDeferred. SyncItemCard finds the hovered item button
 * and rebuilds the card only when its key changes, but repositions it on every call. Popups move
 * between play and the Hud layer itself, depending on whether the hovered button sits inside the
 * storage window.
 */
using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;
using Win = MirNext.UiWindow;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    private void BuildChrome()
    {
        // The tip theme and font size are set on play itself, so controls added under it below can
        // pick them up through theme inheritance.
        UiSkin.ApplyTipTheme(play);
        play.AddThemeFontSizeOverride("font_size", 13);
        // Binding i gets F1 plus (i mod 9) and modifier i / 9, so i=0 is F1 with Mod 0, i=10 is F2
        // with Mod 1 and i=26 is F9 with Mod 2; this relies on F1 to F9 being consecutive in
        // Godot's Key enum and matches the bank * 9 + s slot index used when the rows are built.
        for (int i = 0; i < actions.Length; i++)
            actions[i] = new ActionBind { Key = Key.F1 + (i % 9), Mod = i / 9 };
        // Passing false for canClose makes the menu a fixed window, so CloseWindows skips it.
        var menu = Window("menu", "Menu", new Vector2(80, 48), false);
        menu.SetPlatePad(10);
        var menuRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        menuRow.AddThemeConstantOverride("separation", 6);
        menu.Body.AddChild(menuRow);
        menuRow.AddChild(MenuButton("Character", "character"));
        menuRow.AddChild(MenuButton("Inventory", "inventory"));
        menuRow.AddChild(MenuButton("Spells", "spells"));
        menuRow.AddChild(MenuButton("Group", "group"));
        menuRow.AddChild(MenuButton("Guild", "guild"));
        menuRow.AddChild(MenuButton("Friends", "friends"));
        menuRow.AddChild(MenuButton("Quests", "quests"));
        menuRow.AddChild(MenuButton("Options", "options"));

        // Deferred so the fit runs after this method returns, once all eight buttons are in the
        // row.
        Callable.From(menu.FitEvenIfHidden).CallDeferred();

        UiLook.Load();
        // Subscribing here makes later look changes reapply see-through; the first apply waits
        // until every window below has been built.
        UiLook.Changed += ApplySeeThrough;

        int slotsWidth = ActionSlotsWidth;
        int barWidth = ActionBaseWidth;
        // The window is the base width plus 16 wide and 280 high; PlaceFreshWindows uses the same
        // two numbers to centre it and to lift it 280 px above the bottom.
        var bar = Window("bar", "Action bar", new Vector2(barWidth + 16, 280), false);
        bar.HideFrame();

        var overlay = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        bar.Body.AddChild(overlay);
        // This empty expanding spacer takes all spare height above the run, which pushes the run
        // to the bottom of the bar; Ignore lets clicks fall through the empty area.
        overlay.AddChild(new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var run = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(barWidth, 0),
        };
        run.AddThemeConstantOverride("separation", 8);
        overlay.AddChild(run);

        // The centre container keeps the 464-wide slot column centred inside the wider base.
        var middle = new CenterContainer { CustomMinimumSize = new Vector2(barWidth, 0) };
        var middleStack = new global::Godot.VBoxContainer
        {
            CustomMinimumSize = new global::Godot.Vector2(slotsWidth, 0f),
        };
        middleStack.AddThemeConstantOverride("separation", 4);
        middle.AddChild(middleStack);
        run.AddChild(middle);
        middleStack.AddChild(BuildAuraStrip());
        BuildPetBar(middleStack, slotsWidth);
        var beltRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        beltRow.AddThemeConstantOverride("separation", 4);

        // The row is wrapped in the tray before its buttons exist; the buttons added on the next
        // line still land in the same row object.
        middleStack.AddChild(ShelfTray(beltRow));
        for (int i = 0; i < belt.Length; i++) beltRow.AddChild(BeltButton(i));

        // The well hosts the meter, medal, skill rows, case host, both wings and both orbs; Stop
        // makes it take mouse input, and it is later handed to bar.DragFrom.
        actionWell = new ActionWell { ClipContents = false, MouseFilter = Control.MouseFilterEnum.Stop };
        run.AddChild(actionWell);
        expMeter = new ExpMeter { MouseFilter = Control.MouseFilterEnum.Stop };
        actionWell.AddChild(expMeter);
        levelMedal = new LevelMedal();
        // The medal's own label is kept as levelLabel, so level text is updated through the medal.
        levelLabel = levelMedal.Label;
        actionWell.AddChild(levelMedal);
        skillBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The same ActionGap spaces the bank rows here and the slots inside each row below.
        skillBox.AddThemeConstantOverride("separation", ActionGap);
        actionWell.AddChild(skillBox);

        caseSlotHost = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        actionWell.AddChild(caseSlotHost);

        actionLeft = Wing();
        var leftCol = WingColumn();
        leftCol.AddThemeConstantOverride("separation", 2);
        attackMode = new Button
        {
            Text = "Peaceful",
            TooltipText = "Attack mode",
            Alignment = HorizontalAlignment.Left,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(0, 26),
        };
        attackMode.Icon = UiIcons.AttackMark();
        UiSkin.FitIcon(attackMode, 14);
        attackMode.AddThemeConstantOverride("h_separation", 5);
        attackMode.AddThemeFontSizeOverride("font_size", 11);
        attackMode.AddThemeColorOverride("font_color", new Color(0.55f, 0.78f, 0.48f));
        attackMode.AddThemeColorOverride("font_hover_color", new Color(0.78f, 0.92f, 0.70f));
        attackMode.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        attackMode.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        attackMode.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        attackMode.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        attackMode.Pressed += ShowAttackModes;
        leftCol.AddChild(attackMode);
        wantedCaption =
            SideCaption("Friendly", new Color(0.78f, 0.7f, 0.42f));
        leftCol.AddChild(wantedCaption);
        actionLeft.AddChild(leftCol);
        actionWell.AddChild(actionLeft);
        actionRight = Wing();
        var rightCol = WingColumn();
        rightCol.AddThemeConstantOverride("separation", 3);
        var bagChip = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        bagChip.AddThemeConstantOverride("separation", 5);
        bagChip.AddChild(IconBox(UiIcons.Bag(), 16));
        // Shows 64 until the bag count is next updated.
        bagFreeLabel = new Label
        {
            Text = "64",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        bagFreeLabel.AddThemeFontSizeOverride("font_size", 13);
        bagFreeLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        bagChip.AddChild(bagFreeLabel);
        // A second ExpMeter with Segments turned off is reused as the carry-weight fill.
        weightMeter = new ExpMeter
        {
            Segments = false,
            CustomMinimumSize = new Vector2(48, 10),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Ink = new Color(0.42f, 0.72f, 0.32f),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        bagChip.AddChild(weightMeter);
        rightCol.AddChild(bagChip);
        var goldChip = new HBoxContainer();
        goldChip.AddThemeConstantOverride("separation", 4);
        goldChip.AddChild(IconBox(UiIcons.Gold(), 18));
        barGold = new Label { Text = "0", VerticalAlignment = VerticalAlignment.Center };
        barGold.AddThemeFontSizeOverride("font_size", 12);
        barGold.AddThemeColorOverride("font_color", UiSkin.Gold);
        goldChip.AddChild(barGold);
        rightCol.AddChild(goldChip);
        actionRight.AddChild(rightCol);
        actionWell.AddChild(actionRight);

        // Both orbs are ActionOrb square, and that width is counted once on each side in
        // ActionBaseWidth.
        healthOrb = new PoolOrb { CustomMinimumSize = new Vector2(ActionOrb, ActionOrb), Fill = UiSkin.Health };
        manaOrb = new PoolOrb { CustomMinimumSize = new Vector2(ActionOrb, ActionOrb), Fill = UiSkin.Mana };
        actionWell.AddChild(healthOrb);
        actionWell.AddChild(manaOrb);
        healthOrb.SetRing(HudArt.HealthRing());
        manaOrb.SetRing(HudArt.ManaRing());
        bar.DragFrom(actionWell);

        // Three banks of nine slots, with only bank 0 visible at first; slot index is bank * 9 +
        // s, so bank 2 slot 4 is 22, whose binding above is F5 with Mod 2.
        barRows = new HBoxContainer[3];
        for (int bank = 0; bank < 3; bank++)
        {
            var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, Visible = bank == 0 };
            row.AddThemeConstantOverride("separation", ActionGap);
            row.CustomMinimumSize = new Vector2(slotsWidth, 0);
            skillBox.AddChild(row);
            for (int s = 0; s < 9; s++) row.AddChild(ActionSlot(bank * 9 + s));
            barRows[bank] = row;
        }
        // Runs after all three rows exist, since it positions the skill rows.
        PlaceSkillRows();

        BuildUnitFrames();
        BuildGroup();
        BuildFriends();
        BuildGuild();
        BuildChat();
        BuildCharacter();
        BuildInventory();
        BuildStorage();
        BuildSpells();
        BuildOptions();
        BuildStaff();
        BuildLibraryBrowser();
        BuildItemMaker();
        BuildRankings();
        BuildQuests();
        BuildRadar();
        // Applied only after every Build call, so the look reaches every window just made.
        ApplySeeThrough();
        KeepActionBarOnTop();
        // The shade, curtain and death card are added to play after all windows, so as later
        // siblings they draw above them; Stop blocks clicks to whatever is underneath while they
        // are shown.
        deathShade = new ColorRect { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop, Color = new Color(0.02f, 0.015f, 0.012f, 0.62f) };
        deathShade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        play.AddChild(deathShade);
        respawnCurtain = new ColorRect { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop, Color = Colors.Black };
        respawnCurtain.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        play.AddChild(respawnCurtain);
        deathCard = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        deathCard.AddThemeStyleboxOverride("panel", UiSkin.Panel());
        deathCard.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Offsets of ±140 by ±58 around the centre anchor give a 280 by 116 card centred on
        // screen.
        deathCard.OffsetLeft = -140; deathCard.OffsetTop = -58; deathCard.OffsetRight = 140; deathCard.OffsetBottom = 58;
        var deathRow = new VBoxContainer();
        deathRow.AddThemeConstantOverride("separation", 10);
        var title = new Label { Text = "You have died", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontOverride("font", UiSkin.RegularFont());
        title.AddThemeFontSizeOverride("font_size", 18);
        title.AddThemeColorOverride("font_color", UiSkin.Gold);
        deathRow.AddChild(title);
        resurrect = new Button { Text = "Resurrect", CustomMinimumSize = new Vector2(220, 36) };
        resurrect.AddThemeFontOverride("font", UiSkin.RegularFont());
        resurrect.AddThemeFontSizeOverride("font_size", 14);
        resurrect.AddThemeColorOverride("font_color", UiSkin.Ink);
        resurrect.AddThemeColorOverride("font_hover_color", UiSkin.Gold);
        resurrect.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        resurrect.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        resurrect.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        resurrect.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        // The lambda reads ResurrectPressed at press time, so handlers attached after this point
        // still run, and nothing happens if none are attached.
        resurrect.Pressed += () => ResurrectPressed?.Invoke();
        deathRow.AddChild(resurrect);
        deathCard.AddChild(deathRow);
        play.AddChild(deathCard);
        // The card starts hidden under play at z 90; SeatPopup may move it later.
        itemCard = new ItemCard { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 90 };
        play.AddChild(itemCard);
        // First placement is deferred so play has a size by the time it runs.
        Callable.From(PlaceFreshWindows).CallDeferred();
    }

    /// <summary>
    /// Hides every visible closable window except chat, plus the item card, compare row, stats
    /// drawer, library preview and editor; returns true if it hid anything and false if nothing was
    /// open.
    /// </summary>
    public bool CloseWindows()
    {
        bool any = false;
        foreach (var window in windows.Values)
        {
            if (window == null || !window.Closable || !window.Visible) continue;
            // Chat stays open even when it is marked closable.
            if (window.LayoutId == "chat") continue;
            window.Visible = false;
            any = true;
        }

        if (itemCard != null && itemCard.Visible)
        {
            itemCard.Visible = false;
            // Clearing the key makes the next hover rebuild the card instead of reusing stale
            // text.
            itemCardKey = "";
            any = true;
        }

        if (compareRow != null && compareRow.Visible)
        {
            HideCompare();
            any = true;
        }

        // Closes when either the flag or the drawer says open, and resets both so they agree.
        if (statsOpen || (statsDrawer != null && statsDrawer.Visible))
        {
            statsOpen = false;
            if (statsDrawer != null) statsDrawer.Visible = false;
            any = true;
        }

        if (libPreviewOpen || (libPreview != null && libPreview.Visible))
        {
            libPreviewOpen = false;
            if (libPreview != null) libPreview.Visible = false;
            any = true;
        }

        if (editor != null && editor.Visible)
        {
            CloseEditor();
            any = true;
        }

        return any;
    }

    private void SyncItemCard()
    {
        // With no card, no play layer or play hidden, the card is left exactly as it is.
        if (itemCard == null || play == null || !play.Visible) return;
        Button hit = null;
        Control node = GetViewport()?.GuiGetHoveredControl();
        // Walks up from the hovered control, so hovering an icon or label inside an item button
        // still finds the button; an empty itemTip does not count.
        for (Node c = node; c != null; c = c.GetParent())
        {
            if (c is Button b && b.HasMeta("itemTip") && b.GetMeta("itemTip").AsString().Length > 0)
            {
                hit = b;
                break;
            }
        }
        // Nothing item-like is hovered, so the card and compare row are hidden and the card goes
        // back under play.
        if (hit == null)
        {
            itemCard.Visible = false;
            itemCardKey = "";
            HideCompare();
            SeatPopup(itemCard, false);
            return;
        }

        SeatPopup(itemCard, InStorage(hit));
        string meta = hit.GetMeta("itemTip").AsString();
        bool shift = Input.IsKeyPressed(Key.Shift);
        string sale = "";
        // Sale text is looked up only while a shop is open, the tip parses as an id and SaleOf is
        // set; a null result becomes empty.
        if (ShopOpen && ulong.TryParse(meta, out ulong cardId) && SaleOf != null)
            sale = SaleOf(cardId) ?? "";
        // For tip "123" with shift held and sale "50" the key is "123|shift|50", so pressing or
        // releasing shift rebuilds the card and toggles the compare row.
        string key = meta + (shift ? "|shift" : "") + "|" + sale;
        if (key != itemCardKey)
        {
            itemCardKey = key;
            ItemFact fact = null;
            Texture2D icon = null;
            Item item = null;
            // A "slot:" tip describes an empty slot using the text after the five-character
            // prefix.
            if (meta.StartsWith("slot:"))
                fact = ItemText.EmptySlot(meta.Substring(5));
            else if (ulong.TryParse(meta, out ulong id))
            {
                // Worn and bag items are searched before storage, and the first id match wins.
                foreach (var it in shownItems) { if (it.Id == id) { item = it; break; } }
                if (item == null) foreach (var it in storageShown) { if (it.Id == id) { item = it; break; } }
                if (item != null)
                {
                    fact = ItemText.Describe(item, shownData, LocalWearer());
                    fact.Sale = sale;
                    icon = UiSkin.Soften(ItemTexture(item));
                }
            }
            // The key was already stored, so the same unknown tip is not looked up again until the
            // key changes; returning here also skips placement.
            if (fact == null) { itemCard.Visible = false; HideCompare(); return; }
            itemCard.Present(fact, icon);
            if (shift) ShowCompare(item);
            else HideCompare();
        }
        // Placement runs on every call, even when the key is unchanged, so the card follows the
        // mouse.
        Vector2 view = GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        itemCard.Place(GetViewport().GetMousePosition(), view);
        // The compare row is seated the same way as the card, so both sit above or below storage
        // together.
        if (compareRow != null && compareRow.Visible) SeatPopup(compareRow, InStorage(hit));
        PlaceCompare(view);
    }
    /// <summary>
    /// True when any ancestor is the window with layout id "storage".
    /// </summary>
    private static bool InStorage(Node source)
    {
        for (var n = source; n != null; n = n.GetParent())
            if (n is UiWindow w && w.LayoutId == "storage") return true;
        return false;
    }
    /// <summary>
    /// Over storage, the popup moves to the Hud layer at z 50; otherwise it goes back under play at
    /// z 90; it is reparented only when its parent differs.
    /// </summary>
    private void SeatPopup(Control node, bool aboveStorage)
    {
        if (node == null) return;
        Node seat = aboveStorage ? (Node)this : play;
        if (seat != null && node.GetParent() != seat) node.Reparent(seat);
        node.ZIndex = aboveStorage ? 50 : 90;
    }

    private void ShowCompare(Item item)
    {
        // Equipped items of the same kind.
        var worn = new List<Item>();
        // Only an unequipped item with a kind gets comparisons, taken from worn items in
        // shownItems that share its kind; storage items are never compared against.
        if (item != null && string.IsNullOrEmpty(item.Equipped) && !string.IsNullOrEmpty(item.Kind))
        {
            foreach (var e in shownItems)
            {
                if (e == null || e.Id == item.Id || string.IsNullOrEmpty(e.Equipped)) continue;
                if (e.Kind != item.Kind) continue;
                worn.Add(e);
            }
            // Ordinal sort on the equipped slot name keeps the order of the compare cards stable
            // between hovers.
            worn.Sort((a, b) => string.Compare(a.Equipped, b.Equipped, StringComparison.Ordinal));
        }

        if (worn.Count == 0) { HideCompare(); return; }
        // The row is made on first use at z 91, one above the item card.
        if (compareRow == null)
        {
            compareRow = new HBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
                ZIndex = 91,
            };
            compareRow.AddThemeConstantOverride("separation", 8);
            play.AddChild(compareRow);
        }
        // The card pool only grows; cards beyond the current count are hidden, not removed.
        while (compareCards.Count < worn.Count)
        {
            var card = new ItemCard { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 91 };
            compareCards.Add(card);
            compareRow.AddChild(card);
        }
        for (int i = 0; i < compareCards.Count; i++)
        {
            bool use = i < worn.Count;
            compareCards[i].Visible = use;
            if (!use) continue;
            var wornFact = ItemText.Describe(worn[i], shownData, LocalWearer());
            wornFact.Banner = "Compare to equipped";
            compareCards[i].Present(wornFact, UiSkin.Soften(ItemTexture(worn[i])));
        }
        compareRow.Visible = true;
    }

    private void HideCompare()
    {
        if (compareRow != null) compareRow.Visible = false;
    }

    /// <summary>
    /// Sets the row right of the card with an 8 px gap, flips it to the left if it would pass the
    /// right margin, then clamps left and bottom; for a 1280-wide view, a card at x 900 and 300
    /// wide with a 320-wide row gives 1208, which overflows 1272, so it flips to 900 - 320 - 8 =
    /// 572.
    /// </summary>
    private void PlaceCompare(Vector2 view)
    {
        if (compareRow == null || !compareRow.Visible || itemCard == null || !itemCard.Visible) return;
        // Resets and remeasures so the row shrinks when fewer cards are shown; a measure of 8 or
        // less on either axis is not applied.
        compareRow.ResetSize();
        var want = compareRow.GetCombinedMinimumSize();
        if (want.X > 8 && want.Y > 8) compareRow.Size = want;
        var at = new Vector2(itemCard.Position.X + itemCard.Size.X + 8, itemCard.Position.Y);
        if (at.X + compareRow.Size.X > view.X - 8)
            at.X = itemCard.Position.X - compareRow.Size.X - 8;
        if (at.X < 8) at.X = 8;
        if (at.Y + compareRow.Size.Y > view.Y - 8) at.Y = Mathf.Max(8, view.Y - compareRow.Size.Y - 8);
        compareRow.Position = at;
    }

    private void PlaceFreshWindows()
    {
        // If play has not been laid out yet (under 100 wide), the viewport size is used instead.
        Vector2 view = play.Size;
        if (view.X < 100) view = GetViewport().GetVisibleRect().Size;
        // The bar is centred across its full width (base plus 16), with its top 280 px
        // above the bottom, the same height given to the bar window.
        windows["bar"].Place(new Vector2((view.X - (ActionBaseWidth + 16)) * 0.5f, view.Y - 280));
        // The menu is fitted again here, and if it still reports under 40 wide its minimum width
        // is used to pin it 12 px from the top right.
        if (windows.TryGetValue("menu", out var menu))
        {
            menu.FitEvenIfHidden();
            float w = menu.Size.X;
            if (w < 40) w = menu.GetCombinedMinimumSize().X;
            menu.Place(new Vector2(view.X - w - 12, 12));
        }

        // Ids read through TryGetValue are optional, while ids read through the indexer (bar,
        // chat, character, inventory, spells, options, libs) must already have been registered by
        // the Build calls.
        if (windows.TryGetValue("party", out var party)) party.Place(new Vector2(12, 8));
        if (windows.TryGetValue("groupframes", out var groupPane)) groupPane.Place(new Vector2(12, 96));
        if (windows.TryGetValue("group", out var group)) group.Place(new Vector2(250, 72));
        if (windows.TryGetValue("guild", out var guild)) guild.Place(new Vector2(view.X * 0.5f - 430, 64));
        if (windows.TryGetValue("friends", out var friends)) friends.Place(new Vector2(view.X * 0.5f - 180, 120));
        if (windows.TryGetValue("quests", out var quests)) quests.Place(new Vector2(view.X * 0.5f - 190, 96));
        PlaceQuestTrack();
        if (windows.TryGetValue("rank", out var rank)) rank.Place(new Vector2(view.X - 820, 48));
        if (windows.TryGetValue("target", out var target)) target.Place(new Vector2(view.X * 0.5f - 110, 8));
        windows["chat"].Place(new Vector2(16, view.Y - 280));
        windows["character"].Place(new Vector2(80, 72));
        windows["inventory"].Place(new Vector2(view.X - 420, 72));
        if (windows.TryGetValue("storage", out var storage)) storage.Place(new Vector2(452, 72));
        windows["spells"].Place(new Vector2(view.X * 0.5f - 160, 64));
        windows["options"].Place(new Vector2(view.X * 0.5f - 160, 120));
        windows["libs"].Place(new Vector2(40, 48));
        // The map is only centred, through CenterOnce, not given a fixed spot.
        if (windows.TryGetValue("map", out var map)) map.CenterOnce();
    }

    // A modal window opens centred on the screen each time it is shown.
    private Win Window(string id, string title, Vector2 size, bool canClose = true,
        bool resizable = false, bool modal = false, bool collapsible = false)
    {
        // Each window starts at the current panel opacity and is registered by id; reusing an id
        // replaces the dictionary entry, while the earlier window stays under play.
        var w = new Win(id, title, size, canClose);
        w.PlateAlpha = UiLook.PanelOpacity;
        if (resizable) w.AllowResize();
        if (collapsible) w.AllowCollapse();
        if (modal) w.VisibilityChanged += () => { if (w.Visible) w.CenterOnScreen(); };
        play.AddChild(w);
        windows[id] = w;
        w.SetMark(UiIcons.ForWindow(id));
        return w;
    }

    private int ActionSlotsWidth => 464;

    /// <summary>
    /// 464 plus 16 gives a 480-wide centre column.
    /// </summary>
    private int ActionColumn => ActionSlotsWidth + 16;

    /// <summary>
    /// The base width is the slot column plus 16, with one orb width on each side.
    /// </summary>
    private int ActionBaseWidth => ActionOrb + ActionColumn + ActionOrb;
}
