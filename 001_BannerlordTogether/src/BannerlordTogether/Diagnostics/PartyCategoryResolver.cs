/*
 * Puts a party into one category by checking conditions in priority order; the first true check
 * wins. A controlled or pending party is reported as such even when it is also not a client.
 */
namespace BannerlordTogether.Diagnostics
{
    internal static class PartyCategoryResolver
    {
        internal static PartyCategory Classify(
            bool isNotClient,
            bool isNotValidRemote,
            bool isControlledOrPending,
            double elapsedSeconds,
            double minimumSilenceSeconds)
        {
            if (isControlledOrPending)
                return PartyCategory.MirrorControlled;

            if (isNotClient)
                return PartyCategory.NotClient;

            if (isNotValidRemote)
                return PartyCategory.NotValidRemote;

            // An elapsed time exactly equal to the minimum counts as elapsed.
            if (elapsedSeconds < minimumSilenceSeconds)
                return PartyCategory.SilenceNotElapsed;

            return PartyCategory.HostAuthoritativePresentationClear;
        }
    }
}
