/*
 * Builds four shared-clan preflight smoke suites, each as a fixed, ordered queue of host checks,
 * client checks, mutations and fixture steps; later steps assume the state that earlier steps left
 * behind. The army and siege/raid suites put the host main party into a live army or siege camp.
 * They then request the production local preflight, expect it to be Blocked with one specific
 * blocker kind, check that nothing else changed, tear the fixtures down, and confirm the client
 * mirrors are gone. The workshop/fief probe checks that no workshop or fief blocker appears when
 * neither side owns any. The fief live blocker briefly gives the host clan a fief, expects the
 * fief-no-auto-merge blocker, then restores the owner. Every suite first waits for both host and
 * client to report Separate clan mode.
 */
using BannerlordTogether;
using BannerlordTogether.UI;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.QuestsBase;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing {
    public partial class HostTestBehavior : CampaignBehaviorBase {
        /// <summary>
        /// Proves that army membership blocks the preflight. The steps form four phases:
        /// clean-start checks on both sides, fixture setup with companion baselines, the blocked
        /// preflight followed by checks that state is unchanged, and teardown. Teardown cleans the
        /// army fixture before it destroys the caravan and war party fixtures it was built
        /// alongside.
        /// </summary>
        private void BuildSharedClanPartyArmyBlockSmokeSuite() {
            // The 30-second timeout here and on the client counterpart allows far more time for
            // the mode to reach Separate at suite start than the 5 seconds used by the later mode
            // re-checks, which expect the mode to be Separate already.
            QueueHostLocal("SharedClanPartyArmyBlock_HostModeSeparate", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // Remote packets carry their own TestId, repeating the step name, and a Mode; the
            // host-local packets in this file set neither. Observe reads client state. The client
            // baseline step below uses MutateAndPush with the same queue helper instead.
            QueueRemoteObservation("SharedClanPartyArmyBlock_ClientModeSeparate", new TestCommandPacket {
                TestId = "SharedClanPartyArmyBlock_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before live army blocker proof");
            // Per the abort message below, the proof requires no active encounter or map event.
            // The army fixture must then be the only active player state that the preflight can
            // block on.
            QueueHostLocal("SharedClanPartyArmyBlock_HostNoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanPartyArmyBlock_HostNoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Records the outside-army starting value, 0. The later ExpectedInt 1 after fixture
            // creation then shows that the fixture, not earlier state, put the host party into an
            // army.
            QueueHostLocal("SharedClanPartyArmyBlock_HostMainPartyStartsOutsideArmy", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_in_army",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Client versions of the two host clean-start checks. The client's in-army flag is not
            // checked here; its army state is checked through the mirror steps after the fixture
            // exists.
            QueueRemoteObservation("SharedClanPartyArmyBlock_ClientNoEncounterAtStart", new TestCommandPacket {
                TestId = "SharedClanPartyArmyBlock_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without active encounter before live army blocker proof");
            QueueRemoteObservation("SharedClanPartyArmyBlock_ClientNoMapEventAtStart", new TestCommandPacket {
                TestId = "SharedClanPartyArmyBlock_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without map event before live army blocker proof");
            // Placed after every clean-start check and before the first fixture step. If any of
            // those checks failed, the suite stops here, before a caravan, war party or army is
            // created on a session that breaks the stated prerequisites.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanPartyArmyBlock_PrerequisitesClean",
                "live army blocker proof requires Separate mode and no active encounter/map-event");
            // Each fixture helper receives the suite name as a prefix. The matching destroy
            // helpers in teardown receive the same prefix.
            QueueCaptureExistingClientCompanionAssets("SharedClanPartyArmyBlock");
            // The caravan and war party fixtures are created before the companion baselines are
            // recorded. Each baseline is therefore taken with both host fixture parties already in
            // place.
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanPartyArmyBlock");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanPartyArmyBlock");

            // Host and client record their own baseline with the same key, and both must answer
            // "recorded". Every later roster integrity assertion in this suite is queued after
            // these two steps.
            QueueHostMutation("SharedClanPartyArmyBlock_HostRecordsCompanionBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording host companion baseline before live army blocker proof");
            // The only client step in this suite that uses MutateAndPush. Every other client step
            // here only observes.
            QueueRemoteObservation("SharedClanPartyArmyBlock_ClientRecordsCompanionBaseline", new TestCommandPacket {
                TestId = "SharedClanPartyArmyBlock_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording client companion baseline before live army blocker proof");
            // Both assertion helpers run again after the blocked preflight with a different name
            // suffix. A difference between the before and after runs would point at the preflight
            // request.
            QueueSharedClanSymmetricAssetSeparateAssertions("SharedClanPartyArmyBlock_SeparateBeforeBlock");
            QueueClanRosterIntegrityAssertions("SharedClanPartyArmyBlock_RosterBeforeBlock");
            // After creating the army, the suite checks it from both sides. The host main party's
            // army leader must match the fixture, and the client must show an AI army mirror led
            // by that same leader.
            QueueCreateHostMainPartyArmyBlockFixture("SharedClanPartyArmyBlock");
            QueueHostMainPartyArmyLeaderMatchesFixture("SharedClanPartyArmyBlock_HostMainPartyArmyLeaderMatchesFixture");
            QueueRemoteArmyLeaderMatchesFixture("SharedClanPartyArmyBlock_ClientAiArmyMirrorCreated");
            // The in-army flag moves 0 → 1 here. The collector check that follows requires exactly
            // one KingdomArmy asset, which the single KingdomArmy blocker expected after the
            // preflight depends on.
            QueueHostLocal("SharedClanPartyArmyBlock_HostMainPartyInArmy", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_in_army",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanPartyArmyBlock_HostCollectorOneArmyAsset", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "KingdomArmy",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // The answer "requested" only confirms the request was taken. The outcome is polled
            // separately, with a 20-second timeout, because it may arrive later than the request.
            QueueHostMutation("SharedClanPartyArmyBlock_HostRequestsBlockedPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_local",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting production local preflight while host main party is in an army");
            // Uses QueueHostObservation rather than QueueHostLocal. The longer 20-second timeout
            // covers the gap between the request and a stored outcome.
            QueueHostObservation("SharedClanPartyArmyBlock_HostPreflightBlocked", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 20f
            });
            // Blocker checks are counts. ExpectedInt 1 means exactly one blocker with this code,
            // so a missing or duplicated blocker fails. The siege suite expects the same code and
            // is told apart only by the blocker kind.
            QueueHostObservation("SharedClanPartyArmyBlock_HostPreflightArmyBlockerCode", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "unsupported-active-player-state",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("SharedClanPartyArmyBlock_HostPreflightArmyBlockerKind", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "KingdomArmy",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // A value of 0 means the presentation's primary action is disabled for this Blocked
            // result. The block must show in the presentation as well as in the outcome.
            QueueHostObservation("SharedClanPartyArmyBlock_HostPreflightPrimaryDisabled", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // These post-block checks repeat the setup assertions: mode Separate on both sides,
            // the party still in the army, and the leader still matching. A blocked preflight must
            // leave both host and client state as it found it.
            QueueHostLocal("SharedClanPartyArmyBlock_HostStillSeparateAfterBlockedPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanPartyArmyBlock_ClientStillSeparateAfterBlockedPreflight", new TestCommandPacket {
                TestId = "SharedClanPartyArmyBlock_ClientStillSeparateAfterBlockedPreflight",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 5f
            }, "checking blocked live army preflight leaves client mode unchanged");
            QueueHostLocal("SharedClanPartyArmyBlock_HostMainPartyStillInArmyAfterBlockedPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_in_army",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostMainPartyArmyLeaderMatchesFixture("SharedClanPartyArmyBlock_HostMainPartyArmyLeaderStillMatchesAfterBlockedPreflight");
            QueueSharedClanSymmetricAssetSeparateAssertions("SharedClanPartyArmyBlock_SeparateAfterBlockedPreflight");
            QueueClanRosterIntegrityAssertions("SharedClanPartyArmyBlock_RosterAfterBlockedPreflight");

            // Army cleanup runs first, while the caravan and war party fixtures still exist. Only
            // afterwards are those parties destroyed.
            QueueCleanupHostMainPartyArmyBlockFixture("SharedClanPartyArmyBlock");
            QueueHostLocal("SharedClanPartyArmyBlock_HostMainPartyOutsideArmyAfterCleanup", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_in_army",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // An empty string is the expected leader id once the party has left the army. The
            // siege suite uses the same empty-string convention for its settlement id.
            QueueHostLocal("SharedClanPartyArmyBlock_HostMainPartyArmyLeaderEmptyAfterCleanup", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_party_army_leader_id",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            });
            // The client mirror must clear as well. Host-side cleanup alone does not satisfy the
            // suite.
            QueueRemoteArmyLeaderEmptyAfterCleanup("SharedClanPartyArmyBlock_ClientAiArmyMirrorClearedAfterCleanup");
            // Queued only after every step that checks the army fixture's leader or client mirror.
            QueueClearSharedClanPartyArmyBlockTarget();
            QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanPartyArmyBlock");
            // The arguments are an expected count of 0 and a 20-second timeout. Removal has to
            // reach the client, so it gets more time than the 5-second local checks.
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanPartyArmyBlock_ClientHostCaravanMirrorRemoved",
                0,
                20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanPartyArmyBlock");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanPartyArmyBlock_ClientHostWarPartyMirrorRemoved",
                0,
                20f);
            // Leaders are removed only after both fixture parties have been destroyed and their
            // client mirrors confirmed gone. The caravan and war party targets are cleared after
            // that.
            QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanPartyArmyBlock_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            // The closing roster integrity and no-encounter checks confirm that teardown left no
            // extra roster entries or active encounter behind.
            QueueClanRosterIntegrityAssertions("SharedClanPartyArmyBlock_RosterAfterCleanup");
            QueueSharedClanNoEncounterAssertions("SharedClanPartyArmyBlock_AfterCleanup");
        }

        /// <summary>
        /// Follows the army suite step for step. The differences: the start check expects an empty
        /// siege settlement id instead of the in-army flag, there is no client mirror check before
        /// the preflight, the blocker kind is ActiveSiegeOrRaid with the same blocker code, and
        /// cleanup checks that the client sees the fixture settlement as inactive.
        /// </summary>
        private void BuildSharedClanPartySiegeRaidBlockSmokeSuite() {
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostModeSeparate", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueRemoteObservation("SharedClanPartySiegeRaidBlock_ClientModeSeparate", new TestCommandPacket {
                TestId = "SharedClanPartySiegeRaidBlock_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before live siege/raid blocker proof");
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostNoEncounterAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostNoMapEventAtStart", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // An empty settlement id stands for "not attached to a siege". After fixture creation
            // it must match the fixture settlement, and after cleanup it must be empty again.
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostMainPartyStartsOutsideSiege", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_siege_settlement_id",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanPartySiegeRaidBlock_ClientNoEncounterAtStart", new TestCommandPacket {
                TestId = "SharedClanPartySiegeRaidBlock_ClientNoEncounterAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without active encounter before live siege/raid blocker proof");
            QueueRemoteObservation("SharedClanPartySiegeRaidBlock_ClientNoMapEventAtStart", new TestCommandPacket {
                TestId = "SharedClanPartySiegeRaidBlock_ClientNoMapEventAtStart",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts without map event before live siege/raid blocker proof");
            // Same gate as the army suite. If the start checks failed, no fixtures are created.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanPartySiegeRaidBlock_PrerequisitesClean",
                "live siege/raid blocker proof requires Separate mode and no active encounter/map-event");
            QueueCaptureExistingClientCompanionAssets("SharedClanPartySiegeRaidBlock");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanPartySiegeRaidBlock");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanPartySiegeRaidBlock");

            QueueHostMutation("SharedClanPartySiegeRaidBlock_HostRecordsCompanionBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording host companion baseline before live siege/raid blocker proof");
            QueueRemoteObservation("SharedClanPartySiegeRaidBlock_ClientRecordsCompanionBaseline", new TestCommandPacket {
                TestId = "SharedClanPartySiegeRaidBlock_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording client companion baseline before live siege/raid blocker proof");
            QueueSharedClanSymmetricAssetSeparateAssertions("SharedClanPartySiegeRaidBlock_SeparateBeforeBlock");
            QueueClanRosterIntegrityAssertions("SharedClanPartySiegeRaidBlock_RosterBeforeBlock");
            // Unlike the army suite, no client mirror step follows the fixture. The client side is
            // checked only after cleanup.
            QueueCreateHostMainPartySiegeRaidBlockFixture("SharedClanPartySiegeRaidBlock");
            QueueHostMainPartySiegeSettlementMatchesFixture("SharedClanPartySiegeRaidBlock_HostMainPartySiegeSettlementMatchesFixture");
            // The collector must count exactly one ActiveSiegeOrRaid asset. The blocker-kind check
            // after the preflight expects one blocker of that kind.
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostCollectorOneSiegeRaidAsset", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "ActiveSiegeOrRaid",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            QueueHostMutation("SharedClanPartySiegeRaidBlock_HostRequestsBlockedPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_local",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting production local preflight while host main party is attached to a siege camp");
            QueueHostObservation("SharedClanPartySiegeRaidBlock_HostPreflightBlocked", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "Blocked",
                TimeoutSeconds = 20f
            });
            // Same blocker code as the army suite. Only the kind check below tells the two
            // blockers apart.
            QueueHostObservation("SharedClanPartySiegeRaidBlock_HostPreflightSiegeRaidBlockerCode", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "unsupported-active-player-state",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("SharedClanPartySiegeRaidBlock_HostPreflightSiegeRaidBlockerKind", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_kind_count",
                AuxValue = "ActiveSiegeOrRaid",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostObservation("SharedClanPartySiegeRaidBlock_HostPreflightPrimaryDisabled", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_presentation_primary_enabled",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostStillSeparateAfterBlockedPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanPartySiegeRaidBlock_ClientStillSeparateAfterBlockedPreflight", new TestCommandPacket {
                TestId = "SharedClanPartySiegeRaidBlock_ClientStillSeparateAfterBlockedPreflight",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 5f
            }, "checking blocked live siege/raid preflight leaves client mode unchanged");
            // No in-army flag is checked here. Matching the siege settlement is the only check
            // that the blocking state survived the preflight.
            QueueHostMainPartySiegeSettlementMatchesFixture("SharedClanPartySiegeRaidBlock_HostMainPartySiegeStillMatchesAfterBlockedPreflight");
            QueueSharedClanSymmetricAssetSeparateAssertions("SharedClanPartySiegeRaidBlock_SeparateAfterBlockedPreflight");
            QueueClanRosterIntegrityAssertions("SharedClanPartySiegeRaidBlock_RosterAfterBlockedPreflight");

            // Cleanup runs before the caravan and war party are destroyed, in the same order as
            // the army suite.
            QueueCleanupHostMainPartySiegeRaidBlockFixture("SharedClanPartySiegeRaidBlock");
            QueueHostLocal("SharedClanPartySiegeRaidBlock_HostMainPartyOutsideSiegeAfterCleanup", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_siege_settlement_id",
                ExpectedString = string.Empty,
                TimeoutSeconds = 5f
            });
            // The client-side counterpart to the host's empty settlement id.
            QueueRemoteSiegeRaidBlockSettlementInactive("SharedClanPartySiegeRaidBlock_ClientFixtureSiegeMirrorClearedAfterCleanup");
            QueueClearSharedClanPartySiegeRaidBlockTarget();
            // From here on, teardown matches the army suite with this suite's prefix.
            QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanPartySiegeRaidBlock");
            QueueSharedClanHostCaravanRemoteObservation(
                "SharedClanPartySiegeRaidBlock_ClientHostCaravanMirrorRemoved",
                0,
                20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanPartySiegeRaidBlock");
            QueueSharedClanHostWarPartyRemoteObservation(
                "SharedClanPartySiegeRaidBlock_ClientHostWarPartyMirrorRemoved",
                0,
                20f);
            QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanPartySiegeRaidBlock_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            QueueClanRosterIntegrityAssertions("SharedClanPartySiegeRaidBlock_RosterAfterCleanup");
            QueueSharedClanNoEncounterAssertions("SharedClanPartySiegeRaidBlock_AfterCleanup");
        }

        /// <summary>
        /// A negative probe. It creates no fixtures and has no abort gate. It reads ownership and
        /// collector state on both sides, requests one preflight, and checks that neither the
        /// workshop nor the fief blocker code appears.
        /// </summary>
        private void BuildSharedClanWorkshopFiefProbeSmokeSuite() {
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostModeSeparate", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueRemoteObservation("SharedClanWorkshopFiefProbe_ClientModeSeparate", new TestCommandPacket {
                TestId = "SharedClanWorkshopFiefProbe_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before live workshop/fief probe");
            // Zero owned workshops and fiefs on both sides is the premise. If either side owned
            // one, the zero-blocker checks below would not be testing the empty case.
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostNoOwnedWorkshops", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanWorkshopFiefProbe_ClientNoOwnedWorkshops", new TestCommandPacket {
                TestId = "SharedClanWorkshopFiefProbe_ClientNoOwnedWorkshops",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client fixture has no owned workshops");
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostNoOwnedFiefs", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanWorkshopFiefProbe_ClientNoOwnedFiefs", new TestCommandPacket {
                TestId = "SharedClanWorkshopFiefProbe_ClientNoOwnedFiefs",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client fixture has no owned fiefs");

            // AuxValue selects the asset kind to count. Workshop and Fief must each count 0 in the
            // collector on both host and client, matching the ownership counts above.
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostCollectorNoWorkshopAssets", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanWorkshopFiefProbe_ClientCollectorNoWorkshopAssets", new TestCommandPacket {
                TestId = "SharedClanWorkshopFiefProbe_ClientCollectorNoWorkshopAssets",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client shared-clan asset collector has no workshop assets");
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostCollectorNoFiefAssets", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanWorkshopFiefProbe_ClientCollectorNoFiefAssets", new TestCommandPacket {
                TestId = "SharedClanWorkshopFiefProbe_ClientCollectorNoFiefAssets",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client shared-clan asset collector has no fief assets");

            // Only the host requests a preflight. The client's state is checked solely through the
            // collector and ownership observations.
            QueueHostMutation("SharedClanWorkshopFiefProbe_HostRequestsLocalPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_local",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting local preflight through the production asset collector");
            // Checks for a result rather than a specific outcome. The suite requires only that a
            // result exists and has neither blocker code. Any other blocker in that result would
            // not fail these steps.
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostPreflightHasResult", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_has_result",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            });
            // Both blocker-code counts must be 0. The fief live blocker suite expects the second
            // code at 1 once a fief is owned.
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostPreflightNoWorkshopBlocker", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "workshop-side-effects-unproven",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanWorkshopFiefProbe_HostPreflightNoFiefBlocker", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "fief-no-auto-merge",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Closes with the shared no-encounter assertions, using the suite name as the prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopFiefProbe");
        }

        /// <summary>
        /// The positive counterpart to the probe. The host fief count goes 0 → 1 when the fixture
        /// assigns a fief and back to 0 when the owner is restored. The client is checked at 0
        /// before and after.
        /// </summary>
        private void BuildSharedClanFiefLiveBlockerSmokeSuite() {
            QueueHostLocal("SharedClanFiefLiveBlocker_HostModeSeparate", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueRemoteObservation("SharedClanFiefLiveBlocker_ClientModeSeparate", new TestCommandPacket {
                TestId = "SharedClanFiefLiveBlocker_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before live fief blocker probe");
            // Both sides must start with no fiefs. The single fief counted later must then be the
            // fixture's.
            QueueHostLocal("SharedClanFiefLiveBlocker_HostStartsNoOwnedFiefs", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation("SharedClanFiefLiveBlocker_ClientStartsNoOwnedFiefs", new TestCommandPacket {
                TestId = "SharedClanFiefLiveBlocker_ClientStartsNoOwnedFiefs",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client fixture has no owned fiefs before host fief probe");

            // Per its message, the fixture sets Town.OwnerClan directly. The two checks that
            // follow confirm that the fief reports the player as owner and that the owner cache
            // agrees, before any count is taken.
            QueueHostMutation("SharedClanFiefLiveBlocker_HostCreatesDirectOwnerFief", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_fief_fixture_create_direct_owner",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            }, "temporarily assigning one clean NPC fief to the host player clan through direct Town.OwnerClan for blocker proof");
            QueueHostLocal("SharedClanFiefLiveBlocker_HostFiefOwnedByPlayer", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_fief_fixture_owned_by_player",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanFiefLiveBlocker_HostFiefCacheMatches", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_fief_fixture_owner_cache_matches",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Host fief count 0 → 1. The collector must also see exactly one Fief asset before the
            // preflight is requested.
            QueueHostLocal("SharedClanFiefLiveBlocker_HostOwnsOneFief", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanFiefLiveBlocker_HostCollectorOneFiefAsset", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // Requested while the host still owns the fief, so the preflight sees it.
            QueueHostMutation("SharedClanFiefLiveBlocker_HostRequestsLocalPreflight", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_local",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting local preflight with a real temporary fief asset");
            QueueHostLocal("SharedClanFiefLiveBlocker_HostPreflightHasResult", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_has_result",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            });
            // Expects exactly one fief-no-auto-merge blocker for the single owned fief. Without
            // the fixture, the probe suite showed this count at 0.
            QueueHostLocal("SharedClanFiefLiveBlocker_HostPreflightFiefBlocked", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "fief-no-auto-merge",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Restoring the owner comes only after the blocker check, because the preflight had to
            // see the fief while the host owned it.
            QueueHostMutation("SharedClanFiefLiveBlocker_HostRestoresFiefOwner", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_fief_fixture_restore_owner",
                ExpectedString = "restored",
                TimeoutSeconds = 10f
            }, "restoring the temporary fief to its original owner clan");
            // The count goes back to 0, and the collector must drop its Fief asset as well.
            // Otherwise the host would still own a fief when later suites run.
            QueueHostLocal("SharedClanFiefLiveBlocker_HostNoOwnedFiefsAfterRestore", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SharedClanFiefLiveBlocker_HostCollectorNoFiefsAfterRestore", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Mirrors the client's starting check. The host's temporary ownership must not appear
            // as a client-owned fief in Separate mode.
            QueueRemoteObservation("SharedClanFiefLiveBlocker_ClientStillNoOwnedFiefs", new TestCommandPacket {
                TestId = "SharedClanFiefLiveBlocker_ClientStillNoOwnedFiefs",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking separate-mode client still has no owned fiefs after host fief probe");
            // Final no-encounter assertions, with the suite name as the prefix.
            QueueSharedClanNoEncounterAssertions("SharedClanFiefLiveBlocker");
        }
    }
}
