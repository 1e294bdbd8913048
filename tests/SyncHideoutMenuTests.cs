using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncHideoutMenuTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        private static HideoutCoopMenuPresencePacket ClientPresence(bool present) =>
            PacketSerializer.DeserializeHideoutCoopMenuPresence(PacketSerializer.SerializeHideoutCoopMenuPresence(
                new HideoutCoopMenuPresencePacket { SettlementStringId = "hideout_1", Present = present }));

        [Fact]
        public void HostSeesBothPlayersAtTheHideoutUntilTheClientLeavesIt()
        {
            var host = new SyncWorld();
            Settlement hideout = host.Hideout("hideout_1", "looters");
            host.MainParty().CurrentSettlement = hideout;
            CoopSession.IsHost = true;
            var menu = new HideoutCoopMenuBehavior();
            SyncWorld.Call(menu, "OnTick", 0.1f);

            menu.HandleRemotePresence(ClientPresence(present: true));
            Assert.True(menu.BothPresentAt(hideout));

            menu.HandleRemotePresence(ClientPresence(present: false));
            Assert.False(menu.BothPresentAt(hideout));
        }
    }
}
