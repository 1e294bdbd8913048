/*
 * Value type for one player agent's combat snapshot: position, facing and velocity, a mount
 * transform, movement flags and input, look direction, two action slots with progress, guard,
 * wielded items, ranged reload and ammo, and crouch. The three byte constants are bits that can
 * mark which groups are filled, but the struct neither sets nor checks them.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattlePlayerCombatStatePacket
    {
        /// <summary>
        /// Each constant is a separate bit, so they combine with bitwise OR: HasTransform |
        /// HasRangedDrawState gives 0x05, and (flags &amp; HasMountTransform) != 0 tests one bit
        /// alone.
        /// </summary>
        public const byte HasTransform = 0x01;
        public const byte HasMountTransform = 0x02;
        public const byte HasRangedDrawState = 0x04;

        // Envelope
        public ushort SequenceNumber;
        public byte PlayerId;
        public ushort AgentIndex;
        public byte PresentationFlags;

        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float BodyFacingAngle;
        public float VelocityX;
        public float VelocityY;

        public float MountPositionX;
        public float MountPositionY;
        public float MountPositionZ;
        public float MountBodyFacingAngle;
        public float MountVelocityX;
        public float MountVelocityY;

        public uint MovementFlags;
        public sbyte MoveInputX;
        public sbyte MoveInputY;
        public float LookDirX;
        public float LookDirY;
        public float LookDirZ;

        /// <summary>
        /// The Action0 and Action1 fields form two independent index and progress pairs, and
        /// nothing here checks one against the other.
        /// </summary>
        public int Action0Index;
        public int Action1Index;
        public ushort Action0ProgressQ;
        public ushort Action1ProgressQ;
        public sbyte GuardDirection;

        // Wielded items
        public sbyte WieldedMainSlot;
        public sbyte WieldedOffSlot;
        public sbyte WieldedMainUsageIndex;

        // Ranged weapon
        public sbyte RangedWeaponSlot;
        public short RangedReloadPhase;
        public sbyte RangedAmmoSlot;
        public short RangedAmmoCount;

        public bool CrouchMode;
    }
}
