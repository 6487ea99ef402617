using Godot;

namespace MirNext;

/// <summary>
/// Client-wide pixel-art options. Lives in user:// and survives relogin / client updates.
/// Changes broadcast so scenes can repaint textures immediately.
/// </summary>
public static class ArtOptions
{
    private static bool loaded;
    private static bool smoothMap = true;
    private static bool smoothItems = true;

    public static event System.Action Changed;

    /// <summary>Smooth sub-pixel scroll between whole-pixel targets (WYSIWYG still snaps at rest).</summary>
    public static bool SmoothMap { get { Load(); return smoothMap; } }

    /// <summary>Fractional-scaled UI + world sprites/tiles — off restores crisp whole-pixel blits.</summary>
    public static bool SmoothItems { get { Load(); return smoothItems; } }

    public static void Load()
    {
        if (loaded) return;
        // Set before reading, so a missing or unreadable file leaves the defaults in place and is
        // not retried.
        loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load("user://art.cfg") != Error.Ok) return;
        smoothMap = (bool)cfg.GetValue("art", "map", true);
        smoothItems = (bool)cfg.GetValue("art", "items", true);
    }

    public static void SetSmoothMap(bool on)
    {
        Load();
        // Unchanged values return early, so nothing is written and listeners are not told.
        if (smoothMap == on) return;
        smoothMap = on;
        Commit();
    }

    public static void SetSmoothItems(bool on)
    {
        Load();
        if (smoothItems == on) return;
        smoothItems = on;
        Commit();
    }

    private static void Commit()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("art", "map", smoothMap);
        cfg.SetValue("art", "items", smoothItems);
        // The save result is ignored; the new value still applies for this session.
        cfg.Save("user://art.cfg");
        Changed?.Invoke();
        // Listeners run before the world frames are dropped, and both get the new pair of values.
        MirLib.DropWorldFrames(smoothMap, smoothItems);
    }
}
