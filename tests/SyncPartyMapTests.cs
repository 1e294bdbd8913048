using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncPartyMapTests : IDisposable
    {
        private readonly MobileParty _party;
        private readonly PartyMapSyncRuntime _client = new PartyMapSyncRuntime();

        public SyncPartyMapTests()
        {
            var world = new SyncWorld();
            world.Clan("clan_a", "lord_a");
            _party = world.LordParty(Hero.Find("lord_a"), 1f, 1f);
            CoopSession.IsClient = true;
        }

        public void Dispose() => SyncWorld.Reset();

        /// <summary>A host correction for a party walking on the free map, as the host's rewrite tick
        /// introduces it.</summary>
        private void Receive(bool engagingAParty)
        {
            var entry = new PartyMapSyncEntry
            {
                PartyKey = 3,
                IsIntroductionEntry = true,
                HasPartyId = true,
                PartyId = _party.StringId,
                LeaderHeroId = "lord_a",
                ActivityEpoch = 1,
                CorrectionSequence = 1,
                X = 300f,
                Y = 400f,
                HasMoveTarget = true,
                MoveTargetX = 320f,
                MoveTargetY = 400f,
                HasCurrentSettlement = true,
                CurrentSettlementId = "",
                DefaultBehavior = (byte)(engagingAParty ? AiBehavior.EngageParty : AiBehavior.GoToPoint),
                HasTargetParty = engagingAParty,
                TargetPartyId = engagingAParty ? "someone" : "",
            };
            var batch = new PartyMapSyncBatch { SequenceNumber = 1, Parties = new[] { entry } };
            _client.ApplyPartyMapSyncBatch(PacketSerializer.DeserializePartyMapSyncBatch(PacketSerializer.SerializePartyMapSyncBatch(batch)));
        }

        [Fact]
        public void HostCorrectionPlacesAFreeMapPartyAndSetsItsMoveTarget()
        {
            Receive(engagingAParty: false);

            Assert.Equal(300f, _party.Position.X);
            Assert.Equal(400f, _party.Position.Y);
            Assert.Equal(320f, _party.MoveTargetPoint.X);
            Assert.True(_party.Ai.DoNotMakeNewDecisions);
        }

        [Fact]
        public void CorrectionForAPartyChasingAnotherIsLeftToTheOlderPositionSync()
        {
            Receive(engagingAParty: true);

            Assert.Equal(1f, _party.Position.X);
            Assert.False(_party.Ai.DoNotMakeNewDecisions);
        }
    }
}
