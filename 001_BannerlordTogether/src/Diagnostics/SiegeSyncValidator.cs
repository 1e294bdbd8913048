/*
 * Checks an expected siege record against the current siege status and reports the first mismatch
 * as a SiegeParticipant carrying a failure state and the current side. Validate runs a fixed
 * sequence of checks, so when several apply, the order decides which reason is reported. The
 * nested PolicyBuilder and AlignmentChecker supply the per-party checks, which DescribeAlignments
 * reruns without stopping. Failures are built through Invalid (SideKind.Value1) and the one
 * allowed phase change through Transition (SideKind.Value2); a full pass uses SideKind.Value0.
 */
using System;
using Authority;
using BannerlordTogether;
namespace Diagnostics;
internal static class SiegeSyncValidator
{
    internal static SiegeParticipant Validate(in SiegeRecord expected, in SiegeStatus current)
    {
        PhaseKind phase;
        bool isDefenderInsideMerged;
        PartyFlags policy;
        PartySnapshot hostAlignment, remoteAlignment;
        ParticipantState state = current.Options();
        // The reported phase is the current side, read before any check, so even the earliest
        // failures carry it.
        phase = state.Side;
        // A locked status ends validation at once as outcome-applied, before activity or identity
        // are looked at.
        if (current.IsLocked())
        {
            return Invalid(SizeKind.Value16, phase);
        }

        if (!current.IsActive())
        {
            return Invalid(SizeKind.Value1, phase);
        }

        string settlementId = expected.Title();
        state = current.Options();
        // Settlement ids are compared ordinally, so a difference in case alone counts as
        // settlement-changed.
        if (!string.Equals(settlementId, state.LocalSettlementId, StringComparison.Ordinal))
        {
            return Invalid(SizeKind.Value2, phase);
        }

        // An expected siege phase (PhaseKind.Value1 or Value2) with no current side reports
        // siege-missing.
        if (IsSiegePhase(expected.Target()) && phase == PhaseKind.Value0)
        {
            return Invalid(SizeKind.Value3, phase);
        }

        // The defender-inside merged case relaxes both the siege-event check below and the phase
        // check further down.
        isDefenderInsideMerged = IsDefenderInsideMerged(in expected);
        if (!string.IsNullOrEmpty(expected.Note()) && !string.IsNullOrEmpty(current.Banner()) && !isDefenderInsideMerged && !string.Equals(expected.Note(), current.Banner(), StringComparison.Ordinal))
        {
            return Invalid(SizeKind.Value17, phase);
        }

        // This catches every mismatch against an expected PhaseKind.Value2, so the phase check
        // below never sees an expected assault phase.
        if (expected.Target() == PhaseKind.Value2 && phase != PhaseKind.Value2)
        {
            return Invalid(SizeKind.Value5, phase);
        }

        // A zero on either side skips the check; e.g. Seed 3 against Strength 0 passes, while 3
        // against 4 fails as battle-resolved.
        if (expected.Seed() != 0 && current.Strength() != 0 && expected.Seed() != current.Strength())
        {
            return Invalid(SizeKind.Value6, phase);
        }

        bool tolerated;
        // Example: expected PhaseKind.Value1 with current PhaseKind.Value2 returns a Transition
        // rather than an Invalid, both tagged phase-changed; in the defender-inside case a current
        // PhaseKind.Value0 or Value1 is accepted and checking goes on.
        if (expected.Target() != phase)
        {
            tolerated = isDefenderInsideMerged && (phase == PhaseKind.Value0 || phase == PhaseKind.Value1);
            if (!tolerated && IsPreAssaultToAssault(expected.Target(), phase))
            {
                return Transition(SizeKind.Value4, phase);
            }

            if (!tolerated)
            {
                return Invalid(SizeKind.Value4, phase);
            }
        }

        // QueueKind.Value0 in the record skips this check, so any current phase queue is accepted.
        if (expected.Origin() != QueueKind.Value0)
        {
            state = current.Options();
            if (state.Phase != expected.Origin())
            {
                return Invalid(SizeKind.Value8, phase);
            }
        }

        // Host and remote parties go through the same AlignmentChecker with timing tags 1 and 2,
        // which are echoed in the snapshot; the host is checked first, so its failure hides any
        // remote one.
        policy = PolicyBuilder.Create(in expected, in current);
        int hostTiming = 1;
        PartyIdentity expectedParty = expected.Attacker();
        PartyIdentity currentParty = current.Host();
        // For the host, current.IsReady supplies readiness and current.IsHidden the legality flag;
        // the remote check uses IsPaused and IsSynced in those roles.
        hostAlignment = AlignmentChecker.Check((TimingKind)hostTiming, in expectedParty, in currentParty, current.IsReady(), current.IsHidden(), in policy);
        if (hostAlignment.HasState)
        {
            return Invalid(hostAlignment.State, phase);
        }

        int remoteTiming = 2;
        expectedParty = expected.Defender();
        currentParty = current.Guest();
        remoteAlignment = AlignmentChecker.Check((TimingKind)remoteTiming, in expectedParty, in currentParty, current.IsPaused(), current.IsSynced(), in policy);
        if (remoteAlignment.HasState)
        {
            return Invalid(remoteAlignment.State, phase);
        }

        // An observer named in the record must have a current escort (else leader-missing) and
        // must then match its identity (else command-owner-changed); both checks are skipped when
        // the record names no observer.
        expectedParty = expected.Observer();
        if (!expectedParty.IsEmpty)
        {
            expectedParty = current.Escort();
            if (expectedParty.IsEmpty)
            {
                return Invalid(SizeKind.Value11, phase);
            }
        }

        expectedParty = expected.Observer();
        if (!expectedParty.IsEmpty)
        {
            expectedParty = expected.Observer();
            currentParty = current.Escort();
            if (!expectedParty.MatchesIdentity(in currentParty))
            {
                return Invalid(SizeKind.Value10, phase);
            }
        }

        // A route mismatch reuses command-owner-changed, so that reason alone does not tell an
        // escort change from a role change.
        if (expected.Route() != RegionKind.Value0)
        {
            RegionKind route = expected.Route();
            state = current.Options();
            if (route != state.Role)
            {
                return Invalid(SizeKind.Value10, phase);
            }
        }

        if (!string.IsNullOrEmpty(expected.Code()) && !string.IsNullOrEmpty(current.Faction()) && !string.Equals(expected.Code(), current.Faction(), StringComparison.Ordinal))
        {
            return Invalid(SizeKind.Value15, phase);
        }

        // When Schedule is set, a lease label is compared even when current.Culture() is empty,
        // unlike the owner check above it.
        if (expected.Schedule() != 0 && !string.IsNullOrEmpty(expected.Label()) && !string.Equals(expected.Label(), current.Culture(), StringComparison.Ordinal))
        {
            return Invalid(SizeKind.Value14, phase);
        }

        // Expiry needs a positive duration and non-default times on both sides; e.g. Updated at T,
        // Duration of five minutes and Timestamp at T plus six minutes gives lease-expired, while
        // exactly five minutes still passes because the test is strictly greater.
        if (expected.Duration() > TimeSpan.Zero)
        {
            DateTime updated = expected.Updated();
            DateTime empty;
            empty = default;
            if (updated != empty)
            {
                DateTime timestamp = current.Timestamp();
                empty = default;
                if (timestamp != empty && current.Timestamp() - expected.Updated() > expected.Duration())
                {
                    return Invalid(SizeKind.Value13, phase);
                }
            }
        }

        // Only a record carrying a token requires the current status to be online.
        if (!string.IsNullOrEmpty(expected.Token()) && !current.IsOnline())
        {
            return Invalid(SizeKind.Value12, phase);
        }

        return new SiegeParticipant(SideKind.Value0, SizeKind.Value0, phase);
    }

    /// <summary>
    /// Values with no case fall back to the enum's own name, so every SizeKind still prints
    /// something.
    /// </summary>
    internal static string DescribeReason(SizeKind reason)
    {
        switch (reason)
        {
            case SizeKind.Value0:
                return "none";
            case SizeKind.Value1:
                return "settlement-missing";
            case SizeKind.Value2:
                return "settlement-changed";
            case SizeKind.Value3:
                return "siege-missing";
            case SizeKind.Value4:
                return "phase-changed";
            case SizeKind.Value5:
                return "battle-missing";
            case SizeKind.Value6:
                return "battle-resolved";
            case SizeKind.Value7:
                return "participant-missing";
            case SizeKind.Value8:
                return "participant-side-invalid";
            case SizeKind.Value9:
                return "side-legality-invalid";
            case SizeKind.Value10:
                return "command-owner-changed";
            case SizeKind.Value11:
                return "leader-missing";
            case SizeKind.Value12:
                return "menu-incompatible";
            case SizeKind.Value13:
                return "lease-expired";
            case SizeKind.Value14:
                return "lease-mismatch";
            case SizeKind.Value15:
                return "owner-changed";
            case SizeKind.Value16:
                return "outcome-applied";
            case SizeKind.Value17:
                return "siege-event-changed";
            default:
                return reason.ToString();
        }
    }

    /// <summary>
    /// Runs the same two alignment checks as Validate but keeps both results, giving text such as
    /// "host=&lt;timing&gt;:none remote=&lt;timing&gt;:participant-missing"; none of Validate's
    /// other checks are applied.
    /// </summary>
    internal static string DescribeAlignments(in SiegeRecord expected, in SiegeStatus current)
    {
        PartyFlags policy = PolicyBuilder.Create(in expected, in current);
        int hostTiming = 1;
        PartySnapshot hostAlignment, remoteAlignment;
        PartyIdentity expectedParty = expected.Attacker();
        PartyIdentity currentParty = current.Host();
        hostAlignment = AlignmentChecker.Check((TimingKind)hostTiming, in expectedParty, in currentParty, current.IsReady(), current.IsHidden(), in policy);
        int remoteTiming = 2;
        expectedParty = expected.Defender();
        currentParty = current.Guest();
        remoteAlignment = AlignmentChecker.Check((TimingKind)remoteTiming, in expectedParty, in currentParty, current.IsPaused(), current.IsSynced(), in policy);
        return "host=" + FormatAlignment(in hostAlignment) + " remote=" + FormatAlignment(in remoteAlignment);
    }

    internal static string FormatAlignment(in PartySnapshot alignment)
    {
        return $"{alignment.Timing}:{DescribeReason(alignment.State)}";
    }

    internal static PartyFlags BuildPolicy(in SiegeRecord expected, in SiegeStatus current)
    {
        return PolicyBuilder.Create(in expected, in current);
    }

    /// <summary>
    /// This is exactly the negation of IsDefenderInsideMerged, so readiness is required in every
    /// case except the defender-inside merged one.
    /// </summary>
    private static bool RequiresReadyParticipants(in SiegeRecord expected)
    {
        return expected.Mode() != MergedSiegeMode.DefenderInsideSettlement || !(expected.Destination() == QualityKind.Value4);
    }

    private static bool IsDefenderInsideMerged(in SiegeRecord expected)
    {
        return expected.Mode() == MergedSiegeMode.DefenderInsideSettlement && expected.Destination() == QualityKind.Value4;
    }

    /// <summary>
    /// Side legality is off for the defender-inside mode, and also for the default mode when either
    /// the record's battle scope or the current encounter's scope is ScopeKind.Value1 or Value2; it
    /// is on otherwise.
    /// </summary>
    private static bool EnforcesSideLegality(in SiegeRecord expected, in SiegeStatus current)
    {
        if (expected.Mode() == MergedSiegeMode.DefenderInsideSettlement)
        {
            return false;
        }

        if (expected.Mode() == 0)
        {
            if (IsBattleScope(expected.Battle()) || IsBattleScope(current.Encounter()))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsBattleScope(ScopeKind scope)
    {
        return scope == ScopeKind.Value1 || scope == ScopeKind.Value2;
    }

    private static bool IsSiegePhase(PhaseKind phase)
    {
        return phase == PhaseKind.Value1 || phase == PhaseKind.Value2;
    }

    private static bool IsPreAssaultToAssault(PhaseKind expectedPhase, PhaseKind currentPhase)
    {
        return expectedPhase == PhaseKind.Value1 && currentPhase == PhaseKind.Value2;
    }

    private static SiegeParticipant Invalid(SizeKind reason, PhaseKind phase)
    {
        return new SiegeParticipant(SideKind.Value1, reason, phase);
    }

    private static SiegeParticipant Transition(SizeKind reason, PhaseKind phase)
    {
        return new SiegeParticipant(SideKind.Value2, reason, phase);
    }

    private static class PolicyBuilder
    {
        /// <summary>
        /// The second and third flags are always opposites, both following EnforcesSideLegality;
        /// the first follows RequiresReadyParticipants.
        /// </summary>
        internal static PartyFlags Create(in SiegeRecord expected, in SiegeStatus current)
        {
            bool enforcesSideLegality = SiegeSyncValidator.EnforcesSideLegality(in expected, in current);
            return new PartyFlags(SiegeSyncValidator.RequiresReadyParticipants(in expected), enforcesSideLegality, !enforcesSideLegality);
        }
    }

    private static class AlignmentChecker
    {
        /// <summary>
        /// Checks run in order. When no party is expected, the check passes outright
        /// (UnitKind.Value0). A missing or different current party gives participant-missing.
        /// Readiness is checked next, but only if policy.IsPrimary asks for it, and legality comes
        /// last.
        /// </summary>
        internal static PartySnapshot Check(TimingKind timing, in PartyIdentity expected, in PartyIdentity current, bool isReady, bool isLegal, in PartyFlags policy)
        {
            if (expected.IsEmpty)
            {
                return new PartySnapshot(timing, UnitKind.Value0, SizeKind.Value0);
            }

            if (current.IsEmpty || !expected.MatchesIdentity(in current))
            {
                return new PartySnapshot(timing, UnitKind.Value1, SizeKind.Value7);
            }

            if (policy.IsPrimary && !isReady)
            {
                return new PartySnapshot(timing, UnitKind.Value3, SizeKind.Value8);
            }

            // An illegal party fails as side-legality-invalid only when policy.IsSecondary is set;
            // otherwise it is only tagged UnitKind.Value5 and keeps the none state.
            if (!isLegal)
            {
                if (!policy.IsSecondary)
                {
                    return new PartySnapshot(timing, UnitKind.Value5, SizeKind.Value0);
                }

                return new PartySnapshot(timing, UnitKind.Value4, SizeKind.Value9);
            }

            return new PartySnapshot(timing, UnitKind.Value2, SizeKind.Value0);
        }
    }
}
