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
		private sealed class ReflectionCache {
			public FieldInfo heroSettlementField;
			public FieldInfo partySettlementField;
			public Func<Hero, KeyValuePair<Hero, Settlement>> heroPairSelector;
			public Func<MobileParty, KeyValuePair<MobileParty, Settlement>> partyPairSelector;

			internal KeyValuePair<Hero, Settlement> PairHeroWithSettlement(Hero at) {
				return new KeyValuePair<Hero, Settlement>(at, (Settlement)heroSettlementField.GetValue(at));
			}

			internal KeyValuePair<MobileParty, Settlement> PairPartyWithSettlement(MobileParty at) {
				return new KeyValuePair<MobileParty, Settlement>(at, (Settlement)partySettlementField.GetValue(at));
			}
		}

		private sealed class SettlementOccupantFilter {
			public Settlement targetSettlement;

			internal bool IsHeroAtSettlement(Hero at) {
				return at != null && at.CurrentSettlement == targetSettlement;
			}

			internal bool IsPartyAtSettlement(MobileParty at) {
				// The main party and parties without a leader hero never count as occupants.
				return at != null && !at.IsMainParty && at.LeaderHero != null && at.CurrentSettlement == targetSettlement;
			}
		}

		private sealed class ClanProbeContext {
			public Clan excludedClan;

			internal bool IsRivalTownOrCastle(Settlement at) {
				if (at?.Town != null && (at.IsTown || at.IsCastle)) {
					// Only towns and castles held by a non-player clan other than excludedClan
					// qualify; that clan's kingdom must still exist with a ruling clan, and the
					// settlement must be free of siege, raid and any map event.
					if (at.OwnerClan != null && at.OwnerClan != Clan.PlayerClan && at.OwnerClan != excludedClan && at.OwnerClan.Kingdom != null && at.OwnerClan.Kingdom.RulingClan != null && !at.OwnerClan.Kingdom.IsEliminated && at.SiegeEvent == null && !at.IsUnderSiege && !at.IsUnderRaid) {
						return at.Party?.MapEvent == null;
					}
				}
				return false;
			}

			internal bool IsExcludedClanOutcome(SettlementClaimantDecision.ClanAsDecisionOutcome at) {
				return at.Clan == excludedClan;
			}
		}

		private sealed class PartyIdMatcher {
			public string targetPartyId;
			public string leaderOrOwnerId;

			internal bool IsPartyWithTargetId(MobileParty at) {
				return at.StringId == targetPartyId;
			}

			internal bool IsPartyLedOrOwnedBy(MobileParty at) {
				// The leader hero is tested first; LordPartyComponent ownership is the fallback
				// for parties whose leader does not match.
				if (!(at.LeaderHero?.StringId == leaderOrOwnerId)) {
					return (at.PartyComponent as LordPartyComponent)?.Owner?.StringId == leaderOrOwnerId;
				}
				return true;
			}
		}

		private sealed class ActivePartyFilter {
			public MobileParty comparedParty;

			internal bool IsSameParty(MobileParty at) {
				// Matching by StringId as well as reference also accepts a different object
				// instance that stands for the same party.
				return at == comparedParty || at.StringId == comparedParty.StringId;
			}
		}

		private sealed class ClanFilterContext {
			public TestCommandPacket commandPacket;

			internal bool IsClanWithTargetId(Clan at) {
				return at.StringId == commandPacket.TargetId;
			}
		}

		private sealed class PartyIdentityMatcher {
			public string partyId;
			public string leaderId;
			public string villageSettlementId;

			internal bool IsPartyWithId(MobileParty at) {
				return at.StringId == partyId;
			}

			internal bool IsLeaderWithId(MobileParty at) {
				return at.LeaderHero?.StringId == leaderId;
			}

			internal bool IsVillagerPartyInSettlement(MobileParty at) {
				// Parties that are not villager parties yield null here and so never match, unless
				// villageSettlementId is itself null.
				return (at.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId == villageSettlementId;
			}
		}

		private sealed class SinglePartyIdMatcher {
			public string partyStringId;

			internal bool IsPartyWithStringId(MobileParty at) {
				return at.StringId == partyStringId;
			}
		}

		private sealed class SettlementGateDistanceSelector {
			public MobileParty referenceParty;

			internal float DistanceSquaredToGate(Settlement at) {
				return at.GatePosition.DistanceSquared(referenceParty.Position);
			}
		}

		private sealed class OpponentSearchState {
			public Vec2 origin;
			public MobileParty referenceParty;

			internal float DistanceSquaredFromOrigin(MobileParty at) {
				return at.Position.ToVec2().DistanceSquared(origin);
			}

			internal bool IsAtWarWithReference(MobileParty at) {
				return FactionManager.IsAtWarAgainstFaction(at.MapFaction, referenceParty.MapFaction);
			}

			internal bool IsUnattachedAvailableParty(MobileParty at) {
				// A candidate opponent must be a free, active, non-main party outside settlements,
				// battles, armies and sieges that has at least one troop and is not tracked,
				// excluded or a ghost party; a null StringId is checked as an empty string.
				if (at != null && at != referenceParty && at != MobileParty.MainParty && !at.IsMainParty && at.IsActive && at.Party != null && at.Party.IsActive && at.CurrentSettlement == null && at.MapEvent == null && at.Party.MapEventSide == null && at.Army == null && at.AttachedTo == null) {
					if ((at.AttachedParties?.Count ?? 0) == 0 && at.BesiegedSettlement == null && at.BesiegerCamp == null) {
						if (!BattleMembership.IsTrackedParty(at.StringId ?? "")) {
							if (!BattleMembership.IsExcluded(at.StringId ?? "") && at.MemberRoster.TotalManCount > 0) {
								return !CoopSession.GhostPartyIds.Contains(at.StringId ?? "");
							}
						}
					}
				}
				return false;
			}
		}

		private sealed class KingdomIdPairMatcher {
			public string[] allowedKingdomIds;

			internal bool MatchesFirstKingdomId(Kingdom at) {
				// allowedKingdomIds must hold at least two entries, or the second matcher throws.
				return at.StringId == allowedKingdomIds[0];
			}

			internal bool MatchesSecondKingdomId(Kingdom at) {
				return at.StringId == allowedKingdomIds[1];
			}
		}

		private sealed class ClientHeroAgentFilter {
			public Agent excludedAgent;
			public SpNativeBattleClientMissionBehavior clientBehavior;

			internal bool IsClientOwnedHeroAgent(Agent at) {
				if (at != null && at != excludedAgent && at.IsActive() && !at.IsMount && clientBehavior.IsClientOwned(at)) {
					return (at.Character as CharacterObject)?.HeroObject != null;
				}
				return false;
			}
		}

		private sealed class HostCompanionScanState {
			public SpNativeBattleClientMissionBehavior hostBehavior;

			internal bool IsHostOwnedHeroAgent(Agent at) {
				if (at != null && at.IsActive() && !at.IsMount && hostBehavior.IsHostOwnedCompanionAgent(at)) {
					return (at.Character as CharacterObject)?.HeroObject != null;
				}
				return false;
			}
		}

		private sealed class OppositeGenderHeroFilter {
			public Hero referenceHero;

			internal bool HasOppositeGender(Hero at) {
				return at.IsFemale != referenceHero.IsFemale;
			}
		}

		private sealed class EligibleSuitorFilter {
			public Hero referenceHero;

			internal bool IsEligibleOppositeGenderLord(Hero at) {
				return at != null && !at.IsHumanPlayerCharacter && at.Clan != null && at.Clan != Clan.PlayerClan && !RemoteClanSync.IsRemoteKey(at.Clan.StringId) && at.Spouse == null && at.IsLord && at.GovernorOf == null && at.PartyBelongedTo == null && at.PartyBelongedToAsPrisoner == null && at.IsFemale != referenceHero.IsFemale;
			}
		}

		private sealed class EligiblePartyLeaderFilter {
			public Hero referenceHero;

			internal bool IsEligiblePartyLeaderOppositeGender(Hero at) {
				return at != null && !at.IsHumanPlayerCharacter && at.Clan != null && at.Clan != Clan.PlayerClan && !RemoteClanSync.IsRemoteKey(at.Clan.StringId) && at.Spouse == null && at.IsLord && at.IsFemale != referenceHero.IsFemale && at.PartyBelongedTo != null && at.PartyBelongedTo.LeaderHero == at;
			}
		}

		private sealed class FixtureClosure {
			public string heroId;

			internal bool HasHeroId(Hero at) {
				return string.Equals(at.StringId, heroId, StringComparison.Ordinal);
			}
		}

		private sealed class CompletionClosure {
			public string heroStringId;

			internal bool HasHeroStringId(Hero at) {
				return string.Equals(at.StringId, heroStringId, StringComparison.Ordinal);
			}
		}

		private sealed class KingdomClosure {
			public string kingdomId;

			internal bool IsKingdomWithId(Kingdom at) {
				return string.Equals(at.StringId, kingdomId, StringComparison.Ordinal);
			}
		}

		private sealed class CaravanClosure {
			public LayerKind targetOwner;

			internal bool IsCaravanOrWarPartyOf(WorldPartyRegistry.RegistryEntry at) {
				return at.Authority == targetOwner && (at.Kind == WorldPartyKind.Caravan || at.Kind == WorldPartyKind.WarParty);
			}
		}

		private sealed class KingdomServiceContext {
			public Clan ownerClan;

			internal bool IsOtherActiveKingdom(Kingdom at) {
				// Excludes the owner clan's own kingdom and any kingdom whose ruling clan is the
				// owner clan, besides eliminated kingdoms and kingdoms without an id.
				return at != null && !at.IsEliminated && !string.IsNullOrEmpty(at.StringId) && at != ownerClan.Kingdom && at.RulingClan != ownerClan;
			}
		}

		private sealed class ClanIdMatcher {
			public string clanId;

			internal bool HasClanId(Clan at) {
				return string.Equals(at.StringId ?? "", clanId, StringComparison.Ordinal);
			}
		}

		private sealed class WorkshopOwnerFilter {
			public Workshop workshop;

			internal bool IsNotWorkshopOwner(Hero at) {
				return at != null && at != workshop.Owner;
			}
		}

		private sealed class GhostHeroSearch {
			public string heroId;

			internal bool IsHeroWithId(Hero at) {
				if (at != null) {
					return string.Equals(at.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}

			internal bool IsHeroIdMatch(Hero at) {
				if (at != null) {
					return string.Equals(at.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class ClanCompanionSearch {
			public EncyclopediaPage encyclopediaPage;
			public Clan clan;

			internal bool IsValidEncyclopediaHero(Hero at) {
				// With no encyclopedia page every hero counts as valid.
				return encyclopediaPage?.IsValidEncyclopediaItem(at) ?? true;
			}

			internal bool IsNotClanLeader(Hero at) {
				return at != clan.Leader;
			}
		}

		private sealed class HeroIdFilter {
			public string heroId;

			internal bool IsHeroWithStringId(Hero at) {
				if (at != null) {
					return string.Equals(at.StringId ?? "", heroId, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class CompanionNameFormatter {
			public bool useFullName;

			internal string GetHeroDisplayName(Hero at) {
				return DescribeHeroState(at, useFullName);
			}
		}

		private sealed class CompanionNameFilter {
			public string heroName;

			internal bool HasHeroName(Hero at) {
				if (at != null) {
					return string.Equals(at.Name?.ToString() ?? "", heroName, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class ClanPartyFilter {
			public string heroName;
			public Func<Hero, bool> fallbackHeroFilter;

			internal bool HasHeroNameMatching(Hero at) {
				if (at != null) {
					return string.Equals(at.Name?.ToString() ?? "", heroName, StringComparison.Ordinal);
				}
				return false;
			}
		}

		private sealed class HeroLookupContext {
			public Hero leaderHero;

			internal bool IsActiveNonMainPartyLedBy(MobileParty at) {
				return at?.IsActive == true && at.LeaderHero == leaderHero && at != MobileParty.MainParty;
			}
		}

		private sealed class HeroLookupState {
			public Hero leaderHero;

			internal bool IsActiveNonMainPartyOfLeader(MobileParty at) {
				return at?.IsActive == true && at.LeaderHero == leaderHero && at != MobileParty.MainParty;
			}
		}

		private sealed class CaravanOwnerFilter {
			public LayerKind ownerFaction;

			internal bool IsCaravanOwnedBy(WorldPartyRegistry.RegistryEntry at) {
				return at.Kind == WorldPartyKind.Caravan && at.Authority == ownerFaction;
			}
		}

		private sealed class OwnerPartyFilterAlt {
			public LayerKind ownerFaction;

			internal bool IsWarPartyOwnedBy(WorldPartyRegistry.RegistryEntry at) {
				return at.Kind == WorldPartyKind.WarParty && at.Authority == ownerFaction;
			}
		}

		private sealed class PartyComponentOwnershipFilter {
			public MobileParty referenceParty;
			public Func<CaravanPartyComponent, bool> caravanMatchPredicate;

			internal bool HasMatchingCaravanOwned(Hero at) {
				if (at.OwnedCaravans != null) {
					// The caravan predicate is built once and cached in caravanMatchPredicate, so
					// repeated Any calls reuse the same delegate.
					return at.OwnedCaravans.Any(caravanMatchPredicate ?? (caravanMatchPredicate = IsCaravanOfParty));
				}
				return false;
			}

			internal bool IsCaravanOfParty(CaravanPartyComponent at) {
				return at?.MobileParty == referenceParty;
			}

			internal bool IsWarPartyOfParty(WarPartyComponent at) {
				return at?.MobileParty == referenceParty;
			}
		}

		private sealed class ClanCapacityChecker {
			public int goldThreshold;

			/// <summary>
			/// True only when the main hero's gold exceeds the shortfall goldThreshold minus the
			/// hero's gold. Example: threshold 5000 and hero gold 3000 need the main hero to have
			/// more than 2000. With no main hero the comparison is against null and yields false.
			/// </summary>
			internal bool HasEnoughCombinedGold(Hero at) {
				int? mainHeroGold = Hero.MainHero?.Gold;
				int missingGold = goldThreshold - at.Gold;
				return mainHeroGold > missingGold;
			}
		}

		private sealed class CaravanFilter {
			public string heroId;
			public string clanId;

			internal bool MatchesCaravanOwnerIds(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> at) {
				// Registry records are checked first; the leader hero's mirror key, or failing
				// that its StringId, is used only when no record matches.
				if (PartyRegistry.TryGetRecord(at.Party(), out PartyRegistry.PartyRecord record)) {
					if (!string.IsNullOrEmpty(heroId) && string.Equals(record.ClientLeader(), heroId, StringComparison.Ordinal)) {
						return true;
					}
					if (!string.IsNullOrEmpty(clanId) && string.Equals(record.HostProxy(), clanId, StringComparison.Ordinal)) {
						return true;
					}
				}
				Hero leader = at.Party()?.LeaderHero;
				// A mirrored companion is matched by its mirror key rather than its local
				// StringId, so a hero id from the remote side still matches.
				string leaderId = CompanionMirror.TryFindMirrorKey(leader, out string mirrorKey) ? mirrorKey : (leader?.StringId ?? "");
				return !string.IsNullOrEmpty(heroId) && string.Equals(leaderId, heroId, StringComparison.Ordinal);
			}
		}

		private sealed class CaravanHeroHomeMatcher {
			public string heroId;
			public string homeSettlementId;

			internal bool MatchesCaravanHeroAndHome(PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty> at) {
				if (PartyLookup.TryGetClientCaravanMetadata(at.Party(), out PartyLookup.CaravanAsset asset)) {
					// An empty heroId or homeSettlementId acts as a wildcard that matches any
					// value.
					bool assetHeroMatches = string.IsNullOrEmpty(heroId) || string.Equals(asset.ClientLeader, heroId, StringComparison.Ordinal);
					bool assetHomeMatches = string.IsNullOrEmpty(homeSettlementId) || string.Equals(asset.Home, homeSettlementId, StringComparison.Ordinal);
					if (assetHeroMatches && assetHomeMatches) {
						return true;
					}
				}
				// The fallback applies the same wildcard rules to the live party's leader and its
				// caravan home settlement.
				Hero leader = at.Party()?.LeaderHero;
				string leaderId = CompanionMirror.TryFindMirrorKey(leader, out string mirrorKey) ? mirrorKey : (leader?.StringId ?? "");
				string homeId = (at.Party()?.PartyComponent as CaravanPartyComponent)?.HomeSettlement?.StringId ?? "";
				bool heroMatches = string.IsNullOrEmpty(heroId) || string.Equals(leaderId, heroId, StringComparison.Ordinal);
				bool homeMatches = string.IsNullOrEmpty(homeSettlementId) || string.Equals(homeId, homeSettlementId, StringComparison.Ordinal);
				return heroMatches && homeMatches;
			}
		}

		private sealed class HideoutFixture {
			public Settlement targetSettlement;

			internal bool IsSameCultureAsSettlement(Clan at) {
				return at.Culture == targetSettlement.Culture;
			}
		}

		/// <summary>
		/// Lazily yields every non-null mission view found, by reflection, in the source's
		/// _missionViewsContainer; the _missionViews list is walked first, then _missionViewsCopy.
		/// </summary>
		private sealed class MissionViewEnumerator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IDisposable, IEnumerator {
			private int state;
			private object current;
			private int initialThreadId;
			private object source;
			public object SourceObject;
			private object missionViewsContainer;
			private string[] fieldNames;
			private int fieldIndex;
			private IEnumerator currentEnumerator;

			/// <summary>
			/// States: -2 means created but not yet handed out by GetEnumerator, 0 means ready to
			/// start, -1 means running or finished, -3 means inside a view list, 1 means suspended
			/// after yielding a view.
			/// </summary>
			public MissionViewEnumerator(int initialState) {
				state = initialState;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			void IDisposable.Dispose() {
				int previousState = state;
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
						FieldInfo containerField = source.GetType().GetField("_missionViewsContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						missionViewsContainer = containerField?.GetValue(source);
						// With no container field or a null container the sequence is empty rather
						// than throwing.
						if (missionViewsContainer == null) {
							finished = true;
							return false;
						}
						// A view held in both lists is yielded twice; no deduplication happens
						// here.
						fieldNames = new string[] { "_missionViews", "_missionViewsCopy" };
						fieldIndex = 0;
					}
					else if (state == 1) {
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
							// A missing or non-enumerable list field is skipped, so the walk moves
							// on to the next field name.
							if (views == null) {
								fieldIndex++;
								continue;
							}
							currentEnumerator = views.GetEnumerator();
							state = -3;
						}
						while (currentEnumerator.MoveNext()) {
							object view = currentEnumerator.Current;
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
					// Any exit that did not set finished is an exception escaping; disposing here
					// releases the inner enumerator before the exception propagates.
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
				throw new NotSupportedException();
			}

			object IEnumerator.Current => current;

			IEnumerator<object> IEnumerable<object>.GetEnumerator() {
				MissionViewEnumerator enumerator;
				// The instance reuses itself only for the first enumeration on the creating
				// thread; any later or cross-thread call gets a fresh enumerator starting at state
				// 0, so concurrent walks never share cursor fields.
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
			private int state;
			private Formation currentFormation;
			private int initialThreadId;
			private Team team;
			public Team SourceTeam;
			private OrderController orderController;
			public OrderController OrderController;
			private List<Formation>.Enumerator formationEnumerator;

			/// <summary>
			/// States: -2 means created but not yet handed out by GetEnumerator, 0 means ready to
			/// start, -1 means running or finished, -3 means inside the list loop, 1 means
			/// suspended after yielding a formation.
			/// </summary>
			public FormationEnumerator(int initialState) {
				state = initialState;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			/// <summary>
			/// Disposing from state 1 (suspended after a yield) or -3 (inside the loop) must
			/// release the list enumerator; in any other state none is held.
			/// </summary>
			void IDisposable.Dispose() {
				int previousState = state;
				if (previousState == -3 || previousState == 1) {
					DisposeFormationEnumerator();
				}
				// Resetting the struct enumerator to default drops its reference to the team's
				// formation list once iteration ends.
				formationEnumerator = default(List<Formation>.Enumerator);
				state = -2;
			}

			bool IEnumerator.MoveNext() {
				bool finished = false;
				try {
					if (state == 0) {
						// State -1 while the list enumerator is being obtained, so an exception
						// thrown by the team lookup makes Dispose skip disposing an enumerator
						// that was never assigned.
						state = -1;
						// FormationsIncludingEmpty is cast to List<Formation> so the struct
						// enumerator can be stored in a field; if the team exposes another list
						// type, the cast throws on the first MoveNext.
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
						// Null formations, formations with no units and formations whose index
						// fails IsValidFormationIndex are skipped before the order controller is
						// asked about them.
						if (formation == null || formation.CountOfUnits <= 0 || !IsValidFormationIndex((int)formation.FormationIndex)) {
							continue;
						}
						bool selectable = false;
						// A formation whose selectable check throws is logged and skipped instead
						// of ending the whole walk, so one failing formation never hides the rest.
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
