/*
 * Per-agent battle state in which FieldMask bits name groups of fields, alongside action, look
 * pitch, speed, mode and event fields.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentStateEntry
    {
        /// <summary>
        /// Each mask is a distinct power of two, so any set of them combines in one byte without
        /// overlap; for example, Position plus Velocity is 1 | 4 = 5.
        /// </summary>
        public const byte PositionMask = 1;
        public const byte BodyYawMask = 2;
        public const byte VelocityMask = 4;
        public const byte MovementInputMask = 8;
        public const byte LookDirectionMask = 16;
        public const byte LocomotionIntentMask = 32;
        /// <summary>
        /// All six bits together give 1+2+4+8+16+32 = 63, leaving bits 64 and 128 unused.
        /// </summary>
        public const byte FullStateMask = PositionMask
            | BodyYawMask
            | VelocityMask
            | MovementInputMask
            | LookDirectionMask
            | LocomotionIntentMask;

        public ushort AgentIndex;
        public byte FieldMask;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float LookAngle;
        public float VelocityX;
        public float VelocityY;
        public uint MovementFlags;
        /// <summary>
        /// Move inputs are sbytes, ranging from -128 to 127.
        /// </summary>
        public sbyte MoveInputX;
        public sbyte MoveInputY;
        /// <summary>
        /// LookPitchQ is a short (-32768 to 32767) and Action1ProgressQ a ushort (0 to 65535), both
        /// integers rather than floats.
        /// </summary>
        public short LookPitchQ;
        public byte ActionStage;
        public int Action0Idx;
        public int Action1Idx;
        public ushort Action1ProgressQ;
        public float LookDirX;
        public float LookDirY;
        public float LookDirZ;
        public float MaxSpeed;
        public bool WalkMode;
        public bool CrouchMode;
        public uint EventControlFlags;
    }
}
