namespace BannerlordTogether;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;

public partial class SiegeSyncBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Matches a mobile party by exact StringId equality against TargetId; a null TargetId matches
    /// only parties whose StringId is also null.
    /// </summary>
    private sealed class BesiegerPartyIdMatcher
    {
        public string? TargetId;
        public BesiegerPartyIdMatcher()
        {
        }

        internal bool MatchesId(MobileParty party)
        {
            return party.StringId == TargetId;
        }
    }

    /// <summary>
    /// Matches a mobile party whose StringId equals the label of the held SiegePartyRefItem.
    /// </summary>
    private sealed class PartyRefIdLookup
    {
        public SiegePartyRefItem Item;
        public PartyRefIdLookup()
        {
        }

        internal bool MatchesItemId(MobileParty party)
        {
            return party.StringId == Item.GetLabel();
        }
    }

    private sealed class PartyBaseMatcher
    {
        public MobileParty? Target;
        public PartyBaseMatcher()
        {
        }

        /// <summary>
        /// A null PartyBase, or one with no MobileParty, is passed on as null, so the match then
        /// depends only on how IsSameParty treats null.
        /// </summary>
        internal bool MatchesParty(PartyBase party)
        {
            return IsSameParty(party?.MobileParty, Target);
        }
    }

    private sealed class MobilePartyClosure
    {
        public MobileParty? Target;
        public MobilePartyClosure()
        {
        }

        internal bool IsSameAs(MobileParty party)
        {
            return IsSameParty(party, Target);
        }
    }

    private sealed class MainPartyClosure
    {
        public MobileParty? Reference;
        public MainPartyClosure()
        {
        }

        internal bool IsSameAsReference(MobileParty party)
        {
            return IsSameParty(party, Reference);
        }

        /// <summary>
        /// True for any party other than Reference that is not listed in CoopSession.GhostPartyIds;
        /// a party with a null or empty StringId is never looked up and always counts as non-ghost.
        /// </summary>
        internal bool IsOtherNonGhost(MobileParty party)
        {
            return !IsSameParty(party, Reference) && (string.IsNullOrEmpty(party.StringId) || !CoopSession.GhostPartyIds.Contains(party.StringId));
        }
    }

    private sealed class PartyIdMatcher
    {
        public string? TargetId;
        public PartyIdMatcher()
        {
        }

        internal bool MatchesId(MobileParty party)
        {
            return party.StringId == TargetId;
        }
    }

    private sealed class OrdinalPartyIdMatcher
    {
        public MobileParty? Reference;
        public OrdinalPartyIdMatcher()
        {
        }

        /// <summary>
        /// Reference must be set before use, since its StringId is read directly.
        /// </summary>
        internal bool MatchesReferenceId(MobileParty party)
        {
            return string.Equals(party.StringId, Reference.StringId, StringComparison.Ordinal);
        }
    }

    private sealed class OrdinalMobilePartyMatcher
    {
        public MobileParty? Reference;
        public OrdinalMobilePartyMatcher()
        {
        }

        internal bool MatchesReferenceId(MobileParty party)
        {
            return string.Equals(party.StringId, Reference.StringId, StringComparison.Ordinal);
        }
    }

    private sealed class MemberTypeNameFilter
    {
        public string? TypeName;
        public MemberTypeNameFilter()
        {
        }

        /// <summary>
        /// Compares only the short type name, so types with the same name in different namespaces
        /// both match.
        /// </summary>
        internal bool MatchesPropertyType(System.Reflection.PropertyInfo property)
        {
            return property.PropertyType.Name == TypeName;
        }

        internal bool MatchesFieldType(System.Reflection.FieldInfo field)
        {
            return field.FieldType.Name == TypeName;
        }
    }

    /// <summary>
    /// Hand-written iterator that pairs PartyRefs and PartyNames by index. State 0 means not
    /// started, 1 means an item was yielded, -1 means running or finished, and -2 means an
    /// enumerable whose enumerator was never taken.
    /// </summary>
    private sealed class SiegePartyRefEnumerator : IEnumerable<SiegePartyRefItem>, IEnumerable, IEnumerator<SiegePartyRefItem>, IDisposable, IEnumerator
    {
        private int state;

        private SiegePartyRefItem current;

        private int initialThreadId;

        private BattlePartyRef[]? partyRefArray;
        public BattlePartyRef[]? PartyRefs;

        private string[]? partyNameArray;
        public string[]? PartyNames;

        private int count;

        private int index;
        [DebuggerHidden]
        public SiegePartyRefEnumerator(
            int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // Dispose puts the object back into the -2 state, so a later GetEnumerator call on the
            // same thread can reuse this instance.
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                    state = -1;
                    // Null arrays are treated as empty, so a null input yields nothing instead of
                    // throwing.
                    if (partyRefArray == null)
                    {
                        partyRefArray = Array.Empty<BattlePartyRef>();
                    }

                    if (partyNameArray == null)
                    {
                        partyNameArray = Array.Empty<string>();
                    }

                    // Runs to the longer array, so unequal lengths are padded rather than cut. For
                    // example, 3 refs and 1 name give 3 items.
                    count = Math.Max(partyRefArray.Length, partyNameArray.Length);
                    index = 0;
                    break;
                case 1:
                    state = -1;
                    index++;
                    break;
                default:
                    return false;
            }

            if (index >= count)
            {
                return false;
            }

            // Past the end of the shorter array, the missing slot is filled with a default
            // BattlePartyRef or an empty name.
            BattlePartyRef partyRef = index < partyRefArray!.Length ? partyRefArray[index] : default(BattlePartyRef);
            string partyName = index < partyNameArray!.Length ? partyNameArray[index] : "";
            current = SiegeSyncBehavior.BuildSiegePartyRefItem(partyRef, partyName);
            state = 1;
            return true;
        }

        SiegePartyRefItem IEnumerator<SiegePartyRefItem>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // Restarting is not supported; call GetEnumerator again to enumerate a second time.
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        IEnumerator<SiegePartyRefItem> IEnumerable<SiegePartyRefItem>.GetEnumerator()
        {
            SiegePartyRefEnumerator enumerator;
            // Reuses this instance only once, and only on the thread that created it. Every other
            // call gets a fresh enumerator, so concurrent enumerations never share index state.
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new SiegePartyRefEnumerator(0);
            }

            // The public arrays are copied into the enumerator when it is taken, so changing
            // PartyRefs or PartyNames later does not affect an enumeration already under way.
            enumerator.partyRefArray = PartyRefs;
            enumerator.partyNameArray = PartyNames;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<SiegePartyRefItem>)this).GetEnumerator();
        }
    }

    private enum HostEmptyKeepRecoveryResult
    {
        Idle,
        Active,
        Closed
    }

    /// <summary>
    /// Static slots for delegates that are shared between calls; a null entry means that delegate
    /// has not been set yet.
    /// </summary>
    private static class BattlePartyRefCache
    {
        public static Func<PartyBase, bool>? PartyFilter;
        public static Func<PartyBase, string>? PartyIdSelector;
        public static Func<SiegePartyRefItem, string>? PartyRefIdSelector;
        public static Func<MobileParty, BattlePartyRef>? PartyRefSelector;
    }
}
