/*
 * Test-fixture helpers that put the campaign into a known state for end-to-end scenarios and
 * report what they did. The setup helpers share one shape: each returns a bool, fills an outcome
 * string with before and after values, and fills an error string on failure. Most of them act
 * directly on game singletons such as Clan.PlayerClan, MobileParty.MainParty and Hero.MainHero, so
 * their effects build on each other in call order. The rest either build report strings or a
 * placeholder player-state packet, or parse owner slots and resolve registered parties by owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
	internal static partial class BattleJoinStateFixture
	{
		/// <summary>
		/// Reuses a player-clan companion whose name matches case-insensitively and that passes
		/// CoopSession.IsClientWorldStateMirror, or else creates one. On success the outcome is
		/// "existing:" or "created:" followed by the hero's StringId.
		/// </summary>
		private static bool EnsureNamedCompanion(string companionName, out string outcome, out string error)
		{
			outcome = "";
			error = "";
			if (Clan.PlayerClan == null || Campaign.Current == null)
			{
				error = "missing player clan or campaign";
				return false;
			}
			// A blank name falls back to the fixed default, and trimming lets " Bob " match a
			// companion called "Bob".
			string name = (string.IsNullOrWhiteSpace(companionName) ? "BT E2E Companion" : companionName.Trim());
			Hero hero = Clan.PlayerClan.Companions.FirstOrDefault((Hero companion) => CoopSession.IsClientWorldStateMirror(companion) && companion.Name != null && string.Equals(companion.Name.ToString(), name, StringComparison.OrdinalIgnoreCase));
			if (hero != null)
			{
				CompanionMirror.RepairCompanionIdentity(hero, "e2e-ensure-named-existing");
				// The hero is added only while its count is zero, so repeated calls never stack
				// extra copies in the main party.
				if (MobileParty.MainParty != null && MobileParty.MainParty.MemberRoster.GetTroopCount(hero.CharacterObject) <= 0)
				{
					MobileParty.MainParty.MemberRoster.AddToCounts(hero.CharacterObject, 1, false, 0, 0, true, -1);
				}
				outcome = "existing:" + hero.StringId;
				return true;
			}
			// Picks a template through four fallbacks. The first is a male non-hero infantry
			// wanderer of the player clan's culture, or of the first clan hero's culture. Next
			// come any such wanderer, then a male non-hero infantry troop of the clan culture even
			// if it is not a wanderer, and last the "looter" lookup. The result is null only if
			// all four miss.
			CharacterObject characterObject = CharacterObject.FindFirst((CharacterObject character) => character != null && character.IsInfantry && !character.IsHero && IsCompanionLikeTemplate(character) && !character.IsFemale && (character.Culture == Clan.PlayerClan.Culture || (Clan.PlayerClan.Heroes != null && Clan.PlayerClan.Heroes.Count > 0 && Clan.PlayerClan.Heroes[0] != null && Clan.PlayerClan.Heroes[0].CharacterObject != null && character.Culture == Clan.PlayerClan.Heroes[0].CharacterObject.Culture))) ?? CharacterObject.FindFirst((CharacterObject character) => character != null && character.IsInfantry && !character.IsHero && IsCompanionLikeTemplate(character) && !character.IsFemale) ?? CharacterObject.FindFirst((CharacterObject character) => character != null && character.IsInfantry && !character.IsHero && !character.IsFemale && character.Culture == Clan.PlayerClan.Culture) ?? CharacterObject.Find("looter");
			if (characterObject == null)
			{
				error = "missing companion template";
				return false;
			}
			// The hero is created at age 30 with no settlement and no clan arguments; its name,
			// state and companion link are set on the following lines.
			Hero hero2 = HeroCreator.CreateSpecialHero(characterObject, (Settlement)null, (Clan)null, (Clan)null, 30);
			hero2.CharacterObject.Race = characterObject.Race;
			hero2.ChangeState(Hero.CharacterStates.Active);
			hero2.SetName(new TextObject(name), new TextObject(name));
			hero2.CompanionOf = Clan.PlayerClan;
			hero2.Clan = null;
			// The repair runs after the name and links are set, so it sees the hero's final state.
			CompanionMirror.RepairCompanionIdentity(hero2, "e2e-ensure-named-created");
			if (MobileParty.MainParty != null && MobileParty.MainParty.MemberRoster.GetTroopCount(hero2.CharacterObject) <= 0)
			{
				MobileParty.MainParty.MemberRoster.AddToCounts(hero2.CharacterObject, 1, false, 0, 0, true, -1);
			}
			outcome = "created:" + hero2.StringId;
			return true;
		}

		/// <summary>
		/// A companion-like template is a non-hero wanderer character: the templates native
		/// companion generation draws from.
		/// </summary>
		private static bool IsCompanionLikeTemplate(CharacterObject character)
		{
			return character != null && !character.IsHero && character.Occupation == Occupation.Wanderer;
		}

		/// <summary>
		/// Makes the main party hold exactly targetCount of a troop by adding the difference, with
		/// a negative target clamped to 0. For example, 5 in the roster with a target of 2 gives
		/// delta -3. Success means the count read back equals the target.
		/// </summary>
		private static bool SetTroopCount(string troopId, int targetCount, out string outcome, out string error)
		{
			outcome = "";
			error = "";
			if (MobileParty.MainParty?.MemberRoster == null)
			{
				error = "missing main party roster";
				return false;
			}
			CharacterObject characterObject = FindTroop(troopId);
			if (characterObject == null)
			{
				error = "missing troop '" + troopId + "'";
				return false;
			}
			int num = Math.Max(0, targetCount);
			int troopCount = MobileParty.MainParty.MemberRoster.GetTroopCount(characterObject);
			int num2 = num - troopCount;
			if (num2 != 0)
			{
				MobileParty.MainParty.MemberRoster.AddToCounts(characterObject, num2, false, 0, 0, true, -1);
			}
			int troopCount2 = MobileParty.MainParty.MemberRoster.GetTroopCount(characterObject);
			outcome = string.Format("troop={0};before={1};target={2};after={3};delta={4}", characterObject.StringId, troopCount, num, troopCount2, num2);
			return troopCount2 == num;
		}

		/// <summary>
		/// Overwrites a troop's stored xp, clamping a negative target to 0, and fails if the troop
		/// is not already in the main party roster.
		/// </summary>
		private static bool SetTroopXp(string troopId, int targetXp, out string outcome, out string error)
		{
			outcome = "";
			error = "";
			if (MobileParty.MainParty?.MemberRoster == null)
			{
				error = "missing main party roster";
				return false;
			}
			CharacterObject characterObject = FindTroop(troopId);
			if (characterObject == null)
			{
				error = "missing troop '" + troopId + "'";
				return false;
			}
			int num = MobileParty.MainParty.MemberRoster.FindIndexOfTroop(characterObject);
			if (num < 0)
			{
				error = "troop '" + characterObject.StringId + "' is not in main party";
				return false;
			}
			int num2 = Math.Max(0, targetXp);
			int elementXp = MobileParty.MainParty.MemberRoster.GetElementXp(num);
			MobileParty.MainParty.MemberRoster.SetElementXp(num, num2);
			// The index is looked up again after the write, so the read-back uses the troop's
			// current position; if the troop is no longer found, 0 is reported and the call fails
			// unless the target was 0.
			num = MobileParty.MainParty.MemberRoster.FindIndexOfTroop(characterObject);
			int num3 = ((num >= 0) ? MobileParty.MainParty.MemberRoster.GetElementXp(num) : 0);
			outcome = string.Format("troop={0};before={1};target={2};after={3}", characterObject.StringId, elementXp, num2, num3);
			return num3 == num2;
		}

		/// <summary>
		/// Resolves a troop by id: a blank id means "imperial_recruit", and CharacterObject.Find is
		/// tried before MBObjectManager with the same id. The result is null if neither finds it or
		/// no object manager exists.
		/// </summary>
		private static CharacterObject FindTroop(string troopId)
		{
			string text = (string.IsNullOrWhiteSpace(troopId) ? "imperial_recruit" : troopId.Trim());
			CharacterObject characterObject = CharacterObject.Find(text);
			if ((object)characterObject == null)
			{
				MBObjectManager instance = MBObjectManager.Instance;
				if (instance == null)
				{
					return null;
				}
				characterObject = instance.GetObject<CharacterObject>(text);
			}
			return characterObject;
		}

		/// <summary>
		/// Makes sure free commander slots, meaning CommanderLimit minus existing war parties,
		/// reach targetSlots by pushing the clan up tiers through renown. It also tops up the main
		/// hero's gold. It fails, copying the outcome into error, if the slots are still short.
		/// </summary>
		private static bool EnsureCommanderSlots(int targetSlots, out string outcome, out string error)
		{
			outcome = "";
			error = "";
			Clan playerClan = Clan.PlayerClan;
			if (playerClan == null || Campaign.Current?.Models?.ClanTierModel == null)
			{
				error = "missing player clan or tier model";
				return false;
			}
			int num = Math.Max(0, targetSlots);
			int tier = playerClan.Tier;
			float renown = playerClan.Renown;
			int commanderLimit = playerClan.CommanderLimit;
			int num2 = Hero.MainHero?.Gold ?? 0;
			int num3 = playerClan.WarPartyComponents?.Count ?? 0;
			int num4 = 0;
			// The counter is only incremented while slots are still short, because of
			// short-circuiting, and the post-increment allows at most 8 passes. Each pass aims at
			// the next tier, and the loop stops early at the model's maximum tier.
			while (playerClan.CommanderLimit - num3 < num && num4++ < 8)
			{
				int num5 = Math.Min(Campaign.Current.Models.ClanTierModel.MaxClanTier, playerClan.Tier + 1);
				if (num5 <= playerClan.Tier)
				{
					break;
				}
				int requiredRenownForTier = Campaign.Current.Models.ClanTierModel.GetRequiredRenownForTier(num5);
				// Adds just enough renown to pass the next tier's requirement: needing 900 with
				// 850.5 adds 51.5, which gives 901.5. The lower bound of 1 means some renown is
				// still added when the requirement is already met.
				float valueToAdd = Math.Max(1f, (float)requiredRenownForTier - playerClan.Renown + 1f);
				playerClan.AddRenown(valueToAdd, false);
			}
			int num6 = playerClan.CommanderLimit - num3;
			int partyGoldLowerThreshold = Campaign.Current?.Models?.ClanFinanceModel?.PartyGoldLowerThreshold ?? 0;
			// Gold at or below the threshold is raised to the threshold plus 1000: with a
			// threshold of 1000 and 200 gold, 1800 is given. The top-up does not affect the return
			// value.
			if (Hero.MainHero != null && Hero.MainHero.Gold <= partyGoldLowerThreshold)
			{
				GiveGoldAction.ApplyBetweenCharacters((Hero)null, Hero.MainHero, partyGoldLowerThreshold - Hero.MainHero.Gold + 1000, true);
			}
			outcome = string.Format("slots={0};required={1};tier={2}->{3};renown={4:0.##}->{5:0.##};limit={6}->{7};count={8};gold={9}->{10};goldThreshold={11}", num6, num, tier, playerClan.Tier, renown, playerClan.Renown, commanderLimit, playerClan.CommanderLimit, num3, num2, Hero.MainHero?.Gold ?? 0, partyGoldLowerThreshold);
			if (num6 < num)
			{
				error = outcome;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Removes every matching mirrored companion with the given name from the main party and
		/// unlinks it from the player clan, then returns how many were processed. A blank name
		/// changes nothing and returns 0.
		/// </summary>
		private static int DismissCompanions(string companionName)
		{
			string name = (string.IsNullOrWhiteSpace(companionName) ? "" : companionName.Trim());
			if (Clan.PlayerClan == null || string.IsNullOrWhiteSpace(name))
			{
				return 0;
			}
			int num = 0;
			// The matches are copied with ToList before the loop because the loop body changes
			// companion membership.
			foreach (Hero item in Clan.PlayerClan.Companions.Where((Hero companion) => CoopSession.IsClientWorldStateMirror(companion) && companion.Name != null && string.Equals(companion.Name.ToString(), name, StringComparison.OrdinalIgnoreCase)).ToList())
			{
				if (MobileParty.MainParty != null)
				{
					// The roster is snapshotted so AddToCounts and RemoveZeroCounts do not alter
					// the sequence being enumerated.
					foreach (TroopRosterElement item2 in MobileParty.MainParty.MemberRoster.GetTroopRoster().ToList())
					{
						if (item2.Character?.HeroObject == item)
						{
							// Both healthy and wounded counts are subtracted so the entry reaches
							// zero and RemoveZeroCounts drops it.
							MobileParty.MainParty.MemberRoster.AddToCounts(item2.Character, -item2.Number, false, -item2.WoundedNumber, 0, true, -1);
						}
					}
					MobileParty.MainParty.MemberRoster.RemoveZeroCounts();
				}
				// Each unlink has its own empty catch, so a throw from one does not skip the
				// other; the hero is counted either way.
				try
				{
					item.CompanionOf = null;
				}
				catch
				{
				}
				try
				{
					item.Clan = null;
				}
				catch
				{
				}
				num++;
			}
			return num;
		}

		/// <summary>
		/// On a client in a supported clan mode, sends a caravan request. The leader is the first
		/// living companion who is not a governor, sorted by name then StringId so the choice is
		/// repeatable, and the home is the first town in the same ordering.
		/// </summary>
		private static bool TrySendCaravanIntent(out OperationStatus snapshot, out string error)
		{
			// The initial snapshot is what the caller gets on every failure path; it is replaced
			// with a "sent" status only after a successful send.
			snapshot = E2EClientAction("");
			error = "";
			if (!CoopSession.IsClient)
			{
				error = "not client";
				return false;
			}
			if (!ClientCaravanCreationBehavior.IsClientCaravanIntentSupported())
			{
				error = "client caravan intent unsupported mode=" + (ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown");
				return false;
			}
			IEnumerable<Hero> enumerable = Clan.PlayerClan?.Companions;
			var obj = (from hero in enumerable ?? Enumerable.Empty<Hero>()
				where hero.CharacterObject != null
				where hero.IsAlive
				where hero.GovernorOf == null
				select hero into hero
				orderby hero.Name?.ToString(), hero.StringId
				select hero).FirstOrDefault();
			if ((((obj != null) ? obj.CharacterObject : null) == null))
			{
				error = "no companion leader available";
				return false;
			}
			var source = from settlement in Settlement.All
				where settlement != null && settlement.IsTown
				orderby settlement.Name?.ToString(), settlement.StringId
				select settlement;
			Settlement settlement2 = source.FirstOrDefault();
			// The culture's regular caravan templates are preferred, and its elite templates are
			// used only when no regular template exists.
			PartyTemplateObject partyTemplateObject = settlement2?.Culture?.CaravanPartyTemplates?.FirstOrDefault() ?? settlement2?.Culture?.EliteCaravanPartyTemplates?.FirstOrDefault();
			if (settlement2 == null || partyTemplateObject == null)
			{
				error = "no town caravan template found";
				return false;
			}
			// The cost comes from the caravan model, and 15000 is used when the campaign, models
			// or caravan model are missing.
			int valueOrDefault = Campaign.Current?.Models?.CaravanModel?.GetCaravanFormingCost(false, settlement2.HasPort) ?? 15000;
			if (!ClientCaravanCreationBehavior.TrySendClientCaravanIntent(obj.CharacterObject, settlement2, partyTemplateObject, false, settlement2.HasPort, valueOrDefault))
			{
				error = "intent send returned false";
				return false;
			}
			snapshot = E2EClientActionWithStatus("sent");
			snapshot.ObservedValue = string.Format("sent;leader={0};home={1};template={2};cost={3}", obj.StringId, settlement2.StringId, partyTemplateObject.StringId, valueOrDefault);
			return true;
		}

		/// <summary>
		/// On a client whose clan mode is ScopeKind.Value1 or Value2, creates a clan war party led
		/// by the first available companion, then holds it in place. A missing mode behaviour
		/// counts as Value0 and is rejected.
		/// </summary>
		private static bool TrySendWarPartyIntent(out OperationStatus snapshot, out string error)
		{
			snapshot = E2EClientAction("");
			error = "";
			if (!CoopSession.IsClient)
			{
				error = "not client";
				return false;
			}
			ScopeKind clanMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
			if (clanMode != ScopeKind.Value1 && clanMode != ScopeKind.Value2)
			{
				error = $"client war-party intent unsupported mode={clanMode}";
				return false;
			}
			Clan playerClan = Clan.PlayerClan;
			if (playerClan == null || MobileParty.MainParty == null)
			{
				error = "missing clan or main party";
				return false;
			}
			// Unlike the caravan path, this leader choice does not filter on
			// CoopSession.IsClientWorldStateMirror; the ordering is the same name-then-StringId
			// order.
			var source = from hero in playerClan.Companions
				where hero.CharacterObject != null
				where hero.IsAlive
				where hero.GovernorOf == null
				orderby hero.Name?.ToString(), hero.StringId
				select hero;
			Hero hero2 = source.FirstOrDefault();
			if (hero2?.CharacterObject == null)
			{
				error = "no available local companion leader";
				return false;
			}
			// The leader is put into the main party before the slot check, so it stays in the
			// roster even when that check fails.
			if (MobileParty.MainParty.MemberRoster.GetTroopCount(hero2.CharacterObject) <= 0)
			{
				MobileParty.MainParty.MemberRoster.AddToCounts(hero2.CharacterObject, 1, false, 0, 0, true, -1);
			}
			if (playerClan.CommanderLimit - playerClan.WarPartyComponents.Count <= 0)
			{
				error = $"no native party slots limit={playerClan.CommanderLimit};count={playerClan.WarPartyComponents.Count};parties={DescribeWarParties(playerClan)}";
				return false;
			}
			MobileParty val = MobilePartyHelper.CreateNewClanMobileParty(hero2, playerClan);
			if (val == null)
			{
				error = "native create returned null";
				return false;
			}
			// Holding stops the new party from moving on its own after creation.
			val.SetMoveModeHold();
			snapshot = E2EClientActionWithStatus("sent");
			snapshot.ObservedValue = $"sent;leader={hero2.StringId};party={val.StringId};mode={clanMode}";
			return true;
		}

		/// <summary>
		/// Reports how fully a clan owns a town and its bound villages. Villages are counted in two
		/// ways, once through clan.Villages and once through clan.Settlements, and written as
		/// owned/total, for example "villages=2/3". A null clan or a home without a town gives
		/// "field=none".
		/// </summary>
		private static string DescribeFief(string field, Clan clan, Settlement home)
		{
			if (clan == null || home.Town == null)
			{
				return field + "=none";
			}
			int num = 0;
			int num2 = 0;
			foreach (Village boundVillage in home.BoundVillages)
			{
				if (clan.Villages.Contains(boundVillage))
				{
					num++;
				}
				if (clan.Settlements.Contains(boundVillage.Settlement))
				{
					num2++;
				}
			}
			return $"{field}={clan.StringId};fief={(clan.Fiefs.Contains(home.Town) ? 1 : 0)};settlement={(clan.Settlements.Contains(home) ? 1 : 0)};villages={num}/{home.BoundVillages.Count};villageSettlements={num2}/{home.BoundVillages.Count};fiefCount={clan.Fiefs.Count}";
		}

		/// <summary>
		/// Joins the warehouse-input flag and the stock ratio, to three decimals, with the
		/// workshop's key into one report string.
		/// </summary>
		private static string DescribeWorkshop(Workshop workshop, IWorkshopWarehouseCampaignBehavior behavior)
		{
			return $"input={behavior.IsGettingInputsFromWarehouse(workshop)};ratio={behavior.GetStockProductionInWarehouseRatio(workshop):0.###};{BuildWorkshopKey(workshop, -1)}";
		}

		/// <summary>
		/// Builds a placeholder client state with empty arrays and strings, gold 0 and 1 hit point.
		/// With isCaptive true, every encounter, map event, army, prisoner, fugitive and siege flag
		/// is set together with fixed ids; with false they are all cleared.
		/// UnsupportedDueToCaptivity stays false either way.
		/// </summary>
		private static BannerlordTogether.Packets.ClientPlayerStateDataPacket BuildPlayerState(bool isCaptive)
		{
			return new BannerlordTogether.Packets.ClientPlayerStateDataPacket
			{
				UnsupportedDueToCaptivity = false,
				HeroGold = 0,
				HeroCurrentHitPoints = 1,
				PartyCurrentSettlementId = "",
				PartyMemberTroopIds = Array.Empty<string>(),
				PartyMemberCounts = Array.Empty<int>(),
				PartyMemberWounded = Array.Empty<int>(),
				PartyPrisonerTroopIds = Array.Empty<string>(),
				PartyPrisonerCounts = Array.Empty<int>(),
				PartyPrisonerWounded = Array.Empty<int>(),
				PartyItemIds = Array.Empty<string>(),
				PartyItemCounts = Array.Empty<int>(),
				PartyItemModifierIds = Array.Empty<string>(),
				OwnedWorkshopSettlementIds = Array.Empty<string>(),
				OwnedWorkshopIndexes = Array.Empty<int>(),
				OwnedWorkshopTypeIds = Array.Empty<string>(),
				OwnedWorkshopCapitals = Array.Empty<int>(),
				LiveSkillIds = Array.Empty<string>(),
				LiveSkillValues = Array.Empty<int>(),
				LiveSkillXpProgress = Array.Empty<int>(),
				LiveSkillFocuses = Array.Empty<int>(),
				LiveAttributeIds = Array.Empty<string>(),
				LiveAttributeValues = Array.Empty<int>(),
				LivePerkIds = Array.Empty<string>(),
				LiveBattleEquipmentCode = "",
				LiveCivilianEquipmentCode = "",
				LiveBannerCode = "",
				LiveSpouseHeroId = "",
				CompanionHeroIds = Array.Empty<string>(),
				CompanionNames = Array.Empty<string>(),
				CompanionFirstNames = Array.Empty<string>(),
				CompanionTemplateIds = Array.Empty<string>(),
				CompanionIsFemale = Array.Empty<bool>(),
				CompanionCultureIds = Array.Empty<string>(),
				CompanionAges = Array.Empty<float>(),
				CompanionBodyPropertiesXml = Array.Empty<string>(),
				CompanionBattleEquipmentCodes = Array.Empty<string>(),
				CompanionCivilianEquipmentCodes = Array.Empty<string>(),
				CompanionInMainParty = Array.Empty<bool>(),
				ActiveEncounter = isCaptive,
				ActiveEncounterId = (isCaptive ? "e2e_remote_encounter" : ""),
				ActiveMapEvent = isCaptive,
				ActiveMapEventId = (isCaptive ? "FieldBattle" : ""),
				InArmy = isCaptive,
				ArmyLeaderPartyId = (isCaptive ? "e2e_remote_army_leader" : ""),
				IsPrisoner = isCaptive,
				PrisonerPartyId = (isCaptive ? "e2e_remote_prisoner_party" : ""),
				IsFugitive = isCaptive,
				InSiegeOrRaid = isCaptive,
				SiegeOrRaidSettlementId = (isCaptive ? "e2e_remote_siege" : "")
			};
		}

		/// <summary>
		/// Parses an owner slot by enum name, ignoring case; Enum.TryParse also accepts numeric
		/// strings. Only Value1 and Value2 are accepted. Anything else, including null and Value0,
		/// resets the slot to Value0 and returns an error naming the input.
		/// </summary>
		private static bool TryParseOwnerSlot(string value, out LayerKind ownerSlot, out string error)
		{
			if (Enum.TryParse<LayerKind>(value ?? "", ignoreCase: true, out ownerSlot))
			{
				if (ownerSlot == LayerKind.Value1 || ownerSlot == LayerKind.Value2)
				{
					error = "";
					return true;
				}
			}
			ownerSlot = LayerKind.Value0;
			error = "invalid owner slot '" + value + "'";
			return false;
		}

		/// <summary>
		/// Lazily yields registry entries with the given authority, paired with the party resolved
		/// from their SyncId and Kind; entries that resolve to no party are dropped. The registry
		/// is read when the sequence is enumerated, not when this is called.
		/// </summary>
		private static IEnumerable<(WorldPartyRegistry.RegistryEntry Binding, MobileParty Party)> GetPartiesForOwner(LayerKind owner)
		{
			return from entry in WorldPartyRegistry.Entries()
				where entry.Authority == owner
				select (entry: entry, party: WorldPartyRegistry.FindRegisteredParty(entry.SyncId, entry.Kind)) into item
				where item.party != null
				select (item.entry, item.party);
		}

		private static IEnumerable<(WorldPartyRegistry.RegistryEntry Binding, MobileParty Party)> GetPartiesForOwnerFiltered(LayerKind owner)
		{
			return from entry in WorldPartyRegistry.Entries()
				where entry.Authority == owner
				select (entry: entry, party: WorldPartyRegistry.FindRegisteredParty(entry.SyncId, entry.Kind)) into item
				where item.party != null
				select (item.entry, item.party);
		}

		/// <summary>
		/// The local slot is Value1 on the host and Value2 on a client, so Value0 is never local.
		/// </summary>
		private static bool IsLocalOwnerSlot(LayerKind owner)
		{
			return owner == (CoopSession.IsHost ? LayerKind.Value1 : LayerKind.Value2);
		}

		/// <summary>
		/// Returns true only for Value1; Value0 and any other value give false.
		/// </summary>
		private static bool IsHostOwnerSlot(LayerKind owner)
		{
			if (owner != LayerKind.Value1 && owner != LayerKind.Value2)
			{
				return false;
			}
			// The host owns slot Value1 and a client owns Value2, so the host slot is Value1 on
			// either side.
			LayerKind hostOwnerSlot = LayerKind.Value1;
			return owner == hostOwnerSlot;
		}
	}
}
