using System;
using System.Collections.Generic;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TestCommands;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// The state the queued steps carry from the moment they are queued to the moment they run.
    /// </summary>
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Passed by ref through a group of routed checks: remote checks are observed on the
        /// client, the others on the host.
        /// </summary>
        private struct AssertionContext
        {
            public bool Remote;
            public HostTestBehavior Owner;

            public bool UseRemoteObservation => Remote;
        }

        private sealed partial class SelectVillageRaidTargetStep
        {
            public HostTestBehavior Owner;
            public string Prefix;
        }

        private sealed partial class SelectSharedClanWarContinuityTargetStep
        {
            internal void Execute()
            {
                Owner.RestartSharedClanAssetDiplomacyRoute(BaseName, Flag);
            }
        }

        private sealed partial class AssetTargetHolder
        {
            public SmokeTarget Target;
        }

        private sealed partial class BanditRewriteStep
        {
            public HostTestBehavior Behavior;
            public string StepName;
        }

        private sealed partial class MergedDefenderRepairSteps
        {
            /// <summary>
            /// Once the menu has rendered, the client must still sit in the defender wait menu.
            /// </summary>
            internal void VerifyMenuAfterRenderSettle()
            {
                string testId = TestPrefix + "_ClientMergedDefense_WaitMenuAfterRenderSettle";
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "bt_merged_siege_wait",
                    TimeoutSeconds = 5f
                }, "checking client defender wait menu survives render settle");
            }

            /// <summary>
            /// After the cleanup leave, the client's merged defender wait must have ended.
            /// </summary>
            internal void ReopenMenuAfterLeaveCleanup()
            {
                string testId = TestPrefix + "_ClientMergedDefense_WaitEndedAfterLeave";
                string settlementId = Behavior._cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(settlementId))
                {
                    Behavior.RecordSkip(testId, "no siege fixture for the leave cleanup check");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = settlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                }, "checking client merged defender wait ended after leave cleanup at " + settlementId);
            }
        }

        /// <summary>
        /// Checks that a removed asset stays gone; the target is read when the step runs.
        /// </summary>
        private sealed class AbsenceObservation
        {
            public HostTestBehavior Owner;
            public string TestId;
            public string Key;
            public bool IsRemote;
            public Func<SmokeTarget> GetRemovedAsset;
            public Func<SmokeTarget, string> BuildAuxValue;
            public string RemoteLabel;

            internal void Execute()
            {
                Owner.StartRemovedSharedClassAssetGoneStep(TestId, Key, IsRemote, GetRemovedAsset, BuildAuxValue, RemoteLabel);
            }
        }

        private sealed class VerifyRemovedWarTargetStep
        {
            public HostTestBehavior Owner;
            public string TestId;

            internal void Execute()
            {
                Owner.RestoreSharedClanDiplomacyNeutralStep(TestId);
            }
        }

        private sealed class CleanupNeutralWarStep
        {
            public HostTestBehavior Owner;
            public string TestId;

            internal void Execute()
            {
                Owner.NormalizeSharedClanWarContinuityDiplomacy(TestId);
            }
        }

        /// <summary>
        /// A war-party registry entry matches the saved target when its label names the same
        /// leader and second party ("warparty:leader:second").
        /// </summary>
        private sealed class MatchesAssetPartyPredicate
        {
            public SmokeTarget Target;

            internal bool Execute(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                string label = pair.Entry().DebugLabel;
                return string.Equals(ParseWarPartyDebugLabelPart(label, 1), Target.HostName, StringComparison.Ordinal)
                    && string.Equals(ParseWarPartyDebugLabelPart(label, 2), Target.ClientName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// A caravan matches the saved target by leader and home settlement, as the asset target
        /// holder matches it.
        /// </summary>
        private sealed class CaravanResolution
        {
            public SmokeTarget Target;

            internal bool Execute(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                return new AssetTargetHolder { Target = Target }.Matches(pair);
            }
        }
    
        /// <summary>
        /// A party takes part in the siege of the settlement when its besieger camp is that
        /// settlement's siege.
        /// </summary>
        private static bool IsSiegeAttackingParty(MobileParty party, Settlement settlement)
        {
            return party?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement == settlement;
        }

        /// <summary>
        /// The map point just outside a besieged settlement: its gate.
        /// </summary>
        private static CampaignVec2 BesiegedSettlementOutsidePosition(Settlement settlement)
        {
            return settlement.GatePosition;
        }

        /// <summary>
        /// Party ids the co-op session already tracks (ghosts, client-owned world parties); test
        /// fixtures leave them alone.
        /// </summary>
        private static class PartyIdHelper
        {
            internal static bool IsKnownClanPartyId(string partyId)
            {
                if (string.IsNullOrEmpty(partyId))
                    return false;
                foreach (WorldPartyRegistry.RegistryEntry entry in WorldPartyRegistry.Entries())
                {
                    if (string.Equals(entry.PartyId, partyId, StringComparison.Ordinal))
                        return true;
                }
                MobileParty party = BattleJoinStateFixture.FindMobileParty(partyId);
                return party != null && global::Authority.PartyRegistry.IsTracked(party);
            }
        }

        /// <summary>
        /// Parties busy guarding a settlement: fixtures must not pull them off that duty.
        /// </summary>
        private static class BannerLordSupport
        {
            internal static bool ShouldPreserveDefendingPartyBehaviorForGuard(MobileParty party)
            {
                return party.DefaultBehavior == AiBehavior.DefendSettlement;
            }

            internal static bool IsDefensiveEventDefenderPartyForGuard(MobileParty party)
            {
                Settlement guarded = party.TargetSettlement ?? party.CurrentSettlement;
                return guarded != null && (guarded.IsUnderSiege || guarded.IsUnderRaid) && guarded.MapFaction == party.MapFaction;
            }
        }
    
        /// <summary>
        /// A kingdom the player clan is at peace with can carry the war-continuity fixture; the
        /// player's own kingdom never can.
        /// </summary>
        private sealed class ClanWarContinuityContext
        {
            public string ExcludedKingdomId;
            public Clan PlayerClan;

            internal bool IsCandidate(Kingdom kingdom)
            {
                return IsFallbackCandidate(kingdom) && !FactionManager.IsAtWarAgainstFaction(PlayerClan, kingdom);
            }

            internal bool IsNotExcluded(Kingdom kingdom)
            {
                return !string.Equals(kingdom.StringId, ExcludedKingdomId, StringComparison.Ordinal);
            }

            internal bool IsFallbackCandidate(Kingdom kingdom)
            {
                return kingdom != null && !kingdom.IsEliminated && kingdom != PlayerClan.Kingdom;
            }
        }

        private sealed class RemoteWarProjectionContext
        {
            public Clan PlayerClan;

            internal bool IsCandidate(Kingdom kingdom)
            {
                return kingdom != null && !kingdom.IsEliminated && kingdom != PlayerClan.Kingdom
                    && !FactionManager.IsAtWarAgainstFaction(PlayerClan, kingdom);
            }
        }

        private sealed class KingdomPairContext
        {
            public KingdomPair Pair;

            internal bool MatchesPrimary(Kingdom kingdom)
            {
                return string.Equals(kingdom?.StringId, Pair.Primary, StringComparison.Ordinal);
            }

            internal bool MatchesSecondary(Kingdom kingdom)
            {
                return string.Equals(kingdom?.StringId, Pair.Secondary, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Any non-hero troop other than the slot's current volunteer can replace it.
        /// </summary>
        private sealed class VolunteerMutationContext
        {
            public string CurrentVolunteerId;

            internal bool IsReplacementVolunteer(CharacterObject character)
            {
                return character != null && !character.IsHero
                    && !string.Equals(character.StringId, CurrentVolunteerId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// A war-party entry registered after the snapshot, whose label carries the requested
        /// leader id.
        /// </summary>
        private sealed class UntrackedWarPartyFilter
        {
            public HashSet<ulong> KnownPartyIds;
            public string LabelFragment;

            internal bool IsUntrackedWarParty(WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.WarParty && !KnownPartyIds.Contains(entry.SyncId);
            }

            internal bool MatchesDebugLabel(WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.DebugLabel != null && entry.DebugLabel.Contains(LabelFragment);
            }
        }

        /// <summary>
        /// The registry label a client caravan carries, "caravan:owner:home", as the creation step
        /// recorded it.
        /// </summary>
        private static string BuildCaravanRegistryDebugLabelExpectation(SmokeTarget target)
        {
            return target.Reason;
        }

        private void QueueHostSallyOutCleanup(string testId)
        {
            _steps.Enqueue(new SiegeSmokeCleanupStep { Behavior = this, TestId = testId }.Execute);
        }

        /// <summary>
        /// The clan the client's war party and caravan belong to, as the host knows it.
        /// </summary>
        private static class SharedClanTestHelpers
        {
            internal static string WarPartyClanId => global::BannerlordTogether.Marriage.RemoteClanSync.FindRemoteClan()?.StringId ?? "";

            internal static string CaravanClanId => WarPartyClanId;
        }
    }
}
