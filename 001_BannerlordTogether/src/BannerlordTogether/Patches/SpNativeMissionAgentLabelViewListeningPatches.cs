/*
 * Replaces two MissionAgentLabelView checks for a joined client in an SpNative battle: whether an
 * agent counts as an ally, and whether it is listening to the player's orders. Each patch resolves
 * its target by name and logs, on the first lookup only, whether the target was found. Each prefix
 * computes the answer itself and returns false, so the native method never runs for that client.
 * Hosts, spectators and sessions outside SpNative battles fall through to native code. Both
 * patches cap their diagnostic logging at 40 counted calls.
 */
using System;
using System.Reflection;
using BannerlordTogether;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using SpNativeMissionAgentLabelViewType = TaleWorlds.MountAndBlade.View.MissionViews.MissionAgentLabelView;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class SpNativeMissionAgentLabelViewPatches
    {
        /// <summary>
        /// Upper bound for ally-gate log entries. Under either log mode, LogLabelGateProof writes
        /// at most this many lines.
        /// </summary>
        private const int LabelGateProofLogLimit = 40;

        private static int _targetProofLogs;
        private static int _labelGateProofLogs;

        private static MethodBase TargetMethod()
        {
            MethodBase target = AccessTools.Method(
                typeof(SpNativeMissionAgentLabelViewType),
                "IsAllyInAllyTeam");
            // The post-increment means only the first TargetMethod call logs, even if Harmony
            // resolves the target more than once.
            if (_targetProofLogs++ == 0)
            {
                DiagnosticLog2.LogLow(
                    "[CLIENT SPNATIVE SELECT-VIS] MissionAgentLabelView." +
                    $"IsAllyInAllyTeam target found={target != null}");
            }

            return target;
        }

        /// <summary>
        /// An agent counts as an ally only when its Team is, by reference, the mission's PlayerTeam
        /// or PlayerAllyTeam. The result goes into __result, and returning false skips the native
        /// check.
        /// </summary>
        private static bool Prefix(
            SpNativeMissionAgentLabelViewType __instance,
            Agent agent,
            ref bool __result)
        {
            if (!CoopSession.InSpNativeBattle ||
                !CoopSession.IsClient ||
                CoopSession.IsHost ||
                CoopSession.IsSpectator)
            {
                return true;
            }

            // A missing view or mission, an agent with no team or Team.Invalid, and the local
            // MainAgent all give false. The local player's own agent is therefore never treated as
            // an ally here.
            Mission mission = __instance?.Mission;
            if (mission == null ||
                agent == null ||
                agent.Team == null ||
                agent.Team == Team.Invalid ||
                ReferenceEquals(agent, mission.MainAgent))
            {
                __result = false;
                return false;
            }

            __result = ReferenceEquals(agent.Team, mission.PlayerTeam) ||
                       ReferenceEquals(agent.Team, mission.PlayerAllyTeam);
            LogLabelGateProof(mission, agent, __result);
            return false;
        }

        private static void LogLabelGateProof(
            Mission mission,
            Agent agent,
            bool result)
        {
            // The first check returns early without counting once the cap is hit and detail
            // logging is off. With detail on, the post-increment check below still stops output
            // past the cap.
            if (_labelGateProofLogs >= LabelGateProofLogLimit &&
                !DiagnosticLog2.IsDetailEnabled())
            {
                return;
            }

            if (_labelGateProofLogs++ >= LabelGateProofLogLimit)
            {
                return;
            }

            DiagnosticLog2.LogHigh(
                "[CLIENT SPNATIVE SELECT-VIS] ally-gate " +
                $"result={result} " +
                $"agentIdx={agent.Index} " +
                $"agentTeam={DescribeTeam(mission, agent.Team)} " +
                $"playerTeam={DescribeTeam(mission, mission.PlayerTeam)} " +
                $"playerAllyTeam={DescribeTeam(mission, mission.PlayerAllyTeam)} " +
                $"networkActive={GameNetwork.IsSessionActive} " +
                $"peerReady={GameNetwork.IsMyPeerReady}");
        }

        /// <summary>
        /// Builds a compact team tag such as "idx=1:side=Attacker:player=True:ally=False". A null
        /// team and Team.Invalid get fixed words instead.
        /// </summary>
        private static string DescribeTeam(Mission mission, Team team)
        {
            if (team == null)
            {
                return "null";
            }

            if (team == Team.Invalid)
            {
                return "invalid";
            }

            // The value stays -1 in the tag if reading TeamIndex throws. A failed read therefore
            // never aborts the log line or the prefix.
            int teamIndex = -1;
            try
            {
                teamIndex = team.TeamIndex;
            }
            catch
            {
            }

            return $"idx={teamIndex}:side={team.Side}:" +
                   $"player={ReferenceEquals(team, mission.PlayerTeam)}:" +
                   $"ally={ReferenceEquals(team, mission.PlayerAllyTeam)}";
        }
    }

    [HarmonyPatch]
    internal static class SpNativeMissionAgentLabelViewListeningPatches
    {
        private const int ListeningProofLogLimit = 40;

        private static int _targetProofLogs;
        private static int _listeningProofLogs;

        private static MethodBase TargetMethod()
        {
            MethodBase target = AccessTools.Method(
                typeof(SpNativeMissionAgentLabelViewType),
                "IsAgentListeningToOrders");
            if (_targetProofLogs++ == 0)
            {
                DiagnosticLog2.LogLow(
                    "[CLIENT SPNATIVE SELECT-VIS] MissionAgentLabelView." +
                    $"IsAgentListeningToOrders target found={target != null}");
            }

            return target;
        }

        /// <summary>
        /// An agent is listening when its Formation is in the SelectedFormations of the player
        /// team's PlayerOrderController. A missing mission, agent, formation, controller or
        /// selection list all give false.
        /// </summary>
        private static bool Prefix(
            SpNativeMissionAgentLabelViewType __instance,
            Agent agent,
            ref bool __result)
        {
            if (!CoopSession.InSpNativeBattle ||
                !CoopSession.IsClient ||
                CoopSession.IsHost ||
                CoopSession.IsSpectator)
            {
                return true;
            }

            Mission mission = __instance?.Mission;
            Formation formation = agent?.Formation;
            OrderController orderController = mission?.PlayerTeam?.PlayerOrderController;
            if (mission == null ||
                agent == null ||
                formation == null ||
                orderController?.SelectedFormations == null)
            {
                __result = false;
                return false;
            }

            __result = orderController.SelectedFormations.Contains(formation);
            LogListeningProof(mission, agent, formation, orderController, __result);
            return false;
        }

        private static void LogListeningProof(
            Mission mission,
            Agent agent,
            Formation formation,
            OrderController controller,
            bool result)
        {
            // Once 40 calls have been counted, false results stop logging completely. True results
            // keep logging only while detail logging is enabled.
            if (!result && _listeningProofLogs >= ListeningProofLogLimit)
            {
                return;
            }

            if (_listeningProofLogs++ >= ListeningProofLogLimit &&
                !DiagnosticLog2.IsDetailEnabled())
            {
                return;
            }

            DiagnosticLog2.LogHigh(
                "[CLIENT SPNATIVE SELECT-VIS] listening-gate " +
                $"result={result} " +
                $"agentIdx={agent.Index} " +
                $"form={(int)formation.FormationIndex} " +
                $"selectedMask=0x{BuildSelectedMask(controller):X4} " +
                $"mode={mission.Mode}");
        }

        /// <summary>
        /// Packs the selected formation indexes into 16 bits. For example, formations 0 and 2
        /// selected gives 1|4 = 0x0005. Null entries and indexes outside 0–15 are skipped.
        /// </summary>
        private static ushort BuildSelectedMask(OrderController controller)
        {
            ushort mask = 0;
            foreach (Formation formation in controller.SelectedFormations)
            {
                if (formation == null)
                {
                    continue;
                }

                int index = (int)formation.FormationIndex;
                if (index >= 0 && index < 16)
                {
                    mask |= (ushort)(1 << index);
                }
            }

            return mask;
        }
    }
}
