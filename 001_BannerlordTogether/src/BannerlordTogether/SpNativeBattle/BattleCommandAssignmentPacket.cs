/*
 * Command assignment message whose MessageKind is one of three kinds: assignment, ack or replay
 * request. It carries side, role, allowed formations and general and sergeant flags.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleCommandAssignmentPacket
    {
        /// <summary>
        /// KindAssignment is 0, so an unset MessageKind reads as an assignment.
        /// </summary>
        public const byte KindAssignment = 0;
        public const byte KindAck = 1;
        public const byte KindReplayRequest = 2;
        public byte MessageKind;
        public string BattleId;
        public byte PlayerId;

        public byte Side;
        public byte CommandTeamRole;
        /// <summary>
        /// AllowedFormationMask has 16 bits.
        /// </summary>
        public ushort AllowedFormationMask;

        public bool IsArmyCommandMode;

        public bool IsPlayerGeneral;
        public bool IsPlayerSergeant;
    }
}
