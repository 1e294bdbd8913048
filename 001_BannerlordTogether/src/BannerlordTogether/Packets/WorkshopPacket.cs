/*
 * One workshop keyed by settlement id and index, with its type, owner hero, integer capital, a
 * warehouse input flag and a float stock ratio.
 */
namespace BannerlordTogether.Packets
{
    public struct WorkshopPacket
    {
        public string SettlementStringId;
        public int WorkshopIndex;
        public string WorkshopTypeStringId;
        public string OwnerHeroStringId;
        public int Capital;
        public bool WarehouseInputActive;
        public float WarehouseStockRatio;
    }
}
