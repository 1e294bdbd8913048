using System;
using System.Collections.Generic;
using System.Linq;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Decides whether a diplomacy effect that touches some factions waits until the player's
    /// battle is over, and builds the keys deferred effects are stored under.
    /// </summary>
    internal static class BattleSensitiveDeferralPolicy
    {
        /// <summary>
        /// Deferral applies only while a player battle or mission is live, never while deferred
        /// effects replay. An effect waits when it touches a faction fighting in the player's
        /// battle. With no known battle factions (no player map event) a client still waits while
        /// its mission runs, since its live battle can run without a local map event; the host,
        /// which owns every battle's map event, then has nothing to protect.
        /// </summary>
        internal static bool DetermineShouldDeferForTouchedFactions(
            bool disableBattleSensitiveDeferralForCrashRepro,
            bool isReplaying,
            bool isHost,
            bool hasActiveMission,
            bool hasPlayerMapEvent,
            IEnumerable<string> activeBattleFactionKeys,
            IEnumerable<string> touchedFactionKeys)
        {
            if (disableBattleSensitiveDeferralForCrashRepro || isReplaying)
                return false;
            if (!hasActiveMission && !hasPlayerMapEvent)
                return false;

            List<string> touched = (touchedFactionKeys ?? Array.Empty<string>())
                .Where(key => !string.IsNullOrEmpty(key))
                .ToList();
            if (touched.Count == 0)
                return false;

            var active = new HashSet<string>(activeBattleFactionKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
            if (active.Count == 0)
                return !isHost && hasActiveMission;
            return touched.Any(active.Contains);
        }

        /// <summary>
        /// A key for a pair of factions that is the same in either order, e.g. "local-peace" with
        /// "kingdom:b" and "kingdom:a" gives "local-peace:kingdom:a|kingdom:b".
        /// </summary>
        internal static string BuildNormalizedFactionPairKey(string prefix, string side1Key, string side2Key)
        {
            side1Key = side1Key ?? "";
            side2Key = side2Key ?? "";
            if (string.CompareOrdinal(side1Key, side2Key) > 0)
            {
                string swap = side1Key;
                side1Key = side2Key;
                side2Key = swap;
            }
            return $"{prefix}:{side1Key}|{side2Key}";
        }
    }
}
