/*
 * Builds several host-side smoke suites for co-op clan and diplomacy behaviour: a separate-clan
 * war/peace projection round trip, a shared-clan asset and diplomacy save, reload and clean-reload
 * chain, a kingdom diplomacy UI check, and a client companion save-transfer save and reload pair.
 * Every Build and Queue method here only enqueues delegates onto `_steps`; nothing runs until the
 * queue is drained later. Each inline step either hands off to a helper or records a pass or skip
 * and then calls `RunNextStep` itself. The projection suite shares one piece of state,
 * `_separateClanRemoteWarProjectionTargetId`, which the selection step writes and every later step
 * reads. The save builders end with a sidecar or fixture and a save to
 * `CoopSession.TestAutoLoadSaveName`, and the reload builders start by reading that state back, so
 * they depend on what the matching save builder left behind.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using System.Linq;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the whole separate-clan projection run in a fixed order. It confirms separate
        /// mode on both sides and picks a target kingdom. The host then declares war and makes
        /// peace, each followed by a host check and a client check. The client then declares war
        /// and makes peace, with the host checking the remote client clan. The run closes with the
        /// no-encounter assertions. Every step after selection reads the stored target id and skips
        /// when it is blank.
        /// </summary>
        private void BuildSeparateClanRemoteWarProjectionSmokeSuite()
        {
            // Host-local check that `clan_mode` reads "Separate" within 5 seconds. The client
            // check that follows gets a 30-second window instead.
            QueueHostLocal("SeparateClanRemoteWarProjection_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 5f
                });

            // The client is asked to observe its own `clan_mode` rather than mutate it, so this
            // only waits for the client to report "Separate".
            QueueRemoteObservation("SeparateClanRemoteWarProjection_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SeparateClanRemoteWarProjection_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before remote war projection");

            // Target selection runs as an inline step rather than at build time, so the kingdom is
            // chosen against the campaign state that exists when the queue reaches this point.
            _steps.Enqueue(() =>
            {
                var id = "SeparateClanRemoteWarProjection_SelectTargetKingdom";
                // The counter is bumped before the branch, so selection counts once whether it
                // passes or skips.
                _total++;
                var targetKingdom = GetSeparateClanRemoteWarProjectionTarget();
                // A null target ends selection with a skip. The next line clears the stored id, so
                // each later step in this suite also skips instead of acting.
                if (targetKingdom == null)
                {
                    // Setting the id to empty rather than leaving it alone keeps a kingdom id from
                    // an earlier run of this suite from being reused by the later steps'
                    // `IsNullOrWhiteSpace` checks.
                    _separateClanRemoteWarProjectionTargetId = "";
                    RecordSkip(id, "no neutral non-eliminated kingdom target found");
                    RunNextStep();
                    return;
                }

                // Later steps read this field when they run, not when they are queued, which is
                // why it has to be set here before `RunNextStep`.
                _separateClanRemoteWarProjectionTargetId =
                    targetKingdom.StringId;
                // The packet passed to `RecordPass` describes the chosen kingdom with
                // `player_clan_at_war_with_kingdom` expected at 0. It is recorded as evidence of
                // the selection, together with the "host" and "selected" labels and the kingdom
                // id.
                RecordPass(id,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Kingdom,
                        TargetId = targetKingdom.StringId,
                        Key = "player_clan_at_war_with_kingdom",
                        ExpectedInt = 0
                    },
                    "host",
                    "selected",
                    targetKingdom.StringId);
                // Inline steps must advance the queue themselves; without this call the suite
                // would stop at selection.
                RunNextStep();
            });

            // Host war declaration. The expected reply is built from the stored id, so for a
            // target id "abc" the host mutation must return exactly "declared:abc".
            _steps.Enqueue(() =>
            {
                var id = "SeparateClanRemoteWarProjection_HostDeclaresLocalWar";
                if (string.IsNullOrWhiteSpace(
                    _separateClanRemoteWarProjectionTargetId))
                {
                    // `_total` is only incremented here on the skip path. The mutation path leaves
                    // `_total` unchanged in this method.
                    _total++;
                    RecordSkip(id, "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                // This branch does not call `RunNextStep` after `RunHostMutation`; advancing is
                // left to that call.
                RunHostMutation(id,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "request_local_player_war_declare",
                        ExpectedString = "declared:"
                            + _separateClanRemoteWarProjectionTargetId,
                        TimeoutSeconds = 10f
                    },
                    "host declaring local player-clan war for remote projection");
            });

            // After the host declares, the host is expected to read 1 for its own clan at war with
            // the target. The next queued step expects the client to show the host's clan at war
            // as well.
            QueueSeparateClanRemoteWarProjectionHostObservation(
                "SeparateClanRemoteWarProjection_HostPlayerClanAtWar",
                "player_clan_at_war_with_kingdom",
                1);
            QueueSeparateClanRemoteWarProjectionRemoteObservation(
                "SeparateClanRemoteWarProjection_ClientRemoteHostClanAtWar",
                1,
                "waiting for client remote host clan war projection");

            // Peace counterpart of the host declaration. For target "abc" the expected reply is
            // "peace:abc" within 10 seconds.
            _steps.Enqueue(() =>
            {
                var id = "SeparateClanRemoteWarProjection_HostMakesLocalPeace";
                if (string.IsNullOrWhiteSpace(
                    _separateClanRemoteWarProjectionTargetId))
                {
                    _total++;
                    RecordSkip(id, "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                RunHostMutation(id,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "request_local_player_peace",
                        ExpectedString = "peace:"
                            + _separateClanRemoteWarProjectionTargetId,
                        TimeoutSeconds = 10f
                    },
                    "host making local player-clan peace for remote projection");
            });

            // Both sides are expected to read 0 after peace, mirroring the 1 checked after the
            // declaration.
            QueueSeparateClanRemoteWarProjectionHostObservation(
                "SeparateClanRemoteWarProjection_HostPlayerClanAtPeace",
                "player_clan_at_war_with_kingdom",
                0);
            QueueSeparateClanRemoteWarProjectionRemoteObservation(
                "SeparateClanRemoteWarProjection_ClientRemoteHostClanAtPeace",
                0,
                "waiting for client remote host clan peace projection");

            // Now the client is the side that declares. The first packet asks the client to mutate
            // and push, with 12 seconds to reply "declared:" plus the id. The second packet has
            // the host observe `remote_player_clan_at_war_with_kingdom` reaching 1 within 20
            // seconds.
            _steps.Enqueue(() =>
            {
                var id = "SeparateClanRemoteWarProjection_ClientDeclaresLocalWar";
                if (string.IsNullOrWhiteSpace(
                    _separateClanRemoteWarProjectionTargetId))
                {
                    _total++;
                    RecordSkip(id, "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                StartClientMutationHostObservation(id,
                    new TestCommandPacket
                    {
                        TestId = id,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "request_local_player_war_declare",
                        ExpectedString = "declared:"
                            + _separateClanRemoteWarProjectionTargetId,
                        TimeoutSeconds = 12f
                    },
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Kingdom,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "remote_player_clan_at_war_with_kingdom",
                        ExpectedInt = 1,
                        TimeoutSeconds = 20f
                    },
                    "asking client to declare local war and checking host remote client clan");
            });

            // Client peace, checked the same way. The host must see the remote client clan's war
            // flag drop back to 0.
            _steps.Enqueue(() =>
            {
                var id = "SeparateClanRemoteWarProjection_ClientMakesLocalPeace";
                if (string.IsNullOrWhiteSpace(
                    _separateClanRemoteWarProjectionTargetId))
                {
                    _total++;
                    RecordSkip(id, "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                StartClientMutationHostObservation(id,
                    new TestCommandPacket
                    {
                        TestId = id,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "request_local_player_peace",
                        ExpectedString = "peace:"
                            + _separateClanRemoteWarProjectionTargetId,
                        TimeoutSeconds = 12f
                    },
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Kingdom,
                        TargetId = _separateClanRemoteWarProjectionTargetId,
                        Key = "remote_player_clan_at_war_with_kingdom",
                        ExpectedInt = 0,
                        TimeoutSeconds = 20f
                    },
                    "asking client to make local peace and checking host remote client clan");
            });

            // Closing assertions for the suite, keyed by the suite prefix.
            QueueSharedClanNoEncounterAssertions(
                "SeparateClanRemoteWarProjection");
        }

        /// <summary>
        /// Queues a host-side check of a war flag for the stored target kingdom. A fresh
        /// `RemoteKingdomLocalStep` holds the test id, key and expected value, and its method group
        /// is what gets queued, so each call gets its own captured parameters.
        /// </summary>
        private void QueueSeparateClanRemoteWarProjectionHostObservation(
            string testId,
            string key,
            int expectedAtWar)
        {
            _steps.Enqueue(new RemoteKingdomLocalStep { Owner = this, Name = testId, Key = key, ExpectedInt = expectedAtWar }.ExecuteRemoteKingdomLocal);
        }

        /// <summary>
        /// Client-side counterpart of the host observation. It takes no key, only the expected war
        /// value and a reason string, which is stored as `Reason` on a new
        /// `RemoteWarObservationStep`.
        /// </summary>
        private void QueueSeparateClanRemoteWarProjectionRemoteObservation(
            string testId,
            int expectedAtWar,
            string context)
        {
            _steps.Enqueue(new RemoteWarObservationStep { Owner = this, Name = testId, ExpectedInt = expectedAtWar, Reason = context }.ExecuteRemoteWarObservation);
        }

        /// <summary>
        /// Queues the shared-clan asset diplomacy save run. The sequence is: pre-clean and pause;
        /// record companion baselines on both sides; confirm separate mode; create client war-party
        /// and caravan fixtures and wait for their mirrors. It then re-records baselines, joins the
        /// shared clan and checks both assets survive. It selects a war target, has the client
        /// declare war and leaves the shared clan, then checks the assets and their clan ids again.
        /// Finally it confirms the remote client clan is at war, writes a sidecar and saves the
        /// campaign.
        /// </summary>
        private void BuildSharedClanAssetDiplomacySaveSmokeSuite()
        {
            QueueSharedClanAssetDiplomacyPreClean(
                "SharedClanAssetDiplomacySave_PreCleanStaleFixture");
            // A fixed 2-second pause between the pre-clean and the first baseline recording.
            QueueDelay("SharedClanAssetDiplomacySave_WaitAfterPreClean", 2f);
            // The host baseline is recorded locally. The matching client baseline below is a
            // `MutateAndPush` remote observation, so the client performs the recording and reports
            // "recorded".
            QueueHostMutation("SharedClanAssetDiplomacySave_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before asset diplomacy save fixture");

            QueueRemoteObservation("SharedClanAssetDiplomacySave_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetDiplomacySave_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before asset diplomacy save fixture");

            QueueRemoteObservation("SharedClanAssetDiplomacySave_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetDiplomacySave_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before asset diplomacy save fixture");

            // Each fixture is created first, then the host waits up to 20 seconds for the client
            // to report a count of 1 for that asset's mirror.
            QueueCreateClientWarPartyDisbandFixture();
            QueueClientWarPartyRemoteObservation(
                "SharedClanAssetDiplomacySave_ClientWarPartyMirrorCreated",
                1,
                20f);

            QueueCreateClientCaravanDisbandFixture();
            QueueClientCaravanRemoteObservation(
                "SharedClanAssetDiplomacySave_ClientCaravanMirrorCreated",
                1,
                20f);

            // Baselines are taken a second time so that they reflect the roster after both
            // fixtures exist, rather than the roster from before fixture creation.
            QueueHostMutation("SharedClanAssetDiplomacySave_HostRecordsPostFixtureCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after saved asset fixtures are created");

            QueueRemoteObservation("SharedClanAssetDiplomacySave_ClientRecordsPostFixtureCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetDiplomacySave_ClientRecordsPostFixtureCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after saved asset fixtures are created");

            // After the join, both client assets are expected to still count 1 on the host within
            // 20 seconds.
            QueueHostSharedClanProductionJoin(
                "SharedClanAssetDiplomacySaveJoin");
            QueueClientWarPartyHostObservation(
                "SharedClanAssetDiplomacySave_HostWarPartyPreservedAfterJoin",
                1,
                20f);
            QueueClientCaravanHostObservation(
                "SharedClanAssetDiplomacySave_HostCaravanPreservedAfterJoin",
                1,
                20f);
            // Passing true sets the `avoidClientCaravanHomeKingdom` flag, so this target selection
            // differs from the UI suite, which passes false.
            QueueSelectSharedClanWarContinuityTarget(
                "SharedClanAssetDiplomacySave",
                true);
            QueueClientDeclareSharedClanWar("SharedClanAssetDiplomacySave");
            // Leaving the shared clan is followed by the same preservation checks as after the
            // join, plus checks of which clan owns each asset.
            QueueSharedClanProductionLeave(
                "SharedClanAssetDiplomacySaveLeave");
            QueueClientWarPartyHostObservation(
                "SharedClanAssetDiplomacySave_HostWarPartyPreservedAfterLeave",
                1,
                20f);
            QueueClientCaravanHostObservation(
                "SharedClanAssetDiplomacySave_HostCaravanPreservedAfterLeave",
                1,
                20f);
            // The selector lambda ignores its argument and always yields the fixed war-party clan
            // id from `SharedClanTestHelpers`, compared against `worldparty_actual_clan_id` within
            // 10 seconds.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetDiplomacySave_HostWarPartyRemoteClanAfterLeave",
                "worldparty_actual_clan_id",
                target => SharedClanTestHelpers.WarPartyClanId,
                10f);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetDiplomacySave_HostCaravanRemoteClanAfterLeave",
                "worldparty_actual_clan_id",
                target => SharedClanTestHelpers.CaravanClanId,
                10f);
            // The war is confirmed before the sidecar is written and the save is made, so the
            // saved state and the sidecar both include an active war.
            QueueRemoteClientClanAtWarObservation(
                "SharedClanAssetDiplomacySave_RemoteClientClanAtWarBeforeSave");
            QueueWriteSharedClanAssetDiplomacySidecar(
                "SharedClanAssetDiplomacySave_WritesSidecar");
            // Saves under `CoopSession.TestAutoLoadSaveName` with a 30-second timeout. This is the
            // same name the other save steps in this file use.
            QueueHostSaveAs(
                "SharedClanAssetDiplomacySave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Queues the kingdom diplomacy UI run. After baselines and a join, the host gets a
        /// reversible kingdom-ruler fixture and a war target is picked. The ruling-clans step and a
        /// war-support UI check follow. The client declares war, which is confirmed at 1, and a
        /// peace-support UI guard runs. The host then makes peace and reads 0. The ruler fixture is
        /// restored and a full kingdom sync is broadcast. The set and restore steps bracket
        /// everything that depends on the host being ruler.
        /// </summary>
        private void BuildSharedClanKingdomDiplomacyUiSmokeSuite()
        {
            QueueHostMutation("SharedClanKingdomDiplomacyUi_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before kingdom diplomacy UI proof");

            QueueRemoteObservation("SharedClanKingdomDiplomacyUi_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanKingdomDiplomacyUi_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before kingdom diplomacy UI proof");

            QueueHostSharedClanProductionJoin(
                "SharedClanKingdomDiplomacyUiJoin");
            // `AuxValue` "ruler" selects the fixture role, and the mutation must echo "set:ruler"
            // within 10 seconds.
            QueueHostMutation("SharedClanKingdomDiplomacyUi_HostSetsKingdomRulerFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_local_player_kingdom_service_fixture_set",
                    AuxValue = "ruler",
                    ExpectedString = "set:ruler",
                    TimeoutSeconds = 10f
                },
                "creating reversible host kingdom-ruler fixture for native diplomacy UI proof");
            // Passing false explicitly keeps the caravan-home-kingdom avoidance off for this
            // suite.
            QueueSelectSharedClanWarContinuityTarget(
                "SharedClanKingdomDiplomacyUi",
                false);
            // Queues `BreakRulingClansStep`, bound to its `ExecuteRepairRulingClans` method,
            // before any UI observation.
            QueueBreakRulingClansAndBroadcastKingdomSync(
                "SharedClanKingdomDiplomacyUi_HostRepairsMissingRulingClans");
            QueueSharedClanKingdomDiplomacyUiSafeObservation(
                "SharedClanKingdomDiplomacyUi_ClientWarSupportUiSafe");
            // The prefix passed here names the client declaration steps, so their ids are derived
            // from "SharedClanKingdomDiplomacyUi_PeaceSupport".
            QueueClientDeclareSharedClanWar(
                "SharedClanKingdomDiplomacyUi_PeaceSupport");
            QueueSharedClanKingdomDiplomacyClientWarStateObservation(
                "SharedClanKingdomDiplomacyUi_ClientPlayerClanAtWarForPeaceSupport",
                1);
            QueueSharedClanKingdomDiplomacyPeaceSupportUiSafeObservation(
                "SharedClanKingdomDiplomacyUi_ClientPeaceSupportUiNeutralGuard");
            // The host makes peace only after the client-side peace-support guard has run, so that
            // guard observes the client while the war is still active.
            QueueSharedClanKingdomDiplomacyMakePeace(
                "SharedClanKingdomDiplomacyUi_HostMakesLocalPeace");
            QueueSharedClanKingdomDiplomacyHostWarStateObservation(
                "SharedClanKingdomDiplomacyUi_HostPlayerClanAtPeaceAfterPeaceSupport",
                0);
            // The fixture is restored before the full sync is broadcast, so the broadcast carries
            // the restored kingdom state.
            QueueHostMutation("SharedClanKingdomDiplomacyUi_HostRestoresKingdomRulerFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_local_player_kingdom_service_fixture_restore",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f
                },
                "restoring host kingdom-ruler fixture after native diplomacy UI proof");
            QueueBroadcastKingdomFullSync(
                "SharedClanKingdomDiplomacyUi_HostBroadcastsRestoredKingdomState");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanKingdomDiplomacyUi");
        }

        /// <summary>
        /// Like the other one-line wrappers below, this creates a fresh step object with `Owner =
        /// this` and the test name, and queues its execute method as a method group. The object
        /// holds the arguments until the queue reaches it.
        /// </summary>
        private void QueueBroadcastKingdomFullSync(string testId)
        {
            _steps.Enqueue(new BroadcastKingdomFullSyncStep { Owner = this, Name = testId }.ExecuteKingdomFullSync);
        }

        private void QueueBreakRulingClansAndBroadcastKingdomSync(
            string testId)
        {
            // The queued method is `ExecuteRepairRulingClans` on a `BreakRulingClansStep`
            // instance.
            _steps.Enqueue(new BreakRulingClansStep { Owner = this, Name = testId }.ExecuteRepairRulingClans);
        }

        private void QueueSharedClanKingdomDiplomacyUiSafeObservation(
            string testId)
        {
            // Queues the war-support variant of the UI-safe observation, which takes no expected
            // value.
            _steps.Enqueue(new KingdomDiplomacyUiSafeObservationStep { Owner = this, Name = testId }.ExecuteWarSupportObservation);
        }

        private void QueueSharedClanKingdomDiplomacyMakePeace(string testId)
        {
            // The queued method is `ExecuteRestorePeace`, bound to a new
            // `KingdomDiplomacyMakePeaceStep`.
            _steps.Enqueue(new KingdomDiplomacyMakePeaceStep { Owner = this, Name = testId }.ExecuteRestorePeace);
        }

        private void QueueSharedClanKingdomDiplomacyClientWarStateObservation(
            string testId,
            int expectedAtWar)
        {
            // Client war-state check. The expected value is stored as `ExpectedInt` and the queued
            // method is `ExecuteWaitForWarItem`.
            _steps.Enqueue(new KingdomDiplomacyClientWarStateStep { Owner = this, Name = testId, ExpectedInt = expectedAtWar }.ExecuteWaitForWarItem);
        }

        private void QueueSharedClanKingdomDiplomacyPeaceSupportUiSafeObservation(
            string testId)
        {
            // Peace-support variant of the UI-safe observation. Like the war-support one, it
            // carries only the name.
            _steps.Enqueue(new KingdomDiplomacyPeaceSupportUiSafeStep { Owner = this, Name = testId }.ExecutePeaceSupportObservation);
        }

        private void QueueSharedClanKingdomDiplomacyHostWarStateObservation(
            string testId,
            int expectedAtWar)
        {
            // Host war-state check, using `HostWarObservationStep` with the expected war value.
            _steps.Enqueue(new HostWarObservationStep { Owner = this, Name = testId, ExpectedInt = expectedAtWar }.ExecuteHostWarObservation);
        }

        private void QueueSharedClanAssetDiplomacyPreClean(string testId)
        {
            // Pre-clean step for the asset diplomacy save suite, queued as
            // `ExecutePreCleanSharedClanWar`.
            _steps.Enqueue(new AssetDiplomacyPreCleanStep { Owner = this, Name = testId }.ExecutePreCleanSharedClanWar);
        }

        /// <summary>
        /// Queues checks on the campaign reloaded from the asset diplomacy save. It reads the
        /// sidecar, checks the restored state, roster integrity and both assets on both sides, then
        /// leader assertions and the inherited war. Next it tries to rejoin and expects preflight
        /// to block on the war. Finally it queues disband intents and clears the war, so the clean
        /// save at the end carries neither the war nor those assets.
        /// </summary>
        private void BuildSharedClanAssetDiplomacyReloadSmokeSuite()
        {
            // The sidecar is read first, before any assertion, so that the checks that follow run
            // after it.
            QueueReadSharedClanAssetDiplomacySidecar(
                "SharedClanAssetDiplomacyReload_ReadsSidecar");
            QueueSharedClanRestoredStateAssertions(
                "SharedClanAssetDiplomacyReload");
            QueueClanRosterIntegrityAssertions(
                "SharedClanAssetDiplomacyReload_AfterLoad");

            QueueClientWarPartyHostObservation(
                "SharedClanAssetDiplomacyReload_HostWarPartyReloaded",
                1,
                20f);
            QueueClientWarPartyRemoteObservation(
                "SharedClanAssetDiplomacyReload_ClientWarPartyReloaded",
                1,
                20f);
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetDiplomacyReload_HostWarPartyRemoteClanAfterReload",
                "worldparty_actual_clan_id",
                target => SharedClanTestHelpers.WarPartyClanId,
                10f);
            // The client-side check uses the key `client_warparty_actual_clan_id`, while the host
            // side uses `worldparty_actual_clan_id`. Both are expected to match the same helper
            // clan id.
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetDiplomacyReload_ClientWarPartyLocalClanAfterReload",
                "client_warparty_actual_clan_id",
                target => SharedClanTestHelpers.WarPartyClanId,
                10f);
            QueueClientCaravanHostObservation(
                "SharedClanAssetDiplomacyReload_HostCaravanReloaded",
                1,
                20f);
            QueueClientCaravanRemoteObservation(
                "SharedClanAssetDiplomacyReload_ClientCaravanReloaded",
                1,
                20f);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetDiplomacyReload_HostCaravanRemoteClanAfterReload",
                "worldparty_actual_clan_id",
                target => SharedClanTestHelpers.CaravanClanId,
                10f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetDiplomacyReload_ClientCaravanLocalClanAfterReload",
                "client_caravan_actual_clan_id",
                target => SharedClanTestHelpers.CaravanClanId,
                10f);

            QueueClientAssetCanonicalLeaderAssertions(
                "SharedClanAssetDiplomacyReload_AfterReload");
            QueueRemoteClientClanAtWarObservation(
                "SharedClanAssetDiplomacyReload_RemoteClientClanAtWarAfterReload");

            // Opening the action menu and selecting the join entry are separate host mutations,
            // each needing its own reply within 5 seconds, before the preflight outcome is read.
            QueueHostMutation("SharedClanAssetDiplomacyReload_RejoinOpensBtActionMenu",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened",
                    TimeoutSeconds = 5f
                },
                "opening host BT action menu after reloaded inherited remote war");
            QueueHostMutation("SharedClanAssetDiplomacyReload_RejoinSelectsJoinPreview",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "select_bt_action_shared_clan_join",
                    ExpectedString = "selected",
                    TimeoutSeconds = 5f
                },
                "checking reloaded inherited remote war blocks rejoin preflight");
            // The preflight outcome must read "Blocked" within 15 seconds.
            QueueHostObservation("SharedClanAssetDiplomacyReload_RejoinPreflightBlockedByWar",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 15f
                });
            // These are count checks, not presence checks. Exactly one blocker with this code is
            // required, so two matching blockers would fail just like zero would.
            QueueHostLocal(
                "SharedClanAssetDiplomacyReload_RejoinPreflightWarBlockerCode",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "war-or-hostile-asset-owner-before-merge",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Exactly one blocker of kind "ActivePlayerClanWar" is expected, alongside the single
            // blocker code above.
            QueueHostLocal(
                "SharedClanAssetDiplomacyReload_RejoinPreflightActiveWarKind",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_kind_count",
                    AuxValue = "ActivePlayerClanWar",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            // The disband intents and war clearing come before the save, so the save written
            // afterwards is the clean state the clean-reload suite reads.
            QueueClientWarPartyDisbandMutation(
                "SharedClanAssetDiplomacyReload_ClientWarPartyDisbandIntent");
            QueueClientCaravanDisbandMutation(
                "SharedClanAssetDiplomacyReload_ClientCaravanDisbandIntent");
            QueueClearSharedClanAssetDiplomacyWar(
                "SharedClanAssetDiplomacyReload_ClearsWarFixture");
            // Saves over the same `TestAutoLoadSaveName` used by the save suite.
            QueueHostSaveAs(
                "SharedClanAssetDiplomacyReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                30f);
            QueueSharedClanNoEncounterAssertions(
                "SharedClanAssetDiplomacyReload");
        }

        /// <summary>
        /// Queues checks on the campaign loaded from the clean save. It reads the removal sidecar,
        /// checks restored state and roster integrity, confirms the removed assets are gone and the
        /// war is still cleared, and ends with the no-encounter assertions. Unlike the reload
        /// suite, it queues no cleanup and no save.
        /// </summary>
        private void BuildSharedClanAssetDiplomacyCleanReloadSmokeSuite()
        {
            QueueReadSharedClanAssetDiplomacyRemovedSidecar(
                "SharedClanAssetDiplomacyCleanReload_ReadsSidecar");
            QueueSharedClanRestoredStateAssertions(
                "SharedClanAssetDiplomacyCleanReload");
            QueueClanRosterIntegrityAssertions(
                "SharedClanAssetDiplomacyCleanReload_AfterCleanReload");
            QueueSharedClanAssetDiplomacyRemovedAssetAssertions(
                "SharedClanAssetDiplomacyCleanReload");
            QueueSharedClanAssetDiplomacyWarPeaceAssertion(
                "SharedClanAssetDiplomacyCleanReload_WarStillCleared");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanAssetDiplomacyCleanReload");
        }

        /// <summary>
        /// Queues the companion save-transfer capture. Stale named companions are removed on both
        /// sides first, so the ensure steps that follow start from a known roster. Each side then
        /// gets its own named companion, each name is checked to count exactly 1 on its own side,
        /// and the run pauses before saving.
        /// </summary>
        private void BuildClientCompanionSaveTransferSaveSmokeSuite()
        {
            // The host removes its fixture directly. The client removal below is sent as a
            // `MutateAndPush` remote observation using the client's own fixture name.
            QueueHostMutation(
                "ClientCompanionSaveTransferSave_RemoveStaleHostFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedString = "removed",
                    TimeoutSeconds = 5f
                },
                "removing stale host save-transfer companion fixture");

            QueueRemoteObservation(
                "ClientCompanionSaveTransferSave_RemoveStaleClientFixture",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferSave_RemoveStaleClientFixture",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferClientName,
                    ExpectedString = "removed",
                    TimeoutSeconds = 5f
                },
                "removing stale client save-transfer companion fixture");

            // "ensure" must reply "ready". The host and client use different name constants so
            // that later counts can tell the two companions apart.
            QueueHostMutation(
                "ClientCompanionSaveTransferSave_EnsureHostCompanion",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedString = "ready",
                    TimeoutSeconds = 5f
                },
                "creating deterministic host companion fixture");

            QueueRemoteObservation(
                "ClientCompanionSaveTransferSave_EnsureClientCompanion",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferSave_EnsureClientCompanion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferClientName,
                    ExpectedString = "ready",
                    TimeoutSeconds = 5f
                },
                "creating deterministic client companion fixture");

            // Each side counts only its own named companion, expecting 1.
            QueueHostLocal(
                "ClientCompanionSaveTransferSave_HostCompanionPresent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });

            QueueRemoteObservation(
                "ClientCompanionSaveTransferSave_ClientCompanionPresent",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferSave_ClientCompanionPresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = ClientCompanionSaveTransferClientName,
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "proving client fixture exists before save transfer capture");

            // A fixed 7-second pause before the save. Its step name ties it to the client
            // player-state upload.
            QueueDelay(
                "ClientCompanionSaveTransferSave_WaitForClientPlayerStateUpload",
                7f);
            QueueHostSaveAs(
                "ClientCompanionSaveTransferSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Queues checks on the campaign loaded from the companion save. The host must still have
        /// its companion. The client must have its own companion (count 1) and none of the host's
        /// (count 0). The client must also have zero duplicate ids, zero duplicate names and zero
        /// remote-asset-leader pollution. The run then removes both fixtures, waits again and saves
        /// a clean version.
        /// </summary>
        private void BuildClientCompanionSaveTransferReloadSmokeSuite()
        {
            QueueHostLocal(
                "ClientCompanionSaveTransferReload_HostCompanionReloaded",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });

            // The client checks get 20 seconds, against 10 for the host check, and they expect the
            // client's own name at 1.
            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_ClientOwnCompanionRestored",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_ClientOwnCompanionRestored",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = ClientCompanionSaveTransferClientName,
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "client should restore its own companion roster after loading the host save");

            // Same key as the previous check, but with the host's companion name and an expected
            // count of 0.
            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_ClientDoesNotInheritHostCompanion",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_ClientDoesNotInheritHostCompanion",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_name_count",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "client should not display the host companion in its clan tab after save transfer");

            // A duplicate-count key needs no name. 0 means no companion id appears twice in the
            // client's clan roster.
            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_ClientNoDuplicateCompanionIds",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_ClientNoDuplicateCompanionIds",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_duplicate_id_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "client companion ids should stay unique after reload restore");

            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_ClientNoDuplicateCompanionNames",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_ClientNoDuplicateCompanionNames",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_duplicate_name_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "client companion names should stay unique after reload restore");

            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_ClientNoRemoteAssetLeaderPollution",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_ClientNoRemoteAssetLeaderPollution",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_remote_asset_leader_pollution_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "client clan roster should not be polluted by remote asset leaders after reload restore");
            QueueSharedClanNoEncounterAssertions(
                "ClientCompanionSaveTransferReload");

            // Cleanup runs only after every assertion has been queued, so the checks see the
            // fixtures before they are removed.
            QueueHostMutation(
                "ClientCompanionSaveTransferReload_RemoveHostFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferHostName,
                    ExpectedString = "removed",
                    TimeoutSeconds = 5f
                },
                "cleaning host companion fixture after reload proof");

            QueueRemoteObservation(
                "ClientCompanionSaveTransferReload_RemoveClientFixture",
                new TestCommandPacket
                {
                    TestId = "ClientCompanionSaveTransferReload_RemoveClientFixture",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = ClientCompanionSaveTransferClientName,
                    ExpectedString = "removed",
                    TimeoutSeconds = 5f
                },
                "cleaning client companion fixture after reload proof");

            // The same 7-second pause as in the save suite, placed before the clean save.
            QueueDelay(
                "ClientCompanionSaveTransferReload_WaitForCleanClientPlayerStateUpload",
                7f);
            QueueHostSaveAs(
                "ClientCompanionSaveTransferReload_SaveCleanFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// `avoidClientCaravanHomeKingdom` defaults to false and is stored on the step as `Flag`.
        /// The prefix becomes `BaseName`, not `Name`.
        /// </summary>
        private void QueueSelectSharedClanWarContinuityTarget(
            string prefix,
            bool avoidClientCaravanHomeKingdom = false)
        {
            _steps.Enqueue(new SelectSharedClanWarContinuityTargetStep { BaseName = prefix, Flag = avoidClientCaravanHomeKingdom, Owner = this }.Execute);
        }

        private void QueueClientDeclareSharedClanWar(string prefix)
        {
            // The lambda captures the prefix, so `StartClientDeclaresSharedWarStep` is called only
            // when this step is dequeued, not when the suite is built.
            _steps.Enqueue(() => StartClientDeclaresSharedWarStep(prefix));
        }

        private void QueueRemoteClientClanAtWarObservation(string testId)
        {
            // The call is deferred until the step is dequeued, and it receives the full test id
            // rather than a prefix.
            _steps.Enqueue(() => StartSharedClanRemoteWarStateStep(testId));
        }

        private void QueueWriteSharedClanAssetDiplomacySidecar(string testId)
        {
            // The sidecar write is deferred to run time, so it records state as it stands after
            // the earlier steps have run.
            _steps.Enqueue(() => RecordSharedClanAssetDiplomacySidecarStep(testId));
        }

        private void QueueReadSharedClanAssetDiplomacySidecar(string testId)
        {
            // Reads back the sidecar written by the save suite when this step runs.
            _steps.Enqueue(() => VerifySharedClanAssetDiplomacySidecarStep(testId));
        }

        private void QueueReadSharedClanAssetDiplomacyRemovedSidecar(string testId)
        {
            // Reads the removal sidecar for the clean reload, which is a separate step from the
            // one that reads the asset diplomacy sidecar.
            _steps.Enqueue(() => VerifySharedClanAssetRemovalSidecarStep(testId));
        }
    }
}
