/*
 * Keeps siege state in step between the host and its clients. The host answers a client's snapshot
 * request, mirrors client-reported siege starts and ends onto the ghost party, and runs the
 * merged-siege lifecycle: it opens a pending takeover, expires it after a TTL, auto-activates a
 * shared defense, and sends guarded state packets. The client applies the host's full siege list,
 * and it can ask to join a defense. _activeSiegeSnapshots, keyed by settlement string id, is the
 * shared cache. While a takeover is pending or a merged siege is active for a settlement, the host
 * ignores client siege events and snapshots for it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using BannerlordTogether.Network;
using Diagnostics;
using MapEvents = TaleWorlds.CampaignSystem.MapEvents;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Merges the siege engines and preparation progress captured at battle start into the
        /// cached snapshot for the settlement. If nothing is cached yet, it creates a minimal
        /// snapshot with empty arrays. For an existing snapshot only these two fields are
        /// overwritten, and its besieger and wall data stay as they were. The waiting and playable
        /// visual layers are then re-applied from it.
        /// </summary>
        internal void NoteHostBattleStartSiegeState(string settlementId, SiegeEngineEntry[] siegeEngines, float siegePreparationProgress)
        {
            if (string.IsNullOrEmpty(settlementId)) return;

            // A null engine list becomes an empty array, so the counts below and any reader of the
            // snapshot never see null.
            SiegeEngineEntry[] engines = siegeEngines ?? Array.Empty<SiegeEngineEntry>();
            if (!_activeSiegeSnapshots.TryGetValue(settlementId, out SiegeSnapshot snapshot))
            {
                snapshot = new SiegeSnapshot
                {
                    SettlementStringId = settlementId,
                    WallSectionHpRatios = Array.Empty<float>(),
                    BesiegerPartyIds = Array.Empty<string>(),
                    BesiegerPartyRefs = Array.Empty<BattlePartyRef>(),
                    SiegeStartTimeHours = 0,
                };
            }

            snapshot.SettlementStringId = settlementId;
            snapshot.SiegeEngines = engines;
            snapshot.SiegePreparationProgress = siegePreparationProgress;
            // Stores the snapshot under the settlement id, which is how a newly built snapshot
            // enters the cache before the visual refresh reads it.
            _activeSiegeSnapshots[settlementId] = snapshot;
            TryApplyClientMergedSiegeWaitingVisualState(settlementId, "battle-start");
            TryApplyClientPlayableSiegeVisualState(settlementId, "battle-start");

            // BattleSide 0 is counted as attacker and any other value as defender. For example,
            // sides [0, 1, 0] log attacker=2 defender=1.
            int attackerCount = engines.Count(e => e.BattleSide == 0);
            int defenderCount = engines.Count(e => e.BattleSide != 0);
            DiagnosticLog2.WriteLine(
                $"[SIEGE] Client: cached battle-start siege visuals settlement={settlementId} " +
                $"attacker={attackerCount} defender={defenderCount} prep={siegePreparationProgress:F2}");
        }

        /// <summary>
        /// Host-only reply to a client asking for one settlement's siege state. Only siege events
        /// that ClassifyHostSiegeMirror marks as the main party's are answered. For any other event
        /// the request is logged and dropped, and the asker gets nothing back.
        /// </summary>
        public void HandleSiegeStateRequest(byte[] data)
        {
            if (!CoopSession.IsHost) return;

            string settlementId = PacketSerializer.DeserializeSiegeStateRequest(data);
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null) return;

            object siegeEventObj = GetSettlementSiegeEvent(settlement);
            if (siegeEventObj == null) return;

            HostSiegeMirrorVerdict decision = ClassifyHostSiegeMirror(siegeEventObj);
            if (!decision.IsMainParty)
            {
                DiagnosticLog2.WriteLine(
                    $"[SIEGE] Host: ignored siege state request settlement={settlementId} " +
                    DescribeHostSiegeMirrorDecision(decision));
                return;
            }

            SiegeSnapshot snapshot = BuildSiegeSnapshot(settlement, siegeEventObj);
            // The snapshot goes to every client, not only the one that asked.
            CoopSession.Server?.BroadcastSiegeSnapshot(snapshot);
            // During a native single-player battle, the same serialized snapshot is also pushed to
            // spectators through the server call that skips the battle gate, and the count it
            // returns is logged.
            if (CoopSession.InSpNativeBattle && CoopSession.Server != null)
            {
                int sent = CoopSession.Server.BroadcastRawReliableToSpectatorsBypassBattleGate(
                    PacketSerializer.SerializeSiegeSnapshot(snapshot));
                DiagnosticLog2.WriteLine(
                    $"[BT SPECTATOR SYNC] Siege state request spectator bypass settlement={settlementId} " +
                    $"sent={sent} reason=spnative-battle");
            }
        }

        /// <summary>
        /// Client-side application of the host's complete list of active sieges. Each snapshot
        /// replaces the cached one, is applied, and is reconciled against the local siege. The
        /// exception is a siege the client is locally authoritative over: there only the playable
        /// visuals are cached. Afterwards, any cached siege missing from the batch is ended
        /// locally, unless the local main party is still besieging it.
        /// </summary>
        public void HandleSiegeFullSync(byte[] data)
        {
            SiegeSnapshot[] snapshots = PacketSerializer.DeserializeSiegeFullSync(data);
            HashSet<string> received = new HashSet<string>();
            foreach (SiegeSnapshot snap in snapshots)
            {
                // The id is marked as received before the ignore check, so a skipped snapshot
                // still counts as present and survives the end-of-sync sweep.
                received.Add(snap.SettlementStringId);
                if (ShouldIgnoreRemoteSiegeSnapshot(snap.SettlementStringId))
                {
                    bool playableSnapshotApplied = TryCacheAndApplyClientPlayableSiegeVisualSnapshot(
                        snap,
                        "ignored-siege-full-sync");
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Client: ignored remote full-sync snapshot for locally authoritative siege " +
                        $"settlement={snap.SettlementStringId} prep={snap.SiegePreparationProgress:F2} " +
                        "visualSnapshot=" + (playableSnapshotApplied ? "applied" : "skipped"));
                    continue;
                }

                _activeSiegeSnapshots[snap.SettlementStringId] = snap;
                // A real snapshot from the host now exists, so the ghost-visual marker for this
                // settlement is cleared.
                _clientGhostVisualSnapshotIds.Remove(snap.SettlementStringId);
                ApplySiegeSnapshot(snap);
                TryApplyClientMergedSiegeWaitingVisualState(snap.SettlementStringId, "siege-full-sync");
                Settlement settlement = Settlement.Find(snap.SettlementStringId);
                if (settlement != null)
                {
                    // Already besieged locally, so the besieging parties are reconciled in place.
                    // If that throws, the local siege is torn down and a synthetic start packet is
                    // queued in _pendingSiegeStarts for a later retry. Its attacker faction is
                    // empty and its defender faction is the settlement's current map faction.
                    if (settlement.IsUnderSiege)
                    {
                        try
                        {
                            UpdateSiegingParties(
                                settlement,
                                snap.BesiegerPartyIds,
                                snap.BesiegerPartyRefs,
                                nameof(HandleSiegeFullSync));
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog2.WriteLine(
                                $"[SIEGE] Client full-sync reconcile failed settlement={snap.SettlementStringId} " +
                                $"parties={FormatPartyIds(snap.BesiegerPartyIds)} resolved={DescribeResolvedParties(snap.BesiegerPartyIds, snap.BesiegerPartyRefs)} ex={ex}");
                            ShowClientSiegeError(
                                "fullsync-reconcile-failed",
                                snap.SettlementStringId,
                                $"[BT SIEGE] Sync recovery at {snap.SettlementStringId} (full sync reconcile failed)");
                            ForceTeardownClientSiege(settlement, "full-sync reconcile failure for " + snap.SettlementStringId);
                            _pendingSiegeStarts[snap.SettlementStringId] = new SiegeEventChangedPacket
                            {
                                SettlementStringId = snap.SettlementStringId,
                                IsSiegeStarted = true,
                                AttackerFactionId = "",
                                DefenderFactionId = settlement.MapFaction?.StringId ?? "",
                                BesiegerPartyIds = snap.BesiegerPartyIds ?? Array.Empty<string>(),
                                BesiegerPartyRefs = snap.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>()
                            };
                        }
                    }
                    else
                    {
                        // Not besieged locally, so a start packet is built from the snapshot with
                        // empty faction ids and applied without encounter promotion. If it cannot
                        // be applied now, it is queued and replaces any earlier queued start for
                        // this settlement.
                        SiegeEventChangedPacket pseudoStart = new SiegeEventChangedPacket
                        {
                            SettlementStringId = snap.SettlementStringId,
                            IsSiegeStarted = true,
                            AttackerFactionId = "",
                            DefenderFactionId = "",
                            BesiegerPartyIds = snap.BesiegerPartyIds ?? Array.Empty<string>(),
                            BesiegerPartyRefs = snap.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>()
                        };

                        if (!TryApplySiegeStartOnClient(pseudoStart, allowEncounterPromotion: false))
                            _pendingSiegeStarts[snap.SettlementStringId] = pseudoStart;
                    }

                    // The authority context is built after the start or reconcile step, so the
                    // planner sees the siege as it now stands locally.
                    SiegeAuthorityContext fullSyncContext = BuildSiegeAuthorityContext(snap.SettlementStringId);
                    if (SiegeAuthorityPlanner.ShouldApplyClientPlayableSiegeVisuals(fullSyncContext))
                        TryApplyClientPlayableSiegeVisualState(snap.SettlementStringId, "siege-full-sync");
                    // In the client-playable defender case, the settlement's defender shells must
                    // exist before the defender menu can be repaired.
                    if (SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(fullSyncContext) &&
                        SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(fullSyncContext))
                    {
                        EnsureClientSettlementDefenderShells(settlement);
                        TryRepairClientPlayableDefenderMenu("siege-full-sync");
                    }
                }
            }

            // Null unless the local main party is currently besieging a settlement.
            string liveClientBesiegedId = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId;
            // Loops over a copy of the keys, so the cache can change while sieges are ended.
            foreach (string id in _activeSiegeSnapshots.Keys.ToList())
            {
                if (!received.Contains(id))
                {
                    // A suppressed merged end always ends the siege locally. Otherwise a live
                    // local siege keeps it. For example, if town_a is missing from the batch and
                    // the local party besieges town_a, it stays when not suppressed and is ended
                    // with the suppressed flag when suppressed.
                    bool suppressedMergedEnd = IsClientMergedSiegeSuppressed(id);
                    bool clientStillSiegingThisSettlement = !suppressedMergedEnd
                        && string.Equals(liveClientBesiegedId, id, StringComparison.Ordinal);
                    if (!clientStillSiegingThisSettlement)
                        ApplySiegeEndedOnClient(id, suppressedMergedEnd);
                }
            }
        }

        /// <summary>
        /// Host-only mirror of a client's siege start or end onto the party returned by
        /// FindGhostParty. The event is ignored while the host holds merged authority over that
        /// settlement. A start that cannot run yet because the ghost is missing or leaderless is
        /// queued per settlement.
        /// </summary>
        public void HandleClientSiegeEventChanged(byte[] data)
        {
            if (!CoopSession.IsHost) return;

            SiegeEventChangedPacket packet = PacketSerializer.DeserializeClientSiegeEventChanged(data);
            Settlement settlement = Settlement.Find(packet.SettlementStringId);
            if (settlement == null) return;

            if (IsHostSuppressingClientSiegeAuthority(packet.SettlementStringId))
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Host: ignored client siege event settlement={packet.SettlementStringId} " +
                    $"started={packet.IsSiegeStarted} reason=merged-host-authority");
                return;
            }

            if (packet.IsSiegeStarted)
            {
                MobileParty ghost = FindGhostParty();
                if (ghost == null)
                {
                    // The latest packet replaces any queued one. The added time is written only on
                    // the first queue, so the entry's age counts from the earliest attempt.
                    _pendingClientSiegeStarts[packet.SettlementStringId] = packet;
                    if (!_pendingClientSiegeStartAddedUtc.ContainsKey(packet.SettlementStringId))
                        _pendingClientSiegeStartAddedUtc[packet.SettlementStringId] = DateTime.UtcNow;
                    DiagnosticLog2.WriteLine($"[SIEGE] Host: ghost not ready — queued client siege at {packet.SettlementStringId}");
                    return;
                }
                if (ghost.LeaderHero == null)
                {
                    _pendingClientSiegeStarts[packet.SettlementStringId] = packet;
                    if (!_pendingClientSiegeStartAddedUtc.ContainsKey(packet.SettlementStringId))
                        _pendingClientSiegeStartAddedUtc[packet.SettlementStringId] = DateTime.UtcNow;
                    DiagnosticLog2.WriteLine($"[SIEGE] Host: ghost LeaderHero null — queued client siege at {packet.SettlementStringId}");
                    return;
                }

                try
                {
                    // When the host mirror rule says to ignore this start, the ghost's map-event
                    // side for the settlement is cleared and the queued entries are dropped, so
                    // the start is not retried.
                    if (ShouldIgnoreClientSiegeStartForHostMirror(settlement, ghost, out string ignoreReason))
                    {
                        TryClearGhostMapEventSideForSettlement(
                            ghost,
                            settlement,
                            "client-siege-start-ignore:" + ignoreReason);
                        _pendingClientSiegeStarts.Remove(packet.SettlementStringId);
                        _pendingClientSiegeStartAddedUtc.Remove(packet.SettlementStringId);
                        DiagnosticLog2.WriteLine(
                            $"[SIEGE] Host: ignored client siege start settlement={packet.SettlementStringId} " +
                            $"reason={ignoreReason} ghost={DescribeParty(ghost)} parties={FormatPartyIds(packet.BesiegerPartyIds)}");
                        return;
                    }

                    // Captured before any siege is started, so createdNew tells joining an
                    // existing siege apart from creating one. Only a created siege is recorded as
                    // client-initiated.
                    bool createdNewSiege = !settlement.IsUnderSiege;
                    if (settlement.IsUnderSiege)
                    {
                        // Joins the existing besieger camp only when the ghost is not already in
                        // it.
                        if (ghost.BesiegerCamp != settlement.SiegeEvent.BesiegerCamp)
                            ghost.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
                    }
                    else
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, ghost);
                    }
                    if (createdNewSiege)
                        _clientInitiatedSieges.Add(packet.SettlementStringId);
                    _pendingClientSiegeStarts.Remove(packet.SettlementStringId);
                    _pendingClientSiegeStartAddedUtc.Remove(packet.SettlementStringId);
                    // Both fields are set by reflection. If a field lookup returned null, that
                    // assignment is skipped.
                    MobilePartyDefaultBehaviorField?.SetValue(ghost, AiBehavior.DefendSettlement);
                    MobilePartyTargetSettlementField?.SetValue(ghost, settlement);
                    ghost.Party.SetVisualAsDirty();
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Host: ghost party now sieging {packet.SettlementStringId} " +
                        $"createdNew={createdNewSiege} ghost={DescribeParty(ghost)} " +
                        $"troops={ghost.MemberRoster.TotalManCount} wounded={ghost.MemberRoster.TotalWounded} " +
                        $"leader={settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none"} " +
                        $"besiegerCount={(settlement.SiegeEvent != null ? GetBesiegerPartyIds(settlement.SiegeEvent).Count : 0)}");
                }
                catch (Exception ex)
                {
                    // On failure the ghost's besieger-camp state is reset. The siege is torn down
                    // only if the settlement ended up not besieged, or if its camp leader is a
                    // ghost party. That leaves a siege led by another party standing.
                    ForceResetPartyBesiegerCampState(ghost, "host siege start failure at " + packet.SettlementStringId);
                    if (!settlement.IsUnderSiege
                        || (settlement.SiegeEvent?.BesiegerCamp?.LeaderParty != null
                            && CoopSession.GhostPartyIds.Contains((settlement.SiegeEvent.BesiegerCamp.LeaderParty).StringId)))
                    {
                        ForceTeardownClientSiege(
                            settlement,
                            "host ghost siege start failure for " + packet.SettlementStringId);
                    }
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Host: StartSiegeEvent failed settlement={packet.SettlementStringId} " +
                        $"parties={FormatPartyIds(packet.BesiegerPartyIds)} ghost={DescribeParty(ghost)} ex={ex}");
                }
            }
            else
            {
                // A client-reported end clears all host records for the settlement. The ghost
                // leaves the camp only if it is in this settlement's camp, and its default
                // behavior is reset to None through a reflection lookup by field name.
                _clientInitiatedSieges.Remove(packet.SettlementStringId);
                _pendingClientSiegeStarts.Remove(packet.SettlementStringId);
                _pendingClientSiegeStartAddedUtc.Remove(packet.SettlementStringId);
                MobileParty ghost = FindGhostParty();
                if (settlement.IsUnderSiege && ghost != null && ghost.BesiegerCamp == settlement.SiegeEvent.BesiegerCamp)
                    ghost.BesiegerCamp = null;
                if (ghost != null)
                    AccessTools.Field(typeof(MobileParty), "_defaultBehavior")?.SetValue(ghost, AiBehavior.None);
                DiagnosticLog2.WriteLine(
                    $"[SIEGE] Host: client siege ended at {packet.SettlementStringId} ghost={(ghost != null ? DescribeParty(ghost) : "null")} " +
                    $"troops={ghost?.MemberRoster.TotalManCount ?? 0} wounded={ghost?.MemberRoster.TotalWounded ?? 0}");
            }
        }

        /// <summary>
        /// Host-only: stores the client's snapshot as the cached one for that settlement and
        /// applies it, unless merged host authority is suppressing client reports there.
        /// </summary>
        public void HandleClientSiegeSnapshot(byte[] data)
        {
            if (!CoopSession.IsHost) return;

            SiegeSnapshot snapshot = PacketSerializer.DeserializeClientSiegeSnapshot(data);
            if (IsHostSuppressingClientSiegeAuthority(snapshot.SettlementStringId))
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Host: ignored client siege snapshot settlement={snapshot.SettlementStringId} " +
                    "reason=merged-host-authority");
                return;
            }

            _activeSiegeSnapshots[snapshot.SettlementStringId] = snapshot;
            ApplySiegeSnapshot(snapshot);
        }

        /// <summary>
        /// Host poll step. It first expires pending takeovers older than
        /// PendingMergedSiegeTakeoverTtl, releasing the join window and frozen state and
        /// broadcasting Cancelled. With no active merged siege it tries to auto-activate a defense.
        /// If the active settlement has lost its siege event, the merged siege is resolved.
        /// Otherwise only the state diagnostics run.
        /// </summary>
        private void HostPollMergedSiegeState()
        {
            DateTime now = DateTime.UtcNow;
            foreach (string key in _pendingMergedSiegeTakeoversUtc.Keys.ToList())
            {
                // The comparison is strict, so an entry whose age equals the TTL survives this
                // poll and expires on a later one.
                if (now - _pendingMergedSiegeTakeoversUtc[key] <= PendingMergedSiegeTakeoverTtl) continue;
                _pendingMergedSiegeTakeoversUtc.Remove(key);
                DiagnosticLog2.WriteLine("[MERGED SIEGE] Host: expired pending takeover settlement=" + key);
                ReleaseHostPreAssaultSiegeJoinWindow(key, "takeover-timeout");
                ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(key, "MergedSiegeTakeover:timeout");
                // The pending map holds only timestamps, so the cancel is always sent with
                // Attacker mode, whatever mode the takeover was opened with.
                SendMergedSiegeState(key, MergedSiegeMode.Attacker, MergedSiegeStateKind.Cancelled, "unspecified");
            }

            if (string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId))
            {
                TryAutoActivateHostMergedDefense();
                return;
            }

            Settlement settlement = Settlement.Find(_hostActiveMergedSiegeSettlementId);
            // A missing settlement or a missing siege event means the merged siege has ended and
            // must be resolved.
            if (settlement?.SiegeEvent == null)
            {
                // The active fields are copied into locals first, so the values handed to
                // ResolveHostMergedSiegeState are fixed before that call runs.
                string settlementId = _hostActiveMergedSiegeSettlementId ?? string.Empty;
                if (string.IsNullOrEmpty(settlementId)) return;
                MergedSiegeMode mode = _hostActiveMergedSiegeMode;
                string originalOwnerClanId = _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty;
                if (_hostExpectedMergedSiegeState.HasValue)
                {
                    // The validator result is only logged as a shadow decision. The resolve below
                    // runs whatever it says.
                    var liveFacts = BuildCurrentMergedSiegeStateFacts(_hostExpectedMergedSiegeState.Value, true, false, 0u);
                    var plannerShadow = SiegeSyncValidator.Validate(
                        _hostExpectedMergedSiegeState.Value,
                        liveFacts);
                    LogShadowDecision(
                        "host-active-merged",
                        _hostExpectedMergedSiegeState.Value,
                        liveFacts,
                        plannerShadow,
                        true,
                        "poll-siege-missing",
                        true);
                }
                ResolveHostMergedSiegeState(settlementId, mode, originalOwnerClanId, settlement, "poll-siege-missing", 0u);
                return;
            }

            ValidateHostMergedSiegeStateDiagnostics("host-poll");
        }

        /// <summary>
        /// Turns on a merged defense when the host's main party and the ghost party both defend the
        /// same settlement. It does this only outside battles and simulations, with no active
        /// merged siege and no pending takeover, and not from the native capture-aftermath menu. If
        /// the guarded Active send is blocked, the activation is cancelled right away.
        /// </summary>
        private void TryAutoActivateHostMergedDefense()
        {
            if (!CoopSession.IsHost) return;
            if (IsBattleOrSimulationActive()) return;
            if (!string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId)) return;
            if (_pendingMergedSiegeTakeoversUtc.Count > 0) return;

            string activeMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            if (IsNativeSettlementCaptureAftermathMenu(activeMenu))
            {
                DiagnosticLog2.WriteLine(
                    "[MERGED SIEGE] Host: defender auto-activate skipped reason=native-capture-aftermath " +
                    $"menu={activeMenu ?? "none"}");
                return;
            }

            Settlement hostDefenderSettlement = GetDefenderSiegeSettlement(MobileParty.MainParty);
            MobileParty ghost = FindGhostParty();
            Settlement remoteDefenderSettlement = GetDefenderSiegeSettlement(ghost);
            // Both sides must be defending, and the ghost must exist, before the settlement ids
            // are compared.
            if (hostDefenderSettlement == null || ghost == null || remoteDefenderSettlement == null) return;
            if (!string.Equals(hostDefenderSettlement.StringId, remoteDefenderSettlement.StringId, StringComparison.Ordinal)) return;

            if (!EnsureHostMergedDefenseAuthority(hostDefenderSettlement, ghost, out string suppressionReason))
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Host: defender auto-activate skipped settlement={hostDefenderSettlement.StringId} " +
                    $"reason={suppressionReason}");
                return;
            }

            // Records the settlement as the active merged siege in defender mode with host
            // commands. It keeps the owner clan at activation and resets the battle id and the
            // sally-out flag for the new activation.
            _hostActiveMergedSiegeSettlementId = hostDefenderSettlement.StringId;
            _hostActiveMergedSiegeMode = MergedSiegeMode.DefenderInsideSettlement;
            _hostActiveMergedSiegeHostCommands = true;
            _hostActiveMergedSiegeOriginalOwnerClanId = hostDefenderSettlement.Town?.OwnerClan?.StringId ?? string.Empty;
            _hostActiveMergedSiegeBattleId = 0;
            _hostActiveMergedSiegeBattleWasSallyOut = false;
            _hostExpectedMergedSiegeState = BuildExpectedMergedSiegeState(
                hostDefenderSettlement,
                _hostActiveMergedSiegeMode,
                true,
                "auto-merged-defense");
            // The Active send is guarded. A false return means the guard refused, and the
            // activation is rolled back through CancelHostMergedSiegeState.
            if (!SendMergedSiegeState(
                hostDefenderSettlement.StringId,
                _hostActiveMergedSiegeMode,
                MergedSiegeStateKind.Active,
                "auto-merged-defense",
                out string stateGuardReason))
            {
                CancelHostMergedSiegeState(
                    hostDefenderSettlement.StringId,
                    _hostActiveMergedSiegeMode,
                    "state-machine:active-send-guard:auto-merged-defense");
                return;
            }
            DiagnosticLog2.WriteLine($"[MERGED SIEGE] Host: auto-activated merged defense settlement={hostDefenderSettlement.StringId} ghost={DescribeParty(ghost)} {DescribeBesiegerRoster(hostDefenderSettlement.SiegeEvent)}");
        }
        /// <summary>
        /// Host checks, in order, whether a merged siege may begin. The first failure sets reason
        /// and returns false. A battle or simulation blocks only when the host is not in this
        /// settlement's pre-assault join menu. An active merged siege blocks only if it is at
        /// another settlement, but a takeover already pending here blocks.
        /// </summary>
        private bool CanBeginMergedSiege(string settlementId, MergedSiegeMode mode, out string reason)
        {
            reason = "";
            if (!CoopSession.IsHost) { reason = "not-host"; return false; }
            if (IsBattleOrSimulationActive() && !IsCurrentPreAssaultSiegeJoinEncounter(settlementId)) { reason = "battle-or-sim-active"; return false; }
            if (!string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId) && !string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal)) { reason = "other-merged-siege-active:" + _hostActiveMergedSiegeSettlementId; return false; }
            if (_pendingMergedSiegeTakeoversUtc.ContainsKey(settlementId)) { reason = "takeover-already-pending"; return false; }

            Settlement settlement = Settlement.Find(settlementId);
            MobileParty ghost = FindGhostParty();
            if (settlement == null) { reason = "settlement-null"; return false; }
            // Attacker mode needs no assault in progress and either the host's main party or the
            // ghost besieging this settlement. A null ghost simply fails its comparison.
            if (mode == MergedSiegeMode.Attacker)
            {
                if (IsSettlementActiveSiegeAssault(settlement)) { reason = "active-assault"; return false; }
                bool hostPlayerSiege = string.Equals(MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal);
                bool clientPlayerSiege = string.Equals(ghost?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal);
                if (!hostPlayerSiege && !clientPlayerSiege) { reason = "settlement-not-under-player-siege"; return false; }
            }
            else
            {
                // Defender mode needs either the host's main party or the ghost to be defending
                // this settlement.
                Settlement hostDefender = GetDefenderSiegeSettlement(MobileParty.MainParty);
                Settlement ghostDefender = GetDefenderSiegeSettlement(ghost);
                if (!string.Equals(hostDefender?.StringId, settlementId, StringComparison.Ordinal)
                    && !string.Equals(ghostDefender?.StringId, settlementId, StringComparison.Ordinal))
                { reason = "settlement-not-under-player-defense"; return false; }
            }

            return true;
        }

        /// <summary>
        /// True only while the join_siege_event menu is open, no assault is running at the
        /// settlement, and the player encounter's settlement is this one.
        /// </summary>
        private static bool IsCurrentPreAssaultSiegeJoinEncounter(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId)) return false;
            if (!string.Equals(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId, "join_siege_event", StringComparison.Ordinal))
                return false;
            if (IsSettlementActiveSiegeAssault(Settlement.Find(settlementId))) return false;
            return string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The two short overloads check Attacker mode.
        /// </summary>
        private bool CanClientRequestMergedSiege(string settlementId) => CanClientRequestMergedSiege(settlementId, MergedSiegeMode.Attacker, out _);
        private bool CanClientRequestMergedSiege(string settlementId, out string reason) => CanClientRequestMergedSiege(settlementId, MergedSiegeMode.Attacker, out reason);
        /// <summary>
        /// Client-side check, in order, before asking the host for a merged siege. On success
        /// reason stays "ok". Any pending or waiting merged siege blocks a new request, and the
        /// settlement must be besieged with no assault running.
        /// </summary>
        private bool CanClientRequestMergedSiege(string settlementId, MergedSiegeMode mode, out string reason)
        {
            reason = "ok";
            if (!CoopSession.IsClient) { reason = "not-client"; return false; }
            if (IsBattleOrSimulationActive()) { reason = "battle-or-sim-active"; return false; }
            if (!string.IsNullOrEmpty(_clientPendingMergedSiegeSettlementId) || !string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId)) { reason = "merged-siege-already-pending-or-waiting"; return false; }
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null || settlement.SiegeEvent == null) { reason = settlement == null ? "settlement-null" : "settlement-not-under-siege"; return false; }
            if (IsSettlementActiveSiegeAssault(settlement)) { reason = "active-assault"; return false; }
            MobileParty ghostProbe = FindGhostParty();
            if (ghostProbe == null) { reason = "remote-host-ghost-missing"; return false; }
            if (mode == MergedSiegeMode.DefenderInsideSettlement)
            {
                // Any one of these counts as defending: the main party is a siege defender there,
                // the main hero is inside the settlement, or the current encounter is with it.
                bool localDefends = string.Equals(GetDefenderSiegeSettlement(MobileParty.MainParty)?.StringId, settlementId, StringComparison.Ordinal)
                    || string.Equals(Hero.MainHero?.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal)
                    || string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal);
                if (!localDefends) { reason = "local-player-not-defending"; return false; }
            }
            else if (!string.Equals(ghostProbe.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                // Attacker mode needs the ghost party to be visibly besieging this settlement.
                reason = "remote-host-visual-siege-missing"; return false;
            }
            return true;
        }
        /// <summary>
        /// Client request to join a settlement's defense as a merged siege. It declines unless the
        /// settlement is a besieged fortification and CanClientRequestMergedSiege passes. If a
        /// snapshot is cached, its besieger references must also be ready, or the defender menu
        /// repair is deferred and the request declined. With no cached snapshot that check is
        /// skipped.
        /// </summary>
        internal bool TryRequestMergedDefenseForSettlement(Settlement settlement, string source)
        {
            if (!CoopSession.IsClient) return false;
            if (settlement == null || !settlement.IsFortification || settlement.SiegeEvent == null) return false;

            string settlementId = settlement.StringId;
            if (!CanClientRequestMergedSiege(settlementId, MergedSiegeMode.DefenderInsideSettlement, out string reason))
            {
                DiagnosticLog2.WriteLine(
                    $"[SIEGE JOIN] ClientDeclined settlement={settlementId} phase=pre-assault " +
                    $"side=Defender reason={reason} source={source}");
                return false;
            }

            if (_activeSiegeSnapshots.TryGetValue(settlementId, out SiegeSnapshot npcSnapshot) &&
                !TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                    settlement,
                    npcSnapshot.BesiegerPartyIds,
                    npcSnapshot.BesiegerPartyRefs,
                    "merged-defense-request:" + source,
                    true,
                    out string refDetail))
            {
                DeferClientDefenderMenuRepair(settlement, source, "missing-besieger-lord", refDetail);
                DiagnosticLog2.WriteLine(
                    $"[SIEGE JOIN] ClientDeclined settlement={settlementId} phase=defender-merge-request " +
                    $"reason=missing-besieger-lord source={source} detail={refDetail}");
                return false;
            }

            // Once the pending id is set, later requests are declined as already pending or
            // waiting until something clears it.
            _clientPendingMergedSiegeSettlementId = settlementId;
            _clientPendingMergedSiegeMode = MergedSiegeMode.DefenderInsideSettlement;
            // AllowActiveAssault is false because this request is made only in the pre-assault
            // phase.
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeMergedSiegeRequest(new MergedSiegeRequestPacket
            {
                SettlementStringId = settlementId,
                Mode = MergedSiegeMode.DefenderInsideSettlement,
                AllowActiveAssault = false,
                Source = source
            }));
            LogShadowObservation(
                "client-merge-request",
                settlementId,
                MergedSiegeMode.DefenderInsideSettlement,
                "host-should-open-pending-takeover",
                "request-sent",
                source);
            DiagnosticLog2.WriteLine(
                $"[SIEGE JOIN] RequestSent settlement={settlementId} side=Defender " +
                $"phase=pre-assault menu={Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"} source={source}");
            return true;
        }

        /// <summary>
        /// Host-only: true when a takeover is pending for the settlement or it is the active merged
        /// siege. Clients always get false.
        /// </summary>
        private bool IsHostSuppressingClientSiegeAuthority(string settlementId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId)) return false;
            return _pendingMergedSiegeTakeoversUtc.ContainsKey(settlementId)
                   || string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts the host's takeover. The pending timestamp is written or restarted, and
        /// HostPollMergedSiegeState expires it after the TTL. Attacker mode also takes the
        /// pre-assault join window that the timeout path releases. The takeover packet is then
        /// broadcast, naming the host's main party as the authority.
        /// </summary>
        private void BeginHostMergedSiegeTakeover(string settlementId, MergedSiegeMode mode, string reason)
        {
            _pendingMergedSiegeTakeoversUtc[settlementId] = DateTime.UtcNow;
            LogShadowObservation(
                "pending-takeover",
                settlementId,
                mode,
                "wait-for-takeover-ack",
                reason,
                nameof(BeginHostMergedSiegeTakeover));
            if (mode == MergedSiegeMode.Attacker)
                AcquireHostPreAssaultSiegeJoinWindow(settlementId, mode, false, "join_siege_event", reason);
            MergedSiegeTakeoverPacket packet = new MergedSiegeTakeoverPacket
            {
                SettlementStringId = settlementId,
                Mode = mode,
                AuthorityPartyId = MobileParty.MainParty?.StringId ?? string.Empty,
                Reason = reason ?? string.Empty
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeMergedSiegeTakeover(packet));
            InformationManager.DisplayMessage(new InformationMessage("[BT] Joining the merged siege.", Colors.Yellow));
            DiagnosticLog2.WriteLine($"[MERGED SIEGE] Host: sent takeover settlement={settlementId} mode={mode} reason={reason}");
            DiagnosticLog2.WriteLine($"[SIEGE JOIN] HostAccepted settlement={settlementId} " +
                  $"phase=pre-assault mode={mode} reason={reason}");
        }

        /// <summary>
        /// Convenience overload that drops the guard reason.
        /// </summary>
        private bool SendMergedSiegeState(string settlementId, MergedSiegeMode mode, MergedSiegeStateKind state, string source = "unspecified")
        {
            return SendMergedSiegeState(settlementId, mode, state, source, out _);
        }

        /// <summary>
        /// Broadcasts a merged-siege state to all clients. Only Active is guarded. When
        /// TryValidateHostMergedSiegeActiveSend refuses, nothing is sent and the method returns
        /// false with its reason. Any other state is sent with guardReason "ok", and a null
        /// settlement id goes out as an empty string.
        /// </summary>
        private bool SendMergedSiegeState(
            string settlementId,
            MergedSiegeMode mode,
            MergedSiegeStateKind state,
            string source,
            out string guardReason)
        {
            if (state == MergedSiegeStateKind.Active &&
                !TryValidateHostMergedSiegeActiveSend(settlementId, mode, source, out guardReason))
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Host: blocked Active state settlement={settlementId} " +
                    $"mode={mode} reason={guardReason} source={source}");
                return false;
            }
            guardReason = "ok";

            MergedSiegeStatePacket packet = new MergedSiegeStatePacket
            {
                SettlementStringId = settlementId ?? string.Empty,
                Mode = mode,
                State = state
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeMergedSiegeState(packet));
            DiagnosticLog2.WriteLine($"[MERGED SIEGE] Host: sent state settlement={settlementId} mode={mode} state={state}");
            LogShadowObservation(
                DescribeMergedSiegeStateSurface(state),
                settlementId,
                mode,
                DescribeMergedSiegeStateProposedAction(state),
                state.ToString(),
                "SendMergedSiegeState:" + source);
            return true;
        }
    }
}
