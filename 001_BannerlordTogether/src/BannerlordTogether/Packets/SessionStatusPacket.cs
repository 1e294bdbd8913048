/*
 * Session status as a raw byte state, a message and the transfer epoch.
 */
namespace BannerlordTogether.Packets
{
    public struct SessionStatusPacket
    {
        public byte State;
        public string Message;
        public int TransferEpoch;
    }
}
