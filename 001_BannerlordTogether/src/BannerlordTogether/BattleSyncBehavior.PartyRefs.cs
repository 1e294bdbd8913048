/*
 * Builds and compares the party data that battle syncing shares between host and clients. Party id
 * lists for enemy carry-over and takeover are looked up from per-battle attacker and defender
 * sets, then normalized so the primary party comes first and the rest follow in ordinal order.
 * BuildPartyRef turns a live MobileParty into a BattlePartyRef carrying its roster summary.
 * BuildEncounterHoldRefs gathers such refs for every party around the player's encounter, sorted
 * by id so AreEncounterHoldRefsEqual can compare two snapshots by position. Client-side timed
 * grace and hold dictionaries are checked on read and drop entries that have expired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior
    {
        /// <summary>
        /// Returns the whole side that holds the main enemy party, with the main party first and
        /// the rest in ordinal order. For example, main "p2" and attackers {"p3","p2","p1"} give
        /// ["p2","p1","p3"].
        /// </summary>
        private string[] GetTakeoverEnemyPartyIds(uint battleId, string mainEnemyPartyId)
        {
            if (!string.IsNullOrEmpty(mainEnemyPartyId))
            {
                // The attacker set is checked first, so if both sets held the id the attacker side
                // would be returned.
                if (_battleAttackerPartyIds.TryGetValue(battleId, out HashSet<string> attackerPartyIds) && attackerPartyIds.Contains(mainEnemyPartyId))
                {
                    return attackerPartyIds
                        .Where(id => !string.IsNullOrEmpty(id))
                        .OrderBy(id => string.Equals(id, mainEnemyPartyId, StringComparison.Ordinal) ? 0 : 1)
                        .ThenBy(id => id, StringComparer.Ordinal)
                        .ToArray();
                }

                if (_battleDefenderPartyIds.TryGetValue(battleId, out HashSet<string> defenderPartyIds) && defenderPartyIds.Contains(mainEnemyPartyId))
                {
                    return defenderPartyIds
                        .Where(id => !string.IsNullOrEmpty(id))
                        .OrderBy(id => string.Equals(id, mainEnemyPartyId, StringComparison.Ordinal) ? 0 : 1)
                        .ThenBy(id => id, StringComparer.Ordinal)
                        .ToArray();
                }
            }

            // Reached when there is no main enemy id or neither side set contains it, so the ids
            // come from the battle membership tracker instead. A null or empty main id matches
            // nothing, so the order is purely ordinal.
            return global::Diagnostics.BattleMembership.GetPartiesOf(battleId)
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => string.Equals(id, mainEnemyPartyId, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Tries three sources in order and returns the first that yields ids: the opposing-side
        /// selector, the list the host stored for this battle, then the side lookup in
        /// GetTakeoverEnemyPartyIds. Each result is normalized with the pending enemy party as
        /// primary.
        /// </summary>
        private string[] GetRemoteBattleEnemyCarryOverPartyIds(uint battleId)
        {
            // A missing entry leaves its variable null or empty; these are passed on as they are.
            _pendingTakeoverEnemyPartyIds.TryGetValue(battleId, out string pendingEnemyPartyId);
            _battlePlayerPartyIds.TryGetValue(battleId, out string playerPartyId);
            _battleAttackerPartyIds.TryGetValue(battleId, out HashSet<string> attackerPartyIds);
            _battleDefenderPartyIds.TryGetValue(battleId, out HashSet<string> defenderPartyIds);

            string[] selected = global::Diagnostics.CarryOverSelector.GetOpposingSideCarryOverPartyIds(
                playerPartyId,
                attackerPartyIds,
                defenderPartyIds,
                pendingEnemyPartyId,
                CoopSession.GhostPartyIds);
            if (selected.Length != 0)
            {
                return NormalizeTakeoverPartyIds(selected, pendingEnemyPartyId);
            }

            // An entry stored as null or as an empty array is skipped the same way as a missing
            // one.
            if (_pendingTakeoverEnemyCarryOverPartyIds.TryGetValue(battleId, out string[] storedPartyIds)
                && storedPartyIds != null
                && storedPartyIds.Length != 0)
            {
                return NormalizeTakeoverPartyIds(storedPartyIds, pendingEnemyPartyId);
            }

            return NormalizeTakeoverPartyIds(GetTakeoverEnemyPartyIds(battleId, pendingEnemyPartyId), pendingEnemyPartyId);
        }

        /// <summary>
        /// Only the host records carry-over lists, and battle id 0 is ignored. The source text is
        /// used only in the log line.
        /// </summary>
        private void StorePendingTakeoverEnemyCarryOverPartyIds(uint battleId, IEnumerable<string> partyIds, string primaryEnemyPartyId, string source)
        {
            if (!CoopSession.IsHost || battleId == 0u)
            {
                return;
            }

            string[] normalized = NormalizeTakeoverPartyIds(partyIds, primaryEnemyPartyId);
            // When nothing is left after normalizing, any earlier list for the battle is removed
            // so that it cannot be read back later.
            if (normalized.Length == 0)
            {
                _pendingTakeoverEnemyCarryOverPartyIds.Remove(battleId);
                return;
            }

            _pendingTakeoverEnemyCarryOverPartyIds[battleId] = normalized;
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST MERGE] Pending enemy carryover stored battleId={0} ", battleId)
                + "source=" + source
                + " primary=" + ValueOrNone(primaryEnemyPartyId)
                + " parties=" + string.Join(",", normalized));
        }

        /// <summary>
        /// A null sequence gives an empty array. Empty ids and ordinal duplicates are dropped, the
        /// primary id is moved to the front, and the rest are sorted ordinally. For example,
        /// ["b","a","b",null,"c"] with primary "c" gives ["c","a","b"].
        /// </summary>
        private static string[] NormalizeTakeoverPartyIds(IEnumerable<string> partyIds, string primaryPartyId)
        {
            // A null primary becomes the empty string, which can never match because empty ids are
            // filtered out.
            string primary = primaryPartyId ?? string.Empty;
            return (partyIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => string.Equals(id, primary, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Scans every mobile party in the current campaign for an exact ordinal id match. It
        /// returns null for an empty id, when no campaign is running, or when no party matches.
        /// </summary>
        private static MobileParty FindMobilePartyById(string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
            {
                return null;
            }

            Campaign campaign = Campaign.Current;
            if (campaign == null)
            {
                return null;
            }

            return campaign.MobileParties.FirstOrDefault(party => party != null && string.Equals(party.StringId, partyId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Adds up the healthy members of each listed party. An id that does not resolve, or a
        /// party with no roster, adds 0, and a repeated id is counted once for each time it
        /// appears. Each id does its own scan of all campaign parties.
        /// </summary>
        private static int GetHealthyCountForPartyIds(IEnumerable<string> partyIds)
        {
            int total = 0;
            foreach (string partyId in partyIds ?? Enumerable.Empty<string>())
            {
                MobileParty party = FindMobilePartyById(partyId);
                total += party?.MemberRoster?.TotalHealthyCount ?? 0;
            }

            return total;
        }

        /// <summary>
        /// Produces an 8-digit lowercase hex FNV-1a digest of both sides of a battle. Ids are
        /// sorted ordinally on each side, so the order of the input does not change the result. The
        /// "A" and "D" markers keep an attacker id from hashing the same as the same id on the
        /// defender side.
        /// </summary>
        private static string BuildBattleJoinSnapshotHash(IEnumerable<string> attackerPartyIds, IEnumerable<string> defenderPartyIds, int attackerHealthyCount, int defenderHealthyCount)
        {
            uint hash = 2166136261u;
            AppendHashText(ref hash, "A");
            foreach (string partyId in (attackerPartyIds ?? Enumerable.Empty<string>()).OrderBy(id => id, StringComparer.Ordinal))
            {
                // Null ids are hashed as empty text, which still adds the 255 terminator.
                AppendHashText(ref hash, partyId ?? string.Empty);
            }

            AppendHashInt(ref hash, attackerHealthyCount);
            AppendHashText(ref hash, "D");
            foreach (string partyId in (defenderPartyIds ?? Enumerable.Empty<string>()).OrderBy(id => id, StringComparer.Ordinal))
            {
                AppendHashText(ref hash, partyId ?? string.Empty);
            }

            AppendHashInt(ref hash, defenderHealthyCount);
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hashes each UTF-16 character as a whole 16-bit value. It then mixes in 255 as a
        /// terminator, so "ab" followed by "c" hashes differently from "a" followed by "bc".
        /// </summary>
        private static void AppendHashText(ref uint hash, string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619u;
            }

            hash ^= 255u;
            hash *= 16777619u;
        }

        /// <summary>
        /// The whole 32-bit value is mixed in one step rather than byte by byte. Negative counts
        /// are reinterpreted bit for bit.
        /// </summary>
        private static void AppendHashInt(ref uint hash, int value)
        {
            hash ^= (uint)value;
            hash *= 16777619u;
        }

        /// <summary>
        /// Returns a result only when exactly one ghost party exists and its id starts with the
        /// "bt_ghost_" prefix, and the result is that id with the prefix removed, so "bt_ghost_abc"
        /// gives "abc". In every other case it returns the empty string.
        /// </summary>
        private static string GetSingleGhostPlayerPartyId()
        {
            if (CoopSession.GhostPartyIds.Count != 1)
            {
                return string.Empty;
            }

            string ghostPartyId = CoopSession.GhostPartyIds.FirstOrDefault() ?? string.Empty;
            if (!ghostPartyId.StartsWith("bt_ghost_", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return ghostPartyId.Substring("bt_ghost_".Length);
        }

        internal static BattlePartyRef BuildPartyRef(MobileParty party)
        {
            // 255 marks the battle side as unknown, the same marker that AddPartyRefIfEligible
            // treats as still open to be filled.
            return BuildPartyRef(party, (byte)255);
        }

        private static BattlePartyRef BuildPartyRef(MobileParty party, byte battleSide)
        {
            // The party must not be null, because its component is read straight away. Each cast
            // gives null when the component is of a different kind, so the matching id fields
            // below fall back to "".
            CaravanPartyComponent caravan = party.PartyComponent as CaravanPartyComponent;
            VillagerPartyComponent villager = party.PartyComponent as VillagerPartyComponent;
            MilitiaPartyComponent militia = party.PartyComponent as MilitiaPartyComponent;
            // Without a world identity, the sync id and the kind are both sent as 0.
            bool hasWorldIdentity = WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out ulong worldPartySyncId, out WorldPartyKind worldPartyKind);

            GetPartyRosterSummary(
                party,
                out int memberCount,
                out int woundedCount,
                out int healthyCount,
                out int healthyRegularCount,
                out int healthyHeroCount,
                out string troopRosterHash,
                out string[] troopTypeIds,
                out int[] troopCounts,
                out int[] troopWounded,
                out string[] troopHeroNames,
                out string[] troopHeroFirstNames);

            // Position, counts and troop arrays are a snapshot taken at the moment of the call and
            // are not updated afterwards.
            BattlePartyRef partyRef = default(BattlePartyRef);
            partyRef.WorldPartySyncId = hasWorldIdentity ? worldPartySyncId : 0UL;
            partyRef.WorldPartyKind = hasWorldIdentity ? (byte)worldPartyKind : (byte)0;
            partyRef.PartyId = party.StringId;
            partyRef.LeaderHeroId = global::Authority.PartyIdResolver.ResolveLeaderHeroId(party);
            partyRef.CaravanOwnerHeroId = caravan?.Owner?.StringId ?? "";
            partyRef.CaravanHomeSettlementId = caravan?.Settlement?.StringId ?? "";
            partyRef.VillageStringId = villager?.Village?.Settlement.StringId ?? "";
            partyRef.MilitiaHomeSettlementId = militia?.Settlement.StringId ?? "";
            partyRef.IsPlayerParty = party == MobileParty.MainParty;
            partyRef.X = party.Position.X;
            partyRef.Y = party.Position.Y;
            partyRef.BattleSide = battleSide;
            partyRef.MemberCount = memberCount;
            partyRef.WoundedCount = woundedCount;
            partyRef.HealthyCount = healthyCount;
            partyRef.HealthyRegularCount = healthyRegularCount;
            partyRef.HealthyHeroCount = healthyHeroCount;
            partyRef.TroopRosterHash = troopRosterHash;
            partyRef.TroopTypeIds = troopTypeIds;
            partyRef.TroopCounts = troopCounts;
            partyRef.TroopWounded = troopWounded;
            partyRef.TroopHeroNames = troopHeroNames;
            partyRef.TroopHeroFirstNames = troopHeroFirstNames;
            return partyRef;
        }

        /// <summary>
        /// Fills five parallel troop arrays, one entry per distinct troop id, sorted ordinally.
        /// Index i in each array refers to the same troop. It also produces a hash of ids, counts
        /// and wounded, and splits healthy men into heroes and regulars.
        /// </summary>
        private static void GetPartyRosterSummary(
            MobileParty party,
            out int memberCount,
            out int woundedCount,
            out int healthyCount,
            out int healthyRegularCount,
            out int healthyHeroCount,
            out string troopRosterHash,
            out string[] troopTypeIds,
            out int[] troopCounts,
            out int[] troopWounded,
            out string[] troopHeroNames,
            out string[] troopHeroFirstNames)
        {
            // These defaults are what the caller gets when the party or its roster is null: zero
            // counts, empty arrays and an empty hash.
            memberCount = 0;
            woundedCount = 0;
            healthyCount = 0;
            healthyRegularCount = 0;
            healthyHeroCount = 0;
            troopRosterHash = "";
            troopTypeIds = Array.Empty<string>();
            troopCounts = Array.Empty<int>();
            troopWounded = Array.Empty<int>();
            troopHeroNames = Array.Empty<string>();
            troopHeroFirstNames = Array.Empty<string>();

            TroopRoster roster = party?.MemberRoster;
            if (roster == null)
            {
                return;
            }

            memberCount = roster.TotalManCount;
            woundedCount = roster.TotalWounded;
            healthyCount = roster.TotalHealthyCount;

            // Elements with a null character or an empty resolved id are dropped. When two
            // elements resolve to the same id, only the first one is kept. Because of this the
            // hero and regular totals below come from the kept entries, not from
            // TotalHealthyCount.
            var entries = roster.GetTroopRoster()
                .Where(element => element.Character != null)
                .Select(element => new
                {
                    TroopId = GetBattleRosterCharacterId(element.Character),
                    Count = element.Number,
                    Wounded = element.WoundedNumber,
                    IsHero = element.Character.IsHero,
                    HeroName = GetBattleRosterHeroName(element.Character),
                    HeroFirstName = GetBattleRosterHeroFirstName(element.Character)
                })
                .Where(entry => !string.IsNullOrEmpty(entry.TroopId))
                .GroupBy(entry => entry.TroopId, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(entry => entry.TroopId, StringComparer.Ordinal)
                .ToList();

            troopTypeIds = entries.Select(entry => entry.TroopId).ToArray();
            troopCounts = entries.Select(entry => entry.Count).ToArray();
            troopWounded = entries.Select(entry => entry.Wounded).ToArray();
            troopHeroNames = entries.Select(entry => entry.HeroName).ToArray();
            troopHeroFirstNames = entries.Select(entry => entry.HeroFirstName).ToArray();

            // FNV-1a over each sorted entry's id characters, count and wounded number. Unlike
            // AppendHashText, no terminator follows the id characters.
            uint hash = 2166136261u;
            foreach (var entry in entries)
            {
                string troopId = entry.TroopId;
                for (int i = 0; i < troopId.Length; i++)
                {
                    hash ^= troopId[i];
                    hash *= 16777619u;
                }

                hash ^= (uint)entry.Count;
                hash *= 16777619u;
                hash ^= (uint)entry.Wounded;
                hash *= 16777619u;

                // Clamped at zero so that a wounded number larger than the count never subtracts.
                // For example, a non-hero entry with 10 troops and 3 wounded adds 7 to
                // healthyRegularCount.
                int healthy = Math.Max(0, entry.Count - entry.Wounded);
                if (entry.IsHero)
                {
                    healthyHeroCount += healthy;
                }
                else
                {
                    healthyRegularCount += healthy;
                }
            }

            troopRosterHash = hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A character that stands in for a remote battle companion is reported under the original
        /// hero id, when one is known and not blank. Otherwise the character's own id is used, and
        /// "" is returned for a null character.
        /// </summary>
        private static string GetBattleRosterCharacterId(CharacterObject character)
        {
            if (character == null)
            {
                return "";
            }

            if (CoopClientPlayerStateBehavior.TryGetRemoteBattleCompanionOriginalHeroId(character.HeroObject, out string originalHeroId)
                && !string.IsNullOrWhiteSpace(originalHeroId))
            {
                return originalHeroId;
            }

            return character.StringId ?? "";
        }

        private static string GetBattleRosterHeroName(CharacterObject character)
        {
            Hero hero = character?.HeroObject;
            return hero?.Name?.ToString() ?? "";
        }

        private static string GetBattleRosterHeroFirstName(CharacterObject character)
        {
            Hero hero = character?.HeroObject;
            // Falls back to the full name when there is no first name, and to "" when the
            // character is not a hero.
            return hero?.FirstName?.ToString() ?? hero?.Name?.ToString() ?? "";
        }

        /// <summary>
        /// Collects refs keyed by party id. The encountered party and its army and attached parties
        /// are entered first with the enemy side. When the map event belongs to the player, or is a
        /// siege at the given settlement, both of its sides are entered with fixed sides that
        /// replace any earlier ones. Otherwise the encounter's predicted NPC joiners are entered on
        /// the player and enemy sides.
        /// </summary>
        private static BattlePartyRef[] BuildEncounterHoldRefs(MobileParty encountered, Settlement activeSiegeSettlement)
        {
            EncounterHoldBuildContext context;
            context.Settlement = activeSiegeSettlement;
            context.PartiesById = new Dictionary<string, BattlePartyRef>(StringComparer.Ordinal);

            PlayerEncounter encounter = PlayerEncounter.Current;
            // With no current encounter, both sides stay 255 (unknown), and only the encountered
            // party and its group are collected.
            byte playerSide = encounter != null ? ToBattleSideByte(encounter.PlayerSide) : (byte)255;
            byte enemySide = encounter != null ? ToBattleSideByte(encounter.PlayerSide.GetOppositeSide()) : (byte)255;

            AddPartyRefIfEligible(encountered, false, enemySide, ref context);
            AddPartyGroupRefs(encountered, enemySide, ref context);

            if (encounter != null)
            {
                // Uses the player map event first, then the main party's map event, then the siege
                // settlement's map event.
                MapEvent mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent ?? context.Settlement?.Party?.MapEvent;
                bool isPlayerMapEvent = mapEvent?.IsPlayerMapEvent == true;
                // A siege only counts when its settlement id matches the settlement that was
                // passed in. This keeps an unrelated siege from filling the refs.
                bool isActiveSiegeMapEvent = !isPlayerMapEvent
                    && mapEvent != null
                    && mapEvent.EventType == MapEvent.BattleTypes.Siege
                    && context.Settlement != null
                    && string.Equals(mapEvent.MapEventSettlement?.StringId, context.Settlement.StringId, StringComparison.Ordinal);

                if (isPlayerMapEvent || isActiveSiegeMapEvent)
                {
                    foreach (MapEventParty attacker in mapEvent.AttackerSide?.Parties ?? Enumerable.Empty<MapEventParty>())
                    {
                        // Sides read from the map event use 1 for attackers and 0 for defenders,
                        // and they overwrite any side entered earlier.
                        AddPartyRefIfEligible(attacker?.Party?.MobileParty, true, 1, ref context);
                    }

                    foreach (MapEventParty defender in mapEvent.DefenderSide?.Parties ?? Enumerable.Empty<MapEventParty>())
                    {
                        AddPartyRefIfEligible(defender?.Party?.MobileParty, true, 0, ref context);
                    }
                }
                else
                {
                    List<MobileParty> playerSideJoiners = new List<MobileParty>();
                    List<MobileParty> enemySideJoiners = new List<MobileParty>();
                    try
                    {
                        // The joiner lists are filled by the game's encounter. If that call
                        // throws, the method does not use any partial lists.
                        encounter.FindAllNpcPartiesWhoWillJoinEvent(playerSideJoiners, enemySideJoiners);
                    }
                    catch (Exception ex)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[ENCOUNTER HOLD] Joiner refresh fallback encountered="
                            + (encountered?.StringId ?? "none")
                            + " reason=" + ex.GetType().Name + ": " + ex.Message);

                        // On failure, every party involved in the player's map event is added with
                        // side 255, and the method returns early. The joiner loops below are
                        // skipped.
                        MapEvent fallbackMapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
                        IEnumerable<PartyBase> involvedParties = fallbackMapEvent?.InvolvedParties ?? Enumerable.Empty<PartyBase>();
                        foreach (PartyBase involvedParty in involvedParties)
                        {
                            AddPartyRefIfEligible(involvedParty?.MobileParty, false, 255, ref context);
                        }

                        // Sorted by party id, as on the normal return path.
                        return context.PartiesById.Values
                            .OrderBy(partyRef => partyRef.PartyId, StringComparer.Ordinal)
                            .ToArray();
                    }

                    foreach (MobileParty joiner in playerSideJoiners)
                    {
                        // Joiners do not replace a side that is already known, so the encountered
                        // party keeps the enemy side given to it earlier.
                        AddPartyRefIfEligible(joiner, false, playerSide, ref context);
                    }

                    foreach (MobileParty joiner in enemySideJoiners)
                    {
                        AddPartyRefIfEligible(joiner, false, enemySide, ref context);
                    }
                }
            }

            // Ordinal id order makes the output stable between calls, which
            // AreEncounterHoldRefsEqual relies on when it compares by position.
            return context.PartiesById.Values
                .OrderBy(partyRef => partyRef.PartyId, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Only Attacker and Defender are passed through as their enum values. Any other value
        /// becomes 255 (unknown).
        /// </summary>
        private static byte ToBattleSideByte(BattleSideEnum side)
        {
            if (side != BattleSideEnum.Attacker && side != BattleSideEnum.Defender)
            {
                return 255;
            }

            return (byte)side;
        }

        /// <summary>
        /// Treats null as empty and compares only PartyId at each index. Sides, counts and
        /// positions are ignored, so two snapshots with the same sorted ids but different troop
        /// counts are equal.
        /// </summary>
        private static bool AreEncounterHoldRefsEqual(BattlePartyRef[] a, BattlePartyRef[] b)
        {
            if (a == null)
            {
                a = Array.Empty<BattlePartyRef>();
            }

            if (b == null)
            {
                b = Array.Empty<BattlePartyRef>();
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (!string.Equals(a[i].PartyId, b[i].PartyId, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Client only. An entry is live until its UTC deadline. The first check at or after the
        /// deadline removes the entry and returns false, so expired entries are cleared only when
        /// they are read.
        /// </summary>
        internal bool HasClientRecentCaptivityCaptorGrace(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null || string.IsNullOrEmpty(party.StringId))
            {
                return false;
            }

            if (!_clientRecentCaptivityCaptorGraceUntilUtc.TryGetValue(party.StringId, out DateTime graceUntilUtc))
            {
                return false;
            }

            if (DateTime.UtcNow >= graceUntilUtc)
            {
                _clientRecentCaptivityCaptorGraceUntilUtc.Remove(party.StringId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Client only, and only for parties that IsDisposableBanditLikeForClientLocalBattleHold
        /// accepts. While the hold is still running, the method applies the lock again, logs the
        /// seconds left and returns true. An expired hold is removed and the method returns false.
        /// </summary>
        internal bool ShouldSuppressClientRecentLocalBanditBattleReengage(MobileParty party, string source)
        {
            if (!CoopSession.IsClient || party == null || string.IsNullOrEmpty(party.StringId))
            {
                return false;
            }

            if (!IsDisposableBanditLikeForClientLocalBattleHold(party))
            {
                return false;
            }

            DateTime nowUtc = DateTime.UtcNow;
            // Pruning runs before the lookup, using the same nowUtc as the deadline check below.
            PruneClientRecentLocalBanditBattleHolds(nowUtc);
            if (!_clientRecentLocalBanditBattleHoldUntilUtc.TryGetValue(party.StringId, out DateTime holdUntilUtc))
            {
                return false;
            }

            if (nowUtc >= holdUntilUtc)
            {
                _clientRecentLocalBanditBattleHoldUntilUtc.Remove(party.StringId);
                return false;
            }

            // The caller's source is added to the lock reason so that the log shows which path
            // caused the suppression.
            ApplyClientRecentLocalBanditBattleLock(party, "recent-local-bandit-battle:" + source);
            global::Diagnostics.DiagnosticLog2.WriteLine("[CLIENT] SuppressRecentLocalBanditBattleReengage party=" + party.StringId + " "
                + string.Format("source={0} remaining={1:F1}s ", source, (holdUntilUtc - nowUtc).TotalSeconds)
                + string.Format("troops={0} active={1} ", party.MemberRoster?.TotalManCount ?? -1, party.IsActive)
                + string.Format("mapEvent={0} tracked={1} ", party.MapEvent != null, global::Diagnostics.BattleMembership.IsTrackedParty(party.StringId))
                + string.Format("frozen={0}", global::Diagnostics.BattleMembership.IsExcluded(party.StringId)));
            return true;
        }

        /// <summary>
        /// Adds a hold ref for a party other than the player's own or a ghost. A side read from the
        /// map event replaces whatever was recorded; any other side only fills an entry that is
        /// new or whose side is still unknown (255).
        /// </summary>
        private static void AddPartyRefIfEligible(MobileParty party, bool sideFromMapEvent, byte battleSide, ref EncounterHoldBuildContext context)
        {
            // Inactive parties, parties without an id, the player's own party and ghost parties
            // are never added.
            if (party == null || !party.IsActive || string.IsNullOrEmpty(party.StringId) ||
                party == MobileParty.MainParty || party.IsMainParty ||
                CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return;
            }

            if (!sideFromMapEvent &&
                context.PartiesById.TryGetValue(party.StringId, out BattlePartyRef existing) &&
                existing.BattleSide != 255)
            {
                return;
            }

            // The ref is rebuilt in full, so a later overwrite also replaces the roster and
            // position snapshot.
            context.PartiesById[party.StringId] = BuildPartyRef(party, battleSide);
        }

        /// <summary>
        /// Adds the parties that travel with the encountered party: its army and the parties
        /// attached to it.
        /// </summary>
        private static void AddPartyGroupRefs(MobileParty encountered, byte battleSide, ref EncounterHoldBuildContext context)
        {
            // A null encountered party adds nothing.
            if (encountered == null)
            {
                return;
            }

            // Army members and attached parties are passed as not coming from the map event, so a
            // party already recorded with a known side keeps that side.
            foreach (MobileParty member in encountered.Army?.Parties ?? Enumerable.Empty<MobileParty>())
            {
                AddPartyRefIfEligible(member, false, battleSide, ref context);
            }

            foreach (MobileParty attached in encountered.AttachedParties ?? Enumerable.Empty<MobileParty>())
            {
                AddPartyRefIfEligible(attached, false, battleSide, ref context);
            }
        }
    }
}
