using System;
using System.Linq;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncGhostPartyTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncGhostPartyTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                var empire = MBObjectManager.Instance.RegisterObject(new CultureObject("empire") { DefaultPartyTemplate = new PartyTemplateObject("empire_template") });
                Clan.PlayerClan.Culture = empire;
                world.Town("town_1", world.Clan("clan_a", "lord_a"));
                SyncWorld.Troop("spc_wanderer").Occupation = Occupation.Wanderer;
            }
            // The remote player's ghost is spawned once the client knows his clan.
            SyncWorld.ExchangeClanIdentity(_client, localIsHost: false, _host);
            _client.Enter();
            CoopSession.IsClient = true;
        }

        public void Dispose() => SyncWorld.Reset();

        /// <summary>The snapshot the host sends of its own main party each tick.</summary>
        private static WorldSnapshot Received(string settlementId) =>
            PacketSerializer.DeserializeWorldSnapshot(PacketSerializer.SerializeWorldSnapshot(new WorldSnapshot
            {
                PartyId = "player_party",
                Name = "Host Player",
                X = 40f,
                Y = 50f,
                MoveTargetX = 60f,
                MoveTargetY = 50f,
                BearingX = 1f,
                TroopCount = 20,
                CurrentSettlementId = settlementId,
                MapStateReady = true,
            }));

        [Fact]
        public void HostsFirstTickSweepsOnlyGhostHeroesLeftInACoopRemoteClan()
        {
            var host = new SyncWorld();
            host.MainParty();
            CoopSession.IsHost = true;
            Hero lordInTown = host.Clan("clan_b", "lord_b").Leader;
            Hero oldGhost = host.Clan("bt_remote_client_player_faction", "old_ghost").Leader;

            SyncWorld.Call(SyncWorld.AsInstance(new CoopCampaignBehavior()), "OnTick", 0.1f);

            Assert.True(lordInTown.IsAlive);
            Assert.False(oldGhost.IsAlive);
        }

        [Fact]
        public void HostPlayerAppearsOnTheClientMapAsAGhostPartyWhereHeIs()
        {
            var ghost = new GhostPartyController();

            ghost.Spawn(Received(""));

            MobileParty party = MobileParty.All.Single(p => p.StringId == "bt_ghost_player_party");
            Assert.Contains(party.StringId, CoopSession.GhostPartyIds);
            Assert.Equal("Host Player", party.LeaderHero.Name.ToString());
            Assert.Equal(40f, party.Position.X);
            Assert.Equal(60f, party.MoveTargetPoint.X);
            Assert.True(party.Ai.DoNotMakeNewDecisions);
        }

        [Fact]
        public void GhostFollowsTheHostPlayerIntoATown()
        {
            var ghost = new GhostPartyController();
            ghost.Spawn(Received(""));

            ghost.UpdateState(Received("town_1"));

            Assert.Equal("town_1", MobileParty.All.Single(p => p.StringId == "bt_ghost_player_party").CurrentSettlement?.StringId);
        }

        [Fact]
        public void InSharedClanModeTheClientMapTracksTheHostPlayerWhereHeIs()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                Hero.MainHero.Clan = world.Clan("clan_shared", "lord_shared");
            }
            SyncWorld.ExchangeClanIdentity(_client, localIsHost: false, _host);
            _client.Enter();
            CoopSession.IsClient = true;

            new GhostPartyController().Spawn(Received(""));

            MapMarker marker = Campaign.Current.MapMarkerManager.GetMapMarkersByQuestId(GhostPartyController.SharedModeGhostTrackerQuestId).Single();
            Assert.Equal(40f, marker.Position.x);
            Assert.Equal(50f, marker.Position.y);
        }
    }
}
