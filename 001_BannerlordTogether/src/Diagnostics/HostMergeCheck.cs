/*
 * Decides whether a battle involves the host and returns a reason tag. The host-player flag is
 * checked first, so it wins over a participant match. Participants are matched by ordinal
 * comparison, a null list counts as empty, and an empty host id skips the participant check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Diagnostics
{
    internal static class HostMergeCheck
    {
        internal static bool TryGetHostReason(
            IEnumerable<string> participantIds,
            string hostMainPartyId,
            bool hostPlayerOnMapEvent,
            out string reason)
        {
            if (hostPlayerOnMapEvent)
            {
                reason = "host-player-map-event";
                return true;
            }

            if (!string.IsNullOrEmpty(hostMainPartyId)
                && (participantIds ?? Enumerable.Empty<string>()).Any(partyId =>
                    string.Equals(partyId, hostMainPartyId, StringComparison.Ordinal)))
            {
                reason = "host-main-party-participant";
                return true;
            }

            reason = string.Empty;
            return false;
        }
    }
}
