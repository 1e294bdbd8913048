/*
 * Drives two end-to-end siege scenarios between a host and one connected client: one where an AI
 * lord besieges a settlement and the client's party joins as a merged attacker before the host
 * forces an attacker win, and one where the host sits inside the besieged settlement as defender,
 * the client breaks in, and the host forces a defender win. Each public-facing method only
 * enqueues lambdas onto `_steps`, so nothing runs until the queue is drained, and each step either
 * finishes with `RunNextStep()` or hands off to an observation or host-local runner. The first
 * step of each scenario picks and prepares the fixture. Every later step reads the shared
 * `_cachedSiegeSmokeTarget` and skips when it is null. In the attacker flow, `candidate.Label`
 * carries the settlement's original owner clan id from the first step to the owner checks. Each
 * scenario ends by tearing the siege down, clearing `_cachedSiegeSmokeTarget`, and queuing host
 * and client checks that no encounter or map event remains.
 */
using System;
using System.Linq;
using BannerlordTogether.Network;
using LiteNetLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.BuildingTypes;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Enqueues the AI-led attacker scenario in a fixed order. The AI siege is started and
        /// mirrored first. Next the client joins the AI camp, the host merges the ghost as an
        /// attacker, and both sides are seen waiting. Then the live assault runs and an attacker
        /// win is forced and checked against the recorded owner. Teardown comes last. Later steps
        /// depend on the state earlier ones leave behind, so reordering the enqueues would make
        /// them skip or fail.
        /// </summary>
        private void QueueAiLedMergedLiveAssaultAttackerWin()
        {
            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_HostAiSiege_ClientMirrorStart";
                // An empty preferred id leaves the choice of fortification to the picker. Both a
                // target and a resolvable settlement/party pair are required before anything is
                // mutated.
                var candidate = GetSiegeStateSmokeTarget(preferredSettlementId: "");
                if (candidate == null || !TryResolveSiegeStateSmokeTarget(candidate, out var settlement, out var party))
                {
                    // A skip still advances the queue, so a missing fixture makes every later step
                    // of this scenario skip rather than stall.
                    RecordSkip(testId, "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                // Records the owner clan id before any siege starts. The attacker-win steps pass
                // only if the owner afterwards differs from this value, so an owner with no clan
                // stores "" and makes those checks fail.
                candidate.Label = settlement.OwnerClan?.StringId ?? "";
                try
                {
                    EnsureHostileSiegeFixture(settlement, party, testId);
                    // The AI party is parked at the gate and held so it cannot wander off before
                    // the siege event starts.
                    party.Position = settlement.GatePosition;
                    party.SetMoveModeHold();
                    FreezePartyAiForE2E(party, testId);
                    // These AI flag calls are each wrapped separately, so an exception from either
                    // one is discarded and the fixture setup carries on.
                    try { party.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { party.Ai.SetDoNotAttackMainParty(9999); } catch { }
                    // A siege is started only when none exists, which avoids creating a second
                    // siege event on a settlement that is already under siege.
                    if (settlement.SiegeEvent == null)
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, party);
                    }

                    var mainParty = MobileParty.MainParty;
                    // Checks after the siege start, because the besieger camp only exists once
                    // `StartSiegeEvent` has taken effect. Without a camp, the client has nothing
                    // to join in the next step.
                    if (mainParty == null || settlement.SiegeEvent?.BesiegerCamp == null)
                    {
                        RecordFailure(
                            testId,
                            new TestCommandPacket
                            {
                                TargetKind = TestTargetKind.Campaign,
                                Key = "main_party_siege_settlement_id",
                                ExpectedString = settlement.StringId
                            },
                            "host-ai-led-siege",
                            settlement.StringId,
                            "",
                            "main party or besieger camp missing after AI siege start");
                        RunNextStep();
                        return;
                    }

                    // The host's main party is also moved to the gate and held, then a full siege
                    // sync is pushed so the client can mirror the new siege before the observation
                    // below starts.
                    mainParty.Position = settlement.GatePosition;
                    mainParty.SetMoveModeHold();
                    SiegeSyncBehavior.Instance?.SendFullSync();
                }
                catch (Exception ex)
                {
                    // If setup threw partway, the half-built siege is forced down and the party's
                    // AI is unfrozen so later scenarios do not start against a frozen lord or a
                    // stale siege. Errors from the force-end are discarded so the failure can
                    // still be recorded.
                    try { ForceEndSiegeForTest(settlement, party, testId); } catch { }
                    UnfreezePartyAiForE2E(party, testId);
                    RecordFailure(
                        testId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_siege_settlement_id",
                            ExpectedString = settlement.StringId
                        },
                        "host-ai-led-siege",
                        settlement.StringId,
                        "",
                        ex.GetBaseException().Message);
                    RunNextStep();
                    return;
                }

                // Hands control to the remote observation. The client must report `siege_active`
                // == 1 for this settlement within 15 seconds.
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                }, "mirroring AI-led attacker siege at " + settlement.StringId);
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_ClientAttacker_GhostJoinsAiCamp";
                // Reuses the cached target from the first step rather than picking again, so every
                // step works on the same settlement. The settlement must still exist by id.
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null || Settlement.Find(candidate.SettlementId) == null)
                {
                    RecordSkip(testId, "no AI-led siege fixture from mirror-ready step");
                    RunNextStep();
                    return;
                }

                // The client is told to mutate its own state by joining the siege as attacker and
                // push it to the host. The host then watches the client's ghost party until its
                // siege settlement id matches, waiting up to 15 seconds.
                var clientCommand = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "join_siege_as_attacker",
                    ExpectedString = candidate.SettlementId,
                    TimeoutSeconds = 8f
                };
                var hostObservation = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_siege_settlement_id",
                    ExpectedString = candidate.SettlementId,
                    TimeoutSeconds = 15f
                };
                StartClientMutationHostObservation(testId, clientCommand, hostObservation, "client joining AI-led attacker siege at " + candidate.SettlementId);
            });

            // Queues a marker step between the client join and the merge request. The ghost-click
            // merge below only runs after it.
            QueueHostAiLedMergedAttackerWaitMarker("SiegeLiveAssaultAiLed");
            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_MergedAttacker_RequestAccepted";
                var candidate = _cachedSiegeSmokeTarget;
                // Resolves the settlement and party again from the cache. If the AI party can no
                // longer be resolved, the merge is not attempted and the step is skipped.
                if (candidate == null || !TryResolveSiegeStateSmokeTarget(candidate, out var settlement, out var party))
                {
                    RecordSkip(testId, "no AI-led siege fixture from client join step");
                    RunNextStep();
                    return;
                }

                var ghost = FindTestGhostParty();
                var mainParty = MobileParty.MainParty;
                // Counted in `_total` here because this step records its own pass or failure
                // inline instead of through an observation runner.
                _total++;

                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString()
                };

                var handled = false;
                var error = "";
                try
                {
                    // Simulates the host clicking the client's ghost party to merge into the
                    // siege. If `SiegeSyncBehavior.Instance` is null the result is false, and an
                    // exception is captured rather than thrown, so both cases fall into the
                    // failure branch below.
                    handled = SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(ghost, mainParty) ?? false;
                }
                catch (Exception ex)
                {
                    error = ex.GetBaseException().Message;
                }

                if (!handled)
                {
                    RecordFailure(
                        testId,
                        cmd,
                        "host-ai-led-merge-request",
                        cmd.ExpectedString,
                        "",
                        string.IsNullOrEmpty(error) ? "AI-led merged siege ghost-click request was not handled" : error);
                    RunNextStep();
                    return;
                }

                RecordPass(testId, cmd, "host-ai-led-merge-request", "handled", "handled");
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_HostMergedAttacker_Active";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no AI-led siege fixture from merge request step");
                    RunNextStep();
                    return;
                }

                _total++;
                // A handled click alone does not prove the merge took effect. This observation
                // waits up to 20 seconds for the host's merged mode to read Attacker.
                StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 20f
                });
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_HostAiLedWaiting";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no AI-led siege fixture from merge active step");
                    RunNextStep();
                    return;
                }

                _total++;
                // The host must also report that the AI-led merged attacker is waiting (value 1),
                // meaning the host side is held while the AI leads the siege.
                StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "host_merged_siege_ai_led_waiting",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                });
            });

            // Queues a log check for the host's wait state. It runs after the host waiting
            // observation and before the client one.
            QueueHostAiLedMergedAttackerWaitBadLogCheck("SiegeLiveAssaultAiLed");

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_ClientMergedAttacker_Waiting";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no AI-led siege fixture from host wait step");
                    RunNextStep();
                    return;
                }

                // The client side must independently show the merged attacker waiting mode, so
                // host and client agreement on the wait is checked from both ends.
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.Attacker.ToString(),
                    TimeoutSeconds = 20f
                }, "watching client merged attacker wait in AI-led siege at " + candidate.SettlementId);
            });

            // The live assault itself runs here, before the host checks below that the assault is
            // still active.
            _steps.Enqueue(RunAiLedLiveAssaultTest);

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_HostSettlement_AssaultActive";
                var candidate = _cachedSiegeSmokeTarget;
                var settlement = candidate == null ? null : Settlement.Find(candidate.SettlementId);
                if (candidate == null || settlement == null)
                {
                    RecordSkip(testId, "no active AI-led assault fixture");
                    RunNextStep();
                    return;
                }

                _total++;
                // Looks first at the settlement party's map event and falls back to the player's
                // map event. The assault may be attached to either, depending on how the host was
                // drawn into it.
                var activeBefore = settlement.Party?.MapEvent ?? MapEvent.PlayerMapEvent;
                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = candidate.SettlementId,
                    Key = "active_siege_assault",
                    ExpectedInt = 1
                };
                // Passing needs all four conditions: an event exists, it is not yet finalized, it
                // is a siege assault, and it belongs to this settlement by ordinal id match. A
                // finished assault or a battle elsewhere both fail here.
                if (activeBefore != null && !activeBefore.IsFinalized && activeBefore.IsSiegeAssault &&
                    string.Equals(activeBefore.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal))
                {
                    RecordPass(testId, cmd, "host-ai-led-live-assault", "1", activeBefore.EventType.ToString());
                }
                else
                {
                    RecordFailure(testId, cmd, "host-ai-led-live-assault", "active siege assault",
                        activeBefore == null ? "none" : string.Format("{0};finalized={1}", activeBefore.EventType, activeBefore.IsFinalized),
                        "AI-led active assault was not still active before forced outcome");
                }
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_AttackerWin_Finalized";
                var candidate = _cachedSiegeSmokeTarget;
                var settlement = candidate == null ? null : Settlement.Find(candidate.SettlementId);
                MobileParty party = null;
                // Uses the resolver variant that allows a map event, because the AI party is now
                // in battle. If `Settlement.Find` failed, the settlement it returns is used
                // instead. The party is kept for the map event lookup below.
                if (candidate != null && TryResolveSiegeStateSmokeTargetAllowMapEvent(candidate, out var eventSettlement, out var eventParty))
                {
                    if (settlement == null) settlement = eventSettlement;
                    party = eventParty;
                }
                if (candidate == null || settlement == null)
                {
                    RecordSkip(testId, "no active AI-led assault fixture");
                    RunNextStep();
                    return;
                }

                // The lookup order is the AI party's event, then the settlement party's, then the
                // player's. The first non-null one is the event whose outcome gets forced.
                var activeEvent = party?.MapEvent ?? settlement.Party?.MapEvent ?? MapEvent.PlayerMapEvent;
                _total++;
                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = candidate.SettlementId,
                    Key = "active_siege_assault",
                    ExpectedInt = 0
                };
                // If the assault already ended on its own, the step does not fail outright. It
                // passes when the owner clan now differs from the recorded one. For example, a
                // Label of clan A with a current owner of clan B records
                // "already-finalized;owner=" followed by clan B's id. If the Label is empty or the
                // owner is unchanged, the step fails.
                if (activeEvent == null || activeEvent.IsFinalized)
                {
                    var ownerId = settlement.OwnerClan?.StringId ?? "";
                    if (!string.IsNullOrEmpty(candidate.Label) &&
                        !string.Equals(ownerId, candidate.Label, StringComparison.Ordinal))
                    {
                        RecordPass(testId, cmd, "host-ai-led-live-assault",
                            "finalized attacker win",
                            (activeEvent == null ? "none" : "already-finalized") + ";owner=" + ownerId);
                    }
                    else
                    {
                        RecordFailure(testId, cmd, "host-ai-led-live-assault",
                            "active assault to finalize or completed attacker win",
                            activeEvent == null ? "none" : "already-finalized",
                            "AI-led active assault map event missing before forced result");
                    }
                    RunNextStep();
                    return;
                }

                try
                {
                    // The winner override is set before finalizing, so that finalization resolves
                    // the battle with the attacker side winning.
                    activeEvent.SetOverrideWinner(BattleSideEnum.Attacker);
                    activeEvent.FinalizeEvent();
                    // Closes the host's player encounter left over from the finished battle. Any
                    // exception is discarded so the result can still be broadcast and recorded.
                    // The defender flow does not make this call.
                    try { PlayerEncounter.Finish(false); } catch { }
                    // The settlement state and a full siege sync are pushed after finalization, so
                    // the client-side wait-clear observations later see the post-battle state.
                    BroadcastSettlement(settlement);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    // Records the winning side and new owner. For example, an attacker win that
                    // transferred the settlement yields "winner=Attacker;owner=" followed by the
                    // new clan's id, or "none" if there is no owner clan.
                    var actual = string.Format("winner={0};owner={1}",
                        activeEvent.WinningSide,
                        settlement.OwnerClan?.StringId ?? "none");
                    RecordPass(testId, cmd, "host-ai-led-live-assault", "finalized attacker win", actual);
                }
                catch (Exception ex)
                {
                    RecordFailure(testId, cmd, "host-ai-led-live-assault", "finalized attacker win", "", ex.GetBaseException().Message);
                }
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_SettlementOwner_Changed";
                var candidate = _cachedSiegeSmokeTarget;
                var settlement = candidate == null ? null : Settlement.Find(candidate.SettlementId);
                if (candidate == null || settlement == null)
                {
                    RecordSkip(testId, "no AI-led live assault fixture after finalization");
                    RunNextStep();
                    return;
                }

                _total++;
                // "changed" is only a label in the packet. The real check below compares the live
                // owner against `candidate.Label`.
                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "owner_clan_id",
                    ExpectedString = "changed"
                };
                var ownerId = settlement.OwnerClan?.StringId ?? "";
                // An empty Label cannot prove a change, so it always fails. Otherwise the step
                // passes only when the current owner id differs from the recorded one by ordinal
                // comparison.
                if (!string.IsNullOrEmpty(candidate.Label) &&
                    !string.Equals(ownerId, candidate.Label, StringComparison.Ordinal))
                {
                    RecordPass(testId, cmd, "host-ai-led-live-assault", "not " + candidate.Label, ownerId);
                }
                else
                {
                    RecordFailure(testId, cmd, "host-ai-led-live-assault", "not " + candidate.Label, ownerId,
                        "AI-led attacker victory did not change settlement owner");
                }
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_ClientMergedAttacker_WaitClears";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no AI-led live assault fixture after finalization");
                    RunNextStep();
                    return;
                }

                // An empty expected string means the client's merged waiting mode must be cleared
                // within 20 seconds once the battle is over.
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 20f
                }, "watching client AI-led merged attacker wait clear at " + candidate.SettlementId);
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_HostMergedAttacker_Clears";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no AI-led live assault fixture after wait clear");
                    RunNextStep();
                    return;
                }

                _total++;
                // The host's merged mode must also clear to empty. The shorter 10-second timeout
                // allows for it usually having cleared while the client observation waited.
                StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                });
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultAiLed_Cleanup";
                var candidate = _cachedSiegeSmokeTarget;
                // Cleanup is skipped only when there is no cached target or the settlement is
                // gone. It is not skipped when the siege already ended.
                if (candidate == null || Settlement.Find(candidate.SettlementId) == null)
                {
                    RecordSkip(testId, "no AI-led live assault fixture to clean up");
                    RunNextStep();
                    return;
                }

                var settlement = Settlement.Find(candidate.SettlementId);
                MobileParty party;
                Settlement eventSettlement;
                // The resolver's return value is ignored here. The party only decides whether the
                // AI is unfrozen below.
                TryResolveSiegeStateSmokeTargetAllowMapEvent(candidate, out eventSettlement, out party);
                if (settlement != null)
                {
                    // The siege is forced down before the AI is unfrozen, so the lord cannot act
                    // on a live siege once its decisions resume.
                    ForceEndSiegeForTest(settlement, party, testId);
                }
                if (party != null)
                {
                    UnfreezePartyAiForE2E(party, testId);
                }
                // Detaches the host's main party from any besieger camp it joined. Any exception
                // is discarded so the cache is still cleared.
                try { MobileParty.MainParty.BesiegerCamp = null; } catch { }
                // Clearing the cache before the check makes the following steps and any later
                // scenario start without this fixture.
                _cachedSiegeSmokeTarget = null;
                // Finishes through a host-local check that the main party no longer has a map
                // event.
                RunHostLocal(testId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                }, "host-ai-led-cleanup");
            });

            // Queued post-cleanup checks: no host encounter, no host map event, and no ghost map
            // event, checked locally. The client encounter and map event are then checked remotely
            // with 8-second timeouts.
            QueueHostLocal("SiegeLiveAssaultAiLed_Cleanup_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeLiveAssaultAiLed_Cleanup_HostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0
            });
            QueueHostLocal("SiegeLiveAssaultAiLed_Cleanup_GhostNoMapEvent", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_map_event_active",
                ExpectedInt = 0
            });
            QueueRemoteObservation("SiegeLiveAssaultAiLed_Cleanup_ClientNoEncounter", new TestCommandPacket
            {
                TestId = "SiegeLiveAssaultAiLed_Cleanup_ClientNoEncounter",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client encounter state after AI-led live assault cleanup");
            QueueRemoteObservation("SiegeLiveAssaultAiLed_Cleanup_ClientNoMapEvent", new TestCommandPacket
            {
                TestId = "SiegeLiveAssaultAiLed_Cleanup_ClientNoMapEvent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client map event state after AI-led live assault cleanup");
        }

        /// <summary>
        /// Enqueues the defender scenario. The host's main party enters the besieged settlement,
        /// then the client breaks in and the host merges it as a defender inside the settlement.
        /// Both sides are then seen waiting, the live assault runs, a defender win is forced and
        /// the owner is expected to stay the same, and the siege is torn down. As in the attacker
        /// flow, later steps rely on the cached target and state from earlier ones.
        /// </summary>
        private void QueueMergedDefenderLiveAssaultDefenderWin()
        {
            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_HostAiSiege_ClientMirrorStart";
                var candidate = GetSiegeStateSmokeTarget(preferredSettlementId: "");
                if (candidate == null || !TryResolveSiegeStateSmokeTarget(candidate, out var settlement, out var party))
                {
                    RecordSkip(testId, "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                try
                {
                    // Builds the same hostile, frozen AI siege as the attacker scenario. This time
                    // the host's main party is put on the defending side instead of at the gate.
                    EnsureHostileSiegeFixture(settlement, party, testId);
                    party.Position = settlement.GatePosition;
                    party.SetMoveModeHold();
                    FreezePartyAiForE2E(party, testId);
                    try { party.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { party.Ai.SetDoNotAttackMainParty(9999); } catch { }
                    if (settlement.SiegeEvent == null)
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, party);
                    }

                    string actual;
                    // Places the host inside the settlement as defender. On failure, the helper's
                    // explanation becomes the failure detail, and the actual value is the
                    // settlement the main party is currently in, or "" if none.
                    if (!TryEnterHostSiegeDefenseForTest(settlement, testId, out actual))
                    {
                        RecordFailure(
                            testId,
                            new TestCommandPacket
                            {
                                TargetKind = TestTargetKind.Campaign,
                                Key = "main_party_current_settlement_id",
                                ExpectedString = settlement.StringId
                            },
                            "host-defender-live-assault",
                            settlement.StringId,
                            MobileParty.MainParty?.CurrentSettlement?.StringId ?? "",
                            actual);
                        RunNextStep();
                        return;
                    }
                    SiegeSyncBehavior.Instance?.SendFullSync();
                }
                catch (Exception ex)
                {
                    // If setup threw, the siege is forced down and the AI unfrozen, as in the
                    // attacker flow. The failure is recorded against `siege_active` because the
                    // exception could have come from any point in siege setup.
                    try { ForceEndSiegeForTest(settlement, party, testId); } catch { }
                    UnfreezePartyAiForE2E(party, testId);
                    RecordFailure(
                        testId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Settlement,
                            TargetId = settlement.StringId,
                            Key = "siege_active",
                            ExpectedInt = 1
                        },
                        "host-defender-live-assault",
                        "siege active",
                        "",
                        ex.GetBaseException().Message);
                    RunNextStep();
                    return;
                }

                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 15f
                }, "mirroring defender live-assault siege at " + settlement.StringId);
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_ClientBreakIn_GhostInsideSettlement";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null || Settlement.Find(candidate.SettlementId) == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture from mirror-ready step");
                    RunNextStep();
                    return;
                }

                // The client breaks in to join the defense. The host then waits up to 20 seconds
                // for the ghost party's current settlement to equal the besieged one, showing the
                // client is inside the walls.
                var clientCommand = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "break_in_to_siege_defense",
                    ExpectedString = candidate.SettlementId,
                    TimeoutSeconds = 10f
                };
                var hostObservation = new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_current_settlement_id",
                    ExpectedString = candidate.SettlementId,
                    TimeoutSeconds = 20f
                };
                StartClientMutationHostObservation(testId, clientCommand, hostObservation,
                    "client breaking in for defender live assault at " + candidate.SettlementId);
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_HostMergedDefense_Active";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture from break-in step");
                    RunNextStep();
                    return;
                }

                _total++;
                // The host's merged mode must become DefenderInsideSettlement, the defender
                // counterpart of the Attacker mode checked in the other scenario.
                StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 20f
                });
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_ClientMergedDefense_Waiting";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture from host active step");
                    RunNextStep();
                    return;
                }

                // The client must show the same defender waiting mode before the assault starts,
                // so both ends agree before the battle runs.
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 20f
                }, "watching client merged defender wait before live assault at " + candidate.SettlementId);
            });

            // Runs the defender-side live assault between the pre-assault wait checks and the
            // forced outcome.
            _steps.Enqueue(RunDefenderLiveAssaultTest);

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_DefenderWin_Finalized";
                var candidate = _cachedSiegeSmokeTarget;
                // Skips unless the target resolves with a map event allowed. The resolved
                // settlement is then used directly instead of a separate `Settlement.Find`.
                if (candidate == null || !TryResolveSiegeStateSmokeTargetAllowMapEvent(candidate, out var settlement, out var party))
                {
                    RecordSkip(testId, "no active defender live-assault fixture");
                    RunNextStep();
                    return;
                }

                // Same lookup order as the attacker flow: the AI party's event first, then the
                // settlement party's, then the player's.
                var activeEvent = party.MapEvent ?? settlement.Party?.MapEvent ?? MapEvent.PlayerMapEvent;
                _total++;
                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = candidate.SettlementId,
                    Key = "active_siege_assault",
                    ExpectedInt = 0
                };
                // Unlike the attacker flow, an assault that is missing or already finalized always
                // fails here. No ownership result is accepted in its place.
                if (activeEvent == null || activeEvent.IsFinalized)
                {
                    RecordFailure(testId, cmd, "host-defender-live-assault", "active assault to finalize", activeEvent == null ? "none" : "already-finalized",
                        "defender-side active assault map event missing before forced result");
                    RunNextStep();
                    return;
                }

                try
                {
                    // The defender side is set as winner before finalizing, so finalization
                    // resolves the battle with the defenders holding the settlement.
                    activeEvent.SetOverrideWinner(BattleSideEnum.Defender);
                    activeEvent.FinalizeEvent();
                    // Pushes settlement and siege state to the client after the outcome, so its
                    // wait-clear observation below can complete.
                    BroadcastSettlement(settlement);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    var actual = string.Format("winner={0};owner={1}",
                        activeEvent.WinningSide,
                        settlement.OwnerClan?.StringId ?? "none");
                    RecordPass(testId, cmd, "host-defender-live-assault", "finalized defender win", actual);
                }
                catch (Exception ex)
                {
                    RecordFailure(testId, cmd, "host-defender-live-assault", "finalized defender win", "", ex.GetBaseException().Message);
                }
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_SettlementOwner_Unchanged";
                var candidate = _cachedSiegeSmokeTarget;
                var settlement = candidate == null ? null : Settlement.Find(candidate.SettlementId);
                if (candidate == null || settlement == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture after finalization");
                    RunNextStep();
                    return;
                }

                _total++;
                var cmd = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "owner_clan_id",
                    ExpectedString = candidate.Label
                };
                var ownerId = settlement.OwnerClan?.StringId ?? "";
                // A defender win passes only when the owner id still equals `candidate.Label`
                // exactly. Any change of owner is treated as the defender victory having changed
                // hands wrongly.
                if (string.Equals(ownerId, candidate.Label, StringComparison.Ordinal))
                {
                    RecordPass(testId, cmd, "host-defender-live-assault", candidate.Label, ownerId);
                }
                else
                {
                    RecordFailure(testId, cmd, "host-defender-live-assault", candidate.Label, ownerId,
                        "defender victory changed settlement owner");
                }
                RunNextStep();
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_ClientMergedDefense_WaitClears";
                var candidate = _cachedSiegeSmokeTarget;
                if (candidate == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture after finalization");
                    RunNextStep();
                    return;
                }

                // Expects the client's merged waiting mode to clear to empty within 20 seconds
                // after the defender win.
                StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = candidate.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 20f
                }, "watching client merged defender wait clear at " + candidate.SettlementId);
            });

            _steps.Enqueue(() =>
            {
                var testId = "SiegeLiveAssaultDefender_Cleanup";
                var candidate = _cachedSiegeSmokeTarget;
                var settlement = candidate == null ? null : Settlement.Find(candidate.SettlementId);
                if (candidate == null || settlement == null)
                {
                    RecordSkip(testId, "no defender live-assault fixture to clean up");
                    RunNextStep();
                    return;
                }

                MobileParty party;
                Settlement eventSettlement;
                // The resolver's result is ignored. `party` is passed to the teardown calls below
                // whatever the resolver found.
                TryResolveSiegeStateSmokeTargetAllowMapEvent(candidate, out eventSettlement, out party);
                // The siege is ended first, then the AI is unfrozen, and only after that does the
                // host's main party leave the settlement defense. This keeps the lord from acting
                // on a live siege and keeps the host from leaving mid-siege.
                ForceEndSiegeForTest(settlement, party, testId);
                UnfreezePartyAiForE2E(party, testId);
                LeaveHostSiegeDefenseForTest(settlement, testId);
                // Clears the shared target so later scenarios pick a fresh fixture. The host-local
                // check then requires the main party to have no map event.
                _cachedSiegeSmokeTarget = null;
                RunHostLocal(testId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                }, "host-defender-live-assault-cleanup");
            });

            // Post-cleanup checks for this scenario: the host has no player encounter, and the
            // client reports no main-party map event within 8 seconds.
            QueueHostLocal("SiegeLiveAssaultDefender_Cleanup_HostNoEncounter", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_encounter_active",
                ExpectedInt = 0
            });
            QueueRemoteObservation("SiegeLiveAssaultDefender_Cleanup_ClientNoMapEvent", new TestCommandPacket
            {
                TestId = "SiegeLiveAssaultDefender_Cleanup_ClientNoMapEvent",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "main_party_map_event",
                ExpectedInt = 0,
                TimeoutSeconds = 8f
            }, "watching client map event state after defender live assault cleanup");
        }
    }
}
