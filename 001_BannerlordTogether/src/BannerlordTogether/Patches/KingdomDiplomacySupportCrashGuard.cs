/*
 * Keeps a co-op client from crashing in the kingdom diplomacy screen and from applying
 * kingdom-level actions on its own. The peace-support guard answers CalculatePeaceSupport with 0
 * when KingdomDiplomacySupportGuard says the faction cannot be evaluated yet, and its finalizer
 * turns a NullReferenceException into 0 as well. On a client, outside a host sync, the war and
 * peace prefixes either forward the declaration to the host through KingdomSyncBehavior or drop it
 * with a diagnostic line, depending on ClientDiplomacyIntentScope. The change-kingdom and
 * mercenary-service prefixes all go through ClientKingdomActionSuppression.ShouldAllow, which lets
 * the call run only on the host, during a sync, or for the player's own clan.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Authority;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Guards <see cref="KingdomDiplomacyVM"/>.CalculatePeaceSupport. When the
    /// faction cannot be evaluated yet, or the call throws a
    /// NullReferenceException, the support value is reported as 0.
    /// </summary>
    [HarmonyPatch]
    internal static class KingdomDiplomacyPeaceSupportCrashGuardPatch
    {
        /// <summary>
        /// Passed as the marker to both LogOnce calls in this patch, so the prefix and the
        /// finalizer log under the same tag.
        /// </summary>
        private const string Marker = "PeaceSupportGuard";
        /// <summary>
        /// Shared by the prefix and the finalizer and handed to LogOnce with each reason; the
        /// ordinal comparer treats reason strings that differ only in case as different.
        /// </summary>
        private static readonly HashSet<string> LoggedReasons =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Harmony calls this to pick the method to patch; the explicit (IFaction, int, int)
        /// parameter list selects that one overload of CalculatePeaceSupport, and no other overload
        /// is patched.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(KingdomDiplomacyVM),
                "CalculatePeaceSupport",
                new[] { typeof(IFaction), typeof(int), typeof(int) });
        }

        /// <summary>
        /// Returning false skips the original, and the caller receives the __result set here;
        /// returning true runs the original unchanged.
        /// </summary>
        private static bool Prefix(IFaction faction, ref int __result)
        {
            // Outside the guarded UI context the patch does nothing, and the real calculation
            // always runs.
            if (!KingdomDiplomacySupportGuard.ShouldGuardSupportUi)
            {
                return true;
            }

            if (KingdomDiplomacySupportGuard.CanEvaluateSupport(faction, out var reason))
            {
                return true;
            }

            // This is the value the diplomacy screen receives in place of the computed support.
            __result = 0;
            KingdomDiplomacySupportGuard.LogOnce(LoggedReasons, Marker, reason, faction, null);
            return false;
        }

        /// <summary>
        /// Harmony runs this after the original, or after the prefix skipped it, whether or not it
        /// threw; returning null suppresses the exception and returning it lets it propagate.
        /// </summary>
        private static Exception Finalizer(
            Exception __exception,
            IFaction faction,
            ref int __result)
        {
            // Normal completion, including the case where the prefix already set __result to 0,
            // needs no change.
            if (__exception == null)
            {
                return null;
            }

            if (!KingdomDiplomacySupportGuard.ShouldGuardSupportUi)
            {
                return __exception;
            }

            // GetBaseException unwraps inner exceptions, so a NullReferenceException wrapped in
            // another exception is still caught; every other exception type passes through
            // untouched.
            var baseEx = __exception.GetBaseException();
            if (!(baseEx is NullReferenceException))
            {
                return __exception;
            }

            // __result is overwritten only when the exception is swallowed, so the caller sees 0
            // instead of whatever the failed call left behind.
            __result = 0;
            KingdomDiplomacySupportGuard.LogOnce(
                LoggedReasons,
                Marker,
                "exception-null-reference",
                faction,
                baseEx);
            return null;
        }
    }

    /// <summary>
    /// Intercepts DeclareWarAction.ApplyInternal. The __0, __1 and __2 names are Harmony's
    /// positional argument names, so the two factions and the detail are bound by position rather
    /// than by parameter name.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.DeclareWarAction), "ApplyInternal")]
    internal static class SuppressClientDeclareWarPatch
    {
        private static bool Prefix(IFaction __0, IFaction __1, TaleWorlds.CampaignSystem.Actions.DeclareWarAction.DeclareWarDetail __2)
        {
            // The host always runs the original. While KingdomSyncBehavior.IsApplyingSync is set,
            // a war sent by the host also runs locally; without this check it would reach the
            // forward-or-drop logic below.
            if (!CoopSession.IsClient || KingdomSyncBehavior.IsApplyingSync)
                return true;

            // In ScopeKind.Value1 mode, a war involving the faction whose StringId is
            // "player_faction" runs locally and is also forwarded to the host, with the last
            // argument false.
            if (ClanModeSyncBehavior.Instance?.CurrentMode == ScopeKind.Value1 &&
                ((__0?.StringId == "player_faction") || (__1?.StringId == "player_faction")))
            {
                KingdomSyncBehavior.Instance?.ForwardWarDeclarationToHost(__0, __1, __2, false);
                DiagnosticLog2.WriteVerbose($"[KINGDOM][WARPEACE] LetVanillaThrough mode=Separate f1={__0?.StringId} f2={__1?.StringId} detail={__2}");
                return true;
            }

            // An authorized war is forwarded with the last argument true and is not applied
            // locally.
            if (ClientDiplomacyIntentScope.IsWarAuthorized(
                __0,
                __1,
                out var reason))
            {
                KingdomSyncBehavior.Instance?.ForwardWarDeclarationToHost(__0, __1, __2, true);
                return false;
            }

            // An unauthorized war is skipped. The intent-scope flags, the player-faction matches
            // and the active game state are logged so that the drop can be diagnosed.
            DiagnosticLog2.WriteLine($"[KINGDOM] DropClientWar: {__0?.StringId ?? "null"} vs {__1?.StringId ?? "null"} " +
                               $"detail={__2} source=unauthorized reason={reason} " +
                               $"warIntentActive={ClientDiplomacyIntentScope.HasWarIntentScope} " +
                               $"peaceIntentActive={ClientDiplomacyIntentScope.HasPeaceIntentScope} " +
                               $"playerClanMatchF1={ClientKingdomActionSuppression.IsPlayerFaction(__0)} " +
                               $"playerClanMatchF2={ClientKingdomActionSuppression.IsPlayerFaction(__1)} " +
                               $"activeState={ClientKingdomActionSuppression.GetActiveStateName()}");
            return false;
        }
    }

    /// <summary>
    /// Uses the same decision chain as the war patch, applied to MakePeaceAction. In both
    /// forwarding branches the call to ForwardPeaceDeclarationToHost is identical; the two branches
    /// differ only in whether the original also runs locally.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.MakePeaceAction), "ApplyInternal")]
    internal static class SuppressClientMakePeacePatch
    {
        private static bool Prefix(IFaction __0, IFaction __1, int __2, int __3, TaleWorlds.CampaignSystem.Actions.MakePeaceAction.MakePeaceDetail __4)
        {
            if (!CoopSession.IsClient || KingdomSyncBehavior.IsApplyingSync)
                return true;

            if (ClanModeSyncBehavior.Instance?.CurrentMode == ScopeKind.Value1 &&
                ((__0?.StringId == "player_faction") || (__1?.StringId == "player_faction")))
            {
                KingdomSyncBehavior.Instance?.ForwardPeaceDeclarationToHost(__0, __1, __2, __3, __4);
                DiagnosticLog2.WriteVerbose($"[KINGDOM][WARPEACE] LetVanillaThrough mode=Separate f1={__0?.StringId} f2={__1?.StringId} detail={__4}");
                return true;
            }

            if (ClientDiplomacyIntentScope.IsPeaceAuthorized(
                __0,
                __1,
                out var reason))
            {
                KingdomSyncBehavior.Instance?.ForwardPeaceDeclarationToHost(__0, __1, __2, __3, __4);
                return false;
            }

            DiagnosticLog2.WriteLine($"[KINGDOM] DropClientPeace: {__0?.StringId ?? "null"} vs {__1?.StringId ?? "null"} " +
                               $"detail={__4} source=unauthorized reason={reason} " +
                               $"warIntentActive={ClientDiplomacyIntentScope.HasWarIntentScope} " +
                               $"peaceIntentActive={ClientDiplomacyIntentScope.HasPeaceIntentScope} " +
                               $"playerClanMatchF1={ClientKingdomActionSuppression.IsPlayerFaction(__0)} " +
                               $"playerClanMatchF2={ClientKingdomActionSuppression.IsPlayerFaction(__1)} " +
                               $"activeState={ClientKingdomActionSuppression.GetActiveStateName()}");
            return false;
        }
    }

    /// <summary>
    /// Shared checks for the client suppression patches above and below.
    /// </summary>
    internal static class ClientKingdomActionSuppression
    {
        /// <summary>
        /// Recognizes a faction as the player's faction: either the player's
        /// clan itself or the kingdom the player's clan belongs to.
        /// </summary>
        internal static bool IsPlayerFaction(IFaction faction)
        {
            if (faction == null)
            {
                return false;
            }

            // Uses reference equality, so only the live PlayerClan instance matches, not another
            // object with the same StringId.
            if (ReferenceEquals(faction, Clan.PlayerClan))
            {
                return true;
            }

            // When the player clan has no kingdom, only the clan itself counts as the player's
            // faction.
            if (Clan.PlayerClan.Kingdom != null && ReferenceEquals(faction, Clan.PlayerClan.Kingdom))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allowed when not a client, while either host sync flag is set, or when the clan is the
        /// player's clan. For example, on a client outside a sync, a ChangeKingdom call for an AI
        /// clan returns false and is logged as "[KINGDOM] SuppressClientChangeKingdom
        /// clan=&lt;id&gt; detail=...". A null clan is logged as clan=null.
        /// </summary>
        internal static bool ShouldAllow(Clan clan, string actionName, string detail = "")
        {
            bool allowed = !CoopSession.IsClient || KingdomSyncBehavior.IsApplyingSync ||
                            KingdomSyncBehavior.IsApplyingPlayerClanSync || ReferenceEquals(clan, Clan.PlayerClan);
            if (!allowed)
            {
                var clanId = clan?.StringId ?? "null";
                // An empty detail adds nothing, so the log line has no trailing space.
                var suffix = string.IsNullOrEmpty(detail) ? "" : " " + detail;
                DiagnosticLog2.WriteVerbose($"[KINGDOM] {actionName} clan={clanId}{suffix}");
            }

            return allowed;
        }

        internal static string GetActiveStateName()
        {
            // Returns "null" when there is no state manager or no active state.
            return GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
        }
    }

    /// <summary>
    /// On a client, a ChangeKingdomAction for any clan other than the player's is skipped unless a
    /// sync is being applied; the prefix returns ShouldAllow's result directly.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.ChangeKingdomAction), "ApplyInternal")]
    internal static class SuppressClientChangeKingdomPatch
    {
        private static bool Prefix(Clan clan, Kingdom newKingdom, TaleWorlds.CampaignSystem.Actions.ChangeKingdomAction.ChangeKingdomActionDetail detail)
        {
            var kingdomId = newKingdom?.StringId ?? "none";
            return ClientKingdomActionSuppression.ShouldAllow(clan, "SuppressClientChangeKingdom", $"detail={detail} kingdom={kingdomId}");
        }
    }

    [HarmonyPatch]
    internal static class SuppressClientStartMercenaryServicePatch
    {
        /// <summary>
        /// The method is looked up by the name "ApplyStart" alone, with no parameter types given.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(TaleWorlds.CampaignSystem.Actions.StartMercenaryServiceAction),
                "ApplyStart");
        }

        /// <summary>
        /// Harmony binds clan and kingdom by parameter name; the kingdom is used only in the log
        /// detail.
        /// </summary>
        private static bool Prefix(Clan clan, Kingdom kingdom)
        {
            var kingdomId = kingdom?.StringId ?? "none";
            return ClientKingdomActionSuppression.ShouldAllow(clan, "SuppressClientStartMercenaryService", $"kingdom={kingdomId}");
        }
    }

    [HarmonyPatch]
    internal static class SuppressClientEndMercenaryServicePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(TaleWorlds.CampaignSystem.Actions.EndMercenaryServiceAction),
                "Apply");
        }

        /// <summary>
        /// The result follows the same ShouldAllow rules as the other suppression prefixes; the
        /// details value appears only in the log.
        /// </summary>
        private static bool Prefix(Clan clan, TaleWorlds.CampaignSystem.Actions.EndMercenaryServiceAction.EndMercenaryServiceActionDetails details)
        {
            return ClientKingdomActionSuppression.ShouldAllow(clan, "SuppressClientEndMercenaryService", $"detail={details}");
        }
    }
}
