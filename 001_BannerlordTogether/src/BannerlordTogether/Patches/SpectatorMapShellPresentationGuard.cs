/*
 * Keeps a spectator on the campaign map out of the native world while no mission or SP-native
 * battle is running. SpectatorMapShellPresentationGuard.Tick holds, hides and unregisters the
 * visual of the main party, the save-shell, and frees the map camera from it.
 * SpectatorWorldInteractionGuard decides whether blocking applies, and first-priority Harmony
 * prefixes on EncounterManager's encounter starters and on the siege-aftermath return menu option
 * skip the native method when it blocks. Its own Tick is a watchdog: if an encounter, map event or
 * interaction menu appears anyway, it finishes the encounter, detaches the main party from its map
 * event side and leaves the menu.
 */
using System;
using System.Reflection;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using SandBox.View.Map;
using SandBox.View.Map.Managers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    internal static class SpectatorMapShellPresentationGuard
    {
        /// <summary>
        /// A message is written only when LogThrottle.TryAcquire accepts its key at this class's
        /// interval of five seconds.
        /// </summary>
        private static readonly LogThrottle LogThrottle = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// Looked up once by EnsureReflection; it stays null if the method is not found, which
        /// turns TryRemovePartyVisual into a no-op.
        /// </summary>
        private static MethodInfo _removePartyVisualMethod;
        private static bool _reflectionInitialized;

        internal static void Tick()
        {
            // Runs only for a spectator outside an SP-native battle, with a campaign loaded and no
            // mission active; the party steps run before the camera step.
            if (!CoopSession.IsSpectator || CoopSession.InSpNativeBattle || Campaign.Current == null || Mission.Current != null)
                return;

            SuppressSpectatorShellParty();
            ForceFreeMapCamera();
        }

        private static void SuppressSpectatorShellParty()
        {
            MobileParty party = MobileParty.MainParty;
            if (party == null)
                return;

            TryHoldParty(party);
            TryHideParty(party);
            TryRemovePartyVisual(party);
        }

        private static void TryHoldParty(MobileParty party)
        {
            // A party already in a map event is left in its current move mode.
            if (party.MapEvent != null)
                return;

            // Each step has its own try/catch, so a failure here does not stop the hide, visual
            // removal or camera release that follow.
            try
            {
                party.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                Log("hold-failed", "[BT SPECTATOR MAP] Failed to hold spectator shell party=" + (party.StringId ?? "none") + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryHideParty(MobileParty party)
        {
            try
            {
                // Already-hidden parties return here, so the hide and its log happen only on the
                // visible-to-hidden transition.
                if (!party.IsVisible)
                    return;

                party.IsVisible = false;
                party.Party?.SetVisualAsDirty();
                Log("hide-shell", "[BT SPECTATOR MAP] Hid spectator save-shell party=" + (party.StringId ?? "none"));
            }
            catch (Exception ex)
            {
                Log("hide-failed", "[BT SPECTATOR MAP] Failed to hide spectator shell party=" + (party.StringId ?? "none") + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryRemovePartyVisual(MobileParty party)
        {
            try
            {
                EnsureReflection();
                MobilePartyVisualManager manager = MobilePartyVisualManager.Current;
                if (manager == null || _removePartyVisualMethod == null)
                    return;

                // The removal is invoked by reflection on every tick, with the main party as its
                // only argument.
                _removePartyVisualMethod.Invoke(manager, new object[] { party });
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions thrown by the target in TargetInvocationException, so
                // the base exception is logged to show the real cause.
                Exception inner = ex.GetBaseException();
                Log("remove-visual-failed", "[BT SPECTATOR MAP] Failed to remove spectator shell visual party=" + (party.StringId ?? "none") + " ex=" + inner.GetType().Name + ": " + inner.Message);
            }
        }

        private static void ForceFreeMapCamera()
        {
            MapCameraView cameraView = MapScreen.Instance?.MapCameraView;
            if (cameraView == null)
                return;

            try
            {
                // Only a follow target equal to the main party is cleared; any other follow target
                // is left in place.
                bool wasFollowingMainParty = Campaign.Current.CameraFollowParty == PartyBase.MainParty;
                if (wasFollowingMainParty)
                    Campaign.Current.CameraFollowParty = null;

                // The camera is switched to Free on every call, not just after clearing the follow
                // target.
                cameraView.SetCameraMode(MapCameraView.CameraFollowMode.Free);
                // Logs when the main party was being followed or the camera still reports being
                // locked to it after the switch, throttled under the free-camera key.
                if (wasFollowingMainParty || cameraView.IsCameraLockedToPlayerParty())
                {
                    Log("free-camera", "[BT SPECTATOR MAP] Released spectator map camera from save-shell party");
                }
            }
            catch (Exception ex)
            {
                Log("free-camera-failed", "[BT SPECTATOR MAP] Failed to force free spectator map camera ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void EnsureReflection()
        {
            if (_reflectionInitialized)
                return;

            // The flag is set before the lookup, so the lookup is attempted only once even if it
            // finds nothing.
            _reflectionInitialized = true;
            _removePartyVisualMethod = AccessTools.Method(typeof(MobilePartyVisualManager), "RemovePartyVisualForParty");
        }

        private static void Log(string key, string message)
        {
            if (LogThrottle.TryAcquire(key, DateTime.UtcNow, LogInterval))
                DiagnosticLog2.DebugMsg(message);
        }
    }

    /// <summary>
    /// Holds the read-only rules for spectators: whether to block, the blocking actions, and the
    /// watchdog that undoes encounters that slip through.
    /// </summary>
    internal static class SpectatorWorldInteractionGuard
    {
        private static readonly LogThrottle LogThrottle = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// True only for a spectator who is not in an SP-native battle; every other combination
        /// lets native interaction run.
        /// </summary>
        internal static bool ShouldBlockNativeWorldInteraction(bool isSpectator, bool inSpNativeBattle)
        {
            return isSpectator && !inSpNativeBattle;
        }

        /// <summary>
        /// Uses the same condition as general world-interaction blocking.
        /// </summary>
        internal static bool ShouldSuppressSpectatorSiegeAftermathReturn(bool isSpectator, bool inSpNativeBattle)
        {
            return ShouldBlockNativeWorldInteraction(isSpectator, inSpNativeBattle);
        }

        internal static bool ShouldBlockNow()
        {
            return ShouldBlockNativeWorldInteraction(CoopSession.IsSpectator, CoopSession.InSpNativeBattle);
        }

        internal static bool ShouldSuppressSpectatorSiegeAftermathReturnNow()
        {
            return ShouldSuppressSpectatorSiegeAftermathReturn(CoopSession.IsSpectator, CoopSession.InSpNativeBattle);
        }

        internal static void Tick()
        {
            // Same no-campaign and in-mission exits as the map shell guard.
            if (!ShouldBlockNow() || Campaign.Current == null || Mission.Current != null)
                return;

            PlayerEncounter playerEncounter = PlayerEncounter.Current;
            // A missing menu becomes an empty string, which IsInteractionMenu treats as not an
            // interaction menu.
            string currentMenuId = Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "";
            bool hasPlayerMapEvent = MapEvent.PlayerMapEvent != null || MobileParty.MainParty?.MapEvent != null;
            // Nothing to undo when there is no encounter, no player-side map event and no listed
            // menu.
            if (playerEncounter == null && !hasPlayerMapEvent && !IsInteractionMenu(currentMenuId))
                return;

            LogBlocked(
                "watchdog",
                MobileParty.MainParty,
                PlayerEncounter.EncounteredMobileParty,
                PlayerEncounter.EncounterSettlement,
                "menu=" + ValueOrNone(currentMenuId) + " encounter=" + (playerEncounter != null) + " playerMapEvent=" + hasPlayerMapEvent);

            // Order is: finish the encounter, then detach the main party from any map event side,
            // then leave the menu id read before these steps; each step catches its own
            // exceptions.
            TryFinishEncounter("watchdog");
            TryClearMainPartyMapEventSide("watchdog");
            TryExitInteractionMenu(currentMenuId, "watchdog");
        }

        internal static bool TryBlockPartyEncounter(PartyBase attackerParty, PartyBase defenderParty, string source)
        {
            // A true result means blocked; the prefix negates it so the native encounter is
            // skipped.
            if (!ShouldBlockNow())
                return false;

            LogBlocked(source, attackerParty?.MobileParty, defenderParty?.MobileParty, null, "reason=spectator-read-only-party-encounter");
            // The main party's map event side is cleared whichever parties this encounter
            // involved.
            TryClearMainPartyMapEventSide(source);
            return true;
        }

        internal static bool TryBlockSettlementEncounter(MobileParty attackerParty, Settlement settlement, string source)
        {
            if (!ShouldBlockNow())
                return false;

            LogBlocked(source, attackerParty, null, settlement, "reason=spectator-read-only-settlement-encounter");
            TryClearMainPartyMapEventSide(source);
            return true;
        }

        internal static bool TryBlockHandleEncounter(MobileParty mobileParty, string source)
        {
            if (!ShouldBlockNow())
                return false;

            // Unlike the other blockers, this one writes no log.
            TryClearMainPartyMapEventSide(source);
            return true;
        }

        internal static bool TrySuppressSiegeAftermathReturn(string source)
        {
            if (!ShouldSuppressSpectatorSiegeAftermathReturnNow())
                return false;

            string menu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            // The settlement id for the log is the first that exists among the encounter, current,
            // main party's current and last visited settlement.
            string settlement = PlayerEncounter.EncounterSettlement?.StringId
                                ?? Settlement.CurrentSettlement?.StringId
                                ?? MobileParty.MainParty?.CurrentSettlement?.StringId
                                ?? MobileParty.MainParty?.LastVisitedSettlement?.StringId
                                ?? "none";
            DiagnosticLog2.DebugMsg(
                "[BT SPECTATOR GUARD] suppressed siege aftermath return source=" + source +
                " menu=" + menu +
                " settlement=" + settlement +
                " reason=spectator-read-only-siege-aftermath-return");
            // Ends the encounter and clears the map event side; the prefix then skips the native
            // return consequence.
            TryFinishEncounter(source);
            TryClearMainPartyMapEventSide(source);
            return true;
        }

        private static void TryFinishEncounter(string source)
        {
            try
            {
                // Finish is called only when an encounter exists.
                if (PlayerEncounter.Current != null)
                    PlayerEncounter.Finish(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg("[BT SPECTATOR GUARD] finish encounter failed source=" + source + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryClearMainPartyMapEventSide(string source)
        {
            try
            {
                PartyBase party = MobileParty.MainParty?.Party;
                // The side is set to null only when one is assigned.
                if (party?.MapEventSide != null)
                    party.MapEventSide = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg("[BT SPECTATOR GUARD] clear main-party map event side failed source=" + source + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryExitInteractionMenu(string menuId, string source)
        {
            // Only a listed interaction menu is exited, through ExitToLast.
            if (!IsInteractionMenu(menuId))
                return;

            try
            {
                GameMenu.ExitToLast();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg("[BT SPECTATOR GUARD] exit interaction menu failed source=" + source + " menu=" + ValueOrNone(menuId) + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool IsInteractionMenu(string menuId)
        {
            if (string.IsNullOrEmpty(menuId))
                return false;

            // Matching is exact and case-sensitive against the encounter, siege,
            // settlement-outside and village raid menu ids that the watchdog closes.
            return string.Equals(menuId, "encounter", StringComparison.Ordinal)
                || string.Equals(menuId, "encounter_meeting", StringComparison.Ordinal)
                || string.Equals(menuId, "join_encounter", StringComparison.Ordinal)
                || string.Equals(menuId, "join_sally_out", StringComparison.Ordinal)
                || string.Equals(menuId, "join_siege_event", StringComparison.Ordinal)
                || string.Equals(menuId, "menu_siege_strategies", StringComparison.Ordinal)
                || string.Equals(menuId, "town_outside", StringComparison.Ordinal)
                || string.Equals(menuId, "castle_outside", StringComparison.Ordinal)
                || string.Equals(menuId, "village_outside", StringComparison.Ordinal)
                || string.Equals(menuId, "naval_town_outside", StringComparison.Ordinal)
                || string.Equals(menuId, "village_hostile_action", StringComparison.Ordinal)
                || string.Equals(menuId, "raiding_village", StringComparison.Ordinal);
        }

        private static void LogBlocked(string source, MobileParty actor, MobileParty target, Settlement settlement, string extra)
        {
            string actorId = actor?.StringId ?? "none";
            string targetId = target?.StringId ?? "none";
            string settlementId = settlement?.StringId ?? "none";
            // The key includes every id and the extra text, so a watchdog line with a new menu or
            // flag value logs at once while identical repeats wait two seconds.
            string key = source + "|" + actorId + "|" + targetId + "|" + settlementId + "|" + extra;
            if (!LogThrottle.TryAcquire(key, DateTime.UtcNow, LogInterval))
                return;

            DiagnosticLog2.DebugMsg(
                "[BT SPECTATOR GUARD] blocked world interaction source=" + source +
                " actor=" + actorId +
                " target=" + targetId +
                " settlement=" + settlementId +
                " " + extra);
        }

        private static string ValueOrNone(string value)
        {
            // Whitespace-only values show as none too.
            return string.IsNullOrWhiteSpace(value) ? "none" : value;
        }
    }

    [HarmonyPatch(typeof(EncounterManager), "StartPartyEncounter")]
    [HarmonyPriority(Priority.First)]
    internal static class SpectatorStartPartyEncounterGuardPatch
    {
        private static bool Prefix(PartyBase attackerParty, PartyBase defenderParty)
        {
            // Priority.First puts this prefix ahead of other prefixes; returning false skips
            // StartPartyEncounter.
            return !SpectatorWorldInteractionGuard.TryBlockPartyEncounter(attackerParty, defenderParty, "StartPartyEncounter");
        }
    }

    [HarmonyPatch(typeof(EncounterManager), "StartSettlementEncounter")]
    [HarmonyPriority(Priority.First)]
    internal static class SpectatorStartSettlementEncounterGuardPatch
    {
        private static bool Prefix(MobileParty attackerParty, Settlement settlement)
        {
            return !SpectatorWorldInteractionGuard.TryBlockSettlementEncounter(attackerParty, settlement, "StartSettlementEncounter");
        }
    }

    [HarmonyPatch]
    [HarmonyPriority(Priority.First)]
    internal static class SpectatorHandleEncounterGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            // The target is resolved by name through AccessTools instead of typeof-based attribute
            // arguments.
            return AccessTools.Method(typeof(EncounterManager), "HandleEncounterForMobileParty");
        }

        private static bool Prefix(MobileParty mobileParty)
        {
            return !SpectatorWorldInteractionGuard.TryBlockHandleEncounter(mobileParty, "HandleEncounterForMobileParty");
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.EncounterGameMenuBehavior),
                  "game_menu_siege_attacker_left_return_to_settlement_on_condition")]
    [HarmonyPriority(Priority.First)]
    internal static class SpectatorSiegeAftermathReturnConditionGuardPatch
    {
        /// <summary>
        /// When suppression applies, the option's condition reports false and the native condition
        /// method is skipped; otherwise the native method runs unchanged.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!SpectatorWorldInteractionGuard.ShouldSuppressSpectatorSiegeAftermathReturnNow())
                return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.EncounterGameMenuBehavior),
                  "game_menu_siege_attacker_left_return_to_settlement_on_consequence")]
    [HarmonyPriority(Priority.First)]
    internal static class SpectatorSiegeAftermathReturnConsequenceGuardPatch
    {
        private static bool Prefix()
        {
            // Skips the native consequence whenever TrySuppressSiegeAftermathReturn has handled
            // it.
            return !SpectatorWorldInteractionGuard.TrySuppressSiegeAftermathReturn("game_menu_siege_attacker_left_return_to_settlement_on_consequence");
        }
    }
}
