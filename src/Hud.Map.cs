/*
 * Builds and drives the HUD's corner minimap and its full map window. BuildRadar creates every
 * widget once; SetRadar is the per-update entry that pushes the player's position, chart textures
 * and blips into both views, and skips all work while a combined stamp of its inputs is unchanged.
 * ShowPlace points the window at another map through ChartOf's texture cache and sets browseId,
 * which stops SetRadar from updating the window until the map is closed, since SetRadar clears it
 * then. FitChart sizes the board and window to each map's width:height. Social pins come from the
 * own and foreign lists, filtered by a map key that keeps cave pins apart.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    void BuildRadar()
    {
        // Pins are loaded before any widget exists. The fields assigned below are null until this
        // method runs, which is why the other methods check them first.
        LoadPins();
        // Stop makes the minimap take mouse events, so clicks on it do not reach whatever lies
        // beneath it.
        radar = new PlatePanel(8) { MouseFilter = Godot.Control.MouseFilterEnum.Stop };
        radar.SetAnchorsPreset(Godot.Control.LayoutPreset.TopRight);
        // Anchored top-right, so the negative offsets count in from the right edge: a box 240 wide
        // (-248 to -8) and 180 tall (8 to 188).
        radar.OffsetLeft = -248; radar.OffsetTop = 8;
        radar.OffsetRight = -8;  radar.OffsetBottom = 188;

        // PlaceRadarDot falls back to this same 220 x 156 size when the holder has not been laid
        // out yet.
        var holder = new Godot.Control { CustomMinimumSize = new Godot.Vector2(220, 156) };
        radar.AddChild(holder);

        radarImage = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        // Linear filtering smooths the small scaled minimap, while the big map's chart and marks
        // use Nearest below.
        radarImage.TextureFilter = Godot.CanvasItem.TextureFilterEnum.Linear;
        radarImage.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        holder.AddChild(radarImage);

        radarDot = new RadarPlayer
        {
            CustomMinimumSize = new Godot.Vector2(16, 16),
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        // The size is set directly because PlaceRadarDot reads Size to centre the dot, and falls
        // back to 16 x 16 when the size is under 2.
        radarDot.Size = new Godot.Vector2(16, 16);
        holder.AddChild(radarDot);

        // Added after the image and the dot, so Godot draws the marks over both. Ignore lets
        // clicks fall through to the holder's click handler.
        radarMarks = new RadarMarks { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        radarMarks.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        holder.AddChild(radarMarks);

        radarTitle = new Godot.Label
        {
            Text = "Map",
            Position = new Godot.Vector2(6, 2),
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        radarTitle.AddThemeFontSizeOverride("font_size", 12);
        radarTitle.AddThemeColorOverride("font_color", UiSkin.Gold);
        radarTitle.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        radarTitle.AddThemeConstantOverride("outline_size", 1);
        holder.AddChild(radarTitle);

        radarCoords = new Godot.Label
        {
            Text = "0, 0",
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        radarCoords.AddThemeFontSizeOverride("font_size", 11);
        radarCoords.AddThemeColorOverride("font_color", new Godot.Color(0.95f, 0.92f, 0.82f));
        radarCoords.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        radarCoords.AddThemeConstantOverride("outline_size", 1);
        // Anchored bottom-right, the offsets give a 72 x 16 box tucked 6 px in from the right edge
        // and 2 px up from the bottom.
        radarCoords.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomRight);
        radarCoords.OffsetLeft = -78;  radarCoords.OffsetTop = -18;
        radarCoords.OffsetRight = -6;  radarCoords.OffsetBottom = -2;
        holder.AddChild(radarCoords);

        // Clicking the minimap opens the full map.
        holder.GuiInput += (Godot.InputEvent @event) =>
        {
            // Only the left-button press opens the map; the matching release event is ignored.
            if (@event is InputEventMouseButton click && click.Pressed &&
                click.ButtonIndex == MouseButton.Left) OpenMap();
        };
        // The minimap starts as the saved option says; SetMinimapShown keeps the two in step
        // afterwards.
        radar.Visible = MapViewOptions.Minimap;
        play.AddChild(radar);

        // The corner tools: home, rankings and the rest.
        var tools = new HBoxContainer { Name = "CornerTools", MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        tools.AddThemeConstantOverride("separation", 4);
        tools.SetAnchorsPreset(Godot.Control.LayoutPreset.TopRight);
        // Same left and right edges as the minimap, starting at 192, which is 4 px below the
        // minimap's bottom of 188.
        tools.OffsetLeft = -248; tools.OffsetTop = 192;
        tools.OffsetRight = -8;  tools.OffsetBottom = 232;
        // Built by hand rather than through CornerIcon because it also carries a hidden shade
        // strip and a timer label as children.
        homeButton = new Button { TooltipText = "Teleport to Border Village", Icon = UiIcons.Mark("house"), FocusMode = Godot.Control.FocusModeEnum.None };
        UiSkin.PaintSlot(homeButton, 36);
        homeButton.ExpandIcon = true;
        homeButton.AddThemeConstantOverride("icon_max_width", 22);
        homeButton.ClipContents = true;
        var homeCool = new ColorRect
        {
            Name = "Cool", Color = new Godot.Color(0.12f, 0.12f, 0.14f, 0.72f),
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Visible = false
        };
        // The shade is anchored along the button's bottom edge across its full width and starts
        // hidden.
        homeCool.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.BottomWide);
        homeButton.AddChild(homeCool);
        var homeTimer = new Godot.Label
        {
            Name = "Timer", MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = Godot.HorizontalAlignment.Center,
            VerticalAlignment = Godot.VerticalAlignment.Center, Visible = false
        };
        homeTimer.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        homeTimer.AddThemeFontSizeOverride("font_size", 11);
        homeTimer.AddThemeColorOverride("font_color", Godot.Colors.White);
        homeTimer.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        homeTimer.AddThemeConstantOverride("outline_size", 1);
        homeButton.AddChild(homeTimer);
        // Nothing happens on a press when no handler is attached to HomePressed.
        homeButton.Pressed += () => HomePressed?.Invoke();
        tools.AddChild(homeButton);
        var rankButton = CornerIcon("Rankings", "rank");
        rankButton.Pressed += () => Toggle("rank");
        tools.AddChild(rankButton);
        // These three buttons get no Pressed handler here.
        tools.AddChild(CornerIcon("Mail", "mail"));
        tools.AddChild(CornerIcon("Durability", "durability"));
        tools.AddChild(CornerIcon("Achievements", "achievements"));
        play.AddChild(tools);

        // The big map window, 900 x 580: the map beside a scrollable column
        // of map tools, and the marker editor in between when it is open.
        mapFrame = Window("map", "Map", new Godot.Vector2(900, 580), true);
        mapFrame.DressContent(10, 8, 6);
        mapFrame.Visible = false;
        var settings = mapFrame.AddHeaderButton(UiIcons.Mark("options"), "What the map shows");
        warpButton = mapFrame.AddHeaderButton(UiIcons.Mark("warp"), "Teleport to");
        // The warp button's visibility is read from adminAccount once, at build time.
        warpButton.Visible = adminAccount;
        warpButton.Pressed += ArmWarp;
        var mapBox = new HBoxContainer();
        mapBox.AddThemeConstantOverride("separation", 8);
        mapBox.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;

        // The tools dock to the map's left edge, packed into one column;
        // the list below scrolls instead of growing the window.
        var toolCol = new VBoxContainer
        {
            CustomMinimumSize = new Godot.Vector2(200, 0),
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill
        };
        toolCol.AddThemeConstantOverride("separation", 6);
        // Horizontal scrolling is disabled, so the marker list only ever scrolls vertically.
        Godot.ScrollContainer toolScroll = new Godot.ScrollContainer
        {
            CustomMinimumSize = new Godot.Vector2(200, 200),
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = Godot.ScrollContainer.ScrollMode.Disabled
        };
        var markerColumn = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        markerColumn.AddThemeConstantOverride("separation", 2);
        var markHead = new HBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        markHead.AddChild(new Label { Text = "Markers", SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill });
        placeButton = MarkIcon("plus", "Place marker");
        placeButton.Pressed += ArmPlace;
        markHead.AddChild(placeButton);

        var filterColumn = new VBoxContainer();
        filterColumn.AddThemeConstantOverride("separation", 0);
        // Each checkbox sets one flag on mapFilter, the object that is later handed to mapMarks as
        // Shown.
        AddFilter(filterColumn, "Markers", on => mapFilter.Marks = on);
        AddFilter(filterColumn, "Monsters", on => mapFilter.Monsters = on);
        AddFilter(filterColumn, "Animals", on => mapFilter.Animals = on);
        AddFilter(filterColumn, "Players", on => mapFilter.Players = on);
        AddFilter(filterColumn, "Party", on => mapFilter.Party = on);
        AddFilter(filterColumn, "Sub-bosses", on => mapFilter.SubBosses = on);
        AddFilter(filterColumn, "Bosses", on => mapFilter.Bosses = on);
        AddFilter(filterColumn, "NPCs", on => mapFilter.Npcs = on);
        AddFilter(filterColumn, "Entrances", on => mapFilter.Entrances = on);

        var filtersPopup = new Godot.PopupPanel();
        var popupPad = new Godot.MarginContainer();
        popupPad.AddThemeConstantOverride("margin_left", 8);
        popupPad.AddThemeConstantOverride("margin_right", 8);
        popupPad.AddThemeConstantOverride("margin_top", 6);
        popupPad.AddThemeConstantOverride("margin_bottom", 6);
        popupPad.AddChild(filterColumn);
        filtersPopup.AddChild(popupPad);
        settings.Pressed += () =>
        {
            // Drops the popup just under the settings button: its global position plus its height,
            // cast to Vector2I because popup windows take integer positions.
            filtersPopup.Position = (Godot.Vector2I)(settings.GlobalPosition + new Godot.Vector2(0, settings.Size.Y));
            filtersPopup.Popup();
        };
        // filterColumn lives only inside this popup and is never added to the tool column.
        mapFrame.AddChild(filtersPopup);
        markerColumn.AddChild(markHead);
        // The marker list starts empty; RefreshMarkList fills it when SetRadar enters a new map.
        markList = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        markerColumn.AddChild(markList);
        toolScroll.AddChild(markerColumn);
        toolCol.AddChild(toolScroll);
        mapBox.AddChild(toolCol);

        // The marker editor sits between the tools and the map.
        editor = new VBoxContainer { Visible = false, ClipContents = true,
            CustomMinimumSize = new Godot.Vector2(0, 0) };
        editor.AddThemeConstantOverride("separation", 6);
        editor.AddChild(new Label { Text = "Marker" });
        markName = new LineEdit { Text = "Mark", PlaceholderText = "Mark name" };
        UiSkin.PaintField(markName);
        markName.TextChanged += OnMarkName;
        // A shared pin is sent again when the name field loses focus, carrying whatever name the
        // field holds at that point.
        markName.FocusExited += () =>
        {
            MapPin pin = Selected();
            if (pin != null && pin.Shared) SendMark?.Invoke(PinMessage(pin, false));
        };
        editor.AddChild(markName);
        // pinName and markName refer to the same LineEdit.
        pinName = markName;
        editor.AddChild(SwatchRow(true));
        editor.AddChild(SwatchRow(false));
        privacyPick = new OptionButton();
        // Items land at indices 0, 1 and 2 in the order Self, Party, Guild. With an id of -1,
        // Godot uses the index as the id.
        privacyPick.AddItem("Self", -1); privacyPick.AddItem("Party", -1); privacyPick.AddItem("Guild", -1);
        privacyPick.ItemSelected += OnPrivacy;
        editor.AddChild(privacyPick);
        removeButton = new Button { Text = "Remove" };
        removeButton.Pressed += RemoveSelected;
        editor.AddChild(removeButton);
        Godot.Button doneButton = new Button { Text = "Close" };
        doneButton.Pressed += CloseEditor;
        editor.AddChild(doneButton);
        mapBox.AddChild(editor);

        // The map sits in a board that fits its world's proportions, so a
        // narrow town is not a square with empty corners.
        mapBoard = new Godot.Control
        {
            CustomMinimumSize = new Godot.Vector2(460, 480),
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkBegin
        };
        var frameBorder = new Godot.Panel { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        var frameStyle = new StyleBoxFlat
        {
            BgColor = new Godot.Color(0.03f, 0.025f, 0.02f),
            BorderColor = new Godot.Color(0.62f, 0.46f, 0.2f),
            ShadowColor = new Godot.Color(0, 0, 0, 0.55f), ShadowSize = 4
        };
        frameStyle.SetBorderWidthAll(2);
        frameStyle.SetCornerRadiusAll(14);
        frameBorder.AddThemeStyleboxOverride("panel", frameStyle);
        frameBorder.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        mapBoard.AddChild(frameBorder);
        mapImage = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        mapImage.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        mapBoard.AddChild(mapImage);
        mapChart = new MapChartView
        {
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            TextureFilter = Godot.CanvasItem.TextureFilterEnum.Nearest
        };
        mapChart.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        // The chart is inset 4 px on every side so it stays inside the 2 px frame border and its
        // rounded corners.
        mapChart.OffsetLeft = 4; mapChart.OffsetTop = 4;
        mapChart.OffsetRight = -4; mapChart.OffsetBottom = -4;
        mapBoard.AddChild(mapChart);

        // Unlike the chart, the marks layer takes mouse input and passes presses on to OnMapPress.
        // mapChart.Marks links the two layers.
        mapMarks = new MapMarks
        {
            MouseFilter = Godot.Control.MouseFilterEnum.Stop,
            Shown = mapFilter,
            ClipContents = false,
            TextureFilter = Godot.CanvasItem.TextureFilterEnum.Nearest
        };
        mapMarks.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        mapMarks.OffsetLeft = 4; mapMarks.OffsetTop = 4;
        mapMarks.OffsetRight = -4; mapMarks.OffsetBottom = -4;
        mapMarks.Pressed = OnMapPress;
        mapChart.Marks = mapMarks;
        mapBoard.AddChild(mapMarks);
        mapHint = new Label { Text = "Scroll to zoom", MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        mapHint.AddThemeFontSizeOverride("font_size", 12);
        mapHint.AddThemeColorOverride("font_color", new Godot.Color(0.85f, 0.8f, 0.65f, 0.8f));
        mapHint.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        mapHint.AddThemeConstantOverride("outline_size", 2);
        mapHint.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomLeft);
        mapHint.OffsetLeft = 8; mapHint.OffsetTop = -22; mapHint.OffsetRight = 240; mapHint.OffsetBottom = -4;
        mapBoard.AddChild(mapHint);
        mapBox.AddChild(mapBoard);
        mapFrame.Body.AddChild(mapBox);
    }

    /// <summary>A corner button with an ink icon, framed like the rest of the hud.</summary>
    Button CornerIcon(string tip, string mark)
    {
        var button = new Button
        {
            TooltipText = tip,
            Icon = UiIcons.Mark(mark),
            FocusMode = Godot.Control.FocusModeEnum.None
        };
        UiSkin.PaintSlot(button, 36);
        button.ExpandIcon = true;
        button.AddThemeConstantOverride("icon_max_width", 22);
        button.ClipContents = true;
        return button;
    }

    /// <summary>
    /// False when no "map" window is registered, as well as when it is hidden.
    /// </summary>
    public bool MapOpen => windows.TryGetValue("map", out UiWindow map) && map.Visible;

    /// <summary>Shows or hides the minimap, keeping the saved option and the
    /// minimap checkbox in step.</summary>
    public void SetMinimapShown(bool on)
    {
        // The saved option changes first. SetPressedNoSignal then moves the checkbox without
        // firing its toggled signal, and IsInstanceValid skips a checkbox that has already been
        // freed.
        MapViewOptions.SetMinimap(on);
        if (radar != null)
            radar.Visible = on;
        if (minimapToggle != null && GodotObject.IsInstanceValid(minimapToggle) &&
            minimapToggle.ButtonPressed != on)
            minimapToggle.SetPressedNoSignal(on);
    }

    /// <summary>The blips list gets a cheap stamp so the minimap only redraws
    /// when something on it actually moved or faded.</summary>
    static int BlipStamp(List<MapBlip> blips)
    {
        int stamp = blips?.Count ?? 0;
        if (blips == null) return stamp;
        for (int i = 0; i < blips.Count; i++)
            stamp = stamp * 31 + blips[i].X + blips[i].Y * 4096 + blips[i].Rank;
        return stamp;
    }

    /// <summary>
    /// Width and height are clamped to at least 1 because they divide x and y when the player's
    /// position is normalised below.
    /// </summary>
    public void SetRadar(string mapId, string place, bool cave, int x, int y,
        int width, int height, Texture2D chart, Texture2D local, List<MapBlip> blips,
        int localX0, int localY0, int spanX, int spanY)
    {
        radarMap = string.IsNullOrEmpty(mapId) ? "world" : mapId;
        radarCave = cave;
        radarX = x;
        radarY = y;
        radarW = Math.Max(1, width);
        radarH = Math.Max(1, height);
        // A closed map snaps back to where the player is.
        if (!MapOpen)
            browseId = "";
        bool viewingLive = string.IsNullOrEmpty(browseId);
        bool radarVisible = radar != null && radar.Visible;
        // A new chart on the open live map redraws even when nothing else changed.
        bool mapChanged = viewingLive && MapOpen && mapMarks != null && chart != null && !ReferenceEquals(mapMarks.Chart, chart);
        // HashCode.Combine takes at most eight values, so the stamp is built in two steps. Width,
        // height and both textures are not part of it; a change to only those gets through just
        // when mapChanged catches a new chart.
        int stamp = HashCode.Combine(radarMap, cave, x, y, localX0, localY0, spanX,
            BlipStamp(blips));
        stamp = HashCode.Combine(stamp, spanY, place, radarVisible, MapOpen);
        if (stamp == radarStamp && !mapChanged)
            return;
        radarStamp = stamp;
        if (radarVisible)
        {
        if (radarTitle != null)
            radarTitle.Text = string.IsNullOrEmpty(place) ? radarMap : place;
        if (radarCoords != null)
            radarCoords.Text = x + ", " + y;
        if (radarImage != null && local != null && !ReferenceEquals(radarImage.Texture, local))
            radarImage.Texture = local;
        PlaceRadarDot();
        }
        // The chart texture is stored on mapImage, but mapImage stays hidden; the window shows the
        // chart through mapMarks.Chart further down.
        if (mapImage != null && MapOpen)
        {
            if (chart != null)
                mapImage.Texture = chart;
            mapImage.Visible = false;
        }
        // The minimap stays the live chart: the map window browses other maps
        // but the corner of the screen is always us.
        IReadOnlyList<ChartMark> sites = cave ? Array.Empty<ChartMark>()
            : LinkBook.Marks(radarMap);
        // MapId is kept current even while the minimap is hidden; everything else on it updates
        // only when it is visible.
        if (radarMarks != null)
            radarMarks.MapId = radarMap;
        if (radarMarks != null && radarVisible)
        {
            radarMarks.Blips = blips;
            radarMarks.OriginX = localX0;
            radarMarks.OriginY = localY0;
            // The spans are clamped to at least 1, so a zero span never reaches the marks layer.
            radarMarks.SpanX = Math.Max(1, spanX);
            radarMarks.SpanY = Math.Max(1, spanY);
            radarMarks.Pins = MarksHere();
            radarMarks.Sites = sites;
            radarMarks.QueueRedraw();
        }
        if (mapMarks != null && MapOpen && viewingLive)
        {
            mapMarks.MapId = radarMap;
            mapMarks.ShowPlayer = true;
            mapMarks.Pins = MarksHere();
            mapMarks.Sites = sites;
            mapMarks.MapW = radarW;
            mapMarks.MapH = radarH;
            if (chart != null)
                mapMarks.Chart = chart;
            // Entering a new map resets zoom and pan and refits the board.
            if (chartMap != radarMap)
            {
                chartMap = radarMap;
                mapMarks.Zoom = 1f;
                mapMarks.Pan = new Vector2(radarW * 0.5f, radarH * 0.5f);
                mapMarks.HasPan = true;
                FitChart(radarMap, radarW, radarH);
                mapFrame?.SetTitle(string.IsNullOrEmpty(place) ? "Map" : place);
                RefreshMarkList(); // the rows of this map's markers, as the pins above
            }
            // Normalised to 0..1 of the map. For example, x = 50 on a map 200 wide gives 0.25.
            mapMarks.Player = new Vector2((float)x / radarW, (float)y / radarH);
            // The full map carries every blip the minimap has.
            mapMarks.Blips = blips;
            mapMarks.QueueRedraw();
        }
    }

    /// <summary>
    /// Gives the same answer as SetRadar's viewingLive local.
    /// </summary>
    bool ViewingLive() => string.IsNullOrEmpty(browseId);

    /// <summary>Show another map in the window, with zoom and pan just like
    /// the live one. The minimap keeps tracking the player either way.</summary>
    void ShowPlace(string id)
    {
        if (mapMarks == null || string.IsNullOrEmpty(id)) return;
        // The live map counts only outside caves, so a cave's id shows as a browsed map rather
        // than the live one. If ChartOf fails, nothing in the view changes.
        bool live = id == radarMap && !radarCave;
        if (!ChartOf(id, out Texture2D tex, out int w, out int h)) return;
        // An empty browseId on the live map lets SetRadar resume updating the window.
        browseId = live ? "" : id;
        chartMap = id;
        mapMarks.Chart = tex;
        mapMarks.MapW = w;
        mapMarks.MapH = h;
        mapMarks.MapId = id;
        mapMarks.Sites = LinkBook.Marks(id);
        mapMarks.ShowPlayer = live;
        // On the live map the existing blips are kept; any other map gets none.
        mapMarks.Blips = live ? mapMarks.Blips : null; // a monster stream is a live-map thing
        mapMarks.Pins = live ? MarksHere() : PinsOn(id);
        if (live) mapMarks.Player = new Vector2((float)radarX / Math.Max(1, w),
            (float)radarY / Math.Max(1, h));
        mapMarks.Zoom = 1f;
        // The view is centred and unzoomed. A 300 x 200 map pans to (150, 100).
        mapMarks.Pan = new Vector2(w * 0.5f, h * 0.5f);
        mapMarks.HasPan = true;
        mapMarks.QueueRedraw();
        FitChart(id, w, h);
        if (mapFrame != null)
        {
            string label = LinkBook.PlaceLabel(id);
            mapFrame.SetTitle(string.IsNullOrEmpty(label) ? "Map" : label);
        }
    }

    /// <summary>A world's chart and size, from the cache or built from the
    /// map file. False when the map is unknown or cannot be read.</summary>
    bool ChartOf(string id, out Texture2D tex, out int w, out int h)
    {
        tex = null;
        w = h = 0;
        if (string.IsNullOrEmpty(id)) return false;
        // Only successful loads are cached, so an unknown or unreadable id is looked up again on
        // every call.
        if (charts.TryGetValue(id, out var cached) && cached.Item1 != null)
        {
            tex = cached.Item1;
            w = cached.Item2;
            h = cached.Item3;
            return true;
        }
        if (!MirMap.SafeId(id)) return false;
        string path = MirMap.PathFor(id);
        if (!System.IO.File.Exists(path)) return false;
        // The id "0" alone gets true for Load's second argument.
        MirMap map = MirMap.Load(path, id == "0");
        if (map == null) return false;
        tex = MapView.PaintChart(map);
        if (tex == null) return false;
        w = map.Width;
        h = map.Height;
        charts[id] = (tex, w, h);
        return true;
    }

    /// <summary>The social marks drawn on one map.</summary>
    List<MapPin> PinsOn(string mapId)
    {
        // Compares the raw id, so pins stored under a cave key such as "3:cave" never match here.
        var result = new List<MapPin>();
        foreach (var pin in pins)
            if (pin.Map == mapId) result.Add(pin);
        foreach (var pin in foreign)
            if (pin.Map == mapId) result.Add(pin);
        return result;
    }

    /// <summary>Match the board to the map's own width:height so the chart
    /// fills it instead of sitting in a square box.</summary>
    void FitChart(string id, int mapW, int mapH)
    {
        if (mapBoard == null || mapW < 1 || mapH < 1) return;
        // Returns early when the same map and size are already fitted, so repeated calls do not
        // resize the window. A change in the editor's visibility alone does not get past this
        // check.
        if (fittedMap == id && fittedW == mapW && fittedH == mapH) return;
        fittedMap = id;
        fittedW = mapW;
        fittedH = mapH;
        float aspect = (float)mapW / mapH;
        float boardH = 520f; // the common height across the map views
        float boardW = boardH * aspect;
        const float cap = 640f, floorW = 280f; // wider worlds scale down
        // Example: a 400 x 200 map (aspect 2) wants 1040 wide, is capped to 640, and so becomes
        // 320 tall. A 100 x 400 map wants 130, is floored to 280, and so becomes 1120 tall.
        if (boardW > cap) { boardW = cap; boardH = boardW / aspect; }
        if (boardW < floorW) { boardW = floorW; boardH = boardW / aspect; }
        mapBoard.CustomMinimumSize = new Godot.Vector2(boardW, boardH);
        float editW = editor != null && editor.Visible ? Mathf.Max(196f, editor.CustomMinimumSize.X) : 0f;
        // 208 allows for the tool column and 48 plus 88 for the window's chrome. The 640 x 320
        // board above asks for 896 x 408.
        Godot.Vector2 want = new(208f + boardW + 48f + (editW > 0f ? editW + 8f : 0f), boardH + 88f);
        mapFrame?.SetChosenSize(want);
    }

    void OpenMap()
    {
        // Does nothing when no map window is registered.
        if (windows.TryGetValue("map", out UiWindow map))
        {
            map.Visible = true;
            RaiseWindow(map);
            ShowMarks();
            // The radarW > 1 check skips the refit until a real map width has been reported.
            if (string.IsNullOrEmpty(browseId) && radarW > 1)
                FitChart(radarMap, radarW, radarH); // refit a board left on another map's proportions
        }
    }

    /// <summary>Opens the map window, or closes it when it is open.</summary>
    public void ToggleMap()
    {
        if (!windows.TryGetValue("map", out UiWindow map)) return;
        if (map.Visible) map.Visible = false;
        else OpenMap();
    }

    void PlaceRadarDot()
    {
        if (radarDot == null) return;
        // The holder is the dot's parent. Before layout settles, both sizes fall back to the built
        // ones; 220 x 156 with a 16 px dot places it at (102, 70).
        Godot.Control holder = radarDot.GetParent() as Godot.Control;
        Godot.Vector2 box = holder?.Size ?? Godot.Vector2.Zero;
        if (box.X < 2) box = new Godot.Vector2(220, 156); // layout not settled yet
        Godot.Vector2 dot = radarDot.Size;
        if (dot.X < 2) dot = new Godot.Vector2(16, 16);
        // The local view is centred on the player, so the dot sits in the middle.
        radarDot.Position = new Godot.Vector2(box.X * 0.5f - dot.X * 0.5f,
            box.Y * 0.5f - dot.Y * 0.5f);
    }

    // Social marks.
    string PinKey() => radarCave ? radarMap + ":cave" : radarMap;

    /// <summary>What this map shows of the social marks: its own, plus those
    /// shared by others on the same map.</summary>
    public List<MapPin> MarksHere()
    {
        List<MapPin> here = PinsHere();
        string pinKey = PinKey();
        foreach (MapPin pin in foreign)
            if (pin.Map == pinKey) here.Add(pin);
        return here;
    }

    /// <summary>
    /// Own pins only, matched on the same cave-aware key as MarksHere.
    /// </summary>
    List<MapPin> PinsHere()
    {
        var result = new List<MapPin>();
        string key = PinKey();
        foreach (MapPin pin in pins)
            if (pin.Map == key) result.Add(pin);
        return result;
    }

    public void ClearForeign()
    {
        // ShowMarks runs right after the clear so the dropped foreign pins leave the views.
        foreign.Clear();
        ShowMarks();
    }
}
