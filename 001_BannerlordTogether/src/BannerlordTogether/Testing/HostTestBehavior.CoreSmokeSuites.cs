/*
 * Builds the host-side smoke suites by appending named steps to the behavior's step queue. Each
 * step carries a TestCommandPacket naming a probe target, a key, an expected int, string or float,
 * and usually a timeout. Host-local and host-observation steps read the host campaign, while
 * remote observations send an Observe packet that the client evaluates. Mutation, save and delay
 * steps change state or wait between checks. Most suites open with ghost-party preconditions, run
 * one or more helper sequences, and several close by asserting that no map event or out-of-order
 * battle work is left. The Shared variants queue clan-mode assertions first and then reuse a base
 * builder unchanged.
 */
using BannerlordTogether;
using BannerlordTogether.Patches;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.MissionViews;


namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks that the ghost party survives a manual save. Three host-local checks establish
        /// one ghost with a leader, the fixture is saved, and after a fixed wait the same
        /// properties plus clan and map faction are read again. Pre-save checks use 10-second
        /// windows and post-save ones allow 30, so a failure before the save is reported before
        /// anything about saving is tested.
        /// </summary>
        private void BuildManualSaveGhostRespawnSmokeSuite()
        {
            // Fixture/save/load diagnostic. Keep this out of Default because a disband cycle can
            // temporarily orphan the ghost before vanilla repairs the party view.
            QueueHostLocal("ManualSaveGhostRespawn_GhostExistsBeforeSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            // Requiring a count of exactly 1, not just existence, catches a duplicate ghost that
            // is already there before the save and would otherwise be blamed on the respawn.
            QueueHostLocal("ManualSaveGhostRespawn_SingleGhostBeforeSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            QueueHostLocal("ManualSaveGhostRespawn_GhostLeaderBeforeSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_leader_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            // The save step gets its own 30-second timeout, separate from the probes around it.
            // The file name comes from the CoopSession.TestAutoLoadSaveName constant rather than
            // from this suite.
            QueueHostSaveAs(
                "ManualSaveGhostRespawn_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);

            // A fixed 5-second pause comes before polling starts. The first post-save observation
            // then polls for up to 30 seconds more, so a respawn is reported missing only if it
            // takes longer than both together.
            QueueDelay("ManualSaveGhostRespawn_WaitForGhostRespawn", 5f);

            QueueHostObservation("ManualSaveGhostRespawn_GhostRespawnedAfterSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                });

            // Checking the count after existence separates two faults. A ghost that never came
            // back fails the previous step, while a respawn that leaves an extra ghost fails this
            // one.
            QueueHostObservation("ManualSaveGhostRespawn_SingleGhostAfterSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                });

            QueueHostObservation("ManualSaveGhostRespawn_GhostLeaderAfterSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_leader_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                });

            // These two keys have no pre-save counterpart in this suite, so a failure here does
            // not show whether the value was already missing before the save.
            QueueHostObservation("ManualSaveGhostRespawn_GhostActualClanAfterSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_actual_clan_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                });

            QueueHostObservation("ManualSaveGhostRespawn_GhostMapFactionAfterSave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_map_faction_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 30f
                });

            // The suite name is passed as the prefix, like the other prefixed helpers in this
            // file, so these trailing assertions are grouped with this suite's results.
            QueueSharedClanNoEncounterAssertions("ManualSaveGhostRespawn");
        }


        /// <summary>
        /// Checks that a forced world-party full sync leaves the client's remote ghost alone. The
        /// order is: host baseline, client baseline (ghost present and zero registry bindings), one
        /// host mutation that requests the sync, and a fixed wait. The same properties are then
        /// read again on both sides, along with a companion-roster check.
        /// </summary>
        private void BuildWorldPartyGhostAdoptionGuardSmokeSuite()
        {
            // Use host truth directly for the canonical pre-sync ghost. On the client, a
            // remote ghost can still be under reconciliation and may spawn a replacement, so
            // this guard is specifically about world-party sync adoption pressure.
            QueueHostLocal("WorldPartyGhostAdoptionGuard_HostGhostExistsBeforeSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            QueueHostLocal("WorldPartyGhostAdoptionGuard_HostSingleGhostBeforeSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientGhostExistsBeforeSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientGhostExistsBeforeSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking client has a live remote ghost before world-party full sync pressure");

            // A binding count of 0 before the sync is what lets the matching after-sync check
            // prove the sync itself created no binding. If the ghost were already bound, the later
            // check would fail for a reason unrelated to the sync.
            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientGhostUnboundBeforeSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientGhostUnboundBeforeSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ghost_worldparty_registry_binding_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "checking the client ghost is not already bound to a world-party registry entry");

            // The mutation only confirms that the host reports the request as sent within 5
            // seconds. It does not wait for the client, which is what the following delay is for.
            QueueHostMutation(
                "WorldPartyGhostAdoptionGuard_HostRequestsWorldPartyFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_worldparty_full_sync",
                    ExpectedString = "sent",
                    TimeoutSeconds = 5f
                },
                "requesting host world-party full sync to pressure client adoption");

            // This is a fixed wait, not a polled condition, so the after-sync checks rely on this
            // delay plus their own 10-second windows to see the applied sync.
            QueueDelay("WorldPartyGhostAdoptionGuard_WaitForClientFullSyncApply", 5f);

            // Production invariant: a WorldPartyFullSync must not adopt/rebind a Ghost
            // army commander as a party object. Host remains truth for the source ghost and
            // keeps only its opaque persistent commander-display identity. The client binder
            // is allowed to replace a reconciled scratch display Hero with the authoritative
            // Ghost when it is genuinely missing, but sync still must not rebind a Ghost as
            // a world-party registry member or move it into the player's companions.
            QueueHostLocal("WorldPartyGhostAdoptionGuard_HostGhostExistsAfterSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            // The host is checked first after the sync, so a failing client check can be compared
            // against a host that still has a ghost with a leader.
            QueueHostLocal("WorldPartyGhostAdoptionGuard_HostGhostLeaderAfterSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_leader_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientGhostExistsAfterSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientGhostExistsAfterSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking client ghost survived world-party full sync adoption pressure");

            // Existence alone would still pass if the client ended up with two ghosts, so the
            // count is checked as a separate step.
            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientSingleGhostAfterSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientSingleGhostAfterSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking client still has exactly one ghost after world-party full sync");

            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientGhostUnboundAfterSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientGhostUnboundAfterSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ghost_worldparty_registry_binding_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "checking world-party sync did not bind the client ghost as an adopted party");

            // This check has a shorter 5-second window than the other after-sync checks. The
            // expected count is zero, so any remote-player entry in the local clan's companion
            // roster fails it.
            QueueRemoteObservation(
                "WorldPartyGhostAdoptionGuard_ClientRemotePlayerNotCompanionAfterSync",
                new TestCommandPacket
                {
                    TestId = "WorldPartyGhostAdoptionGuard_ClientRemotePlayerNotCompanionAfterSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_remote_player_companion_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking world-party sync did not move the remote player into the client companion roster");

            QueueSharedClanNoEncounterAssertions("WorldPartyGhostAdoptionGuard");
        }

        /// <summary>
        /// The five host fixture checks set no timeout, so they use whatever default
        /// TestCommandPacket carries. The client must then report the expected time-control value
        /// before the shared presentation sequence runs under the GhostPresentation prefix.
        /// </summary>
        private void BuildGhostPresentationSmokeSuite()
        {
            // Canonical fixture invariants. These are the minimum data required for
            // the client to join the Ghost's army as commander and anchor the encounter.
            QueueHostLocal("GhostPresentation_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });

            QueueHostLocal("GhostPresentation_GhostParty_SinglePeer",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_count",
                    ExpectedInt = 1
                });

            QueueHostLocal("GhostPresentation_GhostParty_HasLeader",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_leader_present",
                    ExpectedInt = 1
                });

            QueueHostLocal("GhostPresentation_GhostParty_HasActualClan",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_actual_clan_present",
                    ExpectedInt = 1
                });

            QueueHostLocal("GhostPresentation_GhostParty_HasMapFaction",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_map_faction_present",
                    ExpectedInt = 1
                });

            // Placed before the presentation sequence, so a client that never reaches the expected
            // time-control value is reported here rather than as a presentation failure.
            QueueRemoteObservation("GhostPresentation_ClientPlayable",
                new TestCommandPacket
                {
                    TestId = "GhostPresentation_ClientPlayable",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "time_control_mode",
                    ExpectedInt = 1,
                    TimeoutSeconds = 8f
                }, "watching client playable time state");

            QueueGhostPresentationSmoke("GhostPresentation");
            // Checked last, so battle lifecycle work that the presentation sequence left pending
            // out of order is caught. The count must be back to zero.
            QueueHostLocal("GhostPresentation_BattleLifecycle_NoPendingAtEnd",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });
        }

        /// <summary>
        /// Minimal army suite: one ghost precondition, the shared membership sequence, and the
        /// pending-battle check at the end.
        /// </summary>
        private void BuildArmySmokeSuite()
        {
            QueueHostLocal("ArmySmoke_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });

            QueueArmyMembershipSmoke();
            QueueHostLocal("ArmySmoke_BattleLifecycle_NoPendingAtEnd",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });
        }

        /// <summary>
        /// Exercises both players forming one army in four rounds: host-led and client-led field
        /// battles, then host-led and client-led sieges. Each round prepares parties, requests a
        /// join intent, asserts membership, runs a battle or siege, requests leave, asserts cleanup
        /// and tears down its fixture. The kingdom fixture wraps all four rounds and is restored
        /// only after the final map-event and pending-battle checks.
        /// </summary>
        private void BuildArmyTogetherSmokeSuite()
        {
            QueueHostLocal("ArmyTogether_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });

            // These start checks on both sides mean a later failure points at the army rounds
            // rather than at leftovers from earlier steps.
            QueueHostLocal("ArmyTogether_HostNoEncounterAtStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            // The client start checks mirror the host's. The on-map check allows 10 seconds, while
            // the encounter check uses the packet's default.
            QueueRemoteObservation("ArmyTogether_ClientNoEncounterAtStart",
                new TestCommandPacket
                {
                    TestId = "ArmyTogether_ClientNoEncounterAtStart",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                }, "checking client starts with no encounter");

            QueueRemoteObservation("ArmyTogether_ClientOnMapAtStart",
                new TestCommandPacket
                {
                    TestId = "ArmyTogether_ClientOnMapAtStart",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_current_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                }, "checking client main party starts on the campaign map");

            // Kingdom setup runs once, before all four rounds. Its matching restore call is the
            // last step of this suite.
            QueueArmyTogetherKingdomFixtureSetup("ArmyTogether");

            QueuePrepareArmyTogetherParties("ArmyTogether_HostLed");
            // The bool is true for host-led requests and false for client-led ones. The expected
            // result string lists the leader before the joining player, so HostPlayer comes first
            // here and ClientPlayer comes first in the client-led rounds.
            QueueRequestArmyTogetherIntent("ArmyTogether_HostLedJoin", true, "request_player_army_host_leads_join", "Join:HostPlayer:ClientPlayer:1:1");
            // In every round, the membership assertion's flag is the inverse of the intent flag:
            // false after host-led joins and true after client-led ones.
            QueueArmyTogetherMembershipAssertions("ArmyTogether_HostLed", false);
            // One simulated bandit battle runs while the army is formed, and another runs after
            // the leave under a WithoutClient name. The same battle path is therefore exercised
            // with and without the partner in the army.
            QueueSimulatedBanditBattleSmoke("ArmyTogether_HostLedBattle");
            QueueRequestArmyTogetherIntent("ArmyTogether_HostLedLeave", true, "request_player_army_host_leads_leave", "Leave:HostPlayer:ClientPlayer:0:1");
            QueueArmyTogetherCleanupAssertions("ArmyTogether_HostLedLeave");
            QueueSimulatedBanditBattleSmoke("ArmyTogether_HostLedBattleWithoutClient");
            // This is the per-round cleanup. It is queued after the post-leave battle and before
            // the next round prepares its parties.
            QueueCleanupArmyTogetherFixture("ArmyTogether_HostLed");

            QueuePrepareArmyTogetherParties("ArmyTogether_ClientLed");
            QueueRequestArmyTogetherIntent("ArmyTogether_ClientLedJoin", false, "request_player_army_client_leads_join", "Join:ClientPlayer:HostPlayer:1:1");
            QueueArmyTogetherMembershipAssertions("ArmyTogether_ClientLed", true);
            QueueSimulatedBanditBattleSmoke("ArmyTogether_ClientLedBattle");
            QueueRequestArmyTogetherIntent("ArmyTogether_ClientLedLeave", false, "request_player_army_client_leads_leave", "Leave:ClientPlayer:HostPlayer:0:1");
            QueueArmyTogetherCleanupAssertions("ArmyTogether_ClientLedLeave");
            QueueSimulatedBanditBattleSmoke("ArmyTogether_ClientLedBattleWithoutHost");
            QueueCleanupArmyTogetherFixture("ArmyTogether_ClientLed");

            QueuePrepareArmyTogetherParties("ArmyTogether_HostLedSiege");
            QueueRequestArmyTogetherIntent("ArmyTogether_HostLedSiegeJoin", true, "request_player_army_host_leads_join", "Join:HostPlayer:ClientPlayer:1:1");
            QueueArmyTogetherMembershipAssertions("ArmyTogether_HostLedSiege", false);
            // Siege rounds replace the two bandit battles with a siege fixture and its assertions
            // between join and leave. The fixture flag passed here matches the membership flag of
            // the same round.
            QueueStartArmyTogetherSiegeFixture("ArmyTogether_HostLedSiege", false);
            QueueArmyTogetherSiegeAssertions("ArmyTogether_HostLedSiege");
            QueueRequestArmyTogetherIntent("ArmyTogether_HostLedSiegeLeave", true, "request_player_army_host_leads_leave", "Leave:HostPlayer:ClientPlayer:0:1");
            QueueArmyTogetherCleanupAssertions("ArmyTogether_HostLedSiegeLeave");
            QueueCleanupArmyTogetherFixture("ArmyTogether_HostLedSiege");

            QueuePrepareArmyTogetherParties("ArmyTogether_ClientLedSiege");
            QueueRequestArmyTogetherIntent("ArmyTogether_ClientLedSiegeJoin", false, "request_player_army_client_leads_join", "Join:ClientPlayer:HostPlayer:1:1");
            QueueArmyTogetherMembershipAssertions("ArmyTogether_ClientLedSiege", true);
            QueueStartArmyTogetherSiegeFixture("ArmyTogether_ClientLedSiege", true);
            QueueArmyTogetherSiegeAssertions("ArmyTogether_ClientLedSiege");
            QueueRequestArmyTogetherIntent("ArmyTogether_ClientLedSiegeLeave", false, "request_player_army_client_leads_leave", "Leave:ClientPlayer:HostPlayer:0:1");
            QueueArmyTogetherCleanupAssertions("ArmyTogether_ClientLedSiegeLeave");
            QueueCleanupArmyTogetherFixture("ArmyTogether_ClientLedSiege");

            // These end checks run before the kingdom restore. Host and client must both have no
            // main-party map event, with the client polling for up to 10 seconds, and the host
            // must have no out-of-order battle work pending.
            QueueHostLocal("ArmyTogether_HostNoMapEventAtEnd",
        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_map_event", ExpectedInt = 0 });
            QueueRemoteObservation("ArmyTogether_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "ArmyTogether_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                }, "checking client map-event cleanup");
            QueueHostLocal("ArmyTogether_BattleLifecycle_NoPendingAtEnd",
        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });
            QueueArmyTogetherKingdomFixtureRestore("ArmyTogether");
        }

        /// <summary>
        /// Builds a client-owned war party fixture and takes it through an army siege. After the
        /// host preconditions, the fixture is created and its client mirror must appear within 25
        /// seconds. Bindings are then observed, the siege fixture is run, observed remotely and
        /// cleaned up, and the war party is disbanded through a client intent. The final checks
        /// read both sides and the client's companion roster.
        /// </summary>
        private void BuildClientWarPartyArmySiegeSmokeSuite()
        {
            QueueHostLocal("ClientWarPartyArmySiege_GhostParty_Exists",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_exists",
                    ExpectedInt = 1
                });

            // The fixture is created only after the host is confirmed idle, with no player
            // encounter and no main-party map event.
            QueueHostLocal("ClientWarPartyArmySiege_NoEncounterAtStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            QueueHostLocal("ClientWarPartyArmySiege_NoMapEventAtStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });

            QueueCreateClientWarPartyDisbandFixture();
            // The arguments are the expected mirror value (1) and a 25-second polling window,
            // longer than the 8-second windows the later client checks in this suite use.
            QueueClientWarPartyRemoteObservation("ClientWarPartyArmySiege_ClientMirrorPresent", 1, 25f);
            QueueClientWarPartyBindingObservations();
            QueueClientWarPartyArmySiegeFixture();
            QueueClientWarPartyArmySiegeRemoteObservations();
            QueueClientWarPartyArmySiegeCleanup();
            // The disband intent is queued after the siege cleanup, so the end checks below see
            // the state after both the siege teardown and the disband.
            QueueClientWarPartyDisbandMutation("ClientWarPartyArmySiege_ClientDisbandIntent");

            QueueHostLocal("ClientWarPartyArmySiege_HostNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            QueueHostLocal("ClientWarPartyArmySiege_HostNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });

            // The client end checks use 8-second windows, while the host end checks just above set
            // no timeout.
            QueueRemoteObservation("ClientWarPartyArmySiege_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                }, "checking client has no encounter after companion army siege fixture");

            QueueRemoteObservation("ClientWarPartyArmySiege_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                }, "checking client has no map event after companion army siege fixture");

            // Duplicate ids and duplicate names are counted by separate keys. Two distinct heroes
            // sharing one shown name would raise only the name count, while one hero listed twice
            // would raise both.
            QueueRemoteObservation("ClientWarPartyArmySiege_ClientNoDuplicateCompanionIds",
                new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientNoDuplicateCompanionIds",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_duplicate_id_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                }, "checking client companion tab has no duplicate hero ids after companion army siege fixture");

            QueueRemoteObservation("ClientWarPartyArmySiege_ClientNoDuplicateCompanionNames",
                new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientNoDuplicateCompanionNames",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_duplicate_name_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                }, "checking client companion tab has no duplicate names after companion army siege fixture");

            // A WorldPartyFullSync is allowed to bind an already-adopted local companion, but
            // it must not move a remote commander Ghost into the player's companion roster.
            QueueRemoteObservation("ClientWarPartyArmySiege_ClientNoRemoteAssetPollution",
                new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientNoRemoteAssetPollution",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_remote_asset_leader_pollution_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                }, "checking client companion tab has no remote asset leader pollution after companion army siege fixture");
        }

        /// <summary>
        /// Default suite: host ghost fixture and pending-battle checks, then time control locked on
        /// both sides, host-to-client time sync, and finally the village, town, castle, settlement
        /// owner and AI groups.
        /// </summary>
        private void BuildDefaultSuite()
        {
            QueueHostLocal("GhostParty_Exists",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

            QueueHostLocal("GhostParty_HasLeader",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_leader_present", ExpectedInt = 1 });

            QueueHostLocal("GhostParty_HasActualClan",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_actual_clan_present", ExpectedInt = 1 });

            QueueHostLocal("GhostParty_HasMapFaction",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_map_faction_present", ExpectedInt = 1 });

            QueueHostLocal("BattleLifecycle_NoPendingOutOfOrder",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });

            // Queued as a raw closure rather than through QueueHostLocal, because the host's time
            // control has to be changed at the moment this step executes, immediately before its
            // check, not when the suite is built.
            _steps.Enqueue(() =>
            {
                Campaign c = Campaign.Current;
                // Without a campaign there is nothing to set or probe, so the step is recorded as
                // skipped. RunNextStep is called directly because nothing else in this closure
                // advances the queue on this path.
                if (c == null)
                {
                    RecordSkip("TimeControl_HostLocked", "campaign not loaded");
                    RunNextStep();
                    return;
                }

                // Stop is forced on the host first, so the host check that follows and the client
                // observation after it both look for the value produced by that mode.
                c.TimeControlMode = CampaignTimeControlMode.Stop;
                RunHostLocal("TimeControl_HostLocked",
                    new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "time_control_mode", ExpectedInt = 1 }, "host");
            });

            QueueRemoteObservation("TimeControl_ClientLocked",
                new TestCommandPacket
                {
                    TestId = "TimeControl_ClientLocked",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "time_control_mode",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                }, "watching client time control");

            // ExpectedFloat is read from CampaignTime.Now when BuildDefaultSuite runs, not when
            // this observation executes. Campaign time that passes while earlier steps run counts
            // against the 8-hour tolerance. For example, a value captured at 1000.0 hours and a
            // client reading of 1006.0 differ by 6, which is inside it.
            QueueRemoteObservation("TimeSync_HostToClient",
                new TestCommandPacket
                {
                    TestId = "TimeSync_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "time_hours",
                    ExpectedFloat = (float)CampaignTime.Now.ToHours,
                    Tolerance = 8f,
                    TimeoutSeconds = 6f
                }, "watching client campaign time");

            // These groups run after the lock step stopped host time. Nothing in this method
            // restarts time before them.
            QueueVillageTests();
            QueueTownTests();
            QueueCastleTests();
            QueueSettlementOwnerTest();
            QueueAiTests();
        }

        /// <summary>
        /// Scenario suite: root ghost invariants and a zero pending-battle count at the start,
        /// client playability, then the shared presentation sequence and the AI sync sequence. The
        /// pending count is checked again at the end.
        /// </summary>
        private void BuildScenarioSmokeSuite()
        {
            // Root invariants.
            QueueHostLocal("Scenario_GhostParty_Exists",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

            QueueHostLocal("Scenario_GhostParty_SinglePeer",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_count", ExpectedInt = 1 });

            QueueHostLocal("Scenario_GhostParty_HasLeader",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_leader_present", ExpectedInt = 1 });

            QueueHostLocal("Scenario_GhostParty_HasActualClan",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_actual_clan_present", ExpectedInt = 1 });

            QueueHostLocal("Scenario_GhostParty_HasMapFaction",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_map_faction_present", ExpectedInt = 1 });

            // Checking the pending count at the start as well as the end means a nonzero count at
            // the end can be traced to this suite's own steps.
            QueueHostLocal("Scenario_BattleLifecycle_NoPendingAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });

            QueueRemoteObservation("Scenario_TimeControl_ClientPlayable",
                new TestCommandPacket
                {
                    TestId = "Scenario_TimeControl_ClientPlayable",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "time_control_mode",
                    ExpectedInt = 1,
                    TimeoutSeconds = 8f
                }, "watching client playable time state");

            // This is the same presentation sequence BuildGhostPresentationSmokeSuite queues,
            // under the Scenario prefix so the two suites produce distinct step names.
            QueueGhostPresentationSmoke("Scenario");

            QueueScenarioAiSyncSmoke();

            QueueHostLocal("Scenario_BattleLifecycle_NoPendingAtEnd",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "battle_out_of_order_pending", ExpectedInt = 0 });
        }

        /// <summary>
        /// Shared-mode wrapper: the clan-mode pair is queued first and then the whole base suite,
        /// so a wrong clan mode is reported before any scenario step runs.
        /// </summary>
        private void BuildScenarioSharedSmokeSuite()
        {
            QueueClanModeAssertions("ScenarioShared", "Shared");
            BuildScenarioSmokeSuite();
        }

        /// <summary>
        /// The remaining Shared wrappers follow the same pattern, each passing its own prefix so
        /// the clan-mode step names differ from suite to suite.
        /// </summary>
        private void BuildGhostPresentationSharedSmokeSuite()
        {
            QueueClanModeAssertions("GhostPresentationShared", "Shared");
            BuildGhostPresentationSmokeSuite();
        }

        private void BuildSimBattleSharedSmokeSuite()
        {
            QueueClanModeAssertions("SimBattleShared", "Shared");
            BuildSimBattleSmokeSuite();
        }

        private void BuildSiegeStateSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeStateShared", "Shared");
            BuildSiegeStateSmokeSuite();
        }

        private void BuildSiegeDefenseSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeDefenseShared", "Shared");
            BuildSiegeDefenseSmokeSuite();
        }

        private void BuildSiegeSallyOutSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeSallyOutShared", "Shared");
            BuildSiegeSallyOutSmokeSuite();
        }

        private void BuildSiegeLiveAssaultSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeLiveAssaultShared", "Shared");
            BuildSiegeLiveAssaultSmokeSuite();
        }

        private void BuildSiegeLiveAssaultExtendedSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeLiveAssaultExtendedShared", "Shared");
            BuildSiegeLiveAssaultExtendedSmokeSuite();
        }

        private void BuildSiegeTakeoverSharedSmokeSuite()
        {
            QueueClanModeAssertions("SiegeTakeoverShared", "Shared");
            BuildSiegeTakeoverSmokeSuite();
        }

        /// <summary>
        /// Queues one host and one client clan-mode check, named prefix + _HostMode or _ClientMode
        /// + the expected mode. For example, prefix ScenarioShared with mode Shared gives
        /// ScenarioShared_HostModeShared and ScenarioShared_ClientModeShared. As in every remote
        /// observation in this file, the client packet's TestId repeats the step name.
        /// </summary>
        private void QueueClanModeAssertions(string prefix, string expectedMode)
        {
            // Use a long enough polling window for both host->client fixture setup and the
            // first shared mutation that resets presentation. A too-short host observation
            // here can report "Expected not reached" while the later host mutation test
            // still proves the exchange works, making diagnosis noisy. Successful polls
            // return early, so this does not slow normal runs.
            QueueHostObservation(prefix + "_HostMode" + expectedMode,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = expectedMode,
                    TimeoutSeconds = 20f
                });

            // Both sides get the same 20-second window, and the client compares against the same
            // expected string as the host.
            QueueRemoteObservation(prefix + "_ClientMode" + expectedMode,
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientMode" + expectedMode,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = expectedMode,
                    TimeoutSeconds = 20f
                }, "checking client clan mode");
        }

        /// <summary>
        /// Siege-state suite: the three host preconditions (ghost present, no encounter, no
        /// main-party map event), then the host AI siege mirror sequence and the client join/leave
        /// sequence, in that order.
        /// </summary>
        private void BuildSiegeStateSmokeSuite()
        {
            QueueHostLocal("SiegeState_GhostParty_Exists",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

            QueueHostLocal("SiegeState_NoEncounterAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "player_encounter_active", ExpectedInt = 0 });

            QueueHostLocal("SiegeState_NoMapEventAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_map_event", ExpectedInt = 0 });

            QueueHostAiSiegeMirrorStartEnd();
            QueueClientJoinLeaveMirroredSiege();
        }

        /// <summary>
        /// Uses the same three preconditions as the siege-state suite, then the merged-defender
        /// break-in stability sequence as its only scenario step.
        /// </summary>
        private void BuildSiegeDefenseSmokeSuite()
        {
            QueueHostLocal("SiegeDefense_GhostParty_Exists",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

            QueueHostLocal("SiegeDefense_NoEncounterAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "player_encounter_active", ExpectedInt = 0 });

            QueueHostLocal("SiegeDefense_NoMapEventAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_map_event", ExpectedInt = 0 });

            QueueMergedDefenderBreakInStability();
        }

        /// <summary>
        /// Uses the same preconditions again, then the missing-lord repair sequence. Unlike the
        /// break-in sequence above, this helper receives the suite name as a prefix.
        /// </summary>
        private void BuildSiegeDefenseMissingLordRepairSmokeSuite()
        {
            QueueHostLocal("SiegeDefenseMissingLordRepair_GhostParty_Exists",
                new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

            QueueHostLocal("SiegeDefenseMissingLordRepair_NoEncounterAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "player_encounter_active", ExpectedInt = 0 });

            QueueHostLocal("SiegeDefenseMissingLordRepair_NoMapEventAtStart",
                new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_map_event", ExpectedInt = 0 });

            QueueMergedDefenderMissingLordRepair("SiegeDefenseMissingLordRepair");
        }
    }
}
