/*
 * A uint-numbered batch holds per-party AI event entries with position and distances to both
 * players. Two computed properties read an entry: whether it names a party, and whether it is a
 * raid attacker, raid defender or other.
 */
namespace BannerlordTogether;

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
    public float DistanceToHostPlayer;
    public float DistanceToClientPlayer;

    /// <summary>
    /// Set only on entries built for an eligible party; a default entry has no party id.
    /// </summary>
    public bool HasPlayerCoopAuthoritatableAiEventEvidence => !string.IsNullOrEmpty(PartyId);

    /// <summary>
    /// Only Raid events are split by side. A Raid entry with Side equal to Attacker gives
    /// RaidAttacker, any other Side byte on a Raid gives RaidDefender, and every non-Raid event is
    /// Other.
    /// </summary>
    public HostAiEventEvidencePartyKind PartyKind =>
        EventType != (byte)MapEvent.BattleTypes.Raid ? HostAiEventEvidencePartyKind.Other
        : Side == (byte)BattleSideEnum.Attacker ? HostAiEventEvidencePartyKind.RaidAttacker
        : HostAiEventEvidencePartyKind.RaidDefender;
}

public enum HostAiEventEvidencePartyKind : byte
{
    Other,
    RaidAttacker,
    RaidDefender
}
