using System;
using System.Collections.Generic;

namespace Spectating
{
    internal static class TroopChoiceBuilder
    {
        /// <summary>
        /// For each offered troop type, the player chose what the right side gained over the
        /// roster before the loot screen opened, up to the offered count. What the live roster
        /// already gained over that same baseline counts as applied; the rest is returned. With an
        /// empty live map the result is the whole choice.
        /// </summary>
        public static List<TroopChoice> BuildMissingChoices(
            Dictionary<string, TroopHeadCount> preOpen,
            Dictionary<string, TroopHeadCount> rightOnClose,
            Dictionary<string, TroopHeadCount> live,
            Dictionary<string, TroopHeadCount> offer)
        {
            var result = new List<TroopChoice>();
            if (offer == null)
                return result;

            foreach (var entry in offer)
            {
                var pre = Get(preOpen, entry.Key);
                var right = Get(rightOnClose, entry.Key);
                var now = Get(live, entry.Key);

                int chosen = Math.Min(Math.Max(0, right.Total() - pre.Total()), entry.Value.Total());
                int chosenWounded = Math.Min(Math.Max(0, right.Wounded - pre.Wounded), Math.Min(entry.Value.Wounded, chosen));
                int applied = Math.Min(Math.Max(0, now.Total() - pre.Total()), chosen);
                int appliedWounded = Math.Min(Math.Max(0, now.Wounded - pre.Wounded), chosenWounded);

                int missing = chosen - applied;
                if (missing > 0)
                    result.Add(new TroopChoice(entry.Key, missing, Math.Min(chosenWounded - appliedWounded, missing)));
            }

            return result;
        }

        private static TroopHeadCount Get(Dictionary<string, TroopHeadCount> counts, string troopId)
        {
            return counts != null && counts.TryGetValue(troopId, out var count) ? count : default;
        }
    }
}
