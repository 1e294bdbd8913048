/*
 * Decides whether PrisonerReleaseCampaignBehavior reacts when a clan changes kingdom. A Harmony
 * prefix forwards every argument of ClanChangedKingdom to the helper, and a false result stops the
 * game's prisoner-release handling for that change.
 */
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class DeferPrisonerReleaseClanChangedKingdomPatch
    {
        /// <summary>
        /// Listing all five parameter types, including the trailing bool, selects the exact
        /// overload. If the game's signature drifts, AccessTools returns null here and Harmony
        /// cannot patch the method.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(
            typeof(PrisonerReleaseCampaignBehavior),
            "ClanChangedKingdom",
            new[]
            {
                typeof(Clan),
                typeof(Kingdom),
                typeof(Kingdom),
                typeof(ChangeKingdomAction.ChangeKingdomActionDetail),
                typeof(bool)
            });

        /// <summary>
        /// The default on showNotification matches the target's signature. Harmony still supplies
        /// the real argument value, so the helper sees what the game passed.
        /// </summary>
        private static bool Prefix(
            Clan clan,
            Kingdom oldKingdom,
            Kingdom newKingdom,
            ChangeKingdomAction.ChangeKingdomActionDetail detail,
            bool showNotification = true)
        {
            return DeferredBattleSensitiveKingdomChangeHelper.ShouldRunVanillaPrisonerReleaseClanChangedKingdom(
                clan,
                oldKingdom,
                newKingdom,
                detail,
                showNotification);
        }
    }
}
