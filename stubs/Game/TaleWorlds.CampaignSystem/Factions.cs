// Stand-in for the game's API: factions (clans and kingdoms) and the stances between them.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>A clan or a kingdom.</summary>
    public interface IFaction
    {
        string StringId { get; }
        TextObject Name { get; }
        TextObject InformalName { get; }
        Hero Leader { get; }
        IFaction MapFaction { get; }
        CultureObject Culture { get; }
        Banner Banner { get; }
        uint Color { get; }
        uint Color2 { get; }
        bool IsEliminated { get; }
        bool IsKingdomFaction { get; }
        bool IsBanditFaction { get; }
        bool IsMinorFaction { get; }
        float CurrentTotalStrength { get; }
        MBReadOnlyList<Settlement> Settlements { get; }
        MBReadOnlyList<Town> Fiefs { get; }
        MBReadOnlyList<Hero> Heroes { get; }
        IEnumerable<IFaction> FactionsAtWarWith { get; }
        StanceLink GetStanceWith(IFaction other);
        bool IsAtWarWith(IFaction other);
    }

    /// <summary>A clan. Create with <see cref="CreateClan"/>, which registers it.</summary>
    public class Clan : MBObjectBase, IFaction
    {
        public static Clan PlayerClan { get; set; }

        public static MBReadOnlyList<Clan> All => Campaign.Current?.Clans ?? new MBReadOnlyList<Clan>();

        public static IEnumerable<Clan> BanditFactions => All.Where(c => c.IsBanditFaction);

        public static Clan FindFirst(Predicate<Clan> predicate) => All.FirstOrDefault(c => predicate(c));

        public static Clan CreateClan(string stringId)
        {
            var clan = new Clan(stringId);
            MBObjectManager.Instance?.RegisterObject(clan);
            Campaign.Current?.AddClan(clan);
            return clan;
        }

        private readonly MBList<Hero> _heroes = new MBList<Hero>();
        private Kingdom _kingdom;
        private int _tier;
        private bool _isEliminated;
        private Settlement _home;
        private Settlement _midSettlement;
        private Hero _leader;

        public Clan() { }

        public Clan(string stringId) : base(stringId) { }

        public TextObject Name { get; private set; }
        public TextObject InformalName { get; private set; }

        public void ChangeClanName(TextObject name, TextObject informalName)
        {
            Name = name;
            InformalName = informalName;
        }

        public override string ToString() => Name?.ToString() ?? StringId;

        public Hero Leader => _leader;

        public void SetLeader(Hero leader)
        {
            _leader = leader;
            if (leader != null && leader.Clan != this) leader.Clan = this;
            // A clan's leader is one of its lords.
            if (leader != null) leader.Occupation = Occupation.Lord;
        }

        public Kingdom Kingdom
        {
            get => _kingdom;
            set
            {
                if (_kingdom == value) return;
                _kingdom?.RemoveClanInternal(this);
                _kingdom = value;
                _kingdom?.AddClanInternal(this);
            }
        }

        public IFaction MapFaction => (IFaction)_kingdom ?? this;
        public CultureObject Culture { get; set; }
        public Banner Banner { get; set; }
        public uint Color { get; set; }
        public uint Color2 { get; set; }

        public void UpdateBannerColor(uint color, uint color2)
        {
            Color = color;
            Color2 = color2;
        }

        public bool IsEliminated => _isEliminated;

        public bool IsKingdomFaction => false;
        public bool IsBanditFaction { get; set; }
        public bool IsMinorFaction { get; set; }
        public bool IsNoble { get; set; }
        public bool IsNeutralClan { get; set; }
        public Banner ClanOriginalBanner { get; set; }

        /// <summary>The clan's gold is its leader's.</summary>
        public int Gold => Leader?.Gold ?? 0;

        /// <summary>The strength of the clan: the healthy men of its parties.</summary>
        public void UpdateCurrentStrength()
        {
            CurrentTotalStrength = MobileParty.All.Where(p => p.ActualClan == this).Sum(p => (float)p.MemberRoster.TotalHealthyCount);
        }
        public bool IsUnderMercenaryService { get; private set; }
        public int MercenaryAwardMultiplier { get; set; }
        public CampaignTime ShouldStayInKingdomUntil { get; set; }
        public CampaignTime LastFactionChangeTime { get; set; }

        public void StartMercenaryService() { IsUnderMercenaryService = true; }

        public void EndMercenaryService(bool isByLeavingKingdom)
        {
            IsUnderMercenaryService = false;
            MercenaryAwardMultiplier = 0;
        }

        public float Renown { get; set; }
        public float Influence { get; set; }
        public float CurrentTotalStrength { get; private set; }

        public int Tier => _tier;

        /// <summary>Adds renown and raises the tier as far as the clan tier model allows.</summary>
        public void AddRenown(float value, bool shouldNotify = true)
        {
            Renown += value;
            var model = Campaign.Current?.Models?.ClanTierModel;
            if (model == null) return;
            while (_tier < model.MaxClanTier && Renown >= model.GetRequiredRenownForTier(_tier + 1)) _tier++;
        }

        public int CommanderLimit => Campaign.Current?.Models?.ClanTierModel?.GetPartyLimitForTier(this, _tier) ?? (_tier + 1);

        public PartyTemplateObject DefaultPartyTemplate { get; set; }

        public Settlement HomeSettlement
        {
            get => _home ?? InitialHomeSettlement;
            set => _home = value;
        }

        public Settlement InitialHomeSettlement { get; set; }

        public Settlement FactionMidSettlement
        {
            get => _midSettlement;
            set => _midSettlement = value;
        }

        internal void AddHeroInternal(Hero hero) { if (!_heroes.Contains(hero)) _heroes.Add(hero); }
        internal void RemoveHeroInternal(Hero hero) { _heroes.Remove(hero); }

        public MBReadOnlyList<Hero> Heroes => _heroes;
        public MBReadOnlyList<Hero> AliveLords => new MBReadOnlyList<Hero>(_heroes.Where(h => h.IsLord && h.IsAlive));
        public MBReadOnlyList<Hero> DeadLords => new MBReadOnlyList<Hero>(_heroes.Where(h => h.IsLord && h.IsDead));

        public MBReadOnlyList<Hero> Companions => new MBReadOnlyList<Hero>(
            Hero.AllAliveHeroes.Concat(Hero.DeadOrDisabledHeroes).Where(h => h.CompanionOf == this));

        public MBReadOnlyList<Settlement> Settlements => new MBReadOnlyList<Settlement>(Settlement.All.Where(s => s.OwnerClan == this));
        public MBReadOnlyList<Town> Fiefs => new MBReadOnlyList<Town>(Settlements.Where(s => s.Town != null).Select(s => s.Town));
        public MBReadOnlyList<Village> Villages => new MBReadOnlyList<Village>(Settlements.Where(s => s.Village != null).Select(s => s.Village));

        public MBReadOnlyList<WarPartyComponent> WarPartyComponents => new MBReadOnlyList<WarPartyComponent>(
            MobileParty.All.Where(p => p.ActualClan == this).Select(p => p.PartyComponent).OfType<WarPartyComponent>());

        public IEnumerable<IFaction> FactionsAtWarWith => FactionManager.GetFactionsAtWarWith(this);

        public StanceLink GetStanceWith(IFaction other) => Campaign.Current?.FactionManager?.GetStanceLinkInternal(this, other);

        public bool IsAtWarWith(IFaction other) => FactionManager.IsAtWarAgainstFaction(this, other);
    }

    /// <summary>A kingdom. Create with <see cref="CreateKingdom"/>, which registers it.</summary>
    public class Kingdom : MBObjectBase, IFaction
    {
        public static MBReadOnlyList<Kingdom> All => Campaign.Current?.Kingdoms ?? new MBReadOnlyList<Kingdom>();

        public static Kingdom CreateKingdom(string stringId)
        {
            var kingdom = new Kingdom(stringId);
            MBObjectManager.Instance?.RegisterObject(kingdom);
            Campaign.Current?.AddKingdom(kingdom);
            return kingdom;
        }

        private readonly MBList<Clan> _clans = new MBList<Clan>();
        private readonly MBList<Army> _armies = new MBList<Army>();
        private bool _isEliminated;

        public Kingdom() { }

        public Kingdom(string stringId) : base(stringId) { }

        public TextObject Name { get; set; }
        public TextObject InformalName { get; set; }
        public override string ToString() => Name?.ToString() ?? StringId;

        public Clan RulingClan { get; set; }
        public Hero Leader => RulingClan?.Leader;
        public IFaction MapFaction => this;
        public CultureObject Culture { get; set; }
        public Banner Banner { get; set; }
        public uint Color { get; set; }
        public uint Color2 { get; set; }

        public bool IsEliminated => _isEliminated;

        public void ReactivateKingdom() { _isEliminated = false; }

        private readonly MBList<Election.PolicyObject> _activePolicies = new MBList<Election.PolicyObject>();

        public MBReadOnlyList<Election.PolicyObject> ActivePolicies => _activePolicies;
        public void AddPolicy(Election.PolicyObject policy) { if (policy != null && !_activePolicies.Contains(policy)) _activePolicies.Add(policy); }
        public void RemovePolicy(Election.PolicyObject policy) { _activePolicies.Remove(policy); }

        public int TributeWallet { get; set; }
        public int KingdomBudgetWallet { get; set; }
        public int CallToWarWallet { get; set; }

        /// <summary>Recomputes the kingdom's allies; alliances are held by the alliance behavior.</summary>
        public void UpdateAlliedKingdoms() { }

        public bool IsKingdomFaction => true;
        public bool IsBanditFaction => false;
        public bool IsMinorFaction => false;

        internal void AddClanInternal(Clan clan) { if (!_clans.Contains(clan)) _clans.Add(clan); }
        internal void RemoveClanInternal(Clan clan) { _clans.Remove(clan); }

        public MBReadOnlyList<Clan> Clans => _clans;
        public MBReadOnlyList<Army> Armies => _armies;

        public void AddArmyInternal(Army army) { if (army != null && !_armies.Contains(army)) _armies.Add(army); }
        public void RemoveArmyInternal(Army army) { _armies.Remove(army); }

        public float CurrentTotalStrength => _clans.Sum(c => c.CurrentTotalStrength);
        public MBReadOnlyList<Hero> Heroes => new MBReadOnlyList<Hero>(_clans.SelectMany(c => c.Heroes));
        public MBReadOnlyList<Settlement> Settlements => new MBReadOnlyList<Settlement>(_clans.SelectMany(c => c.Settlements));
        public MBReadOnlyList<Town> Fiefs => new MBReadOnlyList<Town>(_clans.SelectMany(c => c.Fiefs));

        public IEnumerable<IFaction> FactionsAtWarWith => FactionManager.GetFactionsAtWarWith(this);

        public StanceLink GetStanceWith(IFaction other) => Campaign.Current?.FactionManager?.GetStanceLinkInternal(this, other);

        public bool IsAtWarWith(IFaction other) => FactionManager.IsAtWarAgainstFaction(this, other);
    }

    /// <summary>The stances between factions: war, peace, alliance and tribute.</summary>
    public class FactionManager
    {
        /// <summary>The stance links of the campaign, one per couple of factions that has one.</summary>
        internal class StanceLinks
        {
            private readonly List<StanceLink> _links = new List<StanceLink>();

            public IEnumerable<StanceLink> GetStanceLinks() => _links;

            public StanceLink Find(IFaction faction1, IFaction faction2) =>
                _links.FirstOrDefault(l => (l.Faction1 == faction1 && l.Faction2 == faction2) || (l.Faction1 == faction2 && l.Faction2 == faction1));

            public StanceLink GetOrAdd(IFaction faction1, IFaction faction2)
            {
                StanceLink link = Find(faction1, faction2);
                if (link == null)
                {
                    link = new StanceLink(faction1, faction2);
                    _links.Add(link);
                }
                return link;
            }
        }

        private readonly StanceLinks _stances = new StanceLinks();

        public static FactionManager Instance => Campaign.Current?.FactionManager;

        public IEnumerable<StanceLink> Stances => _stances.GetStanceLinks();

        internal StanceLink GetStanceLinkInternal(IFaction faction1, IFaction faction2)
        {
            if (faction1 == null || faction2 == null || faction1 == faction2) return null;
            return _stances.GetOrAdd(faction1, faction2);
        }

        /// <summary>Two factions are at war when the stance between their map factions says so.</summary>
        public static bool IsAtWarAgainstFaction(IFaction faction1, IFaction faction2)
        {
            IFaction f1 = faction1?.MapFaction ?? faction1;
            IFaction f2 = faction2?.MapFaction ?? faction2;
            if (f1 == null || f2 == null || f1 == f2) return false;
            return Instance?._stances.Find(f1, f2)?.IsAtWar ?? false;
        }

        public static bool IsAlliedWithFaction(IFaction faction1, IFaction faction2)
        {
            IFaction f1 = faction1?.MapFaction ?? faction1;
            IFaction f2 = faction2?.MapFaction ?? faction2;
            if (f1 == null || f2 == null) return false;
            return f1 == f2 || (Instance?._stances.Find(f1, f2)?.IsAllied ?? false);
        }

        public static void DeclareWar(IFaction faction1, IFaction faction2, bool isAtConstantWar = false)
        {
            StanceLink link = Instance?.GetStanceLinkInternal(faction1, faction2);
            if (link == null) return;
            link.IsAtWar = true;
            link.IsAllied = false;
            link.IsAtConstantWar = isAtConstantWar;
        }

        public static void SetNeutral(IFaction faction1, IFaction faction2)
        {
            StanceLink link = Instance?.GetStanceLinkInternal(faction1, faction2);
            if (link == null) return;
            link.IsAtWar = false;
            link.IsAllied = false;
            link.IsAtConstantWar = false;
        }

        public static IEnumerable<IFaction> GetFactionsAtWarWith(IFaction faction)
        {
            FactionManager manager = Instance;
            if (manager == null || faction == null) return Enumerable.Empty<IFaction>();
            return manager._stances.GetStanceLinks().Where(l => l.IsAtWar && (l.Faction1 == faction || l.Faction2 == faction))
                .Select(l => l.Faction1 == faction ? l.Faction2 : l.Faction1).ToList();
        }
    }
}
