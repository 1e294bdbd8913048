/*
 * Harmony prefixes on four hideout menu condition callbacks (sneak in, assault, send troops, wait
 * until nightfall) force each condition to false whenever the shared helper reports suppression,
 * which hides those options. The helper reports suppression only when a co-op session is ready,
 * the current settlement has a hideout, the menu behavior instance exists, and that behavior says
 * both players are at this settlement. If any check fails, the vanilla condition runs unchanged.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Hides the hideout menu options while both co-op players are present at the hideout.
    /// </summary>
    internal static class HideoutClientMenuOptionSuppressionHelper
    {
        public static bool ShouldSuppress()
        {
            // Each early false return means "do not suppress", so outside a ready session or away
            // from a hideout the vanilla menu conditions decide as usual.
            if (!CoopSession.IsSessionReady) return false;
            Settlement settlement = Settlement.CurrentSettlement;
            if (settlement?.Hideout == null) return false;
            HideoutCoopMenuBehavior behavior = HideoutCoopMenuBehavior.Instance;
            if (behavior == null) return false;
            return behavior.BothPresentAt(settlement);
        }
    }

    [HarmonyPatch(typeof(HideoutCampaignBehavior), "game_menu_hideout_sneak_in_on_condition")]
    internal static class HideoutClientSneakInSuppressionPatch
    {
        private static bool Prefix(MenuCallbackArgs args, ref bool __result)
        {
            if (!HideoutClientMenuOptionSuppressionHelper.ShouldSuppress()) return true;
            // Setting __result to false and returning false skips the vanilla condition, so the
            // menu treats the option as unavailable; the same pattern repeats in the three patches
            // below.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HideoutCampaignBehavior), "game_menu_assault_hideout_parties_on_condition")]
    internal static class HideoutClientAssaultSuppressionPatch
    {
        private static bool Prefix(MenuCallbackArgs args, ref bool __result)
        {
            if (!HideoutClientMenuOptionSuppressionHelper.ShouldSuppress()) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HideoutCampaignBehavior), "game_menu_send_troops_hideout_on_condition")]
    internal static class HideoutClientSendTroopsSuppressionPatch
    {
        private static bool Prefix(MenuCallbackArgs args, ref bool __result)
        {
            if (!HideoutClientMenuOptionSuppressionHelper.ShouldSuppress()) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HideoutCampaignBehavior), "game_menu_wait_until_nightfall_on_condition")]
    internal static class HideoutClientWaitSuppressionPatch
    {
        private static bool Prefix(MenuCallbackArgs args, ref bool __result)
        {
            if (!HideoutClientMenuOptionSuppressionHelper.ShouldSuppress()) return true;
            __result = false;
            return false;
        }
    }
}
