/*
 * Runs the host side of a merged siege's lifecycle: resolving or cancelling clears the shared
 * _hostActiveMergedSiege* fields, runs SiegePlanner.Evaluate for logging, releases the host
 * active-assault pause and broadcasts the new state. The pause belongs to a single settlement id
 * held in _hostMergedActiveAssaultPauseSettlementId. Begin sets that id and pauses the game,
 * Release clears it only for the matching id, and Enforce re-checks the pause and cancels or
 * releases it according to the planner's flags. On the client, helpers rebuild the attacker
 * waiting menu by re-adding the main and ghost parties to the besieger camp and repairing the camp
 * leader and AI target through reflection. In test mode, a one-shot helper removes the ghost party
 * from the native besieger list and clears its camp field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Diagnostics;
using BannerlordTogether.Diagnostics;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Ends the host's active merged siege after a completed battle. It clears the shared
        /// state, logs a planner decision, drops the pause and then notifies peers.
        /// </summary>
        private void ResolveHostMergedSiegeState(
            string settlementId,
            MergedSiegeMode mode,
            string originalOwnerClanId,
            Settlement activeSettlement,
            string reason,
            uint completedBattleId = 0)
        {
            // This guard makes resolve run once per siege: a second call for the same settlement
            // finds the active id already null and only logs. A call for a settlement other than
            // the active one is ignored too.
            if (string.IsNullOrEmpty(settlementId) ||
                !string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug(
                    "[MERGED SIEGE] Host: resolve skipped because merged siege is no longer active " +
                    $"settlement={settlementId} active={_hostActiveMergedSiegeSettlementId ?? "none"} mode={mode} reason={reason}");
                return;
            }

            // Clearing happens before planning and broadcasting, so any code reached from the
            // sends below already sees no active merged siege. Mode falls back to Attacker as its
            // default value.
            _hostActiveMergedSiegeSettlementId = null;
            _hostActiveMergedSiegeMode = MergedSiegeMode.Attacker;
            _hostActiveMergedSiegeHostCommands = false;
            _hostActiveMergedSiegeOriginalOwnerClanId = null;
            _hostActiveMergedSiegeBattleId = 0;
            _hostActiveMergedSiegeBattleWasSallyOut = false;
            _hostExpectedMergedSiegeState = null;
            ClearHostMergedDefenderSallyOutRebaseGuard("resolve:" + reason);
            ResetHostEmptyKeepOwnerNotAttackerRecoveryState(settlementId, completedBattleId, "resolve:" + reason);
            _e2eBlockHostEmptyLordsHallNativeCompletion = false;
            ResetHostAiLedMergedAttackerWaitDiagnostics();
            // IsActive is set to true by hand because the fields it would be read from were just
            // cleared. HostPauseOwned is read here, before the release further down, so the
            // planner sees the pause as still held.
            var planContext = new SiegePlanInput
            {
                IsHost = true,
                SettlementId = settlementId,
                Mode = mode,
                IsActive = true,
                HostPauseOwned = string.Equals(
                    _hostMergedActiveAssaultPauseSettlementId,
                    settlementId,
                    StringComparison.Ordinal),
                IsResolved = true
            };
            string operationCaller = "HostLifecycle";
            // The planner result is only logged here. The steps that follow run the same way
            // whatever it returns.
            SiegePlanResult planDecision = SiegePlanner.Evaluate(in planContext);
            LogSiegePlan(operationCaller, in planContext, in planDecision, "ResolveHostMergedSiegeState:" + reason, true);
            // Unpauses only if this settlement owns the pause. If another settlement holds it, the
            // call returns without changing anything.
            ReleaseHostMergedActiveAssaultPause(settlementId, "resolve:" + reason, true);
            DiagnosticLog2.Info(
                $"[MERGED SIEGE] Host: merged siege resolved settlement={settlementId} " +
                $"mode={mode} reason={reason}");

            // Only a defender inside the settlement, with a live settlement object, gets the full
            // aftermath message with the original owner clan and battle id. Every other case,
            // including a null settlement, falls back to a plain Resolved state.
            if (mode == MergedSiegeMode.DefenderInsideSettlement && activeSettlement != null)
            {
                SendMergedSiegeAftermath(activeSettlement, mode, originalOwnerClanId, completedBattleId);
            }
            else
            {
                SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Resolved, "unspecified");
            }
        }

        /// <summary>
        /// Aborts a merged siege on the host. Unlike resolve, it does not require settlementId to
        /// match the active merged siege; any non-empty id goes through the full cleanup and
        /// broadcast.
        /// </summary>
        private void CancelHostMergedSiegeState(string settlementId, MergedSiegeMode mode, string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            MobileParty ghostParty = FindGhostParty();
            // Only attacker-mode sieges place the ghost party in the besieger camp, so only that
            // mode needs ghost cleanup. Settlement.Find may return null, and the id is passed
            // separately for that reason.
            if (mode == MergedSiegeMode.Attacker && ghostParty != null)
            {
                ClearHostGhostAfterMergedAttackerCancel(
                    ghostParty,
                    Settlement.Find(settlementId),
                    settlementId,
                    reason);
            }

            // Pause ownership is sampled before the release call below, so the log records whether
            // this cancel took the pause away.
            var planContext = new SiegePlanInput
            {
                IsHost = true,
                SettlementId = settlementId,
                Mode = mode,
                IsActive = true,
                HostPauseOwned = string.Equals(
                    _hostMergedActiveAssaultPauseSettlementId,
                    settlementId,
                    StringComparison.Ordinal),
                IsCancelled = true
            };
            string operationCaller = "HostLifecycle";
            SiegePlanResult planDecision = SiegePlanner.Evaluate(in planContext);
            LogSiegePlan(operationCaller, in planContext, in planDecision, "CancelHostMergedSiegeState:" + reason, true);
            _hostActiveMergedSiegeSettlementId = null;
            _hostActiveMergedSiegeMode = MergedSiegeMode.Attacker;
            _hostActiveMergedSiegeHostCommands = false;
            _hostActiveMergedSiegeOriginalOwnerClanId = null;
            _hostActiveMergedSiegeBattleId = 0;
            _hostActiveMergedSiegeBattleWasSallyOut = false;
            _hostExpectedMergedSiegeState = null;
            ClearHostMergedDefenderSallyOutRebaseGuard("cancel:" + reason);
            ResetHostAiLedMergedAttackerWaitDiagnostics();
            // Releases host-side holds in order: the active-assault pause (with unpause), the
            // pre-assault join window, and the frozen-settlement invalidation state. The last is
            // released only if the settlement is no longer frozen, as the callee's name states.
            ReleaseHostMergedActiveAssaultPause(settlementId, "cancel:" + reason, true);
            ReleaseHostPreAssaultSiegeJoinWindow(settlementId, "cancel:" + reason);
            ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(
                settlementId,
                "MergedSiegeCancel:" + reason);
            DiagnosticLog2.Info(
                $"[SIEGE STATE] Reconcile side=host action=cancel settlement={settlementId} " +
                $"mode={mode} reason={reason}");
            DiagnosticLog2.Info(
                $"[MERGED SIEGE] Host: merged siege cancelled settlement={settlementId} " +
                $"mode={mode} reason={reason}");
            // Peers get a Cancelled state rather than the Resolved state or aftermath message that
            // the resolve path sends.
            SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Cancelled, "unspecified");
        }

        /// <summary>
        /// Takes or refreshes the host pause for an assault in progress. If a different settlement
        /// held the pause, its id is overwritten without a release call, so only the newest
        /// settlement can release it later.
        /// </summary>
        private void BeginHostMergedActiveAssaultPause(string settlementId, string source)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            // "Refreshing" means the same settlement already owns the pause. That value feeds
            // HostPauseOwned and the log wording, but the pause is applied either way.
            bool refreshing = string.Equals(
                _hostMergedActiveAssaultPauseSettlementId,
                settlementId,
                StringComparison.Ordinal);
            // AssaultJustified and ActiveAssaultWait are fixed inputs here; the caller is taken to
            // have already decided that an assault is under way. The plan is only logged, and it
            // does not gate the pause.
            var planContext = new SiegePlanInput
            {
                IsHost = true,
                SettlementId = settlementId,
                Mode = _hostActiveMergedSiegeMode,
                IsActive = IsHostMergedSiegeActive(settlementId),
                HostPauseOwned = refreshing,
                AssaultJustified = true,
                CurrentPosition = LocalAssaultPosition.ActiveAssaultWait
            };
            string operationCaller = "HostPause";
            SiegePlanResult planDecision = SiegePlanner.Evaluate(in planContext);
            LogSiegePlan(operationCaller, in planContext, in planDecision, source, true);
            // Ownership is recorded before the game is paused. Release and Enforce check this id
            // to decide whether they may act.
            _hostMergedActiveAssaultPauseSettlementId = settlementId;
            CoopSubModule.SetPaused(true, "Battle", true);
            DiagnosticLog2.Info(
                $"[MERGED SIEGE] Host: active assault pause {(refreshing ? "refreshed" : "started")} settlement={settlementId} source={source}");
            LogShadowObservation(
                "active-assault-pause",
                settlementId,
                _hostActiveMergedSiegeMode,
                "continue-active-assault-pause",
                refreshing ? "refresh" : "start",
                source);
        }

        /// <summary>
        /// Gives up the pause only when settlementId is the current owner. With unpause false,
        /// ownership is cleared but the game stays paused, leaving the caller to decide when time
        /// resumes.
        /// </summary>
        private void ReleaseHostMergedActiveAssaultPause(string settlementId, string source, bool unpause)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            if (!string.Equals(_hostMergedActiveAssaultPauseSettlementId, settlementId, StringComparison.Ordinal))
            {
                return;
            }

            // Ownership is cleared before unpausing, so any code reached from SetPaused already
            // sees no owner.
            _hostMergedActiveAssaultPauseSettlementId = null;
            if (unpause)
            {
                CoopSubModule.SetPaused(false, "Battle", true);
            }
            DiagnosticLog2.Info(
                $"[MERGED SIEGE] Host: active assault pause released settlement={settlementId} " +
                $"source={source} unpause={unpause}");
            LogShadowObservation(
                "active-assault-pause-release",
                settlementId,
                _hostActiveMergedSiegeMode,
                "release-active-assault-pause",
                source,
                nameof(ReleaseHostMergedActiveAssaultPause));
        }

        /// <summary>
        /// Re-checks the held pause against live game state and lets the planner decide whether to
        /// keep it, release it or cancel the whole merged siege. It does nothing when no settlement
        /// owns the pause.
        /// </summary>
        private void EnforceHostActiveAssaultPauseInvariant(string source)
        {
            if (!CoopSession.IsHost ||
                string.IsNullOrEmpty(_hostMergedActiveAssaultPauseSettlementId))
            {
                return;
            }

            string settlementId = _hostMergedActiveAssaultPauseSettlementId ?? string.Empty;
            bool mergedActive = IsHostMergedSiegeActive(settlementId);
            // When the assault is not justified, the position is forced to OpenAssaultSetup
            // without reading menus, so the planner sees a setup phase rather than a battle or
            // wait.
            bool assaultJustified = IsHostActiveAssaultPauseJustified(settlementId);
            var planContext = new SiegePlanInput
            {
                IsHost = true,
                SettlementId = settlementId,
                Mode = _hostActiveMergedSiegeMode,
                IsActive = mergedActive,
                HostPauseOwned = true,
                AssaultJustified = assaultJustified,
                CurrentPosition = assaultJustified
                    ? GetHostActiveAssaultLocalPosition(settlementId)
                    : LocalAssaultPosition.OpenAssaultSetup
            };
            string operationCaller = "HostPause";
            SiegePlanResult planDecision = SiegePlanner.Evaluate(in planContext);
            // Zero operations means the pause stays as it is. In that case nothing is logged, so
            // the check can run often without adding log lines.
            if (planDecision.OperationCount == 0)
            {
                return;
            }
            LogSiegePlan(operationCaller, in planContext, in planDecision, source, true);

            // Cancelling needs both flags and a merged siege that is still active. Cancel then
            // releases the pause itself with unpause=true, so no separate release is needed on
            // that branch.
            if (planDecision.HasOperation(PlanFlag.CancelMergedSiege) &&
                planDecision.HasOperation(PlanFlag.ClearMergedState) &&
                mergedActive)
            {
                CancelHostMergedSiegeState(
                    settlementId,
                    _hostActiveMergedSiegeMode,
                    "state-machine:" + planDecision.Explanation + ":" + source);
            }
            else if (planDecision.HasOperation(PlanFlag.ReleaseHostPause))
            {
                ReleaseHostMergedActiveAssaultPause(
                    settlementId,
                    "state-machine:" + planDecision.Explanation + ":" + source,
                    planDecision.HasOperation(PlanFlag.UnpauseGame));
            }
        }

        /// <summary>
        /// Decides whether the host pause still has a reason to exist. Checks run cheapest-first,
        /// and a running mission or battle simulation counts as justified even before the
        /// settlement's local siege assault is checked.
        /// </summary>
        private bool IsHostActiveAssaultPauseJustified(string settlementId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            if (!IsHostMergedSiegeActive(settlementId))
            {
                return false;
            }

            // Only attacker and defender-inside-settlement modes can hold an assault pause. Any
            // other merged mode returns false at this point.
            if (_hostActiveMergedSiegeMode != MergedSiegeMode.Attacker &&
                _hostActiveMergedSiegeMode != MergedSiegeMode.DefenderInsideSettlement)
            {
                return false;
            }

            if (Mission.Current != null ||
                PlayerEncounter.CurrentBattleSimulation != null)
            {
                return true;
            }

            // Outside a mission, the settlement must have a local active siege assault. For
            // example, with no mission, no simulation and no assault at the settlement, this
            // returns false even if the encounter menu is open.
            if (!IsAnyLocalActiveSiegeAssaultForSettlement(Settlement.Find(settlementId)))
            {
                return false;
            }

            string menuStringId = Campaign.Current?
                .CurrentMenuContext?
                .GameMenu?
                .StringId;
            // The join-siege or encounter menu, or a live PlayerEncounter, means the player is
            // waiting at the assault. Failing those, a map event on the main party still counts as
            // justified.
            if (string.Equals(menuStringId, "join_siege_event", StringComparison.Ordinal) ||
                string.Equals(menuStringId, "encounter", StringComparison.Ordinal) ||
                PlayerEncounter.Current != null)
            {
                return true;
            }

            return MobileParty.MainParty?.MapEvent != null;
        }

        /// <summary>
        /// Maps the local game state to an assault position for the planner. The checks run in
        /// priority order: a mission, simulation or main-party map event gives Battle, then the
        /// join menu, encounter menu or PlayerEncounter gives Wait, and anything else gives
        /// OpenAssaultSetup. For example, a main party with a map event while the encounter menu is
        /// open yields Battle, because the map event is checked first.
        /// </summary>
        private static LocalAssaultPosition GetHostActiveAssaultLocalPosition(string settlementId)
        {
            if (Mission.Current != null ||
                PlayerEncounter.CurrentBattleSimulation != null)
            {
                return LocalAssaultPosition.ActiveAssaultBattle;
            }

            if (MobileParty.MainParty?.MapEvent != null)
            {
                return LocalAssaultPosition.ActiveAssaultBattle;
            }

            string menuStringId = Campaign.Current?
                .CurrentMenuContext?
                .GameMenu?
                .StringId;
            if (string.Equals(menuStringId, "join_siege_event", StringComparison.Ordinal))
            {
                return LocalAssaultPosition.ActiveAssaultWait;
            }

            if (string.Equals(menuStringId, "encounter", StringComparison.Ordinal) ||
                PlayerEncounter.Current != null)
            {
                return LocalAssaultPosition.ActiveAssaultWait;
            }

            return LocalAssaultPosition.OpenAssaultSetup;
        }

        /// <summary>
        /// Rebuilds the client's attacker waiting menu for a merged siege. It runs only on a client
        /// that should still be waiting and only while the settlement has a siege event.
        /// </summary>
        private void TryRestoreClientMergedAttackerWaitingMenu(string settlementId, string source)
        {
            if (!CoopSession.IsClient || !ShouldClientStayWaitingForMergedSiegeAssault(settlementId))
            {
                return;
            }

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.SiegeEvent == null)
            {
                return;
            }

            // The order matters: war stance and camp membership are repaired before
            // StartPlayerSiege and StartSiegePreparation, so the native siege sees the parties on
            // the attacker side. Inputs are then validated before the menu is switched. Any
            // exception, including the one rethrown from participant repair, stops the remaining
            // steps and is only logged.
            try
            {
                MobileParty ghostParty = FindGhostParty();
                if (ghostParty != null)
                {
                    EnsureMergedAttackerWarStance(ghostParty, settlement, "restore:" + source);
                }

                EnsureClientMergedAttackerParticipants(settlement, ghostParty, "restore:" + source);
                PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, false, settlement);
                PlayerSiege.StartSiegePreparation();
                TryValidateClientMergedAttackerWaitingMenuInputs(settlement, "restore:" + source, true);
                TrySwitchClientMergedAttackerWaitMenu(settlement, "restore:" + source);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info(
                    $"[MERGED SIEGE] Client: restore attacker wait menu failed settlement={settlementId} " +
                    $"source={source} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Makes sure the client's main party and the ghost party are both in the besieger camp and
        /// listed on its native attacker side. It also repairs the camp leader and points the
        /// ghost's AI at the settlement.
        /// </summary>
        private void EnsureClientMergedAttackerParticipants(
            Settlement settlement,
            MobileParty ghostParty,
            string source)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            BesiegerCamp camp = settlement.SiegeEvent?.BesiegerCamp;
            if (camp == null)
            {
                return;
            }

            // Defender shells are ensured first, before attackers are added to the camp.
            EnsureClientSettlementDefenderShells(settlement);

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty != null)
            {
                EnsureClientMergedAttackerParticipant(settlement, camp, mainParty, source, "main");
            }

            if (ghostParty != null)
            {
                EnsureClientMergedAttackerParticipant(settlement, camp, ghostParty, source, "ghost");

                // The leader is replaced only if both conditions hold: the current leader is
                // missing from the attacker list, and it belongs to the merged host side. A host
                // party counts as merged if it is the main party, the ghost, a known ghost id or
                // has a bt_ghost_ prefix. A null leader satisfies both, so the ghost becomes
                // leader. An unrelated lord who is missing from the list is left in place, and a
                // host-side leader who is already listed is kept.
                MobileParty currentLeader = camp.LeaderParty;
                string currentLeaderId = currentLeader?.StringId ?? string.Empty;
                bool currentLeaderMissingFromSide =
                    currentLeader == null ||
                    !IsPartyInNativeAttackerList(camp, currentLeader);
                bool currentLeaderBelongsToMergedHost =
                    currentLeader == null ||
                    IsSameParty(currentLeader, MobileParty.MainParty) ||
                    IsSameParty(currentLeader, ghostParty) ||
                    (currentLeaderId.Length > 0 &&
                     (CoopSession.GhostPartyIds.Contains(currentLeaderId) ||
                      currentLeaderId.StartsWith("bt_ghost_", StringComparison.Ordinal)));
                if (currentLeaderMissingFromSide && currentLeaderBelongsToMergedHost &&
                    !IsSameParty(currentLeader, ghostParty))
                {
                    SetBesiegerCampLeader(camp, ghostParty);
                    DiagnosticLog2.Info(
                        "[MERGED SIEGE] Client: repaired attacker wait leader " +
                        $"settlement={settlement.StringId} source={source} previous={DescribeParty(currentLeader)} " +
                        $"leader={ghostParty.StringId}");
                }

                // Private fields are written through reflection. If a field is not found,
                // AccessTools returns null and the write is skipped without error. The ghost's
                // default behavior and target settlement are set so its AI heads to this
                // settlement, and the visual is marked dirty so the map redraws it.
                FieldInfo defaultBehaviorField = AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
                defaultBehaviorField?.SetValue(ghostParty, AiBehavior.GoToSettlement);

                FieldInfo targetSettlementField = AccessTools.Field(typeof(MobileParty), "_targetSettlement");
                targetSettlementField?.SetValue(ghostParty, settlement);
                RepairClientPlayerArmySiegeTarget(ghostParty, settlement);

                ghostParty.Party.SetVisualAsDirty();
            }
        }

        /// <summary>
        /// Adds one party to the camp unless it is already both assigned to the camp and listed on
        /// the native attacker side.
        /// </summary>
        private static void EnsureClientMergedAttackerParticipant(
            Settlement settlement,
            BesiegerCamp camp,
            MobileParty party,
            string source,
            string role)
        {
            bool campAlreadyOurs = ReferenceEquals(party.BesiegerCamp, camp);
            bool nativeSideAlreadyListed = IsPartyInNativeAttackerList(camp, party);
            if (campAlreadyOurs && nativeSideAlreadyListed)
            {
                return;
            }

            try
            {
                // When the camp field already points at this camp but the native list lacks the
                // party, the field is reset to null first. The next assignment then changes the
                // value from null to the camp instead of assigning the same camp again.
                if (campAlreadyOurs && !nativeSideAlreadyListed)
                {
                    party.BesiegerCamp = null;
                }

                party.BesiegerCamp = camp;
                bool afterListed = IsPartyInNativeAttackerList(camp, party);
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Client: repaired attacker participant " +
                    $"settlement={settlement.StringId} source={source} role={role} party={DescribeParty(party)} " +
                    $"campBefore={(campAlreadyOurs ? 1 : 0)} sideBefore={(nativeSideAlreadyListed ? 1 : 0)} " +
                    $"sideAfter={(afterListed ? 1 : 0)}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Client: repair attacker participant failed " +
                    $"settlement={settlement.StringId} source={source} role={role} party={DescribeParty(party)} " +
                    $"ex={ex.GetBaseException().Message}");
                // The exception is rethrown after logging, so the caller's restore attempt stops
                // instead of going on with a partial attacker side.
                throw;
            }
        }

        /// <summary>
        /// Checks the camp's native siege participant list by reference. Null arguments, and any
        /// exception from the native call, give false, which callers treat as "not listed" and then
        /// repair.
        /// </summary>
        private static bool IsPartyInNativeAttackerList(BesiegerCamp camp, MobileParty party)
        {
            if (camp == null || party == null)
            {
                return false;
            }

            try
            {
                return camp
                    .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                    .Any(involvedParty => ReferenceEquals(involvedParty?.MobileParty, party));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Native attacker list check failed " +
                    $"party={DescribeParty(party)} ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// A test-mode, host-only, attacker-mode hook that knocks the ghost party out of the
        /// besieger camp for the settlement it is armed for.
        /// </summary>
        private static void TryConsumeE2EHostMergedAttackerParticipantDriftOnce(
            Settlement settlement,
            MergedSiegeMode mode,
            string source)
        {
            if (!CoopSession.IsTestMode || !CoopSession.IsHost)
            {
                return;
            }

            if (mode != MergedSiegeMode.Attacker)
            {
                return;
            }

            if (!string.Equals(
                _e2eHostMergedAttackerParticipantDriftSettlementId,
                settlement.StringId,
                StringComparison.Ordinal))
            {
                return;
            }

            // The armed id is cleared before any work, so the drift fires at most once per arming,
            // even if a later step fails.
            _e2eHostMergedAttackerParticipantDriftSettlementId = null;

            BesiegerCamp camp = settlement.SiegeEvent?.BesiegerCamp;
            MobileParty ghostParty = FindGhostParty();
            if (camp == null || ghostParty == null)
            {
                DiagnosticLog2.Info(
                    $"[SIEGE E2E] ForcedHostParticipantDriftFailed settlement={settlement.StringId} " +
                    $"reason={(camp == null ? "camp-null" : "ghost-null")} source={source}");
                return;
            }

            bool campBefore = ReferenceEquals(ghostParty.BesiegerCamp, camp);
            bool sideBefore = IsPartyInNativeAttackerList(camp, ghostParty);
            bool containedBefore;
            bool containedAfter;
            string removeFailure;
            // Drift takes two steps: the party is first removed from the camp's native list, and
            // then the party's camp field is cleared directly. Because the setter is bypassed, the
            // party ends up neither listed nor assigned, and that inconsistent state is what the
            // client repair path is expected to detect.
            if (!TryRemovePartyFromBesiegerCampNativeList(
                camp,
                ghostParty,
                out containedBefore,
                out containedAfter,
                out removeFailure))
            {
                DiagnosticLog2.Info(
                    $"[SIEGE E2E] ForcedHostParticipantDriftFailed settlement={settlement.StringId} " +
                    $"camp={(campBefore ? 1 : 0)} sideBefore={(sideBefore ? 1 : 0)} " +
                    $"reason={removeFailure} source={source}");
                return;
            }

            bool sideAfter = IsPartyInNativeAttackerList(camp, ghostParty);
            string driftWriteFailure;
            if (!TrySetPartyBesiegerCampFieldForE2E(
                ghostParty,
                null,
                out driftWriteFailure))
            {
                DiagnosticLog2.Info(
                    $"[SIEGE E2E] ForcedHostParticipantDriftFailed settlement={settlement.StringId} " +
                    $"campBefore={(campBefore ? 1 : 0)} side={(sideAfter ? 1 : 0)} " +
                    $"sideBefore={(sideBefore ? 1 : 0)} containedBefore={(containedBefore ? 1 : 0)} " +
                    $"containedAfter={(containedAfter ? 1 : 0)} reason=field-clear:{driftWriteFailure} source={source}");
                return;
            }

            bool campAfter = ReferenceEquals(ghostParty.BesiegerCamp, camp);
            DiagnosticLog2.Info(
                $"[SIEGE E2E] ForcedHostParticipantDrift settlement={settlement.StringId} " +
                $"campBefore={(campBefore ? 1 : 0)} campAfter={(campAfter ? 1 : 0)} " +
                $"side={(sideAfter ? 1 : 0)} sideBefore={(sideBefore ? 1 : 0)} " +
                $"containedBefore={(containedBefore ? 1 : 0)} containedAfter={(containedAfter ? 1 : 0)} " +
                $"fieldCleared=1 source={source}");
        }

        /// <summary>
        /// Finds the camp's party collection under any of three member names and removes the party
        /// from it, trying IList first, then ICollection&lt;MobileParty&gt;, then a reflected
        /// single-argument Remove. Returns true when the party is absent afterwards.
        /// </summary>
        private static bool TryRemovePartyFromBesiegerCampNativeList(
            BesiegerCamp camp,
            MobileParty party,
            out bool containedBefore,
            out bool containedAfter,
            out string failure)
        {
            containedBefore = false;
            containedAfter = false;
            failure = string.Empty;
            try
            {
                object partyList = GetMemberByName(
                    camp,
                    "_besiegerParties",
                    "Parties",
                    "BesiegerParties");
                var enumerable = partyList as System.Collections.IEnumerable;
                if (enumerable == null)
                {
                    failure = "native-list-null";
                    return false;
                }

                containedBefore = EnumerableContainsParty(enumerable, party);
                // If the party was never contained, no removal is tried. containedAfter is then
                // false too, so the method still returns true, and "absent afterwards" counts as
                // success.
                if (containedBefore)
                {
                    if (partyList is System.Collections.IList list)
                    {
                        list.Remove(party);
                    }
                    else if (partyList is ICollection<MobileParty> genericList)
                    {
                        genericList.Remove(party);
                    }
                    else
                    {
                        MethodInfo removeMethod = partyList.GetType()
                            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .FirstOrDefault(method =>
                                method.Name == "Remove" &&
                                method.GetParameters().Length == 1 &&
                                method.GetParameters()[0].ParameterType.IsAssignableFrom(
                                    typeof(MobileParty)));
                        if (removeMethod == null)
                        {
                            failure = "remove-method-missing";
                            return false;
                        }

                        removeMethod.Invoke(partyList, new object[] { party });
                    }
                }

                // Containment is checked again after removal. A Remove that reports success but
                // leaves the party listed is turned into a "remove-did-not-change-list" failure.
                containedAfter = EnumerableContainsParty(
                    partyList as System.Collections.IEnumerable,
                    party);
                if (containedAfter)
                {
                    failure = "remove-did-not-change-list";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than exceptions, in the form
                // ExceptionType:Message of the innermost exception, for the caller's log line.
                failure = ex.GetBaseException().GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Compares by reference rather than Equals, matching the reference checks used for the
        /// native attacker list.
        /// </summary>
        private static bool EnumerableContainsParty(System.Collections.IEnumerable enumerable, MobileParty party)
        {
            foreach (object value in enumerable)
            {
                if (ReferenceEquals(value, party))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the party's private camp field directly, skipping the property setter and
        /// whatever it does to camp lists. A missing _besiegerCamp field is reported as
        /// "field-missing".
        /// </summary>
        private static bool TrySetPartyBesiegerCampFieldForE2E(
            MobileParty party,
            BesiegerCamp camp,
            out string failure)
        {
            failure = string.Empty;
            try
            {
                FieldInfo besiegerCampField = AccessTools.Field(typeof(MobileParty), "_besiegerCamp");
                if (besiegerCampField == null)
                {
                    failure = "field-missing";
                    return false;
                }

                besiegerCampField.SetValue(party, camp);
                // The reset-started flag is set back to false only if that field exists. When it
                // is absent, the write is skipped and the method still returns true.
                FieldInfo campResetStartedField = AccessTools.Field(
                    typeof(MobileParty),
                    "_besiegerCampResetStarted");
                campResetStartedField?.SetValue(party, false);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }
    }
}
