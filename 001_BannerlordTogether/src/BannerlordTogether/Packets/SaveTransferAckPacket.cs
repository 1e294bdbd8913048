/*
 * Final acknowledgment of a save transfer, tagged with the transfer epoch it belongs to.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferAckPacket
    {
        public bool Success;
        public string UniqueGameId;
        public string Error;
        public int TransferEpoch;
    }
}
