// Stand-in for the game's API: settlements (towns, castles, villages, hideouts) and their components.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements
{
    using SiegeEvent = TaleWorlds.CampaignSystem.Siege.SiegeEvent;

    /// <summary>A settlement of the map. Create with <see cref="CreateSettlement"/>, which registers it,
    /// then give it its component (a town, castle, village or hideout).</summary>
    public class Settlement : MBObjectBase, IMapPoint
    {
        public enum SiegeState
        {
            OnTheWalls,
            InTheLordsHall,
            Invalid,
            InsideSettlement,
        }

        public static Settlement CurrentSettlement => MobileParty.MainParty?.CurrentSettlement;

        public static MBReadOnlyList<Settlement> All => Campaign.Current?.Settlements ?? new MBReadOnlyList<Settlement>();

        public static Settlement GetFirst => All.FirstOrDefault();

        public static Settlement Find(string idString) => string.IsNullOrEmpty(idString) ? null : All.FirstOrDefault(s => s.StringId == idString);

        public static Settlement FindFirst(Func<Settlement, bool> predicate) => All.FirstOrDefault(predicate);

        public static Settlement CreateSettlement(string stringId)
        {
            var settlement = new Settlement(stringId);
            MBObjectManager.Instance?.RegisterObject(settlement);
            Campaign.Current?.AddSettlement(settlement);
            return settlement;
        }

        private readonly MBList<MobileParty> _partiesCache = new MBList<MobileParty>();
        private readonly MBList<Hero> _heroesWithoutPartyCache = new MBList<Hero>();
        private readonly MBList<Hero> _notablesCache = new MBList<Hero>();
        private readonly MBList<float> _settlementWallSectionHitPointsRatioList = new MBList<float>();
        private float _readyMilitia;
        private Clan _ownerClan;

        public Settlement() : this(null) { }

        public Settlement(string stringId) : base(stringId)
        {
            Party = new PartyBase(this);
            LocationComplex = new LocationComplex(this);
            IsVisible = true;
            CurrentSiegeState = SiegeState.OnTheWalls;
        }

        public TextObject Name { get; set; }
        public override string ToString() => Name?.ToString() ?? StringId;
        public PartyBase Party { get; private set; }
        public CultureObject Culture { get; set; }
        public CampaignVec2 Position { get; set; }
        public CampaignVec2 GatePosition { get; set; }
        public Vec2 GetPosition2D => Position.ToVec2();
        public bool HasPort { get; set; }
        public bool IsVisible { get; set; }
        public bool IsActive => true;
        public LocationComplex LocationComplex { get; private set; }
        public ItemRoster ItemRoster => Party.ItemRoster;

        // The component that says what the settlement is.
        public SettlementComponent SettlementComponent { get; private set; }
        public Town Town => SettlementComponent as Town;
        public Village Village => SettlementComponent as Village;
        public Hideout Hideout => SettlementComponent as Hideout;
        public bool IsTown => Town != null && !Town.IsCastle;
        public bool IsCastle => Town != null && Town.IsCastle;
        public bool IsFortification => Town != null;
        public bool IsVillage => Village != null;
        public bool IsHideout => Hideout != null;

        /// <summary>Gives the settlement its kind; a town's or castle's walls stand in two whole sections.</summary>
        public void SetSettlementComponent(SettlementComponent component)
        {
            SettlementComponent = component;
            component?.SetSettlement(this);
            if (component is Town && _settlementWallSectionHitPointsRatioList.Count == 0) SetWallSectionHitPointsRatioAtIndex(1, 1f);
        }

        // Ownership.
        public Clan OwnerClan
        {
            get => Village != null ? Village.Bound?.OwnerClan ?? _ownerClan : _ownerClan;
            set => _ownerClan = value;
        }

        public Hero Owner => OwnerClan?.Leader;
        public IFaction MapFaction => OwnerClan?.MapFaction;

        // Who is inside.
        public MBReadOnlyList<MobileParty> Parties => _partiesCache;
        public MBReadOnlyList<Hero> HeroesWithoutParty => _heroesWithoutPartyCache;
        public MBReadOnlyList<Hero> Notables => _notablesCache;

        internal void AddMobilePartyInternal(MobileParty party) { if (!_partiesCache.Contains(party)) _partiesCache.Add(party); }
        internal void RemoveMobilePartyInternal(MobileParty party) { _partiesCache.Remove(party); }

        public void AddHeroWithoutParty(Hero hero)
        {
            if (hero == null || _heroesWithoutPartyCache.Contains(hero)) return;
            _heroesWithoutPartyCache.Add(hero);
            // The merchants, artisans and gang leaders who live in it are its notables.
            if (hero.Occupation == Occupation.Merchant || hero.Occupation == Occupation.Artisan || hero.Occupation == Occupation.Gangster) _notablesCache.Add(hero);
            hero.StayingInSettlement = this;
        }

        public void RemoveHeroWithoutParty(Hero hero)
        {
            _heroesWithoutPartyCache.Remove(hero);
            _notablesCache.Remove(hero);
            if (hero != null && hero.StayingInSettlement == this) hero.StayingInSettlement = null;
        }

        public MBReadOnlyList<Village> BoundVillages => new MBReadOnlyList<Village>(All.Where(s => s.Village != null && s.Village.Bound == this).Select(s => s.Village));

        // Militia, garrison and hit points.
        public float Militia
        {
            get => _readyMilitia + (MilitiaPartyComponent?.MobileParty?.MemberRoster.TotalManCount ?? 0);
            set => _readyMilitia = value - (MilitiaPartyComponent?.MobileParty?.MemberRoster.TotalManCount ?? 0);
        }
        public MilitiaPartyComponent MilitiaPartyComponent => Parties.Select(p => p.PartyComponent).OfType<MilitiaPartyComponent>().FirstOrDefault();

        /// <summary>Creates the settlement's garrison party.</summary>
        public MobileParty AddGarrisonParty()
        {
            if (Town == null) return null;
            if (Town.GarrisonParty != null) return Town.GarrisonParty;
            return GarrisonPartyComponent.CreateGarrisonParty("garrison_" + StringId, this);
        }

        public float SettlementHitPoints { get; private set; } = 1f;
        public float MaxHitPoints { get; set; } = 100f;
        public MBReadOnlyList<float> SettlementWallSectionHitPointsRatioList => _settlementWallSectionHitPointsRatioList;

        public void SetWallSectionHitPointsRatioAtIndex(int index, float hitPointsRatio)
        {
            while (_settlementWallSectionHitPointsRatioList.Count <= index) _settlementWallSectionHitPointsRatioList.Add(1f);
            _settlementWallSectionHitPointsRatioList[index] = Math.Max(0f, Math.Min(1f, hitPointsRatio));
        }

        public bool IsStarving => Town != null && Town.FoodStocks <= 0f;
        public bool IsRaided => Village?.VillageState == Village.VillageStates.Looted;
        public bool IsUnderRaid => Party.MapEvent?.IsRaid ?? false;

        // Sieges.
        public SiegeEvent SiegeEvent { get; set; }
        public bool IsUnderSiege => SiegeEvent != null;
        public SiegeState CurrentSiegeState { get; private set; }
        public void SetSiegeState(SiegeState siegeState) { CurrentSiegeState = siegeState; }
        public MobileParty LastAttackerParty { get; set; }

        /// <summary>The parties that take part in a battle of the given kind at this settlement:
        /// the settlement itself with the parties inside it (the besieged side).</summary>
        public IEnumerable<PartyBase> GetInvolvedPartiesForEventType(MapEvent.BattleTypes mapEventType = MapEvent.BattleTypes.FieldBattle)
        {
            yield return Party;
            foreach (MobileParty party in _partiesCache.ToList())
                if (party.IsActive && (party.IsGarrison || party.IsMilitia || party.MapFaction == MapFaction))
                    yield return party.Party;
        }

        /// <summary>Ends the siege of this settlement: its besiegers leave their camp.</summary>
        public void FinalizeSiegeEvent()
        {
            SiegeEvent siegeEvent = SiegeEvent;
            if (siegeEvent == null) return;
            siegeEvent.FinalizeSiegeEvent();
        }

        /// <summary>A party engages the settlement: the encounter starts.</summary>
        private void OnPartyInteraction(MobileParty engagingParty)
        {
            EncounterManager.StartSettlementEncounter(engagingParty, this);
        }

        internal void OnPartyInteractionInternal(MobileParty engagingParty) => OnPartyInteraction(engagingParty);
    }

    /// <summary>What makes a settlement a town, castle, village or hideout.</summary>
    public abstract class SettlementComponent : MBObjectBase
    {
        public Settlement Settlement { get; private set; }
        public TextObject Name => Settlement?.Name;
        public int Gold { get; set; }
        public void ChangeGold(int changeAmount) { Gold = Math.Max(0, Gold + changeAmount); }
        public Hero Owner => Settlement?.Owner;
        public Clan OwnerClan
        {
            get => Settlement?.OwnerClan;
            set
            {
                if (Settlement != null) Settlement.OwnerClan = value;
            }
        }

        public CultureObject Culture => Settlement?.Culture;
        public IFaction MapFaction => Settlement?.MapFaction;

        internal void SetSettlement(Settlement settlement)
        {
            Settlement = settlement;
            if (StringId == null) StringId = settlement?.StringId;
        }
    }

    /// <summary>A fortified settlement (town or castle).</summary>
    public abstract class Fief : SettlementComponent
    {
        public float FoodStocks { get; set; } = 100f;
        public MobileParty GarrisonParty => Settlement?.Parties.FirstOrDefault(p => p.IsGarrison);
    }

    public class Town : Fief
    {
        public static MBReadOnlyList<Town> AllTowns => new MBReadOnlyList<Town>(Settlement.All.Where(s => s.Town != null).Select(s => s.Town));

        public Town() { Workshops = Array.Empty<Workshop>(); }

        public bool IsCastle { get; set; }
        public bool IsTown => !IsCastle;
        private Hero _governor;

        /// <summary>The governor points back to the town it governs.</summary>
        public Hero Governor
        {
            get => _governor;
            set
            {
                if (_governor?.GovernorOf == this) _governor.GovernorOf = null;
                _governor = value;
                if (value != null) value.GovernorOf = this;
            }
        }
        public Workshop[] Workshops { get; set; }
        public float Prosperity { get; set; } = 1000f;
        public float Loyalty { get; set; } = 50f;
        public float Security { get; set; } = 50f;
        public float FoodChange { get; set; }
        public bool InRebelliousState => Loyalty < 25f;
        public int WallLevel { get; set; } = 1;
        public int GetWallLevel() => WallLevel;
    }

    public class Village : SettlementComponent
    {
        public enum VillageStates
        {
            Normal,
            BeingRaided,
            Looted,
        }

        public static MBReadOnlyList<Village> All => new MBReadOnlyList<Village>(Settlement.All.Where(s => s.Village != null).Select(s => s.Village));

        public VillageStates VillageState { get; set; }
        public Settlement Bound { get; set; }
        public float Hearth { get; set; } = 100f;
        public int TradeTaxAccumulated { get; set; }
        public int GetWallLevel() => 0;
    }

    public class Hideout : SettlementComponent
    {
        public static MBReadOnlyList<Hideout> All => new MBReadOnlyList<Hideout>(Settlement.All.Where(s => s.Hideout != null).Select(s => s.Hideout));

        private CampaignTime _nextPossibleAttackTime;

        public bool IsSpotted { get; set; }
        public MBReadOnlyList<MobileParty> Parties => Settlement?.Parties;
        public bool IsInfested => Settlement != null && Settlement.Parties.Any(p => p.IsBandit);
        public CampaignTime NextPossibleAttackTime => _nextPossibleAttackTime;
        public void SetNextPossibleAttackTime(CampaignTime time) { _nextPossibleAttackTime = time; }
    }
}
