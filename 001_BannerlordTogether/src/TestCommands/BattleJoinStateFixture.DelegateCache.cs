/*
 * Holds small single-argument helpers: key selectors, predicates and formatters whose signatures
 * fit LINQ's Where, OrderBy, Select and GroupBy over parties, heroes, roster elements, groups and
 * PartyRecord values. Many take a party id, resolve it through
 * BattleJoinStateFixture.FindMobileParty and render what they find as a colon-separated signature
 * string, with a "missing" or "none" marker when the lookup fails. The Build*Result methods pair a
 * registry entry with its party and set expected visibility, from the entry's owner slot, against
 * actual visibility from DescribePartyKind. The matching Is*Mismatch and Describe*Mismatch methods
 * then filter and print those results. RosterSignature creates its delegates once, stores them in
 * fields and reuses them on later calls.
 */
namespace TestCommands {
  internal static partial class BattleJoinStateFixture {
    private sealed partial class DelegateCache {
      /// <summary>
      /// Identity selector: the key comes back unchanged, null included, so strings can be grouped
      /// or ordered by themselves. The other PassThroughKey variants below behave the same way.
      /// </summary>
      internal string IdentityKey2(string key) {
        return key;
      }

      /// <summary>
      /// A null StringId becomes an empty string, so callers that key or join on it never get null.
      /// The hero itself must not be null.
      /// </summary>
      internal string HeroStringId(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId ?? "";
      }

      /// <summary>
      /// The sync id and kind from the lookup are discarded; only whether the registry knows the
      /// party decides the answer.
      /// </summary>
      internal bool IsPartyTracked(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        ulong syncId;
        BannerlordTogether.WorldPartyKind kind;
        return WorldPartyRegistry.TryGetRegisteredParty(party, out syncId, out kind);
      }

      /// <summary>
      /// The lookup's boolean result is ignored, so an unregistered party still gets a key, built
      /// from whatever the call assigned to the out parameters. For example, party "p1" registered
      /// with sync id 7 as a Caravan gives "p1:7:Caravan", since the enum formats by name.
      /// </summary>
      internal string PartyKeyWithKind(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        ulong syncId;
        BannerlordTogether.WorldPartyKind kind;
        WorldPartyRegistry.TryGetRegisteredParty(party, out syncId, out kind);
        return string.Format("{0}:{1}:{2}", party.StringId, syncId, kind);
      }

      internal string PassThroughKey(string key) {
        return key;
      }

      /// <summary>
      /// Expected visibility is true when the entry's Authority is the local owner slot. Actual
      /// visibility is DescribePartyKind's answer for the Caravan kind on the paired party, which
      /// also supplies the detail text. The result carries entry, party, expected, actual and
      /// detail, in that order, for the mismatch filter and formatter below.
      /// </summary>
      internal global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> BuildFirstKindResult(
        (WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty) pair
      ) {
        bool expected = BattleJoinStateFixture.IsLocalOwnerSlot(pair.Item1.Authority);
        bool actual = BattleJoinStateFixture.DescribePartyKind(
          BannerlordTogether.WorldPartyKind.Caravan, pair.Item2, out string detail
        );
        return new global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string>(
          pair.Item1, pair.Item2, expected, actual, detail
        );
      }

      /// <summary>
      /// This counts as a mismatch in either direction: expected visible but not actual, or actual
      /// visible but not expected.
      /// </summary>
      internal bool IsFirstKindMismatch(
        global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> result
      ) {
        return result.ExpectedVisible() != result.ActualVisible();
      }

      /// <summary>
      /// Booleans print as 1 or 0. For example, sync id 12, party "p1", expected true and actual
      /// false give "12:&lt;authority&gt;:p1:expected=1:actual=0:&lt;detail&gt;".
      /// </summary>
      internal string DescribeFirstKindMismatch(
        global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> result
      ) {
        return string.Format(
          "{0}:{1}:{2}:expected={3}:actual={4}:{5}", new object[] { result.Entry().SyncId, result.Entry().Authority,
                                                                    result.Party().StringId, result.ExpectedVisible() ? 1 : 0,
                                                                    result.ActualVisible() ? 1 : 0, result.Detail() }
        );
      }

      internal string PassThroughKeyB(string key) {
        return key;
      }

      /// <summary>
      /// Has the same shape as BuildFirstKindResult, but expected comes from IsHostOwnerSlot and
      /// actual is checked for the WarParty kind.
      /// </summary>
      internal global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> BuildSecondKindResult(
        (WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty) pair
      ) {
        bool expected = BattleJoinStateFixture.IsHostOwnerSlot(pair.Item1.Authority);
        bool actual = BattleJoinStateFixture.DescribePartyKind(
          BannerlordTogether.WorldPartyKind.WarParty, pair.Item2, out string detail
        );
        return new global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string>(
          pair.Item1, pair.Item2, expected, actual, detail
        );
      }

      /// <summary>
      /// Uses the same inequality test as IsFirstKindMismatch, applied to results from
      /// BuildSecondKindResult.
      /// </summary>
      internal bool IsSecondKindMismatch(
        global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> result
      ) {
        return result.ExpectedVisible() != result.ActualVisible();
      }

      /// <summary>
      /// Uses the same layout as DescribeFirstKindMismatch, so lines from both kinds can be read
      /// side by side.
      /// </summary>
      internal string DescribeSecondKindMismatch(
        global::Diagnostics.CheckResult<WorldPartyRegistry.RegistryEntry, TaleWorlds.CampaignSystem.Party.MobileParty, bool, bool, string> result
      ) {
        return string.Format(
          "{0}:{1}:{2}:expected={3}:actual={4}:{5}", new object[] { result.Entry().SyncId, result.Entry().Authority,
                                                                    result.Party().StringId, result.ExpectedVisible() ? 1 : 0,
                                                                    result.ActualVisible() ? 1 : 0, result.Detail() }
        );
      }

      internal string PassThroughKeyC(string key) {
        return key;
      }

      internal string PartyStringId(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      internal string PassThroughKeyD(string key) {
        return key;
      }

      /// <summary>
      /// The enum is cast to its integer value and formatted with the invariant culture, so the
      /// text stays the same in any locale. An index with value 2 gives "2".
      /// </summary>
      internal string FormationIndexText(TaleWorlds.MountAndBlade.Formation formation) {
        return ((int)formation.FormationIndex).ToString(System.Globalization.CultureInfo.InvariantCulture);
      }

      internal string CharacterStringId(TaleWorlds.CampaignSystem.CharacterObject character) {
        return character.StringId;
      }

      /// <summary>
      /// Tests whether the party's StringId is in the session's ghost id set. The party must not be
      /// null; IsGhostPartyChecked further down is the null-tolerant version.
      /// </summary>
      internal bool IsGhostParty(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return BannerlordTogether.CoopSession.GhostPartyIds.Contains(party.StringId);
      }

      /// <summary>
      /// All five conditions must hold. The LeaderHero null check comes before
      /// IsHumanPlayerCharacter so short-circuiting prevents a null dereference. A map faction that
      /// is not a Kingdom, or is null, fails the final `is` test.
      /// </summary>
      internal bool IsKingdomLordParty(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.IsLordParty &&
               !party.IsBandit &&
               !party.IsBanditBossParty &&
               party.LeaderHero != null &&
               !party.LeaderHero.IsHumanPlayerCharacter && party.MapFaction is TaleWorlds.CampaignSystem.Kingdom;
      }

      /// <summary>
      /// Needs a non-null MapFaction. A party that passed IsKingdomLordParty meets this because of
      /// its `is Kingdom` test.
      /// </summary>
      internal string MapFactionId(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MapFaction.StringId;
      }

      /// <summary>
      /// Returns the group's key, not a count or a flag, so it acts as a key selector over groups
      /// of parties.
      /// </summary>
      internal string HasMultipleKeys(System.Linq.IGrouping<string, TaleWorlds.CampaignSystem.Party.MobileParty> group) {
        return group.Key;
      }

      /// <summary>
      /// A missing roster counts as zero men. RosterManCount and the ManCount variants below read
      /// the roster directly and need it to be present.
      /// </summary>
      internal int MemberCountOrZero(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MemberRoster?.TotalManCount ?? 0;
      }

      internal string PartyIdKey(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      internal int RosterManCount(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MemberRoster.TotalManCount;
      }

      internal string PartyIdKeyB(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// Skips entries with no character, or with a Number of zero or less. HasActiveCharacter and
      /// HasActiveCharacterB apply the same test.
      /// </summary>
      internal bool HasCharacterAndNumber(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character != null && element.Number > 0;
      }

      internal int TroopNumber(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Number;
      }

      internal bool HasActiveCharacter(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character != null && element.Number > 0;
      }

      internal int TroopCount(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Number;
      }

      /// <summary>
      /// The healthy count is Number minus WoundedNumber, and at least two are required. Number 5
      /// with 3 wounded leaves 2, which passes; with 4 wounded only 1 is left, which fails.
      /// </summary>
      internal bool HasHealthyTroopsAboveOne(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character != null && element.Number - element.WoundedNumber > 1;
      }

      internal int HealthyCount(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Number - element.WoundedNumber;
      }

      /// <summary>
      /// Map-event parties with no mobile party behind them, such as settlement parties, give an
      /// empty id.
      /// </summary>
      internal string MapEventPartyId(TaleWorlds.CampaignSystem.MapEvents.MapEventParty mapEventParty) {
        return mapEventParty.Party.MobileParty?.StringId ?? "";
      }

      internal bool IsNonZero(uint value) {
        return value != 0;
      }

      /// <summary>
      /// Needs at least one unwounded troop. Number 3 with 3 wounded gives 0 and fails.
      /// </summary>
      internal bool HasHealthyTroops(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character != null && element.Number - element.WoundedNumber > 0;
      }

      internal int HealthyNumber(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Number - element.WoundedNumber;
      }

      /// <summary>
      /// A looser form of IsKingdomLordParty: player-led lord parties and lord parties of factions
      /// that are not kingdoms also pass here.
      /// </summary>
      internal bool IsLordPartyWithLeader(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.IsLordParty &&
               party.LeaderHero != null &&
               !party.IsBandit &&
               !party.IsBanditBossParty;
      }

      internal int ManCountI(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MemberRoster.TotalManCount;
      }

      internal string PartyIdKeyC(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      internal int ManCountJ(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MemberRoster.TotalManCount;
      }

      internal string PartyIdKeyD(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// Bandit and bandit-boss parties count, unless the same party is also flagged as a lord
      /// party.
      /// </summary>
      internal bool IsBanditParty(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return (party.IsBandit || party.IsBanditBossParty) && !party.IsLordParty;
      }

      internal int ManCountK(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.MemberRoster.TotalManCount;
      }

      internal string PartyIdKeyE(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      internal string PartyIdKeyF(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      internal string PartyIdKeyG(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// The key must not be null, because Trim is called on it directly.
      /// </summary>
      internal string TrimmedKey(string key) {
        return key.Trim();
      }

      /// <summary>
      /// Null and "" fail but whitespace passes. The IsNotWhitespace variants further down also
      /// reject blank text.
      /// </summary>
      internal bool IsNotEmptyKey(string key) {
        return !string.IsNullOrEmpty(key);
      }

      internal bool IsNotEmptyKeyB(string key) {
        return !string.IsNullOrEmpty(key);
      }

      internal string PassThroughKeyE(string key) {
        return key;
      }

      internal bool IsNotEmptyKeyC(string key) {
        return !string.IsNullOrEmpty(key);
      }

      internal string PassThroughKeyF(string key) {
        return key;
      }

      /// <summary>
      /// True for groups with two or more elements, which marks duplicate keys. Enumerable.Count
      /// walks the group to count it.
      /// </summary>
      internal bool HasMultipleKeys(System.Linq.IGrouping<string, string> group) {
        return System.Linq.Enumerable.Count(group) > 1;
      }

      /// <summary>
      /// This overload returns only the key. The PartyRecord overload of the same name appends the
      /// count.
      /// </summary>
      internal string FormatHeroGroupCount(System.Linq.IGrouping<string, string> group) {
        return group.Key;
      }

      internal string PassThroughKeyG(string key) {
        return key;
      }

      /// <summary>
      /// True when the id resolves to no party at all.
      /// </summary>
      internal bool IsMissingParty(string partyId) {
        return BattleJoinStateFixture.FindMobileParty(partyId) == null;
      }

      internal string PassThroughKeyH(string key) {
        return key;
      }

      /// <summary>
      /// A missing party or roster gives a null count, which GetValueOrDefault turns into 0. An
      /// absent party and an empty one therefore both read 0; ManCountOfParty follows the same
      /// rule.
      /// </summary>
      internal int HealthyCountOfParty(string partyId) {
        int? healthyCount = BattleJoinStateFixture.FindMobileParty(partyId)?.MemberRoster?.TotalHealthyCount;
        return healthyCount.GetValueOrDefault();
      }

      internal int ManCountOfParty(string partyId) {
        int? manCount = BattleJoinStateFixture.FindMobileParty(partyId)?.MemberRoster?.TotalManCount;
        return manCount.GetValueOrDefault();
      }

      internal string PassThroughKeyI(string key) {
        return key;
      }

      internal string CharacterIdOrEmpty(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character?.StringId ?? "";
      }

      internal bool IsNotWhitespace(string key) {
        return !string.IsNullOrWhiteSpace(key);
      }

      internal string PassThroughKeyJ(string key) {
        return key;
      }

      /// <summary>
      /// Builds a comparable fingerprint of a party's roster. Entries with a character and a
      /// positive Number are kept, sorted ordinally by character id and written as
      /// id:number:wounded, then joined with commas. For example, troops "b" x4 and "a" x10 with 2
      /// wounded give "p1~a:10:2,b:4:0". Ordinal sorting makes equal rosters produce equal strings
      /// whatever their stored order or the current culture.
      /// </summary>
      internal string RosterSignature(string partyId) {
        TaleWorlds.CampaignSystem.Party.MobileParty party = BattleJoinStateFixture.FindMobileParty(partyId);
        // Returns "id~missing" both when the party is not found and when it has no roster.
        if (party?.MemberRoster == null) {
          return partyId + "~missing";
        }

        // Each `??` assignment stores a delegate bound to Instance the first time through; later
        // calls reuse the stored delegate.
        System.Collections.Generic.IEnumerable<TaleWorlds.CampaignSystem.Roster.TroopRosterElement> activeTroops =
          System.Linq.Enumerable.Where(
            party.MemberRoster.GetTroopRoster(),
            ActiveTroopFilter ?? (ActiveTroopFilter = Instance.HasActiveCharacterB)
          );
        System.Collections.Generic.IEnumerable<TaleWorlds.CampaignSystem.Roster.TroopRosterElement> orderedTroops =
          System.Linq.Enumerable.OrderBy(
            activeTroops, TroopIdSelector ?? (TroopIdSelector = Instance.CharacterIdOrEmptyB),
            System.StringComparer.Ordinal
          );
        System.Collections.Generic.IEnumerable<string> signatures = System.Linq.Enumerable.Select(
          orderedTroops, TroopSignatureSelector ?? (TroopSignatureSelector = Instance.TroopSignature)
        );

        return partyId + "~" + string.Join(",", signatures);
      }

      internal bool HasActiveCharacterB(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character != null && element.Number > 0;
      }

      internal string CharacterIdOrEmptyB(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character?.StringId ?? "";
      }

      /// <summary>
      /// A null character adds nothing before the first colon, because concatenation treats null as
      /// empty: 3 troops with 1 wounded give ":3:1". Counts use the invariant culture.
      /// </summary>
      internal string TroopSignature(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character?.StringId + ":" +
               element.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
               element.WoundedNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Gives "p1:none" both for a missing party and for one outside any map event; otherwise the
      /// event's StringId follows the colon.
      /// </summary>
      internal string MapEventSignature(string partyId) {
        TaleWorlds.CampaignSystem.Party.MobileParty party = BattleJoinStateFixture.FindMobileParty(partyId);
        return partyId + ":" + (party?.MapEvent != null ? party.MapEvent.StringId : "none");
      }

      /// <summary>
      /// The lookup result, which may be null, goes unchanged into DescribeBattleState.
      /// PartyAndBattleKeyB below is identical.
      /// </summary>
      internal string PartyAndBattleKey(string partyId) {
        return partyId + ":" + BattleJoinStateFixture.DescribeBattleState(BattleJoinStateFixture.FindMobileParty(partyId));
      }

      internal string PartyAndBattleKeyB(string partyId) {
        return partyId + ":" + BattleJoinStateFixture.DescribeBattleState(BattleJoinStateFixture.FindMobileParty(partyId));
      }

      /// <summary>
      /// A missing party gives "id:missing". Coordinates use the "0.###" pattern, which rounds to
      /// at most three decimals and drops trailing zeros. No format provider is passed here, so the
      /// decimal separator follows the current culture.
      /// </summary>
      internal string PartyStateSummary(string partyId) {
        TaleWorlds.CampaignSystem.Party.MobileParty party = BattleJoinStateFixture.FindMobileParty(partyId);
        if (party == null) {
          return partyId + ":missing";
        }

        return string.Format(
          "{0}:active={1},settlement={2},x={3:0.###},y={4:0.###}", new object[] { partyId, party.IsActive ? 1 : 0,
                                                                                  party.CurrentSettlement?.StringId ?? "",
                                                                                  party.Position.X, party.Position.Y }
        );
      }

      internal bool IsNotWhitespaceB(string key) {
        return !string.IsNullOrWhiteSpace(key);
      }

      internal string PassThroughKeyK(string key) {
        return key;
      }

      /// <summary>
      /// Like PartyStateSummary, but adds mapEvent and side flags as 1 or 0 and formats with the
      /// invariant culture. For example, an active party at (12.34567, 5) in no settlement or
      /// battle gives "p1:active=1,settlement=,mapEvent=0,side=0,x=12.346,y=5".
      /// </summary>
      internal string PartyStateWithMapEvent(string partyId) {
        TaleWorlds.CampaignSystem.Party.MobileParty party = BattleJoinStateFixture.FindMobileParty(partyId);
        if (party == null) {
          return partyId + ":missing";
        }

        return string.Format(
          System.Globalization.CultureInfo.InvariantCulture,
          "{0}:active={1},settlement={2},mapEvent={3},side={4},x={5:0.###},y={6:0.###}", new object[] { partyId,
                                                                                                        party.IsActive ? 1 : 0,
                                                                                                        party.CurrentSettlement?.StringId ?? "",
                                                                                                        party.MapEvent != null ? 1 : 0,
                                                                                                        party.Party?.MapEventSide != null ? 1 : 0,
                                                                                                        party.Position.X,
                                                                                                        party.Position.Y }
        );
      }

      internal string PassThroughKeyL(string key) {
        return key;
      }

      internal string PassThroughKeyM(string key) {
        return key;
      }

      /// <summary>
      /// Parties excluded by BattleMembership get fixed text with ageSec=unknown; all others read
      /// "id:free".
      /// </summary>
      internal string FrozenStatus(string partyId) {
        return partyId + ":" + (global::Diagnostics.BattleMembership.IsExcluded(partyId)
                                  ? "frozen;reason=tracked-battle;ageSec=unknown"
                                  : "free");
      }

      internal bool IsNotEmptyKeyD(string key) {
        return !string.IsNullOrEmpty(key);
      }

      internal string PassThroughKeyN(string key) {
        return key;
      }

      internal string PartyIdKeyH(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// The PartyRecord predicates compare with ==, which is an ordinal, case-sensitive match; a
      /// null field never matches.
      /// </summary>
      internal bool IsAlreadyGood(PartyRecord record) {
        return record.NoOpReason == "already-good";
      }

      internal bool IsValidlyHeld(PartyRecord record) {
        return record.NoOpReason == "validly-held";
      }

      /// <summary>
      /// Only the exact text "1" counts as flagged; any other value, null included, does not.
      /// </summary>
      internal bool IsFlagOne(PartyRecord record) {
        return record.BadStateFlag == "1";
      }

      internal bool IsProductionRecovered(PartyRecord record) {
        return record.RecoveryAction == "production-recovered";
      }

      /// <summary>
      /// Groups records by Family. RecordKeyB groups them by LifecycleFamily instead.
      /// </summary>
      internal string RecordKey(PartyRecord record) {
        return record.Family;
      }

      internal string HasMultipleKeys(System.Linq.IGrouping<string, PartyRecord> group) {
        return group.Key;
      }

      /// <summary>
      /// Renders a group as key and member count, such as "familyA:3". The Alt and
      /// FormatGroupKeyCount variants print the same way.
      /// </summary>
      internal string FormatHeroGroupCount(System.Linq.IGrouping<string, PartyRecord> group) {
        return string.Format("{0}:{1}", group.Key, System.Linq.Enumerable.Count(group));
      }

      internal string RecordKeyB(PartyRecord record) {
        return record.LifecycleFamily;
      }

      internal string IsDuplicatedHeroGroupAlt(System.Linq.IGrouping<string, PartyRecord> group) {
        return group.Key;
      }

      internal string FormatHeroGroupCountAlt(System.Linq.IGrouping<string, PartyRecord> group) {
        return string.Format("{0}:{1}", group.Key, System.Linq.Enumerable.Count(group));
      }

      /// <summary>
      /// Null owners concatenate as empty text. The slot passes through OrNone before it is
      /// appended.
      /// </summary>
      internal string RecordSlotText(PartyRecord record) {
        return record.NewOwner + "/" + record.FallbackOwner + " slot=" + BattleJoinStateFixture.OrNone(record.OwnerSlot);
      }

      internal string HasNamedGroupMultiple(System.Linq.IGrouping<string, PartyRecord> group) {
        return group.Key;
      }

      internal string FormatGroupKeyCount(System.Linq.IGrouping<string, PartyRecord> group) {
        return string.Format("{0}:{1}", group.Key, System.Linq.Enumerable.Count(group));
      }

      internal string RecordGroupKeyD(System.Linq.IGrouping<string, PartyRecord> group) {
        return group.Key;
      }

      /// <summary>
      /// Copies the group into a new list, so its Count can be read cheaply and the records can be
      /// walked more than once. HasMultipleRecords then checks for more than one.
      /// </summary>
      internal System.Collections.Generic.List<PartyRecord> RecordGroupList(System.Linq.IGrouping<string, PartyRecord> group) {
        return System.Linq.Enumerable.ToList(group);
      }

      internal string RecordGroupKeyE(System.Linq.IGrouping<string, PartyRecord> group) {
        return group.Key;
      }

      internal System.Collections.Generic.List<PartyRecord> RecordGroupListB(System.Linq.IGrouping<string, PartyRecord> group) {
        return System.Linq.Enumerable.ToList(group);
      }

      internal bool HasMultipleRecords(System.Collections.Generic.List<PartyRecord> records) {
        return records.Count > 1;
      }

      internal bool HasMultipleRecordsB(System.Collections.Generic.List<PartyRecord> records) {
        return records.Count > 1;
      }

      internal bool IsFlagOneB(PartyRecord record) {
        return record.BadStateFlag == "1";
      }

      internal bool IsFlagOneC(PartyRecord record) {
        return record.BadStateFlag == "1";
      }

      /// <summary>
      /// Flags dictionary entries whose list has two or more records. This overload and
      /// FormatKeyCount below return a bool, not a name or text.
      /// </summary>
      internal bool GetKeyName(
        System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry
      ) {
        return entry.Value.Count > 1;
      }

      internal bool FormatKeyCount(
        System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry
      ) {
        return entry.Value.Count > 1;
      }

      /// <summary>
      /// A record that was production-recovered counts here only if its BadStateFlag is not exactly
      /// "1"; a null flag counts as unflagged.
      /// </summary>
      internal bool IsProductionRecoveredUnflagged(PartyRecord record) {
        return record.RecoveryAction == "production-recovered" && record.BadStateFlag != "1";
      }

      internal bool IsValidlyHeldB(PartyRecord record) {
        return record.NoOpReason == "validly-held";
      }

      internal bool IsAlreadyGoodB(PartyRecord record) {
        return record.NoOpReason == "already-good";
      }

      /// <summary>
      /// Despite the method's name, it checks FixtureMutation; null and empty both count as absent.
      /// </summary>
      internal bool HasNonEmptyReason(PartyRecord record) {
        return !string.IsNullOrEmpty(record.FixtureMutation);
      }

      /// <summary>
      /// The field-name predicates compare ordinally, so case and spelling must match exactly.
      /// </summary>
      internal bool IsPositionField(string field) {
        return string.Equals(field, "position", System.StringComparison.Ordinal) ||
               string.Equals(field, "targetPosition", System.StringComparison.Ordinal);
      }

      internal bool IsMapEventPresenceField(string field) {
        return string.Equals(field, "mapEventPresence", System.StringComparison.Ordinal) ||
               string.Equals(field, "mapEventSidePresence", System.StringComparison.Ordinal);
      }

      /// <summary>
      /// Unlike IsNotOwnerChangeField, this also accepts "hidden", so "hidden" passes both
      /// predicates.
      /// </summary>
      internal bool IsOwnerChangeField(string field) {
        return string.Equals(field, "hidden", System.StringComparison.Ordinal) ||
               string.Equals(field, "oldOwner", System.StringComparison.Ordinal) ||
               string.Equals(field, "newOwner", System.StringComparison.Ordinal) ||
               string.Equals(field, "fallbackOwner", System.StringComparison.Ordinal);
      }

      internal bool IsNotOwnerChangeField(string field) {
        return !string.Equals(field, "oldOwner", System.StringComparison.Ordinal) &&
               !string.Equals(field, "newOwner", System.StringComparison.Ordinal) &&
               !string.Equals(field, "fallbackOwner", System.StringComparison.Ordinal);
      }

      internal bool IsDoNotDecideField(string field) {
        return string.Equals(field, "doNotMakeNewDecisions", System.StringComparison.Ordinal);
      }

      internal bool IsBattleTrackedField(string field) {
        return string.Equals(field, "battleTracked", System.StringComparison.Ordinal);
      }

      internal bool IsBattleIdField(string field) {
        return string.Equals(field, "battleId", System.StringComparison.Ordinal);
      }

      internal bool IsMapEventPresenceOnly(string field) {
        return string.Equals(field, "mapEventPresence", System.StringComparison.Ordinal);
      }

      internal bool IsMapEventSidePresenceOnly(string field) {
        return string.Equals(field, "mapEventSidePresence", System.StringComparison.Ordinal);
      }

      internal int CountValue(System.Collections.Generic.KeyValuePair<string, int> entry) {
        return entry.Value;
      }

      internal string CountKey(System.Collections.Generic.KeyValuePair<string, int> entry) {
        return entry.Key;
      }

      /// <summary>
      /// Renders a count pair as "key:value", such as "moves:4".
      /// </summary>
      internal string CountPairText(System.Collections.Generic.KeyValuePair<string, int> entry) {
        return string.Format("{0}:{1}", entry.Key, entry.Value);
      }

      internal string CharacterIdOrEmptyC(TaleWorlds.CampaignSystem.Roster.TroopRosterElement element) {
        return element.Character?.StringId ?? "";
      }

      internal void ApplyKingdomDecision(TaleWorlds.CampaignSystem.Election.KingdomDecision decision) {
      }

      /// <summary>
      /// Keys crafting-order entries by the town's StringId.
      /// </summary>
      internal string GetKeyName(
        System.Collections.Generic.KeyValuePair<TaleWorlds.CampaignSystem.Settlements.Town
                                              , TaleWorlds.CampaignSystem.CampaignBehaviors.
                                                CraftingCampaignBehavior.CraftingOrderSlots> entry
      ) {
        return entry.Key.StringId;
      }

      internal string HeroIdKey(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      internal string PartyIdKeyI(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// Pairs each town's slots object with a new array copied from its Slots by ToArray, so later
      /// changes to Slots do not alter the returned array.
      /// </summary>
      internal System.Collections.Generic.KeyValuePair<
          TaleWorlds.CampaignSystem.CampaignBehaviors.CraftingCampaignBehavior.CraftingOrderSlots
        , TaleWorlds.CampaignSystem.CraftingSystem.CraftingOrder[]> FormatKeyCount(
        System.Collections.Generic.KeyValuePair<TaleWorlds.CampaignSystem.Settlements.Town
                                              , TaleWorlds.CampaignSystem.CampaignBehaviors.
                                                CraftingCampaignBehavior.CraftingOrderSlots> entry
      ) {
        return new System.Collections.Generic.KeyValuePair<
          TaleWorlds.CampaignSystem.CampaignBehaviors.CraftingCampaignBehavior.CraftingOrderSlots
          , TaleWorlds.CampaignSystem.CraftingSystem.CraftingOrder[]>(
          entry.Value, System.Linq.Enumerable.ToArray(entry.Value.Slots)
        );
      }

      /// <summary>
      /// Used to drop null entries, such as those in the copied order array.
      /// </summary>
      internal bool IsOrderPresent(TaleWorlds.CampaignSystem.CraftingSystem.CraftingOrder order) {
        return order != null;
      }

      internal string SettlementIdKey(TaleWorlds.CampaignSystem.Settlements.Settlement settlement) {
        return settlement.StringId ?? "";
      }

      /// <summary>
      /// Compares against the raw Occupation value 3; any other value returns false.
      /// </summary>
      internal bool IsMerchantOccupation(TaleWorlds.CampaignSystem.CharacterObject character) {
        return character.Occupation == (TaleWorlds.CampaignSystem.Occupation)3;
      }

      /// <summary>
      /// Compares against the raw Occupation value 16; any other value returns false.
      /// </summary>
      internal bool IsArtisanOccupation(TaleWorlds.CampaignSystem.CharacterObject character) {
        return character.Occupation == (TaleWorlds.CampaignSystem.Occupation)16;
      }

      internal void ApplyKingdomDecisionB(TaleWorlds.CampaignSystem.Election.KingdomDecision decision) {
      }

      internal string PartyIdKeyJ(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.StringId;
      }

      /// <summary>
      /// A null settlement counts as having no valid gate, instead of throwing.
      /// </summary>
      internal bool HasValidGate(TaleWorlds.CampaignSystem.Settlements.Settlement settlement) {
        if (settlement != null) {
          return settlement.GatePosition.IsValid();
        }

        return false;
      }

      /// <summary>
      /// Gives weight 1 to parties without the IsBandit flag, so summing the weights counts
      /// non-bandit parties. A bandit-boss party without IsBandit still counts as 1.
      /// </summary>
      internal int NonBanditWeight(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return !party.IsBandit ? 1 : 0;
      }

      internal bool IsBanditParty22(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party.IsBandit;
      }

      /// <summary>
      /// If the agent's character is not a CharacterObject, every id and name field is empty. For
      /// example, a hero-less troop agent with index 4 gives
      /// "localIdx=4:char=c1:hero=:name=:first=:charName=Looter". AgentDescriptionB is identical.
      /// </summary>
      internal string AgentDescription(TaleWorlds.MountAndBlade.Agent agent) {
        TaleWorlds.CampaignSystem.CharacterObject character =
          agent.Character as TaleWorlds.CampaignSystem.CharacterObject;
        TaleWorlds.CampaignSystem.Hero hero = character?.HeroObject;
        string heroName = hero?.Name?.ToString() ?? "";
        string firstName = hero?.FirstName?.ToString() ?? "";
        string characterName = character?.Name?.ToString() ?? "";
        return string.Format(
          "localIdx={0}:char={1}:hero={2}:", agent.Index, character?.StringId ?? "", hero?.StringId ?? ""
        ) +
          "name=" + heroName + ":first=" + firstName + ":charName=" + characterName;
      }

      internal string AgentDescriptionB(TaleWorlds.MountAndBlade.Agent agent) {
        TaleWorlds.CampaignSystem.CharacterObject character =
          agent.Character as TaleWorlds.CampaignSystem.CharacterObject;
        TaleWorlds.CampaignSystem.Hero hero = character?.HeroObject;
        string heroName = hero?.Name?.ToString() ?? "";
        string firstName = hero?.FirstName?.ToString() ?? "";
        string characterName = character?.Name?.ToString() ?? "";
        return string.Format(
          "localIdx={0}:char={1}:hero={2}:", agent.Index, character?.StringId ?? "", hero?.StringId ?? ""
        ) +
          "name=" + heroName + ":first=" + firstName + ":charName=" + characterName;
      }

      /// <summary>
      /// Accepts unmarried AI lords whose clan exists, is not the player clan and is not a remote
      /// clan key. IsEligibleLordNoSpouseB applies the same test.
      /// </summary>
      internal bool IsEligibleLordNoSpouse(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null &&
               !hero.IsHumanPlayerCharacter &&
               hero.Clan != null &&
               hero.Clan != TaleWorlds.CampaignSystem.Clan.PlayerClan &&
               !global::BannerlordTogether.Marriage.RemoteClanSync.IsRemoteKey(hero.Clan.StringId) &&
               hero.Spouse == null &&
               hero.IsLord;
      }

      internal string HeroIdKeyB(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      /// <summary>
      /// Here the clan must be a remote clan key. The player clan is not ruled out by a separate
      /// check.
      /// </summary>
      internal bool IsTrackedClanLord(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null &&
               !hero.IsHumanPlayerCharacter &&
               hero.Clan != null &&
               global::BannerlordTogether.Marriage.RemoteClanSync.IsRemoteKey(hero.Clan.StringId) &&
               hero.Spouse == null &&
               hero.IsLord;
      }

      internal string HeroIdKeyC(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      internal bool IsEligibleLordNoSpouseB(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null &&
               !hero.IsHumanPlayerCharacter &&
               hero.Clan != null &&
               hero.Clan != TaleWorlds.CampaignSystem.Clan.PlayerClan &&
               !global::BannerlordTogether.Marriage.RemoteClanSync.IsRemoteKey(hero.Clan.StringId) &&
               hero.Spouse == null &&
               hero.IsLord;
      }

      internal string HeroIdKeyD(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      internal string HeroIdKeyE(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      internal bool HasGovernor(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.GovernorOf != null;
      }

      internal bool IsPrisonerOfParty(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.PartyBelongedToAsPrisoner != null;
      }

      internal string HeroIdKeyF(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId;
      }

      /// <summary>
      /// Resolves the entry by sync id and kind. Wage is kept at 0 or above, and -1 marks a failure
      /// while reading TotalWage, so it cannot be mistaken for a real zero. A missing party prints
      /// as "missing" with gold 0 and wage 0. For example: "Caravan:7:p1:gold=500:wage=42".
      /// </summary>
      internal string DescribeEntry(WorldPartyRegistry.RegistryEntry entry) {
        TaleWorlds.CampaignSystem.Party.MobileParty party = WorldPartyRegistry.FindRegisteredParty(entry.SyncId, entry.Kind);
        int wage = 0;
        if (party != null) {
          try {
            wage = System.Math.Max(0, party.TotalWage);
          } catch {
            wage = -1;
          }
        }

        return string.Format(
          "{0}:{1}:{2}:gold={3}:wage={4}",
          new object[] { entry.Kind, entry.SyncId, party?.StringId ?? "missing",
                         party?.PartyTradeGold ?? 0, wage }
        );
      }

      /// <summary>
      /// Accepts a living hero other than the main hero who governs nothing, is in no party or in
      /// the main party, and is neither a prisoner nor a fugitive. Any failed condition returns
      /// false.
      /// </summary>
      internal bool IsAvailableCompanion(TaleWorlds.CampaignSystem.Hero hero) {
        if (hero != null && hero != TaleWorlds.CampaignSystem.Hero.MainHero && hero.GovernorOf == null) {
          if (hero.PartyBelongedTo == null ||
              hero.PartyBelongedTo == TaleWorlds.CampaignSystem.Party.MobileParty.MainParty) {
            if (hero.PartyBelongedToAsPrisoner == null && !hero.IsPrisoner && !hero.IsFugitive) {
              return hero.IsAlive;
            }
          }
        }

        return false;
      }

      /// <summary>
      /// Exact ordinal match on the display name. A null name becomes "" and never matches.
      /// </summary>
      internal bool IsHostGovernor(TaleWorlds.CampaignSystem.Hero hero) {
        return string.Equals(hero.Name?.ToString() ?? "", "BT E2E Host Governor", System.StringComparison.Ordinal);
      }

      internal string HeroIdOrEmpty(TaleWorlds.CampaignSystem.Hero hero) {
        return hero.StringId ?? "";
      }

      internal string KingdomIdKey(TaleWorlds.CampaignSystem.Kingdom kingdom) {
        return kingdom.StringId;
      }

      internal void NoOpWorkshopItem(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.
                                       ClanFinanceWorkshopItemVM item) {
      }

      internal void NoOp() {
      }

      internal void NoOpCardSelection(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanCardSelectionInfo info) {
      }

      internal void NoOpWorkshopItemB(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.
                                        ClanFinanceWorkshopItemVM item) {
      }

      internal void NoOpB() {
      }

      internal void NoOpCardSelectionB(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanCardSelectionInfo info) {
      }

      internal void NoOpC() {
      }

      /// <summary>
      /// Rejects empty elements and those with an Amount of zero or less.
      /// </summary>
      internal bool HasItemAndAmount(TaleWorlds.Core.ItemRosterElement element) {
        return !element.IsEmpty && element.Amount > 0;
      }

      /// <summary>
      /// A missing item or modifier leaves its part empty, so an unmodified item with 3 units gives
      /// "itemId::3". The amount uses the invariant culture.
      /// </summary>
      internal string ItemRosterKey(TaleWorlds.Core.ItemRosterElement element) {
        TaleWorlds.Core.EquipmentElement equipment = element.EquipmentElement;
        string itemId = equipment.Item?.StringId ?? "";
        string modifierId = equipment.ItemModifier?.StringId ?? "";
        return itemId + ":" + modifierId + ":" + element.Amount.ToString(
                 System.Globalization.CultureInfo.InvariantCulture
               );
      }

      internal string PassThroughKeyO(string key) {
        return key;
      }

      internal void NoOpWorkshopItemC(
        TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM item
      ) {
      }

      internal void NoOpD() {
      }

      internal void NoOpCardSelectionC(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanCardSelectionInfo info) {
      }

      /// <summary>
      /// The null-tolerant version of IsGhostParty: a null party returns false instead of throwing.
      /// </summary>
      internal bool IsGhostPartyChecked(TaleWorlds.CampaignSystem.Party.MobileParty party) {
        return party != null && BannerlordTogether.CoopSession.GhostPartyIds.Contains(party.StringId);
      }

      /// <summary>
      /// Requires a hero that is present, alive, an adult, and neither disabled nor unspawned.
      /// </summary>
      internal bool IsActiveHero(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null &&
               !hero.IsDisabled &&
               !hero.IsNotSpawned &&
               hero.IsAlive &&
               !hero.IsChild;
      }

      internal bool IsPresentHero(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null;
      }

      /// <summary>
      /// A clan-less hero prints "none" as the clan, for example "h1:Active:none".
      /// </summary>
      internal string HeroStateSummary(TaleWorlds.CampaignSystem.Hero hero) {
        return string.Format("{0}:{1}:{2}", hero.StringId, hero.HeroState, hero.Clan?.StringId ?? "none");
      }

      internal string PassThroughKeyP(string key) {
        return key;
      }

      internal bool IsPresentHeroB(TaleWorlds.CampaignSystem.Hero hero) {
        return hero != null;
      }
    }
  }
}
