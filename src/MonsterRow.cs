/*
 * Holds a monster's string id and name; absent fields read as empty strings.
 */
namespace MirNext;

public class MonsterRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
