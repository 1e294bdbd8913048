namespace BannerlordTogether.Diagnostics
{
    internal static class PartyCategoryResolver
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins. A party that is controlled or
        /// pending is StopTracking even when it is also not a client or not a valid remote.
        /// </summary>
        internal static PartyCategory Classify(
            bool isNotClient,
            bool isNotValidRemote,
            bool isControlledOrPending,
            double elapsedSeconds,
            double minimumSilenceSeconds)
        {
            if (isControlledOrPending)
                return PartyCategory.StopTracking;

            if (isNotClient)
                return PartyCategory.ResetElapsed;

            if (isNotValidRemote)
                return PartyCategory.WaitForLoadingHandoff;

            // With elapsed 4.9 and minimum 5.0 this returns WaitForGrace. At exactly 5.0 it
            // falls through to Cancelled.
            if (elapsedSeconds < minimumSilenceSeconds)
                return PartyCategory.WaitForGrace;

            return PartyCategory.Cancelled;
        }
    }
}
