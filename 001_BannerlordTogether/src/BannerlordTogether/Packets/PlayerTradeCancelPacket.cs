/*
 * Cancels a trade session by id, naming the sending side and a reason.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeCancelPacket
    {
        public string SessionId;
        public TradePeerSide SenderSide;
        public string Reason;
    }
}
