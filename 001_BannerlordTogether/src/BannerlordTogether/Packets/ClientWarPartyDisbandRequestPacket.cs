/*
 * Asks to disband the war party named by its ulong sync id, giving a reason.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientWarPartyDisbandRequestPacket
    {
        public ulong WorldPartySyncId;
        public string Reason;
    }
}
