using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Authority;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Xunit;

namespace BannerlordTogether.Tests
{
    [CollectionDefinition("Static state", DisableParallelization = true)]
    public class StaticStateCollection
    {
    }

    [Collection("Port 47770")]
    public class NetworkSessionTests
    {
        /// <summary>
        /// Host and client over loopback on the module's port: the client's role hello reaches the
        /// host, the host's control tick hands it to the server, and the acceptance comes back.
        /// The client end is read from its queue: CoopSession holds one role per process, so the
        /// client's own control tick can't run beside the host's.
        /// </summary>
        [Fact]
        public void ClientRoleHelloIsAcceptedByTheHostOverLoopback()
        {
            string logDir = Path.Combine(Path.GetTempPath(), "bt-tnet-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("BT_LOG_DIR", logDir);
            var client = new CoopClient();
            try
            {
                CoopSession.Reset();
                WaitForHostPortFree(TimeSpan.FromSeconds(60));
                CoopSession.StartHost();
                CoopServer server = CoopSession.Server;
                client.Connect("127.0.0.1");

                NetworkEnvelope reply = default;
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    client.Poll();
                    server.Poll();
                    SaveTransferCoordinator.TickSaveTransfer();
                    if (client.TryDequeueControlEnvelope(out reply))
                        break;
                    System.Threading.Thread.Sleep(10);
                }

                Assert.Equal(PacketType.SessionRoleAccepted, reply.Type);
                Assert.Equal(CoopSessionRole.GameplayClient, PacketSerializer.DeserializeSessionRoleAccepted(reply.Data).Role);
                int peerId = Assert.Single(server.GameplayPeerIds);
                Assert.True(server.TryDequeueEnvelope(out NetworkEnvelope connected));
                Assert.Equal(PacketType.ClientConnected, connected.Type);
                Assert.Equal(peerId, connected.PeerId);
            }
            finally
            {
                client.Stop();
                CoopSession.Reset();
                SaveTransferCoordinator.ResetTransferState();
                Environment.SetEnvironmentVariable("BT_LOG_DIR", null);
            }
        }

        /// <summary>The host listens on the module's fixed port; another co-op host on this machine holds it.</summary>
        private static void WaitForHostPortFree(TimeSpan limit)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new UdpClient(47770))
                        return;
                }
                catch (SocketException) when (clock.Elapsed < limit)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
        }
    }
}
