/*
 * Builds two smoke suites as ordered step lists that prove the shared-clan preflight refuses a
 * merge while blocking assets or kingdom ties exist, and that a refused preflight leaves both
 * sides as they were. Both suites follow one shape: check that host and client start in Separate
 * mode with a clean baseline, abort if those checks failed, create fixtures and record companion
 * baselines, set up the blocker, request preflight and assert a Blocked outcome with specific
 * blocker codes, re-check that nothing moved, abort again before cleanup if any assertion failed,
 * then tear the fixtures down. QueueKingdomServiceBlockerCase handles one kingdom role on one
 * side, and QueueKingdomServiceIntAssertion sends each flag check to either the host or the
 * client. Host packets carry no TestId or Mode, while client packets repeat the step name as
 * TestId and set Observe or MutateAndPush.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Proves that a host clan owning one fief with a player-clan governor gets a Blocked
        /// preflight carrying exactly one fief-no-auto-merge code and one
        /// governor-remove-before-merge code, and that the fief and governor are still in place
        /// after the refusal. Step order matters: the governor companion is ensured before the fief
        /// fixture is created with a governor, and the fief is restored before that companion is
        /// removed.
        /// </summary>
        private void BuildSharedClanFiefGovernorAssetBlockersSmokeSuite()
        {
            // The opening mode check allows 30 seconds while almost every later check allows 5,
            // giving the first step room to wait for both sides to reach Separate mode.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // The client copy of the same check uses Observe mode and repeats the step name as
            // TestId; the last argument is the status text shown while the step waits.
            QueueRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefGovernorAssetBlockers_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before fief/governor blocker proof");
            // The key is an at-least check, so ExpectedInt 2 is a lower bound: a clan with three
            // companions passes and one with one companion fails.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostHasTwoCompanions",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                });
            QueueRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientHasTwoCompanions",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefGovernorAssetBlockers_ClientHasTwoCompanions",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                },
                "checking client has the non-empty symmetric asset fixture companions");
            // Starting from zero owned fiefs on both sides means the fief fixture is the only one
            // the collector can see later, which is why the later Fief asset count can expect
            // exactly 1.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostStartsNoOwnedFiefs",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Same zero-fief check on the client, so no client-owned fief can add a second fief
            // blocker to the preflight result.
            QueueRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientStartsNoOwnedFiefs",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefGovernorAssetBlockers_ClientStartsNoOwnedFiefs",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client starts with no owned fiefs before fief/governor blocker proof");
            // First abort gate: if any earlier step failed, the suite stops here, before any
            // fixture is created on top of the wrong mode, existing fiefs or too few companions.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanFiefGovernorAssetBlockers_PrerequisitesClean",
                "fief/governor blocker proof requires Separate mode, no live fiefs, and non-empty companion fixtures");
            // Fixtures are set up in this order: client companion assets captured, then a host
            // caravan and a host war party; the caravan and war party are destroyed near the end,
            // each followed by a client mirror check.
            QueueCaptureExistingClientCompanionAssets("SharedClanFiefGovernorAssetBlockers");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanFiefGovernorAssetBlockers");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanFiefGovernorAssetBlockers");
            // The companion name in AuxValue must match the one used by the removal step near the
            // end, or cleanup would not find the same companion.
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_HostEnsuresGovernorCompanion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = "BT E2E Host Governor",
                    ExpectedString = "ready",
                    TimeoutSeconds = 5f
                },
                "ensuring a free host companion exists for the governor blocker fixture");
            // The baseline is recorded after the governor companion is ensured, so the baseline
            // already includes that companion when the roster integrity checks run.
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before fief/governor blocker proof");
            // MutateAndPush asks the client to record its own baseline; it is the only inline
            // client packet in this suite that uses that mode rather than Observe.
            QueueRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefGovernorAssetBlockers_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before fief/governor blocker proof");
            // These two assertion groups run again under new names after the blocked preflight and
            // after cleanup, so a failure in a later run points at what the preflight or cleanup
            // changed.
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanFiefGovernorAssetBlockers_SeparateBeforeBlock");
            QueueClanRosterIntegrityAssertions(
                "SharedClanFiefGovernorAssetBlockers_RosterBeforeBlock");
            // Creates the blocker itself: one fief with the host player clan as direct owner and a
            // player-clan governor. It allows 10 seconds rather than 5 and must reply created.
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_HostCreatesGovernorFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_create_direct_owner_with_governor",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                },
                "temporarily assigning one fief and a player-clan governor to the host player clan");
            // The next four checks confirm the fixture from separate angles (player ownership,
            // deep cache match, governor presence, player governor assignment), each expecting 1.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostFiefOwnedByPlayer",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_owned_by_player",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Deep cache match is checked again after the blocked preflight, making it the
            // ownership check that is repeated there.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostFiefDeepCacheMatches",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_deep_cache_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Governor presence and player assignment are both checked; a fief with a governor
            // from outside the player clan would pass the first but fail the second.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostGovernorPresent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_governor_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostGovernorPlayerAssignment",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_player_governor_assignment",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The preflight's local asset collector must count exactly one Fief asset; with zero
            // fiefs at the start, a count of 2 could only come from something other than the
            // fixture.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostCollectorOneFiefAsset",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Fief",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Exactly one GovernorAssignment asset must be collected, matching the single governor
            // placed by the fixture.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostCollectorOneGovernorAsset",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "GovernorAssignment",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Preflight is requested only after the collector counts match, so a Blocked outcome
            // can be tied to these two blockers. The requested reply only confirms the request;
            // the outcome is read by the observations that follow, with a 20-second timeout on the
            // first.
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_HostRequestsBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_preflight_local",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting production preflight while symmetric assets plus fief/governor blockers are present");
            // In this suite the outcome, both blocker codes and the presentation flag are all read
            // through QueueHostObservation rather than QueueHostLocal.
            QueueHostObservation(
                "SharedClanFiefGovernorAssetBlockers_HostPreflightBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 20f
                });
            // Each blocker code is counted separately through AuxValue, and each must appear
            // exactly once; a duplicate code would give 2 and fail.
            QueueHostObservation(
                "SharedClanFiefGovernorAssetBlockers_HostPreflightFiefBlocker",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "fief-no-auto-merge",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The governor code must appear alongside the fief code, so a preflight that stops at
            // the first blocker would fail this step.
            QueueHostObservation(
                "SharedClanFiefGovernorAssetBlockers_HostPreflightGovernorBlocker",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "governor-remove-before-merge",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // A primary-enabled value of 0 is expected while the preflight is blocked.
            QueueHostObservation(
                "SharedClanFiefGovernorAssetBlockers_HostPreflightPrimaryDisabled",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_primary_enabled",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // A refused preflight must leave the clan mode unchanged on both host and client.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostStillSeparateAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 5f
                });
            QueueRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientStillSeparateAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefGovernorAssetBlockers_ClientStillSeparateAfterBlockedPreflight",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 5f
                },
                "checking blocked fief/governor preflight leaves client mode unchanged");
            // The symmetric-asset and roster checks repeat here to show the blocked preflight
            // moved no assets and no companions.
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanFiefGovernorAssetBlockers_SeparateAfterBlockedPreflight");
            QueueClanRosterIntegrityAssertions(
                "SharedClanFiefGovernorAssetBlockers_RosterAfterBlockedPreflight");
            // The fief and its governor must survive the refusal unchanged; these repeat the
            // earlier deep-cache, governor-presence and assignment checks under after-preflight
            // names.
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostFiefStillOwnedAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_deep_cache_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostGovernorStillPresentAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_governor_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostGovernorStillPlayerAssignmentAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_player_governor_assignment",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Second abort gate: if any assertion has failed, the suite stops with fixtures still
            // in place instead of running the cleanup below.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanFiefGovernorAssetBlockers_AssertionsCleanBeforeCleanup",
                "fief/governor blocker proof will not clean fixture assets after failed assertions");
            // Restore hands the fief back; afterwards the host fief count must return to 0, and
            // the governor recorded at restore must match, expecting 1.
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_HostRestoresFiefOwner",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_restore_owner",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f
                },
                "restoring the temporary governor-bearing fief after blocker proof");
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_HostNoOwnedFiefsAfterRestore",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            QueueHostLocal(
                "SharedClanFiefGovernorAssetBlockers_LastRestoreGovernorMatches",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_last_restore_governor_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Each destroyed host fixture is followed by a client check that its mirror count
            // reaches 0 within 20 seconds.
            QueueDestroySharedClanHostPlayerCaravanFixture(
                "SharedClanFiefGovernorAssetBlockers");
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientHostCaravanMirrorRemoved",
                0,
                20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture(
                "SharedClanFiefGovernorAssetBlockers");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanFiefGovernorAssetBlockers_ClientHostWarPartyMirrorRemoved",
                0,
                20f);
            // Asset leaders are removed after both parties are destroyed, and the governor
            // companion is removed after that, once the fief no longer holds it.
            QueueRemoveSharedClanHostAssetFixtureLeaders(
                "SharedClanFiefGovernorAssetBlockers_RemovesHostAssetLeaders");
            QueueHostMutation(
                "SharedClanFiefGovernorAssetBlockers_RemovesGovernorCompanion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = "BT E2E Host Governor",
                    ExpectedString = "removed",
                    TimeoutSeconds = 5f
                },
                "removing the temporary governor companion after fief restore");
            // Caravan and war-party targets are cleared only after the parties and their leaders
            // are gone.
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            // The roster integrity and no-encounter checks run last, after every fixture has been
            // taken down.
            QueueClanRosterIntegrityAssertions(
                "SharedClanFiefGovernorAssetBlockers_RosterAfterCleanup");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanFiefGovernorAssetBlockers_AfterCleanup");
        }

        /// <summary>
        /// Proves that each kingdom tie blocks preflight with one kingdom-bound-merge-blocked code:
        /// three host roles (kingdom member, mercenary, ruler) and two client roles (kingdom
        /// member, mercenary) run in turn. Each case sets its role, checks it, is blocked and
        /// restores the role before the next case starts. No client ruler case is queued.
        /// </summary>
        private void BuildSharedClanKingdomServiceBlockersSmokeSuite()
        {
            QueueHostLocal(
                "SharedClanKingdomServiceBlockers_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanKingdomServiceBlockers_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanKingdomServiceBlockers_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before kingdom-service blocker proof");
            // Both player clans must start with kingdom_bound 0, the same value each case's
            // restore step checks for, so every case starts and ends from neutral.
            QueueHostLocal(
                "SharedClanKingdomServiceBlockers_HostStartsKingdomNeutral",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_kingdom_bound",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            QueueRemoteObservation(
                "SharedClanKingdomServiceBlockers_ClientStartsKingdomNeutral",
                new TestCommandPacket
                {
                    TestId = "SharedClanKingdomServiceBlockers_ClientStartsKingdomNeutral",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_kingdom_bound",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client starts kingdom-neutral before kingdom-service blocker proof");
            // Abort gate before any fixture is built, for the same reason as in the fief suite.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanKingdomServiceBlockers_PrerequisitesClean",
                "kingdom-service blocker proof requires Separate mode and kingdom-neutral player clans");
            QueueCaptureExistingClientCompanionAssets(
                "SharedClanKingdomServiceBlockers");
            QueueCreateSharedClanHostPlayerCaravanFixture(
                "SharedClanKingdomServiceBlockers");
            QueueCreateSharedClanHostPlayerWarPartyFixture(
                "SharedClanKingdomServiceBlockers");
            // Unlike the fief suite, no governor companion is ensured here; the baselines cover
            // whatever companions the clans already hold.
            QueueHostMutation(
                "SharedClanKingdomServiceBlockers_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before kingdom-service blocker proof");
            QueueRemoteObservation(
                "SharedClanKingdomServiceBlockers_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanKingdomServiceBlockers_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before kingdom-service blocker proof");
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanKingdomServiceBlockers_SeparateBeforeBlockers");
            QueueClanRosterIntegrityAssertions(
                "SharedClanKingdomServiceBlockers_RosterBeforeBlockers");
            // The bool picks the side to change, false for host and true for client. Because each
            // case restores its role before the next case sets one, at most one side holds a
            // kingdom tie at a time.
            QueueKingdomServiceBlockerCase(
                "SharedClanKingdomServiceBlockers",
                "HostKingdomMember",
                "kingdom-member",
                false);
            QueueKingdomServiceBlockerCase(
                "SharedClanKingdomServiceBlockers",
                "HostMercenary",
                "mercenary",
                false);
            QueueKingdomServiceBlockerCase(
                "SharedClanKingdomServiceBlockers",
                "HostRuler",
                "ruler",
                false);
            QueueKingdomServiceBlockerCase(
                "SharedClanKingdomServiceBlockers",
                "ClientKingdomMember",
                "kingdom-member",
                true);
            QueueKingdomServiceBlockerCase(
                "SharedClanKingdomServiceBlockers",
                "ClientMercenary",
                "mercenary",
                true);
            // If any case failed, the suite stops before cleanup and leaves the fixtures in place.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanKingdomServiceBlockers_AssertionsCleanBeforeCleanup",
                "kingdom-service blocker proof will not clean fixture assets after failed assertions");
            // Cleanup matches the fief suite except that there is no fief restore and no governor
            // companion to remove.
            QueueDestroySharedClanHostPlayerCaravanFixture(
                "SharedClanKingdomServiceBlockers");
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanKingdomServiceBlockers_ClientHostCaravanMirrorRemoved",
                0,
                20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture(
                "SharedClanKingdomServiceBlockers");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanKingdomServiceBlockers_ClientHostWarPartyMirrorRemoved",
                0,
                20f);
            QueueRemoveSharedClanHostAssetFixtureLeaders(
                "SharedClanKingdomServiceBlockers_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            QueueClanRosterIntegrityAssertions(
                "SharedClanKingdomServiceBlockers_RosterAfterCleanup");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanKingdomServiceBlockers_AfterCleanup");
        }

        /// <summary>
        /// Queues one blocker case: set the role on the chosen side, confirm the service state and
        /// the mercenary and ruling flags, pause, have the host request preflight, assert a Blocked
        /// outcome with one kingdom-bound-merge-blocked code, confirm both sides stay Separate,
        /// then restore the role and confirm it is back to neutral. The host requests the preflight
        /// even when the client is the side that was changed.
        /// </summary>
        private void QueueKingdomServiceBlockerCase(
            string suitePrefix,
            string caseName,
            string role,
            bool mutateClient)
        {
            // Every step name below appends a suffix to suitePrefix_caseName, for example
            // SharedClanKingdomServiceBlockers_HostMercenary_PreflightBlocked.
            string prefix = suitePrefix + "_" + caseName;
            // A role of vassal is expected to read back as kingdom-member, and any other role is
            // expected as given; for role mercenary the set step must reply set:mercenary and the
            // state must read mercenary. No caller in this file passes vassal.
            string expectedRole = role == "vassal" ? "kingdom-member" : role;
            // The client branch uses MutateAndPush so the client changes its own clan, while the
            // host branch uses QueueHostMutation with the same key and reply.
            if (mutateClient)
            {
                QueueRemoteObservation(
                    prefix + "_SetClientServiceFixture",
                    new TestCommandPacket
                    {
                        TestId = prefix + "_SetClientServiceFixture",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_local_player_kingdom_service_fixture_set",
                        AuxValue = role,
                        ExpectedString = "set:" + expectedRole,
                        TimeoutSeconds = 5f
                    },
                    "setting client player clan kingdom-service fixture role=" + role);
                QueueRemoteObservation(
                    prefix + "_ClientServiceState",
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientServiceState",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_kingdom_service_state",
                        ExpectedString = expectedRole,
                        TimeoutSeconds = 5f
                    },
                    "checking client kingdom-service fixture role=" + role);
            }
            else
            {
                QueueHostMutation(
                    prefix + "_SetHostServiceFixture",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_local_player_kingdom_service_fixture_set",
                        AuxValue = role,
                        ExpectedString = "set:" + expectedRole,
                        TimeoutSeconds = 5f
                    },
                    "setting host player clan kingdom-service fixture role=" + role);
                QueueHostLocal(
                    prefix + "_HostServiceState",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_kingdom_service_state",
                        ExpectedString = expectedRole,
                        TimeoutSeconds = 5f
                    });
            }

            // Flag matrix: mercenary expects under-mercenary-service 1 and ruling 0; ruler expects
            // 0 and 1; any other role, such as kingdom-member, expects 0 and 0.
            if (expectedRole == "mercenary")
            {
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_under_mercenary_service",
                    1);
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_is_ruling_clan",
                    0);
            }
            else if (expectedRole == "ruler")
            {
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_under_mercenary_service",
                    0);
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_is_ruling_clan",
                    1);
            }
            else
            {
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_under_mercenary_service",
                    0);
                QueueKingdomServiceIntAssertion(
                    prefix,
                    mutateClient,
                    "local_player_clan_is_ruling_clan",
                    0);
            }

            // The pause is 2 seconds when the client was changed and 1 second when the host was,
            // placed before the host requests preflight.
            QueueDelay(prefix + "_WaitForIdentityUpload", mutateClient ? 2f : 1f);
            // Both branches use the for-client request key, which differs from the local request
            // key used by the fief suite.
            QueueHostMutation(
                prefix + "_HostRequestsPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_host_shared_clan_preflight_for_client",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting production preflight with " + caseName +
                " kingdom-service fixture");
            // The outcome observation allows 20 seconds, longer than the 5 seconds given to the
            // checks that follow.
            QueueHostObservation(
                prefix + "_PreflightBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 20f
                });
            // Here the blocker code and primary flag use QueueHostLocal, while the fief suite
            // reads both through QueueHostObservation.
            QueueHostLocal(
                prefix + "_PreflightKingdomBlocker",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "kingdom-bound-merge-blocked",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            QueueHostLocal(
                prefix + "_PreflightPrimaryDisabled",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_primary_enabled",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Both sides must still be Separate, whichever side carried the kingdom tie.
            QueueHostLocal(
                prefix + "_HostStillSeparateAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 5f
                });
            QueueRemoteObservation(
                prefix + "_ClientStillSeparateAfterBlockedPreflight",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientStillSeparateAfterBlockedPreflight",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 5f
                },
                "checking blocked kingdom-service preflight leaves client mode unchanged");
            // Asset and roster checks repeat per case, so each role shows separately that the
            // refusal left assets and companions in place.
            QueueSharedClanSymmetricAssetSeparateAssertions(
                prefix + "_SeparateAfterBlockedPreflight");
            QueueClanRosterIntegrityAssertions(
                prefix + "_RosterAfterBlockedPreflight");

            // Restore mirrors the set branch on the same side. The restore flag checks use
            // prefix_ClientRestore or prefix_HostRestore, giving names such as
            // SharedClanKingdomServiceBlockers_HostRuler_HostRestore_local_player_kingdom_service_last_restore_ruling_matches.
            if (mutateClient)
            {
                QueueRemoteObservation(
                    prefix + "_RestoreClientServiceFixture",
                    new TestCommandPacket
                    {
                        TestId = prefix + "_RestoreClientServiceFixture",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_local_player_kingdom_service_fixture_restore",
                        ExpectedString = "restored",
                        TimeoutSeconds = 5f
                    },
                    "restoring client player clan kingdom-service fixture role=" + role);
                // The clan must read kingdom_bound 0 again, the neutral state the next case and
                // the suite cleanup start from.
                QueueRemoteObservation(
                    prefix + "_ClientRestoredKingdomNeutral",
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientRestoredKingdomNeutral",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_kingdom_bound",
                        ExpectedInt = 0,
                        TimeoutSeconds = 5f
                    },
                    "checking client kingdom-service fixture restored to neutral");
                // Both restore flags expect 1: the restored service state and the restored ruling
                // status must each match.
                QueueKingdomServiceIntAssertion(
                    prefix + "_ClientRestore",
                    true,
                    "local_player_kingdom_service_last_restore_state_matches",
                    1);
                QueueKingdomServiceIntAssertion(
                    prefix + "_ClientRestore",
                    true,
                    "local_player_kingdom_service_last_restore_ruling_matches",
                    1);
            }
            else
            {
                QueueHostMutation(
                    prefix + "_RestoreHostServiceFixture",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "request_local_player_kingdom_service_fixture_restore",
                        ExpectedString = "restored",
                        TimeoutSeconds = 5f
                    },
                    "restoring host player clan kingdom-service fixture role=" + role);
                QueueHostLocal(
                    prefix + "_HostRestoredKingdomNeutral",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_kingdom_bound",
                        ExpectedInt = 0,
                        TimeoutSeconds = 5f
                    });
                QueueKingdomServiceIntAssertion(
                    prefix + "_HostRestore",
                    false,
                    "local_player_kingdom_service_last_restore_state_matches",
                    1);
                QueueKingdomServiceIntAssertion(
                    prefix + "_HostRestore",
                    false,
                    "local_player_kingdom_service_last_restore_ruling_matches",
                    1);
            }
            // A second pause after restore, with the same 2-second or 1-second lengths, comes
            // before the next case's set step or the suite's abort gate.
            QueueDelay(prefix + "_WaitForRestoreIdentityUpload", mutateClient ? 2f : 1f);
        }

        /// <summary>
        /// Adds one integer flag check named prefix_key: a client Observe step when remote is true,
        /// otherwise a host-local step, with 5 seconds either way. For example, prefix
        /// SharedClanKingdomServiceBlockers_HostMercenary with key
        /// local_player_clan_is_ruling_clan, remote false and expected 0 gives a host step
        /// SharedClanKingdomServiceBlockers_HostMercenary_local_player_clan_is_ruling_clan
        /// expecting 0.
        /// </summary>
        private void QueueKingdomServiceIntAssertion(
            string prefix,
            bool remote,
            string key,
            int expected)
        {
            if (remote)
            {
                QueueRemoteObservation(
                    prefix + "_" + key,
                    new TestCommandPacket
                    {
                        TestId = prefix + "_" + key,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected,
                        TimeoutSeconds = 5f
                    },
                    "checking client kingdom-service native flag " + key);
                // Returning here stops a remote check from also queuing the host-local step below.
                return;
            }

            QueueHostLocal(
                prefix + "_" + key,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = key,
                    ExpectedInt = expected,
                    TimeoutSeconds = 5f
                });
        }
    }
}
