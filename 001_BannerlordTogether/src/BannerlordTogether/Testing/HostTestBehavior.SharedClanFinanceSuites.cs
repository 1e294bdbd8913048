/*
 * Builds the shared-clan and finance smoke suites for the host test behavior by queueing test
 * steps in the order they must run. Host-side checks go through QueueHostLocal or
 * QueueHostObservation, and host actions go through QueueHostMutation with a description.
 * Client-side steps go through QueueRemoteObservation, whose packet repeats the step name as
 * TestId and sets Mode to Observe for checks or MutateAndPush where the client must act. Each
 * suite first waits for Separate clan mode and zero-asset baselines, then sets up temporary
 * fixtures, and restores them before its final no-encounter assertions, so the next suite can
 * start from the same baseline.
 */
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the full fief remap flow. It gives a fief to the remote client clan, runs and
        /// confirms the host preflight under the TransferRemapPrototype policy, and joins the
        /// clans. It then checks the fief now counts for the host, checks that leaving is blocked
        /// while the fief is held, and restores the owner before the production leave. Later steps
        /// depend on state left by earlier ones, so reordering them breaks the suite.
        /// </summary>
        private void BuildSharedClanFiefTransferRemapPrototypeSmokeSuite()
        {
            // Host must reach Separate mode first; the 30-second timeout is longer than most later
            // checks because the session may still be settling when the suite starts.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            // The client is checked for the same Separate mode, so both sides start unjoined
            // before any fixture is created.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before fief transfer prototype");

            // Zero-fief baselines on both sides let the later count of 1 after the join be
            // credited to the remap and not to a fief held beforehand.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostStartsNoOwnedFiefs",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Client-side counterpart of the zero-fief baseline, using Observe mode so the client
            // only reports and does not change anything.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientStartsNoOwnedFiefs",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientStartsNoOwnedFiefs",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking client starts with no owned fiefs before fief transfer prototype");

            // The fixture gives one governor-free fief to the synthetic remote client clan on the
            // host. The next three checks confirm the host sees exactly that asset mix.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostCreatesRemoteNoGovernorFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_create_remote_owner_no_governor",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one clean governor-free fief to the synthetic remote client clan on the host");

            // Host's view of the client's assets must hold exactly one Fief entry, which is the
            // fixture just created.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostKnownClientOneFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_host_known_client_asset_kind_count",
                    AuxValue = "Fief",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // Zero GovernorAssignment entries confirms the fixture fief has no governor. The later
            // preflight expects zero blockers, so a governor here would change that outcome.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostKnownClientNoGovernor",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_host_known_client_asset_kind_count",
                    AuxValue = "GovernorAssignment",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Zero HostileAssetLocation entries, so the only asset kind in play for the preflight
            // is the one fief.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostKnownClientNoHostileAsset",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_host_known_client_asset_kind_count",
                    AuxValue = "HostileAssetLocation",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });

            // Requests the preflight with the TransferRemapPrototype fief policy. The mutation
            // only reports "requested", so the outcome is read back by the observations that
            // follow.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostRequestsTransferPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_host_shared_clan_preflight_fief_transfer_prototype",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f,
                },
                "requesting host preflight with selected TransferRemapPrototype fief policy");
            // A transferable fief is expected to produce NeedsConfirmation rather than Allowed
            // until the warning is confirmed; 20 seconds covers the round trip.
            QueueHostObservation(
                "SharedClanFiefTransferRemapPrototype_HostPreflightNeedsConfirmation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "NeedsConfirmation",
                    TimeoutSeconds = 20f,
                });
            // The preflight request itself must list one Fief asset, matching the host-known
            // client count checked above.
            QueueHostObservation(
                "SharedClanFiefTransferRemapPrototype_HostPreflightOneFiefAsset",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_request_asset_kind_count",
                    AuxValue = "Fief",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // Zero blockers means the fief is only a confirmable warning; a blocker here would
            // stop the confirm step from turning the outcome into Allowed.
            QueueHostObservation(
                "SharedClanFiefTransferRemapPrototype_HostPreflightNoBlockers",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Confirming must come after NeedsConfirmation is observed, otherwise there is no
            // pending warning to confirm.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostConfirmsTransferPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "confirm_host_shared_clan_preflight",
                    ExpectedString = "confirmed",
                    TimeoutSeconds = 10f,
                },
                "confirming the selected fief transfer prototype warning");
            // After confirmation the last outcome flips to Allowed, which the join apply below
            // needs.
            QueueHostObservation(
                "SharedClanFiefTransferRemapPrototype_HostPreflightAllowed",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Allowed",
                    TimeoutSeconds = 20f,
                });

            // Companion roster baselines are recorded on both sides before the join, ahead of the
            // joined-state assertions that pass includeDormantBaseline.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "recording host companion baseline before selected fief remap join");
            // MutateAndPush makes the client record its own baseline, since the host cannot take a
            // roster snapshot of the client's local companions.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "recording client companion baseline before selected fief remap join");

            // Applies the host-approved join together with the fief remap; "requested" only
            // confirms submission, and the client-side results are observed next.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostAppliesJoinAndRemap",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "apply_host_shared_clan_join",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f,
                },
                "applying host-approved shared-clan join and fief remap");
            // The client first reports the join apply as Planned, showing it received the host's
            // plan before applying it.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientJoinApplyPlanned",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientJoinApplyPlanned",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_join_apply_last_outcome",
                    ExpectedString = "Planned",
                    TimeoutSeconds = 20f,
                },
                "checking client received planned join apply for fief remap prototype");
            // A value of 1 means the client applied the shared-clan presentation state; this is
            // checked after Planned because it follows from that plan.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientNativeJoinApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientNativeJoinApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_native_probe_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                },
                "checking client applied shared-clan presentation state");
            // Shared joined-state checks reused across suites, prefixed with this suite's name and
            // including the companion baselines recorded before the join.
            QueueSharedClanJoinedStateAssertions("SharedClanFiefTransferRemapPrototype_Joined", includeDormantBaseline: true);

            // Host now counts one owned fief, up from the zero baseline, which shows the remote
            // clan's fief was remapped into the shared clan.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostOwnsTransferredFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f,
                });
            // A value of 1 means the host's deep cache for the fixture fief matches after the
            // remap.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostTransferredFiefCacheMatches",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_fief_fixture_deep_cache_matches",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // Client must converge to one fief too; the 20-second timeout allows for the sync to
            // reach the client after the host remap.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientKeepsTransferredFief",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientKeepsTransferredFief",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f,
                },
                "checking client converges to one shared-mode fief after host remap");

            // No TimeoutSeconds is set on this and the next packet, so the packet's default
            // applies.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostOpensBtActionMenuSharedWithFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened",
                },
                "opening host BT action menu with the remapped fief still owned");
            // Selecting the leave action produces a leave preview while the remapped fief is still
            // owned.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostSelectsLeavePreviewWithFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "select_bt_action_shared_clan_leave",
                    ExpectedString = "selected",
                },
                "checking leave remains blocked until the fief is restored");
            // Leave must be Blocked while the shared clan holds the fief; this proves leaving
            // cannot carry the remapped fief away.
            QueueHostObservation(
                "SharedClanFiefTransferRemapPrototype_HostLeavePreviewBlockedByFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 20f,
                });

            // Restores the fief to its original owner, using the native-sync variant of the
            // restore so the client is updated as well.
            QueueHostMutation(
                "SharedClanFiefTransferRemapPrototype_HostRestoresTransferredFief",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_restore_owner_native_sync",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f,
                },
                "restoring the fief to the original owner so shared-clan leave can proceed");
            // Host fief count drops back to zero after the restore, matching the starting
            // baseline.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostNoOwnedFiefsAfterRestore",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // The client must also reach zero, which shows the restore-owner packet removed the
            // client's mirror of the fief.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientNoOwnedFiefsAfterRestore",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientNoOwnedFiefsAfterRestore",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_fief_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f,
                },
                "checking restore owner packet removes the client fief mirror");

            // With the fief restored, the leave preview is no longer blocked by it, so the
            // production leave path can run.
            QueueSharedClanProductionLeave("SharedClanFiefTransferRemapPrototype_LeaveAfterRestore");
            // After leaving, the host's preflight collector must find no Fief assets, confirming
            // nothing from the fixture remains attributed locally.
            QueueHostLocal(
                "SharedClanFiefTransferRemapPrototype_HostCollectorNoFiefsAfterLeave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Fief",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Same collector check on the client, in Observe mode.
            QueueRemoteObservation(
                "SharedClanFiefTransferRemapPrototype_ClientCollectorNoFiefsAfterLeave",
                new TestCommandPacket
                {
                    TestId = "SharedClanFiefTransferRemapPrototype_ClientCollectorNoFiefsAfterLeave",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Fief",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking final client collector has no fiefs after restore and leave");
            // Final shared assertions about encounters, run last so they cover the whole flow
            // above.
            QueueSharedClanNoEncounterAssertions("SharedClanFiefTransferRemapPrototype");
        }

        /// <summary>
        /// Queues a probe where the host temporarily owns a real workshop during a local preflight.
        /// It expects NeedsConfirmation with no workshop side-effects blocker code and no cleanup
        /// candidates, then restores the workshop. Only the host side is changed; the client is
        /// observed once to see that it gains no workshop.
        /// </summary>
        private void BuildSharedClanWorkshopLiveBlockerSmokeSuite()
        {
            // Separate mode on host and client is required before the workshop fixture is created.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            QueueRemoteObservation(
                "SharedClanWorkshopLiveBlocker_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopLiveBlocker_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before live workshop blocker probe");

            // Zero-workshop baseline, so the count of 1 after creation is attributable to the
            // fixture.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });

            // Reassigns one NPC workshop to the host player; it is restored at the end of this
            // suite.
            QueueHostMutation(
                "SharedClanWorkshopLiveBlocker_HostCreatesOwnedWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one NPC workshop to the host player");
            // The host now owns exactly one workshop.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostOwnsOneWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // A value of 1 means the fixture workshop's owner is the main hero, which the count
            // alone does not prove.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_FixtureOwnedByMain",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_owned_by_main",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // The preflight collector must pick up the workshop as one Workshop asset; otherwise
            // the preflight below would not involve it at all.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostCollectorSeesWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Workshop",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // In Separate mode the client must still own zero workshops, because generic workshop
            // sync is expected to stay suppressed until the clans are joined.
            QueueRemoteObservation(
                "SharedClanWorkshopLiveBlocker_ClientStillNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopLiveBlocker_ClientStillNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking separate-mode generic workshop sync remains suppressed");

            // Runs the local preflight with the real workshop fixture owned.
            QueueHostMutation(
                "SharedClanWorkshopLiveBlocker_HostRequestsLocalPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_preflight_local",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f,
                },
                "requesting shared-clan preflight with the real owned workshop fixture");
            // The owned workshop must lead to NeedsConfirmation, not a hard block.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostPreflightNeedsConfirmation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "NeedsConfirmation",
                    TimeoutSeconds = 20f,
                });
            // Counts occurrences of the "workshop-side-effects-unproven" blocker code; zero means
            // the workshop did not raise that blocker.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_NoWorkshopBlockerCode",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "workshop-side-effects-unproven",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Zero cleanup candidates from the last preflight.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_NoCleanupCandidate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_cleanup",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });

            // Returns the workshop to its previous owner so later suites start with zero owned
            // workshops.
            QueueHostMutation(
                "SharedClanWorkshopLiveBlocker_HostRestoresWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_restore",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f,
                },
                "restoring the workshop to its previous owner");
            // The host's workshop count returns to the zero baseline after the restore.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostRestoredNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // The collector no longer sees a Workshop asset after the restore.
            QueueHostLocal(
                "SharedClanWorkshopLiveBlocker_HostCollectorRestoredNoWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Workshop",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Shared encounter checks close the suite.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopLiveBlocker");
        }

        /// <summary>
        /// Thin wrapper around the reusable workshop sale probe. It turns off the finance warehouse
        /// and daily tick variants, then runs the shared encounter checks.
        /// </summary>
        private void BuildSharedClanWorkshopSaleProbeSmokeSuite()
        {
            // Both include flags are false, so only the base sale probe steps are queued under
            // this prefix.
            QueueSharedClanWorkshopSaleProbe(
                "SharedClanWorkshopSaleProbe",
                includeFinanceWarehouseProbe: false,
                includeDailyTickProbe: false);
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopSaleProbe");
        }

        /// <summary>
        /// Queues checks that the old finance split paths stay inactive. The probe counters are
        /// reset on both sides, packet and clan-gold probes are driven while temporary fief and
        /// workshop fixtures exist, and the split counters are then asserted to be zero on host and
        /// client.
        /// </summary>
        private void BuildSharedClanFinanceNoSplitSmokeSuite()
        {
            // Both sides must be in Separate mode before the counters are reset.
            QueueHostLocal(
                "SharedClanFinanceNoSplit_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before finance no-split checks");

            // Counters are reset first so the zero-count assertions at the end only reflect
            // activity from this suite.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostResetCounters",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "reset_finance_split_probe_counters",
                    ExpectedString = "reset",
                    TimeoutSeconds = 5f,
                },
                "resetting host finance split probe counters");
            // The client resets its own counters via MutateAndPush, since host and client keep
            // separate counters.
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientResetCounters",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientResetCounters",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "reset_finance_split_probe_counters",
                    ExpectedString = "reset",
                    TimeoutSeconds = 5f,
                },
                "resetting client finance split probe counters");

            // Sends a bare caravan income packet on the host and expects "ignored". The step also
            // sets an ExpectedInt that the probe result must match, and per its description host
            // gold must not change.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostBareCaravanIncomeIgnored",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_finance_bare_caravan_income_packet_probe",
                    ExpectedString = "ignored",
                    ExpectedInt = 111,
                    TimeoutSeconds = 5f,
                },
                "proving a legacy bare caravan income packet no longer changes host gold");
            // Same bare-packet probe run on the client, which is expected to ignore it too.
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientBareCaravanIncomeIgnored",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientBareCaravanIncomeIgnored",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_finance_bare_caravan_income_packet_probe",
                    ExpectedString = "ignored",
                    ExpectedInt = 111,
                    TimeoutSeconds = 5f,
                },
                "proving a legacy bare caravan income packet no longer changes client gold");
            // Contrast case: a caravan finance packet that carries a nonzero sync id must still be
            // "recorded" into the client proxy, so ignoring bare packets does not drop valid ones.
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientSyncIdCaravanIncomeRecorded",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientSyncIdCaravanIncomeRecorded",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_finance_syncid_caravan_income_packet_probe",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "proving a nonzero sync-id caravan finance packet still records into the client proxy");

            // A directly owned fief fixture is created first so the shared finance postfix path
            // runs during the clan gold probe.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostCreatesFiefFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_create_direct_owner",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one fief so the shared finance postfix is exercised");
            // A workshop fixture is added next, giving the clan gold calculation a player-owned
            // workshop to process.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostCreatesWorkshopFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one workshop to exercise fief-backed clan finance calculation");
            // The probe runs while both fixtures exist. Any workshop split correction it triggered
            // would show up in the counter checked below.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostWorkshopClanGoldProbe",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_finance_workshop_clan_gold_probe",
                    ExpectedString = "probed",
                    TimeoutSeconds = 10f,
                },
                "running fief-backed clan gold calculation with a player-owned workshop and no workshop split correction");
            // Fixtures are removed in reverse order of creation: workshop first, then fief.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostRestoresWorkshopFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_restore",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f,
                },
                "restoring the temporary workshop owner after finance no-split probe");
            // The fief is restored with the plain restore-owner request, not the native-sync
            // variant used in the remap suite.
            QueueHostMutation(
                "SharedClanFinanceNoSplit_HostRestoresFiefFixture",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_fief_fixture_restore_owner",
                    ExpectedString = "restored",
                    TimeoutSeconds = 10f,
                },
                "restoring the temporary fief owner after finance no-split probe");

            // The host's old caravan split send counter must still be zero after all the probes
            // above.
            QueueHostLocal(
                "SharedClanFinanceNoSplit_HostCaravanSplitSendCountZero",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "finance_caravan_split_send_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Client counterpart of the caravan split send counter check.
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientCaravanSplitSendCountZero",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientCaravanSplitSendCountZero",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "finance_caravan_split_send_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking client old caravan split send counter stayed zero");
            // The host's workshop split correction counter must be zero even though the workshop
            // clan gold probe ran.
            QueueHostLocal(
                "SharedClanFinanceNoSplit_HostWorkshopSplitCorrectionCountZero",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "finance_workshop_split_correction_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // Client counterpart of the workshop split correction check.
            QueueRemoteObservation(
                "SharedClanFinanceNoSplit_ClientWorkshopSplitCorrectionCountZero",
                new TestCommandPacket
                {
                    TestId = "SharedClanFinanceNoSplit_ClientWorkshopSplitCorrectionCountZero",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "finance_workshop_split_correction_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking client old workshop split correction counter stayed zero");
            // Shared encounter checks close the finance suite.
            QueueSharedClanNoEncounterAssertions("SharedClanFinanceNoSplit");
        }

        /// <summary>
        /// Queues a reproduction of a client caravan finance payout. Once both sides are Separate,
        /// it captures existing client companion assets, waits until host and client each see one
        /// client caravan, and then runs a snapshot probe whose step name states the safe delta is
        /// payable once.
        /// </summary>
        private void BuildClientCaravanFinancePayoutReproSmokeSuite()
        {
            // Separate mode on both sides comes first, as in the other suites.
            QueueHostLocal(
                "ClientCaravanFinancePayoutRepro_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            QueueRemoteObservation(
                "ClientCaravanFinancePayoutRepro_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "ClientCaravanFinancePayoutRepro_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before client caravan finance payout repro");

            // Existing client companion assets are captured before the caravan checks, under this
            // suite's prefix.
            QueueCaptureExistingClientCompanionAssets("ClientCaravanFinancePayoutRepro");
            // The host must observe one client caravan within 20 seconds.
            QueueClientCaravanHostObservation(
                "ClientCaravanFinancePayoutRepro_HostClientCaravanPresent",
                1,
                20f);
            // The client must observe the same single caravan, so both sides agree before the
            // payout probe runs.
            QueueClientCaravanRemoteObservation(
                "ClientCaravanFinancePayoutRepro_ClientClientCaravanPresent",
                1,
                20f);
            // Runs only after both sides agree on one caravan, so the probe works with a single
            // known caravan.
            QueueClientCaravanFinanceSnapshotPayableProbe("ClientCaravanFinancePayoutRepro_SnapshotSafeDeltaPayableOnce");
            // Shared encounter checks end the suite.
            QueueSharedClanNoEncounterAssertions("ClientCaravanFinancePayoutRepro");
        }
    }
}
