// Stand-in for the game's API: battles on the campaign map, their sides and parties. No battle
// simulation: a battle ends when a winner is set and it is finalized.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public enum MapEventState
    {
        Wait,
    }

    /// <summary>A battle on the map. Create it through a map event component's factory.</summary>
    public class MapEvent : MBObjectBase
    {
        public enum BattleTypes
        {
            None,
            FieldBattle,
            Raid,
            IsForcingVolunteers,
            IsForcingSupplies,
            Siege,
            Hideout,
            SallyOut,
            SiegeOutside,
        }

        private static uint _nextId;

        public static MapEvent PlayerMapEvent => MobileParty.MainParty?.MapEvent;

        private readonly MapEventSide[] _sides = new MapEventSide[2];
        private BattleSideEnum _winningSide = BattleSideEnum.None;
        private BattleSideEnum _overrideWinner = BattleSideEnum.None;
        private bool _isWaiting;

        internal MapEvent()
        {
            Id = ++_nextId;
            StringId = "map_event_" + Id;
            _sides[(int)BattleSideEnum.Defender] = new MapEventSide(this, BattleSideEnum.Defender);
            _sides[(int)BattleSideEnum.Attacker] = new MapEventSide(this, BattleSideEnum.Attacker);
        }

        /// <summary>Puts the two parties on their sides, registers the battle and raises MapEventStarted.</summary>
        internal void Initialize(PartyBase attackerParty, PartyBase defenderParty, MapEventComponent component, BattleTypes battleType)
        {
            Component = component;
            EventType = battleType;
            MapEventSettlement = defenderParty?.Settlement ?? (battleType == BattleTypes.Siege || battleType == BattleTypes.SallyOut || battleType == BattleTypes.SiegeOutside
                ? (attackerParty?.MobileParty?.BesiegedSettlement ?? defenderParty?.MobileParty?.CurrentSettlement)
                : null);
            Position = defenderParty?.Position ?? attackerParty?.Position ?? CampaignVec2.Zero;
            if (attackerParty != null) attackerParty.MapEventSide = AttackerSide;
            if (defenderParty != null) defenderParty.MapEventSide = DefenderSide;
            Campaign.Current?.MapEventManager?.OnMapEventCreated(this);
            CampaignEventDispatcher.Instance.OnMapEventStarted(this, attackerParty, defenderParty);
        }

        internal static MapEvent StartFieldBattle(PartyBase attackerParty, PartyBase defenderParty) =>
            FieldBattleEventComponent.CreateFieldBattleEvent(attackerParty, defenderParty).MapEvent;

        public uint Id { get; private set; }
        public MapEventComponent Component { get; private set; }
        public BattleTypes EventType { get; private set; }
        public Settlement MapEventSettlement { get; private set; }
        public CampaignVec2 Position { get; private set; }
        public TerrainType EventTerrainType { get; set; } = TerrainType.Plain;
        public MapEventState State { get; set; }
        public bool IsFinalized { get; private set; }
        public bool DiplomaticallyFinished { get; set; }
        public bool EndedByRetreat { get; private set; }
        public bool IsForcingSupplies { get; set; }
        public bool IsForcingVolunteers { get; set; }
        public bool IsWaiting => _isWaiting;
        public bool IsRaid => EventType == BattleTypes.Raid;
        public bool IsSiegeAssault => EventType == BattleTypes.Siege;
        public bool IsSiegeOutside => EventType == BattleTypes.SiegeOutside;
        public bool IsSallyOut => EventType == BattleTypes.SallyOut;

        public MapEventSide AttackerSide => _sides[(int)BattleSideEnum.Attacker];
        public MapEventSide DefenderSide => _sides[(int)BattleSideEnum.Defender];

        public MapEventSide GetMapEventSide(BattleSideEnum side) =>
            side == BattleSideEnum.Attacker || side == BattleSideEnum.Defender ? _sides[(int)side] : null;

        public PartyBase GetLeaderParty(BattleSideEnum side) => GetMapEventSide(side)?.LeaderParty;

        public MBReadOnlyList<MapEventParty> PartiesOnSide(BattleSideEnum side) => GetMapEventSide(side)?.Parties ?? new MBReadOnlyList<MapEventParty>();

        public IEnumerable<PartyBase> InvolvedParties => DefenderSide.Parties.Concat(AttackerSide.Parties).Select(p => p.Party);

        public bool IsPlayerMapEvent => InvolvedParties.Any(p => p == PartyBase.MainParty);

        public BattleSideEnum PlayerSide => PartyBase.MainParty?.MapEvent == this ? PartyBase.MainParty.Side : BattleSideEnum.None;

        public BattleSideEnum WinningSide => _overrideWinner != BattleSideEnum.None ? _overrideWinner : _winningSide;
        public BattleSideEnum DefeatedSide => WinningSide.GetOppositeSide();
        public bool HasWinner => WinningSide != BattleSideEnum.None;

        public BattleState BattleState =>
            WinningSide == BattleSideEnum.Attacker ? BattleState.AttackerVictory
            : WinningSide == BattleSideEnum.Defender ? BattleState.DefenderVictory
            : BattleState.None;

        public void SetOverrideWinner(BattleSideEnum winner) { _overrideWinner = winner; }

        internal void SetWinner(BattleSideEnum winner) { _winningSide = winner; }

        public void BeginWait() { _isWaiting = true; }
        public void EndWait() { _isWaiting = false; }

        /// <summary>A party can join a side when it is not in a battle and is not at war with that side.</summary>
        public bool CanPartyJoinBattle(PartyBase party, BattleSideEnum side)
        {
            MapEventSide mapEventSide = GetMapEventSide(side);
            if (party == null || mapEventSide == null || IsFinalized || party.MapEvent != null) return false;
            IFaction sideFaction = mapEventSide.LeaderParty?.MapFaction;
            IFaction otherFaction = mapEventSide.OtherSide.LeaderParty?.MapFaction;
            return !FactionManager.IsAtWarAgainstFaction(party.MapFaction, sideFaction)
                && (otherFaction == null || FactionManager.IsAtWarAgainstFaction(party.MapFaction, otherFaction));
        }

        private TroopRoster GetMemberRosterReceivingLootShare(PartyBase party) => party?.MemberRoster;

        private void Update()
        {
            if (HasWinner && !IsFinalized && !_isWaiting) FinishBattle();
        }

        private void FinishBattle()
        {
            FinalizeEvent();
        }

        private void FinishBattleAndKeepSiegeEvent()
        {
            FinalizeEvent();
        }

        /// <summary>Ends the battle: every party leaves its side, a beaten party with no man left standing
        /// (other than the player's) is destroyed, a settlement whose assault its attackers won is theirs and
        /// its siege ends, the battle is unregistered and MapEventEnded is raised.</summary>
        public void FinalizeEvent()
        {
            if (IsFinalized) return;
            IsFinalized = true;
            Component?.OnBeforeFinalizeInternal();
            CampaignEventDispatcher.Instance.OnMapEventEnded(this);
            List<PartyBase> beaten = HasWinner ? PartiesOnSide(DefeatedSide).Select(p => p.Party).ToList() : new List<PartyBase>();
            PartyBase winner = HasWinner ? GetLeaderParty(WinningSide) : null;
            foreach (PartyBase party in InvolvedParties.ToList()) party.MapEventSide = null;
            foreach (PartyBase party in beaten)
                if (party.MobileParty != null && party != PartyBase.MainParty && party.NumberOfHealthyMembers == 0) DestroyPartyAction.Apply(winner, party.MobileParty);
            if (IsSiegeAssault && WinningSide == BattleSideEnum.Attacker && MapEventSettlement != null)
            {
                ChangeOwnerOfSettlementAction.ApplyBySiege(winner?.LeaderHero, winner?.LeaderHero, MapEventSettlement);
                MapEventSettlement.SiegeEvent?.FinalizeSiegeEvent();
            }
            Campaign.Current?.MapEventManager?.OnMapEventFinalized(this);
            Component?.OnFinalizeInternal();
        }

        public override string ToString() => StringId;
    }

    /// <summary>One side of a battle.</summary>
    public class MapEventSide
    {
        private readonly MBList<MapEventParty> _battleParties = new MBList<MapEventParty>();

        internal MapEventSide(MapEvent mapEvent, BattleSideEnum missionSide)
        {
            MapEvent = mapEvent;
            MissionSide = missionSide;
        }

        public MapEvent MapEvent { get; private set; }
        public BattleSideEnum MissionSide { get; private set; }
        public MapEventSide OtherSide => MapEvent.GetMapEventSide(MissionSide.GetOppositeSide());
        public MBReadOnlyList<MapEventParty> Parties => _battleParties;
        public PartyBase LeaderParty => _battleParties.Count > 0 ? _battleParties[0].Party : null;
        public IFaction MapFaction => LeaderParty?.MapFaction;

        public int TroopCount => _battleParties.Sum(p => p.Party.NumberOfAllMembers);
        public int NumRemainingSimulationTroops => _battleParties.Sum(p => p.Party.NumberOfHealthyMembers);
        public int GetTotalHealthyTroopCountOfSide() => _battleParties.Sum(p => p.Party.NumberOfHealthyMembers);
        public int GetTotalHealthyHeroCountOfSide() => _battleParties.Sum(p => p.Party.MemberRoster.GetTroopRoster().Where(e => e.Character != null && e.Character.IsHero).Sum(e => e.Number - e.WoundedNumber));

        internal void AddPartyInternal(PartyBase party)
        {
            if (_battleParties.Any(p => p.Party == party)) return;
            _battleParties.Add(new MapEventParty(party));
        }

        internal void RemovePartyInternal(PartyBase party)
        {
            _battleParties.RemoveAll(p => p.Party == party);
        }

        /// <summary>Recounts the side's troops from its parties' rosters.</summary>
        public void RecalculateMemberCountOfSide()
        {
            foreach (MapEventParty party in _battleParties) party.Update();
        }

        /// <summary>Gives each party's healthy troops their battle descriptors, before a mission.</summary>
        internal void MakeReadyForMission()
        {
            foreach (MapEventParty party in _battleParties) party.Update();
        }
    }

    /// <summary>A party in a battle, with the troops it fields.</summary>
    public class MapEventParty
    {
        private FlattenedTroopRoster _roster;

        internal MapEventParty(PartyBase party)
        {
            Party = party;
            Update();
        }

        public PartyBase Party { get; private set; }
        public MobileParty MobileParty => Party?.MobileParty;
        public FlattenedTroopRoster Troops => _roster;
        public TroopRoster DiedInBattle { get; } = TroopRoster.CreateDummyTroopRoster();
        public TroopRoster WoundedInBattle { get; } = TroopRoster.CreateDummyTroopRoster();
        public TroopRoster RoutedInBattle { get; } = TroopRoster.CreateDummyTroopRoster();
        public float GainedRenown { get; set; }
        public float GainedInfluence { get; set; }

        internal void Update()
        {
            _roster = Party.MemberRoster.ToFlattenedRoster();
        }

        /// <summary>Gives the party the experience its troops gained in the battle; battle experience is
        /// not counted in the stand-in, so there is none to give.</summary>
        private void CommitXpGain() { }

        /// <summary>The troop is wounded: marked in the battle roster and counted wounded in the party.</summary>
        public void OnTroopWounded(UniqueTroopDescriptor troopSeed)
        {
            FlattenedTroopRosterElement element = _roster.FindByDescriptor(troopSeed);
            if (element == null || element.IsKilled || element.IsWounded) return;
            element.SetState(RosterTroopState.Wounded);
            WoundedInBattle.AddToCounts(element.Troop, 1);
            if (element.Troop.IsHero) element.Troop.HeroObject?.MakeWounded();
            else Party.MemberRoster.AddToCounts(element.Troop, 0, false, 1);
        }

        /// <summary>The troop is killed: marked in the battle roster and taken out of the party.</summary>
        public void OnTroopKilled(UniqueTroopDescriptor troopSeed)
        {
            FlattenedTroopRosterElement element = _roster.FindByDescriptor(troopSeed);
            if (element == null || element.IsKilled) return;
            bool wasWounded = element.IsWounded;
            element.SetState(RosterTroopState.Killed);
            DiedInBattle.AddToCounts(element.Troop, 1);
            if (element.Troop.IsHero) element.Troop.HeroObject?.MakeWounded();
            else Party.MemberRoster.AddToCounts(element.Troop, -1, false, wasWounded ? -1 : 0);
        }

        public void OnTroopRouted(UniqueTroopDescriptor troopSeed)
        {
            FlattenedTroopRosterElement element = _roster.FindByDescriptor(troopSeed);
            if (element == null || element.IsKilled || element.IsWounded) return;
            element.SetState(RosterTroopState.Routed);
            RoutedInBattle.AddToCounts(element.Troop, 1);
        }
    }

    /// <summary>The battles of the campaign.</summary>
    public class MapEventManager
    {
        private readonly List<MapEvent> _mapEvents = new List<MapEvent>();

        internal void OnMapEventCreated(MapEvent mapEvent) { if (!_mapEvents.Contains(mapEvent)) _mapEvents.Add(mapEvent); }
        internal void OnMapEventFinalized(MapEvent mapEvent) { _mapEvents.Remove(mapEvent); }

        /// <summary>Starts the battle outside a besieged settlement between an attacker and the besiegers.</summary>
        public MapEvent StartSiegeOutsideMapEvent(PartyBase attackerParty, PartyBase defenderParty)
        {
            var component = new FieldBattleEventComponent();
            var mapEvent = new MapEvent();
            component.SetMapEvent(mapEvent);
            mapEvent.Initialize(attackerParty, defenderParty, component, MapEvent.BattleTypes.SiegeOutside);
            return mapEvent;
        }
    }

    /// <summary>The part of a battle that depends on its kind.</summary>
    public abstract class MapEventComponent
    {
        public MapEvent MapEvent { get; private set; }

        internal void SetMapEvent(MapEvent mapEvent) { MapEvent = mapEvent; }

        internal void OnBeforeFinalizeInternal() => OnBeforeFinalize();
        internal void OnFinalizeInternal() => OnFinalize();

        protected virtual void OnBeforeFinalize() { }
        protected virtual void OnFinalize() { }

        protected static T Create<T>(T component, PartyBase attackerParty, PartyBase defenderParty, MapEvent.BattleTypes battleType) where T : MapEventComponent
        {
            var mapEvent = new MapEvent();
            component.SetMapEvent(mapEvent);
            mapEvent.Initialize(attackerParty, defenderParty, component, battleType);
            return component;
        }
    }

    public class FieldBattleEventComponent : MapEventComponent
    {
        public static FieldBattleEventComponent CreateFieldBattleEvent(PartyBase attackerParty, PartyBase defenderParty) =>
            Create(new FieldBattleEventComponent(), attackerParty, defenderParty, MapEvent.BattleTypes.FieldBattle);

        internal static MapEvent CreateSallyOut(PartyBase attackerParty, PartyBase defenderParty) =>
            Create(new FieldBattleEventComponent(), attackerParty, defenderParty, MapEvent.BattleTypes.SallyOut).MapEvent;

        internal static MapEvent CreateSiegeAssault(PartyBase attackerParty, PartyBase defenderParty) =>
            Create(new FieldBattleEventComponent(), attackerParty, defenderParty, MapEvent.BattleTypes.Siege).MapEvent;
    }

    /// <summary>A raid of a village: the village is under raid until the raid is finalized.</summary>
    public class RaidEventComponent : MapEventComponent
    {
        public static RaidEventComponent CreateRaidEvent(PartyBase attackerParty, PartyBase defenderParty)
        {
            return Create(new RaidEventComponent(), attackerParty, defenderParty, MapEvent.BattleTypes.Raid);
        }

        public Settlement MapEventSettlement => MapEvent?.MapEventSettlement;

        private void Update(ref bool finish)
        {
            finish = MapEvent != null && MapEvent.HasWinner;
        }

        protected override void OnBeforeFinalize()
        {
            Village village = MapEventSettlement?.Village;
            if (village != null && MapEvent.WinningSide == BattleSideEnum.Attacker) village.VillageState = Village.VillageStates.Looted;
        }
    }

    /// <summary>Decides the end of a battle mission from its sides' state: a side whose agents have all
    /// fallen is depleted, and the side left standing wins.</summary>
    public class BattleEndLogic : MissionLogic
    {
        private bool _isEnemySideDepleted;
        private bool _isEnemyDefenderPulledBack;
        private bool _isEnemySideRetreating;
        private bool _isPlayerSideRetreating;
        private bool _isPlayerSideDepleted;

        public bool PlayerVictory => _isEnemySideDepleted || _isEnemySideRetreating || _isEnemyDefenderPulledBack;
        public bool EnemyVictory => _isPlayerSideDepleted || _isPlayerSideRetreating;

        public override void OnMissionTick(float dt)
        {
            Team playerTeam = Mission.PlayerTeam;
            if (playerTeam == null) return;
            _isPlayerSideDepleted = IsDepleted(playerTeam.Side);
            _isEnemySideDepleted = IsDepleted(playerTeam.Side.GetOppositeSide());
        }

        private bool IsDepleted(BattleSideEnum side) =>
            Mission.AllAgents.Any(agent => agent.Team?.Side == side) && !Mission.Agents.Any(agent => agent.Team?.Side == side && agent.IsHuman);

        public override bool MissionEnded(ref MissionResult missionResult)
        {
            // Defenders who pulled back from the walls hold the keep: the siege goes on there.
            if (_isEnemyDefenderPulledBack)
            {
                missionResult = new MissionResult(BattleState.DefenderPullBack, false, false, false);
                return true;
            }
            BattleSideEnum playerSide = Mission.PlayerTeam?.Side ?? BattleSideEnum.None;
            BattleSideEnum winner = PlayerVictory ? playerSide : EnemyVictory ? playerSide.GetOppositeSide() : BattleSideEnum.None;
            missionResult = winner == BattleSideEnum.None ? null
                : new MissionResult(winner == BattleSideEnum.Attacker ? BattleState.AttackerVictory : BattleState.DefenderVictory, PlayerVictory, !PlayerVictory, _isEnemySideRetreating);
            return winner != BattleSideEnum.None;
        }
    }
}
