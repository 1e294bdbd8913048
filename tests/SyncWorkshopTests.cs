using System;
using System.Linq;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncWorkshopTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncWorkshopTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                Settlement town = world.Town("town_1", world.Clan("clan_a", "lord_a"));
                town.Town.Workshops = Enumerable.Range(0, 3).Select(i => new Workshop(town, "ws_" + i)).ToArray();
                MBObjectManager.Instance.RegisterObject(new WorkshopType("brewery"));
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private static Workshop Workshop1 => Settlement.Find("town_1").Town.Workshops[1];

        /// <summary>The host player buys a brewery; the shared clan's copy on the client follows. With
        /// separate clans each player's workshops stay his own.</summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void WorkshopTheHostPlayerBuysIsTheClientPlayersOnlyInASharedClan(bool sameClan, bool applied)
        {
            if (sameClan)
            {
                foreach (SyncWorld world in new[] { _host, _client })
                {
                    world.Enter();
                    Hero.MainHero.Clan = world.Clan("clan_shared", "lord_shared");
                }
            }
            SyncWorld.ExchangeClanIdentity(_client, localIsHost: false, _host);
            _host.Enter();
            Workshop1.ChangeOwnerOfWorkshop(Hero.MainHero, MBObjectManager.Instance.GetObject<WorkshopType>("brewery"), 5000);
            var packet = (WorkshopPacket)SyncWorld.Call(typeof(WorkshopCaravanSyncBehavior), "CreateWorkshopPacket", Workshop1, 1);

            _client.Enter();
            CoopSession.IsClient = true;
            new WorkshopCaravanSyncBehavior().HandleWorkshopPacket(
                PacketSerializer.DeserializeWorkshopPacket(PacketSerializer.SerializeWorkshopPacket(packet)));

            Assert.Equal(applied, Workshop1.Owner == Hero.MainHero);
            Assert.Equal(applied ? "brewery" : null, Workshop1.WorkshopType?.StringId);
            Assert.Equal(applied ? 5000 : 0, Workshop1.Capital);
        }
    }
}
