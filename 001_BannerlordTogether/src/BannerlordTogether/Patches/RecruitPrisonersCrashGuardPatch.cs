/*
 * Host-side prefixes that skip two native recruitment handlers when RecruitmentGuard judges the
 * recruiter invalid, logging the skip with the guard's reason instead of running the native code.
 * Both targets are resolved by method name through TargetMethod. On clients and outside a session
 * both handlers run natively.
 */
using System.Reflection;
using Authority;
using BannerlordTogether;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class RecruitPrisonersAiCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(RecruitPrisonersCampaignBehavior), "RecruitPrisonersAi");
        }

        private static bool Prefix(MobileParty mobileParty, CharacterObject troop, int num, int conformityCost)
        {
            // Only the host filters; a client or a game without a session runs the native handler.
            if (!CoopSession.IsHost) return true;

            string exclusionReason;
            // The leader hero is passed as null when the party is null or has no leader; the guard
            // decides what that means.
            if (!RecruitmentGuard.IsInvalidRecruiter(mobileParty?.LeaderHero, mobileParty, out exclusionReason))
                return true;

            RecruitmentGuard.LogRecruitPrisonersSkipped(mobileParty, troop, num, conformityCost, exclusionReason);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class RecruitmentOnTroopRecruitedCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(RecruitmentCampaignBehavior), "OnTroopRecruited");
        }

        private static bool Prefix(
            Hero recruiter,
            Settlement settlement,
            Hero recruitmentSource,
            CharacterObject troop,
            int count)
        {
            if (!CoopSession.IsHost) return true;

            string exclusionReason;
            // This path uses the soft variant of the check, unlike the prisoner path. The party
            // passed is the recruiter's own, or null when the recruiter is null.
            if (!RecruitmentGuard.IsInvalidRecruiterSoft(
                    recruiter,
                    recruiter?.PartyBelongedTo,
                    out exclusionReason))
                return true;

            // Logs the recruiter, troop, count and reason, then returns false so the native
            // OnTroopRecruited does not run.
            RecruitmentGuard.LogTroopRecruitSkipped(
                recruiter,
                troop,
                count,
                exclusionReason);
            return false;
        }
    }
}
