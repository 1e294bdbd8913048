using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncRaidTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        [Fact]
        public void VillageTheHostIsRaidingShowsTheRaidOnTheClient()
        {
            var host = new SyncWorld();
            var client = new SyncWorld();
            foreach (SyncWorld world in new[] { host, client })
            {
                world.Enter();
                world.Village("village_1", world.Town("town_1", world.Clan("clan_a", "lord_a")));
            }
            host.Enter();
            Settlement village = Settlement.Find("village_1");
            village.Village.VillageState = Village.VillageStates.BeingRaided;
            village.Village.Hearth = 80f;
            typeof(Settlement).GetProperty(nameof(Settlement.SettlementHitPoints)).SetValue(village, 0.35f);
            var snapshot = (RaidSnapshot)SyncWorld.Call(typeof(RaidSyncBehavior), "BuildRaidSnapshot", village, RaidParticipantRole.Attacker);

            client.Enter();
            CoopSession.IsClient = true;
            var raid = new RaidSyncBehavior();
            raid.HandleRaidSnapshot(PacketSerializer.SerializeRaidSnapshot(snapshot));

            village = Settlement.Find("village_1");
            Assert.Equal(Village.VillageStates.BeingRaided, village.Village.VillageState);
            Assert.Equal(80f, village.Village.Hearth);
            Assert.Equal(0.35f, village.SettlementHitPoints);
            Assert.True(raid.TryGetRecentRemoteHostRaidContext(TimeSpan.FromSeconds(5), out string raidedId, out _, out _, out bool active));
            Assert.Equal("village_1", raidedId);
            Assert.True(active);
        }
    }
}
