/*
 * Checks whether a hero and party pair can act as a recruiter, and writes rate-limited diagnostic
 * lines when a party fails that check or a recruitment is skipped. IsInvalidRecruiter is the
 * strict form. IsInvalidRecruiterSoft accepts a null hero and skips the leader comparison when the
 * party is null. CheckPartySanity runs the strict check on the host and logs failures. Every log
 * line goes through TryThrottle, which keeps one lock-guarded dictionary of next-allowed UTC times
 * per throttle. Sanity lines use a 60 s window and both skip loggers share a 30 s window.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;

namespace Authority
{
    internal static class RecruitmentGuard
    {
        /// <summary>
        /// Keyed by "partyId|reason". Each value is the UTC time before which another sanity line
        /// for that key is suppressed, so each reason for the same party has its own window.
        /// </summary>
        private static readonly Dictionary<string, DateTime> sanityThrottle = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Both skip loggers use this dictionary. A RecruitPrisonersAi skip and an OnTroopRecruited
        /// skip that produce the same key therefore suppress each other for 30 s.
        /// </summary>
        private static readonly Dictionary<string, DateTime> recruitThrottle = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly TimeSpan sanityThrottleInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan recruitThrottleInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Returns true with a reason code for the first failing check, in this order: pending host
        /// removal, null hero, dead hero, null HeroDeveloper, null party, leader mismatch. The
        /// pending-remove check comes first, so it receives the party exactly as passed, even
        /// before the null-party check.
        /// </summary>
        internal static bool IsInvalidRecruiter(Hero hero, MobileParty party, out string reason)
        {
            if (BannerlordTogether.LordPartySyncBehavior.IsPendingHostRemove(party))
            {
                reason = "pending-host-remove";
                return true;
            }
            if (hero == null)
            {
                reason = "hero-null";
                return true;
            }
            if (hero.IsDead)
            {
                reason = "hero-dead";
                return true;
            }
            if (hero.HeroDeveloper == null)
            {
                reason = "hero-developer-null";
                return true;
            }
            if (party == null)
            {
                reason = "party-null";
                return true;
            }
            if (party.LeaderHero != hero)
            {
                reason = "party-leader-mismatch";
                return true;
            }

            // A valid pair yields an empty reason, not null.
            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Uses the same order as the strict check, but a null hero counts as valid, and a null
        /// party skips the leader comparison. For example, a null hero with any party not pending
        /// removal returns false with an empty reason, where the strict check returns "hero-null".
        /// </summary>
        internal static bool IsInvalidRecruiterSoft(Hero hero, MobileParty party, out string reason)
        {
            if (BannerlordTogether.LordPartySyncBehavior.IsPendingHostRemove(party))
            {
                reason = "pending-host-remove";
                return true;
            }
            if (hero == null)
            {
                reason = string.Empty;
                return false;
            }
            if (hero.IsDead)
            {
                reason = "hero-dead";
                return true;
            }
            if (hero.HeroDeveloper == null)
            {
                reason = "hero-developer-null";
                return true;
            }
            if (party != null && party.LeaderHero != hero)
            {
                reason = "party-leader-mismatch";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        internal static void CheckPartySanity(MobileParty party)
        {
            // Only the host checks, and only for active, non-null parties.
            if (!BannerlordTogether.CoopSession.IsHost || party == null || !party.IsActive)
                return;
            // Parties listed in GhostPartyIds are never reported.
            if (BannerlordTogether.CoopSession.GhostPartyIds.Contains(party.StringId))
                return;
            // A party that is neither a lord party nor led by a hero is skipped. A lord party with
            // no leader still goes through and fails with "hero-null".
            if (!party.IsLordParty && party.LeaderHero == null)
                return;

            string reason;
            if (!IsInvalidRecruiter(party.LeaderHero, party, out reason))
                return;

            // Example: a party whose leader died logs once, then stays silent for 60 s. If the
            // same party later fails as "party-leader-mismatch", that is a new key and logs at
            // once.
            string key = party.StringId + "|" + reason;
            if (!TryThrottle(sanityThrottle, key, sanityThrottleInterval))
                return;

            Hero leader = party.LeaderHero;
            // The leader may be null here when the reason is "hero-null", so every leader field is
            // read null-safely.
            Diagnostics.DiagnosticLog2.WriteLine(
                "[PARTY_SANITY] invalid recruiter-ready party partyId="
                + party.StringId
                + " leaderHeroId="
                + OrNone(leader?.StringId)
                + String.Format(" leaderIsDead={0}", leader?.IsDead == true)
                + String.Format(" heroDeveloperNull={0}", leader != null && leader.HeroDeveloper == null)
                + String.Format(" partyActive={0}", party.IsActive)
                + String.Format(" mapEvent={0}", party.MapEvent != null)
                + " currentSettlement="
                + OrNone(party.CurrentSettlement?.StringId)
                + String.Format(" memberCount={0}", party.MemberRoster.TotalManCount)
                + String.Format(" prisonerCount={0}", party.PrisonRoster.TotalManCount)
                + " reason="
                + reason);
        }

        internal static void LogRecruitPrisonersSkipped(MobileParty party, CharacterObject troop, int count, int conformityCost, string reason)
        {
            if (!BannerlordTogether.CoopSession.IsHost)
                return;

            Hero leader = party?.LeaderHero;
            // A null party falls back to "none", so all null-party skips with the same reason
            // share a single throttle slot.
            string key = (party?.StringId ?? "none") + "|" + reason;
            if (!TryThrottle(recruitThrottle, key, recruitThrottleInterval))
                return;

            Diagnostics.DiagnosticLog2.WriteLine(
                "[RECRUITGUARD] RecruitPrisonersAi skipped partyId="
                + OrNone(party?.StringId)
                + " leaderHeroId="
                + OrNone(leader?.StringId)
                + String.Format(" leaderIsDead={0}", leader?.IsDead == true)
                + String.Format(" heroDeveloperNull={0}", leader != null && leader.HeroDeveloper == null)
                + String.Format(" partyActive={0}", party?.IsActive == true)
                + String.Format(" mapEvent={0}", party?.MapEvent != null)
                + " currentSettlement="
                + OrNone(party?.CurrentSettlement?.StringId)
                + String.Format(" prisonerCount={0}", party?.PrisonRoster.TotalManCount ?? 0)
                + String.Format(" memberCount={0}", party?.MemberRoster.TotalManCount ?? 0)
                + " troopId="
                + OrNone(troop?.StringId)
                + String.Format(" count={0}", count)
                + String.Format(" conformityCost={0}", conformityCost)
                + " reason="
                + reason);
        }

        internal static void LogTroopRecruitSkipped(Hero recruiter, CharacterObject troop, int count, string reason)
        {
            if (!BannerlordTogether.CoopSession.IsHost)
                return;

            MobileParty party = recruiter?.PartyBelongedTo;
            // The key prefers the recruiter's party id, then the recruiter's own id, then "none".
            // A hero with no party is therefore throttled by hero id.
            string key = (party?.StringId ?? recruiter?.StringId ?? "none") + "|" + reason;
            if (!TryThrottle(recruitThrottle, key, recruitThrottleInterval))
                return;

            Diagnostics.DiagnosticLog2.WriteLine(
                "[RECRUITGUARD] OnTroopRecruited skipped recruiterId="
                + OrNone(recruiter?.StringId)
                + " partyId="
                + OrNone(party?.StringId)
                + " troopId="
                + OrNone(troop?.StringId)
                + String.Format(" count={0}", count)
                + String.Format(" leaderIsDead={0}", recruiter?.IsDead == true)
                + String.Format(" heroDeveloperNull={0}", recruiter != null && recruiter.HeroDeveloper == null)
                + " reason="
                + reason);
        }

        /// <summary>
        /// Returns true and books now plus interval when the key is new or its window has passed.
        /// Returns false while still inside the window. Example with 30 s: a call at t=0 returns
        /// true and stores t=30, a call at t=10 returns false, and a call at exactly t=30 returns
        /// true because now &lt; next is false.
        /// </summary>
        private static bool TryThrottle(Dictionary<string, DateTime> throttle, string key, TimeSpan interval)
        {
            DateTime now = DateTime.UtcNow;
            lock (throttle)
            {
                if (throttle.TryGetValue(key, out DateTime next) && now < next)
                    return false;
                throttle[key] = now.Add(interval);
                return true;
            }
        }

        /// <summary>
        /// Null and empty both print as "none", so log fields are never blank.
        /// </summary>
        private static string OrNone(string value)
        {
            return String.IsNullOrEmpty(value) ? "none" : value;
        }
    }
}
