using System.Collections.Generic;

namespace MirNext;

/// <summary>
/// Who is in my party right now, by character id — one set shared by every
/// reader.
/// </summary>
public static class PartyRoster
{
    /// <summary>
    /// The set is static, so every reader sees the same process-wide set.
    /// </summary>
    static readonly HashSet<ulong> ids = new();

    public static bool Contains(ulong id) => ids.Contains(id);

    /// <summary>replace the whole set with the current roster's member ids</summary>
    public static void Set(IEnumerable<ulong> members)
    {
        // The set is cleared first, so a null list leaves the party empty rather than keeping
        // stale members.
        ids.Clear();
        if (members == null) return;
        foreach (ulong m in members) ids.Add(m);
    }
}
