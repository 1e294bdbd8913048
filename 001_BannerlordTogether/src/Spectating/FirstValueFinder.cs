/*
 * Picks the lowest integer that is not -1 from a collection, and can also return the other
 * distinct valid values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Spectating
{
    internal static class FirstValueFinder
    {
        /// <summary>
        /// Sorts ascending and returns the first value other than -1. For example, {5, -1, 3} gives
        /// 3, and {-5, 2} gives -5. A null, empty or all -1 input returns false with first set to
        /// -1.
        /// </summary>
        public static bool TryGetFirstValid(IEnumerable<int> values, out int first)
        {
            first = -1;
            if (values == null)
            {
                return false;
            }
            foreach (int value in values.OrderBy(v => v))
            {
                if (value != -1)
                {
                    first = value;
                    return true;
                }
            }
            return false;
        }

        public static bool TryGetFirstAndOthers(IEnumerable<int> primary, IEnumerable<int> others, bool includeOthers, out int first, out int[] rest)
        {
            // rest starts as an empty array, so it is never null on any return path.
            rest = new int[0];
            if (!TryGetFirstValid(primary, out first))
            {
                return false;
            }
            if (!includeOthers)
            {
                return true;
            }
            // The value is copied into a local because a lambda cannot capture an out parameter.
            int excluded = first;
            rest = (others ?? Enumerable.Empty<int>()).Where(v => v != -1 && v != excluded).Distinct().OrderBy(v => v).ToArray();
            // Returns true only when others has something beyond first. For example, primary {4,
            // 2} and others {2, 7, 7, -1, 1} give first 2 and rest [1, 7].
            return rest.Length != 0;
        }
    }
}
