/*
 * Immutable tally of what a ghost-party cleanup removed: parties, detached leader heroes and
 * roster heroes, with the roster count defaulting to zero when it is not supplied.
 */
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
namespace BannerlordTogether.Diagnostics;

internal readonly struct CleanupCounts
{
    private readonly int partyCount;

    private readonly int leaderCount;

    private readonly int rosterHeroCount;

    public CleanupCounts(int parties, int leaders, int rosterHeroes = 0)
    {
        partyCount = parties;
        leaderCount = leaders;
        rosterHeroCount = rosterHeroes;
    }

    public int PartyCount => partyCount;

    public int LeaderCount => leaderCount;

    public int RosterHeroCount => rosterHeroCount;
}
