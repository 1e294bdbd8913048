/*
 * Builds host-driven smoke suites for joining a shared clan. They cover spouse-migration preflight
 * on a client's live spouse, spouse join and leave, saving and reloading in the joined and
 * restored states, general preflight outcomes, preservation of client-owned parties, and war
 * continuity after leaving. Each Build method only enqueues steps in order; the enqueued lambdas
 * written out here end by calling RunNextStep or by starting an observation. Host checks use
 * QueueHostObservation, QueueHostLocal and QueueHostMutation. Client checks send a
 * TestCommandPacket through QueueRemoteObservation with Mode set to Observe or MutateAndPush.
 */
using BannerlordTogether.Marriage;
using BannerlordTogether.UI;
using System.Linq;
using LiteNetLib;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.InputSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs a live spouse-migration preflight on the client without joining. It builds the same
        /// plan, outcome, blocker and spouse-id steps that
        /// QueueClientLiveSpouseMigrationPlanAssertions builds, but gives them fixed
        /// "SharedClanSpousePreflight_" test ids. For example, the outcome step is named
        /// "SharedClanSpousePreflight_ClientLiveSpouseOutcome".
        /// </summary>
        private void BuildSharedClanSpouseMigrationPreflightSmokeSuite()
        {
            // Gating step: nothing else is queued to run until the client reports "Separate" clan
            // mode. This first wait allows 30 seconds, while the later checks in the suite allow
            // 5.
            QueueRemoteObservation(
                "SharedClanSpousePreflight_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpousePreflight_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before live spouse preflight");
            // The spouse fixture has to exist before the plan request, or the client would have no
            // live spouse to plan a migration for.
            QueueEnsureClientLiveSpouseFixture("SharedClanSpousePreflight");
            // MutateAndPush makes the client perform the planning request itself, and the step
            // passes when the client answers "planned". The following Observe steps then read the
            // result this request stored.
            QueueRemoteObservation(
                "SharedClanSpousePreflight_ClientPlansLiveSpouse",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpousePreflight_ClientPlansLiveSpouse",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_spouse_migration_plan_live",
                    ExpectedString = "planned",
                    TimeoutSeconds = 5f
                },
                "running shared-clan spouse migration preflight on the live completed spouse");
            // The expected string comes from SpouseMigrationOutcome.SafeToMigrate.ToString(). If
            // the enum member is renamed, the expected value follows it, provided the client
            // reports the same name.
            QueueRemoteObservation(
                "SharedClanSpousePreflight_ClientLiveSpouseOutcome",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpousePreflight_ClientLiveSpouseOutcome",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_outcome",
                    ExpectedString = SpouseMigrationOutcome.SafeToMigrate.ToString(),
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight is safe");
            // Zero blockers is required alongside the SafeToMigrate outcome. This step checks the
            // outcome and the blocker count separately, rather than trusting the outcome alone.
            QueueRemoteObservation(
                "SharedClanSpousePreflight_ClientLiveSpouseNoBlockers",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpousePreflight_ClientLiveSpouseNoBlockers",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight has no blockers");
            // ExpectedInt 1 means the preflight recorded a spouse hero id. Without it, a safe
            // outcome could come from a plan that had no spouse.
            QueueRemoteObservation(
                "SharedClanSpousePreflight_ClientLiveSpouseIdPresent",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpousePreflight_ClientLiveSpouseIdPresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_spouse_id_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight captured a spouse hero id");
            // Trailing cleanup checks, which use the suite prefix to build their test ids.
            QueueSharedClanNoEncounterAssertions("SharedClanSpousePreflight");
        }

        /// <summary>
        /// Takes a client with a live spouse through a production shared-clan join and leave. It
        /// checks the preflight before the join, after the join and after the restoring leave, and
        /// checks the spouse-migration payload the client receives on each transition.
        /// </summary>
        private void BuildSharedClanSpouseMigrationJoinLeaveSmokeSuite()
        {
            // Same 30-second separate-mode gate as the other spouse suites; the join steps below
            // assume the client starts in its own clan.
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before live spouse join/leave probe");
            // The fixture is ensured before the pre-join preflight. This lets the first plan
            // assertion run against a spouse that already exists.
            QueueEnsureClientLiveSpouseFixture("SharedClanSpouseJoinLeave");
            // Baseline preflight: it must be SafeToMigrate with no blockers before the join is
            // attempted.
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinLeave_PreJoin",
                "running live spouse preflight before shared-clan join");
            // Both host and client record their companion roster baseline before the join is
            // queued, so the recorded rosters reflect the pre-join state.
            QueueHostMutation(
                "SharedClanSpouseJoinLeave_RecordHostCompanionRoster",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded"
                },
                "recording host companion roster baseline before spouse shared-clan join");
            // The client side of the baseline uses MutateAndPush, because the recording has to
            // happen in the client's own campaign.
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_RecordClientCompanionRoster",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_RecordClientCompanionRoster",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion roster baseline before spouse shared-clan join");
            // The production join must come after both baselines and the pre-join preflight; the
            // payload checks below only have something to observe once it has run.
            QueueHostSharedClanProductionJoin("SharedClanSpouseJoinLeaveJoin");
            // The literal "SafeToMigrate" is the outcome the client recorded for the spouse
            // migration carried by the join payload.
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_ClientJoinSpousePayloadSafe",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_ClientJoinSpousePayloadSafe",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_join_apply_spouse_migration_outcome",
                    ExpectedString = "SafeToMigrate",
                    TimeoutSeconds = 5f
                },
                "checking client received safe spouse migration join payload");
            // A safe outcome alone does not show that the migration took place; this separate flag
            // must read 1 to show the client applied it.
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_ClientJoinSpouseApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_ClientJoinSpouseApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_join_spouse_migration_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client applied safe spouse migration join payload");
            // Host-local check of the preflight presentation text. AuxValue is the substring
            // looked for, and ExpectedInt 1 means it is found.
            QueueHostLocal(
                "SharedClanSpouseJoinLeave_PreflightSafeSpouseCopy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_body_contains",
                    AuxValue = "Safe spouse migration candidate",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // After the join, the client must still plan its live spouse as safe with no blockers
            // and a captured spouse id.
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinLeave_Joined",
                "running live spouse preflight after shared-clan join");
            // Leaving is the restoring transition; the following four steps mirror the join checks
            // for the leave payload.
            QueueSharedClanProductionLeave("SharedClanSpouseJoinLeaveLeave");
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_ClientLeaveSpousePayloadSafe",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_ClientLeaveSpousePayloadSafe",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_apply_spouse_migration_outcome",
                    ExpectedString = "SafeToMigrate",
                    TimeoutSeconds = 5f
                },
                "checking client received safe spouse migration leave payload");
            // As with the join, the applied flag is checked separately from the received outcome.
            QueueRemoteObservation(
                "SharedClanSpouseJoinLeave_ClientLeaveSpouseApplied",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinLeave_ClientLeaveSpouseApplied",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_leave_spouse_migration_applied",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking client applied safe spouse migration leave payload");
            // After the leave restores the separate clan, the spouse must still pass the
            // preflight. This catches a spouse lost or left blocked by the round trip.
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinLeave_Restored",
                "running live spouse preflight after shared-clan leave restoration");
            // Final cleanup checks under the suite prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanSpouseJoinLeave");
        }

        /// <summary>
        /// Prepares a joined-state save: it gates on separate mode, ensures the spouse, checks the
        /// preflight, joins, checks the preflight again, and then saves. The save is the last step,
        /// so everything above describes the state being written.
        /// </summary>
        private void BuildSharedClanSpouseMigrationJoinedSaveSmokeSuite()
        {
            QueueRemoteObservation(
                "SharedClanSpouseJoinedSave_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanSpouseJoinedSave_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before live spouse joined save probe");
            // The fixture is ensured here because this suite is the one that creates the joined
            // state that later reloads depend on.
            QueueEnsureClientLiveSpouseFixture("SharedClanSpouseJoinedSave");
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinedSave_PreJoin",
                "running live spouse preflight before joined-state save");
            QueueHostSharedClanProductionJoin("SharedClanSpouseJoinedSaveJoin");
            // The preflight is checked again after the join and before saving, so a failure points
            // to the join rather than to the save or reload.
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinedSave_Joined",
                "running live spouse preflight before saving joined state");
            // The campaign is saved under CoopSession.TestAutoLoadSaveName with a 30-second
            // allowance. The joined-reload suite performs no join itself and expects this kind of
            // state.
            QueueHostSaveAs(
                "SharedClanSpouseJoinedSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Checks a campaign that is already in the joined state. It asserts that state with the
        /// flag true, runs the live spouse preflight and then checks cleanup.
        /// </summary>
        private void BuildSharedClanSpouseMigrationJoinedReloadSmokeSuite()
        {
            // QueueSharedClanJoinedStateAssertions runs first, so the spouse preflight below only
            // runs once the joined state has been confirmed.
            QueueSharedClanJoinedStateAssertions("SharedClanSpouseJoinedReload", true);
            // This prefix is the same as the suite prefix, so the step ids become
            // "SharedClanSpouseJoinedReload_ClientPlansLiveSpouse" and so on.
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseJoinedReload",
                "running live spouse preflight after joined-state reload");
            QueueSharedClanNoEncounterAssertions("SharedClanSpouseJoinedReload");
        }

        /// <summary>
        /// Starts from a joined campaign, leaves, and saves the restored state. The order is joined
        /// assertion, preflight, leave, preflight, save.
        /// </summary>
        private void BuildSharedClanSpouseMigrationRestoredSaveSmokeSuite()
        {
            // "PrepareJoined" asserts that the starting campaign is joined. This suite never
            // joins, so a separate start would fail here before the leave is attempted.
            QueueSharedClanJoinedStateAssertions("SharedClanSpouseRestoredSave_PrepareJoined", true);
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseRestoredSave_Joined",
                "running live spouse preflight before restored-state save");
            // The production leave turns the joined state into the restored state that gets saved
            // below.
            QueueSharedClanProductionLeave("SharedClanSpouseRestoredSaveLeave");
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseRestoredSave_Restored",
                "running live spouse preflight before saving restored state");
            // Same save name and 30-second allowance as the joined save. The state written here is
            // the one the restored-reload suite asserts.
            QueueHostSaveAs(
                "SharedClanSpouseRestoredSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Checks a campaign in the restored, post-leave state. It asserts that state, runs the
        /// live spouse preflight and checks cleanup.
        /// </summary>
        private void BuildSharedClanSpouseMigrationRestoredReloadSmokeSuite()
        {
            // The restored-state assertions come first, so the preflight runs against the separate
            // clan that the leave produced.
            QueueSharedClanRestoredStateAssertions("SharedClanSpouseRestoredReload");
            QueueClientLiveSpouseMigrationPlanAssertions(
                "SharedClanSpouseRestoredReload",
                "running live spouse preflight after restored-state reload");
            QueueSharedClanNoEncounterAssertions("SharedClanSpouseRestoredReload");
        }

        /// <summary>
        /// Queues two client steps that make sure the client has a live spouse. The prefix becomes
        /// the start of each test id; for example, "SharedClanSpouseJoinLeave" gives
        /// "SharedClanSpouseJoinLeave_ClientEnsuresSpouseFixture" and
        /// "SharedClanSpouseJoinLeave_ClientSpouseFixturePresent".
        /// </summary>
        private void QueueEnsureClientLiveSpouseFixture(string prefix)
        {
            // A client-side mutation that must answer "ready" within 10 seconds. It only triggers
            // the fixture; the presence of the spouse is checked by the next step.
            QueueRemoteObservation(
                prefix + "_ClientEnsuresSpouseFixture",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientEnsuresSpouseFixture",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_marriage_final_barter_accept_route_intent",
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f
                },
                "ensuring the client has an idempotent live spouse fixture");
            // Observing the spouse id separately allows up to 20 seconds, twice the mutation's
            // timeout. Plan requests queued after this helper then have a spouse to work with.
            QueueRemoteObservation(
                prefix + "_ClientSpouseFixturePresent",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSpouseFixturePresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_spouse_id_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "waiting for the client live spouse fixture");
        }

        /// <summary>
        /// Queues the four client steps that make up one live spouse-migration check: plan, then
        /// outcome, blocker count and spouse-id presence. The prefix gives each test id, and
        /// planningReason is used only as the description of the plan step; the other three keep
        /// fixed descriptions.
        /// </summary>
        private void QueueClientLiveSpouseMigrationPlanAssertions(string prefix, string planningReason)
        {
            // Planning has to run first. The three Observe steps read the "last" outcome, blockers
            // and spouse id, which this request sets on the client.
            QueueRemoteObservation(
                prefix + "_ClientPlansLiveSpouse",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientPlansLiveSpouse",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_spouse_migration_plan_live",
                    ExpectedString = "planned",
                    TimeoutSeconds = 5f
                },
                planningReason);
            // Expected text comes from the enum's ToString, for example "SafeToMigrate" for
            // SpouseMigrationOutcome.SafeToMigrate.
            QueueRemoteObservation(
                prefix + "_ClientLiveSpouseOutcome",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientLiveSpouseOutcome",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_outcome",
                    ExpectedString = SpouseMigrationOutcome.SafeToMigrate.ToString(),
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight is safe");
            // A safe outcome is only accepted together with zero blockers.
            QueueRemoteObservation(
                prefix + "_ClientLiveSpouseNoBlockers",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientLiveSpouseNoBlockers",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_blockers",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight has no blockers");
            // Spouse id presence is checked last; 1 means the plan recorded a spouse hero id.
            QueueRemoteObservation(
                prefix + "_ClientLiveSpouseIdPresent",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientLiveSpouseIdPresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_spouse_migration_last_spouse_id_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                },
                "checking live spouse preflight captured a spouse hero id");
        }

        /// <summary>
        /// Exercises the host's own shared-clan preflight. It requests a local asset summary and
        /// expects a result and a presentation, then requests a blocked preflight and checks its
        /// outcome and presentation. It then runs a production join and leave, waits, and checks on
        /// both sides that no encounter or map event is left.
        /// </summary>
        private void BuildSharedClanPreflightSmokeSuite()
        {
            // Both sides must report "Separate" before any preflight request. The host checks its
            // own mode with a host observation, and the client is asked remotely.
            QueueHostObservation(
                "SharedClanPreflight_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            QueueRemoteObservation(
                "SharedClanPreflight_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanPreflight_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");
            // The request only has to answer "requested"; the result arrives separately, which is
            // why the next step allows up to 20 seconds.
            QueueHostMutation(
                "SharedClanPreflight_HostRequestsLocalSummary",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_preflight_local",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting local asset-summary shared-clan preflight from host");
            // A value of 1 means a preflight result exists; the presentation is checked in the
            // step after it.
            QueueHostLocal(
                "SharedClanPreflight_HostLocalSummaryResult",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_has_result",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                });
            QueueHostLocal(
                "SharedClanPreflight_HostLocalSummaryPresentation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_has_presentation",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The second request asks for a preflight that must come back blocked. It checks the
            // blocked path without changing the clan.
            QueueHostMutation(
                "SharedClanPreflight_HostRequestsBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_preflight_blocked",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting unsafe shared-clan preflight from host");
            // The outcome must read "Blocked" within 20 seconds, matching the wait allowed for the
            // first summary result.
            QueueHostLocal(
                "SharedClanPreflight_HostObservedBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 20f
                });
            // The blocked case must report exactly one blocker.
            QueueHostLocal(
                "SharedClanPreflight_HostObservedBlockerCount",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_blockers",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // It must also report zero cleanup entries.
            QueueHostLocal(
                "SharedClanPreflight_HostObservedCleanupCount",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_cleanup",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The presentation must show the blocked title.
            QueueHostLocal(
                "SharedClanPreflight_HostPresentationTitle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_title",
                    ExpectedString = "Join shared clan blocked",
                    TimeoutSeconds = 5f
                });
            // The presentation must be flagged as blocked.
            QueueHostLocal(
                "SharedClanPreflight_HostPresentationBlocked",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_blocked",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The primary action must be disabled (0), so a blocked preflight offers no usable
            // primary button.
            QueueHostLocal(
                "SharedClanPreflight_HostPresentationPrimaryDisabled",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_presentation_primary_enabled",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Companion baselines are recorded on both sides after the preflight checks and before
            // the join.
            QueueHostMutation(
                "SharedClanPreflightHostJoin_HostRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion roster baseline before shared-clan join");
            QueueRemoteObservation(
                "SharedClanPreflightHostJoin_ClientRecordsCompanionRosterBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanPreflightHostJoin_ClientRecordsCompanionRosterBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion roster baseline before shared-clan join");
            // A full production join and leave follow the preflight checks, leaving the clans
            // separate again before the final checks.
            QueueHostSharedClanProductionJoin("SharedClanPreflightHostJoin");
            QueueSharedClanProductionLeave("SharedClanPreflightHostLeave");
            // The fixed 15-second delay runs before the end-state checks, which start after the
            // leave.
            QueueDelay("SharedClanPreflight_PostRequestObservation", 15f);
            // These host checks set no TimeoutSeconds, unlike the client checks that follow, which
            // allow 5 seconds.
            QueueHostLocal(
                "SharedClanPreflight_NoEncounterAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });
            QueueHostLocal(
                "SharedClanPreflight_NoMapEventAtEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });
            // The same two conditions are checked on the client: no active player encounter and no
            // map event on its main party.
            QueueRemoteObservation(
                "SharedClanPreflight_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "SharedClanPreflight_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client encounter cleanup");
            QueueRemoteObservation(
                "SharedClanPreflight_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "SharedClanPreflight_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client map-event cleanup");
        }

        /// <summary>
        /// Creates a war-party fixture and a caravan fixture for the client, then joins and leaves
        /// the shared clan. After each transition it checks that both parties survive and carry the
        /// expected clan on each side.
        /// </summary>
        private void BuildSharedClanAssetPreservationSmokeSuite()
        {
            // The first companion baselines are recorded before the fixtures exist. They are
            // recorded again after fixture creation at the second pair of steps.
            QueueHostMutation(
                "SharedClanAssetPreservation_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before shared-clan asset preservation join");
            QueueRemoteObservation(
                "SharedClanAssetPreservation_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetPreservation_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before shared-clan asset preservation join");
            // Here the separate-mode gate comes after the first baselines rather than first in the
            // suite.
            QueueRemoteObservation(
                "SharedClanAssetPreservation_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetPreservation_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before shared-clan asset preservation");
            // The war party is created and its mirror must show up once within 20 seconds; its
            // binding is checked before the caravan fixture is made.
            QueueCreateClientWarPartyDisbandFixture();
            QueueClientWarPartyRemoteObservation(
                "SharedClanAssetPreservation_ClientWarPartyMirrorCreated",
                1,
                20f);
            QueueClientWarPartyBindingObservations();
            // The caravan fixture follows the same create, mirror-check and binding-check sequence
            // as the war party.
            QueueCreateClientCaravanDisbandFixture();
            QueueClientCaravanRemoteObservation(
                "SharedClanAssetPreservation_ClientCaravanMirrorCreated",
                1,
                20f);
            QueueClientCaravanBindingObservations();
            // The baselines are recorded again once the fixtures exist, so the recorded rosters
            // reflect the client after its fixtures were created, before the join.
            QueueHostMutation(
                "SharedClanAssetPreservation_HostRecordsPostFixtureCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline after client asset fixtures are created");
            QueueRemoteObservation(
                "SharedClanAssetPreservation_ClientRecordsPostFixtureCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanAssetPreservation_ClientRecordsPostFixtureCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline after client asset fixtures are created");
            // After the join, each party is checked for a count of 1 on both host and client
            // within 20 seconds, and then for its clan and visibility.
            QueueHostSharedClanProductionJoin("SharedClanAssetPreservationJoin");
            QueueClientWarPartyHostObservation(
                "SharedClanAssetPreservation_HostWarPartyPreservedAfterJoin",
                1,
                20f);
            QueueClientWarPartyRemoteObservation(
                "SharedClanAssetPreservation_ClientWarPartyPreservedAfterJoin",
                1,
                20f);
            // On the host the party's actual clan must match the fixture's ClientId; the selector
            // picks that value from the fixture record.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetPreservation_HostWarPartyRemoteClanAfterJoin",
                "worldparty_actual_clan_id",
                party => party.ClientId,
                10f);
            // On the client the same party's actual clan must match the fixture's Clan value, so
            // host and client report different clan ids for one party.
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetPreservation_ClientWarPartySharedClanAfterJoin",
                "client_warparty_actual_clan_id",
                party => party.Clan,
                10f);
            // While joined, the native clan must be hidden on the host (0) but visible on the
            // client (1).
            QueueClientWarPartyHostIntObservation(
                "SharedClanAssetPreservation_HostWarPartyNativeHiddenAfterJoin",
                "worldparty_native_clan_visible",
                0,
                10f);
            QueueClientWarPartyRemoteIntObservation(
                "SharedClanAssetPreservation_ClientWarPartyNativeVisibleAfterJoin",
                "worldparty_native_clan_visible",
                1,
                10f);
            // The caravan gets the same join checks as the war party: count of 1 on both sides,
            // ClientId on the host, Clan on the client, native clan hidden on the host and visible
            // on the client.
            QueueClientCaravanHostObservation(
                "SharedClanAssetPreservation_HostCaravanPreservedAfterJoin",
                1,
                20f);
            QueueClientCaravanRemoteObservation(
                "SharedClanAssetPreservation_ClientCaravanPreservedAfterJoin",
                1,
                20f);
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetPreservation_HostCaravanRemoteClanAfterJoin",
                "worldparty_actual_clan_id",
                party => party.ClientId,
                10f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetPreservation_ClientCaravanSharedClanAfterJoin",
                "client_caravan_actual_clan_id",
                party => party.Clan,
                10f);
            QueueClientCaravanHostIntObservation(
                "SharedClanAssetPreservation_HostCaravanNativeHiddenAfterJoin",
                "worldparty_native_clan_visible",
                0,
                10f);
            QueueClientCaravanRemoteIntObservation(
                "SharedClanAssetPreservation_ClientCaravanNativeVisibleAfterJoin",
                "worldparty_native_clan_visible",
                1,
                10f);
            // After the leave, survival and clan ids are checked again for both parties; native
            // clan visibility is not rechecked after the leave.
            QueueSharedClanProductionLeave("SharedClanAssetPreservationLeave");
            QueueClientWarPartyHostObservation(
                "SharedClanAssetPreservation_HostWarPartyPreservedAfterLeave",
                1,
                20f);
            QueueClientWarPartyRemoteObservation(
                "SharedClanAssetPreservation_ClientWarPartyPreservedAfterLeave",
                1,
                20f);
            // On the host the war party's clan must still match ClientId after the leave, the same
            // selector as after the join.
            QueueClientWarPartyHostStringObservation(
                "SharedClanAssetPreservation_HostWarPartyRemoteClanAfterLeave",
                "worldparty_actual_clan_id",
                party => party.ClientId,
                10f);
            // On the client the war party's clan is compared with the fixture's Clan, through the
            // same selector used after the join.
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanAssetPreservation_ClientWarPartyLocalClanAfterLeave",
                "client_warparty_actual_clan_id",
                party => party.Clan,
                10f);
            QueueClientCaravanHostObservation(
                "SharedClanAssetPreservation_HostCaravanPreservedAfterLeave",
                1,
                20f);
            QueueClientCaravanRemoteObservation(
                "SharedClanAssetPreservation_ClientCaravanPreservedAfterLeave",
                1,
                20f);
            // The caravan's post-leave clan checks repeat the war party's: ClientId on the host,
            // Clan on the client.
            QueueClientCaravanHostStringObservation(
                "SharedClanAssetPreservation_HostCaravanRemoteClanAfterLeave",
                "worldparty_actual_clan_id",
                party => party.ClientId,
                10f);
            QueueClientCaravanRemoteStringObservation(
                "SharedClanAssetPreservation_ClientCaravanLocalClanAfterLeave",
                "client_caravan_actual_clan_id",
                party => party.Clan,
                10f);
            // Final cleanup checks for the asset suite.
            QueueSharedClanNoEncounterAssertions("SharedClanAssetPreservation");
        }

        /// <summary>
        /// Joins, has the client declare war on a selected kingdom while in shared mode, and then
        /// leaves. It then expects the host to see the remote client's clan still at war with that
        /// kingdom. Finally, it expects a new join preflight to be blocked by that active war.
        /// </summary>
        private void BuildSharedClanWarLeaveContinuitySmokeSuite()
        {
            // Companion baselines on both sides come first, before the join.
            QueueHostMutation(
                "SharedClanWarLeaveContinuity_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording host companion baseline before shared-war leave continuity");
            QueueRemoteObservation(
                "SharedClanWarLeaveContinuity_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanWarLeaveContinuity_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f
                },
                "recording client companion baseline before shared-war leave continuity");
            // The join is queued with QueueSharedClanProductionJoin, while the other suites in
            // this file use QueueHostSharedClanProductionJoin.
            QueueSharedClanProductionJoin("SharedClanWarLeaveContinuityJoin");
            // This step picks the target kingdom when it runs, not when it is queued. It stores
            // the kingdom's id in _sharedClanWarContinuityTargetId for the later lambdas, which
            // read that field only when they run.
            _steps.Enqueue(() =>
            {
                // Counted once, before either branch, so a skip and a pass each add exactly one to
                // _total.
                _total++;
                var targetKingdom = GetSharedClanWarContinuityTarget("");
                // If no kingdom is found, the field is cleared to an empty string and a skip is
                // recorded. The later steps test for that with string.IsNullOrWhiteSpace and skip
                // in turn.
                if (targetKingdom == null)
                {
                    _sharedClanWarContinuityTargetId = "";
                    RecordSkip(
                        "SharedClanWarLeaveContinuity_SelectTargetKingdom",
                        "no non-eliminated kingdom target found");
                    // On the skip path the lambda calls RunNextStep itself and returns; without
                    // that call the queue would not move on.
                    RunNextStep();
                    return;
                }

                // The field must be set before RecordPass and RunNextStep, because the next queued
                // lambda reads it as soon as it runs.
                _sharedClanWarContinuityTargetId = targetKingdom.StringId;
                // The pass records a Kingdom packet that expects player_clan_at_war_with_kingdom
                // to be 0, with the source "host" and the actual value "selected". The selection
                // is reported as passing without that war check being run here.
                RecordPass(
                    "SharedClanWarLeaveContinuity_SelectTargetKingdom",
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
                // Continues the queue once the target is recorded.
                RunNextStep();
            });
            // Reads the field set by the previous step; when it is blank, this step is counted and
            // skipped instead of sending a war request.
            _steps.Enqueue(() =>
            {
                if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
                {
                    // In this lambda, _total is increased only on the skip path.
                    _total++;
                    RecordSkip(
                        "SharedClanWarLeaveContinuity_ClientDeclaresSharedWar",
                        "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                // The request id is used both as the packet's TestId and as the name passed to
                // StartClientMutationHostObservation.
                var requestId = "SharedClanWarLeaveContinuity_ClientDeclaresSharedWar";
                // The client must answer "requested:" followed by the kingdom id, within 12
                // seconds. For example, a target id "k1" gives the expected string "requested:k1".
                var packet = new TestCommandPacket
                {
                    TestId = requestId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _sharedClanWarContinuityTargetId,
                    Key = "request_shared_clan_client_war_declare",
                    ExpectedString = "requested:" + _sharedClanWarContinuityTargetId,
                    TimeoutSeconds = 12f
                };
                // The host then has up to 20 seconds to see its player clan at war with the target
                // kingdom, which it shares with the client while joined. This branch does not call
                // RunNextStep.
                StartClientMutationHostObservation(
                    requestId,
                    packet,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Kingdom,
                        TargetId = _sharedClanWarContinuityTargetId,
                        Key = "player_clan_at_war_with_kingdom",
                        ExpectedInt = 1,
                        TimeoutSeconds = 20f
                    },
                    "asking client to declare shared-mode war on " + _sharedClanWarContinuityTargetId);
            });
            // The leave is queued after the war step, so the war exists before the clans separate
            // again.
            QueueSharedClanProductionLeave("SharedClanWarLeaveContinuityLeave");
            // This is the continuity check: after the leave, the host must see the remote client's
            // clan still at war with the kingdom (1) within 20 seconds.
            _steps.Enqueue(() =>
            {
                // The same blank-field guard as the declare step, so a missing target skips this
                // check too.
                if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
                {
                    _total++;
                    RecordSkip(
                        "SharedClanWarLeaveContinuity_RemoteClientClanAtWarAfterLeave",
                        "no target kingdom selected");
                    RunNextStep();
                    return;
                }

                // On this path _total is increased before the host observation starts, so both
                // paths count one check.
                _total++;
                StartHostObservation(
                    "SharedClanWarLeaveContinuity_RemoteClientClanAtWarAfterLeave",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Kingdom,
                        TargetId = _sharedClanWarContinuityTargetId,
                        Key = "remote_client_clan_at_war_with_kingdom",
                        ExpectedInt = 1,
                        TimeoutSeconds = 20f
                    });
            });
            // The host reopens its action menu and selects the shared-clan join, which should run
            // a fresh preflight against the war the client's clan kept after leaving.
            QueueHostMutation(
                "SharedClanWarLeaveContinuity_RejoinOpensBtActionMenu",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "open_bt_action_menu",
                    ExpectedString = "opened",
                    TimeoutSeconds = 5f
                },
                "opening host BT action menu after inherited remote war");
            QueueHostMutation(
                "SharedClanWarLeaveContinuity_RejoinSelectsJoinPreview",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "select_bt_action_shared_clan_join",
                    ExpectedString = "selected",
                    TimeoutSeconds = 5f
                },
                "checking inherited remote war blocks rejoin preflight");
            // The rejoin preflight must come back "Blocked" within 15 seconds.
            QueueHostObservation(
                "SharedClanWarLeaveContinuity_RejoinPreflightBlockedByWar",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_last_outcome",
                    ExpectedString = "Blocked",
                    TimeoutSeconds = 15f
                });
            // AuxValue names the blocker code to count, and exactly one blocker with that code is
            // expected.
            QueueHostLocal(
                "SharedClanWarLeaveContinuity_RejoinPreflightWarBlockerCode",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_code_count",
                    AuxValue = "war-or-hostile-asset-owner-before-merge",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // One blocker of kind ActivePlayerClanWar must be reported, tying the block to the
            // active war rather than to other hostile assets.
            QueueHostLocal(
                "SharedClanWarLeaveContinuity_RejoinPreflightActiveWarKind",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_blocker_kind_count",
                    AuxValue = "ActivePlayerClanWar",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Final cleanup checks for the war-continuity suite, using the suite prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanWarLeaveContinuity");
        }
    }
}
