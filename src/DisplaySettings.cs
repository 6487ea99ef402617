using System.Collections.Generic;
using Godot;

namespace MirNext;

/// <summary>
/// When Fullscreen is set, Width and Height hold the native screen size at the time the list was
/// built.
/// </summary>
public readonly struct DisplayMode
{
    public string Label { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Fullscreen { get; init; }
}

/// <summary>
/// Screen resolution. A fullscreen window stays at the screen's native size, so what you see stops
/// matching the host's prompts and buttons; instead we draw at a fixed logical size inside it.
/// </summary>
public static class DisplaySettings
{
    // Offered whenever the screen is at least this big — any widescreen panel should see them.
    private static readonly (int, int)[] Windowed =
    {
        (1280, 720), (1366, 768), (1600, 900), (1920, 1080),
        (1920, 1200), (2560, 1080), (2560, 1440), (3440, 1440), (3840, 2160),
    };

    /// <summary>
    /// Built once per run from the screen the window is on at first use; it is not rebuilt after a
    /// screen change.
    /// </summary>
    private static List<DisplayMode> modes = new();
    public static IReadOnlyList<DisplayMode> Modes { get { Ensure(); return modes; } }
    public static int Current { get; private set; }

    /// <summary>Applies the saved choice and returns its index.</summary>
    public static int Load()
    {
        Ensure();
        var file = new ConfigFile();
        // No file or an unreadable file means the fullscreen entry at index 0.
        if (file.Load("user://display.cfg") != Error.Ok) return Current = 0;

        if (file.HasSectionKey("display", "width"))   // written by Apply
        {
            var fullscreen = (bool)file.GetValue("display", "fullscreen", true);
            var width = (int)file.GetValue("display", "width", 0);
            var height = (int)file.GetValue("display", "height", 0);
            return Current = Match(fullscreen, width, height);
        }

        // Older files store only an index; indices 4 and above, or a missing key, mean fullscreen.
        var (fullscreenLegacy, w, h) = (int)file.GetValue("display", "mode", -1) switch
        {
            0 => (false, 1280, 720),
            1 => (false, 1600, 900),
            2 => (false, 1920, 1080),
            3 => (false, 2560, 1440),
            4 => (true, 0, 0),
            _ => (true, 0, 0),   // first run (no saved key) or an unrecognised legacy value
        };
        return Current = Match(fullscreenLegacy, w, h);
    }

    /// <summary>Switches resolution and remembers it. Applies to the running window immediately.</summary>
    public static void Apply(int index)
    {
        Ensure();
        // Out-of-range indices are clamped, so the list must not be empty; Ensure always adds the
        // fullscreen entry.
        Current = Mathf.Clamp(index, 0, modes.Count - 1);
        var mode = modes[Current];
        var tree = Engine.GetMainLoop() as SceneTree;
        var window = tree?.Root;
        var screen = window?.CurrentScreen ?? DisplayServer.WindowGetCurrentScreen();
        var screenSize = DisplayServer.ScreenGetSize(screen);

        if (mode.Fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            // The first fit uses the expected size straight away; the deferred fit below corrects
            // it once the real size is known.
            if (window != null) Fit(window, screenSize);
        }
        else
        {
            var size = new Vector2I(mode.Width, mode.Height);
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            DisplayServer.WindowSetSize(size);
            DisplayServer.WindowSetPosition((screenSize - size) / 2);
            if (window != null) Fit(window, size);
        }

        // Fitting is deferred too — the size above may not have landed yet, and on Windows the
        // content scale we compute from `window.Size` can still be the size we left.
        if (window != null)
            Callable.From(() => Fit(window, window.Size)).CallDeferred();

        var cfg = new ConfigFile();
        cfg.SetValue("display", "fullscreen", mode.Fullscreen);
        // Fullscreen stores the screen size, but Match ignores the size for fullscreen, so a later
        // screen change still restores fullscreen.
        cfg.SetValue("display", "width", mode.Fullscreen ? screenSize.X : mode.Width);
        cfg.SetValue("display", "height", mode.Fullscreen ? screenSize.Y : mode.Height);
        cfg.Save("user://display.cfg");
    }

    private static bool fitting;

    /// <summary>
    /// Keeps the logical design size under the window, whatever its size. On Windows, when the OS
    /// finishes fullscreening it resizes the window after anything we did — so every resize re-fits.
    /// </summary>
    public static void Fit(Window window, Vector2I size)
    {
        // The guard stops re-entry, since changing the content scale can fire a resize that calls
        // back in; sizes under 640×480 are ignored as transient.
        if (window == null || fitting || size.X < 640 || size.Y < 480) return;

        // If the window is already fitted, only the text scale is refreshed, so repeated resize
        // events cost little.
        if (window.ContentScaleMode == Window.ContentScaleModeEnum.CanvasItems
            && window.ContentScaleAspect == Window.ContentScaleAspectEnum.Expand
            && window.ContentScaleSize == size)
        {
            UiSkin.SyncTextScale(window);
            return;
        }

        fitting = true;
        window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
        window.ContentScaleAspect = Window.ContentScaleAspectEnum.Expand;
        window.ContentScaleSize = size;
        fitting = false;
        UiSkin.SyncTextScale(window);
    }

    private static void Ensure()
    {
        if (modes.Count > 0) return;
        var screen = DisplayServer.WindowGetCurrentScreen();
        var native = DisplayServer.ScreenGetSize(screen);
        modes.Add(new DisplayMode { Label = $"Fullscreen  {native.X}×{native.Y}", Width = native.X, Height = native.Y, Fullscreen = true });

        var matched = false;
        foreach (var (w, h) in Windowed)
        {
            // Sizes bigger than the screen on either side are skipped; a 1920×1080 screen gets the
            // first four.
            if (w > native.X || h > native.Y) continue;
            if (w == native.X && h == native.Y) matched = true;
            modes.Add(new DisplayMode { Label = $"{w}×{h}", Width = w, Height = h });
        }
        // A native size not in the list is added as a windowed choice, provided it is at least
        // 800×600.
        if (!matched && native.X >= 800 && native.Y >= 600)
            modes.Add(new DisplayMode { Label = $"{native.X}×{native.Y}", Width = native.X, Height = native.Y, Fullscreen = false });
    }

    private static int Match(bool fullscreen, int width, int height)
    {
        for (var i = 0; i < modes.Count; i++)
        {
            var m = modes[i];
            if (m.Fullscreen != fullscreen) continue;
            // Every fullscreen entry matches whatever size was saved, so the first one wins.
            if (fullscreen || (m.Width == width && m.Height == height)) return i;
        }
        // A windowed size we have since dropped (screen swap) or never offered: keep it as an entry
        // rather than silently switching resolution on the player.
        if (!fullscreen && width >= 800 && height >= 600)
        {
            // The size is added to the shared list, so it stays offered for the rest of the run.
            modes.Add(new DisplayMode { Label = $"{width}×{height}", Width = width, Height = height });
            return modes.Count - 1;
        }
        // Windowed sizes under 800×600 fall back to fullscreen.
        return 0;
    }
}
