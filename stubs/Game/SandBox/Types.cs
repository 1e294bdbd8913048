// Stand-in for the game's API: the sandbox campaign's game managers and the agent component that
// ties an agent to its party.
using System;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem.Load;

namespace SandBox
{
    public class CampaignAgentComponent : AgentComponent
    {
        public CampaignAgentComponent(Agent agent) : base(agent)
        {
        }

        public PartyBase OwnerParty { get; set; }
    }

    /// <summary>Starts a game; the launcher runs the game manager that was asked for.</summary>
    public abstract class MBGameManager
    {
        /// <summary>The game manager of the game being started or played.</summary>
        public static MBGameManager Current { get; set; }

        public static void StartNewGame(MBGameManager gameLoader)
        {
            Current = gameLoader;
        }
    }

    /// <summary>Starts a sandbox campaign: new, or from a loaded save.</summary>
    public class SandBoxGameManager : MBGameManager
    {
        public SandBoxGameManager()
        {
        }

        public SandBoxGameManager(LoadResult loadedGameResult)
        {
            LoadedGameResult = loadedGameResult;
        }

        /// <summary>The launcher calls onNewGameCreated once it has created the new campaign.</summary>
        public SandBoxGameManager(Action onNewGameCreated)
        {
            OnNewGameCreated = onNewGameCreated;
        }

        public LoadResult LoadedGameResult { get; }
        public Action OnNewGameCreated { get; }
    }
}

namespace SandBox.Conversation.MissionLogics
{
    /// <summary>Starts conversations with the agents the player talks to.</summary>
    public class MissionConversationLogic : MissionLogic
    {
        public bool IsStartConversationDisabled { get; private set; }

        public void DisableStartConversation(bool isDisabled)
        {
            IsStartConversationDisabled = isDisabled;
        }
    }
}
