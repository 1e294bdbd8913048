/*
 * Result of a marriage action that echoes the request's id, action, slots, heroes and context. It
 * then reports several stages as groups of flags and values: native apply and preflight, a repair
 * plan, state and romance snapshots, the relation change, marriage completion and romance state.
 * It ends with a user message, an error flag and blocking reasons. Action, Outcome and the slot
 * fields are raw bytes rather than enum types, so their meanings are fixed wherever they are
 * written and read.
 */
namespace BannerlordTogether.Packets
{
    public struct MarriageActionResultPacket
    {
        public uint RequestId;
        public byte Action;
        public byte Outcome;
        public byte AuthoritySlot;
        public byte InitiatorSlot;
        public string ProposerHeroId;
        public string ProposedSpouseHeroId;
        public string Context;
        public bool NativeApplyRequested;
        public bool NativeApplied;
        public bool NativePreflightEvaluated;
        public bool NativePreflightPassed;
        public string ClanAfterMarriageId;
        public string NativePreflightProposerHeroId;
        public string NativePreflightProposedSpouseHeroId;
        public bool ProposerClanWillChange;
        public bool ProposedSpouseClanWillChange;
        public bool NativeRepairPlanCaptured;
        public bool NativeRepairProductionReady;
        /// <summary>
        /// Step counts are plain ints; nothing in the struct keeps CompletedSteps at or below
        /// RequiredSteps.
        /// </summary>
        public int NativeRepairRequiredSteps;
        public int NativeRepairCompletedSteps;
        /// <summary>
        /// Each Count field sits beside its string array but is a separate value. The two can
        /// disagree unless the filler sets both, and a null array with a nonzero count is
        /// representable.
        /// </summary>
        public int NativeRepairBlockingReasonCount;
        public string[] NativeRepairBlockingReasons;
        public bool NativeStateSnapshotCaptured;
        public bool NativeStateMatchesResult;
        public string ProposerSpouseHeroIdAfter;
        public string ProposedSpouseSpouseHeroIdAfter;
        public string ProposerClanIdAfter;
        public string ProposedSpouseClanIdAfter;
        public bool NativeRomanceSnapshotCaptured;
        public byte NativeRomanceLevelAfter;
        public bool NativeRomanceMarriageLevelMatches;
        public bool NativeRelationSnapshotCaptured;
        public int NativeRelationBefore;
        public int NativeRelationAfter;
        /// <summary>
        /// Delta is stored rather than computed here. With Before 10 and After 25, a consistent
        /// filler writes 15.
        /// </summary>
        public int NativeRelationDelta;
        public bool MarriageCompletionApplied;
        public bool MarriageCompletionMatchesResult;
        public string MarriageCompletionProposerHeroId;
        public string MarriageCompletionProposedSpouseHeroId;
        public string MarriageCompletionKnownDesyncs;
        public int MarriageCompletionClanAfterCleanupSteps;
        public int MarriageCompletionClanAfterCleanupBlockerCount;
        public string[] MarriageCompletionClanAfterCleanupBlockers;
        public bool RomanceStateApplied;
        public bool RomanceStateMatchesResult;
        public byte RomanceLevelApplied;
        public string RomanceStateProposerHeroId;
        public string RomanceStateProposedSpouseHeroId;
        public string UserMessage;
        public bool ShowAsError;
        public int BlockingReasonCount;
        public string[] BlockingReasons;
    }
}
