/*
 * Carries the same blow fields as BattlePlayerBlowPacket, in the same order, up to DamageType. It
 * then ends with SourceDamage instead of InflictedDamage and LocalFatal, so it holds no fatal
 * outcome. There is no conversion between the two structs, so copying one into the other must be
 * done field by field.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattlePlayerBlowPresentationPacket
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
        public int SourceDamage;
    }
}
