/*
 * Builds end-to-end smoke suites for a host and a client. Each suite queues named steps that check
 * campaign state on one side or the other. Most suites share one shape. They wait for the client
 * to report clan mode Separate. They have the client send an intent with a MutateAndPush packet
 * that expects "requested". They check the resulting marriage-action fields on the host, then the
 * client's copy of the same fields. They end by requiring that neither side has a player encounter
 * or main-party map event. Each Queue call appends a step, so the order of calls here is the order
 * of checks. The save and reload suites split one scenario across a save under
 * CoopSession.TestAutoLoadSaveName and later checks of a named fixture hero.
 */
using BannerlordTogether.Marriage;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.GauntletUI;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Party-cleanup probe suite. After the client requests the probe, the host must record
        /// context e2e-party-cleanup-probe and an applied completion with a matching clan-after and
        /// no known desyncs. It must also record a required party cleanup with no blockers, and a
        /// spouse who has no party and is fugitive. The client must then report every one of those
        /// values. After a 30 second delay, both sides are checked again for the spouse's party and
        /// fugitive state.
        /// </summary>
        private void BuildMarriagePartyCleanupProbeSmokeSuite()
        {
            // Gates the suite on the client's identity. The 30 second window is the longest in the
            // suite, so the client has time to report clan mode Separate before any request is
            // queued.
            QueueRemoteObservation(
                "MarriagePartyCleanup_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanup_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // This is the only step in the suite that uses MutateAndPush; every other step uses
            // Observe or a host check and only reads state. The 10 second window covers the
            // client's acknowledgement ("requested"), not the host's handling of the request.
            QueueRemoteObservation(
                "MarriagePartyCleanup_ClientRequestsProbe",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanup_ClientRequestsProbe",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_party_cleanup_probe_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting E2E-only marriage party cleanup probe");

            // Host packets set no TestId or Mode, unlike the remote ones. This first host check
            // after the request waits up to 20 seconds, because it is the step that has to wait
            // out the round trip. The completion fields after it get 5 seconds each.
            QueueHostObservation("MarriagePartyCleanup_HostObservedContext", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_context",
                ExpectedString = "e2e-party-cleanup-probe",
                TimeoutSeconds = 20f
            });
            // The integer keys work as flags here: ExpectedInt 1 requires the condition to hold
            // and 0 requires it not to.
            QueueHostObservation("MarriagePartyCleanup_HostObservedCompletion", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Requires the clan after completion to match, and the next step requires no known
            // desyncs. Together they assert that the host's completion record is consistent before
            // the party-specific checks.
            QueueHostObservation("MarriagePartyCleanup_HostObservedClanAfterMatch", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_clan_after_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriagePartyCleanup_HostObservedNoKnownDesync", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_has_known_desyncs",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Requires the completion to have flagged party cleanup as needed (1), with no
            // clan-after cleanup blockers left (0, next step). The spouse checks that follow are
            // therefore asserted in a case where cleanup was required.
            QueueHostObservation("MarriagePartyCleanup_HostObservedPartyCleanupStep", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_requires_party_cleanup",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriagePartyCleanup_HostObservedNoCleanupBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_clan_after_cleanup_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // The spouse must end with no party (0) and marked fugitive (1). These two fields are
            // checked again on both sides after the 30 second delay further down.
            QueueHostObservation("MarriagePartyCleanup_HostObservedSpouseNoParty", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_has_party",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // This is the last host check of the immediate result; the client checks below repeat
            // the same eight keys in the same order.
            QueueHostObservation("MarriagePartyCleanup_HostObservedSpouseFugitive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_is_fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // The client checks mirror the host sequence key for key, with the same expected
            // values. Each remote packet repeats its step name as TestId, uses Observe, and passes
            // a status text as the last argument. The first client check again gets 20 seconds,
            // and the rest 5.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedContext", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedContext",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_context",
                ExpectedString = "e2e-party-cleanup-probe",
                TimeoutSeconds = 20f
            }, "checking client observed cleanup probe context");
            // Requires that the client also reports the completion as applied. A pass on the host
            // with a failure here points at what reached the client rather than at the host's
            // completion.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedCompletion", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedCompletion",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client mirrored cleanup probe completion");
            // The client's clan-after must match as well; combined with the next step, this
            // asserts no known desync on the client side.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedClanAfterMatch", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedClanAfterMatch",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_clan_after_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe clan-after matched");
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedNoKnownDesync", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedNoKnownDesync",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_has_known_desyncs",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe has no known completion desync");
            // The client must record the same party-cleanup requirement as the host, not only its
            // effects on the spouse.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedPartyCleanupStep", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedPartyCleanupStep",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_requires_party_cleanup",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe records party cleanup requirement");
            // No clan-after cleanup blockers may remain on the client, matching the host's 0.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedNoCleanupBlockers", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedNoCleanupBlockers",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_clan_after_cleanup_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe cleared cleanup blockers");
            // The client's own view of the spouse's party binding must be empty, not just the
            // host's.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedSpouseNoParty", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedSpouseNoParty",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_has_party",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe removed spouse party binding");
            // The client must also mark the spouse fugitive. This closes the immediate checks
            // before the delayed ones.
            QueueRemoteObservation("MarriagePartyCleanup_ClientObservedSpouseFugitive", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientObservedSpouseFugitive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_is_fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client cleanup probe marked spouse fugitive");

            // Waits 30 seconds before rechecking. The spouse's party and fugitive values are then
            // asserted to still hold after the wait, not only at the moment the completion was
            // recorded.
            QueueDelay("MarriagePartyCleanup_PostCleanupObservation", 30f);
            // Same keys and expected values as the earlier host spouse checks. A failure here but
            // not there means the value changed during the delay.
            QueueHostObservation("MarriagePartyCleanup_HostDelayedSpouseNoParty", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_has_party",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriagePartyCleanup_HostDelayedSpouseFugitive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_is_fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Client side of the delayed recheck, queued after the host side as in the rest of the
            // suite.
            QueueRemoteObservation("MarriagePartyCleanup_ClientDelayedSpouseNoParty", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientDelayedSpouseNoParty",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_has_party",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking delayed client cleanup probe spouse party binding");
            QueueRemoteObservation("MarriagePartyCleanup_ClientDelayedSpouseFugitive", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanup_ClientDelayedSpouseFugitive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_completion_spouse_is_fugitive",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking delayed client cleanup probe spouse fugitive state");

            // End-of-suite guard on the host: no player encounter and no main-party map event may
            // remain. These QueueHostLocal packets set no TimeoutSeconds, unlike the observation
            // packets.
            QueueHostLocal("MarriagePartyCleanup_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("MarriagePartyCleanup_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // The client is held to the same two end conditions through remote observations with 5
            // second windows.
            QueueRemoteObservation(
                "MarriagePartyCleanup_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanup_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after cleanup probe");
            QueueRemoteObservation(
                "MarriagePartyCleanup_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanup_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after cleanup probe");
        }

        /// <summary>
        /// Save half of a save/reload pair. It queues the steps of
        /// BuildMarriagePlayerClanAfterUnsafeSmokeSuite and then a host save.
        /// </summary>
        private void BuildMarriagePartyCleanupSaveSmokeSuite()
        {
            // Queued first so that the save below comes after every step this call appends. Moving
            // the save earlier would save the campaign before those steps run.
            BuildMarriagePlayerClanAfterUnsafeSmokeSuite();
            // Saves under CoopSession.TestAutoLoadSaveName with a 30 second window, so the fixture
            // can be loaded again by that shared name.
            QueueHostSaveAs(
                "MarriagePartyCleanupSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Reload half. It checks the fixture spouse directly by hero id instead of through the
        /// marriage-action completion fields the probe suite reads. The host is checked first, then
        /// the client, and the suite ends with the same encounter and map-event guard.
        /// </summary>
        private void BuildMarriagePartyCleanupReloadSmokeSuite()
        {
            // Gates the reload checks on the client reporting clan mode Separate again, with the
            // same 30 second window as the other suites.
            QueueRemoteObservation(
                "MarriagePartyCleanupReload_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanupReload_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity after reload");
            // Fixture keys take the hero id in AuxValue. Every check in this suite names
            // lord_1_1_12, so changing the fixture hero means editing all eight packets, four on
            // the host and four on the client.
            QueueHostObservation("MarriagePartyCleanupReload_HostSpouseNoParty", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_has_party",
                AuxValue = "lord_1_1_12",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            });
            // The fugitive flag is checked on the host with the same 10 second window as the party
            // check.
            QueueHostObservation("MarriagePartyCleanupReload_HostSpouseFugitive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_is_fugitive",
                AuxValue = "lord_1_1_12",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            // The host expects the spouse's clan id bt_remote_client_player_faction, while the
            // client check below expects player_faction for the same hero. The two sides are
            // therefore required to report different ids for the clan after the marriage.
            QueueHostObservation("MarriagePartyCleanupReload_HostSpouseClanAfter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_clan_id",
                AuxValue = "lord_1_1_12",
                ExpectedString = "bt_remote_client_player_faction",
                TimeoutSeconds = 10f
            });
            // The host checks only that the spouse has a spouse (1). The client check further down
            // names the partner, main_hero.
            QueueHostObservation("MarriagePartyCleanupReload_HostSpouseHasSpouse", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_has_spouse",
                AuxValue = "lord_1_1_12",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            // Client checks use the same 10 second windows as the host checks. No request step
            // comes before them in this suite.
            QueueRemoteObservation("MarriagePartyCleanupReload_ClientSpouseNoParty", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanupReload_ClientSpouseNoParty",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_has_party",
                AuxValue = "lord_1_1_12",
                ExpectedInt = 0,
                TimeoutSeconds = 10f
            }, "checking reloaded client spouse party binding");
            // The client's fugitive flag must match the host's 1.
            QueueRemoteObservation("MarriagePartyCleanupReload_ClientSpouseFugitive", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanupReload_ClientSpouseFugitive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_is_fugitive",
                AuxValue = "lord_1_1_12",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "checking reloaded client spouse fugitive state");
            // A client reporting bt_remote_client_player_faction here fails, just as a host
            // reporting player_faction fails above.
            QueueRemoteObservation("MarriagePartyCleanupReload_ClientSpouseClanAfter", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanupReload_ClientSpouseClanAfter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_clan_id",
                AuxValue = "lord_1_1_12",
                ExpectedString = "player_faction",
                TimeoutSeconds = 10f
            }, "checking reloaded client spouse clan-after mapping");
            // Reciprocal binding: on the client, the spouse's own spouse id must be main_hero.
            // This check uses a string key, where the host uses a has-spouse flag.
            QueueRemoteObservation("MarriagePartyCleanupReload_ClientSpouseSpouseId", new TestCommandPacket
            {
                TestId = "MarriagePartyCleanupReload_ClientSpouseSpouseId",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_cleanup_fixture_spouse_spouse_id",
                AuxValue = "lord_1_1_12",
                ExpectedString = "main_hero",
                TimeoutSeconds = 10f
            }, "checking reloaded client reciprocal spouse binding");
            // Same end-of-suite guard as the probe suite, run after the reload checks.
            QueueHostLocal("MarriagePartyCleanupReload_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            // Host map-event guard; like the encounter guard above, it sets no timeout.
            QueueHostLocal("MarriagePartyCleanupReload_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Client encounter guard after the reload, with a 5 second window.
            QueueRemoteObservation(
                "MarriagePartyCleanupReload_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanupReload_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after reload");
            // Client map-event guard; this is the last step of the reload suite.
            QueueRemoteObservation(
                "MarriagePartyCleanupReload_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriagePartyCleanupReload_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after reload");
        }

        /// <summary>
        /// Courtship suite in three phases: an offer intent, then stage 1 success, then stage 2
        /// success. The client requests each phase, and each must end on both sides with outcome
        /// Planned and romance state applied and matching. The offer phase must also leave native
        /// marriage state unapplied, skip the native preflight and, on the client, report no error.
        /// Every phase must leave the client's last message empty, and the romance level is checked
        /// only in the two stage phases.
        /// </summary>
        private void BuildMarriageCourtshipOfferIntentSmokeSuite()
        {
            // Same 30 second clan-mode gate as the other suites.
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client clan-mode identity");

            // First of three client requests. The checks read last-action fields, so the queue
            // order ties each group of checks to the request queued just before it.
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientRequestsOfferIntent",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientRequestsOfferIntent",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_courtship_offer_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting courtship offer intent from client");

            // ExpectedString comes from MarriageOutcome.Planned.ToString(), so it follows the enum
            // member's name; renaming Planned changes the expected text on both sides.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedPlanned", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            });
            // The blocker count is compared as an integer and must be 0 for the offer.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedNoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // The offer must not touch native marriage state. Native applied and native preflight
            // evaluated must both read 0, while the romance checks that follow must read 1.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedNoNativeApply", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageCourtshipOffer_HostObservedNoNativePreflight", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_preflight_evaluated",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Romance state must be applied (1) and match the result (1); these two checks recur
            // in both stage phases.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedRomanceApplied", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageCourtshipOffer_HostObservedRomanceMatches", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // Client mirror of the offer phase, starting with a 20 second wait for outcome
            // Planned.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedPlanned", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedPlanned",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            }, "checking client observed courtship offer intent");
            // The client must also see 0 blockers for the offer.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedNoBlockers", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedNoBlockers",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking courtship offer intent blocker count");
            // Checked only on the client; the host side of this phase has no error check.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedNotError", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedNotError",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_error",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking courtship offer intent is not a red-message result");
            // The client must also show that no native marriage state was applied.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedNoNativeApply", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedNoNativeApply",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking courtship offer intent did not apply native state");
            // The client must also show the native preflight as not evaluated (0).
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedNoNativePreflight", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedNoNativePreflight",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_preflight_evaluated",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking courtship offer intent skipped native marriage preflight");
            // The romance state must be applied on the client as well as the host.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedRomanceApplied", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedRomanceApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking courtship romance state was mirrored");
            // The client's romance state must match the result, as on the host.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedRomanceMatches", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedRomanceMatches",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking courtship romance state matches the result");
            // ExpectedString is string.Empty, so any text in the client's last message fails the
            // step. The same check closes each later phase.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedSilentMessage", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedSilentMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_message",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            }, "checking courtship offer intent has no success chat payload");

            // Stage 1 request. As with the offer, the first host check after it waits 20 seconds
            // and the rest 5.
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientRequestsStage1Success",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientRequestsStage1Success",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_courtship_stage1_success_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting courtship stage 1 success intent from client");
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage1Planned", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            });
            // Stage 1 repeats the romance applied and matches checks but drops the blocker and
            // native checks used for the offer.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage1RomanceApplied", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage1RomanceMatches", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Stage 1 expects romance level 5. Stage 2 below expects 6, so stage 2 is asserted to
            // sit exactly one level above stage 1.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage1RomanceLevel", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_level",
                ExpectedInt = 5,
                TimeoutSeconds = 5f
            });

            // Client mirror of stage 1: the same four values plus the empty-message check, with no
            // native or error checks.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage1Planned", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage1Planned",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            }, "checking client observed courtship stage 1 success intent");
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage1RomanceApplied", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage1RomanceApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking stage 1 romance state was mirrored");
            // The client's stage 1 romance state must match the result.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage1RomanceMatches", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage1RomanceMatches",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking stage 1 romance state matches the result");
            // The client must report the same level 5 as the host.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage1RomanceLevel", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage1RomanceLevel",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_level",
                ExpectedInt = 5,
                TimeoutSeconds = 5f
            }, "checking stage 1 romance level");
            // Stage 1 must also leave the client's last message empty.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage1SilentMessage", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage1SilentMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_message",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            }, "checking stage 1 success has no success chat payload");

            // Stage 2 request, queued only after every stage 1 check, so stage 1 is fully asserted
            // before stage 2 replaces the last-action fields.
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientRequestsStage2Success",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientRequestsStage2Success",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_marriage_courtship_stage2_success_intent",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting courtship stage 2 success intent from client");
            // Again waits up to 20 seconds for outcome Planned, since this check follows a new
            // request.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage2Planned", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            });
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage2RomanceApplied", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage2RomanceMatches", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Expects 6, one above the 5 asserted after stage 1.
            QueueHostObservation("MarriageCourtshipOffer_HostObservedStage2RomanceLevel", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_level",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            });

            // Client mirror of stage 2, with the same shape as the stage 1 client checks.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage2Planned", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage2Planned",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            }, "checking client observed courtship stage 2 success intent");
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage2RomanceApplied", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage2RomanceApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking stage 2 romance state was mirrored");
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage2RomanceMatches", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage2RomanceMatches",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_state_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking stage 2 romance state matches the result");
            // The client must report the same level 6 as the host.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage2RomanceLevel", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage2RomanceLevel",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_romance_level",
                ExpectedInt = 6,
                TimeoutSeconds = 5f
            }, "checking stage 2 romance level");
            // Stage 2 must also leave the client's last message empty.
            QueueRemoteObservation("MarriageCourtshipOffer_ClientObservedStage2SilentMessage", new TestCommandPacket
            {
                TestId = "MarriageCourtshipOffer_ClientObservedStage2SilentMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_message",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            }, "checking stage 2 success has no success chat payload");

            // End-of-suite guard on the host, as in the other suites.
            QueueHostLocal("MarriageCourtshipOffer_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("MarriageCourtshipOffer_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Client-side guards for the courtship suite, each with a 5 second window.
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientNoEncounterAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientNoEncounterAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no encounter after courtship offer intent");
            QueueRemoteObservation(
                "MarriageCourtshipOffer_ClientNoMapEventAtEnd",
                new TestCommandPacket
                {
                    TestId = "MarriageCourtshipOffer_ClientNoMapEventAtEnd",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking client has no map event after courtship offer intent");
        }

        /// <summary>
        /// Appends RunWarPartyCreationStep directly to _steps instead of going through a Queue
        /// helper. The method itself is the step, and no step name or packet goes with it.
        /// </summary>
        private void QueueCreateClientWarPartyDisbandFixture()
        {
            // The method group is enqueued rather than invoked, so the war party is created only
            // when the step queue reaches it, after any steps queued before this call.
            _steps.Enqueue(RunWarPartyCreationStep);
        }

        /// <summary>
        /// Checks the client war party's bindings: two host-side registry ids with 5 second
        /// windows, then four client-side values with 20 second windows. Each call pairs a step
        /// name and key with a selector that reads the matching property of a probe object.
        /// </summary>
        private void QueueClientWarPartyBindingObservations()
        {
            // The host reads the client leader id held in its war-party registry.
            QueueClientWarPartyHostStringObservation(
                "CompanionAssetDisband_HostWarPartyClientLeaderBound",
                "client_warparty_registry_client_leader_id",
                probe => probe.ClientWarPartyRegistryClientLeaderId,
                5f);
            // The host also reads the host proxy id from the same registry, so both ends of the
            // leader binding are checked on the host.
            QueueClientWarPartyHostStringObservation(
                "CompanionAssetDisband_HostWarPartyProxyLeaderBound",
                "client_warparty_registry_host_proxy_id",
                probe => probe.ClientWarPartyRegistryHostProxyId,
                5f);
            // The client-side checks get 20 seconds, four times the host window, because these
            // values are read on the client.
            QueueClientWarPartyRemoteStringObservation(
                "CompanionAssetDisband_ClientWarPartyLeaderBound",
                "client_warparty_client_visible_leader_id",
                probe => probe.ClientWarPartyVisibleLeaderId,
                20f);
            // Reads the war party's actual clan id on the client.
            QueueClientWarPartyRemoteStringObservation(
                "CompanionAssetDisband_ClientWarPartyActualClanBound",
                "client_warparty_actual_clan_id",
                probe => probe.ClientWarPartyActualClanId,
                20f);
            // Reads the companion-of id on the client.
            QueueClientWarPartyRemoteStringObservation(
                "CompanionAssetDisband_ClientWarPartyCompanionBound",
                "client_warparty_companion_of_id",
                probe => probe.ClientWarPartyCompanionOfId,
                20f);
            // Reads the registry debug label on the client; a label change shows up as a failed
            // string check here.
            QueueClientWarPartyRemoteStringObservation(
                "CompanionAssetDisband_ClientWarPartyDebugLabelBound",
                "client_warparty_registry_debug_label",
                probe => probe.ClientWarPartyRegistryDebugLabel,
                20f);
        }
    }
}
