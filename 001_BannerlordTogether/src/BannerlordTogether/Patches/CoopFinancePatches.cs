/*
 * Finance hooks use these helpers to decide which parties to leave out of clan gold calculations:
 * ghost parties, synced caravans and ids with the ghost prefix. Player or companion parties
 * tracked in WorldPartyRegistry are never left out. On the host, in ScopeKind.Value1 (logged as
 * Separate mode), further helpers recognise the remote player clan's fief and garrison and clear
 * its unpaid-wage flag. Static throttles and a last-result cache keep the finance logging quiet.
 * The CalculateClanGoldChange postfix applies the co-op income/wage split to the player clan
 * outside Value1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TestCommands;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// All state here is static and shared by every finance hook: three log throttles and a
    /// last-result cache.
    /// </summary>
    internal static class CoopFinanceHelper
    {
        private static readonly LogThrottle FinanceProxyFallbackLogThrottle = new LogThrottle();
        private static readonly TimeSpan FinanceProxyFallbackLogInterval = TimeSpan.FromSeconds(30);
        private static readonly LogThrottle FinanceProxyRepeatLogThrottle = new LogThrottle();
        private static readonly TimeSpan FinanceProxyRepeatLogInterval = TimeSpan.FromSeconds(30);
        private static readonly LogThrottle RemotePlayerFiefGarrisonLogThrottle = new LogThrottle();
        private static readonly TimeSpan RemotePlayerFiefGarrisonLogInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Maps a result key to the last logged value, so a result change is logged immediately.
        /// </summary>
        private static readonly Dictionary<string, int> LastFinanceProxyResultByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Null or empty ids are never treated as ghost ids; the prefix comparison is ordinal.
        /// </summary>
        internal static bool IsGhostPartyId(string partyStringId)
        {
            return !string.IsNullOrEmpty(partyStringId)
                && partyStringId.StartsWith("bt_ghost_", StringComparison.Ordinal);
        }

        /// <summary>
        /// A party tracked as player or companion is always kept, even if its id appears in the
        /// ghost set. Otherwise the party is suppressed when any of the three id checks matches.
        /// </summary>
        internal static bool IsSuppressedFinanceProxyParty(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }

            if (WorldPartyRegistry.IsTrackedParty(party, WorldPartyKind.PlayerOrCompanion))
            {
                return false;
            }

            return CoopSession.GhostPartyIds.Contains(party.StringId)
                || CoopSession.SyncedCaravanIds.Contains(party.StringId)
                || IsGhostPartyId(party.StringId);
        }

        /// <summary>
        /// Outside a host or client session, no party is ignored.
        /// </summary>
        internal static bool ShouldIgnorePartyForClanFinance(MobileParty party, Clan clan)
        {
            if (!CoopSession.IsHost && !CoopSession.IsClient)
            {
                return false;
            }

            if (party == null)
            {
                return false;
            }

            return IsSuppressedFinanceProxyParty(party);
        }

        /// <summary>
        /// Host only, and only in mode Value1. The party must be the garrison of the town at its
        /// current settlement. The owner clan, taken from ownerClan or else from the town, must be
        /// a remote key and equal the synced remote clan id. If no remote clan id is available, the
        /// result is false.
        /// </summary>
        internal static bool IsHostRemotePlayerFiefGarrison(MobileParty party, Clan ownerClan = null)
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }

            var mode = ClanModeSyncBehavior.Instance;
            if (mode == null || mode.CurrentMode != ScopeKind.Value1)
            {
                return false;
            }

            if (party?.IsGarrison != true)
            {
                return false;
            }

            var settlement = party.CurrentSettlement;
            if (settlement?.Town?.GarrisonParty != party)
            {
                return false;
            }

            var clan = ownerClan ?? settlement.Town.OwnerClan;
            if (clan == null)
            {
                return false;
            }

            if (!RemoteClanSync.TryGetRemoteClanId(out var remoteClanId))
            {
                return false;
            }

            return RemoteClanSync.IsRemoteKey(clan.StringId)
                && string.Equals(clan.StringId, remoteClanId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same host, mode and remote-owner test as the garrison check, applied to a settlement's
        /// town without requiring a garrison party.
        /// </summary>
        internal static bool IsHostRemotePlayerFiefSettlement(Settlement settlement)
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }

            var mode = ClanModeSyncBehavior.Instance;
            if (mode == null || mode.CurrentMode != ScopeKind.Value1)
            {
                return false;
            }

            if (settlement?.Town == null)
            {
                return false;
            }

            var clan = settlement.Town.OwnerClan;
            if (clan == null)
            {
                return false;
            }

            if (!RemoteClanSync.TryGetRemoteClanId(out var remoteClanId))
            {
                return false;
            }

            return RemoteClanSync.IsRemoteKey(clan.StringId)
                && string.Equals(clan.StringId, remoteClanId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only a positive unpaid-wage value is reset; zero or negative values are left as they
        /// are.
        /// </summary>
        internal static void ClearRemotePlayerFiefGarrisonUnpaidWageState(MobileParty party)
        {
            if (party == null)
            {
                return;
            }

            if (party.HasUnpaidWages > 0.0f)
            {
                party.HasUnpaidWages = 0.0f;
            }
        }

        /// <summary>
        /// Host only. Lines are throttled per hook|settlement|party key at the 30-second interval,
        /// and the settlement defaults to the party's current one.
        /// </summary>
        internal static void LogRemotePlayerFiefGarrisonGuard(
            string hookName,
            MobileParty party,
            Clan clan = null,
            Settlement settlement = null)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            settlement = settlement ?? party?.CurrentSettlement;
            var settlementId = settlement?.StringId ?? "none";
            var partyId = party?.StringId ?? "none";
            var key = hookName + "|" + settlementId + "|" + partyId;
            if (!RemotePlayerFiefGarrisonLogThrottle.TryAcquire(key, DateTime.UtcNow, RemotePlayerFiefGarrisonLogInterval))
            {
                return;
            }

            var resolvedClan = clan ?? settlement?.Town?.OwnerClan;
            var wage = GetRemotePlayerFiefGarrisonWageForLog(party);

            DiagnosticLog2.Notice(
                "[REMOTE FIEF GARRISON] SuppressedHostNativeWriter hook=" + hookName
                + " settlement=" + settlementId
                + " owner=" + (resolvedClan?.StringId ?? "none")
                + " party=" + partyId
                + " total=" + (party?.MemberRoster?.TotalManCount ?? 0)
                + " wage=" + wage
                + " paymentLimit=" + (party?.PaymentLimit ?? 0)
                + " unpaid=" + (party?.HasUnpaidWages ?? 0.0f).ToString("0.###")
                + " tradeGold=" + (party?.PartyTradeGold ?? 0));
        }

        /// <summary>
        /// The wage read is wrapped so that an exception yields "error-&lt;TypeName&gt;" and the
        /// log line is still written.
        /// </summary>
        private static string GetRemotePlayerFiefGarrisonWageForLog(MobileParty party)
        {
            if (party == null)
            {
                return "0";
            }

            try
            {
                return party.TotalWage.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return "error-" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Logs only parties whose id has the ghost prefix but is absent from GhostPartyIds. These
        /// are the ones caught solely by the prefix fallback in IsSuppressedFinanceProxyParty.
        /// </summary>
        internal static void LogFallbackGhostFinanceMatch(string hookName, MobileParty party, Clan clan)
        {
            if (!CoopSession.IsHost && !CoopSession.IsClient)
            {
                return;
            }

            if (party == null)
            {
                return;
            }

            var rememberedGhost = CoopSession.GhostPartyIds.Contains(party.StringId);
            if (!IsGhostPartyId(party.StringId) || rememberedGhost)
            {
                return;
            }

            var key = hookName + "|" + party.StringId;
            if (!FinanceProxyFallbackLogThrottle.TryAcquire(key, DateTime.UtcNow, FinanceProxyFallbackLogInterval))
            {
                return;
            }

            DiagnosticLog2.Info(
                "[FINANCE] Fallback ghost proxy suppression hook=" + hookName
                + " party=" + party.StringId
                + " leader=" + (party.LeaderHero?.StringId ?? "none")
                + " actualClan=" + (party.ActualClan?.StringId ?? "none")
                + " tradeGold=" + party.PartyTradeGold
                + " isLordParty=" + (party.IsLordParty ? 1 : 0)
                + " isCaravan=" + (party.IsCaravan ? 1 : 0));
        }

        internal static void LogFinanceProxyResult(string assetLabel, string hookName, MobileParty party, int result, bool applyWithdrawals)
        {
            if (party == null)
            {
                return;
            }

            // applyWithdrawals is part of the key, so calls with true and false are tracked
            // separately for the same party and hook.
            var key = string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2}|{3}",
                assetLabel,
                hookName,
                party.StringId,
                applyWithdrawals);
            var changed = false;
            lock (LastFinanceProxyResultByKey)
            {
                int previousResult;
                // A key never seen before counts as changed, so the first result for each key is
                // always logged.
                changed = !LastFinanceProxyResultByKey.TryGetValue(key, out previousResult) || previousResult != result;
                LastFinanceProxyResultByKey[key] = result;
            }

            // Changed results bypass the repeat throttle; unchanged results produce at most a
            // "repeat" line, subject to the 30-second throttle per key.
            if (changed)
            {
                DiagnosticLog2.Status(string.Format(
                    CultureInfo.InvariantCulture,
                    "[{0}] {1} party={2} result={3} applyWith={4}",
                    assetLabel,
                    hookName,
                    party.StringId,
                    result,
                    applyWithdrawals));
                return;
            }

            if (!FinanceProxyRepeatLogThrottle.TryAcquire(key, DateTime.UtcNow, FinanceProxyRepeatLogInterval))
            {
                return;
            }

            DiagnosticLog2.Status(string.Format(
                CultureInfo.InvariantCulture,
                "[{0}] {1} repeat party={2} result={3} applyWith={4}",
                assetLabel,
                hookName,
                party.StringId,
                result,
                applyWithdrawals));
        }

        /// <summary>
        /// No-op while PerfProbe is disabled. The detail string is "party:clan:reason", with "none"
        /// for missing ids.
        /// </summary>
        internal static void RecordFinancePerf(long startTimestamp, string hookName, bool didMutate, MobileParty party, Clan clan, string reason)
        {
            if (!PerfProbe.IsEnabled())
            {
                return;
            }

            PerfProbe.RecordSuppression(
                startTimestamp,
                "finance-hooks",
                hookName,
                didMutate,
                (party?.StringId ?? "none") + ":" + (clan?.StringId ?? "none") + ":" + reason);
        }
    }

    /// <summary>
    /// Plain counters with no locking; Reset sets both back to zero.
    /// </summary>
    internal static class CoopFinanceSplitDiagnostics
    {
        internal static int CaravanSplitSendCount { get; private set; }
        internal static int WorkshopSplitCorrectionCount { get; private set; }

        internal static void RecordCaravanSplitSend()
        {
            CaravanSplitSendCount++;
        }

        internal static void RecordWorkshopSplitCorrection()
        {
            WorkshopSplitCorrectionCount++;
        }

        internal static void Reset()
        {
            CaravanSplitSendCount = 0;
            WorkshopSplitCorrectionCount = 0;
        }
    }

    [HarmonyPatch(typeof(DefaultClanFinanceModel), nameof(DefaultClanFinanceModel.CalculateClanGoldChange))]
    internal static class CoopFinancePatches
    {
        /// <summary>
        /// In co-op, removes half of the player clan's town and village income
        /// and refunds half of its garrison wages.
        /// </summary>
        static void Postfix(Clan clan, bool includeDescriptions, ref ExplainedNumber __result)
        {
            // Any exception is shown as a red in-game message instead of escaping into the
            // gold-change calculation; __result then keeps whatever was added before the failure.
            try
            {
                if (!CoopSession.IsHost && !CoopSession.IsClient)
                    return;
                if (clan != Clan.PlayerClan)
                    return;
                // With no fiefs there is no income to split, so the result is left unchanged.
                if (Clan.PlayerClan.Fiefs.Count == 0)
                    return;

                // Separate mode keeps each clan's bookkeeping apart, so no split is applied.
                var modeBehavior = ClanModeSyncBehavior.Instance;
                if (modeBehavior != null && modeBehavior.CurrentMode == ScopeKind.Value1)
                {
                    DiagnosticLog2.Verbose(string.Format(
                        "[FINANCE] SkipEconomySplit mode=Separate clan={0} fiefs={1}",
                        clan.StringId,
                        Clan.PlayerClan.Fiefs.Count));
                    return;
                }

                var taxModel = Campaign.Current.Models.SettlementTaxModel;
                var wageModel = Campaign.Current.Models.PartyWageModel;
                var financeModel = Campaign.Current.Models.ClanFinanceModel;
                // Village income is included only when the active finance model is
                // DefaultClanFinanceModel or derives from it; any other model contributes no
                // village income.
                var defaultModel = financeModel as DefaultClanFinanceModel;

                float percentageEconomy = 0f;
                float wages = 0f;

                // Per fief, the sum covers town tax, tariff income, project income and bound
                // village income, each recomputed through the active models.
                foreach (var town in Clan.PlayerClan.Fiefs)
                {
                    percentageEconomy += taxModel.CalculateTownTax(town).ResultNumber;
                    percentageEconomy += financeModel.CalculateTownIncomeFromTariffs(clan, town).ResultNumber;
                    percentageEconomy += financeModel.CalculateTownIncomeFromProjects(town);

                    if (defaultModel != null)
                    {
                        foreach (var village in town.Settlement.BoundVillages)
                        {
                            percentageEconomy += defaultModel.CalculateVillageIncome(clan, village);
                        }
                    }
                }

                foreach (var town in Clan.PlayerClan.Fiefs)
                {
                    // Only garrisons that exist and are active add their wage total.
                    if (town.GarrisonParty?.IsActive == true)
                        wages += wageModel.GetTotalWage(town.GarrisonParty, town.GarrisonParty.MemberRoster).ResultNumber;
                }

                // Example: fief income of 1000 and garrison wages of 200 give an adjustment of
                // -500 + 100 = -400. A zero adjustment adds no line to the explanation.
                float econAdjust = -(percentageEconomy / 2f) + (wages / 2f);
                if (econAdjust != 0f)
                    __result.Add(econAdjust, new TextObject("{=bt_coop_economy_split}[BT] Co-op split (50%)"));
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Finance patch error: " + ex.GetType().Name + ": " + ex.Message,
                    Colors.Red));
            }
        }
    }
}
