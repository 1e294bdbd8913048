// Stand-in for the game's API: sieges of settlements, the besiegers' camp, siege engines and the
// player's siege. No siege simulation: engines and preparations hold the progress that is set.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Siege
{
    /// <summary>A kind of siege engine.</summary>
    public class SiegeEngineType : MBObjectBase
    {
        public SiegeEngineType() { }
        public SiegeEngineType(string stringId, float baseHitPoints, bool isRanged) : base(stringId)
        {
            BaseHitPoints = baseHitPoints;
            IsRanged = isRanged;
        }

        public float BaseHitPoints { get; set; }
        public bool IsRanged { get; set; }
    }

    /// <summary>The siege engine kinds the modules name.</summary>
    public static class DefaultSiegeEngineTypes
    {
        private static SiegeEngineType Create(string id, float baseHitPoints, bool isRanged) =>
            MBObjectManager.Instance?.RegisterObject(new SiegeEngineType(id, baseHitPoints, isRanged)) ?? new SiegeEngineType(id, baseHitPoints, isRanged);

        public static readonly SiegeEngineType Preparations = Create("preparations", 100f, false);
        public static readonly SiegeEngineType Ram = Create("ram", 300f, false);
        public static readonly SiegeEngineType SiegeTower = Create("siege_tower_level1", 300f, false);
        public static readonly SiegeEngineType Onager = Create("onager", 150f, true);
        public static readonly SiegeEngineType FireCatapult = Create("fire_catapult", 150f, true);
    }

    /// <summary>A side of a siege: the besiegers' camp or the besieged settlement.</summary>
    public interface ISiegeEventSide
    {
        SiegeEvent SiegeEvent { get; }
        BattleSideEnum BattleSide { get; }
        SiegeEvent.SiegeEnginesContainer SiegeEngines { get; }
        IEnumerable<PartyBase> GetInvolvedPartiesForEventType(MapEvent.BattleTypes mapEventType = MapEvent.BattleTypes.Siege);
    }

    /// <summary>The siege of a settlement.</summary>
    public class SiegeEvent
    {
        /// <summary>An engine being built or deployed.</summary>
        public class SiegeEngineConstructionProgress
        {
            public SiegeEngineConstructionProgress(SiegeEngineType engineType, float progress, float hitpoints)
            {
                SiegeEngine = engineType;
                Progress = progress;
                Hitpoints = hitpoints;
                MaxHitPoints = hitpoints;
            }

            public SiegeEngineType SiegeEngine { get; private set; }
            public float Progress { get; private set; }
            public float Hitpoints { get; private set; }
            public float MaxHitPoints { get; private set; }
            public bool IsActive => Progress >= 1f && Hitpoints > 0f;
            public bool IsConstructed => Progress >= 1f;
            public object RangedSiegeEngine { get; internal set; }

            public void SetProgress(float progress) { Progress = progress; }
            public void SetHitpoints(float hitPoints) { Hitpoints = hitPoints; }
        }

        /// <summary>A side's engines: preparations, engines being built and deployed ones.</summary>
        public class SiegeEnginesContainer
        {
            public SiegeEnginesContainer(BattleSideEnum side, SiegeEngineConstructionProgress siegePreparations)
            {
                Side = side;
                SiegePreparations = siegePreparations;
                DeployedMeleeSiegeEngines = new SiegeEngineConstructionProgress[4];
                DeployedRangedSiegeEngines = new SiegeEngineConstructionProgress[4];
            }

            public BattleSideEnum Side { get; private set; }
            public SiegeEngineConstructionProgress SiegePreparations { get; private set; }
            public SiegeEngineConstructionProgress[] DeployedMeleeSiegeEngines { get; private set; }
            public SiegeEngineConstructionProgress[] DeployedRangedSiegeEngines { get; private set; }
            public MBList<SiegeEngineConstructionProgress> ReservedSiegeEngines { get; } = new MBList<SiegeEngineConstructionProgress>();

            public void DeploySiegeEngineAtIndex(SiegeEngineConstructionProgress siegeEngine, int index)
            {
                SiegeEngineConstructionProgress[] slots = siegeEngine.SiegeEngine.IsRanged ? DeployedRangedSiegeEngines : DeployedMeleeSiegeEngines;
                if (index >= 0 && index < slots.Length) slots[index] = siegeEngine;
            }

            public void RemoveDeployedSiegeEngine(int index, bool isRanged, bool moveToReserve)
            {
                SiegeEngineConstructionProgress[] slots = isRanged ? DeployedRangedSiegeEngines : DeployedMeleeSiegeEngines;
                if (index < 0 || index >= slots.Length || slots[index] == null) return;
                if (moveToReserve) ReservedSiegeEngines.Add(slots[index]);
                slots[index] = null;
            }
        }

        internal SiegeEvent(Settlement besiegedSettlement, MobileParty besiegerParty)
        {
            BesiegedSettlement = besiegedSettlement;
            BesiegerCamp = new BesiegerCamp(this);
            SiegeStartTime = CampaignTime.Now;
            DefenderEngines = new SiegeEnginesContainer(BattleSideEnum.Defender, null);
            besiegedSettlement.SiegeEvent = this;
            besiegerParty.BesiegerCamp = BesiegerCamp;
            BesiegerCamp.SetLeaderParty(besiegerParty);
            if (besiegerParty.Army != null)
                foreach (MobileParty member in besiegerParty.Army.Parties.Where(p => p != besiegerParty)) member.BesiegerCamp = BesiegerCamp;
        }

        public Settlement BesiegedSettlement { get; private set; }
        public BesiegerCamp BesiegerCamp { get; private set; }
        public CampaignTime SiegeStartTime { get; private set; }
        public bool ReadyToBeRemoved { get; private set; }
        internal SiegeEnginesContainer DefenderEngines { get; private set; }

        public ISiegeEventSide GetSiegeEventSide(BattleSideEnum side) =>
            side == BattleSideEnum.Attacker ? BesiegerCamp : side == BattleSideEnum.Defender ? new BesiegedSide(this) : null;

        /// <summary>A party can join the attackers when it is at war with the settlement and not with
        /// the besiegers, the defenders in the opposite case.</summary>
        public bool CanPartyJoinSide(PartyBase party, BattleSideEnum side)
        {
            if (party == null) return false;
            IFaction settlementFaction = BesiegedSettlement?.MapFaction;
            IFaction besiegerFaction = BesiegerCamp.MapFaction;
            IFaction partyFaction = party.MapFaction;
            return side == BattleSideEnum.Attacker
                ? FactionManager.IsAtWarAgainstFaction(partyFaction, settlementFaction) && !FactionManager.IsAtWarAgainstFaction(partyFaction, besiegerFaction)
                : FactionManager.IsAtWarAgainstFaction(partyFaction, besiegerFaction) && !FactionManager.IsAtWarAgainstFaction(partyFaction, settlementFaction);
        }

        /// <summary>The engines of a side that a siege mission deploys. The stand-in builds no mission
        /// weapons, so the list is empty.</summary>
        public List<MissionSiegeWeapon> GetPreparedAndActiveSiegeEngines(ISiegeEventSide side) => new List<MissionSiegeWeapon>();

        /// <summary>Makes the map object of a ranged engine; the stand-in has no map visuals.</summary>
        public void CreateSiegeObject(SiegeEngineConstructionProgress siegeEngine, ISiegeEventSide siegeSide)
        {
            if (siegeEngine != null && siegeEngine.RangedSiegeEngine == null && siegeEngine.SiegeEngine.IsRanged)
                siegeEngine.RangedSiegeEngine = new object();
        }

        /// <summary>The siege's hourly progress; nothing is simulated.</summary>
        private void Tick(float dt) { }

        /// <summary>Ends the siege: the besiegers leave the camp and the settlement is no longer besieged.</summary>
        public void FinalizeSiegeEvent()
        {
            if (ReadyToBeRemoved) return;
            ReadyToBeRemoved = true;
            BesiegerCamp.RemoveAllSiegeParties();
            if (BesiegedSettlement.SiegeEvent == this) BesiegedSettlement.SiegeEvent = null;
            BesiegedSettlement.SetSiegeState(Settlement.SiegeState.OnTheWalls);
            if (PlayerSiege.PlayerSiegeEvent == this) PlayerSiege.ClosePlayerSiege();
            Campaign.Current?.SiegeEventManager?.OnSiegeEventFinalized(this);
            CampaignEventDispatcher.Instance.OnSiegeEventEnded(this);
        }

        private class BesiegedSide : ISiegeEventSide
        {
            private readonly SiegeEvent _siegeEvent;

            public BesiegedSide(SiegeEvent siegeEvent) { _siegeEvent = siegeEvent; }

            public SiegeEvent SiegeEvent => _siegeEvent;
            public BattleSideEnum BattleSide => BattleSideEnum.Defender;
            public SiegeEnginesContainer SiegeEngines => _siegeEvent.DefenderEngines;

            public IEnumerable<PartyBase> GetInvolvedPartiesForEventType(MapEvent.BattleTypes mapEventType = MapEvent.BattleTypes.Siege) =>
                _siegeEvent.BesiegedSettlement.GetInvolvedPartiesForEventType(mapEventType);
        }
    }

    /// <summary>The camp of the parties besieging a settlement.</summary>
    public class BesiegerCamp : ISiegeEventSide
    {
        private readonly List<MobileParty> _besiegerParties = new List<MobileParty>();
        private MobileParty _leaderParty;

        internal BesiegerCamp(SiegeEvent siegeEvent)
        {
            SiegeEvent = siegeEvent;
            SiegeEngines = new SiegeEvent.SiegeEnginesContainer(BattleSideEnum.Attacker,
                new SiegeEvent.SiegeEngineConstructionProgress(DefaultSiegeEngineTypes.Preparations, 0f, DefaultSiegeEngineTypes.Preparations.BaseHitPoints));
        }

        public SiegeEvent SiegeEvent { get; private set; }
        public BattleSideEnum BattleSide => BattleSideEnum.Attacker;
        public SiegeEvent.SiegeEnginesContainer SiegeEngines { get; private set; }
        public MobileParty LeaderParty => _leaderParty;
        public IFaction MapFaction => _leaderParty?.MapFaction;
        public bool IsPreparationComplete => SiegeEngines.SiegePreparations?.IsConstructed ?? false;
        public bool IsReadyToBesiege => _leaderParty != null;

        internal void SetLeaderParty(MobileParty leaderParty) { _leaderParty = leaderParty; }

        internal void AddPartyInternal(MobileParty party)
        {
            if (!_besiegerParties.Contains(party)) _besiegerParties.Add(party);
            if (_leaderParty == null) _leaderParty = party;
        }

        internal void RemovePartyInternal(MobileParty party)
        {
            _besiegerParties.Remove(party);
            if (_leaderParty == party) _leaderParty = _besiegerParties.FirstOrDefault();
            // A camp left with no party ends its siege.
            if (_besiegerParties.Count == 0) SiegeEvent?.FinalizeSiegeEvent();
        }

        public IEnumerable<PartyBase> GetInvolvedPartiesForEventType(MapEvent.BattleTypes mapEventType = MapEvent.BattleTypes.Siege) =>
            _besiegerParties.Where(p => p.IsActive).Select(p => p.Party).ToList();

        public bool HasInvolvedPartyForEventType(PartyBase party, MapEvent.BattleTypes mapEventType = MapEvent.BattleTypes.Siege) =>
            GetInvolvedPartiesForEventType(mapEventType).Contains(party);

        public void FinalizeSiegeEvent() { SiegeEvent?.FinalizeSiegeEvent(); }

        public void RemoveAllSiegeParties()
        {
            foreach (MobileParty party in _besiegerParties.ToList()) party.BesiegerCamp = null;
        }
    }

    /// <summary>The sieges of the campaign.</summary>
    public class SiegeEventManager
    {
        private readonly MBList<SiegeEvent> _siegeEvents = new MBList<SiegeEvent>();

        /// <summary>The party (with its army) besieges the settlement; SiegeEventStarted is raised.</summary>
        public SiegeEvent StartSiegeEvent(Settlement settlement, MobileParty besiegerParty)
        {
            if (settlement == null || besiegerParty == null) return null;
            if (settlement.SiegeEvent != null)
            {
                besiegerParty.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
                return settlement.SiegeEvent;
            }
            var siegeEvent = new SiegeEvent(settlement, besiegerParty);
            _siegeEvents.Add(siegeEvent);
            CampaignEventDispatcher.Instance.OnSiegeEventStarted(siegeEvent);
            return siegeEvent;
        }

        internal void OnSiegeEventFinalized(SiegeEvent siegeEvent) { _siegeEvents.Remove(siegeEvent); }
    }

    /// <summary>The player's part in a siege.</summary>
    public static class PlayerSiege
    {
        private static SiegeEvent _playerSiegeEvent;
        private static BattleSideEnum _playerSide = BattleSideEnum.None;

        public static SiegeEvent PlayerSiegeEvent => _playerSiegeEvent;
        public static BattleSideEnum PlayerSide => _playerSide;
        public static Settlement BesiegedSettlement => _playerSiegeEvent?.BesiegedSettlement;

        public static void StartPlayerSiege(BattleSideEnum playerSide, bool requestedBySea = false, Settlement settlement = null)
        {
            _playerSide = playerSide;
            _playerSiegeEvent = settlement?.SiegeEvent ?? MobileParty.MainParty?.SiegeEvent;
        }

        public static void StartSiegePreparation() { }

        public static void FinalizePlayerSiege()
        {
            _playerSiegeEvent = null;
            _playerSide = BattleSideEnum.None;
        }

        internal static void ClosePlayerSiege() => FinalizePlayerSiege();
    }

    /// <summary>A battle at a hideout: the bandit parties in it defend it.</summary>
    public class HideoutEventComponent : MapEventComponent
    {
        public bool IsSendTroops { get; private set; }

        public static HideoutEventComponent CreateHideoutEvent(PartyBase attackerParty, PartyBase defenderParty, bool isSendTroops)
        {
            HideoutEventComponent component = Create(new HideoutEventComponent(), attackerParty, defenderParty, MapEvent.BattleTypes.Hideout);
            component.IsSendTroops = isSendTroops;
            foreach (MobileParty bandit in defenderParty?.Settlement?.Parties.Where(p => p.IsBandit && p.MapEvent == null).ToList() ?? new List<MobileParty>())
                bandit.Party.MapEventSide = component.MapEvent.DefenderSide;
            return component;
        }
    }

    /// <summary>Sets a party's AI target.</summary>
    public static class SetPartyAiAction
    {
        public static void GetActionForBesiegingSettlement(MobileParty owner, Settlement settlement, MobileParty.NavigationType navigationType, bool isFromPort)
        {
            owner?.SetMoveBesiegeSettlement(settlement, navigationType);
        }

        public static void GetActionForVisitingSettlement(MobileParty owner, Settlement settlement, MobileParty.NavigationType navigationType, bool isFromPort, bool isTargetingPort)
        {
            owner?.SetMoveGoToSettlement(settlement, navigationType, isTargetingPort);
        }
    }
}
