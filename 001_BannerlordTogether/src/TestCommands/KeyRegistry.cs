/*
 * Keeps a set of string keys under a lock, compared ordinally. Null and empty keys are never
 * stored: ContainsKey returns false for them, and add and remove ignore them.
 */
using System;
using System.Collections.Generic;

namespace TestCommands
{
    internal static class KeyRegistry
    {
        /// <summary>
        /// Every access locks on this set itself, so callers on different threads see consistent
        /// contents.
        /// </summary>
        private static readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);

        internal static bool ContainsKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            lock (_keys)
            {
                return _keys.Contains(key);
            }
        }

        internal static void AddKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            lock (_keys)
            {
                _keys.Add(key);
            }
        }

        internal static void RemoveKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            lock (_keys)
            {
                _keys.Remove(key);
            }
        }
    }
}
