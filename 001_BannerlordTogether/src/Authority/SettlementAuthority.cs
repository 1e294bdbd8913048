/*
 * Stops a client in an active co-op session from running native settlement enter, leave,
 * interaction and encounter logic for any party other than the player's main party. Four Harmony
 * prefixes at the end of the file run first and skip the native method whenever the matching
 * Require check returns true. Code that must let such a call through opens a scope with
 * BeginSettlementScope or BeginEncounterScope. The scope raises a per-thread depth counter that
 * the Should checks treat as permission. A militia or garrison entering its own home settlement is
 * allowed and logged. Every block bumps one of four process-wide counters and writes a log line
 * throttled per key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Authority;
using BannerlordTogether;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TestCommands;

namespace Authority
{
    internal static class SettlementAuthority
    {
        /// <summary>
        /// ThreadStatic means each thread has its own depth, starting at 0. A scope opened on one
        /// thread does not unblock calls running on another.
        /// </summary>
        [ThreadStatic]
        private static int applyScopeDepth;
        [ThreadStatic]
        private static int encounterScopeDepth;
        /// <summary>
        /// These counters are shared across threads and changed only through Interlocked. Nothing
        /// in this class resets them.
        /// </summary>
        private static long blockedEnterCount;
        private static long blockedLeaveCount;
        private static long blockedEncounterCount;
        private static long blockedInteractionCount;
        private static long allowedResidentEnterCount;
        /// <summary>
        /// Shared by the allowed-resident and blocked loggers, with a 10 s window per key. Resident
        /// keys start with "AllowedResidentHomeSettlementEnter|". Blocked keys start with the
        /// action name, so the two kinds never collide.
        /// </summary>
        private static readonly Dictionary<string, DateTime> logThrottle = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly TimeSpan logThrottleInterval = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// Dispose the result, for example with a using block, so the depth drops again. Until
        /// then, ShouldBlockApply allows every party on this thread.
        /// </summary>
        internal static IDisposable BeginSettlementScope(string scope)
        {
            return new AuthorityScope(scope, true);
        }

        /// <summary>
        /// The encounter depth is read by ShouldBlockEncounter, which serves both the encounter
        /// check and the interaction check. One encounter scope therefore permits both.
        /// </summary>
        internal static IDisposable BeginEncounterScope(string scope)
        {
            return new AuthorityScope(scope, false);
        }

        /// <summary>
        /// Semicolon-separated counts in invariant culture. The string is appended to every log
        /// line this class writes.
        /// </summary>
        internal static string DescribeCounters()
        {
            return "blockedEnter="
                + Interlocked.Read(ref blockedEnterCount).ToString(CultureInfo.InvariantCulture)
                + ";blockedLeave="
                + Interlocked.Read(ref blockedLeaveCount).ToString(CultureInfo.InvariantCulture)
                + ";blockedEncounter="
                + Interlocked.Read(ref blockedEncounterCount).ToString(CultureInfo.InvariantCulture)
                + ";blockedInteraction="
                + Interlocked.Read(ref blockedInteractionCount).ToString(CultureInfo.InvariantCulture)
                + ";allowedResidentEnter="
                + Interlocked.Read(ref allowedResidentEnterCount).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The sum of the four blocked counters. Allowed resident entries are not included.
        /// </summary>
        internal static long TotalBlockedCount()
        {
            return Interlocked.Read(ref blockedEnterCount)
                + Interlocked.Read(ref blockedLeaveCount)
                + Interlocked.Read(ref blockedEncounterCount)
                + Interlocked.Read(ref blockedInteractionCount);
        }

        /// <summary>
        /// Returns true when the caller should skip the native apply. The enter and leave prefixes
        /// negate this value.
        /// </summary>
        internal static bool RequireHostApply(MobileParty party, Settlement settlement, string action)
        {
            if (!ShouldBlockApply(party, settlement, action))
                return false;
            RecordBlockedMutation(action, party, settlement, "host-authoritative-settlement-apply-required");
            return true;
        }

        /// <summary>
        /// Shares its predicate with RequireInteractionAuthority. The two differ only in the reason
        /// text, and the counter is chosen from the action name inside RecordBlockedMutation.
        /// </summary>
        internal static bool RequireEncounterAuthority(MobileParty party, Settlement settlement, string action)
        {
            if (!ShouldBlockEncounter(party, settlement))
                return false;
            RecordBlockedMutation(action, party, settlement, "host-authoritative-settlement-encounter-required");
            return true;
        }

        internal static bool RequireInteractionAuthority(MobileParty party, Settlement settlement, string action)
        {
            if (!ShouldBlockEncounter(party, settlement))
                return false;
            RecordBlockedMutation(action, party, settlement, "host-authoritative-settlement-interaction-required");
            return true;
        }

        /// <summary>
        /// Checks run in order: a non-client session or the main party allows the call, an open
        /// apply scope allows it, and a resident home enter allows it and logs it. Anything else is
        /// blocked. Example: on a client, a garrison party with no current settlement and no map
        /// event entering its own castle through EnterSettlementAction is allowed.
        /// </summary>
        internal static bool ShouldBlockApply(MobileParty party, Settlement settlement, string action)
        {
            if (!IsClientNonMainParty(party))
                return false;

            if (applyScopeDepth > 0)
                return false;

            if (IsResidentHomeEnter(party, settlement, action))
            {
                LogAllowedResidentEnter(party, settlement);
                return false;
            }

            return true;
        }

        internal static bool ShouldBlockEncounter(MobileParty party, Settlement settlement)
        {
            if (!IsClientNonMainParty(party))
                return false;

            // Encounters are allowed inside an encounter scope, or when the siege sync behaviour
            // approves promoting a client defender encounter for this settlement and party.
            if (encounterScopeDepth > 0)
                return false;

            var siegeSync = SiegeSyncBehavior.Instance;
            if (siegeSync != null &&
                siegeSync.ShouldAllowClientDefenderEncounterPromotion(settlement, party))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only actions whose name contains "EnterSettlement" (case-insensitive) qualify, so a
        /// leave is never allowed this way. The party must be unattached, outside any map event,
        /// and not a ghost party.
        /// </summary>
        private static bool IsResidentHomeEnter(MobileParty party, Settlement settlement, string action)
        {
            if (party == null || settlement == null)
                return false;
            if (action.IndexOf("EnterSettlement", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (party.CurrentSettlement != null)
                return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;

            Settlement residentHome = GetResidentHomeSettlement(party);
            return residentHome != null
                && string.Equals(residentHome.StringId, settlement.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only militia and garrison components report a home settlement. Any other component
        /// returns null, so lord parties and caravans never pass the resident check.
        /// </summary>
        private static Settlement GetResidentHomeSettlement(MobileParty party)
        {
            MilitiaPartyComponent militia = party.PartyComponent as MilitiaPartyComponent;
            if (militia != null)
                return militia.Settlement;

            GarrisonPartyComponent garrison = party.PartyComponent as GarrisonPartyComponent;
            if (garrison != null)
                return garrison.Settlement;

            return null;
        }

        private static void LogAllowedResidentEnter(MobileParty party, Settlement settlement)
        {
            // The counter rises on every allowed entry, even when the log line below is
            // suppressed.
            Interlocked.Increment(ref allowedResidentEnterCount);
            string partyId = party.StringId ?? "unknown";
            string stateKey = "AllowedResidentHomeSettlementEnter|"
                + partyId + "|" + settlement.StringId;
            DateTime now = DateTime.UtcNow;
            lock (logThrottle)
            {
                if (logThrottle.TryGetValue(stateKey, out DateTime next) && now < next)
                    return;
                logThrottle[stateKey] = now.Add(logThrottleInterval);
            }

            Diagnostics.DiagnosticLog2.WriteLine(
                "[CLIENT SETTLEMENT AUTH] AllowedResidentSettlementAttach reason=resident-home-native-enter party="
                + partyId
                + " component="
                + (party.PartyComponent?.GetType().Name ?? "none")
                + " currentSettlement="
                + (party.CurrentSettlement?.StringId ?? "none")
                + " settlement="
                + settlement.StringId
                + " default="
                + party.DefaultBehavior
                + " short="
                + party.ShortTermBehavior
                + " mapEvent="
                + (party.MapEvent?.EventType.ToString() ?? "none")
                + " mapEventSide="
                + (party.Party?.MapEventSide != null ? "1" : "0")
                + " diagnostics="
                + DescribeCounters());
        }

        private static bool IsClientNonMainParty(MobileParty party)
        {
            // Null parties, hosts and inactive sessions all return false, which means every guard
            // in this class allows the call.
            if (!CoopSession.IsClient || !CoopSession.IsActive || party == null)
                return false;
            // Tests both the MainParty reference and the IsMainParty flag.
            if (party == MobileParty.MainParty || party.IsMainParty)
                return false;
            return true;
        }

        private static void RecordBlockedMutation(string action, MobileParty party, Settlement settlement, string reason)
        {
            // The counter is picked by the first substring match in this order: EnterSettlement,
            // LeaveSettlement, OnPartyInteraction, and anything else counts as an encounter.
            // "EncounterManager.StartSettlementEncounter" matches none of the first three, so it
            // lands in blockedEncounterCount. Counting happens before throttling, so counts stay
            // exact while logs are suppressed.
            if (action.IndexOf("EnterSettlement", StringComparison.OrdinalIgnoreCase) >= 0)
                Interlocked.Increment(ref blockedEnterCount);
            else if (action.IndexOf("LeaveSettlement", StringComparison.OrdinalIgnoreCase) >= 0)
                Interlocked.Increment(ref blockedLeaveCount);
            else if (action.IndexOf("OnPartyInteraction", StringComparison.OrdinalIgnoreCase) >= 0)
                Interlocked.Increment(ref blockedInteractionCount);
            else
                Interlocked.Increment(ref blockedEncounterCount);

            // The party is non-null here, because IsClientNonMainParty rejects null before any
            // block is recorded.
            string partyId = party.StringId ?? "unknown";
            // Falls back to the party's current settlement, then to "none". The leave prefix
            // passes CurrentSettlement, which can itself be null.
            string settlementId = settlement?.StringId
                ?? party.CurrentSettlement?.StringId
                ?? "none";
            string stateKey = action + "|" + partyId + "|" + settlementId;
            DateTime now = DateTime.UtcNow;
            lock (logThrottle)
            {
                if (logThrottle.TryGetValue(stateKey, out DateTime next) && now < next)
                    return;
                logThrottle[stateKey] = now.Add(logThrottleInterval);
            }

            Diagnostics.DiagnosticLog2.WriteLine(
                "[CLIENT SETTLEMENT AUTH] BlockedNativeSettlementMutation action="
                + action
                + " reason="
                + reason
                + " party="
                + partyId
                + " leader="
                + (party.LeaderHero?.StringId ?? "none")
                + " component="
                + (party.PartyComponent?.GetType().Name ?? "none")
                + " ownerSlot="
                + DescribeOwnerSlot(party)
                + " currentSettlement="
                + (party.CurrentSettlement?.StringId ?? "none")
                + " targetSettlement="
                + (party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? "none")
                + " settlement="
                + settlementId
                + " default="
                + party.DefaultBehavior
                + " short="
                + party.ShortTermBehavior
                + " mapEvent="
                + (party.MapEvent?.EventType.ToString() ?? "none")
                + " mapEventSide="
                + (party.Party?.MapEventSide != null ? "1" : "0")
                + " diagnostics="
                + DescribeCounters());
        }

        /// <summary>
        /// Formats as "kind:authority" when the party is registered and its registry entry is
        /// found. Otherwise returns "none".
        /// </summary>
        private static string DescribeOwnerSlot(MobileParty party)
        {
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out ulong worldKey, out WorldPartyKind kind)
                && WorldPartyRegistry.TryGetEntry(worldKey, out WorldPartyRegistry.RegistryEntry entry))
            {
                return kind + ":" + entry.Authority;
            }

            return "none";
        }

        /// <summary>
        /// Dispose runs at most once and floors the depth at 0, so extra disposals cannot push it
        /// negative. Dispose decrements the depth of the thread that calls it, so it should run on
        /// the thread that created the scope.
        /// </summary>
        private sealed class AuthorityScope : IDisposable
        {
            private readonly bool isApplyScope;
            private bool disposed;

            public AuthorityScope(string scope, bool applyScope)
            {
                this.isApplyScope = applyScope;
                if (applyScope)
                    applyScopeDepth++;
                else
                    encounterScopeDepth++;
            }

            public void Dispose()
            {
                if (disposed)
                    return;
                disposed = true;
                if (isApplyScope)
                    applyScopeDepth = Math.Max(0, applyScopeDepth - 1);
                else
                    encounterScopeDepth = Math.Max(0, encounterScopeDepth - 1);
            }
        }
    }
}

namespace BannerlordTogether
{
    /// <summary>
    /// A Harmony prefix that returns false skips the native ApplyForParty. Priority.First places
    /// this prefix ahead of other prefixes on the same method.
    /// </summary>
    [HarmonyPatch(typeof(EnterSettlementAction), "ApplyForParty")]
    internal static class ClientSettlementAuthorityEnterPatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(MobileParty mobileParty, Settlement settlement)
        {
            return !SettlementAuthority.RequireHostApply(mobileParty, settlement, "EnterSettlementAction.ApplyForParty");
        }
    }

    [HarmonyPatch(typeof(LeaveSettlementAction), "ApplyForParty")]
    internal static class ClientSettlementAuthorityLeavePatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(MobileParty mobileParty)
        {
            // For a leave, the settlement is the party's current one, which may be null.
            return !SettlementAuthority.RequireHostApply(mobileParty, mobileParty?.CurrentSettlement, "LeaveSettlementAction.ApplyForParty");
        }
    }

    [HarmonyPatch(typeof(Settlement), "OnPartyInteraction")]
    internal static class ClientSettlementAuthorityInteractionPatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(Settlement __instance, MobileParty engagingParty)
        {
            // The engaging party is the one checked, and the settlement instance is the target.
            return !SettlementAuthority.RequireInteractionAuthority(engagingParty, __instance, "Settlement.OnPartyInteraction");
        }
    }

    [HarmonyPatch(typeof(EncounterManager), "StartSettlementEncounter")]
    internal static class ClientSettlementAuthorityEncounterPatch
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(MobileParty attackerParty, Settlement settlement)
        {
            return !SettlementAuthority.RequireEncounterAuthority(attackerParty, settlement, "EncounterManager.StartSettlementEncounter");
        }
    }
}
