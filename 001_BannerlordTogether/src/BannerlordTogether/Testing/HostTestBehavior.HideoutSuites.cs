/*
 * Queues end-to-end sync checks that a co-op host runs against a connected client: hideout menu
 * and troop-selection suites, village, town and castle field propagation, settlement ownership,
 * kingdom war and peace, clan influence, AI troop totals and a simulated bandit battle. Every step
 * is a delegate placed on the shared `_steps` queue and runs in order. Skip paths record a skip
 * and call RunNextStep themselves, while success paths hand off to a host or remote observation
 * that waits for a verdict. The hideout suites bracket their work with cleanup on both sides, so
 * each starts and ends without a live map event or mission. Static helpers move the campaign clock
 * by writing private time fields through reflection, and pop game states until the map is back in
 * a clean state.
 */
using System;
using System.Linq;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using SandBox.View.Map;
using TaleWorlds.SaveSystem;
using TaleWorlds.CampaignSystem.Barterables;
using TaleWorlds.CampaignSystem.Inventory;
using SandBox.Objects;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        // ── Hideout ────────────────────────────────────────────────────────

        private void QueueHideoutCoopMenuFlowScenario(string prefix, bool isAmbush)
        {
            // The host's player map event is cleared first so the hideout flow does not start
            // inside an encounter left behind by an earlier suite.
            QueueHostMutation(
                prefix + "_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning host before production hideout menu flow");

            // The client runs the same cleanup. The packet carries its own TestId and
            // MutateAndPush mode, so the client applies the command itself and reports back;
            // ExpectedString empty is the result the cleanup is expected to return.
            QueueRemoteObservation(
                prefix + "_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning client before production hideout menu flow");

            // Preparation is queued before either menu-entry step, so both sides enter the menu of
            // the hideout it sets up.
            QueuePrepareHideoutCoopMenuTarget(prefix);

            // The host enters the hideout menu before the client.
            QueueEnterHideoutMenuHost(prefix);
            // Its verdict comes from a remote-observation wait rather than a direct RunNextStep
            // call.
            QueueEnterHideoutMenuClient(prefix);

            // Give presence and the normal sync cadence room to arrive before
            // scene prep snapshots both sides.
            QueueDelayPass(prefix + "_PresenceRoundtripWindow", 3f);
            // Only the sneak variant moves the clock, into the hideout model's attack window (see
            // TrySetHideoutSneakNightHour). The assault variant invokes its option at whatever
            // hour the campaign is at.
            if (isAmbush)
                QueueHostSetHideoutSneakNightHour(prefix + "_HostSetsNightHour");

            // Both variants share this id and differ only in the option id passed in AuxValue.
            // ExpectedInt 1 is the result the invoke command must report.
            var hostInvoke = prefix + "_HostInvokesCoopOption";
            var invokeReq = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "invoke_current_menu_option",
                AuxValue = isAmbush ? "coop_sneak" : "coop_assault",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            };
            // This goes through the menu option as a player would select it, rather than starting
            // the battle directly.
            QueueHostMutation(hostInvoke, invokeReq,
                isAmbush ? "host invokes production co-op sneak option" : "host invokes production co-op assault option");
            // Scene load gets the longest wait in the flow, up to 90 seconds, before the host
            // mission counts as active.
            QueueHostObservation(
                prefix + "_HostSceneActive",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 90f
                });
            // The host's mission must contain the client's hero. This confirms that the client
            // side was merged into the host's hideout battle, not just that a scene opened.
            QueueHostObservation(
                prefix + "_HostMergedClientHeroPresent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_client_hero_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 60f
                });
            // A fixed 25 second pause gives the client time to open its own hideout scene before
            // the screenshot marker and the abort.
            QueueDelayPass(prefix + "_ClientHideoutOpenWindow", 25f);
            // The marker label tells the sneak capture apart from the assault capture.
            QueueScreenshotMarker(
                prefix + "_SceneEnteredScreenshotMarker",
                isAmbush
                    ? "hideout-coop-menu-sneak-scene-entered"
                    : "hideout-coop-menu-assault-scene-entered");
            // The short window keeps the scene up while the screenshot is taken, before the abort
            // below.
            QueueDelayPass(prefix + "_SceneEnteredScreenshotWindow", 4f);

            // Abort before the hideout battle completes; here we isolate the
            // production menu invocation path.
            QueueHostMutation(
                prefix + "_HostAbortLiveBattle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_live_abort",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "aborting SP-native hideout battle after production menu proof");

            // The host scene must go inactive within 30 seconds of the abort request before
            // cleanup starts.
            QueueHostObservation(
                prefix + "_HostSceneInactiveAfterAbort",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 30f
                });

            // The client is checked separately because it leaves its mission through sync, not
            // through the host's abort call.
            QueueRemoteObservation(
                prefix + "_ClientSceneInactiveAfterAbort",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSceneInactiveAfterAbort",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 30f
                },
                "checking client left SP-native hideout mission before cleanup");

            // End-of-flow cleanup mirrors the start: host first, then client.
            QueueHostMutation(
                prefix + "_HostCleanupEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning host after production hideout menu flow");

            // It uses MutateAndPush so the client clears its own map event as well.
            QueueRemoteObservation(
                prefix + "_ClientCleanupEnd",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupEnd",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning client after production hideout menu flow");

            // After cleanup, both sides are checked again for an inactive scene. The client gets
            // 15 seconds against the host's 10.
            QueueHostObservation(
                prefix + "_HostSceneInactiveAfterCleanup",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 10f
                });
            // This is the client-side counterpart of the check above.
            QueueRemoteObservation(
                prefix + "_ClientSceneInactiveAfterCleanup",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSceneInactiveAfterCleanup",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 15f
                },
                "checking client left SP-native hideout mission after production menu flow");

            // This runs after the client scene has already gone inactive, so it only passes if the
            // key still reports 1 once the client has left the hideout scene.
            QueueRemoteObservation(
                prefix + "_ClientWasInHideoutScene",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientWasInHideoutScene",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_scene_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                },
                "confirming client opened the hideout scene from production menu flow");

            // The client must report that its hideout composition mirrored the host's. This is the
            // last assertion of the flow.
            QueueRemoteObservation(
                prefix + "_ClientCompositionClean",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCompositionClean",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_client_composition_clean",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                },
                "confirming client mirrored host hideout composition from production menu flow");
        }

        /// <summary>
        /// The step object carries the behavior and the test id. Its RunSetNightHour delegate is
        /// what the queue invokes.
        /// </summary>
        private void QueueHostSetHideoutSneakNightHour(string testId)
        {
            _steps.Enqueue(new HideoutSneakNightHourStep { Host = this, Prefix = testId }.RunSetNightHour);
        }

        /// <summary>
        /// The clock moves forward to half an hour past the hideout model's attack start time,
        /// wrapped into one day. For a start time of 23.7 with 24 hours a day, the target is 24.2 %
        /// 24 = 0.2. From a current hour of 22.0, delta = 0.2 - 22.0 = -21.8, which becomes 2.2
        /// after adding a day. The new clock is (now in hours + 2.2) * ticksPerHour ticks. Returns
        /// false with a reason and no change if there is no campaign or a reflected member is
        /// missing.
        /// </summary>
        private static bool TrySetHideoutSneakNightHour(out string detail)
        {
            detail = "";
            var campaign = Campaign.Current;
            if (campaign == null)
            {
                detail = "campaign not loaded";
                return false;
            }

            // Reflection lookups are cached in static fields. If any of the three is unresolved,
            // nothing is written.
            EnsureTestCampaignTimeReflection();
            if (_testMapTimeTrackerProp == null || _testMapTimeNumTicksField == null || _testCampaignTimeTicksPerHourField == null)
            {
                detail = "reflection unavailable";
                return false;
            }

            var currentHour = CampaignTime.Now.CurrentHourInDay;
            var targetMissionHour =
                (campaign.Models.HideoutModel.CanAttackHideoutStartTime + 0.5f) % CampaignTime.HoursInDay;
            var hourDelta = targetMissionHour - currentHour;
            // Deltas below 0.05, including small positive ones, get a full day added. Since delta
            // starts above -24, the result is always a positive forward move, never a step back in
            // time.
            if (hourDelta < 0.05f) hourDelta += CampaignTime.HoursInDay;

            // The private static ticks-per-hour value converts hours to the tracker's raw tick
            // count.
            var ticksPerHour = (long)_testCampaignTimeTicksPerHourField.GetValue(null)!;
            var targetTicks = (long)((CampaignTime.Now.ToHours + hourDelta) * ticksPerHour);

            // The tracker's private tick counter is overwritten directly. The clock jumps without
            // stepping through the campaign's normal time advance.
            var tracker = _testMapTimeTrackerProp.GetValue(campaign)!;
            _testMapTimeNumTicksField.SetValue(tracker, targetTicks);

            // The open menu's options are refreshed so they are evaluated against the new hour.
            // Without an open menu nothing is refreshed.
            var ctx = campaign.CurrentMenuContext;
            if (ctx?.GameMenu != null)
                campaign.GameMenuManager?.RefreshMenuOptions(ctx);

            // The detail records hours before and after the jump, so the step's log shows whether
            // the write took effect.
            detail = $"beforeHour={currentHour:F2};targetHour={targetMissionHour:F2};" +
                     $"afterHour={CampaignTime.Now.CurrentHourInDay:F2};delta={hourDelta:F2}";
            return true;
        }

        /// <summary>
        /// The reflected members are resolved once. The guard checks only the tracker property, so
        /// a failed property lookup is retried on later calls, while a found property with a
        /// missing field is not. The tick field is looked up on the property's type, so it is null
        /// whenever the property is.
        /// </summary>
        private static void EnsureTestCampaignTimeReflection()
        {
            if (_testMapTimeTrackerProp != null)
                return;

            _testMapTimeTrackerProp = typeof(Campaign).GetProperty(
                "MapTimeTracker", BindingFlags.Instance | BindingFlags.NonPublic);
            _testMapTimeNumTicksField = _testMapTimeTrackerProp?.PropertyType.GetField(
                "_numTicks", BindingFlags.Instance | BindingFlags.NonPublic);
            _testCampaignTimeTicksPerHourField = typeof(CampaignTime).GetField(
                "TimeTicksPerHour", BindingFlags.Static | BindingFlags.NonPublic);
        }

        // ── Hideout co-op menu flow (production option invocation) ───────────

        private void QueuePrepareHideoutCoopMenuTarget(string prefix)
        {
            // This runs after both cleanup steps of the menu flow and before either side enters
            // the menu.
            _steps.Enqueue(new HideoutPreparation { Host = this, Prefix = prefix }.RunPrepareHideout);
        }

        private void QueueEnterHideoutMenuHost(string prefix)
        {
            // A host-local step that advances the queue itself once the host menu is entered.
            _steps.Enqueue(new EnterHideoutMenuHostStep { Host = this, Prefix = prefix }.RunEnterHideoutMenu);
        }

        /// <summary>
        /// Unlike the host-local steps, this one does not call RunNextStep itself. It sends the
        /// client a MutateAndPush command and waits for the client's report or the timeout; the
        /// remote-observation wait records the verdict and moves on.
        /// </summary>
        private void QueueEnterHideoutMenuClient(string prefix)
        {
            // The step object holds the behavior and prefix. The id it reports under is derived
            // from the prefix.
            _steps.Enqueue(new ClientHideoutMenu { Host = this, Prefix = prefix }.RunClientEnterHideoutMenu);
        }

        // ── Hideout session-subject LiveBattle wiring ──────────────────────

        private void QueueHideoutEntryHostStartLiveBattle(string prefix)
        {
            // This step uses BaseTestId and Behavior rather than the Prefix and Host fields of the
            // menu-flow steps.
            _steps.Enqueue(new HideoutEntryHostStartLiveBattleStep { BaseTestId = prefix, Behavior = this }.Execute);
        }

        // ── Hideout troop selection (core/candidate roles → live fixture) ────

        private void BuildHideoutSelectionHonoredSmokeSuite()
        {
            // Every test id in this suite is built from this constant, so the step verdicts group
            // under one name.
            const string prefix = "HideoutSelectionHonored";

            QueueHostMutation(
                prefix + "_HostCleanupStart",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning host encounter before selection-honored fixture");

            QueueRemoteObservation(
                prefix + "_ClientCleanupStart",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupStart",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning client encounter before selection-honored fixture");

            // A 2 second pause after both cleanups lets sync settle before the selection is armed.
            QueueDelayPass(prefix + "_SyncWait", 2f);
            // Arming must come before the live battle starts, because the composition check reads
            // the selection applied when the fixture was built.
            QueueHideoutSelectionArm(prefix);
            QueueHideoutEntryHostStartLiveBattle(prefix);
            QueueHostObservation(
                prefix + "_HostSceneActive",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 90f
                });
            // "imperial_recruit:3" matches the three recruits the arm step picks. The four
            // unpicked legionaries must not appear in the player-side composition.
            QueueHostObservation(
                prefix + "_PlayerSideComposition",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_player_side_troop_composition",
                    ExpectedInt = 1,
                    ExpectedString = "imperial_recruit:3",
                    TimeoutSeconds = 60f
                });

            // Cleanup: abort the hideout battle + clear encounter.
            QueueHostMutation(
                prefix + "_HostAbortLiveBattle",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_live_abort",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "aborting SP-native hideout battle after selection assertion");
            // The host scene must close before the client check and the cleanups run.
            QueueHostObservation(
                prefix + "_HostSceneInactiveAfterAbort",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 30f
                });
            // Client mission exit is checked before its map event is cleared.
            QueueRemoteObservation(
                prefix + "_ClientSceneInactiveAfterAbort",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientSceneInactiveAfterAbort",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_scene_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 30f
                },
                "checking client left SP-native hideout mission before selection cleanup");
            // Host cleanup runs only after both scenes have been seen inactive.
            QueueHostMutation(
                prefix + "_HostCleanupEnd",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning host encounter after selection-honored fixture");
            // The client clears its encounter last, ending the suite with both sides back on the
            // map.
            QueueRemoteObservation(
                prefix + "_ClientCleanupEnd",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanupEnd",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "cleanup_player_map_event",
                    ExpectedString = string.Empty,
                    TimeoutSeconds = 10f
                },
                "cleaning client encounter after selection-honored fixture");
        }

        /// <summary>
        /// Arms a known troop selection (three imperial recruits picked out of four, plus four
        /// legionaries left unpicked) so the later composition check can confirm the hideout
        /// fixture honors it.
        /// </summary>
        private void QueueHideoutSelectionArm(string prefix)
        {
            // The arm step is its own queue entry, so a failure to arm is reported separately from
            // the later composition check.
            _steps.Enqueue(new ArmSelectionStep { BaseTestId = prefix, Behavior = this }.Execute);
        }

        // ── Village ────────────────────────────────────────────────────────

        private void QueueVillageTests()
        {
            // Host sets village grain, client observes
            _steps.Enqueue(() =>
            {
                // Every settlement step looks its target up again when it runs, so a save without
                // one records a skip instead of throwing.
                var village = GetVillage();
                if (village == null) { RecordSkip("VillageItem_HostToClient", "no village found in save"); RunNextStep(); return; }

                var grain = MBObjectManager.Instance.GetObject<ItemObject>("grain");
                if (grain == null) { RecordSkip("VillageItem_HostToClient", "item 'grain' not found"); RunNextStep(); return; }
                // Adding the difference sets an absolute count. For example, 120 grain gets +879
                // to reach 999, and a count above 999 gets a negative amount.
                village.ItemRoster.AddToCounts(grain, 999 - village.ItemRoster.GetItemNumber(grain));
                // The settlement is pushed explicitly before the client is asked to observe. The
                // client then has 15 seconds to report 999.
                BroadcastSettlement(village);
                StartRemoteObservation("VillageItem_HostToClient", new TestCommandPacket
                {
                    TestId = "VillageItem_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = village.StringId,
                    Key = "item_count",
                    AuxValue = "grain",
                    ExpectedInt = 999,
                    TimeoutSeconds = 15f
                }, $"set grain={999} in {village.Name}");
            });

            // These helpers queue one host-set, client-observe step per field, with the values
            // shown.
            QueueHostSettlementBroadcastFloat("VillageHearth_HostToClient", "hearth", 777f);
            QueueHostSettlementBroadcastInt("VillageTradeTax_HostToClient", "trade_tax", 321);
            QueueHostSettlementBroadcastInt("VillageGold_HostToClient", "village_gold", 2222);
            QueueHostSettlementBroadcastFloat("VillageMilitia_HostToClient", "village_militia", 123f);

            _steps.Enqueue(() =>
            {
                var village = GetVillage();
                if (village == null) { RecordSkip("VillageVolunteer_HostToClient", "no village found in save"); RunNextStep(); return; }

                // The helper supplies a notable's hero id and a character id to write. Without a
                // usable volunteer slot the test is skipped.
                if (!TryGetVolunteerMutation(village, out var volKey, out var targetCharId))
                {
                    RecordSkip("VillageVolunteer_HostToClient", "no notable volunteer slot available");
                    RunNextStep();
                    return;
                }
                // The notable is found again by string id, because the helper returns only ids.
                var hero = Hero.FindFirst(h => h.StringId == volKey);
                if (hero?.VolunteerTypes == null) { RecordSkip("VillageVolunteer_HostToClient", "notable volunteer array missing"); RunNextStep(); return; }
                // Only slot 0 is overwritten. AuxValue "id|0" below names the same hero and slot
                // for the client to read.
                hero.VolunteerTypes[0] = MBObjectManager.Instance.GetObject<CharacterObject>(targetCharId)!;
                BroadcastSettlement(village);
                StartRemoteObservation("VillageVolunteer_HostToClient", new TestCommandPacket
                {
                    TestId = "VillageVolunteer_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = village.StringId,
                    Key = "volunteer_type",
                    AuxValue = volKey + "|0",
                    ExpectedString = targetCharId,
                    TimeoutSeconds = 15f
                }, "set village volunteer " + volKey + "|0=" + targetCharId);
            });

            // Client mutates village item, host observes
            _steps.Enqueue(() =>
            {
                // Here the direction is reversed: the client mutates and the host observes.
                var village = GetVillage();
                if (village == null) { RecordSkip("VillageItem_ClientToHost", "no village found in save"); RunNextStep(); return; }

                const string testId = "VillageItem_ClientToHost";
                // Both packets share one TestId. The mutate packet carries MutateAndPush so the
                // client writes 888 and pushes it; the observe packet leaves Mode unset and only
                // has the host wait for 888.
                var mutateReq = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = village.StringId,
                    Key = "item_count",
                    AuxValue = "grain",
                    ExpectedInt = 888,
                    TimeoutSeconds = 10f
                };
                var observeReq = new TestCommandPacket
                {
                    TestId = testId,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = village.StringId,
                    Key = "item_count",
                    AuxValue = "grain",
                    ExpectedInt = 888,
                    TimeoutSeconds = 10f
                };
                // One call sends the client mutation and starts the host-side wait, with the same
                // 10 second timeout on each.
                StartClientMutationHostObservation(testId, mutateReq, observeReq,
                    "client mutates village grain and host waits for sync");
            });
        }

        // ── Town ───────────────────────────────────────────────────────────

        private void QueueTownTests()
        {
            // Fractional values such as 91.5 and 73.25 check that float fields survive the trip
            // without being rounded to integers.
            QueueHostSettlementBroadcastFloat("TownSecurity_HostToClient", "town_security", 91.5f);
            QueueHostSettlementBroadcastFloat("TownLoyalty_HostToClient", "town_loyalty", 73.25f);
            QueueHostSettlementBroadcastFloat("TownProsperity_HostToClient", "town_prosperity", 5432f);
            QueueHostSettlementBroadcastInt("TownGold_HostToClient", "town_gold", 76543);
            QueueHostSettlementBroadcastFloat("TownFood_HostToClient", "town_food", 321.5f);
            QueueHostSettlementBroadcastFloat("TownMilitia_HostToClient", "town_militia", 222f);

            _steps.Enqueue(() =>
            {
                var town = GetTown();
                if (town == null) { RecordSkip("TownMarketItem_HostToClient", "no town found in save"); RunNextStep(); return; }

                var grain = MBObjectManager.Instance.GetObject<ItemObject>("grain");
                if (grain == null) { RecordSkip("TownMarketItem_HostToClient", "item 'grain' not found"); RunNextStep(); return; }
                // This uses the same absolute-count trick as the village, targeting 444 grain in
                // the town's roster.
                town.ItemRoster.AddToCounts(grain, 444 - town.ItemRoster.GetItemNumber(grain));
                BroadcastSettlement(town);
                StartRemoteObservation("TownMarketItem_HostToClient", new TestCommandPacket
                {
                    TestId = "TownMarketItem_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = town.StringId,
                    Key = "item_count",
                    AuxValue = "grain",
                    ExpectedInt = 444,
                    TimeoutSeconds = 15f
                }, $"set town grain={444} in {town.Name}");
            });

            // The garrison test is a named method queued as its own step.
            _steps.Enqueue(RunTownGarrisonTest);

            _steps.Enqueue(() =>
            {
                var town = GetTown();
                if (town == null) { RecordSkip("TownVolunteer_HostToClient", "no town found in save"); RunNextStep(); return; }

                // The town volunteer test repeats the village one against the town's notables.
                if (!TryGetVolunteerMutation(town, out var volKey, out var targetCharId))
                {
                    RecordSkip("TownVolunteer_HostToClient", "no notable volunteer slot available");
                    RunNextStep();
                    return;
                }
                var hero = Hero.FindFirst(h => h.StringId == volKey);
                if (hero?.VolunteerTypes == null) { RecordSkip("TownVolunteer_HostToClient", "notable volunteer array missing"); RunNextStep(); return; }
                // The town volunteer is written into the same slot 0 as in the village test.
                hero.VolunteerTypes[0] = MBObjectManager.Instance.GetObject<CharacterObject>(targetCharId)!;
                BroadcastSettlement(town);
                StartRemoteObservation("TownVolunteer_HostToClient", new TestCommandPacket
                {
                    TestId = "TownVolunteer_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = town.StringId,
                    Key = "volunteer_type",
                    AuxValue = volKey + "|0",
                    ExpectedString = targetCharId,
                    TimeoutSeconds = 15f
                }, "set town volunteer " + volKey + "|0=" + targetCharId);
            });

            // Client mutates town gold, host observes
            _steps.Enqueue(() =>
            {
                var town = GetTown();
                if (town == null) { RecordSkip("TownGold_ClientToHost", "no town found in save"); RunNextStep(); return; }

                const string testId = "TownGold_ClientToHost";
                // Client-to-host gold check: the client sets 65432 and the host waits up to 10
                // seconds to see it.
                var mutateReq = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = town.StringId,
                    Key = "town_gold",
                    ExpectedInt = 65432,
                    TimeoutSeconds = 10f
                };
                var observeReq = new TestCommandPacket
                {
                    TestId = testId,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = town.StringId,
                    Key = "town_gold",
                    ExpectedInt = 65432,
                    TimeoutSeconds = 10f
                };
                StartClientMutationHostObservation(testId, mutateReq, observeReq,
                    "client mutates town gold and host waits for sync");
            });
        }

        /// <summary>
        /// A castle carries the same town fields; the host sets them on the first castle and the
        /// client must report the same values.
        /// </summary>
        private void QueueCastleTests()
        {
            // Castles are mutated through the same field keys as towns, with different values.
            QueueCastleBroadcastFloat("CastleSecurity_HostToClient", "town_security", 64.5f);
            QueueCastleBroadcastFloat("CastleLoyalty_HostToClient", "town_loyalty", 58.25f);
            QueueCastleBroadcastFloat("CastleFood_HostToClient", "town_food", 123.5f);
            QueueCastleBroadcastFloat("CastleMilitia_HostToClient", "town_militia", 111f);
        }

        /// <summary>
        /// This uses the first castle GetCastle returns. The observation passes within ±0.01 of the
        /// value, and the log message shows up to three decimals.
        /// </summary>
        private void QueueCastleBroadcastFloat(string testId, string key, float value)
        {
            _steps.Enqueue(() =>
            {
                var castle = GetCastle();
                if (castle == null) { RecordSkip(testId, "no castle found in save"); RunNextStep(); return; }

                // The float mutation is applied on the host, then the castle is broadcast before
                // the client is asked to observe.
                ApplyFloatMutation(castle, key, value);
                BroadcastSettlement(castle);
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = castle.StringId,
                    Key = key,
                    ExpectedFloat = value,
                    Tolerance = 0.01f,
                    TimeoutSeconds = 15f
                }, $"set {key}={value:0.###} in {castle.Name}");
            });
        }

        /// <summary>
        /// The target village is looked up by a fixed string id. The step is skipped if that id is
        /// absent or there is no main hero.
        /// </summary>
        private void QueueSettlementOwnerTest()
        {
            _steps.Enqueue(() =>
            {
                var village = Settlement.All.FirstOrDefault(item => item.StringId == "village_EN_Borough_poors");
                if (village == null) { RecordSkip("SettlementOwner_HostToClient", "Poros not found in Settlement.All"); RunNextStep(); return; }

                var main = Hero.MainHero;
                if (main == null) { RecordSkip("SettlementOwner_HostToClient", "MainHero is null"); RunNextStep(); return; }

                // Ownership changes through the game's normal action, and no BroadcastSettlement
                // call follows before the observation starts.
                ChangeOwnerOfSettlementAction.ApplyByDefault(main, village);
                // The expected clan id comes from this helper rather than from the host hero's own
                // clan.
                var expectedOwnerClanId = ExpectedPeerOwnerClanIdForLocalPlayer();
                StartRemoteObservation("SettlementOwner_HostToClient", new TestCommandPacket
                {
                    TestId = "SettlementOwner_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = village.StringId,
                    Key = "owner_clan_id",
                    ExpectedString = expectedOwnerClanId,
                    TimeoutSeconds = 12f
                }, string.Format("gave {0} ownership of {1}; expecting peer owner clan {2}", main.Name, village.Name, expectedOwnerClanId));
            });
        }

        // ── Kingdom ────────────────────────────────────────────────────────

        private void QueueKingdomWarPeaceSmoke()
        {
            _steps.Enqueue(() =>
            {
                // A pair of non-eliminated kingdoms is resolved into the attacker and defender
                // factions.
                var pair = GetKingdomPair();
                if (pair == null || !TryResolveKingdomPair(pair, out var a, out var d))
                {
                    RecordSkip("WorldState_KingdomWar_HostToClient", "no non-eliminated kingdom pair found");
                    RunNextStep();
                    return;
                }

                // War is declared only when the pair is not already at war, so repeated runs still
                // expect 1.
                if (!FactionManager.IsAtWarAgainstFaction(a, d))
                    FactionManager.DeclareWar(a, d);

                // A full kingdom sync is pushed before observing. The client is then asked for the
                // pair's war state under its composed key.
                KingdomSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation("WorldState_KingdomWar_HostToClient", new TestCommandPacket
                {
                    TestId = "WorldState_KingdomWar_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Kingdom,
                    TargetId = pair.ComposeKey,
                    Key = "faction_at_war",
                    ExpectedInt = 1,
                    TimeoutSeconds = 12f
                }, "declared war " + a.StringId + "<->" + d.StringId);
            });

            _steps.Enqueue(() =>
            {
                // The pair is resolved again rather than carried over from the war step.
                var pair = GetKingdomPair();
                if (pair == null || !TryResolveKingdomPair(pair, out var a, out var d))
                {
                    RecordSkip("WorldState_KingdomPeace_HostToClient", "no kingdom pair from war step");
                    RunNextStep();
                    return;
                }

                // Peace is tried first through the forwarded-peace path. MakePeaceAction.Apply
                // runs only if the pair was at war, that path returned false, and they are still
                // at war afterwards.
                if (FactionManager.IsAtWarAgainstFaction(a, d) &&
                    !KingdomSyncBehavior.TryApplyForwardedPeaceAction(
                        a, d, 0, 0, MakePeaceAction.MakePeaceDetail.Default, "e2e-world-state-smoke") &&
                    FactionManager.IsAtWarAgainstFaction(a, d))
                {
                    MakePeaceAction.Apply(a, d);
                }

                // The same full sync and composed key are used as in the war step, now expecting
                // 0.
                KingdomSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation("WorldState_KingdomPeace_HostToClient", new TestCommandPacket
                {
                    TestId = "WorldState_KingdomPeace_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Kingdom,
                    TargetId = pair.ComposeKey,
                    Key = "faction_at_war",
                    ExpectedInt = 0,
                    TimeoutSeconds = 12f
                }, "made peace " + a.StringId + "<->" + d.StringId);
            });
        }

        private void QueueClanInfluenceSmoke()
        {
            _steps.Enqueue(() =>
            {
                // The first AI clan found is the target. The step is skipped when there is none.
                var clan = GetAiClan();
                if (clan == null)
                {
                    RecordSkip("WorldState_AiClanInfluence_HostToClient", "no AI clan found");
                    RunNextStep();
                    return;
                }

                // Applying the difference sets influence to 876.5. For example, a clan at 100 gets
                // +776.5. The client must match within 0.05.
                ChangeClanInfluenceAction.Apply(clan, 876.5f - clan.Influence);
                KingdomSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation("WorldState_AiClanInfluence_HostToClient", new TestCommandPacket
                {
                    TestId = "WorldState_AiClanInfluence_HostToClient",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Clan,
                    TargetId = clan.StringId,
                    Key = "clan_influence",
                    ExpectedFloat = 876.5f,
                    Tolerance = 0.05f,
                    TimeoutSeconds = 12f
                }, string.Format("set clan influence {0}={1:0.###}", clan.StringId, 876.5f));
            });
        }

        // ── AI Strategic Scenarios ────────────────────────────────────────

        private void QueueAiTests()
        {
            // This queues a single host-side step that compares AI troop totals.
            _steps.Enqueue(RunAiTroopTotalTest);
        }

        private void QueueScenarioAiSyncSmoke()
        {
            // This is the scenario variant of the AI troop-total check.
            _steps.Enqueue(RunScenarioAiTroopTotalTest);
        }

        // ── Simulated Bandit Battle ────────────────────────────────────────

        private void QueueSimulatedBanditBattleSmoke(string prefix = "SimBattle")
        {
            // The battle step is followed by a 5 second clean-map check, so the next suite starts
            // from the campaign map.
            _steps.Enqueue(new BanditBattleCleanupStep { BaseTestId = prefix, Behavior = this }.Execute);

            QueueCleanMapStateForE2E(prefix + "_PostBattleCleanMap", 5f);
        }

        /// <summary>
        /// The result and detail are discarded, so callers get no signal when the map state is not
        /// clean.
        /// </summary>
        private static void ReturnToMapStateForE2E(string reason)
        {
            TryReturnToCleanMapStateForE2E(reason, out _);
        }

        /// <summary>
        /// Pops at most six states until MapState is active, then clears any encounter menu. The
        /// detail describes the resulting state, and the return value says whether it counts as
        /// clean. Fails with "manager=null" when no game is running.
        /// </summary>
        private static bool TryReturnToCleanMapStateForE2E(string reason, out string detail)
        {
            var gsm = Game.Current?.GameStateManager;
            if (gsm == null)
            {
                detail = "manager=null";
                return false;
            }

            // The cap of six ends the loop even if popping never reaches a MapState.
            for (int i = 0; i < 6 && gsm.ActiveState is not MapState; i++)
            {
                // The state name is captured before popping, so the log names the state that was
                // removed.
                var poppedType = gsm.ActiveState?.GetType().Name ?? "null";
                try
                {
                    gsm.PopState();
                    DiagnosticLog2.Background($"[BT TEST] {reason}: popped state {poppedType} while returning to MapState");
                }
                catch (Exception ex)
                {
                    // A failed pop stops the loop but not the method, so the encounter menu is
                    // still cleared below.
                    DiagnosticLog2.Background($"[BT TEST] {reason}: failed to pop state {poppedType}: {ex.GetBaseException().Message}");
                    break;
                }
            }

            // This runs whether the loop reached MapState, hit the cap or broke on an error.
            ClearEncounterMenuForE2E(reason);
            detail = DescribeCleanMapStateForE2E();
            return IsCleanMapStateForE2E();
        }
    }
}
