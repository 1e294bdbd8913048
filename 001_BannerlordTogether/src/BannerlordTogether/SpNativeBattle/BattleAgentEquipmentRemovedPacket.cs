/*
 * Removes equipment from one byte slot index of one agent.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentEquipmentRemovedPacket
    {
        public ushort AgentIndex;

        public byte SlotIndex;
    }
}
