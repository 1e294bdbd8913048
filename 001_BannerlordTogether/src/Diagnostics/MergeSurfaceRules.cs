/*
 * Returns true when forced, or when either candidate is set and not blocked; a blocked first
 * candidate does not prevent the second from qualifying.
 */
namespace Diagnostics
{
    internal static class MergeSurfaceRules
    {
        internal static bool IsMergeSurface(
            bool forced,
            bool firstCandidate,
            bool firstBlocked,
            bool secondCandidate,
            bool secondBlocked)
        {
            if (forced)
                return true;

            if (firstCandidate && !firstBlocked)
                return true;

            if (secondCandidate && !secondBlocked)
                return true;

            return false;
        }
    }
}
