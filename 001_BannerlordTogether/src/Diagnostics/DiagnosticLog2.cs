/*
 * Appends timestamped diagnostic lines to a per-role text file in the BT_LOG_DIR folder or on the
 * desktop. The one shared state is logFilePath: InitializeLog sets it and truncates the file with
 * a header, and the writers call InitializeLog first while it is still null. Each writer returns
 * at once when CoopSession.DisableBtLoggingForPerf is set, passes the message through
 * IpRedactor.Redact and swallows any file error. The header's version comes from a SubModule.xml
 * found near the assembly, then from the assembly version. The long tail of one-line members maps
 * alternative names onto the plain, severity and verbose writers.
 */
using System;
using System.IO;
using System.Xml;

namespace Diagnostics
{
    /// <summary>
    /// Centralized logging utility for the BannerlordTogether mod.
    /// Writes to bt-sync-{role}.txt (Desktop unless BT_LOG_DIR is set) for debugging synchronization.
    /// </summary>
    internal static class DiagnosticLog2
    {
        /// <summary>
        /// Stays null until InitializeLog gets past the perf check; the role in the name is fixed
        /// then, so a later role change keeps writing to the old file until InitializeLog runs
        /// again.
        /// </summary>
        private static string logFilePath;

        /// <summary>
        /// Initializes the log file with a header. Must be called at session start.
        /// </summary>
        internal static void InitializeLog()
        {
            // Returning before the path is set leaves any existing file untouched and lets a later
            // write initialize once logging is re-enabled.
            if (BannerlordTogether.CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            // Check for environment variable override first
            string logDirectory = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            // An empty BT_LOG_DIR is treated as unset.
            if (string.IsNullOrEmpty(logDirectory))
            {
                logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // Ensure directory exists
            try
            {
                // A failure here is ignored; the writes below then fail inside their own catch
                // blocks and the lines are lost.
                Directory.CreateDirectory(logDirectory);
            }
            catch { }

            // First match wins, so a session flagged both host and client logs to
            // bt-sync-host.txt.
            string role = BannerlordTogether.CoopSession.IsHost ? "host" : 
                        BannerlordTogether.CoopSession.IsSpectator ? "spectator" : 
                        BannerlordTogether.CoopSession.IsClient ? "client" : "solo";
            logFilePath = Path.Combine(logDirectory, $"bt-sync-{role}.txt");
            // The header carries the local date and time; body lines carry only the time of day.
            string header = $"=== BT Sync Log ({role}) - {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n" +
                         $"=== BannerlordTogether Version: {GetModuleVersion()} ===\n";
            try
            {
                // WriteAllText replaces the file, so each initialization discards the previous
                // run's log; the path stays set even if this write fails.
                System.IO.File.WriteAllText(logFilePath, header);
            }
            catch { }
        }

        /// <summary>
        /// Reads the BT version from SubModule.xml located at the mod root.
        /// Falls back to the assembly version, or "unknown" if neither is found.
        /// </summary>
        internal static string GetModuleVersion(string moduleRootOverride = null)
        {
            // Lookup order: the SubModule.xml Version value, then the assembly version, then the
            // literal unknown.
            string subModuleVersion = ReadSubModuleVersion(moduleRootOverride);
            if (!string.IsNullOrWhiteSpace(subModuleVersion))
            {
                return subModuleVersion;
            }

            // Version can be null, so the ?. keeps this from throwing and falls through to
            // unknown.
            string assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            if (!string.IsNullOrWhiteSpace(assemblyVersion))
            {
                return assemblyVersion;
            }

            return "unknown";
        }

        private static string ReadSubModuleVersion(string moduleRoot)
        {
            try
            {
                // An override root is checked alone with no parent search; without one
                // FindSubModulePath walks up from the assembly. FindSubModulePath runs inside this
                // try, so its exceptions also end as null.
                string subModulePath = string.IsNullOrWhiteSpace(moduleRoot) ? FindSubModulePath() : Path.Combine(moduleRoot, "SubModule.xml");
                if (string.IsNullOrWhiteSpace(subModulePath) || !System.IO.File.Exists(subModulePath))
                {
                    return null;
                }

                XmlDocument document = new XmlDocument();
                // With no resolver the loader does not fetch external DTDs or entities named in
                // the file.
                document.XmlResolver = null;
                document.Load(subModulePath);
                // Expects a Module root with a Version child carrying a value attribute; any other
                // shape yields null and the caller falls back.
                XmlElement versionElement = document.SelectSingleNode("/Module/Version") as XmlElement;
                string version = versionElement?.GetAttribute("value");
                if (string.IsNullOrWhiteSpace(version))
                {
                    return null;
                }

                return version.Trim();
            }
            catch
            {
                // Unreadable files, malformed XML and any other error become null rather than an
                // exception.
                return null;
            }
        }

        private static string FindSubModulePath()
        {
            string directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            const int maxDepth = 4;

            // Checks at most four folders: the assembly's own and three parents. An assembly in
            // Modules/X/bin/Win64 checks Win64, bin, X and Modules, stopping early if the root is
            // reached and GetParent returns null.
            for (int depth = 0; depth < maxDepth && !string.IsNullOrWhiteSpace(directory); depth++)
            {
                string candidate = Path.Combine(directory, "SubModule.xml");
                if (System.IO.File.Exists(candidate))
                {
                    return candidate;
                }

                directory = Directory.GetParent(directory)?.FullName;
            }

            return null;
        }

        /// <summary>
        /// Writes a log entry with timestamp.
        /// </summary>
        internal static void WriteLine(string message)
        {
            // Checked before lazy init, so a disabled session never creates the file.
            if (BannerlordTogether.CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            if (logFilePath == null)
            {
                // The first write of a session truncates the file and adds the header before this
                // line is appended.
                InitializeLog(); // Auto-initialize if not done
            }
            string redacted = global::BannerlordTogether.Diagnostics.IpRedactor.Redact(message);
            try
            {
                // Line shape: [14:03:07.125] message, with no date and no severity label. The file
                // is opened and closed on every call, and errors drop the line silently.
                System.IO.File.AppendAllText(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] {redacted}\n");
            }
            catch { }
        }

        /// <summary>
        /// Logs an info message.
        /// </summary>
        internal static void WriteInfo(string message)
        {
            // Value0 has no case in GetSeverityLabel and reaches the INFO default.
            Write(SlotKind.Value0, message);
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        internal static void WriteWarning(string message)
        {
            Write(SlotKind.Value1, message);
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        internal static void WriteError(string message)
        {
            Write(SlotKind.Value2, message);
        }

        /// <summary>
        /// Writes a log entry with configurable severity context.
        /// </summary>
        internal static void Write(SlotKind severity, string message)
        {
            if (BannerlordTogether.CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            if (logFilePath == null)
            {
                InitializeLog(); // Auto-initialize if not done
            }

            // Any SlotKind value without its own case is labeled INFO.
            string label = GetSeverityLabel(severity);
            string redacted = global::BannerlordTogether.Diagnostics.IpRedactor.Redact(message);

            try
            {
                // Line shape: [14:03:07.125] [WARNING] message.
                System.IO.File.AppendAllText(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] [{label}] {redacted}\n");
            }
            catch { }
        }

        private static string GetSeverityLabel(SlotKind severity)
        {
            switch (severity)
            {
                case SlotKind.Value1:
                    return "WARNING";
                case SlotKind.Value2:
                    return "ERROR";
                case SlotKind.Value3:
                    return "VERBOSE";
                default:
                    return "INFO";
            }
        }

        /// <summary>
        /// Returns true if verbose logging should be emitted.
        /// Respects both config (default off) and explicit disable-all mode.
        /// </summary>
        internal static bool IsVerboseEnabled()
        {
            // The perf switch overrides the verbose setting, so verbose is off whenever all
            // logging is off.
            return BannerlordTogether.CoopSession.EnableVerboseLogging && !BannerlordTogether.CoopSession.DisableBtLoggingForPerf;
        }

        /// <summary>
        /// Logs a networking message (sending/receiving).
        /// </summary>
        internal static void WriteNet(string message)
        {
            // The category writers add a tag and go through WriteLine, so their lines carry the
            // tag but no severity label, e.g. [14:03:07.125] [NET] message.
            WriteLine($"[NET] {message}");
        }

        /// <summary>
        /// Logs a town/settlement message.
        /// </summary>
        internal static void WriteTown(string message)
        {
            WriteLine($"[TOWN] {message}");
        }

        /// <summary>
        /// Logs a ghost party message.
        /// </summary>
        internal static void WriteGhost(string message)
        {
            WriteLine($"[GHOST] {message}");
        }

        /// <summary>
        /// Logs an AI/mobile party message.
        /// </summary>
        internal static void WriteAi(string message)
        {
            WriteLine($"[AI] {message}");
        }

        /// <summary>
        /// Logs an army message.
        /// </summary>
        internal static void WriteArmy(string message)
        {
            WriteLine($"[ARMY] {message}");
        }

        /// <summary>
        /// Logs a bandit party message.
        /// </summary>
        internal static void WriteBandit(string message)
        {
            WriteLine($"[BANDIT] {message}");
        }

        /// <summary>
        /// Logs a workshop message.
        /// </summary>
        internal static void WriteWorkshop(string message)
        {
            WriteLine($"[WORKSHOP] {message}");
        }

        /// <summary>
        /// Same pattern as the other category writers, with a BATTLE tag.
        /// </summary>
        internal static void WriteBattle(string message)
        {
            WriteLine($"[BATTLE] {message}");
        }
        
        /// <summary>
        /// Writes a VERBOSE log entry that is suppressed unless verbose logging is enabled.
        /// Use for high-frequency diagnostics (per-tick, per-resolve, etc.).
        /// </summary>
        internal static void WriteVerbose(string message)
        {
            // This is the only verbose gate; Write with SlotKind.Value3 called directly is not
            // filtered.
            if (!IsVerboseEnabled()) return;
            Write(SlotKind.Value3, message);
        }

        // Other names the callers use for the writers above.
        internal static void Write(string message) => WriteLine(message);
        /// <summary>
        /// These write at INFO level.
        /// </summary>
        internal static void Info(string message) => WriteInfo(message);
        internal static void LogInfo(string message) => WriteInfo(message);
        internal static void InfoState(string message) => WriteInfo(message);
        internal static void Notice(string message) => WriteInfo(message);
        internal static void Status(string message) => WriteInfo(message);
        internal static void Important(string message) => WriteInfo(message);
        internal static void Report(string message) => WriteInfo(message);
        internal static void LogMilestone(string message) => WriteInfo(message);
        /// <summary>
        /// Warn, Warning and WarnState write a WARNING line and Error an ERROR line.
        /// </summary>
        internal static void Warn(string message) => WriteWarning(message);
        internal static void Warning(string message) => WriteWarning(message);
        internal static void WarnState(string message) => WriteWarning(message);
        internal static void Error(string message) => WriteError(message);
        /// <summary>
        /// From here through LogLow every name routes to WriteVerbose and is dropped unless verbose
        /// logging is on.
        /// </summary>
        internal static void Debug(string message) => WriteVerbose(message);
        internal static void LogDebug(string message) => WriteVerbose(message);
        internal static void WriteDebug(string message) => WriteVerbose(message);
        internal static void DebugMsg(string message) => WriteVerbose(message);
        internal static void DebugMessage(string message) => WriteVerbose(message);
        internal static void DebugLog(string message) => WriteVerbose(message);
        internal static void DebugMsgVerbose(string message) => WriteVerbose(message);
        internal static void DebugThrottled(string message) => WriteVerbose(message);
        internal static void DebugHostOnly(string message) => WriteVerbose(message);
        internal static void DebugSpNativeBattleDiag(string message) => WriteVerbose(message);
        internal static void Trace(string message) => WriteVerbose(message);
        internal static void TraceMessage(string message) => WriteVerbose(message);
        internal static void Verbose(string message) => WriteVerbose(message);
        internal static void LogVerbose(string message) => WriteVerbose(message);
        internal static void LogSiegeVerbose(string message) => WriteVerbose(message);
        internal static void LogLow(string message) => WriteVerbose(message);
        internal static void Workshop(string message) => WriteWorkshop(message);
        /// <summary>
        /// Workshop above adds the WORKSHOP tag; from here through Raid each name writes a plain
        /// unlabeled line via WriteLine, with no rate limit or role check of its own despite names
        /// such as PrintRateLimited and LogHostOnly.
        /// </summary>
        internal static void Log(string message) => WriteLine(message);
        internal static void LogToFile(string message) => WriteLine(message);
        internal static void LogFile(string message) => WriteLine(message);
        internal static void File(string message) => WriteLine(message);
        internal static void Print(string message) => WriteLine(message);
        internal static void PrintRateLimited(string message) => WriteLine(message);
        internal static void Raw(string message) => WriteLine(message);
        internal static void Runtime(string message) => WriteLine(message);
        internal static void LogHostility(string message) => WriteLine(message);
        internal static void LogHostOnly(string message) => WriteLine(message);
        internal static void LogHigh(string message) => WriteLine(message);
        internal static void LogResync(string message) => WriteLine(message);
        internal static void LogSkip(string message) => WriteLine(message);
        internal static void LogSiege(string message) => WriteLine(message);
        internal static void LogDiag(string message) => WriteLine(message);
        internal static void LogDiagnostic(string message) => WriteLine(message);
        internal static void WriteDiagnostic(string message) => WriteLine(message);
        internal static void Diagnostic(string message) => WriteLine(message);
        internal static void DiagnosticOnly(string message) => WriteLine(message);
        internal static void Expected(string message) => WriteLine(message);
        internal static void Background(string message) => WriteLine(message);
        internal static void Native(string message) => WriteLine(message);
        internal static void Normal(string message) => WriteLine(message);
        internal static void Proof(string message) => WriteLine(message);
        internal static void Boot(string message) => WriteLine(message);
        internal static void SafeActionLog(string message) => WriteLine(message);
        internal static void Siege(string message) => WriteLine(message);
        internal static void MergedSiege(string message) => WriteLine(message);
        internal static void Raid(string message) => WriteLine(message);
        /// <summary>
        /// These all return the verbose flag, so Brief and Enabled are false whenever verbose
        /// logging is off even though ordinary lines are still written.
        /// </summary>
        internal static bool Brief() => IsVerboseEnabled();
        internal static bool Enabled() => IsVerboseEnabled();
        internal static bool IsEnabled() => IsVerboseEnabled();
        internal static bool IsVerbose() => IsVerboseEnabled();
        internal static bool IsDebugEnabled() => IsVerboseEnabled();
        internal static bool IsDetailEnabled() => IsVerboseEnabled();
        internal static bool IsDiagnosticLoggingEnabled() => IsVerboseEnabled();
        internal static bool IsExtendedLoggingEnabled() => IsVerboseEnabled();
        internal static bool IsVerboseBattleDiagnosticsEnabled() => IsVerboseEnabled();
    }
}
