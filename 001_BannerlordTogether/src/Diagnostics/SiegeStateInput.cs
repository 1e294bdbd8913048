/*
 * Mutable set of raw flags and ids that a caller fills in and passes as an in argument to
 * ParticipantStateFactory.Build. The string ids may be left null because ParticipantState turns
 * them into empty strings. The factory's computed merged state comes from the pause, menu and wait
 * flags, not from IsMerged.
 */
using Authority;
using BannerlordTogether;
namespace Diagnostics;
internal struct SiegeStateInput
{
    public string LocalSettlementId { get; set; }

    public string LocalPartyId { get; set; }

    public string RemotePartyId { get; set; }

    public bool IsPreAssaultFrozen { get; set; }

    public bool IsSiegeActive { get; set; }

    public bool IsMerged { get; set; }

    public bool IsHostLeader { get; set; }

    public bool IsClientWaiting { get; set; }

    public bool IsRemoteResolved { get; set; }

    public bool HasPendingTakeover { get; set; }

    public bool IsHostLeaving { get; set; }

    public bool IsClientLeaving { get; set; }

    public bool IsSiegeEventPending { get; set; }

    public bool IsAssaultPaused { get; set; }

    public bool IsMenuOpen { get; set; }

    public bool HasWaitState { get; set; }

    public MergedSiegeMode SiegeMode { get; set; }

    public bool IsLeaderAway { get; set; }

    public bool IsTakeoverAcked { get; set; }

    public bool IsRemoteAuthority { get; set; }

    public bool IsPendingMenu { get; set; }

    public bool IsRemoteUnresolved { get; set; }
}
