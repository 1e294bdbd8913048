/*
 * Batch of agent state entries under one ushort sequence number.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentStateBatchPacket
    {
        public ushort SequenceNumber;
        public BattleAgentStateEntry[] Entries;
    }
}
