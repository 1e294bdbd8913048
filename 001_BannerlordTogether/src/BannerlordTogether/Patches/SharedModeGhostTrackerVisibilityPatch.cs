/*
 * Hides map tracker markers that belong to shared-mode ghost parties when GhostPartyController
 * says they should not be shown. TryApply finds MapMarkerTrackerItemVM by full name, resolves its
 * IsVisibleOnMap method and a TrackedObject field, and postfixes IsVisibleOnMap. The postfix only
 * ever turns a visible result into hidden and never the reverse. Setup failures are logged and
 * returned as false, which leaves tracker visibility native.
 */
using Diagnostics;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem.Map;

namespace BannerlordTogether.Patches {
    internal static class SharedModeGhostTrackerVisibilityPatch {
        /// <summary>
        /// Set by TryApply and read on every Postfix call to fetch the tracked object from the view
        /// model.
        /// </summary>
        private static FieldInfo _trackedObjectField;

        public static bool TryApply(Harmony harmony) {
            try {
                Type trackerItemType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => {
                        try {
                            return a.GetTypes();
                        } catch (ReflectionTypeLoadException e) {
                            return e.Types.OfType<Type>();
                        }
                    })
                    .FirstOrDefault(t => t.FullName == "SandBox.ViewModelCollection.Map.Tracker.MapMarkerTrackerItemVM");

                if (trackerItemType == null) {
                    return false;
                }

                MethodInfo isVisibleOnMap = AccessTools.Method(trackerItemType, "IsVisibleOnMap");
                _trackedObjectField = FindTrackedObjectField(trackerItemType);
                if (isVisibleOnMap == null || _trackedObjectField == null) {
                    return false;
                }

                MethodInfo postfix = typeof(SharedModeGhostTrackerVisibilityPatch)
                    .GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(isVisibleOnMap, postfix: new HarmonyMethod(postfix));
                return true;
            } catch (Exception e) {
                DiagnosticLog2.Warning("[GHOST] SharedModeMapTrackerVisibilityPatch failed ex=" +
                            e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Searches the type and then each base type in turn, returning the first match, or null
        /// when none has TrackedObject.
        /// </summary>
        private static FieldInfo FindTrackedObjectField(Type type) {
            for (Type current = type; current != null; current = current.BaseType) {
                FieldInfo field = AccessTools.Field(current, "TrackedObject");
                if (field != null) {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// An already hidden result is left alone. A tracked object that is not a MapMarker casts
        /// to null and also keeps the native result.
        /// </summary>
        private static void Postfix(object __instance, ref bool __result) {
            if (!__result || _trackedObjectField == null) {
                return;
            }

            MapMarker trackedObject = _trackedObjectField.GetValue(__instance) as MapMarker;
            // Only markers the controller treats as shared tracker markers are considered, and of
            // those only the ones it says not to show are hidden.
            if (trackedObject != null && GhostPartyController.IsSharedTrackerMarker(trackedObject) &&
                !GhostPartyController.ShouldShowTrackerMarker(trackedObject)) {
                __result = false;
            }
        }
    }
}
