/*
 * Builds three end-to-end host/client test scripts for shared-clan mode by chaining step helpers
 * in a fixed order. It also defines one reusable helper that checks the finance split counters on
 * both machines. Host-side checks pass a TestCommandPacket with no TestId or Mode. Client-side
 * steps carry a TestId equal to the step name, with Observe for read-only checks or MutateAndPush
 * for steps that change client state. Each script goes from a verified start, through a production
 * join, fixture creation and mirror checks, to teardown, so later steps depend on state left by
 * earlier ones. Recorded baselines are named by AuxValue strings that later steps must repeat
 * exactly.
 */
using BannerlordTogether;
using BannerlordTogether.Network;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.ViewModelCollection.Input;
using TaleWorlds.CampaignSystem.ViewModelCollection.Information;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.Localization.TextProcessing;
using Color = TaleWorlds.Library.Color;

namespace BannerlordTogether.Testing {
    public partial class HostTestBehavior : CampaignBehaviorBase {
        /// <summary>
        /// Runs a mixed-asset finance soak. It confirms separate mode and no owned workshops on
        /// both sides, joins the shared clan with client and host parties and caravans present, and
        /// drives one workshop daily tick on the host. It then checks that the client sees the
        /// changed capital, sells the workshop back, leaves, and compares companion rosters with
        /// the start. Order matters: the capital checks only mean something because capital is
        /// pinned and synced before the tick.
        /// </summary>
        private void BuildSharedClanMixedFinanceDailySoakSmokeSuite() {
            // Host and client each get 30 seconds for the mode check. That is the longest timeout
            // in this suite; later plain checks use 5 to 25 seconds.
            QueueHostLocal("SharedClanMixedFinanceDailySoak_HostModeSeparate", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f,
            });
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientModeSeparate", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f,
            }, "waiting for client separate clan mode before mixed finance daily soak");

            // A zero workshop count on both sides is a precondition. It lets the later expectation
            // of exactly 1 on the client be attributed to the fixture workshop, and the final
            // expectation of 0 to its sale.
            QueueHostLocal("SharedClanMixedFinanceDailySoak_HostStartsNoOwnedWorkshops", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            });
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientStartsNoOwnedWorkshops", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientStartsNoOwnedWorkshops",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            }, "checking client starts with no owned workshops before mixed finance daily soak");

            // The AuxValue names this baseline. The final two checks of the suite pass the same
            // string, so changing it in one place and not the other would point the comparison at
            // a different name.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostRecordsCompanionBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                AuxValue = "SharedClanMixedFinanceDailySoak_Initial",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording host companion baseline before mixed finance daily soak");
            // The client records its own baseline in MutateAndPush mode because this step changes
            // client-side state, unlike the Observe steps that only read.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientRecordsCompanionBaseline", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                AuxValue = "SharedClanMixedFinanceDailySoak_Initial",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording client companion baseline before mixed finance daily soak");

            // Counters are zeroed on both sides here so that the zero checks after the daily tick
            // and after leaving measure only what happened during this suite.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostResetFinanceCounters", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "reset_finance_split_probe_counters",
                ExpectedString = "reset",
                TimeoutSeconds = 5f,
            }, "resetting host retired finance split counters");
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientResetFinanceCounters", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientResetFinanceCounters",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "reset_finance_split_probe_counters",
                ExpectedString = "reset",
                TimeoutSeconds = 5f,
            }, "resetting client retired finance split counters");

            // Existing client companion assets are captured first. The four presence checks that
            // follow each expect one client war party or caravan within 20 seconds, seen from the
            // host and from the client, while the clans are still separate.
            QueueCaptureExistingClientCompanionAssets("SharedClanMixedFinanceDailySoak");
            QueueClientWarPartyHostObservation("SharedClanMixedFinanceDailySoak_SeparateHostClientWarPartyPresent", 1, 20f);
            QueueClientCaravanHostObservation("SharedClanMixedFinanceDailySoak_SeparateHostClientCaravanPresent", 1, 20f);
            QueueClientWarPartyRemoteObservation("SharedClanMixedFinanceDailySoak_SeparateClientClientWarPartyPresent", 1, 20f);
            QueueClientCaravanRemoteObservation("SharedClanMixedFinanceDailySoak_SeparateClientClientCaravanPresent", 1, 20f);
            // Roster integrity is checked at four points: before join, before the tick, after the
            // tick and after leave. Each uses its own prefix so a failing step names its phase.
            QueueClanRosterIntegrityAssertions("SharedClanMixedFinanceDailySoak_SeparateRosterBeforeJoin");

            // The join comes only after separate-mode state is verified. The host caravan and
            // war-party fixtures are created after it, so their client mirrors are expected to
            // appear under shared mode.
            QueueHostSharedClanProductionJoin("SharedClanMixedFinanceDailySoak_Join");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanMixedFinanceDailySoak");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanMixedFinanceDailySoak");
            // Each mirror check here expects a count of 1 within 25 seconds. That is longer than
            // the 20 seconds used when the same checks later expect 0 after teardown.
            QueueSharedClanHostCaravanRemoteObservation("SharedClanMixedFinanceDailySoak_ClientHostCaravanMirrorCreated", 1, 25f);
            QueueSharedClanHostWarPartyRemoteObservation("SharedClanMixedFinanceDailySoak_ClientHostWarPartyMirrorCreated", 1, 25f);
            // The symmetric shared-asset assertions run before and after the daily tick under
            // different prefixes. A difference between the two results points at the tick or the
            // syncs around it.
            QueueSharedClanSymmetricAssetSharedAssertions("SharedClanMixedFinanceDailySoak_SharedBeforeDaily");
            QueueClanRosterIntegrityAssertions("SharedClanMixedFinanceDailySoak_SharedRosterBeforeDaily");

            // The workshop is assigned to the host player only for this suite and is sold back
            // further down. The client check below expects it to arrive as exactly one owned
            // workshop within 20 seconds.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostCreatesOwnedWorkshopInShared", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_create",
                ExpectedString = "created",
                TimeoutSeconds = 10f,
            }, "temporarily assigning one non-hidden NPC workshop to the host player while mixed assets are shared");
            // This is an Observe step on the client's own workshop count, read after the shared
            // join, so it counts the host's workshop as seen from the client.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientReceivesWorkshop", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientReceivesWorkshop",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 1,
                TimeoutSeconds = 20f,
            }, "checking the client receives the shared-mode workshop before daily finance soak");

            // Capital is pinned to exactly 10000 through a silent set. An explicit full-sync
            // request follows before the client is asked to read it.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostSetsBaselineCapital", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_set_capital_silent",
                ExpectedString = "set",
                ExpectedInt = 10000,
                TimeoutSeconds = 10f,
            }, "pinning host workshop capital before the daily tick");
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostSyncsBaselineCapital", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_workshop_caravan_full_sync",
                ExpectedString = "requested",
                TimeoutSeconds = 10f,
            }, "syncing baseline workshop capital before daily tick");
            // Exact equality with 10000 gives the later greater-than check a known starting point.
            // Without it, a stale client value could pass or fail that comparison regardless of
            // the tick.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientBaselineCapital", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientBaselineCapital",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_capital",
                ExpectedInt = 10000,
                TimeoutSeconds = 20f,
            }, "checking client has exact baseline capital before host daily tick");

            // Warehouse policy is set on the host before the tick, so the tick runs under a policy
            // chosen by this step.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostSetsWarehousePolicy", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                ExpectedString = "set",
                TimeoutSeconds = 10f,
            }, "setting workshop warehouse policy before daily tick");
            // Exactly one native daily tick is run. The two host checks that follow expect both
            // the observed flag and the capital-changed flag to read 1.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostRunsDailyTick", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                ExpectedString = "ticked",
                TimeoutSeconds = 10f,
            }, "running one native workshop daily tick while mixed shared-clan assets are present");
            // Both flags are read locally on the host with 5-second timeouts. They are checked
            // before any sync, so a failure here lies on the host side.
            QueueHostLocal("SharedClanMixedFinanceDailySoak_HostDailyTickObserved", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_daily_tick_observed",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            });
            QueueHostLocal("SharedClanMixedFinanceDailySoak_HostDailyTickCapitalChanged", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_daily_tick_capital_changed",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            });

            // A second full-sync request follows the tick, matching the one used for the baseline,
            // before the client reads capital again.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostSyncsPostDailyCapital", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_workshop_caravan_full_sync",
                ExpectedString = "requested",
                TimeoutSeconds = 10f,
            }, "syncing post-daily workshop capital to the client");
            // Uses a strict greater-than against the pinned 10000. A client value of 10250 passes;
            // 10000 fails, showing that the post-tick capital did not reach the client.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientCapitalAfterDailyFullSync", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientCapitalAfterDailyFullSync",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_capital_greater_than",
                ExpectedInt = 10000,
                TimeoutSeconds = 20f,
            }, "checking client workshop capital advanced after the host daily tick full sync");
            // With 10-second timeouts, the client's own caravan and war party are checked for
            // cached finance proxies after the tick, alongside the shared-asset and roster checks.
            QueueClientCaravanFinanceObservation("SharedClanMixedFinanceDailySoak_ClientOwnedCaravanFinanceProxyCached", 10f);
            QueueClientWarPartyFinanceObservation("SharedClanMixedFinanceDailySoak_ClientOwnedWarPartyFinanceProxyCached", 10f);
            QueueSharedClanSymmetricAssetSharedAssertions("SharedClanMixedFinanceDailySoak_SharedAfterDaily");
            QueueClanRosterIntegrityAssertions("SharedClanMixedFinanceDailySoak_SharedRosterAfterDaily");
            // Both split counters must still be zero on host and client after the tick.
            QueueFinanceSplitCountersZero("SharedClanMixedFinanceDailySoak_AfterDaily");

            // Selling back goes to the previous owner. The zero-count checks below confirm
            // cleanup; the client gets 20 seconds against the host's 5 because its count is
            // observed remotely.
            QueueHostMutation("SharedClanMixedFinanceDailySoak_HostSellsWorkshopBack", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                ExpectedString = "sold",
                TimeoutSeconds = 10f,
            }, "selling the temporary shared-mode workshop back through native player-selling action");
            QueueHostLocal("SharedClanMixedFinanceDailySoak_HostNoOwnedWorkshopsAfterSale", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            });
            // Expects the client's count to fall back to 0, matching the value checked at the
            // start of the suite.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_ClientNoOwnedWorkshopsAfterSale", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_ClientNoOwnedWorkshopsAfterSale",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 20f,
            }, "checking shared-mode workshop sale cleanup reaches the client");

            // Leaving comes before fixture destruction. The separate-mode assertions and the
            // second zero-counter check therefore run while the host caravan and war party still
            // exist.
            QueueSharedClanProductionLeave("SharedClanMixedFinanceDailySoak_Leave");
            QueueSharedClanSymmetricAssetSeparateAssertions("SharedClanMixedFinanceDailySoak_SeparateAfterLeave");
            QueueClanRosterIntegrityAssertions("SharedClanMixedFinanceDailySoak_SeparateRosterAfterLeave");
            QueueFinanceSplitCountersZero("SharedClanMixedFinanceDailySoak_AfterLeave");
            // Each destroy is followed by a client check that expects the matching mirror count to
            // drop to 0 within 20 seconds.
            QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanMixedFinanceDailySoak");
            QueueSharedClanHostCaravanRemoteObservation("SharedClanMixedFinanceDailySoak_ClientHostCaravanMirrorRemoved", 0, 20f);
            QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanMixedFinanceDailySoak");
            QueueSharedClanHostWarPartyRemoteObservation("SharedClanMixedFinanceDailySoak_ClientHostWarPartyMirrorRemoved", 0, 20f);
            // The host asset leaders are removed and both targets cleared before the no-encounter
            // assertions run as the last asset step.
            QueueRemoveSharedClanHostAssetFixtureLeaders("SharedClanMixedFinanceDailySoak_RemovesHostAssetLeaders");
            QueueClearSharedClanHostCaravanTarget();
            QueueClearSharedClanHostWarPartyTarget();
            QueueSharedClanNoEncounterAssertions("SharedClanMixedFinanceDailySoak");

            // Closes the suite by comparing both companion rosters with the baseline recorded at
            // the start under the same AuxValue. ExpectedInt 1 means the match must hold.
            QueueHostLocal("SharedClanMixedFinanceDailySoak_FinalCompanionRoster_HostCompanionRosterMatchesInitialBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                AuxValue = "SharedClanMixedFinanceDailySoak_Initial",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            });
            // The client comparison uses Observe because it only reads the baseline the client
            // recorded earlier in MutateAndPush mode.
            QueueRemoteObservation("SharedClanMixedFinanceDailySoak_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline", new TestCommandPacket {
                TestId = "SharedClanMixedFinanceDailySoak_FinalCompanionRoster_ClientCompanionRosterMatchesInitialBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                AuxValue = "SharedClanMixedFinanceDailySoak_Initial",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            }, "checking companion rosters returned to the pre-soak baseline");
        }

        /// <summary>
        /// Adds four zero checks under a given prefix: the caravan split send count and the
        /// workshop split correction count, each on host and client. With prefix "X_AfterDaily",
        /// the step names become X_AfterDaily_HostCaravanSplitSendCountZero,
        /// X_AfterDaily_ClientCaravanSplitSendCountZero and so on. Each client TestId repeats its
        /// step name.
        /// </summary>
        private void QueueFinanceSplitCountersZero(string prefix) {
            // The host checks carry no TestId or Mode. Their client twins use Observe with the
            // same key and the same 5-second timeout.
            QueueHostLocal(prefix + "_HostCaravanSplitSendCountZero", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "finance_caravan_split_send_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            });
            QueueRemoteObservation(prefix + "_ClientCaravanSplitSendCountZero", new TestCommandPacket {
                TestId = prefix + "_ClientCaravanSplitSendCountZero",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "finance_caravan_split_send_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            }, "checking client retired caravan split sender stayed inactive");
            // The correction counter follows the same host-then-client pattern as the send
            // counter, so the host result appears first for each counter.
            QueueHostLocal(prefix + "_HostWorkshopSplitCorrectionCountZero", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "finance_workshop_split_correction_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            });
            QueueRemoteObservation(prefix + "_ClientWorkshopSplitCorrectionCountZero", new TestCommandPacket {
                TestId = prefix + "_ClientWorkshopSplitCorrectionCountZero",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "finance_workshop_split_correction_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            }, "checking client retired workshop split correction stayed inactive");
        }

        /// <summary>
        /// Checks caravan owner slots in shared mode. After joining, the host buys a caravan
        /// fixture, and both sides are asked for its owner slot and actual clan. The client's
        /// mirror must show a leader name that is not a raw id. The client companion roster must
        /// stay at its baseline through both creation and removal of the mirror.
        /// </summary>
        private void BuildSharedClanCaravanOwnerSlotSmokeSuite() {
            // No AuxValue is passed here or in the later roster comparisons, so all of them use
            // the same unnamed baseline. Adding one on only one side would point them at different
            // baselines.
            QueueHostMutation("SharedClanCaravanOwnerSlot_HostRecordsCompanionBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording host companion baseline before shared-mode caravan owner-slot join");
            QueueRemoteObservation("SharedClanCaravanOwnerSlot_ClientRecordsCompanionBaseline", new TestCommandPacket {
                TestId = "SharedClanCaravanOwnerSlot_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording client companion baseline before shared-mode caravan owner-slot join");
            // The join follows the baselines, so the roster comparisons below measure only changes
            // made after joining.
            QueueHostSharedClanProductionJoin("SharedClanCaravanOwnerSlot_Join");
            // Gold is raised to at least 50000 first. The baseline is recorded afterwards, so the
            // top-up itself does not show in the delta.
            QueueHostMutation("SharedClanCaravanOwnerSlot_HostEnsuresGoldForCaravan", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ensure_local_main_hero_gold_at_least",
                ExpectedInt = 50000,
                ExpectedString = "ready",
                TimeoutSeconds = 10f,
            }, "ensuring the host has enough gold before host-owned caravan fixture creation");
            // The AuxValue here must match the one in the delta check after fixture creation.
            QueueHostMutation("SharedClanCaravanOwnerSlot_HostRecordsGoldBeforeCaravan", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_main_hero_gold_baseline",
                AuxValue = "SharedClanCaravanOwnerSlot",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording host gold before host-owned caravan fixture creation");
            QueueCreateSharedClanHostPlayerCaravanFixture("SharedClanCaravanOwnerSlot");
            // ExpectedInt 1 asserts that gold has gone down from the named baseline. For example,
            // 50000 before and 48000 after passes, while an unchanged 50000 fails.
            QueueHostLocal("SharedClanCaravanOwnerSlot_HostGoldDecreasedForCaravan", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_hero_gold_delta_negative",
                AuxValue = "SharedClanCaravanOwnerSlot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            });
            // Owner slot and actual clan are checked on the host and on the client, with expected
            // strings taken from DelegateCache.Instance11 members. Each side and key uses a
            // different member.
            QueueSharedClanHostCaravanHostStringObservation("SharedClanCaravanOwnerSlot_HostOwnerSlot", "worldparty_owner_slot", DelegateCache.Instance11.GetPrimarySideKey01, 5f);
            QueueSharedClanHostCaravanHostStringObservation("SharedClanCaravanOwnerSlot_HostActualClan", "worldparty_actual_clan_id", DelegateCache.Instance11.GetPlayerFactionTag01, 5f);
            // The client string checks, each waiting up to 10 seconds, are placed after the mirror
            // count reaches 1.
            QueueSharedClanHostCaravanRemoteObservation("SharedClanCaravanOwnerSlot_ClientMirrorCreated", 1, 25f);
            QueueSharedClanHostCaravanRemoteStringObservation("SharedClanCaravanOwnerSlot_ClientOwnerSlot", "worldparty_owner_slot", DelegateCache.Instance11.GetPrimarySideKey02, 10f);
            QueueSharedClanHostCaravanRemoteStringObservation("SharedClanCaravanOwnerSlot_ClientActualClan", "worldparty_actual_clan_id", DelegateCache.Instance11.GetLocalizedSideName01, 10f);
            QueueSharedClanHostCaravanRemoteStringObservation("SharedClanCaravanOwnerSlot_ClientLeaderName", "client_caravan_leader_name", DelegateCache.Instance11.GetHostCaravanerName, 10f);
            // ExpectedInt 1 on the not-raw-id key pairs with the leader-name string check above
            // it.
            QueueSharedClanHostCaravanRemoteIntObservation("SharedClanCaravanOwnerSlot_ClientLeaderNameNotRawId", "client_caravan_leader_name_not_raw_id", 1, 10f);
            // Checks that the mirrored leader has not been added to the client companions right
            // after the mirror appears.
            QueueRemoteObservation("SharedClanCaravanOwnerSlot_AfterMirrorCreate_ClientCompanionRosterMatchesBaseline", new TestCommandPacket {
                TestId = "SharedClanCaravanOwnerSlot_AfterMirrorCreate_ClientCompanionRosterMatchesBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            }, "checking remote host caravan leader did not enter the client companion roster");
            // Destruction is followed by a 0-count mirror check before the roster is compared
            // again, so the second comparison runs once the mirror is gone.
            QueueDestroySharedClanHostPlayerCaravanFixture("SharedClanCaravanOwnerSlot");
            QueueSharedClanHostCaravanRemoteObservation("SharedClanCaravanOwnerSlot_ClientMirrorRemoved", 0, 20f);
            QueueRemoteObservation("SharedClanCaravanOwnerSlot_AfterMirrorDestroy_ClientCompanionRosterMatchesBaseline", new TestCommandPacket {
                TestId = "SharedClanCaravanOwnerSlot_AfterMirrorDestroy_ClientCompanionRosterMatchesBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            }, "checking client companion roster stayed at baseline after host caravan removal");
            // Clears the caravan target once its mirror is gone, leaving the no-encounter
            // assertions as the last step.
            QueueClearSharedClanHostCaravanTarget();
            QueueSharedClanNoEncounterAssertions("SharedClanCaravanOwnerSlot");
        }

        /// <summary>
        /// Follows the caravan owner-slot suite for a host war party, with two differences. After
        /// the join, both sides must show a ghost-party bottom tracker marker within 10 seconds.
        /// The gold top-up target is 10000 instead of 50000.
        /// </summary>
        private void BuildSharedClanHostWarPartyOwnerSlotSmokeSuite() {
            QueueHostMutation("SharedClanHostWarPartyOwnerSlot_HostRecordsCompanionBaseline", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording host companion baseline before shared-mode host war-party owner-slot join");
            QueueRemoteObservation("SharedClanHostWarPartyOwnerSlot_ClientRecordsCompanionBaseline", new TestCommandPacket {
                TestId = "SharedClanHostWarPartyOwnerSlot_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording client companion baseline before shared-mode host war-party owner-slot join");
            QueueHostSharedClanProductionJoin("SharedClanHostWarPartyOwnerSlot_Join");
            // These two checks target GhostParty rather than Campaign. They are placed right after
            // the join, before any war-party fixture exists.
            QueueHostLocal("SharedClanHostWarPartyOwnerSlot_HostGhostBottomTrackerMarkerPresent", new TestCommandPacket {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_bottom_tracker_marker_present",
                ExpectedInt = 1,
                TimeoutSeconds = 10f,
            });
            QueueRemoteObservation("SharedClanHostWarPartyOwnerSlot_ClientGhostBottomTrackerMarkerPresent", new TestCommandPacket {
                TestId = "SharedClanHostWarPartyOwnerSlot_ClientGhostBottomTrackerMarkerPresent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_bottom_tracker_marker_present",
                ExpectedInt = 1,
                TimeoutSeconds = 10f,
            }, "checking the client's shared-mode remote player party has a bottom tracker marker");
            // As in the caravan suite, the top-up comes before the baseline, so only the war-party
            // creation cost shows in the negative-delta check.
            QueueHostMutation("SharedClanHostWarPartyOwnerSlot_HostEnsuresGoldForWarParty", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "ensure_local_main_hero_gold_at_least",
                ExpectedInt = 10000,
                ExpectedString = "ready",
                TimeoutSeconds = 10f,
            }, "ensuring the host has enough gold before host-owned war-party fixture creation");
            QueueHostMutation("SharedClanHostWarPartyOwnerSlot_HostRecordsGoldBeforeWarParty", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_main_hero_gold_baseline",
                AuxValue = "SharedClanHostWarPartyOwnerSlot",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f,
            }, "recording host gold before host-owned war-party fixture creation");
            QueueCreateSharedClanHostPlayerWarPartyFixture("SharedClanHostWarPartyOwnerSlot");
            QueueHostLocal("SharedClanHostWarPartyOwnerSlot_HostGoldDecreasedForWarParty", new TestCommandPacket {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_hero_gold_delta_negative",
                AuxValue = "SharedClanHostWarPartyOwnerSlot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            });
            // The expected strings come from different DelegateCache.Instance11 members than the
            // caravan suite uses, one per side and key.
            QueueSharedClanHostWarPartyHostStringObservation("SharedClanHostWarPartyOwnerSlot_HostOwnerSlot", "worldparty_owner_slot", DelegateCache.Instance11.GetPrimarySideKey03, 5f);
            QueueSharedClanHostWarPartyHostStringObservation("SharedClanHostWarPartyOwnerSlot_HostActualClan", "worldparty_actual_clan_id", DelegateCache.Instance11.GetPlayerFactionTag02, 5f);
            QueueSharedClanHostWarPartyRemoteObservation("SharedClanHostWarPartyOwnerSlot_ClientMirrorCreated", 1, 25f);
            QueueSharedClanHostWarPartyRemoteStringObservation("SharedClanHostWarPartyOwnerSlot_ClientOwnerSlot", "worldparty_owner_slot", DelegateCache.Instance11.GetPrimarySideKey04, 10f);
            QueueSharedClanHostWarPartyRemoteStringObservation("SharedClanHostWarPartyOwnerSlot_ClientActualClan", "worldparty_actual_clan_id", DelegateCache.Instance11.GetLocalizedSideName02, 10f);
            // The leader name is checked as a string and also, through the not-raw-id key
            // expecting 1, for not being a raw identifier.
            QueueSharedClanHostWarPartyRemoteStringObservation("SharedClanHostWarPartyOwnerSlot_ClientLeaderName", "client_warparty_leader_name", DelegateCache.Instance11.GetHostWarLeaderName, 10f);
            QueueSharedClanHostWarPartyRemoteIntObservation("SharedClanHostWarPartyOwnerSlot_ClientLeaderNameNotRawId", "client_warparty_leader_name_not_raw_id", 1, 10f);
            QueueRemoteObservation("SharedClanHostWarPartyOwnerSlot_AfterMirrorCreate_ClientCompanionRosterMatchesBaseline", new TestCommandPacket {
                TestId = "SharedClanHostWarPartyOwnerSlot_AfterMirrorCreate_ClientCompanionRosterMatchesBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            }, "checking remote host war-party leader did not enter the client companion roster");
            // The 0-count mirror check must pass before the second roster comparison, so that
            // comparison runs without the mirrored leader present.
            QueueDestroySharedClanHostPlayerWarPartyFixture("SharedClanHostWarPartyOwnerSlot");
            QueueSharedClanHostWarPartyRemoteObservation("SharedClanHostWarPartyOwnerSlot_ClientMirrorRemoved", 0, 20f);
            QueueRemoteObservation("SharedClanHostWarPartyOwnerSlot_AfterMirrorDestroy_ClientCompanionRosterMatchesBaseline", new TestCommandPacket {
                TestId = "SharedClanHostWarPartyOwnerSlot_AfterMirrorDestroy_ClientCompanionRosterMatchesBaseline",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_companion_roster_status_matches_baseline",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            }, "checking client companion roster stayed at baseline after host war-party removal");
            // Only the war-party target is cleared here, since this suite creates no caravan
            // fixture.
            QueueClearSharedClanHostWarPartyTarget();
            QueueSharedClanNoEncounterAssertions("SharedClanHostWarPartyOwnerSlot");
        }
    }
}
