// The stand-in launcher: a running mission as text: its kind and scene, each side's active agents and the
// main agent. "leave" leaves the mission, as retreating does; "ready" ends the deployment phase, as the
// deployment screen's Ready does; `keys CHORD` reaches the mission's views (its K, U and C keys).
using System;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;

namespace Launcher
{
    internal sealed class MissionPrompt : Prompt
    {
        public MissionPrompt(MissionScreen screen) { Screen = screen; }

        public MissionScreen Screen { get; }

        private bool Deploying => Screen.Mission.Mode == MissionMode.Deployment && Screen.Mission.HasMissionBehavior<DeploymentMissionController>();

        public override void Print()
        {
            Mission mission = Screen.Mission;
            Console.WriteLine("== Mission: " + mission.MissionState?.MissionName + " == scene " + mission.SceneName + (Deploying ? ", deployment" : "") + ".");
            foreach (Team team in mission.Teams.Where(t => mission.AllAgents.Any(a => a.Team == t)))
            {
                Console.WriteLine("  " + team.Side + (team == mission.PlayerTeam ? " (yours)" : team == mission.PlayerAllyTeam ? " (allies)" : "") + ": " + team.ActiveAgents.Count(a => a.IsHuman)
                    + " active of " + mission.AllAgents.Count(a => a.Team == team && a.IsHuman) + " agents.");
            }
            Agent main = mission.MainAgent;
            Console.WriteLine("  Main agent: " + (main == null ? "none" : main.Name + ", health " + (int)main.Health) + ".");
            Console.WriteLine("  \"leave\" leaves the mission" + (Deploying ? "; \"ready\" ends the deployment" : "") + "; `keys K`, `keys U`, `keys C` reach its views;"
                + " another line shows this again.");
        }

        public override bool Answer(string line)
        {
            Mission mission = Screen.Mission;
            if (line.Equals("leave", StringComparison.OrdinalIgnoreCase))
            {
                mission.EndMission();
                return true;
            }
            if (!line.Equals("ready", StringComparison.OrdinalIgnoreCase) || !Deploying) return false;
            mission.GetMissionBehavior<DeploymentMissionController>().FinishDeployment();
            return true;
        }
    }
}
