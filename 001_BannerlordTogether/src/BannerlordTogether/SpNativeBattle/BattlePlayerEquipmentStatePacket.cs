/*
 * Value type giving a player agent's equipment array and its wielded slot choices. Equipment is an
 * array reference, so copies of this struct share one array.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattlePlayerEquipmentStatePacket
    {
        public ushort SequenceNumber;
        public byte PlayerId;
        public ushort AgentIndex;
        public BattleEquipmentSlot[] Equipment;
        public sbyte WieldedMainSlot;
        public sbyte WieldedOffSlot;
        public sbyte WieldedMainUsageIndex;
    }
}
