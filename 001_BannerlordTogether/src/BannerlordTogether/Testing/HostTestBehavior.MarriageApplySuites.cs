/*
 * Builds two end-to-end campaign smoke suites for marriage handling, each as a fixed sequence of
 * steps queued on this behavior. Both suites wait for the client to report a "Separate" clan mode,
 * have the client push a request, check the resulting campaign keys on the host and then the same
 * keys on the client, and finish by checking that neither side is in an encounter or map event.
 * Each step is data only: a TestCommandPacket that names a campaign key and an expected int or
 * string, handed to QueueRemoteObservation, QueueHostObservation, QueueHostLocal or QueueDelay.
 * The apply suite expects a successful native apply with every listed repair step required and
 * completed, and the other suite expects the request to be blocked with nothing applied.
 */
namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : TaleWorlds.CampaignSystem.CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the success-path suite. Each call appends one step, so the calls below give the
        /// order in which steps are queued. Host checks of the result are queued before the
        /// matching client checks. The client checks repeat the host keys with the same expected
        /// values, so a disagreement between the two sides fails in the client half. If an expected
        /// value changes on one side, change it on the other as well.
        /// </summary>
        private void BuildMarriageNativeApplyProbeSmokeSuite()
        {
            // Gate step: the client must report clan_mode "Separate" before the request is pushed.
            // Its 30-second timeout is the longest in the suite. Each remote packet repeats its
            // step name as TestId, and the two strings are identical throughout this file.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // This is the only step in the suite that uses MutateAndPush mode. The client acts on
            // request_marriage_action_apply_probe and must report "requested" within 10 seconds.
            // Every later check reads state produced by this request, so it must stay ahead of
            // them in the queue.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientRequestsApplyProbe",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientRequestsApplyProbe",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_action_apply_probe",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting host native marriage apply probe from client");

            // First host check after the request. Its 20-second timeout covers the wait for the
            // apply result to reach the host, while the host checks after it allow 5 seconds each.
            // Unlike the remote packets, host packets set neither TestId nor Mode.
            this.QueueHostObservation("MarriageNativeApply_HostObservedAppliedResult", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            });
            // The context must equal "e2e-native-apply-probe" exactly. The client half compares
            // the same literal later, so the two must change together.
            this.QueueHostObservation("MarriageNativeApply_HostObservedResultContext", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_context",
                ExpectedString = "e2e-native-apply-probe",
                TimeoutSeconds = 5f
            });
            // Repair-ready must read 1 here, and the blocker count below must read 0. Both
            // describe the same result, so a single blocker fails both checks.
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairReady", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_ready",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The blocker count is compared as an exact int against 0, so any positive count
            // fails.
            this.QueueHostObservation("MarriageNativeApply_HostObservedNoRepairBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Each of the five requires_* keys below (spouse, clan-after, relation, courtship
            // cleanup, mirror snapshot) expects 1, so the probe must mark every one of these
            // repair steps as required. A new requirement key needs both a host check and a client
            // check in matching positions.
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairRequiresSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_spouse",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairRequiresClanAfter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_clan_after",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairRequiresRelation", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_relation",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairRequiresCourtshipCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_courtship_cleanup",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairRequiresMirrorSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_mirror_snapshot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The completed-steps count is compared with the exact integer 143. The client half
            // checks it again with the same literal, so any change in how the count is produced
            // must update both values. The five completed_* flags after it are then checked one by
            // one.
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedSteps", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_steps",
                ExpectedInt = 143,
                TimeoutSeconds = 5f
            });
            // The completed flags mirror the requires_* flags above for relation, spouse,
            // clan-after, courtship cleanup and mirror snapshot, each expected at 1. A step that
            // was required but not completed fails here rather than in the requirement checks.
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedRelation", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_relation",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_spouse",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedClanAfter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_clan_after",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedCourtshipCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_courtship_cleanup",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedRepairCompletedMirrorSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_completed_mirror_snapshot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // From here the host checks move from repair bookkeeping to the native state itself:
            // the state is applied, a snapshot is stored, and the snapshot matches the result.
            this.QueueHostObservation("MarriageNativeApply_HostObservedNativeState", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Presence and match are separate checks, each expecting 1, so a missing snapshot and
            // a mismatched snapshot show up as different failing steps.
            this.QueueHostObservation("MarriageNativeApply_HostObservedSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_snapshot_present",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedSnapshotMatch", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_snapshot_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Romance checks: a romance snapshot must exist, its level must equal exactly 7, and
            // the romance state must match the marriage. The level is compared as an exact int, so
            // any other value fails.
            this.QueueHostObservation("MarriageNativeApply_HostObservedNativeRomanceSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_romance_snapshot_present",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedNativeRomanceLevel", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_romance_level",
                ExpectedInt = 7,
                TimeoutSeconds = 5f
            });
            this.QueueHostObservation("MarriageNativeApply_HostObservedNativeRomanceMarriage", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_romance_marriage_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // This is the last host check, and it requires the relation snapshot to be present.
            // The checks queued after it are all on the client.
            this.QueueHostObservation("MarriageNativeApply_HostObservedNativeRelationSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_relation_snapshot_present",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // The client half begins with the same 20-second window as the first host check,
            // leaving time for the host's result to reach the client. The descriptive string on
            // each remote step only labels that step.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedAppliedResult",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedAppliedResult",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking client received host native apply result");
            // Same context literal as in the host check. The label calls it the authoritative
            // marriage context, so the client value must equal the one the host recorded.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedResultContext",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedResultContext",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_context",
                    ExpectedString = "e2e-native-apply-probe",
                    TimeoutSeconds = 5f
                },
                "checking client received authoritative marriage context");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairReady",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairReady",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_ready",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received repair-ready native apply result");
            // Expected 0, matching the host blocker count. Apart from this pair, the only zero
            // expectations in the apply suite are the final encounter and map-event checks.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNoRepairBlockers",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNoRepairBlockers",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client received native apply repair blocker count");
            // The five client requires_* checks repeat the host ones in the same order, each with
            // the same expected value of 1.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairRequiresSpouse",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairRequiresSpouse",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_spouse",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received reciprocal-spouse repair requirement");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairRequiresClanAfter",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairRequiresClanAfter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_clan_after",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received clan-after repair requirement");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairRequiresRelation",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairRequiresRelation",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_relation",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received relation-change repair requirement");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairRequiresCourtshipCleanup",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairRequiresCourtshipCleanup",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_courtship_cleanup",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received courtship cleanup repair requirement");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairRequiresMirrorSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairRequiresMirrorSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_mirror_snapshot",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client received mirror snapshot repair requirement");
            // The client completed-steps count must also equal exactly 143. This literal
            // duplicates the host check, and the two must stay equal.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedSteps",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedSteps",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_steps",
                    ExpectedInt = 143,
                    TimeoutSeconds = 5f
                },
                "checking client received completed native repair steps");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedRelation",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedRelation",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_relation",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client completed relation-change repair step");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedSpouse",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedSpouse",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_spouse",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client completed reciprocal spouse repair step");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedClanAfter",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedClanAfter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_clan_after",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client completed clan-after repair step");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedCourtshipCleanup",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedCourtshipCleanup",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_courtship_cleanup",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client completed courtship cleanup repair step");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedRepairCompletedMirrorSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedRepairCompletedMirrorSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_completed_mirror_snapshot",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client completed mirror snapshot repair step");
            // The client checks for native state, snapshot and snapshot match mirror the host
            // ones. Their labels describe them as the client's mirrored copy of the host state.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNativeState",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNativeState",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_state_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client mirrored native marriage state");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client stored native marriage state snapshot");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedSnapshotMatch",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedSnapshotMatch",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_snapshot_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client native marriage state snapshot matches result");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNativeRomanceSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNativeRomanceSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_romance_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client native marriage romance snapshot");
            // The client romance level must equal 7, the same exact value checked on the host.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNativeRomanceLevel",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNativeRomanceLevel",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_romance_level",
                    ExpectedInt = 7,
                    TimeoutSeconds = 5f
                },
                "checking client native marriage romance level");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNativeRomanceMarriage",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNativeRomanceMarriage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_romance_marriage_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client native marriage romance state matches marriage");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedNativeRelationSnapshot",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedNativeRelationSnapshot",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_relation_snapshot_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client native marriage relation snapshot");
            // This is the only check in the apply suite on the message text. The client must hold
            // this exact string, including the prefix and the final period, so any change to the
            // wording breaks the step.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientObservedMessage",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientObservedMessage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage request applied by host native probe.",
                    TimeoutSeconds = 5f
                },
                "checking client marriage apply probe message");

            // A 12-second pause follows the last observation, so the end checks sample the
            // campaign some time after the apply rather than right after the last key appeared.
            this.QueueDelay("MarriageNativeApply_PostApplyObservation", 12f);
            // End check on the host through QueueHostLocal. No TimeoutSeconds is set, so whatever
            // default the packet carries applies. player_encounter_active must be 0.
            this.QueueHostLocal("MarriageNativeApply_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            // main_party_map_event must read 0 on the host, so the main party has to finish
            // outside any map event.
            this.QueueHostLocal("MarriageNativeApply_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // The same two end checks on the client, each with a 5-second window. Together with
            // the host pair, they require both sides to end with no encounter and no map event.
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after native marriage apply probe");
            this.QueueRemoteObservation(
                "MarriageNativeApply_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeApply_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after native marriage apply probe");
        }

        /// <summary>
        /// Queues the blocked-path suite, which has the same shape as the apply suite: mode gate,
        /// client request, host checks, client checks, end checks. It uses a different request key
        /// and expects a Blocked outcome, a blocker count of 1 and no native apply. Unlike the
        /// apply suite, it has no delay before the end checks.
        /// </summary>
        private void BuildMarriageNativeUnsafeBlockSmokeSuite()
        {
            // Same gate as in the apply suite: the client clan mode must read "Separate" within 30
            // seconds before the request is pushed.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // MutateAndPush with a different key from the apply suite,
            // request_marriage_action_synthetic_remote_apply_probe. The client must answer
            // "requested" within 10 seconds.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientRequestsSyntheticRemoteApplyProbe",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientRequestsSyntheticRemoteApplyProbe",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_action_synthetic_remote_apply_probe",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting unsafe synthetic remote marriage apply probe from client");

            // The expected outcome is built from MarriageOutcome.Blocked.ToString() rather than a
            // literal, so it follows the enum member's name on both the host and the client. The
            // 20-second timeout covers the wait for the result.
            this.QueueHostObservation("MarriageNativeUnsafe_HostObservedBlocked", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = global::BannerlordTogether.Marriage.MarriageOutcome.Blocked.ToString(),
                TimeoutSeconds = 20f
            });
            // marriage_action_last_blockers must equal exactly 1. This key differs from the apply
            // suite's native_repair_blockers, which there must be 0.
            this.QueueHostObservation("MarriageNativeUnsafe_HostObservedBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The block must leave native_applied at 0 on the host. The apply suite expects 1 for
            // the same key, so between them the two suites check both values.
            this.QueueHostObservation("MarriageNativeUnsafe_HostObservedNoNativeApply", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Although the request is blocked, the clan-after repair requirement must still read
            // 1, both here and on the client.
            this.QueueHostObservation("MarriageNativeUnsafe_HostObservedClanAfterRepairRequired", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_requires_clan_after",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // The client checks begin with the same Blocked outcome string and the same 20-second
            // window as the host check.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientObservedBlocked",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientObservedBlocked",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_outcome",
                    ExpectedString = global::BannerlordTogether.Marriage.MarriageOutcome.Blocked.ToString(),
                    TimeoutSeconds = 20f
                },
                "checking client observed unsafe marriage block");
            // The client must report marriage_action_last_error as 1. No host check for this key
            // is queued in this suite.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientObservedError",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientObservedError",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_error",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking unsafe marriage block is client-presentable as error");
            // Native apply must also read 0 on the client, matching the host.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientObservedNoNativeApply",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientObservedNoNativeApply",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_applied",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking unsafe marriage did not apply native state");
            // Same value of 1 as the host clan-after check. The label ties it to the synthetic
            // remote request being blocked.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientObservedClanAfterRepairRequired",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientObservedClanAfterRepairRequired",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_native_repair_requires_clan_after",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking synthetic remote block reports clan-after repair requirement");
            // The blocked message must match this exact text. Like the apply suite's message, it
            // is checked only on the client.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientObservedMessage",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientObservedMessage",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "marriage_action_last_message",
                    ExpectedString = "[BT] Marriage is blocked because the native apply would touch unsafe campaign state.",
                    TimeoutSeconds = 5f
                },
                "checking unsafe marriage red-message payload");

            // The end checks follow straight after the last client observation, with no QueueDelay
            // as in the apply suite. As there, the host end checks set no TimeoutSeconds.
            this.QueueHostLocal("MarriageNativeUnsafe_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            this.QueueHostLocal("MarriageNativeUnsafe_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Client end checks with 5-second windows. Both sides must finish with no encounter
            // and no map event after the block.
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after unsafe marriage block");
            this.QueueRemoteObservation(
                "MarriageNativeUnsafe_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageNativeUnsafe_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after unsafe marriage block");
        }
    }
}
