// Stand-in for the game's API: sandbox mission logics for battles, stealth areas and location agents.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace SandBox.Missions.MissionLogics
{
    public class BattleAgentLogic : MissionLogic
    {
        public override void OnAgentBuild(Agent agent, Banner banner)
        {
        }
    }

    /// <summary>The stealth areas of a mission, each with its sentries and reinforcement use point.</summary>
    public class StealthAreaMissionLogic : MissionLogic
    {
        public class StealthAreaData
        {
            public UsableMissionObject StealthAreaUsePoint;
            public readonly List<Agent> Sentries = new List<Agent>();

            public bool IsReinforcementCalled { get; set; }
        }

        private readonly List<StealthAreaData> _stealthAreaData = new List<StealthAreaData>();

        public bool IsSentry(Agent agent)
        {
            foreach (var area in _stealthAreaData)
            {
                if (area.Sentries.Contains(agent)) return true;
            }
            return false;
        }

        public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            foreach (var area in _stealthAreaData)
            {
                area.Sentries.Remove(affectedAgent);
            }
        }

        /// <summary>Using an area's use point calls in its reinforcements.</summary>
        public override void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
            foreach (var area in _stealthAreaData)
            {
                if (area.StealthAreaUsePoint == usedObject) area.IsReinforcementCalled = true;
            }
        }
    }

    /// <summary>Applies a siege battle's outcome to the campaign's siege when the mission ends: attackers who
    /// won the lord's hall are inside the settlement.</summary>
    public class CampaignSiegeStateHandler : MissionLogic
    {
        protected override void OnEndMission()
        {
            Settlement settlement = PlayerEncounter.EncounterSettlement;
            if (Mission.MissionResult?.BattleState == BattleState.AttackerVictory && settlement?.CurrentSiegeState == Settlement.SiegeState.InTheLordsHall)
                settlement.SetSiegeState(Settlement.SiegeState.InsideSettlement);
        }
    }

    /// <summary>Spawns the characters of the location a mission takes place in.</summary>
    public class MissionAgentHandler : MissionLogic
    {
        public void SpawnLocationCharacters(string overridenTagValue = null)
        {
        }
    }
}
