/*
 * Decides how a local and a remote clan relate by comparing the trimmed display keys of two party
 * identities.
 */
using System;

namespace Authority;

internal static class ValidationRules
{
    public static ValidationResult ValidateClans(PartyInfo localIdentity, PartyInfo remoteIdentity, bool transitionInProgress)
    {
        // This is checked first, so a transition reports Value3 even when the clan ids are blank.
        if (transitionInProgress)
        {
            return new ValidationResult(ScopeKind.Value3, "transition-in-progress");
        }

        string localClanId = Normalize(localIdentity.DisplayKey);
        string remoteClanId = Normalize(remoteIdentity.DisplayKey);

        if (string.IsNullOrEmpty(localClanId))
        {
            return new ValidationResult(ScopeKind.Value0, "local-clan-missing");
        }

        if (string.IsNullOrEmpty(remoteClanId))
        {
            return new ValidationResult(ScopeKind.Value0, "remote-clan-missing");
        }

        // The comparison is ordinal and case-sensitive after trimming: " clan_a" and "clan_a "
        // match as Value2, while Clan_A and clan_a give Value1.
        if (string.Equals(localClanId, remoteClanId, StringComparison.Ordinal))
        {
            return new ValidationResult(ScopeKind.Value2, "same-logical-clan");
        }

        return new ValidationResult(ScopeKind.Value1, "different-logical-clans");
    }

    private static string Normalize(string clanId)
    {
        if (!string.IsNullOrWhiteSpace(clanId))
        {
            return clanId.Trim();
        }

        return "";
    }
}
