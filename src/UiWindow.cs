using System;
using Godot;

namespace MirNext;

// One movable window. Dragged by its title bar, remembered by layout id, and given a fixed size only when it asks
// for one. With no chosen size it is handed the size its contents need.
public partial class UiWindow : PanelContainer
{
    private sealed partial class SizeHost : Control
    {
        public System.Func<bool> Locked;
        public System.Func<Vector2> Measure;

        public override Vector2 _GetMinimumSize()
        {
            // While the window has a chosen size, the host reports no minimum of its own, so the
            // column's content cannot grow the window past chosenSize. Collapsing lifts this,
            // because Locked is false while Collapsed.
            if (Locked != null && Locked()) return Vector2.Zero;
            return Measure?.Invoke() ?? Vector2.Zero;
        }
    }

    private readonly Control titleBar;
    private readonly Label heading;
    private readonly Button lockButton;
    private readonly Control host;   // holds the content column; reports no minimum while the window has a chosen
                                     // size, so the content cannot push the window larger
    private readonly Control headerGap;
    private readonly VBoxContainer column;
    private readonly VBoxContainer body;
    private readonly MarginContainer inset;     // holds `body` with the window's inner padding on every side
    private Control titleMark;                  // the small emblem at the head of the title bar
    private Button collapseButton;              // present only when the window was asked to be collapsible
    private Control resizeGrip;                 // resize corner, added by AllowResize
    private bool collapsible;
    private bool wantCollapsed;                 // a saved collapsed state, waiting for the button to exist
    private Vector2 expandedSize;               // the user's size while expanded, so it can be restored
    private bool dragging;
    private Vector2 dragFrom;
    private bool placed;
    private Vector2 chosenSize;
    private bool sizeLocked;
    private bool resizing;
    public string LayoutId { get; }
    public bool Closable { get; }
    public bool Locked { get; private set; }
    public bool Collapsed { get; private set; }
    public bool SeeThrough { get; set; }

    public void SetTitle(string text)
    {
        if (heading != null && !string.IsNullOrEmpty(text)) heading.Text = text;
    }

    // Whether the window draws the shared texture plate behind its content. A panel whose scene already paints its
    // own backing turns this off and the window is just chrome and behaviour around it.
    public bool Plated { get => plated; }

    // The layout the window's content goes in. Everything a panel puts inside the frame sits below the title bar.
    public VBoxContainer Body { get => body; }

    // How strong the plate round a window's body reads. Windows start at 0.9.
    public float PlateAlpha
    {
        get => plateAlpha;
        set
        {
            plateAlpha = value;
            QueueRedraw();
        }
    }

    public UiWindow(string layoutId, string title, Vector2 size, bool canClose)
    {
        plated = true;
        plateAlpha = 0.9f;
        platePad = 8;
        resizeFloor = new Vector2(220f, 180f);
        LayoutId = layoutId;
        Closable = canClose;
        CustomMinimumSize = size;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiSkin.PlateMargins(8));

        host = new SizeHost { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill, ClipContents = true,
            Locked = () => sizeLocked && !Collapsed,
            Measure = () => column.GetCombinedMinimumSize() };
        column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 0);
        host.AddChild(column);
        column.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(host);

        titleBar = new HBoxContainer();
        titleBar.AddThemeConstantOverride("separation", 6);
        titleBar.CustomMinimumSize = new Vector2(0f, 26f);
        titleBar.Resized += QueueRedraw;
        column.Resized += QueueRedraw;
        column.AddChild(titleBar);
        heading = new Label { Text = title, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        heading.AddThemeFontSizeOverride("font_size", 13);
        heading.AddThemeColorOverride("font_color", UiSkin.Gold);
        titleBar.AddChild(heading);
        lockButton = new Button { TooltipText = "Lock position", Icon = UiIcons.Lock(false) };
        UiSkin.PaintSlot(lockButton, 22);
        lockButton.Pressed += ToggleLock;
        titleBar.AddChild(lockButton);
        if (canClose)
        {
            var closeButton = new Button { TooltipText = "Close", Icon = UiIcons.Close() };
            UiSkin.PaintSlot(closeButton, 22);
            closeButton.Pressed += () => Visible = false;
            titleBar.AddChild(closeButton);
        }

        // One gap under the title, where the seam between header and content is drawn.
        headerGap = new Control { CustomMinimumSize = new Vector2(0f, 10f), MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headerGap.Resized += QueueRedraw;
        column.AddChild(headerGap);
        inset = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill };
        body = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 6);
        inset.AddChild(body);
        column.AddChild(inset);

        titleBar.GuiInput += OnTitleInput;
        LoadLayout();
    }

    // The window body's plate toggle, opacity and padding.
    private bool plated;
    private float plateAlpha;
    private int platePad;

    public void HideFrame()
    {
        titleBar.Visible = false;
        if (headerGap != null) headerGap.Visible = false;
        plated = false;
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        QueueRedraw();
    }

    // The content-only presentation when hidden: no title, no close, no lock, no draggable header and no plate.
    public void SetChrome(bool shown)
    {
        if (heading != null) heading.Visible = shown;
        if (titleMark != null) titleMark.Visible = shown;
        titleBar.Visible = shown;
        if (headerGap != null)
        {
            headerGap.Visible = shown;
            headerGap.CustomMinimumSize = shown ? new Vector2(0f, 10f) : Vector2.Zero;   // no bare seam line when
                                                                                         // there is no title above
        }
        plated = shown;
        // The column itself keeps no separation; the header gap is the only space between title and body.
        column.AddThemeConstantOverride("separation", 0);
        // With chrome shown, the body gap is 8 when an inner padding is set and 6 otherwise.
        // Without chrome it is 2.
        body.AddThemeConstantOverride("separation", shown ? Mathf.Max(6, innerPad > 0 ? 8 : 6) : 2);
        AddThemeStyleboxOverride("panel", shown ? UiSkin.PlateMargins(platePad) : new StyleBoxEmpty());
        ApplyInset();
        QueueRedraw();
    }

    public void SetPlatePad(int pad)
    {
        platePad = Math.Max(0, pad);
        if (plated)
            AddThemeStyleboxOverride("panel", UiSkin.PlateMargins(platePad));
    }

    public void DressContent(int plate = 12, int insetPad = 10, int gap = 8)
    {
        SetPlatePad(plate);
        innerPad = Math.Max(0, insetPad);
        column.AddThemeConstantOverride("separation", 0);
        body.AddThemeConstantOverride("separation", gap);
        ApplyInset();
    }

    private int innerPad;

    // Pad the body inside the plate; without a plate the content sits flush.
    private void ApplyInset()
    {
        if (inset == null) return;
        // innerPad is kept while unplated, so turning the plate back on restores the same padding.
        int pad = plated ? innerPad : 0;
        inset.AddThemeConstantOverride("margin_left", pad);
        inset.AddThemeConstantOverride("margin_top", pad);
        inset.AddThemeConstantOverride("margin_right", pad);
        inset.AddThemeConstantOverride("margin_bottom", pad);
    }

    // True when the layout file remembers a size for this window.
    public bool HasSavedSize() => TrySavedSize(out _);

    // True when a size is remembered and its height lies below the given limit.
    public bool HasCompactSavedSize(float maxHeight)
    {
        return TrySavedSize(out var saved) && saved.Y > 40f && saved.Y < maxHeight;
    }

    // Give the window a fixed size, never smaller than the resize floor. From then on its contents no longer
    // decide its size.
    public void SetChosenSize(Vector2 size)
    {
        // Both axes are floored separately. With a floor of (220, 180), a request of (150, 400)
        // becomes (220, 400).
        chosenSize = new Vector2(Mathf.Max(resizeFloor.X, size.X), Mathf.Max(resizeFloor.Y, size.Y));
        sizeLocked = true;
        CustomMinimumSize = chosenSize;
        Size = chosenSize;
        // UpdateMinimumSize is needed here because _GetMinimumSize now returns chosenSize; the
        // container would otherwise keep its old cached minimum.
        UpdateMinimumSize();
    }

    // Use the player's saved size when there is one of a sensible height, otherwise the fallback.
    public void EnsureChosenSize(Vector2 fallback, float staleAt = 640f)
    {
        // A saved height at or above staleAt is treated as stale and replaced by the fallback.
        // With the default of 640, a saved height of 700 gives way to the fallback.
        if (TrySavedSize(out var saved) && saved.Y >= 80f && saved.Y < staleAt)
            SetChosenSize(saved);
        else
            SetChosenSize(fallback);
    }

    /// <summary>
    /// Collapsed is checked before the chosen size, so a collapsed window reports only its
    /// title-bar minimum even when sizeLocked is set. Without this order the chosen size would hold
    /// the window open.
    /// </summary>
    public override Vector2 _GetMinimumSize()
    {
        // When collapsed the window is pinned to just its title bar; the content is hidden, not freed.
        if (Collapsed) return base._GetMinimumSize();
        // A chosen size under 80 on either axis is ignored here, and the window falls back to the
        // container minimum.
        if (sizeLocked && chosenSize.X >= 80f && chosenSize.Y >= 80f) return chosenSize;
        return base._GetMinimumSize();
    }

    private bool TrySavedSize(out Vector2 saved)
    {
        saved = Vector2.Zero;
        var cfg = new ConfigFile();
        if (cfg.Load("user://ui_layout.cfg") != Error.Ok || !cfg.HasSectionKey(LayoutId, "w")
            || !cfg.HasSectionKey(LayoutId, "h"))
            return false;
        saved = new Vector2((float)cfg.GetValue(LayoutId, "w", 0f), (float)cfg.GetValue(LayoutId, "h", 0f));
        // A remembered size under 80 wide or 40 high counts as none. Callers add their own height
        // limits on top of this: 80 in EnsureChosenSize and 40 in HasCompactSavedSize.
        return saved.X >= 80f && saved.Y >= 40f;
    }

    private Vector2 resizeFloor;
    public override void _Draw()
    {
        if (!plated) return;

        PlateArt.Plate(this, new Rect2(Vector2.Zero, Size), 6f, plateAlpha, false, true);

        if (titleBar == null || !titleBar.Visible || headerGap == null || !headerGap.Visible
            || titleBar.Size.Y < 8f || headerGap.Size.Y < 4f)
            return;
        // The seam sits at the vertical middle of the header gap, in the window's own coordinates.
        // It is drawn only when it falls below the title bar and at least 8 pixels above the
        // bottom edge.
        var rule = (headerGap.GlobalPosition - GlobalPosition).Y + headerGap.Size.Y * 0.5f;
        if (rule < titleBar.GlobalPosition.Y - GlobalPosition.Y + titleBar.Size.Y + 1f || rule > Size.Y - 8f)
            return;

        // Darken the header area, then draw a bright and a dark rule along the header-to-content seam.
        var bodyInset = PlateArt.RoundRect(new Rect2(2.5f, 2.5f, Size.X - 5f, rule - 2.5f), 4.5f);
        DrawColoredPolygon(bodyInset.ToArray(), new Color(0, 0, 0, 0.32f));
        DrawLine(new Vector2(7f, rule + 0.5f), new Vector2(Size.X - 7f, rule + 0.5f),
            new Color(PlateArt.BrightGold, 0.45f), 1f, true);
        DrawLine(new Vector2(7f, rule + 1.5f), new Vector2(Size.X - 7f, rule + 1.5f),
            new Color(0, 0, 0, 0.4f), 1f, true);
    }

    // Move the lock button between the title bar and a header band a panel has filled. No-op if already there.
    public void MoveLock(Control band)
    {
        // Reparenting moves only the lock button; its Pressed handler goes with it.
        if (band == null || lockButton.GetParent() == band) return;
        lockButton.GetParent()?.RemoveChild(lockButton);
        band.AddChild(lockButton);
    }

    public void RestoreLock()
    {
        if (lockButton.GetParent() == titleBar) return;
        lockButton.GetParent()?.RemoveChild(lockButton);
        titleBar.AddChild(lockButton);
        // This puts the button back just after the heading. Any emblem or header buttons added
        // since then can shift where that position is.
        titleBar.MoveChild(lockButton, heading.GetIndex() + 1);
    }

    // Fit the window to its contents and center it in its parent (or the viewport), deferred so the layout has
    // settled first.
    public void CenterOnScreen()
    {
        Callable.From(() =>
        {
            // The call is deferred, so the window may have been freed before it runs.
            if (!GodotObject.IsInstanceValid(this)) return;

            FitContents();
            var room = GetParent() as Control;
            var size = room?.Size ?? Vector2.Zero;
            // A parent under 100 wide is taken to be not laid out yet, so the visible viewport is
            // used instead.
            if (size.X < 100f) size = GetViewport().GetVisibleRect().Size;
            var ownSize = Size.X > 40f ? Size : CustomMinimumSize;
            Position = new Vector2(Mathf.Round(Mathf.Max(0f, (size.X - ownSize.X) * 0.5f)),
                Mathf.Round(Mathf.Max(0f, (size.Y - ownSize.Y) * 0.5f)));
        }).CallDeferred();
    }

    public void DragFrom(Control control)
    {
        control.GuiInput += OnTitleInput;
    }

    public Button AddHeaderButton(Texture2D icon, string tip)
    {
        var button = new Button { TooltipText = tip, Icon = icon, FocusMode = FocusModeEnum.None, TextureFilter = TextureFilterEnum.Nearest };
        UiSkin.PaintSlot(button, 22);
        titleBar.AddChild(button);
        // New header buttons go just before the lock button. Each later one is placed after the
        // earlier ones and ahead of the lock.
        titleBar.MoveChild(button, lockButton.GetIndex());
        return button;
    }

    // Put a small emblem at the head of the title bar. Passing null leaves it off.
    public void SetMark(Texture2D texture)
    {
        if (texture == null || titleBar == null) return;
        var mark = new TextureRect { Texture = texture, CustomMinimumSize = new Vector2(18f, 18f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore };

        titleBar.AddChild(mark);
        titleBar.MoveChild(mark, 0);
        titleMark = mark;
    }
    public void AllowResize(Vector2 floor = default)
    {
        if (floor.X >= 80f && floor.Y >= 48f) resizeFloor = floor;
        if (!sizeLocked)
        {
            // When no size has been chosen yet, the current minimum, or else the current size,
            // becomes the chosen size. This lets the grip start from what is on screen.
            var chosen = CustomMinimumSize.X >= 80f ? CustomMinimumSize : Size;
            if (chosen.X >= 80f && chosen.Y >= 48f) SetChosenSize(chosen);
        }

        var grip = new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill };
        AddChild(grip);
        var handle = new Button { TooltipText = "Drag to resize", Icon = UiIcons.Resize(), FocusMode = FocusModeEnum.None };
        UiSkin.PaintSlot(handle, 18);
        handle.SetAnchorsPreset(LayoutPreset.BottomRight, false);
        handle.OffsetLeft = -18f;
        handle.OffsetTop = -18f;
        handle.OffsetRight = -2f;
        handle.OffsetBottom = -2f;
        handle.GuiInput += @event =>
        {
            if (@event is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left) return;
            resizing = mouse.Pressed;
            if (!mouse.Pressed) SaveLayout();
        };
        grip.AddChild(handle);
        resizeGrip = grip;
        // The grip is created visible, so a window that is already collapsed hides it here.
        if (Collapsed) resizeGrip.Visible = false;
    }

    // Add the collapse-to-title button. Idempotent.
    public void AllowCollapse()
    {
        if (collapsible) return;
        collapsible = true;
        collapseButton = new Button { TooltipText = "Collapse", Icon = UiIcons.Mark("collapse"), FocusMode = FocusModeEnum.None };
        UiSkin.PaintSlot(collapseButton, 22);
        collapseButton.Pressed += () => SetCollapsed(!Collapsed);
        titleBar.AddChild(collapseButton);
        // This places the button just before the lock button, so the header order ends in
        // collapse, lock, close.
        titleBar.MoveChild(collapseButton, lockButton.GetIndex());
        // This applies the saved state without saving again. Saving here would rewrite the layout
        // file while the window is still being set up.
        if (wantCollapsed) SetCollapsed(true, persist: false);
    }

    // Collapse-to-title. The header remains; the body is hidden.
    public void SetCollapsed(bool on, bool persist = true)
    {
        // Collapsing does nothing until AllowCollapse has run, and setting the current state again
        // is a no-op. Because of this, a collapse request made before AllowCollapse is lost unless
        // it comes through wantCollapsed.
        if (!collapsible || Collapsed == on) return;
        Collapsed = on;
        UpdateMinimumSize();
        if (on)
        {
            // Remember a real size before shrinking it, so expanding restores the user's window size.
            if (Size.Y > 80f) expandedSize = Size;
            else if (CustomMinimumSize.Y > 80f) expandedSize = CustomMinimumSize;
            body.Visible = false;
            if (resizeGrip != null) resizeGrip.Visible = false;
            // The collapsed height is the title bar plus the plate padding on top and bottom plus
            // 8, and never less than 40. For example, a 26-high bar with a pad of 8 gives 26 + 16
            // + 8 = 50.
            var h = Mathf.Max(40f, titleBar.Size.Y + platePad * 2f + 8f);
            CustomMinimumSize = new Vector2(Mathf.Max(220f, Size.X), h);
            Size = CustomMinimumSize;
        }
        else
        {
            body.Visible = true;
            if (resizeGrip != null) resizeGrip.Visible = true;
            var restored = expandedSize;
            if (restored.Y < 120f) restored = new Vector2(Mathf.Max(360f, Size.X), 220f);
            CustomMinimumSize = restored;
            Size = restored;
        }
        if (collapseButton != null)
        {
            collapseButton.Icon = UiIcons.Mark(on ? "expand" : "collapse");
            collapseButton.TooltipText = on ? "Expand" : "Collapse";
        }

        QueueRedraw();
        if (persist) SaveLayout();
    }

    public override void _Process(double delta)
    {
        // The first frame only marks the window as placed.
        if (!placed)
        {
            placed = true;
            if (!HasSavedPosition()) return;
        }

        if (!dragging && !resizing) return;
        // The release is detected by polling here rather than through GuiInput, because the mouse
        // may already be outside the title bar or the grip when the button is let go.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            if (dragging || resizing) SaveLayout();
            dragging = false;
            resizing = false;
            return;
        }

        if (resizing)
        {
            var local = GetGlobalMousePosition() - GlobalPosition;
            // The new size is the distance from the window's top-left corner to the mouse,
            // floored, so the grip corner follows the cursor.
            SetChosenSize(new Vector2(Mathf.Max(resizeFloor.X, local.X), Mathf.Max(resizeFloor.Y, local.Y)));
            return;
        }

        GlobalPosition = GetGlobalMousePosition() - dragFrom;
        Clamp();
    }

    // Size the window to its contents, if it is visible and has no chosen size.
    public void FitContents()
    {
        MeasureContents(evenIfHidden: false);
    }

    // The same, for a panel that builds its content while hidden.
    public void FitEvenIfHidden()
    {
        MeasureContents(evenIfHidden: true);
    }

    private void MeasureContents(bool evenIfHidden)
    {
        if (sizeLocked) return;
        if (!evenIfHidden && !IsVisibleInTree()) return;
        var saved = CustomMinimumSize;
        // The minimum is cleared first so that the measurement reflects the content alone, not the
        // window's previous minimum. Otherwise a window could grow but never shrink.
        CustomMinimumSize = Vector2.Zero;
        UpdateMinimumSize();
        var expected = GetCombinedMinimumSize();
        if (expected.X < 40f || expected.Y < 24f)
        {
            // No content to size from yet; keep the earlier minimum rather than leave a zero-height sliver.
            CustomMinimumSize = saved.X >= 40f ? saved : new Vector2(160f, 56f);
            Size = CustomMinimumSize;
        }
        else
        {
            CustomMinimumSize = expected;
            Size = expected;
        }
    }

    public void ClampInside()
    {
        var room = GetParent() as Control;
        var size = room?.Size ?? Vector2.Zero;
        if (size.X < 100f) size = GetViewport().GetVisibleRect().Size;
        // The size limit leaves a 48-pixel margin inside the room, but never drops below 240 by
        // 180. A 1280 by 720 room allows at most 1232 by 672.
        var maxWidth = Mathf.Max(240f, size.X - 48f);
        var maxHeight = Mathf.Max(180f, size.Y - 48f);
        var current = CustomMinimumSize.X >= 80f && CustomMinimumSize.Y >= 40f ? CustomMinimumSize : Size;
        if (current.X < 40f || current.Y < 40f) current = Size.X >= 40f ? Size : CustomMinimumSize;
        current.X = Mathf.Min(current.X, maxWidth);
        current.Y = Mathf.Min(current.Y, maxHeight);
        if (sizeLocked) SetChosenSize(current);
        else
        {
            var saved = CustomMinimumSize;
            // A content-sized window is only shrunk. Its minimum never rises above what it was, so
            // the size stays free to follow its contents.
            CustomMinimumSize = new Vector2(Mathf.Min(saved.X, current.X), Mathf.Min(saved.Y, current.Y));
            Size = current;
        }

        // Snap to whole pixels so a panel's text and thin plate lines land on the pixel grid rather than between two.
        Position = new Vector2(Mathf.Round(Mathf.Clamp(Position.X, 0f, Mathf.Max(0f, size.X - current.X))),
                               Mathf.Round(Mathf.Clamp(Position.Y, 0f, Mathf.Max(0f, size.Y - current.Y))));
    }

    public void Place(Vector2 position)
    {
        // A saved position takes precedence; a placement from code only applies to a window that
        // has never been saved.
        if (HasSavedPosition()) return;
        Position = position;
        placed = true;
    }

    // Center the window once in its parent and persist that position, so later opens reuse the saved spot.
    // No-op once the window has been centered before.
    public void CenterOnce()
    {
        var preexisting = new ConfigFile();
        preexisting.Load("user://ui_layout.cfg");
        // This reads false when the file or key is missing. Once centered, the window is never
        // centered again, even after it is later moved.
        if ((bool)preexisting.GetValue(LayoutId, "centered", false)) return;
        Callable.From(() =>
        {
            var room = GetParent() as Control;
            var size = room?.Size ?? Vector2.Zero;
            if (size.X < 100f) size = GetViewport().GetVisibleRect().Size;
            var ownSize = Size.X > 80f ? Size : CustomMinimumSize;
            Position = new Vector2(Mathf.Round(Mathf.Max(0f, (size.X - ownSize.X) * 0.5f)), Mathf.Round(Mathf.Max(0f, (size.Y - ownSize.Y) * 0.5f)));
            placed = true;
            var cfg = new ConfigFile();
            cfg.Load("user://ui_layout.cfg");
            cfg.SetValue(LayoutId, "centered", true);
            cfg.SetValue(LayoutId, "x", Position.X);
            cfg.SetValue(LayoutId, "y", Position.Y);
            cfg.Save("user://ui_layout.cfg");
        }).CallDeferred();
    }

    public void SetLocked(bool locked)
    {
        Locked = locked;
        lockButton.Text = "";
        lockButton.Icon = UiIcons.Lock(locked);
        lockButton.TooltipText = locked ? "Unlock position" : "Lock position";
        SaveLayout();
    }

    private void ToggleLock()
    {
        SetLocked(!Locked);
    }

    private void OnTitleInput(InputEvent @event)
    {
        // A locked window ignores both press and release. A drag already in progress is ended by
        // the release check in _Process.
        if (Locked) return;
        if (@event is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left) return;
        if (!mouse.Pressed)
        {
            if (dragging) SaveLayout();
            dragging = false;
            return;
        }

        dragging = true;
        dragFrom = GetGlobalMousePosition() - GlobalPosition;
    }

    private void Clamp()
    {
        if (GetParent() is not Control parent) return;
        // While dragging, the window may run partly off the right and bottom edges, but at least
        // 96 by 32 of it stays inside the parent so its title bar can still be grabbed.
        var x = Mathf.Clamp(Position.X, 0f, Mathf.Max(0f, parent.Size.X - 96f));
        var y = Mathf.Clamp(Position.Y, 0f, Mathf.Max(0f, parent.Size.Y - 32f));
        Position = new Vector2(Mathf.Round(x), Mathf.Round(y));   // whole pixels, see ClampInside
    }

    private bool HasSavedPosition()
    {
        var config = new ConfigFile();
        if (config.Load("user://ui_layout.cfg") != Error.Ok) return false;
        return config.HasSectionKey(LayoutId, "x");
    }

    private void LoadLayout()
    {
        var config = new ConfigFile();
        if (config.Load("user://ui_layout.cfg") != Error.Ok || !config.HasSectionKey(LayoutId, "x")) return;
        Position = new Vector2(Mathf.Round((float)config.GetValue(LayoutId, "x", Position.X)),
                               Mathf.Round((float)config.GetValue(LayoutId, "y", Position.Y)));
        // The authored panels carry their shape in their own scene minimums; a saved window size from an earlier
        // run would keep stretching them open, so only the other windows restore a size here.
        bool authored = LayoutId is "menu" or "options" or "staff" or "party" or "target" or "guild";
        if (!authored && TrySavedSize(out var sized)) SetChosenSize(sized);
        Locked = (bool)config.GetValue(LayoutId, "locked", false);
        lockButton.Text = "";
        lockButton.Icon = UiIcons.Lock(Locked);
        lockButton.TooltipText = Locked ? "Unlock position" : "Lock position";
        wantCollapsed = (bool)config.GetValue(LayoutId, "collapsed", false);
        // A restored position marks the window as placed, so Place and the first-frame check leave
        // it where it was.
        placed = true;
    }

    private void SaveLayout()
    {
        var config = new ConfigFile();
        // The file is loaded first and the result ignored, so the other windows' sections survive
        // the save. If the file is missing, a fresh one is written with only this window's keys.
        config.Load("user://ui_layout.cfg");
        config.SetValue(LayoutId, "x", Position.X);
        config.SetValue(LayoutId, "y", Position.Y);
        config.SetValue(LayoutId, "locked", Locked);
        if (collapsible) config.SetValue(LayoutId, "collapsed", Collapsed);
        // Size preference when saving: the expanded size while collapsed, so the title-only height
        // is never remembered; then the chosen size; then the custom minimum; then the current
        // size. A size under 80 by 40 is not written, so the earlier saved w and h stay in the
        // file.
        var size = Collapsed && expandedSize.Y >= 80f ? expandedSize
            : sizeLocked && chosenSize.Y >= 80f ? chosenSize
            : CustomMinimumSize.X >= 80f && CustomMinimumSize.Y >= 40f ? CustomMinimumSize : Size;
        if (size.X >= 80f && size.Y >= 40f)
        {
            config.SetValue(LayoutId, "w", size.X);
            config.SetValue(LayoutId, "h", size.Y);
        }
        config.Save("user://ui_layout.cfg");
    }
}
