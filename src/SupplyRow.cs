namespace MirNext;

/// <summary>Client Supplies.json row.</summary>
public class SupplyRow
{
    public int LibraryIndex { get; set; }
    public string Name { get; set; } = "";
    /// <summary>book | scroll | special</summary>
    public string Kind { get; set; } = "";
    public int Weight { get; set; }
    /// <summary>
    /// Defaults to 0 when absent.
    /// </summary>
    public float WeightFactor { get; set; }
    public int Stack { get; set; }
    /// <summary>Item id (book) or spell id (scroll).</summary>
    public int Amount { get; set; }
    public string Restore { get; set; } = "";
    public int DurationMs { get; set; }
    public string Opens { get; set; } = "";
}
