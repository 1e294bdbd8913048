/*
 * Builds four shared-clan end-to-end smoke suites for a host and one client, plus a helper that
 * queues sixteen hero-cache, Kingdom-note and Encyclopedia checks for one side. Each builder only
 * calls queueing helpers, and the order of those calls is the order of the suite's steps. Host
 * steps go through the host helpers with packets that leave TestId and Mode unset. Client steps go
 * through QueueRemoteObservation with packets whose TestId repeats the step name and whose Mode is
 * Observe or MutateAndPush. Most suites follow one path: confirm or prepare a starting state,
 * record baselines, run the production join, compare host and client views, undo temporary
 * changes, and finish with the no-encounter assertions.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Proves the lifecycle of a client caravan in shared mode. The client is given a temporary
        /// companion and enough gold, then sends a paid create intent. The host's canonical party
        /// and the client's mirror are compared field by field, one daily finance pass is applied,
        /// and the client disbands the caravan and removes the companion. Unlike the notes and
        /// engine suites, no QueueAbortSuiteIfPriorFailures step stands before the cleanup
        /// mutations here.
        /// </summary>
        private void BuildSharedClanClientCaravanCanonicalSmokeSuite()
        {
            // The host baseline is taken first, before any client-side change or the join, so the
            // later host-family comparisons measure against the pre-shared roster.
            QueueHostMutation(
                "SharedClanClientCaravanCanonical_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before shared-mode client caravan intent");

            // This AuxValue must stay identical to the one passed to
            // remove_local_player_clan_companion_named at the end of this method, or the removal
            // names a different hero. The companion is ensured before the client baseline two
            // steps below, so the later roster-matches-baseline check counts it as part of that
            // baseline and not as a duplicate.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientEnsuresExtraCaravanLeader",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientEnsuresExtraCaravanLeader",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = "BT E2E Shared Caravan Leader",
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f
                },
                "creating a temporary client companion for the shared-mode caravan lifecycle proof");

            // TestId repeats the step name, as in every inline remote packet in this file, so
            // renaming a step means changing both strings together.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before shared-mode client caravan intent");

            // The join comes after both companion baselines and before the caravan baselines. The
            // companion baselines therefore describe the separate-mode state, while the two
            // caravan baselines below describe the joined state before any caravan exists.
            QueueHostSharedClanProductionJoin("SharedClanClientCaravanCanonical_Join");
            QueueRecordClientCaravanCanonicalBaseline("SharedClanClientCaravanCanonical");
            QueueRecordClientCaravanCanonicalHostFamilyBaseline("SharedClanClientCaravanCanonical");
            // The 50000 threshold travels in ExpectedInt, and success is reported as the string
            // ready. The top-up happens before the gold baseline below, so it is not counted as
            // part of the caravan payment.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientEnsuresGoldForCaravan",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientEnsuresGoldForCaravan",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_main_hero_gold_at_least",
                    ExpectedInt = 50000,
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f
                },
                "ensuring the client has enough gold before the paid caravan intent");
            // The AuxValue label names this gold baseline. The delta check queued after the delay
            // reads the same label, so the two strings must match.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientRecordsGoldBeforeCaravan",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientRecordsGoldBeforeCaravan",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_main_hero_gold_baseline",
                    AuxValue = "SharedClanClientCaravanCanonical",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client gold before paid caravan intent");
            // The expected value sent confirms only that the intent was dispatched. Whether the
            // host created anything is checked by the observations that follow.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientRequestsCaravanIntent",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientRequestsCaravanIntent",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_client_caravan_create_intent",
                    ExpectedString = "sent",
                    TimeoutSeconds = 10f
                },
                "asking client to send shared-mode caravan creation intent");
            // A fixed 3-second pause stands between the intent and the first gold check, whose own
            // timeout is only 5 seconds.
            QueueDelay("SharedClanClientCaravanCanonical_WaitForHostCanonicalCreate", 3f);
            // ExpectedInt 1 works as a true flag for a negative delta against the labelled
            // baseline. For example, a baseline of 50000 with a balance still at 50000 would not
            // read as negative.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientGoldDecreasedForCaravan",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientGoldDecreasedForCaravan",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_main_hero_gold_delta_negative",
                    AuxValue = "SharedClanClientCaravanCanonical",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking the paid client caravan intent reduced local player gold");
            // The capture is queued before the host and client string observations, whose selector
            // lambdas read fields such as OwnerSlotId and ClientCaravanOwnerSlotId off a packet.
            QueueCaptureSharedClanClientCaravanCanonicalTarget("SharedClanClientCaravanCanonical");
            // On the host, the owner-slot key is compared through OwnerSlotId. The client step
            // below queries the same key through ClientCaravanOwnerSlotId instead.
            QueueClientCaravanHostStringObservation(
                "SharedClanClientCaravanCanonical_HostOwnerSlot",
                "worldparty_owner_slot",
                packet => packet.OwnerSlotId,
                5f);
            QueueClientCaravanHostStringObservation(
                "SharedClanClientCaravanCanonical_HostActualClan",
                "worldparty_actual_clan_id",
                packet => packet.ActualClanId,
                5f);
            // The host expects the party hidden from native clan views (0), while the client check
            // further down expects the same key to read 1. The two sides deliberately disagree.
            QueueClientCaravanHostIntObservation(
                "SharedClanClientCaravanCanonical_HostNativeHidden",
                "worldparty_native_clan_visible",
                0,
                10f);
            // A value of 1 means the mirror exists. The 25-second timeout is the longest in this
            // suite because the mirror appears only after the host's canonical create reaches the
            // client. The same helper with 0 is reused after the disband to prove removal.
            QueueClientCaravanRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientMirrorCreated",
                1,
                25f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanClientCaravanCanonical_ClientOwnerSlot",
                "worldparty_owner_slot",
                packet => packet.ClientCaravanOwnerSlotId,
                10f);
            // Owner id, actual clan and companion-of id on the client each use a client_caravan
            // key paired with a ClientCaravan field on the packet.
            QueueClientCaravanRemoteStringObservation(
                "SharedClanClientCaravanCanonical_ClientOwnerId",
                "client_caravan_owner_id",
                packet => packet.ClientCaravanOwnerId,
                10f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanClientCaravanCanonical_ClientActualClan",
                "client_caravan_actual_clan_id",
                packet => packet.ClientCaravanActualClanId,
                10f);
            QueueClientCaravanRemoteIntObservation(
                "SharedClanClientCaravanCanonical_ClientNativeVisible",
                "worldparty_native_clan_visible",
                1,
                10f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanClientCaravanCanonical_ClientCompanionOf",
                "client_caravan_companion_of_id",
                packet => packet.ClientCaravanCompanionOfHeroId,
                10f);
            // A value of 1 asserts that the caravan leader's displayed name is not just the raw id
            // string.
            QueueClientCaravanRemoteIntObservation(
                "SharedClanClientCaravanCanonical_ClientLeaderNameNotRawId",
                "client_caravan_leader_name_not_raw_id",
                1,
                10f);
            // Both sides must report zero unsynced caravans sharing the same home, checked once on
            // the host and once on the client.
            QueueClientCaravanHostIntObservation(
                "SharedClanClientCaravanCanonical_HostNoUnsyncedSameHomeDuplicate",
                "client_caravan_unsynced_same_home_count",
                0,
                5f);
            QueueClientCaravanRemoteIntObservation(
                "SharedClanClientCaravanCanonical_ClientNoUnsyncedSameHomeDuplicate",
                "client_caravan_unsynced_same_home_count",
                0,
                10f);
            // The client roster still matching the earlier baseline shows that the create intent
            // added no extra companions. This works only because the temporary leader was ensured
            // before that baseline.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_AfterCreate_ClientCompanionRosterMatchesBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_AfterCreate_ClientCompanionRosterMatchesBaseline",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client caravan intent did not duplicate client companions");
            // Exactly one daily finance pass is forced after the caravan exists, so the
            // host-family comparison that follows also covers finance side effects.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientDailyFinanceApplyAfterCaravanCreate",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientDailyFinanceApplyAfterCaravanCreate",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_local_clan_daily_finance_apply_probe",
                    ExpectedString = "applied",
                    TimeoutSeconds = 10f
                },
                "applying one local clan daily finance pass after client caravan creation");
            // The _AfterCreate and _AfterDisband prefixes keep the two comparison steps' names
            // distinct while both compare against the same family baseline.
            QueueClientCaravanCanonicalHostFamilyMatchesBaseline("SharedClanClientCaravanCanonical_AfterCreate");
            // The disband comes after the finance pass and comparison, and the mirror-removed
            // check that follows expects 0 within 20 seconds.
            QueueClientCaravanDisbandMutation("SharedClanClientCaravanCanonical_ClientCaravanDisbandIntent");
            QueueClientCaravanRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientMirrorRemoved",
                0,
                20f);
            QueueClientCaravanCanonicalHostFamilyMatchesBaseline("SharedClanClientCaravanCanonical_AfterDisband");
            // Removing the temporary leader is queued only after the caravan is disbanded, and it
            // uses the same name string as the ensure step at the start.
            QueueRemoteObservation(
                "SharedClanClientCaravanCanonical_ClientRemovesExtraCaravanLeader",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientCaravanCanonical_ClientRemovesExtraCaravanLeader",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = "BT E2E Shared Caravan Leader",
                    ExpectedString = "removed",
                    TimeoutSeconds = 10f
                },
                "removing the temporary client companion used by the shared-mode caravan lifecycle proof");
            // The suite name is passed as the prefix so the final no-encounter steps are named for
            // this suite.
            QueueSharedClanNoEncounterAssertions("SharedClanClientCaravanCanonical");
        }

        /// <summary>
        /// Proves that a client war party which exists before the join is re-tied to the shared
        /// clan and can then be disbanded. Both sides must start in Separate mode and already show
        /// the party. The join must change its owner slot and actual clan, and the disband must
        /// remove the client mirror and its cached finance proxy without changing the companion
        /// roster. No party is created and no temporary companion is added, so nothing is removed
        /// at the end.
        /// </summary>
        private void BuildSharedClanClientWarPartyDisbandSmokeSuite()
        {
            // The 30-second timeout gives both sides time to settle in Separate mode, since the
            // presence and ownership checks assume the unjoined state.
            QueueHostObservation(
                "SharedClanClientWarPartyDisband_Initial_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanClientWarPartyDisband_Initial_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientWarPartyDisband_Initial_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before shared-mode war-party disband proof");
            // Existing client companion assets are captured before the presence checks and the
            // join, which are measured against them.
            QueueCaptureExistingClientCompanionAssets("SharedClanClientWarPartyDisband");
            // Both sides must show the client war party (1) before the join. Otherwise the retie
            // checks after the join would have no party to compare.
            QueueClientWarPartyHostObservation(
                "SharedClanClientWarPartyDisband_HostWarPartyPresentBeforeJoin",
                1,
                20f);
            QueueClientWarPartyRemoteObservation(
                "SharedClanClientWarPartyDisband_ClientWarPartyPresentBeforeJoin",
                1,
                20f);
            // Companion baselines are recorded after the party is confirmed present and before the
            // join, so the roster checks that follow isolate the join's effect.
            QueueHostMutation(
                "SharedClanClientWarPartyDisband_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before shared-mode client war-party disband");
            QueueRemoteObservation(
                "SharedClanClientWarPartyDisband_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientWarPartyDisband_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before shared-mode client war-party disband");
            QueueHostSharedClanProductionJoin("SharedClanClientWarPartyDisband_Join");
            // Here both host and client read the owner slot from packet.OwnerSlotId, unlike the
            // caravan suite, where the client side reads ClientCaravanOwnerSlotId.
            QueueClientWarPartyHostStringObservation(
                "SharedClanClientWarPartyDisband_HostOwnerSlotShared",
                "worldparty_owner_slot",
                packet => packet.OwnerSlotId,
                10f);
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanClientWarPartyDisband_ClientOwnerSlotShared",
                "worldparty_owner_slot",
                packet => packet.OwnerSlotId,
                10f);
            // The actual-clan check uses the worldparty key with ActualClanId on the host, but the
            // client_warparty key with ClientWarPartyActualClanId on the client.
            QueueClientWarPartyHostStringObservation(
                "SharedClanClientWarPartyDisband_HostActualClanRemote",
                "worldparty_actual_clan_id",
                packet => packet.ActualClanId,
                10f);
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanClientWarPartyDisband_ClientActualClanShared",
                "client_warparty_actual_clan_id",
                packet => packet.ClientWarPartyActualClanId,
                10f);
            // As with caravans, the host expects the party hidden from native clan views (0) and
            // the client expects it visible (1).
            QueueClientWarPartyHostIntObservation(
                "SharedClanClientWarPartyDisband_HostNativeHiddenShared",
                "worldparty_native_clan_visible",
                0,
                10f);
            QueueClientWarPartyRemoteIntObservation(
                "SharedClanClientWarPartyDisband_ClientNativeVisibleShared",
                "worldparty_native_clan_visible",
                1,
                10f);
            QueueClientAssetCanonicalLeaderAssertions("SharedClanClientWarPartyDisband_Shared");
            // This roster check sits between the retie and the disband, so a companion duplicated
            // by the join is caught before the disband can mask it.
            QueueRemoteObservation(
                "SharedClanClientWarPartyDisband_ClientCompanionRosterMatchesBaselineBeforeDisband",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientWarPartyDisband_ClientCompanionRosterMatchesBaselineBeforeDisband",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking shared-mode war-party retie did not duplicate client companions");
            // After the disband intent, the client mirror must reach 0 within 20 seconds and the
            // cached finance value must read 0.
            QueueClientWarPartyDisbandMutation("SharedClanClientWarPartyDisband_ClientWarPartyDisbandIntent");
            QueueClientWarPartyRemoteObservation(
                "SharedClanClientWarPartyDisband_ClientMirrorRemoved",
                0,
                20f);
            QueueClientWarPartyRemoteIntObservation(
                "SharedClanClientWarPartyDisband_ClientFinanceProxyCleared",
                "client_warparty_finance_cached",
                0,
                10f);
            // The roster is checked a second time after the disband against the same baseline,
            // recorded before the join.
            QueueRemoteObservation(
                "SharedClanClientWarPartyDisband_ClientCompanionRosterMatchesBaselineAfterDisband",
                new TestCommandPacket
                {
                    TestId = "SharedClanClientWarPartyDisband_ClientCompanionRosterMatchesBaselineAfterDisband",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking shared-mode war-party disband did not pollute client companions");
            // The suite name is passed as the prefix so the closing no-encounter steps are named
            // for this suite.
            QueueSharedClanNoEncounterAssertions("SharedClanClientWarPartyDisband");
        }

        /// <summary>
        /// Checks native hero caches, Kingdom clan notes and Encyclopedia clan sources on both
        /// sides through a join, a leave and a rejoin, then leaves again to restore Separate mode.
        /// Each of the six QueueNativeNotesEncyclopediaAssertions calls adds sixteen steps, so this
        /// suite queues 96 such checks. The host uses remote false and the client remote true, with
        /// distinct prefixes so every step name is unique.
        /// </summary>
        private void BuildSharedClanNativeNotesEncyclopediaSmokeSuite()
        {
            QueueHostObservation(
                "SharedClanNativeNotesEncyclopedia_InitialHostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanNativeNotesEncyclopedia_InitialClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeNotesEncyclopedia_InitialClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client Separate mode before native notes and encyclopedia proof");
            QueueHostMutation(
                "SharedClanNativeNotesEncyclopedia_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before native notes and encyclopedia proof");
            // The client baseline is recorded before the asset capture and the first join, so it
            // reflects the separate-mode roster.
            QueueRemoteObservation(
                "SharedClanNativeNotesEncyclopedia_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeNotesEncyclopedia_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before native notes and encyclopedia proof");
            QueueCaptureExistingClientCompanionAssets("SharedClanNativeNotesEncyclopedia");
            QueueHostSharedClanProductionJoin("SharedClanNativeNotesEncyclopedia_Join");
            QueueSharedClanJoinedStateAssertions("SharedClanNativeNotesEncyclopedia_Joined", true);
            // The notes checks run for the host (false) and then the client (true) after the join;
            // the same pair is repeated after the leave and after the rejoin.
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_HostAfterJoin", false);
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_ClientAfterJoin", true);
            // Leaving and asserting the restored state shows that the native sources also read
            // correctly in separate mode, before the rejoin tests a second join.
            QueueSharedClanProductionLeave("SharedClanNativeNotesEncyclopedia_Leave");
            QueueSharedClanRestoredStateAssertions("SharedClanNativeNotesEncyclopedia_Restored");
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_HostAfterLeave", false);
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_ClientAfterLeave", true);
            QueueHostSharedClanProductionJoin("SharedClanNativeNotesEncyclopedia_Rejoin");
            QueueSharedClanJoinedStateAssertions("SharedClanNativeNotesEncyclopedia_Rejoined", true);
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_HostAfterRejoin", false);
            QueueNativeNotesEncyclopediaAssertions("SharedClanNativeNotesEncyclopedia_ClientAfterRejoin", true);
            // The abort sits after every assertion and before the cleanup leave, so cleanup
            // mutations are not queued to follow failed checks.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanNativeNotesEncyclopedia_AssertionsCleanBeforeCleanup",
                "native notes and encyclopedia smoke will not mutate cleanup after failed assertions");
            // A second leave is needed because the rejoin left the clans shared. The
            // restored-state and no-encounter checks then confirm the final separate state.
            QueueSharedClanProductionLeave("SharedClanNativeNotesEncyclopedia_CleanupLeave");
            QueueSharedClanRestoredStateAssertions("SharedClanNativeNotesEncyclopedia_CleanupRestored");
            QueueSharedClanNoEncounterAssertions("SharedClanNativeNotesEncyclopedia_AfterCleanup");
        }

        /// <summary>
        /// Checks native-state engine assertions for host and client while the clans are shared.
        /// Each side is first given a named free companion so that native party creation is
        /// eligible. After the assertions, both temporary companions are removed, the host
        /// war-party target is cleared, the engine checks run again, and the clans leave and are
        /// verified as restored.
        /// </summary>
        private void BuildSharedClanNativeStateEngineSmokeSuite()
        {
            QueueHostObservation(
                "SharedClanNativeStateEngine_InitialHostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanNativeStateEngine_InitialClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeStateEngine_InitialClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client Separate mode before native-state engine proof");
            // The host and client candidate names differ, and each must exactly match its own
            // removal step near the end of this method.
            QueueHostMutation(
                "SharedClanNativeStateEngine_HostEnsuresFreeCompanion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = "BT E2E Engine Host Candidate",
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f
                },
                "ensuring the host has a free companion for native create-party eligibility");
            QueueRemoteObservation(
                "SharedClanNativeStateEngine_ClientEnsuresFreeCompanion",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeStateEngine_ClientEnsuresFreeCompanion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = "BT E2E Engine Client Candidate",
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f
                },
                "ensuring the client has a free companion for shared-mode party creation");
            // Baselines are recorded after the free companions exist, so the temporary companions
            // belong to the baseline.
            QueueHostMutation(
                "SharedClanNativeStateEngine_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before shared native-state proof");
            QueueRemoteObservation(
                "SharedClanNativeStateEngine_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeStateEngine_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before shared native-state proof");
            QueueCaptureExistingClientCompanionAssets("SharedClanNativeStateEngine");
            QueueHostSharedClanProductionJoin("SharedClanNativeStateEngine_Join");
            QueueSharedClanJoinedStateAssertions("SharedClanNativeStateEngine_Joined", true);
            // The third argument is false in all four engine-assertion calls in this method; only
            // the remote flag varies.
            QueueNativeEngineStateAssertions("SharedClanNativeStateEngine_HostEngine", false, false);
            QueueNativeEngineStateAssertions("SharedClanNativeStateEngine_ClientEngine", true, false);
            // The abort is queued before the companion removals, so failed engine assertions do
            // not lead straight into the cleanup mutations.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanNativeStateEngine_AssertionsCleanBeforeCleanup",
                "native-state engine smoke will not mutate cleanup after failed assertions");
            QueueHostMutation(
                "SharedClanNativeStateEngine_HostRemovesFreeCompanion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = "BT E2E Engine Host Candidate",
                    ExpectedString = "removed",
                    TimeoutSeconds = 10f
                },
                "removing the temporary host free companion");
            QueueRemoteObservation(
                "SharedClanNativeStateEngine_ClientRemovesFreeCompanion",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeStateEngine_ClientRemovesFreeCompanion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = "BT E2E Engine Client Candidate",
                    ExpectedString = "removed",
                    TimeoutSeconds = 10f
                },
                "removing the temporary client free companion");
            // The host war-party target is cleared after both companions are removed and before
            // the engine checks are repeated in the cleaned-up state.
            QueueClearSharedClanHostWarPartyTarget();
            QueueNativeEngineStateAssertions("SharedClanNativeStateEngine_HostEngineAfterCleanup", false, false);
            QueueNativeEngineStateAssertions("SharedClanNativeStateEngine_ClientEngineAfterCleanup", true, false);
            // The leave comes only after the post-cleanup engine checks, so those checks still run
            // with the clans shared.
            QueueSharedClanProductionLeave("SharedClanNativeStateEngine_Leave");
            QueueSharedClanRestoredStateAssertions("SharedClanNativeStateEngine_Restored");
            QueueSharedClanNoEncounterAssertions("SharedClanNativeStateEngine_AfterLeave");
        }

        /// <summary>
        /// Queues sixteen checks for one side, routing each packet through RouteWarPartyTestCommand
        /// with the remote flag choosing the host (false) or the client (true). Each step name is
        /// the prefix plus a fixed suffix, for example
        /// SharedClanNativeNotesEncyclopedia_HostAfterJoin_MainHeroAllAliveOnce. Five checks expect
        /// 1, either a single presence or a leader, and the other eleven expect a count of 0. Every
        /// packet has the same shape for both sides.
        /// </summary>
        private void QueueNativeNotesEncyclopediaAssertions(string prefix, bool remote)
        {
            // One 5-second timeout is shared by all sixteen checks.
            const float timeout = 5f;
            // ExpectedInt 1 means exactly once: a count of 0 would mean the main hero is absent
            // from the alive cache, and 2 would mean a duplicate entry.
            RouteWarPartyTestCommand(
                prefix + "_MainHeroAllAliveOnce",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_hero_all_alive_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeout
                },
                "checking local main hero is present once in native alive hero cache",
                remote);
            // The next two checks require the local main hero to be in neither the dead/disabled
            // cache nor the disabled-or-not-spawned state, complementing the alive count above.
            RouteWarPartyTestCommand(
                prefix + "_MainHeroNotDeadDisabledCache",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_hero_dead_or_disabled_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking local main hero is absent from native dead/disabled hero cache",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_MainHeroNotDisabledOrNotSpawned",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_main_hero_disabled_or_notspawned",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking local main hero is not disabled or not-spawned for native UI filters",
                remote);
            // The same three checks as for the local main hero are repeated for the remote
            // player's hero: alive once, not in the dead/disabled cache, and not disabled or
            // not-spawned.
            RouteWarPartyTestCommand(
                prefix + "_RemoteHeroAllAliveOnce",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_player_hero_all_alive_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeout
                },
                "checking remote player mirror is present once in native alive hero cache",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_RemoteHeroNotDeadDisabledCache",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_player_hero_dead_or_disabled_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking remote player mirror is absent from native dead/disabled hero cache",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_RemoteHeroNotDisabledOrNotSpawned",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_player_hero_disabled_or_notspawned",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking remote player mirror is not disabled or not-spawned for native UI filters",
                remote);
            // A count of 0 requires that no hero appears in both the global alive cache and the
            // dead/disabled cache at the same time.
            RouteWarPartyTestCommand(
                prefix + "_NoGlobalAliveDeadDisabledOverlap",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "global_alive_dead_disabled_overlap_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking native global alive and dead/disabled hero caches do not overlap",
                remote);
            // The Kingdom clan-note source must count the local main hero exactly once and the
            // remote player zero times as a member of the local clan.
            RouteWarPartyTestCommand(
                prefix + "_KingdomNoteMainHeroLocalClan",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "kingdom_clan_note_local_main_hero_member_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeout
                },
                "checking Kingdom clan-note source includes the local main hero",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_KingdomNoteNoRemotePlayerLocalClan",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "kingdom_clan_note_remote_player_local_clan_member_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking Kingdom clan-note source does not classify the remote player inside the local clan",
                remote);
            // The leader source must yield the local main hero once (1), while the rendered member
            // source below must yield it zero times, so the leader is not listed again among the
            // members.
            RouteWarPartyTestCommand(
                prefix + "_EncyclopediaLeaderMainHeroLocalClan",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "encyclopedia_clan_leader_source_main_hero_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeout
                },
                "checking Encyclopedia clan page leader source is the local main hero",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_EncyclopediaMembersExcludeMainLeader",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "encyclopedia_clan_member_source_main_hero_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking Encyclopedia clan rendered member source excludes the local main-hero leader",
                remote);
            // Even while the clans are shared, the remote player must not appear in the local
            // clan's Encyclopedia member source.
            RouteWarPartyTestCommand(
                prefix + "_EncyclopediaNoRemotePlayerLocalClan",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "encyclopedia_clan_member_source_remote_player_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking Encyclopedia clan member source does not include the remote player in the local clan",
                remote);
            // A count of 0 duplicate hero ids covers entries that would otherwise pass the
            // presence checks above.
            RouteWarPartyTestCommand(
                prefix + "_EncyclopediaNoLocalClanDuplicates",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "encyclopedia_clan_member_source_duplicate_id_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking Encyclopedia clan member source has no duplicate hero ids for local clan",
                remote);
            // The last three checks apply the same leader, member and duplicate rules to the
            // remote clan's Encyclopedia page, with the remote player as its leader.
            RouteWarPartyTestCommand(
                prefix + "_RemoteClanEncyclopediaLeaderRemotePlayer",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_clan_encyclopedia_leader_source_remote_player_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeout
                },
                "checking remote-clan Encyclopedia leader source is the remote player",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_RemoteClanEncyclopediaMembersExcludeRemoteLeader",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_clan_encyclopedia_member_source_remote_player_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking remote-clan Encyclopedia rendered member source excludes the remote-player leader",
                remote);
            RouteWarPartyTestCommand(
                prefix + "_RemoteClanEncyclopediaNoDuplicates",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remote_clan_encyclopedia_member_source_duplicate_id_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = timeout
                },
                "checking remote-clan Encyclopedia member source has no duplicate hero ids",
                remote);
        }
    }
}
