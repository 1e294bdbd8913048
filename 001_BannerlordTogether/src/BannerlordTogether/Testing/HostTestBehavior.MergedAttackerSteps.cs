/*
 * Builds ordered sequences of host-driven end-to-end siege tests in which a client plays the
 * attacker. The sequences cover a sally-out lifecycle, a passive merged-attacker wait soak, a
 * merged-attacker participant-retry run and a live assault that is forced to a result. Each Queue
 * method only appends closures or state-object callbacks to _steps, so nothing here touches the
 * campaign until the queue reaches that entry, and entries run in the order they were added. Later
 * steps share the fixture through _cachedSiegeSmokeTarget instead of searching again. Checks
 * either run on the host or send a TestCommandPacket to the client with a TimeoutSeconds budget.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;
using Helpers;
using BannerlordTogether.Patches;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// Host-side campaign behavior that drives all remote client tests during sandbox play.
    /// This runs inside the campaign loop so it can safely execute game API calls.
    /// </summary>
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the sally-out lifecycle: build a siege with a frozen AI lord, have the client
        /// ghost join as attacker, start a sally-out against the ghost, clean up on client and
        /// host, then verify that no encounter, map event or out-of-order battle state is left on
        /// either side.
        /// </summary>
        private void QueueGhostTargetedClientSallyOutLifecycle()
        {
            // Every skip path calls RunNextStep itself before returning, so the queue keeps moving
            // without a fixture; the success path ends in an observation call instead.
            _steps.Enqueue(() =>
            {
                // The empty argument is passed straight to GetSiegeStateSmokeTarget; the step
                // skips when no target comes back or it cannot be resolved into a settlement and
                // an attacking lord.
                SiegeSmokeTarget target = GetSiegeStateSmokeTarget("");
                Settlement settlement;
                MobileParty attackerLord;
                if (target == null || !TryResolveSiegeStateSmokeTarget(target, out settlement, out attackerLord))
                {
                    RecordSkip(
                        "SiegeSallyOut_ClientAttacker_ClientMirrorReady",
                        "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                // A sally-out needs defenders to sortie, so a town or castle without a garrison
                // party is skipped; the null-conditional also covers settlements where Town is
                // null.
                if (settlement.Town?.GarrisonParty == null)
                {
                    RecordSkip(
                        "SiegeSallyOut_ClientAttacker_ClientMirrorReady",
                        "settlement '" + settlement.StringId + "' has no garrison party");
                    RunNextStep();
                    return;
                }

                // Sets up hostility between the lord and the settlement before the siege is
                // started below, under this step's test id.
                EnsureHostileSiegeFixture(
                    settlement,
                    attackerLord,
                    "SiegeSallyOut_ClientAttacker_ClientMirrorReady");

                // Parks the lord at the gate and holds it there, so the siege is started from the
                // settlement's own position and the party does not walk away during the test.
                attackerLord.Position = settlement.GatePosition;
                attackerLord.SetMoveModeHold();
                // Freezing here is paired with UnfreezePartyAiForE2E in the host cleanup step;
                // skipping that later step would leave the lord frozen.
                FreezePartyAiForE2E(
                    attackerLord,
                    "SiegeSallyOut_ClientAttacker_ClientMirrorReady");
                // Any exception from these AI calls is discarded so setup continues even if the
                // party's Ai rejects the request.
                try { attackerLord.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                try { attackerLord.Ai.SetDoNotAttackMainParty(9999); } catch { }

                // Only starts a siege when none exists, so an existing siege on the settlement is
                // reused instead of a second one being started.
                if (settlement.SiegeEvent == null)
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, attackerLord);

                // Pushes the new siege state to clients right away, so the client observation
                // below can see siege_active without waiting for a later sync; when Instance is
                // null nothing is sent.
                SiegeSyncBehavior.Instance?.SendFullSync();

                // The client must report siege_active == 1 for this settlement within 15 seconds;
                // this proves the mirror exists before the ghost is asked to join it.
                StartRemoteObservation(
                    "SiegeSallyOut_ClientAttacker_ClientMirrorReady",
                    new TestCommandPacket
                    {
                        TestId = "SiegeSallyOut_ClientAttacker_ClientMirrorReady",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    },
                    "prepared client-attacker sally-out fixture at " + settlement.StringId);
            });

            // Step two: the client joins the host's siege as an attacker and the host checks that
            // the ghost party mirrors that siege.
            _steps.Enqueue(() =>
            {
                // Reads the cached target instead of choosing a new one, so every step works on
                // the same settlement; a missing target or a settlement id that no longer resolves
                // gives a skip.
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    RecordSkip(
                        "SiegeSallyOut_ClientAttacker_GhostJoinsHostCamp",
                        "no siege fixture from mirror-ready step");
                    RunNextStep();
                    return;
                }

                const string testId = "SiegeSallyOut_ClientAttacker_GhostJoinsHostCamp";
                // MutateAndPush asks the client to run join_siege_as_attacker for the settlement;
                // ExpectedString is the settlement id the client should end up besieging.
                TestCommandPacket clientCommand = new TestCommandPacket
                {
                    TestId = "SiegeSallyOut_ClientAttacker_GhostJoinsHostCamp",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "join_siege_as_attacker",
                    ExpectedString = target.SettlementId,
                    TimeoutSeconds = 8f
                };
                // The client performs the change while the host watches its own view: the ghost
                // party's ghost_siege_settlement_id must equal the settlement id within 15
                // seconds, which shows the join crossed the network.
                StartClientMutationHostObservation(
                    testId,
                    clientCommand,
                    new TestCommandPacket
                    {
                        TestId = "SiegeSallyOut_ClientAttacker_GhostJoinsHostCamp",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 15f
                    },
                    "client joining attacker siege for sally-out at " + target.SettlementId);
            });

            // Step three starts a sally-out on the host with the ghost as the target party, then
            // watches the client pick up the matching local map event.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                Settlement settlement;
                MobileParty attackerLord;
                if (target == null || !TryResolveSiegeStateSmokeTarget(target, out settlement, out attackerLord))
                {
                    RecordSkip(
                        "SiegeSallyOut_ClientAttacker_ClientMapEventSallyOut",
                        "no siege fixture from client join step");
                    RunNextStep();
                    return;
                }

                // The ghost is looked up fresh on every run rather than being cached, because it
                // only exists once the client is connected.
                MobileParty ghost = FindTestGhostParty();
                if (ghost == null)
                {
                    RecordSkip("SiegeSallyOut_ClientAttacker_ClientMapEventSallyOut", "ghost party not found");
                    RunNextStep();
                    return;
                }

                // Starting the battle can throw inside campaign code; catching here turns that
                // into a recorded failure for this test id instead of stopping the whole queue.
                try
                {
                    StartBattleAction.ApplyStartSallyOut(settlement, ghost);
                }
                catch (Exception ex)
                {
                    // The failure is tagged "host-bridge" with SallyOut as the expected value and
                    // an empty observed value, since the client was never asked; the message comes
                    // from the innermost exception.
                    RecordFailure(
                        "SiegeSallyOut_ClientAttacker_ClientMapEventSallyOut",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "player_map_event_type",
                            ExpectedString = MapEvent.BattleTypes.SallyOut.ToString()
                        },
                        "host-bridge",
                        MapEvent.BattleTypes.SallyOut.ToString(),
                        "",
                        ex.GetBaseException().Message);
                    RunNextStep();
                    return;
                }

                // The client's player_map_event_type must read "SallyOut" (the enum name through
                // ToString) within 15 seconds.
                StartRemoteObservation(
                    "SiegeSallyOut_ClientAttacker_ClientMapEventSallyOut",
                    new TestCommandPacket
                    {
                        TestId = "SiegeSallyOut_ClientAttacker_ClientMapEventSallyOut",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "player_map_event_type",
                        ExpectedString = MapEvent.BattleTypes.SallyOut.ToString(),
                        TimeoutSeconds = 15f
                    },
                    "watching client local sally-out map event at " + settlement.StringId);
            });

            _steps.Enqueue(() =>
            {
                // Needs no fixture lookup: the client clears its own player map event and must
                // report an empty result within 8 seconds, before the host tears the siege down.
                StartRemoteObservation(
                    "SiegeSallyOut_ClientAttacker_ClientMapEventCleanup",
                    new TestCommandPacket
                    {
                        TestId = "SiegeSallyOut_ClientAttacker_ClientMapEventCleanup",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "cleanup_player_map_event",
                        ExpectedString = "",
                        TimeoutSeconds = 8f
                    },
                    "client cleaning local sally-out map event");
            });

            // Step five ends the siege on the host, releases the lord and checks locally that
            // siege_active is 0.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                Settlement settlement;
                MobileParty attackerLord;
                if (target == null || !TryResolveSiegeStateSmokeTarget(target, out settlement, out attackerLord))
                {
                    RecordSkip("SiegeSallyOut_ClientAttacker_HostSiegeCleanup", "no siege fixture from client sally-out step");
                    RunNextStep();
                    return;
                }

                // Ending the siege comes before unfreezing, so the lord's AI cannot make new
                // decisions while the siege still exists.
                ForceEndSiegeForTest(
                    settlement,
                    attackerLord,
                    "SiegeSallyOut_ClientAttacker_HostSiegeCleanup");
                UnfreezePartyAiForE2E(
                    attackerLord,
                    "SiegeSallyOut_ClientAttacker_HostSiegeCleanup");
                // Runs the host-side check immediately inside this step rather than queueing it,
                // expecting siege_active == 0 for the settlement.
                RunHostLocal(
                    "SiegeSallyOut_ClientAttacker_HostSiegeCleanup",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 0
                    },
                    "host-cleanup");
            });

            // The final checks are queued directly and run after the five steps above: host, ghost
            // and client must all show no encounter and no map event.
            QueueHostLocal("SiegeSallyOut_Cleanup_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeSallyOut_Cleanup_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeSallyOut_Cleanup_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
            // The client observations repeat the host checks from the client's side, each with an
            // 8 second budget.
            QueueRemoteObservation(
                "SiegeSallyOut_Cleanup_ClientNoEncounter",
                new TestCommandPacket
                {
                    TestId = "SiegeSallyOut_Cleanup_ClientNoEncounter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client encounter state after sally-out cleanup");
            QueueRemoteObservation(
                "SiegeSallyOut_Cleanup_ClientNoMapEvent",
                new TestCommandPacket
                {
                    TestId = "SiegeSallyOut_Cleanup_ClientNoMapEvent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client map event state after sally-out cleanup");
            // Last, the host must have no pending out-of-order battle messages left over from the
            // sally-out.
            QueueHostLocal("SiegeSallyOut_BattleLifecycle_NoPendingAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_out_of_order_pending",
                ExpectedInt = 0
            });
        }

        /// <summary>
        /// Soak test: once the client waits as a merged attacker, nothing is done for 20 seconds,
        /// and the merged state, wait menu, ghost visual siege, defenders and logs must all be
        /// unchanged afterwards.
        /// </summary>
        private void QueueHostCommandedMergedAttackerPassiveWaitSoak(string prefix)
        {
            QueueHostCommandedMergedAttackerPassiveWaitSetup(prefix);

            // Log markers are written on host (false) and client (true) before the merge request,
            // so the log checks that come later in the queue have a point to measure against.
            QueueMergedAttackerPassiveWaitMarker(prefix, false);
            QueueMergedAttackerPassiveWaitMarker(prefix, true);
            // The missing-fixture text is what the click step records if no siege target is
            // cached; "host-merge-request" labels the phase.
            QueueHostMergedAttackerGhostClickRequest(
                prefix,
                "no siege fixture from client join step",
                "host-merge-request");

            // Host and client must both reach Attacker mode within 20 seconds before any soak
            // check runs.
            QueueCachedSiegeHostObservation(
                prefix + "_HostMergedAttacker_Active",
                TestTargetKind.Campaign,
                "host_merged_siege_active_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                20f);
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientMergedAttacker_Waiting",
                TestTargetKind.Campaign,
                "merged_siege_waiting_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                20f,
                "watching client merged attacker wait");

            // The first bad-log checks, on host then client, run right after entering the wait,
            // separate from the post-soak checks at the end.
            QueueMergedAttackerPassiveWaitBadLogCheck(prefix, false, "NoBadLogMarkers_OnWaitEnter");
            QueueMergedAttackerPassiveWaitBadLogCheck(prefix, true, "NoBadLogMarkers_OnWaitEnter");
            // Placed after the entry checks and before the soak window, so the CleanupOnFailure
            // step runs at this point whatever the results above.
            QueueMergedAttackerPassiveWaitCleanupAndFinishOnFailure(prefix);
            // The defender baseline is captured before the soak so
            // QueueMergedAttackerPassiveWaitDefenderStability can compare against it afterwards.
            QueueMergedAttackerPassiveWaitDefenderBaseline(prefix);
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientWaitMenu_PreSoak",
                TestTargetKind.Campaign,
                "current_menu_id",
                "bt_merged_siege_attacker_wait",
                0,
                8f,
                "checking client attacker BT wait menu before passive soak");
            // Passing true with an empty literal marks the expected ghost siege settlement as the
            // cached settlement id rather than a fixed string.
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientGhostVisualSiege_PreSoak",
                TestTargetKind.GhostParty,
                "ghost_siege_settlement_id",
                "",
                0,
                8f,
                "checking client remote-host ghost visual siege before passive soak",
                true);
            // Expects no active siege assault before the soak; the same key is checked again after
            // it.
            QueueCachedSiegeHostObservation(
                prefix + "_HostPreAssault_NoActiveAssault_PreSoak",
                TestTargetKind.Settlement,
                "active_siege_assault",
                "",
                0,
                5f);
            // The 20 second passive window; every check queued after this line runs only once the
            // delay step has passed.
            QueueDelayPass(prefix + "_PassiveWaitWindow", 20f);
            // Post-soak checks repeat the pre-soak ones with shorter budgets (5 or 8 seconds),
            // since the state should already be settled.
            QueueCachedSiegeHostObservation(
                prefix + "_HostMergedAttacker_StillActive",
                TestTargetKind.Campaign,
                "host_merged_siege_active_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                5f);
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientMergedAttacker_StillWaiting",
                TestTargetKind.Campaign,
                "merged_siege_waiting_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                8f,
                "checking client still waits as merged attacker after passive soak");
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientWaitMenu_Stable",
                TestTargetKind.Campaign,
                "current_menu_id",
                "bt_merged_siege_attacker_wait",
                0,
                8f,
                "checking client attacker BT wait menu after passive soak");
            QueueCachedSiegeHostObservation(
                prefix + "_HostPreAssault_NoActiveAssault_AfterSoak",
                TestTargetKind.Settlement,
                "active_siege_assault",
                "",
                0,
                5f);
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientGhostVisualSiege_Stable",
                TestTargetKind.GhostParty,
                "ghost_siege_settlement_id",
                "",
                0,
                8f,
                "checking client remote-host ghost visual siege after passive soak",
                true);
            // Compares defenders with the baseline taken before the soak, then runs the final
            // bad-log checks and the normal cleanup.
            QueueMergedAttackerPassiveWaitDefenderStability(prefix);
            QueueMergedAttackerPassiveWaitBadLogCheck(prefix, false, "NoBadLogMarkers");
            QueueMergedAttackerPassiveWaitBadLogCheck(prefix, true, "NoBadLogMarkers");
            QueueMergedAttackerPassiveWaitCleanup(prefix);
        }

        /// <summary>
        /// Same setup as the soak test, but a one-shot participant drift is armed on the host
        /// before the merge request, and the logs must show the drift and its repair with no retry
        /// failure or cancel markers.
        /// </summary>
        private void QueueHostCommandedMergedAttackerParticipantRetry(string prefix)
        {
            QueueHostCommandedMergedAttackerPassiveWaitSetup(prefix);

            QueueMergedAttackerPassiveWaitMarker(prefix, false);
            QueueMergedAttackerPassiveWaitMarker(prefix, true);
            // Arming must come before the ghost click request so the drift affects the merge that
            // the request triggers.
            QueueArmHostMergedAttackerParticipantDrift(prefix);
            QueueHostMergedAttackerGhostClickRequest(
                prefix,
                "no siege fixture from client join step",
                "host-merge-request-with-forced-drift");

            QueueCachedSiegeHostObservation(
                prefix + "_HostMergedAttacker_Active",
                TestTargetKind.Campaign,
                "host_merged_siege_active_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                20f);
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientMergedAttacker_Waiting",
                TestTargetKind.Campaign,
                "merged_siege_waiting_mode",
                MergedSiegeMode.Attacker.ToString(),
                0,
                20f,
                "watching client merged attacker wait after forced participant drift");
            QueueCachedSiegeRemoteObservation(
                prefix + "_ClientWaitMenu",
                TestTargetKind.Campaign,
                "current_menu_id",
                "bt_merged_siege_attacker_wait",
                0,
                8f,
                "checking client attacker BT wait menu after forced participant drift");
            QueueCachedSiegeHostObservation(
                prefix + "_HostPreAssault_NoActiveAssault",
                TestTargetKind.Settlement,
                "active_siege_assault",
                "",
                0,
                5f);

            // Expects exactly one forced-drift line on the host; the pattern ends at "settlement="
            // so any settlement id matches.
            QueueMergedAttackerParticipantRetryLogCheck(
                prefix,
                "Host_ForcedDriftMarker",
                false,
                "[SIEGE E2E] ForcedHostParticipantDrift settlement=",
                1);
            // Exactly one repair-success line is expected, so the drift was repaired once and not
            // retried several times.
            QueueMergedAttackerParticipantRetryLogCheck(
                prefix,
                "Host_RepairSuccessMarker",
                false,
                "active-send-repair-success",
                1);
            // Count 0 means none of the bad patterns from
            // MergedAttackerParticipantRetryHostBadLogMarkers may appear in the host log.
            QueueMergedAttackerParticipantRetryLogCheck(
                prefix,
                "Host_NoRetryFailureOrCancelMarkers",
                false,
                MergedAttackerParticipantRetryHostBadLogMarkers,
                0);
            QueueMergedAttackerParticipantRetryLogCheck(
                prefix,
                "Client_NoCancelledStateMarkers",
                true,
                MergedAttackerParticipantRetryClientBadLogMarkers,
                0);
            // Both cleanup variants are queued: the failure-only cleanup step first, then the
            // normal cleanup and its checks.
            QueueMergedAttackerPassiveWaitCleanupAndFinishOnFailure(prefix);
            QueueMergedAttackerPassiveWaitCleanup(prefix);
        }

        /// <summary>
        /// Shared setup of the two merged-attacker tests: two CaravanStepState callbacks, mirror
        /// start and then the ghost join into the host camp, sharing one state object.
        /// </summary>
        private void QueueHostCommandedMergedAttackerPassiveWaitSetup(string prefix)
        {
            CaravanStepState state = new CaravanStepState();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.RunMirrorStart);
            _steps.Enqueue(state.JoinGhostToHostCamp);
        }

        /// <summary>
        /// Enqueues a single request step; missingFixtureReason goes into FailureMessage and phase
        /// into FailureLabel.
        /// </summary>
        private void QueueHostMergedAttackerGhostClickRequest(
            string prefix,
            string missingFixtureReason,
            string phase)
        {
            GhostClickRequestSteps state = new GhostClickRequestSteps();
            state.Prefix = prefix;
            state.Host = this;
            state.FailureMessage = missingFixtureReason;
            state.FailureLabel = phase;
            _steps.Enqueue(state.RequestMergedAttacker);
        }

        /// <summary>
        /// Enqueues one step that arms the participant drift for the prefix's test.
        /// </summary>
        private void QueueArmHostMergedAttackerParticipantDrift(string prefix)
        {
            ParticipantDriftArm state = new ParticipantDriftArm();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.ArmParticipantDrift);
        }

        /// <summary>
        /// Arms the drift hook on SiegeSyncBehavior through reflection, so this code builds whether
        /// or not that hook is present. Returns true when armed; observed is a short status and
        /// error is set on failure.
        /// </summary>
        private static bool TryArmHostMergedAttackerParticipantDriftOnce(string settlementId, out string observed, out string error)
        {
            observed = "";
            error = "";

            // Any exception, including Invoke errors and an ambiguous GetMethod match when several
            // overloads exist, ends in the catch with observed "exception".
            try
            {
                const string methodName = "ArmE2EHostMergedAttackerParticipantDriftOnce";
                // Looks the name up across public, non-public, static and instance members, so
                // visibility and staticness of the hook do not matter.
                MethodInfo method = typeof(SiegeSyncBehavior).GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                if (method == null)
                {
                    error = "SiegeSyncBehavior.ArmE2EHostMergedAttackerParticipantDriftOnce(string) not found";
                    observed = "missing-hook";
                    return false;
                }

                // Static hooks are invoked with a null target; instance hooks need the loaded
                // SiegeSyncBehavior.Instance, otherwise the result is "missing-instance".
                object instance = method.IsStatic ? null : SiegeSyncBehavior.Instance;
                if (!method.IsStatic && instance == null)
                {
                    error = "SiegeSyncBehavior.Instance not loaded";
                    observed = "missing-instance";
                    return false;
                }

                // The hook is called with the settlement id as its only argument.
                object raw = method.Invoke(instance, new object[] { settlementId });
                // A void hook cannot report anything, so returning normally counts as armed.
                if (method.ReturnType == typeof(void))
                {
                    observed = "armed";
                    return true;
                }

                // A bool result is taken at its value: true gives "armed", false gives "not-armed"
                // with an error.
                if (raw is bool)
                {
                    bool armed = (bool)raw;
                    observed = armed ? "armed" : "not-armed";
                    if (!armed)
                        error = "production hook returned false";
                    return armed;
                }

                // Any other result is read as text; a null or blank result counts as armed.
                string text = raw?.ToString() ?? "";
                observed = string.IsNullOrWhiteSpace(text)
                    ? "armed"
                    : text;

                // Text is accepted when it contains "armed", "ok" or "true" in any case. For
                // example "Armed for castle_a" succeeds with observed "Armed for castle_a", while
                // "Ready" fails with error "production hook returned 'Ready'".
                bool ok = string.IsNullOrWhiteSpace(text)
                    || text.IndexOf("armed", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("ok", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!ok)
                    error = "production hook returned '" + text + "'";
                return ok;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                observed = "exception";
                return false;
            }
        }

        /// <summary>
        /// Enqueues one log check: patterns and expectedCount describe the lines to find, and
        /// isClient chooses whether the client or the host log is read.
        /// </summary>
        private void QueueMergedAttackerParticipantRetryLogCheck(
            string prefix,
            string suffix,
            bool isClient,
            string patterns,
            int expectedCount)
        {
            ParticipantRetryLogCheck state = new ParticipantRetryLogCheck();
            state.Prefix = prefix;
            state.Suffix = suffix;
            state.Host = this;
            // The pattern text is carried in the state's TargetId field.
            state.TargetId = patterns;
            state.ExpectedCount = expectedCount;
            state.IsClient = isClient;
            _steps.Enqueue(state.CheckParticipantRetryMarker);
        }

        /// <summary>
        /// Normal cleanup for the merged-attacker tests: the PassiveWaitCleanup step, then checks
        /// that the client wait clears and that host and ghost hold no encounter or map event.
        /// </summary>
        private void QueueMergedAttackerPassiveWaitCleanup(string prefix)
        {
            PassiveWaitCleanup state = new PassiveWaitCleanup();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.Cleanup);

            // An empty ExpectedString means the client should report no merged wait mode; it gets
            // 15 seconds because the clear has to travel from the host.
            QueueRemoteObservation(
                prefix + "_Cleanup_ClientWaitClears",
                new TestCommandPacket
                {
                    TestId = prefix + "_Cleanup_ClientWaitClears",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 15f
                },
                "watching client merged attacker wait clear after passive wait cleanup");
            QueueHostLocal(prefix + "_Cleanup_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal(prefix + "_Cleanup_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostLocal(prefix + "_Cleanup_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
        }

        /// <summary>
        /// Enqueues a host check against the cached siege; expectedIsSettlementId is passed on as
        /// UseSettlementTarget and expectedString as FallbackExpected.
        /// </summary>
        private void QueueCachedSiegeHostObservation(
            string testId,
            TestTargetKind targetKind,
            string key,
            string expectedString,
            int expectedInt,
            float timeoutSeconds,
            bool expectedIsSettlementId = false)
        {
            CachedSiegeHostObservation state = new CachedSiegeHostObservation();
            state.Host = this;
            state.TestId = testId;
            state.TargetKind = targetKind;
            state.Key = key;
            state.UseSettlementTarget = expectedIsSettlementId;
            state.FallbackExpected = expectedString;
            state.ExpectedInt = expectedInt;
            state.TimeoutSeconds = timeoutSeconds;
            _steps.Enqueue(state.ObserveCachedSiege);
        }

        /// <summary>
        /// Client counterpart of the cached host observation, with context passed on as the
        /// description of the remote check.
        /// </summary>
        private void QueueCachedSiegeRemoteObservation(
            string testId,
            TestTargetKind targetKind,
            string key,
            string expectedString,
            int expectedInt,
            float timeoutSeconds,
            string context,
            bool expectedIsSettlementId = false)
        {
            CachedSiegeRemoteObservation state = new CachedSiegeRemoteObservation();
            state.Host = this;
            state.TestId = testId;
            state.TargetKind = targetKind;
            state.Key = key;
            state.UseSettlementTarget = expectedIsSettlementId;
            state.FallbackExpected = expectedString;
            state.ExpectedInt = expectedInt;
            state.TimeoutSeconds = timeoutSeconds;
            state.Description = context;
            _steps.Enqueue(state.ObserveCachedSiegeRemote);
        }

        /// <summary>
        /// Enqueues one log-marker write; isClient picks the client (true) or the host (false).
        /// </summary>
        private void QueueMergedAttackerPassiveWaitMarker(string prefix, bool isClient)
        {
            ClientLogMarker state = new ClientLogMarker();
            state.Prefix = prefix;
            state.IsClient = isClient;
            state.Host = this;
            _steps.Enqueue(state.MarkClientLog);
        }

        /// <summary>
        /// Enqueues a save-health marker write for the client when remote is true, otherwise for
        /// the host.
        /// </summary>
        private void QueueSaveHealthLogMarker(
            string prefix,
            bool remote)
        {
            SaveHealthLogMarker state = new SaveHealthLogMarker();
            state.Prefix = prefix;
            state.IsClient = remote;
            state.Host = this;
            _steps.Enqueue(state.MarkSaveHealthLog);
        }

        /// <summary>
        /// Enqueues a save-health log check; patterns and expectedCount travel in TargetId and
        /// ExpectedCount.
        /// </summary>
        private void QueueSaveHealthLogCheck(
            string prefix,
            string testSuffix,
            bool remote,
            string patterns,
            int expectedCount)
        {
            SaveHealthLogCheckSteps state = new SaveHealthLogCheckSteps();
            state.Prefix = prefix;
            state.Suffix = testSuffix;
            state.TargetId = patterns;
            state.ExpectedCount = expectedCount;
            state.IsClient = remote;
            state.Host = this;
            _steps.Enqueue(state.CheckSaveHealthMarker);
        }

        /// <summary>
        /// Enqueues a bad-log check for one side; the suffix separates checks such as the
        /// wait-entry and end-of-soak runs of the same test.
        /// </summary>
        private void QueueMergedAttackerPassiveWaitBadLogCheck(
            string prefix,
            bool isClient,
            string suffix = "NoBadLogMarkers")
        {
            BadLogMarkerCheck state = new BadLogMarkerCheck();
            state.Prefix = prefix;
            state.IsClient = isClient;
            state.Suffix = suffix;
            state.Host = this;
            _steps.Enqueue(state.CheckBadLogMarkers);
        }

        /// <summary>
        /// Enqueues the CleanupOnFailure step at the caller's current position in the queue.
        /// </summary>
        private void QueueMergedAttackerPassiveWaitCleanupAndFinishOnFailure(string prefix)
        {
            CleanupOnFailure state = new CleanupOnFailure();
            state.Host = this;
            state.Prefix = prefix;
            _steps.Enqueue(state.RunCleanupIfFailed);
        }

        /// <summary>
        /// Enqueues the step that captures defenders before the soak.
        /// </summary>
        private void QueueMergedAttackerPassiveWaitDefenderBaseline(string prefix)
        {
            DefenderBaseline state = new DefenderBaseline();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.CaptureDefenderBaseline);
        }

        /// <summary>
        /// Enqueues the step that compares defenders after the soak with the baseline.
        /// </summary>
        private void QueueMergedAttackerPassiveWaitDefenderStability(string prefix)
        {
            DefenderStability state = new DefenderStability();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.CheckDefendersStable);
        }

        /// <summary>
        /// Marker text built from prefix, side and settlement, e.g. "SiegeWait", true, "castle_a"
        /// gives "SiegeWait:client:castle_a:before-merge-active".
        /// </summary>
        private static string BuildMergedAttackerPassiveWaitMarker(
            string prefix,
            bool isClient,
            string settlementId)
        {
            return prefix + ":" + (isClient ? "client" : "host") + ":" + settlementId + ":before-merge-active";
        }

        /// <summary>
        /// Host-only variant, e.g. "SiegeWait", "castle_a" gives
        /// "SiegeWait:host:castle_a:before-ai-led-merge-active".
        /// </summary>
        private static string BuildHostAiLedMergedAttackerWaitMarker(
            string prefix,
            string settlementId)
        {
            return prefix + ":host:" + settlementId + ":before-ai-led-merge-active";
        }

        /// <summary>
        /// No settlement part, e.g. "Save", false gives "Save:host:before-save-resync".
        /// </summary>
        private static string BuildSaveHealthMarker(
            string prefix,
            bool isClient)
        {
            return prefix + ":" + (isClient ? "client" : "host") + ":before-save-resync";
        }

        /// <summary>
        /// Enqueues the host marker write for the AI-led merged attacker wait.
        /// </summary>
        private void QueueHostAiLedMergedAttackerWaitMarker(string prefix)
        {
            AiLedLogMarker state = new AiLedLogMarker();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.WriteAiLedLogMarker);
        }

        /// <summary>
        /// Enqueues the bad-marker check for the AI-led wait.
        /// </summary>
        private void QueueHostAiLedMergedAttackerWaitBadLogCheck(string prefix)
        {
            AiLedBadMarkerCheck state = new AiLedBadMarkerCheck();
            state.Prefix = prefix;
            state.Host = this;
            _steps.Enqueue(state.CheckAiLedBadMarkers);
        }

        /// <summary>
        /// Enqueues an AI-led log observation; the default budget is 8 seconds unless the caller
        /// passes another.
        /// </summary>
        private void QueueHostAiLedMergedAttackerWaitLogCheck(
            string prefix,
            string suffix,
            string patterns,
            int expectedCount,
            float timeoutSeconds = 8f)
        {
            AiLedMarkerObservation state = new AiLedMarkerObservation();
            state.Prefix = prefix;
            state.Suffix = suffix;
            state.Host = this;
            state.TargetId = patterns;
            state.ExpectedCount = expectedCount;
            state.TimeoutSeconds = timeoutSeconds;
            _steps.Enqueue(state.CheckAiLedMarkerObservation);
        }

        /// <summary>
        /// Live assault scenario: set up a host attacker siege, merge the client, start the
        /// assault, force it to finish for the given winner, check the owner, then clean up and
        /// check that no encounter or map event is left.
        /// </summary>
        private void QueueHostCommandedMergedLiveAssaultAttackerWin(
            string prefix = "SiegeLiveAssault",
            BattleSideEnum winner = BattleSideEnum.Attacker,
            bool expectOwnerChanged = true,
            string outcomeName = "AttackerWin")
        {
            HostAttackerSiegeScenario state = new HostAttackerSiegeScenario();
            state.Prefix = prefix;
            state.Behavior = this;
            state.PhaseName = outcomeName;
            state.BattleSide = winner;
            // expectOwnerChanged is stored as AttackerWins and checked by VerifySettlementOwner;
            // winner is passed on separately as BattleSide.
            state.AttackerWins = expectOwnerChanged;
            _steps.Enqueue(state.RunHostAttackerScenario);
            _steps.Enqueue(state.JoinClientToSiege);
            _steps.Enqueue(state.HandleMergedRequest);
            _steps.Enqueue(state.ObserveHostMergedActive);
            _steps.Enqueue(state.WatchClientMergedWait);
            _steps.Enqueue(state.VerifyLiveAssaultStarted);
            _steps.Enqueue(state.StartAssaultObservation);
            // The 2 second delay sits between starting the assault observation and forcing the
            // finish, leaving time for the battle-start bridge.
            QueueDelay(prefix + "_BattleStartBridge_Window", 2f);
            // All these callbacks share one HostAttackerSiegeScenario, so values found by earlier
            // steps are there for the later ones.
            _steps.Enqueue(state.ForceFinalizeAssault);
            _steps.Enqueue(state.VerifySettlementOwner);
            _steps.Enqueue(state.WatchClientAttackerWait);
            _steps.Enqueue(state.WatchHostMergedAttacker);
            _steps.Enqueue(state.CleanupSiegeFixture);
            // The final checks mirror those of the sally-out test: host and ghost first, then the
            // client, each expecting 0.
            QueueHostLocal(prefix + "_Cleanup_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal(prefix + "_Cleanup_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostLocal(prefix + "_Cleanup_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
            // Client checks use 8 second budgets and run after the host checks above.
            QueueRemoteObservation(
                prefix + "_Cleanup_ClientNoEncounter",
                new TestCommandPacket
                {
                    TestId = prefix + "_Cleanup_ClientNoEncounter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client encounter state after live assault cleanup");
            QueueRemoteObservation(
                prefix + "_Cleanup_ClientNoMapEvent",
                new TestCommandPacket
                {
                    TestId = prefix + "_Cleanup_ClientNoMapEvent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client map event state after live assault cleanup");
        }
    }
}
