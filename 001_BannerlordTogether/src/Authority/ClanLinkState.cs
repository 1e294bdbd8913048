/*
 * Immutable record of how the local and remote clans relate: a status, a clan id, three sides, and
 * a text that SyncSnapshotFactory.BuildClanLink fills with the validation reason. Null strings are
 * stored as empty.
 */
namespace Authority;

internal readonly struct ClanLinkState
{
    private readonly ScopeKind status;
    private readonly string clanId;
    private readonly LayerKind localSide;
    private readonly LayerKind remoteSide;
    private readonly LayerKind resultSide;
    private readonly string clanName;

    public ClanLinkState(ScopeKind bootstrap, string rejectedRemoteClanId, LayerKind localRole, LayerKind remoteRole, LayerKind remoteReceivedRole, string rejectionReason)
    {
        status = bootstrap;
        clanId = rejectedRemoteClanId ?? "";
        localSide = localRole;
        remoteSide = remoteRole;
        resultSide = remoteReceivedRole;
        clanName = rejectionReason ?? "";
    }

    public ScopeKind Status()
    {
        return status;
    }

    /// <summary>
    /// True only for status Value2, which ValidationRules returns for the same logical clan, with a
    /// non-blank clan id.
    /// </summary>
    public bool IsSameClan()
    {
        return Status() == ScopeKind.Value2 && !string.IsNullOrWhiteSpace(ClanId());
    }

    public string ClanId()
    {
        return clanId;
    }

    public LayerKind LocalSide()
    {
        return localSide;
    }

    public LayerKind RemoteSide()
    {
        return remoteSide;
    }

    public LayerKind ResultSide()
    {
        return resultSide;
    }

    public string ClanName()
    {
        return clanName;
    }
}
