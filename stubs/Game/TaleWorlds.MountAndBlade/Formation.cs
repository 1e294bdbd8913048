// Stand-in for the game's API: formations, their line arrangement and the orders given to them. Units
// are held in lists; movement and positioning are not simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public interface IFormation
    {
        float Interval { get; }
        float Distance { get; }
        float UnitDiameter { get; }
    }

    public interface IFormationUnit
    {
        int FormationFileIndex { get; set; }
        int FormationRankIndex { get; set; }
    }

    public interface IFormationArrangement
    {
        int UnitCount { get; }
        int PositionedUnitCount { get; }
        MBList<IFormationUnit> GetUnpositionedUnits();
    }

    public class Formation : IFormation
    {
        private readonly MBList<Agent> _units = new MBList<Agent>();
        private MovementOrder _movementOrder = MovementOrder.MovementOrderStop;
        private WorldPosition? _orderPosition;

        public Formation(Team team, FormationClass formationIndex)
        {
            Team = team;
            FormationIndex = formationIndex;
            Index = (int)formationIndex;
            Arrangement = new LineFormation(this);
        }

        public Team Team { get; }
        public FormationClass FormationIndex { get; }
        public int Index { get; }
        public FormationClass PhysicalClass => FormationIndex;
        public FormationClass RepresentativeClass => FormationIndex;
        public IFormationArrangement Arrangement { get; set; }
        public Agent PlayerOwner { get; set; }
        public Agent Captain { get; set; }
        public Banner Banner { get; set; }
        public string BannerCode { get; set; }
        public bool IsAIControlled { get; private set; }
        public FormationAILogic AI { get; } = new FormationAILogic();
        public FacingOrder FacingOrder { get; set; } = FacingOrder.FacingOrderLookAtEnemy;
        public FiringOrder FiringOrder { get; private set; } = FiringOrder.FiringOrderFireAtWill;
        public bool HasPendingUnitPositions { get; private set; }
        public WorldPosition? OrderPosition => _orderPosition;
        public int CountOfUnits => _units.Count;
        public bool IsPlayerTroopInFormation => Mission.Current?.MainAgent != null && _units.Contains(Mission.Current.MainAgent);
        public float Interval { get; set; } = 1f;
        public float Distance { get; set; } = 1f;
        public float UnitDiameter { get; set; } = 0.4f;

        /// <summary>The unit joins the formation and its arrangement, unpositioned (positions are not simulated).</summary>
        internal void AddUnit(Agent unit)
        {
            if (_units.Contains(unit)) return;
            _units.Add(unit);
            Arrangement.GetUnpositionedUnits().Add(unit);
        }

        internal void RemoveUnit(Agent unit)
        {
            _units.Remove(unit);
            Arrangement.GetUnpositionedUnits().Remove(unit);
        }

        public void ApplyActionOnEachUnit(Action<Agent> action, Agent ignoreAgent = null)
        {
            foreach (var unit in _units.ToArray())
            {
                if (unit != ignoreAgent) action(unit);
            }
        }

        public IEnumerable<Agent> GetUnitsWithoutDetachedOnes() => _units.ToArray();

        /// <summary>Where the unit stands; positions are not simulated, so the agent's own.</summary>
        public WorldPosition GetCurrentGlobalPositionOfUnit(Agent unit, bool blendWithOrderDirection)
        {
            return new WorldPosition(Mission.Current?.Scene, System.UIntPtr.Zero, unit?.Position ?? default, false);
        }

        public void SetControlledByAI(bool isControlledByAI, bool enforceNotSplittableByAI = false)
        {
            IsAIControlled = isControlledByAI;
        }

        public void SetMovementOrder(MovementOrder input)
        {
            _movementOrder = input;
        }

        public ref readonly MovementOrder GetReadonlyMovementOrderReference() => ref _movementOrder;

        public void SetFiringOrder(FiringOrder order)
        {
            FiringOrder = order;
        }

        public void SetPositioning(WorldPosition? position = null, Vec2? direction = null, int? unitSpacing = null)
        {
            if (position != null) _orderPosition = position;
        }

        public void SetHasPendingUnitPositions(bool value)
        {
            HasPendingUnitPositions = value;
        }

        public override string ToString() => "Formation " + FormationIndex + " of " + Team;
    }

    /// <summary>The AI of a formation: the behavior it runs.</summary>
    public class FormationAILogic
    {
        public BehaviorComponent ActiveBehavior { get; set; }
    }

    public abstract class BehaviorComponent
    {
    }

    /// <summary>A formation's units laid out in files and ranks.</summary>
    public class LineFormation : IFormationArrangement
    {
        protected readonly IFormation owner;
        private MBList2D<IFormationUnit> _units2D = new MBList2D<IFormationUnit>(0, 0);
        private readonly MBList<IFormationUnit> _unpositionedUnits = new MBList<IFormationUnit>();

        public LineFormation(IFormation ownerFormation, bool isStaggered = true)
        {
            owner = ownerFormation;
            IsStaggered = isStaggered;
        }

        public bool IsStaggered { get; set; }
        public int UnitCount => GetAllUnits().Count;
        public int PositionedUnitCount => UnitCount - _unpositionedUnits.Count;

        public MBList<IFormationUnit> GetUnpositionedUnits() => _unpositionedUnits;

        public MBReadOnlyList<IFormationUnit> GetAllUnits()
        {
            var units = new MBList<IFormationUnit>();
            for (int file = 0; file < _units2D.Count1; file++)
            {
                for (int rank = 0; rank < _units2D.Count2; rank++)
                {
                    if (_units2D[file, rank] != null) units.Add(_units2D[file, rank]);
                }
            }
            foreach (var unit in _unpositionedUnits) units.Add(unit);
            return units;
        }

        public void GetFormationInfo(out int unitCount, out int fileCount)
        {
            unitCount = UnitCount;
            fileCount = _units2D.Count1;
        }

        public void RemoveUnit(IFormationUnit unit, bool fillInTheGap, bool isRemovingFromAnUnavailablePosition = false)
        {
            if (_unpositionedUnits.Remove(unit)) return;
            for (int file = 0; file < _units2D.Count1; file++)
            {
                for (int rank = 0; rank < _units2D.Count2; rank++)
                {
                    if (_units2D[file, rank] == unit) _units2D[file, rank] = null;
                }
            }
        }

        public Vec2 GetLocalPositionOfUnit(int fileIndex, int rankIndex) => default;

        public Vec2 GetLocalPositionOfUnitWithAdjustment(int fileIndex, int rankIndex, float distanceBetweenAgentsAdjustment) => default;
    }

    /// <summary>A grid of count1 by count2 items.</summary>
    public class MBList2D<T>
    {
        private T[,] _items;

        public MBList2D(int count1, int count2)
        {
            _items = new T[count1, count2];
        }

        public int Count1 => _items.GetLength(0);
        public int Count2 => _items.GetLength(1);

        public T this[int index1, int index2]
        {
            get => _items[index1, index2];
            set => _items[index1, index2] = value;
        }
    }

    public struct FacingOrder
    {
        public enum FacingOrderEnum
        {
            LookAtDirection,
            LookAtEnemy,
        }

        public readonly FacingOrderEnum OrderEnum;
        private readonly Vec2 _lookAtDirection;

        private FacingOrder(FacingOrderEnum orderEnum, Vec2 direction)
        {
            OrderEnum = orderEnum;
            _lookAtDirection = direction;
        }

        public static FacingOrder FacingOrderLookAtEnemy => new FacingOrder(FacingOrderEnum.LookAtEnemy, default);

        public Vec2 GetDirection(Formation formation, Agent targetAgent = null) => _lookAtDirection;
    }

    public struct FiringOrder
    {
        public enum RangedWeaponUsageOrderEnum
        {
            FireAtWill,
            HoldYourFire,
        }

        public readonly RangedWeaponUsageOrderEnum OrderEnum;

        private FiringOrder(RangedWeaponUsageOrderEnum orderEnum)
        {
            OrderEnum = orderEnum;
        }

        public static FiringOrder FiringOrderFireAtWill => new FiringOrder(RangedWeaponUsageOrderEnum.FireAtWill);

        public static FiringOrder FiringOrderHoldYourFire => new FiringOrder(RangedWeaponUsageOrderEnum.HoldYourFire);
    }

    public struct MovementOrder
    {
        public enum MovementOrderEnum
        {
            Stop,
            Charge,
            Move,
            Retreat,
        }

        public readonly MovementOrderEnum OrderEnum;

        private MovementOrder(MovementOrderEnum orderEnum)
        {
            OrderEnum = orderEnum;
        }

        public static MovementOrder MovementOrderStop => new MovementOrder(MovementOrderEnum.Stop);

        public static MovementOrder MovementOrderCharge => new MovementOrder(MovementOrderEnum.Charge);

        public static MovementOrder MovementOrderRetreat => new MovementOrder(MovementOrderEnum.Retreat);

        /// <summary>Where the order sends the formation: the formation's order position.</summary>
        public WorldPosition CreateNewOrderWorldPositionMT(Formation formation, WorldPosition.WorldPositionEnforcedCache worldPositionEnforcedCache)
        {
            return formation?.OrderPosition ?? default;
        }

        public OrderType OrderType
        {
            get
            {
                switch (OrderEnum)
                {
                    case MovementOrderEnum.Charge: return OrderType.Charge;
                    case MovementOrderEnum.Move: return OrderType.Move;
                    case MovementOrderEnum.Retreat: return OrderType.FallBack;
                    default: return OrderType.StandYourGround;
                }
            }
        }
    }

    public enum OrderType
    {
        None,
        Move,
        MoveToLineSegment,
        MoveToLineSegmentWithHorizontalLayout,
        Charge,
        ChargeWithTarget,
        StandYourGround,
        FollowMe,
        FollowEntity,
        GuardMe,
        LookAtEnemy,
        LookAtDirection,
        ArrangementLine,
        ArrangementCloseOrder,
        ArrangementLoose,
        ArrangementCircular,
        ArrangementSchiltron,
        ArrangementVee,
        ArrangementColumn,
        ArrangementScatter,
        FormCustom,
        FormDeep,
        FormWide,
        FireAtWill,
        HoldFire,
        Mount,
        Dismount,
        AIControlOn,
        AIControlOff,
        Transfer,
        Use,
        Advance,
        FallBack,
        FallBackTenPaces,
        RideFree,
    }

    public delegate void OnOrderIssuedDelegate(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, OrderController orderController, params object[] delegateParams);

    /// <summary>The formations a team's commander has selected and the orders given to them.</summary>
    public class OrderController
    {
        private readonly MBList<Formation> _selectedFormations = new MBList<Formation>();
        private bool _gesturesEnabled = true;

        public OrderController(Team team)
        {
            Team = team;
        }

        public Team Team { get; }
        public Agent Owner { get; set; }
        public bool FormationUpdateEnabledAfterSetOrder { get; set; } = true;
        public MBReadOnlyList<Formation> SelectedFormations => _selectedFormations;

        public event OnOrderIssuedDelegate OnOrderIssued;

        public bool IsFormationSelectable(Formation formation) => formation != null && formation.Team == Team && formation.CountOfUnits > 0;

        public bool IsFormationListening(Formation formation) => _selectedFormations.Contains(formation);

        public void SelectFormation(Formation formation)
        {
            if (formation != null && !_selectedFormations.Contains(formation)) _selectedFormations.Add(formation);
        }

        public void SelectAllFormations(bool uiFeedback = false)
        {
            foreach (var formation in Team.FormationsIncludingEmpty)
            {
                if (IsFormationSelectable(formation)) SelectFormation(formation);
            }
        }

        public void ClearSelectedFormations()
        {
            _selectedFormations.Clear();
        }

        public bool BackupAndDisableGesturesEnabled()
        {
            var backup = _gesturesEnabled;
            _gesturesEnabled = false;
            return backup;
        }

        public void RestoreGesturesEnabled(bool oldValue)
        {
            _gesturesEnabled = oldValue;
        }

        public void SetOrder(OrderType orderType)
        {
            foreach (var formation in _selectedFormations)
            {
                switch (orderType)
                {
                    case OrderType.Charge:
                        formation.SetMovementOrder(MovementOrder.MovementOrderCharge);
                        break;
                    case OrderType.StandYourGround:
                        formation.SetMovementOrder(MovementOrder.MovementOrderStop);
                        break;
                    case OrderType.FallBack:
                        formation.SetMovementOrder(MovementOrder.MovementOrderRetreat);
                        break;
                    case OrderType.FireAtWill:
                        formation.SetFiringOrder(FiringOrder.FiringOrderFireAtWill);
                        break;
                    case OrderType.HoldFire:
                        formation.SetFiringOrder(FiringOrder.FiringOrderHoldYourFire);
                        break;
                    case OrderType.AIControlOn:
                        formation.SetControlledByAI(true);
                        break;
                    case OrderType.AIControlOff:
                        formation.SetControlledByAI(false);
                        break;
                    case OrderType.LookAtEnemy:
                        formation.FacingOrder = FacingOrder.FacingOrderLookAtEnemy;
                        break;
                }
            }
            RaiseOrderIssued(orderType);
        }

        public void SetOrderWithPosition(OrderType orderType, WorldPosition orderPosition)
        {
            foreach (var formation in _selectedFormations)
            {
                formation.SetPositioning(orderPosition);
            }
            RaiseOrderIssued(orderType, orderPosition);
        }

        public void SetOrderWithTwoPositions(OrderType orderType, WorldPosition position1, WorldPosition position2)
        {
            foreach (var formation in _selectedFormations)
            {
                formation.SetPositioning(position1);
            }
            RaiseOrderIssued(orderType, position1, position2);
        }

        public void SetOrderWithAgent(OrderType orderType, Agent agent)
        {
            RaiseOrderIssued(orderType, agent);
        }

        public void SetOrderWithFormation(OrderType orderType, Formation orderFormation)
        {
            RaiseOrderIssued(orderType, orderFormation);
        }

        public void SetOrderWithFormationAndNumber(OrderType orderType, Formation orderFormation, int number)
        {
            RaiseOrderIssued(orderType, orderFormation, number);
        }

        private void RaiseOrderIssued(OrderType orderType, params object[] delegateParams)
        {
            var applied = new MBList<Formation>();
            foreach (var formation in _selectedFormations) applied.Add(formation);
            OnOrderIssued?.Invoke(orderType, applied, this, delegateParams);
        }
    }

    public enum BehaviorSide
    {
        BehaviorSideNotSet = -1,
        Left,
    }
}
