/*
 * Supplies a set of static delegate slots and one shared instance whose methods match those
 * delegates' shapes: predicates, key selectors and label builders over settlements, registry
 * entries, parties and factions. The delegate fields are static references, so each starts as
 * null. The methods use only their arguments and static calls, never instance state, so the single
 * Instance11 object serves every delegate made from them. The SmokeTarget label methods mostly
 * ignore the target and return a LayerKind string, a fixed literal, a RemoteClanSync faction key
 * or the remote clan's StringId. The registry helpers chain in order: an entry filter on kind and
 * authority, a pairing with the MobileParty found by SyncId, pair filters on that party, and a
 * SyncId key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TestCommands;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Settlement query slots whose shapes match IsUnraidedVillage and GetSettlementId
            /// below: a Settlement predicate and a Settlement-to-string key.
            /// </summary>
            public static Func<Settlement, bool> IsUnraidedVillageFilter;
            public static Func<Settlement, string> SettlementIdSelector;
            /// <summary>
            /// Label slots of shape Func&lt;SmokeTarget, string&gt;. Of the SmokeTarget methods in
            /// this class, only the GetCampaignTextId ones read their argument. The rest return the
            /// same value for any target, including null.
            /// </summary>
            public static Func<SmokeTarget, string> HostDescriptor01;
            public static Func<SmokeTarget, string> HostDescriptor02;
            public static Func<SmokeTarget, string> HostDescriptor03;
            public static Func<SmokeTarget, string> HostDescriptor04;
            public static Func<SmokeTarget, string> HostDescriptor05;
            public static Func<SmokeTarget, string> HostDescriptor06;
            public static Func<SmokeTarget, string> HostDescriptor07;
            public static Func<SmokeTarget, string> HostDescriptor08;
            public static Func<SmokeTarget, string> HostDescriptor09;
            public static Func<SmokeTarget, string> HostDescriptor10;
            public static Func<SmokeTarget, string> HostDescriptor11;
            public static Func<SmokeTarget, string> HostDescriptor12;
            public static Func<SmokeTarget, string> HostDescriptor13;
            public static Func<SmokeTarget, string> HostDescriptor14;
            public static Func<SmokeTarget, string> HostDescriptor15;
            public static Func<SmokeTarget, string> HostDescriptor16;
            public static Func<SmokeTarget, string> HostDescriptor17;
            public static Func<SmokeTarget, string> HostDescriptor18;
            public static Func<SmokeTarget, string> HostDescriptor19;
            public static Func<SmokeTarget, string> HostDescriptor20;
            public static Func<SmokeTarget, string> HostDescriptor21;
            public static Func<SmokeTarget, string> HostDescriptor22;
            public static Func<SmokeTarget, string> HostDescriptor23;
            public static Func<SmokeTarget, string> HostDescriptor24;
            public static Func<SmokeTarget, string> HostDescriptor25;
            public static Func<SmokeTarget, string> HostDescriptor26;
            public static Func<SmokeTarget, string> HostDescriptor27;
            public static Func<SmokeTarget, string> HostDescriptor28;
            public static Func<SmokeTarget, string> HostDescriptor29;
            public static Func<SmokeTarget, string> HostDescriptor30;
            public static Func<SmokeTarget, string> HostDescriptor31;
            public static Func<SmokeTarget, string> HostDescriptor32;
            public static Func<SmokeTarget, string> HostDescriptor33;
            public static Func<SmokeTarget, string> HostDescriptor34;
            public static Func<SmokeTarget, string> HostDescriptor35;
            public static Func<SmokeTarget, string> HostDescriptor36;
            public static Func<SmokeTarget, string> HostDescriptor37;
            public static Func<SmokeTarget, string> HostDescriptor38;
            public static Func<SmokeTarget, string> HostDescriptor39;
            public static Func<SmokeTarget, string> HostDescriptor40;
            public static Func<SmokeTarget, string> HostDescriptor41;
            public static Func<SmokeTarget, string> HostDescriptor42;
            public static Func<SmokeTarget, string> HostDescriptor43;
            public static Func<SmokeTarget, string> HostDescriptor44;
            public static Func<SmokeTarget, string> HostDescriptor45;
            public static Func<SmokeTarget, string> HostDescriptor46;
            public static Func<SmokeTarget, string> HostDescriptor47;
            public static Func<SmokeTarget, string> HostDescriptor48;
            public static Func<SmokeTarget, string> HostDescriptor49;
            public static Func<SmokeTarget, string> HostDescriptor50;
            public static Func<SmokeTarget, string> HostDescriptor51;
            public static Func<SmokeTarget, string> HostDescriptor52;
            public static Func<SmokeTarget, string> HostDescriptor53;
            public static Func<SmokeTarget, string> HostDescriptor54;
            public static Func<SmokeTarget, string> HostDescriptor55;
            public static Func<SmokeTarget, string> HostDescriptor56;
            public static Func<SmokeTarget, string> HostDescriptor57;
            public static Func<SmokeTarget, string> HostDescriptor58;
            public static Func<SmokeTarget, string> HostDescriptor59;
            public static Func<SmokeTarget, string> HostDescriptor60;
            public static Func<SmokeTarget, string> HostDescriptor61;
            public static Func<SmokeTarget, string> HostDescriptor62;
            public static Func<SmokeTarget, string> HostDescriptor63;
            public static Func<SmokeTarget, string> HostDescriptor64;
            public static Func<SmokeTarget, string> HostDescriptor65;
            public static Func<SmokeTarget, string> HostDescriptor66;
            public static Func<SmokeTarget, string> HostDescriptor67;
            public static Func<SmokeTarget, string> HostDescriptor68;
            public static Func<SmokeTarget, string> HostDescriptor69;
            public static Func<SmokeTarget, string> HostDescriptor70;
            public static Func<SmokeTarget, string> HostDescriptor71;
            public static Func<SmokeTarget, string> HostDescriptor72;
            public static Func<SmokeTarget, string> HostDescriptor73;
            public static Func<SmokeTarget, string> HostDescriptor74;
            public static Func<SmokeTarget, string> HostDescriptor75;
            public static Func<SmokeTarget, string> HostDescriptor76;
            public static Func<SmokeTarget, string> HostDescriptor77;
            public static Func<SmokeTarget, string> HostDescriptor78;
            public static Func<SmokeTarget, string> HostDescriptor79;
            public static Func<SmokeTarget, string> HostDescriptor80;
            public static Func<SmokeTarget, string> HostDescriptor81;
            public static Func<SmokeTarget, string> HostDescriptor82;
            public static Func<SmokeTarget, string> HostDescriptor83;
            public static Func<SmokeTarget, string> HostDescriptor84;
            public static Func<SmokeTarget, string> HostDescriptor85;
            /// <summary>
            /// First registry runs, three blocks of five slots each: an entry predicate, an
            /// entry-to-pair selector, a pair filter, a ulong pair key, and a second pair filter.
            /// The pipeline methods A through E below fit these shapes.
            /// </summary>
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyWarPartyOfLeader;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector01;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter01;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector01;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter02;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> PartyRecordFilter01;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector02;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter03;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector02;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter04;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> PartyRecordFilter02;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector03;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter05;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector03;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter06;
            /// <summary>
            /// More SmokeTarget label slots, with the same shape as HostDescriptor01 to 85.
            /// </summary>
            public static Func<SmokeTarget, string> HostDescriptor86;
            public static Func<SmokeTarget, string> HostDescriptor87;
            public static Func<SmokeTarget, string> HostDescriptor88;
            public static Func<SmokeTarget, string> HostDescriptor89;
            public static Func<SmokeTarget, string> HostDescriptor90;
            public static Func<SmokeTarget, string> HostDescriptor91;
            public static Func<SmokeTarget, string> HostDescriptor92;
            public static Func<SmokeTarget, string> HostDescriptor93;
            public static Func<SmokeTarget, string> HostDescriptor94;
            public static Func<SmokeTarget, string> HostDescriptor95;
            public static Func<SmokeTarget, string> HostDescriptor96;
            public static Func<SmokeTarget, string> HostDescriptor97;
            public static Func<SmokeTarget, string> HostDescriptor98;
            public static Func<SmokeTarget, string> HostDescriptor99;
            public static Func<SmokeTarget, string> HostDescriptor100;
            public static Func<SmokeTarget, string> HostDescriptor101;
            public static Func<SmokeTarget, string> HostDescriptor102;
            public static Func<SmokeTarget, string> HostDescriptor103;
            public static Func<SmokeTarget, string> HostDescriptor104;
            public static Func<SmokeTarget, string> HostDescriptor105;
            public static Func<SmokeTarget, string> HostDescriptor106;
            public static Func<SmokeTarget, string> HostDescriptor107;
            public static Func<SmokeTarget, string> HostDescriptor108;
            /// <summary>
            /// Faction predicates. IsClanSelected02, IsClanSelected03 and IsKingdomSelected02 below
            /// have the same shapes.
            /// </summary>
            public static Func<Clan, bool> IsClanSelected;
            public static Func<Kingdom, bool> IsKingdomSelected;
            public static Func<SmokeTarget, string> HostDescriptor109;
            public static Func<SmokeTarget, string> HostDescriptor110;
            public static Func<SmokeTarget, string> HostDescriptor111;
            public static Func<SmokeTarget, string> HostDescriptor112;
            /// <summary>
            /// Two runs that end in two ulong pair keys in place of a trailing pair filter. Each
            /// run is an entry predicate, a pair selector, one pair filter and two key selectors.
            /// </summary>
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected01;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector04;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter07;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector04;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector05;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected02;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector05;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter08;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector06;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector07;
            /// <summary>
            /// A settlement predicate and name key, followed by a registry run that filters and
            /// keys raw entries without pairing them to a MobileParty, as n does.
            /// </summary>
            public static Func<Settlement, bool> IsSettlementSelected01;
            public static Func<Settlement, string> SettlementNameSelector01;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected03;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector01;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector02;
            public static Func<SmokeTarget, string> HostDescriptor113;
            public static Func<SmokeTarget, string> HostDescriptor114;
            public static Func<SmokeTarget, string> HostDescriptor115;
            public static Func<SmokeTarget, string> HostDescriptor116;
            public static Func<SmokeTarget, string> HostDescriptor117;
            public static Func<SmokeTarget, string> HostDescriptor118;
            /// <summary>
            /// Two more paired runs with the same five-slot layout as the block at
            /// IsPartyRecordSelected01.
            /// </summary>
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected04;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector06;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter09;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector08;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector09;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected05;
            public static Func<WorldPartyRegistry.RegistryEntry, PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> PartyPairSelector07;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, bool> PartyPairFilter10;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector10;
            public static Func<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>, ulong> PartyPairKeySelector11;
            /// <summary>
            /// Label slots over ArmySmokeTarget, not SmokeTarget. A SmokeTarget method cannot be
            /// stored here unless ArmySmokeTarget converts to SmokeTarget.
            /// </summary>
            public static Func<ArmySmokeTarget, string> HostPartyLabel01;
            public static Func<ArmySmokeTarget, string> HostPartyLabel02;
            public static Func<ArmySmokeTarget, string> HostPartyLabel03;
            public static Func<ArmySmokeTarget, string> HostPartyLabel04;
            /// <summary>
            /// Repeating groups: a settlement predicate and name key, then an unpaired entry
            /// predicate with two ulong keys.
            /// </summary>
            public static Func<Settlement, bool> IsSettlementSelected02;
            public static Func<Settlement, string> SettlementNameSelector02;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected06;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector03;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector04;
            public static Func<Settlement, bool> IsSettlementSelected03;
            public static Func<Settlement, string> SettlementNameSelector03;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected07;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector05;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector06;
            /// <summary>
            /// These are Predicate&lt;CharacterObject&gt;, not Func&lt;CharacterObject, bool&gt;.
            /// C# does not convert between the two delegate types even though their signatures
            /// match, so only a Predicate can fill these slots.
            /// </summary>
            public static Predicate<CharacterObject> IsCharacterSelected01;
            public static Predicate<CharacterObject> IsCharacterSelected02;
            public static Func<Settlement, bool> IsSettlementSelected04;
            public static Func<Settlement, string> SettlementNameSelector04;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected08;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector07;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector08;
            public static Predicate<CharacterObject> IsCharacterSelected03;
            public static Predicate<CharacterObject> IsCharacterSelected04;
            /// <summary>
            /// A string predicate and a Hero-to-string key. A(string) and A(Hero) below have these
            /// shapes.
            /// </summary>
            public static Func<string, bool> IsTextSelected;
            public static Func<Hero, string> HeroNameSelector;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected09;
            /// <summary>
            /// Slots that map a value to its own type (ulong, char, string). They sit among entry
            /// filters and SyncId keys, which are also ulong-based.
            /// </summary>
            public static Func<ulong, ulong> IdIdentity;
            public static Func<WorldPartyRegistry.RegistryEntry, ulong> PartyRecordKeySelector09;
            public static Func<WorldPartyRegistry.RegistryEntry, bool> IsPartyRecordSelected10;
            public static Func<SmokeTarget, string> HostDescriptor119;
            public static Func<SmokeTarget, string> HostDescriptor120;
            public static Func<SmokeTarget, string> HostDescriptor121;
            public static Func<SmokeTarget, string> HostDescriptor122;
            public static Func<SmokeTarget, string> HostDescriptor123;
            /// <summary>
            /// MobileParty filters, counts and names, plus Army and PartyBase selectors.
            /// PartyBaseMapEventSelector yields a MapEvent per party.
            /// </summary>
            public static Func<MobileParty, bool> IsMobilePartySelected01;
            public static Func<char, char> CharIdentity01;
            public static Func<MobileParty, int> MobilePartyCountSelector;
            public static Func<MobileParty, string> MobilePartyNameSelector01;
            public static Func<MobileParty, string> MobilePartyNameSelector02;
            public static Func<Army, bool> IsArmySelected;
            public static Func<PartyBase, MapEvent> PartyBaseMapEventSelector;
            public static Func<char, char> CharIdentity02;
            /// <summary>
            /// Maps a (string, int) value tuple to an int. It is the only tuple-based slot here.
            /// </summary>
            public static Func<ValueTuple<string, int>, int> TupleCountSelector;
            /// <summary>
            /// TroopRosterElement predicates and a settlement predicate. IsSiegeProgressSelected is
            /// another Predicate rather than a Func.
            /// </summary>
            public static Func<TroopRosterElement, bool> IsTroopRosterElementSelected01;
            public static Func<Settlement, bool> IsSettlementSelected05;
            public static Func<TroopRosterElement, bool> IsTroopRosterElementSelected02;
            public static Func<TroopRosterElement, bool> IsTroopRosterElementSelected03;
            public static Predicate<SiegeEvent.SiegeEngineConstructionProgress> IsSiegeProgressSelected;
            /// <summary>
            /// A string-to-MobileParty lookup, followed by more MobileParty filters and names, four
            /// settlement predicates and a string identity.
            /// </summary>
            public static Func<string, MobileParty> MobilePartyLookup;
            public static Func<MobileParty, bool> IsMobilePartySelected02;
            public static Func<MobileParty, string> MobilePartyNameSelector03;
            public static Func<string, string> TextIdentity;
            public static Func<MobileParty, bool> IsMobilePartySelected03;
            public static Func<Settlement, bool> IsSettlementSelected06;
            public static Func<Settlement, bool> IsSettlementSelected07;
            public static Func<Settlement, bool> IsSettlementSelected08;
            public static Func<Settlement, bool> IsSettlementSelected09;
            public static Func<MobileParty, bool> IsMobilePartySelected04;
            public static Func<MobileParty, string> MobilePartyNameSelector04;
            /// <summary>
            /// Takes groups keyed by string with MobileParty elements, the type Enumerable.GroupBy
            /// yields for parties grouped by a string key, and maps each group to a string.
            /// </summary>
            public static Func<IGrouping<string, MobileParty>, string> GroupLeaderNameSelector;
            public static Func<MobileParty, string> MobilePartyNameSelector05;
            public static Func<MobileParty, string> MobilePartyNameSelector06;
            /// <summary>
            /// Troop count and name key pairs, used twice, followed by party filters and three int
            /// count keys.
            /// </summary>
            public static Func<TroopRosterElement, int> TroopCountSelector01;
            public static Func<TroopRosterElement, string> TroopNameSelector01;
            public static Func<TroopRosterElement, int> TroopCountSelector02;
            public static Func<TroopRosterElement, string> TroopNameSelector02;
            public static Func<MobileParty, bool> IsMobilePartySelected05;
            public static Func<MobileParty, int> MobilePartyCountSelector02;
            public static Func<MobileParty, int> MobilePartyCountSelector03;
            public static Func<MobileParty, int> MobilePartyCountSelector04;
            public static Func<MobileParty, string> MobilePartyNameSelector07;
            public static Func<MobileParty, string> MobilePartyNameSelector08;
            public static Func<Hideout, bool> IsHideoutSelected01;
            /// <summary>
            /// Maps a hideout to a sequence of party/settlement pairs, which fits SelectMany. The
            /// two name keys after it read those pairs.
            /// </summary>
            public static Func<Hideout, IEnumerable<PartySettlementPair<MobileParty, Settlement>>> HideoutPartySettlementSelector;
            public static Func<PartySettlementPair<MobileParty, Settlement>, string> PartySettlementNameSelector01;
            public static Func<PartySettlementPair<MobileParty, Settlement>, string> PartySettlementNameSelector02;
            public static Func<Settlement, bool> IsSettlementSelected10;
            public static Func<Settlement, string> SettlementNameSelector05;
            public static Func<MobileParty, bool> IsMobilePartySelected06;
            public static Func<MobileParty, bool> IsMobilePartySelected07;
            public static Func<Hideout, bool> IsHideoutSelected02;
            public static Func<Hideout, int> HideoutCountSelector;
            public static Func<Hideout, string> HideoutNameSelector;
            /// <summary>
            /// Clan, kingdom and hero filters with name keys. The three KingdomNameSelector slots
            /// all share one shape.
            /// </summary>
            public static Func<Clan, bool> IsClanSelected02;
            public static Func<Clan, string> ClanNameSelector;
            public static Func<MobileParty, bool> IsMobilePartySelected08;
            public static Func<Kingdom, bool> IsKingdomSelected02;
            public static Func<Kingdom, string> KingdomNameSelector01;
            public static Func<Kingdom, string> KingdomNameSelector02;
            public static Func<Kingdom, string> KingdomNameSelector03;
            public static Func<Clan, bool> IsClanSelected03;
            public static Func<Hero, bool> IsHeroSelected;

            /// <summary>
            /// Shared instance. A delegate made from an instance method keeps this object as its
            /// target. The class has no instance fields, so one object serves all calls.
            /// </summary>
            public static readonly DelegateCache Instance11 = new DelegateCache();

            /// <summary>
            /// Empty constructor. All fields are static, so [Serializable] gives instances no
            /// member data to write.
            /// </summary>
            public DelegateCache()
            {
            }

            /// <summary>
            /// Accepts a settlement only when it is a village, is neither under raid nor raided,
            /// has no map event on its party, and has a map faction. Example: a village with all
            /// flags false, Party.MapEvent null and MapFaction set returns true. If that village's
            /// party is in a battle, it returns false.
            /// </summary>
            internal bool IsUnraidedVillage(Settlement settlement)
            {
                // The three flags are tested before Party is read. The && operators short-circuit,
                // so a raided village returns false without touching its party.
                if (settlement.IsVillage && !settlement.IsUnderRaid && !settlement.IsRaided)
                {
                    // The null-conditional makes a settlement with a null Party count as having no
                    // map event, so this line does not throw.
                    if (settlement.Party?.MapEvent == null)
                    {
                        // Last gate: a village that passes every other test but has no MapFaction
                        // still returns false.
                        return settlement.MapFaction != null;
                    }
                }
                // Reached by non-villages, by villages under raid or already raided, and by
                // villages whose party has a map event.
                return false;
            }

            /// <summary>
            /// Uses StringId as the key, so the settlement must be non-null. Settlements with equal
            /// StringIds map to the same key.
            /// </summary>
            internal string GetSettlementId(Settlement settlement)
            {
                return settlement.StringId;
            }

            /// <summary>
            /// Returns the string form of LayerKind.Value1 without reading the target.
            /// GetPrimarySideKey02 to 22 have the same body and give the same string.
            /// </summary>
            internal string GetPrimarySideKey01(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            /// <summary>
            /// Always the literal "player_faction", whatever the target. Every GetPlayerFactionTag
            /// method returns this same literal.
            /// </summary>
            internal string GetPlayerFactionTag01(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPrimarySideKey02(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            /// <summary>
            /// Calls RemoteClanSync.GetFactionKey with LayerKind.Value1 each time it runs. The
            /// result depends on what that call returns then, not on the target.
            /// </summary>
            internal string GetLocalizedSideName01(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            /// <summary>
            /// Fixed display name. The target is not read, so a null target still gets this string.
            /// </summary>
            internal string GetHostCaravanerName(SmokeTarget target)
            {
                return "BT E2E Host Caravaner";
            }

            internal string GetPrimarySideKey03(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPlayerFactionTag02(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPrimarySideKey04(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetLocalizedSideName02(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            /// <summary>
            /// Fixed display name with no argument dependence, like GetHostCaravanerName.
            /// </summary>
            internal string GetHostWarLeaderName(SmokeTarget target)
            {
                return "BT E2E Host War Leader";
            }

            /// <summary>
            /// The string form of LayerKind.Value2, paired with the Value1 keys. Value2 is also the
            /// authority that IsWarPartyOfLeader and IsClientCaravan require.
            /// </summary>
            internal string GetSecondarySideKey01(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey02(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            /// <summary>
            /// The StringId of the clan from RemoteClanSync.FindRemoteClan, or "" when that call
            /// gives null or the StringId is null. The ?? means the result is never null.
            /// </summary>
            internal string GetPlayerLeaderId01(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag03(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetSecondarySideKey03(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey04(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetPlayerLeaderId02(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag04(SmokeTarget target)
            {
                return "player_faction";
            }

            /// <summary>
            /// Same Value1 string as GetPrimarySideKey01, computed again on each call.
            /// </summary>
            internal string GetPrimarySideKey05(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPlayerFactionTag05(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPrimarySideKey06(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            /// <summary>
            /// Same faction-key call as GetLocalizedSideName01, so both return the same result at a
            /// given moment.
            /// </summary>
            internal string GetLocalizedSideName03(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            internal string GetPrimarySideKey07(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPlayerFactionTag06(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPrimarySideKey08(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetLocalizedSideName04(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            internal string GetSecondarySideKey05(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey06(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            /// <summary>
            /// Looks up the remote clan on every call. If the clan found changes between calls,
            /// later calls return the new StringId.
            /// </summary>
            internal string GetPlayerLeaderId03(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId04(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPrimarySideKey09(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey10(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetSecondarySideKey07(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey08(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetPrimarySideKey11(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey12(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetSecondarySideKey09(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey10(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetPlayerLeaderId05(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId06(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag07(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag08(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerLeaderId07(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId08(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag09(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag10(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerLeaderId09(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId10(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag11(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag12(SmokeTarget target)
            {
                return "player_faction";
            }

            /// <summary>
            /// Another Value1 key that ignores its argument, like the other GetPrimarySideKey
            /// methods.
            /// </summary>
            internal string GetPrimarySideKey13(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey14(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetSecondarySideKey11(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey12(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey13(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey14(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetPrimarySideKey15(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey16(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey17(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey18(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            /// <summary>
            /// Same lookup and empty-string fallback as GetPlayerLeaderId01.
            /// </summary>
            internal string GetPlayerLeaderId11(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId12(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag13(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag14(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag15(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag16(SmokeTarget target)
            {
                return "player_faction";
            }

            /// <summary>
            /// Value1 faction key again. The GetLocalizedSideName methods all pass Value1 and never
            /// Value2.
            /// </summary>
            internal string GetLocalizedSideName05(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            internal string GetLocalizedSideName06(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            internal string GetSecondarySideKey15(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetSecondarySideKey16(SmokeTarget target)
            {
                return LayerKind.Value2.ToString();
            }

            internal string GetPrimarySideKey19(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey20(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey21(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPrimarySideKey22(SmokeTarget target)
            {
                return LayerKind.Value1.ToString();
            }

            internal string GetPlayerLeaderId13(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerLeaderId14(SmokeTarget target)
            {
                return RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            internal string GetPlayerFactionTag17(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag18(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag19(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetPlayerFactionTag20(SmokeTarget target)
            {
                return "player_faction";
            }

            internal string GetLocalizedSideName07(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            internal string GetLocalizedSideName08(SmokeTarget target)
            {
                return RemoteClanSync.GetFactionKey(LayerKind.Value1);
            }

            /// <summary>
            /// The only SmokeTarget label here that reads its argument. It returns target.HostName,
            /// so a null target throws NullReferenceException. GetCampaignTextId02 and 03 are the
            /// same.
            /// </summary>
            internal string GetCampaignTextId01(SmokeTarget target)
            {
                return target.HostName;
            }

            internal string GetCampaignTextId02(SmokeTarget target)
            {
                return target.HostName;
            }

            internal string GetCampaignTextId03(SmokeTarget target)
            {
                return target.HostName;
            }

            /// <summary>
            /// True only when both tests hold: kind WarParty and authority LayerKind.Value2.
            /// Example: a WarParty entry with Value1 gives false, a Caravan entry with Value2 gives
            /// false, and a WarParty entry with Value2 gives true.
            /// </summary>
            internal bool IsWarPartyOfLeader(WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.WarParty && entry.Authority == LayerKind.Value2;
            }

            /// <summary>
            /// Pairs the entry with the MobileParty that WorldPartyRegistry.FindRegisteredParty
            /// returns for its SyncId under WarParty, whatever entry.Kind is. That kind matches the
            /// entries IsWarPartyOfLeader admits. Later pair filters null-check Party().
            /// </summary>
            internal PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> CreatePartyPair(WorldPartyRegistry.RegistryEntry entry)
            {
                return new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty));
            }

            // The query steps of the client-asset captures: a registered party must still be
            // active, candidates are ordered by sync id, and the one taken has a leader.
            internal bool A(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party()?.IsActive == true;
            /// <summary>
            /// Sort key for the war pipeline: the entry's ulong SyncId, read from the pair without
            /// touching the party, so it also works for pairs with no party.
            /// </summary>
            internal ulong a(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Entry().SyncId;
            /// <summary>
            /// Keeps pairs whose party has a leader hero. A null Party makes the left side null,
            /// which is not equal to null's opposite test, so it gives false and missing parties
            /// drop out too.
            /// </summary>
            internal bool B(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party()?.LeaderHero != null;
            /// <summary>
            /// Several one-letter names here are overloaded by parameter type. When one becomes a
            /// delegate, C# binds the overload that matches the delegate's parameter types, so a
            /// signature change can move a binding to another method. This one filters entries
            /// through IsClientCaravan.
            /// </summary>
            internal bool B(WorldPartyRegistry.RegistryEntry entry) => IsClientCaravan(entry);
            /// <summary>
            /// Caravan form of CreatePartyPair: the same SyncId lookup, but under
            /// WorldPartyKind.Caravan.
            /// </summary>
            internal PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> b(WorldPartyRegistry.RegistryEntry entry) => new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan));
            /// <summary>
            /// Active check for caravan pairs. A null Party gives null == true, which is false, so
            /// only found and active parties pass.
            /// </summary>
            internal bool b(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party()?.IsActive == true;
            /// <summary>
            /// SyncId key for caravan pairs, with the same body as a.
            /// </summary>
            internal ulong C(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Entry().SyncId;
            /// <summary>
            /// Entry filter for the war-party run. It forwards to IsWarPartyOfLeader, so the kind
            /// and authority test lives in one place.
            /// </summary>
            internal bool C(WorldPartyRegistry.RegistryEntry entry) => IsWarPartyOfLeader(entry);
            /// <summary>
            /// Looser than the active checks: it keeps any pair whose party was found, active or
            /// not.
            /// </summary>
            internal bool c(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party() != null;
            /// <summary>
            /// Forwards to CreatePartyPair, so c(entry) and that method always perform the same
            /// WarParty lookup.
            /// </summary>
            internal PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> c(WorldPartyRegistry.RegistryEntry entry) => CreatePartyPair(entry);
            /// <summary>
            /// Same active test as A and b(pair): a pair passes only if its party exists and
            /// IsActive is true.
            /// </summary>
            internal bool D(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party()?.IsActive == true;
            /// <summary>
            /// SyncId key again. Equal ids give equal keys, so pairs with equal ids have no defined
            /// relative order from this key alone.
            /// </summary>
            internal ulong d(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Entry().SyncId;
            /// <summary>
            /// Leader check with the same body as B(pair), so it gives the same result as B for the
            /// same pair.
            /// </summary>
            internal bool E(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) => pair.Party()?.LeaderHero != null;

            /// <summary>
            /// True for any string with at least one character. Both null and "" return false.
            /// </summary>
            internal bool A(string text) => !string.IsNullOrEmpty(text);
            /// <summary>
            /// Keys a hero by StringId. The hero must be non-null, since nothing checks it before
            /// the access.
            /// </summary>
            internal string A(Hero hero) => hero.StringId;

            /// <summary>
            /// Matches every caravan entry whatever its authority, unlike IsClientCaravan, which
            /// also requires LayerKind.Value2. O has the same body.
            /// </summary>
            internal bool N(WorldPartyRegistry.RegistryEntry entry) => entry.Kind == WorldPartyKind.Caravan;
            /// <summary>
            /// SyncId key for raw entries, used where entries are ordered without first being
            /// paired to a MobileParty.
            /// </summary>
            internal ulong n(WorldPartyRegistry.RegistryEntry entry) => entry.SyncId;
            /// <summary>
            /// Same kind-only caravan test as N. The two return the same result for any entry.
            /// </summary>
            internal bool O(WorldPartyRegistry.RegistryEntry entry) => entry.Kind == WorldPartyKind.Caravan;

            /// <summary>
            /// Caravan entries held under the client's owner slot, the caravan form of the
            /// war-party filter above.
            /// </summary>
            private static bool IsClientCaravan(WorldPartyRegistry.RegistryEntry entry)
            {
                // The kind test runs first. Example: a Caravan entry with authority Value1 fails
                // the second test and returns false, a WarParty entry with Value2 fails the first,
                // and only a Caravan with Value2 returns true.
                return entry.Kind == WorldPartyKind.Caravan && entry.Authority == LayerKind.Value2;
            }
        }
    }
}
