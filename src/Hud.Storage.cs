using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MirNext.Protocol;

namespace MirNext;

/// <summary>
/// The screen-space HUD: party and target status frames, the inventory window,
/// the action bar, and the toast line. Drawn above the world each frame rather
/// than parented to a sprite, so nothing in it rotates, flips, or lags a beat
/// behind the character when facing changes.
/// </summary>
public partial class Hud : CanvasLayer
{
    private void BuildStorage()
    {
        // The bank and the carry as one window now, left the bag and right the
        // tabbed bank. It is a window, so the player moves it and can shut it
        // with the rest.
        var window = Window("storage", "Storage", new Vector2(820, 480), resizable: true);
        window.Visible = false;

        // In the overrides on purpose, not the theme: this tree is reparented
        // onto the HUD afterwards, and a theme set while it had no screen above
        // it can sit unwoven in the subtree while property overrides ride along
        // and color every label the instant the window is shown.
        var font = UiSkin.RegularFont();
        window.AddThemeFontOverride("font", font);
        window.AddThemeFontOverride("normal_font", font);
        window.ZIndex = 40;
        window.Reparent(this);

        // Any hide, whether by the close button or by code, raises StorageClosed.
        window.VisibilityChanged += () =>
        {
            if (!window.Visible) StorageClosed?.Invoke();
        };

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        window.Body.AddChild(row);

        var bagColumn = new VBoxContainer();
        bagColumn.AddThemeConstantOverride("separation", 6);
        row.AddChild(bagColumn);
        bagColumn.AddChild(ScriptLabel("Bag"));
        bagColumn.AddChild(BagGoldRow());

        var bag = new GridContainer { Columns = 8 };
        bag.AddThemeConstantOverride("h_separation", 3);
        bag.AddThemeConstantOverride("v_separation", 3);
        // One cell for each bag slot, 64 in all.
        storageBagCells = new Button[64];
        for (var slot = 0; slot < storageBagCells.Length; slot++)
        {
            var cell = new Button();
            UiSkin.PaintSlot(cell, 40);
            UiSkin.Badge(cell, "Stack", onTop: true);
            WireBag(cell, slot);
            bag.AddChild(cell);
            storageBagCells[slot] = cell;
        }
        bagColumn.AddChild(bag);

        var bankColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        bankColumn.AddThemeConstantOverride("separation", 0);
        row.AddChild(bankColumn);

        storageTabRow = new HBoxContainer();
        storageTabRow.AddThemeConstantOverride("separation", 3);
        bankColumn.AddChild(storageTabRow);

        // One small gap and the pane beside the tabs: a tab face and the pane
        // behind it are the same gold, joined as the one index.
        var frame = new MarginContainer();
        // The negative top margin pulls the pane up one pixel, so its top border sits under the
        // tabs' lower edge and the open tab reads as joined to it.
        frame.AddThemeConstantOverride("margin_top", -1);
        bankColumn.AddChild(frame);
        var pane = new PanelContainer();
        pane.AddThemeStyleboxOverride("panel", StoragePane());
        frame.AddChild(pane);
        var paneColumn = new VBoxContainer();
        paneColumn.AddThemeConstantOverride("separation", 6);
        pane.AddChild(paneColumn);

        // Span the bank and its tools: the gold badge and the two actions.
        var tools = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        tools.AddThemeConstantOverride("separation", 6);
        tools.TooltipText = "Drop carried gold here, or use Deposit gold.";
        // The buttons in this row take their own clicks. Only presses on the coin, the label or
        // the gaps reach this handler.
        tools.GuiInput += (@event) =>
        {
            if (@event is InputEventMouseButton press && press.Pressed
                && press.ButtonIndex == MouseButton.Left)
                BankGoldPressed?.Invoke();
        };
        tools.AddChild(Coin());
        bankGoldLabel = ScriptLabel("0");
        bankGoldLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        // The label ignores the mouse so that a click on the number falls through to the row's
        // handler.
        bankGoldLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        tools.AddChild(bankGoldLabel);
        var depositButton = ScriptButton("Deposit gold");
        depositButton.Pressed += () =>
        {
            DepositGoldPressed?.Invoke();
        };
        tools.AddChild(depositButton);
        var withdrawButton = ScriptButton("Withdraw");
        withdrawButton.Pressed += () =>
        {
            WithdrawGoldPressed?.Invoke();
        };
        tools.AddChild(withdrawButton);
        paneColumn.AddChild(tools);

        var grid = new GridContainer { Columns = 10 };
        grid.AddThemeConstantOverride("h_separation", 3);
        grid.AddThemeConstantOverride("v_separation", 3);
        // This is the most cells the bank draws. PaintStorage hides the ones past the open tab's
        // seat count.
        storageCells = new Button[50]; // the server's honest ceiling
        for (var slot = 0; slot < storageCells.Length; slot++)
        {
            var cell = new Button();
            UiSkin.PaintSlot(cell, 40);
            UiSkin.Badge(cell, "Stack", onTop: true);
            WireStorage(cell, slot);
            grid.AddChild(cell);
            storageCells[slot] = cell;
        }
        paneColumn.AddChild(grid);

        var upgrades = new HBoxContainer();
        upgrades.AddThemeConstantOverride("separation", 6);
        buySlotsButton = ScriptButton("Unlock 10 slots");
        buySlotsButton.Pressed += () =>
        {
            // The tab sent is the one open at the moment of the press, not the one open when the
            // window was built.
            BuySlotsPressed?.Invoke(storageTab);
        };
        upgrades.AddChild(buySlotsButton);
        buyTabButton = ScriptButton("Buy a tab");
        buyTabButton.Pressed += () =>
        {
            BuyTabPressed?.Invoke();
        };
        upgrades.AddChild(buyTabButton);
        paneColumn.AddChild(upgrades);

        storageNote = ScriptLabel("");
        storageNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        paneColumn.AddChild(storageNote);

        goldPrompt = new VBoxContainer { Visible = false };
        goldPrompt.AddThemeConstantOverride("separation", 4);
        goldPromptTitle = ScriptLabel("Deposit how much?");
        goldPrompt.AddChild(goldPromptTitle);
        goldAmount = new LineEdit { PlaceholderText = "Amount" };
        UiSkin.PaintField(goldAmount);
        // Pressing Enter in the field confirms, the same as the Confirm button.
        goldAmount.TextSubmitted += (_) => ConfirmGold();
        goldPrompt.AddChild(goldAmount);
        var promptActions = new HBoxContainer();
        promptActions.AddThemeConstantOverride("separation", 6);
        var confirm = ScriptButton("Confirm");
        confirm.Pressed += ConfirmGold;
        var cancel = ScriptButton("Cancel");
        cancel.Pressed += () => goldPrompt.Visible = false;
        promptActions.AddChild(confirm);
        promptActions.AddChild(cancel);
        goldPrompt.AddChild(promptActions);
        paneColumn.AddChild(goldPrompt);
    }

    private Control BagGoldRow()
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        row.TooltipText = "Click, then drop it on the ground or on the gold in storage.";
        row.AddThemeConstantOverride("separation", 6);
        row.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton press && press.Pressed
                && press.ButtonIndex == MouseButton.Left)
                InventoryGoldPressed?.Invoke();
        };
        row.AddChild(Coin());
        storageBagGold = ScriptLabel("0");
        storageBagGold.AddThemeColorOverride("font_color", UiSkin.Gold);
        // The label ignores the mouse, so clicks on the amount reach the row.
        storageBagGold.MouseFilter = Control.MouseFilterEnum.Ignore;
        row.AddChild(storageBagGold);
        return row;
    }

    private static TextureRect Coin() => new()
    {
        CustomMinimumSize = new Vector2(18, 18),
        Texture = UiIcons.Gold(),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    private static Label ScriptLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 14);
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        return label;
    }

    private static Button ScriptButton(string text)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 14);
        button.AddThemeColorOverride("font_color", UiSkin.Ink);
        button.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        button.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        button.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        button.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        return button;
    }

    // The sheet the tabs open onto: gold-edged all round, square at the top
    // left where the first tab joins it.
    private static StyleBoxFlat StoragePane() => new()
    {
        BgColor = new Color(0.16f, 0.13f, 0.09f, 0.98f),
        BorderColor = UiSkin.Gold,
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusBottomLeft = 5,
        CornerRadiusBottomRight = 5,
        CornerRadiusTopRight = 5,
        ContentMarginLeft = 8,
        ContentMarginTop = 8,
        ContentMarginRight = 8,
        ContentMarginBottom = 8,
    };

    // A storage tab's face: the active tab joins the sheet, the rest are lower
    // and muted, so one look marks the folder you are in.
    private static StyleBoxFlat TabFace(bool on) => new()
    {
        BgColor = on ? new Color(0.16f, 0.13f, 0.09f, 0.98f)
            : new Color(0.08f, 0.07f, 0.06f, 0.96f),
        BorderColor = on ? UiSkin.Gold : new Color(0.38f, 0.30f, 0.18f),
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = on ? 0 : 1,
        CornerRadiusTopLeft = 5,
        CornerRadiusTopRight = 5,
        ContentMarginLeft = 14,
        ContentMarginRight = 14,
        ContentMarginTop = 4,
        ContentMarginBottom = on ? 7 : 3,
    };

    private void WireStorage(Button button, int slot)
    {
        button.GuiInput += (@event) =>
        {
            if (@event is not InputEventMouseButton press || !press.Pressed) return;
            if (press.ButtonIndex != MouseButton.Left && press.ButtonIndex != MouseButton.Right) return;
            // A cell with no "id" meta, or one that does not parse as an unsigned number, reports
            // id 0, so listeners see 0 for an empty slot.
            var id = ulong.TryParse(button.GetMeta("id", "").AsString(), out var parsed) ? parsed : 0UL;
            // Both buttons report through the same event; the last argument is true only for a
            // right click. The tab passed is the one open at the moment of the click.
            StorageClicked?.Invoke(storageTab, slot, id, press.ButtonIndex == MouseButton.Right);
        };
    }

    private void PaintStorage()
    {
        var state = storageState;
        if (state == null || storageCells == null) return;
        if (bankGoldLabel != null) bankGoldLabel.Text = state.Gold.ToString("N0");
        if (storageNote != null) storageNote.Text = state.Note ?? "";
        // The count is at least 1, so an empty Slots list still shows one tab rather than an empty
        // tab row.
        var tabCount = Math.Max(1, state.Slots.Count);
        // After a refresh that leaves fewer tabs, a selected tab past the end falls back to the
        // first. This must run before the tabs are rebuilt and highlighted, so the highlight lands
        // on a tab that exists.
        if (storageTab >= tabCount) storageTab = 0;
        RebuildStorageTabs(tabCount);
        // A tab the state has no entry for shows 10 seats.
        var seats = state.Slots.Count > storageTab ? state.Slots[storageTab] : 10;
        // A MaxSlots of zero or less falls back to 50, the same count as the storageCells array
        // built for the grid.
        var ceiling = state.MaxSlots > 0 ? state.MaxSlots : 50;
        // A MaxTabs of zero or less falls back to 5.
        var maxTabs = state.MaxTabs > 0 ? state.MaxTabs : 5;
        if (buySlotsButton != null)
        {
            // The unlock offer shows only while the open tab is under the ceiling. With 40 seats
            // and a ceiling of 50 it shows; at 50 it hides.
            buySlotsButton.Visible = seats < ceiling;
            buySlotsButton.Text = $"Unlock 10 slots ({state.SlotPrice:N0} gold)";
        }
        if (buyTabButton != null)
        {
            // The tab offer counts the tabs the state lists, not the count clamped to at least 1.
            buyTabButton.Visible = state.Slots.Count < maxTabs;
            buyTabButton.Text = $"Buy a tab ({state.TabPrice:N0} gold)";
        }
        storageShown.Clear();
        // The cells are indexed by grid slot, one for each storage cell. A slot with no item stays
        // null and is painted empty.
        var byGrid = new Item?[storageCells.Length];
        foreach (var storedItem in state.Items)
        {
            // Items from other tabs and entries without an item are skipped entirely.
            if (storedItem?.Item == null || storedItem.Tab != storageTab) continue;
            // Every item on this tab is listed in storageShown, even when its slot lies outside
            // the grid and it gets no cell.
            storageShown.Add(storedItem.Item);
            if (storedItem.Slot >= 0 && storedItem.Slot < byGrid.Length)
                byGrid[storedItem.Slot] = storedItem.Item;
        }
        for (var slot = 0; slot < storageCells.Length; slot++)
        {
            var cell = storageCells[slot];
            // Cells at or past the seat count are hidden and left unpainted, so whatever they
            // showed last is kept until they come back into range.
            var on = slot < seats;
            cell.Visible = on;
            if (on) PaintBagCell(cell, byGrid[slot]);
        }
    }

    // The folders along the top of the bank: numbered, highlighted where you
    // are, rebuilt only when the count changes (new tabs can be bought).
    private void RebuildStorageTabs(int count)
    {
        if (storageTabRow == null) return;
        // With the same number of tabs, only the highlight is refreshed. This keeps the existing
        // buttons and their handlers.
        if (storageTabRow.GetChildCount() == count)
        {
            HighlightStorageTab();
            return;
        }
        foreach (Node child in storageTabRow.GetChildren())
        {
            // The child is removed before it is freed, so the row's child count drops at once for
            // the next comparison.
            storageTabRow.RemoveChild(child);
            child.Free();
        }
        for (var index = 0; index < count; index++)
        {
            // A copy of the loop index for the closure, so each button selects its own tab and not
            // the final value of the loop variable.
            var tab = index;
            var button = new Button { Text = (index + 1).ToString() };
            // The tabs take no focus, so a click does not leave the focus stylebox on the tab.
            button.FocusMode = Control.FocusModeEnum.None;
            button.Pressed += () =>
            {
                storageTab = tab;
                // A full repaint, because the grid, the seat count and the unlock offer all depend
                // on the open tab.
                PaintStorage();
            };
            storageTabRow.AddChild(button);
        }
        HighlightStorageTab();
    }

    private void HighlightStorageTab()
    {
        if (storageTabRow == null) return;
        var index = 0;
        foreach (Node child in storageTabRow.GetChildren())
        {
            // Children that are not buttons still advance the index, so the index always matches
            // the child's position in the row.
            if (child is not Button button) { index++; continue; }
            var on = index == storageTab;
            // The open tab is drawn larger, 30 high against 26, which lifts it above the others.
            button.CustomMinimumSize = new Vector2(on ? 48 : 44, on ? 30 : 26);
            button.AddThemeFontSizeOverride("font_size", 14);
            button.AddThemeColorOverride("font_color", on ? UiSkin.Ink : UiSkin.Dim);
            // Hover always wears the lit face, so the selected tab never flashes
            // the off colour as the cursor crosses it.
            button.AddThemeStyleboxOverride("normal", TabFace(on));
            button.AddThemeStyleboxOverride("hover", TabFace(true));
            button.AddThemeStyleboxOverride("pressed", TabFace(on));
            button.AddThemeStyleboxOverride("focus", TabFace(on));
            index++;
        }
    }

    // The little gold/ask prompt, in either window: read the amount, hand it to
    // whichever question was asked and clear the ask.
    private void ConfirmGold()
    {
        var edit = goldAmount;
        // When the bag window's prompt is open, its field is read instead of the storage one.
        if (inventoryGoldPrompt != null && inventoryGoldPrompt.Visible && inventoryGoldAmount != null)
            edit = inventoryGoldAmount;
        if (edit == null) return;
        var text = edit.Text ?? "";
        var amount = 0;
        // Only digits count and everything else is skipped. "1,250" reads as 1250, and "abc" reads
        // as 0.
        foreach (var ch in text)
            if (ch is >= '0' and <= '9') amount = amount * 10 + (ch - '0');
        // The ask is taken and cleared, and both prompts are hidden, before the amount is checked.
        // An empty or zero entry still closes the prompt and drops the question.
        var ask = goldAsk;
        goldAsk = "";
        if (goldPrompt != null) goldPrompt.Visible = false;
        if (inventoryGoldPrompt != null) inventoryGoldPrompt.Visible = false;
        // Nothing is sent for an amount below 1.
        if (amount < 1) return;
        // A "drop" ask goes to GoldDropped. Any other ask, including an empty one, goes to
        // GoldConfirmed with the deposit-or-withdraw flag.
        if (ask == "drop") GoldDropped?.Invoke(amount);
        else GoldConfirmed?.Invoke(promptDeposit, amount);
    }

    // Shade the Home button by its remaining cooldown and name the time left in
    // its tooltip; once it is ready, clear the shade and offer the teleport.
    private void RefreshHomeButton()
    {
        // The button may already be freed while the reference is still held, so validity is
        // checked as well as null.
        if (homeButton == null || !GodotObject.IsInstanceValid(homeButton)) return;
        var cool = homeButton.GetNodeOrNull<ColorRect>("Cool");
        var timer = homeButton.GetNodeOrNull<Label>("Timer");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (homeReadyUnix > now)
        {
            var remaining = homeReadyUnix - now;
            // The shade is the share of a 2400-second span still left. With 1200 s left the ratio
            // is 0.5; anything over 2400 s is clamped to a full shade.
            var ratio = Mathf.Clamp(remaining / 2400f, 0f, 1f);
            if (cool != null)
            {
                cool.Visible = true;
                cool.OffsetLeft = 0; cool.OffsetRight = 0; cool.OffsetBottom = 0;
                // The shade's height is the button height times that ratio. For a 40-pixel button
                // at 0.5, the shade is 20 pixels.
                cool.OffsetTop = -homeButton.Size.Y * ratio;
            }
            // Whole minutes and the leftover seconds: 125 s reads "2m 5s".
            var minutes = remaining / 60;
            var seconds = remaining % 60;
            if (timer != null) timer.Visible = false;
            homeButton.TooltipText = $"{homeName} — ready in {minutes}m {seconds}s";
        }
        else
        {
            if (cool != null) cool.Visible = false;
            if (timer != null) timer.Visible = false;
            homeButton.TooltipText = "Teleport to " + homeName;
        }
    }

    /// <summary>
    /// Both frames, self and target, each a small fixed-size window the player
    /// drags by its card. The plate is kept tight and the window shrinks to its
    /// start so the card sets its size.
    /// </summary>
    private void BuildUnitFrames()
    {
        partyWindow = Window("party", "Party", new Vector2(160, 56), resizable: false);
        partyCard = Card(BarWidth);
        partyWindow.SetPlatePad(5);
        // The frame shrinks to its start on both axes, so the card, not the window's default size,
        // sets its extent.
        partyWindow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        partyWindow.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        partyWindow.Body.AddChild(partyCard.Root);
        partyWindow.DragFrom(partyCard.Root);

        targetWindow = Window("target", "Target", new Vector2(160, 56), resizable: false);
        targetCard = Card(BarWidth);
        targetWindow.SetPlatePad(5);
        targetWindow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        targetWindow.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        targetWindow.Body.AddChild(targetCard.Root);
        targetWindow.DragFrom(targetCard.Root);
        // The target frame starts hidden until a target is painted into it.
        targetWindow.Visible = false;
    }

    /// <summary>Paints both cards: yourself in the party frame, the target in its own.</summary>
    public void ShowUnits(UnitView self, UnitView? target)
    {
        Paint(partyWindow, partyCard, self, required: true);
        Paint(targetWindow, targetCard, target, required: false);
    }

    /// <summary>
    /// One status card: a portrait medallion for whoever this is, the name
    /// and level, and the two bars.
    /// </summary>
    private UnitCard Card(float barWidth)
    {
        var root = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        root.AddThemeConstantOverride("separation", 2);

        var frame = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        frame.AddThemeConstantOverride("separation", 6);
        root.AddChild(frame);

        // The portrait starts hidden; painting decides whether it shows.
        var portrait = new PanelContainer
        {
            CustomMinimumSize = new Vector2(36, 36),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        var portraitPlate = new StyleBoxFlat
        {
            BgColor = new Color(0.22f, 0.20f, 0.16f, 1f),
            BorderColor = UiSkin.Gold,
        };
        portraitPlate.SetBorderWidthAll(1);
        // A radius of 18 on the 36-pixel plate makes the portrait a circle.
        portraitPlate.SetCornerRadiusAll(18);
        portrait.AddThemeStyleboxOverride("panel", portraitPlate);

        var letter = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        letter.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        letter.AddThemeFontSizeOverride("font_size", 15);
        letter.AddThemeColorOverride("font_color", UiSkin.Ink);
        portrait.AddChild(letter);
        frame.AddChild(portrait);

        var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 2);
        frame.AddChild(column);

        // Name and level in one band, with a hidden life label after them.
        var titleRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        titleRow.AddThemeConstantOverride("separation", 8);
        var name = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        name.AddThemeFontSizeOverride("font_size", 13);
        name.AddThemeColorOverride("font_color", UiSkin.Ink);
        var level = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        level.AddThemeFontSizeOverride("font_size", 13);
        level.AddThemeColorOverride("font_color", UiSkin.Gold);
        titleRow.AddChild(name);
        titleRow.AddChild(level);
        var life = new Label { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        life.AddThemeFontSizeOverride("font_size", 11);
        titleRow.AddChild(life);
        var titlePlate = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        titlePlate.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        titlePlate.AddChild(titleRow);
        column.AddChild(titlePlate);

        var hp = new VitalBar(UiSkin.Health, barWidth, height: 14);
        var mp = new VitalBar(UiSkin.Mana, barWidth, height: 12);
        column.AddChild(hp);
        column.AddChild(mp);

        // A hidden column for the leanings, under the bars.
        var leans = new VBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        leans.AddThemeConstantOverride("separation", 0);
        column.AddChild(leans);

        // Status medallions, in flowing rows under the rest.
        var auras = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        auras.AddThemeConstantOverride("h_separation", 3);
        auras.AddThemeConstantOverride("v_separation", 3);
        var auraPlate = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        auraPlate.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        auraPlate.AddChild(auras);
        column.AddChild(auraPlate);

        return new UnitCard
        {
            Root = root,
            Name = name,
            Level = level,
            Life = life,
            Title = titleRow,
            TitlePlate = titlePlate,
            AuraPlate = auraPlate,
            HpFill = hp,
            MpFill = mp,
            MpRow = mp,
            Leans = leans,
            Auras = auras,
            Portrait = portrait,
            PortraitPlate = portraitPlate,
            Letter = letter,
        };
    }
}
