/*
 * Carries a single notable hero id, which is an empty string rather than null by default.
 */
namespace BannerlordTogether.Packets
{
    public class QuestConflictPacket
    {
        public string NotableHeroId { get; set; } = "";
    }
}
