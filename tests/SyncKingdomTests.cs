using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncKingdomTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncKingdomTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                world.Kingdom("empire", world.Clan("clan_e", "lord_e"));
                world.Kingdom("vlandia", world.Clan("clan_v", "lord_v"));
                world.Kingdom("sturgia", world.Clan("clan_s", "lord_s"));
                world.Clan("clan_free", "lord_free");
            }
            // The client applies a full sync that lists its player clan once the clan mode is known.
            SyncWorld.ExchangeClanIdentity(_client, localIsHost: false, _host);
        }

        public void Dispose()
        {
            KingdomSyncBehavior.ResetRuntimeState();
            SyncWorld.Reset();
        }

        private static Kingdom K(string id) => (Kingdom)KingdomSyncBehavior.FindFactionById(id);

        private byte[] HostSnapshot()
        {
            _host.Enter();
            CoopSession.IsHost = true;
            var packet = (KingdomFullSyncPacket)SyncWorld.Call(new KingdomSyncBehavior(), "BuildSnapshot");
            CoopSession.IsHost = false;
            return PacketSerializer.SerializeKingdomFullSync(packet);
        }

        private void ClientReceives(KingdomSyncBehavior client, byte[] data)
        {
            _client.Enter();
            CoopSession.IsClient = true;
            client.HandleKingdomFullSync(data);
            CoopSession.IsClient = false;
        }

        [Fact]
        public void WarsMembershipAndWalletsOfTheHostShowOnTheClient()
        {
            _host.Enter();
            FactionManager.DeclareWar(K("empire"), K("vlandia"));
            Clan.FindFirst(c => c.StringId == "clan_free").Kingdom = K("empire");
            K("vlandia").KingdomBudgetWallet = 1234;
            // The client still holds a war the host has since ended.
            _client.Enter();
            FactionManager.DeclareWar(K("vlandia"), K("sturgia"));

            ClientReceives(new KingdomSyncBehavior(), HostSnapshot());

            Assert.True(FactionManager.IsAtWarAgainstFaction(K("empire"), K("vlandia")));
            Assert.False(FactionManager.IsAtWarAgainstFaction(K("vlandia"), K("sturgia")));
            Assert.Same(K("empire"), Clan.FindFirst(c => c.StringId == "clan_free").Kingdom);
            Assert.Equal(1234, K("vlandia").KingdomBudgetWallet);
        }

        [Fact]
        public void AnOlderFullSyncArrivingLateDoesNotUndoANewerOne()
        {
            var client = new KingdomSyncBehavior();
            var hostBehavior = new KingdomSyncBehavior();
            _host.Enter();
            CoopSession.IsHost = true;
            FactionManager.DeclareWar(K("empire"), K("vlandia"));
            var older = (KingdomFullSyncPacket)SyncWorld.Call(hostBehavior, "BuildSnapshot");
            FactionManager.SetNeutral(K("empire"), K("vlandia"));
            var newer = (KingdomFullSyncPacket)SyncWorld.Call(hostBehavior, "BuildSnapshot");
            CoopSession.IsHost = false;

            ClientReceives(client, PacketSerializer.SerializeKingdomFullSync(newer));
            ClientReceives(client, PacketSerializer.SerializeKingdomFullSync(older));

            Assert.False(FactionManager.IsAtWarAgainstFaction(K("empire"), K("vlandia")));
        }
    }
}
