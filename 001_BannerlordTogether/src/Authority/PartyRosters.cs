/*
 * Captures, rewrites and restores the troop roster and leader of a MobileParty. CaptureRoster and
 * ApplyRoster work as a pair: the snapshot records each character with its count and wounded count
 * plus the leader hero, and ApplyRoster empties the roster before adding those counts back.
 * RestoreSnapshotLeader expects the roster to be restored first, since it refuses a leader the
 * roster does not contain. RestoreRosterCounts instead moves the roster toward target counts given
 * as parallel arrays. RestoreLeader reinstates a leader from a hero id, and both leader paths
 * share ValidateLeaderHero's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;

namespace Authority
{
    internal static class PartyRosters
    {
        /// <summary>
        /// Entries with no character or a zero count are left out, and each kept entry carries its
        /// wounded count. ToList makes the snapshot a separate list from the live roster.
        /// </summary>
        internal static RosterSnapshot CaptureRoster(MobileParty party)
        {
            List<TroopSnapshot> troopSnapshots = party.MemberRoster.GetTroopRoster()
                .Where((TroopRosterElement element) => element.Character != null && element.Number > 0)
                .Select((TroopRosterElement element) => new TroopSnapshot(element.Character, element.Number, element.WoundedNumber))
                .ToList();
            return new RosterSnapshot(troopSnapshots, party.LeaderHero);
        }

        /// <summary>
        /// Replaces the whole roster. Each existing entry, heroes included, is removed by adding
        /// negated count and wounded values, and then each snapshot entry is added. ToList copies
        /// the elements first so the roster is not enumerated while it changes. The leader is left
        /// to RestoreSnapshotLeader afterwards.
        /// </summary>
        internal static void ApplyRoster(MobileParty party, RosterSnapshot snapshot)
        {
            foreach (TroopRosterElement existing in party.MemberRoster.GetTroopRoster().ToList())
            {
                if (existing.Character != null && existing.Number > 0)
                {
                    party.MemberRoster.AddToCounts(existing.Character, -existing.Number, false, -existing.WoundedNumber, 0, true, -1);
                }
            }

            foreach (TroopSnapshot troop in snapshot.GetTroops())
            {
                party.MemberRoster.AddToCounts(troop.GetCharacter(), troop.GetCount(), false, troop.GetWoundedCount(), 0, true, -1);
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure names the reason, so a null party
        /// reports party-null before anything about the hero. On success the reason is ok.
        /// </summary>
        internal static bool ValidateLeaderHero(MobileParty party, Hero hero, out string reason)
        {
            if (party == null)
            {
                reason = "party-null";
                return false;
            }

            if (hero?.CharacterObject == null)
            {
                reason = "hero-missing";
                return false;
            }

            if (party.MapEvent != null)
            {
                reason = "party-in-map-event";
                return false;
            }

            if (!party.IsActive)
            {
                reason = "party-inactive";
                return false;
            }

            if (hero.IsDead)
            {
                reason = "hero-dead";
                return false;
            }

            if (hero.IsPrisoner)
            {
                reason = "hero-prisoner";
                return false;
            }

            reason = "ok";
            return true;
        }

        internal static bool RestoreSnapshotLeader(MobileParty party, RosterSnapshot snapshot, string logPrefix, out string reason)
        {
            // Returns true both when the leader was changed (restored) and when it already led the
            // party (already-leader). Every other reason comes with false.
            Hero leaderHero = snapshot.LeaderHero;
            if (leaderHero == null)
            {
                reason = "snapshot-leader-null";
                return false;
            }

            if (!ValidateLeaderHero(party, leaderHero, out reason))
            {
                return false;
            }

            // Only the steps after validation are guarded. An exception becomes a false result
            // whose reason is the exception type and base message, and it is logged rather than
            // rethrown.
            try
            {
                CharacterObject heroCharacter = leaderHero.CharacterObject;
                if (heroCharacter == null)
                {
                    reason = "leader-character-null";
                    return false;
                }

                // The hero must already be in the roster, which is why ApplyRoster runs first.
                // Unlike RestoreLeader, this method never adds the hero.
                if (party.MemberRoster.GetTroopCount(heroCharacter) <= 0)
                {
                    reason = "leader-not-in-restored-roster";
                    return false;
                }

                if (party.LeaderHero == leaderHero)
                {
                    reason = "already-leader";
                    return true;
                }

                // The previous leader is read before ChangePartyLeader so the log can name the
                // leader it replaced.
                string previousLeader = party.LeaderHero?.StringId ?? "null";
                party.ChangePartyLeader(leaderHero);
                reason = "restored";
                global::Diagnostics.DiagnosticLog2.Write(
                    global::Diagnostics.SlotKind.Value1,
                    logPrefix + " restored snapshot leader hero=" + (leaderHero.StringId ?? "unknown") +
                    " party=" + (party.StringId ?? "none") +
                    " previousLeader=" + previousLeader + " " +
                    $"members={party.MemberRoster.TotalManCount}");
                return true;
            }
            catch (System.Exception ex)
            {
                reason = $"{ex.GetType().Name}:{ex.GetBaseException().Message}";
                global::Diagnostics.DiagnosticLog2.Write(global::Diagnostics.SlotKind.Value2, logPrefix + " snapshot leader restore failed hero=" + (leaderHero.StringId ?? "unknown") +
                    " party=" + (party.StringId ?? "none") + " reason=" + reason);
                return false;
            }
        }

        /// <summary>
        /// Drives the roster to target counts keyed by troop id, adjusting existing entries by
        /// their delta and then adding troops that were absent. Any troop in the roster without a
        /// target is reduced to zero, and that includes heroes unless replaceLordComposition is
        /// set. Heroes are never added from the targets.
        /// </summary>
        internal static void RestoreRosterCounts(MobileParty party, string[] troopTypeIds, int[] allCounts, int[] woundedCounts, string requiredGarrisonerTypeId = null, bool replaceLordComposition = false)
        {
            Dictionary<string, (int Count, int Wounded)> targetCounts = new Dictionary<string, (int Count, int Wounded)>(System.StringComparer.Ordinal);
            // The three arrays are read in parallel up to the shortest length, with a null array
            // counting as length zero. Example: 3 ids, 2 counts and 3 wounded values use only the
            // first 2 positions.
            int targetCount = System.Math.Min(troopTypeIds != null ? troopTypeIds.Length : 0, System.Math.Min(allCounts != null ? allCounts.Length : 0, woundedCounts != null ? woundedCounts.Length : 0));
            for (int index = 0; index < targetCount; index++)
            {
                string troopId = troopTypeIds[index] ?? "";
                if (string.IsNullOrEmpty(troopId))
                {
                    continue;
                }

                // An id that repeats keeps the values from its last position.
                targetCounts[troopId] = (allCounts[index], woundedCounts[index]);
            }

            CharacterObject requiredGarrisoner = null;
            // The required garrisoner is looked up as a hero first, then as a character id. If it
            // has no target of its own, its target becomes its current count with no wounded,
            // raised to 1 if it was 0.
            if (!string.IsNullOrEmpty(requiredGarrisonerTypeId))
            {
                string resolvedStringId;
                requiredGarrisoner = global::BannerlordTogether.Diagnostics.HeroResolver.ResolveHero(requiredGarrisonerTypeId, out resolvedStringId)?.CharacterObject ?? CharacterObject.Find(requiredGarrisonerTypeId);
                if (requiredGarrisoner != null && !targetCounts.ContainsKey(requiredGarrisoner.StringId))
                {
                    int existingCount = party.MemberRoster.GetTroopCount(requiredGarrisoner);
                    targetCounts[requiredGarrisoner.StringId] = (System.Math.Max(1, existingCount), 0);
                }
            }

            List<TroopRosterElement> existingElements = party.MemberRoster.GetTroopRoster().ToList();
            for (int rosterIndex = 0; rosterIndex < existingElements.Count; rosterIndex++)
            {
                TroopRosterElement existing = existingElements[rosterIndex];
                if (existing.Character == null)
                {
                    continue;
                }

                string troopId = existing.Character.StringId;
                (int Count, int Wounded) desired;
                // A troop with no target gets the default (0, 0), so it is removed.
                targetCounts.TryGetValue(troopId, out desired);
                // With replaceLordComposition, hero entries keep their current numbers whatever
                // the targets say.
                if (replaceLordComposition && existing.Character.IsHero)
                {
                    desired = (existing.Number, existing.WoundedNumber);
                }
                // A required garrisoner targeted at zero or below is kept at its current count, at
                // least 1, with wounded capped at that count. Example: 4 present with 2 wounded
                // gives (4, 2).
                if (requiredGarrisoner != null && existing.Character == requiredGarrisoner && desired.Count <= 0)
                {
                    desired = (System.Math.Max(1, existing.Number), System.Math.Min(existing.WoundedNumber, System.Math.Max(1, existing.Number)));
                }

                // Both deltas go in one AddToCounts call. Example: 5 present with 2 wounded and a
                // target of (3, 1) gives deltas of -2 and -1, while an unchanged entry is skipped.
                int countDelta = desired.Count - existing.Number;
                int woundedDelta = desired.Wounded - existing.WoundedNumber;
                if (countDelta != 0 || woundedDelta != 0)
                {
                    party.MemberRoster.AddToCounts(existing.Character, countDelta, false, woundedDelta, 0, true, -1);
                }

                // Removing each handled id leaves only the troops absent from the roster for the
                // loop below.
                targetCounts.Remove(troopId);
            }

            foreach (KeyValuePair<string, (int Count, int Wounded)> missing in targetCounts)
            {
                // Ids that CharacterObject.Find cannot resolve, and hero characters, are skipped
                // rather than added.
                CharacterObject character = CharacterObject.Find(missing.Key);
                if (character != null && !character.IsHero)
                {
                    party.MemberRoster.AddToCounts(character, missing.Value.Count, false, missing.Value.Wounded, 0, true, -1);
                }
            }
        }

        /// <summary>
        /// Resolves the hero, validates it, adds it to the roster with one unit if it is missing,
        /// and then makes it leader. Skips and failures are logged rather than reported back, and
        /// an empty id returns silently.
        /// </summary>
        internal static void RestoreLeader(MobileParty party, string leaderHeroId, string logPrefix)
        {
            if (string.IsNullOrEmpty(leaderHeroId))
            {
                return;
            }

            string resolveReason;
            Hero leaderHero = global::BannerlordTogether.Diagnostics.HeroResolver.ResolveHero(leaderHeroId, out resolveReason);
            if (leaderHero?.CharacterObject == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(logPrefix + " leader restore skipped hero=" + leaderHeroId + " party=" + party.StringId + " heroResolve=" + resolveReason);
                return;
            }

            string reason;
            if (!ValidateLeaderHero(party, leaderHero, out reason))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(logPrefix + " leader restore skipped hero=" + leaderHeroId + " party=" + party.StringId + " " +
                    $"reason={reason} mapEvent={party.MapEvent != null} active={party.IsActive} " +
                    $"dead={leaderHero.IsDead} prisoner={leaderHero.IsPrisoner}");
                return;
            }

            try
            {
                if (party.MemberRoster.GetTroopCount(leaderHero.CharacterObject) <= 0)
                {
                    party.MemberRoster.AddToCounts(leaderHero.CharacterObject, 1, false, 0, 0, true, -1);
                }

                // If the hero already leads the party, the method ends here without a log line.
                if (party.LeaderHero == leaderHero)
                {
                    return;
                }

                string oldLeaderId = party.LeaderHero?.StringId ?? "null";
                party.ChangePartyLeader(leaderHero);
                global::Diagnostics.DiagnosticLog2.WriteLine(logPrefix + " restored leader hero=" + leaderHero.StringId + " party=" + party.StringId + " previousLeader=" + oldLeaderId);
            }
            catch (System.Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(logPrefix + " leader restore failed hero=" + leaderHeroId + " party=" + party.StringId + " ex=" + ex.Message);
            }
        }

        /// <summary>
        /// Immutable copy of one roster entry's character, count and wounded count.
        /// </summary>
        internal readonly struct TroopSnapshot
        {
            private readonly CharacterObject character;
            private readonly int count;
            private readonly int woundedCount;

            internal TroopSnapshot(CharacterObject character, int number, int woundedNumber)
            {
                this.character = character;
                count = number;
                woundedCount = woundedNumber;
            }

            [System.Runtime.CompilerServices.SpecialName]
            internal CharacterObject GetCharacter() => character;
            [System.Runtime.CompilerServices.SpecialName]
            internal int GetCount() => count;
            [System.Runtime.CompilerServices.SpecialName]
            internal int GetWoundedCount() => woundedCount;
        }

        /// <summary>
        /// Keeps the list it is given, not a copy, together with the leader hero at capture time.
        /// </summary>
        internal sealed class RosterSnapshot
        {
            private readonly List<TroopSnapshot> troops;
            private readonly Hero leaderHero;

            internal RosterSnapshot(List<TroopSnapshot> troops, Hero leaderHero)
            {
                this.troops = troops;
                this.leaderHero = leaderHero;
            }

            [System.Runtime.CompilerServices.SpecialName]
            internal List<TroopSnapshot> GetTroops() => troops;
            internal Hero LeaderHero => leaderHero;
        }
    }
}
