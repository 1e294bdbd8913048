/*
 * Builds scripted host-side test suites for a two-player campaign session. Each Queue* helper
 * enqueues a step on _steps, and nothing runs at queue time. When the step runs, it hands a testId
 * and a result-producing delegate to ReportResult, so the Execute* or TrySample* call happens only
 * then. Build* methods chain these helpers with QueueHostLocal, QueueRemoteObservation,
 * QueueDelayPass and related helpers into ordered suites: bootstrap health first, then start-state
 * assertions, then mutations and waits, then end-state assertions. The GetEnv* readers pull
 * tunable numbers and flags from environment variables. The garrison soak suite also writes
 * _garrisonAuthorityTraceSettlementId while it is being built.
 */
using System;
using System.Globalization;
using BannerlordTogether.Patches;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Enqueues one battle-join-state sample for the given phase. When rememberHostSnapshot is
        /// set, the director's current snapshot is stored once the sample succeeds, so a failed
        /// sample never replaces a remembered snapshot.
        /// </summary>
        private void QueueBattleJoinStateSample(
            string testId,
            string phase,
            bool rememberHostSnapshot = false,
            bool allowMismatch = false,
            bool requireFixture = false)
        {
            // The arguments are captured by this closure, so the values seen when the step runs
            // are the ones passed at queue time.
            _steps.Enqueue(delegate
            {
                ReportResult(testId, delegate
                {
                    // The phase label and both tolerance flags go straight to the executor. This
                    // wrapper does not look at them itself.
                    TestExecutionResult result = ExecuteBattleJoinStateSample(phase, allowMismatch, requireFixture);
                    if (rememberHostSnapshot && result.Succeeded)
                    {
                        // GetSnapshot is read only after ExecuteBattleJoinStateSample has
                        // returned, inside the same step, so the remembered snapshot reflects
                        // state at the end of the sample.
                        BattleJoinStateDirector.RememberSnapshot(BattleJoinStateDirector.GetSnapshot());
                    }
                    return result;
                });
            });
        }

        /// <summary>
        /// Enqueues a client auto-join contact step. Unlike the sample helper, testId is passed
        /// both to ReportResult and into the executor, and the three contact-shape flags plus
        /// requireFixture are forwarded unchanged.
        /// </summary>
        private void QueueBattleJoinStateClientJoin(
            string testId,
            bool reverseContact = false,
            bool contactLoop = false,
            bool enemyContact = false,
            bool requireFixture = false)
        {
            _steps.Enqueue(delegate
            {
                ReportResult(testId, delegate
                {
                    return ExecuteBattleJoinStateClientAutoJoinContact(testId, reverseContact, contactLoop, enemyContact, requireFixture);
                });
            });
        }

        /// <summary>
        /// Enqueues a step that has the client leave the battle. It takes no options beyond the
        /// test id.
        /// </summary>
        private void QueueBattleJoinStateClientLeave(string testId)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(testId, delegate
                {
                    return ExecuteBattleJoinStateClientLeaveBattle();
                });
            });
        }

        /// <summary>
        /// Enqueues a client help-battle step. helpDefenders is forwarded unchanged and picks which
        /// side the executor joins.
        /// </summary>
        private void QueueBattleJoinStateClientHelp(
            string testId,
            bool helpDefenders)
        {
            _steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteBattleJoinStateClientHelpBattle(helpDefenders);
                        });
                });
        }

        /// <summary>
        /// Enqueues a step that has the client send recruited troops. Only the test id is needed
        /// because the executor takes no arguments.
        /// </summary>
        private void QueueBattleJoinStateClientSendTroops(
            string testId)
        {
            _steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteBattleJoinStateClientSendRecruitedTroops();
                        });
                });
        }

        /// <summary>
        /// Enqueues a step that runs the client result-bias check. It follows the same
        /// wrap-in-ReportResult pattern as the other helpers.
        /// </summary>
        private void QueueBattleJoinStateClientResultBias(string testId)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(testId, delegate
                {
                    return ExecuteBattleJoinStateClientResultBias();
                });
            });
        }

        /// <summary>
        /// Enqueues a step that attempts to continue past the result menu on the client.
        /// </summary>
        private void QueueBattleJoinStateClientContinueResultMenu(
            string testId)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(testId, delegate
                {
                    return ExecuteBattleJoinStateClientAttemptResultMenuContinue();
                });
            });
        }

        /// <summary>
        /// Enqueues a step that checks the takeover result status.
        /// </summary>
        private void QueueBattleJoinStateTakeoverResultStatus(string testId)
        {
            _steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteBattleJoinStateTakeoverResultStatus();
                        });
                });
        }

        /// <summary>
        /// Cleanup takes two steps reported under the same testId, so that id receives two results.
        /// The client settlement-event cleanup is queued first and the general battle-join-state
        /// cleanup second. Swapping them would change which state the second step starts from.
        /// </summary>
        private void QueueBattleJoinStateCleanup(string testId)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteBattleJoinStateClientSettlementEventCleanup();
                        });
                });
            // The second cleanup step runs only after the first has been dequeued and reported.
            this._steps.Enqueue(delegate
            {
                this.ReportResult(testId, delegate
                {
                    return ExecuteBattleJoinStateCleanup();
                });
            });
        }

        /// <summary>
        /// Reads a float from the named environment variable. An unset, blank or unparsable value
        /// returns fallback as is, without clamping. Parsing uses the invariant culture with
        /// NumberStyles.Float, which has no thousands separator, so "1.5" parses but "1,5" falls
        /// back. For example, "2000" with min 30 and max 1200 gives 1200.
        /// </summary>
        private static float GetEnvFloat(string name, float fallback, float min, float max)
        {
            float parsed;
            if (!float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return fallback;
            }

            // Clamps into [min, max]: Max lifts low values to min, then Min caps high values at
            // max. For example, "10" with range 30 to 1200 gives 30.
            return Math.Min(Math.Max(parsed, min), max);
        }

        /// <summary>
        /// Integer twin of GetEnvFloat. NumberStyles.Integer allows surrounding whitespace and a
        /// sign but no decimal point, so "12.0" falls back. A value too large for int also fails to
        /// parse and returns fallback rather than being clamped to max.
        /// </summary>
        private static int GetEnvInt(string name, int fallback, int min, int max)
        {
            int parsed;
            if (!int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return fallback;
            }

            // For example, "-5" with range 0 to 10000 gives 0, and "20000" gives 10000.
            return Math.Min(Math.Max(parsed, min), max);
        }

        /// <summary>
        /// Reads a flag from the named environment variable. Only an unset or whitespace-only
        /// variable returns fallback. Any other text is judged here, so a set variable can never
        /// produce fallback.
        /// </summary>
        private static bool GetEnvBool(string name, bool fallback)
        {
            string raw = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            // Trimming first lets values such as " yes " or "TRUE\n" count as true.
            raw = raw.Trim();
            // Only "1", "true", "yes" or "on" (the words case-insensitive) return true. Every
            // other non-blank value returns false, including typos and "2", even when fallback is
            // true.
            return raw == "1" ||
                   raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   raw.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                   raw.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enqueues a step that switches campaign time control to mode. The garrison soak suite
        /// uses it to bracket its sampling windows.
        /// </summary>
        private void QueueCampaignTimeControl(string testId, CampaignTimeControlMode mode)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(
                    testId,
                    delegate { return ExecuteSetCampaignTimeControl(mode); });
            });
        }

        /// <summary>
        /// Enqueues a party-map convergence sample. All four options are forwarded unchanged to
        /// TrySamplePartyMapConvergence when the step runs.
        /// </summary>
        private void QueuePartyMapConvergenceSample(string testId, bool requireMatch = true, bool preserveRows = false, string extraAux = "", bool forceCachedTarget = false)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(
                    testId,
                    delegate { return TrySamplePartyMapConvergence(requireMatch, preserveRows, extraAux, forceCachedTarget); });
            });
        }

        /// <summary>
        /// Enqueues an all-parties health sample for the given phase label. includeFixtureTarget is
        /// forwarded so the sampler can also cover the fixture target.
        /// </summary>
        private void QueuePartyMapAllHealthSample(
            string testId,
            string phase,
            bool requireMatch = true,
            bool includeFixtureTarget = false)
        {
            _steps.Enqueue(delegate
            {
                this.ReportResult(
                    testId,
                    delegate { return TrySamplePartyMapAllHealth(phase, requireMatch, includeFixtureTarget); });
            });
        }

        /// <summary>
        /// Enqueues a step that turns the client bad-state fixture on or off, depending on enabled.
        /// </summary>
        private void QueuePartyMapBadStateClientFixture(string testId, bool enabled)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return this.ExecuteSetPartyMapBadStateClientFixture(
                                enabled);
                        });
                });
        }

        /// <summary>
        /// Enqueues a probe of the client's native settlement authority guard. It takes no options
        /// beyond the test id.
        /// </summary>
        private void QueueClientNativeSettlementAuthorityGuardProbe(string testId)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return this
                                .ExecuteProbeClientNativeSettlementAuthorityGuard();
                        });
                });
        }

        /// <summary>
        /// Checks that a client map-event side with no host counterpart is recovered. The suite
        /// confirms both sides are healthy and the target party exists on each. It then has the
        /// client create an unmapped side, waits, and asserts each stale marker on the client
        /// returns to 0. Finally it removes the fixture and checks that no encounters or pending
        /// battle-lifecycle work remain.
        /// </summary>
        private void BuildPartySyncUnmappedMapEventSmokeSuite()
        {
            // The bool marks which side is checked: false for the host id and true for the client
            // id, matching the suffixes.
            QueueHarmonyBootstrapHealth("PartySyncUnmappedMapEvent_Host", false);
            QueueHarmonyBootstrapHealth("PartySyncUnmappedMapEvent_Client", true);
            // This host-local packet sets no TestId or Mode; the id travels as QueueHostLocal's
            // first argument.
            QueueHostLocal("PartySyncUnmappedMapEvent_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            QueueSharedClanNoEncounterAssertions("PartySyncUnmappedMapEvent_Start");

            // Existence is checked on the host and on the client before any fixture is applied.
            QueuePartySyncDesyncTargetExists("PartySyncUnmappedMapEvent_HostTargetExists", false);
            QueuePartySyncDesyncTargetExists("PartySyncUnmappedMapEvent_ClientTargetExists", true);

            // Passing true installs the stale map-event side on the client. The matching false
            // call near the end removes it.
            QueuePartySyncDesyncClientStaleMapEventSide("PartySyncUnmappedMapEvent_ClientCreatesUnmappedMapEventSide", true);
            // A fixed 0.75 second window comes before the recovery checks, which is why the first
            // two of them allow only 0.25 seconds.
            QueueDelayPass("PartySyncUnmappedMapEvent_PostFinalizeRecoveryWindow", 0.75f);
            // Each check expects the client key to read 0, meaning the stale state has been
            // cleared.
            QueuePartySyncDesyncClientInt(
                "PartySyncUnmappedMapEvent_ClientTargetMapEventSideRecovered",
                "ai_party_map_event_side_active",
                0,
                0.25f);
            QueuePartySyncDesyncClientInt(
                "PartySyncUnmappedMapEvent_ClientTargetMapEventRecovered",
                "ai_party_map_event_active",
                0,
                0.25f);
            // No timeout is passed here and below, so these checks use the helper's 10 second
            // default.
            QueuePartySyncDesyncClientInt(
                "PartySyncUnmappedMapEvent_ClientTargetBattleTrackedRecovered",
                "ai_party_battle_tracked",
                0);
            QueuePartySyncDesyncClientInt(
                "PartySyncUnmappedMapEvent_ClientTargetFrozenRecovered",
                "ai_party_frozen",
                0);
            // The fixture is removed only after all four recovery checks, so they run while it is
            // still marked enabled.
            QueuePartySyncDesyncClientStaleMapEventSide("PartySyncUnmappedMapEvent_ClientClearsUnmappedMapEventFixture", false);

            // Both cleanup helpers share this prefix, producing ids such as
            // PartySyncUnmappedMapEvent_Cleanup_BattleLifecycleNoPending.
            QueueSharedClanNoEncounterAssertions("PartySyncUnmappedMapEvent_Cleanup");
            QueuePartySyncDesyncBattleLifecycleClean("PartySyncUnmappedMapEvent_Cleanup");
        }

        /// <summary>
        /// Asserts that battle_out_of_order_pending is 0 on the host and then on the client. The
        /// host check builds its id from prefix plus "_BattleLifecycleNoPending". The client packet
        /// repeats its own TestId, uses Observe mode, and allows 5 seconds.
        /// </summary>
        private void QueuePartySyncDesyncBattleLifecycleClean(string prefix)
        {
            QueueHostLocal(prefix + "_BattleLifecycleNoPending", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_out_of_order_pending",
                ExpectedInt = 0
            });
            QueueRemoteObservation(
                prefix + "_ClientBattleLifecycleNoPending",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientBattleLifecycleNoPending",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "battle_out_of_order_pending",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client battle lifecycle cleanup");
        }

        /// <summary>
        /// Enqueues a check that the party-sync desync target exists. expectClient chooses whether
        /// the client-side copy is what is expected.
        /// </summary>
        private void QueuePartySyncDesyncTargetExists(string testId, bool expectClient)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteCheckPartySyncDesyncTargetExists(
                                testId,
                                expectClient);
                        });
                });
        }

        /// <summary>
        /// Enqueues a step that turns the client stale guard for party-sync desync on or off,
        /// depending on enabled.
        /// </summary>
        private void QueuePartySyncDesyncClientStaleGuard(string testId, bool enabled)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteSetPartySyncDesyncClientStaleGuard(enabled);
                        });
                });
        }

        /// <summary>
        /// Enqueues a step that turns the client stale map-event-side fixture on or off. The
        /// unmapped map-event suite calls it once with true and once with false.
        /// </summary>
        private void QueuePartySyncDesyncClientStaleMapEventSide(
            string testId,
            bool enabled)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteSetPartySyncDesyncClientStaleMapEventSide(
                                enabled);
                        });
                });
        }

        /// <summary>
        /// Enqueues a step that moves the host's desync target party.
        /// </summary>
        private void QueuePartySyncDesyncMoveHostTarget(string testId)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteMovePartySyncDesyncTarget();
                        });
                });
        }

        /// <summary>
        /// Enqueues a client float check for key. useX picks which coordinate the executor
        /// compares, and timeoutSeconds bounds how long it can take.
        /// </summary>
        private void QueuePartySyncDesyncClientFloat(
            string testId,
            string key,
            bool useX,
            float timeoutSeconds)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteCheckPartySyncDesyncClientFloat(
                                testId,
                                key,
                                useX,
                                timeoutSeconds);
                        });
                });
        }

        /// <summary>
        /// Enqueues a client int check against expected. When no timeout is given it defaults to 10
        /// seconds.
        /// </summary>
        private void QueuePartySyncDesyncClientInt(
            string testId,
            string key,
            int expected,
            float timeoutSeconds = 10f)
        {
            this._steps.Enqueue(
                delegate
                {
                    this.ReportResult(
                        testId,
                        delegate
                        {
                            return ExecuteCheckPartySyncDesyncClientInt(
                                testId,
                                key,
                                expected,
                                timeoutSeconds);
                        });
                });
        }

        /// <summary>
        /// Checks that a loaded save stays quiet. Host and client must show no active encounter and
        /// no main-party map event right after load, and again after a 20 second wait. When
        /// saveCleanFixture is set, a host save under BuildHostLoadStabilityCleanSaveName() is
        /// queued last with a 30 second timeout.
        /// </summary>
        private void BuildHostLoadStabilitySmokeSuite(bool saveCleanFixture = false)
        {
            QueueHarmonyBootstrapHealth("HostLoadStability_Host", false);
            QueueHarmonyBootstrapHealth("HostLoadStability_Client", true);
            QueueHostLocal("HostLoadStability_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });
            // Host-local packets here set no TimeoutSeconds. The remote observations below each
            // allow 8 seconds.
            QueueHostLocal("HostLoadStability_HostNoEncounterAtStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("HostLoadStability_HostNoMapEventAtStart", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // The client packet carries its own TestId, matching the first argument, and uses
            // Observe mode so the client only reads state.
            QueueRemoteObservation(
                "HostLoadStability_ClientNoEncounterAtStart",
                new TestCommandPacket
                {
                    TestId = "HostLoadStability_ClientNoEncounterAtStart",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client encounter state after save load");
            QueueRemoteObservation(
                "HostLoadStability_ClientNoMapEventAtStart",
                new TestCommandPacket
                {
                    TestId = "HostLoadStability_ClientNoMapEventAtStart",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client map-event state after save load");

            // Waits 20 seconds so that any encounter or map event triggered late by the load has
            // time to appear before the second round of checks.
            QueueDelayPass("HostLoadStability_WaitedAfterReady", 20f);

            QueueHostLocal("HostLoadStability_HostNoEncounterAfterWait", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("HostLoadStability_HostNoMapEventAfterWait", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation(
                "HostLoadStability_ClientNoEncounterAfterWait",
                new TestCommandPacket
                {
                    TestId = "HostLoadStability_ClientNoEncounterAfterWait",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client encounter state after stability wait");
            QueueRemoteObservation(
                "HostLoadStability_ClientNoMapEventAfterWait",
                new TestCommandPacket
                {
                    TestId = "HostLoadStability_ClientNoMapEventAfterWait",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client map-event state after stability wait");

            // The save is queued after every post-wait check, so it is written only after the
            // queue has passed through them.
            if (saveCleanFixture)
            {
                QueueHostSaveAs(
                    "HostLoadStability_SaveCleanFixture",
                    BuildHostLoadStabilityCleanSaveName(),
                    30f);
            }
        }

        /// <summary>
        /// Checks the loading-window guard. Its patch must be applied and its swallow count must be
        /// 0 on both machines after a normal load. With forceFailure, the suite also makes each
        /// side's LoadingWindow movie build fail, expecting "safe". It then waits and asserts that
        /// neither side has an encounter or main-party map event.
        /// </summary>
        private void BuildLoadingWindowGuardSmokeSuite(bool forceFailure)
        {
            QueueHarmonyBootstrapHealth("LoadingWindowGuard_Host", false);
            QueueHarmonyBootstrapHealth("LoadingWindowGuard_Client", true);
            QueueHostLocal(
                "LoadingWindowGuard_HostInitializeFinalizerApplied",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "loading_window_guard_patch_applied",
                    ExpectedInt = 1
                });
            QueueRemoteObservation(
                "LoadingWindowGuard_ClientInitializeFinalizerApplied",
                new TestCommandPacket
                {
                    TestId = "LoadingWindowGuard_ClientInitializeFinalizerApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "loading_window_guard_patch_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 8f
                },
                "checking client loading-window initialize finalizer is installed");
            // A swallow count of 0 means the guard has not intercepted anything yet, so a nonzero
            // count here would come from the normal load itself.
            QueueHostLocal(
                "LoadingWindowGuard_HostNoGuardSwallowsDuringNormalLoad",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "loading_window_guard_swallow_count",
                    ExpectedInt = 0
                });
            QueueRemoteObservation(
                "LoadingWindowGuard_ClientNoGuardSwallowsDuringNormalLoad",
                new TestCommandPacket
                {
                    TestId = "LoadingWindowGuard_ClientNoGuardSwallowsDuringNormalLoad",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "loading_window_guard_swallow_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client loading-window guard stayed idle during normal save load");
            QueueHostLocal("LoadingWindowGuard_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1
            });

            if (forceFailure)
            {
                // Uses QueueHostMutation rather than QueueHostLocal because this key requests a
                // forced failure instead of reading state. The reply must be "safe".
                QueueHostMutation(
                    "LoadingWindowGuard_HostForcedFailureSafe",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_loading_window_forced_failure_probe",
                        ExpectedString = "safe",
                        TimeoutSeconds = 12f
                    },
                    "forcing a host LoadingWindow movie-build failure and checking manager cleanup");
                // This client packet uses MutateAndPush instead of Observe, so the client runs the
                // same forced-failure probe rather than only reporting state.
                QueueRemoteObservation(
                    "LoadingWindowGuard_ClientForcedFailureSafe",
                    new TestCommandPacket
                    {
                        TestId = "LoadingWindowGuard_ClientForcedFailureSafe",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_loading_window_forced_failure_probe",
                        ExpectedString = "safe",
                        TimeoutSeconds = 12f
                    },
                    "forcing a client LoadingWindow movie-build failure and checking manager cleanup");
            }

            // The wait is 8 seconds when the forced probes ran and 12 seconds otherwise. For
            // example, forceFailure false gives 12.
            QueueDelayPass(
                "LoadingWindowGuard_WaitedAfterProbe",
                forceFailure ? 8f : 12f);
            QueueHostLocal("LoadingWindowGuard_HostNoEncounterAfterWait", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueRemoteObservation(
                "LoadingWindowGuard_ClientNoEncounterAfterWait",
                new TestCommandPacket
                {
                    TestId = "LoadingWindowGuard_ClientNoEncounterAfterWait",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client encounter state after loading-window guard probe");
            QueueHostLocal("LoadingWindowGuard_HostNoMapEventAfterWait", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation(
                "LoadingWindowGuard_ClientNoMapEventAfterWait",
                new TestCommandPacket
                {
                    TestId = "LoadingWindowGuard_ClientNoMapEventAfterWait",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "checking client map-event state after loading-window guard probe");
        }

        /// <summary>
        /// Runs a timed soak over one settlement's garrison under fast-forward. The settlement id
        /// comes from BT_GARRISON_SOAK_SETTLEMENT and is stored in
        /// _garrisonAuthorityTraceSettlementId during building, before any step runs. The window
        /// count is ceil(soak / sample). With the defaults of 180 and 30 that gives 6 windows, and
        /// a soak of 200 gives 7. Each window is followed by host and client snapshots and optional
        /// minimum-total checks.
        /// </summary>
        private void BuildGarrisonAuthoritySoakSmokeSuite()
        {
            // The null-conditional Trim leaves null when the variable is unset, and the blank test
            // below treats null and whitespace alike.
            string settlementId = Environment.GetEnvironmentVariable("BT_GARRISON_SOAK_SETTLEMENT")?.Trim();
            if (string.IsNullOrWhiteSpace(settlementId))
            {
                settlementId = "castle_ES7";
            }

            _garrisonAuthorityTraceSettlementId = settlementId;
            // The soak is clamped to 30–1200 seconds and each window to 5–120 seconds. The
            // extremes therefore range from 240 windows (1200 / 5) down to 1 (30 / 120 rounds up).
            float soakSeconds = GetEnvFloat("BT_GARRISON_SOAK_SECONDS", 180f, 30f, 1200f);
            float sampleSeconds = GetEnvFloat("BT_GARRISON_SOAK_SAMPLE_SECONDS", 30f, 5f, 120f);
            // The minimum garrison total defaults to 61. A value of 0 turns off every min-total
            // check in this suite.
            int minimumTotal = GetEnvInt("BT_GARRISON_SOAK_MIN_TOTAL", 61, 0, 10000);
            int sampleCount = Math.Max(1, (int)Math.Ceiling(soakSeconds / sampleSeconds));

            QueueHarmonyBootstrapHealth("GarrisonAuthoritySoak_Host", false);
            QueueHarmonyBootstrapHealth("GarrisonAuthoritySoak_Client", true);
            // Both sides must report clan_mode "Separate" before the fief-ownership checks run.
            QueueHostLocal(
                "GarrisonAuthoritySoak_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 8f
                });
            QueueRemoteObservation(
                "GarrisonAuthoritySoak_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "GarrisonAuthoritySoak_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 8f
                },
                "checking client starts in separate clan mode");
            // On the host the fief's owner must not be its local player clan (0). On the client
            // the same fief must map to the client's local player clan (1), with a longer 12
            // second allowance.
            QueueHostLocal(
                "GarrisonAuthoritySoak_HostOwnerIsRemoteClient",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlementId,
                    Key = "settlement_owner_is_local_player_clan",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                });
            QueueRemoteObservation(
                "GarrisonAuthoritySoak_ClientOwnerIsLocal",
                new TestCommandPacket
                {
                    TestId = "GarrisonAuthoritySoak_ClientOwnerIsLocal",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlementId,
                    Key = "settlement_owner_is_local_player_clan",
                    ExpectedInt = 1,
                    TimeoutSeconds = 12f
                },
                "checking client maps the target fief to its local player clan");

            // Baseline snapshots use phase labels that end up in the packets' AuxValue, so dumps
            // can be matched to their point in the run.
            QueueGarrisonAuthoritySnapshot(
                "GarrisonAuthoritySoak_HostBaseline",
                settlementId,
                "host-baseline",
                false);
            QueueGarrisonAuthoritySnapshot(
                "GarrisonAuthoritySoak_ClientBaseline",
                settlementId,
                "client-baseline",
                true);
            if (minimumTotal > 0)
            {
                QueueGarrisonAuthorityTotalAtLeast(
                    "GarrisonAuthoritySoak_HostBaselineMinTotal",
                    settlementId,
                    minimumTotal,
                    "host-baseline-min-total",
                    false);
                QueueGarrisonAuthorityTotalAtLeast(
                    "GarrisonAuthoritySoak_ClientBaselineMinTotal",
                    settlementId,
                    minimumTotal,
                    "client-baseline-min-total",
                    true);
            }

            // Fast-forward is switched on only after the baselines, so the baselines are taken
            // before it is turned on.
            QueueCampaignTimeControl(
                "GarrisonAuthoritySoak_EnableFastForward",
                CampaignTimeControlMode.UnstoppableFastForward);
            // Ids are 1-based and padded to three digits: sampleIndex 0 produces "..._Window_001"
            // and "host-sample-001".
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                // Each window is a plain delay of sampleSeconds while fast-forward keeps the
                // campaign advancing.
                QueueDelayPass(
                    $"GarrisonAuthoritySoak_Window_{sampleIndex + 1:000}",
                    sampleSeconds);
                QueueGarrisonAuthoritySnapshot(
                    $"GarrisonAuthoritySoak_HostSample_{sampleIndex + 1:000}",
                    settlementId,
                    $"host-sample-{sampleIndex + 1:000}",
                    false);
                QueueGarrisonAuthoritySnapshot(
                    $"GarrisonAuthoritySoak_ClientSample_{sampleIndex + 1:000}",
                    settlementId,
                    $"client-sample-{sampleIndex + 1:000}",
                    true);
                // Uses the same gate as the baseline and final checks, so all min-total checks are
                // present or all are absent.
                if (minimumTotal > 0)
                {
                    QueueGarrisonAuthorityTotalAtLeast(
                        $"GarrisonAuthoritySoak_HostSample_{sampleIndex + 1:000}_MinTotal",
                        settlementId,
                        minimumTotal,
                        $"host-sample-{sampleIndex + 1:000}-min-total",
                        false);
                    QueueGarrisonAuthorityTotalAtLeast(
                        $"GarrisonAuthoritySoak_ClientSample_{sampleIndex + 1:000}_MinTotal",
                        settlementId,
                        minimumTotal,
                        $"client-sample-{sampleIndex + 1:000}-min-total",
                        true);
                }
            }
            // Normal play speed is restored before the final snapshots, so those are taken after
            // UnstoppablePlay has been queued.
            QueueCampaignTimeControl(
                "GarrisonAuthoritySoak_RestorePlaySpeed",
                CampaignTimeControlMode.UnstoppablePlay);

            QueueGarrisonAuthoritySnapshot(
                "GarrisonAuthoritySoak_HostFinal",
                settlementId,
                "host-final",
                false);
            QueueGarrisonAuthoritySnapshot(
                "GarrisonAuthoritySoak_ClientFinal",
                settlementId,
                "client-final",
                true);
            if (minimumTotal > 0)
            {
                QueueGarrisonAuthorityTotalAtLeast(
                    "GarrisonAuthoritySoak_HostFinalMinTotal",
                    settlementId,
                    minimumTotal,
                    "host-final-min-total",
                    false);
                QueueGarrisonAuthorityTotalAtLeast(
                    "GarrisonAuthoritySoak_ClientFinalMinTotal",
                    settlementId,
                    minimumTotal,
                    "client-final-min-total",
                    true);
            }
            // The final step asserts that the soak left no encounter state behind.
            QueueSharedClanNoEncounterAssertions("GarrisonAuthoritySoak_Cleanup");
        }

        /// <summary>
        /// Queues one garrison snapshot dump for settlementId, tagged with phase. A remote dump
        /// uses Observe mode with a 12 second timeout and goes through QueueRemoteObservation. A
        /// host dump uses MutateAndPush with 8 seconds through QueueHostLocal. Both expect 1.
        /// </summary>
        private void QueueGarrisonAuthoritySnapshot(
            string testId,
            string settlementId,
            string phase,
            bool remote)
        {
            var packet = new TestCommandPacket
            {
                TestId = testId,
                Mode = remote
                    ? TestCommandMode.Observe
                    : TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Settlement,
                TargetId = settlementId,
                Key = "settlement_garrison_snapshot_dump",
                AuxValue = phase,
                ExpectedInt = 1,
                TimeoutSeconds = remote
                    ? 12f
                    : 8f
            };
            // The packet is built the same way either way; remote only chooses the queueing route
            // and the description text.
            if (remote)
            {
                QueueRemoteObservation(
                    testId,
                    packet,
                    "dumping client garrison snapshot " + phase);
            }
            else
            {
                QueueHostLocal(testId, packet);
            }
        }

        /// <summary>
        /// Queues a check that the garrison total at settlementId is at least minimumTotal.
        /// ExpectedInt carries that floor, 61 by default, and mode and timeout follow the same
        /// remote/host split as the snapshot helper.
        /// </summary>
        private void QueueGarrisonAuthorityTotalAtLeast(
            string testId,
            string settlementId,
            int minimumTotal,
            string phase,
            bool remote)
        {
            var packet = new TestCommandPacket
            {
                TestId = testId,
                Mode = remote
                    ? TestCommandMode.Observe
                    : TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Settlement,
                TargetId = settlementId,
                Key = "settlement_garrison_total_at_least",
                AuxValue = phase,
                ExpectedInt = minimumTotal,
                TimeoutSeconds = remote
                    ? 12f
                    : 8f
            };
            if (remote)
            {
                QueueRemoteObservation(
                    testId,
                    packet,
                    $"checking client garrison total remains at least {minimumTotal}");
            }
            else
            {
                QueueHostLocal(testId, packet);
            }
        }

        /// <summary>
        /// Seeds a non-default smithing part unlock on the host, checks it is "present" in memory,
        /// and saves the campaign as "BT_SMITHING_TEST" with a 30 second timeout. The save comes
        /// last so it captures the seeded unlock.
        /// </summary>
        private void BuildSmithingUnlockSaveSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingUnlockSave_Host", false);
            QueueHostMutation(
                "SmithingUnlockSave_SeedUnlock",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_seed_open_part",
                    ExpectedString = "seeded",
                    TimeoutSeconds = 5f
                },
                "seeding a non-default smithing part unlock on host");
            QueueHostLocal(
                "SmithingUnlockSave_PresentInMemory",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_unlock_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 5f
                });
            QueueHostSaveAs(
                "SmithingUnlockSave_SaveFixture",
                "BT_SMITHING_TEST",
                30f);
        }

        /// <summary>
        /// Checks smithing_unlock_state is "present" on the host. Unlike the save suite, it seeds
        /// nothing, so it can pass only on state already there when it runs.
        /// </summary>
        private void BuildSmithingUnlockReloadSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingUnlockReload_Host", false);
            QueueHostLocal(
                "SmithingUnlockReload_UnlockSurvivedReload",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_unlock_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 5f
                });
        }

        /// <summary>
        /// The client crafts a weapon and pushes its definition, expecting "replicated". After a
        /// fixed 4 second wait, the host must resolve that craft, expecting "resolved".
        /// </summary>
        private void BuildSmithingCraftedItemReplicateSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingCraftedItemReplicate_Host", false);
            QueueHarmonyBootstrapHealth("SmithingCraftedItemReplicate_Client", true);
            QueueRemoteObservation(
                "SmithingCraftedItemReplicate_ClientCraftsAndSends",
                new TestCommandPacket
                {
                    TestId = "SmithingCraftedItemReplicate_ClientCraftsAndSends",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_replicate_test_craft",
                    ExpectedString = "replicated",
                    TimeoutSeconds = 8f
                },
                "client crafts a weapon and replicates its definition to the host");
            // A fixed 4 second delay; the host check that follows has its own 8 second timeout.
            QueueDelayPass("SmithingCraftedItemReplicate_WaitForPacket", 4.0f);
            QueueHostLocal(
                "SmithingCraftedItemReplicate_HostResolvesClientCraft",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_resolves_test_craft",
                    ExpectedString = "resolved",
                    TimeoutSeconds = 8f
                });
        }

        /// <summary>
        /// Runs a single host probe that reconstructs a crafted item and expects "ok".
        /// </summary>
        private void BuildSmithingCraftedItemReconstructSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingCraftedItemReconstruct_Host", false);
            QueueHostLocal(
                "SmithingCraftedItemReconstruct_ReconstructResolves",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_reconstruct_crafted_item_probe",
                    ExpectedString = "ok",
                    TimeoutSeconds = 8f
                });
        }

        /// <summary>
        /// The client researches a different (alt) part through MutateAndPush and then confirms by
        /// observation that its own unlock is "present".
        /// </summary>
        private void BuildSmithingUnlockClientSeedSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingUnlockClientSeed_Host", false);
            QueueHarmonyBootstrapHealth("SmithingUnlockClientSeed_Client", true);
            QueueRemoteObservation(
                "SmithingUnlockClientSeed_ClientSeedsAltUnlock",
                new TestCommandPacket
                {
                    TestId = "SmithingUnlockClientSeed_ClientSeedsAltUnlock",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_seed_open_part_alt",
                    ExpectedString = "seeded",
                    TimeoutSeconds = 8f
                },
                "client researches its own (alt) smithing part");
            QueueRemoteObservation(
                "SmithingUnlockClientSeed_ClientHasOwnUnlock",
                new TestCommandPacket
                {
                    TestId = "SmithingUnlockClientSeed_ClientHasOwnUnlock",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_unlock_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 8f
                },
                "verifying client has its own unlock before reload");
        }

        /// <summary>
        /// After a reload, the host's primary part must be "open". The client must still have its
        /// own unlock but see the host's primary part as "closed", so unlocks stay per player.
        /// </summary>
        private void BuildSmithingUnlockClientReloadSmokeSuite()
        {
            QueueHarmonyBootstrapHealth("SmithingUnlockClientReload_Host", false);
            QueueHarmonyBootstrapHealth("SmithingUnlockClientReload_Client", true);
            QueueHostLocal(
                "SmithingUnlockClientReload_HostHasPrimary",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_primary_piece_state",
                    ExpectedString = "open",
                    TimeoutSeconds = 5f
                });
            // These client checks use Observe mode with 8 seconds each, while the host check
            // allows 5.
            QueueRemoteObservation(
                "SmithingUnlockClientReload_ClientKeptOwnUnlock",
                new TestCommandPacket
                {
                    TestId = "SmithingUnlockClientReload_ClientKeptOwnUnlock",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_unlock_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 8f
                },
                "verifying client kept its own unlock after loading host save");
            // Expecting "closed" here makes the suite fail if the host's unlock is visible on the
            // client.
            QueueRemoteObservation(
                "SmithingUnlockClientReload_ClientLacksHostPrimary",
                new TestCommandPacket
                {
                    TestId = "SmithingUnlockClientReload_ClientLacksHostPrimary",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "smithing_primary_piece_state",
                    ExpectedString = "closed",
                    TimeoutSeconds = 8f
                },
                "verifying client did NOT inherit the host's primary part");
        }
    }
}
