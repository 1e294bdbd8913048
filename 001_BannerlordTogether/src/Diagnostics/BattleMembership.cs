/*
 * Keeps in-memory, two-way bookkeeping between merged map event ids and the party ids recorded in
 * them. AddParty, MoveBattle, RemoveBattle and RemovePartyEverywhere each update the
 * battle-to-parties map and the party-to-battles map together, so the two stay mirrored. After a
 * party's battle set changes, RefreshActiveLineageRoot sets its active battle to the highest id in
 * that set, and TryGetBattle reports that value. A separate exclusion set is kept by Exclude and
 * Include and is dropped for a party once it has no battles left. Reset clears all five
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;

namespace Diagnostics
{
    internal static class BattleMembership
    {
        /// <summary>
        /// Battle id to the party ids recorded in it. EnsureBattle creates empty entries;
        /// RemoveBattle and MoveBattle drop them, and RemovePartyEverywhere drops any it leaves
        /// empty.
        /// </summary>
        private static readonly Dictionary<uint, HashSet<string>> _lineagesByMergedMapEvent = new Dictionary<uint, HashSet<string>>();
        /// <summary>
        /// Party ids that IsTrackedParty reports as tracked; removed when a party leaves its last
        /// battle or is removed everywhere.
        /// </summary>
        private static readonly HashSet<string> _mergedLocalPartyIds = new HashSet<string>();
        private static readonly HashSet<string> _hostLocalPlayerUnionPartyIds = new HashSet<string>();
        /// <summary>
        /// Party id to its active battle, which is always the largest id in that party's set in
        /// _mergedMapEventsByLineage.
        /// </summary>
        private static readonly Dictionary<string, uint> _activeMergedMapEventByLineage = new Dictionary<string, uint>();
        /// <summary>
        /// Reverse index of _lineagesByMergedMapEvent: party id to every battle id it is recorded
        /// in.
        /// </summary>
        private static readonly Dictionary<string, HashSet<uint>> _mergedMapEventsByLineage = new Dictionary<string, HashSet<uint>>();

        /// <summary>
        /// Leaves an existing set untouched, so parties already recorded in this battle are kept.
        /// </summary>
        internal static void EnsureBattle(uint mergedMapEventStringId)
        {
            if (!_lineagesByMergedMapEvent.ContainsKey(mergedMapEventStringId))
                _lineagesByMergedMapEvent[mergedMapEventStringId] = new HashSet<string>();
        }

        internal static void AddParty(uint mergedMapEventStringId, MobileParty party)
        {
            // Dereferences the party to read StringId, so a null party throws here rather than
            // being ignored.
            AddParty(mergedMapEventStringId, party.StringId);
        }

        internal static void AddParty(uint mergedMapEventStringId, string partyId)
        {
            // Null or empty ids are ignored, and no battle entry is created for them.
            if (string.IsNullOrEmpty(partyId))
                return;

            EnsureBattle(mergedMapEventStringId);
            // The tracked set is only updated when the id is new to this battle; a repeat add of
            // the same pair skips it.
            if (_lineagesByMergedMapEvent[mergedMapEventStringId].Add(partyId))
                _mergedLocalPartyIds.Add(partyId);

            if (!_mergedMapEventsByLineage.TryGetValue(partyId, out var roots))
            {
                roots = new HashSet<uint>();
                _mergedMapEventsByLineage[partyId] = roots;
            }

            roots.Add(mergedMapEventStringId);
            // Example: a party in battles 5 and 9 has active battle 9; adding it to 3 leaves 9
            // active.
            RefreshActiveLineageRoot(partyId);
        }

        /// <summary>
        /// Detaches every party from this battle. A party left with no battles loses its tracked,
        /// excluded and active entries. Otherwise it is marked tracked again and its active battle
        /// is recomputed, so removing 9 from {5, 9} makes 5 active.
        /// </summary>
        internal static void RemoveBattle(uint mergedMapEventStringId)
        {
            if (!_lineagesByMergedMapEvent.TryGetValue(mergedMapEventStringId, out var lineages))
                return;

            foreach (var partyId in lineages)
            {
                if (_mergedMapEventsByLineage.TryGetValue(partyId, out var roots))
                {
                    roots.Remove(mergedMapEventStringId);
                    if (roots.Count == 0)
                    {
                        _mergedMapEventsByLineage.Remove(partyId);
                        _mergedLocalPartyIds.Remove(partyId);
                        _hostLocalPlayerUnionPartyIds.Remove(partyId);
                        _activeMergedMapEventByLineage.Remove(partyId);
                    }
                    else
                    {
                        _mergedLocalPartyIds.Add(partyId);
                        RefreshActiveLineageRoot(partyId);
                    }
                }
                else
                {
                    // Covers a party listed in the battle but missing from the reverse index: it
                    // is cleared the same way as a party with no battles left.
                    _mergedLocalPartyIds.Remove(partyId);
                    _hostLocalPlayerUnionPartyIds.Remove(partyId);
                    _activeMergedMapEventByLineage.Remove(partyId);
                }
            }

            _lineagesByMergedMapEvent.Remove(mergedMapEventStringId);
        }

        /// <summary>
        /// Removes the id from all five collections, whatever battle it was in.
        /// </summary>
        internal static void RemovePartyEverywhere(string partyId)
        {
            _hostLocalPlayerUnionPartyIds.Remove(partyId);
            _mergedLocalPartyIds.Remove(partyId);
            _activeMergedMapEventByLineage.Remove(partyId);
            _mergedMapEventsByLineage.Remove(partyId);

            // Iterates over a snapshot of the keys because entries are removed from the dictionary
            // inside the loop.
            foreach (var mapEventId in _lineagesByMergedMapEvent.Keys.ToList())
            {
                if (_lineagesByMergedMapEvent.TryGetValue(mapEventId, out var lineages))
                {
                    lineages.Remove(partyId);
                    if (lineages.Count == 0)
                        _lineagesByMergedMapEvent.Remove(mapEventId);
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the ids are equal or the old battle is unknown.
        /// If the new battle already exists, the two party sets are combined. Example: a party in
        /// {4, 7} moved from 4 to 10 ends in {7, 10}, with 10 active.
        /// </summary>
        internal static bool MoveBattle(uint oldMergedMapEventStringId, uint newMergedMapEventStringId)
        {
            if (oldMergedMapEventStringId == newMergedMapEventStringId)
                return false;

            if (!_lineagesByMergedMapEvent.TryGetValue(oldMergedMapEventStringId, out var lineages))
                return false;

            EnsureBattle(newMergedMapEventStringId);
            foreach (var partyId in lineages.ToList())
            {
                _lineagesByMergedMapEvent[newMergedMapEventStringId].Add(partyId);
                _mergedLocalPartyIds.Add(partyId);
                if (!_mergedMapEventsByLineage.TryGetValue(partyId, out var roots))
                {
                    roots = new HashSet<uint>();
                    _mergedMapEventsByLineage[partyId] = roots;
                }

                roots.Remove(oldMergedMapEventStringId);
                roots.Add(newMergedMapEventStringId);
                RefreshActiveLineageRoot(partyId);
            }

            _lineagesByMergedMapEvent.Remove(oldMergedMapEventStringId);
            return true;
        }

        /// <summary>
        /// Yields the highest battle id the party is currently in, as kept by
        /// RefreshActiveLineageRoot.
        /// </summary>
        internal static bool TryGetBattle(string partyId, out uint mergedMapEventStringId)
        {
            return _activeMergedMapEventByLineage.TryGetValue(partyId, out mergedMapEventStringId);
        }

        internal static void Exclude(string partyId)
        {
            // Does not require the party to be tracked or in any battle.
            _hostLocalPlayerUnionPartyIds.Add(partyId);
        }

        internal static void Include(string partyId)
        {
            _hostLocalPlayerUnionPartyIds.Remove(partyId);
        }

        internal static bool IsExcluded(string partyId)
        {
            return _hostLocalPlayerUnionPartyIds.Contains(partyId);
        }

        internal static bool IsTrackedParty(string partyId)
        {
            return _mergedLocalPartyIds.Contains(partyId);
        }

        internal static IEnumerable<string> GetPartiesOf(uint mergedMapEventStringId)
        {
            if (_lineagesByMergedMapEvent.TryGetValue(mergedMapEventStringId, out var lineages))
                return lineages.ToList();
            return Enumerable.Empty<string>();
        }

        internal static IEnumerable<uint> AllBattles()
        {
            // Ascending snapshot of the battle ids.
            return _lineagesByMergedMapEvent.Keys.OrderBy(id => id).ToList();
        }

        internal static IEnumerable<uint> GetBattlesOf(string partyId)
        {
            if (_mergedMapEventsByLineage.TryGetValue(partyId, out var roots))
                return roots.OrderBy(id => id).ToList();
            return Enumerable.Empty<uint>();
        }

        internal static void Reset()
        {
            _lineagesByMergedMapEvent.Clear();
            _hostLocalPlayerUnionPartyIds.Clear();
            _mergedLocalPartyIds.Clear();
            _activeMergedMapEventByLineage.Clear();
            _mergedMapEventsByLineage.Clear();
        }

        /// <summary>
        /// Max picks the numerically largest id. A party with no battles has its active entry
        /// removed, so TryGetBattle then returns false.
        /// </summary>
        private static void RefreshActiveLineageRoot(string partyId)
        {
            if (_mergedMapEventsByLineage.TryGetValue(partyId, out var roots) && roots.Count > 0)
            {
                _activeMergedMapEventByLineage[partyId] = roots.Max();
                return;
            }

            _activeMergedMapEventByLineage.Remove(partyId);
        }
    }
}
