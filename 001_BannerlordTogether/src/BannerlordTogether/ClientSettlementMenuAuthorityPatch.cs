/*
 * Hooks the native settlement-leave and village stop-waiting menu consequences with first-priority
 * Harmony prefixes that hand the decision to SettlementMenuGuard; a false return skips the native
 * consequence.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameMenus;

namespace BannerlordTogether
{
    [HarmonyPatch(
        typeof(PlayerTownVisitCampaignBehavior),
        "game_menu_settlement_leave_on_consequence")]
    internal static class ClientSettlementMenuLeavePatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(MenuCallbackArgs args)
        {
            // On a host, or outside an active session, the guard returns true, so the native leave
            // runs unchanged.
            return Authority.SettlementMenuGuard.OnLeaveSettlementConsequence(args);
        }
    }

    [HarmonyPatch(
        typeof(PlayerTownVisitCampaignBehavior),
        "game_menu_stop_waiting_at_village_on_consequence")]
    internal static class ClientVillageStopWaitingPatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(MenuCallbackArgs args)
        {
            return Authority.SettlementMenuGuard.OnStopWaitingAtVillage(args);
        }
    }
}
