/*
 * Decides whether PrisonerReleaseCampaignBehavior handles a peace event between two factions. A
 * Harmony prefix forwards both factions and the peace detail to the helper, and a false result
 * skips the game's prisoner release for that peace.
 */
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch]
    internal static class DeferPrisonerReleaseMakePeacePatch
    {
        private static MethodBase TargetMethod() => AccessTools.Method(
            typeof(PrisonerReleaseCampaignBehavior),
            "OnMakePeaceEvent",
            new[]
            {
                typeof(IFaction),
                typeof(IFaction),
                typeof(MakePeaceAction.MakePeaceDetail)
            });

        /// <summary>
        /// The parameter names must match the original method's names, because Harmony injects
        /// arguments by name.
        /// </summary>
        private static bool Prefix(
            IFaction side1Faction,
            IFaction side2Faction,
            MakePeaceAction.MakePeaceDetail detail)
        {
            return DeferredBattleSensitiveKingdomChangeHelper.ShouldRunVanillaPrisonerReleaseMakePeace(
                side1Faction,
                side2Faction,
                detail);
        }
    }
}
