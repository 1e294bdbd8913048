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
        public ConversationCharacterData(CharacterObject character, PartyBase party = null, bool noHorse = false, bool noWeapon = false,
            bool spawnAfterFight = false, bool isCivilianEquipmentRequiredForLeader = false, bool isCivilianEquipmentRequiredForBodyGuardCharacters = false,
            bool noBodyguards = false)
        {
            Character = character;
            Party = party;
            NoHorse = noHorse;
            NoWeapon = noWeapon;
        }

        public CharacterObject Character;
        public PartyBase Party;
        public bool NoHorse;
        public bool NoWeapon;
    }

    /// <summary>Opens a conversation on the campaign map.</summary>
    public static class CampaignMapConversation
    {
        /// <summary>Starts a conversation with the partner; the conversation screens are not shown.</summary>
        public static void OpenConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
        {
            var manager = Campaign.Current?.ConversationManager;
            if (manager == null) return;
            manager.IsConversationInProgress = true;
            manager.IsConversationFlowActive = true;
            Hero.OneToOneConversationHero = conversationPartnerData.Character?.HeroObject;
        }
    }
}
