using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>Tests that start a co-op host on the module's fixed port 47770 run one at a time.</summary>
    [CollectionDefinition("Port 47770", DisableParallelization = true)]
    public class Port47770Collection
    {
    }

    /// <summary>
    /// The ways to join, through the stand-in launcher as processes, as the README says: a client by Direct IP
    /// over loopback (with the Discord presence the module sends to the Discord stand-in), a spectator by
    /// Direct IP, and a client through a Steam lobby (the Steamworks stand-in's lobbies and relay). Each test
    /// has its own temp folder (TMPDIR: Steam lobbies and relay sockets, the Discord pipe), logs and saves.
    /// </summary>
    [Collection("Port 47770")]
    public class JoinJobsTests
    {
        private static readonly TimeSpan StepLimit = TimeSpan.FromSeconds(60);

        [Fact]
        public void ClientLoadsTheHostSaveAndDiscordShowsTheSession()
        {
            using var run = new Run();
            Proc discord = run.Start(Path.Combine(RepositoryRoot, "stubs", "Discord", "bin", Configuration, "net10.0", "Discord.Stand-in.dll"), "", false);
            discord.WaitFor("listening on discord-ipc-0");
            Proc host = run.HostSandbox("Direct IP");
            discord.WaitFor("\"state\":\"Bannerlord With Friends!\"");
            Proc client = run.Launcher("--coop-client 127.0.0.1");
            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            client.WaitFor("[launcher] Loading saved game bt_received_host");
            WaitUntil(() => run.Log("client").Contains("RunReady side=client"), () => "the client's log to tell it is ready\n" + client.Output);
            client.WaitFor("== Campaign map == Bryn");
            host.WaitFor("[BT] Client ready. Resuming game.");
            Assert.Contains("SaveTransfer stage=hostComplete", run.Log("host"));
            discord.WaitFor("\"state\":\"Exploring Calradia Together\"");
        }

        [Fact]
        public void SpectatorLoadsTheHostSaveAsAShell()
        {
            using var run = new Run();
            Proc host = run.HostSandbox("Direct IP");
            Proc spectator = run.Launcher("--coop-spectator 127.0.0.1");

            spectator.WaitFor("[BT] Connected as spectator.");
            spectator.WaitFor("[launcher] Loading saved game bt_received_host");
            spectator.WaitFor("== Campaign map == Arin");
            WaitUntil(() => run.Log("host").Contains("SaveTransfer stage=hostComplete side=host role=Spectator result=success"),
                () => "the host to complete the spectator's transfer\n" + host.Output);
            Assert.Contains("[BT SPECTATOR] Accepted spectator peerId=", run.Log("host"));
            string log = run.Log("spectator");
            Assert.Contains("[BT] Spectator save shell loaded.", log);
            Assert.Contains("RunReady side=client role=Spectator state=Ready", log);
            Assert.DoesNotContain("Character creation", spectator.Output);
            // The host's player shows on the spectator's map as a projected party.
            WaitUntil(() => run.Log("spectator").Contains("[Ghost] Spawned party=bt_ghost_spectator_host name=Arin"),
                () => "the host's projected party on the spectator's map\n" + run.Log("spectator"));
        }

        [Fact]
        public void ClientJoinsAPasswordedSteamLobbyOverTheRelay()
        {
            using var run = new Run();
            Proc host = run.HostSandbox("Steam Lobby", "== Public Steam Lobby ==", "secret");
            WaitUntil(() => host.Output.Contains("[BT] Steam relay lobby ready."), () => "the host's lobby\n" + host.Output);
            Proc client = run.Launcher("");

            client.Answer("== Main menu ==", "Join Co-op");
            client.Answer("Choose how to join this co-op session.", "Player Mode");
            client.Answer("lobby | 1/2 | 0/32", "3");
            client.Answer("== Lobby Password ==", "secret");
            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            client.WaitFor("[launcher] Loading saved game bt_received_host");
            client.WaitFor("== Campaign map == Bryn");
            host.WaitFor("[BT] Client ready. Resuming game.");
            Assert.Contains("[CLIENT STEAM] Joined lobby=", run.Log("client"));
            Assert.Contains("RunReady side=client role=GameplayClient state=Ready transport=SteamRelay", run.Log("client"));
        }

        [Fact]
        public void ClientStartedFromASteamInviteJoinsTheInviteLobby()
        {
            using var run = new Run();
            Proc host = run.HostSandbox("Steam Invite");
            WaitUntil(() => host.Output.Contains("[BT] Steam relay lobby ready."), () => "the host's lobby\n" + host.Output);
            string lobby = Regex.Match(run.Log("host"), @"\[HOST STEAM\] Lobby created id=(\d+)").Groups[1].Value;
            Proc client = run.Launcher("+connect_lobby " + lobby);

            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            client.WaitFor("== Campaign map == Bryn");
            host.WaitFor("[BT] Client ready. Resuming game.");
            // Until the invite gives it a role the client logs as "solo".
            Assert.Contains("[CLIENT STEAM] Invite role selected lobby=" + lobby + " role=GameplayClient players=1/2", run.Log("solo"));
            Assert.Contains("RunReady side=client role=GameplayClient state=Ready transport=SteamRelay", run.Log("client"));
        }

        internal static string RepositoryRoot
        {
            get
            {
                string root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "BannerlordTogether.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                return root;
            }
        }

        internal static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        internal static void WaitUntil(Func<bool> condition, Func<string> what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > StepLimit) throw new TimeoutException("Waited " + StepLimit.TotalSeconds + " s for " + what());
                Thread.Sleep(100);
            }
        }

        /// <summary>One test's folders and processes; all go at the end.</summary>
        internal sealed class Run : IDisposable
        {
            private readonly List<Proc> _procs = new List<Proc>();
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "bt-j" + Guid.NewGuid().ToString("N").Substring(0, 8));
            public string HostArgs = "--coop-host";

            public Run()
            {
                Directory.CreateDirectory(Path.Combine(Dir, "logs"));
                Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            }

            public string Log(string side)
            {
                return Read(Path.Combine(Dir, "logs", "bt-sync-" + side + ".txt"));
            }

            public static string Read(string path)
            {
                if (!File.Exists(path)) return "";
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return new StreamReader(stream).ReadToEnd();
            }

            public Proc Launcher(string args)
            {
                // The launcher's own executable, as `dotnet run` starts it: BattleLink starts the game's multiplayer mode as that.
                return Start(Path.Combine(RepositoryRoot, "stubs", "Launcher", "bin", Configuration, "net10.0", "Launcher"),
                    args + " --launcher-save-dir \"" + Path.Combine(Dir, "saves") + "\" --launcher-exit-after 300", true);
            }

            public Proc Start(string program, string args, bool endsWithInput)
            {
                var proc = new Proc(program, args, Path.Combine(Dir, "logs"), Path.Combine(Dir, "tmp"), endsWithInput);
                _procs.Add(proc);
                return proc;
            }

            /// <summary>A host that creates a sandbox campaign, found by the given way, and waits for a client.</summary>
            public Proc HostSandbox(string way, params string[] wayAnswers)
            {
                WaitForHostPortFree();
                Proc host = Launcher(HostArgs);
                host.Answer("== Main menu ==", "Host Co-op");
                host.Answer("Choose how other players can find this session.", way);
                for (int i = 0; i + 1 < wayAnswers.Length; i += 2) host.Answer(wayAnswers[i], wayAnswers[i + 1]);
                host.Answer("Choose the campaign to host.", "Create Sandbox Co-op");
                host.Answer("== Character creation ==", "");
                host.WaitFor("[BT] Hosting ready.");
                return host;
            }

            public void Dispose()
            {
                for (int i = _procs.Count - 1; i >= 0; i--) _procs[i].Dispose();
                try
                {
                    Directory.Delete(Dir, true);
                }
                catch (IOException)
                {
                }
            }

            /// <summary>The host listens on the module's fixed port; another co-op host on this machine holds it.</summary>
            public static void WaitForHostPortFree()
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
        }

        /// <summary>A program as a process: its output is kept line by line, its input answers prompts.</summary>
        internal sealed class Proc : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();
            private readonly bool _endsWithInput;
            private int _read;

            /// <summary>Runs a program, or a .dll through dotnet.</summary>
            public Proc(string program, string args, string logDir, string tempDir, bool endsWithInput)
            {
                _endsWithInput = endsWithInput;
                bool dll = program.EndsWith(".dll");
                var info = new ProcessStartInfo(dll ? Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet" : program, (dll ? "\"" + program + "\" " : "") + args)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                info.Environment["BT_LOG_DIR"] = logDir;
                info.Environment["TMPDIR"] = tempDir;
                _process = new Process { StartInfo = info };
                _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public string Output
            {
                get { lock (_lines) return string.Join("\n", _lines); }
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
                }, () => "\"" + text + "\"" + (_process.HasExited ? " (it exited)" : "") + ":\n" + Output);
            }

            public void Answer(string prompt, string line)
            {
                WaitFor(prompt);
                _process.StandardInput.WriteLine(line);
            }

            /// <summary>The end of input ends the launcher (its modules unload); it is killed if it doesn't.</summary>
            public void Stop()
            {
                if (_process.HasExited) return;
                _process.StandardInput.Close();
                if (!_endsWithInput || !_process.WaitForExit(10000)) _process.Kill(true);
                _process.WaitForExit();
            }

            public void Dispose()
            {
                Stop();
                _process.Dispose();
            }
        }
    }
}
