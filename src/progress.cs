using System.Collections.Generic;

namespace MirNext
{
    /// <summary>
    /// data/progress.json -- the exp ladder and the per-class weight table.
    /// </summary>
    public class ProgressTable
    {
        /// <summary>
        /// Defaults to 1.0 when the file leaves it out.
        /// </summary>
        public double ExpRate { get; set; } = 1.0;
        /// <summary>
        /// Indexed by level; each entry is cumulative, not the gap from the previous level.
        /// </summary>
        public List<long> Exp { get; set; } = new List<long>(); // the running total needed for each level
        public Dictionary<string, ClassWeight> Weight { get; set; } = new Dictionary<string, ClassWeight>();
    }

    /// <summary>A class's weight rules for the bag, worn and held pools.</summary>
    public class ClassWeight
    {
        public WeightGain Bag { get; set; }
        public WeightGain Wear { get; set; }
        public WeightGain Hand { get; set; }
    }
    /// <summary>
    /// Gain at or below zero is treated as no rule, and WeightCap uses its defaults.
    /// </summary>
    public class WeightGain { public int Base { get; set; } public float Gain { get; set; } }

    /// <summary>An item set: how many pieces name it, and its combined bonuses.</summary>
    public class ItemSet
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";        // "Phantom Armour"
        /// <summary>
        /// Filled in while loading, not read from data; the value in the file is only a starting
        /// count.
        /// </summary>
        public int Pieces { get; set; }               // computed from bases
        public Dictionary<string, int> Stats { get; set; } = new();
    }
}
