/*
 * Builds the ordered step sequences a host-side test behavior runs to exercise live sieges,
 * covering the merged attacker and defender waits, invoking the attack, deployment, mission
 * results, post-battle screens, the keep mission, retreat, and cleanup and troop fixtures. Each
 * Queue method only appends delegates or helper-queued steps to `_steps`, so the order of the
 * calls is the order the steps run. Scenario state objects carry the test-id prefix and this
 * behavior between the steps they contribute. `TryPrepareHostLiveSiegeEncounterForInvoke` and its
 * two static helpers find the settlement's active siege assault map event and bind the host main
 * party to it on a requested side. They report the outcome through a semicolon-separated detail
 * string.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Enqueues five methods of one `AttackerSiegeStep` instance, so anything an earlier step
        /// stores on it is visible to the later ones. The empty default for `preferredSettlementId`
        /// is passed through unchanged as `SettlementFilter`, and the `engineSeedProfile` argument
        /// becomes the step's `AttackerRole`.
        /// </summary>
        private void QueueMergedSiegeAttackerWaitFixture(string prefix, AttackerRole engineSeedProfile = AttackerRole.DeterministicLethal, string preferredSettlementId = "")
        {
            var step = new AttackerSiegeStep
            {
                Prefix = prefix,
                Host = this,
                SettlementFilter = preferredSettlementId,
                AttackerRole = engineSeedProfile
            };
            // The order is host mirror, then client joins the host camp, then the merge request is
            // accepted, the host sees the merged attacker, and the client is watched while
            // waiting.
            _steps.Enqueue(step.MirrorHostAttackerSiege);
            _steps.Enqueue(step.JoinClientAttackerToHostCamp);
            _steps.Enqueue(step.RequestMergedAttackerAccepted);
            _steps.Enqueue(step.ObserveHostMergedAttackerActive);
            _steps.Enqueue(step.WatchClientMergedAttackerWaiting);
        }

        /// <summary>
        /// Same shape as the attacker fixture, but it uses an `AttackerScenarioState` and queues
        /// four steps. These run the host siege mirror, the client break-in, the host merged
        /// defense, and then the client's merged-defense wait.
        /// </summary>
        private void QueueMergedSiegeDefenderWaitFixture(string prefix, AttackerRole engineSeedProfile = AttackerRole.DeterministicLethal, string preferredSettlementId = "")
        {
            var step = new AttackerScenarioState
            {
                Prefix = prefix,
                Host = this,
                SettlementFilter = preferredSettlementId,
                AttackerRole = engineSeedProfile
            };
            _steps.Enqueue(step.RunHostSiegeMirrorStart);
            _steps.Enqueue(step.RunClientBreakIn);
            _steps.Enqueue(step.RunHostMergedDefense);
            _steps.Enqueue(step.RunClientMergedDefenseWait);
        }

        /// <summary>
        /// Queues a single step whose state object holds only the prefix and this behavior as
        /// `Owner`.
        /// </summary>
        private void QueueHostAttackerSiegeAssaultMapEvent(string prefix)
        {
            var step = new HostAttackerAssaultState
            {
                TestIdPrefix = prefix,
                Owner = this
            };
            _steps.Enqueue(step.RunHostActiveAssault);
        }

        private void QueueHostDefenderSiegeAssaultMapEvent(string prefix)
        {
            var step = new HostDefenderAssaultState
            {
                TestIdPrefix = prefix,
                Owner = this
            };
            _steps.Enqueue(step.RunDefenderActiveAssault);
        }

        /// <summary>
        /// `preArmedClientObservation` defaults to null and is stored as `PendingRemoteCommand`
        /// together with its context message. The expected player side is kept for the one queued
        /// invoke step.
        /// </summary>
        private void QueueSpNativeLiveSiegeInvokeAttack(
            string prefix,
            BattleSideEnum expectedPlayerSide,
            TestCommandPacket? preArmedClientObservation = null,
            string preArmedClientObservationContext = "")
        {
            var step = new SiegeInvokeAttackState
            {
                TestIdPrefix = prefix,
                Owner = this,
                PendingRemoteCommand = preArmedClientObservation,
                ExpectedSide = expectedPlayerSide,
                ObservationMessage = preArmedClientObservationContext
            };
            _steps.Enqueue(step.RunSpNativeAttackInvoke);
        }

        /// <summary>
        /// Returns true when the host's player encounter ends up on the settlement's siege assault
        /// on `expectedPlayerSide`, and `detail` always describes why. The Defender path needs an
        /// active assault and an active attacking party before binding. The Attacker path binds
        /// only when the main party or player battle is not already on the found event. Exceptions
        /// are caught and reported as `prepared=exception` instead of propagating.
        /// </summary>
        private bool TryPrepareHostLiveSiegeEncounterForInvoke(
            Settlement settlement,
            BattleSideEnum expectedPlayerSide,
            out string detail)
        {
            // Cleared first so every return path, including the exception path, leaves a defined
            // string in the out parameter.
            detail = "";
            if (settlement == null)
            {
                detail = "settlement=missing";
                return false;
            }

            var mapEvent = FindHostActiveSiegeAssaultMapEvent(settlement);
            // Falls back to `None` when there is no current encounter, which can never equal
            // `Attacker` or `Defender`.
            var playerSide = PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.None;
            // Shortcut for an encounter that is already bound. If no assault event was found,
            // `mapEvent` is null while `Battle` is non-null, so this branch cannot be taken.
            if (PlayerEncounter.Current != null &&
                PlayerEncounter.Battle != null &&
                PlayerEncounter.Battle == mapEvent &&
                playerSide == expectedPlayerSide)
            {
                detail = $"prepared=already-bound;settlement={settlement.StringId};mapEvent={mapEvent?.StringId ?? "none"};side={playerSide}";
                return true;
            }

            try
            {
                if (expectedPlayerSide == BattleSideEnum.Defender)
                {
                    if (mapEvent == null)
                    {
                        detail = $"prepared=failed;settlement={settlement.StringId};reason=no-active-siege-assault";
                        return false;
                    }

                    // Prefers the leader of the map event's attacker side and falls back to the
                    // leader of the besieger camp.
                    var attacker = mapEvent.AttackerSide?.LeaderParty?.MobileParty
                        ?? settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
                    // An inactive attacker party is treated the same as a missing one.
                    if (attacker == null || !attacker.IsActive)
                    {
                        detail = $"prepared=failed;settlement={settlement.StringId};reason=no-active-attacker";
                        return false;
                    }

                    if (!TryBindHostMainPartyToMapEventWithoutMenu(
                            mapEvent,
                            BattleSideEnum.Defender,
                            out var bindReason))
                    {
                        detail = $"prepared=failed;settlement={settlement.StringId};reason={bindReason}";
                        return false;
                    }
                }
                else
                {
                    // The event is looked up again with the same finder. The `??` keeps the
                    // earlier value if the second lookup comes back empty.
                    mapEvent = FindHostActiveSiegeAssaultMapEvent(settlement) ?? mapEvent;
                    // With no event found, no bind is attempted on the attacker path, and success
                    // then rests only on the `PlayerSiege` check below.
                    if (mapEvent != null &&
                        (MobileParty.MainParty?.MapEvent != mapEvent ||
                         PlayerEncounter.Battle != mapEvent))
                    {
                        if (!TryBindHostMainPartyToMapEventWithoutMenu(
                                mapEvent,
                                BattleSideEnum.Attacker,
                                out var attackerBindReason))
                        {
                            detail = $"prepared=failed;settlement={settlement.StringId};reason={attackerBindReason}";
                            return false;
                        }
                    }
                }

                // Re-resolved after binding so the detail string reports the state after the bind
                // rather than before it.
                mapEvent = FindHostActiveSiegeAssaultMapEvent(settlement) ?? mapEvent;
                playerSide = PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.None;
                // The two sides are judged differently. For Attacker, it is enough that
                // `PlayerSiege` is on the attacker side of a siege of this settlement, even with
                // no player battle: `PlayerSiegeEvent` on settlement X with side Attacker gives
                // "ok" for X. For Defender, the encounter must exist, its side must match, and its
                // battle must be the found event unless none was found.
                var prepared = expectedPlayerSide == BattleSideEnum.Attacker
                    ? PlayerSiege.PlayerSiegeEvent != null &&
                      PlayerSiege.PlayerSide == BattleSideEnum.Attacker &&
                      string.Equals(PlayerSiege.PlayerSiegeEvent.BesiegedSettlement?.StringId, settlement.StringId, StringComparison.Ordinal)
                    : PlayerEncounter.Current != null &&
                      PlayerEncounter.Battle != null &&
                      playerSide == expectedPlayerSide &&
                      (mapEvent == null || PlayerEncounter.Battle == mapEvent);
                detail =
                    $"prepared={(prepared ? "ok" : "failed")};settlement={settlement.StringId};" +
                    $"mapEvent={mapEvent?.StringId ?? "none"};" +
                    $"mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"};" +
                    $"playerBattle={PlayerEncounter.Battle?.StringId ?? "none"};" +
                    $"playerSide={playerSide};expectedSide={expectedPlayerSide}";
                return prepared;
            }
            catch (Exception ex)
            {
                // Uses the base exception's message, so a wrapped exception reports its innermost
                // cause.
                detail =
                    $"prepared=exception;settlement={settlement.StringId};type={ex.GetType().Name};" +
                    $"message={ex.GetBaseException().Message}";
                return false;
            }
        }

        /// <summary>
        /// Binds the main party directly to one side of a map event, without a game menu, and then
        /// verifies the result. A finalized or missing event, a missing main party or a missing
        /// side fails before anything is changed. An encounter is started only if none exists, so
        /// an existing encounter is reused. The bind counts as done only when both the main party's
        /// map event and the encounter's battle are the target and the encounter's player side
        /// equals `side`.
        /// </summary>
        private static bool TryBindHostMainPartyToMapEventWithoutMenu(
            MapEvent mapEvent,
            BattleSideEnum side,
            out string reason)
        {
            reason = "";
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                reason = "bind target map event missing/finalized";
                return false;
            }

            if (PartyBase.MainParty == null)
            {
                reason = "main PartyBase missing";
                return false;
            }

            // `GetMapEventSide` may return null for the requested side, and this is reported as
            // its own failure reason.
            var targetSide = mapEvent.GetMapEventSide(side);
            if (targetSide == null)
            {
                reason = $"target side missing side={side}";
                return false;
            }

            try
            {
                if (PlayerEncounter.Current == null)
                {
                    PlayerEncounter.Start();
                }

                PartyBase.MainParty.MapEventSide = targetSide;
                PlayerEncounter.Init();
                // Both views of the battle are checked because the main party's map event and the
                // encounter's battle can disagree after `Init`.
                if (MobileParty.MainParty?.MapEvent != mapEvent ||
                    PlayerEncounter.Battle != mapEvent)
                {
                    reason =
                        $"direct bind failed mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"};" +
                        $"playerBattle={PlayerEncounter.Battle?.StringId ?? "none"};" +
                        $"target={mapEvent.StringId ?? "none"}";
                    return false;
                }

                // Checked separately from the event match, so a bind to the right event on the
                // wrong side still fails with both the actual and expected sides in `reason`.
                if (PlayerEncounter.Current?.PlayerSide != side)
                {
                    reason =
                        "direct bind side mismatch actual=" +
                        $"{PlayerEncounter.Current?.PlayerSide.ToString() ?? "none"};" +
                        $"expected={side}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason =
                    $"direct bind exception target={mapEvent.StringId ?? "none"} " +
                    $"side={side} type={ex.GetType().Name} message={ex.GetBaseException().Message}";
                return false;
            }
        }

        /// <summary>
        /// Returns the first candidate that is not finalized, is a Siege-type event, is a siege
        /// assault, and belongs to this settlement by ordinal `StringId` comparison. Candidates are
        /// checked in priority order: the player battle, the encountered battle, the main party's
        /// event, the player map event, the settlement party's event, and the besieger leader's
        /// event. Null candidates are skipped. A null settlement gives null.
        /// </summary>
        private static MapEvent FindHostActiveSiegeAssaultMapEvent(Settlement settlement)
        {
            if (settlement == null)
            {
                return null;
            }

            // `EncounteredBattle` is read only while an encounter exists, and otherwise that slot
            // is null.
            foreach (var candidate in new[]
                     {
                         PlayerEncounter.Battle,
                         PlayerEncounter.Current != null ? PlayerEncounter.EncounteredBattle : null,
                         MobileParty.MainParty?.MapEvent,
                         MapEvent.PlayerMapEvent,
                         settlement.Party?.MapEvent,
                         settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent
                     })
            {
                if (candidate != null &&
                    !candidate.IsFinalized &&
                    candidate.EventType == MapEvent.BattleTypes.Siege &&
                    candidate.IsSiegeAssault &&
                    string.Equals(candidate.MapEventSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            // Fallback scan over every party the besieger camp involves in Siege events, using the
            // same filter. It yields null when there is no siege event or camp, or when no party's
            // event matches.
            return settlement.SiegeEvent?.BesiegerCamp?
                .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                .Select(party => party?.MapEvent)
                .FirstOrDefault(mapEvent =>
                    mapEvent != null &&
                    !mapEvent.IsFinalized &&
                    mapEvent.EventType == MapEvent.BattleTypes.Siege &&
                    mapEvent.IsSiegeAssault &&
                    string.Equals(mapEvent.MapEventSettlement?.StringId, settlement.StringId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Six steps share one `DeploymentRedAssertionsState`. `includeClientAssertions` is stored
        /// as `ClientHasLiveBattle` for those steps to read.
        /// </summary>
        private void QueueSpNativeLiveSiegeDeploymentRedAssertions(string prefix, bool includeClientAssertions = true)
        {
            var step = new DeploymentRedAssertionsState
            {
                TestIdPrefix = prefix,
                Owner = this,
                ClientHasLiveBattle = includeClientAssertions
            };
            // The order is host scene wait, client scene wait, client preflight, then a screenshot
            // check and a begin/end screenshot window.
            _steps.Enqueue(step.RunHostDeploymentSceneWait);
            _steps.Enqueue(step.RunClientDeploymentSceneWait);
            _steps.Enqueue(step.RunClientDeploymentPreflightWait);
            _steps.Enqueue(step.CheckDeploymentScreenshot);
            _steps.Enqueue(step.BeginDeploymentScreenshotWindow);
            _steps.Enqueue(step.EndDeploymentScreenshotWindow);
        }

        /// <summary>
        /// Step ids are the prefix plus a fixed suffix, so prefix "S1" gives
        /// "S1_HostDeploymentForceStart". The sequence is a 2-second delay, a host force-start
        /// mutation (20 s timeout), a host observation that deployment started (45 s), and then a
        /// client check of the same key or a skip step.
        /// </summary>
        private void QueueSpNativeLiveDeploymentReadyClicks(
            string prefix,
            bool includeClientDeploymentStartedObservation = true)
        {
            // Built on every call, but it only reaches the queue when the client observation is
            // turned off.
            var skipStep = new ClientDeploymentSkipSteps
            {
                TestIdPrefix = prefix,
                Owner = this
            };

            var autoForceDelay = prefix + "_HumanDelayBeforeHostForceStart";
            QueueDelayPass(autoForceDelay, 2f);

            var forceStart = prefix + "_HostDeploymentForceStart";
            QueueHostMutation(forceStart, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_deployment_force_start",
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "host force-starts deployment after all peer deployment load states are ready");

            var startObservation = prefix + "_HostDeploymentStarted";
            QueueHostObservation(startObservation, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_deployment_started",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });

            if (includeClientDeploymentStartedObservation)
            {
                var clientObservation = prefix + "_ClientDeploymentStarted";
                // The packet's `TestId` repeats the queued step name, so the client's answer can
                // be matched to this step.
                QueueRemoteObservation(clientObservation, new TestCommandPacket
                {
                    TestId = prefix + "_ClientDeploymentStarted",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_deployment_started",
                    ExpectedInt = 1,
                    TimeoutSeconds = 45f
                }, "checking client received deployment start and left native deployment mode");
            }
            else
            {
                // Queued in place of the client observation so the sequence still has a
                // client-side step at this point.
                _steps.Enqueue(skipStep.RunClientDeploymentStartedSkip);
            }
        }

        /// <summary>
        /// The step id uses the sanitized reason, so prefix "P" and reason "wall-win" give
        /// "P_wall_win_ForceMissionResult". The screenshot label uses the raw reason
        /// ("spnative-live-siege-wall-win-result"). A 2-second screenshot window follows the
        /// mutation.
        /// </summary>
        private void QueueSpNativeLiveSiegeForceMissionResult(string prefix, string key, string reason)
        {
            var forceResult = prefix + "_" + SanitizeTestId(reason) + "_ForceMissionResult";
            QueueHostMutation(forceResult, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = key,
                ExpectedInt = 1,
                TimeoutSeconds = 20f
            }, "forcing SP-native live siege mission result through native MissionResult path: " + reason);
            QueueScreenshotMarker(prefix + "_" + SanitizeTestId(reason) + "_ResultScreenshotMarker", "spnative-live-siege-" + reason + "-result");
            QueueDelayPass(prefix + "_" + SanitizeTestId(reason) + "_ResultScreenshotWindow", 2f);
        }

        /// <summary>
        /// Closes the loot screen on the host first, then on the client. The client step is a
        /// remote observation sent in `MutateAndPush` mode, so the client performs the close
        /// itself.
        /// </summary>
        private void QueueSpNativeLiveSiegeClosePartyLootScreens(string prefix, string reason)
        {
            var safeReason = SanitizeTestId(reason);
            var closePartyLoot = prefix + "_" + safeReason + "_HostClosesPartyLoot";
            QueueHostMutation(closePartyLoot, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_close_party_loot_screen",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "closing host native SP-battle party loot screen after result: " + reason);
            var clientClosePartyLoot = prefix + "_" + safeReason + "_ClientClosesPartyLoot";
            QueueRemoteObservation(clientClosePartyLoot, new TestCommandPacket
            {
                TestId = prefix + "_" + safeReason + "_ClientClosesPartyLoot",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_close_party_loot_screen",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "closing client native SP-battle party loot screen after result: " + reason);
        }

        /// <summary>
        /// `rounds` is clamped to the range 1 to 10, so 0 or -3 gives 1 round and 25 gives 10. Each
        /// round queues a host advance, a client advance sent fire-and-forget, and a 1-second
        /// delay. Round ids embed the sanitized round reason, so "win" in round 2 becomes
        /// "win_advance_2".
        /// </summary>
        private void QueueSpNativePostBattleAdvanceScreens(string prefix, string reason, int rounds)
        {
            var roundCount = Math.Max(1, Math.Min(rounds, 10));
            for (var round = 1; round <= roundCount; round++)
            {
                var stepReason = $"{reason}-advance-{round}";
                var safeStepReason = SanitizeTestId(stepReason);
                QueueHostMutation(prefix + "_" + safeStepReason + "_HostAdvancePostBattleScreen", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_advance_post_battle_screen",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                }, $"advancing host post-battle screen round {round}/{roundCount}: {reason}");
                QueueRemoteFireAndForget(prefix + "_" + safeStepReason + "_ClientAdvancePostBattleScreen", new TestCommandPacket
                {
                    TestId = prefix + "_" + safeStepReason + "_ClientAdvancePostBattleScreen",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_spnative_advance_post_battle_screen",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                }, $"advancing client post-battle screen round {round}/{roundCount}: {reason}");
                QueueDelayPass(prefix + "_" + safeStepReason + "_PostBattleAdvanceDelay", 1f);
            }
        }

        /// <summary>
        /// Waits up to 60 seconds each for the host and then the client to report the live scene
        /// inactive (expected 0), which means both are back on the campaign map.
        /// </summary>
        private void QueueSpNativeLiveSiegeCampaignReturn(string prefix, string reason)
        {
            var safeReason = SanitizeTestId(reason);
            QueueHostObservation(prefix + "_" + safeReason + "_HostSceneInactive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 60f
            });
            QueueRemoteObservation(prefix + "_" + safeReason + "_ClientSceneInactive", new TestCommandPacket
            {
                TestId = prefix + "_" + safeReason + "_ClientSceneInactive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_scene_active",
                ExpectedInt = 0,
                TimeoutSeconds = 60f
            }, "checking client returned to campaign after SP-native siege result: " + reason);
        }

        /// <summary>
        /// Queues host owner, host merged-attacker clear, client merged-attacker wait clear, and
        /// client owner assertions on one state object, then a screenshot marker and a 3-second
        /// window. The flag is stored as `ClientOwnerEvidenceReady` for the client owner step.
        /// </summary>
        private void QueueSpNativeLiveSiegeEmptyKeepTerminalAssertions(
            string prefix,
            bool includeClientOwnerAssertion = true)
        {
            var step = new EmptyKeepTerminalState
            {
                TestIdPrefix = prefix,
                Owner = this,
                ClientOwnerEvidenceReady = includeClientOwnerAssertion
            };
            _steps.Enqueue(step.AssertHostSettlementOwner);
            _steps.Enqueue(step.AssertHostMergedAttackerClears);
            _steps.Enqueue(step.AssertClientMergedAttackerWaitClears);
            _steps.Enqueue(step.AssertClientSettlementOwner);
            QueueScreenshotMarker(prefix + "_TerminalStateScreenshotMarker", "spnative-live-siege-terminal-owner-state");
            QueueDelayPass(prefix + "_TerminalStateScreenshotWindow", 3f);
        }

        /// <summary>
        /// Queues four keep-continuation checks on one state object, then the post-wall screenshot
        /// marker and a 3-second window. The checks cover the lords hall settlement state, defender
        /// priority, and a host and a client assertion.
        /// </summary>
        private void QueueSpNativeLiveSiegeKeepContinuationAssertions(string prefix)
        {
            var step = new KeepContinuationState
            {
                Prefix = prefix,
                Host = this
            };
            _steps.Enqueue(step.AssertHostSettlementInLordsHall);
            _steps.Enqueue(step.AssertHostLordsHallDefenderPriority);
            _steps.Enqueue(step.RunHostAssertion);
            _steps.Enqueue(step.RunClientAssertion);
            QueueScreenshotMarker(prefix + "_PostWallKeepStateScreenshotMarker", "spnative-live-siege-post-wall-keep-state");
            QueueDelayPass(prefix + "_PostWallKeepStateScreenshotWindow", 3f);
        }

        /// <summary>
        /// Reuses the invoke fixture on the attacker side with the prefix suffixed "_Keep" and no
        /// pre-armed client observation. Host and client must then report the lords hall scene
        /// active within 45 seconds, followed by a 4-second screenshot window.
        /// </summary>
        private void QueueSpNativeLiveSiegeEnterKeepMission(string prefix)
        {
            QueueSpNativeLiveSiegeInvokeAttack(prefix + "_Keep", BattleSideEnum.Attacker);
            QueueHostObservation(prefix + "_HostKeepSceneActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_siege_lords_hall_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });
            QueueRemoteObservation(prefix + "_ClientKeepSceneActive", new TestCommandPacket
            {
                TestId = prefix + "_ClientKeepSceneActive",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_siege_lords_hall_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            }, "checking client entered SP-native siege lords hall mission");
            QueueScreenshotMarker(prefix + "_KeepMissionScreenshotMarker", "spnative-live-siege-keep-mission-entered");
            QueueDelayPass(prefix + "_KeepMissionScreenshotWindow", 4f);
        }

        /// <summary>
        /// Same as the keep entry above without the client observation, and the screenshot window
        /// is shortened to 1 second.
        /// </summary>
        private void QueueSpNativeLiveSiegeEnterKeepMissionHostOnly(string prefix)
        {
            QueueSpNativeLiveSiegeInvokeAttack(prefix + "_Keep", BattleSideEnum.Attacker);
            QueueHostObservation(prefix + "_HostKeepSceneActive", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "spnative_live_siege_lords_hall_scene_active",
                ExpectedInt = 1,
                TimeoutSeconds = 45f
            });
            QueueScreenshotMarker(prefix + "_KeepMissionScreenshotMarker", "spnative-live-siege-keep-mission-entered");
            QueueDelayPass(prefix + "_KeepMissionScreenshotWindow", 1f);
        }

        /// <summary>
        /// Three retreat assertions share one state object, in the order owner, host, client,
        /// followed by a screenshot marker and a 3-second window.
        /// </summary>
        private void QueueSpNativeLiveSiegeNonTerminalRetreatAssertions(string prefix)
        {
            var step = new NonTerminalRetreatState
            {
                Prefix = prefix,
                Host = this
            };
            _steps.Enqueue(step.RunRetreatOwnerAssertion);
            _steps.Enqueue(step.RunRetreatHostAssertion);
            _steps.Enqueue(step.RunRetreatClientAssertion);
            QueueScreenshotMarker(prefix + "_RetreatStateScreenshotMarker", "spnative-live-siege-retreat-nonterminal-state");
            QueueDelayPass(prefix + "_RetreatStateScreenshotWindow", 3f);
        }

        /// <summary>
        /// Aborts on the host, then waits for both sides to leave the scene, then runs campaign
        /// cleanup. The return step ids use reason + "-abort", so "win" yields
        /// "P_win_abort_HostSceneInactive".
        /// </summary>
        private void QueueSpNativeLiveSiegeMissionAbortAndCampaignCleanup(string prefix, string reason)
        {
            QueueHostMutation(prefix + "_" + SanitizeTestId(reason) + "_HostAbortLiveSiege", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_abort",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "aborting SP-native live siege after " + reason + " proof");
            QueueSpNativeLiveSiegeCampaignReturn(prefix, reason + "-abort");
            QueueSpNativeLiveSiegeCampaignCleanup(prefix);
        }

        /// <summary>
        /// Host cleanup runs first, then client cleanup in `MutateAndPush` mode, both expecting an
        /// empty string result. The closing lambda runs after those steps, not at queue time.
        /// </summary>
        private void QueueSpNativeLiveSiegeCampaignCleanup(string prefix)
        {
            QueueHostMutation(prefix + "_HostCleanupEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter after live siege proof");
            QueueRemoteObservation(prefix + "_ClientCleanupEnd", new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupEnd",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter after live siege proof");
            // Clears the cached siege target and then calls `RunNextStep` itself so the queue
            // continues past this inline step.
            _steps.Enqueue(() =>
            {
                _cachedSiegeSmokeTarget = null;
                RunNextStep();
            });
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with '_' and keeps the length the
        /// same; null becomes "". For example "a-b c" becomes "a_b_c". `char.IsLetterOrDigit`
        /// follows Unicode categories, so non-ASCII letters are kept.
        /// </summary>
        private static string SanitizeTestId(string value)
        {
            return new string((value ?? "").Select(ch =>
                char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        }

        /// <summary>
        /// Unlike `QueueSpNativeLiveSiegeMissionAbortAndCampaignCleanup`, this queues no
        /// scene-inactive wait and does not clear `_cachedSiegeSmokeTarget`. It queues the abort
        /// and the host and client cleanup mutations.
        /// </summary>
        private void QueueSpNativeLiveSiegeCleanup(string prefix)
        {
            QueueHostMutation(prefix + "_HostAbortLiveSiege", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_spnative_live_abort",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "aborting SP-native live siege after red deployment proof");
            QueueHostMutation(prefix + "_HostCleanupEnd", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning host player encounter after live siege fixture");
            QueueRemoteObservation(prefix + "_ClientCleanupEnd", new TestCommandPacket
            {
                TestId = prefix + "_ClientCleanupEnd",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "cleanup_player_map_event",
                ExpectedString = "",
                TimeoutSeconds = 10f
            }, "cleaning client player encounter after live siege fixture");
        }

        /// <summary>
        /// Negative counts are clamped to 0 before use. Counts are set on host then client, both
        /// expecting the string "ready", and then read back by troop id on host then client against
        /// the same clamped numbers.
        /// </summary>
        private void QueueSpNativeLiveRegularTroopFixture(
            string prefix,
            int hostRegularTroops,
            int clientRegularTroops)
        {
            const string archerTroopId = "imperial_recruit";
            QueueHostMutation(prefix + "_HostRegularTroopFixture", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "set_local_main_party_troop_count",
                AuxValue = archerTroopId,
                ExpectedInt = Math.Max(0, hostRegularTroops),
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            }, "setting deterministic host regular-troop fixture");
            QueueRemoteObservation(prefix + "_ClientRegularTroopFixture", new TestCommandPacket
            {
                TestId = prefix + "_ClientRegularTroopFixture",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "set_local_main_party_troop_count",
                AuxValue = archerTroopId,
                ExpectedInt = Math.Max(0, clientRegularTroops),
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            }, "setting deterministic client regular-troop fixture");
            QueueHostObservation(prefix + "_HostRegularTroopCount", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_troop_count_by_id",
                AuxValue = archerTroopId,
                ExpectedInt = Math.Max(0, hostRegularTroops),
                TimeoutSeconds = 10f
            });
            QueueRemoteObservation(prefix + "_ClientRegularTroopCount", new TestCommandPacket
            {
                TestId = prefix + "_ClientRegularTroopCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_troop_count_by_id",
                AuxValue = archerTroopId,
                ExpectedInt = Math.Max(0, clientRegularTroops),
                TimeoutSeconds = 10f
            }, "checking deterministic client regular-troop count");
        }

        /// <summary>
        /// Fixed rosters summing to 559 host troops and 409 client troops, 968 in all. Each roster
        /// goes to `QueueSpNativeLiveSpecificTroopFixture` with a "Host" or "Client" label, and the
        /// final flag is false for the host and true for the client.
        /// </summary>
        private void QueueSpNativeLiveMixed1kSiegeTroopFixture(string prefix)
        {
            var hostTroops = new (string TroopId, int Count)[]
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
                ("imperial_elite_cataphract", 24)
            };
            var clientTroops = new (string TroopId, int Count)[]
            {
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
            QueueSpNativeLiveSpecificTroopFixture(prefix, "Host", hostTroops, false);
            QueueSpNativeLiveSpecificTroopFixture(prefix, "Client", clientTroops, true);
        }

        /// <summary>
        /// Queues one host mutation per troop id that sets the `castle_B5` garrison count, 960
        /// troops in total. Ids look like "P_CastleB5Defender_battanian_fian".
        /// </summary>
        private void QueueSpNativeLiveCastleB5DefenderReinforcementFixture(string prefix)
        {
            var reserveTroops = new (string TroopId, int Count)[]
            {
                ("battanian_fian", 260),
                ("battanian_oathsworn", 260),
                ("battanian_wildling", 220),
                ("imperial_legionary", 220)
            };
            foreach (var (troopId, count) in reserveTroops)
            {
                QueueHostMutation(prefix + "_CastleB5Defender_" + troopId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = "castle_B5",
                    Key = "garrison_count",
                    AuxValue = troopId,
                    ExpectedInt = count,
                    TimeoutSeconds = 10f
                }, $"setting castle_B5 defender reserve {troopId}={count}");
            }
        }

        /// <summary>
        /// The expected count is the sum of the `Item2` counts of every entry returned by
        /// `GetSpNativeLiveMixedFieldEnemyTroops`. It is set on the fixture before the step is
        /// enqueued, so the step reads the final total.
        /// </summary>
        private void QueueSpNativeLiveFieldBattleEnemyTroopFixture(string prefix)
        {
            var fixture = new EnemyFieldFixture
            {
                Prefix = prefix,
                Host = this
            };
            var troops = GetSpNativeLiveMixedFieldEnemyTroops();
            var hostTroopCount = troops.Sum(entry => entry.Item2);
            fixture.ExpectedCount = hostTroopCount;
            _steps.Enqueue(fixture.RunEnemyFieldFixture);
        }
    }
}
