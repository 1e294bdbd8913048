/*
 * Hooks three handlers of the native siege-join game menu to keep battle and siege sync informed.
 * Opening the menu sets the encounter hold and records the opening for both merged active-assault
 * and pre-assault tracking. Choosing to join or leave first releases the hold. Joining then either
 * hands the choice to SiegeSyncBehavior or lets the native consequence run; leaving always runs
 * natively. Each call tolerates a missing behaviour instance.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameMenus;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_join_siege_event_on_init")]
    internal static class PreAssaultSiegeJoinWindowPatch
    {
        private static void Postfix(MenuCallbackArgs args)
        {
            BattleSyncBehavior.Instance?.SyncEncounterHold();
            SiegeSyncBehavior.Instance?.NoteMergedSiegeActiveAssaultJoinMenuOpened("join_siege_event_on_init");
            SiegeSyncBehavior.Instance?.NotePreAssaultSiegeJoinWindowOpened("join_siege_event_on_init");
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_join_siege_event_on_consequence")]
    internal static class PreAssaultSiegeJoinConsequencePatch
    {
        private static bool Prefix(MenuCallbackArgs args)
        {
            // The hold is released before either handler is asked, so it is released even when the
            // native consequence is skipped.
            BattleSyncBehavior.Instance?.ForceReleaseEncounterHold("join_siege_event_on_consequence");
            // The merged active-assault handler is tried first; if it takes the choice, the
            // pre-assault handler is not asked. A missing instance counts as not handled.
            if (SiegeSyncBehavior.Instance?.TryHandleMergedSiegeActiveAssaultJoinMenuConsequence("join_siege_event_on_consequence") ?? false)
                return false;

            // The native consequence runs unless the pre-assault handler returns true.
            return SiegeSyncBehavior.Instance?.TryHandlePreAssaultSiegeJoinMenuConsequence("join_siege_event_on_consequence") != true;
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "break_in_leave_consequence")]
    internal static class PreAssaultSiegeJoinLeavePatch
    {
        /// <summary>
        /// A void prefix, so the native leave consequence always runs after these notes.
        /// </summary>
        private static void Prefix(MenuCallbackArgs args)
        {
            BattleSyncBehavior.Instance?.ForceReleaseEncounterHold("join_siege_event_leave");
            SiegeSyncBehavior.Instance?.NoteMergedSiegeActiveAssaultJoinMenuLeave("join_siege_event_leave");
            SiegeSyncBehavior.Instance?.NotePreAssaultSiegeJoinWindowClosed("join_siege_event_leave");
        }
    }
}
