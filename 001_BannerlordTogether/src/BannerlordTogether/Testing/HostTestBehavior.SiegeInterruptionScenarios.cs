/*
 * Builds host-driven end-to-end siege scenarios by putting ordered step delegates on the shared
 * _steps queue. The scenarios are an attacker siege interrupted from outside, a merged defender
 * break-in with a stability window, a forced missing-lord repair, ghost hero presentation checks,
 * and a plain AI siege start and end mirrored to the client. Each step either ends early with
 * RecordSkip or RecordFailure followed by RunNextStep, or hands control to a host, remote or
 * client-mutation observation helper. The first step of each siege scenario picks the fixture.
 * Later steps read _cachedSiegeSmokeTarget, so they depend on the queue order and skip when the
 * target is missing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using BannerlordTogether.Patches;
using Microsoft.Win32.SafeHandles;
using SandBox.View.Map;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Library.EventSystem;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.GauntletUI.Mission;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.InputSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.MountAndBlade.View.Screens;
using Console = System.Console;
using HarmonyLib;
using SandBox;
using SandBox.CampaignBehaviors;
using SandBox.GameComponents;
using SandBox.View;
using TaleWorlds.CampaignSystem.Encounters;
using SandBox.View.Menu;
using SandBox.View.Missions;
using Color = TaleWorlds.Library.Color;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues the outside-interruption scenario in a fixed order. The host starts an attacker
        /// siege, the client joins it as a ghost attacker, and the host handles the merged ghost
        /// click. The outside result then runs and is finalized. Next come checks that the siege
        /// ended and the client wait cleared, then cleanup, and a final check that the client wait
        /// is still clear after cleanup.
        /// </summary>
        private void QueueSiegeOutsideInterruptionSmoke()
        {
            // Picks a fortification and AI lord fixture using an empty selector string. The
            // resolved lord party is not used here; only the settlement drives the host attacker
            // start.
            _steps.Enqueue(() =>
            {
                string testId = "SiegeLiveAssaultOutsideInterrupt_HostAttacker_ClientMirrorStart";
                SiegeSmokeTarget target = GetSiegeStateSmokeTarget("");
                if (target == null ||
                    !TryResolveSiegeStateSmokeTarget(target, out Settlement settlement, out MobileParty lordParty))
                {
                    // Every early exit records its outcome and calls RunNextStep itself, so the
                    // queue keeps moving even when a fixture is missing.
                    RecordSkip(testId, "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                // Makes the host's main party the attacker, using the LongerWindow role. On
                // failure, failure holds the reason that is passed to RecordFailure.
                if (!TryStartHostPlayerAttackerSiegeForTest(settlement,
                        testId,
                        out string failure,
                        AttackerRole.LongerWindow))
                {
                    // The failure record compares the expected settlement id with the settlement
                    // the main party's besieger camp is actually besieging. The actual value
                    // becomes an empty string when any link in MainParty, BesiegerCamp, SiegeEvent
                    // or BesiegedSettlement is null.
                    RecordFailure(testId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_siege_settlement_id",
                            ExpectedString = settlement.StringId
                        },
                        "host-outside-interrupt",
                        settlement.StringId,
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        failure);
                    RunNextStep();
                    return;
                }

                // On success the step ends by asking the client to report siege_active as 1 for
                // this settlement within 15 seconds. The step does not call RunNextStep here.
                StartRemoteObservation(testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    },
                    $"mirroring host attacker siege before outside interruption at {settlement.StringId}");
            });

            // The join step reuses the cached target and also checks Settlement.Find, so a
            // settlement id that no longer resolves is skipped rather than sent to the client.
            _steps.Enqueue(() =>
            {
                string testId = "SiegeLiveAssaultOutsideInterrupt_ClientAttacker_GhostJoinsHostCamp";
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    RecordSkip(testId, "no outside-interrupt fixture from mirror-ready step");
                    RunNextStep();
                    return;
                }

                // The client performs join_siege_as_attacker and pushes the result within 8
                // seconds. The host then expects the ghost party's siege settlement id to equal
                // the target within 15 seconds.
                StartClientMutationHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "join_siege_as_attacker",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 8f
                    },
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_siege_settlement_id",
                        ExpectedString = target.SettlementId,
                        TimeoutSeconds = 15f
                    },
                    $"client joining host attacker siege before outside interruption at {target.SettlementId}");
            });

            // Runs on the host without any client round trip. It calls the merged-siege
            // ghost-click handler directly with the ghost party and the host main party, and
            // records the result itself.
            _steps.Enqueue(() =>
            {
                string testId = "SiegeLiveAssaultOutsideInterrupt_MergedAttacker_RequestAccepted";
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    RecordSkip(testId, "no outside-interrupt fixture from client join step");
                    RunNextStep();
                    return;
                }

                // FindTestGhostParty may yield null. The handler receives whatever is found, and
                // any exception it throws is caught below and recorded.
                MobileParty ghostParty = FindTestGhostParty();
                MobileParty mainParty = MobileParty.MainParty;
                // _total is incremented before the handler runs, so this test counts as run
                // whether it passes, fails or throws.
                _total++;

                // The packet is used only for recording. It names the attacker merged mode as the
                // expected value shown in the pass or failure entry.
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString()
                };

                bool handled = false;
                string error = "";
                try
                {
                    // With no SiegeSyncBehavior instance, the null-conditional call yields null,
                    // and "== true" turns that into false. That case is then recorded as a failure
                    // with the default message.
                    handled = SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(ghostParty, mainParty) == true;
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps nested exceptions so the innermost message is
                    // recorded. A non-empty error replaces the generic "not handled" text.
                    error = ex.GetBaseException().Message;
                }

                if (!handled)
                {
                    RecordFailure(
                        testId,
                        packet,
                        "host-outside-interrupt",
                        packet.ExpectedString,
                        "",
                        string.IsNullOrEmpty(error)
                            ? "merged siege ghost-click request was not handled"
                            : error);
                    RunNextStep();
                    return;
                }

                // A handled click is recorded with "handled" as both the expected and the actual
                // value.
                RecordPass(testId, packet, "host-outside-interrupt", "handled", "handled");
                RunNextStep();
            });

            // The outside-interrupt run and its finalize step are queued here as method groups, so
            // they execute strictly between the ghost click and the siege-end checks.
            _steps.Enqueue(RunOutsideInterruptTest);

            _steps.Enqueue(FinalizeOutsideInterruptTest);

            // This step needs only a non-null cached target, not a settlement that still resolves.
            // The siege is expected to have just ended, and Settlement.Find is not consulted.
            _steps.Enqueue(() =>
            {
                string testId = "SiegeLiveAssaultOutsideInterrupt_SallyOutDefenderWin_SiegeEnded";
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null)
                {
                    RecordSkip(testId, "no outside-interrupt fixture after outside result");
                    RunNextStep();
                    return;
                }

                _total++;
                // The host checks its own settlement state and expects siege_active to be 0 within
                // 10 seconds. _total is incremented just before this, as in the ghost-click step.
                StartHostObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = target.SettlementId,
                        Key = "siege_active",
                        ExpectedInt = 0,
                        TimeoutSeconds = 10f
                    });
            });

            // After the terminal sally-out defender win, the client must report an empty
            // merged_siege_waiting_mode within 20 seconds.
            _steps.Enqueue(() =>
            {
                string testId = "SiegeLiveAssaultOutsideInterrupt_SallyOutDefenderWin_ClientWaitClears";
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null)
                {
                    RecordSkip(testId, "no outside-interrupt fixture after outside event");
                    RunNextStep();
                    return;
                }

                StartRemoteObservation(
                    testId,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = target.SettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = "",
                        TimeoutSeconds = 20f
                    },
                    $"checking client wait clears after terminal sally-out defender win at {target.SettlementId}");
            });

            // Cleanup runs after both end-of-siege checks. The queued remote observation that
            // follows repeats the empty wait-mode check, so a wait state that reappears during
            // cleanup is caught.
            _steps.Enqueue(CleanupOutsideInterruptTest);

            // QueueRemoteObservation builds its packet when this method runs. The packet has no
            // TargetId, so the client checks its wait mode without a settlement filter.
            QueueRemoteObservation(
                "SiegeLiveAssaultOutsideInterrupt_Cleanup_ClientWaitClears",
                new TestCommandPacket
                {
                    TestId = "SiegeLiveAssaultOutsideInterrupt_Cleanup_ClientWaitClears",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 20f
                },
                "watching client merged attacker wait clear after outside interruption cleanup");
        }
        /// <summary>
        /// Shares one GhostHeroSteps object across four queued steps. Each step sees the same
        /// prefix and behavior, and the steps run in the order skill, attribute, perk, troop count.
        /// </summary>
        private void QueueGhostPresentationSmoke(string prefix)
        {
            var ghostSteps = new GhostHeroSteps
            {
                TestPrefix = prefix,
                Behavior = this
            };
            _steps.Enqueue(ghostSteps.StartGhostSkillObservation);
            _steps.Enqueue(ghostSteps.StartGhostAttributeObservation);
            _steps.Enqueue(ghostSteps.StartGhostPerkObservation);
            _steps.Enqueue(ghostSteps.StartGhostTroopCountObservation);
        }
        /// <summary>
        /// Queues the merged defender scenario. The host defends a settlement under an AI siege,
        /// and the client breaks in as a ghost. The merged defender wait must stay stable across a
        /// 3-second window and ignore a client leave attempt. The host then lifts the siege, and
        /// both sides are checked for leftover encounter and map-event state.
        /// </summary>
        private void QueueMergedDefenderBreakInStability()
        {
            _steps.Enqueue(() =>
            {
                // Selects and resolves the fixture. Here the resolved lord party becomes the
                // besieger of the settlement the host will defend.
                SiegeSmokeTarget target = GetSiegeStateSmokeTarget("");
                if (target == null ||
                    !TryResolveSiegeStateSmokeTarget(target, out Settlement settlement, out MobileParty hostLord))
                {
                    RecordSkip("SiegeDefense_HostAiSiege_ClientMirrorStart",
                        "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                // A siege is created only when none exists, so rerunning against a settlement that
                // is already under siege reuses that siege.
                if (settlement.SiegeEvent == null)
                {
                    // Prepares the lord as a hostile besieger. It is placed on the gate position,
                    // set to hold, and has its party AI frozen, so it stays put once the siege
                    // starts.
                    EnsureHostileSiegeFixture(settlement, hostLord, "SiegeDefense_HostAiSiege_ClientMirrorStart");
                    hostLord.Position = settlement.GatePosition;
                    hostLord.SetMoveModeHold();
                    FreezePartyAiForE2E(hostLord, "SiegeDefense_HostAiSiege_ClientMirrorStart");
                    try
                    {
                        // Both AI calls sit in empty catch blocks. An exception from either is
                        // discarded, and the siege still starts.
                        hostLord.Ai.SetDoNotMakeNewDecisions(true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Passes 9999 to SetDoNotAttackMainParty; the value is used as given.
                        hostLord.Ai.SetDoNotAttackMainParty(9999);
                    }
                    catch
                    {
                    }

                    // The siege event is started only after the lord is positioned and frozen,
                    // with the lord party as the besieger.
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, hostLord);
                }

                // Moves the host main party inside the settlement as a defender. On failure, the
                // recorded actual value is the main party's current settlement id, or an empty
                // string if there is none.
                if (!TryEnterHostSiegeDefenseForTest(
                        settlement,
                        "SiegeDefense_HostAiSiege_ClientMirrorStart",
                        out string error))
                {
                    RecordFailure(
                        "SiegeDefense_HostAiSiege_ClientMirrorStart",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_current_settlement_id",
                            ExpectedString = settlement.StringId
                        },
                        "host-defender",
                        settlement.StringId,
                        MobileParty.MainParty?.CurrentSettlement?.StringId ?? "",
                        error);
                    RunNextStep();
                    return;
                }

                // A full sync is sent before the remote observation starts, so the client's
                // siege_active check follows the host's newly started siege state.
                SiegeSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation(
                    "SiegeDefense_HostAiSiege_ClientMirrorStart",
                    new TestCommandPacket
                    {
                        TestId = "SiegeDefense_HostAiSiege_ClientMirrorStart",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    },
                    $"prepared defender siege at {settlement.Name} with {hostLord.Name}");
            });

            // Confirms that the host is inside the defended settlement. It first re-resolves the
            // cached fixture and discards the lord party.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget cachedTarget = _cachedSiegeSmokeTarget;
                if (cachedTarget == null ||
                    !TryResolveSiegeStateSmokeTarget(cachedTarget, out Settlement settlement, out MobileParty _))
                {
                    RecordSkip("SiegeDefense_HostDefenderContext_Entered", "no siege fixture from mirror-ready step");
                    RunNextStep();
                    return;
                }

                // Because "&&" short-circuits, entry is attempted only when the main party is not
                // already in the settlement. A host already inside skips straight to the local
                // check.
                if (MobileParty.MainParty?.CurrentSettlement != settlement &&
                    !TryEnterHostSiegeDefenseForTest(
                        settlement,
                        "SiegeDefense_HostDefenderContext_Entered",
                        out string error))
                {
                    RecordFailure(
                        "SiegeDefense_HostDefenderContext_Entered",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_current_settlement_id",
                            ExpectedString = settlement.StringId
                        },
                        "host-defender",
                        settlement.StringId,
                        MobileParty.MainParty?.CurrentSettlement?.StringId ?? "",
                        error);
                    RunNextStep();
                    return;
                }

                // Checks on the host, without a client round trip, that the main party's current
                // settlement id equals the fixture settlement.
                RunHostLocal(
                    "SiegeDefense_HostDefenderContext_Entered",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_current_settlement_id",
                        ExpectedString = settlement.StringId
                    },
                    "host-defender");
            });

            // The client breaks in to join the defense. The step skips if the cached settlement id
            // no longer resolves.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget cachedTarget = _cachedSiegeSmokeTarget;
                if (cachedTarget == null ||
                    Settlement.Find(cachedTarget.SettlementId) == null)
                {
                    RecordSkip("SiegeDefense_ClientBreakIn_GhostInsideSettlement", "no siege fixture from host defender step");
                    RunNextStep();
                    return;
                }

                string testId = "SiegeDefense_ClientBreakIn_GhostInsideSettlement";
                // The client performs break_in_to_siege_defense within 10 seconds. The host then
                // waits up to 20 seconds for the ghost party's current settlement to equal the
                // target, meaning the ghost is inside.
                var packet = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = cachedTarget.SettlementId,
                    Key = "break_in_to_siege_defense",
                    ExpectedString = cachedTarget.SettlementId,
                    TimeoutSeconds = 10f
                };
                var expectation = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_current_settlement_id",
                    ExpectedString = cachedTarget.SettlementId,
                    TimeoutSeconds = 20f
                };
                StartClientMutationHostObservation(
                    "SiegeDefense_ClientBreakIn_GhostInsideSettlement",
                    packet,
                    expectation,
                    $"client breaking in to defend {cachedTarget.SettlementId}");
            });

            // TargetId is read from _cachedSiegeSmokeTarget when this method queues the step, not
            // when the step runs. It therefore holds whatever the field contained at queue time,
            // or an empty string if the field was null.
            QueueHostObservation(
                "SiegeDefense_HostMergedDefense_Active",
                new TestCommandPacket
                {
                    TestId = "SiegeDefense_HostMergedDefense_Active",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _cachedSiegeSmokeTarget?.SettlementId ?? "",
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 20f
                });

            // Reads the cached settlement id when the step runs. An empty or missing id skips the
            // client wait check.
            _steps.Enqueue(() =>
            {
                string cachedSettlementId = _cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(cachedSettlementId))
                {
                    RecordSkip("SiegeDefense_ClientMergedDefense_Waiting", "no siege fixture from break-in step");
                    RunNextStep();
                    return;
                }

                // Expects the client's merged wait mode to be DefenderInsideSettlement within 20
                // seconds, matching the host mode checked just before.
                StartRemoteObservation(
                    "SiegeDefense_ClientMergedDefense_Waiting",
                    new TestCommandPacket
                    {
                        TestId = "SiegeDefense_ClientMergedDefense_Waiting",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = cachedSettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                        TimeoutSeconds = 20f
                    },
                    $"watching client merged defender wait at {cachedSettlementId}");
            });

            // The client's open menu must be bt_merged_siege_wait. That confirms the wait state is
            // shown in the UI, not only held in the state value.
            QueueRemoteObservation(
                "SiegeDefense_ClientMergedDefense_WaitMenu",
                new TestCommandPacket
                {
                    TestId = "SiegeDefense_ClientMergedDefense_WaitMenu",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "bt_merged_siege_wait",
                    TimeoutSeconds = 10f
                },
                "watching client defender wait menu");

            // Waits 3 seconds so that any later state change that drops the client out of the wait
            // has time to happen before the recheck.
            QueueDelay("SiegeDefense_MergedDefense_StabilityWindow", 3f);

            // Rechecks after the window with a shorter 8-second timeout. A client that is still
            // waiting answers at once, and one that has left the wait fails here.
            _steps.Enqueue(() =>
            {
                string cachedSettlementId = _cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(cachedSettlementId))
                {
                    RecordSkip("SiegeDefense_ClientMergedDefense_StillWaiting", "no siege fixture from stability step");
                    RunNextStep();
                    return;
                }

                StartRemoteObservation(
                    "SiegeDefense_ClientMergedDefense_StillWaiting",
                    new TestCommandPacket
                    {
                        TestId = "SiegeDefense_ClientMergedDefense_StillWaiting",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = cachedSettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                        TimeoutSeconds = 8f
                    },
                    $"checking client still in merged defender wait at {cachedSettlementId}");
            });

            // The client sends try_leave_merged_defender_wait. The host must still report
            // DefenderInsideSettlement within 8 seconds, so the step passes only if the leave
            // request leaves the merged defense unchanged.
            _steps.Enqueue(() =>
            {
                string cachedSettlementId = _cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(cachedSettlementId))
                {
                    RecordSkip("SiegeDefense_DefenderWaitLeave_Ignored", "no siege fixture from stability step");
                    RunNextStep();
                    return;
                }

                string testId = "SiegeDefense_DefenderWaitLeave_Ignored";
                var packet = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = cachedSettlementId,
                    Key = "try_leave_merged_defender_wait",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 8f
                };
                StartClientMutationHostObservation(
                    testId,
                    packet,
                    new TestCommandPacket
                    {
                        TestId = testId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = cachedSettlementId,
                        Key = "host_merged_siege_active_mode",
                        ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                        TimeoutSeconds = 8f
                    },
                    "client attempting ignored defender wait leave");
            });
            // The host lifts the siege and the client wait must clear. This step still runs when
            // the lord party no longer resolves, as long as the settlement does.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget cachedTarget = _cachedSiegeSmokeTarget;
                if (cachedTarget == null)
                {
                    RecordSkip("SiegeDefense_HostLiftMergedDefense_ClientWaitClears",
                        "no siege fixture from merged defender step");
                    RunNextStep();
                    return;
                }

                bool resolvedLordParty = TryResolveSiegeStateSmokeTarget(
                    cachedTarget,
                    out Settlement settlement,
                    out MobileParty hostLord);
                // Fallback path: the settlement is looked up directly and hostLord is set to null.
                // A diagnostic line records the case, and ForceEndSiegeForTest then receives a
                // null lord.
                if (!resolvedLordParty)
                {
                    settlement = Settlement.Find(cachedTarget.SettlementId);
                    if (settlement == null)
                    {
                        RecordSkip("SiegeDefense_HostLiftMergedDefense_ClientWaitClears",
                            "no siege fixture from merged defender step");
                        RunNextStep();
                        return;
                    }

                    hostLord = null;
                    global::Diagnostics.DiagnosticLog2.Write(
                        "[BT TEST] " + "SiegeDefense_HostLiftMergedDefense_ClientWaitClears" +
                        ": siege fixture party already resolved settlement=" + settlement.StringId);
                }

                // The siege is ended before the lord's AI is unfrozen and before the host leaves
                // the defense. The lord is therefore not released while the siege it was frozen
                // for is still running.
                ForceEndSiegeForTest(settlement, hostLord, "SiegeDefense_HostLiftMergedDefense_ClientWaitClears");

                // Unfreezing happens only when the lord party resolved, so the null hostLord from
                // the fallback path never reaches UnfreezePartyAiForE2E.
                if (resolvedLordParty)
                {
                    UnfreezePartyAiForE2E(hostLord, "SiegeDefense_HostLiftMergedDefense_ClientWaitClears");
                }
                LeaveHostSiegeDefenseForTest(
                    settlement,
                    "SiegeDefense_HostLiftMergedDefense_ClientWaitClears");

                // A full sync follows the host-side teardown, so the client observes the lifted
                // siege. The client must then report an empty wait mode within 20 seconds.
                SiegeSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation(
                    "SiegeDefense_HostLiftMergedDefense_ClientWaitClears",
                    new TestCommandPacket
                    {
                        TestId = "SiegeDefense_HostLiftMergedDefense_ClientWaitClears",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = settlement.StringId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = "",
                        TimeoutSeconds = 20f
                    },
                    $"host lifted merged defender siege at {settlement.StringId}");
            });
            // As with the active-mode check, TargetId here is captured when the method queues the
            // step. The host must report an empty merged mode within 10 seconds.
            QueueHostObservation(
                "SiegeDefense_HostMergedDefense_Clears",
                new TestCommandPacket
                {
                    TestId = "SiegeDefense_HostMergedDefense_Clears",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _cachedSiegeSmokeTarget?.SettlementId ?? "",
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                });
            // A MutateAndPush packet goes through the remote observation path. The client runs
            // leave_siege_defense and must report an empty result within 8 seconds.
            _steps.Enqueue(() =>
            {
                StartRemoteObservation(
                    "SiegeDefense_ClientCleanup_LeavesSettlement",
                    new TestCommandPacket
                    {
                        TestId = "SiegeDefense_ClientCleanup_LeavesSettlement",
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        Key = "leave_siege_defense",
                        ExpectedString = "",
                        TimeoutSeconds = 8f
                    },
                    "client leaving defender cleanup context");
            });
            // Final host-local checks, which need no client round trip: no active player
            // encounter, no map event on the main party, and no map event on the ghost party.
            QueueHostLocal("SiegeDefense_Cleanup_HostNoEncounter",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });
            QueueHostLocal("SiegeDefense_Cleanup_HostNoMapEvent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });
            QueueHostLocal("SiegeDefense_Cleanup_GhostNoMapEvent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_map_event_active",
                    ExpectedInt = 0
                });
            // The client repeats the encounter and map-event checks with 8-second timeouts, so
            // neither side keeps battle state after defender cleanup.
            QueueRemoteObservation(
                "SiegeDefense_Cleanup_ClientNoEncounter",
                new TestCommandPacket
                {
                    TestId = "SiegeDefense_Cleanup_ClientNoEncounter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client encounter state after defender cleanup");
            QueueRemoteObservation(
                "SiegeDefense_Cleanup_ClientNoMapEvent",
                new TestCommandPacket
                {
                    TestId = "SiegeDefense_Cleanup_ClientNoMapEvent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client map event state after defender cleanup");
        }
        /// <summary>
        /// Queues the missing-lord repair scenario. A two-lord siege is started, and the client's
        /// copy of a member lord is forced missing. The client's break-in must then request a
        /// repair instead of activating the merged defense. After repair, a retried break-in must
        /// reach the merged defender wait. All step objects share one MergedDefenderRepairSteps
        /// instance, so they see the same prefix.
        /// </summary>
        private void QueueMergedDefenderMissingLordRepair(string prefix)
        {
            var repairSteps = new MergedDefenderRepairSteps
            {
                TestPrefix = prefix,
                Behavior = this
            };
            // For example, the prefix "MergedRepair" gives the marker
            // "MergedRepair_ForcedMissingLord". Later log checks count only entries after this
            // marker.
            string forcedMarker = prefix + "_ForcedMissingLord";
            _steps.Enqueue(repairSteps.StartTwoLordSiegeHost);

            _steps.Enqueue(repairSteps.VerifyClientMemberLordPresent);

            // The marker is written to the client log before the lord is forced missing. Log
            // counts taken later therefore ignore repair or exception lines from earlier
            // scenarios.
            QueueRemoteObservation(
                prefix + "_ClientMarkerBeforeForceMissing",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientMarkerBeforeForceMissing",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "write_bt_log_marker",
                    AuxValue = forcedMarker,
                    ExpectedString = "marked",
                    TimeoutSeconds = 5f
                },
                "writing client forced-missing marker");

            // These three steps force the miss, issue a break-in that should trigger a repair, and
            // confirm that the merged defense did not start.
            _steps.Enqueue(repairSteps.ForceClientMemberLordMissing);
            _steps.Enqueue(repairSteps.RequestClientBreakInRepair);
            _steps.Enqueue(repairSteps.VerifyMergedDefenseNotActive);

            // Requires at least 1 matching client log entry after the marker within 10 seconds.
            // TargetId carries two log texts joined by "|", and AuxValue names the marker to count
            // from.
            QueueRemoteObservation(
                prefix + "_ClientRepairRequestLogged",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientRepairRequestLogged",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_log_marker_count_after_at_least",
                    AuxValue = forcedMarker,
                    TargetId = "[SIEGE] Client: missing lord repair request|[LORDSYNC] Client requested full sync",
                    ExpectedInt = 1,
                    TimeoutSeconds = 10f
                },
                "checking client repair request log after forced miss");

            // After the lord is repaired, the break-in is retried as the ghost, and both the host
            // merged defense and the client wait are checked.
            _steps.Enqueue(repairSteps.WatchClientMemberLordRepaired);
            _steps.Enqueue(repairSteps.RetryClientBreakInAsGhost);
            _steps.Enqueue(repairSteps.VerifyHostMergedDefenseActive);
            _steps.Enqueue(repairSteps.WatchClientMergedDefenseWaiting);

            QueueRemoteObservation(
                prefix + "_ClientMergedDefense_WaitMenu",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientMergedDefense_WaitMenu",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "bt_merged_siege_wait",
                    TimeoutSeconds = 10f
                },
                "watching client defender wait menu after repair retry");

            // Requires exactly 0 log entries after the marker that match the "|"-joined break-in,
            // defender-consequence and host-ended texts. It has a short 5-second timeout.
            QueueRemoteObservation(
                prefix + "_ClientNoBreakInExceptionAfterMarker",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientNoBreakInExceptionAfterMarker",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "bt_log_marker_count_after",
                    AuxValue = forcedMarker,
                    TargetId = "target=break_in_menu exception=|join_siege_event_defender_consequence exception=|host-ended-shared-state",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f
                },
                "checking no break-in exception marker after forced miss");

            // The menu is rechecked after rendering settles, so a menu that changes after the
            // first check is still caught.
            _steps.Enqueue(repairSteps.VerifyMenuAfterRenderSettle);

            // The client leaves the defense. The menu is reopened, and the client leaves once more
            // so any aftermath context left by the first leave is also exited.
            QueueRemoteObservation(
                prefix + "_ClientCleanup_LeavesSettlement",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanup_LeavesSettlement",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "leave_siege_defense",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                },
                "client leaving defender cleanup context");

            _steps.Enqueue(repairSteps.ReopenMenuAfterLeaveCleanup);

            QueueRemoteObservation(
                prefix + "_ClientCleanup_LeavesAfterAftermath",
                new TestCommandPacket
                {
                    TestId = prefix + "_ClientCleanup_LeavesAfterAftermath",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "leave_siege_defense",
                    ExpectedString = "",
                    TimeoutSeconds = 8f
                },
                "client leaving any defender aftermath context");

            // The same host and client encounter and map-event checks as in the stability
            // scenario, prefixed so results stay separate per run.
            QueueHostLocal(prefix + "_Cleanup_HostNoEncounter",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0
                });
            QueueHostLocal(prefix + "_Cleanup_HostNoMapEvent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                });
            QueueHostLocal(prefix + "_Cleanup_GhostNoMapEvent",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_map_event_active",
                    ExpectedInt = 0
                });
            QueueRemoteObservation(
                prefix + "_Cleanup_ClientNoEncounter",
                new TestCommandPacket
                {
                    TestId = prefix + "_Cleanup_ClientNoEncounter",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_encounter_active",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client encounter state after defender cleanup");
            QueueRemoteObservation(
                prefix + "_Cleanup_ClientNoMapEvent",
                new TestCommandPacket
                {
                    TestId = prefix + "_Cleanup_ClientNoMapEvent",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0,
                    TimeoutSeconds = 8f
                },
                "watching client map event state after defender cleanup");
        }
        /// <summary>
        /// Queues a two-step mirror test. The host starts an AI siege and the client must see it,
        /// then the host force-ends it and the client must see it end. Unlike the defender
        /// scenario, the lord is placed and held but its AI is not frozen.
        /// </summary>
        private void QueueHostAiSiegeMirrorStartEnd()
        {
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget target = GetSiegeStateSmokeTarget("");
                if (target == null ||
                    !TryResolveSiegeStateSmokeTarget(target, out Settlement settlement, out MobileParty lordParty))
                {
                    RecordSkip("SiegeState_HostAiSiege_ClientMirrorStart", "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                // A siege is started only when the settlement has none. The lord is moved to the
                // gate and set to hold first, then made the besieger.
                if (settlement.SiegeEvent == null)
                {
                    lordParty.Position = settlement.GatePosition;
                    lordParty.SetMoveModeHold();
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, lordParty);
                }

                // A full sync precedes the client observation, which expects siege_active 1 within
                // 15 seconds.
                SiegeSyncBehavior.Instance?.SendFullSync();
                StartRemoteObservation(
                    "SiegeState_HostAiSiege_ClientMirrorStart",
                    new TestCommandPacket
                    {
                        TestId = "SiegeState_HostAiSiege_ClientMirrorStart",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    },
                    $"started host AI siege at {settlement.Name} with {lordParty.Name}");
            });

            // The end step reuses the cached fixture. When the fixture does not resolve, it
            // advances without recording a skip, so no result entry appears for this test in that
            // case.
            _steps.Enqueue(() =>
            {
                SiegeSmokeTarget target = _cachedSiegeSmokeTarget;
                if (target == null ||
                    !TryResolveSiegeStateSmokeTarget(target, out Settlement settlement, out MobileParty lordParty))
                {
                    RunNextStep();
                    return;
                }

                // The siege is forced to end and the request is logged. The client must then
                // report siege_active 0 for the settlement within 15 seconds. No full sync is sent
                // here before the observation.
                ForceEndSiegeForTest(settlement, lordParty, "SiegeState_HostAiSiege_CleanupRequested");
                global::Diagnostics.DiagnosticLog2.Write(
                    $"[BT TEST] SiegeState_HostAiSiege_CleanupRequested: requested host AI siege cleanup for {settlement.StringId}");
                StartRemoteObservation(
                    "SiegeState_HostAiSiege_CleanupRequested",
                    new TestCommandPacket
                    {
                        TestId = "SiegeState_HostAiSiege_CleanupRequested",
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 0,
                        TimeoutSeconds = 15f
                    },
                    $"waiting for client mirror cleanup at {settlement.Name}");
            });
        }
    }
}
