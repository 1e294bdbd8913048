/*
 * Adds an extra Gauntlet movie to the game's initial menu screen once that screen has initialized.
 * A Harmony postfix reads the screen's private "_gauntletLayer" field by reflection and loads the
 * movie onto that same layer with an empty view model. It writes a diagnostic log line on success,
 * on a missing layer, or on any exception; exceptions are caught so the menu still opens.
 */
using System;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.GauntletUI;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(GauntletInitialScreen), "OnInitialize")]
    internal static class InitialMenuTogetherLogoPatch
    {
        private const string MovieName = "BTInitialMenuTogetherLogo";

        private static void Postfix(GauntletInitialScreen __instance)
        {
            try
            {
                // AccessTools.Field returns null if the field is not found, and the
                // null-conditional read then leaves the layer null, which takes the skip branch
                // instead of throwing.
                FieldInfo layerField = AccessTools.Field(typeof(GauntletInitialScreen), "_gauntletLayer");
                GauntletLayer layer = layerField?.GetValue(__instance) as GauntletLayer;
                if (layer == null)
                {
                    DiagnosticLog2.Write("[MAIN-MENU-LOGO] Skipped reason=MissingGauntletLayer");
                    return;
                }

                layer.LoadMovie(MovieName, new EmptyLogoViewModel());
                DiagnosticLog2.Write("[MAIN-MENU-LOGO] OverlayLoaded movie=BTInitialMenuTogetherLogo sprite=together_menu");
            }
            catch (Exception exception)
            {
                DiagnosticLog2.Write("[MAIN-MENU-LOGO] OverlayFailed error=" + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// LoadMovie takes a view model as its data source; this one adds no properties, so the
        /// movie has nothing to bind to.
        /// </summary>
        private sealed class EmptyLogoViewModel : ViewModel
        {
        }
    }
}
