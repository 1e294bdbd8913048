using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// The stand-in launcher started twice, as the README says: a host that creates a sandbox co-op
    /// campaign through its menus, and a client that joins it by Direct IP over loopback. The client
    /// must load the host's save and reach its ready state, as the module's own log tells.
    /// </summary>
    [Collection("Port 47770")]
    public class LauncherTests
    {
        private static readonly TimeSpan StepLimit = TimeSpan.FromSeconds(60);

        [Fact]
        public void ClientLoadsTheHostSaveAndReachesItsReadyState()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bt-launcher-" + Guid.NewGuid().ToString("N"));
            string logs = Path.Combine(dir, "logs");
            string saves = Path.Combine(dir, "saves");
            Directory.CreateDirectory(logs);
            WaitForHostPortFree();
            using var host = new LauncherProcess("--coop-host", logs, saves);
            using var client = new LauncherProcess("--coop-client 127.0.0.1", logs, saves, start: false);
            try
            {
                host.Answer("== Main menu ==", "Host Co-op");
                host.Answer("Choose how other players can find this session.", "Direct IP");
                host.Answer("Choose the campaign to host.", "Create Sandbox Co-op");
                host.Answer("== Character creation ==", "");
                host.WaitFor("[BT] Hosting ready.");

                client.Start();
                client.Answer("== Select Character ==", "1");
                client.Answer("== Character creation ==", "Bryn");
                client.WaitFor("[launcher] Loading saved game bt_received_host");
                WaitUntil(() => Read(Path.Combine(logs, "bt-sync-client.txt")).Contains("RunReady side=client"),
                    "the client's log to tell it is ready\n" + client.Output);
                client.WaitFor("== Campaign map == Bryn");

                host.WaitFor("[BT] Client ready. Resuming game.");
                Assert.Contains("SaveTransfer stage=hostComplete", Read(Path.Combine(logs, "bt-sync-host.txt")));
                client.Stop();
                host.Stop();
                Directory.Delete(dir, true);
            }
            finally
            {
                client.Stop();
                host.Stop();
            }
        }

        internal static string Read(string path)
        {
            if (!File.Exists(path)) return "";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > StepLimit) throw new TimeoutException("Waited " + StepLimit.TotalSeconds + " s for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>The host listens on the module's fixed port; another co-op host on this machine holds it.</summary>
        internal static void WaitForHostPortFree()
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new UdpClient(47770))
                        return;
                }
                catch (SocketException) when (clock.Elapsed < StepLimit)
                {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>The launcher as a process: its output is kept line by line, its input answers prompts.</summary>
        internal sealed class LauncherProcess : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();
            private int _read;

            public LauncherProcess(string args, string logDir, string saveDir, bool start = true)
            {
                string root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "BannerlordTogether.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                string launcher = Path.Combine(root, "stubs", "Launcher", "bin", configuration, "net10.0", "Launcher.dll");
                var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                    "\"" + launcher + "\" " + args + " --launcher-save-dir \"" + saveDir + "\" --launcher-exit-after 300")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                info.Environment["BT_LOG_DIR"] = logDir;
                _process = new Process { StartInfo = info };
                _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
                if (start) Start();
            }

            public string Output
            {
                get { lock (_lines) return string.Join("\n", _lines); }
            }

            public void Start()
            {
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            /// <summary>Waits for a line holding the text after the last one waited for.</summary>
            public void WaitFor(string text)
            {
                WaitUntil(() =>
                {
                    lock (_lines)
                    {
                        int index = _lines.FindIndex(_read, line => line.Contains(text));
                        if (index < 0) return false;
                        _read = index + 1;
                        return true;
                    }
                }, "\"" + text + "\" from the launcher" + (_process.HasExited ? " (it exited)" : "") + ":\n" + Output);
            }

            public void Answer(string prompt, string line)
            {
                WaitFor(prompt);
                _process.StandardInput.WriteLine(line);
            }

            /// <summary>The end of input ends the launcher (its modules unload); it is killed if it doesn't.</summary>
            public void Stop()
            {
                try
                {
                    if (_process.HasExited) return;
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(10000)) _process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                    // Never started.
                }
            }

            public void Dispose()
            {
                Stop();
                _process.Dispose();
            }
        }
    }
}
