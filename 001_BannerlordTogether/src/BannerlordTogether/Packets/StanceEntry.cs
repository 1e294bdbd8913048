/*
 * War or peace between two factions by string id, with a daily tribute from the first to the
 * second and an installment count.
 */
namespace BannerlordTogether.Packets
{
    public struct StanceEntry
    {
        public string Faction1StringId;
        public string Faction2StringId;
        public bool IsAtWar;
        public int DailyTributeFrom1To2;
        public int DailyTributeInstallments;
    }
}
