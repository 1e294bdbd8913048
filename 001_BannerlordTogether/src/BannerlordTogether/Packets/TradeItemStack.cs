/*
 * A count of one item id with a modifier id, used in trade offers, trade results and warehouse
 * rosters.
 */
namespace BannerlordTogether.Packets
{
    public struct TradeItemStack
    {
        public string ItemId;
        public string ModifierId;
        public int Count;
    }
}
