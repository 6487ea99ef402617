/*
 * Holds one gem shape entry: a numeric id, a name and a family string.
 */
namespace MirNext;

/// <summary>Client GemShapes.json row.</summary>
public class GemShapeRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Family { get; set; } = "";
}
