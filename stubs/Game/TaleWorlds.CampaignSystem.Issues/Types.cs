// Stand-in for the game's API: issues (a notable's problem the player may solve) and their quests.
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Issues
{
    /// <summary>A quest given for an issue.</summary>
    public class QuestBase
    {
        public QuestBase(string questId, Hero questGiver)
        {
            StringId = questId;
            QuestGiver = questGiver;
            IsOngoing = true;
        }

        public string StringId { get; private set; }
        public Hero QuestGiver { get; private set; }
        public bool IsOngoing { get; set; }
    }

    /// <summary>A notable's issue.</summary>
    public class IssueBase
    {
        public enum IssueUpdateDetails
        {
            None,
            PlayerStartedIssueQuestClassicSolution,
        }

        public IssueBase(Hero issueOwner)
        {
            IssueOwner = issueOwner;
            IssueSettlement = issueOwner?.CurrentSettlement;
        }

        public Hero IssueOwner { get; private set; }
        public Settlement IssueSettlement { get; set; }
        public QuestBase IssueQuest { get; set; }
        public TextObject Title { get; set; }
        public bool IsSolvingWithQuest => IssueQuest != null && IssueQuest.IsOngoing;
        public bool IsSolvingWithAlternative { get; set; }
        public bool IsSolvingWithLordSolution { get; set; }
        /// <summary>Whether the issue can go on: its owner is alive.</summary>
        public virtual bool IssueStayAliveConditions() => IssueOwner != null && IssueOwner.IsAlive;

        /// <summary>The player takes the issue's quest.</summary>
        public bool StartIssueWithQuest()
        {
            if (IsSolvingWithQuest) return false;
            IssueQuest = new QuestBase(GetType().Name + "_quest", IssueOwner);
            CampaignEventDispatcher.Instance.OnIssueUpdated(this, IssueUpdateDetails.PlayerStartedIssueQuestClassicSolution, Hero.MainHero);
            return true;
        }

        public bool IsOngoingWithoutQuest => !IsSolvingWithQuest && !IsSolvingWithAlternative && !IsSolvingWithLordSolution;
    }
}
