/*
 * Runs ArmySyncBehavior's preparation step each time the Kingdom screen builds its data source,
 * then lets the game's own factory run. The target method is found by type and method name when
 * the patch is applied.
 */
using System.Reflection;
using HarmonyLib;

namespace BannerlordTogether.Patches
{
    internal static class KingdomArmyUiPreflightPolicy
    {
        internal static bool ShouldRunNativeFactory(bool preflightSafe, bool hasNativeCompatibleReplacementResult)
        {
            // The native factory runs when the preflight succeeded, or when there is no
            // replacement result to return instead.
            return preflightSafe || !hasNativeCompatibleReplacementResult;
        }
    }

    [HarmonyPatch]
    internal static class KingdomArmyUiPreflightPatch
    {
        private static MethodBase TargetMethod()
        {
            System.Type targetType = AccessTools.TypeByName("SandBox.GauntletUI.GauntletKingdomScreen");
            return AccessTools.Method(targetType, "CreateDataSource");
        }

        private static bool Prefix()
        {
            // A missing ArmySyncBehavior instance counts as safe. Because false is passed as the
            // second argument, the policy returns true whatever preflightSafe is, so the native
            // factory always runs after the preparation step.
            bool preflightSafe = ArmySyncBehavior.Instance?.PrepareClientArmiesForNativeUi(
                "kingdom-ui-create-data-source",
                logVerbose: false) ?? true;
            return KingdomArmyUiPreflightPolicy.ShouldRunNativeFactory(preflightSafe, false);
        }
    }
}
