/*
 * Lets the host carry out a client's request to call hideout stealth-area reinforcements by
 * running the game's own object-use path as the host's main agent, and ties the agents spawned by
 * it to the area. HandleClientReinforcementCall checks the battle id, reads the stealth logic's
 * private area list through reflection, and wraps mission.OnObjectUsed between BeginHostApply and
 * EndHostApply. While that window is open, TryRecordCurrentSpawn maps each reported host agent
 * index to the area. The context is static and shared across calls, and ClearForBattle resets it
 * between battles. A Harmony prefix also credits the main agent for sentry removals, and the
 * reflection helpers return fallback values instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using HarmonyLib;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Prefix on sentry removal that swaps the affector for Agent.Main, so a sentry taken down by
    /// any other agent, or by none, is handled as if the host's main agent did it. It only does
    /// this in an SP-native coop battle.
    /// </summary>
    [HarmonyPatch(typeof(StealthAreaMissionLogic), "OnAgentRemoved")]
    internal static class StealthAreaCoopUsePointEnablePatch
    {
        /// <summary>
        /// Caps the substitution log at 20 lines per process, because the counter is static and
        /// never reset.
        /// </summary>
        private static int _logCount;

        static void Prefix(
            StealthAreaMissionLogic __instance,
            Agent affectedAgent,
            ref Agent affectorAgent)
        {
            if (!CoopSession.InSpNativeBattle) return;

            var replacement = Agent.Main;
            if (replacement == null) return;
            // An affector that is already the main agent needs no change.
            if (affectorAgent != null && affectorAgent.IsMainAgent) return;
            // Removals of agents that are not sentries pass through with their original affector.
            if (affectedAgent == null || !__instance.IsSentry(affectedAgent)) return;

            // Because the parameter is ref, the replaced agent is what the original OnAgentRemoved
            // receives.
            affectorAgent = replacement;
            if (_logCount < 20)
            {
                _logCount++;
                DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] use-point enable fix: substituted Agent.Main affector for " +
                    $"sentry removal idx={affectedAgent.Index} role={(CoopSession.IsHost ? "host" : "client")} battleId={CoopSession.SpNativeBattleId}");
            }
        }
    }

    /// <summary>
    /// Host-side native object-use path for Hideout stealth reinforcements.
    /// The client action is applied as the host's Agent.Main and attributed here.
    /// </summary>
    internal static class HideoutAmbushReinforcementContext
    {
        /// <summary>
        /// True only between BeginHostApply and EndHostApply, so spawns outside a relayed apply are
        /// never recorded.
        /// </summary>
        private static bool _isHostApplyingReinforcement;
        private static int _currentAreaIndex = -1;
        private static string _currentSource = "";
        /// <summary>
        /// Host agent index to stealth-area index for every spawn recorded during an apply. It
        /// persists across applies until ClearForBattle.
        /// </summary>
        private static readonly Dictionary<ushort, int> HostIndexToArea = new Dictionary<ushort, int>();

        public static bool IsHostApplyingReinforcement => _isHostApplyingReinforcement;
        public static int CurrentAreaIndex => _currentAreaIndex;
        public static string CurrentSource => _currentSource;
        /// <summary>
        /// The Last* values are set by BeginHostApply and survive EndHostApply, so they can still
        /// be read after the apply has finished.
        /// </summary>
        public static int LastTriggeredAreaIndex { get; private set; } = -1;
        public static string LastTriggeredBattleId { get; private set; } = "";
        public static int LastApplySpawnCount { get; private set; }

        /// <summary>
        /// Opens the apply window. Callers must pair it with EndHostApply;
        /// HandleClientReinforcementCall does this in a finally block.
        /// </summary>
        public static void BeginHostApply(int areaIndex, string source)
        {
            _isHostApplyingReinforcement = true;
            _currentAreaIndex = areaIndex;
            _currentSource = source ?? "";
            LastApplySpawnCount = 0;
            LastTriggeredAreaIndex = areaIndex;
            LastTriggeredBattleId = CoopSession.SpNativeBattleId ?? "";
        }

        /// <summary>
        /// Closes the window but keeps HostIndexToArea and the Last* values.
        /// </summary>
        public static void EndHostApply()
        {
            _isHostApplyingReinforcement = false;
            _currentAreaIndex = -1;
            _currentSource = "";
        }

        /// <summary>
        /// Returns false with areaIndex -1 outside a window. Inside one, it maps the index and
        /// bumps LastApplySpawnCount; a repeated index overwrites its earlier area.
        /// </summary>
        public static bool TryRecordCurrentSpawn(ushort hostIndex, out int areaIndex, out string source)
        {
            areaIndex = _currentAreaIndex;
            source = _currentSource;
            if (!_isHostApplyingReinforcement || areaIndex < 0) return false;

            HostIndexToArea[hostIndex] = areaIndex;
            LastApplySpawnCount++;
            return true;
        }

        public static bool TryGetAreaIndex(ushort hostIndex, out int areaIndex)
        {
            return HostIndexToArea.TryGetValue(hostIndex, out areaIndex);
        }

        /// <summary>
        /// Full reset: clears the index map, the Last* values and any open window.
        /// </summary>
        public static void ClearForBattle(string battleId)
        {
            HostIndexToArea.Clear();
            LastApplySpawnCount = 0;
            LastTriggeredAreaIndex = -1;
            LastTriggeredBattleId = "";
            EndHostApply();
            DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] cleared reinforcement context battleId={battleId}");
        }
    }

    internal static class HideoutAmbushReinforcementSync
    {
        /// <summary>
        /// Host-only handler for a client's stealth reinforcement call. It replays the use point as
        /// the host's main agent and marks the point consumed once the area reports reinforcements
        /// called.
        /// </summary>
        public static void HandleClientReinforcementCall(string battleId, int areaIndex)
        {
            if (!CoopSession.IsHost) return;
            // The call is dropped only when both ids are non-empty and differ. An empty id on
            // either side is accepted as current.
            if (!string.IsNullOrEmpty(battleId) &&
                !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                battleId != CoopSession.SpNativeBattleId)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT] stealth reinforcement call for stale battleId={battleId} (current={CoopSession.SpNativeBattleId}); ignoring");
                return;
            }

            try
            {
                var mission = Mission.Current;
                var stealth = mission?.GetMissionBehavior<StealthAreaMissionLogic>();
                var ambush = mission?.GetMissionBehavior<HideoutAmbushMissionController>();
                if (mission == null || stealth == null || ambush == null)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] object-use apply skipped source=client battleId={battleId} " +
                        $"area={areaIndex} reason=missing-mission-behavior mission={(mission != null ? 1 : 0)} " +
                        $"stealth={(stealth != null ? 1 : 0)} controller={(ambush != null ? 1 : 0)}");
                    return;
                }

                // _stealthAreaData is a private list on the stealth logic, and areaIndex is a
                // position in it, the same positions FindAreaIndex returns.
                var areaData = Traverse.Create(stealth).Field("_stealthAreaData").GetValue() as IList;
                if (areaData == null || areaIndex < 0 || areaIndex >= areaData.Count)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] stealth reinforcement call areaIndex={areaIndex} out of range " +
                        $"(count={areaData?.Count ?? -1})");
                    return;
                }

                var area = areaData[areaIndex];
                // A second call for the same area is ignored here rather than re-running
                // OnObjectUsed.
                if (IsAreaReinforcementCalled(area))
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] object-use apply skipped source=client battleId={battleId} " +
                        $"area={areaIndex} reason=already-called controllerState={DescribeControllerState(ambush)} " +
                        $"timerArmed={(IsControllerTimerArmed(ambush) ? 1 : 0)}");
                    return;
                }

                var usePoint = Traverse.Create(area).Field("StealthAreaUsePoint").GetValue() as UsableMissionObject;
                if (usePoint == null)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] object-use apply skipped source=client area={areaIndex} reason=no-use-point");
                    return;
                }

                // Counted before and after the apply, so the two log lines show how many active
                // player-team agents appeared.
                int allyBefore = CountPlayerTeamAgents(mission);
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] object-use apply begin source=client battleId={battleId} " +
                    $"area={areaIndex} controllerState={DescribeControllerState(ambush)} " +
                    $"timerArmed={(IsControllerTimerArmed(ambush) ? 1 : 0)} stealthCalledBefore=0 " +
                    $"allyCountBefore={allyBefore} usePointHash={usePoint.GetHashCode()}");

                HideoutAmbushReinforcementContext.BeginHostApply(areaIndex, "client");
                try
                {
                    // The game handles the use as if the host's own main agent used the point.
                    // Spawns it triggers fall inside the open window.
                    mission.OnObjectUsed(Agent.Main, usePoint);
                }
                finally
                {
                    // The finally block closes the window even if OnObjectUsed throws. The catch
                    // below calls EndHostApply again, which is harmless because it only resets
                    // fields.
                    HideoutAmbushReinforcementContext.EndHostApply();
                }

                bool stealthCalledAfter = IsAreaReinforcementCalled(area);
                if (stealthCalledAfter)
                {
                    // Reinforcements were called for this area; mark its use
                    // point consumed so the host cannot trigger it again.
                    MarkStealthUsePointConsumed(usePoint, areaIndex, "client-relay");
                }
                // The ally count is taken after the window has closed, so it also includes agents
                // that were not recorded as reinforcement spawns.
                int allyAfter = CountPlayerTeamAgents(mission);
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] object-use apply end source=client area={areaIndex} " +
                    $"controllerState={DescribeControllerState(ambush)} " +
                    $"timerArmed={(IsControllerTimerArmed(ambush) ? 1 : 0)} " +
                    $"stealthCalledAfter={(stealthCalledAfter ? 1 : 0)} allyCountAfter={allyAfter} " +
                    $"spawnDelta={HideoutAmbushReinforcementContext.LastApplySpawnCount}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] stealth reinforcement call failed: {ex.GetType().Name}: {ex.Message}");
                HideoutAmbushReinforcementContext.EndHostApply();
            }
        }

        /// <summary>
        /// Tries IsReinforcementCalled as a property first and then as a field. If both reads fail
        /// it returns false, so the caller treats the area as not yet called.
        /// </summary>
        internal static bool IsAreaReinforcementCalled(object stealthAreaData)
        {
            try
            {
                return Traverse.Create(stealthAreaData)
                    .Property("IsReinforcementCalled")
                    .GetValue<bool>();
            }
            catch (Exception propertyEx)
            {
                try
                {
                    return Traverse.Create(stealthAreaData)
                        .Field("IsReinforcementCalled")
                        .GetValue<bool>();
                }
                catch (Exception fieldEx)
                {
                    DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] IsReinforcementCalled reflection failed: " +
                        $"property={propertyEx.GetType().Name}:{propertyEx.Message} field={fieldEx.GetType().Name}:{fieldEx.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Matches by reference against each area's StealthAreaUsePoint. Returns -1 for no match, a
        /// null list or a reflection failure.
        /// </summary>
        internal static int FindAreaIndex(StealthAreaMissionLogic stealth, UsableMissionObject usedObject)
        {
            try
            {
                var areaData = Traverse.Create(stealth).Field("_stealthAreaData").GetValue() as IList;
                if (areaData == null) return -1;
                for (int i = 0; i < areaData.Count; i++)
                {
                    var usePoint = Traverse.Create(areaData[i])
                        .Field("StealthAreaUsePoint").GetValue() as UsableMissionObject;
                    if (ReferenceEquals(usePoint, usedObject)) return i;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] stealth area lookup failed: {ex.GetType().Name}: {ex.Message}");
            }
            return -1;
        }

        /// <summary>
        /// Returns null for an out-of-range index or a failed read, without logging the range case.
        /// </summary>
        internal static object TryGetAreaByIndex(StealthAreaMissionLogic stealth, int areaIndex)
        {
            try
            {
                var areaData = Traverse.Create(stealth).Field("_stealthAreaData").GetValue() as IList;
                if (areaData == null || areaIndex < 0 || areaIndex >= areaData.Count) return null;
                return areaData[areaIndex];
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] stealth area get failed area={areaIndex}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns "missing" for no controller, "null" for an unset state field, or
        /// "reflection-failed:&lt;type&gt;" instead of throwing.
        /// </summary>
        internal static string DescribeControllerState(HideoutAmbushMissionController controller)
        {
            if (controller == null) return "missing";
            try
            {
                return Traverse.Create(controller)
                    .Field("_currentHideoutMissionState").GetValue()?.ToString() ?? "null";
            }
            catch (Exception ex)
            {
                return $"reflection-failed:{ex.GetType().Name}";
            }
        }

        /// <summary>
        /// The timer counts as armed whenever its field holds any object. A failed read counts as
        /// not armed.
        /// </summary>
        internal static bool IsControllerTimerArmed(HideoutAmbushMissionController controller)
        {
            if (controller == null) return false;
            try
            {
                return Traverse.Create(controller)
                    .Field("_waitTimerToChangeStealthModeIntoBattle").GetValue() != null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] controller timer reflection failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Falls back to the main agent's team when PlayerTeam is null. Returns 0 when the agent
        /// list is null and -1 on an exception, so -1 in the logs means the count failed.
        /// </summary>
        internal static int CountPlayerTeamAgents(Mission mission)
        {
            try
            {
                var playerTeam = mission.PlayerTeam ?? mission.MainAgent?.Team;
                return mission.Agents?.Count(a => a != null && a.Team == playerTeam && a.IsActive()) ?? 0;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[SPNATIVE HIDEOUT REINF] ally count failed: {ex.GetType().Name}: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Sets the use point's private _isAlreadyUsed flag. A failure is only logged, so the
        /// caller carries on either way.
        /// </summary>
        internal static void MarkStealthUsePointConsumed(UsableMissionObject usePoint, int areaIndex, string source)
        {
            try
            {
                Traverse.Create(usePoint).Field("_isAlreadyUsed").SetValue(true);
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] marked stealth use point consumed source={source} area={areaIndex}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT REINF] failed to mark use point consumed source={source} area={areaIndex}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Goes through ghost ids in order and returns the party of the first mobile party whose
        /// StringId matches. An earlier id wins over a later one, and it returns null if none
        /// match.
        /// </summary>
        internal static PartyBase ResolveHostGhostParty()
        {
            foreach (var ghostId in CoopSession.GhostPartyIds)
            {
                foreach (var mobileParty in MobileParty.All)
                {
                    if (mobileParty == null || mobileParty.StringId != ghostId || mobileParty.Party == null) continue;
                    return mobileParty.Party;
                }
            }

            return null;
        }
    }
}
