using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncAiPositionTests : IDisposable
    {
        private readonly MobileParty _party;
        private readonly AiSyncBehavior _client = new AiSyncBehavior();

        public SyncAiPositionTests()
        {
            var world = new SyncWorld();
            world.Clan("clan_a", "lord_a");
            _party = world.LordParty(Hero.Find("lord_a"), 1f, 1f);
            CoopSession.IsClient = true;
        }

        public void Dispose() => SyncWorld.Reset();

        /// <summary>The entry the host puts in its batch for a party: the id on introduction, the
        /// short key always.</summary>
        private void Receive(uint seq, float x, float y, bool withId)
        {
            var batch = new AiPositionBatch
            {
                SequenceNumber = seq,
                Parties = new[]
                {
                    new AiPartyEntry
                    {
                        PartyKey = 7,
                        HasPartyId = withId,
                        IsIntroductionEntry = withId,
                        PartyId = withId ? _party.StringId : "",
                        LeaderHeroId = withId ? "lord_a" : "",
                        X = x,
                        Y = y,
                        HasMoveTarget = true,
                        MoveTargetX = x + 10f,
                        MoveTargetY = y,
                        HasCurrentSettlement = true,
                        CurrentSettlementId = "",
                    },
                },
            };
            _client.ApplyBatch(PacketSerializer.DeserializeAiPositionBatch(PacketSerializer.SerializeAiPositionBatch(batch)));
        }

        [Fact]
        public void HostPositionAndMoveTargetAreAppliedAndTheLocalAiIsStopped()
        {
            Receive(1, 300f, 400f, withId: true);

            Assert.Equal(300f, _party.Position.X);
            Assert.Equal(400f, _party.Position.Y);
            Assert.Equal(310f, _party.MoveTargetPoint.X);
            Assert.True(_party.Ai.DoNotMakeNewDecisions);
        }

        [Fact]
        public void AnEntryCarryingOnlyTheKeyMovesThePartyItWasIntroducedAs()
        {
            Receive(1, 300f, 400f, withId: true);
            Receive(2, 320f, 420f, withId: false);

            Assert.Equal(320f, _party.Position.X);
        }

        [Fact]
        public void ABatchOlderThanTheLastAppliedOneIsDropped()
        {
            Receive(5, 300f, 400f, withId: true);
            Receive(4, 100f, 100f, withId: true);

            Assert.Equal(300f, _party.Position.X);
        }
    }
}
