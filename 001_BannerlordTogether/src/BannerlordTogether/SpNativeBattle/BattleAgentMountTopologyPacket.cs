/*
 * Batch of rider and mount links under one ushort sequence number. Each entry gives an agent,
 * whether it has a mount, the mount's index, and both positions with a look angle.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentMountTopologyPacket
    {
        public ushort SequenceNumber;
        public BattleAgentMountTopologyEntry[] Entries;
    }

    public struct BattleAgentMountTopologyEntry
    {
        /// <summary>
        /// 65535 stands for no mount, alongside the separate HasMount flag.
        /// </summary>
        public const ushort NoMountAgentIndex = ushort.MaxValue;

        public ushort AgentIndex;
        public bool HasMount;
        public ushort MountAgentIndex;
        public float AgentX;
        public float AgentY;
        public float AgentZ;
        public float LookAngle;
        public float MountX;
        public float MountY;
        public float MountZ;
    }
}
