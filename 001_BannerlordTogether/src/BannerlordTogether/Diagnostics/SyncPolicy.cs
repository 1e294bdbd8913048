/*
 * Turns a SyncFacts snapshot into an allow or deny verdict. The checks run in a fixed order, and
 * the first failing check returns a denial whose reason names it. The order only decides which
 * reason is reported, since any failing check denies. A verdict is allowed only when every check
 * passes.
 */
namespace BannerlordTogether.Diagnostics
{
    internal static class SyncPolicy
    {
        internal static SyncVerdict Evaluate(in SyncFacts facts)
        {
            if (!facts.IsClient)
                return Deny("not-client");
            if (!facts.HasHostSnapshot)
                return Deny("no-host-snapshot");
            if (facts.IsWorldPartyBound)
                return Deny("world-party-bound");
            if (!facts.IsTrackedLord)
                return Deny("not-tracked-lord");
            if (facts.IsMainParty)
                return Deny("main-party");
            if (facts.IsGhostOrCoop)
                return Deny("ghost-or-coop");
            if (!facts.HasHero)
                return Deny("missing-hero");
            if (facts.IsHeroOnHost)
                return Deny("hero-present-on-host");
            if (facts.IsPartyOnHost)
                return Deny("party-present-on-host");
            if (facts.HasPendingUpsert)
                return Deny("pending-upsert");
            if (facts.HasPendingRemove)
                return Deny("pending-remove");
            // Activity on either the local or the remote side is enough.
            if (!facts.IsLocallyActive && !facts.IsRemotelyActive)
                return Deny("inactive");
            if (facts.IsSettlement)
                return Deny("settlement");
            if (facts.IsMapEvent)
                return Deny("map-event");
            if (facts.IsMapEventSide)
                return Deny("map-event-side");
            // The exemption lifts both battle flags but not the map-event checks above.
            if ((facts.IsInBattle || facts.IsInBattleSide) && !facts.IsBattleGuardExempt)
                return Deny("battle-guard");
            if (facts.IsArmy)
                return Deny("army");
            if (facts.IsAttached || facts.IsAttachedSide)
                return Deny("attached");
            if (facts.IsBesiegerCamp)
                return Deny("besieger-camp");

            // The allow reason reflects that the hero-on-host and party-on-host checks both
            // passed.
            return new SyncVerdict(true, "host-absent");
        }

        private static SyncVerdict Deny(string reason)
        {
            return new SyncVerdict(false, reason);
        }
    }
}
