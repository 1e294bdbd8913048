/*
 * Field-only value type for one blow between two players' agents: the attacker and victim ids, the
 * hit point (GlobalX/Y/Z), direction and swing vectors, magnitude, stun, flags, bone and body
 * part, strike, attack and damage bytes, and the damage result with a fatal flag. It has no
 * methods, so the code that fills and reads it decides what the byte and flag values mean.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattlePlayerBlowPacket
    {
        public string BattleId;
        public ushort SequenceNumber;
        public byte AttackerPlayerId;
        public byte VictimPlayerId;
        public ushort AttackerAgentIndex;
        public ushort VictimAgentIndex;
        public float GlobalX;
        public float GlobalY;
        public float GlobalZ;
        public float DirectionX;
        public float DirectionY;
        public float DirectionZ;
        public float SwingX;
        public float SwingY;
        public float SwingZ;
        public float BaseMagnitude;
        public float DefenderStunPeriod;
        public int BlowFlags;
        public sbyte BoneIndex;
        public sbyte VictimBodyPart;
        public byte StrikeType;
        public byte AttackType;
        public byte DamageType;
        public int InflictedDamage;
        public bool LocalFatal;
    }
}
