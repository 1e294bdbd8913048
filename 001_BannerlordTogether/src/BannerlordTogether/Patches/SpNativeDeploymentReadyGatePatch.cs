/*
 * Hooks the vanilla deployment phase for SP-native battles. FinishDeployment is routed through
 * DeploymentGate, whose result decides whether the original runs, and the gate is ticked after
 * every deployment controller tick. On a client, SetupAIOfEnemyTeam is skipped outright. On
 * clients, the siege team setup and side-deployment-over calls are wrapped in before/after verbose
 * snapshots from the shared LogDeploymentVerbose. Their finalizers log failures without swallowing
 * them.
 */
using System;
using System.Linq;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(DeploymentMissionController), "FinishDeployment")]
    internal static class SpNativeDeploymentReadyGatePatch
    {
        /// <summary>
        /// DeploymentGate's answer becomes the prefix result: false skips vanilla FinishDeployment
        /// and true lets it run.
        /// </summary>
        private static bool Prefix(DeploymentMissionController __instance)
        {
            return DeploymentGate.GateFinishDeployment(__instance);
        }
    }

    [HarmonyPatch(typeof(DeploymentMissionController), "OnMissionTick")]
    internal static class SpNativeDeploymentReadyGateTickPatch
    {
        /// <summary>
        /// Calls the gate once per deployment controller tick, after vanilla OnMissionTick has run.
        /// </summary>
        private static void Postfix()
        {
            DeploymentGate.TickDeployment();
        }
    }

    [HarmonyPatch(typeof(DeploymentMissionController), "SetupAIOfEnemyTeam")]
    internal static class SpNativeClientDeploymentSetupAiSkipPatch
    {
        /// <summary>
        /// Next UTC time the skip message may be logged, which limits it to once every five
        /// seconds.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;

        /// <summary>
        /// The team parameter is bound by name to the original's argument. On the host, or outside
        /// SP-native battles, the original runs; on a client it is always skipped, with a throttled
        /// log line and a verbose snapshot.
        /// </summary>
        private static bool Prefix(Team team)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient) return true;
            // For joiners, do NOT allow vanilla SetupAIOfEnemyTeam to re-run and mutate enemy
            // formations - mirrored backSideFormations are already authoritative. Skipping keeps
            // the host's mirrored formation centers intact.
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.Log($"[CLIENT SPNATIVE DEPLOY] skipped joiner SetupAIOfEnemyTeam team={team?.TeamIndex.ToString() ?? "null"} - host mirror state owns enemy positioning");
                _nextLogUtc = DateTime.UtcNow.AddSeconds(5.0);
            }
            LogDeploymentVerbose("skip-SetupAIOfEnemyTeam", team, null);
            return false;
        }

        /// <summary>
        /// Writes one verbose line describing the mission, encounter, scene deployment tags and the
        /// team's formations at a named stage; side is null when the caller has no side to report.
        /// </summary>
        internal static void LogDeploymentVerbose(string stage, Team team, BattleSideEnum? side)
        {
            // Checked first, so none of the lookups below run when verbose logging is off.
            if (!DiagnosticLog2.IsVerboseEnabled())
                return;
            try
            {
                var mission = Mission.Current;
                // Only the first eight formations are listed, each as index/class:units=N:ai=0 or
                // 1, with |... appended when there are more; a count that throws shows as -1.
                var formations = team == null
                    ? "none"
                    : string.Join("|", team.FormationsIncludingEmpty.Take(8).Select(f => f == null
                        ? "null"
                        : $"{f.Index}/{f.FormationIndex}:units={SafeInt(() => f.CountOfUnits)}:ai={(SafeBool(() => f.IsAIControlled) ? 1 : 0)}"));
                if (team != null && team.FormationsIncludingEmpty.Count() > 8)
                    formations += "|...";
                // Role is checked in the order spectator, client, host, so the spectator flag wins
                // over the others.
                DiagnosticLog2.LogVerbose(
                    $"[CLIENT SPNATIVE DEPLOY VERBOSE] stage={stage} " +
                    $"battleId={CoopSession.SpNativeBattleId} " +
                    $"role={(CoopSession.IsSpectator ? "spectator" : CoopSession.IsClient ? "client" : CoopSession.IsHost ? "host" : "none")} " +
                    $"side={(side?.ToString() ?? "none")} " +
                    $"team={(team == null ? "null" : $"{team.TeamIndex}/{team.Side}")} " +
                    $"mission={(mission != null ? 1 : 0)} mode={mission?.Mode.ToString() ?? "none"} scene={mission?.SceneName ?? "(none)"} " +
                    $"loadingFinished={((mission?.IsLoadingFinished ?? false) ? 1 : 0)} " +
                    $"playerSide={PlayerEncounter.Current?.PlayerSide.ToString() ?? "none"} " +
                    $"playerBattle={DescribeMapEvent(PlayerEncounter.Battle)} " +
                    $"mainMapEvent={DescribeMapEvent(MobileParty.MainParty?.MapEvent)} " +
                    $"mainCamp={MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"} " +
                    $"sceneTags={DescribeDeploymentSceneTags(mission)} " +
                    $"formations=[{formations}]");
            }
            catch (Exception ex)
            {
                // Any exception while gathering the snapshot is reduced to one line, so the
                // diagnostic never breaks the patched vanilla call.
                DiagnosticLog2.LogVerbose($"[CLIENT SPNATIVE DEPLOY VERBOSE] stage={stage} diagnostic-failed {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Fallback values for properties that throw: -1 for counts and false for flags.
        /// </summary>
        private static int SafeInt(Func<int> getter)
        {
            try { return getter(); } catch { return -1; }
        }

        private static bool SafeBool(Func<bool> getter)
        {
            try { return getter(); } catch { return false; }
        }

        private static string DescribeMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null)
                return "none";
            // A null or whitespace StringId prints as (blank).
            var id = string.IsNullOrWhiteSpace(mapEvent.StringId) ? "(blank)" : mapEvent.StringId;
            return $"{id}/{mapEvent.EventType}/siege={(mapEvent.IsSiegeAssault ? 1 : 0)}/playerSide={mapEvent.PlayerSide}/state={mapEvent.BattleState}";
        }

        /// <summary>
        /// Counts the scene entities carrying each attacker and defender deployment tag, printed
        /// for example as attInf=3,defInf=0,...; -1 means the scene query threw.
        /// </summary>
        private static string DescribeDeploymentSceneTags(Mission mission)
        {
            var scene = mission?.Scene;
            if (scene == null)
                return "none";
            return $"attInf={CountSceneTag(scene, "attacker_infantry")}," +
                   $"defInf={CountSceneTag(scene, "defender_infantry")}," +
                   $"attRanged={CountSceneTag(scene, "attacker_archer")}," +
                   $"defRanged={CountSceneTag(scene, "defender_archer")}," +
                   $"attCav={CountSceneTag(scene, "attacker_cavalry")}," +
                   $"defCav={CountSceneTag(scene, "defender_cavalry")}";
        }

        private static int CountSceneTag(Scene scene, string tag)
        {
            try { return scene.FindEntitiesWithTag(tag).Count(); } catch { return -1; }
        }
    }

    [HarmonyPatch(typeof(SiegeDeploymentMissionController), "OnSetupTeamsOfSide")]
    internal static class SpNativeClientSiegeDeploymentSetupTeamsDiagnosticsPatch
    {
        /// <summary>
        /// Client-only verbose snapshots taken before and after the siege controller sets up one
        /// side's teams; Attacker maps to AttackerTeam and any other side to DefenderTeam.
        /// </summary>
        private static void Prefix(BattleSideEnum battleSide)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return;
            var team = battleSide == BattleSideEnum.Attacker
                ? Mission.Current?.AttackerTeam
                : Mission.Current?.DefenderTeam;
            SpNativeClientDeploymentSetupAiSkipPatch.LogDeploymentVerbose("before-OnSetupTeamsOfSide", team, battleSide);
        }

        private static void Postfix(BattleSideEnum battleSide)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return;
            var team = battleSide == BattleSideEnum.Attacker
                ? Mission.Current?.AttackerTeam
                : Mission.Current?.DefenderTeam;
            SpNativeClientDeploymentSetupAiSkipPatch.LogDeploymentVerbose("after-OnSetupTeamsOfSide", team, battleSide);
        }

        /// <summary>
        /// As a Harmony finalizer, returning null means nothing was thrown and returning
        /// __exception rethrows it, so the failure is logged but still propagates.
        /// </summary>
        private static Exception Finalizer(BattleSideEnum battleSide, Exception __exception)
        {
            if (__exception == null)
                return null;
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return __exception;

            DiagnosticLog2.Log($"[CLIENT SPNATIVE DEPLOY ERROR] OnSetupTeamsOfSide({battleSide}) failed " +
                  $"detail={__exception}");
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MissionAgentSpawnLogic), "OnSideDeploymentOver")]
    internal static class SpNativeClientDeploymentSideSetupFinalizerPatch
    {
        /// <summary>
        /// Counts the on-screen alerts shown; after LogCap (10) failures, later ones are still
        /// rethrown but with no message or log line.
        /// </summary>
        private static int _logCount;
        private const int LogCap = 10;

        /// <summary>
        /// The same before/after verbose snapshots as the siege patch, taken around the spawn logic
        /// ending one side's deployment.
        /// </summary>
        private static void Prefix(BattleSideEnum battleSide)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return;
            var team = battleSide == BattleSideEnum.Attacker
                ? Mission.Current?.AttackerTeam
                : Mission.Current?.DefenderTeam;
            SpNativeClientDeploymentSetupAiSkipPatch.LogDeploymentVerbose("before-OnSideDeploymentOver", team, battleSide);
        }

        private static void Postfix(BattleSideEnum battleSide)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return;
            var team = battleSide == BattleSideEnum.Attacker
                ? Mission.Current?.AttackerTeam
                : Mission.Current?.DefenderTeam;
            SpNativeClientDeploymentSetupAiSkipPatch.LogDeploymentVerbose("after-OnSideDeploymentOver", team, battleSide);
        }

        private static Exception Finalizer(BattleSideEnum battleSide, Exception __exception)
        {
            if (__exception == null)
                return null;
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return __exception;

            if (_logCount < LogCap)
            {
                _logCount++;
                // Red on-screen alert that points the player to the client log file.
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Deployment setup failed; check bt-sync-client.txt.",
                    new TaleWorlds.Library.Color(1f, 0.2f, 0.2f, 1f)));
                DiagnosticLog2.Log($"[CLIENT SPNATIVE DEPLOY ERROR] not swallowing joiner OnSideDeploymentOver({battleSide}) failure " +
                      $"during SP-native battle ({_logCount}/{LogCap}) detail={__exception}");
            }
            return __exception;
        }
    }
}
