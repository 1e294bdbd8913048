/*
 * Builds two scripted host/client smoke suites for shared-clan behaviour. Each step is a
 * TestCommandPacket naming a campaign probe or action by Key, with the string or int it must yield
 * and an optional timeout. The steps are handed, in call order, to host helpers (observation,
 * mutation, local check) or to QueueRemoteObservation for the client. The menu-flow suite walks
 * the BT action menu from separate mode through join preflight, confirmation and apply, then
 * through leave preview and apply, checking which side may act and which side shows the popup. The
 * companion suite proves a fixture with companions on both sides keeps the roster policy across a
 * production join and leave.
 */
using System.Linq;
using BannerlordTogether.UI;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.TroopSuppliers;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.LinQuick;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Steps run as one ordered script, and most expectations hold only because of earlier
        /// steps. Join is expected enabled only before the join is applied, and leave only after
        /// it, so moving a block breaks the later checks. Host packets carry no TestId or Mode.
        /// Every client packet repeats its step name as TestId and picks Observe (read a probe) or
        /// MutateAndPush (perform an action on the client).
        /// </summary>
        private void BuildSharedClanMenuFlowSmokeSuite()
        {
            // Both peers must report Separate before any menu is opened, because the
            // enabled/disabled expectations that follow assume separate mode. The 30 second
            // timeout allows for a slow session start.
            QueueHostObservation(
                "SharedClanMenuFlow_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Client half of the same precondition, waited on from the host side with a message
            // shown while pending.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before opening BT action menus");

            // The baseline is taken before the join so the final comparison after leave has a
            // reference. If this step is dropped, that later roster check has nothing to compare
            // against.
            QueueHostMutation(
                "SharedClanMenuFlow_HostRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion roster baseline before shared-clan join");
            // MutateAndPush makes the client record its own baseline, since each side compares
            // against its own roster.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientRecordsCompanionRosterBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion roster baseline before shared-clan join");

            // Opening the menu is an action that returns "opened". It sets no TimeoutSeconds,
            // unlike the waiting observations around it.
            QueueHostMutation(
                "SharedClanMenuFlow_HostOpensBtActionMenuSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened"
                },
                "opening host BT action menu in separate clan mode");
            // Local checks read flags as ints, where 1 means true and 0 means false. This one
            // confirms the open call actually produced a menu before its buttons are inspected.
            QueueHostLocal(
                "SharedClanMenuFlow_HostMenuOpened",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_has_opened",
                    ExpectedInt = 1
                });
            // In separate mode the host may start a join, so the join entry is expected enabled
            // (1).
            QueueHostLocal(
                "SharedClanMenuFlow_HostJoinEnabledInSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_join_enabled",
                    ExpectedInt = 1
                });
            // Leave has nothing to undo while still separate, so it must be disabled (0).
            QueueHostLocal(
                "SharedClanMenuFlow_HostLeaveDisabledInSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_leave_enabled",
                    ExpectedInt = 0
                });
            // The client opens its own menu so its button states can be read. The 10 second
            // timeout covers the round trip.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientOpensBtActionMenuSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientOpensBtActionMenuSeparate",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened",
                    TimeoutSeconds = 10f
                },
                "opening client BT action menu in separate clan mode");
            // Clan sharing is host-controlled, so the client's join entry must be disabled even in
            // separate mode.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientJoinDisabledHostOnly",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientJoinDisabledHostOnly",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_join_enabled",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client shared-clan join action is disabled");
            // The disabled reason is compared as an exact string. Any change to the user-facing
            // text must be mirrored here and in the leave reason check.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientJoinHostOnlyReason",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientJoinHostOnlyReason",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_join_disabled_reason",
                    ExpectedString = "Only the host can change clan sharing.",
                    TimeoutSeconds = 5f
                },
                "checking client shared-clan join disabled reason");

            // Selecting the join entry starts a preview rather than a join. The join itself
            // happens only at the later apply step.
            QueueHostMutation(
                "SharedClanMenuFlow_HostSelectsJoinPreview",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "select_bt_action_shared_clan_join",
                    ExpectedString = "selected"
                },
                "selecting host shared-clan join preview from the BT action menu");
            // The first preflight outcome must be NeedsConfirmation, meaning the join is gated
            // behind a warning the host has to accept.
            QueueHostObservation(
                "SharedClanMenuFlow_HostPreflightNeedsConfirmation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "NeedsConfirmation",
                    TimeoutSeconds = 20f
                });
            // The host is the side whose UI the preflight targets (1), so the popup is shown
            // there.
            QueueHostLocal(
                "SharedClanMenuFlow_HostPreflightTargetsLocalUi",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_ui_targeted",
                    ExpectedInt = 1
                });
            // Title of the warning shown before confirmation. After confirmation it changes to the
            // "ready" title checked below.
            QueueHostLocal(
                "SharedClanMenuFlow_HostPreflightConfirmationTitle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_title",
                    ExpectedString = "Join shared clan"
                });
            // The client still has to receive the preflight presentation model (has_presentation =
            // 1), even though it does not display it.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientPreflightDoesNotTargetUi",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientPreflightDoesNotTargetUi",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_has_presentation",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking client received the preflight presentation model");
            // The client keeps the result but must not be the UI target (0), so only the host owns
            // the popup.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientPreflightUiTargetSkipped",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientPreflightUiTargetSkipped",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_ui_targeted",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client stores the preflight result without owning the popup");

            // Accepting the warning is a separate action that returns "confirmed".
            QueueHostMutation(
                "SharedClanMenuFlow_HostConfirmsPreflight",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "confirm_host_shared_clan_preflight",
                    ExpectedString = "confirmed"
                },
                "confirming host shared-clan preflight warning");
            // After confirmation the same outcome probe must move from NeedsConfirmation to
            // Allowed.
            QueueHostObservation(
                "SharedClanMenuFlow_HostPreflightAllowed",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Allowed",
                    TimeoutSeconds = 20f
                });
            // The title change distinguishes the confirmed state from the initial warning.
            QueueHostLocal(
                "SharedClanMenuFlow_HostPreflightAllowedTitle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_title",
                    ExpectedString = "Join shared clan ready"
                });

            // The host only gets "requested" back, and the effect is checked on the client in the
            // steps that follow.
            QueueHostMutation(
                "SharedClanMenuFlow_HostAppliesJoin",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "apply_host_shared_clan_join",
                    ExpectedString = "requested"
                },
                "applying host-approved shared-clan join");
            // The client reports the join apply outcome as Planned, while the leave apply outcome
            // checked later is Applied. Each expected word is specific to its probe.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientJoinApplyPlanned",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientJoinApplyPlanned",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_join_apply_last_outcome",
                    ExpectedString = "Planned",
                    TimeoutSeconds = 20f
                },
                "checking client received shared-clan join apply result");
            // The native probe flag (1) checks that the join changed the client's clan
            // presentation, not just the outcome record.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientJoinNativeProbeApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientJoinNativeProbeApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_native_probe_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking join apply changed client clan presentation");
            // The joined-state assertions are reused by other suites. The step prefix names their
            // results, and true is passed through to them.
            QueueSharedClanJoinedStateAssertions(
                "SharedClanMenuFlow_Joined",
                true);

            // Reopens the host menu now that the clan is shared, so the button states are read
            // fresh.
            QueueHostMutation(
                "SharedClanMenuFlow_HostOpensBtActionMenuShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened"
                },
                "opening host BT action menu in shared clan mode");
            // These are the inverse of the separate-mode expectations. Join is now disabled
            // because the clan is already shared.
            QueueHostLocal(
                "SharedClanMenuFlow_HostJoinDisabledInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_join_enabled",
                    ExpectedInt = 0
                });
            // Leave becomes available only after a successful join.
            QueueHostLocal(
                "SharedClanMenuFlow_HostLeaveEnabledInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_leave_enabled",
                    ExpectedInt = 1
                });
            // The client reopens its menu in shared mode so its leave entry can be inspected.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientOpensBtActionMenuShared",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientOpensBtActionMenuShared",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened",
                    TimeoutSeconds = 10f
                },
                "opening client BT action menu in shared clan mode");
            // As with join, leave stays host-only and must be disabled on the client.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveDisabledHostOnly",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveDisabledHostOnly",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_leave_enabled",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client shared-clan leave action is disabled");
            // The same exact reason text as the join check, so both entries share one message.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveHostOnlyReason",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveHostOnlyReason",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_action_menu_shared_leave_disabled_reason",
                    ExpectedString = "Only the host can change clan sharing.",
                    TimeoutSeconds = 5f
                },
                "checking client shared-clan leave disabled reason");

            // Selecting leave produces a preview, mirroring the join selection.
            QueueHostMutation(
                "SharedClanMenuFlow_HostSelectsLeavePreview",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "select_bt_action_shared_clan_leave",
                    ExpectedString = "selected"
                },
                "selecting host shared-clan leave preview from the BT action menu");
            // Unlike join, the leave preview goes straight to Allowed. There is no
            // NeedsConfirmation step, so no confirm action is queued before applying.
            QueueHostObservation(
                "SharedClanMenuFlow_HostLeavePreviewAllowed",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_last_outcome",
                    ExpectedString = "Allowed",
                    TimeoutSeconds = 20f
                });
            // As with join, only the host's UI is targeted for the leave preview.
            QueueHostLocal(
                "SharedClanMenuFlow_HostLeaveTargetsLocalUi",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_ui_targeted",
                    ExpectedInt = 1
                });
            // The title check distinguishes the leave preview from the join presentations.
            QueueHostLocal(
                "SharedClanMenuFlow_HostLeavePreviewTitle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_presentation_title",
                    ExpectedString = "Leave shared clan"
                });
            // The client must still hold the leave preview model (1).
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveDoesNotTargetUi",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveDoesNotTargetUi",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_has_presentation",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking client received the leave preview presentation model");
            // The client must not own the leave popup (0).
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveUiTargetSkipped",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveUiTargetSkipped",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_preview_ui_targeted",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client stores the leave preview without owning the popup");

            // As with join, the host sees only "requested", and the result is read on the client.
            QueueHostMutation(
                "SharedClanMenuFlow_HostAppliesLeave",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "apply_host_shared_clan_leave",
                    ExpectedString = "requested"
                },
                "applying host-approved shared-clan leave");
            // The leave outcome word is Applied, not Planned.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveApplyApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveApplyApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_apply_last_outcome",
                    ExpectedString = "Applied",
                    TimeoutSeconds = 20f
                },
                "checking client received shared-clan leave apply result");
            // This restore probe confirms the client's clan presentation was put back after leave.
            QueueRemoteObservation(
                "SharedClanMenuFlow_ClientLeaveNativeRestoreApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanMenuFlow_ClientLeaveNativeRestoreApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_native_leave_restore_probe_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking leave apply restored client clan presentation");
            // Checks the state after leave, the counterpart of the joined-state assertions above.
            QueueSharedClanRestoredStateAssertions(
                "SharedClanMenuFlow_Restored");
            // Compares each side's companions with the baselines recorded before the join, so the
            // leave must give back the roster each peer started with.
            QueueSharedClanCompanionRosterMatchesBaseline(
                "SharedClanMenuFlow_Restored");
            // Closing checks shared by both suites, run last under this suite's prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanMenuFlow");
        }

        /// <summary>
        /// Runs the join and leave through the production helpers instead of the menu. It requires
        /// each side to start with companions, so the roster policy is tested on a non-empty
        /// roster.
        /// </summary>
        private void BuildSharedClanCompanionRosterNonEmptySmokeSuite()
        {
            // Same separate-mode precondition as the menu flow, since join is only meaningful from
            // separate mode.
            QueueHostObservation(
                "SharedClanCompanionNonEmpty_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanCompanionNonEmpty_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanCompanionNonEmpty_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before non-empty companion proof");

            // At least two companions on the host. With an empty roster the policy checks would
            // pass without proving anything.
            QueueHostLocal(
                "SharedClanCompanionNonEmpty_HostHasTwoCompanions",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                });
            // The same minimum of two companions is required on the client fixture.
            QueueRemoteObservation(
                "SharedClanCompanionNonEmpty_ClientHasTwoCompanions",
                new TestCommandPacket
                {
                    TestId = "SharedClanCompanionNonEmpty_ClientHasTwoCompanions",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_count_at_least",
                    ExpectedInt = 2,
                    TimeoutSeconds = 5f
                },
                "checking client fixture has a non-empty companion roster");

            // Baselines are recorded after the count checks, so they capture the non-empty rosters
            // just verified.
            QueueHostMutation(
                "SharedClanCompanionNonEmpty_HostRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion roster baseline before shared-clan join");
            // The client records its own baseline through MutateAndPush, as in the menu flow.
            QueueRemoteObservation(
                "SharedClanCompanionNonEmpty_ClientRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanCompanionNonEmpty_ClientRecordsCompanionRosterBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion roster baseline before shared-clan join");

            // The join step sequence comes from a shared helper instead of the menu steps, under
            // its own prefix.
            QueueHostSharedClanProductionJoin("SharedClanCompanionNonEmptyJoin");
            // The roster policy assertions run once after the join and again after the leave, each
            // under a distinct prefix so their results are told apart.
            QueueSharedClanCompanionRosterPolicyAssertions(
                "SharedClanCompanionNonEmpty_Joined");
            // The helper's name carries no Host prefix, unlike the join helper above.
            QueueSharedClanProductionLeave("SharedClanCompanionNonEmptyLeave");
            QueueSharedClanCompanionRosterPolicyAssertions(
                "SharedClanCompanionNonEmpty_Restored");
            // Closing shared checks, run under this suite's prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanCompanionNonEmpty");
        }
    }
}
