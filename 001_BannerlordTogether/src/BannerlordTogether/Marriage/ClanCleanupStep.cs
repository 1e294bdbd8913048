using System;

namespace BannerlordTogether.Marriage
{
    /// <summary>Cleanups a hero needs before moving into the clan after marriage.</summary>
    [Flags]
    internal enum ClanCleanupStep
    {
        None = 0,
        CompletionPartyCleanupAudit = 1 << 0,
        InfluencePiggyBankRoutingAudit = 1 << 1,
        GovernorCleanupAudit = 1 << 2,
        PartyPrisonerCleanupAudit = 1 << 3,
        // The name the clan repair gives the party step.
        PartyCleanup = CompletionPartyCleanupAudit
    }
}
