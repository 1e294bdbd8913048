/*
 * Host-side end-to-end test steps that set up and drive campaign parties so party-map
 * synchronisation can be checked against clients. Each step adds one to Behavior._total and builds
 * a TestCommandPacket naming the value expected. It then picks or resolves a party, pins it in
 * place or moves it, and records a pass or failure with a detail string. Every outcome is followed
 * by Behavior.RunNextStep so the sequence keeps going. The steps share state on the owning
 * behaviour: prepare steps fill _cachedAiTarget or _armySmokeTarget, later move, approach, enter,
 * leave and select steps read or update them, and the cleanup step clears them.
 */
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;
using SandBox;
using System;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using BannerlordTogether.Network;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Diamond;
using HarmonyLib;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : TaleWorlds.CampaignSystem.CampaignBehaviorBase
    {
        private sealed partial class BanditRewriteStep
        {
            /// <summary>
            /// Picks the candidate party with the fewest men, breaking ties by ordinal StringId so
            /// repeated runs choose the same party. For example, parties of 5, 5 and 12 men give
            /// the 5-man party whose id sorts first. It pins that party at its current spot,
            /// confirms it entered the rewrite domain and caches it as the AI target.
            /// </summary>
            internal void PrepareRewriteTarget()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                };
                // With no running campaign the result is null and the step fails at the candidate
                // check below, not with an exception.
                MobileParty mobileParty = (Campaign.Current == null) ? null : Campaign.Current.MobileParties.Where(new Func<MobileParty, bool>(IsPartyMapRewriteFixtureBaseCandidate)).OrderBy((MobileParty p) => p.MemberRoster.TotalManCount).ThenBy((MobileParty p) => p.StringId, StringComparer.Ordinal).FirstOrDefault<MobileParty>();
                if (mobileParty == null)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-rewrite-target", "candidate", "", "no suitable bandit party found");
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    // The party's own position is rebuilt and written back as both position and
                    // move target, and hold mode is set, so the party stays exactly where it is.
                    CampaignVec2 campaignVec2 = new CampaignVec2(mobileParty.Position.ToVec2(), true);
                    mobileParty.Position = campaignVec2;
                    mobileParty.MoveTargetPoint = campaignVec2;
                    mobileParty.SetMoveModeHold();
                    // This inner try is separate so a failure to stop AI decisions is only logged
                    // and does not abort the preparation; any other exception in the outer block
                    // fails the step.
                    try
                    {
                        if (mobileParty.Ai != null)
                        {
                            mobileParty.Ai.SetDoNotMakeNewDecisions(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("PartyMapConvergence prepare SetDoNotMakeNewDecisions failed party=" + mobileParty.StringId + ": " + ex.Message);
                    }
                    // Marks the party visual dirty after the position and move changes.
                    mobileParty.Party.SetVisualAsDirty();
                }
                catch (Exception ex2)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-rewrite-target", "prepared", mobileParty.StringId, ex2.GetBaseException().Message);
                    Behavior.RunNextStep();
                    return;
                }
                // The rewrite-domain check runs only after pinning, because the pinned state is
                // what is being tested; on failure nothing is cached.
                if (!PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(mobileParty))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-rewrite-target", "rewrite-candidate", mobileParty.StringId, "prepared party did not enter rewrite domain");
                    Behavior.RunNextStep();
                    return;
                }
                // AuxKey is the leader hero id or empty, and AuxValue is the home village
                // settlement id for villager parties or empty. The pinned X and Y coordinates go
                // into TimeoutSeconds and PollIntervalSeconds, which is where later steps read and
                // update the target position.
                Behavior._cachedAiTarget = new AiPartyTarget
                {
                    TargetId = mobileParty.StringId,
                    AuxKey = ((mobileParty.LeaderHero != null) ? mobileParty.LeaderHero.StringId : ""),
                    AuxValue = (((mobileParty.PartyComponent as VillagerPartyComponent) != null) ? ((VillagerPartyComponent)mobileParty.PartyComponent).Village.Settlement.StringId : ""),
                    TroopTotal = mobileParty.MemberRoster.TotalManCount,
                    TimeoutSeconds = mobileParty.Position.X,
                    PollIntervalSeconds = mobileParty.Position.Y
                };
                // The 0.### format keeps at most three decimals, so 123.45678 prints as 123.457.
                Behavior.RecordPass(StepName, testCommandPacket, "prepare-rewrite-target", "rewrite-candidate", string.Format("party={0};behavior={1}/{2};pos=({3:0.###},{4:0.###})", new object[]
                {
                    mobileParty.StringId,
                    mobileParty.DefaultBehavior,
                    mobileParty.ShortTermBehavior,
                    mobileParty.Position.X,
                    mobileParty.Position.Y
                }));
                Behavior.RunNextStep();
            }
        }
        private sealed class LordRewriteStep
        {
            /// <summary>
            /// Behavior and StepName must be assigned before the method runs; Behavior is
            /// dereferenced with no null check.
            /// </summary>
            public HostTestBehavior Behavior;
            public string StepName;
            public LordRewriteStep() { }
            /// <summary>
            /// Same flow as the bandit preparation, but candidates are ordered only by ordinal
            /// StringId, and the party is cached through CachePartyMapTarget with the label
            /// "lord-free-map" rather than by building an AiPartyTarget here.
            /// </summary>
            internal void PrepareLordTarget()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                };
                // Ordinal ordering makes the chosen lord independent of culture settings, so the
                // same party is chosen whenever the candidate set is unchanged.
                MobileParty mobileParty = (Campaign.Current == null) ? null : Campaign.Current.MobileParties.Where(new Func<MobileParty, bool>(IsPartyMapLordRewriteFixtureCandidate)).OrderBy((MobileParty party) => party.StringId, StringComparer.Ordinal).FirstOrDefault<MobileParty>();
                if (mobileParty == null)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-lord-target", "candidate", "", "no suitable free-map AI lord party found");
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    CampaignVec2 campaignVec2 = new CampaignVec2(mobileParty.Position.ToVec2(), true);
                    mobileParty.Position = campaignVec2;
                    mobileParty.MoveTargetPoint = campaignVec2;
                    mobileParty.SetMoveModeHold();
                    try
                    {
                        if (mobileParty.Ai != null)
                        {
                            mobileParty.Ai.SetDoNotMakeNewDecisions(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("PartyMapLordConvergence prepare SetDoNotMakeNewDecisions failed party=" + mobileParty.StringId + ": " + ex.Message);
                    }
                    mobileParty.Party.SetVisualAsDirty();
                }
                catch (Exception ex2)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-lord-target", "prepared", mobileParty.StringId, ex2.GetBaseException().Message);
                    Behavior.RunNextStep();
                    return;
                }
                if (!PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(mobileParty))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-lord-target", "rewrite-candidate", mobileParty.StringId, "prepared lord did not enter rewrite domain");
                    Behavior.RunNextStep();
                    return;
                }
                Behavior.CachePartyMapTarget(mobileParty, "lord-free-map");
                // The leader slot prints an empty string for a lord party with no leader hero.
                Behavior.RecordPass(StepName, testCommandPacket, "prepare-lord-target", "rewrite-candidate", string.Format("party={0};leader={1};behavior={2}/{3};pos=({4:0.###},{5:0.###})", new object[]
                {
                    mobileParty.StringId,
                    mobileParty.LeaderHero != null ? mobileParty.LeaderHero.StringId : "",
                    mobileParty.DefaultBehavior,
                    mobileParty.ShortTermBehavior,
                    mobileParty.Position.X,
                    mobileParty.Position.Y
                }));
                Behavior.RunNextStep();
            }
        }
        private sealed class ArmyTargetPrepareStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public ArmyTargetPrepareStep() { }
            /// <summary>
            /// Builds a two-party army fixture, resolves its leader and member parties, and
            /// prepares both for map rewriting. Both must pass the rewrite-domain check; only the
            /// leader is then cached as the party-map target. The packet expects an army member
            /// count of 2 within 20 seconds.
            /// </summary>
            internal void PrepareArmyTarget()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "army_member_count",
                    ExpectedInt = 2,
                    TimeoutSeconds = 20f
                };
                HostTestBehavior.ArmySmokeTarget armySmokeTarget;
                string text;
                if (!Behavior.TryCreateArmySmokeFixture(out armySmokeTarget, out text))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-army-target", "army-fixture", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                // The fixture is stored before the later checks, so the select steps, which fail
                // on a null _armySmokeTarget, still see it even if this step fails further down.
                Behavior._armySmokeTarget = armySmokeTarget;
                // A full army sync is pushed only when the sync behaviour instance exists;
                // otherwise the step goes on without it.
                if (ArmySyncBehavior.Instance != null)
                {
                    ArmySyncBehavior.Instance.SendFullSyncForTest("e2e party-map-army-convergence prepare");
                }
                MobileParty mobileParty;
                MobileParty mobileParty2;
                // ScenarioName resolves the leader and Tag resolves the member, matching the
                // select step. The || short-circuits, so if the leader fails the member is never
                // resolved, and text holds whichever error came last.
                if (!HostTestBehavior.TryResolveArmySmokeParty(armySmokeTarget.ScenarioName, out mobileParty, out text) || !HostTestBehavior.TryResolveArmySmokeParty(armySmokeTarget.Tag, out mobileParty2, out text))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-army-target", "resolved", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    // The leader is prepared before the member; an exception from either fails the
                    // step with both ids left empty.
                    HostTestBehavior.PrepareArmyMapRewriteParty(mobileParty, "leader");
                    HostTestBehavior.PrepareArmyMapRewriteParty(mobileParty2, "member");
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-army-target", "prepared", "", ex.GetBaseException().Message);
                    Behavior.RunNextStep();
                    return;
                }
                if (!PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(mobileParty) || !PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(mobileParty2))
                {
                    // Both parties' readiness descriptions are included so a failure shows which
                    // side left the rewrite domain and why.
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-army-target", "rewrite-candidate", mobileParty.StringId + "|" + mobileParty2.StringId, "leaderReason=" + HostTestBehavior.DescribePartyMapRewriteReadiness(mobileParty) + ";memberReason=" + HostTestBehavior.DescribePartyMapRewriteReadiness(mobileParty2));
                    Behavior.RunNextStep();
                    return;
                }
                Behavior.CachePartyMapTarget(mobileParty, "army-free-map");
                // Concatenating a null army leader id with + yields an empty segment, so a party
                // with no army prints "armyLeader=" with nothing after it.
                Behavior.RecordPass(StepName, testCommandPacket, "prepare-army-target", "rewrite-candidate", "leader=" + mobileParty.StringId + ";member=" + mobileParty2.StringId + ";armyLeader=" + ((mobileParty.Army != null && mobileParty.Army.LeaderParty != null) ? mobileParty.Army.LeaderParty.StringId : null) + ";memberLeader=" + ((mobileParty2.Army != null && mobileParty2.Army.LeaderParty != null) ? mobileParty2.Army.LeaderParty.StringId : null));
                Behavior.RunNextStep();
            }
        }
        private sealed class ArmyTargetSelectStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public bool IsMemberRole;
            public ArmyTargetSelectStep() { }
            /// <summary>
            /// Switches the cached target to the army leader or member according to IsMemberRole.
            /// It depends on ArmyTargetPrepareStep having stored _armySmokeTarget and fails
            /// immediately when that is null.
            /// </summary>
            internal void SelectArmyTarget()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_exists",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                };
                if (Behavior._armySmokeTarget == null)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "select-army-target", IsMemberRole ? "member" : "leader", "", "army fixture was not created");
                    Behavior.RunNextStep();
                    return;
                }
                // The member is looked up by the fixture's Tag and the leader by its ScenarioName.
                string text = IsMemberRole ? Behavior._armySmokeTarget.Tag : Behavior._armySmokeTarget.ScenarioName;
                MobileParty mobileParty;
                string text2;
                if (!HostTestBehavior.TryResolveArmySmokeParty(text, out mobileParty, out text2))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "select-army-target", text, "", text2);
                    Behavior.RunNextStep();
                    return;
                }
                // Uses the readiness check rather than re-preparing the party, so the pinning done
                // in the prepare step must still hold when this step runs.
                if (!HostTestBehavior.IsReadyPartyMapRewriteTarget(mobileParty))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "select-army-target", "rewrite-ready", mobileParty.StringId, HostTestBehavior.DescribePartyMapRewriteReadiness(mobileParty));
                    Behavior.RunNextStep();
                    return;
                }
                Behavior.CachePartyMapTarget(mobileParty, "army-free-map");
                Behavior.RecordPass(StepName, testCommandPacket, "select-army-target", mobileParty.StringId, "role=" + (IsMemberRole ? "member" : "leader") + ";leader=" + ((mobileParty.Army != null && mobileParty.Army.LeaderParty != null) ? mobileParty.Army.LeaderParty.StringId : null));
                Behavior.RunNextStep();
            }
        }
        private sealed class ArmyFixtureCleanupStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public ArmyFixtureCleanupStep() { }
            /// <summary>
            /// Tears down the army fixture and drops the cached AI target so later steps cannot
            /// reuse an army party. It records a pass in every case, with no check of the cleanup
            /// result. The packet expects no pending out-of-order battle; it sets no timeout, so
            /// that field keeps its default.
            /// </summary>
            internal void CleanupArmyFixture()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "battle_out_of_order_pending",
                    ExpectedInt = 0
                };
                Behavior.CleanupArmySmokeFixture();
                // Cleared after fixture cleanup; later steps that read _cachedAiTarget will see
                // null until a prepare step sets it again.
                Behavior._cachedAiTarget = null;
                Behavior.RecordPass(StepName, testCommandPacket, "cleanup-army-fixture", "cleared", "army fixture cleaned");
                Behavior.RunNextStep();
            }
        }
        private sealed class LiveMoveStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public LiveMoveStep() { }
            /// <summary>
            /// Orders the current rewrite-owned target party to walk to a valid nearby map point.
            /// The destination is written back into the target so clients can compare the move
            /// target X within 0.75.
            /// </summary>
            internal void HostLiveMove()
            {
                Behavior._total = Behavior._total + 1;
                // ExpectedFloat starts at 0 and is replaced with the real destination X once the
                // move is issued; on failure paths the packet is recorded with 0.
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_move_target_x",
                    ExpectedFloat = 0f,
                    Tolerance = 0.75f
                };
                AiPartyTarget partySyncDesyncTarget = Behavior.GetPartySyncDesyncTarget();
                MobileParty mobileParty;
                if (partySyncDesyncTarget == null || !HostTestBehavior.TryResolvePartySyncDesyncTarget(partySyncDesyncTarget, out mobileParty))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-live-move", "target", "", "no rewrite-owned party target found");
                    Behavior.RunNextStep();
                    return;
                }
                Vec2 vec = mobileParty.Position.ToVec2();
                // A point near the party is tried first. If none is found, the search is repeated
                // near the main party when one exists, or near the party again when it does not.
                Vec2? vec2 = HostTestBehavior.FindValidNearbyMapPosition(vec) ?? ((MobileParty.MainParty == null) ? HostTestBehavior.FindValidNearbyMapPosition(vec) : HostTestBehavior.FindValidNearbyMapPosition(MobileParty.MainParty.Position.ToVec2()));
                if (vec2 == null)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-live-move", "valid-position", "", "no valid navmesh destination found");
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    CampaignVec2 campaignVec = new CampaignVec2(vec2.Value, true);
                    // The move order is given before AI decisions are frozen, so the party keeps
                    // this destination instead of replacing it.
                    mobileParty.SetMoveGoToPoint(campaignVec, MobileParty.NavigationType.Default);
                    try
                    {
                        if (mobileParty.Ai != null)
                        {
                            mobileParty.Ai.SetDoNotMakeNewDecisions(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("PartyMapConvergence live move SetDoNotMakeNewDecisions failed party=" + mobileParty.StringId + ": " + ex.Message);
                    }
                    mobileParty.Party.SetVisualAsDirty();
                    // The destination X and Y overwrite the target's TimeoutSeconds and
                    // PollIntervalSeconds, the same slots the prepare steps used for position, and
                    // X becomes the value the packet expects.
                    partySyncDesyncTarget.TimeoutSeconds = campaignVec.X;
                    partySyncDesyncTarget.PollIntervalSeconds = campaignVec.Y;
                    testCommandPacket.ExpectedFloat = partySyncDesyncTarget.TimeoutSeconds;
                    Behavior.RecordPass(StepName, testCommandPacket, "host-live-move", string.Format("{0:0.###},{1:0.###}", partySyncDesyncTarget.TimeoutSeconds, partySyncDesyncTarget.PollIntervalSeconds), string.Format("party={0};leader={1};moveTarget=({2:0.###},{3:0.###})", new object[]
                    {
                        mobileParty.StringId,
                        (mobileParty.LeaderHero != null) ? mobileParty.LeaderHero.StringId : "none",
                        partySyncDesyncTarget.TimeoutSeconds,
                        partySyncDesyncTarget.PollIntervalSeconds
                    }));
                }
                catch (Exception ex2)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-live-move", "moved", "", ex2.GetBaseException().Message);
                }
                // Reached after either the pass or the caught failure, so the sequence advances
                // exactly once from the try block.
                Behavior.RunNextStep();
            }
        }
        private sealed class PartyMapSettlementTransitionPrepareStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public PartyMapSettlementTransitionPrepareStep() { }
            /// <summary>
            /// Selects a party and settlement pair and places the party inside the settlement with
            /// a move order to it. It confirms the party is in the rewrite diagnostics domain and
            /// caches it with the settlement id in Caption and the gate coordinates as the
            /// position.
            /// </summary>
            internal void PrepareSettlementTarget()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_current_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                };
                MobileParty mobileParty;
                Settlement settlement;
                string text;
                if (!HostTestBehavior.TrySelectPartyMapSettlementTransitionFixture(out mobileParty, out settlement, out text))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-settlement-target", "candidate", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    // Entry is applied only when the party is not already in the target
                    // settlement, so a party already there is not entered twice.
                    if (mobileParty.CurrentSettlement != settlement)
                    {
                        EnterSettlementAction.ApplyForParty(mobileParty, settlement);
                    }
                    mobileParty.SetMoveGoToSettlement(settlement, mobileParty.NavigationCapability, false);
                    mobileParty.Party.SetVisualAsDirty();
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-settlement-target", "prepared", mobileParty.StringId, ex.GetBaseException().Message);
                    Behavior.RunNextStep();
                    return;
                }
                if (!PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(mobileParty))
                {
                    // The failure detail lists the settlement, target and attachment state the
                    // domain check depends on. Target settlement and party fall back to their
                    // short-term values, and empty strings or a zero count stand for none.
                    Behavior.RecordFailure(StepName, testCommandPacket, "prepare-settlement-target", "rewrite-candidate", mobileParty.StringId, string.Format("prepared party did not enter rewrite diagnostics domain currentSettlement={0};targetSettlement={1};targetParty={2};behavior={3}/{4};attached={5};followers={6}", new object[]
                    {
                        (mobileParty.CurrentSettlement != null) ? mobileParty.CurrentSettlement.StringId : "",
                        (mobileParty.TargetSettlement != null) ? mobileParty.TargetSettlement.StringId : ((mobileParty.ShortTermTargetSettlement != null) ? mobileParty.ShortTermTargetSettlement.StringId : ""),
                        (mobileParty.TargetParty != null) ? mobileParty.TargetParty.StringId : ((mobileParty.ShortTermTargetParty != null) ? mobileParty.ShortTermTargetParty.StringId : ""),
                        mobileParty.DefaultBehavior,
                        mobileParty.ShortTermBehavior,
                        (mobileParty.AttachedTo != null) ? mobileParty.AttachedTo.StringId : "",
                        (mobileParty.AttachedParties != null) ? mobileParty.AttachedParties.Count : 0
                    }));
                    Behavior.RunNextStep();
                    return;
                }
                // Unlike the bandit step, TimeoutSeconds and PollIntervalSeconds here hold the
                // settlement gate position, not the party position.
                Behavior._cachedAiTarget = new AiPartyTarget
                {
                    TargetId = mobileParty.StringId,
                    AuxKey = ((mobileParty.LeaderHero != null) ? mobileParty.LeaderHero.StringId : ""),
                    AuxValue = (((mobileParty.PartyComponent as VillagerPartyComponent) != null) ? ((VillagerPartyComponent)mobileParty.PartyComponent).Village.Settlement.StringId : ""),
                    Caption = settlement.StringId,
                    TroopTotal = mobileParty.MemberRoster.TotalManCount,
                    TimeoutSeconds = settlement.GatePosition.X,
                    PollIntervalSeconds = settlement.GatePosition.Y
                };
                Behavior.RecordPass(StepName, testCommandPacket, "prepare-settlement-target", "rewrite-candidate", string.Format("party={0};settlement={1};behavior={2}/{3};currentSettlement={4};parties={5}", new object[]
                {
                    mobileParty.StringId,
                    settlement.StringId,
                    mobileParty.DefaultBehavior,
                    mobileParty.ShortTermBehavior,
                    (mobileParty.CurrentSettlement != null) ? mobileParty.CurrentSettlement.StringId : "",
                    settlement.Parties.Count
                }));
                Behavior.RunNextStep();
            }
        }
        private sealed class PartyMapSettlementTransitionApproachStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public PartyMapSettlementTransitionApproachStep() { }
            /// <summary>
            /// Takes the party out of its settlement, places it on a valid point near the gate, and
            /// orders it to go back to that settlement. The packet expects the target settlement id
            /// to equal the fixture settlement.
            /// </summary>
            internal void HostSettlementApproach()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_target_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                };
                MobileParty mobileParty;
                Settlement settlement;
                string text;
                if (!Behavior.TryResolvePartyMapSettlementTransitionFixture(out mobileParty, out settlement, out text, false))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-approach", "target", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    // Leaving first keeps the relocation below from moving a party that is still
                    // inside a settlement.
                    if (mobileParty.CurrentSettlement != null)
                    {
                        LeaveSettlementAction.ApplyForParty(mobileParty);
                    }
                    // A valid point near the gate is preferred; failing that, a point near the
                    // party's current position. If neither exists, the party is not relocated but
                    // still gets the move order.
                    Vec2? vec = HostTestBehavior.FindValidSettlementTransitionMapPosition(new Vec2(settlement.GatePosition.X, settlement.GatePosition.Y)) ?? HostTestBehavior.FindValidNearbyMapPosition(mobileParty.Position.ToVec2());
                    if (vec != null)
                    {
                        // Position, move target and next target position are all set to the same
                        // point so the party starts from there with no leftover path.
                        CampaignVec2 campaignVec = new CampaignVec2(vec.Value, true);
                        mobileParty.Position = campaignVec;
                        mobileParty.MoveTargetPoint = campaignVec;
                        mobileParty.NextTargetPosition = campaignVec;
                    }
                    mobileParty.SetMoveGoToSettlement(settlement, mobileParty.NavigationCapability, false);
                    mobileParty.Party.SetVisualAsDirty();
                    // When a target is cached, its stored position is reset to the gate, since the
                    // party is heading there; with no cached target this update is skipped.
                    AiPartyTarget cachedAiTarget = Behavior._cachedAiTarget;
                    if (cachedAiTarget != null)
                    {
                        cachedAiTarget.TimeoutSeconds = settlement.GatePosition.X;
                        cachedAiTarget.PollIntervalSeconds = settlement.GatePosition.Y;
                    }
                    testCommandPacket.ExpectedString = settlement.StringId;
                    Behavior.RecordPass(StepName, testCommandPacket, "host-settlement-approach", settlement.StringId, string.Format("party={0};settlement={1};behavior={2}/{3}", new object[]
                    {
                        mobileParty.StringId,
                        settlement.StringId,
                        mobileParty.DefaultBehavior,
                        mobileParty.ShortTermBehavior
                    }));
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-approach", "targeted", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }
        private sealed class PartyMapSettlementTransitionEnterStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public PartyMapSettlementTransitionEnterStep() { }
            /// <summary>
            /// Issues the move order to the settlement and then applies the entry action, so the
            /// party ends up inside with matching movement state. The packet expects the current
            /// settlement id to equal the fixture settlement.
            /// </summary>
            internal void HostSettlementEnter()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_current_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                };
                MobileParty mobileParty;
                Settlement settlement;
                string text;
                if (!Behavior.TryResolvePartyMapSettlementTransitionFixture(out mobileParty, out settlement, out text, false))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-enter", "target", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    mobileParty.SetMoveGoToSettlement(settlement, mobileParty.NavigationCapability, false);
                    EnterSettlementAction.ApplyForParty(mobileParty, settlement);
                    mobileParty.Party.SetVisualAsDirty();
                    testCommandPacket.ExpectedString = settlement.StringId;
                    // The detail records the settlement's party count after entry.
                    Behavior.RecordPass(StepName, testCommandPacket, "host-settlement-enter", settlement.StringId, string.Format("party={0};settlement={1};parties={2}", mobileParty.StringId, settlement.StringId, settlement.Parties.Count));
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-enter", "entered", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }
        private sealed class PartyMapSettlementTransitionLeaveStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
            public PartyMapSettlementTransitionLeaveStep() { }
            /// <summary>
            /// Moves the party out of the settlement to a valid point near the gate. The packet
            /// expects an empty current settlement id, meaning the party is on the open map. Here
            /// the fixture is resolved with true as the last argument, while the approach and enter
            /// steps pass false.
            /// </summary>
            internal void HostSettlementLeave()
            {
                Behavior._total = Behavior._total + 1;
                TestCommandPacket testCommandPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.AiParty,
                    Key = "ai_party_current_settlement_id",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                };
                MobileParty mobileParty;
                Settlement settlement;
                string text;
                if (!Behavior.TryResolvePartyMapSettlementTransitionFixture(out mobileParty, out settlement, out text, true))
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-leave", "target", "", text);
                    Behavior.RunNextStep();
                    return;
                }
                try
                {
                    if (mobileParty.CurrentSettlement != null)
                    {
                        LeaveSettlementAction.ApplyForParty(mobileParty);
                    }
                    // Same position search as the approach step, but here finding no point fails
                    // the step, because the move order needs a destination.
                    Vec2? vec = HostTestBehavior.FindValidSettlementTransitionMapPosition(new Vec2(settlement.GatePosition.X, settlement.GatePosition.Y)) ?? HostTestBehavior.FindValidNearbyMapPosition(mobileParty.Position.ToVec2());
                    if (vec == null)
                    {
                        // This failure path runs inside the try block; it records the failure,
                        // advances the sequence and returns before the final RunNextStep below.
                        Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-leave", "valid-position", "", "no valid navmesh destination found");
                        Behavior.RunNextStep();
                        return;
                    }
                    CampaignVec2 campaignVec = new CampaignVec2(vec.Value, true);
                    mobileParty.SetMoveGoToPoint(campaignVec, MobileParty.NavigationType.Default);
                    mobileParty.Party.SetVisualAsDirty();
                    // The chosen exit point becomes the cached target's position so later checks
                    // compare against where the party is now heading.
                    AiPartyTarget cachedAiTarget = Behavior._cachedAiTarget;
                    if (cachedAiTarget != null)
                    {
                        cachedAiTarget.TimeoutSeconds = campaignVec.X;
                        cachedAiTarget.PollIntervalSeconds = campaignVec.Y;
                    }
                    // The expected value in the record is an empty string, matching the packet's
                    // expected current settlement id after leaving.
                    Behavior.RecordPass(StepName, testCommandPacket, "host-settlement-leave", "", string.Format("party={0};settlement={1};moveTarget=({2:0.###},{3:0.###})", new object[]
                    {
                        mobileParty.StringId,
                        settlement.StringId,
                        campaignVec.X,
                        campaignVec.Y
                    }));
                }
                catch (Exception ex)
                {
                    Behavior.RecordFailure(StepName, testCommandPacket, "host-settlement-leave", "left", "", ex.GetBaseException().Message);
                }
                Behavior.RunNextStep();
            }
        }
        private sealed partial class ArmyTogetherStep
        {
            public string Prefix;
            public HostTestBehavior Behavior;
            public bool ClientLeads;
            public bool RequiresSiege;
            public bool MergeParties;
        }
    }
}
