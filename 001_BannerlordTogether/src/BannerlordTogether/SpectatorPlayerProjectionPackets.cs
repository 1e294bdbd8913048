/*
 * Five packets describe a player's party for a spectator: movement, hero looks, composition, stats
 * and despawn. Each opens with the same four fields, SourceKey, SourceKind, a uint SequenceNumber
 * and SourcePartyId. After that header, four of them repeat another struct field for field, so a
 * field added to one of those pairs must be added to its mirror by hand.
 */
namespace BannerlordTogether;

public enum SpectatorProjectionSourceKind : byte
{
    /// <summary>
    /// Host is 0, so a packet left at default values reports a Host source.
    /// </summary>
    Host = 0,
    GameplayClient = 1,
}

/// <summary>
/// After the header come WorldSnapshot's fields in the same order, without its PartyId and
/// SequenceNumber.
/// </summary>
public struct SpectatorPlayerProjectionMovementPacket
{
    public string SourceKey;
    public SpectatorProjectionSourceKind SourceKind;
    public uint SequenceNumber;
    public string SourcePartyId;
    public float X;
    public float Y;
    public float MoveTargetX;
    public float MoveTargetY;
    public float BearingX;
    public float BearingY;
    public string Name;
    public int TroopCount;
    public double CampaignTimeHours;
    public bool IsOnHorse;
    public string CurrentSettlementId;
    public bool IsInBattle;
    public float Speed;
    public string ActiveSiegeSettlementId;
    public string ActiveRaidSettlementId;
    public bool ActiveEncounter;
    public bool ActiveMapEvent;
    public bool ActiveMission;
    public bool ActiveConversation;
    public bool MapStateReady;
    public bool IsCaptive;
}

/// <summary>
/// After the header come PlayerHeroDataPacket's fields in the same order, with its PartyId carried
/// as SourcePartyId.
/// </summary>
public struct SpectatorPlayerProjectionHeroDataPacket
{
    public string SourceKey;
    public SpectatorProjectionSourceKind SourceKind;
    public uint SequenceNumber;
    public string SourcePartyId;
    public string BodyPropertiesXml;
    public string CultureId;
    public bool IsFemale;
    public string BannerCode;
    public string BattleEquipmentCode;
    public string CivilianEquipmentCode;
}

/// <summary>
/// After the header come GhostCompositionPacket's fourteen arrays in the same order.
/// </summary>
public struct SpectatorPlayerProjectionCompositionPacket
{
    public string SourceKey;
    public SpectatorProjectionSourceKind SourceKind;
    public uint SequenceNumber;
    public string SourcePartyId;
    public string[] TroopTypeIds;
    public int[] TroopCounts;
    public int[] TroopWounded;
    public string[] CompanionHeroIds;
    public string[] CompanionNames;
    public string[] CompanionFirstNames;
    public string[] CompanionTemplateIds;
    public bool[] CompanionIsFemale;
    public string[] CompanionCultureIds;
    public float[] CompanionAges;
    public string[] CompanionBodyPropertiesXml;
    public string[] CompanionBattleEquipmentCodes;
    public string[] CompanionCivilianEquipmentCodes;
    public int[] CompanionWounded;
}

/// <summary>
/// After the header come GhostHeroStatsPacket's five arrays in the same order.
/// </summary>
public struct SpectatorPlayerProjectionHeroStatsPacket
{
    public string SourceKey;
    public SpectatorProjectionSourceKind SourceKind;
    public uint SequenceNumber;
    public string SourcePartyId;
    public string[] SkillIds;
    public int[] SkillValues;
    public string[] AttributeIds;
    public int[] AttributeValues;
    public string[] PerkIds;
}

/// <summary>
/// Carries only the header and a reason string.
/// </summary>
public struct SpectatorPlayerProjectionDespawnPacket
{
    public string SourceKey;
    public SpectatorProjectionSourceKind SourceKind;
    public uint SequenceNumber;
    public string SourcePartyId;
    public string Reason;
}
