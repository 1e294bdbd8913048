/*
 * Diagnoses campaign state before siege or battle handling and reports the first fault it finds,
 * for example a null map faction, a null party or a leaderless party with no healthy troops. Each
 * Find method returns true when a fault is found. It also sets a short reason code, and
 * FindSiegeProblem adds a detail string for logs. DescribeParty and HealthyTroopCount build the
 * party summaries used in those details. The class is static and holds no state, so its methods
 * can be called in any order.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;

namespace Spectating
{
    internal static class ShellGuard
    {
        /// <summary>
        /// Returns false with reason left as "ok" when there is nothing to check. It returns true
        /// at the first fault: a besieger camp with no map faction, or a null or factionless party
        /// in the settlement's party list.
        /// </summary>
        internal static bool FindSiegeProblem(Settlement settlement, out string reason, out string detail)
        {
            reason = "ok";
            detail = "";

            // Only towns are checked. A village, a castle without a Town component, or a null
            // settlement yields "no problem".
            if (settlement?.Town == null) return false;

            SiegeEvent e = settlement.SiegeEvent;
            if (e == null) return false;

            if (e.BesiegerCamp?.MapFaction == null)
            {
                reason = "besieger-camp-mapfaction-null";
                detail =
                    "settlement=" + (settlement.StringId ?? "none");
                return true;
            }

            // partyIndex counts the parties already passed, so the index in the detail is the
            // position of the offending party. For example, a null third entry reports index=2.
            int partyIndex = 0;
            foreach (MobileParty p in settlement.Parties)
            {
                if (p == null)
                {
                    reason = "settlement-party-null";
                    detail = string.Format(
                        "settlement={0} index={1}",
                        settlement.StringId ?? "none",
                        partyIndex);
                    return true;
                }

                if (p.MapFaction == null)
                {
                    reason = "defender-party-mapfaction-null";
                    detail = string.Format(
                        "settlement={0} index={1} ",
                        settlement.StringId ?? "none",
                        partyIndex) + "party=" + DescribeParty(p);
                    return true;
                }

                partyIndex++;
            }

            return false;
        }

        /// <summary>
        /// Checks one battle participant in the order null, no PartyBase, inactive, missing
        /// faction, then deployability, and reports only the first failing check. A PartyBase that
        /// has no MobileParty returns false with an empty reason.
        /// </summary>
        internal static bool FindPartyProblem(
            PartyBase partyBase,
            Settlement siegeSettlement,
            out string reason)
        {
            reason = "";

            if (partyBase == null)
            {
                reason = "partybase-null";
                return true;
            }

            MobileParty mobileParty = partyBase.MobileParty;
            if (mobileParty == null)
            {
                // Parties without a mobile party are not checked.
                return false;
            }

            if (mobileParty.Party == null)
            {
                reason = "partybase-missing";
                return true;
            }

            if (!mobileParty.IsActive)
            {
                reason = "inactive";
                return true;
            }

            if (mobileParty.MapFaction == null ||
                partyBase.MapFaction == null)
            {
                reason = "mapfaction-null";
                return true;
            }

            int healthyTroops =
                HealthyTroopCount(mobileParty);

            // A leader counts as broken when it is missing or when its PartyBelongedTo points to
            // another party. A party with troops but a broken leader passes, and so does a party
            // with a valid leader but zero healthy troops.
            bool brokenLeader =
                mobileParty.LeaderHero == null ||
                mobileParty.LeaderHero.PartyBelongedTo != mobileParty;

            // Only a party with no healthy troops and a broken leader counts as a problem.
            if (healthyTroops <= 0 && brokenLeader)
            {
                reason =
                    "no-healthy-deployables-and-broken-leader";
                return true;
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Builds a one-line summary, for example "p1(leader=h1 owner=h2 active=1 faction=f
        /// currentSettlement=none home=t1 healthy=3 members=5/2)". In the members field, the figure
        /// after the slash is the wounded count. Null parts print as "none", except the faction,
        /// which prints "null".
        /// </summary>
        internal static string DescribeParty(MobileParty party)
        {
            if (party == null) return "none";

            return (party.StringId ?? "none") +
                "(leader=" + (party.LeaderHero?.StringId ?? "none") +
                " owner=" + (party.Party?.Owner?.StringId ?? "none") +
                " " + string.Format("active={0} ", party.IsActive ? 1 : 0) +
                "faction=" + (party.MapFaction?.StringId ?? "null") +
                " currentSettlement=" +
                    (party.CurrentSettlement?.StringId ?? "none") +
                " home=" + (party.HomeSettlement?.StringId ?? "none") +
                " " + string.Format("healthy={0} ", HealthyTroopCount(party)) +
                string.Format(
                    "members={0}/",
                    party.MemberRoster?.TotalManCount ?? 0) +
                string.Format(
                    "{0})",
                    party.MemberRoster?.TotalWounded ?? 0);
        }

        private static int HealthyTroopCount(MobileParty party)
        {
            if (party?.MemberRoster == null) return 0;

            // Healthy means total minus wounded, floored at zero. For example, 10 men with 4
            // wounded gives 6, and a null roster gives 0.
            return System.Math.Max(
                0,
                party.MemberRoster.TotalManCount - party.MemberRoster.TotalWounded);
        }
    }
}
