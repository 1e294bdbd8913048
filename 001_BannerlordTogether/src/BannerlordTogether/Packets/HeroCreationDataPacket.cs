/*
 * Full description of a hero to create: names, sex, culture, body XML, age, equipment and banner
 * codes, clan identity and standing, and unspent points. Attributes use an id array and a value
 * array. Skills use three arrays: ids, values and focuses. The struct does not enforce that these
 * arrays have matching lengths.
 */
namespace BannerlordTogether.Packets
{
    public struct HeroCreationDataPacket
    {
        public string FullName;
        public string ShortName;
        public bool IsFemale;
        public string CultureId;
        public string BodyPropertiesXml;
        public float Age;
        public string BattleEquipmentCode;
        public string CivilianEquipmentCode;
        public string BannerCode;
        public string ClanName;
        public string ClanInformalName;
        public string ClanCultureId;
        public string ClanBannerCode;
        public float ClanRenown;
        public float ClanInfluence;
        public int UnspentAttributePoints;
        public int UnspentFocusPoints;
        public string[] AttributeIds;
        public int[] AttributeValues;
        public string[] SkillIds;
        public int[] SkillValues;
        public int[] SkillFocuses;
    }
}
