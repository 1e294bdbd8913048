/*
 * Hands control of a merged siege between the host and a client. On the host, an Active state send
 * is gated by comparing a cached expected state (`_hostExpectedMergedSiegeState`) against freshly
 * built facts through `SiegeSyncValidator`. After a takeover ack, the host can repair its own
 * attacker authority and retry that send. Authority repair rebuilds native siege membership, war
 * stance and the player siege, re-checking the camp shape after each stage. On the client, the
 * local siege is left and a waiting state is entered: attackers keep a native player siege, while
 * defenders tear theirs down and wait in the settlement menu.
 */
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.PlayerServices;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Returns true only when this peer is host, the id and mode match the host's active merged
        /// siege, the settlement still has a siege event, and the validator's decision reports
        /// `IsAttacker`. Otherwise `reason` names the first failing check, and it stays "ok" on
        /// success. The cached expected state is reused only while its `Title()` equals
        /// `settlementId`. If not, it is rebuilt and stored, so later calls for the same settlement
        /// reuse it.
        /// </summary>
        private bool TryValidateHostMergedSiegeActiveSend(string settlementId, MergedSiegeMode mode, string source, out string reason)
        {
            reason = "ok";
            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }

            if (string.IsNullOrEmpty(settlementId))
            {
                reason = "missing-settlement-id";
                return false;
            }

            // Ordinal comparison, so a null active id fails here too and the reason then shows
            // "none".
            if (!string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
            {
                reason = $"host-active-mismatch current={_hostActiveMergedSiegeSettlementId ?? "none"}";
                return false;
            }

            if (_hostActiveMergedSiegeMode != mode)
            {
                reason = $"mode-mismatch current={_hostActiveMergedSiegeMode}";
                return false;
            }

            var settlement = Settlement.Find(settlementId);
            if (settlement == null)
            {
                reason = "settlement-null";
                return false;
            }

            if (settlement.SiegeEvent == null)
            {
                reason = "siege-event-null";
                return false;
            }

            var expectedState = _hostExpectedMergedSiegeState;
            if (expectedState == null || !string.Equals((expectedState?.Title()), settlementId, StringComparison.Ordinal))
            {
                // The rebuild is tagged with "active-send-guard:" plus the caller's source, so
                // logs show which send path created the cached state.
                expectedState = BuildExpectedMergedSiegeState(settlement, mode, isHostState: true, source: "active-send-guard:" + source);
                _hostExpectedMergedSiegeState = expectedState;
            }
            // Actual facts are built against the same expected state, with no outcome applied and
            // a battle id override of 0, so both sides of the comparison describe this settlement
            // and mode.
            var actualState = BuildCurrentMergedSiegeStateFacts(
                expectedState.Value,
                isHostState: true,
                outcomeApplied: false,
                currentBattleIdOverride: 0);
            var activeSendDecision = SiegeSyncValidator.Validate(expectedState.Value, actualState);
            // The decision is logged before it is acted on, so failed guards leave the same trace
            // as passing ones.
            LogShadowDecision("send-state-active-guard", expectedState.Value, actualState, activeSendDecision, isHostState: true, source, normalLog: true);
            if (activeSendDecision.IsAttacker)
            {
                return true;
            }

            // Example: a failing decision produces "validation-" + the decision's Role + ":" + the
            // described State, which the caller receives as the reason.
            reason = $"validation-{activeSendDecision.Role}:{SiegeSyncValidator.DescribeReason(activeSendDecision.State)}";
            return false;
        }

        /// <summary>
        /// Retries an Active send after a takeover ack, for the host in attacker mode only. The
        /// cached expected state must be a `SiegeRecord` for this settlement with Mode Attacker,
        /// Target `PhaseKind.Value1` and Origin `QueueKind.Value1`. It acts only when validation
        /// currently fails for a reason `IsHostMergedSiegeRepairableReason` accepts. The steps are:
        /// re-establish host authority, rebuild the expected state, validate again, then send. True
        /// means the repaired state validated and the send went through.
        /// </summary>
        private bool TryRetryHostMergedSiegeActiveSendAfterTakeoverAck(string settlementId, MergedSiegeMode mode, string guardReason)
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }

            if (mode != MergedSiegeMode.Attacker)
            {
                return false;
            }

            // No repair while a native single-player battle is flagged or any mission is running.
            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                return false;
            }

            var expectedState = _hostExpectedMergedSiegeState;
            // The `is not` pattern also rejects a null cached state, so `facts` is non-null below.
            if (expectedState is not SiegeRecord facts ||
                !string.Equals(facts.Title(), settlementId, StringComparison.Ordinal) ||
                facts.Mode() != MergedSiegeMode.Attacker ||
                facts.Target() != PhaseKind.Value1 ||
                facts.Origin() != QueueKind.Value1)
            {
                return false;
            }

            var settlement = Settlement.Find(settlementId);
            var ghostParty = FindGhostParty();
            // Repair needs the siege event, the ghost party and the main party; the ghost becomes
            // an attacker participant and the main party the siege starter.
            if (settlement?.SiegeEvent == null || ghostParty == null || MobileParty.MainParty == null)
            {
                return false;
            }

            var actualState = BuildCurrentMergedSiegeStateFacts(
                facts,
                isHostState: true,
                outcomeApplied: false,
                currentBattleIdOverride: 0);
            var decision = SiegeSyncValidator.Validate(facts, actualState);
            // An already valid state also returns false here, because there is nothing to repair,
            // so true from this method always means a repair happened.
            if (decision.IsAttacker || !IsHostMergedSiegeRepairableReason(decision.State))
            {
                return false;
            }

            var reasonText = SiegeSyncValidator.DescribeReason(decision.State);
            DiagnosticLog2.Info(
                "[SIEGE STATE] Reconcile side=host action=active-send-repair-attempt "
                    + $"settlement={settlementId} mode={mode} reason={reasonText} guard={guardReason} source=takeover-ack "
                    + $"hostSide={actualState.IsReady()}/{actualState.IsHidden()} "
                    + $"remoteSide={actualState.IsPaused()}/{actualState.IsSynced()}");

            // Once the active merged siege is flagged as host-commanded that choice sticks;
            // otherwise it is decided from the camp's current leader.
            var hostCommands = _hostActiveMergedSiegeHostCommands || ShouldHostCommandMergedAttackerSiege(settlement);
            if (!EnsureHostMergedSiegeAuthority(settlement, ghostParty, hostCommands, out var repairReason))
            {
                DiagnosticLog2.Info(
                    "[SIEGE STATE] Reconcile side=host action=active-send-repair-failed "
                        + $"settlement={settlementId} mode={mode} reason={reasonText} guard={guardReason} source=takeover-ack "
                        + $"failure={repairReason}");
                return false;
            }

            // The expected state is rebuilt after repair because the camp and player siege have
            // just changed; the new value replaces the cache used by later send guards.
            _hostExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement, mode, isHostState: true, source: "active-send-repair:takeover-ack");
            SiegeStatus repairedActualState = BuildCurrentMergedSiegeStateFacts(
                _hostExpectedMergedSiegeState!.Value,
                isHostState: true,
                outcomeApplied: false,
                currentBattleIdOverride: 0);
            var repairedDecision = SiegeSyncValidator.Validate(_hostExpectedMergedSiegeState!.Value, repairedActualState);
            // A repair that still does not validate is logged with the camp leader and abandoned
            // without sending.
            if (!repairedDecision.IsAttacker)
            {
                DiagnosticLog2.Info(
                    "[SIEGE STATE] Reconcile side=host action=active-send-repair-invalid "
                        + $"settlement={settlementId} mode={mode} reason={SiegeSyncValidator.DescribeReason(repairedDecision.State)} "
                        + $"guard={guardReason} source=takeover-ack "
                        + $"hostSide={repairedActualState.IsReady()}/{repairedActualState.IsHidden()} "
                        + $"remoteSide={repairedActualState.IsPaused()}/{repairedActualState.IsSynced()} "
                        + $"leader={settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none"}");
                return false;
            }

            // A blocked send after a successful repair is reported as retry-send-blocked.
            if (!SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Active, source: "takeover-ack-retry"))
            {
                DiagnosticLog2.Info(
                    "[SIEGE STATE] Reconcile side=host action=active-send-repair-failed "
                        + $"settlement={settlementId} mode={mode} reason=retry-send-blocked guard={guardReason} source=takeover-ack "
                        + $"hostSide={repairedActualState.IsReady()}/{repairedActualState.IsHidden()} "
                        + $"remoteSide={repairedActualState.IsPaused()}/{repairedActualState.IsSynced()} "
                        + $"leader={settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none"}");
                return false;
            }

            DiagnosticLog2.Info(
                "[SIEGE STATE] Reconcile side=host action=active-send-repair-success "
                    + $"settlement={settlementId} mode={mode} reason={reasonText} guard={guardReason} source=takeover-ack "
                    + $"hostSide={repairedActualState.IsReady()}/{repairedActualState.IsHidden()} "
                    + $"remoteSide={repairedActualState.IsPaused()}/{repairedActualState.IsSynced()} "
                    + $"leader={settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none"}");
            return true;
        }

        /// <summary>
        /// Maps a state kind to the log surface label used for that send; any kind not listed falls
        /// back to "send-state".
        /// </summary>
        private static string DescribeMergedSiegeStateSurface(MergedSiegeStateKind state)
        {
            return state switch
            {
                MergedSiegeStateKind.Active => "send-state-active",
                MergedSiegeStateKind.Declined => "send-state-declined",
                MergedSiegeStateKind.Cancelled => "send-state-cancelled",
                MergedSiegeStateKind.Resolved => "send-state-resolved",
                _ => "send-state",
            };
        }

        /// <summary>
        /// Log label for what the client is expected to do on receipt; Declined and Cancelled share
        /// "client-should-clear-pending", unknown kinds get "client-should-inspect-state".
        /// </summary>
        private static string DescribeMergedSiegeStateProposedAction(MergedSiegeStateKind state)
        {
            return state switch
            {
                MergedSiegeStateKind.Active => "client-should-enter-wait",
                MergedSiegeStateKind.Declined or MergedSiegeStateKind.Cancelled => "client-should-clear-pending",
                MergedSiegeStateKind.Resolved => "client-should-clear-wait",
                _ => "client-should-inspect-state",
            };
        }

        /// <summary>
        /// Makes the host the native attacker of the settlement's siege. It starts a siege event
        /// with the main party if none runs. It repairs the camp shape before the native
        /// player-siege calls, after them, and again after any stored snapshot is applied. When
        /// `hostCommands` is set, it also puts the main party in charge of the camp. Any exception
        /// is caught and its message returned in `reason` with false.
        /// </summary>
        private bool EnsureHostMergedSiegeAuthority(Settlement settlement, MobileParty ghostParty, bool hostCommands, out string reason)
        {
            reason = "";
            try
            {
                if (!settlement.IsUnderSiege)
                {
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, MobileParty.MainParty);
                }

                if (settlement.SiegeEvent?.BesiegerCamp == null)
                {
                    reason = "camp-null";
                    return false;
                }

                // The first shape pass runs before `PlayerSiege` starts, so the main party and
                // ghost are already in the camp when native siege preparation begins.
                if (!EnsureHostMergedAttackerAuthorityShape(settlement, ghostParty, "host-authority:pre-native", out reason))
                {
                    return false;
                }

                // Writes the field named `_defaultBehavior` directly through Harmony's
                // `AccessTools`; if that field is not found, the null-conditional skips the write
                // without error.
                AccessTools.Field(typeof(MobileParty), "_defaultBehavior")?.SetValue(ghostParty, AiBehavior.DefendSettlement);
                ghostParty.Party.SetVisualAsDirty();
                MobileParty.MainParty?.Party?.SetVisualAsDirty();
                PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, requestedBySea: false, settlement: settlement);
                PlayerSiege.StartSiegePreparation();
                // Re-checked after `StartPlayerSiege` and `StartSiegePreparation`, since those
                // native calls run between the two passes and the camp is inspected again
                // afterwards.
                if (!EnsureHostMergedAttackerAuthorityShape(settlement, ghostParty, "host-authority:post-player-siege", out reason))
                {
                    return false;
                }

                // Without host command the existing leader and tactics are left untouched; with
                // it, the main party leads and default tactics are applied.
                if (hostCommands)
                {
                    var camp = settlement.SiegeEvent?.BesiegerCamp;
                    if (camp == null)
                    {
                        reason = "host-authority:command-camp-null";
                        return false;
                    }

                    SetBesiegerCampLeader(camp, MobileParty.MainParty);
                    TrySetSiegeDefaultTactics(settlement.SiegeEvent);
                }

                // Snapshots are keyed by settlement `StringId` and applied only after the player
                // siege exists; a final shape pass follows because the snapshot is applied to the
                // live siege.
                if (_activeSiegeSnapshots.TryGetValue(settlement.StringId, out var snapshot))
                {
                    ApplySiegeSnapshot(snapshot);
                    DiagnosticLog2.Info($"[MERGED SIEGE] Host: applied takeover siege snapshot settlement={settlement.StringId}");
                }

                if (!EnsureHostMergedAttackerAuthorityShape(settlement, ghostParty, "host-authority:post-snapshot", out reason))
                {
                    return false;
                }
                var finalCamp = settlement.SiegeEvent?.BesiegerCamp;
                DiagnosticLog2.Info($"[MERGED SIEGE] Host: ensured attacker siege authority settlement={settlement.StringId} " +
                    $"hostCommands={hostCommands} leader={finalCamp?.LeaderParty?.StringId ?? "none"}");
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Repairs camp membership for the main party (when present) and the ghost party, puts the
        /// ghost's faction at war with the defender first, then fixes defender links and logs the
        /// result. It returns false only when the camp is missing. The war-stance result is not
        /// checked, and an exception rethrown by a participant repair propagates to the caller's
        /// catch.
        /// </summary>
        private bool EnsureHostMergedAttackerAuthorityShape(Settlement settlement, MobileParty ghostParty, string source, out string reason)
        {
            reason = "";
            var camp = settlement.SiegeEvent?.BesiegerCamp;
            if (camp == null)
            {
                reason = source + ":camp-null";
                return false;
            }

            var mainParty = MobileParty.MainParty;
            if (mainParty != null)
            {
                EnsureHostMergedAttackerParticipant(settlement, camp, mainParty, source, "main");
            }

            EnsureMergedAttackerWarStance(ghostParty, settlement, source);
            EnsureHostMergedAttackerParticipant(settlement, camp, ghostParty, source, "ghost");
            EnsureSettlementDefenderPartyLinks(settlement, source);
            LogHostMergedAttackerAuthorityShape(settlement, camp, ghostParty, source);
            return true;
        }

        /// <summary>
        /// Leaves the party alone when it already points at this camp and appears in the native
        /// attacker list. Otherwise it assigns the camp and logs camp, side and legality flags
        /// before and after as 1/0 values. Failures are logged with the base exception message and
        /// rethrown.
        /// </summary>
        private static void EnsureHostMergedAttackerParticipant(
            Settlement settlement,
            BesiegerCamp camp,
            MobileParty party,
            string source,
            string role)
        {
            var campMatches = ReferenceEquals(party.BesiegerCamp, camp);
            var sideMatches = IsPartyInNativeAttackerList(camp, party);
            if (campMatches && sideMatches)
            {
                return;
            }

            try
            {
                var legalBefore = CanPartyLegallyJoinAttackerSide(settlement, party);
                if (campMatches && !sideMatches)
                {
                    // Camp set but missing from the attacker list: the camp is cleared first, so
                    // the following assignment changes the value rather than assigning the same
                    // camp again.
                    party.BesiegerCamp = null;
                }

                party.BesiegerCamp = camp;
                var sideAfter = IsPartyInNativeAttackerList(camp, party);
                var legalAfter = CanPartyLegallyJoinAttackerSide(settlement, party);
                DiagnosticLog2.Info($"[MERGED SIEGE] Host: repaired attacker participant settlement={settlement.StringId} " +
                    $"source={source} role={role} party={DescribeParty(party)} " +
                    $"campBefore={(campMatches ? 1 : 0)} sideBefore={(sideMatches ? 1 : 0)} " +
                    $"legalBefore={(legalBefore ? 1 : 0)} sideAfter={(sideAfter ? 1 : 0)} legalAfter={(legalAfter ? 1 : 0)}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[MERGED SIEGE] Host: repair attacker participant failed settlement={settlement.StringId} " +
                    $"source={source} role={role} party={DescribeParty(party)} ex={ex.GetBaseException().Message}");
                throw;
            }
        }

        /// <summary>
        /// Diagnostic only: logs the ghost's faction relations to the defender and to the camp
        /// leader, and swallows its own exceptions so logging cannot break the authority path.
        /// </summary>
        private static void LogHostMergedAttackerAuthorityShape(
            Settlement settlement,
            BesiegerCamp camp,
            MobileParty ghostParty,
            string source)
        {
            try
            {
                var ghostFaction = ghostParty.MapFaction;
                var defenderFaction = settlement.MapFaction;
                var leaderFaction = camp.LeaderParty?.MapFaction;
                var ghostInNativeAttackerList = IsPartyInNativeAttackerList(camp, ghostParty);
                var ghostLegal = CanPartyLegallyJoinAttackerSide(settlement, ghostParty);
                // Each war flag is false when either faction is null, rather than calling
                // `FactionManager` with a null faction.
                var ghostWarAgainstDefender = ghostFaction != null &&
                    defenderFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(ghostFaction, defenderFaction);
                var ghostWarAgainstLeader = ghostFaction != null &&
                    leaderFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(ghostFaction, leaderFaction);

                DiagnosticLog2.Info($"[MERGED SIEGE] Host: attacker authority shape settlement={settlement.StringId} " +
                    $"source={source} ghost={DescribeParty(ghostParty)} leader={camp.LeaderParty?.StringId ?? "none"} " +
                    $"ghostFaction={ghostFaction?.StringId ?? "none"} defenderFaction={defenderFaction?.StringId ?? "none"} leaderFaction={leaderFaction?.StringId ?? "none"} " +
                    $"ghostSide={(ghostInNativeAttackerList ? 1 : 0)} ghostLegal={(ghostLegal ? 1 : 0)} " +
                    $"ghostWarDefender={(ghostWarAgainstDefender ? 1 : 0)} ghostWarLeader={(ghostWarAgainstLeader ? 1 : 0)}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[MERGED SIEGE] Host: attacker authority shape failed settlement={settlement.StringId} " +
                    $"source={source} ghost={DescribeParty(ghostParty)} ex={ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Asks the siege event whether the party may join the attacker side; a missing siege event
        /// or any exception gives false, the latter also logged.
        /// </summary>
        private static bool CanPartyLegallyJoinAttackerSide(Settlement settlement, MobileParty party)
        {
            try
            {
                return settlement.SiegeEvent?.CanPartyJoinSide(party.Party, BattleSideEnum.Attacker) ?? false;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[MERGED SIEGE] Attacker participant legality check failed settlement={settlement.StringId} " +
                    $"party={DescribeParty(party)} ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Host defense takeover: requires a fortification under siege. It places the ghost party
        /// in the settlement's state and detaches it from any besieger camp, then marks the ghost
        /// and settlement visuals and the settlement level mask dirty. A null settlement reports
        /// the same "settlement-not-under-siege" reason.
        /// </summary>
        private bool EnsureHostMergedDefenseAuthority(Settlement settlement, MobileParty ghostParty, out string reason)
        {
            reason = "";
            try
            {
                if (settlement == null || !settlement.IsFortification || settlement.SiegeEvent == null)
                {
                    reason = "settlement-not-under-siege";
                    return false;
                }

                ApplyGhostPartySettlementState(ghostParty, settlement, $"host-merged-defense {settlement.StringId}");
                DetachPartyFromBesiegerCamp(ghostParty, $"host-merged-defense {settlement.StringId}");
                ghostParty.Party.SetVisualAsDirty();
                settlement.Party.SetLevelMaskIsDirty();
                settlement.Party.SetVisualAsDirty();
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns whether the attacker's faction ends up at war with the settlement's faction. It
        /// is false when either faction is missing, when they are the same faction (war is never
        /// declared then), or on an exception. On the host, a remote-keyed attacker faction has war
        /// declared inside suppressed host event broadcasting. If that did not take effect, war is
        /// declared once more outside suppression.
        /// </summary>
        private static bool EnsureMergedAttackerWarStance(
            MobileParty? attackerParty,
            Settlement settlement,
            string source)
        {
            if (attackerParty?.MapFaction == null || settlement?.MapFaction == null)
            {
                return false;
            }

            var attackerFaction = attackerParty.MapFaction;
            var defenderFaction = settlement.MapFaction;
            if (ReferenceEquals(attackerFaction, defenderFaction))
            {
                DiagnosticLog2.Info($"[MERGED SIEGE] Attacker stance repair skipped settlement={settlement.StringId} " +
                    $"source={source} party={attackerParty.StringId ?? "none"} reason=same-faction");
                return false;
            }

            if (FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction))
            {
                return true;
            }

            // A faction counts as synthetic when its `StringId` is a remote key per
            // `RemoteClanSync`; only that case on the host uses the suppressed path.
            var syntheticFaction = RemoteClanSync.IsRemoteKey(attackerFaction.StringId);
            var suppressChildFactionEvents = CoopSession.IsHost && syntheticFaction;
            var childFactionEventApplyPassed = false;
            try
            {
                if (suppressChildFactionEvents)
                {
                    KingdomSyncBehavior.RunWithHostEventBroadcastSuppressed(() =>
                    {
                        // Set as soon as the callback runs, so the log's applyInternal=1 shows the
                        // suppression wrapper invoked it even if no declaration was needed.
                        childFactionEventApplyPassed = true;
                        if (!FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction))
                        {
                            FactionManager.DeclareWar(attackerFaction, defenderFaction);
                        }
                    });
                    // Fallback: a declaration made here is outside the suppression wrapper, so its
                    // events are not covered by `RunWithHostEventBroadcastSuppressed`.
                    var warAfterInternal = FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction);
                    if (!warAfterInternal)
                    {
                        FactionManager.DeclareWar(attackerFaction, defenderFaction);
                    }
                    var warAfterFallback = FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction);
                    DiagnosticLog2.Info($"[MERGED SIEGE] Attacker stance repair settlement={settlement.StringId} " +
                        $"source={source} party={attackerParty.StringId ?? "none"} attackerFaction={attackerFaction.StringId ?? "none"} " +
                        $"defenderFaction={defenderFaction.StringId ?? "none"} synthetic=1 applyInternal={(childFactionEventApplyPassed ? 1 : 0)} " +
                        $"afterInternal={(warAfterInternal ? 1 : 0)} result={(warAfterFallback ? "war" : "not-war")}");
                    return warAfterFallback;
                }

                FactionManager.DeclareWar(attackerFaction, defenderFaction);
                var warAfter = FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction);
                DiagnosticLog2.Info($"[MERGED SIEGE] Attacker stance repair settlement={settlement.StringId} " +
                    $"source={source} party={attackerParty.StringId ?? "none"} attackerFaction={attackerFaction.StringId ?? "none"} " +
                    $"defenderFaction={defenderFaction.StringId ?? "none"} synthetic={(syntheticFaction ? 1 : 0)} " +
                    $"result={(warAfter ? "war" : "not-war")}");
                return warAfter;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[MERGED SIEGE] Attacker stance repair failed settlement={settlement.StringId} " +
                    $"source={source} party={attackerParty.StringId ?? "none"} attackerFaction={attackerFaction.StringId ?? "none"} " +
                    $"defenderFaction={defenderFaction.StringId ?? "none"} ex={ex.GetType().Name}:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The host takes command when the camp has no leader, when the main party leads, or when
        /// the leader's id is in `CoopSession.GhostPartyIds`; a camp led by any other party, such
        /// as an AI lord, returns false.
        /// </summary>
        private bool ShouldHostCommandMergedAttackerSiege(Settlement settlement)
        {
            var leader = settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
            if (leader == null)
            {
                return true;
            }

            if (IsSameParty(leader, MobileParty.MainParty))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(leader.StringId) && CoopSession.GhostPartyIds.Contains(leader.StringId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the client's own siege authority so the host can take over. Each of the three
        /// steps (leave menu, finalize player siege, clear besieger camp) has its own try, so one
        /// failure is logged once and the later steps still run.
        /// </summary>
        private void ExitClientSiegeAuthorityForMergedTakeover(Settlement settlement, MergedSiegeMode mode)
        {
            var settlementId = settlement.StringId;
            if (mode == MergedSiegeMode.Attacker &&
                string.Equals(MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                // Recorded before any teardown, and only when the main party is actually besieging
                // this settlement in attacker mode.
                _suppressClientSiegeEndSettlementId = settlementId;
            }

            try
            {
                var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
                // Only the siege strategies menu or a merged wait menu is exited; any other
                // current menu is left as it is.
                if (menuId == "menu_siege_strategies" || IsMergedWaitMenu(menuId))
                {
                    GameMenu.ExitToLast();
                }
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce("merged-takeover-exit:exit-current-menu", ex, MobileParty.MainParty, settlement, $"mode={mode}");
            }

            try
            {
                PlayerSiege.FinalizePlayerSiege();
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce("merged-takeover-exit:finalize-player-siege", ex, MobileParty.MainParty, settlement, $"mode={mode}");
            }

            try
            {
                // The check is repeated after finalization, so the main party's camp is cleared
                // only if it still points at this settlement's siege.
                if (mode == MergedSiegeMode.Attacker &&
                    MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId)
                {
                    MobileParty.MainParty.BesiegerCamp = null;
                }
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce("merged-takeover-exit:clear-main-besieger-camp", ex, MobileParty.MainParty, settlement, $"mode={mode}");
            }

            DiagnosticLog2.Info($"[MERGED SIEGE] Client: exited local siege authority settlement={settlementId} mode={mode}");
        }

        /// <summary>
        /// Moves the client from pending to waiting for a merged siege. A missing settlement or
        /// ghost party, or an early setup failure, clears the pending id and returns without
        /// waiting. The attacker path keeps a native player siege mirroring the host; the defender
        /// path tears the local siege down and waits in the settlement encounter menu. An exception
        /// during setup is logged but still falls through into the waiting state.
        /// </summary>
        private void EnterClientMergedSiegeWaitingState(string settlementId, MergedSiegeMode mode)
        {
            var settlement = Settlement.Find(settlementId);
            var ghostParty = FindGhostParty();
            if (settlement == null || ghostParty == null)
            {
                _clientPendingMergedSiegeSettlementId = null;
                return;
            }

            // Owner clan id of the settlement's town at entry, or empty when there is no town or
            // owner clan.
            _clientMergedSiegeOriginalOwnerClanId = settlement.Town?.OwnerClan?.StringId ?? string.Empty;

            try
            {
                if (mode == MergedSiegeMode.Attacker)
                {
                    // The host's visual siege must produce a besieger camp before the client can
                    // join it; without a camp the wait is abandoned.
                    EnsureRemoteHostPlayerVisualSiege(settlementId, ghostParty);
                    if (settlement.SiegeEvent?.BesiegerCamp == null)
                    {
                        _clientPendingMergedSiegeSettlementId = null;
                        return;
                    }

                    EnsureClientMergedAttackerParticipants(settlement, ghostParty, "wait-enter");

                    PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, requestedBySea: false, settlement: settlement);
                    PlayerSiege.StartSiegePreparation();

                    // The host's snapshot is applied after the client's player siege starts, then
                    // default tactics are set and the menu inputs validated against the waiting
                    // state.
                    if (_activeSiegeSnapshots.TryGetValue(settlementId, out var snapshot))
                    {
                        ApplySiegeSnapshot(snapshot);
                        DiagnosticLog2.Info($"[MERGED SIEGE] Client: applied host siege snapshot settlement={settlementId}");
                    }
                    TrySetSiegeDefaultTactics(settlement.SiegeEvent);
                    TryValidateClientMergedAttackerWaitingMenuInputs(settlement, "wait-enter-before-bt-menu", requireWaitingState: true);
                }
                else
                {
                    // Defender order: leave local authority, clear any encounter-promoted siege,
                    // force teardown, then build a settlement encounter and switch to the wait
                    // menu; failure of the last two abandons the wait.
                    ExitClientSiegeAuthorityForMergedTakeover(settlement, mode);
                    ClearClientEncounterPromotedSiege(settlementId, "merged-defender-wait-enter");
                    ForceTeardownClientSiege(settlement, $"merged-defender-wait {settlementId}");
                    if (!EnsureClientSettlementEncounterForMergedWait(settlement, "merged-defender-wait-enter"))
                    {
                        _clientPendingMergedSiegeSettlementId = null;
                        return;
                    }

                    if (!TrySwitchClientMergedDefenderWaitMenu(settlement, "merged-defender-wait-enter"))
                    {
                        _clientPendingMergedSiegeSettlementId = null;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // No return here: the waiting fields below are still set even when setup threw.
                DiagnosticLog2.Info($"[MERGED SIEGE] Client: waiting-state start failed settlement={settlementId} mode={mode} ex={ex}");
            }

            // Pending fields are cleared, with pending mode reset to Attacker, before the waiting
            // fields and client expected state are recorded.
            _clientPendingMergedSiegeSettlementId = null;
            _clientPendingMergedSiegeMode = MergedSiegeMode.Attacker;
            _clientWaitingMergedSiegeSettlementId = settlementId;
            _clientWaitingMergedSiegeMode = mode;
            _clientExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement, mode, isHostState: false, source: "client-wait-enter");
            var waitingActualState = BuildCurrentMergedSiegeStateFacts(
                _clientExpectedMergedSiegeState.Value,
                isHostState: false,
                outcomeApplied: false,
                currentBattleIdOverride: 0);
            // The validator decision is only logged; it does not stop entry into the waiting
            // state.
            var waitingEnterDecision = SiegeSyncValidator.Validate(_clientExpectedMergedSiegeState.Value, waitingActualState);
            LogShadowDecision("client-merged-waiting", _clientExpectedMergedSiegeState.Value, waitingActualState, waitingEnterDecision, isHostState: false, source: "client-wait-enter", normalLog: true);
            if (mode == MergedSiegeMode.Attacker)
            {
                // The attacker wait menu is switched to only after the waiting fields are set.
                TrySwitchClientMergedAttackerWaitMenu(settlement, "merged-attacker-wait-enter");
            }

            var menuContext = Campaign.Current?.CurrentMenuContext;
            var menuManager = Campaign.Current?.GameMenuManager;
            // A refresh is considered only if the client is still on the siege strategies or
            // interrupted siege preparations menu.
            if (menuContext?.GameMenu?.StringId == "menu_siege_strategies" ||
                menuContext?.GameMenu?.StringId == "encounter_interrupted_siege_preparations")
            {
                if (menuManager != null)
                {
                    try
                    {
                        if (mode == MergedSiegeMode.Attacker)
                        {
                            // BT's attacker "passive wait" menu already displays waiting text and
                            // only exposes Refresh. Native refresh rebuilds/reactivates siege options.
                            DiagnosticLog2.Info(
                                $"[MERGED SIEGE] Client: skipped attacker waiting menu refresh settlement={settlementId} " +
                                $"mode={mode} menu={menuContext.GameMenu?.StringId ?? "none"} reason=bt-passive-wait-menu");
                        }
                        else
                        {
                            menuManager.RefreshMenuOptions(menuContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.Info($"[MERGED SIEGE] Client: waiting menu refresh failed settlement={settlementId} " +
                            $"mode={mode} menu={menuContext.GameMenu?.StringId ?? "none"} ex={ex.Message}");
                    }
                }
            }

            // Shown even if setup threw, with text chosen by mode.
            InformationManager.DisplayMessage(new InformationMessage(
                mode == MergedSiegeMode.Attacker
                    ? "[BT] You are now waiting for the siege outcome."
                    : "[BT] Host has taken command of the defense. Please wait inside the settlement.",
                Colors.Yellow));
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: waiting state active settlement={settlementId} mode={mode}");
        }
    }
}
