/*
 * Warehouse contents for one settlement as a list of item stacks.
 */
namespace BannerlordTogether.Packets
{
    public struct WorkshopWarehouseRosterPacket
    {
        public string SettlementStringId;
        public TradeItemStack[] ItemStacks;
    }
}
