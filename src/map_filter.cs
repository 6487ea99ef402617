using Godot;

namespace MirNext;

/// <summary>
/// Map view switches (mark beams, minimap), persisted in one ConfigFile
/// section.
/// </summary>
public static class MapViewOptions
{
    public static bool Beams { get; private set; } = true;
    public static bool Minimap { get; private set; } = true;
    static bool loaded;

    public static void Load()
    {
        // Loading happens once per process; later calls keep the in-memory values even if the file
        // changes.
        if (loaded) return;
        loaded = true;
        var cfg = new ConfigFile();
        // With no readable file, both switches stay at their default of true.
        if (cfg.Load("user://map_marks.cfg") != Error.Ok) return;
        Beams = (bool)cfg.GetValue("view", "beams", true);
        Minimap = (bool)cfg.GetValue("view", "minimap", true);
    }

    public static void SetBeams(bool on)
    {
        Load();
        // Setting an unchanged value skips the disk write.
        if (Beams == on) return;
        Beams = on;
        Save();
    }

    public static void SetMinimap(bool on)
    {
        Load();
        if (Minimap == on) return;
        Minimap = on;
        Save();
    }

    static void Save()
    {
        var cfg = new ConfigFile();
        // The existing file is read first so other sections in it survive the save; a missing file
        // just starts empty.
        cfg.Load("user://map_marks.cfg");
        cfg.SetValue("view", "beams", Beams);
        cfg.SetValue("view", "minimap", Minimap);
        cfg.Save("user://map_marks.cfg");
    }
}

/// <summary>
/// Which entity ranks the maps draw — one filter shared by the full map and the
/// minimap.
/// </summary>
public sealed class MapFilter
{
    public bool Marks = true;
    public bool Monsters = true, Animals = true, Players = true, Party = true;
    public bool SubBosses = true, Bosses = true, Npcs = true;
    public bool Entrances = true;

    // AppearanceOf ranks: 1 monster, 2 sub-boss, 3 boss, 4 player, 5 animal,
    // 6 party, 7 npc.
    public bool Allows(int rank)
    {
        switch (rank)
        {
            case 1: return Monsters;
            case 2: return SubBosses;
            case 3: return Bosses;
            case 4: return Players;
            case 5: return Animals;
            case 6: return Party;
            case 7: return Npcs;
            default: return false;
        }
    }
}
