// Stand-in for the game's API: parties on the campaign map. No pathfinding: a move order sets the
// party's behavior and target, and each campaign tick moves the party straight at it at one plain speed.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Party
{
    using SiegeEvent = TaleWorlds.CampaignSystem.Siege.SiegeEvent;

    public enum AiBehavior
    {
        None,
        Hold,
        GoToSettlement,
        AssaultSettlement,
        RaidSettlement,
        BesiegeSettlement,
        EngageParty,
        GoAroundParty,
        GoToPoint,
        FleeToPoint,
        FleeToGate,
        FleeToParty,
        PatrolAroundPoint,
        EscortParty,
        DefendSettlement,
        GoAttackNearbyParty,
    }

    /// <summary>A party on the campaign map. Create with <see cref="CreateParty"/> or a component's factory.</summary>
    public class MobileParty : MBObjectBase, IMapPoint, Extensions.ITrackableCampaignObject
    {
        public enum NavigationType
        {
            None,
            Default,
            Naval,
            All,
        }

        public static MobileParty MainParty { get; set; }

        public static MBReadOnlyList<MobileParty> All => Campaign.Current?.MobileParties ?? new MBReadOnlyList<MobileParty>();
        public static IEnumerable<MobileParty> AllCaravanParties => All.Where(p => p.IsCaravan);

        /// <summary>Creates a party with the component, registers it and raises MobilePartyCreated.</summary>
        public static MobileParty CreateParty(string stringId, PartyComponent component, Action<MobileParty> delegateFunction = null)
        {
            var party = new MobileParty(stringId);
            party.PartyComponent = component;
            component?.InitializeInternal(party);
            delegateFunction?.Invoke(party);
            Campaign.Current?.AddMobileParty(party);
            CampaignEventDispatcher.Instance.OnMobilePartyCreated(party);
            return party;
        }

        private AiBehavior _defaultBehavior;
        private Settlement _targetSettlement;
        private MobileParty _targetParty;
        private BesiegerCamp _besiegerCamp;
        private bool _besiegerCampResetStarted;
        private Army _army;
        private CampaignTime _ignoredUntilTime;
        private float _lastCalculatedSpeed = 5f; // the stand-in's one plain speed, in map units a campaign hour
        private MobileParty _attachedTo;
        private readonly MBList<MobileParty> _attachedParties = new MBList<MobileParty>();
        private Clan _actualClan;
        private Settlement _currentSettlement;
        private bool _isActive = true;

        public MobileParty() : this(null) { }

        public MobileParty(string stringId) : base(stringId)
        {
            Party = new PartyBase(this);
            Ai = new MobilePartyAi(this);
            Position = CampaignVec2.Zero;
            Bearing = new Vec2(1f, 0f);
            IsVisible = true;
        }

        public PartyBase Party { get; private set; }
        public MobilePartyAi Ai { get; private set; }
        public PartyComponent PartyComponent { get; private set; }

        public TextObject Name => PartyComponent?.Name ?? CustomName ?? new TextObject(StringId ?? "");
        public TextObject CustomName { get; private set; }
        public TextObject GetName() => Name;
        Vec3 Extensions.ITrackableBase.GetPosition() => new Vec3(Position.x, Position.y, 0f);
        Banner Extensions.ITrackableCampaignObject.GetBanner() => Party.Banner;
        public override string ToString() => StringId ?? "";

        public TroopRoster MemberRoster => Party.MemberRoster;
        public TroopRoster PrisonRoster => Party.PrisonRoster;
        public ItemRoster ItemRoster => Party.ItemRoster;

        public Hero LeaderHero => PartyComponent?.Leader ?? Party.MemberRoster.GetCharacterAtIndexOrNull(0)?.HeroObject;
        public Hero Owner => PartyComponent?.PartyOwner;

        public void ChangePartyLeader(Hero newLeader)
        {
            PartyComponent?.ChangePartyLeader(newLeader);
        }

        /// <summary>Removes the leader hero from the party's lead; the hero leaves the party.</summary>
        public void RemovePartyLeader()
        {
            Hero leader = LeaderHero;
            if (leader == null) return;
            PartyComponent?.ChangePartyLeader(null);
            if (leader.PartyBelongedTo == this) leader.PartyBelongedTo = null;
        }

        public Clan ActualClan
        {
            get => _actualClan ?? LeaderHero?.Clan ?? (PartyComponent as LordPartyComponent)?.Owner?.Clan ?? (PartyComponent as CaravanPartyComponent)?.Owner?.Clan;
            set => _actualClan = value;
        }

        public IFaction MapFaction => ActualClan?.MapFaction ?? HomeSettlement?.MapFaction;
        public Settlement HomeSettlement => PartyComponent?.HomeSettlement;

        public bool IsMainParty => this == MainParty;
        public bool IsLordParty => PartyComponent is LordPartyComponent;
        public bool IsCaravan => PartyComponent is CaravanPartyComponent;
        public bool IsBandit => PartyComponent is BanditPartyComponent;
        public bool IsBanditBossParty => (PartyComponent as BanditPartyComponent)?.IsBossParty ?? false;
        public bool IsVillager => PartyComponent is VillagerPartyComponent;
        public bool IsMilitia => PartyComponent is MilitiaPartyComponent;
        public bool IsGarrison => PartyComponent is GarrisonPartyComponent;
        public BanditPartyComponent BanditPartyComponent => PartyComponent as BanditPartyComponent;
        public VillagerPartyComponent VillagerPartyComponent => PartyComponent as VillagerPartyComponent;
        public PatrolPartyComponent PatrolPartyComponent => PartyComponent as PatrolPartyComponent;
        public LordPartyComponent LordPartyComponent => PartyComponent as LordPartyComponent;

        public bool IsActive
        {
            get => _isActive;
            set => _isActive = value;
        }

        public bool IsVisible { get; set; }
        public float SeeingRange { get; set; } = 10f;
        public bool IsInVillage => CurrentSettlement?.IsVillage ?? false;

        /// <summary>The party that leads the player's group: the main party, or its army's leader.</summary>
        public bool IsPlayerGroupLeaderParty() => MainParty != null && this == (MainParty.Army?.LeaderParty ?? MainParty);

        public void SetNavalVisualAsDirty() { }
        public bool IsInspected { get; set; }
        public bool IsDisbanding { get; set; }
        public bool IsCurrentlyUsedByAQuest { get; set; }
        public bool IsEngaging => DefaultBehavior == AiBehavior.EngageParty || ShortTermBehavior == AiBehavior.EngageParty;
        public bool ShouldBeIgnored => _ignoredUntilTime.IsFuture;

        // Position and movement.
        public CampaignVec2 Position { get; set; }
        public Vec2 Position2D => Position.ToVec2();
        public Vec2 GetPosition2D => Position.ToVec2();
        public Vec2 Bearing { get; private set; }
        public CampaignVec2 MoveTargetPoint { get; set; }
        public CampaignVec2 NextTargetPosition { get; set; }
        public CampaignVec2 TargetPosition { get; private set; }
        public PathFaceRecord CurrentNavigationFace
        {
            get
            {
                CampaignVec2 position = Position;
                return Campaign.Current?.MapSceneWrapper?.GetFaceIndex(ref position) ?? PathFaceRecord.NullFaceRecord;
            }
        }

        public bool IsCurrentlyAtSea { get; set; }
        public bool IsInRaftState { get; set; }
        public bool HasLandNavigationCapability => NavigationCapability != NavigationType.Naval;
        public bool HasNavalNavigationCapability => NavigationCapability == NavigationType.Naval || NavigationCapability == NavigationType.All;
        public NavigationType NavigationCapability { get; set; } = NavigationType.Default;
        public float Speed => _lastCalculatedSpeed;

        public AiBehavior DefaultBehavior => _defaultBehavior;
        public AiBehavior ShortTermBehavior { get; private set; }
        public Settlement TargetSettlement => _targetSettlement;
        public MobileParty TargetParty => _targetParty;
        public Settlement ShortTermTargetSettlement { get; private set; }
        public MobileParty ShortTermTargetParty { get; private set; }

        private void SetMove(AiBehavior behavior, Settlement settlement, MobileParty party, CampaignVec2 point)
        {
            _defaultBehavior = behavior;
            _targetSettlement = settlement;
            _targetParty = party;
            ShortTermBehavior = behavior;
            ShortTermTargetSettlement = settlement;
            ShortTermTargetParty = party;
            TargetPosition = point;
            MoveTargetPoint = point;
            Ai.AiBehaviorPartyBase = party?.Party ?? settlement?.Party;
            Ai.AiBehaviorInteractable = party?.Party ?? settlement?.Party;
        }

        private void SetShortTermBehavior(AiBehavior newBehavior, IInteractablePoint interactablePoint)
        {
            ShortTermBehavior = newBehavior;
            PartyBase target = interactablePoint as PartyBase;
            ShortTermTargetParty = target?.MobileParty;
            ShortTermTargetSettlement = target?.Settlement;
            Ai.AiBehaviorInteractable = interactablePoint;
        }

        public void SetMoveModeHold() => SetMove(AiBehavior.None, null, null, Position);
        public void SetMoveGoToPoint(CampaignVec2 point, NavigationType navigationType) => SetMove(AiBehavior.GoToPoint, null, null, point);
        public void SetMoveGoToSettlement(Settlement settlement, NavigationType navigationType, bool isTargetingThePort) => SetMove(AiBehavior.GoToSettlement, settlement, null, settlement?.GatePosition ?? Position);
        public void SetMoveBesiegeSettlement(Settlement settlement, NavigationType navigationType) => SetMove(AiBehavior.BesiegeSettlement, settlement, null, settlement?.GatePosition ?? Position);
        public void SetMoveDefendSettlement(Settlement settlement, bool isTargetingPort, NavigationType navigationType) => SetMove(AiBehavior.DefendSettlement, settlement, null, settlement?.GatePosition ?? Position);
        public void SetMoveEngageParty(MobileParty party, NavigationType navigationType) => SetMove(AiBehavior.EngageParty, null, party, party?.Position ?? Position);
        public void SetMoveEscortParty(MobileParty mobileParty, NavigationType navigationType, bool isTargetingPort) => SetMove(AiBehavior.EscortParty, null, mobileParty, mobileParty?.Position ?? Position);

        /// <summary>The game finds the party's next point toward its target here; with no paths it is the
        /// target itself (a party engaged or escorted where it is now).</summary>
        private void DoUpdatePosition()
        {
            NextTargetPosition = _targetParty != null ? _targetParty.Position : TargetPosition;
        }

        /// <summary>One campaign tick of the party's move order: it leaves its settlement for a target elsewhere,
        /// moves straight at its next point at its speed, and meets what it reached. An attached party goes
        /// with the party it is attached to; one in a battle, a siege or the player's encounter stays.</summary>
        internal void TickMovement(float hours)
        {
            if (_attachedTo != null)
            {
                Position = _attachedTo.Position;
                return;
            }
            if (!IsActive || hours <= 0f || _defaultBehavior == AiBehavior.None || _defaultBehavior == AiBehavior.Hold || MapEvent != null
                || _besiegerCamp != null || (IsMainParty && PlayerEncounter.Current != null)) return;
            if (CurrentSettlement != null)
            {
                if (CurrentSettlement == _targetSettlement) return;
                Actions.LeaveSettlementAction.ApplyForParty(this);
            }
            DoUpdatePosition();
            Vec2 toNext = NextTargetPosition - Position;
            float step = Speed * hours;
            if (toNext.Length > step)
            {
                Bearing = toNext.Normalized();
                Position += Bearing * step;
            }
            else
            {
                Position = NextTargetPosition;
            }
            EncounterManager.HandleEncounterForMobileParty(this, hours);
        }

        public void IgnoreByOtherPartiesTill(CampaignTime time) { _ignoredUntilTime = time; }
        public void IgnoreForHours(float hours) { _ignoredUntilTime = CampaignTime.HoursFromNow(hours); }

        // Settlements, sieges, armies and battles.
        public Settlement CurrentSettlement
        {
            get => _currentSettlement;
            set
            {
                if (_currentSettlement == value) return;
                _currentSettlement?.RemoveMobilePartyInternal(this);
                _currentSettlement = value;
                _currentSettlement?.AddMobilePartyInternal(this);
                if (value != null) LastVisitedSettlement = value;
            }
        }

        public Settlement LastVisitedSettlement { get; set; }
        public Settlement BesiegedSettlement => _besiegerCamp?.SiegeEvent?.BesiegedSettlement;

        public BesiegerCamp BesiegerCamp
        {
            get => _besiegerCamp;
            set
            {
                if (_besiegerCamp == value) return;
                _besiegerCamp?.RemovePartyInternal(this);
                _besiegerCamp = value;
                _besiegerCamp?.AddPartyInternal(this);
            }
        }

        public SiegeEvent SiegeEvent => _besiegerCamp?.SiegeEvent ?? CurrentSettlement?.SiegeEvent;

        public Army Army
        {
            get => _army;
            set
            {
                if (_army == value) return;
                Army old = _army;
                _army = value;
                old?.OnRemovePartyInternal(this);
                value?.OnAddPartyInternal(this);
            }
        }

        public MobileParty AttachedTo
        {
            get => _attachedTo;
            set
            {
                if (_attachedTo == value) return;
                _attachedTo?._attachedParties.Remove(this);
                _attachedTo = value;
                if (value != null && !value._attachedParties.Contains(this)) value._attachedParties.Add(this);
            }
        }

        public MBReadOnlyList<MobileParty> AttachedParties => _attachedParties;

        public MapEvent MapEvent => Party.MapEvent;
        public MapEventSide MapEventSide
        {
            get => Party.MapEventSide;
            set => Party.MapEventSide = value;
        }

        // Economy (read, not simulated).
        public int PartyTradeGold { get; set; }
        public float HasUnpaidWages { get; set; }
        public int PaymentLimit { get; set; } = int.MaxValue;
        public float Morale { get; set; } = 50f;

        public int TotalWage => Campaign.Current?.Models?.PartyWageModel?.GetTotalWage(this, MemberRoster).RoundedResultNumber ?? 0;

        public int GetAvailableWageBudget() => PaymentLimit == int.MaxValue ? int.MaxValue : Math.Max(0, PaymentLimit - TotalWage);
        public bool HasLimitedWage() => PaymentLimit != int.MaxValue;

        /// <summary>Takes the party off the map: out of its settlement, army and registry.</summary>
        private void RemoveParty()
        {
            IsActive = false;
            IsVisible = false;
            CurrentSettlement = null;
            Army = null;
            AttachedTo = null;
            BesiegerCamp = null;
            Campaign.Current?.RemoveMobileParty(this);
        }

        internal void RemovePartyInternal() => RemoveParty();
    }
}
