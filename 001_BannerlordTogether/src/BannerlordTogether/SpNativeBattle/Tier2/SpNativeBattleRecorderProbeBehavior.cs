/*
 * Host-only mission logic that, when session settings or environment flags enable it, starts the
 * mission's engine recorder once deployment settles, records state on a fixed cadence, and can
 * write a limited number of backup record files. TryInject decides whether to attach it, and
 * OnBehaviorInitialize builds a per-run file prefix. OnMissionTick first polls the startup gate,
 * then records and backs up. A switch path saves MBCommon.CurrentGameType, sets SingleRecord and
 * may bootstrap engine networking first; RestoreGameType undoes both on failure, removal or
 * mission end. Any failure sets _disabled, after which ticks and backups do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle.Tier2
{
    internal sealed class SpNativeBattleRecorderProbeBehavior : MissionLogic
    {
        /// <summary>
        /// A frame is recorded only once more than 0.02 s of mission time has passed since the last
        /// one, so at most about 50 per second.
        /// </summary>
        private const float RecordIntervalSeconds = 0.02f;
        /// <summary>
        /// Periodic backups need more than 3 s between them and stop after 5 files, numbered _01 to
        /// _05. Backups on removal or mission end count toward the same cap.
        /// </summary>
        private const float BackupIntervalSeconds = 3f;
        private const int MaxBackups = 5;
        /// <summary>
        /// Recording waits until mission time is at least 3 s and the agent count has stayed
        /// unchanged for at least 1 s.
        /// </summary>
        private const float StartupMinMissionTimeSeconds = 3f;
        private const float StartupAgentStableSeconds = 1f;

        /// <summary>
        /// Game type seen before the SingleRecord switch. Null means no switch happened, and
        /// RestoreGameType then skips restoring.
        /// </summary>
        private MBCommon.GameType? _previousGameType;
        private int _recordedFrames;
        private int _backupCount;
        /// <summary>
        /// -1 makes the first tick after start record immediately, because -1 + 0.02 is below any
        /// mission time the gate allows.
        /// </summary>
        private float _lastRecordedTime = -1f;
        private float _lastBackupTime = -1f;
        private bool _recordingStarted;
        /// <summary>
        /// -1 never equals a real count, so the first gate poll always registers a change and
        /// resets the stability timer.
        /// </summary>
        private int _lastAgentCount = -1;
        private float _agentCountStableSince = -1f;
        /// <summary>
        /// Once set, OnMissionTick and BackupProbeFile return early for the rest of the mission.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// Guards RestoreGameType so the saved game type is written back at most once.
        /// </summary>
        private bool _restored;
        /// <summary>
        /// Set only after every bootstrap step succeeds. Teardown runs only while it is set, and
        /// teardown clears it.
        /// </summary>
        private bool _bootstrappedNetwork;
        private string _filePrefix = "";

        /// <summary>
        /// Private, so instances come only from TryInject, which applies the enable and host
        /// checks.
        /// </summary>
        private SpNativeBattleRecorderProbeBehavior()
        {
        }

        /// <summary>
        /// Attaches the probe when it is enabled and this process is host. A null mission, or one
        /// that already has the probe, is left alone, so repeated calls add it at most once.
        /// </summary>
        public static void TryInject(Mission mission)
        {
            if (mission == null)
            {
                return;
            }

            if (mission.HasMissionBehavior<SpNativeBattleRecorderProbeBehavior>())
            {
                return;
            }

            bool probeEnabled = IsEnabled();
            bool isHost = CoopSession.IsHost;
            // Written before the enable and host checks, so every call that passes the null and
            // duplicate checks logs the flags it saw.
            DiagnosticLog2.WriteLine(
                "[TIER2 PROBE] TryInject scene=" + (mission.SceneName ?? "null") + " " +
                "isHost=" + isHost + " enabled=" + probeEnabled + " " +
                "sessionEnabled=" + CoopSession.Tier2RecorderProbeEnabled + " " +
                "sessionFlip=" + CoopSession.Tier2RecorderProbeFlipGameType + " " +
                "sessionFullBootstrap=" + CoopSession.Tier2RecorderProbeFullBootstrap + " " +
                "envProbe=" + (System.Environment.GetEnvironmentVariable("BT_TIER2_RECORDER_PROBE") ?? "null") + " " +
                "envFlip=" + (System.Environment.GetEnvironmentVariable("BT_TIER2_RECORDER_PROBE_FLIP") ?? "null") + " " +
                "envFullBootstrap=" + (System.Environment.GetEnvironmentVariable("BT_TIER2_FULL_BOOTSTRAP") ?? "null"));

            if (!probeEnabled)
            {
                return;
            }

            if (!isHost)
            {
                return;
            }

            // Block the flip variant; baseline-only probes are still safe.
            if (ShouldFlipGameType())
            {
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Flip variant blocked: Tier 2 in-process flip is confirmed dead " +
                      "(3 probes, 3 native crashes). See docsv2/projects/sp-native-battle-sync/" +
                      "tier-2-runtime-probe-notes-2026-05-06.md. Pass nothing or just " +
                      "--bt-tier2-recorder-probe to run baseline-only.");
                return;
            }

            // Only baseline runs reach here, because a set switch flag returns above. The flags in
            // the log line are read again from the session and the environment.
            mission.AddMissionBehavior(new SpNativeBattleRecorderProbeBehavior());
            DiagnosticLog2.WriteLine("[TIER2 PROBE] Mission behavior injected scene=" + (mission.SceneName ?? "null") +
                  " flipGameType=" + ShouldFlipGameType() +
                  " backup=" + ShouldBackup() +
                  " fullBootstrap=" + ShouldFullBootstrap() + ".");
        }

        /// <summary>
        /// Builds the prefix BT_Tier2Probe_&lt;battle&gt;_&lt;scene&gt;_&lt;local
        /// timestamp&gt;_&lt;process id&gt;, so backups from separate runs or processes on the same
        /// scene get distinct names. Any failure here disables the probe for the whole mission.
        /// </summary>
        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();

            try
            {
                Mission mission = Mission ?? throw new InvalidOperationException("Mission is null during recorder probe initialization.");
                // A null battle id becomes unknown-battle before sanitizing. An empty or
                // whitespace id becomes unknown.
                string battleId = SanitizeFileName(CoopSession.SpNativeBattleId ?? "unknown-battle");
                string sceneName = SanitizeFileName(mission.SceneName ?? "unknown-scene");
                _filePrefix = "BT_Tier2Probe_" + battleId + "_" + sceneName + "_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + System.Diagnostics.Process.GetCurrentProcess().Id;
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Initialize scene=" + (mission.SceneName ?? "null") +
                      " sceneLevels=" + (mission.SceneLevels ?? "null") +
                      " currentGameType=" + MBCommon.CurrentGameType + ".");
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Armed. Waiting for initial deployment to settle before " +
                      "flip/start minMissionTime=" + StartupMinMissionTimeSeconds.ToString("0.0") +
                      "s stableAgents=" + StartupAgentStableSeconds.ToString("0.0") + "s.");
            }
            catch (Exception e)
            {
                _disabled = true;
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Initialize FAILED type=" + e.GetType().FullName +
                      " message=" + e.Message + " stack=" + e.StackTrace);
            }
        }

        /// <summary>
        /// Until recording has started, a tick runs only the startup gate. After that, each tick
        /// runs a record step and then a backup step.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);

            if (_disabled || Mission == null)
            {
                return;
            }

            if (!_recordingStarted)
            {
                TryStartRecordingAfterDeployment();
                return;
            }

            // The comparison is strict: with the last record at 4.00 s, a tick at 4.02 s does not
            // record, but one at 4.03 s does.
            if (_lastRecordedTime + RecordIntervalSeconds < Mission.CurrentTime)
            {
                // The time is stamped before the call, so a failed record still counts as the
                // latest attempt.
                _lastRecordedTime = Mission.CurrentTime;

                try
                {
                    Mission.Recorder.RecordCurrentState();
                    _recordedFrames++;
                    // Logs the first frame and every 250th. At about 50 frames per second, that is
                    // roughly one line every 5 s.
                    if (_recordedFrames == 1 || _recordedFrames % 250 == 0)
                    {
                        DiagnosticLog2.WriteLine("[TIER2 PROBE] RecordCurrentState OK frames=" + _recordedFrames +
                              " missionTime=" + Mission.CurrentTime.ToString("0.000") +
                              " currentGameType=" + MBCommon.CurrentGameType +
                              " agents=" + Mission.AllAgents.Count + ".");
                    }
                }
                catch (Exception e)
                {
                    _disabled = true;
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] RecordCurrentState FAILED frame=" + _recordedFrames +
                          " type=" + e.GetType().FullName +
                          " message=" + e.Message +
                          " stack=" + e.StackTrace);
                    // Undoes any game-type switch and network bootstrap once a record call has
                    // thrown.
                    RestoreGameType("RecordCurrentState failure");
                    return;
                }
            }

            if (ShouldBackup() && _backupCount < MaxBackups)
            {
                // _lastBackupTime is set before BackupProbeFile runs, so the 3 s spacing restarts
                // even when that call returns early or fails.
                if (_lastBackupTime < 0f || _lastBackupTime + BackupIntervalSeconds < Mission.CurrentTime)
                {
                    _lastBackupTime = Mission.CurrentTime;
                    BackupProbeFile();
                }
            }
        }

        /// <summary>
        /// Trace: agents go from 0 to 120 at 2.4 s, which stamps the stable time. At 3.0 s
        /// stableFor is 0.6, so nothing starts. At 3.4 s it is 1.0, time is past 3 s and the count
        /// is positive, so recording starts.
        /// </summary>
        private void TryStartRecordingAfterDeployment()
        {
            Mission mission = Mission;
            if (mission == null)
            {
                return;
            }

            int agentCount = mission.AllAgents.Count;
            // Any change, up or down, restarts the stability window and ends this poll.
            if (agentCount != _lastAgentCount)
            {
                _lastAgentCount = agentCount;
                _agentCountStableSince = mission.CurrentTime;
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Waiting: agent count changed agents=" + agentCount +
                      " missionTime=" + mission.CurrentTime.ToString("0.000") + ".");
                return;
            }

            float stableFor = mission.CurrentTime - _agentCountStableSince;
            if (mission.CurrentTime < StartupMinMissionTimeSeconds || stableFor < StartupAgentStableSeconds || agentCount <= 0)
            {
                return;
            }

            try
            {
                DiagnosticLog2.WriteLine("[TIER2 PROBE] Starting recorder after deployment settle agents=" + agentCount +
                      " stableFor=" + stableFor.ToString("0.000") +
                      "s missionTime=" + mission.CurrentTime.ToString("0.000") +
                      " currentGameType=" + MBCommon.CurrentGameType + ".");
                // On the switch path, the optional network bootstrap runs first; then the current
                // game type is saved and SingleRecord is set, all before StartRecording.
                if (ShouldFlipGameType())
                {
                    // Optional NetworkPeers bootstrap before flipping.
                    if (ShouldFullBootstrap())
                    {
                        try
                        {
                            BootstrapEngineNetworkForRecorder();
                        }
                        catch (Exception bootEx)
                        {
                            _disabled = true;
                            DiagnosticLog2.WriteLine("[TIER2 PROBE] Bootstrap FAILED type=" + bootEx.GetType().FullName +
                                  " message=" + bootEx.Message + " stack=" + bootEx.StackTrace);
                            // Returns before the game type is touched, so nothing needs restoring;
                            // the probe stays disabled.
                            return;
                        }
                    }
                    _previousGameType = MBCommon.CurrentGameType;
                    MBCommon.CurrentGameType = MBCommon.GameType.SingleRecord;
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] CurrentGameType flipped " +
                          _previousGameType.Value + " -> " +
                          MBCommon.CurrentGameType + " bootstrapped=" + _bootstrappedNetwork + ".");
                }
                else
                {
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] CurrentGameType left unchanged. Use --bt-tier2-recorder-probe-flip to test SingleRecord.");
                }

                // If this throws, _recordingStarted stays false, and the outer catch disables the
                // probe and restores the game type.
                mission.Recorder.StartRecording();
                _recordingStarted = true;
                DiagnosticLog2.WriteLine("[TIER2 PROBE] StartRecording OK.");

                // For non-flip baseline: try one RecordCurrentState now, then disable further
                // polling so we don't spam the log.
                if (!ShouldFlipGameType())
                {
                    try
                    {
                        mission.Recorder.RecordCurrentState();
                        DiagnosticLog2.WriteLine("[TIER2 PROBE] RecordCurrentState returned in Single mode baseline. " +
                              "Disabling probe to avoid script-error spam.");
                    }
                    catch (Exception probeEx)
                    {
                        DiagnosticLog2.WriteLine("[TIER2 PROBE] RecordCurrentState baseline FAILED type=" + probeEx.GetType().FullName +
                              " message=" + probeEx.Message + " stack=" + probeEx.StackTrace);
                    }
                    // Set whether or not the single record call succeeded. The baseline path
                    // therefore records at most one frame and never reaches the periodic backup
                    // step.
                    _disabled = true;
                }
            }
            catch (Exception e)
            {
                _disabled = true;
                DiagnosticLog2.WriteLine("[TIER2 PROBE] StartRecording FAILED type=" + e.GetType().FullName +
                      " message=" + e.Message + " stack=" + e.StackTrace);
                RestoreGameType("StartRecording failure");
            }
        }

        /// <summary>
        /// Backup runs before restore, so the last file is written while the game type and any
        /// bootstrapped network are still as they were during recording.
        /// </summary>
        public override void OnRemoveBehavior()
        {
            if (ShouldBackup())
            {
                BackupProbeFile();
            }

            RestoreGameType("OnRemoveBehavior");
            base.OnRemoveBehavior();
        }

        /// <summary>
        /// Same backup-then-restore order as OnRemoveBehavior. The 5-file cap and the _restored
        /// flag limit what a second call after removal can do.
        /// </summary>
        protected override void OnEndMission()
        {
            if (ShouldBackup())
            {
                BackupProbeFile();
            }

            RestoreGameType("OnEndMission");
            base.OnEndMission();
        }

        /// <summary>
        /// Does nothing when disabled, before recording starts, or after 5 backups. The counter
        /// increments before the attempt, so a failed write still uses up one of the 5 slots and
        /// its number.
        /// </summary>
        private void BackupProbeFile()
        {
            if (_disabled || !_recordingStarted || Mission == null || _backupCount >= MaxBackups)
            {
                return;
            }

            _backupCount++;
            // Example: prefix P with the third backup gives P_03.
            string fileName = _filePrefix + "_" + _backupCount.ToString("00");
            try
            {
                // The label is the class name of the current Game's GameType, or unknown if either
                // is null.
                string gameType = Game.Current?.GameType?.GetType().Name ?? "unknown";
                Mission.Recorder.BackupRecordToFile(fileName, gameType, Mission.SceneLevels ?? "");
                DiagnosticLog2.WriteLine("[TIER2 PROBE] BackupRecordToFile OK fileName=" + fileName +
                      " gameType=" + gameType +
                      " sceneLevels=" + (Mission.SceneLevels ?? "null") +
                      " frames=" + _recordedFrames +
                      " missionTime=" + Mission.CurrentTime.ToString("0.000") + ".");
                // Logs every file found under the game's user folders whose name starts with this
                // backup name, with its size and write time.
                LogDiscoveredReplayFiles(fileName);
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine("[TIER2 PROBE] BackupRecordToFile FAILED fileName=" + fileName +
                      " type=" + e.GetType().FullName +
                      " message=" + e.Message +
                      " stack=" + e.StackTrace);
            }
        }

        /// <summary>
        /// After one restore, or when no switch was made, only the network teardown runs, and that
        /// teardown itself acts at most once per bootstrap.
        /// </summary>
        private void RestoreGameType(string reason)
        {
            if (_restored || _previousGameType == null)
            {
                TeardownEngineNetworkIfBootstrapped(reason);
                return;
            }

            MBCommon.GameType previous = MBCommon.CurrentGameType;
            MBCommon.CurrentGameType = _previousGameType.Value;
            _restored = true;
            DiagnosticLog2.WriteLine("[TIER2 PROBE] CurrentGameType restored " + previous + " -> " +
                  MBCommon.CurrentGameType + " reason=" + reason + ".");
            TeardownEngineNetworkIfBootstrapped(reason);
        }

        /// <summary>
        /// On if the session flag or either environment flag is set. The switch flag alone turns
        /// the probe on, although TryInject then refuses that run.
        /// </summary>
        private static bool IsEnabled()
        {
            return CoopSession.Tier2RecorderProbeEnabled ||
                IsEnvFlagEnabled("BT_TIER2_RECORDER_PROBE") ||
                IsEnvFlagEnabled("BT_TIER2_RECORDER_PROBE_FLIP");
        }

        private static bool ShouldFlipGameType()
        {
            return CoopSession.Tier2RecorderProbeFlipGameType ||
                IsEnvFlagEnabled("BT_TIER2_RECORDER_PROBE_FLIP");
        }

        private static bool ShouldBackup()
        {
            return CoopSession.Tier2RecorderProbeBackupEnabled ||
                IsEnvFlagEnabled("BT_TIER2_RECORDER_PROBE_BACKUP");
        }

        private static bool ShouldFullBootstrap()
        {
            return CoopSession.Tier2RecorderProbeFullBootstrap ||
                IsEnvFlagEnabled("BT_TIER2_FULL_BOOTSTRAP");
        }

        /// <summary>
        /// Runs in order: compression tables, then GameNetwork.Initialize with the no-op handler,
        /// then the non-public static InitializeServerSide(int), found by reflection and called
        /// with 0. A missing method throws, and the caller turns that into a disabled probe.
        /// </summary>
        private void BootstrapEngineNetworkForRecorder()
        {
            DiagnosticLog2.WriteLine("[TIER2 PROBE] Bootstrap step 1: InitializeCompressionInfos");
            GameNetwork.InitializeCompressionInfos();

            DiagnosticLog2.WriteLine("[TIER2 PROBE] Bootstrap step 2: GameNetwork.Initialize(stub)");
            GameNetwork.Initialize(new CoopGameNetworkHandlerStub());

            DiagnosticLog2.WriteLine("[TIER2 PROBE] Bootstrap step 3: InitializeServerSide(0) via reflection");
            System.Reflection.MethodInfo initSide = typeof(GameNetwork).GetMethod(
                "InitializeServerSide",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
                null,
                new[] { typeof(int) },
                null);
            if (initSide == null)
            {
                throw new InvalidOperationException("GameNetwork.InitializeServerSide(int) not found via reflection.");
            }
            initSide.Invoke(null, new object[] { 0 });
            // Reached only after every step returned, so teardown is attempted only after a full
            // bootstrap.
            _bootstrappedNetwork = true;
            DiagnosticLog2.WriteLine("[TIER2 PROBE] Bootstrap complete. NetworkPeers should now be non-null.");
        }

        /// <summary>
        /// Calls the non-public static parameterless TerminateServerSide through reflection and
        /// logs a missing method or thrown error. The finally block clears the flag, so teardown is
        /// never tried twice for one bootstrap.
        /// </summary>
        private void TeardownEngineNetworkIfBootstrapped(string reason)
        {
            if (!_bootstrappedNetwork)
            {
                return;
            }

            try
            {
                System.Reflection.MethodInfo termServer = typeof(GameNetwork).GetMethod(
                    "TerminateServerSide",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                if (termServer != null)
                {
                    termServer.Invoke(null, null);
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] TerminateServerSide invoked reason=" + reason);
                }
                else
                {
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] TerminateServerSide not found via reflection reason=" + reason);
                }
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine("[TIER2 PROBE] TerminateServerSide FAILED type=" + e.GetType().FullName +
                      " message=" + e.Message);
            }
            finally
            {
                _bootstrappedNetwork = false;
            }
        }

        /// <summary>
        /// Case-insensitive match against 1, true, yes or on. An unset variable gives null, which
        /// matches none of them, so TRUE enables the flag while 0 or false does not.
        /// </summary>
        private static bool IsEnvFlagEnabled(string name)
        {
            string value = System.Environment.GetEnvironmentVariable(name);
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty or whitespace input becomes unknown. Otherwise every invalid file-name character
        /// and every space becomes an underscore, so my scene/1 becomes my_scene_1.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }

            return value.Replace(' ', '_');
        }
        /// <summary>
        /// Searches each root recursively for names starting with fileName. An error in one root is
        /// logged and the next root is still tried; candidates already logged from that root stay
        /// logged.
        /// </summary>
        private static void LogDiscoveredReplayFiles(string fileName)
        {
            foreach (string root in GetReplaySearchRoots())
            {
                try
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    foreach (string path in Directory.EnumerateFiles(root, fileName + "*", SearchOption.AllDirectories))
                    {
                        FileInfo info = new FileInfo(path);
                        DiagnosticLog2.WriteLine("[TIER2 PROBE] Replay file candidate path=" + path +
                              " bytes=" + info.Length +
                              " lastWriteUtc=" + info.LastWriteTimeUtc.ToString("O") + ".");
                    }
                }
                catch (Exception e)
                {
                    DiagnosticLog2.WriteLine("[TIER2 PROBE] Replay file search skipped root=" + root +
                          " type=" + e.GetType().Name +
                          " message=" + e.Message);
                }
            }
        }

        /// <summary>
        /// Lazy sequence of up to two roots: the game folder under the user's documents and under
        /// local application data. Either base path is skipped if it comes back blank.
        /// </summary>
        private static IEnumerable<string> GetReplaySearchRoots()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrWhiteSpace(documents))
            {
                yield return Path.Combine(documents, "Mount and Blade II Bannerlord");
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                yield return Path.Combine(localAppData, "Mount and Blade II Bannerlord");
            }
        }
    }
}
