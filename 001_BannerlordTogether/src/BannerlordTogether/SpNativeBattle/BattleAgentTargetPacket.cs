/*
 * Batch of agent targets under a ushort sequence number.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentTargetPacket
    {
        public ushort SequenceNumber;
        public BattleAgentTargetEntry[] Entries;
    }

    public struct BattleAgentTargetEntry
    {
        /// <summary>
        /// 65535 means the agent has no target.
        /// </summary>
        public const ushort NoTargetAgentIndex = ushort.MaxValue;

        public ushort AgentIndex;
        public ushort TargetAgentIndex;
    }
}
