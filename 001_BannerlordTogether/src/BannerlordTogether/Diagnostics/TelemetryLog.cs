using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BannerlordTogether.Diagnostics
{
    /// <summary>
    /// Writes "[BT-RUN] Event key=value" lines; logging errors are caught and reported here and are
    /// never thrown to the caller.
    /// </summary>
    internal static class TelemetryLog
    {
        private const string Prefix = "[BT-RUN]";
        private const int MaxFailureReports = 5;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Last value seen per event name, shared by ShouldLogEvent and LogClanModeChange, so both
        /// must key their entries the same way.
        /// </summary>
        private static readonly Dictionary<string, string> LastValueByKey =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static string LastClanMode = "none";
        private static int FailureReports;
        private static int SuppressedFailures;

        internal static KeyValuePair<string, object> CreateField(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        internal static void SafeInvoke(Action action)
        {
            // With logging turned off for performance, the action is skipped entirely and is not
            // run quietly.
            if (CoopSession.DisableBtLoggingForPerf || action == null)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                ReportFailure("Safe", ex);
            }
        }

        /// <summary>
        /// Unlike SafeInvoke this always runs, even with logging off, because FormatValue needs its
        /// result.
        /// </summary>
        internal static T SafeInvokeValue<T>(Func<T> func, T fallback)
        {
            if (func == null)
            {
                return fallback;
            }

            try
            {
                return func();
            }
            catch (Exception ex)
            {
                ReportFailure("SafeValue", ex);
                return fallback;
            }
        }

        /// <summary>
        /// Clears dedupe history and the failure budget, so the next value for every key is logged
        /// again and five more failures can be reported.
        /// </summary>
        internal static void ResetState()
        {
            lock (SyncRoot)
            {
                LastValueByKey.Clear();
                LastClanMode = "none";
                FailureReports = 0;
                SuppressedFailures = 0;
            }
        }

        internal static void LogEvent(string eventName, params KeyValuePair<string, object>[] fields)
        {
            LogEventToChannel(global::Diagnostics.SlotKind.Value0, eventName, fields);
        }

        internal static void LogEventToChannel(
            global::Diagnostics.SlotKind level,
            string eventName,
            params KeyValuePair<string, object>[] fields)
        {
            if (CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            try
            {
                global::Diagnostics.DiagnosticLog2.Write(level, FormatEventLine(eventName, fields));
            }
            catch (Exception ex)
            {
                ReportFailure("Log", ex);
            }
        }

        internal static void LogOnceEvent(
            string eventName,
            string value,
            params KeyValuePair<string, object>[] fields)
        {
            LogOnceEventToChannel(global::Diagnostics.SlotKind.Value0, eventName, value, fields);
        }

        internal static void LogOnceEventToChannel(
            global::Diagnostics.SlotKind level,
            string eventName,
            string value,
            params KeyValuePair<string, object>[] fields)
        {
            if (CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            try
            {
                // The check runs before formatting, so a repeated value costs no string building.
                if (!ShouldLogEvent(eventName, value))
                {
                    return;
                }

                global::Diagnostics.DiagnosticLog2.Write(level, FormatEventLine(eventName, fields));
            }
            catch (Exception ex)
            {
                ReportFailure("LogOnce", ex);
            }
        }

        /// <summary>
        /// Returns true only when the value differs from the last one stored under the trimmed
        /// name; a null value counts as "", so null followed by "" is a repeat.
        /// </summary>
        internal static bool ShouldLogEvent(string eventName, string value)
        {
            // Names are trimmed before lookup, so "X" and " X " share one entry.
            eventName = string.IsNullOrWhiteSpace(eventName)
                ? "Event"
                : eventName.Trim();
            value = value ?? "";

            lock (SyncRoot)
            {
                if (LastValueByKey.TryGetValue(eventName, out string previous) &&
                    string.Equals(previous, value, StringComparison.Ordinal))
                {
                    return false;
                }

                LastValueByKey[eventName] = value;
                return true;
            }
        }

        internal static void LogPlayerCounts(
            int gameplayClients,
            int spectators,
            int readySpectators,
            string reason)
        {
            // Negative counts are clamped to zero before the key is built, so -1 and 0 count as
            // the same value.
            gameplayClients = Math.Max(0, gameplayClients);
            spectators = Math.Max(0, spectators);
            readySpectators = Math.Max(0, readySpectators);
            // Example: 2 clients, 1 spectator, 0 ready gives "2|1|0".
            string value = string.Join("|", new object[]
            {
                gameplayClients,
                spectators,
                readySpectators
            });

            LogOnceEvent(
                "PlayerCountsChanged",
                value,
                CreateField("reason", reason),
                CreateField("host", 1),
                CreateField("gameplayClients", gameplayClients),
                CreateField("spectators", spectators),
                CreateField("readySpectators", readySpectators));
        }

        internal static void LogClanModeChange(
            string clanMode,
            string reason,
            string source,
            bool sharedProbe)
        {
            if (CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            string normalized = string.IsNullOrWhiteSpace(clanMode)
                ? "Unknown"
                : clanMode.Trim();
            string value = normalized;
            string previous;

            // The check and both updates happen under one lock, so "from" always names the mode
            // that was stored just before.
            lock (SyncRoot)
            {
                // A blank mode becomes "Unknown", so a null or whitespace mode repeats as the same
                // value.
                if (LastValueByKey.TryGetValue("ClanModeChanged", out string existing) &&
                    string.Equals(existing, value, StringComparison.Ordinal))
                {
                    return;
                }

                previous = LastClanMode;
                LastClanMode = normalized;
                LastValueByKey["ClanModeChanged"] = value;
            }

            LogEvent(
                "ClanModeChanged",
                CreateField("source", source),
                CreateField("from", previous),
                CreateField("to", normalized),
                CreateField("reason", reason),
                CreateField("sharedProbe", sharedProbe));
        }

        internal static string FormatEventLine(
            string eventName,
            params KeyValuePair<string, object>[] fields)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Prefix).Append(' ').Append(SanitizeEventName(eventName));
            if (fields != null)
            {
                foreach (KeyValuePair<string, object> field in fields)
                {
                    string key = SanitizeToken(field.Key);
                    // Keys made only of whitespace are dropped, and not written as "=value".
                    if (key.Length == 0)
                    {
                        continue;
                    }

                    sb.Append(' ').Append(key).Append('=')
                        .Append(FormatValue(field.Value));
                }
            }

            return sb.ToString();
        }

        internal static string FormatFailureTelemetry(
            string source,
            Exception exception,
            int reportOrdinal,
            int suppressedSinceLast)
        {
            string exceptionType = exception?.GetType().Name ?? "unknown";
            string message = exception?.Message ?? "";
            return FormatEventLine(
                "TelemetryFailure",
                CreateField("source", string.IsNullOrWhiteSpace(source)
                    ? "unknown"
                    : source),
                CreateField("exception", exceptionType),
                CreateField("message", string.IsNullOrWhiteSpace(message)
                    ? "none"
                    : message),
                CreateField("report", Math.Max(1, reportOrdinal)),
                CreateField("suppressed", Math.Max(0, suppressedSinceLast)),
                CreateField("maxReports", MaxFailureReports));
        }

        private static void ReportFailure(string source, Exception exception)
        {
            if (CoopSession.DisableBtLoggingForPerf)
            {
                return;
            }

            int ordinal;
            int suppressed;
            lock (SyncRoot)
            {
                // After five reports, further failures are only counted; the next report after
                // ResetState carries that count as "suppressed".
                if (FailureReports >= MaxFailureReports)
                {
                    SuppressedFailures++;
                    return;
                }

                ordinal = ++FailureReports;
                suppressed = SuppressedFailures;
                SuppressedFailures = 0;
            }

            string line;
            try
            {
                line = FormatFailureTelemetry(source, exception, ordinal, suppressed);
            }
            catch (Exception formatException)
            {
                line = Prefix
                    + " TelemetryFailure source=ReportFailure exception="
                    + formatException.GetType().Name
                    + " message=failed-to-format-telemetry-failure"
                    + " report=" + ordinal.ToString(CultureInfo.InvariantCulture)
                    + " suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture)
                    + " maxReports="
                    + MaxFailureReports.ToString(CultureInfo.InvariantCulture);
            }

            try
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(line);
            }
            catch (Exception)
            {
                // Diagnostics must never interfere with gameplay.
            }
        }

        private static string SanitizeEventName(string eventName)
        {
            eventName = string.IsNullOrWhiteSpace(eventName)
                ? "Event"
                : eventName.Trim();
            return SanitizeToken(eventName);
        }

        /// <summary>
        /// Every character that is not a letter, digit, '_' or '-' becomes '_', e.g. "my key!"
        /// becomes "my_key_".
        /// </summary>
        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(value.Length);
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c) ||
                    c == '_' ||
                    c == '-')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            return sb.ToString();
        }

        private static string FormatValue(object value)
        {
            if (value == null)
            {
                return "none";
            }

            // Bools are written as 1/0 so that they do not depend on culture or casing.
            if (value is bool b)
            {
                return b ? "1" : "0";
            }

            string text = value is IFormattable formattable
                ? SafeInvokeValue(
                    () => formattable.ToString(null, CultureInfo.InvariantCulture),
                    "unavailable")
                : SafeInvokeValue(() => value.ToString(), "unavailable") ?? "";
            // Line breaks and tabs become spaces, so one event always stays on one log line.
            text = text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            if (text.Length == 0)
            {
                return "none";
            }

            bool needsQuotes = false;
            string scan = text;
            for (int i = 0; i < scan.Length; i++)
            {
                char c = scan[i];
                // Values holding whitespace, '"' or '=' are quoted and escaped, e.g. a"b becomes
                // "a\"b", so the key=value parse stays clear.
                if (char.IsWhiteSpace(c) || c == '"' || c == '=')
                {
                    needsQuotes = true;
                    break;
                }
            }

            if (!needsQuotes)
            {
                return text;
            }

            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
