/*
 * Keeps track of live SettlementNameplatesVM instances, found by full type name through
 * reflection, so other code can force RefreshRelationsOfNameplates on them. TryApply finds the
 * type across loaded assemblies, caches the refresh method, postfixes every constructor to
 * register instances, and prefixes OnFinalize to unregister them. Instances are held as weak
 * references, so a view model whose OnFinalize never runs can still be collected.
 * RefreshLiveInstances takes a snapshot of live targets under the lock, invokes the refresh
 * outside it, and counts the calls that succeeded.
 */
using Diagnostics;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BannerlordTogether.Patches {
    public static class SettlementNameplateRefreshBridgePatch {
        /// <summary>
        /// All reads and writes of Instances happen inside this lock.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static readonly List<WeakReference<object>> Instances = new List<WeakReference<object>>();
        /// <summary>
        /// Cached by TryApply. While it is null, RefreshLiveInstances does nothing and returns 0.
        /// </summary>
        private static MethodInfo _refreshRelationsMethod;
        private static bool _isPatched;

        /// <summary>
        /// After one complete success, later calls return true without patching again.
        /// </summary>
        public static bool TryApply(Harmony harmony) {
            if (_isPatched) {
                return true;
            }

            try {
                Type nameplateVmType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => {
                        // An assembly that only partly loads throws ReflectionTypeLoadException;
                        // its loadable types are still searched, and OfType drops the null
                        // entries.
                        try {
                            return a.GetTypes();
                        } catch (ReflectionTypeLoadException e) {
                            return e.Types.OfType<Type>();
                        }
                    })
                    .FirstOrDefault(t => t.FullName == "SandBox.ViewModelCollection.Nameplate.SettlementNameplatesVM");

                if (nameplateVmType == null) {
                    return false;
                }

                _refreshRelationsMethod = AccessTools.Method(nameplateVmType, "RefreshRelationsOfNameplates");
                if (_refreshRelationsMethod == null) {
                    return false;
                }

                MethodInfo ctorPostfix = typeof(SettlementNameplateRefreshBridgePatch)
                    .GetMethod(nameof(ConstructorPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                HarmonyMethod postfix = new HarmonyMethod(ctorPostfix);

                // Non-public constructors are included so every construction path registers its
                // instance.
                foreach (ConstructorInfo ctor in nameplateVmType.GetConstructors(
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    harmony.Patch(ctor, postfix: postfix);
                }

                // Optional patch; without it, entries are removed only once their target has been
                // collected.
                MethodInfo onFinalize = AccessTools.Method(nameplateVmType, "OnFinalize");
                if (onFinalize != null) {
                    MethodInfo finalizePrefix = typeof(SettlementNameplateRefreshBridgePatch)
                        .GetMethod(nameof(OnFinalizePrefix), BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(onFinalize, prefix: new HarmonyMethod(finalizePrefix));
                }

                _isPatched = true;
                return true;
            } catch {
                return false;
            }
        }

        internal static int RefreshLiveInstances() {
            if (_refreshRelationsMethod == null) {
                return 0;
            }

            // Taking a snapshot lets Invoke run the view model's own code without holding
            // InstanceLock.
            object[] targets;
            lock (InstanceLock) {
                PruneDeadReferences_NoLock();
                targets = Instances
                    .Select(r => {
                        object target;
                        return r.TryGetTarget(out target) ? target : null;
                    })
                    .Where(target => target != null)
                    .ToArray();
            }

            int refreshed = 0;
            foreach (object target in targets) {
                try {
                    _refreshRelationsMethod.Invoke(target, Array.Empty<object>());
                    refreshed++;
                } catch (Exception e) {
                    DiagnosticLog2.Error("[KINGDOM] DirectSettlementNameplateRefresh instance error: " +
                                e.GetBaseException().Message);
                }
            }

            return refreshed;
        }

        /// <summary>
        /// If one constructor chains to another, both patched postfixes run for the same object;
        /// the duplicate check keeps a single entry.
        /// </summary>
        private static void ConstructorPostfix(object __instance) {
            lock (InstanceLock) {
                PruneDeadReferences_NoLock();
                if (Instances.Any(r => {
                        object target;
                        return r.TryGetTarget(out target) && ReferenceEquals(target, __instance);
                    })) {
                    return;
                }

                Instances.Add(new WeakReference<object>(__instance));
            }
        }

        private static void OnFinalizePrefix(object __instance) {
            lock (InstanceLock) {
                // Iterates backwards so RemoveAt does not skip entries. Dead references are
                // dropped in the same pass as the finalized instance.
                for (int i = Instances.Count - 1; i >= 0; i--) {
                    object target;
                    if (!Instances[i].TryGetTarget(out target) || ReferenceEquals(target, __instance)) {
                        Instances.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Callers must already hold InstanceLock.
        /// </summary>
        private static void PruneDeadReferences_NoLock() {
            for (int i = Instances.Count - 1; i >= 0; i--) {
                object target;
                if (!Instances[i].TryGetTarget(out target)) {
                    Instances.RemoveAt(i);
                }
            }
        }
    }
}
