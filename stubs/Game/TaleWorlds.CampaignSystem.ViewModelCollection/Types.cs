// Stand-in for the game's API: the campaign's issue manager and the UI helper the modules read.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.ViewModelCollection
{
    using Clan = TaleWorlds.CampaignSystem.Clan;

    /// <summary>The issues of the campaign, one per issue owner.</summary>
    public class IssueManager
    {
        private readonly Dictionary<Hero, IssueBase> _issues = new Dictionary<Hero, IssueBase>();

        public IReadOnlyDictionary<Hero, IssueBase> Issues => _issues;

        /// <summary>Registers the issue, gives it to its owner and raises OnNewIssueCreated.</summary>
        public void AddIssue(IssueBase issue)
        {
            if (issue?.IssueOwner == null) return;
            _issues[issue.IssueOwner] = issue;
            issue.IssueOwner.Issue = issue;
            CampaignEventDispatcher.Instance.OnNewIssueCreated(issue);
        }

        /// <summary>The player takes the quest of the owner's issue.</summary>
        public bool StartIssueQuest(Hero issueOwner)
        {
            if (issueOwner == null || !_issues.TryGetValue(issueOwner, out IssueBase issue) || issue.IsSolvingWithQuest) return false;
            issue.IssueQuest = new QuestBase(issue.GetType().Name + "_quest", issueOwner);
            CampaignEventDispatcher.Instance.OnIssueUpdated(issue, IssueBase.IssueUpdateDetails.PlayerStartedIssueQuestClassicSolution, Hero.MainHero);
            return true;
        }

        public int GetNumOfAvailableIssuesInSettlement(Settlement settlement) =>
            _issues.Values.Count(i => i.IsOngoingWithoutQuest && (i.IssueSettlement == settlement || i.IssueOwner?.CurrentSettlement == settlement));
    }

    public static class CampaignUIHelper
    {
        [Flags]
        public enum IssueQuestFlags
        {
            None = 0,
            AvailableIssue = 1,
            ActiveIssue = 2,
        }

        /// <summary>The issue and quest marks to show on a hero.</summary>
        public static List<ValueTuple<IssueQuestFlags, TextObject, TextObject>> GetQuestStateOfHero(Hero queriedHero)
        {
            var result = new List<ValueTuple<IssueQuestFlags, TextObject, TextObject>>();
            IssueBase issue = queriedHero?.Issue;
            if (issue == null) return result;
            IssueQuestFlags flags = issue.IsSolvingWithQuest ? IssueQuestFlags.ActiveIssue : IssueQuestFlags.AvailableIssue;
            result.Add(new ValueTuple<IssueQuestFlags, TextObject, TextObject>(flags, issue.Title, issue.Title));
            return result;
        }
    }
}
