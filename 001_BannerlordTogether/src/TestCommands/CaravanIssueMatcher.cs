/*
 * Recognizes the caravan-ambush and escort-merchant-caravan issue and quest types by comparing
 * type names as strings, not by referring to the types themselves. The issue, Type and raw-name
 * entry points all reach one private check, which tries four name pairs in turn.
 */
using System;

namespace TestCommands
{
    internal static class CaravanIssueMatcher
    {
        private const string CaravanIssueTypeName =
            "TaleWorlds.CampaignSystem.Issues.CaravanAmbushIssueBehavior+CaravanAmbushIssue";
        private const string CaravanIssueQuestTypeName =
            "TaleWorlds.CampaignSystem.Issues.CaravanAmbushIssueBehavior+CaravanAmbushIssueQuest";
        private const string MerchantTransferIssueTypeName =
            "TaleWorlds.CampaignSystem.Issues.EscortMerchantCaravanIssueBehavior+EscortMerchantCaravanIssue";
        private const string MerchantTransferIssueQuestTypeName =
            "TaleWorlds.CampaignSystem.Issues.EscortMerchantCaravanIssueBehavior+EscortMerchantCaravanIssueQuest";

        public static bool IsCaravanIssue(TaleWorlds.CampaignSystem.Issues.IssueBase issue)
        {
            // A null issue is never a match; otherwise the runtime type of the issue decides.
            return issue != null && IsCaravanIssueType(issue.GetType());
        }

        public static bool IsCaravanIssueType(Type type)
        {
            return type != null && IsCaravanIssue(type.FullName, type.Name);
        }

        public static bool IsCaravanIssueName(string typeName)
        {
            // The one string is passed as both the full name and the short name, so either
            // "CaravanAmbushIssue" or the full nested name with the "+" separator matches.
            return IsCaravanIssue(typeName, typeName);
        }

        private static bool IsCaravanIssue(string fullName, string name)
        {
            // Each pair matches on the full name or on the short name alone, so a type with a
            // listed short name in any namespace also counts, e.g. a type named
            // CaravanAmbushIssueQuest matches the second pair.
            return NameMatches(fullName, name, CaravanIssueTypeName, "CaravanAmbushIssue")
                || NameMatches(fullName, name, CaravanIssueQuestTypeName, "CaravanAmbushIssueQuest")
                || NameMatches(fullName, name, MerchantTransferIssueTypeName, "EscortMerchantCaravanIssue")
                || NameMatches(fullName, name, MerchantTransferIssueQuestTypeName, "EscortMerchantCaravanIssueQuest");
        }

        private static bool NameMatches(string fullName, string name,
            string expectedFullName, string expectedName)
        {
            // Ordinal, case-sensitive comparison; a null name never equals the non-null expected
            // names.
            return string.Equals(fullName, expectedFullName, StringComparison.Ordinal)
                || string.Equals(name, expectedName, StringComparison.Ordinal);
        }
    }
}
