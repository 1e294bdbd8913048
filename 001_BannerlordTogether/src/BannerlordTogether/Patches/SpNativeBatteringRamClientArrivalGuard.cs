/*
 * Skips the native per-frame ticks of a battering ram on clients and spectators once that ram has
 * reached its target in an SP-native siege. Two Harmony prefixes, one on OnTick and one on
 * OnTickParallel, ask ShouldSuppressArrivedClientRamTick whether to skip. When it says yes they
 * return false so the original does not run, and they record each decision with PerfProbe either
 * way. Suppressed calls are logged through LogSuppressed, which keeps a separate throttling
 * counter for each of the two tick methods.
 */
using System;

using BannerlordTogether.Diagnostics;
using Diagnostics;

using HarmonyLib;

using TaleWorlds.MountAndBlade;


namespace BannerlordTogether.Patches
{
    internal static class SpNativeBatteringRamClientArrivalGuard
    {
        /// <summary>
        /// Number of suppressions per counter that are always logged; after that only every 60th
        /// count is logged.
        /// </summary>
        private const int LogCap = 20;

        /// <summary>
        /// Counters shared by LogSuppressed and SetLogCount; _tickLogCount takes every method name
        /// other than OnTickParallel.
        /// </summary>
        private static int _tickLogCount;
        private static int _parallelLogCount;

        /// <summary>
        /// Returns false, letting the native tick run, unless all of these hold: an SP-native
        /// battle, a client or spectator role, a current mission, and a siege-engine or
        /// siege-deployment behavior on that mission.
        /// </summary>
        public static bool ShouldSuppressArrivedClientRamTick(BatteringRam ram)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return false;
            }

            if (!CoopSession.IsClient && !CoopSession.IsSpectator)
            {
                return false;
            }

            Mission mission = Mission.Current;
            if (mission == null)
            {
                return false;
            }

            if (mission.GetMissionBehavior<MissionSiegeEnginesLogic>() == null &&
                mission.GetMissionBehavior<SiegeDeploymentMissionController>() == null)
            {
                return false;
            }

            BatteringRam liveRam = ram;
            // Either the ram itself or its movement component reporting arrival is enough; a null
            // ram, or a null movement component with no ram arrival, lets the tick run.
            return liveRam != null && (liveRam.HasArrivedAtTarget ||
                                      liveRam.MovementComponent?.HasArrivedAtTarget == true);
        }

        public static void LogSuppressed(BatteringRam ram, string method)
        {
            bool isParallel = string.Equals(method, "OnTickParallel", StringComparison.Ordinal);
            int count = isParallel ? _parallelLogCount : _tickLogCount;
            // Counts 0 to 19 always log; from 20 on only multiples of 60 log, so 60, 120, 180 and
            // so on appear while 20 to 59 and 61 to 119 are counted silently.
            if (count >= LogCap && count % 60 != 0)
            {
                // The counter still advances on skipped calls so the modulo check keeps moving
                // forward.
                SetLogCount(isParallel, count + 1);
                return;
            }

            SetLogCount(isParallel, count + 1);
            // Every ram field is read null-safe, so a null ram logs id -1 and a question mark for
            // the other values.
            DiagnosticLog2.DebugMsgVerbose(
                "[CLIENT SPNATIVE SIEGE RAM] suppressed native " + method +
                " after arrival id=" + (ram?.Id.Id ?? -1) +
                " arrived=" + (ram?.HasArrivedAtTarget.ToString() ?? "?") +
                " movementArrived=" + (ram?.MovementComponent?.HasArrivedAtTarget.ToString() ?? "?") +
                " state=" + (ram?.State.ToString() ?? "?"));
        }

        private static void SetLogCount(bool isParallel, int value)
        {
            if (isParallel)
            {
                _parallelLogCount = value;
            }
            else
            {
                _tickLogCount = value;
            }
        }
    }

    [HarmonyPatch(typeof(BatteringRam), "OnTick")]
    internal static class SpNativeBatteringRamClientOnTickGuardPatch
    {
        /// <summary>
        /// The timestamp is taken before the guard check so the recorded span covers the decision;
        /// returning true runs the native OnTick, false skips it.
        /// </summary>
        private static bool Prefix(BatteringRam __instance)
        {
            long _bt_prof = PerfProbe.StartTimestamp();
            if (!SpNativeBatteringRamClientArrivalGuard.ShouldSuppressArrivedClientRamTick(__instance))
            {
                PerfProbe.RecordSuppression(_bt_prof, "spnative-siege-hooks", "BatteringRam.OnTick", false, "");
                return true;
            }

            SpNativeBatteringRamClientArrivalGuard.LogSuppressed(__instance, "OnTick");
            PerfProbe.RecordSuppression(_bt_prof, "spnative-siege-hooks", "BatteringRam.OnTick", true, "");
            return false;
        }
    }

    [HarmonyPatch(typeof(BatteringRam), "OnTickParallel")]
    internal static class SpNativeBatteringRamClientOnTickParallelGuardPatch
    {
        /// <summary>
        /// Same flow as the OnTick prefix, but for OnTickParallel, which uses its own log counter.
        /// </summary>
        private static bool Prefix(BatteringRam __instance)
        {
            long _bt_prof = PerfProbe.StartTimestamp();
            if (!SpNativeBatteringRamClientArrivalGuard.ShouldSuppressArrivedClientRamTick(__instance))
            {
                PerfProbe.RecordSuppression(_bt_prof, "spnative-siege-hooks", "BatteringRam.OnTickParallel", false, "");
                return true;
            }

            SpNativeBatteringRamClientArrivalGuard.LogSuppressed(__instance, "OnTickParallel");
            PerfProbe.RecordSuppression(_bt_prof, "spnative-siege-hooks", "BatteringRam.OnTickParallel", true, "");
            return false;
        }
    }
}
