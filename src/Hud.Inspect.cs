using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MirNext.Protocol;

namespace MirNext;

/// <summary>
/// The interface: a row of orbs, a chat box, and the bags window. Built in
/// code rather than in the scene file, so it can be changed as easily as the
/// rest of the client. The world reports what it knows through plain method
/// calls and reads back what the player has asked for.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// Builds the inspect window the first time it is needed.
    void EnsureInspect()
    {
        // Built once; later calls find the window and do nothing.
        if (inspectWindow != null) return;
        var doll = new Vector2(264, 340);
        // Window size: the doll page plus the stat sheet beside it.
        var windowSize = new Vector2(doll.X + 12 + 16 + 260 + 48, doll.Y + 156);
        inspectWindow = Window("inspect", "Character", windowSize);
        inspectWindow.Visible = false;
        inspectWindow.AllowResize(Vector2.Zero);

        // Name, level and class above the doll.
        inspectHead = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 22),
        };
        inspectHead.AddThemeFontSizeOverride("font_size", 13);
        inspectHead.AddThemeColorOverride("font_color", UiSkin.Gold);
        inspectWindow.Body.AddChild(inspectHead);
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 12);
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // Doll beside its slot frames on a page of its own.
        inspectPage = new Control
        {
            CustomMinimumSize = new Vector2(doll.X + 12, doll.Y),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            ClipContents = false,
        };
        body.AddChild(inspectPage);
        var frameHolder = new Panel
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var frameSkin = new StyleBoxFlat { BgColor = new Color(0.03f, 0.025f, 0.02f) };
        frameSkin.SetCornerRadiusAll(8);
        frameHolder.AddThemeStyleboxOverride("panel", frameSkin);
        frameHolder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        inspectPage.AddChild(frameHolder);
        // Its own viewport, oversized so the character is not cut off at the
        // page's border.
        var viewportSize = doll + new Vector2(360, 360);
        // The viewport is the page plus 360 each way, 624 by 700 for a 264 by 340 doll, so a
        // character drawn past the page edge still renders.
        var viewport = new SubViewport
        {
            TransparentBg = true,
            Size = new Vector2I((int)viewportSize.X, (int)viewportSize.Y),
            HandleInputLocally = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            UseHdr2D = true,
        };
        // PagePad of 180 matches half the 360 added to the viewport, so the doll draws where it
        // would on an unpadded page.
        inspectDoll = new StateDoll { PagePad = new Vector2(180, 180) };
        viewport.AddChild(inspectDoll);
        // Shifting the container by the same 180 lines the padded viewport back up with the page;
        // change one of these numbers and the doll slides off its slot frames.
        var dollFrame = new SubViewportContainer
        {
            Position = new Vector2(-180, -180),
            CustomMinimumSize = viewportSize,
            Size = viewportSize,
            Stretch = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        dollFrame.AddChild(viewport);
        // Added after the frame panel and before the slots, so the doll draws over the dark frame
        // and under the slot buttons.
        inspectPage.AddChild(dollFrame);
        // The slot rows of the character page.
        static float RowY(int row) => SlotRow(row);
        InspectSlot("weapon", "Weapon", new Vector2(84, 6));
        InspectSlot("armour", "Armour", new Vector2(132, 6));
        InspectSlot("mount", "Mount", new Vector2(224, RowY(0)));
        InspectSlot("helmet", "Helmet", new Vector2(224, RowY(1)));
        InspectSlot("necklace", "Necklace", new Vector2(224, RowY(2)));
        InspectSlot("torch", "Torch", new Vector2(224, RowY(3)));
        InspectSlot("bracelet", "Bracelet", new Vector2(12, RowY(4)));
        InspectSlot("bracelet2", "Bracelet", new Vector2(224, RowY(4)));
        InspectSlot("ring", "Ring", new Vector2(12, RowY(5)));
        InspectSlot("ring2", "Ring", new Vector2(224, RowY(5)));
        InspectSlot("amulet", "Amulet", new Vector2(12, RowY(6)));
        InspectSlot("boots", "Boots", new Vector2(65, RowY(6)));
        InspectSlot("belt", "Belt", new Vector2(118, RowY(6)));
        InspectSlot("stone", "Stone", new Vector2(171, RowY(6)));
        InspectSlot("poison", "Poison", new Vector2(224, RowY(6)));

        // The stat sheet beside the doll.
        var sheet = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(260, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        sheet.AddThemeConstantOverride("separation", 4);
        inspectAvg = new Label { Text = "Avg item level 1" };
        inspectAvg.AddThemeFontSizeOverride("font_size", 13);
        inspectAvg.AddThemeColorOverride("font_color", UiSkin.Gold);
        sheet.AddChild(inspectAvg);
        var stats = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(260, doll.Y - 28),
        };
        var statColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        statColumn.AddThemeConstantOverride("separation", 4);
        stats.AddChild(statColumn);
        sheet.AddChild(stats);
        AddStatSheet(statColumn, inspectStatRows, inspectElementRows);
        body.AddChild(sheet);
        inspectWindow.Body.AddChild(body);
        var inspectSize = inspectWindow.Size;
        // A window that has not been laid out yet can report a tiny size; below 80 wide its
        // minimum size is trusted instead.
        if (inspectSize.X < 80) inspectSize = inspectWindow.CustomMinimumSize;
        // The chosen size never drops below the window size worked out above, 600 by 496 for the
        // default doll.
        inspectWindow.SetChosenSize(new Vector2(Mathf.Max(inspectSize.X, windowSize.X),
            Mathf.Max(inspectSize.Y, windowSize.Y)));
        HoldOnScreen(inspectWindow);
    }

    /// <summary>
    /// Slot buttons sit at fixed positions on the doll page and carry their slot id as metadata,
    /// which is how a cell is found again.
    /// </summary>
    void InspectSlot(string slot, string tip, Vector2 at)
    {
        var cell = new Button
        {
            Position = at,
            TooltipText = tip,
            FocusMode = Control.FocusModeEnum.None,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        UiSkin.PaintSlot(cell);
        cell.SetMeta("slot", slot);
        inspectPage.AddChild(cell);
    }

    /// The stat groups of a sheet, the element table before the afflictions.
    void AddStatSheet(VBoxContainer into, List<(string Kind, Label Value)> rows, List<(string, string, Label, Label)> elements)
    {
        AddStatGroup(into, "Offense", new[] {
            "attackPower", "spellPower", "healingPower", "accuracy",
            "attackSpeed", "critChance", "critDamage" }, rows);
        AddStatGroup(into, "Defence", new[] {
            "health", "mana", "defence", "magicDefence",
            "agility", "hpRegain", "mpRegain" }, rows);
        AddStatGroup(into, "Utility", new[] { "moveSpeed", "goldFind", "potionPower" }, rows);
        AddElementTable(into, elements);
        AddStatGroup(into, "Afflictions", new[] {
            "burnChance", "freezeChance", "poisonChance", "shockChance", "bleedChance" }, rows);
    }

    /// A titled group of stat rows: icon, name and value. Each value label is kept in rows under
    /// its stat, to be filled later.
    void AddStatGroup(VBoxContainer into, string title, string[] kinds, List<(string Kind, Label Value)> rows)
    {
        into.AddChild(StatCell(title, UiSkin.Gold));
        foreach (var kind in kinds)
        {
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 6);
            line.AddChild(new TextureRect
            {
                Texture = UiIcons.ForStat(kind),
                CustomMinimumSize = new Vector2(16, 16),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
            // The name comes with the numbers, once the game data is known.
            line.AddChild(StatCell(kind, UiSkin.Dim));
            var value = StatCell("", UiSkin.Ink);
            line.AddChild(value);
            into.AddChild(line);
            rows.Add((kind, value));
        }
    }

    /// The elements as a table: damage dealt and resistance, a row for each element.
    void AddElementTable(VBoxContainer into, List<(string, string, Label, Label)> rows)
    {
        var table = new GridContainer { Columns = 3 };
        table.AddThemeConstantOverride("h_separation", 12);
        table.AddChild(StatCell("Elements", UiSkin.Gold));
        table.AddChild(StatCell("Damage", UiSkin.Dim));
        table.AddChild(StatCell("Resist", UiSkin.Dim));
        foreach (var (element, name) in EnchantChoices)
        {
            if (element == "") continue;
            var dealt = StatCell("", UiSkin.Ink);
            var resisted = StatCell("", UiSkin.Ink);
            table.AddChild(StatCell(name, UiSkin.Dim));
            table.AddChild(dealt);
            table.AddChild(resisted);
            rows.Add((element + "Damage", element + "Resist", dealt, resisted));
        }
        into.AddChild(table);
    }

    static Label StatCell(string text, Color ink)
    {
        var cell = new Label { Text = text, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        cell.AddThemeFontSizeOverride("font_size", 12);
        cell.AddThemeColorOverride("font_color", ink);
        return cell;
    }

    /// Writes a sheet's numbers: each stat from the worn items plus class growth at the level,
    /// health and mana as sent.
    void FillStats(List<(string Kind, Label Value)> rows, List<(string, string, Label, Label)> elements,
        IReadOnlyList<Item> items, string classId, int level, GameData data, int hp, int mp)
    {
        foreach (var (kind, value) in rows)
        {
            value.GetParent().GetChild<Label>(1).Text = data?.StatName(kind) ?? kind;
            value.Text = kind == "health" ? hp.ToString() : kind == "mana" ? mp.ToString()
                : StatText(items, classId, level, data, kind);
        }
        foreach (var (dealt, resist, dealtValue, resistValue) in elements)
        {
            dealtValue.Text = StatText(items, classId, level, data, dealt);
            resistValue.Text = StatText(items, classId, level, data, resist);
        }
    }

    static string StatText(IReadOnlyList<Item> items, string classId, int level, GameData data, string kind)
    {
        ItemText.Span(items, classId, data, kind, out int min, out int max);
        int grown = data?.Grown(classId, level, kind) ?? 0;
        return ItemText.FormatPair(min + grown, max + grown, data != null && data.StatPercent(kind));
    }

    string statsStamp = "";

    /// Fills the attribute drawer from the worn items, class growth at the player's level and the
    /// pools as sent. It runs every frame, so nothing is worked out while the drawer is shut or
    /// nothing it shows has changed.
    public void RefreshStats(IReadOnlyList<Item> items, string classId, GameData data, int maxHp, int maxMp)
    {
        if (statsDrawer == null || !statsDrawer.Visible) return;
        string stamp = $"{classId}|{playerLevel}|{maxHp}|{maxMp}|"
            + string.Concat(items.Where(it => !string.IsNullOrEmpty(it.Equipped)).Select(it => it.Id + it.Stats));
        if (stamp == statsStamp) return;
        statsStamp = stamp;
        avgLevelLabel.Text = "Avg item level " + ItemText.AverageItemLevel(items);
        FillStats(statRows, elementRows, items, classId, playerLevel, data, maxHp, maxMp);
    }

    /// Fills the read-only Character window from a LOOK reply and shows it.
    public void ShowInspect(LookResult look)
    {
        EnsureInspect();
        var items = look.Items;
        inspectHead.Text = $"{look.Name}  Lv {look.Level}  {ClassTitle(look.ClassId)}";
        inspectAvg.Text = "Avg item level " + ItemText.AverageItemLevel(items);
        FillStats(inspectStatRows, inspectElementRows, items, look.ClassId, look.Level, shownData, look.MaxHp, look.MaxMp);
        foreach (var child in inspectPage.GetChildren())
        {
            if (child is not Button cell || !cell.HasMeta("slot")) continue;
            string slot = cell.GetMeta("slot").AsString();
            var item = Worn(items, slot);
            UiSkin.SetPicture(cell, item == null ? GreyGhost(GhostImage(slot)) : ItemTexture(item));
            cell.Modulate = item == null ? Colors.White : GradeLook.Tint(ItemText.Grade(item.Stats));
            // Another's items are not in the bag the item card reads, so their tip is plain text.
            cell.TooltipText = item == null ? ItemText.EmptySlot(slot).Name
                : (item.Name + "\n" + ItemText.Tooltip(item.Stats, shownData)).TrimEnd();
        }
        // Dressed as the player's own doll is: the female armour picture and the class's own
        // weapon where the item base has them.
        bool female = look.Gender == "female";
        var armour = Worn(items, "armour");
        var weapon = Worn(items, "weapon");
        ItemBaseRow armourBase = shownData?.BaseOf("", armour?.Name);
        ClassLook shaped = null;
        shownData?.BaseOf("", weapon?.Name)?.Classes?.TryGetValue(look.ClassId, out shaped);
        inspectDoll.SetFigure(female, look.ClassId == "assassin");
        inspectDoll.ShowGear(armour != null,
            weapon == null ? null : (shaped?.Shape > 0 ? shaped.Shape : weapon.Shape).ToString("00"),
            weapon == null ? 0 : shaped?.Image > 0 ? shaped.Image : weapon.Image,
            armour == null ? 0 : female && armourBase?.ImageFemale > 0 ? armourBase.ImageFemale : armour.Image);
        inspectDoll.SetGlow(ItemText.ElementOf(weapon) ?? "");
        ShowWindow("inspect");
    }

    void BuildFriends()
    {
        var win = Window("friends", "Friends", new Vector2(360, 320));
        win.DressContent();
        win.Visible = false;
        friendsBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        friendsBox.AddThemeConstantOverride("separation", 8);
        var scroller = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 240), SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        scroller.AddChild(friendsBox);
        win.Body.AddChild(scroller);
        HoldOnScreen(win);
    }

    /// Whether the player already has this one befriended.
    bool HasFriend(string name) => friendNames.Contains(name ?? "");

    /// Starts a whisper in the chat box, in its "/name " form.
    void WhisperTo(string name)
    {
        if (chatInput == null) return;
        chatInput.Text = "/" + name + " ";
        FocusChat();
    }

    /// The player menu: befriend or unfriend, look at the character, invite to the group.
    public void ShowPlayerMenu(ulong id, string name, Vector2 at)
    {
        bool friend = HasFriend(name);
        var menu = new PopupMenu();
        AddChild(menu);
        menu.AddItem(friend ? "Remove friend" : "Add friend", 1);
        menu.AddItem("Inspect", 2);
        menu.AddItem("Invite to group", 3);
        menu.IdPressed += (pick) =>
        {
            if (pick == 1) FriendCommand?.Invoke(new() { Op = friend ? "remove" : "add", Name = name });
            else if (pick == 2) LookPressed?.Invoke(id);
            else if (pick == 3) GroupInvitePressed?.Invoke(name);
        };
        PopMenu(menu, new Vector2I((int)at.X, (int)at.Y));
    }

    /// Refills the friends list.
    public void ShowFriends(FriendState state)
    {
        // The name set is emptied before the null check, so HasFriend answers false for everyone
        // if the list was never built.
        friendNames.Clear();
        if (friendsBox == null) return;
        // QueueFree removes the old rows at the end of the frame, so the new rows are added beside
        // them until then.
        foreach (var child in friendsBox.GetChildren()) child.QueueFree();
        if (state == null || state.Rows.Count == 0)
        {
            var empty = new Label
            {
                Text = "No friends yet. Ctrl+right-click a player to add one.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            empty.AddThemeFontSizeOverride("font_size", 12);
            empty.AddThemeColorOverride("font_color", UiSkin.Dim);
            friendsBox.AddChild(empty);
        }
        else foreach (var row in state.Rows)
        {
            var friendName = row.Name ?? "";
            // Empty names still get a row but never count as befriended.
            if (friendName.Length > 0) friendNames.Add(friendName);
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 6);
            var nameLabel = new Label
            {
                Text = friendName,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 12);
            nameLabel.AddThemeColorOverride("font_color", UiSkin.Ink);
            var status = new Label
            {
                Text = row.Online ? "Online" : "Offline",
                CustomMinimumSize = new Vector2(64, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            status.AddThemeFontSizeOverride("font_size", 12);
            status.AddThemeColorOverride("font_color",
                row.Online ? new Color(0.45f, 0.82f, 0.48f) : UiSkin.Dim);
            var invite = new Button { Text = "Invite" };
            invite.AddThemeFontSizeOverride("font_size", 11);
            // Each row's buttons capture its own name, so pressing Invite or Whisper uses the row
            // it sits on.
            invite.Pressed += () => GroupInvitePressed?.Invoke(friendName);
            var whisper = new Button { Text = "Whisper" };
            whisper.AddThemeFontSizeOverride("font_size", 11);
            whisper.Pressed += () => WhisperTo(friendName);
            line.AddChild(nameLabel);
            line.AddChild(status);
            line.AddChild(invite);
            line.AddChild(whisper);
            friendsBox.AddChild(line);
        }
    }

    public event Action RankPressed;
    // ---- Rankings ----
    void BuildRankings()
    {
        var win = Window("rank", "Rankings", new Vector2(560, 480));
        win.DressContent();
        win.AllowResize(Vector2.Zero);
        win.Visible = false;
        var refresh = win.AddHeaderButton(UiIcons.Mark("rank"), "Refresh rankings");
        refresh.Pressed += AskRanks;
        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 4);
        // AllowUnpress off keeps exactly one tab pressed, so a filter is always chosen.
        var group = new ButtonGroup { AllowUnpress = false };
        // The empty class id means no filter; it is the only tab pressed at the start.
        AddRankFilter(filters, group, "All", "", true);
        AddRankFilter(filters, group, "Warrior", "warrior", false);
        AddRankFilter(filters, group, "Wizard", "wizard", false);
        AddRankFilter(filters, group, "Taoist", "taoist", false);
        AddRankFilter(filters, group, "Assassin", "assassin", false);
        AddRankFilter(filters, group, "Archer", "archer", false);
        win.Body.AddChild(filters);
        win.Body.AddChild(RankHead());
        var scroller = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        rankList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        rankList.AddThemeConstantOverride("separation", 2);
        scroller.AddChild(rankList);
        win.Body.AddChild(scroller);
        HoldOnScreen(win);
        // Painting at once leaves the window with the empty-list text rather than a blank area.
        PaintRanks();
    }

    /// One tab of the class filter. Every tab names its class even at the
    /// narrowest width, and the row shares the window, so six of them fill it.
    void AddRankFilter(HBoxContainer row, ButtonGroup group, string label, string classId, bool on)
    {
        var tab = new Button
        {
            Text = label,
            ToggleMode = true,
            ButtonGroup = group,
            ButtonPressed = on,
            FocusMode = Control.FocusModeEnum.None,
            ClipText = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        tab.AddThemeFontSizeOverride("font_size", 12);
        tab.AddThemeColorOverride("font_color", UiSkin.Ink);
        tab.AddThemeColorOverride("font_pressed_color", UiSkin.Gold);
        var pressed = UiSkin.Slot();
        pressed.BorderColor = UiSkin.Gold;
        tab.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        tab.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        tab.AddThemeStyleboxOverride("pressed", pressed);
        tab.AddThemeStyleboxOverride("hover_pressed", pressed);
        tab.Pressed += () =>
        {
            // The group clears the one that gives way, so reacting to every
            // press would repaint for the tab it is about to switch off.
            if (!tab.ButtonPressed) return;
            rankFilter = classId;
            PaintRanks();
        };
        row.AddChild(tab);
    }

    /// The column captions, drawn over the same widths the lines use so they
    /// sit over the numbers as well as over the words.
    static HBoxContainer RankHead()
    {
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        head.AddChild(RankCaption("#", 36, UiSkin.Dim));
        var name = RankCaption("Name", 0, UiSkin.Dim);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(name);
        head.AddChild(RankCaption("Class", 88, UiSkin.Dim));
        head.AddChild(RankCaption("Level", 48, UiSkin.Dim));
        return head;
    }

    static Label RankCaption(string text, float width, Color color)
    {
        var label = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (width > 0) label.CustomMinimumSize = new Vector2(width, 0);
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// Asks for the table the window is about to show.
    public void AskRanks()
    {
        // The waiting flag lets an empty list read as loading instead of as having no characters.
        rankWaiting = true;
        // With nothing shown yet, the list says it is loading while the board
        // comes down.
        if (rankRows.Count == 0) PaintRanks();
        RankPressed?.Invoke();
    }

    /// Takes the server's table in whole and repaints.
    public void ShowRankings(RankBoard board, string selfName)
    {
        rankWaiting = false;
        rankSelf = selfName ?? "";
        // The board replaces the old rows entirely; rows with no name are dropped, so every shown
        // row has a name to compare.
        rankRows.Clear();
        if (board != null)
            foreach (var row in board.Rows)
                if (row != null && !string.IsNullOrEmpty(row.Name)) rankRows.Add(row);
        PaintRanks();
    }

    void PaintRanks()
    {
        if (rankList == null) return;
        foreach (var child in rankList.GetChildren()) child.QueueFree();
        var shown = new List<RankRow>();
        foreach (var row in rankRows)
        {
            // The filter compares class ids without regard to case, so "Warrior" and "warrior"
            // match.
            if (rankFilter.Length > 0
                && !string.Equals(row.ClassId, rankFilter, StringComparison.OrdinalIgnoreCase)) continue;
            shown.Add(row);
        }
        // Level first, then experience, then name, so the order never flickers
        // between two rows that are level with each other.
        shown.Sort((a, b) =>
        {
            var level = b.Level.CompareTo(a.Level);
            if (level != 0) return level;
            var xp = b.Xp.CompareTo(a.Xp);
            if (xp != 0) return xp;
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        if (shown.Count == 0)
        {
            var empty = new Label
            {
                Text = rankRows.Count == 0 && rankWaiting ? "Loading rankings…"
                    : rankFilter.Length == 0 ? "No characters yet."
                    : "No characters of this class.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            empty.AddThemeFontSizeOverride("font_size", 12);
            empty.AddThemeColorOverride("font_color", UiSkin.Dim);
            rankList.AddChild(empty);
            return;
        }
        // Places count from 1 in the filtered order, so a class tab renumbers its own players from
        // 1.
        for (var i = 0; i < shown.Count; i++) rankList.AddChild(RankLine(i + 1, shown[i]));
    }

    /// One stand: place, a presence light, name, class and level. The player's
    /// own row takes the gold, and a right click fetches the read-only
    /// character sheet, the same request the player list makes.
    Control RankLine(int place, RankRow row)
    {
        // The player's own row is matched by name without regard to case and takes gold over the
        // online and offline colours.
        var self = string.Equals(row.Name, rankSelf, StringComparison.OrdinalIgnoreCase);
        var ink = self ? UiSkin.Gold : row.Online ? UiSkin.Ink : UiSkin.Dim;
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 8);
        // Places 1, 2 and 3 get their own colours; every other place is dim.
        var placeColor = place switch
        {
            1 => UiSkin.Gold,
            2 => new Color(0.78f, 0.78f, 0.82f),
            3 => new Color(0.72f, 0.52f, 0.32f),
            _ => UiSkin.Dim,
        };
        line.AddChild(RankCaption(place.ToString(), 36, placeColor));
        // The presence light beside the name, green while that name is signed in.
        var nameRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        nameRow.AddThemeConstantOverride("separation", 6);
        var presence = new Label
        {
            Text = "●",
            VerticalAlignment = VerticalAlignment.Center,
            TooltipText = row.Online ? "Online" : "Offline",
        };
        presence.AddThemeFontSizeOverride("font_size", 11);
        presence.AddThemeColorOverride("font_color",
            row.Online ? new Color(0.45f, 0.82f, 0.48f) : new Color(0.45f, 0.42f, 0.36f));
        nameRow.AddChild(presence);
        var name = RankCaption(row.Name, 0, ink);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        nameRow.AddChild(name);
        line.AddChild(nameRow);
        line.AddChild(RankCaption(ClassTitle(row.ClassId), 88, ink));
        var level = RankCaption(row.Level.ToString(), 48, ink);
        level.HorizontalAlignment = HorizontalAlignment.Right;
        line.AddChild(level);
        var characterId = row.CharacterId;
        // A zero id marks a row that cannot be inspected, so it gets no cursor, tooltip or click.
        if (characterId != 0)
        {
            // The labels step out of the way so the click lands on the line.
            line.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            line.TooltipText = "Inspect";
            // Children are set to ignore the mouse before the line stops it, so a right click
            // anywhere on the row reaches its handler.
            PassClicks(line);
            line.MouseFilter = Control.MouseFilterEnum.Stop;
            line.GuiInput += (InputEvent @event) =>
            {
                if (@event is InputEventMouseButton button && button.Pressed
                    && button.ButtonIndex == MouseButton.Right)
                {
                    LookPressed?.Invoke(characterId);
                    // The event is accepted so the right click does not fall through to the world
                    // behind the window.
                    line.AcceptEvent();
                }
            };
        }
        return line;
    }

    static void PassClicks(Control node)
    {
        foreach (var child in node.GetChildren())
            if (child is Control control)
            {
                control.MouseFilter = Control.MouseFilterEnum.Ignore;
                PassClicks(control);
            }
    }
    public event Action InventoryGoldPressed;
    public event Action BankGoldPressed;
    public event Action DepositGoldPressed;
    public event Action WithdrawGoldPressed;
    public event Action<bool, int> GoldConfirmed;
    public event Action<int> GoldDropped;
    /// Tab, slot, picked up item, add to stack.
    public event Action<int, int, ulong, bool> StorageClicked;
    public event Action<int> BuySlotsPressed;
    public event Action BuyTabPressed;
    public event Action HomePressed;
    public event Action StorageClosed;

    // ---- Carrying the split gold ----

    /// Whether the cursor holds the split gold.
    public bool HoldingGold => holdingGold;
    /// Where that hold began, "inventory" or "bank".
    public string GoldFrom => goldFrom ?? "";

    /// Puts the split gold on the cursor.
    public void ShowGoldHold(string from)
    {
        // Holding gold clears any held belt entry or item, so only one thing is ever on the
        // cursor.
        beltHold = false;
        heldItemId = 0;
        holdingGold = true;
        goldFrom = from ?? "";
        // Any source but "bank" is shown as pocket gold.
        ShowCursor(UiIcons.Gold(), from == "bank" ? "Stored gold" : "Gold");
    }

    // ---- Storage ----
    /// Whether the storage window is the one on screen.
    public bool StorageOpen => windows.TryGetValue("storage", out var win) && win.Visible;

    /// Which bank page is showing.
    public int StorageTab => storageTab;

    /// Asks how much gold to put in or take out.
    public void PromptGold(bool deposit, int available)
    {
        goldAsk = deposit ? "deposit" : "withdraw";
        promptDeposit = deposit;
        // Only one gold prompt shows at a time; the bags prompt is hidden before the bank's is
        // shown.
        if (inventoryGoldPrompt != null) inventoryGoldPrompt.Visible = false;
        ShowGoldAsk(goldPrompt, goldPromptTitle, goldAmount,
            deposit ? "Deposit how much?" : "Withdraw how much?", available);
    }

    /// Asks how much gold to drop: in the bank's prompt while the bank is
    /// open, otherwise in the bags window, which is opened for it.
    public void PromptDrop(int available)
    {
        goldAsk = "drop";
        if (StorageOpen)
        {
            if (inventoryGoldPrompt != null) inventoryGoldPrompt.Visible = false;
            ShowGoldAsk(goldPrompt, goldPromptTitle, goldAmount, "Drop how much?", available);
        }
        else
        {
            if (goldPrompt != null) goldPrompt.Visible = false;
            // The bags window is opened first so the prompt inside it can be seen.
            Open("inventory");
            ShowGoldAsk(inventoryGoldPrompt, inventoryGoldTitle, inventoryGoldAmount,
                "Drop how much?", available);
        }
    }

    /// The prompt for gold in the pocket, shown in the bags window.
    public Control InventoryGoldAsk()
    {
        // Each call makes a new prompt and replaces the stored one, so this is meant to be called
        // once, when the bags window is built.
        inventoryGoldPrompt = new VBoxContainer { Visible = false };
        inventoryGoldPrompt.AddThemeConstantOverride("separation", 4);
        inventoryGoldTitle = ScriptLabel("Drop how much?");
        inventoryGoldPrompt.AddChild(inventoryGoldTitle);
        inventoryGoldAmount = new LineEdit { PlaceholderText = "Amount" };
        UiSkin.PaintField(inventoryGoldAmount);
        inventoryGoldAmount.TextSubmitted += (_) => ConfirmGold();
        inventoryGoldPrompt.AddChild(inventoryGoldAmount);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        var confirm = ScriptButton("Confirm");
        confirm.Pressed += ConfirmGold;
        var cancel = ScriptButton("Cancel");
        cancel.Pressed += () => inventoryGoldPrompt.Visible = false;
        row.AddChild(confirm);
        row.AddChild(cancel);
        inventoryGoldPrompt.AddChild(row);
        return inventoryGoldPrompt;
    }

    /// Puts a gold prompt on screen, filled in with the available amount.
    static void ShowGoldAsk(VBoxContainer box, Label title, LineEdit field, string heading, int available)
    {
        if (box == null) return;
        box.Visible = true;
        if (title != null) title.Text = heading;
        if (field == null) return;
        // A negative amount is shown as 0; the text is selected so typing replaces it.
        field.Text = Math.Max(0, available).ToString();
        field.GrabFocus();
        field.SelectAll();
    }

    public void Open(string id)
    {
        // A player with no guild gets the search and create page rather than an
        // empty roster.
        if (id == "guild" && !InGuild)
        {
            ShowNoGuild();
            return;
        }
        if (!windows.TryGetValue(id, out var win)) return;
        // The bank is moved before it is shown, so it never appears for a frame in its old place.
        if (id == "storage") ParkStorage(win);
        win.Visible = true;
        RaiseWindow(win);
    }

    /// Shuts the bank window without telling the server.
    public void CloseStorage()
    {
        // Closing an already hidden or unmade bank does nothing.
        if (!windows.TryGetValue("storage", out var win) || !win.Visible) return;
        win.Visible = false;
    }

    /// Moves the bank window clear of the left side of the screen if it sits
    /// there in the upper part of the view.
    static void ParkStorage(UiWindow window)
    {
        // The bank is pushed to x = 452 only while it overlaps the left band (x < 452) in the
        // upper part (y < 560); its height is kept but never above 8, so a window at (100, -20)
        // lands at (452, 8).
        if (window.Position.X < 452f && window.Position.Y < 560f)
            window.Position = new Vector2(452f, Mathf.Max(8f, window.Position.Y));
    }

    /// Takes the bank's state from the server and repaints the storage page.
    public void ShowStorage(StorageState state, GameData data)
    {
        // State is ignored until the storage cells exist, so nothing sent before the window is
        // built is kept.
        if (state == null || storageCells == null) return;
        storageState = state;
        shownData = data;
        // The bank copies the pocket gold text shown in the bags window rather than working out
        // its own.
        if (storageBagGold != null && goldLabel != null) storageBagGold.Text = goldLabel.Text;
        PaintStorage();
    }

    /// Repaints the bank from the last state the server sent.
    public void RefreshStorage() => PaintStorage();

    /// Records the home point and when it can next be used, and refreshes
    /// its button.
    public void SetHome(string name, long readyUnix)
    {
        // An empty name keeps the last home name, while the ready time is always replaced.
        if (!string.IsNullOrEmpty(name)) homeName = name;
        homeReadyUnix = readyUnix;
        RefreshHomeButton();
    }
}
