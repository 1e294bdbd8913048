/*
 * Builds five smoke suites that take a two-player campaign through separate and shared clan modes
 * and check that each side's caravans, war parties and companions survive the change. Each Build
 * method only makes an ordered series of Queue calls with step names and TestCommandPacket
 * objects, so the order of calls in a method is the test itself. The first suite checks client
 * assets that come from a loaded save through one join and one leave. The other four form two
 * save/reload pairs linked by a sidecar and a save under CoopSession.TestAutoLoadSaveName.
 * QueueAbortSuiteIfPriorFailures gates every step that creates or destroys fixtures or writes a
 * save.
 */
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks the client's caravan and war party in three phases: Separate, after the
        /// production join, and after the production leave. The same four presence checks and the
        /// same clan-id checks repeat in each phase. Only the step name and the DelegateCache
        /// member change, so a failure's name tells which phase broke. Roster policy assertions run
        /// in all three phases, and the no-encounter check runs once, at the end.
        /// </summary>
        private void BuildSharedClanAssetLoadRosterSmokeSuite()
        {
            // The first mode check gets a 30-second window, while the companion checks that follow
            // get 5 seconds. The client's message says these checks follow an asset-heavy save
            // load.
            QueueHostObservation(
                "SharedClanAssetLoadRoster_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            // Remote packets set TestId to the same string as the step name and set Mode
            // explicitly, while host packets leave both unset. Keep the two strings equal when
            // renaming a remote step.
            QueueRemoteObservation(
                "SharedClanAssetLoadRoster_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetLoadRoster_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode after asset-heavy save load");

            // Uses the same key and ExpectedInt of 2 as the client step after it, so host and
            // client are held to the same companion figure. Host steps queued this way take no
            // progress message.
            QueueHostLocal(
                "SharedClanAssetLoadRoster_HostHasTwoCompanions",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                });

            // The client mirror of the host companion check. Its message text is passed as the
            // third argument of QueueRemoteObservation.
            QueueRemoteObservation(
                "SharedClanAssetLoadRoster_ClientHasTwoCompanions",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetLoadRoster_ClientHasTwoCompanions",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                },
                "checking client retained at least two companions after asset-heavy save load");

            // Both baselines are recorded before the first
            // QueueSharedClanCompanionRosterPolicyAssertions call and before the join. So every
            // roster policy check in this suite runs after both sides have a baseline. Moving
            // these steps below the join would record the shared roster instead.
            QueueHostMutation(
                "SharedClanAssetLoadRoster_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before asset-heavy mode flip");

            // Although it is queued through QueueRemoteObservation, this packet's Mode is
            // MutateAndPush rather than Observe. In this file, only the client baseline packets
            // use that mode. ExpectedString "recorded" is the same on host and client.
            QueueRemoteObservation(
                "SharedClanAssetLoadRoster_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetLoadRoster_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before asset-heavy mode flip");

            // The first of three roster policy checks in this suite. The later two carry the
            // suffixes _SharedRoster and _RestoredRoster and come after the join and after the
            // leave.
            QueueSharedClanCompanionRosterPolicyAssertions("SharedClanAssetLoadRoster_InitialLoad");
            // Captures the client's existing companion assets before any presence or clan-id
            // check. The symmetric save suites make the same call just before they create the host
            // fixtures.
            QueueCaptureExistingClientCompanionAssets("SharedClanAssetLoadRoster");
            // Every presence check in this suite expects 1, for the war party and the caravan on
            // both host and client. That is four checks in each of three phases, twelve in all, so
            // each asset must exist on both machines through the join and the leave.
            QueueClientWarPartyHostObservation("SharedClanAssetLoadRoster_SeparateHostWarPartyPresent", expectedPresent: 1);
            QueueClientWarPartyRemoteObservation("SharedClanAssetLoadRoster_SeparateClientWarPartyPresent", expectedPresent: 1);
            QueueClientCaravanHostObservation("SharedClanAssetLoadRoster_SeparateHostCaravanPresent", expectedPresent: 1);
            QueueClientCaravanRemoteObservation("SharedClanAssetLoadRoster_SeparateClientCaravanPresent", expectedPresent: 1);
            // The owner slot is checked only in the Separate phase. Later phases check the clan id
            // but not the slot. Each string check draws its third argument from a different
            // DelegateCache.Instance11 member, so none is shared between steps.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetLoadRoster_SeparateHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey09);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetLoadRoster_SeparateHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey10);
            // On the host, both asset kinds are read through the one key
            // worldparty_actual_clan_id. The client steps below use the separate keys
            // client_warparty_actual_clan_id and client_caravan_actual_clan_id.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetLoadRoster_SeparateHostWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId05);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetLoadRoster_SeparateHostCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId06);
            // Client-side clan ids use GetPlayerFactionTag members, while the host-side checks
            // above use GetPlayerLeaderId members. The numeric suffixes go up by phase: 07 and 08
            // here, then 09 and 10, then 11 and 12.
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetLoadRoster_SeparateClientWarPartyLocalClan",
                "client_warparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag07);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetLoadRoster_SeparateClientCaravanLocalClan",
                "client_caravan_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag08);
            // Canonical leader assertions run here and after the leave, but not in the shared
            // phase of this suite.
            QueueClientAssetCanonicalLeaderAssertions("SharedClanAssetLoadRoster_Separate");

            // Everything from here to the leave checks the shared state that follows the
            // production join.
            QueueHostSharedClanProductionJoin("SharedClanAssetLoadRoster_Join");
            QueueClientWarPartyHostObservation("SharedClanAssetLoadRoster_SharedHostWarPartyPresent", expectedPresent: 1);
            QueueClientWarPartyRemoteObservation("SharedClanAssetLoadRoster_SharedClientWarPartyPresent", expectedPresent: 1);
            QueueClientCaravanHostObservation("SharedClanAssetLoadRoster_SharedHostCaravanPresent", expectedPresent: 1);
            QueueClientCaravanRemoteObservation("SharedClanAssetLoadRoster_SharedClientCaravanPresent", expectedPresent: 1);
            // The same host key as in the Separate phase, but with its own DelegateCache members,
            // 07 and 08 instead of 05 and 06.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetLoadRoster_SharedHostWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId07);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetLoadRoster_SharedHostCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId08);
            // In the shared phase, native clan visibility of the client's caravan is 0 on the host
            // and 1 on the client. Only the caravan gets this int check, not the war party. The
            // same 0/1 pair is asserted again after the leave.
            QueueClientCaravanHostIntObservation(
                "SharedClanAssetLoadRoster_SharedHostCaravanNativeHidden",
                "worldparty_native_clan_visible",
                0);
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetLoadRoster_SharedClientWarPartyClan",
                "client_warparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag09);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetLoadRoster_SharedClientCaravanClan",
                "client_caravan_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag10);
            // The client side of the visibility pair. ExpectedInt is 1 here against 0 on the host,
            // for the same caravan.
            QueueClientCaravanRemoteIntObservation(
                "SharedClanAssetLoadRoster_SharedClientCaravanNativeVisible",
                "worldparty_native_clan_visible",
                1);
            // Expects at least one native caravan in the local player clan on the host after the
            // join, within 5 seconds.
            QueueHostLocal(
                "SharedClanAssetLoadRoster_SharedHostNativeCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_native_caravan_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Same key and floor as the host step, but with a 10-second window, twice the host's.
            // The message ties it to the client caravan kept through the join.
            QueueRemoteObservation(
                "SharedClanAssetLoadRoster_SharedClientNativeCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetLoadRoster_SharedClientNativeCaravanCountAtLeastOne",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_native_caravan_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking client native clan caravan list includes the preserved client caravan after shared join");
            // The second roster policy check, run on the shared roster after the native caravan
            // counts.
            QueueSharedClanCompanionRosterPolicyAssertions("SharedClanAssetLoadRoster_SharedRoster");

            // From here on, the checks verify that the leave restored each side's own assets.
            QueueSharedClanProductionLeave("SharedClanAssetLoadRoster_Leave");
            QueueClientWarPartyHostObservation("SharedClanAssetLoadRoster_RestoredHostWarPartyPresent", expectedPresent: 1);
            QueueClientWarPartyRemoteObservation("SharedClanAssetLoadRoster_RestoredClientWarPartyPresent", expectedPresent: 1);
            QueueClientCaravanHostObservation("SharedClanAssetLoadRoster_RestoredHostCaravanPresent", expectedPresent: 1);
            QueueClientCaravanRemoteObservation("SharedClanAssetLoadRoster_RestoredClientCaravanPresent", expectedPresent: 1);
            // After the leave, the host again reads the clan id with worldparty_actual_clan_id,
            // now with members 09 and 10.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetLoadRoster_RestoredHostWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId09);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetLoadRoster_RestoredHostCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId10);
            // The host still reports the client's caravan as hidden from its native clan after the
            // leave, just as it did while shared.
            QueueClientCaravanHostIntObservation(
                "SharedClanAssetLoadRoster_RestoredHostCaravanNativeHidden",
                "worldparty_native_clan_visible",
                0);
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetLoadRoster_RestoredClientWarPartyLocalClan",
                "client_warparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag11);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetLoadRoster_RestoredClientCaravanLocalClan",
                "client_caravan_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag12);
            QueueClientCaravanRemoteIntObservation(
                "SharedClanAssetLoadRoster_RestoredClientCaravanNativeVisible",
                "worldparty_native_clan_visible",
                1);
            // Canonical leader, roster policy and no-encounter checks close the suite. The
            // no-encounter check appears only here in this suite.
            QueueClientAssetCanonicalLeaderAssertions("SharedClanAssetLoadRoster_Restored");
            QueueSharedClanCompanionRosterPolicyAssertions("SharedClanAssetLoadRoster_RestoredRoster");
            QueueSharedClanNoEncounterAssertions("SharedClanAssetLoadRoster");
        }

        /// <summary>
        /// Gives both players assets before joining. It checks the Separate mode and the client
        /// companions, creates a caravan and a war party for the host, joins, asserts the shared
        /// state, then writes a sidecar and saves. The paired reload suite starts from that save
        /// and sidecar, so the final two steps must stay last.
        /// </summary>
        private void BuildSharedClanSymmetricAssetsSharedSaveSmokeSuite()
        {
            // The three suites that do not start from a sidecar open with this Separate-mode
            // check. The two reload suites skip it.
            QueueHostObservation(
                "SharedClanSymmetricAssetsSharedSave_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsSharedSave_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsSharedSave_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before symmetric shared-save setup");

            QueueHostLocal(
                "SharedClanSymmetricAssetsSharedSave_HostHasTwoCompanions",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                });

            // The message calls these companions a non-empty fixture. The gate after it refuses to
            // go on if this check or the mode checks failed.
            QueueRemoteObservation(
                "SharedClanSymmetricAssetsSharedSave_ClientHasTwoCompanions",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsSharedSave_ClientHasTwoCompanions",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                },
                "checking client has the non-empty asset fixture companions");

            // Placed after the prerequisite checks and before the first fixture is created. Per
            // its message, the save is not touched when Separate mode or the companions are
            // missing.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsSharedSave_PrerequisitesClean",
                "symmetric shared-save requires Separate mode and non-empty companion fixtures before mutating the save");

            // Client assets are captured first. Then the host caravan fixture is made, then the
            // host war party fixture, matching the destroy order in the reload suites' cleanup.
            QueueCaptureExistingClientCompanionAssets("SharedClanSymmetricAssetsSharedSave");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanSymmetricAssetsSharedSave");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanSymmetricAssetsSharedSave");

            // Unlike the first suite, the baseline is taken after the host fixtures exist, as the
            // message states. The recorded roster therefore already includes whatever fixture
            // setup added.
            QueueHostMutation(
                "SharedClanSymmetricAssetsSharedSave_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after host asset fixture setup");

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsSharedSave_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsSharedSave_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after host asset fixture setup");

            // The host's own fixtures are checked with GetPrimarySideKey members, where the first
            // suite checked client assets with GetSecondarySideKey members.
            QueueSharedClanHostCaravanHostStringObservation(
                "SharedClanSymmetricAssetsSharedSave_SeparateHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey13);
            QueueSharedClanHostWarPartyHostStringObservation(
                "SharedClanSymmetricAssetsSharedSave_SeparateHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey14);
            // In Separate mode, the host's own caravan and war party are expected to be visible in
            // its native clan, with value 1.
            QueueSharedClanHostCaravanHostIntObservation(
                "SharedClanSymmetricAssetsSharedSave_SeparateHostCaravanNativeVisible",
                "worldparty_native_clan_visible",
                1);
            QueueSharedClanHostWarPartyHostIntObservation(
                "SharedClanSymmetricAssetsSharedSave_SeparateHostWarPartyNativeVisible",
                "worldparty_native_clan_visible",
                1);

            // Every QueueSharedClanJoinedStateAssertions call in this file passes
            // includeDormantBaseline: true.
            QueueHostSharedClanProductionJoin("SharedClanSymmetricAssetsSharedSave_Join");
            QueueSharedClanJoinedStateAssertions(
                "SharedClanSymmetricAssetsSharedSave_Joined",
                includeDormantBaseline: true);
            // The symmetric shared assertions run before and after the client clan screen is
            // opened and closed. A change to asset state caused by the screen therefore shows up
            // only in the second run, under the _AfterClanScreen name.
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsSharedSave_Shared");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsSharedSave_SharedRoster");
            QueueClientClanScreenOpenCloseSmoke(
                "SharedClanSymmetricAssetsSharedSave_Shared");
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsSharedSave_AfterClanScreen");
            // The last gate before anything is written. Per its message, no sidecar or active save
            // is produced after a failed assertion.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsSharedSave_AssertionsCleanBeforeSave",
                "symmetric shared-save will not write a sidecar or active save after failed assertions");
            // The sidecar is written before the save. Each reload suite reads it as its very first
            // step.
            QueueWriteSharedClanSymmetricAssetsSidecar(
                "SharedClanSymmetricAssetsSharedSave_WritesSidecar");
            // All four symmetric suites save under CoopSession.TestAutoLoadSaveName with a
            // 30-second timeout.
            QueueHostSaveAs(
                "SharedClanSymmetricAssetsSharedSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                timeout: 30f);
        }

        /// <summary>
        /// Starts from the shared save. It reads the sidecar, re-records baselines and asserts the
        /// joined state without calling join, so it depends on the save having been made while
        /// shared. Then it leaves, destroys the host fixtures and their leaders, and saves again.
        /// Cleanup sits behind an abort gate, so a failed run keeps the fixtures.
        /// </summary>
        private void BuildSharedClanSymmetricAssetsSharedReloadSmokeSuite()
        {
            QueueReadSharedClanSymmetricAssetsSidecar(
                "SharedClanSymmetricAssetsSharedReload_ReadsSidecar");

            // Baselines are recorded here, after the reload and before any joined-state or roster
            // check in this suite. Per the message, they reflect the shared state as reloaded.
            QueueHostMutation(
                "SharedClanSymmetricAssetsSharedReload_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after shared symmetric reload");

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsSharedReload_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsSharedReload_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after shared symmetric reload");

            // No join precedes this check. It passes only if the loaded save is already in the
            // shared state.
            QueueSharedClanJoinedStateAssertions(
                "SharedClanSymmetricAssetsSharedReload_JoinedAfterReload",
                includeDormantBaseline: true);
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsSharedReload_SharedAfterReload");
            QueueClientAssetCanonicalLeaderAssertions(
                "SharedClanSymmetricAssetsSharedReload_ClientAssetsAfterReload");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsSharedReload_RosterAfterReload");
            // The native notes and encyclopedia checks run once for the host (remote: false) and
            // once for the client (remote: true).
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsSharedReload_HostNativeNotesAfterReload",
                remote: false);
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsSharedReload_ClientNativeNotesAfterReload",
                remote: true);
            // As in the save suite, the shared assertions are repeated after the clan screen smoke
            // so that screen side effects are caught.
            QueueClientClanScreenOpenCloseSmoke(
                "SharedClanSymmetricAssetsSharedReload_Reload");
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsSharedReload_AfterClanScreen");
            // The no-encounter check and the abort gate both come before the leave. A failed
            // shared-state run therefore stops while the fixtures still exist.
            QueueSharedClanNoEncounterAssertions(
                "SharedClanSymmetricAssetsSharedReload_BeforeCleanup");
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsSharedReload_AssertionsCleanBeforeCleanup",
                "symmetric shared-reload cleanup will not destroy asset fixtures after failed assertions");

            // The fixtures are destroyed only after the leave and the restored-state checks.
            QueueSharedClanProductionLeave("SharedClanSymmetricAssetsSharedReload_LeaveForCleanup");
            QueueSharedClanRestoredStateAssertions(
                "SharedClanSymmetricAssetsSharedReload_RestoredForCleanup");
            // After the leave, the host's caravan is visible in its native clan on the host (1)
            // and hidden on the client (0). This mirrors the 0/1 pair the first suite asserts for
            // the client's caravan.
            QueueSharedClanHostCaravanHostIntObservation(
                "SharedClanSymmetricAssetsSharedReload_RestoredHostCaravanNativeVisible",
                "worldparty_native_clan_visible",
                1);
            QueueSharedClanHostCaravanRemoteIntObservation(
                "SharedClanSymmetricAssetsSharedReload_RestoredClientHostCaravanNativeHidden",
                "worldparty_native_clan_visible",
                0);
            // Each destroy is followed by a client observation expecting 0 with a 20-second
            // window. The war party is destroyed only after the client's caravan mirror is gone.
            QueueDestroySharedClanHostPlayerCaravanFixture(
                "SharedClanSymmetricAssetsSharedReload");
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanSymmetricAssetsSharedReload_ClientHostCaravanMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture(
                "SharedClanSymmetricAssetsSharedReload");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanSymmetricAssetsSharedReload_ClientHostWarPartyMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            // Leaders are removed after both parties are destroyed, and the caravan and war party
            // targets are cleared after that. Roster integrity is then checked on the roster
            // without the fixture leaders.
            QueueRemoveSharedClanHostAssetFixtureLeaders(
                "SharedClanSymmetricAssetsSharedReload_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsSharedReload_RosterAfterHostLeaderCleanup");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanSymmetricAssetsSharedReload_AfterCleanup");
            // A failed cleanup leaves the active save as the shared save suite wrote it. A clean
            // run overwrites it with the fixtures destroyed.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsSharedReload_CleanupCleanBeforeSave",
                "symmetric shared-reload will not overwrite the active save after cleanup failures");
            QueueHostSaveAs(
                "SharedClanSymmetricAssetsSharedReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                timeout: 30f);
        }

        /// <summary>
        /// Uses the same setup as the shared save suite: Separate mode check, companions, gate,
        /// capture, host fixtures, baselines. The difference is that it joins, leaves, and saves in
        /// the restored Separate state. Symmetric separate assertions run before the join and after
        /// the leave, and shared assertions run between them.
        /// </summary>
        private void BuildSharedClanSymmetricAssetsLeaveRejoinSaveSmokeSuite()
        {
            QueueHostObservation(
                "SharedClanSymmetricAssetsLeaveRejoinSave_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinSave_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsLeaveRejoinSave_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before symmetric leave/rejoin setup");

            QueueHostLocal(
                "SharedClanSymmetricAssetsLeaveRejoinSave_HostHasTwoCompanions",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                });

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinSave_ClientHasTwoCompanions",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsLeaveRejoinSave_ClientHasTwoCompanions",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                },
                "checking client has the non-empty asset fixture companions");

            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsLeaveRejoinSave_PrerequisitesClean",
                "symmetric leave/rejoin save requires Separate mode and non-empty companion fixtures before mutating the save");

            QueueCaptureExistingClientCompanionAssets("SharedClanSymmetricAssetsLeaveRejoinSave");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanSymmetricAssetsLeaveRejoinSave");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanSymmetricAssetsLeaveRejoinSave");

            QueueHostMutation(
                "SharedClanSymmetricAssetsLeaveRejoinSave_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after host asset fixture setup");

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinSave_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsLeaveRejoinSave_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after host asset fixture setup");

            // Separate-mode asset assertions and a roster check run before the join. They give a
            // pre-join reference that is repeated after the leave.
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_SeparateBeforeJoin");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_SeparateRoster");
            QueueHostSharedClanProductionJoin("SharedClanSymmetricAssetsLeaveRejoinSave_Join");
            QueueSharedClanJoinedStateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_Joined",
                includeDormantBaseline: true);
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_Shared");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_SharedRoster");
            // After the leave, the restored-state assertions come before the separate asset
            // assertions, and then the roster check.
            QueueSharedClanProductionLeave("SharedClanSymmetricAssetsLeaveRejoinSave_Leave");
            QueueSharedClanRestoredStateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_Restored");
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_SeparateAfterLeave");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_RestoredRoster");
            // The no-encounter check runs just before the save gate, so the saved state is both
            // separate and free of encounters.
            QueueSharedClanNoEncounterAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinSave_BeforeSave");
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsLeaveRejoinSave_AssertionsCleanBeforeSave",
                "symmetric leave/rejoin save will not write a sidecar or active save after failed assertions");
            // As in the shared save suite, the sidecar goes first and the save under
            // TestAutoLoadSaveName last.
            QueueWriteSharedClanSymmetricAssetsSidecar(
                "SharedClanSymmetricAssetsLeaveRejoinSave_WritesSidecar");
            QueueHostSaveAs(
                "SharedClanSymmetricAssetsLeaveRejoinSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                timeout: 30f);
        }

        /// <summary>
        /// Starts from the separate save. It asserts the restored state and native notes, then
        /// rejoins and asserts the shared state, leader, roster and native notes again. It then
        /// leaves and cleans up the host fixtures in the same order as the shared reload suite, and
        /// saves clean behind abort gates.
        /// </summary>
        private void BuildSharedClanSymmetricAssetsLeaveRejoinReloadSmokeSuite()
        {
            QueueReadSharedClanSymmetricAssetsSidecar(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ReadsSidecar");

            // Baselines are re-recorded after loading the separate save, before any restored-state
            // check.
            QueueHostMutation(
                "SharedClanSymmetricAssetsLeaveRejoinReload_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after separate symmetric reload");

            QueueRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanSymmetricAssetsLeaveRejoinReload_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after separate symmetric reload");

            // No leave has run in this suite. The restored state must come from the save written
            // after the leave/rejoin save suite's leave.
            QueueSharedClanRestoredStateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RestoredAfterReload");
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_SeparateAfterReload");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RosterAfterReload");
            // Native notes are checked twice in this suite, once after the separate reload and
            // once after the rejoin.
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_HostNativeNotesAfterSeparateReload",
                remote: false);
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientNativeNotesAfterSeparateReload",
                remote: true);

            // The only join in this suite. Everything up to the cleanup gate checks the shared
            // state it produces.
            QueueHostSharedClanProductionJoin("SharedClanSymmetricAssetsLeaveRejoinReload_Rejoin");
            QueueSharedClanJoinedStateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_Rejoined",
                includeDormantBaseline: true);
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_SharedAfterRejoin");
            // Canonical leader assertions run only after the rejoin, not after the separate
            // reload.
            QueueClientAssetCanonicalLeaderAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientAssetsAfterRejoin");
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RosterAfterRejoin");
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_HostNativeNotesAfterRejoin",
                remote: false);
            QueueNativeNotesEncyclopediaAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientNativeNotesAfterRejoin",
                remote: true);
            // As in the other shared phases, the clan screen smoke is followed by a rerun of the
            // shared asset assertions.
            QueueClientClanScreenOpenCloseSmoke(
                "SharedClanSymmetricAssetsLeaveRejoinReload_Rejoin");
            QueueSharedClanSymmetricAssetSharedAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_AfterClanScreen");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_BeforeCleanup");
            // Cleanup does not start if any rejoin assertion failed, so the fixtures stay in place
            // for inspection.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsLeaveRejoinReload_AssertionsCleanBeforeCleanup",
                "symmetric leave/rejoin reload cleanup will not destroy asset fixtures after failed assertions");

            // The cleanup leave is followed by restored-state and separate asset assertions. The
            // shared reload suite uses native visibility int checks at this point instead.
            QueueSharedClanProductionLeave("SharedClanSymmetricAssetsLeaveRejoinReload_LeaveForCleanup");
            QueueSharedClanRestoredStateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RestoredForCleanup");
            QueueSharedClanSymmetricAssetSeparateAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_SeparateForCleanup");
            // Same destroy order as the shared reload suite: caravan, wait up to 20 seconds for
            // the client mirror to be gone, then the war party.
            QueueDestroySharedClanHostPlayerCaravanFixture(
                "SharedClanSymmetricAssetsLeaveRejoinReload");
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientHostCaravanMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture(
                "SharedClanSymmetricAssetsLeaveRejoinReload");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanSymmetricAssetsLeaveRejoinReload_ClientHostWarPartyMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            // Leader removal and clearing the targets follow both destroys. Roster integrity is
            // then checked without the fixture leaders.
            QueueRemoveSharedClanHostAssetFixtureLeaders(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            QueueClanRosterIntegrityAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_RosterAfterHostLeaderCleanup");
            QueueSharedClanNoEncounterAssertions(
                "SharedClanSymmetricAssetsLeaveRejoinReload_AfterCleanup");
            // A clean save is written only if cleanup produced no failures. Otherwise the active
            // save stays as the leave/rejoin save suite left it.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanSymmetricAssetsLeaveRejoinReload_AssertionsCleanBeforeSave",
                "symmetric leave/rejoin reload will not save clean after failed assertions");
            QueueHostSaveAs(
                "SharedClanSymmetricAssetsLeaveRejoinReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                timeout: 30f);
        }
    }
}
