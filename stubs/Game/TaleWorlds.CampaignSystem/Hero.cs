// Stand-in for the game's API: heroes, their characters, cultures and romance state.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Barterables;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum Occupation
    {
        Wanderer,
        Bandit,
        Gangster,
        Artisan,
        Merchant,
        Soldier,
        Lord,
        LordsAlliesMercenary,
        InformalLeader,
    }

    public enum ConversationContext
    {
        Default,
        CapturedLord,
        FreeOrCapturePrisonerHero,
    }

    /// <summary>A hero of the campaign. Create with <see cref="CreateHero"/>, which registers it.</summary>
    public class Hero : MBObjectBase
    {
        public enum CharacterStates
        {
            NotSpawned,
            Active,
            Fugitive,
            Prisoner,
            Released,
            Dead,
            Disabled,
        }

        private static Hero _mainHero;

        public static Hero MainHero
        {
            get => _mainHero;
            set => _mainHero = value;
        }

        public static Hero OneToOneConversationHero { get; set; }

        public static MBReadOnlyList<Hero> AllAliveHeroes => Campaign.Current?.AliveHeroes ?? new MBReadOnlyList<Hero>();
        public static MBReadOnlyList<Hero> DeadOrDisabledHeroes => Campaign.Current?.DeadOrDisabledHeroes ?? new MBReadOnlyList<Hero>();

        public static Hero Find(string stringId)
        {
            if (string.IsNullOrEmpty(stringId)) return null;
            return AllAliveHeroes.FirstOrDefault(h => h.StringId == stringId)
                ?? DeadOrDisabledHeroes.FirstOrDefault(h => h.StringId == stringId);
        }

        public static Hero FindFirst(Func<Hero, bool> predicate)
        {
            return AllAliveHeroes.FirstOrDefault(predicate) ?? DeadOrDisabledHeroes.FirstOrDefault(predicate);
        }

        /// <summary>Creates a hero with a character of the same id and registers both.</summary>
        public static Hero CreateHero(string stringId)
        {
            var hero = new Hero(stringId);
            var character = CharacterObject.CreateFrom(stringId);
            character.HeroObject = hero;
            hero.CharacterObject = character;
            hero.HeroState = CharacterStates.Active;
            MBObjectManager.Instance?.RegisterObject(hero);
            Campaign.Current?.UpdateHeroLists(hero);
            return hero;
        }

        private Clan _clan;
        private CharacterStates _heroState;
        private readonly Dictionary<SkillObject, int> _skills = new Dictionary<SkillObject, int>();
        private readonly Dictionary<CharacterAttribute, int> _attributes = new Dictionary<CharacterAttribute, int>();
        private readonly HashSet<PerkObject> _perks = new HashSet<PerkObject>();
        private readonly Dictionary<Hero, int> _relations = new Dictionary<Hero, int>();
        private readonly MBList<Hero> _children = new MBList<Hero>();
        private CampaignTime _birthDay;
        private IssueBase _issue;

        public Hero() { Initialize(); }

        public Hero(string stringId) : base(stringId) { Initialize(); }

        private void Initialize()
        {
            HeroDeveloper = new HeroDeveloper(this);
            VolunteerTypes = new CharacterObject[6];
            BattleEquipment = new Equipment();
            CivilianEquipment = new Equipment(Equipment.EquipmentType.Civilian);
            StealthEquipment = new Equipment();
            MaxHitPoints = 100;
            HitPoints = 100;
            Level = 1;
            _birthDay = CampaignTime.YearsFromNow(-30f);
        }

        public CharacterObject CharacterObject { get; set; }
        public TextObject Name { get; set; }
        public TextObject FirstName { get; set; }

        public void SetName(TextObject fullName, TextObject firstName)
        {
            Name = fullName;
            FirstName = firstName;
        }

        public override string ToString() => Name?.ToString() ?? StringId;

        public Clan Clan
        {
            get => _clan;
            set
            {
                if (_clan == value) return;
                _clan?.RemoveHeroInternal(this);
                _clan = value;
                _clan?.AddHeroInternal(this);
            }
        }

        public Clan CompanionOf { get; set; }
        public IFaction MapFaction => Clan?.MapFaction ?? CompanionOf?.MapFaction;
        public Banner ClanBanner => Clan?.Banner;
        public CultureObject Culture { get; set; }
        public bool IsFemale { get; set; }
        public Occupation Occupation { get; set; }

        private Hero _spouse;

        /// <summary>Setting a spouse links the spouse back and unlinks the former one.</summary>
        public Hero Spouse
        {
            get => _spouse;
            set
            {
                Hero former = _spouse;
                _spouse = value;
                if (former != null && former != value && former._spouse == this) former._spouse = null;
                if (value != null) value._spouse = this;
            }
        }
        public Hero Father { get; set; }
        public Hero Mother { get; set; }
        public MBList<Hero> Children => _children;
        public bool IsPregnant { get; set; }

        public CharacterStates HeroState
        {
            get => _heroState;
            private set => _heroState = value;
        }

        /// <summary>Moves the hero to a new state and to the registry list that state calls for.</summary>
        public void ChangeState(CharacterStates newState)
        {
            _heroState = newState;
            Campaign.Current?.UpdateHeroLists(this);
        }

        public bool IsAlive => _heroState != CharacterStates.Dead;
        public bool IsDead => _heroState == CharacterStates.Dead;
        public bool IsActive => _heroState == CharacterStates.Active;
        public bool IsPrisoner => _heroState == CharacterStates.Prisoner;
        public bool IsFugitive => _heroState == CharacterStates.Fugitive;
        public bool IsDisabled => _heroState == CharacterStates.Disabled;
        public bool IsNotSpawned => _heroState == CharacterStates.NotSpawned;

        public bool IsHumanPlayerCharacter => this == MainHero;
        public bool IsLord => Occupation == Occupation.Lord;
        public bool IsPlayerCompanion => CompanionOf != null && CompanionOf == Clan.PlayerClan;
        public bool IsChild => Age < 18f;
        public bool IsClanLeader => Clan != null && Clan.Leader == this;

        public bool CanLeadParty() => IsActive && !IsChild && PartyBelongedToAsPrisoner == null && !IsWounded;

        public int Gold { get; set; }

        public void ChangeHeroGold(int changeAmount) { Gold = Math.Max(0, Gold + changeAmount); }

        public int HitPoints { get; set; }
        public int MaxHitPoints { get; set; }
        public int WoundedHealthLimit => Campaign.Current?.Models?.CharacterStatsModel?.WoundedHitPointLimit(this) ?? 20;
        public bool IsWounded => HitPoints <= WoundedHealthLimit;

        /// <summary>Leaves the hero at the wounded hit points limit.</summary>
        public void MakeWounded(Hero killerHero = null, KillCharacterAction.KillCharacterActionDetail deathDetail = KillCharacterAction.KillCharacterActionDetail.None)
        {
            HitPoints = Math.Min(HitPoints, Math.Max(1, WoundedHealthLimit));
        }

        public int Level { get; set; }
        public HeroDeveloper HeroDeveloper { get; private set; }

        private static uint _nextId;
        public uint Id { get; } = ++_nextId;

        /// <summary>The character the hero was made from.</summary>
        public CharacterObject Template { get; set; }

        public void AddInfluenceWithKingdom(float additionalInfluence)
        {
            if (Clan != null) Clan.Influence += additionalInfluence;
        }

        public int GetSkillValue(SkillObject skill) => skill != null && _skills.TryGetValue(skill, out int value) ? value : 0;

        public void SetSkillValue(SkillObject skill, int value)
        {
            if (skill != null) _skills[skill] = value;
        }

        public int GetAttributeValue(CharacterAttribute attribute) => attribute != null && _attributes.TryGetValue(attribute, out int value) ? value : 0;

        private void SetAttributeValueInternal(CharacterAttribute attribute, int value)
        {
            if (attribute != null) _attributes[attribute] = value;
        }

        internal void AddAttributeValue(CharacterAttribute attribute, int delta) => SetAttributeValueInternal(attribute, GetAttributeValue(attribute) + delta);

        public bool GetPerkValue(PerkObject perk) => perk != null && _perks.Contains(perk);

        public void SetPerkValue(PerkObject perk, bool value)
        {
            if (perk == null) return;
            if (value) _perks.Add(perk);
            else _perks.Remove(perk);
        }

        public void ClearPerks() { _perks.Clear(); }

        public int GetRelation(Hero otherHero) => otherHero != null && _relations.TryGetValue(otherHero, out int value) ? value : 0;

        public void SetPersonalRelation(Hero otherHero, int value)
        {
            if (otherHero == null || otherHero == this) return;
            _relations[otherHero] = value;
            otherHero._relations[this] = value;
        }

        public CampaignTime BirthDay => _birthDay;
        public float Age => (float)(CampaignTime.Now - _birthDay).ToYears;
        public void SetBirthDay(CampaignTime birthday) { _birthDay = birthday; }

        public BodyProperties BodyProperties { get; set; }
        public StaticBodyProperties StaticBodyProperties { get; set; }
        public float Weight { get; set; }
        public float Build { get; set; }

        public Equipment BattleEquipment { get; set; }
        public Equipment CivilianEquipment { get; set; }
        public Equipment StealthEquipment { get; set; }

        public MobileParty PartyBelongedTo { get; set; }
        public PartyBase PartyBelongedToAsPrisoner { get; set; }
        public Settlement CurrentSettlement { get; set; }
        private Settlement _stayingInSettlement;

        public Settlement StayingInSettlement
        {
            get => _stayingInSettlement;
            set => _stayingInSettlement = value;
        }
        public Settlement BornSettlement { get; set; }
        public Settlement HomeSettlement { get; private set; }
        public Town GovernorOf { get; set; }

        /// <summary>The home settlement is the clan's home, else the birth settlement.</summary>
        public void UpdateHomeSettlement()
        {
            HomeSettlement = Clan?.HomeSettlement ?? BornSettlement ?? HomeSettlement;
        }

        public CharacterObject[] VolunteerTypes { get; set; }

        public IssueBase Issue
        {
            get => _issue;
            set => _issue = value;
        }

        public MBReadOnlyList<CaravanPartyComponent> OwnedCaravans =>
            new MBReadOnlyList<CaravanPartyComponent>(MobileParty.AllCaravanParties.Select(p => p.PartyComponent as CaravanPartyComponent).Where(c => c != null && c.Owner == this));

        public MBReadOnlyList<Workshop> OwnedWorkshops =>
            new MBReadOnlyList<Workshop>(Town.AllTowns.SelectMany(t => t.Workshops ?? Array.Empty<Workshop>()).Where(w => w != null && w.Owner == this));
    }

    /// <summary>A troop type or a hero's character.</summary>
    public class CharacterObject : BasicCharacterObject
    {
        /// <summary>The characters registered with the object manager.</summary>
        public static MBReadOnlyList<CharacterObject> All => MBObjectManager.Instance?.GetObjectTypeList<CharacterObject>() ?? new MBReadOnlyList<CharacterObject>();

        public static CharacterObject PlayerCharacter => Hero.MainHero?.CharacterObject;

        public static CharacterObject Find(string stringId) => string.IsNullOrEmpty(stringId) ? null : MBObjectManager.Instance?.GetObject<CharacterObject>(stringId);

        public static CharacterObject FindFirst(Func<CharacterObject, bool> predicate) => All.FirstOrDefault(predicate);

        public CharacterObject() { }

        public CharacterObject(string stringId) { StringId = stringId; }

        /// <summary>Creates a character with the given id and registers it with the object manager.</summary>
        public static CharacterObject CreateFrom(string stringId) => MBObjectManager.Instance?.RegisterObject(new CharacterObject(stringId)) ?? new CharacterObject(stringId);

        private Hero _heroObject;

        public Hero HeroObject
        {
            get => _heroObject;
            set => _heroObject = value;
        }

        public override bool IsHero => _heroObject != null;
        public override bool IsPlayerCharacter => _heroObject != null && _heroObject == Hero.MainHero;

        private TextObject _name;
        public override TextObject Name
        {
            get => _heroObject?.Name ?? _name;
            set => _name = value;
        }

        private CultureObject _culture;
        public CultureObject Culture
        {
            get => _heroObject?.Culture ?? _culture;
            set => _culture = value;
        }

        private bool _isFemale;
        public bool IsFemale
        {
            get => _heroObject?.IsFemale ?? _isFemale;
            set => _isFemale = value;
        }

        private int _level = 1;
        public int Level
        {
            get => _heroObject?.Level ?? _level;
            set => _level = value;
        }

        private Occupation _occupation;
        public Occupation Occupation
        {
            get => _heroObject?.Occupation ?? _occupation;
            set => _occupation = value;
        }

        public int Race { get; set; }
        public FormationClass DefaultFormationClass { get; set; }
        public bool IsBasicTroop { get; set; }
        public bool IsUnarmed
        {
            get
            {
                if (Equipment == null) return true;
                for (int i = 0; i < 5; i++)
                    if (!Equipment[i].IsEmpty) return false;
                return true;
            }
        }

        public void UpdatePlayerCharacterBodyProperties(BodyProperties properties, int race, bool isFemale)
        {
            Race = race;
            IsFemale = isFemale;
            if (_heroObject != null)
            {
                _heroObject.BodyProperties = properties;
                _heroObject.StaticBodyProperties = properties.StaticProperties;
            }
        }
        public int Tier { get; set; }
        public bool IsRegular => _heroObject == null;
        public bool IsSoldier => Occupation == Occupation.Soldier;
        public bool IsNotTransferableInHideouts { get; set; }
        public bool IsNotTransferableInPartyScreen { get; set; }
        public CharacterObject[] UpgradeTargets { get; set; } = Array.Empty<CharacterObject>();

        public Equipment Equipment => _heroObject?.BattleEquipment ?? FirstBattleEquipment;
        public Equipment FirstBattleEquipment { get; set; } = new Equipment();
        public Equipment FirstCivilianEquipment { get; set; } = new Equipment(Equipment.EquipmentType.Civilian);

        public int HitPoints => _heroObject?.HitPoints ?? MaxHitPoints();
        public int MaxHitPoints() => _heroObject?.MaxHitPoints ?? 100;

        public int GetMountKeySeed() => (StringId ?? "").GetHashCode() & 0x7fffffff;

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    /// <summary>A culture of the campaign.</summary>
    public class CultureObject : BasicCultureObject
    {
        public CultureObject() { }
        public CultureObject(string stringId) : base(stringId) { }

        public PartyTemplateObject DefaultPartyTemplate { get; set; }
        public CharacterObject BasicTroop { get; set; }
        public CharacterObject EliteBasicTroop { get; set; }
        public CharacterObject BanditBandit { get; set; }
        public MBList<PartyTemplateObject> CaravanPartyTemplates { get; } = new MBList<PartyTemplateObject>();
        public MBList<PartyTemplateObject> EliteCaravanPartyTemplates { get; } = new MBList<PartyTemplateObject>();
    }

    /// <summary>The romantic state of each couple of heroes.</summary>
    public class Romance
    {
        /// <summary>Numbered as the module's harness reads the levels: compatible 5, agreed 6, marriage 7.</summary>
        public enum RomanceLevelEnum
        {
            FailedInCompatibility,
            FailedInPracticalities,
            Ended,
            Untested,
            CourtshipStarted,
            CoupleDecidedThatTheyAreCompatible,
            CoupleAgreedOnMarriage,
            Marriage,
        }

        private static readonly Dictionary<(Hero, Hero), RomanceLevelEnum> _levels = new Dictionary<(Hero, Hero), RomanceLevelEnum>();

        private static (Hero, Hero) Key(Hero a, Hero b) => string.CompareOrdinal(a?.StringId, b?.StringId) <= 0 ? (a, b) : (b, a);

        public static RomanceLevelEnum GetRomanticLevel(Hero person1, Hero person2)
        {
            return _levels.TryGetValue(Key(person1, person2), out RomanceLevelEnum level) ? level : RomanceLevelEnum.Untested;
        }

        public static void SetRomanticState(Hero person1, Hero person2, RomanceLevelEnum level)
        {
            _levels[Key(person1, person2)] = level;
        }
    }
}
