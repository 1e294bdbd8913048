using System;
using System.Linq;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncBanditTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncBanditTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                world.Hideout("hideout_1", "looters");
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private BanditSpawnPacket HostBandits(string id, int count)
        {
            _host.Enter();
            Clan looters = Clan.FindFirst(c => c.StringId == "looters");
            MobileParty party = BanditPartyComponent.CreateBanditParty(id, looters, Settlement.Find("hideout_1").Hideout, false,
                looters.DefaultPartyTemplate, new CampaignVec2(new Vec2(7f, 8f), true));
            party.MemberRoster.AddToCounts(SyncWorld.Troop("looters_bandit"), count - 5);
            return (BanditSpawnPacket)SyncWorld.Call(typeof(BanditSyncBehavior), "BuildSpawnPacket", party);
        }

        [Fact]
        public void HostBanditPartyIsMirroredOnTheClientUnderTheSameIdWithTheHostRoster()
        {
            byte[] data = PacketSerializer.SerializeBanditSpawn(HostBandits("looters_1", 12));

            _client.Enter();
            CoopSession.IsClient = true;
            new BanditSyncBehavior().ApplyBanditSpawn(PacketSerializer.DeserializeBanditSpawn(data));

            MobileParty party = MobileParty.All.Single(p => p.StringId == "looters_1");
            Assert.Equal("looters", party.ActualClan.StringId);
            Assert.Equal("hideout_1", party.BanditPartyComponent.Hideout.Settlement.StringId);
            Assert.Equal(12, party.MemberRoster.TotalManCount);
            Assert.Equal(7f, party.Position.X);
            Assert.True(party.Ai.DoNotMakeNewDecisions);
        }

        [Fact]
        public void FullSyncRemovesClientBanditsTheHostNoLongerHas()
        {
            BanditSpawnPacket kept = HostBandits("looters_1", 6);
            BanditSpawnPacket gone = HostBandits("looters_2", 6);
            _client.Enter();
            CoopSession.IsClient = true;
            var behavior = new BanditSyncBehavior();

            behavior.ApplyBanditFullSync(new BanditFullSyncPacket { Parties = new[] { kept, gone } });
            behavior.ApplyBanditFullSync(new BanditFullSyncPacket { Parties = new[] { kept } });

            Assert.Equal(new[] { "looters_1" }, MobileParty.All.Where(p => p.IsBandit && p.IsActive).Select(p => p.StringId));
        }
    }
}
