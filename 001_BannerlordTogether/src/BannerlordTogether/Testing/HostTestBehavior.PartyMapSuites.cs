/*
 * Each method builds one test suite by calling queue helpers of this partial class in a fixed
 * order, so the order of calls in a method is the order its steps are handed over. The map suites
 * share one shape. They run bootstrap checks for both sides, a ghost-party check and start
 * assertions, then a 3-second warmup, target preparation and a short sync window. Samples are
 * taken around a live move or a settlement transition, and client checks expecting 0 come before
 * cleanup. The two soak suites size a delay-and-sample loop from float and bool settings read by
 * name. Three thin wrappers feed the shared battle-join core, while the full-gameplay, AI-army and
 * result suites spell out their own longer join sequences.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues setup, exactly one live move of the prepared target, then sampleCount
        /// delay-and-sample pairs, then the clear checks and cleanup. The move is queued once
        /// before the loop, so every loop sample observes that same move as time passes rather than
        /// a fresh one.
        /// </summary>
        private void BuildPartyMapConvergenceSoakSuite()
        {
            // Total soak length in seconds, read from the named variable through GetEnvFloat with
            // 300, 60 and 600 passed along; only its ratio to sampleSeconds is used below, never
            // the value on its own.
            var durationSeconds = GetEnvFloat(
                "BT_PARTY_MAP_CONVERGENCE_SOAK_SECONDS",
                300f,
                60f,
                600f);
            var sampleSeconds = GetEnvFloat(
                "BT_PARTY_MAP_CONVERGENCE_SOAK_SAMPLE_SECONDS",
                60f,
                30f,
                120f);
            // Math.Ceiling rounds a partial last window up and Math.Max keeps at least one sample:
            // 300 over 60 gives 5, 300 over 120 gives 3 (2.5 rounded up), and a duration of 0
            // still yields 1.
            var sampleCount = Math.Max(
                1,
                (int)Math.Ceiling(durationSeconds / sampleSeconds));
            // Each window waits the smaller of 15 and sampleSeconds, so with 300 and 60 the five
            // windows wait 15 seconds each, 75 seconds of queued delay in total rather than 300.
            var sampleWaitSeconds = Math.Min(15f, sampleSeconds);

            // The host and client bootstrap checks differ only in the flag, false on the _Host
            // step and true on the _Client step; every suite in this file opens with this same
            // pair.
            QueueHarmonyBootstrapHealth(
                "PartyMapConvergenceSoak_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapConvergenceSoak_Client",
                true);
            // Expects the ghost-party lookup to report 1; this packet sets only TargetKind, Key
            // and ExpectedInt, so TestId, Mode and TimeoutSeconds keep whatever TestCommandPacket
            // gives them by default.
            QueueHostLocal(
                "PartyMapConvergenceSoak_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            // Start assertions are queued before any fixture is prepared, and the same helper runs
            // again with a _Cleanup label near the end of the suite.
            QueueSharedClanNoEncounterAssertions(
                "PartyMapConvergenceSoak_Start");
            // A 3-second warmup precedes target preparation, and a 2-second window follows it, so
            // the host and client existence checks run only after both delays have been queued.
            QueueDelayPass(
                "PartyMapConvergenceSoak_RewriteCandidateWarmup",
                3f);
            QueuePartyMapConvergencePrepareRewriteTarget(
                "PartyMapConvergenceSoak_PrepareRewriteTarget");
            QueueDelayPass(
                "PartyMapConvergenceSoak_PreparedRewriteSyncWindow",
                2f);
            // The existence check is queued for the host (flag false) and then for the client
            // (flag true), mirroring the bootstrap pair above.
            QueuePartySyncDesyncTargetExists(
                "PartyMapConvergenceSoak_HostTargetExists",
                false);
            QueuePartySyncDesyncTargetExists(
                "PartyMapConvergenceSoak_ClientTargetExists",
                true);
            // The initial sample passes false as the first flag while every loop sample passes
            // true. This soak is the only suite here that passes false as the last flag of a
            // convergence sample.
            QueuePartyMapConvergenceSample(
                "PartyMapConvergenceSoak_InitialSample",
                false,
                true,
                "",
                false);
            // The single live move that all following samples in this suite observe.
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapConvergenceSoak_HostStartsLiveMove");

            // Each iteration queues one delay window followed by one sample, so sampleCount
            // windows and sampleCount samples alternate with no other step between them.
            for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                var ordinal = sampleIndex + 1;
                // "D3" with the invariant culture pads the ordinal to at least three digits:
                // ordinal 1 gives "_Sample_001" and 12 gives "_Sample_012". The window label on
                // the next step reuses the same padded number, so each window and its sample pair
                // up by suffix.
                var ordinalText = "_Sample_"
                    + ordinal.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
                QueueDelayPass(
                    "PartyMapConvergenceSoak_SampleWindow"
                        + "_" + ordinal.ToString("D3", System.Globalization.CultureInfo.InvariantCulture),
                    sampleWaitSeconds);
                QueuePartyMapConvergenceSample(
                    "PartyMapConvergenceSoak" + ordinalText,
                    true,
                    true,
                    "",
                    false);
            }

            // Four client checks follow, each expecting 0 on one key with 10 as the last argument;
            // the settlement, lord and army suites repeat this exact block of four.
            QueuePartySyncDesyncClientInt(
                "PartyMapConvergenceSoak_ClientTargetBattleTrackedClear",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapConvergenceSoak_ClientTargetFrozenClear",
                "ai_party_frozen",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapConvergenceSoak_ClientTargetMapEventClear",
                "ai_party_map_event_active",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapConvergenceSoak_ClientTargetMapEventSideClear",
                "ai_party_map_event_side_active",
                0,
                10f);
            // Cleanup queues the shared no-encounter assertions and then the battle-lifecycle
            // check, both under the same label string.
            QueueSharedClanNoEncounterAssertions(
                "PartyMapConvergenceSoak_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapConvergenceSoak_Cleanup");
        }

        /// <summary>
        /// The host leaves, approaches and enters a settlement, each step followed by a delay
        /// window and a sample tagged with a phase string. Every convergence sample in this suite
        /// passes true for both flags and true as the last flag.
        /// </summary>
        private void BuildPartyMapSettlementTransitionSmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyMapSettlementTransition_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapSettlementTransition_Client",
                true);
            QueueHostLocal(
                "PartyMapSettlementTransition_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyMapSettlementTransition_Start");
            QueueDelayPass(
                "PartyMapSettlementTransition_RewriteCandidateWarmup",
                3f);
            // Uses a settlement-specific prepare step where the convergence soak uses
            // QueuePartyMapConvergencePrepareRewriteTarget; the warmup and sync-window delays
            // around it are the same 3 and 2 seconds.
            QueuePartyMapSettlementTransitionPrepareTarget(
                "PartyMapSettlementTransition_PrepareSettlementTarget");
            QueueDelayPass(
                "PartyMapSettlementTransition_PreparedRewriteSyncWindow",
                2f);
            QueuePartySyncDesyncTargetExists(
                "PartyMapSettlementTransition_HostTargetExists",
                false);
            QueuePartySyncDesyncTargetExists(
                "PartyMapSettlementTransition_ClientTargetExists",
                true);
            // Unlike the initial samples of the soak, lord and army suites, this one passes true
            // as the first flag; its phase text "phase=in-settlement" is reused by the final
            // sample after entering.
            QueuePartyMapConvergenceSample(
                "PartyMapSettlementTransition_InitialInSettlement",
                true,
                true,
                "phase=in-settlement",
                true);
            // Leave and approach are each followed by a 3-second window before their sample.
            QueuePartyMapSettlementTransitionLeave(
                "PartyMapSettlementTransition_HostLeavesSettlement");
            QueueDelayPass(
                "PartyMapSettlementTransition_LeaveSyncWindow",
                3f);
            QueuePartyMapConvergenceSample(
                "PartyMapSettlementTransition_AfterLeaveSample",
                true,
                true,
                "phase=after-leave",
                true);
            QueuePartyMapSettlementTransitionApproach(
                "PartyMapSettlementTransition_HostTargetsSettlement");
            QueueDelayPass(
                "PartyMapSettlementTransition_ApproachSyncWindow",
                3f);
            QueuePartyMapConvergenceSample(
                "PartyMapSettlementTransition_ApproachSample",
                true,
                true,
                "phase=approach",
                true);
            QueuePartyMapSettlementTransitionEnter(
                "PartyMapSettlementTransition_HostEntersSettlement");
            // The enter window is 7 seconds, the longest delay in this suite, against 3 for the
            // leave and approach windows.
            QueueDelayPass(
                "PartyMapSettlementTransition_EnterSyncWindow",
                7f);
            QueuePartyMapConvergenceSample(
                "PartyMapSettlementTransition_FinalInSettlementSample",
                true,
                true,
                "phase=in-settlement",
                true);
            // The same four clear checks as the soak, queued after the final in-settlement sample.
            QueuePartySyncDesyncClientInt(
                "PartyMapSettlementTransition_ClientTargetBattleTrackedClear",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapSettlementTransition_ClientTargetFrozenClear",
                "ai_party_frozen",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapSettlementTransition_ClientTargetMapEventClear",
                "ai_party_map_event_active",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapSettlementTransition_ClientTargetMapEventSideClear",
                "ai_party_map_event_side_active",
                0,
                10f);
            QueueSharedClanNoEncounterAssertions(
                "PartyMapSettlementTransition_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapSettlementTransition_Cleanup");
        }

        /// <summary>
        /// Samples the prepared lord target twice without moving it, 3 seconds apart, then starts
        /// one live move and samples again after 6 seconds.
        /// </summary>
        private void BuildPartyMapLordConvergenceSmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyMapLordConvergence_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapLordConvergence_Client",
                true);
            QueueHostLocal(
                "PartyMapLordConvergence_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyMapLordConvergence_Start");
            QueueDelayPass(
                "PartyMapLordConvergence_RewriteCandidateWarmup",
                3f);
            // The lord-specific prepare step sits between the usual 3-second warmup and 2-second
            // sync window.
            QueuePartyMapLordPrepareRewriteTarget(
                "PartyMapLordConvergence_PrepareLordTarget");
            QueueDelayPass(
                "PartyMapLordConvergence_PreparedRewriteSyncWindow",
                2f);
            QueuePartySyncDesyncTargetExists(
                "PartyMapLordConvergence_HostTargetExists",
                false);
            QueuePartySyncDesyncTargetExists(
                "PartyMapLordConvergence_ClientTargetExists",
                true);
            // The initial sample passes false as the first flag; the passive and live-move samples
            // that follow pass true.
            QueuePartyMapConvergenceSample(
                "PartyMapLordConvergence_InitialSample",
                false,
                true,
                "",
                true);
            // No move is queued between the initial and passive samples, so this window separates
            // two observations of a target the suite has not yet moved.
            QueueDelayPass(
                "PartyMapLordConvergence_PassiveSyncWindow",
                3f);
            QueuePartyMapConvergenceSample(
                "PartyMapLordConvergence_PassiveSample",
                true,
                true,
                "",
                true);
            // Starts the live move only after the passive sample, and the 6-second window follows
            // before the last sample.
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapLordConvergence_HostStartsLiveMove");
            QueueDelayPass(
                "PartyMapLordConvergence_LiveMoveSyncWindow",
                6f);
            QueuePartyMapConvergenceSample(
                "PartyMapLordConvergence_LiveMoveSample",
                true,
                true,
                "",
                true);
            QueuePartySyncDesyncClientInt(
                "PartyMapLordConvergence_ClientTargetBattleTrackedClear",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapLordConvergence_ClientTargetFrozenClear",
                "ai_party_frozen",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapLordConvergence_ClientTargetMapEventClear",
                "ai_party_map_event_active",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapLordConvergence_ClientTargetMapEventSideClear",
                "ai_party_map_event_side_active",
                0,
                10f);
            QueueSharedClanNoEncounterAssertions(
                "PartyMapLordConvergence_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapLordConvergence_Cleanup");
        }

        /// <summary>
        /// Runs the same three steps twice, once after selecting a leader target and once after
        /// selecting a member target: an initial sample, a live move, and a sample after 6 seconds.
        /// The sample and move calls carry the same arguments in both halves, so only the selection
        /// step differs.
        /// </summary>
        private void BuildPartyMapArmyConvergenceSmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyMapArmyConvergence_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapArmyConvergence_Client",
                true);
            QueueHostLocal(
                "PartyMapArmyConvergence_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyMapArmyConvergence_Start");
            QueueDelayPass(
                "PartyMapArmyConvergence_RewriteCandidateWarmup",
                3f);
            QueuePartyMapArmyPrepareRewriteTarget(
                "PartyMapArmyConvergence_PrepareArmyTarget");
            // The army sync window is 4 seconds, against 2 in the other prepared-rewrite suites.
            QueueDelayPass(
                "PartyMapArmyConvergence_PreparedArmySyncWindow",
                4f);
            // No existence checks are queued here; the leader selection is followed directly by
            // the initial sample.
            QueuePartyMapArmySelectLeaderTarget(
                "PartyMapArmyConvergence_SelectLeaderTarget");
            QueuePartyMapConvergenceSample(
                "PartyMapArmyConvergence_LeaderInitialSample",
                false,
                true,
                "",
                true);
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapArmyConvergence_LeaderStartsLiveMove");
            QueueDelayPass(
                "PartyMapArmyConvergence_LeaderLiveMoveSyncWindow",
                6f);
            QueuePartyMapConvergenceSample(
                "PartyMapArmyConvergence_LeaderLiveMoveSample",
                true,
                true,
                "",
                true);
            // The member selection comes after the leader's live-move sample, so the member half
            // starts only once the leader half is fully queued.
            QueuePartyMapArmySelectMemberTarget(
                "PartyMapArmyConvergence_SelectMemberTarget");
            QueuePartyMapConvergenceSample(
                "PartyMapArmyConvergence_MemberInitialSample",
                false,
                true,
                "",
                true);
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapArmyConvergence_MemberStartsLiveMove");
            QueueDelayPass(
                "PartyMapArmyConvergence_MemberLiveMoveSyncWindow",
                6f);
            QueuePartyMapConvergenceSample(
                "PartyMapArmyConvergence_MemberLiveMoveSample",
                true,
                true,
                "",
                true);
            QueuePartySyncDesyncClientInt(
                "PartyMapArmyConvergence_ClientTargetBattleTrackedClear",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapArmyConvergence_ClientTargetFrozenClear",
                "ai_party_frozen",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapArmyConvergence_ClientTargetMapEventClear",
                "ai_party_map_event_active",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapArmyConvergence_ClientTargetMapEventSideClear",
                "ai_party_map_event_side_active",
                0,
                10f);
            QueueSharedClanNoEncounterAssertions(
                "PartyMapArmyConvergence_Cleanup");
            // The lifecycle check runs before the army fixture cleanup, which is the final step of
            // this suite.
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapArmyConvergence_Cleanup");
            QueuePartyMapArmyCleanupFixture(
                "PartyMapArmyConvergence_CleanupArmyFixture");
        }

        /// <summary>
        /// Takes a baseline health sample and seeds a bad state on the client. The host then starts
        /// an authoritative move, and after a 6-second window the suite samples health again and
        /// checks that the client's tracked and frozen flags are 0. Only two of the four clear
        /// checks used elsewhere are queued here.
        /// </summary>
        private void BuildPartyMapFrozenStateRecoverySmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyMapFrozenStateRecovery_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapFrozenStateRecovery_Client",
                true);
            QueueHostLocal(
                "PartyMapFrozenStateRecovery_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyMapFrozenStateRecovery_Start");
            QueueDelayPass(
                "PartyMapFrozenStateRecovery_RewriteCandidateWarmup",
                3f);
            QueuePartyMapConvergencePrepareRewriteTarget(
                "PartyMapFrozenStateRecovery_PrepareRewriteTarget");
            QueueDelayPass(
                "PartyMapFrozenStateRecovery_PreparedRewriteSyncWindow",
                2f);
            // The baseline passes false as the last flag, while the post-recovery sample passes
            // true; the baseline is the only health sample queued before the bad state is seeded.
            QueuePartyMapAllHealthSample(
                "PartyMapFrozenStateRecovery_BaselineHealth",
                "baseline",
                true,
                false);
            // Seeds the client fixture with flag true; the same helper is called again with false
            // under the "ClearFixtureIfNeeded" label after the recovery checks.
            QueuePartyMapBadStateClientFixture(
                "PartyMapFrozenStateRecovery_SeedClientBadState",
                true);
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapFrozenStateRecovery_HostStartsAuthoritativeMove");
            // The 6-second window is the only delay between the authoritative move and the
            // post-recovery sample.
            QueueDelayPass(
                "PartyMapFrozenStateRecovery_ProductionRecoveryWindow",
                6f);
            QueuePartyMapAllHealthSample(
                "PartyMapFrozenStateRecovery_PostRecoveryHealth",
                "post-recovery",
                true,
                true);
            // Only the tracked and frozen keys are checked here; the map-event keys checked by the
            // convergence suites are not queued in this suite.
            QueuePartySyncDesyncClientInt(
                "PartyMapFrozenStateRecovery_ClientTargetBattleTrackedRecovered",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapFrozenStateRecovery_ClientTargetFrozenRecovered",
                "ai_party_frozen",
                0,
                10f);
            // Called with false after the recovery checks, mirroring the seeding call that passed
            // true.
            QueuePartyMapBadStateClientFixture(
                "PartyMapFrozenStateRecovery_ClearFixtureIfNeeded",
                false);
            QueueSharedClanNoEncounterAssertions(
                "PartyMapFrozenStateRecovery_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapFrozenStateRecovery_Cleanup");
        }

        /// <summary>
        /// Extends the frozen-state recovery sequence with a guard probe and then a loop of health
        /// samples sized from settings. Fast-forward can optionally wrap the whole run, switched on
        /// near the start and back to play speed before cleanup.
        /// </summary>
        private void BuildPartyMapAllPartyHealthSoakSuite()
        {
            // Soak length read with 180, 60 and 1200 passed along; as in the convergence soak,
            // only its ratio to sampleSeconds matters.
            var durationSeconds = GetEnvFloat(
                "BT_PARTY_MAP_HEALTH_SOAK_SECONDS",
                180f,
                60f,
                1200f);
            // The inner read of BT_PARTY_MAP_HEALTH_SAMPLE_SECONDS runs first, and its result
            // becomes the second argument of the outer read, the slot where the other calls pass
            // 300, 60 or 180. Both reads pass 0.5 and 20 as their last two arguments.
            var sampleSeconds = GetEnvFloat(
                "BT_PARTY_MAP_HEALTH_SOAK_SAMPLE_SECONDS",
                GetEnvFloat(
                    "BT_PARTY_MAP_HEALTH_SAMPLE_SECONDS",
                    10f,
                    0.5f,
                    20f),
                0.5f,
                20f);
            // One flag governs both fast-forward steps: if it is set, the enable step is queued
            // before the warmup and the restore step before cleanup, so the two are always queued
            // as a pair.
            var fastForward = GetEnvBool(
                "BT_PARTY_MAP_HEALTH_SOAK_FAST_FORWARD",
                false);
            var realtimeSampling = GetEnvBool(
                "BT_PARTY_MAP_HEALTH_SOAK_REALTIME",
                false);
            // With 180 and 10 this gives 18 samples, and with 180 and 0.5 it gives 360. With 1200
            // and 0.5 it gives 2400, whose labels outgrow the three-digit padding
            // ("_HealthSample_2400").
            var sampleCount = Math.Max(
                1,
                (int)Math.Ceiling(durationSeconds / sampleSeconds));
            // Realtime sampling waits the full sampleSeconds, otherwise the wait is capped at 15.
            // With 20 the waits are 20 and 15 respectively; with 10 both paths wait 10, because
            // the cap only bites above 15.
            var sampleWaitSeconds = realtimeSampling
                ? sampleSeconds
                : Math.Min(15f, sampleSeconds);

            QueueHarmonyBootstrapHealth(
                "PartyMapAllPartyHealthSoak_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyMapAllPartyHealthSoak_Client",
                true);
            QueueHostLocal(
                "PartyMapAllPartyHealthSoak_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyMapAllPartyHealthSoak_Start");
            // Switches to UnstoppableFastForward before the 3-second warmup, so every later delay
            // window in this suite runs under that mode.
            if (fastForward)
            {
                QueueCampaignTimeControl(
                    "PartyMapAllPartyHealthSoak_EnableFastForward",
                    CampaignTimeControlMode.UnstoppableFastForward);
            }
            QueueDelayPass(
                "PartyMapAllPartyHealthSoak_RewriteCandidateWarmup",
                3f);
            QueuePartyMapConvergencePrepareRewriteTarget(
                "PartyMapAllPartyHealthSoak_PrepareRewriteTarget");
            QueueDelayPass(
                "PartyMapAllPartyHealthSoak_PreparedRewriteSyncWindow",
                2f);
            QueuePartyMapAllHealthSample(
                "PartyMapAllPartyHealthSoak_BaselineHealth",
                "baseline",
                true,
                false);
            QueuePartyMapBadStateClientFixture(
                "PartyMapAllPartyHealthSoak_SeedClientBadState",
                true);
            QueuePartyMapConvergenceMoveHostTargetLive(
                "PartyMapAllPartyHealthSoak_HostStartsAuthoritativeMove");
            QueueDelayPass(
                "PartyMapAllPartyHealthSoak_ProductionRecoveryWindow",
                6f);
            QueuePartyMapAllHealthSample(
                "PartyMapAllPartyHealthSoak_PostRecoveryHealth",
                "post-recovery",
                true,
                true);
            // The guard probe is queued once, after post-recovery health and before the loop, so
            // it is not repeated per sample.
            QueueClientNativeSettlementAuthorityGuardProbe(
                "PartyMapAllPartyHealthSoak_ClientNativeSettlementAuthorityGuardProbe");

            // Each iteration queues a delay window then a health sample, with both flags true like
            // the post-recovery sample.
            for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                var ordinal = sampleIndex + 1;
                var ordinalText = "_HealthSample_"
                    + ordinal.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
                QueueDelayPass(
                    "PartyMapAllPartyHealthSoak_HealthWindow"
                        + "_" + ordinal.ToString("D3", System.Globalization.CultureInfo.InvariantCulture),
                    sampleWaitSeconds);
                // The phase text is "soak-" plus the padded ordinal, e.g. "soak-003" for the third
                // sample, matching the step label's suffix.
                QueuePartyMapAllHealthSample(
                    "PartyMapAllPartyHealthSoak" + ordinalText,
                    "soak-" + ordinal.ToString("D3", System.Globalization.CultureInfo.InvariantCulture),
                    true,
                    true);
            }

            // The recovery checks are repeated after the loop, so they apply to the state left at
            // the end of the soak rather than right after recovery.
            QueuePartySyncDesyncClientInt(
                "PartyMapAllPartyHealthSoak_ClientTargetBattleTrackedRecovered",
                "ai_party_battle_tracked",
                0,
                10f);
            QueuePartySyncDesyncClientInt(
                "PartyMapAllPartyHealthSoak_ClientTargetFrozenRecovered",
                "ai_party_frozen",
                0,
                10f);
            QueuePartyMapBadStateClientFixture(
                "PartyMapAllPartyHealthSoak_ClearFixtureIfNeeded",
                false);
            if (fastForward)
            {
                // Restores UnstoppablePlay before the cleanup assertions; queued only when the
                // enable step was queued.
                QueueCampaignTimeControl(
                    "PartyMapAllPartyHealthSoak_RestorePlaySpeed",
                    CampaignTimeControlMode.UnstoppablePlay);
            }
            QueueSharedClanNoEncounterAssertions(
                "PartyMapAllPartyHealthSoak_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean(
                "PartyMapAllPartyHealthSoak_Cleanup");
        }

        /// <summary>
        /// Normal AI-vs-AI fixture with forward contact: reverseContact is false and lordFixture
        /// keeps its false default.
        /// </summary>
        private void BuildPartyBattleClientJoinStateSmokeSuite()
        {
            BuildPartyBattleClientJoinStateCore(
                "PartyBattleClientJoinState",
                false);
        }

        /// <summary>
        /// Same normal fixture as above, with only the contact direction flag flipped to true.
        /// </summary>
        private void BuildPartyBattleClientJoinReverseContactSmokeSuite()
        {
            BuildPartyBattleClientJoinStateCore(
                "PartyBattleClientJoinReverseContact",
                true);
        }

        /// <summary>
        /// Reverse contact plus the lord-vs-bandit fixture key and description.
        /// </summary>
        private void BuildPartyBattleClientJoinLordBanditReverseContactSmokeSuite()
        {
            BuildPartyBattleClientJoinStateCore(
                "PartyBattleClientJoinLordBanditReverseContact",
                true,
                true);
        }

        /// <summary>
        /// Stages one battle, then has the client join and leave three times: a first native
        /// contact, an immediate re-click, and a contact with the third join flag set. Each leave
        /// is followed by a host-release window and an after-leave sample.
        /// </summary>
        private void BuildPartyBattleClientJoinFullGameplaySmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinFullGameplay_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinFullGameplay_Client",
                true);
            QueueHostLocal(
                "PartyBattleClientJoinFullGameplay_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinFullGameplay_Start");
            // The TestId repeats the step label. This packet expects "staged" within 10 seconds,
            // where the core fixture expects "created".
            QueueHostMutation(
                "PartyBattleClientJoinFullGameplay_CreateHostAiBattleThroughCtrlAPath",
                new TestCommandPacket
                {
                    TestId = "PartyBattleClientJoinFullGameplay_CreateHostAiBattleThroughCtrlAPath",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_battle_join_state_ctrl_a_fixture",
                    ExpectedString = "staged",
                    TimeoutSeconds = 10f
                },
                "creating host lord-vs-bandit AI battle through the Ctrl+A native interaction path");
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_BattleStartSyncWindow",
                1f);
            // The before-contact sample passes true, false, true; all later samples in this suite
            // pass false as their first flag.
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_BeforeNativeContact",
                "before-native-contact",
                true,
                false,
                true);
            // A screenshot marker is followed by a 1-second window before the client joins; the
            // after-first-leave marker below gets no such window.
            QueueScreenshotMarker(
                "PartyBattleClientJoinFullGameplay_BattleIconScreenshotMarker",
                "party-battle-client-join-before-contact");
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_BattleIconScreenshotWindow",
                1f);
            // The join flags are false, true, false, true; the core passes reverseContact in the
            // first slot and false in the other three.
            QueueBattleJoinStateClientJoin(
                "PartyBattleClientJoinFullGameplay_ClientNativeContactJoin",
                false,
                true,
                false,
                true);
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_AdoptionPreBattleWindow",
                1f);
            // This first adoption sample passes false as its last flag, while the re-click and
            // enemy adoption samples pass true.
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_AdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                false);
            // Each leave gets a 1-second window before the after-leave sample, so the host side
            // has that long before it is sampled.
            QueueBattleJoinStateClientLeave(
                "PartyBattleClientJoinFullGameplay_ClientLeavesJoinSurface");
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_HostReleaseAfterFirstLeaveWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_AfterFirstLeave",
                "after-join-surface-leave",
                false,
                false,
                true);
            QueueScreenshotMarker(
                "PartyBattleClientJoinFullGameplay_AfterFirstLeaveScreenshotMarker",
                "party-battle-client-join-after-first-leave");
            // The re-click join follows the screenshot marker with no delay pass in between,
            // unlike the first join.
            QueueBattleJoinStateClientJoin(
                "PartyBattleClientJoinFullGameplay_ClientImmediateReClickLord",
                false,
                true,
                false,
                true);
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_ReClickAdoptionPreBattleWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_ReClickAdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                true);
            QueueBattleJoinStateClientLeave(
                "PartyBattleClientJoinFullGameplay_ClientLeavesReClickSurface");
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_HostReleaseAfterReClickLeaveWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_AfterReClickLeave",
                "after-join-surface-leave",
                false,
                false,
                true);
            // The only join in this file with the third flag set to true.
            QueueBattleJoinStateClientJoin(
                "PartyBattleClientJoinFullGameplay_ClientEnemyNativeContactJoin",
                false,
                true,
                true,
                true);
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_EnemyAdoptionPreBattleWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_EnemyAdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                true);
            QueueBattleJoinStateClientLeave(
                "PartyBattleClientJoinFullGameplay_ClientLeavesEnemySurface");
            QueueDelayPass(
                "PartyBattleClientJoinFullGameplay_HostReleaseAfterEnemyLeaveWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinFullGameplay_AfterEnemyLeave",
                "after-join-surface-leave",
                false,
                false,
                true);
            // Ends with battle cleanup and then the shared assertions; this suite queues no
            // battle-lifecycle check, unlike the map suites.
            QueueBattleJoinStateCleanup(
                "PartyBattleClientJoinFullGameplay_Cleanup");
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinFullGameplay_Cleanup");
        }

        /// <summary>
        /// A single join-and-leave cycle against an AI-army battle. Before the client touches it,
        /// an Observe step checks that the army member is part of the battle.
        /// </summary>
        private void BuildPartyBattleClientJoinAiArmyFullGameplaySmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinAiArmyFullGameplay_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinAiArmyFullGameplay_Client",
                true);
            QueueHostLocal(
                "PartyBattleClientJoinAiArmyFullGameplay_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinAiArmyFullGameplay_Start");
            // Uses a separate fixture key for the army battle but the same "staged" expectation
            // and 10-second timeout.
            QueueHostMutation(
                "PartyBattleClientJoinAiArmyFullGameplay_CreateHostAiArmyBattleThroughCtrlAPath",
                new TestCommandPacket
                {
                    TestId = "PartyBattleClientJoinAiArmyFullGameplay_CreateHostAiArmyBattleThroughCtrlAPath",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_battle_join_state_ctrl_a_ai_army_fixture",
                    ExpectedString = "staged",
                    TimeoutSeconds = 10f
                },
                "creating host AI-army lord-vs-bandit battle through the Ctrl+A-style native interaction path");
            // The start window is 2 seconds here, against 1 in the other join suites, and precedes
            // the membership observation.
            QueueDelayPass(
                "PartyBattleClientJoinAiArmyFullGameplay_BattleStartSyncWindow",
                2f);
            // Observe mode with a 5-second timeout expects the fixture status "included"; it is
            // the only non-mutating packet in the join suites.
            QueueHostLocal(
                "PartyBattleClientJoinAiArmyFullGameplay_HostAiArmyMemberInBattle",
                new TestCommandPacket
                {
                    TestId = "PartyBattleClientJoinAiArmyFullGameplay_HostAiArmyMemberInBattle",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "battle_join_state_ai_army_fixture_status",
                    ExpectedString = "included",
                    TimeoutSeconds = 5f
                });
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinAiArmyFullGameplay_BeforeNativeContact",
                "before-native-contact",
                true,
                false,
                true);
            QueueScreenshotMarker(
                "PartyBattleClientJoinAiArmyFullGameplay_BattleIconScreenshotMarker",
                "party-battle-client-join-ai-army-before-contact");
            QueueDelayPass(
                "PartyBattleClientJoinAiArmyFullGameplay_BattleIconScreenshotWindow",
                1f);
            QueueBattleJoinStateClientJoin(
                "PartyBattleClientJoinAiArmyFullGameplay_ClientNativeContactJoin",
                false,
                true,
                false,
                true);
            QueueDelayPass(
                "PartyBattleClientJoinAiArmyFullGameplay_AdoptionPreBattleWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinAiArmyFullGameplay_AdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                true);
            QueueBattleJoinStateClientLeave(
                "PartyBattleClientJoinAiArmyFullGameplay_ClientLeavesJoinSurface");
            QueueDelayPass(
                "PartyBattleClientJoinAiArmyFullGameplay_HostReleaseAfterLeaveWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinAiArmyFullGameplay_AfterLeave",
                "after-join-surface-leave",
                false,
                false,
                true);
            QueueBattleJoinStateCleanup(
                "PartyBattleClientJoinAiArmyFullGameplay_Cleanup");
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinAiArmyFullGameplay_Cleanup");
        }

        /// <summary>
        /// The client joins, helps the defenders, biases the battle, sends troops and continues the
        /// result menu. The host is then checked for the applied takeover result before cleanup.
        /// </summary>
        private void BuildPartyBattleClientJoinResultSmokeSuite()
        {
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinResult_Host",
                false);
            QueueHarmonyBootstrapHealth(
                "PartyBattleClientJoinResult_Client",
                true);
            QueueHostLocal(
                "PartyBattleClientJoinResult_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinResult_Start");
            QueueHostMutation(
                "PartyBattleClientJoinResult_CreateHostAiBattleThroughCtrlAPath",
                new TestCommandPacket
                {
                    TestId = "PartyBattleClientJoinResult_CreateHostAiBattleThroughCtrlAPath",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_battle_join_state_ctrl_a_fixture",
                    ExpectedString = "staged",
                    TimeoutSeconds = 10f
                },
                "creating host lord-vs-bandit AI battle through the Ctrl+A native interaction path");
            QueueDelayPass(
                "PartyBattleClientJoinResult_BattleStartSyncWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinResult_BeforeNativeContact",
                "before-native-contact",
                true,
                false,
                true);
            QueueBattleJoinStateClientJoin(
                "PartyBattleClientJoinResult_ClientNativeContactJoin",
                false,
                true,
                false,
                true);
            QueueDelayPass(
                "PartyBattleClientJoinResult_AdoptionPreBattleWindow",
                1f);
            QueueBattleJoinStateSample(
                "PartyBattleClientJoinResult_AdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                true);
            // Help is queued with true; a 0.5-second window, the shortest delay in this file,
            // follows before the result steps.
            QueueBattleJoinStateClientHelp(
                "PartyBattleClientJoinResult_ClientHelpsDefenders",
                true);
            QueueDelayPass(
                "PartyBattleClientJoinResult_EncounterMenuWindow",
                0.5f);
            // The bias, send, continue and takeover-status steps are queued back to back with no
            // delay passes between them.
            QueueBattleJoinStateClientResultBias(
                "PartyBattleClientJoinResult_ClientBiasesJoinedBattleForFastOutcome");
            QueueBattleJoinStateClientSendTroops(
                "PartyBattleClientJoinResult_ClientSendTroops");
            QueueBattleJoinStateClientContinueResultMenu(
                "PartyBattleClientJoinResult_ClientContinuesPostBattleResult");
            QueueBattleJoinStateTakeoverResultStatus(
                "PartyBattleClientJoinResult_HostAppliedTakeoverResult");
            QueueBattleJoinStateCleanup(
                "PartyBattleClientJoinResult_Cleanup");
            QueueSharedClanNoEncounterAssertions(
                "PartyBattleClientJoinResult_Cleanup");
        }

        /// <summary>
        /// Shared body of the three wrappers above. Every label is prefix plus a suffix, so each
        /// wrapper's steps stay distinct: "PartyBattleClientJoinReverseContact" yields
        /// "PartyBattleClientJoinReverseContact_CreateHostAiBattle". The host battle is mutated
        /// twice between the first sample and the join.
        /// </summary>
        private void BuildPartyBattleClientJoinStateCore(
            string prefix,
            bool reverseContact,
            bool lordFixture = false)
        {
            QueueHarmonyBootstrapHealth(
                prefix + "_Host",
                false);
            QueueHarmonyBootstrapHealth(
                prefix + "_Client",
                true);
            QueueHostLocal(
                prefix + "_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });
            QueueSharedClanNoEncounterAssertions(
                prefix + "_Start");
            // One string serves as both the step label and the packet TestId, so the two can't
            // drift apart.
            var createFixtureId = prefix + "_CreateHostAiBattle";
            // lordFixture picks the fixture key here and the description below. Both variants
            // expect "created" within 10 seconds.
            var createFixture = new TestCommandPacket
            {
                TestId = createFixtureId,
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = lordFixture
                    ? "request_battle_join_state_lord_fixture"
                    : "request_battle_join_state_fixture",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            };
            QueueHostMutation(
                createFixtureId,
                createFixture,
                lordFixture
                    ? "creating host lord-vs-bandit AI battle fixture"
                    : "creating normal host AI-vs-AI battle fixture");
            QueueDelayPass(
                prefix + "_BattleStartSyncWindow",
                1f);
            // The before-join and stale-before-join samples both pass true, true, false; the
            // adoption sample after joining passes false for all three.
            QueueBattleJoinStateSample(
                prefix + "_BeforeJoin",
                "before-join",
                true,
                true,
                false);
            // Attrition and expansion are queued back to back, after the first sample and with no
            // delay pass, so the stale sample that follows is taken after both mutations.
            QueueHostMutation(
                prefix + "_HostBattleAttrition",
                new TestCommandPacket
                {
                    TestId = prefix + "_HostBattleAttrition",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_battle_join_state_host_attrition",
                    ExpectedString = "mutated",
                    TimeoutSeconds = 5f
                },
                "mutating the host battle roster after the initial client snapshot");
            QueueHostMutation(
                prefix + "_HostBattleExpansion",
                new TestCommandPacket
                {
                    TestId = prefix + "_HostBattleExpansion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_battle_join_state_host_expansion",
                    ExpectedString = "expanded",
                    TimeoutSeconds = 5f
                },
                "adding a host-authoritative side participant after the initial client snapshot");
            QueueBattleJoinStateSample(
                prefix + "_StaleBeforeJoin",
                "stale-before-join",
                true,
                true,
                false);
            // reverseContact fills the first join flag; the remaining three are false for every
            // wrapper.
            QueueBattleJoinStateClientJoin(
                prefix + "_ClientJoinPreBattle",
                reverseContact,
                false,
                false,
                false);
            QueueDelayPass(
                prefix + "_AdoptionPreBattleWindow",
                1f);
            QueueBattleJoinStateSample(
                prefix + "_AdoptionPreBattle",
                "adoption-pre-battle",
                false,
                false,
                false);
            // Battle cleanup comes before the shared no-encounter assertions, the same closing
            // order as the other join suites.
            QueueBattleJoinStateCleanup(
                prefix + "_Cleanup");
            QueueSharedClanNoEncounterAssertions(
                prefix + "_Cleanup");
        }
    }
}
