/*
 * Gates the game's MakePeaceAction.ApplyInternal through a Harmony prefix. All arguments are
 * passed to the helper, whose true result lets the original peace logic run and whose false result
 * skips it.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(MakePeaceAction), "ApplyInternal")]
    internal static class DeferHostLocalMakePeacePatch
    {
        /// <summary>
        /// Harmony binds these parameters by name to the original method's arguments, so renaming
        /// them breaks the binding.
        /// </summary>
        private static bool Prefix(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            return DeferredBattleSensitiveKingdomChangeHelper.ShouldRunVanillaLocalPeace(
                faction1,
                faction2,
                dailyTributeFrom1To2,
                dailyTributeDuration,
                detail);
        }
    }
}
