/*
 * Host-side handling of a client's request to take over a battle, with the paths that undo it and
 * some read-only probes over the same state. OnClientBattleJoin resolves the battle's parties and
 * checks three things in order: a host MapEvent must exist, HostMergeCheck must report no host
 * reason, and the client's side roster must validate. If all pass, it freezes the parties, the
 * MapEvent and any siege settlement sync, then sends an accepted ack. Among these methods, that
 * frozen state is undone by ReleaseHostClientTakeoverFreeze, which can keep tracking or party
 * freezes, or by ApplyClientTakeoverResult, which lets the MapEvent finalize only while outcomes
 * are applied. All of them share per-battle collections keyed by battle id,
 * FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents and BattleMembership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;
using BattleLinkCommonSvMp;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Every path, accepted or rejected, ends in exactly one ClientBattleJoinAckPacket. Each
        /// ack carries the same battle type, settlement id and attacker/defender refs, so a
        /// rejected client still receives the host's view of the battle. Nothing is frozen or
        /// tracked until all three rejection checks have passed.
        /// </summary>
        internal void OnClientBattleJoin(ClientBattleJoinPacket packet)
        {
            // Clients ignore the packet, because takeover state lives only on the host.
            if (!CoopSession.IsHost)
                return;

            DiagnosticLog.Log($"[HOST TAKEOVER] OnClientBattleJoin: battleId={packet.BattleId}");

            // These three values are filled from the battle's member parties. Each keeps the first
            // non-empty result it gets, so the order of BattleMembership.GetPartiesOf decides
            // which party supplies the MapEvent and the settlement.
            MapEvent foundEvent = null;
            string settlementId = string.Empty;
            var involvedParties = new List<MobileParty>();
            foreach (var partyId in BattleMembership.GetPartiesOf(packet.BattleId))
            {
                // Party ids are matched by ordinal string comparison. Ids no longer present in the
                // campaign are skipped rather than failing the join.
                MobileParty party = Campaign.Current?.MobileParties?.FirstOrDefault(candidate =>
                    string.Equals(candidate?.StringId, partyId, StringComparison.Ordinal));
                if (party == null)
                    continue;

                involvedParties.Add(party);
                // Settlement inference runs once per party only until one party yields an id.
                // Later parties never overwrite it.
                if (string.IsNullOrEmpty(settlementId))
                    settlementId = TryInferSiegeSettlementIdFromParty(party);
                if (party.MapEvent != null && foundEvent == null)
                    foundEvent = party.MapEvent;
            }
            // The refs come from the live MapEvent side when one was found. Otherwise they fall
            // back to the side party ids stored earlier for this battle, so even a "no event"
            // rejection can report the rosters.
            BattlePartyRef[] attackerRefs = BuildClientBattleJoinAckRefs(foundEvent?.AttackerSide,
                GetStoredBattleSidePartyIds(_battleAttackerPartyIds, packet.BattleId),
                (int)BattleSideEnum.Attacker);
            BattlePartyRef[] defenderRefs = BuildClientBattleJoinAckRefs(foundEvent?.DefenderSide,
                GetStoredBattleSidePartyIds(_battleDefenderPartyIds, packet.BattleId),
                (int)BattleSideEnum.Defender);
            // The battle type falls back in this order: the live event's type, then the type
            // stored for this battle, then FieldBattle. The FieldBattle default still goes into
            // the ack, but the flag on the next line lets telemetry log "unknown" instead of that
            // default.
            byte battleType = foundEvent != null
                ? (byte)foundEvent.EventType
                : _battleTypesById.TryGetValue(packet.BattleId, out byte storedBattleType)
                    ? storedBattleType
                    : (byte)MapEvent.BattleTypes.FieldBattle;
            bool hasKnownBattleType = foundEvent != null || _battleTypesById.ContainsKey(packet.BattleId);

            // With no host MapEvent there is nothing to freeze or validate against, so the request
            // is refused.
            if (foundEvent == null)
            {
                string missingReason = "no-active-host-map-event";
                DiagnosticLog.Log($"[HOST TAKEOVER] Reject ClientBattleJoin battleId={packet.BattleId} " +
                           $"reason={missingReason}");
                LogClientBattleJoinRejectedTelemetry(packet.BattleId,
                    missingReason,
                    hasKnownBattleType
                        ? ((MapEvent.BattleTypes)battleType).ToString()
                        : "unknown",
                    settlementId,
                    attackerRefs,
                    defenderRefs);
                ClientAiBattleJoinCoordinator.SendClientBattleJoinAck(new ClientBattleJoinAckPacket
                {
                    BattleId = packet.BattleId,
                    Accepted = false,
                    Reason = missingReason,
                    BattleType = battleType,
                    SettlementId = settlementId,
                    AttackerParties = attackerRefs,
                    DefenderParties = defenderRefs
                });
                return;
            }

            // Security: never suppress the host's own main-party battle.
            if (HostMergeCheck.TryGetHostReason(
                    GetMapEventPartyIds(foundEvent.AttackerSide).Concat(GetMapEventPartyIds(foundEvent.DefenderSide)),
                    MobileParty.MainParty?.StringId,
                    foundEvent.IsPlayerMapEvent,
                    out string oneSidedReason))
            {
                DiagnosticLog.Log($"[HOST TAKEOVER] Reject ClientBattleJoin battleId={packet.BattleId} " +
                           $"reason={oneSidedReason} eventType={foundEvent.EventType} " +
                           $"mainParty={MobileParty.MainParty?.StringId ?? "none"}");
                LogClientBattleJoinRejectedTelemetry(packet.BattleId,
                    oneSidedReason,
                    foundEvent.EventType.ToString(),
                    settlementId,
                    attackerRefs,
                    defenderRefs);
                ClientAiBattleJoinCoordinator.SendClientBattleJoinAck(new ClientBattleJoinAckPacket
                {
                    BattleId = packet.BattleId,
                    Accepted = false,
                    Reason = oneSidedReason,
                    BattleType = battleType,
                    SettlementId = settlementId,
                    AttackerParties = attackerRefs,
                    DefenderParties = defenderRefs
                });
                return;
            }

            // requireFreshCounts is false here. That means only roster problems (a missing side, a
            // party on both sides, or a client party unknown to the host) can reject the join.
            // Stale healthy counts and hash mismatches are only logged.
            if (!TryValidateClientBattleJoinSnapshot(packet, foundEvent, requireFreshCounts: false, out string snapshotReason))
            {
                DiagnosticLog.Log($"[HOST TAKEOVER] Reject ClientBattleJoin battleId={packet.BattleId} " +
                           $"reason={snapshotReason}");
                LogClientBattleJoinRejectedTelemetry(packet.BattleId,
                    snapshotReason,
                    foundEvent.EventType.ToString(),
                    settlementId,
                    attackerRefs,
                    defenderRefs);
                ClientAiBattleJoinCoordinator.SendClientBattleJoinAck(new ClientBattleJoinAckPacket
                {
                    BattleId = packet.BattleId,
                    Accepted = false,
                    Reason = snapshotReason,
                    BattleType = battleType,
                    SettlementId = settlementId,
                    AttackerParties = attackerRefs,
                    DefenderParties = defenderRefs
                });
                return;
            }

            if (foundEvent != null)
            {
                // The takeover also covers MapEvent participants that BattleMembership did not
                // list, so parties pulled into the fight on the host get frozen too. They are
                // added to membership so later release and cleanup find them.
                foreach (var participant in foundEvent.InvolvedParties
                    .Select(p => p?.MobileParty)
                    .Where(p => p != null))
                {
                    // The check uses reference identity, so a party already collected from
                    // membership is not added twice.
                    if (involvedParties.Any(p => ReferenceEquals(p, participant)))
                        continue;

                    // The host's own party is never frozen or tracked as a remote battle party.
                    if (ReferenceEquals(participant, MobileParty.MainParty) || participant.IsMainParty)
                    {
                        DiagnosticLog.Log($"[HOST TAKEOVER] Skip expanded local player participant in takeover tracking " +
                                   $"battleId={packet.BattleId} party={participant.StringId}");
                        continue;
                    }

                    involvedParties.Add(participant);
                    BattleMembership.AddParty(packet.BattleId, participant);
                    DiagnosticLog.Log($"[HOST TAKEOVER] Added expanded MapEvent participant to takeover tracking " +
                               $"battleId={packet.BattleId} party={participant.StringId}");
                }
            }

            // Every collected party, whether from membership or added from the MapEvent, is frozen
            // under this battle id.
            foreach (var party in involvedParties)
                TrackAndFreezeRemoteBattleParty(party, packet.BattleId, FreezeReason.Idle);

            if (foundEvent != null)
            {
                // The side rosters are stored before freezing. They give later joins, probes and
                // validation a roster to use once the MapEvent is gone. Setting finalize-allowed
                // to false and adding the event to ClientFrozenMapEvents keeps the host's event
                // from finalizing while the client fights it.
                StoreBattleSidePartyIds(packet.BattleId, foundEvent);
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(foundEvent, false);
                FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Add(foundEvent);
                DiagnosticLog.Log($"[HOST TAKEOVER] Froze host MapEvent for battleId={packet.BattleId}");
            }
            else
            {
                DiagnosticLog.Log($"[HOST TAKEOVER] No active MapEvent found for battleId={packet.BattleId} — battle may have already resolved");
            }

            // An existing player party mapping for this battle is kept. Otherwise, a single ghost
            // player party id is recorded when GetSingleGhostPlayerPartyId returns one.
            if (!_battlePlayerPartyIds.ContainsKey(packet.BattleId))
            {
                var ghostPlayerId = GetSingleGhostPlayerPartyId();
                if (!string.IsNullOrEmpty(ghostPlayerId))
                    _battlePlayerPartyIds[packet.BattleId] = ghostPlayerId;
            }

            // If no member party gave a settlement, the MapEvent is tried next. A non-empty id is
            // remembered per battle, so the release path can unfreeze the same settlement's sync.
            if (string.IsNullOrEmpty(settlementId))
                settlementId = TryInferSiegeSettlementIdFromMapEvent(foundEvent);
            if (!string.IsNullOrEmpty(settlementId))
            {
                _clientTakeoverSettlementIds[packet.BattleId] = settlementId;
                SiegeSyncBehavior.Instance?.FreezeHostSettlementSync(settlementId,
                    $"client-battle-join battleId={packet.BattleId}");
            }

            // The battle is marked as under client takeover, and its surface timestamp is set,
            // just before the accepted ack goes out.
            _clientTakeoverBattles.Add(packet.BattleId);
            ClientAiBattleJoinCoordinator.MarkSurfaceTimestamp(packet.BattleId);
            ClientAiBattleJoinCoordinator.SendClientBattleJoinAck(new ClientBattleJoinAckPacket
            {
                BattleId = packet.BattleId,
                Accepted = true,
                Reason = "accepted",
                BattleType = battleType,
                SettlementId = settlementId,
                AttackerParties = attackerRefs,
                DefenderParties = defenderRefs
            });
        }

        /// <summary>
        /// Wraps the rejection details in a JoinRejectedReporter, so TelemetryLog.SafeInvoke gets a
        /// parameterless method to call.
        /// </summary>
        private static void LogClientBattleJoinRejectedTelemetry(uint battleId,
            string reason,
            string battleType,
            string settlementId,
            BattlePartyRef[] attackerRefs,
            BattlePartyRef[] defenderRefs)
        {
            TelemetryLog.SafeInvoke(new JoinRejectedReporter
            {
                BattleId = battleId,
                Reason = reason,
                BattleType = battleType,
                SettlementId = settlementId,
                AttackerRefs = attackerRefs,
                DefenderRefs = defenderRefs
            }.ReportJoinRejected);
        }


        /// <summary>
        /// Undoes what OnClientBattleJoin set up. preserveTakeoverTracking keeps the battle listed
        /// as taken over, along with its pending adoption, pending request and sent-id entries.
        /// releaseParties set to false leaves the parties frozen. The surface timestamp, settlement
        /// freeze, frozen MapEvent entry and sim ignore are released in every call that gets past
        /// the guard.
        /// </summary>
        internal void ReleaseHostClientTakeoverFreeze(uint battleId, string reason,
            bool preserveTakeoverTracking = false, bool releaseParties = true)
        {
            // Battle id 0 is treated as "no battle" and ignored.
            if (!CoopSession.IsHost || battleId == 0)
                return;

            MapEvent frozenEvent = null;
            // Looks for the MapEvent to unfreeze through the battle's member parties. An event
            // already in ClientFrozenMapEvents wins and ends the search. Otherwise the first party
            // with any MapEvent is used. For example, with parties A (event E1, not frozen) and B
            // (event E2, frozen), E1 is remembered first, then E2 replaces it and the loop stops.
            foreach (var partyId in BattleMembership.GetPartiesOf(battleId))
            {
                MobileParty party = Campaign.Current?.MobileParties?.FirstOrDefault(candidate =>
                    string.Equals(candidate?.StringId, partyId, StringComparison.Ordinal));
                if (party?.MapEvent == null)
                    continue;

                if (FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(party.MapEvent))
                {
                    frozenEvent = party.MapEvent;
                    break;
                }

                if (frozenEvent == null)
                    frozenEvent = party.MapEvent;
            }

            // Finalize stays disallowed while the event leaves the frozen set. This release does
            // not let the event finalize by itself.
            if (frozenEvent != null)
            {
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(frozenEvent, false);
                FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Remove(frozenEvent);
            }

            // Only a settlement recorded at join time is unfrozen, and its mapping is removed so a
            // second release does not unfreeze it again.
            if (_clientTakeoverSettlementIds.TryGetValue(battleId, out var settlementId) &&
                !string.IsNullOrEmpty(settlementId))
            {
                SiegeSyncBehavior.Instance?.UnfreezeHostSettlementSync(settlementId,
                    $"client-battle-join-release battleId={battleId} reason={reason}");
                _clientTakeoverSettlementIds.Remove(battleId);
            }

            if (!preserveTakeoverTracking)
            {
                _clientTakeoverBattles.Remove(battleId);
                _pendingBattleAdoptions.Remove(battleId);
                ClientAiBattleJoinCoordinator.RemovePendingRequest(battleId);
                _sentTakeoverBattleIds.Remove(battleId);
            }
            // The surface timestamp is cleared even when tracking is preserved.
            ClientAiBattleJoinCoordinator.RemoveSurfaceTimestamp(battleId);

            // A pending ghost merge for this same battle is cancelled. One aimed at a different
            // battle is left alone.
            if (_pendingGhostMergeBattleId == battleId)
                _pendingGhostMergeBattleId = 0;

            ReleaseBattleSimIgnore(battleId);
            // releaseParties false leaves the battle's parties frozen.
            if (releaseParties)
                UnfreezeRemoteBattleParties(battleId);
            DiagnosticLog.Log($"[HOST TAKEOVER] Release cleanup complete battleId={battleId} " +
                       $"frozenEventFound={frozenEvent != null} preserveTakeoverTracking={(preserveTakeoverTracking ? 1 : 0)} " +
                       $"reason={reason}");
        }

        /// <summary>
        /// Validates the client's side roster against the host's before the host
        /// starts modifying the MapEvent.
        /// </summary>
        private bool TryValidateClientBattleJoinSnapshot(ClientBattleJoinPacket packet, MapEvent frozenEvent,
            bool requireFreshCounts,
            out string failureReason)
        {
            // Both lists below are cleaned of null or empty ids and sorted ordinally. That gives
            // the host and client lists the same order before they are compared, joined into logs
            // and hashed.
            failureReason = string.Empty;

            string[] clientAttackers = (packet.AttackerPartyIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            string[] clientDefenders = (packet.DefenderPartyIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();

            // A packet with no roster on either side and no snapshot hash is accepted without any
            // checks.
            if (clientAttackers.Length == 0 && clientDefenders.Length == 0 &&
                string.IsNullOrEmpty(packet.SnapshotHash))
            {
                return true;
            }

            // Once any roster data is present, both sides must be non-empty. For example,
            // attackers "a" with no defenders fails here.
            if (clientAttackers.Length == 0 || clientDefenders.Length == 0)
            {
                failureReason = "missing-client-side-membership " +
                                $"attackers={string.Join(",", clientAttackers)} " +
                                $"defenders={string.Join(",", clientDefenders)}";
                return false;
            }

            // A party id listed on both sides of the client roster is refused.
            if (clientAttackers.Intersect(clientDefenders, StringComparer.Ordinal).Any())
            {
                failureReason = "duplicate-client-side-membership " +
                                $"attackers={string.Join(",", clientAttackers)} " +
                                $"defenders={string.Join(",", clientDefenders)}";
                return false;
            }

            string[] hostAttackers;
            string[] hostDefenders;
            // The host roster comes from the live event when one is given. Otherwise it comes from
            // the side ids stored for this battle.
            if (frozenEvent != null)
            {
                hostAttackers = GetMapEventPartyIds(frozenEvent.AttackerSide)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                hostDefenders = GetMapEventPartyIds(frozenEvent.DefenderSide)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
            }
            else
            {
                hostAttackers = GetStoredBattleSidePartyIds(_battleAttackerPartyIds, packet.BattleId);
                hostDefenders = GetStoredBattleSidePartyIds(_battleDefenderPartyIds, packet.BattleId);
            }

            // An exact set match passes. Otherwise, the client may still pass if each of its sides
            // is a subset of the host's. For example, client attackers {a} against host {a,b} is
            // logged as an expanded roster and accepted, while client {a,c} against host {a,b}
            // fails because c is unknown to the host.
            bool membershipMatchesExactly = SetEquals(hostAttackers, clientAttackers) &&
                                            SetEquals(hostDefenders, clientDefenders);
            if (!membershipMatchesExactly)
            {
                bool clientSubsetOfHost = IsSubset(clientAttackers, hostAttackers) &&
                                          IsSubset(clientDefenders, hostDefenders);
                if (!clientSubsetOfHost)
                {
                    failureReason = "side-membership-mismatch " +
                                    $"hostAttackers={string.Join(",", hostAttackers)} clientAttackers={string.Join(",", clientAttackers)} " +
                                    $"hostDefenders={string.Join(",", hostDefenders)} clientDefenders={string.Join(",", clientDefenders)}";
                    return false;
                }

                DiagnosticLog.Log($"[HOST TAKEOVER] ClientBattleJoinSnapshot stale battleId={packet.BattleId} " +
                           "reason=side-membership-expanded " +
                           $"hostAttackers={string.Join(",", hostAttackers)} clientAttackers={string.Join(",", clientAttackers)} " +
                           $"hostDefenders={string.Join(",", hostDefenders)} clientDefenders={string.Join(",", clientDefenders)}; " +
                           "sending authoritative ack roster");
            }

            // Healthy counts are always taken from the host's roster, not the client's. So when
            // the host's side has grown, the client's count can differ and the mismatch is only
            // logged unless requireFreshCounts is set.
            int hostAttackerHealthy = GetHealthyCountForPartyIds(hostAttackers);
            int hostDefenderHealthy = GetHealthyCountForPartyIds(hostDefenders);
            if (packet.AttackerHealthyCount != hostAttackerHealthy ||
                packet.DefenderHealthyCount != hostDefenderHealthy)
            {
                string healthReason = "healthy-count-mismatch " +
                                     $"hostAttackers={hostAttackerHealthy} " +
                                     $"clientAttackers={packet.AttackerHealthyCount} " +
                                     $"hostDefenders={hostDefenderHealthy} clientDefenders={packet.DefenderHealthyCount}";
                if (requireFreshCounts)
                {
                    failureReason = healthReason;
                    return false;
                }

                DiagnosticLog.Log($"[HOST TAKEOVER] ClientBattleJoinSnapshot stale battleId={packet.BattleId} " +
                           $"reason={healthReason}; sending authoritative ack roster");
            }

            // The hash is built only from host data. A client whose roster was accepted as a
            // subset will usually mismatch here, which counts as a failure only when fresh counts
            // are required. A null client hash is compared as an empty string.
            string hostHash = BuildBattleJoinSnapshotHash(hostAttackers, hostDefenders,
                hostAttackerHealthy, hostDefenderHealthy);
            if (!string.Equals(packet.SnapshotHash ?? string.Empty, hostHash, StringComparison.Ordinal))
            {
                string hashReason = $"snapshot-hash-mismatch host={hostHash} client={packet.SnapshotHash ?? ""}";
                if (requireFreshCounts)
                {
                    failureReason = hashReason;
                    return false;
                }

                DiagnosticLog.Log($"[HOST TAKEOVER] ClientBattleJoinSnapshot stale battleId={packet.BattleId} " +
                           $"reason={hashReason}; sending authoritative ack roster");
            }

            // Reaching here means the snapshot is accepted. The log records the host's roster,
            // counts and hash, which are the authoritative values.
            DiagnosticLog.Log($"[HOST TAKEOVER] ClientBattleJoinSnapshot accepted battleId={packet.BattleId} " +
                       $"attackers={string.Join(",", hostAttackers)} defenders={string.Join(",", hostDefenders)} " +
                       $"attackerHealthy={hostAttackerHealthy} defenderHealthy={hostDefenderHealthy} hash={hostHash}");
            return true;
        }

        /// <summary>
        /// Compares two id lists as ordinal sets. Order and duplicates are ignored, and null counts
        /// as empty, so {"a","a"} equals {"a"}.
        /// </summary>
        private static bool SetEquals(string[] left, string[] right)
        {
            return new HashSet<string>(left ?? Array.Empty<string>(), StringComparer.Ordinal)
                .SetEquals(right ?? Array.Empty<string>());
        }

        /// <summary>
        /// True when every item of subset appears in superset under ordinal comparison. A null or
        /// empty subset is always a subset.
        /// </summary>
        private static bool IsSubset(string[] subset, string[] superset)
        {
            var supersetSet = new HashSet<string>(superset ?? Array.Empty<string>(), StringComparer.Ordinal);
            return (subset ?? Array.Empty<string>()).All(item => supersetSet.Contains(item));
        }

        /// <summary>
        /// Host receives the battle outcome from the client that fought it,
        /// applies it and cleans up.
        /// </summary>
        private void ApplyClientTakeoverResult(BattleResultPacket result)
        {
            DiagnosticLog.Log($"[HOST TAKEOVER] ApplyClientTakeoverResult: battleId={result.BattleId} " +
                       $"outcomes={result.Parties?.Length ?? 0}");

            // Finalize is allowed only while the client's outcomes are applied. The finally block
            // turns it off again even if applying throws, so the event cannot be left finalizable.
            var takeoverState = PrepareHostTakeoverCleanup(result);
            FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(
                takeoverState.mapEvent, true);
            try
            {
                ApplyBattleResultOutcomes(result, takeoverState);
            }
            finally
            {
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(
                    takeoverState.mapEvent, false);
            }

            // After the outcomes are applied, the event leaves the frozen set. The finalize flag
            // is cleared once more before removal.
            if (takeoverState.mapEvent != null)
            {
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(
                    takeoverState.mapEvent, false);
                FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Remove(takeoverState.mapEvent);
            }

            // The three counts come from PrepareHostTakeoverCleanup and are logged under the
            // labels detached, applied and skipped.
            DiagnosticLog.Log($"[HOST TAKEOVER] Cleanup complete battleId={result.BattleId} " +
                       $"frozenEventFound={takeoverState.mapEvent != null} detached={takeoverState.attackerCount} " +
                       $"applied={takeoverState.defenderCount} skipped={takeoverState.roundCount}");

            // Cleanup runs in this order: release the sim ignore, unfreeze the parties, clear
            // lifecycle state, then drop membership.
            ReleaseBattleSimIgnore(result.BattleId);
            UnfreezeRemoteBattleParties(result.BattleId);
            ClearRemoteBattleLifecycleState(result.BattleId, true);
            BattleMembership.RemoveBattle(result.BattleId);
            // The probe is recorded after cleanup, so the party count and both flags show what
            // remains once RemoveBattle and the lifecycle clear have run.
            ClientAiBattleJoinCoordinator.RecordProbe(result.BattleId,
                takeoverState.mapEvent != null,
                takeoverState.attackerCount,
                takeoverState.defenderCount,
                takeoverState.roundCount,
                BattleMembership.GetPartiesOf(result.BattleId).Count(),
                _clientTakeoverBattles.Contains(result.BattleId),
                takeoverState.mapEvent != null &&
                FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(takeoverState.mapEvent));
        }

        /// <summary>
        /// Handles a partial result by releasing the client takeover freeze
        /// while keeping the takeover tracking.
        /// </summary>
        private void ApplyClientTakeoverPartialResult(BattleResultPacket result)
        {
            DiagnosticLog.Log($"[HOST TAKEOVER] ApplyClientTakeoverPartialResult: battleId={result.BattleId} " +
                       $"outcomes={result.Parties?.Length ?? 0}");
            // Parties are unfrozen and the MapEvent leaves the frozen set, but the battle stays
            // tracked as a client takeover, so later packets for it still find that state.
            ReleaseHostClientTakeoverFreeze(result.BattleId,
                "partial-result",
                preserveTakeoverTracking: true);
        }

        /// <summary>
        /// The host broadcasts to all clients on the reliable ordered channel, and a client sends
        /// to the host. When the session is neither host nor client, the data is dropped.
        /// </summary>
        private static void SendOrderedBattlePacket(byte[] data)
        {
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliableOrdered(data);
            else if (CoopSession.IsClient)
                CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Returns false with all counts zero when no behavior instance exists. Otherwise it
        /// reports the out-of-order battle-end counters and the number still pending.
        /// </summary>
        internal static bool TryGetLifecycleDiagnostics(out int outOfOrderObserved, out int outOfOrderRecovered, out int outOfOrderPending)
        {
            if (Instance == null)
            {
                outOfOrderObserved = 0;
                outOfOrderRecovered = 0;
                outOfOrderPending = 0;
                return false;
            }

            outOfOrderObserved = Instance._outOfOrderBattleEndObservedCount;
            outOfOrderRecovered = Instance._outOfOrderBattleEndRecoveredCount;
            outOfOrderPending = Instance._outOfOrderBattleEnds.Count;
            return true;
        }

        /// <summary>
        /// Collects everything the probe needs about one battle. Each out value is set to a default
        /// first, so callers get defined values even when the method returns false.
        /// </summary>
        internal static bool TryGetBattleJoinProbeSideSnapshot(uint battleId,
            out string[] attackerPartyIds,
            out string[] defenderPartyIds,
            out string adoptionLatchState,
            out string remoteGuardReason,
            out int prematureNoWinnerFinalizations)
        {
            attackerPartyIds = Array.Empty<string>();
            defenderPartyIds = Array.Empty<string>();
            adoptionLatchState = "inactive";
            remoteGuardReason = "";
            prematureNoWinnerFinalizations = 0;
            if (Instance == null)
                return false;

            attackerPartyIds = GetStoredBattleSidePartyIds(Instance._battleAttackerPartyIds, battleId);
            defenderPartyIds = GetStoredBattleSidePartyIds(Instance._battleDefenderPartyIds, battleId);
            // If the battle has no entry, TryGetValue leaves the count at 0.
            Instance._clientTakeoverPrematureNoWinnerFinalizations.TryGetValue(battleId, out prematureNoWinnerFinalizations);
            if (Instance._pendingBattleAdoptions.TryGetValue(battleId, out var adoptionLatch))
            {
                // The adoption latch fields are printed under the labels kind, allow, reentry and
                // blocked, next to the matching latch members. Participant ids are sorted
                // ordinally.
                adoptionLatchState =
                    $"kind={adoptionLatch.Session};ageSec={(DateTime.UtcNow - adoptionLatch.StartTime).TotalSeconds:0.###};" +
                    $"allow={adoptionLatch.RoundCount};reentry={adoptionLatch.LastRound};" +
                    $"blocked={adoptionLatch.TurnCount};" +
                    $"parties={string.Join(",", adoptionLatch.ParticipantIds.OrderBy(id => id, StringComparer.Ordinal))}";
            }

            // Takes the reason from the first member party whose remote-authority guard points at
            // this same battle. Guards tied to other battles are skipped.
            foreach (var partyId in BattleMembership.GetPartiesOf(battleId))
            {
                if (!Instance.ShouldPreserveClientRemoteAuthorityBattleTracking(
                        partyId, out var guardBattleId, out var reason))
                    continue;
                if (guardBattleId != battleId)
                    continue;

                remoteGuardReason = reason;
                break;
            }

            // True when a stored roster exists for either side.
            return attackerPartyIds.Length > 0 || defenderPartyIds.Length > 0;
        }

        /// <summary>
        /// Builds the detail string; applied is always reported as false. The return value is true
        /// whenever an instance exists and the battle id is non-zero.
        /// </summary>
        internal static bool TryBuildClientTakeoverResultProbeFallback(uint battleId, out bool applied, out string detail)
        {
            applied = false;
            detail = "instance=missing";
            if (Instance == null || battleId == 0)
                return false;

            // Counts the member parties whose current MapEvent is still in ClientFrozenMapEvents.
            var parties = BattleMembership.GetPartiesOf(battleId).ToArray();
            int frozenTracked = 0;
            foreach (var partyId in parties)
            {
                var party = FindMobilePartyById(partyId);
                if (party?.MapEvent != null &&
                    FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(party.MapEvent))
                {
                    frozenTracked++;
                }
            }

            detail = $"applied=0;tracked={parties.Length};" +
                     $"takeoverActive={(Instance._clientTakeoverBattles.Contains(battleId) ? 1 : 0)};" +
                     $"frozenTracked={frozenTracked}";
            return true;
        }

        /// <summary>
        /// A ghost counts as in peace grace only when its ignore reasons include the Verified flag.
        /// </summary>
        internal static bool IsGhostInPeaceGrace(string ghostStringId)
        {
            return Instance != null && Instance._ignoreReasons.TryGetValue(ghostStringId, out var reason) && (reason & IgnoreReason.Verified) != 0;
        }

        /// <summary>
        /// Any one of the Hosted, Remote or Verified flags protects the ghost. A ghost with no
        /// ignore entry, or no behavior instance, is unprotected.
        /// </summary>
        internal static bool IsGhostProtectedFromEncounter(string ghostStringId)
        {
            return Instance != null &&
                   Instance._ignoreReasons.TryGetValue(ghostStringId, out var reason) &&
                   (reason & (IgnoreReason.Hosted | IgnoreReason.Remote | IgnoreReason.Verified)) != 0;
        }

        /// <summary>
        /// Only clients apply encounter requests. A request that cannot run yet is logged and
        /// deferred instead of dropped.
        /// </summary>
        internal void ApplyEncounterRequest(EncounterRequestPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            if (!CanApplyNormalEncounterRequestNow(packet, out string deferReason))
            {
                LogClientEncounterFlow("defer-before-apply", packet, deferReason);
                DeferClientEncounterRequest(packet, deferReason);
                return;
            }

            ApplyEncounterRequestNow(packet);
        }

        /// <summary>
        /// Carries a rejected join request's details into TelemetryLog.SafeInvoke.
        /// </summary>
        private sealed class JoinRejectedReporter
        {
            /// <summary>
            /// The fields hold copies of the arguments given to
            /// LogClientBattleJoinRejectedTelemetry, so ReportJoinRejected can run with no
            /// parameters.
            /// </summary>
            public uint BattleId;
            public string Reason;
            public string BattleType;
            public string SettlementId;
            public BattlePartyRef[] AttackerRefs;
            public BattlePartyRef[] DefenderRefs;

            /// <summary>
            /// Null reason, type and settlement are logged as empty or "none". The party lists are
            /// taken from the refs through GetPacketPartyIds.
            /// </summary>
            public void ReportJoinRejected()
            {
                DiagnosticLog.Info(
                    $"[BATTLE JOIN] Rejected battleId={BattleId} reason={Reason ?? string.Empty} " +
                    $"type={BattleType ?? "none"} settlement={ValueOrNone(SettlementId)} " +
                    "attackers=" + string.Join(",", GetPacketPartyIds(AttackerRefs)) + " " +
                    "defenders=" + string.Join(",", GetPacketPartyIds(DefenderRefs)));
            }
        }
    }
}
