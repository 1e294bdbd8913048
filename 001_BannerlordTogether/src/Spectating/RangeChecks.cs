/*
 * Returns true only when index lies between zero and count minus one.
 */
namespace Spectating {
    internal static class RangeChecks {
        internal static bool DebugLog(int index, int count) {
            return count > 0 && index >= 0 && index < count;
        }
    }
}
