using Godot;

namespace MirNext;

/// <summary>A map note of yours: a word and a colour, where you made it.</summary>
public sealed class MapPin
{
    public ulong Id;
    public ulong Owner;
    public bool Foreign;
    public string Map;
    public int X, Y;
    public string Label;
    public int Icon;
    public int Color;
    public int Privacy;
    public bool Shared;
}

public sealed class MapBlip
{
    public int X, Y;
    public int Rank;
}
