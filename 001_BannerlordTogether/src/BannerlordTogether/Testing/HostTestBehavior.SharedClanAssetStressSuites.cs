/*
 * Builds two scripted host-side test suites for a shared-clan mode in which host-owned and
 * client-owned war parties and caravans are mirrored between the two peers. Each builder only
 * calls Queue* helpers in sequence, so the order of calls here is the order in which the steps are
 * laid out. Host steps take a TestCommandPacket without TestId or Mode, while remote steps repeat
 * the step name as TestId and use MutateAndPush for recordings and Observe for checks. Both suites
 * record companion-roster baselines under an "<suite>_Initial" AuxValue and compare against them
 * at the end. The first suite makes one join with full per-asset checks; the second cycles join
 * and leave twice, then adds an idle soak.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Single-join suite that checks every client-owned and host-owned asset from both peers'
        /// views. It first builds client fixtures in separate mode, then joins, checks owner slot,
        /// clan id and native visibility for each asset on both sides, then creates and destroys
        /// host fixtures. It ends by checking that both companion rosters match their initial
        /// baselines. Each step name starts with "SharedClanBothClansAssets_" so log entries and
        /// expectations can be matched to this suite.
        /// </summary>
        private void BuildSharedClanBothClansAssetsSmokeSuite()
        {
            // The AuxValue "SharedClanBothClansAssets_Initial" names this baseline; the final host
            // roster check passes the same AuxValue, so the two strings must stay identical.
            this.QueueHostMutation(
                "SharedClanBothClansAssets_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    AuxValue = "SharedClanBothClansAssets_Initial",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before combined shared-clan asset smoke");
            // Client counterpart of the host recording above, with the same key and AuxValue. Mode
            // is MutateAndPush because recording changes client state, unlike the Observe checks
            // that follow.
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    AuxValue = "SharedClanBothClansAssets_Initial",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before combined shared-clan asset smoke");
            // Clan mode must read "Separate" before any client fixture is built, so the client
            // assets start out unshared. The 30 second timeout is the longest in the suite, which
            // leaves the client time to settle into that mode.
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before combined asset fixtures");
            // Client-owned companion assets are taken in here; the two observations below then
            // wait for their war party and caravan mirrors to appear on the client
            // (expectedPresent 1, up to 20 seconds each).
            this.QueueCaptureExistingClientCompanionAssets("SharedClanBothClansAssets");
            this.QueueClientWarPartyRemoteObservation(
                "SharedClanBothClansAssets_ClientWarPartyMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanRemoteObservation(
                "SharedClanBothClansAssets_ClientCaravanMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // A second host baseline, taken after the client-owned assets exist. Unlike the
            // initial recording it carries no AuxValue, and so does the mid-suite client roster
            // check further down.
            this.QueueHostMutation(
                "SharedClanBothClansAssets_HostRecordsPostClientAssetCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after client-owned asset fixtures");
            // Client side of the post-client-asset baseline, again without AuxValue and pushed
            // with MutateAndPush, so the later unnamed client comparison has a matching record.
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_ClientRecordsPostClientAssetCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_ClientRecordsPostClientAssetCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after client-owned asset fixtures");
            // The join starts shared mode; every ownership, clan and visibility check after this
            // point runs against the joined state, so no check may move above this call.
            this.QueueHostSharedClanProductionJoin("SharedClanBothClansAssets_Join");
            // Runs on the host only. ExpectedInt 1 means the ghost party's bottom tracker marker
            // must be present within 10 seconds of the join.
            this.QueueHostLocal(
                "SharedClanBothClansAssets_HostGhostBottomTrackerMarkerPresent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_bottom_tracker_marker_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });
            // Same marker check as the host step above, this time on the client for its remote
            // player party.
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_ClientGhostBottomTrackerMarkerPresent",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_ClientGhostBottomTrackerMarkerPresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_bottom_tracker_marker_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking the client's shared-mode remote player party has a bottom tracker marker");
            // Client war party presence is checked on the host first and then on the client. Both
            // checks use a 20 second window, because the host mirror is only expected after the
            // join.
            this.QueueClientWarPartyHostObservation(
                "SharedClanBothClansAssets_HostClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientWarPartyRemoteObservation(
                "SharedClanBothClansAssets_ClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // Owner slot of the client war party as seen by the host. Host and client checks pass
            // different DelegateCache.Instance11 members (GetSecondarySideKey01 here, 02 for the
            // client), so each peer compares against its own expected value.
            this.QueueClientWarPartyHostStringObservation(
                "SharedClanBothClansAssets_HostClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey01,
                timeoutSeconds: 10f);
            this.QueueClientWarPartyRemoteStringObservation(
                "SharedClanBothClansAssets_ClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey02,
                timeoutSeconds: 10f);
            // The host reads "worldparty_actual_clan_id" while the client check below reads
            // "client_warparty_actual_clan_id". The expected values come from different
            // DelegateCache.Instance11 members (GetPlayerLeaderId01 versus GetPlayerFactionTag03).
            this.QueueClientWarPartyHostStringObservation(
                "SharedClanBothClansAssets_HostClientWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId01,
                timeoutSeconds: 10f);
            this.QueueClientWarPartyRemoteStringObservation(
                "SharedClanBothClansAssets_ClientWarPartySharedClan",
                "client_warparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag03,
                timeoutSeconds: 10f);
            // Native clan visibility is split by owner. The host's mirror of the client war party
            // must report 0, and the owning client must report 1 for the same key.
            this.QueueClientWarPartyHostIntObservation(
                "SharedClanBothClansAssets_HostClientWarPartyNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            this.QueueClientWarPartyRemoteIntObservation(
                "SharedClanBothClansAssets_ClientClientWarPartyNativeVisible",
                "worldparty_native_clan_visible",
                expectedInt: 1,
                timeoutSeconds: 10f);
            // The caravan block repeats the war-party sequence: presence on both peers, owner
            // slot, actual clan id and native visibility. Each step takes its expected value from
            // the next numbered DelegateCache.Instance11 member (SideKey03/04, LeaderId02,
            // FactionTag04).
            this.QueueClientCaravanHostObservation(
                "SharedClanBothClansAssets_HostClientCaravanPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanRemoteObservation(
                "SharedClanBothClansAssets_ClientCaravanPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanHostStringObservation(
                "SharedClanBothClansAssets_HostClientCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey03,
                timeoutSeconds: 10f);
            this.QueueClientCaravanRemoteStringObservation(
                "SharedClanBothClansAssets_ClientCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey04,
                timeoutSeconds: 10f);
            this.QueueClientCaravanHostStringObservation(
                "SharedClanBothClansAssets_HostClientCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId02,
                timeoutSeconds: 10f);
            this.QueueClientCaravanRemoteStringObservation(
                "SharedClanBothClansAssets_ClientCaravanSharedClan",
                "client_caravan_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag04,
                timeoutSeconds: 10f);
            // As with the war party, the host-side mirror of the client caravan must report native
            // visibility 0, while the owning client's copy must report 1.
            this.QueueClientCaravanHostIntObservation(
                "SharedClanBothClansAssets_HostClientCaravanNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            this.QueueClientCaravanRemoteIntObservation(
                "SharedClanBothClansAssets_ClientClientCaravanNativeVisible",
                "worldparty_native_clan_visible",
                expectedInt: 1,
                timeoutSeconds: 10f);
            // Host-owned fixtures are created only after the client-asset checks pass, and the
            // caravan comes first. The client gets 25 seconds to build its mirror, which is more
            // than the 20 seconds allowed for client assets.
            this.QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanBothClansAssets");
            this.QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanBothClansAssets_ClientHostCaravanMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 25f);
            // The host owner-slot check gets only 5 seconds because it reads the host's own
            // freshly created caravan rather than a mirror. Its expected value comes from
            // GetPrimarySideKey05, while the client-asset checks above used the SecondarySideKey
            // members.
            this.QueueSharedClanHostCaravanHostStringObservation(
                "SharedClanBothClansAssets_HostHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey05,
                timeoutSeconds: 5f);
            this.QueueSharedClanHostCaravanHostStringObservation(
                "SharedClanBothClansAssets_HostHostCaravanSharedClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag05,
                timeoutSeconds: 10f);
            // Visibility is inverted compared with the client assets. The host's own caravan must
            // be native-visible (1) on the host and hidden (0) on the client.
            this.QueueSharedClanHostCaravanHostIntObservation(
                "SharedClanBothClansAssets_HostHostCaravanNativeVisible",
                "worldparty_native_clan_visible",
                expectedInt: 1,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostCaravanRemoteStringObservation(
                "SharedClanBothClansAssets_ClientHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey06,
                timeoutSeconds: 10f);
            // On the client, the host caravan's actual clan id is compared with
            // GetLocalizedSideName03. On the host, the same key was compared with
            // GetPlayerFactionTag05.
            this.QueueSharedClanHostCaravanRemoteStringObservation(
                "SharedClanBothClansAssets_ClientHostCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetLocalizedSideName03,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostCaravanRemoteIntObservation(
                "SharedClanBothClansAssets_ClientHostCaravanNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            // Key "client_caravan_leader_name_not_raw_id" must read 1 on the client, meaning the
            // mirror's leader name passes that check.
            this.QueueSharedClanHostCaravanRemoteIntObservation(
                "SharedClanBothClansAssets_ClientHostCaravanLeaderNameNotRawId",
                "client_caravan_leader_name_not_raw_id",
                expectedInt: 1,
                timeoutSeconds: 10f);
            // The host war party fixture repeats the caravan checks above with the next numbered
            // expected values: PrimarySideKey07/08, PlayerFactionTag06 and LocalizedSideName04.
            this.QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanBothClansAssets");
            this.QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 25f);
            this.QueueSharedClanHostWarPartyHostStringObservation(
                "SharedClanBothClansAssets_HostHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey07,
                timeoutSeconds: 5f);
            this.QueueSharedClanHostWarPartyHostStringObservation(
                "SharedClanBothClansAssets_HostHostWarPartySharedClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerFactionTag06,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyHostIntObservation(
                "SharedClanBothClansAssets_HostHostWarPartyNativeVisible",
                "worldparty_native_clan_visible",
                expectedInt: 1,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyRemoteStringObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey08,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyRemoteStringObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetLocalizedSideName04,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyRemoteIntObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            // Same leader-name check as for the caravan, using the war-party key
            // "client_warparty_leader_name_not_raw_id".
            this.QueueSharedClanHostWarPartyRemoteIntObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyLeaderNameNotRawId",
                "client_warparty_leader_name_not_raw_id",
                expectedInt: 1,
                timeoutSeconds: 10f);
            // Runs after both host mirrors exist. It passes no AuxValue, the same as the
            // post-client-asset recording, and expects the client roster status to match (1).
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_AfterHostMirrors_ClientCompanionRosterMatchesBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_AfterHostMirrors_ClientCompanionRosterMatchesBaseline",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking host-owned remote asset mirrors did not enter the client companion roster");
            // Teardown runs in a fixed order: destroy the caravan, wait up to 20 seconds for its
            // client mirror to report 0, then do the same for the war party. Fixture leaders are
            // removed only after both parties are gone.
            this.QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanBothClansAssets");
            this.QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanBothClansAssets_ClientHostCaravanMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            this.QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanBothClansAssets");
            this.QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanBothClansAssets_ClientHostWarPartyMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            this.QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanBothClansAssets_RemovesHostAssetLeaders");
            // Both host fixture targets are cleared once their leaders have been removed. The
            // final roster checks below therefore run against the state left after teardown.
            this.QueueClearSharedClanHostCaravanTarget();
            this.QueueClearSharedClanHostWarPartyTarget();
            // Compares the host roster against the "SharedClanBothClansAssets_Initial" baseline
            // recorded first, not the unnamed post-client-asset one, so the comparison covers the
            // whole suite.
            this.QueueHostLocal(
                "SharedClanBothClansAssets_FinalCompanionRoster_HostCompanionRosterMatchesInitialBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    AuxValue = "SharedClanBothClansAssets_Initial",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Client-side final comparison against the same "_Initial" AuxValue that the client
            // recorded at the start of the suite.
            this.QueueRemoteObservation(
                "SharedClanBothClansAssets_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanBothClansAssets_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    AuxValue = "SharedClanBothClansAssets_Initial",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking companion rosters returned to the pre-asset baseline");
            // The no-encounter assertions come last, after teardown and the roster checks.
            this.QueueSharedClanNoEncounterAssertions("SharedClanBothClansAssets");
        }

        /// <summary>
        /// Stress variant with the same setup. After the first join it creates both host fixtures,
        /// then cycles leave and join twice, each time with roster-policy and clan-screen checks.
        /// Fixtures are destroyed only after the second leave, followed by a 60 second idle soak
        /// before the final checks.
        /// </summary>
        private void BuildSharedClanMixedAssetStressSmokeSuite()
        {
            // The baseline is named "SharedClanMixedAssetStress_Initial", and the final host and
            // client roster checks use that exact string.
            this.QueueHostMutation(
                "SharedClanMixedAssetStress_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    AuxValue = "SharedClanMixedAssetStress_Initial",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before mixed shared-clan asset stress");
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    AuxValue = "SharedClanMixedAssetStress_Initial",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before mixed shared-clan asset stress");
            // As in the first suite, the client must report "Separate" before any client asset
            // fixture is taken in.
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before mixed asset fixtures");
            // Client-owned assets are taken in and their client mirrors awaited before the join.
            // Both the first and second join later expect them on the host.
            this.QueueCaptureExistingClientCompanionAssets("SharedClanMixedAssetStress");
            this.QueueClientWarPartyRemoteObservation(
                "SharedClanMixedAssetStress_ClientWarPartyMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanRemoteObservation(
                "SharedClanMixedAssetStress_ClientCaravanMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // A post-client-asset baseline without AuxValue, recorded on host and client just
            // before the first join.
            this.QueueHostMutation(
                "SharedClanMixedAssetStress_HostRecordsPostClientAssetCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after client-owned asset fixtures");
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_ClientRecordsPostClientAssetCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_ClientRecordsPostClientAssetCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after client-owned asset fixtures");
            // Each join is followed by the bottom-tracker and roster-policy assertions under a
            // phase-specific prefix, Join1 here and Join2 later, so results from the two cycles
            // stay apart.
            this.QueueHostSharedClanProductionJoin("SharedClanMixedAssetStress_Join1");
            this.QueueSharedClanBottomTrackerAssertions("SharedClanMixedAssetStress_Join1");
            this.QueueSharedClanCompanionRosterPolicyAssertions("SharedClanMixedAssetStress_Join1Roster");
            // After Join1 the host sees both client assets, their owner slots
            // (GetSecondarySideKey05/06) and their remote clan ids (GetPlayerLeaderId03/04).
            // Client-side clan-id checks are left out in this suite.
            this.QueueClientWarPartyHostObservation(
                "SharedClanMixedAssetStress_Join1HostClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanHostObservation(
                "SharedClanMixedAssetStress_Join1HostClientCaravanPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientWarPartyHostStringObservation(
                "SharedClanMixedAssetStress_Join1HostClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey05,
                timeoutSeconds: 10f);
            this.QueueClientCaravanHostStringObservation(
                "SharedClanMixedAssetStress_Join1HostClientCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey06,
                timeoutSeconds: 10f);
            this.QueueClientWarPartyHostStringObservation(
                "SharedClanMixedAssetStress_Join1HostClientWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId03,
                timeoutSeconds: 10f);
            this.QueueClientCaravanHostStringObservation(
                "SharedClanMixedAssetStress_Join1HostClientCaravanRemoteClan",
                "worldparty_actual_clan_id",
                DelegateCache.Instance11.GetPlayerLeaderId04,
                timeoutSeconds: 10f);
            // Host fixtures are created only after the first join's checks, the caravan before the
            // war party. Each mirror gets 25 seconds to appear on the client before its owner slot
            // is checked.
            this.QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanMixedAssetStress");
            this.QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanMixedAssetStress_ClientHostCaravanMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 25f);
            this.QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanMixedAssetStress");
            this.QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanMixedAssetStress_ClientHostWarPartyMirrorCreated",
                expectedPresent: 1,
                timeoutSeconds: 25f);
            this.QueueSharedClanHostCaravanRemoteStringObservation(
                "SharedClanMixedAssetStress_ClientHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey09,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyRemoteStringObservation(
                "SharedClanMixedAssetStress_ClientHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey10,
                timeoutSeconds: 10f);
            // By the key's name, ExpectedInt 1 here is a lower bound on the host's native caravan
            // count rather than an exact count.
            this.QueueHostLocal(
                "SharedClanMixedAssetStress_Join1HostNativeCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_native_caravan_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                });
            // The same lower-bound check on the client. Its message states the rule under test:
            // only caravans the peer owns count toward its native player-clan state.
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_Join1ClientNativeCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_Join1ClientNativeCaravanCountAtLeastOne",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_native_caravan_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking only local-owned caravans consume native player-clan state in shared mode");
            // Each peer's mirror of the other's caravan must stay native-hidden (0): the host for
            // the client caravan, the client for the host caravan.
            this.QueueClientCaravanHostIntObservation(
                "SharedClanMixedAssetStress_Join1HostClientCaravanNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostCaravanRemoteIntObservation(
                "SharedClanMixedAssetStress_Join1ClientHostCaravanNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            // Roster comparison without AuxValue on the client, run while the host mirrors exist,
            // expecting a match (1).
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_AfterHostMirrors_ClientCompanionRosterMatchesBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_AfterHostMirrors_ClientCompanionRosterMatchesBaseline",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking host-owned remote asset mirrors did not enter the client companion roster");
            // A further unnamed host baseline, taken with the host fixtures in place and before
            // the first clan-screen smoke and leave.
            this.QueueHostMutation(
                "SharedClanMixedAssetStress_HostRecordsPostHostAssetCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after host-owned asset fixtures");
            // The clan screen opens and closes on the client while joined. The leave follows, and
            // roster policy is then checked under the Leave1 prefix.
            this.QueueClientClanScreenOpenCloseSmoke("SharedClanMixedAssetStress_Join1");
            this.QueueSharedClanProductionLeave("SharedClanMixedAssetStress_Leave1");
            this.QueueSharedClanCompanionRosterPolicyAssertions("SharedClanMixedAssetStress_Leave1Roster");
            // Second join. Now the host also checks the client assets, and the client checks the
            // host fixtures that survived the leave (expectedPresent 1, up to 20 seconds).
            this.QueueHostSharedClanProductionJoin("SharedClanMixedAssetStress_Join2");
            this.QueueSharedClanBottomTrackerAssertions("SharedClanMixedAssetStress_Join2");
            this.QueueSharedClanCompanionRosterPolicyAssertions("SharedClanMixedAssetStress_Join2Roster");
            this.QueueClientWarPartyHostObservation(
                "SharedClanMixedAssetStress_Join2HostClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueClientCaravanHostObservation(
                "SharedClanMixedAssetStress_Join2HostClientCaravanPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanMixedAssetStress_Join2ClientHostCaravanPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            this.QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanMixedAssetStress_Join2ClientHostWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // Owner slots are rechecked after rejoining, using new expected members:
            // SecondarySideKey07/08 for the client assets on the host and PrimarySideKey11/12 for
            // the host assets on the client.
            this.QueueClientWarPartyHostStringObservation(
                "SharedClanMixedAssetStress_Join2HostClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey07,
                timeoutSeconds: 10f);
            this.QueueClientCaravanHostStringObservation(
                "SharedClanMixedAssetStress_Join2HostClientCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetSecondarySideKey08,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostCaravanRemoteStringObservation(
                "SharedClanMixedAssetStress_Join2ClientHostCaravanOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey11,
                timeoutSeconds: 10f);
            this.QueueSharedClanHostWarPartyRemoteStringObservation(
                "SharedClanMixedAssetStress_Join2ClientHostWarPartyOwnerSlot",
                "worldparty_owner_slot",
                DelegateCache.Instance11.GetPrimarySideKey12,
                timeoutSeconds: 10f);
            // Second clan-screen smoke and leave. Roster policy is checked again under the Leave2
            // prefix before any fixture is torn down.
            this.QueueClientClanScreenOpenCloseSmoke("SharedClanMixedAssetStress_Join2");
            this.QueueSharedClanProductionLeave("SharedClanMixedAssetStress_Leave2");
            this.QueueSharedClanCompanionRosterPolicyAssertions("SharedClanMixedAssetStress_Leave2Roster");
            // The host fixtures are destroyed after the second leave. Each client mirror must
            // report 0 within 20 seconds, and the leaders are removed only after both mirrors are
            // gone.
            this.QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanMixedAssetStress");
            this.QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanMixedAssetStress_ClientHostCaravanMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            this.QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanMixedAssetStress");
            this.QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanMixedAssetStress_ClientHostWarPartyMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            this.QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanMixedAssetStress_RemovesHostAssetLeaders");
            this.QueueClearSharedClanHostCaravanTarget();
            this.QueueClearSharedClanHostWarPartyTarget();
            // The 60 second delay lets campaign time pass with no fixtures present, before the
            // no-encounter assertions check the result.
            this.QueueDelay("SharedClanMixedAssetStress_IdleSoak", 60f);
            this.QueueSharedClanNoEncounterAssertions("SharedClanMixedAssetStress");
            // Final host roster check against "SharedClanMixedAssetStress_Initial", run after the
            // soak and the no-encounter assertions.
            this.QueueHostLocal(
                "SharedClanMixedAssetStress_FinalCompanionRoster_HostCompanionRosterMatchesInitialBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    AuxValue = "SharedClanMixedAssetStress_Initial",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Client-side final check against the same "_Initial" AuxValue, closing the suite.
            this.QueueRemoteObservation(
                "SharedClanMixedAssetStress_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanMixedAssetStress_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    AuxValue = "SharedClanMixedAssetStress_Initial",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking companion roster returned to the pre-stress baseline");
        }
    }
}
