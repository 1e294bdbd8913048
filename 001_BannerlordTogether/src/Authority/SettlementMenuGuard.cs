/*
 * Repairs two settlement menu consequences on a client when the main party's settlement state is
 * missing. Each method returns whether the native consequence should still run. Leaving first
 * looks for a settlement whose kind fits the open menu: the encounter settlement, then the current
 * settlement, then the last visited one. If one is found, the main party enters it and the native
 * leave continues. If none is found, the guard logs, closes the encounter and skips the native
 * step. Stopping a village wait accepts only the village wait menu and a village fallback, then
 * switches to the village menu itself.
 */
using System;

using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace Authority
{
    internal static class SettlementMenuGuard
    {
        private const string LogPrefix = "[CLIENT SETTLEMENT MENU]";

        /// <summary>
        /// Returning true lets the native leave consequence run. Hosts, inactive sessions, and a
        /// main party already in a settlement all pass straight through.
        /// </summary>
        internal static bool OnLeaveSettlementConsequence(MenuCallbackArgs args)
        {
            if (!IsClientSession())
                return true;

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty?.CurrentSettlement != null)
                return true;

            string menuId = GetMenuId(args);
            // A fallback is accepted only if its kind matches the current menu id.
            if (TryFindFallbackSettlement(menuId, true, out Settlement fallback, out string fallbackSource, out string rejected))
            {
                LogRepair("LeaveRepair", menuId, fallback, fallbackSource);
                // Entering the fallback before returning true means the native leave runs with the
                // main party attached to a settlement of the right kind.
                AttachMainParty(mainParty, fallback);
                return true;
            }

            LogFailClosed("LeaveFailClosed", menuId, "no-matching-fallback", rejected);
            // Closes the encounter and returns false, so the native leave never runs without a
            // settlement.
            CloseEncounter();
            return false;
        }

        internal static bool OnStopWaitingAtVillage(MenuCallbackArgs args)
        {
            if (!IsClientSession())
                return true;

            MobileParty mainParty = MobileParty.MainParty;
            string menuId = GetMenuId(args);
            // Any menu other than the village wait menu fails closed immediately.
            if (!string.Equals(menuId, "village_wait_menus", StringComparison.Ordinal))
            {
                LogFailClosed("StopWaitingFailClosed", menuId, "unexpected-menu", "expected=village_wait_menus");
                CloseEncounter();
                return false;
            }

            // If the last visited settlement is a village, the native stop-waiting step is left to
            // run.
            if (mainParty?.LastVisitedSettlement?.IsVillage == true)
                return true;

            if (TryFindFallbackSettlement(menuId, true, out Settlement village, out string fallbackSource, out string rejected)
                && village.IsVillage)
            {
                LogRepair("StopWaitingRepair", menuId, village, fallbackSource);
                AttachMainParty(mainParty, village);
                // Switching to the village menu here stands in for the native step, so false is
                // returned to skip it.
                GameMenu.SwitchToMenu("village");
                return false;
            }

            LogFailClosed("StopWaitingFailClosed", menuId, "no-matching-village-fallback", rejected);
            CloseEncounter();
            return false;
        }

        private static bool IsClientSession()
        {
            return CoopSession.IsClient && CoopSession.IsActive;
        }

        /// <summary>
        /// Tries candidates in a fixed order and returns the first whose kind matches the menu.
        /// Non-null mismatches are added to the rejected list; null candidates are skipped
        /// silently. Example: for menu "town", a village encounter settlement v1, no current
        /// settlement and a last-visited town t1, it returns t1 with source LastVisitedSettlement
        /// and rejected "PlayerEncounter.EncounterSettlement:v1:village:menu=town".
        /// </summary>
        private static bool TryFindFallbackSettlement(
            string menuId,
            bool allowLastVisitedFallback,
            out Settlement fallback,
            out string fallbackSource,
            out string rejected)
        {
            string rejectedCandidates = string.Empty;

            fallback = PlayerEncounter.EncounterSettlement;
            if (AcceptCandidate(menuId, fallback, "PlayerEncounter.EncounterSettlement", ref rejectedCandidates))
            {
                fallbackSource = "PlayerEncounter.EncounterSettlement";
                rejected = rejectedCandidates;
                return true;
            }

            fallback = Settlement.CurrentSettlement;
            if (AcceptCandidate(menuId, fallback, "Settlement.CurrentSettlement", ref rejectedCandidates))
            {
                fallbackSource = "Settlement.CurrentSettlement";
                rejected = rejectedCandidates;
                return true;
            }

            Settlement lastVisitedSettlement = MobileParty.MainParty?.LastVisitedSettlement;
            if (allowLastVisitedFallback
                && AcceptCandidate(menuId, lastVisitedSettlement, "MobileParty.MainParty.LastVisitedSettlement", ref rejectedCandidates))
            {
                fallback = lastVisitedSettlement;
                fallbackSource = "MobileParty.MainParty.LastVisitedSettlement";
                rejected = rejectedCandidates;
                return true;
            }

            fallback = null;
            fallbackSource = "none";
            // On failure, an empty rejected list is reported as "none". On success it may be an
            // empty string.
            rejected = string.IsNullOrWhiteSpace(rejectedCandidates) ? "none" : rejectedCandidates;
            return false;
        }

        private static bool AcceptCandidate(string menuId, Settlement settlement, string source, ref string rejectedCandidates)
        {
            if (settlement == null)
                return false;
            if (MatchesMenu(menuId, settlement))
                return true;

            AppendRejected(ref rejectedCandidates, source, settlement, menuId);
            return false;
        }

        /// <summary>
        /// Both village menus match only villages. Any menu id not listed here matches nothing, so
        /// leaving from such a menu always fails closed unless the main party is already attached.
        /// </summary>
        private static bool MatchesMenu(string menuId, Settlement settlement)
        {
            if (string.Equals(menuId, "village", StringComparison.Ordinal)
                || string.Equals(menuId, "village_wait_menus", StringComparison.Ordinal))
            {
                return settlement.IsVillage;
            }
            if (string.Equals(menuId, "town", StringComparison.Ordinal))
                return settlement.IsTown;
            if (string.Equals(menuId, "castle", StringComparison.Ordinal))
                return settlement.IsCastle;
            return false;
        }

        /// <summary>
        /// Entries are comma-separated, each in the form "source:id:kind:menu=id".
        /// </summary>
        private static void AppendRejected(ref string rejectedCandidates, string source, Settlement settlement, string menuId)
        {
            if (!string.IsNullOrWhiteSpace(rejectedCandidates))
                rejectedCandidates += ",";
            rejectedCandidates += source
                + ":"
                + (settlement.StringId ?? "unknown")
                + ":"
                + DescribeKind(settlement)
                + ":menu="
                + menuId;
        }

        private static string DescribeKind(Settlement settlement)
        {
            if (settlement.IsVillage)
                return "village";
            if (settlement.IsTown)
                return "town";
            if (settlement.IsCastle)
                return "castle";
            return "other";
        }

        private static void AttachMainParty(MobileParty mainParty, Settlement settlement)
        {
            if (mainParty == null)
                return;
            EnterSettlementAction.ApplyForParty(mainParty, settlement);
        }

        private static void CloseEncounter()
        {
            // The waiting flag is cleared before the player encounter is finished.
            if (PlayerEncounter.Current != null)
                PlayerEncounter.Current.IsPlayerWaiting = false;
            PlayerEncounter.Finish(false);
        }

        private static void LogRepair(string action, string menuId, Settlement settlement, string source)
        {
            Diagnostics.DiagnosticLog2.WriteLine(
                "[CLIENT SETTLEMENT MENU] "
                + action
                + " menu="
                + menuId
                + " fallback="
                + (settlement.StringId ?? "unknown")
                + " fallbackSource="
                + source
                + " "
                + DescribeState());
        }

        private static void LogFailClosed(string action, string menuId, string reason, string rejected)
        {
            Diagnostics.DiagnosticLog2.WriteLine(
                "[CLIENT SETTLEMENT MENU] "
                + action
                + " menu="
                + menuId
                + " reason="
                + reason
                + " rejectedCandidates="
                + rejected
                + " "
                + DescribeState());
        }

        private static string DescribeState()
        {
            MobileParty mainParty = MobileParty.MainParty;
            return "mainCurrent="
                + (mainParty?.CurrentSettlement?.StringId ?? "none")
                + " encounterCurrent="
                + (PlayerEncounter.Current != null ? "1" : "0")
                + " encounterSettlement="
                + (PlayerEncounter.EncounterSettlement?.StringId ?? "none")
                + " settlementCurrent="
                + (Settlement.CurrentSettlement?.StringId ?? "none")
                + " lastVisited="
                + (mainParty?.LastVisitedSettlement?.StringId ?? "none")
                + " playerWaiting="
                + (PlayerEncounter.Current?.IsPlayerWaiting == true ? "1" : "0")
                + " activeState="
                + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "null");
        }

        /// <summary>
        /// Reads the menu id from the callback args, then from the campaign's current menu context,
        /// and uses "none" when neither is available.
        /// </summary>
        private static string GetMenuId(MenuCallbackArgs args)
        {
            return args?.MenuContext?.GameMenu?.StringId
                ?? Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId
                ?? "none";
        }
    }
}
