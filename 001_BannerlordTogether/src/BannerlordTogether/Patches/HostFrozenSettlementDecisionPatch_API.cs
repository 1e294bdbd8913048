/*
 * Host-side Harmony prefixes that stop parties from besieging, joining the besieger camp of,
 * travelling to or entering a settlement that SiegeSyncBehavior reports as host-frozen. Each
 * prefix passes the party, settlement and a source label to a helper that returns true when the
 * action must be blocked, and returns the negation so Harmony skips the original. A helper returns
 * false, letting the original run, on a client, on a null party or settlement, when no
 * SiegeSyncBehavior instance exists, or when the behavior's check says not to block. When it does
 * block, it first hands the party and settlement to the behavior's target invalidation and then
 * writes a throttled log line.
 */
using System;
using HarmonyLib;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Patches
{
    internal static class HostFrozenSettlementDecisionPatchHelpers
    {
        /// <summary>
        /// Shared throttle for every blocked action in this file, keyed by source, party and
        /// settlement.
        /// </summary>
        private static readonly LogThrottle BlockedActionLogGate = new LogThrottle();
        /// <summary>
        /// A given source, party and settlement triple is logged at most once per five seconds,
        /// however often the AI retries it.
        /// </summary>
        private static readonly TimeSpan BlockedActionLogInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Returns true only when the caller must skip the original besiege assignment.
        /// </summary>
        internal static bool TryBlockBesiegeAssignment(
            MobileParty party,
            Settlement settlement,
            string source)
        {
            if (!CoopSession.IsHost || party == null || settlement == null)
                return false;

            SiegeSyncBehavior behavior = SiegeSyncBehavior.Instance;
            if (behavior == null
                || !behavior.ShouldBlockHostFrozenSettlementNewBesiege(party, settlement, out string reason))
            {
                return false;
            }

            // Invalidation runs before the log, so the party's target is handled even when the
            // throttle drops the log line.
            behavior.InvalidateHostFrozenSettlementTarget(party, settlement, source);
            LogBlockedAction(source, party, settlement.StringId, reason);
            return true;
        }

        internal static bool TryBlockBesiegerCampJoin(
            MobileParty party,
            BesiegerCamp camp,
            string source)
        {
            // The settlement comes from the camp's siege event; a null camp, as when a party's
            // camp is cleared, gives a null settlement and is never blocked here.
            Settlement settlement = camp?.SiegeEvent?.BesiegedSettlement;
            if (!CoopSession.IsHost || party == null || settlement == null)
                return false;

            SiegeSyncBehavior behavior = SiegeSyncBehavior.Instance;
            if (behavior == null
                || !behavior.ShouldBlockHostFrozenSettlementBesiegerCampJoin(
                    party,
                    settlement,
                    out string reason))
            {
                return false;
            }

            behavior.InvalidateHostFrozenSettlementTarget(party, settlement, source);
            LogBlockedAction(source, party, settlement.StringId, reason);
            return true;
        }

        /// <summary>
        /// Same rules and result as TryBlockSettlementAccess, which it calls directly.
        /// </summary>
        internal static bool TryBlockSettlementEncounter(
            MobileParty party,
            Settlement settlement,
            string source)
        {
            return TryBlockSettlementAccess(party, settlement, source);
        }

        internal static bool TryBlockSettlementAccess(
            MobileParty party,
            Settlement settlement,
            string source)
        {
            // Unlike the besiege helpers, this one also lets through a party whose current
            // settlement is already the target.
            if (!CoopSession.IsHost || party == null || settlement == null)
                return false;

            // A party already inside the settlement is left alone; only new approaches and
            // entries into a host-frozen settlement are blocked.
            if (ReferenceEquals(party.CurrentSettlement, settlement))
                return false;

            SiegeSyncBehavior behavior = SiegeSyncBehavior.Instance;
            if (behavior == null
                || !behavior.ShouldBlockHostFrozenSettlementEncounter(party, settlement, out string reason))
            {
                return false;
            }

            behavior.InvalidateHostFrozenSettlementTarget(party, settlement, source);
            LogBlockedAction(source, party, settlement.StringId, reason);
            return true;
        }

        private static void LogBlockedAction(
            string source,
            MobileParty party,
            string settlementId,
            string reason)
        {
            // For example, source "A.B", party "p1" and settlement "s1" give the key "A.B|p1|s1";
            // a second block of that triple within five seconds is not logged.
            string key = source + "|" + party.StringId + "|" + settlementId;
            if (!BlockedActionLogGate.TryAcquire(key, DateTime.UtcNow, BlockedActionLogInterval))
                return;

            DiagnosticLog.Info(
                $"[SIEGE] BlockFrozenSettlementAction source={source} " +
                $"settlement={settlementId} party={party.StringId} reason={reason}");
        }
    }

    // Host-only prefix on SetPartyAiAction.GetActionForBesiegingSettlement. By refusing the
    // besiege assignment against a host-frozen settlement up front, the behavior never gets
    // set and the next AI tick recomputes a different target.
    [HarmonyPatch(typeof(SetPartyAiAction), nameof(SetPartyAiAction.GetActionForBesiegingSettlement))]
    internal static class HostBlockSetPartyAiBesiegeFrozenSettlementPatch
    {
        private static bool Prefix(
            MobileParty owner,
            Settlement settlement,
            MobileParty.NavigationType navigationType,
            bool isFromPort)
        {
            // The source label is built with nameof, so it reads
            // "SetPartyAiAction.GetActionForBesiegingSettlement" in the log and the throttle key.
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockBesiegeAssignment(
                owner,
                settlement,
                nameof(SetPartyAiAction) + "." + nameof(
                    SetPartyAiAction.GetActionForBesiegingSettlement));
        }
    }

    // Direct AI/action calls reach this method without necessarily passing through
    // SetPartyAiAction.GetActionForBesiegingSettlement. Invalidate at the target setter entry
    // so vanilla move-to-siege is not applied.
    [HarmonyPatch(typeof(MobileParty), nameof(MobileParty.SetMoveBesiegeSettlement))]
    internal static class HostBlockDirectBesiegeFrozenSettlementPatch
    {
        private static bool Prefix(
            MobileParty __instance,
            Settlement settlement,
            MobileParty.NavigationType navigationType)
        {
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockBesiegeAssignment(
                __instance,
                settlement,
                nameof(MobileParty) + "." + nameof(MobileParty.SetMoveBesiegeSettlement));
        }
    }

    /// <summary>
    /// The property setter is patched by its accessor name, so both assigning and clearing
    /// BesiegerCamp pass through this prefix.
    /// </summary>
    [HarmonyPatch(typeof(MobileParty), "set_BesiegerCamp")]
    internal static class HostBlockBesiegerCampJoinFrozenSettlementPatch
    {
        private static bool Prefix(MobileParty __instance, BesiegerCamp value)
        {
            // A null assignment is skipped when the behavior asks to suppress a besieger camp
            // clear for a merged defender sally-out; the camp then stays set. With no behavior
            // instance the null-coalescing false lets the clear continue.
            if (value == null
                && (SiegeSyncBehavior.Instance?.ShouldSuppressHostMergedDefenderSallyOutBesiegerCampClear(
                        __instance,
                        out _) ?? false))
            {
                return false;
            }

            // A null value that reaches this call yields a null settlement in the helper, so the
            // clear runs as normal.
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockBesiegerCampJoin(
                __instance,
                value,
                nameof(MobileParty) + ".set_" + nameof(MobileParty.BesiegerCamp));
        }
    }

    // Blocks AI visits to a host-frozen settlement.
    [HarmonyPatch(typeof(SetPartyAiAction), nameof(SetPartyAiAction.GetActionForVisitingSettlement))]
    internal static class HostBlockVisitFrozenSettlementPatch
    {
        private static bool Prefix(
            MobileParty owner,
            Settlement settlement,
            MobileParty.NavigationType navigationType,
            bool isFromPort,
            bool isTargetingPort)
        {
            // Blocks an AI visit decision using the same access rule as direct moves and entries.
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockSettlementAccess(
                owner,
                settlement,
                nameof(SetPartyAiAction) + "."
                + nameof(SetPartyAiAction.GetActionForVisitingSettlement));
        }
    }

    // Direct command/order paths like "enter settlement" can call SetMoveGoToSettlement
    // without going through SetPartyAiAction. Only the settlement form is blocked.
    [HarmonyPatch(typeof(MobileParty), nameof(MobileParty.SetMoveGoToSettlement))]
    internal static class HostBlockDirectSettlementVisitFrozenSettlementPatch
    {
        private static bool Prefix(
            MobileParty __instance,
            Settlement settlement,
            MobileParty.NavigationType navigationType,
            bool isTargetingThePort)
        {
            // Blocking here keeps a direct move order from targeting a host-frozen settlement.
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockSettlementAccess(
                __instance,
                settlement,
                nameof(MobileParty) + "." + nameof(MobileParty.SetMoveGoToSettlement));
        }
    }

    // If a party reaches settlement entry without going through the AI/action methods above,
    // the entry itself is blocked for a host-frozen settlement.
    [HarmonyPatch(typeof(EnterSettlementAction), nameof(EnterSettlementAction.ApplyForParty))]
    internal static class HostBlockEnterSettlementFrozenSettlementPatch
    {
        private static bool Prefix(MobileParty mobileParty, Settlement settlement)
        {
            // Last point of entry: a party that got past the earlier checks is still stopped when
            // it actually enters.
            return !HostFrozenSettlementDecisionPatchHelpers.TryBlockSettlementAccess(
                mobileParty,
                settlement,
                nameof(EnterSettlementAction) + "."
                + nameof(EnterSettlementAction.ApplyForParty));
        }
    }
}
