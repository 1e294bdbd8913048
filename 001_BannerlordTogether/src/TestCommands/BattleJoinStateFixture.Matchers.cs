/*
 * Supplies the predicates, projections and key builders that the fixture's LINQ queries run over
 * campaign heroes, characters, settlements, world-registry entries, parties and preflight blocking
 * reasons. DelegateCache holds stateless methods that read only their argument and global campaign
 * state such as Hero.MainHero, MobileParty.MainParty and Campaign.Current. Each other nested class
 * works like a hand-written closure: its methods read its public fields at call time, so those
 * fields must be set before a method is handed out as a delegate. Several methods build
 * colon-joined keys, and ParseTrailingCountMinusOne reads back the count that FormatGroupKeyCount
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using BannerlordTogether;
using BannerlordTogether.Packets;
using BannerlordTogether.Testing;
using Diagnostics;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Returns the text unchanged. Like the other Identity methods here, it suits a key or
            /// element selector where the string itself is the key.
            /// </summary>
            internal string IdentityText(string text)
            {
                return text;
            }

            /// <summary>
            /// True only when the occupation has the raw value 16 and the culture equals the player
            /// clan's culture. The player clan must exist when this runs, because its Culture is
            /// read without a null check.
            /// </summary>
            internal bool MatchesPlayerCulture(CharacterObject character)
            {
                return character.Occupation == (Occupation)16 && character.Culture == Clan.PlayerClan.Culture;
            }

            /// <summary>
            /// Applies the same occupation test as MatchesPlayerCulture, without the culture
            /// condition.
            /// </summary>
            internal bool IsOccupationSixteen(CharacterObject character)
            {
                return character.Occupation == (Occupation)16;
            }

            /// <summary>
            /// Matches the raw occupation value 3 by number, in the same way as the value 16 above.
            /// </summary>
            internal bool IsOccupationThree(CharacterObject character)
            {
                return character.Occupation == (Occupation)3;
            }

            /// <summary>
            /// A null hero or one without a character object is rejected, and so is the main hero.
            /// HasCharacterObject below applies the identical test.
            /// </summary>
            internal bool IsNotPlayerHero(Hero hero)
            {
                return hero?.CharacterObject != null && hero != Hero.MainHero;
            }

            /// <summary>
            /// Accepts heroes in no party or in the player's main party, so heroes in any other
            /// party fail. The hero must not be null, since PartyBelongedTo is read directly.
            /// </summary>
            internal bool IsFreeOrInMainParty(Hero hero)
            {
                return hero.PartyBelongedTo == null || hero.PartyBelongedTo == MobileParty.MainParty;
            }

            /// <summary>
            /// Returns the negation of Any, so the result is true only when no campaign party
            /// passes the context's IsActiveNonMainPartyLedBy test for this hero. With no current
            /// campaign, the null list becomes an empty sequence, Any yields false, and the method
            /// returns true. A new context per call keeps each query bound to its own hero.
            /// </summary>
            internal bool HasAnyMobileParty(Hero hero)
            {
                var context = new HeroLookupContext();
                context.leaderHero = hero;
                IEnumerable<MobileParty> parties = Campaign.Current?.MobileParties;
                return !(parties ?? Enumerable.Empty<MobileParty>()).Any(context.IsActiveNonMainPartyLedBy);
            }

            /// <summary>
            /// Turns a null StringId into the empty string, so the result can serve as a grouping
            /// or dictionary key. The hero itself must be non-null.
            /// </summary>
            internal string GetHeroIdOrEmpty(Hero hero)
            {
                return hero.StringId ?? "";
            }

            /// <summary>
            /// Keeps towns that have a culture, so later steps can read Culture without another
            /// null check.
            /// </summary>
            internal bool IsTownWithCulture(Settlement settlement)
            {
                return settlement.IsTown && settlement.Culture != null;
            }

            /// <summary>
            /// Returns StringId as is, without the empty-string fallback the hero id getters use.
            /// </summary>
            internal string GetSettlementId(Settlement settlement)
            {
                return settlement.StringId;
            }

            /// <summary>
            /// Applies the same test as IsNotPlayerHero: a non-null hero with a character object,
            /// excluding the main hero.
            /// </summary>
            internal bool HasCharacterObject(Hero hero)
            {
                return hero?.CharacterObject != null && hero != Hero.MainHero;
            }

            /// <summary>
            /// Keeps active heroes that no party holds as a prisoner.
            /// </summary>
            internal bool IsActiveAndFree(Hero hero)
            {
                return hero.IsActive && hero.PartyBelongedToAsPrisoner == null;
            }

            /// <summary>
            /// Applies the same rule as IsFreeOrInMainParty.
            /// </summary>
            internal bool IsUnattachedOrMainParty(Hero hero)
            {
                return hero.PartyBelongedTo == null || hero.PartyBelongedTo == MobileParty.MainParty;
            }

            /// <summary>
            /// Mirrors HasAnyMobileParty using HeroLookupState. The result is true only when no
            /// listed party passes IsActiveNonMainPartyOfLeader for the hero, and it is also true
            /// when there is no campaign.
            /// </summary>
            internal bool AnyPartyFollowsHero(Hero hero)
            {
                var state = new HeroLookupState();
                state.leaderHero = hero;
                IEnumerable<MobileParty> parties = Campaign.Current?.MobileParties;
                return !(parties ?? Enumerable.Empty<MobileParty>()).Any(state.IsActiveNonMainPartyOfLeader);
            }

            /// <summary>
            /// Applies the same empty-string fallback as GetHeroIdOrEmpty.
            /// </summary>
            internal string GetHeroIdFallback(Hero hero)
            {
                return hero.StringId ?? "";
            }

            /// <summary>
            /// Pairs a registry entry with the party found under its SyncId as
            /// WorldPartyKind.Caravan. IsPairPartyActive then treats a null party half as inactive.
            /// </summary>
            internal (WorldPartyRegistry.RegistryEntry, MobileParty) PairWithWorldParty(WorldPartyRegistry.RegistryEntry entry)
            {
                return (entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan));
            }

            /// <summary>
            /// A null party gives false through the null-conditional and the ?? false.
            /// </summary>
            internal bool IsPairPartyActive((WorldPartyRegistry.RegistryEntry, MobileParty) pair)
            {
                return pair.Item2?.IsActive ?? false;
            }

            /// <summary>
            /// Rebuilds the tuple from its two items, giving an equal value tuple for use as a
            /// projection step.
            /// </summary>
            internal (WorldPartyRegistry.RegistryEntry, MobileParty) ClonePair((WorldPartyRegistry.RegistryEntry, MobileParty) pair)
            {
                return (pair.Item1, pair.Item2);
            }

            /// <summary>
            /// Works like PairWithWorldParty, but looks the SyncId up under
            /// WorldPartyKind.WarParty.
            /// </summary>
            internal (WorldPartyRegistry.RegistryEntry, MobileParty) PairWithCaravanParty(WorldPartyRegistry.RegistryEntry entry)
            {
                return (entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty));
            }

            /// <summary>
            /// Applies the same null-tolerant active check as IsPairPartyActive.
            /// </summary>
            internal bool IsCaravanPairActive((WorldPartyRegistry.RegistryEntry, MobileParty) pair)
            {
                return pair.Item2?.IsActive ?? false;
            }

            /// <summary>
            /// Performs the same projection as ClonePair.
            /// </summary>
            internal (WorldPartyRegistry.RegistryEntry, MobileParty) ClonePairCaravan((WorldPartyRegistry.RegistryEntry, MobileParty) pair)
            {
                return (pair.Item1, pair.Item2);
            }

            /// <summary>
            /// GetOwnedCaravansOrEmpty and the hero id getters read members without a null check,
            /// so a null filter like this one must come before them in a query.
            /// </summary>
            internal bool IsHeroNotNull(Hero hero)
            {
                return hero != null;
            }

            /// <summary>
            /// Replaces a null OwnedCaravans with an empty sequence, so a SelectMany over heroes
            /// skips that hero instead of throwing.
            /// </summary>
            internal IEnumerable<CaravanPartyComponent> GetOwnedCaravansOrEmpty(Hero hero)
            {
                IEnumerable<CaravanPartyComponent> caravans = hero.OwnedCaravans;
                return caravans ?? Enumerable.Empty<CaravanPartyComponent>();
            }

            /// <summary>
            /// A null component, a component without a mobile party, or an inactive party all give
            /// false. GetValueOrDefault turns the null bool? into false.
            /// </summary>
            internal bool IsCaravanPartyActive(CaravanPartyComponent caravan)
            {
                if (caravan == null)
                {
                    return false;
                }
                bool? isActive = caravan.MobileParty?.IsActive;
                return isActive.GetValueOrDefault();
            }

            /// <summary>
            /// Reads MobileParty.StringId with no null checks, so it expects components that
            /// already passed IsCaravanPartyActive, which rules out a null MobileParty.
            /// </summary>
            internal string GetCaravanPartyId(CaravanPartyComponent caravan)
            {
                return caravan.MobileParty.StringId;
            }

            internal string IdentityKey(string text)
            {
                return text;
            }

            /// <summary>
            /// Serves as a plain null filter, the same as IsHeroNotNull and HasHeroValue.
            /// </summary>
            internal bool HasHeroInstance(Hero hero)
            {
                return hero != null;
            }

            /// <summary>
            /// Applies the empty-string id fallback; GetHeroIdText below does the same.
            /// </summary>
            internal string GetHeroIdSafe(Hero hero)
            {
                return hero.StringId ?? "";
            }

            internal string IdentityLabel(string text)
            {
                return text;
            }

            internal bool HasHeroValue(Hero hero)
            {
                return hero != null;
            }

            internal string GetHeroIdText(Hero hero)
            {
                return hero.StringId ?? "";
            }

            /// <summary>
            /// Selects duplicate groups, ignoring groups with a null or empty key and groups
            /// holding one hero. Example: groups "a" with 2 heroes, "" with 3 and "b" with 1 yield
            /// only "a".
            /// </summary>
            internal bool HasNamedGroupMultiple(IGrouping<string, Hero> group)
            {
                return !string.IsNullOrEmpty(group.Key) && group.Count() > 1;
            }

            /// <summary>
            /// Writes key:count with invariant digits, for example "lord_a:3".
            /// ParseTrailingCountMinusOne reads this format back.
            /// </summary>
            internal string FormatGroupKeyCount(IGrouping<string, Hero> group)
            {
                return group.Key + ":" + group.Count().ToString(CultureInfo.InvariantCulture);
            }

            internal string IdentityName(string text)
            {
                return text;
            }

            /// <summary>
            /// Splits on the last colon so that keys containing colons still parse, then returns
            /// the surplus above one. Example: "lord_a:3" gives 3 - 1 = 2, "x:1" gives 0, and "x:0"
            /// gives max(0, -1) = 0. Text with no colon or a non-numeric tail gives 0.
            /// </summary>
            internal int ParseTrailingCountMinusOne(string text)
            {
                int separator = text.LastIndexOf(':');
                int count;
                if (separator < 0 || !int.TryParse(text.Substring(separator + 1), out count))
                {
                    return 0;
                }
                return Math.Max(0, count - 1);
            }

            /// <summary>
            /// Guards FormatWarPartyKey, which dereferences MobileParty directly.
            /// </summary>
            internal bool HasWarPartyMobile(WarPartyComponent warParty)
            {
                return warParty?.MobileParty != null;
            }

            /// <summary>
            /// Builds partyId:leaderId:clanId, putting "none" in place of a missing leader or clan,
            /// for example "p1:none:clan_x". The party id itself gets no default.
            /// </summary>
            internal string FormatWarPartyKey(WarPartyComponent warParty)
            {
                return warParty.MobileParty.StringId + ":" +
                    (warParty.MobileParty.LeaderHero?.StringId ?? "none") + ":" +
                    (warParty.MobileParty.ActualClan?.StringId ?? "none");
            }

            internal string IdentityValue(string text)
            {
                return text;
            }

            internal string IdentityTag(string text)
            {
                return text;
            }

            /// <summary>
            /// Keeps non-null heroes that are not disabled.
            /// </summary>
            internal bool IsHeroEnabled(Hero hero)
            {
                return hero != null && !hero.IsDisabled;
            }

            /// <summary>
            /// A hero qualifies when non-null, active, not a prisoner, not a child, not the main
            /// hero, allowed by CanLeadParty, and either in no party or in a party led by someone
            /// else. A hero already leading their own party fails the last clause. The null check
            /// comes first so the other members can be read.
            /// </summary>
            internal bool CanLeadFreeParty(Hero hero)
            {
                return hero != null && hero.IsActive && hero.PartyBelongedToAsPrisoner == null && !hero.IsChild &&
                    hero != Hero.MainHero && hero.CanLeadParty() &&
                    (hero.PartyBelongedTo == null || hero.PartyBelongedTo.LeaderHero != hero);
            }

            /// <summary>
            /// Keeps registry entries of the WarParty kind.
            /// </summary>
            internal bool IsWarPartyKind(WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.WarParty;
            }

            /// <summary>
            /// Wraps the entry and the party found under its SyncId as WorldPartyKind.WarParty in a
            /// PartyPair. Entry() and Party() read the two halves back.
            /// </summary>
            internal PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> CreateCaravanPair(WorldPartyRegistry.RegistryEntry entry)
            {
                return new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty));
            }

            /// <summary>
            /// A pair that holds no party counts as inactive.
            /// </summary>
            internal bool IsPairPartyActiveGeneric(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                return pair.Party()?.IsActive ?? false;
            }

            /// <summary>
            /// Builds the key SyncId:partyId. When the pair holds no party, the key ends in a bare
            /// colon.
            /// </summary>
            internal string FormatPairKey(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                return string.Format("{0}:{1}", pair.Entry().SyncId, pair.Party()?.StringId ?? "");
            }

            internal string IdentityItem(string text)
            {
                return text;
            }

            /// <summary>
            /// Keeps registry entries of the Caravan kind.
            /// </summary>
            internal bool IsCaravanKind(WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.Caravan;
            }

            /// <summary>
            /// Looks the entry's SyncId up under WorldPartyKind.Caravan and pairs the result with
            /// the entry.
            /// </summary>
            internal PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> CreateWarPair(WorldPartyRegistry.RegistryEntry entry)
            {
                return new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan));
            }

            /// <summary>
            /// Applies the same null-tolerant active check as IsPairPartyActiveGeneric.
            /// </summary>
            internal bool IsWarPairActive(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                return pair.Party()?.IsActive ?? false;
            }

            /// <summary>
            /// Uses the same SyncId:partyId format as FormatPairKey.
            /// </summary>
            internal string FormatWarPairKey(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                return string.Format("{0}:{1}", pair.Entry().SyncId, pair.Party()?.StringId ?? "");
            }

            internal string IdentityCaption(string text)
            {
                return text;
            }

            /// <summary>
            /// Reads MapEvent directly, so the party must be non-null.
            /// </summary>
            internal bool HasMapEvent(MobileParty party)
            {
                return party.MapEvent != null;
            }

            /// <summary>
            /// Keeps active bandit or bandit-boss parties, rejecting null first.
            /// </summary>
            internal bool IsActiveBandit(MobileParty party)
            {
                return party != null && party.IsActive && (party.IsBandit || party.IsBanditBossParty);
            }

            /// <summary>
            /// Keeps non-hero characters flagged as soldiers, rejecting null first.
            /// </summary>
            internal bool IsNonHeroSoldier(CharacterObject character)
            {
                return character != null && !character.IsHero && character.IsSoldier;
            }

            /// <summary>
            /// Keeps clans that have a default party template, so GetClanId and later steps can
            /// rely on it.
            /// </summary>
            internal bool HasDefaultPartyTemplate(Clan clan)
            {
                return clan != null && clan.DefaultPartyTemplate != null;
            }

            internal string GetClanId(Clan clan)
            {
                return clan.StringId;
            }

            /// <summary>
            /// Trim needs non-null text. HasNonEmptyText then drops entries that trimming left
            /// empty.
            /// </summary>
            internal string TrimText(string text)
            {
                return text.Trim();
            }

            /// <summary>
            /// After TrimText, this drops text that was empty or whitespace only.
            /// </summary>
            internal bool HasNonEmptyText(string text)
            {
                return text.Length > 0;
            }
        }

        /// <summary>
        /// Compares with string ==, which is ordinal. A null TargetHeroId matches only heroes whose
        /// id is null.
        /// </summary>
        private sealed class HeroIdMatcher
        {
            public string TargetHeroId;

            internal bool MatchesHeroId(Hero hero)
            {
                return hero.StringId == TargetHeroId;
            }
        }

        /// <summary>
        /// Performs an ordinal StringId match. KingdomOrdinalMatcher and KingdomNameMatcher below
        /// apply the same comparison with differently named fields.
        /// </summary>
        private sealed class KingdomIdMatcher
        {
            public string TargetKingdomId;

            internal bool MatchesKingdomId(Kingdom kingdom)
            {
                return string.Equals(kingdom.StringId, TargetKingdomId, StringComparison.Ordinal);
            }
        }

        private sealed class KingdomOrdinalMatcher
        {
            public string ExpectedKingdomId;

            internal bool MatchesKingdomOrdinal(Kingdom kingdom)
            {
                return string.Equals(kingdom.StringId, ExpectedKingdomId, StringComparison.Ordinal);
            }
        }

        private sealed class KingdomNameMatcher
        {
            public string ExpectedKingdomCode;

            internal bool MatchesKingdomName(Kingdom kingdom)
            {
                return string.Equals(kingdom.StringId, ExpectedKingdomCode, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Both fields must be set before MatchesRivalParty runs, because
        /// RivalSettlement.MapFaction is read on every call.
        /// </summary>
        private sealed class RaidCandidateFilter
        {
            public MobileParty ExcludedParty;
            public Settlement RivalSettlement;

            /// <summary>
            /// Rejects the excluded party and any party that is inactive, lacks a Party, has a map
            /// event or event side, sits in a settlement, besieges, is attached to another party,
            /// or is in an army. The party must also have a leader hero, at least one healthy
            /// member, and a map faction different from the settlement's.
            /// </summary>
            internal bool MatchesRivalParty(MobileParty party)
            {
                return party != ExcludedParty && party.IsActive && party.Party != null &&
                    party.Party.MapEventSide == null && party.MapEvent == null && party.CurrentSettlement == null &&
                    party.BesiegerCamp == null && party.AttachedTo == null && party.Army == null &&
                    party.LeaderHero != null && party.MemberRoster.TotalHealthyCount > 0 &&
                    party.MapFaction != null && RivalSettlement.MapFaction != null &&
                    party.MapFaction != RivalSettlement.MapFaction;
            }
        }

        private sealed class GhostPartyFilter
        {
            public Vec2 OriginPosition;
            public MobileParty SourceParty;

            /// <summary>
            /// Squared distance skips the square root but orders parties the same way as true
            /// distance. Example: distances 3 and 4 give 9 and 16.
            /// </summary>
            internal float DistanceSquaredFromOrigin(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(OriginPosition);
            }

            /// <summary>
            /// Rejects null, the source party, the main party, inactive parties, parties in a
            /// settlement or map event, empty rosters, parties whose Party is missing or inactive,
            /// and any id already in CoopSession.GhostPartyIds.
            /// </summary>
            internal bool IsEligibleNearbyParty(MobileParty party)
            {
                return party != null && party != SourceParty && !party.IsMainParty && party.IsActive &&
                    party.CurrentSettlement == null && party.MapEvent == null && party.MemberRoster.TotalManCount > 0 &&
                    party.Party != null && party.Party.IsActive &&
                    !CoopSession.GhostPartyIds.Contains(party.StringId);
            }
        }

        /// <summary>
        /// Compares hero ids with == in the same way as HeroIdMatcher.
        /// </summary>
        private sealed class TargetHeroMatcher
        {
            public string SearchHeroId;

            internal bool MatchesHeroStringId(Hero hero)
            {
                return hero.StringId == SearchHeroId;
            }
        }

        /// <summary>
        /// Matches migration plans whose Scope equals ExpectedCode.
        /// </summary>
        private sealed class CodeValueMatcher
        {
            public AssetKind ExpectedCode;

            internal bool MatchesCodeValue(MigrationPlan plan)
            {
                return plan.Scope == ExpectedCode;
            }
        }

        /// <summary>
        /// Matches codes ordinally, comparing a null Code as the empty string.
        /// </summary>
        private sealed class BlockerCodeFilter
        {
            public string ExpectedReasonCode;

            internal bool MatchesReasonCode(SharedClanPreflightBlockingReasonPacket reason)
            {
                return string.Equals(reason.Code ?? "", ExpectedReasonCode, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// A null hero gives false. A null StringId compares as the empty string, so an empty
        /// expected id matches heroes with no id.
        /// </summary>
        private sealed class HeroIdNullSafeMatcher
        {
            public string ExpectedHeroStringId;

            internal bool MatchesHeroStringIdOrNull(Hero hero)
            {
                if (hero != null)
                {
                    return string.Equals(hero.StringId ?? "", ExpectedHeroStringId, StringComparison.Ordinal);
                }
                return false;
            }
        }

        /// <summary>
        /// Applies the same null-as-empty ordinal code match as BlockerCodeFilter, to
        /// BlockingReason objects.
        /// </summary>
        private sealed class ClanCodeMatcher
        {
            public string ExpectedClanCode;

            internal bool MatchesClanCode(BlockingReason reason)
            {
                return string.Equals(reason.Code ?? "", ExpectedClanCode, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Matches blocking reasons of the configured AssetKind.
        /// </summary>
        private sealed class ExpectedValueMatcher
        {
            public AssetKind ExpectedValue;

            internal bool MatchesValueKey(BlockingReason reason)
            {
                return reason.AssetKind == ExpectedValue;
            }
        }

        private sealed class NullSafeTextMatcher
        {
            public string ExpectedText;

            /// <summary>
            /// Compares null text as the empty string.
            /// </summary>
            internal bool MatchesText(string text)
            {
                return string.Equals(text ?? "", ExpectedText, StringComparison.Ordinal);
            }
        }

        private sealed class CaravanOwnerMatcher
        {
            public MobileParty ReferenceParty;
            public string HomeSettlementId;
            public Hero OwnerHero;

            /// <summary>
            /// Accepts an active party whose id differs from ReferenceParty and whose component is
            /// a caravan not found by TryGetRegisteredParty. Its home settlement id must equal
            /// HomeSettlementId, and its owner must be the main hero or OwnerHero. The out values
            /// of the registry lookup are ignored; only the false result matters. ReferenceParty
            /// must be set, since its StringId is read.
            /// </summary>
            internal bool MatchesOwnedCaravan(MobileParty party)
            {
                if (party?.IsActive == true && !string.Equals(party.StringId, ReferenceParty.StringId, StringComparison.Ordinal))
                {
                    var caravan = party.PartyComponent as CaravanPartyComponent;
                    ulong syncId;
                    WorldPartyKind kind;
                    if (caravan != null && !WorldPartyRegistry.TryGetRegisteredParty(party, out syncId, out kind))
                    {
                        // A caravan without a home settlement compares as the empty string.
                        if (string.Equals(caravan.HomeSettlement?.StringId ?? "", HomeSettlementId, StringComparison.Ordinal))
                        {
                            return caravan.Owner == Hero.MainHero || caravan.Owner == OwnerHero;
                        }
                    }
                }
                return false;
            }
        }

        private sealed class BlockerKindFilter
        {
            public AssetKind ExpectedAssetKind;

            internal bool MatchesAssetKind(SharedClanPreflightBlockingReasonPacket reason)
            {
                // The packet stores the asset kind as a byte, so the enum is cast before
                // comparing.
                return reason.AssetKind == (byte)ExpectedAssetKind;
            }
        }

        private sealed class AliveDeadOverlapFilter
        {
            public HashSet<Hero> HeroSet;

            internal bool IsInHeroSet(Hero hero)
            {
                // Rejects null heroes before the set lookup.
                return hero != null && HeroSet.Contains(hero);
            }
        }

        private sealed class GlobalOverlapFilter
        {
            public HashSet<string> StringSet;

            internal bool IsInStringSet(string text)
            {
                // Blank or whitespace text gives false even when the set contains it.
                return !string.IsNullOrWhiteSpace(text) && StringSet.Contains(text);
            }
        }

        private sealed class HeroIdFallbackMatcher
        {
            public string ExpectedHeroId;

            /// <summary>
            /// Applies the same null-safe ordinal id match as HeroIdNullSafeMatcher;
            /// HeroIdPresentMatcher below is identical.
            /// </summary>
            internal bool MatchesHeroIdFallback(Hero hero)
            {
                if (hero != null)
                {
                    return string.Equals(hero.StringId ?? "", ExpectedHeroId, StringComparison.Ordinal);
                }
                return false;
            }
        }

        private sealed class HeroIdPresentMatcher
        {
            public string ExpectedHeroIdText;

            internal bool MatchesHeroIdPresent(Hero hero)
            {
                if (hero != null)
                {
                    return string.Equals(hero.StringId ?? "", ExpectedHeroIdText, StringComparison.Ordinal);
                }
                return false;
            }
        }

        private sealed class CompanionNameFilter2
        {
            public string ExpectedName;

            /// <summary>
            /// Tries the full Name first and falls back to FirstName only when Name differs, so
            /// either exact match succeeds. A null text object compares as the empty string. The
            /// hero must be non-null.
            /// </summary>
            internal bool MatchesNameOrFirstName(Hero hero)
            {
                if (!string.Equals(hero.Name?.ToString() ?? "", ExpectedName, StringComparison.Ordinal))
                {
                    return string.Equals(hero.FirstName?.ToString() ?? "", ExpectedName, StringComparison.Ordinal);
                }
                return true;
            }
        }

        private sealed class ClanLordMatcher
        {
            public Clan OwnerClan;

            internal bool IsClanLord(Hero hero)
            {
                // Checks both living and dead lords of OwnerClan, which must be set before use.
                return hero != null && (OwnerClan.AliveLords.Contains(hero) || OwnerClan.DeadLords.Contains(hero));
            }
        }

        private sealed class PartyLeaderSetMatcher
        {
            public HashSet<Hero> LeaderSet;

            internal bool HasLeaderInSet(MobileParty party)
            {
                // A null party or a party without a leader fails before the set lookup.
                return party?.LeaderHero != null && LeaderSet.Contains(party.LeaderHero);
            }
        }

        private sealed class GhostPartyTargetMatcher
        {
            public TestCommandPacket TestCommand;

            /// <summary>
            /// Matches parties listed in CoopSession.GhostPartyIds. A null or empty TargetId on the
            /// command accepts every such party; otherwise only the party with that id matches.
            /// </summary>
            internal bool IsTargetedGhostParty(MobileParty party)
            {
                return CoopSession.GhostPartyIds.Contains(party.StringId) &&
                    (string.IsNullOrEmpty(TestCommand.TargetId) || party.StringId == TestCommand.TargetId);
            }
        }

        /// <summary>
        /// Holds the source party for a nearest-other-party search. DefenderSearch reads the same
        /// source through SourceFilter.
        /// </summary>
        private sealed class AttackerCandidate
        {
            public MobileParty SourceParty;

            internal bool IsOtherParty(MobileParty party)
            {
                return party != SourceParty;
            }

            internal float DistanceSquaredToSource(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(SourceParty.Position.ToVec2());
            }
        }

        private sealed class DefenderSearch
        {
            public MobileParty ExcludedParty;
            public AttackerCandidate SourceFilter;

            /// <summary>
            /// Accepts bandit or bandit-boss parties other than the source and ExcludedParty that
            /// are not lord parties and whose faction is at war with the source's. The final size
            /// test is left to IsWithinSizeRatio, with the source passed first.
            /// </summary>
            internal bool IsHostileBanditTarget(MobileParty party)
            {
                if (party != SourceFilter.SourceParty && party != ExcludedParty)
                {
                    if (party.IsBandit || party.IsBanditBossParty)
                    {
                        if (!party.IsLordParty && party.MapFaction != null && SourceFilter.SourceParty.MapFaction != null &&
                            FactionManager.IsAtWarAgainstFaction(SourceFilter.SourceParty.MapFaction, party.MapFaction))
                        {
                            return IsWithinSizeRatio(SourceFilter.SourceParty, party);
                        }
                    }
                }
                return false;
            }
        }

        private sealed class ClosureEnemyParty
        {
            public MobileParty SourceParty;

            /// <summary>
            /// Applies the same bandit-at-war test as DefenderSearch, without the extra excluded
            /// party.
            /// </summary>
            internal bool IsHostileBandit(MobileParty party)
            {
                if (party != SourceParty)
                {
                    if (party.IsBandit || party.IsBanditBossParty)
                    {
                        if (!party.IsLordParty && party.MapFaction != null && SourceParty.MapFaction != null &&
                            FactionManager.IsAtWarAgainstFaction(SourceParty.MapFaction, party.MapFaction))
                        {
                            return IsWithinSizeRatio(SourceParty, party);
                        }
                    }
                }
                return false;
            }

            internal float DistanceToSourceSquared(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(SourceParty.Position.ToVec2());
            }
        }

        private sealed class ClosureWeakestParty
        {
            public MobileParty SourceParty;

            /// <summary>
            /// Accepts any non-lord party at war with the source, not only bandits, that
            /// AreSimilarSizeParties accepts. Here the war check passes the candidate's faction
            /// first.
            /// </summary>
            internal bool IsWarEnemyOfSource(MobileParty party)
            {
                return party != SourceParty && !party.IsLordParty && party.MapFaction != null && SourceParty.MapFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(party.MapFaction, SourceParty.MapFaction) &&
                    AreSimilarSizeParties(party, SourceParty);
            }

            internal float DistanceSquaredToWarEnemy(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(SourceParty.Position.ToVec2());
            }
        }

        private sealed class ClosureAiParty
        {
            public MobileParty SourceParty;

            /// <summary>
            /// Tests faction war only; lord parties and party size are not filtered here.
            /// </summary>
            internal bool IsAtWarWithSource(MobileParty party)
            {
                return party != SourceParty && party.MapFaction != null && SourceParty.MapFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(SourceParty.MapFaction, party.MapFaction);
            }

            internal float DistanceSquaredToWarFaction(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(SourceParty.Position.ToVec2());
            }
        }

        private sealed class FactionRivalFilter
        {
            public MobileParty SourceParty;
            public MobileParty TargetParty;

            /// <summary>
            /// Candidates exclude both stored parties, must pass IsCleanAiParty, and must be at war
            /// with TargetParty's faction. TargetParty must be set.
            /// </summary>
            internal bool IsHostileToTarget(MobileParty party)
            {
                return party != SourceParty && party != TargetParty && IsCleanAiParty(party) &&
                    party.MapFaction != null && TargetParty.MapFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(party.MapFaction, TargetParty.MapFaction);
            }

            internal bool IsSameFactionAsSource(MobileParty party)
            {
                // A null source faction gives false, instead of matching parties that have no
                // faction.
                return SourceParty.MapFaction != null && party.MapFaction == SourceParty.MapFaction;
            }

            internal float DistanceSquaredToFactionSource(MobileParty party)
            {
                return party.Position.ToVec2().DistanceSquared(SourceParty.Position.ToVec2());
            }
        }

        private sealed class PartyIdMatcher2
        {
            public string ExpectedPartyId;

            internal bool MatchesPartyId(MobileParty party)
            {
                // Compares party ids ordinally with ExpectedPartyId.
                return string.Equals(party.StringId, ExpectedPartyId, StringComparison.Ordinal);
            }
        }

        private sealed class MapEventPartyMatcher
        {
            public MobileParty ExpectedParty;

            /// <summary>
            /// Compares by reference the mobile party behind an event participant. Any null link
            /// yields null, which matches only when ExpectedParty is null.
            /// </summary>
            internal bool IsMapEventPartyOf(MapEventParty mapEventParty)
            {
                return mapEventParty?.Party?.MobileParty == ExpectedParty;
            }

            /// <summary>
            /// Applies the same test as IsMapEventPartyOf.
            /// </summary>
            internal bool IsMapEventPartyOfAlt(MapEventParty mapEventParty)
            {
                return mapEventParty?.Party?.MobileParty == ExpectedParty;
            }
        }

        private sealed class NotInPositionLookupFilter
        {
            public Dictionary<string, Vec2> PositionLookup;
            public Func<string, bool> ExcludeFilter;

            /// <summary>
            /// Keeps keys that have no entry in PositionLookup.
            /// </summary>
            internal bool IsMissingFromLookup(string key)
            {
                return !PositionLookup.ContainsKey(key);
            }
        }

        private sealed class KeyedGroupFilter
        {
            public Dictionary<string, List<PartyRecord>> FirstLookup;
            public Dictionary<string, List<PartyRecord>> SecondLookup;
            public Func<KeyValuePair<string, List<PartyRecord>>, bool> FirstSinglePredicate;
            public Func<KeyValuePair<string, List<PartyRecord>>, bool> SecondSinglePredicate;

            internal bool IsMissingFromFirst(string key)
            {
                return !FirstLookup.ContainsKey(key);
            }

            internal bool IsMissingFromSecond(string key)
            {
                return !SecondLookup.ContainsKey(key);
            }

            internal bool IsSingleMissingFromFirst(KeyValuePair<string, List<PartyRecord>> entry)
            {
                // Keeps entries whose key is absent from FirstLookup and whose list holds exactly
                // one record. IsSingleMissingFromSecond below mirrors this against SecondLookup.
                return !FirstLookup.ContainsKey(entry.Key) && entry.Value.Count == 1;
            }

            internal bool IsSingleMissingFromSecond(KeyValuePair<string, List<PartyRecord>> entry)
            {
                return !SecondLookup.ContainsKey(entry.Key) && entry.Value.Count == 1;
            }
        }

        private sealed class ExcludedIdFilter
        {
            public HashSet<string> ExcludedIds;

            /// <summary>
            /// HashSet accepts null lookups, so a null id passes unless null was added to the set.
            /// </summary>
            internal bool IsNotExcludedId(string id)
            {
                return !ExcludedIds.Contains(id);
            }
        }

        private sealed class ExcludedIdSetFilter
        {
            public HashSet<string> ExcludedIdSet;

            /// <summary>
            /// Applies the same exclusion test as ExcludedIdFilter, over ExcludedIdSet.
            /// </summary>
            internal bool IsNotInExcludedSet(string id)
            {
                return !ExcludedIdSet.Contains(id);
            }
        }
    }
}
