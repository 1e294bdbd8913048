/*
 * One troop id with total and wounded counts, used in the war party create request.
 */
namespace BannerlordTogether.Packets
{
    public struct TroopEntry
    {
        public string StringId;
        public int Count;
        public int WoundedCount;
    }
}
