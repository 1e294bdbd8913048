// Stand-in for the game's API: the mission logics that spawn troops and run deployment. All of a side's
// troops spawn at once on the mission's first frame; there are no reinforcement waves.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade
{
    /// <summary>Spawns each side's troops on the mission's first frame: the men chosen for a side, else the
    /// healthy men of that side's parties in the player's battle, heroes as themselves.</summary>
    public class MissionAgentSpawnLogic : MissionLogic
    {
        private readonly FlattenedTroopRoster[] _chosenTroops = new FlattenedTroopRoster[2];
        private bool _spawned;

        public MissionAgentSpawnLogic()
        {
        }

        /// <summary>A spawn logic for the men chosen for each side (null: the side's parties' men).</summary>
        internal MissionAgentSpawnLogic(FlattenedTroopRoster defenders, FlattenedTroopRoster attackers)
        {
            _chosenTroops[(int)BattleSideEnum.Defender] = defenders;
            _chosenTroops[(int)BattleSideEnum.Attacker] = attackers;
        }

        public event Action<BattleSideEnum, int> OnReinforcementsSpawned;

        public int NumberOfAgents => Mission?.AllAgents.Count ?? 0;
        public int NumberOfActiveAttackerTroops { get; set; }
        public int NumberOfActiveDefenderTroops { get; set; }
        public int NumberOfRemainingAttackerTroops { get; set; }
        public int NumberOfRemainingDefenderTroops { get; set; }

        public override void OnMissionTick(float dt)
        {
            if (_spawned) return;
            _spawned = true;
            foreach (BattleSideEnum side in new[] { BattleSideEnum.Defender, BattleSideEnum.Attacker })
            {
                List<IAgentOriginBase> troops = TroopsOfSide(side, _chosenTroops[(int)side]);
                foreach (IAgentOriginBase troop in troops) Mission.SpawnTroop(troop, side);
                if (side == BattleSideEnum.Attacker) NumberOfActiveAttackerTroops = troops.Count;
                else NumberOfActiveDefenderTroops = troops.Count;
            }
        }

        public void OnSideDeploymentOver(BattleSideEnum battleSide)
        {
        }

        /// <summary>A side's men as agent origins: the healthy men of its parties in the player's battle, or
        /// the chosen men, each taken as a man of the same troop in those parties when there is one.</summary>
        internal static List<IAgentOriginBase> TroopsOfSide(BattleSideEnum side, IEnumerable<FlattenedTroopRosterElement> chosen = null)
        {
            MapEventSide mapEventSide = (PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent)?.GetMapEventSide(side);
            mapEventSide?.MakeReadyForMission();
            var healthy = mapEventSide?.Parties.SelectMany(p => p.Troops.Where(man => !man.IsWounded && !man.IsKilled).Select(man => (p.Party, man))).ToList()
                ?? new List<(PartyBase Party, FlattenedTroopRosterElement man)>();
            if (chosen == null) return healthy.Select(h => (IAgentOriginBase)new PartyAgentOrigin(h.Party, h.man.Troop, -1, h.man.Descriptor)).ToList();
            var origins = new List<IAgentOriginBase>();
            foreach (FlattenedTroopRosterElement man in chosen)
            {
                int i = healthy.FindIndex(h => h.man.Troop == man.Troop);
                origins.Add(i < 0 ? new PartyAgentOrigin(PartyBase.MainParty, man.Troop, -1, man.Descriptor)
                    : new PartyAgentOrigin(healthy[i].Party, man.Troop, -1, healthy[i].man.Descriptor));
                if (i >= 0) healthy.RemoveAt(i);
            }
            return origins;
        }
    }

    /// <summary>Runs the deployment phase: the mission starts in it, and the player finishes it (Ready).</summary>
    public class DeploymentMissionController : MissionLogic
    {
        public bool IsDeploymentFinished { get; private set; }

        public override void AfterStart()
        {
            Mission.SetMissionMode(MissionMode.Deployment, true);
        }

        public override void OnMissionTick(float dt)
        {
        }

        /// <summary>Ends the deployment phase and starts the battle.</summary>
        public virtual void FinishDeployment()
        {
            IsDeploymentFinished = true;
            MissionAgentSpawnLogic spawnLogic = Mission?.GetMissionBehavior<MissionAgentSpawnLogic>();
            spawnLogic?.OnSideDeploymentOver(BattleSideEnum.Attacker);
            spawnLogic?.OnSideDeploymentOver(BattleSideEnum.Defender);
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
