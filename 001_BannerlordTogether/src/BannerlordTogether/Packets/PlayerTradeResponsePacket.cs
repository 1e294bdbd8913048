/*
 * Reply to a trade request: the responder's side, acceptance, session id and reason.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeResponsePacket
    {
        public TradePeerSide ResponderSide;
        public bool Accepted;
        public string SessionId;
        public string Reason;
    }
}
