/*
 * Handles, on the host only, the start and end of a battle inside the merged siege that is
 * currently active, and decides afterwards whether that siege goes on or is resolved. A battle
 * start records the battle id and whether it was a Sally Out, stamps the expected siege record
 * with that id, and may pause the active assault. Completion notices, and a lord's hall attacker
 * victory that waits until the mission has ended, all go through
 * TryResolveHostMergedSiegeAfterBattleCompletion. That method either rebases the siege as still
 * active and resends the Active state, or validates and resolves it. The _hostActiveMergedSiege*
 * fields, the expected record, the pending lord's hall fields and the Sally Out guard fields hold
 * the state these steps share. A battle start must come before its completion, because the
 * completion is matched against the stored battle id.
 */
using System;
using System.Linq;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether {
  public partial class SiegeSyncBehavior : CampaignBehaviorBase {
    /// <summary>
    /// Records a new battle for the active merged siege. A battle id of 0 is rejected, because 0
    /// elsewhere means no battle is tracked: completion matching treats 0 as unknown, and a rebase
    /// resets the id to 0.
    /// </summary>
    internal void NoteMergedSiegeBattleStarted(
      string settlementId,
      uint battleId,
      string source) {
      if (!CoopSession.IsHost
          || string.IsNullOrEmpty(settlementId)
          || battleId == 0)
        return;

      // Battles for any settlement other than the tracked active merged siege are ignored, so no
      // state changes for them.
      if (!string.Equals(_hostActiveMergedSiegeSettlementId,
                         settlementId,
                         StringComparison.Ordinal))
        return;

      // The battle id is stored and the Sally Out flag cleared before the settlement lookup. A
      // later completion can therefore match this battle even when Settlement.Find fails and the
      // method returns early.
      _hostActiveMergedSiegeBattleId = battleId;
      _hostActiveMergedSiegeBattleWasSallyOut = false;
      var settlement = Settlement.Find(settlementId);
      if (settlement == null)
        return;
      _hostActiveMergedSiegeBattleWasSallyOut =
        IsHostCurrentBattleSallyOutForSettlement(settlement);

      // The stored expected record is reused only when its Title equals this settlement id.
      // Otherwise a fresh record is built from the live settlement.
      var expected =
        _hostExpectedMergedSiegeState.HasValue
        && string.Equals(_hostExpectedMergedSiegeState.Value.Title(),
                         settlementId,
                         StringComparison.Ordinal)
        ? _hostExpectedMergedSiegeState.Value
        : BuildExpectedMergedSiegeState(settlement,
                                        _hostActiveMergedSiegeMode,
                                        true,
                                        "battle-start-rebuild");
      // The target phase, seed and token are overwritten whether the record was reused or rebuilt.
      // The seed therefore always holds this battle's id, for example 42 after a start with
      // battleId 42.
      expected.SetTarget(PhaseKind.Value2);
      expected.SetSeed(battleId);
      expected.SetToken(string.Empty);
      expected.SetUpdated(DateTime.UtcNow);
      _hostExpectedMergedSiegeState = expected;

      // A pause starts in defender-inside mode, or in attacker mode when the host does not command
      // the siege. A host-commanded attacker siege gets no pause. The caller's source is appended
      // to the pause reason.
      if (_hostActiveMergedSiegeMode
          == MergedSiegeMode.DefenderInsideSettlement)
        BeginHostMergedActiveAssaultPause(
          settlementId,
          "defender-battle-start:" + source);
      else if (_hostActiveMergedSiegeMode == MergedSiegeMode.Attacker
               && !_hostActiveMergedSiegeHostCommands)
        BeginHostMergedActiveAssaultPause(
          settlementId,
          "ai-led-attacker-battle-start:" + source);

      LogHostMergedSiegeBattleStartDiagnostics(settlement,
                                               battleId,
                                               source);

      // These facts use outcomeApplied false and this battle id. The validator's decision is only
      // logged here and does not change anything that follows.
      var battleFacts = BuildCurrentMergedSiegeStateFacts(
        in expected,
        isHostState: true,
        outcomeApplied: false,
        currentBattleIdOverride: battleId);
      var battleDecision =
        SiegeSyncValidator.Validate(in expected, in battleFacts);
      LogShadowDecision(
        "active-assault-start",
        in expected,
        in battleFacts,
        in battleDecision,
        true,
        source,
        normalLog: true);
      DiagnosticLog2.InfoState(
        "[SIEGE STATE] ExpectedStateBattleStarted side=host settlement=" + settlementId + " "
        + "battle=" + battleId
        + " mode=" + expected.Mode()
        + " phase=" + expected.Target()
        + " source=" + source);
    }

    /// <summary>
    /// Uses the first non-null battle among the main party's map event, PlayerMapEvent and
    /// PlayerEncounter.Battle. It returns true only when that battle is a Sally Out whose
    /// settlement id equals this one. Any exception is logged and counts as not a Sally Out, so the
    /// battle start still completes.
    /// </summary>
    private static bool IsHostCurrentBattleSallyOutForSettlement(
      Settlement settlement) {
      try {
        var battle = MobileParty.MainParty?.MapEvent
                     ?? MapEvent.PlayerMapEvent
                     ?? PlayerEncounter.Battle;
        return battle != null
               && battle.IsSallyOut
               && string.Equals(battle.MapEventSettlement?.StringId,
                                settlement.StringId,
                                StringComparison.Ordinal);
      } catch (Exception ex) {
        DiagnosticLog2.WarnState(
          "[MERGED SIEGE] Host: failed to inspect current battle type for Sally Out settlement="
          + settlement.StringId + " ex=" + ex.GetType().Name + ":" + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Logs the deployment picture at battle start and has no other effect. Any failure while
    /// gathering it is caught and logged.
    /// </summary>
    private void LogHostMergedSiegeBattleStartDiagnostics(
      Settlement settlement,
      uint battleId,
      string source) {
      if (!CoopSession.IsHost)
        return;

      try {
        var playerBattle = MobileParty.MainParty?.MapEvent
                           ?? MapEvent.PlayerMapEvent;
        var ghost = FindGhostParty();
        // An empty list stands in whenever the siege event, the camp or the party query yields
        // null, so the log call never receives null.
        var attackers = settlement.SiegeEvent?.BesiegerCamp
          ?.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
          ?.ToList() ?? new System.Collections.Generic.List<PartyBase>();
        var defenders = settlement
          .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
          ?.ToList() ?? new System.Collections.Generic.List<PartyBase>();
        DiagnosticLog2.InfoState(
          "[MERGED SIEGE] Host: battle-start deployment diagnostics settlement="
          + settlement.StringId + " "
          + $"battle={battleId} source={source} mode={_hostActiveMergedSiegeMode} "
          + $"hostCommands={_hostActiveMergedSiegeHostCommands} "
          + "mapEvent=" + (playerBattle?.Id.ToString() ?? "none")
          + " eventType=" + (playerBattle?.EventType.ToString() ?? "none")
          + " playerSide=" + (playerBattle?.PlayerSide.ToString() ?? "none")
          + " mainParty=" + DescribeVerboseSiegePartyState(MobileParty.MainParty)
          + " ghost=" + DescribeVerboseSiegePartyState(ghost)
          + " attackers=" + DescribePartyBaseListForNativeOverlay(attackers)
          + " defenders=" + DescribePartyBaseListForNativeOverlay(defenders));
      } catch (Exception ex) {
        DiagnosticLog2.InfoState(
          "[MERGED SIEGE] Host: battle-start deployment diagnostics failed settlement="
          + settlement.StringId + " "
          + $"battle={battleId} source={source} ex={ex.GetBaseException().Message}");
      }
    }

    /// <summary>
    /// Entry point for a finished battle. An empty settlement id is filled in from the active siege
    /// only when the battle id is nonzero and equals the stored active battle id. For example, id 7
    /// against stored 7 uses the active settlement, while id 0 is dropped.
    /// </summary>
    internal void NoteMergedSiegeBattleCompleted(
      string settlementId,
      uint battleId,
      string source) {
      if (!CoopSession.IsHost)
        return;

      var matchesActiveBattle = battleId != 0
                                && _hostActiveMergedSiegeBattleId != 0
                                && _hostActiveMergedSiegeBattleId == battleId;
      if (string.IsNullOrEmpty(settlementId) && matchesActiveBattle)
        settlementId = _hostActiveMergedSiegeSettlementId ?? string.Empty;

      if (string.IsNullOrEmpty(settlementId))
        return;

      // matchesActiveBattle becomes battleMatches, which the resolver uses to skip completions
      // that belong to some other battle.
      TryResolveHostMergedSiegeAfterBattleCompletion(
        settlementId,
        battleId,
        source,
        matchesActiveBattle);
    }

    /// <summary>
    /// Takes an SP-native lord's hall win for the attacker in mode Attacker and queues it as pending
    /// native completion. It applies only while the settlement is inside-settlement and still the
    /// active merged siege.
    /// </summary>
    internal void NoteHostSpNativeLordsHallAttackerVictory(
      string settlementId,
      string spNativeBattleId,
      string source) {
      if (!CoopSession.IsHost)
        return;
      if (_hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
        return;

      // An empty settlement id falls back to the active siege. The following check then passes
      // only if an active siege exists.
      if (string.IsNullOrEmpty(settlementId))
        settlementId = _hostActiveMergedSiegeSettlementId ?? string.Empty;
      if (string.IsNullOrEmpty(settlementId)
          || !string.Equals(_hostActiveMergedSiegeSettlementId,
                            settlementId,
                            StringComparison.Ordinal)) {
        DiagnosticLog2.WarnState(
          "[MERGED SIEGE] Host: ignored SP-native lord's hall attacker victory completion settlement="
          + settlementId + " active=" + (_hostActiveMergedSiegeSettlementId ?? "none")
          + " source=" + source);
        return;
      }

      var settlement = Settlement.Find(settlementId);
      if (settlement == null)
        return;
      // Only the inside-settlement stage can end in a lord's hall result. Any other stage is
      // logged and left alone.
      if (settlement.CurrentSiegeState != Settlement.SiegeState.InsideSettlement) {
        DiagnosticLog2.InfoState(
          "[MERGED SIEGE] Host: ignored SP-native lord's hall attacker victory completion "
          + $"settlement={settlementId} state={settlement.CurrentSiegeState} source={source}");
        return;
      }

      // The pending completion carries the active merged battle id. The SP-native battle id is
      // stored separately and is used only by
      // ShouldBypassHostSpNativeLootPauseForPendingLordsHallAttackerVictory.
      var battleId = _hostActiveMergedSiegeBattleId;
      DiagnosticLog2.InfoState(
        "[MERGED SIEGE] Host: armed SP-native lord's hall attacker victory native terminal completion "
        + $"settlement={settlementId} battle={battleId} spNativeBattle={spNativeBattleId ?? "(none)"} source={source}");
      _pendingHostSpNativeLordsHallAttackerVictorySettlementId = settlementId;
      _pendingHostSpNativeLordsHallAttackerVictorySpNativeBattleId = spNativeBattleId ?? string.Empty;
      _pendingHostSpNativeLordsHallAttackerVictoryBattleId = battleId;
      _pendingHostSpNativeLordsHallAttackerVictorySource = source;
      // Resetting the log throttle makes the first deferral log at once.
      _nextPendingHostSpNativeLordsHallAttackerVictoryLogUtc = DateTime.MinValue;
      // Tries to process right away. While a mission is still running, the pending entry stays
      // armed for a later trigger.
      TryProcessPendingHostSpNativeLordsHallAttackerVictoryCompletion("arm");
    }

    /// <summary>
    /// Runs a pending lord's hall victory once no mission is current. If the active siege no longer
    /// matches, the entry is dropped. While Mission.Current exists, the call only logs, at most
    /// once per second. Otherwise it resolves through the normal completion path.
    /// </summary>
    private void TryProcessPendingHostSpNativeLordsHallAttackerVictoryCompletion(
      string trigger) {
      if (!CoopSession.IsHost)
        return;

      var settlementId = _pendingHostSpNativeLordsHallAttackerVictorySettlementId ?? string.Empty;
      if (string.IsNullOrEmpty(settlementId))
        return;
      if (string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId)
          || !string.Equals(_hostActiveMergedSiegeSettlementId,
                            settlementId,
                            StringComparison.Ordinal)) {
        DiagnosticLog2.WarnState(
          "[MERGED SIEGE] Host: cleared pending SP-native lord's hall attacker victory completion settlement="
          + settlementId + " active=" + (_hostActiveMergedSiegeSettlementId ?? "none")
          + " trigger=" + trigger);
        ClearPendingHostSpNativeLordsHallAttackerVictoryCompletion();
        return;
      }

      if (Mission.Current != null) {
        var now = DateTime.UtcNow;
        // Throttle example: a deferral at time t logs and sets the next log time to t+1s. Calls
        // before t+1s return without logging.
        if (now >= _nextPendingHostSpNativeLordsHallAttackerVictoryLogUtc) {
          _nextPendingHostSpNativeLordsHallAttackerVictoryLogUtc = now.AddSeconds(1);
          DiagnosticLog2.InfoState(
            "[MERGED SIEGE] Host: deferred SP-native lord's hall attacker victory native completion until mission cleanup finishes "
            + $"settlement={settlementId} battle={_pendingHostSpNativeLordsHallAttackerVictoryBattleId} "
            + "trigger=" + trigger + " missionCurrent=1");
        }
        return;
      }

      var battleId = _pendingHostSpNativeLordsHallAttackerVictoryBattleId;
      var source = _pendingHostSpNativeLordsHallAttackerVictorySource ?? "unknown";
      DiagnosticLog2.InfoState(
        "[MERGED SIEGE] Host: processing pending SP-native lord's hall attacker victory native completion "
        + $"settlement={settlementId} battle={battleId} trigger={trigger} source={source}");
      // battleMatches is true whenever the stored id is nonzero. The mismatch check in the
      // resolver therefore passes even if the active battle id changed after arming.
      TryResolveHostMergedSiegeAfterBattleCompletion(
        settlementId,
        battleId,
        "spnative-lords-hall-attacker-victory:" + source + ":trigger=" + trigger,
        battleId != 0);

      // Clear only after the merged siege has been handed off or resolved.
      if (string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId)
          || !string.Equals(_hostActiveMergedSiegeSettlementId,
                            settlementId,
                            StringComparison.Ordinal))
        ClearPendingHostSpNativeLordsHallAttackerVictoryCompletion();
    }

    /// <summary>
    /// The empty-keep recovery state is reset with the pending settlement and battle before those
    /// fields are nulled, because they are the arguments of that reset.
    /// </summary>
    private void ClearPendingHostSpNativeLordsHallAttackerVictoryCompletion() {
      ResetHostEmptyKeepOwnerNotAttackerRecoveryState(
        _pendingHostSpNativeLordsHallAttackerVictorySettlementId,
        _pendingHostSpNativeLordsHallAttackerVictoryBattleId,
        "clear-pending-lords-hall-attacker-victory");
      _pendingHostSpNativeLordsHallAttackerVictorySettlementId = null;
      _pendingHostSpNativeLordsHallAttackerVictorySpNativeBattleId = null;
      _pendingHostSpNativeLordsHallAttackerVictoryBattleId = 0;
      _pendingHostSpNativeLordsHallAttackerVictorySource = null;
      _nextPendingHostSpNativeLordsHallAttackerVictoryLogUtc = DateTime.MinValue;
    }

    /// <summary>
    /// True only on the host, for a non-empty id that equals the stored SP-native battle id of an
    /// armed pending victory. An empty argument never matches.
    /// </summary>
    internal bool ShouldBypassHostSpNativeLootPauseForPendingLordsHallAttackerVictory(
      string spNativeBattleId) {
      return CoopSession.IsHost
             && !string.IsNullOrEmpty(spNativeBattleId)
             && !string.IsNullOrEmpty(_pendingHostSpNativeLordsHallAttackerVictorySettlementId)
             && string.Equals(
               _pendingHostSpNativeLordsHallAttackerVictorySpNativeBattleId ?? string.Empty,
               spNativeBattleId,
               StringComparison.Ordinal);
    }

    /// <summary>
    /// Decides what a finished battle means for the active merged siege. After the guards it picks
    /// an expected record: the stored one, one rebuilt from the settlement, or one built field by
    /// field when the settlement cannot be found. If the siege event still exists and the owner has
    /// not changed, the battle counts as non-terminal and the siege is rebased. Only an empty
    /// lord's hall lets that branch go on to resolution. Otherwise the facts are validated and the
    /// siege is resolved.
    /// </summary>
    private void TryResolveHostMergedSiegeAfterBattleCompletion(
      string settlementId,
      uint battleId,
      string source,
      bool battleMatches) {
      if (!CoopSession.IsHost
          || string.IsNullOrEmpty(settlementId))
        return;

      if (!string.Equals(_hostActiveMergedSiegeSettlementId,
                         settlementId,
                         StringComparison.Ordinal))
        return;
      // While a native empty-keep completion is running for this settlement, nothing changes. A
      // later call has to retry.
      if (string.Equals(_hostEmptyKeepNativeCompletionSettlementId,
                        settlementId,
                        StringComparison.Ordinal)) {
        DiagnosticLog2.InfoState(
          "[MERGED SIEGE] Host: deferred merged siege resolution while native empty-keep completion is in progress "
          + $"settlement={settlementId} battle={battleId} source={source}");
        return;
      }

      // A completion is skipped only when both ids are nonzero and the caller reported no match. A
      // zero on either side lets it through.
      if (_hostActiveMergedSiegeBattleId != 0
          && battleId != 0
          && !battleMatches) {
        DiagnosticLog2.WarnState(
          $"[SIEGE STATE] ReconcileSkipped side=host settlement={settlementId} battle={battleId} "
          + $"expectedBattle={_hostActiveMergedSiegeBattleId} reason=battle-mismatch source={source}");
        return;
      }

      var settlement = Settlement.Find(settlementId);
      var mode = _hostActiveMergedSiegeMode;
      var originalOwnerId = _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty;
      SiegeRecord expected;
      if (_hostExpectedMergedSiegeState.HasValue
          && string.Equals(_hostExpectedMergedSiegeState.Value.Title(),
                           settlementId,
                           StringComparison.Ordinal)) {
        expected = _hostExpectedMergedSiegeState.Value;
      } else if (settlement != null) {
        expected = BuildExpectedMergedSiegeState(settlement,
                                                 mode,
                                                 true,
                                                 "battle-complete-rebuild");
      } else {
        // Fallback for a settlement that cannot be found. Only the origin depends on the mode:
        // attacker mode gets Value1, every other mode Value2.
        expected = default(SiegeRecord);
        expected.SetTitle(settlementId);
        expected.SetMode(mode);
        expected.SetTarget(PhaseKind.Value2);
        expected.SetOrigin(mode == MergedSiegeMode.Attacker
          ? QueueKind.Value1
          : QueueKind.Value2);
        expected.SetDestination(QualityKind.Value1);
        expected.SetRoute(RegionKind.Value0);
        expected.SetSeed(battleId);
        expected.SetCode(originalOwnerId);
      }
      // The seed is replaced only when it is 0. For example, a record rebased to seed 0 and then
      // completed with battle 12 ends up with seed 12.
      if (expected.Seed() == 0)
        expected.SetSeed(battleId);
      expected.SetTarget(PhaseKind.Value2);
      _hostExpectedMergedSiegeState = expected;

      // The siege still exists and the owner clan is unchanged from the recorded original owner,
      // so the battle did not end the siege by capture.
      if (settlement?.SiegeEvent != null
          && !HasMergedSiegeOwnerChanged(settlement,
                                         originalOwnerId)) {
        // Only an AI-led or host-led attacker siege (mode Attacker) that has reached the
        // inside-settlement stage checks the lord's hall. All other cases rebase as a siege still
        // in progress.
        if (mode == MergedSiegeMode.Attacker
            && settlement.CurrentSiegeState
            == Settlement.SiegeState.InsideSettlement) {
          // When the defender count succeeds, the siege stays active for the keep assault. When it
          // fails, the priority and reason decide among three paths: empty-hall capture, a native
          // side with no healthy defenders, or a rebase as unverified.
          if (SceneIdentityBuilder.TryCountLordsHallDefenders(
                MapEvent.PlayerMapEvent ?? PlayerEncounter.Battle,
                out var defenderPriority,
                out var defenderCheckReason)) {
            if (!TryRebaseHostMergedSiegeAfterNonTerminalAssault(
                  settlementId,
                  mode,
                  settlement,
                  battleId,
                  "lords-hall-pending:" + source,
                  $"lords-hall-defenders:{defenderPriority}")) {
              DiagnosticLog2.InfoState(
                "[SIEGE STATE] Reconcile side=host action=hold-active-after-rebase-failed "
                + $"settlement={settlementId} mode={mode} battle={battleId} "
                + $"reason=lords-hall-defenders:{defenderPriority} source={source}");
              // A rebase failure returns without resolving, which keeps the merged state active.
              return;
            }
            DiagnosticLog2.InfoState(
              "[MERGED SIEGE] Host: merged attacker siege remains active for keep assault "
              + $"settlement={settlementId} battle={battleId} state={settlement.CurrentSiegeState} "
              + $"defenderPriority={defenderPriority} source={source}");
            return;
          }

          if (IsZeroLordsHallDefenderPriority(defenderPriority,
                                              defenderCheckReason)) {
            DiagnosticLog2.InfoState(
              "[MERGED SIEGE] Host: resolving merged attacker siege because lord's hall has no defenders "
              + $"settlement={settlementId} battle={battleId} state={settlement.CurrentSiegeState} "
              + $"defenderPriority={defenderPriority} reason={defenderCheckReason} source={source}");
            // Tries the native capture of the empty hall. If it fails, a recovery result of Active
            // returns quietly, and any result other than Closed holds the state. Only Closed falls
            // through to resolution.
            if (!TryAdvanceHostMergedEmptyLordsHallNativeCompletion(
                  settlement,
                  battleId,
                  originalOwnerId,
                  source,
                  out var emptyCaptureFailure)) {
              var recoveryResult = HandleHostEmptyKeepOwnerNotAttackerFailure(
                settlement,
                battleId,
                originalOwnerId,
                source,
                emptyCaptureFailure);
              if (recoveryResult == HostEmptyKeepRecoveryResult.Active)
                return;
              if (recoveryResult
                  != HostEmptyKeepRecoveryResult.Closed) {
                DiagnosticLog2.InfoState(
                  "[MERGED SIEGE] Host: empty lord's hall capture apply failed; holding merged state active "
                  + $"settlement={settlementId} battle={battleId} reason={emptyCaptureFailure} source={source}");
                return;
              }
              // Both a successful capture and a Closed recovery drop down to the
              // validate-and-resolve steps below.
              DiagnosticLog2.InfoState(
                "[MERGED SIEGE] Host: empty lord's hall capture recovered after owner-not-attacker "
                + $"settlement={settlementId} battle={battleId} reason={emptyCaptureFailure} source={source}");
            }
          } else if (IsNativeEmptyLordsHallDefenderSide(
                       settlement,
                       out var emptyDefenderSideName)) {
            // Same capture-and-recovery ladder as the zero-priority branch, but reached through
            // the native defender-side check.
            DiagnosticLog2.InfoState(
              "[MERGED SIEGE] Host: resolving merged attacker siege because native lord's hall side has no healthy defenders "
              + $"settlement={settlementId} battle={battleId} state={settlement.CurrentSiegeState} "
              + $"defenderPriority={defenderPriority} reason={defenderCheckReason} "
              + "nativeDetail=" + emptyDefenderSideName + " source=" + source);
            if (!TryAdvanceHostMergedEmptyLordsHallNativeCompletion(
                  settlement,
                  battleId,
                  originalOwnerId,
                  source,
                  out var nativeEmptyCaptureFailure)) {
              var recoveryResult = HandleHostEmptyKeepOwnerNotAttackerFailure(
                settlement,
                battleId,
                originalOwnerId,
                source,
                nativeEmptyCaptureFailure);
              if (recoveryResult == HostEmptyKeepRecoveryResult.Active)
                return;
              if (recoveryResult
                  != HostEmptyKeepRecoveryResult.Closed) {
                DiagnosticLog2.InfoState(
                  "[MERGED SIEGE] Host: native empty lord's hall capture apply failed; holding merged state active "
                  + $"settlement={settlementId} battle={battleId} reason={nativeEmptyCaptureFailure} source={source}");
                return;
              }
              DiagnosticLog2.InfoState(
                "[MERGED SIEGE] Host: native empty lord's hall capture recovered after owner-not-attacker "
                + $"settlement={settlementId} battle={battleId} reason={nativeEmptyCaptureFailure} source={source}");
            }
          } else {
            // An unverified keep check always returns after the attempt, whether or not the rebase
            // succeeded. Only the log differs.
            if (!TryRebaseHostMergedSiegeAfterNonTerminalAssault(
                  settlementId,
                  mode,
                  settlement,
                  battleId,
                  "lords-hall-unverified:" + source,
                  "lords-hall-unverified:" + defenderCheckReason)) {
              DiagnosticLog2.InfoState(
                "[SIEGE STATE] Reconcile side=host action=hold-active-after-keep-check-failed "
                + $"settlement={settlementId} mode={mode} battle={battleId} "
                + "reason=lords-hall-unverified:" + defenderCheckReason
                + " source=" + source);
            }
            return;
          }
        } else {
          // Every case except an inside-settlement attacker siege rebases and returns without
          // resolving, even when the rebase fails.
          if (!TryRebaseHostMergedSiegeAfterNonTerminalAssault(
                settlementId,
                mode,
                settlement,
                battleId,
                source,
                "same-siege-still-active")) {
            DiagnosticLog2.InfoState(
              "[SIEGE STATE] Reconcile side=host action=hold-active-after-rebase-failed "
              + $"settlement={settlementId} mode={mode} battle={battleId} reason=same-siege-still-active source={source}");
          }
          return;
        }
      }

      // outcomeApplied is true here, where the battle-start call used false. The validator's
      // reason text becomes part of the resolve source.
      var currentFacts = BuildCurrentMergedSiegeStateFacts(
        in expected,
        isHostState: true,
        outcomeApplied: true,
        currentBattleIdOverride: battleId);
      var decision = SiegeSyncValidator.Validate(in expected, in currentFacts);
      var reason = SiegeSyncValidator.DescribeReason(decision.State);
      DiagnosticLog2.InfoState(
        $"[SIEGE STATE] Reconcile side=host action=resolve kind={decision.Role} reason={reason} "
        + $"settlement={settlementId} battle={battleId} source={source}");
      LogShadowDecision(
        "active-assault-complete",
        in expected,
        in currentFacts,
        in decision,
        true,
        source,
        normalLog: true);
      ResolveHostMergedSiegeState(
        settlementId,
        mode,
        originalOwnerId,
        settlement,
        "battle-complete:" + reason,
        battleId);
    }

    /// <summary>
    /// Keeps the siege running after a battle that did not end it. It returns true only when
    /// authority holds, the validator's decision reports IsAttacker, and the Active state is sent
    /// successfully. The battle id reset, the record swap and the pause release happen before the
    /// send and stay in place even when it is rejected.
    /// </summary>
    private bool TryRebaseHostMergedSiegeAfterNonTerminalAssault(
      string settlementId,
      MergedSiegeMode mode,
      Settlement settlement,
      uint battleId,
      string source,
      string reason) {
      if (!CoopSession.IsHost || settlement == null || settlement.SiegeEvent == null)
        return false;
      if (!string.Equals(_hostActiveMergedSiegeSettlementId,
                         settlementId,
                         StringComparison.Ordinal))
        return false;

      var ghost = FindGhostParty();
      var authorityFailure = string.Empty;
      // Authority is checked only in attacker mode, which needs a ghost party. The host commands
      // the siege if the stored flag is set or ShouldHostCommandMergedAttackerSiege says so.
      if (mode != MergedSiegeMode.Attacker
          || (ghost != null
              && EnsureHostMergedSiegeAuthority(
                settlement,
                ghost,
                _hostActiveMergedSiegeHostCommands
                || ShouldHostCommandMergedAttackerSiege(settlement),
                out authorityFailure))) {
        // With the active battle id at 0, later completions skip the mismatch check until a new
        // battle start records an id.
        _hostActiveMergedSiegeBattleId = 0;
        var rebased = BuildExpectedMergedSiegeState(
          settlement,
          mode,
          true,
          "rebase-after-assault:" + source);
        // The seed is forced to 0 whatever the rebuild produced, so the rebased record carries no
        // battle.
        rebased.SetSeed(0);
        _hostExpectedMergedSiegeState = rebased;
        var currentFacts = BuildCurrentMergedSiegeStateFacts(
          in rebased,
          isHostState: true,
          outcomeApplied: false,
          currentBattleIdOverride: 0);
        var decision = SiegeSyncValidator.Validate(in rebased, in currentFacts);
        LogShadowDecision(
          "active-assault-rebase",
          in rebased,
          in currentFacts,
          in decision,
          true,
          source,
          normalLog: true);
        // A decision without IsAttacker is treated as an invalid rebase. The caller then holds the
        // state active.
        if (!decision.IsAttacker) {
          DiagnosticLog2.InfoState(
            $"[SIEGE STATE] Reconcile side=host action=rebase-active-invalid settlement={settlementId} "
            + $"mode={mode} battle={battleId} reason=" + SiegeSyncValidator.DescribeReason(decision.State)
            + " source=" + source);
          return false;
        }
        else {
          // The besieger-camp guard is armed only after a Sally Out in defender-inside mode. The
          // Sally Out flag is cleared afterwards in every case.
          if (mode == MergedSiegeMode.DefenderInsideSettlement
              && _hostActiveMergedSiegeBattleWasSallyOut) {
            ArmHostMergedDefenderSallyOutRebaseGuardAndRepair(
              settlement,
              battleId,
              source,
              reason);
          }
          _hostActiveMergedSiegeBattleWasSallyOut = false;
          ReleaseHostMergedActiveAssaultPause(
            settlementId,
            "rebase-after-assault:" + source,
            true);
          DiagnosticLog2.InfoState(
            $"[SIEGE STATE] Reconcile side=host action=rebase-active settlement={settlementId} "
            + $"mode={mode} battle={battleId} phase={rebased.Target()} "
            + $"siegeState={settlement.CurrentSiegeState} reason={reason} source={source}");
          // If the send is rejected, false is returned, but the local rebase stays applied.
          if (SendMergedSiegeState(
                settlementId,
                mode,
                MergedSiegeStateKind.Active,
                "rebase-after-assault:" + source)) {
            return true;
          }
          DiagnosticLog2.InfoState(
            "[MERGED SIEGE] Host: Active resend rejected after non-terminal assault "
            + $"settlement={settlementId} mode={mode} battle={battleId} reason={reason} source={source}");
          return false;
        }
      } else {
        DiagnosticLog2.InfoState(
          "[SIEGE STATE] Reconcile side=host action=rebase-active-failed "
          + $"settlement={settlementId} mode={mode} battle={battleId} reason={reason} "
          + "failure=" + authorityFailure + " source=" + source);
        return false;
      }
    }

    /// <summary>
    /// Arms a time-limited guard that ShouldSuppressHostMergedDefenderSallyOutBesiegerCampClear
    /// reads. It records the settlement, battle and expiry and lists the distinct non-null mobile
    /// parties of the camp, repairing each one. repairedCount counts only the repairs that returned
    /// true.
    /// </summary>
    private void ArmHostMergedDefenderSallyOutRebaseGuardAndRepair(
      Settlement settlement,
      uint battleId,
      string source,
      string reason) {
      if (!CoopSession.IsHost || settlement.SiegeEvent?.BesiegerCamp == null)
        return;

      var camp = settlement.SiegeEvent.BesiegerCamp;
      var leaderParty = camp.LeaderParty;
      var attackers = camp
        .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
        .Select(p => p.MobileParty)
        .Where(p => p != null)
        .Distinct()
        .ToList();
      _hostMergedDefenderSallyOutRebaseGuardSettlementId = settlement.StringId;
      _hostMergedDefenderSallyOutRebaseGuardBattleId = battleId;
      _hostMergedDefenderSallyOutRebaseGuardUntilUtc =
        DateTime.UtcNow.Add(HostMergedDefenderSallyOutRebaseGuardDuration);
      // Clearing the list here replaces any earlier guard's parties instead of adding to them.
      _hostMergedDefenderSallyOutRebaseGuardPartyIds.Clear();
      var repairedCount = 0;
      foreach (var party in attackers) {
        if (party != null && !string.IsNullOrEmpty(party.StringId)) {
          _hostMergedDefenderSallyOutRebaseGuardPartyIds.Add(party.StringId);
          if (RepairHostMergedDefenderSallyOutBesiegerParty(
                settlement,
                party,
                leaderParty,
                "arm-sally-out-rebase-guard:" + source)) {
            repairedCount++;
          }
        }
      }
      DiagnosticLog2.InfoState(
        "[MERGED SIEGE] Host: armed Sally Out rebase camp-clear guard "
        + $"settlement={settlement.StringId} battle={battleId} parties={attackers.Count} "
        + $"repaired={repairedCount} leader={leaderParty?.StringId ?? "none"} "
        + $"durationMs={(int)HostMergedDefenderSallyOutRebaseGuardDuration.TotalMilliseconds} "
        + "source=" + source + " reason=" + reason);
    }

    /// <summary>
    /// Says whether a native camp clear for this party should be blocked. The answer is true only
    /// while the guard is live, the active siege is still this settlement in defender-inside mode,
    /// and the camp exists. The party must also be listed in the guard or be attached to the camp.
    /// A guard that is stale or no longer matches is expired or cleared as a side effect.
    /// </summary>
    internal bool ShouldSuppressHostMergedDefenderSallyOutBesiegerCampClear(
      MobileParty party,
      out string reason) {
      reason = string.Empty;
      if (!CoopSession.IsHost || party == null)
        return false;

      // Expiry example: a guard armed at time t with duration d expires on the first call after
      // t+d.
      if (string.IsNullOrEmpty(_hostMergedDefenderSallyOutRebaseGuardSettlementId)
          || DateTime.UtcNow > _hostMergedDefenderSallyOutRebaseGuardUntilUtc) {
        ExpireHostMergedDefenderSallyOutRebaseGuard("set_BesiegerCamp:null");
        return false;
      }

      var settlementId = _hostMergedDefenderSallyOutRebaseGuardSettlementId
                         ?? string.Empty;
      if (!string.Equals(_hostActiveMergedSiegeSettlementId,
                         settlementId,
                         StringComparison.Ordinal)
          || _hostActiveMergedSiegeMode
          != MergedSiegeMode.DefenderInsideSettlement) {
        ClearHostMergedDefenderSallyOutRebaseGuard(
          "merged-state-changed");
        return false;
      }

      var settlement = Settlement.Find(settlementId);
      var camp = settlement?.SiegeEvent?.BesiegerCamp;
      if (settlement == null || camp == null) {
        ClearHostMergedDefenderSallyOutRebaseGuard("siege-missing");
        return false;
      }

      // A party not recorded at arming time is still covered if it is attached to the camp now.
      var involvedInGuard =
        !string.IsNullOrEmpty(party.StringId)
        && _hostMergedDefenderSallyOutRebaseGuardPartyIds.Contains(party.StringId);
      var currentlyAttachedToCamp =
        ReferenceEquals(party.BesiegerCamp, camp)
        || camp.HasInvolvedPartyForEventType(
          party.Party,
          MapEvent.BattleTypes.Siege);
      if (!involvedInGuard && !currentlyAttachedToCamp)
        return false;

      // The party is repaired before true is returned, so the suppressed clear leaves it attached
      // to the camp leader.
      RepairHostMergedDefenderSallyOutBesiegerParty(
        settlement,
        party,
        camp.LeaderParty,
        "suppress-native-camp-clear");

      // reason is filled only on this path. Every false return leaves it empty.
      reason = $"sally-out-rebase-guard settlement={settlementId} "
               + $"battle={_hostMergedDefenderSallyOutRebaseGuardBattleId}";
      DiagnosticLog2.InfoState(
        "[MERGED SIEGE] Host: suppressed native besieger camp clear during Sally Out rebase settlement="
        + settlementId + " party=" + party.StringId + " "
        + $"battle={_hostMergedDefenderSallyOutRebaseGuardBattleId} "
        + $"default={party.DefaultBehavior} short={party.ShortTermBehavior} "
        + "reason=" + reason);
      return true;
    }
  }
}
