/*
 * On clients, suppresses ROT event popups by adding a prefix to EventBase.OpenPopup that returns
 * false whenever the campaign map is not settled. ShouldBlockCurrentPopup snapshots session,
 * campaign, game state, mission, encounter and map-screen readiness as booleans.
 * RotEventPopupGuardPolicy turns these into a decision plus a short reason string. Blocked calls
 * are logged, and the same message is repeated only after ten seconds. Non-client games are never
 * blocked, because the policy's first check returns false for them.
 */
using System;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    internal static class RotEventPopupGuardPolicy
    {
        /// <summary>
        /// Checks run in a fixed order and the first match decides, so the reason names the
        /// earliest failing condition. For example, a client in MissionState with Mission.Current
        /// set reports "mission-current", not "mission-state", and an open encounter is reported
        /// before map-screen readiness is checked.
        /// </summary>
        internal static bool ShouldBlockPopup(
            bool isClient,
            bool inSpNativeBattle,
            bool battleLinkPending,
            bool campaignAvailable,
            bool mapSceneReady,
            bool mapScreenReady,
            bool hasMission,
            bool playerEncounterActive,
            bool playerMapEventActive,
            bool mainPartyMapEventActive,
            string? activeStateName,
            bool activeStateIsLoading,
            bool activeStateDisabledByUser,
            out string reason)
        {
            // Non-clients are never blocked; every later check applies to clients only.
            if (!isClient)
            {
                reason = "not-client";
                return false;
            }
            if (inSpNativeBattle)
            {
                reason = "sp-native-battle";
                return true;
            }
            if (battleLinkPending)
            {
                reason = "battlelink-pending";
                return true;
            }
            if (!campaignAvailable)
            {
                reason = "campaign-null";
                return true;
            }
            if (!mapSceneReady)
            {
                reason = "map-scene-null";
                return true;
            }
            if (hasMission)
            {
                reason = "mission-current";
                return true;
            }
            // A null or empty state name blocks; loading states carry their name into the reason.
            if (string.IsNullOrEmpty(activeStateName))
            {
                reason = "active-state-null";
                return true;
            }
            if (activeStateIsLoading)
            {
                reason = "loading:" + activeStateName;
                return true;
            }
            if (string.Equals(activeStateName, "MissionState", StringComparison.Ordinal))
            {
                reason = "mission-state";
                return true;
            }
            if (activeStateDisabledByUser)
            {
                reason = "active-state-disabled";
                return true;
            }
            // Any state other than MapState blocks; a state class named X gives "non-map-state:X".
            if (!string.Equals(activeStateName, "MapState", StringComparison.Ordinal))
            {
                reason = "non-map-state:" + (activeStateName ?? "null");
                return true;
            }
            if (playerEncounterActive)
            {
                reason = "player-encounter";
                return true;
            }
            if (playerMapEventActive)
            {
                reason = "player-map-event";
                return true;
            }
            if (mainPartyMapEventActive)
            {
                reason = "main-party-map-event";
                return true;
            }
            if (!mapScreenReady)
            {
                reason = "map-screen-not-ready";
                return true;
            }

            // Reached only when every check has passed.
            reason = "stable-map";
            return false;
        }
    }

    /// <summary>
    /// Holds back ROT event popups on clients until the campaign map is stable:
    /// no mission, loading state, encounter or map event in progress.
    /// </summary>
    public static class RotEventPopupGuardPatch
    {
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Together with _lastBlockedLogKey, forms a one-entry throttle: only a repeat of the
        /// previous key within LogInterval is dropped, and a different key logs at once and
        /// restarts the window.
        /// </summary>
        private static DateTime _nextBlockedLogUtc = DateTime.MinValue;
        private static string _lastBlockedLogKey = "";
        private static bool _isPatched;

        public static bool TryApply(Harmony harmony)
        {
            // Repeat calls return without patching a second time.
            if (_isPatched) return true;

            var eventBaseType = AccessTools.TypeByName("ROT.Events.EventBase");
            if (eventBaseType == null)
            {
                DiagnosticLog2.WriteLine("[ROT EVENT] PopupGuard skipped reason=rot-eventbase-not-loaded");
                // With ROT absent there is nothing to guard, so this counts as success.
                return true;
            }

            var target = AccessTools.Method(eventBaseType, "OpenPopup");
            var prefix = typeof(RotEventPopupGuardPatch)
                .GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (target == null || prefix == null)
            {
                DiagnosticLog2.WriteLine("[ROT EVENT] PopupGuard failed reason=method-not-found");
                return false;
            }

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            _isPatched = true;
            DiagnosticLog2.WriteLine("[ROT EVENT] PopupGuard applied target=ROT.Events.EventBase.OpenPopup");
            return true;
        }

        private static bool Prefix(object __instance)
        {
            // When not blocked, returning true lets ROT's OpenPopup run normally.
            if (!ShouldBlockCurrentPopup(out var reason))
                return true;

            LogBlockedPopup(__instance, reason);
            return false;
        }

        private static bool ShouldBlockCurrentPopup(out string reason)
        {
            var campaign = Campaign.Current;
            var activeState = GameStateManager.Current?.ActiveState;
            var activeStateName = activeState?.GetType().Name;
            var activeStateDisabledByUser = GameStateManager.Current?.ActiveStateDisabledByUser ?? false;
            // Mission.Current is checked apart from the state name, so a mission that is alive
            // under another state also blocks.
            var hasMission = Mission.Current != null;

            // Loading covers both GameLoadingState and a state class named PreloadState;
            // map-screen readiness counts as false when no map screen instance exists.
            return RotEventPopupGuardPolicy.ShouldBlockPopup(
                CoopSession.IsClient,
                CoopSession.InSpNativeBattle,
                CoopSession.BattleLinkPending,
                campaign != null,
                campaign?.MapSceneWrapper != null,
                MapScreen.Instance?.IsReady == true,
                hasMission,
                PlayerEncounter.Current != null,
                MapEvent.PlayerMapEvent != null,
                MobileParty.MainParty?.MapEvent != null,
                activeStateName,
                activeState is GameLoadingState
                    || string.Equals(activeStateName, "PreloadState", StringComparison.Ordinal),
                activeStateDisabledByUser,
                out reason);
        }

        private static void LogBlockedPopup(object eventBase, string reason)
        {
            var eventType = eventBase.GetType().FullName ?? eventBase.GetType().Name;
            var title = ResolveEventTitle(eventBase);
            var state = GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
            var disabledByUser = GameStateManager.Current?.ActiveStateDisabledByUser ?? false;
            var key = eventType + "|" + title + "|" + reason + "|" + state + "|" + disabledByUser;
            // Example: the same popup blocked for "player-encounter" twice within ten seconds logs
            // once; if a "mission-current" block comes in between, all three log.
            if (string.Equals(key, _lastBlockedLogKey, StringComparison.Ordinal)
                && DateTime.UtcNow < _nextBlockedLogUtc)
            {
                return;
            }

            _lastBlockedLogKey = key;
            _nextBlockedLogUtc = DateTime.UtcNow.Add(LogInterval);
            DiagnosticLog2.WriteLine(
                "[ROT EVENT] PopupBlocked reason=" + reason
                + " event=" + eventType
                + " title=\"" + title + "\""
                + " state=" + state
                + " disabled=" + disabledByUser
                + " mission=" + (Mission.Current != null)
                + " spNative=" + CoopSession.InSpNativeBattle
                + " battleLink=" + CoopSession.BattleLinkPending
                + " encounter=" + (PlayerEncounter.Current != null)
                + " playerMapEvent=" + (MapEvent.PlayerMapEvent != null)
                + " mainPartyMapEvent=" + (MobileParty.MainParty?.MapEvent != null)
                + " mapScreenReady=" + (MapScreen.Instance?.IsReady == true));
        }

        /// <summary>
        /// Reads a public instance Title property by reflection. A missing property or null value
        /// gives an empty string, and a throwing getter is reported in the title text instead of
        /// escaping the prefix.
        /// </summary>
        private static string ResolveEventTitle(object eventBase)
        {
            try
            {
                return eventBase.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.Public)?.GetValue(eventBase)?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                return "title-error:" + ex.GetType().Name;
            }
        }
    }
}
