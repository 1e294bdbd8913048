// Stand-in for the game's API: the campaign's models, read through Campaign.Current.Models. Each gives
// a plain fixed answer; no economy or simulation is rebuilt. The launcher may set other models.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    using SiegeEvent = TaleWorlds.CampaignSystem.Siege.SiegeEvent;
    using SiegeEngineType = TaleWorlds.CampaignSystem.Siege.SiegeEngineType;

    /// <summary>The models of the running campaign.</summary>
    public class GameModels
    {
        public ClanFinanceModel ClanFinanceModel { get; set; } = new DefaultClanFinanceModel();
        public CharacterStatsModel CharacterStatsModel { get; set; } = new DefaultCharacterStatsModel();
        public PartyWageModel PartyWageModel { get; set; } = new DefaultPartyWageModel();
        public WorkshopModel WorkshopModel { get; set; } = new WorkshopModel();
        public SiegeLordsHallFightModel SiegeLordsHallFightModel { get; set; } = new SiegeLordsHallFightModel();
        public MapWeatherModel MapWeatherModel { get; set; } = new MapWeatherModel();
        public SettlementPatrolModel SettlementPatrolModel { get; set; } = new SettlementPatrolModel();
        public HideoutModel HideoutModel { get; set; } = new HideoutModel();
        public EncounterModel EncounterModel { get; set; } = new EncounterModel();
        public CharacterDevelopmentModel CharacterDevelopmentModel { get; set; } = new CharacterDevelopmentModel();
        public SettlementTaxModel SettlementTaxModel { get; set; } = new SettlementTaxModel();
        public SceneModel SceneModel { get; set; } = new SceneModel();
        public PartyTrainingModel PartyTrainingModel { get; set; } = new PartyTrainingModel();
        public MinorFactionsModel MinorFactionsModel { get; set; } = new MinorFactionsModel();
        public MarriageModel MarriageModel { get; set; } = new MarriageModel();
        public MapVisibilityModel MapVisibilityModel { get; set; } = new MapVisibilityModel();
        public DiplomacyModel DiplomacyModel { get; set; } = new DiplomacyModel();
        public ClanTierModel ClanTierModel { get; set; } = new ClanTierModel();
        public CaravanModel CaravanModel { get; set; } = new CaravanModel();
        public BattleRewardModel BattleRewardModel { get; set; } = new BattleRewardModel();
        public BanditDensityModel BanditDensityModel { get; set; } = new BanditDensityModel();
        public SiegeEventModel SiegeEventModel { get; set; } = new SiegeEventModel();
        public EncounterGameMenuModel EncounterGameMenuModel { get; set; } = new EncounterGameMenuModel();
        public DifficultyModel DifficultyModel { get; set; } = new DifficultyModel();
    }

    public abstract class ClanFinanceModel
    {
        public virtual int PartyGoldLowerThreshold => 5000;
        public virtual float RevenueSmoothenFraction() => 1f;
        public abstract ExplainedNumber CalculateClanGoldChange(Clan clan, bool includeDescriptions = false, bool applyWithdrawals = false, bool includeDetails = false);
        public abstract int CalculateOwnerIncomeFromCaravan(MobileParty caravan);
        public abstract int CalculateOwnerIncomeFromWorkshop(Workshop workshop);
        public abstract ExplainedNumber CalculateTownIncomeFromTariffs(Clan clan, Town town, bool applyWithdrawals = false);
        public abstract int CalculateTownIncomeFromProjects(Town town);
    }

    public abstract class CharacterStatsModel
    {
        public abstract int WoundedHitPointLimit(Hero hero);
        public abstract ExplainedNumber MaxHitpoints(CharacterObject character, bool includeDescriptions = false);
    }

    public abstract class PartyWageModel
    {
        public abstract ExplainedNumber GetTotalWage(MobileParty mobileParty, TroopRoster troopRoster, bool includeDescriptions = false);
    }

    public abstract class PartySpeedModel
    {
        public abstract ExplainedNumber CalculateBaseSpeed(MobileParty mobileParty, bool includeDescriptions = false, int additionalTroopOnFootCount = 0, int additionalTroopOnHorseCount = 0);
        public abstract ExplainedNumber CalculateFinalSpeed(MobileParty mobileParty, ExplainedNumber finalSpeed);
    }

    public abstract class TroopSupplierProbabilityModel
    {
        public abstract void EnqueueTroopSpawnProbabilitiesAccordingToUnitSpawnPrioritization(MapEventParty battleParty, FlattenedTroopRoster priorityTroops,
            bool includePlayer, int sizeOfSide, bool forcePriorityTroops, List<(FlattenedTroopRosterElement, MapEventParty, float)> priorityList);
    }

    public class WorkshopModel
    {
        public virtual int InitialCapital => 10000;
        public virtual int MaximumWorkshopsPlayerCanHave => 4;
        public virtual int GetCostForNotable(Workshop workshop) => InitialCapital;
    }

    public class SiegeLordsHallFightModel
    {
        public virtual int MaxAttackerSideTroopCount => 20;
        public virtual int MaxDefenderSideTroopCount => 20;
        public virtual float AttackerDefenderTroopCountRatio => 1f;

        /// <summary>The side's healthy troops, heroes first, up to the count.</summary>
        public virtual FlattenedTroopRoster GetPriorityListForLordsHallFightMission(MapEvent playerMapEvent, BattleSideEnum side, int troopCount)
        {
            var roster = new FlattenedTroopRoster(troopCount);
            MapEventSide mapEventSide = playerMapEvent?.GetMapEventSide(side);
            if (mapEventSide == null) return roster;
            IEnumerable<CharacterObject> troops = mapEventSide.Parties.SelectMany(p => p.Party.MemberRoster.GetTroopRoster()
                .SelectMany(e => Enumerable.Repeat(e.Character, Math.Max(0, e.Number - e.WoundedNumber))));
            roster.Add(troops.OrderByDescending(c => c.IsHero).Take(troopCount));
            return roster;
        }
    }

    public class MapWeatherModel
    {
        public virtual AtmosphereInfo GetAtmosphereModel(CampaignVec2 position) => new AtmosphereInfo();
    }

    public class SettlementPatrolModel
    {
        public virtual PartyTemplateObject GetPartyTemplateForPatrolParty(Settlement settlement, bool naval) => settlement?.Culture?.DefaultPartyTemplate;
    }

    public class HideoutModel
    {
        public virtual int CanAttackHideoutStartTime => 18;
        public virtual int CanAttackHideoutEndTime => 6;
        public virtual CampaignTime HideoutHiddenDuration => CampaignTime.Days(1f);
    }

    public class EncounterModel
    {
        public virtual float GetEncounterJoiningRadius => 3f;
        public virtual Hero GetLeaderOfSiegeEvent(SiegeEvent siegeEvent, BattleSideEnum side) =>
            side == BattleSideEnum.Attacker ? siegeEvent?.BesiegerCamp?.LeaderParty?.LeaderHero : siegeEvent?.BesiegedSettlement?.Owner;
    }

    public class CharacterDevelopmentModel
    {
        public virtual int SkillsRequiredForLevel(int level) => level <= 1 ? 0 : 1000 * (level - 1) * level / 2;
        public virtual int GetXpRequiredForSkillLevel(int skillLevel) => skillLevel <= 0 ? 0 : 25 * skillLevel * (skillLevel + 1);
        public virtual int GetMaxSkillPoint() => GetXpRequiredForSkillLevel(330);
    }

    public class SettlementTaxModel
    {
        public virtual ExplainedNumber CalculateTownTax(Town town, bool includeDescriptions = false) => new ExplainedNumber(0f, includeDescriptions);
    }

    public class SceneModel
    {
        public virtual string GetBattleSceneForMapPatch(MapPatchData mapPatch, bool isNavalEncounter) => "battle_terrain_" + mapPatch.sceneIndex;
    }

    public class PartyTrainingModel
    {
        public virtual int GenerateSharedXp(CharacterObject troop, int xp, MobileParty mobileParty) => Math.Max(0, xp / 2);
    }

    public class MinorFactionsModel
    {
        public virtual int GetMercenaryAwardFactorToJoinKingdom(Clan mercenaryClan, Kingdom kingdom, bool neededMaximumFactor = false) => 50;
    }

    public class MarriageModel
    {
        public virtual bool IsCoupleSuitableForMarriage(Hero firstHero, Hero secondHero) =>
            firstHero != null && secondHero != null && firstHero.IsFemale != secondHero.IsFemale && firstHero.Spouse == null && secondHero.Spouse == null
            && firstHero.IsAlive && secondHero.IsAlive && !firstHero.IsChild && !secondHero.IsChild;

        public virtual int GetEffectiveRelationIncrease(Hero firstHero, Hero secondHero) => 20;

        /// <summary>The clan the couple lives in: the player's, else the clan of whichever of them leads one, else the man's.</summary>
        public virtual Clan GetClanAfterMarriage(Hero firstHero, Hero secondHero)
        {
            if (firstHero == Hero.MainHero) return firstHero.Clan;
            if (secondHero == Hero.MainHero) return secondHero.Clan;
            if (firstHero.IsClanLeader) return firstHero.Clan;
            if (secondHero.IsClanLeader) return secondHero.Clan;
            return firstHero.IsFemale ? secondHero.Clan : firstHero.Clan;
        }
    }

    public class MapVisibilityModel
    {
        public virtual float GetPartySpottingDifficulty(MobileParty spottingParty, MobileParty party) => 1f;
    }

    public class DiplomacyModel
    {
        public virtual bool IsAtConstantWar(IFaction faction1, IFaction faction2) =>
            faction1?.GetStanceWith(faction2)?.IsAtConstantWar ?? false;
    }

    public class ClanTierModel
    {
        public virtual int MaxClanTier => 6;
        public virtual int GetRequiredRenownForTier(int tier) => tier <= 0 ? 0 : 50 * tier * tier;
        public virtual int GetPartyLimitForTier(Clan clan, int clanTierToCheck) => clanTierToCheck < 3 ? 1 : clanTierToCheck - 1;
    }

    public class CaravanModel
    {
        public virtual int GetCaravanFormingCost(bool largeCaravan, bool navalCaravan) => largeCaravan ? 22500 : 15000;
    }

    public class BattleRewardModel
    {
        public virtual int CalculatePlunderedGoldAmountFromDefeatedParty(PartyBase defeatedParty) => 0;
        public virtual float GetExpectedLootedItemValueFromCasualty(Hero winnerPartyLeaderHero, CharacterObject casualtyCharacter) => 0f;
        public virtual EquipmentElement GetLootedItemFromTroop(CharacterObject character, float targetValue) => default(EquipmentElement);
    }

    public class BanditDensityModel
    {
        public virtual int NumberOfMinimumBanditTroopsInHideoutMission => 10;
        public virtual int NumberOfMaximumTroopCountForFirstFightInHideout => 10;
        public virtual int NumberOfMaximumTroopCountForBossFightInHideout => 1;

        public virtual int GetMinimumTroopCountForHideoutMission(MobileParty party, bool isAssault) => 1;

        /// <summary>The most troops the party may take into the hideout: all its healthy men for an assault.</summary>
        public virtual int GetMaximumTroopCountForHideoutMission(MobileParty party, bool isAssault) =>
            isAssault ? Math.Max(1, party?.MemberRoster.TotalHealthyCount ?? 1) : NumberOfMaximumTroopCountForFirstFightInHideout;
    }

    public class EncounterGameMenuModel
    {
        /// <summary>The menu for the player's state: the encounter's, else the settlement's he is in.</summary>
        public virtual string GetGenericStateMenu()
        {
            if (Encounters.PlayerEncounter.Current != null && (Encounters.PlayerEncounter.Battle != null || Encounters.PlayerEncounter.EncounteredBattle != null))
                return "encounter";
            Settlement settlement = MobileParty.MainParty?.CurrentSettlement;
            if (settlement == null) return null;
            if (settlement.IsTown) return "town";
            if (settlement.IsCastle) return "castle";
            if (settlement.IsVillage) return "village";
            if (settlement.IsHideout) return "hideout_place";
            return null;
        }
    }

    public class DifficultyModel
    {
        public virtual float GetPlayerTroopsReceivedDamageMultiplier() => 1f;
    }

    public class SiegeEventModel
    {
        public virtual float GetSiegeEngineHitPoints(SiegeEvent siegeEvent, SiegeEngineType siegeEngine, BattleSideEnum battleSide) => siegeEngine?.BaseHitPoints ?? 1f;
    }
}
