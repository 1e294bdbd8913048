using System;
using System.Collections.Generic;

namespace BannerlordTogether.Marriage
{
    /// <summary>The hero state that decides which cleanups a clan move needs.</summary>
    internal readonly struct Bl002ClanAfterCleanupContext
    {
        public Bl002ClanAfterCleanupContext(bool clanWillChange, bool isHumanPlayer, bool isGovernor, bool inParty, bool isPrisoner)
        {
            ClanWillChange = clanWillChange;
            IsHumanPlayer = isHumanPlayer;
            IsGovernor = isGovernor;
            InParty = inParty;
            IsPrisoner = isPrisoner;
        }

        public bool ClanWillChange { get; }
        public bool IsHumanPlayer { get; }
        public bool IsGovernor { get; }
        public bool InParty { get; }
        public bool IsPrisoner { get; }
    }

    /// <summary>Cleanup steps a clan move needs and the blockers still open; null becomes empty.</summary>
    internal readonly struct Bl002ClanAfterCleanupBlockers
    {
        public Bl002ClanAfterCleanupBlockers(ClanCleanupStep step, IReadOnlyList<string> blockers)
        {
            Step = step;
            Blockers = blockers ?? Array.Empty<string>();
        }

        public ClanCleanupStep Step { get; }
        public IReadOnlyList<string> Blockers { get; }
        public bool Ready => Blockers.Count == 0;
        public string Reason => Blockers.Count == 0 ? "" : Blockers[0];
    }

    internal static class Bl002ClanAfterMarriagePolicy
    {
        /// <summary>
        /// A hero that keeps its clan needs nothing; otherwise each attachment the move would
        /// disturb adds its cleanup step and a blocker, in the order player, governor, party,
        /// prisoner.
        /// </summary>
        internal static Bl002ClanAfterCleanupBlockers ResolvePreflight(Bl002ClanAfterCleanupContext context)
        {
            var step = ClanCleanupStep.None;
            var blockers = new List<string>();
            if (!context.ClanWillChange)
            {
                return new Bl002ClanAfterCleanupBlockers(step, blockers);
            }

            if (context.IsHumanPlayer)
            {
                step |= ClanCleanupStep.InfluencePiggyBankRoutingAudit;
                blockers.Add("clan-after-player-cleanup-required");
            }

            if (context.IsGovernor)
            {
                step |= ClanCleanupStep.GovernorCleanupAudit;
                blockers.Add("clan-after-governor-cleanup-required");
            }

            if (context.InParty)
            {
                step |= ClanCleanupStep.CompletionPartyCleanupAudit;
                blockers.Add("clan-after-party-cleanup-required");
            }

            if (context.IsPrisoner)
            {
                step |= ClanCleanupStep.PartyPrisonerCleanupAudit;
                blockers.Add("clan-after-prisoner-cleanup-required");
            }

            return new Bl002ClanAfterCleanupBlockers(step, blockers.ToArray());
        }
    }
}
