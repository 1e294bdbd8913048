// Stand-in for the game's API: the campaign actions. Each does its plain effect on the campaign's
// objects and raises the event the game raises for it.
using System;
using System.Linq;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class ChangeClanInfluenceAction
    {
        public static void Apply(Clan clan, float amount)
        {
            if (clan != null) clan.Influence += amount;
        }
    }

    /// <summary>Moves a clan into, out of or between kingdoms.</summary>
    public static class ChangeKingdomAction
    {
        public enum ChangeKingdomActionDetail
        {
            JoinAsMercenary,
            JoinKingdom,
            JoinKingdomByDefection,
            LeaveKingdom,
            LeaveWithRebellion,
            LeaveAsMercenary,
            LeaveByClanDestruction,
            CreateKingdom,
            LeaveByKingdomDestruction,
        }

        private static void ApplyInternal(Clan clan, Kingdom newKingdom, ChangeKingdomActionDetail detail, int awardMultiplier = 0,
            CampaignTime shouldStayInKingdomUntil = default, bool showNotification = true)
        {
            if (clan == null) return;
            Kingdom oldKingdom = clan.Kingdom;
            bool leaving = detail == ChangeKingdomActionDetail.LeaveKingdom || detail == ChangeKingdomActionDetail.LeaveWithRebellion
                || detail == ChangeKingdomActionDetail.LeaveAsMercenary || detail == ChangeKingdomActionDetail.LeaveByClanDestruction
                || detail == ChangeKingdomActionDetail.LeaveByKingdomDestruction;
            if (clan.IsUnderMercenaryService && (leaving || detail != ChangeKingdomActionDetail.JoinAsMercenary))
                clan.EndMercenaryService(leaving);
            clan.Kingdom = leaving ? null : newKingdom;
            if (detail == ChangeKingdomActionDetail.JoinAsMercenary)
            {
                clan.StartMercenaryService();
                clan.MercenaryAwardMultiplier = awardMultiplier;
            }
            if (detail == ChangeKingdomActionDetail.LeaveWithRebellion && oldKingdom != null)
                FactionManager.DeclareWar(clan, oldKingdom);
            clan.ShouldStayInKingdomUntil = shouldStayInKingdomUntil;
            clan.LastFactionChangeTime = CampaignTime.Now;
            CampaignEventDispatcher.Instance.OnClanChangedKingdom(clan, oldKingdom, leaving ? null : newKingdom, detail, showNotification);
        }

        public static void ApplyByJoinToKingdom(Clan clan, Kingdom newKingdom, CampaignTime shouldStayInKingdomUntil = default, bool showNotification = true) =>
            ApplyInternal(clan, newKingdom, ChangeKingdomActionDetail.JoinKingdom, 0, shouldStayInKingdomUntil, showNotification);

        public static void ApplyByJoinToKingdomByDefection(Clan clan, Kingdom oldKingdom, Kingdom newKingdom, CampaignTime shouldStayInKingdomUntil = default, bool showNotification = true) =>
            ApplyInternal(clan, newKingdom, ChangeKingdomActionDetail.JoinKingdomByDefection, 0, shouldStayInKingdomUntil, showNotification);

        public static void ApplyByJoinFactionAsMercenary(Clan clan, Kingdom newKingdom, CampaignTime shouldStayInKingdomUntil = default, int awardMultiplier = 50, bool showNotification = true) =>
            ApplyInternal(clan, newKingdom, ChangeKingdomActionDetail.JoinAsMercenary, awardMultiplier, shouldStayInKingdomUntil, showNotification);

        public static void ApplyByLeaveKingdom(Clan clan, bool showNotification = true) =>
            ApplyInternal(clan, null, ChangeKingdomActionDetail.LeaveKingdom, 0, default, showNotification);

        public static void ApplyByLeaveWithRebellionAgainstKingdom(Clan clan, bool showNotification = true) =>
            ApplyInternal(clan, null, ChangeKingdomActionDetail.LeaveWithRebellion, 0, default, showNotification);

        public static void ApplyByLeaveKingdomAsMercenary(Clan mercenaryClan, bool showNotification = true) =>
            ApplyInternal(mercenaryClan, null, ChangeKingdomActionDetail.LeaveAsMercenary, 0, default, showNotification);
    }

    /// <summary>Gives a settlement (with its bound villages) to a hero's clan.</summary>
    public static class ChangeOwnerOfSettlementAction
    {
        public enum ChangeOwnerOfSettlementDetail
        {
            Default,
            BySiege,
        }

        private static void ApplyInternal(Settlement settlement, Hero newOwner, Hero capturerHero, ChangeOwnerOfSettlementDetail detail)
        {
            if (settlement == null) return;
            Hero oldOwner = settlement.Owner;
            settlement.OwnerClan = newOwner?.Clan;
            // A governor of another clan leaves the town with its old owner.
            if (settlement.Town?.Governor != null && settlement.Town.Governor.Clan != newOwner?.Clan) settlement.Town.Governor = null;
            foreach (Village village in settlement.BoundVillages)
                village.Settlement.OwnerClan = newOwner?.Clan;
            CampaignEventDispatcher.Instance.OnSettlementOwnerChanged(settlement, false, newOwner, oldOwner, capturerHero, detail);
        }

        public static void ApplyByDefault(Hero hero, Settlement settlement) => ApplyInternal(settlement, hero, null, ChangeOwnerOfSettlementDetail.Default);
        public static void ApplyBySiege(Hero newOwner, Hero capturerHero, Settlement settlement) => ApplyInternal(settlement, newOwner, capturerHero, ChangeOwnerOfSettlementDetail.BySiege);
    }

    public static class ChangeRomanticStateAction
    {
        public static void Apply(Hero person1, Hero person2, Romance.RomanceLevelEnum toWhat)
        {
            Romance.SetRomanticState(person1, person2, toWhat);
        }
    }

    public static class ChangeVillageStateAction
    {
        public static void ApplyBySettingToNormal(Settlement settlement)
        {
            if (settlement?.Village != null) settlement.Village.VillageState = Village.VillageStates.Normal;
        }
    }

    /// <summary>Puts two factions at war and raises WarDeclared.</summary>
    public static class DeclareWarAction
    {
        public enum DeclareWarDetail
        {
            Default,
            CausedByPlayerHostility,
            CausedByKingdomDecision,
            CausedByCrimeRatingChange,
        }

        private static void ApplyInternal(IFaction faction1, IFaction faction2, DeclareWarDetail declareWarDetail)
        {
            if (faction1 == null || faction2 == null || faction1 == faction2) return;
            FactionManager.DeclareWar(faction1, faction2);
            CampaignEventDispatcher.Instance.OnWarDeclared(faction1, faction2, declareWarDetail);
        }

        public static void ApplyByDefault(IFaction faction1, IFaction faction2) => ApplyInternal(faction1, faction2, DeclareWarDetail.Default);
        public static void ApplyByPlayerHostility(IFaction faction1, IFaction faction2) => ApplyInternal(faction1, faction2, DeclareWarDetail.CausedByPlayerHostility);
        public static void ApplyByCrimeRatingChange(IFaction faction1, IFaction faction2) => ApplyInternal(faction1, faction2, DeclareWarDetail.CausedByCrimeRatingChange);
        public static void ApplyByKingdomDecision(IFaction faction1, IFaction faction2) => ApplyInternal(faction1, faction2, DeclareWarDetail.CausedByKingdomDecision);
    }

    /// <summary>Makes peace between two factions and raises MakePeace.</summary>
    public static class MakePeaceAction
    {
        public enum MakePeaceDetail
        {
            Default,
            ByKingdomDecision,
        }

        private static void ApplyInternal(IFaction faction1, IFaction faction2, int dailyTributeFrom1To2, int dailyTributeDuration, MakePeaceDetail detail)
        {
            if (faction1 == null || faction2 == null || faction1 == faction2) return;
            FactionManager.SetNeutral(faction1, faction2);
            faction1.GetStanceWith(faction2)?.SetDailyTribute(faction1, dailyTributeFrom1To2, dailyTributeDuration);
            CampaignEventDispatcher.Instance.OnMakePeace(faction1, faction2, detail);
        }

        public static void Apply(IFaction faction1, IFaction faction2) => ApplyInternal(faction1, faction2, 0, 0, MakePeaceDetail.Default);

        public static void ApplyByKingdomDecision(IFaction faction1, IFaction faction2, int dailyTributeFrom1To2, int dailyTributeDuration) =>
            ApplyInternal(faction1, faction2, dailyTributeFrom1To2, dailyTributeDuration, MakePeaceDetail.ByKingdomDecision);
    }

    /// <summary>Destroys a party: it leaves the map and the campaign's registry.</summary>
    public static class DestroyPartyAction
    {
        private static void ApplyInternal(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            if (destroyedParty == null) return;
            Settlement hideout = destroyedParty.IsBandit && destroyedParty.CurrentSettlement?.Hideout != null ? destroyedParty.CurrentSettlement : null;
            CampaignEventDispatcher.Instance.OnMobilePartyDestroyed(destroyedParty, destroyerParty);
            foreach (TroopRosterElement element in destroyedParty.MemberRoster.GetTroopRoster())
                if (element.Character?.HeroObject != null && element.Character.HeroObject.PartyBelongedTo == destroyedParty)
                    element.Character.HeroObject.PartyBelongedTo = null;
            destroyedParty.RemovePartyInternal();
            // A hideout whose last bandit party is destroyed is deactivated.
            if (hideout != null && !hideout.Hideout.IsInfested) CampaignEventDispatcher.Instance.OnHideoutDeactivated(hideout);
        }

        public static void Apply(PartyBase destroyerParty, MobileParty destroyedParty) => ApplyInternal(destroyerParty, destroyedParty);
    }

    public static class DisbandArmyAction
    {
        public static void ApplyByUnknownReason(Army army) { army?.DisbandArmy(); }
    }

    public static class DisbandPartyAction
    {
        public static void StartDisband(MobileParty disbandParty)
        {
            if (disbandParty != null) disbandParty.IsDisbanding = true;
        }
    }

    public enum EndCaptivityDetail
    {
        Ransom,
        ReleasedAfterPeace,
        ReleasedAfterBattle,
        ReleasedAfterEscape,
        ReleasedByChoice,
        Death,
        ReleasedByCompensation,
    }

    /// <summary>Frees a prisoner hero: he leaves the prison roster and is active again.</summary>
    public static class EndCaptivityAction
    {
        private static void ApplyInternal(Hero prisoner, EndCaptivityDetail detail, Hero facilitatior = null, bool showNotification = true)
        {
            if (prisoner == null) return;
            PartyBase captor = prisoner.PartyBelongedToAsPrisoner;
            if (captor != null && prisoner.CharacterObject != null) captor.PrisonRoster.AddToCounts(prisoner.CharacterObject, -1);
            prisoner.PartyBelongedToAsPrisoner = null;
            if (detail == EndCaptivityDetail.Death) return;
            prisoner.ChangeState(Hero.CharacterStates.Active);
            if (prisoner == Hero.MainHero && MobileParty.MainParty != null && !MobileParty.MainParty.MemberRoster.Contains(prisoner.CharacterObject))
                MobileParty.MainParty.MemberRoster.AddToCounts(prisoner.CharacterObject, 1, true);
        }

        public static void ApplyByReleasedAfterBattle(Hero character) => ApplyInternal(character, EndCaptivityDetail.ReleasedAfterBattle);
        public static void ApplyByPeace(Hero character, Hero facilitator = null) => ApplyInternal(character, EndCaptivityDetail.ReleasedAfterPeace, facilitator);
        public static void ApplyByDeath(Hero character) => ApplyInternal(character, EndCaptivityDetail.Death);
    }

    public static class StartMercenaryServiceAction
    {
        public enum StartMercenaryServiceActionDetails
        {
            ApplyByDefault,
        }

        /// <summary>The clan starts its service of the kingdom.</summary>
        public static void ApplyStart(Clan clan, Kingdom kingdom)
        {
            if (clan == null) return;
            clan.StartMercenaryService();
            CampaignEventDispatcher.Instance.OnMercenaryServiceStarted(clan, StartMercenaryServiceActionDetails.ApplyByDefault);
        }
    }

    public static class EndMercenaryServiceAction
    {
        public enum EndMercenaryServiceActionDetails
        {
            ApplyByDefault,
            ApplyByLeavingKingdom,
        }

        public static void Apply(Clan clan, EndMercenaryServiceActionDetails details)
        {
            if (clan == null) return;
            clan.EndMercenaryService(details == EndMercenaryServiceActionDetails.ApplyByLeavingKingdom);
            CampaignEventDispatcher.Instance.OnMercenaryServiceEnded(clan, details);
        }
    }

    /// <summary>A party enters a settlement: it is inside from then on, and the settlement events are raised.</summary>
    public static class EnterSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty, Settlement settlement)
        {
            if (mobileParty == null || settlement == null) return;
            Hero leader = mobileParty.LeaderHero;
            CampaignEventDispatcher.Instance.BeforeSettlementEntered(mobileParty, settlement, leader);
            mobileParty.CurrentSettlement = settlement;
            mobileParty.Position = settlement.GatePosition; // the party stands at the settlement it entered
            if (leader != null) leader.CurrentSettlement = settlement;
            CampaignEventDispatcher.Instance.OnSettlementEntered(mobileParty, settlement, leader);
        }
    }

    /// <summary>A party leaves its settlement and OnSettlementLeft is raised.</summary>
    public static class LeaveSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty)
        {
            Settlement settlement = mobileParty?.CurrentSettlement;
            if (settlement == null) return;
            mobileParty.CurrentSettlement = null;
            Hero leader = mobileParty.LeaderHero;
            if (leader != null && leader.CurrentSettlement == settlement) leader.CurrentSettlement = null;
            CampaignEventDispatcher.Instance.OnSettlementLeft(mobileParty, settlement);
        }
    }

    public static class GainRenownAction
    {
        public static void Apply(Hero hero, float renownValue, bool doNotNotify = false)
        {
            hero?.Clan?.AddRenown(renownValue, !doNotNotify);
        }
    }

    /// <summary>Moves gold between heroes and settlements; a null giver creates the gold.</summary>
    public static class GiveGoldAction
    {
        public static void ApplyBetweenCharacters(Hero giverHero, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverHero != null) giverHero.Gold = Math.Max(0, giverHero.Gold - amount);
            if (recipientHero != null) recipientHero.Gold = Math.Max(0, recipientHero.Gold + amount);
        }

        public static void ApplyForCharacterToSettlement(Hero giverHero, Settlement settlement, int amount, bool disableNotification = false)
        {
            if (giverHero != null) giverHero.Gold = Math.Max(0, giverHero.Gold - amount);
            if (settlement?.SettlementComponent != null) settlement.SettlementComponent.Gold += amount;
        }

        public static void ApplyForSettlementToCharacter(Settlement giverSettlement, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverSettlement?.SettlementComponent != null) giverSettlement.SettlementComponent.Gold = Math.Max(0, giverSettlement.SettlementComponent.Gold - amount);
            if (recipientHero != null) recipientHero.Gold += amount;
        }
    }

    /// <summary>Kills (or removes) a hero: he leaves his party and is dead from then on.</summary>
    public static class KillCharacterAction
    {
        public enum KillCharacterActionDetail
        {
            None,
            DiedInBattle,
            Lost,
        }

        private static void ApplyInternal(Hero victim, Hero killer, KillCharacterActionDetail actionDetail, bool showNotification)
        {
            if (victim == null || victim.IsDead) return;
            MobileParty party = victim.PartyBelongedTo;
            if (party != null && victim.CharacterObject != null)
            {
                if (party.LeaderHero == victim) party.PartyComponent?.ChangePartyLeader(null);
                party.MemberRoster.AddToCounts(victim.CharacterObject, -1);
            }
            PartyBase captor = victim.PartyBelongedToAsPrisoner;
            if (captor != null && victim.CharacterObject != null) captor.PrisonRoster.AddToCounts(victim.CharacterObject, -1);
            victim.PartyBelongedTo = null;
            victim.PartyBelongedToAsPrisoner = null;
            victim.CurrentSettlement?.RemoveHeroWithoutParty(victim);
            victim.ChangeState(Hero.CharacterStates.Dead);
        }

        public static void ApplyByBattle(Hero victim, Hero killer, bool showNotification = true) => ApplyInternal(victim, killer, KillCharacterActionDetail.DiedInBattle, showNotification);
        public static void ApplyByRemove(Hero victim, bool showNotification = false, bool isForced = true) => ApplyInternal(victim, null, KillCharacterActionDetail.Lost, showNotification);
    }

    /// <summary>Marries two heroes: they become spouses, gain the marriage model's relation, and the second joins the clan the marriage model gives.</summary>
    public static class MarriageAction
    {
        public static void Apply(Hero firstHero, Hero secondHero, bool showNotification = true)
        {
            if (firstHero == null || secondHero == null) return;
            firstHero.Spouse = secondHero;
            secondHero.Spouse = firstHero;
            Romance.SetRomanticState(firstHero, secondHero, Romance.RomanceLevelEnum.Marriage);
            Helpers.ChangeRelationAction.ApplyRelationChangeBetweenHeroes(firstHero, secondHero,
                Campaign.Current?.Models?.MarriageModel?.GetEffectiveRelationIncrease(firstHero, secondHero) ?? 0, false);
            Clan clan = Campaign.Current?.Models?.MarriageModel?.GetClanAfterMarriage(firstHero, secondHero) ?? firstHero.Clan;
            if (clan != null)
            {
                if (firstHero.Clan != clan) firstHero.Clan = clan;
                if (secondHero.Clan != clan) secondHero.Clan = clan;
            }
        }
    }

    /// <summary>Starts battles on the map between parties and with settlements.</summary>
    public static class StartBattleAction
    {
        internal static MapEvent Apply(PartyBase attackerParty, PartyBase defenderParty) =>
            FieldBattleEventComponent.CreateFieldBattleEvent(attackerParty, defenderParty).MapEvent;

        public static void ApplyStartBattle(MobileParty attackerParty, MobileParty defenderParty)
        {
            if (attackerParty == null || defenderParty == null) return;
            Apply(attackerParty.Party, defenderParty.Party);
        }

        public static void ApplyStartRaid(MobileParty attackerParty, Settlement settlement)
        {
            if (attackerParty == null || settlement == null) return;
            RaidEventComponent.CreateRaidEvent(attackerParty.Party, settlement.Party);
            if (settlement.Village != null) settlement.Village.VillageState = Village.VillageStates.BeingRaided;
        }

        /// <summary>The settlement's defenders come out against the besieging party.</summary>
        public static void ApplyStartSallyOut(Settlement settlement, MobileParty defenderParty)
        {
            if (settlement == null || defenderParty == null) return;
            var mapEvent = FieldBattleEventComponent.CreateSallyOut(settlement.Party, defenderParty.Party);
            JoinBesiegers(mapEvent.DefenderSide, defenderParty);
        }

        /// <summary>The besiegers assault the walls of the settlement.</summary>
        public static void ApplyStartAssaultAgainstWalls(MobileParty attackerParty, Settlement settlement)
        {
            if (attackerParty == null || settlement == null) return;
            var mapEvent = FieldBattleEventComponent.CreateSiegeAssault(attackerParty.Party, settlement.Party);
            JoinBesiegers(mapEvent.AttackerSide, attackerParty);
            foreach (PartyBase party in settlement.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege).ToList())
                if (party.MapEvent == null) party.MapEventSide = mapEvent.DefenderSide;
        }

        private static void JoinBesiegers(MapEventSide side, MobileParty party)
        {
            BesiegerCamp camp = party.BesiegerCamp;
            if (camp == null) return;
            foreach (PartyBase besieger in camp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege).ToList())
                if (besieger.MapEvent == null) besieger.MapEventSide = side;
        }
    }

    /// <summary>A party takes a hero prisoner: he leaves his party and joins the captor's prison roster.</summary>
    public static class TakePrisonerAction
    {
        private static void ApplyInternal(PartyBase capturerParty, Hero prisonerCharacter, bool isEventCalled = true)
        {
            if (capturerParty == null || prisonerCharacter?.CharacterObject == null) return;
            MobileParty party = prisonerCharacter.PartyBelongedTo;
            if (party != null)
            {
                if (party.LeaderHero == prisonerCharacter) party.PartyComponent?.ChangePartyLeader(null);
                party.MemberRoster.AddToCounts(prisonerCharacter.CharacterObject, -1);
            }
            prisonerCharacter.PartyBelongedTo = null;
            capturerParty.PrisonRoster.AddToCounts(prisonerCharacter.CharacterObject, 1);
            prisonerCharacter.ChangeState(Hero.CharacterStates.Prisoner);
        }

        public static void Apply(PartyBase capturerParty, Hero prisonerCharacter) => ApplyInternal(capturerParty, prisonerCharacter);
    }
}
