// Stand-in for the game's API: the helpers over parties, settlements, factions, relations and the
// party and inventory screens.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace Helpers
{
    public static class ChangeRelationAction
    {
        public static void ApplyRelationChangeBetweenHeroes(Hero hero, Hero gainedRelationWith, int relationChange, bool showQuickNotification = true)
        {
            if (hero == null || gainedRelationWith == null) return;
            hero.SetPersonalRelation(gainedRelationWith, Math.Max(-100, Math.Min(100, hero.GetRelation(gainedRelationWith) + relationChange)));
        }
    }

    public static class MakeHeroFugitiveAction
    {
        /// <summary>The hero leaves his party and settlement and becomes a fugitive.</summary>
        public static void Apply(Hero fugitive, bool showNotification = false)
        {
            if (fugitive == null || !fugitive.IsAlive) return;
            MobileParty party = fugitive.PartyBelongedTo;
            if (party != null && fugitive.CharacterObject != null)
            {
                if (party.LeaderHero == fugitive) party.PartyComponent?.ChangePartyLeader(null);
                party.MemberRoster.AddToCounts(fugitive.CharacterObject, -1);
            }
            fugitive.PartyBelongedTo = null;
            fugitive.CurrentSettlement?.RemoveHeroWithoutParty(fugitive);
            fugitive.ChangeState(Hero.CharacterStates.Fugitive);
        }
    }

    public static class FactionHelper
    {
        /// <summary>The hero's party stops its hostile acts (battles, raids, sieges) against the faction.</summary>
        public static void FinishAllRelatedHostileActionsOfNobleToFaction(Hero noble, IFaction faction)
        {
            MobileParty party = noble?.PartyBelongedTo;
            if (party == null || faction == null) return;
            if (party.BesiegerCamp != null && party.BesiegedSettlement?.MapFaction == faction.MapFaction) party.BesiegerCamp = null;
            if (party.MapEvent != null && party.MapEvent.InvolvedParties.Any(p => p.MapFaction == faction.MapFaction)) party.MapEventSide = null;
            if (party.TargetSettlement?.MapFaction == faction.MapFaction || party.TargetParty?.MapFaction == faction.MapFaction) party.SetMoveModeHold();
        }
    }

    public static class EquipmentHelper
    {
        /// <summary>The hero's battle or civilian equipment takes the items of the given equipment.</summary>
        public static void AssignHeroEquipmentFromEquipment(Hero hero, Equipment equipment)
        {
            if (hero == null || equipment == null) return;
            Equipment target = equipment.Type == Equipment.EquipmentType.Civilian ? hero.CivilianEquipment : hero.BattleEquipment;
            if (target == null) return;
            for (int i = 0; i < Equipment.SlotCount; i++) target[i] = equipment[i];
        }
    }

    public static class CaravanHelper
    {
        /// <summary>A caravan template of the culture, elite or not, for land or sea.</summary>
        public static PartyTemplateObject GetRandomCaravanTemplate(CultureObject culture, bool isElite, bool isLand)
        {
            if (culture == null) return null;
            var templates = (isElite ? culture.EliteCaravanPartyTemplates : culture.CaravanPartyTemplates)
                .Where(t => t != null && t.ShipHulls.Any() != isLand).ToList();
            return templates.Count == 0 ? null : templates[MBRandom.RandomInt(templates.Count)];
        }
    }

    public static class SettlementHelper
    {
        /// <summary>The daily change of the town's garrison; no recruiting is simulated.</summary>
        public static ExplainedNumber GetGarrisonChangeExplainedNumber(Town town, bool includeDescriptions = false) => new ExplainedNumber(0f, includeDescriptions);
    }

    public static class MobilePartyHelper
    {
        /// <summary>The party's healthy troops, heroes first (the leader foremost when asked), strongest tier next, up to the count.</summary>
        public static TroopRoster GetStrongestAndPriorTroops(MobileParty mobileParty, int maxTroopCount, bool includePlayer)
        {
            if (mobileParty == null) return TroopRoster.CreateDummyTroopRoster();
            FlattenedTroopRoster flattened = mobileParty.MemberRoster.ToFlattenedRoster();
            flattened.RemoveIf(e => e.IsWounded);
            return GetStrongestAndPriorTroops(flattened, maxTroopCount, includePlayer);
        }

        public static TroopRoster GetStrongestAndPriorTroops(FlattenedTroopRoster roster, int maxTroopCount, bool includePlayer)
        {
            TroopRoster result = TroopRoster.CreateDummyTroopRoster();
            if (roster == null) return result;
            IEnumerable<FlattenedTroopRosterElement> ordered = roster
                .Where(e => e.Troop != null && (includePlayer || !e.Troop.IsPlayerCharacter))
                .OrderByDescending(e => e.Troop.IsPlayerCharacter)
                .ThenByDescending(e => e.Troop.IsHero)
                .ThenByDescending(e => e.Troop.Tier)
                .ThenByDescending(e => e.Troop.Level)
                .Take(Math.Max(0, maxTroopCount));
            foreach (FlattenedTroopRosterElement e in ordered) result.AddToCounts(e.Troop, 1, false, e.IsWounded ? 1 : 0);
            return result;
        }

        /// <summary>A new party of the clan led by the hero, at his settlement or the clan's home.</summary>
        public static MobileParty CreateNewClanMobileParty(Hero hero, Clan clan)
        {
            if (hero == null) return null;
            Settlement spawn = hero.CurrentSettlement ?? hero.HomeSettlement ?? clan?.HomeSettlement;
            CampaignVec2 position = spawn?.GatePosition ?? MobileParty.MainParty?.Position ?? CampaignVec2.Zero;
            return LordPartyComponent.CreateLordParty(hero.CharacterObject?.StringId ?? hero.StringId, hero, position, 0f, spawn, hero);
        }

        /// <summary>Whether the troop can gain experience, and how much before its next upgrade.</summary>
        public static bool CanTroopGainXp(PartyBase owner, CharacterObject character, out int gainableMaxXp)
        {
            gainableMaxXp = 0;
            if (owner == null || character == null || character.IsHero || character.UpgradeTargets.Length == 0) return false;
            gainableMaxXp = Math.Max(0, 1000 * owner.MemberRoster.GetTroopCount(character) - (owner.MemberRoster.FindIndexOfTroop(character) is int i && i >= 0 ? owner.MemberRoster.GetElementXp(i) : 0));
            return gainableMaxXp > 0;
        }

        /// <summary>Shares the experience among the party's regular troops.</summary>
        public static void PartyAddSharedXp(MobileParty party, float xpToDistribute)
        {
            if (party == null || xpToDistribute <= 0f) return;
            var regulars = party.MemberRoster.GetTroopRoster().Where(e => e.Character != null && !e.Character.IsHero).ToList();
            if (regulars.Count == 0) return;
            int share = (int)(xpToDistribute / regulars.Count);
            foreach (TroopRosterElement e in regulars) party.MemberRoster.AddXpToTroop(e.Character, share);
        }
    }

    /// <summary>Opens and closes the party screen; with no screens, it is a party state on the game's state stack.</summary>
    public static class PartyScreenHelper
    {
        public enum PartyScreenMode
        {
            Normal,
            Shared,
            Loot,
            Ransom,
        }

        public delegate void PartyPresentationDoneButtonDelegate(PartyBase leftOwnerParty, TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster,
            PartyBase rightOwnerParty, TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, bool fromCancel);

        private static PartyPresentationDoneButtonDelegate _onDone;

        public static void OpenScreenAsLoot(TroopRoster leftMemberRoster, TroopRoster leftPrisonerRoster, TextObject leftPartyName, int leftPartySizeLimit,
            PartyPresentationDoneButtonDelegate partyPresentationDoneButtonDelegate = null)
        {
            PartyBase main = PartyBase.MainParty;
            var state = new PartyState
            {
                PartyScreenMode = PartyScreenMode.Loot,
                PartyScreenLogic = new PartyScreenLogic(null, leftMemberRoster, leftPrisonerRoster, main, main?.MemberRoster, main?.PrisonRoster),
            };
            _onDone = partyPresentationDoneButtonDelegate;
            GameStateManager.Current?.PushState(state);
        }

        /// <summary>Closes the party screen and runs its done callback.</summary>
        public static void CloseScreen(bool isForced, bool fromCancel = false)
        {
            GameStateManager manager = GameStateManager.Current;
            if (!(manager?.ActiveState is PartyState state)) return;
            manager.PopState();
            PartyPresentationDoneButtonDelegate onDone = _onDone;
            _onDone = null;
            PartyScreenLogic logic = state.PartyScreenLogic;
            onDone?.Invoke(logic?.LeftOwnerParty, logic?.MemberRosters[0], logic?.PrisonerRosters[0],
                logic?.RightOwnerParty, logic?.MemberRosters[1], logic?.PrisonerRosters[1], fromCancel);
        }
    }

    /// <summary>Opens and closes the inventory screen; with no screens, it is an inventory state on the game's state stack.</summary>
    public static class InventoryScreenHelper
    {
        public enum InventoryMode
        {
            Default,
            Trade,
            Loot,
            Warehouse,
        }

        private static Action _doneLogicExtras;

        /// <summary>Opens the screen with the items on the left to be taken into the main party.</summary>
        public static void OpenScreenAsReceiveItems(ItemRoster items, TextObject leftRosterName, Action doneLogicDelegate = null)
        {
            var state = new InventoryState
            {
                InventoryLogic = new InventoryLogic(InventoryMode.Loot, items, MobileParty.MainParty?.ItemRoster),
            };
            _doneLogicExtras = doneLogicDelegate;
            GameStateManager.Current?.PushState(state);
        }

        /// <summary>Closes the inventory screen; unless cancelled, the left items go to the main party.</summary>
        public static void CloseScreen(bool fromCancel)
        {
            GameStateManager manager = GameStateManager.Current;
            if (!(manager?.ActiveState is InventoryState state)) return;
            manager.PopState();
            Action done = _doneLogicExtras;
            _doneLogicExtras = null;
            if (!fromCancel && state.InventoryLogic != null && state.InventoryLogic.DoneLogic())
            {
                ItemRoster left = state.InventoryLogic.Rosters[0];
                ItemRoster right = state.InventoryLogic.Rosters[1];
                foreach (ItemRosterElement element in left.ToList()) right.Add(element);
                left.Clear();
                done?.Invoke();
            }
        }
    }
}
