using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncSiegeTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        [Fact]
        public void SiegeTheHostsLordLaysIsLaidOnTheClientByTheSameParty()
        {
            var host = new SyncWorld();
            var client = new SyncWorld();
            foreach (SyncWorld world in new[] { host, client })
            {
                world.Enter();
                Kingdom empire = world.Kingdom("empire", world.Clan("clan_a", "lord_a"));
                Kingdom vlandia = world.Kingdom("vlandia", world.Clan("clan_b", "lord_b"));
                FactionManager.DeclareWar(empire, vlandia);
                world.Town("town_1", Clan.FindFirst(c => c.StringId == "clan_b"));
                world.LordParty(Hero.Find("lord_a"), 10f, 10f);
            }
            host.Enter();
            Settlement town = Settlement.Find("town_1");
            var siege = Campaign.Current.SiegeEventManager.StartSiegeEvent(town, Hero.Find("lord_a").PartyBelongedTo);
            var packet = (SiegeEventChangedPacket)SyncWorld.Call(typeof(SiegeSyncBehavior), "BuildSiegeEventChanged", town, siege, true);

            client.Enter();
            CoopSession.IsClient = true;
            new SiegeSyncBehavior().HandleSiegeEventChanged(PacketSerializer.SerializeSiegeEventChanged(packet));

            town = Settlement.Find("town_1");
            Assert.True(town.IsUnderSiege);
            Assert.Same(town.SiegeEvent, Hero.Find("lord_a").PartyBelongedTo.BesiegerCamp?.SiegeEvent);
        }
    }
}
