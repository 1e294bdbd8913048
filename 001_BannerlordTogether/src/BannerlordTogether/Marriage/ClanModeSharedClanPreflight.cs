/*
 * Decides whether a player may join the host's shared clan and turns that decision into a result
 * packet. A caller builds a PreflightContext from a plan, the joining player's mode snapshot and
 * three sides. PreflightEvaluator.EvaluatePreflight gathers every blocking reason into a
 * PreflightResult. JoinPacketBuilder.BuildJoinApplyResult then copies that result, its dormant
 * clan snapshot, its cleanup candidates and optional spouse-migration data into a
 * SharedClanJoinApplyResultPacket. The evaluator passes sides to the PreflightResult constructor
 * in a shifted order and the builder shifts them back, so the two must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using TestCommands;

namespace BannerlordTogether.Marriage
{
    internal static class JoinPacketBuilder
    {
        /// <summary>
        /// Spouse-migration fields and the native apply probe are filled in only when the preflight
        /// is clear; otherwise they go out as zero or empty.
        /// </summary>
        internal static BannerlordTogether.Packets.SharedClanJoinApplyResultPacket BuildJoinApplyResult(
            uint requestId,
            PreflightResult result,
            bool requestNativeApplyProbe = false,
            SpouseMigrationResult? spouseMigration = null,
            string spouseTargetClanId = "")
        {
            var dormant = result.DormantClan;
            // A missing spouse result is replaced with an empty one, so the reads below need no
            // null check.
            var spouse = spouseMigration ?? new SpouseMigrationResult(SpouseMigrationOutcome.Empty, LayerKind.Value0, "", JoinReasonCode.None, Array.Empty<string>());
            // Slot fields are crossed against the result's properties because EvaluatePreflight
            // passes them to the constructor shifted. Example: joining Value2 and target Value1
            // give a result with AuthoritySlot Value2, JoiningSlot Value1 and TargetSlot Value1.
            // The packet then reads authority Value1, joining Value2 and target Value1.
            return new BannerlordTogether.Packets.SharedClanJoinApplyResultPacket
            {
                RequestId = requestId,
                Outcome = (byte)result.Outcome,
                AuthoritySlot = (byte)result.TargetSlot,
                JoiningSlot = (byte)result.AuthoritySlot,
                TargetSlot = (byte)result.JoiningSlot,
                NativeApplyProbeRequested = requestNativeApplyProbe && IsJoinPreflightClear(result),
                DormantState = (byte)dormant.SessionMode,
                DormantOwnerSlot = (byte)dormant.Slot,
                ClanId = dormant.HeroName,
                LogicalClanId = dormant.HeroId,
                ClanName = dormant.ClanName,
                ClanInformalName = dormant.ClanStringId,
                ClanBannerCode = dormant.TierText,
                ClanOriginalBannerCode = dormant.ClanNote,
                ClanTier = dormant.Tier,
                ClanRenown = dormant.Renown,
                ClanInfluence = dormant.Influence,
                CultureId = dormant.Culture,
                ClanColor = dormant.Color,
                ClanColor2 = dormant.Color2,
                CurrentStrength = dormant.CurrentStrength,
                BlockingReasonCount = result.BlockingReasons.Count,
                BlockingReasons = result.BlockingReasons.ToArray(),
                CleanupCandidateCount = result.CleanupCandidates.Count,
                CleanupCandidates = result.CleanupCandidates
                    .Select(candidate => new BannerlordTogether.Packets.SharedClanPreflightCleanupCandidatePacket
                    {
                        AssetId = candidate.Text,
                        Kind = (byte)candidate.Scope,
                        ReasonCode = candidate.Code
                    })
                    .ToArray(),
                SpouseMigrationOutcome = result.IsPreflightClear ? (byte)spouse.Outcome : (byte)0,
                SpouseMigrationOwnerSlot = result.IsPreflightClear ? (byte)spouse.Slot : (byte)0,
                SpouseMigrationSpouseHeroId = result.IsPreflightClear ? spouse.SpouseName : "",
                SpouseMigrationTargetClanId = result.IsPreflightClear ? (spouseTargetClanId ?? "") : ""
            };
        }

        /// <summary>
        /// Stricter than IsPreflightClear: any cleanup candidate left on the result also blocks,
        /// even when the outcome is Enabled with no reasons.
        /// </summary>
        internal static bool IsJoinPreflightClear(PreflightResult result)
        {
            return result.IsPreflightClear && result.CleanupCandidates.Count == 0;
        }
    }

    /// <summary>
    /// Carries the plan, the joining player's mode snapshot and three sides into EvaluatePreflight;
    /// extra reasons from cleanup execution default to an empty list.
    /// </summary>
    internal readonly struct PreflightContext
    {
        public PreflightContext(
            PreflightPlan clan,
            PartyInfo mode,
            LayerKind joiningSlot,
            LayerKind targetSlot,
            LayerKind authoritySlot,
            IReadOnlyList<string> cleanupExecutionBlockingReasons = null)
        {
            this.Clan = clan;
            this.Mode = mode;
            this.JoiningSlot = joiningSlot;
            this.TargetSlot = targetSlot;
            this.AuthoritySlot = authoritySlot;
            this.BlockingReasons = cleanupExecutionBlockingReasons ?? Array.Empty<string>();
        }

        public PreflightPlan Clan { get; }
        public PartyInfo Mode { get; }
        public LayerKind JoiningSlot { get; }
        public LayerKind TargetSlot { get; }
        public LayerKind AuthoritySlot { get; }
        public IReadOnlyList<string> BlockingReasons { get; }
    }

    internal readonly struct PreflightResult
    {
        /// <summary>
        /// Null lists are stored as empty, so counts can be read without null checks.
        /// </summary>
        public PreflightResult(JoinApplyOutcome outcome, LayerKind authoritySlot, LayerKind joiningSlot, LayerKind targetSlot, ClanSnapshot dormantClan, IReadOnlyList<MigrationNote> cleanupCandidates, IReadOnlyList<string> blockingReasons)
        {
            this.Outcome = outcome;
            this.AuthoritySlot = authoritySlot;
            this.JoiningSlot = joiningSlot;
            this.TargetSlot = targetSlot;
            this.DormantClan = dormantClan;
            this.CleanupCandidates = cleanupCandidates ?? Array.Empty<MigrationNote>();
            this.BlockingReasons = blockingReasons ?? Array.Empty<string>();
        }

        public JoinApplyOutcome Outcome { get; }
        public LayerKind AuthoritySlot { get; }
        public LayerKind JoiningSlot { get; }
        public LayerKind TargetSlot { get; }
        public ClanSnapshot DormantClan { get; }
        public IReadOnlyList<MigrationNote> CleanupCandidates { get; }
        public IReadOnlyList<string> BlockingReasons { get; }
        /// <summary>
        /// Outcome and reasons are checked separately, so a result built elsewhere as Enabled but
        /// carrying reasons is still not clear.
        /// </summary>
        public bool IsPreflightClear => this.Outcome == JoinApplyOutcome.Enabled && this.BlockingReasons.Count == 0;
    }

    internal static class PreflightEvaluator
    {
        /// <summary>
        /// Every check runs and adds its own reason instead of stopping at the first failure, so
        /// the result lists all problems at once; the outcome is Enabled only when the list stays
        /// empty.
        /// </summary>
        internal static PreflightResult EvaluatePreflight(PreflightContext context)
        {
            var reasons = new List<string>();
            // default is the zero value of the plan's outcome type, the only value that lets the
            // plan pass this check.
            if (context.Clan.Outcome != default)
            {
                reasons.Add("preflight-not-allowed");
            }
            if (context.Clan.BlockingReasons.Count > 0)
            {
                reasons.Add("preflight-has-blockers");
            }
            // Both the caller's authority side and the plan's must be Value1, the host side.
            if (context.AuthoritySlot != LayerKind.Value1 || context.Clan.AuthoritySlot != LayerKind.Value1)
            {
                reasons.Add("host-authority-required");
            }
            if (!context.Clan.NativeLeaders.PreserveLocalNativeLeaders)
            {
                reasons.Add("native-leader-preservation-required");
            }
            if (context.JoiningSlot == LayerKind.Value0)
            {
                reasons.Add("joining-slot-required");
            }
            if (context.TargetSlot != LayerKind.Value1)
            {
                reasons.Add("target-host-slot-required");
            }
            // The mode snapshot must describe the joining player; a snapshot for any other side is
            // rejected.
            if (context.Mode.Side != context.JoiningSlot)
            {
                reasons.Add("joining-identity-slot-mismatch");
            }
            // Cleanup candidates block here and are also copied onto the result, so the packet can
            // list them for explicit execution.
            if (context.Clan.CleanupCandidates.Count > 0)
            {
                reasons.Add("cleanup-candidates-require-explicit-execution");
            }
            foreach (var reason in context.BlockingReasons)
            {
                // Blank or whitespace-only extra reasons are dropped, so they can't block the
                // join.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    reasons.Add(reason);
                }
            }
            // The dormant snapshot is built even when earlier checks fail, so the result always
            // carries it for the packet.
            var dormant = ClanSnapshot.FromPacket(FormKind.Dormant, context.Mode);
            if (!dormant.IsComplete)
            {
                reasons.Add("dormant-clan-identity-baseline-required");
            }

            return new PreflightResult(reasons.Count == 0 ? JoinApplyOutcome.Enabled : JoinApplyOutcome.Disabled, context.JoiningSlot, context.TargetSlot, LayerKind.Value1, dormant, context.Clan.CleanupCandidates, reasons.ToArray());
        }
    }
}
