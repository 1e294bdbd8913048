/*
 * One agent event as a uint of flags, up to 32 bits.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentEventPacket
    {
        public ushort AgentIndex;
        public uint EventFlags;
    }
}
