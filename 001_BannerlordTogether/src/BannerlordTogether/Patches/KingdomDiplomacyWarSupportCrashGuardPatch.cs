/*
 * Stops the Kingdom diplomacy screen's war support calculation from failing during a co-op session
 * when the player's or the target's faction data is incomplete. The Harmony prefix checks a chain
 * of player clan, player kingdom and target faction references through CanEvaluateSupport. If any
 * is missing, it returns NeutralSupport without running the game's method. The finalizer does the
 * same when the call throws a NullReferenceException. Both log through LogOnce, which writes each
 * marker, reason and target combination once, using the patch's own set of logged keys; outside a
 * session both pass through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;

namespace BannerlordTogether.Patches
{
    internal static class KingdomDiplomacySupportGuard
    {
        /// <summary>
        /// Returned as the war support whenever the calculation is skipped or its null-reference
        /// failure is swallowed.
        /// </summary>
        internal const int NeutralSupport = 0;

        internal static bool ShouldGuardSupportUi
        {
            get { return CoopSession.IsActive; }
        }

        /// <summary>
        /// Checks the player side first and the target second, reading each reference only after
        /// its parent has been found non-null, and names the first missing one in reason; reason is
        /// empty only on success.
        /// </summary>
        internal static bool CanEvaluateSupport(IFaction targetFaction, out string reason)
        {
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null)
            {
                reason = "player-clan-null";
                return false;
            }

            if (playerClan.Leader == null)
            {
                reason = "player-clan-leader-null";
                return false;
            }

            Kingdom playerKingdom = playerClan.Kingdom;
            if (playerKingdom == null)
            {
                reason = "player-kingdom-null";
                return false;
            }

            if (playerKingdom.RulingClan == null)
            {
                reason = "player-kingdom-ruling-clan-null";
                return false;
            }

            if (playerKingdom.RulingClan.Leader == null)
            {
                reason = "player-kingdom-ruling-clan-leader-null";
                return false;
            }

            if (playerKingdom.Leader == null)
            {
                reason = "player-kingdom-leader-null";
                return false;
            }

            if (playerKingdom.Leader.Clan == null)
            {
                reason = "player-kingdom-leader-clan-null";
                return false;
            }

            if (targetFaction == null)
            {
                reason = "target-faction-null";
                return false;
            }

            if (targetFaction.MapFaction == null)
            {
                reason = "target-map-faction-null";
                return false;
            }

            if (targetFaction.Leader == null)
            {
                reason = "target-leader-null";
                return false;
            }

            if (targetFaction.Leader.Clan == null)
            {
                reason = "target-leader-clan-null";
                return false;
            }

            // Ruling-clan checks apply only when the target is a Kingdom; other faction types pass
            // once their leader and the leader's clan exist.
            Kingdom targetKingdom = targetFaction as Kingdom;
            if (targetKingdom != null)
            {
                if (targetKingdom.RulingClan == null)
                {
                    reason = "target-kingdom-ruling-clan-null";
                    return false;
                }

                if (targetKingdom.RulingClan.Leader == null)
                {
                    reason = "target-kingdom-ruling-clan-leader-null";
                    return false;
                }
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// The key leaves out the exception, so a later failure with the same marker, reason and
        /// target is not logged even if its message differs. The caller owns the set, and keys are
        /// added but never removed.
        /// </summary>
        internal static void LogOnce(HashSet<string> loggedReasons, string marker, string reason, IFaction targetFaction, Exception exception)
        {
            // Example key: "WarSupportGuard|target-leader-null|k2".
            string key = marker + "|" + reason + "|" + (targetFaction?.StringId ?? "null");
            if (!loggedReasons.Add(key))
            {
                return;
            }

            Kingdom playerKingdom = Clan.PlayerClan?.Kingdom;
            Kingdom targetKingdom = targetFaction as Kingdom;
            DiagnosticLog2.Write("[KINGDOM][UI] " + marker
                + " target=" + (targetFaction?.StringId ?? "null")
                + " targetMap=" + (targetFaction?.MapFaction?.StringId ?? "null")
                + " targetLeader=" + (targetFaction?.Leader?.StringId ?? "null")
                + " targetLeaderClan=" + (targetFaction?.Leader?.Clan?.StringId ?? "null")
                + " targetRulingClan=" + (targetKingdom?.RulingClan?.StringId ?? "null")
                + " targetRulingClanLeader=" + (targetKingdom?.RulingClan?.Leader?.StringId ?? "null")
                + " playerClan=" + (Clan.PlayerClan?.StringId ?? "null")
                + " playerClanLeader=" + (Clan.PlayerClan?.Leader?.StringId ?? "null")
                + " playerKingdom=" + (playerKingdom?.StringId ?? "null")
                + " playerKingdomRulingClan=" + (playerKingdom?.RulingClan?.StringId ?? "null")
                + " playerKingdomRulingClanLeader=" + (playerKingdom?.RulingClan?.Leader?.StringId ?? "null")
                + " playerKingdomLeader=" + (playerKingdom?.Leader?.StringId ?? "null")
                + " playerKingdomLeaderClan=" + (playerKingdom?.Leader?.Clan?.StringId ?? "null")
                + " role=" + (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "inactive")
                + " reason=" + reason
                + " ex=" + (exception?.Message ?? "none"));
        }
    }

    [HarmonyPatch]
    internal static class KingdomDiplomacyWarSupportCrashGuardPatch
    {
        private const string Marker = "WarSupportGuard";
        /// <summary>
        /// Holds every key this patch has already logged; ordinal comparison keeps the keys
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> LoggedReasons = new HashSet<string>(StringComparer.Ordinal);

        private static MethodBase TargetMethod()
        {
            // Looked up by name through AccessTools, which also finds non-public methods.
            return AccessTools.Method(typeof(KingdomDiplomacyVM), "CalculateWarSupport");
        }

        /// <summary>
        /// Harmony binds faction to the target's argument of the same name. Returning true runs the
        /// game's calculation; returning false keeps the NeutralSupport value written to __result.
        /// </summary>
        private static bool Prefix(IFaction faction, ref int __result)
        {
            if (!KingdomDiplomacySupportGuard.ShouldGuardSupportUi)
            {
                return true;
            }

            string reason;
            if (KingdomDiplomacySupportGuard.CanEvaluateSupport(faction, out reason))
            {
                return true;
            }

            __result = KingdomDiplomacySupportGuard.NeutralSupport;
            KingdomDiplomacySupportGuard.LogOnce(LoggedReasons, Marker, reason, faction, null);
            return false;
        }

        /// <summary>
        /// Only a NullReferenceException at the root of the exception chain, during a session, is
        /// swallowed. Support is then set to NeutralSupport and the failure is logged under the
        /// reason "exception-null-reference"; any other exception is returned and propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, IFaction faction, ref int __result)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!KingdomDiplomacySupportGuard.ShouldGuardSupportUi)
            {
                return __exception;
            }

            Exception baseException = __exception.GetBaseException();
            if (!(baseException is NullReferenceException))
            {
                return __exception;
            }

            __result = KingdomDiplomacySupportGuard.NeutralSupport;
            KingdomDiplomacySupportGuard.LogOnce(LoggedReasons, Marker, "exception-null-reference", faction, baseException);
            return null;
        }
    }
}
