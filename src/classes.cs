using System.Collections.Generic;

namespace MirNext
{
    /// <summary>
    /// A class's stat row, keyed by class id in data/classes.json.
    /// </summary>
    public class ClassPower
    {
        public int Hp { get; set; }
        public int Mp { get; set; }
        public int Attack { get; set; }
        public int AttackPower { get; set; }
        public int SpellPower { get; set; }
        public int HealingPower { get; set; }
        public int Defence { get; set; }
        public int MagicDefence { get; set; }
        public int Accuracy { get; set; }
        public int Agility { get; set; }
        /// <summary>
        /// What a class picks up as it levels.  Key = stat, value = every N levels + how much, both from data.
        /// </summary>
        public Dictionary<string, StatGain> Growth { get; set; }
        /// <summary>A class that is never offered.</summary>
        public bool Disabled { get; set; }
    }
    /// <summary>One stat's growth rule: +amount every <c>every</c> levels.</summary>
    public class StatGain
    {
        /// <summary>
        /// Must be at least 1 for the rule to apply; smaller values are ignored.
        /// </summary>
        public int Every { get; set; }
        public int Amount { get; set; }
    }
    /// <summary>A stat's display label (data/stats.json).</summary>
    public class StatLabel
    {
        /// <summary>
        /// Read through StatPercent; an unknown stat id counts as not a percentage.
        /// </summary>
        public bool Percent { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
