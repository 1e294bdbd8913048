// Stand-in for the game's API: the network layer's handler interface and peer.
namespace TaleWorlds.MountAndBlade.Network.Messages
{
    public interface IGameNetworkHandler
    {
        void OnNewPlayerConnect(PlayerConnectionInfo playerConnectionInfo, NetworkCommunicator networkPeer);
        void OnInitialize();
        void OnPlayerConnectedToServer(NetworkCommunicator peer);
        void OnPlayerDisconnectedFromServer(NetworkCommunicator peer);
        void OnDisconnectedFromServer();
        void OnStartMultiplayer();
        void OnStartReplay();
        void OnEndMultiplayer();
        void OnEndReplay();
        void OnHandleConsoleCommand(string command);
    }

    /// <summary>A peer of a network session.</summary>
    public class NetworkCommunicator
    {
        public int Index { get; set; }
    }
}
