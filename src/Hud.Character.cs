/*
 * Builds and lays out parts of the game HUD, which is a CanvasLayer: the chat window, the
 * character window with its doll stage, worn slots and attribute drawer, and the action well of
 * skill rows, orbs, medal and experience groove. Window ids are looked up in the shared windows
 * table, so ShowWindow, FocusChat and Toggle skip any id that is not registered there. Toggle
 * first checks admin rights and guild membership, then runs an open step for some windows and
 * raises the window. Weights are computed in RefreshCarry and written through Weigh to up to four
 * meters. SyncStatsDrawer takes a frame delta and pins the attribute drawer to the right of the
 * character window.
 */
using Godot;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    public bool ShopOpen { get; set; }

    /// <summary>
    /// Bring a window into view, for example the shop when it opens.
    /// </summary>
    public void ShowWindow(string id)
    {
        // An id that is not in the windows table is ignored with no error.
        if (!windows.TryGetValue(id, out UiWindow w))
        {
            return;
        }

        w.Visible = true;
        // Unlike Toggle, this only ever shows the window and never hides it.
        w.SetCollapsed(false, true);
        RaiseWindow(w);
    }

    /// <summary>
    /// A row wrapped in a centred, bordered shelf strip.
    /// </summary>
    private static Control ShelfTray(Control row)
    {
        // Every layer ignores the mouse, so clicks fall through the centring and the strip to the
        // row and the controls behind it.
        CenterContainer center = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        PanelContainer strip = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        StyleBoxFlat shelf = new()
        {
            BgColor = new Color(0.05f, 0.04f, 0.035f, 0.9f),
            BorderColor = new Color(0.5f, 0.38f, 0.18f, 0.85f),
            ShadowColor = new Color(0f, 0f, 0f, 0.4f),
            ShadowSize = 2,
            ShadowOffset = new Vector2(0f, 1f),
        };
        // The 4 px content margin keeps the row clear of the 1 px border and the 5 px rounded
        // corners.
        shelf.SetBorderWidthAll(1);
        shelf.SetCornerRadiusAll(5);
        shelf.SetContentMarginAll(4f);
        strip.AddThemeStyleboxOverride("panel", shelf);
        strip.AddChild(row);
        center.AddChild(strip);
        return center;
    }

    /// <summary>
    /// A side wing with fixed horizontal margins.
    /// </summary>
    private static MarginContainer Wing()
    {
        MarginContainer wing = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The margins are uneven, 16 px on the left and 12 px on the right.
        wing.AddThemeConstantOverride("margin_left", 16);
        wing.AddThemeConstantOverride("margin_right", 12);
        return wing;
    }

    private static VBoxContainer WingColumn()
    {
        // Fills its wing in both directions and centres its children vertically. It ignores the
        // mouse so it never blocks clicks on the play area.
        VBoxContainer column = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        return column;
    }

    private static Label SideCaption(string text, Color color)
    {
        Label caption = new()
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The caption is a small 11 pt label, left aligned, in the colour the caller passes.
        caption.AddThemeFontSizeOverride("font_size", 11);
        caption.AddThemeColorOverride("font_color", color);
        return caption;
    }

    /// <summary>
    /// Lay out the action well: the stacked skill rows over the case row, the orbs,
    /// the level medal and the experience groove.
    /// </summary>
    private void LayoutWell()
    {
        // Nothing is placed until the well exists, so calling this early does nothing.
        if (actionWell == null)
        {
            return;
        }
        // Skill rows stack above the case row. Example: barsShown 3 gives stack 2, topBar 34 +
        // 2*52 = 138 and baseTop 136. barsShown 0 or 1 gives stack 0, topBar 34 and no skill rows.
        int stack = Mathf.Max(0, barsShown - 1);
        const int barH = 52;
        // The height counts only the gaps between rows: 2 rows are 2 slots plus 1 gap.
        int stackH = stack == 0 ? 0 : stack * ActionSlotSize + (stack - 1) * ActionGap;
        const int top = 34;
        int topBar = top + stack * barH;
        int baseTop = topBar - 2;
        // Always 2, because baseTop is topBar minus 2, so the case row starts 2 px into the base.
        int caseY = topBar - baseTop;
        int baseH = caseY + ActionSlotSize + 1 + ActionBottomPad;
        // This works out to topBar + ActionSlotSize + 1 + ActionBottomPad. The well grows by 52
        // for each extra skill row.
        int natural = baseTop + baseH;

        actionWell.CustomMinimumSize = new Vector2(ActionBaseWidth, natural);
        actionWell.Size = new Vector2(ActionBaseWidth, natural);
        actionWell.ColumnX = ActionOrb;
        actionWell.ColumnW = ActionColumn;
        actionWell.BaseTop = baseTop;
        // Trays are rebuilt from scratch, giving stack + 1 strips: one per skill row and one for
        // the case row. Each is 6 px wider and 2 px taller than its row and starts 3 px above it.
        actionWell.Trays.Clear();
        for (int i = 0; i < stack; i++)
        {
            actionWell.Trays.Add(new Rect2(155f, top + i * barH - 3, ActionSlotsWidth + 6, barH + 2));
        }
        actionWell.Trays.Add(new Rect2(155f, topBar - 3, ActionSlotsWidth + 6, barH + 2));

        // The level medal and the experience groove along the top.
        const float grooveMidY = 14f;
        const float medalX = 144f;
        const float grooveLeft = medalX + ActionMedal - 2f;
        // The groove runs from just past the medal to 8 px short of the right orb's left edge.
        float grooveRight = ActionOrb + ActionColumn - 8;
        actionWell.Groove = new Rect2(
            grooveLeft, grooveMidY - 7f, grooveRight - grooveLeft, 14f);
        actionWell.QueueRedraw();

        if (levelMedal != null)
        {
            // The medal is 44 high and raised by 22 from grooveMidY, so its centre lines up with
            // the groove.
            levelMedal.Position = new Vector2(medalX, grooveMidY - 22f);
            levelMedal.Size = new Vector2(ActionMedal, ActionMedal);
            levelMedal.QueueRedraw();
        }
        if (expMeter != null)
        {
            // The meter sits inside the groove, inset 3 px on each side, and is 10 high (y 9 to
            // 19), so it shares the groove's centre line.
            expMeter.Position = new Vector2(grooveLeft + 3f, grooveMidY - 5f);
            expMeter.Size = new Vector2(grooveRight - grooveLeft - 6f, 10f);
            expMeter.QueueRedraw();
        }

        // The skill rows sit between the orbs.
        if (skillBox != null)
        {
            // x 158 is the tray x of 155 plus the 3 px inset the tray width allows for.
            skillBox.Position = new Vector2(155f + 3f, top);
            skillBox.CustomMinimumSize = new Vector2(ActionSlotsWidth, stackH);
            skillBox.Size = new Vector2(ActionSlotsWidth, stackH);
            // With no stacked rows the box is hidden rather than left at zero height.
            skillBox.Visible = stack > 0;
            skillBox.QueueSort();
        }
        if (caseSlotHost != null)
        {
            caseSlotHost.Position = new Vector2(155f + 3f, topBar);
            caseSlotHost.CustomMinimumSize = new Vector2(ActionSlotsWidth, ActionSlotSize);
            caseSlotHost.Size = new Vector2(ActionSlotsWidth, ActionSlotSize);
        }

        // The side columns start 1 px below the case row's top.
        int colY = topBar + 1;
        if (actionLeft != null)
        {
            actionLeft.Position = new Vector2(0, colY);
            actionLeft.Size = new Vector2(ActionOrb, ActionSlotSize);
            (actionLeft as Container)?.QueueSort();
        }
        if (actionRight != null)
        {
            // The right column starts where the centre column ends: ActionOrb + ActionColumn.
            actionRight.Position = new Vector2(ActionOrb + ActionColumn, colY);
            actionRight.Size = new Vector2(ActionOrb, ActionSlotSize);
            (actionRight as Container)?.QueueSort();
        }
        Vector2 globeSize = new(ActionOrb, ActionOrb);
        // The orb is placed so that its bottom edge rests at baseTop + ActionSeat. Both orbs share
        // this top.
        float orbTop = baseTop + ActionSeat - ActionOrb;
        if (healthOrb != null)
        {
            healthOrb.Position = new Vector2(0f, orbTop);
            healthOrb.Size = globeSize;
        }
        if (manaOrb != null)
        {
            // The mana orb is flush with the well's right edge.
            manaOrb.Position = new Vector2(ActionBaseWidth - ActionOrb, orbTop);
            manaOrb.Size = globeSize;
        }
    }

    private static Control HeadIcon(Texture2D texture)
    {
        // A fixed 42x26 cell centres an 18 px icon in its seat, so header icons line up whatever
        // their texture size.
        CenterContainer slot = new() { CustomMinimumSize = new Vector2(42f, 26f) };
        slot.AddChild(StatIcon(texture, 18));
        return slot;
    }

    private static TextureRect IconBox(Texture2D texture, int size)
    {
        // IgnoreSize lets the minimum size, not the texture, set the box size. KeepAspectCentered
        // scales the texture without distortion.
        return new TextureRect
        {
            Texture = texture,
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    private static Control StatIcon(Texture2D texture, int size)
    {
        // The seat is 6 px larger than the icon on each axis, leaving room for the 1 px border and
        // the 2 px content margin.
        PanelContainer slot = new()
        {
            CustomMinimumSize = new Vector2(size + 6, size + 6),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        StyleBoxFlat seat = new()
        {
            BgColor = new Color(0.07f, 0.055f, 0.04f, 0.94f),
            BorderColor = new Color(0.46f, 0.34f, 0.16f, 0.75f),
        };
        seat.SetBorderWidthAll(1);
        seat.SetCornerRadiusAll(3);
        seat.SetContentMarginAll(2);
        slot.AddThemeStyleboxOverride("panel", seat);
        slot.AddChild(IconBox(texture, size));
        return slot;
    }

    private Button MenuButton(string text, string id)
    {
        // The tooltip repeats the text so the label still shows if the button is drawn narrower
        // than its text.
        Button b = new()
        {
            Text = text,
            TooltipText = text,
            Alignment = HorizontalAlignment.Left,
            Icon = UiIcons.Menu(id),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        UiSkin.FitIcon(b, 18);
        b.AddThemeFontOverride("font", UiSkin.RegularFont());
        b.AddThemeFontSizeOverride("font_size", 12);
        // The lambda captures id, so each button toggles its own window.
        b.Pressed += () => Toggle(id);
        return b;
    }

    public void FocusChat()
    {
        // Without the input box there is nothing to focus, so the chat window is left as it is
        // too.
        if (chatInput == null)
        {
            return;
        }
        if (windows.TryGetValue("chat", out UiWindow w))
        {
            w.Visible = true;
            w.SetCollapsed(false, true);
            RaiseWindow(w);
        }
        chatInput.GrabFocus();
        // The caret goes to the end, so any text already typed is kept and appended to.
        chatInput.CaretColumn = chatInput.Text.Length;
    }

    public void Toggle(string id)
    {
        // Only admin accounts may open these windows.
        if (id is "libs" or "items" or "staff" && !adminAccount)
        {
            return;
        }
        // A player outside a guild gets the guild gate instead of the guild window. A second press
        // hides the gate; otherwise the gate is shown and an open request is still sent.
        if (id == "guild" && !InGuild)
        {
            if (guildGate != null && guildGate.Visible)
            {
                guildGate.Visible = false;
            }
            else
            {
                ShowNoGuild();
                GuildCommand?.Invoke(new() { Op = "open" });
            }
            return;
        }
        // The chat window is never hidden here. Its body collapses or expands in turn, and it is
        // raised only when it expands.
        if (id == "chat")
        {
            if (!windows.TryGetValue("chat", out UiWindow chat))
            {
                return;
            }
            chat.Visible = true;
            chat.SetCollapsed(!chat.Collapsed, true);
            if (!chat.Collapsed)
            {
                RaiseWindow(chat);
            }
            return;
        }
        if (!windows.TryGetValue(id, out UiWindow w))
        {
            return;
        }
        // Other windows flip their visibility. Closing stops here, so the open steps below and the
        // raise run only when a window appears.
        w.Visible = !w.Visible;
        if (!w.Visible)
        {
            return;
        }
        if (id == "libs")
        {
            FillLibraryFolders();
        }
        if (id == "guild")
        {
            GuildCommand?.Invoke(new() { Op = "open" });
        }
        if (id == "group")
        {
            // Focus the invite box so a name can be typed right away.
            groupInvite?.GrabFocus();
        }
        if (id == "friends")
        {
            FriendCommand?.Invoke(new() { Op = "open" });
        }
        if (id == "rank")
        {
            AskRanks();
        }
        if (id == "character")
        {
            // Opened by hand, the window shows the equipment page again.
            ShowCharacterPage("equip");
        }
        RaiseWindow(w);
    }

    private void BuildChat()
    {
        UiWindow window = Window("chat", "Chat", new Vector2(420f, 248f));
        window.AllowResize();
        window.AllowCollapse();
        window.SeeThrough = true;
        window.PlateAlpha = UiLook.PanelOpacity;

        // An empty initializer; the flow container is set up by the calls that follow.
        HFlowContainer tabs = new()
        {
            // Wrap instead of shrinking, so every tab stays clickable however
            // narrow the window gets.
        };
        tabs.AddThemeConstantOverride("h_separation", 2);
        tabs.AddThemeConstantOverride("v_separation", 0);
        tabs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        window.Body.AddChild(tabs);
        // Clearing first means a rebuild holds only the new tab buttons.
        chatTabs.Clear();
        foreach (string kind in ChatKinds)
        {
            Button tab = new() { Text = ChatTabLabel(kind) };
            tab.TooltipText = kind == "all"
                ? "All. Right click to hide kinds from this view."
                : ChatTabLabel(kind);
            // Tabs never take keyboard focus, so clicking one leaves focus in the chat input.
            tab.FocusMode = Control.FocusModeEnum.None;
            tab.Flat = true;
            UiSkin.PaintChatTab(tab, kind == chatFilter);
            // Each pass of the foreach gets its own kind variable, so every lambda selects its own
            // tab's kind.
            tab.Pressed += () => SelectChat(kind);
            if (kind == "all")
            {
                // Only the all tab takes a right click. It opens the filter menu, and AcceptEvent
                // stops the click from reaching other controls.
                tab.GuiInput += (InputEvent ev) =>
                {
                    if (ev is InputEventMouseButton mouse
                        && mouse.Pressed && mouse.ButtonIndex == MouseButton.Right)
                    {
                        OpenAllFilterMenu(tab);
                        tab.AcceptEvent();
                    }
                };
            }
            chatTabs[kind] = tab;
            tabs.AddChild(tab);
        }

        MarginContainer pad = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        pad.AddThemeConstantOverride("margin_left", 8);
        pad.AddThemeConstantOverride("margin_right", 8);
        pad.AddThemeConstantOverride("margin_top", 8);
        pad.AddThemeConstantOverride("margin_bottom", 6);
        window.Body.AddChild(pad);
        VBoxContainer content = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 6);
        pad.AddChild(content);

        chatLog = new RichTextLabel
        {
            BbcodeEnabled = true,
            ScrollFollowing = true,
            CustomMinimumSize = new Vector2(0, 120),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FitContent = false,
        };
        // All five font slots get the same regular font, so BBCode bold, italic or mono markup
        // keeps one face.
        Font chatBody = UiSkin.RegularFont();
        chatLog.AddThemeFontOverride("normal_font", chatBody);
        chatLog.AddThemeFontOverride("bold_font", chatBody);
        chatLog.AddThemeFontOverride("italics_font", chatBody);
        chatLog.AddThemeFontOverride("bold_italics_font", chatBody);
        chatLog.AddThemeFontOverride("mono_font", chatBody);
        chatLog.AddThemeFontSizeOverride("normal_font_size", 13);
        chatLog.AddThemeFontSizeOverride("bold_font_size", 13);
        chatLog.AddThemeColorOverride("default_color", UiSkin.Ink);
        content.AddChild(chatLog);
        chatInput = new LineEdit
        {
            PlaceholderText = "Say, ! shout, /name whisper",
        };
        UiSkin.PaintField(chatInput);
        // The field is cleared and unfocused before the text is checked, so even a blank submit
        // leaves the box. The line is null-guarded and trimmed, and only non-empty text is sent.
        chatInput.TextSubmitted += (line) =>
        {
            chatInput.Text = "";
            chatInput.ReleaseFocus();
            string text = (line ?? "").Trim();
            if (text.Length == 0)
            {
                return;
            }
            SaySubmitted?.Invoke(text);
        };
        content.AddChild(chatInput);

        // Centred near the top so notices stay clear of the corner HUD.
        bannerLabel = new Label
        {
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ZIndex = 40,
        };
        bannerLabel.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        // Anchored at the top centre, the offsets give a box 760 wide and 68 high, from 28 to 96
        // px below the top edge.
        bannerLabel.OffsetLeft = -380;
        bannerLabel.OffsetRight = 380;
        bannerLabel.OffsetTop = 28;
        bannerLabel.OffsetBottom = 96;
        bannerLabel.AddThemeFontSizeOverride("font_size", 22);
        bannerLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        bannerLabel.AddThemeConstantOverride("outline_size", 6);
        play.AddChild(bannerLabel);
    }

    // MARK: character

    private void BuildCharacter()
    {
        // The doll is 264x340. The body needs 28 px more width and 140 px more height, 292x480,
        // for the name, the weight rows and the slots.
        Vector2 doll = new(264f, 340f);
        dollSize = doll;
        Vector2 content = new(doll.X + 28, doll.Y + 140);

        UiWindow window = Window("character", "Character", content, collapsible: true);
        // The window is grown only when it came out shorter than the content.
        if (window.Size.Y < content.Y)
        {
            window.CustomMinimumSize = content;
            window.Size = content;
        }
        window.Visible = false;

        nameLabel = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        nameLabel.AddThemeColorOverride("font_color", UiSkin.Ink);
        window.Body.AddChild(nameLabel);

        VBoxContainer weights = new();
        weights.AddThemeConstantOverride("separation", 2);
        characterCarry = WeightRow(weights, "Bag");
        characterWear = WeightRow(weights, "Wear");
        characterHand = WeightRow(weights, "Hand");
        window.Body.AddChild(weights);

        equipPage = new Control { CustomMinimumSize = new Vector2(doll.X + 12, doll.Y), ClipContents = false };
        // Clipping is off on the page, the window and its body, so the padded doll stage placed at
        // -180,-180 can draw beyond the page edges.
        window.ClipContents = false;
        window.Body.ClipContents = false;
        window.Body.AddChild(equipPage);
        Panel stage = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        StyleBoxFlat floor = new() { BgColor = new Color(0.03f, 0.025f, 0.02f, 1f) };
        floor.SetCornerRadiusAll(8);
        stage.AddThemeStyleboxOverride("panel", floor);
        stage.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        equipPage.AddChild(stage);

        // The stage is 624x700: the doll plus 180 px of padding on every side.
        Vector2 stageSize = doll + new Vector2(360, 360);
        SubViewport stageView = new()
        {
            TransparentBg = true,
            Size = new Vector2I((int)stageSize.X, (int)stageSize.Y),
            HandleInputLocally = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenParentVisible,
            UseHdr2D = true,
        };
        stateDoll = new StateDoll
        {
            // Shift the render by the padding so the doll keeps its place.
            PagePad = new Vector2(180, 180),
        };
        stageView.AddChild(stateDoll);
        SubViewportContainer framing = new()
        {
            Position = new Vector2(-180, -180),
            CustomMinimumSize = stageSize,
            Size = stageSize,
            Stretch = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ClipContents = false,
        };
        framing.AddChild(stageView);
        equipPage.AddChild(framing);

        // The worn slots line the margins around the doll.
        swordButton = EquipSlot("weapon", "Weapon", new Vector2(84, 6));
        dressButton = EquipSlot("armour", "Armour", new Vector2(132, 6));
        EquipSlot("mount", "Mount", new Vector2(224, SlotRow(0)));
        helmetButton = EquipSlot("helmet", "Helmet", new Vector2(224, SlotRow(1)));
        necklaceButton = EquipSlot("necklace", "Necklace", new Vector2(224, SlotRow(2)));
        EquipSlot("torch", "Torch", new Vector2(224, SlotRow(3)));
        braceletButton = EquipSlot("bracelet", "Bracelet", new Vector2(12, SlotRow(4)));
        EquipSlot("bracelet2", "Bracelet", new Vector2(224, SlotRow(4)));
        ringButton = EquipSlot("ring", "Ring", new Vector2(12, SlotRow(5)));
        EquipSlot("ring2", "Ring", new Vector2(224, SlotRow(5)));
        EquipSlot("amulet", "Amulet", new Vector2(12, SlotRow(6)));
        EquipSlot("boots", "Boots", new Vector2(65, SlotRow(6)));
        EquipSlot("belt", "Belt", new Vector2(118, SlotRow(6)));
        EquipSlot("stone", "Stone", new Vector2(171, SlotRow(6)));
        EquipSlot("poison", "Poison", new Vector2(224, SlotRow(6)));

        // A small button opens the attribute drawer.
        Button attributes = new()
        {
            Position = new Vector2(12, 6),
            TooltipText = "Attributes",
            Icon = UiIcons.DefenceMark(),
            CustomMinimumSize = new Vector2(28, 28),
        };
        UiSkin.FitIcon(attributes, 18);
        attributes.Pressed += ToggleStats;
        equipPage.AddChild(attributes);
        // This must run after dollSize is set above, since the drawer's scroll height is taken
        // from it.
        BuildStatsDrawer();

        // Only the equipment page starts visible; the status, state and socket pages are added
        // hidden.
        statusPage = new Control { Visible = false };
        window.Body.AddChild(statusPage);
        sheetLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        sheetLabel.AddThemeFontSizeOverride("font_size", 12);
        statusPage.AddChild(sheetLabel);

        statePage = new Control { Visible = false };
        window.Body.AddChild(statePage);
        Label statePlaceholder = new() { Text = "No state effects.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        statePlaceholder.AddThemeColorOverride("font_color", UiSkin.Dim);
        statePage.AddChild(statePlaceholder);
        skillPage = new VBoxContainer { Visible = false };
        skillPage.AddThemeConstantOverride("separation", 6);
        window.Body.AddChild(skillPage);
        skillPage.AddChild(new Label { Text = "Sockets" });
        skillPick = new OptionButton();
        // The picker reports the item id at the chosen index, not the index itself, because the
        // two can differ.
        skillPick.ItemSelected += (long index) => SkillPicked?.Invoke(skillPick.GetItemId((int)index));
        skillPage.AddChild(skillPick);
        skillInfo = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        skillPage.AddChild(skillInfo);
        Button open = new() { Text = "Open socket" };
        open.Pressed += () => OpenSocketPressed?.Invoke();
        skillPage.AddChild(open);
        gems = new VBoxContainer();
        ScrollContainer socketScroll = new() { CustomMinimumSize = new Vector2(0, 160) };
        socketScroll.AddChild(gems);
        skillPage.AddChild(socketScroll);
        // This runs after every slot button exists.
        ShowWorn(null, null);
    }

    /// <summary>
    /// One weight row: the caption, then the meter.
    /// </summary>
    private static ExpMeter WeightRow(VBoxContainer parent, string title)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 6);
        Label caption = new()
        {
            Text = title,
            CustomMinimumSize = new Vector2(44, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        caption.AddThemeFontSizeOverride("font_size", 12);
        caption.AddThemeColorOverride("font_color", UiSkin.Dim);
        row.AddChild(caption);
        ExpMeter meter = new()
        {
            // An unbroken weight bar that answers its own tooltip.
            Segments = false,
            CustomMinimumSize = new Vector2(48, 10),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Ink = new Color(0.42f, 0.72f, 0.32f, 1f),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        row.AddChild(meter);
        parent.AddChild(row);
        return meter;
    }

    /// <summary>
    /// Weighs the bag, the worn pieces and the hand against their caps for the class and level,
    /// on the bar's bag chip and the character page. A bag over its cap is Overburdened.
    /// </summary>
    private void RefreshCarry()
    {
        ItemText.Wearer wearer = LocalWearer();
        int bag = 0;
        // Free cells start at the bag cell count, which is 0 if no cells exist yet. Each
        // unequipped item takes one cell. Example: 12 cells and 5 bag items leave 7.
        int free = bagCells?.Length ?? 0;
        foreach (var it in shownItems)
        {
            // Null entries and items with any Equipped value do not count toward the bag weight.
            if (it == null || !string.IsNullOrEmpty(it.Equipped)) continue;
            bag += ItemText.CarryOf(it, shownData);
            free--;
        }
        // Without data, the cap falls back to a level-only cap.
        int bagMax = shownData?.WeightCap(playerClass, "bag", playerLevel) ?? ItemText.CarryCap(playerLevel);
        // The check is strict, so a bag exactly at its cap is not Overburdened.
        Overburdened = bag > bagMax;
        // The count is clamped at 0, so more items than cells never shows a negative number.
        if (bagFreeLabel != null) bagFreeLabel.Text = Mathf.Max(0, free).ToString();
        Weigh(weightMeter, bag, bagMax);
        Weigh(characterCarry, bag, bagMax);
        Weigh(characterWear, wearer.WearUsed, wearer.WearMax);
        Weigh(characterHand, wearer.HandUsed, wearer.HandMax);
    }

    private static void Weigh(ExpMeter meter, int used, int max)
    {
        if (meter == null) return;
        // A max of 0 gives a ratio of 0 instead of a division by zero. Example: used 30 of max 40
        // gives 0.75 and the tooltip "30 / 40". An over-cap load gives a ratio above 1.
        meter.Ratio = max > 0 ? (float)used / max : 0f;
        meter.TooltipText = $"{used} / {max}";
    }

    /// <summary>
    /// The y of slot row 0 to 6 down the sides of the doll.
    /// </summary>
    private static float SlotRow(int row) => SlotTop(row);

    /// <summary>
    /// This only flips the flag; SyncStatsDrawer picks up the change.
    /// </summary>
    private void ToggleStats() => statsOpen = !statsOpen;

    /// <summary>
    /// The attribute drawer: the average item level over the stat groups. It hangs off the play
    /// layer beside the character window, like the library's preview.
    /// </summary>
    private void BuildStatsDrawer()
    {
        // Stop keeps clicks on the drawer from passing through to the play area behind it.
        statsDrawer = new PlatePanel(8) { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        VBoxContainer sheet = new();
        sheet.AddThemeConstantOverride("separation", 4);
        statsDrawer.AddChild(sheet);
        avgLevelLabel = new Label { Text = "Avg item level 1" };
        avgLevelLabel.AddThemeFontSizeOverride("font_size", 13);
        avgLevelLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        sheet.AddChild(avgLevelLabel);
        // Horizontal scrolling is off, and the list is at least as tall as the doll, so long stat
        // lists scroll vertically only.
        ScrollContainer scroll = new()
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(260, dollSize.Y),
        };
        statsColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        statsColumn.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(statsColumn);
        sheet.AddChild(scroll);
        AddStatSheet(statsColumn, statRows, elementRows);
        // The drawer belongs to the play layer rather than the window, so the window's layout
        // never moves or clips it.
        play.AddChild(statsDrawer);
    }

    /// <summary>
    /// Shows the open drawer against the character window's right edge while the window shows its
    /// equipment page.
    /// </summary>
    private void SyncStatsDrawer(double delta)
    {
        // There is nothing to sync until both the drawer and the character window exist.
        if (statsDrawer == null || !windows.TryGetValue("character", out UiWindow win)) return;
        // The drawer shows only if it is toggled open and the window is visible, expanded and on
        // its equipment page. Switching to another page hides it without clearing the toggle.
        bool want = statsOpen && win.Visible && !win.Collapsed && equipPage.Visible;
        // Raised when it appears, with the action bar still on top.
        if (want && !statsDrawer.Visible)
        {
            // The move happens only when the drawer appears, not every frame, so it does not keep
            // jumping above windows raised later.
            play.MoveChild(statsDrawer, play.GetChildCount() - 1);
            KeepActionBarOnTop();
        }
        statsDrawer.Visible = want;
        // The position is set again on every call while shown, 8 px right of the window with its
        // top aligned, so the drawer follows a dragged window.
        if (want) statsDrawer.Position = new Vector2(win.Position.X + win.Size.X + 8f, win.Position.Y);
    }

    /// <summary>
    /// A worn slot: an inset seat with a tooltip, wired to wear and put away items.
    /// </summary>
    private Button EquipSlot(string slot, string tip, Vector2 at)
    {
        Button slotButton = new()
        {
            Position = at,
            TooltipText = tip + ". Right click a matching item to wear it. Right click here to put it away.",
        };
        UiSkin.PaintSlot(slotButton, 40);
        // The slot id is stored as metadata on the button so input handlers can read which slot it
        // is.
        slotButton.SetMeta("slot", slot);
        WireWorn(slotButton, slot);
        // The button is a child of the equipment page, so the given position is relative to the
        // page.
        equipPage.AddChild(slotButton);
        return slotButton;
    }

    private void CycleEnchant()
    {
        // The index wraps around: after the last choice it returns to 0.
        enchantIndex = (enchantIndex + 1) % EnchantChoices.Length;
        if (enchantButton != null)
        {
            enchantButton.Text = "Enchant: " + EnchantChoices[enchantIndex].Item2;
        }
        // When an item is selected, its detail is redrawn so it reflects the new enchant choice.
        if (itemChoices != null && itemChoices.GetSelectedItems().Length > 0)
        {
            ShowItemDetail(itemChoices.GetSelectedItems()[0]);
        }
    }
}
