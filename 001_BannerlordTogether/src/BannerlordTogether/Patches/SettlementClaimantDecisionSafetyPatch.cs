/*
 * Guards the game's settlement claimant election while a co-op session is active. A postfix on
 * DetermineInitialCandidates drops clan outcomes whose clan fails a chain of eligibility checks. A
 * finalizer on the same method catches a native NullReferenceException and rebuilds the candidates
 * from the settlement's kingdom clans. A prefix on DetermineSupport returns zero support instead
 * of running native scoring when the supporter or outcome clan is ineligible, and its finalizer
 * turns a NullReferenceException into that same result. Every warning goes through one shared
 * LogGate, keyed by settlement, clan(s) and reason, with a 30-second interval.
 */
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Library;

namespace BannerlordTogether.Patches {
    internal static class SettlementClaimantDecisionSafety {
        /// <summary>
        /// Passed to every TryAcquire call, so candidate logs and support logs use the same
        /// spacing.
        /// </summary>
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(30);
        private static readonly LogThrottle LogGate = new();
        /// <summary>
        /// Returned as the support score in place of native scoring whenever a supporter/outcome
        /// pair is guarded. Callers read it through NeutralSupportValue.
        /// </summary>
        private const float NeutralSupport = 0f;

        /// <summary>
        /// Every patch below checks this first and passes straight through to native behaviour
        /// outside a co-op session.
        /// </summary>
        internal static bool IsEnabled => CoopSession.IsActive;

        /// <summary>
        /// Builds a fresh list in the original order. Outcomes that are not clan outcomes pass
        /// through untouched, and a clan outcome is kept only if its clan passes
        /// CanParticipateInClaimantDecision. Null input yields an empty array rather than null, and
        /// the input is enumerated exactly once.
        /// </summary>
        internal static IEnumerable<DecisionOutcome> FilterInitialCandidates(
            SettlementClaimantDecision decision,
            IEnumerable<DecisionOutcome> outcomes) {
            if (outcomes == null) {
                return Array.Empty<DecisionOutcome>();
            }

            List<DecisionOutcome> result = new List<DecisionOutcome>();
            foreach (DecisionOutcome outcome in outcomes) {
                if (outcome is not SettlementClaimantDecision.ClanAsDecisionOutcome clanOutcome) {
                    result.Add(outcome);
                    continue;
                }

                Clan clan = clanOutcome.Clan;
                if (!CanParticipateInClaimantDecision(decision, clan, out string reason)) {
                    LogCandidateFiltered(decision, clan, reason);
                    continue;
                }

                result.Add(outcome);
            }

            return result;
        }

        /// <summary>
        /// Returns true when native DetermineSupport should not be trusted for this pair. The
        /// outcome type is checked first, then the supporter clan, then the outcome clan, and the
        /// first failure supplies the reason.
        /// </summary>
        internal static bool ShouldGuardSupport(
            SettlementClaimantDecision decision,
            Clan supporterClan,
            DecisionOutcome possibleOutcome,
            out string reason,
            out Clan outcomeClan) {
            // Assigned before any check so the out value is set on every return path. It is null
            // for non-clan outcomes, and the logger prints that as "null".
            outcomeClan = (possibleOutcome as SettlementClaimantDecision.ClanAsDecisionOutcome)?.Clan;
            if (possibleOutcome is not SettlementClaimantDecision.ClanAsDecisionOutcome) {
                reason = "outcome-not-clan";
                return true;
            }

            if (!CanParticipateInClaimantDecision(decision, supporterClan, out reason)) {
                return true;
            }

            // The prefix tells the two clans apart in logs: a dead supporter leader gives
            // "leader-dead", a dead outcome leader gives "outcome-leader-dead".
            if (!CanParticipateInClaimantDecision(decision, outcomeClan, out reason)) {
                reason = "outcome-" + reason;
                return true;
            }

            reason = "";
            return false;
        }

        internal static void LogSupportGuard(
            SettlementClaimantDecision decision,
            Clan supporterClan,
            Clan outcomeClan,
            string reason,
            Exception exception) {
            // The reason is part of the key, so the same pair failing for two different reasons is
            // throttled separately.
            string logKey = "support|" + (decision.Settlement?.StringId ?? "null") + "|" +
                            (supporterClan?.StringId ?? "null") + "|" +
                            (outcomeClan?.StringId ?? "null") + "|" + reason;
            if (!LogGate.TryAcquire(logKey, DateTime.UtcNow, LogInterval)) {
                return;
            }

            // The exception part prints "none:none" when called from the prefix path, which passes
            // no exception.
            DiagnosticLog2.Warning("[KINGDOM][CLAIMANT] SupportGuard settlement=" +
                        (decision.Settlement?.StringId ?? "null") +
                        " kingdom=" + (decision.Kingdom?.StringId ?? "null") +
                        " supporter=" + DescribeClan(supporterClan) +
                        " outcome=" + DescribeClan(outcomeClan) +
                        " role=" + (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "inactive") +
                        " reason=" + reason +
                        " ex=" + (exception?.GetType().Name ?? "none") + ":" +
                        (exception?.Message ?? "none"));
        }

        internal static void LogCandidateFiltered(SettlementClaimantDecision decision, Clan clan, string reason) {
            string logKey = "candidate|" + (decision.Settlement?.StringId ?? "null") + "|" +
                            (clan?.StringId ?? "null") + "|" + reason;
            if (!LogGate.TryAcquire(logKey, DateTime.UtcNow, LogInterval)) {
                return;
            }

            DiagnosticLog2.Warning("[KINGDOM][CLAIMANT] CandidateFiltered settlement=" +
                        (decision.Settlement?.StringId ?? "null") +
                        " kingdom=" + (decision.Kingdom?.StringId ?? "null") +
                        " clan=" + DescribeClan(clan) +
                        " role=" + (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "inactive") +
                        " reason=" + reason);
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. Later checks rely on earlier
        /// ones, for example Leader.IsDead is only read once Leader is known to be non-null. On
        /// success the reason is an empty string.
        /// </summary>
        private static bool CanParticipateInClaimantDecision(SettlementClaimantDecision decision, Clan clan, out string reason) {
            if (clan == null) {
                reason = "clan-null";
                return false;
            }

            // The decision's own ClanToExclude is never a valid candidate or participant here.
            if (clan == decision.ClanToExclude) {
                reason = "excluded-clan";
                return false;
            }

            // Clans whose StringId RemoteClanSync recognises as a remote key are rejected before
            // any game-state property is read.
            if (RemoteClanSync.IsRemoteKey(clan.StringId)) {
                reason = "synthetic-remote-clan";
                return false;
            }

            if (clan.IsUnderMercenaryService) {
                reason = "mercenary-clan";
                return false;
            }

            if (clan.IsEliminated) {
                reason = "eliminated-clan";
                return false;
            }

            if (clan.Leader == null) {
                reason = "leader-null";
                return false;
            }

            if (clan.Leader.IsDead) {
                reason = "leader-dead";
                return false;
            }

            if (clan.Kingdom == null) {
                reason = "kingdom-null";
                return false;
            }

            if (clan.FactionMidSettlement == null) {
                reason = "faction-mid-settlement-null";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Every property is null-guarded so that describing a partly broken clan cannot itself
        /// throw while logging.
        /// </summary>
        private static string DescribeClan(Clan clan) {
            if (clan == null) {
                return "null";
            }

            return clan.StringId +
                   "(kingdom=" + (clan.Kingdom?.StringId ?? "null") +
                   " leader=" + (clan.Leader?.StringId ?? "null") +
                   " leaderDead=" + (clan.Leader?.IsDead.ToString() ?? "null") +
                   " mid=" + (clan.FactionMidSettlement?.StringId ?? "null") +
                   " " + $"synthetic={RemoteClanSync.IsRemoteKey(clan.StringId)} " +
                   $"mercenary={clan.IsUnderMercenaryService} eliminated={clan.IsEliminated})";
        }

        internal static float NeutralSupportValue => NeutralSupport;
    }

    [HarmonyPatch(typeof(SettlementClaimantDecision), "DetermineInitialCandidates")]
    internal static class SettlementClaimantDecisionInitialCandidatesSafetyPatch {
        /// <summary>
        /// Replaces the native result with the filtered list. Only clan outcomes can be removed.
        /// </summary>
        private static void Postfix(
            SettlementClaimantDecision __instance,
            ref IEnumerable<DecisionOutcome> __result) {
            if (!SettlementClaimantDecisionSafety.IsEnabled) {
                return;
            }

            __result = SettlementClaimantDecisionSafety.FilterInitialCandidates(__instance, __result);
        }

        /// <summary>
        /// Returning null swallows the exception and keeps __result; returning __exception rethrows
        /// it. Recovery happens only in an active session and only when the root cause is a
        /// NullReferenceException.
        /// </summary>
        private static Exception Finalizer(
            Exception __exception,
            SettlementClaimantDecision __instance,
            ref IEnumerable<DecisionOutcome> __result) {
            if (__exception == null) {
                return null;
            }

            if (!SettlementClaimantDecisionSafety.IsEnabled) {
                return __exception;
            }

            // GetBaseException unwraps inner exceptions, so a wrapper whose innermost cause is a
            // NullReferenceException also qualifies.
            Exception root = __exception.GetBaseException();
            if (root is not NullReferenceException) {
                return __exception;
            }

            // Falls back to an empty set when Settlement is null or its MapFaction is not a
            // Kingdom. The lazy Select is materialised by FilterInitialCandidates.
            IEnumerable<DecisionOutcome> nativeOutcomes =
                (__instance.Settlement?.MapFaction as Kingdom)?.Clans
                    .Select(clan => (DecisionOutcome)new SettlementClaimantDecision.ClanAsDecisionOutcome(clan)) ?? Array.Empty<DecisionOutcome>();

            __result = SettlementClaimantDecisionSafety.FilterInitialCandidates(__instance, nativeOutcomes);
            // Logged with a null clan, which DescribeClan prints as "null", so the rebuild is
            // recorded once per settlement per interval.
            SettlementClaimantDecisionSafety.LogCandidateFiltered(__instance, null, "native-null-reference-rebuilt");
            return null;
        }
    }

    [HarmonyPatch(typeof(SettlementClaimantDecision), "DetermineSupport")]
    internal static class SettlementClaimantDecisionSupportSafetyPatch {
        /// <summary>
        /// Returning false skips native DetermineSupport and hands __result back to the caller;
        /// returning true runs it normally.
        /// </summary>
        private static bool Prefix(
            SettlementClaimantDecision __instance,
            Clan clan,
            DecisionOutcome possibleOutcome,
            ref float __result) {
            if (!SettlementClaimantDecisionSafety.IsEnabled) {
                return true;
            }

            if (!SettlementClaimantDecisionSafety.ShouldGuardSupport(
                    __instance, clan, possibleOutcome, out string reason, out Clan outcomeClan)) {
                return true;
            }

            __result = SettlementClaimantDecisionSafety.NeutralSupportValue;
            SettlementClaimantDecisionSafety.LogSupportGuard(__instance, clan, outcomeClan, reason, null);
            return false;
        }

        /// <summary>
        /// When the native body ran, Prefix had already found the pair eligible. This re-check
        /// therefore recovers only if the pair now fails the checks, and a NullReferenceException
        /// on a pair that still passes is rethrown.
        /// </summary>
        private static Exception Finalizer(
            Exception __exception,
            SettlementClaimantDecision __instance,
            Clan clan,
            DecisionOutcome possibleOutcome,
            ref float __result) {
            if (__exception == null) {
                return null;
            }

            if (!SettlementClaimantDecisionSafety.IsEnabled) {
                return __exception;
            }

            Exception root = __exception.GetBaseException();
            if (root is not NullReferenceException) {
                return __exception;
            }

            if (!SettlementClaimantDecisionSafety.ShouldGuardSupport(
                    __instance, clan, possibleOutcome, out string reason, out Clan outcomeClan)) {
                return __exception;
            }

            __result = SettlementClaimantDecisionSafety.NeutralSupportValue;
            // The "exception-null-reference:" prefix separates these entries from prefix guards,
            // and passing root logs the underlying exception's type and message.
            SettlementClaimantDecisionSafety.LogSupportGuard(
                __instance, clan, outcomeClan, "exception-null-reference:" + reason, root);
            return null;
        }
    }
}
