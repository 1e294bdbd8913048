/*
 * Decides whether PartyDiplomaticHandlerCampaignBehavior's map-event continuity update runs for a
 * faction. A Harmony prefix returns the helper's verdict, and returning false skips the game's
 * original method.
 */
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class DeferActivePlayerBattleContinuityPatch
    {
        /// <summary>
        /// The exact IFaction parameter list picks this overload by reflection, because the method
        /// is not reachable by name alone.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(
            typeof(PartyDiplomaticHandlerCampaignBehavior),
            "OnMapEventContinuityNeedsUpdate",
            new[] { typeof(IFaction) });

        private static bool Prefix(IFaction faction)
        {
            return DeferredBattleSensitiveKingdomChangeHelper.ShouldRunVanillaContinuity(faction);
        }
    }
}
