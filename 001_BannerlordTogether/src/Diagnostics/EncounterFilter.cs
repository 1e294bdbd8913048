using System.Collections.Generic;

namespace Diagnostics
{
    /// <summary>
    /// Client-side filter for encounter requests: a request is accepted only when its
    /// attacker party is one of the tracked ids. Sally Out requests are always rejected.
    /// </summary>
    internal static class EncounterFilter
    {
        /// <summary>
        /// Rejects a SallyOut request, an empty or null tracked set, or a request with no attacker
        /// id; otherwise it accepts only when the attacker id is in the set.
        /// </summary>
        internal static bool IsAttackerTracked(BannerlordTogether.EncounterRequestPacket request, ISet<string> trackedAttackerIds)
        {
            if (request.Kind == BannerlordTogether.EncounterKind.SallyOut)
            {
                return false;
            }
            if (trackedAttackerIds == null || trackedAttackerIds.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrEmpty(request.AttackerPartyStringId))
            {
                return false;
            }
            return trackedAttackerIds.Contains(request.AttackerPartyStringId);
        }
    }
}
