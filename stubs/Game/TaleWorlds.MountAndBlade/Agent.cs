// Stand-in for the game's API: a mission's agent (a person or a mount). Its state is held in plain
// properties; animation, physics and AI do nothing.
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.MountAndBlade
{
    public class Agent : IFormationUnit
    {
        [Flags]
        public enum MovementControlFlag : uint
        {
            None = 0,
            Forward = 1,
            Backward = 2,
            StrafeLeft = 4,
            StrafeRight = 8,
            TurnLeft = 16,
            TurnRight = 32,
            AttackLeft = 64,
            AttackRight = 128,
            AttackUp = 256,
            AttackDown = 512,
            AttackMask = AttackLeft | AttackRight | AttackUp | AttackDown,
            DefendLeft = 1024,
            DefendRight = 2048,
            DefendUp = 4096,
            DefendDown = 8192,
            DefendBlock = 16384,
            DefendMask = DefendLeft | DefendRight | DefendUp | DefendDown | DefendBlock,
            Action = 32768,
        }

        [Flags]
        public enum EventControlFlag : uint
        {
            None = 0,
            Dismount = 1,
            Jump = 2,
            Walk = 4,
            Run = 8,
            Stand = 16,
            DoubleTapToDirectionMask = 32,
        }

        [Flags]
        public enum AIScriptedFrameFlags
        {
            None = 0,
        }

        [Flags]
        public enum AIStateFlag
        {
            None = 0,
            Cautious = 1,
            Alarmed = 2,
        }

        public enum ActionCodeType
        {
            Other,
            Jump,
            JumpStart,
            JumpEnd,
            JumpEndHard,
        }

        public enum ActionStage
        {
            None = -1,
        }

        public enum HandIndex
        {
            MainHand,
            OffHand,
        }

        [Flags]
        public enum StopUsingGameObjectFlags
        {
            None = 0,
            AutoAttachAfterStoppingUsingGameObject = 1,
        }

        public enum UsageDirection
        {
            None = -1,
            AttackUp,
            AttackDown,
            AttackLeft,
            AttackRight,
        }

        public enum WatchState
        {
            Patrolling,
            Cautious,
            Alarmed,
        }

        public enum WeaponWieldActionType
        {
            WithAnimation,
            Instant,
            InstantAfterPickUp,
        }

        private readonly List<AgentController> _controllers = new List<AgentController>();
        private readonly List<AgentComponent> _components = new List<AgentComponent>();
        private Agent _targetAgent;
        private int _firingOrder;
        private AIStateFlag _alarmState;

        /// <summary>The player's agent in the current mission.</summary>
        public static Agent Main => Mission.Current?.MainAgent;

        public Agent()
        {
        }

        public Agent(Mission mission, int index)
        {
            Mission = mission;
            Index = index;
        }

        public Mission Mission { get; set; }
        public int Index { get; set; }
        public BasicCharacterObject Character { get; set; }
        public IAgentOriginBase Origin { get; set; }
        public TextObject NameTextObject { get; set; }
        public string Name => NameTextObject?.ToString() ?? string.Empty;
        public Team Team { get; private set; }
        private Formation _formation;

        /// <summary>The agent's formation; setting it moves the agent out of the old one into the new one.</summary>
        public Formation Formation
        {
            get => _formation;
            set
            {
                if (_formation == value) return;
                _formation?.RemoveUnit(this);
                _formation = value;
                _formation?.AddUnit(this);
            }
        }
        public int FormationFileIndex { get; set; }
        public int FormationRankIndex { get; set; }
        public AgentControllerType Controller { get; set; } = AgentControllerType.AI;
        public AgentState State { get; set; } = AgentState.Active;
        public float Health { get; set; } = 100f;
        public float HealthLimit { get; set; } = 100f;
        public bool IsHuman { get; set; } = true;
        public bool IsHero => Character != null && Character.IsHero;
        public bool IsMount => !IsHuman;
        public Agent MountAgent { get; set; }
        public Agent RiderAgent { get; set; }
        public bool HasMount => MountAgent != null;
        public bool IsMainAgent => Mission != null && Mission.MainAgent == this;
        public bool IsAIControlled => Controller == AgentControllerType.AI;
        public bool IsPaused { get; private set; }
        public bool WalkMode { get; set; }
        public bool CrouchMode { get; private set; }
        public Vec3 Position { get; set; }
        public Vec3 Velocity { get; set; }
        public Vec2 MovementVelocity { get; set; }
        public Vec3 LookDirection { get; set; }
        public float MovementDirectionAsAngle { get; set; }
        public Vec2 MovementInputVector { get; set; }
        public MovementControlFlag MovementFlags { get; set; }
        public EventControlFlag EventControlFlags { get; set; }
        public MatrixFrame Frame { get; set; }
        public Monster Monster { get; set; } = new Monster();
        public MissionEquipment Equipment { get; set; } = new MissionEquipment();
        public Equipment SpawnEquipment { get; set; }
        public BodyProperties BodyPropertiesValue { get; set; }
        public MBAgentVisuals AgentVisuals { get; set; }
        public UsableMissionObject CurrentlyUsedGameObject { get; set; }
        public bool IsUsingGameObject => CurrentlyUsedGameObject != null;
        public AgentFlag AgentFlags { get; set; }
        public EquipmentIndex PrimaryWieldedItemIndex { get; set; } = EquipmentIndex.None;
        public EquipmentIndex OffhandWieldedItemIndex { get; set; } = EquipmentIndex.None;

        public event Action OnAgentWieldedItemChange;
        public Action OnMainAgentWieldedItemChange;

        public bool IsActive() => State == AgentState.Active;

        public bool IsEnemyOf(Agent otherAgent) => Team != null && otherAgent?.Team != null && Team.IsEnemyOf(otherAgent.Team);

        public bool IsFriendOf(Agent otherAgent) => Team != null && otherAgent?.Team != null && Team.IsFriendOf(otherAgent.Team);

        public bool IsCameraAttachable() => IsActive() && IsHuman;

        public AgentFlag GetAgentFlags() => AgentFlags;

        /// <summary>Puts this agent on the mount.</summary>
        public void Mount(Agent mountAgent)
        {
            if (mountAgent == null || !mountAgent.IsActive() || mountAgent.RiderAgent != null) return;
            SetMountAgent(mountAgent);
        }

        /// <summary>Links rider and mount; null takes the rider off its mount.</summary>
        private void SetMountAgent(Agent mountAgent)
        {
            if (MountAgent != null && MountAgent.RiderAgent == this) MountAgent.RiderAgent = null;
            MountAgent = mountAgent;
            if (mountAgent != null) mountAgent.RiderAgent = this;
        }

        public void SetTeam(Team team, bool sync)
        {
            Team = team;
        }

        public void AddController(Type type)
        {
            if (Activator.CreateInstance(type) is AgentController controller)
            {
                controller.Agent = this;
                _controllers.Add(controller);
            }
        }

        public T GetController<T>() where T : AgentController
        {
            foreach (var controller in _controllers)
            {
                if (controller is T found) return found;
            }
            return null;
        }

        public T GetComponent<T>() where T : AgentComponent
        {
            foreach (var component in _components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public Agent GetTargetAgent() => _targetAgent;

        public void SetTargetAgent(Agent agent)
        {
            _targetAgent = agent;
        }

        public void SetAutomaticTargetSelection(bool enable)
        {
        }

        public int GetFiringOrder() => _firingOrder;

        public void SetFiringOrder(FiringOrder.RangedWeaponUsageOrderEnum order)
        {
            _firingOrder = (int)order;
        }

        /// <summary>Sets how alarmed the agent is and tells the mission's behaviors when it changes.</summary>
        public void SetAlarmState(AIStateFlag flag)
        {
            if (_alarmState == flag) return;
            _alarmState = flag;
            Mission?.OnAgentAlarmedStateChanged(this, flag);
        }

        public void SetWatchState(WatchState watchState)
        {
        }

        public void SetIsAIPaused(bool isPaused)
        {
            IsPaused = isPaused;
        }

        public void SetCrouchMode(bool crouch)
        {
            CrouchMode = crouch;
        }

        private float _maximumSpeedLimit = -1f;

        public void SetMaximumSpeedLimit(float maximumSpeedLimit, bool isMultiplier)
        {
            _maximumSpeedLimit = maximumSpeedLimit;
        }

        public float GetMaximumSpeedLimit() => _maximumSpeedLimit;

        public void SetMovementDirection(in Vec2 direction)
        {
        }

        public Vec2 GetMovementDirection() => default;

        public Vec2 GetCurrentVelocity() => MovementVelocity;

        public float GetEyeGlobalHeight() => 0f;

        public Vec3 GetEyeGlobalPosition() => Position;

        public WorldPosition GetWorldPosition() => default;

        public void TeleportToPosition(Vec3 position)
        {
            Position = position;
        }

        public void SetTargetPosition(Vec2 targetPosition)
        {
        }

        public void SetTargetPositionAndDirection(ref Vec2 targetPosition, ref Vec3 targetDirection)
        {
        }

        public void SetTargetPositionAndDirection(Vec2 targetPosition, Vec3 targetDirection)
        {
        }

        public void SetScriptedPositionAndDirection(ref WorldPosition scriptedPosition, float scriptedDirection, bool addHumanLikeDelay, AIScriptedFrameFlags additionalFlags = AIScriptedFrameFlags.None)
        {
        }

        public void ClearTargetFrame()
        {
        }

        public void DisableScriptedMovement()
        {
        }

        public ActionIndexCache GetCurrentAction(int channelNo) => ActionIndexCache.act_none;

        public ActionCodeType GetCurrentActionType(int channelNo) => ActionCodeType.Other;

        public ActionStage GetCurrentActionStage(int channelNo) => ActionStage.None;

        public bool SetActionChannel(int channelNo, in ActionIndexCache actionIndexCache, bool ignorePriority = false, AnimFlags additionalFlags = default, float blendWithNextActionFactor = 0f, float actionSpeed = 1f, float blendInPeriod = -0.2f, float blendOutPeriodToNoAnim = 0.4f, float startProgress = 0f, bool useLinearSmoothing = false, float blendOutPeriod = -0.2f, int actionShift = 0, bool forceFaceMorphRestart = true)
        {
            return true;
        }

        public EquipmentIndex GetPrimaryWieldedItemIndex() => PrimaryWieldedItemIndex;

        public EquipmentIndex GetOffhandWieldedItemIndex() => OffhandWieldedItemIndex;

        public int GetSelectedMountIndex() => MountAgent?.Index ?? -1;

        public void TryToWieldWeaponInSlot(EquipmentIndex slotIndex, WeaponWieldActionType type, bool isWieldedOnSpawn)
        {
            PrimaryWieldedItemIndex = slotIndex;
            OnItemWieldChanged();
        }

        public void TryToSheathWeaponInHand(HandIndex handIndex, WeaponWieldActionType type)
        {
            if (handIndex == HandIndex.MainHand) PrimaryWieldedItemIndex = EquipmentIndex.None;
            else OffhandWieldedItemIndex = EquipmentIndex.None;
            OnItemWieldChanged();
        }

        public void WieldInitialWeapons(WeaponWieldActionType wieldActionType = WeaponWieldActionType.InstantAfterPickUp, TaleWorlds.Core.Equipment.InitialWeaponEquipPreference initialWeaponEquipPreference = TaleWorlds.Core.Equipment.InitialWeaponEquipPreference.Any)
        {
        }

        public void RemoveEquippedWeapon(EquipmentIndex slotIndex)
        {
            Equipment[slotIndex] = MissionWeapon.Invalid;
            if (PrimaryWieldedItemIndex == slotIndex) PrimaryWieldedItemIndex = EquipmentIndex.None;
            if (OffhandWieldedItemIndex == slotIndex) OffhandWieldedItemIndex = EquipmentIndex.None;
            OnItemWieldChanged();
        }

        public void UpdateSpawnEquipmentAndRefreshVisuals(Equipment newSpawnEquipment)
        {
            SpawnEquipment = newSpawnEquipment;
        }

        public void UpdateBodyProperties(BodyProperties bodyProperties)
        {
            BodyPropertiesValue = bodyProperties;
        }

        public void UpdateAgentStats()
        {
        }

        public void StopUsingGameObject(bool isSuccessful = true, StopUsingGameObjectFlags flags = StopUsingGameObjectFlags.AutoAttachAfterStoppingUsingGameObject)
        {
            CurrentlyUsedGameObject = null;
        }

        public void StopUsingGameObjectMT(bool isSuccessful = true, StopUsingGameObjectFlags flags = StopUsingGameObjectFlags.AutoAttachAfterStoppingUsingGameObject)
        {
            CurrentlyUsedGameObject = null;
        }

        /// <summary>Applies a blow to the agent and tells the mission's behaviors of the hit.</summary>
        public void RegisterBlow(Blow blow, in AttackCollisionData collisionData)
        {
            if (!IsActive()) return;
            var affector = Mission?.FindAgentWithIndex(blow.OwnerId);
            var weapon = MissionWeapon.Invalid;
            if (affector != null && collisionData.AffectorWeaponSlotOrMissileIndex >= 0 && !collisionData.IsMissile)
            {
                weapon = affector.Equipment[collisionData.AffectorWeaponSlotOrMissileIndex];
            }
            Mission?.OnAgentHit(this, affector, weapon, blow, collisionData);
            HandleBlowAux(ref blow);
        }

        /// <summary>Takes the blow's damage off the agent's health; at zero the agent is killed.</summary>
        private void HandleBlowAux(ref Blow blow)
        {
            if (!IsActive()) return;
            Health = Math.Max(0f, Health - blow.InflictedDamage);
            if (Health <= 0f)
            {
                var affector = Mission?.FindAgentWithIndex(blow.OwnerId);
                var killingBlow = new KillingBlow(blow, Position, affector);
                State = AgentState.Killed;
                Mission?.OnAgentRemoved(this, affector, AgentState.Killed, killingBlow);
            }
        }

        /// <summary>Kills the agent and tells the mission's behaviors.</summary>
        public void MakeDead(bool isKilled, ActionIndexCache actionIndex, int corpsesToFadeIndex = -1)
        {
            if (!IsActive()) return;
            Health = 0f;
            State = isKilled ? AgentState.Killed : AgentState.Unconscious;
            Mission?.OnAgentRemoved(this, null, State, default);
        }

        /// <summary>Takes the agent out of the mission without a death.</summary>
        public void FadeOut(bool hideInstantly, bool hideMount)
        {
            if (State == AgentState.Deleted) return;
            State = AgentState.Deleted;
            if (hideMount && MountAgent != null) MountAgent.FadeOut(hideInstantly, false);
            Mission?.RemoveAgent(this);
        }

        private void OnItemWieldChanged()
        {
            OnAgentWieldedItemChange?.Invoke();
            if (IsMainAgent) OnMainAgentWieldedItemChange?.Invoke();
        }
    }

    /// <summary>The weapons an agent carries in a mission, one per equipment slot.</summary>
    public class MissionEquipment
    {
        private readonly MissionWeapon[] _weapons = new MissionWeapon[(int)EquipmentIndex.NumAllWeaponSlots];

        public MissionWeapon this[EquipmentIndex index]
        {
            get => index >= EquipmentIndex.WeaponItemBeginSlot && index < EquipmentIndex.NumAllWeaponSlots ? _weapons[(int)index] : MissionWeapon.Invalid;
            set
            {
                if (index >= EquipmentIndex.WeaponItemBeginSlot && index < EquipmentIndex.NumAllWeaponSlots) _weapons[(int)index] = value;
            }
        }

        public MissionWeapon this[int index]
        {
            get => this[(EquipmentIndex)index];
            set => this[(EquipmentIndex)index] = value;
        }

        /// <summary>Loads the weapon in one slot with ammo taken from another.</summary>
        public void SetReloadedAmmoOfSlot(EquipmentIndex slotIndex, EquipmentIndex ammoSlotIndex, short totalAmmo)
        {
            var weapon = this[slotIndex];
            if (weapon.IsEmpty) return;
            weapon.ReloadAmmo(this[ammoSlotIndex], totalAmmo);
            this[slotIndex] = weapon;
        }
    }

    /// <summary>The body description an agent was built from.</summary>
    public class Monster
    {
        public float WalkingSpeedLimit { get; set; } = 1f;
        public sbyte HeadLookDirectionBoneIndex { get; set; }
    }

    public class AgentController
    {
        public Agent Agent { get; set; }
    }

    public class AgentComponent
    {
        public readonly Agent Agent;

        protected AgentComponent(Agent agent)
        {
            Agent = agent;
        }
    }

    public class HumanAIComponent : AgentComponent
    {
        public HumanAIComponent(Agent agent) : base(agent)
        {
        }

        /// <summary>The closest mount without a rider; the stand-in has no navigation, so none.</summary>
        public Agent FindClosestMountAvailable()
        {
            return null;
        }
    }

    public class ActionIndexCache
    {
        private static readonly Dictionary<string, ActionIndexCache> Cache = new Dictionary<string, ActionIndexCache>();

        public static readonly ActionIndexCache act_none = new ActionIndexCache("act_none", -1);

        public string Name { get; }
        public int Index { get; }

        private ActionIndexCache(string name, int index)
        {
            Name = name;
            Index = index;
        }

        private ActionIndexCache(int index)
        {
            Name = "act_" + index;
            Index = index;
        }

        /// <summary>The cached action of that name; each new name gets the next index.</summary>
        public static ActionIndexCache Create(string actName)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(actName, out var action))
                {
                    action = new ActionIndexCache(actName, Cache.Count);
                    Cache[actName] = action;
                }
                return action;
            }
        }

        public override string ToString() => Name;
    }

    [Flags]
    public enum AnimFlags : ulong
    {
        None = 0,
    }

    public class AgentBuildData
    {
        public AgentBuildData(BasicCharacterObject characterObject)
        {
            AgentCharacter = characterObject;
        }

        public AgentBuildData(IAgentOriginBase agentOrigin)
        {
            AgentOrigin = agentOrigin;
            AgentCharacter = agentOrigin?.Troop;
        }

        public BasicCharacterObject AgentCharacter { get; private set; }
        public IAgentOriginBase AgentOrigin { get; private set; }
        public Team AgentTeam { get; private set; }
        public Formation AgentFormation { get; private set; }
        public Banner AgentBanner { get; private set; }
        public BodyProperties AgentBodyProperties { get; private set; }
        public string AgentMountKey { get; private set; }
        public Equipment AgentOverridenSpawnEquipment { get; private set; }
        public bool AgentInitialPositionSet { get; private set; }
        public Vec3 AgentInitialPosition { get; private set; }
        public Vec2 AgentInitialDirection { get; private set; }
        public AgentControllerType AgentController { get; private set; } = AgentControllerType.AI;
        public bool AgentCivilianEquipment { get; private set; }
        public bool AgentFixedEquipment { get; private set; }
        public bool AgentNoHorses { get; private set; }
        public bool AgentNoWeapons { get; private set; }
        public bool AgentIsFemale { get; private set; }
        public int AgentAge { get; private set; }
        public int AgentRace { get; private set; }
        public uint AgentClothingColor1 { get; private set; }
        public uint AgentClothingColor2 { get; private set; }

        public AgentBuildData Team(Team team)
        {
            AgentTeam = team;
            return this;
        }

        public AgentBuildData Formation(Formation formation)
        {
            AgentFormation = formation;
            return this;
        }

        public AgentBuildData Banner(Banner banner)
        {
            AgentBanner = banner;
            return this;
        }

        public AgentBuildData BodyProperties(BodyProperties bodyProperties)
        {
            AgentBodyProperties = bodyProperties;
            return this;
        }

        public AgentBuildData MountKey(string mountKey)
        {
            AgentMountKey = mountKey;
            return this;
        }

        public AgentBuildData InitialPosition(ref Vec3 position)
        {
            AgentInitialPosition = position;
            AgentInitialPositionSet = true;
            return this;
        }

        public AgentBuildData InitialDirection(ref Vec2 direction)
        {
            AgentInitialDirection = direction;
            return this;
        }

        public AgentBuildData Controller(AgentControllerType controller)
        {
            AgentController = controller;
            return this;
        }

        public AgentBuildData Equipment(Equipment equipment)
        {
            AgentOverridenSpawnEquipment = equipment;
            return this;
        }

        public AgentBuildData CivilianEquipment(bool civilianEquipment)
        {
            AgentCivilianEquipment = civilianEquipment;
            return this;
        }

        public AgentBuildData FixedEquipment(bool fixedEquipment)
        {
            AgentFixedEquipment = fixedEquipment;
            return this;
        }

        public AgentBuildData NoHorses(bool noHorses)
        {
            AgentNoHorses = noHorses;
            return this;
        }

        public AgentBuildData NoWeapons(bool noWeapons)
        {
            AgentNoWeapons = noWeapons;
            return this;
        }

        public AgentBuildData IsFemale(bool isFemale)
        {
            AgentIsFemale = isFemale;
            return this;
        }

        public AgentBuildData Age(int age)
        {
            AgentAge = age;
            return this;
        }

        public AgentBuildData Race(int race)
        {
            AgentRace = race;
            return this;
        }

        public AgentBuildData ClothingColor1(uint color)
        {
            AgentClothingColor1 = color;
            return this;
        }

        public AgentBuildData ClothingColor2(uint color)
        {
            AgentClothingColor2 = color;
            return this;
        }

        public AgentBuildData TroopOrigin(IAgentOriginBase troopOrigin)
        {
            AgentOrigin = troopOrigin;
            return this;
        }
    }

    public class PlayerConnectionInfo
    {
    }
}
