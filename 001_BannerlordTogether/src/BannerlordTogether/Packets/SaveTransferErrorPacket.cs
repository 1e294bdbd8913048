/*
 * Reports a save transfer error message for one transfer epoch.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferErrorPacket
    {
        public string Error;
        public int TransferEpoch;
    }
}
