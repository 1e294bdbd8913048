// Stand-in for the game's API: the caravan conversation behavior and the conversation sentence state.
namespace TaleWorlds.CampaignSystem.LogEntries
{
    /// <summary>The magistrate's conversation to form a caravan.</summary>
    public class CaravanConversationsCampaignBehavior : CampaignBehaviorBase
    {
        private int _selectedCaravanType;

        /// <summary>The player accepts forming the selected caravan; caravans are formed by the action code,
        /// so nothing more is done here.</summary>
        private void conversation_magistrate_form_a_caravan_accept_on_consequence()
        {
            _selectedCaravanType = 0;
        }
    }

    /// <summary>The state of the conversation's sentences.</summary>
    public static class ConversationSentence
    {
        /// <summary>The object the current repeated sentence is about.</summary>
        public static object SelectedRepeatObject { get; set; }
    }
}
