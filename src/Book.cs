using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
namespace MirNext;
/// <summary>One map object worth marking: a door you step on, or a scene you press
/// beside.</summary>
public sealed class ChartMark
{
    public int X, Y;
    /// <summary>True for a scene to activate, false for a door to step on.</summary>
    public bool Spot;
    public string Kind = "";
    public string Name = "";
    /// <summary>How a door fires: "step" or "use".</summary>
    public string Enter = "";
    /// <summary>Where a door leads, as a map name.</summary>
    public string To = "";
}

public static class LinkBook
{
    /// <summary>Every map keyed by its file id.</summary>
    static readonly Dictionary<string, string> titles = new();
    /// <summary>Who leads into each map, for places sharing a name.</summary>
    static readonly Dictionary<string, List<string>> incoming = new();
    /// <summary>Doors and scenes to chart, per map.</summary>
    static readonly Dictionary<string, List<ChartMark>> marks = new();
    /// <summary>Doors entered by use, per map.</summary>
    static readonly Dictionary<string, Dictionary<long, ChartMark>> doors = new();
    public readonly struct Place
    {
        public readonly string Id;
        public readonly string Label;
        public Place(string id, string label) { Id = id; Label = label; }
    }
    static List<Place> places = new();

    static bool loaded;

    /// <summary>A spelled name for a map, or its id when nothing better fits.</summary>
    public static string Title(string id)
    {
        Ensure();
        // Empty or null ids skip the lookup; "0" with no spelled title reads as "Bichon", and a
        // null id gives an empty string.
        return !string.IsNullOrEmpty(id) && titles.TryGetValue(id, out var n) && !string.IsNullOrEmpty(n) ? n : id == "0" ? "Bichon" : id ?? "";
    }

    /// <summary>Every map as the player names it. Maps sharing a name are told apart
    /// by who leads into them and, when that still ties, by a number.</summary>
    public static IReadOnlyList<Place> Places()
    {
        Ensure();
        return places;
    }

    /// <summary>How the player names one map. Maps ending in "-cave" read as "Cave".</summary>
    public static string PlaceLabel(string id)
    {
        Ensure();
        if (!string.IsNullOrEmpty(id))
        {
            // This check comes before the places lookup, so every "-cave" map reads as "Cave" even
            // where places holds a distinct label.
            if (id.EndsWith("-cave")) return "Cave";
            foreach (var p in places) if (p.Id == id) return p.Label;
        }
        return Title(id);
    }

    /// <summary>Doors and scenes on one map.</summary>
    public static IReadOnlyList<ChartMark> Marks(string id)
    {
        Ensure();
        return !string.IsNullOrEmpty(id) && marks.TryGetValue(id, out var m) ? m : System.Array.Empty<ChartMark>();
    }

    /// <summary>The door under one tile, if that tile leads somewhere.</summary>
    public static ChartMark At(string id, int x, int y)
    {
        Ensure();
        // Only doors entered by "use" are indexed here; step doors are charted through Marks but
        // never returned by this method.
        if (string.IsNullOrEmpty(id) || !doors.TryGetValue(id, out var m)) return null;
        m.TryGetValue(Key(x, y), out var d);
        return d;
    }

    static void Ensure()
    {
        if (loaded) return;
        // Set before reading so a missing or empty file is tried once only; every later call sees
        // the empty tables rather than retrying.
        loaded = true;
        var file = FileAccess.Open("res://data/links.json", FileAccess.ModeFlags.Read);
        if (file == null) return;
        var text = file.GetAsText();
        file.Close();
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var book = JsonSerializer.Deserialize<BookFile>(text, opt);
        if (book == null) return;

        if (book.Maps != null)
            foreach (var m in book.Maps)
                if (m != null && !string.IsNullOrEmpty(m.Id)) titles[m.Id] = m.Name ?? m.Id;
        if (book.Gates != null)
            foreach (var g in book.Gates)
            {
                if (g == null || string.IsNullOrEmpty(g.Map)) continue;
                var mark = new ChartMark
                {
                    X = g.X,
                    Y = g.Y,
                    Kind = g.Kind ?? "door",
                    Name = string.IsNullOrEmpty(g.Name) ? g.Kind : g.Name,
                    Enter = g.Enter ?? "step",
                    To = g.To ?? "",
                };
                Add(g.Map, mark);
                if (!string.IsNullOrEmpty(g.To) && !string.IsNullOrEmpty(g.Map))
                {
                    if (!incoming.TryGetValue(g.To, out var i)) incoming[g.To] = i = new List<string>();
                    // Each source map is listed once per target, however many gates join the two.
                    if (!i.Contains(g.Map)) i.Add(g.Map);
                }
                if (mark.Enter == "use")
                {
                    if (!doors.TryGetValue(g.Map, out var d)) doors[g.Map] = d = new Dictionary<long, ChartMark>();
                    // Two use-doors on one tile overwrite each other; the later row wins.
                    d[Key(mark.X, mark.Y)] = mark;
                }
            }
        if (book.Spots != null)
            foreach (var s in book.Spots)
            {
                if (s == null || string.IsNullOrEmpty(s.Map)) continue;
                var spot = new ChartMark
                {
                    X = s.X,
                    Y = s.Y,
                    Kind = string.IsNullOrEmpty(s.Kind) ? "talk" : s.Kind,
                    Name = s.Name ?? "",
                    Spot = true,
                };
                Add(s.Map, spot);
            }

        // Runs after all gates are read, because the source hints depend on the full incoming
        // table.
        BuildPlaces();
    }

    /// <summary>Settle what the player calls each map. Names still shared after the
    /// source hint are numbered in id order.</summary>
    static void BuildPlaces()
    {
        var pairs = new List<(string id, string full)>();
        foreach (var kv in titles) pairs.Add((kv.Key, Friendly(kv.Value)));

        var counts = new Dictionary<string, int>();
        foreach (var p in pairs)
        {
            counts.TryGetValue(p.full, out var c);
            counts[p.full] = c + 1;
        }

        var named = new List<(string id, string label)>();
        foreach (var p in pairs)
        {
            var label = p.full;
            // Only names shared by two or more maps get a hint; a unique name stays bare.
            if (counts[p.full] > 1)
            {
                var hint = SourceHint(p.id, p.full);
                if (!string.IsNullOrEmpty(hint)) label = p.full + " (" + hint + ")";
            }
            named.Add((p.id, label));
        }

        var labelCounts = new Dictionary<string, int>();
        foreach (var p in named)
        {
            labelCounts.TryGetValue(p.label, out var c);
            labelCounts[p.label] = c + 1;
        }

        // Numbering follows ordinal id order, so the map with the smallest id keeps the bare label
        // and later ones get " 2", " 3" and so on.
        named.Sort((a, b) => string.Compare(a.id, b.id, System.StringComparison.Ordinal));
        var seen = new Dictionary<string, int>();
        places = new List<Place>();
        foreach (var p in named)
        {
            var label = p.label;
            if (labelCounts[p.label] > 1)
            {
                seen.TryGetValue(p.label, out var n);
                n++;
                seen[p.label] = n;
                if (n > 1) label = p.label + " " + n;
            }
            places.Add(new Place(p.id, label));
        }
        // The final list reads alphabetically by label, ignoring case, not by id.
        places.Sort((a, b) => string.Compare(a.Label, b.Label, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The smallest source name among a map's other incoming links.</summary>
    static string SourceHint(string id, string own)
    {
        if (!incoming.TryGetValue(id, out var srcs)) return "";
        var best = "";
        foreach (var sid in srcs)
        {
            if (!titles.TryGetValue(sid, out var full) || string.IsNullOrEmpty(full)) continue;
            var name = Friendly(full);
            // A source that shares the target's own name cannot tell it apart, so it is skipped.
            if (name == "" || name == own) continue;
            if (best == "" || string.Compare(name, best, System.StringComparison.OrdinalIgnoreCase) < 0) best = name;
        }
        return best;
    }

    /// <summary>A file name made presentable: the expansion suffixes read as East and
    /// West, and a _NF ending reads as the Nth.</summary>
    static string Friendly(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        name = name.Replace("(E)", "East").Replace("(W)", "West");
        int i = name.LastIndexOf('_');
        // Only the text after the last underscore is tested; "Mine_3F" becomes "Mine3rd" with no
        // space, while "Mine_F" and "Mine_0F" stay unchanged.
        if (i >= 0 && FloorSuffix(name[(i + 1)..], out int n)) name = name[..i] + Ordinal(n);
        return name;
    }

    static bool FloorSuffix(string text, out int floor)
    {
        floor = 0;
        // Needs at least one digit before the trailing capital F.
        if (text.Length < 2 || text[^1] != 'F') return false;
        return int.TryParse(text[..^1], out floor) && floor > 0;
    }

    static string Ordinal(int n)
    {
        int m = n % 100;
        // 11, 12 and 13, also 111 to 113, take "th"; for example 112 gives "112th" while 102 gives
        // "102nd".
        if (m is < 11 or > 13)
            switch (n % 10)
            {
                case 1: return n + "st";
                case 2: return n + "nd";
                case 3: return n + "rd";
            }
        return n + "th";
    }

    static void Add(string map, ChartMark mark)
    {
        if (!marks.TryGetValue(map, out var l)) marks[map] = l = new List<ChartMark>();
        l.Add(mark);
    }

    /// <summary>
    /// X fills the high 32 bits and y the low 32. Casting y to uint first stops a negative y from
    /// sign-extending over x; for example (1, -1) gives 0x1_FFFFFFFF.
    /// </summary>
    static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    sealed class BookFile
    {
        public List<MapRow> Maps { get; set; }
        public List<GateRow> Gates { get; set; }
        public List<SpotRow> Spots { get; set; }
    }
    sealed class MapRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
    sealed class GateRow
    {
        public string Map { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string To { get; set; }
        public int Tx { get; set; }
        public int Ty { get; set; }
        /// <summary>
        /// Names are matched case-insensitively anyway, so this attribute changes nothing for a
        /// "kind" key.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; }
        public string Enter { get; set; }
        public string Name { get; set; }
    }
    sealed class SpotRow
    {
        public string Map { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
    }
}
