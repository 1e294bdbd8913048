/*
 * Builds two smoke suites for the host test runner by queuing TestCommandPacket steps that drive
 * the shared-clan merge preflight, its leave preview and the spouse-migration planner, then check
 * their results. Each suite first waits for both host and client to report Separate clan mode. It
 * then alternates mutation steps that request a plan with host-local reads of the last recorded
 * outcome, blocker total, per-code and per-kind counts, presentation text and primary-action flag.
 * Each group of reads checks the request queued just before it, so the queue order matters. Both
 * suites finish with the shared no-encounter assertions under their own prefix.
 */
using System.Linq;
using System.Xml.Serialization;
using BannerlordTogether;
using BannerlordTogether.Patches;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SandBox;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.ItemTransaction;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Localization;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the blocker-copy suite in this order: a real release-scope preflight, synthetic
        /// leave, fief-transfer, kingdom-bound and war/hostile-asset plans, then three
        /// spouse-migration plans. Every step id starts with SharedClanBlockerCopy_, and the same
        /// prefix is passed to the closing assertions.
        /// </summary>
        private void BuildSharedClanBlockerCopySmokeSuite()
        {
            // Gate step with the longest timeout in the suite, 30 seconds. The host must report
            // Separate clan mode before any preflight is requested.
            QueueHostLocal("SharedClanBlockerCopy_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // Same Separate check on the client. Unlike the host-local packets in this file, this
            // packet sets its own TestId, which repeats the step name, and sets Observe mode
            // explicitly. The trailing string describes what the step waits for.
            QueueRemoteObservation("SharedClanBlockerCopy_ClientModeSeparate", new TestCommandPacket
            {
                TestId = "SharedClanBlockerCopy_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before host blocker-copy probe");

            // Requests the real, non-synthetic release-scope preflight. The expected value is only
            // "requested", so the step passes once the request is accepted; the outcome itself is
            // checked by the reads that follow.
            QueueHostMutation("SharedClanBlockerCopy_HostRequestsReleaseBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_release_blockers",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting release-scope shared-clan blocker preflight from host");
            // The first read after the request gets 20 seconds because it waits on the preflight
            // requested above. Later reads of the same result use 5 seconds.
            QueueHostLocal("SharedClanBlockerCopy_HostObservedBlocked", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 20f
            });
            // The expected total of 3 is the sum of the per-code checks below: companion 1 +
            // governor 1 + workshop 0 + fief 1 = 3. Changing any per-code expectation means this
            // total has to change with it.
            QueueHostLocal("SharedClanBlockerCopy_HostObservedThreeBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_blockers",
                ExpectedInt = 3,
                TimeoutSeconds = 5f
            });
            // Expects a cleanup count of 0 alongside the Blocked outcome and the three blockers.
            QueueHostLocal("SharedClanBlockerCopy_HostObservedNoCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_cleanup",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Per-code checks pass the blocker code in AuxValue, and ExpectedInt is the number of
            // blockers carrying that code.
            QueueHostLocal("SharedClanBlockerCopy_CompanionBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "companion-hero-owned-by-player",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_GovernorBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "governor-remove-before-merge",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The workshop code is expected to be absent (0), which keeps the total at 3. A
            // workshop blocker appearing would fail both this step and the three-blocker step
            // above.
            QueueHostLocal("SharedClanBlockerCopy_WorkshopBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "workshop-side-effects-unproven",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_FiefBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "fief-no-auto-merge",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Kind counts are checked separately from code counts. GovernorAssignment, Companion
            // and Fief are each expected once, matching the three codes counted above one to one;
            // no workshop kind is checked.
            QueueHostLocal("SharedClanBlockerCopy_GovernorKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "GovernorAssignment",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_CompanionKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "Companion",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_FiefKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Presentation checks search the body text for the AuxValue phrase, and ExpectedInt 1
            // means the phrase must be present. There is one phrase each for the companion,
            // governor and fief blockers.
            QueueHostLocal("SharedClanBlockerCopy_CompanionCopyPlayerOwned", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_body_contains",
                AuxValue = "Companion heroes stay owned by their player",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_GovernorCopyActionable", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_body_contains",
                AuxValue = "Remove the governor assignment",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_FiefCopyNoAutoMerge", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_body_contains",
                AuxValue = "Fiefs are not auto-merged",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Primary action expected disabled (0) while blockers exist. Throughout this file, 0
            // goes with every Blocked outcome, and 1 appears only with the Allowed fief-transfer
            // plan.
            QueueHostLocal("SharedClanBlockerCopy_HostPresentationPrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Synthetic leave preview with a governor assignment. Its results are read from
            // shared_clan_leave_preview_synthetic_* keys, separate from the merge preflight keys,
            // so the release preflight results above stay in place.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansGovernorLeave", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_leave_preview_governor_synthetic",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic governor-assignment leave blocker proof");
            QueueHostLocal("SharedClanBlockerCopy_GovernorLeaveOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_synthetic_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 5f
            });
            // One blocker only, carrying the leave-specific code governor-remove-before-leave
            // rather than the merge code governor-remove-before-merge checked earlier.
            QueueHostLocal("SharedClanBlockerCopy_GovernorLeaveOneBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_synthetic_last_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_GovernorLeaveCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_synthetic_blocker_code_count",
                AuxValue = "governor-remove-before-leave",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The leave copy is matched as one long phrase that gives the order of steps: remove
            // the assignment, leave, then reassign.
            QueueHostLocal("SharedClanBlockerCopy_GovernorLeaveCopy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_synthetic_presentation_body_contains",
                AuxValue = "Remove the governor assignment, leave shared clan, then reassign afterward",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_GovernorLeavePrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_synthetic_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Synthetic fief transfer/remap plan with a selected policy. This is the only plan in
            // the file expected to come out Allowed, with zero blockers and the primary action
            // enabled.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansFiefTransferPrototype", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_fief_transfer_prototype_synthetic",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic selected-policy fief transfer/remap copy proof");
            QueueHostLocal("SharedClanBlockerCopy_FiefTransferPrototypeOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_outcome",
                ExpectedString = "Allowed",
                TimeoutSeconds = 5f
            });
            // Allowed pairs with a blocker total of 0 in the synthetic result.
            QueueHostLocal("SharedClanBlockerCopy_FiefTransferPrototypeNoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_FiefTransferPrototypeCopy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_body_contains",
                AuxValue = "Fief transfer/remap is selected only",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // ExpectedInt 1 here is the only primary-enabled check in the file that expects the
            // action to be available.
            QueueHostLocal("SharedClanBlockerCopy_FiefTransferPrototypePrimaryEnabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_primary_enabled",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Kingdom/mercenary-bound synthetic plan. It writes to the same
            // shared_clan_preflight_synthetic_* keys as the fief-transfer plan, so these reads see
            // only the latest synthetic run and must stay after this request.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansSyntheticKingdomBound", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_kingdom_bound_synthetic",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic kingdom/mercenary-bound shared-clan blocker proof");
            QueueHostLocal("SharedClanBlockerCopy_SyntheticKingdomBoundOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_SyntheticKingdomBoundTwoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_blockers",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            });
            // Both blockers carry the same code, so the code count of 2 equals the blocker total
            // of 2; no kind counts are checked for this plan.
            QueueHostLocal("SharedClanBlockerCopy_SyntheticKingdomBoundCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_code_count",
                AuxValue = "kingdom-bound-merge-blocked",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_SyntheticKingdomBoundCopy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_body_contains",
                AuxValue = "Leave service before merging shared clans",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_SyntheticKingdomBoundPrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Active-war and hostile-asset synthetic plan, which again replaces the synthetic
            // results read by the steps that follow.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansWarHostileAssets", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_war_hostile_asset_synthetic",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic active-war and hostile-asset shared-clan blocker proof");
            QueueHostLocal("SharedClanBlockerCopy_WarHostileOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_WarHostileTwoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_blockers",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            });
            // Worked split: one code is shared by both blockers (count 2), while the kinds differ,
            // ActivePlayerClanWar 1 + HostileAssetLocation 1 = 2 blockers.
            QueueHostLocal("SharedClanBlockerCopy_WarHostileCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_code_count",
                AuxValue = "war-or-hostile-asset-owner-before-merge",
                ExpectedInt = 2,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_ActiveWarKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "ActivePlayerClanWar",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_HostileAssetKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "HostileAssetLocation",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // One copy phrase per blocker kind: the war phrase here and the hostile-asset phrase
            // next.
            QueueHostLocal("SharedClanBlockerCopy_WarCopy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_body_contains",
                AuxValue = "Resolve active wars",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_HostileAssetCopy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_body_contains",
                AuxValue = "sell or transfer assets in hostile settlements",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_WarHostilePrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Spouse-migration planner, a third result family under shared_clan_spouse_migration_*
            // keys. Its outcomes in this file are SafeToMigrate, Blocked and NoSpouse.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansSafeSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_spouse_migration_plan_safe",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic safe-spouse migration planner probe");
            QueueHostLocal("SharedClanBlockerCopy_SafeSpouseOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_outcome",
                ExpectedString = "SafeToMigrate",
                TimeoutSeconds = 5f
            });
            // Safe case: SafeToMigrate with a blocker total of 0.
            QueueHostLocal("SharedClanBlockerCopy_SafeSpouseNoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Governor-spouse case. Its checks use has_blocker with a named blocker
            // (SpouseIsGovernor) and message_contains, instead of code and kind counts, and no
            // blocker total is read.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansGovernorSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_spouse_migration_plan_governor_blocked",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic governor-spouse migration blocker probe");
            QueueHostLocal("SharedClanBlockerCopy_GovernorSpouseOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_GovernorSpouseBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_has_blocker",
                AuxValue = "SpouseIsGovernor",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Same governor phrase as in the merge preflight copy, checked here against the spouse
            // blocker message.
            QueueHostLocal("SharedClanBlockerCopy_GovernorSpouseMessage", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_blocker_message_contains",
                AuxValue = "Remove the governor assignment",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Read-only live collector run against the current campaign instead of synthetic
            // input. The three checks that follow expect the campaign under test to produce
            // NoSpouse, no blockers and an empty spouse id.
            QueueHostMutation("SharedClanBlockerCopy_HostPlansLiveSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_spouse_migration_plan_live",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running read-only live spouse migration preflight collector");
            QueueHostLocal("SharedClanBlockerCopy_LiveSpouseOutcome", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_outcome",
                ExpectedString = "NoSpouse",
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanBlockerCopy_LiveSpouseNoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Spouse id expected to be empty, consistent with the NoSpouse outcome above.
            QueueHostLocal("SharedClanBlockerCopy_LiveSpouseIdEmpty", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_spouse_migration_last_spouse_id",
                ExpectedString = "",
                TimeoutSeconds = 5f
            });
            // Closing assertions shared with other suites, scoped by this suite's step prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanBlockerCopy");
        }

        /// <summary>
        /// Queues the active-state suite. A synthetic preflight first reports six unsupported
        /// active states. The same six states are then stored as a client snapshot on the host and
        /// run through the host-managed preflight for the client, which must report the same
        /// blockers.
        /// </summary>
        private void BuildSharedClanAssetBlockersSmokeSuite()
        {
            // Same clan-mode gate as the blocker-copy suite, under this suite's own step ids.
            QueueHostLocal("SharedClanAssetBlockers_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // Client-side gate; as in the other suite, this packet sets its own TestId and Observe
            // mode.
            QueueRemoteObservation("SharedClanAssetBlockers_ClientModeSeparate", new TestCommandPacket
            {
                TestId = "SharedClanAssetBlockers_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before active-state blocker proof");

            // One synthetic plan covers six active states at once: encounter, map event, siege or
            // raid, kingdom army, prisoner and fugitive.
            QueueHostMutation("SharedClanAssetBlockers_HostPlansActiveStateBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_active_state_blockers_synthetic",
                ExpectedString = "planned",
                TimeoutSeconds = 5f
            }, "running synthetic active encounter/map-event/siege/army/prisoner/fugitive blocker proof");
            QueueHostLocal("SharedClanAssetBlockers_OutcomeBlocked", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 5f
            });
            // Worked total: the six kinds below at 1 each give 6. All six share the code
            // unsupported-active-player-state, so the code count is also 6.
            QueueHostLocal("SharedClanAssetBlockers_SixBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_last_blockers",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_ActiveStateBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_code_count",
                AuxValue = "unsupported-active-player-state",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_ActiveEncounterKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "ActiveEncounter",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_ActiveMapEventKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "ActiveMapEvent",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_ActiveSiegeOrRaidKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "ActiveSiegeOrRaid",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_ArmyKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "KingdomArmy",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_PrisonerKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "Prisoner",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_FugitiveKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_blocker_kind_count",
                AuxValue = "Fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The copy is checked as one exact sentence listing every state, trailing period
            // included, rather than one phrase per kind.
            QueueHostLocal("SharedClanAssetBlockers_CopyNamesActiveStates", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_body_contains",
                AuxValue = "Resolve active encounter, army, prisoner, fugitive, siege, raid, or map-event state first.",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_PrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_synthetic_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Stores a synthetic client active-state snapshot on the host. It must be queued
            // before the request below, because that preflight reads the stored client states.
            QueueHostMutation("SharedClanAssetBlockers_StoresRemoteActiveStateSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "set_host_stored_client_active_state_for_preflight_synthetic",
                ExpectedString = "stored",
                TimeoutSeconds = 5f
            }, "storing host-visible client active-state snapshot for production preflight");
            // Host-managed preflight for the client. Its results are read from the non-synthetic
            // shared_clan_preflight_* keys, the same keys the release-scope preflight in the other
            // suite uses.
            QueueHostMutation("SharedClanAssetBlockers_RequestsHostClientPreflightWithRemoteActiveStates", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_host_shared_clan_preflight_for_client",
                ExpectedString = "requested",
                TimeoutSeconds = 5f
            }, "requesting host-managed shared-clan preflight against stored client active states");
            // Gets a 20-second timeout, like the other requested preflight, because this read
            // waits for the request to complete.
            QueueHostLocal("SharedClanAssetBlockers_RemoteActiveStateOutcomeBlocked", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 20f
            });
            // Expected to match the synthetic run exactly: 6 blockers, one code counted 6 times,
            // and one blocker of each kind.
            QueueHostLocal("SharedClanAssetBlockers_RemoteActiveStateSixBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_blockers",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteActiveStateBlockerCode", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "unsupported-active-player-state",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteActiveEncounterKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "ActiveEncounter",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteMapEventKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "ActiveMapEvent",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteSiegeRaidKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "ActiveSiegeOrRaid",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteArmyKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "KingdomArmy",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemotePrisonerKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "Prisoner",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanAssetBlockers_RemoteFugitiveKind", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "Fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Only the primary-enabled flag is checked for this path; no presentation text is
            // read.
            QueueHostLocal("SharedClanAssetBlockers_RemoteActiveStatesPrimaryDisabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Clears the snapshot stored earlier, after all reads of the remote-state preflight.
            // Moving it before the request would remove the states that preflight reads.
            QueueHostMutation("SharedClanAssetBlockers_ClearsRemoteActiveStateSnapshot", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clear_host_stored_client_active_state_for_preflight_synthetic",
                ExpectedString = "cleared",
                TimeoutSeconds = 5f
            }, "clearing synthetic host-visible client active-state snapshot");
            // Closing shared assertions, scoped by this suite's prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanAssetBlockers");
        }
    }
}
