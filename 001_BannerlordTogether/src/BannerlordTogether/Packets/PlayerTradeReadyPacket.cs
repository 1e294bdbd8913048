/*
 * Ready toggle for one side in a trade session.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeReadyPacket
    {
        public string SessionId;
        public TradePeerSide SenderSide;
        public bool IsReady;
    }
}
