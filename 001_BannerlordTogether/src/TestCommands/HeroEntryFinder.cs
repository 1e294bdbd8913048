/*
 * Looks up a battle result hero entry by its string ID, using a second ID only when the first is
 * null or empty, and returns null on no match.
 */
using System;
using BannerlordTogether.SpNativeBattle;

namespace TestCommands
{
    internal static class HeroEntryFinder
    {
        internal static BattleResultHeroEntry? FindHeroEntry(BattleResultHeroEntry[] entries, string heroStringId, string fallbackHeroStringId)
        {
            if (entries == null)
            {
                return null;
            }
            // A non-empty primary ID decides the result alone: if nothing matches, null is
            // returned and the fallback ID is never tried.
            if (!string.IsNullOrEmpty(heroStringId))
            {
                for (var i = 0; i < entries.Length; i++)
                {
                    var heroEntry = entries[i];
                    // Ordinal comparison is case-sensitive, and the first match in array order
                    // wins, so later duplicates are ignored.
                    if (string.Equals(heroEntry.HeroStringId, heroStringId, StringComparison.Ordinal))
                    {
                        return heroEntry;
                    }
                }
                return null;
            }
            if (!string.IsNullOrEmpty(fallbackHeroStringId))
            {
                for (var i = 0; i < entries.Length; i++)
                {
                    var heroEntry = entries[i];
                    if (string.Equals(heroEntry.HeroStringId, fallbackHeroStringId, StringComparison.Ordinal))
                    {
                        return heroEntry;
                    }
                }
            }
            // Reached when the fallback ID has no match or both IDs are null or empty.
            return null;
        }
    }
}
