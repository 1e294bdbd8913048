/*
 * Tears down leftover settlement state by finishing the player encounter when a settlement or camp
 * menu is open or the encounter still has a settlement. If finishing throws while such a menu is
 * open, it falls back to leaving menu mode on the map state. Each outcome is logged under the
 * given source tag.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;

namespace Authority
{
    internal static class StaleSettlementCloser
    {
        internal static void CloseStaleSettlementState(string source)
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            bool encounterMenu = IsLocalSettlementCampMenu(menuId);
            bool hasEncounterSettlement = PlayerEncounter.Current != null && PlayerEncounter.EncounterSettlement != null;
            // There is nothing to close when neither a settlement menu nor an encounter settlement
            // is present.
            if (!encounterMenu && !hasEncounterSettlement) return;
            try
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(source + ": closing stale settlement state"
                    + " menu=" + (menuId ?? "null")
                    + " encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "null"));
                PlayerEncounter.Finish(false);
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(source + ": PlayerEncounter.Finish failed"
                    + " menu=" + (menuId ?? "null")
                    + " encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "null")
                    + " ex=" + ex.Message);
                // Without a settlement menu there is no menu to leave, so the failure is only
                // logged.
                if (!encounterMenu) return;
                try
                {
                    // Only a MapState that is showing a menu is exited. Otherwise nothing more
                    // happens and no success line is logged.
                    if (Game.Current?.GameStateManager?.ActiveState is MapState ms && ms.AtMenu)
                    {
                        ms.ExitMenuMode();
                        global::Diagnostics.DiagnosticLog2.WriteLine(source + ": fallback ExitMenuMode succeeded menu=" + (menuId ?? "null"));
                    }
                }
                catch (Exception ex2)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine(source + ": fallback ExitMenuMode failed menu=" + (menuId ?? "null") + " ex=" + ex2.Message);
                }
            }
        }

        private static bool IsLocalSettlementCampMenu(string menuId)
        {
            // Accepts the exact ids plus anything starting with "town_", "castle_" or "village_".
            // Matching is ordinal and case-sensitive, and null or whitespace is rejected.
            if (string.IsNullOrWhiteSpace(menuId)) return false;
            string id = menuId;
            return id == "town" || id == "castle" || id == "village"
                || id == "town_wait_menus" || id == "village_wait_menus"
                || id.StartsWith("town_", StringComparison.Ordinal)
                || id.StartsWith("castle_", StringComparison.Ordinal)
                || id.StartsWith("village_", StringComparison.Ordinal);
        }
    }
}
