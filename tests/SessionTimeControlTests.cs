using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.InputSystem;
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

        private static int _hostBroadcasts;
        private static void CountBroadcast() => _hostBroadcasts++;

        private static void HostPresses(params InputKey[] chord)
        {
            Input.PressChord(new List<InputKey>(chord));
            Input.NextFrame();
            SyncWorld.Call(new CoopSubModule(), "HandlePauseToggleHotkey");
            Input.NextFrame();
        }

        [Fact]
        public void HostCtrlPInBattlePausesOnlyTheHostAndOnTheMapTellsTheClient()
        {
            var harmony = new Harmony("tests.time.host-pause");
            harmony.Patch(AccessTools.Method(typeof(CoopServer), nameof(CoopServer.BroadcastRawReliableOrdered)),
                prefix: new HarmonyMethod(typeof(SessionTimeControlTests), nameof(CountBroadcast)));
            try
            {
                var world = new SyncWorld();
                MapEvent battle = FieldBattleEventComponent.CreateFieldBattleEvent(
                    world.MainParty().Party, world.LordParty(world.Clan("enemy", "enemy_lord").Leader, 1f, 1f).Party).MapEvent;
                CoopSession.IsHost = true;
                CoopSession.Server = new CoopServer();
                CoopSession.InSpNativeBattle = true;
                _hostBroadcasts = 0;

                HostPresses(InputKey.LeftControl, InputKey.P);
                Assert.True(CoopSession.IsPaused);
                Assert.Equal(0, _hostBroadcasts);

                CoopSession.InSpNativeBattle = false;
                world.MainParty().Party.MapEventSide = null;
                HostPresses(InputKey.LeftControl, InputKey.P);
                Assert.False(CoopSession.IsPaused);
                Assert.Equal(1, _hostBroadcasts);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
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
