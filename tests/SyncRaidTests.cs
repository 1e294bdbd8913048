using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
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

        /// <summary>The host's world for a raid the client defends: village_1 of the empire, the
        /// client's ghost party and lord_b's party of vlandia at (5, 5).</summary>
        private static RaidSyncBehavior HostReceivesClientDefenseOfVillage(bool vlandiaAtWar)
        {
            var host = new SyncWorld();
            Kingdom empire = host.Kingdom("empire", host.Clan("clan_a", "lord_a"));
            Kingdom vlandia = host.Kingdom("vlandia", host.Clan("clan_b", "lord_b"));
            if (vlandiaAtWar)
                FactionManager.DeclareWar(vlandia, empire);
            Settlement village = host.Village("village_1", host.Town("town_1", Clan.FindFirst(c => c.StringId == "clan_a")));
            village.GatePosition = new CampaignVec2(new Vec2(20f, 20f), true);
            CoopSession.GhostPartyIds.Add(host.LordParty(host.Clan("ghost_clan", "ghost_hero").Leader, 19f, 19f).StringId);
            host.LordParty(Hero.Find("lord_b"), 5f, 5f).MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), 10);

            CoopSession.IsHost = true;
            var raid = new RaidSyncBehavior();
            raid.HandleClientRaidEventChanged(PacketSerializer.SerializeClientRaidEventChanged(new RaidEventChangedPacket
            {
                SettlementStringId = "village_1",
                IsRaidStarted = true,
                ParticipantRole = RaidParticipantRole.Defender,
            }));
            return raid;
        }

        [Fact]
        public void MirroringADefenseDeclaresNoWarOnTheHost()
        {
            HostReceivesClientDefenseOfVillage(vlandiaAtWar: false);

            Assert.False(FactionManager.IsAtWarAgainstFaction(Hero.Find("lord_b").MapFaction, Settlement.Find("village_1").MapFaction));
        }

        [Fact]
        public void RaiderPulledIntoAMirroredDefenseGoesBackWhenTheClientsDefenseEnds()
        {
            RaidSyncBehavior raid = HostReceivesClientDefenseOfVillage(vlandiaAtWar: true);
            MobileParty raider = Hero.Find("lord_b").PartyBelongedTo;
            Assert.Equal(20f, raider.Position.X);

            raid.HandleClientRaidEventChanged(PacketSerializer.SerializeClientRaidEventChanged(new RaidEventChangedPacket
            {
                SettlementStringId = "village_1",
                IsRaidStarted = false,
                ParticipantRole = RaidParticipantRole.Defender,
            }));

            Assert.Null(raider.MapEvent);
            Assert.Equal(5f, raider.Position.X);
        }
    }
}
