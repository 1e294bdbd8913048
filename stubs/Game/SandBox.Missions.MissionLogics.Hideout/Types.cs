// Stand-in for the game's API: the hideout mission controllers (assault and ambush) and the hideout
// cinematic. Each side's troops spawn at the start (the ambush holds the player's companions back until
// its battle); the stages are plain state and no cinematic plays.
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace SandBox.Missions.MissionLogics.Hideout
{
    public enum HideoutMissionState
    {
        NotDecided,
        BossFightWithDuel,
        BossFightWithAll,
        StealthMode,
        BattleMode,
    }

    /// <summary>The assault on a hideout: the fight with the bandits, then with their boss.</summary>
    public class HideoutMissionController : MissionLogic
    {
        private readonly FlattenedTroopRoster _playerTroops;
        private readonly List<MissionSide> _missionSides = new List<MissionSide>();
        private HideoutMissionState _currentHideoutMissionState = HideoutMissionState.NotDecided;
        private bool _troopsSpawned;
        public Agent BossAgent { get; private set; }

        public HideoutMissionController()
        {
        }

        internal HideoutMissionController(FlattenedTroopRoster playerTroops)
        {
            _playerTroops = playerTroops;
        }

        /// <summary>Moves the current hideout mission to the boss fight with every troop.</summary>
        public static void StartBossFightBattleMode()
        {
            var controller = Mission.Current?.GetMissionBehavior<HideoutMissionController>();
            if (controller != null) controller._currentHideoutMissionState = HideoutMissionState.BossFightWithAll;
        }

        public static void StartBossFightDuelMode()
        {
            var controller = Mission.Current?.GetMissionBehavior<HideoutMissionController>();
            if (controller != null) controller._currentHideoutMissionState = HideoutMissionState.BossFightWithDuel;
        }

        public override void OnBehaviorInitialize()
        {
            InitializeMission();
        }

        private void InitializeMission()
        {
            _missionSides.Add(new MissionSide(BattleSideEnum.Defender, MissionAgentSpawnLogic.TroopsOfSide(BattleSideEnum.Defender)));
            _missionSides.Add(new MissionSide(BattleSideEnum.Attacker, MissionAgentSpawnLogic.TroopsOfSide(BattleSideEnum.Attacker, _playerTroops)));
        }

        public override void OnMissionTick(float dt)
        {
            if (_troopsSpawned) return;
            _troopsSpawned = true;
            foreach (MissionSide side in _missionSides) side.SpawnTroops();
        }

        public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            CheckBattleResolved();
        }

        public override void OnAgentAlarmedStateChanged(Agent agent, Agent.AIStateFlag flag)
        {
        }

        protected override void OnEndMission()
        {
        }

        private Agent SelectBossAgent()
        {
            BossAgent = null;
            return BossAgent;
        }

        private void SpawnBossAndBodyguards()
        {
        }

        private void OnInitialFadeOutOver(ref Agent playerAgent, ref List<Agent> playerCompanions, ref Agent bossAgent, ref List<Agent> bossCompanions, ref float placementPerturbation, ref float placementAngle)
        {
        }

        private void OnCutSceneOver()
        {
        }

        private void CheckBattleResolved()
        {
        }

        /// <summary>One side of the hideout fight: it spawns its troops when the stage calls for them.</summary>
        private class MissionSide
        {
            private readonly BattleSideEnum _side;
            private readonly List<IAgentOriginBase> _troops;

            public MissionSide(BattleSideEnum side, List<IAgentOriginBase> troops)
            {
                _side = side;
                _troops = troops;
            }

            public void SpawnTroops()
            {
                foreach (IAgentOriginBase troop in _troops) Mission.Current.SpawnTroop(troop, _side);
            }

            public void SpawnRemainingTroopsForBossFight()
            {
            }
        }
    }

    /// <summary>The ambush of a hideout: the stealth stage, the battle, then the boss.</summary>
    public class HideoutAmbushMissionController : MissionLogic
    {
        private readonly FlattenedTroopRoster _playerTroops;
        private HideoutMissionState _currentHideoutMissionState = HideoutMissionState.StealthMode;
        private object _waitTimerToChangeStealthModeIntoBattle;
        private List<IAgentOriginBase> _priorAllyTroops = new List<IAgentOriginBase>();
        public Agent BossAgent { get; private set; }

        public HideoutAmbushMissionController()
        {
        }

        internal HideoutAmbushMissionController(FlattenedTroopRoster playerTroops)
        {
            _playerTroops = playerTroops;
        }

        public static void StartBossFightBattleMode()
        {
            var controller = Mission.Current?.GetMissionBehavior<HideoutAmbushMissionController>();
            if (controller != null) controller._currentHideoutMissionState = HideoutMissionState.BossFightWithAll;
        }

        public static void StartBossFightDuelMode()
        {
            var controller = Mission.Current?.GetMissionBehavior<HideoutAmbushMissionController>();
            if (controller != null) controller._currentHideoutMissionState = HideoutMissionState.BossFightWithDuel;
        }

        public override void OnBehaviorInitialize()
        {
        }

        public override void AfterStart()
        {
            InitializeTroops();
        }

        /// <summary>The player sneaks in alone; the bandits stand at their posts and the player's other men
        /// wait for the battle.</summary>
        private void InitializeTroops()
        {
            foreach (IAgentOriginBase troop in MissionAgentSpawnLogic.TroopsOfSide(BattleSideEnum.Defender)) Mission.SpawnTroop(troop, BattleSideEnum.Defender);
            foreach (IAgentOriginBase troop in MissionAgentSpawnLogic.TroopsOfSide(BattleSideEnum.Attacker, _playerTroops))
            {
                if (troop.Troop == Hero.MainHero?.CharacterObject) Mission.SpawnTroop(troop, BattleSideEnum.Attacker);
                else _priorAllyTroops.Add(troop);
            }
        }

        public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            CheckBattleResolved();
        }

        public override void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
        }

        /// <summary>A bandit that raises the alarm ends the stealth: the ambush becomes a battle.</summary>
        public override void OnAgentAlarmedStateChanged(Agent agent, Agent.AIStateFlag flag)
        {
            if ((flag & Agent.AIStateFlag.Alarmed) != 0 && _currentHideoutMissionState == HideoutMissionState.StealthMode) ChangeHideoutMissionModeToBattle();
        }

        protected override void OnEndMission()
        {
        }

        /// <summary>Ends the stealth stage: the ambush becomes a battle.</summary>
        private void ChangeHideoutMissionModeToBattle()
        {
            _waitTimerToChangeStealthModeIntoBattle = null;
            _currentHideoutMissionState = HideoutMissionState.BattleMode;
            foreach (IAgentOriginBase troop in _priorAllyTroops) Mission.SpawnTroop(troop, BattleSideEnum.Attacker);
            _priorAllyTroops.Clear();
        }

        private Agent SelectBossAgent()
        {
            BossAgent = null;
            return BossAgent;
        }

        private void SpawnBossAndBodyguards()
        {
        }

        private void SpawnRemainingTroopsForBossFight()
        {
        }

        private void OnInitialFadeOutOver(ref Agent playerAgent, ref List<Agent> playerCompanions, ref Agent bossAgent, ref List<Agent> bossCompanions, ref float placementPerturbation, ref float placementAngle)
        {
        }

        private void OnCutSceneOver()
        {
        }

        private void CheckBattleResolved()
        {
        }
    }

    /// <summary>The cutscene before a hideout boss fight.</summary>
    public class HideoutCinematicController : MissionLogic
    {
        public delegate void OnInitialFadeOutFinished(ref Agent playerAgent, ref List<Agent> playerCompanions, ref Agent bossAgent, ref List<Agent> bossCompanions, ref float placementPerturbation, ref float placementAngle);

        public bool IsCinematicActive { get; private set; }

        /// <summary>Runs the cutscene; with nothing to show, it calls its callbacks and ends at once.</summary>
        public void StartCinematic(OnInitialFadeOutFinished initialFadeOutFinished, Action cinematicFinishedCallback, float transitionDuration = 0.4f, float stateDuration = 0.2f, float cinematicDuration = 8f, bool forceDismountAgents = false)
        {
            IsCinematicActive = true;
            Agent playerAgent = Mission?.MainAgent;
            var playerCompanions = new List<Agent>();
            Agent bossAgent = null;
            var bossCompanions = new List<Agent>();
            float placementPerturbation = 0f;
            float placementAngle = 0f;
            initialFadeOutFinished?.Invoke(ref playerAgent, ref playerCompanions, ref bossAgent, ref bossCompanions, ref placementPerturbation, ref placementAngle);
            IsCinematicActive = false;
            cinematicFinishedCallback?.Invoke();
        }
    }
}
