/*
 * Adjusts siege and encounter menus, siege leadership and sally-outs for sieges merged across
 * co-op players, using SiegeSyncBehavior and SpectatorBattleController for the merged state.
 * Menu-condition prefixes hide an option when a client is waiting in a merged siege as attacker.
 * They do this by setting __result to false and skipping the native condition; otherwise the
 * native condition decides. Leave and abandon consequences are reported to SiegeSyncBehavior
 * before or after the native code runs, without changing that code. The leader override and the
 * sally-out bridge replace native results only in the merged cases they detect.
 */
using HarmonyLib;
using SandBox.CampaignBehaviors;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;

namespace BannerlordTogether.Patches
{
    internal static class MergedSiegeMenuPatchHelper
    {
        /// <summary>
        /// True only on a client whose sync behavior reports a merged-siege wait in Attacker mode.
        /// A missing sync instance makes the null-conditional comparison false.
        /// </summary>
        public static bool ShouldSuppressClientWaiting()
        {
            var sync = SiegeSyncBehavior.Instance;
            return CoopSession.IsClient &&
                sync?.IsClientMergedSiegeWaiting() == true &&
                sync.GetClientMergedSiegeWaitingMode() == MergedSiegeMode.Attacker;
        }

        /// <summary>
        /// Attacker commands and leave options use separate entry points, though both test the same
        /// condition.
        /// </summary>
        public static bool ShouldSuppressAttackerCommand()
        {
            return ShouldSuppressClientWaiting();
        }

        /// <summary>
        /// Follows the Harmony prefix shape. Returning true runs the original condition. Returning
        /// false skips it and leaves __result false, so the menu option is unavailable.
        /// </summary>
        public static bool SuppressIfClientWaiting(ref bool __result)
        {
            if (!ShouldSuppressClientWaiting())
                return true;

            __result = false;
            return false;
        }

        public static bool SuppressIfAttackerCommandBlocked(ref bool __result)
        {
            if (!ShouldSuppressAttackerCommand())
                return true;

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The assault, send-troops and parley options go through the attacker-command check.
    /// </summary>
    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "game_menu_siege_strategies_lead_assault_on_condition")]
    internal static class SuppressMergedSiegeLeadAssaultPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "game_menu_siege_strategies_order_assault_on_condition")]
    internal static class SuppressMergedSiegeSendTroopsPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "menu_defender_side_request_audience_on_condition")]
    internal static class SuppressMergedSiegeParleyPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    /// <summary>
    /// The two siege leave options go through the client-waiting check.
    /// </summary>
    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "menu_siege_leave_on_condition")]
    internal static class SuppressMergedSiegeNativeLeavePatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfClientWaiting(ref __result);
        }
    }

    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "menu_siege_strategies_passive_wait_leave_on_condition")]
    internal static class SuppressMergedSiegeLeaveArmyPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfClientWaiting(ref __result);
        }
    }

    /// <summary>
    /// Runs before the native leave consequence and never blocks it. With no sync instance, nothing
    /// is noted.
    /// </summary>
    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "menu_siege_leave_on_consequence")]
    internal static class NoteHostAiLedMergedSiegeNativeLeavePatch
    {
        private static void Prefix()
        {
            SiegeSyncBehavior.Instance?.NoteHostAiLedMergedAttackerNativeLeave(
                "menu_siege_leave_on_consequence");
        }
    }

    [HarmonyPatch(typeof(SiegeEventCampaignBehavior), "menu_siege_strategies_passive_wait_leave_on_consequence")]
    internal static class NoteHostAiLedMergedSiegeNativeLeaveArmyPatch
    {
        private static void Prefix()
        {
            SiegeSyncBehavior.Instance?.NoteHostAiLedMergedAttackerNativeLeave(
                "menu_siege_strategies_passive_wait_leave_on_consequence");
        }
    }

    /// <summary>
    /// As a postfix, this notes the leave after the native encounter leave has run. The abandon
    /// patch below does the same under its own source name.
    /// </summary>
    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_encounter_leave_on_consequence")]
    internal static class NoteMergedSiegeActiveAssaultEncounterLeavePatch
    {
        private static void Postfix()
        {
            SiegeSyncBehavior.Instance?.NoteMergedSiegeActiveAssaultEncounterLeave(
                "game_menu_encounter_leave_on_consequence");
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_encounter_abandon_on_consequence")]
    internal static class NoteMergedSiegeActiveAssaultEncounterAbandonPatch
    {
        private static void Postfix()
        {
            SiegeSyncBehavior.Instance?.NoteMergedSiegeActiveAssaultEncounterLeave(
                "game_menu_encounter_abandon_on_consequence");
        }
    }

    /// <summary>
    /// The ambush, break-out and sally-out options from here on all use the attacker-command check.
    /// </summary>
    [HarmonyPatch(typeof(SiegeAmbushCampaignBehavior), "menu_siege_strategies_ambush_condition")]
    internal static class SuppressMergedSiegeAmbushPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "menu_defender_siege_break_out_from_gate_on_condition")]
    internal static class SuppressMergedSiegeBreakOutGatePatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "menu_defender_siege_break_out_from_port_on_condition")]
    internal static class SuppressMergedSiegeBreakOutPortPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "menu_sally_out_from_gate_on_condition")]
    internal static class SuppressMergedSiegeSallyOutGatePatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "menu_sally_out_from_port_on_condition")]
    internal static class SuppressMergedSiegeSallyOutPortPatch
    {
        private static bool Prefix(ref bool __result)
        {
            return MergedSiegeMenuPatchHelper.SuppressIfAttackerCommandBlocked(ref __result);
        }
    }

    [HarmonyPatch(typeof(DefaultEncounterModel), nameof(DefaultEncounterModel.GetLeaderOfSiegeEvent))]
    internal static class OverrideMergedSiegeLeaderPatch
    {
        private static bool Prefix(SiegeEvent siegeEvent, BattleSideEnum side, ref Hero __result)
        {
            // Defender leadership is left to the native model.
            if (side != BattleSideEnum.Attacker)
                return true;

            // A leader guarded by the spectator controller takes precedence over every other rule.
            // A null guarded leader falls through to the checks below.
            if (SpectatorBattleController.TryGetGuardedLeader(siegeEvent, side, out Hero mergedLeader) &&
                mergedLeader != null)
            {
                __result = mergedLeader;
                return false;
            }

            // With no siege or no settlement, the id is empty and is passed to the sync checks as
            // it is.
            var besiegedSettlementId = siegeEvent?.BesiegedSettlement?.StringId ?? string.Empty;
            var sync = SiegeSyncBehavior.Instance;
            if (sync == null)
                return true;

            // The host, when commanding a merged attacker siege for this settlement, is reported
            // as the leader itself.
            if (CoopSession.IsHost &&
                sync.IsHostCommandingMergedSiege(besiegedSettlementId) &&
                sync.GetHostMergedSiegeActiveMode() == MergedSiegeMode.Attacker)
            {
                __result = Hero.MainHero;
                return false;
            }

            // A waiting client reports the leader hero of the besieger camp instead of its own
            // hero.
            if (CoopSession.IsClient &&
                sync.IsClientMergedSiegeWaiting(besiegedSettlementId) &&
                sync.GetClientMergedSiegeWaitingMode() == MergedSiegeMode.Attacker)
            {
                // This value may be null, and the native model is still skipped.
                __result = siegeEvent?.BesiegerCamp?.LeaderParty?.LeaderHero;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// A sally-out against a remote player's ghost is taken over by the host's bridge, which asks
    /// that player to start it; any other sally-out runs natively.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.StartBattleAction), nameof(TaleWorlds.CampaignSystem.Actions.StartBattleAction.ApplyStartSallyOut))]
    internal static class BridgeGhostTargetedSallyOutPatch
    {
        /// <summary>
        /// Only a true result from the bridge skips the native sally-out. A missing
        /// BattleSyncBehavior instance or a false result lets it run.
        /// </summary>
        private static bool Prefix(TaleWorlds.CampaignSystem.Settlements.Settlement settlement, TaleWorlds.CampaignSystem.Party.MobileParty defenderParty)
        {
            return BattleSyncBehavior.Instance?.TryBridgeGhostTargetedSallyOut(settlement, defenderParty) != true;
        }
    }
}
