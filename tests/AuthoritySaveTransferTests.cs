using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using HarmonyLib;
using SandBox;
using Spectating;
using TaleWorlds.SaveSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// The host's save goes out through the coordinator's own send path (its packets are caught
    /// where the server would put them on the wire) and comes in through a client's control queue.
    /// </summary>
    [Collection("Static state")]
    public sealed class AuthoritySaveTransferTests : IDisposable
    {
        private static readonly List<byte[]> HostSent = new List<byte[]>();
        private static readonly List<byte[]> ClientSent = new List<byte[]>();
        private static readonly List<(int Peer, byte[] Data)> PeerSent = new List<(int Peer, byte[] Data)>();
        private readonly Harmony _harmony = new Harmony("tests.authority.save-transfer");
        private readonly string _saveFolder = Path.Combine(Path.GetTempPath(), "bt-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousSaveFolder = FileDriver.SaveFolder;

        public AuthoritySaveTransferTests()
        {
            HostSent.Clear();
            ClientSent.Clear();
            PeerSent.Clear();
            _harmony.Patch(AccessTools.Method(typeof(CoopServer), nameof(CoopServer.BroadcastRawReliableOrdered)),
                prefix: new HarmonyMethod(typeof(AuthoritySaveTransferTests), nameof(CaptureHost)));
            _harmony.Patch(AccessTools.Method(typeof(CoopClient), nameof(CoopClient.SendRaw)),
                prefix: new HarmonyMethod(typeof(AuthoritySaveTransferTests), nameof(CaptureClient)));
            _harmony.Patch(AccessTools.Method(typeof(CoopServer), nameof(CoopServer.SendToPeerReliableOrdered)),
                prefix: new HarmonyMethod(typeof(AuthoritySaveTransferTests), nameof(CapturePeer)));
            FileDriver.SaveFolder = _saveFolder;
            CoopSession.Reset(false);
            SaveTransferCoordinator.ResetTransferState();
        }

        public void Dispose()
        {
            _harmony.UnpatchAll(_harmony.Id);
            SaveTransferCoordinator.ResetTransferState();
            CoopSubModule.SetPaused(false, "SaveSync", false);
            CoopSession.Reset(false);
            MBGameManager.Current = null;
            FileDriver.SaveFolder = _previousSaveFolder;
            if (Directory.Exists(_saveFolder))
            {
                Directory.Delete(_saveFolder, true);
            }
        }

        private static bool CaptureHost(byte[] data)
        {
            HostSent.Add(data);
            return false;
        }

        private static bool CaptureClient(byte[] data)
        {
            ClientSent.Add(data);
            return false;
        }

        private static bool CapturePeer(int peerId, byte[] data, ref bool __result)
        {
            PeerSent.Add((peerId, data));
            __result = true;
            return false;
        }

        private sealed class QueueClient : CoopClient
        {
            public void Receive(byte[] data) => EnqueueReceivedPacket(data);
        }

        private sealed class QueueServer : CoopServer
        {
            public void Receive(byte[] data, int peerId) => EnqueueReceivedPacket(new NetworkEnvelope(data, peerId, LiteNetLib.DeliveryMethod.ReliableOrdered));
        }

        /// <summary>A stand-in save file: its header with the game id, then 20 000 bytes of game data.</summary>
        private static byte[] BuildSave(out byte[] gameData)
        {
            var metaData = new MetaData();
            metaData["UniqueGameId"] = "game-7";
            gameData = new byte[20000];
            new Random(11).NextBytes(gameData);
            using (var stream = new MemoryStream())
            {
                metaData.Serialize(stream);
                stream.Write(gameData, 0, gameData.Length);
                return stream.ToArray();
            }
        }

        /// <summary>Runs the host side: StartHostSaveTransfer, then ticks until the complete packet is out.</summary>
        private static List<byte[]> HostSends(byte[] save)
        {
            CoopSession.IsHost = true;
            CoopSession.Server = new CoopServer();
            CoopSession.ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            typeof(SaveTransferCoordinator).GetField("_hostTransferEpoch", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 3);
            typeof(SaveTransferCoordinator).GetMethod("StartHostSaveTransfer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { save });
            for (int tick = 0; tick < 10 && !HostSent.Any(p => PacketSerializer.Dispatch(p) == PacketType.SaveTransferComplete); tick++)
            {
                SaveTransferCoordinator.TickSaveTransfer();
            }

            var transfer = HostSent.Where(p => PacketSerializer.Dispatch(p) is PacketType.SaveTransferStart or PacketType.SaveTransferChunk or PacketType.SaveTransferComplete).ToList();
            SaveTransferCoordinator.ResetTransferState();
            CoopSession.Reset(false);
            return transfer;
        }

        private static void ClientReceives(IEnumerable<byte[]> packets)
        {
            var client = new QueueClient();
            CoopSession.IsClient = true;
            CoopSession.Client = client;
            CoopSession.ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            foreach (byte[] packet in packets)
            {
                client.Receive(packet);
            }

            SaveTransferCoordinator.TickSaveTransfer();
        }

        private static byte[] Chunk(int index, byte[] data, int epoch) =>
            PacketSerializer.SerializeSaveTransferChunk(new SaveTransferChunkPacket { Index = index, Data = data, TransferEpoch = epoch });

        [Fact]
        public void HostSaveIsCutIntoChunksAndTheClientRebuildsAndLoadsTheSameBytes()
        {
            byte[] save = BuildSave(out byte[] gameData);

            List<byte[]> sent = HostSends(save);

            SaveTransferStartPacket start = PacketSerializer.DeserializeSaveTransferStart(sent[0]);
            SaveTransferChunkPacket[] chunks = sent.Skip(1).Take(sent.Count - 2).Select(PacketSerializer.DeserializeSaveTransferChunk).ToArray();
            SaveTransferCompletePacket complete = PacketSerializer.DeserializeSaveTransferComplete(sent[sent.Count - 1]);
            Assert.Equal(save.Length, start.TotalBytes);
            Assert.Equal("game-7", start.UniqueGameId);
            Assert.Equal(3, start.TransferEpoch);
            Assert.Equal(new[] { 0, 1, 2 }, chunks.Select(c => c.Index));
            Assert.Equal(new[] { 8192, 8192, save.Length - 16384 }, chunks.Select(c => c.Data.Length));
            Assert.Equal(3, complete.TotalChunks);
            Assert.Equal(start.Sha256, complete.Sha256);

            // A chunk of an older transfer arriving in the middle is ignored.
            var arriving = new List<byte[]>(sent);
            arriving.Insert(2, Chunk(1, new byte[8192], 2));
            ClientReceives(arriving);

            Assert.Equal(save, File.ReadAllBytes(Path.Combine(_saveFolder, "bt_received_host.sav")));
            Assert.Equal(CoopSessionState.Client_Loading, CoopSession.State);
            Assert.True(SaveTransferCoordinator.IsLoadInProgress());
            var loaded = Assert.IsType<SandBoxGameManager>(MBGameManager.Current);
            Assert.Equal(gameData, loaded.LoadedGameResult.Data);
            Assert.Equal("game-7", loaded.LoadedGameResult.MetaData["UniqueGameId"]);
            Assert.DoesNotContain(ClientSent, p => PacketSerializer.Dispatch(p) == PacketType.SaveTransferError);
        }

        [Theory]
        [InlineData("missing-middle-chunk", "Out-of-order chunk: got 2, expected 1")]
        [InlineData("missing-last-chunk", "Chunk count mismatch: got 2, expected 3")]
        [InlineData("corrupted-chunk", "Save hash mismatch")]
        [InlineData("start-size-too-small", "Chunk overflow")]
        [InlineData("start-size-negative", "Invalid save transfer metadata")]
        public void ClientRefusesABrokenTransferAndReportsWhy(string fault, string expectedError)
        {
            List<byte[]> sent = HostSends(BuildSave(out _));
            SaveTransferStartPacket start = PacketSerializer.DeserializeSaveTransferStart(sent[0]);
            SaveTransferChunkPacket[] chunks = sent.Skip(1).Take(3).Select(PacketSerializer.DeserializeSaveTransferChunk).ToArray();
            switch (fault)
            {
                case "missing-middle-chunk":
                    sent.RemoveAt(2);
                    break;
                case "missing-last-chunk":
                    sent.RemoveAt(3);
                    break;
                case "corrupted-chunk":
                    chunks[1].Data[100] ^= 0xFF;
                    sent[2] = Chunk(1, chunks[1].Data, chunks[1].TransferEpoch);
                    break;
                case "start-size-too-small":
                    start.TotalBytes -= 1;
                    sent[0] = PacketSerializer.SerializeSaveTransferStart(start);
                    break;
                case "start-size-negative":
                    start.TotalBytes = -1;
                    sent[0] = PacketSerializer.SerializeSaveTransferStart(start);
                    break;
            }

            ClientReceives(sent);

            Assert.Equal(CoopSessionState.Error, CoopSession.State);
            Assert.False(SaveTransferCoordinator.IsLoadInProgress());
            Assert.False(File.Exists(Path.Combine(_saveFolder, "bt_received_host.sav")));
            SaveTransferErrorPacket error = PacketSerializer.DeserializeSaveTransferError(
                ClientSent.First(p => PacketSerializer.Dispatch(p) == PacketType.SaveTransferError));
            Assert.StartsWith(expectedError, error.Error);
            Assert.Equal(3, error.TransferEpoch);
        }

        [Fact]
        public void HostAdmitsOneTransferAtATimeAndTheClientKnowsTheBusyReply()
        {
            var idle = new SaveTransferState(false, false, false, false, false, false, false, false, SaveTransferMode.InSessionResync, 0, false);
            Assert.True(SaveTransferGuard.TryBeginTransfer(idle, 4, true, out SaveTransferState admitted, out string reason));
            Assert.Equal("", reason);
            Assert.True(admitted.IsPendingRequest());
            Assert.Equal(SaveTransferMode.InitialJoin, admitted.GetTransferMode());
            Assert.Equal(4, admitted.GetTransferEpoch());
            Assert.True(admitted.IncludesHero());

            // A second request while the first is pending is refused with the first busy reason.
            Assert.False(SaveTransferGuard.TryBeginTransfer(admitted, 5, false, out SaveTransferState unchanged, out reason));
            Assert.Equal("pending-request", reason);
            Assert.Equal(4, unchanged.GetTransferEpoch());
            var loading = new SaveTransferState(false, false, false, true, false, false, true, false, SaveTransferMode.InSessionResync, 2, false);
            Assert.False(SaveTransferGuard.TryBeginTransfer(loading, 5, false, out _, out reason));
            Assert.Equal("waiting-load-ack", reason);

            SaveTransferErrorPacket busy = SaveTransferGuard.BuildBusyError(reason);
            Assert.True(SaveTransferGuard.IsBusyError(PacketSerializer.DeserializeSaveTransferError(PacketSerializer.SerializeSaveTransferError(busy))));
            Assert.False(SaveTransferGuard.IsBusyError(new SaveTransferErrorPacket { Error = busy.Error, TransferEpoch = 3 }));
            Assert.False(SaveTransferGuard.IsBusyError(new SaveTransferErrorPacket { Error = "Save hash mismatch" }));
        }

        [Theory]
        [InlineData("client-left")]
        [InlineData("client-transfer-error")]
        [InlineData("client-load-failed")]
        public void AFailedJoinStopsTheSendResumesTheHostAndLetsTheNextClientIn(string failure)
        {
            var server = new QueueServer();
            byte[] request = PacketSerializer.SerializeSaveTransferRequest(new SaveTransferRequestPacket());
            CoopSession.IsHost = true;
            CoopSession.Server = server;
            CoopSession.ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            server.Receive(request, 1);
            SaveTransferCoordinator.TickSaveTransfer();
            // The capture pauses the host before the save goes out to client 1.
            CoopSubModule.SetPaused(true, "SaveSync", false);
            typeof(SaveTransferCoordinator).GetMethod("StartHostSaveTransfer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { BuildSave(out _) });
            if (failure == "client-load-failed")
            {
                SaveTransferCoordinator.TickSaveTransfer();
            }

            PeerSent.Clear();
            switch (failure)
            {
                case "client-left":
                    SaveTransferCoordinator.OnPeerDisconnected(1, false, "peer-disconnected");
                    break;
                case "client-transfer-error":
                    server.Receive(PacketSerializer.SerializeSaveTransferError(new SaveTransferErrorPacket { Error = "Out-of-order chunk: got 2, expected 1" }), 1);
                    break;
                case "client-load-failed":
                    server.Receive(PacketSerializer.SerializeSaveTransferAck(new SaveTransferAckPacket { Success = false, Error = "Load failed" }), 1);
                    break;
            }
            server.Receive(request, 2);
            SaveTransferCoordinator.TickSaveTransfer();

            Assert.False(CoopSession.IsPaused);
            Assert.DoesNotContain(PeerSent, p => PacketSerializer.Dispatch(p.Data) is PacketType.SaveTransferChunk or PacketType.SaveTransferError);
        }
    }
}
