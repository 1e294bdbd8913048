// Stand-in for the game's API: the party of a mobile party or a settlement, armies and encounters.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Party
{
    /// <summary>The rosters and battle state that a mobile party and a settlement both have.</summary>
    public class PartyBase : IInteractablePoint
    {
        public static PartyBase MainParty => MobileParty.MainParty?.Party;

        private MapEventSide _mapEventSide;

        public PartyBase(MobileParty mobileParty)
        {
            MobileParty = mobileParty;
            MemberRoster = new TroopRoster(this);
            PrisonRoster = new TroopRoster(this, true);
            ItemRoster = new ItemRoster();
        }

        public PartyBase(Settlement settlement)
        {
            Settlement = settlement;
            MemberRoster = new TroopRoster(this);
            PrisonRoster = new TroopRoster(this, true);
            ItemRoster = new ItemRoster();
        }

        public MobileParty MobileParty { get; private set; }
        public Settlement Settlement { get; private set; }
        public bool IsMobile => MobileParty != null;
        public bool IsSettlement => Settlement != null;
        public string Id => MobileParty?.StringId ?? Settlement?.StringId;
        public TextObject Name => MobileParty?.Name ?? Settlement?.Name ?? new TextObject("");
        public override string ToString() => Id ?? "";

        public TroopRoster MemberRoster { get; private set; }
        public TroopRoster PrisonRoster { get; private set; }
        public ItemRoster ItemRoster { get; private set; }

        public bool IsActive => MobileParty?.IsActive ?? Settlement != null;
        public Hero LeaderHero => MobileParty?.LeaderHero ?? Settlement?.OwnerClan?.Leader;
        public Hero Owner => MobileParty?.Owner ?? Settlement?.Owner;
        public IFaction MapFaction => MobileParty?.MapFaction ?? Settlement?.MapFaction;
        public CultureObject Culture => LeaderHero?.Culture ?? Settlement?.Culture ?? MobileParty?.ActualClan?.Culture;
        public Banner Banner => CustomBanner ?? LeaderHero?.ClanBanner ?? MapFaction?.Banner;
        public CampaignVec2 Position
        {
            get => MobileParty?.Position ?? Settlement?.Position ?? CampaignVec2.Zero;
            set
            {
                if (MobileParty != null) MobileParty.Position = value;
                else if (Settlement != null) Settlement.Position = value;
            }
        }

        public int NumberOfAllMembers => MemberRoster.TotalManCount;
        public int NumberOfHealthyMembers => MemberRoster.TotalHealthyCount;
        public int PartySizeLimit { get; set; } = 100;
        public int PrisonerSizeLimit { get; set; } = 20;

        public MapEventSide MapEventSide
        {
            get => _mapEventSide;
            set
            {
                if (_mapEventSide == value) return;
                _mapEventSide?.RemovePartyInternal(this);
                _mapEventSide = value;
                _mapEventSide?.AddPartyInternal(this);
                // the parties of an army attached to its leader go into (and out of) the battle with it
                foreach (MobileParty attached in MobileParty?.AttachedParties.ToList() ?? new List<MobileParty>()) attached.Party.MapEventSide = value;
            }
        }

        public MapEvent MapEvent => _mapEventSide?.MapEvent;
        public BattleSideEnum Side => _mapEventSide?.MissionSide ?? BattleSideEnum.None;
        public BattleSideEnum OpponentSide => Side == BattleSideEnum.Attacker ? BattleSideEnum.Defender : Side == BattleSideEnum.Defender ? BattleSideEnum.Attacker : BattleSideEnum.None;

        public bool CanPartyInteract(MobileParty mobileParty, float dt) => mobileParty != null && mobileParty != MobileParty && IsActive;

        public CampaignVec2 GetInteractionPosition(MobileParty interactingParty) => Settlement?.GatePosition ?? Position;

        /// <summary>A party engages this one: a settlement or party encounter starts.</summary>
        public void OnPartyInteraction(MobileParty engagingParty)
        {
            if (engagingParty == null) return;
            if (Settlement != null) Settlement.OnPartyInteractionInternal(engagingParty);
            else EncounterManager.StartPartyEncounter(engagingParty.Party, this);
        }

        public void SetVisualAsDirty() { }
        public void SetLevelMaskIsDirty() { }

        public Banner CustomBanner { get; private set; }
        public void SetCustomBanner(Banner banner) { CustomBanner = banner; }

        public void AddMember(CharacterObject element, int numberToAdd, int numberToAddWounded = 0) =>
            MemberRoster.AddToCounts(element, numberToAdd, false, numberToAddWounded);
    }

    /// <summary>An army: a leader party with the parties that follow it.</summary>
    public class Army
    {
        public enum ArmyTypes
        {
            Besieger,
            Defender,
            Patrolling,
        }

        private readonly List<MobileParty> _parties = new List<MobileParty>();
        private MBCampaignEvent _hourlyTickEvent;
        private MBCampaignEvent _tickEvent;

        public Army(Kingdom kingdom, MobileParty leaderParty, ArmyTypes armyType)
        {
            Kingdom = kingdom;
            LeaderParty = leaderParty;
            ArmyType = armyType;
            _hourlyTickEvent = new MBCampaignEvent(1f);
            _tickEvent = new MBCampaignEvent(0.1f);
            kingdom?.AddArmyInternal(this);
            if (leaderParty != null) leaderParty.Army = this;
        }

        public Kingdom Kingdom { get; set; }
        public MobileParty LeaderParty { get; private set; }
        public ArmyTypes ArmyType { get; set; }
        public IMapPoint AiBehaviorObject { get; set; }
        public float Morale => _parties.Count == 0 ? 0f : _parties.Average(p => p.Morale);
        public TextObject Name => new TextObject((LeaderParty?.LeaderHero?.Name?.ToString() ?? "") + "'s Army");

        public MBReadOnlyList<MobileParty> Parties => new MBReadOnlyList<MobileParty>(_parties);
        public int TotalManCount => _parties.Sum(p => p.MemberRoster.TotalManCount);

        internal void OnAddPartyInternal(MobileParty mobileParty)
        {
            if (!_parties.Contains(mobileParty)) _parties.Add(mobileParty);
        }

        internal void OnRemovePartyInternal(MobileParty mobileParty)
        {
            _parties.Remove(mobileParty);
            if (mobileParty == LeaderParty || _parties.Count == 0) DisbandArmy();
        }

        /// <summary>Attaches the party to the army leader: it moves with the leader from then on.</summary>
        public void AddPartyToMergedParties(MobileParty mobileParty)
        {
            if (mobileParty == null) return;
            mobileParty.Army = this;
            if (mobileParty != LeaderParty) mobileParty.AttachedTo = LeaderParty;
        }

        /// <summary>The army's objective is reached: it stops pursuing it.</summary>
        public void FinishArmyObjective()
        {
            AiBehaviorObject = null;
            LeaderParty?.SetMoveModeHold();
        }

        public void DisbandArmy()
        {
            foreach (MobileParty party in _parties.ToList())
            {
                _parties.Remove(party);
                party.AttachedTo = null;
                if (party.Army == this) party.Army = null;
            }
            Kingdom?.RemoveArmyInternal(this);
            _hourlyTickEvent?.DeletePeriodicEvent();
            _tickEvent?.DeletePeriodicEvent();
        }
    }

    /// <summary>Starts encounters between parties and with settlements.</summary>
    public static class EncounterManager
    {
        /// <summary>An encounter with the main party starts the player encounter; two other parties
        /// at war start a battle.</summary>
        public static void StartPartyEncounter(PartyBase attackerParty, PartyBase defenderParty)
        {
            if (attackerParty == null || defenderParty == null) return;
            if (attackerParty == PartyBase.MainParty || defenderParty == PartyBase.MainParty)
            {
                PlayerEncounter.Start();
                PlayerEncounter.Current.Init(attackerParty, defenderParty);
            }
            else if (FactionManager.IsAtWarAgainstFaction(attackerParty.MapFaction, defenderParty.MapFaction))
            {
                StartBattleAction.Apply(attackerParty, defenderParty);
            }
        }

        /// <summary>The main party meets the settlement in a player encounter; another party enters it.</summary>
        public static void StartSettlementEncounter(MobileParty attackerParty, Settlement settlement)
        {
            if (attackerParty == null || settlement == null) return;
            if (attackerParty == MobileParty.MainParty)
            {
                PlayerEncounter.Start();
                PlayerEncounter.Current.Init(attackerParty.Party, settlement.Party, settlement);
            }
            else
            {
                EnterSettlementAction.ApplyForParty(attackerParty, settlement);
            }
        }

        /// <summary>The party's encounter once it has moved this tick: at the settlement or party its move
        /// order aims at, it stops there and the encounter starts.</summary>
        public static void HandleEncounterForMobileParty(MobileParty mobileParty, float dt)
        {
            if (mobileParty == null || !mobileParty.IsActive || mobileParty.MapEvent != null || mobileParty.CurrentSettlement != null) return;
            Settlement settlement = mobileParty.DefaultBehavior == AiBehavior.GoToSettlement ? mobileParty.TargetSettlement : null;
            MobileParty target = mobileParty.DefaultBehavior == AiBehavior.EngageParty ? mobileParty.TargetParty : null;
            CampaignVec2 aim = settlement?.GatePosition ?? target?.Position ?? mobileParty.TargetPosition;
            if (mobileParty.Position.Distance(aim) > 0.01f || target?.IsActive == false) return;
            if (settlement == null && target == null && mobileParty.DefaultBehavior != AiBehavior.GoToPoint) return;
            if (settlement != null) StartSettlementEncounter(mobileParty, settlement);
            else if (target != null) StartPartyEncounter(mobileParty.Party, target.Party);
            mobileParty.SetMoveModeHold();
        }
    }
}
