/*
 * Decides whether a player may leave the shared clan. A LeaveRequest gathers the mode, the leaving
 * slot, the acting authority, the saved clan snapshot and the fief and governor counts.
 * LeaveEvaluator.Evaluate checks every rule instead of stopping at the first failure, so one
 * LeaveDecision can carry several reason codes. LeavePreviewBuilder turns these same codes into
 * readable text.
 */
using System;
using System.Collections.Generic;
using Authority;

namespace BannerlordTogether.Marriage;

/// <summary>
/// The counts default to 0, so callers that leave them out pass the fief and governor checks.
/// </summary>
internal readonly struct LeaveRequest
{
    public LeaveRequest(
        ScopeKind mode,
        LayerKind slot,
        LayerKind authority,
        ClanSnapshot clan,
        int fiefCount = 0,
        int governorCount = 0)
    {
        Mode = mode;
        Slot = slot;
        Authority = authority;
        Clan = clan;
        FiefCount = fiefCount;
        GovernorCount = governorCount;
    }

    public ScopeKind Mode { get; }

    public LayerKind Slot { get; }

    public LayerKind Authority { get; }

    public ClanSnapshot Clan { get; }

    public int FiefCount { get; }

    public int GovernorCount { get; }
}

internal readonly struct LeaveDecision
{
    public LeaveDecision(
        LeaveOutcome outcome,
        LayerKind slot,
        LayerKind authority,
        ClanSnapshot clan,
        IReadOnlyList<string> reasons)
    {
        Outcome = outcome;
        Slot = slot;
        Authority = authority;
        Clan = clan;
        Reasons = reasons ?? Array.Empty<string>();
    }

    public LeaveOutcome Outcome { get; }

    public LayerKind Slot { get; }

    public LayerKind Authority { get; }

    public ClanSnapshot Clan { get; }

    public IReadOnlyList<string> Reasons { get; }

    public IReadOnlyList<string> BlockingReasons => Reasons;

    /// <summary>
    /// Needs both a Clean outcome and an empty reason list.
    /// </summary>
    public bool IsAllowed => this.Outcome == LeaveOutcome.Clean && this.Reasons.Count == 0;
}

internal static class LeaveEvaluator
{
    internal static LeaveDecision Evaluate(LeaveRequest input)
    {
        var reasons = new List<string>();
        // Only ScopeKind.Value2 is accepted as the mode, and only LayerKind.Value1 as the
        // authority.
        if (input.Mode != ScopeKind.Value2)
        {
            reasons.Add("leave-requires-shared-clan-mode");
        }

        if (input.Authority != LayerKind.Value1)
        {
            reasons.Add("host-authority-required");
        }

        if (input.Slot == LayerKind.Value0)
        {
            reasons.Add("leaving-slot-required");
        }

        // Because of the else-if, the owner is compared only for a complete snapshot, so a missing
        // baseline yields one reason, not two.
        if (!input.Clan.IsComplete)
        {
            reasons.Add("dormant-clan-identity-baseline-required");
        }
        else if (input.Clan.Slot != input.Slot)
        {
            reasons.Add("dormant-clan-owner-mismatch");
        }

        if (input.FiefCount > 0)
        {
            reasons.Add("fief-leave-retention-unresolved");
        }

        if (input.GovernorCount > 0)
        {
            reasons.Add("governor-remove-before-leave");
        }

        // The outcome is Clean only when no reason was added, and the decision always records
        // LayerKind.Value1 as authority whatever the input held. For example, a valid request with
        // FiefCount 2 gives one reason, "fief-leave-retention-unresolved", and a Blocked outcome.
        return new LeaveDecision(
            reasons.Count == 0 ? LeaveOutcome.Clean : LeaveOutcome.Blocked,
            input.Slot,
            LayerKind.Value1,
            input.Clan,
            reasons.ToArray());
    }
}
