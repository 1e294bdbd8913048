/*
 * Harmony finalizer on HumanAIComponent.FindClosestMountAvailable that, only during an active
 * co-op session, turns a NullReferenceException (judged by the base exception) into a null result.
 * Every other exception, and any exception outside co-op, is handed back to Harmony and rethrown.
 * Each suppression is logged through a thirty-second throttle keyed by role, agent index, selected
 * mount index and riderless mount count.
 */
using System;
using HarmonyLib;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(HumanAIComponent), nameof(HumanAIComponent.FindClosestMountAvailable))]
    internal static class HumanAIComponentFindClosestMountAvailableCrashGuardPatch
    {
        /// <summary>
        /// Reads the component's private Agent field, used only to build the log line.
        /// </summary>
        private static readonly AccessTools.FieldRef<AgentComponent, Agent> AgentRef =
            AccessTools.FieldRefAccess<AgentComponent, Agent>("Agent");
        private static readonly LogThrottle LogGate = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(30);

        private static Exception Finalizer(
            Exception __exception,
            HumanAIComponent __instance,
            ref Agent __result)
        {
            // Returning null from a finalizer means nothing is thrown; returning the exception
            // rethrows it.
            if (__exception == null)
                return null;

            if (!CoopSession.IsActive)
                return __exception;

            Exception baseEx = __exception.GetBaseException();
            if (!(baseEx is NullReferenceException))
                return __exception;

            // During a co-op session a NullReferenceException inside FindClosestMountAvailable
            // is swallowed and null is returned, so the AI falls through to its normal
            // "no mount available" path.
            __result = null;
            Agent agent = __instance == null ? null : AgentRef(__instance);
            // Missing agent, mission or mount list logs as -1.
            int mountsWithoutRiders = agent?.Mission?.MountsWithoutRiders?.Count ?? -1;
            int? agentIndex = agent?.Index;
            // int.MinValue marks a missing agent.
            int selectedMountIndex = agent == null
                ? int.MinValue
                : agent.GetSelectedMountIndex();
            string role = CoopSession.IsHost ? "host" : "client";
            // For example, host, agent 12, mount 7 and 3 riderless mounts give "host|12|7|3";
            // repeats within thirty seconds are not logged.
            string logKey = $"{role}|{agentIndex}|{selectedMountIndex}|{mountsWithoutRiders}";
            DateTime now = DateTime.UtcNow;
            if (LogGate.TryAcquire(logKey, now, LogInterval))
            {
                DiagnosticLog2.Debug("[BATTLE][AI GUARD] Suppressed NRE in HumanAIComponent.FindClosestMountAvailable role="
                          + role + " agentIndex=" + (agentIndex?.ToString() ?? "null") + " "
                          + $"selectedMountIndex={selectedMountIndex} mountsWithoutRiders={mountsWithoutRiders} "
                          + "ex=" + baseEx.GetType().Name + ":" + baseEx.Message);
            }
            return null;
        }
    }
}
