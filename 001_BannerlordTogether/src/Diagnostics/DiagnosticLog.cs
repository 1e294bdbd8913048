/*
 * Gives callers short logging names and forwards every call unchanged to DiagnosticLog2, which
 * owns the file path, the session checks and the formatting; this class keeps no state, so the
 * call order rules are those of DiagnosticLog2.
 */
namespace Diagnostics
{
    internal static class DiagnosticLog
    {
        /// <summary>
        /// Optional, since the writers initialize on first use; a repeat call rewrites the file
        /// with a fresh header.
        /// </summary>
        internal static void Initialize()
        {
            DiagnosticLog2.InitializeLog();
        }

        internal static void Info(string message)
        {
            DiagnosticLog2.WriteInfo(message);
        }

        internal static void Warning(string message)
        {
            DiagnosticLog2.WriteWarning(message);
        }

        internal static void Error(string message)
        {
            DiagnosticLog2.WriteError(message);
        }

        /// <summary>
        /// No verbose check on this path: a severity of SlotKind.Value3 is written with a VERBOSE
        /// label even when verbose logging is off.
        /// </summary>
        internal static void Write(SlotKind severity, string message)
        {
            DiagnosticLog2.Write(severity, message);
        }

        internal static void Line(string message)
        {
            DiagnosticLog2.WriteLine(message);
        }

        internal static bool IsVerboseLoggingOn()
        {
            return DiagnosticLog2.IsVerboseEnabled();
        }

        internal static void Verbose(string message)
        {
            DiagnosticLog2.WriteVerbose(message);
        }

        // Other names the callers use for the writers above.
        internal static void Write(string message) => DiagnosticLog2.WriteLine(message);
        /// <summary>
        /// Despite their names, LogThrottled and ExpectedOnce neither throttle nor deduplicate;
        /// like the rest of this group each call appends one unlabeled line.
        /// </summary>
        internal static void Log(string message) => DiagnosticLog2.WriteLine(message);
        internal static void LogToFile(string message) => DiagnosticLog2.WriteLine(message);
        internal static void LogThrottled(string message) => DiagnosticLog2.WriteLine(message);
        internal static void ExpectedOnce(string message) => DiagnosticLog2.WriteLine(message);
        internal static void Always(string message) => DiagnosticLog2.WriteLine(message);
        internal static void Important(string message) => DiagnosticLog2.WriteInfo(message);
        internal static void Warn(string message) => DiagnosticLog2.WriteWarning(message);
        internal static void Debug(string message) => DiagnosticLog2.WriteVerbose(message);
        internal static void LogDebug(string message) => DiagnosticLog2.WriteVerbose(message);
        internal static void LogVerbose(string message) => DiagnosticLog2.WriteVerbose(message);
        internal static void WriteVerbose(string message) => DiagnosticLog2.WriteVerbose(message);
        internal static void Trace(string message) => DiagnosticLog2.WriteVerbose(message);
        /// <summary>
        /// These report only the verbose flag, so IsEnabled is false while ordinary lines are still
        /// being written.
        /// </summary>
        internal static bool IsVerbose() => DiagnosticLog2.IsVerboseEnabled();
        internal static bool IsEnabled() => DiagnosticLog2.IsVerboseEnabled();
        internal static bool IsVerboseEnabled() => DiagnosticLog2.IsVerboseEnabled();
    }
}
