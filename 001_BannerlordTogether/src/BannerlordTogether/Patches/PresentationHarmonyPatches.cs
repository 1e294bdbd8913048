/*
 * Harmony prefixes and postfixes that gate campaign and mission behaviour while a co-op session
 * runs. Encounter and battle-join prefixes return false to skip the game's method, setting
 * __result where that method returns a bool. They do so for parties caught in a host mission
 * freeze, for ghost parties, and for battles holding tracked parties.
 * FreezeJoinBattleMapEventPatch keeps static MapEvent sets that other code fills and clears; its
 * Update prefix and the three finalize prefixes read those sets, plus raid and party-screen
 * guards, to stop a MapEvent from ticking or finishing. Other prefixes silence training and skill
 * notices for the ghost party or hero, and clamp siege destruction states on clients and
 * spectators; hideout postfixes ask a helper to spawn the client hero on the host.
 */
using BannerlordTogether;
using HarmonyLib;
using SandBox.CampaignBehaviors;
using SandBox.Missions.MissionLogics.Hideout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Patches;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches {
    [HarmonyPatch]
    static class HandleEncounterForMobilePartyMissionFreezePatch {
        /// <summary>
        /// The target is resolved by name only, with no parameter types or generic arguments given.
        /// </summary>
        static MethodBase TargetMethod() {
            return AccessTools.Method(
                typeof(EncounterManager),
                "HandleEncounterForMobileParty",
                null,
                null);
        }

        /// <summary>
        /// The unplanned-encounter check runs first and applies to every session role. The
        /// mission-freeze check runs only on the host, and only while a mission exists and the
        /// freeze is active. Returning true lets the game handle the encounter normally.
        /// </summary>
        static bool Prefix(MobileParty mobileParty) {
            if (mobileParty == null) {
                return true;
            }
            // When TargetParty is null, the party behind the AI behaviour target is used instead;
            // both may be null, so target can still be null here.
            MobileParty target = mobileParty.TargetParty ?? mobileParty.Ai?.AiBehaviorPartyBase?.MobileParty;
            if (StartPartyEncounterPatch.ShouldSuppressUnplannedE2EEncounter(
                mobileParty,
                target,
                "HandleEncounterForMobileParty")) {
                return false;
            }
            if (!CoopSession.IsHost || Mission.Current == null
                || !BattleSyncBehavior.IsHostMissionFreezeActive()) {
                return true;
            }
            // Either side counts. For example, a bandit party whose target is the main party is
            // suppressed while the host sits in a frozen mission, even though the bandit itself is
            // not frozen.
            bool involvesFrozenParty = mobileParty == MobileParty.MainParty
                || target == MobileParty.MainParty
                || BattleSyncBehavior.IsHostMissionFrozenParty(mobileParty)
                || BattleSyncBehavior.IsHostMissionFrozenParty(target);
            if (!involvesFrozenParty) {
                return true;
            }
            // With no resolved target, the cooldown is pinned against the main party, so the
            // suppressed party does not retry at once. The null check covers a missing main party.
            MobileParty cooldownTarget = target ?? MobileParty.MainParty;
            if (cooldownTarget != null) {
                StartPartyEncounterPatch.ApplyBlockedEncounterCooldownForSuppressedEncounter(
                    mobileParty,
                    cooldownTarget,
                    "HandleEncounterForMobileParty",
                    "host-mission-freeze");
            }
            LogSuppressedHandleEncounter(mobileParty, target);
            // Skipping the original means no encounter starts for this tick.
            return false;
        }

        /// <summary>
        /// The throttle is keyed by the party/target pattern, so each pair logs on its own at most
        /// once per interval.
        /// </summary>
        private static readonly LogThrottle SuppressedHandleEncounterThrottle = new LogThrottle();
        private static readonly TimeSpan SuppressedHandleEncounterLogInterval = TimeSpan.FromSeconds(5);

        private static void LogSuppressedHandleEncounter(MobileParty party, MobileParty target) {
            string partyId = party?.StringId ?? "none";
            string targetId = target?.StringId ?? "none";
            string pattern = $"HandleEncounterForMobileParty|{partyId}|{targetId}";
            // The log is written only when the throttle grants this key at the current UTC time.
            if (!SuppressedHandleEncounterThrottle.TryAcquire(pattern, DateTime.UtcNow, SuppressedHandleEncounterLogInterval)) {
                return;
            }
            DiagnosticLog.Log(
                $"[HOST MISSION FREEZE] SuppressHandleEncounterForMobileParty party={partyId} target={targetId} " +
                $"missionKind={BattleSyncBehavior.GetHostMissionFreezeKind()} " +
                $"activeState={GameStateManager.Current?.ActiveState?.GetType().Name ?? "null"} " +
                $"playerMapEvent={BattleSyncBehavior.GetHostMissionFreezeMapEventId()} " +
                $"frozenCount={BattleSyncBehavior.GetHostMissionFrozenPartyCount()}");
        }
    }

    [HarmonyPatch(typeof(MapEvent), "CanPartyJoinBattle")]
    public static class BlockMidBattleJoinPatch {
        /// <summary>
        /// Checks run in order and the first match decides. Ghost parties are always refused. The
        /// main party, a client battle being initiated, and an allowed pending adoption all fall
        /// through to the game's own check. Otherwise, during an active session, a battle with any
        /// tracked party on either side is closed to joiners. Returning true does not force a yes;
        /// the original method still decides.
        /// </summary>
        static bool Prefix(MapEvent __instance, PartyBase party, ref bool __result) {
            if (party?.MobileParty != null && CoopSession.GhostPartyIds.Contains(party.MobileParty.StringId)) {
                __result = false;
                return false;
            }
            if (party?.MobileParty?.IsMainParty == true)
                return true;

            if (BattleSyncBehavior.Instance?.IsInitiatingClientBattle == true)
                return true;

            if (BattleSyncBehavior.Instance?.ShouldAllowPendingAdoptionJoin(__instance, party?.MobileParty) == true) {
                DiagnosticLog.LogDebug(
                    $"[BATTLE ADOPT] AllowTrackedBattleAdoptionJoin party={party?.MobileParty?.StringId ?? "null"}");
                return true;
            }

            // Example: an AI lord nearing a fight where one attacker party's StringId is tracked
            // gets __result false and cannot join.
            if (CoopSession.IsActive && (
                __instance.AttackerSide.Parties.Any(mep => mep.Party?.MobileParty != null && BattleMembership.IsTrackedParty(mep.Party.MobileParty.StringId)) ||
                __instance.DefenderSide.Parties.Any(mep => mep.Party?.MobileParty != null && BattleMembership.IsTrackedParty(mep.Party.MobileParty.StringId)))) {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(MapEvent), "Update")]
    public static class FreezeJoinBattleMapEventPatch {
        /// <summary>
        /// A single held event that stays frozen until the main party is itself in it; the Update
        /// prefix then clears this field.
        /// </summary>
        internal static MapEvent FrozenMapEvent = null;
        /// <summary>
        /// The sets are keyed by MapEvent reference and changed only through the setters below or
        /// by the Update prefix. Remote-hold entries drop out by themselves once their event is
        /// finalized.
        /// </summary>
        internal static readonly HashSet<MapEvent> RemoteEncounterHeldMapEvents = new HashSet<MapEvent>();
        internal static readonly HashSet<MapEvent> ClientTakeoverWaitingMapEvents = new HashSet<MapEvent>();
        internal static readonly HashSet<MapEvent> ClientFrozenMapEvents = new HashSet<MapEvent>();
        /// <summary>
        /// This set has an effect only for events that are also in ClientFrozenMapEvents; it lets
        /// their finalization through.
        /// </summary>
        internal static readonly HashSet<MapEvent> ClientFrozenMapEventsAllowFinalize = new HashSet<MapEvent>();

        internal static void SetClientFrozenMapEventFinalizeAllowed(MapEvent mapEvent, bool allow) {
            if (mapEvent == null) {
                return;
            }

            if (allow) {
                ClientFrozenMapEventsAllowFinalize.Add(mapEvent);
            } else {
                ClientFrozenMapEventsAllowFinalize.Remove(mapEvent);
            }
        }

        internal static void SetClientTakeoverWaitMapEvent(MapEvent mapEvent, bool active) {
            if (mapEvent == null) {
                return;
            }

            if (active) {
                ClientTakeoverWaitingMapEvents.Add(mapEvent);
            } else {
                ClientTakeoverWaitingMapEvents.Remove(mapEvent);
            }
        }

        /// <summary>
        /// Finalized events are ignored, so a finished event is never held. Log lines appear only
        /// when Add or Remove changes the set, so repeated calls with the same flag stay silent.
        /// </summary>
        internal static void SetRemoteEncounterHeldMapEvent(MapEvent mapEvent, bool active, string source) {
            if (mapEvent == null || mapEvent.IsFinalized) {
                return;
            }

            if (active) {
                if (RemoteEncounterHeldMapEvents.Add(mapEvent)) {
                    DiagnosticLog.Log(
                        $"[ENCOUNTER HOLD] Freeze MapEvent source={source} mapEvent={mapEvent.StringId} " +
                        $"settlement={mapEvent.MapEventSettlement?.StringId ?? "none"} type={mapEvent.EventType}");
                }
                return;
            }

            if (RemoteEncounterHeldMapEvents.Remove(mapEvent)) {
                DiagnosticLog.Log(
                    $"[ENCOUNTER HOLD] Unfreeze MapEvent source={source} mapEvent={mapEvent.StringId} " +
                    $"settlement={mapEvent.MapEventSettlement?.StringId ?? "none"} type={mapEvent.EventType}");
            }
        }

        /// <summary>
        /// Holds the next UTC time at which each source/event key may log again.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _nextBlockedFinalizeLogUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Returns true only when a session is host or client, the event is client-frozen, and it
        /// has no finalize allowance. Every other case lets finalization continue.
        /// </summary>
        internal static bool ShouldBlockClientFrozenMapEventFinalize(MapEvent mapEvent, string source) {
            if ((!CoopSession.IsHost && !CoopSession.IsClient) || mapEvent == null) {
                return false;
            }

            if (!ClientFrozenMapEvents.Contains(mapEvent)) {
                return false;
            }

            // HOST TAKEOVER slot transition — allow finalize to proceed.
            if (ClientFrozenMapEventsAllowFinalize.Contains(mapEvent)) {
                return false;
            }

            // The key joins source and event id, so each finalize entry point logs on its own, at
            // most once per second.
            string logKey = $"{source}:{mapEvent.StringId}";
            DateTime now = DateTime.UtcNow;
            if (!_nextBlockedFinalizeLogUtcByKey.TryGetValue(logKey, out DateTime nextLogUtc) || now >= nextLogUtc) {
                _nextBlockedFinalizeLogUtcByKey[logKey] = now.AddSeconds(1.0);
                DiagnosticLog.Log(
                    $"[{(CoopSession.IsHost ? "HOST TAKEOVER" : "CLIENT PRESENTATION")}] Blocked frozen MapEvent finalization source={source} mapEvent={mapEvent.StringId} " +
                    $"settlement={mapEvent.MapEventSettlement?.StringId ?? "none"}");
            }
            return true;
        }

        /// <summary>
        /// Guards are checked in a fixed order and the first match skips the update. Every path
        /// reports to PerfProbe, with the frozen flag saying whether the tick was suppressed.
        /// </summary>
        static bool Prefix(MapEvent __instance) {
            long perfStartMs = PerfProbe.StartTimestamp();
            bool frozen = false;

            if (__instance == FrozenMapEvent) {
                // Once the main party has entered the held event, the hold is released: the field
                // is cleared and this update runs.
                if (MobileParty.MainParty?.MapEvent == __instance) {
                    FrozenMapEvent = null;
                    PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", false, "");
                    return true;
                }

                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;
            }

            if (RemoteEncounterHeldMapEvents.Contains(__instance)) {
                // A held event that has already finalized is dropped from the set and allowed to
                // run, so the set does not keep stale entries.
                if (__instance.IsFinalized) {
                    RemoteEncounterHeldMapEvents.Remove(__instance);
                    PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", false, "");
                    return true;
                }

                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;
            }

            // Proper freeze for waiting players
            if (CoopSession.IsClient && ClientTakeoverWaitingMapEvents.Contains(__instance))
            {
                // Unlike the other sets, the takeover-wait set only applies on a client.
                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;  // Completely freeze MapEvent
            }

            if (ClientFrozenMapEvents.Contains(__instance)) {
                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;
            }

            // The raid and party-screen guards are consulted last; each is told the call came from
            // MapEvent.Update.
            if (RaidSyncBehavior.Instance?.ShouldHoldLocalPlayerRaidMapEvent(__instance, "MapEvent.Update") == true) {
                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;
            }

            if (PartyScreenInteractionGuard.ShouldHoldMapEvent(__instance, "MapEvent.Update")) {
                frozen = true;
                PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
                return false;
            }

            PerfProbe.RecordSuppression(perfStartMs, "map-event-guards", "MapEvent.Update", frozen, "");
            return true;
        }
    }

    [HarmonyPatch(typeof(MapEvent), "FinishBattle")]
    public static class FreezeClientTakeoverFinishBattlePatch {
        /// <summary>
        /// The three finalize prefixes share the same three checks in the same order, and any one
        /// of them blocks the original. Only the source label passed along differs.
        /// </summary>
        static bool Prefix(MapEvent __instance) {
            if (FreezeJoinBattleMapEventPatch.ShouldBlockClientFrozenMapEventFinalize(__instance, "FinishBattle")) {
                return false;
            }
            if (RaidSyncBehavior.Instance?.ShouldHoldLocalPlayerRaidMapEvent(__instance, "FinishBattle") == true) {
                return false;
            }
            return !PartyScreenInteractionGuard.ShouldBlockMapEventFinalize(__instance, "FinishBattle");
        }
    }

    [HarmonyPatch(typeof(MapEvent), "FinishBattleAndKeepSiegeEvent")]
    public static class FreezeClientTakeoverFinishBattleAndKeepSiegeEventPatch {
        static bool Prefix(MapEvent __instance) {
            if (FreezeJoinBattleMapEventPatch.ShouldBlockClientFrozenMapEventFinalize(__instance, "FinishBattleAndKeepSiegeEvent")) {
                return false;
            }
            if (RaidSyncBehavior.Instance?.ShouldHoldLocalPlayerRaidMapEvent(__instance, "FinishBattleAndKeepSiegeEvent") == true) {
                return false;
            }
            return !PartyScreenInteractionGuard.ShouldBlockMapEventFinalize(__instance, "FinishBattleAndKeepSiegeEvent");
        }
    }

    [HarmonyPatch(typeof(MapEvent), "FinalizeEvent")]
    public static class FreezeClientTakeoverFinalizeEventPatch {
        static bool Prefix(MapEvent __instance) {
            if (FreezeJoinBattleMapEventPatch.ShouldBlockClientFrozenMapEventFinalize(__instance, "FinalizeEvent")) {
                return false;
            }
            if (RaidSyncBehavior.Instance?.ShouldHoldLocalPlayerRaidMapEvent(__instance, "FinalizeEvent") == true) {
                return false;
            }
            return !PartyScreenInteractionGuard.ShouldBlockMapEventFinalize(__instance, "FinalizeEvent");
        }
    }

    /// <summary>
    /// A hero counts as a ghost when its StringId matches the ghost hero id (only if that id is
    /// non-empty), or when the party it belongs to is a ghost party.
    /// </summary>
    internal static class GhostIdentityHelper {
        internal static bool IsTrackedGhostParty(MobileParty mobileParty) {
            return mobileParty != null
                && CoopSession.GhostPartyIds.Contains(mobileParty.StringId);
        }

        internal static bool IsTrackedGhostHero(Hero hero) {
            if (hero == null)
                return false;

            if (!string.IsNullOrEmpty(CoopSession.GhostHeroStringId)
                && hero.StringId == CoopSession.GhostHeroStringId)
                return true;

            return IsTrackedGhostParty(hero.PartyBelongedTo);
        }
    }

    [HarmonyPatch(typeof(MobilePartyTrainingBehavior), "HourlyTickParty")]
    internal static class SuppressGhostHourlyTrainingPatch {
        /// <summary>
        /// Returning false for a ghost party skips the game's hourly training for it.
        /// </summary>
        static bool Prefix(MobileParty mobileParty) {
            return !GhostIdentityHelper.IsTrackedGhostParty(mobileParty);
        }
    }

    [HarmonyPatch(typeof(MobilePartyTrainingBehavior), "OnDailyTickParty")]
    internal static class SuppressGhostDailyTrainingPatch {
        static bool Prefix(MobileParty mobileParty) {
            return !GhostIdentityHelper.IsTrackedGhostParty(mobileParty);
        }
    }

    [HarmonyPatch(typeof(DefaultNotificationsCampaignBehavior), "OnHeroGainedSkill")]
    internal static class SuppressGhostSkillNotificationsPatch {
        /// <summary>
        /// The extra parameters mirror the original method's signature; only hero is read.
        /// </summary>
        static bool Prefix(Hero hero, SkillObject skill, int change = 1, bool shouldNotify = true) {
            return !GhostIdentityHelper.IsTrackedGhostHero(hero);
        }
    }

    [HarmonyPatch(typeof(DestructableComponent), nameof(DestructableComponent.SetDestructionLevel))]
    internal static class GuardDestructibleDestructionLevelPatch {
        private static int _logCount;
        private static readonly FieldInfo DestructionStatesField =
            AccessTools.Field(typeof(DestructableComponent), "_destructionStates");
        private static readonly FieldInfo CurrentStateIndexField =
            AccessTools.Field(typeof(DestructableComponent), "_currentStateIndex");

        /// <summary>
        /// Active only for clients or spectators in a native single-player battle. Steps: no known
        /// states lets the call run, a request for the current index runs, a request of zero or
        /// below is skipped, and one above the count is clamped. Example: 3 states, current 1,
        /// request 5 becomes 3 and runs; request 0 is dropped.
        /// </summary>
        static bool Prefix(DestructableComponent __instance, ref int state) {
            if (!CoopSession.InSpNativeBattle || (!CoopSession.IsClient && !CoopSession.IsSpectator)) {
                return true;
            }

            int maxState = CountDestructionStates(__instance);
            if (maxState <= 0) {
                return true;
            }

            int currentStateIndex = GetCurrentStateIndex(__instance);
            if (state == currentStateIndex) {
                return true;
            }

            if (state <= 0) {
                Log($"suppress-nonpositive-state current={currentStateIndex}", __instance, state, maxState);
                return false;
            }

            if (state > maxState) {
                int original = state;
                state = maxState;
                Log($"clamp-state original={original}", __instance, state, maxState);
            }

            return true;
        }

        /// <summary>
        /// Prefers the length of the private _destructionStates array when it holds a string[].
        /// Otherwise it parses the public DestructionStates text.
        /// </summary>
        private static int CountDestructionStates(DestructableComponent destructible) {
            if (destructible == null) {
                return 0;
            }

            if (DestructionStatesField?.GetValue(destructible) is string[] languageStates) {
                return languageStates.Length;
            }
            return CountDestructionStates(destructible.DestructionStates);
        }

        internal static int CountDestructionStates(string destructionStates) {
            if (string.IsNullOrEmpty(destructionStates)) {
                return 0;
            }

            // Spaces are stripped and the text is split on commas, so "a, b,c" gives 3. Empty
            // entries still count, so "a,,b" and "a,b," also give 3.
            string[] parts = destructionStates.Replace(" ", string.Empty).Split(',');
            return parts.Length;
        }

        private static int GetCurrentStateIndex(DestructableComponent destructible) {
            object value = CurrentStateIndexField?.GetValue(destructible);
            // Returns int.MinValue when the field is missing or not an int, so the equality
            // shortcut never fires for positive requests.
            return value is int index ? index : int.MinValue;
        }

        private static void Log(string reason, DestructableComponent destructible, int state, int maxState) {
            // The first 40 calls log. After that, only calls made while the counter is a multiple
            // of 120 log, for example at 120 and 240. The counter still rises on skipped calls.
            if (_logCount >= 40 && _logCount % 120 != 0) {
                _logCount++;
                return;
            }

            _logCount++;
            DiagnosticLog2.LogDebug(
                "[SPNATIVE SIEGE DESTRUCTIBLE GUARD] " + reason + " " +
                $"id={destructible?.Id.Id ?? -1} createdAtRuntime={destructible?.Id.CreatedAtRuntime.ToString() ?? "?"} " +
                $"state={state} maxState={maxState} hp={destructible?.HitPoint.ToString("0.0") ?? "?"}/" +
                (destructible?.MaxHitPoint.ToString("0.0") ?? "?"));
        }

    }

    [HarmonyPatch(typeof(HideoutAmbushMissionController), "AfterStart")]
    internal static class HideoutAmbushSpawnClientHeroOnHostPatch {
        /// <summary>
        /// Runs after the ambush controller's AfterStart and passes its own source tag and label to
        /// the spawn helper.
        /// </summary>
        private static void Postfix() {
            HideoutCoopPartnerSpawnHelper.TrySpawnClientHeroOnHost("ambush-after-start", "SNEAK");
        }
    }

    [HarmonyPatch(typeof(HideoutMissionController), "InitializeMission")]
    internal static class HideoutMissionControllerSpawnClientHeroOnHostPatch {
        /// <summary>
        /// Same spawn request, made after the regular hideout controller has initialized its
        /// mission.
        /// </summary>
        private static void Postfix() {
            HideoutCoopPartnerSpawnHelper.TrySpawnClientHeroOnHost("hideout-initialize", "HIDEOUT");
        }
    }

}
