/*
 * One equipped item by byte slot, with item and modifier ids.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleEquipmentSlot
    {
        public byte SlotIndex;
        public string ItemStringId;
        public string ItemModifierId;
    }
}
