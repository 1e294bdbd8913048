/*
 * A count of one troop id, used in trade offers and trade results.
 */
namespace BannerlordTogether.Packets
{
    public struct TradeTroopStack
    {
        public string TroopId;
        public int Count;
    }
}
