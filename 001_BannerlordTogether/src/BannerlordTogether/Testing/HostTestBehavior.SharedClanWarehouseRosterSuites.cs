/*
 * Builds five host-driven campaign test suites around a temporary workshop fixture. They cover
 * selling the workshop through the clan finance view model, reading its warehouse roster after a
 * daily tick, editing that roster directly, and carrying roster changes to the client after a
 * direct edit or a daily tick. Each Build method hands an ordered series of TestCommandPacket
 * steps to QueueHostLocal, QueueHostMutation or QueueRemoteObservation; each step names a campaign
 * key and the string, int or float it expects. Every suite first checks that both sides report
 * Separate clan mode and zero owned workshops, then creates the fixture, asserts on it, sells it
 * and ends with QueueSharedClanNoEncounterAssertions under the suite's prefix. Three suites wrap
 * the fixture work in QueueSharedClanProductionJoin and QueueSharedClanProductionLeave and expect
 * the client to see the host's workshop; the other two never join and expect the client count to
 * stay at zero.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks that selling the fixture workshop through the clan finance view model, while in
        /// shared mode, changes host gold and clears the workshop on both host and client. The
        /// steps are ordered so each assertion reads the state left by the step before it: baseline
        /// mode and counts, join, create, client sees 1, sale, two gold checks, both counts back to
        /// 0, then leave. No warehouse roster key is read in this suite; its checks concern
        /// ownership and gold only.
        /// </summary>
        private void BuildSharedClanWorkshopSaleUiSyncSmokeSuite()
        {
            // Baseline step: the host must report Separate before the suite does anything else.
            // The 30 second timeout is the longest in the file and matches the client-side mode
            // check that follows.
            QueueHostLocal("SharedClanWorkshopSaleUiSync_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Remote steps set Mode to Observe and repeat the step name as TestId, which the
            // host-local and mutation steps leave unset. The trailing string is a description
            // passed along with the step.
            QueueRemoteObservation("SharedClanWorkshopSaleUiSync_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSaleUiSync_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                }, "waiting for client separate clan mode before shared workshop sale UI sync probe");
            // A host count of zero at the start is what lets the later count of 1 be credited to
            // the fixture, and what makes the closing count of 0 show that the sale removed it.
            QueueHostLocal("SharedClanWorkshopSaleUiSync_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Same zero baseline on the client. It waits only 5 seconds because nothing has
            // changed yet, whereas the client checks that follow a host change in this suite wait
            // 20 seconds.
            QueueRemoteObservation("SharedClanWorkshopSaleUiSync_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSaleUiSync_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking client starts with no owned workshops");
            // Shared mode is joined after both zero baselines and before the fixture is created,
            // so the workshop comes into being while the clan is shared. The matching leave call
            // sits just before the closing no-encounter assertions.
            QueueSharedClanProductionJoin("SharedClanWorkshopSaleUiSync_Join");
            // Mutation step expecting the string created. Every later workshop key in this suite
            // refers to the fixture made here, so this step must stay ahead of them.
            QueueHostMutation("SharedClanWorkshopSaleUiSync_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                }, "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");
            // The client count moving from 0 to 1 is the evidence that the host's shared-mode
            // workshop reached the client. The 20 second timeout gives that change time to arrive,
            // against the 5 seconds used for host-local reads.
            QueueRemoteObservation("SharedClanWorkshopSaleUiSync_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSaleUiSync_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "checking the client has the temporary shared-mode workshop before sale UI sync checks");
            // The sale uses the key naming the sale VM path, not
            // request_shared_clan_workshop_fixture_sell_to_previous_owner, which the four roster
            // suites use; the expected result string is sold.
            QueueHostMutation("SharedClanWorkshopSaleUiSync_HostSellsWorkshopViaClanFinanceVm",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_apply_sale_vm_path",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                }, "selling the temporary workshop through ClanFinanceWorkshopItemVM's sale callback");
            // Two host-local gold checks follow the sale. Both keys are compared with 1 rather
            // than with an amount, and their names describe a nonzero delta and a delta matching
            // an expected figure.
            QueueHostLocal("SharedClanWorkshopSaleUiSync_GoldDeltaNonzero",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_sale_gold_delta_nonzero",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Running the nonzero check first separates a sale that moved no gold from one that
            // moved the wrong amount.
            QueueHostLocal("SharedClanWorkshopSaleUiSync_GoldDeltaMatchesExpected",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_sale_gold_delta_matches_expected",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The host count returns to 0 after the sale, closing the loop opened by the zero
            // baseline near the top of the suite.
            QueueHostLocal("SharedClanWorkshopSaleUiSync_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client copy must also drop to 0. This is the only step in the suite that shows
            // the sale reached the client, and it waits 20 seconds like the other client checks
            // that follow a change.
            QueueRemoteObservation("SharedClanWorkshopSaleUiSync_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSaleUiSync_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "checking the VM-path sale removes the client workshop mirror through the normal owner-change event");
            // Shared mode is left only after both post-sale counts, so the client assertion above
            // still runs while the clan is shared.
            QueueSharedClanProductionLeave("SharedClanWorkshopSaleUiSync_Leave");
            // Receives the same prefix used in every step name above.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopSaleUiSync");
        }

        /// <summary>
        /// Reads the fixture's warehouse roster on the host while both sides stay in Separate mode.
        /// It confirms that the roster exists and is empty after creation, sets a warehouse policy,
        /// runs one workshop daily tick, and then checks that items, weight and a hash are present.
        /// No join or leave is issued, so the client is expected to keep zero workshops throughout.
        /// After the tick only presence is asserted; exact counts and hashes are checked in the
        /// mutation and sync suites.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterProbeSmokeSuite()
        {
            // Same Separate baseline as the other suites. Here it holds for the whole suite,
            // because nothing switches to shared mode.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Client-side counterpart, with the same 30 second wait as the host check.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterProbe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterProbe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                }, "waiting for client separate clan mode before warehouse roster reflection probe");
            // A host count of zero here pairs with the host count of zero after the sale at the
            // end of the suite.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client starts at zero and, in this suite, must still be at zero in the final
            // client step.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterProbe_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterProbe_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking client starts with no owned workshops");
            // The fixture is created without joining shared mode, so unlike the shared suites no
            // client step expects a count of 1 after this.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterProbe_HostCreatesOwnedWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                }, "temporarily assigning one non-hidden NPC workshop to the host player for warehouse roster reflection");
            // Roster availability is compared with 1 before the roster contents are read. A
            // missing roster therefore fails here, rather than showing up as a count of 0 in the
            // next step.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_WarehouseRosterAvailableAfterCreate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_available",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // An empty roster at the start is what lets the positive count after the tick be
            // credited to that tick.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_WarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Sets the policy through the key ending in _value, with ExpectedInt 1 and
            // ExpectedFloat 0.5 alongside the result string set. The daily sync suite uses
            // request_shared_clan_workshop_fixture_set_warehouse_policy with no numbers instead.
            // This step comes before the tick.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterProbe_SetWarehousePolicy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy_value",
                    ExpectedString = "set",
                    ExpectedInt = 1,
                    ExpectedFloat = 0.5f,
                    TimeoutSeconds = 10f
                }, "setting a warehouse policy before one reflected native daily tick");
            // A single daily tick, with expected result ticked. The roster checks that follow read
            // its effects.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterProbe_RunWorkshopDailyTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                    ExpectedString = "ticked",
                    TimeoutSeconds = 10f
                }, "invoking Bannerlord's workshop DailyTickTown to populate the warehouse roster");
            // The tick is confirmed as observed, compared with 1, before any roster contents are
            // judged. A tick that never ran is therefore reported apart from one that produced
            // nothing.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_DailyTickObserved",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Only a positive count is asserted here; this suite expects no exact count from the
            // tick.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_WarehouseRosterHasItemsAfterTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Weight is likewise checked only for being positive.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_WarehouseRosterWeightPositiveAfterTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_weight_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The hash is only required to be nonempty. It is not compared with a fixed string,
            // unlike the mutation suite, which expects linen::3.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_WarehouseRosterHashReadableAfterTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_hash_nonempty",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Sells the fixture through the sell_to_previous_owner key, expecting sold; the same
            // key closes the other three roster suites.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterProbe_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                }, "selling the temporary workshop back through native player-selling action");
            // The host count is back at 0 after the sale.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterProbe_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client is still at 0 with a 5 second wait. Because the suite never joined shared
            // mode, no change is awaited on the client, unlike the 20 second waits after
            // shared-mode sales.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterProbe_ClientStillNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterProbe_ClientStillNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking separate-mode client still has no owned workshops after warehouse roster probe");
            // No leave call comes before this step, matching the absence of a join.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterProbe");
        }

        /// <summary>
        /// Works like the probe suite in Separate mode, but replaces the policy and daily tick with
        /// a direct add of a linen stack to the fixture's warehouse roster. It then checks the
        /// exact count of 3, a positive weight and the exact hash linen::3. The client takes part
        /// only in the mode and zero-count checks.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterMutationSmokeSuite()
        {
            // Host Separate baseline, held for the whole suite since no join is issued.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Client Separate baseline, with the same 30 second wait.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterMutation_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterMutation_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                }, "waiting for client separate clan mode before warehouse roster mutation probe");
            // Host zero baseline, matched by the host count of zero after the sale.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Client zero baseline, matched by the final client step that expects zero.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterMutation_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterMutation_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking client starts with no owned workshops");
            // Creates the fixture in Separate mode, expecting created. Every roster key below
            // reads this fixture.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterMutation_HostCreatesOwnedWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                }, "temporarily assigning one non-hidden NPC workshop to the host player for warehouse roster mutation");
            // The roster must be available, compared with 1, before its count is read.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_WarehouseRosterAvailableAfterCreate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_available",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // Starting from an empty roster makes the count after the add equal to the amount
            // added.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_WarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // AuxValue names the item to add, ExpectedInt 3 gives the amount the step expects, and
            // the result string is added. The count and hash checks below expect 3 and linen::3,
            // so changing either value here means changing them too.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterMutation_AddLinenToWarehouseRoster",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_add_warehouse_roster_item",
                    AuxValue = "linen",
                    ExpectedString = "added",
                    ExpectedInt = 3,
                    TimeoutSeconds = 10f
                }, "adding a deterministic linen stack through the native ItemRoster API");
            // With the roster empty beforehand, the count after the add is exactly the stack just
            // added: 0 + 3 = 3.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_WarehouseRosterHasExpectedItemCount",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count",
                    ExpectedInt = 3,
                    TimeoutSeconds = 5f
                });
            // A positive weight shows the added stack counts toward the roster weight.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_WarehouseRosterWeightPositiveAfterMutation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_weight_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The hash is compared with a fixed string. Across the file's values it pairs the item
            // id with its count: linen with 3 gives linen::3, and the daily sync suite pairs linen
            // with 2 as linen::2.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_WarehouseRosterHashReadableAfterMutation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_hash",
                    ExpectedString = "linen::3",
                    TimeoutSeconds = 5f
                });
            // Sells the fixture back with the same key the probe suite uses, expecting sold.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterMutation_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                }, "selling the temporary workshop back through native player-selling action");
            // The host count returns to 0 after the sale.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterMutation_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client is still at 0, with a 5 second wait, because the suite never joined
            // shared mode.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterMutation_ClientStillNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterMutation_ClientStillNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking separate-mode client still has no owned workshops after warehouse roster mutation probe");
            // No leave call comes before this step, because the suite never joined.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterMutation");
        }

        /// <summary>
        /// Combines shared mode with the direct linen add and checks that the client's copy of the
        /// warehouse roster matches the host's: count 3, hash linen::3 and a positive weight. Host
        /// reads use keys starting with shared_clan_workshop_fixture_, while client reads use keys
        /// starting with local_player_first_workshop_. The client keys reach the fixture only
        /// because the client was first checked to own exactly one workshop.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterSyncSmokeSuite()
        {
            // Host Separate baseline, taken before the suite joins shared mode.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSync_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Client Separate baseline, with the same 30 second wait.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                }, "waiting for client separate clan mode before shared warehouse roster sync probe");
            // Host zero baseline before joining.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSync_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Client zero baseline before joining, with a 5 second wait because nothing has
            // changed yet.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking client starts with no owned workshops");
            // Joins shared mode before creating the fixture, so the client can receive the
            // workshop.
            QueueSharedClanProductionJoin("SharedClanWorkshopWarehouseRosterSync_Join");
            // Creates the fixture while shared, expecting created.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterSync_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                }, "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");
            // A client count of exactly 1 is what makes the client's first-workshop keys below
            // point at the fixture.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "checking the client has the temporary shared-mode workshop before roster sync checks");
            // The host roster is empty before the add, so the later count of 3 equals the amount
            // added.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSync_HostWarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client roster must also read 0 before the host changes anything, so the later
            // client count of 3 can only come from the add. It waits 20 seconds because the
            // workshop itself has only just arrived.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterStartsEmpty",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "checking the client has an empty native warehouse roster before host mutation");
            // Same add as the mutation suite, item linen with amount 3 and result added. Its
            // description says it also sends the warehouse roster packet that the client checks
            // below depend on.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterSync_HostAddsLinenToWarehouseRoster",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_add_warehouse_roster_item",
                    AuxValue = "linen",
                    ExpectedString = "added",
                    ExpectedInt = 3,
                    TimeoutSeconds = 10f
                }, "adding a deterministic linen stack and sending the warehouse roster packet");
            // The host hash is confirmed as linen::3 before any client check, so a host-side
            // mismatch is caught before the client side is judged.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSync_HostWarehouseRosterHashAfterMutation",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_hash",
                    ExpectedString = "linen::3",
                    TimeoutSeconds = 5f
                });
            // The client count must be exactly 3, the same amount that was added on the host.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterItemCountAfterPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterItemCountAfterPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_item_count",
                    ExpectedInt = 3,
                    TimeoutSeconds = 20f
                }, "checking the warehouse roster packet carries exact item count to the client");
            // The client hash must equal the host string linen::3.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterHashAfterPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterHashAfterPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_hash",
                    ExpectedString = "linen::3",
                    TimeoutSeconds = 20f
                }, "checking the warehouse roster packet carries exact item hash to the client");
            // Client weight is checked only for being positive, as on the host side of the
            // mutation suite.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterWeightAfterPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientWarehouseRosterWeightAfterPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_weight_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "checking the client native warehouse weight reflects the applied roster");
            // Sells the fixture back while still shared, expecting sold.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterSync_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                }, "selling the temporary shared-mode workshop back through native player-selling action");
            // The host count returns to 0 after the sale.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSync_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client workshop count must also drop to 0, waiting 20 seconds as after the other
            // shared-mode changes.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterSync_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterSync_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "checking shared-mode sale removes the client workshop mirror after roster sync checks");
            // Leaves shared mode only after the client has dropped the workshop.
            QueueSharedClanProductionLeave("SharedClanWorkshopWarehouseRosterSync_Leave");
            // Receives the same prefix used in every step name above.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterSync");
        }

        /// <summary>
        /// Same shape as the sync suite, but the roster is filled by setting a warehouse policy and
        /// running one daily tick, not by a direct add. Both host and client are expected to end at
        /// linen::2. No step between the tick and the client checks pushes the roster, so those
        /// checks depend on the tick itself causing the client update.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterDailySyncSmokeSuite()
        {
            // Host Separate baseline before the join.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });
            // Client Separate baseline, with the same 30 second wait.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                }, "waiting for client separate clan mode before shared warehouse roster daily sync probe");
            // Host zero baseline before joining.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // Client zero baseline before joining.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                }, "checking client starts with no owned workshops");
            // Joins shared mode before creating the fixture.
            QueueSharedClanProductionJoin("SharedClanWorkshopWarehouseRosterDailySync_Join");
            // Creates the fixture while shared, expecting created.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterDailySync_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                }, "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");
            // A client count of exactly 1 ties the client's first-workshop roster keys below to
            // the fixture.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "checking the client has the temporary shared-mode workshop before daily roster sync checks");
            // The host roster starts empty, so everything counted after the tick comes from that
            // tick.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostWarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client roster also reads 0 before the tick, waiting 20 seconds as the workshop
            // has only just arrived.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterStartsEmpty",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterStartsEmpty",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_item_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "checking the client has an empty native warehouse roster before host daily production");
            // Uses the key without the _value suffix and sets no ExpectedInt or ExpectedFloat,
            // unlike the probe suite; its description names a 50 percent policy. It must come
            // before the tick.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterDailySync_HostSetsWarehousePolicy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                }, "setting a 50 percent warehouse policy before one host daily production tick");
            // One daily tick on the host, expecting ticked.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterDailySync_HostRunsDailyTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                    ExpectedString = "ticked",
                    TimeoutSeconds = 10f
                }, "running one native workshop daily tick on the host and relying on the production roster trigger");
            // The tick is confirmed as observed, compared with 1, before the roster is read.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostDailyTickObserved",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            // The host roster must hash to linen::2. The client steps below expect the same string
            // and a count of 2, so all three expectations must change together.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostWarehouseRosterHashAfterDaily",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_roster_hash",
                    ExpectedString = "linen::2",
                    TimeoutSeconds = 5f
                });
            // A client count of 2 matches the 2 in the host hash linen::2.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterItemCountAfterDailyPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterItemCountAfterDailyPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_item_count",
                    ExpectedInt = 2,
                    TimeoutSeconds = 20f
                }, "checking the daily production trigger carries exact item count to the client without forced full sync");
            // The client hash must equal the host string linen::2.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterHashAfterDailyPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterHashAfterDailyPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_hash",
                    ExpectedString = "linen::2",
                    TimeoutSeconds = 20f
                }, "checking the daily production trigger carries exact item hash to the client without forced full sync");
            // Client weight only needs to be positive after the tick.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterWeightAfterDailyPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientWarehouseRosterWeightAfterDailyPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_weight_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "checking the client native warehouse weight reflects the post-daily roster packet");
            // Sells the fixture back while still shared, expecting sold.
            QueueHostMutation("SharedClanWorkshopWarehouseRosterDailySync_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                }, "selling the temporary shared-mode workshop back through native player-selling action");
            // The host count returns to 0 after the sale.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterDailySync_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                });
            // The client workshop count must drop to 0, again waiting 20 seconds for the change to
            // arrive.
            QueueRemoteObservation("SharedClanWorkshopWarehouseRosterDailySync_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseRosterDailySync_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "checking shared-mode sale removes the client workshop mirror after daily roster sync checks");
            // Leaves shared mode only after the client has dropped the workshop.
            QueueSharedClanProductionLeave("SharedClanWorkshopWarehouseRosterDailySync_Leave");
            // Receives the same prefix used in every step name above.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterDailySync");
        }
    }
}
