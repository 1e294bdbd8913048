/*
 * Reports an agent's death with the affector, a byte state, a killed flag, final blow damage and
 * an optional death position.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentDeathPacket
    {
        /// <summary>
        /// 65535 marks no affector, so an agent with that index cannot be named as one.
        /// </summary>
        public const ushort NoAffectorAgentIndex = ushort.MaxValue;

        public ushort AgentIndex;
        public ushort AffectorAgentIndex;

        public byte AgentState;
        public bool IsKilled;

        public int FinalBlowDamage;

        public string BattleId;

        /// <summary>
        /// HasDeathPosition tells whether the three coordinates hold a value.
        /// </summary>
        public bool HasDeathPosition;
        public float DeathPositionX;
        public float DeathPositionY;
        public float DeathPositionZ;
    }
}
