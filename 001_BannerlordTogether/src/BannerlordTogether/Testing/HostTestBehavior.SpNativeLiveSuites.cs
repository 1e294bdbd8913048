/*
 * Builds the SP-native live battle and siege regression suites by appending named steps, in a
 * fixed order, through the class's Queue* helpers. Host-side steps pass a TestCommandPacket
 * holding only a target kind, key, expectation and timeout. Steps aimed at the remote client also
 * copy the step name into TestId and set Mode to MutateAndPush for changes or Observe for checks.
 * Several suites share one shape: confirm the ghost party, clear the host encounter and then the
 * client's, build fixtures, start the battle or siege, assert, and clean up. Every step name in a
 * suite starts with that suite's prefix.
 */
using System;
using System.Globalization;
using BannerlordTogether.Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// Campaign behavior responsible for orchestrating Together's in-game regression suites.
    /// </summary>
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues an AI-army field battle that merges host, client and neutral AI parties on the
        /// player side. It checks the spawn composition on the host while the scene is live, then
        /// checks it again on the client after the battle is aborted and cleaned up.
        /// </summary>
        private void BuildSpNativeLiveMergedBattleCompositionAiArmySmokeSuite()
        {
            // Host spawn count. Together with expectedAiPartyCount it forms the host composition
            // string checked below.
            const int expectedHostSpawnCount = 6;
            // Client spawn count, paired with expectedGhostNeutralAiPartyCount to form the client
            // composition string.
            const int expectedClientSpawnCount = 6;
            // AI party count for the host composition string. The attach step below passes the
            // same value as its own literal 3, so it is not read from this constant.
            const int expectedAiPartyCount = 3;
            // AI party count on the client side, used only in the client composition string.
            const int expectedGhostNeutralAiPartyCount = 3;
            // Invariant culture keeps the composition strings independent of the machine's culture
            // settings, so they compare the same on host and client.
            var invariantCulture = CultureInfo.InvariantCulture;
            // Joins the host counts as "spawns|parties". With 6 and 3 this gives "6|3".
            var expectedSpawnComposition = string.Concat(
                expectedHostSpawnCount.ToString(invariantCulture),
                "|",
                expectedAiPartyCount.ToString(invariantCulture));
            // Client pair in the same format: 6 and 3 give "6|3". The two strings are equal only
            // because the constants happen to match, and each can change on its own.
            var expectedClientSpawnComposition = string.Concat(
                expectedClientSpawnCount.ToString(invariantCulture),
                "|",
                expectedGhostNeutralAiPartyCount.ToString(invariantCulture));

            // Precondition: the host must see the ghost party (ExpectedInt 1) within 10 seconds
            // before any encounter state is touched.
            QueueHostLocal("SpNativeLiveComposition_AiArmy_H2C2T3_3_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            // The host encounter is cleared before the client's, so neither side starts the
            // fixture inside a leftover map event. An empty ExpectedString is what this key is
            // checked against.
            QueueHostMutation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostCleanupStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter before AI-army live battle fixture");
            // Client cleanup goes out as a remote MutateAndPush packet. TestId repeats the step
            // name so the result can be matched back to this step.
            QueueRemoteObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientCleanupStart", new TestCommandPacket
            {
                TestId = "SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter before AI-army live battle fixture");
            // Companion and regular-troop fixtures take literal counts (2/2, then 3/3). These
            // counts are not tied to the spawn constants above, so changing them may also require
            // updating expectedHostSpawnCount and expectedClientSpawnCount.
            QueueSpNativeLiveCompanionFixture("SpNativeLiveComposition_AiArmy_H2C2T3_3", 2, 2);
            QueueSpNativeLiveRegularTroopFixture("SpNativeLiveComposition_AiArmy_H2C2T3_3", 3, 3);
            // A fixed 3-second pass between building the rosters and setting up the encounter.
            QueueDelayPass("SpNativeLiveComposition_AiArmy_H2C2T3_3_RosterSyncWait", 3f);
            // The encounter is set up first, and only then is the AI army attached to the player
            // side and the client merged. This order places the AI parties before the merge step
            // runs.
            QueueSpNativeLiveEncounterSetup("SpNativeLiveComposition_AiArmy_H2C2T3_3", false);
            QueueSpNativeLiveAttachAiArmyToPlayerSide("SpNativeLiveComposition_AiArmy_H2C2T3_3", 3);
            QueueSpNativeLiveClientPreEncounterMerge("SpNativeLiveComposition_AiArmy_H2C2T3_3");
            // Waits up to 15 seconds for the host to report the client as pending or merged (1)
            // before the attack is invoked.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostPendingOrMergedGhost", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_pending_or_merged_client",
                ExpectedInt = 1,
                TimeoutSeconds = 15f
            });
            // A 6-second window before the attack, between the merge check and the battle start.
            QueueDelayPass("SpNativeLiveComposition_AiArmy_H2C2T3_3_PreAttackCompositionTimingWindow", 6f);
            QueueSpNativeLiveInvokeAttack("SpNativeLiveComposition_AiArmy_H2C2T3_3");
            // Scene entry gets the longest pre-spawn timeout, 45 seconds, because the attack has
            // to finish loading a mission before it passes.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostSceneActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });
            // Deployment ready clicks are queued after the scene is confirmed active. The false
            // flag is passed as-is to the helper.
            QueueSpNativeLiveDeploymentReadyClicks("SpNativeLiveComposition_AiArmy_H2C2T3_3", false);
            // The scene-entered screenshot marker is followed by a 4-second pass that leaves time
            // for the capture.
            QueueScreenshotMarker(
                "SpNativeLiveComposition_AiArmy_H2C2T3_3_SceneEnteredScreenshotMarker",
                "spnative-live-ai-army-composition-scene-entered");
            QueueDelayPass("SpNativeLiveComposition_AiArmy_H2C2T3_3_SceneEnteredScreenshotWindow", 4f);
            // The preflight composition check (1) is queued before the spawn check, so a preflight
            // failure is reported before any spawn assertion.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostPreflightComposition", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_preflight_composition",
                ExpectedInt = 1,
                TimeoutSeconds = 15f
            });
            // The spawn composition check carries both strings. ExpectedString holds the host pair
            // ("6|3") and AuxValue the client pair ("6|3"). Its 60-second timeout is the longest
            // in this suite.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostSpawnComposition", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_spawn_composition",
                ExpectedInt = 1,
                ExpectedString = expectedSpawnComposition,
                AuxValue = expectedClientSpawnComposition,
                TimeoutSeconds = 60f
            });
            // Requires at least 2 neutral agents on the host. The 2 is a literal threshold, not
            // derived from the party constants.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostNeutralAiAgentsPresent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_neutral_agent_count_at_least",
                ExpectedInt = 2,
                TimeoutSeconds = 15f
            });
            // Both short checks (5 seconds) run while the battle is still live: no early result
            // (1), and a zero value (0) for the invalid host spawn count key.
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_NoEarlyResult", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_no_early_result",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_InvalidHostSpawnCountZero", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_invalid_host_spawn_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // The ready screenshot is taken after all live assertions pass, then an 8-second pass
            // holds the scene before the abort.
            QueueScreenshotMarker(
                "SpNativeLiveComposition_AiArmy_H2C2T3_3_ScreenshotMarker",
                "spnative-live-ai-army-composition-ready");
            QueueDelayPass("SpNativeLiveComposition_AiArmy_H2C2T3_3_ScreenshotWindow", 8f);
            // The abort request comes before the encounter cleanup, so the map event is torn down
            // only after the live mission has ended.
            QueueHostMutation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostAbortLiveBattle", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_abort",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "aborting SP-native live battle after AI-army composition proof");
            // End cleanup mirrors the start: the host first, then the client through a
            // MutateAndPush packet.
            QueueHostMutation("SpNativeLiveComposition_AiArmy_H2C2T3_3_HostCleanupEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter after AI-army live battle fixture");
            QueueRemoteObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientCleanupEnd", new TestCommandPacket
            {
                TestId = "SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientCleanupEnd",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter after AI-army live battle fixture");
            // This Observe check runs only after cleanup. It sends the same "6|3" pair in the same
            // fields as the host check, reading the client's retained diagnostics with a 20-second
            // timeout.
            QueueRemoteObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientSpawnCompositionAfterCleanup", new TestCommandPacket
            {
                TestId = "SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientSpawnCompositionAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_spawn_composition",
                ExpectedInt = 1,
                ExpectedString = expectedSpawnComposition,
                AuxValue = expectedClientSpawnComposition,
                TimeoutSeconds = 20f
            }, "checking client retained host/client/AI spawn composition diagnostics after cleanup");
            // The client neutral agent check uses the same at-least-2 threshold as the host check,
            // also read after cleanup.
            QueueRemoteObservation("SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientNeutralAiAgentsPresentAfterCleanup", new TestCommandPacket
            {
                TestId = "SpNativeLiveComposition_AiArmy_H2C2T3_3_ClientNeutralAiAgentsPresentAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_neutral_agent_count_at_least",
                ExpectedInt = 2,
                TimeoutSeconds = 20f
            }, "checking client retained neutral AI army agent diagnostics after cleanup");
            // AI-army cleanup is the final step, after every client observation has been queued.
            QueueSpNativeLiveAiArmyCleanup("SpNativeLiveComposition_AiArmy_H2C2T3_3");
        }

        /// <summary>
        /// Queues a field battle that ends in a forced player-side defeat. It records the client
        /// roster and the host's ghost roster before the capture result, right after it, and again
        /// after a later window.
        /// </summary>
        private void BuildSpNativeLiveCapturedClientRosterObservationSmokeSuite()
        {
            // Same precondition and start cleanup as the AI-army suite, with this suite's
            // step-name prefix.
            QueueHostLocal("SpNativeCapturedClientRosterObservation_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostMutation("SpNativeCapturedClientRosterObservation_HostCleanupStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter before captured-client observation fixture");
            QueueRemoteObservation("SpNativeCapturedClientRosterObservation_ClientCleanupStart", new TestCommandPacket
            {
                TestId = "SpNativeCapturedClientRosterObservation_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter before captured-client observation fixture");
            // No companions (0, 0) and regular troops 3 and 6. Unlike the AI-army suite, no AI
            // army is attached later.
            QueueSpNativeLiveCompanionFixture("SpNativeCapturedClientRosterObservation", 0, 0);
            QueueSpNativeLiveRegularTroopFixture("SpNativeCapturedClientRosterObservation", 3, 6);
            QueueDelayPass("SpNativeCapturedClientRosterObservation_RosterSyncWait", 3f);
            // Baseline roster observation before capture. AuxValue names the troop id and
            // ExpectedString is "observed". The same three values are used in the later
            // observations, so their results can be compared.
            QueueRemoteObservation("SpNativeCapturedClientRosterObservation_ClientRosterBeforeCaptureObservation", new TestCommandPacket
            {
                TestId = "SpNativeCapturedClientRosterObservation_ClientRosterBeforeCaptureObservation",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_roster_observation",
                AuxValue = "imperial_recruit",
                ExpectedString = "observed",
                TimeoutSeconds = 10f
            }, "recording client roster before forced captured-client result");
            // The encounter setup, client merge and pending-or-merged check follow the same order
            // as in the AI-army suite, without the attach step.
            QueueSpNativeLiveEncounterSetup("SpNativeCapturedClientRosterObservation", false);
            QueueSpNativeLiveClientPreEncounterMerge("SpNativeCapturedClientRosterObservation");
            QueueHostObservation("SpNativeCapturedClientRosterObservation_HostPendingOrMergedGhost", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_pending_or_merged_client",
                ExpectedInt = 1,
                TimeoutSeconds = 15f
            });
            // The attack is invoked right after the merge check, with no pre-attack delay window.
            QueueSpNativeLiveInvokeAttack("SpNativeCapturedClientRosterObservation");
            QueueHostObservation("SpNativeCapturedClientRosterObservation_HostSceneActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });
            // A 6-second settle pass between scene entry and the forced defeat.
            QueueDelayPass("SpNativeCapturedClientRosterObservation_SceneSettleWindow", 6f);
            // The mission-level defeat is requested first. The campaign-level finalize below waits
            // for the scene to report inactive.
            QueueHostMutation("SpNativeCapturedClientRosterObservation_ForceHostSideDefeat", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_field_player_defeat",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "forcing SP-native field battle player-side defeat through native MissionResult path");
            // The same scene key now expects 0. Up to 60 seconds are allowed for the mission to
            // close after the defeat.
            QueueHostObservation("SpNativeCapturedClientRosterObservation_HostSceneInactiveAfterDefeat", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 60f
            });
            // The campaign map event is finalized as a defeat only after the scene is gone.
            // Reversing these two steps would finalize while the mission is still open.
            QueueHostMutation("SpNativeCapturedClientRosterObservation_FinalizeCampaignDefeatOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_field_player_defeat_campaign_finalize",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "finalizing the host campaign map event as player-side defeat through native PlayerEncounter.Update");
            // A 12-second pass before the first post-result roster reads.
            QueueDelayPass("SpNativeCapturedClientRosterObservation_PostResultObservationWindow", 12f);
            // The post-capture client read is paired with the host's ghost-party read below, which
            // uses TargetKind GhostParty instead of Campaign.
            QueueRemoteObservation("SpNativeCapturedClientRosterObservation_ClientRosterAfterCaptureObservation", new TestCommandPacket
            {
                TestId = "SpNativeCapturedClientRosterObservation_ClientRosterAfterCaptureObservation",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_roster_observation",
                AuxValue = "imperial_recruit",
                ExpectedString = "observed",
                TimeoutSeconds = 15f
            }, "recording client roster and captivity state after forced captured-client result");
            QueueHostObservation("SpNativeCapturedClientRosterObservation_HostGhostRosterAfterCaptureObservation", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_roster_observation",
                AuxValue = "imperial_recruit",
                ExpectedString = "observed",
                TimeoutSeconds = 15f
            });
            // A further 10-second pass before the late reads, which repeat the same client and
            // ghost-party observations.
            QueueDelayPass("SpNativeCapturedClientRosterObservation_LateCompositionWindow", 10f);
            QueueRemoteObservation("SpNativeCapturedClientRosterObservation_ClientRosterLateObservation", new TestCommandPacket
            {
                TestId = "SpNativeCapturedClientRosterObservation_ClientRosterLateObservation",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_roster_observation",
                AuxValue = "imperial_recruit",
                ExpectedString = "observed",
                TimeoutSeconds = 15f
            }, "recording late client roster state after capture/despawn window");
            QueueHostObservation("SpNativeCapturedClientRosterObservation_HostGhostRosterLateObservation", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_roster_observation",
                AuxValue = "imperial_recruit",
                ExpectedString = "observed",
                TimeoutSeconds = 15f
            });
            // The final screenshot marker gets a 4-second pass. No cleanup step is queued in this
            // suite.
            QueueScreenshotMarker(
                "SpNativeCapturedClientRosterObservation_ScreenshotMarker",
                "spnative-captured-client-roster-observation");
            QueueDelayPass("SpNativeCapturedClientRosterObservation_ScreenshotWindow", 4f);
        }

        /// <summary>
        /// Queues a castle siege with the host as attacker and runs the deployment assertions with
        /// the flag true. The siege starts from the merged attacker wait fixture.
        /// </summary>
        private void BuildSpNativeLiveSiegeAttackerDeploymentRedSmokeSuite()
        {
            QueueHostLocal("SpNativeLiveSiegeAttackerDeploymentRed_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostMutation("SpNativeLiveSiegeAttackerDeploymentRed_HostCleanupStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter before live siege fixture");
            QueueRemoteObservation("SpNativeLiveSiegeAttackerDeploymentRed_ClientCleanupStart", new TestCommandPacket
            {
                TestId = "SpNativeLiveSiegeAttackerDeploymentRed_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter before live siege fixture");
            // AttackerRole.Castle with an empty string as the third argument. The same pair is
            // passed in the other castle siege suites.
            QueueMergedSiegeAttackerWaitFixture("SpNativeLiveSiegeAttackerDeploymentRed", AttackerRole.Castle, "");
            // Invokes the siege attack on the attacker side with no client packet (null) and an
            // empty description.
            QueueSpNativeLiveSiegeInvokeAttack(
                "SpNativeLiveSiegeAttackerDeploymentRed",
                BattleSideEnum.Attacker,
                null,
                "");
            // The deployment assertions come before siege cleanup, so the checks read the live
            // deployment state.
            QueueSpNativeLiveSiegeDeploymentRedAssertions("SpNativeLiveSiegeAttackerDeploymentRed", true);
            QueueSpNativeLiveSiegeCleanup("SpNativeLiveSiegeAttackerDeploymentRed");
        }

        /// <summary>
        /// The defender-side counterpart of the attacker suite. It uses the defender wait fixture
        /// and adds a host assault map event step before the attack.
        /// </summary>
        private void BuildSpNativeLiveSiegeDefenderDeploymentRedSmokeSuite()
        {
            QueueHostLocal("SpNativeLiveSiegeDefenderDeploymentRed_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostMutation("SpNativeLiveSiegeDefenderDeploymentRed_HostCleanupStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter before defender live siege fixture");
            QueueRemoteObservation("SpNativeLiveSiegeDefenderDeploymentRed_ClientCleanupStart", new TestCommandPacket
            {
                TestId = "SpNativeLiveSiegeDefenderDeploymentRed_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter before defender live siege fixture");
            QueueMergedSiegeDefenderWaitFixture("SpNativeLiveSiegeDefenderDeploymentRed", AttackerRole.Castle, "");
            // The host defender assault map event is queued between the wait fixture and the
            // attack. The attack then uses BattleSideEnum.Defender.
            QueueHostDefenderSiegeAssaultMapEvent("SpNativeLiveSiegeDefenderDeploymentRed");
            QueueSpNativeLiveSiegeInvokeAttack(
                "SpNativeLiveSiegeDefenderDeploymentRed",
                BattleSideEnum.Defender,
                null,
                "");
            QueueSpNativeLiveSiegeDeploymentRedAssertions("SpNativeLiveSiegeDefenderDeploymentRed", true);
            QueueSpNativeLiveSiegeCleanup("SpNativeLiveSiegeDefenderDeploymentRed");
        }

        /// <summary>
        /// Queues a wall attacker victory with an empty keep, then the campaign return, terminal
        /// assertions with the flag true, and campaign cleanup.
        /// </summary>
        private void BuildSpNativeLiveSiegeEmptyKeepTerminalSmokeSuite()
        {
            // This combined start helper replaces the explicit ghost, cleanup and wait steps of
            // the earlier siege suites. The final true is the same flag the owner-not-attacker
            // suite sets to false.
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeEmptyKeepTerminal", AttackerRole.Castle, "", true);
            // The result key selects an empty-keep outcome. The label "wall-empty-keep-terminal"
            // is passed unchanged to the campaign return step.
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeEmptyKeepTerminal",
                "request_spnative_live_wall_attacker_victory_empty_keep",
                "wall-empty-keep-terminal");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeEmptyKeepTerminal", "wall-empty-keep-terminal");
            QueueSpNativeLiveSiegeEmptyKeepTerminalAssertions("SpNativeLiveSiegeEmptyKeepTerminal", true);
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeEmptyKeepTerminal");
        }

        /// <summary>
        /// Queues a wall victory that leaves defenders in the keep, asserts that the siege
        /// continues, enters the keep mission, and then aborts it with campaign cleanup.
        /// </summary>
        private void BuildSpNativeLiveSiegeKeepContinuationSmokeSuite()
        {
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeKeepContinuation", AttackerRole.Castle, "", true);
            // The same result key and label ("wall-keep-defenders") are used in every keep suite,
            // so each one reaches the keep the same way.
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepContinuation",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepContinuation", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeKeepContinuation");
            QueueSpNativeLiveSiegeEnterKeepMission("SpNativeLiveSiegeKeepContinuation");
            // The keep mission is aborted instead of resolved. The label "keep-continuation" is
            // given to the abort and cleanup helper.
            QueueSpNativeLiveSiegeMissionAbortAndCampaignCleanup(
                "SpNativeLiveSiegeKeepContinuation",
                "keep-continuation");
        }

        /// <summary>
        /// Queues the keep continuation, arms an empty defender roster for the next lord's hall,
        /// and attacks. It expects the client to report cleared siege state after the preflight
        /// abort.
        /// </summary>
        private void BuildSpNativeLiveSiegeKeepPreflightCleanupSmokeSuite()
        {
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeKeepPreflightCleanup", AttackerRole.Castle, "", true);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepPreflightCleanup",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepPreflightCleanup", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeKeepPreflightCleanup");
            // This arming step must come before the attack so the attack picks up the empty
            // defender roster.
            QueueHostMutation(
                "SpNativeLiveSiegeKeepPreflightCleanup_ArmEmptyKeepDefenderPacket",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_live_next_lords_hall_empty_defenders",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "arming next lord's hall SceneIdentity with an empty defender roster");
            // The attack step uses its own name suffix. Its packet is an Observe check on the
            // client, expecting 1 within 30 seconds.
            QueueSpNativeLiveSiegeInvokeAttack(
                "SpNativeLiveSiegeKeepPreflightCleanup_KeepBadPreflight",
                BattleSideEnum.Attacker,
                new TestCommandPacket
                {
                    TestId = "SpNativeLiveSiegeKeepPreflightCleanup_ClientStateClearAfterPreflightAbort",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_client_keep_preflight_cleanup_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                },
                "checking client live-siege shell cleanup after keep defender preflight abort");
        }

        /// <summary>
        /// Queues a castle siege in which the client is put into a bad map state just before the
        /// mission opens. It expects the client's last mission-open guard rejection to be recorded.
        /// </summary>
        private void BuildSpNativeLiveSiegeMissionOpenGuardRedSmokeSuite()
        {
            QueueHostLocal("SpNativeLiveSiegeMissionOpenGuardRed_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostMutation(
                "SpNativeLiveSiegeMissionOpenGuardRed_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning host player encounter before live siege mission-open guard fixture");
            QueueRemoteObservation(
                "SpNativeLiveSiegeMissionOpenGuardRed_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = "SpNativeLiveSiegeMissionOpenGuardRed_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning client player encounter before live siege mission-open guard fixture");
            // The attacker wait fixture comes first. The bad-state arming step must sit between it
            // and the attack, because the description places it immediately before the native
            // open.
            QueueMergedSiegeAttackerWaitFixture("SpNativeLiveSiegeMissionOpenGuardRed", AttackerRole.Castle, "");
            // Remote MutateAndPush that arms the bad map state on the client (1 within 10
            // seconds).
            QueueRemoteObservation(
                "SpNativeLiveSiegeMissionOpenGuardRed_ArmClientBadMapStateBeforeNativeOpen",
                new TestCommandPacket
                {
                    TestId = "SpNativeLiveSiegeMissionOpenGuardRed_ArmClientBadMapStateBeforeNativeOpen",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_live_arm_siege_open_guard_bad_map_state",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "arming client-side bad map state immediately before native siege mission open");
            // The attack carries an Observe packet for the client's guard rejection key, expecting
            // 1 within 30 seconds.
            QueueSpNativeLiveSiegeInvokeAttack(
                "SpNativeLiveSiegeMissionOpenGuardRed_Guard",
                BattleSideEnum.Attacker,
                new TestCommandPacket
                {
                    TestId = "SpNativeLiveSiegeMissionOpenGuardRed_ClientMissionOpenGuardRejected",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_last_mission_open_guard_rejection",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                },
                "checking client final pre-native siege mission-open guard rejection");
        }

        /// <summary>
        /// Queues two forced results in a row: a wall victory with keep defenders, then a keep
        /// attacker victory. Each result is followed by a campaign return, and the second one also
        /// by closing the loot screens.
        /// </summary>
        private void BuildSpNativeLiveSiegeKeepVictorySmokeSuite()
        {
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeKeepVictory", AttackerRole.Castle, "", true);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepVictory",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepVictory", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeKeepVictory");
            QueueSpNativeLiveSiegeEnterKeepMission("SpNativeLiveSiegeKeepVictory");
            // Second forced result, queued only after the keep mission has been entered. Its label
            // "keep-victory" is reused by the two steps below.
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepVictory",
                "request_spnative_live_keep_attacker_victory",
                "keep-victory");
            // The party and loot screens are closed before the campaign return, so the return step
            // is not queued behind them.
            QueueSpNativeLiveSiegeClosePartyLootScreens("SpNativeLiveSiegeKeepVictory", "keep-victory");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepVictory", "keep-victory");
            // Terminal assertions with true, the same as the empty-keep suite after a wall-only
            // win.
            QueueSpNativeLiveSiegeEmptyKeepTerminalAssertions("SpNativeLiveSiegeKeepVictory", true);
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeKeepVictory");
        }

        /// <summary>
        /// Same flow as the keep victory suite, but the start flag is false, the keep is entered
        /// host-only, and an owner-not-attacker precondition is armed. The terminal assertions are
        /// then run with false.
        /// </summary>
        private void BuildSpNativeLiveSiegeOwnerNotAttackerRedSmokeSuite()
        {
            // The final argument is false here, while the other castle keep suites pass true.
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeOwnerNotAttackerRed", AttackerRole.Castle, "", false);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeOwnerNotAttackerRed",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeOwnerNotAttackerRed", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeOwnerNotAttackerRed");
            // Host-only keep entry, unlike the EnterKeepMission step used in the other keep
            // suites.
            QueueSpNativeLiveSiegeEnterKeepMissionHostOnly("SpNativeLiveSiegeOwnerNotAttackerRed");
            // Armed after the keep is entered and before the keep result is forced. The
            // description says it leaves owner, siege, merged and client wait state unrepaired.
            QueueHostMutation("SpNativeLiveSiegeOwnerNotAttackerRed_ArmOwnerNotAttackerPrecondition", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_arm_empty_lords_hall_owner_not_attacker",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "arming owner-not-attacker precondition without repairing owner, siege, merged, or client wait state");
            // A separate label, "keep-victory-owner-not-attacker", carries this variant's result
            // through the loot-screen and return steps.
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeOwnerNotAttackerRed",
                "request_spnative_live_keep_attacker_victory",
                "keep-victory-owner-not-attacker");
            QueueSpNativeLiveSiegeClosePartyLootScreens("SpNativeLiveSiegeOwnerNotAttackerRed", "keep-victory-owner-not-attacker");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeOwnerNotAttackerRed", "keep-victory-owner-not-attacker");
            // The false flag separates this check from the true used after a normal keep victory.
            QueueSpNativeLiveSiegeEmptyKeepTerminalAssertions("SpNativeLiveSiegeOwnerNotAttackerRed", false);
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeOwnerNotAttackerRed");
        }

        private void BuildSpNativeLiveSiegeKeepVictoryLargeRosterSmokeSuite()
        {
            // Larger-roster keep smoke: bounded regular troops on both sides, a forced outer-wall
            // win, entry into the keep, then a forced keep attacker victory and the post-result path.
            QueueSpNativeLiveRegularTroopFixture("SpNativeLiveSiegeKeepVictoryLargeRoster", 500, 500);
            // The rest of this suite matches the keep victory suite step for step. Only the prefix
            // differs, along with the troop fixture queued before the deployment start.
            QueueSpNativeLiveSiegeAttackerDeploymentStart("SpNativeLiveSiegeKeepVictoryLargeRoster", AttackerRole.Castle, "", true);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepVictoryLargeRoster",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepVictoryLargeRoster", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeKeepVictoryLargeRoster");
            QueueSpNativeLiveSiegeEnterKeepMission("SpNativeLiveSiegeKeepVictoryLargeRoster");
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepVictoryLargeRoster",
                "request_spnative_live_keep_attacker_victory",
                "keep-victory");
            QueueSpNativeLiveSiegeClosePartyLootScreens("SpNativeLiveSiegeKeepVictoryLargeRoster", "keep-victory");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepVictoryLargeRoster", "keep-victory");
            QueueSpNativeLiveSiegeEmptyKeepTerminalAssertions("SpNativeLiveSiegeKeepVictoryLargeRoster", true);
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeKeepVictoryLargeRoster");
        }

        /// <summary>
        /// Queues a large castle siege soak: fixtures and random battle-order drivers, deployment,
        /// timed windows with screenshot markers, and then the post-battle flow.
        /// </summary>
        private void BuildSpNative1kSiegeSpectatorTakeoverSoakSuite()
        {
            // The soak length is read once, when the suite is built, not when the soak window
            // runs.
            var soakSeconds = GetSpNative1kSiegeSpectatorSoakSeconds();
            // The companion fixture (1, 1) and mixed troop fixture come first. The battle-order
            // drivers are then queued before the deployment start.
            QueueSpNativeLiveCompanionFixture("SpNative1kSiegeSpectatorTakeoverSoak", 1, 1);
            QueueSpNativeLiveMixed1kSiegeTroopFixture("SpNative1kSiegeSpectatorTakeoverSoak");
            QueueSpNative1kSiegeRandomBattleOrderDrivers("SpNative1kSiegeSpectatorTakeoverSoak");
            // LargeCastle with the explicit scene id "castle_B5", and the final flag false.
            QueueSpNativeLiveSiegeAttackerDeploymentStart(
                "SpNative1kSiegeSpectatorTakeoverSoak",
                AttackerRole.LargeCastle,
                "castle_B5",
                false);
            QueueSpNativeLiveDeploymentReadyClicks("SpNative1kSiegeSpectatorTakeoverSoak", false);
            QueueScreenshotMarker(
                "SpNative1kSiegeSpectatorTakeoverSoak_DeploymentStartedScreenshotMarker",
                "spnative-1k-siege-spectator-takeover-deployment-started");
            // A fixed 15-second movement window before the soak-start marker.
            QueueDelayPass("SpNative1kSiegeSpectatorTakeoverSoak_InitialBattleMovementWindow", 15f);
            QueueScreenshotMarker(
                "SpNative1kSiegeSpectatorTakeoverSoak_SoakStartedScreenshotMarker",
                "spnative-1k-siege-spectator-takeover-soak-started");
            // The soak lasts at least 30 seconds. A configured value of 20 gives 30, and 120 gives
            // 120.
            QueueDelayPass(
                "SpNative1kSiegeSpectatorTakeoverSoak_MovingBattleSoakWindow",
                Math.Max(30f, soakSeconds));
            QueueScreenshotMarker(
                "SpNative1kSiegeSpectatorTakeoverSoak_SoakCompletedScreenshotMarker",
                "spnative-1k-siege-spectator-takeover-soak-completed");
            // The post-battle flow is the final step, queued after the completion screenshot
            // marker.
            QueueSpNative1kSiegeSpectatorPostBattleFlow("SpNative1kSiegeSpectatorTakeoverSoak");
        }
    }
}
