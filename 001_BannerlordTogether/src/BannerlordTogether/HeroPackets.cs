/*
 * Structs carry a player hero's looks and gear as strings, a ghost party's troops and companions,
 * hero skills, attributes and perks, and a hero's captivity. The ghost structs hold per-item
 * arrays with no count field, and the structs themselves do not tie the array lengths together.
 */
namespace BannerlordTogether;

public struct PlayerHeroDataPacket
{
    public string PartyId;
    public string BodyPropertiesXml;
    public string CultureId;
    public bool IsFemale;
    public string BannerCode;
    public string BattleEquipmentCode;
    public string CivilianEquipmentCode;
}

public struct GhostCompositionPacket
{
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

public struct GhostHeroStatsPacket
{
    public string[] SkillIds;
    public int[] SkillValues;
    public string[] AttributeIds;
    public int[] AttributeValues;
    public string[] PerkIds;
}

public struct HeroCaptivityPacket
{
    public string HeroId;
    public bool IsPrisoner;
    /// <summary>
    /// A struct, so an unset captor is all default fields rather than null.
    /// </summary>
    public BattlePartyRef CaptorParty;
}
