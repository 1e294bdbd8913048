/*
 * Mount of an agent, with the rider's position and look angle and the mount's position as float
 * triples.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentMountPacket
    {
        public ushort AgentIndex;
        public float AgentX;
        public float AgentY;
        public float AgentZ;
        public float LookAngle;
        public float MountX;
        public float MountY;
        public float MountZ;
    }
}
