using Godot;
using System;
using System.Collections.Generic;

namespace MirNext;

/// <summary>Per-device friends list, kept by the client in its own config file.</summary>
internal static class Friends
{
    private static readonly List<string> names = new();
    /// <summary>
    /// Set before the file is read, so a missing or unreadable file is not retried and the list
    /// simply starts empty.
    /// </summary>
    private static bool loaded;

    public static IReadOnlyList<string> All() { Load(); return names; }

    public static bool Has(string name)
    {
        Load();
        return names.Exists(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <returns>true when the name is new (changed)</returns>
    public static bool Add(string name)
    {
        Load();
        name = (name ?? "").Trim();
        // Trimming happens before the duplicate check, so " ann " matches a stored "Ann" and is
        // refused.
        if (name.Length == 0 || Has(name)) return false;
        names.Add(name); Save(); return true;
    }

    public static void Remove(string name)
    {
        Load();
        names.RemoveAll(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    private static void Load()
    {
        if (loaded) return; loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load("user://friends.cfg") != Error.Ok) return;
        var raw = cfg.GetValue("friends", "names", "").AsString();
        foreach (var piece in raw.Split('\n'))
        {
            var clean = piece.Trim();
            // Loading also trims and drops case-insensitive repeats, so a stored "Ann\nann\n Bob "
            // yields Ann and Bob.
            if (clean.Length > 0 && !names.Exists(known => string.Equals(known, clean, StringComparison.OrdinalIgnoreCase)))
                names.Add(clean);
        }
    }

    private static void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("friends", "names", string.Join("\n", names));
        cfg.Save("user://friends.cfg");
    }
}
