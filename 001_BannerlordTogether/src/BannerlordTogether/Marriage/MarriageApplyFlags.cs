using System;

namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Repair steps of a native marriage apply. The host's plan sets the required steps, and a
    /// completed step reuses the bit of the step it completes.
    /// </summary>
    [Flags]
    internal enum MarriageApplyFlags
    {
        None = 0,
        SpouseAssignmentReconciliation = 1 << 0,
        ClanAfterReconciliation = 1 << 1,
        RelationReconciliation = 1 << 2,
        NativeCourtshipCleanup = 1 << 3,
        PartyAndArmyCleanupAudit = 1 << 4,
        PlayerHeroAssignmentReconciliation = 1 << 5,
        GovernorCleanupAudit = 1 << 6,
        NativeSelfMirrorSnapshot = 1 << 7,
        PrisonerCleanupAudit = 1 << 8,
        // Completed steps, as the host reads them back after the apply.
        SpousesLinked = SpouseAssignmentReconciliation,
        ClanAssigned = ClanAfterReconciliation,
        RelationApplied = RelationReconciliation,
        RomanceMarried = NativeCourtshipCleanup,
        StateVerified = NativeSelfMirrorSnapshot,
        // Other names for the steps above.
        iJ = None,
        ij = SpouseAssignmentReconciliation,
        ik = RelationReconciliation,
        iL = NativeCourtshipCleanup,
        iN = NativeSelfMirrorSnapshot,
        iK = ClanAfterReconciliation,
        @in = PlayerHeroAssignmentReconciliation,
        il = GovernorCleanupAudit,
        iM = PartyAndArmyCleanupAudit,
        im = PrisonerCleanupAudit
    }
}
