/*
 * Connects local workshop warehouse changes to WorkshopCaravanSyncBehavior. Clan-finance toggle
 * and output-ratio edits report a policy change. Closing an inventory in warehouse mode reports a
 * roster change for the settlement that the roster maps to. DailyTickTown is patched twice: a
 * prefix runs workshop data repair before the game's tick, and a postfix afterwards reports one
 * roster change per town where the main hero owns a workshop. The prefix and postfixes catch and
 * log every exception, so sync or repair failures never reach the game's tick or UI.
 */
using System;
using BannerlordTogether;
using Diagnostics;
using Helpers;
using HarmonyLib;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;

namespace BannerlordTogether.Patches;

[HarmonyPatch(typeof(ClanFinanceWorkshopItemVM), nameof(ClanFinanceWorkshopItemVM.ExecuteToggleWarehouseUsage))]
internal static class WorkshopWarehouseInputToggleSyncPatch
{
    /// <summary>
    /// As a postfix it runs after the view model has applied the toggle, so the workshop already
    /// holds the new setting when it is reported. A missing sync instance makes it a no-op.
    /// </summary>
    private static void Postfix(ClanFinanceWorkshopItemVM __instance)
    {
        WorkshopCaravanSyncBehavior.Instance?.NotifyLocalWorkshopWarehousePolicyChanged(
            __instance.Workshop,
            "clan-finance-toggle-input");
    }
}

[HarmonyPatch(
    typeof(ClanFinanceWorkshopItemVM),
    nameof(ClanFinanceWorkshopItemVM.OnStoreOutputInWarehousePercentageUpdated))]
internal static class WorkshopWarehouseOutputRatioSyncPatch
{
    private static void Postfix(ClanFinanceWorkshopItemVM __instance)
    {
        WorkshopCaravanSyncBehavior.Instance?.NotifyLocalWorkshopWarehousePolicyChanged(
            __instance.Workshop,
            "clan-finance-output-ratio");
    }
}

[HarmonyPatch(typeof(WorkshopsCampaignBehavior))]
[HarmonyPatch("DailyTickTown")]
internal static class WorkshopBehaviorDataRepairDailyTickTownPatch
{
    /// <summary>
    /// Repair runs on every town's daily tick with the same reason text; the town argument is not
    /// used.
    /// </summary>
    private static void Prefix(Town town)
    {
        try
        {
            Diagnostics.WorkshopRepair.RepairWorkshops("daily-tick-town");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Workshop("[WORKSHOP REPAIR] daily tick prefix failed ex=" +
                            ex.GetType().Name + ":" + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(InventoryLogic), nameof(InventoryLogic.DoneLogic))]
internal static class WorkshopWarehouseRosterInventoryDonePatch
{
    /// <summary>
    /// Private fields are read by reflection. If either is not found, the ?. reads yield null and
    /// the postfix returns early.
    /// </summary>
    private static readonly FieldInfo? InventoryModeField =
        AccessTools.Field(typeof(InventoryLogic), "_inventoryMode");
    private static readonly FieldInfo? RostersField =
        AccessTools.Field(typeof(InventoryLogic), "_rosters");

    private static void Postfix(InventoryLogic __instance, bool __result)
    {
        try
        {
            // Only a DoneLogic that returned true is synced.
            if (!__result || WorkshopCaravanSyncBehavior.Instance == null) return;

            object? rawMode = InventoryModeField?.GetValue(__instance);
            // A null or non-warehouse mode fails this pattern, so other inventory screens are
            // ignored.
            if (rawMode is not InventoryScreenHelper.InventoryMode mode ||
                mode != InventoryScreenHelper.InventoryMode.Warehouse)
                return;

            ItemRoster[]? rosters = RostersField?.GetValue(__instance) as ItemRoster[];
            // The first roster is treated as the warehouse roster; a null or empty array stops
            // here.
            ItemRoster? roster = rosters != null && rosters.Length > 0 ? rosters[0] : null;
            if (roster == null) return;

            // The roster is mapped back to its settlement, and a miss is logged with the
            // diagnostic from the lookup.
            if (!WorkshopCaravanSyncBehavior.TryFindWarehouseSettlement(
                    roster,
                    out Settlement settlement,
                    out string diagnostic))
            {
                DiagnosticLog2.Workshop($"WarehouseInventoryDone skipped: {diagnostic}");
                return;
            }

            WorkshopCaravanSyncBehavior.Instance.NotifyLocalWorkshopWarehouseRosterChanged(
                settlement,
                "inventory-done");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Workshop($"WarehouseInventoryDone patch error: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(WorkshopsCampaignBehavior))]
[HarmonyPatch("DailyTickTown")]
internal static class WorkshopWarehouseRosterDailyTickTownPatch
{
    /// <summary>
    /// Runs after the game's daily tick, and so after the repair prefix on the same method.
    /// </summary>
    private static void Postfix(Town town)
    {
        try
        {
            if (WorkshopCaravanSyncBehavior.Instance == null ||
                town?.Settlement == null ||
                Hero.MainHero == null)
                return;

            Workshop[]? workshops = town.Workshops;
            if (workshops == null) return;
            // Stops at the first workshop owned by the main hero, so a town with several owned
            // workshops sends a single notification. Example: with three workshops and the hero
            // owning the one at index 1, there is one call and then a return.
            for (int i = 0; i < workshops.Length; i++)
            {
                if (workshops[i]?.Owner != Hero.MainHero) continue;
                WorkshopCaravanSyncBehavior.Instance.NotifyLocalWorkshopWarehouseRosterChanged(
                    town.Settlement,
                    "daily-tick-town");
                return;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Workshop($"WarehouseDailyTickTown patch error: {ex.Message}");
        }
    }
}
