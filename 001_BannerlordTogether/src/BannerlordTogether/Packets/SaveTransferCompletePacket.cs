/*
 * Marks the end of a save transfer with the total chunk count, a SHA-256 string and the epoch.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferCompletePacket
    {
        public int TotalChunks;
        public string Sha256;
        public int TransferEpoch;
    }
}
