/*
 * Pose of a player walking in a town scene. It holds location keys, position, a look vector,
 * planar move input and speed, walk, move, jump and mount flags, wielded slot indexes and three
 * uint sequence numbers.
 */
namespace BannerlordTogether.Packets
{
    public struct TownWalkaroundPosePacket
    {
        public string SettlementId;
        public string LocationId;
        public string SceneName;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float LookX;
        public float LookY;
        public float LookZ;
        public float MoveX;
        public float MoveY;
        public float MoveSpeed;
        public bool UseWalkMode;
        public bool IsMoving;
        public bool IsJumping;
        public bool IsMounted;
        public int PrimaryWieldedSlot;
        public int OffhandWieldedSlot;
        /// <summary>
        /// JumpSequence and MountTransitionSequence are counters kept apart from SequenceNumber; a
        /// uint reaches 4294967295 before wrapping to zero.
        /// </summary>
        public uint JumpSequence;
        public uint MountTransitionSequence;
        public uint SequenceNumber;
    }
}
