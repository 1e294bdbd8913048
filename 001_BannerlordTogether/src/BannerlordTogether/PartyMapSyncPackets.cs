/*
 * A batch numbered by a uint sequence holds per-party map entries: position, move target,
 * settlement, targets and behavior bytes. Each optional value is paired with a Has flag.
 * WorldPartyRemovePacket names a party by its sync id and a byte kind.
 */
namespace BannerlordTogether;

public struct PartyMapSyncBatch
{
    public uint SequenceNumber;
    public PartyMapSyncEntry[] Parties;
}

public struct PartyMapSyncEntry
{
    /// <summary>
    /// A ushort, so keys range from 0 to 65535.
    /// </summary>
    public ushort PartyKey;
    public bool IsIntroductionEntry;
    public bool IsReleaseEntry;
    public bool HasPartyId;
    public ulong WorldPartySyncId;
    public byte WorldPartyKind;
    public string PartyId;
    public string LeaderHeroId;
    public string CaravanOwnerHeroId;
    // Caravans have no owned settlement; this is their trade-route home.
    public string CaravanHomeSettlementId;
    public string VillageStringId;
    // Militia have no owned settlement; this is the walls they man.
    public string MilitiaHomeSettlementId;
    public uint ActivityEpoch;
    public uint CorrectionSequence;
    public float X;
    public float Y;
    /// <summary>
    /// Floats cannot be null, so HasMoveTarget is what tells a missing target apart from a target
    /// at 0,0.
    /// </summary>
    public bool HasMoveTarget;
    public float MoveTargetX;
    public float MoveTargetY;
    public bool HasCurrentSettlement;
    public string CurrentSettlementId;
    public byte DefaultBehavior;
    public byte ShortTermBehavior;
    public bool HasTargetParty;
    public string TargetPartyId;
    public bool TargetPartyIsPlayer;
    public bool HasTargetSettlement;
    public string TargetSettlementId;
}

public struct WorldPartyRemovePacket
{
    public ulong WorldPartySyncId;
    public byte Kind;
}
