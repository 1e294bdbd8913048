using System;

namespace Spectating
{
    /// <summary>
    /// Tells the spectator's materialized roster proxy parties (siege and field) apart from the
    /// ghost parties that stand for a player. The client proxy party is not a roster proxy.
    /// </summary>
    internal static class GhostPartyChecker
    {
        internal static bool IsCohortProxyPartyStringId(string partyStringId)
        {
            string id = partyStringId ?? "";
            return id.StartsWith(SpectatorBattleController.GhostSpectatorSiegeProxyPrefix, StringComparison.Ordinal)
                || id.StartsWith(SpectatorBattleController.GhostSpectatorFieldProxyPrefix, StringComparison.Ordinal);
        }

        // Other names the callers use for the check above.
        internal static bool PartyHasNoMapId(string partyStringId) => IsCohortProxyPartyStringId(partyStringId);
    }
}
