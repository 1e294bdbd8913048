// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.LogEntries that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.LogEntries
{
    public class CaravanConversationsCampaignBehavior
    {
    }

    public class ConversationSentence
    {
    }
}
