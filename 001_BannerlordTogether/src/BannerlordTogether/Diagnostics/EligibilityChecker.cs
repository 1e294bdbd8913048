/*
 * Turns gathered facts about a party and the client into diagnostic results. EligibilityChecker
 * runs PartyFacts through an ordered chain of checks and returns the first matching reason as a
 * Verdict. AccessRule and OutcomeSelector are separate decision functions over plain booleans.
 * FlagCollection keeps a set of PauseReason values and renders it as a comma-separated string. The
 * static helpers hold no state, so only a FlagCollection carries anything between calls, until
 * Reset clears it.
 */
using System;
using System.Collections.Generic;

namespace BannerlordTogether.Diagnostics
{
    /// <summary>
    /// The default value has every flag false and both counts zero, which Evaluate stops at the
    /// first check as not-client.
    /// </summary>
    internal struct PartyFacts
    {
        public bool IsClient { get; set; }

        public bool IsBanditLike { get; set; }

        public bool IsMainParty { get; set; }

        public bool IsGhostOrCoop { get; set; }

        public bool IsAuthoritative { get; set; }

        public bool IsStale { get; set; }

        public bool IsMobileActive { get; set; }

        public bool HasPartyBase { get; set; }

        public bool IsPartyBaseActive { get; set; }

        public bool HasMemberRoster { get; set; }

        public int MemberCount { get; set; }

        public int HealthyMemberCount { get; set; }
    }

    /// <summary>
    /// Reason is never null because the constructor maps null to an empty string.
    /// </summary>
    internal readonly struct Verdict
    {
        public bool FromFacts { get; }

        public string Reason { get; }

        public Verdict(bool fromFacts, string reason)
        {
            FromFacts = fromFacts;
            Reason = reason ?? "";
        }
    }

    internal static class EligibilityChecker
    {
        /// <summary>
        /// The first failing check decides the reason, so reordering changes which reason is
        /// reported when several apply. The first five checks and the final fall-through give
        /// FromFacts false, while the six party-state checks give FromFacts true.
        /// </summary>
        internal static Verdict Evaluate(in PartyFacts facts)
        {
            Verdict verdict;
            if (!facts.IsClient)
            {
                verdict = Reject("not-client");
            }
            else if (!facts.IsBanditLike)
            {
                verdict = Reject("not-bandit-like");
            }
            else if (facts.IsMainParty)
            {
                verdict = Reject("main-party");
            }
            else if (facts.IsGhostOrCoop)
            {
                verdict = Reject("ghost-or-coop");
            }
            else if (facts.IsAuthoritative)
            {
                verdict = Reject("authoritative-evidence");
            }
            else if (!facts.IsMobileActive)
            {
                verdict = Reject(in facts, "mobile-inactive");
            }
            else if (!facts.HasPartyBase)
            {
                verdict = Reject(in facts, "party-base-null");
            }
            else if (!facts.IsPartyBaseActive)
            {
                verdict = Reject(in facts, "party-base-inactive");
            }
            else if (!facts.HasMemberRoster)
            {
                verdict = Reject(in facts, "member-roster-null");
            }
            else if (facts.MemberCount <= 0)
            {
                verdict = Reject(in facts, "zero-members");
            }
            else if (facts.HealthyMemberCount <= 0)
            {
                verdict = Reject(in facts, "zero-healthy-members");
            }
            else
            {
                // Reached only when every check passes, and the verdict carries reason "valid"
                // with FromFacts false.
                verdict = Reject("valid");
            }
            return verdict;
        }

        private static Verdict Reject(string reason)
        {
            return new Verdict(fromFacts: false, reason);
        }

        /// <summary>
        /// Adds a prefix when the facts are stale, so IsStale true with IsMobileActive false yields
        /// "stale-frozen-mobile-inactive".
        /// </summary>
        private static Verdict Reject(in PartyFacts facts, string reason)
        {
            return new Verdict(fromFacts: true, facts.IsStale ? ("stale-frozen-" + reason) : reason);
        }
    }

    internal static class AccessRule
    {
        /// <summary>
        /// Returns acceptedState only when the state has been checked, enabled is true and
        /// localHostEnabled is false. For example (true, false, true, false) returns false, taken
        /// from acceptedState, and any other combination returns false outright.
        /// </summary>
        internal static bool Permits(bool enabled, bool localHostEnabled, bool hasCheckedState, bool acceptedState)
        {
            if (!hasCheckedState)
            {
                return false;
            }
            if (localHostEnabled || !enabled)
            {
                return false;
            }
            return acceptedState;
        }
    }

    internal static class OutcomeSelector
    {
        /// <summary>
        /// Earlier checks take precedence, so a non-client always gets BaseSingleplayer whatever
        /// the other arguments are. AuthoritativeHostControlled needs a non-main party on a
        /// multiplayer client, no ghost or coop spectator, and authoritative control asserted
        /// locally.
        /// </summary>
        internal static Outcome SelectOutcome(bool isMultiplayerClient, bool isNonMainParty, bool isGhostOrCoopSpectator, bool authoritativeControlAssertedLocally)
        {
            if (!isMultiplayerClient)
            {
                return Outcome.BaseSingleplayer;
            }
            if (!isNonMainParty)
            {
                return Outcome.MainParty;
            }
            if (isGhostOrCoopSpectator)
            {
                return Outcome.GhostCoopSpectator;
            }
            if (!authoritativeControlAssertedLocally)
            {
                return Outcome.SuspendedNonAuthoritative;
            }
            return Outcome.AuthoritativeHostControlled;
        }
    }

    internal sealed class FlagCollection
    {
        private readonly HashSet<PauseReason> _emittedEvents = new HashSet<PauseReason>();

        public bool HasFlags
        {
            get
            {
                return _emittedEvents.Count > 0;
            }
        }

        public bool Contains(PauseReason reason)
        {
            return _emittedEvents.Contains(reason);
        }

        /// <summary>
        /// Returns true only if the set changed, so setting a flag already present or clearing one
        /// that is absent returns false.
        /// </summary>
        public bool SetFlag(PauseReason reason, bool set)
        {
            if (!set)
            {
                return _emittedEvents.Remove(reason);
            }
            return _emittedEvents.Add(reason);
        }

        public string Describe()
        {
            if (_emittedEvents.Count == 0)
            {
                return "none";
            }
            List<string> list = new List<string>();
            // Walking the enum values instead of the set gives an output order that does not
            // depend on insertion order: the order Enum.GetValues returns.
            PauseReason[] array = (PauseReason[])Enum.GetValues(typeof(PauseReason));
            foreach (PauseReason pauseReason in array)
            {
                if (_emittedEvents.Contains(pauseReason))
                {
                    list.Add(pauseReason.ToString());
                }
            }
            return string.Join(",", list);
        }

        /// <summary>
        /// Gives the same string as Describe, including "none" when the set is empty.
        /// </summary>
        public string ActiveReasonList()
        {
            return Describe();
        }

        public void Reset()
        {
            _emittedEvents.Clear();
        }
    }
}
