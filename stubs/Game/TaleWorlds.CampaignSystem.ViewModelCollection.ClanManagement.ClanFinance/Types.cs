// Stand-in for the game's API: the clan finance screen's workshop item and the inventory screen's logic.
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance
{
    using Clan = TaleWorlds.CampaignSystem.Clan;

    public class WorkshopPercentageSelectorItemVM : ViewModel
    {
        public WorkshopPercentageSelectorItemVM(float percentage) { Percentage = percentage; }
        public float Percentage { get; private set; }
    }

    /// <summary>A choice among the warehouse percentages.</summary>
    public class WorkshopPercentageSelectorVM : ViewModel
    {
        private readonly Action<WorkshopPercentageSelectorVM> _onChange;
        private int _selectedIndex;

        public WorkshopPercentageSelectorVM(int selectedIndex, Action<WorkshopPercentageSelectorVM> onChange)
        {
            _selectedIndex = selectedIndex;
            _onChange = onChange;
        }

        public MBBindingList<WorkshopPercentageSelectorItemVM> ItemList { get; } = new MBBindingList<WorkshopPercentageSelectorItemVM>();

        /// <summary>A new choice calls the selector's owner back.</summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                _onChange?.Invoke(this);
            }
        }
    }

    /// <summary>A workshop in the clan finance screen: its warehouse use and its sale.</summary>
    public class ClanFinanceWorkshopItemVM : ViewModel
    {
        private readonly Action<ClanFinanceWorkshopItemVM> _onSelection;
        private readonly Action _onRefresh;
        private readonly Action<ClanCardSelectionInfo> _openCardSelectionPopup;

        public ClanFinanceWorkshopItemVM(Workshop workshop, Action<ClanFinanceWorkshopItemVM> onSelection, Action onRefresh, Action<ClanCardSelectionInfo> openCardSelectionPopup)
        {
            Workshop = workshop;
            _onSelection = onSelection;
            _onRefresh = onRefresh;
            _openCardSelectionPopup = openCardSelectionPopup;
            float[] percentages = { 0f, 0.25f, 0.5f, 0.75f, 1f };
            float current = Behavior?.GetStockProductionInWarehouseRatio(workshop) ?? 0f;
            WarehousePercentageSelector = new WorkshopPercentageSelectorVM(Math.Max(0, Array.FindIndex(percentages, p => Math.Abs(p - current) < 0.001f)), OnStoreOutputInWarehousePercentageUpdated);
            foreach (float p in percentages) WarehousePercentageSelector.ItemList.Add(new WorkshopPercentageSelectorItemVM(p));
            ReceiveInputFromWarehouse = Behavior?.IsGettingInputsFromWarehouse(workshop) ?? false;
        }

        private static IWorkshopWarehouseCampaignBehavior Behavior => Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();

        public Workshop Workshop { get; private set; }
        public bool ReceiveInputFromWarehouse { get; private set; }
        public WorkshopPercentageSelectorVM WarehousePercentageSelector { get; }

        public void ExecuteToggleWarehouseUsage()
        {
            ReceiveInputFromWarehouse = !ReceiveInputFromWarehouse;
            Behavior?.SetIsGettingInputsFromWarehouse(Workshop, ReceiveInputFromWarehouse);
        }

        /// <summary>The selector changed: the workshop stores that share of its output.</summary>
        public void OnStoreOutputInWarehousePercentageUpdated(WorkshopPercentageSelectorVM selector)
        {
            int index = selector?.SelectedIndex ?? -1;
            if (index < 0 || index >= WarehousePercentageSelector.ItemList.Count) return;
            Behavior?.SetStockProductionInWarehouseRatio(Workshop, WarehousePercentageSelector.ItemList[index].Percentage);
        }

        /// <summary>The player chose a new production type for the workshop.</summary>
        private void OnManageWorkshopDone(List<object> selectedItems, Action closePopup)
        {
            if (selectedItems?.FirstOrDefault() is WorkshopType type && type != Workshop.WorkshopType)
                ChangeProductionTypeOfWorkshopAction.Apply(Workshop, type);
            closePopup?.Invoke();
            _onRefresh?.Invoke();
        }

        /// <summary>The player sells the workshop to a notable of its town.</summary>
        private void ExecuteSellWorkshop()
        {
            Hero buyer = Workshop.Settlement?.Notables.FirstOrDefault(h => h.IsAlive);
            ChangeOwnerOfWorkshopAction.ApplyByPlayerSelling(Workshop, buyer, Workshop.WorkshopType);
            _onRefresh?.Invoke();
        }
    }

    /// <summary>The logic of the inventory screen: the left and right rosters and the transfer when done.</summary>
    public class InventoryLogic
    {
        private InventoryScreenHelper.InventoryMode _inventoryMode;
        private ItemRoster[] _rosters = { new ItemRoster(), new ItemRoster() };

        public InventoryLogic(InventoryScreenHelper.InventoryMode inventoryMode, ItemRoster leftRoster, ItemRoster rightRoster)
        {
            _inventoryMode = inventoryMode;
            _rosters = new[] { leftRoster ?? new ItemRoster(), rightRoster ?? new ItemRoster() };
        }

        public ItemRoster[] Rosters => _rosters;

        /// <summary>The screen closes with its transfers kept.</summary>
        public bool DoneLogic() => true;
    }
}
