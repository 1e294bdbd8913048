// Stand-in for the game's API: conversations with heroes on the map and in missions.
using TaleWorlds.CampaignSystem.Party;

namespace TaleWorlds.CampaignSystem.Conversation
{
    /// <summary>A mission the campaign opened.</summary>
    public interface IMission
    {
    }

    /// <summary>Who takes part in a conversation.</summary>
    public struct ConversationCharacterData
    {
        public CharacterObject Character;
        public PartyBase Party;
    }

    /// <summary>The conversation going on, if any.</summary>
    public class ConversationManager
    {
        public bool IsConversationInProgress { get; private set; }
        public bool IsConversationFlowActive { get; private set; }
        public ConversationCharacterData PlayerCharacterData { get; private set; }
        public ConversationCharacterData PartnerCharacterData { get; private set; }

        /// <summary>Starts a conversation with the partner; the conversation screens are not shown.</summary>
        public void OpenMapConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
        {
            PlayerCharacterData = playerCharacterData;
            PartnerCharacterData = conversationPartnerData;
            IsConversationInProgress = true;
            IsConversationFlowActive = true;
            Hero.OneToOneConversationHero = conversationPartnerData.Character?.HeroObject;
        }

        public void EndConversation()
        {
            IsConversationInProgress = false;
            IsConversationFlowActive = false;
            Hero.OneToOneConversationHero = null;
            if (Campaign.Current != null) Campaign.Current.CurrentConversationContext = ConversationContext.Default;
        }
    }

    /// <summary>Opens a conversation on the campaign map.</summary>
    public static class CampaignMapConversation
    {
        /// <summary>Starts a conversation with the partner; the conversation screens are not shown.</summary>
        public static void OpenConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
        {
            Campaign.Current?.ConversationManager?.OpenMapConversation(playerCharacterData, conversationPartnerData);
        }
    }
}
