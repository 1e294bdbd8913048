/*
 * Builds ordered test scripts for co-op smoke suites that cover client village raids, raid
 * defense, several siege scenarios, settlement takeover and companion asset disbanding. Each Build
 * method schedules its checks through shared Queue helpers that feed the behavior's _steps
 * collection, so the call order inside a method is the order in which the checks are scheduled.
 * Most suites open with the same host preconditions (a ghost party exists, there is no player
 * encounter and no main-party map event), then run setup actions, host-side and client-side
 * observations, and end with cleanup checks. The small Queue helpers at the middle of the file
 * wrap step objects that carry a prefix and a back-reference to this behavior, then enqueue one of
 * their execute methods.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace BannerlordTogether.Testing {
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Scripts a full client raid lifecycle. It checks a clean start on both machines, selects
        /// a target, prepares war, starts the raid, and confirms the raid on the client and its
        /// mirrors on the host. It then re-checks after a stability window, stops the raid, and
        /// confirms cleanup on both sides.
        /// </summary>
        private void BuildVillageRaidClientSmokeSuite()
        {
            // These three host preconditions carry no TimeoutSeconds, unlike the later
            // observations, so they describe the state expected at the moment the suite starts.
            QueueHostLocal("VillageRaidClient_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("VillageRaidClient_HostNoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("VillageRaidClient_HostNoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Remote observation packets repeat the test id in TestId and set Mode to Observe
            // explicitly, while host observations below leave both unset. Each TestId here matches
            // the first argument string exactly.
            QueueRemoteObservation("VillageRaidClient_ClientNoEncounterAtStart", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without active encounter before village raid");
            QueueRemoteObservation("VillageRaidClient_ClientNoMapEventAtStart", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without map event before village raid");
            // The order matters. The target has to be chosen before war is prepared and the raid
            // is started, and all three steps get the same "VillageRaidClient" prefix.
            QueueSelectVillageRaidClientSmokeTarget("VillageRaidClient");
            QueuePrepareVillageRaidClientSmokeWar("VillageRaidClient");
            QueueStartClientVillageRaid("VillageRaidClient");
            // The expected value is the marker "__dynamic__" rather than a concrete settlement id.
            // This suite never hardcodes the raided village; it is picked by the select step
            // queued above.
            QueueRemoteObservation("VillageRaidClient_ClientLocalRaidActive", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientLocalRaidActive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 10f
            }, "waiting for client local village raid");
            // The host-side raid checks allow 15 seconds against the client's 10, which leaves
            // room for the raid state to propagate from the client to the host.
            QueueHostObservation("VillageRaidClient_HostRemoteClientRaidActive", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "host_remote_client_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 15f
            });
            // This is a second host view of the same raid, checked through the ghost party key
            // rather than the remote-client key. Both must report a raid before the stability
            // window begins.
            QueueHostObservation("VillageRaidClient_HostGhostRaidMirrorActive", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 15f
            });
            // After a fixed 5-second pause, the client raid and the host ghost mirror are both
            // checked again with short 5-second timeouts. This catches a raid that started but was
            // torn down shortly afterward.
            QueueDelayPass("VillageRaidClient_RaidStabilityWindow", 5f);
            QueueRemoteObservation("VillageRaidClient_ClientLocalRaidStillActive", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientLocalRaidStillActive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 5f
            }, "checking client village raid survived the stability window");
            QueueHostObservation("VillageRaidClient_HostGhostRaidMirrorStillActive", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 5f
            });
            // Cleanup starts here. Every observation after this point expects the raid keys to
            // read as an empty string and the map event flag to read 0.
            QueueStopClientVillageRaid("VillageRaidClient");
            // Each raid key that earlier expected "__dynamic__" is now expected to be "", on the
            // client first and then on both host keys, each with up to 15 seconds.
            QueueRemoteObservation("VillageRaidClient_ClientNoRaidAfterCleanup", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientNoRaidAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            }, "waiting for client village raid cleanup");
            QueueHostObservation("VillageRaidClient_HostRemoteClientRaidCleared", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "host_remote_client_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            });
            QueueHostObservation("VillageRaidClient_HostGhostRaidMirrorCleared", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            });
            // The map event check comes after the raid keys are cleared, so it verifies that
            // stopping the raid also ends the client's main-party map event.
            QueueRemoteObservation("VillageRaidClient_ClientNoMapEventAfterCleanup", new TestCommandPacket {
                TestId = "VillageRaidClient_ClientNoMapEventAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            }, "checking client map event cleared after village raid cleanup");
            // Unlike the start-of-suite host checks, this one has a 10-second timeout, so the host
            // map event may take time to clear after the raid stops.
            QueueHostLocal("VillageRaidClient_HostNoMapEventAfterCleanup", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            });
        }
        /// <summary>
        /// Mirrors the raid-client suite, but the client defends instead of attacking. No war
        /// preparation step is queued, and extra checks confirm that the client's side and the
        /// host's recorded role both read "Defender".
        /// </summary>
        private void BuildVillageRaidDefenseClientSmokeSuite()
        {
            QueueHostLocal("VillageRaidDefenseClient_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("VillageRaidDefenseClient_HostNoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("VillageRaidDefenseClient_HostNoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation("VillageRaidDefenseClient_ClientNoEncounterAtStart", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without active encounter before village raid defense");
            QueueRemoteObservation("VillageRaidDefenseClient_ClientNoMapEventAtStart", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without map event before village raid defense");
            // Reuses the raid-client target selection under the "VillageRaidDefenseClient" prefix.
            // The defense start step follows directly, with no war-preparation step in between.
            QueueSelectVillageRaidClientSmokeTarget("VillageRaidDefenseClient");
            QueueStartClientVillageRaidDefense("VillageRaidDefenseClient");
            QueueRemoteObservation("VillageRaidDefenseClient_ClientLocalRaidActive", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientLocalRaidActive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 10f
            }, "waiting for client local village raid defense map event");
            // A raid being present is not enough here. The client's side in that raid must read
            // exactly "Defender" within 10 seconds.
            QueueRemoteObservation("VillageRaidDefenseClient_ClientMainPartyDefenderSide", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientMainPartyDefenderSide",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_side",
                ExpectedString = "Defender",
                TimeoutSeconds = 10f
            }, "checking client main party is defending the village raid");
            QueueHostObservation("VillageRaidDefenseClient_HostRemoteClientRaidDefenseActive", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "host_remote_client_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 15f
            });
            // The host must independently record the remote client's role as "Defender", so a raid
            // mirrored with the wrong side fails even when the settlement key matches.
            QueueHostObservation("VillageRaidDefenseClient_HostRemoteClientRaidRoleDefender", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "host_remote_client_raid_role",
                ExpectedString = "Defender",
                TimeoutSeconds = 15f
            });
            QueueHostObservation("VillageRaidDefenseClient_HostGhostRaidDefenseMirrorActive", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_raid_settlement_id",
                ExpectedString = "__dynamic__",
                TimeoutSeconds = 15f
            });
            // After the pause, only the client's defender side is re-checked. The host keys are
            // not observed again until cleanup.
            QueueDelayPass("VillageRaidDefenseClient_DefenseStabilityWindow", 5f);
            QueueRemoteObservation("VillageRaidDefenseClient_ClientStillDefendingRaid", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientStillDefendingRaid",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_side",
                ExpectedString = "Defender",
                TimeoutSeconds = 5f
            }, "checking client raid defense survived the stability window");
            // The defense suite shares the raid-client stop helper, so the same stop step ends
            // both attacking and defending raids.
            QueueStopClientVillageRaid("VillageRaidDefenseClient");
            QueueRemoteObservation("VillageRaidDefenseClient_ClientNoRaidAfterCleanup", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientNoRaidAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_village_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            }, "waiting for client raid defense cleanup");
            QueueHostObservation("VillageRaidDefenseClient_HostRemoteClientRaidDefenseCleared", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "host_remote_client_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            });
            QueueHostObservation("VillageRaidDefenseClient_HostGhostRaidDefenseMirrorCleared", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_raid_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 15f
            });
            QueueRemoteObservation("VillageRaidDefenseClient_ClientNoMapEventAfterCleanup", new TestCommandPacket {
                TestId = "VillageRaidDefenseClient_ClientNoMapEventAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            }, "checking client map event cleared after village raid defense cleanup");
            QueueHostLocal("VillageRaidDefenseClient_HostNoMapEventAfterCleanup", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            });
        }
        /// <summary>
        /// Creates a fresh step object for each call. The prefix and owner are stored on it before
        /// its execute method is queued, so two suites that both use this helper do not share step
        /// state.
        /// </summary>
        private void QueueSelectVillageRaidClientSmokeTarget(string prefix)
        {
            SelectVillageRaidTargetStep step = new SelectVillageRaidTargetStep();
            step.Prefix = prefix;
            step.Owner = this;
            // Enqueuing the method group binds the delegate to this specific step instance, which
            // keeps Prefix and Owner available when the step runs later.
            _steps.Enqueue(step.ExecuteSelectVillageRaidTarget);
        }
        /// <summary>
        /// The field assignment order here differs from the sibling helpers, but both fields are
        /// set before the delegate is enqueued, which is all the step needs.
        /// </summary>
        private void QueuePrepareVillageRaidClientSmokeWar(string prefix)
        {
            PrepareVillageRaidWarStep step = new PrepareVillageRaidWarStep();
            step.Owner = this;
            step.Prefix = prefix;
            _steps.Enqueue(step.ExecuteRequestWarFixture);
        }
        /// <summary>
        /// The raid-start and raid-defense-start helpers follow the same pattern with different
        /// step types. The suite's choice between them is the only thing that decides whether the
        /// client attacks or defends.
        /// </summary>
        private void QueueStartClientVillageRaid(string prefix)
        {
            StartClientVillageRaidStep step = new StartClientVillageRaidStep();
            step.Prefix = prefix;
            step.Owner = this;
            _steps.Enqueue(step.ExecuteStartVillageRaid);
        }
        private void QueueStartClientVillageRaidDefense(string prefix)
        {
            StartClientVillageRaidDefenseStep step = new StartClientVillageRaidDefenseStep();
            step.Prefix = prefix;
            step.Owner = this;
            _steps.Enqueue(step.ExecuteStartVillageRaidDefense);
        }
        /// <summary>
        /// Used by both village raid suites, with the caller's prefix passed through unchanged.
        /// </summary>
        private void QueueStopClientVillageRaid(string prefix)
        {
            StopClientVillageRaidStep step = new StopClientVillageRaidStep();
            step.Prefix = prefix;
            step.Owner = this;
            _steps.Enqueue(step.ExecuteStopVillageRaid);
        }
        /// <summary>
        /// After the shared host preconditions, two sally-out lifecycles run back to back: a
        /// host-attacker variant and then a ghost-targeted client variant. The second starts only
        /// after everything the first one queued.
        /// </summary>
        private void BuildSiegeSallyOutSmokeSuite()
        {
            QueueHostLocal("SiegeSallyOut_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeSallyOut_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeSallyOut_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });

            QueueHostAttackerSallyOutLifecycle();
            QueueGhostTargetedClientSallyOutLifecycle();
        }
        /// <summary>
        /// Runs the three host preconditions and then one live-assault scenario, which is
        /// configured through the arguments on the final call.
        /// </summary>
        private void BuildSiegeLiveAssaultSmokeSuite()
        {
            QueueHostLocal("SiegeLiveAssault_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeLiveAssault_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeLiveAssault_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Passes the "SiegeLiveAssault" prefix, BattleSideEnum.Attacker, true and the outcome
            // label "AttackerWin" to the shared live-assault helper.
            QueueHostCommandedMergedLiveAssaultAttackerWin("SiegeLiveAssault", BattleSideEnum.Attacker, true, "AttackerWin");
        }
        /// <summary>
        /// Same precondition block as the other siege suites, followed by a single passive-wait
        /// soak scenario under its own prefix.
        /// </summary>
        private void BuildSiegeMergedAttackerPassiveWaitSoakSmokeSuite()
        {
            QueueHostLocal("SiegeMergedAttackerPassiveWait_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeMergedAttackerPassiveWait_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeMergedAttackerPassiveWait_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostCommandedMergedAttackerPassiveWaitSoak("SiegeMergedAttackerPassiveWait");
        }
        /// <summary>
        /// Same precondition block, followed by a participant-retry scenario for a merged attacker
        /// joining a siege.
        /// </summary>
        private void BuildSiegeJoinParticipantRetrySmokeSuite()
        {
            QueueHostLocal("SiegeJoinParticipantRetry_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeJoinParticipantRetry_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeJoinParticipantRetry_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostCommandedMergedAttackerParticipantRetry("SiegeJoinParticipantRetry");
        }
        /// <summary>
        /// Uses the same host-commanded live-assault helper as the basic suite, but with a losing
        /// setup. The "SiegeLiveAssaultLoss" prefix, BattleSideEnum.Defender, false and
        /// "DefenderWin" produce the opposite outcome. Three more siege scenarios are then queued
        /// after it in a fixed order.
        /// </summary>
        private void BuildSiegeLiveAssaultExtendedSmokeSuite()
        {
            QueueHostLocal("SiegeLiveAssaultExtended_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeLiveAssaultExtended_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeLiveAssaultExtended_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });

            QueueHostCommandedMergedLiveAssaultAttackerWin("SiegeLiveAssaultLoss", BattleSideEnum.Defender, false, "DefenderWin");
            QueueAiLedMergedLiveAssaultAttackerWin();
            QueueMergedDefenderLiveAssaultDefenderWin();
            QueueSiegeOutsideInterruptionSmoke();
        }
        /// <summary>
        /// Same precondition block, then a single takeover scenario about carrying over side
        /// selection.
        /// </summary>
        private void BuildSiegeTakeoverSmokeSuite()
        {
            QueueHostLocal("SiegeTakeover_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueHostLocal("SiegeTakeover_NoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeTakeover_NoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });

            QueueSettlementTakeoverCarryOverSideSelection();
        }
        /// <summary>
        /// Runs a war-party disband chain and then a caravan disband chain. Each chain creates a
        /// fixture, waits for the client mirror, checks bindings and finance, then mutates and
        /// waits for the mirror to disappear. A delayed final sweep follows, along with
        /// end-of-suite encounter and map-event checks. Unlike the other suites, the encounter and
        /// map-event checks come at the end instead of the start.
        /// </summary>
        private void BuildCompanionAssetDisbandSmokeSuite()
        {
            QueueHostLocal("CompanionAssetDisband_GhostParty_Exists", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueCreateClientWarPartyDisbandFixture();
            // A client mirror count of 1 means the war-party fixture has reached the client. The
            // later calls on this helper expect 0.
            QueueClientWarPartyRemoteObservation("CompanionAssetDisband_ClientMirrorCreated", 1, 20f);
            QueueClientWarPartyBindingObservations();
            QueueClientWarPartyFinanceObservation("CompanionAssetDisband_ClientWarPartyFinanceCached", 20f);
            QueueClientWarPartyIncomeSnapshotFixture();
            // The income observations form a sequence. The first expects 500 with false as its
            // third argument, then a delta fixture runs. Next a pending value of 333 is expected,
            // and then 0 on the same pending form within 5 seconds, so the pending amount has to
            // be consumed between those two checks.
            QueueClientWarPartyFinanceIncomeObservation("CompanionAssetDisband_ClientWarPartyIncomeSnapshot", 500, false, 20f);
            QueueClientWarPartyIncomeDeltaFixture();
            QueueClientWarPartyFinanceIncomeObservation("CompanionAssetDisband_ClientWarPartyPendingIncome", 333, true, 20f);
            QueueClientWarPartyFinanceIncomeObservation("CompanionAssetDisband_ClientWarPartyPendingIncomeConsumed", 0, true, 5f);
            // The disband mutation is queued with a null argument. It only runs after the pending
            // income has been observed as consumed.
            QueueClientWarPartyDisbandMutation(null);
            QueueClientWarPartyRemoteObservation("CompanionAssetDisband_ClientMirrorRemoved", 0, 20f);
            // The caravan chain starts only after the war-party mirror is confirmed removed. It
            // repeats the create, mirror, binding, finance, disband and removed steps, but without
            // income checks.
            QueueCreateClientCaravanDisbandFixture();
            QueueClientCaravanRemoteObservation("CompanionAssetDisband_ClientCaravanMirrorCreated", 1, 20f);
            QueueClientCaravanBindingObservations();
            QueueClientCaravanFinanceObservation("CompanionAssetDisband_ClientCaravanFinanceCached", 20f);
            QueueClientCaravanDisbandMutation(null);
            QueueClientCaravanRemoteObservation("CompanionAssetDisband_ClientCaravanMirrorRemoved", 0, 20f);

            // A 12-second wait precedes the final sweep. Each removal is then re-checked on both
            // host and client with short 5-second timeouts, which catches assets that reappear
            // after they were first removed.
            QueueDelay("CompanionAssetDisband_PostMutationObservation", 12f);
            QueueClientWarPartyHostObservation("CompanionAssetDisband_PostObservation_HostRemoved", 0, 5f);
            QueueClientWarPartyRemoteObservation("CompanionAssetDisband_PostObservation_ClientRemoved", 0, 5f);
            QueueClientCaravanHostObservation("CompanionAssetDisband_PostObservation_HostCaravanRemoved", 0, 5f);
            QueueClientCaravanRemoteObservation("CompanionAssetDisband_PostObservation_ClientCaravanRemoved", 0, 5f);
            // The closing checks confirm that neither the host nor the client is left with an
            // active encounter or main-party map event after both disbands.
            QueueHostLocal("CompanionAssetDisband_NoEncounterAtEnd", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("CompanionAssetDisband_NoMapEventAtEnd", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation("CompanionAssetDisband_ClientNoEncounterAtEnd", new TestCommandPacket {
                TestId = "CompanionAssetDisband_ClientNoEncounterAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client encounter cleanup");
            QueueRemoteObservation("CompanionAssetDisband_ClientNoMapEventAtEnd", new TestCommandPacket {
                TestId = "CompanionAssetDisband_ClientNoMapEventAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client map-event cleanup");
        }
    }
}
