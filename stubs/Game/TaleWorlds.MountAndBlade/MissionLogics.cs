// Stand-in for the game's API: the mission logics that spawn troops and run deployment.
using System;
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade
{
    public class MissionAgentSpawnLogic : MissionLogic
    {
        public event Action<BattleSideEnum, int> OnReinforcementsSpawned;

        public int NumberOfAgents => Mission?.AllAgents.Count ?? 0;
        public int NumberOfActiveAttackerTroops { get; set; }
        public int NumberOfActiveDefenderTroops { get; set; }
        public int NumberOfRemainingAttackerTroops { get; set; }
        public int NumberOfRemainingDefenderTroops { get; set; }

        public void OnSideDeploymentOver(BattleSideEnum battleSide)
        {
        }
    }

    /// <summary>Runs the deployment phase: the player places the troops, then finishes deployment.</summary>
    public class DeploymentMissionController : MissionLogic
    {
        public bool IsDeploymentFinished { get; private set; }

        public override void OnMissionTick(float dt)
        {
        }

        /// <summary>Ends the deployment phase and starts the battle.</summary>
        public virtual void FinishDeployment()
        {
            IsDeploymentFinished = true;
            Mission?.SetMissionMode(MissionMode.StartUp, false);
        }

        protected virtual void SetupAIOfEnemyTeam(Team team)
        {
        }
    }

    public class SiegeDeploymentMissionController : DeploymentMissionController
    {
        protected virtual void OnSetupTeamsOfSide(BattleSideEnum battleSide)
        {
        }
    }
}
