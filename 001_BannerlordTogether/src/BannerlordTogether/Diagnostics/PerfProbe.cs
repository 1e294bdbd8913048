/*
 * Static entry points for performance timing, each backed by a shared PerfAggregator with a
 * 10-second window and a fixed log prefix. While instrumentation is off, StartTimestamp and
 * BeginScope hand out a zero timestamp, and the recording paths treat zero or less as nothing to
 * record, so disabled call sites only pay for a flag check. Behavior scopes feed behaviorStats,
 * party map timings feed partyMapStats and patch suppression decisions feed hotpatchStats. The
 * first two use the local session role as their secondary label.
 */
using System;
using System.Diagnostics;

namespace BannerlordTogether.Diagnostics
{
    internal static class PerfProbe
    {
        internal static readonly PerfAggregator deserializeStats = new PerfAggregator(
            "[PERF][NET] AiPositionDeserialize",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator dispatchStats = new PerfAggregator(
            "[PERF][NET] AiPositionDispatch",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator applyBatchStats = new PerfAggregator(
            "[PERF][AISYNC] ApplyBatch",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator interpolationStats = new PerfAggregator(
            "[PERF][AISYNC] InterpolationTick",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator hotpatchStats = new PerfAggregator(
            "[PERF][HOTPATCH]",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator behaviorStats = new PerfAggregator(
            "[PERF][TICK] Behavior",
            TimeSpan.FromSeconds(10));
        internal static readonly PerfAggregator partyMapStats = new PerfAggregator(
            "[PERF][PARTYMAP] Tick",
            TimeSpan.FromSeconds(10));

        /// <summary>
        /// The same condition PerfAggregator.Record checks before recording.
        /// </summary>
        internal static bool IsEnabled()
        {
            return
                BannerlordTogether.CoopSession.EnablePerfInstrumentation &&
                !BannerlordTogether.CoopSession.DisableBtLoggingForPerf;
        }

        internal static long StartTimestamp()
        {
            return !IsEnabled() ? 0L : Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Meant for a using block, with the timing recorded when the scope is disposed. A disabled
        /// scope carries timestamp 0, so disposing it records nothing.
        /// </summary>
        internal static PerfScope BeginScope(string label)
        {
            return !IsEnabled()
                ? new PerfScope(0L, "", "")
                : new PerfScope(Stopwatch.GetTimestamp(), label, DescribeRole());
        }

        /// <summary>
        /// Returns 0 for a non-positive start and clamps negative differences to 0.
        /// </summary>
        internal static long ElapsedSince(long startTimestamp)
        {
            return startTimestamp <= 0L ? 0L : Math.Max(0L, Stopwatch.GetTimestamp() - startTimestamp);
        }

        internal static void RecordElapsed(long startTimestamp, int itemCount, string primary, string sample = "")
        {
            if (startTimestamp <= 0L)
            {
                return;
            }

            // The session role goes in the secondary label, so the summary splits party map time
            // by host, client, spectator or solo.
            partyMapStats.RecordFromStart(startTimestamp, itemCount, primary, DescribeRole(), sample);
        }

        internal static void RecordTiming(long elapsedTicks, int itemCount, string primary, string sample = "")
        {
            // Zero or negative elapsed ticks are dropped here, before partyMapStats sees them.
            if (elapsedTicks <= 0L)
            {
                return;
            }

            partyMapStats.Record(elapsedTicks, itemCount, primary, DescribeRole(), sample);
        }

        internal static void RecordSuppression(long startTimestamp, string patch, string context, bool suppressed, string sample = "")
        {
            // The secondary label combines the context and the decision; for example, context
            // "tick" with suppressed true gives "tick|suppress". A non-positive start timestamp is
            // filtered inside RecordFromStart.
            hotpatchStats.RecordFromStart(startTimestamp, 1, patch, context + "|" + (suppressed ? "suppress" : "allow"), sample);
        }

        private static string DescribeRole()
        {
            // Host takes precedence over client, and client over spectator; any other state is
            // reported as "solo".
            if (BannerlordTogether.CoopSession.IsHost)
            {
                return "host";
            }

            if (BannerlordTogether.CoopSession.IsClient)
            {
                return "client";
            }

            return BannerlordTogether.CoopSession.IsSpectator ? "spectator" : "solo";
        }

        internal struct PerfScope : IDisposable
        {
            private readonly long startTimestamp;
            private readonly string label;
            private readonly string role;

            internal PerfScope(long startTimestamp, string label, string role)
            {
                this.startTimestamp = startTimestamp;
                this.label = label;
                this.role = role;
            }

            public void Dispose()
            {
                // A default or disabled scope has a start of 0 and records nothing.
                if (startTimestamp <= 0L)
                {
                    return;
                }

                behaviorStats.RecordFromStart(startTimestamp, 1, label, role, "");
            }
        }
    }
}
