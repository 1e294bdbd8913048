/*
 * Stops a failure inside GauntletDefaultLoadingWindowManager's ILoadingWindowManager.Initialize
 * from crashing the game. A Harmony finalizer hands the exception to
 * LoadingWindowCrashGuard.Swallow, which counts it, tries to destroy the half-built manager,
 * resets LoadingWindow's static manager and active flag through reflection, logs at most once per
 * five seconds, and suppresses the exception. The finalizer patch and a test-only forcing prefix
 * both target the method found by ResolveTargetMethod. In test mode, the probe arms a flag and
 * calls LoadingWindow.InitializeWith so that the prefix throws, then checks that the call
 * returned, that Destroy succeeded, that the state was cleared and that the swallow count rose.
 */
using System;
using System.Linq;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade.GauntletUI;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Its static throttle time and swallow count are shared by every swallowed failure and read by
    /// the probe.
    /// </summary>
    internal static class LoadingWindowCrashGuard
    {
        /// <summary>
        /// IsInitializeFinalizerApplied compares finalizer owners against this value ordinally, so
        /// it has to equal the id the mod's Harmony instance patches under.
        /// </summary>
        private const string HarmonyId = "BannerlordTogether.mod";
        /// <summary>
        /// The earliest time the next warning may be written; MinValue lets the first swallow log
        /// immediately.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;
        /// <summary>
        /// Incremented for every non-null exception, including those whose log line is throttled;
        /// the probe compares its value before and after a run.
        /// </summary>
        internal static int SwallowedCount;

        /// <summary>
        /// This overload uses the real manager cleanup; the three-argument overload lets a caller
        /// supply its own cleanup.
        /// </summary>
        internal static Exception Swallow(Exception ex, string where)
        {
            return Swallow(
                ex,
                where,
                ClearPartialLoadingWindowState);
        }

        internal static Exception Swallow(
            Exception ex,
            string where,
            Func<string> clearPartialState)
        {
            // Harmony passes null when Initialize completed normally, and returning null leaves
            // nothing to rethrow.
            if (ex == null)
            {
                return null;
            }

            SwallowedCount++;
            var baseEx = ex.GetBaseException();
            // Cleanup runs on every swallow, not only on the logged ones; its result string is
            // included in the warning.
            var cleanup = TryClearPartialLoadingWindowState(clearPartialState);
            // For swallows at 0s, 2s and 6s, the 0s one logs and sets the next time to 5s; the 2s
            // one is only counted, and the 6s one logs.
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.WriteWarning("[BT LOADING-WINDOW GUARD] " +
                    "swallowed loading-window build crash " +
                    $"{baseEx.GetType().Name}: {baseEx.Message} " +
                    $"where={where} count={SwallowedCount} cleanup={cleanup}");
                _nextLogUtc = DateTime.UtcNow.AddSeconds(5);
            }

            // Null tells Harmony to suppress the exception, so the caller of Initialize sees a
            // normal return.
            return null;
        }

        /// <summary>
        /// Keeps a failing cleanup from escaping the finalizer; the failure shows up in the warning
        /// as "cleanup-threw:&lt;type&gt;".
        /// </summary>
        private static string TryClearPartialLoadingWindowState(
            Func<string> clearPartialState)
        {
            try
            {
                return clearPartialState();
            }
            catch (Exception ex)
            {
                var baseEx = ex.GetBaseException();
                DiagnosticLog2.WriteError("[BT LOADING-WINDOW GUARD] partial manager cleanup failed " +
                    $"{baseEx.GetType().Name}: {baseEx.Message}");
                return "cleanup-threw:" + baseEx.GetType().Name;
            }
        }

        /// <summary>
        /// The manager and the active flag are read before anything is cleared, so the summary
        /// reflects the state at failure time, for example
        /// "manager=1;wasActive=0;destroy=safe;cleared=1".
        /// </summary>
        private static string ClearPartialLoadingWindowState()
        {
            var manager = LoadingWindow.LoadingWindowManager;
            var wasActive = LoadingWindow.IsLoadingWindowActive;
            var destroy = "skipped";
            if (manager != null)
            {
                try
                {
                    manager.Destroy();
                    destroy = "safe";
                }
                catch (Exception ex)
                {
                    var baseEx = ex.GetBaseException();
                    destroy = "threw:" + baseEx.GetType().Name;
                    DiagnosticLog2.WriteWarning("[BT LOADING-WINDOW GUARD] " +
                        "partial manager direct destroy failed " +
                        $"{baseEx.GetType().Name}: {baseEx.Message}");
                }
            }

            // Runs whether Destroy succeeded, threw or was skipped, so LoadingWindow's static
            // state is reset in all three cases.
            ForceClearLoadingWindowState();

            return $"manager={(manager != null ? 1 : 0)};" +
                $"wasActive={(wasActive ? 1 : 0)};" +
                $"destroy={destroy};cleared=1";
        }

        /// <summary>
        /// Sets the two backing fields by name through reflection. If a field is not found,
        /// GetField returns null, the ?. skips the write, and that field keeps its value.
        /// </summary>
        internal static void ForceClearLoadingWindowState()
        {
            const BindingFlags flags =
                BindingFlags.Static | BindingFlags.NonPublic;
            var type = typeof(LoadingWindow);
            type.GetField(
                    "<LoadingWindowManager>k__BackingField",
                    flags)
                ?.SetValue(null, null);
            type.GetField(
                    "<IsLoadingWindowActive>k__BackingField",
                    flags)
                ?.SetValue(null, false);
        }

        /// <summary>
        /// True only when the target resolves and has at least one finalizer owned by HarmonyId; a
        /// finalizer registered under any other Harmony id does not count.
        /// </summary>
        internal static bool IsInitializeFinalizerApplied()
        {
            var target =
                GauntletDefaultLoadingWindowManagerInitializeCrashGuardPatch
                    .ResolveTargetMethod();
            if (target == null)
            {
                return false;
            }

            var info = Harmony.GetPatchInfo(target);
            return info != null && info.Finalizers.Any(
                patch => string.Equals(
                    patch.owner,
                    HarmonyId,
                    StringComparison.Ordinal));
        }
    }

    [HarmonyPatch]
    internal static class GauntletDefaultLoadingWindowManagerInitializeCrashGuardPatch
    {
        /// <summary>
        /// The finalizer patch, the forcing prefix and IsInitializeFinalizerApplied all call this,
        /// so they act on the same resolved method.
        /// </summary>
        internal static MethodBase ResolveTargetMethod()
        {
            var type = typeof(GauntletDefaultLoadingWindowManager);
            var iface = typeof(ILoadingWindowManager);

            // Preferred resolution: use the runtime CLR interface map. This
            // resolves the method actually bound to
            // ILoadingWindowManager.Initialize regardless of whether it is an
            // explicit or an implicit interface implementation.
            try
            {
                var map = type.GetInterfaceMap(iface);
                // InterfaceMethods and TargetMethods are parallel arrays, so index i maps an
                // interface method to the method that implements it; the first method named
                // "Initialize" wins.
                for (var i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    if (map.InterfaceMethods[i].Name == "Initialize")
                    {
                        return map.TargetMethods[i];
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed lookup falls through to the name-based fallback below.
                DiagnosticLog2.WriteWarning(
                    "[BT LOADING-WINDOW GUARD] interface-map lookup failed for " +
                    "ILoadingWindowManager.Initialize: " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }

            // Fallback: look the method up by its explicit
            // interface-implementation name. On failure the method returns null.
            var explicitMethod = AccessTools.Method(
                type,
                "TaleWorlds.Engine.ILoadingWindowManager.Initialize");
            if (explicitMethod == null)
            {
                DiagnosticLog2.WriteWarning(
                    "[BT LOADING-WINDOW GUARD] could NOT resolve " +
                    "GauntletDefaultLoadingWindowManager." +
                    "ILoadingWindowManager.Initialize; guard will not be " +
                    "applied (Harmony will report PatchClassFailed).");
            }
            return explicitMethod;
        }

        /// <summary>
        /// Harmony calls this to locate the method the finalizer attaches to.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return ResolveTargetMethod();
        }

        /// <summary>
        /// Every exception type from Initialize goes to Swallow, which always returns null, so no
        /// failure of Initialize escapes this finalizer.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            return LoadingWindowCrashGuard.Swallow(
                __exception,
                "GauntletDefaultLoadingWindowManager.ILoadingWindowManager.Initialize");
        }
    }

    /// <summary>
    /// A test-only harness. The flag is armed by RunForcedInitializeFailureProbe and consumed by
    /// the forcing prefix on the next Initialize.
    /// </summary>
    internal static class LoadingWindowCrashGuardE2EProbe
    {
        /// <summary>
        /// Cleared on the first consume or in the probe's finally block, so a single probe run
        /// produces at most one forced throw.
        /// </summary>
        private static bool _forceNextInitializeFailure;
        /// <summary>
        /// Counts forced throws; a probe run is only judged safe when this rose by exactly one.
        /// </summary>
        private static int _forcedFailureCount;

        internal static void ConsumeForcedInitializeFailure()
        {
            // Outside test mode, or when the flag is not armed, the prefix returns at once and
            // Initialize runs normally.
            if (!CoopSession.IsTestMode || !_forceNextInitializeFailure)
            {
                return;
            }

            // Thrown from inside the guarded Initialize call, so the finalizer
            // handles it like a real initialization failure.
            _forceNextInitializeFailure = false;
            _forcedFailureCount++;
            // The logged base type becomes NullReferenceException, while the outer exception the
            // finalizer receives is a TargetInvocationException.
            throw new System.Reflection.TargetInvocationException(
                new NullReferenceException("forced-loading-window-font-current-language"));
        }

        internal static LoadingWindowForcedFailureProbeResult
            RunForcedInitializeFailureProbe()
        {
            if (!CoopSession.IsTestMode)
            {
                return new LoadingWindowForcedFailureProbeResult(
                    false,
                    "not-test-mode");
            }

            // Deltas are used rather than absolute counts, so earlier real swallows do not affect
            // the result.
            var beforeSwallowed =
                LoadingWindowCrashGuard.SwallowedCount;
            var beforeForced = _forcedFailureCount;
            var init = "not-run";
            var destroy = "not-run";

            try
            {
                _forceNextInitializeFailure = true;
                // The forced throw should be swallowed by the finalizer, so success means this
                // call returns; an init value of "threw:..." means the exception was not
                // suppressed.
                LoadingWindow.InitializeWith<GauntletDefaultLoadingWindowManager>();
                init = "returned";
            }
            catch (Exception ex)
            {
                init = "threw:" + ex.GetType().Name + ":" +
                    ex.GetBaseException().GetType().Name;
            }
            finally
            {
                // Disarms the flag even if the prefix never ran, so a later real Initialize is not
                // failed by mistake.
                _forceNextInitializeFailure = false;
            }

            // Captured before Destroy for the detail string only; neither value affects the safe
            // verdict.
            var managerAfterInit = LoadingWindow.LoadingWindowManager != null;
            var activeAfterInit = LoadingWindow.IsLoadingWindowActive;
            try
            {
                LoadingWindow.Destroy();
                destroy = "safe";
            }
            catch (Exception ex)
            {
                destroy = "threw:" + ex.GetType().Name + ":" +
                    ex.GetBaseException().GetType().Name;
            }
            finally
            {
                // Forces the reset regardless of how Destroy ended, so the probe leaves no manager
                // behind.
                LoadingWindowCrashGuard.ForceClearLoadingWindowState();
            }

            var swallowed = LoadingWindowCrashGuard.SwallowedCount - beforeSwallowed;
            var forced = _forcedFailureCount - beforeForced;
            // For example, forced=1, swallowed=1, init=returned, destroy=safe, a null manager and
            // an inactive window give true; forced=0, meaning the prefix never threw, gives false.
            var safe = forced == 1 &&
                swallowed >= 1 &&
                string.Equals(init, "returned", StringComparison.Ordinal) &&
                string.Equals(destroy, "safe", StringComparison.Ordinal) &&
                LoadingWindow.LoadingWindowManager == null &&
                !LoadingWindow.IsLoadingWindowActive;
            var detail = $"forced={forced};swallowed={swallowed};init={init};" +
                $"managerAfterInit={(managerAfterInit ? 1 : 0)};" +
                $"activeAfterInit={(activeAfterInit ? 1 : 0)};destroy={destroy};" +
                $"managerAfterCleanup={(LoadingWindow.LoadingWindowManager != null ? 1 : 0)};" +
                $"activeAfterCleanup={(LoadingWindow.IsLoadingWindowActive ? 1 : 0)}";
            return new LoadingWindowForcedFailureProbeResult(
                safe,
                detail);
        }
    }

    /// <summary>
    /// An immutable probe result; a null detail is stored as an empty string.
    /// </summary>
    internal readonly struct LoadingWindowForcedFailureProbeResult
    {
        internal LoadingWindowForcedFailureProbeResult(
            bool safe,
            string detail)
        {
            Safe = safe;
            Detail = detail ?? "";
        }

        internal bool Safe { get; }
        internal string Detail { get; }
    }

    /// <summary>
    /// E2E-only forcing patch for the loading-window failure seam. It runs
    /// immediately before the guarded manager Initialize call and throws when
    /// a forced failure has been armed.
    /// </summary>
    [HarmonyPatch]
    internal static class LoadingWindowCrashGuardE2EForcedInitializeFailurePatch
    {
        private static MethodBase TargetMethod()
        {
            return
                GauntletDefaultLoadingWindowManagerInitializeCrashGuardPatch
                    .ResolveTargetMethod();
        }

        private static void Prefix()
        {
            LoadingWindowCrashGuardE2EProbe.ConsumeForcedInitializeFailure();
        }
    }
}
