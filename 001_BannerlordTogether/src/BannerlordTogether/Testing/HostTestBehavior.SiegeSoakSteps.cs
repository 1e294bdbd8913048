/*
 * Runs the host side of merged-siege soak tests as a chain of small step objects, each holding a
 * Prefix, a HostTestBehavior reference and the options for one check. Each step method either
 * records a skip, pass or failure and calls RunNextStep, or hands off to a host, remote or
 * client-mutation observation and returns without advancing. Most steps read the fixture from
 * Host._cachedSiegeSmokeTarget and skip when it is null. Defender steps share
 * Host._mergedAttackerPassiveWaitDefenderBaseline, so a baseline must be captured before the
 * stability check and is cleared again by cleanup. The log-marker steps write a marker first and
 * later count lines relative to a marker built from the same inputs.
 */
using System;
using System.Linq;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class CaravanStepState
        {
            /// <summary>
            /// Sets up the passive-wait fixture: resolves a fortification, starts a host-player
            /// attacker siege there, then asks the client to confirm siege_active == 1 for that
            /// settlement within 15 seconds. The defender baseline is reset first, so the stability
            /// check can only compare against a baseline captured later in this run.
            /// </summary>
            internal void RunMirrorStart()
            {
                string testId = Prefix + "_HostAttacker_ClientMirrorStart";
                // Cleared before any early return, so even a skipped or failed start leaves no
                // earlier baseline behind for DefenderStability to compare against.
                Host._mergedAttackerPassiveWaitDefenderBaseline = "";
                SiegeSmokeTarget target = Host.GetSiegeStateSmokeTarget("");
                Settlement settlement;
                string error;
                MobileParty party;
                // A null target and a target that does not resolve are both treated as "no
                // fixture" and become a skip rather than a failure. The resolved party output is
                // not read again in this method.
                if (
                    target == null
                    || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(
                        target,
                        out settlement,
                        out party
                    )
                )
                {
                    Host.RecordSkip(testId, "no clean fortification fixture found");
                    Host.RunNextStep();
                    return;
                }

                // Labels the fixture with the owning clan's StringId, or "" when the settlement
                // has no owner clan.
                target.Label = settlement.OwnerClan?.StringId ?? "";
                if (
                    !HostTestBehavior.TryStartHostPlayerAttackerSiegeForPassiveWaitTest(
                        settlement,
                        testId,
                        out error
                    )
                )
                {
                    // This packet only describes the expectation for the failure report: the main
                    // party should be besieging this settlement. The actual value passed next
                    // walks the null-conditional chain and becomes "" when the main party has no
                    // besieger camp or siege event.
                    TestCommandPacket expected = new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_siege_settlement_id",
                        ExpectedString = settlement.StringId,
                    };
                    Host.RecordFailure(
                        testId,
                        expected,
                        "host-attacker-passive-wait",
                        settlement.StringId,
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        error
                    );
                    // No observation was started on this path, so the step must advance the
                    // sequence itself or the run would stop here.
                    Host.RunNextStep();
                    return;
                }

                // On success the method returns without calling RunNextStep. Progress from here
                // depends on the remote observation that waits up to 15 seconds for the client to
                // report the siege as active.
                Host.StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f,
                    },
                    "mirroring host passive attacker siege at " + settlement.StringId
                );
            }

            /// <summary>
            /// Uses the cached fixture instead of resolving a new one. The step skips when nothing
            /// is cached or when the cached settlement id no longer resolves through
            /// Settlement.Find.
            /// </summary>
            internal void JoinGhostToHostCamp()
            {
                string testId = Prefix + "_ClientAttacker_GhostJoinsHostCamp";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    Host.RecordSkip(testId, "no siege fixture from mirror-ready step");
                    Host.RunNextStep();
                    return;
                }

                // Two packets are involved. The first is a MutateAndPush that tells the client to
                // join the siege as attacker and expects the settlement id back within 8 seconds.
                // The second is observed on the host: the ghost party's siege settlement id must
                // become the same id within 15 seconds.
                Host.StartClientMutationHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "join_siege_as_attacker",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 8f,
                    },
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 15f,
                    },
                    "client joining passive host attacker siege at " + target.SettlementId
                );
            }
        }

        /// <summary>
        /// A configurable ghost-click request step. FailureMessage is the skip reason when no
        /// fixture resolves, and FailureLabel is the label written for both the pass and the
        /// failure record.
        /// </summary>
        private sealed class GhostClickRequestSteps
        {
            public string Prefix;
            public HostTestBehavior Host;
            public string FailureMessage;
            public string FailureLabel;

            public GhostClickRequestSteps()
            {
            }

            /// <summary>
            /// Sends the merged-siege ghost click straight to SiegeSyncBehavior with the test ghost
            /// and the main party, and records the result synchronously. Pass or fail depends only
            /// on whether the handler reports the click as handled.
            /// </summary>
            internal void RequestMergedAttacker()
            {
                string testId = Prefix + "_MergedAttacker_RequestAccepted";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                Settlement settlement;
                MobileParty party;
                if (
                    target == null
                    || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(
                        target,
                        out settlement,
                        out party
                    )
                )
                {
                    Host.RecordSkip(testId, FailureMessage);
                    Host.RunNextStep();
                    return;
                }

                MobileParty ghost = FindTestGhostParty();
                MobileParty mainParty = MobileParty.MainParty;
                // _total is bumped only after the fixture check, so the skip path adds nothing to
                // it in this method.
                Host._total++;
                // This packet is the expectation shown in the report, with Attacker as the merged
                // mode. The mode itself is not read here; a later observation step checks it.
                TestCommandPacket expected = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                };
                bool handled = false;
                string requestError = "";
                try
                {
                    // If SiegeSyncBehavior.Instance is null, the ?? turns the result into false,
                    // and the step fails with the generic "not handled" message.
                    handled =
                        SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(
                            ghost,
                            mainParty
                        ) ?? false;
                }
                catch (Exception ex)
                {
                    // GetBaseException returns the innermost exception, so a wrapped error reports
                    // its root message. handled stays false, so a throwing handler becomes a
                    // failure that carries this message.
                    requestError = ex.GetBaseException().Message;
                }

                if (!handled)
                {
                    // The failure reason is the caught exception message when there is one, and
                    // otherwise the generic text for a false return.
                    Host.RecordFailure(
                        testId,
                        expected,
                        FailureLabel,
                        expected.ExpectedString,
                        "",
                        string.IsNullOrEmpty(requestError)
                            ? "merged siege ghost-click request was not handled"
                            : requestError
                    );
                    Host.RunNextStep();
                    return;
                }

                // The pass record writes "handled" as both expected and actual, not the Attacker
                // mode string in the expected packet.
                Host.RecordPass(testId, expected, FailureLabel, "handled", "handled");
                Host.RunNextStep();
            }
        }

        /// <summary>
        /// A one-shot host step that arms participant drift on the cached siege. Later retry-marker
        /// checks run against that siege.
        /// </summary>
        private sealed class ParticipantDriftArm
        {
            public string Prefix;
            public HostTestBehavior Host;

            public ParticipantDriftArm()
            {
            }

            /// <summary>
            /// Calls TryArmHostMergedAttackerParticipantDriftOnce for the cached settlement and
            /// records pass or failure from its result. The call is synchronous, so the step always
            /// advances itself afterwards.
            /// </summary>
            internal void ArmParticipantDrift()
            {
                string testId = Prefix + "_Host_ArmParticipantDrift";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached siege fixture for participant-drift arm");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                TestCommandPacket expected = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "arm_host_merged_attacker_participant_drift_once",
                    ExpectedString = "armed",
                };
                // Both out values come from the arm call. On failure the actual value is still
                // reported next to the error, so a partial result stays visible in the record.
                string actual;
                string error;
                if (
                    HostTestBehavior.TryArmHostMergedAttackerParticipantDriftOnce(
                        target.SettlementId,
                        out actual,
                        out error
                    )
                )
                {
                    Host.RecordPass(
                        testId,
                        expected,
                        "host-arm-participant-drift",
                        expected.ExpectedString,
                        actual
                    );
                }
                else
                {
                    // The failure record keeps the "armed" expectation and shows whatever actual
                    // value the arm call produced.
                    Host.RecordFailure(
                        testId,
                        expected,
                        "host-arm-participant-drift",
                        expected.ExpectedString,
                        actual,
                        error
                    );
                }

                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Counts participant-retry log markers on the host or the client. TargetId goes into the
        /// packet unchanged, not the settlement id. Only the sign of ExpectedCount matters: any
        /// positive value means at least one, and zero or less means none.
        /// </summary>
        private sealed class ParticipantRetryLogCheck
        {
            public string Prefix;
            public string Suffix;
            public HostTestBehavior Host;
            public string TargetId;
            public int ExpectedCount;
            public bool IsClient;

            public ParticipantRetryLogCheck()
            {
            }

            /// <summary>
            /// Example: Prefix "Soak" and Suffix "RetryLogged" give the test id "Soak_RetryLogged".
            /// The side is not part of this id, unlike in the log-marker steps.
            /// </summary>
            internal void CheckParticipantRetryMarker()
            {
                string testId = Prefix + "_" + Suffix;
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(
                        testId,
                        "no cached siege fixture for participant-retry log marker check"
                    );
                    Host.RunNextStep();
                    return;
                }

                // Example: ExpectedCount 3 picks the "_at_least" key with ExpectedInt 1, not 3.
                // ExpectedCount 0 picks the exact-count key with ExpectedInt 0. The marker is
                // built from the same Prefix, side and settlement id that ClientLogMarker uses,
                // which ties this count to that step's marker.
                TestCommandPacket packet = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = TargetId,
                    Key = ExpectedCount > 0
                        ? "bt_log_marker_count_after_at_least"
                        : "bt_log_marker_count_after",
                    AuxValue = BuildMergedAttackerPassiveWaitMarker(
                        Prefix,
                        IsClient,
                        target.SettlementId
                    ),
                    ExpectedInt = ExpectedCount > 0 ? 1 : 0,
                    TimeoutSeconds = 8f,
                };
                // The client path hands off to a remote observation and leaves _total untouched in
                // this method. Only the host path increments it before starting a host
                // observation.
                if (IsClient)
                {
                    Host.StartRemoteObservation(
                        testId,
                        packet,
                        "checking client participant-retry log markers after forced drift at "
                            + target.SettlementId
                    );
                    return;
                }

                Host._total++;
                Host.StartHostObservation(testId, packet);
            }
        }

        /// <summary>
        /// Ends the passive-wait fixture and clears the shared state that the other steps read.
        /// </summary>
        private sealed class PassiveWaitCleanup
        {
            public string Prefix;
            public HostTestBehavior Host;

            public PassiveWaitCleanup()
            {
            }

            /// <summary>
            /// Skips when there is no cached fixture or its settlement no longer resolves.
            /// Otherwise it force-ends the siege for the main party, clears the shared state, and
            /// verifies on the host that the main party's map-event value is back to 0.
            /// </summary>
            internal void Cleanup()
            {
                string testId = Prefix + "_Cleanup";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                Settlement settlement = target == null ? null : Settlement.Find(target.SettlementId);
                if (target == null || settlement == null)
                {
                    Host.RecordSkip(testId, "no passive wait fixture to clean up");
                    Host.RunNextStep();
                    return;
                }

                // The settlement was looked up before the cache is cleared. Clearing afterwards
                // means any step queued after cleanup sees a null fixture and skips instead of
                // acting on the ended siege.
                HostTestBehavior.ForceEndSiegeForTest(settlement, MobileParty.MainParty, testId);
                Host._cachedSiegeSmokeTarget = null;
                Host._mergedAttackerPassiveWaitDefenderBaseline = "";
                // RunHostLocal takes over the recording and the sequencing, so no RunNextStep
                // follows here.
                Host.RunHostLocal(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_map_event",
                        ExpectedInt = 0,
                    },
                    "host-cleanup"
                );
            }
        }

        /// <summary>
        /// A generic host observation against the cached siege, configured by fields so that one
        /// class serves many checks.
        /// </summary>
        private sealed class CachedSiegeHostObservation
        {
            public HostTestBehavior Host;
            public string TestId;
            public TestTargetKind TargetKind;
            public string Key;
            public bool UseSettlementTarget;
            public string FallbackExpected;
            public int ExpectedInt;
            public float TimeoutSeconds;

            public CachedSiegeHostObservation()
            {
            }

            /// <summary>
            /// Builds the packet from the cached fixture. For GhostParty targets TargetId is "",
            /// and for any other kind it is the settlement id. ExpectedString is the settlement id
            /// when UseSettlementTarget is set, otherwise FallbackExpected. Example: kind
            /// GhostParty with UseSettlementTarget true sends TargetId "" and expects the
            /// settlement id.
            /// </summary>
            internal void ObserveCachedSiege()
            {
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(TestId, "no cached siege fixture");
                    Host.RunNextStep();
                    return;
                }

                // Counted before the observation starts. A skipped step returns before this and
                // adds nothing to _total.
                Host._total++;
                Host.StartHostObservation(
                    TestId,
                    new TestCommandPacket
                    {
                        TestId = TestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TargetKind,
                        TargetId = TargetKind == TestTargetKind.GhostParty ? "" : target.SettlementId,
                        Key = Key,
                        ExpectedString = UseSettlementTarget ? target.SettlementId : FallbackExpected,
                        ExpectedInt = ExpectedInt,
                        TimeoutSeconds = TimeoutSeconds,
                    }
                );
            }
        }

        /// <summary>
        /// The remote counterpart of CachedSiegeHostObservation, with the same TargetId and
        /// ExpectedString rules. Description is sent as the observation text with " at
        /// &lt;settlement id&gt;" appended.
        /// </summary>
        private sealed class CachedSiegeRemoteObservation
        {
            public HostTestBehavior Host;
            public string TestId;
            public TestTargetKind TargetKind;
            public string Key;
            public bool UseSettlementTarget;
            public string FallbackExpected;
            public int ExpectedInt;
            public float TimeoutSeconds;
            public string Description;

            public CachedSiegeRemoteObservation()
            {
            }

            /// <summary>
            /// Unlike the host variant, this method leaves _total unchanged before starting the
            /// remote observation.
            /// </summary>
            internal void ObserveCachedSiegeRemote()
            {
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(TestId, "no cached siege fixture");
                    Host.RunNextStep();
                    return;
                }

                Host.StartRemoteObservation(
                    TestId,
                    new TestCommandPacket
                    {
                        TestId = TestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TargetKind,
                        TargetId = TargetKind == TestTargetKind.GhostParty ? "" : target.SettlementId,
                        Key = Key,
                        ExpectedString = UseSettlementTarget ? target.SettlementId : FallbackExpected,
                        ExpectedInt = ExpectedInt,
                        TimeoutSeconds = TimeoutSeconds,
                    },
                    Description + " at " + target.SettlementId
                );
            }
        }

        /// <summary>
        /// Writes the merged-attacker passive-wait log marker that the later count steps measure
        /// from. IsClient selects whether the host writes it locally or the client is asked to
        /// write it.
        /// </summary>
        private sealed class ClientLogMarker
        {
            public string Prefix;
            public bool IsClient;
            public HostTestBehavior Host;

            public ClientLogMarker()
            {
            }

            /// <summary>
            /// Example: Prefix "P" with IsClient false gives "P_Host_LogMarker", and with IsClient
            /// true gives "P_Client_LogMarker".
            /// </summary>
            internal void MarkClientLog()
            {
                string testId =
                    Prefix + (IsClient ? "_Client" : "_Host") + "_LogMarker";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached siege fixture for log marker");
                    Host.RunNextStep();
                    return;
                }

                // The marker depends on Prefix, side and settlement id. BadLogMarkerCheck and
                // ParticipantRetryLogCheck rebuild it from the same inputs.
                string marker = BuildMergedAttackerPassiveWaitMarker(
                    Prefix,
                    IsClient,
                    target.SettlementId
                );
                // The host path is synchronous, so it records the result and advances the sequence
                // itself.
                if (!IsClient)
                {
                    Host._total++;
                    TestCommandPacket expectedMarker = new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "write_bt_log_marker",
                        ExpectedString = "marked",
                    };
                    // The write passes only when RawValue is exactly "marked" under an ordinal,
                    // case-sensitive comparison. On pass the recorded actual is the marker text.
                    // On failure it is the status's ObservedValue and FailureReason.
                    OperationStatus marked = BattleJoinStateFixture.WriteLogMarker(marker);
                    if (string.Equals(marked.RawValue, "marked", StringComparison.Ordinal))
                    {
                        Host.RecordPass(
                            testId,
                            expectedMarker,
                            "host-log-marker",
                            "marked",
                            marker
                        );
                    }
                    else
                    {
                        Host.RecordFailure(
                            testId,
                            expectedMarker,
                            "host-log-marker",
                            "marked",
                            marked.ObservedValue,
                            marked.FailureReason
                        );
                    }

                    Host.RunNextStep();
                    return;
                }

                // The client path sends a MutateAndPush that carries the marker in AuxValue, so
                // the client writes the same text. It expects "marked" within 8 seconds, and the
                // remote observation drives the sequence from here.
                Host.StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "write_bt_log_marker",
                        AuxValue = marker,
                        ExpectedString = "marked",
                        TimeoutSeconds = 8f,
                    },
                    "marking client log before passive wait at " + target.SettlementId
                );
            }
        }

        /// <summary>
        /// Checks that no known-bad siege or kingdom log lines appear after the passive-wait
        /// marker, on the host or the client.
        /// </summary>
        private sealed class BadLogMarkerCheck
        {
            public string Prefix;
            public bool IsClient;
            public string Suffix;
            public HostTestBehavior Host;

            public BadLogMarkerCheck()
            {
            }

            /// <summary>
            /// Example: Prefix "P", IsClient true and Suffix "NoBadMarkers" give
            /// "P_Client_NoBadMarkers".
            /// </summary>
            internal void CheckBadLogMarkers()
            {
                string testId =
                    Prefix
                    + (IsClient ? "_Client" : "_Host")
                    + "_"
                    + Suffix;
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached siege fixture for log marker check");
                    Host.RunNextStep();
                    return;
                }

                string marker = BuildMergedAttackerPassiveWaitMarker(
                    Prefix,
                    IsClient,
                    target.SettlementId
                );
                // TargetId carries the MergedAttackerPassiveWaitBadLogMarkers constant instead of
                // a settlement id, and AuxValue carries the marker. ExpectedInt 0 means the count
                // must be zero for the check to pass.
                TestCommandPacket packet = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = MergedAttackerPassiveWaitBadLogMarkers,
                    Key = "bt_log_marker_count_after",
                    AuxValue = marker,
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f,
                };
                // The client check is remote and leaves _total alone here. The host check
                // increments _total and runs locally.
                if (IsClient)
                {
                    Host.StartRemoteObservation(
                        testId,
                        packet,
                        "checking client bad siege/kingdom log markers after passive wait at "
                            + target.SettlementId
                    );
                    return;
                }

                Host._total++;
                Host.StartHostObservation(testId, packet);
            }
        }

        /// <summary>
        /// A gate step: when no test has failed it simply advances. After any failure it drops the
        /// remaining queued steps and runs cleanup instead.
        /// </summary>
        private sealed class CleanupOnFailure
        {
            public HostTestBehavior Host;
            public string Prefix;

            public CleanupOnFailure()
            {
            }

            internal void RunCleanupIfFailed()
            {
                if (Host._failed == 0)
                {
                    Host.RunNextStep();
                    return;
                }

                // The queue is cleared before cleanup is queued. Reversing the two calls would
                // discard the cleanup steps along with the rest.
                Host._steps.Clear();
                Host.QueueMergedAttackerPassiveWaitCleanup(Prefix);
                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Captures the settlement's defender summary before the passive wait, so DefenderStability
        /// can compare against it afterwards.
        /// </summary>
        private sealed class DefenderBaseline
        {
            public string Prefix;
            public HostTestBehavior Host;

            public DefenderBaseline()
            {
            }

            internal void CaptureDefenderBaseline()
            {
                string testId = Prefix + "_DefenderBaseline";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                Settlement settlement = target == null ? null : Settlement.Find(target.SettlementId);
                if (target == null || settlement == null)
                {
                    Host.RecordSkip(testId, "no siege fixture for defender baseline");
                    Host.RunNextStep();
                    return;
                }

                // Counted only after the fixture check passes, so the skip path adds nothing to
                // _total in this method.
                Host._total++;
                TestCommandPacket expected = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "defender_summary",
                    ExpectedString = "stable-baseline",
                };
                // Stored on Host and overwriting any earlier value. This is the value
                // DefenderStability later compares against.
                Host._mergedAttackerPassiveWaitDefenderBaseline = BuildSettlementDefenderSummary(
                    settlement
                );
                // An empty summary is recorded as a failure. The stored baseline stays "" in that
                // case, and the stability check then compares against "".
                if (
                    !string.IsNullOrEmpty(Host._mergedAttackerPassiveWaitDefenderBaseline)
                )
                {
                    Host.RecordPass(
                        testId,
                        expected,
                        "host-defender-baseline",
                        "stable-baseline",
                        Host._mergedAttackerPassiveWaitDefenderBaseline
                    );
                }
                else
                {
                    Host.RecordFailure(
                        testId,
                        expected,
                        "host-defender-baseline",
                        "non-empty defenders",
                        "",
                        "defender summary empty before passive wait"
                    );
                }

                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Compares the current defender summary with the captured baseline after the passive wait.
        /// </summary>
        private sealed class DefenderStability
        {
            public string Prefix;
            public HostTestBehavior Host;

            public DefenderStability()
            {
            }

            internal void CheckDefendersStable()
            {
                string testId = Prefix + "_DefendersStable";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                Settlement settlement = target == null ? null : Settlement.Find(target.SettlementId);
                if (target == null || settlement == null)
                {
                    Host.RecordSkip(testId, "no siege fixture for defender stability check");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                // The expected string is the stored baseline itself, so the report shows the two
                // summaries side by side.
                TestCommandPacket expected = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "defender_summary",
                    ExpectedString = Host._mergedAttackerPassiveWaitDefenderBaseline,
                };
                string summary = BuildSettlementDefenderSummary(settlement);
                // The comparison is exact and ordinal. Example: baseline "" with summary ""
                // passes, while any difference in the summary text, even in letter case, fails.
                if (
                    string.Equals(
                        summary,
                        Host._mergedAttackerPassiveWaitDefenderBaseline,
                        StringComparison.Ordinal
                    )
                )
                {
                    Host.RecordPass(
                        testId,
                        expected,
                        "host-defender-stability",
                        expected.ExpectedString,
                        summary
                    );
                }
                else
                {
                    Host.RecordFailure(
                        testId,
                        expected,
                        "host-defender-stability",
                        expected.ExpectedString,
                        summary,
                        "defender party summary changed during passive wait"
                    );
                }

                Host.RunNextStep();
            }
        }

        /// <summary>
        /// Writes the save-health log marker on the host or asks the client to write it. This step
        /// needs no siege fixture, so it never skips.
        /// </summary>
        private sealed class SaveHealthLogMarker
        {
            public string Prefix;
            public bool IsClient;
            public HostTestBehavior Host;

            public SaveHealthLogMarker()
            {
            }

            internal void MarkSaveHealthLog()
            {
                string testId =
                    Prefix + (IsClient ? "_Client" : "_Host") + "_LogMarker";
                // The marker depends only on Prefix and side. SaveHealthLogCheckSteps rebuilds it
                // from the same two values.
                string marker = BuildSaveHealthMarker(Prefix, IsClient);
                if (!IsClient)
                {
                    Host._total++;
                    TestCommandPacket expectedMarker = new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "write_bt_log_marker",
                        ExpectedString = "marked",
                    };
                    // The same rule as the siege marker applies: the write passes only on an exact
                    // ordinal "marked", and a failure reports ObservedValue and FailureReason.
                    OperationStatus marked = BattleJoinStateFixture.WriteLogMarker(marker);
                    if (string.Equals(marked.RawValue, "marked", StringComparison.Ordinal))
                    {
                        Host.RecordPass(
                            testId,
                            expectedMarker,
                            "host-log-marker",
                            "marked",
                            marker
                        );
                    }
                    else
                    {
                        Host.RecordFailure(
                            testId,
                            expectedMarker,
                            "host-log-marker",
                            "marked",
                            marked.ObservedValue,
                            marked.FailureReason
                        );
                    }

                    Host.RunNextStep();
                    return;
                }

                // The client is asked to write the same marker via MutateAndPush and must answer
                // "marked" within 8 seconds.
                Host.StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "write_bt_log_marker",
                        AuxValue = marker,
                        ExpectedString = "marked",
                        TimeoutSeconds = 8f,
                    },
                    "marking client log before save-health resync"
                );
            }
        }

        /// <summary>
        /// Counts save-health log markers without reading the siege cache, so this step never
        /// records a skip. The ExpectedCount sign rule is the same as in ParticipantRetryLogCheck.
        /// </summary>
        private sealed class SaveHealthLogCheckSteps
        {
            public string Prefix;
            public string Suffix;
            public string TargetId;
            public int ExpectedCount;
            public bool IsClient;
            public HostTestBehavior Host;

            public SaveHealthLogCheckSteps()
            {
            }

            /// <summary>
            /// Example: Prefix "S", Suffix "AfterResync" and ExpectedCount 0 observe
            /// "S_AfterResync" with the exact-count key and ExpectedInt 0. ExpectedCount 2 switches
            /// to the "_at_least" key with ExpectedInt 1.
            /// </summary>
            internal void CheckSaveHealthMarker()
            {
                string testId = Prefix + "_" + Suffix;
                TestCommandPacket packet = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = TargetId,
                    Key = ExpectedCount > 0
                        ? "bt_log_marker_count_after_at_least"
                        : "bt_log_marker_count_after",
                    AuxValue = BuildSaveHealthMarker(Prefix, IsClient),
                    ExpectedInt = ExpectedCount > 0 ? 1 : 0,
                    TimeoutSeconds = 8f,
                };
                if (IsClient)
                {
                    Host.StartRemoteObservation(
                        testId,
                        packet,
                        "checking client save-health log marker " + Suffix
                    );
                    return;
                }

                Host._total++;
                Host.StartHostObservation(testId, packet);
            }
        }

        /// <summary>
        /// A host-only marker step for the AI-led merged-attacker wait. It has no client branch.
        /// </summary>
        private sealed class AiLedLogMarker
        {
            public string Prefix;
            public HostTestBehavior Host;

            public AiLedLogMarker()
            {
            }

            internal void WriteAiLedLogMarker()
            {
                string testId = Prefix + "_Host_LogMarker";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached AI-led siege fixture for log marker");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                TestCommandPacket expectedMarker = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "write_bt_log_marker",
                    ExpectedString = "marked",
                };
                // This marker takes Prefix and settlement id but no side. The two AI-led check
                // steps rebuild it from the same inputs.
                string marker = BuildHostAiLedMergedAttackerWaitMarker(
                    Prefix,
                    target.SettlementId
                );
                // Passes only on an exact ordinal "marked". The host writes directly and then
                // advances itself.
                OperationStatus marked = BattleJoinStateFixture.WriteLogMarker(marker);
                if (string.Equals(marked.RawValue, "marked", StringComparison.Ordinal))
                {
                    Host.RecordPass(
                        testId,
                        expectedMarker,
                        "host-log-marker",
                        "marked",
                        marker
                    );
                }
                else
                {
                    Host.RecordFailure(
                        testId,
                        expectedMarker,
                        "host-log-marker",
                        "marked",
                        marked.ObservedValue,
                        marked.FailureReason
                    );
                }

                Host.RunNextStep();
            }
        }

        /// <summary>
        /// A host-only check that no bad AI-led wait-menu lines appear after the AI-led marker.
        /// </summary>
        private sealed class AiLedBadMarkerCheck
        {
            public string Prefix;
            public HostTestBehavior Host;

            public AiLedBadMarkerCheck()
            {
            }

            internal void CheckAiLedBadMarkers()
            {
                string testId = Prefix + "_Host_NoBadAiLedWaitMenuMarkers";
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached AI-led siege fixture for log marker check");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                // TargetId carries the HostAiLedMergedAttackerWaitBadLogMarkers constant, and
                // ExpectedInt 0 requires a count of zero within 8 seconds.
                Host.StartHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = HostAiLedMergedAttackerWaitBadLogMarkers,
                        Key = "bt_log_marker_count_after",
                        AuxValue = BuildHostAiLedMergedAttackerWaitMarker(
                            Prefix,
                            target.SettlementId
                        ),
                        ExpectedInt = 0,
                        TimeoutSeconds = 8f,
                    }
                );
            }
        }

        /// <summary>
        /// A configurable host count after the AI-led marker. Unlike the fixed 8 seconds in the
        /// other marker checks, TimeoutSeconds is taken from the field.
        /// </summary>
        private sealed class AiLedMarkerObservation
        {
            public string Prefix;
            public string Suffix;
            public HostTestBehavior Host;
            public string TargetId;
            public int ExpectedCount;
            public float TimeoutSeconds;

            public AiLedMarkerObservation()
            {
            }

            /// <summary>
            /// Example: Prefix "A" and Suffix "Resumed" give "A_Host_Resumed". A positive
            /// ExpectedCount selects the "_at_least" key with ExpectedInt 1.
            /// </summary>
            internal void CheckAiLedMarkerObservation()
            {
                string testId = Prefix + "_Host_" + Suffix;
                SiegeSmokeTarget target = Host._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Host.RecordSkip(testId, "no cached AI-led siege fixture for log marker check");
                    Host.RunNextStep();
                    return;
                }

                Host._total++;
                Host.StartHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = TargetId,
                        Key = ExpectedCount > 0
                            ? "bt_log_marker_count_after_at_least"
                            : "bt_log_marker_count_after",
                        AuxValue = BuildHostAiLedMergedAttackerWaitMarker(
                            Prefix,
                            target.SettlementId
                        ),
                        ExpectedInt = ExpectedCount > 0 ? 1 : 0,
                        TimeoutSeconds = TimeoutSeconds,
                    }
                );
            }
        }

        private sealed partial class HostAttackerSiegeScenario
        {
            public string Prefix;
            /// <summary>
            /// Behavior plays the role that Host plays in the other step classes: the runner whose
            /// queue, counters and cached fixture these steps use.
            /// </summary>
            public HostTestBehavior Behavior;
            public string PhaseName;
            public BattleSideEnum BattleSide;
            public bool AttackerWins;

            public HostAttackerSiegeScenario()
            {
            }

            /// <summary>
            /// Follows the same flow as RunMirrorStart but starts an ordinary attacker siege with
            /// AttackerRole.HostPlayer and labels failures "host-attacker". It does not reset the
            /// defender baseline.
            /// </summary>
            internal void RunHostAttackerScenario()
            {
                string testId = Prefix + "_HostAttacker_ClientMirrorStart";
                SiegeSmokeTarget target = Behavior.GetSiegeStateSmokeTarget("");
                Settlement settlement;
                string error;
                MobileParty party;
                if (
                    target == null
                    || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(
                        target,
                        out settlement,
                        out party
                    )
                )
                {
                    Behavior.RecordSkip(testId, "no clean fortification fixture found");
                    Behavior.RunNextStep();
                    return;
                }

                // The label is the owning clan's StringId, or "" when the settlement has no owner
                // clan.
                target.Label = settlement.OwnerClan?.StringId ?? "";
                if (
                    !HostTestBehavior.TryStartHostPlayerAttackerSiegeForTest(
                        settlement,
                        testId,
                        out error,
                        AttackerRole.HostPlayer
                    )
                )
                {
                    TestCommandPacket expected = new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_siege_settlement_id",
                        ExpectedString = settlement.StringId,
                    };
                    // The actual value is the main party's besieged settlement id, or "" at any
                    // null in the chain.
                    Behavior.RecordFailure(
                        testId,
                        expected,
                        "host-attacker",
                        settlement.StringId,
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        error
                    );
                    Behavior.RunNextStep();
                    return;
                }

                // On success the client must report siege_active 1 for this settlement within 15
                // seconds. The remote observation continues the sequence.
                Behavior.StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f,
                    },
                    "mirroring host attacker siege at " + settlement.StringId
                );
            }

            /// <summary>
            /// Sends the client a join-as-attacker mutation for the cached siege, then watches on
            /// the host for the ghost party's siege settlement id to match within 15 seconds.
            /// </summary>
            internal void JoinClientToSiege()
            {
                string testId = Prefix + "_ClientAttacker_GhostJoinsHostCamp";
                SiegeSmokeTarget target = Behavior._cachedSiegeSmokeTarget;
                // The step skips when there is no cached fixture or when its settlement id no
                // longer resolves.
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    Behavior.RecordSkip(testId, "no siege fixture from mirror-ready step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartClientMutationHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "join_siege_as_attacker",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 8f,
                    },
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 15f,
                    },
                    "client joining host attacker siege at " + target.SettlementId
                );
            }

            /// <summary>
            /// Sends the merged ghost click directly and records the result synchronously. Unlike
            /// RequestMergedAttacker, it skips before counting when either party is missing.
            /// </summary>
            internal void HandleMergedRequest()
            {
                string testId = Prefix + "_MergedAttacker_RequestAccepted";
                SiegeSmokeTarget target = Behavior._cachedSiegeSmokeTarget;
                Settlement settlement;
                MobileParty party;
                if (
                    target == null
                    || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(
                        target,
                        out settlement,
                        out party
                    )
                )
                {
                    Behavior.RecordSkip(testId, "no siege fixture from client join step");
                    Behavior.RunNextStep();
                    return;
                }

                MobileParty ghost = FindTestGhostParty();
                MobileParty mainParty = MobileParty.MainParty;
                // A missing ghost or main party is a skip, so _total is not incremented and the
                // handler is never called.
                if (ghost == null || mainParty == null)
                {
                    Behavior.RecordSkip(testId, "ghost or main party missing");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior._total++;
                TestCommandPacket expected = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                };
                bool handled = false;
                string requestError = "";
                try
                {
                    // A null SiegeSyncBehavior.Instance yields false through ??, which becomes the
                    // generic "not handled" failure.
                    handled =
                        SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(
                            ghost,
                            mainParty
                        ) ?? false;
                }
                catch (Exception ex)
                {
                    // The innermost exception's message replaces the generic reason. handled stays
                    // false, so the step fails.
                    requestError = ex.GetBaseException().Message;
                }

                if (!handled)
                {
                    Behavior.RecordFailure(
                        testId,
                        expected,
                        "host-merge-request",
                        expected.ExpectedString,
                        "",
                        string.IsNullOrEmpty(requestError)
                            ? "merged siege ghost-click request was not handled"
                            : requestError
                    );
                    Behavior.RunNextStep();
                    return;
                }

                // The pass record writes "handled" for both expected and actual, as in the
                // ghost-click step.
                Behavior.RecordPass(testId, expected, "host-merge-request", "handled", "handled");
                Behavior.RunNextStep();
            }

            /// <summary>
            /// Checks on the host that the merged siege mode for the cached settlement reaches
            /// Attacker within 20 seconds.
            /// </summary>
            internal void ObserveHostMergedActive()
            {
                string originalTestId = Prefix + "_HostMergedAttacker_Active";
                SiegeSmokeTarget target = Behavior._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Behavior.RecordSkip(originalTestId, "no siege fixture from merge request step");
                    Behavior.RunNextStep();
                    return;
                }

                // Counted before the host observation. The remote sibling step below does not
                // count here.
                Behavior._total++;
                Behavior.StartHostObservation(
                    originalTestId,
                    new TestCommandPacket
                    {
                        TestId = originalTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "host_merged_siege_active_mode",
                        ExpectedString = MergedSiegeMode.Attacker.ToString(),
                        TimeoutSeconds = 20f,
                    }
                );
            }

            /// <summary>
            /// Asks the client to report its merged-siege waiting mode as Attacker for the cached
            /// settlement within 20 seconds.
            /// </summary>
            internal void WatchClientMergedWait()
            {
                string testId = Prefix + "_ClientMergedAttacker_Waiting";
                SiegeSmokeTarget target = Behavior._cachedSiegeSmokeTarget;
                if (target == null)
                {
                    Behavior.RecordSkip(testId, "no siege fixture from merge active step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = MergedSiegeMode.Attacker.ToString(),
                        TimeoutSeconds = 20f,
                    },
                    "watching client merged attacker wait at " + target.SettlementId
                );
            }
        }
    }
}
