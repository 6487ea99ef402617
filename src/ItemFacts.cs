using System.Collections.Generic;
namespace MirNext;

/// <summary>One number an item sets.</summary>
public sealed class ItemStat
{
    /// <summary>
    /// Min and Max bound the value; when they are equal the stat is a single fixed number.
    /// </summary>
    public int Min, Max;
    public bool Percent;
    public string Id = "";
    public string Group = "";
    public string Label = "";
}

/// <summary>What the screens know about one item copy: its name, level and quality,
/// what it sets, its requirements and its notes.</summary>
public sealed class ItemFact
{
    public string Name = "";
    public string Grade = "";
    public string Kind = "";
    public string Subtitle = "";
    public int ItemLevel;
    public int Quality;
    public string Element = "";
    public string SetName = "";
    public string Banner = "";
    /// <summary>What the item is worth at the shop.</summary>
    public string Sale = "";
    public List<string> Requirements = new();
    /// <summary>Requirement words the viewer does not meet.</summary>
    public HashSet<string> Unmet = new();
    public List<ItemStat> Powers = new();
    public List<ItemStat> Lines = new();
    public List<string> Notes = new();
}
