/*
 * Nested step objects run the host side of live end-to-end scenarios: siege continuation checks, a
 * field encounter with an enemy roster fixture, AI army attach and cleanup, the SP-native attack
 * menu, and hideout preparation and entry. Each one holds its own Prefix and Host, builds a
 * TestCommandPacket describing the expectation, and then either checks campaign state directly or
 * hands the packet to StartHostObservation, StartRemoteObservation or RunHostMutation. Steps that
 * check state directly record a pass, failure or skip and call Host.RunNextStep on each exit path;
 * the observation and mutation paths return without calling it. The steps share Host fields, so
 * order matters. Encounter setup records _spNativeLiveCompositionEnemyPartyId, which the enemy
 * fixture and client merge read. AI army attach stores leader and member ids that cleanup reads
 * and clears, and hideout preparation stores _hideoutCoopMenuFlowSettlementId for both hideout
 * menu entry steps.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using BannerlordTogether;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Core;
using SandBox;
using TaleWorlds.Library;
using TaleWorlds.InputSystem;
using TaleWorlds.CampaignSystem.Encounters;
using LiteNetLib;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using NetPeer = LiteNetLib.NetPeer;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class KeepContinuationState
        {
            /// <summary>
            /// Skips when there is no cached siege target. Otherwise it counts the case and starts
            /// a host-side observation, which passes once host_merged_siege_active_mode for the
            /// target settlement reads "Attacker" within 30 seconds.
            /// </summary>
            internal void RunHostAssertion()
            {
                // The suffix matches the retreat host assertion, so Prefix is the only thing that
                // tells the two reported cases apart.
                var caseName = Prefix + "_HostMergedAttacker_RemainsActive";
                var target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    // On a skip, RecordSkip runs before _total is incremented, so skipped cases
                    // never count toward the total. RunNextStep keeps the sequence moving.
                    Host.RecordSkip(caseName, "no cached siege target for host merged active assertion");
                    Host.RunNextStep();
                    return;
                }

                // Incremented only after the target check has passed, so each observed case is
                // counted once here.
                Host._total++;
                Host.StartHostObservation(caseName, new TestCommandPacket
                {
                    TestId = caseName,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 30f
                });
            }

            /// <summary>
            /// Sends the client an Observe packet expecting merged_siege_waiting_mode to read
            /// "Attacker" for the target settlement. Unlike the host assertion, it does not touch
            /// _total here.
            /// </summary>
            internal void RunClientAssertion()
            {
                var caseName = Prefix + "_ClientMergedAttacker_StillWaiting";
                var target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(caseName, "no cached siege target for client wait assertion");
                    Host.RunNextStep();
                    return;
                }

                // The final argument is a status text for the remote observation. The packet
                // carries TestId and Mode because it goes to the client.
                Host.StartRemoteObservation(caseName, new TestCommandPacket
                {
                    TestId = caseName,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 30f
                }, $"checking client still waiting for keep assault at {target.SettlementId}");
            }
        }
        /// <summary>
        /// Checks that a retreat or loss which should not end a siege leaves three things alone:
        /// settlement ownership, the host's merged attacker mode and the client's waiting mode.
        /// Whoever builds it must assign Prefix and Host before any Run method is called, because
        /// every method reads both.
        /// </summary>
        private sealed class NonTerminalRetreatState
        {
            public string Prefix;
            public HostTestBehavior Host;

            public NonTerminalRetreatState()
            {
            }

            /// <summary>
            /// Runs synchronously on the host and does not start an observation. It compares the
            /// settlement's owner clan StringId with target.Label, which serves as the expected
            /// owner clan id. Example: Label "clan_a" with owner "clan_a" passes, while owner
            /// "clan_b" fails with the ownership message.
            /// </summary>
            internal void RunRetreatOwnerAssertion()
            {
                var caseName = Prefix + "_HostSettlementOwner_Unchanged";
                var target = Host._cachedSiegeSmokeTarget;
                // Settlement.Find is called only when a target exists. A missing target and an
                // unknown settlement id both end in the same skip.
                var settlement = target == null
                    ? null
                    : TaleWorlds.CampaignSystem.Settlements.Settlement.Find(target.SettlementId);
                if (target == null || settlement == null)
                {
                    Host.RecordSkip(caseName, "no cached siege target for retreat owner assertion");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                // This packet is never sent to an observation. It only goes to RecordPass or
                // RecordFailure, so it carries no TestId, Mode or timeout.
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "owner_clan_id",
                    ExpectedString = target.Label
                };
                // A settlement with no owner clan maps to an empty string, so the ordinal
                // comparison compares "" with Label instead of reading a null StringId.
                var currentOwner = settlement.OwnerClan?.StringId ?? "";
                if (string.Equals(currentOwner, target.Label, StringComparison.Ordinal))
                {
                    Host.RecordPass(caseName, packet, "host-retreat-nonterminal", target.Label, currentOwner);
                }
                else
                {
                    Host.RecordFailure(caseName, packet, "host-retreat-nonterminal",
                        target.Label, currentOwner,
                        "retreat/loss unexpectedly changed settlement ownership");
                }

                // Called after both pass and failure, because this assertion finishes within the
                // call.
                Host.RunNextStep();
            }

            /// <summary>
            /// Same observation as the keep continuation host assertion, but after a non-terminal
            /// retreat: "Attacker" mode expected within 30 seconds. The skip is reported with a
            /// retreat-specific message.
            /// </summary>
            internal void RunRetreatHostAssertion()
            {
                var caseName = Prefix + "_HostMergedAttacker_RemainsActive";
                var target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(caseName, "no cached siege target for retreat host active assertion");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                Host.StartHostObservation(caseName, new TestCommandPacket
                {
                    TestId = caseName,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 30f
                });
            }

            /// <summary>
            /// Client-side counterpart: the client must still report merged_siege_waiting_mode as
            /// "Attacker" after the retreat. _total is not incremented here.
            /// </summary>
            internal void RunRetreatClientAssertion()
            {
                var caseName = Prefix + "_ClientMergedAttacker_StillWaiting";
                var target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(caseName, "no cached siege target for retreat client wait assertion");
                    Host.RunNextStep();
                    return;
                }

                Host.StartRemoteObservation(caseName, new TestCommandPacket
                {
                    TestId = caseName,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 30f
                }, $"checking client still waiting after nonterminal retreat at {target.SettlementId}");
            }
        }
        /// <summary>
        /// Tops up the enemy party chosen by encounter setup with the field troop fixture and
        /// checks that it reaches ExpectedCount troops. The step depends on
        /// _spNativeLiveCompositionEnemyPartyId already having been set.
        /// </summary>
        private sealed class EnemyFieldFixture
        {
            public string Prefix;
            public HostTestBehavior Host;
            /// <summary>
            /// Minimum troop count after the fixture. It is compared with the fixture's "after"
            /// count and is reported through the invariant culture.
            /// </summary>
            public int ExpectedCount;
            public Func<MobileParty, bool> MobilePartyFilter;

            public EnemyFieldFixture()
            {
            }

            /// <summary>
            /// Counts the case up front, so every exit path below records exactly one pass or
            /// failure for it. Each early return calls RunNextStep itself; the exception path falls
            /// through to the call at the end.
            /// </summary>
            internal void RunEnemyFieldFixture()
            {
                var caseName = Prefix + "_EnemyMixedFieldTroopFixture";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "field_enemy_troop_fixture",
                    ExpectedInt = ExpectedCount,
                    TimeoutSeconds = 10f
                };

                try
                {
                    // An empty id means encounter setup did not run or failed, since setup clears
                    // the id on each of its checked failure paths.
                    if (string.IsNullOrEmpty(Host._spNativeLiveCompositionEnemyPartyId))
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "enemy party id", "",
                            "host encounter setup did not record an enemy party id");
                        Host.RunNextStep();
                        return;
                    }

                    var campaign = Campaign.Current;
                    // A linear ordinal search over all campaign mobile parties. It uses the same
                    // predicate as MatchesEnemyParty.
                    var enemy = campaign?.MobileParties?.FirstOrDefault(ca =>
                        string.Equals(ca.StringId, Host._spNativeLiveCompositionEnemyPartyId, StringComparison.Ordinal));
                    // Written with ?. and != true, so a missing party, a missing roster and an
                    // inactive party all land in this single failure.
                    if (enemy?.MemberRoster == null || enemy.IsActive != true)
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "active enemy party",
                            Host._spNativeLiveCompositionEnemyPartyId, "selected enemy party is no longer active");
                        Host.RunNextStep();
                        return;
                    }

                    // The fixture reports troop counts before and after it was applied, plus an
                    // error text when it cannot be applied. That error text becomes the failure
                    // reason.
                    if (!HostTestBehavior.TryApplySpNativeLiveFieldBattleEnemyTroopFixture(
                            enemy,
                            caseName,
                            out var before,
                            out var after,
                            out var fixtureError))
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "enemy field troop fixture", enemy.StringId, fixtureError);
                        Host.RunNextStep();
                        return;
                    }

                    // Uses at-least, not equality. Example: ExpectedCount 40 with before=12 and
                    // after=40 passes, while after=39 fails, and both results record
                    // "enemy=...;before=12;after=..." as detail.
                    if (after >= packet.ExpectedInt)
                    {
                        Host.RecordPass(caseName, packet, "host-fixture",
                            packet.ExpectedInt.ToString(CultureInfo.InvariantCulture),
                            $"enemy={enemy.StringId};before={before};after={after}");
                    }
                    else
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture",
                            packet.ExpectedInt.ToString(CultureInfo.InvariantCulture),
                            $"enemy={enemy.StringId};before={before};after={after}",
                            "enemy field battle fixture did not reach target troop count");
                    }
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps nested exceptions, so the innermost message is
                    // recorded.
                    Host.RecordFailure(caseName, packet, "host-fixture", "enemy troop fixture", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }

            /// <summary>
            /// Ordinal match of a party's StringId against the enemy id recorded by encounter
            /// setup. It returns false for every party while that id is empty, unless a party's
            /// StringId is itself empty.
            /// </summary>
            internal bool MatchesEnemyParty(MobileParty ca)
            {
                return string.Equals(ca.StringId, Host._spNativeLiveCompositionEnemyPartyId, StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Builds a two-party AI army from one kingdom, parks it beside the main party and joins
        /// both parties to the player's side of the active field battle. The battle must already
        /// exist, so this runs after encounter setup. The leader and member ids are stored on Host
        /// for AiArmyCleanup.
        /// </summary>
        private sealed class AiArmyAttachFixture
        {
            public string Prefix;
            public HostTestBehavior Host;
            /// <summary>
            /// Raised to at least 3 before it is used as the per-party troop target.
            /// </summary>
            public int MinimumMemberCount;

            public AiArmyAttachFixture()
            {
            }

            internal void RunAiArmyAttach()
            {
                var caseName = Prefix + "_HostAttachAiArmyToPlayerSide";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_ai_army_composition_fixture",
                    ExpectedString = "attached",
                    TimeoutSeconds = 10f
                };

                try
                {
                    // Reads the battle before the null checks, so a missing encounter battle
                    // becomes a recorded failure rather than an exception.
                    var encounter = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Battle;
                    if (Campaign.Current == null || MobileParty.MainParty == null || encounter == null)
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "active PlayerEncounter battle", "missing",
                            "cannot attach AI army without active field encounter battle");
                        Host.RunNextStep();
                        return;
                    }

                    if (!HostTestBehavior.TryFindSpNativeLiveAiArmyCompositionParties(
                            out var armyLeader,
                            out var member,
                            out var failure))
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "clean same-kingdom AI lord pair", "", failure);
                        Host.RunNextStep();
                        return;
                    }

                    // Army needs a Kingdom. A leader whose MapFaction is some other faction type
                    // fails here, before any party has been moved.
                    var faction = armyLeader.MapFaction as Kingdom;
                    if (faction == null)
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "leader kingdom", armyLeader.StringId ?? "",
                            "selected AI army leader has no kingdom faction");
                        Host.RunNextStep();
                        return;
                    }

                    // Uses the encounter's PlayerSide unless it is None. Next it tries the main
                    // party's own map-event side, and only then defaults to Attacker. Example:
                    // PlayerSide None and no map-event side on the main party resolves to
                    // Attacker.
                    var playerSide = encounter.PlayerSide != BattleSideEnum.None
                        ? encounter.PlayerSide
                        : MobileParty.MainParty.Party?.MapEventSide?.MissionSide ?? BattleSideEnum.Attacker;
                    var side = encounter.GetMapEventSide(playerSide);
                    if (side == null)
                    {
                        Host.RecordFailure(caseName, packet, "host-fixture", "player map-event side",
                            playerSide.ToString(), "battle returned no player side");
                        Host.RunNextStep();
                        return;
                    }

                    // Tries offsets of 0.35 and 0.45 on both axes so the two parties do not share
                    // a spot. Whenever FindValidNearbyMapPosition returns null, the player's own
                    // position is used instead.
                    var playerPosition = MobileParty.MainParty.Position.ToVec2();
                    var leaderPosition = HostTestBehavior.FindValidNearbyMapPosition(
                        new Vec2(playerPosition.X + 0.35f, playerPosition.Y + 0.35f)) ?? playerPosition;
                    var memberPosition = HostTestBehavior.FindValidNearbyMapPosition(
                        new Vec2(playerPosition.X + 0.45f, playerPosition.Y + 0.45f)) ?? playerPosition;
                    armyLeader.Position = new CampaignVec2(leaderPosition, true);
                    member.Position = new CampaignVec2(memberPosition, true);
                    // Hold mode plus the E2E AI freeze keep both parties where they were placed,
                    // rather than letting campaign AI move them away before the battle uses them.
                    armyLeader.SetMoveModeHold();
                    member.SetMoveModeHold();
                    HostTestBehavior.FreezePartyAiForE2E(armyLeader, caseName);
                    HostTestBehavior.FreezePartyAiForE2E(member, caseName);

                    // The army is created for the leader's kingdom with the Patrolling type.
                    // Periodic army ticks are disabled straight away, before the member is added
                    // through the debug join.
                    var army = new Army(faction, armyLeader, Army.ArmyTypes.Patrolling);
                    ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                    ArmySyncBehavior.AddPartyToArmyForDebug(army, member, true, "e2e spnative-live-ai-army-composition-fixture");
                    // Example: MinimumMemberCount 1 gives a target of 3, and 5 gives 5. Both
                    // parties are constrained to the same target.
                    var memberTargetCount = Math.Max(3, MinimumMemberCount);
                    HostTestBehavior.ConstrainSpNativeLiveAiArmyPartyForSmoke(armyLeader, memberTargetCount, caseName);
                    HostTestBehavior.ConstrainSpNativeLiveAiArmyPartyForSmoke(member, memberTargetCount, caseName);
                    // Setting MapEventSide puts each party into the battle. The visuals are marked
                    // dirty, and the side's member count is recalculated only after both parties
                    // have joined, so the count includes both.
                    armyLeader.Party.MapEventSide = side;
                    member.Party.MapEventSide = side;
                    armyLeader.Party.SetVisualAsDirty();
                    member.Party.SetVisualAsDirty();
                    side.RecalculateMemberCountOfSide();
                    // Full army sync goes out after every campaign mutation above, so clients
                    // receive the final army and side state in one pass.
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e spnative-live-ai-army-composition-fixture");

                    // Stored before RecordPass so that AiArmyCleanup can look up both parties
                    // later. A null StringId is stored as an empty string.
                    Host._spNativeLiveCompositionAiArmyLeaderPartyId = armyLeader.StringId ?? "";
                    Host._spNativeLiveCompositionAiArmyMemberPartyId = member.StringId ?? "";
                    // The detail shows the army leader as seen from the army and from the member,
                    // along with healthy troop counts. That makes a half-formed army visible in
                    // the report.
                    var detail =
                        $"leader={armyLeader.StringId};member={member.StringId};side={side.MissionSide};" +
                        $"armyLeader={army.LeaderParty?.StringId};memberArmy={member.Army?.LeaderParty?.StringId};" +
                        $"leaderHealthy={armyLeader.MemberRoster?.TotalHealthyCount ?? 0};" +
                        $"memberHealthy={member.MemberRoster?.TotalHealthyCount ?? 0}";
                    Host.RecordPass(caseName, packet, "host-fixture", "attached", detail);
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(caseName, packet, "host-fixture", "attached", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        /// <summary>
        /// Undoes AiArmyAttachFixture, in order: detach the member, disband the leader's army,
        /// remove both parties from their map-event sides, unfreeze their AI, then send a full
        /// sync. Each campaign step is guarded by ?. or a null check, so a party that cannot be
        /// found is skipped by those steps.
        /// </summary>
        private sealed class AiArmyCleanup
        {
            public string Prefix;
            public HostTestBehavior Host;

            public AiArmyCleanup()
            {
            }

            internal void RunAiArmyCleanup()
            {
                var caseName = Prefix + "_HostAiArmyCleanup";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_ai_army_composition_fixture_cleanup",
                    ExpectedString = "cleared",
                    TimeoutSeconds = 10f
                };

                try
                {
                    var leader = HostTestBehavior.FindPartyById(Host._spNativeLiveCompositionAiArmyLeaderPartyId);
                    var member = HostTestBehavior.FindPartyById(Host._spNativeLiveCompositionAiArmyMemberPartyId);
                    // The member is detached before the leader's army is disbanded.
                    if (member?.Army != null)
                    {
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(member, "e2e spnative-live-ai-army-composition cleanup");
                    }

                    if (leader?.Army != null)
                    {
                        TaleWorlds.CampaignSystem.Actions.DisbandArmyAction.ApplyByUnknownReason(leader.Army);
                    }

                    if (leader?.Party?.MapEventSide != null)
                    {
                        // Clearing MapEventSide takes the party out of the battle side it was
                        // placed on by the attach fixture.
                        leader.Party.MapEventSide = null;
                    }

                    if (member?.Party?.MapEventSide != null)
                    {
                        member.Party.MapEventSide = null;
                    }

                    HostTestBehavior.UnfreezePartyAiForE2E(leader, caseName);
                    HostTestBehavior.UnfreezePartyAiForE2E(member, caseName);
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e spnative-live-ai-army-composition cleanup");
                    // Built after disbanding, so leaderArmy=0 and memberArmy=0 confirm that both
                    // Army references are cleared.
                    var detail =
                        $"leader={leader?.StringId ?? "none"};member={member?.StringId ?? "none"};" +
                        $"leaderArmy={(leader?.Army != null ? 1 : 0)};memberArmy={(member?.Army != null ? 1 : 0)}";
                    // The stored ids are cleared only on the success path. After an exception they
                    // remain, so a later cleanup can look the same parties up again.
                    Host._spNativeLiveCompositionAiArmyLeaderPartyId = "";
                    Host._spNativeLiveCompositionAiArmyMemberPartyId = "";
                    Host.RecordPass(caseName, packet, "host-fixture", "cleared", detail);
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(caseName, packet, "host-fixture", "cleared", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        /// <summary>
        /// Starts a real field encounter between the main party and a bandit party, opens the
        /// "encounter" menu and records the bandit's id on Host for the later steps. On each
        /// checked failure after the id has been set, it is reset to an empty string, so dependent
        /// steps see no enemy.
        /// </summary>
        private sealed class EncounterSetupStep
        {
            public string Prefix;
            public HostTestBehavior Host;
            /// <summary>
            /// When set, the enemy troop fixture is applied to the bandit before the encounter
            /// starts, and its counts are appended to the detail.
            /// </summary>
            public bool PreEncounterRosterEnabled;

            public EncounterSetupStep()
            {
            }

            internal void RunHostEncounter()
            {
                var caseName = Prefix + "_HostStartsRealEncounterMenu";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "encounter",
                    TimeoutSeconds = 20f
                };

                try
                {
                    var campaign = Campaign.Current;
                    var mainParty = MobileParty.MainParty;
                    if (campaign == null || mainParty == null)
                    {
                        Host.RecordFailure(caseName, packet, "host-encounter", "encounter", "", "campaign/main party not loaded");
                        Host.RunNextStep();
                        return;
                    }

                    // Requires that no encounter or player map event is already active. Starting a
                    // new encounter on top of one would give a mixed state.
                    if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null)
                    {
                        Host.RecordFailure(caseName, packet, "host-encounter", "clean encounter", "active",
                            "player encounter/map event already active");
                        Host.RunNextStep();
                        return;
                    }

                    // A missing bandit clears any enemy id left over from an earlier run before
                    // recording the failure.
                    var bandit = HostTestBehavior.FindSimBattleBandit();
                    if (bandit == null)
                    {
                        Host._spNativeLiveCompositionEnemyPartyId = "";
                        Host.RecordFailure(caseName, packet, "host-encounter", "bandit", "", "no active bandit party found");
                        Host.RunNextStep();
                        return;
                    }

                    var player = MobileParty.MainParty;
                    // Moves the bandit to a valid map position near the player. If none is found,
                    // the bandit keeps its current position and the encounter is started anyway.
                    var encounterPosition = HostTestBehavior.FindValidNearbyMapPosition(player.Position.ToVec2());
                    if (encounterPosition.HasValue)
                    {
                        bandit.Position = new CampaignVec2(encounterPosition.Value, true);
                    }
                    // Hold mode and the AI freeze stop the bandit from moving away before the
                    // encounter starts.
                    bandit.SetMoveModeHold();
                    HostTestBehavior.FreezePartyAiForE2E(bandit, caseName);
                    Host._spNativeLiveCompositionEnemyPartyId = bandit.StringId ?? "";
                    var compositionDetail = "";
                    if (PreEncounterRosterEnabled)
                    {
                        // This fixture run uses its own case name with "_EnemyRosterPreEncounter"
                        // appended. Its failure is reported under this step's case.
                        if (!HostTestBehavior.TryApplySpNativeLiveFieldBattleEnemyTroopFixture(
                                bandit,
                                caseName + "_EnemyRosterPreEncounter",
                                out var beforeCount,
                                out var afterCount,
                                out var fixtureError))
                        {
                            Host._spNativeLiveCompositionEnemyPartyId = "";
                            Host.RecordFailure(caseName, packet, "host-encounter", "enemy roster pre-encounter",
                                bandit.StringId ?? "", fixtureError);
                            Host.RunNextStep();
                            return;
                        }

                        compositionDetail = $";enemyRosterBefore={beforeCount};enemyRosterAfter={afterCount}";
                    }
                    // The encounter is started directly between the two parties. Success is judged
                    // by whether PlayerEncounter.Current exists afterwards.
                    EncounterManager.StartPartyEncounter(player.Party, bandit.Party);
                    if (PlayerEncounter.Current == null)
                    {
                        Host._spNativeLiveCompositionEnemyPartyId = "";
                        Host.RecordFailure(caseName, packet, "host-encounter", "encounter", "none",
                            "StartPartyEncounter did not create PlayerEncounter");
                        Host.RunNextStep();
                        return;
                    }

                    // Marks the meeting as done, then shows the "encounter" menu: ActivateGameMenu
                    // when there is no menu context, SwitchToMenu otherwise.
                    // PlayerEncounter.Update then advances the encounter so that
                    // PlayerEncounter.Battle can be checked.
                    PlayerEncounter.SetMeetingDone();
                    if (Campaign.Current.CurrentMenuContext == null)
                    {
                        GameMenu.ActivateGameMenu("encounter");
                    }
                    else
                    {
                        GameMenu.SwitchToMenu("encounter");
                    }
                    PlayerEncounter.Update();

                    var menu = Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "";
                    var detail = $"menu={menu};enemy={Host._spNativeLiveCompositionEnemyPartyId};battle={(PlayerEncounter.Battle != null ? 1 : 0)}{compositionDetail}";
                    // Both conditions must hold. Being on the "encounter" menu with no battle
                    // still fails, and the enemy id is cleared.
                    if (string.Equals(menu, "encounter", StringComparison.Ordinal) && PlayerEncounter.Battle != null)
                    {
                        Host.RecordPass(caseName, packet, "host-encounter", "encounter", detail);
                    }
                    else
                    {
                        Host._spNativeLiveCompositionEnemyPartyId = "";
                        Host.RecordFailure(caseName, packet, "host-encounter", "encounter", detail,
                            "host did not reach encounter menu with active battle");
                    }
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(caseName, packet, "host-encounter", "encounter", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        /// <summary>
        /// Asks the client, with MutateAndPush, to send a real pre-encounter merge request against
        /// the enemy party recorded by encounter setup. If that id is empty, it records a failure
        /// straight away instead.
        /// </summary>
        private sealed class ClientPreEncounterMerge
        {
            public HostTestBehavior Host;
            public string Prefix;

            public ClientPreEncounterMerge()
            {
            }

            internal void RunClientPreEncounterMerge()
            {
                if (string.IsNullOrEmpty(Host._spNativeLiveCompositionEnemyPartyId))
                {
                    // Counted only on this failure path. The remote path below does not increment
                    // _total here.
                    Host._total++;
                    Host.RecordFailure(Prefix + "_ClientRequestsPreEncounterMerge",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_spnative_live_preencounter_merge",
                            ExpectedInt = 1
                        },
                        "client-merge", "enemy party id", "",
                        "host encounter setup did not record an enemy party id");
                    Host.RunNextStep();
                    return;
                }

                var caseName = Prefix + "_ClientRequestsPreEncounterMerge";
                Host.StartRemoteObservation(
                    caseName,
                    new TestCommandPacket
                    {
                        TestId = caseName,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = Host._spNativeLiveCompositionEnemyPartyId,
                        Key = "request_spnative_live_preencounter_merge",
                        ExpectedInt = 1,
                        TimeoutSeconds = 20f
                    },
                    "requesting real pre-encounter merge packet from client");
            }
        }
        private sealed class AttackMenuInvoke
        {
            public string Prefix;
            public HostTestBehavior Host;

            public AttackMenuInvoke()
            {
            }

            /// <summary>
            /// Makes sure the "encounter" menu is current, then invokes the "spnative_attack"
            /// option by id through SpNativeBattleBehavior, the same way a menu click would. The
            /// detail returned by that call is recorded whether the invoke succeeds or fails.
            /// </summary>
            internal void RunAttackViaMenu()
            {
                var caseName = Prefix + "_HostInvokesSpNativeAttackViaMenuContext";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "encounter",
                    TimeoutSeconds = 20f
                };

                try
                {
                    var campaign = Campaign.Current;
                    var encounter = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current;
                    var battle = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Battle;

                    if (campaign == null || encounter == null || battle == null)
                    {
                        // The failure detail flags which of campaign, encounter and battle were
                        // present, for example "campaign=1;encounter=1;battle=0".
                        var prereq = $"campaign={(campaign != null ? 1 : 0)};" +
                                     $"encounter={(encounter != null ? 1 : 0)};" +
                                     $"battle={(battle != null ? 1 : 0)}";
                        Host.RecordFailure(caseName, packet, "host-menu", "active encounter battle", prereq,
                            "cannot invoke SP-native attack without active encounter battle");
                        Host.RunNextStep();
                        return;
                    }

                    // When another menu is showing, it switches to "encounter" if a menu context
                    // exists and activates the menu otherwise. That mirrors the encounter setup
                    // step.
                    var menu = Campaign.Current?.CurrentMenuContext;
                    if (menu?.GameMenu?.StringId != "encounter")
                    {
                        if (menu != null)
                        {
                            GameMenu.SwitchToMenu("encounter");
                        }
                        else
                        {
                            GameMenu.ActivateGameMenu("encounter");
                        }
                    }

                    if (SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById(
                        "spnative_attack", out var detail))
                    {
                        Host.RecordPass(caseName, packet, "host-menu", "spnative_attack enabled", detail);
                    }
                    else
                    {
                        Host.RecordFailure(caseName, packet, "host-menu", "spnative_attack enabled", detail,
                            "UI-faithful SP-native attack menu invoke failed");
                    }
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(caseName, packet, "host-menu", "spnative_attack enabled", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        /// <summary>
        /// Writes a "[BT TEST SCREENSHOT]" marker with the given label to the host log, flushes the
        /// log and moves on. It does not count toward _total or record a result.
        /// </summary>
        private sealed class ScreenshotLog
        {
            public HostTestBehavior Host;
            public string ScreenshotLabel;

            public ScreenshotLog()
            {
            }

            internal void RunScreenshotLog()
            {
                Host._log.Add("[BT TEST SCREENSHOT] " + ScreenshotLabel);
                Host.FlushLog();
                Host.RunNextStep();
            }
        }
        private sealed class HideoutSneakNightHourStep
        {
            public HostTestBehavior Host;
            public string Prefix;

            public HideoutSneakNightHourStep()
            {
            }

            /// <summary>
            /// Uses Prefix itself as the case name. Three outcomes are possible: no campaign, a
            /// successful night-hour set with detail, or a failure reported as unavailable campaign
            /// time reflection.
            /// </summary>
            internal void RunSetNightHour()
            {
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "set_hideout_sneak_night_hour",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                };

                try
                {
                    if (Campaign.Current == null)
                    {
                        Host.RecordFailure(Prefix, packet, "host-time", "night hour set", "", "campaign not loaded");
                    }
                    else if (HostTestBehavior.TrySetHideoutSneakNightHour(out var detail))
                    {
                        Host.RecordPass(Prefix, packet, "host-time", "night hour set", detail);
                    }
                    else
                    {
                        Host.RecordFailure(Prefix, packet, "host-time", "night hour set", "", "campaign time reflection unavailable");
                    }
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(Prefix, packet, "host-time", "night hour set", "", ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        private sealed class HideoutPreparation
        {
            public string Prefix;
            public HostTestBehavior Host;

            public HideoutPreparation()
            {
            }

            /// <summary>
            /// Prepares a hideout for the co-op menu flow. It checks that the prepared settlement
            /// really is a hideout, clears its attack wait and stores the settlement id for the
            /// hideout menu entry steps.
            /// </summary>
            internal void RunPrepareHideout()
            {
                var caseName = Prefix + "_PrepareHideoutTarget";
                Host._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "enter_hideout_menu_for_test",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                };

                try
                {
                    // The preparation helper returns the settlement id or a failure text. That
                    // text is recorded as the failure reason.
                    if (!HostTestBehavior.TryPrepareHideoutClientClearFixture(out var settlementId, out var failure))
                    {
                        Host.RecordFailure(caseName, packet, "host-hideout-menu", "hideout target prepared", "", failure);
                        Host.RunNextStep();
                        return;
                    }

                    var settlement = Settlement.Find(settlementId);
                    if (settlement?.Hideout == null)
                    {
                        Host.RecordFailure(caseName, packet, "host-hideout-menu", "hideout target prepared", settlementId,
                            "prepared settlement is not a hideout");
                        Host.RunNextStep();
                        return;
                    }

                    // Sets the next possible attack time to CampaignTime.Hours(-1f), so the
                    // hideout's attack cooldown does not block entering its menu.
                    settlement.Hideout.SetNextPossibleAttackTime(CampaignTime.Hours(-1f));
                    // Stored only on success. The entry steps read the field whether or not this
                    // step passed.
                    Host._hideoutCoopMenuFlowSettlementId = settlementId;
                    // The detail records the defender count and the current hour of the day to two
                    // decimals. Hideout behaviour in the later steps depends on both.
                    var detail =
                        $"settlement={settlementId};defenders={HostTestBehavior.CountHideoutDefenders(settlement)};" +
                        $"hour={CampaignTime.Now.CurrentHourInDay:F2}";
                    Host.RecordPass(caseName, packet, "host-hideout-menu", "hideout target prepared", detail);
                }
                catch (Exception ex)
                {
                    Host.RecordFailure(caseName, packet, "host-hideout-menu", "hideout target prepared", "",
                        ex.GetBaseException().Message);
                }

                Host.RunNextStep();
            }
        }
        private sealed class EnterHideoutMenuHostStep
        {
            public HostTestBehavior Host;
            public string Prefix;

            public EnterHideoutMenuHostStep()
            {
            }

            /// <summary>
            /// Hands a host mutation packet for the prepared hideout to RunHostMutation. No count
            /// or advance happens here, and TargetId is whatever _hideoutCoopMenuFlowSettlementId
            /// holds at that moment.
            /// </summary>
            internal void RunEnterHideoutMenu()
            {
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = Host._hideoutCoopMenuFlowSettlementId,
                    Key = "enter_hideout_menu_for_test",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                };
                Host.RunHostMutation(Prefix + "_HostEntersHideoutMenu", packet,
                    "host enters production hideout menu");
            }
        }
        private sealed class ClientHideoutMenu
        {
            public HostTestBehavior Host;
            public string Prefix;

            public ClientHideoutMenu()
            {
            }

            /// <summary>
            /// Asks the client to enter the same prepared hideout's menu with MutateAndPush. It
            /// allows 15 seconds, against the host mutation's 10.
            /// </summary>
            internal void RunClientEnterHideoutMenu()
            {
                var caseName = Prefix + "_ClientEntersHideoutMenu";
                Host.StartRemoteObservation(
                    caseName,
                    new TestCommandPacket
                    {
                        TestId = caseName,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = Host._hideoutCoopMenuFlowSettlementId,
                        Key = "enter_hideout_menu_for_test",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    },
                    "client enters production hideout menu");
            }
        }
        private sealed partial class HideoutEntryHostStartLiveBattleStep
        {
            /// <summary>
            /// BaseTestId and Behavior fill the Prefix and Host roles that the other step classes
            /// use.
            /// </summary>
            public string BaseTestId;
            public HostTestBehavior Behavior;

            public HideoutEntryHostStartLiveBattleStep()
            {
            }
        }
    }
}
