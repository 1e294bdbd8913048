// Stand-in for the game's API: the campaign's events, their listener lists and the dispatcher that raises them.
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>A listener list: each listener is kept with its owner and called in the order added.</summary>
    public abstract class MbEventBase<TDelegate> where TDelegate : Delegate
    {
        private readonly List<KeyValuePair<object, TDelegate>> _listeners = new List<KeyValuePair<object, TDelegate>>();

        public void AddNonSerializedListener(object owner, TDelegate action)
        {
            if (action != null) _listeners.Add(new KeyValuePair<object, TDelegate>(owner, action));
        }

        public void ClearListeners(object owner)
        {
            _listeners.RemoveAll(l => ReferenceEquals(l.Key, owner));
        }

        protected IEnumerable<TDelegate> Listeners => _listeners.ConvertAll(l => l.Value);
    }

    public class MbEvent : MbEventBase<Action>
    {
        public void Invoke()
        {
            foreach (Action listener in Listeners) listener();
        }
    }

    public class MbEvent<T1> : MbEventBase<Action<T1>>
    {
        public void Invoke(T1 t1)
        {
            foreach (Action<T1> listener in Listeners) listener(t1);
        }
    }

    public class MbEvent<T1, T2> : MbEventBase<Action<T1, T2>>
    {
        public void Invoke(T1 t1, T2 t2)
        {
            foreach (Action<T1, T2> listener in Listeners) listener(t1, t2);
        }
    }

    public class MbEvent<T1, T2, T3> : MbEventBase<Action<T1, T2, T3>>
    {
        public void Invoke(T1 t1, T2 t2, T3 t3)
        {
            foreach (Action<T1, T2, T3> listener in Listeners) listener(t1, t2, t3);
        }
    }

    public class MbEvent<T1, T2, T3, T4, T5> : MbEventBase<Action<T1, T2, T3, T4, T5>>
    {
        public void Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            foreach (Action<T1, T2, T3, T4, T5> listener in Listeners) listener(t1, t2, t3, t4, t5);
        }
    }

    public class MbEvent<T1, T2, T3, T4, T5, T6> : MbEventBase<Action<T1, T2, T3, T4, T5, T6>>
    {
        public void Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6)
        {
            foreach (Action<T1, T2, T3, T4, T5, T6> listener in Listeners) listener(t1, t2, t3, t4, t5, t6);
        }
    }

    /// <summary>The campaign's events. Behaviors add their listeners in RegisterEvents; the dispatcher raises them.</summary>
    public static class CampaignEvents
    {
        private static readonly MbEvent<float> _tickEvent = new MbEvent<float>();
        public static MbEvent<float> TickEvent => _tickEvent;
        private static readonly MbEvent _hourlyTickEvent = new MbEvent();
        public static MbEvent HourlyTickEvent => _hourlyTickEvent;
        private static readonly MbEvent<MobileParty> _dailyTickPartyEvent = new MbEvent<MobileParty>();
        public static MbEvent<MobileParty> DailyTickPartyEvent => _dailyTickPartyEvent;
        private static readonly MbEvent<Settlement> _dailyTickSettlementEvent = new MbEvent<Settlement>();
        public static MbEvent<Settlement> DailyTickSettlementEvent => _dailyTickSettlementEvent;
        private static readonly MbEvent<CampaignGameStarter> _onGameLoadedEvent = new MbEvent<CampaignGameStarter>();
        public static MbEvent<CampaignGameStarter> OnGameLoadedEvent => _onGameLoadedEvent;
        private static readonly MbEvent<CampaignGameStarter> _onNewGameCreatedEvent = new MbEvent<CampaignGameStarter>();
        public static MbEvent<CampaignGameStarter> OnNewGameCreatedEvent => _onNewGameCreatedEvent;
        private static readonly MbEvent<CampaignGameStarter> _onSessionLaunchedEvent = new MbEvent<CampaignGameStarter>();
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => _onSessionLaunchedEvent;
        private static readonly MbEvent _onCharacterCreationIsOverEvent = new MbEvent();
        public static MbEvent OnCharacterCreationIsOverEvent => _onCharacterCreationIsOverEvent;
        private static readonly MbEvent _onBeforeSaveEvent = new MbEvent();
        public static MbEvent OnBeforeSaveEvent => _onBeforeSaveEvent;
        private static readonly MbEvent<bool, string> _onSaveOverEvent = new MbEvent<bool, string>();
        public static MbEvent<bool, string> OnSaveOverEvent => _onSaveOverEvent;
        private static readonly MbEvent<MobileParty, Settlement, Hero> _beforeSettlementEnteredEvent = new MbEvent<MobileParty, Settlement, Hero>();
        public static MbEvent<MobileParty, Settlement, Hero> BeforeSettlementEnteredEvent => _beforeSettlementEnteredEvent;
        private static readonly MbEvent<MobileParty, Settlement, Hero> _settlementEntered = new MbEvent<MobileParty, Settlement, Hero>();
        public static MbEvent<MobileParty, Settlement, Hero> SettlementEntered => _settlementEntered;
        private static readonly MbEvent<MobileParty, Settlement> _onSettlementLeftEvent = new MbEvent<MobileParty, Settlement>();
        public static MbEvent<MobileParty, Settlement> OnSettlementLeftEvent => _onSettlementLeftEvent;
        private static readonly MbEvent<MobileParty> _mobilePartyCreated = new MbEvent<MobileParty>();
        public static MbEvent<MobileParty> MobilePartyCreated => _mobilePartyCreated;
        private static readonly MbEvent<MobileParty, PartyBase> _mobilePartyDestroyed = new MbEvent<MobileParty, PartyBase>();
        public static MbEvent<MobileParty, PartyBase> MobilePartyDestroyed => _mobilePartyDestroyed;
        private static readonly MbEvent<MapEvent, PartyBase, PartyBase> _mapEventStarted = new MbEvent<MapEvent, PartyBase, PartyBase>();
        public static MbEvent<MapEvent, PartyBase, PartyBase> MapEventStarted => _mapEventStarted;
        private static readonly MbEvent<MapEvent> _mapEventEnded = new MbEvent<MapEvent>();
        public static MbEvent<MapEvent> MapEventEnded => _mapEventEnded;
        private static readonly MbEvent<IFaction, IFaction, DeclareWarAction.DeclareWarDetail> _warDeclared = new MbEvent<IFaction, IFaction, DeclareWarAction.DeclareWarDetail>();
        public static MbEvent<IFaction, IFaction, DeclareWarAction.DeclareWarDetail> WarDeclared => _warDeclared;
        private static readonly MbEvent<IFaction, IFaction, MakePeaceAction.MakePeaceDetail> _makePeace = new MbEvent<IFaction, IFaction, MakePeaceAction.MakePeaceDetail>();
        public static MbEvent<IFaction, IFaction, MakePeaceAction.MakePeaceDetail> MakePeace => _makePeace;
        private static readonly MbEvent<Clan, Kingdom, Kingdom, ChangeKingdomAction.ChangeKingdomActionDetail, bool> _onClanChangedKingdomEvent = new MbEvent<Clan, Kingdom, Kingdom, ChangeKingdomAction.ChangeKingdomActionDetail, bool>();
        public static MbEvent<Clan, Kingdom, Kingdom, ChangeKingdomAction.ChangeKingdomActionDetail, bool> OnClanChangedKingdomEvent => _onClanChangedKingdomEvent;
        private static readonly MbEvent<Kingdom> _kingdomCreatedEvent = new MbEvent<Kingdom>();
        public static MbEvent<Kingdom> KingdomCreatedEvent => _kingdomCreatedEvent;
        private static readonly MbEvent<Kingdom> _kingdomDestroyedEvent = new MbEvent<Kingdom>();
        public static MbEvent<Kingdom> KingdomDestroyedEvent => _kingdomDestroyedEvent;
        private static readonly MbEvent<Kingdom, Clan> _rulingClanChanged = new MbEvent<Kingdom, Clan>();
        public static MbEvent<Kingdom, Clan> RulingClanChanged => _rulingClanChanged;
        private static readonly MbEvent<KingdomDecision, DecisionOutcome, bool> _kingdomDecisionConcluded = new MbEvent<KingdomDecision, DecisionOutcome, bool>();
        public static MbEvent<KingdomDecision, DecisionOutcome, bool> KingdomDecisionConcluded => _kingdomDecisionConcluded;
        private static readonly MbEvent<Clan, StartMercenaryServiceAction.StartMercenaryServiceActionDetails> _onMercenaryServiceStartedEvent = new MbEvent<Clan, StartMercenaryServiceAction.StartMercenaryServiceActionDetails>();
        public static MbEvent<Clan, StartMercenaryServiceAction.StartMercenaryServiceActionDetails> OnMercenaryServiceStartedEvent => _onMercenaryServiceStartedEvent;
        private static readonly MbEvent<Clan, EndMercenaryServiceAction.EndMercenaryServiceActionDetails> _onMercenaryServiceEndedEvent = new MbEvent<Clan, EndMercenaryServiceAction.EndMercenaryServiceActionDetails>();
        public static MbEvent<Clan, EndMercenaryServiceAction.EndMercenaryServiceActionDetails> OnMercenaryServiceEndedEvent => _onMercenaryServiceEndedEvent;
        private static readonly MbEvent<Settlement, bool, Hero, Hero, Hero, ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail> _onSettlementOwnerChangedEvent = new MbEvent<Settlement, bool, Hero, Hero, Hero, ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail>();
        public static MbEvent<Settlement, bool, Hero, Hero, Hero, ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail> OnSettlementOwnerChangedEvent => _onSettlementOwnerChangedEvent;
        private static readonly MbEvent<Workshop, Hero> _workshopOwnerChangedEvent = new MbEvent<Workshop, Hero>();
        public static MbEvent<Workshop, Hero> WorkshopOwnerChangedEvent => _workshopOwnerChangedEvent;
        private static readonly MbEvent<Workshop> _workshopTypeChangedEvent = new MbEvent<Workshop>();
        public static MbEvent<Workshop> WorkshopTypeChangedEvent => _workshopTypeChangedEvent;
        private static readonly MbEvent<Settlement> _onHideoutDeactivatedEvent = new MbEvent<Settlement>();
        public static MbEvent<Settlement> OnHideoutDeactivatedEvent => _onHideoutDeactivatedEvent;
        private static readonly MbEvent<IssueBase> _onNewIssueCreatedEvent = new MbEvent<IssueBase>();
        public static MbEvent<IssueBase> OnNewIssueCreatedEvent => _onNewIssueCreatedEvent;
        private static readonly MbEvent<IssueBase, IssueBase.IssueUpdateDetails, Hero> _onIssueUpdatedEvent = new MbEvent<IssueBase, IssueBase.IssueUpdateDetails, Hero>();
        public static MbEvent<IssueBase, IssueBase.IssueUpdateDetails, Hero> OnIssueUpdatedEvent => _onIssueUpdatedEvent;
        private static readonly MbEvent<ItemObject, ItemModifier, bool> _onNewItemCraftedEvent = new MbEvent<ItemObject, ItemModifier, bool>();
        public static MbEvent<ItemObject, ItemModifier, bool> OnNewItemCraftedEvent => _onNewItemCraftedEvent;
        private static readonly MbEvent<PartyBase, ItemRoster> _onCollectLootsItemsEvent = new MbEvent<PartyBase, ItemRoster>();
        public static MbEvent<PartyBase, ItemRoster> OnCollectLootsItemsEvent => _onCollectLootsItemsEvent;
        private static readonly MbEvent<MobileParty, TroopRoster> _onTroopsDesertedEvent = new MbEvent<MobileParty, TroopRoster>();
        public static MbEvent<MobileParty, TroopRoster> OnTroopsDesertedEvent => _onTroopsDesertedEvent;
        private static readonly MbEvent<Siege.SiegeEvent> _onSiegeEventStartedEvent = new MbEvent<Siege.SiegeEvent>();
        public static MbEvent<Siege.SiegeEvent> OnSiegeEventStartedEvent => _onSiegeEventStartedEvent;
        private static readonly MbEvent<Siege.SiegeEvent> _onSiegeEventEndedEvent = new MbEvent<Siege.SiegeEvent>();
        public static MbEvent<Siege.SiegeEvent> OnSiegeEventEndedEvent => _onSiegeEventEndedEvent;
    }

    /// <summary>Raises the campaign events: the stand-in's own code and the launcher call it.</summary>
    public class CampaignEventDispatcher
    {
        public static CampaignEventDispatcher Instance { get; set; } = new CampaignEventDispatcher();

        public virtual void OnTick(float dt)
        {
            CampaignEvents.TickEvent.Invoke(dt);
        }

        public virtual void HourlyTick()
        {
            CampaignEvents.HourlyTickEvent.Invoke();
        }

        public virtual void DailyTickParty(MobileParty mobileParty)
        {
            CampaignEvents.DailyTickPartyEvent.Invoke(mobileParty);
        }

        public virtual void DailyTickSettlement(Settlement settlement)
        {
            CampaignEvents.DailyTickSettlementEvent.Invoke(settlement);
        }

        public virtual void OnGameLoaded(CampaignGameStarter campaignGameStarter)
        {
            CampaignEvents.OnGameLoadedEvent.Invoke(campaignGameStarter);
        }

        public virtual void OnNewGameCreated(CampaignGameStarter campaignGameStarter)
        {
            CampaignEvents.OnNewGameCreatedEvent.Invoke(campaignGameStarter);
        }

        public virtual void OnSessionLaunched(CampaignGameStarter campaignGameStarter)
        {
            CampaignEvents.OnSessionLaunchedEvent.Invoke(campaignGameStarter);
        }

        public virtual void OnCharacterCreationIsOver()
        {
            CampaignEvents.OnCharacterCreationIsOverEvent.Invoke();
        }

        public virtual void OnBeforeSave()
        {
            CampaignEvents.OnBeforeSaveEvent.Invoke();
        }

        public virtual void OnSaveOver(bool isSuccessful, string newSaveGameName)
        {
            CampaignEvents.OnSaveOverEvent.Invoke(isSuccessful, newSaveGameName);
        }

        public virtual void BeforeSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            CampaignEvents.BeforeSettlementEnteredEvent.Invoke(mobileParty, settlement, hero);
        }

        public virtual void OnSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            CampaignEvents.SettlementEntered.Invoke(mobileParty, settlement, hero);
        }

        public virtual void OnSettlementLeft(MobileParty mobileParty, Settlement settlement)
        {
            CampaignEvents.OnSettlementLeftEvent.Invoke(mobileParty, settlement);
        }

        public virtual void OnMobilePartyCreated(MobileParty party)
        {
            CampaignEvents.MobilePartyCreated.Invoke(party);
        }

        public virtual void OnMobilePartyDestroyed(MobileParty mobileParty, PartyBase destroyerParty)
        {
            CampaignEvents.MobilePartyDestroyed.Invoke(mobileParty, destroyerParty);
        }

        public virtual void OnHideoutDeactivated(Settlement hideout)
        {
            CampaignEvents.OnHideoutDeactivatedEvent.Invoke(hideout);
        }

        public virtual void OnMapEventStarted(MapEvent mapEvent, PartyBase attackerParty, PartyBase defenderParty)
        {
            CampaignEvents.MapEventStarted.Invoke(mapEvent, attackerParty, defenderParty);
        }

        public virtual void OnMapEventEnded(MapEvent mapEvent)
        {
            CampaignEvents.MapEventEnded.Invoke(mapEvent);
        }

        public virtual void OnWarDeclared(IFaction faction1, IFaction faction2, DeclareWarAction.DeclareWarDetail declareWarDetail)
        {
            CampaignEvents.WarDeclared.Invoke(faction1, faction2, declareWarDetail);
        }

        public virtual void OnMakePeace(IFaction side1Faction, IFaction side2Faction, MakePeaceAction.MakePeaceDetail detail)
        {
            CampaignEvents.MakePeace.Invoke(side1Faction, side2Faction, detail);
        }

        public virtual void OnClanChangedKingdom(Clan clan, Kingdom oldKingdom, Kingdom newKingdom, ChangeKingdomAction.ChangeKingdomActionDetail detail, bool showNotification)
        {
            CampaignEvents.OnClanChangedKingdomEvent.Invoke(clan, oldKingdom, newKingdom, detail, showNotification);
        }

        public virtual void OnRulingClanChanged(Kingdom kingdom, Clan newRulingClan)
        {
            CampaignEvents.RulingClanChanged.Invoke(kingdom, newRulingClan);
        }

        public virtual void OnMercenaryServiceStarted(Clan mercenaryClan, StartMercenaryServiceAction.StartMercenaryServiceActionDetails details)
        {
            CampaignEvents.OnMercenaryServiceStartedEvent.Invoke(mercenaryClan, details);
        }

        public virtual void OnMercenaryServiceEnded(Clan mercenaryClan, EndMercenaryServiceAction.EndMercenaryServiceActionDetails details)
        {
            CampaignEvents.OnMercenaryServiceEndedEvent.Invoke(mercenaryClan, details);
        }

        public virtual void OnSettlementOwnerChanged(Settlement settlement, bool openToClaim, Hero newOwner, Hero oldOwner, Hero capturerHero, ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail)
        {
            CampaignEvents.OnSettlementOwnerChangedEvent.Invoke(settlement, openToClaim, newOwner, oldOwner, capturerHero, detail);
        }

        public virtual void OnWorkshopOwnerChanged(Workshop workshop, Hero oldOwner)
        {
            CampaignEvents.WorkshopOwnerChangedEvent.Invoke(workshop, oldOwner);
        }

        public virtual void OnWorkshopTypeChanged(Workshop workshop)
        {
            CampaignEvents.WorkshopTypeChangedEvent.Invoke(workshop);
        }

        public virtual void OnNewIssueCreated(IssueBase issue)
        {
            CampaignEvents.OnNewIssueCreatedEvent.Invoke(issue);
        }

        public virtual void OnIssueUpdated(IssueBase issue, IssueBase.IssueUpdateDetails details, Hero issueSolver)
        {
            CampaignEvents.OnIssueUpdatedEvent.Invoke(issue, details, issueSolver);
        }

        public virtual void OnSiegeEventStarted(Siege.SiegeEvent siegeEvent)
        {
            CampaignEvents.OnSiegeEventStartedEvent.Invoke(siegeEvent);
        }

        public virtual void OnSiegeEventEnded(Siege.SiegeEvent siegeEvent)
        {
            CampaignEvents.OnSiegeEventEndedEvent.Invoke(siegeEvent);
        }
    }
}
