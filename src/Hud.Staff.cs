/*
 * Turns server quest data into on-screen quest cards and builds the staff (gamemaster) window.
 * ShowQuestLog converts each quest card into a QuestNote, then feeds the same notes to the quest
 * window, the corner tracker and the radar and map marks. Folding a card toggles its id in
 * foldedQuests and rebuilds everything from the stored shownLog. The staff window's controls only
 * raise events such as WarpMapPressed, SpawnPressed, StaffPressed, ModePressed and BossRefresh,
 * and the results come back through NoteModes, NoteWarp and NoteIdentity. Shared helpers give
 * plain Godot controls one 12px body scale and framed buttons.
 */
using Godot;
using System;
using System.Collections.Generic;
using MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Rebuilds every quest view from one log, in this order: quest window, tracker, then map
    /// marks.
    /// </summary>
    public void ShowQuestLog(QuestLog log)
        {
            // Kept so FoldQuest can re-run this method with the same data after a card is folded
            // or opened.
            shownLog = log;
            var notes = new List<QuestNote>();
            // A null log or null card list still continues with an empty list, so the tracker is
            // hidden and the map marks are cleared instead of left from the last log.
            if (log?.Cards != null)
                foreach (var card in log.Cards)
                {
                    // A blank title falls back to "Quest". Daily cards get a blue title and all
                    // other cards get gold.
                    var note = new QuestNote
                    {
                        Id = card.Id ?? "",
                        Title = string.IsNullOrWhiteSpace(card.Title) ? "Quest" : card.Title,
                        TitleColor = card.Daily ? new Color(0.45f, 0.72f, 1f, 1f) : UiSkin.Gold
                    };
                    // The prefix is added after the fallback, so a daily card with a blank title
                    // reads "Daily  Quest".
                    if (card.Daily) note.Title = "Daily  " + note.Title;
                    // Each step becomes one line. For example, Label "Wolves", Have 3 and Need 5
                    // gives "Wolves  3 / 5", not done. A step with Need 0 is never marked done,
                    // even when Have is 0.
                    foreach (var s in card.Steps)
                        note.Lines.Add(new QuestLine { Text = s.Label + "  " + s.Have + " / " + s.Need, Done = s.Need > 0 && s.Have >= s.Need });
                    // A ready card gets one extra highlighted line after all of its step lines.
                    if (card.Ready) note.Lines.Add(new QuestLine { Text = "Return to the quest giver.", Highlight = true });
                    notes.Add(note);
                }
            ShowQuests(notes);
            FillTracker(notes);
            ApplyMapQuests(log);
        }

    // The on screen tracker. It is the same data as the Quest Log, in a small panel,
    // hidden when there is nothing to chase.
        private void FillTracker(IReadOnlyList<QuestNote> notes)
        {
            // Does nothing until both the panel and its row container exist.
            if (questTrack == null || questTrackRows == null) return;
            // QueueFree frees the old rows at the end of the frame, and the new rows are added
            // straight away.
            foreach (var node in questTrackRows.GetChildren()) node.QueueFree();
            var any = notes != null && notes.Count > 0;
            // A null or empty list hides the whole panel.
            questTrack.Visible = any;
            if (!any) return;
            // Tracker entries use a 13px title. The body lines are always 12px, as QuestEntry sets
            // them.
            foreach (var quest in notes) questTrackRows.AddChild(QuestEntry(quest, 13));
        }
        /// <summary>
        /// Builds one card: a title button that folds the card, then one label per line unless the
        /// card is folded.
        /// </summary>
        private Control QuestEntry(QuestNote quest, int titleSize)
        {
            string id = quest.Id ?? "";
            // A quest with an empty id can never be folded, because FoldQuest ignores empty ids.
            bool folded = id.Length > 0 && foldedQuests.Contains(id);
            var holder = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            holder.AddThemeConstantOverride("separation", 2);

            // "+" marks a folded card that will open on click, and "–" marks an open card that
            // will fold.
            var title = new Button
            {
                Text = (folded ? "+  " : "–  ") + (string.IsNullOrWhiteSpace(quest.Title) ? "Quest" : quest.Title),
                Alignment = HorizontalAlignment.Left, FocusMode = Control.FocusModeEnum.None,
                ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = folded ? "Expand" : "Collapse"
            };
            title.AddThemeFontOverride("font", UiSkin.RegularFont());
            title.AddThemeFontSizeOverride("font_size", titleSize);
            title.AddThemeColorOverride("font_color", quest.TitleColor);
            // The hover and pressed colors match the normal color, so the title text keeps its
            // quest color in every state.
            title.AddThemeColorOverride("font_hover_color", quest.TitleColor);
            title.AddThemeColorOverride("font_pressed_color", quest.TitleColor);
            // Both boxes use the same 2/2/1/1 margins, so the text does not shift when the hover
            // background appears.
            var flat = new StyleBoxEmpty();
            flat.SetContentMargin(Side.Left, 2); flat.SetContentMargin(Side.Right, 2);
            flat.SetContentMargin(Side.Top, 1); flat.SetContentMargin(Side.Bottom, 1);
            var hover = new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.06f) };
            hover.SetContentMargin(Side.Left, 2); hover.SetContentMargin(Side.Right, 2);
            hover.SetContentMargin(Side.Top, 1); hover.SetContentMargin(Side.Bottom, 1);
            title.AddThemeStyleboxOverride("normal", flat);
            title.AddThemeStyleboxOverride("hover", hover);
            title.AddThemeStyleboxOverride("pressed", hover);
            title.AddThemeStyleboxOverride("focus", flat);
            // The lambda captures the id. Each click toggles the fold and rebuilds the whole log.
            title.Pressed += () => FoldQuest(id);
            holder.AddChild(title);
            if (!folded)
                foreach (var line in quest.Lines)
                {
                    var text = new Label
                    {
                        Text = line.Text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                    };
                    text.AddThemeFontOverride("font", UiSkin.RegularFont());
                    text.AddThemeFontSizeOverride("font_size", 12);
                    // Color priority: highlighted lines are gold, then finished lines are dim, and
                    // all other lines use ink.
                    text.AddThemeColorOverride("font_color", line.Highlight ? UiSkin.Gold : line.Done ? UiSkin.Dim : UiSkin.Ink);
                    holder.AddChild(text);
                }
            return holder;
        }

    private void FoldQuest(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // HashSet.Add returns false when the id is already present, so this one line toggles
            // the fold either way.
            if (!foldedQuests.Add(id)) foldedQuests.Remove(id);
            // Rebuilding from shownLog redraws the quest window and the tracker together, because
            // both read foldedQuests.
            ShowQuestLog(shownLog);
        }

    // Shows the quest window, expanded and on top.
    private void OpenQuestLog()
        {
            UiWindow questWindow;
            // Returns quietly if no window was registered under "quests".
            if (!windows.TryGetValue("quests", out questWindow)) return;
            questWindow.Visible = true;
            questWindow.SetCollapsed(false);
            RaiseWindow(questWindow);
        }

    // Top right, just under the topbar.
        private void PlaceQuestTrack()
        {
            if (questTrack == null) return;
            var view = play.Size;
            // A play area under 100 px wide is taken as not laid out yet, so the viewport size is
            // used instead.
            if (view.X < 100) view = GetViewport().GetVisibleRect().Size;
            // A panel narrower than 80 px is treated as not sized yet and counted as 240. Example:
            // view width 1280 and panel width 0 give x = 1280 − 240 − 16 = 1024, at y 58.
            float w = questTrack.Size.X >= 80 ? questTrack.Size.X : 240;
            questTrack.Place(new Vector2(view.X - w - 16, 58));
        }

    // Quest dots need coords, which the banner rows do not carry. The server computes them
    // once, from the same step lines that build the banner, so the two cannot disagree.
        private void ApplyMapQuests(QuestLog log)
        {
            // Key format is "MapId|Name|X|Y" and the value is the mark kind. Two marks with the
            // same key keep the later kind.
            var marks = new Dictionary<string, string>();
            if (log?.Marks != null)
                foreach (var mark in log.Marks)
                {
                    // Marks without a kind or a name are dropped.
                    if (string.IsNullOrEmpty(mark.Kind) || string.IsNullOrEmpty(mark.Name)) continue;
                    marks[mark.MapId + "|" + mark.Name + "|" + mark.X + "|" + mark.Y] = mark.Kind;
                }
            // The radar always follows the current map, radarMap.
            if (radarMarks != null) { radarMarks.MapId = radarMap; radarMarks.Quests = marks; radarMarks.QueueRedraw(); }
            // The big map only switches to radarMap when browseId is empty, so a map being browsed
            // stays on its own map and still gets the new quest marks.
            if (mapMarks != null) { mapMarks.Quests = marks; if (string.IsNullOrEmpty(browseId)) mapMarks.MapId = radarMap; mapMarks.QueueRedraw(); }
        }

    // See through applied to the panels. A window without its own plate is unaffected, so
    // the menu stays crisp and only the cards it holds go translucent.
        private void ApplySeeThrough()
        {
            // Only windows with Plated set take the opacity. Null entries and plain windows are
            // skipped.
            float a = UiLook.PanelOpacity;
            foreach (var window in windows.Values)
                if (window != null && window.Plated) window.PlateAlpha = a;
            actionWell?.QueueRedraw();
        }

        // One row of the names picker: the point, then a dropdown with the three modes.
        private static void AddNameChoice(VBoxContainer parent, string title, string key)
        {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 6);
            var label = new Label
            {
                Text = title, CustomMinimumSize = new Vector2(72, 0),
                VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin
            };
            Compact(label);
            var pick = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            FitPicker(pick);
            // The item order sets the stored value: 0 is On hover, 1 is Always, 2 is Never.
            pick.AddItem("On hover", -1);
            pick.AddItem("Always", -1);
            pick.AddItem("Never", -1);
            pick.Select(Nameplates.Get(key));
            // Each selection writes its index straight back to Nameplates under the same key.
            pick.ItemSelected += index => Nameplates.Set(key, (int)index);
            row.AddChild(label); row.AddChild(pick);
            parent.AddChild(row);
        }

    // The window's own tab row.
        private static TabContainer PageTabs(UiWindow window, bool clipTabs = true)
            {
                var tabs = new TabContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                    ClipTabs = clipTabs
                };
                UiSkin.PaintTabs(tabs);
                // Content lifts with the tabs, so the clip space between the title bar and
                // the tab row is closed and the tab art overlaps the title bar.
                tabs.ClipContents = false;
                window.Body.AddChild(tabs);
                return tabs;
            }
            /// <summary>
            /// Adds one tab page and returns the VBox that callers fill, whether the page scrolls
            /// or not. The tab label comes from the child added to tabs, which is the margin
            /// wrapper for a fixed page and the scroller for a scrolling page.
            /// </summary>
            private static VBoxContainer TabPage(TabContainer tabs, string title, bool scrollX = false, bool scroll = true)
            {
                var page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                page.AddThemeConstantOverride("separation", 8);
                page.AddThemeFontSizeOverride("font_size", 12);
                var seat = new MarginContainer
                {
                    Name = title, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = scroll ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin
                };
                seat.AddThemeConstantOverride("margin_left", 10);
                seat.AddThemeConstantOverride("margin_top", 10);
                seat.AddThemeConstantOverride("margin_right", 10);
                seat.AddThemeConstantOverride("margin_bottom", 12);
                seat.AddChild(page);
                if (!scroll) { tabs.AddChild(seat); return page; }
                var scroller = new ScrollContainer
                {
                    Name = title, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                    HorizontalScrollMode = scrollX ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled,
                    VerticalScrollMode = ScrollContainer.ScrollMode.Auto
                };
                // The wrapper is renamed because the scroller, which is named title, now carries
                // the tab label.
                seat.Name = "Page";
                scroller.AddChild(seat);
                tabs.AddChild(scroller);
                return page;
            }
            /// <summary>
            /// A one-line label using the shared body style.
            /// </summary>
            private static Label CompactLabel(string text)
            {
            var l = new Label { Text = text };
                Compact(l);
                return l;
        }

        /// <summary>
        /// A wrapping label that fills the width, used for the status lines that events later
        /// overwrite.
        /// </summary>
        private static Label NoteLabel(string text)
        {
                var l = new Label
                {
                    Text = text,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                };
                Compact(l);
                return l;
            }

            private static void Compact(Control control)
            {
                control.AddThemeFontOverride("font", UiSkin.RegularFont());
                // Every control in a window is sized by its own default, so a window
                // built out of plain Godot controls reads as a different app to the art
                // around it. 12px with a 28px target is one body scale everywhere.
                control.AddThemeFontSizeOverride("font_size", 12);
            // Labels get the ink color here. Buttons get it below.
            if (control is Label) control.AddThemeColorOverride("font_color", UiSkin.Ink);
                if (control is not Button button) return;
                button.AddThemeColorOverride("font_color", UiSkin.Ink);
                var min = button.CustomMinimumSize;
                // Only raises the height: a minimum of (0,20) becomes (0,28), and (0,40) stays as
                // it is.
                button.CustomMinimumSize = new Vector2(min.X, Mathf.Max(min.Y, 28));
                // A toggle's own check glyph is an expected control affordance, not
                // label text, so it is left framed exactly as it always was. Every
                // other button sits inside a visibly pressable frame.
                if (button is CheckButton || button is CheckBox) return;
                // Normal, pressed, disabled and focus all use the same slot frame. Only hover
                // looks different.
                button.AddThemeStyleboxOverride("normal", UiSkin.Slot());
                button.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
                button.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
                button.AddThemeStyleboxOverride("disabled", UiSkin.Slot());
                button.AddThemeStyleboxOverride("focus", UiSkin.Slot());
            }

        /// <summary>
        /// With FitToLongestItem off, long entries clip instead of widening the window, and the
        /// picker stretches to the row.
        /// </summary>
        private static void FitPicker(OptionButton pick)
        {
            pick.FitToLongestItem = false;
            pick.ClipText = true;
            pick.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            Compact(pick);
        }

        // A window opens where it was last left, which can be off the viewport when the screen
        // size changed. Opening it re-fits it so it can always be reached.
        private void HoldOnScreen(UiWindow window)
        {
            // Clamps each time the window is shown.
            window.VisibilityChanged += () => { if (window.Visible) window.ClampInside(); };
            // The first clamp is deferred until the window has its size.
            Callable.From(window.ClampInside).CallDeferred();
        }

        /// <summary>
        /// Builds the hidden Gamemaster window with Modes, Teleport, Bosses, Create and Character
        /// tabs. Pages that TabPage creates appear in that order.
        /// </summary>
        private void BuildStaff()
            {
            var window = Window("staff", "Gamemaster", new Vector2(360, 400), true);
            window.Visible = false;
            var tabs = PageTabs(window);
            var controls = TabPage(tabs, "Modes");
            staffSuperman = new CheckBox { Text = "Superman" };
            staffSuperman.TooltipText = "Damage cannot kill you.";
            staffHidden = new CheckBox { Text = "Invisible" };
            staffHidden.TooltipText = "Monsters and other players cannot see you.";
            Compact(staffSuperman); Compact(staffHidden);
            // Either checkbox sends both states together, so the server always gets the full pair.
            staffSuperman.Toggled += _ => SendStaffModes();
            staffHidden.Toggled += _ => SendStaffModes();
            controls.AddChild(staffSuperman);
            controls.AddChild(staffHidden);
            modeStatus = NoteLabel("Both modes are off.");
            controls.AddChild(modeStatus);
            var warp = TabPage(tabs, "Teleport");
            staffMapFind = new LineEdit { PlaceholderText = "Find a map" };
            Compact(staffMapFind);
            // The map list is filtered again on every keystroke.
            staffMapFind.TextChanged += _ => FillStaffMaps();
            warp.AddChild(staffMapFind);
            staffMap = new OptionButton();
            FitPicker(staffMap);
            warp.AddChild(staffMap);
            var warpGo = new Button { Text = "Teleport" };
                Compact(warpGo);
                warpGo.Pressed += () =>
                {
                    // Selected is -1 when the list is empty. Otherwise the index matches
                    // staffMapIds, which is filled in step with the items.
                    int n = staffMap.Selected;
                    if (n < 0 || n >= staffMapIds.Count) return;
                    // This text stays until NoteWarp replaces it with the server's reason.
                    warpStatus.Text = "Teleporting.";
                    WarpMapPressed?.Invoke(staffMapIds[n]);
            };
            warp.AddChild(warpGo);
            warpStatus = NoteLabel("Friendly map names. The file id stays off the list.");
            warp.AddChild(warpStatus);
            // The Bosses page can scroll sideways for its five columns. The first row is a tinted
            // header.
            bossTable = TabPage(tabs, "Bosses", true, true);
            bossTable.AddThemeConstantOverride("separation", 1);
            bossTable.AddChild(BossCells("Map", "Boss", "State", "Time", "Coords", new Color(0.72f, 0.68f, 0.58f, 1)));
            // The timer asks for a boss refresh every 2 s while it runs. The visibility handler
            // below starts and stops it.
            bossTimer = new Timer { WaitTime = 2.0, Autostart = false };
            bossTimer.Timeout += () => BossRefresh?.Invoke();
            window.AddChild(bossTimer);
            var creationControls = TabPage(tabs, "Create");
            itemButton = new Button { Text = "Create item", Icon = UiIcons.Mark("plus"), Alignment = HorizontalAlignment.Left };
            UiSkin.FitIcon(itemButton, 18);
            Compact(itemButton);
            itemButton.Pressed += () => Toggle("items");
            creationControls.AddChild(itemButton);
            // The library button starts hidden, so this tab shows only the item button until
            // something else reveals it.
            libraryButton = new Button { Text = "Library browser", Visible = false, Icon = UiIcons.Mark("book"), Alignment = HorizontalAlignment.Left };
            UiSkin.FitIcon(libraryButton, 18);
            Compact(libraryButton);
            libraryButton.Pressed += () => Toggle("libs");
            creationControls.AddChild(libraryButton);
            creationControls.AddChild(CompactLabel("Spawn"));
            var find = new LineEdit { PlaceholderText = "Find a creature" };
            Compact(find);
            find.TextChanged += text => FillSpawnList(text);
            creationControls.AddChild(find);
            spawnChoices = new ItemList { CustomMinimumSize = new Vector2(0, 140), SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            spawnChoices.AddThemeFontSizeOverride("font_size", 12);
            creationControls.AddChild(spawnChoices);
            var countRow = new HBoxContainer();
            countRow.AddThemeConstantOverride("separation", 6);
            var countLabel = CompactLabel("Amount");
            countLabel.VerticalAlignment = VerticalAlignment.Center;
            countRow.AddChild(countLabel);
            // The amount ranges from 1 to 1,000,000 in whole steps.
            spawnCount = new SpinBox { MinValue = 1, MaxValue = 1000000, Step = 1, Rounded = true, Value = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            Compact(spawnCount);
            countRow.AddChild(spawnCount);
            creationControls.AddChild(countRow);
            var spawnNear = new Button { Text = "In front of me" };
            Compact(spawnNear);
            spawnNear.Pressed += () =>
            {
                string id;
                int count;
                if (!TrySpawnPick(out id, out count)) return;
                spawnStatus.Text = "Spawning.";
                // The true flag and zero coordinates are sent for the in-front spawn. The map
                // choice goes through ArmSpawn instead.
                SpawnPressed?.Invoke(id, count, true, 0, 0);
            };
            creationControls.AddChild(spawnNear);
            var spawnPoint = new Button { Text = "Choose on the map" };
            Compact(spawnPoint);
            spawnPoint.Pressed += () =>
            {
                string id;
                int count;
                if (!TrySpawnPick(out id, out count)) return;
                spawnStatus.Text = "Click the map.";
                ArmSpawn(id, count);
            };
            creationControls.AddChild(spawnPoint);
            spawnStatus = NoteLabel("Pick a creature, then stand them in front of you or click the map.");
            creationControls.AddChild(spawnStatus);
            var character = TabPage(tabs, "Character");
            character.AddChild(CompactLabel("Class"));
            staffClass = new OptionButton();
            FitPicker(staffClass);
            // Items are added in ClassIds order, so a selected index maps straight back to a class
            // id.
            foreach (string id in ClassIds)
            {
                staffClass.AddItem(ClassTitle(id));
            }
            character.AddChild(staffClass);
            character.AddChild(CompactLabel("Sex"));
            staffSex = new OptionButton();
            FitPicker(staffSex);
            staffSex.AddItem("Male");
            staffSex.AddItem("Female");
            character.AddChild(staffSex);
            character.AddChild(CompactLabel("Level"));
            staffLevel = new SpinBox { MinValue = 1, MaxValue = 99, Step = 1, Rounded = true, Value = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            Compact(staffLevel);
            character.AddChild(staffLevel);
            var applyCharacter = new Button { Text = "Apply" };
            Compact(applyCharacter);
            applyCharacter.Pressed += () =>
            {
                // The clamp turns a -1 selection into index 0.
                int n = Mathf.Clamp(staffClass.Selected, 0, ClassIds.Length - 1);
                // Index 1 is "Female" because of the order the items were added above.
                string gender = staffSex.Selected == 1 ? "female" : "male";
                int level = Mathf.Clamp((int)staffLevel.Value, 1, 99);
                // The local class, level and gender are updated before the event is raised, so
                // later requests use the new values at once.
                staffClassId = ClassIds[n];
                playerLevel = level;
                playerGender = gender;
                staffStatus.Text = "Applied.";
                StaffPressed?.Invoke(ClassIds[n], level, gender);
            };
            character.AddChild(applyCharacter);
            staffStatus = NoteLabel("Sets this character's class, sex, and level.");
            character.AddChild(staffStatus);
            // Each show or hide re-clamps the window. Hiding it, or any account that is not admin,
            // stops the boss polling.
            window.VisibilityChanged += () =>
            {
                window.ClampInside();
                if (!window.Visible || !adminAccount)
                {
                    bossTimer.Stop();
                    return;
                }
                FillStaffMaps();
                bossTimer.Start();
                // Asks for boss data at once instead of waiting out the first 2 s tick.
                BossRefresh?.Invoke();
            };
            Callable.From(window.ClampInside).CallDeferred();
        }

    // The game's own creature list, sorted by display name.
    public void FillMonsters(GameData data)
        {
            // Replaces the creature list with the game's list, sorts it by shown name ignoring
            // case, then refills it with no filter.
            spawnBook.Clear();
            if (data?.Monsters != null) spawnBook.AddRange(data.Monsters);
            spawnBook.Sort((a, b) => string.Compare(CreatureLabel(a), CreatureLabel(b), StringComparison.OrdinalIgnoreCase));
            FillSpawnList("");
        }

    // At most 80 matches are listed; "Find a creature" narrows them.
        private void FillSpawnList(string query)
        {
            if (spawnChoices == null) return;
            string keep = "";
            // Saves the selected creature's id so the same creature stays selected after the list
            // is filtered again.
            if (spawnChoices.GetSelectedItems().Length > 0)
            {
                int previous = spawnChoices.GetSelectedItems()[0];
                if (previous >= 0 && previous < spawnShown.Count) keep = spawnShown[previous].Id;
            }
            query = (query ?? "").Trim();
            spawnShown.Clear();
            spawnChoices.Clear();
            int restored = -1;
            foreach (var row in spawnBook)
            {
                string label = CreatureLabel(row);
                // A row matches when the query appears in its shown name or in its raw id,
                // ignoring case.
                if (query.Length > 0 && label.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                    && row.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                spawnShown.Add(row);
                spawnChoices.AddItem(label);
                if (row.Id == keep) restored = spawnShown.Count - 1;
                // The list stops at 80 rows. Because spawnBook is sorted, these are the first 80
                // matches in name order.
                if (spawnShown.Count >= 80) { break; }
            }
            // If the earlier choice was filtered out, nothing is selected.
            if (restored >= 0) spawnChoices.Select(restored);
        }

        private static string CreatureLabel(MonsterRow row)
        {
            if (row == null) return "";
            // A missing name falls back to the id, and underscores become spaces: "forest_yeti"
            // shows as "forest yeti".
            string name = string.IsNullOrEmpty(row.Name) ? row.Id : row.Name;
            return name.Replace('_', ' ');
        }

        private bool TrySpawnPick(out string id, out int count)
        {
            id = "";
            count = 1;
            // With nothing selected, the user is prompted. An index outside the list fails with no
            // message.
            if (spawnChoices == null || spawnChoices.GetSelectedItems().Length == 0)
            {
                if (spawnStatus != null) spawnStatus.Text = "Pick a creature.";
                return false;
            }
            int picked = spawnChoices.GetSelectedItems()[0];
            if (picked < 0 || picked >= spawnShown.Count) return false;
            id = spawnShown[picked].Id;
            // The amount is never below 1.
            if (spawnCount != null) count = Mathf.Max(1, (int)spawnCount.Value);
            return true;
        }

        public void NoteIdentity(string classId, int level, string gender = null)
        {
            if (!string.IsNullOrEmpty(classId))
            {
                // The class picker is true staff state, not merely initial state.
                // Without this, admin applies and later requests/practice would keep
                // requesting the stale class beside the updated passport level.
                staffClassId = classId;
                playerClass = classId;
            }
            // Only "female" and "male" are accepted. Any other value, including null, keeps the
            // current gender.
            if (gender == "female" || gender == "male") playerGender = gender;
            // A level of zero or below keeps the current level.
            if (level > 0) playerLevel = level;
            RefreshCarry();
        }

        private void SelectStaff(string classId, int level)
        {
            if (staffClass == null || staffLevel == null) return;
            int index = 0;
            // An unknown class falls back to the first entry. If ids repeat, the last match wins.
            for (int n = 0; n < ClassIds.Length; n++) if (ClassIds[n] == classId) index = n;
            staffClass.Select(index);
            if (staffSex != null) staffSex.Select(playerGender == "female" ? 1 : 0);
            // The level is shown within 1 to 99, matching the spin box range.
            staffLevel.Value = Mathf.Clamp(level < 1 ? 1 : level, 1, 99);
            if (staffStatus != null) staffStatus.Text = "Sets this character's class, sex, and level.";
        }

        private void FillStaffMaps()
        {
            if (staffMap == null) return;
            string keep = "";
            int selected = staffMap.Selected;
            // Saves the selected map id so the same map stays selected after the list is filtered.
            if (selected >= 0 && selected < staffMapIds.Count) keep = staffMapIds[selected];
            string find = staffMapFind == null ? "" : staffMapFind.Text.Trim();
            staffMap.Clear();
            staffMapIds.Clear();
            // Starts at 0, so when the earlier map is filtered out, the first match is selected.
            int restored = 0;
            foreach (var place in LinkBook.Places())
            {
                // Only the friendly label is searched, and the file id is never matched.
                if (find.Length > 0 && place.Label.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0) continue;
                staffMap.AddItem(place.Label);
                staffMapIds.Add(place.Id);
                if (place.Id == keep) restored = staffMap.ItemCount - 1;
            }
            if (staffMap.ItemCount > 0) staffMap.Select(restored);
        }

        private void SendStaffModes()
        {
            // When fillingModes is set, the checkboxes are being changed by NoteModes, so their
            // toggles are not sent back to the server.
            if (fillingModes || staffSuperman == null || staffHidden == null) return;
            ModePressed?.Invoke(staffSuperman.ButtonPressed, staffHidden.ButtonPressed);
        }

        public void NoteModes(bool superman, bool hidden)
        {
            // Stored before the widget check, so RevertModes has the admitted state even if the
            // window has not been built yet.
            modeSuperman = superman;
            modeHidden = hidden;
            if (staffSuperman == null || staffHidden == null) return;
            // The flag covers both assignments, because each one fires Toggled.
            fillingModes = true;
            staffSuperman.ButtonPressed = superman;
            staffHidden.ButtonPressed = hidden;
            fillingModes = false;
            if (modeStatus != null) modeStatus.Text = ModeLine(superman, hidden);
        }

    // Keeping the last known admitted state restores the checkbox immediately while
    // sending nothing.
        public void RevertModes()
        {
            NoteModes(modeSuperman, modeHidden);
        }

        private static string ModeLine(bool superman, bool hidden)
        {
            // One sentence for each of the four on/off combinations.
            if (superman && hidden) return "You cannot be killed. Monsters and players cannot see you.";
            if (superman) return "You cannot be killed.";
            if (hidden) return "Monsters and players cannot see you.";
            return "Both modes are off.";
        }

        public void NoteWarp(string reason)
        {
            // Shows the server's teleport result in place of the "Teleporting." text.
            if (warpStatus != null) warpStatus.Text = reason;
        }
}
