/*
 * Routes incoming battle packets to the host or the client side of a shared native battle. Each
 * handler checks session state (in a battle, host or client role, spectator) and, on most paths,
 * the live-packet gate ShouldBlockClientNativeEndWaitLivePacket. It then forwards the packet to
 * the static Instance of SpNativeBattleHostMissionBehavior or SpNativeBattleClientMissionBehavior,
 * or to static sync and reward helpers. Result packets either close a spectator's mission or
 * complete the client's battle. ApplyHostOrderOnClient replays a host order by briefly taking over
 * a team's PlayerOrderController and formation owners, then restores all of that state in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using Diagnostics;
using HarmonyLib;
using Spectating;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TestCommands;
using BannerlordTogether;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Kinds 1 and 2 are client-to-host control messages and only the host handles them. Any
        /// other kind is treated as a host assignment for the client. peerId defaults to -1 and is
        /// passed through unchanged to the host behavior.
        /// </summary>
        public void HandleCommandAssignment(BattleCommandAssignmentPacket packet, int peerId = -1)
        {
            byte messageKind = packet.MessageKind;
            if (messageKind == 1 ||
                messageKind == 2)
            {
                // A non-host that receives a control kind drops it after logging, so a client
                // never acts on another client's control message.
                if (!CoopSession.IsHost)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE COMMAND] ignored client-to-host assignment control kind={packet.MessageKind} " +
                        $"battleId={packet.BattleId} reason=not-host");
                    return;
                }

                SpNativeBattleHostMissionBehavior hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                // The host mission behavior singleton can be null, for example before the host
                // mission has set it. The packet is then logged and dropped, not buffered.
                if (hostBeh == null)
                {
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE COMMAND] ignored client assignment control kind={packet.MessageKind} " +
                        $"battleId={packet.BattleId} reason=host-mission-behavior-null");
                    return;
                }
                hostBeh.HandleClientCommandAssignmentControl(packet, peerId);
                return;
            }

            // The client path below needs a live battle, a non-spectator role and an open
            // live-packet gate, checked in that order. Each failed check logs its own reason.
            if (!CoopSession.InSpNativeBattle)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE COMMAND] ignored assignment battleId={packet.BattleId} reason=no-live-battle");
                return;
            }
            if (CoopSession.IsSpectator)
            {
                DiagnosticLog2.WriteLine($"[BT SPECTATOR COMMAND] ignored host command assignment battleId={packet.BattleId} reason=spectator-no-command-authority");
                return;
            }
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleCommandAssignment))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE COMMAND] blocked assignment by live-packet gate " +
                    $"battleId={packet.BattleId} current={CoopSession.SpNativeBattleId}");
                return;
            }
            SpNativeBattleClientMissionBehavior beh = SpNativeBattleClientMissionBehavior.Instance;
            // If the client mission behavior does not exist yet, the packet goes to
            // BufferCommandAssignment with a reason string instead of being dropped. This is the
            // only handler here that does that.
            if (beh == null)
            {
                BufferCommandAssignment(packet, "mission-behavior-null");
                return;
            }
            beh.HandleCommandAssignment(packet);
        }

        // In-battle siege-ladder state replication (host -> client). See SpNativeSiegeLadderSyncBehavior.
        public void HandleSiegeLadderState(BattleSiegeLadderStatePacket packet)
        {
            // Each siege handler has the same two guards in the same order: a live battle first,
            // then the live-packet gate for its own packet type. No role check is made before
            // forwarding to the static sync helper.
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleSiegeLadderState)) return;
            SpNativeSiegeLadderSyncBehavior.HandlePacket(packet);
        }

        // In-battle siege-object replication (host -> client). See SpNativeSiegeObjectSyncBehavior.
        public void HandleSiegeObjectState(BattleSiegeObjectStatePacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleSiegeObjectState)) return;
            SpNativeSiegeObjectSyncBehavior.HandlePacket(packet);
        }

        // In-battle siege-deployment replication (host -> client). See SpNativeSiegeObjectSyncBehavior.
        public void HandleSiegeDeploymentState(BattleSiegeDeploymentStatePacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleSiegeDeploymentState)) return;
            SpNativeSiegeObjectSyncBehavior.HandleDeploymentPacket(packet);
        }

        // Siege-projectile fire replication (host -> client). See SpNativeSiegeObjectSyncBehavior.
        public void HandleSiegeProjectileSpawn(BattleSiegeProjectileSpawnPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleSiegeProjectileSpawn)) return;
            SpNativeSiegeObjectSyncBehavior.HandleProjectilePacket(packet);
        }

        /// <summary>
        /// Only the host applies client damage. Clients and sessions outside a battle drop the
        /// packet silently, with no log.
        /// </summary>
        public void HandleClientDamage(BattleClientDamagePacket packet, int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            // Damage is reported by clients and applied on the host, so a client receiving this
            // packet ignores it.
            if (!CoopSession.IsHost) return; // Clients send damage; host applies.
            SpNativeBattleHostMissionBehavior beh = SpNativeBattleHostMissionBehavior.Instance;
            if (beh == null) return;
            // peerId is forwarded so the host behavior knows which peer sent the damage. It is -1
            // when the caller does not supply it.
            beh.HandleClientDamage(packet, peerId);
        }

        public void HandleClientPlayerDown(BattleClientPlayerDownPacket packet, int peerId = -1)
        {
            // Uses the same silent guards as HandleClientDamage: a live battle, host role and an
            // existing host behavior.
            if (!CoopSession.InSpNativeBattle) return;
            if (!CoopSession.IsHost) return;
            SpNativeBattleHostMissionBehavior beh = SpNativeBattleHostMissionBehavior.Instance;
            if (beh == null) return;
            beh.HandleClientPlayerDown(packet, peerId);
        }

        public void HandlePlayerBlow(BattlePlayerBlowPacket packet)
        {
            // The guards run in this order: live battle, live-packet gate, then friendly PvP duel.
            // Blows outside a duel are dropped.
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattlePlayerBlow)) return;
            if (!CoopSession.InFriendlyPvpDuel) return;

            // The role picks the direction. The host treats the blow as coming from a client, and
            // a client treats it as coming from the host.
            if (CoopSession.IsHost)
            {
                SpNativeBattleHostMissionBehavior beh = SpNativeBattleHostMissionBehavior.Instance;
                if (beh == null) return;
                beh.HandleClientPlayerBlow(packet);
                return;
            }

            SpNativeBattleClientMissionBehavior clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleHostPlayerBlow(packet);
        }

        // Visual swing presentation, separate from HandlePlayerBlow. Both roles just forward it
        // to their mission behavior.
        public void HandlePlayerBlowPresentation(BattlePlayerBlowPresentationPacket packet)
        {
            // Unlike HandlePlayerBlow, this has no friendly-duel check, so the presentation is
            // forwarded in any live battle that passes the gate.
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattlePlayerBlowPresentation)) return;
            if (CoopSession.IsHost)
            {
                SpNativeBattleHostMissionBehavior beh = SpNativeBattleHostMissionBehavior.Instance;
                if (beh == null) return;
                beh.HandleClientPlayerBlowPresentation(packet);
                return;
            }
            SpNativeBattleClientMissionBehavior clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleHostPlayerBlowPresentation(packet);
        }

        public void HandleControlledAgentBlow(BattleControlledAgentBlowPacket packet)
        {
            // Client-only packet. The host returns after the gate check without doing anything.
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleControlledAgentBlow)) return;
            if (CoopSession.IsHost) return;
            SpNativeBattleClientMissionBehavior clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleHostControlledAgentBlow(packet);
        }

        /// <summary>
        /// Null battleId or reason become empty strings in the packet, while the log line shows
        /// "(none)" for them.
        /// </summary>
        public static void BroadcastBattleAbort(string battleId, string reason)
        {
            BattleAbortPacket packet = new BattleAbortPacket
            {
                BattleId = battleId ?? "",
                Reason = reason ?? ""
            };
            byte[] data = PacketSerializer.SerializeSpNativeBattleAbort(packet);
            // Both sends use null-conditional calls. Whichever of Server and Client exists sends
            // the packet. If neither exists, nothing is sent but the log line is still written.
            CoopSession.Server?.BroadcastRawReliablePriority(data);
            CoopSession.Client?.SendRaw(data);
            DiagnosticLog2.WriteLine($"[SPNATIVE] BroadcastBattleAbort battleId={battleId ?? "(none)"} reason={reason ?? "(none)"}");
        }

        public void HandleBattleResult(BattleResultPacket packet)
        {
            // The terminal packet is logged before any role branching, so spectators and clients
            // both record it.
            SpNativeEndWaitGate.LogTerminalPacket(
                PacketType.SpNativeBattleResult,
                packet.BattleId);
            // Spectators end the mission directly instead of passing the result to the client
            // mission behavior.
            if (CoopSession.IsSpectator)
            {
                // The spectator never owns the battle, so the client's completion ceremony
                // does not fit. Just close the observer mission.
                DiagnosticLog2.WriteLine($"[BT SPECTATOR] Battle result received battleId={packet.BattleId ?? "(none)"}; closing observer mission");
                // Begin and EndNativeTeardown are paired through finally. The teardown is always
                // closed even if the restore or EndMission throws, and the exception is only
                // logged.
                SpNativeEndWaitGate.BeginNativeTeardown("spectator BattleResult");
                try
                {
                    // The campaign state is restored before the mission ends. Mission.Current may
                    // be null, in which case EndMission is skipped.
                    RestoreCampaignState("spectator BattleResult");
                    Mission.Current?.EndMission();
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine($"[BT SPECTATOR] EndMission after result failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    SpNativeEndWaitGate.EndNativeTeardown("spectator BattleResult");
                }
                return;
            }
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE END] HandleBattleResult battleId={packet.BattleId ?? "(none)"} " +
                $"outcome={packet.Outcome} hostWasAttacker={packet.HostSideWasAttacker} " +
                $"parties={packet.PartyResults?.Length ?? 0} heroes={packet.HeroResults?.Length ?? 0} " +
                $"nativeLast=\"{NativeBreadcrumbs.GetLastBreadcrumb()}\"");
            // For non-spectators the client mission behavior normally owns the result handling.
            SpNativeBattleClientMissionBehavior beh = SpNativeBattleClientMissionBehavior.Instance;
            if (beh != null)
            {
                beh.HandleBattleResult(packet);
            }
            else
            {
                // Mission behavior is not there. Fall back to
                // a direct restore + log so the player isn't stuck in
                // "loading" forever.
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE END] HandleBattleResult arrived before mission init; restoring directly");
                // Without a mission behavior, the battle id is first recorded as a pre-mission
                // result, and then the campaign state is restored directly.
                SpNativeRewardController.RecordPreMissionResult(packet.BattleId);
                RestoreCampaignState("client BattleResult before mission init");
            }
        }
        /// <summary>
        /// No session or gate checks are made here. Every reward packet is logged with its counts
        /// and queued in SpNativeRewardController.
        /// </summary>
        public void HandleBattleReward(BattleRewardPacket packet)
        {
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE REWARD] HandleBattleReward battleId={packet.BattleId ?? "(none)"} " +
                $"gold={packet.GoldGain} items={packet.Items?.Length ?? 0} " +
                $"members={packet.MemberRewards?.Length ?? 0} prisoners={packet.PrisonerRewards?.Length ?? 0} " +
                $"xp={packet.TroopXp?.Length ?? 0} nativeLast=\"{NativeBreadcrumbs.GetLastBreadcrumb()}\"");
            SpNativeRewardController.EnqueueClientReward(packet);
        }
        public void HandleBattleLootDone(BattleLootDonePacket packet)
        {
            // Forwarded without checks. Any filtering is left to SpNativeRewardController.
            SpNativeRewardController.HandleClientLootDone(packet);
        }
        public void HandleFormationMembership(BattleFormationMembershipPacket packet)
        {
            // The role is computed outside the try so the catch block can still tag its log line.
            string role = CoopSession.IsClient ? "CLIENT" : "HOST";
            try
            {
                // Returning inside the try is fine: a failed guard skips the apply, and only
                // exceptions reach the catch.
                if (!CoopSession.InSpNativeBattle) return;
                if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleFormationMembership)) return;
                // The stale check applies only when both ids are non-empty. Packet "A" against
                // current "B" is ignored, while an empty id on either side lets the packet
                // through.
                if (!string.IsNullOrEmpty(packet.BattleId) &&
                    !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                    packet.BattleId != CoopSession.SpNativeBattleId)
                {
                    DiagnosticLog2.WriteLine($"[{role} SPNATIVE FORM-MEMBER] ignored stale battleId={packet.BattleId} " +
                                    $"current={CoopSession.SpNativeBattleId} seq={packet.SequenceNumber}");
                    return;
                }
                // Membership is applied only on the host. A client logs the entry count and drops
                // the packet.
                if (CoopSession.IsClient)
                {
                    // Host-only authority. If a host sent us a membership packet,
                    // ignore it here instead of clobbering our own orders locally.
                    DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE FORM-MEMBER] ignored receiver=client seq={packet.SequenceNumber} " +
                                    $"entries={packet.Entries?.Length ?? 0}");
                    return;
                }
                // Any exception from applying membership is caught below and logged with its
                // sequence number, so it does not propagate to the packet dispatcher.
                ApplyClientFormationMembership(packet);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[{role} SPNATIVE FORM-MEMBER] apply failed seq={packet.SequenceNumber}: {ex.Message}");
            }
        }

        public void HandleBattleOrder(BattleOrderPacket packet)
        {
            string role = CoopSession.IsClient ? "CLIENT" : "HOST";
            // Unlike most handlers here, this checks only the live-packet gate and not
            // InSpNativeBattle before logging and applying.
            if (ShouldBlockClientNativeEndWaitLivePacket(PacketType.SpNativeBattleOrder)) return;
            DiagnosticLog2.WriteLine(
                $"[{role} SPNATIVE] Order packet received variant={packet.Variant} " +
                $"orderType={(OrderType)packet.OrderType} side={packet.Side} " +
                $"formationMask=0x{packet.FormationMask:X4} issuer={packet.IssuerPlayerId} " +
                $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} context=0x{packet.ContextFlags:X2} " +
                $"pos1=({packet.PosX1:F1},{packet.PosY1:F1},{packet.PosZ1:F1}) " +
                $"targetForm={packet.TargetFormationClass} targetAgent={packet.TargetHostAgentIndex}");
            try
            {
                string previewCooldownReason;
                // The deployment bit of ContextFlags is passed as a bool. A true result means the
                // order must be ignored, with the out reason used for the log.
                if (DeploymentGate.ValidateDeploymentOrder(
                        (packet.ContextFlags & BattleOrderPacket.ContextDeployment) != 0,
                        out previewCooldownReason))
                {
                    DiagnosticLog2.WriteLine($"[{role} SPNATIVE] Order packet ignored reason={previewCooldownReason} " +
                                    $"orderType={(OrderType)packet.OrderType} issuer={packet.IssuerPlayerId}");
                    return;
                }
                // Deployment is opened just before applying. The finally block closes it however
                // the try exits, including after an exception.
                DeploymentGate.OpenDeployment();
                // Clients apply orders issued by the host. The host applies orders sent by
                // clients.
                if (CoopSession.IsClient)
                {
                    ApplyHostOrderOnClient(packet);
                }
                else
                {
                    ApplyClientOrder(packet);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[{role} SPNATIVE] Order apply failed: {ex.Message}");
            }
            finally
            {
                DeploymentGate.CloseDeployment();
            }
        }

        // Client receiver for host-side orders: applies SetOrder/SetOrderWithPosition
        // etc. to the matching-class formations that the local player does not own.
        private static void ApplyHostOrderOnClient(BattleOrderPacket packet)
        {
            // Without a client mission behavior or a current mission there is nothing to map
            // agents or formations against, so the order is dropped silently.
            SpNativeBattleClientMissionBehavior beh = SpNativeBattleClientMissionBehavior.Instance;
            if (beh == null) return;
            Mission mission = Mission.Current;
            if (mission == null) return;

            // Side 1 maps to Defender. Any other value, including 0, maps to Attacker.
            BattleSideEnum side = packet.Side == 1 ? BattleSideEnum.Defender : BattleSideEnum.Attacker;

            // Collect formations on every same-side team whose formation
            // class is in the mask, grouped by team.
            Dictionary<Team, List<Formation>> byTeam =
                new Dictionary<Team, List<Formation>>();
            // CommandTeamRole 0 turns off team-role routing. Any nonzero value keeps only the
            // same-side teams that TeamRouter says are on the command side for that role.
            bool roleAwareOrder = packet.CommandTeamRole != 0;
            foreach (Team team in mission.Teams)
            {
                if (team == null || team.Side != side) continue;
                // Do not merely accept the same FormationIndex on the same side.
                // The team role determines which native team owns the formations
                // this order is meant for.
                if (roleAwareOrder &&
                    !TeamRouter.IsTeamOnCommandSide(
                        mission,
                        team,
                        packet.CommandTeamRole,
                        packet.Side))
                {
                    // The skip is logged only when verbose logging is enabled, because it can fire
                    // for every same-side team on every order.
                    if (CoopSession.EnableVerboseLogging)
                    {
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE TEAM-ROUTE] host order skip team={team.TeamIndex} " +
                            $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                            $"reason=team-role-mismatch " +
                            $"teamRoute={TeamRouter.DescribeTeamRouting(mission, team)}");
                    }
                    continue;
                }
                foreach (Formation formation in team.FormationsIncludingEmpty)
                {
                    if (formation == null) continue;
                    // FormationMask is tested one bit per formation index, so only indices 0 to 15
                    // can be addressed. For example, mask 0x0005 selects formations 0 and 2.
                    int fIdx = (int)formation.FormationIndex;
                    if (fIdx < 0 || fIdx >= 16) continue;
                    if ((packet.FormationMask & (1 << fIdx)) == 0) continue;
                    // Don't override local-player owned formations on the client.
                    if (FirstActiveAgentIsClientOwned(formation, beh)) continue;
                    if (!byTeam.TryGetValue(team, out List<Formation> list))
                    {
                        list = new List<Formation>();
                        byTeam[team] = list;
                    }
                    list.Add(formation);
                }
            }
            // If no team contributed a formation, the order is logged and dropped, and no
            // controller state is touched.
            if (byTeam.Count == 0)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Host order ignored: no host-owned formations on this client");
                return;
            }

            foreach (KeyValuePair<Team, List<Formation>> kv in byTeam)
            {
                Team team = kv.Key;
                List<Formation> selectedForTeam = kv.Value;

                // A team without a PlayerOrderController is skipped. Nothing is snapshotted or
                // restored for it.
                OrderController controller = team.PlayerOrderController;
                if (controller == null) continue;

                // The prior owner, a copy of the selection and each formation's prior PlayerOwner
                // are captured here so the finally block can put them back.
                Agent priorOwner = controller.Owner;
                List<Formation> priorSelection = new List<Formation>(controller.SelectedFormations);
                Dictionary<Formation, Agent> priorFormationOwnersByTeam =
                    new Dictionary<Formation, Agent>();
                foreach (Formation formation in selectedForTeam)
                {
                    SnapshotFormationOwner(priorFormationOwnersByTeam, formation);
                }

                // In spectator replay, mainAgent is never used as an owner fallback, and gestures
                // are disabled while the order is issued.
                bool spectatorReplay = CoopSession.IsSpectator;
                // Native PlayerOrderController.Owner drives order presentation. Prefer the
                // remote client-player agent, then the prior owner, then the main agent.
                Agent mainAgent = mission.MainAgent;
                Agent remoteClientPlayerOwner = null;
                bool forceRemoteClientPlayerOwner = false;
                // The remote client-player agent is forced as owner only when not spectating, the
                // role is 1, and TryGetRemotePlayerAgent succeeds with a non-null agent.
                if (!spectatorReplay &&
                    packet.CommandTeamRole == 1 &&
                    beh.TryGetRemotePlayerAgent(
                        out remoteClientPlayerOwner,
                        out _) &&
                    remoteClientPlayerOwner != null)
                {
                    forceRemoteClientPlayerOwner = true;
                }
                // Owner precedence is remote client-player agent, then prior owner, then mainAgent
                // unless spectating. For a spectator with no prior owner the result is null, so
                // neither the controller owner nor any formation owner is changed.
                Agent fallbackOwner = remoteClientPlayerOwner ??
                    priorOwner ??
                    (spectatorReplay ? null : mainAgent);
                bool gesturesDisabled = false;
                bool gesturesBackup = true;
                if (spectatorReplay)
                {
                    // The returned value is the previous gesture setting. It is restored in
                    // finally only when gesturesDisabled is set.
                    gesturesBackup = controller.BackupAndDisableGesturesEnabled();
                    gesturesDisabled = true;
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE ORDER-GUARD] spectator host-order replay team={team.TeamIndex} " +
                        $"orderType={(OrderType)packet.OrderType} variant={(BattleOrderVariant)packet.Variant} " +
                        $"side={packet.Side} formationMask=0x{packet.FormationMask:X4} " +
                        $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                        $"suppressedMainAgentFallback={(priorOwner == null && mainAgent != null ? 1 : 0)} " +
                        $"priorOwner={FormatOrderAgentForLog(priorOwner)} " +
                        $"chosenOwner={FormatOrderAgentForLog(fallbackOwner)} " +
                        $"mainAgent={FormatOrderAgentForLog(mainAgent)} gesturesDisabled=1");
                }
                if (fallbackOwner != null )
                {
                    controller.Owner = fallbackOwner;
                }
                if (fallbackOwner != null)
                {
                    // Only formations whose PlayerOwner differs are reassigned. Every original
                    // owner was already snapshotted above.
                    foreach (Formation f in selectedForTeam)
                    {
                        if (f != null &&
                            !ReferenceEquals(f.PlayerOwner, fallbackOwner))
                        {
                            // Formation.PlayerOwner chooses whether native resolves this
                            // order through the player or the AI.
                            f.PlayerOwner = fallbackOwner;
                        }
                    }
                }

                // Set the formations the player "selected" before issuing the order.
                controller.ClearSelectedFormations();
                // The selection is replaced with this team's collected formations so the native
                // Set*Order calls apply only to them.
                foreach (Formation f in selectedForTeam)
                {
                    controller.SelectFormation(f);
                }

                try
                {
                    OrderType orderType = (OrderType)packet.OrderType;
                    string stateBefore =
                        $"seq={packet.SequenceNumber} team={team.TeamIndex} type={orderType} " +
                        $"variant={(BattleOrderVariant)packet.Variant} side={packet.Side} " +
                        $"mask=0x{packet.FormationMask:X4} issuer={packet.IssuerPlayerId} " +
                        $"spectatorReplay={(spectatorReplay ? 1 : 0)}";
                    SpNativeFormProbe.LogFormations(
                        "client-host-order-before",
                        selectedForTeam,
                        stateBefore);

                    Formation resolvedFormation = null;
                    // Variant chooses the native call: 0 has no target, 1 one position, 2 two
                    // positions, 3 a formation target, 5 a formation target plus a number, and 4
                    // an agent target. Other values issue nothing but still reach the placement
                    // refresh below.
                    switch (packet.Variant)
                    {
                        case 0:
                            controller.SetOrder(orderType);
                            break;
                        case 1:
                        {
                            WorldPosition pos = new WorldPosition(
                                mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX1, packet.PosY1, packet.PosZ1),
                                false);
                            controller.SetOrderWithPosition(orderType, pos);
                            break;
                        }
                        case 2:
                        {
                            WorldPosition p1 = new WorldPosition(
                                mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX1, packet.PosY1, packet.PosZ1),
                                false);
                            WorldPosition p2 = new WorldPosition(
                                mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX2, packet.PosY2, packet.PosZ2),
                                false);
                            controller.SetOrderWithTwoPositions(orderType, p1, p2);
                            break;
                        }
                        case 3:
                        {
                            // The target formation is looked up by class within the same team.
                            // Case 3 skips silently when none is found, while case 5 logs the
                            // miss.
                            Formation target = ResolveFormationByClass(team, packet.TargetFormationClass);
                            if (target != null)
                            {
                                controller.SetOrderWithFormation(orderType, target);
                            }
                            break;
                        }
                        case 5:
                        {
                            Formation target = ResolveFormationByClass(team, packet.TargetFormationClass);
                            if (target != null)
                            {
                                // The case 5 target is snapshotted before its owner is changed.
                                // Its original owner is restored in finally like the selected
                                // formations.
                                SnapshotFormationOwner(
                                    priorFormationOwnersByTeam,
                                    target);
                                if (fallbackOwner != null &&
                                    !ReferenceEquals(target.PlayerOwner, fallbackOwner))
                                {
                                    target.PlayerOwner = fallbackOwner;
                                }
                                controller.SetOrderWithFormationAndNumber(orderType, target, (int)packet.TargetNumber);
                                // resolvedFormation adds the case 5 target to the formation list
                                // that is refreshed and probed after the order.
                                resolvedFormation = target;
                            }
                            else
                            {
                                DiagnosticLog2.WriteLine(
                                    $"[CLIENT SPNATIVE] Host order WithFormationAndNumber: target formation " +
                                    $"class {packet.TargetFormationClass} not found in team={team.TeamIndex}");
                            }
                            break;
                        }
                        case 4:
                        {
                            // The host's agent index is mapped to a local agent. If it is not
                            // bound locally, no order is issued and only a log is written.
                            Agent target = beh.GetAgentByHostIndex(packet.TargetHostAgentIndex);
                            if (target != null)
                            {
                                controller.SetOrderWithAgent(orderType, target);
                                DiagnosticLog2.WriteLine(
                                    $"[CLIENT SPNATIVE] Host order WithAgent resolved " +
                                    $"hostIdx={packet.TargetHostAgentIndex} localIdx={target.Index} " +
                                    $"char={target.Character?.StringId ?? "?"}");
                            }
                            else
                            {
                                DiagnosticLog2.WriteLine(
                                    $"[CLIENT SPNATIVE] Host order WithAgent: hostIdx={packet.TargetHostAgentIndex} " +
                                    $"not bound locally");
                            }
                            break;
                        }
                    }
                    // Placement is refreshed for the selected formations plus any case 5 target,
                    // after the order has been issued, so the positions reflect it.
                    ForceRemoteDeploymentFormationPlacement(
                        mission,
                        orderType,
                        BuildRefreshFormations(selectedForTeam, resolvedFormation),
                        controller,
                        "client",
                        packet.IssuerPlayerId,
                        true);
                    SpNativeFormProbe.LogFormations(
                        "client-host-order-after",
                        BuildRefreshFormations(selectedForTeam, resolvedFormation),
                        stateBefore);
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE] Host order applied team={team.TeamIndex} type={orderType} " +
                        $"formations={selectedForTeam.Count} variant={(BattleOrderVariant)packet.Variant}");
                }
                finally
                {
                    // Every restore step runs even if the order throws: gestures, then the prior
                    // selection, then formation owners, then the controller owner.
                    if (gesturesDisabled)
                    {
                        controller.RestoreGesturesEnabled(gesturesBackup);
                    }
                    controller.ClearSelectedFormations();
                    // Null entries in the captured selection are skipped when the previous
                    // selection is rebuilt.
                    foreach (Formation f in priorSelection)
                    {
                        if (f != null) controller.SelectFormation(f);
                    }
                    foreach (KeyValuePair<Formation, Agent> snapshot in priorFormationOwnersByTeam)
                    {
                        Formation snapshotFormation = snapshot.Key;
                        // An owner is restored only if it changed. When the remote client-player
                        // owner was forced, formations still owned by that agent keep it. For
                        // example, snapshot owner P and current owner R stay as R, while a third
                        // owner X goes back to P.
                        if (snapshotFormation != null &&
                            !ReferenceEquals(snapshotFormation.PlayerOwner, snapshot.Value))
                        {
                            if (!forceRemoteClientPlayerOwner ||
                                !ReferenceEquals(snapshotFormation.PlayerOwner,
                                    fallbackOwner))
                            {
                                snapshotFormation.PlayerOwner = snapshot.Value;
                                DiagnosticLog2.WriteLine(
                                    $"[CLIENT SPNATIVE ORDER-GUARD] restored formation owner " +
                                    $"team={team.TeamIndex} formation={(int)snapshotFormation.FormationIndex} " +
                                    $"owner={FormatOrderAgentForLog(snapshot.Value)}");
                            }
                        }
                    }
                    // The controller owner is reset to the prior value without conditions, even
                    // when that value is null.
                    controller.Owner = priorOwner;
                    if (spectatorReplay)
                    {
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE ORDER-GUARD] spectator host-order replay restored " +
                            $"team={team.TeamIndex} owner={FormatOrderAgentForLog(priorOwner)} " +
                            $"gesturesRestored={(gesturesDisabled ? 1 : 0)} " +
                            $"formationOwnersRestored={priorFormationOwnersByTeam.Count}");
                    }
                }
            }
        }

        private static void SnapshotFormationOwner(
            Dictionary<Formation, Agent> snapshots, Formation formation)
        {
            // The first snapshot for a formation wins. Later calls for the same formation keep the
            // original owner, and null formations are ignored.
            if (formation == null || snapshots.ContainsKey(formation)) return;
            snapshots.Add(formation, formation.PlayerOwner);
        }

        private static string FormatOrderAgentForLog(Agent agent)
        {
            // Each optional field starts as "?" and is read inside its own try, so one throwing
            // getter only leaves that field as "?" instead of breaking the log line.
            if (agent == null) return "null";
            string team = agent.Team != null
                ? $"{agent.Team.TeamIndex}/{agent.Team.Side}"
                : "null";
            string controller = "?";
            string active = "?";
            string state = "?";
            string health = "?";
            try { controller = agent.Controller.ToString(); } catch { }
            try { active = agent.IsActive() ? "1" : "0"; } catch { }
            try { state = agent.State.ToString(); } catch { }
            try { health = $"{agent.Health:F0}/{agent.HealthLimit:F0}"; } catch { }
            return
                $"idx={agent.Index},char={agent.Character?.StringId ?? "?"},team={team}," +
                $"ctrl={controller},active={active},state={state},hp={health}";
        }

        // Returns true if the tracker finds the formation owned by the local client.
        private static bool FirstActiveAgentIsClientOwned(Formation f, SpNativeBattleClientMissionBehavior clientBeh)
        {
            // A fresh tracker is created for each call and its Observe callback is run for every
            // unit of the formation. The answer is whatever ClientOwned holds after that pass.
            ClientOwnershipTracker tracker = new ClientOwnershipTracker();
            tracker.Tracker = clientBeh;
            tracker.Resolved = false;
            tracker.ClientOwned = false;
            f.ApplyActionOnEachUnit(tracker.Observe, null);
            return tracker.ClientOwned;
        }
    }
}
