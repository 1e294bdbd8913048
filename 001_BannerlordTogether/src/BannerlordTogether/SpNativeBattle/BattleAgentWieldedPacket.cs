/*
 * Wield change for one agent: a byte slot, off-hand and instant flags, and a byte usage index.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentWieldedPacket
    {
        public ushort AgentIndex;

        public byte SlotIndex;
        public bool IsOffHand;

        public bool IsInstant;

        public byte UsageIndex;
    }
}
