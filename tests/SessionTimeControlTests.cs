using System;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SessionTimeControlTests : IDisposable
    {
        public void Dispose()
        {
            CoopSubModule.SetPaused(false, "Client", broadcast: false);
            SyncWorld.Reset();
        }

        private static void HostReceives(bool allowClientTime, CoopSessionState state, string clientState)
        {
            CoopSession.IsHost = true;
            CoopSession.AllowClientTimeControl = allowClientTime;
            CoopSession.State = state;
            CoopSubModule.HandleClientTimeControlCommand(new TimeControlCommandPacket
            {
                SelectedTimeSpeed = 0,
                TogglePause = true,
                Initiator = "Client",
                ClientActiveState = clientState,
            });
        }

        [Fact]
        public void ClientPauseRequestStopsAndLocksTheHostCampaign()
        {
            new SyncWorld();

            HostReceives(true, CoopSessionState.Ready, "MapState");

            Assert.True(CoopSession.IsPaused);
            Assert.Equal(CampaignTimeControlMode.Stop, Campaign.Current.TimeControlMode);
            Assert.True(Campaign.Current.TimeControlModeLock);
        }

        [Theory]
        [InlineData(false, CoopSessionState.Ready, "MapState")]
        [InlineData(true, CoopSessionState.Client_WaitingSave, "MapState")]
        [InlineData(true, CoopSessionState.Ready, "MissionState")]
        public void HostIgnoresAClientTimeRequestItMayNotApply(bool allowClientTime, CoopSessionState state, string clientState)
        {
            new SyncWorld();
            Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;

            HostReceives(allowClientTime, state, clientState);

            Assert.False(CoopSession.IsPaused);
            Assert.Equal(CampaignTimeControlMode.UnstoppablePlay, Campaign.Current.TimeControlMode);
        }

        [Fact]
        public void HostPauseStateSetsTheClientCampaignSpeedAndPermission()
        {
            new SyncWorld();
            CoopSession.IsClient = true;
            byte[] data = PacketSerializer.SerializePauseState(new PauseStatePacket
            {
                IsPaused = false,
                IsFastForward = true,
                AllowClientTimeControl = true,
                Initiator = "Host",
            });

            SyncWorld.Call(typeof(CoopSubModule), "HandleOutOfBandPacket", data);

            Assert.True(CoopSession.IsFastForward);
            Assert.True(CoopSession.AllowClientTimeControl);
            Assert.Equal(CampaignTimeControlMode.UnstoppableFastForward, Campaign.Current.TimeControlMode);
        }
    }
}
