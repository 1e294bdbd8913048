/*
 * Lets client code mark, for the duration of a call, that a war or peace change was started by the
 * local player, so that IsWarAuthorized and IsPeaceAuthorized can report whether such a scope is
 * open. On clients, Harmony prefixes on native kingdom decisions, peace-offer acceptance and war
 * declarations open a scope and pass its handle through __state. Both Postfix and Finalizer then
 * close it. ClientDiplomacyIntentScope wraps ClientDiplomacyIntentState and adds diagnostic
 * logging. The state keeps separate last-in-first-out stacks of source labels for war and peace.
 * The final patch asks the siege sync behavior to promote a client's local siege encounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Forwards every query and scope to ClientDiplomacyIntentState. The faction arguments are used
    /// only for the log line written when a scope begins.
    /// </summary>
    internal static class ClientDiplomacyIntentScope
    {
        internal static bool HasWarIntentScope => ClientDiplomacyIntentState.HasWarIntentScope;

        internal static bool HasPeaceIntentScope => ClientDiplomacyIntentState.HasPeaceIntentScope;

        internal static bool HasAnyIntentScope => ClientDiplomacyIntentState.HasAnyIntentScope;

        internal static string CurrentWarSource => ClientDiplomacyIntentState.CurrentWarSource;

        internal static string CurrentPeaceSource => ClientDiplomacyIntentState.CurrentPeaceSource;

        /// <summary>
        /// The scope is pushed before logging, so it is already open when the log line is written.
        /// The caller owns the returned handle and must dispose it to pop the scope.
        /// </summary>
        internal static IDisposable BeginAuthorizedWar(string source, IFaction faction1, IFaction faction2)
        {
            IDisposable state = ClientDiplomacyIntentState.BeginAuthorizedWar(source);
            LogScopeBegin("War", source, faction1, faction2);
            return state;
        }

        internal static IDisposable BeginAuthorizedPeace(string source, IFaction faction1, IFaction faction2)
        {
            IDisposable state = ClientDiplomacyIntentState.BeginAuthorizedPeace(source);
            LogScopeBegin("Peace", source, faction1, faction2);
            return state;
        }

        /// <summary>
        /// The using block pops the scope even if action throws, so a failed call leaves no war
        /// authority open.
        /// </summary>
        internal static void RunAuthorizedWar(Action action, string source, IFaction faction1, IFaction faction2)
        {
            using (BeginAuthorizedWar(source, faction1, faction2))
            {
                action();
            }
        }

        internal static void RunAuthorizedWar(Action action, string source)
        {
            RunAuthorizedWar(action, source, null, null);
        }

        internal static void RunAuthorizedPeace(Action action, string source, IFaction faction1, IFaction faction2)
        {
            using (BeginAuthorizedPeace(source, faction1, faction2))
            {
                action();
            }
        }

        internal static void RunAuthorizedPeace(Action action, string source)
        {
            RunAuthorizedPeace(action, source, null, null);
        }

        internal static bool IsWarAuthorized(IFaction faction1, IFaction faction2, out string reason)
        {
            // Scope factions enrich diagnostics today. They are part of the authorization grammar so
            // future targeted scopes can validate the exact dyad without changing all call sites.
            return ClientDiplomacyIntentState.IsWarAuthorized(out reason);
        }

        internal static bool IsWarAuthorized(out string reason)
        {
            return IsWarAuthorized(null, null, out reason);
        }

        /// <summary>
        /// As with the war check, the factions are ignored and the answer depends only on the peace
        /// stack.
        /// </summary>
        internal static bool IsPeaceAuthorized(IFaction faction1, IFaction faction2, out string reason)
        {
            return ClientDiplomacyIntentState.IsPeaceAuthorized(out reason);
        }

        internal static bool IsPeaceAuthorized(out string reason)
        {
            return IsPeaceAuthorized(null, null, out reason);
        }

        internal static void ResetForTests()
        {
            ClientDiplomacyIntentState.ResetForTests();
        }

        /// <summary>
        /// Logs only on clients, and not while KingdomSyncBehavior is applying a sync, so changes
        /// replayed from the host do not write authorization lines.
        /// </summary>
        private static void LogScopeBegin(string kind, string source, IFaction faction1, IFaction faction2)
        {
            if (!CoopSession.IsClient || KingdomSyncBehavior.IsApplyingSync)
            {
                return;
            }

            string safeSource = string.IsNullOrWhiteSpace(source) ? "unspecified" : source;
            DiagnosticLog2.Log(
                $"[KINGDOM] AuthorizeClient{kind} source={safeSource} " +
                $"f1={faction1?.StringId ?? "null"} f2={faction2?.StringId ?? "null"}");
        }
    }

    /// <summary>
    /// Opens a war scope only on a client, and only when the decision's proposer is the player
    /// clan. Decisions proposed by other clans get no scope and leave __state null.
    /// </summary>
    [HarmonyPatch(typeof(DeclareWarDecision), "ApplyChosenOutcome")]
    internal static class AuthorizePlayerWarDecisionOutcomePatch
    {
        private static void Prefix(DeclareWarDecision __instance, out IDisposable __state)
        {
            __state = null;
            if (!CoopSession.IsClient
                || !ReferenceEquals(__instance?.ProposerClan, Clan.PlayerClan))
            {
                return;
            }

            // A player clan without a kingdom is logged as the proposing faction itself.
            IFaction proposerFaction = Clan.PlayerClan.Kingdom ?? (IFaction)Clan.PlayerClan;
            __state = ClientDiplomacyIntentScope.BeginAuthorizedWar(
                "player-kingdom-decision",
                proposerFaction,
                __instance.FactionToDeclareWarOn);
        }

        /// <summary>
        /// Postfix runs only when ApplyChosenOutcome returns normally. Finalizer runs in every
        /// case, so on success the handle is disposed twice. The second Dispose does nothing
        /// because ScopeHandle clears its stack reference the first time.
        /// </summary>
        private static void Postfix(IDisposable __state)
        {
            __state?.Dispose();
        }

        /// <summary>
        /// Returning the incoming exception rethrows it unchanged after the scope is popped. When
        /// there was no exception, it returns null.
        /// </summary>
        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MakePeaceKingdomDecision), "ApplyChosenOutcome")]
    internal static class AuthorizePlayerPeaceDecisionOutcomePatch
    {
        private static void Prefix(MakePeaceKingdomDecision __instance, out IDisposable __state)
        {
            __state = null;
            if (!CoopSession.IsClient
                || !ReferenceEquals(__instance?.ProposerClan, Clan.PlayerClan))
            {
                return;
            }

            IFaction proposerFaction = Clan.PlayerClan.Kingdom ?? (IFaction)Clan.PlayerClan;
            __state = ClientDiplomacyIntentScope.BeginAuthorizedPeace(
                "player-kingdom-decision",
                proposerFaction,
                __instance.FactionToMakePeaceWith);
        }

        private static void Postfix(IDisposable __state)
        {
            __state?.Dispose();
        }

        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PeaceOfferCampaignBehavior), "AcceptPeaceOffer")]
    internal static class AuthorizePlayerPeaceOfferAcceptPatch
    {
        /// <summary>
        /// The four-underscore parameter is Harmony's injection of the behavior's private
        /// _opponentFaction field. The main hero's map faction is logged as the other side.
        /// </summary>
        private static void Prefix(IFaction ____opponentFaction, out IDisposable __state)
        {
            __state = null;
            if (!CoopSession.IsClient)
            {
                return;
            }

            __state = ClientDiplomacyIntentScope.BeginAuthorizedPeace(
                "player-peace-offer-accept",
                Hero.MainHero.MapFaction,
                ____opponentFaction);
        }

        private static void Postfix(IDisposable __state)
        {
            __state?.Dispose();
        }

        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DeclareWarAction), "ApplyByPlayerHostility")]
    internal static class AuthorizePlayerHostilityWarPatch
    {
        /// <summary>
        /// Every client call to ApplyByPlayerHostility is authorized, whichever factions are
        /// passed.
        /// </summary>
        private static void Prefix(IFaction faction1, IFaction faction2, out IDisposable __state)
        {
            __state = null;
            if (!CoopSession.IsClient)
            {
                return;
            }

            __state = ClientDiplomacyIntentScope.BeginAuthorizedWar(
                "player-hostility",
                faction1,
                faction2);
        }

        private static void Postfix(IDisposable __state)
        {
            __state?.Dispose();
        }

        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DeclareWarAction), "ApplyByCrimeRatingChange")]
    internal static class AuthorizePlayerCrimeWarPatch
    {
        private static void Prefix(IFaction faction1, IFaction faction2, out IDisposable __state)
        {
            __state = null;
            if (!CoopSession.IsClient)
            {
                return;
            }

            // Unlike the hostility patch, only crime wars that involve the main hero's map faction
            // get a scope. For example, a crime-rating war between two other kingdoms leaves
            // __state null, and IsWarAuthorized then reports no scope.
            IFaction playerFaction = Hero.MainHero.MapFaction;
            if (playerFaction == null || (faction1 != playerFaction && faction2 != playerFaction))
            {
                return;
            }

            __state = ClientDiplomacyIntentScope.BeginAuthorizedWar(
                "player-crime-rating",
                faction1,
                faction2);
        }

        private static void Postfix(IDisposable __state)
        {
            __state?.Dispose();
        }

        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    internal static class ClientDiplomacyIntentState
    {
        // Client authorities are intentionally independent. Interleaved material flow, retries,
        // delayed disposal, or a logically inconsistent callback with one side's scope must not pop
        // or mark authority from the other side.
        private static readonly Stack<string> _warSources = new Stack<string>();
        /// <summary>
        /// Each stack entry is one open scope, and Peek gives the most recently opened source.
        /// </summary>
        private static readonly Stack<string> _peaceSources = new Stack<string>();

        internal static bool HasWarIntentScope => _warSources.Count > 0;

        internal static bool HasPeaceIntentScope => _peaceSources.Count > 0;

        internal static bool HasAnyIntentScope => HasWarIntentScope || HasPeaceIntentScope;

        /// <summary>
        /// An empty stack reports the literal "none" instead of throwing from Peek.
        /// </summary>
        internal static string CurrentWarSource => HasWarIntentScope ? _warSources.Peek() : "none";

        internal static string CurrentPeaceSource => HasPeaceIntentScope ? _peaceSources.Peek() : "none";

        internal static IDisposable BeginAuthorizedWar(string source)
        {
            return BeginScope(_warSources, source);
        }

        internal static IDisposable BeginAuthorizedPeace(string source)
        {
            return BeginScope(_peaceSources, source);
        }

        internal static void RunAuthorizedWar(Action action, string source)
        {
            using (BeginAuthorizedWar(source))
            {
                action();
            }
        }

        internal static void RunAuthorizedPeace(Action action, string source)
        {
            using (BeginAuthorizedPeace(source))
            {
                action();
            }
        }

        /// <summary>
        /// On success, reason is the innermost war source. On failure, it tells the two cases
        /// apart. For example, with only a "player-peace-offer-accept" peace scope open, the war
        /// check returns false with "other-intent-active". With no scopes at all, it returns
        /// "no-authorized-scope".
        /// </summary>
        internal static bool IsWarAuthorized(out string reason)
        {
            if (HasWarIntentScope)
            {
                reason = CurrentWarSource;
                return true;
            }

            reason = HasAnyIntentScope
                ? "other-intent-active"
                : "no-authorized-scope";
            return false;
        }

        internal static bool IsPeaceAuthorized(out string reason)
        {
            if (HasPeaceIntentScope)
            {
                reason = CurrentPeaceSource;
                return true;
            }

            reason = HasAnyIntentScope
                ? "other-intent-active"
                : "no-authorized-scope";
            return false;
        }

        /// <summary>
        /// Clears both stacks. Handles already issued stay bound to their stack, and their Count
        /// guard keeps a later Dispose from popping an empty stack.
        /// </summary>
        internal static void ResetForTests()
        {
            _warSources.Clear();
            _peaceSources.Clear();
        }

        /// <summary>
        /// A blank or null source is stored as "unspecified", so Peek never returns an empty label.
        /// </summary>
        private static IDisposable BeginScope(Stack<string> sources, string source)
        {
            string safeSource = string.IsNullOrWhiteSpace(source) ? "unspecified" : source;
            sources.Push(safeSource);
            return new ScopeHandle(sources);
        }

        /// <summary>
        /// Dispose pops whatever is on top, not necessarily the entry this handle pushed. Nested
        /// scopes on one stack should therefore be disposed in reverse order to keep the reported
        /// source right. For example, after pushing war A and then war B, disposing A first pops B
        /// and leaves A as the current source.
        /// </summary>
        private sealed class ScopeHandle : IDisposable
        {
            private Stack<string> _sources;

            public ScopeHandle(Stack<string> sources)
            {
                _sources = sources;
            }

            public void Dispose()
            {
                if (_sources == null)
                {
                    return;
                }

                // Guards against popping an empty stack, for example after ResetForTests.
                if (_sources.Count > 0)
                {
                    _sources.Pop();
                }

                // Clearing the reference makes every later Dispose return early, so each handle
                // pops at most once.
                _sources = null;
            }
        }
    }

    /// <summary>
    /// Settlement encounters are local prerequisites for native sieges on both host and client.
    /// If the host's semantic request promoted first and the local encounter intention lost its
    /// consumption race, never let the client start a native battle solely from that local
    /// encounter. By this prefix, any promotion already triggered by StartAttack has consumed
    /// the matching intention and this guard is a no-op.
    /// </summary>
    [HarmonyPatch(typeof(EncounterManager), "StartSettlementEncounter")]
    internal static class PromoteClientEncounterSiegePatch
    {
        /// <summary>
        /// The prefix returns void, so the native encounter always proceeds. This method only
        /// decides whether to attempt a promotion first.
        /// </summary>
        private static void Prefix(MobileParty attackerParty, Settlement settlement)
        {
            if (!CoopSession.IsClient || settlement == null || attackerParty == null)
            {
                return;
            }

            // When SettlementAuthority blocks the encounter, no promotion is attempted, which
            // keeps a blocked encounter from being turned into a siege.
            if (SettlementAuthority.ShouldBlockEncounter(attackerParty, settlement))
            {
                return;
            }

            SiegeSyncBehavior.Instance?.TryPromoteClientEncounterLocalSiege(
                settlement,
                attackerParty,
                "start-settlement-encounter");
        }
    }
}
