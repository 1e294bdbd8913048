/*
 * Flat snapshot of one player's hero, party, skills, companions, workshops and clan, stored as
 * scalars and groups of arrays rather than nested types. Each group is a set of arrays sharing a
 * name prefix: party members, prisoners, items, skills, attributes, companions and workshops. The
 * struct does not tie the lengths of a group's arrays together. Any code that matches entries by
 * index has to keep them equal in length.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientPlayerStateDataPacket
    {
        public bool UnsupportedDueToCaptivity;
        public int HeroGold;
        public int HeroCurrentHitPoints;
        public string PartyCurrentSettlementId;
        public float PartyPositionX;
        public float PartyPositionY;
        public string[] PartyMemberTroopIds;
        public int[] PartyMemberCounts;
        public int[] PartyMemberWounded;
        /// <summary>
        /// XP values have their own troop id array here, separate from PartyMemberTroopIds.
        /// </summary>
        public string[] PartyMemberXpTroopIds;
        public int[] PartyMemberXp;
        public string[] PartyPrisonerTroopIds;
        public int[] PartyPrisonerCounts;
        public int[] PartyPrisonerWounded;
        public string[] PartyItemIds;
        public int[] PartyItemCounts;
        public string[] PartyItemModifierIds;
        public string[] LiveSkillIds;
        public int[] LiveSkillValues;
        public int[] LiveSkillXpProgress;
        public int[] LiveSkillFocuses;
        public string[] LiveAttributeIds;
        public int[] LiveAttributeValues;
        public int LiveUnspentAttributePoints;
        public int LiveUnspentFocusPoints;
        public string[] LivePerkIds;
        public int LiveHeroLevel;
        public int LiveHeroTotalXp;
        public string LiveBattleEquipmentCode;
        public string LiveCivilianEquipmentCode;
        public string LiveBannerCode;
        public string LiveSpouseHeroId;
        public bool ActiveEncounter;
        public string ActiveEncounterId;
        public bool ActiveMapEvent;
        public string ActiveMapEventId;
        public bool InArmy;
        public string ArmyLeaderPartyId;
        public bool IsPrisoner;
        public string PrisonerPartyId;
        public bool IsFugitive;
        public bool InSiegeOrRaid;
        public string SiegeOrRaidSettlementId;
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
        public bool[] CompanionInMainParty;
        public string[] OwnedWorkshopSettlementIds;
        public int[] OwnedWorkshopIndexes;
        public string[] OwnedWorkshopTypeIds;
        public int[] OwnedWorkshopCapitals;
        /// <summary>
        /// PlayerClanStateCaptured travels beside the clan fields. When it is false those fields
        /// still hold their defaults (null id, zeros, false), and a reader cannot tell these from
        /// real zero values without the flag.
        /// </summary>
        public bool PlayerClanStateCaptured;
        public string PlayerClanKingdomId;
        public bool PlayerClanIsUnderMercenaryService;
        public int PlayerClanMercenaryAwardMultiplier;
        public float PlayerClanRenown;
        public int PlayerClanTier;
        public float PlayerClanInfluence;
        public float PlayerClanCurrentTotalStrength;
        /// <summary>
        /// Two of these fields are doubles named in hours and the third is a float named in days,
        /// so their units and precision differ.
        /// </summary>
        public double PlayerClanShouldStayInKingdomUntilHours;
        public double PlayerClanLastFactionChangeTimeHours;
        public float PlayerClanMercenaryServiceNextRenewalDay;
    }
}
