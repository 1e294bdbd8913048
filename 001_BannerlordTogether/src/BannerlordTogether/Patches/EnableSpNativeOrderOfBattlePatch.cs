/*
 * Forces BattleInitializationModel.CanPlayerSideDeployWithOrderOfBattle to report true while an
 * SP-native battle is running, and leaves it untouched otherwise.
 */
using System;
using HarmonyLib;
using BannerlordTogether;
using Diagnostics;
using TaleWorlds.MountAndBlade.ComponentInterfaces;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(BattleInitializationModel), "CanPlayerSideDeployWithOrderOfBattle")]
    internal static class EnableSpNativeOrderOfBattlePatch
    {
        private static bool Prefix(ref bool __result)
        {
            // During SP-native battles, allow order-of-battle so client/host deployments are not blocked
            // by AI-only deployment model assertions.
            if (!CoopSession.InSpNativeBattle) return true;
            // Harmony hands the prefix the caller's result slot, so setting it here and returning
            // false makes callers see true without the original method running.
            __result = true;
            // Throttles the diagnostic to at most one line every five seconds; the MinValue start
            // lets the first call log.
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                var role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "PEER";
                DiagnosticLog2.Log($"[{role} SPNATIVE DEPLOY] forcing vanilla order-of-battle/deployment for SP-native ready gate");
                _nextLogUtc = DateTime.UtcNow.AddSeconds(5.0);
            }
            return false; // Skip original method
        }

        private static DateTime _nextLogUtc = DateTime.MinValue;
    }
}
