// Stand-in for the game's API: mission objects that agents use, and the siege machines, their
// destructible parts and deployment points. States are plain values; no machine moves or shoots.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public class SynchedMissionObject : MissionObject
    {
    }

    public class UsableMissionObject : SynchedMissionObject
    {
        public Agent UserAgent { get; set; }
        public bool IsDisabled { get; set; }
    }

    public class StandingPoint : UsableMissionObject
    {
        public bool IsDisabledForPlayers { get; set; }

        private readonly List<Agent> _defendingAgents = new List<Agent>();

        public Agent MovingAgent { get; private set; }
        public bool HasAIMovingTo => MovingAgent != null;
        public List<Agent> DefendingAgents => _defendingAgents;

        public void RemoveMovingAgent(Agent movingAgent)
        {
            if (MovingAgent == movingAgent) MovingAgent = null;
        }

        public void OnMoveToStopped(Agent movingAgent)
        {
            RemoveMovingAgent(movingAgent);
        }

        public void OnAIDefendEnd(Agent agent)
        {
            _defendingAgents.Remove(agent);
        }
    }

    public class UsableMachine : SynchedMissionObject
    {
        public MBList<StandingPoint> StandingPoints { get; } = new MBList<StandingPoint>();
        public Agent PilotAgent { get; set; }
        public bool IsDisabled { get; set; }
        public DestructableComponent DestructionComponent { get; set; }
        public bool IsDestroyed => DestructionComponent != null && DestructionComponent.IsDestroyed;

        protected virtual void OnMissionEnded()
        {
        }

        /// <summary>A formation stops using this machine.</summary>
        public virtual void OnFormationLeave(Formation formation)
        {
        }

        /// <summary>How much the AI of a side wants to man this machine; the stand-in has no AI, so none.</summary>
        protected virtual float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return float.MinValue;
        }
    }

    public class DestructableComponent : SynchedMissionObject
    {
        public delegate void OnHitTakenAndDestroyedDelegate(DestructableComponent target, Agent attackerAgent, ref MissionWeapon weapon, MissionObject attackerScriptComponentBehavior, int inflictedDamage);

        public const float MaxBlowMagnitude = 20f;

        private string[] _destructionStates = new string[0];
        private int _currentStateIndex;

        public event OnHitTakenAndDestroyedDelegate OnDestroyed;

        public BattleSideEnum BattleSide { get; set; } = BattleSideEnum.None;
        public float HitPoint { get; set; } = 100f;
        public float MaxHitPoint { get; set; } = 100f;
        public bool IsDestroyed => HitPoint <= 0f;
        public GameEntity CurrentState { get; private set; }

        /// <summary>The comma-separated names of the damage states, from intact to destroyed.</summary>
        public string DestructionStates
        {
            get => string.Join(",", _destructionStates);
            set => _destructionStates = string.IsNullOrEmpty(value) ? new string[0] : value.Replace(" ", string.Empty).Split(',');
        }

        public void SetDestructionLevel(int state, int forcedId, float blowMagnitude, Vec3 blowPosition, Vec3 blowDirection, bool noEffects = false)
        {
            _currentStateIndex = state;
        }
    }

    public interface IPrimarySiegeWeapon
    {
        BehaviorSide WeaponSide { get; }
        bool HasArrivedAtTarget { get; }
    }

    public class SiegeWeaponMovementComponent
    {
        private float _totalDistanceTraveled;

        public bool HasArrivedAtTarget { get; set; }

        public float GetTotalDistanceTraveledForPathTracker() => _totalDistanceTraveled;

        public void SetTotalDistanceTraveledForPathTracker(float distanceTraveled)
        {
            _totalDistanceTraveled = distanceTraveled;
        }

        public void SetDistanceTraveledAsClient(float distance)
        {
            _totalDistanceTraveled = distance;
        }

        public void SetTargetFrameForPathTracker()
        {
        }
    }

    public class SiegeTower : SiegeWeapon, IPrimarySiegeWeapon
    {
        public enum GateState
        {
            Open,
            Closed,
        }

        private float _fallAngularSpeed;

        public GateState State { get; set; } = GateState.Closed;
        public BehaviorSide WeaponSide { get; set; }
        public SiegeWeaponMovementComponent MovementComponent { get; } = new SiegeWeaponMovementComponent();
        public bool HasArrivedAtTarget
        {
            get => MovementComponent.HasArrivedAtTarget;
            set => MovementComponent.HasArrivedAtTarget = value;
        }

        protected void OnTick(float dt)
        {
        }

        protected void OnTickParallel(float dt)
        {
        }
    }

    public class BatteringRam : SiegeWeapon, IPrimarySiegeWeapon
    {
        public enum RamState
        {
            Stable,
        }

        public RamState State { get; set; }
        public BehaviorSide WeaponSide { get; set; }
        public SiegeWeaponMovementComponent MovementComponent { get; } = new SiegeWeaponMovementComponent();
        public bool HasArrivedAtTarget
        {
            get => MovementComponent.HasArrivedAtTarget;
            set => MovementComponent.HasArrivedAtTarget = value;
        }

        protected void OnTick(float dt)
        {
        }

        protected void OnTickParallel(float dt)
        {
        }
    }

    public class SiegeLadder : SiegeWeapon, IPrimarySiegeWeapon
    {
        public enum LadderState
        {
            OnWall,
            NumberOfStates,
        }

        public enum LadderAnimationState
        {
            Static,
            NumberOfStates,
        }

        private LadderState _state;
        private LadderAnimationState _animationState;
        private float _fallAngularSpeed;
        private SynchedMissionObject _ladderObject;
        private TaleWorlds.Engine.Skeleton _ladderSkeleton;

        public LadderState initialState;

        public LadderState State
        {
            get => _state;
            set => _state = value;
        }

        public BehaviorSide WeaponSide { get; set; }
        public int OnWallNavMeshId { get; set; } = -1;
        public bool HasArrivedAtTarget => _state == LadderState.OnWall;

        private void CalculateNavigationAndPhysics()
        {
        }

        protected override float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return base.GetDetachmentWeightAux(side);
        }
    }

    public class CastleGate : UsableMachine
    {
        public enum GateState
        {
            Open,
            Closed,
        }

        public GateState State { get; private set; } = GateState.Closed;
        public bool IsGateOpen => State == GateState.Open;

        public void OpenDoor()
        {
            State = GateState.Open;
        }

        public void CloseDoor()
        {
            State = GateState.Closed;
        }
    }

    public class RangedSiegeWeapon : SiegeWeapon
    {
        public enum WeaponState
        {
            Invalid = -1,
        }

        private WeaponState _state;
        private int _projectileIndex = -1;
        protected float TargetDirection;
        protected float TargetReleaseAngle;
        protected float CurrentDirection;
        protected float CurrentReleaseAngle;
        protected Agent LastShooterAgent;

        public WeaponState State => _state;
        public BattleSideEnum Side { get; set; }
        public int AmmoCount { get; private set; }
        public int StartingAmmoCount { get; set; }
        public SiegeEngineType SiegeEngineType { get; set; }

        public override SiegeEngineType GetSiegeEngineType() => SiegeEngineType;

        public void SetAmmo(int ammoLeft)
        {
            AmmoCount = ammoLeft;
        }

        public void ChangeProjectileEntityClient(int index)
        {
            _projectileIndex = index;
        }

        protected virtual void ShootProjectile()
        {
        }

        protected override float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return base.GetDetachmentWeightAux(side);
        }

        protected float GetDetachmentWeightAuxForExternalAmmoWeapons(BattleSideEnum side)
        {
            return float.MinValue;
        }

        private void ApplyCurrentDirectionToEntity()
        {
        }
    }

    public class Mangonel : RangedSiegeWeapon
    {
        protected override float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return base.GetDetachmentWeightAux(side);
        }
    }

    public class Trebuchet : RangedSiegeWeapon
    {
        protected override float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return base.GetDetachmentWeightAux(side);
        }
    }

    public class StonePile : UsableMachine
    {
        public int AmmoCount { get; private set; }
        public int StartingAmmoCount { get; set; }

        public void SetAmmo(int ammoLeft)
        {
            AmmoCount = ammoLeft;
        }

        protected override float GetDetachmentWeightAux(BattleSideEnum side)
        {
            return base.GetDetachmentWeightAux(side);
        }
    }

    /// <summary>A place where one of several siege machines can be deployed.</summary>
    public class DeploymentPoint : SynchedMissionObject
    {
        public enum DeploymentPointType
        {
            BatteringRam,
            Ranged,
        }

        private readonly List<SynchedMissionObject> _deployableWeapons = new List<SynchedMissionObject>();
        private DeploymentPointType _deploymentPointType = DeploymentPointType.Ranged;

        public BattleSideEnum Side { get; set; }
        public SynchedMissionObject DeployedWeapon { get; private set; }
        public bool IsDeployed => DeployedWeapon != null;
        public IEnumerable<SynchedMissionObject> DeployableWeapons => _deployableWeapons;

        public DeploymentPointType GetDeploymentPointType() => _deploymentPointType;

        public void Deploy(SynchedMissionObject weapon)
        {
            DeployedWeapon = weapon;
        }

        public void Disband()
        {
            DeployedWeapon = null;
        }
    }

    public interface IMissionSiegeWeaponsController
    {
    }

    /// <summary>The siege machines a side has deployed and has left to deploy.</summary>
    public class MissionSiegeWeaponsController : IMissionSiegeWeaponsController
    {
        private readonly List<MissionSiegeWeapon> _undeployedWeapons;
        private readonly Dictionary<DestructableComponent, MissionSiegeWeapon> _deployedWeapons = new Dictionary<DestructableComponent, MissionSiegeWeapon>();

        public MissionSiegeWeaponsController(BattleSideEnum side, List<MissionSiegeWeapon> weapons)
        {
            Side = side;
            _undeployedWeapons = new List<MissionSiegeWeapon>(weapons);
        }

        public BattleSideEnum Side { get; }

        /// <summary>The machine class that stands for a deployed weapon.</summary>
        public static System.Type GetWeaponType(MissionObject weapon) => weapon?.GetType();
    }

    /// <summary>A siege machine of the campaign taken into a mission.</summary>
    public class MissionSiegeWeapon
    {
        public int Index { get; }
        public SiegeEngineType Type { get; }
        public float Health { get; }
        public float MaxHealth { get; }

        private MissionSiegeWeapon(int index, SiegeEngineType type, float health, float maxHealth)
        {
            Index = index;
            Type = type;
            Health = health;
            MaxHealth = maxHealth;
        }

        public static MissionSiegeWeapon CreateCampaignWeapon(SiegeEngineType type, int index, float health, float maxHealth)
        {
            return new MissionSiegeWeapon(index, type, health, maxHealth);
        }
    }

    /// <summary>The mission logic that holds each side's siege machine controller.</summary>
    public class MissionSiegeEnginesLogic : MissionLogic
    {
        private readonly MissionSiegeWeaponsController _defenderSiegeWeaponsController;
        private readonly MissionSiegeWeaponsController _attackerSiegeWeaponsController;

        public MissionSiegeEnginesLogic(List<MissionSiegeWeapon> defenderSiegeWeapons, List<MissionSiegeWeapon> attackerSiegeWeapons)
        {
            _defenderSiegeWeaponsController = new MissionSiegeWeaponsController(BattleSideEnum.Defender, defenderSiegeWeapons);
            _attackerSiegeWeaponsController = new MissionSiegeWeaponsController(BattleSideEnum.Attacker, attackerSiegeWeapons);
        }

        public IMissionSiegeWeaponsController GetSiegeWeaponsController(BattleSideEnum side)
        {
            return side == BattleSideEnum.Defender ? _defenderSiegeWeaponsController : _attackerSiegeWeaponsController;
        }
    }
}
