/*
 * Builds and updates parts of the heads-up display: an admin-only boss timer table, a library
 * browser that pages through the frames of art libraries with a sliding detail panel, the action
 * bar and belt slot buttons, pet command buttons, and a filterable chat log with banners. The
 * library browser runs as a chain: FillLibraryFolders lists folders, FillLibraryFiles lists that
 * folder's files, OpenBrowsedLibrary opens one, LayoutLibrary sizes the canvas, and
 * ShowVisibleFrames fills a reused pool of cells for the rows in view. Chat keeps one capped list
 * of (kind, text) pairs, and AddChat either appends a single line or repaints the whole log
 * through the active filter. Many methods return early when their controls have not been built
 * yet.
 */
using Godot;
using System;
using MirNext.Protocol;

namespace MirNext;

/// <summary>Heads-up display, drawn inside the play scene above the world.</summary>
public partial class Hud : CanvasLayer
{
    public void ShowBosses(BossBoard? board)
    {
        // Only admin accounts see the table, and a missing table or board leaves the current rows
        // untouched rather than clearing them.
        if (!adminAccount || bossTable is null || board is null) return;
        var rows = new System.Collections.Generic.List<BossRow>();
        // Null entries in the board are dropped before sorting, so the comparer never sees a null
        // row.
        foreach (var bossRow in board.Rows) if (bossRow is not null) rows.Add(bossRow);
        rows.Sort((a, b) => {
            // Rows are ordered by the place label shown on screen, not by the raw map id, ignoring
            // case. Rows on the same map fall back to the boss name.
            int map = string.Compare(LinkBook.PlaceLabel(a.MapId), LinkBook.PlaceLabel(b.MapId), StringComparison.OrdinalIgnoreCase);
            return map != 0 ? map : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        while (bossTable.GetChildCount() > 1) bossTable.GetChild(bossTable.GetChildCount() - 1).Free(); // keep the header
        // An empty board still clears the old rows and shows a single grey placeholder row, so
        // stale bosses never linger.
        if (rows.Count == 0)
        {
            bossTable.AddChild(BossCells("No bosses.", "", "", "", "", new Color(0.82f, 0.8f, 0.74f)));
            return;
        }
        foreach (var row in rows)
        {
            bool up = row.Up;
            // Only a boss that is up has coordinates to show. A boss that is down gets a dash and
            // a respawn countdown instead.
            string where = up ? $"{row.X}, {row.Y}" : "—";
            string time = up ? "" : BossWait(row.Seconds);
            // The whole row takes one colour: green when the boss is up, muted brown when it is
            // down.
            Color color = up ? new Color(0.45f, 0.86f, 0.42f) : new Color(0.72f, 0.62f, 0.58f);
            bossTable.AddChild(BossCells(LinkBook.PlaceLabel(row.MapId), row.Name, up ? "up" : "down", time, where, color));
        }
    }

    /// <summary>
    /// Builds one table row of five fixed-width label cells (map, name, state, time, coords).
    /// Header and data rows made this way line up only while these widths stay the same.
    /// </summary>
    static HBoxContainer BossCells(string map, string name, string state, string time, string coords, Color color)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        row.AddChild(BossCell(map, 92, color));
        row.AddChild(BossCell(name, 84, color));
        row.AddChild(BossCell(state, 34, color));
        row.AddChild(BossCell(time, 42, color));
        row.AddChild(BossCell(coords, 52, color));
        return row;
    }

    static Label BossCell(string text, float width, Color color)
    {
        // ClipText with ellipsis trimming keeps a long map or boss name inside its fixed column
        // instead of widening the row.
        var label = new Label { Text = text, CustomMinimumSize = new Vector2(width, 14), ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, VerticalAlignment = VerticalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Formats a respawn wait at two units of precision. For example, 3725 seconds gives 3725/3600
    /// = 1 hour and 125/60 = 2 minutes, so "1h 2m". 125 seconds gives "2m 5s", and zero or negative
    /// gives "due".
    /// </summary>
    static string BossWait(int seconds)
    {
        if (seconds <= 0) return "due";
        if (seconds >= 3600) return $"{seconds / 3600}h {seconds % 3600 / 60}m";
        if (seconds >= 60) return $"{seconds / 60}m {seconds % 60}s";
        return $"{seconds}s";
    }

    // --- Library browser (micro-editor) ---------------------------------------
    // Pick any library to see what it holds, with each frame numbered so the
    // UI table can say which one is which.

    void BuildLibraryBrowser()
    {
        // The window starts hidden and is registered under the key "libs". SyncLibraryPreview
        // looks it up by that key to place the side panel.
        var win = Window("libs", "Libraries", new Vector2(680, 560), true);
        win.Visible = false;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        win.Body.AddChild(row);
        libFolder = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        libPick = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(libFolder); row.AddChild(libPick);
        // fillingLibs is raised while the lists are being rebuilt in code, so these handlers do
        // not start a second refill or open a library partway through.
        libFolder.ItemSelected += _ => { if (!fillingLibs) FillLibraryFiles(); };
        libPick.ItemSelected += _ => { if (!fillingLibs) OpenBrowsedLibrary(); };
        libStatus = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        libStatus.AddThemeColorOverride("font_color", UiSkin.Dim);
        win.Body.AddChild(libStatus);
        libScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 460), SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        win.Body.AddChild(libScroll);
        // The canvas ignores the mouse so clicks pass to the frame buttons placed on it. Its size
        // alone gives the scroll container its range.
        libCanvas = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        libScroll.AddChild(libCanvas);
        // Cells are only built for the rows in view, so every scroll has to refill them.
        libScroll.GetVScrollBar().ValueChanged += _ => ShowVisibleFrames();
        FillLibraryFolders();
        BuildLibraryPreview();
    }

    /// <summary>
    /// Builds the detail panel that slides out beside the library window. It is added to the play
    /// layer rather than the window, and SyncLibraryPreview moves it each frame.
    /// </summary>
    void BuildLibraryPreview()
    {
        libPreview = new PlatePanel(8) { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        libPreview.AddChild(v);
        libPreviewPic = new TextureRect
        {
            CustomMinimumSize = new Vector2(228, 228), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var frame = new PanelContainer();
        frame.AddThemeStyleboxOverride("panel", UiSkin.Frame());
        frame.AddChild(libPreviewPic);
        v.AddChild(frame);
        libPreviewText = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        libPreviewText.AddThemeFontSizeOverride("font_size", 13);
        v.AddChild(libPreviewText);
        var close = new Button { Text = "Close" };
        // Close only clears the wish flag. SyncLibraryPreview then slides the panel out and hides
        // it.
        close.Pressed += () => libPreviewOpen = false;
        v.AddChild(close);
        play.AddChild(libPreview);
    }

    /// <summary>
    /// Called every frame to slide the preview toward open or closed. It stays closed whenever the
    /// library window itself is hidden, even if libPreviewOpen is still set.
    /// </summary>
    void SyncLibraryPreview(double delta)
    {
        if (libPreview is null) return;
        if (!windows.TryGetValue("libs", out var win)) return;
        bool want = libPreviewOpen && win.Visible;
        bool shown = libPreview.Visible;
        // The slide moves at 7 units per second, so a full open or close takes about 1/7 of a
        // second whatever the frame rate.
        libSlide = Mathf.MoveToward(libSlide, want ? 1f : 0f, (float)delta * 7f);
        // Below this threshold the panel counts as fully closed and is hidden, so it stops
        // catching clicks.
        if (libSlide <= 0.001f) { libPreview.Visible = false; return; }
        libPreview.Visible = true;
        // Keep it above the other panels, with the action bar still on top.
        if (!shown && play is not null) { play.MoveChild(libPreview, play.GetChildCount() - 1); KeepActionBarOnTop(); }
        float width = 268f;
        // The panel matches the window's height but never gets shorter than 360 pixels.
        float height = Mathf.Max(win.Size.Y, 360f);
        libPreview.Size = new Vector2(width, height);
        float onX = win.Position.X + win.Size.X + 8f;
        float offX = onX + width + 16f;
        // At libSlide 0 the panel sits 16 pixels beyond its own width past the open spot. At 1 it
        // sits 8 pixels right of the window's edge, top-aligned with it.
        libPreview.Position = new Vector2(Mathf.Lerp(offX, onX, libSlide), win.Position.Y);
    }

    /// <summary>
    /// The folder is the path up to the first slash. "Monsters/Mon1.mir" gives "Monsters", and a
    /// path without a slash gives "Root".
    /// </summary>
    static string LibraryFolder(string path)
    {
        int cut = path.IndexOf('/');
        return cut < 0 ? "Root" : path[..cut];
    }

    void FillLibraryFolders()
    {
        fillingLibs = true;
        libCatalog.Clear();
        // The catalog is rebuilt from scratch, so a folder or file that has vanished since the
        // last fill drops out of both lists.
        libCatalog.AddRange(MirLib.Libraries());
        var folders = new System.Collections.Generic.List<string>();
        foreach (var path in libCatalog)
        {
            string folder = LibraryFolder(path);
            if (!folders.Contains(folder)) folders.Add(folder);
        }
        // Folders are listed alphabetically, ignoring case, with each name kept once.
        folders.Sort(StringComparer.OrdinalIgnoreCase);
        libFolder!.Clear();
        foreach (var folder in folders) libFolder.AddItem(folder);
        // The folder holding the item art opens first; without it, Root does.
        int initial = 0;
        // If several entries match case-insensitively, the last one wins. If none matches, index 0
        // stays the default.
        for (int i = 0; i < folders.Count; i++)
            if (folders[i].Equals("Root", StringComparison.OrdinalIgnoreCase)) initial = i;
        for (int i = 0; i < libCatalog.Count; i++)
            if (libCatalog[i].EndsWith("Items.mir", StringComparison.OrdinalIgnoreCase)
                || libCatalog[i].EndsWith("Stateitem.mir", StringComparison.OrdinalIgnoreCase))
            {
                string folder = LibraryFolder(libCatalog[i]);
                int at = folders.FindIndex(name => name.Equals(folder, StringComparison.OrdinalIgnoreCase));
                // Only paths ending in "Items.mir" move the start folder, and the last such path
                // in the catalog decides it.
                if (at >= 0 && libCatalog[i].EndsWith("Items.mir", StringComparison.OrdinalIgnoreCase)) initial = at;
            }
        if (libFolder.ItemCount > 0) libFolder.Select(initial);
        fillingLibs = false;
        // The file list is refilled once, explicitly, after the guard is lowered, so the first
        // folder opens with its files already listed.
        FillLibraryFiles();
    }

    /// <summary>
    /// Lists the catalog paths whose folder matches the selected folder and keeps libShown
    /// index-aligned with libPick's items. OpenBrowsedLibrary depends on that alignment to map a
    /// pick back to a full path.
    /// </summary>
    void FillLibraryFiles()
    {
        fillingLibs = true;
        libShown.Clear();
        libPick!.Clear();
        // With no folder selected the name is empty, which no path's folder equals, so the file
        // list comes out empty.
        string folder = libFolder!.Selected < 0 ? "" : libFolder.GetItemText(libFolder.Selected);
        foreach (var path in libCatalog)
        {
            if (LibraryFolder(path) != folder) continue;
            libShown.Add(path);
            string file = path;
            int cut = path.IndexOf('/');
            // Only the part after the first slash is shown, because the folder is already chosen
            // in the other dropdown.
            if (cut >= 0) file = path[(cut + 1)..];
            libPick.AddItem(file);
        }
        if (libPick.ItemCount > 0) libPick.Select(0);
        fillingLibs = false;
        OpenBrowsedLibrary();
    }

    void OpenBrowsedLibrary()
    {
        // The bounds check guards the libShown lookup when the pick list is empty or out of step.
        if (libScroll is null || libPick is null || libPick.Selected < 0 || libPick.Selected >= libShown.Count) return;
        browsedLib = MirLib.Open(libShown[libPick.Selected]);
        // A new library clears the old selection and closes the preview, since their indices no
        // longer refer to the same frames.
        libSelected = -1;
        libPreviewOpen = false;
        libScroll.ScrollVertical = 0;
        LayoutLibrary();
    }

    void LayoutLibrary()
    {
        if (libCanvas is null) return;
        int count = browsedLib?.Count ?? 0;
        // Row count is a ceiling division. With 10 frames and 4 columns, (10 + 3) / 4 gives 3
        // rows.
        int rows = count == 0 ? 0 : (count + LibColumns - 1) / LibColumns;
        libCanvas.CustomMinimumSize = new Vector2(LibColumns * LibCellW, rows * LibCellH);
        // Size is set directly as well as the minimum, so the scroll range updates before the next
        // layout pass.
        libCanvas.Size = libCanvas.CustomMinimumSize;
        if (browsedLib is null) libStatus!.Text = "Library did not open.";
        else libStatus!.Text = $"{count} frames. Scroll, then click one.";
        ShowVisibleFrames();
    }

    /// <summary>
    /// Virtualises the grid: only the rows near the view get buttons, and the cells are pooled and
    /// moved to each frame's grid spot instead of one button existing per frame.
    /// </summary>
    void ShowVisibleFrames()
    {
        if (libCanvas is null || browsedLib is null) return;
        float viewHeight = libScroll!.Size.Y;
        // Before the scroll container is laid out its height may read near zero, so a fallback of
        // 460 pixels, the container's minimum, is used.
        if (viewHeight < 40) viewHeight = 460;
        // Starting one row above the first visible row, plus three extra rows below, keeps cells
        // ready at both edges while scrolling.
        int first = Math.Max(0, libScroll.ScrollVertical / LibCellH - 1);
        int visibleRows = (int)(viewHeight / LibCellH) + 3;
        int firstIndex = first * LibColumns;
        int lastIndex = Math.Min(browsedLib.Count, firstIndex + visibleRows * LibColumns);
        int usedCells = Math.Max(0, lastIndex - firstIndex);
        // The pool only grows, up to the most cells any view has needed. Cells left over are
        // hidden, not freed.
        while (libCells.Count < usedCells)
        {
            var cell = new Button { ClipContents = true, CustomMinimumSize = new Vector2(LibCellW - 6, 68) };
            UiSkin.PaintSlot(cell, 68);
            cell.CustomMinimumSize = new Vector2(LibCellW - 6, 68);
            UiSkin.Badge(cell, "Index", false);
            // The handler reads the index stored on the button at press time, because the same
            // button stands for different frames as it is reused.
            cell.Pressed += () => DescribeFrame(cell.GetMeta("index", -1).AsInt32());
            libCanvas.AddChild(cell);
            libCells.Add(cell);
        }
        for (int k = 0; k < libCells.Count; k++)
        {
            var cell = libCells[k];
            if (k >= usedCells) { cell.Visible = false; continue; }
            int index = firstIndex + k;
            MirFrame? frame = browsedLib.Frame(index);
            cell.Visible = true;
            // The position comes from the frame index, not the pool slot, which places each cell
            // at its real spot on the tall canvas.
            cell.Position = new Vector2(index % LibColumns * LibCellW, index / LibColumns * LibCellH);
            var tag = cell.GetNodeOrNull<Label>("Index");
            if (tag is not null) tag.Text = index.ToString();
            UiSkin.SetPicture(cell, frame?.Texture, 4);
            // A Modulate value above 1 on red and green tints the selected frame gold. Every other
            // cell is reset to white, since cells are reused.
            cell.Modulate = index == libSelected ? new Color(1.25f, 1.08f, 0.62f) : Colors.White;
            cell.SetMeta("index", index);
        }
    }

    /// <summary>
    /// Selects a frame, writes its size and offset to the status line, and fills the preview panel.
    /// A missing frame is shown as empty rather than treated as an error.
    /// </summary>
    void DescribeFrame(int index)
    {
        libSelected = index;
        MirFrame? frame = browsedLib?.Frame(index);
        string s = frame is null ? "empty" : $"{frame.Width}×{frame.Height}  offset {frame.X},{frame.Y}";
        libStatus!.Text = $"index {index}   {s}";
        if (libPreviewPic is not null) libPreviewPic.Texture = frame is null ? null : CropOpaque(frame);
        if (libPreviewText is not null)
        {
            string file = libPick is not null && libPick.Selected >= 0 && libPick.Selected < libShown.Count
                ? libShown[libPick.Selected] : "";
            string art = frame is null ? "Empty frame" : $"{frame.Width} × {frame.Height}\nOffset {frame.X}, {frame.Y}\nOpaque {frame.OpaqueX}, {frame.OpaqueY}   {frame.OpaqueW} × {frame.OpaqueH}";
            // The library's own note for this index is appended only when it is not empty.
            string saved = browsedLib?.DescribeIndex(index) ?? "";
            libPreviewText.Text = string.IsNullOrEmpty(saved)
                ? $"Index {index}\n{file}\n{art}"
                : $"Index {index}\n{file}\n{art}\n{saved}";
        }
        libPreviewOpen = true;
        // Repaints the cells so the gold highlight moves to the new selection.
        ShowVisibleFrames();
    }

    // --- Action bar (bottom) -------------------------------------------------
    // Spells are placed by clicking one, then clicking a slot.

    Control ActionSlot(int index)
    {
        // Builds one action bar slot: a spell button with a dimming cooldown overlay and a centred
        // timer label. Both are named ("Cool", "Timer") so other code can find them, and both
        // ignore the mouse so clicks reach the button.
        var btn = new SpellTipButton { TooltipText = "Empty slot. Click a spell, then this slot to place it." };
        UiSkin.PaintSlot(btn, ActionSlotSize);
        btn.ClipContents = true;
        UiSkin.SetPicture(btn, null, 4);
        var cool = new ColorRect { Name = "Cool", Color = new Color(0.12f, 0.12f, 0.14f, 0.72f),
            MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        cool.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        btn.AddChild(cool);
        var timer = new Label { Name = "Timer", MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visible = false };
        timer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        timer.AddThemeFontSizeOverride("font_size", 13);
        timer.AddThemeColorOverride("font_color", Colors.White);
        timer.AddThemeColorOverride("font_outline_color", Colors.Black);
        timer.AddThemeConstantOverride("outline_size", 1);
        btn.AddChild(timer);
        Label key = UiSkin.Badge(btn, "Key");
        // The key badge colour depends on which group of nine the slot is in: slots 0–8 cream,
        // 9–17 blue, 18–26 amber, and anything later cream again.
        key.AddThemeColorOverride("font_color", (index / 9) switch
        {
            1 => new Color(0.7f, 0.84f, 1f),
            2 => new Color(1f, 0.86f, 0.6f),
            _ => new Color(0.97f, 0.95f, 0.88f),
        });
        btn.Pressed += () => PlaceSpell(index);
        // The button is stored in the actions entry, so that entry must already exist for this
        // index.
        actions[index].Button = btn;
        return btn;
    }

    void BuildPetBar(VBoxContainer host, int width)
    {
        petRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        petRow.AddThemeConstantOverride("separation", 4);
        // Summon is a one-shot command with no mode, so it is not added to petModeButtons and
        // never gets a rim.
        petRow.AddChild(PetCommand("pet-summon", "Summon all pets behind you", () => PetRecallAll?.Invoke()));
        AddPetMode("pet-all", "Attack all", "all");
        AddPetMode("pet-assist", "Assist", "assist");
        AddPetMode("pet-follow", "Follow, without attacking", "follow");
        AddPetMode("pet-ground", "Stand ground and attack there", "guard");
        AddPetMode("pet-stay", "Stay still, without attacking", "stay");
        // The row is wrapped in a tray that starts hidden. ShowPetControls shows it when there are
        // pets to command.
        petTray = ShelfTray(petRow);
        petTray.Visible = false;
        host.AddChild(petTray);
    }

    void AddPetMode(string icon, string tip, string mode)
    {
        var button = PetCommand(icon, tip, () => PetModePicked?.Invoke(mode));
        // The mode string is stored on the button so ShowPetControls can match it without a
        // separate lookup table.
        button.SetMeta("pet_mode", mode);
        petModeButtons.Add(button);
        petRow!.AddChild(button);
    }

    Button PetCommand(string icon, string tip, System.Action press)
    {
        var button = new Button { TooltipText = tip }; // hover shows what the tool does
        UiSkin.PaintSlot(button, 40);
        button.Icon = UiIcons.Mark(icon);
        UiSkin.FitIcon(button, 30);
        button.Pressed += press;
        return button;
    }

    public void ShowPetControls(bool on, string mode)
    {
        if (petRow is null) return;
        if (petTray is not null) petTray.Visible = on;
        // An empty mode is treated as "all", so exactly one known mode is always rimmed.
        if (string.IsNullOrEmpty(mode)) mode = "all";
        // Put a rim on the chosen mode and take it off the others.
        foreach (var button in petModeButtons)
        {
            bool chosen = button.GetMeta("pet_mode", default(Variant)).AsString() == mode;
            EnsureRim(button, chosen);
        }
    }

    Button BeltButton(int index)
    {
        var btn = new Button();
        UiSkin.PaintSlot(btn, 40);
        Label key = UiSkin.Badge(btn, "Key");
        // The badge shows the slot number from 1, while the events receive the 0-based index.
        key.Text = (index + 1).ToString(); // belt slots show their own numbers
        UiSkin.Badge(btn, "Stack", true);
        // A Button's own mouse handling eats right button before it becomes a
        // press, so read this button directly.
        btn.GuiInput += (@event) =>
        {
            // Only mouse presses count. Releases, motion and keys fall through with no action.
            if (@event is not InputEventMouseButton m || !m.Pressed) return;
            if (m.ButtonIndex == MouseButton.Right) BeltUsePressed?.Invoke(index);
            else if (m.ButtonIndex == MouseButton.Left && m.ShiftPressed) BeltClearPressed?.Invoke(index);
            else if (m.ButtonIndex == MouseButton.Left) BeltPressed?.Invoke(index);
        };
        btn.SetMeta("belt", index);
        return btn;
    }

    public void SetPools(int hp, int maxHp, int mp, int maxMp)
    {
        if (healthOrb == null) return;
        healthOrb.SetPool(hp, maxHp);
        manaOrb.SetPool(mp, maxMp);
    }

    /// <summary>
    /// A null text shows as blank rather than leaving the old status in place.
    /// </summary>
    public void SetStatus(string text) { if (sheetLabel != null) sheetLabel.Text = text ?? ""; }
    public void Log(string text) => AddChat(ChatKindOf(text), text, banner: false);
    // A line that touches you -- hit, killed, gained, earned.
    public void LogCombat(string text) => AddChat("combat", text, banner: false);

    // What the server said, with the channel it came in on -- so it can be filtered
    // out without guessing from the words.
    public void LogServer(ChatLine line)
    {
        if (line is null) return;
        string kind = ServerKind(line.Kind);
        AddChat(kind, line.Text, line.Banner);
        if (line.Kind == ChatKind.ChatGuild) AppendGuildChat(line.Text); // also in Guild Info
    }

    // --- Chat ------------------------------------------------------------------
    // A log you can filter, not a stream of text. One list is kept, so switching a
    // tab repaints everything. Kinds say where a line came from; filters are how
    // you stop shout being read while fighting.

    void AddChat(string kind, string text, bool banner)
    {
        // Empty or whitespace-only text is dropped and never stored, so it cannot take one of the
        // 200 places.
        if (chatLog is null || string.IsNullOrWhiteSpace(text)) return;
        string line = text.Trim();
        chatLines.Add((kind, line));
        // The log keeps at most 200 lines, dropping the oldest first.
        if (chatLines.Count > 200) chatLines.RemoveAt(0);
        // Once lines start being dropped, appending is not enough, because the oldest shown line
        // must leave too, so the whole log is repainted. A filter other than "all" also repaints.
        if (chatLines.Count >= 200 || chatFilter != "all") PaintChat();
        else if (Shows(chatFilter, kind)) chatLog.AppendText(ChatBbcode(kind, line));
        // A banner uses the channel's colour instead of plain white.
        if (banner) ShowBanner(line, ChatColor(kind));
    }

    // For lines that reach us without naming their channel -- your own speech is
    // checked before combat/loot words can accidentally catch it.
    static string ChatKindOf(string line)
    {
        // The bracket test comes before the word tests, so a whisper that mentions damage or gold
        // still counts as speech.
        if (line.StartsWith("You:") || line.StartsWith("[")) return "say"; // your own, or another whisper
        string s = line.ToLowerInvariant();
        // The word tests are plain substring checks on the lowercased line, and combat is checked
        // before loot. A line with both "killed" and "gold" counts as combat.
        if (s is "hit" or "miss" || s.StartsWith("hit ") || s.StartsWith("miss")
            || s.Contains(" hits ") || s.Contains(" misses")
            || s.Contains("damage") || s.Contains("killed") || s.Contains("hurt")
            || s.Contains(" hit")) return "combat";
        if (s.Contains("gold") || s.Contains("equip") || s.Contains("created") || s.Contains("drop") || s.Contains("picked up")) return "loot";
        return "system";
    }

    // The server names the channel outright now, so there is nothing to guess at.
    static string ServerKind(ChatKind kind) => kind switch
    {
        ChatKind.ChatSay => "say",
        ChatKind.ChatShout => "shout",
        ChatKind.ChatWhisper => "whisper",
        ChatKind.ChatParty => "party",
        ChatKind.ChatGuild => "guild",
        ChatKind.ChatGlobal => "global",
        ChatKind.ChatPromo => "promo",
        ChatKind.ChatBoss => "boss",
        _ => "system",
    };

    /// <summary>
    /// Unknown kinds fall back to the kind string itself, so a new kind still gets a readable
    /// label.
    /// </summary>
    static string ChatTabLabel(string kind) => kind switch
    {
        "all" => "All",
        "say" => "Say",
        "shout" => "Shout",
        "whisper" => "Whisper",
        "party" => "Party",
        "guild" => "Guild",
        "combat" => "Combat",
        "loot" => "Loot",
        "system" => "System",
        _ => kind,
    };

    void SelectChat(string kind)
    {
        chatFilter = kind;
        // Every tab is repainted so only the chosen one looks active.
        foreach (var (key, button) in chatTabs) UiSkin.PaintChatTab(button, key == kind);
        PaintChat();
    }

    /// <summary>
    /// The popup is built once and reused. Its check items are rebuilt on each open so they match
    /// chatHiddenFromAll.
    /// </summary>
    void OpenAllFilterMenu(Control anchor)
    {
        if (chatAllMenu is null)
        {
            chatAllMenu = new PopupMenu();
            chatAllMenu.IdPressed += id => ToggleAllKind((int)id);
            play!.AddChild(chatAllMenu);
        }
        chatAllMenu.Clear();
        int item = 0;
        // Entry 0 of ChatKinds is skipped. Each item's id is its ChatKinds index, while
        // SetItemChecked takes the item's position, so the two counters differ by one.
        for (int i = 1; i < ChatKinds.Length; i++)
        {
            string kind = ChatKinds[i];
            chatAllMenu.AddCheckItem("Show " + ChatTabLabel(kind), i);
            chatAllMenu.SetItemChecked(item, !HiddenFromAll(kind));
            item++;
        }
        var point = anchor.GetScreenPosition() + new Vector2(0, anchor.Size.Y);
        chatAllMenu.Position = new Vector2I((int)point.X, (int)point.Y);
        chatAllMenu.Popup();
    }

    void ToggleAllKind(int id)
    {
        if (id < 1 || id >= ChatKinds.Length) return;
        string kind = ChatKinds[id];
        // Remove failing means the kind was visible, so it is added. This makes each click a
        // toggle.
        if (!chatHiddenFromAll.Remove(kind)) chatHiddenFromAll.Add(kind);
        // Hiding kinds only affects the "all" tab, so other tabs need no repaint.
        if (chatFilter == "all") PaintChat();
    }

    // Global, promo and boss lines count as system, so hiding system hides them too.
    bool HiddenFromAll(string kind)
    {
        if (chatHiddenFromAll.Contains(kind)) return true;
        return chatHiddenFromAll.Contains("system") && kind is "global" or "promo" or "boss";
    }

    bool Shows(string filter, string kind)
    {
        if (filter == "all") return !HiddenFromAll(kind);
        // The System tab also gathers global, promo and boss lines, matching how HiddenFromAll
        // groups them.
        if (filter == "system" && kind is "system" or "global" or "promo" or "boss") return true;
        return filter == kind;
    }

    /// <summary>
    /// Rebuilds the visible log from the stored lines through the current filter. This is how a tab
    /// switch or filter change takes effect on lines already received.
    /// </summary>
    void PaintChat()
    {
        if (chatLog is null) return;
        chatLog.Clear();
        foreach (var (kind, line) in chatLines)
            if (Shows(chatFilter, kind)) chatLog.AppendText(ChatBbcode(kind, line));
    }

    static string ChatBbcode(string kind, string line)
    {
        string text = (line ?? "").Replace("[", "[lb]"); // stop BBCode reading a line as a tag
        return $"[color={ChatColor(kind, line)}]{text}[/color]\n";
    }

    // One colour per channel: red for world and boss alerts, green for promos.
    // A system line about gained experience is a reward, so it shows in reward
    // green instead of system grey.
    static string ChatColor(string kind, string? line = null)
        => kind == "system" && line is not null
            && line.Contains("experience")
            && line.Contains("gained") ? "#9be7a0"
            : kind switch
        {
            "say" => "#f0e2c4", "shout" => "#f0d040", "whisper" => "#c586e0",
            "party" => "#6ec8f0", "guild" => "#e39a4a",
            // Server alerts speak in red.
            "global" or "boss" => "#e04545", "promo" => "#5ecf6a", "combat" => "#e07060",
            "loot" => "#e2c56a", _ => "#b7c4c0",
        };

    // A banner reports something outside your control -- a world event, a link. The
    // log below keeps it all; the banner is the part that takes the screen away, so
    // it goes once it has been read.
    void ShowBanner(string text, string colorHex)
    {
        if (bannerLabel == null || string.IsNullOrWhiteSpace(text)) return;
        bannerLabel.Text = text.Trim();
        bannerLabel.AddThemeColorOverride("font_color", new Color(colorHex));
        bannerLabel.Modulate = Colors.White;
        bannerLabel.Visible = true;
        // The banner is fully shown until 8 seconds from now, and bannerFade is set one second
        // after that. A new banner replaces the text and restarts both times.
        ulong now = Time.GetTicksMsec();
        bannerHold = now + 8000;
        bannerFade = bannerHold + 1000;
    }
}
