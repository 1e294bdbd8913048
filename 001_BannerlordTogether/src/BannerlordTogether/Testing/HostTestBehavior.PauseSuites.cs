/*
 * Builds host-driven end-to-end test suites by appending delegate steps to the shared _steps
 * queue. Nothing runs at build time; each delegate runs only when the queue reaches it. The siege
 * suite starts a siege on a fortification fixture on the host, has the client join and leave it
 * through pushed commands, and checks that both the client's main party and the host's ghost party
 * mirror each change. It then ends that siege and repeats the scenario, this time with the host
 * lifting the siege while the client is still attached. The pause suites pause the host with a
 * realtime countdown armed and watch the client see the pause and become playable again. The other
 * suites wrap a single probe, or a party-sync sequence, between Harmony bootstrap checks, a
 * ghost-party existence check and shared clan no-encounter assertions.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Diagnostics;
using TestCommands;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.PrefabSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the join/leave siege scenario as a fixed sequence. Every step below is appended
        /// to _steps in this order and runs later, including those added by
        /// QueueHostLiftWhileClientAttachedSiege at the end. Because of that,
        /// _cachedSiegeSmokeTarget is read when each delegate runs, not when it is queued.
        /// </summary>
        private void QueueClientJoinLeaveMirroredSiege()
        {
            _steps.Enqueue(delegate
            {
                // Looks up a fixture with an empty string argument. A null result, or a failed
                // resolve into a settlement and a mobile party, both lead to a recorded skip
                // rather than a failure.
                SiegeSmokeTarget siegeStateSmokeTarget = GetSiegeStateSmokeTarget("");
                if (siegeStateSmokeTarget == null || !TryResolveSiegeStateSmokeTarget(siegeStateSmokeTarget, out var settlement, out var mobileParty))
                {
                    // The skip path calls RunNextStep directly and returns, so the code below that
                    // needs settlement and mobileParty is never reached.
                    RecordSkip("SiegeState_ClientJoin_ClientMirrorReady", "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }
                // A siege is started only when the settlement has none; an existing siege event is
                // observed as it is. The party is moved to the gate and set to hold before
                // StartSiegeEvent, and a full sync follows so the client is sent the new siege.
                if (settlement.SiegeEvent == null)
                {
                    mobileParty.Position = settlement.GatePosition;
                    mobileParty.SetMoveModeHold();
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, mobileParty);
                    // If SiegeSyncBehavior.Instance is null, the null-conditional skips the sync,
                    // and nothing else in this step pushes the new siege to the client.
                    SiegeSyncBehavior.Instance?.SendFullSync();
                }
                // The client must report siege_active as 1 for this settlement id within 15
                // seconds.
                StartRemoteObservation("SiegeState_ClientJoin_ClientMirrorReady", new TestCommandPacket
                {
                    TestId = "SiegeState_ClientJoin_ClientMirrorReady",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                }, string.Format("prepared mirrored siege at {0}", settlement.Name));
            });
            _steps.Enqueue(delegate
            {
                // Reads _cachedSiegeSmokeTarget instead of calling GetSiegeStateSmokeTarget again,
                // so the join aims at the fixture's settlement id. If the field is null, or
                // Settlement.Find no longer finds that id, the step is skipped.
                SiegeSmokeTarget cachedSiegeSmokeTarget = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget == null || Settlement.Find(cachedSiegeSmokeTarget.SettlementId) == null)
                {
                    RecordSkip("SiegeState_ClientJoin_GhostJoinsHostCamp", "no siege fixture from mirror-ready step");
                    RunNextStep();
                }
                else
                {
                    string text = "SiegeState_ClientJoin_GhostJoinsHostCamp";
                    // The client command joins the siege as attacker and expects the fixture id
                    // back within 8 seconds. The host packet below watches the ghost party's siege
                    // settlement id for the same id, with a 15-second timeout.
                    TestCommandPacket clientCommand = new TestCommandPacket
                    {
                        TestId = "SiegeState_ClientJoin_GhostJoinsHostCamp",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = cachedSiegeSmokeTarget.SettlementId,
                        Key = "join_siege_as_attacker",
                        ExpectedString = cachedSiegeSmokeTarget.SettlementId,
                        TimeoutSeconds = 8f
                    };
                    StartClientMutationHostObservation(text, clientCommand, new TestCommandPacket
                    {
                        TestId = "SiegeState_ClientJoin_GhostJoinsHostCamp",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = cachedSiegeSmokeTarget.SettlementId,
                        TimeoutSeconds = 15f
                    }, "client joining mirrored siege at " + cachedSiegeSmokeTarget.SettlementId);
                }
            });
            _steps.Enqueue(delegate
            {
                // A client-only check: after the join, the client's own main party must report the
                // fixture's settlement id.
                SiegeSmokeTarget cachedSiegeSmokeTarget2 = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget2 == null || Settlement.Find(cachedSiegeSmokeTarget2.SettlementId) == null)
                {
                    RecordSkip("SiegeState_ClientJoin_ClientMainPartyAttached", "no siege fixture from join step");
                    RunNextStep();
                }
                else
                {
                    StartRemoteObservation("SiegeState_ClientJoin_ClientMainPartyAttached", new TestCommandPacket
                    {
                        TestId = "SiegeState_ClientJoin_ClientMainPartyAttached",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_siege_settlement_id",
                        ExpectedString = cachedSiegeSmokeTarget2.SettlementId,
                        TimeoutSeconds = 8f
                    }, "watching client main party siege id for " + cachedSiegeSmokeTarget2.SettlementId);
                }
            });
            _steps.Enqueue(delegate
            {
                // The leave check is the join in reverse. The client sends leave_siege expecting
                // an empty string, and the host expects the ghost party's siege settlement id to
                // become empty.
                SiegeSmokeTarget cachedSiegeSmokeTarget3 = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget3 == null || Settlement.Find(cachedSiegeSmokeTarget3.SettlementId) == null)
                {
                    RecordSkip("SiegeState_ClientLeave_GhostClearsHostCamp", "no siege fixture from join step");
                    RunNextStep();
                }
                else
                {
                    string text2 = "SiegeState_ClientLeave_GhostClearsHostCamp";
                    TestCommandPacket clientCommand2 = new TestCommandPacket
                    {
                        TestId = "SiegeState_ClientLeave_GhostClearsHostCamp",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "leave_siege",
                        ExpectedString = "",
                        TimeoutSeconds = 8f
                    };
                    StartClientMutationHostObservation(text2, clientCommand2, new TestCommandPacket
                    {
                        TestId = "SiegeState_ClientLeave_GhostClearsHostCamp",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = "",
                        TimeoutSeconds = 15f
                    }, "client leaving mirrored host siege");
                }
            });
            // The checks from here to the no-op step are queued without a fixture check, so they
            // are not skipped when the fixture was missing. Each one has a fixed expectation.
            QueueRemoteObservation("SiegeState_ClientLeave_ClientMainPartyClears", new TestCommandPacket
            {
                TestId = "SiegeState_ClientLeave_ClientMainPartyClears",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_siege_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 8f
            }, "watching client main party siege id after leave");
            // The host encounter is finished before the host-side zero checks, so
            // player_encounter_active and main_party_map_event are asserted after any open
            // encounter has been closed.
            QueueClearHostEncounter("SiegeState_ClientLeave_HostEncounterCleanup");
            QueueHostLocal("SiegeState_ClientLeave_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeState_ClientLeave_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // The host's ghost party must also report no active map event once the client has
            // left.
            QueueHostLocal("SiegeState_ClientLeave_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
            // The same encounter and map-event checks are then asked of the client, each with 8
            // seconds.
            QueueRemoteObservation("SiegeState_ClientLeave_ClientNoEncounter", new TestCommandPacket
            {
                TestId = "SiegeState_ClientLeave_ClientNoEncounter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client encounter state after leave");
            QueueRemoteObservation("SiegeState_ClientLeave_ClientNoMapEvent", new TestCommandPacket
            {
                TestId = "SiegeState_ClientLeave_ClientNoMapEvent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client map event state after leave");
            // Sends leave_siege again while everything is already clear. Both the ghost id on the
            // host and the client's main party id must stay empty. The host timeout here is 8
            // seconds rather than the 15 used for the real leave.
            _steps.Enqueue(delegate
            {
                string text3 = "SiegeState_ClientLeaveNoop_RemainsClear";
                TestCommandPacket clientCommand3 = new TestCommandPacket
                {
                    TestId = "SiegeState_ClientLeaveNoop_RemainsClear",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "leave_siege",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                };
                StartClientMutationHostObservation(text3, clientCommand3, new TestCommandPacket
                {
                    TestId = "SiegeState_ClientLeaveNoop_RemainsClear",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_siege_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                }, "client no-op leave while already clear");
            });
            QueueRemoteObservation("SiegeState_ClientLeaveNoop_ClientMainPartyClear", new TestCommandPacket
            {
                TestId = "SiegeState_ClientLeaveNoop_ClientMainPartyClear",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_siege_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 8f
            }, "watching client main party siege id after no-op leave");
            // Cleanup needs the party as well as the settlement, so it resolves the fixture with
            // TryResolveSiegeStateSmokeTarget rather than only Settlement.Find.
            _steps.Enqueue(delegate
            {
                SiegeSmokeTarget cachedSiegeSmokeTarget4 = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget4 == null || !TryResolveSiegeStateSmokeTarget(cachedSiegeSmokeTarget4, out var settlement, out var mobileParty))
                {
                    RecordSkip("SiegeState_Cleanup_HostSiegeEnded", "no siege fixture from join step");
                    RunNextStep();
                }
                else
                {
                    // The siege is ended on the host first, then the full sync is sent. Only after
                    // that is siege_active checked locally for 0, tagged host-cleanup.
                    ForceEndSiegeForTest(settlement, mobileParty, "SiegeState_Cleanup_HostSiegeEnded");
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    RunHostLocal("SiegeState_Cleanup_HostSiegeEnded", new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 0
                    }, "host-cleanup");
                }
            });
            // Chains the host-lift scenario onto the same queue after cleanup. When cleanup ran,
            // it starts on a settlement with no siege and does a fresh fixture lookup.
            QueueHostLiftWhileClientAttachedSiege();
        }

        /// <summary>
        /// Queues one step that stops the host main party and finishes any open PlayerEncounter. It
        /// passes when no encounter is left.
        /// </summary>
        private void QueueClearHostEncounter(string reason)
        {
            _steps.Enqueue(delegate
            {
                // Current and MainParty may each be null, so the hold is issued only when the host
                // main mobile party exists.
                if (Campaign.Current?.MainParty?.MobileParty != null)
                {
                    Campaign.Current.MainParty.MobileParty.Ai.SetMoveModeHold();
                }
                if (PlayerEncounter.Current != null)
                {
                    // Finish is wrapped so that a throw is logged as a warning and the check below
                    // still runs. A leftover encounter then surfaces as a failed
                    // player_encounter_active check instead of an exception escaping the step.
                    try
                    {
                        PlayerEncounter.Finish();
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.Warn("[BT TEST] " + reason + ": ClearHostEncounter failed: " + ex.Message);
                    }
                }
                // Passes only when the host reports player_encounter_active as 0. The caller's
                // reason is the test id.
                RunHostLocal(reason, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                }, "host-cleanup");
            });
        }

        /// <summary>
        /// Sets up a fresh siege and has the client join it. The host then ends the siege while the
        /// client is attached, and both the client and the host's ghost party must clear without
        /// the client sending leave_siege.
        /// </summary>
        private void QueueHostLiftWhileClientAttachedSiege()
        {
            _steps.Enqueue(delegate
            {
                // Same lookup and start-if-missing logic as the join/leave scenario. If the
                // earlier cleanup ended its siege, SiegeEvent is null again and a new siege is
                // started here.
                SiegeSmokeTarget siegeStateSmokeTarget = GetSiegeStateSmokeTarget("");
                if (siegeStateSmokeTarget == null || !TryResolveSiegeStateSmokeTarget(siegeStateSmokeTarget, out var settlement, out var mobileParty))
                {
                    RecordSkip("SiegeState_HostLiftAttached_ClientMirrorReady", "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }
                if (settlement.SiegeEvent == null)
                {
                    mobileParty.Position = settlement.GatePosition;
                    mobileParty.SetMoveModeHold();
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, mobileParty);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                }
                StartRemoteObservation("SiegeState_HostLiftAttached_ClientMirrorReady", new TestCommandPacket
                {
                    TestId = "SiegeState_HostLiftAttached_ClientMirrorReady",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                }, string.Format("prepared fresh mirrored siege at {0}", settlement.Name));
            });
            _steps.Enqueue(delegate
            {
                // Skipped when the cached fixture is null or its settlement id no longer resolves.
                SiegeSmokeTarget cachedSiegeSmokeTarget = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget == null || Settlement.Find(cachedSiegeSmokeTarget.SettlementId) == null)
                {
                    RecordSkip("SiegeState_HostLiftAttached_ClientJoins", "no siege fixture from fresh mirror-ready step");
                    RunNextStep();
                }
                else
                {
                    // Unlike the earlier join, this is a client-only MutateAndPush with no paired
                    // host ghost observation. It only requires the client to report the fixture id
                    // after join_siege_as_attacker.
                    StartRemoteObservation("SiegeState_HostLiftAttached_ClientJoins", new TestCommandPacket
                    {
                        TestId = "SiegeState_HostLiftAttached_ClientJoins",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = cachedSiegeSmokeTarget.SettlementId,
                        Key = "join_siege_as_attacker",
                        ExpectedString = cachedSiegeSmokeTarget.SettlementId,
                        TimeoutSeconds = 8f
                    }, "client joining fresh mirrored siege at " + cachedSiegeSmokeTarget.SettlementId);
                }
            });
            _steps.Enqueue(delegate
            {
                SiegeSmokeTarget cachedSiegeSmokeTarget2 = _cachedSiegeSmokeTarget;
                // Resolves both settlement and party, because ForceEndSiegeForTest needs both.
                if (cachedSiegeSmokeTarget2 == null || !TryResolveSiegeStateSmokeTarget(cachedSiegeSmokeTarget2, out var settlement, out var mobileParty))
                {
                    RecordSkip("SiegeState_HostLiftAttached_ClientMainPartyClears", "no siege fixture from attached join step");
                    RunNextStep();
                    return;
                }
                // The siege is ended on the host and the full sync is sent. Only then is the
                // client, which never sent leave_siege, asked to report an empty main party siege
                // id within 15 seconds.
                ForceEndSiegeForTest(settlement, mobileParty, "SiegeState_HostLiftAttached_ClientMainPartyClears");
                SiegeSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation("SiegeState_HostLiftAttached_ClientMainPartyClears", new TestCommandPacket
                {
                    TestId = "SiegeState_HostLiftAttached_ClientMainPartyClears",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_siege_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 15f
                }, string.Format("lifted host siege while client attached at {0}", settlement.Name));
            });
            // Host-side counterpart: the ghost party must also drop its siege settlement id after
            // the host lift.
            QueueHostObservation("SiegeState_HostLiftAttached_GhostClearsHostCamp", new TestCommandPacket
            {
                TestId = "SiegeState_HostLiftAttached_GhostClearsHostCamp",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_siege_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 8f
            });
            _steps.Enqueue(delegate
            {
                // Only the settlement id is needed to confirm that siege_active is now 0 on the
                // host, so Settlement.Find is enough here.
                SiegeSmokeTarget cachedSiegeSmokeTarget3 = _cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget3 == null || Settlement.Find(cachedSiegeSmokeTarget3.SettlementId) == null)
                {
                    RecordSkip("SiegeState_HostLiftAttached_SettlementInactive", "no siege fixture from host-lift step");
                    RunNextStep();
                }
                else
                {
                    RunHostLocal("SiegeState_HostLiftAttached_SettlementInactive", new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = cachedSiegeSmokeTarget3.SettlementId,
                        Key = "siege_active",
                        ExpectedInt = 0
                    }, "host-cleanup");
                }
            });
            // The host must have no player encounter and no main-party map event, and its ghost
            // party no map event, after the lift.
            QueueHostLocal("SiegeState_HostLiftAttached_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeState_HostLiftAttached_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeState_HostLiftAttached_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
            // The client must also show no encounter and no map event, each within 8 seconds.
            QueueRemoteObservation("SiegeState_HostLiftAttached_ClientNoEncounter", new TestCommandPacket
            {
                TestId = "SiegeState_HostLiftAttached_ClientNoEncounter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client encounter state after host lift");
            QueueRemoteObservation("SiegeState_HostLiftAttached_ClientNoMapEvent", new TestCommandPacket
            {
                TestId = "SiegeState_HostLiftAttached_ClientNoMapEvent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client map event state after host lift");
            // After the host-driven cleanup, a client leave_siege must still leave the ghost id
            // empty. This covers a leave arriving when the host has already cleared the client's
            // siege state.
            _steps.Enqueue(delegate
            {
                string text = "SiegeState_PostHostLift_ClientLeaveNoop_RemainsClear";
                TestCommandPacket clientCommand = new TestCommandPacket
                {
                    TestId = "SiegeState_PostHostLift_ClientLeaveNoop_RemainsClear",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "leave_siege",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                };
                StartClientMutationHostObservation(text, clientCommand, new TestCommandPacket
                {
                    TestId = "SiegeState_PostHostLift_ClientLeaveNoop_RemainsClear",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_siege_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                }, "client no-op leave after host-ended cleanup");
            });
            // The last three client checks repeat siege id, encounter and map event after that
            // no-op leave, each with 8 seconds.
            QueueRemoteObservation("SiegeState_PostHostLift_ClientMainPartyClear", new TestCommandPacket
            {
                TestId = "SiegeState_PostHostLift_ClientMainPartyClear",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_siege_settlement_id",
                ExpectedString = "",
                TimeoutSeconds = 8f
            }, "watching client siege id after post-host-lift no-op leave");
            QueueRemoteObservation("SiegeState_PostHostLift_ClientNoEncounter", new TestCommandPacket
            {
                TestId = "SiegeState_PostHostLift_ClientNoEncounter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client encounter after post-host-lift no-op leave");
            QueueRemoteObservation("SiegeState_PostHostLift_ClientNoMapEvent", new TestCommandPacket
            {
                TestId = "SiegeState_PostHostLift_ClientNoMapEvent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client map event after post-host-lift no-op leave");
        }

        /// <summary>
        /// Checks hooks and unplanned-encounter suppression on both sides and confirms the ghost
        /// party exists. It then pauses the host for a short realtime window and watches the
        /// client.
        /// </summary>
        private void BuildPauseSmokeSuite()
        {
            // Each Harmony and probe helper is queued once for the host and once with remote set
            // for the client.
            QueueHarmonyBootstrapHealth("PauseSmoke_Host");
            QueueHarmonyBootstrapHealth("PauseSmoke_Client", remote: true);
            QueueE2EUnplannedEncounterSuppressionProbe("PauseSmoke_Host", remote: false);
            QueueE2EUnplannedEncounterSuppressionProbe("PauseSmoke_Client", remote: true);
            QueueHostLocal("PauseSmoke_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            _steps.Enqueue(delegate
            {
                // Without a loaded campaign nothing is paused, so the pause observation is
                // recorded as skipped. The two remote observations queued after this step are
                // queued unconditionally and still run.
                if (Campaign.Current == null)
                {
                    RecordSkip("PauseSmoke_ClientObservedPause", "campaign not loaded");
                    RunNextStep();
                }
                else
                {
                    // Pending realtime state is cleared and a 2.5-second countdown is armed before
                    // SetPaused broadcasts the pause. RunNextStep is called straight away, so the
                    // client observations begin while the host is still paused.
                    RealtimePauseTimer.ClearRealtimePending();
                    RealtimePauseTimer.ArmRealtimeCountdown(2.5f);
                    CoopSubModule.SetPaused(paused: true, "E2ETest", broadcast: true);
                    InformationManager.DisplayMessage(new InformationMessage("[BT TEST] PauseSmoke: host paused, realtime unpause scheduled", Colors.Cyan));
                    RunNextStep();
                }
            });
            // The client first has 8 seconds to report the pause, then up to 8 more to report
            // time_control_mode 1. Both timeouts exceed the 2.5-second countdown.
            QueueRemoteObservation("PauseSmoke_ClientObservedPause", new TestCommandPacket
            {
                TestId = "PauseSmoke_ClientObservedPause",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "realtime_pause_observed",
                ExpectedInt = 1,
                TimeoutSeconds = 8f
            }, "watching client realtime pause observation");
            QueueRemoteObservation("PauseSmoke_ClientPlayableAfterUnpause", new TestCommandPacket
            {
                TestId = "PauseSmoke_ClientPlayableAfterUnpause",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "time_control_mode",
                ExpectedInt = 1,
                TimeoutSeconds = 8f
            }, "watching client playable state after realtime unpause");
        }

        /// <summary>
        /// Same shape as the pause smoke, but the pause window is configurable and the final client
        /// timeout grows with it.
        /// </summary>
        private void BuildPausedPerformanceSmokeSuite()
        {
            // The window is read once when the suite is built. It is captured by the delegate and
            // copied into the last packet, so an environment change afterwards does not affect a
            // suite that is already queued.
            float pauseWindowSeconds = GetEnvFloat("BT_PAUSED_PERF_SECONDS", 60f, 10f, 180f);
            QueueHarmonyBootstrapHealth("PausedPerformance_Host");
            QueueHarmonyBootstrapHealth("PausedPerformance_Client", remote: true);
            QueueHostLocal("PausedPerformance_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            // Skips like the pause smoke when no campaign is loaded; otherwise
            // BeginPausedPerformanceSmoke pauses the host and moves on.
            _steps.Enqueue(delegate
            {
                if (Campaign.Current == null)
                {
                    RecordSkip("PausedPerformance_ClientObservedPause", "campaign not loaded");
                    RunNextStep();
                    return;
                }
                BeginPausedPerformanceSmoke(pauseWindowSeconds);
            });
            QueueRemoteObservation("PausedPerformance_ClientObservedPause", new TestCommandPacket
            {
                TestId = "PausedPerformance_ClientObservedPause",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "realtime_pause_observed",
                ExpectedInt = 1,
                TimeoutSeconds = 8f
            }, "watching client realtime pause observation");
            // The playable check must outlast the whole pause, so its timeout is the window plus
            // 15 seconds. If GetEnvFloat returns 60, it waits up to 75 seconds, while the pause
            // observation keeps its fixed 8.
            QueueRemoteObservation("PausedPerformance_ClientPlayableAfterUnpause", new TestCommandPacket
            {
                TestId = "PausedPerformance_ClientPlayableAfterUnpause",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "time_control_mode",
                ExpectedInt = 1,
                TimeoutSeconds = pauseWindowSeconds + 15f
            }, "watching client playable state after paused performance window");
        }

        /// <summary>
        /// Pauses the host with a realtime unpause armed after the window, then moves on so the
        /// client observations start while the pause lasts.
        /// </summary>
        private void BeginPausedPerformanceSmoke(float pauseWindowSeconds)
        {
            // Same clear, arm, then pause order as the pause smoke step, with the caller's window
            // in place of 2.5 seconds.
            RealtimePauseTimer.ClearRealtimePending();
            RealtimePauseTimer.ArmRealtimeCountdown(pauseWindowSeconds);
            CoopSubModule.SetPaused(paused: true, "E2ETest", broadcast: true);
            // The 0.# format prints 60 as 60 and 12.5 as 12.5.
            InformationManager.DisplayMessage(new InformationMessage($"[BT TEST] PausedPerformance: host paused for {pauseWindowSeconds:0.#}s", Colors.Cyan));
            RunNextStep();
        }

        /// <summary>
        /// Wraps one client probe between shared clan no-encounter assertions tagged Start and
        /// Cleanup, after the usual Harmony and ghost-party checks.
        /// </summary>
        private void BuildClientCraftingDailyOrderMaintenanceSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("ClientCraftingDailyOrderMaintenance_Host");
            QueueHarmonyBootstrapHealth("ClientCraftingDailyOrderMaintenance_Client", remote: true);
            QueueHostLocal("ClientCraftingDailyOrderMaintenance_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("ClientCraftingDailyOrderMaintenance_Start");
            // Passes when the client reports the string safe for this key. It gets 30 seconds,
            // longer than the 8-second client observations elsewhere in this file.
            QueueRemoteObservation("ClientCraftingDailyOrderMaintenance_ClientDailyTickSafe", new TestCommandPacket
            {
                TestId = "ClientCraftingDailyOrderMaintenance_ClientDailyTickSafe",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "crafting_daily_order_maintenance_safe",
                ExpectedString = "safe",
                TimeoutSeconds = 30f
            }, "checking client native CraftingCampaignBehavior DailyTick order maintenance hazard");
            QueueSharedClanNoEncounterAssertions("ClientCraftingDailyOrderMaintenance_Cleanup");
        }

        /// <summary>
        /// Same wrapping as the crafting suite, but the probe runs on the host.
        /// </summary>
        private void BuildSettlementClaimantNoMidSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SettlementClaimantNoMid_Host");
            QueueHarmonyBootstrapHealth("SettlementClaimantNoMid_Client", remote: true);
            QueueHostLocal("SettlementClaimantNoMid_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("SettlementClaimantNoMid_Start");
            // Unlike the shorter host-local packets that set only target, key and expected value,
            // this one sets its own TestId, Observe mode and a 30-second timeout.
            QueueHostLocal("SettlementClaimantNoMid_HostClaimantValuationSafe", new TestCommandPacket
            {
                TestId = "SettlementClaimantNoMid_HostClaimantValuationSafe",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "settlement_claimant_no_mid_safe",
                ExpectedString = "safe",
                TimeoutSeconds = 30f
            });
            QueueSharedClanNoEncounterAssertions("SettlementClaimantNoMid_Cleanup");
        }

        /// <summary>
        /// Same wrapping again, with the stale-shell probe run on the client through
        /// QueueRemoteObservation and expected to report safe within 30 seconds.
        /// </summary>
        private void BuildLordPartyStaleShellCleanupSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("LordPartyStaleShellCleanup_Host");
            QueueHarmonyBootstrapHealth("LordPartyStaleShellCleanup_Client", remote: true);
            QueueHostLocal("LordPartyStaleShellCleanup_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("LordPartyStaleShellCleanup_Start");
            QueueRemoteObservation("LordPartyStaleShellCleanup_ClientProbeSafe", new TestCommandPacket
            {
                TestId = "LordPartyStaleShellCleanup_ClientProbeSafe",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "lord_party_stale_shell_cleanup_safe",
                ExpectedString = "safe",
                TimeoutSeconds = 30f
            }, "checking client quarantined lord-party stale-shell cleanup guard");
            QueueSharedClanNoEncounterAssertions("LordPartyStaleShellCleanup_Cleanup");
        }

        /// <summary>
        /// Marks one AI party as stale on the client, moves it on the host, and checks that the
        /// client's position converges and its stale-related flags drop.
        /// </summary>
        private void BuildPartySyncDesyncSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("PartySyncDesync_Host");
            QueueHarmonyBootstrapHealth("PartySyncDesync_Client", remote: true);
            QueueHostLocal("PartySyncDesync_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("PartySyncDesync_Start");
            // Host and client must both see the target before the client marks it.
            QueuePartySyncDesyncTargetExists("PartySyncDesync_HostTargetExists", expectClient: false);
            QueuePartySyncDesyncTargetExists("PartySyncDesync_ClientTargetExists", expectClient: true);
            // After marking, the client must report the target as battle-tracked and frozen, both
            // as 1.
            QueuePartySyncDesyncClientStaleGuard("PartySyncDesync_ClientMarksTargetStale", enabled: true);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetBattleTrackedAfterMark", "ai_party_battle_tracked", 1);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetFrozenAfterMark", "ai_party_frozen", 1);
            // The host moves the target, and an 8-second pass gives sync time before the X and Y
            // checks, each of which may wait 30 seconds.
            QueuePartySyncDesyncMoveHostTarget("PartySyncDesync_HostMovesTarget");
            QueueDelayPass("PartySyncDesync_PostMoveSyncWindow", 8f);
            QueuePartySyncDesyncClientFloat("PartySyncDesync_ClientPositionXConverges", "ai_party_x", true, 30f);
            QueuePartySyncDesyncClientFloat("PartySyncDesync_ClientPositionYConverges", "ai_party_y", false, 30f);
            // The tracked, frozen and map-event flags are expected to be 0 before the stale guard
            // is cleared, so recovery must happen while the guard is still enabled. Tracked and
            // frozen are checked for 0 again after the guard is cleared.
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetBattleTrackedRecovered", "ai_party_battle_tracked", 0);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetFrozenRecovered", "ai_party_frozen", 0);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetMapEventClear", "ai_party_map_event_active", 0);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetMapEventSideClear", "ai_party_map_event_side_active", 0);
            QueuePartySyncDesyncClientStaleGuard("PartySyncDesync_ClientClearsTargetStale", enabled: false);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetBattleTrackedAfterCleanup", "ai_party_battle_tracked", 0);
            QueuePartySyncDesyncClientInt("PartySyncDesync_ClientTargetFrozenAfterCleanup", "ai_party_frozen", 0);
            // Ends with the shared no-encounter assertions and the battle lifecycle check, both
            // under the Cleanup tag.
            QueueSharedClanNoEncounterAssertions("PartySyncDesync_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean("PartySyncDesync_Cleanup");
        }

        /// <summary>
        /// Reuses the party-sync helpers to sample an AI party's map state in three phases: after
        /// setup, after a passive wait, and after a live host move.
        /// </summary>
        private void BuildPartyMapConvergenceSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("PartyMapConvergence_Host");
            QueueHarmonyBootstrapHealth("PartyMapConvergence_Client", remote: true);
            QueueHostLocal("PartyMapConvergence_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("PartyMapConvergence_Start");
            // A 3-second warmup runs before the rewrite target is prepared. A 2-second window then
            // lets that preparation sync before both sides must see the target.
            QueueDelayPass("PartyMapConvergence_RewriteCandidateWarmup", 3f);
            QueuePartyMapConvergencePrepareRewriteTarget("PartyMapConvergence_PrepareRewriteTarget");
            QueueDelayPass("PartyMapConvergence_PreparedRewriteSyncWindow", 2f);
            QueuePartySyncDesyncTargetExists("PartyMapConvergence_HostTargetExists", expectClient: false);
            QueuePartySyncDesyncTargetExists("PartyMapConvergence_ClientTargetExists", expectClient: true);
            // The three samples differ only in their two flags. The initial one passes false,
            // false; the passive and live ones pass true, false after waits of 3 and 6 seconds.
            QueuePartyMapConvergenceSample("PartyMapConvergence_InitialSample", false, false);
            QueueDelayPass("PartyMapConvergence_PassiveSyncWindow", 3f);
            QueuePartyMapConvergenceSample("PartyMapConvergence_PassiveSample", true, false);
            QueuePartyMapConvergenceMoveHostTargetLive("PartyMapConvergence_HostStartsLiveMove");
            QueueDelayPass("PartyMapConvergence_LiveMoveSyncWindow", 6f);
            QueuePartyMapConvergenceSample("PartyMapConvergence_LiveMoveSample", true, false);
            // No stale mark is set in this suite, so the flags are checked only once, for 0,
            // before the cleanup assertions.
            QueuePartySyncDesyncClientInt("PartyMapConvergence_ClientTargetBattleTrackedClear", "ai_party_battle_tracked", 0);
            QueuePartySyncDesyncClientInt("PartyMapConvergence_ClientTargetFrozenClear", "ai_party_frozen", 0);
            QueuePartySyncDesyncClientInt("PartyMapConvergence_ClientTargetMapEventClear", "ai_party_map_event_active", 0);
            QueuePartySyncDesyncClientInt("PartyMapConvergence_ClientTargetMapEventSideClear", "ai_party_map_event_side_active", 0);
            QueueSharedClanNoEncounterAssertions("PartyMapConvergence_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean("PartyMapConvergence_Cleanup");
        }
    }
}
