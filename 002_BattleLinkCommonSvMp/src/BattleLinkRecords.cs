using TaleWorlds.Core;

namespace BattleLinkCommonSvMp
{
    /// <summary>
    /// The human player slots of a BattleLink battle; the export names them by the same words
    /// ("Host", "Guest"). Sent in the range 0 to 2.
    /// </summary>
    public enum BattleLinkPlayerSlot
    {
        Host,
        Guest
    }

    /// <summary>Which runtime character a player slot controls, and on which side.</summary>
    public sealed class BattleLinkPlayerAssignment
    {
        public BattleLinkPlayerSlot Slot { get; set; }
        public string RuntimeCharacterId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
        public BattleSideEnum TeamSide { get; set; }
    }

    /// <summary>A character built for one battle from a campaign hero.</summary>
    public sealed class BattleLinkRuntimeCharacter
    {
        public string RuntimeId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
        public string HeroId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string Name { get; set; } = "";
        public string CultureId { get; set; } = "";
        public string BodyPropertiesXml { get; set; } = "";
        public string BattleEquipmentCode { get; set; } = "";
        public bool IsFemale { get; set; }
        public int DefaultFormationGroup { get; set; }
        public uint GuidValue { get; set; }
    }
}
