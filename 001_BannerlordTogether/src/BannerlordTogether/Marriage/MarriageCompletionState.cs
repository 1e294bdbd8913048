/*
 * Carries the outcome of a marriage preflight: whether it applied, the two hero ids and the target
 * clan id, plus host-side, romance-capture and cleanup-blocker details, all exposed through getter
 * methods. Null strings become empty and a null blocker list becomes an empty array.
 */
using System;
using System.Collections.Generic;

namespace BannerlordTogether.Marriage;

internal readonly struct MarriageCompletionState
{
    private readonly bool _applied;
    private readonly string _proposerHeroId;
    private readonly string _proposedSpouseHeroId;
    private readonly string _clanAfterMarriageId;
    private readonly bool _hostSide;
    private readonly bool _romanceCaptured;
    private readonly IReadOnlyList<string> _cleanupBlockers;

    /// <summary>
    /// A default instance skips this constructor, so its strings and blocker list stay null rather
    /// than empty.
    /// </summary>
    public MarriageCompletionState(
        bool applied,
        string? proposerHeroId,
        string? proposedSpouseHeroId,
        string? clanAfterMarriageId,
        bool hostSide,
        bool romanceCaptured,
        IReadOnlyList<string>? cleanupBlockers)
    {
        _applied = applied;
        _proposerHeroId = proposerHeroId ?? "";
        _proposedSpouseHeroId = proposedSpouseHeroId ?? "";
        _clanAfterMarriageId = clanAfterMarriageId ?? "";
        _hostSide = hostSide;
        _romanceCaptured = romanceCaptured;
        _cleanupBlockers = cleanupBlockers ?? Array.Empty<string>();
    }

    public bool IsApplied() => _applied;
    public string ProposerHeroId() => _proposerHeroId;
    public string ProposedSpouseHeroId() => _proposedSpouseHeroId;
    public string ClanAfterMarriageId() => _clanAfterMarriageId;
    public bool IsHostSide() => _hostSide;
    public bool IsRomanceCaptured() => _romanceCaptured;
    public IReadOnlyList<string> CleanupBlockers() => _cleanupBlockers;
}
