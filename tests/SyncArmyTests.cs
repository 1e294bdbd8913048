using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncArmyTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncArmyTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                Kingdom empire = world.Kingdom("empire", world.Clan("clan_a", "lord_a"));
                world.Clan("clan_b", "lord_b").Kingdom = empire;
                world.LordParty(Hero.Find("lord_a"), 1f, 1f);
                world.LordParty(Hero.Find("lord_b"), 2f, 2f);
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private static MobileParty PartyOf(string heroId) => Hero.Find(heroId).PartyBelongedTo;

        private byte[] HostArmySnapshot()
        {
            _host.Enter();
            CoopSession.IsHost = true;
            var army = new Army(Kingdom.All[0], PartyOf("lord_a"), Army.ArmyTypes.Patrolling);
            PartyOf("lord_b").Army = army;
            army.AddPartyToMergedParties(PartyOf("lord_b"));
            var entry = (ArmyEntry)SyncWorld.Call(typeof(ArmySyncBehavior), "BuildArmyEntry", PartyOf("lord_a"));
            CoopSession.IsHost = false;
            return PacketSerializer.SerializeArmySnapshot(new ArmySnapshot { SequenceNumber = 1, IsPartial = false, Armies = new[] { entry } });
        }

        private ArmySyncBehavior ClientApplies(byte[] data, ArmySyncBehavior behavior = null)
        {
            _client.Enter();
            CoopSession.IsClient = true;
            behavior ??= new ArmySyncBehavior();
            behavior.ApplyBatch(PacketSerializer.DeserializeArmySnapshot(data));
            return behavior;
        }

        [Fact]
        public void HostArmyIsFormedOnTheClientWithItsLeaderAndMergedMember()
        {
            ClientApplies(HostArmySnapshot());

            Army army = PartyOf("lord_a").Army;
            Assert.NotNull(army);
            Assert.Same(PartyOf("lord_a"), army.LeaderParty);
            Assert.Same(army, PartyOf("lord_b").Army);
            Assert.Same(PartyOf("lord_a"), PartyOf("lord_b").AttachedTo);
        }

        /// <summary>A partial snapshot lists only the armies that changed; only a full one disbands the rest.</summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void AnArmyMissingFromASnapshotIsDisbandedOnlyByAFullOne(bool partial, bool armyKept)
        {
            ArmySyncBehavior client = ClientApplies(HostArmySnapshot());

            ClientApplies(PacketSerializer.SerializeArmySnapshot(
                new ArmySnapshot { SequenceNumber = 2, IsPartial = partial, Armies = Array.Empty<ArmyEntry>() }), client);

            Assert.Equal(armyKept, PartyOf("lord_a").Army != null);
        }
    }
}
