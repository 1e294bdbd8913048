/*
 * During an active co-op session, replaces the game's supporter list for a kingdom decision with
 * one built only from clans that pass a set of checks. It also turns null-reference failures in
 * that call into an empty list. The Harmony prefix hands the decision to BuildSafeSupporters and
 * skips the original method. The finalizer catches a NullReferenceException from the call, returns
 * no supporters and logs it. Each clan that is left out is logged with its reason through a shared
 * throttle keyed by decision type, kingdom, clan and reason; outside a session both patches pass
 * everything through unchanged.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;

namespace BannerlordTogether.Patches
{
    internal static class KingdomDecisionSupporterSafety
    {
        /// <summary>
        /// Interval passed to the throttle with every filtered-supporter log key.
        /// </summary>
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Shared by every log call in this class; TryAcquire decides per key whether a line is
        /// written.
        /// </summary>
        private static readonly LogThrottle LogGate = new LogThrottle();

        internal static bool IsEnabled
        {
            get { return CoopSession.IsActive; }
        }

        /// <summary>
        /// Returns one Supporter per clan of the decision's kingdom that passes
        /// CanSupportKingdomDecision, in the kingdom's clan order. A null decision or an unreadable
        /// kingdom gives an empty array; a kingdom with no passing clans gives an empty list.
        /// </summary>
        internal static IEnumerable<Supporter> BuildSafeSupporters(KingdomDecision decision)
        {
            if (decision == null)
            {
                return Array.Empty<Supporter>();
            }

            string failure;
            Kingdom kingdom = TryGetKingdom(decision, out failure);
            if (kingdom == null)
            {
                // Logged with a null clan because the failure concerns the whole decision rather
                // than one clan.
                LogSupporterFiltered(decision, null, failure);
                return Array.Empty<Supporter>();
            }

            List<Supporter> supporters = new List<Supporter>();
            foreach (Clan clan in kingdom.Clans)
            {
                string reason;
                if (!CanSupportKingdomDecision(decision, kingdom, clan, out reason))
                {
                    LogSupporterFiltered(decision, clan, reason);
                    continue;
                }

                supporters.Add(new Supporter(clan));
            }

            return supporters;
        }

        /// <summary>
        /// The reason carries the exception type and message, for example
        /// "exception-NullReferenceException:..." with the message appended, so different messages
        /// get different throttle keys.
        /// </summary>
        internal static void LogSupporterException(KingdomDecision decision, Exception exception)
        {
            LogSupporterFiltered(decision, null, "exception-" + exception.GetType().Name + ":" + exception.Message);
        }

        /// <summary>
        /// The Kingdom getter can throw a NullReferenceException; this turns that into a null
        /// result with a reason. failure is empty only when a kingdom is returned.
        /// </summary>
        private static Kingdom TryGetKingdom(KingdomDecision decision, out string failure)
        {
            try
            {
                Kingdom kingdom = decision.Kingdom;
                if (kingdom == null)
                {
                    failure = "kingdom-null";
                    return null;
                }

                failure = "";
                return kingdom;
            }
            catch (NullReferenceException exception)
            {
                failure = "kingdom-null-reference:" + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Each property is read only after the object it belongs to has been found non-null, and
        /// the first failing check sets the reason. For example, a mercenary clan gets
        /// "mercenary-clan" even if its leader is dead, and a clan in kingdom "a" voting on a
        /// decision of kingdom "b" gets "kingdom-mismatch:a-&gt;b".
        /// </summary>
        private static bool CanSupportKingdomDecision(KingdomDecision decision, Kingdom kingdom, Clan clan, out string reason)
        {
            if (clan == null)
            {
                reason = "clan-null";
                return false;
            }

            // A clan whose StringId RemoteClanSync reports as a remote key is never a supporter.
            if (RemoteClanSync.IsRemoteKey(clan.StringId))
            {
                reason = "synthetic-remote-clan";
                return false;
            }

            if (clan.IsUnderMercenaryService)
            {
                reason = "mercenary-clan";
                return false;
            }

            if (clan.IsEliminated)
            {
                reason = "eliminated-clan";
                return false;
            }

            if (clan.Kingdom == null)
            {
                reason = "kingdom-null";
                return false;
            }

            if (clan.Kingdom != kingdom)
            {
                reason = "kingdom-mismatch:" + clan.Kingdom.StringId + "->" + kingdom.StringId;
                return false;
            }

            if (clan.Leader == null)
            {
                reason = "leader-null";
                return false;
            }

            if (clan.Leader.IsDead)
            {
                reason = "leader-dead";
                return false;
            }

            if (clan.Leader.Clan == null)
            {
                reason = "leader-clan-null";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Builds the throttle key first and writes the detailed line only if TryAcquire allows it;
        /// the role logged is host, client or inactive, taken from CoopSession.
        /// </summary>
        private static void LogSupporterFiltered(KingdomDecision decision, Clan clan, string reason)
        {
            string key = "supporter|" + (decision?.GetType().Name ?? "null")
                + "|" + SafeKingdomId(decision)
                + "|" + (clan?.StringId ?? "null")
                + "|" + reason;
            if (!LogGate.TryAcquire(key, DateTime.UtcNow, LogInterval))
            {
                return;
            }

            DiagnosticLog2.Write("[KINGDOM][DECISION] SupporterFiltered"
                + " decision=" + (decision?.GetType().Name ?? "null")
                + " kingdom=" + SafeKingdomId(decision)
                + " proposer=" + DescribeClan(SafeProposerClan(decision))
                + " clan=" + DescribeClan(clan)
                + " role=" + (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "inactive")
                + " reason=" + reason);
        }

        /// <summary>
        /// Catches a NullReferenceException from the Kingdom getter so that building a log line
        /// cannot throw; a caught exception prints as "null-reference" and a null kingdom as
        /// "null".
        /// </summary>
        private static string SafeKingdomId(KingdomDecision decision)
        {
            if (decision == null)
            {
                return "null";
            }

            try
            {
                return decision.Kingdom?.StringId ?? "null";
            }
            catch (NullReferenceException)
            {
                return "null-reference";
            }
        }

        /// <summary>
        /// The same guard for the proposer clan: a null decision and a throwing getter both give
        /// null, which DescribeClan prints as "null".
        /// </summary>
        private static Clan SafeProposerClan(KingdomDecision decision)
        {
            if (decision == null)
            {
                return null;
            }

            try
            {
                return decision.ProposerClan;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        /// <summary>
        /// One-line clan summary, for example "c1(kingdom=k1 leader=h1 leaderDead=False
        /// leaderClan=c1 synthetic=False mercenary=False eliminated=False)"; each nested lookup
        /// falls back to "null".
        /// </summary>
        private static string DescribeClan(Clan clan)
        {
            if (clan == null)
            {
                return "null";
            }

            return clan.StringId
                + "(kingdom=" + (clan.Kingdom?.StringId ?? "null")
                + " leader=" + (clan.Leader?.StringId ?? "null")
                + " leaderDead=" + (clan.Leader?.IsDead.ToString() ?? "null")
                + " leaderClan=" + (clan.Leader?.Clan?.StringId ?? "null")
                + " "
                + "synthetic=" + RemoteClanSync.IsRemoteKey(clan.StringId) + " "
                + string.Format("mercenary={0} eliminated={1})", clan.IsUnderMercenaryService, clan.IsEliminated);
        }
    }

    [HarmonyPatch(typeof(KingdomDecision), nameof(KingdomDecision.DetermineSupporters))]
    internal static class KingdomDecisionSupporterSafetyPatch
    {
        /// <summary>
        /// When enabled, the safe list becomes the result and returning false skips the game's own
        /// DetermineSupporters.
        /// </summary>
        private static bool Prefix(KingdomDecision __instance, ref IEnumerable<Supporter> __result)
        {
            if (!KingdomDecisionSupporterSafety.IsEnabled)
            {
                return true;
            }

            __result = KingdomDecisionSupporterSafety.BuildSafeSupporters(__instance);
            return false;
        }

        /// <summary>
        /// Returning null from a Harmony finalizer swallows the exception; returning it lets it
        /// propagate. Only a NullReferenceException at the root of the chain, during an active
        /// session, is swallowed, with the result set to an empty array; every other exception, and
        /// anything outside a session, propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, KingdomDecision __instance, ref IEnumerable<Supporter> __result)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!KingdomDecisionSupporterSafety.IsEnabled)
            {
                return __exception;
            }

            // GetBaseException unwraps inner exceptions, so a null reference wrapped inside
            // another exception still qualifies.
            Exception baseException = __exception.GetBaseException();
            if (!(baseException is NullReferenceException))
            {
                return __exception;
            }

            __result = Array.Empty<Supporter>();
            KingdomDecisionSupporterSafety.LogSupporterException(__instance, baseException);
            return null;
        }
    }
}
