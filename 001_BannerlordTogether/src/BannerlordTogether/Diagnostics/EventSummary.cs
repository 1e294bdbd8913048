/*
 * Counts events over a time window and writes one summary line per window to DiagnosticLog2. Each
 * Record call adds to a running total, a capped set of distinct keys, per-value tallies for a
 * primary and a secondary field, and a few sample strings, all under one lock. A window is closed
 * only by a Record that arrives at or after its end, so nothing is written while no events come
 * in. Flush builds the line and then resets every tally for the next window.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BannerlordTogether.Diagnostics
{
    internal sealed class EventSummary
    {
        private readonly object sync = new object();
        private readonly string name;
        private readonly TimeSpan interval;
        private readonly int maxSamples;
        private readonly int topCount;
        /// <summary>
        /// Cap on the distinct-key set; 0 turns distinct counting off and the summary then always
        /// shows unique=0.
        /// </summary>
        private readonly int maxUnique;
        private readonly HashSet<string> uniqueKeys = new HashSet<string>();
        private readonly Dictionary<string, int> primaryCounts = new Dictionary<string, int>();
        private readonly Dictionary<string, int> secondaryCounts = new Dictionary<string, int>();
        private readonly List<string> samples = new List<string>();
        private DateTime windowStart;
        /// <summary>
        /// Stays at its default value until the first Record, which is how Record detects that no
        /// window has been opened yet.
        /// </summary>
        private DateTime windowEnd;
        private int count;

        internal EventSummary(string name, TimeSpan interval, int maxSamples = 5, int topCount = 5, int maxUnique = 2048)
        {
            this.name = name;
            this.interval = interval;
            this.maxSamples = Math.Max(0, maxSamples);
            this.topCount = Math.Max(1, topCount);
            this.maxUnique = Math.Max(0, maxUnique);
        }

        /// <summary>
        /// key feeds the distinct count, primary and secondary are tallied by value, and sample is
        /// kept only while fewer than maxSamples are held. The summary line is built under the lock
        /// but written after the lock is released, so the log sink never runs while sync is held.
        /// </summary>
        internal void Record(string key, string primary, string secondary, string sample)
        {
            string line = null;
            var now = DateTime.UtcNow;
            lock (sync)
            {
                if (windowEnd == default)
                {
                    windowStart = now;
                    windowEnd = now.Add(interval);
                }

                count++;
                TrackUnique(key);
                Increment(primaryCounts, primary);
                Increment(secondaryCounts, secondary);
                if (samples.Count < maxSamples && !string.IsNullOrEmpty(sample))
                {
                    samples.Add(sample);
                }

                // The event that triggers the flush is counted in the window it closes. Example
                // with a 10 s interval: events at 0 s and 25 s give one line at 25 s with
                // intervalSec=25.0 and count=2.
                if (now >= windowEnd)
                {
                    line = Flush(now);
                }
            }

            if (line != null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(line);
            }
        }

        private void TrackUnique(string key)
        {
            // Once the set holds maxUnique keys, new keys are ignored and the count stops growing;
            // null or empty keys are never counted.
            if (maxUnique <= 0 || uniqueKeys.Count >= maxUnique)
            {
                return;
            }

            if (!string.IsNullOrEmpty(key))
            {
                uniqueKeys.Add(key);
            }
        }

        private string FormatUnique()
        {
            // A full set is shown with a trailing "+", for example "2048+" with the default cap,
            // because more distinct keys may have arrived after it filled.
            if (maxUnique > 0 && uniqueKeys.Count >= maxUnique)
            {
                return uniqueKeys.Count + "+";
            }

            return uniqueKeys.Count.ToString();
        }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            // Null and empty values are tallied under "none", in the same bucket as a literal
            // "none".
            if (string.IsNullOrEmpty(key))
            {
                key = "none";
            }

            int current;
            counts.TryGetValue(key, out current);
            counts[key] = current + 1;
        }

        private string Flush(DateTime now)
        {
            // Clamped to 1 ms so the reported duration is never zero or negative.
            var seconds = Math.Max(0.001, (now - windowStart).TotalSeconds);
            var builder = new StringBuilder();
            builder.Append(name)
                .Append(" intervalSec=").Append(seconds.ToString("F1"))
                .Append(" count=").Append(count)
                .Append(" unique=").Append(FormatUnique())
                .Append(" primary=").Append(FormatTop(primaryCounts))
                .Append(" secondary=").Append(FormatTop(secondaryCounts));
            if (samples.Count > 0)
            {
                builder.Append(" samples=").Append(string.Join("|", samples));
            }

            var result = builder.ToString();
            // All tallies are cleared, and the next window starts at the flush time rather than at
            // the old windowEnd.
            count = 0;
            uniqueKeys.Clear();
            primaryCounts.Clear();
            secondaryCounts.Clear();
            samples.Clear();
            windowStart = now;
            windowEnd = now.Add(interval);
            return result;
        }

        private string FormatTop(Dictionary<string, int> counts)
        {
            if (counts.Count == 0)
            {
                return "none";
            }

            var entries = new List<KeyValuePair<string, int>>(counts);
            // Highest count first, with ties broken by ordinal key order so the output is stable.
            // Example with topCount 2: {b:3, a:3, c:1} prints "a:3,b:3".
            entries.Sort((a, b) =>
            {
                var c = b.Value.CompareTo(a.Value);
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            });
            var take = Math.Min(topCount, entries.Count);
            var parts = new string[take];
            for (var index = 0; index < take; index++)
            {
                parts[index] = entries[index].Key + ":" + entries[index].Value;
            }

            return string.Join(",", parts);
        }
    }
}
