// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Conversation that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Conversation
{
    public class CampaignMapConversation
    {
    }

    public class ConversationCharacterData
    {
    }

    public interface IMission
    {
    }
}
