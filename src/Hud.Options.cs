/*
 * Builds the HUD's item maker, inventory bag, spell book, options, quest tracker and quest log
 * windows, and fills the item maker and quest log from data. FillItemMaker keeps the GameData and
 * rebuilds the kind picker, and FillItemChoices then lists the rows of the chosen kind into
 * itemShown. itemShown runs in step with itemChoices, so ShowItemDetail and Create find a row by
 * its list index. Clicks on bag and worn slots only raise events such as BagClicked,
 * ItemUsePressed and GearClicked. The options controls share one OptionsHandlers instance that
 * holds the window, tabs and toggles they act on.
 */
using System.Collections.Generic;
using Godot;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Builds the hidden item maker window. The kind picker starts with only "All"; FillItemMaker
    /// adds the real kinds later.
    /// </summary>
    private void BuildItemMaker()
    {
        UiWindow maker = Window("items", "Create item", new Vector2(460, 560f), true);
        maker.Visible = false;
        itemKind = new OptionButton();
        itemKind.AddItem("All", -1);
        // While FillItemMaker is rebuilding the picker, the fillingItems flag stops this handler
        // from refilling the list. FillItemMaker refills the list once itself when it is done.
        itemKind.ItemSelected += _ => { if (!fillingItems) FillItemChoices(); };
        maker.Body.AddChild(itemKind);
        itemChoices = new ItemList { CustomMinimumSize = new Vector2(0f, 300f) };
        itemChoices.FixedIconSize = new Vector2I(32, 32);
        itemChoices.AddThemeFontSizeOverride("font_size", 12);
        // A list index here is also an index into itemShown, because FillItemChoices adds to both
        // lists in the same order.
        itemChoices.ItemSelected += index => ShowItemDetail((int)index);
        maker.Body.AddChild(itemChoices);
        HBoxContainer preview = new();
        preview.AddThemeConstantOverride("separation", 8);
        itemPreview = new TextureRect
        {
            CustomMinimumSize = new Vector2(56f, 56f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        preview.AddChild(itemPreview);
        itemDetail = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        itemDetail.AddThemeFontSizeOverride("font_size", 12);
        itemDetail.AddThemeColorOverride("font_color", UiSkin.Dim);
        preview.AddChild(itemDetail);
        maker.Body.AddChild(preview);
        enchantButton = new Button { Text = "Enchant: None", Icon = UiIcons.AttackMark(), Alignment = HorizontalAlignment.Left };
        enchantButton.TooltipText = "Enchantment for a weapon. Create gives it that title and glow.";
        UiSkin.FitIcon(enchantButton, 18);
        enchantButton.Pressed += CycleEnchant;
        maker.Body.AddChild(enchantButton);
        Button create = new() { Text = "Create", Icon = UiIcons.Mark("plus"), Alignment = HorizontalAlignment.Left };
        UiSkin.FitIcon(create, 18);
        create.Pressed += () =>
        {
            // With nothing selected, Create does nothing.
            if (itemChoices.GetSelectedItems().Length == 0) return;
            int index = itemChoices.GetSelectedItems()[0];
            // Checks the selection against itemShown so that a selection left over from before a
            // refill cannot index past the shown rows.
            if (index < 0 || index >= itemShown.Count) return;
            // Index 0 means no enchantment, and so does an index out of range; both send an empty
            // string. Otherwise the first part of the chosen pair is sent.
            string enchant = enchantIndex > 0 && enchantIndex < EnchantChoices.Length ? EnchantChoices[enchantIndex].Item1 : "";
            // Only raises the event with the base row's Id; the item is created by whatever
            // handles CreateItemPressed.
            CreateItemPressed?.Invoke(itemShown[index].Id, enchant);
        };
        maker.Body.AddChild(create);
    }

    /// <summary>
    /// Keeps the data even when the window has not been built yet, so a later FillItemChoices can
    /// still use it.
    /// </summary>
    public void FillItemMaker(GameData data)
    {
        shownData = data;
        if (itemKind == null || data == null) return;
        fillingItems = true;
        // Keeps the current kind as text, because picker indices shift when the list is rebuilt. A
        // selection of 0 ("All") is kept as "".
        string restore = itemKind.Selected <= 0 ? "" : itemKind.GetItemText(itemKind.Selected);
        itemKind.Clear();
        itemKind.AddItem("All", -1);
        itemKind.SetItemIcon(0, UiIcons.Menu("inventory"));
        // The SortedSet removes duplicate kinds and sorts them. Rows with a null or empty Kind add
        // nothing, so they appear only under "All".
        SortedSet<string> kinds = new();
        foreach (ItemBaseRow row in data.ItemBases) if (!string.IsNullOrEmpty(row.Kind)) kinds.Add(row.Kind);
        // position is each kind's picker index and starts at 1 because "All" is 0. If the kept
        // kind no longer exists, selected stays 0. For example, with kinds armour, ring and weapon
        // and a kept "ring", selected becomes 2.
        int position = 1, selected = 0;
        foreach (string kind in kinds)
        {
            itemKind.AddItem(kind);
            // The kind's icon comes from its first row with a positive Image. A kind with no such
            // row gets no icon.
            foreach (ItemBaseRow row in data.ItemBases)
            {
                if (row.Kind != kind || row.Image <= 0) continue;
                itemKind.SetItemIcon(itemKind.ItemCount - 1, BaseTexture(row));
                break;
            }
            if (kind == restore) selected = position;
            position++;
        }
        // Selects the kind, clears the guard, then refills the list once for the kind that ended
        // up selected.
        itemKind.Select(selected);
        fillingItems = false;
        FillItemChoices();
    }

    /// <summary>
    /// Rebuilds the shown rows for the picker's kind, where "" stands for "All".
    /// </summary>
    private void FillItemChoices()
    {
        if (itemChoices == null || shownData == null) return;
        string kind = itemKind.Selected <= 0 ? "" : itemKind.GetItemText(itemKind.Selected);
        // Both lists are cleared together so that their indices stay aligned.
        itemChoices.Clear();
        itemShown.Clear();
        // No row is selected after a refill, so the old preview picture is dropped.
        if (itemPreview != null) itemPreview.Texture = null;
        foreach (ItemBaseRow row in shownData.ItemBases)
        {
            if (kind != "" && row.Kind != kind) continue;
            itemShown.Add(row);
            // The row is added as a selectable entry. Its icon is null when BaseTexture finds no
            // picture.
            itemChoices.AddItem(row.Name, BaseTexture(row), true);
        }
        itemDetail.Text = "Pick an item. Creating it rolls grade, quality, and item level the same way a drop would.";
    }

    /// <summary>
    /// Shows the picture and a multi-line summary for the row at the given list index, which must
    /// be within itemShown.
    /// </summary>
    private void ShowItemDetail(int index)
    {
        if (itemDetail == null || index < 0 || index >= itemShown.Count || shownData == null) return;
        ItemBaseRow row = itemShown[index];
        if (itemPreview != null) itemPreview.Texture = BaseTexture(row);
        List<string> lines = new() { row.Name, TitleKind(row.Kind), "Weight " + row.Weight };
        // Requirements are worked out with no character passed. An empty result is shown as a
        // level 1 requirement.
        List<string> blockers = ItemText.RequirementLines(row, shownData, null, null);
        if (blockers.Count == 0) lines.Add("Requires level 1");
        else lines.AddRange(blockers);
        // Shows the set's name, or the raw set key when no set is found for it.
        if (!string.IsNullOrEmpty(row.Set)) lines.Add(shownData.Set(row.Set)?.Name ?? row.Set);
        if (row.Elemental)
        {
            // For elemental rows, shows the label (second part) of the chosen enchantment, or a
            // note that an element can roll when none is chosen.
            string token = enchantIndex > 0 && enchantIndex < EnchantChoices.Length ? EnchantChoices[enchantIndex].Item2 : "";
            lines.Add(token == "" ? "Can roll an element" : "Enchantment: " + token);
        }
        // One line per stat range, such as "name 3–7". Rows with null Stats add none.
        if (row.Stats != null) foreach (ItemRange range in row.Stats) lines.Add($"{shownData.StatName(range.Stat)} {range.Min}–{range.Max}");
        lines.Add("Ranges are at 100% quality. A drop keeps that percent of both ends.");
        itemDetail.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Gives null for a null row or an Image of 0 or less. Otherwise it uses frame Image + 1, so an
    /// Image of 5 reads frame 6.
    /// </summary>
    private Texture2D BaseTexture(ItemBaseRow row)
    {
        if (row == null || row.Image <= 0) return null;
        // The library is opened on the first call and kept. If opening gives null, the next call
        // tries again.
        itemIcons ??= MirLib.Open("Items.mir");
        return itemIcons?.Frame(row.Image + 1)?.Texture;
    }

    /// <summary>
    /// Upper-cases only the first character, so "ring" becomes "Ring". Null or empty gives "".
    /// </summary>
    private static string TitleKind(string kind) => string.IsNullOrEmpty(kind) ? "" : char.ToUpperInvariant(kind[0]) + kind[1..];

    /// <summary>
    /// Builds the hidden inventory window: a clickable gold row, an 8-column grid of 64 slot
    /// buttons (eight rows), and the gold amount prompt below the grid.
    /// </summary>
    private void BuildInventory()
    {
        UiWindow bag = Window("inventory", "Inventory", new Vector2(360f, 420f), true);
        bag.DressContent(12, 10, 8);
        bag.Visible = false;
        HBoxContainer money = new() { MouseFilter = Control.MouseFilterEnum.Stop, TooltipText = "Click, then drop it on the ground or on the gold in storage." };
        money.AddThemeConstantOverride("separation", 6);
        money.GuiInput += @event =>
        {
            // A left press anywhere on the gold row raises InventoryGoldPressed. The icon and
            // label ignore the mouse, so the press reaches the row.
            if (@event is InputEventMouseButton press && press.Pressed && press.ButtonIndex == MouseButton.Left) InventoryGoldPressed?.Invoke();
        };
        TextureRect icon = new()
        {
            CustomMinimumSize = new Vector2(18f, 18f),
            Texture = UiIcons.Gold(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        money.AddChild(icon);
        goldLabel = new Label { Text = "0", MouseFilter = Control.MouseFilterEnum.Ignore };
        goldLabel.AddThemeFontSizeOverride("font_size", 13);
        goldLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        money.AddChild(goldLabel);
        bag.Body.AddChild(money);
        bagGrid = new GridContainer { Columns = 8 };
        bagGrid.AddThemeConstantOverride("h_separation", 6);
        bagGrid.AddThemeConstantOverride("v_separation", 6);
        // Each cell's array index is the slot number its handler reports.
        bagCells = new Button[64];
        for (int i = 0; i < bagCells.Length; i++)
        {
            Button cell = new();
            UiSkin.PaintSlot(cell, 40);
            UiSkin.Badge(cell, "Stack", true);
            WireBag(cell, i);
            bagGrid.AddChild(cell);
            bagCells[i] = cell;
        }
        bag.Body.AddChild(bagGrid);
        bag.Body.AddChild(InventoryGoldAsk());
    }

    /// <summary>
    /// A left press reports the slot with true and a right press with false. Releases and other
    /// buttons are ignored.
    /// </summary>
    private void WireWorn(Button button, string slot)
    {
        button.GuiInput += @event =>
        {
            if (@event is not InputEventMouseButton press || !press.Pressed) return;
            if (press.ButtonIndex == MouseButton.Left) GearClicked?.Invoke(slot, true);
            else if (press.ButtonIndex == MouseButton.Right) GearClicked?.Invoke(slot, false);
        };
    }

    /// <summary>
    /// The item id and kind are read from the button's meta on every press, so the code that fills
    /// a cell must set "id" and "kind". A missing or unparsable id comes through as 0.
    /// </summary>
    private void WireBag(Button button, int slot)
    {
        button.GuiInput += @event =>
        {
            if (@event is not InputEventMouseButton press || !press.Pressed) return;
            if (press.ButtonIndex != MouseButton.Left && press.ButtonIndex != MouseButton.Right) return;
            ulong.TryParse(button.GetMeta("id", "").AsString(), out ulong item);
            // Only potions and bundles count as usable from the bag.
            bool usable = button.GetMeta("kind", "").AsString() is "potion" or "bundle";
            // When storage or a shop is open, a right click goes to BagClicked as a store or sell
            // click instead of using the item.
            bool storing = StorageOpen && press.ButtonIndex == MouseButton.Right;
            bool selling = ShopOpen && press.ButtonIndex == MouseButton.Right;
            // A right click uses a usable item unless storage or a shop is open. A left double
            // click uses it even then.
            if (usable && !storing && !selling && (press.ButtonIndex == MouseButton.Right || press.ButtonIndex == MouseButton.Left && press.DoubleClick))
            {
                ItemUsePressed?.Invoke(item);
                return;
            }
            if (press.ButtonIndex != MouseButton.Left && press.ButtonIndex != MouseButton.Right) return;
            // The last argument is true for a right click.
            BagClicked?.Invoke(item, slot, press.ButtonIndex == MouseButton.Right);
        };
    }

    /// <summary>
    /// Builds the hidden spell book: a hint, a class picker that starts hidden (ids 0–5, 0 for all
    /// classes), and a SpellList box in a scroll that only scrolls up and down.
    /// </summary>
    private void BuildSpells()
    {
        UiWindow book = Window("spells", "Spells", new Vector2(440, 420f), true);
        book.DressContent(12, 10, 8);
        book.Visible = false;
        spellHint = new Label { Text = "Click a spell, then a bar slot. Each spell has three sockets. They stay locked until a socket stone opens one.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        Compact(spellHint);
        book.Body.AddChild(spellHint);
        spellClassPick = new OptionButton { Visible = false };
        FitPicker(spellClassPick);
        spellClassPick.AddItem("All classes", 0);
        spellClassPick.AddItem("Warrior", 1);
        spellClassPick.AddItem("Wizard", 2);
        spellClassPick.AddItem("Taoist", 3);
        spellClassPick.AddItem("Assassin", 4);
        spellClassPick.AddItem("Archer", 5);
        // Any class choice redraws the book through RefreshBook.
        spellClassPick.ItemSelected += _ => RefreshBook();
        book.Body.AddChild(spellClassPick);
        VBoxContainer list = new() { Name = "SpellList", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 8);
        ScrollContainer scroll = new() { CustomMinimumSize = new Vector2(0f, 280f), SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.AddChild(list);
        book.Body.AddChild(scroll);
    }

    /// <summary>
    /// Builds the hidden options window with Display, Names, Controls, Session and Social tabs.
    /// Saved options are loaded before each group of toggles reads its starting state.
    /// </summary>
    private void BuildOptions()
    {
        UiWindow optionsWindow = Window("options", "Options", new Vector2(520f, 80f), true);
        optionsWindow.SetPlatePad(12);
        optionsWindow.Visible = false;
        TabContainer optionsTabs = PageTabs(optionsWindow, false);
        optionsTabs.CustomMinimumSize = new Vector2(500f, 0f);

        VBoxContainer displayPage = TabPage(optionsTabs, "Display", false, false);
        displayPage.AddChild(CompactLabel("Resolution"));
        resolutionPlay = new OptionButton();
        FitPicker(resolutionPlay);
        FillResolutions(resolutionPlay);
        displayPage.AddChild(resolutionPlay);

        // Load runs before Beams and Minimap are read, so the toggles start from the stored
        // values.
        MapViewOptions.Load();
        CheckButton markerBeams = new() { Text = "Marker beams", ButtonPressed = MapViewOptions.Beams };
        Compact(markerBeams);
        markerBeams.Toggled += on => MapViewOptions.SetBeams(on);
        displayPage.AddChild(markerBeams);

        // The minimap toggle gets no Toggled handler here; WireOptions wires it together with the
        // slider and the key bindings button.
        minimapToggle = new CheckButton
        {
            Text = "Minimap",
            ButtonPressed = MapViewOptions.Minimap,
            TooltipText = "Corner map (M). Turn this off and run: the frame time stays flat if rebuilding that picture was the hitch.",
        };
        Compact(minimapToggle);
        displayPage.AddChild(minimapToggle);

        ArtOptions.Load();
        CheckButton smoothMap = new()
        {
            Text = "Soften map",
            ButtonPressed = ArtOptions.SmoothMap,
            TooltipText = "Smooths the edges of ground and scenery. Turn this off if the picture stutters as you walk.",
        };
        Compact(smoothMap);
        smoothMap.Toggled += on => ArtOptions.SetSmoothMap(on);
        displayPage.AddChild(smoothMap);

        CheckButton smoothItems = new()
        {
            Text = "Soften ground items",
            ButtonPressed = ArtOptions.SmoothItems,
            TooltipText = "Smooths dropped items the same way icons in your bag are drawn.",
        };
        Compact(smoothItems);
        smoothItems.Toggled += on => ArtOptions.SetSmoothItems(on);
        displayPage.AddChild(smoothItems);

        displayPage.AddChild(CompactLabel("See-through panels"));
        HBoxContainer opacityRow = new();
        opacityRow.AddThemeConstantOverride("separation", 8);
        // The slider works in whole percent from 35 to 100, while PanelOpacity is a fraction. A
        // value of 0.8 shows as 80 on both the slider and the label.
        HSlider opacity = new()
        {
            MinValue = 35,
            MaxValue = 100,
            Step = 1,
            Value = Mathf.Round(UiLook.PanelOpacity * 100f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, 22f),
            TooltipText = "How solid see-through windows such as chat are.",
        };
        Label opacityValue = CompactLabel($"{Mathf.RoundToInt(UiLook.PanelOpacity * 100f)}%");
        opacityValue.CustomMinimumSize = new Vector2(40f, 0f);
        opacityValue.HorizontalAlignment = HorizontalAlignment.Right;
        opacityRow.AddChild(opacity);
        opacityRow.AddChild(opacityValue);
        displayPage.AddChild(opacityRow);

        CheckButton runToTarget = new()
        {
            Text = "Run to targets",
            ButtonPressed = UiLook.ApproachRun,
            TooltipText = "When you click a target and are not already moving, run up to hit it. Turn this off to walk instead.",
        };
        Compact(runToTarget);
        runToTarget.Toggled += on => UiLook.SetApproachRun(on);
        displayPage.AddChild(runToTarget);

        VBoxContainer namesPage = TabPage(optionsTabs, "Names", false, false);
        AddNameChoice(namesPage, "Your name", "self");
        AddNameChoice(namesPage, "Players", "players");
        AddNameChoice(namesPage, "Monsters", "monsters");
        AddNameChoice(namesPage, "Items", "items");

        VBoxContainer controlsPage = TabPage(optionsTabs, "Controls", false, false);
        Button bindings = new() { Text = "Key bindings", Icon = UiIcons.Mark("key"), Alignment = HorizontalAlignment.Left };
        UiSkin.FitIcon(bindings, 18);
        Compact(bindings);
        // Hands the minimap toggle, slider, percent label and bindings button to WireOptions for
        // their handlers.
        WireOptions(minimapToggle, opacity, opacityValue, bindings);
        controlsPage.AddChild(bindings);
        Button lockAll = new Button { Text = "Lock all windows", Icon = UiIcons.Lock(false), Alignment = HorizontalAlignment.Left };
        UiSkin.FitIcon(lockAll, 18);
        Compact(lockAll);
        controlsPage.AddChild(lockAll);
        bar2Toggle = new CheckButton { Text = "Spell bar 2", TooltipText = "Ctrl+F1–F9" };
        bar3Toggle = new CheckButton { Text = "Spell bar 3", TooltipText = "Shift+F1–F9" };
        Compact(bar2Toggle);
        Compact(bar3Toggle);
        // One handler object is shared by the lock, spell bar, session, social, tab and window
        // events below, and carries the references they need.
        var wiring = new OptionsHandlers { hud = this, window = optionsWindow, tabs = optionsTabs, bar2 = bar2Toggle, bar3 = bar3Toggle, lockAll = lockAll };
        lockAll.Pressed += wiring.ToggleLockAll;
        bar2Toggle.Toggled += wiring.OnBar2Toggled;
        bar3Toggle.Toggled += wiring.OnBar3Toggled;
        controlsPage.AddChild(bar2Toggle);
        controlsPage.AddChild(bar3Toggle);

        VBoxContainer sessionPage = TabPage(optionsTabs, "Session", false, false);
        staffButton = new Button { Text = "Gamemaster", Icon = UiIcons.Mark("character"), Alignment = HorizontalAlignment.Left, Visible = false };
        UiSkin.FitIcon(staffButton, 18);
        Compact(staffButton);
        // The button is hidden at first. Pressing it hides the quest tracker, then opens the staff
        // view, so questTrack must have been built by then.
        staffButton.Pressed += () =>
        {
            questTrack.Visible = false;
            wiring.OpenStaff();
        };
        sessionPage.AddChild(staffButton);
        Button logout = new() { Text = "Log out", Icon = UiIcons.Mark("door"), Alignment = HorizontalAlignment.Left };
        UiSkin.FitIcon(logout, 18);
        Compact(logout);
        logout.Pressed += wiring.OnSignOut;
        sessionPage.AddChild(logout);
        Button exit = new() { Text = "Exit game", Icon = UiIcons.Mark("exit"), Alignment = HorizontalAlignment.Left };
        UiSkin.FitIcon(exit, 18);
        Compact(exit);
        exit.Pressed += wiring.OnExit;
        sessionPage.AddChild(exit);

        VBoxContainer socialPage = TabPage(optionsTabs, "Social", false, false);
        // Loads the party view options before the Own, Party and Bare toggles read their starting
        // states.
        PartyViewOptions.Load();
        // Invites start as accepted here and are not loaded from saved options. The game hears of
        // one only when the user toggles it.
        guildInviteToggle = new CheckButton { Text = "Guild invites", ButtonPressed = true };
        Compact(guildInviteToggle);
        guildInviteToggle.Toggled += wiring.OnGuildInvitesToggled;
        socialPage.AddChild(guildInviteToggle);
        groupInviteToggle = new CheckButton { Text = "Group invites", ButtonPressed = true };
        Compact(groupInviteToggle);
        groupInviteToggle.Toggled += wiring.OnGroupInvitesToggled;
        socialPage.AddChild(groupInviteToggle);
        CheckButton showOwnPets = new() { Text = "Show own pets/summons in party UI", ButtonPressed = PartyViewOptions.Own };
        Compact(showOwnPets);
        showOwnPets.Toggled += wiring.OnOnlyOwnToggled;
        socialPage.AddChild(showOwnPets);
        CheckButton showPartyPets = new() { Text = "Show party pets/summons in party UI", ButtonPressed = PartyViewOptions.Party };
        Compact(showPartyPets);
        showPartyPets.Toggled += wiring.OnOnlyPartyToggled;
        socialPage.AddChild(showPartyPets);
        CheckButton bareUi = new() { Text = "Hide party and target UI background", ButtonPressed = PartyViewOptions.Bare };
        Compact(bareUi);
        bareUi.Toggled += wiring.OnBarePartyToggled;
        socialPage.AddChild(bareUi);
        // Applies the party view look from the loaded options once the toggles exist.
        ApplyPartyChrome();
        BuildKeyBindings();
        // Switching tabs or showing the window raises it above other windows, so the options stay
        // on top while in use, and fits it to the tab.
        optionsTabs.TabChanged += tab => { RaiseWindow(optionsWindow); wiring.OnTabChanged(tab); };
        optionsWindow.VisibilityChanged += () => { if (optionsWindow.Visible) { RaiseWindow(optionsWindow); wiring.OnWindowShown(); } };
        HoldOnScreen(optionsWindow);
    }

    /// <summary>
    /// Builds two windows: a resizable quest tracker with a button in its header that opens the
    /// quest log, and a quest log whose rows sit in a vertical scroll. The log keeps questEmpty as
    /// a permanent first child.
    /// </summary>
    private void BuildQuests()
    {
        questTrack = Window("questtrack", "Quests", new Vector2(240, 150f), false);
        questTrack.SetMark(UiIcons.Mark("quests"));
        questTrack.Visible = false;
        // A ZIndex of 8 draws the tracker above siblings left at the default of 0.
        questTrack.ZIndex = 8;
        // The tracker cannot be resized smaller than 180 by 72.
        questTrack.AllowResize(new Vector2(180, 72));
        Button openLog = questTrack.AddHeaderButton(UiIcons.Mark("list"), "Open the quest log");
        openLog.Pressed += OpenQuestLog;
        HoldOnScreen(questTrack);
        ScrollContainer trackScroll = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        questTrackRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        questTrackRows.AddThemeConstantOverride("separation", 6);
        trackScroll.AddChild(questTrackRows);
        questTrack.Body.AddChild(trackScroll);
        UiWindow quests = Window("quests", "Quests", new Vector2(380, 440f), true);
        quests.Visible = false;
        ScrollContainer scroll = new() { CustomMinimumSize = new Vector2(340, 340f), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        questRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        questRows.AddThemeConstantOverride("separation", 8);
        questEmpty = new Label { Text = "No active quests." };
        questEmpty.AddThemeFontOverride("font", UiSkin.RegularFont());
        questEmpty.AddThemeFontSizeOverride("font_size", 13);
        questEmpty.AddThemeColorOverride("font_color", UiSkin.Ink);
        questRows.AddChild(questEmpty);
        scroll.AddChild(questRows);
        quests.Body.AddChild(scroll);
    }

    /// <summary>
    /// Replaces the quest log rows with one entry per quest, at a size of 14. A null or empty list
    /// shows only the "No active quests." label.
    /// </summary>
    public void ShowQuests(IReadOnlyList<QuestNote> quests)
    {
        if (questRows == null) return;
        // Every row except the placeholder is freed. QueueFree is deferred, so the old rows stay
        // children until the end of the frame.
        foreach (Node child in questRows.GetChildren(false)) if (child != questEmpty) child.QueueFree();
        bool some = quests != null && quests.Count > 0;
        questEmpty.Visible = !some;
        if (!some) return;
        foreach (QuestNote quest in quests) questRows.AddChild(QuestEntry(quest, 14));
    }
}
