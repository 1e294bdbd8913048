/*
 * Reports a player agent going down, with the affector, a byte state and a killed flag.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleClientPlayerDownPacket
    {
        public ushort SequenceNumber;
        public ushort AgentIndex;
        public ushort AffectorAgentIndex;
        public byte AgentState;
        public bool IsKilled;
    }
}
