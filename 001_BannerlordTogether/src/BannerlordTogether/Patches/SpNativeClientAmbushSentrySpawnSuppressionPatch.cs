/*
 * Three Harmony prefixes can each stop one native hideout-ambush spawn: the location-character
 * (sentry) spawn, the boss-fight remaining-troops wave, and the boss-and-bodyguards spawn. Each
 * target is found by a "Type:Method" string through AccessTools, so no compile-time reference to
 * the SandBox types is needed. All three prefixes read the same two SpNativeClientSpawnAuthority
 * flags and log through the shared LogOnce of the hideout initial-spawn patch.
 */
using System.Reflection;
using BannerlordTogether.SpNativeBattle;
using HarmonyLib;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class SpNativeClientAmbushSentrySpawnSuppressionPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "SandBox.Missions.MissionLogics.MissionAgentHandler:SpawnLocationCharacters");
        }

        /// <summary>
        /// Harmony skips SpawnLocationCharacters when this returns false. That happens as soon as
        /// either Active or SuppressHideoutDefenderSpawn is set, so one flag alone is enough.
        /// </summary>
        private static bool Prefix()
        {
            if (!SpNativeClientSpawnAuthority.Active &&
                !SpNativeClientSpawnAuthority.SuppressHideoutDefenderSpawn)
            {
                return true;
            }

            SpNativeClientHideoutInitialSpawnSuppressionPatch.LogOnce(
                "SpawnLocationCharacters (ambush sentries)");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SpNativeClientAmbushBossWaveSpawnSuppressionPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "SandBox.Missions.MissionLogics.Hideout.HideoutAmbushMissionController:SpawnRemainingTroopsForBossFight");
        }

        /// <summary>
        /// Uses the same two-flag gate as the sentry patch, here applied to the reinforcement wave
        /// that spawns for the boss fight.
        /// </summary>
        private static bool Prefix()
        {
            if (!SpNativeClientSpawnAuthority.Active &&
                !SpNativeClientSpawnAuthority.SuppressHideoutDefenderSpawn)
            {
                return true;
            }

            SpNativeClientHideoutInitialSpawnSuppressionPatch.LogOnce(
                "ambush SpawnRemainingTroopsForBossFight");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SpNativeClientAmbushBossSpawnSuppressionPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "SandBox.Missions.MissionLogics.Hideout.HideoutAmbushMissionController:SpawnBossAndBodyguards");
        }

        /// <summary>
        /// Uses the same gate again, so the boss and bodyguards are held back under the same
        /// conditions as the sentries and the wave.
        /// </summary>
        private static bool Prefix()
        {
            if (!SpNativeClientSpawnAuthority.Active &&
                !SpNativeClientSpawnAuthority.SuppressHideoutDefenderSpawn)
            {
                return true;
            }

            SpNativeClientHideoutInitialSpawnSuppressionPatch.LogOnce(
                "ambush SpawnBossAndBodyguards");
            return false;
        }
    }
}
