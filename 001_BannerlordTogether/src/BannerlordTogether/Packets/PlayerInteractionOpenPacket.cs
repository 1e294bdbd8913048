/*
 * Opens an interaction session with the initiator's side and an IsResponse flag that defaults to
 * false.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerInteractionOpenPacket
    {
        public string SessionId;
        public TradePeerSide InitiatorSide;
        public bool IsResponse;
    }
}
