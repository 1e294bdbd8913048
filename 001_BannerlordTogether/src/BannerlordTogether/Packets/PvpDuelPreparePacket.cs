/*
 * Starts preparing a duel, giving its id and which side began it.
 */
namespace BannerlordTogether.Packets
{
    public struct PvpDuelPreparePacket
    {
        public string DuelId;
        public TradePeerSide InitiatorSide;
    }
}
