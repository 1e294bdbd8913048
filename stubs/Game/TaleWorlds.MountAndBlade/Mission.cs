// Stand-in for the game's API: a mission (battle, hideout, town walk) that holds its behaviors, agents,
// teams and mission objects, and the game state that runs it. Simulation, physics and rendering are not
// rebuilt: agents stand where they spawn and are hurt only when code hurts them.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade
{
    public class Mission : IMission
    {
        /// <summary>A missile in flight.</summary>
        public class Missile
        {
            public Missile(Mission mission, int index, GameEntity entity, Agent shooterAgent, MissionWeapon weapon, GameEntity ignoredEntity)
            {
                Mission = mission;
                Index = index;
                Entity = entity;
                ShooterAgent = shooterAgent;
                Weapon = weapon;
                IgnoredEntity = ignoredEntity;
            }

            public Mission Mission { get; }
            public int Index { get; }
            public GameEntity Entity { get; }
            public Agent ShooterAgent { get; }
            public MissionWeapon Weapon { get; set; }
            public GameEntity IgnoredEntity { get; }
        }

        private bool _canPlayerTakeControlOfAnotherAgentWhenDead;

        private readonly MBList<MissionBehavior> _missionBehaviors = new MBList<MissionBehavior>();
        private readonly MBList<Agent> _activeAgents = new MBList<Agent>();
        private readonly MBList<Agent> _allAgents = new MBList<Agent>();
        private readonly MBList<MissionObject> _missionObjects = new MBList<MissionObject>();
        private readonly MBList<MissionObject> _activeMissionObjects = new MBList<MissionObject>();
        private MBList<Missile> _missilesList = new MBList<Missile>();
        private Dictionary<int, Missile> _missilesDictionary = new Dictionary<int, Missile>();
        private int _nextAgentIndex;
        private int _nextMissileIndex;
        // A mission a state opens initializes its behaviors when it starts; one made on its own, as they are added.
        private bool _behaviorsInitialized = true;

        public static Mission Current { get; set; }

        public Mission()
        {
        }

        public Mission(MissionInitializerRecord rec, MissionState missionState)
        {
            InitializerRecord = rec;
            SceneName = rec.SceneName;
            SceneLevels = rec.SceneLevels;
            MissionState = missionState;
            _behaviorsInitialized = false;
        }

        public MissionInitializerRecord InitializerRecord { get; }
        public MissionState MissionState { get; }
        public string SceneName { get; set; }
        public string SceneLevels { get; set; }
        public Scene Scene { get; set; }
        public MissionMode Mode { get; private set; } = MissionMode.StartUp;
        public float CurrentTime { get; set; }
        public bool IsLoadingFinished { get; set; } = true;
        public bool MissionEnded { get; private set; }
        public bool MissionIsEnding { get; private set; }
        public MissionResult MissionResult { get; private set; }
        public float NextCheckTimeEndMission { get; set; } = 10f;
        public bool IsTeleportingAgents { get; set; }
        public bool DoesMissionRequireCivilianEquipment { get; set; }
        public Agent MainAgent { get; set; }
        public TeamCollection Teams { get; } = new TeamCollection();
        public Team PlayerTeam { get; set; }
        public Team PlayerEnemyTeam => Teams.FirstOrDefault(team => PlayerTeam != null && team.IsEnemyOf(PlayerTeam));
        public Team PlayerAllyTeam => Teams.FirstOrDefault(team => PlayerTeam != null && team != PlayerTeam && team.IsFriendOf(PlayerTeam));
        public Team AttackerTeam => Teams.Attacker;
        public Team DefenderTeam => Teams.Defender;
        public MBBoundaryCollection Boundaries { get; } = new MBBoundaryCollection();
        public IMissionRecorder Recorder { get; } = new MissionRecorder();
        public MissionFocusableObjectInformationProvider FocusableObjectInformationProvider { get; } = new MissionFocusableObjectInformationProvider();
        public MBReadOnlyList<MissionBehavior> MissionBehaviors => _missionBehaviors;
        public MBReadOnlyList<Agent> Agents => _activeAgents;
        public MBReadOnlyList<Agent> AllAgents => _allAgents;
        public MBReadOnlyList<MissionObject> MissionObjects => _missionObjects;
        public MBReadOnlyList<MissionObject> ActiveMissionObjects => _activeMissionObjects;
        public MBReadOnlyList<Missile> MissilesList => _missilesList;

        /// <summary>The active mounts that no one rides.</summary>
        public MBReadOnlyList<Agent> MountsWithoutRiders
        {
            get
            {
                var mounts = new MBList<Agent>();
                foreach (var agent in _activeAgents)
                {
                    if (agent.IsMount && agent.RiderAgent == null) mounts.Add(agent);
                }
                return mounts;
            }
        }

        public bool CanPlayerTakeControlOfAnotherAgentWhenDead => _canPlayerTakeControlOfAnotherAgentWhenDead;

        public void SetPlayerCanTakeControlOfAnotherAgentWhenDead()
        {
            _canPlayerTakeControlOfAnotherAgentWhenDead = true;
        }

        public void SetMissionMode(MissionMode newMode, bool atStart)
        {
            Mode = newMode;
        }

        public void AddMissionBehavior(MissionBehavior missionBehavior)
        {
            missionBehavior.Mission = this;
            _missionBehaviors.Add(missionBehavior);
            if (_behaviorsInitialized) missionBehavior.OnBehaviorInitialize();
        }

        public void RemoveMissionBehavior(MissionBehavior missionBehavior)
        {
            if (_missionBehaviors.Remove(missionBehavior)) missionBehavior.OnRemoveBehavior();
        }

        public T GetMissionBehavior<T>() where T : class
        {
            foreach (var behavior in _missionBehaviors)
            {
                if (behavior is T found) return found;
            }
            return null;
        }

        public bool HasMissionBehavior<T>() where T : class => GetMissionBehavior<T>() != null;

        /// <summary>Starts the mission its state opened: the modules add their behaviors, every behavior is
        /// initialized, then started.</summary>
        internal void Start(IEnumerable<MBSubModuleBase> modules)
        {
            foreach (var module in modules) module.OnBeforeMissionBehaviorInitialize(this);
            _behaviorsInitialized = true;
            foreach (var behavior in _missionBehaviors.ToList()) behavior.OnBehaviorInitialize();
            AfterStart();
        }

        /// <summary>Called once the mission has started: tells every behavior.</summary>
        public void AfterStart()
        {
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.AfterStart();
            }
        }

        public void AddMissionObject(MissionObject missionObject)
        {
            _missionObjects.Add(missionObject);
            _activeMissionObjects.Add(missionObject);
        }

        /// <summary>Builds an agent from the build data, adds it to the mission and tells the behaviors.</summary>
        public Agent SpawnAgent(AgentBuildData agentBuildData, bool spawnFromAgentVisuals = false)
        {
            var agent = new Agent(this, _nextAgentIndex++)
            {
                Character = agentBuildData.AgentCharacter,
                Origin = agentBuildData.AgentOrigin,
                Controller = agentBuildData.AgentController,
                Formation = agentBuildData.AgentFormation,
                NameTextObject = agentBuildData.AgentCharacter?.Name,
                SpawnEquipment = agentBuildData.AgentOverridenSpawnEquipment,
                BodyPropertiesValue = agentBuildData.AgentBodyProperties,
                AgentVisuals = new MBAgentVisuals(),
                AgentFlags = TaleWorlds.CampaignSystem.GameState.AgentFlag.CanAttack,
            };
            if (agentBuildData.AgentInitialPositionSet) agent.Position = agentBuildData.AgentInitialPosition;
            agent.SetTeam(agentBuildData.AgentTeam, false);
            _allAgents.Add(agent);
            _activeAgents.Add(agent);
            if (agent.Controller == AgentControllerType.Player) MainAgent = agent;
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnAgentCreated(agent);
                behavior.OnAgentBuild(agent, agentBuildData.AgentBanner);
            }
            return agent;
        }

        /// <summary>Spawns a troop of a side's party on that side's team (an allied party's on the player's ally
        /// team), standing in its side's line; the player's hero becomes the main agent.</summary>
        internal Agent SpawnTroop(IAgentOriginBase origin, BattleSideEnum side)
        {
            Team team = side == BattleSideEnum.Attacker ? AttackerTeam : DefenderTeam;
            if (team == PlayerTeam && PlayerAllyTeam != null && origin is PartyAgentOrigin { Party: var party } && party != PartyBase.MainParty) team = PlayerAllyTeam;
            bool isPlayer = origin.Troop != null && origin.Troop == Hero.MainHero?.CharacterObject && MainAgent == null;
            int rank = _allAgents.Count(agent => agent.Team == team);
            var position = new Vec3(rank % 20 * 2f, (side == BattleSideEnum.Attacker ? -50f : 50f) + rank / 20 * 2f, 0f);
            var data = new AgentBuildData(origin).Team(team).InitialPosition(ref position)
                .Controller(isPlayer ? AgentControllerType.Player : AgentControllerType.AI)
                .Formation(team?.GetFormation(GetAgentTroopClass(side, origin.Troop)));
            return SpawnAgent(data);
        }

        public Agent FindAgentWithIndex(int agentId)
        {
            foreach (var agent in _allAgents)
            {
                if (agent.Index == agentId) return agent;
            }
            return null;
        }

        internal void OnAgentAlarmedStateChanged(Agent agent, Agent.AIStateFlag flag)
        {
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnAgentAlarmedStateChanged(agent, flag);
            }
        }

        /// <summary>Tells the behaviors that an agent was hit.</summary>
        internal void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData collisionData)
        {
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnAgentHit(affectedAgent, affectorAgent, affectorWeapon, blow, collisionData);
            }
        }

        /// <summary>Takes a killed, knocked out or routed agent off the active list, counts it in its party's
        /// battle roster and tells the behaviors.</summary>
        public void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow killingBlow)
        {
            _activeAgents.Remove(affectedAgent);
            if (affectedAgent.Origin is PartyAgentOrigin origin)
            {
                if (agentState == AgentState.Killed) origin.SetKilled();
                else if (agentState == AgentState.Unconscious) origin.SetWounded();
                else if (agentState == AgentState.Routed) origin.SetRouted();
            }
            if (MainAgent == affectedAgent) MainAgent = null;
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnAgentRemoved(affectedAgent, affectorAgent, agentState, killingBlow);
            }
        }

        internal void RemoveAgent(Agent agent)
        {
            var wasActive = _activeAgents.Remove(agent);
            _allAgents.Remove(agent);
            if (MainAgent == agent) MainAgent = null;
            if (wasActive)
            {
                foreach (var behavior in _missionBehaviors.ToList())
                {
                    behavior.OnAgentRemoved(agent, null, AgentState.Deleted, default);
                }
            }
        }

        public bool CanTakeControlOfAgent(Agent agentToTakeControlOf)
        {
            return agentToTakeControlOf != null && agentToTakeControlOf.IsActive() && agentToTakeControlOf.IsHuman
                   && agentToTakeControlOf.Team == PlayerTeam;
        }

        public void TakeControlOfAgent(Agent agent)
        {
            if (MainAgent != null && MainAgent != agent) MainAgent.Controller = AgentControllerType.AI;
            agent.Controller = AgentControllerType.Player;
            MainAgent = agent;
        }

        /// <summary>The formation class a troop fights in: mounted archers, cavalry, archers or infantry.</summary>
        public FormationClass GetAgentTroopClass(BattleSideEnum battleSide, BasicCharacterObject agentCharacter)
        {
            if (agentCharacter == null) return FormationClass.Infantry;
            if (agentCharacter.IsMounted) return agentCharacter.IsRanged ? FormationClass.HorseArcher : FormationClass.Cavalry;
            return agentCharacter.IsRanged ? FormationClass.Ranged : FormationClass.Infantry;
        }

        public MatrixFrame GetCameraFrame() => default;

        public bool IsPositionInsideBoundaries(Vec2 position) => Boundaries.Count == 0 || Boundaries.IsInside(position);

        public Vec2 GetClosestBoundaryPosition(Vec2 position) => position;

        /// <summary>Kills the agents the flags name: every agent, or one agent a call of the player's enemies, the
        /// mounts or the main agent; false when none is left to kill.</summary>
        public bool KillCheats(bool killAll, bool killEnemy, bool killHorse, bool killYourself)
        {
            var killed = false;
            foreach (var agent in _activeAgents.ToList())
            {
                bool kill = killAll
                            || (killYourself && agent == MainAgent)
                            || (killHorse && agent.IsMount)
                            || (killEnemy && agent.IsHuman && PlayerTeam != null && agent.Team != null && agent.Team.IsEnemyOf(PlayerTeam));
                if (!kill) continue;
                agent.MakeDead(true, ActionIndexCache.act_none);
                killed = true;
                if (!killAll) break;
            }
            return killed;
        }

        /// <summary>Adds a missile the shooter fired; flight and hits are not simulated.</summary>
        public void AddCustomMissile(Agent shooterAgent, MissionWeapon missileWeapon, Vec3 position, Vec3 direction, Mat3 orientation, float baseSpeed, float speed, bool addRigidBody, MissionObject missionObjectToIgnore, int forcedMissileIndex = -1)
        {
            int index = forcedMissileIndex >= 0 ? forcedMissileIndex : _nextMissileIndex++;
            var missile = new Missile(this, index, null, shooterAgent, missileWeapon, null);
            _missilesList.Add(missile);
            _missilesDictionary[index] = missile;
        }

        private int AddMissileAux(int forcedMissileIndex, bool isPrediction, Agent shooterAgent, WeaponData weaponData, WeaponStatsData[] weaponStatsData, float damageBonus, Vec3 position, Vec3 direction, Mat3 orientation, float baseSpeed, float speed, bool addRigidBody, WeakGameEntity gameEntityToIgnore, bool isPrimaryWeaponShot, out GameEntity missileEntity)
        {
            missileEntity = null;
            return forcedMissileIndex >= 0 ? forcedMissileIndex : _nextMissileIndex++;
        }

        private int AddMissileSingleUsageAux(int forcedMissileIndex, bool isPrediction, Agent shooterAgent, WeaponData weaponData, WeaponStatsData weaponStatsData, float damageBonus, Vec3 position, Vec3 direction, Mat3 orientation, float baseSpeed, float speed, bool addRigidBody, WeakGameEntity gameEntityToIgnore, bool isPrimaryWeaponShot, out GameEntity missileEntity)
        {
            missileEntity = null;
            return forcedMissileIndex >= 0 ? forcedMissileIndex : _nextMissileIndex++;
        }

        /// <summary>Called when an agent shoots; tells the behaviors.</summary>
        public void OnAgentShootMissile(Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Mat3 orientation, bool hasRigidBody, bool isPrimaryWeaponShot, int forcedMissileIndex)
        {
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnAgentShootMissile(shooterAgent, weaponIndex, position, velocity, orientation, hasRigidBody, forcedMissileIndex);
            }
        }

        public void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnObjectUsed(userAgent, usedObject);
            }
        }

        /// <summary>Ticks the behaviors; once one of them has decided the mission's result, the mission ends
        /// on the next frame.</summary>
        public void Tick(float dt)
        {
            if (_resultDecided)
            {
                EndMission();
                return;
            }
            CurrentTime += dt;
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnMissionTick(dt);
            }
            if (CurrentTime >= NextCheckTimeEndMission && NextCheckTimeEndMission >= 0f) CheckMissionEnded();
        }

        private bool CheckMissionEnded()
        {
            NextCheckTimeEndMission = CurrentTime + 1f;
            foreach (var behavior in _missionBehaviors)
            {
                if (behavior is MissionLogic logic && logic.MissionEnded(ref _pendingResult))
                {
                    MissionResult = _pendingResult;
                    _resultDecided = true;
                    foreach (var other in _missionBehaviors.ToList())
                    {
                        other.OnMissionResultReady(MissionResult);
                    }
                    return true;
                }
            }
            return false;
        }

        private MissionResult _pendingResult;
        private bool _resultDecided;

        /// <summary>Ends the mission: each behavior is told, then the mission is no longer current.</summary>
        public void EndMission()
        {
            if (MissionEnded || MissionIsEnding) return;
            MissionIsEnding = true;
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnEndMissionInternal();
            }
            MissionEnded = true;
            foreach (var behavior in _missionBehaviors.ToList())
            {
                behavior.OnRemoveBehavior();
            }
            if (Current == this) Current = null;
        }
    }

    /// <summary>The teams of a mission; the first team added on each side is that side's team.</summary>
    public class TeamCollection : IEnumerable<Team>
    {
        private readonly List<Team> _teams = new List<Team>();

        public int Count => _teams.Count;
        public Team this[int index] => _teams[index];
        public Team Attacker { get; private set; }
        public Team Defender { get; private set; }

        public Team Add(BattleSideEnum side, uint color = uint.MaxValue, uint color2 = uint.MaxValue, Banner banner = null, bool isPlayerGeneral = true, bool isPlayerDivision = false, bool isSettingRelations = true)
        {
            var team = new Team(_teams.Count, side, color, color2, banner);
            foreach (var other in _teams)
            {
                if (other.Side != side) team.SetIsEnemyOf(other, true);
            }
            _teams.Add(team);
            if (side == BattleSideEnum.Attacker && Attacker == null) Attacker = team;
            if (side == BattleSideEnum.Defender && Defender == null) Defender = team;
            return team;
        }

        public void Clear()
        {
            _teams.Clear();
            Attacker = null;
            Defender = null;
        }

        public IEnumerator<Team> GetEnumerator() => _teams.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The areas the agents must stay within, by name.</summary>
    public class MBBoundaryCollection
    {
        private readonly Dictionary<string, List<Vec2>> _boundaries = new Dictionary<string, List<Vec2>>();

        public int Count => _boundaries.Count;

        public void Add(string name, IEnumerable<Vec2> points)
        {
            _boundaries[name] = points.ToList();
        }

        public bool IsInside(Vec2 position) => true;

        public void GetOrientedBoundariesBox(out Vec2 boxMinimum, out Vec2 boxMaximum, float rotationInRadians = 0f)
        {
            boxMinimum = default;
            boxMaximum = default;
        }
    }

    public interface IMissionRecorder
    {
        void StartRecording();
        void RecordCurrentState();
        void BackupRecordToFile(string fileName, string gameType, string sceneLevels);
    }

    /// <summary>The mission's replay recorder; nothing is recorded.</summary>
    public class MissionRecorder : IMissionRecorder
    {
        public void StartRecording()
        {
        }

        public void RecordCurrentState()
        {
        }

        public void BackupRecordToFile(string fileName, string gameType, string sceneLevels)
        {
        }
    }

    /// <summary>Callbacks that add lines to the focused object's information.</summary>
    public class MissionFocusableObjectInformationProvider
    {
        private readonly List<Delegate> _callbacks = new List<Delegate>();

        public void AddInfoCallback(Delegate callback)
        {
            _callbacks.Add(callback);
        }
    }

    public static class MissionObjectExtensions
    {
        public static IEnumerable<T> FindAllWithType<T>(this IEnumerable<MissionObject> missionObjects) where T : MissionObject
        {
            return missionObjects.OfType<T>();
        }
    }

    public struct MissionInitializerRecord
    {
        public string SceneName;
        public string SceneLevels;
        public int TerrainType;
        public int DecalAtlasGroup;
        public int RandomTerrainSeed;
        public bool NeedsRandomTerrain;
        public bool PlayingInCampaignMode;
        public bool SceneHasMapPatch;
        public Vec2 PatchCoordinates;
        public Vec2 PatchEncounterDir;
        public float DamageToFriendsMultiplier;
        public float DamageFromPlayerToFriendsMultiplier;
        public AtmosphereInfo AtmosphereOnCampaign;

        public MissionInitializerRecord(string name)
        {
            this = default;
            SceneName = name;
            SceneLevels = string.Empty;
            DamageToFriendsMultiplier = 1f;
            DamageFromPlayerToFriendsMultiplier = 1f;
        }
    }

    /// <summary>The game state that runs a mission. Its first frame starts the mission and shows it on a
    /// mission screen, and each frame ticks it; once the mission has ended the state closes and the
    /// player's battle takes the mission's result.</summary>
    public class MissionState : GameState
    {
        private MissionScreen _screen;

        /// <summary>The modules told before the mission's behaviors initialize.</summary>
        internal IEnumerable<MBSubModuleBase> Modules { get; set; } = Enumerable.Empty<MBSubModuleBase>();

        public Mission CurrentMission { get; set; }
        public string MissionName { get; set; }

        internal void Tick(float dt)
        {
            Mission mission = CurrentMission;
            if (_screen == null)
            {
                mission.Start(Modules);
                ScreenManager.PushScreen(_screen = new MissionScreen { Mission = mission });
            }
            if (!mission.MissionEnded) mission.Tick(dt);
            if (mission.MissionEnded && GameStateManager.ActiveState == this) GameStateManager.PopState();
        }

        protected internal override void OnFinalize()
        {
            Mission mission = CurrentMission;
            if (!mission.MissionEnded) mission.EndMission();
            if (_screen != null && ScreenManager.TopScreen == _screen) ScreenManager.PopScreen();
            CampaignMission.Current = null;
            MapEvent battle = PlayerEncounter.Battle;
            MissionResult result = mission.MissionResult;
            BattleSideEnum side = mission.PlayerTeam?.Side ?? BattleSideEnum.None;
            if (battle == null || battle.HasWinner || side == BattleSideEnum.None || result == null || !(result.PlayerVictory || result.PlayerDefeated)) return;
            battle.SetWinner(result.PlayerVictory ? side : side.GetOppositeSide());
            PlayerEncounter.CampaignBattleResult ??= CampaignBattleResult.GetResult(battle.BattleState);
        }
    }
}
