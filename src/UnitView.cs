/*
 * Plain mutable record of a unit's fields; every string field starts empty rather than null.
 */
namespace MirNext;

public sealed class UnitView
{
    public string Name = "";
    public string Kind = "";
    public int Level;
    public string ClassId = "";
    public int Hp, MaxHp, Mp, MaxMp;
    public bool Portrait;
    public bool Leans;

    public string Ailment = "";
}
