/*
 * Defines the step objects that the host-side end-to-end test runner executes in sequence, along
 * with small predicate holders used with LINQ. Each step keeps its inputs in public fields plus a
 * back-reference to the owning HostTestBehavior. Its Execute method does one of three things:
 * records a result and calls RunNextStep, passes the rest to a behavior method such as
 * RunHostLocal or StartRemoteObservation, or sets the shared wait fields (_currentTestId,
 * _currentCommand, _waitMode, _elapsed, _timeout) for the behavior's polling to finish. Steps that
 * increment _total count as tests, while steps that only call RecordSkip leave _total untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class HideoutEntryHostStartLiveBattleStep
        {
            /// <summary>
            /// Sets up a hideout battle on the host and checks that the live battle starts. It
            /// opens a player encounter against the hideout, makes sure a MapEvent exists, arms the
            /// ghost merge, and starts the live battle. If that battle is not yet marked active in
            /// the same frame, it hands over to a host observation instead of failing at once.
            /// </summary>
            internal void Execute()
            {
                string testId = BaseTestId + "_HostStartsHideoutLiveBattle";
                // The counter goes up before any precondition check, so every early failure below
                // counts as a run test.
                Behavior._total++;
                // The packet describes the probe a later host observation polls: the key
                // "spnative_live_scene_active" must reach 1 within 20 seconds. The RecordFailure
                // calls also report against this packet.
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                };
                try
                {
                    if (Campaign.Current == null || MobileParty.MainParty == null)
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "live battle started", "", "campaign/main party not loaded");
                        Behavior.RunNextStep();
                        return;
                    }
                    // A leftover encounter or map event would make Start and SetupFields below act
                    // on stale state, so the step fails instead of starting over it.
                    if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null)
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "clean encounter", "active", "player encounter/map event already active");
                        Behavior.RunNextStep();
                        return;
                    }
                    // The fixture helper returns the id of a hideout to attack, or a failure text
                    // that is passed straight into the record.
                    if (!TryPrepareHideoutClientClearFixture(out var settlementId, out var failure))
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "attackable hideout", "", failure);
                        Behavior.RunNextStep();
                        return;
                    }
                    Settlement hideout = Settlement.Find(settlementId);
                    // The fixture gave an id, but the settlement must still resolve, carry a
                    // PartyBase for SetupFields, and be a hideout.
                    if (hideout?.Party == null || !hideout.IsHideout)
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "hideout settlement", settlementId, "resolved settlement is not a hideout");
                        Behavior.RunNextStep();
                        return;
                    }
                    // Moving the main party is best effort. An exception is only logged and the
                    // encounter is still tried from wherever the party stands.
                    try
                    {
                        MobileParty.MainParty.Position = new CampaignVec2(hideout.GetPosition2D, true);
                    }
                    catch (Exception ex)
                    {
                        Behavior._log.Add("[BT TEST] hideout teleport skipped: " + ex.GetBaseException().Message);
                    }
                    PlayerEncounter.Start();
                    // The main party and the hideout's party are set as the two sides of the new
                    // encounter.
                    PlayerEncounter.Current.SetupFields(PartyBase.MainParty, hideout.Party);
                    // StartBattle and Update only run when setup has not already made a battle.
                    // The check on the next line catches the case where neither route produced
                    // one.
                    if (PlayerEncounter.Battle == null)
                    {
                        PlayerEncounter.StartBattle();
                        PlayerEncounter.Update();
                    }
                    if (PlayerEncounter.Battle == null)
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "hideout battle", "none", "PlayerEncounter.StartBattle did not create a hideout MapEvent");
                        Behavior.RunNextStep();
                        return;
                    }
                    // Holds the failure text when Instance is null: the && short-circuits, so
                    // ArmHideoutGhostMergeForE2E never writes to reason. On success, reason holds
                    // whatever that method put out and is shown after "arm=".
                    string reason = "no BattleSyncBehavior instance";
                    if (!(BattleSyncBehavior.Instance != null && BattleSyncBehavior.Instance.ArmHideoutGhostMergeForE2E(out reason)))
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "ghost merge armed", "", "arm failed: " + reason);
                        Behavior.RunNextStep();
                        return;
                    }
                    bool isHideoutBattle = PlayerEncounter.Battle.EventType == MapEvent.BattleTypes.Hideout;
                    // When there is no SpNativeBattleBehavior instance, nothing starts here and
                    // the InSpNativeBattle check below decides the outcome.
                    SpNativeBattleBehavior.Instance?.StartLiveBattleForE2E();
                    // Example of the observed text:
                    // "settlement=<id>;hideout=1;arm=<reason>;inSpNative=0;battleId=(none)".
                    string observed = $"settlement={settlementId};hideout={(isHideoutBattle ? 1 : 0)};arm={reason};" + $"inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)};" + "battleId=" + (CoopSession.SpNativeBattleId ?? "(none)");
                    // Three outcomes. A hideout battle already flagged InSpNativeBattle passes. A
                    // hideout battle not yet flagged waits on the probe. Any other battle type
                    // fails.
                    if (isHideoutBattle && CoopSession.InSpNativeBattle)
                    {
                        Behavior.RecordPass(testId, command, "host-hideout", "live battle started", observed);
                    }
                    else if (isHideoutBattle)
                    {
                        Behavior._log.Add("[BT TEST] " + testId + ": live battle did not flip InSpNativeBattle in the start frame; waiting for scene-active probe observed=" + observed);
                        // Returns without RunNextStep, so StartHostObservation now owns this
                        // test's result. _total was already incremented above for it.
                        Behavior.StartHostObservation(testId, command);
                        return;
                    }
                    else
                    {
                        Behavior.RecordFailure(testId, command, "host-hideout", "live battle started", observed, "host did not start the SP-native hideout live battle");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown in the steps above, including from Start, SetupFields
                    // or the arm call, is recorded as a failure, and the runner still moves on.
                    Behavior.RecordFailure(testId, command, "host-hideout", "live battle started", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }

        /// <summary>
        /// Prepares a hideout troop selection on the host without running any menu. It enlarges the
        /// main party and stores a merged roster and a host selection for later hideout steps to
        /// read.
        /// </summary>
        private sealed class ArmSelectionStep
        {
            public string BaseTestId;

            public HostTestBehavior Behavior;

            internal void Execute()
            {
                string testId = BaseTestId + "_ArmSelection";
                Behavior._total++;
                TestCommandPacket command = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "hideout_selection_armed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                };
                try
                {
                    // The null-conditional gives null when MBObjectManager.Instance is missing,
                    // and that case lands in the combined check below.
                    CharacterObject recruit = MBObjectManager.Instance?.GetObject<CharacterObject>("imperial_recruit");
                    CharacterObject legionary = MBObjectManager.Instance?.GetObject<CharacterObject>("imperial_legionary");
                    MobileParty mainParty = MobileParty.MainParty;
                    if (recruit == null || legionary == null || mainParty == null)
                    {
                        // The observed text gives 1 or 0 for each of the three items, for example
                        // "low=1;high=0;party=1" when the legionary id does not resolve.
                        Behavior.RecordFailure(testId, command, "host", "recruit/legionary/party present", $"low={(recruit != null ? 1 : 0)};high={(legionary != null ? 1 : 0)};party={(mainParty != null ? 1 : 0)}", "vanilla troop ids or main party not available");
                        Behavior.RunNextStep();
                        return;
                    }
                    // Four recruits and four legionaries go into the real main party roster. These
                    // troops are kept after the test, so later steps see the larger party.
                    mainParty.MemberRoster.AddToCounts(recruit, 4);
                    mainParty.MemberRoster.AddToCounts(legionary, 4);
                    // The merged roster is separate from the main party: the main hero (when
                    // present) plus three recruits. With a hero, N in the observed text is 4, and
                    // without one it is 3.
                    TroopRoster mergedTroops = TroopRoster.CreateDummyTroopRoster();
                    CharacterObject characterObject = Hero.MainHero?.CharacterObject;
                    if (characterObject != null)
                    {
                        mergedTroops.AddToCounts(characterObject, 1);
                    }
                    mergedTroops.AddToCounts(recruit, 3);
                    HideoutCoopMenuBehavior.PendingMergedHideoutTroops = mergedTroops;
                    Dictionary<CharacterObject, int> selectedTroops = new Dictionary<CharacterObject, int>();
                    // The host selection lists only the three recruits; the remote troop
                    // dictionary stays empty.
                    selectedTroops.Add(recruit, 3);
                    Dictionary<CharacterObject, int> remoteTroops = new Dictionary<CharacterObject, int>();
                    HideoutCoopSelectionRegistry.SetForHost(selectedTroops, true, remoteTroops, false);
                    Behavior.RecordPass(testId, command, "host", "selection armed", $"added_low=4;added_high=4;selected=imperial_recruit:3;N={mergedTroops.TotalManCount}");
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(testId, command, "host", "selection armed", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }

        /// <summary>
        /// Predicate holder matching a Hero by exact StringId with ordinal ==. HeroStringId must be
        /// set before Matches is passed to a LINQ call.
        /// </summary>
        private sealed class HeroIdMatch
        {
            public string HeroStringId;

            internal bool Matches(Hero hero)
            {
                return hero.StringId == HeroStringId;
            }
        }

        /// <summary>
        /// Has the same comparison as HeroIdMatch: a Hero matches when its StringId equals
        /// HeroStringId.
        /// </summary>
        private sealed class HeroIdLookup
        {
            public string HeroStringId;

            internal bool Matches(Hero hero)
            {
                return hero.StringId == HeroStringId;
            }
        }

        /// <summary>
        /// Predicate holder matching a MobileParty whose StringId equals Target.TargetId. Target
        /// must be set, or Matches throws a NullReferenceException.
        /// </summary>
        private sealed class AiTroopContext
        {
            public AiPartyTarget Target;

            internal bool Matches(MobileParty party)
            {
                return party.StringId == Target.TargetId;
            }
        }

        /// <summary>
        /// Has the same test as AiTroopContext, comparing a party's StringId with Target.TargetId.
        /// </summary>
        private sealed class PartyIdLookup
        {
            public AiPartyTarget Target;

            internal bool Matches(MobileParty party)
            {
                return party.StringId == Target.TargetId;
            }
        }

        /// <summary>
        /// Runs a simulated field battle between the main party and a bandit party, then checks
        /// that the encounter, the map event and the bandit roster are all cleaned up. When the
        /// main party shares an army with the test ghost party, it first checks that the ghost
        /// joined the player's side of the battle.
        /// </summary>
        private sealed class BanditBattleCleanupStep
        {
            public string BaseTestId;

            public HostTestBehavior Behavior;

            internal void Execute()
            {
                string testId = BaseTestId + "_HostBanditBattleCleanup";
                // These checks use RecordSkip and come before _total++, so a save without the
                // needed state does not count as a run test.
                if (Campaign.Current == null || MobileParty.MainParty == null || Hero.MainHero == null)
                {
                    Behavior.RecordSkip(testId, "campaign/main party/main hero not loaded");
                    Behavior.RunNextStep();
                    return;
                }
                if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null)
                {
                    Behavior.RecordSkip(testId, "player encounter already active at test start");
                    Behavior.RunNextStep();
                    return;
                }
                MobileParty bandit = FindSimBattleBandit();
                if (bandit == null)
                {
                    Behavior.RecordSkip(testId, "no active bandit party found");
                    Behavior.RunNextStep();
                    return;
                }
                // MBObjectManager.Instance is used without a null check here, unlike in
                // ArmSelectionStep.
                CharacterObject champion = MBObjectManager.Instance.GetObject<CharacterObject>("battanian_fian_champion");
                if (champion == null)
                {
                    Behavior.RecordSkip(testId, "troop battanian_fian_champion not found");
                    Behavior.RunNextStep();
                    return;
                }
                Behavior._total++;
                try
                {
                    // The holder keeps the ghost party so that ghost.Matches can be used as an Any
                    // predicate over InvolvedParties.
                    GhostPartyHolder ghost = new GhostPartyHolder();
                    MobileParty mainParty = MobileParty.MainParty;
                    string banditId = bandit.StringId;
                    // The bandit is moved only when a valid nearby map spot is found; otherwise it
                    // keeps its position. Hold mode stops it from moving away before the encounter
                    // starts.
                    Vec2? nearbyPosition = FindValidNearbyMapPosition(mainParty.Position.ToVec2());
                    if (nearbyPosition.HasValue)
                    {
                        bandit.Position = new CampaignVec2(nearbyPosition.Value, true);
                    }
                    bandit.SetMoveModeHold();
                    int totalManCount = mainParty.MemberRoster.TotalManCount;
                    // Brings the main party to at least 200 men and at least 50 more than before.
                    // Example: 30 men gives max(80, 200) = 200, so 170 champions are added; 180
                    // men gives max(230, 200) = 230, so 50 are added.
                    int targetManCount = Math.Max(totalManCount + 50, 200);
                    mainParty.MemberRoster.AddToCounts(champion, targetManCount - totalManCount);
                    EncounterManager.StartPartyEncounter(mainParty.Party, bandit.Party);
                    if (PlayerEncounter.Current == null)
                    {
                        Behavior.RecordFailure(testId, new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "player_encounter_active",
                            ExpectedInt = 1
                        }, "host-sim", "created player encounter", "none", "native StartPartyEncounter did not create a player encounter");
                        Behavior.RunNextStep();
                        return;
                    }
                    // The meeting is run before StartBattle, and StartBattle's return value is the
                    // map event that every later check compares against.
                    PlayerEncounter.DoMeeting();
                    MapEvent mapEvent = PlayerEncounter.StartBattle();
                    if (mapEvent == null)
                    {
                        Behavior.RecordFailure(testId, new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_map_event",
                            ExpectedInt = 1
                        }, "host-sim", "created player map event", "none", "native PlayerEncounter.StartBattle did not create a player map event");
                        Behavior.RunNextStep();
                        return;
                    }
                    ghost.GhostParty = FindTestGhostParty();
                    // The composition check only runs when the main party is in an army and the
                    // ghost is in that same army. A null ghost gives a null Army, which never
                    // equals a non-null army, so the block is skipped.
                    if (mainParty.Army != null && ghost.GhostParty?.Army == mainParty.Army)
                    {
                        // The ghost counts as part of the event if either its party's side belongs
                        // to this event or the party's own MapEvent reference is this event.
                        bool ghostInMapEvent = ghost.GhostParty.Party?.MapEventSide?.MapEvent == mapEvent || ghost.GhostParty.MapEvent == mapEvent;
                        BattleSideEnum? ghostMissionSide = ghost.GhostParty.Party?.MapEventSide?.MissionSide;
                        // A ghost with no side becomes None, and onPlayerSide then fails because
                        // it also requires PlayerSide to be something other than None.
                        BattleSideEnum ghostSide = ghostMissionSide.GetValueOrDefault(BattleSideEnum.None);
                        bool onPlayerSide = mapEvent.PlayerSide != BattleSideEnum.None && ghostSide == mapEvent.PlayerSide;
                        bool involved = mapEvent.InvolvedParties.Any(ghost.Matches);
                        global::Diagnostics.DiagnosticLog2.Write("[BT TEST] ArmyTogether battle composition ghost=" + ghost.GhostParty.StringId + " " + $"ghostInMapEvent={ghostInMapEvent} ghostSide={ghostSide} " + $"playerSide={mapEvent.PlayerSide} involved={involved}");
                        // A failure on any of the three checks still tears down the battle before
                        // recording. The teardown matches the normal path below, so the next step
                        // starts from the map.
                        if (!ghostInMapEvent || !onPlayerSide || !involved)
                        {
                            // The battle is ended by cheat, the player side is forced to win, and
                            // Update is pumped up to 12 times until the encounter clears. Finish
                            // is the fallback if the encounter is still there after that.
                            PlayerEncounter.EndBattleByCheat(forcePlayerToRun: true);
                            mapEvent.SetOverrideWinner(mapEvent.PlayerSide);
                            for (int i = 0; i < 12 && PlayerEncounter.Current != null; i++)
                            {
                                PlayerEncounter.Update();
                            }
                            if (PlayerEncounter.Current != null)
                            {
                                PlayerEncounter.Finish();
                            }
                            ReturnToMapStateForE2E(testId);
                            // Unpausing under its own reason string keeps this exit path apart
                            // from the normal "E2ESimBattle" unpause.
                            CoopSubModule.SetPaused(isPaused: false, "E2ESimBattleCompositionFailure", apply: true);
                            Behavior.RecordFailure(testId, new TestCommandPacket
                            {
                                TargetKind = TestTargetKind.GhostParty,
                                Key = "ghost_map_event_active",
                                ExpectedInt = 1
                            }, "host-sim", $"same-army ghost joined player side {mapEvent.PlayerSide}", $"ghostInMapEvent={ghostInMapEvent} ghostSide={ghostSide} involved={involved}", "same-army ghost was not part of the host battle composition");
                            Behavior.RunNextStep();
                            return;
                        }
                    }
                    // Normal teardown, the same sequence as the failure branch above: cheat end,
                    // forced player win, up to 12 Update calls, then Finish if needed.
                    PlayerEncounter.EndBattleByCheat(forcePlayerToRun: true);
                    mapEvent.SetOverrideWinner(mapEvent.PlayerSide);
                    for (int j = 0; j < 12 && PlayerEncounter.Current != null; j++)
                    {
                        PlayerEncounter.Update();
                    }
                    if (PlayerEncounter.Current != null)
                    {
                        PlayerEncounter.Finish();
                    }
                    ReturnToMapStateForE2E(testId);
                    // Zero-count entries left after the battle are removed first, so the roster
                    // checks below only see real troops.
                    bandit.MemberRoster.RemoveZeroCounts();
                    bandit.PrisonRoster.RemoveZeroCounts();
                    bool rosterRepaired = BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(bandit, testId + "-cleanup");
                    // A roster with no entries but a positive TotalManCount is treated as
                    // inconsistent. Example: Count 0 with TotalManCount 5.
                    bool rosterInconsistent = bandit.MemberRoster.Count == 0 && bandit.MemberRoster.TotalManCount > 0;
                    // An active bandit is destroyed when it has no men left, when its roster cache
                    // needed repair, or when it is inconsistent. A healthy bandit with survivors
                    // is left alone.
                    if (bandit.IsActive && (bandit.MemberRoster.TotalManCount <= 0 || rosterRepaired || rosterInconsistent))
                    {
                        if (rosterRepaired || rosterInconsistent)
                        {
                            global::Diagnostics.DiagnosticLog2.Write("[BT TEST] " + testId + ": destroying invalid defeated bandit roster " + $"party={bandit.StringId} troops={bandit.MemberRoster.TotalManCount} entries={bandit.MemberRoster.Count}");
                        }
                        DestroyPartyAction.Apply(mainParty.Party, bandit);
                    }
                    CoopSubModule.SetPaused(isPaused: false, "E2ESimBattle", apply: true);
                    // Passes only when no encounter or map event remains and the bandit is either
                    // destroyed or still has men. An active bandit with zero troops fails.
                    if (PlayerEncounter.Current == null && MapEvent.PlayerMapEvent == null && (!bandit.IsActive || bandit.MemberRoster.TotalManCount > 0))
                    {
                        Behavior.RecordPass(testId, new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_map_event",
                            ExpectedInt = 0
                        }, "host-sim", "cleaned", $"bandit={banditId} active={bandit.IsActive} troops={bandit.MemberRoster.TotalManCount}");
                    }
                    else
                    {
                        HostTestBehavior behavior = Behavior;
                        string failedTestId = testId;
                        TestCommandPacket expected = new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_map_event",
                            ExpectedInt = 0
                        };
                        // The observed text reports each cleanup item on its own, for example
                        // "encounter=none mapEvent=active banditActive=True banditTroops=0".
                        behavior.RecordFailure(failedTestId, expected, "host-sim", "cleaned", $"encounter={((PlayerEncounter.Current != null) ? "active" : "none")} mapEvent={((MapEvent.PlayerMapEvent != null) ? "active" : "none")} banditActive={bandit.IsActive} banditTroops={bandit.MemberRoster.TotalManCount}", "simulated battle did not clean up");
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup after an exception is best effort. Its own exceptions are swallowed
                    // so that the original exception's message is the one recorded.
                    try
                    {
                        if (PlayerEncounter.Current != null)
                        {
                            PlayerEncounter.Finish();
                        }
                        ReturnToMapStateForE2E(testId);
                        CoopSubModule.SetPaused(isPaused: false, "E2ESimBattleException", apply: true);
                    }
                    catch
                    {
                    }
                    Behavior.RecordFailure(testId, new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_map_event",
                        ExpectedInt = 0
                    }, "host-sim", "cleaned", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }

        /// <summary>
        /// Holds the ghost party so that Matches can compare a PartyBase by reference with
        /// GhostParty.Party. GhostParty must not be null when Matches runs; the only use sits
        /// behind a non-null check.
        /// </summary>
        private sealed class GhostPartyHolder
        {
            public MobileParty GhostParty;

            internal bool Matches(PartyBase party)
            {
                return party == GhostParty.Party;
            }
        }

        /// <summary>
        /// Runs a local host check with the source label fixed to "host". The step does not call
        /// RunNextStep itself, so advancing is left to RunHostLocal.
        /// </summary>
        private sealed class RunHostLocalStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public TestCommandPacket Command;

            internal void Execute()
            {
                Behavior.RunHostLocal(TestId, Command, "host");
            }
        }

        /// <summary>
        /// Passes the stored test id, packet and detail to RunHostMutation without changing them.
        /// </summary>
        private sealed class RunHostMutationStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public TestCommandPacket Command;

            public string Detail;

            internal void Execute()
            {
                Behavior.RunHostMutation(TestId, Command, Detail);
            }
        }

        /// <summary>
        /// Passes the stored test id, packet and detail to RunHostSaveResyncTrigger.
        /// </summary>
        private sealed class HostSaveResyncStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public TestCommandPacket Command;

            public string Detail;

            internal void Execute()
            {
                Behavior.RunHostSaveResyncTrigger(TestId, Command, Detail);
            }
        }

        /// <summary>
        /// Starts a client-side observation with the stored arguments. The result arrives later
        /// through that observation.
        /// </summary>
        private sealed class RemoteObservationStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public TestCommandPacket Command;

            public string Detail;

            internal void Execute()
            {
                Behavior.StartRemoteObservation(TestId, Command, Detail);
            }
        }

        /// <summary>
        /// Resolves a village raid command, sends it to clients, and moves on at once. It records
        /// no result and does not increment _total.
        /// </summary>
        private sealed class VillageRaidCommandStep
        {
            public TestCommandPacket Command;

            public HostTestBehavior Behavior;

            public string TestId;

            public string Message;

            internal void Execute()
            {
                // Command is replaced by the resolved packet, so this step instance now holds the
                // resolved version.
                Command = Behavior.ResolveDynamicVillageRaidCommand(Command);
                // The step's TestId is used only when the resolved packet has no TestId of its
                // own.
                if (string.IsNullOrWhiteSpace(Command.TestId))
                {
                    Command.TestId = TestId;
                }
                // With no server, nothing is sent, but the log entry, the message and RunNextStep
                // still happen.
                CoopSession.Server?.BroadcastTestCommand(Command);
                Behavior._log.Add("[BT TEST FIRE] " + TestId + ": " + Message);
                Behavior.FlushLog();
                InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + TestId + ": " + Message, Colors.Cyan));
                Behavior.RunNextStep();
            }
        }

        private sealed class ClientReportRetryStep
        {
            public HostTestBehavior Behavior;

            public int Attempts;

            public string TestId;

            public TestCommandPacket Command;

            public string Detail;

            internal void Execute()
            {
                // Sets how many retries remain after this attempt: Attempts 3 leaves 2, and 1 or 0
                // leaves 0 because of the Math.Max floor.
                Behavior._clientReportAttemptsRemaining = Math.Max(0, Attempts - 1);
                Behavior.StartRemoteObservation(TestId, Command, Detail);
            }
        }

        private sealed class HostObservationStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public TestCommandPacket Command;

            internal void Execute()
            {
                // Counts the test and starts a host observation. The hideout step above also
                // reaches StartHostObservation, but there _total was incremented at the top of
                // that step.
                Behavior._total++;
                Behavior.StartHostObservation(TestId, Command);
            }
        }

        private sealed class WaitModeStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public float Timeout;

            /// <summary>
            /// Puts the behavior in AttackerNodeReady wait mode with a fresh timer. It neither
            /// counts a test nor sets _currentCommand; the behavior's polling ends the wait.
            /// </summary>
            internal void Execute()
            {
                Behavior._currentTestId = TestId;
                Behavior._waitMode = WaitMode.AttackerNodeReady;
                Behavior._elapsed = 0f;
                Behavior._timeout = Timeout;
                // The "0.#" format uses the current culture here, unlike StabilityWaitStep. For
                // example, 12.5 shows as "12.5" and 20 shows as "20".
                InformationManager.DisplayMessage(new InformationMessage($"[BT TEST] {TestId}: waiting {Timeout:0.#}s...", Colors.Cyan));
            }
        }

        private sealed class StabilityWaitStep
        {
            public HostTestBehavior Behavior;

            public float Seconds;

            public string TestId;

            /// <summary>
            /// Records a pass at once, with the formatted seconds as both expected and observed
            /// value, and moves on. No waiting happens in this method.
            /// </summary>
            internal void Execute()
            {
                Behavior._total++;
                // The invariant culture keeps the decimal point fixed: 2.5 becomes "2.5" and 3.04
                // becomes "3".
                string seconds = Seconds.ToString("0.#", CultureInfo.InvariantCulture);
                Behavior.RecordPass(TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "stability_wait_seconds",
                    ExpectedFloat = Seconds
                }, "host-delay", seconds, seconds);
                Behavior.RunNextStep();
            }
        }

        private sealed class CleanMapStateStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            public float Timeout;

            /// <summary>
            /// Starts a CleanMapState wait: it counts the test, stores a packet expecting "clean",
            /// and resets the timer. It returns without RunNextStep, so the behavior's polling
            /// records the result.
            /// </summary>
            internal void Execute()
            {
                Behavior._total++;
                Behavior._currentTestId = TestId;
                Behavior._currentCommand = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clean_map_state",
                    ExpectedString = "clean",
                    TimeoutSeconds = Timeout
                };
                Behavior._waitMode = WaitMode.CleanMapState;
                Behavior._elapsed = 0f;
                Behavior._timeout = Timeout;
                InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + TestId + ": waiting for clean map state...", Colors.Cyan));
            }
        }

        private sealed class HostSaveAsStep
        {
            public HostTestBehavior Behavior;

            public string SaveName;

            public string TestId;

            public float Timeout;

            /// <summary>
            /// Starts a host save and waits for it to finish in SaveCompletion mode, with the
            /// expected save name kept in _currentCommand.
            /// </summary>
            internal void Execute()
            {
                Behavior._total++;
                // A blank or whitespace name falls back to "E2E1", and any other name is trimmed.
                // For example, " Fix1 " becomes "Fix1".
                string saveName = (string.IsNullOrWhiteSpace(SaveName) ? "E2E1" : SaveName.Trim());
                Behavior._currentTestId = TestId;
                Behavior._currentCommand = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "host_save_as",
                    ExpectedString = saveName,
                    TimeoutSeconds = Timeout
                };
                // The pending save fields are reset before SaveAs is called, so the SaveCompletion
                // wait starts from a known state and not from a previous save's result.
                Behavior._pendingSaveName = saveName;
                Behavior._pendingSaveCompleted = false;
                Behavior._pendingSaveSucceeded = false;
                Behavior._pendingSaveResultName = "";
                Behavior._waitMode = WaitMode.SaveCompletion;
                Behavior._elapsed = 0f;
                Behavior._timeout = Timeout;
                try
                {
                    // If Campaign.Current or SaveHandler is null, no save starts, but the
                    // SaveCompletion wait stays set.
                    Campaign.Current?.SaveHandler?.SaveAs(saveName);
                    InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + TestId + ": saving fixture " + saveName + "...", Colors.Cyan));
                }
                catch (Exception ex)
                {
                    // A synchronous exception clears the wait state before moving on, so polling
                    // does not keep waiting on a save that failed to start.
                    Behavior.RecordFailure(TestId, Behavior._currentCommand, "host-save", saveName, "", ex.Message);
                    Behavior.ClearWaitState();
                    Behavior.RunNextStep();
                }
            }
        }

        private sealed class SettlementFloatMutationStep
        {
            public string Key;

            public HostTestBehavior Behavior;

            public string TestId;

            public float Value;

            internal void Execute()
            {
                // A key starting with "town_" targets the behavior's town; any other key targets
                // its village.
                Settlement settlement = (Key.StartsWith("town_", StringComparison.Ordinal) ? Behavior.GetTown() : Behavior.GetVillage());
                if (settlement == null)
                {
                    Behavior.RecordSkip(TestId, "no " + (Key.StartsWith("town_", StringComparison.Ordinal) ? "town" : "village") + " found in save");
                    Behavior.RunNextStep();
                    return;
                }
                // The value is applied on the host, the settlement is broadcast, and then a client
                // observation expects the same key to read back within 0.01 inside 15 seconds.
                HostTestBehavior.ApplyFloatMutation(settlement, Key, Value);
                HostTestBehavior.BroadcastSettlement(settlement);
                Behavior.StartRemoteObservation(TestId, new TestCommandPacket
                {
                    TestId = TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = Key,
                    ExpectedFloat = Value,
                    Tolerance = 0.01f,
                    TimeoutSeconds = 15f
                }, $"set {Key}={Value:0.###} in {settlement.Name}");
            }
        }

        private sealed class SettlementIntMutationStep
        {
            public string Key;

            public HostTestBehavior Behavior;

            public string TestId;

            public int Value;

            internal void Execute()
            {
                // Same town or village choice by prefix as the float step.
                Settlement settlement = (Key.StartsWith("town_", StringComparison.Ordinal) ? Behavior.GetTown() : Behavior.GetVillage());
                if (settlement == null)
                {
                    Behavior.RecordSkip(TestId, "no " + (Key.StartsWith("town_", StringComparison.Ordinal) ? "town" : "village") + " found in save");
                    Behavior.RunNextStep();
                    return;
                }
                // Has the same apply, broadcast and observe flow as the float step, but the client
                // must match the integer exactly, so no tolerance is set.
                HostTestBehavior.ApplyIntMutation(settlement, Key, Value);
                HostTestBehavior.BroadcastSettlement(settlement);
                Behavior.StartRemoteObservation(TestId, new TestCommandPacket
                {
                    TestId = TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = Key,
                    ExpectedInt = Value,
                    TimeoutSeconds = 15f
                }, $"set {Key}={Value} in {settlement.Name}");
            }
        }

        private sealed class SiegeSmokeCleanupStep
        {
            public HostTestBehavior Behavior;

            public string TestId;

            /// <summary>
            /// Cleans up a host sally-out fixture left by an earlier step, then checks that the
            /// main party has no map event.
            /// </summary>
            internal void Execute()
            {
                // The target comes from the behavior's cache. If nothing is cached, or the cached
                // settlement no longer resolves, the step is skipped.
                SiegeSmokeTarget cachedSiegeSmokeTarget = Behavior._cachedSiegeSmokeTarget;
                if (cachedSiegeSmokeTarget == null || Settlement.Find(cachedSiegeSmokeTarget.SettlementId) == null)
                {
                    Behavior.RecordSkip(TestId, "no host sally-out fixture to clean up");
                    Behavior.RunNextStep();
                    return;
                }
                Settlement settlement = Settlement.Find(cachedSiegeSmokeTarget.SettlementId);
                try
                {
                    // An unfinished player map event is finalized first. A failure is only logged,
                    // so the siege teardown below still runs.
                    MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
                    if (playerMapEvent != null && !playerMapEvent.IsFinalized)
                    {
                        playerMapEvent.FinalizeEvent();
                    }
                }
                catch (Exception ex)
                {
                    global::Diagnostics.DiagnosticLog2.Write("[BT TEST] " + TestId + ": host sally-out map event finalize failed: " + ex.Message);
                }
                if (settlement != null)
                {
                    ForceEndSiegeForTest(settlement, MobileParty.MainParty, TestId);
                }
                if (MobileParty.MainParty != null)
                {
                    // Each reset has its own try, so a failure clearing BesiegerCamp does not stop
                    // the move mode from being set to hold.
                    try
                    {
                        MobileParty.MainParty.BesiegerCamp = null;
                    }
                    catch
                    {
                    }
                    try
                    {
                        MobileParty.MainParty.SetMoveModeHold();
                    }
                    catch
                    {
                    }
                }
                // The result comes from a local check that main_party_map_event reads 0, under the
                // "host-cleanup" source. This step itself neither counts nor advances.
                Behavior.RunHostLocal(TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                }, "host-cleanup");
            }
        }

        /// <summary>
        /// Predicate holder for reflection searches. A property or field matches when its declared
        /// type's short Name equals TypeName, so types with the same name in different namespaces
        /// all match.
        /// </summary>
        private sealed class MemberNameMatcher
        {
            public string TypeName;

            internal bool Matches(PropertyInfo property)
            {
                return property.PropertyType.Name == TypeName;
            }

            internal bool Matches(FieldInfo field)
            {
                return field.FieldType.Name == TypeName;
            }
        }

        private sealed class PartyIdEquals
        {
            public string PartyId;

            /// <summary>
            /// An ordinal, case-sensitive comparison. string.Equals also accepts a null StringId or
            /// null PartyId without throwing.
            /// </summary>
            internal bool Matches(MobileParty party)
            {
                return string.Equals(party.StringId, PartyId, StringComparison.Ordinal);
            }
        }
    }
}
