/*
 * Formation assignments for one side, issued by a player under a ushort sequence number. Each
 * entry maps a host agent index to a formation class byte.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleFormationMembershipPacket
    {
        /// <summary>
        /// The values 1 and 2 are separate bits, so ContextFlags 3 carries both.
        /// </summary>
        public const byte ContextDeployment = 1;
        public const byte ContextBeforeOrder = 2;

        public string BattleId;
        public ushort SequenceNumber;
        public byte IssuerPlayerId;
        public byte Side;
        public byte CommandTeamRole;
        public byte ContextFlags;
        public BattleFormationMembershipEntry[] Entries;
    }

    public struct BattleFormationMembershipEntry
    {
        public ushort HostAgentIndex;

        public byte FormationClass;
    }
}
