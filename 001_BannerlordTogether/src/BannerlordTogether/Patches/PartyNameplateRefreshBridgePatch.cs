/*
 * Lets other code force a refresh of the party nameplate view models that the game currently has
 * open. TryApply finds the PartyNameplatesVM type by full name, caches its RefreshValues method,
 * and patches its constructors and OnFinalize. Those patches add each new instance to a shared
 * weak-reference list and remove it again. RefreshLiveInstances copies the live entries under the
 * lock, then calls RefreshValues on each one outside the lock. Nothing is tracked or refreshed
 * until TryApply has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Diagnostics;
using HarmonyLib;

namespace BannerlordTogether.Patches;

public static class PartyNameplateRefreshBridgePatch
{
    private static readonly object InstanceLock = new();
    /// <summary>
    /// Weak references keep a view model collectable even if OnFinalize never runs, and dead
    /// entries are pruned lazily. Every access to this list goes through InstanceLock.
    /// </summary>
    private static readonly List<WeakReference<object>> Instances = new();
    private static MethodInfo? _refreshValuesMethod;
    private static bool _isPatched;

    public static bool TryApply(Harmony harmony)
    {
        // Repeat calls return early once patching has finished, so constructors are not patched
        // twice.
        if (_isPatched)
        {
            return true;
        }

        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    // An assembly that fails to load some types still yields the types that did
                    // load, with the null entries filtered out, so one broken assembly does not
                    // abort the search.
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
                })
                .FirstOrDefault(t => t.FullName == "SandBox.ViewModelCollection.Nameplate.PartyNameplatesVM");

            // False means the sandbox view-model assembly is not loaded, and the patch stays
            // unapplied so a later call can try again.
            if (type == null)
            {
                return false;
            }

            _refreshValuesMethod = AccessTools.Method(type, "RefreshValues");
            if (_refreshValuesMethod == null)
            {
                return false;
            }

            var constructorPostfix = new HarmonyMethod(typeof(PartyNameplateRefreshBridgePatch).GetMethod(nameof(ConstructorPostfix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var constructor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                harmony.Patch(constructor, postfix: constructorPostfix);
            }

            // OnFinalize is optional. Without it, removal relies only on garbage collection
            // clearing the weak reference.
            var onFinalizeMethod = AccessTools.Method(type, "OnFinalize");
            if (onFinalizeMethod != null)
            {
                var onFinalizePrefix = new HarmonyMethod(typeof(PartyNameplateRefreshBridgePatch).GetMethod(nameof(OnFinalizePrefix), BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(onFinalizeMethod, prefix: onFinalizePrefix);
            }

            _isPatched = true;
            return true;
        }
        catch (Exception ex)
        {
            // Any reflection or patching exception is logged by type name only, and the method
            // reports failure instead of throwing.
            DiagnosticLog2.Debug($"[CLAN-MODE] PartyNameplateRefreshBridgePatch skipped reason={ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Returns how many instances refreshed without throwing. For example, three live view models
    /// where one throws gives 2. Before patching it returns 0.
    /// </summary>
    internal static int RefreshLiveInstances()
    {
        if (_refreshValuesMethod == null)
        {
            return 0;
        }

        object[] liveInstances;
        // The snapshot is taken under the lock but the invokes run after it is released. This way
        // RefreshValues can construct or finalize view models, which re-enters the patches,
        // without deadlocking.
        lock (InstanceLock)
        {
            PruneDeadReferences_NoLock();
            liveInstances = Instances
                .Select(r => r.TryGetTarget(out var target) ? target : null)
                .Where(target => target != null)
                .ToArray()!;
        }

        var refreshed = 0;
        foreach (var instance in liveInstances)
        {
            try
            {
                // Invoke wraps exceptions in TargetInvocationException, so GetBaseException below
                // logs the inner cause. One failing instance does not stop the rest.
                _refreshValuesMethod.Invoke(instance, Array.Empty<object>());
                refreshed++;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[CLAN-MODE] DirectPartyNameplateRefresh instance error: {ex.GetBaseException().Message}");
            }
        }

        return refreshed;
    }

    /// <summary>
    /// Harmony passes the constructed object as __instance. The identity check prevents duplicates
    /// when a constructor chains to another patched constructor.
    /// </summary>
    private static void ConstructorPostfix(object __instance)
    {
        lock (InstanceLock)
        {
            PruneDeadReferences_NoLock();
            if (Instances.Any(r => r.TryGetTarget(out var target) && ReferenceEquals(target, __instance)))
            {
                return;
            }

            Instances.Add(new WeakReference<object>(__instance));
        }
    }

    private static void OnFinalizePrefix(object __instance)
    {
        lock (InstanceLock)
        {
            for (var i = Instances.Count - 1; i >= 0; i--)
            {
                // The removal also drops dead references on the same pass. The loop runs backwards
                // so that RemoveAt does not shift entries that have not been checked yet.
                if (!Instances[i].TryGetTarget(out var target) || ReferenceEquals(target, __instance))
                {
                    Instances.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// The caller must already hold InstanceLock.
    /// </summary>
    private static void PruneDeadReferences_NoLock()
    {
        for (var i = Instances.Count - 1; i >= 0; i--)
        {
            if (!Instances[i].TryGetTarget(out _))
            {
                Instances.RemoveAt(i);
            }
        }
    }
}
