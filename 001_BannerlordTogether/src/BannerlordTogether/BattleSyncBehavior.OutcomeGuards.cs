/*
 * Decides when battle outcomes may be sent or applied between co-op peers, and formats diagnostic
 * text about encounters, parties and sieges. On a client, a committed AI-battle takeover with no
 * winner yet is reported to the host as a partial result, and the coordinator is then told it went
 * partial. Before a resolved or host-destroyed outcome touches a party, the party's tracked
 * memberships in BattleMembership and its current map event are checked against the result's
 * battle id, and mismatches are logged as dropped. On the host, pending ghost sally-out requests
 * keyed by settlement id are cleared by timeout or by a matching battle-start packet. The methods
 * share the MapEvent-to-id map _battleIds, BattleMembership and the pending sally-out dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using SandBox;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Sends at most one partial result per call, and only when every guard below passes:
        /// client role, a mapped non-zero battle id, a committed takeover not yet marked partial,
        /// and no winner. Returns true only when a packet was actually sent.
        /// </summary>
        internal bool TrySendCommittedClientTakeoverPartialResult(MapEvent mapEvent, string source)
        {
            if (!CoopSession.IsClient || mapEvent == null)
            {
                return false;
            }

            // An unmapped event or id 0 has no battle on the wire that the host could match, so
            // nothing is sent.
            if (!_battleIds.TryGetValue(mapEvent, out uint battleId) || battleId == 0)
            {
                return false;
            }

            if (!ClientAiBattleJoinCoordinator.IsCommitted(battleId))
            {
                return false;
            }

            // Paired with MarkPartial after the send: a battle already marked partial is skipped
            // here, so repeated calls for the same battle do not send again.
            if (ClientAiBattleJoinCoordinator.IsPartial(battleId))
            {
                return false;
            }

            // Once the map event has a winner, the outcome is no longer partial, so this path
            // sends nothing.
            if (mapEvent.HasWinner)
            {
                return false;
            }

            LogClientTakeoverEncounterSnapshot("PartialResult:before-build", battleId, mapEvent, null, "source=" + source);
            BattleResultPacket? result = BuildBattleResult(battleId, mapEvent, true);
            // A missing packet or empty outcome list still produces a packet that carries only the
            // battle id. Parties is set to an empty array rather than null, so the Length reads in
            // the logs below stay valid.
            if (!result.HasValue || result.Value.Parties == null || result.Value.Parties.Length == 0)
            {
                DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] Partial result has no outcomes battleId={battleId} " +
                    "source=" + source + "; sending release-only partial packet");
                result = new BattleResultPacket
                {
                    BattleId = battleId,
                    Parties = Array.Empty<BattlePartyOutcome>()
                };
            }

            // BattleResultPacket is used as a Nullable value type, so Value returns a copy. The
            // partial flag must be set on this local copy, because this copy is the one that gets
            // sent.
            BattleResultPacket partialResult = result.Value;
            partialResult.IsPartialResult = true;
            SendBattleResult(partialResult);
            // The coordinator is updated only after the send. This is what makes the IsPartial
            // guard above reject later calls for this battle id.
            ClientAiBattleJoinCoordinator.MarkPartial(battleId);
            ClientAiBattleJoinCoordinator.RemoveSurfaceTimestamp(battleId);
            DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] Sent partial local takeover result battleId={battleId} " +
                $"source={source} outcomes={partialResult.Parties.Length} winner={mapEvent.WinningSide} " +
                $"hasWinner={mapEvent.HasWinner} finalized={mapEvent.IsFinalized}");
            LogClientTakeoverEncounterSnapshot("PartialResult:after-send", battleId, mapEvent, null, $"source={source} outcomes={partialResult.Parties.Length}");
            return true;
        }

        /// <summary>
        /// Same guards and result as the general method. This entry point only gives the
        /// leave-battle caller its own name.
        /// </summary>
        internal bool TrySendCommittedClientTakeoverPartialResultOnLeaveBattle(MapEvent mapEvent, string source)
        {
            return TrySendCommittedClientTakeoverPartialResult(mapEvent, source);
        }

        /// <summary>
        /// True when the client has a mapped non-zero id for the event, and that id was traced
        /// before or the event currently qualifies as a takeover candidate. Adding the id to the
        /// trace set keeps later calls returning true even if the candidate check stops holding. On
        /// false, battleId may still hold the id found by the lookup, so callers should go by the
        /// return value.
        /// </summary>
        private bool TryGetClientLocalTakeoverBattleId(MapEvent mapEvent, out uint battleId)
        {
            battleId = 0;
            if (!CoopSession.IsClient || mapEvent == null)
            {
                return false;
            }

            if (_battleIds.TryGetValue(mapEvent, out battleId) &&
                battleId != 0 &&
                (_clientLocalTakeoverTraceBattleIds.Contains(battleId) || IsClientLocalTakeoverCandidate(mapEvent)))
            {
                _clientLocalTakeoverTraceBattleIds.Add(battleId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registers every mobile party in the map event, plus the settlement's active militia and
        /// garrison, in BattleMembership under battleId, then logs the ids. The snapshot's PartyIds
        /// is the same HashSet as trackedParties, so parties added through AddPartyToBattleSnapshot
        /// appear in the logged count. For example, two involved parties plus an active garrison
        /// log count=3.
        /// </summary>
        private void TrackClientLocalTakeoverMapEventParticipants(uint battleId, MapEvent mapEvent, string source)
        {
            if (!CoopSession.IsClient || battleId == 0 || mapEvent == null)
            {
                return;
            }

            // Ordinal comparison makes the set drop duplicates, so a garrison that is also an
            // involved party is counted once.
            var trackedParties = new HashSet<string>(StringComparer.Ordinal);
            BattleMembership.EnsureBattle(battleId);
            // Involved entries that are null or have no MobileParty, such as settlement-owned
            // parties, are skipped.
            foreach (MobileParty party in mapEvent.InvolvedParties.Select(p => p?.MobileParty)
                         .Where(p => p != null))
            {
                BattleMembership.AddParty(battleId, party);
                trackedParties.Add(party.StringId);
            }

            var snapshot = new EventRecord
            {
                MapEvent = mapEvent,
                BattleId = battleId,
                PartyIds = trackedParties
            };
            // MapEventSettlement is null for field battles, and the null-conditional chain then
            // passes null, which AddPartyToBattleSnapshot ignores.
            Settlement mapEventSettlement = mapEvent.MapEventSettlement;
            AddPartyToBattleSnapshot(mapEventSettlement?.MilitiaPartyComponent?.MobileParty, ref snapshot);
            AddPartyToBattleSnapshot(mapEventSettlement?.Town?.GarrisonParty, ref snapshot);

            DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] Tracked local takeover participants battleId={battleId} " +
                $"source={source} count={trackedParties.Count} parties={string.Join(",", trackedParties)}");
        }

        /// <summary>
        /// Turns the five battle-result flags into one log fragment, or "null" when there is no
        /// result.
        /// </summary>
        private static string DescribeCampaignBattleResult(CampaignBattleResult result)
        {
            if (result == null)
            {
                return "null";
            }

            return $"resolved={result.BattleResolved}," +
                   $"victory={result.PlayerVictory}," +
                   $"defeat={result.PlayerDefeat}," +
                   $"pulledBack={result.EnemyPulledBack}," +
                   $"retreated={result.EnemyRetreated}";
        }

        /// <summary>
        /// When no result can be read, the text carries the reason instead, for example
        /// "unavailable=no-current-encounter".
        /// </summary>
        private static string DescribeCurrentCampaignBattleResult()
        {
            CampaignBattleResult result = TryGetCurrentCampaignBattleResult(out string unavailableReason);
            return result != null ? DescribeCampaignBattleResult(result) : "unavailable=" + unavailableReason;
        }

        /// <summary>
        /// Has three outcomes: no current encounter gives reason "no-current-encounter", a null
        /// result gives "null", and an exception gives the exception's type name. Any exception
        /// thrown while reading the encounter is caught, so log helpers can call this freely.
        /// </summary>
        private static CampaignBattleResult TryGetCurrentCampaignBattleResult(out string unavailableReason)
        {
            unavailableReason = "null";
            try
            {
                if (PlayerEncounter.Current == null)
                {
                    unavailableReason = "no-current-encounter";
                    return null;
                }

                CampaignBattleResult result = PlayerEncounter.CampaignBattleResult;
                if (result == null)
                {
                    unavailableReason = "null";
                }
                return result;
            }
            catch (Exception ex)
            {
                unavailableReason = ex.GetType().Name;
                return null;
            }
        }

        /// <summary>
        /// Names the agent's owning party in this order: mobile party id, then settlement id, then
        /// display name, else "none". The agent itself must not be null.
        /// </summary>
        private static string DescribeMissionAgentOwnerParty(Agent agent)
        {
            PartyBase owner = agent.GetComponent<CampaignAgentComponent>()?.OwnerParty;
            if (owner == null)
            {
                return "none";
            }

            if (owner.MobileParty != null)
            {
                return owner.MobileParty.StringId;
            }

            if (owner.Settlement != null)
            {
                return owner.Settlement.StringId;
            }

            return owner.Name?.ToString() ?? "none";
        }

        /// <summary>
        /// Reports party count, healthy troops, healthy regulars, healthy heroes and remaining
        /// simulation troops for one side. Missing parties count as 0.
        /// </summary>
        private static string DescribeSideCounts(string label, MapEventSide side)
        {
            if (side == null)
            {
                return label + "=null";
            }

            return $"{label}=parties:{side.Parties?.Count ?? 0},healthy:{side.TroopCount}," +
                   $"healthyRegulars:{side.GetTotalHealthyTroopCountOfSide()},healthyHeroes:{side.GetTotalHealthyHeroCountOfSide()}," +
                   $"simTroops:{side.NumRemainingSimulationTroops}";
        }

        /// <summary>
        /// Gives a one-line roster breakdown of a party. A missing Party or roster reads as 0
        /// rather than failing.
        /// </summary>
        private static string DescribePartyCounts(string label, MobileParty party, MapEvent mapEvent)
        {
            if (party == null)
            {
                return label + "=null";
            }

            PartyBase cp = party.Party;
            string sideText = cp?.MapEventSide?.MissionSide.ToString() ?? "none";
            // The party counts as in this event if its own MapEvent is this event or if its
            // map-event side belongs to this event.
            bool inThisMapEvent = party.MapEvent == mapEvent || cp?.MapEventSide?.MapEvent == mapEvent;
            int allMembers = cp?.NumberOfAllMembers ?? 0;
            int healthyMembers = cp?.NumberOfHealthyMembers ?? 0;
            int wounded = party.MemberRoster?.TotalWounded ?? 0;
            int regulars = party.MemberRoster?.TotalRegulars ?? 0;
            int woundedRegulars = party.MemberRoster?.TotalWoundedRegulars ?? 0;
            int heroes = party.MemberRoster?.TotalHeroes ?? 0;
            int woundedHeroes = party.MemberRoster?.TotalWoundedHeroes ?? 0;
            return $"{label}={party.StringId}(active={party.IsActive},inThisMapEvent={inThisMapEvent},side={sideText}," +
                   $"healthy={healthyMembers},wounded={wounded},total={allMembers},regulars={regulars},woundedRegulars={woundedRegulars}," +
                   $"heroes={heroes},woundedHeroes={woundedHeroes},currentSettlement={party.CurrentSettlement?.StringId ?? "none"})";
        }

        /// <summary>
        /// Party creation and destruction events both go through the same filtered garrison trace.
        /// </summary>
        private void OnClientMobilePartyCreated(MobileParty party)
        {
            LogClientGarrisonPartyLifecycle("created", party);
        }

        private void OnClientMobilePartyDestroyed(MobileParty party, PartyBase destroyerParty)
        {
            LogClientGarrisonPartyLifecycle("destroyed", party, destroyerParty);
        }

        /// <summary>
        /// Writes only when TryGetVerboseClientGarrisonTraceContext accepts the party. That check
        /// rejects null, so the party reads below need no null guard.
        /// </summary>
        private static void LogClientGarrisonPartyLifecycle(string phase, MobileParty party, PartyBase destroyerParty = null)
        {
            if (!TryGetVerboseClientGarrisonTraceContext(party, out string traceSettlementId, out string traceSource))
            {
                return;
            }

            MapEvent mapEvent = party.MapEvent;
            string mapEventType = mapEvent?.EventType.ToString() ?? "none";
            string mapEventState = mapEvent?.State.ToString() ?? "none";
            string mapEventSettlement = mapEvent?.MapEventSettlement?.StringId ?? "none";
            string currentSettlement = party.CurrentSettlement?.StringId ?? "none";
            string besiegedSettlement = party.BesiegedSettlement?.StringId ?? "none";
            string siegeCampSettlement = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
            string armyLeader = party.Army?.LeaderParty?.StringId ?? "none";
            string leaderHero = party.LeaderHero?.StringId ?? "none";
            string attachedTo = party.AttachedTo?.StringId ?? "none";
            string destroyer = destroyerParty?.MobileParty?.StringId ??
                               destroyerParty?.Settlement?.StringId ?? "none";
            int totalMembers = party.Party?.NumberOfAllMembers ?? 0;
            int healthyMembers = party.Party?.NumberOfHealthyMembers ?? 0;
            int wounded = party.MemberRoster?.TotalWounded ?? 0;
            // The main party's siege state is logged next to the garrison's so the two sides of a
            // siege can be compared in one line.
            bool mainPartySieging = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent != null;
            string mainPartySiegeSettlement = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
            string playerMapEventType = MapEvent.PlayerMapEvent?.EventType.ToString() ?? "none";
            string playerMapEventState = MapEvent.PlayerMapEvent?.State.ToString() ?? "none";
            string playerMapEventSettlement = MapEvent.PlayerMapEvent?.MapEventSettlement?.StringId ?? "none";
            DiagnosticLog2.WriteLine("[CLIENT GARRISON TRACE] " +
                 $"{phase} party={party.StringId} active={party.IsActive} " +
                 $"visible={party.IsVisible} disbanding={party.IsDisbanding} " +
                 $"total={totalMembers} healthy={healthyMembers} wounded={wounded} " +
                 "leaderHero=" + leaderHero + " armyLeader=" + armyLeader + " attachedTo=" + attachedTo + " " +
                 "traceSettlement=" + traceSettlementId + " traceSource=" + traceSource + " " +
                 "currentSettlement=" + currentSettlement + " besieged=" + besiegedSettlement + " siegeCamp=" + siegeCampSettlement + " " +
                 $"mapEvent={mapEvent != null} mapEventType={mapEventType} mapEventState={mapEventState} " +
                 "mapEventSettlement=" + mapEventSettlement + " playerMapEventType=" + playerMapEventType + " " +
                 "playerMapEventState=" + playerMapEventState + " playerMapEventSettlement=" + playerMapEventSettlement + " " +
                 $"mainPartySieging={mainPartySieging} mainPartySiegeTarget={mainPartySiegeSettlement} " +
                 "destroyer=" + destroyer);
        }

        /// <summary>
        /// Accepts only when all of these hold: the peer is a client, verbose logging is on, the
        /// party id starts with "garrison_party_", a siege settlement can be found, and the party
        /// is linked to that settlement. The out values stay "none" whenever it returns false.
        /// </summary>
        private static bool TryGetVerboseClientGarrisonTraceContext(MobileParty party, out string traceSettlementId, out string traceSource)
        {
            traceSettlementId = "none";
            traceSource = "none";
            if (!CoopSession.IsClient ||
                !CoopSession.EnableVerboseLogging ||
                party == null ||
                string.IsNullOrEmpty(party.StringId) ||
                !party.StringId.StartsWith("garrison_party_", StringComparison.Ordinal))
            {
                return false;
            }

            // With no siege on the player side there is nothing to match garrisons against, so
            // tracing stays off.
            string settlementId = GetClientSiegeTraceSettlementId(out string source);
            if (string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            if (!DoesPartyMatchSettlementContext(party, settlementId))
            {
                return false;
            }

            traceSettlementId = settlementId;
            traceSource = source;
            return true;
        }

        /// <summary>
        /// The main party's own siege camp comes first. Otherwise the player map event is used, but
        /// only if it is a Siege with a settlement. Returns null when neither applies, with source
        /// "none".
        /// </summary>
        private static string GetClientSiegeTraceSettlementId(out string source)
        {
            source = "none";
            string mainPartySettlement = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId;
            if (!string.IsNullOrEmpty(mainPartySettlement))
            {
                source = "main-party-siege";
                return mainPartySettlement;
            }

            MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
            if (playerMapEvent != null && playerMapEvent.EventType == MapEvent.BattleTypes.Siege)
            {
                string playerMapEventSettlement = playerMapEvent.MapEventSettlement?.StringId;
                if (!string.IsNullOrEmpty(playerMapEventSettlement))
                {
                    source = "player-map-event-siege";
                    return playerMapEventSettlement;
                }
            }

            return null;
        }

        /// <summary>
        /// A party matches if any of four links names the settlement: its current settlement, the
        /// settlement it besieges, its besieger camp's target, or its map event's settlement.
        /// </summary>
        private static bool DoesPartyMatchSettlementContext(MobileParty party, string settlementId)
        {
            return string.Equals(party.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(party.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(party.MapEvent?.MapEventSettlement?.StringId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers the map event's own settlement. Otherwise it takes the first involved party that
        /// yields an id. Returns an empty string, never null, when nothing is found.
        /// </summary>
        private static string TryInferSiegeSettlementIdFromMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(mapEvent.MapEventSettlement?.StringId))
            {
                return mapEvent.MapEventSettlement.StringId;
            }

            foreach (PartyBase party in mapEvent.InvolvedParties)
            {
                string settlementId = TryInferSiegeSettlementIdFromParty(party?.MobileParty);
                if (!string.IsNullOrEmpty(settlementId))
                {
                    return settlementId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the party's links in this order: besieger camp target, besieged settlement, then
        /// map event settlement. The first non-null id wins.
        /// </summary>
        private static string TryInferSiegeSettlementIdFromParty(MobileParty party)
        {
            if (party == null)
            {
                return string.Empty;
            }

            return party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ??
                   party.BesiegedSettlement?.StringId ??
                   party.MapEvent?.MapEventSettlement?.StringId ??
                   string.Empty;
        }

        /// <summary>
        /// Gives the type name of the active game state for log lines, or "null" when there is no
        /// manager or no active state.
        /// </summary>
        private static string GetActiveStateName()
        {
            return GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
        }

        /// <summary>
        /// Host only. A request is removed once its age reaches GhostSallyOutRequestTtl. An age
        /// exactly equal to the TTL also expires, because only strictly younger entries are kept.
        /// </summary>
        private void ExpirePendingGhostSallyOutRequests(DateTime nowUtc)
        {
            if (!CoopSession.IsHost || _pendingGhostSallyOutRequestsUtc.Count == 0)
            {
                return;
            }

            // The list copy lets entries be removed from the dictionary during the loop without
            // breaking enumeration.
            foreach (var pending in _pendingGhostSallyOutRequestsUtc.ToList())
            {
                if (nowUtc - pending.Value < GhostSallyOutRequestTtl)
                {
                    continue;
                }

                _pendingGhostSallyOutRequestsUtc.Remove(pending.Key);
                DiagnosticLog2.WriteLine("[SIEGE] Host: pending sally-out cleared settlement=" + pending.Key + " reason=timeout");
            }
        }

        /// <summary>
        /// Host only. The packet's player party must resolve to a known ghost party; then every
        /// pending settlement that some attacker or defender ref points to is cleared. A null side
        /// array counts as empty.
        /// </summary>
        private void TryClearPendingGhostSallyOutFromBattleStart(BattleStartPacket packet, string source)
        {
            if (!CoopSession.IsHost || _pendingGhostSallyOutRequestsUtc.Count == 0)
            {
                return;
            }

            BattlePartyRef? playerRef = GetPlayerPartyRef(packet);
            if (!playerRef.HasValue)
            {
                return;
            }

            MobileParty ghostParty = FindGhostParty(playerRef.Value.PartyId);
            if (ghostParty == null)
            {
                return;
            }

            IEnumerable<BattlePartyRef> participants = (packet.AttackerParties ?? Array.Empty<BattlePartyRef>())
                .Concat(packet.DefenderParties ?? Array.Empty<BattlePartyRef>());

            // Keys are copied so that entries can be removed while looping. The lazy participants
            // query is re-run for each settlement.
            foreach (string settlementId in _pendingGhostSallyOutRequestsUtc.Keys.ToList())
            {
                if (!participants.Any(party => BattleRefMatchesSettlementContext(party, settlementId)))
                {
                    continue;
                }

                _pendingGhostSallyOutRequestsUtc.Remove(settlementId);
                DiagnosticLog2.WriteLine("[SIEGE] Host: pending sally-out cleared settlement=" + settlementId + " reason=battle-start source=" + source + " " +
                    $"battleId={packet.BattleId} playerParty={playerRef.Value.PartyId} ghost={ghostParty.StringId}");
            }
        }

        /// <summary>
        /// A ref belongs to the settlement if its militia home id matches exactly, or if its id has
        /// the garrison or militia prefix and contains the settlement id. An empty settlement id
        /// never matches.
        /// </summary>
        private static bool BattleRefMatchesSettlementContext(BattlePartyRef battleRef, string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            if (string.Equals(battleRef.MilitiaHomeSettlementId, settlementId, StringComparison.Ordinal))
            {
                return true;
            }

            if (battleRef.PartyId?.StartsWith("garrison_party_", StringComparison.Ordinal) == true &&
                battleRef.PartyId.IndexOf(settlementId, StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (battleRef.PartyId?.StartsWith("militias_of_", StringComparison.Ordinal) == true &&
                battleRef.PartyId.IndexOf(settlementId, StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Combines the party's non-zero BattleMembership ids with the mapped id of its current map
        /// event, then removes duplicates and sorts. trackerBattleId is the smallest membership id.
        /// For example, membership {7,3} and a map event mapped to 7 give [3,7] with tracker 3 and
        /// map-event 7. A null party gives an empty list and zeros.
        /// </summary>
        private IReadOnlyList<uint> GetActiveTrackedBattlesForParty(MobileParty party, out uint trackerBattleId, out uint mapEventBattleId)
        {
            trackerBattleId = 0;
            mapEventBattleId = 0;
            var battleIds = new List<uint>();
            if (party == null)
            {
                return battleIds;
            }

            uint[] trackerBattles = BattleMembership.GetBattlesOf(party.StringId)
                .Where(battleId => battleId != 0)
                .OrderBy(battleId => battleId)
                .ToArray();
            if (trackerBattles.Length > 0)
            {
                trackerBattleId = trackerBattles[0];
                battleIds.AddRange(trackerBattles);
            }

            if (party.MapEvent != null &&
                _battleIds.TryGetValue(party.MapEvent, out mapEventBattleId) &&
                mapEventBattleId != 0)
            {
                battleIds.Add(mapEventBattleId);
            }

            return battleIds
                .Distinct()
                .OrderBy(battleId => battleId)
                .ToArray();
        }

        /// <summary>
        /// A null party is let through. Otherwise the outcome is rejected in three cases: the party
        /// has tracked battles that do not include the result id, its current map event maps to
        /// another id, or it sits in a map event with no id. For example, result 5 with membership
        /// {3} gives false and "party-in-different-tracked-battle". The out strings exist only for
        /// logging.
        /// </summary>
        private bool ShouldApplyResolvedBattleOutcome(uint resultBattleId, MobileParty party, out string reason, out string activeTrackedBattles, out string activeMapEventBattleId)
        {
            reason = "ok";
            activeTrackedBattles = "none";
            activeMapEventBattleId = "none";
            if (party == null)
            {
                return true;
            }

            IReadOnlyList<uint> activeBattleIds = GetActiveTrackedBattlesForParty(
                party,
                out _,
                out uint mapEventBattleId);
            activeTrackedBattles = activeBattleIds.Count > 0
                ? string.Join(",", activeBattleIds)
                : "none";
            if (mapEventBattleId != 0)
            {
                activeMapEventBattleId = mapEventBattleId.ToString();
            }

            uint[] previousBattleIds = BattleMembership.GetBattlesOf(party.StringId)
                .Where(battleId => battleId != 0)
                .ToArray();
            // A party with no tracked membership passes this check, so it falls through to the
            // map-event checks.
            if (previousBattleIds.Length > 0 && !previousBattleIds.Contains(resultBattleId))
            {
                reason = "party-in-different-tracked-battle";
                return false;
            }

            if (mapEventBattleId != 0 && mapEventBattleId != resultBattleId)
            {
                reason = "party-in-different-active-map-event-battle";
                return false;
            }

            // A live map event with no id cannot be tied to this result, so applying the outcome
            // could change a different, unrelated battle.
            if (party.MapEvent != null &&
                mapEventBattleId == 0)
            {
                reason = party.MapEvent.IsPlayerMapEvent
                    ? "party-in-unmapped-player-map-event"
                    : "party-in-unmapped-active-map-event";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Host-destroyed outcomes are accepted or rejected by exactly the same rules as resolved
        /// outcomes.
        /// </summary>
        private bool ShouldApplyHostDestroyedOutcome(
            uint resultBattleId,
            MobileParty party,
            out string reason,
            out string activeTrackedBattles,
            out string activeMapEventBattleId)
        {
            return ShouldApplyResolvedBattleOutcome(
                resultBattleId,
                party,
                out reason,
                out activeTrackedBattles,
                out activeMapEventBattleId);
        }

        /// <summary>
        /// Party must be non-null, since its StringId is read. The action reads DropDestroy for
        /// destroyed outcomes and DropOutcome otherwise, and the log prefix tells which role
        /// dropped it.
        /// </summary>
        private void LogDroppedStaleBattleOutcome(
            uint resultBattleId,
            BattlePartyOutcome outcome,
            MobileParty party,
            string reason,
            string activeTrackedBattles,
            string activeMapEventBattleId)
        {
            string action = outcome.IsDestroyed ? "DropDestroy" : "DropOutcome";
            string side = CoopSession.IsHost ? "HOST" : "CLIENT";
            DiagnosticLog2.WriteLine($"[{side}][BATTLE STALE RESULT] {action} resultBattleId={resultBattleId} " +
                $"resolvedParty={party.StringId} remotePartyId={outcome.Party.PartyId} " +
                $"partyMapEvent={party.MapEvent != null} activeMapEventBattleId={activeMapEventBattleId} " +
                $"activeTrackedBattles={activeTrackedBattles} reason={reason} " +
                $"activeState={GetActiveStateName()}");
        }

        /// <summary>
        /// Logs only on the host. stillInFrozenEvent is true when the party is still inside the
        /// cleanup context's map event.
        /// </summary>
        private void LogDroppedUnsafeTakeoverOutcome(
            uint resultBattleId,
            BattlePartyOutcome outcome,
            MobileParty party,
            string reason,
            string activeTrackedBattles,
            string activeMapEventBattleId,
            HostTakeoverCleanupContext context)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            bool stillInFrozenEvent = context.mapEvent != null && party.MapEvent == context.mapEvent;
            DiagnosticLog2.WriteLine($"[HOST TAKEOVER] Cleanup drop battleId={resultBattleId} " +
                $"party={party.StringId} remotePartyId={outcome.Party.PartyId} destroy={outcome.IsDestroyed} " +
                $"reason={reason} stillInFrozenEvent={stillInFrozenEvent} " +
                $"activeTrackedBattles={activeTrackedBattles} activeMapEventBattleId={activeMapEventBattleId}");
        }

        /// <summary>
        /// Adds a settlement party (militia or garrison) to the snapshot and to the battle's
        /// membership. Missing or inactive parties are skipped.
        /// </summary>
        private static void AddPartyToBattleSnapshot(MobileParty party, ref EventRecord snapshot)
        {
            // The snapshot's BattleId must already be set, because membership is recorded under
            // that id.
            if (party == null || !party.IsActive || string.IsNullOrEmpty(party.StringId))
            {
                return;
            }

            BattleMembership.AddParty(snapshot.BattleId, party);
            snapshot.PartyIds.Add(party.StringId);
        }
    }
}
