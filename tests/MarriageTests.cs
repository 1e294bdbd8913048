using System;
using System.Linq;
using Authority;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using TestCommands;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public sealed class MarriageTests
    {
        /// <summary>A lord leading his clan and a lady of another clan, neither married nor in a party.</summary>
        private static (Hero lord, Hero lady) Couple(AuthorityCampaign world)
        {
            Clan north = world.Clan("clan_north", "lord_north");
            Clan south = world.Clan("clan_south");
            Hero lady = world.Hero("lady_south", south, female: true);
            return (north.Leader, lady);
        }

        [Fact]
        public void MarriageThatPassesHostPreflightIsAppliedAndMirroredOnTheClient()
        {
            MarriageActionResultPacket result;
            using (var host = new AuthorityCampaign())
            {
                (Hero lord, Hero lady) = Couple(host);
                var request = new MarriageActionRequestPacket
                {
                    RequestId = 5,
                    Action = (byte)MarriageAction2.Apply,
                    InitiatorSlot = (byte)LayerKind.Value2,
                    ProposerHeroId = "lord_north",
                    ProposedSpouseHeroId = "lady_south",
                    Context = MarriageContexts.NativeApplyProbe,
                    NativeApplyRequested = true
                };
                MarriageActionDecision decision = MarriageRequestValidator.BuildDecision(MarriageRequestMapper.ToRequest(request, LayerKind.Value1, ScopeKind.Value1));
                Assert.True(decision.IsReady());

                MarriageCompletionState preflight = MarriagePreflight.EvaluatePreflightFor("lord_north", "lady_south", decision.InitiatorRole());
                Assert.True(preflight.IsApplied());
                Assert.Equal("clan_north", preflight.ClanAfterMarriageId());
                Assert.False(preflight.IsHostSide());
                Assert.True(preflight.IsRomanceCaptured());
                Assert.True(MarriagePreflight.ApplyPreflight(decision, preflight).IsReady());
                Assert.True(MarriageApplyPlanner.PlanApply(preflight, true).IsClean());
                Assert.False(MarriageApplyPlanner.PlanApply(preflight, false).IsClean());

                Assert.True(MarriageApplier.ApplyPreflightMarriage(preflight, out string reason, out _));
                Assert.Equal("applied", reason);
                Assert.Same(lady, lord.Spouse);
                Assert.Same(lord.Clan, lady.Clan);

                result = MarriageRequestMapper.ToResultPacket(request.RequestId, MarriagePreflight.ApplyPreflight(decision, preflight));
                result.NativeApplied = true;
                result.ClanAfterMarriageId = preflight.ClanAfterMarriageId();
                result = PacketSerializer.DeserializeMarriageActionResult(PacketSerializer.SerializeMarriageActionResult(result));
            }

            using (var client = new AuthorityCampaign())
            {
                (Hero lord, Hero lady) = Couple(client);
                Assert.True(MarriageApplier.ApplyResultMarriage(result, out string reason, out _));
                Assert.Equal("applied", reason);
                Assert.True(MarriageApplier.IsResultFullyApplied(result));
                Assert.Equal("clan_north", lady.Clan.StringId);

                // A result that arrives again only verifies the marriage already made.
                Assert.True(MarriageApplier.ApplyResultMarriage(result, out reason, out RelationSnapshot again));
                Assert.Equal(0, again.RelationDelta);
            }
        }

        [Theory]
        [InlineData("spouse-missing", "native-proposed-spouse-hero-missing", "could not resolve both heroes")]
        [InlineData("same-gender", "native-couple-unsuitable", "this couple cannot marry")]
        [InlineData("spouse-married", "native-proposed-spouse-already-married", "unsafe campaign state")]
        [InlineData("spouse-in-party", "native-proposed-spouse-party-clan-change-unsafe", "unsafe campaign state")]
        [InlineData("spouse-governor", "native-proposed-spouse-governor-clan-change-unsafe", "unsafe campaign state")]
        [InlineData("proposer-remote-clan", "native-proposer-synthetic-remote-clan-unsafe", "unsafe campaign state")]
        public void HostPreflightRefusesMarriagesItCannotApplySafely(string setup, string blocker, string notice)
        {
            using var world = new AuthorityCampaign();
            (Hero lord, Hero lady) = Couple(world);
            string spouseId = lady.StringId;
            switch (setup)
            {
                case "spouse-missing": spouseId = "lady_nowhere"; break;
                case "same-gender": lady.IsFemale = false; break;
                case "spouse-married": lady.Spouse = world.Hero("lord_other"); break;
                case "spouse-in-party": world.LordParty("lady_party", lady); break;
                case "spouse-governor": lady.GovernorOf = new TaleWorlds.CampaignSystem.Settlements.Town(); break;
                case "proposer-remote-clan": lord.Clan = world.Clan("bt_remote_client_player_faction"); break;
            }

            MarriageCompletionState preflight = MarriagePreflight.EvaluatePreflight(lord.StringId, spouseId);
            Assert.False(preflight.IsApplied());
            Assert.Contains(blocker, preflight.CleanupBlockers());

            var request = new MarriageActionDecision(MarriageOutcome.Planned, MarriageAction2.Apply, LayerKind.Value2, LayerKind.Value1,
                lord.StringId, spouseId, MarriageContexts.ClientNativeApplyContext, true, Array.Empty<string>(), "", false);
            MarriageActionDecision refused = MarriagePreflight.ApplyPreflight(request, preflight);
            Assert.Equal(MarriageOutcome.Blocked, refused.Status());
            Assert.Contains(notice, refused.UserNotice());
            Assert.True(refused.ShowAsError());
            Assert.False(MarriageApplier.ApplyPreflightMarriage(preflight, out string reason, out _));
            Assert.Equal("preflight-not-passed", reason);
        }

        [Fact]
        public void HostRejectsMarriageRequestsWithoutAuthorityClanModeOrDistinctHeroes()
        {
            MarriageActionDecision Decide(LayerKind sender = LayerKind.Value1, ScopeKind mode = ScopeKind.Value1, string spouse = "lady",
                string context = MarriageContexts.FinalBarterAcceptContext, bool nativeApply = false, MarriageAction2 action = MarriageAction2.Apply) =>
                MarriageRequestValidator.BuildDecision(new MarriageActionRequest2(action, LayerKind.Value2, sender, mode, "lord", spouse, context, nativeApply));

            MarriageActionDecision ok = Decide();
            Assert.True(ok.IsReady());
            Assert.Equal(LayerKind.Value1, ok.AuthorityRole());
            Assert.Equal("", ok.UserNotice());

            Assert.Equal("[BT] Marriage is blocked because host authority is unavailable.", Decide(sender: LayerKind.Value2, spouse: "lord").UserNotice());
            Assert.Equal("[BT] Marriage is blocked until clan mode is synchronized.", Decide(mode: ScopeKind.Value0, sender: LayerKind.Value2).UserNotice());
            Assert.Equal("[BT] Marriage is blocked because the proposer and spouse are the same hero.", Decide(spouse: "lord").UserNotice());
            Assert.Equal("[BT] Marriage is not ready to apply yet. The host could not safely complete this request.",
                Decide(context: MarriageContexts.NativePreflightProbe, nativeApply: true, mode: ScopeKind.Value0).UserNotice());
            Assert.Equal(new[] { "action-required", "proposed-spouse-hero-required" }, Decide(action: MarriageAction2.None, spouse: "").BlockingReasons());
        }

        [Fact]
        public void ClanMoveAfterMarriageNeedsACleanupForEachAttachmentOfTheHero()
        {
            Bl002ClanAfterCleanupBlockers stays = Bl002ClanAfterMarriagePolicy.ResolvePreflight(new Bl002ClanAfterCleanupContext(false, true, true, true, true));
            Assert.True(stays.Ready);
            Assert.Equal(ClanCleanupStep.None, stays.Step);

            Bl002ClanAfterCleanupBlockers moves = Bl002ClanAfterMarriagePolicy.ResolvePreflight(new Bl002ClanAfterCleanupContext(true, false, true, false, true));
            Assert.False(moves.Ready);
            Assert.Equal("clan-after-governor-cleanup-required", moves.Reason);
            Assert.Equal(new[] { "clan-after-governor-cleanup-required", "clan-after-prisoner-cleanup-required" }, moves.Blockers);
            Assert.Equal(ClanCleanupStep.GovernorCleanupAudit | ClanCleanupStep.PartyPrisonerCleanupAudit, moves.Step);
        }

        /// <summary>The host's own and the client's identity snapshots as the clan-mode handshake keeps them.</summary>
        private static PartyInfo Identity(LayerKind side, string heroId, string clanName, string kingdomId = "") =>
            new PartyInfo(side, heroId, heroId + " name", "player_faction", "", clanName, "", 3, 0f, 0f, kingdomId, "empire", "", "");

        private static PreflightResult JoinPreflight(bool confirmed, FiefPolicy fiefPolicy = FiefPolicy.Block, string clientKingdom = "", params MigrationPlan[] assets)
        {
            PartyInfo host = Identity(LayerKind.Value1, "host_hero", "Host Clan");
            PartyInfo client = Identity(LayerKind.Value2, "client_hero", "Client Clan", clientKingdom);
            PreflightPlan shell = TestCommands.PreflightEvaluator.Evaluate(new PreflightRequest(host, client, LayerKind.Value2, LayerKind.Value1, assets, confirmed, fiefPolicy));
            return Marriage.PreflightEvaluator.EvaluatePreflight(new PreflightContext(shell, client, LayerKind.Value2, LayerKind.Value1, LayerKind.Value1));
        }

        [Fact]
        public void ClientJoinsTheHostClanOnlyWhenConfirmedAndNothingBlocks()
        {
            PreflightResult join = JoinPreflight(true, FiefPolicy.Skip2, "", new MigrationPlan("workshop_1", AssetKind.Workshop, LayerKind.Value2, AssetAuthority.Native),
                new MigrationPlan("town_1", AssetKind.Fief, LayerKind.Value2, AssetAuthority.Native));
            Assert.True(join.IsPreflightClear, string.Join(",", join.BlockingReasons));
            Assert.True(join.DormantClan.IsComplete);

            SharedClanJoinApplyResultPacket reply = JoinPacketBuilder.BuildJoinApplyResult(9, join, requestNativeApplyProbe: true);
            // The client's native join applies only a reply it reads as Applied.
            Assert.Equal((byte)JoinApplyOutcome.Applied, reply.Outcome);
            Assert.Equal((byte)LayerKind.Value1, reply.AuthoritySlot);
            Assert.Equal((byte)LayerKind.Value2, reply.JoiningSlot);
            Assert.Equal((byte)LayerKind.Value1, reply.TargetSlot);
            Assert.True(reply.NativeApplyProbeRequested);
            Assert.Equal("Client Clan", reply.ClanName);

            Assert.Equal(new[] { "preflight-not-allowed" }, JoinPreflight(false).BlockingReasons);
            Assert.Equal(new[] { "preflight-not-allowed", "preflight-has-blockers" },
                JoinPreflight(true, FiefPolicy.Block, "", new MigrationPlan("town_1", AssetKind.Fief, LayerKind.Value2, AssetAuthority.Native)).BlockingReasons);
            Assert.Equal(new[] { "preflight-not-allowed", "preflight-has-blockers" }, JoinPreflight(true, FiefPolicy.Block, "kingdom_vlandia").BlockingReasons);
            PreflightResult blocked = JoinPreflight(false);
            Assert.Equal((byte)JoinApplyOutcome.Disabled, JoinPacketBuilder.BuildJoinApplyResult(9, blocked).Outcome);
            Assert.Equal(0, JoinPacketBuilder.BuildJoinApplyResult(9, blocked, spouseTargetClanId: "clan_x").SpouseMigrationOutcome);

            // The live asset collectors' kinds and authority as the classifier reads them: a party in an army
            // blocks as active state, a client companion war party under world-party sync is preserved.
            PreflightPlan collected = TestCommands.PreflightEvaluator.Evaluate(new PreflightRequest(Identity(LayerKind.Value1, "host_hero", "Host Clan"), Identity(LayerKind.Value2, "client_hero", "Client Clan"),
                LayerKind.Value2, LayerKind.Value1, new[] { new MigrationPlan("army", AssetKind.MainPartyArmy, LayerKind.Value2, AssetAuthority.Native),
                    new MigrationPlan("worldparty:7", AssetKind.CompanionWarParty, LayerKind.Value2, AssetAuthority.WorldPartySync) }, true));
            Assert.Equal("unsupported-active-player-state", Assert.Single(collected.BlockingReasons).Code);
            Assert.Equal(MigrationStepKind.Preserved, collected.Assets[1].Kind);
        }
    }
}
