/*
 * Answer to a war party create request, paired by RequestId. It gives acceptance, the ulong world
 * sync id and a reason.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientWarPartyCreateResultPacket
    {
        public uint RequestId;
        public bool Accepted;
        public ulong WorldPartySyncId;
        public string Reason;
    }
}
