namespace TestCommands
{
    /// <summary>
    /// Builds the lines of the test-result report: a readable outcome line per step, a
    /// machine-readable row per step, and the suite's closing count.
    /// </summary>
    internal static class ReportEntryFactory
    {
        /// <summary>
        /// "[BT TEST] id: OK" for a step with nothing to explain, otherwise the id and the reason.
        /// </summary>
        internal static string BuildOutcomeLine(string testId, string reason = null)
        {
            return string.IsNullOrEmpty(reason)
                ? "[BT TEST] " + testId + ": OK"
                : "[BT TEST] " + testId + ": " + reason;
        }

        internal static string BuildTestLine(string testId, string status, string phase, string target, string key,
            string expected, string observed, string reason)
        {
            return "TEST|" + testId + "|" + status + "|phase=" + phase + "|target=" + target + "|key=" + key +
                   "|expected=" + expected + "|observed=" + observed + "|reason=" + reason;
        }

        internal static string BuildSuiteResultLine(int passed, int total, bool allPassed)
        {
            return "SUITE|passed=" + passed + "|failed=" + (total - passed) + "|total=" + total +
                   "|status=" + (allPassed ? "PASSED" : "FAILED");
        }
    }
}
