/*
 * Turns a marriage preflight result into an apply plan, and writes romance-level changes into the
 * live campaign for courtship dialog steps. MarriageApplyPlanner.PlanApply reads a
 * MarriageCompletionState and returns a MarriageApplyOutcome. That outcome holds a flag mask of
 * reconciliation or audit steps, derived either from fixed rules or from substrings of the blocker
 * strings. RomanceStateApplier maps three courtship context strings to RomanceLevelEnum values and
 * back. It resolves both heroes, calls ChangeRomanticStateAction.Apply through the co-op main
 * queue when one exists, reads the level back to check it, and stamps the result onto a
 * MarriageActionResultPacket. The static applyDepth counter is shared state that IsApplying
 * exposes while an apply is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// The plan produced by MarriageApplyPlanner. Flags name the steps the apply would need, and
    /// Blockers says why it cannot go ahead yet.
    /// </summary>
    internal readonly struct MarriageApplyOutcome
    {
        private readonly bool _canApply;
        private readonly string _message;
        private readonly MarriageApplyFlags _flags;
        private readonly IReadOnlyList<string> _blockers;

        /// <summary>
        /// Parameter names differ from the accessors: isSafeForProductionApply backs CanApply and
        /// outcome backs Message. Null inputs become an empty string and an empty list.
        /// </summary>
        public MarriageApplyOutcome(
            bool isSafeForProductionApply,
            string outcome,
            MarriageApplyFlags mandatoryGateMask,
            IReadOnlyList<string> blockingReasons)
        {
            _canApply = isSafeForProductionApply;
            _message = outcome ?? "";
            _flags = mandatoryGateMask;
            _blockers = blockingReasons ?? Array.Empty<string>();
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool CanApply() { return _canApply; }
        [System.Runtime.CompilerServices.SpecialName]
        public string Message() { return _message; }
        [System.Runtime.CompilerServices.SpecialName]
        public MarriageApplyFlags Flags() { return _flags; }
        [System.Runtime.CompilerServices.SpecialName]
        public IReadOnlyList<string> Blockers() { return _blockers; }

        /// <summary>
        /// CanApply can be true while Blockers is non-empty. This happens in PlanApply when
        /// production apply is not ready, so IsClean is the stricter check.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsClean() { return CanApply() && Blockers().Count == 0; }
    }

    internal static class MarriageApplyPlanner
    {
        internal const string DisabledApplyReason = "production-native-marriage-apply-disabled";

        /// <summary>
        /// There are two paths. A preflight that reports IsApplied gets a fixed set of
        /// reconciliation flags. One that does not gets its cleanup blockers copied across and
        /// flags inferred from their text.
        /// </summary>
        internal static MarriageApplyOutcome PlanApply(MarriageCompletionState preflight, bool productionApplyReady)
        {
            var blockingReasons = new List<string>();
            var mandatoryGateMask = MarriageApplyFlags.None;
            // These four flags are always required on the applied path.
            if (preflight.IsApplied())
            {
                mandatoryGateMask |= MarriageApplyFlags.SpouseAssignmentReconciliation
                    | MarriageApplyFlags.RelationReconciliation
                    | MarriageApplyFlags.NativeCourtshipCleanup
                    | MarriageApplyFlags.NativeSelfMirrorSnapshot;
                // ClanAfterReconciliation is added on the applied path only when the preflight is
                // host side or has romance captured. On the other path it can only come from
                // blocker text.
                if (preflight.IsHostSide() || preflight.IsRomanceCaptured())
                {
                    mandatoryGateMask |= MarriageApplyFlags.ClanAfterReconciliation;
                }

                // When production apply is not ready, the outcome keeps CanApply true but carries
                // DisabledApplyReason, so IsClean returns false.
                if (!productionApplyReady)
                {
                    blockingReasons.Add(DisabledApplyReason);
                }
            }
            else
            {
                blockingReasons.AddRange(preflight.CleanupBlockers());
                mandatoryGateMask |= BuildFlags(preflight.CleanupBlockers());
            }

            // CanApply mirrors preflight.IsApplied(), and Message carries the clan-after-marriage
            // id, not a human-readable message.
            return new MarriageApplyOutcome(
                preflight.IsApplied(),
                preflight.ClanAfterMarriageId(),
                mandatoryGateMask,
                blockingReasons.ToArray());
        }

        /// <summary>
        /// Infers flags by ordinal substring search over the reason text, and one reason can set
        /// several flags. For example, "native-proposer-governor-clan-change-unsafe" sets both
        /// GovernorCleanupAudit and ClanAfterReconciliation, and
        /// "native-proposer-player-hero-unsupported" sets PlayerHeroAssignmentReconciliation.
        /// Reasons that match no substring, such as "native-couple-unsuitable", add nothing.
        /// </summary>
        private static MarriageApplyFlags BuildFlags(IReadOnlyList<string> blockingReasons)
        {
            var mask = MarriageApplyFlags.None;
            if (blockingReasons.Any(reason => reason.IndexOf(
                    "player",
                    StringComparison.Ordinal) >= 0))
            {
                mask |= MarriageApplyFlags.PlayerHeroAssignmentReconciliation;
            }

            // Three different substrings lead to the same ClanAfterReconciliation flag.
            if (blockingReasons.Any(reason =>
                    reason.IndexOf("clan-change", StringComparison.Ordinal) >= 0
                    || reason.IndexOf("clan-after", StringComparison.Ordinal) >= 0
                    || reason.IndexOf("synthetic-remote-clan", StringComparison.Ordinal) >= 0))
            {
                mask |= MarriageApplyFlags.ClanAfterReconciliation;
            }

            if (blockingReasons.Any(reason => reason.IndexOf(
                    "governor",
                    StringComparison.Ordinal) >= 0))
            {
                mask |= MarriageApplyFlags.GovernorCleanupAudit;
            }

            if (blockingReasons.Any(reason => reason.IndexOf(
                    "party",
                    StringComparison.Ordinal) >= 0))
            {
                mask |= MarriageApplyFlags.PartyAndArmyCleanupAudit;
            }

            if (blockingReasons.Any(reason => reason.IndexOf(
                    "prisoner",
                    StringComparison.Ordinal) >= 0))
            {
                mask |= MarriageApplyFlags.PrisonerCleanupAudit;
            }

            return mask;
        }
    }

    /// <summary>
    /// Writes and mirrors courtship romance levels. Only the three levels with a matching dialog
    /// context string are supported, and TryGetDialogId and TryGetLevel are exact inverses over
    /// that set.
    /// </summary>
    internal static class RomanceStateApplier
    {
        private const string CourtshipStartContext = "dialog-courtship-start";
        private const string CourtshipStage1SuccessContext = "dialog-courtship-stage-1-success";
        private const string CourtshipStage2SuccessContext = "dialog-courtship-stage-2-success";
        /// <summary>
        /// Nesting depth of ApplyRomanticState. It is raised before the native call and lowered in
        /// a finally, so IsApplying stays true for the whole call, including while waiting on the
        /// main queue, and drops back even if Apply throws.
        /// </summary>
        private static int applyDepth;

        [System.Runtime.CompilerServices.SpecialName]
        internal static bool IsApplying()
        {
            return applyDepth > 0;
        }

        /// <summary>
        /// Returns false with an empty id for every level except the three courtship levels.
        /// MirrorRomanceResult uses this to reject levels it cannot mirror.
        /// </summary>
        internal static bool TryGetDialogId(
            TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum level,
            out string action)
        {
            switch (level)
            {
                case TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CourtshipStarted:
                    action = CourtshipStartContext;
                    return true;
                case TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CoupleDecidedThatTheyAreCompatible:
                    action = CourtshipStage1SuccessContext;
                    return true;
                case TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CoupleAgreedOnMarriage:
                    action = CourtshipStage2SuccessContext;
                    return true;
                default:
                    action = "";
                    return false;
            }
        }

        /// <summary>
        /// A romance write needs all of the following: a ready decision, no native-apply request, a
        /// context that maps to a level, and an action of StartCourtship or RequestBetrothal.
        /// MarriageAction2.Apply never qualifies.
        /// </summary>
        internal static bool CanApplyRomance(MarriageActionDecision result)
        {
            return result.IsReady()
                   && !result.NativeApplyRequested()
                   && TryGetLevel(result.Context(), out _)
                   && (result.ActionKind() == MarriageAction2.StartCourtship || result.ActionKind() == MarriageAction2.RequestBetrothal);
        }

        /// <summary>
        /// Maps the context to a level, resolves the heroes, applies the level, then reads it back.
        /// The packet returned from every branch has its romance fields stamped, and outcome
        /// explains the branch. For example, "dialog-courtship-stage-1-success" maps to
        /// CoupleDecidedThatTheyAreCompatible; if GetRomanticLevel then returns that level, outcome
        /// is "applied" and both flags are true.
        /// </summary>
        internal static BannerlordTogether.Packets.MarriageActionResultPacket ApplyRomanceRequest(
            BannerlordTogether.Packets.MarriageActionResultPacket packet,
            string romanceActionId,
            LayerKind authoritySlot,
            out string outcome)
        {
            if (!TryGetLevel(romanceActionId, out var level))
            {
                outcome = "unsupported-context";
                // With no level to apply, the packet records Untested and empty hero ids.
                return StampResult(packet, false, false, null, null, TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.Untested);
            }

            // Only the proposer can be replaced by the remote ghost hero. The spouse always goes
            // through ResolveHero.
            var proposer = ResolveProposer(packet.ProposerHeroId, authoritySlot);
            var proposedSpouse = ResolveHero(packet.ProposedSpouseHeroId);
            if (proposer == null || proposedSpouse == null)
            {
                outcome = "missing-hero";
                return StampResult(packet, false, false, proposer, proposedSpouse, level);
            }

            try
            {
                ApplyRomanticState(proposer, proposedSpouse, level);
            }
            catch (Exception ex)
            {
                outcome = "apply-error:" + ex.GetType().Name;
                return StampResult(packet, false, false, proposer, proposedSpouse, level);
            }

            // Applied means Apply returned without throwing. Matches depends on reading the level
            // back, so "level-mismatch" still reports RomanceStateApplied as true.
            var matches = TaleWorlds.CampaignSystem.Romance.GetRomanticLevel(proposer, proposedSpouse) == level;
            outcome = matches ? "applied" : "level-mismatch";
            return StampResult(packet, true, matches, proposer, proposedSpouse, level);
        }

        /// <summary>
        /// Replays the level that the other side stamped into RomanceLevelApplied. It resolves both
        /// heroes with ResolveHero, preferring the local main hero and never substituting the
        /// ghost, and reports "mirrored" when the read-back level matches.
        /// </summary>
        internal static BannerlordTogether.Packets.MarriageActionResultPacket MirrorRomanceResult(
            BannerlordTogether.Packets.MarriageActionResultPacket packet,
            out string outcome)
        {
            // Any byte can arrive here, so the cast is checked against the three supported levels
            // before use.
            var level = (TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum)packet.RomanceLevelApplied;
            if (!TryGetDialogId(level, out _))
            {
                outcome = "unsupported-level";
                return StampResult(packet, false, false, null, null, level);
            }

            var proposer = ResolveHero(packet.ProposerHeroId);
            var proposedSpouse = ResolveHero(packet.ProposedSpouseHeroId);
            if (proposer == null || proposedSpouse == null)
            {
                outcome = "missing-hero";
                return StampResult(packet, false, false, proposer, proposedSpouse, level);
            }

            try
            {
                ApplyRomanticState(proposer, proposedSpouse, level);
            }
            catch (Exception ex)
            {
                outcome = "mirror-error:" + ex.GetType().Name;
                return StampResult(packet, false, false, proposer, proposedSpouse, level);
            }

            var matches = TaleWorlds.CampaignSystem.Romance.GetRomanticLevel(proposer, proposedSpouse)
                          == level;
            outcome = matches ? "mirrored" : "level-mismatch";
            return StampResult(packet, true, matches, proposer, proposedSpouse, level);
        }

        private static void ApplyRomanticState(
            Hero proposer,
            Hero proposedSpouse,
            TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum level)
        {
            // The depth counter wraps the whole queued call, so IsApplying stays true until
            // EnqueueAndWait returns.
            ++applyDepth;
            try
            {
                // GetOrCreateRelationType (and TransformFromTheirs) can mint a
                // RelationType, appending to the private CampaignObjectManager.Relations
                // list. Both run on the render thread, and that append races the
                // CampaignObjectManager.GetObjectTypeList<RelationType> enumerator a
                // co-op session iterates on the network thread -> InvalidOperationException,
                // which AllowThreadedAccess does not state-protect against. Allocate the
                // RelationType on the campaign update thread via the main queue so
                // both the append and the read serialize on one thread. The applyDepth++
                // -> Apply -> applyDepth-- block is preserved here.
                if (CoopSession.MainQueue != null)
                {
                    CoopSession.MainQueue.EnqueueAndWait(() =>
                        TaleWorlds.CampaignSystem.Actions.ChangeRomanticStateAction.Apply(proposer, proposedSpouse, level));
                }
                else
                {
                    // No co-op main queue (Faz 0 / pre-init): nothing to race against.
                    TaleWorlds.CampaignSystem.Actions.ChangeRomanticStateAction.Apply(proposer, proposedSpouse, level);
                }
            }
            finally
            {
                --applyDepth;
            }
        }

        /// <summary>
        /// Mutates the fields and returns the packet. Callers use the returned value, and null
        /// heroes are written as empty ids.
        /// </summary>
        private static BannerlordTogether.Packets.MarriageActionResultPacket StampResult(
            BannerlordTogether.Packets.MarriageActionResultPacket packet,
            bool romanceStateApplied,
            bool romanceStateMatchesResult,
            Hero proposer,
            Hero proposedSpouse,
            TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum level)
        {
            packet.RomanceStateApplied = romanceStateApplied;
            packet.RomanceStateMatchesResult = romanceStateMatchesResult;
            packet.RomanceLevelApplied = (byte)level;
            packet.RomanceStateProposerHeroId = proposer?.StringId ?? "";
            packet.RomanceStateProposedSpouseHeroId = proposedSpouse?.StringId ?? "";
            return packet;
        }

        /// <summary>
        /// Ordinal match against the three courtship context strings. Anything else yields Untested
        /// and false.
        /// </summary>
        private static bool TryGetLevel(string actionId, out TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum level)
        {
            if (string.Equals(actionId, CourtshipStartContext, StringComparison.Ordinal))
            {
                level = TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CourtshipStarted;
                return true;
            }

            if (string.Equals(actionId, CourtshipStage1SuccessContext, StringComparison.Ordinal))
            {
                level = TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CoupleDecidedThatTheyAreCompatible;
                return true;
            }

            if (string.Equals(actionId, CourtshipStage2SuccessContext, StringComparison.Ordinal))
            {
                level = TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.CoupleAgreedOnMarriage;
                return true;
            }

            level = TaleWorlds.CampaignSystem.Romance.RomanceLevelEnum.Untested;
            return false;
        }

        /// <summary>
        /// On the host, a proposer id equal to the remote snapshot's PlayerHeroId, under authority
        /// slot LayerKind.Value2, resolves to CoopCampaignBehavior's RemoteGhostHero. That hero can
        /// be null if the behavior instance is missing. Every other case falls back to FindHero.
        /// </summary>
        private static Hero ResolveProposer(string heroId, LayerKind authoritySlot)
        {
            if (BannerlordTogether.CoopSession.IsHost && authoritySlot == LayerKind.Value2
                && BannerlordTogether.ClanModeSyncBehavior.Instance?.HasRemoteSnapshot == true
                && string.Equals(
                    BannerlordTogether.ClanModeSyncBehavior.Instance.RemoteSnapshot.PlayerHeroId,
                    heroId,
                    StringComparison.Ordinal))
            {
                return BannerlordTogether.CoopCampaignBehavior.Instance?.RemoteGhostHero;
            }

            return FindHero(heroId);
        }

        /// <summary>
        /// An id equal to the local main hero's StringId short-circuits to Hero.MainHero before any
        /// lookup.
        /// </summary>
        private static Hero ResolveHero(string heroId)
        {
            if (Hero.MainHero != null && string.Equals(Hero.MainHero.StringId, heroId, StringComparison.Ordinal))
            {
                return Hero.MainHero;
            }

            return FindHero(heroId);
        }

        /// <summary>
        /// Blank ids resolve to null. Otherwise Hero.Find is tried first, then an ordinal scan of
        /// all alive heroes by StringId.
        /// </summary>
        private static Hero FindHero(string heroId)
        {
            if (string.IsNullOrWhiteSpace(heroId))
            {
                return null;
            }

            return Hero.Find(heroId)
                   ?? Hero.AllAliveHeroes.FirstOrDefault(hero =>
                       string.Equals(hero.StringId, heroId, StringComparison.Ordinal));
        }
    }
}
