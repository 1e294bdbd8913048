using System;
using System.IO;
using System.IO.Compression;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using LiteNetLib.Utils;
using Xunit;

namespace BannerlordTogether.Tests
{
    public class NetworkPacketSerializerTests
    {
        [Fact]
        public void PlayerChatRoundTrips()
        {
            byte[] bytes = PacketSerializer.SerializePlayerChat(new PlayerChatPacket
            {
                MessageId = "m1", SenderSide = PlayerChatSenderSide.Spectator, SenderHeroName = "Ana", Text = "hello"
            });

            Assert.Equal(PacketType.PlayerChat, PacketSerializer.Dispatch(bytes));
            PlayerChatPacket read = PacketSerializer.DeserializePlayerChat(bytes);
            Assert.Equal(("m1", PlayerChatSenderSide.Spectator, "Ana", "hello"),
                (read.MessageId, read.SenderSide, read.SenderHeroName, read.Text));
        }

        /// <summary>Compressed body, nested troop lists and the full-sweep tail.</summary>
        [Fact]
        public void AiCompositionBatchRoundTripsItsPartiesAndSweepTail()
        {
            byte[] bytes = PacketSerializer.SerializeAiCompositionBatch(new AiPartyCompositionBatch
            {
                SequenceNumber = 9, SweepSequenceNumber = 4, IsFullSweep = true, IsFullSweepComplete = true,
                Parties = new[] { Party("p1", "looter", 7), Party("p2", null, 0) }
            });

            Assert.Equal(PacketType.AiCompositionBatch, PacketSerializer.Dispatch(bytes));
            AiPartyCompositionBatch read = PacketSerializer.DeserializeAiCompositionBatch(bytes);
            Assert.Equal((9u, 4u, true, true), (read.SequenceNumber, read.SweepSequenceNumber, read.IsFullSweep, read.IsFullSweepComplete));
            Assert.Equal(2, read.Parties.Length);
            Assert.Equal("p1", read.Parties[0].PartyId);
            Assert.Equal(new[] { "looter" }, read.Parties[0].TroopTypeIds);
            Assert.Equal(new[] { 7 }, read.Parties[0].TroopCounts);
            Assert.Equal(new[] { 1 }, read.Parties[0].TroopWounded);
            Assert.Empty(read.Parties[1].TroopTypeIds);
        }

        /// <summary>A batch in the older layout (sweep fields before the parties) still decodes.</summary>
        [Fact]
        public void AiCompositionBatchInTheHeaderLayoutIsReadByTheFallback()
        {
            var w = new NetDataWriter();
            w.Put((byte)PacketType.AiCompositionBatch);
            w.Put(5u);
            w.Put(3u);
            w.Put(true);
            w.Put(false);
            w.Put(1);
            w.Put(77UL); w.Put((byte)2); w.Put("p9");
            w.Put(""); w.Put(""); w.Put(""); w.Put(""); w.Put("");
            w.Put(1); w.Put("recruit"); w.Put(12); w.Put(0);

            AiPartyCompositionBatch read = PacketSerializer.DeserializeAiCompositionBatch(Deflate(w.CopyData()));

            Assert.Equal((5u, 3u, true, false), (read.SequenceNumber, read.SweepSequenceNumber, read.IsFullSweep, read.IsFullSweepComplete));
            Assert.Equal("p9", Assert.Single(read.Parties).PartyId);
            Assert.Equal(new[] { 12 }, read.Parties[0].TroopCounts);
        }

        [Fact]
        public void SaveTransferChunkRoundTripsAndATruncatedChunkIsRefused()
        {
            byte[] bytes = PacketSerializer.SerializeSaveTransferChunk(new SaveTransferChunkPacket
            {
                Index = 3, Data = new byte[] { 1, 2, 3, 4, 5 }, TransferEpoch = 8
            });

            SaveTransferChunkPacket read = PacketSerializer.DeserializeSaveTransferChunk(bytes);
            Assert.Equal((3, 8), (read.Index, read.TransferEpoch));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, read.Data);
            // Cut inside the chunk data: the declared length no longer fits the packet.
            Assert.Throws<ArgumentOutOfRangeException>(() => PacketSerializer.DeserializeSaveTransferChunk(bytes[..11]));
        }

        /// <summary>A list count larger than what is left is refused before anything is allocated.</summary>
        [Fact]
        public void TruncatedListCountIsRefused()
        {
            byte[] bytes = PacketSerializer.SerializeKingdomFullSync(new KingdomFullSyncPacket
            {
                SequenceNumber = 1,
                Kingdoms = new[] { new KingdomEntry { StringId = "empire", PolicyStringIds = new[] { "policy_a" } } }
            });

            Assert.Throws<InvalidDataException>(() => PacketSerializer.DeserializeKingdomFullSync(bytes[..9]));
        }

        /// <summary>The host's gate for accepted spectators fails closed.</summary>
        [Theory]
        [InlineData(new byte[] { 3, 0, 0, 0 }, false)]                      // no packet type has code 3
        [InlineData(new byte[] { (byte)PacketType.PlayerChat }, true)]
        [InlineData(new byte[] { (byte)PacketType.SpNativeBattleClientDamage, 1, 0 }, false)] // truncated: refused, not thrown
        [InlineData(new byte[] { (byte)PacketType.SpNativeBattlePlayerEquipmentState, 0, 0, 1 }, false)] // mode byte must be 2
        public void AcceptedSpectatorMaySendOnlyListedPackets(byte[] data, bool allowed)
        {
            Assert.Equal(allowed, SpectatorPacketPolicy.IsAcceptedSpectatorToHostAllowed(data));
        }

        private static AiPartyTroopEntry Party(string id, string troop, int count)
        {
            return new AiPartyTroopEntry
            {
                WorldPartySyncId = 1, PartyId = id,
                TroopTypeIds = troop == null ? null : new[] { troop },
                TroopCounts = new[] { count }, TroopWounded = new[] { 1 }
            };
        }

        private static byte[] Deflate(byte[] packet)
        {
            using var ms = new MemoryStream();
            ms.WriteByte(packet[0]);
            using (var deflate = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                deflate.Write(packet, 1, packet.Length - 1);
            return ms.ToArray();
        }
    }
}
