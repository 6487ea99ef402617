/*
 * Holds a province's id, name and list of row strings; absent fields read as empty.
 */
namespace MirNext;

/// <summary>Server Data/Provinces/*.json shape.</summary>
public class ProvinceFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public System.Collections.Generic.List<string> Rows { get; set; } = new();
}
