/*
 * Builds host-side save and reload smoke tests for workshops in separate clan mode. Each suite
 * queues named steps that check a campaign value on the host, change the campaign, ask the
 * connected client to observe a value, or save the campaign. A save suite starts from zero
 * host-owned workshops, gives the host one workshop in a known state, asserts that state and saves
 * to CoopSession.TestAutoLoadSaveName. Its matching reload suite expects the same state after
 * loading, then removes the workshop and saves again, so the next save suite can again start at
 * zero. The sale probe and the fief clean assertions are shared builders that take a name prefix,
 * so callers can reuse one step sequence under distinct step names.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Save half of the warehouse policy pair. After checking separate mode and zero owned
        /// workshops, it creates one fixture workshop and sets its warehouse policy. It then reads
        /// back input active as 1 and a ratio of 0.5.
        /// BuildSharedClanWorkshopWarehouseReloadSmokeSuite expects these same two values after
        /// loading, so the pair passes only when the policy survives the save.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseSaveSmokeSuite()
        {
            // The mode check gets 30 seconds, while the checks after it use 5 or 10.
            QueueHostLocal("SharedClanWorkshopWarehouseSave_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // The reload suites and the clean save suite clear workshops back to zero before they
            // save. This check fails if a previous run left a host-owned workshop in the shared
            // save.
            QueueHostLocal("SharedClanWorkshopWarehouseSave_HostStartsNoOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostMutation("SharedClanWorkshopWarehouseSave_HostCreatesOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_create",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            }, "temporarily assigning one non-hidden NPC workshop to the host player before warehouse save");
            QueueHostMutation("SharedClanWorkshopWarehouseSave_HostSetsWarehousePolicy", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                ExpectedString = "set",
                TimeoutSeconds = 10f
            }, "setting non-default warehouse policy before saving");
            // Reads the host's first workshop. The count was zero before the create step, so that
            // workshop is the fixture.
            QueueHostLocal("SharedClanWorkshopWarehouseSave_HostWarehouseInputActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_input_active",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // A tolerance of 0.001 around 0.5 accepts any ratio from 0.499 to 0.501, so small
            // float differences do not fail the step.
            QueueHostLocal("SharedClanWorkshopWarehouseSave_HostWarehouseRatioHalf", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_ratio",
                ExpectedFloat = 0.5f,
                Tolerance = 0.001f,
                TimeoutSeconds = 5f
            });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseSave_BeforeSave");
            // Every save step in this file writes to CoopSession.TestAutoLoadSaveName with a 30
            // second timeout, so each suite overwrites what the previous one saved.
            QueueHostSaveAs(
                "SharedClanWorkshopWarehouseSave_SaveActiveFixtureWithWarehousePolicy",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Reload half of the policy pair. The workshop count must be 1 rather than 0, and the
        /// input flag and ratio must match what the save suite set, with 10 second timeouts instead
        /// of 5. After those checks it restores the start state the save suites require: workshops
        /// returned to settlement notables, stored client workshop data cleared, count confirmed at
        /// 0, and the result saved under the same name.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseReloadSmokeSuite()
        {
            QueueHostLocal("SharedClanWorkshopWarehouseReload_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // A count of 1 shows that the fixture's ownership came back from the save. A 0 means
            // ownership was lost, and anything above 1 means the host owned extra workshops when
            // the save was written.
            QueueHostLocal("SharedClanWorkshopWarehouseReload_HostReloadedOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostLocal("SharedClanWorkshopWarehouseReload_HostReloadedWarehouseInputActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_input_active",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostLocal("SharedClanWorkshopWarehouseReload_HostReloadedWarehouseRatioHalf", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_ratio",
                ExpectedFloat = 0.5f,
                Tolerance = 0.001f,
                TimeoutSeconds = 10f
            });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseReload_AfterReload");
            // Two clears are queued. The first returns every human-owned workshop to notables, and
            // the second empties the workshop arrays kept in stored client player state. Together
            // they keep both host ownership and stored client data out of the clean save.
            QueueHostMutation("SharedClanWorkshopWarehouseReload_HostClearsReloadedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_all_human_owned_workshops_clear_to_notables",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing all human-owned workshops back to settlement notables before saving fixture clean");
            QueueHostMutation("SharedClanWorkshopWarehouseReload_HostClearsStoredClientWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_stored_client_player_workshops_clear",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing stored client player-state workshop arrays before saving fixture clean");
            // Confirms that cleanup left the host at zero owned workshops, the value every save
            // suite in this file checks first.
            QueueHostLocal("SharedClanWorkshopWarehouseReload_HostNoOwnedWorkshopsAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostSaveAs(
                "SharedClanWorkshopWarehouseReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Save half of the warehouse roster pair. It repeats the policy save suite's setup but,
        /// instead of setting a policy, adds a fixed item stack to the fixture workshop's warehouse
        /// roster and checks the roster's hash before saving.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterSaveSmokeSuite()
        {
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSave_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSave_HostStartsNoOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostMutation("SharedClanWorkshopWarehouseRosterSave_HostCreatesOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_create",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            }, "temporarily assigning one non-hidden NPC workshop to the host player before warehouse roster save");
            // AuxValue names the item, and ExpectedInt 3 is the stack size the step must report as
            // added. The hash check below expects "linen::3", the item joined to that count.
            // Changing either value means updating that hash and the reload suite's count of 3 and
            // its hash as well.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseRosterSave_HostAddsLinenToWarehouseRoster",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_add_warehouse_roster_item",
                    AuxValue = "linen",
                    ExpectedString = "added",
                    ExpectedInt = 3,
                    TimeoutSeconds = 10f
                },
                "adding a deterministic linen stack to the native warehouse roster before saving");
            // Reads the roster through the fixture key, while the reload suite reads it through
            // the local player's first workshop. The host owns only the fixture workshop at this
            // point, so both keys cover the same roster.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterSave_HostWarehouseRosterHashBeforeSave", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_warehouse_roster_hash",
                ExpectedString = "linen::3",
                TimeoutSeconds = 5f
            });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterSave_BeforeSave");
            QueueHostSaveAs(
                "SharedClanWorkshopWarehouseRosterSave_SaveActiveFixtureWithWarehouseRoster",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Reload half of the roster pair. After loading, the first workshop's roster must hold 3
        /// items, hash to "linen::3" and have a positive weight. The suite then clears workshops
        /// and saves clean, following the same steps as the policy reload suite.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseRosterReloadSmokeSuite()
        {
            QueueHostLocal("SharedClanWorkshopWarehouseRosterReload_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueHostLocal("SharedClanWorkshopWarehouseRosterReload_HostReloadedOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            // The count of 3 matches the stack size added before the save. A roster that comes
            // back empty or partly filled fails here, ahead of the hash check.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseRosterReload_HostReloadedWarehouseRosterItemCount",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_roster_item_count",
                    ExpectedInt = 3,
                    TimeoutSeconds = 10f
                });
            QueueHostLocal("SharedClanWorkshopWarehouseRosterReload_HostReloadedWarehouseRosterHash", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_roster_hash",
                ExpectedString = "linen::3",
                TimeoutSeconds = 10f
            });
            // The weight key is read as a flag, 1 meaning positive, so any positive roster weight
            // passes rather than one set number.
            QueueHostLocal("SharedClanWorkshopWarehouseRosterReload_HostReloadedWarehouseRosterWeight", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_first_workshop_warehouse_roster_weight_positive",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseRosterReload_AfterReload");
            QueueHostMutation("SharedClanWorkshopWarehouseRosterReload_HostClearsReloadedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_all_human_owned_workshops_clear_to_notables",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing all human-owned workshops back to settlement notables before saving fixture clean");
            QueueHostMutation("SharedClanWorkshopWarehouseRosterReload_HostClearsStoredClientWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_stored_client_player_workshops_clear",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing stored client player-state workshop arrays before saving fixture clean");
            QueueHostLocal("SharedClanWorkshopWarehouseRosterReload_HostNoOwnedWorkshopsAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostSaveAs(
                "SharedClanWorkshopWarehouseRosterReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Save half of the daily tick pair. It also has the client observe zero owned workshops at
        /// the start. It then pins the fixture's capital to 10000, sets the warehouse policy, runs
        /// one daily tick and checks that capital ended above the baseline before saving.
        /// </summary>
        private void BuildSharedClanWorkshopDailySaveSmokeSuite()
        {
            QueueHostLocal("SharedClanWorkshopDailySave_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueHostLocal("SharedClanWorkshopDailySave_HostStartsNoOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Remote observation packets set their own TestId, equal to the step name, and the
            // Observe mode. The host-local packets in this file set neither.
            QueueRemoteObservation("SharedClanWorkshopDailySave_ClientStartsNoOwnedWorkshops", new TestCommandPacket
            {
                TestId = "SharedClanWorkshopDailySave_ClientStartsNoOwnedWorkshops",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client starts with no owned workshops before daily save fixture");
            QueueHostMutation("SharedClanWorkshopDailySave_HostCreatesOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_create",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            }, "temporarily assigning one non-hidden NPC workshop to the host player for daily save durability");
            // ExpectedInt 10000 is the capital the set step must report, giving the later
            // greater-than checks a fixed floor. Example: if capital starts at 10000 and the tick
            // brings it to 10120, both the changed check and the greater-than check pass. A tick
            // that leaves it at 10000 fails both. A tick that lowers it passes the changed check
            // but fails the greater-than check.
            QueueHostMutation(
                "SharedClanWorkshopDailySave_HostSetsBaselineCapital",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_capital_silent",
                    ExpectedString = "set",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 10f
                },
                "pinning host workshop capital to a known baseline before daily tick save");
            // The warehouse policy is set before the tick, so the tick runs with that policy
            // already in place.
            QueueHostMutation(
                "SharedClanWorkshopDailySave_HostSetsWarehousePolicy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                },
                "setting warehouse policy before daily tick save");
            // Follows the capital and policy steps. Among the queued steps, only the tick can move
            // capital after the baseline is set, so the two checks below measure what the tick
            // did.
            QueueHostMutation("SharedClanWorkshopDailySave_HostRunsDailyTick", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                ExpectedString = "ticked",
                TimeoutSeconds = 10f
            }, "running one native workshop daily tick before saving");
            QueueHostLocal("SharedClanWorkshopDailySave_HostDailyTickCapitalChanged", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_daily_tick_capital_changed",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // For this key, ExpectedInt is a threshold, not an exact value: the first workshop's
            // capital must be greater than 10000.
            QueueHostLocal(
                "SharedClanWorkshopDailySave_HostCapitalAfterDailyTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital_greater_than",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 5f
                });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopDailySave_BeforeSave");
            QueueHostSaveAs(
                "SharedClanWorkshopDailySave_SaveActiveFixtureWithWorkshop",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Reload half of the daily pair. The reloaded workshop must still exist and its capital
        /// must still exceed 10000. A reload that read back exactly the pinned 10000 would fail, so
        /// the check shows the post-tick capital was saved. The suite then clears workshops and
        /// saves clean.
        /// </summary>
        private void BuildSharedClanWorkshopDailyReloadSmokeSuite()
        {
            QueueHostLocal("SharedClanWorkshopDailyReload_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            QueueHostLocal("SharedClanWorkshopDailyReload_HostReloadedOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueHostLocal(
                "SharedClanWorkshopDailyReload_HostReloadedCapitalAfterDailyTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital_greater_than",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 10f
                });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopDailyReload_AfterReload");
            QueueHostMutation("SharedClanWorkshopDailyReload_HostClearsReloadedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_all_human_owned_workshops_clear_to_notables",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing all human-owned workshops back to settlement notables before saving fixture clean");
            QueueHostMutation("SharedClanWorkshopDailyReload_HostClearsStoredClientWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_stored_client_player_workshops_clear",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing stored client player-state workshop arrays before saving fixture clean");
            QueueHostLocal("SharedClanWorkshopDailyReload_HostNoOwnedWorkshopsAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostSaveAs(
                "SharedClanWorkshopDailyReload_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Standalone cleanup suite with no mode check or setup. It clears host-owned and stored
        /// client workshops, confirms zero, runs the no-encounter assertions and saves. This leaves
        /// the save in the state that every save suite here checks at its start.
        /// </summary>
        private void BuildSharedClanWorkshopCleanSaveSmokeSuite()
        {
            QueueHostMutation("SharedClanWorkshopCleanSave_HostClearsAllHumanOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_all_human_owned_workshops_clear_to_notables",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing all human-owned workshops in the active save before saving fixture clean");
            QueueHostMutation("SharedClanWorkshopCleanSave_HostClearsStoredClientWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_stored_client_player_workshops_clear",
                ExpectedString = "cleared",
                TimeoutSeconds = 10f
            }, "clearing stored client player-state workshop arrays before saving fixture clean");
            QueueHostLocal("SharedClanWorkshopCleanSave_HostNoOwnedWorkshopsAfterCleanup", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopCleanSave_AfterCleanup");
            QueueHostSaveAs(
                "SharedClanWorkshopCleanSave_SaveActiveFixtureClean",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// The sale pair works differently from the others. The save suite sells the workshop
        /// within the same run, so the saved campaign already has no workshops. The reload suite
        /// only asserts that nothing came back and does not save again.
        /// </summary>
        private void BuildSharedClanWorkshopSaleSaveSmokeSuite()
        {
            // Called with only the prefix, so the optional finance, warehouse and daily tick steps
            // are not queued.
            QueueSharedClanWorkshopSaleProbe("SharedClanWorkshopSaleSave");
            // The clean-state assertions run here before the save and run again after loading
            // under the SaleReload prefix, so the same state is checked live and after reload.
            QueueSharedClanWorkshopFiefCleanAssertions("SharedClanWorkshopSaleSave_PostSale");
            QueueHostSaveAs(
                "SharedClanWorkshopSaleSave_SaveActiveFixture",
                CoopSession.TestAutoLoadSaveName,
                30f);
        }

        /// <summary>
        /// Runs after loading the sale save. It queues the fief clean assertions and the
        /// no-encounter assertions under one prefix and no save step, so the sale save stays as the
        /// sale save suite wrote it.
        /// </summary>
        private void BuildSharedClanWorkshopSaleReloadSmokeSuite()
        {
            QueueSharedClanWorkshopFiefCleanAssertions("SharedClanWorkshopSaleReload");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopSaleReload");
        }

        /// <summary>
        /// Shared sale sequence. It confirms separate mode on host and client, gives the host one
        /// workshop, and checks ownership and the asset collector. Next it optionally probes
        /// finance, warehouse and daily tick behaviour. Finally it sells the workshop back, checks
        /// the gold change, and confirms that host and client both end with no owned workshops. The
        /// prefix is placed in front of every step name and TestId, so each caller gets distinct
        /// names.
        /// </summary>
        private void QueueSharedClanWorkshopSaleProbe(
            string prefix,
            bool includeFinanceWarehouseProbe = false,
            bool includeDailyTickProbe = false)
        {
            QueueHostLocal(prefix + "_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // Waits for the client as well, with the same 30 seconds. The client observation at
            // the end of this method checks a separate-mode client.
            QueueRemoteObservation(prefix + "_ClientModeSeparate", new TestCommandPacket
            {
                TestId = prefix + "_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before live workshop sale probe");
            QueueHostLocal(prefix + "_HostStartsNoOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostMutation(prefix + "_HostCreatesOwnedWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_create",
                ExpectedString = "created",
                TimeoutSeconds = 10f
            }, "temporarily assigning one NPC workshop to the host player before sale");
            // The count and the collector count are checked as 1 right after creation. The same
            // two keys are checked as 0 after the sale, so the pair brackets the sale.
            QueueHostLocal(prefix + "_HostOwnsOneWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // AuxValue selects which asset kind the collector count reads, here "Workshop".
            QueueHostLocal(prefix + "_HostCollectorSeesWorkshop", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });

            // Queued only when the caller asks for them. These steps read fixture capital, sale
            // value, owner income, and warehouse behaviour and snapshot. They then set the
            // warehouse policy and read input active as 1 and the ratio as 0.5 within 0.001, the
            // same values the warehouse save suites assert.
            if (includeFinanceWarehouseProbe)
            {
                QueueHostLocal(prefix + "_CapitalAtLeastInitial", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_capital_at_least_initial",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_SaleValuePositive", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_sale_value_positive",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_OwnerIncomeFormula", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_owner_income_matches_formula",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_WarehouseBehaviorPresent", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_behavior_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_WarehouseSnapshotAvailable", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_snapshot_available",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                // The policy step comes after the warehouse behaviour and snapshot checks, so a
                // missing behaviour is reported by its own step before the policy change is
                // attempted.
                QueueHostMutation(prefix + "_SetWarehousePolicy", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                }, "toggling warehouse policy on the temporary workshop through Bannerlord's warehouse behavior");
                QueueHostLocal(prefix + "_WarehouseInputActive", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_input_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_WarehouseRatioHalf", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_ratio",
                    ExpectedFloat = 0.5f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 5f
                });
            }

            // Queued only when requested. One workshop daily tick runs for the fixture's town. The
            // steps after it check that the tick was observed, that capital changed, that the
            // owner income formula still matches and that a warehouse snapshot is still available.
            if (includeDailyTickProbe)
            {
                QueueHostMutation(prefix + "_RunWorkshopDailyTick", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                    ExpectedString = "ticked",
                    TimeoutSeconds = 10f
                }, "invoking Bannerlord's workshop DailyTickTown for the temporary workshop town");
                QueueHostLocal(prefix + "_DailyTickObserved", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_DailyTickCapitalChanged", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_capital_changed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_OwnerIncomeFormulaAfterTick", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_owner_income_matches_formula",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
                QueueHostLocal(prefix + "_WarehouseSnapshotAfterTick", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_snapshot_available",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f
                });
            }

            // The sale comes after both optional blocks, so those probes see the workshop while
            // the host still owns it.
            QueueHostMutation(prefix + "_HostSellsWorkshopBack", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                ExpectedString = "sold",
                TimeoutSeconds = 10f
            }, "selling the temporary workshop back through the native player-selling action");
            // Both gold checks read the result of the sale step: first that gold moved at all,
            // then that the change equals the fixture's expected amount. A sale that paid nothing
            // therefore fails on its own step, separately from one that paid the wrong sum.
            QueueHostLocal(prefix + "_GoldDeltaNonzero", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_sale_gold_delta_nonzero",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_GoldDeltaMatchesExpected", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_workshop_fixture_sale_gold_delta_matches_expected",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_HostNoOwnedWorkshopsAfterSale", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_HostCollectorNoWorkshopAfterSale", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            // Ends with a client observation, showing that the host's sale did not leave the
            // separate-mode client owning a workshop.
            QueueRemoteObservation(prefix + "_ClientStillNoOwnedWorkshops", new TestCommandPacket
            {
                TestId = prefix + "_ClientStillNoOwnedWorkshops",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking separate-mode client still has no owned workshops after host sale probe");
        }

        /// <summary>
        /// Asserts the clean end state on both sides in host/client pairs, the host checking
        /// locally and the client by observation. It checks zero owned workshops, zero owned fiefs,
        /// and zero Workshop and Fief assets in the shared-clan collector. It then requests a local
        /// preflight on the host and checks that the result contains neither the workshop blocker
        /// code nor the fief blocker code.
        /// </summary>
        private void QueueSharedClanWorkshopFiefCleanAssertions(string prefix)
        {
            QueueHostLocal(prefix + "_HostNoOwnedWorkshops", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation(prefix + "_ClientNoOwnedWorkshops", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoOwnedWorkshops",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_workshop_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client still has no owned workshops");
            QueueHostLocal(prefix + "_HostNoOwnedFiefs", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation(prefix + "_ClientNoOwnedFiefs", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoOwnedFiefs",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_fief_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client still has no owned fiefs");
            QueueHostLocal(prefix + "_HostCollectorNoWorkshopAssets", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation(prefix + "_ClientCollectorNoWorkshopAssets", new TestCommandPacket
            {
                TestId = prefix + "_ClientCollectorNoWorkshopAssets",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Workshop",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client shared-clan asset collector has no workshop assets");
            QueueHostLocal(prefix + "_HostCollectorNoFiefAssets", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueRemoteObservation(prefix + "_ClientCollectorNoFiefAssets", new TestCommandPacket
            {
                TestId = prefix + "_ClientCollectorNoFiefAssets",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_local_asset_kind_count",
                AuxValue = "Fief",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking client shared-clan asset collector has no fief assets");
            // This request only starts the preflight. The next step waits up to 20 seconds for a
            // result, so the blocker counts after it are read once a result exists.
            QueueHostMutation(prefix + "_HostRequestsLocalPreflight", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_preflight_local",
                ExpectedString = "requested",
                TimeoutSeconds = 10f
            }, "requesting local preflight through the production asset collector");
            QueueHostLocal(prefix + "_HostPreflightHasResult", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_has_result",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            });
            // Here AuxValue is a blocker code, not an asset kind. A count of 0 means the preflight
            // raised no blocker with that code.
            QueueHostLocal(prefix + "_HostPreflightNoWorkshopBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "workshop-side-effects-unproven",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
            QueueHostLocal(prefix + "_HostPreflightNoFiefBlocker", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_blocker_code_count",
                AuxValue = "fief-no-auto-merge",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            });
        }
    }
}
