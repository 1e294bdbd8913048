/*
 * Peace between two factions named by string id, with an int daily tribute from the first to the
 * second, its duration and a detail code.
 */
namespace BannerlordTogether.Packets
{
    public struct PeaceDeclarationPacket
    {
        public string Faction1StringId;
        public string Faction2StringId;
        public int DailyTributeFrom1To2;
        public int DailyTributeDuration;
        public int MakePeaceDetail;
    }
}
