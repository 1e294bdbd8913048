/*
 * Decides when the vanilla FinishDeployment may run in a co-op SP-native battle, so that the host,
 * gameplay clients and spectators leave deployment together. GateFinishDeployment is consulted
 * before the controller's FinishDeployment and returns false to hold it back. Clients wait for the
 * host's DeploymentStart packet, or force-start locally after repeated Ready presses. The host
 * waits until every expected peer has reported DeploymentReady through HandlePeerLoadState. Every
 * path that can unblock the host re-checks ShouldBlockStart, then broadcasts DeploymentStart and
 * calls ReleaseFinishDeployment. All state is static and per-battle: ResetReadyGate opens a battle
 * and snapshots its peers, and ClearReadyGate empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using BannerlordTogether.Network;
using BannerlordTogether.SpNativeBattle;

namespace TestCommands
{
    /// <summary>
    /// Shared by host and client code paths; which branch runs is chosen at each call from
    /// CoopSession role flags, not from anything stored here.
    /// </summary>
    internal static class DeploymentGate
    {
        /// <summary>
        /// Minimum gap between repeated "Waiting for Host to Start" messages, enforced through
        /// nextSpectatorWaitMessageUtc in ShowSpectatorWaitingMessage.
        /// </summary>
        private static readonly TimeSpan SpectatorWaitMessageInterval = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Ready presses after which the host or a gameplay client releases deployment locally
        /// regardless of peer state; with 10, the tenth press force-starts and presses one to nine
        /// only wait.
        /// </summary>
        private const int ForceStartClickThreshold = 10;
        /// <summary>
        /// One-shot pass set by ReleaseFinishDeployment only around its own FinishDeployment call,
        /// so GateFinishDeployment lets that call through; being thread-static, it is seen only on
        /// the thread making the call.
        /// </summary>
        [ThreadStatic]
        private static bool allowNextFinishDeployment;
        /// <summary>
        /// Thread-static, so a value set by OpenDeployment on one thread reads as false on any
        /// other thread; nothing else in this class reads it.
        /// </summary>
        [ThreadStatic]
        private static bool deploymentOpen;
        /// <summary>
        /// Controller captured in GateFinishDeployment or looked up from Mission.Current, kept so
        /// later packets, ticks or peer removals can release deployment without a fresh click.
        /// </summary>
        private static DeploymentMissionController deploymentController;
        /// <summary>
        /// Client side: a DeploymentStart arrived before any controller was attached; it is drained
        /// by TickDeployment or by the next GateFinishDeployment call.
        /// </summary>
        private static bool pendingRemoteStart;
        /// <summary>
        /// Host: set on its own Ready press. Client: copied from the host's DeploymentReady packet.
        /// It only feeds logs and does not release anything by itself.
        /// </summary>
        private static bool hostReady;
        /// <summary>
        /// Passed to ClientGhostPolicy.ShouldWaitForClientReady, so depending on that policy the
        /// host may block until a client's ready packet arrives.
        /// </summary>
        private static bool clientReady;
        /// <summary>
        /// The host has pressed Ready at least once; packet and peer updates may auto-release
        /// deployment only after this is set.
        /// </summary>
        private static bool hostClickedReady;
        /// <summary>
        /// Set once BroadcastDeploymentStart has run; it makes the broadcast one-shot and freezes
        /// expectedPeers against late additions.
        /// </summary>
        private static bool deploymentStartBroadcast;
        /// <summary>
        /// FinishDeployment has been released or allowed through; it rejects duplicate releases,
        /// enables start-packet replays and stops spectator wait messages.
        /// </summary>
        private static bool deploymentReleased;
        /// <summary>
        /// False makes deployment spectator-only: ready and start packets go to spectators alone,
        /// and gameplay peers are neither snapshotted nor added late.
        /// </summary>
        private static bool sendDeploymentToGameplayClients = true;
        /// <summary>
        /// Battle id kept by the gate, used only while CoopSession.SpNativeBattleId is empty.
        /// </summary>
        private static string gateBattleId = "";
        /// <summary>
        /// Whole-second bucket of the last blocked-start log line, so LogHostBlocked writes at most
        /// one line per second; -1 means none yet.
        /// </summary>
        private static int lastBlockedLogSecond = -1;
        private static DateTime nextSpectatorWaitMessageUtc = DateTime.MinValue;
        private static int hostReadyClicks = 0;
        private static int clientReadyClicks = 0;
        /// <summary>
        /// Host: peers whose DeploymentReady the host waits for; start stays blocked while any of
        /// them is missing from deploymentReadyPeers.
        /// </summary>
        private static readonly HashSet<int> expectedPeers = new HashSet<int>();
        /// <summary>
        /// Host: peers that have reported SceneOpened or DeploymentReady; a first insertion
        /// triggers the cached agent spawn replay for spectators.
        /// </summary>
        private static readonly HashSet<int> sceneOpenedPeers = new HashSet<int>();
        /// <summary>
        /// Host: peers that have reported DeploymentReady; HasMissingPeers compares expectedPeers
        /// against this set.
        /// </summary>
        private static readonly HashSet<int> deploymentReadyPeers = new HashSet<int>();
        /// <summary>
        /// Host: peers already covered by a DeploymentStart send, so ReplayDeploymentStartToPeer
        /// sends to each peer at most once.
        /// </summary>
        private static readonly HashSet<int> deploymentStartSentPeers = new HashSet<int>();
        /// <summary>
        /// Keys of the form "battleId:peerId" whose siege baseline replay finished without needing
        /// a retry.
        /// </summary>
        private static readonly HashSet<string> replayedBaselineKeys = new HashSet<string>();
        /// <summary>
        /// Client one-shots: sceneOpenedSent covers both SceneOpened and SceneOpenFailed, and
        /// deploymentReadySent covers DeploymentReady. ResetReadyGate and ClearReadyGate reset
        /// them.
        /// </summary>
        private static bool sceneOpenedSent = false;
        private static bool deploymentReadySent = false;
        /// <summary>
        /// Earliest time the next spectator recovery SceneOpened may be sent;
        /// RequestSpectatorRecovery moves it 3 seconds ahead on each send.
        /// </summary>
        private static DateTime nextSpectatorRecoveryUtc = DateTime.MinValue;

        /// <summary>
        /// Starts the gate for a new battle: it resets every per-battle field, then on the host
        /// fills expectedPeers from the server. A null battleId becomes empty, and IsCurrentBattle
        /// then accepts every packet unless CoopSession.SpNativeBattleId is set. deploymentOpen and
        /// allowNextFinishDeployment are left untouched.
        /// </summary>
        public static void ResetReadyGate(string battleId, bool sendToGameplayClients = true)
        {
            DeploymentGate.deploymentController = null;
            DeploymentGate.pendingRemoteStart = false;
            DeploymentGate.hostReady = false;
            DeploymentGate.clientReady = false;
            DeploymentGate.hostClickedReady = false;
            DeploymentGate.deploymentStartBroadcast = false;
            DeploymentGate.deploymentReleased = false;
            DeploymentGate.gateBattleId = battleId ?? "";
            DeploymentGate.lastBlockedLogSecond = -1;
            DeploymentGate.nextSpectatorWaitMessageUtc = DateTime.MinValue;
            DeploymentGate.hostReadyClicks = 0;
            DeploymentGate.clientReadyClicks = 0;
            DeploymentGate.sendDeploymentToGameplayClients = sendToGameplayClients;
            DeploymentGate.expectedPeers.Clear();
            DeploymentGate.sceneOpenedPeers.Clear();
            DeploymentGate.deploymentReadyPeers.Clear();
            DeploymentGate.deploymentStartSentPeers.Clear();
            DeploymentGate.replayedBaselineKeys.Clear();
            DeploymentGate.sceneOpenedSent = false;
            DeploymentGate.deploymentReadySent = false;
            DeploymentGate.nextSpectatorRecoveryUtc = DateTime.MinValue;
            // Must follow the Clear calls above, because it adds into the freshly emptied
            // expectedPeers.
            DeploymentGate.SnapshotExpectedPeers();
            global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE DEPLOY] reset ready gate battleId=" + DeploymentGate.gateBattleId + " " + string.Format("sendDeploymentToGameplayClients={0} ", DeploymentGate.sendDeploymentToGameplayClients ? 1 : 0) + "expectedPeers=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers));
        }

        /// <summary>
        /// Same reset as ResetReadyGate but with no battle id, gameplay sending restored to true
        /// and no peer snapshot. expectedPeers therefore stays empty and HasMissingPeers returns
        /// false until a new reset.
        /// </summary>
        public static void ClearReadyGate(string reason)
        {
            DeploymentGate.deploymentController = null;
            DeploymentGate.pendingRemoteStart = false;
            DeploymentGate.hostReady = false;
            DeploymentGate.clientReady = false;
            DeploymentGate.hostClickedReady = false;
            DeploymentGate.deploymentStartBroadcast = false;
            DeploymentGate.deploymentReleased = false;
            DeploymentGate.gateBattleId = "";
            DeploymentGate.lastBlockedLogSecond = -1;
            DeploymentGate.nextSpectatorWaitMessageUtc = DateTime.MinValue;
            DeploymentGate.hostReadyClicks = 0;
            DeploymentGate.clientReadyClicks = 0;
            DeploymentGate.sendDeploymentToGameplayClients = true;
            DeploymentGate.expectedPeers.Clear();
            DeploymentGate.sceneOpenedPeers.Clear();
            DeploymentGate.deploymentReadyPeers.Clear();
            DeploymentGate.deploymentStartSentPeers.Clear();
            DeploymentGate.replayedBaselineKeys.Clear();
            DeploymentGate.sceneOpenedSent = false;
            DeploymentGate.deploymentReadySent = false;
            DeploymentGate.nextSpectatorRecoveryUtc = DateTime.MinValue;
            global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE DEPLOY] cleared ready gate reason=" + reason);
        }

        /// <summary>
        /// True only when a mission exists and is currently in deployment mode; with no mission it
        /// is false.
        /// </summary>
        public static bool IsDeploymentMode()
        {
            Mission mission = Mission.Current;
            return (object)mission != null && mission.Mode == TaleWorlds.Core.MissionMode.Deployment;
        }

        public static bool IsDeploymentOpen()
        {
            return DeploymentGate.deploymentOpen;
        }

        public static void OpenDeployment()
        {
            DeploymentGate.deploymentOpen = true;
        }

        public static void CloseDeployment()
        {
            DeploymentGate.deploymentOpen = false;
        }

        /// <summary>
        /// Returns true, with a reason, when the order kind does not match the local mission mode:
        /// a deployment order once deployment is over, or a live order while still deploying. When
        /// they match it returns false with reason "none".
        /// </summary>
        public static bool ValidateDeploymentOrder(bool isDeploymentOrder, out string reason)
        {
            bool inDeployment = DeploymentGate.IsDeploymentMode();
            if (isDeploymentOrder && !inDeployment)
            {
                reason = "stale-deployment-order-after-deployment";
                return true;
            }
            if (!isDeploymentOrder & inDeployment)
            {
                reason = "live-order-while-local-deployment";
                return true;
            }
            reason = "none";
            return false;
        }

        /// <summary>
        /// Returns true to let the vanilla FinishDeployment run and false to hold it. The checks
        /// run in a fixed order: the self-release pass, the non-SP-native bypass, the buffered
        /// remote start, then role-specific handling for spectator, client and host.
        /// </summary>
        public static bool GateFinishDeployment(DeploymentMissionController controller)
        {
            // Consumed at once, so only the single call made from ReleaseFinishDeployment passes
            // on this flag.
            if (DeploymentGate.allowNextFinishDeployment)
            {
                DeploymentGate.allowNextFinishDeployment = false;
                return true;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return true;
            }

            // Remembered so later packets, ticks or peer removals can release this same
            // controller.
            DeploymentGate.deploymentController = controller;
            // The release calls FinishDeployment again and that inner call passes through the
            // one-shot flag, so this outer call returns false to keep vanilla from running twice.
            if (DeploymentGate.pendingRemoteStart)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] draining buffered DeploymentStart on FinishDeployment prefix");
                DeploymentGate.ReleaseFinishDeployment(controller, "pending-remote-start");
                DeploymentGate.pendingRemoteStart = false;
                return false;
            }

            // Spectators cannot advance deployment. Each press is only counted for the log, no
            // ready packet is sent and there is no force start.
            if (CoopSession.IsSpectator)
            {
                DeploymentGate.clientReadyClicks++;
                InformationManager.DisplayMessage(new InformationMessage("[Live Battle] Spectating. Waiting for the host to begin deployment.", new TaleWorlds.Library.Color(0.4f, 1f, 0.4f, 1f)));
                global::Diagnostics.DiagnosticLog2.WriteLine("[BT SPECTATOR DEPLOY] spectator Begin Mission blocked; no Ready authority sent " + string.Format("clicks={0} spectatorForceStart=0", (object)DeploymentGate.clientReadyClicks));
                return false;
            }

            // Each client press resends readiness; SendClientReady's load-state report is
            // one-shot, but the ready packet goes out every time. At the threshold the client
            // releases locally without the host.
            if (CoopSession.IsClient)
            {
                DeploymentGate.clientReadyClicks++;
                DeploymentGate.SendClientReady();
                if (DeploymentGate.clientReadyClicks >= DeploymentGate.ForceStartClickThreshold)
                {
                    InformationManager.DisplayMessage(new InformationMessage("[Live Battle] Force-starting deployment after repeated Ready presses.", new TaleWorlds.Library.Color(1f, 0.65f, 0.2f, 1f)));
                    global::Diagnostics.DiagnosticLog2.WriteLine("[CLIENT SPNATIVE DEPLOY] force releasing local deployment gate after " + string.Format("{0} Ready clicks without host start battleId={1}", (object)DeploymentGate.clientReadyClicks, (object)DeploymentGate.CurrentBattleIdForLog()));
                    DeploymentGate.ReleaseFinishDeployment(controller, "client-ready-force-clicks");
                    return false;
                }
                // RemainingForceClicks gives, for example, 10 - 3 = 7 after the third press.
                InformationManager.DisplayMessage(new InformationMessage(string.Format("[Live Battle] Ready. Waiting for host to begin. Press Ready {0} more times to force start.", (object)DeploymentGate.RemainingForceClicks(DeploymentGate.clientReadyClicks)), new TaleWorlds.Library.Color(0.4f, 1f, 0.4f, 1f)));
                global::Diagnostics.DiagnosticLog2.WriteLine("[CLIENT SPNATIVE DEPLOY] Ready clicked; local FinishDeployment blocked until host start packet " + string.Format("clicks={0}/{1}", (object)DeploymentGate.clientReadyClicks, (object)DeploymentGate.ForceStartClickThreshold));
                return false;
            }

            // Each host press marks it ready and rebroadcasts DeploymentReady before checking
            // whether peers still block the start.
            if (CoopSession.IsHost)
            {
                DeploymentGate.hostReady = true;
                DeploymentGate.hostClickedReady = true;
                DeploymentGate.BroadcastHostReady();
                // Blocks while the client-ready policy demands a ready client, or while any
                // expected peer has not reported DeploymentReady.
                if (DeploymentGate.ShouldBlockStart())
                {
                    // Counted only while blocked, so presses after an unblocked start do not move
                    // toward the threshold.
                    DeploymentGate.hostReadyClicks++;
                    if (DeploymentGate.hostReadyClicks >= DeploymentGate.ForceStartClickThreshold)
                    {
                        InformationManager.DisplayMessage(new InformationMessage("[Live Battle] Force-starting deployment after repeated Ready presses.", new TaleWorlds.Library.Color(1f, 0.65f, 0.2f, 1f)));
                        global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] force releasing deployment gate after " + string.Format("{0} Ready clicks battleId={1} ", (object)DeploymentGate.hostReadyClicks, (object)DeploymentGate.CurrentBattleIdForLog()) + string.Format("missingPeers={0} clientReady={1} ", (object)DeploymentGate.DescribeMissingPeers(), (object)DeploymentGate.clientReady) + DeploymentGate.DescribePeerState());
                        // On a force start this call returns true so vanilla runs directly, not
                        // through ReleaseFinishDeployment; deploymentReleased makes any later
                        // release attempt a logged no-op.
                        DeploymentGate.BroadcastDeploymentStart();
                        DeploymentGate.deploymentReleased = true;
                        return true;
                    }

                    DeploymentGate.LogHostBlocked(DeploymentGate.hostReadyClicks);
                    InformationManager.DisplayMessage(new InformationMessage(DeploymentGate.BuildHostBlockedMessage(DeploymentGate.hostReadyClicks), new TaleWorlds.Library.Color(1f, 0.85f, 0.4f, 1f)));
                    return false;
                }

                // Unblocked path: start goes out first and deploymentReleased is set, so
                // HandleDeploymentReady and HandlePeerLoadState cannot call FinishDeployment a
                // second time.
                DeploymentGate.BroadcastDeploymentStart();
                DeploymentGate.deploymentReleased = true;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] host released deployment gate; vanilla FinishDeployment running locally");
                return true;
            }

            // With no host, client or spectator role set, deployment is not gated.
            return true;
        }

        /// <summary>
        /// Per-tick work. A gameplay or spectator client that has a controller reports
        /// DeploymentReady, which is one-shot, and shows the throttled spectator message. Then, for
        /// any role, a buffered DeploymentStart is released once a controller can be found.
        /// </summary>
        public static void TickDeployment()
        {
            if (CoopSession.InSpNativeBattle && CoopSession.IsClient)
            {
                if ((object)DeploymentGate.deploymentController == null)
                {
                    DeploymentGate.deploymentController = Mission.Current?.GetMissionBehavior<DeploymentMissionController>();
                }
                if ((object)DeploymentGate.deploymentController != null)
                {
                    DeploymentGate.ReportDeploymentReady("deployment-controller-tick");
                    DeploymentGate.ShowSpectatorWaitingMessage();
                }
            }
            // Without a buffered start there is nothing more to do on this tick.
            if (!DeploymentGate.pendingRemoteStart)
            {
                return;
            }
            if ((object)DeploymentGate.deploymentController == null)
            {
                DeploymentGate.deploymentController = Mission.Current?.GetMissionBehavior<DeploymentMissionController>();
            }
            // Still no controller: the start stays buffered and is retried on the next tick.
            if ((object)DeploymentGate.deploymentController == null)
            {
                return;
            }
            global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] draining buffered DeploymentStart from deployment tick");
            DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "tick-drain");
            DeploymentGate.pendingRemoteStart = false;
        }

        /// <summary>
        /// Packets for another battle are dropped. On the host, a client's readiness (which may be
        /// false) is recorded and can finish a start the host already pressed for. On a client,
        /// only the host's flag is recorded; clients release only on DeploymentStart.
        /// </summary>
        public static void HandleDeploymentReady(BattleDeploymentReadyPacket packet)
        {
            if (!DeploymentGate.IsCurrentBattle(packet.BattleId))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE DEPLOY] ignored stale DeploymentReady battleId=" + (packet.BattleId ?? "(null)") + " current=" + DeploymentGate.CurrentBattleIdForLog());
                return;
            }
            if (CoopSession.IsHost)
            {
                DeploymentGate.clientReady = packet.IsReady;
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] client ready={0}", (object)DeploymentGate.clientReady));
                // Needs a captured controller; before the host's first press, deploymentController
                // is null and no release can happen here.
                if (DeploymentGate.hostClickedReady && !DeploymentGate.ShouldBlockStart() && (object)DeploymentGate.deploymentController != null)
                {
                    DeploymentGate.BroadcastDeploymentStart();
                    DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "client-ready-after-host-click");
                    return;
                }
            }
            else if (CoopSession.IsClient)
            {
                DeploymentGate.hostReady = packet.IsReady;
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE DEPLOY] host ready={0}", (object)DeploymentGate.hostReady));
            }
        }

        /// <summary>
        /// Host only. Classifies the reporting peer, may add it late to expectedPeers, replays
        /// state a joining peer needs, and updates the scene-open and ready sets. It then checks
        /// whether a host who has already pressed Ready can now start.
        /// </summary>
        public static void HandlePeerLoadState(BattlePeerLoadStatePacket packet, int peerId)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }
            if (!DeploymentGate.IsCurrentBattle(packet.BattleId))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] ignored stale peer load state peerId={0} ", (object)peerId) + string.Format("state={0} battleId={1} current={2}", (object)packet.State, (object)(packet.BattleId ?? "(null)"), (object)DeploymentGate.CurrentBattleIdForLog()));
                return;
            }
            // With no server, the peer counts as neither spectator nor connected, so it can only
            // be handled if already expected.
            bool isSpectator = CoopSession.Server?.IsSpectatorPeer(peerId) ?? false;
            bool isConnectedGameplay = (CoopSession.Server?.ConnectedPeerIds.Contains(peerId) ?? false) && !isSpectator;
            // A peer is a gameplay target if the server lists it as gameplay, or, in gameplay
            // mode, if it is connected and not a spectator.
            bool isGameplayTarget = (CoopSession.Server?.GameplayPeerIds.Contains(peerId) ?? false) || DeploymentGate.sendDeploymentToGameplayClients && isConnectedGameplay;
            // Late additions happen only before the start broadcast. Gameplay peers are added only
            // in gameplay mode; spectators always. For example, spectator 7 reporting SceneOpened
            // before the start joins expectedPeers and then blocks the host until it reports
            // DeploymentReady.
            if (!DeploymentGate.expectedPeers.Contains(peerId) && !DeploymentGate.deploymentStartBroadcast && ((DeploymentGate.sendDeploymentToGameplayClients && isGameplayTarget) || isSpectator))
            {
                DeploymentGate.expectedPeers.Add(peerId);
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] added late expected peer peerId={0} ", (object)peerId) + string.Format("state={0} expectedPeers={1}", (object)packet.State, (object)DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers)));
            }
            // Peers outside the gate are ignored, except spectators, which go through the recovery
            // path so they still receive replays.
            if (!DeploymentGate.expectedPeers.Contains(peerId))
            {
                if (isSpectator && DeploymentGate.TryRecoverSpectatorSceneOpen(packet, peerId))
                {
                    return;
                }
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] ignored non-target peer load state peerId={0} state={1}", (object)peerId, (object)packet.State));
                return;
            }

            // HashSet.Add is true only on the first report, so agent spawns are replayed to a
            // spectator once. The baseline and start replays have their own deduplication.
            if (packet.State == (byte)BattlePeerLoadState.SceneOpened)
            {
                if (DeploymentGate.sceneOpenedPeers.Add(peerId) && isSpectator)
                {
                    SpNativeBattleBehavior.ReplayCachedAgentSpawnsToPeer(peerId, "scene-opened");
                }
                if (isSpectator)
                {
                    DeploymentGate.ReplaySiegeBaselineToSpectator(peerId, "scene-opened");
                }
                DeploymentGate.ReplayDeploymentStartToPeer(peerId, "scene-opened");
            }
            else if (packet.State == (byte)BattlePeerLoadState.DeploymentReady)
            {
                if (DeploymentGate.sceneOpenedPeers.Add(peerId) && isSpectator)
                {
                    SpNativeBattleBehavior.ReplayCachedAgentSpawnsToPeer(peerId, "deployment-ready");
                }
                if (isSpectator)
                {
                    DeploymentGate.ReplaySiegeBaselineToSpectator(peerId, "deployment-ready");
                }
                DeploymentGate.ReplayDeploymentStartToPeer(peerId, "deployment-ready");
                DeploymentGate.deploymentReadyPeers.Add(peerId);
            }
            else if (packet.State == (byte)BattlePeerLoadState.SceneOpenFailed)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] peer scene open failed peerId={0} ", (object)peerId) + "battleId=" + (packet.BattleId ?? "(null)") + " expected=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers));
                DeploymentGate.RemovePeerFromGate(peerId, "scene-open-failed");
                return;
            }
            else
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] ignored unknown peer load state peerId={0} state={1}", (object)peerId, (object)packet.State));
                return;
            }

            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] peer load state peerId={0} state={1} ", (object)peerId, (object)(BattlePeerLoadState)packet.State) + "sceneOpened=" + DeploymentGate.FormatPeerIds(DeploymentGate.sceneOpenedPeers) + " deploymentReady=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentReadyPeers) + " expected=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers));
            // Each accepted SceneOpened or DeploymentReady report re-checks the start, so the last
            // peer to become ready triggers it once the host has pressed Ready.
            if (DeploymentGate.hostClickedReady && !DeploymentGate.ShouldBlockStart() && (object)DeploymentGate.deploymentController != null)
            {
                DeploymentGate.BroadcastDeploymentStart();
                DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "peer-load-ready-after-host-click");
            }
        }

        /// <summary>
        /// The battle id is checked before the role, so stale packets are logged on any role.
        /// Clients with no controller yet buffer the start in pendingRemoteStart; otherwise
        /// ReleaseFinishDeployment runs, and it ignores repeats.
        /// </summary>
        public static void HandleDeploymentStart(BattleDeploymentStartPacket packet)
        {
            if (!DeploymentGate.IsCurrentBattle(packet.BattleId))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] ignored stale DeploymentStart battleId=" + (packet.BattleId ?? "(null)") + " current=" + DeploymentGate.CurrentBattleIdForLog());
                return;
            }
            if (!CoopSession.IsClient)
            {
                return;
            }
            if (!CoopSession.InSpNativeBattle)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] ignored DeploymentStart while not in SP-native battle battleId=" + (packet.BattleId ?? "(null)") + " current=" + DeploymentGate.CurrentBattleIdForLog());
                return;
            }
            if ((object)DeploymentGate.deploymentController == null)
            {
                DeploymentGate.deploymentController = Mission.Current?.GetMissionBehavior<DeploymentMissionController>();
            }
            if ((object)DeploymentGate.deploymentController == null)
            {
                DeploymentGate.pendingRemoteStart = true;
                global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] buffered DeploymentStart; deployment controller not attached yet");
                return;
            }
            global::Diagnostics.DiagnosticLog2.WriteLine("[" + DeploymentGate.ClientLogTag() + "] received DeploymentStart; invoking vanilla FinishDeployment locally");
            DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "remote-start");
        }

        /// <summary>
        /// A packet is produced only after the start was broadcast or deployment released, and only
        /// when a non-blank battle id is known.
        /// </summary>
        public static bool TryBuildStartPacket(out BattleDeploymentStartPacket packet)
        {
            packet = default(BattleDeploymentStartPacket);
            if (!DeploymentGate.deploymentStartBroadcast && !DeploymentGate.deploymentReleased)
            {
                return false;
            }

            string battleId = DeploymentGate.CurrentBattleId();
            if (string.IsNullOrWhiteSpace(battleId))
            {
                return false;
            }

            packet = new BattleDeploymentStartPacket
            {
                BattleId = battleId
            };
            return true;
        }

        /// <summary>
        /// Host-only forced start for automated tests. It still refuses while any expected peer
        /// lacks DeploymentReady or no controller is found, but it bypasses the client-ready policy
        /// by setting the ready flags itself. detail records the mission mode before and after the
        /// release so a caller can tell whether deployment actually ended.
        /// </summary>
        public static bool TryE2EForceStart(out string detail)
        {
            detail = "";
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
            {
                detail = string.Format("role={0};inSpNative={1}", (object)(CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "other"), (object)(CoopSession.InSpNativeBattle ? 1 : 0));
                return false;
            }

            if (DeploymentGate.HasMissingPeers())
            {
                detail = "missingPeers=" + DeploymentGate.DescribeMissingPeers() + ";sceneOpened=" + DeploymentGate.FormatPeerIds(DeploymentGate.sceneOpenedPeers) + ";deploymentReady=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentReadyPeers) + ";expected=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers);
                return false;
            }

            if ((object)DeploymentGate.deploymentController == null)
            {
                DeploymentGate.deploymentController = Mission.Current?.GetMissionBehavior<DeploymentMissionController>();
            }
            if ((object)DeploymentGate.deploymentController == null)
            {
                detail = "deployment controller not attached";
                return false;
            }

            DeploymentGate.hostReady = true;
            DeploymentGate.clientReady = true;
            DeploymentGate.hostClickedReady = true;
            TaleWorlds.Core.MissionMode modeBefore = Mission.Current?.Mode ?? TaleWorlds.Core.MissionMode.StartUp;
            DeploymentGate.BroadcastDeploymentStart();
            DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "e2e-force-start-after-peer-load-ready");
            TaleWorlds.Core.MissionMode modeAfter = Mission.Current?.Mode ?? TaleWorlds.Core.MissionMode.StartUp;
            detail = string.Format("before={0};after={1};battleId={2};", (object)modeBefore, (object)modeAfter, (object)DeploymentGate.CurrentBattleIdForLog()) + "sceneOpened=" + DeploymentGate.FormatPeerIds(DeploymentGate.sceneOpenedPeers) + ";deploymentReady=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentReadyPeers) + ";expected=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers);
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] E2E force-start requested: " + detail);
            return true;
        }

        /// <summary>
        /// True blocks the host's start. It combines the client-ready policy with the per-peer
        /// DeploymentReady check; both must be clear for a start.
        /// </summary>
        private static bool ShouldBlockStart()
        {
            return global::Spectating.ClientGhostPolicy.ShouldWaitForClientReady(DeploymentGate.sendDeploymentToGameplayClients, DeploymentGate.clientReady) || DeploymentGate.HasMissingPeers();
        }

        /// <summary>
        /// Same as RegisterLateExpectedPeer.
        /// </summary>
        public static void RegisterExpectedPeer(int peerId, string reason)
        {
            DeploymentGate.RegisterLateExpectedPeer(peerId, reason);
        }

        /// <summary>
        /// Host only; a peer id of -1 is never counted as opened.
        /// </summary>
        public static bool IsPeerSceneOpened(int peerId)
        {
            if (!CoopSession.IsHost || peerId == -1)
            {
                return false;
            }

            return DeploymentGate.sceneOpenedPeers.Contains(peerId);
        }

        /// <summary>
        /// Ignored off the host, after the start broadcast (which freezes the set) and for peer id
        /// -1; a duplicate add writes no log line.
        /// </summary>
        public static void RegisterLateExpectedPeer(int peerId, string reason)
        {
            if (!CoopSession.IsHost || DeploymentGate.deploymentStartBroadcast || peerId == -1)
            {
                return;
            }

            if (DeploymentGate.expectedPeers.Add(peerId))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] registered late expected peer peerId={0} ", (object)peerId) + "reason=" + reason + " expectedPeers=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers));
            }
        }

        /// <summary>
        /// Sent at most once per gate, and only by an SP-native client; the flag is shared with
        /// ReportSceneOpenFailed.
        /// </summary>
        public static void ReportSceneOpened(string reason)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient || DeploymentGate.sceneOpenedSent)
            {
                return;
            }

            DeploymentGate.sceneOpenedSent = true;
            DeploymentGate.SendPeerLoadState(BattlePeerLoadState.SceneOpened, reason);
        }

        /// <summary>
        /// Not limited to SP-native battles and sends the given battleId. Because it shares
        /// sceneOpenedSent with ReportSceneOpened, a failure cannot follow a success in the same
        /// gate, and a success cannot follow a failure.
        /// </summary>
        public static void ReportSceneOpenFailed(string battleId, string reason)
        {
            if (!CoopSession.IsClient || DeploymentGate.sceneOpenedSent)
            {
                return;
            }

            DeploymentGate.sceneOpenedSent = true;
            DeploymentGate.SendPeerLoadState(BattlePeerLoadState.SceneOpenFailed, reason, battleId);
        }

        /// <summary>
        /// Spectator-client fallback that resends SceneOpened, bypassing the one-shot flag, until
        /// DeploymentReady has been sent. Calls are throttled to one send every 3 seconds: calls at
        /// 0 s, 1 s and 3.5 s send at 0 s and 3.5 s.
        /// </summary>
        public static void RequestSpectatorRecovery()
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsSpectator || !CoopSession.IsClient)
            {
                return;
            }
            if (DeploymentGate.deploymentReadySent)
            {
                return;
            }
            if ((object)TaleWorlds.MountAndBlade.Mission.Current == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < DeploymentGate.nextSpectatorRecoveryUtc)
            {
                return;
            }

            DeploymentGate.nextSpectatorRecoveryUtc = now.AddSeconds(3.0);
            DeploymentGate.sceneOpenedSent = true;
            DeploymentGate.SendPeerLoadState(BattlePeerLoadState.SceneOpened, "spectator-loaded-mission-recovery");
        }

        /// <summary>
        /// One-shot. SceneOpened is reported first (a no-op if already sent), so the host always
        /// sees SceneOpened before DeploymentReady from this client.
        /// </summary>
        private static void ReportDeploymentReady(string reason)
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient || DeploymentGate.deploymentReadySent)
            {
                return;
            }

            DeploymentGate.ReportSceneOpened(reason);
            DeploymentGate.deploymentReadySent = true;
            DeploymentGate.SendPeerLoadState(BattlePeerLoadState.DeploymentReady, reason);
        }

        /// <summary>
        /// Uses the session battle id when set, else the gate's.
        /// </summary>
        private static void SendPeerLoadState(BattlePeerLoadState state, string reason)
        {
            DeploymentGate.SendPeerLoadState(state, reason, DeploymentGate.CurrentBattleId());
        }

        /// <summary>
        /// A null battle id is sent as empty. With no client connection nothing is sent, but the
        /// line is still logged.
        /// </summary>
        private static void SendPeerLoadState(BattlePeerLoadState state, string reason, string battleId)
        {
            BattlePeerLoadStatePacket packet = new BattlePeerLoadStatePacket
            {
                BattleId = battleId ?? "",
                State = (byte)state
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSpNativeBattlePeerLoadState(packet));
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[{0}] sent peer load state state={1} ", (object)DeploymentGate.ClientLogTag(), (object)state) + "battleId=" + (packet.BattleId ?? "(null)") + " reason=" + reason);
        }

        /// <summary>
        /// Sends DeploymentStart to a single peer that reports loading after the start went out. A
        /// peer is marked only when the send succeeds, so a failed send is retried on that peer's
        /// next load-state report.
        /// </summary>
        private static void ReplayDeploymentStartToPeer(int peerId, string reason)
        {
            if (!DeploymentGate.deploymentStartBroadcast && !DeploymentGate.deploymentReleased)
            {
                return;
            }
            if (CoopSession.Server == null)
            {
                return;
            }
            if (DeploymentGate.deploymentStartSentPeers.Contains(peerId))
            {
                return;
            }

            BattleDeploymentStartPacket packet;
            if (!DeploymentGate.TryBuildStartPacket(out packet))
            {
                return;
            }

            bool sent = CoopSession.Server.SendToPeerReliableOrdered(peerId, PacketSerializer.SerializeSpNativeBattleDeploymentStart(packet));
            if (sent)
            {
                DeploymentGate.deploymentStartSentPeers.Add(peerId);
            }
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] replayed DeploymentStart to peerId={0} ", (object)peerId) + string.Format("battleId={0} sent={1} reason={2}", (object)(packet.BattleId ?? "(null)"), (object)(sent ? 1 : 0), (object)reason));
        }

        /// <summary>
        /// Host only, and only for spectator peers. The siege object and ladder baselines are
        /// replayed until a replay finishes without needing a retry, tracked per battle and peer.
        /// The server's suppression summary for the peer is drained and logged on every attempt,
        /// even one that is later retried.
        /// </summary>
        private static void ReplaySiegeBaselineToSpectator(int peerId, string source)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }
            if (!(CoopSession.Server.IsSpectatorPeer(peerId)))
            {
                return;
            }

            string replayKey = DeploymentGate.BaselineReplayKey(peerId);
            if (DeploymentGate.replayedBaselineKeys.Contains(replayKey))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE SIEGE BASELINE] replay skipped peerId={0} ", (object)peerId) + "battleId=" + DeploymentGate.CurrentBattleIdForLog() + " reason=already-replayed source=" + source);
                return;
            }

            string suppressedCounts = CoopSession.Server.DrainSuppressionSummary(peerId, DeploymentGate.CurrentBattleId());
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[BT SPECTATOR ADMIT] scene-open suppressed-summary peerId={0} ", (object)peerId) + "battleId=" + DeploymentGate.CurrentBattleIdForLog() + " counts=" + suppressedCounts + " reason=" + source);

            global::Spectating.ShellOutcome objectOutcome = SpNativeSiegeObjectSyncBehavior.ReplayCurrentBaselineToSpectatorPeer(peerId, source);
            global::Spectating.ShellOutcome ladderOutcome = SpNativeSiegeLadderSyncBehavior.ReplayCurrentBaselineToSpectatorPeer(peerId, source);

            // A missing object baseline counts as retryable except on the deployment-ready report.
            // There it is accepted as final, since that is the last load state a peer sends.
            bool retry = objectOutcome.IsBlocking || ladderOutcome.IsBlocking;
            if (!retry && objectOutcome.Kind == global::Spectating.ShellKind.Skipped && string.Equals(objectOutcome.Detail, "no-object-baseline", StringComparison.Ordinal)
                && !string.Equals(source, "deployment-ready", StringComparison.Ordinal))
            {
                retry = true;
            }

            // The key is stored only on success, so the next SceneOpened or DeploymentReady report
            // for this peer tries again.
            if (!retry)
            {
                DeploymentGate.replayedBaselineKeys.Add(replayKey);
            }
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE SIEGE BASELINE] replay summary peerId={0} ", (object)peerId) + "battleId=" + DeploymentGate.CurrentBattleIdForLog() + " source=" + source + " " + string.Format("objectsStatus={0} objectsReason={1} ", (object)objectOutcome.Kind, (object)objectOutcome.Detail) + string.Format("deploymentSlots={0} objects={1} ", (object)objectOutcome.Count, (object)objectOutcome.WoundedCount) + string.Format("laddersStatus={0} laddersReason={1} ", (object)ladderOutcome.Kind, (object)ladderOutcome.Detail) + string.Format("ladders={0} retry={1}", (object)ladderOutcome.HealthyCount, (object)(retry ? 1 : 0)));
        }

        /// <summary>
        /// Handles spectators that are not in expectedPeers, for example one reporting after the
        /// start broadcast froze that set. It records the states without adding the peer to
        /// expectedPeers, so the peer cannot block the host, but it still receives spawn, baseline
        /// and start replays. It returns false for other states so the caller logs them as ignored.
        /// </summary>
        private static bool TryRecoverSpectatorSceneOpen(BattlePeerLoadStatePacket packet, int peerId)
        {
            if (packet.State != (byte)BattlePeerLoadState.SceneOpened && packet.State != (byte)BattlePeerLoadState.DeploymentReady)
            {
                return false;
            }

            bool firstSceneOpen = DeploymentGate.sceneOpenedPeers.Add(peerId);
            if (packet.State == (byte)BattlePeerLoadState.DeploymentReady)
            {
                DeploymentGate.deploymentReadyPeers.Add(peerId);
            }

            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] recovered non-expected spectator scene-open peerId={0} ", (object)peerId) + string.Format("state={0} battleId={1} ", (object)(BattlePeerLoadState)packet.State, (object)(packet.BattleId ?? "(null)")) + "sceneOpened=" + DeploymentGate.FormatPeerIds(DeploymentGate.sceneOpenedPeers) + " deploymentReady=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentReadyPeers));
            if (firstSceneOpen)
            {
                SpNativeBattleBehavior.ReplayCachedAgentSpawnsToPeer(peerId, "spectator-scene-open-recovery");
            }
            DeploymentGate.ReplaySiegeBaselineToSpectator(peerId, "spectator-scene-open-recovery");
            DeploymentGate.ReplayDeploymentStartToPeer(peerId, "spectator-scene-open-recovery");
            return true;
        }

        /// <summary>
        /// Battle id "abc" and peer 5 give "abc:5"; with no battle id the key is ":5".
        /// </summary>
        private static string BaselineReplayKey(int peerId)
        {
            return string.Format("{0}:{1}", (object)(DeploymentGate.CurrentBattleId() ?? string.Empty), (object)peerId);
        }

        /// <summary>
        /// Spectators only, until deployment is released and only while the mission is in
        /// deployment mode, with at most one message per 2 seconds.
        /// </summary>
        private static void ShowSpectatorWaitingMessage()
        {
            if (!CoopSession.IsSpectator || DeploymentGate.deploymentReleased)
            {
                return;
            }
            Mission mission = Mission.Current;
            if ((object)mission == null || mission.Mode != TaleWorlds.Core.MissionMode.Deployment)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < DeploymentGate.nextSpectatorWaitMessageUtc)
            {
                return;
            }

            DeploymentGate.nextSpectatorWaitMessageUtc = now.Add(DeploymentGate.SpectatorWaitMessageInterval);
            InformationManager.DisplayMessage(new InformationMessage("Waiting for Host to Start", new TaleWorlds.Library.Color(0.4f, 1f, 0.4f, 1f)));
        }

        /// <summary>
        /// The formation membership snapshot and the DeploymentReady load state are sent before the
        /// ready packet on every press. clientReady is also set locally, and the client's own logs
        /// read it.
        /// </summary>
        private static void SendClientReady()
        {
            SpNativeBattleClientMissionBehavior.Instance?.SendFormationMembershipSnapshotBeforeDeploymentReady();
            DeploymentGate.ReportDeploymentReady("client-ready-click");
            DeploymentGate.clientReady = true;
            byte[] payload = PacketSerializer.SerializeSpNativeBattleDeploymentReady(new BattleDeploymentReadyPacket
            {
                BattleId = DeploymentGate.CurrentBattleId(),
                IsReady = true
            });
            CoopSession.Client?.SendRaw(payload);
        }

        /// <summary>
        /// Goes to all peers in gameplay mode; in a spectator-only battle nothing is sent and only
        /// a log line is written.
        /// </summary>
        private static void BroadcastHostReady()
        {
            BattleDeploymentReadyPacket packet = new BattleDeploymentReadyPacket
            {
                BattleId = DeploymentGate.CurrentBattleId(),
                IsReady = true
            };
            byte[] payload = PacketSerializer.SerializeSpNativeBattleDeploymentReady(packet);
            if (DeploymentGate.sendDeploymentToGameplayClients)
            {
                CoopSession.Server?.BroadcastRawReliable(payload);
            }
            else
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] skipped DeploymentReady broadcast for spectator-only battleId=" + packet.BattleId);
            }
        }

        /// <summary>
        /// One-shot. In gameplay mode the packet goes to everyone; otherwise it goes to spectators,
        /// and their count is logged. Every peer already scene-opened is marked as sent; later
        /// peers receive the packet through ReplayDeploymentStartToPeer when they report. The flags
        /// are set even when no server exists.
        /// </summary>
        private static void BroadcastDeploymentStart()
        {
            if (DeploymentGate.deploymentStartBroadcast)
            {
                return;
            }

            BattleDeploymentStartPacket packet = new BattleDeploymentStartPacket
            {
                BattleId = DeploymentGate.CurrentBattleId()
            };
            byte[] payload = PacketSerializer.SerializeSpNativeBattleDeploymentStart(packet);
            string targets;
            if (DeploymentGate.sendDeploymentToGameplayClients)
            {
                CoopSession.Server?.BroadcastRawReliableOrdered(payload);
                targets = "role-targets";
            }
            else
            {
                int spectatorCount = CoopSession.Server?.BroadcastRawReliableOrderedToSpectators(payload) ?? 0;
                targets = spectatorCount.ToString();
            }
            DeploymentGate.deploymentStartBroadcast = true;
            foreach (int peerId in DeploymentGate.sceneOpenedPeers)
            {
                DeploymentGate.deploymentStartSentPeers.Add(peerId);
            }
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] broadcast DeploymentStart battleId=" + packet.BattleId + " " + string.Format("sendGameplay={0} targets={1} ", DeploymentGate.sendDeploymentToGameplayClients ? 1 : 0, (object)targets) + DeploymentGate.DescribePeerState());
        }

        /// <summary>
        /// Runs the controller's FinishDeployment once per gate. deploymentReleased is set before
        /// the call, so any nested release attempt is ignored, and allowNextFinishDeployment lets
        /// the gate pass that one call. finally clears the pass even if the call throws or never
        /// reaches the gate. Exceptions are logged, not rethrown, and deploymentReleased stays true
        /// afterwards.
        /// </summary>
        private static void ReleaseFinishDeployment(DeploymentMissionController controller, string reason)
        {
            if ((object)controller == null)
            {
                return;
            }
            if (DeploymentGate.deploymentReleased)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE DEPLOY] ignored duplicate FinishDeployment release reason=" + reason);
                return;
            }

            try
            {
                DeploymentGate.deploymentReleased = true;
                DeploymentGate.allowNextFinishDeployment = true;
                global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE DEPLOY] invoking vanilla FinishDeployment reason=" + reason);
                controller.FinishDeployment();
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[SPNATIVE DEPLOY] vanilla FinishDeployment failed reason={0}: {1}", (object)reason, (object)ex));
            }
            finally
            {
                DeploymentGate.allowNextFinishDeployment = false;
            }
        }

        /// <summary>
        /// Never reports less than one: after 12 presses, Max(1, 10 - 12) gives 1.
        /// </summary>
        private static int RemainingForceClicks(int clicks)
        {
            return Math.Max(1, DeploymentGate.ForceStartClickThreshold - clicks);
        }

        /// <summary>
        /// Chooses among three texts: only spectators are still loading, so the battle starts
        /// without them; gameplay peers and spectators are both loading; or no spectators are
        /// loading.
        /// </summary>
        private static string BuildHostBlockedMessage(int clicks)
        {
            string[] loadingSpectators = DeploymentGate.GetLoadingSpectatorNames();
            int remaining = DeploymentGate.RemainingForceClicks(clicks);
            if (loadingSpectators.Length != 0 && !DeploymentGate.HasMissingGameplayPeers())
            {
                return "[Live Battle] Spectators still loading: " + DeploymentGate.FormatNames(loadingSpectators) + ". " + string.Format("Battle will start without them. Press Ready {0} more times to force start.", (object)remaining);
            }
            if (loadingSpectators.Length != 0)
            {
                return "[Live Battle] Waiting for battle peers to load. Spectators still loading: " + DeploymentGate.FormatNames(loadingSpectators) + ". " + string.Format("Press Ready {0} more times to force start.", (object)remaining);
            }
            return string.Format("[Live Battle] Waiting for battle peers to load. Press Ready {0} more times to force start.", (object)remaining);
        }

        /// <summary>
        /// Environment.TickCount / 1000 groups presses by second, so several presses within one
        /// second produce a single log line.
        /// </summary>
        private static void LogHostBlocked(int clicks)
        {
            int second = Environment.TickCount / 1000;
            if (DeploymentGate.lastBlockedLogSecond == second)
            {
                return;
            }

            DeploymentGate.lastBlockedLogSecond = second;
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] Begin Mission blocked; " + string.Format("hostReady={0} clientReady={1} ", (object)DeploymentGate.hostReady, (object)DeploymentGate.clientReady) + string.Format("clicks={0}/{1} battleId={2} ", (object)clicks, (object)DeploymentGate.ForceStartClickThreshold, (object)DeploymentGate.CurrentBattleIdForLog()) + "missingPeers=" + DeploymentGate.DescribeMissingPeers() + " missingSpectators=" + DeploymentGate.DescribeMissingSpectators() + " " + DeploymentGate.DescribePeerState());
        }

        /// <summary>
        /// One-line dump of all peer sets plus the server's ready-spectator count, 0 when no server
        /// exists.
        /// </summary>
        private static string DescribePeerState()
        {
            return "expectedPeers=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers) + " sceneOpened=" + DeploymentGate.FormatPeerIds(DeploymentGate.sceneOpenedPeers) + " deploymentReady=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentReadyPeers) + " deploymentStartSent=" + DeploymentGate.FormatPeerIds(DeploymentGate.deploymentStartSentPeers) + " " + string.Format("readySpectators={0}", (object)(CoopSession.Server?.ReadySpectatorPeerIds.Length ?? 0));
        }

        /// <summary>
        /// Host only. Stale spectators are pruned first so they do not enter the snapshot. Gameplay
        /// peers are added only in gameplay mode; an empty GameplayPeerIds falls back to connected
        /// non-spectators. Ready spectators are always added.
        /// </summary>
        private static void SnapshotExpectedPeers()
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            CoopSession.Server.PruneStaleSpectatorPeersForBattleStart("deployment-expected-peer-snapshot");

            if (DeploymentGate.sendDeploymentToGameplayClients)
            {
                int[] gameplayPeers = CoopSession.Server.GameplayPeerIds;
                if (gameplayPeers.Length == 0)
                {
                    gameplayPeers = (from id in CoopSession.Server.ConnectedPeerIds
                                     where !(CoopSession.Server.IsSpectatorPeer(id))
                                     select id).ToArray();
                    if (gameplayPeers.Length != 0)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE DEPLOY] recovered gameplay expected peers from connected peers peers=" + DeploymentGate.FormatPeerIds(new HashSet<int>(gameplayPeers)));
                    }
                }

                foreach (int peerId in gameplayPeers)
                {
                    DeploymentGate.expectedPeers.Add(peerId);
                }
            }

            foreach (int spectatorId in CoopSession.Server.ReadySpectatorPeerIds)
            {
                DeploymentGate.expectedPeers.Add(spectatorId);
            }
        }

        /// <summary>
        /// A peer id of -1 is ignored. Otherwise the peer is cleared from every set, along with its
        /// baseline key for the current battle. If it was expected, its removal may unblock a host
        /// that has already pressed Ready.
        /// </summary>
        public static void RemovePeerFromGate(int peerId, string reason)
        {
            if (peerId == -1)
            {
                return;
            }

            bool wasExpected = DeploymentGate.expectedPeers.Remove(peerId);
            DeploymentGate.sceneOpenedPeers.Remove(peerId);
            DeploymentGate.deploymentReadyPeers.Remove(peerId);
            DeploymentGate.deploymentStartSentPeers.Remove(peerId);
            DeploymentGate.replayedBaselineKeys.Remove(DeploymentGate.BaselineReplayKey(peerId));
            if (wasExpected)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format("[HOST SPNATIVE DEPLOY] removed expected peer peerId={0} ", (object)peerId) + "reason=" + reason + " missingPeers=" + DeploymentGate.DescribeMissingPeers() + " expectedPeers=" + DeploymentGate.FormatPeerIds(DeploymentGate.expectedPeers));
                if (CoopSession.IsHost && DeploymentGate.hostClickedReady && !DeploymentGate.ShouldBlockStart() && (object)DeploymentGate.deploymentController != null)
                {
                    DeploymentGate.BroadcastDeploymentStart();
                    DeploymentGate.ReleaseFinishDeployment(DeploymentGate.deploymentController, "expected-peer-removed-after-host-click");
                }
            }
        }

        /// <summary>
        /// True if any expected peer lacks DeploymentReady; an empty expected set returns false, so
        /// nothing blocks on peers.
        /// </summary>
        private static bool HasMissingPeers()
        {
            foreach (int peerId in DeploymentGate.expectedPeers)
            {
                if (!DeploymentGate.deploymentReadyPeers.Contains(peerId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorted ids of expected peers that are not ready: expected {3,1,2} with ready {2} gives
        /// "1,3".
        /// </summary>
        private static string DescribeMissingPeers()
        {
            if (DeploymentGate.expectedPeers.Count == 0)
            {
                return "none";
            }

            string[] missing = (from id in DeploymentGate.expectedPeers
                                where !(DeploymentGate.deploymentReadyPeers.Contains(id))
                                orderby id
                                select id.ToString()).ToArray();
            if (missing.Length != 0)
            {
                return string.Join(",", missing);
            }
            return "none";
        }

        /// <summary>
        /// Like HasMissingPeers but counts only non-spectators. With no server, every missing peer
        /// counts as gameplay.
        /// </summary>
        private static bool HasMissingGameplayPeers()
        {
            foreach (int peerId in DeploymentGate.expectedPeers)
            {
                if (!DeploymentGate.deploymentReadyPeers.Contains(peerId))
                {
                    if (!(CoopSession.Server?.IsSpectatorPeer(peerId) ?? false))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Display names of expected spectators that are not ready, in id order; an empty array
        /// when there is no server.
        /// </summary>
        private static string[] GetLoadingSpectatorNames()
        {
            if (CoopSession.Server == null)
            {
                return Array.Empty<string>();
            }

            return (from id in DeploymentGate.expectedPeers
                    where !(DeploymentGate.deploymentReadyPeers.Contains(id))
                    where CoopSession.Server.IsSpectatorPeer(id)
                    orderby id
                    select DeploymentGate.GetSpectatorDisplayName(id)).Where(delegate(string name)
                    {
                        return !string.IsNullOrWhiteSpace(name);
                    }).ToArray();
        }

        /// <summary>
        /// Falls back to "Spectator 4" for peer 4 when the server has no usable name.
        /// </summary>
        private static string GetSpectatorDisplayName(int peerId)
        {
            string displayName = null;
            if ((CoopSession.Server?.TryGetSpectatorDisplayName(peerId, out displayName) ?? false) && !string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }
            return string.Format("Spectator {0}", (object)peerId);
        }

        /// <summary>
        /// Shows up to three names; five names give "a, b, c, +2 more".
        /// </summary>
        private static string FormatNames(string[] names)
        {
            if (names == null || names.Length == 0)
            {
                return "none";
            }
            if (names.Length <= 3)
            {
                return string.Join(", ", names);
            }
            return string.Format("{0}, +{1} more", (object)string.Join(", ", names.Take(3)), (object)(names.Length - 3));
        }

        private static string DescribeMissingSpectators()
        {
            string[] names = DeploymentGate.GetLoadingSpectatorNames();
            if (names.Length != 0)
            {
                return string.Join(",", names);
            }
            return "none";
        }

        /// <summary>
        /// Sorted, comma-joined ids, or "none" for a null or empty set.
        /// </summary>
        private static string FormatPeerIds(HashSet<int> peerIds)
        {
            if (peerIds == null || peerIds.Count == 0)
            {
                return "none";
            }

            return string.Join(",", (from id in peerIds
                                      orderby id
                                      select id.ToString()).ToArray());
        }

        /// <summary>
        /// With no current battle id, every packet is accepted; a null packet id is compared as
        /// empty, using ordinal comparison.
        /// </summary>
        private static bool IsCurrentBattle(string battleId)
        {
            string current = DeploymentGate.CurrentBattleId();
            if (string.IsNullOrEmpty(current))
            {
                return true;
            }
            return string.Equals(battleId ?? "", current, StringComparison.Ordinal);
        }

        /// <summary>
        /// The session's battle id takes priority over the one stored by ResetReadyGate.
        /// </summary>
        private static string CurrentBattleId()
        {
            if (!string.IsNullOrEmpty(CoopSession.SpNativeBattleId))
            {
                return CoopSession.SpNativeBattleId;
            }
            return DeploymentGate.gateBattleId ?? "";
        }

        /// <summary>
        /// Same as CurrentBattleId but gives "(none)" instead of an empty string.
        /// </summary>
        private static string CurrentBattleIdForLog()
        {
            if (!string.IsNullOrEmpty(DeploymentGate.CurrentBattleId()))
            {
                return DeploymentGate.CurrentBattleId();
            }
            return "(none)";
        }

        /// <summary>
        /// The log prefix depends on whether this client is a spectator.
        /// </summary>
        private static string ClientLogTag()
        {
            if (!CoopSession.IsSpectator)
            {
                return "CLIENT SPNATIVE DEPLOY";
            }
            return "BT SPECTATOR DEPLOY";
        }
    }
}
