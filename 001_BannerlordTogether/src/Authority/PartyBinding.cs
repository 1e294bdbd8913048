/*
 * Pairs a party identity with the ChannelKind that SyncSnapshotFactory assigns to it, and passes
 * through the identity's party and display keys.
 */
namespace Authority;

internal readonly struct PartyBinding
{
    private readonly ChannelKind kind;
    private readonly PartyInfo party;

    public PartyBinding(ChannelKind campaignClanId, PartyInfo diagnostics)
    {
        kind = campaignClanId;
        party = diagnostics;
    }

    public ChannelKind Kind()
    {
        return kind;
    }

    public PartyInfo Party()
    {
        return party;
    }

    public string PartyKey()
    {
        return Party().PartyKey;
    }

    public string DisplayKey()
    {
        return Party().DisplayKey;
    }
}
