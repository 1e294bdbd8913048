/*
 * Tracks campaign map events for co-op battle sync. When an event starts, it assigns a battle id
 * and either sends the start to peers at once or defers it. When an event ends, it builds and
 * sends a result and an end packet, then clears its tracking. Per-event state lives in _battleIds,
 * _pendingLocalBattleStarts and _pendingDecisionBubbles, keyed by MapEvent; per-battle state lives
 * in _pending and BattleMembership, keyed by battle id, and each end path clears some of both.
 * Host takeover cleanup detaches tracked parties from a frozen event and records which ones
 * failed; ShouldApplyHostTakeoverOutcome reads that record when deciding per party whether a
 * result applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Patches;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Builds the cleanup context for a host takeover result. It snapshots the parties
        /// BattleMembership tracks for the battle id and finds a map event they sit in. It then
        /// allows that event to finalize and detaches every tracked party still inside it. If no
        /// tracked party is in any map event, it returns with mapEvent null and only the announced
        /// ids filled.
        /// </summary>
        private HostTakeoverCleanupContext PrepareHostTakeoverCleanup(
            BattleResultPacket result)
        {
            HostTakeoverCleanupContext context = new HostTakeoverCleanupContext { battleId = result.BattleId };
            // Ids are copied into the context's own collection, so the loops below and later
            // callers read this snapshot instead of BattleMembership.
            foreach (string trackedPartyId in BattleMembership.GetPartiesOf(result.BattleId))
            {
                context.announcedParties.Add(trackedPartyId);
            }
            // First pass prefers a frozen event: the first tracked party whose map event is in
            // ClientFrozenMapEvents decides it.
            foreach (string trackedPartyId in context.announcedParties)
            {
                // Each lookup scans all mobile parties by StringId; a null Campaign.Current yields
                // null and the id is skipped.
                MobileParty trackedResultParty = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == trackedPartyId);
                if (trackedResultParty?.MapEvent != null &&
                    FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(trackedResultParty.MapEvent))
                {
                    context.mapEvent = trackedResultParty.MapEvent;
                    break;
                }
            }
            // Fallback pass: if no tracked party is in a frozen event, the first tracked party in
            // any map event supplies the event.
            if (context.mapEvent == null)
            {
                foreach (string trackedPartyId in context.announcedParties)
                {
                    MobileParty trackedResultParty = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == trackedPartyId);
                    if (trackedResultParty?.MapEvent != null)
                    {
                        context.mapEvent = trackedResultParty.MapEvent;
                        break;
                    }
                }
            }

            DiagnosticLog.Write(
                $"[HOST TAKEOVER] Cleanup start battleId={result.BattleId} " +
                $"frozenEventFound={context.mapEvent != null} trackedPartyCount={context.announcedParties.Count}");
            if (context.mapEvent == null)
            {
                return context;
            }
            DiagnosticLog.Write(
                $"[HOST TAKEOVER] Cleanup frozen-event pre-detach battleId={result.BattleId} " +
                DescribeMapEventCleanupState(context.mapEvent));
            // Finalize is turned on before detaching. On success it stays on; if the detach loop
            // throws, the catch turns it back off before rethrowing.
            FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(
                context.mapEvent,
                true);
            // Removing the event from the three per-event maps means OnMapEventEnded finds no
            // battle id for it and returns without sending a result or end packet.
            _battleIds.Remove(context.mapEvent);
            _pendingLocalBattleStarts.Remove(context.mapEvent);
            _pendingDecisionBubbles.Remove(context.mapEvent);
            try
            {
                // Ordinal ordering makes the detach order independent of set order; e.g. ids "b"
                // and "A" run as "A" then "b", because 'A' (65) sorts below 'b' (98).
                foreach (string adoptedPartyId in context.announcedParties.OrderBy(id => id, StringComparer.Ordinal))
                {
                    MobileParty adoptedParty = Campaign.Current?.MobileParties
                        .FirstOrDefault(p => p.StringId == adoptedPartyId);
                    if (adoptedParty == null)
                    {
                        DiagnosticLog.Write(
                            $"[HOST TAKEOVER] Cleanup detach skip battleId={result.BattleId} " +
                            $"party={adoptedPartyId} reason=party-missing");
                        continue;
                    }
                    // Parties already out of this event, or in another one, are logged and put in
                    // neither completedParties nor the detach count.
                    if (adoptedParty.MapEvent != context.mapEvent)
                    {
                        DiagnosticLog.Write(
                            $"[HOST TAKEOVER] Cleanup detach skip battleId={result.BattleId} " +
                            $"party={adoptedParty.StringId} reason=not-in-frozen-event " +
                            $"mapEvent={(adoptedParty.MapEvent != null)}");
                        continue;
                    }

                    DiagnosticLog.Write(
                        $"[HOST TAKEOVER] Cleanup detach attempt battleId={result.BattleId} " +
                        $"party={adoptedParty.StringId} " +
                        $"mapEventSide={(adoptedParty.Party.MapEventSide != null)}");
                    try
                    {
                        // Clearing MapEventSide takes the party out of the event; the MapEvent
                        // check below confirms whether that worked.
                        adoptedParty.Party.MapEventSide = null;
                        adoptedParty.Party.SetVisualAsDirty();
                    }
                    catch (Exception ex)
                    {
                        // A party whose detach threw goes into completedParties, the same set used
                        // for parties still attached after detach. ShouldApplyHostTakeoverOutcome
                        // maps membership in that set to "takeover-detach-failed".
                        context.completedParties.Add(adoptedParty.StringId);
                        DiagnosticLog.Write(
                            $"[HOST TAKEOVER] Cleanup detach failed battleId={result.BattleId} " +
                            $"party={adoptedParty.StringId} ex={ex.Message}");
                        continue;
                    }

                    if (adoptedParty.MapEvent == null)
                    {
                        // attackerCount is incremented for every successfully detached party,
                        // whatever side it was on.
                        context.attackerCount++;
                        DiagnosticLog.Write(
                            $"[HOST TAKEOVER] Cleanup detach result battleId={result.BattleId} " +
                            $"party={adoptedParty.StringId} detached=True");
                        continue;
                    }

                    // The party is still in an event after its side was cleared, so it is treated
                    // like a failed detach.
                    context.completedParties.Add(adoptedParty.StringId);
                    DiagnosticLog.Write(
                        $"[HOST TAKEOVER] Cleanup detach result battleId={result.BattleId} " +
                        $"party={adoptedParty.StringId} detached=False " +
                        "mapEventStillActive=True");
                }
            }
            catch
            {
                // Bare catch: finalize is disallowed again so the event returns to its frozen
                // state, then the original exception is rethrown unchanged.
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(
                    context.mapEvent,
                    false);
                throw;
            }
            DiagnosticLog.Write(
                $"[HOST TAKEOVER] Cleanup frozen-event post-detach battleId={result.BattleId} " +
                DescribeMapEventCleanupState(context.mapEvent));
            return context;
        }

        /// <summary>
        /// Builds a one-line log summary of an event's finalize state, winner, side counts and
        /// involved party ids. For example, involved parties with ids p1 and p2, plus one without a
        /// mobile party, give "involved=p1,p2"; an empty list gives "involved=none".
        /// </summary>
        private static string DescribeMapEventCleanupState(MapEvent mapEvent)
        {
            if (mapEvent == null)
            {
                return "mapEvent=null";
            }
            string involvedParties;
            // Reading the involved list is guarded; if it throws, the summary shows "unavailable:"
            // plus the exception type name instead of failing the log call.
            try
            {
                involvedParties = string.Join(
                    ",",
                    (mapEvent.InvolvedParties ?? Enumerable.Empty<TaleWorlds.CampaignSystem.Party.PartyBase>())
                        .Select(p => p?.MobileParty?.StringId)
                        .Where(id => !string.IsNullOrEmpty(id))
                        .ToList());
                if (string.IsNullOrEmpty(involvedParties))
                {
                    involvedParties = "none";
                }
            }
            catch (Exception ex)
            {
                involvedParties = "unavailable:" + ex.GetType().Name;
            }
            return
                $"mapEvent={mapEvent.StringId} type={mapEvent.EventType} " +
                $"finalized={mapEvent.IsFinalized} " +
                $"battleState={mapEvent.BattleState} winner={mapEvent.WinningSide} " +
                $"hasWinner={mapEvent.HasWinner} " +
                DescribeSideCounts("attackerSide", mapEvent.AttackerSide) + " " +
                DescribeSideCounts("defenderSide", mapEvent.DefenderSide) + " " +
                "involved=" + involvedParties;
        }

        /// <summary>
        /// Decides whether one party's outcome in a host takeover result may be applied, filling
        /// three out strings for logging. Off-host or with a null party it returns true with "ok".
        /// Otherwise it rejects, in order: player-controlled parties given a non-player outcome,
        /// inactive parties, parties still in the frozen event, parties failing the battle-level
        /// check, and parties still in any map event.
        /// </summary>
        private bool ShouldApplyHostTakeoverOutcome(
            uint resultBattleId,
            BattlePartyOutcome outcome,
            MobileParty party,
            HostTakeoverCleanupContext context,
            out string reason,
            out string activeTrackedBattles,
            out string activeMapEventBattleId)
        {
            reason = "ok";
            activeTrackedBattles = "none";
            activeMapEventBattleId = "none";
            if (!CoopSession.IsHost || party == null)
            {
                return true;
            }

            uint resolvedBySyntheticId;
            uint resolvedByMapEventId;
            // Only the map-event-resolved id is copied to an out value; 0 means no tracked battle
            // was found through the party's map event.
            IReadOnlyList<uint> activeBattles = GetActiveTrackedBattlesForParty(
                party,
                out resolvedBySyntheticId,
                out resolvedByMapEventId);
            activeTrackedBattles = activeBattles.Count > 0
                ? string.Join(",", activeBattles)
                : "none";
            if (resolvedByMapEventId != 0u)
            {
                activeMapEventBattleId = resolvedByMapEventId.ToString();
            }

            bool isMain = ReferenceEquals(party, MobileParty.MainParty);
            bool isGhost = CoopSession.GhostPartyIds.Contains(party.StringId);
            // An outcome whose Party is not flagged IsPlayerParty is never applied to the host's
            // main party or to a ghost party.
            if (!outcome.Party.IsPlayerParty && (isMain || isGhost))
            {
                reason = isMain ? "local-main-party" : "ghost-party";
                return false;
            }
            if (!party.IsActive)
            {
                reason = "inactive-party";
                return false;
            }
            // Parties in completedParties report "takeover-detach-failed". Parties still in the
            // frozen event but never attempted, such as ones not in announcedParties, report
            // "takeover-still-in-frozen-map-event".
            if (context.mapEvent != null && ReferenceEquals(party.MapEvent, context.mapEvent))
            {
                reason = context.completedParties.Contains(party.StringId)
                    ? "takeover-detach-failed"
                    : "takeover-still-in-frozen-map-event";
                activeMapEventBattleId = resultBattleId.ToString();
                return false;
            }
            // Destroyed and surviving outcomes use separate checks. Both overwrite all three out
            // values, so the defaults set above do not survive past this point.
            bool resultApplies = outcome.IsDestroyed
                ? ShouldApplyHostDestroyedOutcome(
                    resultBattleId,
                    party,
                    out reason,
                    out activeTrackedBattles,
                    out activeMapEventBattleId)
                : ShouldApplyResolvedBattleOutcome(
                    resultBattleId,
                    party,
                    out reason,
                    out activeTrackedBattles,
                    out activeMapEventBattleId);
            if (!resultApplies)
            {
                return false;
            }
            // A party that passes the battle check but is now inside any map event is still
            // rejected. If no event battle id was resolved, the result's own id is reported.
            if (party.MapEvent != null)
            {
                reason = "takeover-party-still-in-active-map-event";
                if (activeMapEventBattleId == "none")
                {
                    activeMapEventBattleId = resultBattleId.ToString();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs when a campaign map event starts. It drops the event when the session is inactive,
        /// during a native single-player battle, for raid-private events, for merged siege assaults
        /// and, on a client, for associated contexts. Otherwise it assigns a battle id and starts
        /// or defers the battle start.
        /// </summary>
        private void OnMapEventStarted(MapEvent mapEvent, PartyBase attackerParty, PartyBase defenderParty)
        {
            if (!CoopSession.IsActive)
            {
                return;
            }
            if (mapEvent == null)
            {
                return;
            }

            if (CoopSession.InSpNativeBattle)
            {
                DiagnosticLog.Write(
                    "[BATTLE SYNC] suppress OnMapEventStarted while InSpNativeBattle " +
                    $"role={(CoopSession.IsHost ? "HOST" : "CLIENT")} " +
                    $"mapEvent={mapEvent.StringId}");
                return;
            }

            // Raid-private: do not synthesize a participant battle from the raid encounter.
            var raidBattleSupp = RaidSyncBehavior.Instance;
            if (raidBattleSupp?.ShouldSuppressRaidBattleSync(mapEvent) == true)
            {
                DiagnosticLog.Write(
                    "[RAID] " + (CoopSession.IsHost ? "Host" : "Client") +
                    ": suppress raid map-event start from battle sync " +
                    "mapEvent=" + mapEvent.StringId +
                    " settlement=" + (mapEvent.MapEventSettlement?.StringId ?? "none"));
                return;
            }
            // An active classification marks a merged siege assault start; the event is left
            // untracked with no battle id.
            BattleSideInfo participation = ClassifyLocalConflictParticipation(mapEvent);
            if (participation.IsActive)
            {
                DiagnosticLog.Write(
                    "[MERGED SIEGE] Client: ignored local merged siege assault start " +
                    $"settlement={participation.Name} " +
                    $"mapEvent={mapEvent.StringId} " +
                    $"context={participation.Side} reason=host-authority-waiting");
                return;
            }
            // On a client, a classification whose Side is BattleSide.End is also left untracked
            // and gets no battle id.
            if (CoopSession.IsClient && participation.Side == BattleSide.End)
            {
                DiagnosticLog.Write(
                    "[CLIENT ARMY] Ignored associated local map-event start " +
                    $"mapEvent={mapEvent.StringId} " +
                    $"settlement={ValueOrNone(participation.Name)} " +
                    $"context={participation.Side} reason=await-host-authority");
                return;
            }
            // IsHidden is what the start log records as player=. A client tracks only events where
            // it is true; the host tracks every event that reaches this point.
            bool local = participation.IsHidden;
            if (!local && !CoopSession.IsHost)
            {
                return;
            }

            // Ids advance by two and the new value is both stored and used; e.g. a sequence of 6
            // yields battle id 8 and leaves the sequence at 8.
            uint battleId = _battleSequence += 2u;
            if (local)
            {
                // Adoption runs with the new id before the id is recorded in _battleIds.
                TryAdoptPendingRemoteBattleIntoLocal(mapEvent, battleId);
            }
            _battleIds[mapEvent] = battleId;
            string ownRole = CoopSession.IsHost ? "HOST" : "CLIENT";
            DiagnosticLog.Write(
                $"[{ownRole}] OnMapEventStarted id={battleId} player={local} " +
                $"direct={participation.IsLeader} context={participation.Side} " +
                $"settlement={ValueOrNone(participation.Name)}");
            if (local)
            {
                LogBattleLifecycleVerbose(ownRole + ":OnMapEventStarted", battleId, mapEvent);
                // Local starts are held in _pendingLocalBattleStarts, so the packet can include
                // joiners added after this callback. OnMapEventEnded flushes the start if it is
                // still pending; non-local starts are sent immediately below.
                _pendingLocalBattleStarts[mapEvent] = battleId;
                ArmPendingDecisionBubble(mapEvent, battleId, "OnMapEventStarted");
                DiagnosticLog.Write(
                    $"[{ownRole}] OnMapEventStarted id={battleId}: deferring local BattleStart until nearby joiners have been added");
            }
            else
            {
                SendLocalBattleStart(mapEvent, battleId, "OnMapEventStarted");
            }

            // ----------------------------------------------------------------------
            // HOST: Case B — any pending client-takeover ghost merge consumed
            // ----------------------------------------------------------------------
            if (CoopSession.IsHost && _pendingGhostMergeBattleId != 0u
                && mapEvent.IsPlayerMapEvent)
            {
                // A pending ghost merge is consumed by the next player map event on the host, but
                // only within ten seconds of being armed; e.g. one armed 12.5 s earlier is
                // discarded.
                var ageSec = (DateTime.UtcNow - _pendingGhostMergeArmedUtc).TotalSeconds;
                if (ageSec > 10.0)
                {
                    DiagnosticLog.Write(
                        $"[HOST MERGE] Case B: discarding stale pending merge " +
                        $"clientBattle={_pendingGhostMergeBattleId} age={ageSec:F1}s");
                    _pendingGhostMergeBattleId = 0u;
                }
                else
                {
                    DiagnosticLog.Write(
                        $"[HOST MERGE] Case B: consuming pending merge " +
                        $"clientBattle={_pendingGhostMergeBattleId} age={ageSec:F1}s " +
                        $"battle={battleId}; calling TryAddGhostToMapEvent.");
                    // The pending id is zeroed before the add calls, so one armed merge is
                    // consumed by at most one map event; the saved copy feeds the enemy and
                    // friendly party adds.
                    uint consumedMergeId = _pendingGhostMergeBattleId;
                    _pendingGhostMergeBattleId = 0u;
                    bool mainAdded = TryAddGhostToMapEvent(mapEvent, battleId);
                    TryAddPendingTakeoverEnemyPartiesToMapEvent(
                        mapEvent, battleId, consumedMergeId);
                    TryAddPendingTakeoverFriendlyPartiesToMapEvent(
                        mapEvent, battleId, consumedMergeId);
                    DiagnosticLog.Write(
                        $"[HOST MERGE] Case B: TryAddGhostToMapEvent result={mainAdded}");
                }
            }

            // Same-army and merged-siege participation are attempted only by the host, and only
            // for locally involved events.
            if (CoopSession.IsHost && local)
            {
                TryActivateSameArmyPlayerParticipation(mapEvent, battleId);
                TryActivateMergedSiegeParticipation(mapEvent, battleId);
            }
        }

        /// <summary>
        /// Runs when a map event ends. Only events holding a battle id from OnMapEventStarted are
        /// handled; events whose id was removed by earlier cleanup return quietly. A client whose
        /// remote battle was already finalized only drops local tracking. A host can suppress a
        /// finalized hideout whose start was never sent. Otherwise a deferred start is sent first,
        /// so it precedes the result and end packets for the same id.
        /// </summary>
        private void OnMapEventEnded(MapEvent mapEvent)
        {
            if (!CoopSession.IsActive)
            {
                return;
            }
            if (mapEvent == null)
            {
                return;
            }

            // Raid-private map event ended locally -> do not send BattleEndPacket.
            var raidBattleSupp = RaidSyncBehavior.Instance;
            if (raidBattleSupp?.ShouldSuppressRaidBattleSync(mapEvent) == true)
            {
                DiagnosticLog.Write(
                    "[RAID] " + (CoopSession.IsHost ? "Host" : "Client") +
                    ": suppress raid map-event end from battle sync " +
                    "mapEvent=" + mapEvent.StringId +
                    " settlement=" + (mapEvent.MapEventSettlement?.StringId ?? "none"));
                return;
            }
            if (!_battleIds.TryGetValue(mapEvent, out uint battleId))
            {
                return;
            }

            if (ClassifyLocalConflictParticipation(mapEvent).IsHidden)
            {
                LogBattleLifecycleVerbose(
                    (CoopSession.IsHost ? "HOST" : "CLIENT") + ":OnMapEventEnded",
                    battleId,
                    mapEvent);
            }
            if (CoopSession.IsClient && _finalizedRemoteBattles.Contains(battleId))
            {
                CleanupLocalBattleAfterRemoteFinalize(mapEvent, battleId, "OnMapEventEnded");
                return;
            }
            if (ShouldSuppressFinalizedPendingHideoutLifecycle(mapEvent, battleId, "OnMapEventEnded"))
            {
                return;
            }

            SendLocalBattleStartIfPending(mapEvent, battleId, "OnMapEventEnded");
            CompleteLocalBattle(mapEvent, battleId, "OnMapEventEnded");
        }

        /// <summary>
        /// Host-only check that returns true only when all five conditions hold: the event exists,
        /// it is a hideout, its start is still pending, and it is finalized. In that case every
        /// piece of tracking for the id is dropped and nothing is sent, because peers never
        /// received a start for it.
        /// </summary>
        private bool ShouldSuppressFinalizedPendingHideoutLifecycle(
            MapEvent mapEvent, uint battleId, string source)
        {
            if (!CoopSession.IsHost) return false;
            if (mapEvent == null) return false;
            if (mapEvent.EventType != MapEvent.BattleTypes.Hideout) return false;
            if (!_pendingLocalBattleStarts.ContainsKey(mapEvent)) return false;
            if (!mapEvent.IsFinalized) return false;

            _battleIds.Remove(mapEvent);
            _pendingLocalBattleStarts.Remove(mapEvent);
            _pendingDecisionBubbles.Remove(mapEvent);
            _pending.Remove(battleId);
            BattleMembership.RemoveBattle(battleId);
            bool clearedMergedClient = false;
            // Merged client state is cleared only when it belongs to this battle id.
            if (_mergedClientParticipating && _mergedClientBattleId == battleId)
            {
                ClearMergedClientBattleState();
                clearedMergedClient = true;
            }

            DiagnosticLog.Write(
                $"[HOST] Suppressed finalized pending hideout lifecycle id={battleId} " +
                "source=" + source + " settlement=" + ValueOrNone(GetBattleStartSettlementId(mapEvent)) + " " +
                $"winner={mapEvent.WinningSide} hasWinner={mapEvent.HasWinner} finalized={mapEvent.IsFinalized} " +
                $"clearedMergedClient={clearedMergedClient}");
            LogBattleLifecycleVerbose("HOST:SuppressFinalizedPendingHideout:" + source, battleId, mapEvent);
            return true;
        }

        /// <summary>
        /// Client path for an event whose battle the host already finalized: per-event maps and
        /// _pending are cleared, and no result or end packet is sent for the id.
        /// </summary>
        private void CleanupLocalBattleAfterRemoteFinalize(
            MapEvent mapEvent, uint battleId, string source)
        {
            _battleIds.Remove(mapEvent);
            _pendingLocalBattleStarts.Remove(mapEvent);
            _pendingDecisionBubbles.Remove(mapEvent);
            _pending.Remove(battleId);

            DiagnosticLog.Write(
                $"[CLIENT] LocalMapEventEndedAfterRemoteFinalize battleId={battleId} " +
                $"source={source} skippedLocalComplete=True");
            if (ClassifyLocalConflictParticipation(mapEvent).IsHidden)
            {
                LogBattleLifecycleVerbose(
                    "CLIENT:LocalMapEventEndedAfterRemoteFinalize:" + source,
                    battleId,
                    mapEvent);
            }
        }

        /// <summary>
        /// Completes a locally ended battle. It clears per-event tracking, then handles two client
        /// early exits: a committed takeover with no winner, and a battle awaiting host takeover.
        /// Otherwise it builds and sends the result, destroys parties marked destroyed on clients,
        /// releases freezes and per-battle state, sends the end packet and notifies siege sync.
        /// </summary>
        private void CompleteLocalBattle(MapEvent mapEvent, uint battleId, string source)
        {
            // A committed client takeover with no winner sends only a partial result and returns
            // before any tracking is removed, so the event keeps its battle id.
            if (CoopSession.IsClient && ClientAiBattleJoinCoordinator.IsCommitted(battleId)
                && !mapEvent.HasWinner)
            {
                bool partialSent =
                    TrySendCommittedClientTakeoverPartialResult(
                        mapEvent, source + ":no-winner-local-complete");
                DiagnosticLog.Write(
                    $"[CLIENT TAKEOVER] Suppressed normal local completion for no-winner takeover " +
                    $"battleId={battleId} source={source} partialSent={(partialSent ? 1 : 0)} " +
                    $"winner={mapEvent.WinningSide} finalized={mapEvent.IsFinalized}");
                return;
            }
            _battleIds.Remove(mapEvent);
            _pendingLocalBattleStarts.Remove(mapEvent);
            _pendingDecisionBubbles.Remove(mapEvent);
            BattleSideInfo participation =
                ClassifyLocalConflictParticipation(mapEvent);
            // Set when a client ends a committed takeover battle with a winner; it triggers
            // releasing the local takeover freeze and the remote lifecycle state further down.
            bool takeoverDefenderWon =
                CoopSession.IsClient &&
                mapEvent.HasWinner &&
                ClientAiBattleJoinCoordinator.IsCommitted(battleId);
            // Counts no-winner finalizations per battle while an adoption is pending in its
            // default session state; e.g. the first occurrence stores 1.
            if (CoopSession.IsClient &&
                _pendingBattleAdoptions.TryGetValue(battleId, out PendingBattleAdoption adoption)
                && adoption.Session == default(AdoptionState)
                && !mapEvent.HasWinner)
            {
                _clientTakeoverPrematureNoWinnerFinalizations.TryGetValue(
                    battleId, out int prematureFinalizationCount);
                _clientTakeoverPrematureNoWinnerFinalizations[battleId] =
                    prematureFinalizationCount + 1;
                DiagnosticLog.Write(
                    $"[CLIENT TAKEOVER] Premature local battle finalization battleId={battleId} " +
                    $"source={source} winner={mapEvent.WinningSide} hasWinner={mapEvent.HasWinner} " +
                    $"pendingAdoption=1 count={prematureFinalizationCount + 1} " +
                    $"encounter={(PlayerEncounter.Current != null)} " +
                    $"mainMapEvent={(MobileParty.MainParty?.MapEvent != null)}");
            }
            // While awaiting a host takeover, the client drops _pending and sends nothing. The
            // per-event maps were cleared above, so a repeated end for this event returns at the
            // battle id lookup.
            if (CoopSession.IsClient && _clientAwaitingHostTakeoverBattleIds.Contains(battleId))
            {
                _pending.Remove(battleId);
                DiagnosticLog.Write(
                    $"[CLIENT MERGE] Suppress local completion during host takeover battleId={battleId} source={source}");
                if (participation.IsHidden)
                {
                    LogBattleLifecycleVerbose("CLIENT:SuppressLocalComplete:" + source, battleId, mapEvent);
                }
                return;
            }
            NoteRecentLocalSettlementBattleCompletion(mapEvent, battleId, source);
            LogSuspiciousSettlementNoWinnerCompletion(mapEvent, battleId, source, participation);

            // When BuildBattleResult yields nothing, a result with the same id and an empty party
            // array is sent instead.
            BattleResultPacket result;
            BattleResultPacket? built = BuildBattleResult(battleId, mapEvent);
            if (built.HasValue)
            {
                result = built.Value;
            }
            else
            {
                result = new BattleResultPacket(){BattleId = battleId, Parties = System.Array.Empty<BattlePartyOutcome>()};
            }
            ArmClientRecentLocalBanditBattleHold(result, source);
            SendBattleResult(result);
            SanitizeGhostAfterMergedBattle(result);
            if (CoopSession.IsClient)
            {
                // The client removes parties the result marks destroyed. Each one is resolved
                // through the outcome's identifiers; unresolved, inactive and main parties are
                // skipped. The rest go through ClientDestroyOrDefer with the urgent retry and
                // force timings.
                foreach (BattlePartyOutcome outcome in result.Parties ?? System.Array.Empty<BattlePartyOutcome>())
                {
                    if (!outcome.IsDestroyed)
                    {
                        continue;
                    }
                    BattlePartyRef pr = outcome.Party;
                    MobileParty mp =
                        PartyResolver.ResolveParty(
                            pr.WorldPartySyncId,
                            pr.WorldPartyKind,
                            pr.PartyId,
                            pr.LeaderHeroId,
                            pr.CaravanOwnerHeroId,
                            pr.CaravanHomeSettlementId,
                            pr.VillageStringId,
                            pr.MilitiaHomeSettlementId);
                    if (mp == null || !mp.IsActive
                        || ReferenceEquals(
                            mp,
                            MobileParty.MainParty))
                    {
                        continue;
                    }
                    ClientDestroyOrDefer(
                        mp,
                        "OnMapEventEnded",
                        DeferredCleanupUrgentForceAfter,
                        DeferredCleanupUrgentRetryInterval,
                        battleId);
                }
            }

            bool trackedClientBattle = participation.IsHidden;
            ReleaseBattleSimIgnore(battleId);
            if (takeoverDefenderWon)
            {
                ReleaseClientTakeoverLocalFreeze(
                    battleId, "final-result-local-complete", true);
                ClearRemoteBattleLifecycleState(battleId, true);
            }
            // The host unfreezes remote parties only for battles it classified as locally
            // involved.
            if (CoopSession.IsHost && trackedClientBattle)
            {
                UnfreezeRemoteBattleParties(battleId);
            }

            // Per-battle state is cleared before the end packet is sent, and siege sync is
            // notified last.
            BattleMembership.RemoveBattle(battleId);
            _pending.Remove(battleId);
            ClientAiBattleJoinCoordinator.ClearBattleState(battleId);
            _pendingBattleAdoptions.Remove(battleId);
            string ownRole = CoopSession.IsHost ? "HOST" : "CLIENT";
            DiagnosticLog.Write($"[{ownRole}] CompleteLocalBattle id={battleId} source={source} winner={mapEvent.WinningSide} hasWinner={mapEvent.HasWinner} encounter={(PlayerEncounter.Current != null)} mapEvent={(MobileParty.MainParty?.MapEvent != null)}");
            if (trackedClientBattle)
            {
                LogBattleLifecycleVerbose(ownRole + ":CompleteLocalBattle:" + source, battleId, mapEvent);
            }
            SendBattleEnd(new BattleEndPacket { BattleId = battleId });
            if (CoopSession.IsHost)
            {
                var siegeSync = SiegeSyncBehavior.Instance;
                siegeSync?.NoteMergedSiegeBattleCompleted(participation.Name, battleId, source);
            }
        }
    }
}
