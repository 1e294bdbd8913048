/*
 * Works out whether the player's current game menu belongs to a siege and which fortified
 * settlement it concerns. Menu ids are matched exactly against two fixed lists, one of siege menus
 * and one of settlement-taken menus. A hit leads to FindCurrentSettlement, which picks the first
 * fortification among the main party's and the encounter's settlement references. Taken menus only
 * need that settlement to be a fortification, while other siege menus also need a siege under way.
 * Settlements are compared by reference or by StringId.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;

namespace BannerlordTogether.Diagnostics
{
    internal static class SiegeContext
    {
        internal static bool IsPlayerBesiegedSettlement(Settlement fortification)
        {
            if (fortification == null)
                return false;

            // Any of the three places that record the player's siege target is enough; a null main
            // party makes the first two lookups null.
            return SameSettlement(MobileParty.MainParty?.BesiegedSettlement, fortification)
                || SameSettlement(MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement, fortification)
                || SameSettlement(PlayerSiege.BesiegedSettlement, fortification);
        }

        internal static bool TryResolveSiegeSettlement(string menuId, out Settlement settlement)
        {
            settlement = null;
            if (string.IsNullOrEmpty(menuId))
                return false;

            if (!IsSiegeRelatedMenu(menuId))
                return false;

            // The settlement is assigned before the checks, so the out value can be non-null even
            // when the method returns false.
            settlement = FindCurrentSettlement();
            // Taken menus skip the active-siege check and accept any fortification.
            if (IsSettlementTakenMenu(menuId))
                return settlement?.IsFortification ?? false;

            return IsActiveFortressSiege(settlement);
        }

        /// <summary>
        /// Despite the parameter name, IsSiegeRelatedMenu passes menu ids here; a null id matches
        /// nothing.
        /// </summary>
        internal static bool IsSiegeMenu(string optionId)
        {
            return string.Equals(optionId, "encounter_interrupted_siege_preparations", StringComparison.Ordinal)
                || string.Equals(optionId, "menu_siege_strategies", StringComparison.Ordinal)
                || string.Equals(optionId, "request_meeting_with_besiegers", StringComparison.Ordinal)
                || string.Equals(optionId, "join_siege_event", StringComparison.Ordinal)
                || string.Equals(optionId, "join_sally_out", StringComparison.Ordinal)
                || string.Equals(optionId, "continue_siege_after_attack", StringComparison.Ordinal)
                || string.Equals(optionId, "menu_siege_strategies_break_siege", StringComparison.Ordinal)
                || string.Equals(optionId, "menu_siege_safe_passage_accepted", StringComparison.Ordinal)
                || string.Equals(optionId, "break_in_menu", StringComparison.Ordinal)
                || string.Equals(optionId, "break_in_debrief_menu", StringComparison.Ordinal)
                || string.Equals(optionId, "break_out_menu", StringComparison.Ordinal)
                || string.Equals(optionId, "break_out_debrief_menu", StringComparison.Ordinal);
        }

        internal static bool IsSettlementTakenMenu(string menuId)
        {
            return string.Equals(menuId, "siege_attacker_left", StringComparison.Ordinal)
                || string.Equals(menuId, "siege_attacker_defeated", StringComparison.Ordinal)
                || string.Equals(menuId, "menu_settlement_taken", StringComparison.Ordinal)
                || string.Equals(menuId, "menu_settlement_taken_player_leader", StringComparison.Ordinal)
                || string.Equals(menuId, "menu_settlement_taken_player_army_member", StringComparison.Ordinal)
                || string.Equals(menuId, "menu_settlement_taken_player_participant", StringComparison.Ordinal)
                || string.Equals(menuId, "siege_aftermath_contextual_summary", StringComparison.Ordinal);
        }

        internal static bool IsSiegeRelatedMenu(string menuId)
        {
            return IsSiegeMenu(menuId) || IsSettlementTakenMenu(menuId);
        }

        internal static Settlement FindCurrentSettlement()
        {
            // The argument order sets priority: where the party is now, then the encounter and
            // siege, then its targets, with the last visited settlement as the final fallback.
            return FirstFortification(
                MobileParty.MainParty?.CurrentSettlement,
                Settlement.CurrentSettlement,
                PlayerEncounter.EncounterSettlement,
                PlayerSiege.BesiegedSettlement,
                MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement,
                MobileParty.MainParty?.TargetSettlement,
                MobileParty.MainParty?.ShortTermTargetSettlement,
                MobileParty.MainParty?.LastVisitedSettlement);
        }

        internal static bool IsActiveFortressSiege(Settlement settlement)
        {
            // Either a siege event object or the under-siege flag is enough.
            return settlement != null
                && settlement.IsFortification
                && (settlement.SiegeEvent != null || settlement.IsUnderSiege);
        }

        private static Settlement FirstFortification(params Settlement[] settlements)
        {
            foreach (Settlement settlement in settlements)
            {
                // Null entries and settlements that are not fortifications are skipped.
                if (settlement?.IsFortification == true)
                    return settlement;
            }

            return null;
        }

        private static bool SameSettlement(Settlement a, Settlement b)
        {
            if (a == null || b == null)
                return false;

            // The StringId fallback treats two distinct objects with the same id as the same
            // settlement.
            return ReferenceEquals(a, b) || string.Equals(a.StringId, b.StringId, StringComparison.Ordinal);
        }
    }
}
