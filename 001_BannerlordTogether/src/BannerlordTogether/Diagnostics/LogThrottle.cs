/*
 * Rate-limits log output per key. TryAcquire grants each key at most once per cooldown, judged
 * against the time the caller passes in, and Reset forgets every key.
 */
using System;
using System.Collections.Generic;

namespace BannerlordTogether.Diagnostics
{
    internal sealed class LogThrottle
    {
        private readonly Dictionary<string, DateTime> nextAllowed =
            new Dictionary<string, DateTime>();

        internal bool TryAcquire(string key, DateTime now, TimeSpan cooldown)
        {
            // Null or empty keys are never throttled and leave no entry.
            if (string.IsNullOrEmpty(key))
            {
                return true;
            }

            lock (nextAllowed)
            {
                if (
                    nextAllowed.TryGetValue(key, out var allowedAt) &&
                    now < allowedAt
                )
                {
                    return false;
                }

                // Only a granted call moves the next allowed time; a refusal does not extend it.
                // With a 5 s cooldown granted at 0 s, a call at 3 s is refused and a call at 5 s
                // is granted.
                nextAllowed[key] = now.Add(cooldown);
                return true;
            }
        }

        internal void Reset()
        {
            lock (nextAllowed)
            {
                nextAllowed.Clear();
            }
        }
    }
}
