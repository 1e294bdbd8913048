/*
 * Asks for a trade, giving the requester's side, party id, map position and settlement, and
 * whether it is in battle or captive.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeRequestPacket
    {
        public TradePeerSide InitiatorSide;
        public string RequesterPartyId;
        public float PartyPositionX;
        public float PartyPositionY;
        public string SettlementId;
        public bool IsRequesterInBattle;
        public bool IsRequesterCaptive;
    }
}
