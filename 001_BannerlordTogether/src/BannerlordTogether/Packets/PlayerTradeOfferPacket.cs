/*
 * One side's current trade offer: gold, item stacks, troop stacks and crafted item definitions. A
 * uint Revision numbers the offers within a session.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerTradeOfferPacket
    {
        public string SessionId;
        public TradePeerSide SenderSide;
        public uint Revision;
        public int OfferedGold;
        public TradeItemStack[] ItemStacks;
        public TradeTroopStack[] TroopStacks;
        public BannerlordTogether.CraftedItemReplication.Definition[] CraftedItemDefinitions;
    }
}
