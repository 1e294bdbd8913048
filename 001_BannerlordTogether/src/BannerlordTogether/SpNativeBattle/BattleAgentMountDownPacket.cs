/*
 * Reports that an agent's mount went down. It gives rider, mount and affector indexes, a byte
 * state and killed flag, and both rider and mount positions.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentMountDownPacket
    {
        /// <summary>
        /// A ushort sequence spans 0 to 65535 and wraps after that.
        /// </summary>
        public ushort SequenceNumber;
        public ushort RiderAgentIndex;
        public ushort MountAgentIndex;
        public ushort AffectorAgentIndex;

        public byte AgentState;
        public bool IsKilled;

        public float RiderX;
        public float RiderY;
        public float RiderZ;
        public float LookAngle;
        public float MountX;
        public float MountY;
        public float MountZ;
    }
}
