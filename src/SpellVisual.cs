namespace MirNext;

/// <summary>One directional animation in its library: the part that varies per spell.</summary>
public sealed class MagicClip
{
    /// <summary>Which animation library the frames come from.</summary>
    public int Lib = 1;
    /// <summary>
    /// With DirStep 0 and Count 10, direction d starts at Start + 10·d.
    /// </summary>
    public int Start;    // first frame; directions follow at Count each
    public int Count = 10;
    /// <summary>The whole clip's length in milliseconds.</summary>
    public int LengthMs = 600;
    /// <summary>
    /// Direction d then starts at Start + (Count + DirStep)·d.
    /// </summary>
    public int DirStep;  // extra frames per direction beyond Count
    /// <summary>
    /// Example: Skip 2 and Count 10 play frames 2 to 11 of each direction's block.
    /// </summary>
    public int Skip;     // per direction: skip this many leading frames, then play Count
    public bool Sixteen; // a true 16-direction set rather than 8
}

/// <summary>
/// Where a spell gets its picture: which frames, how many directions, how fast.
/// </summary>
public sealed class SpellVisual
{
    /// <summary>Played on the caster when the cast begins; absent for spells with no caster art.</summary>
    public MagicClip Cast;

    /// <summary>Travels caster to target as a sprite; absent for spells that don't travel.</summary>
    public MagicClip Missile;

    /// <summary>Lands on the target.</summary>
    public MagicClip Impact;

    /// <summary>Flows caster to target.</summary>
    public MagicClip Stream;
    /// <summary>
    /// How many cells the stream is drawn across.
    /// </summary>
    public int StreamCells;

    /// <summary>Whether the impact sprite covers the target.</summary>
    public bool ImpactOnTarget = true;
}
