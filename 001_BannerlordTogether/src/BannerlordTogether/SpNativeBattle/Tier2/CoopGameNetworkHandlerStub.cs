/*
 * Implements IGameNetworkHandler with every callback left empty. GameNetwork can therefore be
 * initialized with a handler while player connection, disconnection, multiplayer, replay and
 * console-command events have no effect. The recorder probe's optional network bootstrap passes a
 * fresh instance to GameNetwork.Initialize. The handler holds no state.
 */
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Network.Messages;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether.SpNativeBattle.Tier2
{
    internal sealed class CoopGameNetworkHandlerStub : IGameNetworkHandler
    {
        public void OnNewPlayerConnect(PlayerConnectionInfo playerConnectionInfo, NetworkCommunicator networkPeer)
        {
        }

        public void OnInitialize()
        {
        }

        public void OnPlayerConnectedToServer(NetworkCommunicator peer)
        {
        }

        public void OnPlayerDisconnectedFromServer(NetworkCommunicator peer)
        {
        }

        public void OnDisconnectedFromServer()
        {
        }

        public void OnStartMultiplayer()
        {
        }

        public void OnStartReplay()
        {
        }

        public void OnEndMultiplayer()
        {
        }

        public void OnEndReplay()
        {
        }

        public void OnHandleConsoleCommand(string command)
        {
        }

    }
}
