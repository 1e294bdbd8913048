// Stand-in for the game's API: the default campaign models the modules patch, the explained numbers they
// return, and the clan variables behavior.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.GameComponents
{
    /// <summary>A number with the parts it is made of.</summary>
    public struct ExplainedNumber
    {
        private float _sum;
        private List<(string, float)> _lines;

        public ExplainedNumber(float baseNumber = 0f, bool includeDescriptions = false, TextObject baseText = null)
        {
            BaseNumber = baseNumber;
            _sum = 0f;
            _lines = includeDescriptions ? new List<(string, float)>() : null;
            _lines?.Add((baseText?.ToString() ?? "Base", baseNumber));
        }

        public float BaseNumber { get; private set; }
        public float ResultNumber => BaseNumber + _sum;
        public int RoundedResultNumber => (int)Math.Round(ResultNumber);

        public void Add(float value, TextObject description = null, TextObject variable = null)
        {
            if (value == 0f) return;
            _sum += value;
            _lines?.Add((description?.ToString() ?? "", value));
        }
    }

    /// <summary>Clan gold change: parties' wages against income; the economy is not simulated, so both
    /// come to the values the parties and settlements hold.</summary>
    public class DefaultClanFinanceModel : ClanFinanceModel
    {
        public override ExplainedNumber CalculateClanGoldChange(Clan clan, bool includeDescriptions = false, bool applyWithdrawals = false, bool includeDetails = false)
        {
            var result = new ExplainedNumber(0f, includeDescriptions);
            if (clan == null) return result;
            foreach (MobileParty party in MobileParty.All.Where(p => p.ActualClan == clan).ToList())
            {
                result.Add(AddIncomeFromParty(party, clan, applyWithdrawals));
                result.Add(-AddPartyExpense(party, clan, applyWithdrawals));
            }
            return result;
        }

        private int AddIncomeFromParty(MobileParty party, Clan clan, bool applyWithdrawals) =>
            party.IsCaravan ? CalculateOwnerIncomeFromCaravan(party) : 0;

        private int AddPartyExpense(MobileParty party, Clan clan, bool applyWithdrawals) => Math.Max(0, party.TotalWage);

        public override int CalculateOwnerIncomeFromCaravan(MobileParty caravan) => 0;

        public override int CalculateOwnerIncomeFromWorkshop(Workshop workshop) =>
            workshop == null ? 0 : (int)(Math.Max(0, workshop.ProfitMade) / RevenueSmoothenFraction());

        public int CalculateVillageIncome(Clan clan, Village village) => village?.TradeTaxAccumulated ?? 0;

        public override ExplainedNumber CalculateTownIncomeFromTariffs(Clan clan, Town town, bool applyWithdrawals = false) => new ExplainedNumber(0f);

        public override int CalculateTownIncomeFromProjects(Town town) => 0;
    }

    /// <summary>Hero hit points: a hero counts as wounded at or below a fifth of his maximum.</summary>
    public class DefaultCharacterStatsModel : CharacterStatsModel
    {
        public override int WoundedHitPointLimit(Hero hero) => Math.Max(1, (hero?.MaxHitPoints ?? 100) / 5);

        public override ExplainedNumber MaxHitpoints(CharacterObject character, bool includeDescriptions = false) =>
            new ExplainedNumber(character?.HeroObject?.MaxHitPoints ?? 100, includeDescriptions);
    }

    /// <summary>Party wages: one per regular troop, two per hero other than the leader.</summary>
    public class DefaultPartyWageModel : PartyWageModel
    {
        public override ExplainedNumber GetTotalWage(MobileParty mobileParty, TroopRoster troopRoster, bool includeDescriptions = false)
        {
            var result = new ExplainedNumber(0f, includeDescriptions);
            if (mobileParty == null) return result;
            foreach (TroopRosterElement element in (troopRoster ?? mobileParty.MemberRoster).GetTroopRoster())
            {
                if (element.Character == null || element.Character.HeroObject == mobileParty.LeaderHero) continue;
                result.Add(element.Number * (element.Character.IsHero ? 2 : 1));
            }
            return result;
        }
    }

    /// <summary>Party speed: a fixed speed; the party does not move by itself in the stand-in.</summary>
    public class DefaultPartySpeedCalculatingModel : PartySpeedModel
    {
        public override ExplainedNumber CalculateBaseSpeed(MobileParty mobileParty, bool includeDescriptions = false, int additionalTroopOnFootCount = 0, int additionalTroopOnHorseCount = 0) =>
            new ExplainedNumber(4f, includeDescriptions);

        public override ExplainedNumber CalculateFinalSpeed(MobileParty mobileParty, ExplainedNumber finalSpeed) => finalSpeed;
    }

    /// <summary>Which troops spawn first in a battle: the priority troops, then the rest, each with equal weight.</summary>
    public class DefaultTroopSupplierProbabilityModel : TroopSupplierProbabilityModel
    {
        public override void EnqueueTroopSpawnProbabilitiesAccordingToUnitSpawnPrioritization(MapEventParty battleParty, FlattenedTroopRoster priorityTroops,
            bool includePlayer, int sizeOfSide, bool forcePriorityTroops, List<(FlattenedTroopRosterElement, MapEventParty, float)> priorityList)
        {
            if (battleParty == null || priorityList == null) return;
            var priority = new HashSet<CharacterObject>(priorityTroops?.Troops ?? Enumerable.Empty<CharacterObject>());
            foreach (FlattenedTroopRosterElement element in battleParty.Troops)
            {
                if (element.IsKilled || element.IsWounded || element.IsRouted) continue;
                if (!includePlayer && element.Troop != null && element.Troop.IsPlayerCharacter) continue;
                if (forcePriorityTroops && priority.Count > 0 && !priority.Contains(element.Troop)) continue;
                priorityList.Add((element, battleParty, priority.Contains(element.Troop) ? 2f : 1f));
            }
        }
    }

    /// <summary>The clans' daily variables; nothing is simulated.</summary>
    public class ClanVariablesCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }

        private void DailyTickClan(Clan clan) { }
    }
}
