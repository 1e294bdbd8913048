// Stand-in for the game's API: the campaign's conversation with a character, and whether one is going on.
namespace TaleWorlds.GauntletUI.Data
{
    public class ConversationManager
    {
        public bool IsConversationInProgress { get; set; }
        public bool IsConversationFlowActive { get; set; }

        public void EndConversation()
        {
            IsConversationInProgress = false;
            IsConversationFlowActive = false;
        }
    }
}
