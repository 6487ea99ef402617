using System.Collections.Generic;

namespace MirNext;

/// <summary>
/// What the server says about the local character's social circle — party members, the own guild,
/// its allies and the guilds it is at war with.
/// </summary>
public static class SocialView
{
    public static readonly HashSet<ulong> Party = new();
    public static readonly HashSet<long> Allies = new();
    public static readonly HashSet<long> Wars = new();
    public static long GuildId;

    /// <summary>
    /// Replaces the whole party set. Null leaves the set empty.
    /// </summary>
    public static void SetParty(IEnumerable<ulong> ids)
    {
        Party.Clear();
        if (ids == null) return;
        foreach (var id in ids) Party.Add(id);
    }

    /// <summary>
    /// Replaces the guild id and both guild lists in one call. A null list leaves that set empty.
    /// </summary>
    public static void SetDiplomacy(long guildId, IEnumerable<long> allies, IEnumerable<long> wars)
    {
        GuildId = guildId; Allies.Clear(); Wars.Clear();
        if (allies != null) foreach (var g in allies) Allies.Add(g);
        if (wars != null) foreach (var g in wars) Wars.Add(g);
    }
}
