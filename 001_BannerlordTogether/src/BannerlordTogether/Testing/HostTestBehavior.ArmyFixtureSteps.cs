/*
 * Helper types for the host's end-to-end test sequence: they build an army fixture and a siege
 * fixture around the main party, check them on the host and on a client, and then tear them down.
 * Each step class holds Owner and a test or scenario name. Its Run either records a pass, failure
 * or skip and then calls Owner.RunNextStep, or hands control to StartHostObservation,
 * StartRemoteObservation or RunHostLocal instead of advancing directly. The army steps share
 * Owner._sharedClanPartyArmyBlockLeaderPartyId, and the siege steps share
 * Owner._cachedSiegeSmokeTarget, so the create steps must run before the matching check and clean
 * steps. The small filter classes carry the state that their predicate and sort-key methods read.
 */
using BannerlordTogether;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Holds the reference party and the target settlement for choosing an AI lord party. Set
        /// both fields before calling: IsEligibleArmyParty reads ReferenceParty.MapFaction, and the
        /// other two methods dereference TargetSettlement.
        /// </summary>
        private sealed class ArmyCandidateFilter
        {
            public MobileParty ReferenceParty;
            public Settlement TargetSettlement;

            /// <summary>
            /// A null party returns false at the first test, because &amp;&amp; short-circuits.
            /// Beyond that, a party passes only if it is a live, manned, lord-led AI party that is
            /// not the reference party, the main party, a coop-component party or a ghost id. It
            /// must also be idle: outside any settlement, map event or siege camp. Finally both
            /// factions must be non-null and differ from each other.
            /// </summary>
            internal bool IsEligibleArmyParty(MobileParty mobileParty)
            {
                return mobileParty != null &&
                       mobileParty != ReferenceParty &&
                       mobileParty != MobileParty.MainParty &&
                       !(mobileParty.PartyComponent is CoopPartyComponent) &&
                       !CoopSession.GhostPartyIds.Contains(mobileParty.StringId) &&
                       mobileParty.IsActive &&
                       mobileParty.IsLordParty &&
                       mobileParty.LeaderHero != null &&
                       mobileParty.MemberRoster.TotalManCount > 0 &&
                       mobileParty.CurrentSettlement == null &&
                       mobileParty.MapEvent == null &&
                       mobileParty.BesiegerCamp == null &&
                       mobileParty.Party != null &&
                       mobileParty.Party.IsActive &&
                       mobileParty.MapFaction != null &&
                       ReferenceParty.MapFaction != null &&
                       mobileParty.MapFaction != ReferenceParty.MapFaction;
            }

            /// <summary>
            /// Sort key that is 0 when the party shares the target settlement's faction and 1
            /// otherwise. In an ascending order, a same-faction party therefore comes before a
            /// foreign one.
            /// </summary>
            internal int FactionMismatchCost(MobileParty mobileParty)
            {
                return mobileParty.MapFaction != TargetSettlement.MapFaction ? 1 : 0;
            }

            /// <summary>
            /// Straight-line distance from the party to the settlement gate, so smaller values mean
            /// closer candidates.
            /// </summary>
            internal float DistanceToGate(MobileParty mobileParty)
            {
                return mobileParty.Position.Distance(TargetSettlement.GatePosition);
            }
        }

        /// <summary>
        /// Host-side check that the main party's army leader id equals the leader id recorded by
        /// CreateArmyFixtureStep.
        /// </summary>
        private sealed class HostArmyLeaderMatchStep
        {
            public HostTestBehavior Owner;
            public string TestName;

            internal void Run()
            {
                // The id is empty when the create step failed or never ran. In that case the step
                // records a failure against a placeholder expectation and moves on, without
                // starting an observation.
                if (string.IsNullOrWhiteSpace(Owner._sharedClanPartyArmyBlockLeaderPartyId))
                {
                    Owner._total++;
                    Owner.RecordFailure(
                        TestName,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_main_party_army_leader_id",
                            ExpectedString = "fixture-leader"
                        },
                        hostObserved: "host-fixture",
                        expected: "fixture-leader",
                        actual: "",
                        error: "army fixture leader id was not recorded");
                    Owner.RunNextStep();
                    return;
                }

                // The test is counted before the observation starts. This path does not call
                // RunNextStep; continuing is left to the observation flow.
                Owner._total++;
                Owner.StartHostObservation(
                    TestName,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_main_party_army_leader_id",
                        ExpectedString =
                        Owner._sharedClanPartyArmyBlockLeaderPartyId,
                        TimeoutSeconds = 5f
                    });
            }
        }

        /// <summary>
        /// Asks a client to report the leader party's army leader id, expecting an empty string
        /// once the fixture army has been disbanded.
        /// </summary>
        private sealed class ClearedLeaderCheckStep
        {
            public HostTestBehavior Owner;
            public string TestName;

            internal void Run()
            {
                // This needs the id that CreateArmyFixtureStep recorded. CleanArmyFixtureStep does
                // not reset that id, so it is still available after cleanup.
                if (string.IsNullOrWhiteSpace(
                        Owner._sharedClanPartyArmyBlockLeaderPartyId))
                {
                    Owner._total++;

                    Owner.RecordFailure(
                        TestName,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.AiParty,
                            Key =
                            "party_army_leader_id",

                            ExpectedString = ""
                        },
                        hostObserved: "observe",
                        expected: "",
                        actual: "",
                        error:
                        "army fixture leader id was not recorded");

                    Owner.RunNextStep();
                    return;
                }

                // The observation targets the leader party by its recorded id and gives the client
                // 20 seconds to reach the expected empty value.
                Owner.StartRemoteObservation(
                    TestName,
                    new TestCommandPacket
                    {
                        TestId = TestName,
                        Mode = TestCommandMode.Observe,

                        TargetKind =
                        TestTargetKind.AiParty,

                        TargetId =
                        Owner._sharedClanPartyArmyBlockLeaderPartyId,

                        Key =
                        "party_army_leader_id",

                        ExpectedString = "",
                        TimeoutSeconds = 20f
                    },
                    $"checking client army mirror cleared for leader=" +
                    $"{Owner._sharedClanPartyArmyBlockLeaderPartyId}");
            }
        }

        /// <summary>
        /// Asks a client to confirm that its mirror of the fixture army exists, by expecting the
        /// leader party to report its own id as army leader.
        /// </summary>
        private sealed class LeaderMirrorCheckStep
        {
            public HostTestBehavior Owner;
            public string TestName;

            internal void Run()
            {
                // This uses the same guard as the other leader checks: with no recorded id, there
                // is nothing to target on the client.
                if (string.IsNullOrWhiteSpace(
                        Owner._sharedClanPartyArmyBlockLeaderPartyId))
                {
                    Owner._total++;

                    Owner.RecordFailure(
                        TestName,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.AiParty,
                            Key =
                            "party_army_leader_id",

                            ExpectedString = "fixture-leader"
                        },
                        hostObserved: "observe",
                        expected: "fixture-leader",
                        actual: "",
                        error:
                        "army fixture leader id was not recorded");

                    Owner.RunNextStep();
                    return;
                }

                // The expected value equals the target id because a party that leads an army
                // reports itself as that army's leader.
                Owner.StartRemoteObservation(
                    TestName,
                    new TestCommandPacket
                    {
                        TestId = TestName,
                        Mode = TestCommandMode.Observe,

                        TargetKind =
                        TestTargetKind.AiParty,

                        TargetId =
                        Owner._sharedClanPartyArmyBlockLeaderPartyId,

                        Key =
                        "party_army_leader_id",

                        ExpectedString =
                        Owner._sharedClanPartyArmyBlockLeaderPartyId,

                        TimeoutSeconds = 20f
                    },
                    $"checking client army mirror exists for leader=" +
                    $"{Owner._sharedClanPartyArmyBlockLeaderPartyId}");
            }
        }

        /// <summary>
        /// Forms an army led by an AI lord party with the main party as its only added member, then
        /// records the leader id for the later steps.
        /// </summary>
        private sealed class CreateArmyFixtureStep
        {
            public string ScenarioName;
            public HostTestBehavior Owner;

            internal void Run()
            {
                var testId = $"{ScenarioName}_HostCreatesMainPartyArmyFixture";
                // The expected string starts as a placeholder. It is replaced by the real leader
                // id only after the army has been formed and joined.
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_army_leader_id",
                    ExpectedString = "army-leader"
                };

                // The test is counted once, up front. Each early exit below records a failure and
                // calls RunNextStep before returning.
                Owner._total++;
                var mainParty = MobileParty.MainParty;
                // This check returns before the leader id is reset, so a missing main party leaves
                // any earlier id in place.
                if (mainParty == null || !mainParty.IsActive)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: "main party is unavailable");
                    Owner.RunNextStep();
                    return;
                }

                // The id is reset before any army work. If a later guard or the try block fails
                // before the id is assigned, the leader checks find it empty and record a failure
                // instead of observing.
                Owner._sharedClanPartyArmyBlockLeaderPartyId = "";
                // An existing army is reported with its leader's id as the actual value. The step
                // refuses to build over it.
                if (mainParty.Army != null)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: mainParty.Army.LeaderParty?.StringId ?? "",
                        error: "main party already belongs to an army");
                    Owner.RunNextStep();
                    return;
                }

                // The main party must not be in a settlement, map event or encounter. The message
                // reports each state, for example "settlement=none mapEvent=none encounter=1".
                if (mainParty.CurrentSettlement != null ||
                    mainParty.MapEvent != null ||
                    PlayerEncounter.Current != null)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error:
                        "main party not clean settlement=" +
                        $"{mainParty.CurrentSettlement?.StringId ?? "none"} " +
                        $"mapEvent=" +
                        $"{mainParty.MapEvent?.EventType.ToString() ?? "none"} " +
                        $"encounter=" +
                        $"{(PlayerEncounter.Current != null ? 1 : 0)}");
                    Owner.RunNextStep();
                    return;
                }

                // TryFindArmySmokeParties supplies the leader party, or a failure text that is
                // recorded as is. The second out value is not used here.
                if (!TryFindArmySmokeParties(
                        out var leaderParty,
                        out _,
                        out var failure))
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: failure);
                    Owner.RunNextStep();
                    return;
                }

                // The Army constructor takes a Kingdom. A leader whose map faction is not a
                // Kingdom is reported instead of being passed in.
                var kingdom = leaderParty.MapFaction as Kingdom;
                if (kingdom == null)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error:
                        $"leader party '{leaderParty.StringId}' has no kingdom map faction");
                    Owner.RunNextStep();
                    return;
                }

                try
                {
                    // Both parties are set to hold, and the leader's AI is frozen, before the army
                    // exists.
                    leaderParty.SetMoveModeHold();
                    mainParty.SetMoveModeHold();
                    FreezePartyAiForE2E(leaderParty, testId);

                    var army = new Army(
                        kingdom,
                        leaderParty,
                        Army.ArmyTypes.Patrolling);

                    // Periodic ticks are disabled on the new army right after construction, before
                    // the main party is added through the debug join.
                    ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                    ArmySyncBehavior.AddPartyToArmyForDebug(
                        army,
                        mainParty,
                        false,
                        "e2e shared-clan-party-army-block");

                    // ArmySmokeTarget's fields are reused here: ScenarioName holds the leader
                    // party id, Kind holds the leader hero id (or empty), and Tag holds the main
                    // party id.
                    Owner._armySmokeTarget = new ArmySmokeTarget
                    {
                        ScenarioName = leaderParty.StringId,
                        Kind = leaderParty.LeaderHero?.StringId ?? "",
                        Tag = mainParty.StringId
                    };
                    // Assigned only after construction and the join succeeded.
                    // HostArmyLeaderMatchStep, LeaderMirrorCheckStep, ClearedLeaderCheckStep and
                    // CleanArmyFixtureStep all read it.
                    Owner._sharedClanPartyArmyBlockLeaderPartyId = leaderParty.StringId;
                    packet.ExpectedString = leaderParty.StringId;

                    // Clients are sent a full army sync before the pass is recorded, so their
                    // mirrors can be checked by the later observation steps.
                    ArmySyncBehavior.Instance?.SendFullSyncForTest(
                        "e2e shared-clan-party-army-block create");
                    Owner.RecordPass(
                        testId,
                        packet,
                        "host-fixture",
                        leaderParty.StringId,
                        $"leader={leaderParty.StringId} member={mainParty.StringId}");
                }
                catch (Exception ex)
                {
                    // On any exception both parties are unfrozen. The failure's expected value is
                    // the real leader id if the exception came after the id was assigned, and the
                    // placeholder otherwise.
                    UnfreezePartyAiForE2E(leaderParty, testId);
                    UnfreezePartyAiForE2E(mainParty, testId);
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: ex.GetBaseException().Message);
                }

                // Reached on both the pass and the exception path, so the sequence always advances
                // once from this point.
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Undoes the army fixture: it detaches the main party, disbands the leader's army,
        /// unfreezes both parties, syncs clients, and passes only if the main party is left without
        /// an army.
        /// </summary>
        private sealed class CleanArmyFixtureStep
        {
            public string ScenarioName;
            public HostTestBehavior Owner;

            internal void Run()
            {
                // The matcher carries the recorded leader id so that the leader party can be found
                // by StringId among Campaign.Current.MobileParties.
                var matcher = new ArmyLeaderIdMatcher();
                var testId = $"{ScenarioName}_HostCleansMainPartyArmyFixture";
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_party_in_army",
                    ExpectedInt = 0
                };

                Owner._total++;
                matcher.TargetPartyId = Owner._sharedClanPartyArmyBlockLeaderPartyId;
                try
                {
                    var mainParty = MobileParty.MainParty;
                    // The main party is detached first. The leader's army is disbanded afterwards,
                    // and only if it still exists.
                    if (mainParty?.Army != null)
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(
                            mainParty,
                            "e2e shared-clan-party-army-block cleanup");

                    // With an empty recorded id the lookup is skipped, so leaderParty is null and
                    // the disband step is skipped too.
                    var leaderParty = string.IsNullOrEmpty(matcher.TargetPartyId)
                        ? null
                        : Campaign.Current?.MobileParties?.FirstOrDefault(matcher.Matches);
                    if (leaderParty?.Army != null)
                        DisbandArmyAction.ApplyByUnknownReason(leaderParty.Army);

                    UnfreezePartyAiForE2E(leaderParty, testId);
                    UnfreezePartyAiForE2E(mainParty, testId);
                    ArmySyncBehavior.Instance?.SendFullSyncForTest(
                        "e2e shared-clan-party-army-block cleanup");
                    // _armySmokeTarget is cleared, but the leader id is kept so that
                    // ClearedLeaderCheckStep can still target the leader party on the client.
                    Owner._armySmokeTarget = null;
                    // The result depends only on the main party's army, read again after the sync;
                    // the leader's own state is not checked.
                    if (MobileParty.MainParty?.Army == null)
                        Owner.RecordPass(
                            testId,
                            packet,
                            "host-fixture-cleanup",
                            "0",
                            "main party detached and army dispersed");
                    else
                        Owner.RecordFailure(
                            testId,
                            packet,
                            hostObserved: "host-fixture-cleanup",
                            expected: "0",
                            actual:
                            MobileParty.MainParty?.Army?.LeaderParty?.StringId ?? "",
                            error:
                            "main party still belongs to an army after cleanup");
                }
                catch (Exception ex)
                {
                    // The catch looks the leader up again by id, unfreezes it and the main party,
                    // and still sends a sync before recording the exception message.
                    UnfreezePartyAiForE2E(
                        string.IsNullOrEmpty(matcher.TargetPartyId)
                            ? null
                            : Campaign.Current?.MobileParties?.FirstOrDefault(matcher.MatchesById),
                        testId);
                    UnfreezePartyAiForE2E(MobileParty.MainParty, testId);
                    ArmySyncBehavior.Instance?.SendFullSyncForTest(
                        "e2e shared-clan-party-army-block cleanup exception");
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture-cleanup",
                        expected: "0",
                        actual:
                        MobileParty.MainParty?.Army?.LeaderParty?.StringId ?? "",
                        error: ex.GetBaseException().Message);
                }

                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Matches a party whose StringId equals TargetPartyId using ordinal string equality.
        /// Matches and MatchesById perform the same comparison.
        /// </summary>
        private sealed class ArmyLeaderIdMatcher
        {
            public string TargetPartyId;

            internal bool Matches(MobileParty mobileParty)
            {
                return mobileParty.StringId == TargetPartyId;
            }

            internal bool MatchesById(MobileParty mobileParty)
            {
                return mobileParty.StringId == TargetPartyId;
            }
        }

        /// <summary>
        /// Builds a siege fixture. An AI lord party besieges a fortification, and the main party
        /// joins its besieger camp; the host reports the besieged settlement id.
        /// </summary>
        private sealed class CreateHostSiegeRaidBlockStep
        {
            public string ScenarioName;
            public HostTestBehavior Owner;

            internal void Run()
            {
                var testId = $"{ScenarioName}_HostCreatesMainPartySiegeFixture";
                // The placeholder expectation is replaced by the real settlement id only after the
                // main party has been attached to the camp.
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_siege_settlement_id",
                    ExpectedString = "siege-settlement"
                };

                Owner._total++;
                var mainParty = MobileParty.MainParty;
                if (mainParty == null || !mainParty.IsActive)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: "main party is unavailable");
                    Owner.RunNextStep();
                    return;
                }

                // A main party that is already in a besieger camp is reported with that camp's
                // besieged settlement id, and no new fixture is built.
                if (mainParty.BesiegerCamp != null)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: mainParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        error: "main party already belongs to a siege camp");
                    Owner.RunNextStep();
                    return;
                }

                if (mainParty.CurrentSettlement != null || mainParty.MapEvent != null ||
                    PlayerEncounter.Current != null)
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error:
                        $"main party not clean settlement={mainParty.CurrentSettlement?.StringId ?? "none"} " +
                        $"mapEvent={mainParty.MapEvent?.EventType.ToString() ?? "none"} " +
                        $"encounter={(PlayerEncounter.Current != null ? 1 : 0)}");
                    Owner.RunNextStep();
                    return;
                }

                // A siege target is fetched and then resolved to a live settlement and besieger
                // party. Failure at either stage gives the same "no fixture" error.
                var cachedTarget = Owner.GetSiegeStateSmokeTarget("");
                if (cachedTarget == null ||
                    !TryResolveSiegeStateSmokeTarget(cachedTarget, out var settlement, out var besiegerParty))
                {
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: "no clean fortification and AI lord party fixture found");
                    Owner.RunNextStep();
                    return;
                }

                try
                {
                    // The besieger is placed at the gate, held and frozen, and hostility is
                    // ensured, all before a siege is started.
                    besiegerParty.Position = settlement.GatePosition;
                    besiegerParty.SetMoveModeHold();
                    FreezePartyAiForE2E(besiegerParty, testId);
                    EnsureHostileSiegeFixture(settlement, besiegerParty, testId);

                    // A siege is started only when the settlement has none; a siege that already
                    // exists is reused.
                    if (settlement.SiegeEvent == null)
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, besiegerParty);
                    }

                    // Without a besieger camp the main party cannot attach. The siege is
                    // force-ended and the besieger unfrozen before the failure is recorded.
                    if (settlement.SiegeEvent?.BesiegerCamp == null)
                    {
                        ForceEndSiegeForTest(settlement, besiegerParty, testId);
                        UnfreezePartyAiForE2E(besiegerParty, testId);
                        Owner.RecordFailure(
                            testId,
                            packet,
                            hostObserved: "host-fixture",
                            expected: packet.ExpectedString,
                            actual: "",
                            error: $"settlement '{settlement.StringId}' did not create a besieger camp");
                        Owner.RunNextStep();
                        return;
                    }

                    // The main party is moved to the gate and given the siege's camp directly.
                    // Clients are then sent a full siege sync.
                    mainParty.Position = settlement.GatePosition;
                    mainParty.SetMoveModeHold();
                    mainParty.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    packet.ExpectedString = settlement.StringId;

                    // Attachment is confirmed by reading back through the main party's camp to its
                    // besieged settlement, using an ordinal comparison with the fixture settlement
                    // id.
                    var observed = mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    if (string.Equals(observed, settlement.StringId, StringComparison.Ordinal))
                        Owner.RecordPass(
                            testId,
                            packet,
                            "host-fixture",
                            observed,
                            $"settlement={settlement.StringId} besieger={besiegerParty.StringId} mainParty={mainParty.StringId}");
                    else
                        Owner.RecordFailure(
                            testId,
                            packet,
                            hostObserved: "host-fixture",
                            expected: settlement.StringId,
                            actual: observed,
                            error: "main party did not attach to the fixture siege camp");
                }
                catch (Exception ex)
                {
                    // Teardown errors inside the catch are swallowed, so the recorded message is
                    // always the base exception that aborted the setup.
                    try
                    {
                        ForceEndSiegeForTest(settlement, besiegerParty, testId);
                    }
                    catch
                    {
                    }
                    UnfreezePartyAiForE2E(besiegerParty, testId);
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture",
                        expected: packet.ExpectedString,
                        actual: "",
                        error: ex.GetBaseException().Message);
                }

                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Host-local check that main_party_siege_settlement_id equals the cached siege target's
        /// settlement id.
        /// </summary>
        private sealed class HostSiegeSettlementMatchStep
        {
            public HostTestBehavior Owner;
            public string TestName;

            internal void Run()
            {
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_siege_settlement_id",
                    ExpectedString = Owner._cachedSiegeSmokeTarget?.SettlementId ?? ""
                };
                // The step is skipped when no siege target is cached, without counting it in
                // _total, and the sequence advances at once.
                if (Owner._cachedSiegeSmokeTarget == null)
                {
                    Owner.RecordSkip(TestName, "no siege fixture has been created");
                    Owner.RunNextStep();
                    return;
                }

                packet.ExpectedString = Owner._cachedSiegeSmokeTarget.SettlementId;
                // RunHostLocal takes over from here; this path does not call RunNextStep.
                Owner.RunHostLocal(TestName, packet, "host-local");
            }
        }

        /// <summary>
        /// Undoes the siege fixture: it detaches the main party from its camp, ends the cached
        /// siege, unfreezes the besieger and syncs clients.
        /// </summary>
        private sealed class CleanSiegeFixtureStep
        {
            public string ScenarioName;
            public HostTestBehavior Owner;

            internal void Run()
            {
                var testId = $"{ScenarioName}_HostCleansMainPartySiegeFixture";
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_siege_settlement_id",
                    ExpectedString = ""
                };

                Owner._total++;
                // The cached target is read but not cleared, so RemoteSiegeRaidBlockInactiveStep
                // can still find the settlement afterwards.
                var cachedTarget = Owner._cachedSiegeSmokeTarget;
                try
                {
                    var mainParty = MobileParty.MainParty;
                    if (mainParty != null)
                    {
                        // The main party leaves the camp before the siege is force-ended, whether
                        // or not the cached target resolves.
                        mainParty.BesiegerCamp = null;
                        mainParty.SetMoveModeHold();
                    }

                    Settlement settlement = null;
                    MobileParty besiegerParty = null;
                    // If the cached target is missing or cannot be resolved, settlement stays null
                    // and the pass only requires the main party to be detached.
                    if (cachedTarget != null &&
                        TryResolveSiegeStateSmokeTarget(cachedTarget, out var resolvedSettlement, out var resolvedParty))
                    {
                        settlement = resolvedSettlement;
                        besiegerParty = resolvedParty;
                        ForceEndSiegeForTest(settlement, besiegerParty, testId);
                    }

                    UnfreezePartyAiForE2E(besiegerParty, testId);
                    SiegeSyncBehavior.Instance?.SendFullSync();

                    var actualSettlement =
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    // The step passes when the main party reports no besieged settlement and, if a
                    // settlement was resolved, that settlement has neither a siege event nor
                    // IsUnderSiege set.
                    if (string.IsNullOrEmpty(actualSettlement) &&
                        (settlement == null || (settlement.SiegeEvent == null && !settlement.IsUnderSiege)))
                        Owner.RecordPass(
                            testId,
                            packet,
                            "host-fixture-cleanup",
                            "",
                            settlement != null
                                ? $"main party detached and siege ended settlement={settlement.StringId}"
                                : "main party detached; no cached siege target");
                    else
                        Owner.RecordFailure(
                            testId,
                            packet,
                            hostObserved: "host-fixture-cleanup",
                            expected: "",
                            actual: actualSettlement,
                            error:
                            "main party or settlement still attached settlement=" +
                            $"{settlement?.StringId ?? "none"} active=" +
                            $"{(settlement != null ? settlement.IsUnderSiege.ToString() : "n/a")}");
                }
                catch (Exception ex)
                {
                    // The catch unfreezes the besieger only if the target still resolves, then
                    // syncs and records the exception message.
                    if (cachedTarget != null &&
                        TryResolveSiegeStateSmokeTarget(cachedTarget, out var settlement, out var besiegerParty))
                        UnfreezePartyAiForE2E(besiegerParty, testId);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    Owner.RecordFailure(
                        testId,
                        packet,
                        hostObserved: "host-fixture-cleanup",
                        expected: "",
                        actual: MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        error: ex.GetBaseException().Message);
                }

                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Asks a client to confirm that siege_active is 0 for the cached settlement, allowing 15
        /// seconds.
        /// </summary>
        private sealed class RemoteSiegeRaidBlockInactiveStep
        {
            public HostTestBehavior Owner;
            public string TestName;

            internal void Run()
            {
                var cachedTarget = Owner._cachedSiegeSmokeTarget;
                // The step is skipped if no target is cached or the settlement id no longer
                // resolves through Settlement.Find.
                if (cachedTarget == null || Settlement.Find(cachedTarget.SettlementId) == null)
                {
                    Owner.RecordSkip(TestName, "no siege fixture from cleanup step");
                    Owner.RunNextStep();
                    return;
                }

                Owner.StartRemoteObservation(
                    TestName,
                    new TestCommandPacket
                    {
                        TestId = TestName,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = cachedTarget.SettlementId,
                        Key = "siege_active",
                        ExpectedInt = 0,
                        TimeoutSeconds = 15f
                    },
                    $"checking client siege mirror cleared for {cachedTarget.SettlementId}");
            }
        }

        /// <summary>
        /// Holds the reference party for finding a nearby AI lord of the same faction that is free
        /// to join an army.
        /// </summary>
        private sealed class CleanLordMemberSearch
        {
            public MobileParty ReferenceParty;

            /// <summary>
            /// Unlike IsEligibleArmyParty, this requires the same faction as the reference party.
            /// It also requires no army, no attachment in either direction, and a leader that is
            /// not a human player. A null mobileParty is not guarded here.
            /// </summary>
            internal bool IsSameFactionFreeLord(MobileParty mobileParty)
            {
                if (mobileParty != ReferenceParty &&
                    mobileParty != MobileParty.MainParty &&
                    !(mobileParty.PartyComponent is CoopPartyComponent) &&
                    !CoopSession.GhostPartyIds.Contains(mobileParty.StringId) &&
                    mobileParty.IsActive &&
                    mobileParty.IsLordParty &&
                    mobileParty.LeaderHero != null &&
                    !mobileParty.LeaderHero.IsHumanPlayerCharacter &&
                    mobileParty.MemberRoster.TotalManCount > 0 &&
                    mobileParty.MapFaction == ReferenceParty.MapFaction &&
                    mobileParty.Army == null &&
                    mobileParty.CurrentSettlement == null &&
                    mobileParty.MapEvent == null &&
                    mobileParty.BesiegerCamp == null &&
                    mobileParty.AttachedTo == null)
                {
                    // Only after every other test passes does the result depend on Party.IsActive.
                    // A null AttachedParties list counts as empty.
                    if ((mobileParty.AttachedParties?.Count ?? 0) == 0 && mobileParty.Party != null)
                        return mobileParty.Party.IsActive;
                }

                return false;
            }

            /// <summary>
            /// Straight-line distance from the candidate to the reference party's current position.
            /// </summary>
            internal float DistanceToReferenceParty(MobileParty mobileParty)
            {
                return mobileParty.Position.Distance(ReferenceParty.Position);
            }
        }

        /// <summary>
        /// Ordinal StringId match against ExpectedPartyId.
        /// </summary>
        private sealed class OrdinalPartyIdFilter
        {
            public string ExpectedPartyId;

            internal bool MatchesOrdinalPartyId(MobileParty mobileParty)
            {
                return string.Equals(mobileParty.StringId, ExpectedPartyId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Roster predicates that skip null characters, entries with zero troops and
        /// ExcludedCharacter.
        /// </summary>
        private sealed class RosterConstraintContext
        {
            public CharacterObject ExcludedCharacter;

            /// <summary>
            /// Also rejects heroes, so only regular troop stacks pass.
            /// </summary>
            internal bool IsNonHeroTroop(TroopRosterElement element)
            {
                return element.Character != null &&
                       element.Character != ExcludedCharacter &&
                       !element.Character.IsHero &&
                       element.Number > 0;
            }

            /// <summary>
            /// Heroes are accepted here, so any non-empty entry other than the excluded character
            /// passes.
            /// </summary>
            internal bool IsNonEmptyTroop(TroopRosterElement element)
            {
                return element.Character != null &&
                       element.Character != ExcludedCharacter &&
                       element.Number > 0;
            }
        }

        /// <summary>
        /// Ties party checks and pairings to the settlement of the Hideout that is set on this
        /// selector.
        /// </summary>
        private sealed class HideoutFixtureSelector
        {
            public Hideout Hideout;

            internal bool IsFixtureParty(MobileParty mobileParty)
            {
                return IsPartyMapRewriteSettlementFixtureParty(mobileParty, Hideout.Settlement);
            }

            /// <summary>
            /// Every pair built by this selector uses the same hideout settlement and differs only
            /// in the party.
            /// </summary>
            internal global::Diagnostics.PartySettlementPair<MobileParty, Settlement> CreatePartySettlementPair(MobileParty mobileParty)
            {
                return new global::Diagnostics.PartySettlementPair<MobileParty, Settlement>(mobileParty, Hideout.Settlement);
            }
        }

        /// <summary>
        /// Equality match of a party's StringId against PartyIdToMatch.
        /// </summary>
        private sealed class ArmySmokePartyQuery
        {
            public string PartyIdToMatch;

            internal bool MatchesPartyId(MobileParty mobileParty)
            {
                return mobileParty.StringId == PartyIdToMatch;
            }
        }

        /// <summary>
        /// Three ways to find the party described by an AiPartyTarget: by TargetId as the party id,
        /// by AuxKey as the leader hero id, or by AuxValue as the home village's settlement id.
        /// </summary>
        private sealed class PartyLookupFilter
        {
            public AiPartyTarget LookupKey;

            internal bool MatchesPartyId(MobileParty mobileParty)
            {
                return mobileParty.StringId == LookupKey.TargetId;
            }

            internal bool MatchesLeaderId(MobileParty mobileParty)
            {
                // A leaderless party yields null here, which matches only when AuxKey is also
                // null.
                return mobileParty.LeaderHero?.StringId == LookupKey.AuxKey;
            }

            internal bool MatchesVillagePartyId(MobileParty mobileParty)
            {
                // A party without a VillagerPartyComponent yields null through the ?. operator,
                // which matches only a null AuxValue.
                return (mobileParty.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ==
                       LookupKey.AuxValue;
            }
        }

        /// <summary>
        /// Predicates for choosing a siege settlement. One excludes settlements used before, and
        /// the other matches a given id with ordinal comparison.
        /// </summary>
        private sealed class SiegeSettlementFilter
        {
            public HostTestBehavior Owner;
            public string SettlementId;

            /// <summary>
            /// Settlements whose id is in Owner._usedSiegeSmokeSettlementIds are rejected, so a
            /// fresh settlement is chosen each time that set grows.
            /// </summary>
            internal bool IsUnusedSettlement(Settlement settlement)
            {
                return !Owner._usedSiegeSmokeSettlementIds.Contains(settlement.StringId);
            }

            internal bool HasSettlementId(Settlement settlement)
            {
                return string.Equals(settlement.StringId, SettlementId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Picks parties of a different faction than the reference settlement and ranks them by
        /// distance to its gate.
        /// </summary>
        private sealed class HostileFactionFilter
        {
            public Settlement ReferenceSettlement;

            /// <summary>
            /// A party counts as another faction only if both the faction objects and their ids
            /// differ, with a null faction treated as an empty id. For example, a party with no
            /// faction near a settlement of faction "x" compares "" with "x" and passes.
            /// </summary>
            internal bool IsOtherFaction(MobileParty mobileParty)
            {
                if (mobileParty.MapFaction != ReferenceSettlement.MapFaction)
                    return !string.Equals(
                        mobileParty.MapFaction?.StringId ?? "",
                        ReferenceSettlement.MapFaction?.StringId ?? "",
                        StringComparison.Ordinal);

                return false;
            }

            /// <summary>
            /// Straight-line distance from the party to the reference settlement's gate.
            /// </summary>
            internal float DistanceToGate(MobileParty mobileParty)
            {
                return mobileParty.Position.Distance(ReferenceSettlement.GatePosition);
            }
        }

        private sealed partial class SettlementAnchor
        {
            public Settlement AnchorSettlement;
        }
    }
}
