/*
 * Harmony patches that steer clan finance, party wage, desertion and garrison behavior while a
 * co-op session runs, plus two crafting patches. The finance prefixes check cases in a fixed
 * order: a host-side garrison in a remote player's fief is zeroed, then cached client caravan and
 * war party figures stand in for the native result, then suppressed proxy parties get 0, and
 * anything else runs the native code. Separate postfixes on the same methods pass the final amount
 * to the client caravan and war party behaviors. Finalizers swallow exceptions only for parties
 * the helper says to ignore. The crafting patches record parts the player opens and log how many
 * opened pieces InitializeLists keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Authority;
using Diagnostics;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;

namespace BannerlordTogether.Patches
{
	[HarmonyPatch(typeof(DefaultClanFinanceModel), "AddPartyExpense")]
	internal static class CoopFinanceIgnoreGhostPartyExpensesPatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty party, Clan clan, bool applyWithdrawals, ref int __result)
		{
			// The timestamp is taken before any branch so every exit, including pass-through,
			// records its own perf entry with a reason tag.
			long startTimestamp = PerfProbe.StartTimestamp();
			// This check runs before the player-clan checks, so a remote player's fief garrison is
			// zeroed even when a cached caravan or war party figure exists for it.
			if (CoopFinanceHelper.IsHostRemotePlayerFiefGarrison(party, clan))
			{
				// Unpaid wage state is cleared as well as the expense being zeroed, so the
				// garrison is not left marked unpaid by earlier ticks.
				CoopFinanceHelper.ClearRemotePlayerFiefGarrisonUnpaidWageState(party);
				CoopFinanceHelper.LogRemotePlayerFiefGarrisonGuard("AddPartyExpense", party, clan, null);
				// Returning false with __result 0 skips the native method, so no expense is added
				// or withdrawn for this party.
				__result = 0;
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense", didMutate: true, party, clan, "host-remote-player-fief-garrison");
				return false;
			}

			// Cached caravan figures apply only to the player clan; the out value becomes the
			// method's result as it stands.
			if (clan == Clan.PlayerClan && CaravanFinanceCache.ConsumeExpense(party, applyWithdrawals, out __result))
			{
				CoopFinanceHelper.LogFinanceProxyResult("CLIENT CARAVAN", "ClientCaravanFinanceExpense", party, __result, applyWithdrawals);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense", didMutate: true, party, clan, "client-caravan-proxy");
				return false;
			}

			// War party figures are tried only after the caravan cache misses, so a party found in
			// both uses the caravan value.
			if (clan == Clan.PlayerClan && WarPartyFinanceBridge.TryGetExpense(party, applyWithdrawals, out __result))
			{
				CoopFinanceHelper.LogFinanceProxyResult("CLIENT WARPARTY", "ClientWarPartyFinanceExpense", party, __result, applyWithdrawals);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense", didMutate: true, party, clan, "client-warparty-proxy");
				return false;
			}

			// Parties the helper does not flag run the native expense code unchanged.
			if (!CoopFinanceHelper.ShouldIgnorePartyForClanFinance(party, clan))
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense", didMutate: false, party, clan, "pass-through");
				return true;
			}

			CoopFinanceHelper.LogFallbackGhostFinanceMatch("AddPartyExpense", party, clan);
			__result = 0;
			CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense", didMutate: true, party, clan, "suppressed-proxy-party");
			return false;
		}

		private static Exception Finalizer(Exception __exception, MobileParty party, Clan clan, ref int __result)
		{
			// A null return from a Harmony finalizer means no exception is rethrown; with no
			// exception the result is left as it was.
			if (__exception == null)
			{
				return null;
			}

			// Exceptions from parties that are not ignored are handed back so Harmony rethrows
			// them.
			if (!CoopFinanceHelper.ShouldIgnorePartyForClanFinance(party, clan))
			{
				return __exception;
			}

			DiagnosticLog2.Log($"[FINANCE] Suppressed AddPartyExpense exception party={party?.StringId ?? "none"} clan={clan?.StringId ?? "none"} ex={__exception.GetType().Name}:{__exception.Message}");
			// For an ignored party the failed call is turned into a zero expense so the clan's
			// daily finance pass can go on.
			__result = 0;
			return null;
		}
	}

	// === Client caravan real gold-expense forwarding ======================
	// The proxy path intentionally returns 0 from DefaultClanFinanceModel so TW never mutates the
	// shim.
	[HarmonyPatch(typeof(DefaultClanFinanceModel), "AddPartyExpense")]
	internal static class CoopFinanceForwardClientCaravanExpensePatch
	{
		// Harmony patches must keep these exact names.
		private static void Postfix(MobileParty party, Clan clan, bool applyWithdrawals, ref int __result)
		{
			// Harmony postfixes run even when a prefix skipped the original, so this sees the
			// proxy or zero result set by the prefix as well as native results.
			long startTimestamp = PerfProbe.StartTimestamp();

			// Any non-negative result, zero included, marks the caravan expense as processed
			// before it is sent.
			if (__result >= 0)
			{
				ClientCaravanCreationBehavior.MarkSeparateModeClientCaravanExpenseProcessed(
					party,
					clan,
					applyWithdrawals,
					"native-expense-zero");
			}

			// The same result goes to both the caravan and the war party sender; the callees
			// decide which party they handle.
			ClientCaravanCreationBehavior.SendSeparateModeClientCaravanExpense(party, clan, __result, applyWithdrawals);
			ClientWarPartyCreationBehavior.SendSeparateModeClientWarPartyExpense(party, clan, __result, applyWithdrawals);
			// The perf entry is written only when probing is enabled, so the result string is not
			// built otherwise.
			if (PerfProbe.IsEnabled())
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddPartyExpense.Postfix", didMutate: false, party, clan, $"result={__result}");
			}
		}
	}

	[HarmonyPatch(typeof(DefaultClanFinanceModel), "AddIncomeFromParty")]
	internal static class CoopFinanceIgnoreGhostPartyIncomePatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty party, Clan clan, bool applyWithdrawals, ref int __result)
		{
			// Income proxying runs only in an active host or client session, only for the player
			// clan and only for a non-null party.
			long startTimestamp = PerfProbe.StartTimestamp();
			if ((!CoopSession.IsHost && !CoopSession.IsClient) || clan != Clan.PlayerClan || party == null)
			{
				// The reason tag is chosen in the same order as the guard: "inactive" first, then
				// "non-player-clan", then "party-null".
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty", didMutate: false, party, clan, !(CoopSession.IsHost || CoopSession.IsClient) ? "inactive" : clan != Clan.PlayerClan ? "non-player-clan" : "party-null");
				return true;
			}

			// The trace is built only for caravans and only under verbose logging, because it does
			// set lookups for each call.
			if (party.IsCaravan && DiagnosticLog2.IsVerbose())
			{
				// A caravan counts as a ghost if either the helper's id test or the session's
				// ghost id set matches.
				DiagnosticLog2.Trace($"[WORKSHOP] AddIncomeFromParty prefix: party={party.StringId} " +
					$"isGhost={CoopFinanceHelper.IsGhostPartyId(party.StringId) || CoopSession.GhostPartyIds.Contains(party.StringId)} " +
					$"isSynced={CoopSession.SyncedCaravanIds.Contains(party.StringId)}");
			}

			// Unlike the expense patch, no garrison check comes first here; caravan cache, then
			// war party bridge, then the suppressed-proxy test.
			if (CaravanFinanceCache.ConsumeIncome(party, applyWithdrawals, out __result))
			{
				CoopFinanceHelper.LogFinanceProxyResult("CLIENT CARAVAN", "ClientCaravanFinanceIncome", party, __result, applyWithdrawals);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty", didMutate: true, party, clan, "client-caravan-proxy");
				return false;
			}

			if (WarPartyFinanceBridge.TryGetIncome(party, applyWithdrawals, out __result))
			{
				CoopFinanceHelper.LogFinanceProxyResult("CLIENT WARPARTY", "ClientWarPartyFinanceIncome", party, __result, applyWithdrawals);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty", didMutate: true, party, clan, "client-warparty-proxy");
				return false;
			}

			// Suppressed proxy parties earn nothing locally; their income is zeroed instead of
			// computed by the native model.
			if (CoopFinanceHelper.IsSuppressedFinanceProxyParty(party))
			{
				__result = 0;
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty", didMutate: true, party, clan, "suppressed-proxy-party");
				return false;
			}

			CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty", didMutate: false, party, clan, "pass-through");
			return true;
		}

		private static Exception Finalizer(Exception __exception, MobileParty party, Clan clan, ref int __result)
		{
			if (__exception == null)
			{
				return null;
			}

			// The finalizer uses the broader ignore test, not the suppressed-proxy test used in
			// the prefix above.
			if (!CoopFinanceHelper.ShouldIgnorePartyForClanFinance(party, clan))
			{
				return __exception;
			}

			DiagnosticLog2.Log($"[FINANCE] Suppressed AddIncomeFromParty exception party={party?.StringId ?? "none"} clan={clan?.StringId ?? "none"} ex={__exception.GetType().Name}:{__exception.Message}");
			// A swallowed exception leaves the party with zero income for this call.
			__result = 0;
			return null;
		}
	}

	[HarmonyPatch(typeof(DefaultClanFinanceModel), "AddIncomeFromParty")]
	internal static class CoopFinanceHalveOriginatingCaravanIncomePatch
	{
		// Harmony patches must keep these exact names.
		private static void Postfix(MobileParty party, Clan clan, bool applyWithdrawals, ref int __result)
		{
			long startTimestamp = PerfProbe.StartTimestamp();
			// Outside a host or client session nothing is forwarded and no perf entry is written.
			if (!CoopSession.IsHost && !CoopSession.IsClient)
			{
				return;
			}

			// The income forwarded is the final __result, after any proxy value set by the income
			// prefix.
			ClientCaravanCreationBehavior.SendSeparateModeClientCaravanIncome(party, clan, __result, applyWithdrawals);
			ClientWarPartyCreationBehavior.SendSeparateModeClientWarPartyIncome(party, clan, __result, applyWithdrawals);
			if (PerfProbe.IsEnabled())
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "AddIncomeFromParty.Postfix", didMutate: false, party, clan, $"result={__result}");
			}
		}
	}

	// === Client caravan owner daily income fallback ======================
	[HarmonyPatch(typeof(ClanVariablesCampaignBehavior), "DailyTickClan")]
	internal static class CoopFinanceClientCaravanDailyFallbackPatch
	{
		// Harmony patches must keep these exact names.
		private static void Postfix(Clan clan)
		{
			// Runs after each clan's daily tick; the callee receives every clan and the
			// "daily-clan" tag as its source.
			ClientCaravanCreationBehavior.SendSeparateModeClientCaravanDailyFinanceFallback(clan, "daily-clan");
		}
	}

	[HarmonyPatch(typeof(DefaultClanFinanceModel), "CalculateOwnerIncomeFromCaravan")]
	internal static class CoopFinanceProxyCaravanOwnerIncomePatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty caravan, ref int __result)
		{
			long startTimestamp = PerfProbe.StartTimestamp();
			// A cached owner income wins over the native calculation for that caravan.
			if (CaravanFinanceCache.GetOwnerIncome(caravan, out __result))
			{
				DiagnosticLog2.Log($"[CLIENT CARAVAN] ClientCaravanOwnerIncome party={caravan.StringId} result={__result}");
				// ActualClan is read null-safely because the caravan argument may be null here.
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "CalculateOwnerIncomeFromCaravan", didMutate: true, caravan, caravan?.ActualClan, "client-caravan-proxy");
				return false;
			}

			// With no cached value, a suppressed proxy caravan pays its owner nothing.
			if (CoopFinanceHelper.IsSuppressedFinanceProxyParty(caravan))
			{
				CoopFinanceHelper.LogFallbackGhostFinanceMatch("CalculateOwnerIncomeFromCaravan", caravan, caravan?.ActualClan);
				__result = 0;
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "CalculateOwnerIncomeFromCaravan", didMutate: true, caravan, caravan?.ActualClan, "suppressed-proxy-party");
				return false;
			}

			CoopFinanceHelper.RecordFinancePerf(startTimestamp, "CalculateOwnerIncomeFromCaravan", didMutate: false, caravan, caravan?.ActualClan, "pass-through");
			return true;
		}

		private static Exception Finalizer(Exception __exception, MobileParty caravan, ref int __result)
		{
			if (__exception == null)
			{
				return null;
			}

			// The finalizer only swallows for suppressed proxy caravans; others rethrow.
			if (!CoopFinanceHelper.IsSuppressedFinanceProxyParty(caravan))
			{
				return __exception;
			}

			DiagnosticLog2.Log($"[FINANCE] Suppressed CalculateOwnerIncomeFromCaravan exception party={caravan?.StringId ?? "none"} ex={__exception.GetType().Name}:{__exception.Message}");
			__result = 0;
			return null;
		}
	}

	/// <summary>
	/// Patches the TotalWage property getter, so every read of a party's wage goes through this
	/// guard.
	/// </summary>
	[HarmonyPatch(typeof(MobileParty), "get_TotalWage")]
	internal static class CoopFinanceProxyWageGuardPatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty __instance, ref int __result)
		{
			long startTimestamp = PerfProbe.StartTimestamp();
			// With no active session or no instance, the native getter runs.
			if (!CoopSession.IsActive || __instance == null)
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "MobileParty.TotalWage", didMutate: false, __instance, __instance?.ActualClan, !CoopSession.IsActive ? "inactive" : "party-null");
				return true;
			}

			// Only suppressed proxy parties get a substituted wage; all others use the native
			// value.
			if (!CoopFinanceHelper.IsSuppressedFinanceProxyParty(__instance))
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "MobileParty.TotalWage", didMutate: false, __instance, __instance?.ActualClan, "pass-through");
				return true;
			}

			// A caravan cached wage wins. Otherwise the war-party cached wage is used, and
			// otherwise 0.
			if (CaravanFinanceCache.GetWage(__instance, out __result))
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "MobileParty.TotalWage", didMutate: true, __instance, __instance?.ActualClan, "client-caravan-proxy");
				return false;
			}

			if (WarPartyFinanceBridge.TryGetWage(__instance, out __result))
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "MobileParty.TotalWage", didMutate: true, __instance, __instance?.ActualClan, "client-warparty-proxy");
				return false;
			}

			__result = 0;
			CoopFinanceHelper.RecordFinancePerf(startTimestamp, "MobileParty.TotalWage", didMutate: true, __instance, __instance?.ActualClan, "suppressed-proxy-party");
			return false;
		}
	}

	[HarmonyPatch(typeof(DefaultPartyWageModel), "GetTotalWage")]
	internal static class CoopFinanceProxyDirectWageGuardPatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty mobileParty, bool includeDescriptions, ref ExplainedNumber __result)
		{
			// Same order as the TotalWage getter patch, but for callers that ask the wage model
			// directly and expect an ExplainedNumber.
			long startTimestamp = PerfProbe.StartTimestamp();
			if (!CoopSession.IsActive)
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "DefaultPartyWageModel.GetTotalWage", didMutate: false, mobileParty, mobileParty?.ActualClan, "inactive");
				return true;
			}

			if (!CoopFinanceHelper.IsSuppressedFinanceProxyParty(mobileParty))
			{
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "DefaultPartyWageModel.GetTotalWage", didMutate: false, mobileParty, mobileParty?.ActualClan, "pass-through");
				return true;
			}

			int value;
			if (CaravanFinanceCache.GetWage(mobileParty, out value))
			{
				// The cached wage becomes the base value of a new ExplainedNumber, so no native
				// wage breakdown lines are included.
				__result = new ExplainedNumber(value, includeDescriptions);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "DefaultPartyWageModel.GetTotalWage", didMutate: true, mobileParty, mobileParty?.ActualClan, "client-caravan-proxy");
				return false;
			}

			if (WarPartyFinanceBridge.TryGetWage(mobileParty, out value))
			{
				__result = new ExplainedNumber(value, includeDescriptions);
				CoopFinanceHelper.RecordFinancePerf(startTimestamp, "DefaultPartyWageModel.GetTotalWage", didMutate: true, mobileParty, mobileParty?.ActualClan, "client-warparty-proxy");
				return false;
			}

			CoopFinanceHelper.LogFallbackGhostFinanceMatch("GetTotalWage", mobileParty, mobileParty?.ActualClan);
			// A suppressed party with no cached wage reports zero, matching the getter patch's
			// fallback.
			__result = new ExplainedNumber(0f, includeDescriptions);
			CoopFinanceHelper.RecordFinancePerf(startTimestamp, "DefaultPartyWageModel.GetTotalWage", didMutate: true, mobileParty, mobileParty?.ActualClan, "suppressed-proxy-party");
			return false;
		}
	}

	[HarmonyPatch(typeof(DesertionCampaignBehavior), "DailyTickParty")]
	internal static class CoopSyncedCaravanDesertionGuardPatch
	{
		// Harmony patches must keep these exact names.
		private static bool Prefix(MobileParty mobileParty)
		{
			// Outside a session, or with no party, desertion runs natively.
			if (!CoopSession.IsActive)
			{
				return true;
			}
			if (mobileParty == null)
			{
				return true;
			}

			// A remote player's fief garrison skips the daily desertion tick and has its unpaid
			// state cleared, so it does not lose troops on the host.
			if (CoopFinanceHelper.IsHostRemotePlayerFiefGarrison(mobileParty, null))
			{
				CoopFinanceHelper.ClearRemotePlayerFiefGarrisonUnpaidWageState(mobileParty);
				CoopFinanceHelper.LogRemotePlayerFiefGarrisonGuard("DesertionCampaignBehavior.DailyTickParty", mobileParty, null, null);
				return false;
			}

			// Host upkeep suppression is checked before the proxy test; either one skips desertion
			// for the day.
			if (HostUpkeepSuppressionHelper.ShouldSuppressHostPartyUpkeep(mobileParty))
			{
				return false;
			}

			if (CoopFinanceHelper.IsSuppressedFinanceProxyParty(mobileParty))
			{
				return false;
			}

			return true;
		}
	}

	[HarmonyPatch(typeof(GarrisonTroopsCampaignBehavior), "OnSettlementEntered")]
	internal static class CoopFinanceRemotePlayerFiefGarrisonSettlementEnteredGuardPatch
	{
		private static bool Prefix(MobileParty mobileParty, Settlement settlement, Hero hero)
		{
			// Only settlements the helper marks as a remote player's fief are handled; all others
			// run the native garrison logic.
			if (!CoopFinanceHelper.IsHostRemotePlayerFiefSettlement(settlement))
			{
				return true;
			}

			// The garrison party may be null, so every access goes through null-conditional reads.
			CoopFinanceHelper.ClearRemotePlayerFiefGarrisonUnpaidWageState(settlement?.Town?.GarrisonParty);
			CoopFinanceHelper.LogRemotePlayerFiefGarrisonGuard(
				"GarrisonTroopsCampaignBehavior.OnSettlementEntered",
				settlement?.Town?.GarrisonParty,
				settlement?.Town?.OwnerClan,
				settlement);
			// Skipping the native handler stops it acting on this fief's garrison when a party
			// enters.
			return false;
		}
	}

	[HarmonyPatch(typeof(CraftingCampaignBehavior), "OpenPart")]
	internal static class CraftingUnlockOpenPartCapturePatch
	{
		/// <summary>A part the player opens goes into the local unlock sidecar (piece, template).</summary>
		private static void Postfix(CraftingPiece __0, CraftingTemplate __1)
		{
			// Harmony's __0 and __1 are the first and second arguments (piece, then template);
			// Capture takes the template id first.
			CraftingUnlockPersistenceBehavior.Instance?.Capture(__1?.StringId, __0?.StringId);
		}
	}

	[HarmonyPatch(typeof(CraftingCampaignBehavior), "InitializeLists")]
	internal static class CraftingUnlockInitializeListsDiagnosticsPatch
	{
		/// <summary>
		/// The private dictionary field is looked up once; if it is not found, the count below
		/// falls back to -1.
		/// </summary>
		private static readonly FieldInfo OpenedPartsField =
			typeof(CraftingCampaignBehavior).GetField("_openedPartsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>
		/// The count before the call goes to the postfix through Harmony's __state.
		/// </summary>
		private static void Prefix(CraftingCampaignBehavior __instance, out int __state)
		{
			__state = CountOpenedPieces(__instance);
			DiagnosticLog2.Info($"[CRAFTING-UNLOCK] InitializeLists ENTER openedPieces={__state}");
		}

		private static void Postfix(CraftingCampaignBehavior __instance, int __state)
		{
			int after = CountOpenedPieces(__instance);
			// Before minus after: 40 pieces before and 35 after log pruned=5. A -1 on either side
			// makes the figure a mix of a real count and the marker.
			int delta = __state - after;
			DiagnosticLog2.Info($"[CRAFTING-UNLOCK] InitializeLists EXIT openedPieces={after} "
				+ $"before={__state} pruned={delta}");
		}

		private static int CountOpenedPieces(CraftingCampaignBehavior behavior)
		{
			try
			{
				// A value of another type also gives null here, which ends in the -1 marker.
				var dict = OpenedPartsField?.GetValue(behavior) as
					Dictionary<CraftingTemplate, List<CraftingPiece>>;
				if (dict != null)
				{
					int count = 0;
					// Pieces are summed across all templates, and a null list counts as zero.
					foreach (var kvp in dict)
						count += kvp.Value?.Count ?? 0;
					return count;
				}
			}
			catch (Exception ex)
			{
				DiagnosticLog2.Info($"[CRAFTING-UNLOCK] CountOpenedPieces error: {ex.Message}");
			}
			// -1 means the count could not be read, whether from a missing field, a wrong type or
			// an exception.
			return -1;
		}
	}

}
