/*
 * Aggregates timed calls into windowed performance summaries written to DiagnosticLog2. Callers
 * pass elapsed Stopwatch ticks, either directly or through a start timestamp, along with an item
 * count and primary/secondary labels. Record adds these under one lock to call, item and tick
 * totals and to per-label counts and tick sums. As with the event summary, a window is closed only
 * by a Record at or after its end. Flush then formats averages and the top labels and clears all
 * state. Nothing is recorded while CoopSession has perf instrumentation off or perf logging
 * disabled.
 */
using System;
using System.Collections.Generic;

namespace BannerlordTogether.Diagnostics
{
    internal sealed class PerfAggregator
    {
        private readonly object sync = new object();
        private readonly string name;
        private readonly TimeSpan interval;
        private readonly int maxSamples;
        private readonly int topCount;
        private readonly Dictionary<string, int> primaryCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> secondaryCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> primaryTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> secondaryTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<string> samples = new List<string>();
        private DateTime windowStart;
        private DateTime windowEnd;
        private long calls;
        private long items;
        private long totalTicks;
        private long maxTicks;

        internal PerfAggregator(string name, TimeSpan interval, int maxSamples = 5, int topCount = 6)
        {
            this.name = name;
            this.interval = interval;
            this.maxSamples = Math.Max(0, maxSamples);
            this.topCount = Math.Max(1, topCount);
        }

        /// <summary>
        /// A start timestamp of zero or less is the value PerfProbe hands out while instrumentation
        /// is off, so such calls are dropped here. A negative elapsed value is clamped to 0.
        /// </summary>
        internal void RecordFromStart(long startTimestamp, int itemCount, string primary, string secondary, string sample)
        {
            if (startTimestamp <= 0L)
            {
                return;
            }

            var elapsed = Math.Max(
                0L,
                System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp);
            Record(elapsed, itemCount, primary, secondary, sample);
        }

        internal void Record(long elapsedTicks, int itemCount, string primary, string secondary, string sample)
        {
            // The flags are read again at record time, so a measurement started while enabled is
            // dropped if instrumentation was switched off before it ended.
            if (
                !BannerlordTogether.CoopSession.EnablePerfInstrumentation ||
                BannerlordTogether.CoopSession.DisableBtLoggingForPerf
            )
            {
                return;
            }

            var str = (string)null;
            var now = DateTime.UtcNow;
            lock (sync)
            {
                // The first Record opens the window.
                if (windowEnd == default)
                {
                    windowStart = now;
                    windowEnd = now.Add(interval);
                }

                calls++;
                // Negative item counts add nothing.
                items += Math.Max(0, itemCount);
                totalTicks += elapsedTicks;
                // maxTicks is reset to 0 at each flush, so this tracks the slowest call within the
                // current window only.
                if (elapsedTicks > maxTicks)
                {
                    maxTicks = elapsedTicks;
                }

                Increment(primaryCounts, primary);
                Increment(secondaryCounts, secondary);
                // Per-label tick sums feed the primaryMs and secondaryMs fields of the summary.
                AddTicks(primaryTicks, primary, elapsedTicks);
                AddTicks(secondaryTicks, secondary, elapsedTicks);
                if (samples.Count < maxSamples && !string.IsNullOrEmpty(sample))
                {
                    samples.Add(sample);
                }

                if (now >= windowEnd)
                {
                    str = Flush(now);
                }
            }

            // Written after the lock is released, so the log sink never runs while sync is held.
            if (str != null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(str);
            }
        }

        private string Flush(DateTime now)
        {
            // Clamped to 1 ms so the reported duration is never zero or negative.
            var elapsedSeconds = Math.Max(0.001, (now - windowStart).TotalSeconds);
            var totalMs = TicksToMs(totalTicks);
            // Example: 4 calls totalling 20 ms give avgMs=5.000; with no calls the averages are 0
            // instead of a division by zero.
            var avgMs = calls > 0L ? totalMs / calls : 0.0;
            var maxMs = TicksToMs(maxTicks);
            // Computed in floating point, so 7 items over 2 calls gives avgItems=3.5.
            var avgItems = calls > 0L ? items / (double)calls : 0.0;
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder
                .Append(name)
                .Append(" intervalSec=")
                .Append(elapsedSeconds.ToString("F1"))
                .Append(" calls=")
                .Append(calls)
                .Append(" items=")
                .Append(items)
                .Append(" avgItems=")
                .Append(avgItems.ToString("F1"))
                .Append(" totalMs=")
                .Append(totalMs.ToString("F3"))
                .Append(" avgMs=")
                .Append(avgMs.ToString("F3"))
                .Append(" maxMs=")
                .Append(maxMs.ToString("F3"))
                .Append(" primary=")
                .Append(FormatTop(primaryCounts))
                .Append(" primaryMs=")
                .Append(FormatTop(primaryTicks))
                .Append(" secondary=")
                .Append(FormatTop(secondaryCounts))
                .Append(" secondaryMs=")
                .Append(FormatTop(secondaryTicks));
            if (samples.Count > 0)
            {
                stringBuilder
                    .Append(" samples=")
                    .Append(string.Join("|", samples));
            }

            var str = stringBuilder.ToString();
            // Every total, tally and sample is cleared, and the next window starts at the flush
            // time.
            calls = 0L;
            items = 0L;
            totalTicks = 0L;
            maxTicks = 0L;
            primaryCounts.Clear();
            secondaryCounts.Clear();
            primaryTicks.Clear();
            secondaryTicks.Clear();
            samples.Clear();
            windowStart = now;
            windowEnd = now.Add(interval);
            return str;
        }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = "none";
            }

            counts.TryGetValue(key, out var current);
            counts[key] = current + 1;
        }

        private static void AddTicks(Dictionary<string, long> totals, string key, long ticks)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = "none";
            }

            totals.TryGetValue(key, out var current);
            // A negative tick value adds 0 to the label's sum.
            totals[key] = current + Math.Max(0L, ticks);
        }

        /// <summary>
        /// Ranks labels by call count, highest first, with ties broken by ordinal label, and prints
        /// at most topCount of them as label:count.
        /// </summary>
        private string FormatTop(Dictionary<string, int> counts)
        {
            if (counts.Count == 0)
            {
                return "none";
            }

            var list = new List<KeyValuePair<string, int>>(counts);
            list.Sort(
                (a, b) =>
                {
                    var num = b.Value.CompareTo(a.Value);
                    return num != 0 ? num : string.CompareOrdinal(a.Key, b.Key);
                }
            );
            var take = Math.Min(topCount, list.Count);
            var strArray = new string[take];
            for (var index = 0; index < take; ++index)
            {
                strArray[index] = list[index].Key + ":" + list[index].Value;
            }

            return string.Join(",", strArray);
        }

        /// <summary>
        /// Uses the same ordering on tick sums and prints each as milliseconds with three decimals.
        /// Because this ranking is by time, the labels listed here can differ from those in the
        /// count ranking.
        /// </summary>
        private string FormatTop(Dictionary<string, long> totals)
        {
            if (totals.Count == 0)
            {
                return "none";
            }

            var list = new List<KeyValuePair<string, long>>(totals);
            list.Sort(
                (a, b) =>
                {
                    var num = b.Value.CompareTo(a.Value);
                    return num != 0 ? num : string.CompareOrdinal(a.Key, b.Key);
                }
            );
            var take = Math.Min(topCount, list.Count);
            var strArray = new string[take];
            for (var index = 0; index < take; ++index)
            {
                strArray[index] = list[index].Key + ":" + TicksToMs(list[index].Value).ToString("F3");
            }

            return string.Join(",", strArray);
        }

        private static double TicksToMs(long ticks)
        {
            // Converts using Stopwatch.Frequency; non-positive ticks give 0. Example: at a
            // frequency of 10,000,000 ticks per second, 25,000 ticks is 2.500 ms.
            return ticks > 0L ? ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency : 0.0;
        }
    }
}
