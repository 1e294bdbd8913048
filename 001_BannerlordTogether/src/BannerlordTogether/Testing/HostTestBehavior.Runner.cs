using System;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// The step queue and its runner: a queued step runs when the runner reaches it, waits for its
    /// observation up to its timeout, and records its verdict, which the suite's report counts.
    /// </summary>
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// A client report may arrive a little after the client's own timeout ran out, so the host
        /// waits this much longer than the command's timeout before giving up on it.
        /// </summary>
        private const float ClientReportGraceSeconds = 5f;

        private static bool _hostSaveResyncTriggered;

        /// <summary>
        /// The siege fixture's attacker profile; any profile but None seeds the attacker's siege
        /// engines, and the basic profiles add ranged ones.
        /// </summary>
        private enum AttackerRole
        {
            None,
            AttackerBasic,
            BalancedBasic,
            Castle,
            LargeCastle,
            Default1000,
            DeterministicLethal,
            HostPlayer,
            LongerWindow,
            SiegeRegression
        }

        private enum WaitMode
        {
            None,
            ClientReady,
            ClientReport,
            MutateResult,
            HostObservation,
            CleanMapState,
            SaveCompletion,
            AttackerNodeReady
        }

        // ── Queue helpers: each adds one step; nothing runs until the runner reaches it ──

        private void QueueHostLocal(string testId, TestCommandPacket command)
        {
            _steps.Enqueue(new RunHostLocalStep { Behavior = this, TestId = testId, Command = command }.Execute);
        }

        private void QueueHostMutation(string testId, TestCommandPacket command, string detail = "")
        {
            _steps.Enqueue(new RunHostMutationStep { Behavior = this, TestId = testId, Command = command, Detail = detail }.Execute);
        }

        private void QueueHostObservation(string testId, TestCommandPacket command)
        {
            _steps.Enqueue(new HostObservationStep { Behavior = this, TestId = testId, Command = command }.Execute);
        }

        private void QueueHostSaveResyncTrigger(string testId, TestCommandPacket command, string detail)
        {
            _steps.Enqueue(new HostSaveResyncStep { Behavior = this, TestId = testId, Command = command, Detail = detail }.Execute);
        }

        private void QueueRemoteObservation(string testId, TestCommandPacket command, string detail)
        {
            _steps.Enqueue(new RemoteObservationStep { Behavior = this, TestId = testId, Command = command, Detail = detail }.Execute);
        }

        private void QueueRemoteObservationWithRetry(string testId, TestCommandPacket command, string detail, int attempts)
        {
            _steps.Enqueue(new ClientReportRetryStep { Behavior = this, TestId = testId, Command = command, Detail = detail, Attempts = attempts }.Execute);
        }

        private void QueueRemoteFireAndForget(string testId, TestCommandPacket command, string message)
        {
            _steps.Enqueue(new VillageRaidCommandStep { Behavior = this, TestId = testId, Command = command, Message = message }.Execute);
        }

        private void QueueHostSettlementBroadcastFloat(string testId, string key, float value)
        {
            _steps.Enqueue(new SettlementFloatMutationStep { Behavior = this, TestId = testId, Key = key, Value = value }.Execute);
        }

        private void QueueHostSettlementBroadcastInt(string testId, string key, int value)
        {
            _steps.Enqueue(new SettlementIntMutationStep { Behavior = this, TestId = testId, Key = key, Value = value }.Execute);
        }

        private void QueueDelay(string testId, float seconds)
        {
            _steps.Enqueue(new WaitModeStep { Behavior = this, TestId = testId, Timeout = seconds }.Execute);
        }

        /// <summary>
        /// A delay that also counts as a passed step once it has run out.
        /// </summary>
        private void QueueDelayPass(string testId, float seconds)
        {
            QueueDelay(testId, seconds);
            _steps.Enqueue(new StabilityWaitStep { Behavior = this, TestId = testId, Seconds = seconds }.Execute);
        }

        private void QueueHostSaveAs(string testId, string saveName, float timeout)
        {
            _steps.Enqueue(new HostSaveAsStep { Behavior = this, TestId = testId, SaveName = saveName, Timeout = timeout }.Execute);
        }

        private void QueueCleanMapStateForE2E(string testId, float timeoutSeconds)
        {
            _steps.Enqueue(new CleanMapStateStep { Behavior = this, TestId = testId, Timeout = timeoutSeconds }.Execute);
        }

        // ── Runner ──

        /// <summary>
        /// Runs the next queued step, or closes the suite when the queue is empty. A step that
        /// throws is recorded as a failure and the suite moves on.
        /// </summary>
        private void RunNextStep()
        {
            if (_steps.Count == 0)
            {
                FinishSuite();
                return;
            }

            Action step = _steps.Dequeue();
            try
            {
                step();
            }
            catch (Exception ex)
            {
                _total++;
                RecordFailure(_currentTestId, _currentCommand, "step", "", "", ex.GetBaseException().Message);
                ClearWaitState();
                RunNextStep();
            }
        }

        private void ClearWaitState()
        {
            _waitMode = WaitMode.None;
            _elapsed = 0f;
            _timeout = 0f;
            _clientReportAttemptsRemaining = 0;
            _pendingHostObservation = default;
        }

        private void FinishSuite()
        {
            if (!_suiteRunning)
                return;

            _suiteRunning = false;
            ClearWaitState();
            bool allPassed = _failed == 0 && _passed == _total;
            string status = allPassed ? "PASSED" : "FAILED";
            _log.Add($"[BT TEST SUITE] {_passed}/{_total} {status}");
            _log.Add(ReportEntryFactory.BuildSuiteResultLine(_passed, _total, allPassed));
            _log.Add($"RESULT:{_passed}/{_total}:{status}");
            FlushLog();
            InformationManager.DisplayMessage(new InformationMessage(
                $"[BT TEST SUITE] {CoopSession.TestSuiteName} {_passed}/{_total} {status}",
                allPassed ? Colors.Green : Colors.Red));
        }

        private void FlushLog()
        {
            TestResultLogger.Write(_log);
        }

        /// <summary>
        /// Auto-run could not start a suite: the report holds this single failed step.
        /// </summary>
        private void RecordAutoRunFailure(string reason)
        {
            _suiteRunning = true;
            _steps.Clear();
            _log.Clear();
            _passed = 0;
            _failed = 0;
            _total = 1;
            _log.Add($"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
            _log.Add($"[BT TEST] Suite: {CoopSession.TestSuiteName}");
            RecordFailure("AutoRun_SessionReady", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "session_ready",
                ExpectedString = "Ready"
            }, "autorun", "Ready", CoopSession.State.ToString(), reason);
            FinishSuite();
        }

        /// <summary>
        /// Ctrl+O: runs the settlement owner test on its own, as a one-step suite.
        /// </summary>
        internal void RunSettlementOwnerTest()
        {
            if (_suiteRunning)
                return;

            _suiteRunning = true;
            _steps.Clear();
            ClearWaitState();
            _passed = 0;
            _failed = 0;
            _total = 0;
            _log.Clear();
            _log.Add($"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
            _log.Add("[BT TEST] Suite: settlement-owner");
            QueueSettlementOwnerTest();
            RunNextStep();
        }

        // ── Verdicts ──

        private void RecordPass(string testId, TestCommandPacket command, string expected, string expectedRaw, string actualRaw)
        {
            _passed++;
            _log.Add(ReportEntryFactory.BuildOutcomeLine(testId));
            _log.Add(ReportEntryFactory.BuildTestLine(testId, "PASSED", expected, DescribeTarget(command), command.Key, expectedRaw, actualRaw, ""));
            FlushLog();
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": PASSED", Colors.Green));
        }

        private void RecordFailure(string testId, TestCommandPacket command, string phase, string expected, string reason)
        {
            RecordFailure(testId, command, phase, expected, "", reason);
        }

        private void RecordFailure(string testId, TestCommandPacket command, string hostObserved, string expected, string actual, string error)
        {
            _failed++;
            _log.Add(ReportEntryFactory.BuildOutcomeLine(testId, error));
            _log.Add(ReportEntryFactory.BuildTestLine(testId, "FAILED", hostObserved, DescribeTarget(command), command.Key, expected, actual, error ?? ""));
            FlushLog();
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": FAILED - " + error, Colors.Red));
        }

        /// <summary>
        /// A skip counts neither as a pass nor as a failure; callers that want it counted raise
        /// _total themselves.
        /// </summary>
        private void RecordSkip(string testId, string reason)
        {
            _log.Add(ReportEntryFactory.BuildOutcomeLine(testId, reason));
            _log.Add(ReportEntryFactory.BuildTestLine(testId, "SKIPPED", "", "", "", "", "", reason ?? ""));
            FlushLog();
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": SKIPPED - " + reason, Colors.Yellow));
        }

        private static string DescribeTarget(TestCommandPacket command)
        {
            return string.IsNullOrEmpty(command.TargetId)
                ? command.TargetKind.ToString()
                : command.TargetKind + ":" + command.TargetId;
        }

        // ── Host-side steps ──

        /// <summary>
        /// Counts one step and checks it on the host. A value that does not match yet is watched
        /// until the command's timeout; with no timeout the step fails at once.
        /// </summary>
        private void RunHostLocal(string testId, TestCommandPacket command, string phase)
        {
            _total++;
            _currentTestId = testId;
            _currentCommand = command;
            bool found = BattleJoinStateFixture.ResolveByTargetKind(command, out OperationStatus observed);
            if (found && BattleJoinStateFixture.Evaluate(command, observed))
            {
                RecordPass(testId, command, phase, BattleJoinStateFixture.FormatExpectedValue(command), observed.ObservedValue);
                RunNextStep();
                return;
            }

            if (command.TimeoutSeconds > 0f)
            {
                StartHostObservation(testId, command);
                return;
            }

            RecordFailure(testId, command, phase, BattleJoinStateFixture.FormatExpectedValue(command), observed.ObservedValue,
                found ? "observed value does not match" : observed.FailureReason);
            RunNextStep();
        }

        private void RunHostMutation(string testId, TestCommandPacket command, string detail)
        {
            _total++;
            _currentTestId = testId;
            _currentCommand = command;
            if (!string.IsNullOrEmpty(detail))
                _log.Add("[BT TEST] " + testId + ": " + detail);
            string expected = BattleJoinStateFixture.FormatExpectedValue(command);
            if (BattleJoinStateFixture.ApplyMutation(command, out OperationStatus observed, out string error))
                RecordPass(testId, command, "host-mutate", expected, observed.ObservedValue);
            else
                RecordFailure(testId, command, "host-mutate", expected, observed.ObservedValue, error);
            RunNextStep();
        }

        /// <summary>
        /// The trigger starts a save and reload; the sentinel tells a suite built after the reload
        /// that the trigger already fired.
        /// </summary>
        private void RunHostSaveResyncTrigger(string testId, TestCommandPacket command, string detail)
        {
            _hostSaveResyncTriggered = true;
            RunHostMutation(testId, command, detail);
        }

        private static bool HostSaveResyncTriggerSentinelExists()
        {
            return _hostSaveResyncTriggered;
        }

        /// <summary>
        /// Watches a host-side value each tick until it matches or the timeout runs out. The caller
        /// counts the step.
        /// </summary>
        private void StartHostObservation(string testId, TestCommandPacket command, string detail = null)
        {
            command = ResolveDynamicVillageRaidCommand(command);
            _currentTestId = testId;
            _currentCommand = command;
            _waitMode = WaitMode.HostObservation;
            _elapsed = 0f;
            _timeout = command.TimeoutSeconds;
            string text = detail ?? $"observing host {command.TargetKind}.{command.Key} (timeout {command.TimeoutSeconds}s)";
            _log.Add("[BT TEST] " + testId + ": " + text);
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": " + text, Colors.Cyan));
        }

        private void StartObservation(string testId, TestCommandPacket command, string detail)
        {
            _total++;
            StartHostObservation(testId, command, detail);
        }

        private void PollHostObservation()
        {
            bool found = BattleJoinStateFixture.ResolveByTargetKind(_currentCommand, out OperationStatus observed);
            string expected = BattleJoinStateFixture.FormatExpectedValue(_currentCommand);
            if (found && BattleJoinStateFixture.Evaluate(_currentCommand, observed))
            {
                RecordPass(_currentTestId, _currentCommand, "host", expected, observed.ObservedValue);
                ClearWaitState();
                RunNextStep();
                return;
            }

            if (_elapsed < _timeout)
                return;

            RecordFailure(_currentTestId, _currentCommand, "host", expected,
                string.IsNullOrEmpty(observed.ObservedValue) ? "(unavailable)" : observed.ObservedValue,
                found ? $"timed out after {_timeout:0.#}s" : observed.FailureReason);
            ClearWaitState();
            RunNextStep();
        }

        private void PollCleanMapState()
        {
            bool clean = TryReturnToCleanMapStateForE2E(_currentTestId, out string detail);
            if (clean)
            {
                RecordPass(_currentTestId, _currentCommand, "host-clean-map", "clean", detail);
                ClearWaitState();
                RunNextStep();
                return;
            }

            if (_elapsed < _timeout)
                return;

            RecordFailure(_currentTestId, _currentCommand, "host-clean-map", "clean", detail,
                $"map state not clean after {_timeout:0.#}s");
            ClearWaitState();
            RunNextStep();
        }

        private static bool IsCleanMapStateForE2E()
        {
            return Game.Current?.GameStateManager?.ActiveState is MapState &&
                   PlayerEncounter.Current == null &&
                   MapEvent.PlayerMapEvent == null &&
                   Mission.Current == null &&
                   !CoopSession.InSpNativeBattle;
        }

        /// <summary>
        /// Closes whatever encounter the host is left in: the player encounter is finished and an
        /// encounter or battle menu still on screen is exited, so the map is reachable again. Each
        /// part is best effort and only logged when it throws.
        /// </summary>
        private static void ClearEncounterMenuForE2E(string reason)
        {
            ClearHostPlayerEncounterForTest(reason);
            try
            {
                var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
                if (!string.IsNullOrEmpty(menuId) && PlayerEncounter.Current == null)
                {
                    GameMenu.ExitToLast();
                    DiagnosticLog2.Background($"[BT TEST] {reason}: exited menu {menuId} while returning to MapState");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Background($"[BT TEST] {reason}: failed to exit encounter menu: {ex.GetBaseException().Message}");
            }
        }

        private static string DescribeCleanMapStateForE2E()
        {
            return $"state={Game.Current?.GameStateManager?.ActiveState?.GetType().Name ?? "null"};" +
                   $"encounter={(PlayerEncounter.Current != null ? 1 : 0)};" +
                   $"playerMapEvent={(MapEvent.PlayerMapEvent != null ? 1 : 0)};" +
                   $"mission={(Mission.Current != null ? 1 : 0)};" +
                   $"inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)}";
        }

        private void OnSaveOver(bool isSuccessful, string newSaveGameName)
        {
            if (_waitMode != WaitMode.SaveCompletion)
                return;

            _pendingSaveCompleted = true;
            _pendingSaveSucceeded = isSuccessful;
            _pendingSaveResultName = newSaveGameName ?? "";
        }

        private void PollSaveCompletion()
        {
            if (_pendingSaveCompleted)
            {
                bool nameMatches = string.Equals(_pendingSaveResultName, _pendingSaveName, StringComparison.OrdinalIgnoreCase);
                if (_pendingSaveSucceeded && nameMatches)
                    RecordPass(_currentTestId, _currentCommand, "host-save", _pendingSaveName, _pendingSaveResultName);
                else
                    RecordFailure(_currentTestId, _currentCommand, "host-save", _pendingSaveName, _pendingSaveResultName,
                        _pendingSaveSucceeded ? "saved under another name" : "save failed");
                ClearWaitState();
                RunNextStep();
                return;
            }

            if (_elapsed < _timeout)
                return;

            RecordFailure(_currentTestId, _currentCommand, "host-save", _pendingSaveName, "",
                $"save did not complete within {_timeout:0.#}s");
            ClearWaitState();
            RunNextStep();
        }

        private static void ApplyFloatMutation(Settlement settlement, string key, float value)
        {
            BattleJoinStateFixture.ApplyMutation(new TestCommandPacket
            {
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Settlement,
                TargetId = settlement.StringId,
                Key = key,
                ExpectedFloat = value
            }, out _, out _);
        }

        private static void ApplyIntMutation(Settlement settlement, string key, int value)
        {
            BattleJoinStateFixture.ApplyMutation(new TestCommandPacket
            {
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Settlement,
                TargetId = settlement.StringId,
                Key = key,
                ExpectedInt = value
            }, out _, out _);
        }

        /// <summary>
        /// Pushes the settlement's current state to the clients the same way the town sync does.
        /// </summary>
        private static void BroadcastSettlement(Settlement settlement)
        {
            if (CoopSession.Server == null || settlement == null)
                return;

            if (settlement.IsVillage)
                CoopSession.Server.BroadcastVillageSnapshot(TownSyncBehavior.BuildVillageSnapshot(settlement));
            else if (settlement.IsTown || settlement.IsCastle)
                CoopSession.Server.BroadcastTownSnapshot(TownSyncBehavior.BuildTownSnapshot(settlement));
        }

        /// <summary>
        /// A "__dynamic__" expected string stands for the village the raid suite picked, which is
        /// only known once its select step has run.
        /// </summary>
        private TestCommandPacket ResolveDynamicVillageRaidCommand(TestCommandPacket command)
        {
            if (command.ExpectedString == "__dynamic__")
                command.ExpectedString = _villageRaidClientSmokeSettlementId ?? "";
            return command;
        }

        // ── Client-side steps: the command goes out through the module's packet path and the
        //    client's TestReportPacket comes back through it ──

        /// <summary>
        /// Counts one step, sends the command to the client and waits for its report.
        /// </summary>
        private void StartRemoteObservation(string testId, TestCommandPacket command, string detail)
        {
            _total++;
            SendClientCommand(testId, command, detail);
        }

        /// <summary>
        /// Counts one step: the client applies the mutation, and once it reports success the
        /// result is checked on the host.
        /// </summary>
        private void StartClientMutationHostObservation(string testId, TestCommandPacket clientCommand, TestCommandPacket hostObservation, string detail)
        {
            _total++;
            _pendingHostObservation = hostObservation;
            clientCommand.Mode = TestCommandMode.MutateAndPush;
            SendClientCommand(testId, clientCommand, detail);
        }

        private void SendClientCommand(string testId, TestCommandPacket command, string detail)
        {
            command = ResolveDynamicVillageRaidCommand(command);
            if (string.IsNullOrWhiteSpace(command.TestId))
                command.TestId = testId;
            _currentTestId = testId;
            _currentCommand = command;
            _waitMode = command.Mode == TestCommandMode.MutateAndPush ? WaitMode.MutateResult : WaitMode.ClientReport;
            _elapsed = 0f;
            _timeout = command.TimeoutSeconds + ClientReportGraceSeconds;
            _log.Add("[BT TEST] " + testId + ": " + detail);
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": " + detail, Colors.Cyan));

            // A report the client sent on its own before the host got here is the verdict.
            if (_pendingTestReports.TryGetValue(command.TestId, out TestReportPacket early))
            {
                _pendingTestReports.Remove(command.TestId);
                ApplyClientReport(early);
                return;
            }

            CoopSession.Server?.BroadcastTestCommand(command);
        }

        /// <summary>
        /// Entry point for a client's TestReportPacket. A report for a step that is not being
        /// waited on is kept until that step starts.
        /// </summary>
        internal void HandleTestReport(TestReportPacket report)
        {
            bool waitingForClient = _waitMode == WaitMode.ClientReport || _waitMode == WaitMode.MutateResult;
            if (!waitingForClient || !string.Equals(report.TestId, _currentCommand.TestId, StringComparison.Ordinal))
            {
                _pendingTestReports[report.TestId ?? ""] = report;
                DiagnosticLog2.Write("[BT TEST] report for " + report.TestId + " arrived outside its wait; kept");
                return;
            }

            ApplyClientReport(report);
        }

        private void ApplyClientReport(TestReportPacket report)
        {
            if (report.Passed && _waitMode == WaitMode.MutateResult && !string.IsNullOrEmpty(_pendingHostObservation.Key))
            {
                TestCommandPacket hostObservation = _pendingHostObservation;
                _log.Add("[BT TEST] " + _currentTestId + ": client mutation applied observed=" + report.ObservedValue);
                ClearWaitState();
                StartHostObservation(_currentTestId, hostObservation);
                return;
            }

            if (report.Passed)
                RecordPass(_currentTestId, _currentCommand, report.Phase, report.ExpectedValue, report.ObservedValue);
            else
                RecordFailure(_currentTestId, _currentCommand, report.Phase, report.ExpectedValue, report.ObservedValue, report.FailReason);
            ClearWaitState();
            RunNextStep();
        }
    }
}
