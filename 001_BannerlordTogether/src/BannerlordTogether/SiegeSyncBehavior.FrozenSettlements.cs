/*
 * Mirrors campaign sieges between host and clients by polling live siege state and sending start,
 * snapshot, end and full-sync packets. On the host, `_activeSiegeSnapshots`, keyed by settlement
 * StringId, is the baseline that each poll diffs against; client siege starts queued earlier are
 * applied to a ghost party first. A settlement can be frozen on the host by an explicit freeze, a
 * pre-assault join window or a pending merged takeover. While frozen, its snapshot updates and end
 * packets are held back, and nearby AI parties drawn into it are made to drop their objective,
 * with a per-settlement cache so each party is handled once until the freeze lifts. On clients,
 * the main party's besieged settlement is tracked across polls to send start and end transitions,
 * and merged-siege waits and defender-assault guards suppress town defender syncing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Diagnostics;
using Diagnostics;

namespace BannerlordTogether
{
    /// <summary>
    /// Synchronizes siege events between host and clients.
    /// </summary>
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs three phases in order: apply or expire queued client siege starts, broadcast new or
        /// changed mirrored sieges, then end tracked sieges that are no longer live. Sieges started
        /// here for the ghost are recorded in `_clientInitiatedSieges`, so the second phase skips
        /// broadcasting them but still counts them as live.
        /// </summary>
        private void HostPollSieges()
        {
            if (_pendingClientSiegeStarts.Count > 0)
            {
                // One timestamp is used for the whole sweep, so every entry is aged against the
                // same instant.
                var now = DateTime.UtcNow;
                // Keys are copied because entries are removed inside the loop. An entry older than
                // PendingClientSiegeStartTtl is dropped. An entry with no recorded time never
                // expires here and waits for a ghost party.
                foreach (var staleKey in _pendingClientSiegeStarts.Keys.ToList())
                {
                    if (_pendingClientSiegeStartAddedUtc.TryGetValue(staleKey, out var addedUtc) &&
                        now - addedUtc > PendingClientSiegeStartTtl)
                    {
                        _pendingClientSiegeStarts.Remove(staleKey);
                        _pendingClientSiegeStartAddedUtc.Remove(staleKey);
                        DiagnosticLog2.Info("[SIEGE] Host: dropped stale pending client siege start at " + staleKey);
                    }
                }

                // Queued starts are applied only when a ghost party exists; otherwise they stay
                // queued until a later poll finds one or they expire.
                var ghostParty = FindGhostParty();
                if (ghostParty != null)
                {
                    // Iterates a copy so the loop body can remove entries from the dictionary.
                    foreach (var pendingSiege in _pendingClientSiegeStarts.ToList())
                    {
                        var settlement = Settlement.Find(pendingSiege.Key);
                        // An id that no longer resolves to a settlement is discarded rather than
                        // retried.
                        if (settlement == null)
                        {
                            _pendingClientSiegeStarts.Remove(pendingSiege.Key);
                            continue;
                        }

                        try
                        {
                            // When the start is ignored, any ghost map event side for this
                            // settlement is also cleared, and the entry is dropped from both
                            // dictionaries.
                            if (ShouldIgnoreClientSiegeStartForHostMirror(settlement, ghostParty, out var mirrorIgnoreReason))
                            {
                                TryClearGhostMapEventSideForSettlement(
                                    ghostParty,
                                    settlement,
                                    "deferred-client-siege-start-ignore:" + mirrorIgnoreReason);
                                DiagnosticLog2.Info(
                                    $"[SIEGE] Host: ignored deferred client siege start settlement={pendingSiege.Key} " +
                                    $"reason={mirrorIgnoreReason} ghost={DescribeParty(ghostParty)}");
                                _pendingClientSiegeStarts.Remove(pendingSiege.Key);
                                _pendingClientSiegeStartAddedUtc.Remove(pendingSiege.Key);
                                continue;
                            }

                            // Captured before any change, so it records whether a siege already
                            // existed. An existing siege gets the ghost attached to its besieger
                            // camp instead of a second siege event.
                            var createdNewSiege = !settlement.IsUnderSiege;
                            if (settlement.IsUnderSiege)
                                ghostParty.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
                            else
                                Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, ghostParty);

                            // Only sieges the ghost itself started are marked client-initiated.
                            // Joining an existing siege leaves it to the normal broadcast path.
                            if (createdNewSiege)
                                _clientInitiatedSieges.Add(pendingSiege.Key);

                            // Both reflected fields are null-conditional, so if either could not
                            // be resolved that assignment is skipped without error.
                            MobilePartyDefaultBehaviorField?.SetValue(ghostParty, AiBehavior.BesiegeSettlement);
                            MobilePartyTargetSettlementField?.SetValue(ghostParty, settlement);
                            ghostParty.Party.SetVisualAsDirty();
                            DiagnosticLog2.Info(
                                $"[SIEGE] Host: deferred client siege start applied for {pendingSiege.Key} " +
                                $"createdNew={createdNewSiege} ghost={DescribeParty(ghostParty)} " +
                                $"troops={ghostParty.MemberRoster.TotalManCount} wounded={ghostParty.MemberRoster.TotalWounded}");
                        }
                        catch (Exception ex)
                        {
                            // Failures are only logged. The entry is still removed below, so a
                            // failing start is not retried on every poll.
                            DiagnosticLog2.Info(
                                $"[SIEGE] Host: deferred client siege start failed for {pendingSiege.Key}: {ex.Message}");
                        }

                        // Reached after success or failure, so every processed settlement leaves
                        // both pending dictionaries.
                        _pendingClientSiegeStarts.Remove(pendingSiege.Key);
                        _pendingClientSiegeStartAddedUtc.Remove(pendingSiege.Key);
                    }
                }
            }

            // Holds every settlement with a live siege, mirrored or not. The end phase compares
            // against this, so an unmirrored live siege is never reported as ended.
            var currentSieges = new HashSet<string>();
            foreach (var settlement in Settlement.All)
            {
                if (settlement == null) continue;
                var siegeEvent = GetSettlementSiegeEvent(settlement);
                if (siegeEvent == null) continue;
                var key = settlement.StringId;
                currentSieges.Add(key);
                var mirrorDecision = ClassifyHostSiegeMirror(siegeEvent);
                var plannerMirrorContext = new SiegePlanInput {
                    IsHost = true,
                    SettlementId = key,
                    EventKind = ToPlannerMirrorKind(mirrorDecision)
                };
                // The plan result is used only to log when mirror differentiation is still
                // unresolved; it does not change what is broadcast.
                var plannerMirror = SiegePlanner.Plan(in plannerMirrorContext);
                if (plannerMirror.IsUnconvergedReason(PlanFlag.MirrorDifferentiationNeeded)) {
                    LogSiegePlan("Mirror", in plannerMirrorContext, in plannerMirror, nameof(HostPollSieges), false);
                }
                // Sieges whose decision is not IsMainParty are not broadcast. Because the key is
                // already in `currentSieges`, an existing tracked snapshot stays untouched and no
                // end packet is sent for it.
                if (!mirrorDecision.IsMainParty)
                {
                    if (_activeSiegeSnapshots.ContainsKey(key))
                    {
                        DiagnosticLog2.Info(
                            $"[SIEGE] Host: keeping native siege alive without mirror settlement={key} " +
                            DescribeHostSiegeMirrorDecision(mirrorDecision));
                    }

                    continue;
                }

                // A siege that is visible again cancels any end the end phase deferred while the
                // settlement was frozen.
                if (_hostDeferredSiegeEndSettlements.Remove(key))
                    DiagnosticLog2.Info($"[SIEGE] Host: canceled deferred siege end settlement={key} reason=siege-visible-again");

                if (_clientInitiatedSieges.Contains(key)) continue; // client already got event

                // While frozen, an untracked siege is announced once with a start packet and a
                // snapshot. After that it gets no fingerprint-based updates until the freeze
                // lifts.
                if (IsHostSettlementSyncFrozen(key))
                {
                    if (!_activeSiegeSnapshots.ContainsKey(key))
                    {
                        var frozenPacket = BuildSiegeEventChanged(settlement, siegeEvent, started: true);
                        var frozenSnapshot = BuildSiegeSnapshot(settlement, siegeEvent);
                        _activeSiegeSnapshots[key] = frozenSnapshot;
                        CoopSession.Server?.BroadcastSiegeEventChanged(frozenPacket);
                        CoopSession.Server?.BroadcastSiegeSnapshot(frozenSnapshot);
                        DiagnosticLog2.Info($"[SIEGE] Siege started: {key}");
                    }

                    continue;
                }

                // Change detection recomputes the stored snapshot's fingerprint each poll and
                // compares it with the fresh one. A new key is never dirty.
                var snap        = BuildSiegeSnapshot(settlement, siegeEvent);
                var fingerprint = ComputeFingerprint(snap);
                var isNew       = !_activeSiegeSnapshots.ContainsKey(key);
                var isDirty     = !isNew &&
                                  ComputeFingerprint(_activeSiegeSnapshots[key]) != fingerprint;
                // Stored before broadcasting so the next poll diffs against what was just sent.
                _activeSiegeSnapshots[key] = snap;

                if (isNew)
                {
                    // New siege — send a full event + snapshot
                    var pkt = BuildSiegeEventChanged(settlement, siegeEvent, started: true);
                    CoopSession.Server?.BroadcastSiegeEventChanged(pkt);
                    CoopSession.Server?.BroadcastSiegeSnapshot(snap);
                    DiagnosticLog2.Info($"[SIEGE DEBUG] Host roster settlement={key} source=started " +
                             DescribeBesiegerRoster(siegeEvent));
                    DiagnosticLog2.Info(
                        $"[SIEGE DEBUG] Host mirror settlement={key} source=started " +
                        DescribeHostSiegeMirrorDecision(mirrorDecision));
                    DiagnosticLog2.Info($"[SIEGE] Siege started: {key}");
                }
                else if (isDirty)
                {
                    // Roster / state changed — send snapshot update
                    CoopSession.Server?.BroadcastSiegeSnapshot(snap);
                    DiagnosticLog2.Info($"[SIEGE DEBUG] Host roster settlement={key} source=dirty-snapshot " +
                             DescribeBesiegerRoster(siegeEvent));
                    DiagnosticLog2.Debug(
                        $"[SIEGE DEBUG] Host mirror settlement={key} source=dirty-snapshot " +
                        DescribeHostSiegeMirrorDecision(mirrorDecision));
                }
            }

            // Detect ended sieges
            var toRemove = _activeSiegeSnapshots.Keys
                .Where(k => !currentSieges.Contains(k)).ToList();
            // Tracked keys with no live siege this poll are candidate ends.
            foreach (var key in toRemove)
            {
                // A frozen settlement keeps its key tracked, so it is re-examined every poll.
                // HashSet.Add returns false on repeats, so the deferral is logged once.
                if (IsHostSettlementSyncFrozen(key))
                {
                    if (_hostDeferredSiegeEndSettlements.Add(key))
                        DiagnosticLog2.Info($"[SIEGE] Host: deferred siege end settlement={key} reason=frozen-settlement-sync");
                    continue;
                }

                // Once the freeze lifts, a deferred end is sent as a normal end and its marker is
                // cleared.
                if (_hostDeferredSiegeEndSettlements.Remove(key))
                    DiagnosticLog2.Info($"[SIEGE] Host: applying deferred siege end settlement={key} reason=frozen-settlement-released");

                // An end packet carries only the settlement id and IsSiegeStarted=false, with
                // empty faction ids and party arrays.
                var endPkt = new SiegeEventChangedPacket
                {
                    SettlementStringId  = key,
                    IsSiegeStarted      = false,
                    AttackerFactionId   = "",
                    DefenderFactionId   = "",
                    BesiegerPartyIds    = Array.Empty<string>(),
                    BesiegerPartyRefs   = Array.Empty<BattlePartyRef>()
                };
                CoopSession.Server?.BroadcastSiegeEventChanged(endPkt);
                // Untracked only after the end is broadcast. A town refresh with owner evidence
                // follows so clients see the post-siege state.
                _activeSiegeSnapshots.Remove(key);
                TryBroadcastTownRefresh(key, "siege-ended", broadcastOwnerEvidence: true);
                DiagnosticLog2.Info($"[SIEGE] Siege ended: {key}");
            }
        }

        /// <summary>
        /// Host-only and idempotent: the HashSet add reports whether this is a new freeze. If the
        /// settlement has a live but untracked siege, a snapshot is seeded so the end phase has a
        /// key to defer against. Party target invalidation runs only on the first freeze.
        /// </summary>
        internal void FreezeHostSettlementSync(string settlementId, string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            var added = _hostFrozenSettlementSyncIds.Add(settlementId);
            var settlement = Settlement.Find(settlementId);
            if (settlement != null)
            {
                var siegeEvent = GetSettlementSiegeEvent(settlement);
                if (siegeEvent != null && !_activeSiegeSnapshots.ContainsKey(settlementId))
                {
                    _activeSiegeSnapshots[settlementId] = BuildSiegeSnapshot(settlement, siegeEvent);
                }
            }

            if (added)
            {
                DiagnosticLog2.Info($"[SIEGE] Host: froze settlement sync settlement={settlementId} reason={reason}");
                InvalidateHostFrozenSettlementTargets(settlementId, "FreezeHostSettlementSync:" + reason);
            }
        }

        /// <summary>
        /// Any one of three host sources freezes sync: an explicit freeze, a pre-assault join
        /// window, or a pending merged takeover. It is always false off-host or for an empty id.
        /// </summary>
        private bool IsHostSettlementSyncFrozen(string settlementId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return false;

            var key = settlementId;
            return _hostFrozenSettlementSyncIds.Contains(key) ||
                   _hostPreAssaultSiegeJoinWindowsUtc.ContainsKey(key) ||
                   _pendingMergedSiegeTakeoversUtc.ContainsKey(key);
        }

        /// <summary>
        /// Broader than sync freezing: it also counts an active host battle window for the
        /// settlement in BattleSyncBehavior.
        /// </summary>
        internal bool IsHostSettlementDecisionFrozen(string settlementId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return false;

            var key = settlementId;
            return IsHostSettlementSyncFrozen(key) ||
                   BattleSyncBehavior.IsHostSettlementBattleWindowActive(key);
        }

        /// <summary>
        /// Blocks only on a strict settlement-battle match. If the decision context cannot be
        /// built, nothing is blocked and the reason stays empty.
        /// </summary>
        internal bool ShouldBlockHostFrozenSettlementInfluence(
            MobileParty party,
            Settlement settlement,
            out string reason)
        {
            reason = string.Empty;
            if (!TryBuildHostFrozenSettlementDecisionContext(party, settlement, out var decisionContext))
                return false;

            if (!SiegeContextMatcher.IsStrictSettlementBattle(in decisionContext))
                return false;

            reason = SiegeContextMatcher.DescribeContext(in decisionContext);
            return true;
        }

        /// <summary>
        /// Same shape as the influence check but uses SiegeContextMatcher.IsSettlementBattle, with
        /// the reason set only when blocked.
        /// </summary>
        internal bool ShouldBlockHostFrozenSettlementNewBesiege(
            MobileParty party,
            Settlement settlement,
            out string reason)
        {
            reason = string.Empty;
            if (!TryBuildHostFrozenSettlementDecisionContext(party, settlement, out var decisionContext))
                return false;

            var blocked = SiegeContextMatcher.IsSettlementBattle(in decisionContext);
            if (blocked)
                reason = SiegeContextMatcher.DescribeContext(in decisionContext);

            return blocked;
        }

        /// <summary>
        /// Blocks joining a besieger camp when SiegeContextMatcher.IsTargetContext matches the
        /// built context.
        /// </summary>
        internal bool ShouldBlockHostFrozenSettlementBesiegerCampJoin(
            MobileParty party,
            Settlement settlement,
            out string reason)
        {
            reason = string.Empty;
            if (!TryBuildHostFrozenSettlementDecisionContext(party, settlement, out var decisionContext))
                return false;

            var blocked = SiegeContextMatcher.IsTargetContext(in decisionContext);
            if (blocked)
                reason = SiegeContextMatcher.DescribeContext(in decisionContext);

            return blocked;
        }

        /// <summary>
        /// Uses the camp-context match, and unlike its siblings describes the window rather than
        /// the context as the reason.
        /// </summary>
        internal bool ShouldBlockHostFrozenSettlementEncounter(
            MobileParty party,
            Settlement settlement,
            out string reason)
        {
            reason = string.Empty;
            if (!TryBuildHostFrozenSettlementDecisionContext(party, settlement, out var decisionContext))
                return false;

            var blocked = SiegeContextMatcher.IsCampContext(in decisionContext);
            if (blocked)
                reason = SiegeContextMatcher.DescribeWindow(in decisionContext);

            return blocked;
        }

        /// <summary>
        /// Bulk pass over all mobile parties for a decision-frozen settlement. The per-settlement
        /// cache set is created on first use, and parties already in it are skipped, so each party
        /// is invalidated at most once until ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen
        /// clears the cache.
        /// </summary>
        internal void InvalidateHostFrozenSettlementTargets(string settlementId, string source)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            if (!IsHostSettlementDecisionFrozen(settlementId))
                return;

            var settlement = Settlement.Find(settlementId);
            if (settlement == null)
                return;

            if (!_hostFrozenSettlementInvalidatedPartyIds.TryGetValue(settlementId, out var invalidatedPartyIds))
            {
                invalidatedPartyIds = new HashSet<string>(StringComparer.Ordinal);
                _hostFrozenSettlementInvalidatedPartyIds[settlementId] = invalidatedPartyIds;
            }

            // Works on a copied list; a null campaign or party collection ends the pass after the
            // cache set has been created.
            var parties = Campaign.Current?.MobileParties?.ToList();
            if (parties == null)
                return;

            foreach (var party in parties)
            {
                if (party == null ||
                    string.IsNullOrEmpty(party.StringId) ||
                    invalidatedPartyIds.Contains(party.StringId))
                {
                    continue;
                }

                // Only parties passing the strict influence check are invalidated. The same strict
                // check is repeated inside InvalidateHostFrozenSettlementTarget.
                if (!ShouldBlockHostFrozenSettlementInfluence(party, settlement, out var reason))
                    continue;

                InvalidateHostFrozenSettlementTarget(party, settlement, source);
            }
        }

        /// <summary>
        /// Steps run in order: finish the army objective, leave this settlement's besieger camp,
        /// hold position, then rethink at the next hourly tick. Each call that can throw is wrapped
        /// separately, so one failure is logged once and later steps still run. The party is then
        /// recorded in the cache.
        /// </summary>
        internal void InvalidateHostFrozenSettlementTarget(
            MobileParty party,
            Settlement settlement,
            string source)
        {
            if (!TryBuildHostFrozenSettlementDecisionContext(party, settlement, out var decisionContext) ||
                party == null ||
                settlement == null)
            {
                return;
            }

            if (!SiegeContextMatcher.IsStrictSettlementBattle(in decisionContext))
                return;

            var reason = SiegeContextMatcher.DescribeContext(in decisionContext);

            try
            {
                party.Army?.FinishArmyObjective();
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce(
                    "frozen-settlement-invalidate:finish-army-objective",
                    ex,
                    party,
                    settlement,
                    "source=" + source + " reason=" + reason);
            }

            // Only a party sitting in this settlement's own besieger camp is reset; a party camped
            // elsewhere keeps its camp.
            if (IsSameBesiegerCamp(party.BesiegerCamp, settlement.SiegeEvent?.BesiegerCamp))
            {
                ForceResetPartyBesiegerCampState(
                    party,
                    "frozen-settlement-target invalidation " + settlement.StringId);
            }

            try
            {
                party.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce(
                    "frozen-settlement-invalidate:set-move-hold",
                    ex,
                    party,
                    settlement,
                    "source=" + source + " reason=" + reason);
            }

            try
            {
                // The hold is not permanent; the AI is told to re-plan on the next hourly tick,
                // when the blocking checks apply again.
                party.Ai.RethinkAtNextHourlyTick = true;
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce(
                    "frozen-settlement-invalidate:rethink-next-hour",
                    ex,
                    party,
                    settlement,
                    "source=" + source + " reason=" + reason);
            }

            if (!_hostFrozenSettlementInvalidatedPartyIds.TryGetValue(settlement.StringId, out var invalidatedPartyIds))
            {
                invalidatedPartyIds = new HashSet<string>(StringComparer.Ordinal);
                _hostFrozenSettlementInvalidatedPartyIds[settlement.StringId] = invalidatedPartyIds;
            }

            // Recording the party keeps the bulk pass from invalidating it again during the same
            // freeze.
            invalidatedPartyIds.Add(party.StringId);
            DiagnosticLog2.Info(
                $"[SIEGE] InvalidateHostFrozenSettlementTarget settlement={settlement.StringId} " +
                $"party={DescribeParty(party)} source={source} reason={reason}");
            DiagnosticLog2.Debug(
                $"[SIEGE HOLD] InvalidateHostFrozenSettlementTarget settlement={settlement.StringId} source={source} " +
                $"reason={reason} party={DescribeVerboseSiegePartyState(party)}");
        }

        /// <summary>
        /// The cache is kept while any decision freeze remains. For example, an unfreeze while the
        /// battle window is still active leaves the cache in place, and a later call after the
        /// window closes clears it.
        /// </summary>
        internal void ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(string settlementId, string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            if (IsHostSettlementDecisionFrozen(settlementId))
                return;

            if (!_hostFrozenSettlementInvalidatedPartyIds.TryGetValue(settlementId, out var invalidatedPartyIds))
                return;

            _hostFrozenSettlementInvalidatedPartyIds.Remove(settlementId);
            DiagnosticLog2.Info(
                "[SIEGE] Host: cleared frozen-settlement invalidation cache settlement=" + settlementId + " " +
                $"count={invalidatedPartyIds.Count} reason={reason}");
        }

        /// <summary>
        /// Host checks come first and each freeze source gives its own reason. Client checks
        /// follow: a merged-siege wait in attacker mode, an active defender-assault guard, or a
        /// pending defender-assault battle with a non-zero id for this settlement. The first match
        /// wins, and a session that is neither host nor client gets false.
        /// </summary>
        internal bool ShouldSuppressTownDefenderFieldSync(string settlementId, out string reason)
        {
            reason = string.Empty;
            if (string.IsNullOrEmpty(settlementId))
                return false;

            if (CoopSession.IsHost && _hostFrozenSettlementSyncIds.Contains(settlementId))
            {
                reason = "host-frozen-client-takeover";
                return true;
            }

            if (CoopSession.IsHost && _hostPreAssaultSiegeJoinWindowsUtc.ContainsKey(settlementId))
            {
                reason = "host-pre-assault-join-window";
                return true;
            }

            if (CoopSession.IsHost && _pendingMergedSiegeTakeoversUtc.ContainsKey(settlementId))
            {
                reason = "host-pre-assault-join-pending";
                return true;
            }

            if (CoopSession.IsClient)
            {
                if (string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal) &&
                    _clientWaitingMergedSiegeMode == MergedSiegeMode.Attacker)
                {
                    reason = "client-merged-attacker-wait";
                    return true;
                }

                if (_clientDefenderAssaultDefenderSyncGuardsBySettlement.ContainsKey(settlementId))
                {
                    reason = "client-defender-assault-takeover";
                    return true;
                }

                if (_pendingClientDefenderAssaultBattleId != 0u &&
                    string.Equals(_pendingClientDefenderAssaultSettlementId, settlementId, StringComparison.Ordinal))
                {
                    reason = "client-defender-assault-takeover-pending";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only on a client waiting in merged attacker mode. The main party is never suppressed,
        /// and a non-null party must be a garrison or militia.
        /// </summary>
        internal bool ShouldSuppressClientMergedAttackerDefenderHealing(
            MobileParty party,
            Settlement settlement,
            string source,
            out string reason)
        {
            reason = string.Empty;
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
                return false;

            if (_clientWaitingMergedSiegeMode != MergedSiegeMode.Attacker)
                return false;

            if (party != null)
            {
                if (ReferenceEquals(party, MobileParty.MainParty) || party.IsMainParty)
                    return false;

                if (!IsSettlementDefenderResidentParty(party))
                    return false;
            }

            // An explicit settlement wins, then the party's resident settlement, else an empty id.
            // An empty id cannot equal the non-empty waiting id checked above.
            var settlementId = settlement?.StringId ?? ResolveSettlementDefenderResidentSettlement(party)?.StringId ?? string.Empty;
            if (!string.Equals(settlementId, _clientWaitingMergedSiegeSettlementId, StringComparison.Ordinal))
                return false;

            // Suppression also requires the field-sync rule to agree; its reason and the caller's
            // source are chained into the returned reason.
            if (!ShouldSuppressTownDefenderFieldSync(settlementId, out var syncReason))
                return false;

            reason = "client-merged-attacker-wait:" + syncReason + ":" + source;
            return true;
        }

        private static bool IsSettlementDefenderResidentParty(MobileParty party)
        {
            if (party == null)
                return false;

            // Either the party flags or the component type is enough.
            return party.IsGarrison ||
                   party.IsMilitia ||
                   party.PartyComponent is GarrisonPartyComponent ||
                   party.PartyComponent is MilitiaPartyComponent;
        }

        /// <summary>
        /// The home settlement from a militia or garrison component is preferred over wherever the
        /// party currently is. Other parties fall back to CurrentSettlement, which may be null.
        /// </summary>
        private static Settlement ResolveSettlementDefenderResidentSettlement(MobileParty party)
        {
            if (party == null)
                return null;

            if (party.PartyComponent is MilitiaPartyComponent militiaComponent)
                return militiaComponent.Settlement;

            if (party.PartyComponent is GarrisonPartyComponent garrisonComponent)
                return garrisonComponent.Settlement;

            return party.CurrentSettlement;
        }

        /// <summary>
        /// Keeps two maps in step, one by battle id and one by settlement, so the guard can be
        /// looked up from either side. A zero battle id or empty settlement is ignored, and only
        /// the first guard for a settlement is logged.
        /// </summary>
        internal void BeginClientDefenderAssaultDefenderFieldSyncGuard(uint battleId, string settlementId, string reason)
        {
            if (!CoopSession.IsClient || battleId == 0u || string.IsNullOrEmpty(settlementId))
                return;

            var wasAlreadyGuarded = _clientDefenderAssaultDefenderSyncGuardsBySettlement.ContainsKey(settlementId);
            _clientDefenderAssaultDefenderSyncGuardsByBattle[battleId] = settlementId;
            _clientDefenderAssaultDefenderSyncGuardsBySettlement[settlementId] = battleId;
            if (!wasAlreadyGuarded)
            {
                DiagnosticLog2.Info("[SIEGE] Client: guarded town defender sync settlement=" + settlementId + " " +
                         $"battleId={battleId} reason={reason}");
            }
        }

        internal void ClearClientDefenderAssaultDefenderFieldSyncGuard(string settlementId, string reason)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
                return;

            // The settlement map supplies the battle id, so both entries are removed together. An
            // unguarded settlement is a no-op.
            if (!_clientDefenderAssaultDefenderSyncGuardsBySettlement.TryGetValue(settlementId, out var battleId))
                return;

            _clientDefenderAssaultDefenderSyncGuardsBySettlement.Remove(settlementId);
            _clientDefenderAssaultDefenderSyncGuardsByBattle.Remove(battleId);
            DiagnosticLog2.Info("[SIEGE] Client: cleared town defender sync guard settlement=" + settlementId + " " +
                     $"battleId={battleId} reason={reason}");
        }

        /// <summary>
        /// Does nothing unless this settlement was explicitly frozen. The release call re-checks
        /// the other freeze sources, so the invalidation cache can survive this unfreeze.
        /// </summary>
        internal void UnfreezeHostSettlementSync(string settlementId, string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            if (!_hostFrozenSettlementSyncIds.Remove(settlementId))
                return;

            DiagnosticLog2.Info($"[SIEGE] Host: unfroze settlement sync settlement={settlementId} reason={reason}");
            ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(
                settlementId,
                "UnfreezeHostSettlementSync:" + reason);
        }

        private void BroadcastFullSyncInternal()
        {
            // Nothing is sent when no siege is tracked.
            if (_activeSiegeSnapshots.Count == 0)
                return;

            var snapshots = _activeSiegeSnapshots.Values.ToArray();
            CoopSession.Server?.BroadcastSiegeFullSync(snapshots);
            DiagnosticLog2.Info($"[SIEGE] Full sync broadcast: {snapshots.Length} active siege(s)");
        }

        /// <summary>
        /// Send a full sync of all active sieges to newly connected clients.
        /// </summary>
        public void SendFullSync()
        {
            // Clearing first means that afterwards the tracked set holds only live, mirrored
            // sieges that were not client-initiated, and the whole set is then broadcast.
            if (!CoopSession.IsHost) return;

            _activeSiegeSnapshots.Clear();
            foreach (var settlement in Settlement.All)
            {
                if (settlement == null) continue;
                // Client-initiated sieges are skipped because the originating client already has
                // them.
                if (_clientInitiatedSieges.Contains(settlement.StringId)) continue;
                var siegeEvent = GetSettlementSiegeEvent(settlement);
                if (siegeEvent == null) continue;
                var mirrorDecision = ClassifyHostSiegeMirror(siegeEvent);
                if (!mirrorDecision.IsMainParty)
                {
                    DiagnosticLog2.Info(
                        $"[SIEGE] Host: omitted siege from full sync settlement={settlement.StringId} " +
                        DescribeHostSiegeMirrorDecision(mirrorDecision));
                    continue;
                }
                _activeSiegeSnapshots[settlement.StringId] = BuildSiegeSnapshot(settlement, siegeEvent);
            }

            BroadcastFullSyncInternal();
        }

        /// <summary>
        /// Builds snapshots from live state as SendFullSync does, leaving tracked snapshots as they
        /// are, then sends reliably to a single peer past the battle gate. An empty result is
        /// logged and no packet is sent.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            // Filters exactly like SendFullSync but builds into a local dictionary, so
            // `_activeSiegeSnapshots` and later poll diffs are unaffected.
            if (!CoopSession.IsHost || CoopSession.Server == null) return;

            var peerSnapshots = new Dictionary<string, SiegeSnapshot>();
            foreach (var settlement in Settlement.All)
            {
                if (settlement == null) continue;
                if (_clientInitiatedSieges.Contains(settlement.StringId)) continue;
                var siegeEvent = GetSettlementSiegeEvent(settlement);
                if (siegeEvent == null) continue;
                var mirrorDecision = ClassifyHostSiegeMirror(siegeEvent);
                if (!mirrorDecision.IsMainParty)
                {
                    DiagnosticLog2.Info(
                        $"[SIEGE] Host: omitted siege from spectator full sync settlement={settlement.StringId} " +
                        DescribeHostSiegeMirrorDecision(mirrorDecision));
                    continue;
                }
                peerSnapshots[settlement.StringId] = BuildSiegeSnapshot(settlement, siegeEvent);
            }

            if (peerSnapshots.Count == 0)
            {
                DiagnosticLog2.Info($"[BT SPECTATOR SYNC] Siege full sync targetPeer={peerId} count=0 reason={reason}");
                return;
            }

            var snapshots = peerSnapshots.Values.ToArray();
            // The send result is only logged; a failed send is not retried here.
            var sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                peerId,
                PacketSerializer.SerializeSiegeFullSync(snapshots));
            DiagnosticLog2.Info($"[BT SPECTATOR SYNC] Siege full sync targetPeer={peerId} sent={sent} " +
                     $"count={snapshots.Length} reason={reason}");
        }

        /// <summary>
        /// Compares the main party's besieged settlement with the one seen on the previous poll. On
        /// a change, the old siege is closed first and the new one opened. For example, A to B
        /// sends A's captured owner, then A's end unless suppressed, then B's start.
        /// </summary>
        private void ClientPollMainPartySiege()
        {
            var mainParty = MobileParty.MainParty;
            if (mainParty == null) return;

            var inSiege = mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId;
            // A null id means the main party is in no besieger camp.
            var mergedSiegeSuppressed = IsClientMergedSiegeSuppressed(inSiege);

            if (inSiege != _clientMainPartySiegeId)
            {
                if (_clientMainPartySiegeId != null)
                {
                    TrySendClientCapturedSettlementOwner(_clientMainPartySiegeId, "siege-end-transition");
                    // One-shot suppression: when it matches, the end packet is skipped, this
                    // settlement's client fingerprint and recent-start records are dropped, and
                    // the marker is cleared so later ends are sent normally.
                    if (string.Equals(_suppressClientSiegeEndSettlementId, _clientMainPartySiegeId, StringComparison.Ordinal))
                    {
                        DiagnosticLog2.Info($"[MERGED SIEGE] Client: suppressed native siege end for {_clientMainPartySiegeId}");
                        _clientSiegeFingerprints.Remove(_clientMainPartySiegeId);
                        _clientRecentSiegeStartSentUtc.Remove(_clientMainPartySiegeId);
                        _suppressClientSiegeEndSettlementId = null;
                    }
                    else
                    {
                        SendClientSiegeEnded(_clientMainPartySiegeId);
                    }
                }

                // When suppressed, no start is sent, but the stored id still advances below, so no
                // start is sent for this siege on later polls either.
                if (inSiege != null && !mergedSiegeSuppressed)
                {
                    SendClientSiegeStarted(inSiege, mainParty);
                    TrySetSiegeDefaultTactics(Settlement.Find(inSiege)?.SiegeEvent);
                }

                // Always updated after a transition, so each change is acted on once.
                _clientMainPartySiegeId = inSiege;
            }
            else if (inSiege != null && !mergedSiegeSuppressed)
            {
                // An unchanged, unsuppressed siege may get a snapshot update;
                // MaybeClientSendSiegeSnapshot decides whether one is sent.
                var s = Settlement.Find(inSiege);
                if (s != null) MaybeClientSendSiegeSnapshot(s);
            }
        }

        /// <summary>
        /// A null or empty argument matches a wait for any settlement.
        /// </summary>
        internal bool IsClientMergedSiegeWaiting(string settlementId = null)
        {
            if (!CoopSession.IsClient)
                return false;

            if (string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
                return false;

            return string.IsNullOrEmpty(settlementId) ||
                   string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True only for an attacker-mode merged wait on this exact settlement; defender waits
        /// return false.
        /// </summary>
        internal bool ShouldClientStayWaitingForMergedSiegeAssault(string settlementId)
            => CoopSession.IsClient &&
               !string.IsNullOrEmpty(settlementId) &&
               IsClientMergedSiegeWaiting(settlementId) &&
               _clientWaitingMergedSiegeMode == MergedSiegeMode.Attacker;
    }
}
