/*
 * Adjusts native siege-engine behaviour during SpNative battles. A deployment guard forces
 * external-ammo detachment weights to float.MinValue while siege loading, deployment or agent
 * teleporting is in progress. A ladder State setter postfix passes every new state to
 * SpNativeSiegeLadderSyncBehavior. On clients and spectators, the tower tick prefixes skip native
 * ticks once a tower has arrived; they share SpNativeSiegeTowerClientArrivalGuard and time each
 * call with PerfProbe. A detachment-scoring prefix clears stale moving agents from standing
 * points, and its finalizer turns scoring exceptions into float.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Gated only on InSpNativeBattle, so this guard also runs on the host. The same method is also
    /// a target of SpNativeClientUsableMachineDetachmentGuardPatch further below.
    /// </summary>
    [HarmonyPatch(typeof(RangedSiegeWeapon), "GetDetachmentWeightAuxForExternalAmmoWeapons")]
    internal static class SpNativeSiegeExternalAmmoDeploymentGuardPatch
    {
        private static int _logCount;
        private const int LogCap = 20;

        private static bool Prefix(RangedSiegeWeapon __instance, BattleSideEnum side, ref float __result)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return true;
            }

            Mission mission = Mission.Current;
            if (mission == null)
            {
                return true;
            }

            // Two conditions must both hold: a SiegeDeploymentMissionController or a
            // MissionSiegeEnginesLogic is present, and the mission is still loading, is in
            // Deployment mode, or is teleporting agents. Otherwise native scoring runs unchanged.
            if ((!ReferenceEquals(
                    mission.GetMissionBehavior<SiegeDeploymentMissionController>(),
                    null) ||
                !ReferenceEquals(
                    mission.GetMissionBehavior<MissionSiegeEnginesLogic>(),
                    null)) &&
                (!mission.IsLoadingFinished ||
                    mission.Mode == MissionMode.Deployment ||
                    mission.IsTeleportingAgents))
            {
                // float.MinValue is the lowest float, and it is returned in place of the native
                // weight. The native method is skipped by the false return below.
                __result = float.MinValue;
                // Logging stops after 20 guarded calls. The role tag is HOST, CLIENT or PEER
                // depending on the session flags.
                if (_logCount < LogCap)
                {
                    _logCount++;
                    string role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "PEER";
                    DiagnosticLog2.LogLow(
                        $"[{role} SPNATIVE SIEGE DEPLOY] guarded external-ammo detachment " +
                        $"id={__instance?.Id.Id ?? -1} side={side} mode={mission.Mode} " +
                        $"loadingFinished={(mission.IsLoadingFinished ? 1 : 0)} " +
                        $"teleporting={(mission.IsTeleportingAgents ? 1 : 0)}");
                }

                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(SiegeLadder), nameof(SiegeLadder.State), MethodType.Setter)]
    internal static class SpNativeSiegeLadderStatePatch
    {
        /// <summary>
        /// A postfix runs after the setter, so BroadcastStateEdge receives the value that was just
        /// assigned. No session check is made here, so every assignment is passed on.
        /// </summary>
        private static void Postfix(SiegeLadder __instance, SiegeLadder.LadderState value)
        {
            BannerlordTogether.SpNativeBattle.SpNativeSiegeLadderSyncBehavior.BroadcastStateEdge(__instance, value);
        }
    }

    internal static class SpNativeSiegeTowerClientArrivalGuard
    {
        private const int LogCap = 20;
        private static int _tickLogCount;
        private static int _parallelLogCount;

        /// <summary>
        /// True only when all of these hold: an SpNative battle, a client or spectator session, a
        /// current mission with siege engines logic or a deployment controller, and a non-null
        /// tower. The tower must also report arrival, either on itself or on its MovementComponent;
        /// a null tower gives false.
        /// </summary>
        public static bool ShouldSuppressArrivedClientTowerTick(SiegeTower tower)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return false;
            }

            if (!CoopSession.IsClient && !CoopSession.IsSpectator)
            {
                return false;
            }

            Mission mission = Mission.Current;
            if (mission == null)
            {
                return false;
            }

            bool hasSiegeWeaponLogic = !ReferenceEquals(
                    mission.GetMissionBehavior<MissionSiegeEnginesLogic>(),
                    null) ||
                !ReferenceEquals(
                    mission.GetMissionBehavior<SiegeDeploymentMissionController>(),
                    null);
            if (!hasSiegeWeaponLogic)
            {
                return false;
            }

            return tower != null &&
                   (tower.HasArrivedAtTarget ||
                    tower.MovementComponent?.HasArrivedAtTarget == true);
        }

        public static void LogSuppressed(SiegeTower tower, string method)
        {
            // Keeps a separate counter per tick path. Only the exact ordinal name "OnTickParallel"
            // uses the parallel counter; any other name uses the tick counter.
            bool isParallel = string.Equals(method, "OnTickParallel", StringComparison.Ordinal);
            int count = isParallel ? _parallelLogCount : _tickLogCount;
            // The first 20 calls per path log; after that, a call logs only when the count is a
            // multiple of 60. For example, counts 20–59 are silent and count 60 logs. The counter
            // increases on skipped calls too, so the every-60 rhythm holds.
            if (count >= LogCap && count % 60 != 0)
            {
                SetLogCount(isParallel, count + 1);
                return;
            }

            SetLogCount(isParallel, count + 1);
            DiagnosticLog2.LogLow(
                "[CLIENT SPNATIVE SIEGE TOWER] suppressed native " +
                $"{method} after arrival id={tower?.Id.Id ?? -1} " +
                $"arrived={tower?.HasArrivedAtTarget.ToString() ?? "?"} " +
                $"movementArrived={tower?.MovementComponent?.HasArrivedAtTarget.ToString() ?? "?"} " +
                $"state={tower?.State.ToString() ?? "?"}");
        }

        private static void SetLogCount(bool isParallel, int value)
        {
            if (isParallel)
            {
                _parallelLogCount = value;
            }
            else
            {
                _tickLogCount = value;
            }
        }
    }

    [HarmonyPatch(typeof(SiegeTower), "OnTick")]
    internal static class SpNativeSiegeTowerClientOnTickGuardPatch
    {
        private static bool Prefix(SiegeTower __instance)
        {
            // The timestamp is taken before the decision, so both outcomes record elapsed time.
            // The bool passed to RecordSuppression says whether the native OnTick was skipped.
            long callStart = PerfProbe.StartTimestamp();
            if (!SpNativeSiegeTowerClientArrivalGuard.ShouldSuppressArrivedClientTowerTick(
                    __instance))
            {
                PerfProbe.RecordSuppression(
                    callStart,
                    "spnative-siege-hooks",
                    "SiegeTower.OnTick",
                    false,
                    "");
                return true;
            }

            SpNativeSiegeTowerClientArrivalGuard.LogSuppressed(__instance, "OnTick");
            PerfProbe.RecordSuppression(
                callStart,
                "spnative-siege-hooks",
                "SiegeTower.OnTick",
                true,
                "");
            return false;
        }
    }

    [HarmonyPatch(typeof(SiegeTower), "OnTickParallel")]
    internal static class SpNativeSiegeTowerClientOnTickParallelGuardPatch
    {
        /// <summary>
        /// Same decision as the OnTick guard. Passing "OnTickParallel" to LogSuppressed gives this
        /// path its own log throttle.
        /// </summary>
        private static bool Prefix(SiegeTower __instance)
        {
            long callStart = PerfProbe.StartTimestamp();
            if (!SpNativeSiegeTowerClientArrivalGuard.ShouldSuppressArrivedClientTowerTick(
                    __instance))
            {
                PerfProbe.RecordSuppression(
                    callStart,
                    "spnative-siege-hooks",
                    "SiegeTower.OnTickParallel",
                    false,
                    "");
                return true;
            }

            SpNativeSiegeTowerClientArrivalGuard.LogSuppressed(__instance, "OnTickParallel");
            PerfProbe.RecordSuppression(
                callStart,
                "spnative-siege-hooks",
                "SiegeTower.OnTickParallel",
                true,
                "");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SpNativeClientUsableMachineDetachmentGuardPatch
    {
        private const int LogCap = 40;
        private static int _logCount;

        /// <summary>
        /// Harmony applies this single prefix and finalizer to every yielded method. Typing
        /// __instance as UsableMachine lets one signature cover the subclasses listed.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(UsableMachine),
                "GetDetachmentWeightAux");
            yield return AccessTools.Method(
                typeof(RangedSiegeWeapon),
                "GetDetachmentWeightAux");
            yield return AccessTools.Method(
                typeof(RangedSiegeWeapon),
                "GetDetachmentWeightAuxForExternalAmmoWeapons");
            yield return AccessTools.Method(
                typeof(Mangonel),
                "GetDetachmentWeightAux");
            yield return AccessTools.Method(
                typeof(Trebuchet),
                "GetDetachmentWeightAux");
            yield return AccessTools.Method(
                typeof(StonePile),
                "GetDetachmentWeightAux");
            yield return AccessTools.Method(
                typeof(SiegeLadder),
                "GetDetachmentWeightAux");
        }

        private static bool Prefix(
            UsableMachine __instance,
            MethodBase __originalMethod,
            BattleSideEnum side,
            ref float __result)
        {
            long hookStart = PerfProbe.StartTimestamp();
            // The "Type.Method" hook name is built only when PerfProbe is enabled; otherwise an
            // empty string is passed.
            string hookName = PerfProbe.IsEnabled()
                ? (__originalMethod?.DeclaringType?.Name ?? "unknown") + "." +
                  (__originalMethod?.Name ?? "unknown")
                : string.Empty;
            // Only clients and spectators in an SpNative battle, with MissionSiegeEnginesLogic
            // present, get the stale-agent scan. All other sessions run native scoring untouched.
            if (!CoopSession.InSpNativeBattle ||
                (!CoopSession.IsClient && !CoopSession.IsSpectator))
            {
                PerfProbe.RecordSuppression(
                    hookStart,
                    "spnative-siege-hooks",
                    hookName,
                    false,
                    "");
                return true;
            }

            Mission mission = Mission.Current;
            if (mission == null ||
                mission.GetMissionBehavior<MissionSiegeEnginesLogic>() == null)
            {
                PerfProbe.RecordSuppression(
                    hookStart,
                    "spnative-siege-hooks",
                    hookName,
                    false,
                    "");
                return true;
            }

            try
            {
                // Whether or not anything was cleared, the prefix returns true and native scoring
                // then runs. Clearing only adds a log line and does not count as a suppression.
                if (!TryClearInvalidMovingAgents(
                        __instance,
                        mission,
                        out int clearedCount,
                        out string firstReason))
                {
                    PerfProbe.RecordSuppression(
                        hookStart,
                        "spnative-siege-hooks",
                        hookName,
                        false,
                        "");
                    return true;
                }

                // _logCount is shared with the catch block and the Finalizer, so all three log
                // paths together write at most 40 lines.
                if (_logCount < LogCap)
                {
                    _logCount++;
                    string role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
                    DiagnosticLog2.LogLow(
                        $"[{role} SPNATIVE SIEGE DETACH] cleared stale moving agent before UsableMachine detachment scoring " +
                        $"machine={__instance?.GetType().Name ?? "unknown"} " +
                        $"id={__instance?.Id.Id ?? -1} " +
                        $"method={__originalMethod?.DeclaringType?.Name ?? "unknown"}" +
                        $".{__originalMethod?.Name ?? "unknown"} " +
                        $"side={side} cleared={clearedCount} firstReason={firstReason}");
                }

                PerfProbe.RecordSuppression(
                    hookStart,
                    "spnative-siege-hooks",
                    hookName,
                    false,
                    "");
                return true;
            }
            catch (Exception ex)
            {
                // If the scan itself throws, the weight is forced to float.MinValue and the native
                // method is skipped. PerfProbe records this as a suppression.
                __result = float.MinValue;
                if (_logCount < LogCap)
                {
                    _logCount++;
                    string role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
                    DiagnosticLog2.LogLow(
                        $"[{role} SPNATIVE SIEGE DETACH] guarded UsableMachine detachment scoring after stale-moving-agent scan failed " +
                        $"machine={__instance?.GetType().Name ?? "unknown"} " +
                        $"id={__instance?.Id.Id ?? -1} " +
                        $"method={__originalMethod?.DeclaringType?.Name ?? "unknown"}" +
                        $".{__originalMethod?.Name ?? "unknown"} " +
                        $"side={side} error={ex.GetType().Name}:{ex.Message}");
                }

                PerfProbe.RecordSuppression(
                    hookStart,
                    "spnative-siege-hooks",
                    hookName,
                    true,
                    "");
                return false;
            }
        }

        /// <summary>
        /// A finalizer returning null swallows the exception, and returning it rethrows. Exceptions
        /// are swallowed, with the result forced to float.MinValue, only for clients or spectators
        /// whose mission has MissionSiegeEnginesLogic. Everywhere else the exception passes
        /// through.
        /// </summary>
        private static Exception Finalizer(
            UsableMachine __instance,
            MethodBase __originalMethod,
            BattleSideEnum side,
            ref float __result,
            Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!CoopSession.InSpNativeBattle ||
                (!CoopSession.IsClient && !CoopSession.IsSpectator))
            {
                return __exception;
            }

            Mission mission = Mission.Current;
            if (mission == null ||
                mission.GetMissionBehavior<MissionSiegeEnginesLogic>() == null)
            {
                return __exception;
            }

            __result = float.MinValue;
            if (_logCount < LogCap)
            {
                _logCount++;
                string role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
                DiagnosticLog2.LogLow(
                    $"[{role} SPNATIVE SIEGE DETACH] suppressed UsableMachine detachment scoring exception " +
                    $"machine={__instance?.GetType().Name ?? "unknown"} " +
                    $"id={__instance?.Id.Id ?? -1} " +
                    $"method={__originalMethod?.DeclaringType?.Name ?? "unknown"}" +
                    $".{__originalMethod?.Name ?? "unknown"} " +
                    $"side={side} error={__exception.GetType().Name}:{__exception.Message}");
            }

            return null;
        }

        /// <summary>
        /// Walks the standing points from last to first. For each point with an AI moving toward it
        /// whose MovingAgent fails TryGetInvalidMovingAgentReason, that agent is removed.
        /// firstReason records only the first point cleared, which is the highest index because of
        /// the reverse walk. Null StandingPoints gives false, 0 and "none".
        /// </summary>
        private static bool TryClearInvalidMovingAgents(
            UsableMachine machine,
            Mission mission,
            out int clearedCount,
            out string firstReason)
        {
            clearedCount = 0;
            firstReason = "none";
            if (machine?.StandingPoints == null)
            {
                return false;
            }

            for (int i = machine.StandingPoints.Count - 1; i >= 0; i--)
            {
                StandingPoint standingPoint = machine.StandingPoints[i];
                if (standingPoint == null || !standingPoint.HasAIMovingTo)
                {
                    continue;
                }

                Agent movingAgent = standingPoint.MovingAgent;
                if (!TryGetInvalidMovingAgentReason(movingAgent, mission, out string reason))
                {
                    continue;
                }

                standingPoint.RemoveMovingAgent(movingAgent);
                clearedCount++;
                if (clearedCount == 1)
                {
                    firstReason = FormatReason(reason, i, movingAgent);
                }
            }

            return clearedCount > 0;
        }

        /// <summary>
        /// The checks run in order and the first failing one sets the reason. For example, an agent
        /// from another mission that is also inactive reports "mission-mismatch". An agent that
        /// passes every check returns false with an empty reason.
        /// </summary>
        private static bool TryGetInvalidMovingAgentReason(
            Agent movingAgent,
            Mission mission,
            out string reason)
        {
            reason = string.Empty;
            if (movingAgent == null)
            {
                reason = "moving-null";
                return true;
            }

            if (!ReferenceEquals(movingAgent.Mission, mission))
            {
                reason = "mission-mismatch";
                return true;
            }

            if (!movingAgent.IsActive())
            {
                reason = "inactive";
                return true;
            }

            Formation formation = movingAgent.Formation;
            if (formation == null)
            {
                reason = "formation-null";
                return true;
            }

            if (formation.Team == null)
            {
                reason = "team-null";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: "inactive:sp=3:agent=57:state=Killed:char=(none)" for a killed agent with no
        /// Character. A null agent gives "…:agent=null" with no state or character part.
        /// </summary>
        private static string FormatReason(
            string reason,
            int standingPointIndex,
            Agent movingAgent)
        {
            if (movingAgent == null)
            {
                return $"{reason}:sp={standingPointIndex}:agent=null";
            }

            string characterId = movingAgent.Character?.StringId ?? "(none)";
            return $"{reason}:sp={standingPointIndex}:agent={movingAgent.Index}" +
                   $":state={movingAgent.State}:char={characterId}";
        }
    }
}
