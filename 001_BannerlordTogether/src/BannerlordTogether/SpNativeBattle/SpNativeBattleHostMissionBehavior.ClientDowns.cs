/*
 * Reproduces on the host what a remote peer reports from its own simulation: damage it dealt, a
 * rider it dismounted, or its own controlled agent going down. Each handler resolves the acting
 * agent, drops stale packets by comparing sequence numbers against per-source last-accepted
 * values, checks the target agent, then applies a synthetic blow. The client's last-accepted
 * values live in fields, and each spectator-controlled peer's live in its entry in
 * _spectatorControlByPeerId. When a player goes down, the host agent is killed with a blow larger
 * than its health. If it is still active, MakeDead is tried next, and a client proxy that survives
 * even that is parked far above the field. Failures while applying are logged rather than thrown,
 * so one bad packet does not stop the mission loop.
 */
using System;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Checks run in a fixed order: affector, client-down gate, sequence, victim, self-hit,
        /// hostility, then positive damage. Only a packet that passes all of them produces a blow.
        /// The sequence number is recorded before the victim is checked, so a packet dropped later
        /// still counts as the newest one seen.
        /// </summary>
        public void HandleClientDamage(BattleClientDamagePacket packet, int peerId = -1)
        {
            // Gives the host agent acting for the sender, and reports whether the sender is a
            // spectator-controlled peer and, if so, its per-peer state.
            if (!TryResolveRemoteControlAgent(packet.AffectorAgentIndex, "damage-affector", peerId, out var affectorAgent, out var spectatorPacket, out var spectatorState))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] dropped seq={packet.SequenceNumber} " +
                               $"victimIdx={packet.VictimAgentIndex} affectorIdx={packet.AffectorAgentIndex} reason=no-valid-affector");
                return;
            }
            // Once the client player is marked down, its damage reports are ignored. Spectator
            // packets skip this gate because they carry their own per-peer down flag.
            if (!spectatorPacket && _clientPlayerDown)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] dropped seq={packet.SequenceNumber} victimIdx={packet.VictimAgentIndex} " +
                               $"reason=client-player-down downHostIdx={FormatNullableHostIndex(_clientPlayerDownAgentIndex)}");
                return;
            }
            if (spectatorPacket)
            {
                // A spectator packet without per-peer state is dropped without a log entry.
                if (spectatorState == null) return;

                // For spectators, the last accepted damage sequence is kept in the state's
                // MountIndex. When HasMountIndex is false, the first packet is accepted without
                // any comparison.
                if (spectatorState.HasMountIndex &&
                    IsSequenceStale(packet.SequenceNumber, spectatorState.MountIndex))
                    return;
                spectatorState.MountIndex = packet.SequenceNumber;
                spectatorState.HasMountIndex = true;
            }
            else
            {
                // Damage, mount-down and player-down each keep their own last-accepted sequence,
                // so the three packet kinds are ordered independently of each other.
                if (_clientDamageSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedClientDamageSequence))
                    return;
                _lastAppliedClientDamageSequence = packet.SequenceNumber;
                _clientDamageSequenceSeen = true;
            }

            // The victim index refers to the host's own agents, because the packet names host
            // indices.
            var victimAgent = Mission.Current?.FindAgentWithIndex(packet.VictimAgentIndex);
            if (victimAgent == null || !victimAgent.IsActive() || victimAgent.Character == null)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] dropped seq={packet.SequenceNumber} victimIdx={packet.VictimAgentIndex} reason=no-active-victim");
                return;
            }
            if (ReferenceEquals(victimAgent, affectorAgent))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] dropped seq={packet.SequenceNumber} victimIdx={packet.VictimAgentIndex} reason=victim-is-affector");
                return;
            }
            // Ordinary enemies always qualify. Agents on opposite sides also qualify, but only
            // during a friendly PvP duel.
            if (!AreEnemiesOrFriendlyPvpOppositeSides(victimAgent, affectorAgent))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] dropped seq={packet.SequenceNumber} victimIdx={packet.VictimAgentIndex} " +
                               $"reason=not-enemy victimSide={victimAgent.Team?.Side.ToString() ?? "null"} " +
                               $"affectorSide={affectorAgent.Team?.Side.ToString() ?? "null"}");
                return;
            }

            // A negative reported amount is clamped to 0 and then dropped, as is an exact 0.
            var damage = Math.Max(0f, packet.Damage);
            if (damage <= 0f)
                return;

            // An unknown damage type code is not rejected; it falls back to Cut.
            var damageType = Enum.IsDefined(typeof(DamageTypes), (int)packet.DamageType)
                ? (DamageTypes)packet.DamageType
                : DamageTypes.Cut;
            // When the sender saw the hit as fatal, the reported amount is replaced with one that
            // surely kills. For example, health 37.5 becomes damage 38.5, and health 0 or below
            // still gives at least 1.
            if (packet.LocalFatal)
                damage = Math.Max(1f, victimAgent.Health + 1f);

            // A failure in applying the blow is logged and swallowed. The sequence number stays
            // recorded, so the same packet is not retried.
            try
            {
                // The index is clamped to 0 before the ushort cast so that a negative index cannot
                // wrap around.
                SpNativeFormProbe.LogAgentEvent("host-client-damage-before", victimAgent, (ushort)Math.Max(0, victimAgent.Index),
                    $"seq={packet.SequenceNumber} affectorIdx={packet.AffectorAgentIndex} " +
                    $"affectorLocal={affectorAgent.Index} source={(spectatorPacket ? "spectator" : "client")} damage={damage:F1} localFatal={(packet.LocalFatal ? 1 : 0)}");
                ApplySyntheticClientDamageBlow(victimAgent, affectorAgent, damage, damageType);
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] applied seq={packet.SequenceNumber} victimIdx={packet.VictimAgentIndex} " +
                               $"affectorIdx={packet.AffectorAgentIndex} source={(spectatorPacket ? "spectator" : "client")} " +
                               $"victim={victimAgent.Character?.StringId ?? "?"} damage={damage:F1} type={damageType} " +
                               $"localFatal={packet.LocalFatal} healthNow={victimAgent.Health:F1}/{victimAgent.HealthLimit:F1} " +
                               $"state={victimAgent.State}");
                SpNativeFormProbe.LogAgentEvent("host-client-damage-after", victimAgent, (ushort)Math.Max(0, victimAgent.Index),
                    $"seq={packet.SequenceNumber} affectorIdx={packet.AffectorAgentIndex} " +
                    $"affectorLocal={affectorAgent.Index} source={(spectatorPacket ? "spectator" : "client")} damage={damage:F1} localFatal={(packet.LocalFatal ? 1 : 0)}");
            }
            catch (Exception e)
            {
                SpNativeFormProbe.LogAgentEvent("host-client-damage-exception", victimAgent, (ushort)Math.Max(0, victimAgent.Index),
                    $"seq={packet.SequenceNumber} affectorIdx={packet.AffectorAgentIndex} type={e.GetType().Name}");
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] apply failed seq={packet.SequenceNumber} " +
                              $"victimIdx={packet.VictimAgentIndex}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true when IsEnemyOf says so. If IsEnemyOf throws, the failure is logged and the
        /// check falls through to the side comparison. That comparison passes only inside a
        /// friendly PvP duel, with both agents on known sides that differ. A null agent always
        /// gives false.
        /// </summary>
        private static bool AreEnemiesOrFriendlyPvpOppositeSides(Agent first, Agent second)
        {
            if (first == null || second == null)
                return false;

            try
            {
                if (first.IsEnemyOf(second))
                    return true;
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DAMAGE] enemy side check failed: {e.GetType().Name}: {e.Message}");
            }

            // An agent with no team is treated as side None, and None never qualifies.
            var firstSide = first.Team?.Side ?? BattleSideEnum.None;
            var secondSide = second.Team?.Side ?? BattleSideEnum.None;
            return CoopSession.InFriendlyPvpDuel &&
                   firstSide != BattleSideEnum.None &&
                   secondSide != BattleSideEnum.None &&
                   firstSide != secondSide;
        }

        /// <summary>
        /// Works like the damage path, but with no client-down gate, and the hostility check is
        /// IsEnemyOf alone with no duel fallback. The blow lands on the rider's current mount, not
        /// on the rider, and the packet's IsKilled flag decides how the blow is built.
        /// </summary>
        public void HandleClientMountDown(BattleAgentMountDownPacket packet, int peerId = -1)
        {
            if (!TryResolveRemoteControlAgent(packet.AffectorAgentIndex, "mount-down-affector", peerId, out var affectorAgent, out var spectatorPacket, out var spectatorState))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] dropped seq={packet.SequenceNumber} " +
                               $"riderIdx={packet.RiderAgentIndex} affectorIdx={packet.AffectorAgentIndex} reason=no-valid-affector");
                return;
            }
            if (spectatorPacket)
            {
                if (spectatorState == null) return;

                // For spectators, the last accepted mount-down sequence is kept in the state's
                // RiderIndex, guarded by HasRiderIndex.
                if (spectatorState.HasRiderIndex &&
                    IsSequenceStale(packet.SequenceNumber, spectatorState.RiderIndex))
                    return;
                spectatorState.RiderIndex = packet.SequenceNumber;
                spectatorState.HasRiderIndex = true;
            }
            else
            {
                if (_clientMountDownSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedClientMountDownSequence))
                    return;
                _lastAppliedClientMountDownSequence = packet.SequenceNumber;
                _clientMountDownSequenceSeen = true;
            }

            var riderAgent = Mission.Current?.FindAgentWithIndex(packet.RiderAgentIndex);
            if (riderAgent == null || !riderAgent.IsActive() || riderAgent.Character == null)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] dropped seq={packet.SequenceNumber} " +
                               $"riderIdx={packet.RiderAgentIndex} reason=no-active-rider");
                return;
            }

            try
            {
                // If the enemy check throws, the packet is dropped below instead of being allowed
                // through.
                if (!riderAgent.IsEnemyOf(affectorAgent))
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] dropped seq={packet.SequenceNumber} " +
                                   $"riderIdx={packet.RiderAgentIndex} reason=not-enemy");
                    return;
                }
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] dropped seq={packet.SequenceNumber} " +
                               $"riderIdx={packet.RiderAgentIndex} reason=enemy-check-failed:{e.GetType().Name}");
                return;
            }

            // The mount is read from the rider on the host. A rider who is already dismounted on
            // the host gets nothing, even if the packet says otherwise.
            var mountAgent = riderAgent.MountAgent;
            if (mountAgent == null || !mountAgent.IsActive())
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] dropped seq={packet.SequenceNumber} " +
                               $"riderIdx={packet.RiderAgentIndex} reason=no-active-mount");
                return;
            }

            try
            {
                SpNativeFormProbe.LogAgentEvent("host-mount-down-rider-before", riderAgent, (ushort)Math.Max(0, riderAgent.Index),
                    $"seq={packet.SequenceNumber} source={(spectatorPacket ? "spectator" : "client")} affectorIdx={packet.AffectorAgentIndex} mountLocal={mountAgent.Index}");
                SpNativeFormProbe.LogAgentEvent("host-mount-down-mount-before", mountAgent, null,
                    $"seq={packet.SequenceNumber} riderIdx={packet.RiderAgentIndex} source={(spectatorPacket ? "spectator" : "client")} affectorIdx={packet.AffectorAgentIndex}");
                // The packet's AgentState is only logged. IsKilled is the only flag from the
                // packet that affects the blow.
                ApplySyntheticMountDownBlow(mountAgent, affectorAgent, packet.IsKilled);
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] applied seq={packet.SequenceNumber} " +
                              $"source={(spectatorPacket ? "spectator" : "client")} affectorIdx={packet.AffectorAgentIndex} " +
                              $"riderIdx={packet.RiderAgentIndex} rider={riderAgent.Character?.StringId ?? "?"} " +
                              $"mountIdx={mountAgent.Index} state={(AgentState)packet.AgentState} killed={packet.IsKilled}");
                SpNativeFormProbe.LogAgentEvent("host-mount-down-rider-after", riderAgent, (ushort)Math.Max(0, riderAgent.Index),
                    $"seq={packet.SequenceNumber} source={(spectatorPacket ? "spectator" : "client")} affectorIdx={packet.AffectorAgentIndex} mountLocal={mountAgent.Index}");
                SpNativeFormProbe.LogAgentEvent("host-mount-down-mount-after", mountAgent, null,
                    $"seq={packet.SequenceNumber} riderIdx={packet.RiderAgentIndex} source={(spectatorPacket ? "spectator" : "client")} affectorIdx={packet.AffectorAgentIndex}");
            }
            catch (Exception e)
            {
                SpNativeFormProbe.LogAgentEvent("host-mount-down-exception-rider", riderAgent, (ushort)Math.Max(0, riderAgent.Index),
                    $"seq={packet.SequenceNumber} type={e.GetType().Name}");
                SpNativeFormProbe.LogAgentEvent("host-mount-down-exception-mount", mountAgent, null,
                    $"seq={packet.SequenceNumber} riderIdx={packet.RiderAgentIndex} type={e.GetType().Name}");
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE MOUNT-DOWN] apply failed seq={packet.SequenceNumber} " +
                              $"riderIdx={packet.RiderAgentIndex}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Packets from a spectator-controlled peer go to the spectator path, but only when the
        /// packet's index is the host agent that peer currently controls; otherwise they are
        /// dropped. All other packets follow the client path, which accepts at most one down while
        /// _clientPlayerDown stays set.
        /// </summary>
        public void HandleClientPlayerDown(BattleClientPlayerDownPacket packet, int peerId = -1)
        {
            if (IsSpectatorControlPeer(peerId))
            {
                if (IsCurrentSpectatorControlledHostIndex(packet.AgentIndex, peerId))
                {
                    HandleSpectatorControlPlayerDown(packet, peerId);
                }
                else
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] dropped unlatched spectator down " +
                                  $"peerId={peerId} seq={packet.SequenceNumber} packetIdx={packet.AgentIndex}");
                }
                return;
            }

            // The sequence is recorded before the duplicate check, so a duplicate down still
            // advances it.
            if (_clientPlayerDownSequenceSeen &&
                IsSequenceStale(packet.SequenceNumber, _lastAppliedClientPlayerDownSequence))
                return;
            _lastAppliedClientPlayerDownSequence = packet.SequenceNumber;
            _clientPlayerDownSequenceSeen = true;

            if (_clientPlayerDown)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] duplicate client-local down dropped seq={packet.SequenceNumber} " +
                               $"downHostIdx={FormatNullableHostIndex(_clientPlayerDownAgentIndex)}");
                return;
            }

            var clientAgent = _clientControlledAgent;
            // Even with no active proxy, the client is marked down so that later damage reports
            // are refused. The packet's own index is recorded as the down index.
            if (clientAgent == null || !clientAgent.IsActive())
            {
                _clientPlayerDown = true;
                _clientPlayerDownAgentIndex = packet.AgentIndex;
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] client-local down received without active proxy " +
                              $"seq={packet.SequenceNumber} packetIdx={packet.AgentIndex} " +
                              $"affectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)}");
                return;
            }

            // The proxy's index is clamped to 0 and cast to ushort so it can be compared with the
            // packet's index.
            var hostIndex = (ushort)Math.Max(0, clientAgent.Index);
            // A down aimed at any agent other than the current proxy leaves the client not down,
            // so the damage gate stays open.
            if (packet.AgentIndex != hostIndex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] dropped index mismatch " +
                              $"seq={packet.SequenceNumber} packetIdx={packet.AgentIndex} clientProxyIdx={hostIndex}");
                return;
            }

            _clientPlayerDown = true;
            _clientPlayerDownAgentIndex = hostIndex;
            // Any buffered movement and event input is discarded, so nothing queued remains
            // pending for the downed proxy.
            _hasPendingInput = false;
            _pendingMovementInput = Vec2.Zero;
            _pendingMovementFlags = 0;
            _pendingEventControlFlags = 0;
            // The client's formations are handed back to AI before the proxy dies, while the proxy
            // is still active.
            ReleaseClientOwnedFormationsToAi(clientAgent, "client-local-player-down");
            ApplyClientLocalDownToHostProxy(clientAgent, packet);
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] accepted client-local player down " +
                          $"seq={packet.SequenceNumber} hostIdx={hostIndex} packetIdx={packet.AgentIndex} " +
                          $"affectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)} " +
                          $"state={(AgentState)packet.AgentState} killed={packet.IsKilled} char={clientAgent.Character?.StringId ?? "?"}");
        }

        /// <summary>
        /// This is the per-peer version of the client-down path. The last accepted sequence is kept
        /// in the state's FormationIndex, and IsGhostControlled serves as that peer's down flag. A
        /// peer with no state entry is ignored.
        /// </summary>
        private void HandleSpectatorControlPlayerDown(BattleClientPlayerDownPacket packet, int peerId)
        {
            if (!_spectatorControlByPeerId.TryGetValue(peerId, out var state))
                return;

            if (state.HasFormationIndex &&
                IsSequenceStale(packet.SequenceNumber, state.FormationIndex))
                return;
            state.FormationIndex = packet.SequenceNumber;
            state.HasFormationIndex = true;

            // A peer already in ghost control has been handled; later downs are only logged.
            if (state.IsGhostControlled)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] duplicate spectator-local down dropped seq={packet.SequenceNumber} " +
                               $"peerId={peerId} downHostIdx={FormatNullableHostIndex(state.PendingIndex)}");
                return;
            }

            // The agent is resolved against the host body latched to this peer, not by looking up
            // the raw packet index.
            var spectatorAgent = ResolveLatchedSpectatorControlledAgent(packet.AgentIndex, peerId);
            if (spectatorAgent == null || !spectatorAgent.IsActive())
            {
                // Without an active body, the peer still switches to ghost control and loses its
                // label, so later downs from it are treated as duplicates.
                state.IsGhostControlled = true;
                ClearSpectatorControlLabel(peerId, state, "spectator-local-down-no-active-proxy");
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] spectator-local down received without active proxy " +
                              $"peerId={peerId} seq={packet.SequenceNumber} packetIdx={packet.AgentIndex} " +
                              $"affectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)}");
                return;
            }

            // The flag and label are updated before the body is killed, so this down is already
            // treated as handled while the kill runs.
            state.IsGhostControlled = true;
            ClearSpectatorControlLabel(peerId, state, "spectator-local-down");
            ApplySpectatorLocalDownToHostBody(spectatorAgent, packet);
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] accepted spectator-local body down " +
                          $"peerId={peerId} seq={packet.SequenceNumber} hostIdx={packet.AgentIndex} " +
                          $"affectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)} " +
                          $"state={(AgentState)packet.AgentState} killed={packet.IsKilled} char={spectatorAgent.Character?.StringId ?? "?"}");
        }

        /// <summary>
        /// This is the last resort for a proxy that stays active after both the lethal blow and
        /// MakeDead. It teleports the agent, and any active mount, 50000 units straight up, stops
        /// their input, and caps their speed at 0.01 while keeping their facing. Exceptions are
        /// logged and swallowed.
        /// </summary>
        private void ParkHostClientProxyOutOfPlay(Agent agent, string reason)
        {
            try
            {
                if (agent == null || !agent.IsActive())
                    return;

                var position = agent.Position;
                var holdPosition = new Vec3(position.x, position.y, position.z + 50000f);
                var direction = Vec2.FromRotation(agent.MovementDirectionAsAngle);

                // Math.Min followed by Math.Max always gives 1. For example, limit 100 gives 1,
                // and limit 0.5 gives min 0.5 then max 1. The parked agent is therefore left with
                // 1 health.
                agent.Health = Math.Max(1f, Math.Min(agent.HealthLimit, 1f));
                agent.MovementInputVector = Vec2.Zero;
                agent.MovementFlags = 0;
                agent.EventControlFlags = 0;
                agent.SetMaximumSpeedLimit(0.01f, false);
                agent.TeleportToPosition(holdPosition);
                agent.SetMovementDirection(direction);

                // The mount is moved to the same spot so that a riderless horse is not left in
                // play where the proxy used to stand.
                var mount = agent.MountAgent;
                if (mount != null && mount.IsActive())
                {
                    mount.MovementInputVector = Vec2.Zero;
                    mount.MovementFlags = 0;
                    mount.EventControlFlags = 0;
                    mount.SetMaximumSpeedLimit(0.01f, false);
                    mount.TeleportToPosition(holdPosition);
                    mount.SetMovementDirection(direction);
                }

                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] parked host proxy out of play reason={reason} " +
                              $"idx={agent.Index} pos=({position.x:F1},{position.y:F1},{position.z:F1}) " +
                              $"hold=({holdPosition.x:F1},{holdPosition.y:F1},{holdPosition.z:F1})");
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] park host proxy failed reason={reason}: {e.Message}");
            }
        }

        /// <summary>
        /// Kills the host proxy in steps. First comes a Cut blow larger than its health; MakeDead
        /// is tried only if the agent is still active, and parking only if that also fails. When no
        /// enemy can be found as the killer, the proxy itself is used as the affector so that the
        /// blow can still be applied.
        /// </summary>
        private void ApplyClientLocalDownToHostProxy(Agent clientAgent, BattleClientPlayerDownPacket packet)
        {
            try
            {
                if (!TryResolveClientDownAffector(clientAgent, packet.AffectorAgentIndex, out var affectorAgent))
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] no affector for host proxy death; self-fatal fallback " +
                                  $"idx={clientAgent.Index} packetAffectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)}");
                    affectorAgent = clientAgent;
                }

                var healthBefore = clientAgent.Health;
                // Health plus 1 always exceeds the current health. For example, health 12 becomes
                // damage 13, with a floor of 1.
                var damage = Math.Max(1f, clientAgent.Health + 1f);
                ApplySyntheticClientDamageBlow(clientAgent, affectorAgent, damage, DamageTypes.Cut);

                if (clientAgent.IsActive())
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] host proxy synthetic death left agent active; MakeDead fallback " +
                                  $"idx={clientAgent.Index} healthBefore={healthBefore:F1} healthAfter={clientAgent.Health:F1} " +
                                  $"affectorIdx={affectorAgent.Index}");
                    ForceHostProxyDeadFallback(clientAgent, "client-local-player-down-still-active");
                    if (clientAgent.IsActive())
                    {
                        // Returning here skips the success log, because the proxy was parked
                        // rather than killed.
                        ParkHostClientProxyOutOfPlay(clientAgent, "client-local-player-down-still-active");
                        return;
                    }
                }

                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] host proxy killed after client-local down " +
                              $"idx={clientAgent.Index} healthBefore={healthBefore:F1} " +
                              $"affectorIdx={affectorAgent.Index} affector={affectorAgent.Character?.StringId ?? "?"}");
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] host proxy death failed idx={clientAgent.Index}: {e.GetType().Name}: {e.Message}");
                // If any step throws, the exception path tries MakeDead and parking directly.
                ForceHostProxyDeadFallback(clientAgent, "client-local-player-down-exception");
                if (clientAgent.IsActive())
                {
                    ParkHostClientProxyOutOfPlay(clientAgent, "client-local-player-down-exception");
                }
            }
        }

        /// <summary>
        /// Does the same as the client-proxy kill, but for a body controlled by a spectator. The
        /// blow and any MakeDead fallback both run with _spectatorLocalDownApplyDepth raised, and
        /// there is no parking step if the body stays active.
        /// </summary>
        private void ApplySpectatorLocalDownToHostBody(Agent spectatorAgent, BattleClientPlayerDownPacket packet)
        {
            try
            {
                SpNativeFormProbe.LogAgentEvent("host-spectator-down-before", spectatorAgent, packet.AgentIndex,
                    $"seq={packet.SequenceNumber} affectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)} " +
                    $"state={(AgentState)packet.AgentState} killed={(packet.IsKilled ? 1 : 0)}");
                if (!TryResolveClientDownAffector(spectatorAgent, packet.AffectorAgentIndex, out var affectorAgent))
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] no affector for spectator body death; self-fatal fallback " +
                                  $"idx={spectatorAgent.Index} packetAffectorIdx={FormatNullableHostIndex(packet.AffectorAgentIndex)}");
                    affectorAgent = spectatorAgent;
                }

                var healthBefore = spectatorAgent.Health;
                var damage = Math.Max(1f, spectatorAgent.Health + 1f);
                // The counter is raised only for the duration of the blow. The finally block
                // lowers it even if the blow throws, so it always returns to its earlier value.
                _spectatorLocalDownApplyDepth++;
                try
                {
                    ApplySyntheticClientDamageBlow(spectatorAgent, affectorAgent, damage, DamageTypes.Cut);
                }
                finally
                {
                    _spectatorLocalDownApplyDepth--;
                }

                if (spectatorAgent.IsActive())
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] spectator body synthetic death left agent active; MakeDead fallback " +
                                  $"idx={spectatorAgent.Index} healthBefore={healthBefore:F1} healthAfter={spectatorAgent.Health:F1} " +
                                  $"affectorIdx={affectorAgent.Index}");
                    // Only MakeDead is tried here. A body that is still active afterwards stays
                    // where it is.
                    ForceSpectatorControlledBodyDeadFallback(spectatorAgent, "spectator-local-body-down-still-active");
                }

                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] spectator body killed after spectator-local down " +
                              $"idx={spectatorAgent.Index} healthBefore={healthBefore:F1} " +
                              $"affectorIdx={affectorAgent.Index} affector={affectorAgent.Character?.StringId ?? "?"}");
                SpNativeFormProbe.LogAgentEvent("host-spectator-down-after", spectatorAgent, packet.AgentIndex,
                    $"seq={packet.SequenceNumber} affectorLocal={affectorAgent.Index} state={(AgentState)packet.AgentState} killed={(packet.IsKilled ? 1 : 0)}");
            }
            catch (Exception e)
            {
                SpNativeFormProbe.LogAgentEvent("host-spectator-down-exception", spectatorAgent, packet.AgentIndex,
                    $"seq={packet.SequenceNumber} type={e.GetType().Name}");
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] spectator body death failed idx={spectatorAgent.Index}: {e.GetType().Name}: {e.Message}");
                ForceSpectatorControlledBodyDeadFallback(spectatorAgent, "spectator-local-body-down-exception");
            }
        }

        /// <summary>
        /// Calls MakeDead with no animation, with the same depth counter raised as during the
        /// synthetic blow. It returns at once if the agent is null or already inactive, and it logs
        /// whether the agent is still active afterwards.
        /// </summary>
        private void ForceSpectatorControlledBodyDeadFallback(Agent agent, string reason)
        {
            try
            {
                if (agent == null || !agent.IsActive())
                    return;

                var healthBefore = agent.Health;
                _spectatorLocalDownApplyDepth++;
                try
                {
                    SpNativeFormProbe.LogAgentEvent("host-spectator-down-makedead-before", agent, (ushort)Math.Max(0, agent.Index),
                        $"reason={reason}");
                    agent.MakeDead(false, ActionIndexCache.act_none);
                }
                finally
                {
                    _spectatorLocalDownApplyDepth--;
                }
                SpNativeFormProbe.LogAgentEvent("host-spectator-down-makedead-after", agent, (ushort)Math.Max(0, agent.Index),
                    $"reason={reason}");
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] MakeDead fallback applied reason={reason} " +
                              $"idx={agent.Index} healthBefore={healthBefore:F1} stillActive={agent.IsActive()} state={agent.State}");
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SPECTATOR-DOWN] MakeDead fallback failed reason={reason} idx={agent?.Index.ToString() ?? "null"}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Calls MakeDead on the client proxy without the spectator depth counter. It does nothing
        /// for a null or inactive agent, and any exception is logged and swallowed.
        /// </summary>
        private void ForceHostProxyDeadFallback(Agent clientAgent, string reason)
        {
            try
            {
                if (clientAgent == null || !clientAgent.IsActive())
                    return;

                var healthBefore = clientAgent.Health;
                clientAgent.MakeDead(false, ActionIndexCache.act_none);
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] MakeDead fallback applied reason={reason} " +
                              $"idx={clientAgent.Index} healthBefore={healthBefore:F1} stillActive={clientAgent.IsActive()} state={clientAgent.State}");
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CLIENT-DOWN] MakeDead fallback failed reason={reason} idx={clientAgent?.Index.ToString() ?? "null"}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// A packet affector index of ushort.MaxValue means none was given. Otherwise, the agent
        /// the packet names is used if it is a usable killer. If not, the first usable agent in
        /// Mission.Agents order is used. For example, if the named agent is already dead, the first
        /// active enemy human found in the list becomes the affector.
        /// </summary>
        private bool TryResolveClientDownAffector(Agent victim, ushort packetAffectorIndex, out Agent affectorAgent)
        {
            affectorAgent = null;
            if (packetAffectorIndex != ushort.MaxValue)
            {
                var packetAffector = Mission.Current?.FindAgentWithIndex(packetAffectorIndex);
                if (IsUsableClientDownAffector(victim, packetAffector))
                {
                    affectorAgent = packetAffector;
                    return true;
                }
            }

            var mission = Mission.Current;
            if (mission == null)
                return false;

            // The scan takes the first match in list order, not the nearest agent or the one that
            // actually struck the victim.
            foreach (var candidate in mission.Agents)
            {
                if (!IsUsableClientDownAffector(victim, candidate))
                    continue;
                affectorAgent = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A usable killer is a different agent from the victim, active, human, with a Character,
        /// and an enemy of the victim. Mounts and same-side agents never qualify.
        /// </summary>
        private static bool IsUsableClientDownAffector(Agent victim, Agent candidate)
        {
            if (victim == null || candidate == null)
                return false;
            if (ReferenceEquals(candidate, victim))
                return false;
            if (!candidate.IsActive())
                return false;
            if (!candidate.IsHuman)
                return false;
            if (candidate.Character == null)
                return false;

            // If IsEnemyOf throws, the candidate is treated as unusable instead of stopping the
            // scan.
            try
            {
                return candidate.IsEnemyOf(victim);
            }
            catch
            {
                return false;
            }
        }
    }
}
