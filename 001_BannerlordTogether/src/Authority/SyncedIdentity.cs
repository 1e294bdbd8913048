/*
 * Holds one side's snapshot identity: a side, four strings and a ChannelKind. The parameter names
 * differ from the fields; SyncSnapshotFactory.ToIdentity passes hero id, party id, PartyKey and
 * DisplayKey in that order. Nulls become empty strings.
 */
namespace Authority;

internal readonly struct SyncedIdentity
{
    private readonly LayerKind scope;
    private readonly string primaryId;
    private readonly string primaryName;
    private readonly string secondaryId;
    private readonly string secondaryName;
    private readonly ChannelKind source;

    public SyncedIdentity(LayerKind role, string localClanId, string localFactionId, string remoteClanId, string remoteFactionId, ChannelKind localCampaignClanId)
    {
        scope = role;
        primaryId = localClanId ?? "";
        primaryName = localFactionId ?? "";
        secondaryId = remoteClanId ?? "";
        secondaryName = remoteFactionId ?? "";
        source = localCampaignClanId;
    }

    public LayerKind Scope()
    {
        return scope;
    }

    public string PrimaryId()
    {
        return primaryId;
    }

    public string PrimaryName()
    {
        return primaryName;
    }

    public string SecondaryId()
    {
        return secondaryId;
    }

    public string SecondaryName()
    {
        return secondaryName;
    }

    public ChannelKind Source()
    {
        return source;
    }

    /// <summary>
    /// True when the side is not Value0 or when the primary id or secondary name is non-blank; the
    /// primary name and secondary id are not checked.
    /// </summary>
    public bool HasIdentity()
    {
        return Scope() != LayerKind.Value0 || !string.IsNullOrWhiteSpace(PrimaryId()) || !string.IsNullOrWhiteSpace(SecondaryName());
    }
}
