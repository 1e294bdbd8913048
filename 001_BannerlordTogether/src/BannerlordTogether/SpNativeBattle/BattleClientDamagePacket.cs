/*
 * Damage one agent dealt another, with a float amount, a byte damage type and a local fatal flag.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleClientDamagePacket
    {
        public ushort SequenceNumber;
        public ushort AffectorAgentIndex;
        public ushort VictimAgentIndex;
        public float Damage;
        public byte DamageType;
        public bool LocalFatal;
    }
}
