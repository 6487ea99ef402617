using Godot;

namespace MirNext;

/// How a name shows, as names.cfg stores it.
public enum NameShow { Hover, Always, Never }

/// Per-kind nameplate visibility preferences (self, players, monsters, items),
/// stored in user://names.cfg.
public static class Nameplates
{
    public static NameShow Self { get; private set; } = NameShow.Always;
    public static NameShow Players { get; private set; } = NameShow.Always;
    public static NameShow Monsters { get; private set; } = NameShow.Always;
    public static NameShow Items { get; private set; } = NameShow.Always;
    static bool loaded;

    public static void Load()
    {
        // The flag is set before reading, so a missing or unreadable file is not retried and every
        // preference stays Always.
        if (loaded) return; loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load("user://names.cfg") != Error.Ok) return;
        Self = Read(cfg, "self");
        Players = Read(cfg, "players");
        Monsters = Read(cfg, "monsters");
        Items = Read(cfg, "items");
    }
    public static int Get(string key) { Load(); return (int)Of(key); }
    public static void Set(string key, int value)
    {
        // Preserves unsaved settings changes when only this preference changes.
        Load();
        // Out-of-range values are clamped: 7 becomes Never (2) and -1 becomes Hover (0).
        var pref = (NameShow)Mathf.Clamp(value, 0, 2);
        switch (key) { case "self": Self = pref; break; case "players": Players = pref; break; case "monsters": Monsters = pref; break; case "items": Items = pref; break; }
        // The file is re-read before writing so other keys it holds survive the save; an unknown
        // key still rewrites all four values.
        var cfg = new ConfigFile(); cfg.Load("user://names.cfg");
        cfg.SetValue("names", "self", (int)Self); cfg.SetValue("names", "players", (int)Players);
        cfg.SetValue("names", "monsters", (int)Monsters); cfg.SetValue("names", "items", (int)Items);
        cfg.Save("user://names.cfg");
    }
    /// <summary>
    /// Any key not listed falls through to Monsters.
    /// </summary>
    static NameShow Of(string key) => key switch { "self" => Self, "players" => Players, "items" => Items, _ => Monsters };

    /// <summary>
    /// A missing key reads as Always.
    /// </summary>
    static NameShow Read(ConfigFile cfg, string key)
        => (NameShow)Mathf.Clamp((int)cfg.GetValue("names", key, (int)NameShow.Always), 0, 2);

    public static bool Visible(string kind, bool mine, bool pointed)
    {
        Load();
        // The player's own name always uses Self; kinds other than "player" and "item" use
        // Monsters.
        var pref = mine ? Self : kind switch { "player" => Players, "item" => Items, _ => Monsters };
        return pref switch { NameShow.Never => false, NameShow.Always => true, _ => pointed };
    }
}
