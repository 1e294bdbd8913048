/*
 * Picks which battle parties should receive a carry-over, given the source party, the attacker and
 * defender id lists, an optional anchor party and a set of ghost ids. Each method turns its inputs
 * into ordinal hash sets, then chooses at most one side: from the source's membership when the
 * source is on a side, otherwise from the anchor's membership. The chosen side then goes through
 * one filter chain that drops empty ids, the source and ghosts. The two methods differ in which
 * side a known source maps to and in whether the anchor fallback can pick the anchor's opposite
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Diagnostics
{
    /// <summary>
    /// Both methods return ids that are non-empty, unique, and neither the source nor a ghost. If
    /// neither the source nor the anchor is on a side, they return an empty array.
    /// </summary>
    internal static class CarryOverSelector
    {
        /// <summary>
        /// Builds a deterministic recipient list of party ids.
        /// Removes the source party and ghost parties.
        /// </summary>
        public static string[] GetSameSideFriendlyCarryOverPartyIds(
            string sourcePartyId,
            IEnumerable<string> attackerIds,
            IEnumerable<string> defenderIds,
            string anchorPartyId,
            bool useAnchorSide,
            IEnumerable<string> ghostPartyIds = null)
        {
            // Null inputs count as empty sets. This method sends to the source's own side:
            // source p1, attackers {p1,p2}, defenders {p3} gives [p2].
            var attackers = new HashSet<string>(attackerIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Ordinal sets make membership case-sensitive, so "P2" in defenders does not match a
            // source "p2".
            var defenders = new HashSet<string>(defenderIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var ghosts = new HashSet<string>(ghostPartyIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            var recipients = Enumerable.Empty<string>();
            // A source listed in both sets counts as an attacker, because the defender branch is
            // an else; the filter below then strips the source from the attacker list.
            var sourceIsAttacker = !string.IsNullOrEmpty(sourcePartyId) && attackers.Contains(sourcePartyId);
            var sourceIsDefender = !string.IsNullOrEmpty(sourcePartyId) && defenders.Contains(sourcePartyId);
            if (sourceIsAttacker)
            {
                recipients = recipients.Concat(attackers);
            }
            else if (sourceIsDefender)
            {
                recipients = recipients.Concat(defenders);
            }

            // The anchor is consulted only when the source is null, empty or on neither side, so a
            // known source always decides the side.
            if (!sourceIsAttacker && !sourceIsDefender && !string.IsNullOrEmpty(anchorPartyId))
            {
                var anchorId = anchorPartyId ?? string.Empty;
                var anchorIsAttacker = attackers.Contains(anchorId);
                var anchorIsDefender = defenders.Contains(anchorId);
                // useAnchorSide picks the anchor's own side when true and the other side when
                // false: source p9, attackers {p1,p2}, defenders {p3}, anchor p3 gives [p3] when
                // true and [p1,p2] when false.
                if (useAnchorSide)
                {
                    if (anchorIsAttacker)
                    {
                        recipients = recipients.Concat(attackers);
                    }
                    else if (anchorIsDefender)
                    {
                        recipients = recipients.Concat(defenders);
                    }
                }
                else
                {
                    if (anchorIsAttacker)
                    {
                        recipients = recipients.Concat(defenders);
                    }
                    else if (anchorIsDefender)
                    {
                        recipients = recipients.Concat(attackers);
                    }
                }
            }

            // The anchor itself is not removed, so it stays in the result whenever its own side is
            // chosen and it is not a ghost.
            return recipients
                .Where(id => !string.IsNullOrEmpty(id))
                .Where(id => !string.Equals(id, sourcePartyId, StringComparison.Ordinal))
                .Where(id => !ghosts.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Unlike GetSameSideFriendlyCarryOverPartyIds, a known source sends to the opposing side:
        /// source p1, attackers {p1,p2}, defenders {p3} gives [p3]. The anchor fallback always uses
        /// the anchor's own side.
        /// </summary>
        public static string[] GetOpposingSideCarryOverPartyIds(
            string sourcePartyId,
            IEnumerable<string> attackerIds,
            IEnumerable<string> defenderIds,
            string anchorPartyId,
            IEnumerable<string> ghostPartyIds = null)
        {
            var attackers = new HashSet<string>(attackerIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var defenders = new HashSet<string>(defenderIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var ghosts = new HashSet<string>(ghostPartyIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            var recipients = Enumerable.Empty<string>();
            // Same membership test as the same-side method, including the attacker preference for
            // a source listed on both sides.
            var sourceIsAttacker = !string.IsNullOrEmpty(sourcePartyId) && attackers.Contains(sourcePartyId);
            var sourceIsDefender = !string.IsNullOrEmpty(sourcePartyId) && defenders.Contains(sourcePartyId);
            if (sourceIsAttacker)
            {
                recipients = recipients.Concat(defenders);
            }
            else if (sourceIsDefender)
            {
                recipients = recipients.Concat(attackers);
            }

            if (!sourceIsAttacker && !sourceIsDefender && !string.IsNullOrEmpty(anchorPartyId))
            {
                var anchorId = anchorPartyId ?? string.Empty;
                var anchorIsAttacker = attackers.Contains(anchorId);
                var anchorIsDefender = defenders.Contains(anchorId);
                // There is no useAnchorSide switch here: the fallback always takes the anchor's
                // side, so source p9, attackers {p1,p2}, anchor p1 gives [p1,p2].
                if (anchorIsAttacker)
                {
                    recipients = recipients.Concat(attackers);
                }
                else if (anchorIsDefender)
                {
                    recipients = recipients.Concat(defenders);
                }
            }

            // The source filter can only remove something here when the source is listed on both
            // sides and so appears in the opposing set.
            return recipients
                .Where(id => !string.IsNullOrEmpty(id))
                .Where(id => !string.Equals(id, sourcePartyId, StringComparison.Ordinal))
                .Where(id => !ghosts.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }
}
