/*
 * Null-tolerant helpers for integer collections. A null input gives false or an empty array
 * instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Spectating
{
    internal static class IntCollectionUtils
    {
        public static bool Contains(IEnumerable<int> values, int value)
        {
            return values != null && values.Contains(value);
        }

        public static int[] DistinctOrderedExcluding(IEnumerable<int> values, int excluded)
        {
            if (values == null)
            {
                return new int[0];
            }
            // For example, {3, 1, 3, 2} with 2 excluded gives [1, 3].
            return values.Where(v => v != excluded).Distinct().OrderBy(v => v).ToArray();
        }
    }
}
