/*
 * Battle order together with the BattleOrderVariant enum. Its six values are named for the extra
 * data an order carries: none, one or two positions, a formation, an agent, or a formation and a
 * number.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum BattleOrderVariant : byte
    {
        Plain = 0,
        WithPos = 1,
        WithTwoPos = 2,
        WithFormation = 3,
        WithAgent = 4,
        WithFormationAndNumber = 5
    }

    public struct BattleOrderPacket
    {
        /// <summary>
        /// Same value 1 as ContextDeployment in the formation membership packet.
        /// </summary>
        public const byte ContextDeployment = 1;

        public ushort SequenceNumber;
        /// <summary>
        /// Holds a BattleOrderVariant as a raw byte, so bytes above 5 match no member.
        /// </summary>
        public byte Variant;
        public byte OrderType;
        public byte Side;
        public ushort FormationMask;
        public byte CommandTeamRole;
        public byte IssuerPlayerId;
        public byte ContextFlags;
        public float PosX1;
        public float PosY1;
        public float PosZ1;
        public float PosX2;
        public float PosY2;
        public float PosZ2;
        public byte TargetFormationClass;
        public ushort TargetHostAgentIndex;
        public ushort TargetNumber;
    }
}
