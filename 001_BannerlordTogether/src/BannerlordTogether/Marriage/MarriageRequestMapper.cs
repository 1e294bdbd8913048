/*
 * Converts between the wire packets and the marriage request and decision types. ToRequest casts
 * packet bytes straight into the enums and adds the sender slot and clan mode from the caller;
 * MarriageRequestValidator then rejects bad values. ToResultPacket copies a decision into a fresh
 * result packet and sets every native, repair, completion and romance field to a neutral value.
 * MarriageContexts holds the context strings that the validator and RomanceStateApplier compare
 * against.
 */
using System;
using System.Linq;
using Authority;
using BannerlordTogether.Packets;

namespace BannerlordTogether.Marriage
{
    internal static class MarriageRequestMapper
    {
        /// <summary>
        /// The byte casts are not range-checked. An unknown action byte becomes a MarriageAction2
        /// value that BuildDecision reports as action-required, and initiator byte 0 becomes
        /// default(LayerKind), reported as initiator-slot-required.
        /// </summary>
        internal static MarriageActionRequest2 ToRequest(MarriageActionRequestPacket packet, LayerKind expectedSenderSlot, ScopeKind activeClanMode)
        {
            return new MarriageActionRequest2(
                (MarriageAction2)packet.Action,
                (LayerKind)packet.InitiatorSlot,
                expectedSenderSlot,
                activeClanMode,
                packet.ProposerHeroId,
                packet.ProposedSpouseHeroId,
                packet.Context,
                packet.NativeApplyRequested);
        }

        /// <summary>
        /// Only the request id and decision fields carry data. Every other field starts at false,
        /// zero, an empty string or an empty array, and RomanceStateApplier.StampResult overwrites
        /// the romance fields afterwards.
        /// </summary>
        internal static MarriageActionResultPacket ToResultPacket(
            uint requestId,
            MarriageActionDecision result)
        {
            return new MarriageActionResultPacket
            {
                RequestId = requestId,
                Action = (byte)result.ActionKind(),
                Outcome = (byte)result.Status(),
                AuthoritySlot = (byte)result.AuthorityRole(),
                InitiatorSlot = (byte)result.InitiatorRole(),
                ProposerHeroId = result.ProposerHeroId(),
                ProposedSpouseHeroId = result.ProposedSpouseHeroId(),
                Context = result.Context(),
                NativeApplyRequested = result.NativeApplyRequested(),
                NativeApplied = false,
                NativePreflightEvaluated = false,
                NativePreflightPassed = false,
                ClanAfterMarriageId = "",
                NativePreflightProposerHeroId = "",
                NativePreflightProposedSpouseHeroId = "",
                ProposerClanWillChange = false,
                ProposedSpouseClanWillChange = false,
                NativeRepairPlanCaptured = false,
                NativeRepairProductionReady = false,
                NativeRepairRequiredSteps = 0,
                NativeRepairCompletedSteps = 0,
                NativeRepairBlockingReasonCount = 0,
                NativeRepairBlockingReasons = new string[0],
                NativeStateSnapshotCaptured = false,
                NativeStateMatchesResult = false,
                ProposerSpouseHeroIdAfter = "",
                ProposedSpouseSpouseHeroIdAfter = "",
                ProposerClanIdAfter = "",
                ProposedSpouseClanIdAfter = "",
                NativeRomanceSnapshotCaptured = false,
                NativeRomanceLevelAfter = 0,
                NativeRomanceMarriageLevelMatches = false,
                NativeRelationSnapshotCaptured = false,
                NativeRelationBefore = 0,
                NativeRelationAfter = 0,
                NativeRelationDelta = 0,
                MarriageCompletionApplied = false,
                MarriageCompletionMatchesResult = false,
                MarriageCompletionProposerHeroId = "",
                MarriageCompletionProposedSpouseHeroId = "",
                MarriageCompletionKnownDesyncs = "",
                MarriageCompletionClanAfterCleanupSteps = 0,
                MarriageCompletionClanAfterCleanupBlockerCount = 0,
                MarriageCompletionClanAfterCleanupBlockers = new string[0],
                RomanceStateApplied = false,
                RomanceStateMatchesResult = false,
                RomanceLevelApplied = 0,
                RomanceStateProposerHeroId = "",
                RomanceStateProposedSpouseHeroId = "",
                UserMessage = result.UserNotice(),
                ShowAsError = result.ShowAsError(),
                BlockingReasonCount = result.BlockingReasons().Count,
                BlockingReasons = result.BlockingReasons().ToArray()
            };
        }
    }

    internal static class MarriageContexts
    {
        internal const string ClientNativeApplyContext = "client-native-marriage-apply";
        internal const string FinalBarterAcceptContext = "dialog-final-barter-accept";
        internal const string PartyCleanupProbe = "e2e-party-cleanup-probe";
        internal const string NativeApplyProbe = "e2e-native-apply-probe";
        internal const string NativePreflightProbe = "e2e-native-preflight";

        /// <summary>
        /// Ordinal match against three contexts. PartyCleanupProbe and NativePreflightProbe are not
        /// included, so a native-apply request that uses them gets
        /// native-marriage-apply-not-implemented from the validator.
        /// </summary>
        internal static bool IsNativeApplyContext(string context)
        {
            return string.Equals(context, ClientNativeApplyContext, StringComparison.Ordinal)
                   || string.Equals(context, FinalBarterAcceptContext, StringComparison.Ordinal)
                   || string.Equals(context, NativeApplyProbe, StringComparison.Ordinal);
        }

        internal static bool IsNativeApplyProbe(string context)
        {
            return string.Equals(context, NativeApplyProbe, StringComparison.Ordinal);
        }
    }
}
