/*
 * Whole-diplomacy snapshot of kingdoms, pairwise stances, clan memberships, alliances and
 * call-to-war agreements, tagged with a uint sequence number.
 */
namespace BannerlordTogether.Packets
{
    public struct KingdomFullSyncPacket
    {
        public uint SequenceNumber;
        public KingdomEntry[] Kingdoms;
        public StanceEntry[] Stances;
        public ClanKingdomEntry[] ClanMemberships;
        public AllianceEntry[] Alliances;
        public CallToWarAgreementEntry[] CallToWarAgreements;
    }
}
