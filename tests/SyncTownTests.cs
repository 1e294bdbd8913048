using System;
using System.Linq;
using Authority;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncTownTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncTownTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                world.Town("town_1", world.Clan("clan_a", "lord_a"));
                world.Clan("clan_b", "lord_b");
                SyncWorld.Troop("recruit");
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private static Settlement Town1 => Settlement.Find("town_1");

        [Fact]
        public void HostTownStateShowsOnTheClient()
        {
            _host.Enter();
            Town town = Town1.Town;
            town.Prosperity = 4321f;
            town.Loyalty = 77f;
            town.Security = 12f;
            town.FoodStocks = 55f;
            town.Governor = Hero.Find("lord_b");
            Town1.Militia = 40f;
            Town1.AddGarrisonParty().MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), 30, false, 4);
            byte[] data = PacketSerializer.SerializeTownSnapshot(TownSyncBehavior.BuildTownSnapshot(Town1));

            _client.Enter();
            CoopSession.IsClient = true;
            new TownSyncBehavior().HandleTownSnapshot(data);

            town = Town1.Town;
            Assert.Equal(4321f, town.Prosperity);
            Assert.Equal(77f, town.Loyalty);
            Assert.Equal(12f, town.Security);
            Assert.Equal(55f, town.FoodStocks);
            Assert.Equal(40f, Town1.Militia);
            Assert.Same(Hero.Find("lord_b"), town.Governor);
            var garrison = town.GarrisonParty.MemberRoster.GetTroopRoster().Single();
            Assert.Equal(30, garrison.Number);
            Assert.Equal(4, garrison.WoundedNumber);
        }

        [Fact]
        public void GarrisonTheHostEmptiedIsEmptiedOnTheClient()
        {
            _client.Enter();
            Town1.AddGarrisonParty().MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), 30);
            _host.Enter();
            Town1.AddGarrisonParty();
            byte[] data = PacketSerializer.SerializeTownSnapshot(TownSyncBehavior.BuildTownSnapshot(Town1));

            _client.Enter();
            CoopSession.IsClient = true;
            new TownSyncBehavior().HandleTownSnapshot(data);

            Assert.Equal(0, Town1.Town.GarrisonParty.MemberRoster.TotalManCount);
        }

        /// <summary>A town the host's player clan takes goes, on the client, to the clan that stands for
        /// the host player (Separate) or to the client's own player clan when they share one (Shared).</summary>
        [Theory]
        [InlineData(false, "bt_remote_host_player_faction")]
        [InlineData(true, "player_faction")]
        public void TownTakenByTheHostPlayerGoesToTheClanThatStandsForHimOnTheClient(bool sameClan, string expectedOwner)
        {
            _client.Enter();
            _client.Clan("bt_remote_host_player_faction", "bt_remote_host_hero");
            if (sameClan)
            {
                foreach (SyncWorld world in new[] { _host, _client })
                {
                    world.Enter();
                    Hero.MainHero.Clan = world.Clan("clan_shared", "lord_shared");
                }
            }
            SyncWorld.ExchangeClanIdentity(_client, localIsHost: false, _host);
            var packet = new SettlementOwnerChangedPacket
            {
                SettlementStringId = "town_1",
                NewOwnerClanStringId = "player_faction",
                Detail = (int)ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail.BySiege,
                MapsToLocalPlayerClan = true,
            };

            _client.Enter();
            CoopSession.IsClient = true;
            new TownSyncBehavior().HandleSettlementOwnerChanged(
                PacketSerializer.DeserializeSettlementOwnerChanged(PacketSerializer.SerializeSettlementOwnerChanged(packet)));

            Assert.Equal(expectedOwner, Town1.OwnerClan.StringId);
        }

        [Fact]
        public void OwnerChangeToTheHostPlayerWaitsWhileTheClanModeIsUnknown()
        {
            _client.Enter();
            CoopSession.IsClient = true;
            new TownSyncBehavior().HandleSettlementOwnerChanged(new SettlementOwnerChangedPacket
            {
                SettlementStringId = "town_1",
                NewOwnerClanStringId = "player_faction",
                MapsToLocalPlayerClan = true,
            });

            Assert.Equal("clan_a", Town1.OwnerClan.StringId);
        }

        private static readonly System.Collections.Generic.List<TownSnapshot> ClientSent = new System.Collections.Generic.List<TownSnapshot>();

        private static bool CaptureClient(TownSnapshot snap)
        {
            ClientSent.Add(snap);
            return false;
        }

        /// <summary>A test change the client makes to a castle is pushed to the host, as for a town.</summary>
        [Fact]
        public void ClientTestChangeToACastleIsSentToTheHost()
        {
            _client.Enter();
            _client.Town("castle_1", Clan.FindFirst(c => c.StringId == "clan_a")).Town.IsCastle = true;
            CoopSession.IsClient = true;
            CoopSession.Client = new CoopClient();
            ClientSent.Clear();
            var harmony = new HarmonyLib.Harmony("tests.town.castle-mutation");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(CoopClient), nameof(CoopClient.SendTownSnapshot)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SyncTownTests), nameof(CaptureClient)));
            try
            {
                TestCommands.BattleJoinStateFixture.ApplyMutation(new Testing.TestCommandPacket
                {
                    TargetKind = Testing.TestTargetKind.Settlement,
                    TargetId = "castle_1",
                    Key = "town_loyalty",
                    ExpectedFloat = 33f
                }, out _, out _);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }

            TownSnapshot sent = Assert.Single(ClientSent);
            Assert.Equal("castle_1", sent.SettlementStringId);
            Assert.Equal(33f, sent.Loyalty);
        }
    }
}
