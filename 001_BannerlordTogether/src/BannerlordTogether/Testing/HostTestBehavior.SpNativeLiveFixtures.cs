/*
 * Builds test fixtures and queues test steps for co-op battle tests that run on a host and a
 * client. It has a fixed enemy troop table that can top up a map party's roster, and helpers that
 * add steps to the shared _steps queue. A step is either a closure or a bound method of a small
 * step object that holds a back-reference to this host. Host-side checks go through
 * QueueHostLocal, QueueHostMutation or QueueHostObservation. Client-side checks go through
 * QueueRemoteObservation with a packet that carries its own TestId and Mode. In every builder, the
 * order of the Queue calls is the order in which its steps are enqueued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Minimum-count table for a mixed field enemy: each entry pairs a troop id string with the
        /// least number of that troop the enemy roster must hold. The array is built new on each
        /// call, so a caller that changes it affects only its own copy. The 20 minimums add up to
        /// 968, so an empty roster would grow by exactly 968 men.
        /// </summary>
        private static (string TroopId, int MinimumCount)[] GetSpNativeLiveMixedFieldEnemyTroops()
        {
            return new[]
            {
                ("battanian_fian_champion", 140),
                ("battanian_fian", 80),
                ("battanian_hero", 35),
                ("battanian_oathsworn", 75),
                ("battanian_wildling", 45),
                ("imperial_legionary", 65),
                ("imperial_veteran_infantryman", 35),
                ("vlandian_voulgier", 25),
                ("vlandian_banner_knight", 35),
                ("imperial_elite_cataphract", 24),
                ("vlandian_sharpshooter", 90),
                ("western_crossbow_t5", 50),
                ("aserai_master_archer", 40),
                ("sturgian_veteran_warrior", 55),
                ("khuzait_darkhan", 45),
                ("aserai_vanguard_faris", 40),
                ("sturgian_hardened_brigand", 25),
                ("khuzait_heavy_horse_archer", 35),
                ("aserai_mameluke_heavy_cavalry", 20),
                ("khuzait_khans_guard", 9)
            };
        }

        /// <summary>
        /// Tops up the enemy roster so that each troop in the table is present at least its minimum
        /// count. It only adds troops and never lowers a count. before and after give TotalManCount
        /// around the change, and error stays empty on success. It returns false without touching
        /// the roster when the party is inactive or has no roster. It also returns false midway if
        /// a troop id does not resolve, and any troops added for earlier table entries stay in the
        /// roster.
        /// </summary>
        private static bool TryApplySpNativeLiveFieldBattleEnemyTroopFixture(
            MobileParty enemy,
            string repairReason,
            out int before,
            out int after,
            out string error)
        {
            // The null-conditional makes a missing roster report 0 instead of throwing. after
            // starts equal to before, so every failure path reports no change in size.
            before = enemy.MemberRoster?.TotalManCount ?? 0;
            after = before;
            error = "";
            // This guard must come before the loop, because the loop dereferences MemberRoster
            // without a null check.
            if (enemy.MemberRoster == null || !enemy.IsActive)
            {
                error = "selected enemy party is not active or has no member roster";
                return false;
            }

            foreach (var requirement in GetSpNativeLiveMixedFieldEnemyTroops())
            {
                // Resolves the troop by its string id through the game's object manager; null
                // means no CharacterObject is registered under that id.
                var troop = MBObjectManager.Instance.GetObject<CharacterObject>(requirement.TroopId);
                if (troop == null)
                {
                    // This early return skips RemoveZeroCounts and the cache repair, even if
                    // earlier entries have already changed the roster.
                    error = "enemy fixture troop not found: " + requirement.TroopId;
                    return false;
                }

                var current = enemy.MemberRoster.GetTroopCount(troop);
                // Adds only the shortfall. For example, 100 battanian_fian_champion against a
                // minimum of 140 adds 40. A roster that already holds 200 is left at 200.
                if (current < requirement.MinimumCount)
                    enemy.MemberRoster.AddToCounts(troop, requirement.MinimumCount - current);
            }

            // Drops any roster entries whose count is zero, so the cache repair and the final
            // total see only real troops.
            enemy.MemberRoster.RemoveZeroCounts();
            // The caller's repairReason is passed through to the repair. after is read only once
            // the repair has run, so it reflects the repaired roster.
            BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(enemy, repairReason);
            after = enemy.MemberRoster.TotalManCount;
            return true;
        }

        /// <summary>
        /// Builds the step object now and enqueues its RunAiArmyAttach method, which runs when the
        /// queue reaches it. aiArmyPartyTargetHealthy becomes MinimumMemberCount and defaults to 3.
        /// </summary>
        private void QueueSpNativeLiveAttachAiArmyToPlayerSide(
            string prefix,
            int aiArmyPartyTargetHealthy = 3)
        {
            var step = new AiArmyAttachFixture
            {
                Prefix = prefix,
                Host = this,
                MinimumMemberCount = aiArmyPartyTargetHealthy
            };
            _steps.Enqueue(step.RunAiArmyAttach);
        }

        /// <summary>
        /// Enqueues RunAiArmyCleanup on a fresh AiArmyCleanup bound to this host and the given
        /// prefix.
        /// </summary>
        private void QueueSpNativeLiveAiArmyCleanup(string prefix)
        {
            var step = new AiArmyCleanup
            {
                Prefix = prefix,
                Host = this
            };
            _steps.Enqueue(step.RunAiArmyCleanup);
        }

        /// <summary>
        /// For each troop in input order, enqueues a "set count" mutation followed by a count
        /// check, so each check directly follows its own set step. remote sends both to the client;
        /// otherwise both run on the host. Negative counts are clamped to 0. For example, prefix
        /// "X", sideLabel "Host", troop "imperial_legionary" and count 5 give ids
        /// "X_Host_imperial_legionary_Fixture" and "..._Fixture_Count", both expecting 5.
        /// </summary>
        private void QueueSpNativeLiveSpecificTroopFixture(string prefix, string sideLabel,
            IEnumerable<(string TroopId, int Count)> troops, bool remote)
        {
            foreach (var item in troops)
            {
                // The id embeds prefix, side and troop id, so two calls with different sideLabel
                // values do not reuse an id for the same troop.
                var id = prefix + "_" + sideLabel + "_" + item.TroopId + "_Fixture";
                var packet = new TestCommandPacket
                {
                    TestId = id,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "set_local_main_party_troop_count",
                    AuxValue = item.TroopId,
                    ExpectedInt = Math.Max(0, item.Count),
                    ExpectedString = "ready",
                    TimeoutSeconds = 10
                };
                // Client mutations travel as a MutateAndPush packet through
                // QueueRemoteObservation; the host path uses QueueHostMutation with the same
                // packet.
                if (remote)
                    QueueRemoteObservation(id, packet,
                        "setting live-like client troop fixture " + item.TroopId);
                else
                    QueueHostMutation(id, packet,
                        "setting live-like host troop fixture " + item.TroopId);

                // The check expects the same clamped count that the mutation just set. Its Observe
                // mode means it only reads state.
                var countId = id + "_Count";
                var countPacket = new TestCommandPacket
                {
                    TestId = countId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_main_party_troop_count_by_id",
                    AuxValue = item.TroopId,
                    ExpectedInt = Math.Max(0, item.Count),
                    TimeoutSeconds = 10
                };
                // Only the client check is retried, with 3 passed to the retry helper; the host
                // check is queued once.
                if (remote)
                    QueueRemoteObservationWithRetry(
                        countId,
                        countPacket,
                        "checking live-like client troop count " + item.TroopId,
                        3);
                else
                    QueueHostObservation(countId, countPacket);
            }
        }

        /// <summary>
        /// Resets and rebuilds named companions on both sides in a fixed order. First, both host
        /// and both client names are removed. Then up to hostCompanions or clientCompanions names
        /// are ensured. Then each side must report at least the requested companion count, and each
        /// ensured name must appear exactly once. Because the removal happens first, an earlier
        /// run's companion of the same name cannot make the name count 2. Example: hostCompanions 1
        /// removes both host names, ensures only the first, and checks count ≥ 1 plus a name count
        /// of 1 for that first name.
        /// </summary>
        private void QueueSpNativeLiveCompanionFixture(string prefix, int hostCompanions,
            int clientCompanions)
        {
            // The index order in these arrays decides which names are used for a given count: a
            // count of 1 always means the first name.
            var hostNames = new[] { SpNativeLiveHostCompanion1Name, SpNativeLiveHostCompanion2Name };
            var clientNames = new[] { SpNativeLiveClientCompanion1Name, SpNativeLiveClientCompanion2Name };
            for (var i = 0; i < hostNames.Length; i++)
            {
                // Unlike the client packets below, these host packets set neither TestId nor Mode;
                // the id is passed to QueueHostMutation as an argument instead.
                QueueHostMutation(prefix + "_HostRemoveCompanion" + (i + 1),
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "remove_local_player_clan_companion_named",
                        AuxValue = hostNames[i],
                        ExpectedString = "removed",
                        TimeoutSeconds = 10
                    },
                    "removing deterministic host SP-native companion fixture");
            }
            // Client removals run after all host removals, and each carries its id in both the
            // argument and the packet's TestId.
            for (var i = 0; i < clientNames.Length; i++)
            {
                QueueRemoteObservation(prefix + "_ClientRemoveCompanion" + (i + 1),
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientRemoveCompanion" + (i + 1),
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "remove_local_player_clan_companion_named",
                        AuxValue = clientNames[i],
                        ExpectedString = "removed",
                        TimeoutSeconds = 10
                    },
                    "removing deterministic client SP-native companion fixture");
            }

            // Math.Min caps creation at the two available names. A count of 0 or below queues no
            // ensure steps.
            for (var i = 0; i < Math.Min(hostCompanions, hostNames.Length); i++)
            {
                QueueHostMutation(prefix + "_HostEnsureCompanion" + (i + 1),
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "ensure_local_player_clan_companion_named",
                        AuxValue = hostNames[i],
                        ExpectedString = "ready",
                        TimeoutSeconds = 10
                    },
                    "creating deterministic host SP-native companion fixture");
            }
            for (var i = 0; i < Math.Min(clientCompanions, clientNames.Length); i++)
            {
                QueueRemoteObservation(prefix + "_ClientEnsureCompanion" + (i + 1),
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientEnsureCompanion" + (i + 1),
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "ensure_local_player_clan_companion_named",
                        AuxValue = clientNames[i],
                        ExpectedString = "ready",
                        TimeoutSeconds = 10
                    },
                    "creating deterministic client SP-native companion fixture");
            }

            // The minimum-count checks use the raw counts passed in, not the capped values used by
            // the ensure loops.
            QueueHostLocal(prefix + "_HostCompanionCount", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = hostCompanions,
                TimeoutSeconds = 10
            });
            QueueRemoteObservation(prefix + "_ClientCompanionCount", new TestCommandPacket
            {
                TestId = prefix + "_ClientCompanionCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_count_at_least",
                ExpectedInt = clientCompanions,
                TimeoutSeconds = 10
            }, "checking deterministic client companion fixture minimum");

            // Name checks cover only the names that were ensured, each expecting exactly 1
            // companion with that name.
            for (var i = 0; i < Math.Min(hostCompanions, hostNames.Length); i++)
            {
                QueueHostLocal(prefix + "_HostCompanionNameCount" + (i + 1),
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_companion_name_count",
                        AuxValue = hostNames[i],
                        ExpectedInt = 1,
                        TimeoutSeconds = 10
                    });
            }
            for (var i = 0; i < Math.Min(clientCompanions, clientNames.Length); i++)
            {
                QueueRemoteObservation(prefix + "_ClientCompanionNameCount" + (i + 1),
                    new TestCommandPacket
                    {
                        TestId = prefix + "_ClientCompanionNameCount" + (i + 1),
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_companion_name_count",
                        AuxValue = clientNames[i],
                        ExpectedInt = 1,
                        TimeoutSeconds = 10
                    }, "checking deterministic client companion fixture name");
            }
        }

        /// <summary>
        /// Enqueues RunHostEncounter on a new EncounterSetupStep. inflateEnemyBeforeEncounter
        /// becomes PreEncounterRosterEnabled and is off by default.
        /// </summary>
        private void QueueSpNativeLiveEncounterSetup(string prefix,
            bool inflateEnemyBeforeEncounter = false)
        {
            var step = new EncounterSetupStep
            {
                Prefix = prefix,
                Host = this,
                PreEncounterRosterEnabled = inflateEnemyBeforeEncounter
            };
            _steps.Enqueue(step.RunHostEncounter);
        }

        /// <summary>
        /// Enqueues the client-side pre-encounter merge step, bound to this host and the prefix.
        /// </summary>
        private void QueueSpNativeLiveClientPreEncounterMerge(string prefix)
        {
            var step = new ClientPreEncounterMerge
            {
                Host = this,
                Prefix = prefix
            };
            _steps.Enqueue(step.RunClientPreEncounterMerge);
        }

        /// <summary>
        /// Enqueues a step that starts the attack through its RunAttackViaMenu method.
        /// </summary>
        private void QueueSpNativeLiveInvokeAttack(string prefix)
        {
            var step = new AttackMenuInvoke
            {
                Prefix = prefix,
                Host = this
            };
            _steps.Enqueue(step.RunAttackViaMenu);
        }

        /// <summary>
        /// Only reason is stored on the step, as its ScreenshotLabel; testId is not set on the
        /// ScreenshotLog.
        /// </summary>
        private void QueueScreenshotMarker(string testId, string reason)
        {
            var step = new ScreenshotLog
            {
                Host = this,
                ScreenshotLabel = reason
            };
            _steps.Enqueue(step.RunScreenshotLog);
        }

        private void BuildHideoutClientClearSmokeSuite()
        {
            // Client-side hideout clear: seed a hideout fixture on the host, require the
            // client to mirror its defenders, then have the client deactivate it locally
            // and require the host to observe the deactivation.
            QueueHostLocal("HideoutClientClear_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10
            });

            // Queued after the ghost-party check, so the hideout steps come after that check in
            // the queue.
            QueueHideoutClientClearSmoke();
        }

        /// <summary>
        /// Enqueues three closures that share _hideoutClientClearSettlementId. Step 1 writes it,
        /// and steps 2 and 3 read it only when they run, not when they are enqueued, so they see
        /// the value step 1 stored. If step 1 cannot prepare a fixture, it records a skip. Steps 2
        /// and 3 then find the field empty and skip as well, instead of sending packets with no
        /// target.
        /// </summary>
        private void QueueHideoutClientClearSmoke()
        {
            // 1. Host seeds a hideout fixture.
            _steps.Enqueue(() =>
            {
                const string fixtureId = "HideoutClientClear_FixtureActiveOnHost";
                // Every path in these closures must advance the queue. The skip path calls
                // RunNextStep itself because no check is started that would do it.
                if (!TryPrepareHideoutClientClearFixture(out var settlementId, out var skipReason))
                {
                    RecordSkip(fixtureId, skipReason);
                    RunNextStep();
                    return;
                }

                // Stored before the host check runs, so the later steps have the id even if this
                // check fails.
                _hideoutClientClearSettlementId = settlementId;
                var hostPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlementId,
                    Key = "hideout_defender_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10
                };
                // Runs the check directly inside this step with the fixed fixture id, rather than
                // queueing another step.
                RunHostLocal(fixtureId, hostPacket, "host-fixture");
            });

            // 2. Client mirror must report hideout defenders before the deactivation attempt.
            _steps.Enqueue(() =>
            {
                // Read at run time, so this reflects whether step 1 actually stored an id.
                if (string.IsNullOrEmpty(_hideoutClientClearSettlementId))
                {
                    RecordSkip("HideoutClientClear_FixtureMirroredToClient",
                        "hideout fixture was not created");
                    RunNextStep();
                    return;
                }

                const string observeId =
                    "HideoutClientClear_FixtureMirroredToClient";
                // The client is given 45 seconds, much longer than the host's 10, to report at
                // least one defender at the same settlement.
                var clientPacket = new TestCommandPacket
                {
                    TestId = observeId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = _hideoutClientClearSettlementId,
                    Key = "hideout_defender_count_at_least",
                    ExpectedInt = 1,
                    TimeoutSeconds = 45
                };
                StartRemoteObservation(
                    observeId,
                    clientPacket,
                    "waiting for client hideout defenders at " +
                    _hideoutClientClearSettlementId);
            });

            // 3. Client deactivates its mirrored hideout locally; host waits for the
            // deactivation to sync.
            _steps.Enqueue(() =>
            {
                if (string.IsNullOrEmpty(_hideoutClientClearSettlementId))
                {
                    RecordSkip("HideoutClientClear_ClientLocalDeactivate_HostSync",
                        "hideout fixture was not created");
                    RunNextStep();
                    return;
                }

                // The client mutation and the host observation share this one id.
                const string hostId =
                    "HideoutClientClear_ClientLocalDeactivate_HostSync";
                // The client packet targets the Campaign kind with the settlement id in TargetId;
                // the host packet watches the Settlement kind for the same id. The client side has
                // 15 seconds and the host side 20.
                var clientPacket = new TestCommandPacket
                {
                    TestId = hostId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _hideoutClientClearSettlementId,
                    Key = "request_local_hideout_deactivate_for_test",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                var hostPacket = new TestCommandPacket
                {
                    TestId = hostId,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = _hideoutClientClearSettlementId,
                    Key = "hideout_deactivated",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20
                };

                StartClientMutationHostObservation(
                    hostId,
                    clientPacket,
                    hostPacket,
                    "client locally deactivates hideout " +
                    _hideoutClientClearSettlementId +
                    "; host waits for sync");
            });
        }

        /// <summary>
        /// Builds one hideout-entry suite whose extra checks depend on the flags. The fixed
        /// backbone is: ghost-party check, cleanup on both sides, optional companion and troop
        /// fixtures, sync waits, host battle start, scene-active check, screenshot marker,
        /// early-result check, abort, checks that both scenes are inactive, cleanup on both sides,
        /// and post-cleanup checks. The flag-specific assertions are placed around this backbone.
        /// All ids start with the prefix chosen here, so different variants produce distinct ids.
        /// </summary>
        private void BuildHideoutEntrySmokeSuite(
            bool assertMergedTroops,
            bool assertAgentSync = false,
            int hostCompanions = 0,
            int clientCompanions = 0,
            int hostRegularTroops = 0,
            int clientRegularTroops = 0,
            bool assertStageSync = false,
            bool assertResultBridge = false)
        {
            // When several flags are set, the first match wins in this order: result bridge, stage
            // sync, agent sync, merged troops, plain entry. So assertStageSync together with
            // assertAgentSync yields "HideoutStage".
            var prefix = assertResultBridge
                ? "HideoutResult"
                : assertStageSync
                    ? "HideoutStage"
                    : assertAgentSync
                        ? "HideoutAgentSync"
                        : assertMergedTroops ? "HideoutTroopSelect" : "HideoutEntry";
            // Any positive companion or troop count turns on the live-like fixtures and the
            // loaded-composition checks below.
            var hasLiveLikeFixture = hostCompanions > 0 ||
                                      clientCompanions > 0 ||
                                      hostRegularTroops > 0 ||
                                      clientRegularTroops > 0;
            if (hasLiveLikeFixture)
            {
                // Example: hostCompanions 2, clientCompanions 1, hostRegularTroops 3 and
                // clientRegularTroops 0 turn "HideoutStage" into "HideoutStage_H2C1T3_0".
                prefix += string.Format(
                    "_H{0}C{1}T{2}_{3}",
                    hostCompanions, clientCompanions, hostRegularTroops, clientRegularTroops);
            }
            // Expected heroes per side are 1 plus companions plus regular troops, and expected
            // suppressed spawns are 1 plus companions, with negative inputs clamped to 0. Using
            // the example above, the host gives heroes 6 and suppressed 3, so "6|3"; the client
            // gives 2 and 2, so "2|2".
            var hostExpectedHeroes = 1 + Math.Max(0, hostCompanions) + Math.Max(0, hostRegularTroops);
            var clientExpectedHeroes = 1 + Math.Max(0, clientCompanions) + Math.Max(0, clientRegularTroops);
            var hostExpectedSpawnSuppressed = 1 + Math.Max(0, hostCompanions);
            var clientExpectedSpawnSuppressed = 1 + Math.Max(0, clientCompanions);
            // InvariantCulture keeps these numbers as plain digits whatever the machine's culture
            // is, so the strings compare reliably.
            var expectedComposition = hostExpectedHeroes.ToString(CultureInfo.InvariantCulture) +
                                      "|" + hostExpectedSpawnSuppressed.ToString(CultureInfo.InvariantCulture);
            var expectedAttackerComposition = clientExpectedHeroes.ToString(CultureInfo.InvariantCulture) +
                                              "|" + clientExpectedSpawnSuppressed.ToString(CultureInfo.InvariantCulture);
            var ghostPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10
            };
            QueueHostLocal(prefix + "_GhostParty_Exists", ghostPacket);

            // hostId and hostCleanupPacket are reassigned later for the closing cleanup.
            var hostId = prefix + "_HostCleanupStart";
            // Both cleanups expect an empty result string.
            var hostCleanupPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10
            };
            QueueHostMutation(hostId, hostCleanupPacket,
                "cleaning host player encounter before hideout entry fixture");

            var clientCleanupId = prefix + "_ClientCleanupStart";
            var clientCleanupPacket = new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupStart",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10
            };
            QueueRemoteObservation(clientCleanupId, clientCleanupPacket,
                "cleaning client player encounter before hideout entry fixture");

            // The fixtures and the 3-second roster wait come before the general sync wait, so
            // fixture changes have time to sync before the battle starts.
            if (hasLiveLikeFixture)
            {
                QueueSpNativeLiveCompanionFixture(prefix, hostCompanions, clientCompanions);
                // The regular-troop fixture is queued right after the companion fixture.
                QueueSpNativeLiveRegularTroopFixture(prefix, hostRegularTroops, clientRegularTroops);
                QueueDelayPass(prefix + "_RosterSyncWait", 3.0f);
            }

            QueueDelayPass(prefix + "_SyncWait", 3.0f);
            // Adds a further 6-second window only when the client has companions or regular
            // troops, giving the client extra time before the host starts the battle.
            if (clientCompanions > 0 || clientRegularTroops > 0)
            {
                QueueDelayPass(prefix + "_PreAttackClientLoadTimingWindow", 6.0f);
            }
            QueueHideoutEntryHostStartLiveBattle(prefix);
            // The scene-active check allows 90 seconds, the longest timeout in this suite.
            var hostScenePacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 90
            };
            var hostSceneId = prefix + "_HostSceneActive";
            QueueHostObservation(hostSceneId, hostScenePacket);

            // Only the merged-troops variant needs the host to see the client's hero in the
            // battle.
            if (assertMergedTroops)
            {
                var clientHeroId = prefix + "_HostMergedClientHeroPresent";
                var clientHeroPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_client_hero_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 60
                };
                QueueHostObservation(clientHeroId, clientHeroPacket);
            }

            if (hasLiveLikeFixture)
            {
                var loadedCompositionId = prefix + "_HostLoadedComposition";
                // The host composition string goes in ExpectedString and the client-derived one in
                // AuxValue, for example "6|3" and "2|2".
                var loadedCompositionPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_host_spawn_composition",
                    ExpectedInt = 1,
                    ExpectedString = expectedComposition,
                    AuxValue = expectedAttackerComposition,
                    TimeoutSeconds = 60
                };
                QueueHostObservation(loadedCompositionId, loadedCompositionPacket);
            }

            if (assertResultBridge)
            {
                // Host forces a synthetic SP-native hideout win and deactivation, then waits
                // for the result round trip to reach the client.
                var hostFireId = prefix + "_HostFireSpNativeWinDeactivate";
                var hostFirePacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_hideout_force_win_deactivate",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10
                };
                QueueHostMutation(hostFireId, hostFirePacket,
                    "host fires synthetic SP-native hideout win deactivation");

                // A fixed 4-second delay for the result to reach the client before later checks.
                QueueDelayPass(prefix + "_HideoutResultRoundtripWait", 4.0f);
            }

            if (assertStageSync)
            {
                // Host broadcasts the hideout stage sequence for the client to apply.
                var hostBroadcastId = prefix + "_HostBroadcastStageSequence";
                var hostBroadcastPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_hideout_stage_test_broadcast",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10
                };
                // The broadcast request is queued as an observation, not as a mutation, and
                // expects 1.
                QueueHostObservation(hostBroadcastId, hostBroadcastPacket);

                QueueDelayPass(prefix + "_StageSyncRoundtripWait", 4.0f);
            }

            // Give the client time to open the hideout scene before the screenshot marker.
            QueueDelayPass(prefix + "_ClientHideoutOpenWindow", 25.0f);
            // Only the reason is stored on the marker; the 4-second window that follows leaves
            // time for the capture.
            QueueScreenshotMarker(prefix + "_SceneEnteredScreenshotMarker", "hideout-entry-scene-entered");
            QueueDelayPass(prefix + "_SceneEnteredScreenshotWindow", 4.0f);

            // Queued after the screenshot window and before the abort, so no battle result must
            // exist during the scene phase; this check has a 5-second timeout.
            var earlyResultId = prefix + "_NoEarlyResult";
            var earlyResultPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_no_early_result",
                ExpectedInt = 1,
                TimeoutSeconds = 5
            };
            QueueHostObservation(earlyResultId, earlyResultPacket);

            var hostAbortId = prefix + "_HostAbortLiveBattle";
            var hostAbortPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_abort",
                ExpectedInt = 1,
                TimeoutSeconds = 10
            };
            // The abort runs before any scene-inactive check, and those checks expect 0 within 30
            // seconds on each side.
            QueueHostMutation(hostAbortId, hostAbortPacket,
                "aborting SP-native hideout battle after scene-parity proof");

            var hostSceneInactiveId = prefix + "_HostSceneInactiveAfterAbort";
            var hostSceneInactivePacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 30
            };
            QueueHostObservation(hostSceneInactiveId, hostSceneInactivePacket);
            var clientSceneInactiveId = prefix + "_ClientSceneInactiveAfterAbort";
            var clientSceneInactivePacket = new TestCommandPacket
            {
                TestId = prefix + "_ClientSceneInactiveAfterAbort",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 30
            };
            QueueRemoteObservation(clientSceneInactiveId, clientSceneInactivePacket,
                "checking client left SP-native hideout mission before entry cleanup");

            // Reuses the earlier variables for the closing host cleanup, which has the same key
            // and empty expected result as the opening one.
            hostId = prefix + "_HostCleanupEnd";
            hostCleanupPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10
            };
            QueueHostMutation(hostId, hostCleanupPacket,
                "cleaning host player encounter after hideout entry fixture");

            var clientCleanupEndId = prefix + "_ClientCleanupEnd";
            var clientCleanupEndPacket = new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupEnd",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10
            };
            QueueRemoteObservation(clientCleanupEndId, clientCleanupEndPacket,
                "cleaning client player encounter after hideout entry fixture");

            // After cleanup, both sides must still report the scene inactive, with a shorter
            // 10-second timeout.
            var hostSceneAfterCleanupId = prefix + "_HostSceneInactiveAfterCleanup";
            var hostSceneAfterCleanupPacket = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 10
            };
            QueueHostObservation(hostSceneAfterCleanupId, hostSceneAfterCleanupPacket);

            var clientSceneAfterCleanupId = prefix + "_ClientSceneInactiveAfterCleanup";
            var clientSceneAfterCleanupPacket = new TestCommandPacket
            {
                TestId = prefix + "_ClientSceneInactiveAfterCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 10
            };
            QueueRemoteObservation(clientSceneAfterCleanupId, clientSceneAfterCleanupPacket,
                "checking client left SP-native hideout mission after cleanup");

            // This runs after the client has left the scene, so it passes only if the client still
            // reports 1 for this key at that point.
            var clientWasInSceneId = prefix + "_ClientWasInHideoutScene";
            var clientWasInScenePacket = new TestCommandPacket
            {
                TestId = prefix + "_ClientWasInHideoutScene",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_hideout_scene_observed",
                ExpectedInt = 1,
                TimeoutSeconds = 15
            };
            QueueRemoteObservation(clientWasInSceneId, clientWasInScenePacket,
                "confirming client opened the host hideout scene this battle");

            // The two agent-sync branches are mutually exclusive: without fixtures the client must
            // report a clean composition, and with fixtures it must match the expected host and
            // client composition strings.
            if (assertAgentSync && !hasLiveLikeFixture)
            {
                var compositionId = prefix + "_ClientCompositionClean";
                var compositionPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientCompositionClean",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_client_composition_clean",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(compositionId, compositionPacket,
                    "confirming client mirrored the host hideout composition (clean 1:1 binding)");
            }

            if (assertAgentSync && hasLiveLikeFixture)
            {
                var compositionId = prefix + "_ClientCompositionLoaded";
                var compositionPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientCompositionLoaded",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_client_composition_loaded",
                    ExpectedInt = 1,
                    ExpectedString = expectedComposition,
                    AuxValue = expectedAttackerComposition,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(compositionId, compositionPacket,
                    "confirming client mirrored the host hideout LOADED composition (companions + regulars, no divergent double-spawn)");
            }

            // Host and client must each report a stage count of 3; the host gets 5 seconds and the
            // client 15.
            if (assertStageSync)
            {
                var hostStageBroadcastId = prefix + "_HostStageBroadcastCount";
                var hostStageBroadcastPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_stage_count",
                    ExpectedInt = 3,
                    TimeoutSeconds = 5
                };
                QueueHostObservation(hostStageBroadcastId, hostStageBroadcastPacket);

                var clientStageCountId = prefix + "_ClientStageCount";
                var clientStageCountPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientStageCount",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_stage_count",
                    ExpectedInt = 3,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(clientStageCountId, clientStageCountPacket,
                    "client applied all three host-broadcast hideout stage transitions");

                var clientStageKindsId = prefix + "_ClientStageKindsObserved";
                var clientStageKindsPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientStageKindsObserved",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_stage_kinds_observed",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                // Beyond the count, the client must also confirm the stage kinds it observed.
                QueueRemoteObservation(clientStageKindsId, clientStageKindsPacket,
                    "client observed CinematicStart + BossDialogStart + BossDialogEnd in order");

                var clientRegularAssaultId =
                    prefix + "_ClientRegularAssaultCinematicStarted";
                var clientRegularAssaultPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientRegularAssaultCinematicStarted",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_regular_assault_cinematic_started",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(clientRegularAssaultId, clientRegularAssaultPacket,
                    "client started the regular-assault hideout cinematic from host-authored stage sync");

                // A client-side pass or fail flag for its stage lag value, expected to be 1.
                var clientStageLagId = prefix + "_ClientStageLagWithinBudget";
                var clientStageLagPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientStageLagWithinBudget",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_stage_lag_within_budget",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(clientStageLagId, clientStageLagPacket,
                    "client stage lag-compensation seconds fell within Harlow [0,5] clamp");
            }

            // Host checks run first, with 5-second timeouts, then the client is given 15 seconds
            // each for the same two keys.
            if (assertResultBridge)
            {
                var hostWinSettlementIdId = prefix + "_HostWinSettlementIdPresent";
                var hostWinSettlementIdPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_win_settlement_id_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                };
                QueueHostObservation(hostWinSettlementIdId, hostWinSettlementIdPacket);

                var hostDeactivatedId = prefix + "_HostWinSettlementDeactivated";
                var hostDeactivatedPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_win_settlement_deactivated",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5
                };
                QueueHostObservation(hostDeactivatedId, hostDeactivatedPacket);

                var clientWinSettlementIdId = prefix + "_ClientWinSettlementIdPresent";
                var clientWinSettlementIdPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientWinSettlementIdPresent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_win_settlement_id_present",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(clientWinSettlementIdId, clientWinSettlementIdPacket,
                    "client latched the SP-native hideout-win settlement id from the 211 packet");

                var clientDeactivatedId = prefix + "_ClientWinSettlementDeactivated";
                var clientDeactivatedPacket = new TestCommandPacket
                {
                    TestId = prefix + "_ClientWinSettlementDeactivated",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_hideout_win_settlement_deactivated",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15
                };
                QueueRemoteObservation(clientDeactivatedId, clientDeactivatedPacket,
                    "client settlement is fully deactivated (defenders=0, !IsVisible, !IsSpotted)");
            }
        }

        private void BuildHideoutCoopMenuFlowSmokeSuite()
        {
            // Runs the co-op hideout menu flow twice: once through the assault branch and
            // once through the sneak branch with the capture/lose assertions.

            QueueHostLocal("HideoutCoopMenu_GhostParty_Exists", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10
            });

            // The assault scenario is queued before the sneak scenario, and each uses its own
            // prefix so their test ids stay distinct.
            QueueHideoutCoopMenuFlowScenario("HideoutCoopMenuAssault", isAmbush: false);
            QueueHideoutCoopMenuFlowScenario("HideoutCoopMenuSneak", isAmbush: true);
        }
    }
}
