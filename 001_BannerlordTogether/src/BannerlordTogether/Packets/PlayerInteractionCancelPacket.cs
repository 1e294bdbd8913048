/*
 * Cancels a player interaction session by id, naming the sending side and a reason.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerInteractionCancelPacket
    {
        public string SessionId;
        public TradePeerSide SenderSide;
        public string Reason;
    }
}
