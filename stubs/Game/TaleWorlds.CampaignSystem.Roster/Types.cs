// Stand-in for the game's API: troop and item rosters, their flattened battle form, random numbers and
// the player encounter's state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CraftingSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.Roster
{
    public enum PlayerEncounterState
    {
        Begin,
        Wait,
        PlayerVictory,
        LootParty,
    }

    /// <summary>A stack of one troop type in a roster.</summary>
    public struct TroopRosterElement
    {
        public TroopRosterElement(CharacterObject character)
        {
            Character = character;
            Number = 0;
            WoundedNumber = 0;
            Xp = 0;
        }

        public CharacterObject Character { get; set; }
        public int Number { get; set; }
        public int WoundedNumber { get; set; }
        public int Xp { get; set; }
    }

    /// <summary>The troops of a party: stacks of troop types with their counts, wounded and experience.</summary>
    public class TroopRoster
    {
        private readonly List<TroopRosterElement> _data = new List<TroopRosterElement>();

        public TroopRoster() { }

        public TroopRoster(PartyBase ownerParty, bool isPrisonRoster = false)
        {
            OwnerParty = ownerParty;
            IsPrisonRoster = isPrisonRoster;
        }

        public static TroopRoster CreateDummyTroopRoster() => new TroopRoster();

        /// <summary>Recomputes the cached totals; the stand-in computes them on each read, so there is nothing to do.</summary>
        private void InitializeCachedData() { }

        public PartyBase OwnerParty { get; private set; }
        public bool IsPrisonRoster { get; private set; }

        public int Count => _data.Count;
        public int TotalManCount => _data.Sum(e => e.Number);
        public int TotalWounded => _data.Sum(e => e.WoundedNumber);
        public int TotalHealthyCount => TotalManCount - TotalWounded;
        public int TotalRegulars => _data.Where(e => !e.Character.IsHero).Sum(e => e.Number);
        public int TotalHeroes => _data.Where(e => e.Character.IsHero).Sum(e => e.Number);
        public int TotalWoundedRegulars => _data.Where(e => !e.Character.IsHero).Sum(e => e.WoundedNumber);
        public int TotalWoundedHeroes => _data.Where(e => e.Character.IsHero).Sum(e => e.WoundedNumber);

        public void RemoveTroop(CharacterObject troop, int numberToRemove = 1, UniqueTroopDescriptor troopSeed = default, int xp = 0)
        {
            int i = FindIndexOfTroop(troop);
            if (i < 0) return;
            TroopRosterElement e = _data[i];
            int woundedToRemove = Math.Max(0, numberToRemove - (e.Number - e.WoundedNumber));
            AddToCounts(troop, -numberToRemove, false, -woundedToRemove, -xp);
        }

        public MBList<TroopRosterElement> GetTroopRoster() => new MBList<TroopRosterElement>(_data);

        public TroopRosterElement GetElementCopyAtIndex(int index) => _data[index];
        public CharacterObject GetCharacterAtIndex(int index) => _data[index].Character;
        internal CharacterObject GetCharacterAtIndexOrNull(int index) => index >= 0 && index < _data.Count ? _data[index].Character : null;
        public int GetElementXp(int index) => _data[index].Xp;

        public int FindIndexOfTroop(CharacterObject character) => _data.FindIndex(e => e.Character == character);
        public bool Contains(CharacterObject character) => FindIndexOfTroop(character) >= 0;
        public int GetTroopCount(CharacterObject troop) { int i = FindIndexOfTroop(troop); return i < 0 ? 0 : _data[i].Number; }

        /// <summary>Adds (or with negative counts removes) troops; a hero joins or leaves the owner party.
        /// Returns the stack's index.</summary>
        public int AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0, bool removeDepleted = true, int index = -1)
        {
            if (character == null) return -1;
            int i = FindIndexOfTroop(character);
            if (i < 0)
            {
                if (count <= 0 && woundedCount <= 0) return -1;
                var element = new TroopRosterElement(character);
                if (insertAtFront || character.IsHero && character.HeroObject == OwnerParty?.MobileParty?.PartyComponent?.Leader)
                {
                    _data.Insert(0, element);
                    i = 0;
                }
                else
                {
                    _data.Add(element);
                    i = _data.Count - 1;
                }
            }
            TroopRosterElement e = _data[i];
            e.Number = Math.Max(0, e.Number + count);
            e.WoundedNumber = Math.Max(0, Math.Min(e.Number, e.WoundedNumber + woundedCount));
            e.Xp = Math.Max(0, e.Xp + xpChange);
            _data[i] = e;
            if (character.IsHero) UpdateHero(character.HeroObject, e.Number > 0);
            if (removeDepleted && e.Number <= 0)
            {
                _data.RemoveAt(i);
                return -1;
            }
            return i;
        }

        private void UpdateHero(Hero hero, bool isIn)
        {
            if (hero == null || OwnerParty == null) return;
            if (IsPrisonRoster)
            {
                if (isIn) hero.PartyBelongedToAsPrisoner = OwnerParty;
                else if (hero.PartyBelongedToAsPrisoner == OwnerParty) hero.PartyBelongedToAsPrisoner = null;
            }
            else if (OwnerParty.MobileParty != null)
            {
                if (isIn) hero.PartyBelongedTo = OwnerParty.MobileParty;
                else if (hero.PartyBelongedTo == OwnerParty.MobileParty) hero.PartyBelongedTo = null;
                // A hero who leaves the party no longer leads it.
                var component = OwnerParty.MobileParty.PartyComponent;
                if (!isIn && component?.Leader == hero) component.ChangePartyLeader(null);
            }
        }

        public void Add(TroopRoster troopRoster)
        {
            if (troopRoster == null) return;
            foreach (TroopRosterElement e in troopRoster._data.ToList()) AddToCounts(e.Character, e.Number, false, e.WoundedNumber, e.Xp);
        }

        public void Add(IEnumerable<FlattenedTroopRosterElement> elements)
        {
            foreach (FlattenedTroopRosterElement e in elements) AddToCounts(e.Troop, 1, false, e.IsWounded ? 1 : 0, e.Xp);
        }

        public int AddXpToTroop(CharacterObject character, int xpAmount)
        {
            int i = FindIndexOfTroop(character);
            if (i < 0) return 0;
            AddXpToTroopAtIndex(i, xpAmount);
            return xpAmount;
        }

        public void AddXpToTroopAtIndex(int index, int xpAmount)
        {
            TroopRosterElement e = _data[index];
            e.Xp = Math.Max(0, e.Xp + xpAmount);
            _data[index] = e;
        }

        public void SetElementXp(int index, int value) => AddXpToTroopAtIndex(index, value - _data[index].Xp);

        /// <summary>Removes the stacks that match and returns them.</summary>
        public IEnumerable<TroopRosterElement> RemoveIf(Predicate<TroopRosterElement> match)
        {
            List<TroopRosterElement> removed = _data.Where(e => match(e)).ToList();
            foreach (TroopRosterElement e in removed) AddToCounts(e.Character, -e.Number, false, -e.WoundedNumber);
            return removed;
        }

        public void RemoveZeroCounts() { _data.RemoveAll(e => e.Number <= 0); }

        public void Clear()
        {
            foreach (TroopRosterElement e in _data.ToList()) AddToCounts(e.Character, -e.Number, false, -e.WoundedNumber);
            _data.Clear();
        }

        public FlattenedTroopRoster ToFlattenedRoster()
        {
            var flattened = new FlattenedTroopRoster(TotalManCount);
            foreach (TroopRosterElement e in _data) flattened.Add(e);
            return flattened;
        }
    }

    public enum RosterTroopState
    {
        Active,
        Wounded,
        Routed,
        Killed,
    }

    /// <summary>One man of a roster, with the descriptor that names him in a battle.</summary>
    public class FlattenedTroopRosterElement
    {
        private static int _nextDescriptor;

        internal FlattenedTroopRosterElement(CharacterObject troop, RosterTroopState state = RosterTroopState.Active, int xp = 0)
        {
            Troop = troop;
            State = state;
            Xp = xp;
            Descriptor = new UniqueTroopDescriptor(++_nextDescriptor);
        }

        public CharacterObject Troop { get; private set; }
        public UniqueTroopDescriptor Descriptor { get; private set; }
        public RosterTroopState State { get; private set; }
        public int Xp { get; private set; }
        public bool IsWounded => State == RosterTroopState.Wounded;
        public bool IsKilled => State == RosterTroopState.Killed;
        public bool IsRouted => State == RosterTroopState.Routed;
        public bool IsHero => Troop?.IsHero ?? false;

        internal void SetState(RosterTroopState state) { State = state; }
    }

    /// <summary>A roster as a list of single men.</summary>
    public class FlattenedTroopRoster : IEnumerable<FlattenedTroopRosterElement>
    {
        private readonly List<FlattenedTroopRosterElement> _elements;

        public FlattenedTroopRoster(int minimumCapacity = 4) { _elements = new List<FlattenedTroopRosterElement>(Math.Max(0, minimumCapacity)); }

        public int Count => _elements.Count;
        public IEnumerable<CharacterObject> Troops => _elements.Select(e => e.Troop);

        /// <summary>Adds that many men of the troop, the first ones wounded.</summary>
        public void Add(CharacterObject troop, int count = 1, int woundedCount = 0)
        {
            for (int i = 0; i < count; i++) AddElement(troop, i < woundedCount, 0);
        }

        private void AddElement(CharacterObject troop, bool isWounded, int xp)
        {
            _elements.Add(new FlattenedTroopRosterElement(troop, isWounded ? RosterTroopState.Wounded : RosterTroopState.Active, xp));
        }

        public void Add(TroopRosterElement element)
        {
            for (int i = 0; i < element.Number; i++) AddElement(element.Character, i < element.WoundedNumber, i == 0 ? element.Xp : 0);
        }

        public void Add(IEnumerable<CharacterObject> troops)
        {
            foreach (CharacterObject troop in troops) Add(troop);
        }

        public void RemoveIf(Predicate<FlattenedTroopRosterElement> match) { _elements.RemoveAll(match); }

        internal FlattenedTroopRosterElement FindByDescriptor(UniqueTroopDescriptor descriptor) =>
            _elements.FirstOrDefault(e => e.Descriptor.Equals(descriptor));

        public IEnumerator<FlattenedTroopRosterElement> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The goods of a party or settlement: item stacks with their amounts.</summary>
    public class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private readonly List<ItemRosterElement> _data = new List<ItemRosterElement>();

        public int Count => _data.Count;

        public ItemRosterElement GetElementCopyAtIndex(int index) => _data[index];
        public ItemRosterElement this[int index] => _data[index];

        private int IndexOf(EquipmentElement element) => _data.FindIndex(e => e.EquipmentElement.Item == element.Item && e.EquipmentElement.ItemModifier == element.ItemModifier);

        public int GetItemNumber(ItemObject item) => _data.Where(e => e.EquipmentElement.Item == item).Sum(e => e.Amount);

        public int AddToCounts(ItemObject item, int number) => AddToCounts(new EquipmentElement(item, null), number);

        /// <summary>Adds (or with a negative number removes) items; an emptied stack is removed.</summary>
        public int AddToCounts(EquipmentElement rosterElement, int number)
        {
            if (rosterElement.Item == null || number == 0) return -1;
            int i = IndexOf(rosterElement);
            int amount = (i < 0 ? 0 : _data[i].Amount) + number;
            if (amount <= 0)
            {
                if (i >= 0) _data.RemoveAt(i);
                return -1;
            }
            var element = new ItemRosterElement(rosterElement, amount);
            if (i < 0)
            {
                _data.Add(element);
                return _data.Count - 1;
            }
            _data[i] = element;
            return i;
        }

        public void Add(ItemRosterElement element) => AddToCounts(element.EquipmentElement, element.Amount);

        public void Clear() { _data.Clear(); }

        public IEnumerator<ItemRosterElement> GetEnumerator() => _data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The player's visit of a hideout.</summary>
    public class HideoutEncounter : LocationEncounter
    {
        public HideoutEncounter(Settlement settlement) : base(settlement) { }
    }

    /// <summary>Clamping and comparing numbers.</summary>
    public static class MBMath
    {
        public static int ClampInt(int value, int minValue, int maxValue) => Math.Max(minValue, Math.Min(maxValue, value));
        public static float ClampFloat(float value, float minValue, float maxValue) => Math.Max(minValue, Math.Min(maxValue, value));
        public static bool ApproximatelyEqualsTo(float f1, float f2, float epsilon = 1E-05f) => Math.Abs(f1 - f2) <= epsilon;
    }

    /// <summary>The game's random numbers, drawn from one seedable generator.</summary>
    public static class MBRandom
    {
        private static MBFastRandom Random { get; } = new MBFastRandom();
        public static int RandomInt() => Random.Next();
        public static int RandomInt(int maxValue) => Random.Next(maxValue);
        public static int RandomInt(int minValue, int maxValue) => Random.Next(minValue, maxValue);

        public static void SetSeed(uint seed, uint seed2) { Random.SetSeed(seed, seed2); }

        /// <summary>A float in [0, 1) that depends only on the seeds.</summary>
        public static float RandomFloatWithSeed(uint seed, uint seed2)
        {
            var random = new MBFastRandom();
            random.SetSeed(seed, seed2);
            return random.NextFloat();
        }
    }
}
