/*
 * Runs on the host during a single-player-native co-op battle and keeps remote clients and
 * spectators in step with the host mission. Spectator control requests pass through a chain of
 * gates that resolve a host agent index into a live, friendly, human body. The chain keeps each
 * peer's latched index in _spectatorControlByPeerId and repairs or releases stale entries as it
 * scans them. Polling methods compare current agent state against per-index caches and broadcast
 * only changes. PollMountTransitions stores the mount position that OnAgentDismount later reads.
 * Player order events are turned into compact formation-mask packets once
 * SubscribeOrderEventIfHost has attached the handler, and UnsubscribeOrderEvent detaches it from
 * that same controller.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using Diagnostics;
using SandBox.Missions.MissionLogics.Hideout;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Applies gates in a fixed order and returns null at the first one that fails, so the
        /// resulting body is host-side, alive, human, owned by an allowed owner, friendly unless in
        /// a friendly duel, healthy enough, and not held by another live spectator. Only some
        /// rejections are logged; the early gates and the low-health gate return null silently.
        /// </summary>
        private Agent ResolveSpectatorControlledAgent(
            ushort hostAgentIndex,
            string source,
            int peerId,
            SpectatorControlState state)
        {
            // Remote control is resolved only while this machine hosts an active battle, so stray
            // packets after the battle ends resolve to nothing.
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
            {
                return null;
            }

            if (!IsSpectatorControlPeer(peerId))
            {
                return null;
            }

            // A null Mission.Current, an unknown index, a dead agent or an agent with no character
            // all fall through to null here.
            Agent target = Mission.Current?.FindAgentWithIndex(hostAgentIndex);
            if (target == null || !target.IsActive() || target.Character == null)
            {
                return null;
            }

            // Never allow remote controls to override the mission's main agent or the client player's body.
            if (target == base.Mission?.MainAgent || target == _clientControlledAgent)
            {
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] rejected {source} hostIdx={hostAgentIndex} reason=player-agent");
                return null;
            }

            if (!target.IsHuman)
            {
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] rejected {source} hostIdx={hostAgentIndex} " +
                    $"human={target.IsHuman}");
                return null;
            }

            // A missing ownership entry is treated the same as a disallowed owner, so agents never
            // recorded in _agentOwnerByIndex cannot be claimed. Only the byte values 0 and 1 pass.
            bool ownerFound = _agentOwnerByIndex.TryGetValue(hostAgentIndex, out byte owner);
            if (!ownerFound || !(owner == 0 || owner == 1))
            {
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] rejected {source} hostIdx={hostAgentIndex} " +
                    $"reason=owner-blocked owner={(ownerFound ? owner.ToString() : "unknown")} " +
                    $"friendlyPvp={CoopSession.InFriendlyPvpDuel} hero={target.Character.IsHero}");
                return null;
            }

            // The side check is skipped entirely during a friendly PvP duel or when the mission
            // has no player team. A target with no team compares as a null side and is rejected
            // whenever a player team exists.
            if (!CoopSession.InFriendlyPvpDuel &&
                base.Mission?.PlayerTeam != null &&
                target.Team?.Side != base.Mission.PlayerTeam.Side)
            {
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] rejected {source} hostIdx={hostAgentIndex} " +
                    $"team={target.Team?.Side.ToString() ?? "null"} playerTeam={base.Mission.PlayerTeam.Side}");
                return null;
            }

            // Blocks new claims on badly wounded bodies while letting a peer keep a body it
            // already latched. For example, Health 20 with HealthLimit 100 gives 0.2, below 0.25,
            // so the request fails unless this peer's PendingIndex is already this index. A
            // HealthLimit of zero skips the check and avoids dividing by zero.
            if (target.HealthLimit > 0.0 &&
                (target.Health / target.HealthLimit) < 0.25f &&
                !IsCurrentSpectatorControlledHostIndex(hostAgentIndex, peerId))
            {
                return null;
            }

            // Never yank an existing living spectator body out from under its current controller
            // unless the requesting peer is the spectator that already owns this body.
            if (TryGetSpectatorStateForHostIndex(
                    hostAgentIndex,
                    out int ownerPeerId,
                    out SpectatorControlState ownerState) &&
                ownerPeerId != peerId &&
                ownerState != null && !ownerState.IsGhostControlled &&
                ownerState.Agent != null && ownerState.Agent.IsActive())
            {
                // TryGetSpectatorStateForHostIndex may already have refreshed or released the
                // other peer's state during this call, so a stale claim on a dead body no longer
                // blocks the request.
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] rejected {source} peerId={peerId} hostIdx={hostAgentIndex} " +
                    $"reason=claimed-by-spectator ownerPeerId={ownerPeerId}");
                return null;
            }

            // The body is returned without being recorded anywhere; latching it into a peer's
            // state is not done by this method.
            return target;
        }

        /// <summary>
        /// Peer-agnostic form: true when any peer currently latches this index. It goes through the
        /// scanning lookup, so calling it can also clear stale peer states as a side effect.
        /// </summary>
        private bool IsCurrentSpectatorControlledHostIndex(ushort hostAgentIndex)
        {
            return TryGetSpectatorStateForHostIndex(
                hostAgentIndex, out int _, out SpectatorControlState _);
        }

        /// <summary>
        /// Peer-specific form: checks only that the peer's PendingIndex equals the index, without
        /// checking whether the body is still alive. ushort.MaxValue is the value this file writes
        /// to PendingIndex to mean no latched body, so it never matches.
        /// </summary>
        private bool IsCurrentSpectatorControlledHostIndex(ushort hostAgentIndex, int peerId)
        {
            if (hostAgentIndex == ushort.MaxValue)
            {
                return false;
            }

            return _spectatorControlByPeerId.TryGetValue(peerId, out SpectatorControlState state) &&
                   state.PendingIndex == hostAgentIndex;
        }

        /// <summary>
        /// Finds the first peer whose PendingIndex equals the index, in dictionary enumeration
        /// order. It repairs a stale Agent reference by looking the index up again. If the body is
        /// gone, a normal spectator's latch is dropped and the scan moves on. A ghost-controlled
        /// spectator keeps its index but loses its Agent, so a ghost state can be returned with a
        /// null Agent.
        /// </summary>
        private bool TryGetSpectatorStateForHostIndex(
            ushort hostAgentIndex,
            out int peerId,
            out SpectatorControlState state)
        {
            if (hostAgentIndex != ushort.MaxValue)
            {
                foreach (KeyValuePair<int, SpectatorControlState> entry
                         in _spectatorControlByPeerId)
                {
                    SpectatorControlState candidate = entry.Value;
                    if (candidate.PendingIndex != hostAgentIndex)
                    {
                        continue;
                    }

                    Agent candidateAgent = candidate.Agent;
                    if (candidateAgent == null ||
                        !candidateAgent.IsActive() ||
                        (ushort)Math.Max(0, candidateAgent.Index) != hostAgentIndex)
                    {
                        candidateAgent = Mission.Current?.FindAgentWithIndex(hostAgentIndex);
                        if (candidateAgent != null &&
                            candidateAgent.IsActive() &&
                            candidateAgent.Character != null)
                        {
                            // The Agent reference is replaced only when the fresh lookup finds a
                            // live body with a character. Otherwise candidateAgent keeps the
                            // failed lookup result for the liveness test below.
                            candidate.Agent = candidateAgent;
                        }
                    }

                    if (candidateAgent == null || !candidateAgent.IsActive())
                    {
                        if (!candidate.IsGhostControlled)
                        {
                            ClearRemoteControlMountRelayState(hostAgentIndex, "spectator-state-invalid");
                            // Resetting PendingIndex makes the check below skip this entry, so the
                            // index is treated as unclaimed by every caller.
                            candidate.PendingIndex = ushort.MaxValue;
                        }
                        else
                        {
                            ClearRemoteControlMountRelayState(hostAgentIndex, "spectator-state-down");
                            candidate.Agent = null;
                        }
                    }

                    // This re-test is what turns the release above into a miss. Ghost states keep
                    // their index and still count as matches.
                    if (candidate.PendingIndex != hostAgentIndex)
                    {
                        continue;
                    }

                    // The out parameters are written only on a successful match; every other path
                    // ends at the -1/null defaults below.
                    peerId = entry.Key;
                    state = candidate;
                    return true;
                }
            }

            peerId = -1;
            state = null;
            return false;
        }

        /// <summary>
        /// Unlike the full resolver, this trusts an existing latch and only re-finds the body by
        /// index. It neither re-checks side, owner or health nor clears the latch when the body is
        /// dead; it just returns null.
        /// </summary>
        private Agent ResolveLatchedSpectatorControlledAgent(ushort hostAgentIndex, int peerId)
        {
            if (!IsCurrentSpectatorControlledHostIndex(hostAgentIndex, peerId))
            {
                return null;
            }

            // The indexer cannot throw here, because the latch check above has already found this
            // peer's key in the dictionary.
            SpectatorControlState state = _spectatorControlByPeerId[peerId];
            Agent candidate = state.Agent;
            if (candidate == null ||
                !candidate.IsActive() ||
                (ushort)Math.Max(0, candidate.Index) != hostAgentIndex)
            {
                candidate = Mission.Current?.FindAgentWithIndex(hostAgentIndex);
                if (candidate != null &&
                    candidate.IsActive() &&
                    candidate.Character != null)
                {
                    state.Agent = candidate;
                }
            }

            if (candidate == null || !candidate.IsActive())
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Non-spectator peers may drive only the client-controlled body, matched by its clamped
        /// index. Spectator peers pass through the full resolver and succeed only when the resolved
        /// body is the very object already recorded in their non-ghost state. Spectator success is
        /// the only case that sets isSpectatorControl and returns the state.
        /// </summary>
        private bool TryResolveRemoteControlAgent(
            ushort hostAgentIndex,
            string source,
            int peerId,
            out Agent agent,
            out bool isSpectatorControl,
            out SpectatorControlState spectatorState)
        {
            isSpectatorControl = false;
            spectatorState = null;

            // The client player's body is matched before any spectator gates run, so the gates
            // that exclude that body from spectator control do not apply to its own client.
            if (!IsSpectatorControlPeer(peerId) &&
                _clientControlledAgent != null &&
                _clientControlledAgent.IsActive() &&
                hostAgentIndex == (ushort)Math.Max(0, _clientControlledAgent.Index))
            {
                agent = _clientControlledAgent;
                return true;
            }

            if (!IsSpectatorControlPeer(peerId))
            {
                agent = null;
                return false;
            }

            // The state is fetched before resolution because the final identity test compares
            // against state.Agent, not only against the resolved candidate.
            SpectatorControlState state = GetSpectatorControlState(peerId);
            Agent candidate = ResolveSpectatorControlledAgent(
                hostAgentIndex,
                source,
                peerId,
                state);
            if (candidate != null &&
                !state.IsGhostControlled &&
                state.Agent != null &&
                state.Agent.IsActive() &&
                candidate == state.Agent)
            {
                agent = candidate;
                isSpectatorControl = true;
                spectatorState = state;
                return true;
            }

            agent = null;
            return false;
        }

        /// <summary>
        /// Prepares a spectator-driven host body by setting its controller and its mount's
        /// controller to None and unpausing their AI. Controller changes are logged only when the
        /// value actually changes. Any exception is logged and swallowed, so callers never see a
        /// failure.
        /// </summary>
        private void EnsureSpectatorControlledPuppet(Agent agent)
        {
            if (agent == null || !agent.IsActive())
            {
                return;
            }

            try
            {
                if (agent.Controller != AgentControllerType.None)
                {
                    AgentControllerType previous = agent.Controller;
                    agent.Controller = AgentControllerType.None;
                    DiagnosticLog2.Write(
                        $"[BT SPECTATOR CONTROL] host body idx={agent.Index} " +
                        $"controller {previous} -> {agent.Controller} (spectator presentation lane)");
                }

                // Unpausing runs on every call, even when the controller was already None.
                agent.SetIsAIPaused(false);

                Agent mountAgent = agent.MountAgent;
                if (mountAgent != null && mountAgent.IsActive())
                {
                    if (mountAgent.Controller != AgentControllerType.None)
                    {
                        AgentControllerType previousMount = mountAgent.Controller;
                        mountAgent.Controller = AgentControllerType.None;
                        DiagnosticLog2.Write(
                            $"[BT SPECTATOR CONTROL] host body mount idx={mountAgent.Index} " +
                            $"controller {previousMount} -> {mountAgent.Controller}");
                    }

                    mountAgent.SetIsAIPaused(false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    $"[BT SPECTATOR CONTROL] host body puppet setup failed idx={agent.Index}: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Forwards the client player's equipment state to spectators, rewriting the agent index to
        /// the host-side index of the client's body. It is skipped when there are no spectators or
        /// that body is gone.
        /// </summary>
        private void RelayClientPlayerEquipmentStateToSpectators(BattlePlayerEquipmentStatePacket packet)
        {
            if (CoopSession.Server?.HasSpectators != true)
            {
                return;
            }

            if (_clientControlledAgent == null || !_clientControlledAgent.IsActive())
            {
                return;
            }

            BattlePlayerEquipmentStatePacket clone = packet;
            // Clamps the index into 0..0xFFFE so it never equals ushort.MaxValue, the value this
            // file uses for no index. For example, -1 becomes 0 and 70000 becomes 65534.
            clone.AgentIndex = (ushort)Math.Min(0xFFFE, Math.Max(0, _clientControlledAgent.Index));
            CoopSession.Server.BroadcastRawReliableToSpectators(
                PacketSerializer.SerializeSpNativeBattlePlayerEquipmentState(clone));
        }

        private void RelayClientPlayerCombatStateToSpectators(BattlePlayerCombatStatePacket packet)
        {
            if (CoopSession.Server?.HasSpectators != true)
            {
                return;
            }

            if (_clientControlledAgent == null || !_clientControlledAgent.IsActive())
            {
                return;
            }

            // The combat packet is rebuilt from the host's own view of the client body, keeping
            // only the incoming player id and sequence number. Spectators therefore see
            // host-authoritative values, sent through the broadcast whose name lacks Reliable.
            BattlePlayerCombatStatePacket clone = PlayerCombatSync.BuildCombatStatePacket(
                _clientControlledAgent,
                packet.PlayerId,
                packet.SequenceNumber);
            CoopSession.Server.BroadcastRawToSpectators(
                PacketSerializer.SerializeSpNativeBattlePlayerCombatState(clone));
        }

        /// <summary>
        /// Broadcasts a reliable dismount with the rider's position and facing and with a mount
        /// position. That position comes from the live mount if one is still attached, else the
        /// position cached by PollMountTransitions, else the rider's own position.
        /// </summary>
        public override void OnAgentDismount(Agent agent)
        {
            base.OnAgentDismount(agent);
            if (!CoopSession.IsHost)
            {
                return;
            }

            // Late dismounts after the battle is no longer active are not broadcast.
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (CoopSession.Server == null)
            {
                return;
            }

            if (agent == null || agent.Character == null)
            {
                return;
            }

            try
            {
                ushort idx = (ushort)Math.Max(0, agent.Index);
                Vec3 agentPos = agent.Position;
                Vec3 mountPos = agentPos;
                if (agent.MountAgent != null)
                {
                    mountPos = agent.MountAgent.Position;
                }
                else if (_lastMountPositionByIndex.TryGetValue(idx, out Vec3 cachedMountPos))
                {
                    mountPos = cachedMountPos;
                }
                var packet = new BattleAgentDismountPacket
                {
                    AgentIndex = idx,
                    AgentX = agentPos.x,
                    AgentY = agentPos.y,
                    AgentZ = agentPos.z,
                    LookAngle = agent.MovementDirectionAsAngle,
                    MountX = mountPos.x,
                    MountY = mountPos.y,
                    MountZ = mountPos.z
                };
                // Marking the index unmounted keeps the poll cache in step. Without this, a later
                // remount would compare true against a stale true and never be broadcast.
                _lastMountedByIndex[packet.AgentIndex] = false;
                var data = PacketSerializer.SerializeSpNativeBattleAgentDismount(packet);
                CoopSession.Server.BroadcastRawReliable(data);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write("[HOST SPNATIVE] OnAgentDismount broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcasts only rising edges of each agent's event control flags. For example, a
        /// previous value of 0b0101 and a current value of 0b0110 give an edge of 0b0010, so bits
        /// that stay set are not resent. Entries are sent reliably in chunks of
        /// MaxEntriesPerEventBatch; with 25 entries and a limit of 10 that is chunks of 10, 10 and
        /// 5.
        /// </summary>
        private void PollEventFlagEdges()
        {
            Mission mission = Mission.Current;
            if (mission == null)
            {
                return;
            }

            if (CoopSession.Server == null)
            {
                return;
            }

            // _eventScratch is reused across polls and must be cleared first, or earlier events
            // would be broadcast again.
            _eventScratch.Clear();
            foreach (Agent agent in mission.Agents)
            {
                if (agent == null || !agent.IsActive() || agent.Character == null)
                {
                    continue;
                }

                ushort idx = (ushort)Math.Max(0, agent.Index);
                uint currentFlags = (uint)agent.EventControlFlags;
                if (ShouldFilterRepeatedAiEvents(agent))
                {
                    // Noisy bits are masked before both the edge test and the stored value, so for
                    // filtered agents those bits never produce an edge at all.
                    currentFlags &= ~NoisyRepeatedAiEventFlags;
                }
                // A missing entry leaves prevFlags at 0, so an agent's first poll reports every
                // flag it currently has set.
                _lastBroadcastEventFlags.TryGetValue(idx, out uint prevFlags);
                uint edgeFlags = currentFlags & ~prevFlags;
                // The cache is updated before the broadcast, so an exception in the send loop
                // loses those edges rather than retrying them on the next poll.
                _lastBroadcastEventFlags[idx] = currentFlags;
                if (edgeFlags == 0)
                {
                    continue;
                }

                _eventScratch.Add(new BattleAgentEventPacket
                {
                    AgentIndex = idx,
                    EventFlags = edgeFlags,
                });
            }

            if (_eventScratch.Count == 0)
            {
                return;
            }

            try
            {
                // Chunks are copied into fresh arrays because the serializer takes an array, and
                // the scratch list is reused.
                for (int offset = 0; offset < _eventScratch.Count; offset += MaxEntriesPerEventBatch)
                {
                    int count = Math.Min(MaxEntriesPerEventBatch, _eventScratch.Count - offset);
                    BattleAgentEventPacket[] chunk = new BattleAgentEventPacket[count];
                    for (int i = 0; i < count; i++)
                    {
                        chunk[i] = _eventScratch[offset + i];
                    }

                    byte[] data = PacketSerializer.SerializeSpNativeBattleAgentEventBatch(chunk);
                    CoopSession.Server.BroadcastRawReliable(data);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    $"[HOST SPNATIVE] EventControlFlag batch broadcast failed " +
                    $"count={_eventScratch.Count}: {ex.Message}");
            }
        }

        /// <summary>
        /// Filtering applies only to AI-controlled agents other than the mission's main agent and
        /// the client player's body, so player-driven events are always sent in full.
        /// </summary>
        private bool ShouldFilterRepeatedAiEvents(Agent agent)
        {
            if (agent == null)
            {
                return false;
            }

            if (base.Mission?.MainAgent == agent)
            {
                return false;
            }

            if (_clientControlledAgent == agent)
            {
                return false;
            }

            return agent.IsAIControlled;
        }

        /// <summary>
        /// In hideout missions, when the main agent is missing or dead, hands Mission.MainAgent to
        /// the co-op partner's host body. It does this only if that body is alive, on the player
        /// side and not already player-controlled. Each skip before the side check is silent.
        /// </summary>
        private void PollHideoutMainAgentRedirectIfDead()
        {
            Mission mission = Mission.Current;
            if (mission == null) return;

            var controller = mission.GetMissionBehavior<HideoutMissionController>();
            var ambushController = mission.GetMissionBehavior<HideoutAmbushMissionController>();
            // Either the standard or the ambush hideout controller is enough to enable the
            // redirect.
            if (controller == null && ambushController == null) return;

            Agent mainAgent = mission.MainAgent;
            if (mainAgent != null && mainAgent.IsActive()) return;

            Agent partnerAgent = CoopPartnerState.FindHostAgent();
            if (partnerAgent == null || !partnerAgent.IsActive()) return;
            // An inactive main agent that is the same object as the partner agent cannot be
            // redirected to itself, so nothing is done.
            if (ReferenceEquals(partnerAgent, mainAgent)) return;

            // When both the partner's team and the player team are null, the two sides compare
            // equal and the redirect proceeds.
            if (partnerAgent.Team?.Side != mission.PlayerTeam?.Side)
            {
                DiagnosticLog2.Write(
                    $"[HIDEOUT KEEP-ALIVE] skip redirect: partner agent idx={partnerAgent.Index} " +
                    $"side={partnerAgent.Team?.Side.ToString() ?? "(null)"} " +
                    $"!= PlayerSide={mission.PlayerTeam?.Side.ToString() ?? "(null)"}");
                return;
            }

            if (partnerAgent.Controller == AgentControllerType.Player)
            {
                DiagnosticLog2.Write(
                    $"[HIDEOUT KEEP-ALIVE] skip redirect: partner agent idx={partnerAgent.Index} " +
                    $"controller=Player (would steal host input)");
                return;
            }

            mission.MainAgent = partnerAgent;
            DiagnosticLog2.Write(
                $"[HIDEOUT KEEP-ALIVE] reassigned Mission.MainAgent to co-op partner " +
                $"partnerIdx={partnerAgent.Index} char='{partnerAgent.Character?.StringId ?? "?"}'");
        }

        /// <summary>
        /// In a hideout fight, once the host hero is dead and the co-op partner state allows it,
        /// every populated player-team formation that is not already charging is put onto a
        /// charge order so the troops keep fighting without a captain.
        /// </summary>
        private void PollHideoutCoopForceChargeIfHostDead()
        {
            Mission mission = Mission.Current;
            if (mission == null) return;

            var controller = mission.GetMissionBehavior<HideoutMissionController>();
            var ambushController = mission.GetMissionBehavior<HideoutAmbushMissionController>();
            if (controller == null && ambushController == null) return;

            // Each poll re-checks every condition, so the charge override starts as soon as the
            // host hero dies and stops once the partner is no longer active.
            if (!IsLocalHostHeroDead(mission)) return;

            if (!CoopPartnerState.IsPartnerActive()) return;

            Team team = mission.PlayerTeam;
            if (team == null) return;

            ForceChargeTeam(team);
        }

        /// <summary>
        /// Finds the host hero's body by matching each agent's hero to Hero.MainHero, and the first
        /// match decides. A null MainHero or no matching body counts as dead. A null mission, or
        /// any exception, counts as alive, so a failed check never triggers force-charge.
        /// </summary>
        private static bool IsLocalHostHeroDead(Mission mission)
        {
            try
            {
                Hero host = Hero.MainHero;
                if (host == null) return true;
                if (mission == null) return false;

                foreach (Agent agent in mission.Agents)
                {
                    CharacterObject character = agent?.Character as CharacterObject;
                    if (character == null || character.HeroObject != host) continue;
                    return !agent.IsActive();
                }
                // No body for the host hero anywhere — treat as dead.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Charges every populated formation that is not already charging, including formations
        /// whose order was changed away from charge since the last poll. A formation whose current
        /// order cannot be read is skipped. Logging happens once per team and formation pair,
        /// because HashSet.Add returns false for pairs already recorded.
        /// </summary>
        private void ForceChargeTeam(Team team)
        {
            if (team == null) return;

            foreach (Formation formation in team.FormationsIncludingEmpty)
            {
                if (formation == null) continue;
                if (formation.CountOfUnits == 0) continue;

                OrderType currentOrder;
                try
                {
                    MovementOrder current = formation.GetReadonlyMovementOrderReference();
                    currentOrder = current.OrderType;
                }
                catch { continue; }

                if (currentOrder == OrderType.Charge || currentOrder == OrderType.ChargeWithTarget) continue;

                try
                {
                    formation.SetMovementOrder(MovementOrder.MovementOrderCharge);
                    if (_loggedForceChargeForFormation.Add(
                            (team.TeamIndex, formation.Index)))
                    {
                        DiagnosticLog2.Write(
                            $"[HIDEOUT KEEP-ALIVE] force-charge formation team={team.TeamIndex} " +
                            $"idx={formation.Index} count={formation.CountOfUnits} " +
                            $"prevOrder={currentOrder}");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Write(
                        $"[HIDEOUT KEEP-ALIVE] force-charge override threw on formation " +
                        $"team={team.TeamIndex} idx={formation.Index}: {ex.GetBaseException().Message}");
                }
            }
        }

        /// <summary>
        /// Detects transitions into the mounted state by comparing agent.HasMount against the
        /// cached value. The first sighting of an index only seeds the cache, without broadcasting.
        /// Transitions to unmounted just update the cache, since OnAgentDismount broadcasts
        /// dismounts.
        /// </summary>
        private void PollMountTransitions()
        {
            Mission mission = Mission.Current;
            if (mission == null)
            {
                return;
            }

            foreach (Agent agent in mission.Agents)
            {
                if (agent == null || !agent.IsActive() || agent.Character == null)
                {
                    continue;
                }

                ushort idx = (ushort)Math.Max(0, agent.Index);
                bool currentlyMounted = agent.HasMount;
                if (!_lastMountedByIndex.TryGetValue(idx, out bool prev))
                {
                    _lastMountedByIndex[idx] = currentlyMounted;
                    continue;
                }

                if (prev == currentlyMounted)
                {
                    continue;
                }

                // The cache is updated before the send, so a failed broadcast is logged but not
                // retried on a later poll.
                _lastMountedByIndex[idx] = currentlyMounted;
                if (!currentlyMounted)
                {
                    continue;
                }

                try
                {
                    Vec3 agentPos = agent.Position;
                    Vec3 mountPos = agent.MountAgent?.Position ?? agentPos;
                    // This cached position is the fallback OnAgentDismount uses when the mount is
                    // no longer attached at dismount time.
                    _lastMountPositionByIndex[idx] = mountPos;
                    var packet = new BattleAgentMountPacket
                    {
                        AgentIndex = idx,
                        AgentX = agentPos.x,
                        AgentY = agentPos.y,
                        AgentZ = agentPos.z,
                        LookAngle = agent.MovementDirectionAsAngle,
                        MountX = mountPos.x,
                        MountY = mountPos.y,
                        MountZ = mountPos.z
                    };
                    var data = PacketSerializer.SerializeSpNativeBattleAgentMount(packet);
                    CoopSession.Server.BroadcastRawReliable(data);
                    DiagnosticLog2.Write($"[HOST SPNATIVE] OnAgentMount transition broadcast hostIdx={idx}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Write(
                        $"[HOST SPNATIVE] OnAgentMount transition broadcast failed hostIdx={idx}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Attaches OnHostOrderIssued to the player team's order controller and remembers that
        /// controller instance. Unsubscribing then detaches from the same object even if the player
        /// team changes later. Missing mission, team or controller leaves nothing subscribed.
        /// </summary>
        private void SubscribeOrderEventIfHost()
        {
            try
            {
                if (!CoopSession.IsHost)
                {
                    return;
                }

                OrderController orderController = Mission.Current?.PlayerTeam?.PlayerOrderController;
                if (orderController == null)
                {
                    return;
                }

                orderController.OnOrderIssued += OnHostOrderIssued;
                _subscribedHostOrderController = orderController;
                DiagnosticLog2.Write("[HOST SPNATIVE ORDER] subscribed to OnOrderIssued");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write("[HOST SPNATIVE ORDER] subscribe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The finally block clears the stored controller even when removal throws, so a later
        /// unsubscribe is a no-op.
        /// </summary>
        private void UnsubscribeOrderEvent()
        {
            try
            {
                if (_subscribedHostOrderController != null)
                {
                    _subscribedHostOrderController.OnOrderIssued -= OnHostOrderIssued;
                }
            }
            catch
            {
                // Instance may already be gone; ignore teardown failure.
            }
            finally
            {
                _subscribedHostOrderController = null;
            }
        }

        /// <summary>
        /// Translates a host order event into a BattleOrderPacket. It runs session and deployment
        /// gates, decodes the delegate parameters into a variant, builds a 16-bit mask of allowed,
        /// populated formations, then numbers and broadcasts the order. The broadcast is ordered
        /// and reliable. Unsupported shapes and zero masks are logged and dropped, and any
        /// exception is caught and logged.
        /// </summary>
        private void OnHostOrderIssued(
            OrderType orderType,
            MBReadOnlyList<Formation> appliedFormations,
            OrderController controller,
            params object[] delegateParams)
        {
            try
            {
                if (!CoopSession.IsHost)
                {
                    return;
                }

                if (!CoopSession.InSpNativeBattle)
                {
                    return;
                }

                if (CoopSession.Server == null)
                {
                    return;
                }

                // No order is relayed while deployment is open, even though deployment mode is
                // still reported in the packet's context flags later.
                if (DeploymentGate.IsDeploymentOpen())
                {
                    return;
                }

                if ((controller?.Owner) == null)
                {
                    return;
                }

                bool deployment = DeploymentGate.IsDeploymentMode();
                BattleOrderVariant variant;
                Vec3 pos1 = default;
                Vec3 pos2 = default;
                byte targetFormationClass = 0xFF;
                ushort targetHostAgentIndex = 0;
                ushort targetNumber = 0;
                Formation targetFormation = null;

                // Variants are matched in order by parameter count and runtime type. A Transfer
                // with two positions would therefore match WithTwoPos before the Transfer branch
                // is reached. Any other shape is logged and dropped.
                int paramCount = delegateParams?.Length ?? 0;
                if (paramCount == 0)
                {
                    variant = BattleOrderVariant.Plain;
                }
                else if (paramCount == 1
                         && delegateParams[0] is WorldPosition pos)
                {
                    variant = BattleOrderVariant.WithPos;
                    pos1 = pos.GetGroundVec3();
                }
                else if (paramCount == 1
                         && delegateParams[0] is Formation formationTarget)
                {
                    variant = BattleOrderVariant.WithFormation;
                    targetFormation = formationTarget;
                    // The target formation's index is narrowed to a byte. The field keeps its 0xFF
                    // default for variants without a formation target.
                    targetFormationClass = (byte)formationTarget.FormationIndex;
                }
                else if (paramCount == 1
                         && delegateParams[0] is Agent agentTarget)
                {
                    variant = BattleOrderVariant.WithAgent;
                    targetHostAgentIndex = (ushort)Math.Max(0, agentTarget.Index);
                }
                else if (paramCount == 2
                         && delegateParams[0] is WorldPosition pos1Param
                         && delegateParams[1] is WorldPosition pos2Param)
                {
                    variant = BattleOrderVariant.WithTwoPos;
                    pos1 = pos1Param.GetGroundVec3();
                    pos2 = pos2Param.GetGroundVec3();
                }
                else if (orderType == OrderType.Transfer
                         && paramCount == 2
                         && delegateParams[0] is Formation transferTarget)
                {
                    variant = BattleOrderVariant.WithFormationAndNumber;
                    targetFormation = transferTarget;
                    targetFormationClass = (byte)transferTarget.FormationIndex;
                    object countParam = delegateParams[1];
                    // The transfer count may arrive wrapped in an object array; only its first
                    // element is used.
                    if (countParam is object[] countObjects && countObjects.Length > 0)
                    {
                        countParam = countObjects[0];
                    }
                    if (!TryExtractTransferCount(countParam, out targetNumber))
                    {
                        DiagnosticLog2.Write(
                            "[HOST SPNATIVE ORDER] skipping Transfer order: unsupported count payload " +
                            $"type={delegateParams[1]?.GetType().Name ?? "null"}");
                        return;
                    }
                }
                else
                {
                    DiagnosticLog2.Write(
                        $"[HOST SPNATIVE ORDER] skipping unsupported variant orderType={orderType} " +
                        $"paramCount={paramCount}");
                    return;
                }

                byte side = 0;
                if (controller?.Owner?.Team != null)
                {
                    // Defenders map to 1 and every other side to 0, and an owner with no team also
                    // leaves 0.
                    side = controller.Owner.Team.Side == BattleSideEnum.Defender ? (byte)1 : (byte)0;
                }

                // For transfers, the destination formation must also pass the host-command guard;
                // otherwise the whole order is dropped, not just filtered.
                if (targetFormation != null
                    && variant == BattleOrderVariant.WithFormationAndNumber
                    && !ShouldIncludeHostOrderFormation(targetFormation, side, out string targetReason))
                {
                    DiagnosticLog2.Write(
                        "[HOST SPNATIVE ORDER-GUARD] skipped host order targeting non-host-command formation " +
                        $"orderType={orderType} variant={variant} targetForm={(int)targetFormation.FormationIndex} " +
                        $"reason={targetReason} team={TeamRouter.DescribeTeamRouting(Mission, targetFormation.Team)}");
                    return;
                }

                ushort mask = 0;
                int suppressedFormations = 0;
                int skippedEmptyFormations = 0;
                string firstSuppressionReason = string.Empty;
                string firstSuppressionTeam = string.Empty;
                if (appliedFormations != null)
                {
                    foreach (Formation formation in appliedFormations)
                    {
                        if (formation == null)
                        {
                            continue;
                        }

                        int formationIndex = (int)formation.FormationIndex;
                        // Only formation indexes 0 to 15 fit in the 16-bit mask. For example,
                        // allowed formations 0 and 2 give the mask 0x0005.
                        if (formationIndex < 0 || formationIndex >= 16)
                        {
                            continue;
                        }

                        if (formation.CountOfUnits <= 0)
                        {
                            // Empty formations are left out of the mask.
                            skippedEmptyFormations++;
                            continue;
                        }

                        if (!ShouldIncludeHostOrderFormation(formation, side, out string reason))
                        {
                            suppressedFormations++;
                            if (firstSuppressionReason.Length == 0)
                            {
                                firstSuppressionReason = reason;
                                firstSuppressionTeam = TeamRouter.DescribeTeamRouting(
                                    Mission,
                                    formation.Team);
                            }
                            continue;
                        }

                        mask |= (ushort)(1 << formationIndex);
                    }
                }

                // An order whose mask ends empty is never broadcast. Transfers are recorded
                // through RecordSkippedZeroMaskHostOrder, and other orders are logged only if some
                // formation was filtered or empty.
                if (mask == 0)
                {
                    if (orderType == OrderType.Transfer &&
                        variant == BattleOrderVariant.WithFormationAndNumber)
                    {
                        RecordSkippedZeroMaskHostOrder(
                            orderType,
                            variant,
                            deployment,
                            targetFormationClass,
                            targetNumber);
                    }
                    else if (suppressedFormations > 0 || skippedEmptyFormations > 0)
                    {
                        DiagnosticLog2.Write(
                            "[HOST SPNATIVE ORDER-GUARD] suppressed host order with no host-command formations " +
                            $"orderType={orderType} variant={variant} suppressed={suppressedFormations} " +
                            $"skippedEmpty={skippedEmptyFormations} firstReason={firstSuppressionReason} " +
                            $"firstTeam={firstSuppressionTeam} deployment={deployment}");
                    }

                    return;
                }

                if (suppressedFormations > 0)
                {
                    DiagnosticLog2.Write(
                        "[HOST SPNATIVE ORDER-GUARD] filtered non-host-command formations from host order " +
                        $"orderType={orderType} variant={variant} suppressed={suppressedFormations} " +
                        $"firstReason={firstSuppressionReason} firstTeam={firstSuppressionTeam} " +
                        $"mask=0x{mask:X4} deployment={deployment}");
                }

                // The sequence advances only for orders that reach this point and wraps through
                // the ushort cast, so 65535 is followed by 0. It is consumed before serialization,
                // so a throw there leaves a gap.
                ushort seq = (ushort)(_outgoingHostOrderSequence + 1);
                _outgoingHostOrderSequence = seq;
                var packet = new BattleOrderPacket
                {
                    SequenceNumber = seq,
                    Variant = (byte)variant,
                    OrderType = (byte)orderType,
                    Side = side,
                    FormationMask = mask,
                    CommandTeamRole = TeamRouter.ToSideRelationCode((byte)0),
                    IssuerPlayerId = 0,
                    ContextFlags = (byte)(deployment ? BattleOrderPacket.ContextDeployment : 0),
                    PosX1 = pos1.x,
                    PosY1 = pos1.y,
                    PosZ1 = pos1.z,
                    PosX2 = pos2.x,
                    PosY2 = pos2.y,
                    PosZ2 = pos2.z,
                    TargetFormationClass = targetFormationClass,
                    TargetHostAgentIndex = targetHostAgentIndex,
                    TargetNumber = targetNumber,
                };

                byte[] data = PacketSerializer.SerializeSpNativeBattleOrder(packet);
                // Orders go out reliable and ordered, so clients receive them in sequence order.
                // The pressure record is written only after the broadcast call returns.
                CoopSession.Server.BroadcastRawReliableOrdered(data);
                RecordPressureHostOrder(orderType, deployment);
                DiagnosticLog2.Write(
                    $"[HOST SPNATIVE ORDER] broadcast variant={variant} orderType={orderType} " +
                    $"mask=0x{mask:X4} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                    $"seq={packet.SequenceNumber} deployment={deployment} targetNumber={packet.TargetNumber}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[HOST SPNATIVE ORDER] OnHostOrderIssued failed: {ex.Message}");
            }
        }
    }
}
