/*
 * Runs an in-campaign test suite on the host and traces events around one chosen settlement. Each
 * campaign tick, and the mission and application ticks that call in, advances whichever wait mode
 * is active. A wait can be a fixed delay, a poll, or a timed wait for a client report that is
 * re-broadcast before it counts as a failure. Auto-run waits for the session to become ready, then
 * for a set delay, and starts the suite once; Ctrl+T starts it by hand. StartSuite resets all
 * per-run state, builds the step list and runs the first step, and later steps follow as each wait
 * ends.
 */
using System;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.InputSystem;
using Diagnostics;
using TestCommands;

namespace BannerlordTogether.Testing;

public partial class HostTestBehavior : CampaignBehaviorBase
{
    private const string ClientCompanionSaveTransferHostName = "BT E2E Save Host Companion";
    private const string ClientCompanionSaveTransferClientName = "BT E2E Save Client Companion";
    private const string SpNativeLiveHostCompanion1Name = "BT E2E SPNative Host Companion 1";
    private const string SpNativeLiveHostCompanion2Name = "BT E2E SPNative Host Companion 2";
    private const string SpNativeLiveClientCompanion1Name = "BT E2E SPNative Client Companion 1";
    private const string SpNativeLiveClientCompanion2Name = "BT E2E SPNative Client Companion 2";
    /// <summary>
    /// Pipe-separated list of log substrings, kept as one constant string.
    /// </summary>
    private const string MergedAttackerPassiveWaitBadLogMarkers =
        "participant-side-invalid|side-legality-invalid|stale-host-authority|" +
        "repair-waiting-attacker|repair-waiting-attacker-failed|repair-remote-participant|" +
        "repair attacker participant failed|Attacker stance repair failed|" +
        "waiting menu refresh failed|restore attacker wait menu failed|" +
        "attacker wait menu switch failed|attacker wait menu refresh failed|" +
        "AI-led merged attacker wait menu failed|Already at war|Not at war|" +
        "stale synthetic|synthetic stance";
    private const string MergedAttackerParticipantRetryHostBadLogMarkers =
        "state=Cancelled|active-send-repair-failed|active-send-repair-invalid";
    private const string MergedAttackerParticipantRetryClientBadLogMarkers =
        "HandleMergedSiegeState:Cancelled|host-ended-shared-state";
    private const string HostAiLedMergedAttackerWaitBadLogMarkers =
        "AI-led merged attacker wait menu failed|" +
        "AI-led merged attacker wait menu switch failed|" +
        "AI-led merged attacker wait menu refresh failed";
    /// <summary>
    /// Pipe-separated host save-health lines, covering both HardUnsafe and SoftUnsafe status for
    /// two sources.
    /// </summary>
    private const string SaveHealthUnsafeMarkers =
        "[SAVE HEALTH] source=host-resync-preflight status=HardUnsafe|" +
        "[SAVE HEALTH] source=host-resync-preflight status=SoftUnsafe|" +
        "[SAVE HEALTH] source=host-resync-capture-before-save status=HardUnsafe|" +
        "[SAVE HEALTH] source=host-resync-capture-before-save status=SoftUnsafe";
    private const string ClientSaveHealthUnsafeMarkers =
        "[SAVE HEALTH] source=client-load-ready-ack status=HardUnsafe|" +
        "[SAVE HEALTH] source=client-load-ready-ack status=SoftUnsafe";

    /// <summary>
    /// True from StartSuite onward; while set, auto-run is not ticked and Ctrl+T does not start
    /// another run.
    /// </summary>
    private bool _suiteRunning;
    /// <summary>
    /// Chooses the branch TickActiveWait takes; WaitMode.None makes every wait tick a no-op.
    /// </summary>
    private WaitMode _waitMode;
    private float _elapsed;
    private float _timeout;
    /// <summary>
    /// Counts re-sends of the current client command still allowed; TickActiveWait decrements it on
    /// each re-send and records a failure once it reaches zero.
    /// </summary>
    private int _clientReportAttemptsRemaining;
    private TestCommandPacket _currentCommand;
    private TestCommandPacket _pendingHostObservation;
    private int _passed;
    private int _failed;
    private int _total;
    /// <summary>
    /// Static, so these values are shared by every instance and are not cleared by StartSuite.
    /// </summary>
    private static PropertyInfo _testMapTimeTrackerProp;
    private static FieldInfo _testMapTimeNumTicksField;
    private static FieldInfo _testCampaignTimeTicksPerHourField;
    /// <summary>
    /// Cached targets are nulled in StartSuite, so each run looks them up again.
    /// </summary>
    private Settlement _cachedVillage;
    private Settlement _cachedTown;
    private Settlement _cachedCastle;
    private AiPartyTarget _cachedAiTarget;
    private KingdomPair _cachedKingdomPair;
    private ArmySmokeTarget _armySmokeTarget;
    private SiegeSmokeTarget _cachedSiegeSmokeTarget;
    private SmokeTarget _companionAssetSmokeTarget;
    private SmokeTarget _companionCaravanSmokeTarget;
    private SmokeTarget _sharedClanHostCaravanSmokeTarget;
    private SmokeTarget _sharedClanHostWarPartySmokeTarget;
    /// <summary>
    /// StartSuite sets this back to true at the start of every run.
    /// </summary>
    private bool _spNativeLiveSiegeDeploymentAssertionsEnabled;
    /// <summary>
    /// Set once auto-run has either started the suite or given up waiting for readiness, which
    /// stops further auto-run ticks.
    /// </summary>
    private bool _autoRunFinished;
    private float _autoRunElapsed;
    private float _autoRunReadyElapsed;
    private bool _pendingSaveCompleted;
    private bool _pendingSaveSucceeded;

    /// <summary>
    /// Assigned in RegisterEvents, so it points at the most recently registered behavior.
    /// </summary>
    public static HostTestBehavior Instance { get; private set; }

    /// <summary>
    /// Listeners are non-serialized, so they must be added again each time the campaign registers
    /// its events.
    /// </summary>
    public override void RegisterEvents()
    {
        Instance = this;
        CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        CampaignEvents.OnSaveOverEvent.AddNonSerializedListener(this, OnSaveOver);
        CampaignEvents.OnTroopsDesertedEvent.AddNonSerializedListener(
            this,
            OnTraceTroopsDeserted);
        CampaignEvents.DailyTickPartyEvent.AddNonSerializedListener(
            this,
            OnTraceDailyTickParty);
        CampaignEvents.DailyTickSettlementEvent.AddNonSerializedListener(
            this,
            OnTraceDailyTickSettlement);
        CampaignEvents.BeforeSettlementEnteredEvent.AddNonSerializedListener(
            this,
            OnTraceBeforeSettlementEntered);
        CampaignEvents.SettlementEntered.AddNonSerializedListener(
            this,
            OnTraceSettlementEntered);
    }

    /// <summary>
    /// Order matters: auto-run may start the suite first, then the hotkey is checked, then the
    /// active wait advances.
    /// </summary>
    private void OnTick(float dt)
    {
        if (CoopSession.TestAutoRun && !_autoRunFinished && !_suiteRunning)
            TickAutoRun(dt);

        if (CoopSession.EnableDebugHotkeys)
        {
            bool ctrl = Input.IsKeyDown(InputKey.LeftControl);
            bool fired = Input.IsKeyPressed(InputKey.T);
            if (ctrl && fired)
            {
                // Ctrl+T only launches the suite.
                if (!_suiteRunning) StartSuite();
                // Returning here skips TickActiveWait for the tick in which the suite was just
                // started.
                return;
            }
        }

        TickActiveWait(dt);
    }

    /// <summary>
    /// Lets waits keep advancing while a mission is running.
    /// </summary>
    internal void TickActiveWaitFromMission(float dt)
    {
        TickActiveWait(dt);
    }

    internal void TickActiveWaitFromApplicationTick(float dt)
    {
        TickActiveWait(dt);
    }

    /// <summary>
    /// Uses the same guard as OnTick, so the suite starts only once, whichever tick gets there
    /// first.
    /// </summary>
    internal void TickAutoRunFromApplicationTick(float dt)
    {
        if (CoopSession.TestAutoRun && !_autoRunFinished && !_suiteRunning)
            TickAutoRun(dt);
    }

    private void OnTraceTroopsDeserted(
        MobileParty mobileParty,
        TroopRoster desertedTroops)
    {
        TraceGarrisonAuthorityEvent(
            "troops-deserted",
            mobileParty?.CurrentSettlement,
            mobileParty,
            desertedTroops);
    }

    private void OnTraceDailyTickParty(MobileParty mobileParty)
    {
        // Only garrison parties are traced; other parties' daily ticks are ignored.
        if (mobileParty?.IsGarrison == true)
        {
            TraceGarrisonAuthorityEvent(
                "daily-tick-party-post",
                mobileParty.CurrentSettlement,
                mobileParty,
                null);
        }
    }

    private void OnTraceDailyTickSettlement(Settlement settlement)
    {
        TraceGarrisonAuthorityEvent(
            "daily-tick-settlement-post",
            settlement,
            null,
            null);
    }

    private void OnTraceBeforeSettlementEntered(
        MobileParty party,
        Settlement settlement,
        Hero hero)
    {
        TraceGarrisonAuthorityEvent(
            "before-settlement-entered",
            settlement,
            party,
            null);
    }

    private void OnTraceSettlementEntered(
        MobileParty party,
        Settlement settlement,
        Hero hero)
    {
        TraceGarrisonAuthorityEvent(
            "settlement-entered",
            settlement,
            party,
            null);
    }

    /// <summary>
    /// Does nothing unless a trace settlement id is set, and then only for that exact settlement
    /// (ordinal match). It asks BattleJoinStateFixture for a garrison finance snapshot tagged
    /// "trace-" plus the event name, and writes one log line with the party, its man count and the
    /// deserted count.
    /// </summary>
    private void TraceGarrisonAuthorityEvent(
        string eventName,
        Settlement settlement,
        MobileParty party,
        TroopRoster desertedTroops)
    {
        if (string.IsNullOrWhiteSpace(_garrisonAuthorityTraceSettlementId))
            return;

        // Events that pass only a party fall back to that party's current settlement.
        if (settlement == null)
            settlement = party?.CurrentSettlement;
        if (settlement == null ||
            !string.Equals(
                settlement.StringId,
                _garrisonAuthorityTraceSettlementId,
                StringComparison.Ordinal))
        {
            return;
        }

        var query = new TestCommandPacket
        {
            TargetKind = TestTargetKind.Settlement,
            TargetId = settlement.StringId,
            Key = "settlement_garrison_finance_snapshot",
            AuxValue = "trace-" + eventName,
        };
        // Stays empty if the snapshot cannot be resolved, so the log line is still written.
        string snapshotJson = "";
        if (BattleJoinStateFixture.ResolveByTargetKind(
                query,
                out var result))
        {
            // Prefers ObservedValue and falls back to RawValue when ObservedValue is blank.
            snapshotJson = string.IsNullOrWhiteSpace(result.ObservedValue)
                ? result.RawValue
                : result.ObservedValue;
        }

        DiagnosticLog2.Write(
            $"[BT TEST] GarrisonAuthorityTrace event={eventName} " +
            $"party={party?.StringId} " +
            $"partyTotal={party?.MemberRoster?.TotalManCount ?? 0} " +
            $"deserted={desertedTroops?.TotalManCount ?? 0} " +
            $"snapshot={snapshotJson}");
    }

    private void TickActiveWait(float dt)
    {
        if (_waitMode == WaitMode.None) return;

        _elapsed += dt;

        // A plain delay: once the timeout passes, it moves to the next step without checking
        // anything.
        if (_waitMode == WaitMode.AttackerNodeReady)
        {
            if (_elapsed < _timeout)
            {
                return;
            }

            ClearWaitState();
            RunNextStep();
            return;
        }

        // Polled modes return before the shared timeout check below, so any timing for them
        // happens inside the poll methods.
        if (_waitMode == WaitMode.HostObservation)
        {
            PollHostObservation();
            return;
        }

        if (_waitMode == WaitMode.CleanMapState)
        {
            PollCleanMapState();
            return;
        }

        if (_waitMode == WaitMode.SaveCompletion)
        {
            PollSaveCompletion();
            return;
        }

        // Every remaining mode ends only through this timeout, either by a re-send or by a
        // recorded failure.
        if (_elapsed < _timeout) return;

        // Give the client extra chances to respond before declaring failure.
        // On slow hardware the report may arrive after the timeout but before
        // we've had time to re-send. Each retry waits another timeout period.
        if (_waitMode == WaitMode.ClientReport && _clientReportAttemptsRemaining > 0)
        {
            // Example: with a 30s timeout and 2 attempts left, re-sends happen at 30s and 60s and
            // the failure is recorded at 90s, because _elapsed restarts at each re-send.
            _clientReportAttemptsRemaining--;
            _elapsed = 0f;
            CoopSession.Server?.BroadcastTestCommand(_currentCommand);
            _log.Add($"[BT TEST] {_currentTestId}: no client report yet — re-sending client command {string.Format("({0} retr{1} left)", _clientReportAttemptsRemaining, _clientReportAttemptsRemaining == 1 ? "y" : "ies")}");
            FlushLog();
            return;
        }

        // Only MutateResult is labelled "mutate"; every other timed-out mode is recorded as
        // "observe".
        RecordFailure(_currentTestId, _currentCommand, _waitMode == WaitMode.MutateResult ? "mutate" : "observe", BattleJoinStateFixture.FormatExpectedValue(_currentCommand), "", $"no report received from client within {_timeout:0.#}s");
        ClearWaitState();
        RunNextStep();
    }

    private void TickAutoRun(float dt)
    {
        // Counted before the Campaign null check, so time spent without a campaign also counts
        // toward the ready timeout.
        _autoRunReadyElapsed += dt;
        if (Campaign.Current == null)
            return;

        if (!CoopSession.IsSessionReady)
        {
            // Once the ready timeout passes, auto-run is marked finished and a failure is recorded
            // instead of starting the suite.
            if (_autoRunReadyElapsed >= CoopSession.TestReadyTimeoutSeconds)
            {
                _autoRunFinished = true;
                RecordAutoRunFailure($"session did not reach Ready within {CoopSession.TestReadyTimeoutSeconds:0.#}s; state={CoopSession.State}");
            }
            return;
        }

        // The start delay only counts time after the session is ready. Example: with a 5s delay,
        // the suite starts about 5s after readiness, however long readiness took.
        _autoRunElapsed += dt;
        if (_autoRunElapsed < CoopSession.TestAutoDelaySeconds)
            return;

        _autoRunFinished = true;
        StartSuite();
    }

    /// <summary>
    /// Sets _suiteRunning before anything else and clears every per-run counter, pending save,
    /// trace id, log and cached target, so nothing carries over from an earlier run. The header is
    /// flushed before BuildSuite fills the steps and RunNextStep starts the first one.
    /// </summary>
    private void StartSuite()
    {
        _suiteRunning = true;
        _steps.Clear();
        // Starts in ClientReady with a zero timeout; RunNextStep runs right after and drives
        // whatever follows.
        _waitMode = WaitMode.ClientReady;
        _elapsed = 0f;
        _timeout = 0f;
        _currentTestId = "";
        _currentCommand = default;
        _pendingHostObservation = default;
        _pendingSaveName = "";
        _pendingSaveCompleted = false;
        _pendingSaveSucceeded = false;
        _pendingSaveResultName = "";
        _garrisonAuthorityTraceSettlementId = "";
        _passed = 0;
        _failed = 0;
        _total = 0;
        _log.Clear();
        _pendingTestReports.Clear();
        _cachedVillage = null;
        _cachedTown = null;
        _cachedCastle = null;
        _cachedAiTarget = null;
        _cachedKingdomPair = null;
        _sharedClanWarContinuityTargetId = "";
        _separateClanRemoteWarProjectionTargetId = "";
        _sharedClanPartyArmyBlockLeaderPartyId = "";
        _cachedSiegeSmokeTarget = null;
        _companionAssetSmokeTarget = null;
        _companionCaravanSmokeTarget = null;
        _sharedClanHostCaravanSmokeTarget = null;
        _sharedClanHostWarPartySmokeTarget = null;
        _hideoutClientClearSettlementId = "";
        _spNativeLiveCompositionEnemyPartyId = "";
        _spNativeLiveCompositionAiArmyLeaderPartyId = "";
        _spNativeLiveCompositionAiArmyMemberPartyId = "";
        // Deployment assertions are turned back on at every start.
        _spNativeLiveSiegeDeploymentAssertionsEnabled = true;

        InformationManager.DisplayMessage(new InformationMessage(
            $"[BT TEST SUITE] Starting {CoopSession.TestSuiteName}...", Colors.Yellow));
        _log.Add($"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
        _log.Add($"[BT TEST] Suite: {CoopSession.TestSuiteName}");
        _log.Add($"[BT TEST] OutputPath: {TestResultLogger.GetOutputPath()}");
        FlushLog();

        BuildSuite();
        RunNextStep();
    }

}
