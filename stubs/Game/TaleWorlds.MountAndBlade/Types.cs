// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade
{
    public class ActionIndexCache
    {
    }

    public class Agent
    {
    }

    public enum AgentAttackType
    {
        Bash,
        Collision,
        Kick,
        Standard,
    }

    public class AgentBuildData
    {
    }

    public class AgentComponent
    {
    }

    public class AgentController
    {
    }

    public class AnimFlags
    {
    }

    public struct AttackCollisionData
    {
    }

    public class BatteringRam
    {
    }

    public struct Blow
    {
    }

    public class CastleGate
    {
    }

    public enum CombatCollisionResult
    {
        StrikeAgent,
    }

    public enum CombatHitResultFlags
    {
        NormalHit,
    }

    public class DeploymentMissionController
    {
    }

    public class DeploymentPoint
    {
    }

    public class DestructableComponent
    {
    }

    public struct FiringOrder
    {
    }

    public class Formation
    {
    }

    public class GameLoadingState
    {
    }

    public class GameNetwork
    {
    }

    public class HumanAIComponent
    {
    }

    public interface IFormation
    {
    }

    public interface IFormationUnit
    {
    }

    public interface IMissionSiegeWeaponsController
    {
    }

    public interface IPrimarySiegeWeapon
    {
    }

    public class InitialState
    {
    }

    public class KillingBlow
    {
    }

    public class LineFormation
    {
    }

    public class MBList2D
    {
    }

    public class Mangonel
    {
    }

    public class Mission
    {
    }

    public class MissionAgentSpawnLogic
    {
    }

    public class MissionBehavior
    {
    }

    public enum MissionBehaviorType
    {
        Logic,
        Other,
    }

    public struct MissionInitializerRecord
    {
    }

    public class MissionLogic
    {
    }

    public class MissionSiegeEnginesLogic
    {
    }

    public class MissionSiegeWeapon
    {
    }

    public class MissionSiegeWeaponsController
    {
    }

    public class MissionState
    {
    }

    public class MissionWeapon
    {
    }

    public class Module
    {
    }

    public class OrderController
    {
    }

    public enum OrderType
    {
        AIControlOff,
        AIControlOn,
        Advance,
        ArrangementCircular,
        ArrangementCloseOrder,
        ArrangementColumn,
        ArrangementLine,
        ArrangementLoose,
        ArrangementScatter,
        ArrangementSchiltron,
        ArrangementVee,
        Charge,
        ChargeWithTarget,
        Dismount,
        FallBack,
        FallBackTenPaces,
        FireAtWill,
        FollowEntity,
        FollowMe,
        FormCustom,
        FormDeep,
        FormWide,
        GuardMe,
        HoldFire,
        LookAtDirection,
        LookAtEnemy,
        Mount,
        Move,
        MoveToLineSegment,
        MoveToLineSegmentWithHorizontalLayout,
        RideFree,
        StandYourGround,
        Transfer,
        Use,
    }

    public class RangedSiegeWeapon
    {
    }

    public class SiegeDeploymentMissionController
    {
    }

    public class SiegeLadder
    {
    }

    public class SiegeTower
    {
    }

    public class SiegeWeaponMovementComponent
    {
    }

    public class StandingPoint
    {
    }

    public class StonePile
    {
    }

    public class SynchedMissionObject
    {
    }

    public class Team
    {
    }

    public class Trebuchet
    {
    }

    public class UsableMachine
    {
    }
}
