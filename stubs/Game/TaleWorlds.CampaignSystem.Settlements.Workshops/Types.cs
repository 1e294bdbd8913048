// Stand-in for the game's API: workshops of towns, their types, the workshop behavior and the actions on them.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements.Workshops
{
    /// <summary>A kind of workshop.</summary>
    public class WorkshopType : MBObjectBase
    {
        public WorkshopType() { }
        public WorkshopType(string stringId) : base(stringId) { }

        public TextObject Name { get; set; }
        public bool IsHidden { get; set; }
    }

    /// <summary>A workshop of a town. Its economy is not simulated: capital and profit hold what is set.</summary>
    public class Workshop
    {
        public Workshop(Settlement settlement, string tag)
        {
            Settlement = settlement;
            Tag = tag;
        }

        public Settlement Settlement { get; private set; }
        public string Tag { get; private set; }
        public Hero Owner { get; private set; }
        public WorkshopType WorkshopType { get; private set; }
        public int Capital { get; set; }
        public int InitialCapital { get; set; }
        public int ProfitMade { get; set; }
        public int Expense { get; set; }
        public int Level { get; set; } = 1;

        public void ChangeOwnerOfWorkshop(Hero newOwner, WorkshopType type, int capital)
        {
            Owner = newOwner;
            WorkshopType = type;
            Capital = capital;
            InitialCapital = capital;
        }

        public void ChangeWorkshopProduction(WorkshopType newWorkshopType) { WorkshopType = newWorkshopType; }
    }

    /// <summary>The workshops of the campaign: the player's workshop data and the town warehouses.</summary>
    public class WorkshopsCampaignBehavior : CampaignBehaviorBase, CampaignBehaviors.IWorkshopWarehouseCampaignBehavior
    {
        private class WorkshopData
        {
            public Workshop Workshop;
            public bool IsGettingInputsFromWarehouse;
            public float StockProductionInWarehouseRatio;

            public WorkshopData(Workshop workshop) { Workshop = workshop; }
        }

        private WorkshopData[] _workshopData = Array.Empty<WorkshopData>();
        private KeyValuePair<Settlement, ItemRoster>[] _warehouseRosterPerSettlement = Array.Empty<KeyValuePair<Settlement, ItemRoster>>();

        /// <summary>Every town has its warehouse from the campaign's start.</summary>
        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, starter => AddWarehouses());
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, starter => AddWarehouses());
        }

        private void AddWarehouses()
        {
            foreach (Settlement settlement in Settlement.All.Where(s => s.Town != null)) GetWarehouseRoster(settlement);
        }

        public override void SyncData(IDataStore dataStore) { }

        private WorkshopData GetData(Workshop workshop, bool create)
        {
            WorkshopData data = _workshopData.FirstOrDefault(d => d != null && d.Workshop == workshop);
            if (data == null && create && workshop != null)
            {
                data = new WorkshopData(workshop);
                _workshopData = _workshopData.Concat(new[] { data }).ToArray();
            }
            return data;
        }

        public bool IsGettingInputsFromWarehouse(Workshop workshop) => GetData(workshop, false)?.IsGettingInputsFromWarehouse ?? false;

        public void SetIsGettingInputsFromWarehouse(Workshop workshop, bool isActive)
        {
            WorkshopData data = GetData(workshop, true);
            if (data != null) data.IsGettingInputsFromWarehouse = isActive;
        }

        public float GetStockProductionInWarehouseRatio(Workshop workshop) => GetData(workshop, false)?.StockProductionInWarehouseRatio ?? 0f;

        public void SetStockProductionInWarehouseRatio(Workshop workshop, float percentage)
        {
            WorkshopData data = GetData(workshop, true);
            if (data != null) data.StockProductionInWarehouseRatio = percentage;
        }

        public ItemRoster GetWarehouseRoster(Settlement settlement)
        {
            foreach (KeyValuePair<Settlement, ItemRoster> entry in _warehouseRosterPerSettlement)
                if (entry.Key == settlement) return entry.Value;
            var roster = new ItemRoster();
            _warehouseRosterPerSettlement = _warehouseRosterPerSettlement.Concat(new[] { new KeyValuePair<Settlement, ItemRoster>(settlement, roster) }).ToArray();
            return roster;
        }

        /// <summary>The warehouse items of the workshop's town; no production is simulated, so all of them
        /// count as inputs and the outputs and daily changes are zero.</summary>
        public int GetInputCount(Workshop workshop) => workshop?.Settlement == null ? 0 : GetWarehouseRoster(workshop.Settlement).Sum(e => e.Amount);
        public int GetOutputCount(Workshop workshop) => 0;
        public GameComponents.ExplainedNumber GetInputDailyChange(Workshop workshop) => new GameComponents.ExplainedNumber(0f);
        public GameComponents.ExplainedNumber GetOutputDailyChange(Workshop workshop) => new GameComponents.ExplainedNumber(0f);

        public float GetWarehouseItemRosterWeight(Settlement settlement)
        {
            foreach (KeyValuePair<Settlement, ItemRoster> entry in _warehouseRosterPerSettlement)
                if (entry.Key == settlement) return entry.Value.Sum(e => e.Amount);
            return 0f;
        }

        /// <summary>The daily run of a town's workshops; their production is not simulated.</summary>
        private void DailyTickTown(Town town) { }
    }

    public static class ChangeOwnerOfWorkshopAction
    {
        private static void ApplyInternal(Workshop workshop, Hero newOwner, WorkshopType workshopType, int capital, int cost)
        {
            Hero oldOwner = workshop.Owner;
            workshop.ChangeOwnerOfWorkshop(newOwner, workshopType, capital);
            if (cost > 0 && oldOwner != null) oldOwner.Gold += cost;
            if (cost > 0 && newOwner != null) newOwner.Gold = Math.Max(0, newOwner.Gold - cost);
            CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(workshop, oldOwner);
        }

        public static void ApplyByDeath(Workshop workshop, Hero newOwner) =>
            ApplyInternal(workshop, newOwner, workshop.WorkshopType, Campaign.Current?.Models?.WorkshopModel?.InitialCapital ?? workshop.Capital, 0);

        /// <summary>The buyer pays the player the workshop's price for a notable.</summary>
        public static void ApplyByPlayerSelling(Workshop workshop, Hero newOwner, WorkshopType type) =>
            ApplyInternal(workshop, newOwner, type, Campaign.Current?.Models?.WorkshopModel?.InitialCapital ?? workshop.Capital, Campaign.Current?.Models?.WorkshopModel?.GetCostForNotable(workshop) ?? 0);
    }

    public static class ChangeProductionTypeOfWorkshopAction
    {
        public static void Apply(Workshop workshop, WorkshopType newWorkshopType, bool ignoreCost = false)
        {
            workshop.ChangeWorkshopProduction(newWorkshopType);
            CampaignEventDispatcher.Instance.OnWorkshopTypeChanged(workshop);
        }
    }

    public static class ChangeRulingClanAction
    {
        public static void Apply(Kingdom kingdom, Clan clan)
        {
            if (kingdom == null) return;
            kingdom.RulingClan = clan;
            CampaignEventDispatcher.Instance.OnRulingClanChanged(kingdom, clan);
        }
    }
}
