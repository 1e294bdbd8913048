/*
 * Small integer and clan-mode checks: a size limit with a default of 50, and two tests on
 * ScopeKind values.
 */
using Authority;

namespace BannerlordTogether.Marriage
{
    internal static class MarriageRuleChecks
    {
        internal const int NoneValue = 0;

        /// <summary>
        /// A non-zero portraitSize always gives 50. Otherwise a positive fallback is used as is.
        /// For example, (3, 12) gives 50, (0, 12) gives 12, and (0, -1) gives 50.
        /// </summary>
        internal static int ResolveLimit(int portraitSize, int fallbackSize)
        {
            if (portraitSize != NoneValue)
            {
                return 50;
            }

            return fallbackSize > 0 ? fallbackSize : 50;
        }

        internal static bool IsUnset(ScopeKind activeClanMode)
        {
            return activeClanMode == ScopeKind.Value0
                   || activeClanMode == ScopeKind.Value1;
        }

        internal static bool IsLevelPending(ScopeKind activeClanMode, bool supportingPacketAvailable)
        {
            return activeClanMode == ScopeKind.Value0 && supportingPacketAvailable;
        }
    }
}
