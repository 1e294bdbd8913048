/*
 * One chunk of save data at an int index, stamped with the transfer epoch.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferChunkPacket
    {
        public int Index;
        public byte[] Data;
        public int TransferEpoch;
    }
}
