using System;
using BannerlordTogether.Packets;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncPvpDuelTests : IDisposable
    {
        private readonly PvpDuelBehavior _client;

        public SyncPvpDuelTests()
        {
            new SyncWorld();
            SandBox.View.Map.MapScreen.Instance = new SandBox.View.Map.MapScreen { IsReady = true };
            CoopSession.IsClient = true;
            CoopSession.State = CoopSessionState.Ready;
            _client = SyncWorld.AsInstance(new PvpDuelBehavior());
        }

        public void Dispose() => SyncWorld.Reset();

        [Fact]
        public void DuelTheHostPreparesIsPendingOnTheClientUntilThatDuelIsAborted()
        {
            Assert.True(PvpDuelBehavior.CanOfferFriendlyDuel(out string before), before);

            _client.HandlePrepare(new PvpDuelPreparePacket { DuelId = "d1", InitiatorSide = TradePeerSide.Host });
            Assert.False(PvpDuelBehavior.CanOfferFriendlyDuel(out string reason));
            Assert.Equal("Friendly PvP duel is already pending.", reason);

            _client.HandleAbort(new PvpDuelAbortPacket { DuelId = "d0", SenderSide = TradePeerSide.Host });
            Assert.False(PvpDuelBehavior.CanOfferFriendlyDuel(out _));

            _client.HandleAbort(new PvpDuelAbortPacket { DuelId = "d1", SenderSide = TradePeerSide.Host });
            Assert.True(PvpDuelBehavior.CanOfferFriendlyDuel(out _));
        }
    }
}
