/*
 * Immutable snapshot of a participant's derived siege state, built by ParticipantStateFactory and
 * read by the validator through SiegeStatus.Options. The constructor replaces null strings with
 * empty ones, so every string member is non-null, and HasReason is true only for a non-empty
 * Reason.
 */
using Authority;
using BannerlordTogether;
namespace Diagnostics;
internal readonly struct ParticipantState
{
    public ParticipantState(string localSettlementId, string localPartyId, string remotePartyId, PhaseKind side, QueueKind phase, QualityKind mode, RegionKind role, bool isMerged, bool isHost, string reason)
    {
        LocalSettlementId = localSettlementId ?? string.Empty;
        LocalPartyId = localPartyId ?? string.Empty;
        RemotePartyId = remotePartyId ?? string.Empty;
        Side = side;
        Phase = phase;
        Mode = mode;
        Role = role;
        IsMerged = isMerged;
        IsHost = isHost;
        Reason = reason ?? string.Empty;
    }

    public string LocalSettlementId { get; }

    public string LocalPartyId { get; }

    public string RemotePartyId { get; }

    public PhaseKind Side { get; }

    public QueueKind Phase { get; }

    public QualityKind Mode { get; }

    public RegionKind Role { get; }

    public bool IsMerged { get; }

    public bool IsHost { get; }

    public string Reason { get; }

    public bool HasReason => !string.IsNullOrEmpty(this.Reason);
}
