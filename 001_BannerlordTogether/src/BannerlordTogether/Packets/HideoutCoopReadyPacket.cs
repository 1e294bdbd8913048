/*
 * Ready message for a hideout fight. It lists the chosen troops as two arrays, CharacterStringIds
 * and Counts, and says whether the player hero is included.
 */
namespace BannerlordTogether.Packets
{
    public struct HideoutCoopReadyPacket
    {
        public string SettlementStringId;
        public bool IsAmbush;
        public bool IncludesPlayerHero;
        public string[] CharacterStringIds;
        public int[] Counts;
    }
}
