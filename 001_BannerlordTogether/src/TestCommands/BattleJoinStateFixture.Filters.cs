/*
 * Supplies the small filter, matcher and selector objects that BattleJoinStateFixture hands to
 * LINQ and other delegate-taking calls, together with two hand-written iterators. Each helper
 * class stores the values it compares against in public fields. The caller fills those fields,
 * then passes one of the instance methods as a predicate or projection over heroes, parties,
 * settlements, clans, kingdoms, registry entries or agents. MissionViewEnumerator uses reflection
 * to yield the non-null views found in two list fields of a mission's view container.
 * FormationEnumerator yields a team's formations that have units, a valid index and are selectable
 * by the order controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Encyclopedia;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TestCommands {
	internal static partial class BattleJoinStateFixture {
		/// <summary>
		/// Pairs an object with a Settlement read through a stored FieldInfo, so the pair methods
		/// need heroSettlementField or partySettlementField assigned first; with either left null,
		/// the call throws NullReferenceException.
		/// </summary>
		private sealed class ReflectionCache {
			public FieldInfo heroSettlementField;
			public FieldInfo partySettlementField;
			public Func<Hero, KeyValuePair<Hero, Settlement>> heroPairSelector;
			public Func<MobileParty, KeyValuePair<MobileParty, Settlement>> partyPairSelector;

			internal KeyValuePair<Hero, Settlement> PairHeroWithSettlement(Hero hero) {
				// The raw field value is cast to Settlement, so a null value gives a pair with a
				// null settlement, and a value of any other type throws InvalidCastException.
				return new KeyValuePair<Hero, Settlement>(hero, (Settlement)heroSettlementField.GetValue(hero));
			}

			internal KeyValuePair<MobileParty, Settlement> PairPartyWithSettlement(MobileParty party) {
				return new KeyValuePair<MobileParty, Settlement>(party, (Settlement)partySettlementField.GetValue(party));
			}
		}

		private sealed class SettlementOccupantFilter {
			public Settlement targetSettlement;

			internal bool IsHeroAtSettlement(Hero hero) {
				// Reference comparison; with targetSettlement left null this matches every
				// non-null hero that is in no settlement.
				return hero != null && hero.CurrentSettlement == targetSettlement;
			}

			internal bool IsPartyAtSettlement(MobileParty party) {
				// Skips the main party and leaderless parties, so only lord-led AI parties inside
				// the target settlement count.
				return party != null && !party.IsMainParty && party.LeaderHero != null && party.CurrentSettlement == targetSettlement;
			}
		}

		private sealed class ClanProbeContext {
			public Clan excludedClan;

			/// <summary>
			/// Accepts only a town or castle that has a Town component and is owned by a clan other
			/// than the player's and excludedClan. That clan must belong to a live kingdom with a
			/// ruling clan, and the settlement must not be besieged, raided or in a map event. A
			/// settlement whose Party is null counts as having no map event.
			/// </summary>
			internal bool IsRivalTownOrCastle(Settlement settlement) {
				if (settlement?.Town != null && (settlement.IsTown || settlement.IsCastle)) {
					if (settlement.OwnerClan != null && settlement.OwnerClan != Clan.PlayerClan && settlement.OwnerClan != excludedClan && settlement.OwnerClan.Kingdom != null && settlement.OwnerClan.Kingdom.RulingClan != null && !settlement.OwnerClan.Kingdom.IsEliminated && settlement.SiegeEvent == null && !settlement.IsUnderSiege && !settlement.IsUnderRaid) {
						return settlement.Party?.MapEvent == null;
					}
				}
				return false;
			}

			internal bool IsExcludedClanOutcome(SettlementClaimantDecision.ClanAsDecisionOutcome outcome) {
				// Reference comparison against excludedClan, for dropping that clan from a
				// claimant decision's outcomes.
				return outcome.Clan == excludedClan;
			}
		}

		private sealed class PartyIdMatcher {
			public string targetPartyId;
			public string leaderOrOwnerId;

			internal bool IsPartyWithTargetId(MobileParty party) {
				return party.StringId == targetPartyId;
			}

			internal bool IsPartyLedOrOwnedBy(MobileParty party) {
				// Tries the leader's id first, then falls back to the owner of a
				// LordPartyComponent. With leaderOrOwnerId null, a party with no leader hero
				// matches, because null equals null.
				if (!(party.LeaderHero?.StringId == leaderOrOwnerId)) {
					return (party.PartyComponent as LordPartyComponent)?.Owner?.StringId == leaderOrOwnerId;
				}
				return true;
			}
		}

		private sealed class ActivePartyFilter {
			public MobileParty comparedParty;

			internal bool IsSameParty(MobileParty party) {
				// Matches by reference or by StringId. comparedParty must be non-null unless party
				// is the same null reference; otherwise reading its StringId throws.
				return party == comparedParty || party.StringId == comparedParty.StringId;
			}
		}

		private sealed class ClanFilterContext {
			public TestCommandPacket commandPacket;

			internal bool IsClanWithTargetId(Clan clan) {
				// Reads TargetId from commandPacket on each call, so the packet must be assigned
				// before filtering.
				return clan.StringId == commandPacket.TargetId;
			}
		}

		private sealed class PartyIdentityMatcher {
			public string partyId;
			public string leaderId;
			public string villageSettlementId;

			internal bool IsPartyWithId(MobileParty party) {
				return party.StringId == partyId;
			}

			internal bool IsLeaderWithId(MobileParty party) {
				return party.LeaderHero?.StringId == leaderId;
			}

			internal bool IsVillagerPartyInSettlement(MobileParty party) {
				// Non-villager parties yield null and match only a null villageSettlementId. A
				// villager component whose Village is null throws, because the null-conditional
				// stops only at the component.
				return (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId == villageSettlementId;
			}
		}

		private sealed class SinglePartyIdMatcher {
			public string partyStringId;

			internal bool IsPartyWithStringId(MobileParty party) {
				return party.StringId == partyStringId;
			}
		}

		private sealed class SettlementGateDistanceSelector {
			public MobileParty referenceParty;

			internal float DistanceSquaredToGate(Settlement settlement) {
				// Squared distance keeps the same ordering as true distance without a square root:
				// gate offsets of 3 and 4 give 25 rather than 5, which is enough for nearest-first
				// sorting.
				return settlement.GatePosition.DistanceSquared(referenceParty.Position);
			}
		}

		private sealed class OpponentSearchState {
			public Vec2 origin;
			public MobileParty referenceParty;

			internal float DistanceSquaredFromOrigin(MobileParty party) {
				return party.Position.ToVec2().DistanceSquared(origin);
			}

			internal bool IsAtWarWithReference(MobileParty party) {
				// Decides hostility at map-faction level, so parties of one kingdom count as
				// hostile to the reference exactly when their kingdoms are at war.
				return FactionManager.IsAtWarAgainstFaction(party.MapFaction, referenceParty.MapFaction);
			}

			internal bool IsUnattachedAvailableParty(MobileParty party) {
				// A party qualifies only when it is active and free: not the reference or main
				// party, not in a settlement, battle, army or siege, not attached to another party
				// and carrying no attached parties.
				if (party != null && party != referenceParty && party != MobileParty.MainParty && !party.IsMainParty && party.IsActive && party.Party != null && party.Party.IsActive && party.CurrentSettlement == null && party.MapEvent == null && party.Party.MapEventSide == null && party.Army == null && party.AttachedTo == null) {
					if ((party.AttachedParties?.Count ?? 0) == 0 && party.BesiegedSettlement == null && party.BesiegerCamp == null) {
						// A null StringId is looked up as an empty string. Parties already tracked
						// by BattleMembership, excluded by it, empty of troops, or listed as ghost
						// parties are rejected.
						if (!BattleMembership.IsTrackedParty(party.StringId ?? "")) {
							if (!BattleMembership.IsExcluded(party.StringId ?? "") && party.MemberRoster.TotalManCount > 0) {
								return !CoopSession.GhostPartyIds.Contains(party.StringId ?? "");
							}
						}
					}
				}
				return false;
			}
		}

		private sealed class KingdomIdPairMatcher {
			public string[] allowedKingdomIds;

			internal bool MatchesFirstKingdomId(Kingdom kingdom) {
				// allowedKingdomIds needs at least one element for this method and two for the
				// next; shorter arrays throw IndexOutOfRangeException.
				return kingdom.StringId == allowedKingdomIds[0];
			}

			internal bool MatchesSecondKingdomId(Kingdom kingdom) {
				return kingdom.StringId == allowedKingdomIds[1];
			}
		}

		private sealed class ClientHeroAgentFilter {
			public Agent excludedAgent;
			public SpNativeBattleClientMissionBehavior clientBehavior;

			internal bool IsClientOwnedHeroAgent(Agent agent) {
				// Keeps active, non-mount agents other than excludedAgent that the client behavior
				// reports as client-owned. The agent's character must also be a CharacterObject
				// backed by a hero, which drops ordinary troops.
				if (agent != null && agent != excludedAgent && agent.IsActive() && !agent.IsMount && clientBehavior.IsClientOwned(agent)) {
					return (agent.Character as CharacterObject)?.HeroObject != null;
				}
				return false;
			}
		}

		private sealed class HostCompanionScanState {
			public SpNativeBattleClientMissionBehavior hostBehavior;

			internal bool IsHostOwnedHeroAgent(Agent agent) {
				// Same hero-agent test as the client filter, but ownership comes from the host
				// companion check and no agent is excluded.
				if (agent != null && agent.IsActive() && !agent.IsMount && hostBehavior.IsHostOwnedCompanionAgent(agent)) {
					return (agent.Character as CharacterObject)?.HeroObject != null;
				}
				return false;
			}
		}

		private sealed class OppositeGenderHeroFilter {
			public Hero referenceHero;

			internal bool HasOppositeGender(Hero hero) {
				// referenceHero must be set; a null hero argument throws here, unlike the suitor
				// filters below.
				return hero.IsFemale != referenceHero.IsFemale;
			}
		}

		private sealed class EligibleSuitorFilter {
			public Hero referenceHero;

			internal bool IsEligibleOppositeGenderLord(Hero hero) {
				// Selects unmarried, non-player lords of local, non-player clans who are free of
				// posts and parties: not governors, not in any party and not held prisoner. Like
				// the other filters here, they must be of the opposite gender to referenceHero.
				return hero != null && !hero.IsHumanPlayerCharacter && hero.Clan != null && hero.Clan != Clan.PlayerClan && !RemoteClanSync.IsRemoteKey(hero.Clan.StringId) && hero.Spouse == null && hero.IsLord && hero.GovernorOf == null && hero.PartyBelongedTo == null && hero.PartyBelongedToAsPrisoner == null && hero.IsFemale != referenceHero.IsFemale;
			}
		}

		private sealed class EligiblePartyLeaderFilter {
			public Hero referenceHero;

			internal bool IsEligiblePartyLeaderOppositeGender(Hero hero) {
				// Unlike the suitor filter, this requires the hero to be in a party and to be its
				// leader, and does not check governorship.
				return hero != null && !hero.IsHumanPlayerCharacter && hero.Clan != null && hero.Clan != Clan.PlayerClan && !RemoteClanSync.IsRemoteKey(hero.Clan.StringId) && hero.Spouse == null && hero.IsLord && hero.IsFemale != referenceHero.IsFemale && hero.PartyBelongedTo != null && hero.PartyBelongedTo.LeaderHero == hero;
			}
		}

		private sealed class FixtureClosure {
			public string heroId;

			internal bool HasHeroId(Hero hero) {
				// Ordinal comparison, so ids must match exactly including case.
				return string.Equals(hero.StringId, heroId, StringComparison.Ordinal);
			}
		}

		private sealed class CompletionClosure {
			public string heroStringId;

			internal bool HasHeroStringId(Hero hero) {
				return string.Equals(hero.StringId, heroStringId, StringComparison.Ordinal);
			}
		}

		private sealed class KingdomClosure {
			public string kingdomId;

			internal bool IsKingdomWithId(Kingdom kingdom) {
				return string.Equals(kingdom.StringId, kingdomId, StringComparison.Ordinal);
			}
		}

		private sealed class CaravanClosure {
			public LayerKind targetOwner;

			internal bool IsCaravanOrWarPartyOf(WorldPartyRegistry.RegistryEntry entry) {
				// Keeps registry entries held by targetOwner whose kind is caravan or war party;
				// any other kind is rejected even when the owner matches.
				return entry.Authority == targetOwner && (entry.Kind == WorldPartyKind.Caravan || entry.Kind == WorldPartyKind.WarParty);
			}
		}

		private sealed class KingdomServiceContext {
			public Clan ownerClan;

			internal bool IsOtherActiveKingdom(Kingdom kingdom) {
				// Picks live kingdoms with a non-empty id that are neither ownerClan's own kingdom
				// nor ruled by ownerClan. ownerClan must be non-null.
				return kingdom != null && !kingdom.IsEliminated && !string.IsNullOrEmpty(kingdom.StringId) && kingdom != ownerClan.Kingdom && kingdom.RulingClan != ownerClan;
			}
		}

		private sealed class ClanIdMatcher {
			public string clanId;

			internal bool HasClanId(Clan clan) {
				// A null clan id is compared as an empty string, so a clan without an id never
				// matches a null clanId.
				return string.Equals(clan.StringId ?? "", clanId, StringComparison.Ordinal);
			}
		}

		private sealed class WorkshopOwnerFilter {
			public Workshop workshop;

			internal bool IsNotWorkshopOwner(Hero hero) {
				// Excludes null heroes and the workshop's current owner; workshop must be set or
				// this throws.
				return hero != null && hero != workshop.Owner;
			}
		}

		private sealed class GhostHeroSearch {
			public string heroId;

			internal bool IsHeroWithId(Hero hero) {
				// Null heroes and a null StringId are handled, so this can scan lists that may
				// hold gaps.
				if (hero != null) {
					return string.Equals(hero.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}

			internal bool IsHeroIdMatch(Hero hero) {
				if (hero != null) {
					return string.Equals(hero.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class ClanCompanionSearch {
			public EncyclopediaPage encyclopediaPage;
			public Clan clan;

			internal bool IsValidEncyclopediaHero(Hero hero) {
				// With no encyclopedia page set, every hero is treated as valid.
				return encyclopediaPage?.IsValidEncyclopediaItem(hero) ?? true;
			}

			internal bool IsNotClanLeader(Hero hero) {
				// Reference comparison with the clan's leader; clan must be set.
				return hero != clan.Leader;
			}
		}

		private sealed class HeroIdFilter {
			public string heroId;

			internal bool IsHeroWithStringId(Hero hero) {
				if (hero != null) {
					return string.Equals(hero.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class CompanionNameFormatter {
			public bool useFullName;

			internal string GetHeroDisplayName(Hero hero) {
				// Lets DescribeHeroState be used as a one-argument projection with the captured
				// full-name flag.
				return DescribeHeroState(hero, useFullName);
			}
		}

		private sealed class CompanionNameFilter {
			public string heroName;

			internal bool HasHeroName(Hero hero) {
				if (hero != null) {
					// Compares the display name text ordinally; a hero with a null name matches
					// only an empty heroName.
					return string.Equals(hero.Name?.ToString() ?? "", heroName, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class ClanPartyFilter {
			public string heroName;
			public Func<Hero, bool> fallbackHeroFilter;

			internal bool HasHeroNameMatching(Hero hero) {
				if (hero != null) {
					return string.Equals(hero.Name?.ToString() ?? "", heroName, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class HeroLookupContext {
			public Hero leaderHero;

			internal bool IsActiveNonMainPartyLedBy(MobileParty party) {
				// The null-conditional makes a null party return false; the main party is excluded
				// even when it is led by leaderHero.
				return party?.IsActive == true && party.LeaderHero == leaderHero && party != MobileParty.MainParty;
			}
		}

		private sealed class HeroLookupState {
			public Hero leaderHero;

			internal bool IsActiveNonMainPartyOfLeader(MobileParty party) {
				return party?.IsActive == true && party.LeaderHero == leaderHero && party != MobileParty.MainParty;
			}
		}

		private sealed class CaravanOwnerFilter {
			public LayerKind ownerFaction;

			internal bool IsCaravanOwnedBy(WorldPartyRegistry.RegistryEntry entry) {
				// Only caravans count here; war parties owned by the same faction are rejected.
				return entry.Kind == WorldPartyKind.Caravan && entry.Authority == ownerFaction;
			}
		}

		private sealed class OwnerPartyFilterAlt {
			public LayerKind ownerFaction;

			internal bool IsWarPartyOwnedBy(WorldPartyRegistry.RegistryEntry entry) {
				// Counterpart of the caravan owner filter for war parties only.
				return entry.Kind == WorldPartyKind.WarParty && entry.Authority == ownerFaction;
			}
		}

		private sealed class PartyComponentOwnershipFilter {
			public MobileParty referenceParty;
			public Func<CaravanPartyComponent, bool> caravanMatchPredicate;

			internal bool HasMatchingCaravanOwned(Hero hero) {
				if (hero.OwnedCaravans != null) {
					// The match delegate is created on first use and kept in the field, so later
					// calls reuse it; a predicate already stored there takes priority over
					// IsCaravanOfParty.
					return hero.OwnedCaravans.Any(caravanMatchPredicate ?? (caravanMatchPredicate = IsCaravanOfParty));
				}
				return false;
			}

			internal bool IsCaravanOfParty(CaravanPartyComponent component) {
				// A null component compares null with referenceParty, so it matches only when
				// referenceParty is also null.
				return component?.MobileParty == referenceParty;
			}

			internal bool IsWarPartyOfParty(WarPartyComponent component) {
				return component?.MobileParty == referenceParty;
			}
		}

		private sealed class ClanCapacityChecker {
			public int goldThreshold;

			internal bool HasEnoughCombinedGold(Hero hero) {
				// Gold is nullable, so with no main hero the comparison below is false for any
				// hero.
				int? mainHeroGold = Hero.MainHero?.Gold;
				// Worked case: threshold 5000 and hero gold 3000 give 2000 missing. Main hero gold
				// 2500 passes, but exactly 2000 fails because the test is strict. A hero already
				// above the threshold makes missingGold negative.
				int missingGold = goldThreshold - hero.Gold;
				return mainHeroGold > missingGold;
			}
		}

		private sealed class CaravanFilter {
			public string heroId;
			public string clanId;

			internal bool MatchesCaravanOwnerIds(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) {
				// Registry metadata is checked first: its client leader against heroId, then its
				// host proxy against clanId. Empty filter ids are skipped, not treated as
				// wildcards.
				if (PartyRegistry.TryGetRecord(pair.Party(), out PartyRegistry.PartyRecord record)) {
					if (!string.IsNullOrEmpty(heroId) && string.Equals(record.ClientLeader(), heroId, StringComparison.Ordinal)) {
						return true;
					}
					if (!string.IsNullOrEmpty(clanId) && string.Equals(record.HostProxy(), clanId, StringComparison.Ordinal)) {
						return true;
					}
				}
				// Fallback for parties without a matching record: the leader's mirror key is
				// preferred to its StringId. Only heroId is compared here, so a clan-only filter
				// fails on this path.
				Hero leader = pair.Party()?.LeaderHero;
				string leaderId = CompanionMirror.TryFindMirrorKey(leader, out string mirrorKey) ? mirrorKey : (leader?.StringId ?? "");
				return !string.IsNullOrEmpty(heroId) && string.Equals(leaderId, heroId, StringComparison.Ordinal);
			}
		}

		private sealed class CaravanHeroHomeMatcher {
			public string heroId;
			public string homeSettlementId;

			internal bool MatchesCaravanHeroAndHome(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> pair) {
				// Client caravan metadata is tried first; an empty heroId or homeSettlementId acts
				// as a wildcard. For example, an empty heroId with a set home id compares only the
				// home.
				if (PartyLookup.TryGetClientCaravanMetadata(pair.Party(), out PartyLookup.CaravanAsset asset)) {
					bool assetHeroMatches = string.IsNullOrEmpty(heroId) || string.Equals(asset.ClientLeader, heroId, StringComparison.Ordinal);
					bool assetHomeMatches = string.IsNullOrEmpty(homeSettlementId) || string.Equals(asset.Home, homeSettlementId, StringComparison.Ordinal);
					if (assetHeroMatches && assetHomeMatches) {
						return true;
					}
				}
				// When metadata is absent or does not match, the same wildcard test runs on live
				// data. That data is the leader's mirror key or id and the caravan component's
				// home settlement, with missing values read as empty strings.
				Hero leader = pair.Party()?.LeaderHero;
				string leaderId = CompanionMirror.TryFindMirrorKey(leader, out string mirrorKey) ? mirrorKey : (leader?.StringId ?? "");
				string homeId = (pair.Party()?.PartyComponent as CaravanPartyComponent)?.HomeSettlement?.StringId ?? "";
				bool heroMatches = string.IsNullOrEmpty(heroId) || string.Equals(leaderId, heroId, StringComparison.Ordinal);
				bool homeMatches = string.IsNullOrEmpty(homeSettlementId) || string.Equals(homeId, homeSettlementId, StringComparison.Ordinal);
				return heroMatches && homeMatches;
			}
		}

		private sealed class HideoutFixture {
			public Settlement targetSettlement;

			internal bool IsSameCultureAsSettlement(Clan clan) {
				// targetSettlement must be set; culture is compared by reference.
				return clan.Culture == targetSettlement.Culture;
			}
		}

		private sealed class MissionViewEnumerator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IDisposable, IEnumerator {
			/// <summary>
			/// State codes: -2 means created or disposed, 0 ready to start, -1 running or finished,
			/// -3 walking an inner list, and 1 suspended after a yield.
			/// </summary>
			private int state;
			private object current;
			private int initialThreadId;
			private object source;
			/// <summary>
			/// Copied into the private source field by GetEnumerator; MoveNext reads only source.
			/// </summary>
			public object SourceObject;
			private object missionViewsContainer;
			private string[] fieldNames;
			private int fieldIndex;
			private IEnumerator currentEnumerator;

			public MissionViewEnumerator(int initialState) {
				state = initialState;
				// Recorded so GetEnumerator can hand out this instance only on the creating
				// thread.
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			void IDisposable.Dispose() {
				int previousState = state;
				// Only states -3 and 1 hold a live inner enumerator that needs disposing.
				if (previousState == -3 || previousState == 1) {
					DisposeInnerEnumerator();
				}
				missionViewsContainer = null;
				fieldNames = null;
				currentEnumerator = null;
				state = -2;
			}

			bool IEnumerator.MoveNext() {
				bool finished = false;
				try {
					if (state == 0) {
						state = -1;
						// The container is reached by reflection, including non-public members; if
						// the field or its value is missing, enumeration ends with no items.
						FieldInfo containerField = source.GetType().GetField("_missionViewsContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						missionViewsContainer = containerField?.GetValue(source);
						if (missionViewsContainer == null) {
							finished = true;
							return false;
						}
						// Both lists are walked in order, with no de-duplication, so a view
						// present in both is yielded twice.
						fieldNames = new string[] { "_missionViews", "_missionViewsCopy" };
						fieldIndex = 0;
					}
					else if (state == 1) {
						// Resuming after a yield continues the same inner enumerator.
						state = -3;
					}
					else {
						finished = true;
						return false;
					}
					while (true) {
						if (currentEnumerator == null) {
							if (fieldIndex >= fieldNames.Length) {
								fieldNames = null;
								finished = true;
								return false;
							}
							string fieldName = fieldNames[fieldIndex];
							FieldInfo viewsField = missionViewsContainer.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
							IEnumerable views = viewsField?.GetValue(missionViewsContainer) as IEnumerable;
							// A missing field, or one whose value is not enumerable, is skipped
							// and the next name is tried.
							if (views == null) {
								fieldIndex++;
								continue;
							}
							currentEnumerator = views.GetEnumerator();
							state = -3;
						}
						while (currentEnumerator.MoveNext()) {
							object view = currentEnumerator.Current;
							// Null entries are skipped without stopping the scan.
							if (view == null) {
								continue;
							}
							current = view;
							state = 1;
							finished = true;
							return true;
						}
						DisposeInnerEnumerator();
						currentEnumerator = null;
						fieldIndex++;
					}
				}
				finally {
					// finished is set on every normal return, so this disposal runs only when an
					// exception escapes, which releases the inner enumerator.
					if (!finished) {
						((IDisposable)this).Dispose();
					}
				}
			}

			private void DisposeInnerEnumerator() {
				state = -1;
				if (currentEnumerator is IDisposable disposable) {
					disposable.Dispose();
				}
			}

			object IEnumerator<object>.Current => current;

			void IEnumerator.Reset() {
				// Reset is unsupported; a fresh enumeration needs a new GetEnumerator call.
				throw new NotSupportedException();
			}

			object IEnumerator.Current => current;

			IEnumerator<object> IEnumerable<object>.GetEnumerator() {
				MissionViewEnumerator enumerator;
				// The instance reuses itself only from state -2 on its creating thread; otherwise
				// a fresh enumerator starts at state 0.
				if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) {
					state = 0;
					enumerator = this;
				}
				else {
					enumerator = new MissionViewEnumerator(0);
				}
				enumerator.source = SourceObject;
				return enumerator;
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return ((IEnumerable<object>)this).GetEnumerator();
			}
		}

		private sealed partial class FormationEnumerator : IEnumerable<Formation>, IEnumerable, IEnumerator<Formation>, IDisposable, IEnumerator {
			/// <summary>
			/// Uses the same state codes as MissionViewEnumerator. MoveNext reads the private team
			/// and orderController fields, so both must be assigned before the first call.
			/// </summary>
			private int state;
			private Formation currentFormation;
			private int initialThreadId;
			private Team team;
			public Team SourceTeam;
			private OrderController orderController;
			public OrderController OrderController;
			private List<Formation>.Enumerator formationEnumerator;

			public FormationEnumerator(int initialState) {
				state = initialState;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			void IDisposable.Dispose() {
				int previousState = state;
				if (previousState == -3 || previousState == 1) {
					DisposeFormationEnumerator();
				}
				formationEnumerator = default(List<Formation>.Enumerator);
				state = -2;
			}

			bool IEnumerator.MoveNext() {
				bool finished = false;
				try {
					if (state == 0) {
						state = -1;
						// FormationsIncludingEmpty is cast to List<Formation> to use its struct
						// enumerator; any other collection type throws InvalidCastException.
						formationEnumerator = ((List<Formation>)team.FormationsIncludingEmpty).GetEnumerator();
						state = -3;
					}
					else if (state == 1) {
						state = -3;
					}
					else {
						finished = true;
						return false;
					}
					while (formationEnumerator.MoveNext()) {
						Formation formation = formationEnumerator.Current;
						// Null, empty formations and formations whose index fails
						// IsValidFormationIndex are skipped before the selectable check.
						if (formation == null || formation.CountOfUnits <= 0 || !IsValidFormationIndex((int)formation.FormationIndex)) {
							continue;
						}
						bool selectable = false;
						// A failing selectable check is logged with the formation index and
						// treated as not selectable, so one bad formation does not stop the scan.
						try {
							selectable = orderController.IsFormationSelectable(formation);
						}
						catch (Exception ex) {
							DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order selectable check failed " + string.Format("formation={0} reason={1}", (int)formation.FormationIndex, ex.GetBaseException().Message));
							selectable = false;
						}
						if (!selectable) {
							continue;
						}
						currentFormation = formation;
						state = 1;
						finished = true;
						return true;
					}
					// The list is exhausted; the enumerator is disposed and cleared before
					// reporting the end.
					DisposeFormationEnumerator();
					formationEnumerator = default(List<Formation>.Enumerator);
					finished = true;
					return false;
				}
				finally {
					if (!finished) {
						((IDisposable)this).Dispose();
					}
				}
			}

			private void DisposeFormationEnumerator() {
				state = -1;
				// Sets state to -1 first, so a second Dispose does not dispose the list enumerator
				// again.
				formationEnumerator.Dispose();
			}

			Formation IEnumerator<Formation>.Current => currentFormation;

			void IEnumerator.Reset() {
				throw new NotSupportedException();
			}

			object IEnumerator.Current => currentFormation;
		}
	}
}
