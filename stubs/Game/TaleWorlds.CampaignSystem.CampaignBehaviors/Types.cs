// Stand-in for the game's API: the game's campaign behaviors that the modules look up or patch. They hold
// the state the modules read; the launcher adds the ones with game menus, which register their menus when
// the game starts and answer from that state; AI and economy are not simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CraftingSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    using SiegeEvent = TaleWorlds.CampaignSystem.Siege.SiegeEvent;

    /// <summary>A workshop's warehouse use.</summary>
    public interface IWorkshopWarehouseCampaignBehavior
    {
        bool IsGettingInputsFromWarehouse(Workshop workshop);
        void SetIsGettingInputsFromWarehouse(Workshop workshop, bool isActive);
        float GetStockProductionInWarehouseRatio(Workshop workshop);
        void SetStockProductionInWarehouseRatio(Workshop workshop, float percentage);
        float GetWarehouseItemRosterWeight(Settlement settlement);
        int GetInputCount(Workshop workshop);
        int GetOutputCount(Workshop workshop);
        GameComponents.ExplainedNumber GetInputDailyChange(Workshop workshop);
        GameComponents.ExplainedNumber GetOutputDailyChange(Workshop workshop);
    }

    /// <summary>The alliances and calls to war between kingdoms.</summary>
    public class AllianceCampaignBehavior : CampaignBehaviorBase, IAllianceCampaignBehavior
    {
        private class Alliance
        {
            public Kingdom Kingdom1;
            public Kingdom Kingdom2;
            public CampaignTime EndTime;

            public Alliance(Kingdom kingdom1, Kingdom kingdom2, CampaignTime endTime)
            {
                Kingdom1 = kingdom1;
                Kingdom2 = kingdom2;
                EndTime = endTime;
            }
        }

        private class CallToWarAgreement
        {
            public Kingdom CallingKingdom;
            public Kingdom CalledKingdom;
            public Kingdom KingdomToCallToWarAgainst;
            public CampaignTime EndTime;

            public CallToWarAgreement(Kingdom callingKingdom, Kingdom calledKingdom, Kingdom kingdomToCallToWarAgainst, CampaignTime endTime)
            {
                CallingKingdom = callingKingdom;
                CalledKingdom = calledKingdom;
                KingdomToCallToWarAgainst = kingdomToCallToWarAgainst;
                EndTime = endTime;
            }
        }

        private List<Alliance> _alliances = new List<Alliance>();
        private List<CallToWarAgreement> _callToWarAgreements = new List<CallToWarAgreement>();

        public override void RegisterEvents() { }
    }

    public class BuildingsCampaignBehavior : CampaignBehaviorBase
    {
        private void DailyTickSettlement(Settlement settlement) { }
    }

    /// <summary>Smithing: the crafting orders of towns and the parts the player opened.</summary>
    public class CraftingCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>The order slots of a town.</summary>
        public class CraftingOrderSlots
        {
            public const int MaxSlots = 6;

            public CraftingOrderSlots() { Slots = new CraftingOrder[MaxSlots]; }

            public CraftingOrder[] Slots { get; private set; }
        }

        private Dictionary<Town, CraftingOrderSlots> _craftingOrders = new Dictionary<Town, CraftingOrderSlots>();
        private Dictionary<CraftingTemplate, List<CraftingPiece>> _openedPartsDictionary = new Dictionary<CraftingTemplate, List<CraftingPiece>>();

        public IReadOnlyDictionary<Town, CraftingOrderSlots> CraftingOrders => _craftingOrders;

        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, starter => InitializeLists());
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, starter => InitializeLists());
        }

        /// <summary>Keeps the opened parts, as "template|piece" ids.</summary>
        public override void SyncData(IDataStore dataStore)
        {
            string opened = string.Join(" ", _openedPartsDictionary.SelectMany(e => e.Value.Select(p => e.Key.StringId + "|" + p.StringId)));
            if (!dataStore.SyncData("_openedPartsDictionary", ref opened) || dataStore.IsSaving) return;
            foreach (string[] ids in opened.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('|')))
                AddOpenedPart(MBObjectManager.Instance.GetObject<CraftingPiece>(ids[1]), MBObjectManager.Instance.GetObject<CraftingTemplate>(ids[0]));
        }

        /// <summary>Gives every town its order slots and every template its opened parts, at first those given by default.</summary>
        private void InitializeLists()
        {
            foreach (Town town in Town.AllTowns)
                if (!_craftingOrders.ContainsKey(town)) _craftingOrders[town] = new CraftingOrderSlots();
            foreach (CraftingTemplate template in CraftingTemplate.All)
                if (!_openedPartsDictionary.ContainsKey(template)) _openedPartsDictionary[template] = template.Pieces.Where(p => p.IsGivenByDefault).ToList();
        }

        /// <summary>Replaces each town's orders whose owner is gone; orders are not otherwise renewed.</summary>
        private void DailyTick()
        {
            foreach (CraftingOrderSlots slots in _craftingOrders.Values)
                for (int i = 0; i < slots.Slots.Length; i++)
                    if (slots.Slots[i]?.OrderOwner != null && !slots.Slots[i].OrderOwner.IsAlive) slots.Slots[i] = null;
        }

        private void DailyTickSettlement(Settlement settlement) { }

        /// <summary>An order of the owner's town in the slot.</summary>
        public void CreateTownOrder(Hero orderOwner, int orderSlot)
        {
            Town town = (orderOwner?.CurrentSettlement ?? orderOwner?.StayingInSettlement ?? orderOwner?.PartyBelongedTo?.CurrentSettlement)?.Town;
            if (town == null) return;
            if (!_craftingOrders.TryGetValue(town, out CraftingOrderSlots slots))
            {
                slots = new CraftingOrderSlots();
                _craftingOrders[town] = slots;
            }
            if (orderSlot < 0 || orderSlot >= slots.Slots.Length) return;
            slots.Slots[orderSlot] = new CraftingOrder(orderOwner, orderSlot, MBRandom.RandomInt(1000));
        }

        private void OpenPart(CraftingPiece selectedPiece, CraftingTemplate craftingTemplate, bool showNotification = true) =>
            AddOpenedPart(selectedPiece, craftingTemplate);

        /// <summary>A loaded part is kept as it was saved; only OpenPart is the player opening one.</summary>
        private void AddOpenedPart(CraftingPiece selectedPiece, CraftingTemplate craftingTemplate)
        {
            if (selectedPiece == null || craftingTemplate == null) return;
            if (!_openedPartsDictionary.TryGetValue(craftingTemplate, out List<CraftingPiece> parts))
            {
                parts = new List<CraftingPiece>();
                _openedPartsDictionary[craftingTemplate] = parts;
            }
            if (!parts.Contains(selectedPiece)) parts.Add(selectedPiece);
        }
    }

    public class DesertionCampaignBehavior : CampaignBehaviorBase
    {
        private void DailyTickParty(MobileParty mobileParty) { }
    }

    /// <summary>The encounter menus (a party met, the meeting before it, a battle or siege to join) and the
    /// captivity wait, each with the plainest options a player needs to go on.</summary>
    public class EncounterGameMenuBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, AddGameMenus);
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, AddGameMenus);
        }

        private void AddGameMenus(CampaignGameStarter starter)
        {
            starter.AddGameMenu("encounter", "You have met another party.", null);
            starter.AddGameMenuOption("encounter", "attack", "Attack!", game_menu_encounter_attack_on_condition, game_menu_encounter_attack_on_consequence);
            starter.AddGameMenuOption("encounter", "leave", "Leave", null, game_menu_encounter_leave_on_consequence, true);
            starter.AddGameMenu("encounter_meeting", "You meet the party's leader.", game_menu_encounter_meeting_on_init);
            starter.AddGameMenu("join_encounter", "A battle is being fought here.", null);
            starter.AddGameMenuOption("join_encounter", "join_encounter_help_attackers", "Help the attackers.", null, args => game_menu_join_encounter_help_on_consequence(BattleSideEnum.Attacker));
            starter.AddGameMenuOption("join_encounter", "join_encounter_help_defenders", "Help the defenders.", null, args => game_menu_join_encounter_help_on_consequence(BattleSideEnum.Defender));
            starter.AddGameMenuOption("join_encounter", "join_encounter_leave", "Leave", null, game_menu_encounter_leave_on_consequence, true);
            starter.AddGameMenu("join_siege_event", "The settlement is under siege.", game_menu_join_siege_event_on_init);
            starter.AddGameMenuOption("join_siege_event", "join_siege_event", "Join the siege", game_menu_join_siege_event_on_condition, game_menu_join_siege_event_on_consequence);
            starter.AddGameMenuOption("join_siege_event", "leave", "Leave", null, break_in_leave_consequence, true);
            starter.AddGameMenu("prisoner_wait", "You are held prisoner.", null);
        }

        /// <summary>There is no conversation to hold: the meeting is done and the encounter goes on.</summary>
        private void game_menu_encounter_meeting_on_init(MenuCallbackArgs args)
        {
            PlayerEncounter.DoMeeting();
            GameMenu.SwitchToMenu("encounter");
        }

        private bool game_menu_encounter_attack_on_condition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            return PlayerEncounter.Battle != null;
        }

        private void game_menu_encounter_attack_on_consequence(MenuCallbackArgs args)
        {
            PlayerEncounter.StartBattle();
            PlayerEncounter.StartAttackMission();
        }

        private void break_in_debrief_continue_on_consequence(MenuCallbackArgs args) { GameMenu.ExitToLast(); }
        private void break_in_leave_consequence(MenuCallbackArgs args) { PlayerEncounter.Finish(); }
        private void break_in_menu_accept_on_consequence(MenuCallbackArgs args) { PlayerEncounter.Finish(); }
        private void game_menu_encounter_abandon_on_consequence(MenuCallbackArgs args) { PlayerEncounter.Finish(); }
        private void game_menu_encounter_leave_on_consequence(MenuCallbackArgs args) { PlayerEncounter.Finish(); }

        /// <summary>The main party joins the battle on that side and its encounter menu follows.</summary>
        private void game_menu_join_encounter_help_on_consequence(BattleSideEnum side)
        {
            PlayerEncounter.JoinBattle(side);
            GameMenu.SwitchToMenu("encounter");
        }

        private void game_menu_encounter_interrupted_siege_preparations_join_defend_on_consequence(MenuCallbackArgs args)
        {
            PlayerEncounter.JoinBattle(BattleSideEnum.Defender);
        }

        private bool game_menu_join_siege_event_on_condition(MenuCallbackArgs args) =>
            PlayerEncounter.EncounterSettlement?.SiegeEvent != null;

        private void game_menu_join_siege_event_on_consequence(MenuCallbackArgs args) { PlayerEncounter.JoinBattle(BattleSideEnum.Attacker); }
        private void game_menu_join_siege_event_on_defender_side_on_consequence(MenuCallbackArgs args) { PlayerEncounter.JoinBattle(BattleSideEnum.Defender); }
        private void game_menu_join_siege_event_on_init(MenuCallbackArgs args) { }

        private bool game_menu_siege_attacker_left_return_to_settlement_on_condition(MenuCallbackArgs args) =>
            PlayerEncounter.EncounterSettlement != null && PlayerEncounter.EncounterSettlement.SiegeEvent == null;

        private void game_menu_siege_attacker_left_return_to_settlement_on_consequence(MenuCallbackArgs args) { PlayerEncounter.EnterSettlement(); }

        private bool menu_defender_siege_break_out_from_gate_on_condition(MenuCallbackArgs args) => MobileParty.MainParty?.CurrentSettlement?.IsUnderSiege ?? false;
        private bool menu_defender_siege_break_out_from_port_on_condition(MenuCallbackArgs args) => (MobileParty.MainParty?.CurrentSettlement?.IsUnderSiege ?? false) && MobileParty.MainParty.CurrentSettlement.HasPort;
        private bool menu_sally_out_from_gate_on_condition(MenuCallbackArgs args) => MobileParty.MainParty?.CurrentSettlement?.IsUnderSiege ?? false;
        private bool menu_sally_out_from_port_on_condition(MenuCallbackArgs args) => (MobileParty.MainParty?.CurrentSettlement?.IsUnderSiege ?? false) && MobileParty.MainParty.CurrentSettlement.HasPort;
    }

    public class FactionDiscontinuationCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class FoodConsumptionBehavior : CampaignBehaviorBase
    {
        private void DailyTickParty(MobileParty party) { }
    }

    public class GarrisonRecruitmentCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class GarrisonTroopsCampaignBehavior : CampaignBehaviorBase
    {
        private void OnNewGameCreatedPartialFollowUpEvent(CampaignGameStarter starter, int i) { }
        private void OnSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero) { }

        private void OnSettlementOwnerChanged(Settlement settlement, bool openToClaim, Hero newOwner, Hero oldOwner, Hero capturerHero,
            ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail) { }
    }

    /// <summary>The hideout menus: a hideout can be attacked at night, when it has bandits.</summary>
    public class HideoutCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, AddGameMenus);
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, AddGameMenus);
        }

        private void AddGameMenus(CampaignGameStarter starter)
        {
            starter.AddGameMenu("hideout_place", "You are at the bandits' hideout.", null);
            starter.AddGameMenuOption("hideout_place", "attack", "Attack the hideout", game_menu_assault_hideout_parties_on_condition, game_menu_assault_hideout_parties_on_consequence);
            starter.AddGameMenuOption("hideout_place", "leave", "Leave", null, args => PlayerEncounter.LeaveSettlement(), true);
        }

        /// <summary>The player's party goes in: the hideout battle starts and its mission opens.</summary>
        private void game_menu_assault_hideout_parties_on_consequence(MenuCallbackArgs args)
        {
            PlayerEncounter.StartBattle();
            CampaignMission.OpenHideoutBattleMission(Settlement.CurrentSettlement?.StringId, MobileParty.MainParty?.MemberRoster.ToFlattenedRoster(), false);
        }

        private static bool IsNight()
        {
            float hour = CampaignTime.Now.CurrentHourInDay;
            var model = Campaign.Current?.Models?.HideoutModel;
            int start = model?.CanAttackHideoutStartTime ?? 18;
            int end = model?.CanAttackHideoutEndTime ?? 6;
            return hour >= start || hour < end;
        }

        private static bool HasBandits() => Settlement.CurrentSettlement?.Hideout?.IsInfested ?? false;

        private bool game_menu_assault_hideout_parties_on_condition(MenuCallbackArgs args) => HasBandits() && IsNight();
        private bool game_menu_hideout_sneak_in_on_condition(MenuCallbackArgs args) => HasBandits() && IsNight();
        private bool game_menu_send_troops_hideout_on_condition(MenuCallbackArgs args) => HasBandits() && IsNight();
        private bool game_menu_wait_until_nightfall_on_condition(MenuCallbackArgs args) => HasBandits() && !IsNight();
    }

    public class InfluenceGainCampaignBehavior : CampaignBehaviorBase
    {
        private void OnPrisonerDonatedToSettlement(MobileParty donatingParty, FlattenedTroopRoster donatedPrisoners, Settlement donatedSettlement) { }
    }

    public class KingdomDecisionProposalBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class LordDefectionCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class MilitiasCampaignBehavior : CampaignBehaviorBase
    {
        private void OnAfterSiegeCompleted(Settlement siegeSettlement, MobileParty attackerParty, bool isWin, MapEvents.MapEvent.BattleTypes battleType) { }
        private void OnNewGameCreatedPartialFollowUp(CampaignGameStarter starter, int i) { }
    }

    public class PartyDiplomaticHandlerCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>A stance of the faction changed: its parties' battles are checked again; nothing to do
        /// without battle simulation.</summary>
        private void OnMapEventContinuityNeedsUpdate(IFaction faction) { }
    }

    public class PartyHealCampaignBehavior : CampaignBehaviorBase
    {
        private void TryHealOrWoundParty(PartyBase partyBase, bool isCheckingForPlayerRelatedParty) { }
    }

    public class PartyUpgraderCampaignBehavior : CampaignBehaviorBase
    {
        private void DailyTickParty(MobileParty party) { }
    }

    /// <summary>The menus of a town, castle or village visit, and outside a town or castle at war.</summary>
    public class PlayerTownVisitCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, AddGameMenus);
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, AddGameMenus);
        }

        private void AddGameMenus(CampaignGameStarter starter)
        {
            foreach (string menu in new[] { "town", "castle", "village" })
            {
                starter.AddGameMenu(menu, "You are in the " + menu + ".", null);
                starter.AddGameMenuOption(menu, "walk", menu == "village" ? "Take a walk through the village" : "Take a walk around the center", null, game_menu_settlement_walk_on_consequence);
                starter.AddGameMenuOption(menu, "leave", "Leave", null, game_menu_settlement_leave_on_consequence, true);
            }
            foreach (string menu in new[] { "town_outside", "castle_outside" })
            {
                starter.AddGameMenu(menu, "The gates are shut to you.", null);
                starter.AddGameMenuOption(menu, "besiege", "Besiege", null, game_menu_besiege_on_consequence);
                starter.AddGameMenuOption(menu, "leave", "Leave", null, game_menu_settlement_leave_on_consequence, true);
            }
        }

        /// <summary>The main party lays siege to the settlement: the encounter ends, the player's siege starts (nothing
        /// is simulated, so its camp stands prepared) and the siege menu opens.</summary>
        private void game_menu_besiege_on_consequence(MenuCallbackArgs args)
        {
            Settlement settlement = PlayerEncounter.EncounterSettlement;
            PlayerEncounter.Finish();
            Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, MobileParty.MainParty);
            Siege.PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, false, settlement);
            settlement.SiegeEvent.BesiegerCamp.SiegeEngines.SiegePreparations.SetProgress(1f);
            GameMenu.ActivateGameMenu("menu_siege_strategies");
        }

        private void game_menu_settlement_leave_on_consequence(MenuCallbackArgs args)
        {
            PlayerEncounter.LeaveSettlement();
        }

        /// <summary>The player walks the settlement's center: its mission opens.</summary>
        private void game_menu_settlement_walk_on_consequence(MenuCallbackArgs args)
        {
            Settlement settlement = Settlement.CurrentSettlement;
            Location center = settlement?.LocationComplex.GetLocationWithId(settlement.IsVillage ? "village_center" : "center");
            CampaignMission.OpenTownCenterMission(center?.GetSceneName(0), center, settlement?.Town?.GetWallLevel() ?? 0);
        }

        private void game_menu_stop_waiting_at_village_on_consequence(MenuCallbackArgs args)
        {
            GameMenu.SwitchToMenu("village");
        }
    }

    public class PregnancyCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    /// <summary>Releases prisoners of factions that are no longer enemies.</summary>
    public class PrisonerReleaseCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.MakePeace.AddNonSerializedListener(this, OnMakePeaceEvent);
            CampaignEvents.OnClanChangedKingdomEvent.AddNonSerializedListener(this, ClanChangedKingdom);
        }

        private void ClanChangedKingdom(Clan clan, Kingdom oldKingdom, Kingdom newKingdom, ChangeKingdomAction.ChangeKingdomActionDetail detail, bool showNotification = true)
        {
            ReleasePrisonersOfPeace(clan);
        }

        private void OnMakePeaceEvent(IFaction side1Faction, IFaction side2Faction, MakePeaceAction.MakePeaceDetail detail)
        {
            ReleasePrisonersOfPeace(side1Faction);
            ReleasePrisonersOfPeace(side2Faction);
        }

        private static void ReleasePrisonersOfPeace(IFaction faction)
        {
            if (faction == null) return;
            foreach (Hero hero in Hero.AllAliveHeroes.Where(h => h.IsPrisoner && h.MapFaction == faction.MapFaction).ToList())
            {
                IFaction captorFaction = hero.PartyBelongedToAsPrisoner?.MapFaction;
                if (captorFaction != null && !FactionManager.IsAtWarAgainstFaction(captorFaction, hero.MapFaction))
                    EndCaptivityAction.ApplyByPeace(hero);
            }
        }
    }

    public class RebellionsCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class RecruitPrisonersCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>A party turns prisoners of the troop into members.</summary>
        private void RecruitPrisonersAi(MobileParty mobileParty, CharacterObject troop, int num, int conformityCost)
        {
            if (mobileParty == null || troop == null || num <= 0) return;
            mobileParty.PrisonRoster.AddToCounts(troop, -num);
            mobileParty.MemberRoster.AddToCounts(troop, num);
        }
    }

    public class RecruitmentCampaignBehavior : CampaignBehaviorBase
    {
        private void OnTroopRecruited(Hero recruiter, Settlement settlement, Hero recruitmentSource, CharacterObject troop, int count) { }
    }

    public class RomanceCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }

        private void conversation_player_opens_courtship_on_consequence()
        {
            Hero partner = Hero.OneToOneConversationHero;
            if (partner != null && Hero.MainHero != null)
                ChangeRomanticStateAction.Apply(Hero.MainHero, partner, Romance.RomanceLevelEnum.CourtshipStarted);
        }
    }

    /// <summary>The siege menus and the sides' tactics.</summary>
    public class SiegeEventCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, AddGameMenus);
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, AddGameMenus);
        }

        private void AddGameMenus(CampaignGameStarter starter)
        {
            starter.AddGameMenu("menu_siege_strategies", "Your party is besieging the settlement.", null);
            starter.AddGameMenuOption("menu_siege_strategies", "leave", "Leave", menu_siege_leave_on_condition, menu_siege_leave_on_consequence, true);
        }

        private static SiegeEvent PlayerSiegeEvent => Siege.PlayerSiege.PlayerSiegeEvent ?? MobileParty.MainParty?.SiegeEvent;

        private bool game_menu_siege_strategies_lead_assault_on_condition(MenuCallbackArgs args) => PlayerSiegeEvent?.BesiegerCamp?.IsPreparationComplete ?? false;
        private bool game_menu_siege_strategies_order_assault_on_condition(MenuCallbackArgs args) => PlayerSiegeEvent?.BesiegerCamp?.IsPreparationComplete ?? false;
        private bool menu_defender_side_request_audience_on_condition(MenuCallbackArgs args) => PlayerSiegeEvent?.BesiegerCamp?.LeaderParty?.LeaderHero != null;
        private bool menu_siege_leave_on_condition(MenuCallbackArgs args) => PlayerSiegeEvent != null;
        private bool menu_siege_strategies_passive_wait_leave_on_condition(MenuCallbackArgs args) => PlayerSiegeEvent != null;

        private void menu_siege_leave_on_consequence(MenuCallbackArgs args) { LeaveSiege(); }
        private void menu_siege_strategies_passive_wait_leave_on_consequence(MenuCallbackArgs args) { LeaveSiege(); }

        private static void LeaveSiege()
        {
            if (MobileParty.MainParty != null) MobileParty.MainParty.BesiegerCamp = null;
            Siege.PlayerSiege.FinalizePlayerSiege();
            PlayerEncounter.Finish();
        }

        private readonly Dictionary<(SiegeEvent, BattleSideEnum), int> _tactics = new Dictionary<(SiegeEvent, BattleSideEnum), int>();

        private void SetDefaultTactics(SiegeEvent siegeEvent, BattleSideEnum side)
        {
            if (siegeEvent != null) _tactics[(siegeEvent, side)] = 0;
        }
    }

    public class TownSecurityCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class VillageGoodProductionCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }

    public class VillageHealCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }
}
