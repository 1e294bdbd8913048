using System;
using System.Linq;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TestCommands;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncWorldPartyTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncWorldPartyTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                world.Village("village_1", world.Town("town_1", world.Clan("clan_a", "lord_a")));
                SyncWorld.Troop("villager");
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private WorldPartyUpsertPacket HostVillagers(float x, float y, int count)
        {
            _host.Enter();
            CoopSession.IsHost = true;
            MobileParty party = VillagerPartyComponent.CreateVillagerParty("villagers_" + x, Settlement.Find("village_1").Village);
            party.Position = new CampaignVec2(new Vec2(x, y), true);
            party.MemberRoster.AddToCounts(SyncWorld.Troop("villager"), count);
            var args = new object[] { party, null };
            Assert.True((bool)SyncWorld.Call(new WorldPartySyncBehavior(), "BuildUpsertPacket", args));
            CoopSession.IsHost = false;
            return (WorldPartyUpsertPacket)args[1];
        }

        /// <summary>The host's registry stays on the host: the client starts from its own.</summary>
        private void ClientApplies(Action<WorldPartySyncBehavior> apply)
        {
            WorldPartyRegistry.ClearAll();
            _client.Enter();
            CoopSession.IsClient = true;
            apply(new WorldPartySyncBehavior());
            CoopSession.IsClient = false;
        }

        [Fact]
        public void HostVillagerPartyIsCreatedOnTheClientForItsVillageWithPositionAndRoster()
        {
            byte[] data = PacketSerializer.SerializeWorldPartyUpsert(HostVillagers(5f, 6f, 8));

            ClientApplies(b => b.HandleWorldPartyUpsert(PacketSerializer.DeserializeWorldPartyUpsert(data)));

            MobileParty party = MobileParty.All.Single(p => p.IsVillager);
            Assert.Equal("village_1", party.VillagerPartyComponent.Village.Settlement.StringId);
            Assert.Equal(5f, party.Position.X);
            Assert.Equal(6f, party.Position.Y);
            Assert.Equal(8, party.MemberRoster.GetTroopCount(SyncWorld.Troop("villager")));
        }

        [Fact]
        public void FullSyncRemovesTheClientPartyOfAWorldPartyTheHostNoLongerHas()
        {
            WorldPartyUpsertPacket kept = HostVillagers(1f, 1f, 3);
            WorldPartyUpsertPacket gone = HostVillagers(2f, 2f, 4);

            ClientApplies(b =>
            {
                b.HandleWorldPartyFullSync(new WorldPartyFullSyncPacket { Parties = new[] { kept, gone } });
                Assert.Equal(2, MobileParty.All.Count(p => p.IsVillager && p.IsActive));
                b.HandleWorldPartyFullSync(new WorldPartyFullSyncPacket { Parties = new[] { kept } });
            });

            MobileParty left = MobileParty.All.Single(p => p.IsVillager && p.IsActive);
            Assert.Equal(3, left.MemberRoster.GetTroopCount(SyncWorld.Troop("villager")));
        }

        [Fact]
        public void RemoveDropsTheUpsertQueuedForThePartyWhileTheMapLoaded()
        {
            WorldPartyUpsertPacket upsert = HostVillagers(1f, 1f, 3);

            ClientApplies(b =>
            {
                var map = Campaign.Current.MapSceneWrapper;
                Campaign.Current.MapSceneWrapper = null;
                b.HandleWorldPartyUpsert(upsert);
                Campaign.Current.MapSceneWrapper = map;
                b.HandleWorldPartyRemove(new WorldPartyRemovePacket { WorldPartySyncId = upsert.WorldPartySyncId, Kind = upsert.Kind });
                SyncWorld.Call(b, "OnClientTick", 0f);
            });

            Assert.DoesNotContain(MobileParty.All, p => p.IsVillager && p.IsActive);
        }

        [Theory]
        [InlineData("lord")]
        [InlineData("ghost")]
        public void HostSendsNoWorldPartyForLordOrGhostParties(string kind)
        {
            _host.Enter();
            CoopSession.IsHost = true;
            MobileParty party = kind == "lord"
                ? _host.LordParty(Hero.Find("lord_a"), 0f, 0f)
                : VillagerPartyComponent.CreateVillagerParty("bt_ghost_villagers", Settlement.Find("village_1").Village);

            var args = new object[] { party, null };
            Assert.False((bool)SyncWorld.Call(new WorldPartySyncBehavior(), "BuildUpsertPacket", args));
        }
    }
}
