/*
 * Holds one spell definition for JSON deserialization: id, name, class, kernel and mode strings,
 * numeric costs and timings, description, effect, element and icon index.
 */
using System.Text.Json.Serialization;

namespace MirNext;

/// <summary>Client SpellTable.json row shape.</summary>
public class SpellRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The JSON key "class" is a C# keyword, so the attribute maps it onto ClassId.
    /// </summary>
    [JsonPropertyName("class")] public string ClassId { get; set; } = "";
    public string Kernel { get; set; } = "";
    public string Mode { get; set; } = "";
    public int Mana { get; set; }
    public int Range { get; set; }
    public int Power { get; set; }
    public int PowerPerLevel { get; set; }
    public int CooldownMs { get; set; }
    public string Description { get; set; } = "";
    public string Vfx { get; set; } = "";
    public string Element { get; set; } = "";
    /// <summary>
    /// Reads as -1 rather than 0 when the JSON omits this field.
    /// </summary>
    public int Icon { get; set; } = -1;
}
