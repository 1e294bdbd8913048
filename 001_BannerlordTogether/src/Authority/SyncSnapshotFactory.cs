/*
 * Builds a SyncSnapshot from the local and remote party identities. Validation runs first, and its
 * status picks each side's ChannelKind, decides whether the clan link carries a clan id, and
 * supplies the link's text. An identity flagged unavailable yields default identity and binding
 * values instead of data from its PartyInfo.
 */
using BannerlordTogether;
using System.Collections.Generic;

namespace Authority;

internal static class SyncSnapshotFactory
{
    public static SyncSnapshot Create(bool localClanIdentityAvailable, PartyInfo localIdentity, bool remoteClanIdentityAvailable, PartyInfo remoteIdentity, bool transitionInProgress = false, SessionState? lastAcceptedBootstrap = null)
    {
        // Takes the ghost hero, ghost parties and remote clan id from CoopSession, where
        // CreateWithIds accepts them as arguments.
        return CreateWithIds(localClanIdentityAvailable, localIdentity, remoteClanIdentityAvailable, remoteIdentity, CoopSession.GhostHeroStringId, CoopSession.GhostPartyIds, CoopSession.RemoteClanStringId, transitionInProgress, lastAcceptedBootstrap);
    }

    public static SyncSnapshot CreateWithIds(bool localClanIdentityAvailable, PartyInfo localIdentity, bool remoteClanIdentityAvailable, PartyInfo remoteIdentity, string governorHeroId, IEnumerable<string> ghostPartyIds, string ownerClanId, bool transitionInProgress = false, SessionState? lastAcceptedBootstrap = null)
    {
        ValidationResult bootstrap = Validate(localClanIdentityAvailable, localIdentity, remoteClanIdentityAvailable, remoteIdentity, transitionInProgress);
        // Status Value2, which ValidationRules returns for the same logical clan, gives both sides
        // Value5. Any other status gives the local side Value1 and the remote side Value2.
        ChannelKind localAuthorityCampaignClanId = bootstrap.Status() == ScopeKind.Value2 ? ChannelKind.Value5 : ChannelKind.Value1;
        ChannelKind remoteAuthorityOwnerCampaignClanId = bootstrap.Status() == ScopeKind.Value2 ? ChannelKind.Value5 : ChannelKind.Value2;
        SyncedIdentity localRoleAuthority = localClanIdentityAvailable ? ToIdentity(localIdentity, localAuthorityCampaignClanId) : default;
        SyncedIdentity remoteRoleAuthority = remoteClanIdentityAvailable ? ToIdentity(remoteIdentity, remoteAuthorityOwnerCampaignClanId) : default;
        PartyBinding localIdentityDiagnostics = localClanIdentityAvailable
            ? new PartyBinding(localAuthorityCampaignClanId, localIdentity)
            : default;
        PartyBinding remoteIdentityDiagnostics = remoteClanIdentityAvailable
            ? new PartyBinding(remoteAuthorityOwnerCampaignClanId, remoteIdentity)
            : default;
        return new SyncSnapshot(
            bootstrap,
            localRoleAuthority,
            remoteRoleAuthority,
            localIdentityDiagnostics,
            remoteIdentityDiagnostics,
            new GhostPartyList(governorHeroId, ghostPartyIds, ownerClanId),
            lastAcceptedBootstrap ?? SessionState.CreateDefault(),
            BuildClanLink(
                bootstrap,
                remoteClanIdentityAvailable,
                remoteIdentity,
                localClanIdentityAvailable,
                localIdentity
            ));
    }

    /// <summary>
    /// Missing identities are reported before any clan check, so transitionInProgress matters only
    /// when both are available. With only the remote missing, the result is Value0
    /// remote-identity-missing even during a transition.
    /// </summary>
    private static ValidationResult Validate(bool localClanIdentityAvailable, PartyInfo localIdentity, bool remoteClanIdentityAvailable, PartyInfo remoteIdentity, bool transitionInProgress)
    {
        if (!localClanIdentityAvailable && !remoteClanIdentityAvailable)
        {
            return new ValidationResult(ScopeKind.Value0, "waiting-for-identities");
        }

        if (!localClanIdentityAvailable)
        {
            return new ValidationResult(ScopeKind.Value0, "local-identity-missing");
        }

        if (!remoteClanIdentityAvailable)
        {
            return new ValidationResult(ScopeKind.Value0, "remote-identity-missing");
        }

        return ValidationRules.ValidateClans(localIdentity, remoteIdentity, transitionInProgress);
    }

    /// <summary>
    /// Maps Side to scope, PlayerHeroId to PrimaryId, PlayerPartyId to PrimaryName, PartyKey to
    /// SecondaryId and DisplayKey to SecondaryName.
    /// </summary>
    private static SyncedIdentity ToIdentity(PartyInfo identity, ChannelKind authorityCampaignClanId)
    {
        return new SyncedIdentity(
            identity.Side,
            identity.PlayerHeroId,
            identity.PlayerPartyId,
            identity.PartyKey,
            identity.DisplayKey,
            authorityCampaignClanId);
    }

    /// <summary>
    /// The clan id is the remote DisplayKey, and the result side is Value1, only for status Value2.
    /// Unavailable sides become Value0, and the reason fills the last argument. For example, two
    /// DisplayKeys of clan_a give Value2, clan id clan_a and result side Value1.
    /// </summary>
    private static ClanLinkState BuildClanLink(ValidationResult bootstrap, bool remoteClanIdentityAvailable, PartyInfo remoteIdentity, bool localClanIdentityAvailable, PartyInfo localIdentity)
    {
        string rejectedRemoteClanId = bootstrap.Status() == ScopeKind.Value2 && remoteClanIdentityAvailable
            ? remoteIdentity.DisplayKey
            : "";
        LayerKind remoteReceivedRole = bootstrap.Status() == ScopeKind.Value2
            ? LayerKind.Value1
            : LayerKind.Value0;
        return new ClanLinkState(
            bootstrap.Status(),
            rejectedRemoteClanId,
            localClanIdentityAvailable ? localIdentity.Side : LayerKind.Value0,
            remoteClanIdentityAvailable ? remoteIdentity.Side : LayerKind.Value0,
            remoteReceivedRole,
            bootstrap.Reason());
    }
}
