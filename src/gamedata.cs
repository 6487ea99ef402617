using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MirNext
{
    /// <summary>
    /// All designer data in one place: data/*.json.  Entities never build UI text --
    /// they look things up here (spell name, shape name).
    /// </summary>
    public class GameData
    {
        public List<SpellRow> Spells { get; } = new List<SpellRow>();
        public Dictionary<int, string> ShapeNames { get; } = new Dictionary<int, string>();
        /// <summary>Stackable items (potions, scrolls, pots) by name.</summary>
        public Dictionary<string, SupplyRow> Supplies { get; } = new Dictionary<string, SupplyRow>();
        /// <summary>Classes by id (res://data/classes.json).</summary>
        public Dictionary<string, ClassPower> Classes { get; } = new Dictionary<string, ClassPower>();
        /// <summary>Stat labels by id (res://data/stats.json).</summary>
        public Dictionary<string, StatLabel> StatLabels { get; } = new Dictionary<string, StatLabel>();
        public ProgressTable Progress { get; private set; }
        readonly Dictionary<string, ItemBaseRow> basesById = new Dictionary<string, ItemBaseRow>();
        readonly Dictionary<string, ItemBaseRow> basesByName = new Dictionary<string, ItemBaseRow>();
        /// <summary>Every item base, any kind (data/items/*.json).</summary>
        public List<ItemBaseRow> ItemBases { get; } = new List<ItemBaseRow>();
        /// <summary>Beginner province (res://data/province.json).</summary>
        public ProvinceFile Province { get; set; }
        /// <summary>Catalogue entries (data/monsters.json).</summary>
        public List<MonsterRow> Monsters { get; } = new List<MonsterRow>();
        /// <summary>Sets by id (res://data/items/*.json). Pieces counts the bases that name them.</summary>
        public Dictionary<string, ItemSet> Sets { get; } = new Dictionary<string, ItemSet>();
        /// <summary>A max weight for a pool and level -- res://data/progress.json's "weight" table.</summary>
        public int WeightCap(string classId, string pool, int level)
        {
            // Levels below 1 are read as 1 so the curve never goes below its level-1 value.
            if (level < 1) level = 1;
            ClassWeight values = null;
            // A missing or empty class id, or one absent from the table, falls back to the
            // "warrior" row; with no weight table at all the built-in defaults below apply.
            if (Progress?.Weight != null && (string.IsNullOrEmpty(classId) || !Progress.Weight.TryGetValue(classId, out values)))
                Progress.Weight.TryGetValue("warrior", out values);
            WeightGain gain = values == null ? null
                : pool == "wear" ? values.Wear
                : pool == "hand" ? values.Hand
                : values.Bag;
            // A zero or negative Gain would divide by zero or invert the curve, so it counts as no
            // rule. Defaults: wear at level 10 is 36 + 30 = 66, bag and hand are 200 + 80 = 280.
            if (gain == null || gain.Gain <= 0)
                return pool == "wear" ? 36 + level * 3 : 200 + level * 8;
            // Float division before the cast: Base 50, Gain 4, level 10 gives 50 + (int)(10 / 4f *
            // 10) = 50 + 25 = 75, so the cap grows with the square of the level.
            return gain.Base + (int)(level / gain.Gain * level);
        }
        /// <summary>Classes are open by default -- disable one in data to hide it.</summary>
        public bool ClassOpen(string id)
            => !string.IsNullOrEmpty(id) && (Classes == null || !Classes.TryGetValue(id, out var row) || !row.Disabled);
        /// <summary>
        /// Falls back to the raw id when no label or an empty label exists, so a stat always has
        /// some text.
        /// </summary>
        public string StatName(string id)
            => StatLabels.TryGetValue(id, out var row) && !string.IsNullOrEmpty(row.Name) ? row.Name : id;
        public bool StatPercent(string id) => StatLabels.TryGetValue(id, out var row) && row.Percent;
        /// <summary>An item's base row by id, else by name, else by its name without a suffix or variant mark.</summary>
        public ItemBaseRow BaseOf(string id, string name)
        {
            // Lookup order matters: id wins over name, and the exact name wins over either trimmed
            // form.
            if (!string.IsNullOrEmpty(id) && basesById.TryGetValue(id, out var row)) return row;
            if (!string.IsNullOrEmpty(name) && basesByName.TryGetValue(name, out row)) return row;
            if (!string.IsNullOrEmpty(name))
            {
                var at = name.IndexOf(" of ", StringComparison.Ordinal); // names can carry a suffix the base doesn't
                // Requires at > 0 so a name that starts with " of " is not trimmed to an empty
                // key.
                if (at > 0 && basesByName.TryGetValue(name.Substring(0, at), out row)) return row;
                // Variants fold: Axe, Axe2, Axe3, Axe(M) are one row in the files, four names to the player.
                var folded = FoldedName(name);
                // Only tried when folding changed the name, which skips a second lookup of the
                // same key.
                if (folded != name && basesByName.TryGetValue(folded, out row)) return row;
            }
            return null;
        }
        static string FoldedName(string name)
        {
            // A sex mark is cut first, then one trailing digit, so "Axe2(M)" folds to "Axe". Only
            // a single digit 1 to 5 is cut; "Axe12" becomes "Axe1".
            if (name.EndsWith("(M)", StringComparison.Ordinal) || name.EndsWith("(F)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 3);
            // Length > 1 keeps a one-character name like "3" from folding to an empty string.
            if (name.Length > 1 && name[name.Length - 1] is >= '1' and <= '5')
                name = name.Substring(0, name.Length - 1);
            return name;
        }
        public ItemSet Set(string id)
            => !string.IsNullOrEmpty(id) && Sets.TryGetValue(id, out var set) ? set : null;

        /// <summary>What a class gains in a stat at a level, from its growth rules:
        /// "every" levels buys "amount" more.</summary>
        public int Grown(string classId, int level, string stat)
        {
            var row = Class(classId);
            // Level 1 gains nothing; Every below 1 would divide by zero and Amount 0 adds nothing,
            // so both return 0.
            if (row?.Growth == null || level < 2 || string.IsNullOrEmpty(stat)
                || !row.Growth.TryGetValue(stat, out var gain) || gain == null || gain.Every < 1 || gain.Amount == 0) return 0;
            // Integer division counts whole steps only: level 10 with every 3 and amount 2 gives 9
            // / 3 * 2 = 6.
            return (level - 1) / gain.Every * gain.Amount;
        }
        /// <summary>A class's stat row -- null when the id doesn't name one.</summary>
        public ClassPower Class(string id)
            => string.IsNullOrEmpty(id) || !Classes.TryGetValue(id, out var row) ? null : row;

        /// <summary>Supply name -> its row, or null if it's not a supply.</summary>
        public SupplyRow Supply(string name)
            => string.IsNullOrEmpty(name) || !Supplies.TryGetValue(name, out var row) ? null : row;

        /// <summary>Weight of a stack of them, from the table: weight x count for each item;
        /// bundles weigh a share of their contents.</summary>
        public int SupplyWeight(string name, int count)
        {
            var row = Supply(name);
            if (row == null || count < 1) return 0;
            // A bundle's weight is a share of its full contents: stack 20, unit 2, factor 0.5
            // gives 20 and is rounded half up.
            if (row.Kind == "bundle")
            {
                // Without a contents row the bundle is priced as a full stack of weight-1 items at
                // the global stack size.
                int unit = 1, stack = StackSize;
                var contents = Supply(row.Opens);
                if (contents != null && contents.Weight > 0) unit = contents.Weight;
                if (contents != null && contents.Stack > 0) stack = contents.Stack;
                int bundleWeight = (int)(stack * unit * row.WeightFactor + 0.5f);
                // At least 1 per bundle, so a tiny factor never makes a bundle weightless.
                return Math.Max(1, bundleWeight) * count;
            }
            // A zero or missing weight counts as 1, so every supply adds to the load.
            return (row.Weight > 0 ? row.Weight : 1) * count;
        }
        /// <summary>How many of the same item fit in one inventory stack (res://data/potions.json).</summary>
        public int StackSize { get; private set; } = 20;

        /// <summary>
        /// Linear scan; with duplicate ids across spell files, the first loaded (by sorted path)
        /// wins.
        /// </summary>
        public SpellRow Spell(int id)
        {
            foreach (var spell in Spells)
                if (spell.Id == id) return spell;
            return null;
        }

        /// <summary>A shape's name, or its id when it has none.</summary>
        public string ShapeName(int id) => ShapeNames.TryGetValue(id, out var name) ? name : id.ToString();

        /// <summary>Every .json file in the spells folder.</summary>
        static IEnumerable<string> SpellCatalog() => JsonCatalog("res://data/spells");
        static IEnumerable<string> ItemCatalog() => JsonCatalog("res://data/items");

        static IEnumerable<string> JsonCatalog(string folder)
        {
            var dir = Godot.DirAccess.Open(folder);
            if (dir == null)
                throw new System.IO.DirectoryNotFoundException(folder);
            var found = new List<string>();
            dir.ListDirBegin();
            // GetNext returns an empty string once the listing is exhausted, which ends the loop.
            for (var name = dir.GetNext(); name != ""; name = dir.GetNext())
            {
                if (dir.CurrentIsDir() || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                found.Add(folder + "/" + name);
            }
            dir.ListDirEnd();
            // Sorted so load order, and so which duplicate row wins, does not depend on
            // file-system order.
            found.Sort(StringComparer.Ordinal);
            return found;
        }

        public static GameData Load()
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var data = new GameData();
            foreach (var path in SpellCatalog())
            {
                var file = JsonSerializer.Deserialize<SpellFile>(ReadText(path), opts);
                if (file?.Spells != null) data.Spells.AddRange(file.Spells);
            }
            // Icons are matched by spell name, so this must run after every spell file has been
            // read.
            var icons = JsonSerializer.Deserialize<Dictionary<string, int>>(ReadText("res://data/spell-icons.json"), opts);
            if (icons != null)
                foreach (var spell in data.Spells)
                    if (icons.TryGetValue(spell.Name, out var icon)) spell.Icon = icon;
            var shapes = JsonSerializer.Deserialize<GemFile>(ReadText("res://data/gems.json"), opts);
            if (shapes?.Shapes != null)
                foreach (var s in shapes.Shapes)
                    data.ShapeNames[s.Id] = s.Name;
            data.Province = JsonSerializer.Deserialize<ProvinceFile>(ReadText("res://data/province.json"), opts);
            var classFile = JsonSerializer.Deserialize<ClassFile>(ReadText("res://data/classes.json"), opts);
            if (classFile?.Classes != null)
                foreach (var pair in classFile.Classes)
                    data.Classes[pair.Key] = pair.Value;
            var stats = JsonSerializer.Deserialize<StatFile>(ReadText("res://data/stats.json"), opts);
            if (stats?.Stats != null)
                foreach (var stat in stats.Stats)
                    if (!string.IsNullOrEmpty(stat.Id)) data.StatLabels[stat.Id] = stat;
            var itemFiles = new List<ItemFile>();
            foreach (var path in ItemCatalog())
            {
                var file = JsonSerializer.Deserialize<ItemFile>(ReadText(path), opts);
                if (file != null) itemFiles.Add(file);
            }
            // All sets are collected before any base is read, so a base can name a set from a
            // later file and still be counted in Pieces.
            foreach (var file in itemFiles)
                if (file.Sets != null)
                    foreach (var set in file.Sets)
                        if (!string.IsNullOrEmpty(set.Id)) data.Sets[set.Id] = set;
            foreach (var file in itemFiles)
                if (file.Bases != null)
                    foreach (var b in file.Bases)
                    {
                        data.ItemBases.Add(b);
                        // A later row with the same id or name replaces the earlier one in the
                        // lookups, while ItemBases keeps both.
                        if (!string.IsNullOrEmpty(b.Id)) data.basesById[b.Id] = b;
                        if (!string.IsNullOrEmpty(b.Name)) data.basesByName[b.Name] = b;
                        // Pieces only counts bases whose set id resolves; a set loaded twice keeps
                        // only the last object's count.
                        if (!string.IsNullOrEmpty(b.Set) && data.Sets.TryGetValue(b.Set, out var s)) s.Pieces++;
                    }
            data.Progress = JsonSerializer.Deserialize<ProgressTable>(ReadText("res://data/progress.json"), opts);
            var pots = JsonSerializer.Deserialize<PotionFile>(ReadText("res://data/potions.json"), opts);
            if (pots != null)
            {
                // A missing or non-positive stack size keeps the default of 20.
                if (pots.StackSize > 0) data.StackSize = pots.StackSize;
                if (pots.Items != null)
                    foreach (var row in pots.Items)
                    {
                        // A bundle without a positive factor is given 0.5, which SupplyWeight
                        // relies on.
                        if (row.Kind == "bundle" && row.WeightFactor <= 0) row.WeightFactor = 0.5f;
                        data.Supplies[row.Name] = row;
                    }
            }
            var monsters = JsonSerializer.Deserialize<MonsterFile>(ReadText("res://data/monsters.json"), opts);
            if (monsters?.Monsters != null)
                foreach (var row in monsters.Monsters)
                    if (!string.IsNullOrEmpty(row.Id) && !string.IsNullOrEmpty(row.Name))
                        data.Monsters.Add(row);
            return data;
        }

        class MonsterFile { public List<MonsterRow> Monsters { get; set; } }
        class SpellFile { public List<SpellRow> Spells { get; set; } }
        class PotionFile
        {
            public int StackSize { get; set; }
            public List<SupplyRow> Items { get; set; }
        }
        class GemFile { public List<GemShapeRow> Shapes { get; set; } }
        class ClassFile { public Dictionary<string, ClassPower> Classes { get; set; } }
        class StatFile { public List<StatLabel> Stats { get; set; } }
        class ItemFile
        {
            public List<ItemBaseRow> Bases { get; set; }
            public List<ItemSet> Sets { get; set; }
        }

        // FileAccess, not System.IO.File: in an exported .pck only FileAccess reaches the data.
        public static string ReadText(string path)
        {
            // Opening fails with null instead of throwing, so the open error is turned into an
            // exception here.
            using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
            if (file == null)
                throw new System.IO.FileNotFoundException(Godot.FileAccess.GetOpenError().ToString(), path);
            var text = file.GetAsText();
            file.Close();
            return text;
        }
    }
}
