/*
 * Decides whether a party may be cleaned up on a client, and holds small value records used by
 * diagnostics. A caller fills a CleanupFacts through its setters, passes it by reference to
 * CleanupPolicy.Apply, and reads IsAllowed and Reason() from the CleanupDecision it returns. Apply
 * tests the flags in a fixed order and stops at the first rule that rejects, so Reason() names the
 * earliest failing rule. Each generic sealed class holds a fixed set of read-only values and
 * compares, hashes and prints by those values. Two instances with equal fields therefore act as
 * the same key in a dictionary or hash set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Diagnostics
{
    /// <summary>
    /// An immutable result of CleanupPolicy.Apply. IsAllowed tells whether cleanup is allowed, and
    /// Reason gives the rule that decided it.
    /// </summary>
    internal readonly struct CleanupDecision
    {
        /// <summary>
        /// Backs IsAllowed. Within this file, only the final return of CleanupPolicy.Apply passes
        /// true here; Reject always passes false.
        /// </summary>
        private readonly bool isMatch;
        private readonly string reason;

        public CleanupDecision(bool isMatch, string reason)
        {
            this.isMatch = isMatch;
            // A null reason is stored as an empty string, so a constructed decision never returns
            // null from Reason(). A default-initialized CleanupDecision skips this constructor, so
            // its Reason() returns null and its IsAllowed is false.
            this.reason = reason ?? "";
        }

        [SpecialName]
        public bool IsAllowed => isMatch;

        [SpecialName]
        public string Reason()
        {
            return reason;
        }
    }

    /// <summary>
    /// Holds two values and counts two instances as equal only when both values are equal by their
    /// types' default comparers. GetHashCode mixes the same two values, so the pair can serve as a
    /// composite dictionary or set key.
    /// </summary>
    internal sealed class PartyTierPair<T0, T1>
    {
        /// <summary>
        /// DebuggerBrowsable Never hides the backing fields from debugger variable windows. The
        /// values stay readable through the accessor methods.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 party;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 tier;

        [SpecialName]
        public T0 Party()
        {
            return party;
        }

        [SpecialName]
        public T1 Tier()
        {
            return tier;
        }

        /// <summary>
        /// DebuggerHidden keeps the debugger from stopping in or stepping into this member. The
        /// argument named PartyId is stored in the field read by Party().
        /// </summary>
        [DebuggerHidden]
        public PartyTierPair(T0 PartyId, T1 Tier)
        {
            party = PartyId;
            tier = Tier;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            // `as` yields null for a null argument or any other type, including a PartyTierPair
            // with different type arguments. Those cases compare unequal instead of throwing.
            PartyTierPair<T0, T1> other = value as PartyTierPair<T0, T1>;
            // Reference equality returns true at once. Otherwise each field goes through
            // EqualityComparer<T>.Default, which treats two null fields as equal and uses the
            // type's own Equals or IEquatable implementation.
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(party, other.party) && EqualityComparer<T1>.Default.Equals(tier, other.tier);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Starts from a per-class constant multiplied by -1521134295, then for each field
            // multiplies the running value by -1521134295 and adds that field's hash. With field
            // hashes 1 and 2 the result is (S + 1) * M + 2, where S is the first product and M the
            // multiplier. Because the fields are folded in order, swapping the two values usually
            // changes the hash. Equal instances hash alike because the same comparers are used as
            // in Equals.
            return (unchecked(-595118579 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(party)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(tier);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            // Doubled braces are escapes for literal braces. A pair of 3 and "Gold" prints as "{
            // PartyId = 3, Tier = Gold }"; the text labels the first value PartyId.
            string format = "{{ PartyId = {0}, Tier = {1} }}";
            object[] obj = new object[2]
            {
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = party;
            // A null field is stored as a null argument, which string.Format renders as empty
            // text, giving "{ PartyId = , Tier = Gold }".
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = tier;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            // Every argument is already a string, so the null format provider has no effect here.
            // Numbers were converted by their own ToString under the current culture.
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Same value-record pattern over three values. Last takes part in Equals and GetHashCode, so
    /// two instances that differ only in Last are distinct keys.
    /// </summary>
    internal sealed class PartyTierLast<T0, T1, T2>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 party;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 tier;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 last;

        [SpecialName]
        public T0 Party()
        {
            return party;
        }

        [SpecialName]
        public T1 Tier()
        {
            return tier;
        }

        [SpecialName]
        public T2 Last()
        {
            return last;
        }

        [DebuggerHidden]
        public PartyTierLast(T0 Party, T1 Tier, T2 Last)
        {
            party = Party;
            tier = Tier;
            last = Last;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            PartyTierLast<T0, T1, T2> other = value as PartyTierLast<T0, T1, T2>;
            // Fields are compared in order party, tier, last, and the chain stops at the first
            // unequal one.
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(party, other.party) && EqualityComparer<T1>.Default.Equals(tier, other.tier) && EqualityComparer<T2>.Default.Equals(last, other.last);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Folds a third step into the pair formula: ((S + h0) * M + h1) * M + h2, where h0, h1
            // and h2 are the field hashes.
            return ((unchecked(-1560646870 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(party)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(tier)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(last);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            string format = "{{ Party = {0}, Tier = {1}, Last = {2} }}";
            object[] obj = new object[3]
            {
                default(object),
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = party;
            // Each null value prints as empty text. Otherwise the result reads like "{ Party = a,
            // Tier = 2, Last = b }".
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = tier;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            object[] args3 = obj;
            int num3 = 2;
            T2 val3 = last;
            args3[num3] = ((val3 != null) ? val3.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Six-value record. Every value takes part in equality, so two entries that differ only in
    /// HeroFirstName count as different keys.
    /// </summary>
    internal sealed class BattleRosterEntry<T0, T1, T2, T3, T4, T5>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 id;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 number;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 woundedNumber;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T3 isHero;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T4 heroName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T5 heroFirstName;

        [SpecialName]
        public T0 Id()
        {
            return id;
        }

        [SpecialName]
        public T1 Number()
        {
            return number;
        }

        [SpecialName]
        public T2 WoundedNumber()
        {
            return woundedNumber;
        }

        [SpecialName]
        public T3 IsHero()
        {
            return isHero;
        }

        [SpecialName]
        public T4 HeroName()
        {
            return heroName;
        }

        [SpecialName]
        public T5 HeroFirstName()
        {
            return heroFirstName;
        }

        [DebuggerHidden]
        public BattleRosterEntry(T0 Id, T1 Number, T2 WoundedNumber, T3 IsHero, T4 HeroName, T5 HeroFirstName)
        {
            id = Id;
            number = Number;
            woundedNumber = WoundedNumber;
            isHero = IsHero;
            heroName = HeroName;
            heroFirstName = HeroFirstName;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            BattleRosterEntry<T0, T1, T2, T3, T4, T5> other = value as BattleRosterEntry<T0, T1, T2, T3, T4, T5>;
            // Equality needs all six fields to match. A null HeroName equals only another null
            // HeroName.
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(id, other.id) && EqualityComparer<T1>.Default.Equals(number, other.number) && EqualityComparer<T2>.Default.Equals(woundedNumber, other.woundedNumber) && EqualityComparer<T3>.Default.Equals(isHero, other.isHero) && EqualityComparer<T4>.Default.Equals(heroName, other.heroName) && EqualityComparer<T5>.Default.Equals(heroFirstName, other.heroFirstName);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // The same seed-and-multiply fold runs over all six fields in declared order, from id
            // to heroFirstName.
            return (((((unchecked(1919452687 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(id)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(number)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(woundedNumber)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(isHero)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(heroName)) * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(heroFirstName);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            // With a count of 5, a wounded count of 1, a false hero flag and null names, the
            // output is "{ Id = x, Number = 5, WoundedNumber = 1, IsHero = False, HeroName = ,
            // HeroFirstName =  }".
            string format = "{{ Id = {0}, Number = {1}, WoundedNumber = {2}, IsHero = {3}, HeroName = {4}, HeroFirstName = {5} }}";
            object[] obj = new object[6]
            {
                default(object),
                default(object),
                default(object),
                default(object),
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = id;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = number;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            object[] args3 = obj;
            int num3 = 2;
            T2 val3 = woundedNumber;
            args3[num3] = ((val3 != null) ? val3.ToString() : null);
            object[] args4 = obj;
            int num4 = 3;
            T3 val4 = isHero;
            args4[num4] = ((val4 != null) ? val4.ToString() : null);
            object[] args5 = obj;
            int num5 = 4;
            T4 val5 = heroName;
            args5[num5] = ((val5 != null) ? val5.ToString() : null);
            object[] args6 = obj;
            int num6 = 5;
            T5 val6 = heroFirstName;
            args6[num6] = ((val6 != null) ? val6.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Pairs two values with value equality. If T1 is List&lt;string&gt;, two instances holding
    /// different lists with the same items are unequal, because List&lt;T&gt; compares by
    /// reference.
    /// </summary>
    internal sealed class MapEventReasons<T0, T1>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 mapEvent;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 reasons;

        [SpecialName]
        public T0 MapEvent()
        {
            return mapEvent;
        }

        [SpecialName]
        public T1 Reasons()
        {
            return reasons;
        }

        [DebuggerHidden]
        public MapEventReasons(T0 MapEvent, T1 Reasons)
        {
            mapEvent = MapEvent;
            reasons = Reasons;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            MapEventReasons<T0, T1> other = value as MapEventReasons<T0, T1>;
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(mapEvent, other.mapEvent) && EqualityComparer<T1>.Default.Equals(reasons, other.reasons);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            return (unchecked(511590395 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(mapEvent)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(reasons);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            string format = "{{ MapEvent = {0}, Reasons = {1} }}";
            object[] obj = new object[2]
            {
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = mapEvent;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = reasons;
            // For a collection type that does not override ToString, such as List<T>, the Reasons
            // part prints the type name rather than the items.
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Pairs a party with an index. Both must match for equality, so the same party at two indexes
    /// gives two distinct keys.
    /// </summary>
    internal sealed class PartyIndex<T0, T1>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 party;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 index;

        [SpecialName]
        public T0 Party()
        {
            return party;
        }

        [SpecialName]
        public T1 Index()
        {
            return index;
        }

        [DebuggerHidden]
        public PartyIndex(T0 Party, T1 Index)
        {
            party = Party;
            index = Index;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            PartyIndex<T0, T1> other = value as PartyIndex<T0, T1>;
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(party, other.party) && EqualityComparer<T1>.Default.Equals(index, other.index);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Same two-step fold as the other pairs, with its own seed constant. Equal pairs of
            // different classes are still unequal, because Equals checks the exact type.
            return (unchecked(-1234167192 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(party)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(index);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            string format = "{{ Party = {0}, Index = {1} }}";
            object[] obj = new object[2]
            {
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = party;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = index;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Entry comes first and party second. Equality and the hash both depend on that order.
    /// </summary>
    internal sealed class PartyPair<T0, T1>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 entry;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 party;

        [SpecialName]
        public T0 Entry()
        {
            return entry;
        }

        [SpecialName]
        public T1 Party()
        {
            return party;
        }

        [DebuggerHidden]
        public PartyPair(T0 Entry, T1 Party)
        {
            entry = Entry;
            party = Party;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            PartyPair<T0, T1> other = value as PartyPair<T0, T1>;
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(entry, other.entry) && EqualityComparer<T1>.Default.Equals(party, other.party);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Own seed constant, same fold: (S + hash of entry) * M + hash of party.
            return (unchecked(-1502062644 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(entry)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(party);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            string format = "{{ Entry = {0}, Party = {1} }}";
            object[] obj = new object[2]
            {
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = entry;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = party;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Pairs a party with a settlement. Equal when both match by their default comparers.
    /// </summary>
    internal sealed class PartySettlementPair<T0, T1>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 party;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 settlement;

        [SpecialName]
        public T0 Party()
        {
            return party;
        }

        [SpecialName]
        public T1 Settlement()
        {
            return settlement;
        }

        [DebuggerHidden]
        public PartySettlementPair(T0 Party, T1 Settlement)
        {
            party = Party;
            settlement = Settlement;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            PartySettlementPair<T0, T1> other = value as PartySettlementPair<T0, T1>;
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(party, other.party) && EqualityComparer<T1>.Default.Equals(settlement, other.settlement);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Same fold with its own seed constant.
            return (unchecked(610413451 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(party)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(settlement);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            string format = "{{ Party = {0}, Settlement = {1} }}";
            object[] obj = new object[2]
            {
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = party;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = settlement;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// Five-value record. ExpectedVisible and ActualVisible are stored separately, and Detail also
    /// takes part in equality. Two results with the same visibility but different detail text are
    /// therefore distinct.
    /// </summary>
    internal sealed class CheckResult<T0, T1, T2, T3, T4>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 entry;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 party;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 expectedVisible;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T3 actualVisible;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T4 detail;

        [SpecialName]
        public T0 Entry()
        {
            return entry;
        }

        [SpecialName]
        public T1 Party()
        {
            return party;
        }

        [SpecialName]
        public T2 ExpectedVisible()
        {
            return expectedVisible;
        }

        [SpecialName]
        public T3 ActualVisible()
        {
            return actualVisible;
        }

        [SpecialName]
        public T4 Detail()
        {
            return detail;
        }

        [DebuggerHidden]
        public CheckResult(T0 Entry, T1 Party, T2 ExpectedVisible, T3 ActualVisible, T4 Detail)
        {
            entry = Entry;
            party = Party;
            expectedVisible = ExpectedVisible;
            actualVisible = ActualVisible;
            detail = Detail;
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            CheckResult<T0, T1, T2, T3, T4> other = value as CheckResult<T0, T1, T2, T3, T4>;
            // The comparison chain stops at the first unequal field, in declared order.
            return (object)this == other || other != null && EqualityComparer<T0>.Default.Equals(entry, other.entry) && EqualityComparer<T1>.Default.Equals(party, other.party) && EqualityComparer<T2>.Default.Equals(expectedVisible, other.expectedVisible) && EqualityComparer<T3>.Default.Equals(actualVisible, other.actualVisible) && EqualityComparer<T4>.Default.Equals(detail, other.detail);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Folds all five field hashes in declared order, from entry to detail.
            return ((((unchecked(-408445259 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(entry)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(party)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(expectedVisible)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(actualVisible)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(detail);
        }

        [DebuggerHidden]
        public override string ToString()
        {
            // For flags true and false with a null detail, this prints "{ Entry = e, Party = p,
            // ExpectedVisible = True, ActualVisible = False, Detail =  }".
            string format = "{{ Entry = {0}, Party = {1}, ExpectedVisible = {2}, ActualVisible = {3}, Detail = {4} }}";
            object[] obj = new object[5]
            {
                default(object),
                default(object),
                default(object),
                default(object),
                default(object)
            };
            object[] args = obj;
            int num = 0;
            T0 val = entry;
            args[num] = ((val != null) ? val.ToString() : null);
            object[] args2 = obj;
            int num2 = 1;
            T1 val2 = party;
            args2[num2] = ((val2 != null) ? val2.ToString() : null);
            object[] args3 = obj;
            int num3 = 2;
            T2 val3 = expectedVisible;
            args3[num3] = ((val3 != null) ? val3.ToString() : null);
            object[] args4 = obj;
            int num4 = 3;
            T3 val4 = actualVisible;
            args4[num4] = ((val4 != null) ? val4.ToString() : null);
            object[] args5 = obj;
            int num5 = 4;
            T4 val5 = detail;
            args5[num5] = ((val5 != null) ? val5.ToString() : null);
            return string.Format((IFormatProvider)null, format, obj);
        }
    }

    /// <summary>
    /// A mutable set of flags that a caller fills in before classifying. It is passed to Apply
    /// by `in`, and only the getters are readonly members, so reading facts there makes no
    /// defensive copy. Calling a setter on an `in` parameter changes a copy, not the caller's
    /// value.
    /// </summary>
    internal struct CleanupFacts
    {
        /// <summary>
        /// All flags start false, so a fresh CleanupFacts passed to Apply is rejected with
        /// "not-client".
        /// </summary>
        private bool isClient;
        private bool isBanditLike;
        private bool isMainParty;
        private bool isGhostOrCoop;
        private bool isPatrolling;
        private bool isStationed;
        private bool isInSettlement;
        private bool isInMapEvent;
        private bool isMapEventSide;
        private bool isInBattle;
        private bool isBattleGuard;
        private bool isArmyMember;
        private bool isAttached;
        private bool isFollowingArmy;
        private bool isBesiegerCamp;

        [SpecialName]
        public readonly bool IsClient()
        {
            return isClient;
        }

        [SpecialName]
        public void SetIsClient(bool value)
        {
            isClient = value;
        }

        [SpecialName]
        public readonly bool IsBanditLike()
        {
            return isBanditLike;
        }

        /// <summary>
        /// Writes the flag read by IsBanditLike(), which Apply requires to be true.
        /// </summary>
        [SpecialName]
        public void SetIsDisposableKind(bool value)
        {
            isBanditLike = value;
        }

        [SpecialName]
        public readonly bool IsMainParty()
        {
            return isMainParty;
        }

        /// <summary>
        /// Writes the flag read by IsMainParty(); true rejects with "main-party".
        /// </summary>
        [SpecialName]
        public void SetIsMain(bool value)
        {
            isMainParty = value;
        }

        [SpecialName]
        public readonly bool IsGhostOrCoop()
        {
            return isGhostOrCoop;
        }

        /// <summary>
        /// Writes the flag read by IsGhostOrCoop(); true rejects with "ghost-or-coop".
        /// </summary>
        [SpecialName]
        public void SetIsCoopParty(bool value)
        {
            isGhostOrCoop = value;
        }

        [SpecialName]
        public readonly bool IsPatrolling()
        {
            return isPatrolling;
        }

        /// <summary>
        /// Writes the flag read by IsPatrolling(). Apply needs this flag or the stationed flag to
        /// be true.
        /// </summary>
        [SpecialName]
        public void SetActiveState(bool value)
        {
            isPatrolling = value;
        }

        [SpecialName]
        public readonly bool IsStationed()
        {
            return isStationed;
        }

        /// <summary>
        /// Writes the flag read by IsStationed(), the other half of the activity check in Apply.
        /// </summary>
        [SpecialName]
        public void SetPartyActiveState(bool value)
        {
            isStationed = value;
        }

        [SpecialName]
        public readonly bool IsInSettlement()
        {
            return isInSettlement;
        }

        /// <summary>
        /// Writes the flag read by IsInSettlement(); true rejects with "settlement".
        /// </summary>
        [SpecialName]
        public void SetOnSettlement(bool value)
        {
            isInSettlement = value;
        }

        [SpecialName]
        public readonly bool IsInMapEvent()
        {
            return isInMapEvent;
        }

        /// <summary>
        /// Writes the flag read by IsInMapEvent(), not the one read by IsInBattle(). True rejects
        /// with "map-event".
        /// </summary>
        [SpecialName]
        public void SetInBattle(bool value)
        {
            isInMapEvent = value;
        }

        [SpecialName]
        public readonly bool IsMapEventSide()
        {
            return isMapEventSide;
        }

        /// <summary>
        /// Writes the flag read by IsMapEventSide(); true rejects with "map-event-side".
        /// </summary>
        [SpecialName]
        public void SetHasMapEventSide(bool value)
        {
            isMapEventSide = value;
        }

        [SpecialName]
        public readonly bool IsInBattle()
        {
            return isInBattle;
        }

        /// <summary>
        /// Writes the flag read by IsInBattle(). Apply reports it under "battle-guard".
        /// </summary>
        [SpecialName]
        public void SetCounterpart(bool value)
        {
            isInBattle = value;
        }

        [SpecialName]
        public readonly bool IsBattleGuard()
        {
            return isBattleGuard;
        }

        /// <summary>
        /// Writes the flag read by IsBattleGuard(); true rejects with "battle-guard".
        /// </summary>
        [SpecialName]
        public void SetSettlementAssault(bool value)
        {
            isBattleGuard = value;
        }

        [SpecialName]
        public readonly bool IsArmyMember()
        {
            return isArmyMember;
        }

        /// <summary>
        /// Writes the flag read by IsArmyMember(); true rejects with "army".
        /// </summary>
        [SpecialName]
        public void SetInvolvedArmy(bool value)
        {
            isArmyMember = value;
        }

        [SpecialName]
        public readonly bool IsAttached()
        {
            return isAttached;
        }

        /// <summary>
        /// Writes the flag read by IsAttached(); true rejects with "attached".
        /// </summary>
        [SpecialName]
        public void SetLinkedParty(bool value)
        {
            isAttached = value;
        }

        [SpecialName]
        public readonly bool IsFollowingArmy()
        {
            return isFollowingArmy;
        }

        /// <summary>
        /// Writes the flag read by IsFollowingArmy(). Apply reports it under "attached" as well.
        /// </summary>
        [SpecialName]
        public void SetHasDependents(bool value)
        {
            isFollowingArmy = value;
        }

        [SpecialName]
        public readonly bool IsBesiegerCamp()
        {
            return isBesiegerCamp;
        }

        /// <summary>
        /// Writes the flag read by IsBesiegerCamp(); true rejects with "besieger-camp", the last
        /// rule checked.
        /// </summary>
        [SpecialName]
        public void SetOnBesiegerCamp(bool value)
        {
            isBesiegerCamp = value;
        }
    }

    internal static class CleanupPolicy
    {
        /// <summary>
        /// Checks run top to bottom and the first match returns, so moving a check changes which
        /// reason is reported. For example, a client party that is not bandit-like but is in a
        /// settlement gets "not-bandit-like", not "settlement".
        /// </summary>
        internal static CleanupDecision Apply(in CleanupFacts facts)
        {
            // Tested first, so a non-client result wins over every other flag, including the
            // all-false default.
            if (!facts.IsClient())
            {
                return Reject("not-client");
            }
            if (!facts.IsBanditLike())
            {
                return Reject("not-bandit-like");
            }
            if (facts.IsMainParty())
            {
                return Reject("main-party");
            }
            if (facts.IsGhostOrCoop())
            {
                return Reject("ghost-or-coop");
            }
            // Rejects only when both flags are false. Patrolling true with stationed false passes,
            // and so does the reverse.
            if (!facts.IsPatrolling() && !facts.IsStationed())
            {
                return Reject("inactive");
            }
            if (facts.IsInSettlement())
            {
                return Reject("settlement");
            }
            // Map-event checks come before the battle and army checks. A party flagged for both a
            // map event and an army is reported as "map-event".
            if (facts.IsInMapEvent())
            {
                return Reject("map-event");
            }
            if (facts.IsMapEventSide())
            {
                return Reject("map-event-side");
            }
            // Two different flags share one reason, so Reason() alone cannot tell which of them
            // was set.
            if (facts.IsInBattle() || facts.IsBattleGuard())
            {
                return Reject("battle-guard");
            }
            if (facts.IsArmyMember())
            {
                return Reject("army");
            }
            // As with the battle check, either flag gives the same "attached" reason.
            if (facts.IsAttached() || facts.IsFollowingArmy())
            {
                return Reject("attached");
            }
            // Last rule: a party that passes every earlier check but has this flag set is still
            // rejected.
            if (facts.IsBesiegerCamp())
            {
                return Reject("besieger-camp");
            }
            // This is reached only when the party is a client, bandit-like, neither the main party
            // nor ghost-or-coop, patrolling or stationed, and every later flag is false. It is the
            // only path that returns IsAllowed true.
            return new CleanupDecision(true, "host-absent");
        }

        /// <summary>
        /// Every rejection goes through here, so IsAllowed is false for each reason except
        /// "host-absent".
        /// </summary>
        private static CleanupDecision Reject(string reason)
        {
            return new CleanupDecision(false, reason);
        }
    }
}
