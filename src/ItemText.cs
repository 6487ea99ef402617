/*
 * Turns the JSON stat text carried on protocol items into display output: tooltip text, a
 * character sheet, low and high stat bounds, weight figures and structured ItemFact records. Every
 * reader goes through ReadBlob, which returns an empty blob with Ok false instead of throwing when
 * the text is empty, not an object, or not valid JSON. Only worn items (non-empty Equipped) feed
 * Sheet, AverageItemLevel, Span and SetBonus. The five power stats are shown as ranges scaled by
 * quality from GameData base rows, while other stats are single summed values. Element bonuses
 * come from the fixed EnchantStat table, and set bonuses apply once per completed set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using MirNext.Protocol;

namespace MirNext
{
    /// <summary>Everything the UI is allowed to know about an item.</summary>
    public static class ItemText
    {
        // Order is the order rows appear on the sheet.
        private static readonly string[] Order = new[]
        {
            "attackPower", "spellPower", "healingPower", "accuracy", "agility", "defence", "magicDefence",
            "fireDamage", "iceDamage", "lightningDamage", "windDamage", "holyDamage", "poisonDamage",
            "fireResist", "iceResist", "lightningResist", "windResist", "holyResist", "poisonResist",
            "burnChance", "freezeChance", "poisonChance", "shockChance", "bleedChance",
            "attackSpeed", "critChance", "critDamage", "hpRegain", "mpRegain", "potionPower", "moveSpeed", "goldFind",
        };

        /// <summary>
        /// Holds the same five ids that IsPower accepts, in the order Describe renders them into
        /// fact.Powers.
        /// </summary>
        private static readonly string[] PowerIds = { "attackPower", "spellPower", "healingPower", "defence", "magicDefence" };

        // Groups after the five powers, in reading order.
        private static readonly (string Group, string[] Ids)[] Sections =
        {
            ("Offense", new[] { "accuracy", "attackSpeed", "critChance", "critDamage" }),
            ("Defence", new[] { "agility", "hpRegain", "mpRegain" }),
            ("Utility", new[] { "moveSpeed", "goldFind", "potionPower" }),
            ("Elements", new[]
            {
                "fireDamage", "fireResist", "iceDamage", "iceResist", "lightningDamage",
                "lightningResist", "windDamage", "windResist", "holyDamage", "holyResist",
                "poisonDamage", "poisonResist",
            }),
            ("Afflictions", new[] { "burnChance", "freezeChance", "poisonChance", "shockChance", "bleedChance" }),
        };

        public static string Tooltip(string stats, GameData data)
        {
            // && binds tighter than ||, so this returns early on a parse failure or when stats,
            // grade and level are all empty; a blob holding only an element or a set still yields
            // "".
            if (!TryRead(stats, out string grade, out int ilevel, out string element, out Dictionary<string, int> values)
                || values.Count == 0 && grade == "" && ilevel == 0)
            {
                return "";
            }
            var lines = new List<string>();
            if (grade != "") lines.Add(Title(grade));
            if (ilevel > 0) lines.Add($"Item level {ilevel}");
            if (element != "") lines.Add(Title(element));
            // Folds the element's fixed bonuses into the stat lines, e.g. "fire" adds burnChance
            // 20 and fireDamage 10.
            AddEnchant(values, element);
            // The set id is read by a second parse of the same text through TextField.
            string set = TextField(stats, "set");
            // Prints the literal "Set" when data is null or the set id is unknown.
            if (set != "") lines.Add(data?.Set(set)?.Name ?? "Set");
            // Stats in Order print first, then any other ids; zero values never print.
            AppendStats(lines, values, data);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Snapshot of a character that Describe and RequirementLines check an item against:
        /// ClassId against the base row's Wear list, Level against the "level" requirement, Stats
        /// against the other requirement keys, and the Used/Max pairs against the item's wear and
        /// hand weights.
        /// </summary>
        public class Wearer
        {
            public int WearUsed;
            public int WearMax;
            public int HandUsed;
            public int HandMax;
            public string ClassId = "";
            public int Level = 1;
            public Dictionary<string, int> Stats = new Dictionary<string, int>();
        }

        /// <summary>Example: item level is the average of the base levels of worn (equipped != "") pieces.</summary>
        public static string Sheet(IReadOnlyList<Protocol.Item> items, string classId, GameData data, string where)
        {
            // Totals start from the class base stats, then take each worn piece's blob stats plus
            // element bonus, then each completed set's bonus.
            var worn = new Dictionary<string, int>();
            AddClass(worn, classId, data);
            var wornLines = new List<string>();
            var counts = new Dictionary<string, int>();
            if (items != null)
            {
                foreach (Protocol.Item item in items)
                {
                    // Unequipped entries in the list are skipped entirely, including for set
                    // counts.
                    if (item == null || string.IsNullOrEmpty(item.Equipped))
                    {
                        continue;
                    }
                    string set = TextField(item.Stats, "set");
                    // Each worn piece tagged with a set counts once toward that set.
                    if (set != "") counts[set] = counts.GetValueOrDefault(set) + 1;
                    // TryRead fails on empty, "{}", non-object or invalid text; such pieces are
                    // listed by name only and add no stats.
                    if (!TryRead(item.Stats, out string grade, out int ilevel, out string element,
                                 out Dictionary<string, int> values))
                    {
                        wornLines.Add(item.Name);
                        continue;
                    }
                    AddEnchant(values, element);
                    foreach (var pair in values)
                    {
                        // Values sum across pieces, e.g. two rings with accuracy 3 each give
                        // accuracy 6.
                        worn[pair.Key] = worn.GetValueOrDefault(pair.Key) + pair.Value;
                    }
                    string line = item.Name;
                    if (grade != "") line += "  " + Title(grade);
                    if (ilevel > 0) line += $"  ilvl {ilevel}";
                    if (element != "") line += "  " + Title(element);
                    wornLines.Add(line);
                }
            }

            if (data != null)
            {
                foreach (var pair in counts)
                {
                    ItemSet set = data.Set(pair.Key);
                    // A bonus applies only once the worn count reaches set.Pieces; two pieces of a
                    // three-piece set add nothing but still print as "2/3" below.
                    if (set == null || pair.Value < set.Pieces)
                    {
                        continue;
                    }
                    foreach (var bonus in set.Stats)
                    {
                        worn[bonus.Key] = worn.GetValueOrDefault(bonus.Key) + bonus.Value;
                    }
                }
            }

            // The heading level comes from the rounded mean of worn base levels, not from the
            // totals above.
            int level = AverageItemLevel(items);
            var lines = new List<string> { $"Item level {level}" };
            AppendStats(lines, worn, data);
            if (wornLines.Count > 0)
            {
                lines.Add("");
                lines.Add("Worn");
                lines.AddRange(wornLines);
            }
            if (data != null && counts.Count > 0)
            {
                lines.Add("");
                foreach (var pair in counts)
                {
                    ItemSet set = data.Set(pair.Key);
                    string name = set == null ? pair.Key : set.Name;
                    // An unknown set prints its count over itself, e.g. "2/2".
                    int need = set == null ? pair.Value : set.Pieces;
                    lines.Add($"{name} {pair.Value}/{need}");
                }
            }
            // The caller's location text, when given, closes the sheet after a blank line.
            if (!string.IsNullOrEmpty(where))
            {
                lines.Add("");
                lines.Add(where);
            }
            return string.Join("\n", lines);
        }

        /// <summary>Rounded mean of base item levels on worn pieces; 1 when none.</summary>
        public static int AverageItemLevel(IReadOnlyList<Protocol.Item> items)
        {
            // Pieces without a positive item level count toward neither the sum nor the piece
            // count.
            int sum = 0;
            int worn = 0;
            if (items != null)
            {
                foreach (Protocol.Item item in items)
                {
                    if (item == null || string.IsNullOrEmpty(item.Equipped))
                    {
                        continue;
                    }
                    if (!TryRead(item.Stats, out _, out int ilevel, out _, out _) || ilevel <= 0)
                    {
                        continue;
                    }
                    sum += ilevel;
                    worn++;
                }
            }
            // Adding half the count before integer division rounds to nearest, e.g. levels 10 and
            // 11 give (21 + 1) / 2 = 11.
            return worn == 0 ? 1 : (sum + worn / 2) / worn;
        }

        public static int Total(IReadOnlyList<Protocol.Item> items, string classId, GameData data, string stat)
        {
            // Only the upper bound is returned; for non-power stats the two bounds are equal
            // anyway.
            Span(items, classId, data, stat, out _, out int max);
            return max;
        }

        /// <summary>Class power plus every worn weapon and piece roll, as a low and high bound.</summary>
        public static void Span(IReadOnlyList<Protocol.Item> items, string classId, GameData data, string stat,
                                out int min, out int max)
        {
            // Powers keep two running bounds: low collects the low end and high collects the
            // high end. Other stats add into the single total, so their min and
            // max are equal.
            bool power = IsPower(stat);
            // The class base seeds both bounds for a power but seeds total for other stats, so it
            // is counted exactly once either way.
            int low = power ? ClassStat(classId, data, stat) : 0;
            int high = low;
            int total = 0;
            if (!power) total = ClassStat(classId, data, stat);
            if (items != null)
            {
                foreach (Protocol.Item item in items)
                {
                    if (item == null || string.IsNullOrEmpty(item.Equipped))
                    {
                        continue;
                    }
                    Blob blob = ReadBlob(item.Stats);
                    bool hasRange = false;
                    // For powers with a quality, the base row's range scaled by quality stands in
                    // for the blob's fixed value.
                    if (power && blob.Quality > 0)
                    {
                        ItemBaseRow basis = data?.BaseOf(blob.BaseId, item.Name);
                        if (basis?.Stats != null)
                        {
                            foreach (ItemRange range in basis.Stats)
                            {
                                if (range.Stat != stat)
                                {
                                    continue;
                                }
                                // A base range of 10 to 20 at quality 50 adds 5 to low and 10 to
                                // high.
                                Scale(range.Min, range.Max, blob.Quality, out int lo, out int hi);
                                low += lo;
                                high += hi;
                                hasRange = true;
                            }
                        }
                    }
                    // The blob value is used only when no base range applied, so a power is not
                    // counted twice.
                    if (!hasRange && blob.Stats.TryGetValue(stat, out int value))
                    {
                        if (power)
                        {
                            low += value;
                            high += value;
                        }
                        else total += value;
                    }
                    // Element bonuses land in total and so shift both bounds; EnchantStat has no
                    // entries for the five powers.
                    total += EnchantStat(blob.Element, stat);
                }
            }
            // Each completed set adds its bonus once, outside the per-item loop.
            total += SetBonus(items, data, stat);
            if (power)
            {
                min = low + total;
                max = high + total;
                // Keeps the pair ordered so FormatPair never prints a falling range.
                if (max < min) max = min;
            }
            else min = max = total;
        }

        public static string FormatPair(int min, int max, bool percent)
        {
            string mark = percent ? "%" : "";
            // Equal bounds print one number, e.g. (5, 5, true) gives "5%", while (5, 9, false)
            // gives "5–9" with an en dash.
            if (min == max) return min + mark;
            return min + "–" + max + mark;
        }

        public static ItemFact EmptySlot(string slot)
        {
            // The slot id becomes the title, e.g. "ring2" shows as "Ring".
            var fact = new ItemFact { Name = SlotTitle(slot) };
            fact.Notes.Add("Empty.");
            fact.Notes.Add("Right click a matching item to wear it. Right click here to put it away.");
            return fact;
        }

        public static ItemFact Describe(Protocol.Item item, GameData data, Wearer wearer = null)
        {
            var fact = new ItemFact();
            // A null item yields an empty fact rather than an exception.
            if (item == null)
            {
                return fact;
            }
            fact.Name = item.Name ?? "";
            fact.Kind = item.Kind ?? "";
            if (item.Kind == "gem")
            {
                // Gems are named from shape and tier, e.g. tier 2 gives "<shape> II"; any tier
                // other than 1 or 2 shows "III". The shape part is "Gem" when data or the shape
                // name is missing.
                string shape = data?.ShapeName(item.Shape) ?? "Gem";
                string roman = item.Tier == 1 ? "I" : item.Tier == 2 ? "II" : "III";
                fact.Name = shape + " " + roman;
            }
            else if (string.IsNullOrEmpty(fact.Name))
            {
                // Nameless items take a title from their kind, and an empty kind leaves the name
                // "".
                fact.Name = item.Kind == "stone" ? "Socket stone" : SlotTitle(item.Kind);
            }

            Blob blob = ReadBlob(item.Stats);
            fact.Grade = blob.Grade;
            fact.ItemLevel = blob.ItemLevel;
            fact.Quality = blob.Quality;
            fact.Element = blob.Element;
            if (!string.IsNullOrEmpty(blob.Set))
            {
                fact.SetName = data?.Set(blob.Set)?.Name ?? blob.Set;
            }
            // The base row is looked up with fact.Name, which for gems is the name just built.
            ItemBaseRow basis = data?.BaseOf(blob.BaseId, fact.Name);
            // Passing fact lets RequirementLines copy every unmet line into fact.Unmet as well.
            fact.Requirements.AddRange(RequirementLines(basis, data, wearer, fact));
            // Consumables print their weight further below.
            bool wholeItem = item.Kind is "potion" or "bundle" || data?.Supply(item.Name) != null;
            // Supplies and potions skip this block because their weight is printed from the supply
            // data or the potion branch at the end.
            if (!wholeItem)
            {
                int carry = CarryOf(item, data);
                int wear = WearOf(item, data);
                bool hand = HandCarried(item.Kind);
                bool worn = !string.IsNullOrEmpty(item.Equipped);
                // Worn-slot pieces not held in hand show wear weight, e.g. armour weighing 6 gives
                // "Wear weight 6"; hand items fall through to hand weight.
                if (wear > 0 && !hand)
                {
                    string line = "Wear weight " + wear;
                    fact.Notes.Add(line);
                    // Flagged only for an item not already worn, e.g. WearUsed 40 plus wear 6
                    // exceeds WearMax 45.
                    if (wearer != null && !worn && wearer.WearUsed + wear > wearer.WearMax)
                    {
                        fact.Unmet.Add(line);
                    }
                }
                else if (carry > 0)
                {
                    string label = hand ? "Hand weight " + carry : "Carry weight " + carry;
                    fact.Notes.Add(label);
                    // Only hand weight is checked against the wearer; plain carry weight is never
                    // marked unmet.
                    if (wearer != null && hand && !worn && wearer.HandUsed + carry > wearer.HandMax)
                    {
                        fact.Unmet.Add(label);
                    }
                }
            }

            // With no kind on the item, the base row's kind supplies the subtitle.
            string slot = string.IsNullOrEmpty(fact.Kind) ? basis?.Kind : fact.Kind;
            string kindName = SlotTitle(slot);
            string gradeName = Title(blob.Grade);
            // Gives "Rare Ring" when both parts exist, otherwise whichever one is not empty.
            fact.Subtitle = gradeName != "" && kindName != "" ? gradeName + " " + kindName
                          : gradeName != "" ? gradeName : kindName;

            // Per-class rows list each class's ranges as notes instead of stat lines.
            bool perClass = basis?.Classes != null && basis.Classes.Count > 0;
            if (perClass)
            {
                // Classes print in this fixed order, and class keys outside this list are not
                // shown.
                foreach (string classId in new[] { "warrior", "wizard", "taoist", "assassin", "archer" })
                {
                    if (!basis.Classes.TryGetValue(classId, out ClassLook look) || look?.Stats == null
                        || look.Stats.Count == 0)
                    {
                        continue;
                    }
                    var pieces = new List<string>();
                    foreach (ItemRange range in look.Stats)
                    {
                        // All-zero ranges are dropped; equal bounds print one number, e.g.
                        // "Warrior: attackPower 5, defence 2-4" when data has no labels.
                        if (range.Min == 0 && range.Max == 0)
                        {
                            continue;
                        }
                        string label = data?.StatName(range.Stat) ?? range.Stat;
                        pieces.Add(range.Min == range.Max ? $"{label} {range.Max}" : $"{label} {range.Min}-{range.Max}");
                    }
                    if (pieces.Count > 0) fact.Notes.Add(Title(classId) + ": " + string.Join(", ", pieces));
                }
            }
            // Per-class items ignore blob stats altogether; other items work on a copy of the
            // blob's values.
            var values = new Dictionary<string, int>(perClass ? new Dictionary<string, int>() : blob.Stats);
            // Fixed base values fill in stats the blob lacks.
            if (!perClass && basis?.Stats != null)
            {
                foreach (ItemRange range in basis.Stats)
                {
                    // Only fixed positive ranges (min equal to max, above 0) fill gaps, so a blob
                    // value for the same stat wins.
                    if (range.Min > 0 && range.Min == range.Max && !values.ContainsKey(range.Stat))
                    {
                        values[range.Stat] = range.Min;
                    }
                }
            }
            var windows = new Dictionary<string, (int Min, int Max)>();
            // With a quality, power ranges become windows and their plain values are removed; a
            // range of 1 to 3 at quality 20 scales to 0 and 0 and leaves the power out entirely.
            if (!perClass && blob.Quality > 0 && basis?.Stats != null)
            {
                foreach (ItemRange range in basis.Stats)
                {
                    if (!IsPower(range.Stat))
                    {
                        continue;
                    }
                    Scale(range.Min, range.Max, blob.Quality, out int lo, out int hi);
                    values.Remove(range.Stat);
                    if (lo == 0 && hi == 0)
                    {
                        continue;
                    }
                    windows[range.Stat] = (lo, hi);
                }
            }
            // Element bonuses add to whatever the base and blob supplied.
            AddEnchant(values, blob.Element);

            // Tracks printed ids so the final pass only adds stats not covered by powers or
            // sections.
            var rendered = new HashSet<string>();
            foreach (string id in PowerIds)
            {
                // A scaled window takes precedence over a plain value; zero values are skipped.
                if (windows.TryGetValue(id, out var window))
                {
                    AddFact(fact, data, id, window.Min, window.Max, true);
                    rendered.Add(id);
                }
                else if (values.TryGetValue(id, out int value) && value != 0)
                {
                    AddFact(fact, data, id, value, value, true);
                    rendered.Add(id);
                }
            }
            // Section stats print in Sections order, carrying the group name with each line.
            foreach (var group in Sections)
            {
                foreach (string id in group.Ids)
                {
                    if (!values.TryGetValue(id, out int value) || value == 0)
                    {
                        continue;
                    }
                    AddFact(fact, data, id, value, value, false, group.Group);
                    rendered.Add(id);
                }
            }
            foreach (var pair in values)
            {
                if (rendered.Contains(pair.Key) || pair.Value == 0)
                {
                    continue;
                }
                // Ids outside the sections still show, never drop silently.
                AddFact(fact, data, pair.Key, pair.Value, pair.Value, false, "Other");
            }

            SupplyRow supply = data?.Supply(item.Name);
            // A count of 0 or less is treated as 1, and "Stack" appears only for counts above 1.
            int count = item.Count > 0 ? item.Count : 1;
            if (count > 1) fact.Notes.Add("Stack " + count);
            if (supply != null)
            {
                // Supply data decides stack weight, e.g. for a stack of 5.
                fact.Notes.Add("Weight " + data.SupplyWeight(item.Name, count));
                if (supply.Kind == "potion")
                {
                    if (supply.Restore == "full") fact.Notes.Add("Restores health and mana.");
                    else if (supply.Restore is "hp" or "mana")
                    {
                        string pool = supply.Restore == "hp" ? "health" : "mana";
                        // Milliseconds print with at most one decimal, e.g. 2500 gives "2.5s" and
                        // 3000 gives "3s".
                        fact.Notes.Add($"Restores {supply.Amount} {pool} over {supply.DurationMs / 1000f:0.#}s");
                    }
                    if (supply.Stack == 3) fact.Notes.Add("Stacks to 3.");
                }
                else if (supply.Kind == "bundle")
                {
                    // Falls back to the default stack size when the opened supply has none.
                    int stackSize = data.StackSize;
                    SupplyRow opened = data.Supply(supply.Opens);
                    if (opened != null && opened.Stack > 0) stackSize = opened.Stack;
                    // The count shown is the opened supply's stack when positive, otherwise
                    // data.StackSize.
                    fact.Notes.Add($"Opens into {stackSize} {supply.Opens}");
                }
            }
            else if (item.Kind == "potion")
            {
                // Potions without a supply row weigh the base row weight per unit, default 1, e.g.
                // weight 2 times count 5 gives "Weight 10".
                int each = basis != null && basis.Weight > 0 ? basis.Weight : 1;
                fact.Notes.Add("Weight " + (each * count));
                fact.Notes.Add(PotionLine(item.Name));
            }
            return fact;
        }

        private static string PotionLine(string name)
        {
            // Checks run in order on the lowercased name, so a name containing "sunpotion" never
            // reaches the health or mana checks; "benedictionoil" must match exactly.
            string lower = (name ?? "").ToLowerInvariant();
            if (lower.Contains("sunpotion")) return "Restores health and mana. Stacks to 3.";
            if (lower == "benedictionoil") return "Used on a weapon. Critical chance +10% or -10%.";
            if (lower.Contains("(hp)") || lower.Contains("health")) return "Restores health. Stacks to 20.";
            if (lower.Contains("(mp)") || lower.Contains("mana")) return "Restores mana. Stacks to 20.";
            return "Stacks to 20.";
        }

        /// <summary>
        /// Class, level and stat requirements; lines the wearer does not meet also go to the fact's unmet list.
        /// </summary>
        public static List<string> RequirementLines(ItemBaseRow basis, GameData data, Wearer wearer = null,
                                                     ItemFact fact = null)
        {
            var lines = new List<string>();
            if (basis?.Wear != null && basis.Wear.Count > 0)
            {
                // One class gives e.g. "Warriors only"; several give "Requires Warrior, Wizard".
                string head = basis.Wear.Count == 1 ? Title(basis.Wear[0]) + "s only"
                            : "Requires " + string.Join(", ", basis.Wear.ConvertAll(Title));
                // Unmet only when a wearer is given and its class is not in the list; a null
                // ClassId is compared as "".
                bool unmet = wearer != null && !basis.Wear.Contains(wearer.ClassId ?? "");
                Line(head, unmet);
            }
            // Without requirement data, only the class line, if any, is returned.
            if (basis?.Requirement == null || basis.Requirement.Count == 0)
            {
                return lines;
            }
            // A level requirement of 1 or lower is not shown.
            if (basis.Requirement.TryGetValue("level", out int level) && level > 1)
            {
                Line("Requires level " + level, wearer != null && wearer.Level < level);
            }
            var keys = new List<string>();
            foreach (var pair in basis.Requirement)
            {
                // Level was handled above, and values below 1 are not requirements.
                if (pair.Key == "level" || pair.Value < 1)
                {
                    continue;
                }
                keys.Add(pair.Key);
            }
            // Ordinal sorting keeps the line order fixed whatever order the dictionary enumerates
            // in.
            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                string label = data?.StatName(key) ?? key;
                int need = basis.Requirement[key];
                int have = 0;
                // A stat missing from the wearer counts as 0, so any positive requirement for it
                // is unmet.
                wearer?.Stats?.TryGetValue(key, out have);
                Line("Requires " + need + " " + label, wearer != null && have < need);
            }
            return lines;

            // Appends the line and, when unmet, copies it to the fact's unmet list; a null fact
            // only skips the copy.
            void Line(string line, bool unmet)
            {
                lines.Add(line);
                if (unmet)
                {
                    fact?.Unmet.Add(line);
                }
            }
        }

        private static void AddFact(ItemFact fact, GameData data, string id, int min, int max, bool power,
                                    string group = "")
        {
            // Percent stays false without data, so the UI then shows raw numbers.
            var stat = new ItemStat
            {
                Id = id, Group = group, Label = data?.StatName(id) ?? id, Min = min, Max = max,
                Percent = data != null && data.StatPercent(id),
            };
            // Powers and plain stats go to separate lists on the fact.
            if (power) fact.Powers.Add(stat); else fact.Lines.Add(stat);
        }

        /// <summary>Weapons and torches are carried in hand.</summary>
        public static bool HandCarried(string kind)
        {
            // These two kinds put their weight on the hand budget instead of the wear budget.
            return kind is "weapon" or "torch";
        }

        /// <summary>Current carry allowance.</summary>
        public static int CarryCap(int level) => 200 + (level < 1 ? 1 : level) * 8;

        /// <summary>Current wear allowance.</summary>
        public static int WearCap(int level) => 36 + (level < 1 ? 1 : level) * 3;

        public static int CarryOf(Protocol.Item item, GameData data)
        {
            // Supplies weigh per unit times stack, gold weighs nothing, and every other kind goes
            // through PieceWeight.
            if (item == null) return 0;
            if (item.Kind is "potion" or "bundle")
            {
                int count = item.Count > 0 ? item.Count : 1;
                if (data?.Supply(item.Name) != null)
                {
                    return data.SupplyWeight(item.Name, count);
                }
                // Without a supply row the base row is found by name alone, with 1 per unit when
                // it has no positive weight.
                ItemBaseRow basis = data?.BaseOf("", item.Name);
                int each = basis != null && basis.Weight > 0 ? basis.Weight : 1;
                return each * count;
            }
            if (item.Kind == "gold") return 0;
            return PieceWeight(item, data).Carry;
        }

        public static int WearOf(Protocol.Item item, GameData data)
        {
            // Supplies and gold add nothing to the wear budget.
            if (item == null || item.Kind is "potion" or "bundle" or "gold") return 0;
            return PieceWeight(item, data).Wear;
        }

        private static (int Carry, int Wear) PieceWeight(Protocol.Item item, GameData data)
        {
            // The base row weight is split by kind; without a base row the kind defaults below
            // apply.
            Blob blob = ReadBlob(item.Stats);
            ItemBaseRow basis = data?.BaseOf(blob.BaseId, item.Name);
            if (basis != null) return SplitWeight(item.Kind, basis.Weight);
            // Without base data: default weights by kind.
            return item.Kind switch
            {
                "weapon" => (6, 0),
                "torch" => (3, 0),
                "armour" or "helmet" => PairWeight(6),
                "boots" or "belt" => PairWeight(3),
                "ring" or "bracelet" or "necklace" or "amulet" => PairWeight(2),
                _ => Wearable(item.Kind) ? PairWeight(2) : (1, 0),
            };
        }

        /// <summary>
        /// Negative weights clamp to 0; hand items count as carry only, wearables count the same
        /// weight as both carry and wear, and anything else is carry only.
        /// </summary>
        private static (int, int) SplitWeight(string kind, int weight)
        {
            if (weight < 0) weight = 0;
            if (HandCarried(kind)) return (weight, 0);
            if (Wearable(kind)) return (weight, weight);
            return (weight, 0);
        }

        private static (int, int) PairWeight(int weight) => (weight, weight);

        private static bool Wearable(string kind)
        {
            // Weapon and torch also appear here, but SplitWeight checks HandCarried first, so they
            // never reach this test from there.
            return kind is "weapon" or "armour" or "helmet" or "ring" or "necklace" or "bracelet"
                or "torch" or "amulet" or "boots" or "belt" or "stone" or "poison" or "mount";
        }

        private static string SlotTitle(string slot)
        {
            // The second ring and bracelet slots share the plain name; any other slot only gets
            // its first letter uppercased, e.g. "helmet" gives "Helmet".
            if (string.IsNullOrEmpty(slot)) return "";
            if (slot == "bracelet2") return "Bracelet";
            if (slot == "ring2") return "Ring";
            return char.ToUpperInvariant(slot[0]) + slot.Substring(1);
        }

        // Adds the stats the item's element grants.
        private static void AddEnchant(Dictionary<string, int> values, string element)
        {
            // The probes cover every stat EnchantStat can return a nonzero value for.
            foreach (string probe in new[] { "burnChance", "freezeChance", "poisonChance", "shockChance",
                                             "fireDamage", "iceDamage", "lightningDamage", "windDamage",
                                             "poisonDamage", "holyDamage" })
            {
                int gain = EnchantStat(element, probe);
                if (gain == 0)
                {
                    continue;
                }
                // Adds on top of any rolled value, e.g. blob fireDamage 5 with element "fire"
                // becomes 15.
                values[probe] = values.GetValueOrDefault(probe) + gain;
            }
        }

        private static int EnchantStat(string element, string stat)
        {
            // Unknown elements and unlisted stats give 0; wind grants damage only, and holy grants
            // 40 damage with no chance stat.
            return element switch
            {
                "fire" when stat is "burnChance" => 20,
                "fire" when stat is "fireDamage" => 10,
                "ice" when stat is "freezeChance" => 20,
                "ice" when stat is "iceDamage" => 10,
                "lightning" when stat is "shockChance" => 20,
                "lightning" when stat is "lightningDamage" => 10,
                "wind" when stat is "windDamage" => 10,
                "poison" when stat is "poisonChance" => 20,
                "poison" when stat is "poisonDamage" => 10,
                "holy" when stat is "holyDamage" => 40,
                _ => 0,
            };
        }

        // Each complete set adds its bonus once, not per piece.
        private static int SetBonus(IReadOnlyList<Protocol.Item> items, GameData data, string stat)
        {
            // Counting mirrors Sheet: only worn pieces, one count per piece per set id.
            if (items == null || data == null)
            {
                return 0;
            }
            var counts = new Dictionary<string, int>();
            foreach (Protocol.Item item in items)
            {
                if (item == null || string.IsNullOrEmpty(item.Equipped))
                {
                    continue;
                }
                string set = TextField(item.Stats, "set");
                if (set != "") counts[set] = counts.GetValueOrDefault(set) + 1;
            }
            int total = 0;
            foreach (var pair in counts)
            {
                ItemSet set = data.Set(pair.Key);
                if (set == null || pair.Value < set.Pieces)
                {
                    continue;
                }
                // A completed set granting attackPower 5 adds 5 once, however many of its pieces
                // are worn.
                if (set.Stats.TryGetValue(stat, out int value)) total += value;
            }
            return total;
        }

        /// <summary>Normal/Uncommon/Rare read from a protocol blob, or "" when the item has none.</summary>
        public static string Grade(string stats)
        {
            // Reads the top-level string field only; a non-string field or invalid JSON gives "".
            return TextField(stats, "grade");
        }

        /// <summary>Rolled element (fire/ice/lightning/wind/poison/holy), or "" when the item has none.</summary>
        public static string ElementOf(Protocol.Item item)
        {
            // Parse failures and items without an element both return "".
            if (item == null || !TryRead(item.Stats, out _, out _, out string element, out _))
            {
                return "";
            }
            return element;
        }

        private static string TextField(string stats, string key)
        {
            // Each call parses the text again; only JsonException is caught, and any failure gives
            // "".
            if (string.IsNullOrWhiteSpace(stats)) return "";
            try
            {
                using JsonDocument doc = JsonDocument.Parse(stats);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(key, out JsonElement field) && field.ValueKind == JsonValueKind.String)
                {
                    return field.GetString() ?? "";
                }
            }
            catch (JsonException) { }
            return "";
        }

        private static void AddClass(Dictionary<string, int> totals, string classId, GameData data)
        {
            // Seeds Sheet's totals with the seven class stats; zero values are left out so they do
            // not print.
            foreach (string id in new[] { "attackPower", "spellPower", "healingPower", "defence", "magicDefence", "accuracy", "agility" })
            {
                int value = ClassStat(classId, data, id);
                if (value != 0) totals[id] = value;
            }
        }

        private static int ClassStat(string classId, GameData data, string stat)
        {
            // Null data or an unknown class gives 0, as does any stat outside these seven.
            ClassPower power = data?.Class(classId);
            if (power == null) return 0;
            return stat switch
            {
                "attackPower" => power.AttackPower,
                "spellPower" => power.SpellPower,
                "healingPower" => power.HealingPower,
                "defence" => power.Defence,
                "magicDefence" => power.MagicDefence,
                "accuracy" => power.Accuracy,
                "agility" => power.Agility,
                _ => 0,
            };
        }

        private static void AppendStats(List<string> lines, Dictionary<string, int> values, GameData data)
        {
            var printed = new HashSet<string>();
            // Order decides the printed order; ids outside it follow in dictionary enumeration
            // order.
            foreach (string id in Order)
            {
                if (!values.TryGetValue(id, out int value) || value == 0) continue;
                printed.Add(id);
                lines.Add(Line(id, value, data));
            }
            foreach (var pair in values)
            {
                if (printed.Contains(pair.Key) || pair.Value == 0) continue;
                lines.Add(Line(pair.Key, pair.Value, data));
            }
        }

        private static string Line(string stat, int value, GameData data)
        {
            string name = data?.StatName(stat) ?? stat;
            // The percent sign is added only when data marks the stat as a percentage.
            if (data != null && data.StatPercent(stat)) return $"{name} {value}%";
            return $"{name} {value}";
        }

        private static bool TryRead(string stats, out string grade, out int ilevel, out string element,
                                    out Dictionary<string, int> values)
        {
            // The out values are the blob defaults ("" and an empty map) even when the parse
            // fails, so callers may use them without null checks.
            Blob blob = ReadBlob(stats);
            grade = blob.Grade;
            ilevel = blob.ItemLevel;
            element = blob.Element;
            values = blob.Stats;
            return blob.Ok;
        }

        /// <summary>
        /// Parsed item fields with non-null defaults; Ok becomes true only after an object root was
        /// read without error.
        /// </summary>
        private sealed class Blob
        {
            public int ItemLevel;
            public int Quality;
            public bool Ok;
            public string BaseId = "";
            public string Grade = "";
            public string Element = "";
            public string Set = "";
            public Dictionary<string, int> Stats = new Dictionary<string, int>();
            public Dictionary<string, Dictionary<string, int>> ClassStats = new Dictionary<string, Dictionary<string, int>>();
        }

        private static Blob ReadBlob(string stats)
        {
            var blob = new Blob();
            // Empty, whitespace or the exact text "{}" return the default blob with Ok false,
            // while an empty object written with spaces parses and sets Ok.
            if (string.IsNullOrWhiteSpace(stats) || stats == "{}") return blob;
            // Data may be older or hostile; never throw through the inventory path.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(stats);
                JsonElement root = doc.RootElement;
                // A root that is not an object, such as an array, gives Ok false.
                if (root.ValueKind != JsonValueKind.Object) return blob;

                if (root.TryGetProperty("base", out JsonElement b) && b.ValueKind == JsonValueKind.String)
                {
                    blob.BaseId = b.GetString() ?? "";
                }
                if (root.TryGetProperty("grade", out JsonElement g) && g.ValueKind == JsonValueKind.String)
                {
                    blob.Grade = g.GetString() ?? "";
                }
                // The level must be a number that fits an int; 3.5 or a quoted "3" is ignored and
                // leaves 0.
                if (root.TryGetProperty("ilevel", out JsonElement n) && n.ValueKind == JsonValueKind.Number
                    && n.TryGetInt32(out int level))
                {
                    blob.ItemLevel = level;
                }
                if (root.TryGetProperty("element", out JsonElement e) && e.ValueKind == JsonValueKind.String)
                {
                    blob.Element = e.GetString() ?? "";
                }
                if (root.TryGetProperty("set", out JsonElement s) && s.ValueKind == JsonValueKind.String)
                {
                    blob.Set = s.GetString() ?? "";
                }
                if (root.TryGetProperty("quality", out JsonElement q) && q.ValueKind == JsonValueKind.Number
                    && q.TryGetInt32(out int quality))
                {
                    blob.Quality = quality;
                }
                if (root.TryGetProperty("stats", out JsonElement all) && all.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty field in all.EnumerateObject())
                    {
                        // Stats that are not whole numbers within int range are skipped, not
                        // zeroed.
                        if (field.Value.ValueKind == JsonValueKind.Number && field.Value.TryGetInt32(out int value))
                        {
                            blob.Stats[field.Name] = value;
                        }
                    }
                }
                if (root.TryGetProperty("classStats", out JsonElement classStats) && classStats.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty classEntry in classStats.EnumerateObject())
                    {
                        // Class entries that are not objects are skipped, and a repeated class key
                        // keeps the last map read.
                        if (classEntry.Value.ValueKind != JsonValueKind.Object) continue;
                        var map = new Dictionary<string, int>();
                        foreach (JsonProperty field in classEntry.Value.EnumerateObject())
                        {
                            if (field.Value.ValueKind == JsonValueKind.Number && field.Value.TryGetInt32(out int value))
                            {
                                map[field.Name] = value;
                            }
                        }
                        blob.ClassStats[classEntry.Name] = map;
                    }
                }
                // Set only after every field was read, so a JsonException part way through leaves
                // Ok false.
                blob.Ok = true;
                return blob;
            }
            catch (JsonException)
            {
                return blob;
            }
        }

        public static bool IsPower(string stat)
        {
            // These five stats are the ones shown as ranges and seeded as two bounds in Span.
            return stat is "attackPower" or "spellPower" or "healingPower" or "defence" or "magicDefence";
        }

        public static void Scale(int min, int max, int quality, out int lo, out int hi)
        {
            // Quality is clamped to 1 through 100 and reversed bounds are swapped before scaling.
            if (quality < 1) quality = 1;
            if (quality > 100) quality = 100;
            if (max < min) { int swap = max; max = min; min = swap; }
            // Integer division truncates toward zero, e.g. a range of 10 to 25 at quality 30 gives
            // 3 and 7.
            lo = min * quality / 100;
            hi = max * quality / 100;
        }

        private static string Title(string value)
        {
            // Only the first character is uppercased and the rest is kept, e.g. "warrior" gives
            // "Warrior".
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            sb.Append(char.ToUpperInvariant(value[0]));
            if (value.Length > 1) sb.Append(value.Substring(1));
            return sb.ToString();
        }
    }
}
