// Stand-in for the game's API: the components that make a mobile party a lord's party, a caravan, a
// bandit party, a villager party, a militia, a garrison or a patrol, and their factories.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    /// <summary>What a mobile party is: its owner, leader, name and home.</summary>
    public abstract class PartyComponent
    {
        private Hero _leader;

        public MobileParty MobileParty { get; private set; }
        public PartyBase Party => MobileParty?.Party;
        public virtual Hero PartyOwner => null;
        public virtual TextObject Name => new TextObject(MobileParty?.StringId ?? "");
        public virtual Settlement HomeSettlement => null;
        public virtual Banner GetDefaultComponentBanner() => PartyOwner?.ClanBanner;
        public virtual Hero Leader => _leader;

        /// <summary>Keeps the new leader; a component that holds its leader elsewhere overrides it.</summary>
        protected virtual void SetLeader(Hero leader) { _leader = leader; }

        /// <summary>Binds the component to its party.</summary>
        protected void Initialize(MobileParty party)
        {
            MobileParty = party;
            OnInitialize();
        }

        internal void InitializeInternal(MobileParty party) => Initialize(party);

        protected virtual void OnInitialize() { }

        /// <summary>The hero leads the party: he joins it at the head of its roster.</summary>
        public void ChangePartyLeader(Hero newLeader)
        {
            Hero old = Leader;
            SetLeader(newLeader);
            if (newLeader != null && MobileParty != null)
            {
                if (!MobileParty.MemberRoster.Contains(newLeader.CharacterObject))
                    MobileParty.MemberRoster.AddToCounts(newLeader.CharacterObject, 1, true);
                newLeader.PartyBelongedTo = MobileParty;
            }
            if (old != null && old != newLeader && old.PartyBelongedTo == MobileParty && !MobileParty.MemberRoster.Contains(old.CharacterObject))
                old.PartyBelongedTo = null;
        }

        /// <summary>Fills the party's roster from a template, the smallest count of each stack.</summary>
        internal static void FillFromTemplate(MobileParty party, PartyTemplateObject template)
        {
            if (party == null || template == null) return;
            foreach (PartyTemplateStack stack in template.Stacks)
                if (stack.Character != null && stack.MinValue > 0)
                    party.MemberRoster.AddToCounts(stack.Character, stack.MinValue);
        }

        internal static MobileParty Spawn(string stringId, PartyComponent component, CampaignVec2 position, Hero leader, PartyTemplateObject template, Clan clan)
        {
            return MobileParty.CreateParty(stringId, component, party =>
            {
                party.Position = position;
                if (clan != null) party.ActualClan = clan;
                if (leader != null) component.ChangePartyLeader(leader);
                FillFromTemplate(party, template);
            });
        }
    }

    /// <summary>A party that fights for a clan.</summary>
    public abstract class WarPartyComponent : PartyComponent
    {
        public virtual Clan Clan => MobileParty?.ActualClan;
    }

    public class LordPartyComponent : WarPartyComponent
    {
        public class InitializationArgs
        {
            public InitializationArgs(CampaignVec2 position, float spawnRadius, Settlement spawnSettlement)
            {
                Position = position;
                SpawnRadius = spawnRadius;
                SpawnSettlement = spawnSettlement;
            }

            public CampaignVec2 Position { get; private set; }
            public float SpawnRadius { get; private set; }
            public Settlement SpawnSettlement { get; private set; }
        }

        private readonly InitializationArgs _initializationArgs;
        private readonly Hero _partyLeaderAtStart;
        private Hero _leader;

        internal LordPartyComponent(Hero owner, Hero leader, InitializationArgs args)
        {
            Owner = owner;
            _partyLeaderAtStart = leader;
            _initializationArgs = args;
        }

        public Hero Owner { get; private set; }
        public override Hero PartyOwner => Owner;
        public override Hero Leader => _leader;
        protected override void SetLeader(Hero leader) { _leader = leader; }
        public override Clan Clan => Owner?.Clan ?? base.Clan;
        public override TextObject Name => new TextObject((Leader?.Name?.ToString() ?? Owner?.Name?.ToString() ?? "") + "'s Party");
        public override Settlement HomeSettlement => Owner?.HomeSettlement ?? Owner?.Clan?.HomeSettlement;

        protected override void OnInitialize()
        {
            if (_initializationArgs != null) MobileParty.Position = _initializationArgs.Position;
            if (_partyLeaderAtStart != null) ChangePartyLeader(_partyLeaderAtStart);
        }

        /// <summary>The party's id is the base id with "_party_" and the first free number from 1.</summary>
        public static MobileParty CreateLordParty(string stringId, Hero hero, CampaignVec2 position, float spawnRadius, Settlement spawnSettlement, Hero partyLeader)
        {
            var component = new LordPartyComponent(hero, partyLeader, new InitializationArgs(position, spawnRadius, spawnSettlement));
            int number = 1;
            while (Campaign.Current?.MobileParties.Any(p => p.StringId == stringId + "_party_" + number) == true) number++;
            MobileParty party = MobileParty.CreateParty(stringId + "_party_" + number, component, p => p.ActualClan = hero?.Clan);
            if (spawnSettlement != null && position == spawnSettlement.GatePosition && spawnSettlement.IsFortification)
                EnterSettlementAction.ApplyForParty(party, spawnSettlement);
            return party;
        }
    }

    public class CaravanPartyComponent : PartyComponent
    {
        private Hero _owner;

        internal CaravanPartyComponent(Settlement settlement, Hero owner, bool isElite)
        {
            Settlement = settlement;
            _owner = owner;
            IsElite = isElite;
        }

        public Settlement Settlement { get; private set; }
        public Hero Owner => _owner;
        public override Hero PartyOwner => _owner;
        public override Settlement HomeSettlement => Settlement;
        public bool IsElite { get; private set; }
        public override TextObject Name => new TextObject((Owner?.Name?.ToString() ?? "") + "'s Caravan");

        public static MobileParty CreateCaravanParty(Hero caravanOwner, Settlement spawnSettlement, PartyTemplateObject caravanTemplate = null,
            bool initialSpawn = false, Hero caravanLeader = null, ItemRoster itemRoster = null, bool isElite = false)
        {
            var component = new CaravanPartyComponent(spawnSettlement, caravanOwner, isElite);
            string id = "caravan_" + (caravanOwner?.StringId ?? "none") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MobileParty party = Spawn(id, component, spawnSettlement?.GatePosition ?? CampaignVec2.Zero, caravanLeader, caravanTemplate, caravanOwner?.Clan);
            if (itemRoster != null) foreach (ItemRosterElement element in itemRoster) party.ItemRoster.Add(element);
            return party;
        }

        /// <summary>Gives the caravan a new owner and home.</summary>
        public static void TransferCaravanOwnership(MobileParty caravan, Hero newOwner, Settlement newHome)
        {
            if (!(caravan?.PartyComponent is CaravanPartyComponent component)) return;
            component._owner = newOwner;
            if (newHome != null) component.Settlement = newHome;
            caravan.ActualClan = newOwner?.Clan;
        }
    }

    public class BanditPartyComponent : WarPartyComponent
    {
        internal BanditPartyComponent(Hideout hideout, bool isBossParty)
        {
            Hideout = hideout;
            IsBossParty = isBossParty;
        }

        public Hideout Hideout { get; private set; }
        public bool IsBossParty { get; private set; }
        public override Settlement HomeSettlement => Hideout?.Settlement;
        public override Hero PartyOwner => MobileParty?.ActualClan?.Leader;
        public override TextObject Name => MobileParty?.ActualClan?.Name ?? new TextObject("Bandits");

        public static MobileParty CreateBanditParty(string stringId, Clan clan, Hideout hideout, bool isBossParty, PartyTemplateObject pt, CampaignVec2 position) =>
            Spawn(stringId, new BanditPartyComponent(hideout, isBossParty), position, null, pt, clan);

        public static MobileParty CreateLooterParty(string stringId, Clan clan, Settlement relatedSettlement, bool isBossParty, PartyTemplateObject pt, CampaignVec2 position) =>
            Spawn(stringId, new BanditPartyComponent(relatedSettlement?.Hideout, isBossParty), position, null, pt, clan);
    }

    public class VillagerPartyComponent : PartyComponent
    {
        internal VillagerPartyComponent(Village village) { Village = village; }

        public Village Village { get; private set; }
        public override Hero PartyOwner => Village?.Settlement?.Owner;
        public override Settlement HomeSettlement => Village?.Settlement;
        public override TextObject Name => new TextObject((Village?.Settlement?.Name?.ToString() ?? "") + " Villagers");

        public static MobileParty CreateVillagerParty(string stringId, Village village) =>
            Spawn(stringId, new VillagerPartyComponent(village), village?.Settlement?.GatePosition ?? CampaignVec2.Zero, null, null, village?.Settlement?.OwnerClan);
    }

    public class MilitiaPartyComponent : PartyComponent
    {
        internal MilitiaPartyComponent(Settlement settlement) { Settlement = settlement; }

        public Settlement Settlement { get; private set; }
        public override Hero PartyOwner => Settlement?.Owner;
        public override Settlement HomeSettlement => Settlement;
        public override TextObject Name => new TextObject((Settlement?.Name?.ToString() ?? "") + " Militia");

        public static MobileParty CreateMilitiaParty(string stringId, Settlement settlement)
        {
            MobileParty party = Spawn(stringId, new MilitiaPartyComponent(settlement), settlement?.GatePosition ?? CampaignVec2.Zero, null, null, settlement?.OwnerClan);
            if (settlement != null) party.CurrentSettlement = settlement;
            return party;
        }
    }

    public class GarrisonPartyComponent : PartyComponent
    {
        internal GarrisonPartyComponent(Settlement settlement) { Settlement = settlement; }

        public Settlement Settlement { get; private set; }
        public override Hero PartyOwner => Settlement?.Owner;
        public override Settlement HomeSettlement => Settlement;
        public override TextObject Name => new TextObject((Settlement?.Name?.ToString() ?? "") + " Garrison");

        public static MobileParty CreateGarrisonParty(string stringId, Settlement settlement)
        {
            MobileParty party = Spawn(stringId, new GarrisonPartyComponent(settlement), settlement?.GatePosition ?? CampaignVec2.Zero, null, null, settlement?.OwnerClan);
            if (settlement != null) party.CurrentSettlement = settlement;
            return party;
        }
    }

    public class PatrolPartyComponent : WarPartyComponent
    {
        internal PatrolPartyComponent(Settlement settlement, bool isNaval)
        {
            Settlement = settlement;
            IsNaval = isNaval;
        }

        public Settlement Settlement { get; private set; }
        public override Settlement HomeSettlement => Settlement;
        public override Hero PartyOwner => Settlement?.Owner;
        public bool IsNaval { get; private set; }
        public override TextObject Name => new TextObject((Settlement?.Name?.ToString() ?? "") + " Patrol");

        public static MobileParty CreatePatrolParty(string stringId, CampaignVec2 position, float spawnRadius, Settlement homeSettlement, PartyTemplateObject template) =>
            Spawn(stringId, new PatrolPartyComponent(homeSettlement, false), position, null, template, homeSettlement?.OwnerClan);
    }
}
