/*
 * Builds end-to-end test suites for live single-player-native siege and field battles running on a
 * host and a client. Each builder calls Queue helpers in a fixed sequence: ghost-party and
 * encounter cleanup, roster or troop fixtures, deployment or attack start, timed delay windows
 * with screenshot markers, host mutations and host or remote observations, and then abort, cleanup
 * or a natural post-battle flow. The sequence of those calls sets the order of the steps, so a
 * check placed before its setup step would test stale state. One parameterized field-battle
 * builder serves most variants, which are chosen through positional arguments. Soak lengths,
 * post-battle waits and screen-advance rounds are read from environment variables, each with a
 * floor and a fallback.
 */
using System;
using System.Globalization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues a defender-side siege soak. It sets up companion and mixed troop fixtures, arms
        /// the random order drivers before deployment starts, and starts defender deployment at
        /// "castle_B5" with client deployment assertions off. It then runs a 15-second movement
        /// window and the soak window with markers around them. It ends with the natural
        /// post-battle flow rather than an abort, so the mission has to finish by itself.
        /// </summary>
        private void BuildSpNative1kSiegeDefenseSpectatorTakeoverSoakSuite()
        {
            // Comes from the siege soak getter: 900 when the environment variable is unset,
            // unparsable or below 30, otherwise the parsed value.
            float soakSeconds = GetSpNative1kSiegeSpectatorSoakSeconds();

            QueueSpNativeLiveCompanionFixture("SpNative1kSiegeDefenseSpectatorTakeoverSoak", 1, 1);
            QueueSpNativeLiveMixed1kSiegeTroopFixture("SpNative1kSiegeDefenseSpectatorTakeoverSoak");
            // In this suite the drivers are armed before deployment starts. The field-battle
            // builder arms them only after encounter setup and the merge guard.
            QueueSpNative1kSiegeRandomBattleOrderDrivers("SpNative1kSiegeDefenseSpectatorTakeoverSoak");
            QueueSpNativeLiveSiegeDefenderDeploymentStart(
                "SpNative1kSiegeDefenseSpectatorTakeoverSoak",
                AttackerRole.Default1000,
                "castle_B5",
                false);
            QueueSpNativeLiveDeploymentReadyClicks("SpNative1kSiegeDefenseSpectatorTakeoverSoak", false);
            QueueScreenshotMarker(
                "SpNative1kSiegeDefenseSpectatorTakeoverSoak_DeploymentStartedScreenshotMarker",
                "spnative-1k-siege-defense-spectator-takeover-deployment-started");
            // This fixed 15-second window sits outside soakSeconds. With no environment variables
            // set, the battle runs 15 + 900 seconds before the soak-completed marker.
            QueueDelayPass("SpNative1kSiegeDefenseSpectatorTakeoverSoak_InitialBattleMovementWindow", 15f);
            QueueScreenshotMarker(
                "SpNative1kSiegeDefenseSpectatorTakeoverSoak_SoakStartedScreenshotMarker",
                "spnative-1k-siege-defense-spectator-takeover-soak-started");
            // The siege getter never returns less than 30, so Math.Max only restates that floor
            // here. For example, a variable of 45 gives 45, while 10 falls back to 900.
            QueueDelayPass(
                "SpNative1kSiegeDefenseSpectatorTakeoverSoak_MovingBattleSoakWindow",
                Math.Max(30f, soakSeconds));
            QueueScreenshotMarker(
                "SpNative1kSiegeDefenseSpectatorTakeoverSoak_SoakCompletedScreenshotMarker",
                "spnative-1k-siege-defense-spectator-takeover-soak-completed");
            // No abort is queued. The suite waits up to the siege post-battle wait (1800 seconds
            // by default) for the scene to go inactive, then advances screens.
            QueueSpNative1kSiegeSpectatorPostBattleFlow("SpNative1kSiegeDefenseSpectatorTakeoverSoak");
        }

        /// <summary>
        /// Queues an attacker-side siege smoke run that requests a host kill-cheat burst of 25 and
        /// then aborts. It arms no random order drivers and runs no soak window.
        /// </summary>
        private void BuildSpNativeHostCheatKillSiegeSmokeSuite()
        {
            QueueSpNativeLiveCompanionFixture("SpNativeHostCheatKillSiegeSmoke", 1, 1);
            QueueSpNativeLiveMixed1kSiegeTroopFixture("SpNativeHostCheatKillSiegeSmoke");
            QueueSpNativeLiveSiegeAttackerDeploymentStart(
                "SpNativeHostCheatKillSiegeSmoke",
                AttackerRole.Default1000,
                "castle_B5",
                false);
            QueueSpNativeLiveDeploymentReadyClicks("SpNativeHostCheatKillSiegeSmoke", false);
            QueueScreenshotMarker(
                "SpNativeHostCheatKillSiegeSmoke_DeploymentStartedScreenshotMarker",
                "spnative-host-cheat-kill-siege-deployment-started");
            // A 2-second pause after the ready clicks, so the kill request goes out once the
            // mission has moved past deployment.
            QueueDelayPass("SpNativeHostCheatKillSiegeSmoke_HostCheatKillPreDelay", 2f);
            // ExpectedInt carries the burst size (25) that the kill-cheat command is asked for,
            // with a 10-second timeout on the step.
            QueueHostMutation(
                "SpNativeHostCheatKillSiegeSmoke_HostCheatKillEnemy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_host_kill_enemy_cheat",
                    ExpectedInt = 25,
                    TimeoutSeconds = 10f
                },
                "triggering native host Mission.KillCheats enemy kill burst in live siege");
            // A 5-second window after the kill request, before the marker and the abort, leaves
            // time for the resulting packets to be exchanged.
            QueueDelayPass("SpNativeHostCheatKillSiegeSmoke_HostCheatKillPacketWindow", 5f);
            QueueScreenshotMarker(
                "SpNativeHostCheatKillSiegeSmoke_PacketWindowCompletedScreenshotMarker",
                "spnative-host-cheat-kill-siege-packet-window-completed");
            // The "host-cheat-kill" slug goes to the shared abort-and-cleanup helper, which ends
            // the mission and clears the campaign state.
            QueueSpNativeLiveSiegeMissionAbortAndCampaignCleanup("SpNativeHostCheatKillSiegeSmoke", "host-cheat-kill");
        }

        /// <summary>
        /// Like the cheat-kill siege smoke run, but it adds a defender reinforcement fixture and a
        /// much larger burst of 500. After a 15-second wait it requires at least one native
        /// reinforcement wave within 20 seconds before aborting.
        /// </summary>
        private void BuildSpNativeSiegeReinforcementSmokeSuite()
        {
            QueueSpNativeLiveCompanionFixture("SpNativeSiegeReinforcementSmoke", 1, 1);
            QueueSpNativeLiveMixed1kSiegeTroopFixture("SpNativeSiegeReinforcementSmoke");
            // Queued after the troop fixture and before deployment start, so the defender
            // reinforcements exist by the time the attack is invoked.
            QueueSpNativeLiveCastleB5DefenderReinforcementFixture("SpNativeSiegeReinforcementSmoke");
            QueueSpNativeLiveSiegeAttackerDeploymentStart(
                "SpNativeSiegeReinforcementSmoke",
                AttackerRole.Default1000,
                "castle_B5",
                false);
            QueueSpNativeLiveDeploymentReadyClicks("SpNativeSiegeReinforcementSmoke", false);
            QueueScreenshotMarker(
                "SpNativeSiegeReinforcementSmoke_DeploymentStartedScreenshotMarker",
                "spnative-siege-reinforcement-deployment-started");
            QueueDelayPass("SpNativeSiegeReinforcementSmoke_HostCheatKillPreDelay", 2f);
            // The burst of 500 gets a 25-second timeout, compared with 10 seconds for the 25-kill
            // burst, because the command has more kills to report.
            QueueHostMutation(
                "SpNativeSiegeReinforcementSmoke_HostCheatKillEnemyForReinforcement",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_host_kill_enemy_cheat",
                    ExpectedInt = 500,
                    TimeoutSeconds = 25f
                },
                "triggering native host Mission.KillCheats enemy kill burst to force siege reinforcements");
            QueueDelayPass("SpNativeSiegeReinforcementSmoke_ReinforcementPacketWindow", 15f);
            // This observation fails if no reinforcement wave is counted within 20 seconds. It
            // runs after the 15-second packet window, so the wave has up to about 35 seconds after
            // the kill request.
            QueueHostObservation(
                "SpNativeSiegeReinforcementSmoke_HostNativeReinforcementWave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_reinforcement_wave_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                });
            QueueScreenshotMarker(
                "SpNativeSiegeReinforcementSmoke_ReinforcementWindowCompletedScreenshotMarker",
                "spnative-siege-reinforcement-window-completed");
            QueueSpNativeLiveSiegeMissionAbortAndCampaignCleanup("SpNativeSiegeReinforcementSmoke", "siege-reinforcement");
        }

        /// <summary>
        /// Runs the default field spectator soak. It uses the default prefix and screenshot slug,
        /// the soak length from the field getter, random drivers on, and fresh companion and troop
        /// fixtures. There is no reinforcement check, no AI army and no kill cheat, and it ends in
        /// an abort-style cleanup.
        /// </summary>
        private void BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                false,
                null,
                null,
                null,
                false,
                true,
                false,
                3,
                0,
                false);
        }

        /// <summary>
        /// Runs the 2k reinforcement variant. It requires a native reinforcement wave after the
        /// soak, turns the random order drivers off, and takes its soak from the 2k getter (480 by
        /// default, or at least 120 when set).
        /// </summary>
        private void BuildSpNative2kFieldBattleReinforcementSpectatorSoakSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                false,
                "SpNative2kFieldBattleReinforcementSpectatorSoak",
                "spnative-2k-field-battle-reinforcement-spectator",
                GetSpNative2kFieldBattleReinforcementSoakSeconds(),
                true,
                false,
                false,
                3,
                0,
                false);
        }

        /// <summary>
        /// Runs the field smoke variant with a fixed 30-second soak and a 25-kill host cheat burst
        /// after the charge orders, with no drivers. The timeline after deployment is 2 + 5 + 15 +
        /// 30 seconds.
        /// </summary>
        private void BuildSpNativeHostCheatKillFieldSmokeSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                false,
                "SpNativeHostCheatKillFieldSmoke",
                "spnative-host-cheat-kill-field",
                30f,
                false,
                false,
                false,
                3,
                25,
                false);
        }

        /// <summary>
        /// Runs the same steps as the cheat-kill field smoke run, but preservePlayerRosters is
        /// true. It observes the existing host and client rosters instead of queueing the companion
        /// and troop fixtures, and shortens the roster sync wait to 3 seconds.
        /// </summary>
        private void BuildSpNativeTs25SaveRosterFieldSmokeSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                false,
                "SpNativeTs25SaveRosterFieldSmoke",
                "spnative-ts25-save-roster-field",
                30f,
                false,
                false,
                false,
                3,
                25,
                true);
        }

        /// <summary>
        /// Runs the 2k reinforcement variant with an AI army attached to the player side. It passes
        /// 150 as aiArmyPartyTargetHealthy and queues AI army cleanup as the final step.
        /// </summary>
        private void BuildSpNative2kFieldBattleAiArmyReinforcementSpectatorSoakSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                false,
                "SpNative2kFieldBattleAiArmyReinforcementSpectatorSoak",
                "spnative-2k-field-battle-ai-army-reinforcement-spectator",
                GetSpNative2kFieldBattleReinforcementSoakSeconds(),
                true,
                false,
                true,
                150,
                0,
                false);
        }

        /// <summary>
        /// Runs the natural-resolution variant. The prefix becomes
        /// "SpNative1kFieldBattleNaturalLodSoak" and the end waits for the mission to finish on its
        /// own. The screenshot slug stays the default spectator-takeover slug, because only the
        /// prefix depends on waitForNaturalResolution.
        /// </summary>
        private void BuildSpNative1kFieldBattleNaturalLodSoakSuite()
        {
            BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
                true,
                null,
                null,
                null,
                false,
                true,
                false,
                3,
                0,
                false);
        }

        /// <summary>
        /// The shared field-battle builder works in phases. It checks the ghost party and cleans up
        /// both sides, then sets up rosters, the encounter and the merge, with an abort guard. It
        /// checks the pending merge, with a second guard, then invokes the attack and confirms both
        /// scenes are active. It clicks ready, issues charge orders, runs the optional kill cheat,
        /// and runs the movement and soak windows. Last come the optional reinforcement check,
        /// natural or aborting cleanup, and optional AI army cleanup.
        /// </summary>
        private void BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite(
            bool waitForNaturalResolution,
            string explicitPrefix = null,
            string screenshotSlug = null,
            float? explicitSoakSeconds = null,
            bool requireNativeReinforcementWave = false,
            bool enableRandomBattleOrderDrivers = true,
            bool attachAiArmyToPlayerSide = false,
            int aiArmyPartyTargetHealthy = 3,
            int hostCheatKillProbeCount = 0,
            bool preservePlayerRosters = false)
        {
            // Only a null explicitPrefix falls back to a default, because ?? checks for null
            // alone; an empty string is kept as the prefix. The fallback depends on
            // waitForNaturalResolution.
            string prefix = explicitPrefix
                ?? (waitForNaturalResolution
                    ? "SpNative1kFieldBattleNaturalLodSoak"
                    : "SpNative1kFieldBattleSpectatorTakeoverSoak");
            // Unlike the prefix, the screenshot slug falls back whenever it is null, empty or
            // whitespace.
            string screenshotPrefix = string.IsNullOrWhiteSpace(screenshotSlug)
                ? "spnative-1k-field-battle-spectator-takeover"
                : screenshotSlug;
            // A null value uses the field getter. That getter reads the field variable, then falls
            // back to the siege getter, and then to 900. An explicit 30f is used as given.
            float soakSeconds = explicitSoakSeconds ?? GetSpNative1kFieldBattleSpectatorSoakSeconds();
            // The ghost party must exist before any cleanup or fixture runs. This step is queued
            // through QueueHostLocal, unlike the campaign steps that follow.
            QueueHostLocal(
                prefix + "_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });
            // The host cleans its own encounter, then the client is told to do the same through
            // MutateAndPush, so both sides start the fixture without a leftover player map event.
            QueueHostMutation(
                prefix + "_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning host player encounter before 1k field battle spectator fixture");
            QueueRemoteObservation(
                prefix + "_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning client player encounter before 1k field battle spectator fixture");
            // With preserved rosters, each side only records its current main-party roster
            // ("observed"). The companion and troop fixtures are skipped, so the battle uses
            // whatever the save already holds.
            if (preservePlayerRosters)
            {
                QueueHostObservation(
                    prefix + "_HostSaveRosterObservation",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_main_party_roster_observation",
                        ExpectedString = "observed",
                        TimeoutSeconds = 10f
                    });
                QueueRemoteObservation(
                    prefix + "_ClientSaveRosterObservation",
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientSaveRosterObservation",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_main_party_roster_observation",
                        ExpectedString = "observed",
                        TimeoutSeconds = 10f
                    },
                    "recording client save roster before preserved-roster field battle");
            }
            else
            {
                QueueSpNativeLiveCompanionFixture(prefix, 1, 1);
                QueueSpNativeLiveMixed1kSiegeTroopFixture(prefix);
            }
            // The wait is 3 seconds when rosters are preserved and 5 seconds after the fixtures,
            // before the encounter is set up.
            QueueDelayPass(prefix + "_RosterSyncWait", preservePlayerRosters ? 3f : 5f);
            // The encounter and the enemy troops are set up first, then the optional AI army is
            // attached. The client pre-encounter merge comes after, so the client joins an
            // encounter that is already complete.
            QueueSpNativeLiveEncounterSetup(prefix, true);
            QueueSpNativeLiveFieldBattleEnemyTroopFixture(prefix);
            if (attachAiArmyToPlayerSide)
            {
                QueueSpNativeLiveAttachAiArmyToPlayerSide(prefix, aiArmyPartyTargetHealthy);
            }
            QueueSpNativeLiveClientPreEncounterMerge(prefix);
            // The suite stops here if any earlier step failed, so an attack is never invoked on a
            // broken encounter or merge.
            QueueAbortSuiteIfPriorFailures(
                prefix + "_AbortAfterEncounterSetupFailure",
                "SP-native field encounter setup or client pre-encounter merge failed");
            // When enabled, the drivers are armed after the merge guard and before the attack, so
            // they are already running when the mission starts.
            if (enableRandomBattleOrderDrivers)
            {
                QueueSpNative1kSiegeRandomBattleOrderDrivers(prefix);
            }
            // The host must report the client as pending or merged within 15 seconds. The guard
            // after this check ends the suite if it failed.
            QueueHostObservation(
                prefix + "_HostPendingOrMergedGhost",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_pending_or_merged_client",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                });
            QueueAbortSuiteIfPriorFailures(
                prefix + "_AbortAfterPendingMergeFailure",
                "SP-native field client merge was not pending or merged before attack");
            QueueSpNativeLiveInvokeAttack(prefix);
            // The host gets 60 seconds for the mission scene to load. The client check uses the
            // retrying variant with a 20-second timeout and 10 passed as its retry argument.
            QueueHostObservation(
                prefix + "_HostSceneActive",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 60f
                });
            QueueRemoteObservationWithRetry(
                prefix + "_ClientSceneActive",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSceneActive",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking client entered SP-native 1k field battle mission",
                10);
            QueueScreenshotMarker(
                prefix + "_SceneEnteredScreenshotMarker",
                screenshotPrefix + "-scene-entered");
            // After the ready clicks, both sides order every formation to charge, which sets the
            // battle moving before the timed windows.
            QueueSpNativeLiveDeploymentReadyClicks(prefix, false);
            QueueSpNative1kBattleChargeOrders(prefix);
            // The kill cheat is queued only for a positive count, which adds 7 seconds (2 before
            // the request and 5 after) ahead of the movement window. A count of 0 skips it
            // entirely.
            if (hostCheatKillProbeCount > 0)
            {
                QueueDelayPass(prefix + "_HostCheatKillPreDelay", 2f);
                QueueHostMutation(
                    prefix + "_HostCheatKillEnemy",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_spnative_host_kill_enemy_cheat",
                        ExpectedInt = hostCheatKillProbeCount,
                        TimeoutSeconds = 10f
                    },
                    "triggering native host Mission.KillCheats enemy kill burst after deployment");
                QueueDelayPass(prefix + "_HostCheatKillPacketWindow", 5f);
            }
            QueueDelayPass(prefix + "_InitialBattleMovementWindow", 15f);
            QueueScreenshotMarker(
                prefix + "_SoakStartedScreenshotMarker",
                screenshotPrefix + "-soak-started");
            // The soak window is at least 30 seconds. With an explicit 30f, the battle runs 15 +
            // 30 seconds between the charge orders and the completed marker.
            QueueDelayPass(prefix + "_MovingBattleSoakWindow", Math.Max(30f, soakSeconds));
            QueueScreenshotMarker(
                prefix + "_SoakCompletedScreenshotMarker",
                screenshotPrefix + "-soak-completed");
            // The reinforcement wave is checked only after the soak has finished, with 30 seconds
            // more to see at least one wave.
            if (requireNativeReinforcementWave)
            {
                QueueHostObservation(
                    prefix + "_HostNativeReinforcementWave",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "spnative_live_reinforcement_wave_count_at_least",
                        ExpectedInt = 1,
                        TimeoutSeconds = 30f
                    });
            }
            // The natural flow waits for the mission to end and then cleans up without an abort.
            // Otherwise the battle is aborted first and then cleaned up.
            if (waitForNaturalResolution)
            {
                QueueSpNative1kFieldBattleNaturalPostBattleFlow(prefix);
            }
            else
            {
                QueueSpNative1kFieldBattleSpectatorCleanup(prefix, true);
            }
            // AI army cleanup is queued after the encounter cleanup, as the last step of the
            // suite.
            if (attachAiArmyToPlayerSide)
            {
                QueueSpNativeLiveAiArmyCleanup(prefix);
            }
        }

        /// <summary>
        /// The variable is parsed with the invariant culture, so "45.5" yields 45.5 on any locale.
        /// An unset variable makes TryParse return false. Values below 30, such as "20", fall back
        /// to 900.
        /// </summary>
        private static float GetSpNative1kSiegeSpectatorSoakSeconds()
        {
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_SIEGE_SOAK_SECONDS");
            float seconds;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 30f)
            {
                return seconds;
            }

            return 900f;
        }

        /// <summary>
        /// The siege value is used when the field variable is unset, unparsable or below 30, so the
        /// siege variable also controls field soaks.
        /// </summary>
        private static float GetSpNative1kFieldBattleSpectatorSoakSeconds()
        {
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_FIELD_BATTLE_SOAK_SECONDS");
            float seconds;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 30f)
            {
                return seconds;
            }

            return GetSpNative1kSiegeSpectatorSoakSeconds();
        }

        /// <summary>
        /// This getter has its own floor of 120 and a default of 480, so "100" gives 480 and "600"
        /// gives 600.
        /// </summary>
        private static float GetSpNative2kFieldBattleReinforcementSoakSeconds()
        {
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_2K_FIELD_BATTLE_SOAK_SECONDS");
            float seconds;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 120f)
            {
                return seconds;
            }

            return 480f;
        }

        /// <summary>
        /// The abort is optional. After it, the host and the client clean up their encounters, and
        /// then both sides must report an inactive scene, no player encounter and no main-party map
        /// event. The host must also report no out-of-order battle pending. The cleanup steps come
        /// first because the checks that follow expect their results.
        /// </summary>
        private void QueueSpNative1kFieldBattleSpectatorCleanup(string prefix, bool abortBattle)
        {
            // The natural flow passes false because it has already seen the scene go inactive, so
            // there is no live mission left to abort.
            if (abortBattle)
            {
                QueueHostMutation(
                    prefix + "_HostAbortLiveBattle",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_spnative_live_abort",
                        ExpectedInt = 1,
                        TimeoutSeconds = 10f
                    },
                    "controlled abort after SP-native 1k field battle spectator soak");
            }
            QueueHostMutation(
                prefix + "_HostCleanupEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning host player encounter after 1k field battle spectator soak");
            QueueRemoteObservation(
                prefix + "_ClientCleanupEnd",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupEnd",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning client player encounter after 1k field battle spectator soak");
            // The scene and encounter checks use short timeouts of 8 to 10 seconds, because
            // cleanup has already been requested.
            QueueHostObservation(
                prefix + "_HostSceneInactiveAfterCleanup",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                });
            QueueRemoteObservation(
                prefix + "_ClientSceneInactiveAfterCleanup",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSceneInactiveAfterCleanup",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "checking client left SP-native 1k field battle mission after cleanup");
            QueueHostObservation(
                prefix + "_HostNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                });
            QueueRemoteObservation(
                prefix + "_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client has no player encounter after 1k field battle spectator cleanup");
            QueueHostObservation(
                prefix + "_HostNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                });
            QueueRemoteObservation(
                prefix + "_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client has no player map event after 1k field battle spectator cleanup");
            // The battle lifecycle pending check runs on the host only, with no client
            // counterpart.
            QueueHostObservation(
                prefix + "_BattleLifecycle_NoPendingAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "battle_out_of_order_pending",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                });
        }

        /// <summary>
        /// Waits up to the field post-battle wait (by default the siege wait, 1800 seconds) for the
        /// scene to go inactive. It then marks a screenshot, advances the post-battle screens,
        /// marks again, and cleans up without an abort.
        /// </summary>
        private void QueueSpNative1kFieldBattleNaturalPostBattleFlow(string prefix)
        {
            QueueHostObservation(
                prefix + "_post-battle-natural_HostMissionEnded",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = GetSpNative1kFieldBattlePostBattleWaitSeconds()
                });
            QueueScreenshotMarker(
                prefix + "_post-battle-natural_MissionEndedScreenshotMarker",
                "spnative-1k-field-battle-natural-post-battle-mission-ended");
            QueueSpNativePostBattleAdvanceScreens(
                prefix,
                "post-battle-natural",
                GetSpNative1kFieldBattlePostBattleAdvanceRounds());
            QueueScreenshotMarker(
                prefix + "_post-battle-natural_ScreensAdvancedScreenshotMarker",
                "spnative-1k-field-battle-natural-post-battle-screens-advanced");
            QueueSpNative1kFieldBattleSpectatorCleanup(prefix, false);
        }

        /// <summary>
        /// The siege flow has the same wait, markers and screen advance as the field flow, using
        /// the siege getters. It ends after the second marker and queues no encounter cleanup.
        /// </summary>
        private void QueueSpNative1kSiegeSpectatorPostBattleFlow(string prefix)
        {
            QueueHostObservation(
                prefix + "_post-battle-natural_HostMissionEnded",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = GetSpNative1kSiegeSpectatorPostBattleWaitSeconds()
                });
            QueueScreenshotMarker(
                prefix + "_post-battle-natural_MissionEndedScreenshotMarker",
                "spnative-1k-siege-post-battle-mission-ended");
            QueueSpNativePostBattleAdvanceScreens(
                prefix,
                "post-battle-natural",
                GetSpNative1kSiegeSpectatorPostBattleAdvanceRounds());
            QueueScreenshotMarker(
                prefix + "_post-battle-natural_ScreensAdvancedScreenshotMarker",
                "spnative-1k-siege-post-battle-screens-advanced");
        }

        /// <summary>
        /// The host charge order expects a result of 1. The client order is fire-and-forget, so the
        /// suite does not wait for its result, and its delivery is judged from the client battle
        /// logs.
        /// </summary>
        private void QueueSpNative1kBattleChargeOrders(string prefix)
        {
            QueueHostMutation(
                prefix + "_HostChargeOrders",
                new TestCommandPacket
                {
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_random_battle_order",
                    AuxValue = "order=Charge;formation=all",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "issuing host charge orders after deployment start");
            QueueRemoteFireAndForget(
                prefix + "_ClientChargeOrders",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientChargeOrders",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_random_battle_order",
                    AuxValue = "order=Charge;formation=all",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "sending client charge orders after deployment start; large 1k field runs verify delivery from client battle logs");
        }

        /// <summary>
        /// Arms the random battle order driver on both sides with one spec string, so the host and
        /// the client run with the same seed and the same 7200-second duration.
        /// </summary>
        private void QueueSpNative1kSiegeRandomBattleOrderDrivers(string prefix)
        {
            // The seed is Environment.TickCount XORed with the prefix hash, so it changes from run
            // to run. For example, a tick count of 1000 and a hash of 3 give 1003. A negative
            // result keeps its minus sign in the invariant string.
            int driverSeed = Environment.TickCount ^ prefix.GetHashCode();
            string driverSpec = "enabled=1;seconds=7200;seed=" + driverSeed.ToString(CultureInfo.InvariantCulture);
            QueueHostMutation(
                prefix + "_HostRandomBattleOrderDriver",
                new TestCommandPacket
                {
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_random_battle_order_driver",
                    AuxValue = driverSpec,
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "arming randomized host battle order driver");
            QueueRemoteObservation(
                prefix + "_ClientRandomBattleOrderDriver",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientRandomBattleOrderDriver",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_random_battle_order_driver",
                    AuxValue = driverSpec,
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "arming randomized client battle order driver");
        }

        /// <summary>
        /// Defaults to 1800 seconds. A parsed value of 30 or more overrides it, and anything lower
        /// or unparsable falls back to 1800.
        /// </summary>
        private static float GetSpNative1kSiegeSpectatorPostBattleWaitSeconds()
        {
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_SIEGE_POST_BATTLE_WAIT_SECONDS");
            float seconds;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 30f)
            {
                return seconds;
            }

            return 1800f;
        }

        /// <summary>
        /// Falls back to the siege post-battle wait, so one variable can set both waits.
        /// </summary>
        private static float GetSpNative1kFieldBattlePostBattleWaitSeconds()
        {
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_FIELD_BATTLE_POST_BATTLE_WAIT_SECONDS");
            float seconds;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 30f)
            {
                return seconds;
            }

            return GetSpNative1kSiegeSpectatorPostBattleWaitSeconds();
        }

        /// <summary>
        /// A parsed value of 1 or more is capped at 10, so "25" gives 10. Anything below 1 or
        /// unparsable, such as "0", gives 4.
        /// </summary>
        private static int GetSpNative1kSiegeSpectatorPostBattleAdvanceRounds()
        {
            const int defaultRounds = 4;
            const int maxRounds = 10;
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_SIEGE_POST_BATTLE_ADVANCE_ROUNDS");
            int rounds;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rounds) && rounds >= 1)
            {
                return Math.Min(rounds, maxRounds);
            }

            return defaultRounds;
        }

        /// <summary>
        /// Uses the same cap of 10 as the siege getter. Its fallback is the siege getter, which may
        /// in turn read the siege variable before defaulting to 4.
        /// </summary>
        private static int GetSpNative1kFieldBattlePostBattleAdvanceRounds()
        {
            const int maxRounds = 10;
            string value = Environment.GetEnvironmentVariable("BT_E2E_SPNATIVE_1K_FIELD_BATTLE_POST_BATTLE_ADVANCE_ROUNDS");
            int rounds;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rounds) && rounds >= 1)
            {
                return Math.Min(rounds, maxRounds);
            }

            return GetSpNative1kSiegeSpectatorPostBattleAdvanceRounds();
        }

        /// <summary>
        /// Starts an attacker deployment with the SiegeRegression profile and client deployment
        /// assertions on, then forces an attacker retreat from the wall. It returns to the
        /// campaign, checks the retreat did not end the siege, and cleans up.
        /// </summary>
        private void BuildSpNativeLiveSiegeWallRetreatSmokeSuite()
        {
            QueueSpNativeLiveSiegeAttackerDeploymentStart(
                "SpNativeLiveSiegeWallRetreat",
                AttackerRole.SiegeRegression);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeWallRetreat",
                "request_spnative_live_wall_attacker_retreat",
                "wall-retreat");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeWallRetreat", "wall-retreat");
            QueueSpNativeLiveSiegeNonTerminalRetreatAssertions("SpNativeLiveSiegeWallRetreat");
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeWallRetreat");
        }

        /// <summary>
        /// Runs two missions in sequence. The first forces a wall victory that leaves the keep
        /// defenders, returns to the campaign and checks that the siege continues to the keep. The
        /// second enters the keep mission, forces an attacker retreat there, returns, checks the
        /// retreat is non-terminal, and cleans up.
        /// </summary>
        private void BuildSpNativeLiveSiegeKeepRetreatSmokeSuite()
        {
            QueueSpNativeLiveSiegeAttackerDeploymentStart(
                "SpNativeLiveSiegeKeepRetreat",
                AttackerRole.SiegeRegression);
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepRetreat",
                "request_spnative_live_wall_attacker_victory_keep_defenders",
                "wall-keep-defenders");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepRetreat", "wall-keep-defenders");
            QueueSpNativeLiveSiegeKeepContinuationAssertions("SpNativeLiveSiegeKeepRetreat");
            // This step is queued only after the continuation assertions, so the keep mission is
            // entered from the campaign state that the wall result left behind.
            QueueSpNativeLiveSiegeEnterKeepMission("SpNativeLiveSiegeKeepRetreat");
            QueueSpNativeLiveSiegeForceMissionResult(
                "SpNativeLiveSiegeKeepRetreat",
                "request_spnative_live_keep_attacker_retreat",
                "keep-retreat");
            QueueSpNativeLiveSiegeCampaignReturn("SpNativeLiveSiegeKeepRetreat", "keep-retreat");
            QueueSpNativeLiveSiegeNonTerminalRetreatAssertions("SpNativeLiveSiegeKeepRetreat");
            QueueSpNativeLiveSiegeCampaignCleanup("SpNativeLiveSiegeKeepRetreat");
        }

        /// <summary>
        /// Checks the ghost party, cleans up host and client encounters, and waits for the merged
        /// siege attacker fixture. It then invokes the attack on the Attacker side and queues the
        /// deployment assertions, which include the client checks only when
        /// includeClientDeploymentAssertions is true.
        /// </summary>
        private void QueueSpNativeLiveSiegeAttackerDeploymentStart(string prefix, AttackerRole engineSeedProfile = AttackerRole.SiegeRegression, string preferredSettlementId = "", bool includeClientDeploymentAssertions = true)
        {
            QueueHostLocal(prefix + "_GhostParty_Exists", new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1, TimeoutSeconds = 10f });
            QueueHostMutation(
                prefix + "_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning host player encounter before live siege fixture");
            QueueRemoteObservation(
                prefix + "_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning client player encounter before live siege fixture");
            QueueMergedSiegeAttackerWaitFixture(prefix, engineSeedProfile, preferredSettlementId);
            QueueSpNativeLiveSiegeInvokeAttack(prefix, BattleSideEnum.Attacker);
            QueueSpNativeLiveSiegeDeploymentRedAssertions(prefix, includeClientDeploymentAssertions);
        }

        /// <summary>
        /// Works like the attacker start, but it waits for the defender fixture and queues a host
        /// defender siege assault map event before invoking the attack on the Defender side.
        /// </summary>
        private void QueueSpNativeLiveSiegeDefenderDeploymentStart(string prefix, AttackerRole engineSeedProfile = AttackerRole.SiegeRegression, string preferredSettlementId = "", bool includeClientDeploymentAssertions = true)
        {
            QueueHostLocal(prefix + "_GhostParty_Exists", new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1, TimeoutSeconds = 10f });
            QueueHostMutation(
                prefix + "_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning host player encounter before defender live siege fixture");
            QueueRemoteObservation(
                prefix + "_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                },
                "cleaning client player encounter before defender live siege fixture");
            QueueMergedSiegeDefenderWaitFixture(prefix, engineSeedProfile, preferredSettlementId);
            // The assault map event is queued before the attack is invoked, so the host already
            // holds it when the defender side starts the mission.
            QueueHostDefenderSiegeAssaultMapEvent(prefix);
            QueueSpNativeLiveSiegeInvokeAttack(prefix, BattleSideEnum.Defender);
            QueueSpNativeLiveSiegeDeploymentRedAssertions(prefix, includeClientDeploymentAssertions);
        }
    }
}
