/*
 * One tick of a player's battle input under a ushort sequence number: movement and look values,
 * movement and event flag words, position and body facing.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleInputPacket
    {
        public ushort SequenceNumber;
        public float MovementInputX;
        public float MovementInputY;
        public float LookBearing;
        public float LookElevation;
        public uint MovementFlags;
        public uint EventControlFlags;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float BodyFacingAngle;
    }
}
