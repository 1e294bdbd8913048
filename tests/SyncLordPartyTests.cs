using System;
using System.Linq;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncLordPartyTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncLordPartyTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                world.Clan("clan_a", "lord_a");
                world.Clan("clan_b", "lord_b");
                SyncWorld.Troop("recruit");
                SyncWorld.Troop("archer");
            }
        }

        public void Dispose()
        {
            SyncWorld.Reset();
        }

        private static Hero H(string id) => Hero.Find(id);

        private MobileParty HostParty(string heroId, float x, float y, int recruits, int wounded)
        {
            _host.Enter();
            MobileParty party = _host.LordParty(H(heroId), x, y);
            party.MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), recruits, false, wounded);
            return party;
        }

        private static LordPartyUpsertPacket Build(MobileParty party)
        {
            CoopSession.IsHost = true;
            var args = new object[] { party, null };
            bool built = (bool)SyncWorld.Call(new LordPartySyncBehavior(), "BuildUpsertPacket", args);
            CoopSession.IsHost = false;
            Assert.True(built);
            return (LordPartyUpsertPacket)args[1];
        }

        private void ClientApplies(Action<LordPartySyncBehavior> apply)
        {
            _client.Enter();
            CoopSession.IsClient = true;
            apply(new LordPartySyncBehavior());
            CoopSession.IsClient = false;
        }

        /// <summary>Packets the client receives while its map still loads are queued for a later tick.</summary>
        private static void WhileMapLoads(Action receive)
        {
            var map = Campaign.Current.MapSceneWrapper;
            Campaign.Current.MapSceneWrapper = null;
            receive();
            Campaign.Current.MapSceneWrapper = map;
        }

        private static bool HasActiveParty(string heroId) => MobileParty.All.Any(p => p.IsActive && p.LeaderHero == H(heroId));

        [Fact]
        public void HostLordPartyIsCreatedOnTheClientWithItsLeaderPositionAndRoster()
        {
            byte[] data = PacketSerializer.SerializeLordPartyUpsert(Build(HostParty("lord_a", 10f, 20f, 12, 3)));

            ClientApplies(b => b.HandleLordPartyUpsert(PacketSerializer.DeserializeLordPartyUpsert(data)));

            MobileParty party = H("lord_a").PartyBelongedTo;
            Assert.NotNull(party);
            Assert.Same(H("lord_a"), party.LeaderHero);
            Assert.Equal(10f, party.Position.X);
            Assert.Equal(20f, party.Position.Y);
            var recruits = party.MemberRoster.GetTroopRoster().Single(t => t.Character.StringId == "recruit");
            Assert.Equal(12, recruits.Number);
            Assert.Equal(3, recruits.WoundedNumber);
        }

        [Fact]
        public void ExistingClientRosterIsBroughtToTheHostRosterNotAddedTo()
        {
            LordPartyUpsertPacket packet = Build(HostParty("lord_a", 1f, 1f, 7, 3));
            _client.Enter();
            MobileParty local = _client.LordParty(H("lord_a"), 1f, 1f);
            local.MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), 10, false, 2);
            local.MemberRoster.AddToCounts(SyncWorld.Troop("archer"), 5);

            ClientApplies(b => b.HandleLordPartyUpsert(packet));

            Assert.Same(local, H("lord_a").PartyBelongedTo);
            Assert.DoesNotContain(local.MemberRoster.GetTroopRoster(), t => t.Character.StringId == "archer" && t.Number > 0);
            var recruits = local.MemberRoster.GetTroopRoster().Single(t => t.Character.StringId == "recruit");
            Assert.Equal(7, recruits.Number);
            Assert.Equal(3, recruits.WoundedNumber);
        }

        [Fact]
        public void FullSyncRemovesTheClientPartyOfALordTheHostNoLongerLists()
        {
            LordPartyUpsertPacket a = Build(HostParty("lord_a", 1f, 1f, 1, 0));
            LordPartyUpsertPacket b = Build(HostParty("lord_b", 2f, 2f, 1, 0));
            ClientApplies(behavior =>
            {
                behavior.HandleLordPartyFullSync(new LordPartyFullSyncPacket { Parties = new[] { a, b } });
                Assert.NotNull(H("lord_b").PartyBelongedTo);
                behavior.HandleLordPartyFullSync(new LordPartyFullSyncPacket { Parties = new[] { a } });
            });

            Assert.NotNull(H("lord_a").PartyBelongedTo);
            Assert.DoesNotContain(MobileParty.All, p => p.IsActive && p.LeaderHero == H("lord_b"));
        }

        /// <summary>A remove and an upsert for the same lord, the first queued while the map loads: the
        /// later one decides whether his party stands after the next tick.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheLaterOfAQueuedRemoveAndUpsertDecidesTheLordsParty(bool upsertLast)
        {
            LordPartyUpsertPacket upsert = Build(HostParty("lord_a", 1f, 1f, 5, 0));
            var remove = new LordPartyRemovePacket { HeroId = "lord_a", PartyId = upsert.PartyId };

            ClientApplies(b =>
            {
                WhileMapLoads(() => { if (upsertLast) b.HandleLordPartyRemove(remove); else b.HandleLordPartyUpsert(upsert); });
                if (upsertLast) b.HandleLordPartyUpsert(upsert); else b.HandleLordPartyRemove(remove);
                SyncWorld.Call(b, "OnClientTick", 0f);
            });

            Assert.Equal(upsertLast, HasActiveParty("lord_a"));
        }

        [Fact]
        public void FullSyncListingALordOverridesHisRemoveQueuedBeforeIt()
        {
            LordPartyUpsertPacket upsert = Build(HostParty("lord_a", 1f, 1f, 5, 0));

            ClientApplies(b =>
            {
                WhileMapLoads(() => b.HandleLordPartyRemove(new LordPartyRemovePacket { HeroId = "lord_a", PartyId = upsert.PartyId }));
                b.HandleLordPartyFullSync(new LordPartyFullSyncPacket { Parties = new[] { upsert } });
                SyncWorld.Call(b, "OnClientTick", 0f);
            });

            Assert.True(HasActiveParty("lord_a"));
        }

        [Theory]
        [InlineData("main")]
        [InlineData("ghost-id")]
        [InlineData("ghost-prefix")]
        public void HostDoesNotSyncThePlayersOwnOrGhostParties(string kind)
        {
            _host.Enter();
            MobileParty party = kind == "ghost-prefix"
                ? TaleWorlds.CampaignSystem.Party.PartyComponents.LordPartyComponent.CreateLordParty(
                    "bt_ghost_lord_a", H("lord_a"), TaleWorlds.CampaignSystem.CampaignVec2.Zero, 0f, null, H("lord_a"))
                : _host.LordParty(H("lord_a"), 0f, 0f);
            if (kind == "main") MobileParty.MainParty = party;
            if (kind == "ghost-id") CoopSession.GhostPartyIds.Add(party.StringId);

            CoopSession.IsHost = true;
            var args = new object[] { party, null };
            Assert.False((bool)SyncWorld.Call(new LordPartySyncBehavior(), "BuildUpsertPacket", args));
        }
    }
}
