namespace BannerlordTogether;

/// <summary>
/// The sequence number orders batches from the same sender.
/// </summary>
public struct HostAiEventEvidenceBatch
{
    public uint SequenceNumber;
    public HostAiEventEvidenceEntry[] Entries;
}

public struct HostAiEventEvidenceEntry
{
    public string PartyId;
    public string LeaderHeroId;
    public byte EventType;
    public byte Side;
    public string SettlementId;
    public uint BattleId;
    public float X;
    public float Y;
    /// <summary>
    /// Distances to each player, in the same map units as X and Y.
    /// </summary>
    public float DistanceToHostPlayer;
    public float DistanceToClientPlayer;
}
