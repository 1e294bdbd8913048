/*
 * Runs the host-side end-to-end steps of an "army together" test. The host main party and a ghost
 * party standing for the remote player are checked to be idle, then held in place and AI-frozen,
 * then joined into one kingdom army with either one as leader, and optionally put into a siege.
 * Host and client then observe the mirrored army and siege state, and a cleanup step tears
 * everything down. The fixture steps share state through `_armySmokeTarget`, which holds the
 * leader id, member id and settlement id and is read by the siege assertions and by cleanup. The
 * attacker steps read `_cachedSiegeSmokeTarget` instead. Steps that finish at once record a pass,
 * failure or skip and call `RunNextStep` on every exit path, while observation steps end by
 * handing off to `StartHostObservation`, `StartRemoteObservation` or
 * `StartClientMutationHostObservation`.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using HarmonyLib;
using SandBox;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.SaveSystem;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.InputSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class ArmyTogetherStep
        {
            /// <summary>
            /// Builds the army fixture in one pass. Each precondition is checked in a fixed order,
            /// and the first one that fails records a failure and advances the run without touching
            /// campaign state. If all pass, the parties are frozen and joined into a Patrolling
            /// army, with `ClientLeads` choosing the leader, and a siege is started when
            /// `RequiresSiege` is set.
            /// </summary>
            internal void CreateArmyFixture()
            {
                // For example, a `Prefix` of "ArmyTogether" gives the test id
                // "ArmyTogether_CreateFixture", and every record this step makes uses that id.
                string armyFixtureTestId = Prefix + "_CreateFixture";
                // The total is counted before any check, so an early precondition failure still
                // counts as one test.
                Behavior._total++;
                // The `ExpectedString` set here is only a readable label for failure reports. It
                // is overwritten with the real leader id once the army exists.
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_army_leader_id",
                    ExpectedString = ClientLeads ? "client-ghost-leader" : "host-main-leader"
                };
                MobileParty main = MobileParty.MainParty;
                MobileParty ghost = FindTestGhostParty();
                // Both parties must exist and be active. The ghost party stands for the remote
                // player and becomes the leader or the member depending on `ClientLeads`.
                if (main == null || !main.IsActive || ghost == null || !ghost.IsActive)
                {
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString, "", "main party or ghost party missing");
                    Behavior.RunNextStep();
                    return;
                }
                // An existing army membership on either party is reported with both current
                // leaders' ids and left unchanged, rather than being reused.
                if (main.Army != null || ghost.Army != null)
                {
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString,
                        "main=" + main.Army?.LeaderParty?.StringId + ";ghost=" + ghost.Army?.LeaderParty?.StringId,
                        "main party or ghost already belongs to an army");
                    Behavior.RunNextStep();
                    return;
                }
                // Only the main party is checked here for a settlement or map event, plus the
                // global player encounter. The ghost is not checked for these, unlike in
                // `PrepareParties`.
                if (main.CurrentSettlement != null || main.MapEvent != null || PlayerEncounter.Current != null)
                {
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString,
                        "", "main party not clean settlement=" + (main.CurrentSettlement?.StringId ?? "none") +
                             " mapEvent=" + (main.MapEvent?.EventType.ToString() ?? "none") +
                             " encounter=" + (PlayerEncounter.Current != null ? 1 : 0));
                    Behavior.RunNextStep();
                    return;
                }
                // Of the source parties found, only `armyLeader` is used below, and only for its
                // faction. It supplies the kingdom that owns the new army.
                if (!TryFindArmySmokeParties(out MobileParty armyLeader, out MobileParty selectedArmyMember, out string sourcePartyReason))
                {
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString, "", string.IsNullOrEmpty(sourcePartyReason) ? "no kingdom source party found" : sourcePartyReason);
                    Behavior.RunNextStep();
                    return;
                }

                // `MapFaction` is not always a `Kingdom`. A non-kingdom faction casts to null and
                // fails with the same reason text used for a missing source party.
                Kingdom kingdom = armyLeader.MapFaction as Kingdom;
                if (kingdom == null)
                {
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString, "", string.IsNullOrEmpty(sourcePartyReason) ? "no kingdom source party found" : sourcePartyReason);
                    Behavior.RunNextStep();
                    return;
                }

                // `siegeSettlement` stays null unless a siege is required. The attacker party
                // resolved alongside the target is discarded.
                Settlement siegeSettlement = null;
                if (RequiresSiege)
                {
                    // An empty filter lets `GetSiegeStateSmokeTarget` choose any candidate
                    // settlement.
                    SiegeSmokeTarget siegeTarget = Behavior.GetSiegeStateSmokeTarget("");
                    if (siegeTarget == null || !TryResolveSiegeStateSmokeTarget(siegeTarget, out siegeSettlement, out MobileParty ignoredSiegeAttackerParty))
                    {
                        Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString, "", "no clean siege settlement found");
                        Behavior.RunNextStep();
                        return;
                    }
                }

                // Every campaign mutation is inside this try block, so any exception becomes a
                // recorded failure and the step still advances at the end.
                try
                {
                    // Both parties are held and AI-frozen before the army is formed, so neither
                    // moves or takes decisions while the fixture is built and observed.
                    main.SetMoveModeHold();
                    ghost.SetMoveModeHold();
                    FreezePartyAiForE2E(main, armyFixtureTestId);
                    FreezePartyAiForE2E(ghost, armyFixtureTestId);
                    // When `ClientLeads` is true, the ghost leads and the host main party becomes
                    // the member. Otherwise the roles are reversed.
                    MobileParty leader = ClientLeads ? ghost : main;
                    MobileParty member = ClientLeads ? main : ghost;
                    // The client-led path goes through the `ArmySyncBehavior` debug helper with a
                    // reason string. The host-led path calls the `Army` constructor directly.
                    Army createdArmy = ClientLeads
                        ? ArmySyncBehavior.CreateArmyAllowingRemotePlayerProxyForDebug(
                            kingdom,
                            leader,
                            Army.ArmyTypes.Patrolling,
                            "e2e army-together client-led")
                        : new Army(kingdom, leader, Army.ArmyTypes.Patrolling);
                    // A null result is turned into an exception so the catch block records it like
                    // any other creation error.
                    if (createdArmy == null)
                    {
                        throw new InvalidOperationException("army creation returned null");
                    }
                    // Periodic army ticks are disabled on the new army before the member is added.
                    ArmySyncBehavior.DisableArmyPeriodicTicks(createdArmy);
                    ArmySyncBehavior.AddPartyToArmyForDebug(createdArmy, member, MergeParties, "e2e army-together");
                    // A siege is started only when it is required and a settlement was resolved
                    // above.
                    if (RequiresSiege && siegeSettlement != null)
                    {
                        // The hostile fixture is prepared before the leader is moved to the gate
                        // and the siege event is started at that settlement. The siege state is
                        // then pushed with a full sync.
                        EnsureHostileSiegeFixture(siegeSettlement, leader, armyFixtureTestId);
                        leader.Position = siegeSettlement.GatePosition;
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(siegeSettlement, leader);
                        SiegeSyncBehavior.Instance?.SendFullSync();
                    }
                    // `ScenarioName` holds the leader id, `Tag` the member id, and `Detail` the
                    // settlement id. `Detail` is empty for a non-siege run, which makes the siege
                    // assertions skip and makes cleanup leave sieges alone.
                    Behavior._armySmokeTarget = new ArmySmokeTarget
                    {
                        ScenarioName = leader.StringId,
                        Tag = member.StringId,
                        Detail = siegeSettlement?.StringId ?? ""
                    };
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e army-together create");
                    // This reads the leader of the host main party's army after creation. Since
                    // main is either the leader or the member, it is passed to `RecordPass` as the
                    // observed value next to the leader id now expected.
                    string hostLeaderBefore = main.Army?.LeaderParty?.StringId ?? "";
                    command.ExpectedString = leader.StringId;
                    Behavior.RecordPass(
                        armyFixtureTestId,
                        command,
                        "host-fixture",
                        hostLeaderBefore,
                        "clientLeads=" + ClientLeads +
                        ";leader=" + leader.StringId +
                        ";member=" + member.StringId +
                        ";merge=" + MergeParties +
                        ";settlement=" + (siegeSettlement?.StringId ?? ""));
                }
                catch (Exception ex)
                {
                    // `GetBaseException` unwraps nested exceptions to the innermost message. The
                    // expected value is the label or the leader id, depending on how far the step
                    // got.
                    Behavior.RecordFailure(armyFixtureTestId, command, "host-fixture", command.ExpectedString, "", ex.GetBaseException().Message);
                }
                // This line is reached after both success and failure, so the run always
                // continues.
                Behavior.RunNextStep();
            }
        }

        /// <summary>
        /// Validates and freezes the two parties without forming an army. It also clears
        /// `_armySmokeTarget`, so the siege assertions skip unless a later step sets the target
        /// again. `ExpectedInt` 0 states that the main party is not in an army.
        /// </summary>
        private sealed class PrepareArmyTogetherPartiesStep
        {
            public string Prefix;
            public HostTestBehavior Host;

            internal void PrepareParties()
            {
                string prepareTestId = Prefix + "_PrepareParties";
                Host._total++;
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_in_army",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                };
                // The same existence and activity check as the fixture step, but the failure
                // reports name the expected state in words.
                MobileParty main = MobileParty.MainParty;
                MobileParty ghost = FindTestGhostParty();
                if (main == null || !main.IsActive || ghost == null || !ghost.IsActive)
                {
                    Host.RecordFailure(prepareTestId, command, "host-prepare", "active host and ghost parties", "", "main party or ghost party missing");
                    Host.RunNextStep();
                    return;
                }
                if (main.Army != null || ghost.Army != null)
                {
                    Host.RecordFailure(prepareTestId, command, "host-prepare", "no existing player army", "main=" + main.Army?.LeaderParty?.StringId + ";ghost=" + ghost.Army?.LeaderParty?.StringId, "main party or ghost already belongs to an army");
                    Host.RunNextStep();
                    return;
                }
                // A stricter check than in `CreateArmyFixture`. Both parties must be outside any
                // settlement, map event or map event side, and no player encounter may be open.
                if (main.CurrentSettlement != null || main.MapEvent != null || main.Party?.MapEventSide != null
                    || ghost.CurrentSettlement != null || ghost.MapEvent != null || ghost.Party?.MapEventSide != null
                    || PlayerEncounter.Current != null)
                {
                    Host.RecordFailure(prepareTestId, command, "host-prepare", "clean map state",
                        "mainSettlement=" + (main.CurrentSettlement?.StringId ?? "none") + " mainMapEvent=" + (main.MapEvent?.EventType.ToString() ?? "none") + " "
                        + "ghostSettlement=" + (ghost.CurrentSettlement?.StringId ?? "none") + " ghostMapEvent=" + (ghost.MapEvent?.EventType.ToString() ?? "none") + " encounter=" + (PlayerEncounter.Current != null ? 1 : 0),
                        "player army parties are not clean");
                    Host.RunNextStep();
                    return;
                }

                // Holding and freezing happen only after every check passes, so a failed
                // preparation leaves the parties' AI as it was.
                main.SetMoveModeHold();
                ghost.SetMoveModeHold();
                FreezePartyAiForE2E(main, prepareTestId);
                FreezePartyAiForE2E(ghost, prepareTestId);
                // Clears any target left by an earlier scenario, so a stale settlement id cannot
                // drive the siege assertions or cleanup.
                Host._armySmokeTarget = null;
                Host.RecordPass(prepareTestId, command, "host-prepare", "ready", "main=" + main.StringId + ";ghost=" + ghost.StringId);
                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Starts a siege for an army that an earlier step has already formed. `ClientLeads` tells
        /// the step which party is expected to lead it.
        /// </summary>
        private sealed class StartArmyTogetherSiegeFixtureStep
        {
            public string Prefix;
            public HostTestBehavior Host;
            public bool ClientLeads;

            internal void StartSiegeFixture()
            {
                string siegeTestId = Prefix + "_StartSiege";
                Host._total++;
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_army_siege_settlement_id",
                    ExpectedString = "siege-settlement"
                };
                MobileParty main = MobileParty.MainParty;
                MobileParty ghost = FindTestGhostParty();
                // `army` and `member` are just main and ghost in role order, so only a missing
                // main or ghost can make this check fail. No `IsActive` check is made here.
                MobileParty army = ClientLeads ? ghost : main;
                MobileParty member = ClientLeads ? main : ghost;
                if (main == null || ghost == null || army == null || member == null)
                {
                    Host.RecordFailure(siegeTestId, command, "host-siege", "player army parties", "", "main party or ghost missing");
                    Host.RunNextStep();
                    return;
                }
                // The leader must lead its own army and the member must be in that same instance.
                // For example, with `ClientLeads` true, `ghost.Army.LeaderParty` must be the ghost
                // and `main.Army` must be the ghost's army.
                if (army.Army == null || army.Army.LeaderParty != army || member.Army != army.Army)
                {
                    Host.RecordFailure(siegeTestId, command, "host-siege", "joined player army", "leaderArmy=" + army.Army?.LeaderParty?.StringId + ";memberArmy=" + member.Army?.LeaderParty?.StringId, "player army was not joined before siege fixture");
                    Host.RunNextStep();
                    return;
                }

                // The siege target is resolved the same way as in `CreateArmyFixture`, with an
                // empty filter.
                SiegeSmokeTarget armySmokeTarget = Host.GetSiegeStateSmokeTarget("");
                if (armySmokeTarget == null || !TryResolveSiegeStateSmokeTarget(armySmokeTarget, out Settlement siegeSettlement, out MobileParty ignoredSiegeAttackerParty))
                {
                    Host.RecordFailure(siegeTestId, command, "host-siege", "clean siege settlement", "", "no clean siege settlement found");
                    Host.RunNextStep();
                    return;
                }

                try
                {
                    // Follows the fixture's order: make the settlement hostile, move the leader to
                    // the gate, start the siege, then send the siege sync followed by the army
                    // sync.
                    EnsureHostileSiegeFixture(siegeSettlement, army, siegeTestId);
                    army.Position = siegeSettlement.GatePosition;
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(siegeSettlement, army);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e army-together siege");
                    // Filling `Detail` with the settlement id is what lets the later siege
                    // assertions run instead of skipping.
                    Host._armySmokeTarget = new ArmySmokeTarget
                    {
                        ScenarioName = army.StringId,
                        Tag = member.StringId,
                        Detail = siegeSettlement.StringId
                    };
                    // The expected value becomes the real settlement id. It is reported as both
                    // expected and observed, since the siege was just started here.
                    command.ExpectedString = siegeSettlement.StringId;
                    Host.RecordPass(siegeTestId, command, "host-siege", siegeSettlement.StringId, "leader=" + army.StringId + ";member=" + member.StringId + ";settlement=" + siegeSettlement.StringId);
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(siegeTestId, command, "host-siege", command.ExpectedString, "", ex.GetBaseException().Message);
                }
                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Checks that the host's main party and the ghost both report the same army leader.
        /// `UseGhost` chooses whether that leader is the ghost or the host main party.
        /// </summary>
        private sealed class ArmyMembershipAssertions
        {
            public bool UseGhost;
            public HostTestBehavior Host;
            public string Prefix;

            internal void ObserveHostMainArmyLeader()
            {
                MobileParty main = MobileParty.MainParty;
                MobileParty ghost = FindTestGhostParty();
                // `??` binds tighter than `?:`, so this reads as `UseGhost ? (ghost id or
                // "missing-ghost") : (main id or "missing-main")`. A missing party yields a
                // sentinel string instead of a null.
                string expectedLeader = UseGhost ? ghost?.StringId ?? "missing-ghost" : main?.StringId ?? "missing-main";
                // Counted here, then handed to a host observation with a 5 second timeout. This
                // method does not call `RunNextStep` itself.
                Host._total++;
                Host.StartHostObservation(Prefix + "_HostMainArmyLeader", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_army_leader_id",
                    ExpectedString = expectedLeader,
                    TimeoutSeconds = 5f
                });
            }

            internal void ObserveHostGhostArmyLeader()
            {
                MobileParty main = MobileParty.MainParty;
                MobileParty ghost = FindTestGhostParty();
                // The same expected leader as the main-party check, so both observations agree on
                // one leader id.
                string expectedLeader = UseGhost ? ghost?.StringId ?? "missing-ghost" : main?.StringId ?? "missing-main";
                Host._total++;
                Host.StartHostObservation(Prefix + "_HostGhostArmyLeader", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_army_leader_id",
                    ExpectedString = expectedLeader,
                    TimeoutSeconds = 5f
                });
            }
        }

        /// <summary>
        /// Observes the siege recorded in `_armySmokeTarget.Detail` from both sides. Each check
        /// skips when no siege fixture was created. The two client checks go through
        /// `StartRemoteObservation` with 20 seconds and no `_total` increment here, while the host
        /// ghost check counts itself and uses 5 seconds.
        /// </summary>
        private sealed class SiegeAssertionSteps
        {
            public HostTestBehavior Host;
            public string Prefix;

            internal void ObserveClientArmySiegeSettlement()
            {
                // `Detail` is empty when the fixture ran without a siege, when `PrepareParties`
                // cleared the target, or when fixture creation failed before the target was set.
                if (Host._armySmokeTarget == null || string.IsNullOrWhiteSpace(Host._armySmokeTarget.Detail))
                {
                    Host.RecordSkip(Prefix + "_ClientArmySiegeSettlement", "army-together siege fixture was not created");
                    Host.RunNextStep();
                    return;
                }
                // The remote packet carries its own `TestId` and Observe mode, which the host
                // observation packets in this file do not set.
                Host.StartRemoteObservation(Prefix + "_ClientArmySiegeSettlement", new TestCommandPacket
                {
                    TestId = Prefix + "_ClientArmySiegeSettlement",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_army_siege_settlement_id",
                    ExpectedString = Host._armySmokeTarget.Detail,
                    TimeoutSeconds = 20f
                }, "checking client same-army siege settlement=" + Host._armySmokeTarget.Detail);
            }

            internal void ObserveClientArmySiegeMenuInvariant()
            {
                if (Host._armySmokeTarget == null || string.IsNullOrWhiteSpace(Host._armySmokeTarget.Detail))
                {
                    Host.RecordSkip(Prefix + "_ClientArmySiegeMenuInvariant", "army-together siege fixture was not created");
                    Host.RunNextStep();
                    return;
                }
                // Uses the same guard and expected settlement id as the settlement check, but
                // reads the client's siege menu invariant key.
                Host.StartRemoteObservation(Prefix + "_ClientArmySiegeMenuInvariant", new TestCommandPacket
                {
                    TestId = Prefix + "_ClientArmySiegeMenuInvariant",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_army_siege_menu_invariant",
                    ExpectedString = Host._armySmokeTarget.Detail,
                    TimeoutSeconds = 20f
                }, "checking client same-army siege menu invariant=" + Host._armySmokeTarget.Detail);
            }

            internal void ObserveHostGhostSiegeSettlement()
            {
                if (Host._armySmokeTarget == null || string.IsNullOrWhiteSpace(Host._armySmokeTarget.Detail))
                {
                    Host.RecordSkip(Prefix + "_HostGhostSiegeSettlement", "army-together siege fixture was not created");
                    Host.RunNextStep();
                    return;
                }
                // Only this host-side siege check increments the total in this class. The client
                // checks leave counting to the remote observation path.
                Host._total++;
                Host.StartHostObservation(Prefix + "_HostGhostSiegeSettlement", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_siege_settlement_id",
                    ExpectedString = Host._armySmokeTarget.Detail,
                    TimeoutSeconds = 5f
                });
            }
        }

        /// <summary>
        /// Tears down the army fixture in order. It ends any recorded siege, disbands every army
        /// either party belongs to, detaches any leftover membership, clears map state, unfreezes
        /// AI, syncs both systems and clears the target. A failed disband is logged and does not
        /// fail the step, but any other exception does.
        /// </summary>
        private sealed class ArmyCleanupSteps
        {
            public HostTestBehavior Host;
            public string Prefix;

            internal void CleanupArmyTogether()
            {
                Host._total++;
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_army_leader_id",
                    ExpectedString = ""
                };
                try
                {
                    MobileParty main = MobileParty.MainParty;
                    MobileParty ghost = FindTestGhostParty();
                    // A siege is force-ended only when a siege fixture was recorded and its
                    // settlement can still be found.
                    if (Host._armySmokeTarget != null && !string.IsNullOrWhiteSpace(Host._armySmokeTarget.Detail))
                    {
                        Settlement settlement = Settlement.Find(Host._armySmokeTarget.Detail);
                        if (settlement != null)
                        {
                            // `ScenarioName` holds the leader id. If it matches the main party,
                            // main is passed as the besieger, otherwise the ghost is. For example,
                            // a client-led fixture stores the ghost id, so the ghost is passed.
                            ForceEndSiegeForTest(settlement, Host._armySmokeTarget.ScenarioName == main?.StringId ? main : ghost, Prefix);
                        }
                    }
                    // When both parties share one army, `Distinct` makes sure it is disbanded only
                    // once. `ToList` takes a snapshot before disbanding changes membership.
                    foreach (Army army in new[] { main?.Army, ghost?.Army }.Where(candidate => candidate != null).Distinct().ToList())
                    {
                        // Each disband has its own try block, so one failure is logged and the
                        // loop moves on to the next army.
                        try
                        {
                            DisbandArmyAction.ApplyByUnknownReason(army);
                        }
                        catch (Exception ex)
                        {
                            global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + Prefix + ": disband failed " + ex.Message);
                        }
                    }
                    // Any party still attached to an army after the disbands is detached
                    // explicitly.
                    if (main?.Army != null)
                    {
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(main, Prefix + " cleanup");
                    }
                    if (ghost?.Army != null)
                    {
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(ghost, Prefix + " cleanup");
                    }
                    // Each party is handled on its own null guard, so cleanup still runs for
                    // whichever party exists.
                    if (main != null)
                    {
                        ClearArmyTogetherMapStateForTest(main, Prefix);
                        UnfreezePartyAiForE2E(main, Prefix);
                    }
                    if (ghost != null)
                    {
                        ClearArmyTogetherMapStateForTest(ghost, Prefix);
                        UnfreezePartyAiForE2E(ghost, Prefix);
                    }
                    // Both syncs run only after all mutations, so peers receive the final cleaned
                    // state.
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e army-together cleanup");
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    // Cleared so no later step reads this scenario's leader or settlement.
                    Host._armySmokeTarget = null;
                    Host.RecordPass(Prefix + "_Cleanup", command, "host-cleanup", "", "army together fixture cleaned");
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(Prefix + "_Cleanup", command, "host-cleanup", "", "", ex.GetBaseException().Message);
                }
                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Drives the live-siege attacker scenario. The host starts a siege, the client mirrors it,
        /// the ghost joins the host camp, a merged attacker request is handled, and both sides
        /// observe the merged mode. Every step after the first reads `_cachedSiegeSmokeTarget` and
        /// skips with a message naming the step it depends on when that target is missing.
        /// </summary>
        private sealed class AttackerSiegeStep
        {
            public string Prefix;
            public HostTestBehavior Host;
            public string SettlementFilter;
            public HostTestBehavior.AttackerRole AttackerRole;

            internal void MirrorHostAttackerSiege()
            {
                string siegeTestId = Prefix + "_HostAttacker_ClientMirrorStart";
                // `SettlementFilter` narrows which fortification the siege target may use.
                SiegeSmokeTarget siegeStateTarget = Host.GetSiegeStateSmokeTarget(SettlementFilter);
                if (siegeStateTarget == null || !TryResolveSiegeStateSmokeTarget(siegeStateTarget, out Settlement settlement, out MobileParty ignoredAttackerParty))
                {
                    Host.RecordSkip(siegeTestId, "no clean fortification fixture found");
                    Host.RunNextStep();
                    return;
                }

                // This writes the owner clan id into the shared target object's `Label`, or an
                // empty string when the settlement has no owner clan.
                siegeStateTarget.Label = settlement.OwnerClan?.StringId ?? "";
                // `AttackerRole` is passed through to the start helper, which reports its reason
                // in `error` when it returns false.
                if (!TryStartHostPlayerAttackerSiegeForTest(settlement, siegeTestId, out string error, AttackerRole))
                {
                    // On failure, the observed value is whatever settlement the main party's
                    // besieger camp is now besieging, or empty if there is none.
                    Host.RecordFailure(
                        siegeTestId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_siege_settlement_id", ExpectedString = settlement.StringId },
                        "host-attacker-live-siege",
                        settlement.StringId,
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        error);
                    Host.RunNextStep();
                    return;
                }

                // The client is asked to see `siege_active` equal to 1 at this settlement within
                // 15 seconds. `_total` is not incremented here.
                Host.StartRemoteObservation(siegeTestId, new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                }, "mirroring host attacker live siege at " + settlement.StringId);
            }

            internal void JoinClientAttackerToHostCamp()
            {
                string siegeTestId = Prefix + "_ClientAttacker_GhostJoinsHostCamp";
                SiegeSmokeTarget siegeStateTarget = Host._cachedSiegeSmokeTarget;
                // The settlement is looked up again so a target that no longer resolves is skipped
                // rather than sent to the client.
                if (siegeStateTarget == null || Settlement.Find(siegeStateTarget.SettlementId) == null)
                {
                    Host.RecordSkip(siegeTestId, "no live siege fixture from mirror-ready step");
                    Host.RunNextStep();
                    return;
                }
                // Two packets are sent. The first asks the client to mutate and push a join as
                // attacker within 8 seconds. The second has the host observe, within 15 seconds,
                // that the ghost reports this siege settlement.
                Host.StartClientMutationHostObservation(siegeTestId, new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = siegeStateTarget.SettlementId,
                    Key = "join_siege_as_attacker",
                    ExpectedString = siegeStateTarget.SettlementId,
                    TimeoutSeconds = 8f
                }, new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_siege_settlement_id",
                    ExpectedString = siegeStateTarget.SettlementId,
                    TimeoutSeconds = 15f
                }, "client joining host attacker live siege at " + siegeStateTarget.SettlementId);
            }

            /// <summary>
            /// Runs synchronously on the host. It simulates the ghost clicking the main party in
            /// the merged siege and passes if the siege sync behaviour reports the request handled.
            /// Skips happen before `_total` is incremented, so only attempted requests are counted.
            /// </summary>
            internal void RequestMergedAttackerAccepted()
            {
                string siegeTestId = Prefix + "_MergedAttacker_RequestAccepted";
                SiegeSmokeTarget siegeStateTarget = Host._cachedSiegeSmokeTarget;
                bool handled;
                TestCommandPacket command;
                // Unlike the next two steps, this one re-resolves the cached target, so a stale
                // settlement skips here.
                if (siegeStateTarget == null || !TryResolveSiegeStateSmokeTarget(siegeStateTarget, out Settlement settlement, out MobileParty ignoredAttackerParty))
                {
                    Host.RecordSkip(siegeTestId, "no live siege fixture from client join step");
                    Host.RunNextStep();
                    return;
                }

                MobileParty ghost = FindTestGhostParty();
                MobileParty main = MobileParty.MainParty;
                if (ghost == null || main == null)
                {
                    Host.RecordSkip(siegeTestId, "ghost or main party missing");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = siegeStateTarget.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString()
                };
                handled = false;
                string error;
                try
                {
                    // A missing `SiegeSyncBehavior` instance yields false through `??`, which is
                    // reported as an unhandled request.
                    handled = SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(ghost, main) ?? false;
                    error = "";
                }
                catch (Exception ex)
                {
                    handled = false;
                    error = ex.GetBaseException().Message;
                }

                if (!handled)
                {
                    // When `handled` is false without an exception, the error is empty and a
                    // generic reason is recorded instead.
                    Host.RecordFailure(siegeTestId, command, "host-merge-request", command.ExpectedString, "", string.IsNullOrEmpty(error) ? "merged siege ghost-click request was not handled" : error);
                    Host.RunNextStep();
                    return;
                }
                // Only acceptance is recorded here. The expected Attacker mode in `command` is
                // what the next step observes on the host.
                Host.RecordPass(siegeTestId, command, "host-merge-request", "handled", "handled");
                Host.RunNextStep();
            }

            /// <summary>
            /// Observes, within 20 seconds, that the host's merged siege mode for the cached
            /// settlement is Attacker. The settlement is not re-checked here.
            /// </summary>
            internal void ObserveHostMergedAttackerActive()
            {
                string siegeTestId = Prefix + "_HostMergedAttacker_Active";
                SiegeSmokeTarget siegeStateTarget = Host._cachedSiegeSmokeTarget;
                if (siegeStateTarget == null)
                {
                    Host.RecordSkip(siegeTestId, "no live siege fixture from merge request step");
                    Host.RunNextStep();
                    return;
                }
                Host._total++;
                Host.StartHostObservation(siegeTestId, new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = siegeStateTarget.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 20f
                });
            }

            /// <summary>
            /// Observes on the client, within 20 seconds, that the merged siege waiting mode is
            /// Attacker at the cached settlement. This is the last step of the sequence.
            /// </summary>
            internal void WatchClientMergedAttackerWaiting()
            {
                string siegeTestId = Prefix + "_ClientMergedAttacker_Waiting";
                SiegeSmokeTarget siegeStateTarget = Host._cachedSiegeSmokeTarget;
                if (siegeStateTarget == null)
                {
                    Host.RecordSkip(siegeTestId, "no live siege fixture from merge active step");
                    Host.RunNextStep();
                    return;
                }

                Host.StartRemoteObservation(siegeTestId, new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = siegeStateTarget.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 20f
                }, "watching client merged attacker wait at " + siegeStateTarget.SettlementId);
            }
        }

        private sealed partial class AttackerScenarioState
        {
            /// <summary>
            /// These fields hold the same configuration as `AttackerSiegeStep`: owning host, test
            /// id prefix, settlement filter and attacker role.
            /// </summary>
            public HostTestBehavior Host;
            public string Prefix;
            public string SettlementFilter;
            public HostTestBehavior.AttackerRole AttackerRole;
        }
    }
}
