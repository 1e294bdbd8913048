/*
 * Derives a ParticipantState from raw SiegeStateInput flags. Build first computes a merged flag
 * from the pause, menu and wait inputs, then resolves side, phase, mode, role and reason in that
 * order. Each resolver is an ordered chain in which the first true test decides. Side feeds role
 * and reason, phase feeds reason, and IsHost is true exactly when the mode is QualityKind.Value4.
 */
using Authority;
using BannerlordTogether;
namespace Diagnostics;
internal static class ParticipantStateFactory
{
    internal static ParticipantState Build(in SiegeStateInput input)
    {
        // This merged flag is separate from input.IsMerged; the resolvers read both, so the two
        // can disagree.
        bool isMerged = input.IsAssaultPaused || input.IsMenuOpen || input.HasWaitState;
        PhaseKind side = ResolveSide(in input);
        QueueKind phase = ResolvePhase(in input, isMerged);
        QualityKind mode = ResolveMode(in input, isMerged);
        RegionKind role = ResolveRole(in input, side);
        string reason = ResolveReason(in input, side, phase, isMerged);
        return new ParticipantState(input.LocalSettlementId, input.LocalPartyId, input.RemotePartyId, side, phase, mode, role, isMerged, mode == QualityKind.Value4, reason);
    }

    private static PhaseKind ResolveSide(in SiegeStateInput input)
    {
        if (input.IsClientWaiting)
        {
            return PhaseKind.Value3;
        }

        if (input.IsHostLeader)
        {
            return PhaseKind.Value2;
        }

        if (input.IsMerged)
        {
            return PhaseKind.Value1;
        }

        return PhaseKind.Value0;
    }

    private static QueueKind ResolvePhase(in SiegeStateInput input, bool isMerged)
    {
        if (isMerged)
        {
            if (input.SiegeMode != 0)
            {
                return QueueKind.Value2;
            }

            return QueueKind.Value1;
        }

        if (input.IsRemoteResolved)
        {
            return QueueKind.Value1;
        }

        if (input.HasPendingTakeover)
        {
            return QueueKind.Value2;
        }

        // Reached only when the computed merged flag, IsRemoteResolved and HasPendingTakeover are
        // all false while input.IsMerged is true.
        if (input.IsMerged)
        {
            return QueueKind.Value6;
        }

        return QueueKind.Value0;
    }

    private static QualityKind ResolveMode(in SiegeStateInput input, bool isMerged)
    {
        // A frozen pre-assault wins even when IsSiegeActive is false.
        if (input.IsPreAssaultFrozen)
        {
            return QualityKind.Value1;
        }

        if (!input.IsSiegeActive)
        {
            return QualityKind.Value0;
        }

        if (isMerged)
        {
            return QualityKind.Value4;
        }

        if (input.IsRemoteResolved || input.HasPendingTakeover)
        {
            return QualityKind.Value2;
        }

        return QualityKind.Value3;
    }

    private static RegionKind ResolveRole(in SiegeStateInput input, PhaseKind side)
    {
        // A participant with no side always gets RegionKind.Value0, whatever the other role flags
        // say.
        if (side == PhaseKind.Value0)
        {
            return RegionKind.Value0;
        }

        if (input.IsLeaderAway)
        {
            return RegionKind.Value1;
        }

        if (input.IsTakeoverAcked)
        {
            return RegionKind.Value1;
        }

        if (input.IsRemoteAuthority)
        {
            return RegionKind.Value2;
        }

        if (input.IsPendingMenu)
        {
            return RegionKind.Value3;
        }

        return RegionKind.Value0;
    }

    private static string ResolveReason(in SiegeStateInput input, PhaseKind side, QueueKind phase, bool isMerged)
    {
        if (input.IsRemoteUnresolved)
        {
            return "remote-party-unresolved";
        }

        if (isMerged && side == PhaseKind.Value0)
        {
            return "merged-state-without-siege";
        }

        if (input.IsMenuOpen && input.IsSiegeEventPending)
        {
            return "client-waiting-direct-map-event";
        }

        // Example: IsHostLeader and input.IsMerged set, with no pause, menu or wait flag and
        // neither remote-resolved nor pending takeover, gives side PhaseKind.Value2 and phase
        // QueueKind.Value6, hence active-assault-observer, unless IsRemoteUnresolved is also set.
        if (side == PhaseKind.Value2 && phase == QueueKind.Value6)
        {
            return "active-assault-observer";
        }

        return string.Empty;
    }
}
