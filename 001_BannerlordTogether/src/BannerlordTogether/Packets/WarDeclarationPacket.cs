/*
 * War declaration between two factions by string id, with an integer detail code.
 */
namespace BannerlordTogether.Packets
{
    public struct WarDeclarationPacket
    {
        public string Faction1StringId;
        public string Faction2StringId;
        public int DeclareWarDetail;
    }
}
