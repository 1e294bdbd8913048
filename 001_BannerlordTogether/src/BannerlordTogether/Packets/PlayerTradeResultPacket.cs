/*
 * Final outcome of a trade session, with a success flag and a reason. Host and client offers are
 * kept in separate fields for gold, items and troops, and crafted item definitions are included
 * once for both.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeResultPacket
    {
        public string SessionId;
        public bool Success;
        public string Reason;
        public int HostOfferedGold;
        public TradeItemStack[] HostOfferedItems;
        public TradeTroopStack[] HostOfferedTroops;
        public int ClientOfferedGold;
        public TradeItemStack[] ClientOfferedItems;
        public TradeTroopStack[] ClientOfferedTroops;
        public BannerlordTogether.CraftedItemReplication.Definition[] CraftedItemDefinitions;
    }
}
