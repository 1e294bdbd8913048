/*
 * Matches names. A missing subject never matches, and a missing expected or actual name counts as
 * a match. Otherwise the actual name must equal the expected or the alternate name, compared by
 * exact, case-sensitive ordinal comparison.
 */
using System;

namespace BannerlordTogether.Diagnostics
{
    internal static class NameMatcher
    {
        internal static bool IsNameMatch(string subject, string expectedName, string actualName, string alternateName)
        {
            if (string.IsNullOrEmpty(subject))
                return false;
            if (string.IsNullOrEmpty(expectedName))
                return true;
            if (string.IsNullOrEmpty(actualName))
                return true;

            return string.Equals(actualName, expectedName, StringComparison.Ordinal)
                || string.Equals(actualName, alternateName, StringComparison.Ordinal);
        }
    }
}
