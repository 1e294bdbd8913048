// Stand-in for the game's API: the player's encounter with a party, battle or settlement, and a party's AI state.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.CampaignSystem.Encounters
{
    /// <summary>The player's current encounter. <see cref="Start"/> creates it on the campaign,
    /// <see cref="Finish"/> ends it.</summary>
    public class PlayerEncounter
    {
        public static PlayerEncounter Current => Campaign.Current?.PlayerEncounter;
        public static bool IsActive => Current != null;

        public static void Start()
        {
            if (Campaign.Current == null) return;
            Campaign.Current.PlayerEncounter = new PlayerEncounter();
        }

        /// <summary>Ends the encounter; the main party leaves a settlement it only met, the battle that has its
        /// winner or that it led ends (fought or not), and its menu closes (the map shows again).</summary>
        public static void Finish(bool forcePlayerOutFromSettlement = true)
        {
            PlayerEncounter current = Current;
            if (current == null) return;
            if (forcePlayerOutFromSettlement && current._encounterSettlement != null && MobileParty.MainParty?.CurrentSettlement == current._encounterSettlement && !current._enteredSettlement)
                LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
            MapEvent battle = current._mapEvent;
            if (battle != null && (battle.HasWinner || battle.GetLeaderParty(current.PlayerSide) == PartyBase.MainParty))
            {
                battle.EndWait();
                battle.FinalizeEvent();
            }
            Campaign.Current.PlayerEncounter = null;
            Campaign.Current.LocationEncounter = null;
            GameMenu.ExitToLast();
        }

        public static void RestartPlayerEncounter(PartyBase attackerParty, PartyBase defenderParty, bool forcePlayerOutFromSettlement = true)
        {
            Finish(forcePlayerOutFromSettlement);
            Start();
            Current?.Init(attackerParty, defenderParty, defenderParty?.Settlement ?? attackerParty?.Settlement);
        }

        private PartyBase _attackerParty;
        private PartyBase _defenderParty;
        private PartyBase _encounteredParty;
        private Settlement _encounterSettlement;
        private MapEvent _mapEvent;
        private MapEvent _encounteredBattle;
        private PlayerEncounterState _mapEventState;
        private List<TroopRosterElement> _capturedAlreadyPrisonerHeroes = new List<TroopRosterElement>();
        private bool _meetingDone;
        private bool _enteredSettlement;
        private bool _leaveEncounter;
        private bool _playerSurrender;
        private CampaignBattleResult _campaignBattleResult;

        public BattleSideEnum PlayerSide { get; private set; } = BattleSideEnum.Attacker;
        public bool IsPlayerWaiting { get; set; }
        public bool ForceRaid { get; set; }
        public bool ForceSupplies { get; set; }
        public bool ForceVolunteers { get; set; }
        public PlayerEncounterState EncounterState => _mapEventState;

        /// <summary>Binds the encounter to the battle the main party is already in; it waits on that battle.</summary>
        public static void Init()
        {
            PlayerEncounter current = Current;
            MobileParty main = MobileParty.MainParty;
            if (current == null || main == null) return;
            MapEvent mapEvent = main.MapEvent;
            if (mapEvent == null) return;
            current._mapEvent = mapEvent;
            current._encounteredBattle = mapEvent;
            current.PlayerSide = main.Party.Side;
            current._encounteredParty = mapEvent.GetLeaderParty(main.Party.OpponentSide);
            current._encounterSettlement = mapEvent.MapEventSettlement;
            current._mapEventState = PlayerEncounterState.Wait;
        }

        public void Init(PartyBase attackerParty, PartyBase defenderParty, Settlement settlement = null)
        {
            SetupFields(attackerParty, defenderParty);
            _encounterSettlement = settlement ?? (_encounteredParty?.Settlement) ?? _encounteredParty?.MobileParty?.CurrentSettlement;
            _encounteredBattle = _encounteredParty?.MapEvent;
        }

        public void SetupFields(PartyBase attackerParty, PartyBase defenderParty)
        {
            _attackerParty = attackerParty;
            _defenderParty = defenderParty;
            PartyBase main = PartyBase.MainParty;
            if (defenderParty == main)
            {
                PlayerSide = BattleSideEnum.Defender;
                _encounteredParty = attackerParty;
            }
            else
            {
                PlayerSide = BattleSideEnum.Attacker;
                _encounteredParty = defenderParty;
            }
            if (_encounteredParty?.Settlement != null) _encounterSettlement = _encounteredParty.Settlement;
            _mapEvent = main?.MapEvent;
        }

        public static MapEvent Battle => Current?._mapEvent;
        public static MapEvent EncounteredBattle => Current?._encounteredBattle ?? Current?._encounteredParty?.MapEvent;
        public static PartyBase EncounteredParty => Current?._encounteredParty;
        public static MobileParty EncounteredMobileParty => Current?._encounteredParty?.MobileParty;
        public static Settlement EncounterSettlement => Current?._encounterSettlement;
        public static BattleSimulation CurrentBattleSimulation => Current?.BattleSimulation;
        public BattleSimulation BattleSimulation { get; set; }

        public static LocationEncounter LocationEncounter
        {
            get => Campaign.Current?.LocationEncounter;
            set
            {
                if (Campaign.Current != null) Campaign.Current.LocationEncounter = value;
            }
        }

        public static bool LeaveEncounter
        {
            get => Current?._leaveEncounter ?? false;
            set
            {
                if (Current != null) Current._leaveEncounter = value;
            }
        }

        public static bool PlayerSurrender
        {
            get => Current?._playerSurrender ?? false;
            set
            {
                if (Current != null) Current._playerSurrender = value;
            }
        }

        public static CampaignBattleResult CampaignBattleResult
        {
            get => Current?._campaignBattleResult;
            set
            {
                if (Current != null) Current._campaignBattleResult = value;
            }
        }

        public static bool IsNavalEncounter() => MobileParty.MainParty?.IsCurrentlyAtSea ?? false;

        /// <summary>Starts a battle of the main party against the encountered party (a hideout's is the
        /// hideout battle).</summary>
        public static MapEvent StartBattle()
        {
            PlayerEncounter current = Current;
            if (current == null) return null;
            if (current._mapEvent != null) return current._mapEvent;
            PartyBase main = PartyBase.MainParty;
            PartyBase other = current._encounteredParty;
            if (main == null || other == null) return null;
            PartyBase attacker = current.PlayerSide == BattleSideEnum.Defender ? other : main;
            PartyBase defender = current.PlayerSide == BattleSideEnum.Defender ? main : other;
            MapEvent mapEvent = other.MapEvent ?? (other.Settlement?.IsHideout == true
                ? Siege.HideoutEventComponent.CreateHideoutEvent(attacker, defender, false).MapEvent
                : MapEvent.StartFieldBattle(attacker, defender));
            if (main.MapEvent == null) main.MapEventSide = mapEvent.GetMapEventSide(current.PlayerSide);
            current._mapEvent = mapEvent;
            current._encounteredBattle = mapEvent;
            current._mapEventState = PlayerEncounterState.Wait;
            return mapEvent;
        }

        /// <summary>The main party joins the encountered battle on the given side.</summary>
        public static void JoinBattle(BattleSideEnum side)
        {
            PlayerEncounter current = Current;
            MapEvent battle = EncounteredBattle;
            if (current == null || battle == null || PartyBase.MainParty == null) return;
            PartyBase.MainParty.MapEventSide = battle.GetMapEventSide(side);
            current.PlayerSide = side;
            current._mapEvent = battle;
            current._mapEventState = PlayerEncounterState.Wait;
        }

        /// <summary>The main party leaves its battle.</summary>
        public static void LeaveBattle()
        {
            PlayerEncounter current = Current;
            if (PartyBase.MainParty != null) PartyBase.MainParty.MapEventSide = null;
            if (current != null) current._mapEvent = null;
        }

        /// <summary>Moves the encounter on from its state, as the map does each frame: a leave asked for ends
        /// it; with no menu shown its menu opens; after the meeting a party at war is fought (the battle
        /// starts); with no simulation a battle that is over only goes on to its loot, and after its loot the
        /// encounter ends with the battle.</summary>
        public static void Update()
        {
            PlayerEncounter current = Current;
            if (current == null) return;
            if (current._leaveEncounter || (current._mapEvent != null && current._mapEvent.HasWinner && current._mapEventState == PlayerEncounterState.LootParty))
            {
                Finish();
                return;
            }
            if (Campaign.Current.CurrentMenuContext == null) current.OpenMenu();
            PartyBase other = current._encounteredParty;
            if (current._meetingDone && current._mapEvent == null && other != null && other.IsMobile && other.MapEvent == null
                && FactionManager.IsAtWarAgainstFaction(PartyBase.MainParty?.MapFaction, other.MapFaction))
                StartBattle();
            if (current._mapEvent != null && current._mapEvent.HasWinner && current._mapEventState == PlayerEncounterState.Wait)
                current._mapEventState = PlayerEncounterState.LootParty;
        }

        /// <summary>The menu of what was met: a settlement's own (entered first; a town or castle at war stays
        /// shut: its siege to join, else its outside menu), a battle to join, else the meeting and then the encounter.</summary>
        private void OpenMenu()
        {
            Settlement settlement = _encounteredParty?.Settlement;
            bool arriving = settlement != null && !_enteredSettlement && MobileParty.MainParty?.CurrentSettlement != settlement;
            bool outside = arriving && settlement.IsFortification && FactionManager.IsAtWarAgainstFaction(PartyBase.MainParty?.MapFaction, settlement.MapFaction);
            if (arriving && !outside) EnterSettlement();
            GameMenu.ActivateGameMenu(outside && settlement.SiegeEvent != null ? "join_siege_event"
                : settlement != null ? (settlement.IsHideout ? "hideout_place" : settlement.IsVillage ? "village" : settlement.IsCastle ? "castle" : "town") + (outside ? "_outside" : "")
                : _encounteredParty?.MapEvent != null && PartyBase.MainParty?.MapEvent == null ? "join_encounter"
                : _meetingDone ? "encounter" : "encounter_meeting");
        }

        public static void EnterSettlement()
        {
            Settlement settlement = EncounterSettlement;
            if (settlement == null || MobileParty.MainParty == null) return;
            EnterSettlementAction.ApplyForParty(MobileParty.MainParty, settlement);
            if (Current != null) Current._enteredSettlement = true;
        }

        /// <summary>The main party leaves the settlement, the encounter ends and the menu closes.</summary>
        public static void LeaveSettlement()
        {
            if (MobileParty.MainParty?.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
            Finish(false);
            GameMenu.ExitToLast();
        }

        public static void SetMeetingDone()
        {
            if (Current != null) Current._meetingDone = true;
        }

        public static void DoMeeting()
        {
            if (Current != null) Current._meetingDone = true;
        }

        /// <summary>Opens the mission of the player's battle, unless it is won or a mission is already open: the assault of
        /// a besieged settlement with deployment, the assault of a hideout, or a field battle on the scene of
        /// the map patch the main party stands on.</summary>
        public static void StartAttackMission()
        {
            MapEvent battle = Battle;
            if (battle == null || battle.HasWinner || Mission.Current != null) return;
            Settlement settlement = battle.MapEventSettlement;
            if (settlement != null && (battle.IsSiegeAssault || battle.IsSallyOut))
            {
                TaleWorlds.CampaignSystem.Siege.SiegeEvent siege = settlement.SiegeEvent;
                CampaignMission.OpenSiegeMissionWithDeployment(settlement.LocationComplex.GetLocationWithId("center")?.GetSceneName(0),
                    settlement.SettlementWallSectionHitPointsRatioList.ToArray(), false,
                    siege?.GetPreparedAndActiveSiegeEngines(siege.GetSiegeEventSide(BattleSideEnum.Attacker)),
                    siege?.GetPreparedAndActiveSiegeEngines(siege.GetSiegeEventSide(BattleSideEnum.Defender)),
                    Current.PlayerSide == BattleSideEnum.Attacker, settlement.Town?.GetWallLevel() ?? 0, battle.IsSallyOut);
            }
            else if (settlement?.IsHideout == true)
            {
                CampaignMission.OpenHideoutBattleMission(settlement.LocationComplex.GetLocationWithId("hideout_center")?.GetSceneName(0), null, false);
            }
            else
            {
                CampaignVec2 position = MobileParty.MainParty.Position;
                MapPatchData patch = Campaign.Current.MapSceneWrapper.GetMapPatchAtPosition(ref position);
                CampaignMission.OpenBattleMission(new MissionInitializerRecord(Campaign.Current.Models.SceneModel.GetBattleSceneForMapPatch(patch, IsNavalEncounter()))
                    { PlayingInCampaignMode = true });
            }
        }

        public static void SetPlayerVictorious()
        {
            MapEvent battle = Battle;
            if (battle == null || Current == null) return;
            battle.SetWinner(Current.PlayerSide);
        }

        /// <summary>The defenders pulled back into the keep: the siege of the settlement goes on in its lord's hall.</summary>
        public static void SetPlayerSiegeContinueWithDefenderPullBack() { EncounterSettlement?.SetSiegeState(Settlement.SiegeState.InTheLordsHall); }

        public static void EndBattleByCheat(bool forcePlayerToRun)
        {
            MapEvent battle = Battle;
            if (battle == null || Current == null) return;
            BattleSideEnum winner = forcePlayerToRun ? Current.PlayerSide.GetOppositeSide() : Current.PlayerSide;
            battle.SetWinner(winner);
        }

        public MapEventSide GetMapEventSide(BattleSideEnum side) => _mapEvent?.GetMapEventSide(side);

        /// <summary>Lists the parties, other than the encounter's own, that are in its battle on each side.</summary>
        public void FindAllNpcPartiesWhoWillJoinEvent(List<MobileParty> partiesToJoinPlayerSide, List<MobileParty> partiesToJoinEnemySide)
        {
            MapEvent battle = _mapEvent ?? _encounteredBattle;
            if (battle == null) return;
            foreach (MapEventParty party in battle.GetMapEventSide(PlayerSide).Parties)
                if (party.Party.MobileParty != null && party.Party != PartyBase.MainParty && !partiesToJoinPlayerSide.Contains(party.Party.MobileParty))
                    partiesToJoinPlayerSide.Add(party.Party.MobileParty);
            foreach (MapEventParty party in battle.GetMapEventSide(PlayerSide.GetOppositeSide()).Parties)
                if (party.Party.MobileParty != null && party.Party != _encounteredParty && !partiesToJoinEnemySide.Contains(party.Party.MobileParty))
                    partiesToJoinEnemySide.Add(party.Party.MobileParty);
        }

        private void DoFreeOrCapturePrisonerHeroes()
        {
            _mapEventState = PlayerEncounterState.LootParty;
        }

        private void ProtectPlayerSide(float hoursToProtect = 1f)
        {
            MapEvent battle = _mapEvent;
            if (battle == null) return;
            foreach (MapEventParty party in battle.GetMapEventSide(PlayerSide).Parties)
                party.Party.MobileParty?.IgnoreForHours(hoursToProtect);
        }
    }

    /// <summary>A battle being resolved without a mission. The stand-in never simulates one.</summary>
    public class BattleSimulation
    {
        public MapEvent MapEvent { get; private set; }
    }

    /// <summary>The player's visit of a settlement's locations.</summary>
    public class LocationEncounter
    {
        public LocationEncounter(Settlement settlement) { Settlement = settlement; }
        public Settlement Settlement { get; private set; }
    }

    /// <summary>How a battle ended for the player's side.</summary>
    public class CampaignBattleResult
    {
        public bool PlayerVictory { get; private set; }
        public bool PlayerDefeat { get; private set; }
        public bool EnemyPulledBack { get; private set; }
        public bool EnemyRetreated { get; private set; }
        public bool BattleResolved => PlayerVictory || PlayerDefeat || EnemyPulledBack || EnemyRetreated;

        public static CampaignBattleResult GetResult(BattleState battleState, bool enemyRetreated = false)
        {
            BattleSideEnum playerSide = PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.Attacker;
            bool attackerWon = battleState == BattleState.AttackerVictory;
            bool defenderWon = battleState == BattleState.DefenderVictory;
            return new CampaignBattleResult
            {
                PlayerVictory = (attackerWon && playerSide == BattleSideEnum.Attacker) || (defenderWon && playerSide == BattleSideEnum.Defender),
                PlayerDefeat = (attackerWon && playerSide == BattleSideEnum.Defender) || (defenderWon && playerSide == BattleSideEnum.Attacker),
                EnemyPulledBack = battleState == BattleState.DefenderPullBack,
                EnemyRetreated = enemyRetreated,
            };
        }
    }

    /// <summary>The AI state of a mobile party: it makes no decisions in the stand-in.</summary>
    public class MobilePartyAi
    {
        private readonly MobileParty _mobileParty;
        public bool DefaultBehaviorNeedsUpdate;

        public MobilePartyAi(MobileParty mobileParty) { _mobileParty = mobileParty; }

        public MobileParty MobileParty => _mobileParty;
        public bool DoNotMakeNewDecisions { get; private set; }
        public CampaignTime DoNotAttackMainPartyUntil { get; private set; }
        public bool RethinkAtNextHourlyTick { get; set; }
        public PartyBase AiBehaviorPartyBase { get; set; }
        public IInteractablePoint AiBehaviorInteractable { get; set; }
        public bool IsDisabled => DoNotMakeNewDecisions;

        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions) { DoNotMakeNewDecisions = doNotMakeNewDecisions; }
        public void SetDoNotAttackMainParty(int hours) { DoNotAttackMainPartyUntil = CampaignTime.HoursFromNow(hours); }
        public void SetMoveModeHold() { _mobileParty?.SetMoveModeHold(); }
    }
}
