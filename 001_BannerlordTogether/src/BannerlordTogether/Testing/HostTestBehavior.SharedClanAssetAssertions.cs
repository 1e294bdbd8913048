/*
 * Builds ordered test-step sequences for shared-clan asset scenarios, in which host and client
 * clan parties (caravans and war parties) must keep the right owner slot, actual clan and native
 * clan visibility as the campaign moves between Separate and Shared clan modes. Each Queue* helper
 * only appends work to the behavior's `_steps` collection and runs nothing itself, so the order of
 * calls is the order the suite runs in. Host-side checks send a `TestCommandPacket` with just a
 * key, expected value and timeout. Client-side checks also set `TestId` to the step name, pick
 * `Observe` or `MutateAndPush` as the mode, and carry a description string. The multiple-caravan
 * suite builds on the smaller assertion groups defined here.
 */
using System;
using System.Linq;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.Clan.ClanMember;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using Authority;

namespace BannerlordTogether.Testing;

public partial class HostTestBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Queues the whole multiple-caravan smoke run in five phases. First it checks the
    /// prerequisites. Then it creates a temporary second client caravan and a host caravan fixture,
    /// and checks tracked caravans in Separate mode. Next it joins Shared mode and opens and closes
    /// the clan screen, then leaves back to Separate, checking all tracked caravans at each stage.
    /// Last it tears down every temporary asset. Two abort guards split the run, so no fixture is
    /// created on a broken setup and none is destroyed after a failed assertion.
    /// </summary>
    private void BuildSharedClanMultipleCaravansSmokeSuite()
    {
        // Both peers must report Separate mode before anything is changed. The 30 s budget is the
        // largest in this file and gives the mode time to settle.
        QueueHostObservation("SharedClanMultipleCaravans_HostModeSeparate", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "clan_mode",
            ExpectedString = "Separate",
            TimeoutSeconds = 30f
        });

        // The client copy of the mode check. Its `TestId` repeats the step name so the result
        // reported back can be matched to this step.
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientModeSeparate",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            },
            "waiting for client separate clan mode before multiple-caravan setup");

        // The key is an at-least check, so `ExpectedInt` 2 passes with two or more companions in
        // the local player clan. The description on the next step ties this count to needing a
        // leader for an additional caravan.
        QueueHostLocal(
            "SharedClanMultipleCaravans_HostHasTwoCompanions",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            });

        // Same threshold on the client. One of these companions can lead the extra client-owned
        // caravan created further down.
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientHasTwoCompanions",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientHasTwoCompanions",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            },
            "checking client has enough companions for an additional caravan leader");
        // Baseline before any change: on both peers, each owner slot must already have at least
        // one tracked caravan.
        QueueTrackedCaravanNativeVisibilityAssertions(
            "SharedClanMultipleCaravans_BaselineTrackedCaravans",
            minimumHostCaravans: 1,
            minimumClientCaravans: 1);
        // If any earlier step in the suite failed, the run stops here. This happens before the
        // temporary companion and caravans are created, so a failed prerequisite never leaves
        // fixtures behind.
        QueueAbortSuiteIfPriorFailures(
            "SharedClanMultipleCaravans_PrerequisitesClean",
            "multiple-caravan smoke requires Separate mode, baseline host/client caravans, and at least two companions before mutating temporary assets");

        // A client mutation that makes sure a companion with this exact name exists and answers
        // "ready". The removal step near the end looks the companion up by the same name, so the
        // two strings must stay identical.
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientEnsuresExtraCaravanLeader",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientEnsuresExtraCaravanLeader",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "ensure_local_player_clan_companion_named",
                AuxValue = "BT E2E Extra Caravan Leader",
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            },
            "creating a temporary client companion for the second client-owned caravan");
        // The client caravan baseline is recorded before the create request. The capture step
        // after the delay then runs against a state taken earlier.
        QueueRecordClientCaravanCanonicalBaseline("SharedClanMultipleCaravans");
        // The expected answer is "sent", which confirms only that the create intent went out. It
        // does not confirm that the caravan exists, which is why a fixed wait follows.
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientRequestsSecondCaravanIntent",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientRequestsSecondCaravanIntent",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_client_caravan_create_intent",
                ExpectedString = "sent",
                TimeoutSeconds = 10f
            },
            "asking client to create an additional client-owned caravan with an available companion");
        // An unconditional 3 s wait for the second client caravan to appear before its target is
        // captured.
        QueueDelay("SharedClanMultipleCaravans_WaitForSecondClientCaravan", 3f);
        // Captures the client caravan target that the later disband and mirror-removed steps act
        // on.
        QueueCaptureSharedClanClientCaravanCanonicalTarget("SharedClanMultipleCaravans");

        // Adds the host-owned caravan fixture, which is the host's second tracked caravan.
        QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanMultipleCaravans");
        // Companion baselines are recorded after both fixtures exist, so the temporary leaders are
        // already part of the baseline on each peer.
        QueueHostMutation(
            "SharedClanMultipleCaravans_HostRecordsCompanionBaseline",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            },
            "recording host companion baseline after temporary multiple-caravan fixtures");
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientRecordsCompanionBaseline",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            },
            "recording client companion baseline after temporary multiple-caravan fixtures");
        // The minimums rise from 1 to 2 because each side now has its baseline caravan plus one
        // temporary one (1 + 1 = 2). The same minimums are kept through Shared mode and after
        // leaving.
        QueueTrackedCaravanNativeVisibilityAssertions(
            "SharedClanMultipleCaravans_SeparateBeforeJoin_AllTrackedCaravans",
            minimumHostCaravans: 2,
            minimumClientCaravans: 2);

        // Switches the campaign into Shared mode the way the production flow does.
        QueueHostSharedClanProductionJoin("SharedClanMultipleCaravans_Join");
        // `includeDormantBaseline` is false for this suite, so the joined-state group is queued
        // without its dormant-baseline part.
        QueueSharedClanJoinedStateAssertions(
            "SharedClanMultipleCaravans_Joined",
            includeDormantBaseline: false);
        // Repeats the two-per-owner visibility proof in Shared mode, straight after the join.
        QueueTrackedCaravanNativeVisibilityAssertions(
            "SharedClanMultipleCaravans_Shared_AllTrackedCaravans",
            minimumHostCaravans: 2,
            minimumClientCaravans: 2);
        // Opens and closes the client clan screen while both sides hold two caravans. The
        // visibility check right after confirms that the screen round-trip changed no tracked
        // caravan state.
        QueueClientClanScreenOpenCloseSmoke("SharedClanMultipleCaravans_Shared");
        QueueTrackedCaravanNativeVisibilityAssertions(
            "SharedClanMultipleCaravans_AfterClanScreen_AllTrackedCaravans",
            minimumHostCaravans: 2,
            minimumClientCaravans: 2);

        // Leaves Shared mode, then asserts the restored state and that all four caravans are still
        // tracked in Separate mode.
        QueueSharedClanProductionLeave("SharedClanMultipleCaravans_Leave");
        QueueSharedClanRestoredStateAssertions("SharedClanMultipleCaravans_Restored");
        QueueTrackedCaravanNativeVisibilityAssertions(
            "SharedClanMultipleCaravans_SeparateAfterLeave_AllTrackedCaravans",
            minimumHostCaravans: 2,
            minimumClientCaravans: 2);

        // The second guard. If any assertion above failed, the suite stops before cleanup and the
        // temporary assets are left in place.
        QueueAbortSuiteIfPriorFailures(
            "SharedClanMultipleCaravans_AssertionsCleanBeforeCleanup",
            "multiple-caravan smoke will not destroy temporary assets after failed assertions");

        // Destroys the host caravan fixture. The client must then see that host-caravan mirror
        // count drop to 0 within 20 s.
        QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanMultipleCaravans");
        QueueSharedClanHostCaravanRemoteObservation(
            "SharedClanMultipleCaravans_ClientHostCaravanMirrorRemoved",
            0,
            20f);
        // The leader is removed only after its caravan is gone, and the stored host caravan target
        // is cleared after that.
        QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanMultipleCaravans_RemovesHostCaravanLeader");
        QueueClearSharedClanHostCaravanTarget();
        // Sends the disband intent for the captured second client caravan, then waits up to 20 s
        // for its mirror count to reach 0.
        QueueClientCaravanDisbandMutation("SharedClanMultipleCaravans_ClientSecondCaravanDisbandIntent");
        QueueClientCaravanRemoteObservation(
            "SharedClanMultipleCaravans_ClientSecondCaravanMirrorRemoved",
            0,
            20f);
        // Removes the temporary companion by the same name used at creation, expecting "removed".
        // It runs after the caravan it led has been disbanded.
        QueueRemoteObservation(
            "SharedClanMultipleCaravans_ClientRemovesExtraCaravanLeader",
            new TestCommandPacket
            {
                TestId = "SharedClanMultipleCaravans_ClientRemovesExtraCaravanLeader",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "remove_local_player_clan_companion_named",
                AuxValue = "BT E2E Extra Caravan Leader",
                ExpectedString = "removed",
                TimeoutSeconds = 10f
            },
            "removing the temporary client companion used by the second caravan");
        // A final check that cleanup left no encounter active.
        QueueSharedClanNoEncounterAssertions("SharedClanMultipleCaravans_AfterCleanup");
    }

    /// <summary>
    /// The guard object carries its name and reason. Its `ExecutePriorFailureGuard` method is what
    /// gets queued, so the object stays alive as that step's target until the step runs.
    /// </summary>
    private void QueueAbortSuiteIfPriorFailures(string testId, string reason)
    {
        _steps.Enqueue(new AbortSuiteStep { Owner = this, Name = testId, Detail = reason }.ExecutePriorFailureGuard);
    }

    /// <summary>
    /// Queues the Separate-mode assertion matrix for one client war party, one client caravan, one
    /// host caravan and one host war party. It checks, in order: presence, owner slot, actual clan
    /// id, native clan visibility, that leader names are not raw ids, native caravan count, tracked
    /// caravan visibility and ghost bindings. Every step id starts with `prefix`, so the same group
    /// can be queued under several scenario names.
    /// </summary>
    private void QueueSharedClanSymmetricAssetSeparateAssertions(string prefix)
    {
        // Presence checks expect exactly 1 and allow 20 s. Client-owned assets are checked on both
        // peers, but host-owned assets only from the client side.
        QueueClientWarPartyHostObservation(
            prefix + "_HostClientWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientWarPartyRemoteObservation(
            prefix + "_ClientClientWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientCaravanHostObservation(
            prefix + "_HostClientCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientCaravanRemoteObservation(
            prefix + "_ClientClientCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueSharedClanHostCaravanRemoteObservation(
            prefix + "_ClientHostCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueSharedClanHostWarPartyRemoteObservation(
            prefix + "_ClientHostWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        // Owner-slot checks: client-owned assets are compared against the `GetSecondarySideKey*`
        // values and host-owned assets against the `GetPrimarySideKey*` values. In this mode every
        // asset is checked from both peers.
        QueueClientWarPartyHostStringObservation(
            prefix + "_HostClientWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey11,
            10f);
        QueueClientCaravanHostStringObservation(
            prefix + "_HostClientCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey12,
            10f);
        QueueClientWarPartyRemoteStringObservation(
            prefix + "_ClientClientWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey13,
            10f);
        QueueClientCaravanRemoteStringObservation(
            prefix + "_ClientClientCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey14,
            10f);
        QueueSharedClanHostCaravanHostStringObservation(
            prefix + "_HostHostCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey15,
            10f);
        QueueSharedClanHostWarPartyHostStringObservation(
            prefix + "_HostHostWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey16,
            10f);
        QueueSharedClanHostCaravanRemoteStringObservation(
            prefix + "_ClientHostCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey17,
            10f);
        QueueSharedClanHostWarPartyRemoteStringObservation(
            prefix + "_ClientHostWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey18,
            10f);
        // On the host, client-owned assets are checked through the generic
        // `worldparty_actual_clan_id` key. The client uses its own `client_*_actual_clan_id` keys
        // for the same assets.
        QueueClientWarPartyHostStringObservation(
            prefix + "_HostClientWarPartyRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerLeaderId11,
            10f);
        QueueClientCaravanHostStringObservation(
            prefix + "_HostClientCaravanRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerLeaderId12,
            10f);
        QueueClientWarPartyRemoteStringObservation(
            prefix + "_ClientClientWarPartyLocalClan",
            "client_warparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag13,
            10f);
        QueueClientCaravanRemoteStringObservation(
            prefix + "_ClientClientCaravanLocalClan",
            "client_caravan_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag14,
            10f);
        QueueSharedClanHostCaravanHostStringObservation(
            prefix + "_HostHostCaravanLocalClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag15,
            10f);
        QueueSharedClanHostWarPartyHostStringObservation(
            prefix + "_HostHostWarPartyLocalClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag16,
            10f);
        // Seen from the client, host assets are compared with the `GetLocalizedSideName*` values,
        // unlike the host-side checks of the same assets.
        QueueSharedClanHostCaravanRemoteStringObservation(
            prefix + "_ClientHostCaravanRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetLocalizedSideName05,
            10f);
        QueueSharedClanHostWarPartyRemoteStringObservation(
            prefix + "_ClientHostWarPartyRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetLocalizedSideName06,
            10f);
        // The visibility matrix: each asset counts as native clan visible (1) only on the peer
        // that owns it and hidden (0) on the other. For example, the client war party expects 0 on
        // the host and 1 on the client.
        QueueClientWarPartyHostIntObservation(
            prefix + "_HostClientWarPartyNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueClientCaravanHostIntObservation(
            prefix + "_HostClientCaravanNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueClientWarPartyRemoteIntObservation(
            prefix + "_ClientClientWarPartyNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueClientCaravanRemoteIntObservation(
            prefix + "_ClientClientCaravanNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostCaravanHostIntObservation(
            prefix + "_HostHostCaravanNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostWarPartyHostIntObservation(
            prefix + "_HostHostWarPartyNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostCaravanRemoteIntObservation(
            prefix + "_ClientHostCaravanNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueSharedClanHostWarPartyRemoteIntObservation(
            prefix + "_ClientHostWarPartyNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        // On the client, the host caravan and war party must show a leader name that is not a raw
        // id, so a value of 1 means the check passed.
        QueueSharedClanHostCaravanRemoteIntObservation(
            prefix + "_ClientHostCaravanLeaderNameNotRaw",
            "client_caravan_leader_name_not_raw_id",
            1,
            10f);
        QueueSharedClanHostWarPartyRemoteIntObservation(
            prefix + "_ClientHostWarPartyLeaderNameNotRaw",
            "client_warparty_leader_name_not_raw_id",
            1,
            10f);
        // At least one native caravan must remain in the local player clan on each peer. The
        // client's description limits that native visibility to the local player's own caravan.
        QueueHostLocal(
            prefix + "_HostNativeCaravanCountAtLeastOne",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_native_caravan_count_at_least",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
        QueueRemoteObservation(
            prefix + "_ClientNativeCaravanCountAtLeastOne",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientNativeCaravanCountAtLeastOne",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_native_caravan_count_at_least",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            },
            "checking only the local player's caravan remains native-visible in Separate mode");
        // Uses the default minimum of one tracked caravan per owner slot.
        QueueTrackedCaravanNativeVisibilityAssertions(prefix + "_AllTrackedCaravans");
        // The ghost binding count must be 0 on both peers. Per the client description, this means
        // the remote player's ghost must not be adopted into world-party sync.
        QueueHostLocal(
            prefix + "_HostNoGhostWorldPartyBinding",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_worldparty_registry_binding_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
        QueueRemoteObservation(
            prefix + "_ClientNoGhostWorldPartyBinding",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientNoGhostWorldPartyBinding",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_worldparty_registry_binding_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            },
            "checking the remote-player ghost is not adopted into world-party sync");
    }

    /// <summary>
    /// The Shared-mode version of the Separate matrix, with three differences. Owner-slot checks
    /// for client-owned assets run only on the host, giving six owner-slot steps instead of eight.
    /// The delegate members compared against are different ones. Clan-id step names say
    /// "SharedClan" instead of "LocalClan". Presence, the 0/1 visibility matrix, the leader-name
    /// checks and the ghost-binding checks are the same as in Separate mode.
    /// </summary>
    private void QueueSharedClanSymmetricAssetSharedAssertions(string prefix)
    {
        QueueClientWarPartyHostObservation(
            prefix + "_HostClientWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientWarPartyRemoteObservation(
            prefix + "_ClientClientWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientCaravanHostObservation(
            prefix + "_HostClientCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueClientCaravanRemoteObservation(
            prefix + "_ClientClientCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueSharedClanHostCaravanRemoteObservation(
            prefix + "_ClientHostCaravanPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        QueueSharedClanHostWarPartyRemoteObservation(
            prefix + "_ClientHostWarPartyPresent",
            expectedPresent: 1,
            timeoutSeconds: 20f);
        // Only the host verifies owner slots for client-owned assets here; there is no client-side
        // counterpart in this mode.
        QueueClientWarPartyHostStringObservation(
            prefix + "_HostClientWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey15,
            10f);
        QueueClientCaravanHostStringObservation(
            prefix + "_HostClientCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetSecondarySideKey16,
            10f);
        QueueSharedClanHostCaravanHostStringObservation(
            prefix + "_HostHostCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey19,
            10f);
        QueueSharedClanHostWarPartyHostStringObservation(
            prefix + "_HostHostWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey20,
            10f);
        QueueSharedClanHostCaravanRemoteStringObservation(
            prefix + "_ClientHostCaravanOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey21,
            10f);
        QueueSharedClanHostWarPartyRemoteStringObservation(
            prefix + "_ClientHostWarPartyOwnerSlot",
            "worldparty_owner_slot",
            DelegateCache.Instance11.GetPrimarySideKey22,
            10f);
        QueueClientWarPartyHostStringObservation(
            prefix + "_HostClientWarPartyRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerLeaderId13,
            10f);
        QueueClientCaravanHostStringObservation(
            prefix + "_HostClientCaravanRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerLeaderId14,
            10f);
        // Client-owned assets on the client are checked through the `client_*` clan-id keys,
        // against the `GetPlayerFactionTag17`/`18` values.
        QueueClientWarPartyRemoteStringObservation(
            prefix + "_ClientClientWarPartySharedClan",
            "client_warparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag17,
            10f);
        QueueClientCaravanRemoteStringObservation(
            prefix + "_ClientClientCaravanSharedClan",
            "client_caravan_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag18,
            10f);
        QueueSharedClanHostCaravanHostStringObservation(
            prefix + "_HostHostCaravanSharedClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag19,
            10f);
        QueueSharedClanHostWarPartyHostStringObservation(
            prefix + "_HostHostWarPartySharedClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetPlayerFactionTag20,
            10f);
        QueueSharedClanHostCaravanRemoteStringObservation(
            prefix + "_ClientHostCaravanRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetLocalizedSideName07,
            10f);
        QueueSharedClanHostWarPartyRemoteStringObservation(
            prefix + "_ClientHostWarPartyRemoteClan",
            "worldparty_actual_clan_id",
            DelegateCache.Instance11.GetLocalizedSideName08,
            10f);
        // The expected visibility values are the same as in Separate mode: joining Shared mode
        // must not make the other peer's assets native clan visible.
        QueueClientWarPartyHostIntObservation(
            prefix + "_HostClientWarPartyNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueClientCaravanHostIntObservation(
            prefix + "_HostClientCaravanNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueClientWarPartyRemoteIntObservation(
            prefix + "_ClientClientWarPartyNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueClientCaravanRemoteIntObservation(
            prefix + "_ClientClientCaravanNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostCaravanHostIntObservation(
            prefix + "_HostHostCaravanNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostWarPartyHostIntObservation(
            prefix + "_HostHostWarPartyNativeVisible",
            "worldparty_native_clan_visible",
            1,
            10f);
        QueueSharedClanHostCaravanRemoteIntObservation(
            prefix + "_ClientHostCaravanNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueSharedClanHostWarPartyRemoteIntObservation(
            prefix + "_ClientHostWarPartyNativeHidden",
            "worldparty_native_clan_visible",
            0,
            10f);
        QueueSharedClanHostCaravanRemoteIntObservation(
            prefix + "_ClientHostCaravanLeaderNameNotRaw",
            "client_caravan_leader_name_not_raw_id",
            1,
            10f);
        QueueSharedClanHostWarPartyRemoteIntObservation(
            prefix + "_ClientHostWarPartyLeaderNameNotRaw",
            "client_warparty_leader_name_not_raw_id",
            1,
            10f);
        QueueHostLocal(
            prefix + "_HostNativeCaravanCountAtLeastOne",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_native_caravan_count_at_least",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
        // Passes with one or more native caravans. The description here refers to Shared mode's
        // native player-clan state.
        QueueRemoteObservation(
            prefix + "_ClientNativeCaravanCountAtLeastOne",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientNativeCaravanCountAtLeastOne",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_native_caravan_count_at_least",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            },
            "checking only the local player's caravans consume native player-clan state in Shared mode");
        QueueTrackedCaravanNativeVisibilityAssertions(prefix + "_AllTrackedCaravans");
        QueueHostLocal(
            prefix + "_HostNoGhostWorldPartyBinding",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_worldparty_registry_binding_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
        QueueRemoteObservation(
            prefix + "_ClientNoGhostWorldPartyBinding",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientNoGhostWorldPartyBinding",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "ghost_worldparty_registry_binding_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            },
            "checking the remote-player ghost is not adopted into world-party sync");
    }

    /// <summary>
    /// Queues four steps per owner slot, eight in all. On host and client, a tracked caravan count
    /// of at least the minimum is checked first, then that the native-visibility mismatch count is
    /// 0. The counts come first so that a 0 mismatch result is not reached with no caravans to
    /// compare.
    /// </summary>
    private void QueueTrackedCaravanNativeVisibilityAssertions(
        string prefix,
        int minimumHostCaravans = 1,
        int minimumClientCaravans = 1)
    {
        // Two owner slots are checked. `LayerKind.Value1` takes the host minimum and `Value2` the
        // client minimum.
        foreach (var owner in new[] { LayerKind.Value1, LayerKind.Value2 })
        {
            // The owner's string form serves both as part of the step id and as the packet's
            // `AuxValue`, so host and client queries name the same slot.
            string ownerKey = owner.ToString();
            // For example, with `minimumHostCaravans` 2 and `minimumClientCaravans` 2, both count
            // steps for `Value1` expect 2. With the defaults, every count step expects 1.
            int minimum = owner == LayerKind.Value1 ? minimumHostCaravans : minimumClientCaravans;
            QueueHostLocal(
                prefix + "_Host" + ownerKey + "TrackedCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "worldparty_caravan_count_for_owner_slot_at_least",
                    AuxValue = ownerKey,
                    ExpectedInt = minimum,
                    TimeoutSeconds = 10f
                });
            QueueRemoteObservation(
                prefix + "_Client" + ownerKey + "TrackedCaravanCountAtLeastOne",
                new TestCommandPacket
                {
                    TestId = prefix + "_Client" + ownerKey + "TrackedCaravanCountAtLeastOne",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "worldparty_caravan_count_for_owner_slot_at_least",
                    AuxValue = ownerKey,
                    ExpectedInt = minimum,
                    TimeoutSeconds = 10f
                },
                "checking tracked " + ownerKey + " caravans exist before aggregate native-visibility proof");
            // A mismatch count of 0 means every tracked caravan of this owner slot has the native
            // visibility expected on the peer that checks it.
            QueueHostLocal(
                prefix + "_Host" + ownerKey + "NativeVisibilityMismatches",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "worldparty_caravan_native_visibility_mismatch_count",
                    AuxValue = ownerKey,
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                });
            QueueRemoteObservation(
                prefix + "_Client" + ownerKey + "NativeVisibilityMismatches",
                new TestCommandPacket
                {
                    TestId = prefix + "_Client" + ownerKey + "NativeVisibilityMismatches",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "worldparty_caravan_native_visibility_mismatch_count",
                    AuxValue = ownerKey,
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                },
                "checking every tracked " + ownerKey + " caravan has the expected native clan visibility");
        }
    }

    /// <summary>
    /// Three client-side checks with 10 s each: the client war party's canonical leader and its
    /// client-visible leader, and the client caravan's canonical leader, each compared with a
    /// `GetCampaignTextId*` value.
    /// </summary>
    private void QueueClientAssetCanonicalLeaderAssertions(string prefix)
    {
        QueueClientWarPartyRemoteStringObservation(
            prefix + "_ClientWarPartyLeaderMatchesRegistry",
            "client_warparty_canonical_leader_id",
            DelegateCache.Instance11.GetCampaignTextId01,
            10f);
        QueueClientWarPartyRemoteStringObservation(
            prefix + "_ClientWarPartyVisibleLeaderMatchesRegistry",
            "client_warparty_client_visible_leader_id",
            DelegateCache.Instance11.GetCampaignTextId02,
            10f);
        QueueClientCaravanRemoteStringObservation(
            prefix + "_ClientCaravanLeaderMatchesRegistry",
            "client_caravan_canonical_leader_id",
            DelegateCache.Instance11.GetCampaignTextId03,
            10f);
    }

    /// <summary>
    /// Queues a step that captures the client companion assets already present, under the given
    /// prefix.
    /// </summary>
    private void QueueCaptureExistingClientCompanionAssets(string prefix)
    {
        _steps.Enqueue(new CaptureClientAssetsStep { Prefix = prefix, Owner = this }.ExecuteCaptureClientAssets);
    }

    /// <summary>
    /// Queues a step whose `ExecuteFindLatestWarParty` method stores the latest client war party as
    /// the target for later war-party checks.
    /// </summary>
    private void QueueCaptureLatestClientWarPartyTarget(string testId)
    {
        _steps.Enqueue(new CaptureWarPartyTargetStep { Owner = this, Name = testId }.ExecuteFindLatestWarParty);
    }

    /// <summary>
    /// Both peers must report the ghost party's bottom tracker marker as present (1). These are the
    /// only checks in this file aimed at `TestTargetKind.GhostParty`.
    /// </summary>
    private void QueueSharedClanBottomTrackerAssertions(string prefix)
    {
        QueueHostLocal(
            prefix + "_HostGhostBottomTrackerMarkerPresent",
            new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_bottom_tracker_marker_present",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
        QueueRemoteObservation(
            prefix + "_ClientGhostBottomTrackerMarkerPresent",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientGhostBottomTrackerMarkerPresent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_bottom_tracker_marker_present",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            },
            "checking the client's shared-mode remote player party has a bottom tracker marker");
    }

    /// <summary>
    /// Four client steps: open the clan screen, wait 3 s, close it, then read whether the screen is
    /// still active.
    /// </summary>
    private void QueueClientClanScreenOpenCloseSmoke(string prefix)
    {
        QueueRemoteObservation(
            prefix + "_ClientOpensClanScreen",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientOpensClanScreen",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "open_clan_screen",
                ExpectedString = "opened",
                TimeoutSeconds = 10f
            },
            "opening the client clan screen during mixed asset stress");
        // A fixed 3 s hold while the screen is open before it is closed.
        QueueDelay(prefix + "_ClientClanScreenStability", 3f);
        QueueRemoteObservation(
            prefix + "_ClientClosesClanScreen",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientClosesClanScreen",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "close_clan_screen",
                ExpectedString = "closed",
                TimeoutSeconds = 10f
            },
            "closing the client clan screen after mixed asset stress");
        // Reads `clan_screen_active` as a separate check, so the smoke fails if the screen stays
        // active even after the close command answered "closed".
        QueueRemoteObservation(
            prefix + "_ClientClanScreenClosed",
            new TestCommandPacket
            {
                TestId = prefix + "_ClientClanScreenClosed",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_screen_active",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            },
            "checking the client clan screen closed");
    }
}
