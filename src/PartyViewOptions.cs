using Godot;

namespace MirNext;

/// <summary>Local preferences for the teammate cards.</summary>
internal static class PartyViewOptions
{
    public static bool Own { get; private set; } = true;
    public static bool Party { get; private set; } = true;
    public static bool Bare { get; private set; }

    public static void Load()
    {
        var file = new ConfigFile();
        // A missing file leaves the defaults, and a key absent from an existing file falls back to
        // the same default.
        if (file.Load("user://party_ui.cfg") != Error.Ok) return;
        Own = file.GetValue("party", "own", true).AsBool();
        Party = file.GetValue("party", "party", true).AsBool();
        Bare = file.GetValue("party", "bare", false).AsBool();
    }

    public static void SetOwn(bool on) { Own = on; Save(); }
    public static void SetParty(bool on) { Party = on; Save(); }
    public static void SetBare(bool on) { Bare = on; Save(); }

    private static void Save()
    {
        var file = new ConfigFile();
        file.SetValue("party", "own", Own);
        file.SetValue("party", "party", Party);
        file.SetValue("party", "bare", Bare);
        file.Save("user://party_ui.cfg");
    }
}
