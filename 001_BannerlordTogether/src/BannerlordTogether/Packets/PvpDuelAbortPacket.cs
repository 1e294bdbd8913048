/*
 * Aborts a duel by id, naming the sending side and a reason.
 */
namespace BannerlordTogether.Packets
{
    public struct PvpDuelAbortPacket
    {
        public string DuelId;
        public TradePeerSide SenderSide;
        public string Reason;
    }
}
