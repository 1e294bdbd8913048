/*
 * Tallies network traffic by packet type, keyed on the first byte of each payload, and
 * periodically writes a rate report to a text file. Send and receive paths call the Record
 * methods, which add to 256-slot byte and packet counters only while verbose logging is on. A
 * per-frame AccumulateTime call sums elapsed time. Once five seconds have built up, WriteWindow
 * snapshots and zeroes the counters, formats totals and per-type rows, and writes them out.
 * ResetStats flushes any partial window and makes the next write start a fresh file. The incoming
 * counters are shared under incomingLock.
 */
namespace BannerlordTogether.Diagnostics
{
    internal static class NetworkStatsLogger
    {
        private const float WindowSeconds = 5f;

        private static float elapsedSeconds;

        internal static void RecordOutgoing(byte[] data)
        {
            if (!BannerlordTogether.CoopSession.EnableVerboseLogging || data == null || data.Length == 0)
            {
                return;
            }
            // The first byte selects the slot, and a byte always falls in 0–255, so the 256-entry
            // arrays cover every value. The whole array length, first byte included, is counted as
            // bytes.
            outgoingBytes[data[0]] += data.Length;
            outgoingPackets[data[0]]++;
        }

        internal static void RecordOutgoing(byte[] data, int length)
        {
            // Forwards to the one-argument overload, which counts data.Length bytes.
            RecordOutgoing(data);
        }

        internal static void RecordIncoming(byte[] data)
        {
            if (!BannerlordTogether.CoopSession.EnableVerboseLogging || data == null || data.Length == 0)
            {
                return;
            }
            // WriteWindow and ResetStats read and clear these counters under the same lock, so
            // each increment lands either in the window being written or in the next one.
            lock (incomingLock)
            {
                incomingBytes[data[0]] += data.Length;
                incomingPackets[data[0]]++;
            }
        }

        internal static void AccumulateTime(float deltaSeconds)
        {
            if (!BannerlordTogether.CoopSession.EnableVerboseLogging)
            {
                return;
            }
            elapsedSeconds += deltaSeconds;
            // Example: with 0.016 s frames the check passes once the sum reaches about 5.008, and
            // that actual figure, not 5, becomes the divisor for the rates.
            if (elapsedSeconds < WindowSeconds)
            {
                return;
            }
            WriteWindow(elapsedSeconds);
            elapsedSeconds = 0f;
        }

        internal static void ResetStats()
        {
            // Writes the partial window before the counters are cleared. Because startNewFile is
            // set only afterwards, this flush still goes to the current file.
            if (BannerlordTogether.CoopSession.EnableVerboseLogging && elapsedSeconds > 0f)
            {
                WriteWindow(elapsedSeconds);
            }
            elapsedSeconds = 0f;
            startNewFile = true;
            System.Array.Clear(outgoingBytes, 0, 256);
            System.Array.Clear(outgoingPackets, 0, 256);
            lock (incomingLock)
            {
                System.Array.Clear(incomingBytes, 0, 256);
                System.Array.Clear(incomingPackets, 0, 256);
            }
        }

        private static void WriteWindow(float windowSeconds)
        {
            try
            {
                long[] inBytes = new long[256];
                int[] inPackets = new int[256];
                // Copying and then clearing inside the lock means counts added after the copy go
                // into the next window rather than being lost between the two steps.
                lock (incomingLock)
                {
                    System.Array.Copy(incomingBytes, inBytes, 256);
                    System.Array.Copy(incomingPackets, inPackets, 256);
                    System.Array.Clear(incomingBytes, 0, 256);
                    System.Array.Clear(incomingPackets, 0, 256);
                }
                long[] outBytes = new long[256];
                int[] outPackets = new int[256];
                System.Array.Copy(outgoingBytes, outBytes, 256);
                System.Array.Copy(outgoingPackets, outPackets, 256);
                System.Array.Clear(outgoingBytes, 0, 256);
                System.Array.Clear(outgoingPackets, 0, 256);
                // Guards the rate divisions below against a zero or negative window.
                float seconds = windowSeconds > 0f ? windowSeconds : WindowSeconds;
                long totalOutBytes = 0L;
                long totalOutPackets = 0L;
                long totalInBytes = 0L;
                long totalInPackets = 0L;
                System.Text.StringBuilder builder;
                for (int index = 0; index < 256; index++)
                {
                    totalOutBytes += outBytes[index];
                    totalOutPackets += outPackets[index];
                    totalInBytes += inBytes[index];
                    totalInPackets += inPackets[index];
                }
                builder = new System.Text.StringBuilder();
                builder.AppendLine(string.Format("[{0:HH:mm:ss.fff}] === {1:F1}s window: ", System.DateTime.Now, seconds) + string.Format("{0:F0} B/s out ({1} pkts) | ", totalOutBytes / seconds, totalOutPackets) + string.Format("{0:F0} B/s in ({1} pkts) ===", totalInBytes / seconds, totalInPackets));
                AppendDirection(builder, "OUT", outBytes, outPackets, totalOutBytes, seconds);
                AppendDirection(builder, " IN", inBytes, inPackets, totalInBytes, seconds);
                builder.AppendLine();
                // The append flag is !startNewFile, so the first write after startup or ResetStats
                // overwrites the file and later writes append. startNewFile is cleared only after
                // a successful write. Any exception is swallowed, and the window's counts, already
                // cleared, are then not reported.
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(GetLogPath(), !startNewFile))
                {
                    writer.Write(builder.ToString());
                }
                startNewFile = false;
            }
            catch
            {
            }
        }

        private static void AppendDirection(System.Text.StringBuilder builder, string label, long[] bytes, int[] packets, long totalBytes, float seconds)
        {
            System.Collections.Generic.List<System.ValueTuple<string, long, int>> rows = new System.Collections.Generic.List<System.ValueTuple<string, long, int>>();
            for (int index = 0; index < 256; index++)
            {
                // Slots with zero bytes are skipped, so a type with no traffic prints no row.
                if (bytes[index] != 0L)
                {
                    BannerlordTogether.Network.PacketType packetType = (BannerlordTogether.Network.PacketType)(byte)index;
                    // Values with no PacketType name print as hex, e.g. slot 10 as 0x0A.
                    string name = System.Enum.IsDefined(typeof(BannerlordTogether.Network.PacketType), packetType) ? packetType.ToString() : string.Format("0x{0:X2}", index);
                    rows.Add(new System.ValueTuple<string, long, int>(name, bytes[index], packets[index]));
                }
            }
            if (rows.Count == 0)
            {
                return;
            }
            // Orders rows by bytes, largest first.
            rows.Sort((left, right) => right.Item2.CompareTo(left.Item2));
            builder.AppendLine("  " + label + ":");
            foreach (System.ValueTuple<string, long, int> row in rows)
            {
                string name = row.Item1;
                long rowBytes = row.Item2;
                int rowPackets = row.Item3;
                float rate = rowBytes / seconds;
                // Example: 300 of 1,200 total bytes gives 25.0%.
                float share = totalBytes > 0L ? 100f * rowBytes / totalBytes : 0f;
                builder.AppendLine(string.Format("    {0,-26} {1,8:F0} B/s  {2,4} pkts  {3,5:F1}%", new object[] { name, rate, rowPackets, share }));
            }
        }

        private static string GetLogPath()
        {
            string directory = System.Environment.GetEnvironmentVariable("BT_LOG_DIR");
            // Only an unset BT_LOG_DIR falls back to the Desktop folder.
            if (directory == null)
            {
                directory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            }
            // IsHost is checked first, so a host is labelled host even if IsSpectator is also set.
            // Each role writes its own file, e.g. bt-net-stats-client.txt.
            string role = BannerlordTogether.CoopSession.IsHost ? "host" : BannerlordTogether.CoopSession.IsSpectator ? "spectator" : "client";
            return System.IO.Path.Combine(directory, "bt-net-stats-" + role + ".txt");
        }

        /// <summary>
        /// Counters indexed by a packet's first byte, summed since the last written window.
        /// </summary>
        private static readonly long[] outgoingBytes = new long[256];

        private static readonly int[] outgoingPackets = new int[256];

        private static readonly long[] incomingBytes = new long[256];

        private static readonly int[] incomingPackets = new int[256];

        private static readonly object incomingLock = new object();

        /// <summary>
        /// True until the first successful write and again after ResetStats, which makes the next
        /// write overwrite the file instead of appending.
        /// </summary>
        private static bool startNewFile = true;
    }
}
