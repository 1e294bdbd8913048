/*
 * Clan action with an integer detail code, new and old kingdom ids and a mercenary award factor.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerClanActionPacket
    {
        public int ActionDetail;
        public string KingdomStringId;
        public string OldKingdomStringId;
        public int MercenaryAwardFactor;
    }
}
