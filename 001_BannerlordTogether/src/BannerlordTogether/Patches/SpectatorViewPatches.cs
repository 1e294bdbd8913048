/*
 * Adjusts sandbox battle views and vanilla battle behaviour while a session is in an SP-native
 * co-op battle. Postfixes on four mission-view factories send the returned view arrays through one
 * injector. The injector may strip the item-contour view on a siege client, then appends a
 * remote-player marker view and, for spectators, a spectator camera view. Other prefixes and
 * finalizers stop scoreboard callbacks and swallow client-side scoreboard null-reference errors.
 * They also let a spectator take control of eligible agents and replace troop spawn prioritisation
 * with a deterministic ordering. They also hold back the vanilla hideout spawns that the host is
 * meant to author.
 */
using HarmonyLib;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using SandBox.View.Missions;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TestCommands;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Each of the four factory postfixes hands the same injector a distinct view name. Only
    /// "SiegeMissionWithDeployment" triggers contour-view removal.
    /// </summary>
    [HarmonyPatch(typeof(SandBox.View.Missions.SandBoxMissionViews), "OpenBattleMission")]
    internal static class SpNativeBattleRemotePlayerMarkerViewPatch
    {
        static void Postfix(Mission mission, ref MissionView[] __result)
        {
            SpNativeBattleRemotePlayerMarkerViewInjector.AppendViews(mission, ref __result, "Battle");
        }
    }

    [HarmonyPatch(typeof(SandBox.View.Missions.SandBoxMissionViews), "OpenSiegeMissionWithDeployment")]
    internal static class SpNativeBattleRemotePlayerMarkerSiegeViewPatch
    {
        static void Postfix(Mission mission, ref MissionView[] __result)
        {
            SpNativeBattleRemotePlayerMarkerViewInjector.AppendViews(mission, ref __result, "SiegeMissionWithDeployment");
        }
    }

    [HarmonyPatch(typeof(SandBox.View.Missions.SandBoxMissionViews), "OpenHideoutBattleMission")]
    internal static class SpNativeBattleRemotePlayerMarkerHideoutBattleViewPatch
    {
        static void Postfix(Mission mission, ref MissionView[] __result)
        {
            SpNativeBattleRemotePlayerMarkerViewInjector.AppendViews(mission, ref __result, "HideoutBattle");
        }
    }

    [HarmonyPatch(typeof(SandBox.View.Missions.SandBoxMissionViews), "OpenHideoutAmbushMission")]
    internal static class SpNativeBattleRemotePlayerMarkerHideoutAmbushViewPatch
    {
        static void Postfix(Mission mission, ref MissionView[] __result)
        {
            SpNativeBattleRemotePlayerMarkerViewInjector.AppendViews(mission, ref __result, "HideoutAmbushMission");
        }
    }

    internal static class SpNativeBattleRemotePlayerMarkerViewInjector
    {
        private const string MissionItemContourControllerViewTypeName =
            "TaleWorlds.MountAndBlade.View.MissionViews.MissionItemContourControllerView";

        /// <summary>
        /// Works on the factory's returned array through `ref`, so any replacement array becomes
        /// the views the mission is opened with.
        /// </summary>
        public static void AppendViews(Mission mission, ref MissionView[] __result, string viewName)
        {
            try
            {
                if (!CoopSession.InSpNativeBattle || mission == null || __result == null)
                    return;

                // Runs before the marker checks, so the appended views are placed after the
                // filtered array.
                RemoveUnsafeClientSiegeContourView(mission, ref __result, viewName);

                var hasRemoteMarker = System.Linq.Enumerable.Any(
                    __result,
                    view => view is SpNativeBattleRemotePlayerMarkerView);
                // Each extra view is added at most once. If an earlier postfix or factory already
                // supplied one, it is not duplicated.
                var needsWorldMarker = !hasRemoteMarker;
                var needsSpectatorCamera = CoopSession.IsSpectator && !System.Linq.Enumerable.Any(
                    __result,
                    view => view is SpNativeBattleSpectatorCameraView);
                if (!needsWorldMarker && !needsSpectatorCamera) return;

                // Example: a 10-view result for a spectator that has neither view gives capacity 2
                // and a 12-element array. The marker goes at index 10 and the camera at 11. A
                // non-spectator gets only the marker, at index 10.
                var capacity = (needsWorldMarker ? 1 : 0) + (needsSpectatorCamera ? 1 : 0);
                var expanded = new MissionView[__result.Length + capacity];
                System.Array.Copy(__result, expanded, __result.Length);
                var index = __result.Length;
                if (needsWorldMarker) expanded[index++] = new SpNativeBattleRemotePlayerMarkerView();
                if (needsSpectatorCamera) expanded[index] = new SpNativeBattleSpectatorCameraView();
                __result = expanded;
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.Debug($"[BT REMOTE MARKER] {viewName} view injection failed: " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Acts only for the deployment-siege factory, on a client that is not also host, and only
        /// while the disable flag is off.
        /// </summary>
        private static void RemoveUnsafeClientSiegeContourView(
            Mission mission,
            ref MissionView[] views,
            string viewName)
        {
            if (!string.Equals(viewName, "SiegeMissionWithDeployment", System.StringComparison.Ordinal)
                || !CoopSession.IsClient
                || CoopSession.IsHost
                || CoopSession.DisableSpNativeClientSiegeContourGuard)
            {
                return;
            }

            var originalCount = views.Length;
            // Matches on the full type name string instead of the type itself. A null entry yields
            // a null name, which never equals the constant, so null slots are kept.
            var filtered = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(
                    views,
                    view => view?.GetType().FullName != MissionItemContourControllerViewTypeName));
            var removed = originalCount - filtered.Length;
            // When nothing matched, the original array reference is left in place and only the
            // diagnostic is written.
            if (removed <= 0)
            {
                DiagnosticLog2.DebugSpNativeBattleDiag(
                    $"[SPNATIVE CONTOUR-GUARD] no contour view found role={GetRoleName()} " +
                    $"scene={mission.SceneName ?? "?"} battleId={CoopSession.SpNativeBattleId ?? "none"} " +
                    $"transport={CoopSession.ActiveTransport}");
                return;
            }

            views = filtered;
            DiagnosticLog2.Debug(
                $"[SPNATIVE CONTOUR-GUARD] removed MissionItemContourControllerView count={removed} " +
                $"role={GetRoleName()} scene={mission.SceneName ?? "?"} " +
                $"battleId={CoopSession.SpNativeBattleId ?? "none"} transport={CoopSession.ActiveTransport}");
            DiagnosticLog2.DebugSpNativeBattleDiag(
                $"[SPNATIVE CONTOUR-GUARD] viewCount {originalCount}->{filtered.Length} " +
                "reason=client-live-siege-containment");
        }

        /// <summary>
        /// Spectator is checked first, so a spectator that is also a client reports "spectator".
        /// </summary>
        private static string GetRoleName()
        {
            if (CoopSession.IsSpectator) return "spectator";
            if (CoopSession.IsClient) return "client";
            if (CoopSession.IsHost) return "host";
            return "solo";
        }
    }

    /// <summary>
    /// The target method is resolved by name string at patch time.
    /// </summary>
    [HarmonyPatch]
    internal static class SuppressSpNativeScoreboardBattleOverPatch
    {
        private static System.DateTime _nextLogUtc = System.DateTime.MinValue;

        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("SandBox.ViewModelCollection.SPScoreboardVM:OnBattleOver");
        }

        /// <summary>
        /// Returning false skips the vanilla `OnBattleOver`. That happens only inside an SP-native
        /// battle when the battle behaviour asks for scoreboard callbacks to be suppressed.
        /// </summary>
        static bool Prefix()
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return true;
            }

            if (!SpNativeBattleBehavior.ShouldSuppressScoreboardCallbacks())
            {
                return true;
            }

            // Scoreboard callbacks normally drive the vanilla battle-result transition. SP-native
            // owns that transition from host packets instead, and the local scoreboard can depend
            // on UI URIs or SandBox hideout fields that are not present on a CampaignZero client.
            AgentSpawnBinder.ResetForThisBattle();
            LogSuppression("OnBattleOver");
            return false;
        }

        /// <summary>
        /// Throttles this message to once every five seconds, using this patch's own timestamp.
        /// </summary>
        private static void LogSuppression(string method)
        {
            if (System.DateTime.UtcNow < _nextLogUtc)
            {
                return;
            }

            string role = CoopSession.IsHost ? "HOST"
                : CoopSession.IsClient ? "CLIENT"
                : "PEER";
            DiagnosticLog2.Debug($"[{role} SPNATIVE SCOREBOARD] suppressing vanilla {method}; SP-native waits for host battle result");
            _nextLogUtc = System.DateTime.UtcNow.AddSeconds(5.0);
        }
    }

    [HarmonyPatch]
    internal static class SuppressSpNativeScoreboardBattleResultsReadyPatch
    {
        private static System.DateTime _nextLogUtc = System.DateTime.MinValue;

        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("SandBox.ViewModelCollection.SPScoreboardVM:BattleResultsReady");
        }

        /// <summary>
        /// Same gating and spawn-binder reset as the `OnBattleOver` prefix. The log is written
        /// inline with a separate five-second timestamp, so the two messages throttle
        /// independently.
        /// </summary>
        static bool Prefix()
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return true;
            }

            if (!SpNativeBattleBehavior.ShouldSuppressScoreboardCallbacks())
            {
                return true;
            }

            AgentSpawnBinder.ResetForThisBattle();

            if (System.DateTime.UtcNow >= _nextLogUtc)
            {
                string role = CoopSession.IsHost ? "HOST"
                    : CoopSession.IsClient ? "CLIENT"
                    : "PEER";

                DiagnosticLog2.Debug($"[{role} SPNATIVE SCOREBOARD] suppressing vanilla BattleResultsReady; SP-native waits for host battle result");
                _nextLogUtc = System.DateTime.UtcNow.AddSeconds(5.0);
            }

            return false;
        }
    }

    /// <summary>
    /// Shared decision logic for the Harmony finalizers on `SPScoreboardVM`. Returning null
    /// suppresses the exception, and returning it lets it propagate.
    /// </summary>
    internal static class SpNativeScoreboardCrashGuard
    {
        /// <summary>
        /// These static fields are only written here. They count swallowed exceptions and keep the
        /// most recent location and message.
        /// </summary>
        internal static int NreObservedCount;
        internal static string LastNre = "";
        private static System.DateTime _nextLogUtc = System.DateTime.MinValue;

        internal static System.Exception Swallow(System.Exception ex, string where)
        {
            if (ex == null || !CoopSession.InSpNativeBattle)
            {
                return ex;
            }

            // Uses the base exception, so a null reference wrapped in another exception still
            // qualifies.
            if (ex.GetBaseException() is not System.NullReferenceException)
            {
                return ex;
            }

            // Only a pure client swallows the exception. Host and other roles log it without
            // throttling and rethrow it.
            if (!CoopSession.IsClient || CoopSession.IsHost)
            {
                string role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "PEER";
                DiagnosticLog2.Debug(
                    $"[{role} SPNATIVE SCOREBOARD GUARD] SPScoreboardVM.{where} NRE outside client " +
                    $"synthetic encounter; propagating ex={ex.GetBaseException().Message}");
                return ex;
            }

            // On the client path the count and last message are updated on every swallow, even
            // when the log is throttled.
            NreObservedCount++;
            LastNre = where + ":" + ex.GetBaseException().Message;
            if (System.DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE SCOREBOARD GUARD] swallowed SPScoreboardVM." + where + " NRE (review risk #3) " +
                    $"count={NreObservedCount} ex={LastNre}");
                _nextLogUtc = System.DateTime.UtcNow.AddSeconds(3.0);
            }

            return null;
        }
    }

    [HarmonyPatch]
    internal static class SpNativeScoreboardInitializeCrashGuardPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("SandBox.ViewModelCollection.SPScoreboardVM:Initialize");
        }

        /// <summary>
        /// Harmony runs the finalizer after `Initialize`. A null `__exception` passes straight
        /// through `Swallow` as null.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            return SpNativeScoreboardCrashGuard.Swallow(__exception, "Initialize");
        }
    }

    [HarmonyPatch]
    internal static class SpNativeScoreboardOnTickCrashGuardPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("SandBox.ViewModelCollection.SPScoreboardVM:OnTick");
        }

        static System.Exception Finalizer(System.Exception __exception)
        {
            return SpNativeScoreboardCrashGuard.Swallow(__exception, "OnTick");
        }
    }

    [HarmonyPatch(typeof(Mission), nameof(Mission.CanTakeControlOfAgent))]
    internal static class SpNativeBattleSpectatorCanTakeControlPatch
    {
        /// <summary>
        /// Can only widen the vanilla answer from false to true, and never revokes a permission the
        /// game already granted.
        /// </summary>
        static void Postfix(Agent agentToTakeControlOf, ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (!CoopSession.IsSpectator || !CoopSession.InSpNativeBattle)
            {
                return;
            }

            var client = SpNativeBattleClientMissionBehavior.Instance;
            if (client == null)
            {
                return;
            }

            // Eligibility is decided entirely by the client mission behaviour. Its two out values
            // are discarded here.
            if (client.IsSpectatorBattleControlEligible(
                    agentToTakeControlOf,
                    out _,
                    out _))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(
        typeof(TaleWorlds.CampaignSystem.GameComponents.DefaultTroopSupplierProbabilityModel),
        nameof(TaleWorlds.CampaignSystem.GameComponents.DefaultTroopSupplierProbabilityModel
            .EnqueueTroopSpawnProbabilitiesAccordingToUnitSpawnPrioritization))]
    internal static class SpNativeBattleTroopSpawnPriorityPatches
    {
        private static readonly System.Collections.Generic.HashSet<string> LoggedParties =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private static bool _loggedPrefixInstalled;

        /// <summary>
        /// Inside an SP-native battle this replaces the game's enqueueing completely. It fills
        /// `priorityList` itself and returns false, so the vanilla method never runs. `sizeOfSide`
        /// and `forcePriorityTroops` are only logged.
        /// </summary>
        private static bool Prefix(
            TaleWorlds.CampaignSystem.MapEvents.MapEventParty battleParty,
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRoster priorityTroops,
            bool includePlayer,
            int sizeOfSide,
            bool forcePriorityTroops,
            System.Collections.Generic.List<(
                TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement,
                TaleWorlds.CampaignSystem.MapEvents.MapEventParty,
                float)> priorityList)
        {
            LogPrefixInstalledOnce();
            if (!CoopSession.InSpNativeBattle ||
                battleParty == null ||
                priorityList == null)
            {
                return true;
            }

            EnqueueDeterministicHighLevel(
                battleParty,
                priorityTroops,
                includePlayer,
                priorityList);
            LogOnce(
                battleParty,
                includePlayer,
                sizeOfSide,
                forcePriorityTroops);
            return false;
        }

        private static void EnqueueDeterministicHighLevel(
            TaleWorlds.CampaignSystem.MapEvents.MapEventParty battleParty,
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRoster priorityTroops,
            bool includePlayers,
            System.Collections.Generic.List<(
                TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement,
                TaleWorlds.CampaignSystem.MapEvents.MapEventParty,
                float)> priorityList)
        {
            // When players are excluded, every joinable non-player troop gets the same maximum
            // priority, with no bucketing or sorting.
            if (!includePlayers)
            {
                EnqueueNativeNonPlayerPriority(battleParty, priorityList);
                return;
            }

            // Shared hideout pools rebuild rosters locally; host-authored selection must win before
            // the deterministic HighLevel sort or guest indices can diverge from host packets.
            if (HideoutCoopSelectionRegistry.TryEnqueueSelection(
                battleParty,
                priorityTroops,
                priorityList))
                return;

            // Four tiers in descending base priority: heroes named in `priorityTroops`, other
            // named troops, other heroes, and everyone else.
            var includedPriority = new System.Collections.Generic.List<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement>();
            var explicitPriority = new System.Collections.Generic.List<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement>();
            var includedHero = new System.Collections.Generic.List<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement>();
            var ordinary = new System.Collections.Generic.List<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement>();

            foreach (var troop in battleParty.Troops)
            {
                if (!CanTroopJoinBattle(troop, includePlayers)) continue;

                var explicitlyIncluded = IsPriorityTroop(priorityTroops, troop);
                var isHero = troop.Troop?.IsHero == true;
                if (explicitlyIncluded && isHero)
                    includedPriority.Add(troop);
                else if (explicitlyIncluded)
                    explicitPriority.Add(troop);
                else if (isHero)
                    includedHero.Add(troop);
                else
                    ordinary.Add(troop);
            }

            // The offsets inside a bucket lie in (0, 1], so each bucket stays in its own band
            // above the next lower base.
            AddBucket(priorityList, battleParty, includedPriority, 3.0f);
            AddBucket(priorityList, battleParty, explicitPriority, 2.0f);
            AddBucket(priorityList, battleParty, includedHero, 1.0f);
            AddBucket(priorityList, battleParty, ordinary, 0.0f);
        }

        private static void EnqueueNativeNonPlayerPriority(
            TaleWorlds.CampaignSystem.MapEvents.MapEventParty battleParty,
            System.Collections.Generic.List<(
                TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement,
                TaleWorlds.CampaignSystem.MapEvents.MapEventParty,
                float)> priorityList)
        {
            foreach (var troop in battleParty.Troops)
            {
                if (!CanTroopJoinBattle(troop, false)) continue;
                // `int.MaxValue` converted to float becomes 2^31, which is above every bucket
                // value from the player path.
                priorityList.Add((
                    troop,
                    battleParty,
                    (float)int.MaxValue));
            }
        }

        private static void AddBucket(
            System.Collections.Generic.List<(
                TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement,
                TaleWorlds.CampaignSystem.MapEvents.MapEventParty,
                float)> priorityList,
            TaleWorlds.CampaignSystem.MapEvents.MapEventParty battleParty,
            System.Collections.Generic.List<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement> bucket,
            float basePriority)
        {
            // Skipping empty buckets also avoids dividing by zero in the offset below.
            if (bucket.Count == 0) return;

            // Sorts ascending by level, with the player character keyed to `int.MaxValue` so it
            // comes last. Ties are broken by `StringId`, descending in ordinal order, so host and
            // guest produce the same order for the same roster.
            var sorted = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable
                    .OrderBy(bucket, (System.Func<TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement, int>)(t => SpawnPriorityKey(t)))
                    .ThenByDescending(t => t.Troop?.StringId ?? string.Empty, System.StringComparer.Ordinal));
            for (var index = 0; index < sorted.Count; index++)
            {
                // Example: four troops with base 2.0 receive 2.25, 2.5, 2.75 and 3.0. The
                // last-sorted troop, such as the player or the highest level, gets the largest
                // value.
                priorityList.Add((
                    sorted[index],
                    battleParty,
                    basePriority + (index + 1) / (float)sorted.Count));
            }
        }

        private static int SpawnPriorityKey(
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement troop)
        {
            // A null character counts as level 0.
            return troop.Troop?.IsPlayerCharacter == true
                ? int.MaxValue
                : troop.Troop?.Level ?? 0;
        }

        private static bool CanTroopJoinBattle(
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement troop,
            bool includePlayers)
        {
            // Wounded, routed and killed troops never join. The player character is admitted only
            // when `includePlayers` is true.
            if (troop.IsWounded || troop.IsRouted || troop.IsKilled) return false;
            return includePlayers || troop.Troop?.IsPlayerCharacter != true;
        }

        private static bool IsPriorityTroop(
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRoster priorityTroops,
            TaleWorlds.CampaignSystem.Roster.FlattenedTroopRosterElement troop)
        {
            // Matches by reference on the character object, so a different instance describing the
            // same troop does not count.
            if (priorityTroops == null || troop.Troop == null) return false;
            foreach (var priority in priorityTroops)
            {
                if (ReferenceEquals(priority.Troop, troop.Troop)) return true;
            }
            return false;
        }

        private static void LogOnce(
            TaleWorlds.CampaignSystem.MapEvents.MapEventParty battleParty,
            bool includePlayers,
            int sizeOfSide,
            bool forcePriorityTroops)
        {
            // Keys on battle id plus party id. The private set here is only ever added to, so each
            // pair is logged once for the life of the process.
            var battleId = CoopSession.SpNativeBattleId ?? string.Empty;
            var partyId = battleParty.Party?.MobileParty?.StringId
                ?? battleParty.Party?.Name?.ToString()
                ?? "unknown";
            var key = battleId + "|" + partyId;
            if (!LoggedParties.Add(key)) return;

            DiagnosticLog2.Debug(
                "[SPNATIVE SPAWN-PRIORITY] forced deterministic HighLevel " +
                $"battleId={battleId} party={partyId} includePlayers={(includePlayers ? 1 : 0)} " +
                $"sizeOfSide={sizeOfSide} forcePriorityTroops={(forcePriorityTroops ? 1 : 0)}");
        }

        /// <summary>
        /// Logs once per process, on the first call, so the patch's installation shows up in the
        /// log.
        /// </summary>
        private static void LogPrefixInstalledOnce()
        {
            if (_loggedPrefixInstalled) return;
            _loggedPrefixInstalled = true;
            DiagnosticLog2.Info("[SPNATIVE SPAWN-PRIORITY] Harmony prefix entered");
        }
    }

    /// <summary>
    /// Three gates, each needing its own session flag, an SP-native battle, and a client role that
    /// is not a spectator. The first two gates also need an active hideout battle, and the ambush
    /// gate needs an active hideout ambush.
    /// </summary>
    internal static class SpNativeClientSpawnAuthority
    {
        public static bool Active
        {
            get
            {
                if (!CoopSession.SpNativeHostAuthoritativeClientSpawn)
                {
                    return false;
                }

                if (!CoopSession.InSpNativeBattle)
                {
                    return false;
                }

                if (!CoopSession.IsClient || CoopSession.IsSpectator)
                {
                    return false;
                }

                return HideoutMissionChecks.IsHideoutBattleActive();
            }
        }

        public static bool SuppressHideoutDefenderSpawn
        {
            get
            {
                if (!CoopSession.SpNativeHostAuthoritativeHideoutBandits)
                {
                    return false;
                }

                if (!CoopSession.InSpNativeBattle)
                {
                    return false;
                }

                if (!CoopSession.IsClient || CoopSession.IsSpectator)
                {
                    return false;
                }

                return HideoutMissionChecks.IsHideoutBattleActive();
            }
        }

        public static bool IsHostAuthoritativeDefender(byte teamSide)
        {
            // Team side 1 is treated as the hideout defender side.
            return teamSide == 1 && SuppressHideoutDefenderSpawn;
        }

        public static bool SuppressHideoutAmbushReinforcement
        {
            get
            {
                if (!CoopSession.SpNativeHostAuthoritativeHideoutReinforcements)
                {
                    return false;
                }

                if (!CoopSession.InSpNativeBattle)
                {
                    return false;
                }

                if (!CoopSession.IsClient || CoopSession.IsSpectator)
                {
                    return false;
                }

                return HideoutMissionChecks.IsHideoutAmbushActive();
            }
        }

        public static bool IsHostAuthoritativeAmbushReinforcement(
            SpNativeBattle.BattleAgentSpawnPacket packet)
        {
            // Applies to side-0 ambush reinforcement packets, except those whose controlling
            // player id is 1.
            return packet.TeamSide == 0
                && packet.SpawnContext == BattleAgentSpawnContexts.HideoutAmbushReinforcement
                && packet.ControllingPlayerId != 1
                && SuppressHideoutAmbushReinforcement;
        }

        public static bool IsHostAuthoritativeAmbushPlayerRepresentation(
            SpNativeBattle.BattleAgentSpawnPacket packet)
        {
            // Applies to side-0 packets with no owning or controlling player that carry a hero id,
            // as long as ambush reinforcement suppression is in effect.
            return packet.TeamSide == 0
                && packet.OwnerPlayerId == 0
                && packet.ControllingPlayerId == 0
                && !string.IsNullOrEmpty(packet.HeroStringId)
                && SuppressHideoutAmbushReinforcement;
        }
    }

    [HarmonyPatch]
    internal static class SpNativeClientHideoutInitialSpawnSuppressionPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "SandBox.Missions.MissionLogics.Hideout.HideoutMissionController+MissionSide:SpawnTroops");
        }

        private static bool _loggedOnce;

        /// <summary>
        /// Full host-authoritative spawn suppresses both sides. Otherwise only the defender side is
        /// skipped when defender suppression is on.
        /// </summary>
        static bool Prefix(object __instance)
        {
            if (SpNativeClientSpawnAuthority.Active)
            {
                LogOnce("SpawnTroops (initial, full HA)");
                return false;
            }

            if (SpNativeClientSpawnAuthority.SuppressHideoutDefenderSpawn && IsDefenderSide(__instance))
            {
                LogOnce("SpawnTroops (bandit side)");
                return false;
            }

            return true;
        }

        internal static bool IsDefenderSide(object missionSide)
        {
            try
            {
                // Reads the private `_side` field by reflection. Any failure reports "not
                // defender", so the vanilla spawn goes ahead.
                var side = Traverse.Create(missionSide).Field("_side").GetValue<BattleSideEnum>();
                return side == BattleSideEnum.Defender;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One flag is shared with the boss-fight patch, so only the first suppression of either
        /// kind is logged until `ResetLog` re-arms it.
        /// </summary>
        internal static void LogOnce(string where)
        {
            if (_loggedOnce)
            {
                return;
            }

            _loggedOnce = true;
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE HA-SPAWN] suppressing vanilla hideout {where}; placing agents from host packets (host-authoritative client spawn)");
        }

        internal static void ResetLog()
        {
            _loggedOnce = false;
        }

    }

    [HarmonyPatch]
    internal static class SpNativeClientHideoutBossSpawnSuppressionPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "SandBox.Missions.MissionLogics.Hideout.HideoutMissionController+MissionSide:SpawnRemainingTroopsForBossFight");
        }

        static bool Prefix()
        {
            // Unlike the initial-spawn prefix, this one does not check the side, so either flag
            // suppresses the boss-fight spawn.
            if (!SpNativeClientSpawnAuthority.Active && !SpNativeClientSpawnAuthority.SuppressHideoutDefenderSpawn)
            {
                return true;
            }

            SpNativeClientHideoutInitialSpawnSuppressionPatch.LogOnce("SpawnRemainingTroopsForBossFight (boss)");
            return false;
        }
    }
}
