/*
 * Defines the input and output of spouse migration checks. SpouseProfile is a set of flags for one
 * spouse, and SpouseMigrationEvaluator reads them to build a SpouseMigrationResult. The result
 * pairs a bit set of JoinReasonCode blockers with a parallel list of readable messages, one per
 * failed check. The alias properties return the same data under the names some callers use, and
 * BlockerCount counts the set bits.
 */
using System;
using System.Collections.Generic;
using Authority;

namespace BannerlordTogether.Marriage;

/// <summary>
/// When IsPresent is false the evaluator returns NoOp and ignores every other flag.
/// </summary>
internal readonly struct SpouseProfile
{
    public SpouseProfile(
        LayerKind slot,
        bool isPresent,
        string name,
        bool hasIdentityGap,
        bool hasIdentityConflict,
        bool leadsParty,
        bool inArmy,
        bool isGovernor,
        bool isCaptive,
        bool isQuestBound,
        bool inEncounter,
        bool hasFamilyLifecycle)
    {
        this.Slot = slot;
        this.IsPresent = isPresent;
        this.Name = name ?? "";
        this.HasIdentityGap = hasIdentityGap;
        this.HasIdentityConflict = hasIdentityConflict;
        this.LeadsParty = leadsParty;
        this.InArmy = inArmy;
        this.IsGovernor = isGovernor;
        this.IsCaptive = isCaptive;
        this.IsQuestBound = isQuestBound;
        this.InEncounter = inEncounter;
        this.HasFamilyLifecycle = hasFamilyLifecycle;
    }

    public LayerKind Slot { get; }

    public bool IsPresent { get; }

    public string Name { get; }

    public bool HasIdentityGap { get; }

    public bool HasIdentityConflict { get; }

    public bool LeadsParty { get; }

    public bool InArmy { get; }

    public bool IsGovernor { get; }

    public bool IsCaptive { get; }

    public bool IsQuestBound { get; }

    public bool InEncounter { get; }

    public bool HasFamilyLifecycle { get; }
}

internal readonly struct SpouseMigrationResult
{
    public SpouseMigrationResult(
        SpouseMigrationOutcome outcome,
        LayerKind slot,
        string spouseName,
        JoinReasonCode blockers,
        IReadOnlyList<string> reasons)
    {
        this.Outcome = outcome;
        this.Slot = slot;
        this.SpouseName = spouseName ?? "";
        this.Blockers = blockers;
        // Turns a null list into an empty array, so Reasons.Count and iteration never need a null
        // check.
        this.Reasons = reasons ?? Array.Empty<string>();
    }

    public SpouseMigrationOutcome Outcome { get; }

    public LayerKind Slot { get; }

    public string SpouseName { get; }

    public JoinReasonCode Blockers { get; }

    public IReadOnlyList<string> Reasons { get; }

    // Other names the callers use for the fields above.
    public string SpouseHeroId => this.SpouseName;

    public JoinReasonCode BlockingReasons => this.Blockers;

    public IReadOnlyList<string> BlockingMessages => this.Reasons;

    public int BlockerCount => CountBlockers(this.Blockers);

    /// <summary>
    /// Each `bits &amp;= bits - 1` clears the lowest set bit, so the loop runs once per set bit;
    /// for example, 0b1010 becomes 0b1000 and then 0, giving 2.
    /// </summary>
    private static int CountBlockers(JoinReasonCode blockers)
    {
        var count = 0;
        var bits = (int)blockers;
        while (bits != 0)
        {
            bits &= bits - 1;
            count++;
        }

        return count;
    }
}
