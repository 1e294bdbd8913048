/*
 * Drives test and host logic from the submodule's per-frame hooks. A scripted main-menu smoke
 * suite opens the host load-save picker, closes it without choosing a save and checks that the
 * session resets, then repeats the cycle. A one-shot test auto-load starts a named save. A
 * host-side background tick advances the campaign through reflected Campaign methods whenever the
 * native map state is not ticking it. The suite is a step machine over shared fields: step index,
 * per-step timer, counters and a growing log. The background tick keeps static cooldown,
 * failure-limit, reflection-cache and log-throttle state.
 */
using System;
using System.Globalization;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using SandBox;
using BannerlordTogether.Testing;
using DiagnosticLog2 = Diagnostics.DiagnosticLog2;
using ReportEntryFactory = TestCommands.ReportEntryFactory;
using NetworkDefaults = Spectating.NetworkDefaults;

namespace BannerlordTogether {
    public partial class CoopSubModule : MBSubModuleBase
    {
        // ----------------------------------------------------------------
        // Autoload test save — fires once after loading screen is gone
        // ----------------------------------------------------------------
        bool TickMainMenuHostSaveLoadCancelSuite(float dt)
        {
            // A false result means this suite is not running. True means it is running or has
            // finished. The test-mode, auto-run and suite-name checks come first, so other suites
            // and normal play never reach the step machine.
            if (!CoopSession.IsTestMode || !CoopSession.TestAutoRun ||
                !string.Equals(CoopSession.TestSuiteName, "host-save-load-cancel-smoke",
                               StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A non-host skips the suite only before it starts. Once started it keeps running even
            // if the process stops being host, which can happen during the session resets the
            // later steps wait for.
            if (!CoopSession.IsHost && !_mainMenuHostSaveLoadCancelSuiteStarted)
            {
                return false;
            }

            // After finishing, every frame returns true without doing more work, so finish lines
            // are written once.
            if (_mainMenuHostSaveLoadCancelSuiteFinished)
            {
                return true;
            }

            if (!_mainMenuHostSaveLoadCancelSuiteStarted)
            {
                StartMainMenuHostSaveLoadCancelSuite();
            }

            // Elapsed time is per step: every advance sets it back to zero. The 60-second
            // readiness timeout, the 0.25-second dismiss delay and the 8-second reset timeout all
            // count from when their step began.
            _mainMenuHostSaveLoadCancelSuiteElapsed += dt;
            // Steps run in order: readiness, then open, dismiss and reset for the first cycle
            // (1–3), then the same three again for a retry (4–6). The second cycle shows that the
            // host flow still works after a cancelled pick. Step 7 or any other value finishes the
            // suite.
            switch (_mainMenuHostSaveLoadCancelSuiteStep)
            {
                case 0:
                    TickMainMenuHostSaveLoadCancelSuiteReadiness();
                    break;
                case 1:
                    // Opening the picker is decided in one frame: it either passes and advances to
                    // the given next step, or fails and ends the suite.
                    MainMenuHostSaveLoadCancelSuiteStartPicker("HostSaveLoadCancel_FirstOpen", 2);
                    break;
                case 2:
                    TickMainMenuHostSaveLoadCancelSuiteDismissPicker("HostSaveLoadCancel_FirstDismiss", 3);
                    break;
                case 3:
                    TickMainMenuHostSaveLoadCancelSuiteWaitForReset("HostSaveLoadCancel_FirstReset", 4);
                    break;
                case 4:
                    MainMenuHostSaveLoadCancelSuiteStartPicker("HostSaveLoadCancel_RetryOpen", 5);
                    break;
                case 5:
                    TickMainMenuHostSaveLoadCancelSuiteDismissPicker("HostSaveLoadCancel_RetryDismiss", 6);
                    break;
                case 6:
                    TickMainMenuHostSaveLoadCancelSuiteWaitForReset("HostSaveLoadCancel_RetryCleanup", 7);
                    break;
                default:
                    FinishMainMenuHostSaveLoadCancelSuite();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Clears the step, timer, counters and log, so a start always begins from an empty report.
        /// The START header is written before any check runs.
        /// </summary>
        void StartMainMenuHostSaveLoadCancelSuite()
        {
            _mainMenuHostSaveLoadCancelSuiteStarted = true;
            _mainMenuHostSaveLoadCancelSuiteStep = 0;
            _mainMenuHostSaveLoadCancelSuiteElapsed = 0f;
            _mainMenuHostSaveLoadCancelSuiteLog.Clear();
            _mainMenuHostSaveLoadCancelSuitePassed = 0;
            _mainMenuHostSaveLoadCancelSuiteFailed = 0;
            _mainMenuHostSaveLoadCancelSuiteTotal = 0;
            // The timestamp is UtcNow, with a literal Z appended to mark UTC.
            _mainMenuHostSaveLoadCancelSuiteLog.Add($"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
            _mainMenuHostSaveLoadCancelSuiteLog.Add("[BT TEST] Suite: host-save-load-cancel-smoke");
            TestResultLogger.Write(_mainMenuHostSaveLoadCancelSuiteLog);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT TEST] host-save-load-cancel-smoke starting on main menu...",
                Colors.Cyan));
        }

        void TickMainMenuHostSaveLoadCancelSuiteReadiness()
        {
            // A loaded campaign fails at once rather than timing out, because the picker under
            // test only exists on the main menu.
            if (Campaign.Current != null)
            {
                FailMainMenuHostSaveLoadCancelSuite(
                    "HostSaveLoadCancel_MainMenuReady",
                    "readiness",
                    "campaign-null",
                    "1",
                    "0",
                    "campaign is already loaded; this suite must exercise the main-menu load-save picker");
                return;
            }

            // Waits without failing, rechecking each frame, until the active state is InitialState
            // and the server reports a connected client. A null state or a null server simply
            // counts as not ready.
            var state = TaleWorlds.Core.GameStateManager.Current?.ActiveState;
            bool atInitial = state is TaleWorlds.MountAndBlade.InitialState;
            bool hasClient = (CoopSession.Server?.HasConnectedClient == true);
            if (atInitial && hasClient)
            {
                PassMainMenuHostSaveLoadCancelSuite(
                    "HostSaveLoadCancel_MainMenuReady",
                    "readiness",
                    "main-menu-network",
                    "initial-with-client",
                    $"state={state.GetType().Name};peers={CoopSession.Server?.ConnectedPeerCount ?? 0};session={CoopSession.State}");
                AdvanceMainMenuHostSaveLoadCancelSuite(1);
                return;
            }

            // Only reached while not ready. After 60 seconds in this step the suite fails with the
            // last observed state, peer count and session state.
            if (_mainMenuHostSaveLoadCancelSuiteElapsed >= 60f)
            {
                FailMainMenuHostSaveLoadCancelSuite(
                    "HostSaveLoadCancel_MainMenuReady",
                    "readiness",
                    "main-menu-network",
                    "initial-with-client",
                    $"state={state?.GetType().Name ?? "null"};peers={CoopSession.Server?.ConnectedPeerCount ?? 0};session={CoopSession.State}",
                    "timed out waiting for initial state and connected test client");
            }
        }

        void MainMenuHostSaveLoadCancelSuiteStartPicker(string testId, int nextStep)
        {
            // Each picker cycle must begin with no campaign loaded.
            if (Campaign.Current != null)
            {
                FailMainMenuHostSaveLoadCancelSuite(testId, "open-picker", "campaign-null", "1", "0",
                    "campaign loaded before main-menu picker open");
                return;
            }

            // A watcher left from the previous cycle means the earlier reset did not clear it.
            // Opening another picker on top would make the next checks ambiguous.
            if (_pendingHostSaveLoadScreen != null)
            {
                FailMainMenuHostSaveLoadCancelSuite(testId, "open-picker", "pending-screen-clear", "1", "0",
                    "pending=" + _pendingHostSaveLoadScreen.GetType().Name +
                    ";top=" + (ScreenManager.TopScreen?.GetType().Name ?? "null"),
                    "previous Save/Load screen watcher is still pending");
                return;
            }

            // Calls the host menu flow directly so the suite does not need to synthesize Gauntlet button clicks.
            try
            {
                StartHostMenuFlow(CoopHostMode.DirectIp, NetworkDefaults.NewCampaignOption, "");
            }
            catch (Exception ex)
            {
                // An exception from the host flow is recorded as a failure with the base exception
                // message as detail, instead of escaping into the frame tick.
                FailMainMenuHostSaveLoadCancelSuite(testId, "open-picker", "no-exception", "1", "0",
                    ex.GetBaseException().Message,
                    "StartHostMenuFlow threw " + ex.GetType().Name);
                return;
            }

            // Checked in the same frame as the call, so the picker must already be tracked and on
            // top. The session must already be Hosting_NoSave with a server.
            bool pending = _pendingHostSaveLoadScreen != null;
            bool topMatches = pending && ScreenManager.TopScreen == _pendingHostSaveLoadScreen;
            bool hostingNoSave = CoopSession.IsHost &&
                                 CoopSession.Server != null &&
                                 CoopSession.State == CoopSessionState.Hosting_NoSave;
            if (topMatches && hostingNoSave)
            {
                PassMainMenuHostSaveLoadCancelSuite(
                    testId,
                    "open-picker",
                    "save-load-screen-top",
                    "1",
                    $"top={ScreenManager.TopScreen?.GetType().Name ?? "null"};session={CoopSession.State};server={(CoopSession.Server != null ? 1 : 0)}");
                AdvanceMainMenuHostSaveLoadCancelSuite(nextStep);
                return;
            }

            // The observed string shows which check failed. For example,
            // "tracked=1;top=0;hostActive=1" means the screen was tracked but something else was
            // on top.
            FailMainMenuHostSaveLoadCancelSuite(
                testId,
                "open-picker",
                "save-load-screen-top",
                "1",
                $"tracked={(pending ? 1 : 0)};top={(topMatches ? 1 : 0)};hostActive={(hostingNoSave ? 1 : 0)};" +
                $"topType={ScreenManager.TopScreen?.GetType().Name ?? "null"};session={CoopSession.State}",
                "host load-save picker did not open through the production flow");
        }

        void TickMainMenuHostSaveLoadCancelSuiteDismissPicker(string testId, int nextStep)
        {
            // Gives the picker a quarter second on screen before closing it. Elapsed was zeroed
            // when the open step advanced.
            if (_mainMenuHostSaveLoadCancelSuiteElapsed < 0.25f) return;

            // A local copy is kept so the pass line below can still name the screen type after the
            // pop.
            var screen = _pendingHostSaveLoadScreen;
            if (screen == null)
            {
                FailMainMenuHostSaveLoadCancelSuite(testId, "dismiss-picker", "pending-screen", "1", "0",
                    "Save/Load screen watcher disappeared before dismissal");
                return;
            }

            // Popping only when the tracked screen is on top makes sure the pop removes the picker
            // and not some other screen.
            if (ScreenManager.TopScreen != screen)
            {
                FailMainMenuHostSaveLoadCancelSuite(testId, "dismiss-picker", "tracked-screen-top", "1",
                    "top=" + (ScreenManager.TopScreen?.GetType().Name ?? "null") +
                    ";pending=" + screen.GetType().Name,
                    "tracked Save/Load screen is no longer top screen before dismissal");
                return;
            }

            // Close the native Save/Load picker without selecting a save; the host watcher should then
            // reset the orphaned Hosting_NoSave session.
            try
            {
                ScreenManager.PopScreen();
            }
            catch (Exception ex)
            {
                // Here the expected value is "safe" and the observed value is the base exception's
                // type name.
                FailMainMenuHostSaveLoadCancelSuite(testId, "dismiss-picker", "pop-screen", "safe",
                    ex.GetBaseException().GetType().Name,
                    "ScreenManager.PopScreen threw " + ex.GetType().Name + ": " + ex.GetBaseException().Message);
                return;
            }

            PassMainMenuHostSaveLoadCancelSuite(
                testId,
                "dismiss-picker",
                "native-pop",
                "dismissed",
                "top=" + (ScreenManager.TopScreen?.GetType().Name ?? "null") + ";pending=" + screen.GetType().Name);
            AdvanceMainMenuHostSaveLoadCancelSuite(nextStep);
        }

        void TickMainMenuHostSaveLoadCancelSuiteWaitForReset(string testId, int nextStep)
        {
            // All four conditions must hold together: session inactive, server gone, watcher
            // cleared and no campaign. They are polled every frame until they do or the timeout
            // hits.
            if (!CoopSession.IsActive && CoopSession.Server == null && _pendingHostSaveLoadScreen == null && Campaign.Current == null)
            {
                PassMainMenuHostSaveLoadCancelSuite(
                    testId,
                    "production-reset",
                    "session-reset",
                    "1",
                    $"active={(CoopSession.IsActive ? 1 : 0)};server={(CoopSession.Server != null ? 1 : 0)};" +
                    $"pending={(_pendingHostSaveLoadScreen != null ? 1 : 0)};campaign={(Campaign.Current != null ? 1 : 0)};" +
                    $"elapsed={_mainMenuHostSaveLoadCancelSuiteElapsed:0.00}");
                AdvanceMainMenuHostSaveLoadCancelSuite(nextStep);
                return;
            }

            // Eight seconds in this step without a full reset fails. The detail records each of
            // the four flags plus the session state and top screen.
            if (_mainMenuHostSaveLoadCancelSuiteElapsed >= 8f)
            {
                FailMainMenuHostSaveLoadCancelSuite(
                    testId,
                    "production-reset",
                    "session-reset",
                    "1",
                    $"active={(CoopSession.IsActive ? 1 : 0)};server={(CoopSession.Server != null ? 1 : 0)};" +
                    $"pending={(_pendingHostSaveLoadScreen != null ? 1 : 0)};campaign={(Campaign.Current != null ? 1 : 0)};" +
                    $"state={CoopSession.State};top={ScreenManager.TopScreen?.GetType().Name ?? "null"}",
                    "production host save/load cancel watcher did not reset the orphaned session");
            }
        }

        /// <summary>
        /// Zeroing elapsed here is what makes each step's timeouts relative to its own start.
        /// </summary>
        void AdvanceMainMenuHostSaveLoadCancelSuite(int nextStep)
        {
            _mainMenuHostSaveLoadCancelSuiteStep = nextStep;
            _mainMenuHostSaveLoadCancelSuiteElapsed = 0f;
        }

        /// <summary>
        /// Each result adds to total and one outcome counter, appends two report lines, and hands
        /// the whole accumulated log to TestResultLogger.
        /// </summary>
        void PassMainMenuHostSaveLoadCancelSuite(string testId, string phase, string key, string expected, string observed)
        {
            _mainMenuHostSaveLoadCancelSuiteTotal++;
            _mainMenuHostSaveLoadCancelSuitePassed++;
            _mainMenuHostSaveLoadCancelSuiteLog.Add(ReportEntryFactory.BuildOutcomeLine(testId));
            _mainMenuHostSaveLoadCancelSuiteLog.Add(ReportEntryFactory.BuildTestLine(testId, "PASSED", phase, "MainMenu", key, expected, observed, ""));
            TestResultLogger.Write(_mainMenuHostSaveLoadCancelSuiteLog);
            InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + testId + ": PASSED", Colors.Green));
        }

        void FailMainMenuHostSaveLoadCancelSuite(string testId, string phase, string key, string expected,
                                                 string observed, string observedDetail, string reason)
        {
            // Blank detail leaves observed as is. Otherwise the two are joined with a semicolon,
            // e.g. observed "0" and detail "pending=X" become "0;pending=X".
            string composite = string.IsNullOrWhiteSpace(observedDetail) ? observed : observed + ";" + observedDetail;
            FailMainMenuHostSaveLoadCancelSuite(testId, phase, key, expected, composite, reason);
        }

        /// <summary>
        /// A failure ends the suite: after counting and logging, it cleans up and finishes, so
        /// later steps never run.
        /// </summary>
        void FailMainMenuHostSaveLoadCancelSuite(string testId, string phase, string key, string expected,
                                                 string observed, string reason)
        {
            _mainMenuHostSaveLoadCancelSuiteTotal++;
            _mainMenuHostSaveLoadCancelSuiteFailed++;
            _mainMenuHostSaveLoadCancelSuiteLog.Add(ReportEntryFactory.BuildOutcomeLine(testId, reason));
            _mainMenuHostSaveLoadCancelSuiteLog.Add(ReportEntryFactory.BuildTestLine(testId, "FAILED", phase, "MainMenu", key, expected, observed, reason ?? ""));
            TestResultLogger.Write(_mainMenuHostSaveLoadCancelSuiteLog);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT TEST] " + testId + ": FAILED - " + reason, Colors.Red));
            // Cleanup runs before Finish, so any picker or session left by the failed step is
            // dealt with before the final summary lines are written.
            CleanupFailedMainMenuHostSaveLoadCancelSuite();
            FinishMainMenuHostSaveLoadCancelSuite();
        }

        void CleanupFailedMainMenuHostSaveLoadCancelSuite()
        {
            try
            {
                // Pops the picker only if it is still on top. The session is then reset if it is
                // active or a watcher is still pending.
                if (_pendingHostSaveLoadScreen != null && ScreenManager.TopScreen == _pendingHostSaveLoadScreen)
                {
                    ScreenManager.PopScreen();
                }
                if (CoopSession.IsActive || _pendingHostSaveLoadScreen != null)
                {
                    ResetMainMenuSessionState("host-save-load-cancel-suite-failure-cleanup");
                }
            }
            catch (Exception ex)
            {
                // Cleanup errors are logged rather than thrown, so the caller still reaches
                // FinishMainMenuHostSaveLoadCancelSuite.
                DiagnosticLog2.Error("[BT TEST] host-save-load-cancel failure cleanup failed " + ex.GetType().Name + ": " + ex.GetBaseException().Message);
            }
        }

        void FinishMainMenuHostSaveLoadCancelSuite()
        {
            // The guard keeps the summary from being written twice, since both the failure path
            // and the default step call this method.
            if (_mainMenuHostSaveLoadCancelSuiteFinished) return;
            _mainMenuHostSaveLoadCancelSuiteFinished = true;
            // All seven checks passing (readiness plus three per cycle) gives "7/7 PASSED". A
            // failure at the first dismiss gives 2 passed out of 3, so "2/3 FAILED".
            bool allPassed = _mainMenuHostSaveLoadCancelSuiteFailed == 0 &&
                             _mainMenuHostSaveLoadCancelSuitePassed == _mainMenuHostSaveLoadCancelSuiteTotal;
            string status = allPassed ? "PASSED" : "FAILED";
            _mainMenuHostSaveLoadCancelSuiteLog.Add(
                $"[BT TEST SUITE] {_mainMenuHostSaveLoadCancelSuitePassed}/{_mainMenuHostSaveLoadCancelSuiteTotal} {status}");
            _mainMenuHostSaveLoadCancelSuiteLog.Add(
                ReportEntryFactory.BuildSuiteResultLine(_mainMenuHostSaveLoadCancelSuitePassed, _mainMenuHostSaveLoadCancelSuiteTotal, allPassed));
            _mainMenuHostSaveLoadCancelSuiteLog.Add(
                $"RESULT:{_mainMenuHostSaveLoadCancelSuitePassed}/{_mainMenuHostSaveLoadCancelSuiteTotal}:{status}");
            TestResultLogger.Write(_mainMenuHostSaveLoadCancelSuiteLog);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT TEST SUITE] host-save-load-cancel-smoke " + status,
                allPassed ? Colors.Green : Colors.Red));
        }

        void TickTestAutoLoadSave(float dt)
        {
            // The auto-load is one-shot. The attempted flag is set once a campaign exists or once
            // a load is tried, so a missing save or a failed load is not retried.
            if (_testAutoLoadAttempted) return;
            if (!CoopSession.IsTestMode) return;
            if (!CoopSession.IsHost) return;
            if (string.IsNullOrWhiteSpace(CoopSession.TestAutoLoadSaveName)) return;

            // A campaign is already loaded, so there is nothing to auto-load. Marking the attempt
            // stops further checks.
            if (Campaign.Current != null)
            {
                _testAutoLoadAttempted = true;
                return;
            }

            var gsm   = TaleWorlds.Core.GameStateManager.Current;
            var state = gsm?.ActiveState;
            // No state manager or no active state just skips the frame, without consuming the
            // attempt or advancing the delay.
            if (gsm == null || state == null) return;   // null state during PreloadState — skip this frame

            string activeStateName = state.GetType().Name;
            // Loading states are matched by type name. They skip the frame without adding to the
            // delay.
            if (activeStateName == "PreloadState" ||
                activeStateName == "GameLoadingState")
                return;   // BEGIN LOADING still in flight — skip this frame

            // The 3-second delay accumulates only over frames outside loading states. At 0.016 s
            // per frame that is about 188 frames.
            _testAutoLoadElapsed += dt;
            if (_testAutoLoadElapsed < 3f) return;

            // Set before the lookup and load, so every exit below, success or failure, leaves the
            // auto-load finished.
            _testAutoLoadAttempted = true;

            // The trimmed name is used for the lookup, the load and every message.
            string saveName = CoopSession.TestAutoLoadSaveName.Trim();
            var saveGame = MBSaveLoad.GetSaveFileWithName(saveName);
            if (saveGame == null)
            {
                string error = "save '" + saveName + "' not found for --coop-test-autoload-save";
                DiagnosticLog2.Error("[BT TEST] AutoLoad failed: " + error);
                // Each failure writes its own complete report: start line, outcome, test line,
                // "0/1 FAILED" summary and RESULT line. The test id shows where it stopped:
                // AutoLoad_SaveFound, AutoLoad_LoadResult or AutoLoad_Exception.
                TestResultLogger.Write(new[]
                {
                    $"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z",
                    ReportEntryFactory.BuildOutcomeLine("AutoLoad_SaveFound", error),
                    ReportEntryFactory.BuildTestLine("AutoLoad_SaveFound", "FAILED", "autoload", "Save", "name", saveName, "", error),
                    "[BT TEST SUITE] 0/1 FAILED",
                    ReportEntryFactory.BuildSuiteResultLine(0, 1, false),
                    "RESULT:0/1:FAILED"
                });
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT TEST] Auto-load failed: " + error, Colors.Red));
                return;
            }

            DiagnosticLog2.Error("[BT TEST] AutoLoad direct loading save=" + saveName + " activeState=" + activeStateName);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT TEST] Auto-loading save " + saveName + "...", Colors.Yellow));

            try
            {
                var loadResult = MBSaveLoad.LoadSaveGameData(saveName);
                if (loadResult == null)
                {
                    string error = "save '" + saveName + "' returned null load result";
                    DiagnosticLog2.Error("[BT TEST] AutoLoad failed: " + error);
                    TestResultLogger.Write(new[]
                    {
                        $"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z",
                        ReportEntryFactory.BuildOutcomeLine("AutoLoad_LoadResult", error),
                        ReportEntryFactory.BuildTestLine("AutoLoad_LoadResult", "FAILED", "autoload", "Save", "name", saveName, "", error),
                        "[BT TEST SUITE] 0/1 FAILED",
                        ReportEntryFactory.BuildSuiteResultLine(0, 1, false),
                        "RESULT:0/1:FAILED"
                    });
                    return;
                }

                // The loaded save data is handed to a new SandBoxGameManager, which is started
                // through MBGameManager.StartNewGame.
                MBGameManager.StartNewGame(new SandBox.SandBoxGameManager(loadResult));
            }
            catch (Exception ex)
            {
                string error = "save '" + saveName + "' direct load threw " +
                               ex.GetType().Name + ": " + ex.Message;
                DiagnosticLog2.Error("[BT TEST] AutoLoad failed: " + error);
                TestResultLogger.Write(new[]
                {
                    $"[BT TEST SUITE] START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z",
                    ReportEntryFactory.BuildOutcomeLine("AutoLoad_Exception", error),
                    ReportEntryFactory.BuildTestLine("AutoLoad_Exception", "FAILED", "autoload", "Save", "name", saveName, "", error),
                    "[BT TEST SUITE] 0/1 FAILED",
                    ReportEntryFactory.BuildSuiteResultLine(0, 1, false),
                    "RESULT:0/1:FAILED"
                });
            }
        }

        // ----------------------------------------------------------------
        // No Campaign Freeze — BackgroundTick
        // ----------------------------------------------------------------
        static void TryBackgroundCampaignTick(float dt)
        {
            // Only an unpaused host ticks in the background. A permanent disable, set after too
            // many consecutive failures, lasts for the process.
            if (CoopSession.IsPaused) return;
            if (!CoopSession.IsHost) return;
            if (_backgroundTickPermanentlyDisabled) return;

            // During a cooldown every frame returns until the retry time. The consecutive-failure
            // count is kept, so a failure on the retry moves closer to the permanent limit.
            if (_backgroundTickDisabledDueToException)
            {
                if (DateTime.UtcNow < _backgroundTickRetryAfterUtc) return;

                _backgroundTickDisabledDueToException = false;
                DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                    " BackgroundTick retrying after cooldown; failureCount=" +
                    _backgroundTickConsecutiveFailureCount);
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Retrying background ticking after a cooldown.",
                    Colors.Yellow));
            }

            Campaign campaign = Campaign.Current;
            if (campaign == null) return;

            GameStateManager gsm = GameStateManager.Current;
            if (gsm == null) return;

            string reason;
            // When the gate says no, an OFF line is logged only on the transition from active, not
            // on every frame.
            if (!ShouldBackgroundTick(gsm, out reason))
            {
                if (_backgroundTickWasActive)
                {
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                        " BackgroundTick OFF state=" + GetActiveStateName(gsm) +
                        " disabled=" + gsm.ActiveStateDisabledByUser);
                    _backgroundTickWasActive = false;
                }
                return;
            }

            // No reflected ticks are run while the campaign's save handler is saving.
            if (campaign.SaveHandler?.IsSaving == true) return;

            EnsureCampaignTickReflectionCache();
            // Missing reflected methods are logged once and the tick is skipped. The lookup itself
            // is retried each frame by the cache method.
            if (_campaignRealTick == null || _campaignTick == null)
            {
                if (!_backgroundTickReflectionMissingLogged)
                {
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                        " BackgroundTick disabled: Campaign.RealTick/Tick reflection not found");
                    _backgroundTickReflectionMissingLogged = true;
                }
                return;
            }

            try
            {
                // RealTick receives the frame's dt and runs before the parameterless Tick. The
                // late AI tick follows only if the campaign has a late AI task.
                _campaignRealTick.Invoke(campaign, new object[] { dt });
                _campaignTick.Invoke(campaign, null);

                // Comparing against the last tick count stores LateAITick at most once per
                // campaign tick count. If CurrentTickCount did not change this frame, it is not
                // run again.
                if (campaign.CampaignLateAITickTask != null &&
                    campaign.CurrentTickCount != _backgroundTickLastLateAITickCount)
                {
                    Campaign.LateAITick();
                    _backgroundTickLastLateAITickCount = campaign.CurrentTickCount;
                }
            }
            catch (Exception ex)
            {
                _backgroundTickConsecutiveFailureCount++;
                // Clearing the active flag makes the next successful tick log a fresh ON line
                // instead of a heartbeat.
                _backgroundTickWasActive = false;
                // Reaching the failure limit switches from cooldown to permanent disable. The
                // cooldown flag is cleared so only the permanent flag decides.
                if (_backgroundTickConsecutiveFailureCount >= BackgroundTickMaxConsecutiveFailures)
                {
                    _backgroundTickDisabledDueToException = false;
                    _backgroundTickPermanentlyDisabled = true;
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                        " BackgroundTick exception: " + ex);
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                        " BackgroundTick permanently disabled after " +
                        _backgroundTickConsecutiveFailureCount +
                        " consecutive failures");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Background ticking kept failing and was disabled for this session. Check the log for details.",
                        Colors.Red));
                    return;
                }
                // Below the limit, ticking pauses until now plus the retry cooldown, then is tried
                // once more.
                _backgroundTickDisabledDueToException = true;
                _backgroundTickRetryAfterUtc = DateTime.UtcNow.Add(BackgroundTickRetryCooldown);
                DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                    " BackgroundTick exception: " + ex);
                DiagnosticLog2.Info(
                    GetBackgroundTickLogPrefix() +
                    " BackgroundTick entering cooldown for " +
                    BackgroundTickRetryCooldown.TotalSeconds.ToString("0") +
                    "s after failure " +
                    _backgroundTickConsecutiveFailureCount +
                    "/" +
                    3);
                InformationManager.DisplayMessage(new InformationMessage(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "[BT] Background ticking failed. Retrying in {0:0}s ({1}/{2}).",
                        BackgroundTickRetryCooldown.TotalSeconds,
                        _backgroundTickConsecutiveFailureCount,
                        3),
                    Colors.Yellow));
                return;
            }

            // One successful tick resets the count, so the limit counts only unbroken runs of
            // failures.
            if (_backgroundTickConsecutiveFailureCount > 0)
            {
                DiagnosticLog2.Info(GetBackgroundTickLogPrefix() +
                    " BackgroundTick recovered after " +
                    _backgroundTickConsecutiveFailureCount +
                    " consecutive failure(s)");
                _backgroundTickConsecutiveFailureCount = 0;
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Background ticking recovered.",
                    Colors.Green));
            }

            // Heartbeat logging and status broadcast happen only on frames where the reflected
            // ticks ran without throwing.
            LogBackgroundTickHeartbeat(gsm, reason);
            BroadcastBackgroundTickStatusIfNeeded();
        }

        static void EnsureCampaignTickReflectionCache()
        {
            // Lookups repeat only while either handle is still null. Once both are found, this
            // returns immediately.
            if (_campaignRealTick != null && _campaignTick != null) return;

            BindingFlags nonPublicInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            // Both are non-public instance methods looked up by name. RealTick is invoked with a
            // single float, Tick with no arguments.
            _campaignRealTick = typeof(Campaign).GetMethod("RealTick", nonPublicInstance);
            _campaignTick = typeof(Campaign).GetMethod("Tick", nonPublicInstance);
        }

        static bool ShouldBackgroundTick(GameStateManager gsm, out string reason)
        {
            // Outcomes: no state or a loading state gives no. An enabled active MapState gives no,
            // because it ticks natively. A disabled active MapState gives yes. Any other state
            // with MapState beneath it gives yes. Otherwise no.
            GameState state = gsm.ActiveState;
            if (state == null)
            {
                reason = "NoActiveState";
                return false;
            }

            if (IsLoadingState(state))
            {
                // Each suppression reason is logged once per process; nothing in this code resets
                // these flags.
                if (!_backgroundTickSuppressedForLoadingLogged)
                {
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() + " BackgroundTick suppressed: loading state=" + state.GetType().Name);
                    _backgroundTickSuppressedForLoadingLogged = true;
                }
                reason = "LoadingState";
                return false;
            }

            bool activeIsMapState = state is MapState;

            // Native MapState already ticks the campaign while it is the enabled active state.
            if (activeIsMapState && !gsm.ActiveStateDisabledByUser)
            {
                // The empty reason is not used, since a false result returns before heartbeat
                // logging.
                reason = "";
                return false;
            }

            // MapState is active but disabled by the user, so it does not tick on its own.
            if (activeIsMapState && gsm.ActiveStateDisabledByUser)
            {
                reason = "ActiveStateDisabledByUser";
                return true;
            }

            if (!HasMapInStateStack(state))
            {
                if (!_backgroundTickSuppressedForNoMapLogged)
                {
                    DiagnosticLog2.Info(GetBackgroundTickLogPrefix() + " BackgroundTick suppressed: no MapState in stack (active=" + state.GetType().Name + ")");
                    _backgroundTickSuppressedForNoMapLogged = true;
                }
                reason = "NoMapState";
                return false;
            }

            // If MapState is on the stack underneath the current state, still advance the campaign world.
            reason = "ActiveState=" + GetActiveStateName(gsm);
            return true;
        }

        static bool IsLoadingState(GameState state)
        {
            if (state is GameLoadingState) return true;

            // PreloadState is not accessible here, so it is matched by name.
            return state.GetType().Name == "PreloadState";
        }

        static bool HasMapInStateStack(GameState state)
        {
            // Walks the Predecessor chain starting with the state itself, so an active MapState
            // also counts.
            while (state != null)
            {
                if (state is MapState) return true;
                state = state.Predecessor;
            }

            return false;
        }

        static string GetActiveStateName(GameStateManager gsm)
        {
            return gsm.ActiveState?.GetType().Name ?? "null";
        }

        static void LogBackgroundTickHeartbeat(GameStateManager gsm, string reason)
        {
            // An ON line is logged when ticking starts or the reason changes. Otherwise a
            // heartbeat line is logged every 5 seconds while it stays active.
            if (!_backgroundTickWasActive || _lastBackgroundTickReason != reason)
            {
                DiagnosticLog2.Info(
                    GetBackgroundTickLogPrefix() +
                    " BackgroundTick ON reason=" + reason +
                    " state=" + GetActiveStateName(gsm) +
                    " disabled=" + gsm.ActiveStateDisabledByUser);
                _backgroundTickWasActive = true;
                _lastBackgroundTickReason = reason;
                _nextBackgroundTickLogUtc = DateTime.UtcNow.AddSeconds(5);
                return;
            }

            if (DateTime.UtcNow >= _nextBackgroundTickLogUtc)
            {
                DiagnosticLog2.Info(
                    GetBackgroundTickLogPrefix() +
                    " BackgroundTick heartbeat reason=" + reason +
                    " state=" + GetActiveStateName(gsm) +
                    " disabled=" + gsm.ActiveStateDisabledByUser);
                _nextBackgroundTickLogUtc = DateTime.UtcNow.AddSeconds(5);
            }
        }

        static string GetBackgroundTickLogPrefix()
        {
            // The prefix marks host, client or neither, plus NOPAUSE, for filtering
            // background-tick lines.
            string role = CoopSession.IsHost ? "HOST" : (CoopSession.IsClient ? "CLIENT" : "LOCAL");
            return "[" + role + "][NOPAUSE]";
        }

        static void BroadcastBackgroundTickStatusIfNeeded()
        {
            // Broadcasts at most once per second, and only from a host that has a server.
            if (!CoopSession.IsHost) return;
            if (CoopSession.Server == null) return;
            if (DateTime.UtcNow < _nextBackgroundHostStatusUtc) return;

            string stateName = TaleWorlds.Core.GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
            // Sends true with the current active state's type name, or "null" when there is none.
            CoopSession.Server.BroadcastRaw(
                Network.PacketSerializer.SerializeBackgroundTickStatus(true, stateName));
            _nextBackgroundHostStatusUtc = DateTime.UtcNow.AddSeconds(1);
        }
}

}
