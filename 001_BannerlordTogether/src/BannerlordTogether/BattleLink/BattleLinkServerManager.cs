/*
 * Runs a single dedicated battle server process for the host of a co-op session and tracks it
 * through BattleLinkServerRuntimeState. EnableForHostSession loads settings once and calls
 * EnsureStarted, which writes the config files, launches the server hidden, assigns it to a job
 * object and sets Starting. Tick then polls: it watches for exit and scans the server log for a
 * ready line to reach Ready. After an exit it waits out a cooldown and relaunches, or fails after
 * three quick exits in a row. DisableAndStop and Fail kill the process tree and reset the
 * per-process fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TaleWorlds.Library;
using BattleLinkCommonSvMp;
using Diagnostics;

namespace BannerlordTogether.BattleLink
{
    internal sealed class BattleLinkServerManager
    {
        /// <summary>
        /// Lazy's default mode builds the instance once even if first touched from several threads.
        /// </summary>
        private static readonly Lazy<BattleLinkServerManager> _lazy = new Lazy<BattleLinkServerManager>(() => new BattleLinkServerManager());
        /// <summary>
        /// After a non-fatal exit, CoolingDown waits this long before EnsureStarted runs again.
        /// </summary>
        private static readonly TimeSpan RestartCooldown = TimeSpan.FromSeconds(5);
        /// <summary>
        /// An exit within this span of launch counts as early even if the ready line was already
        /// seen.
        /// </summary>
        private static readonly TimeSpan EarlyExitWindow = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Null until InitializeIfNeeded runs. Once set it is never cleared, so the runtime config
        /// is read only once per singleton, even across DisableAndStop.
        /// </summary>
        private BattleLinkServerRuntimeSettings? _settings;
        private Process? _serverProcess;
        private WindowsJobObject? _serverJobObject;
        private BattleLinkServerRuntimeState _state = BattleLinkServerRuntimeState.Disabled;
        /// <summary>
        /// Byte position in the server log already scanned by PollReadyMarker, so each poll reads
        /// only newly appended text. It is reset to 0 for every launch.
        /// </summary>
        private long _serverLogOffset;
        private string? _lastFailure;
        /// <summary>
        /// Time at which CoolingDown ends. DateTime.MinValue means no restart is scheduled.
        /// </summary>
        private DateTime _nextRestartUtc = DateTime.MinValue;
        /// <summary>
        /// Launch time, compared with EarlyExitWindow by PollProcessExit.
        /// </summary>
        private DateTime _lastStartUtc = DateTime.MinValue;
        /// <summary>
        /// Count of exits in a row judged early; the third one calls Fail. It resets to 0 on Ready
        /// or on any exit that is not early.
        /// </summary>
        private int _consecutiveEarlyExitCount;
        /// <summary>
        /// Set by EnableForHostSession and cleared by DisableAndStop. While false, Tick and
        /// EnsureStarted return at once.
        /// </summary>
        private bool _sessionEnabled;
        private bool _readyMarkerSeen;
        /// <summary>
        /// Key of the last banner shown. ShowStatusMessage drops a message whose key matches it.
        /// </summary>
        private string? _statusBannerKey;
        private string? _serverLogPath;
        /// <summary>
        /// True once the current process's window was minimized, so TryMinimizeServerWindow stops
        /// retrying for that launch.
        /// </summary>
        private bool _serverWindowMinimized;

        internal static BattleLinkServerManager Instance
        {
            get { return _lazy.Value; }
        }

        internal BattleLinkServerRuntimeState State
        {
            get { return _state; }
        }

        internal bool IsReady()
        {
            return _state == BattleLinkServerRuntimeState.Ready;
        }

        /// <summary>
        /// Gives the state name, e.g. "Ready", or "Failed: &lt;reason&gt;" when a failure reason is
        /// stored.
        /// </summary>
        internal string GetStatusSummary()
        {
            if (_state == BattleLinkServerRuntimeState.Failed && !string.IsNullOrWhiteSpace(_lastFailure))
                return _state + ": " + _lastFailure;

            return _state.ToString();
        }

        /// <summary>
        /// Loads settings on the first call only and sets the starting state: Stopped if hosting is
        /// enabled, else Disabled. Later calls leave _state alone.
        /// </summary>
        internal void InitializeIfNeeded()
        {
            if (_settings != null)
                return;

            _settings = BattleLinkServerRuntimeSettings.Load();
            DiagnosticLog.Info("[BATTLELINK SERVER] Runtime settings loaded: " + _settings.Describe());
            _state = _settings.BattleServerEnabled ? BattleLinkServerRuntimeState.Stopped : BattleLinkServerRuntimeState.Disabled;
        }

        /// <summary>
        /// Only the host proceeds. The session flag is set even when hosting is off; the settings
        /// check then leaves the state Disabled and launches nothing.
        /// </summary>
        internal void EnableForHostSession()
        {
            if (!CoopSession.IsHost)
                return;

            InitializeIfNeeded();
            _sessionEnabled = true;

            if (_settings == null || !_settings.BattleServerEnabled)
            {
                _state = BattleLinkServerRuntimeState.Disabled;
                DiagnosticLog.Info("[BATTLELINK SERVER] Runtime manager armed, but battle server hosting is disabled.");
                return;
            }

            EnsureStarted();
        }

        /// <summary>
        /// Clearing the banner key lets the next launch show its "starting" banner again, and
        /// clearing _nextRestartUtc drops any pending restart. The final state is Stopped or
        /// Disabled by the settings, never Failed.
        /// </summary>
        internal void DisableAndStop(string reason)
        {
            _sessionEnabled = false;
            _nextRestartUtc = DateTime.MinValue;
            _readyMarkerSeen = false;
            _statusBannerKey = null;
            DiagnosticLog.Info("[BATTLELINK SERVER] DisableAndStop reason=" + reason);
            StopServerProcessTree();
            _state = (_settings != null && _settings.BattleServerEnabled)
                ? BattleLinkServerRuntimeState.Stopped
                : BattleLinkServerRuntimeState.Disabled;
        }

        /// <summary>
        /// dt is not used; all timing comes from DateTime.UtcNow. Only Starting, Ready and
        /// CoolingDown do work here, so Disabled, Stopped and Failed stay as they are until
        /// EnsureStarted or DisableAndStop is called.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!_sessionEnabled || !CoopSession.IsHost)
                return;

            InitializeIfNeeded();
            if (_settings == null || !_settings.BattleServerEnabled)
                return;

            switch (_state)
            {
                case BattleLinkServerRuntimeState.Starting:
                    // A true result means the process exited or could not be inspected and the
                    // state has already moved, so the ready check is skipped.
                    if (PollProcessExit("starting"))
                        return;

                    TryMinimizeServerWindow();

                    // Reaching Ready clears the early-exit count, but an exit within
                    // EarlyExitWindow of launch still counts as early.
                    if (PollReadyMarker())
                    {
                        _state = BattleLinkServerRuntimeState.Ready;
                        _consecutiveEarlyExitCount = 0;
                        DiagnosticLog.Info("[BATTLELINK SERVER READY] Dedicated server reported ready.");
                        ShowStatusMessage(
                            "[BattleLink] Battle server ready.",
                            new Color(0.4f, 1f, 0.4f, 1f),
                            "ready");
                    }
                    break;

                case BattleLinkServerRuntimeState.Ready:
                    TryMinimizeServerWindow();
                    // The result is ignored because nothing follows in this state.
                    PollProcessExit("ready");
                    break;

                case BattleLinkServerRuntimeState.CoolingDown:
                    // Once the cooldown passes, EnsureStarted relaunches. If validation now fails,
                    // the state moves to Failed instead.
                    if (DateTime.UtcNow >= _nextRestartUtc)
                        EnsureStarted();
                    break;
            }
        }

        /// <summary>
        /// Guards run in order: session and host, settings present, launch validation, then a
        /// running process. Validation comes before the running-process check, so a validation
        /// failure goes through Fail and stops a live server too. A live tracked process makes the
        /// call return with no changes.
        /// </summary>
        internal void EnsureStarted()
        {
            InitializeIfNeeded();
            if (!_sessionEnabled || !CoopSession.IsHost)
                return;
            if (_settings == null)
                return;

            string? error;
            if (!_settings.TryValidateForLaunch(out error))
            {
                Fail(error, true);
                return;
            }

            Process? existingProcess = _serverProcess;
            if (existingProcess != null && !existingProcess.HasExited)
                return;

            try
            {
                // Config files are written before the launch. Any I/O error here or later in the
                // block reaches the catch and calls Fail.
                PrepareLaunchFiles(_settings);
                string serverLogDir = GetServerLogDirectory();
                Directory.CreateDirectory(serverLogDir);

                string executablePath = _settings.GetDedicatedServerExecutablePath();
                // Uses the executable's folder as working directory, falling back to the dedicated
                // server root if GetDirectoryName returns null.
                string workingDirectory = Path.GetDirectoryName(executablePath) ?? _settings.DedicatedServerPath;
                // The arguments list the modules between the _MODULES_ markers and name the config
                // file that PrepareLaunchFiles writes. They also send logs to the per-user folder
                // where PollReadyMarker later looks for bt-server.txt.
                string arguments = "_MODULES_*Native*SandBoxCore*SandBoxCoreMP*Multiplayer*BattleLinkServer*_MODULES_" +
                                   " /dedicatedcustomserverconfigfile battlelink-config.txt" +
                                   " /port " + _settings.Port +
                                   " /LogOutputPath \"" + serverLogDir + "\"" +
                                   " /DisableErrorReporting";

                // CreateNoWindow takes effect only with UseShellExecute false. Tick still tries to
                // minimize any window the server opens.
                var startInfo = new ProcessStartInfo(executablePath, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process? process = Process.Start(startInfo);
                // Process.Start can return null when no process was started, which is treated as a
                // failed launch.
                if (process == null)
                {
                    Fail("Dedicated server process could not be created.", true);
                    return;
                }

                // Any job object left from an earlier launch is disposed before the new process is
                // assigned to a fresh one.
                _serverJobObject?.Dispose();
                _serverJobObject = new WindowsJobObject();
                _serverJobObject.Assign(process);

                // Per-launch tracking is reset here. The log offset, ready flag and minimize flag
                // start over, the last failure is cleared, and the start time opens the early-exit
                // window.
                _serverProcess = process;
                _serverLogPath = Path.Combine(serverLogDir, "bt-server.txt");
                _serverLogOffset = 0;
                _readyMarkerSeen = false;
                _lastFailure = null;
                _lastStartUtc = DateTime.UtcNow;
                _serverWindowMinimized = false;
                _state = BattleLinkServerRuntimeState.Starting;
                DiagnosticLog.Info("[BATTLELINK SERVER START] Started dedicated server PID=" + process.Id + " port=" + _settings.Port + " source=" + _settings.SourceDescription);
                ShowStatusMessage(
                    "[BattleLink] Battle server starting in background...",
                    new Color(0.4f, 1f, 0.4f, 1f),
                    "starting");
            }
            catch (Exception ex)
            {
                Fail(ex.Message, true);
            }
        }

        /// <summary>
        /// Creates Battles, Pending and Finished under the game's Modules/BannerlordTogether folder
        /// and points the dedicated server's server.properties at Battles. It then writes the
        /// config JSON, a server info JSON and the dedicated server config. The server name is
        /// random per launch and goes into both the info JSON and the server config, so they agree.
        /// </summary>
        private void PrepareLaunchFiles(BattleLinkServerRuntimeSettings settings)
        {
            string battleRoot = Path.Combine(settings.BannerlordPath, "Modules", "BannerlordTogether", "Battles");
            string pendingRoot = Path.Combine(battleRoot, "Pending");
            string finishedRoot = Path.Combine(battleRoot, "Finished");

            Directory.CreateDirectory(battleRoot);
            Directory.CreateDirectory(pendingRoot);
            Directory.CreateDirectory(finishedRoot);
            File.WriteAllText(Path.Combine(settings.DedicatedServerPath, "server.properties"), "BattlesFolder=" + battleRoot);
            WriteBattleLinkConfig(settings, battleRoot);

            // Only top-level files in Pending are removed. A file that cannot be deleted is
            // skipped so it does not block the launch.
            foreach (string staleFile in Directory.GetFiles(pendingRoot, "*", SearchOption.TopDirectoryOnly))
            {
                try { File.Delete(staleFile); } catch { }
            }

            // Takes the first 8 hex digits of a fresh GUID, uppercased, e.g.
            // Bannerlord-Together-3F9A1C07.
            string serverName = "Bannerlord-Together-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            string serverInfoPath = Path.Combine(battleRoot, "BattleLinkServerInfo.json");
            File.WriteAllText(
                serverInfoPath,
                "{\n" +
                "  \"ServerName\": \"" + EscapeJson(serverName) + "\",\n" +
                "  \"ServerPort\": " + settings.Port + "\n" +
                "}\n");

            // The file name matches the /dedicatedcustomserverconfigfile argument built in
            // EnsureStarted.
            string battleLinkConfigPath = Path.Combine(settings.DedicatedServerPath, "Modules", "Native", "battlelink-config.txt");
            File.WriteAllText(
                battleLinkConfigPath,
                "ServerName " + serverName + Environment.NewLine +
                "GameType BattleLinkBattle" + Environment.NewLine +
                "Map battle_terrain_007" + Environment.NewLine +
                "Port " + settings.Port + Environment.NewLine +
                "MinNumberOfPlayersForMatchStart 1" + Environment.NewLine +
                "MaxNumberOfPlayers 2" + Environment.NewLine +
                "RoundTotal 1" + Environment.NewLine +
                "MapTimeLimit 60" + Environment.NewLine +
                "RoundTimeLimit 1800" + Environment.NewLine +
                "WarmupTimeLimitInSeconds 60" + Environment.NewLine +
                "SingleSpawn true" + Environment.NewLine +
                "end_game_after_mission_is_over" + Environment.NewLine +
                "start_game_and_mission" + Environment.NewLine);

            // The auth token is only checked for existence and logged when absent. A missing token
            // does not stop the launch.
            string tokenPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Mount and Blade II Bannerlord",
                "Tokens",
                "DedicatedCustomServerAuthToken.txt");
            if (!File.Exists(tokenPath))
                DiagnosticLog.Info("[BATTLELINK SERVER] Dedicated server auth token not found at: " + tokenPath);
        }

        /// <summary>
        /// Load errors are ignored, so the JSON is still written from whatever values
        /// BattleLinkConfig holds. The address is fixed to loopback and the port comes from
        /// settings. The XP multiplier uses InvariantCulture, so 0.5 is written as 0.5 rather than
        /// 0,5 under a decimal-comma culture.
        /// </summary>
        private static void WriteBattleLinkConfig(BattleLinkServerRuntimeSettings settings, string battleRoot)
        {
            try
            {
                BattleLinkConfig.Load();
            }
            catch
            {
            }

            File.WriteAllText(
                Path.Combine(battleRoot, "BattleLinkConfig.json"),
                "{\n" +
                "  \"BattleLinkEnabled\": true,\n" +
                "  \"ServerAddress\": \"127.0.0.1\",\n" +
                "  \"ServerPort\": " + settings.Port + ",\n" +
                "  \"_MaxBattleAgents_note\": \"Max agents alive simultaneously in battle. Engine limit ~2047, recommended max 2000.\",\n" +
                "  \"MaxBattleAgents\": " + BattleLinkConfig.MaxBattleAgents + ",\n" +
                "  \"_LiveBattleXpMultiplier_note\": \"XP multiplier for surviving troops after a live co-op battle. 1.0 = default, 0.5 = half XP, 2.0 = double XP.\",\n" +
                "  \"LiveBattleXpMultiplier\": " + BattleLinkConfig.LiveBattleXpMultiplier.ToString(CultureInfo.InvariantCulture) + "\n" +
                "}\n");
        }

        /// <summary>
        /// Returns false while there is no process or it is still running, and true once it has
        /// changed the state. An exit is early if the ready line was never seen or the exit came
        /// within EarlyExitWindow of launch. For example, ready at 4 s and exit at 8 s is early,
        /// while ready and exit after 60 s resets the count to 0.
        /// </summary>
        private bool PollProcessExit(string phase)
        {
            if (_serverProcess == null)
                return false;

            bool hasExited;
            try
            {
                hasExited = _serverProcess.HasExited;
            }
            catch (Exception ex)
            {
                // If HasExited throws, the process is treated as lost and Fail stops it.
                Fail("Failed to inspect dedicated server process: " + ex.Message, true);
                return true;
            }

            if (!hasExited)
                return false;

            int exitCode;
            try
            {
                exitCode = _serverProcess.ExitCode;
            }
            catch
            {
                // An exit code that cannot be read is logged as -1.
                exitCode = -1;
            }

            // Must be computed before CleanupDeadProcessHandles, which clears _readyMarkerSeen.
            bool earlyExit = !_readyMarkerSeen || (DateTime.UtcNow - _lastStartUtc) < EarlyExitWindow;
            _consecutiveEarlyExitCount = earlyExit ? (_consecutiveEarlyExitCount + 1) : 0;
            DiagnosticLog.Info("[BATTLELINK SERVER RESTART] Dedicated server exited phase=" + phase +
                  " exitCode=" + exitCode + " earlyExit=" + earlyExit +
                  " earlyExitCount=" + _consecutiveEarlyExitCount);
            CleanupDeadProcessHandles();

            // Three early exits in a row, counted across restarts, end in Failed instead of
            // another cooldown.
            if (_consecutiveEarlyExitCount >= 3)
            {
                Fail("Dedicated server exited too quickly three times in a row.", true);
                return true;
            }

            // If the session no longer wants a server, for example CoopSession is no longer
            // active, the state goes to Stopped or Disabled with no restart.
            if (!ShouldKeepServerRunning())
            {
                _state = (_settings != null && _settings.BattleServerEnabled)
                    ? BattleLinkServerRuntimeState.Stopped
                    : BattleLinkServerRuntimeState.Disabled;
                return true;
            }

            // Otherwise Tick relaunches once RestartCooldown of 5 seconds has passed.
            _state = BattleLinkServerRuntimeState.CoolingDown;
            _nextRestartUtc = DateTime.UtcNow.Add(RestartCooldown);
            ShowStatusMessage(
                "[BattleLink] Battle server exited, restarting...",
                new Color(1f, 0.8f, 0.2f, 1f),
                "restarting");
            return true;
        }

        /// <summary>
        /// Returns true once the ready line has been seen. It opens the log with
        /// FileShare.ReadWrite so it can read while the server writes, reads from the saved offset
        /// to the end, and stores the new position. If the file is shorter than the offset,
        /// scanning restarts at 0. A missing log or a read error returns false, and the next tick
        /// tries again.
        /// </summary>
        private bool PollReadyMarker()
        {
            if (_readyMarkerSeen)
                return true;
            if (string.IsNullOrWhiteSpace(_serverLogPath) || !File.Exists(_serverLogPath))
                return false;

            try
            {
                using (var fs = new FileStream(_serverLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (_serverLogOffset > fs.Length)
                        _serverLogOffset = 0;

                    fs.Seek(_serverLogOffset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(fs))
                    {
                        string text = reader.ReadToEnd();
                        _serverLogOffset = fs.Position;
                        // The ready text is matched case-insensitively anywhere in the newly read
                        // chunk.
                        if (text.IndexOf("No pending export", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _readyMarkerSeen = true;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Debug("[BATTLELINK SERVER] Log polling failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Detaches the tracked process first, then runs taskkill /F /T on its PID to end it and
        /// its child processes, waiting up to 3 seconds for taskkill. The finally block resets the
        /// handles even when the kill throws. _state is left for the caller to set.
        /// </summary>
        private void StopServerProcessTree()
        {
            var process = _serverProcess;
            _serverProcess = null;

            try
            {
                if (process != null && !process.HasExited)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "taskkill.exe",
                        Arguments = "/F /T /PID " + process.Id,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using (var killer = Process.Start(psi))
                    {
                        killer?.WaitForExit(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BATTLELINK SERVER] StopServerProcessTree failed: " + ex.Message);
            }
            finally
            {
                CleanupDeadProcessHandles();
            }
        }

        /// <summary>
        /// Dispose errors are ignored. Resets the per-process fields but not _state, the early-exit
        /// count or the last start time, which carry over between launches.
        /// </summary>
        private void CleanupDeadProcessHandles()
        {
            try { _serverProcess?.Dispose(); } catch { }
            _serverProcess = null;
            try { _serverJobObject?.Dispose(); } catch { }
            _serverJobObject = null;
            _serverLogOffset = 0;
            _serverLogPath = null;
            _readyMarkerSeen = false;
            _serverWindowMinimized = false;
        }

        /// <summary>
        /// All five conditions must hold. If any is false, an exited server is not restarted.
        /// </summary>
        private bool ShouldKeepServerRunning()
        {
            return _sessionEnabled &&
                   CoopSession.IsHost &&
                   CoopSession.IsActive &&
                   _settings != null &&
                   _settings.BattleServerEnabled;
        }

        /// <summary>
        /// Resolves to LocalApplicationData plus BannerlordTogether/logs/battle-server.
        /// EnsureStarted passes this folder to the server and reads the log from it.
        /// </summary>
        private static string GetServerLogDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BannerlordTogether",
                "logs",
                "battle-server");
        }

        /// <summary>
        /// Stores the reason for GetStatusSummary, sets Failed, drops any scheduled restart, then
        /// stops the process. StopServerProcessTree does not touch _state, so the state stays
        /// Failed, and Tick does nothing in that state.
        /// </summary>
        private void Fail(string? reason, bool notifyHost)
        {
            _lastFailure = reason;
            _state = BattleLinkServerRuntimeState.Failed;
            _nextRestartUtc = DateTime.MinValue;
            DiagnosticLog.Info("[BATTLELINK SERVER FAIL] " + reason);
            StopServerProcessTree();

            if (notifyHost)
            {
                ShowStatusMessage(
                    "[BattleLink] Battle server failed to start. Check runtime setup and token.",
                    new Color(1f, 0.2f, 0.2f, 1f),
                    "failed");
            }
        }

        /// <summary>
        /// Shows a banner only when its key differs from the last one shown. Fail called twice in a
        /// row shows one "failed" banner, while a restart cycle of restarting then starting shows
        /// both.
        /// </summary>
        private void ShowStatusMessage(string message, Color color, string statusKey)
        {
            if (_statusBannerKey == statusKey)
                return;

            _statusBannerKey = statusKey;
            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }

        /// <summary>
        /// Retries each tick until one minimize succeeds for the current process. Refresh makes the
        /// Process re-read MainWindowHandle; a zero handle means no window yet, so the next tick
        /// tries again.
        /// </summary>
        private void TryMinimizeServerWindow()
        {
            if (_serverWindowMinimized || _serverProcess == null)
                return;

            try
            {
                _serverProcess.Refresh();
                IntPtr windowHandle = _serverProcess.MainWindowHandle;
                if (windowHandle == IntPtr.Zero)
                    return;

                if (MpWindowHelper.Minimize(windowHandle))
                {
                    _serverWindowMinimized = true;
                    DiagnosticLog.Info("[BATTLELINK SERVER] Minimized dedicated server window PID=" + _serverProcess.Id);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Debug("[BATTLELINK SERVER] Minimize attempt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again; input a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return value!.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }

}
