/*
 * Builds a SpouseMigrationResult from a SpouseProfile. An absent spouse gives NoOp, with an empty
 * name and no blockers. For a present spouse, the flags are checked in a fixed order, and each
 * check that fails ORs one JoinReasonCode bit into the result and appends one message. Reasons
 * therefore follow the order of the checks, and the outcome is Clean only when no bit is set.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether.Marriage;

namespace TestCommands;

internal static class SpouseMigrationEvaluator
{
    public static SpouseMigrationResult Evaluate(SpouseProfile input)
    {
        // The slot is kept but the name is dropped, so SpouseName is "" for NoOp results.
        if (!input.IsPresent)
        {
            return new SpouseMigrationResult(
                SpouseMigrationOutcome.NoOp,
                input.Slot,
                "",
                JoinReasonCode.None,
                Array.Empty<string>());
        }

        var blockers = JoinReasonCode.None;
        var reasons = new List<string>();

        // A gap and a conflict share one check, so having both adds one bit and one message.
        AddIf(input.HasIdentityGap || input.HasIdentityConflict,
            JoinReasonCode.UnsafeSpouseIdentity,
            "Spouse identity is unsafe for shared-clan migration.",
            ref blockers,
            reasons);

        AddIf(input.IsGovernor,
            JoinReasonCode.Governor,
            "Spouse is a governor. Remove the governor assignment before merging or leaving.",
            ref blockers,
            reasons);

        AddIf(input.IsCaptive,
            JoinReasonCode.Prisoner,
            "Spouse is a prisoner or captive and cannot safely migrate.",
            ref blockers,
            reasons);

        AddIf(input.LeadsParty,
            JoinReasonCode.PartyLeader,
            "Spouse leads a party and needs a named cleanup path before migration.",
            ref blockers,
            reasons);

        AddIf(input.InArmy,
            JoinReasonCode.ArmyMember,
            "Spouse is in an army and needs a named cleanup path before migration.",
            ref blockers,
            reasons);

        AddIf(input.IsQuestBound,
            JoinReasonCode.ActiveQuest,
            "Spouse is quest-bound or issue-bound and cannot safely migrate.",
            ref blockers,
            reasons);

        AddIf(input.InEncounter,
            JoinReasonCode.Encounter,
            "Spouse is involved in an active encounter, siege, raid, or map event.",
            ref blockers,
            reasons);

        AddIf(input.HasFamilyLifecycle,
            JoinReasonCode.PregnancyLifecyclePending,
            "Pregnancy, children, succession, inheritance, and broad family lifecycle state are blocked for this release.",
            ref blockers,
            reasons);

        // For example, a spouse who is both governor and captive gets Governor|Prisoner, the two
        // messages in that order, and a Blocked outcome.
        return new SpouseMigrationResult(
            blockers == JoinReasonCode.None
                ? SpouseMigrationOutcome.Clean
                : SpouseMigrationOutcome.Blocked,
            input.Slot,
            input.Name,
            blockers,
            reasons.ToArray());
    }

    /// <summary>
    /// blockers is passed by ref because the enum is a value type and the OR must reach the
    /// caller's variable.
    /// </summary>
    private static void AddIf(
        bool condition,
        JoinReasonCode blocker,
        string reason,
        ref JoinReasonCode blockers,
        List<string> reasons)
    {
        // When the condition is false, both the bit set and the list are left unchanged.
        if (!condition)
        {
            return;
        }

        blockers |= blocker;
        reasons.Add(reason);
    }
}
