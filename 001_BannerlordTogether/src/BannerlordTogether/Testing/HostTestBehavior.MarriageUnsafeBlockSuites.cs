/*
 * Builds three marriage smoke suites for a host-and-client campaign test by passing a fixed series
 * of test packets to queue helpers on this partial campaign behavior. Each packet names a campaign
 * key and the value expected under it, as a string (such as an outcome name or message) or as an
 * integer flag or count. Remote steps also carry a test id equal to their step name and a mode,
 * and most steps carry a timeout in seconds. The first two suites drive an unsafe marriage apply
 * that must be reported as Blocked with no native apply. The final-barter and clan-after steps
 * instead expect a Planned completion whose snapshots match on both peers, and every suite ends by
 * checking that no encounter or map event is left active.
 */
using BannerlordTogether.Marriage;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues a client-driven scenario in three phases: a routed native-apply intent that must
        /// be blocked, a direct player apply probe that must also be blocked, and a routed final
        /// barter accept that must complete as Planned. In each phase the host checks are queued
        /// before the matching client checks. The suite closes with no-encounter and no-map-event
        /// checks, first on the host and then on the client.
        /// </summary>
        private void BuildMarriagePlayerUnsafeBlockSmokeSuite()
        {
            // Opening gate: the client's clan_mode must read Separate. It gets 30 seconds, the
            // longest timeout in this suite, while every later step waits 20 seconds or less.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // MutateAndPush step. The client is asked to act on the request key, and the step
            // expects the string requested back within 10 seconds. The reply only shows the
            // request was taken; whether the apply was blocked is read by the observations queued
            // after it.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientRoutesNativeApplyIntent",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientRoutesNativeApplyIntent",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_native_apply_route_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "routing client native marriage apply through BT");

            // First host read after the routed request, so it gets 20 seconds, while the follow-up
            // host checks in this phase get 5. The expected text is the Blocked enum member's name
            // through ToString, so renaming that member changes the string this step compares.
            // Host observation packets set no TestId or Mode, so the step name passed first is
            // their only label.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedRouteBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Blocked.ToString(),
                    TimeoutSeconds = 20f
                });

            // The native-applied flag must read 0. A routed request that is reported as Blocked
            // but still applied native state fails here rather than at the outcome check.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedRouteNoNativeApply",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // Expects the native preflight-evaluated flag to read 1 on the routed path. The final
            // barter phase below expects the same key to read 0, so the two phases are told apart
            // by this flag as well as by outcome.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedRouteSkippedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_preflight_evaluated",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Client counterpart of the host's Blocked check, with its own 20-second wait; it
            // expects the same Blocked string the host step expected.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedRouteBlocked",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedRouteBlocked",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Blocked.ToString(),
                    TimeoutSeconds = 20f
                },
                "checking client observed routed native apply block");

            // Exact-match text of the client message for the routed block. The same sentence is
            // expected again for the client-driven player probe and the host-local probe, so
            // changing the message means editing all three steps.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedRouteMessage",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedRouteMessage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage is blocked because the native apply would touch unsafe campaign state.",
                    TimeoutSeconds = 5f
                },
                "checking routed native apply red-message payload");

            // Second phase: the client requests a player apply probe with the same MutateAndPush
            // pattern, expecting requested within 10 seconds. From here on the last-outcome,
            // blocker and repair keys are read again for this probe.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientRequestsPlayerApplyProbe",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientRequestsPlayerApplyProbe",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_action_player_apply_probe",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting unsafe player marriage apply probe from client");

            // Host must again see Blocked within 20 seconds. The previous phase also expected
            // Blocked under this key, so this check alone cannot tell the two phases apart; the
            // blocker count and the ghost and repair flags queued after it are tied to the probe.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Blocked.ToString(),
                    TimeoutSeconds = 20f
                });

            // The last-blockers key is compared as an integer and must equal exactly 1, so a probe
            // that reports two blockers fails this step just as one that reports none does.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedBlocker",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_blockers",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Repeats the no-native-apply check for the probe phase; the native-applied flag must
            // read 0 again on the host.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedNoNativeApply",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // The preflight must report the proposer as a remote ghost, flag 1. The host-local
            // suite further down checks a player-hero repair flag instead, so this flag marks the
            // client-driven case.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedClientHeroResolvedToGhost",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_preflight_proposer_is_remote_ghost",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // The repair-requires-clan-after flag must be 1 for this ghost proposer; the client
            // checks the same key with the same expected value later in this phase.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedClanAfterRepairRequired",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_clan_after",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // First client read after the probe, so it waits 20 seconds for Blocked; the client
            // checks after it in this phase wait 5 seconds each.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedBlocked",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedBlocked",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Blocked.ToString(),
                    TimeoutSeconds = 20f
                },
                "checking client observed unsafe player marriage block");

            // The last-error key must read 1 on the client, so the block has to be reported as an
            // error that the client side records, not only as an outcome.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedError",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedError",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_error",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking unsafe player marriage block is client-presentable as error");

            // Client must also read 0 for native-applied, so neither peer reports native marriage
            // state from the probe.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedNoNativeApply",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedNoNativeApply",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking unsafe player marriage did not apply native state");

            // Client must report the same clan-after repair flag of 1 that the host reported after
            // resolving the proposer to a remote ghost.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedClanAfterRepairRequired",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedClanAfterRepairRequired",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_clan_after",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking remote-ghost player block reports clan-after repair requirement");

            // Same blocked message as the routed native-apply check, so the direct probe and the
            // routed request must produce identical message text.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedMessage",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedMessage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage is blocked because the native apply would touch unsafe campaign state.",
                    TimeoutSeconds = 5f
                },
                "checking unsafe player marriage red-message payload");

            // Third phase: the client routes a final barter accept. Unlike the two earlier
            // requests, this one is expected to end as a completion with outcome Planned rather
            // than as a block.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientRoutesFinalBarterAccept",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientRoutesFinalBarterAccept",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_final_barter_accept_route_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "routing client final marriage barter accept through BT");

            // The last-context key must read dialog-final-barter-accept within 20 seconds, which
            // ties the outcome and completion checks after it to this accept and not to the probe
            // before it.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterContext",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_context",
                    ExpectedString = "dialog-final-barter-accept",
                    TimeoutSeconds = 20f
                });

            // Outcome must now be Planned, replacing the Blocked value left by the earlier phases;
            // a stale Blocked reading fails here.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterPlanned",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Planned.ToString(),
                    TimeoutSeconds = 5f
                });

            // Preflight-evaluated must read 0 here, against 1 on the routed native-apply path, so
            // the final barter accept reaches completion without the native preflight being run.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterNoPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_preflight_evaluated",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // Native-applied stays 0 even though this phase completes; the completion keys checked
            // next are what record the marriage.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterNoNativeApply",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // Completion-applied must read 1; the next step also requires the completion to match,
            // so an applied but mismatched completion fails at that step.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterCompletion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // The completion-matches flag must be 1 on the host.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterCompletionMatch",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // On the host the native snapshot only has to be present (flag 1); the client step
            // later checks a matches key for the snapshot instead.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterSnapshot",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // The relation snapshot must be present on the host; the client later checks this same
            // present key rather than a match key.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterRelationSnapshot",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_relation_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Clan-after data must be present (flag 1) before the next step checks that the
            // completion's clan-after matches.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterClanAfter",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_clan_after_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Clan-after match flag must be 1 on the host.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterClanAfterMatch",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Known-desync value must read 0; it is compared as an integer, so any nonzero value
            // fails.
            this.QueueHostObservation(
                "MarriagePlayerUnsafe_HostObservedFinalBarterNoKnownDesync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_has_known_desyncs",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // Client checks of the final barter start with the same context string and a 20-second
            // wait; each later client check in this phase waits 5 seconds.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterContext",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterContext",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_context",
                    ExpectedString = "dialog-final-barter-accept",
                    TimeoutSeconds = 20f
                },
                "checking client observed final barter accept context");

            // Client must also read Planned as the last outcome.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterPlanned",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterPlanned",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Planned.ToString(),
                    TimeoutSeconds = 5f
                },
                "checking client observed host-owned final barter completion");

            // Client completion-applied flag must be 1.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterCompletion",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterCompletion",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client mirrored final barter completion");

            // Client completion-matches flag must be 1.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterCompletionMatch",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterCompletionMatch",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client final barter completion matches local state");

            // Here the key is native_snapshot_matches, where the host checked
            // native_snapshot_present; both must read 1.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterSnapshotMatch",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterSnapshotMatch",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_snapshot_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client final barter spouse snapshot matches");

            // Client relation snapshot must be present; no relation match key is checked on either
            // peer.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterRelationSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterRelationSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_relation_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client final barter relation snapshot");

            // Client clan-after match flag must be 1.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterClanAfterMatch",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterClanAfterMatch",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client final barter clan-after snapshot matches");

            // Client known-desync value must read 0, mirroring the host check.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterNoKnownDesync",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterNoKnownDesync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_has_known_desyncs",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client final barter has no known completion desync");

            // The success message differs from the blocked sentence used in the first two phases,
            // so matching it shows the final barter accept was the last action recorded on the
            // client.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientObservedFinalBarterMessage",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientObservedFinalBarterMessage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage accepted by host-owned sync.",
                    TimeoutSeconds = 5f
                },
                "checking final barter accept completion message");

            // End checks queued through QueueHostLocal set no timeout, unlike the observation
            // steps. player_encounter_active must read 0 on the host.
            this.QueueHostLocal(
                "MarriagePlayerUnsafe_NoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            // main_party_map_event must read 0 on the host.
            this.QueueHostLocal(
                "MarriagePlayerUnsafe_NoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });

            // Client counterpart of the host's no-encounter check, with a 5-second timeout.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after unsafe player marriage block");

            // Client counterpart of the host's no-map-event check, also with 5 seconds.
            this.QueueRemoteObservation(
                "MarriagePlayerUnsafe_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePlayerUnsafe_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after unsafe player marriage block");
        }

        /// <summary>
        /// Host-local version of the player apply probe: the host issues the request and reads the
        /// result, so no client step is queued. Every step after the request goes through
        /// QueueHostLocal and sets no timeout.
        /// </summary>
        private void BuildMarriageHostPlayerUnsafeBlockSmokeSuite()
        {
            // Goes through QueueHostMutation and, unlike host checks, sets TestId and Mode like a
            // remote request; it expects requested within 10 seconds.
            this.QueueHostMutation(
                "MarriageHostPlayerUnsafe_HostRequestsPlayerApplyProbe",
                new TestCommandPacket
                {
                    TestId = "MarriageHostPlayerUnsafe_HostRequestsPlayerApplyProbe",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_action_player_apply_probe",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting host-local player marriage apply probe");

            // Blocked must be the last outcome; no timeout is set, where the client-driven suite
            // gave the same key 20 seconds.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Blocked.ToString()
                });

            // Blocker count must equal exactly 1, as in the client-driven probe.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedBlocker",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_blockers",
                    ExpectedInt = 1
                });

            // The last-error key must read 1 on the host.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedError",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_error",
                    ExpectedInt = 1
                });

            // Native-applied must read 0, so the host-local probe leaves no native marriage state.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedNoNativeApply",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0
                });

            // Here the repair-requires-player-hero flag must be 1. The client-driven probe
            // expected the clan-after repair flag and a remote-ghost proposer instead.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedPlayerRepairRequired",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_player_hero",
                    ExpectedInt = 1
                });

            // Same blocked message text as both blocked checks in the client-driven suite.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_HostObservedMessage",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage is blocked because the native apply would touch unsafe campaign state."
                });

            // player_encounter_active must read 0 at the end.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_NoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            // main_party_map_event must read 0 at the end.
            this.QueueHostLocal(
                "MarriageHostPlayerUnsafe_NoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });
        }

        /// <summary>
        /// Client-driven final barter accept that uses the unsafe clan-after request key and must
        /// complete as Planned with a party cleanup step. Host and client checks of the completion
        /// come first. A 30-second delay is then queued, after which the spouse's party and
        /// fugitive flags are read again on both peers before the usual end checks.
        /// </summary>
        private void BuildMarriagePlayerClanAfterUnsafeSmokeSuite()
        {
            // Same clan-mode gate as the first suite: the client must report Separate within 30
            // seconds.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // The request key is the unsafe clan-after variant of the final barter accept, not the
            // plain route intent used in the first suite; it still expects requested within 10
            // seconds.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientRoutesFinalBarterAccept",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientRoutesFinalBarterAccept",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_final_barter_accept_unsafe_clan_after_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "routing unsafe clan-after final marriage barter accept through BT");

            // Host must record Planned within 20 seconds; the host checks after it wait 5 seconds
            // each.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedPlanned",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Planned.ToString(),
                    TimeoutSeconds = 20f
                });

            // Completion-applied must be 1 on the host.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedCompletion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Clan-after match flag must be 1 on the host.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedClanAfterMatch",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Known-desync value must read 0 on the host.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedNoKnownDesync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_has_known_desyncs",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // The requires-party-cleanup flag must be 1, so the completion has to record that a
            // party cleanup is needed for this clan-after case.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedPartyCleanupStep",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_requires_party_cleanup",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Cleanup blocker count must be 0; a cleanup that is required by the step above yet
            // still has blockers fails here.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedNoCleanupBlockers",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_cleanup_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // After cleanup the spouse must have no party, flag 0.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedSpouseNoParty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_has_party",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // The spouse must read as fugitive, flag 1.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostObservedSpouseFugitive",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_is_fugitive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // First client read of this completion, so it waits 20 seconds for Planned.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedPlanned",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedPlanned",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = MarriageOutcome.Planned.ToString(),
                    TimeoutSeconds = 20f
                },
                "checking client observed unsafe clan-after completion");

            // Client completion-applied flag must be 1.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedCompletion",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedCompletion",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client mirrored unsafe clan-after completion");

            // Client clan-after match flag must be 1.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedClanAfterMatch",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedClanAfterMatch",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client applied party cleanup clan-after");

            // Client known-desync value must read 0.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedNoKnownDesync",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedNoKnownDesync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_has_known_desyncs",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no party cleanup desync");

            // Client must also record the party cleanup requirement, flag 1.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedPartyCleanupStep",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedPartyCleanupStep",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_requires_party_cleanup",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client records unsafe clan-after party cleanup requirement");

            // Client cleanup blocker count must be 0.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedNoCleanupBlockers",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedNoCleanupBlockers",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_clan_after_cleanup_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client party cleanup cleared blockers");

            // Client must show the spouse with no party, flag 0.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedSpouseNoParty",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedSpouseNoParty",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_has_party",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client party cleanup removed spouse party binding");

            // Client must show the spouse as fugitive, flag 1.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientObservedSpouseFugitive",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientObservedSpouseFugitive",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_is_fugitive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client party cleanup marked spouse fugitive");

            // Waits 30 seconds after the cleanup checks, then reads the spouse's party and
            // fugitive flags again. A spouse that regains a party or stops being fugitive within
            // that window fails the delayed checks even though the earlier checks passed.
            this.QueueDelay("MarriageClanAfterUnsafe_PostCleanupObservation", 30f);

            // Delayed host check: spouse must still have no party.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostDelayedSpouseNoParty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_has_party",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });

            // Delayed host check: spouse must still be fugitive.
            this.QueueHostObservation(
                "MarriageClanAfterUnsafe_HostDelayedSpouseFugitive",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_is_fugitive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // Delayed client check: spouse must still have no party.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientDelayedSpouseNoParty",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientDelayedSpouseNoParty",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_has_party",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking delayed client party cleanup spouse party binding");

            // Delayed client check: spouse must still be fugitive.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientDelayedSpouseFugitive",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientDelayedSpouseFugitive",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_completion_spouse_is_fugitive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking delayed client party cleanup spouse fugitive state");

            // Host end check, no timeout: player_encounter_active must read 0.
            this.QueueHostLocal(
                "MarriageClanAfterUnsafe_NoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });

            // Host end check, no timeout: main_party_map_event must read 0.
            this.QueueHostLocal(
                "MarriageClanAfterUnsafe_NoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });

            // Client end check with 5 seconds: no active encounter after the clan-after
            // completion.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after unsafe clan-after completion");

            // Client end check with 5 seconds: no map event after the clan-after completion.
            this.QueueRemoteObservation(
                "MarriageClanAfterUnsafe_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageClanAfterUnsafe_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after unsafe clan-after completion");
        }
    }
}
