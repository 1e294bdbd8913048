/*
 * Builds the scripted host-side test suites for shared-army, siege, simulated battle and SP-native
 * battle scenarios by adding steps to the behavior's step queue. Each step either checks a key on
 * the host (QueueHostLocal, QueueHostObservation), makes the host change state
 * (QueueHostMutation), or sends a TestCommandPacket for the client to observe or act on
 * (QueueRemoteObservation). Helper objects such as ArmyMembershipAssertions, SiegeAssertionSteps
 * and ArmyCleanupSteps get a back-reference to this behavior and the shared prefix before their
 * methods are enqueued. Each Build method sets up both sides with fixtures, checks the result,
 * then aborts or cleans up and checks that nothing is left behind.
 */
using System;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the army membership checks for both sides. clientLeads picks which army id the
        /// checks expect: with it true they expect the host main party's StringId, otherwise that
        /// id with "bt_ghost_" in front. Every step id begins with prefix, so one suite can run
        /// this several times under different prefixes without its step names colliding.
        /// </summary>
        private void QueueArmyTogetherMembershipAssertions(string prefix, bool clientLeads)
        {
            // The helper object carries the settings its two observer steps read when they run, so
            // all fields must be set before the delegates are enqueued.
            var assertions = new ArmyMembershipAssertions();
            assertions.UseGhost = clientLeads;
            assertions.Host = this;
            assertions.Prefix = prefix;
            // Method groups are enqueued, not called, so both observations run later from the
            // queue and read whatever the helper holds at that point.
            _steps.Enqueue(assertions.ObserveHostMainArmyLeader);
            _steps.Enqueue(assertions.ObserveHostGhostArmyLeader);

            // The ghost party's army is expected to hold exactly two members at this point.
            QueueHostLocal(prefix + "_HostGhostArmyMemberCount", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_army_member_count",
                ExpectedInt = 2
            });
            // A null MainParty falls back to "player_party". For example, with clientLeads false
            // and a main party id of "player_party", the client is expected to report
            // "bt_ghost_player_party" as its main party's army leader.
            var ownerId = clientLeads
                ? (MobileParty.MainParty?.StringId ?? "player_party")
                : "bt_ghost_" + (MobileParty.MainParty?.StringId ?? "player_party");
            // The 20 s timeout is twice the host-side army timeouts in the cleanup checks below,
            // presumably to cover the round trip to the client.
            QueueRemoteObservation(
                prefix + "_ClientMainArmyLeader",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientMainArmyLeader",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_army_leader_id",
                    ExpectedString = ownerId,
                    TimeoutSeconds = 20f
                },
                "checking client local army leader for " + prefix);
            // Built with the same rule as ownerId, so the client's ghost army and its own main
            // party army must name the same leader.
            var ghostOwnerId = clientLeads
                ? (MobileParty.MainParty?.StringId ?? "player_party")
                : "bt_ghost_" + (MobileParty.MainParty?.StringId ?? "player_party");
            QueueRemoteObservation(
                prefix + "_ClientGhostArmyLeader",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientGhostArmyLeader",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_army_leader_id",
                    ExpectedString = ghostOwnerId,
                    TimeoutSeconds = 20f
                },
                "checking client ghost army leader for " + prefix);
        }

        /// <summary>
        /// Queues the three siege checks in order: the settlement the client's army is besieging,
        /// the state of the client's siege menu, and the settlement the host's ghost is besieging.
        /// Like the membership helper, it is fully set up before its methods are enqueued.
        /// </summary>
        private void QueueArmyTogetherSiegeAssertions(string prefix)
        {
            var assertions = new SiegeAssertionSteps();
            assertions.Host = this;
            assertions.Prefix = prefix;
            _steps.Enqueue(assertions.ObserveClientArmySiegeSettlement);
            _steps.Enqueue(assertions.ObserveClientArmySiegeMenuInvariant);
            _steps.Enqueue(assertions.ObserveHostGhostSiegeSettlement);
        }

        /// <summary>
        /// Checks that both armies are gone on both machines after the scenario. An empty expected
        /// leader id is the value each side must report once its party has left the army. Host
        /// checks wait up to 10 s and client checks up to 20 s.
        /// </summary>
        private void QueueArmyTogetherCleanupAssertions(string prefix)
        {
            QueueHostObservation(prefix + "_HostMainArmyCleared", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_army_leader_id",
                ExpectedString = "",
                TimeoutSeconds = 10f
            });
            QueueHostObservation(prefix + "_HostGhostArmyCleared", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_army_leader_id",
                ExpectedString = "",
                TimeoutSeconds = 10f
            });
            // The client checks are queued after the host checks. Their packets carry their own
            // TestId and Observe mode, which the host-side packets leave to the helpers.
            QueueRemoteObservation(prefix + "_ClientMainArmyCleared", new TestCommandPacket
            {
                TestId = prefix + "_ClientMainArmyCleared",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_army_leader_id",
                ExpectedString = "",
                TimeoutSeconds = 20f
            }, "checking client main party left army for " + prefix);
            QueueRemoteObservation(prefix + "_ClientGhostArmyCleared", new TestCommandPacket
            {
                TestId = prefix + "_ClientGhostArmyCleared",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_army_leader_id",
                ExpectedString = "",
                TimeoutSeconds = 20f
            }, "checking client ghost left army for " + prefix);
        }

        /// <summary>
        /// Only the cleanup delegate is queued here. The actual cleanup runs when the queue reaches
        /// it, using the prefix stored on the helper.
        /// </summary>
        private void QueueCleanupArmyTogetherFixture(string prefix)
        {
            var cleanup = new ArmyCleanupSteps();
            cleanup.Host = this;
            cleanup.Prefix = prefix;
            _steps.Enqueue(cleanup.CleanupArmyTogether);
        }

        /// <summary>
        /// Detaches a party from any party it is attached to and from any besieger camp. Each
        /// assignment sits in its own try block, so if clearing AttachedTo throws, BesiegerCamp is
        /// still cleared. A failure is only logged, with the prefix and the party's StringId, and
        /// never passed to the caller.
        /// </summary>
        private static void ClearArmyTogetherMapStateForTest(MobileParty party, string prefix)
        {
            // A null party is a silent no-op, with nothing logged.
            if (party == null) return;

            try
            {
                party.AttachedTo = null;
            }
            catch (Exception err)
            {
                // GetBaseException logs the innermost error message rather than the wrapper around
                // it.
                DiagnosticLog2.Log("[BT TEST] " + prefix + ": clear AttachedTo failed party=" + party.StringId + ": " + err.GetBaseException().Message);
            }

            try
            {
                party.BesiegerCamp = null;
            }
            catch (Exception err)
            {
                DiagnosticLog2.Log("[BT TEST] " + prefix + ": clear BesiegerCamp failed party=" + party.StringId + ": " + err.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Host-only smoke suite around the simulated bandit battle. It first checks the
        /// preconditions (the ghost party exists and no encounter is active). It then runs the
        /// shared battle sequence under the "SimBattle" prefix and checks the cleanup results
        /// afterward.
        /// </summary>
        private void BuildSimBattleSmokeSuite()
        {
            QueueHostLocal("SimBattle_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });

            QueueHostLocal("SimBattle_NoEncounterAtStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });

            // The battle sequence goes between the start and end checks, so the three checks after
            // it test the state that the simulated battle and its cleanup leave behind.
            QueueSimulatedBanditBattleSmoke("SimBattle");

            QueueHostLocal("SimBattle_NoMapEventAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });

            // Expects zero pending out-of-order battle lifecycle items, i.e. nothing from the
            // battle is still waiting to be processed when the suite ends.
            QueueHostLocal("SimBattle_BattleLifecycle_NoPendingAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_out_of_order_pending",
                ExpectedInt = 0
            });

            // Checks time_control_mode against an expected integer value to confirm the host
            // campaign can be played again after cleanup.
            QueueHostLocal("SimBattle_HostPlayableAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "time_control_mode",
                ExpectedInt = 1
            });
        }

        /// <summary>
        /// Client-focused suite. It confirms the client starts with no encounter and no map event,
        /// then checks the mission-end suppression state. Next it makes the client create a stale
        /// PlayerEncounter, runs the shadow-entry setup against it, and finally cleans the client's
        /// encounter state. Only the ghost-existence check runs on the host.
        /// </summary>
        private void BuildSpNativeClientStaleEncounterSmokeSuite()
        {
            QueueHostLocal("SpNativeStaleEncounter_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });

            // Both start checks use Observe with 8 s timeouts. If either fails, the hazard steps
            // below would start from a dirty client state.
            QueueRemoteObservation("SpNativeStaleEncounter_ClientNoEncounterAtStart", new TestCommandPacket
            {
                TestId = "SpNativeStaleEncounter_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client starts without a player encounter");

            QueueRemoteObservation("SpNativeStaleEncounter_ClientNoMapEventAtStart", new TestCommandPacket
            {
                TestId = "SpNativeStaleEncounter_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client starts without a player map event");

            // Observed before the hazard is created, so the suppression state is tested in
            // isolation from the stale encounter.
            QueueRemoteObservation("SpNativeClientMissionEnd_SuppressesBeforeHostResult", new TestCommandPacket
            {
                TestId = "SpNativeClientMissionEnd_SuppressesBeforeHostResult",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_client_mission_end_suppression",
                ExpectedInt = 1,
                TimeoutSeconds = 8f
            }, "checking SP-native client mission-end suppression state machine");

            // MutateAndPush makes the client change its own state and report back, unlike Observe,
            // which only reads a value. The 20 s timeout allows for the client building the
            // fixture.
            QueueRemoteObservation("SpNativeStaleEncounter_CreateClientHazard", new TestCommandPacket
            {
                TestId = "SpNativeStaleEncounter_CreateClientHazard",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_stale_playerencounter_fixture",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "creating client stale PlayerEncounter hazard");

            // Must follow the hazard step. The probe runs the shadow-entry setup while the stale
            // encounter from the previous step still exists and expects a success value of 1.
            QueueRemoteObservation("SpNativeStaleEncounter_ShadowEntryClearsHazard", new TestCommandPacket
            {
                TestId = "SpNativeStaleEncounter_ShadowEntryClearsHazard",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_shadow_entry_cleanup_probe",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "running SP-native client shadow-entry setup against the stale encounter");

            // The cleanup packet sets ExpectedString instead of ExpectedInt, matching the other
            // cleanup_player_map_event steps in this file.
            QueueRemoteObservation("SpNativeStaleEncounter_ClientCleanup", new TestCommandPacket
            {
                TestId = "SpNativeStaleEncounter_ClientCleanup",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 8f
            }, "cleaning client player encounter state");
        }

        /// <summary>
        /// Suite for the client's SP-native reward screen. It checks clean start states on both
        /// sides. Then it opens a packet-owned party loot screen on the client, selects rewards
        /// through the native transfer commands, and closes the screen with Done. Last, it checks
        /// that only the selected rewards were kept and that no encounter or map event is left.
        /// </summary>
        private void BuildSpNativeRewardReconciliationSmokeSuite()
        {
            // Unlike the other suites' opening checks, this host check sets a 10 s timeout.
            QueueHostLocal("SpNativeRewardReconciliation_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });

            QueueHostLocal("SpNativeRewardReconciliation_HostNoEncounterAtStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            });

            QueueRemoteObservation("SpNativeRewardReconciliation_ClientNoEncounterAtStart", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client starts without a player encounter");

            QueueRemoteObservation("SpNativeRewardReconciliation_ClientNoMapEventAtStart", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client starts without a player map event");

            // Opens the loot screen from a fixture request; later steps in this suite act on this
            // screen, so it must succeed first.
            QueueRemoteObservation("SpNativeRewardReconciliation_ClientOpensPacketOwnedPartyLoot", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientOpensPacketOwnedPartyLoot",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_reward_reconciliation_fixture",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "opening client SP-native packet-owned reward party loot screen");

            // Selects one rescued member and one prisoner, using the native party-screen transfer
            // commands rather than editing the roster directly.
            QueueRemoteObservation("SpNativeRewardReconciliation_ClientNativePartyScreenSelectsRewards", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientNativePartyScreenSelectsRewards",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_reward_reconciliation_transfer_selection",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "selecting one rescued member and one prisoner through native party-screen transfer commands");

            // Closing through the native Done path is what commits the selection, so the final
            // count check comes after this step.
            QueueRemoteObservation("SpNativeRewardReconciliation_ClientClosesPartyLoot", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientClosesPartyLoot",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_close_party_loot_screen",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "closing client packet-owned SP-native party loot screen through native Done");

            // The final check passes with a value of 1 only if the kept counts match the selection
            // made two steps earlier.
            QueueRemoteObservation("SpNativeRewardReconciliation_ClientFinalChosenCountsPersist", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientFinalChosenCountsPersist",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_reward_reconciliation_final_counts",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "checking only the selected regular member/prisoner rewards persisted");

            // The end checks repeat the start checks, confirming that the reward flow did not
            // leave an encounter or map event on the client.
            QueueRemoteObservation("SpNativeRewardReconciliation_ClientNoEncounterAtEnd", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientNoEncounterAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client has no player encounter after reward smoke");

            QueueRemoteObservation("SpNativeRewardReconciliation_ClientNoMapEventAtEnd", new TestCommandPacket
            {
                TestId = "SpNativeRewardReconciliation_ClientNoMapEventAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "checking client has no player map event after reward smoke");
        }
        /// <summary>
        /// Drives one live SP-native merged battle with a given number of companions and regular
        /// troops per side. It cleans up both sides, builds the fixtures, sets up and starts the
        /// encounter, and checks that the spawned composition matches the expected signatures on
        /// host and client. It then checks companion identity on the client, aborts the battle, and
        /// checks that cleanup left both scenes inactive and the client's clan unchanged.
        /// </summary>
        private void BuildSpNativeLiveMergedBattleCompositionSmokeSuite(
            int hostCompanions,
            int clientCompanions,
            int hostRegularTroops,
            int clientRegularTroops)
        {
            // With hostCompanions 2 and clientCompanions 1, the prefix is
            // "SpNativeLiveComposition_H2C1".
            var prefix = string.Format("SpNativeLiveComposition_H{0}C{1}", hostCompanions, clientCompanions);
            // The troop suffix is added only when either troop count is positive. With 3 host and
            // 0 client troops, the prefix becomes "SpNativeLiveComposition_H2C1T3_0". Negative
            // counts go into the name as given.
            if (hostRegularTroops > 0 || clientRegularTroops > 0)
            {
                prefix += string.Format("T{0}_{1}", hostRegularTroops, clientRegularTroops);
            }

            // Negative inputs are clamped to zero, and one extra agent is always counted beyond
            // companions and troops. For example, 2 companions and 3 troops give 1 + 2 + 3 = 6.
            var expectedHostSpawnCount = 1 + Math.Max(0, hostCompanions) + Math.Max(0, hostRegularTroops);
            var expectedClientSpawnCount = 1 + Math.Max(0, clientCompanions) + Math.Max(0, clientRegularTroops);
            // A signature has the form "total|non-troop": the full spawn count, a bar, then the
            // same base count of one plus companions, without regular troops. The example above
            // gives "6|3", and a client with 1 companion and no troops gives "2|2".
            // InvariantCulture keeps the digits independent of the machine's locale.
            var expectedHostSpawnSignature = expectedHostSpawnCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + (1 + Math.Max(0, hostCompanions)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var expectedClientSpawnSignature = expectedClientSpawnCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + (1 + Math.Max(0, clientCompanions)).ToString(System.Globalization.CultureInfo.InvariantCulture);

            QueueHostLocal(prefix + "_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });

            // Both sides clean their player map event before any fixture is built, so leftovers
            // from an earlier suite cannot affect the encounter setup.
            QueueHostMutation(prefix + "_HostCleanupStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter before live battle fixture");

            QueueRemoteObservation(prefix + "_ClientCleanupStart", new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter before live battle fixture");

            // Companion fixtures come before troop fixtures. The 3 s delay afterward gives the
            // roster changes time to reach the other side before the encounter is set up.
            QueueSpNativeLiveCompanionFixture(prefix, hostCompanions, clientCompanions);
            QueueSpNativeLiveRegularTroopFixture(prefix, hostRegularTroops, clientRegularTroops);
            QueueDelayPass(prefix + "_RosterSyncWait", 3f);

            // The encounter is set up, then the client merges before the encounter starts. The
            // host check then accepts the client either still pending or already merged, waiting
            // up to 15 s.
            QueueSpNativeLiveEncounterSetup(prefix, false);
            QueueSpNativeLiveClientPreEncounterMerge(prefix);
            QueueHostObservation(prefix + "_HostPendingOrMergedGhost", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_pending_or_merged_client",
                ExpectedInt = 1,
                TimeoutSeconds = 15f
            });

            // The extra 6 s wait before the attack is added only when the client brings
            // companions; with none, the attack follows right away.
            if (clientCompanions > 0)
            {
                QueueDelayPass(prefix + "_PreAttackClientCompanionTimingWindow", 6f);
            }

            // After the attack is invoked, both host and client must report an active scene within
            // 45 s, the longest scene wait in this suite.
            QueueSpNativeLiveInvokeAttack(prefix);
            QueueHostObservation(prefix + "_HostSceneActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });
            QueueRemoteObservation(prefix + "_ClientSceneActive", new TestCommandPacket
            {
                TestId = prefix + "_ClientSceneActive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            }, "checking client entered SP-native battle mission");

            // The screenshot marker is followed by a 4 s pause, so a capture can happen before the
            // composition checks begin.
            QueueScreenshotMarker(prefix + "_SceneEnteredScreenshotMarker", "spnative-live-scene-entered");
            QueueDelayPass(prefix + "_SceneEnteredScreenshotWindow", 4f);

            QueueHostObservation(prefix + "_HostPreflightComposition", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_preflight_composition",
                ExpectedInt = 1,
                TimeoutSeconds = 15f
            });

            // Both signatures go to the host: the host's own in ExpectedString and the client's in
            // AuxValue. The 60 s timeout allows for agents still spawning.
            QueueHostObservation(prefix + "_HostSpawnComposition", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_spawn_composition",
                ExpectedInt = 1,
                ExpectedString = expectedHostSpawnSignature,
                AuxValue = expectedClientSpawnSignature,
                TimeoutSeconds = 60f
            });

            // The client is given the same signature pair as the host. It must map the host's
            // composition to the same counts rather than report its own fixture.
            QueueRemoteObservation(prefix + "_ClientSpawnComposition", new TestCommandPacket
            {
                TestId = prefix + "_ClientSpawnComposition",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_spawn_composition",
                ExpectedInt = 1,
                ExpectedString = expectedHostSpawnSignature,
                AuxValue = expectedClientSpawnSignature,
                TimeoutSeconds = 60f
            }, "checking client mapped the host-authored battle composition");

            // These four checks cover the client's own companions: the agent count and the count
            // of distinct hero ids must both equal clientCompanions. The raw display name and
            // duplicate character id counts must be zero.
            QueueRemoteObservation(prefix + "_ClientOwnedCompanionAgentCount", new TestCommandPacket
            {
                TestId = prefix + "_ClientOwnedCompanionAgentCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_owned_companion_agent_count",
                ExpectedInt = clientCompanions,
                TimeoutSeconds = 15f
            }, "checking client-owned companion agent count in SP-native battle");

            QueueRemoteObservation(prefix + "_ClientOwnedCompanionDistinctHeroIds", new TestCommandPacket
            {
                TestId = prefix + "_ClientOwnedCompanionDistinctHeroIds",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_owned_companion_distinct_hero_count",
                ExpectedInt = clientCompanions,
                TimeoutSeconds = 15f
            }, "checking client-owned companion identities are distinct");

            QueueRemoteObservation(prefix + "_ClientOwnedCompanionNoRawDisplayNames", new TestCommandPacket
            {
                TestId = prefix + "_ClientOwnedCompanionNoRawDisplayNames",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_owned_companion_raw_display_name_count",
                ExpectedInt = 0,
                TimeoutSeconds = 15f
            }, "checking client-owned companions do not expose raw CharacterObject names");

            QueueRemoteObservation(prefix + "_ClientOwnedCompanionNoDuplicateCharacterIds", new TestCommandPacket
            {
                TestId = prefix + "_ClientOwnedCompanionNoDuplicateCharacterIds",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_client_owned_companion_duplicate_character_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 15f
            }, "checking client-owned companions do not duplicate local character ids");

            // "At least" allows the client clan to have more companions than the fixture added, as
            // long as the fixture minimum holds.
            QueueRemoteObservation(prefix + "_ClientCompanionCountAfterSpawn", new TestCommandPacket
            {
                TestId = prefix + "_ClientCompanionCountAfterSpawn",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = clientCompanions,
                TimeoutSeconds = 15f
            }, "checking deterministic client companion fixture minimum after spawn");

            // Only two host companion names are defined, which caps the name checks in the loop at
            // the end of this method.
            var hostCompanionNames = new[]
            {
                SpNativeLiveHostCompanion1Name,
                SpNativeLiveHostCompanion2Name
            };

            // These host-owned companion checks are still sent to the client, which checks its
            // mirrors of the host's companions against hostCompanions and for zero raw names or
            // duplicate ids.
            QueueRemoteObservation(prefix + "_HostOwnedCompanionAgentCount", new TestCommandPacket
            {
                TestId = prefix + "_HostOwnedCompanionAgentCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_owned_companion_agent_count",
                ExpectedInt = hostCompanions,
                TimeoutSeconds = 15f
            }, "checking host-owned companion agent count on the client");

            QueueRemoteObservation(prefix + "_HostOwnedCompanionDistinctHeroIds", new TestCommandPacket
            {
                TestId = prefix + "_HostOwnedCompanionDistinctHeroIds",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_owned_companion_distinct_hero_count",
                ExpectedInt = hostCompanions,
                TimeoutSeconds = 15f
            }, "checking host-owned companion identities are distinct on the client");

            QueueRemoteObservation(prefix + "_HostOwnedCompanionNoRawDisplayNames", new TestCommandPacket
            {
                TestId = prefix + "_HostOwnedCompanionNoRawDisplayNames",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_owned_companion_raw_display_name_count",
                ExpectedInt = 0,
                TimeoutSeconds = 15f
            }, "checking host-owned companion mirrors do not expose raw CharacterObject names");

            QueueRemoteObservation(prefix + "_HostOwnedCompanionNoDuplicateCharacterIds", new TestCommandPacket
            {
                TestId = prefix + "_HostOwnedCompanionNoDuplicateCharacterIds",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_host_owned_companion_duplicate_character_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 15f
            }, "checking host-owned companion mirrors do not duplicate local character ids");

            // Both guard checks wait only 5 s. The host must report that no battle result arrived
            // early (1) and that there are no invalid host spawn counts (0).
            QueueHostObservation(prefix + "_NoEarlyResult", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_no_early_result",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            QueueHostObservation(prefix + "_InvalidHostSpawnCountZero", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_invalid_host_spawn_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });

            // An 8 s window after the marker keeps the battle running for a capture before the
            // abort.
            QueueScreenshotMarker(prefix + "_ScreenshotMarker", "spnative-live-composition-ready");
            QueueDelayPass(prefix + "_ScreenshotWindow", 8f);

            // The battle is aborted rather than fought out, because this suite only checks the
            // composition.
            QueueHostMutation(prefix + "_HostAbortLiveBattle", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_abort",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "aborting SP-native live battle after composition proof");

            // Cleanup again runs host first, then client, mirroring the start of the suite, before
            // the checks that each scene has become inactive.
            QueueHostMutation(prefix + "_HostCleanupEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter after live battle fixture");

            QueueRemoteObservation(prefix + "_ClientCleanupEnd", new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupEnd",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter after live battle fixture");

            QueueHostObservation(prefix + "_HostSceneInactiveAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            });

            QueueRemoteObservation(prefix + "_ClientSceneInactiveAfterCleanup", new TestCommandPacket
            {
                TestId = prefix + "_ClientSceneInactiveAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            }, "checking client left SP-native battle mission after cleanup");

            // Repeats the post-spawn minimum check after cleanup to show that the cleanup did not
            // remove the client's companions.
            QueueRemoteObservation(prefix + "_ClientCompanionCountAfterCleanup", new TestCommandPacket
            {
                TestId = prefix + "_ClientCompanionCountAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = clientCompanions,
                TimeoutSeconds = 10f
            }, "checking deterministic client companion fixture minimum after SP-native cleanup");

            // Loops over min(hostCompanions, 2) names. With 3 host companions only two names are
            // checked, and with 0 none are.
            for (var i = 0; i < Math.Min(hostCompanions, hostCompanionNames.Length); i++)
            {
                // Each check expects zero companions in the client's clan with that host
                // companion's name. The step number is 1-based, so step names end in 1 and 2.
                QueueRemoteObservation(prefix + "_ClientNoHostClanCompanionPollutionAfterCleanup" + (i + 1), new TestCommandPacket
                {
                    TestId = prefix + "_ClientNoHostClanCompanionPollutionAfterCleanup" + (i + 1),
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = hostCompanionNames[i],
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                }, "checking host companion fixture did not pollute client clan after cleanup");
            }
        }
    }
}
