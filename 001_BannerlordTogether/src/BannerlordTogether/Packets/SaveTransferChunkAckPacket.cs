/*
 * Progress acknowledgment: chunks received out of the total, a SHA-256 string and the transfer
 * epoch.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferChunkAckPacket
    {
        public int ChunksReceived;
        public int TotalChunks;
        public string Sha256;
        public int TransferEpoch;
    }
}
