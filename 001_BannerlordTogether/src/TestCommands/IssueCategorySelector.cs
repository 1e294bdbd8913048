/*
 * Chooses an IssueKind: a null or empty banner gives Unnamed whatever the flag; otherwise
 * Standard, or Tracked when the skip flag is set.
 */
namespace TestCommands
{
    internal static class IssueCategorySelector
    {
        internal static IssueKind SelectIssueKind(string serializedBanner, bool unsupportedBannerSkipped)
        {
            if (string.IsNullOrEmpty(serializedBanner))
                return IssueKind.Unnamed;
            if (!unsupportedBannerSkipped)
                return IssueKind.Standard;
            return IssueKind.Tracked;
        }
    }
}
