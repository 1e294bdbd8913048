/*
 * Keeps a trail of breadcrumbs around engine calls for crash triage. Each LogCall, LogBefore and
 * LogAfter formats an entry with a global sequence number and the agent's state, stores it in a
 * 48-slot ring and keeps it as the latest breadcrumb. BEFORE and AFTER entries can also be
 * appended to a text file when CoopSession.EnableSpNativeCrashBreadcrumbs is on, subject to
 * ShouldPersist's sampling. A CrashInformationProvider method hands the latest entry and the ring
 * to the game's crash report. Failures during recording are swallowed.
 */
using System;
using System.IO;
using System.Threading;
using BannerlordTogether;
using TaleWorlds.Engine.CrashInformationCollector;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TestCommands
{
    internal static class NativeBreadcrumbs
    {
        private const int RingSize = 48;
        /// <summary>
        /// Apart from the eager operations, at most one entry per 1024 sequence numbers reaches the
        /// file.
        /// </summary>
        private const long SampleInterval = 1024L;
        /// <summary>
        /// Once the tracked length reaches 2097152 characters, the file is rewritten with only a
        /// roll header.
        /// </summary>
        private const long MaxFileLength = 2097152L;

        /// <summary>
        /// Slot seq % 48 is reused every 48 records. Writes are not locked, so a slot holds
        /// whichever entry was written last.
        /// </summary>
        private static readonly string[] ring = new string[RingSize];
        private static readonly object fileLock = new object();
        /// <summary>
        /// Starts at 0, so the first entry is numbered 1 and sits in slot 1.
        /// </summary>
        private static long sequence;
        private static long lastPersistedSequence;
        private static long fileLength;
        private static string lastBreadcrumb = "";
        private static string filePath = "";
        private static bool fileInitialized;

        /// <summary>
        /// CALL entries pass persist false, so they only reach the ring and the latest breadcrumb,
        /// never the file.
        /// </summary>
        internal static void LogCall(string operation, string side, Agent agent = null, ushort? hostIndex = null, string extra = "", bool force = false)
        {
            Record("CALL", operation, side, agent, hostIndex, extra, force, persist: false);
        }

        /// <summary>
        /// BEFORE and AFTER entries are eligible for the file, so a native crash between them
        /// leaves the BEFORE line on disk.
        /// </summary>
        internal static void LogBefore(string operation, string side, Agent agent = null, ushort? hostIndex = null, string extra = "", bool force = true)
        {
            Record("BEFORE", operation, side, agent, hostIndex, extra, force, persist: true);
        }

        internal static void LogAfter(string operation, string side, Agent agent = null, ushort? hostIndex = null, string extra = "", bool force = true)
        {
            Record("AFTER", operation, side, agent, hostIndex, extra, force, persist: true);
        }

        /// <summary>
        /// Returns "none" before anything is recorded and "unavailable" if the read throws.
        /// </summary>
        internal static string GetLastBreadcrumb()
        {
            try
            {
                string last = Volatile.Read(ref lastBreadcrumb);
                return string.IsNullOrWhiteSpace(last) ? "none" : last;
            }
            catch
            {
                return "unavailable";
            }
        }

        private static void Record(string phase, string operation, string side, Agent agent, ushort? hostIndex, string extra, bool eager, bool persist)
        {
            try
            {
                // Interlocked gives every entry a unique, increasing number across threads.
                long seq = Interlocked.Increment(ref sequence);
                string entry = string.Format(
                    "seq={0} phase={1} side={2} op={3} ",
                    seq,
                    phase,
                    side,
                    operation) +
                    DescribeIndices(agent, hostIndex) +
                    DescribeState(agent) +
                    (string.IsNullOrWhiteSpace(extra) ? "" : " " + extra);
                ring[(int)(seq % RingSize)] = entry;
                Volatile.Write(ref lastBreadcrumb, entry);

                // && short-circuits, so ShouldPersist advances lastPersistedSequence only for
                // persistable entries while the setting is on.
                if (persist && CoopSession.EnableSpNativeCrashBreadcrumbs && ShouldPersist(seq, operation))
                {
                    AppendToFile(entry);
                }
            }
            catch
            {
                // Breadcrumbs must never become another native callsite or
                // introduce a second failure while triaging the first one.
            }
        }

        /// <summary>
        /// The game's crash report collects this through the attribute. It holds "last", then the
        /// ring from oldest to newest, numbered ring-00 upward with no gaps for empty slots.
        /// </summary>
        [CrashInformationProvider]
        private static CrashInformation CollectCrashInformation()
        {
            MBList<ValueTuple<string, string>> values = new MBList<ValueTuple<string, string>>();
            try
            {
                string last = Volatile.Read(ref lastBreadcrumb);
                long count = Interlocked.Read(ref sequence);
                values.Add(new ValueTuple<string, string>("last", string.IsNullOrWhiteSpace(last) ? "none" : last));

                // With count 100 the loop covers sequences 53 to 100, which is 48 entries. With
                // count 10 it starts at 1.
                long first = Math.Max(1L, count - RingSize + 1L);
                int index = 0;
                for (long seq = first; seq <= count; seq++)
                {
                    string value = ring[(int)(seq % RingSize)];
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }
                    values.Add(new ValueTuple<string, string>(string.Format("ring-{0:00}", index), value));
                    index++;
                }
            }
            catch (Exception ex)
            {
                values.Add(new ValueTuple<string, string>("error", ex.GetType().Name + ": " + ex.Message));
            }

            return new CrashInformation("BT.SPNative.NativeCallTrace", values);
        }

        /// <summary>
        /// Agent.Index is read inside a try, so a broken agent yields "localIdx=?" instead of an
        /// exception.
        /// </summary>
        private static string DescribeIndices(Agent agent, ushort? hostIndex)
        {
            if (agent == null)
            {
                return "hostIdx=" + (hostIndex.HasValue ? hostIndex.Value.ToString() : "-") + " localIdx=-";
            }

            try
            {
                return string.Format(
                    "hostIdx={0} localIdx={1}",
                    hostIndex.HasValue ? hostIndex.Value.ToString() : "-",
                    agent.Index);
            }
            catch (Exception ex)
            {
                return "hostIdx=" + (hostIndex.HasValue ? hostIndex.Value.ToString() : "-") +
                    " localIdx=? agentDescribeError=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Each agent property is read inside one try, so a failure replaces the whole state text
        /// with the error type.
        /// </summary>
        private static string DescribeState(Agent agent)
        {
            if (agent == null)
            {
                return "";
            }

            try
            {
                return " char=" + (agent.Character?.StringId ?? "?") +
                    string.Format(" active={0}", agent.IsActive()) +
                    string.Format(" state={0}", agent.State) +
                    string.Format(" health={0:0.0}/{1:0.0}", agent.Health, agent.HealthLimit) +
                    string.Format(" controller={0}", agent.Controller) +
                    string.Format(" mount={0}", agent.IsMount) +
                    string.Format(" hasMount={0}", agent.HasMount);
            }
            catch (Exception ex)
            {
                return " stateDescribeError=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// The lock serializes file creation, rolling and appending across threads.
        /// </summary>
        private static void AppendToFile(string entry)
        {
            try
            {
                lock (fileLock)
                {
                    EnsureFile();
                    RollFileIfNeeded();
                    string line = string.Format(
                        "[{0:HH:mm:ss.fff}] {1}{2}",
                        DateTime.Now,
                        entry,
                        Environment.NewLine);
                    File.AppendAllText(filePath, line);
                    // The length counts characters, not encoded bytes, so the roll threshold is
                    // approximate.
                    fileLength += line.Length;
                }
            }
            catch
            {
                // The breadcrumb file is an artifact, not part of gameplay.
            }
        }

        /// <summary>
        /// The directory comes from BT_LOG_DIR, falling back to the desktop. The first use in a
        /// process overwrites the role's file with a new header. The path is then fixed, so a later
        /// change of role keeps writing to the same file.
        /// </summary>
        private static void EnsureFile()
        {
            if (fileInitialized && !string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            string dir = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            Directory.CreateDirectory(dir);

            string role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo";
            filePath = Path.Combine(dir, "bt-spnative-native-breadcrumb-" + role + ".txt");
            string header = string.Format(
                "=== BT SPNative Native Breadcrumbs ({0}) - {1:yyyy-MM-dd HH:mm:ss} ==={2}",
                role,
                DateTime.Now,
                Environment.NewLine) +
                "High-frequency operations are sampled; missile, wield, death, and emergency teleport calls are kept eagerly." +
                Environment.NewLine;
            File.WriteAllText(filePath, header);
            fileLength = header.Length;
            fileInitialized = true;
        }

        /// <summary>
        /// Missile, Wield and Death operations, and any containing EmergencyTeleport, always
        /// persist; the rest are sampled. For example, with 2048 last persisted, seq 3000 is
        /// rejected and seq 3072 tries the compare-exchange.
        /// </summary>
        private static bool ShouldPersist(long seq, string operation)
        {
            if (operation.StartsWith("Missile.", StringComparison.Ordinal) ||
                operation.StartsWith("Wield.", StringComparison.Ordinal) ||
                operation.StartsWith("Death.", StringComparison.Ordinal) ||
                operation.IndexOf("EmergencyTeleport", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            long previousSeq = Interlocked.Read(ref lastPersistedSequence);
            if (seq - previousSeq < SampleInterval)
            {
                return false;
            }
            // If another thread advanced the mark first, the compare-exchange fails and this entry
            // is skipped, so only one entry persists per interval.
            return Interlocked.CompareExchange(ref lastPersistedSequence, seq, previousSeq) == previousSeq;
        }

        private static void RollFileIfNeeded()
        {
            if (fileLength < MaxFileLength)
            {
                return;
            }

            string header = string.Format(
                "=== BT SPNative Native Breadcrumbs rolled - {0:yyyy-MM-dd HH:mm:ss} ==={1}",
                DateTime.Now,
                Environment.NewLine) +
                string.Format("Previous content exceeded {0} bytes; keeping the latest sampled breadcrumbs only.", MaxFileLength) +
                Environment.NewLine;
            // Rolling drops all earlier content instead of keeping a tail.
            File.WriteAllText(filePath, header);
            fileLength = header.Length;
        }
    }
}
