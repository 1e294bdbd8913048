/*
 * Step methods for a host-driven siege test sequence, run on the host. Almost every step reads the
 * owner's `_cachedSiegeSmokeTarget` and records a skip when it is missing. Otherwise it either
 * queues an observation packet for the host or a client, or acts on the campaign and records a
 * pass or failure itself. Direct-result and skip paths call `RunNextStep`; observation paths hand
 * control to `StartHostObservation`, `StartRemoteObservation` or
 * `StartClientMutationHostObservation` instead. Shared owner state links the steps: `_total`,
 * `_log` and `_spNativeLiveSiegeDeploymentAssertionsEnabled`, which `RunSpNativeAttackInvoke`
 * clears on any failure so the deployment steps that follow skip.
 */
using HarmonyLib;
using BannerlordTogether;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using BannerlordTogether.SpNativeBattle;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class AttackerScenarioState
        {
            /// <summary>
            /// Builds a live siege with the host as defender, then asks the client to confirm it
            /// mirrors it. The target comes from `GetSiegeStateSmokeTarget` filtered by
            /// `SettlementFilter` rather than from the cache. The AI leader is frozen at the gate,
            /// a siege is started or reused, preparation is completed, engines are seeded if a role
            /// is set, and the host enters the defense. Success ends with a remote observation
            /// instead of `RunNextStep`. Any exception force-ends the siege and unfreezes the AI
            /// before recording failure.
            /// </summary>
            internal void RunHostSiegeMirrorStart()
            {
                string siegeTestId = Prefix + "_HostAiSiege_ClientMirrorStart";
                BannerlordTogether.Testing.HostTestBehavior.SiegeSmokeTarget siegeTarget = Host.GetSiegeStateSmokeTarget(SettlementFilter);
                // Short-circuit order means `TryResolveSiegeStateSmokeTarget` is never called with
                // a null target; either miss becomes a skip, not a failure.
                if (siegeTarget == null || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(siegeTarget, out Settlement settlement, out MobileParty aiSiegeLeader))
                {
                    Host.RecordSkip(siegeTestId, "no clean fortification and AI lord party fixture found");
                    Host.RunNextStep();
                    return;
                }
                // Every campaign mutation sits inside this try, so the catch below can undo the
                // siege and the AI freeze whichever step threw.
                try
                {
                    BannerlordTogether.Testing.HostTestBehavior.EnsureHostileSiegeFixture(settlement, aiSiegeLeader, siegeTestId);
                    // The besieging leader is moved onto the settlement's gate position and told
                    // to hold, so it stays at the walls while the rest of the fixture is built.
                    aiSiegeLeader.Position = settlement.GatePosition;
                    aiSiegeLeader.SetMoveModeHold();
                    BannerlordTogether.Testing.HostTestBehavior.FreezePartyAiForE2E(aiSiegeLeader, siegeTestId);
                    // Each AI tweak has its own try, so a failure in one is only logged and
                    // neither blocks the other nor aborts the fixture.
                    try
                    {
                        aiSiegeLeader.Ai.SetDoNotMakeNewDecisions(true);
                    }
                    catch (Exception decisionEx)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + siegeTestId + ": SetDoNotMakeNewDecisions failed party=" + aiSiegeLeader.StringId + " ex=" + decisionEx.GetBaseException().Message);
                    }
                    try
                    {
                        aiSiegeLeader.Ai.SetDoNotAttackMainParty(9999);
                    }
                    catch (Exception doNotAttackEx)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + siegeTestId + ": SetDoNotAttackMainParty failed party=" + aiSiegeLeader.StringId + " ex=" + doNotAttackEx.GetBaseException().Message);
                    }

                    // A siege event already running on the settlement is reused; a new one is
                    // started only when there is none, with the frozen leader as besieger.
                    if (settlement.SiegeEvent == null)
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, aiSiegeLeader);

                    // The boolean result is ignored here; only the diagnostic text goes into the
                    // log line below, so preparation failure does not stop the test.
                    BannerlordTogether.Testing.HostTestBehavior.TrySetHostSiegePreparationComplete(settlement, siegeTestId, out string preparationDiagnostic);
                    // Keeps the value `not-requested` in the log whenever `AttackerRole` is `None`
                    // and no engines are seeded.
                    string hostDefenderEngineDiagnostic = "not-requested";
                    if (AttackerRole != AttackerRole.None)
                    {
                        HostTestBehavior.TrySeedHostSiegeEnginesForTest(settlement, siegeTestId, AttackerRole, out hostDefenderEngineDiagnostic);
                    }
                    global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + siegeTestId + ": host defender siege prepared settlement=" + settlement.StringId + " leader=" + aiSiegeLeader.StringId + " preparation=" + preparationDiagnostic + " engines=" + hostDefenderEngineDiagnostic);

                    // Failure here means the host could not be placed in the siege defense; the
                    // packet records the expected settlement against the main party's current
                    // settlement, or an empty string when it has none.
                    if (!BannerlordTogether.Testing.HostTestBehavior.TryEnterHostSiegeDefenseForTest(settlement, siegeTestId, out string sceneDiagnostic))
                    {
                        Host.RecordFailure(siegeTestId,
                            new TestCommandPacket
                            {
                                TargetKind = TestTargetKind.Campaign,
                                Key = "main_party_current_settlement_id",
                                ExpectedString = settlement.StringId
                            },
                            "host-defender-live-siege",
                            settlement.StringId,
                            MobileParty.MainParty?.CurrentSettlement?.StringId ?? "",
                            sceneDiagnostic);
                        Host.RunNextStep();
                        return;
                    }

                    // Pushes full siege state to connected peers before the client is asked to
                    // observe it; with no `SiegeSyncBehavior` instance nothing is sent.
                    SiegeSyncBehavior.Instance?.SendFullSync();
                }
                catch (Exception ex)
                {
                    // Cleanup is guarded separately, so a cleanup error is only logged and the
                    // original exception's base message is still the one recorded.
                    try
                    {
                        BannerlordTogether.Testing.HostTestBehavior.ForceEndSiegeForTest(settlement, aiSiegeLeader, siegeTestId);
                    }
                    catch (Exception cleanupEx)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + siegeTestId + ": ForceEndSiegeForTest cleanup failed settlement=" + settlement.StringId + " party=" + aiSiegeLeader.StringId + " ex=" + cleanupEx.GetBaseException().Message);
                    }
                    // Runs after the forced end, so the leader gets AI control back even when
                    // `ForceEndSiegeForTest` itself failed.
                    BannerlordTogether.Testing.HostTestBehavior.UnfreezePartyAiForE2E(aiSiegeLeader, siegeTestId);
                    Host.RecordFailure(siegeTestId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Settlement,
                            TargetId = settlement.StringId,
                            Key = "siege_active",
                            ExpectedInt = 1
                        }, "host-defender-live-siege",
                        "siege active", "", ex.GetBaseException().Message);
                    Host.RunNextStep();
                    return;
                }

                // Only reached on success; the client must report the settlement's `siege_active`
                // as 1 within 15 seconds.
                Host.StartRemoteObservation(siegeTestId,
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1,
                        TimeoutSeconds = 15f
                    }, "mirroring defender live siege at " + settlement.StringId);
            }
            /// <summary>
            /// Has the client break into the besieged settlement, then checks on the host that the
            /// client's ghost party reports that settlement as its current one. Besides the null
            /// check, it requires that the cached settlement id still resolves through
            /// `Settlement.Find`. The mutation has 10 seconds and the ghost observation 20 seconds.
            /// </summary>
            internal void RunClientBreakIn()
            {
                string siegeTestId = Prefix + "_ClientBreakIn_GhostInsideSettlement";
                BannerlordTogether.Testing.HostTestBehavior.SiegeSmokeTarget siegeTarget = Host._cachedSiegeSmokeTarget;
                // Either a missing cache or an id that no longer resolves counts as a skip, not a
                // failure.
                if (siegeTarget == null || Settlement.Find(siegeTarget.SettlementId) == null)
                {
                    Host.RecordSkip(siegeTestId, "no defender live siege fixture from mirror-ready step");
                    Host.RunNextStep();
                    return;
                }
                Host.StartClientMutationHostObservation(siegeTestId,
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.MutateAndPush,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = siegeTarget.SettlementId,
                        Key = "break_in_to_siege_defense",
                        ExpectedString = siegeTarget.SettlementId,
                        TimeoutSeconds = 10f
                    },
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.GhostParty,
                        Key = "ghost_current_settlement_id",
                        ExpectedString = siegeTarget.SettlementId,
                        TimeoutSeconds = 20f
                    },
                    "client breaking in for defender live siege at " + siegeTarget.SettlementId);
            }

            /// <summary>
            /// Host-side check that the merged siege mode becomes `DefenderInsideSettlement` within
            /// 20 seconds after the client break-in. Unlike the break-in step, it only checks the
            /// cache for null and does not look the settlement up.
            /// </summary>
            internal void RunHostMergedDefense()
            {
                string siegeTestId = Prefix + "_HostMergedDefense_Active";
                BannerlordTogether.Testing.HostTestBehavior.SiegeSmokeTarget siegeTarget = Host._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Host.RecordSkip(siegeTestId, "no defender live siege fixture from break-in step");
                    Host.RunNextStep();
                    return;
                }
                // Counted on the host because `StartHostObservation` follows; the client-observed
                // steps around it do not increment `_total`.
                Host._total++;
                Host.StartHostObservation(siegeTestId,
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = siegeTarget.SettlementId,
                        Key = "host_merged_siege_active_mode",
                        ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                        TimeoutSeconds = 20f
                    });
            }

            /// <summary>
            /// Client-side counterpart of `RunHostMergedDefense`: the client's
            /// `merged_siege_waiting_mode` must read `DefenderInsideSettlement` within 20 seconds.
            /// </summary>
            internal void RunClientMergedDefenseWait()
            {
                string siegeTestId = Prefix + "_ClientMergedDefense_Waiting";
                BannerlordTogether.Testing.HostTestBehavior.SiegeSmokeTarget siegeTarget = Host._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Host.RecordSkip(siegeTestId, "no defender live siege fixture from host active step");
                    Host.RunNextStep();
                    return;
                }
                Host.StartRemoteObservation(siegeTestId,
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = siegeTarget.SettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                        TimeoutSeconds = 20f
                    }, "watching client merged defender wait at " + siegeTarget.SettlementId);
            }
        }
        /// <summary>
        /// Single-step state holding a test id prefix and the owning behavior; the player's main
        /// party starts an assault on the cached siege settlement and the step checks that an
        /// active siege assault map event follows.
        /// </summary>
        private sealed class HostAttackerAssaultState
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;

            /// <summary>
            /// Resolves the cached target, starts the assault from the main party, then looks for
            /// the resulting map event and grades it synchronously. Pass, failure and exception
            /// paths all fall through to `RunNextStep`; only a missing or unresolvable target
            /// returns early with a skip.
            /// </summary>
            internal void RunHostActiveAssault()
            {
                string siegeTestId = TestIdPrefix + "_HostActiveAssault_MapEvent";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                MobileParty mainParty = MobileParty.MainParty;
                if (siegeTarget == null || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(siegeTarget, out TaleWorlds.CampaignSystem.Settlements.Settlement settlement, out MobileParty hostileSiegeParty))
                {
                    Owner.RecordSkip(siegeTestId, "no merged attacker live siege fixture");
                    Owner.RunNextStep();
                    return;
                }

                // Counted before the try, so an exception still produces one counted failure.
                Owner._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_map_event_type",
                    ExpectedString = TaleWorlds.CampaignSystem.MapEvents.MapEvent.BattleTypes.Siege.ToString()
                };

                try
                {
                    // After the native assault call, the event is looked up first as the player's
                    // map event, then on the main party, then on the settlement's party; the first
                    // non-null one is graded.
                    StartBattleAction.ApplyStartAssaultAgainstWalls(mainParty, settlement);
                    var mapEvent = MapEvent.PlayerMapEvent
                        ?? mainParty?.MapEvent
                        ?? settlement.Party?.MapEvent;
                    string eventType = mapEvent?.EventType.ToString() ?? "";
                    // All four conditions must hold. For example, an event whose type prints
                    // `Siege` but is already finalized yields `activeAssault=False` and a failure.
                    bool siegeAssault = mapEvent != null
                        && !mapEvent.IsFinalized
                        && mapEvent.IsSiegeAssault
                        && string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);

                    // Requires both the printed event type to equal `Siege` and the assault flag;
                    // either alone fails.
                    if (string.Equals(eventType, packet.ExpectedString, StringComparison.Ordinal) && siegeAssault)
                    {
                        Owner.RecordPass(siegeTestId, packet, "host-live-siege", packet.ExpectedString, eventType + ";activeAssault=True");
                    }
                    else
                    {
                        // The expected value carries `;activeAssault=True`, so the report shows
                        // the type and the assault flag side by side with the actual pair.
                        Owner.RecordFailure(siegeTestId, packet, "host-live-siege", packet.ExpectedString + ";activeAssault=True", eventType + ";activeAssault=" + siegeAssault, "native assault did not create expected active siege assault map event");
                    }
                }
                catch (Exception ex)
                {
                    // No event type is available once the call throws, so the actual value is left
                    // empty and the exception's base message is the detail.
                    Owner.RecordFailure(siegeTestId, packet, "host-live-siege", packet.ExpectedString, "", ex.GetBaseException().Message);
                }

                // Reached on pass, failure and exception alike, so this step never waits on an
                // observation.
                Owner.RunNextStep();
            }
        }
        /// <summary>
        /// Same check as `HostAttackerAssaultState`, but the resolved siege party from the fixture
        /// issues the assault. It writes under the same test id suffix, so only `TestIdPrefix`
        /// tells the two apart in reports.
        /// </summary>
        private sealed class HostDefenderAssaultState
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;

            /// <summary>
            /// The lookup order is reversed relative to the attacker variant: the assaulting
            /// party's own map event comes first and the player's map event last, because here the
            /// player is not the one starting the assault.
            /// </summary>
            internal void RunDefenderActiveAssault()
            {
                string siegeTestId = TestIdPrefix + "_HostActiveAssault_MapEvent";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                if (siegeTarget == null || !HostTestBehavior.TryResolveSiegeStateSmokeTarget(siegeTarget, out TaleWorlds.CampaignSystem.Settlements.Settlement settlement, out MobileParty defenderSiegeParty))
                {
                    Owner.RecordSkip(siegeTestId, "no merged defender live siege fixture");
                    Owner.RunNextStep();
                    return;
                }

                Owner._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_map_event_type",
                    ExpectedString = TaleWorlds.CampaignSystem.MapEvents.MapEvent.BattleTypes.Siege.ToString()
                };

                try
                {
                    // The fixture party, not the main party, starts the assault here.
                    StartBattleAction.ApplyStartAssaultAgainstWalls(defenderSiegeParty, settlement);
                    var mapEvent = defenderSiegeParty.MapEvent
                        ?? settlement.Party?.MapEvent
                        ?? MapEvent.PlayerMapEvent;
                    string eventType = mapEvent?.EventType.ToString() ?? "";
                    bool siegeAssault = mapEvent != null
                        && !mapEvent.IsFinalized
                        && mapEvent.IsSiegeAssault
                        && string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);

                    if (string.Equals(eventType, packet.ExpectedString, StringComparison.Ordinal) && siegeAssault)
                    {
                        Owner.RecordPass(siegeTestId, packet, "host-defender-live-siege", packet.ExpectedString, eventType + ";activeAssault=True");
                    }
                    else
                    {
                        Owner.RecordFailure(siegeTestId, packet, "host-defender-live-siege", packet.ExpectedString + ";activeAssault=True", eventType + ";activeAssault=" + siegeAssault, "defender-side native assault did not create expected active siege assault map event");
                    }
                }
                catch (Exception ex)
                {
                    Owner.RecordFailure(siegeTestId, packet, "host-defender-live-siege", packet.ExpectedString, "", ex.GetBaseException().Message);
                }

                Owner.RunNextStep();
            }
        }
        /// <summary>
        /// State for invoking the SP-native attack menu option during a live siege.
        /// `PendingRemoteCommand`, when set, is broadcast to clients before anything else and later
        /// watched through a remote observation. `ExpectedSide` selects both the menu path and the
        /// side the player must be on. `ObservationMessage` labels that observation.
        /// </summary>
        private sealed class SiegeInvokeAttackState
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;
            public TestCommandPacket? PendingRemoteCommand;
            public BattleSideEnum ExpectedSide;
            public string ObservationMessage;

            /// <summary>
            /// Broadcasts any pending client command, prepares a side-correct encounter, opens the
            /// right menu, checks the menu, encounter, battle and player side, and then invokes the
            /// `spnative_attack` option. Every failure path clears
            /// `_spNativeLiveSiegeDeploymentAssertionsEnabled`; this method never sets it. The step
            /// then either watches the client or moves on.
            /// </summary>
            internal void RunSpNativeAttackInvoke()
            {
                string menuTestId = TestIdPrefix + "_HostInvokesSpNativeAttackViaSiegeEncounter";
                Owner._total++;
                bool spNativePacketSent = false;
                var menuPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "current_menu_id",
                    ExpectedString = "encounter",
                    TimeoutSeconds = 20f
                };

                try
                {
                    // The broadcast happens before any host-side checks, so clients receive the
                    // command even when a later check fails; the matching observation is only
                    // started once the invoke succeeds.
                    if (PendingRemoteCommand.HasValue)
                        CoopSession.Server?.BroadcastTestCommand(PendingRemoteCommand.Value);

                    var siegeTarget = Owner._cachedSiegeSmokeTarget;
                    var settlement = siegeTarget == null ? null : Settlement.Find(siegeTarget.SettlementId);
                    if (settlement == null)
                    {
                        // Clearing this flag makes the deployment steps in
                        // `DeploymentRedAssertionsState` skip instead of waiting 45 seconds for a
                        // battle that will not start.
                        Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                        Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu", "settlement", "", "missing cached siege settlement");
                        Owner.RunNextStep();
                        return;
                    }

                    // Failure here is reported with the expected player side and the preparation
                    // diagnostic as the actual value.
                    if (!Owner.TryPrepareHostLiveSiegeEncounterForInvoke(settlement, ExpectedSide, out string spNativePrepDiagnostic))
                    {
                        Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                        Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu",
                            "playerSide=" + ExpectedSide,
                            spNativePrepDiagnostic,
                            "could not prepare side-correct siege encounter before SP-native siege attack invoke");
                        Owner.RunNextStep();
                        return;
                    }

                    // Three cases. An attacker at `InTheLordsHall` sets this to true, so the
                    // strategy menu is not used, the menu is `encounter` and an encounter is
                    // required. Any other attacker uses `menu_siege_strategies` with no encounter
                    // required. A defender always gets `encounter`.
                    bool requireLordsHallSiegeEncounter = ExpectedSide == BattleSideEnum.Attacker && settlement.CurrentSiegeState == Settlement.SiegeState.InTheLordsHall;
                    bool useSiegeStrategyMenu = ExpectedSide == BattleSideEnum.Attacker && !requireLordsHallSiegeEncounter;
                    string menuStringId = useSiegeStrategyMenu ? "menu_siege_strategies" : "encounter";
                    bool requireEncounter = !useSiegeStrategyMenu;

                    // Marks any current encounter's meeting as done before the menu change.
                    if (PlayerEncounter.Current != null)
                        PlayerEncounter.SetMeetingDone();

                    // Activates the menu when none is open and switches to it otherwise.
                    if (Campaign.Current?.CurrentMenuContext == null)
                        GameMenu.ActivateGameMenu(menuStringId);
                    else
                        GameMenu.SwitchToMenu(menuStringId);

                    // Refreshes the encounter after the menu change, so the menu id, encounter and
                    // battle read below reflect the new state.
                    if (PlayerEncounter.Current != null)
                        PlayerEncounter.Update();

                    string menuStringIdNow = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
                    // In the encounter path the side comes from the encounter, or `None` when
                    // there is none. In the strategy-menu path it comes from `PlayerSiege`.
                    BattleSideEnum playerSide = requireEncounter ? (PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.None) : PlayerSiege.PlayerSide;
                    // Whenever an encounter is required, an active battle is required too; the
                    // strategy-menu path needs neither.
                    bool expectBattle = requireEncounter;

                    // Built once and reused in the pass record, both failure records and the side
                    // check, so every outcome carries the same snapshot.
                    string menuPreDiagnostic = "menu=" + menuStringIdNow + ";"
                        + "encounter=" + ((PlayerEncounter.Current != null) ? 1 : 0) + ";"
                        + "battle=" + ((PlayerEncounter.Battle != null) ? 1 : 0) + ";"
                        + "playerSide=" + playerSide + ";"
                        + "expectedSide=" + ExpectedSide + ";"
                        + "lordsHallContinuation=" + (requireLordsHallSiegeEncounter ? 1 : 0) + ";"
                        + "prep=" + spNativePrepDiagnostic;

                    // Any of three mismatches fails: a different current menu id, a missing
                    // encounter when one is required, or a missing battle when one is expected.
                    if (!string.Equals(menuStringIdNow, menuStringId, StringComparison.Ordinal)
                        || (requireEncounter && PlayerEncounter.Current == null)
                        || (expectBattle && PlayerEncounter.Battle == null))
                    {
                        Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                        Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu",
                            expectBattle ? "encounter with active siege battle" : "siege strategy menu",
                            menuPreDiagnostic,
                            "could not reach encounter menu before SP-native siege attack");
                        Owner.RunNextStep();
                        return;
                    }

                    // Catches an encounter or siege that exists but puts the player on the wrong
                    // side, which the menu checks above would not detect.
                    if (playerSide != ExpectedSide)
                    {
                        Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                        Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu", "playerSide=" + ExpectedSide,
                            menuPreDiagnostic,
                            "encounter player side mismatch before SP-native siege attack invoke");
                        Owner.RunNextStep();
                        return;
                    }

                    // Selects the `spnative_attack` option of the currently open menu by id; its
                    // diagnostic is appended to the pass or failure record.
                    if (SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById("spnative_attack", out string spNativeMenuDiagnostic))
                    {
                        Owner.RecordPass(menuTestId, menuPacket, "host-live-siege-menu", "spnative_attack invoked",
                            menuPreDiagnostic + ";" + spNativeMenuDiagnostic + ";" + "inSpNative=" + (CoopSession.InSpNativeBattle ? 1 : 0));
                        // Set only on a successful invoke; it decides whether the pending remote
                        // command is followed by an observation below.
                        spNativePacketSent = true;
                    }
                    else
                    {
                        Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                        Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu", "spnative_attack enabled",
                            menuPreDiagnostic + ";" + spNativeMenuDiagnostic,
                            "UI-faithful SP-native attack menu invoke failed for siege encounter");
                    }
                }
                catch (Exception ex)
                {
                    // Built entirely with null-conditional reads, so it cannot throw on a missing
                    // menu or encounter; the side prints as `none` without an encounter. The full
                    // exception text goes to the diagnostic log, and the report gets the base
                    // message.
                    Owner._spNativeLiveSiegeDeploymentAssertionsEnabled = false;
                    string exceptionCtx = "menu=" + Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId + ";"
                        + "encounter=" + ((PlayerEncounter.Current != null) ? 1 : 0) + ";"
                        + "battle=" + ((PlayerEncounter.Battle != null) ? 1 : 0) + ";"
                        + "playerSide=" + (PlayerEncounter.Current?.PlayerSide.ToString() ?? "none") + ";"
                        + "expectedSide=" + ExpectedSide;
                    global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + menuTestId + ": exception during SP-native siege invoke: " + ex.ToString());
                    Owner.RecordFailure(menuTestId, menuPacket, "host-live-siege-menu", "spnative_attack enabled", exceptionCtx, ex.GetBaseException().Message);
                }

                // A remote observation starts only when a pending command exists and the invoke
                // succeeded; in every other case, including a failure after the broadcast, the
                // sequence moves on.
                if (PendingRemoteCommand.HasValue && spNativePacketSent)
                {
                    TestCommandPacket command = PendingRemoteCommand.Value;
                    Owner.StartRemoteObservation(command.TestId, command, ObservationMessage);
                }
                else
                {
                    Owner.RunNextStep();
                }
            }
        }
        /// <summary>
        /// Predicate that accepts a map event only when it is unfinalized, of type `Siege`, flagged
        /// as a siege assault and attached to `TargetSettlement`.
        /// </summary>
        private sealed class SiegeAssaultEventFinder
        {
            public TaleWorlds.CampaignSystem.Settlements.Settlement TargetSettlement;

            internal bool IsMatchingSiegeAssault(TaleWorlds.CampaignSystem.MapEvents.MapEvent mapEvent)
            {
                // `TargetSettlement` must be set before a qualifying event is tested, since its
                // `StringId` is read without a null guard. An event with no settlement compares a
                // null id and only matches a settlement whose id is also null.
                if (mapEvent != null && !mapEvent.IsFinalized && mapEvent.EventType == TaleWorlds.CampaignSystem.MapEvents.MapEvent.BattleTypes.Siege && mapEvent.IsSiegeAssault)
                    return string.Equals(mapEvent.MapEventSettlement?.StringId, TargetSettlement.StringId, StringComparison.Ordinal);
                return false;
            }
        }
        /// <summary>
        /// Deployment checks that follow the SP-native invoke, all gated on the owner's
        /// `_spNativeLiveSiegeDeploymentAssertionsEnabled`. `ClientHasLiveBattle` further gates the
        /// client-side waits.
        /// </summary>
        private sealed class DeploymentRedAssertionsState
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;
            public bool ClientHasLiveBattle;

            /// <summary>
            /// Counted host observation that waits up to 45 seconds for the host's live-siege
            /// deployment scene flag to read 1; skipped when the invoke step cleared the gating
            /// flag.
            /// </summary>
            internal void RunHostDeploymentSceneWait()
            {
                string siegeTestId = TestIdPrefix + "_HostSiegeDeploymentSceneActive";
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_siege_deployment_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 45f
                };

                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled)
                {
                    Owner.RecordSkip(siegeTestId, "SP-native siege invoke did not produce a live battle; skipping host deployment wait");
                    Owner.RunNextStep();
                    return;
                }

                Owner._total++;
                Owner.StartHostObservation(siegeTestId, packet);
            }

            /// <summary>
            /// Three outcomes. With the gate off, a SKIPPED entry is written straight into `_log`
            /// and flushed. With the gate on but no client battle, the step advances with no report
            /// entry at all. With both on, the client is watched for up to 45 seconds.
            /// </summary>
            internal void RunClientDeploymentSceneWait()
            {
                string siegeTestId = TestIdPrefix + "_ClientSiegeDeploymentSceneActive";
                var packet = new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_siege_deployment_scene_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 45f
                };

                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled || !ClientHasLiveBattle)
                {
                    // Inside the outer branch, this case is the gate being on while the client has
                    // no live battle; it advances with no report entry.
                    if (Owner._spNativeLiveSiegeDeploymentAssertionsEnabled && !ClientHasLiveBattle)
                    {
                        Owner.RunNextStep();
                        return;
                    }

                    string clientReason = "SP-native siege invoke did not produce a live battle; skipping client deployment wait";
                    // The skip is written as an outcome line plus a test line with status SKIPPED
                    // and empty value fields, built through `ReportEntryFactory` rather than
                    // `RecordSkip`.
                    Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildOutcomeLine(siegeTestId, clientReason));
                    Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildTestLine(siegeTestId,
                        "SKIPPED", "", "", "", "", "", clientReason));
                    Owner.FlushLog();
                    Owner.RunNextStep();
                    return;
                }

                Owner.StartRemoteObservation(siegeTestId, packet, "checking client entered SP-native siege deployment mission");
            }

            /// <summary>
            /// Same gating as `RunClientDeploymentSceneWait`, but waits up to 45 seconds for the
            /// client's deployment preflight status to read `accepted`.
            /// </summary>
            internal void RunClientDeploymentPreflightWait()
            {
                string siegeTestId = TestIdPrefix + "_ClientSiegeDeploymentPreflightAccepted";
                var packet = new TestCommandPacket
                {
                    TestId = siegeTestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "spnative_live_siege_deployment_preflight_status",
                    ExpectedString = "accepted",
                    TimeoutSeconds = 45f
                };

                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled || !ClientHasLiveBattle)
                {
                    if (Owner._spNativeLiveSiegeDeploymentAssertionsEnabled && !ClientHasLiveBattle)
                    {
                        Owner.RunNextStep();
                        return;
                    }

                    string clientReason = "SP-native siege invoke did not produce a live battle; skipping client deployment preflight wait";
                    Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildOutcomeLine(siegeTestId, clientReason));
                    Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildTestLine(siegeTestId,
                        "SKIPPED", "", "", "", "", "", clientReason));
                    Owner.FlushLog();
                    Owner.RunNextStep();
                    return;
                }

                Owner.StartRemoteObservation(siegeTestId, packet, "checking client accepted live siege deployment preflight");
            }

            /// <summary>
            /// Writes a screenshot marker line to the log and flushes it; it records neither pass
            /// nor fail, and when the gate is off it logs a skip line instead.
            /// </summary>
            internal void CheckDeploymentScreenshot()
            {
                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled)
                {
                    Owner._log.Add("[BT TEST] Deployment screenshot checkpoint skipped: SP-native siege invoke did not produce a live battle");
                    Owner.FlushLog();
                    Owner.RunNextStep();
                    return;
                }

                Owner._log.Add("[BT TEST SCREENSHOT] spnative-live-siege-deployment-entered");
                Owner.FlushLog();
                Owner.RunNextStep();
            }

            /// <summary>
            /// With the gate on, this arms a 4-second host wait: it sets the current test id, puts
            /// the owner in `AttackerNodeReady` wait mode, resets `_elapsed` to 0 and sets
            /// `_timeout` to 4. It does not call `RunNextStep` on that path. With the gate off it
            /// records a skip and advances.
            /// </summary>
            internal void BeginDeploymentScreenshotWindow()
            {
                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled)
                {
                    Owner.RecordSkip(TestIdPrefix + "_DeploymentScreenshotWindow", "SP-native siege invoke did not produce a live battle; skipping screenshot wait");
                    Owner.RunNextStep();
                    return;
                }

                Owner._currentTestId = TestIdPrefix + "_DeploymentScreenshotWindow";
                Owner._waitMode = HostTestBehavior.WaitMode.AttackerNodeReady;
                Owner._elapsed = 0f;
                Owner._timeout = 4f;
                InformationManager.DisplayMessage(new InformationMessage("[BT TEST] " + Owner._currentTestId + ": waiting 4s...", Colors.Cyan));
            }

            /// <summary>
            /// Closes the window opened by `BeginDeploymentScreenshotWindow`. It counts and passes
            /// the window with a 4-second expectation. With the gate off it only advances, since
            /// the begin step already recorded the skip.
            /// </summary>
            internal void EndDeploymentScreenshotWindow()
            {
                if (!Owner._spNativeLiveSiegeDeploymentAssertionsEnabled)
                {
                    Owner.RunNextStep();
                    return;
                }

                Owner._total++;
                Owner.RecordPass(TestIdPrefix + "_DeploymentScreenshotWindow", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "stability_wait_seconds",
                    ExpectedFloat = 4f
                }, "host-delay", "4", "4");
                Owner.RunNextStep();
            }
        }
        /// <summary>
        /// Always writes SKIPPED for the client deployment-started check, as an outcome line and a
        /// test line flushed straight to the log, then advances; it has no condition.
        /// </summary>
        private sealed class ClientDeploymentSkipSteps
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;

            internal void RunClientDeploymentStartedSkip()
            {
                string clientDeployTestId = TestIdPrefix + "_ClientDeploymentStarted";
                string clientDeploySkipReason = "soak suite verifies client DeploymentStart from logs instead of client report during large battle";
                Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildOutcomeLine(clientDeployTestId, clientDeploySkipReason));
                Owner._log.Add(global::TestCommands.ReportEntryFactory.BuildTestLine(clientDeployTestId,
                    "SKIPPED", "", "", "", "", "", clientDeploySkipReason));
                Owner.FlushLog();
                Owner.RunNextStep();
            }
        }
        /// <summary>
        /// Terminal assertions after the keep is taken: settlement owner on host and client, and
        /// clearing of the merged siege modes. `ClientOwnerEvidenceReady` decides whether the
        /// client owner check runs at all.
        /// </summary>
        private sealed class EmptyKeepTerminalState
        {
            public string TestIdPrefix;
            public HostTestBehavior Owner;
            public bool ClientOwnerEvidenceReady;

            /// <summary>
            /// Host must report the settlement owned by the player clan within 30 seconds; with no
            /// player clan the expected owner id is an empty string.
            /// </summary>
            internal void AssertHostSettlementOwner()
            {
                string siegeTestId = TestIdPrefix + "_HostSettlementOwner_Applied";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Owner.RecordSkip(siegeTestId, "no cached siege target for terminal owner assertion");
                    Owner.RunNextStep();
                    return;
                }
                Owner._total++;
                Owner.StartHostObservation(siegeTestId,
                    new TestCommandPacket
                    {
                        TestId = siegeTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = siegeTarget.SettlementId,
                        Key = "owner_clan_id",
                        ExpectedString = Clan.PlayerClan?.StringId ?? "",
                        TimeoutSeconds = 30f
                    });
            }

            /// <summary>
            /// An expected empty string means the host's merged siege mode must be cleared within
            /// 30 seconds.
            /// </summary>
            internal void AssertHostMergedAttackerClears()
            {
                string clearTestId = TestIdPrefix + "_HostMergedAttacker_Clears";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Owner.RecordSkip(clearTestId, "no cached siege target for host merged clear assertion");
                    Owner.RunNextStep();
                    return;
                }
                Owner._total++;
                Owner.StartHostObservation(clearTestId,
                    new TestCommandPacket
                    {
                        TestId = clearTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = siegeTarget.SettlementId,
                        Key = "host_merged_siege_active_mode",
                        ExpectedString = "",
                        TimeoutSeconds = 30f
                    });
            }

            /// <summary>
            /// Client counterpart: its merged siege waiting mode must read an empty string within
            /// 30 seconds.
            /// </summary>
            internal void AssertClientMergedAttackerWaitClears()
            {
                string clientClearTestId = TestIdPrefix + "_ClientMergedAttacker_WaitClears";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Owner.RecordSkip(clientClearTestId, "no cached siege target for client wait clear assertion");
                    Owner.RunNextStep();
                    return;
                }
                Owner.StartRemoteObservation(clientClearTestId,
                    new TestCommandPacket
                    {
                        TestId = clientClearTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = siegeTarget.SettlementId,
                        Key = "merged_siege_waiting_mode",
                        ExpectedString = "",
                        TimeoutSeconds = 30f
                    }, "checking client wait cleared after terminal owner evidence at " + siegeTarget.SettlementId);
            }

            /// <summary>
            /// `ExpectedPeerOwnerClanIdForLocalPlayer` is evaluated before the readiness check.
            /// When `ClientOwnerEvidenceReady` is false, the step advances with no pass, fail or
            /// skip entry.
            /// </summary>
            internal void AssertClientSettlementOwner()
            {
                string clientOwnerTestId = TestIdPrefix + "_ClientSettlementOwner_Applied";
                var siegeTarget = Owner._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Owner.RecordSkip(clientOwnerTestId, "no cached siege target for client owner assertion");
                    Owner.RunNextStep();
                    return;
                }

                string expectedClientOwnerClanId = ExpectedPeerOwnerClanIdForLocalPlayer();
                if (!ClientOwnerEvidenceReady)
                {
                    Owner.RunNextStep();
                    return;
                }

                Owner.StartRemoteObservation(clientOwnerTestId,
                    new TestCommandPacket
                    {
                        TestId = clientOwnerTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = siegeTarget.SettlementId,
                        Key = "owner_clan_id",
                        ExpectedString = expectedClientOwnerClanId,
                        TimeoutSeconds = 30f
                    }, "checking client applied terminal owner evidence at " + siegeTarget.SettlementId);
            }
        }
        private sealed partial class KeepContinuationState
        {
            /// <summary>
            /// Prefix for this state's test ids and the owning behavior whose cache, counters and
            /// observation helpers both methods use.
            /// </summary>
            public string Prefix;
            public HostTestBehavior Host;

            /// <summary>
            /// Host must report the cached settlement's siege state as `InTheLordsHall` within 30
            /// seconds.
            /// </summary>
            internal void AssertHostSettlementInLordsHall()
            {
                string lordsHallTestId = Prefix + "_HostSettlement_InLordsHall";
                var siegeTarget = Host._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Host.RecordSkip(lordsHallTestId, "no cached siege target for lords hall assertion");
                    Host.RunNextStep();
                    return;
                }
                Host._total++;
                Host.StartHostObservation(lordsHallTestId,
                    new TestCommandPacket
                    {
                        TestId = lordsHallTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = siegeTarget.SettlementId,
                        Key = "current_siege_state",
                        ExpectedString = Settlement.SiegeState.InTheLordsHall.ToString(),
                        TimeoutSeconds = 30f
                    });
            }

            /// <summary>
            /// Host must report `lords_hall_defender_priority_at_least` as 1 for the cached
            /// settlement within 30 seconds.
            /// </summary>
            internal void AssertHostLordsHallDefenderPriority()
            {
                string priorityTestId = Prefix + "_HostLordsHall_DefenderPriority";
                var siegeTarget = Host._cachedSiegeSmokeTarget;
                if (siegeTarget == null)
                {
                    Host.RecordSkip(priorityTestId, "no cached siege target for defender priority assertion");
                    Host.RunNextStep();
                    return;
                }
                Host._total++;
                Host.StartHostObservation(priorityTestId,
                    new TestCommandPacket
                    {
                        TestId = priorityTestId,
                        Mode = TestCommandMode.Observe,
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = siegeTarget.SettlementId,
                        Key = "lords_hall_defender_priority_at_least",
                        ExpectedInt = 1,
                        TimeoutSeconds = 30f
                    });
            }
        }
    }
}
