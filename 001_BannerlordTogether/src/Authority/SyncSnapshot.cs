/*
 * Bundles one validation pass, all built by SyncSnapshotFactory: the validation result, local and
 * remote identities and bindings, the ghost party list, the last accepted session and the clan
 * link.
 */
namespace Authority;

internal readonly struct SyncSnapshot
{
    private readonly ValidationResult validation;
    private readonly SyncedIdentity localIdentity;
    private readonly SyncedIdentity remoteIdentity;
    private readonly PartyBinding localBinding;
    private readonly PartyBinding remoteBinding;
    private readonly GhostPartyList ghostList;
    private readonly SessionState session;
    private readonly ClanLinkState clanLink;

    public SyncSnapshot(ValidationResult bootstrap, SyncedIdentity localRoleAuthority, SyncedIdentity remoteRoleAuthority, PartyBinding localIdentityDiagnostics, PartyBinding remoteIdentityDiagnostics, GhostPartyList ghostOwnerMetadata, SessionState lastAcceptedBootstrap, ClanLinkState lastRejectedBootstrap)
    {
        validation = bootstrap;
        localIdentity = localRoleAuthority;
        remoteIdentity = remoteRoleAuthority;
        localBinding = localIdentityDiagnostics;
        remoteBinding = remoteIdentityDiagnostics;
        ghostList = ghostOwnerMetadata;
        session = lastAcceptedBootstrap;
        clanLink = lastRejectedBootstrap;
    }

    public ValidationResult Validation()
    {
        return validation;
    }

    public SyncedIdentity LocalIdentity()
    {
        return localIdentity;
    }

    public SyncedIdentity RemoteIdentity()
    {
        return remoteIdentity;
    }

    public PartyBinding LocalBinding()
    {
        return localBinding;
    }

    public PartyBinding RemoteBinding()
    {
        return remoteBinding;
    }

    public GhostPartyList GhostList()
    {
        return ghostList;
    }

    public SessionState Session()
    {
        return session;
    }

    public ClanLinkState ClanLink()
    {
        return clanLink;
    }

    /// <summary>
    /// Joins a subset of the fields with '|'. SecondaryId, Source, both bindings, the session's
    /// LeaderId, and the clan link's remote side, result side and text are left out, so snapshots
    /// that differ only there get equal signatures. The ghost list part carries its own '|'
    /// separators, so splitting the result does not give one value per field.
    /// </summary>
    public string Signature()
    {
        return string.Join("|",
            Validation().Status(), Validation().Reason(),
            LocalIdentity().Scope(), LocalIdentity().PrimaryId(), LocalIdentity().PrimaryName(), LocalIdentity().SecondaryName(),
            RemoteIdentity().Scope(), RemoteIdentity().PrimaryId(), RemoteIdentity().PrimaryName(), RemoteIdentity().SecondaryName(),
            GhostList().Signature(),
            Session().Kind(), Session().Scope(), Session().LeaderName(),
            ClanLink().Status(), ClanLink().ClanId(),
            ClanLink().LocalSide());
    }
}
