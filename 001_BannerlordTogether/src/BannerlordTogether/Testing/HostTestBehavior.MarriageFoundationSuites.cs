/*
 * Builds ordered test steps that check campaign state on the host and on a connected client. It
 * does this through three queueing helpers: host observations, host-local checks, and remote
 * observations, which carry a packet to the client in Observe or MutateAndPush mode. The
 * prefix-taking Queue… methods produce reusable assertion groups for clan mode, restored clan
 * presentation, companion rosters and encounter cleanup. The two Build… suites have the client
 * send a marriage request, then verify the host-authoritative result from both sides. Step names
 * are a prefix or suite name plus a fixed suffix, and every remote packet repeats that same string
 * as its TestId. Both suites end by checking that no encounter or map event is left open on either
 * side.
 */
using BannerlordTogether.Marriage;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Asserts that host and client both report Separate clan mode, and that the client's local
        /// clan name, tier, renown and leader match its dormant baseline. A prefix of "Shared"
        /// yields step names such as "Shared_HostModeSeparate" and "Shared_ClientClanTierRestored".
        /// The host contributes only the mode check; the four presentation checks are client-only.
        /// </summary>
        private void QueueSharedClanRestoredStateAssertions(string prefix)
        {
            // The two mode checks allow 20 seconds. Every field check queued after them allows
            // only 5, so the mode steps have the widest window in this group.
            QueueHostObservation(prefix + "_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 20f
            });
            // Remote packets repeat the step name as TestId and set Mode to Observe, in contrast
            // to the MutateAndPush used for requests further down. Host packets leave both fields
            // unset. The trailing string is a description that only the remote helper takes.
            QueueRemoteObservation(prefix + "_ClientModeSeparate", new TestCommandPacket
            {
                TestId = prefix + "_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 20f
            }, "checking client separate clan mode");
            // The matches_dormant_baseline keys are read as integers, so ExpectedInt 1 is the
            // passing value for each of the name, tier and renown checks.
            QueueRemoteObservation(prefix + "_ClientClanNameRestored", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanNameRestored",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_name_matches_dormant_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan presentation restored");
            QueueRemoteObservation(prefix + "_ClientClanTierRestored", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanTierRestored",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_tier_matches_dormant_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan tier restored");
            QueueRemoteObservation(prefix + "_ClientClanRenownRestored", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanRenownRestored",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_renown_matches_dormant_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan renown restored");
            // Unlike the three comparisons above, this checks a relationship rather than a
            // baseline value: the client's clan leader must still be its main hero.
            QueueRemoteObservation(prefix + "_ClientMainHeroStillLeader", new TestCommandPacket
            {
                TestId = prefix + "_ClientMainHeroStillLeader",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_leader_is_main",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client main hero remains native clan leader");
        }

        /// <summary>
        /// Compares the local companion roster status with its baseline on both sides, using the
        /// same key, expected value 1 and 5-second window. The host step goes through
        /// QueueHostLocal rather than QueueHostObservation.
        /// </summary>
        private void QueueSharedClanCompanionRosterMatchesBaseline(string prefix)
        {
            QueueHostLocal(prefix + "_HostCompanionRosterMatchesBaseline", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation(prefix + "_ClientCompanionRosterMatchesBaseline", new TestCommandPacket
            {
                TestId = prefix + "_ClientCompanionRosterMatchesBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking companion roster matches the pre-join baseline");
        }

        /// <summary>
        /// Queues seven roster checks on the host and then the same seven keys, in the same order,
        /// as client observations. Only the main-hero-in-family key expects 1. The other six expect
        /// 0, either as "not a member" or as a count of offending entries that must be empty.
        /// </summary>
        private void QueueClanRosterIntegrityAssertions(string prefix)
        {
            // This pair pins the main hero to exactly one roster: present in Family (1) and absent
            // from Companions (0).
            QueueHostLocal(prefix + "_HostMainHeroInFamily", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_hero_in_family",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_HostMainHeroNotCompanion", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_hero_in_companions",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // A count of 0 means no hero appears in both the Family and Companions lists at once.
            QueueHostLocal(prefix + "_HostNoCompanionFamilyOverlap", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_family_overlap_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Ids and names are checked as separate counts. For example, two companions with
            // different ids but the same display name pass this step with 0 but fail the name step
            // that follows.
            QueueHostLocal(prefix + "_HostNoDuplicateCompanionIds", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_duplicate_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_HostNoDuplicateCompanionNames", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_duplicate_name_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Counts remote-asset leaders found in the local clan roster. Any value above 0 fails
            // the step.
            QueueHostLocal(prefix + "_HostNoRemoteAssetLeaderPollution", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_asset_leader_pollution_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // The remote player must not be counted among the host's local companions, mirroring
            // the client-side check at the end of this method.
            QueueHostLocal(prefix + "_HostRemotePlayerNotCompanion", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_player_companion_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // The client half repeats the host checks one for one with the same expected values
            // and 5-second windows. Each step adds a description of what the client is being asked
            // to confirm.
            QueueRemoteObservation(prefix + "_ClientMainHeroInFamily", new TestCommandPacket
            {
                TestId = prefix + "_ClientMainHeroInFamily",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_hero_in_family",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client main hero is in Family");
            QueueRemoteObservation(prefix + "_ClientMainHeroNotCompanion", new TestCommandPacket
            {
                TestId = prefix + "_ClientMainHeroNotCompanion",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_hero_in_companions",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client main hero is not in Companions");
            QueueRemoteObservation(prefix + "_ClientNoCompanionFamilyOverlap", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoCompanionFamilyOverlap",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_family_overlap_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client Family and Companions rosters do not overlap");
            QueueRemoteObservation(prefix + "_ClientNoDuplicateCompanionIds", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoDuplicateCompanionIds",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_duplicate_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client clan companion cache has no duplicate hero ids");
            // The description ties the name check to asset loading, the point at which duplicated
            // companion names would show up on the client.
            QueueRemoteObservation(prefix + "_ClientNoDuplicateCompanionNames", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoDuplicateCompanionNames",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_duplicate_name_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client clan companion names are not duplicated after asset load");
            QueueRemoteObservation(prefix + "_ClientNoRemoteAssetLeaderPollution", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoRemoteAssetLeaderPollution",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_asset_leader_pollution_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking remote asset leaders did not enter the client clan roster");
            // Last of the fourteen roster steps: the host's player must not have been added to the
            // client's local companion roster.
            QueueRemoteObservation(prefix + "_ClientRemotePlayerNotCompanion", new TestCommandPacket
            {
                TestId = prefix + "_ClientRemotePlayerNotCompanion",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_player_companion_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking the remote player did not enter the local companion roster");
        }

        /// <summary>
        /// Runs the fourteen integrity steps first, then the two baseline steps, so a prefix P
        /// yields sixteen steps all named P_…. The integrity failures therefore surface under their
        /// own names before the broader baseline comparison runs.
        /// </summary>
        private void QueueSharedClanCompanionRosterPolicyAssertions(string prefix)
        {
            QueueClanRosterIntegrityAssertions(prefix);
            QueueSharedClanCompanionRosterMatchesBaseline(prefix);
        }

        /// <summary>
        /// Checks that neither side is left in an encounter or map event. The two host-local
        /// packets omit TimeoutSeconds and keep the packet's default, while the client observations
        /// wait up to 5 seconds.
        /// </summary>
        private void QueueSharedClanNoEncounterAssertions(string prefix)
        {
            // Both keys expect 0, meaning no active player encounter and no map event attached to
            // the main party.
            QueueHostLocal(prefix + "_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal(prefix + "_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation(prefix + "_ClientNoEncounterAtEnd", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoEncounterAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client encounter cleanup");
            QueueRemoteObservation(prefix + "_ClientNoMapEventAtEnd", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoMapEventAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client map-event cleanup");
        }

        /// <summary>
        /// Smoke suite for the blocked marriage path. The client first confirms Separate mode, then
        /// pushes a request that the host must resolve as Blocked with exactly one blocker. The
        /// client must then see the same outcome, flagged as an error, with a fixed message. The
        /// suite finishes with the four encounter and map-event cleanup checks.
        /// </summary>
        private void BuildMarriageFoundationSmokeSuite()
        {
            // This is the first step of the suite, and it gets 30 seconds, longer than the 20 used
            // by QueueSharedClanRestoredStateAssertions. The request below is queued only after
            // this wait on clan-mode identity.
            QueueRemoteObservation("MarriageFoundation_ClientModeSeparate", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client clan-mode identity");

            // MutateAndPush makes the client act on the request key rather than just read it. The
            // step passes on the string "requested", which confirms the request was issued, not
            // how it ended; the outcome is checked on the host in the steps that follow.
            QueueRemoteObservation("MarriageFoundation_ClientRequestsBlockedNativeApply", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientRequestsBlockedNativeApply",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_marriage_action_blocked",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting host-authoritative marriage action probe from client");

            // ToString on the enum gives the member name, so this expected string tracks the
            // MarriageOutcome.Blocked member rather than a hand-typed literal.
            QueueHostObservation("MarriageFoundation_HostObservedBlocked", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Blocked.ToString(),
                TimeoutSeconds = 20f
            });
            // Exactly one blocker is required. A result blocked for two reasons would fail here
            // even though the outcome step passed.
            QueueHostObservation("MarriageFoundation_HostObservedBlockerCount", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // The client gets the same 20-second window as the host for the outcome to arrive, and
            // then 5 seconds for each detail check.
            QueueRemoteObservation("MarriageFoundation_ClientObservedBlocked", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientObservedBlocked",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Blocked.ToString(),
                TimeoutSeconds = 20f
            }, "checking client marriage result outcome");
            QueueRemoteObservation("MarriageFoundation_ClientObservedBlockerCount", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientObservedBlockerCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage blocker count");
            // ExpectedInt 1 on marriage_action_last_error requires the blocked result to be
            // flagged as an error. The preflight suite expects 0 on the same key for a Planned
            // result.
            QueueRemoteObservation("MarriageFoundation_ClientObservedRedMessage", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientObservedRedMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_error",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage result is presented as an error");
            // The message is given as a full literal, so any change to the blocked-request wording
            // must also be made here.
            QueueRemoteObservation("MarriageFoundation_ClientObservedMessage", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientObservedMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_message",
                ExpectedString = "[BT] Marriage is not ready to apply yet. The host could not safely complete this request.",
                TimeoutSeconds = 5f
            }, "checking client marriage blocked message");

            // These are the same four cleanup keys and timeouts as in
            // QueueSharedClanNoEncounterAssertions, written out here with descriptions specific to
            // this suite.
            QueueHostLocal("MarriageFoundation_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("MarriageFoundation_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            // Client-side cleanup uses 5-second windows, while the two host-local checks above use
            // the packet default.
            QueueRemoteObservation("MarriageFoundation_ClientNoEncounterAtEnd", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientNoEncounterAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client has no encounter after marriage foundation smoke");
            QueueRemoteObservation("MarriageFoundation_ClientNoMapEventAtEnd", new TestCommandPacket
            {
                TestId = "MarriageFoundation_ClientNoMapEventAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client has no map event after marriage foundation smoke");
        }

        /// <summary>
        /// Smoke suite for the native preflight path. The host must report a Planned outcome with
        /// no action blockers, a passed preflight, and no native apply. It must also report a
        /// captured clan-after snapshot and a repair plan that is not ready, with exactly one
        /// repair blocker and a fixed reason string. The host checks nine keys. The client checks
        /// the same nine plus a not-error flag and a message, then the usual four cleanup steps.
        /// </summary>
        private void BuildMarriageNativePreflightSmokeSuite()
        {
            QueueRemoteObservation("MarriageNativePreflight_ClientModeSeparate", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client clan-mode identity");

            // A different request key from the blocked probe selects the preflight path.
            // Acknowledgement is still the string "requested" within 10 seconds.
            QueueRemoteObservation("MarriageNativePreflight_ClientRequestsPreflight", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientRequestsPreflight",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_marriage_action_preflight",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting host native marriage preflight from client");

            // Planned, rather than the foundation suite's Blocked, is the outcome expected when
            // preflight succeeds.
            QueueHostObservation("MarriageNativePreflight_HostObservedPlanned", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            });
            // Zero action blockers here does not conflict with the one repair blocker expected
            // below: they are read from separate keys, marriage_action_last_blockers and
            // marriage_action_native_repair_blockers.
            QueueHostObservation("MarriageNativePreflight_HostObservedNoBlockers", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Together with the next step, this pins the result as "preflight passed (1) but
            // nothing applied (0)".
            QueueHostObservation("MarriageNativePreflight_HostObservedNoNativeApply", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageNativePreflight_HostObservedPreflightPassed", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_preflight_passed",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Requires a clan-after snapshot to be present even though no native action was
            // applied.
            QueueHostObservation("MarriageNativePreflight_HostObservedClanAfter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_clan_after_present",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // The repair plan must be captured (1) yet not ready (0). The single blocker behind
            // that is checked in the next two steps.
            QueueHostObservation("MarriageNativePreflight_HostObservedRepairPlan", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_plan_captured",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageNativePreflight_HostObservedRepairNotReady", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_ready",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("MarriageNativePreflight_HostObservedRepairBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Since the blocker count must be exactly 1, this first-blocker string is the only
            // repair blocker allowed.
            QueueHostObservation("MarriageNativePreflight_HostObservedRepairBlockerReason", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_first_blocker",
                ExpectedString = "production-native-marriage-apply-disabled",
                TimeoutSeconds = 5f
            });

            // The client mirrors the host's Planned outcome within the same 20-second window. The
            // rest of its checks use 5 seconds.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedPlanned", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedPlanned",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_outcome",
                ExpectedString = MarriageOutcome.Planned.ToString(),
                TimeoutSeconds = 20f
            }, "checking client marriage preflight outcome");
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedNoBlockers", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedNoBlockers",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client marriage preflight blocker count");
            // This is a client-only check: ExpectedInt 0 on marriage_action_last_error means the
            // Planned result must not be presented as an error, the opposite of the foundation
            // suite.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedNotError", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedNotError",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_error",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client marriage preflight is not an error");
            // The client must also report that no native action was applied, matching the
            // host-side check.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedNoNativeApply", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedNoNativeApply",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_applied",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client marriage preflight did not apply native action");
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedPreflightPassed", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedPreflightPassed",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_preflight_passed",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage native preflight bit");
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedClanAfter", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedClanAfter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_clan_after_present",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage clan-after snapshot");
            // The client mirrors the repair-plan state of the host: captured, not ready, one
            // blocker.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedRepairPlan", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedRepairPlan",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_plan_captured",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage repair plan snapshot");
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedRepairNotReady", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedRepairNotReady",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_ready",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client marriage repair plan is not production-ready");
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedRepairBlocker", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedRepairBlocker",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_blockers",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client marriage repair blocker count");
            // This uses the same literal reason as the host step, so both sides must agree on the
            // exact blocker text.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedRepairBlockerReason", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedRepairBlockerReason",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_native_repair_first_blocker",
                ExpectedString = "production-native-marriage-apply-disabled",
                TimeoutSeconds = 5f
            }, "checking client marriage repair blocker reason");
            // A client-only message check: the literal must match the preflight success text shown
            // to the client.
            QueueRemoteObservation("MarriageNativePreflight_ClientObservedMessage", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientObservedMessage",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "marriage_action_last_message",
                ExpectedString = "[BT] Marriage request passed host native preflight.",
                TimeoutSeconds = 5f
            }, "checking client marriage preflight message");

            // Closing cleanup, with the same keys and timeouts as the foundation suite. The
            // host-local checks keep the packet default and the client checks wait 5 seconds.
            QueueHostLocal("MarriageNativePreflight_NoEncounterAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("MarriageNativePreflight_NoMapEventAtEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueRemoteObservation("MarriageNativePreflight_ClientNoEncounterAtEnd", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientNoEncounterAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client has no encounter after marriage native preflight smoke");
            // Final step of the preflight suite: the client's main party must have no map event.
            QueueRemoteObservation("MarriageNativePreflight_ClientNoMapEventAtEnd", new TestCommandPacket
            {
                TestId = "MarriageNativePreflight_ClientNoMapEventAtEnd",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client has no map event after marriage native preflight smoke");
        }
    }
}
