/*
 * Runs co-op marriage and romance requests through the host, which evaluates them and sends the
 * outcome back. The static entry points turn a romance level into an action and dialog context and
 * build a request packet. On the host the packet is evaluated at once; on a client it is sent raw
 * to the host. The host's evaluation builds a rule decision and may run a native preflight, a
 * repair plan, a native apply, clan completion and a romance-level apply. It then stores the
 * result and either broadcasts it or shows it locally. A client that receives a result mirrors
 * each applied part onto its own campaign, then stores and shows it. The host path needs Instance,
 * which RegisterEvents sets.
 */
using Authority;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using static TaleWorlds.CampaignSystem.Romance;
using TaleWorlds.Library;

namespace BannerlordTogether
{
    /// <summary>
    /// Campaign behavior that holds the host-side evaluation, the client-side mirroring and the
    /// last result seen by this peer.
    /// </summary>
    public class MarriageSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in RegisterEvents; while it is null, a host-initiated request is refused with reason
        /// behavior-not-active.
        /// </summary>
        public static MarriageSyncBehavior Instance { get; private set; }

        /// <summary>
        /// True while a synced romance or marriage intent is being applied, so patches let the
        /// native action run instead of routing it back into a request.
        /// </summary>
        internal static bool IsApplyingIntentAtomic => RomanceStateApplier.IsApplying();
        /// <summary>
        /// Shared by every request from this process and pre-incremented, so the first request id
        /// is 1; SyncData does not save it.
        /// </summary>
        private static uint _nextRequestId;
        /// <summary>
        /// Overwritten by StoreResult on every evaluated or received result, so only the newest one
        /// is kept.
        /// </summary>
        private MarriageActionResultPacket _lastResult;
        /// <summary>
        /// Tells whether StoreResult has run since this behavior was created, so LastResult is not
        /// read before it has been set.
        /// </summary>
        private bool _hasLastResult;

        public override void RegisterEvents()
        {
            Instance = this;
        }

        /// <summary>
        /// Writes and reads nothing, so the last result and the request counter do not survive a
        /// save and load.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }
        internal bool HasLastResult => _hasLastResult;
        internal MarriageActionResultPacket LastResult => _lastResult;

        /// <summary>
        /// Always asks for the CoupleAgreedOnMarriage level, which TryRequestRomanceStateIntent
        /// turns into a RequestBetrothal action.
        /// </summary>
        internal static bool TryRequestCourtshipOfferIntent(
            Hero proposer,
            Hero proposedSpouse,
            string source)
        {
            return TryRequestRomanceStateIntent(
                proposer,
                proposedSpouse,
                RomanceLevelEnum.CoupleAgreedOnMarriage,
                source);
        }

        /// <summary>
        /// Returns false and logs the reason when either hero is null or when the level has no
        /// dialog id in RomanceStateApplier. Otherwise it returns whatever TryRequestMarriageAction
        /// returns. The dialog id becomes the request context.
        /// </summary>
        internal static bool TryRequestRomanceStateIntent(
            Hero proposer,
            Hero proposedSpouse,
            RomanceLevelEnum level,
            string source)
        {
            if (proposer == null || proposedSpouse == null)
            {
                DiagnosticLog2.Info("[MARRIAGE] RomanceStateIntentNotSent reason=missing-hero " +
                        $"source={source ?? ""} proposer={proposer?.StringId ?? ""} " +
                        $"spouse={proposedSpouse?.StringId ?? ""} level={(byte)level}");
                return false;
            }

            string context;
            if (!RomanceStateApplier.TryGetDialogId(level, out context))
            {
                DiagnosticLog2.Info("[MARRIAGE] RomanceStateIntentNotSent reason=unsupported-level " +
                        $"source={source ?? ""} proposer={proposer.StringId} " +
                        $"spouse={proposedSpouse.StringId} level={(byte)level}");
                return false;
            }

            // Only CoupleAgreedOnMarriage maps to betrothal; every other supported level is sent
            // as StartCourtship.
            var action = level == RomanceLevelEnum.CoupleAgreedOnMarriage
                ? MarriageAction2.RequestBetrothal
                : MarriageAction2.StartCourtship;

            return TryRequestMarriageAction(
                action,
                proposer.StringId,
                proposedSpouse.StringId,
                context);
        }

        /// <summary>
        /// A true return means the request was evaluated locally or sent to the host, not that it
        /// was accepted. The outcome comes later in a result packet. applyNotification sets
        /// NativeApplyRequested, which the host acts on only with a native-apply-probe context.
        /// </summary>
        internal static bool TryRequestMarriageAction(
            MarriageAction2 action,
            string proposerHeroId,
            string proposedSpouseHeroId,
            string context,
            bool applyNotification = false)
        {
            if (!CoopSession.IsActive)
            {
                DiagnosticLog2.Info($"[MARRIAGE] RequestNotSent reason=session-not-active action={action} " +
                        "proposer=" + proposerHeroId + " spouse=" + proposedSpouseHeroId);
                return false;
            }

            // The client check comes first and needs a live Client, because the send below uses
            // it. A client without one, or a peer that is neither role, is logged as
            // peer-not-ready.
            LayerKind initiatorSlot;
            if (CoopSession.IsClient && CoopSession.Client != null)
            {
                initiatorSlot = LayerKind.Value2;
            }
            else if (CoopSession.IsHost)
            {
                initiatorSlot = LayerKind.Value1;
            }
            else
            {
                DiagnosticLog2.Info($"[MARRIAGE] RequestNotSent reason=peer-not-ready action={action} " +
                        "proposer=" + proposerHeroId + " spouse=" + proposedSpouseHeroId);
                return false;
            }

            // The id is consumed here, before the Instance check, so a refused host request still
            // advances the counter. Null ids and context become empty strings.
            var packet = new MarriageActionRequestPacket
            {
                RequestId = ++_nextRequestId,
                Action = (byte)action,
                InitiatorSlot = (byte)initiatorSlot,
                ProposerHeroId = proposerHeroId ?? "",
                ProposedSpouseHeroId = proposedSpouseHeroId ?? "",
                Context = context ?? "",
                NativeApplyRequested = applyNotification
            };

            // Host-initiated requests skip the network and are evaluated synchronously; the result
            // is shown through PresentResult, not broadcast.
            if (initiatorSlot == LayerKind.Value1)
            {
                if (Instance == null)
                {
                    DiagnosticLog2.Info($"[MARRIAGE] RequestNotSent reason=behavior-not-active action={action} " +
                            "proposer=" + proposerHeroId + " spouse=" + proposedSpouseHeroId);
                    return false;
                }

                Instance.EvaluateMarriageActionRequest(packet);
                DiagnosticLog2.Info($"[MARRIAGE] MarriageActionRequestEvaluatedLocal request={packet.RequestId} action={action} " +
                        "proposer=" + packet.ProposerHeroId + " spouse=" + packet.ProposedSpouseHeroId + " " +
                        $"nativeApply={(packet.NativeApplyRequested ? 1 : 0)} context={packet.Context}");
                return true;
            }

            // Client is known to be non-null here because this path is reached only through the
            // IsClient branch above.
            CoopSession.Client.SendRaw(PacketSerializer.SerializeMarriageActionRequest(packet));
            DiagnosticLog2.Info($"[MARRIAGE] MarriageActionRequestSent request={packet.RequestId} action={action} " +
                    "proposer=" + packet.ProposerHeroId + " spouse=" + packet.ProposedSpouseHeroId + " " +
                    $"nativeApply={(packet.NativeApplyRequested ? 1 : 0)} context={packet.Context}");
            return true;
        }

        /// <summary>
        /// Only the host evaluates incoming requests; on any other peer the data is dropped without
        /// being deserialized.
        /// </summary>
        public void HandleMarriageActionRequest(byte[] data)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            var packet = PacketSerializer.DeserializeMarriageActionRequest(data);
            EvaluateMarriageActionRequest(packet);
        }

        /// <summary>
        /// Runs its stages in a fixed order: rules, preflight, repair plan, native apply, clan
        /// completion, romance apply, then store and deliver. Later stages can overwrite the
        /// outcome, user message and error flag set by earlier ones, so the last stage that writes
        /// a message decides what the player sees.
        /// </summary>
        private void EvaluateMarriageActionRequest(MarriageActionRequestPacket packet)
        {
            var rules = default(MarriageActionDecision);
            // The decision is always built with the host as authority (LayerKind.Value1). When
            // ClanModeSyncBehavior has no instance, the clan mode falls back to ScopeKind.Value0.
            rules = MarriageRequestValidator.BuildDecision(
                MarriageRequestMapper.ToRequest(
                    packet,
                    LayerKind.Value1,
                    ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0));

            MarriageCompletionState nativePreflight = default(MarriageCompletionState);
            bool hasNativePreflight = false;
            // The preflight runs only for a ready decision that either asked for native apply or
            // uses the e2e-native-preflight context.
            if (ShouldRunNativePreflight(rules))
            {
                nativePreflight = MarriagePreflight.EvaluatePreflightFor(
                    rules.ProposerHeroId(),
                    rules.ProposedSpouseHeroId(),
                    rules.InitiatorRole());
                hasNativePreflight = true;
                DiagnosticLog2.Info($"[MARRIAGE] NativePreflight request={packet.RequestId} passed={(nativePreflight.IsApplied() ? 1 : 0)} " +
                        "proposer=" + nativePreflight.ProposerHeroId() + " spouse=" + nativePreflight.ProposedSpouseHeroId() + " " +
                        $"clanAfter={nativePreflight.ClanAfterMarriageId()} proposerClanChange={(nativePreflight.IsHostSide() ? 1 : 0)} " +
                        $"spouseClanChange={(nativePreflight.IsRomanceCaptured() ? 1 : 0)} " +
                        $"blockers={nativePreflight.CleanupBlockers().Count}");
                // The decision is replaced with the preflight-adjusted one, so the clan-repair and
                // romance checks below see the preflight's verdict.
                rules = MarriagePreflight.ApplyPreflight(rules, nativePreflight);
            }

            var result = MarriageRequestMapper.ToResultPacket(packet.RequestId, rules);
            if (hasNativePreflight)
            {
                result.NativePreflightEvaluated = true;
                result.NativePreflightPassed = nativePreflight.IsApplied();
                result.ClanAfterMarriageId = nativePreflight.ClanAfterMarriageId();
                result.NativePreflightProposerHeroId = nativePreflight.ProposerHeroId();
                result.NativePreflightProposedSpouseHeroId = nativePreflight.ProposedSpouseHeroId();
                result.ProposerClanWillChange = nativePreflight.IsHostSide();
                result.ProposedSpouseClanWillChange = nativePreflight.IsRomanceCaptured();

                // Native apply counts as requested only when the flag is set and the context is a
                // native apply probe; this value drives the repair plan.
                var requestedNativeApply = result.NativeApplyRequested && MarriageContexts.IsNativeApplyProbe(packet.Context);
                MarriageApplyOutcome repairPlan = MarriageApplyPlanner.PlanApply(nativePreflight, requestedNativeApply);
                result.NativeRepairPlanCaptured = true;
                result.NativeRepairProductionReady = repairPlan.IsClean();
                result.NativeRepairRequiredSteps = (int)repairPlan.Flags();
                result.NativeRepairBlockingReasonCount = repairPlan.Blockers().Count;
                result.NativeRepairBlockingReasons = repairPlan.Blockers().ToArray();
                // A dry run that asked for native apply but whose repair plan is not clean is
                // downgraded. For example, ValidatedDryRun with NativeApplyRequested true and two
                // repair blockers becomes Blocked, with BlockingReasonCount 2 and an error
                // message.
                if (result.NativeApplyRequested &&
                    result.Outcome == (byte)MarriageOutcome.ValidatedDryRun &&
                    !result.NativeRepairProductionReady)
                {
                    result.Outcome = (byte)MarriageOutcome.Blocked;
                    result.ShowAsError = true;
                    result.UserMessage = "[BT] Marriage is not ready to apply yet. The host could not safely complete this request.";
                    result.BlockingReasons = repairPlan.Blockers().ToArray();
                    result.BlockingReasonCount = result.BlockingReasons.Length;
                }
            }

            // All five conditions must hold. Because of the downgrade above, a request that asked
            // to apply reaches this point still as ValidatedDryRun only when its repair plan is
            // clean.
            if (hasNativePreflight &&
                result.Outcome == (byte)MarriageOutcome.ValidatedDryRun &&
                result.NativeApplyRequested &&
                MarriageContexts.IsNativeApplyProbe(packet.Context) &&
                result.NativeRepairProductionReady)
            {
                // The preflight state is applied natively; the reason and relation snapshot come
                // back through out parameters for the log and the result.
                result.NativeApplied = MarriageApplier.ApplyPreflightMarriage(
                    nativePreflight,
                    out string nativeProbeReason,
                    out RelationSnapshot nativeProbeResult);
                result.UserMessage = result.NativeApplied
                    ? "[BT] Marriage request applied by host native probe."
                    : "[BT] Marriage native apply probe was blocked before changing state.";
                result.ShowAsError = !result.NativeApplied;
                // The order matters: the native state is captured and the relation snapshot folded
                // in before ComputeCompletedRepairSteps reads those fields.
                result = MarriageApplier.CaptureNativeState(result);
                result = MarriageApplier.ApplyRelationSnapshot(result, nativeProbeResult);
                result.NativeRepairCompletedSteps = (int)ComputeCompletedRepairSteps(result);
                DiagnosticLog2.Info($"[MARRIAGE] NativeApplyProbe request={packet.RequestId} applied={(result.NativeApplied ? 1 : 0)} " +
                        $"reason={nativeProbeReason} snapshot={(result.NativeStateSnapshotCaptured ? 1 : 0)} " +
                        $"match={(result.NativeStateMatchesResult ? 1 : 0)} proposer={result.ProposerHeroId ?? ""} " +
                        "spouse=" + result.ProposedSpouseHeroId + " clanAfter=" + result.ClanAfterMarriageId);
            }

            // A failed clan completion blocks the request and replaces any earlier blockers with a
            // single marriage-completion-prefixed reason.
            if (MarriageClanRepair.IsEligibleForClanRepair(rules))
            {
                result = MarriageClanRepair.ApplyResultResolvingHeroes(
                    result,
                    rules.InitiatorRole(),
                    out string completionReason);
                result.UserMessage = result.MarriageCompletionApplied
                    ? "[BT] Marriage accepted by host-owned sync."
                    : "[BT] Marriage could not be safely completed by host-owned sync.";
                result.ShowAsError = !result.MarriageCompletionApplied;
                if (!result.MarriageCompletionApplied)
                {
                    result.Outcome = (byte)MarriageOutcome.Blocked;
                    result.BlockingReasons = new[] { "marriage-completion-" + completionReason };
                    result.BlockingReasonCount = result.BlockingReasons.Length;
                }
                DiagnosticLog2.Info($"[MARRIAGE] CompletionApply request={packet.RequestId} " +
                        $"applied={(result.MarriageCompletionApplied ? 1 : 0)} " +
                        $"match={(result.MarriageCompletionMatchesResult ? 1 : 0)} reason={completionReason} " +
                        "proposer=" + result.MarriageCompletionProposerHeroId + " spouse=" + result.MarriageCompletionProposedSpouseHeroId +
                        " knownDesyncs=" + result.MarriageCompletionKnownDesyncs);
            }

            // A failed or mismatched romance apply only marks the result as an error with a new
            // message; the outcome is left as it was.
            if (RomanceStateApplier.CanApplyRomance(rules))
            {
                result = RomanceStateApplier.ApplyRomanceRequest(
                    result,
                    rules.Context(),
                    rules.InitiatorRole(),
                    out string romanceStateReason);
                DiagnosticLog2.Info($"[MARRIAGE] RomanceStateApply request={packet.RequestId} " +
                        $"applied={(result.RomanceStateApplied ? 1 : 0)} match={(result.RomanceStateMatchesResult ? 1 : 0)} " +
                        "reason=" + romanceStateReason +
                        " proposer=" + result.RomanceStateProposerHeroId +
                        " spouse=" + (result.RomanceStateProposedSpouseHeroId ?? "") +
                        " level=" + result.RomanceLevelApplied);
                if (!result.RomanceStateApplied || !result.RomanceStateMatchesResult)
                {
                    result.ShowAsError = true;
                    result.UserMessage = "[BT] Marriage courtship could not be safely recorded by the host.";
                }
            }

            // The result is stored before delivery, so LastResult on the host is the evaluated
            // result even if the broadcast is not sent.
            StoreResult(result, "host-evaluated");
            DiagnosticLog2.Info($"[MARRIAGE] MarriageActionRequestEvaluated request={result.RequestId} " +
                    $"action={(MarriageAction2)result.Action} outcome={(MarriageOutcome)result.Outcome} " +
                    $"initiator={(LayerKind)result.InitiatorSlot} blockers={result.BlockingReasonCount} " +
                    $"nativeApplyRequested={(result.NativeApplyRequested ? 1 : 0)} nativeApplied={(result.NativeApplied ? 1 : 0)}");

            // A client-initiated result is broadcast reliably to the clients, each of which runs
            // HandleMarriageActionResult. If Server is null, nothing is sent.
            if (result.InitiatorSlot == (byte)LayerKind.Value2)
            {
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeMarriageActionResult(result));
            }
            else
            {
                PresentResult(result);
            }
        }

        /// <summary>
        /// Each mirror step runs only on non-host peers and only for the parts the host reports as
        /// applied, in order: native marriage, romance level, clan completion. Any failed mirror
        /// turns the result into an error with a client-side message. The result is then stored and
        /// shown.
        /// </summary>
        public void HandleMarriageActionResult(byte[] data)
        {
            var result = PacketSerializer.DeserializeMarriageActionResult(data);
            if (result.NativeApplied && !CoopSession.IsHost)
            {
                bool mirrored = MarriageApplier.ApplyResultMarriage(
                    result,
                    out string mirrorReason,
                    out RelationSnapshot mirrorInspection);
                // The captured state and completed steps are recomputed from this client's own
                // campaign, overwriting the host's values in the packet.
                result = MarriageApplier.CaptureNativeState(result);
                result = MarriageApplier.ApplyRelationSnapshot(result, mirrorInspection);
                result.NativeRepairCompletedSteps = (int)ComputeCompletedRepairSteps(result);
                DiagnosticLog2.Info($"[MARRIAGE] NativeApplyMirror applied={(mirrored ? 1 : 0)} reason={mirrorReason} " +
                        $"snapshot={(result.NativeStateSnapshotCaptured ? 1 : 0)} " +
                        $"match={(result.NativeStateMatchesResult ? 1 : 0)} " +
                        "proposer=" + result.ProposerHeroId + " spouse=" + result.ProposedSpouseHeroId +
                        " clanAfter=" + result.ClanAfterMarriageId);
                if (!mirrored)
                {
                    result.ShowAsError = true;
                    result.UserMessage = "[BT] Marriage result arrived, but this client could not mirror the native state.";
                }
            }
            // The mirror returns a new result whose RomanceStateApplied and match flags describe
            // this client, and the error check reads those.
            if (result.RomanceStateApplied && !CoopSession.IsHost)
            {
                result = RomanceStateApplier.MirrorRomanceResult(
                    result,
                    out string mirrorReason);
                DiagnosticLog2.Info($"[MARRIAGE] RomanceStateMirror applied={(result.RomanceStateApplied ? 1 : 0)} " +
                        $"match={(result.RomanceStateMatchesResult ? 1 : 0)} reason={mirrorReason} " +
                        "proposer=" + result.RomanceStateProposerHeroId + " " +
                        "spouse=" + (result.RomanceStateProposedSpouseHeroId ?? "") +
                        " level=" + result.RomanceLevelApplied);
                if (!result.RomanceStateApplied || !result.RomanceStateMatchesResult)
                {
                    result.ShowAsError = true;
                    result.UserMessage = "[BT] Marriage courtship result arrived, but this client could not mirror the romance state.";
                }
            }
            // Like the romance mirror, the returned flags replace the host's, so the check below
            // reports the local completion state.
            if (result.MarriageCompletionApplied && !CoopSession.IsHost)
            {
                result = MarriageClanRepair.ApplyResultMirrored(
                    result,
                    out string completionReason);
                DiagnosticLog2.Info($"[MARRIAGE] CompletionMirror applied={(result.MarriageCompletionApplied ? 1 : 0)} " +
                        $"match={(result.MarriageCompletionMatchesResult ? 1 : 0)} reason={completionReason} " +
                        "proposer=" + result.MarriageCompletionProposerHeroId +
                        " spouse=" + result.MarriageCompletionProposedSpouseHeroId +
                        " knownDesyncs=" + result.MarriageCompletionKnownDesyncs);
                if (!result.MarriageCompletionApplied || !result.MarriageCompletionMatchesResult)
                {
                    result.ShowAsError = true;
                    result.UserMessage = "[BT] Marriage result arrived, but this client could not mirror the completion state.";
                }
            }
            StoreResult(result, "result-received");
            PresentResult(result);
        }

        /// <summary>
        /// Logs nearly every field of the result with a source tag, so host-evaluated and
        /// result-received records of the same request can be compared.
        /// </summary>
        private void StoreResult(MarriageActionResultPacket result, string source)
        {
            _lastResult = result;
            _hasLastResult = true;
            DiagnosticLog2.Info($"[MARRIAGE] MarriageActionResult source={source} request={result.RequestId} " +
                    $"action={(MarriageAction2)result.Action} outcome={(MarriageOutcome)result.Outcome} " +
                    $"authority={(LayerKind)result.AuthoritySlot} initiator={(LayerKind)result.InitiatorSlot} " +
                    "proposer=" + result.ProposerHeroId + " spouse=" + result.ProposedSpouseHeroId +
                    " context=" + result.Context + " " +
                    $"blockers={result.BlockingReasonCount} error={(result.ShowAsError ? 1 : 0)} " +
                    $"nativePreflightEvaluated={(result.NativePreflightEvaluated ? 1 : 0)} " +
                    $"nativePreflight={(result.NativePreflightPassed ? 1 : 0)} clanAfter={result.ClanAfterMarriageId ?? ""} " +
                    "nativeProposer=" + result.NativePreflightProposerHeroId +
                    " nativeSpouse=" + result.NativePreflightProposedSpouseHeroId + " " +
                    $"proposerClanChange={(result.ProposerClanWillChange ? 1 : 0)} " +
                    $"spouseClanChange={(result.ProposedSpouseClanWillChange ? 1 : 0)} " +
                    $"repairPlan={(result.NativeRepairPlanCaptured ? 1 : 0)} " +
                    $"repairReady={(result.NativeRepairProductionReady ? 1 : 0)} " +
                    $"repairSteps={result.NativeRepairRequiredSteps} " +
                    $"repairCompleted={result.NativeRepairCompletedSteps} " +
                    $"repairBlockers={result.NativeRepairBlockingReasonCount} " +
                    "repairFirstBlocker=" + FirstOrEmpty(result.NativeRepairBlockingReasons) + " " +
                    $"snapshot={(result.NativeStateSnapshotCaptured ? 1 : 0)} " +
                    $"match={(result.NativeStateMatchesResult ? 1 : 0)} " +
                    "proposerClanAfter=" + result.ProposerClanIdAfter +
                    " spouseClanAfter=" + result.ProposedSpouseClanIdAfter + " " +
                    $"nativeRomanceSnapshot={(result.NativeRomanceSnapshotCaptured ? 1 : 0)} " +
                    $"nativeRomanceLevel={result.NativeRomanceLevelAfter} " +
                    $"nativeRomanceMarriage={(result.NativeRomanceMarriageLevelMatches ? 1 : 0)} " +
                    $"nativeRelationSnapshot={(result.NativeRelationSnapshotCaptured ? 1 : 0)} " +
                    $"nativeRelationDelta={result.NativeRelationDelta} " +
                    $"completionApplied={(result.MarriageCompletionApplied ? 1 : 0)} " +
                    $"completionMatch={(result.MarriageCompletionMatchesResult ? 1 : 0)} " +
                    "completionProposer=" + result.MarriageCompletionProposerHeroId +
                    " completionSpouse=" + result.MarriageCompletionProposedSpouseHeroId +
                    " completionKnownDesyncs=" + result.MarriageCompletionKnownDesyncs + " " +
                    $"completionCleanupSteps={result.MarriageCompletionClanAfterCleanupSteps} " +
                    $"completionCleanupBlockers={result.MarriageCompletionClanAfterCleanupBlockerCount} " +
                    "completionCleanupFirstBlocker=" + FirstOrEmpty(result.MarriageCompletionClanAfterCleanupBlockers) + " " +
                    $"romanceApplied={(result.RomanceStateApplied ? 1 : 0)} " +
                    $"romanceMatch={(result.RomanceStateMatchesResult ? 1 : 0)} " +
                    $"romanceLevel={result.RomanceLevelApplied} " +
                    "romanceProposer=" + result.RomanceStateProposerHeroId +
                    " romanceSpouse=" + result.RomanceStateProposedSpouseHeroId);
        }

        /// <summary>
        /// A decision that is not ready never gets a preflight. A ready one does when native apply
        /// was requested or when the context exactly matches e2e-native-preflight (ordinal
        /// comparison).
        /// </summary>
        private static bool ShouldRunNativePreflight(MarriageActionDecision plan)
        {
            if (!plan.IsReady())
            {
                return false;
            }

            if (plan.NativeApplyRequested())
            {
                return true;
            }

            return string.Equals(
                plan.Context(),
                "e2e-native-preflight",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns an empty string for a null array, an empty array or a null first element.
        /// </summary>
        private static string FirstOrEmpty(string[] values)
        {
            return values != null && values.Length > 0 ? values[0] ?? "" : "";
        }

        /// <summary>
        /// Builds a flag for each repair step that the captured snapshots show as done, then masks
        /// it with the steps the repair plan required. For example, if the plan required
        /// SpousesLinked and ClanAssigned and the relation delta is 5, RelationApplied is set and
        /// then dropped by the mask.
        /// </summary>
        private static MarriageApplyFlags ComputeCompletedRepairSteps(MarriageActionResultPacket result)
        {
            var completed = MarriageApplyFlags.None;
            // Spouses count as linked only when each hero's spouse after the apply is the other.
            // Null ids are compared as empty strings.
            if (result.NativeStateSnapshotCaptured &&
                string.Equals(result.ProposerSpouseHeroIdAfter ?? "", result.ProposedSpouseHeroId ?? "", StringComparison.Ordinal) &&
                string.Equals(result.ProposedSpouseSpouseHeroIdAfter ?? "", result.ProposerHeroId ?? "", StringComparison.Ordinal))
            {
                completed |= MarriageApplyFlags.SpousesLinked;
            }

            // Either hero landing in the target clan is enough; a blank target clan never counts
            // as assigned.
            if (result.NativeStateSnapshotCaptured &&
                !string.IsNullOrWhiteSpace(result.ClanAfterMarriageId) &&
                (string.Equals(result.ProposerClanIdAfter ?? "", result.ClanAfterMarriageId, StringComparison.Ordinal) ||
                 string.Equals(result.ProposedSpouseClanIdAfter ?? "", result.ClanAfterMarriageId, StringComparison.Ordinal)))
            {
                completed |= MarriageApplyFlags.ClanAssigned;
            }

            // Any nonzero relation change counts, negative changes included.
            if (result.NativeRelationSnapshotCaptured && result.NativeRelationDelta != 0)
            {
                completed |= MarriageApplyFlags.RelationApplied;
            }

            if (result.NativeRomanceSnapshotCaptured && result.NativeRomanceMarriageLevelMatches)
            {
                completed |= MarriageApplyFlags.RomanceMarried;
            }

            if (result.NativeStateSnapshotCaptured && result.NativeStateMatchesResult)
            {
                completed |= MarriageApplyFlags.StateVerified;
            }

            // The cast assumes NativeRepairRequiredSteps holds the flags written from the repair
            // plan.
            return completed & (MarriageApplyFlags)result.NativeRepairRequiredSteps;
        }

        /// <summary>
        /// Shows nothing during a test auto-run or when the message is blank. Errors are shown in
        /// red and other results in cyan.
        /// </summary>
        private static void PresentResult(MarriageActionResultPacket result)
        {
            if (CoopSession.TestAutoRun || string.IsNullOrWhiteSpace(result.UserMessage))
            {
                return;
            }

            var color = result.ShowAsError ? Colors.Red : Colors.Cyan;
            InformationManager.DisplayMessage(new InformationMessage(result.UserMessage, color));
        }
    }
}
