/*
 * Turns raw NPC tokens into display labels. Display keeps only the text after the last underscore,
 * unless the token's root is a name Kept accepts; SpaceWords then splits camel case, and two final
 * rewrites follow.
 */
using System;
using System.Text;

namespace MirNext;
public static class NpcNames
{
    private static bool Kept(string token)
    {
        return token switch
        {
            "Sir" or "John" or "Luke" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Convert server NPC tokens into readable in-world labels without mutating
    /// the authoritative runtime name. Examples: ArtisanNPC_Have_Board ->
    /// Notice Board; Sir_Drexmort -> Sir Drexmort; PaulNPC -> Paul NPC.
    /// </summary>
    public static string Display(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var text = raw.Trim();
        var cut = text.LastIndexOf('_');
        // A leading or trailing underscore skips the split, so "Board_" is spaced as a whole.
        if (cut > 0 && cut < text.Length - 1)
        {
            var owner = text[..cut];
            var detail = text[(cut + 1)..];
            var ownerRoot = owner;
            var under = owner.IndexOf('_');
            if (under > 0) ownerRoot = owner[..under];
            // Only the root before the first underscore is checked, so "Sir_Drexmort" keeps "Sir
            // Drexmort" while "ArtisanNPC_Have_Board" drops to "Board".
            text = Kept(ownerRoot) ? owner.Replace('_', ' ') + " " + detail : detail;
        }

        var spaced = SpaceWords(text);
        if (spaced == "Board") return "Notice Board";
        if (spaced.StartsWith("Sir. ", StringComparison.Ordinal)) return "Sir " + spaced["Sir. ".Length..];
        return spaced;
    }

    private static string SpaceWords(string text)
    {
        var builder = new StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (i > 0 && char.IsUpper(ch) && builder.Length > 0 && builder[^1] != ' ')
            {
                var prev = text[i - 1];
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                var boundary = char.IsLower(prev) || prev == '.';
                // This splits after an acronym: in "NPCShop" the S gets a space because C is upper
                // and h is lower, giving "NPC Shop".
                var acronymEnd = char.IsUpper(prev) && char.IsLower(next);
                if (boundary || acronymEnd) builder.Append(' ');
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }
}
