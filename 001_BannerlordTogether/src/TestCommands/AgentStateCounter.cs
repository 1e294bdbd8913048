/*
 * Tallies agent end states per scope and key in nested dictionaries, storing counts as value-type
 * structs. Record increments one of four counters; TryGet, Enumerate and Totals read a single
 * scope back, and Clear empties every scope.
 */
using System.Collections.Generic;
using TaleWorlds.Core;

namespace TestCommands
{
    internal sealed class AgentStateCounter
    {
        private readonly Dictionary<string, Dictionary<string, AgentStateCount>> _counts = new Dictionary<string, Dictionary<string, AgentStateCount>>();
        public bool HasEntries() => this._counts.Count > 0;
        public void Clear() => this._counts.Clear();

        /// <summary>
        /// An empty scope or key is ignored. Killed maps to Count4, Unconscious to Count3, Routed
        /// to Count2, and any other state to OtherCount. For example, recording Killed twice and
        /// Routed once for the same key gives Count4 = 2 and Count2 = 1.
        /// </summary>
        public void Record(string scope, string key, AgentState state)
        {
            if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(key))
                return;
            Dictionary<string, AgentStateCount> dictionary;
            if (!this._counts.TryGetValue(scope, out dictionary))
            {
                dictionary = new Dictionary<string, AgentStateCount>();
                this._counts[scope] = dictionary;
            }

            if (!dictionary.TryGetValue(key, out var count))
                count = new AgentStateCount();
            switch (state)
            {
                case AgentState.Killed:
                    ++count.Count4;
                    break;
                case AgentState.Unconscious:
                    ++count.Count3;
                    break;
                case AgentState.Routed:
                    ++count.Count2;
                    break;
                default:
                    ++count.OtherCount;
                    break;
            }

            // The count is a struct copy, so it must be stored back or the increment is lost.
            dictionary[key] = count;
        }

        /// <summary>
        /// Returns false with an all-zero count when the scope or key is unknown.
        /// </summary>
        public bool TryGet(string scope, string key, out AgentStateCount count)
        {
            count = new AgentStateCount();
            if (!this._counts.TryGetValue(scope, out var dictionary))
                return false;
            return dictionary.TryGetValue(key, out count);
        }

        /// <summary>
        /// Lazy iterator: an unknown scope yields nothing, and the dictionary is read only as the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<KeyValuePair<string, AgentStateCount>> Enumerate(string scope)
        {
            if (this._counts.TryGetValue(scope, out var dictionary))
            {
                foreach (var keyValuePair in dictionary)
                    yield return keyValuePair;
            }
        }

        /// <summary>
        /// Adds up each counter over every key in the scope; an unknown scope gives all zeros.
        /// </summary>
        public AgentStateTotals Totals(string scope)
        {
            var totals = (new AgentStateTotals());
            if (!this._counts.TryGetValue(scope, out var dictionary))
                return totals;
            foreach (AgentStateCount count in dictionary.Values)
            {
                totals.Total4 += count.Count4;
                totals.Total3 += count.Count3;
                totals.Total2 += count.Count2;
                totals.TotalOther += count.OtherCount;
            }

            return totals;
        }

        internal struct AgentStateCount
        {
            public int Count3;
            public int OtherCount;
            public int Count4;
            public int Count2;
        }

        internal struct AgentStateTotals
        {
            public int Total3;
            public int TotalOther;
            public int Total4;
            public int Total2;
        }
    }
}
