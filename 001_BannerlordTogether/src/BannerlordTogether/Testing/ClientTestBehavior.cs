/*
 * Runs client-side end-to-end test commands and reports each outcome back. A mutate command is
 * applied once and reported at once. An observe command arms a watcher instead, and each tick
 * checks the target until the value matches, a terminal health verdict mismatches, or the timeout
 * runs out. Campaign, mission and application ticks all drive the same watcher through _watching,
 * _activeCommand and _elapsed. Pass and Fail end the watch, send a TestReportPacket when a client
 * exists, and show a coloured message on screen.
 */
using System;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.Testing
{
    public class ClientTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in RegisterEvents, so it stays null until the campaign registers this behaviour.
        /// </summary>
        public static ClientTestBehavior Instance { get; private set; }

        /// <summary>
        /// Gates TickActiveCommand: when false, every tick source returns at once.
        /// </summary>
        private bool _watching;
        private TestCommandPacket _activeCommand;
        /// <summary>
        /// Seconds of tick dt added up since the current command arrived, compared against
        /// TimeoutSeconds.
        /// </summary>
        private float _elapsed;

        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public void HandleTestCommand(TestCommandPacket cmd)
        {
            // A new command replaces any command in progress and restarts the clock, even in
            // mutate mode.
            _activeCommand = cmd;
            _elapsed = 0f;

            if (cmd.Mode == TestCommandMode.MutateAndPush)
            {
                HandleMutation(cmd);
                return;
            }

            // ObserveUntilMatch: arm the passive watcher.
            _watching = true;
            DiagnosticLog2.Write("[CLIENT TEST] HandleTestCommand observe testId=" + cmd.TestId
                + " key=" + cmd.Key
                + String.Format(" inSpNative={0} mission={1}",
                    CoopSession.InSpNativeBattle, Mission.Current != null ? 1 : 0));
            InformationManager.DisplayMessage(new InformationMessage(
                String.Format("[BT TEST] {0}: observing {1}.{2} (timeout {3}s)",
                    cmd.TestId, cmd.TargetKind, cmd.Key, cmd.TimeoutSeconds), Colors.Cyan));

            // Checks once with dt 0 so a target that already matches passes without waiting a
            // tick; with a TimeoutSeconds of 0 and no match, 0 >= 0 fails it right here.
            TickActiveCommand(0f);
        }

        private void OnTick(float dt)
        {
            TickActiveCommand(dt);
        }

        /// <summary>
        /// All three tick entry points add into the same _elapsed counter.
        /// </summary>
        internal void TickActiveCommandFromMission(float dt)
        {
            TickActiveCommand(dt);
        }

        internal void TickActiveCommandFromApplicationTick(float dt)
        {
            TickActiveCommand(dt);
        }

        private void TickActiveCommand(float dt)
        {
            if (!_watching)
                return;

            _elapsed += dt;

            // The observation is still read afterwards when no target is found, because its
            // FailureReason becomes the timeout reason.
            bool targetExists = BattleJoinStateFixture.ResolveByTargetKind(_activeCommand, out OperationStatus observation);
            if (targetExists && BattleJoinStateFixture.Evaluate(_activeCommand, observation))
            {
                Pass(_activeCommand, observation.ObservedValue, "observe");
                return;
            }

            // Checked only after the match test, so a matching value passes even if this verdict
            // check would also hold.
            if (targetExists && BattleJoinStateFixture.VerifyPartyMapHealthVerdict(_activeCommand, observation))
            {
                Fail(
                    _activeCommand,
                    BattleJoinStateFixture.FormatExpectedValue(_activeCommand),
                    string.IsNullOrEmpty(observation.ObservedValue) ? observation.ObservedState : observation.ObservedValue,
                    string.IsNullOrWhiteSpace(observation.FailureReason)
                        ? "terminal health verdict mismatch"
                        : observation.FailureReason,
                    "observe"
                );
                return;
            }

            // With TimeoutSeconds 10 and ticks of about 0.016s, this fails on the first tick where
            // the sum reaches 10. The reason is "timed out after 10s" if the target was found,
            // otherwise the resolver's FailureReason.
            if (_elapsed >= _activeCommand.TimeoutSeconds)
            {
                string expectedStr = BattleJoinStateFixture.FormatExpectedValue(_activeCommand);
                string observedStr = string.IsNullOrEmpty(observation.ObservedValue)
                    ? "(unavailable)" : observation.ObservedValue;
                string reason = targetExists
                    ? String.Format("timed out after {0}s", _activeCommand.TimeoutSeconds)
                    : observation.FailureReason;
                DiagnosticLog2.Write("[CLIENT TEST] observe TIMEOUT testId=" + _activeCommand.TestId
                    + " key=" + _activeCommand.Key
                    + String.Format(" found={0} observed={1} reason={2} mission={3}",
                        targetExists, observedStr, reason, Mission.Current != null ? 1 : 0));
                Fail(_activeCommand, expectedStr, observedStr, reason, "observe");
            }
        }

        private void HandleMutation(TestCommandPacket cmd)
        {
            // Single shot: mutation never arms the watcher, but the Pass or Fail it reaches still
            // clears any earlier observe watch.
            if (BattleJoinStateFixture.ApplyMutation(cmd, out OperationStatus observation, out string observeFail))
            {
                Pass(cmd, observation.ObservedValue, "mutate");
            }
            else
            {
                string expectedStr = BattleJoinStateFixture.FormatExpectedValue(cmd);
                string observedStr = string.IsNullOrEmpty(observation.ObservedValue)
                    ? "(unavailable)" : observation.ObservedValue;
                Fail(cmd, expectedStr, observedStr, observeFail, "mutate");
            }
        }

        private void Pass(TestCommandPacket cmd, string observedValue, string phase)
        {
            // Clearing the flag first makes each observe command report only once.
            _watching = false;
            var report = new TestReportPacket
            {
                TestId = cmd.TestId,
                Passed = true,
                Phase = phase,
                ExpectedValue = BattleJoinStateFixture.FormatExpectedValue(cmd),
                ObservedValue = observedValue ?? "",
                FailReason = ""
            };
            DiagnosticLog2.Write("[CLIENT TEST] PASS testId=" + cmd.TestId + " phase=" + phase + " observed=" + observedValue);
            // With no client the report is dropped, but the log line and on-screen message still
            // appear.
            CoopSession.Client?.SendTestReport(report);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT TEST] " + cmd.TestId + ": PASSED (" + phase + ")", Colors.Green));
        }

        private void Fail(TestCommandPacket cmd, string expected, string observed, string reason, string phase)
        {
            _watching = false;
            var report = new TestReportPacket
            {
                TestId = cmd.TestId,
                Passed = false,
                Phase = phase,
                ExpectedValue = expected ?? "",
                ObservedValue = observed ?? "",
                FailReason = reason ?? ""
            };
            CoopSession.Client?.SendTestReport(report);
            InformationManager.DisplayMessage(new InformationMessage(
                ReportEntryFactory.BuildOutcomeLine(cmd.TestId, reason
                + " | expected=" + expected + " observed=" + observed), Colors.Red));
        }

        /// <summary>
        /// Nothing is saved, so an active watch does not survive a save and load.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }
    }
}
