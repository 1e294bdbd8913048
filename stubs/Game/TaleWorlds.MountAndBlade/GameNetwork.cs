// Stand-in for the game's API: the multiplayer network layer. There is no session: every query
// answers that this peer is neither server nor client.
using TaleWorlds.MountAndBlade.Network.Messages;

namespace TaleWorlds.MountAndBlade
{
    public static class GameNetwork
    {
        private static IGameNetworkHandler _handler;
        private static bool _isServer;

        public static bool IsServer => _isServer;
        public static bool IsClient => false;
        public static bool IsReplay => false;
        public static bool IsClientOrReplay => IsClient || IsReplay;
        public static bool IsSessionActive => IsServer || IsClient;
        public static bool IsMyPeerReady => false;

        public static void InitializeCompressionInfos()
        {
        }

        public static void Initialize(IGameNetworkHandler handler)
        {
            _handler = handler;
            _handler?.OnInitialize();
        }

        private static void InitializeServerSide(int port)
        {
            _isServer = true;
        }

        private static void TerminateServerSide()
        {
            _isServer = false;
        }
    }
}
