/*
 * Builds four test suites that check how a workshop owned by the host player in shared clan mode
 * reaches a connected client. Each builder passes a fixed series of TestCommandPacket steps to
 * QueueHostLocal, QueueHostMutation and QueueRemoteObservation, plus the shared join, leave and
 * no-encounter helpers, in the order written. All four share one frame: expect Separate clan mode
 * and zero owned workshops on both sides, join shared production, have the host take one workshop,
 * expect a count of 1 on the client, exercise one sync path, sell the workshop back, expect zero
 * on both sides, then leave. Only the middle differs: daily-tick capital, warehouse policy through
 * full sync and WorkshopChanged, warehouse policy through the ClanFinanceWorkshopItemVM path, and
 * workshop type through that same path.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks that workshop capital changed by one daily tick on the host reaches the client.
        /// The capital is pinned to 10000 and synced first, so the final client check can compare
        /// against a value both sides are known to share.
        /// </summary>
        private void BuildSharedClanWorkshopDailyCapitalSyncProbeSmokeSuite()
        {
            // The opening clan-mode checks on both sides allow 30 seconds, the longest timeout in
            // these suites. Host-local packets here set only TargetKind, Key, the expected value
            // and a timeout, with no TestId or Mode.
            QueueHostLocal(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            // Remote observations repeat the step name as TestId and set Mode to Observe. The last
            // argument is a progress message describing the wait.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before daily capital sync probe");

            // Both sides must report zero owned workshops before the join. The later count of 1
            // then comes from the fixture workshop and nothing else.
            QueueHostLocal(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            // This starting check allows only 5 seconds, the same as the host side, because
            // nothing has been changed yet for the client to receive.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                },
                "checking client starts with no owned workshops");

            // Every step after the join runs in shared clan mode, so it must stay between the
            // zero-workshop checks and the fixture creation.
            QueueSharedClanProductionJoin("SharedClanWorkshopDailyCapitalSyncProbe_Join");

            // The expected string "created" is the reply this mutation step must produce. The
            // fixture workshop made here is the one every later capital, policy and sale step in
            // this suite acts on.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");

            // The client must report exactly one owned workshop before any capital check. The
            // "first workshop" keys read later on the client would otherwise have no workshop to
            // read.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking the client has the temporary shared-mode workshop before daily tick checks");

            // The silent variant sets capital to 10000 without its own change notice. That is why
            // an explicit full-sync request follows before the client is checked.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostSetsBaselineCapital",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_capital_silent",
                    ExpectedString = "set",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 10f
                },
                "pinning host workshop capital to a known baseline before daily tick");

            // This full-sync request is the only step in this suite that carries the 10000
            // baseline to the client. If it is removed, the next observation has nothing to wait
            // for.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostSyncsBaselineCapital",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_workshop_caravan_full_sync",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "syncing baseline capital to the client before daily tick");

            // An exact match on 10000 proves the client starts from the same value as the host.
            // Only then can the post-tick "greater than 10000" check show movement that the sync
            // delivered.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientBaselineCapital",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientBaselineCapital",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 20f
                },
                "checking client has exact baseline capital before daily tick");

            // The warehouse policy is applied after the baseline sync and before the tick, so the
            // tick runs with it in place. No separate value check follows it in this suite.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostSetsWarehousePolicy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                },
                "setting warehouse policy before daily tick");

            // This step triggers a single daily tick on the host through the fixture. Capital is
            // compared only against the pinned baseline, so running more ticks would not break the
            // later checks.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostRunsDailyTick",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_run_daily_tick",
                    ExpectedString = "ticked",
                    TimeoutSeconds = 10f
                },
                "running one native workshop daily tick on the host");

            // Host-side flag that reads 1 once the fixture has seen the daily tick happen. It
            // guards against the capital check below passing on a tick that never ran.
            QueueHostLocal(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostDailyTickObserved",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                });

            // Reads 1 when the tick altered host capital. Without this, a tick that left capital
            // at 10000 would make the client's "greater than" check fail for a reason unrelated to
            // sync.
            QueueHostLocal(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostDailyTickCapitalChanged",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_daily_tick_capital_changed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                });

            // Capital moved by the tick is not assumed to reach the client by itself. A second
            // full-sync request pushes it across before the client is checked.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostSyncsPostDailyCapital",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_workshop_caravan_full_sync",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "syncing post-daily host workshop capital to the client");

            // The client passes only with a capital strictly above 10000. For example, a tick that
            // raises host capital to 10350 should show 10350 here, while a client still at 10000
            // keeps failing until the 20-second timeout.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientCapitalAfterDailyFullSync",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientCapitalAfterDailyFullSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital_greater_than",
                    ExpectedInt = 10000,
                    TimeoutSeconds = 20f
                },
                "checking client capital moved above the synced baseline after host daily tick full sync");

            // Selling the workshop back to its previous owner undoes the fixture assignment. The
            // following zero-count checks on both sides then confirm that cleanup.
            QueueHostMutation(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                },
                "selling the temporary shared-mode workshop back through native player-selling action");

            // The host-side zero check allows 5 seconds. The matching client check allows 20, as
            // every client observation after a host mutation in these suites does.
            QueueHostLocal(
                "SharedClanWorkshopDailyCapitalSyncProbe_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            // This check fails if the client keeps a copy of the workshop after the host has sold
            // it.
            QueueRemoteObservation(
                "SharedClanWorkshopDailyCapitalSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopDailyCapitalSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "checking sale cleanup after daily capital sync probe");

            // Leave runs only after both sides report zero workshops, so shared mode is exited
            // with no fixture workshop left behind.
            QueueSharedClanProductionLeave("SharedClanWorkshopDailyCapitalSyncProbe_Leave");
            // The suite name is passed as the prefix for the closing no-encounter assertions, as
            // in each of the other three builders.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopDailyCapitalSyncProbe");
        }

        /// <summary>
        /// Checks that the warehouse input flag and ratio reach the client through two routes.
        /// First, a set policy followed by an explicit full sync (0.5). Second, a changed ratio
        /// (0.25) carried by the packet sent when capital is set with notification.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseSyncProbeSmokeSuite()
        {
            // Same Separate-mode precondition as the daily-tick suite, with the same 30-second
            // allowance on both sides.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseSyncProbe_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before shared workshop warehouse sync probe");

            // Both sides start at zero owned workshops, the same precondition as the daily-tick
            // suite.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseSyncProbe_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                },
                "checking client starts with no owned workshops");

            // Join before creating the fixture, so the workshop exists only under shared mode.
            QueueSharedClanProductionJoin("SharedClanWorkshopWarehouseSyncProbe_Join");

            // The fixture workshop made here is the one the warehouse input flag and ratio steps
            // below act on.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");

            // The client count must reach 1 before any "first workshop" warehouse key can be read
            // on the client.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking the client has the temporary shared-mode workshop before warehouse sync checks");

            // Sets the default fixture policy, with no value passed. The two host-local reads
            // below pin down what it produced: an input flag of 1 and a ratio of 0.5.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostSetsWarehousePolicyForFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                },
                "setting host workshop warehouse policy before full sync");

            // Host-side input flag must read 1. Checking the host first means a later client
            // mismatch points at the sync rather than at the policy setup.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseSyncProbe_HostWarehouseInputForFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_input_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                });

            // The ratio is a float, so it is checked against 0.5 with a 0.001 tolerance instead of
            // an exact int or string match.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseSyncProbe_HostWarehouseRatioForFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_ratio",
                    ExpectedFloat = 0.5f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 5
                });

            // This explicit full-sync request is what carries the 0.5 policy to the client in this
            // first half of the suite.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostRequestsWorkshopFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_workshop_caravan_full_sync",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                "requesting host workshop full sync after warehouse policy change");

            // Client input flag must become 1 within 20 seconds after the full-sync request.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseInputAfterFullSync",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseInputAfterFullSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_input_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking full sync carries workshop warehouse input flag to the client");

            // Client ratio must match the host's 0.5 within the same 0.001 tolerance used on the
            // host.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseRatioAfterFullSync",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseRatioAfterFullSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_ratio",
                    ExpectedFloat = 0.5f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 20f
                },
                "checking full sync carries exact workshop warehouse ratio to the client");

            // The value variant takes the policy from the packet itself. ExpectedInt 1 keeps input
            // on, and ExpectedFloat 0.25 is a ratio different from the 0.5 already on the client.
            // No full sync is requested after it.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostSetsWarehousePolicyForChangedPacket",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_warehouse_policy_value",
                    ExpectedString = "set",
                    ExpectedInt = 1,
                    ExpectedFloat = 0.25f,
                    TimeoutSeconds = 10f
                },
                "changing host workshop warehouse ratio before a normal workshop-change packet");

            // Unlike the silent capital setter in the daily suite, this notify variant sets
            // capital to 16001 and is relied on to send WorkshopChanged. That packet is the only
            // route left for the 0.25 ratio to reach the client.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostSendsChangedPacketWithWarehousePolicy",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_capital_notify",
                    ExpectedString = "set",
                    ExpectedInt = 16001,
                    TimeoutSeconds = 10f
                },
                "changing host workshop capital so WorkshopChanged carries the updated warehouse policy");

            // A client ratio still at 0.5 shows that WorkshopChanged did not carry the policy.
            // Only 0.25, plus or minus 0.001, passes.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseRatioAfterChangedPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientWarehouseRatioAfterChangedPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_ratio",
                    ExpectedFloat = 0.25f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 20f
                },
                "checking WorkshopChanged carries exact workshop warehouse ratio to the client");

            // The exact capital 16001 matches no earlier capital value in this suite, so this
            // confirms the same packet also delivered the capital field.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientCapitalAfterChangedPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientCapitalAfterChangedPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 16001,
                    TimeoutSeconds = 20f
                },
                "checking the same WorkshopChanged packet still carries capital to the client");

            // The workshop is sold back after all warehouse checks, so the previous owner regains
            // it whatever policy was last set.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseSyncProbe_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                },
                "selling the temporary shared-mode workshop back through native player-selling action");

            QueueHostLocal(
                "SharedClanWorkshopWarehouseSyncProbe_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "checking shared-mode sale removes the client workshop mirror after warehouse sync checks");

            // Leave and no-encounter assertions close the suite in the same order as the other
            // builders.
            QueueSharedClanProductionLeave("SharedClanWorkshopWarehouseSyncProbe_Leave");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseSyncProbe");
        }

        /// <summary>
        /// Checks that a warehouse policy applied through ClanFinanceWorkshopItemVM on the host
        /// (input 1, ratio 0.75) reaches the client with no full-sync request anywhere in the
        /// suite.
        /// </summary>
        private void BuildSharedClanWorkshopWarehouseUiSyncSmokeSuite()
        {
            // Same Separate-mode and zero-workshop preconditions as the other suites.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseUiSync_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before shared workshop warehouse UI sync probe");

            QueueHostLocal(
                "SharedClanWorkshopWarehouseUiSync_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                },
                "checking client starts with no owned workshops");

            // Join shared production before the fixture workshop is created.
            QueueSharedClanProductionJoin("SharedClanWorkshopWarehouseUiSync_Join");

            // The fixture workshop created here is the one the view-model policy change below acts
            // on.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseUiSync_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");

            // The client count must reach 1 before the client-side warehouse reads below can find
            // a first workshop.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking the client has the temporary shared-mode workshop before UI warehouse sync checks");

            // ExpectedInt 1 and ExpectedFloat 0.75 give the input flag and ratio to apply through
            // the view model. The 0.75 differs from the 0.5 and 0.25 used in the warehouse sync
            // suite.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseUiSync_HostAppliesWarehousePolicyViaClanFinanceVm",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_apply_warehouse_vm_policy",
                    ExpectedString = "applied",
                    ExpectedInt = 1,
                    ExpectedFloat = 0.75f,
                    TimeoutSeconds = 10f
                },
                "mutating warehouse policy through ClanFinanceWorkshopItemVM without requesting full sync");

            // Host-side reads come first. They show that the view-model path changed the workshop
            // itself, so a later client failure isolates the sync.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseUiSync_HostWarehouseInputAfterVmPath",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_input_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                });

            // Ratio 0.75 is checked with the same 0.001 tolerance as the other warehouse ratio
            // checks.
            QueueHostLocal(
                "SharedClanWorkshopWarehouseUiSync_HostWarehouseRatioAfterVmPath",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_warehouse_ratio",
                    ExpectedFloat = 0.75f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 5
                });

            // No full-sync step sits between the view-model apply and this observation. The flag
            // must arrive through whatever the view-model path sends by itself.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientWarehouseInputAfterVmPath",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientWarehouseInputAfterVmPath",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_input_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking the VM-path warehouse input toggle syncs without a forced full sync");

            // The client ratio must reach 0.75 within 20 seconds through that same path, or the
            // step times out.
            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientWarehouseRatioAfterVmPath",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientWarehouseRatioAfterVmPath",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_warehouse_ratio",
                    ExpectedFloat = 0.75f,
                    Tolerance = 0.001f,
                    TimeoutSeconds = 20f
                },
                "checking the VM-path warehouse output ratio syncs without a forced full sync");

            // The sale runs after both client checks, so those checks see the workshop while it is
            // still owned.
            QueueHostMutation(
                "SharedClanWorkshopWarehouseUiSync_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                },
                "selling the temporary shared-mode workshop back through native player-selling action");

            QueueHostLocal(
                "SharedClanWorkshopWarehouseUiSync_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopWarehouseUiSync_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopWarehouseUiSync_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "checking shared-mode sale removes the client workshop mirror after UI warehouse sync checks");

            // Same closing order as the other suites: leave shared mode, then run the no-encounter
            // assertions under this suite's prefix.
            QueueSharedClanProductionLeave("SharedClanWorkshopWarehouseUiSync_Leave");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopWarehouseUiSync");
        }

        /// <summary>
        /// Checks that a workshop type changed through ClanFinanceWorkshopItemVM reaches the
        /// client. The type is first forced to "smithy" and then changed to "brewery", and both
        /// sides are checked against the new id.
        /// </summary>
        private void BuildSharedClanWorkshopTypeUiSyncSmokeSuite()
        {
            // Same Separate-mode and zero-workshop preconditions as the other suites.
            QueueHostLocal(
                "SharedClanWorkshopTypeUiSync_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                });

            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f
                },
                "waiting for client separate clan mode before shared workshop type UI sync probe");

            QueueHostLocal(
                "SharedClanWorkshopTypeUiSync_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                },
                "checking client starts with no owned workshops");

            // Join shared production before the fixture workshop is created.
            QueueSharedClanProductionJoin("SharedClanWorkshopTypeUiSync_Join");

            // The type changes below act on this fixture workshop.
            QueueHostMutation(
                "SharedClanWorkshopTypeUiSync_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");

            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                },
                "checking the client has the temporary shared-mode workshop before type UI sync checks");

            // TargetId names the type to set. Forcing "smithy" gives a known starting id whatever
            // type the fixture workshop had, so the later change to "brewery" is always a real
            // change.
            QueueHostMutation(
                "SharedClanWorkshopTypeUiSync_HostSetsBaselineWorkshopType",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_type_value",
                    TargetId = "smithy",
                    ExpectedString = "set",
                    TimeoutSeconds = 10f
                },
                "setting a deterministic baseline workshop type before the UI type-change path");

            // The client must report "smithy" before the view-model change. A client already
            // showing "brewery" then cannot come from a stale copy.
            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientBaselineWorkshopType",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientBaselineWorkshopType",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_type_id",
                    ExpectedString = "smithy",
                    TimeoutSeconds = 20f
                },
                "checking the client receives the deterministic baseline workshop type");

            // TargetId "brewery" is the new type passed to the view-model path. The expected reply
            // is "applied", not the "set" returned by the direct fixture setter above.
            QueueHostMutation(
                "SharedClanWorkshopTypeUiSync_HostAppliesTypeChangeViaClanFinanceVm",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_apply_type_vm_change_value",
                    TargetId = "brewery",
                    ExpectedString = "applied",
                    TimeoutSeconds = 10f
                },
                "mutating workshop type through ClanFinanceWorkshopItemVM");

            // Host-side type must read "brewery" first, so a client mismatch afterwards points at
            // the sync and not at the view-model call.
            QueueHostLocal(
                "SharedClanWorkshopTypeUiSync_HostWorkshopTypeAfterVmPath",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_workshop_fixture_type_id",
                    ExpectedString = "brewery",
                    TimeoutSeconds = 5
                });

            // As in the UI warehouse suite, no full-sync step precedes this check. The client must
            // pick up "brewery" from the type-change path alone within 20 seconds.
            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientWorkshopTypeAfterVmPath",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientWorkshopTypeAfterVmPath",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_type_id",
                    ExpectedString = "brewery",
                    TimeoutSeconds = 20f
                },
                "checking the VM-path workshop type change syncs through the normal WorkshopTypeChanged event");

            // The workshop is sold back after both type checks, with its type left as "brewery".
            QueueHostMutation(
                "SharedClanWorkshopTypeUiSync_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f
                },
                "selling the temporary shared-mode workshop back through native player-selling action");

            QueueHostLocal(
                "SharedClanWorkshopTypeUiSync_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5
                });

            QueueRemoteObservation(
                "SharedClanWorkshopTypeUiSync_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopTypeUiSync_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "checking shared-mode sale removes the client workshop mirror after type UI sync checks");

            // Closing steps mirror the other suites: leave shared mode, then run the no-encounter
            // assertions under this suite's prefix.
            QueueSharedClanProductionLeave("SharedClanWorkshopTypeUiSync_Leave");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopTypeUiSync");
        }
    }
}
