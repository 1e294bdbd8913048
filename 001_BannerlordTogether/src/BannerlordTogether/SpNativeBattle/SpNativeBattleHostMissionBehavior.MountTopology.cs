/*
 * Host-side mission logic that hands the host's formations back to AI, packs per-agent state
 * deltas into byte-budgeted chunks, broadcasts agent-target and rider/mount snapshots, and applies
 * mount or dismount changes reported by remote controllers. The periodic broadcasts each run on a
 * dt accumulator. They skip when there is no server or mission, stamp every snapshot with a
 * sequence number, and split the entries into fixed-size packets. Incoming remote topology is
 * sequence-checked and applied to the host agent through a reflected SetMountAgent call. It is
 * then relayed reliably as a topology packet followed by a mount or dismount packet, with
 * per-agent relay state suppressing unchanged repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Uses the mission's player team when hostMain is null or has no team, and returns without
        /// doing anything when neither exists. Each of the three release steps has its own
        /// try/catch, so a failure in SetPlayerRole still lets the formation loop and
        /// DelegateCommandToAI run. The counters feed only the final log line.
        /// </summary>
        private void ReleaseHostMainFormationsToAi(Agent hostMain, string reason)
        {
            Team team = hostMain?.Team;
            if (team == null)
            {
                team = Mission?.PlayerTeam;
            }
            if (team == null)
            {
                return;
            }

            int releasedOwners = 0;
            int releasedCaptains = 0;
            int releasedFormations = 0;
            bool releasedOrderOwner = false;

            try
            {
                // Drops both player roles on the team; the closing log reports IsPlayerGeneral and
                // IsPlayerSergeant so the result can be checked.
                team.SetPlayerRole(false, false);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE PRE-WOUNDED] SetPlayerRole AI release failed: " + ex.Message);
            }

            try
            {
                OrderController orderController = team.PlayerOrderController;
                // The order controller is detached only when hostMain itself owns it; any other
                // owner is left in place.
                if (orderController != null && orderController.Owner == hostMain)
                {
                    orderController.Owner = null;
                    releasedOrderOwner = true;
                }

                foreach (Formation formation in team.FormationsIncludingEmpty)
                {
                    if (formation == null)
                    {
                        continue;
                    }

                    // A formation counts as the host's if hostMain is its player owner or captain,
                    // or if FormationHasHostOwnedUnit reports a host-owned unit in it. Formations
                    // matching none of these keep their current control.
                    bool ownsFormation = formation.PlayerOwner == hostMain
                        || formation.Captain == hostMain
                        || FormationHasHostOwnedUnit(formation);
                    if (!ownsFormation)
                    {
                        continue;
                    }

                    // Owner and captain are cleared independently. A formation held only through a
                    // host-owned unit keeps its captain but is still switched to AI and counted in
                    // releasedFormations.
                    if (formation.PlayerOwner == hostMain)
                    {
                        formation.PlayerOwner = null;
                        releasedOwners++;
                    }
                    if (formation.Captain == hostMain)
                    {
                        formation.Captain = null;
                        releasedCaptains++;
                    }

                    // Keep the real SP formation object. We are only removing
                    // its player-owner binding and restoring native AI control.
                    formation.SetControlledByAI(true, false);
                    releasedFormations++;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE PRE-WOUNDED] formation AI release failed reason=" + reason + ": " + ex.Message);
            }

            try
            {
                team.DelegateCommandToAI();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE PRE-WOUNDED] DelegateCommandToAI failed reason=" + reason + ": " + ex.Message);
            }

            DiagnosticLog2.DiagnosticOnly(
                "[HOST SPNATIVE PRE-WOUNDED] released host formations to AI " +
                $"reason={reason} team={team.Side} clearedOrderOwner={releasedOrderOwner} " +
                $"clearedOwners={releasedOwners} clearedCaptains={releasedCaptains} " +
                $"aiControlled={releasedFormations} isPlayerGeneral={team.IsPlayerGeneral} " +
                $"isPlayerSergeant={team.IsPlayerSergeant}");
        }

        /// <summary>
        /// Greedy packing that keeps entry order. Entries are appended to the current chunk until
        /// the next one would push the estimate past byteBudget; then a new chunk starts and the
        /// base cost is reset. A chunk is closed only when it already holds something, so an entry
        /// larger than the whole budget still gets its own chunk. Example with budget 40 and
        /// position-only entries of 9 bytes: 5 + 9 + 9 + 9 = 32, and a fourth entry would make 41,
        /// so each chunk holds three entries. Empty input returns an empty list.
        /// </summary>
        private static List<BattleAgentStateEntry[]> BuildStateChunksByByteBudget(
            List<BattleAgentStateEntry> entries,
            int byteBudget)
        {
            var chunks = new List<BattleAgentStateEntry[]>();
            var current = new List<BattleAgentStateEntry>(32);
            int estimatedBytes = EstimateStatePacketBaseBytes();

            for (int i = 0; i < entries.Count; i++)
            {
                BattleAgentStateEntry entry = entries[i];
                int perEntry = EstimateSerializedStateEntryBytes(entry);
                if (current.Count > 0 && estimatedBytes + perEntry > byteBudget)
                {
                    chunks.Add(current.ToArray());
                    current.Clear();
                    estimatedBytes = EstimateStatePacketBaseBytes();
                }

                current.Add(entry);
                estimatedBytes += perEntry;
            }

            if (current.Count > 0)
            {
                chunks.Add(current.ToArray());
            }

            return chunks;
        }

        private static int EstimateStatePacketBaseBytes()
        {
            // Fixed per-packet overhead of 1 + 4 bytes, counted once at the start of every chunk
            // before any entry.
            return 1 + 4;
        }

        /// <summary>
        /// Worst-case serialized size for one state entry: 3 header bytes plus
        /// optional fields by mask: pos 6, look 2, vel 4, move 6, dir 4, combat 10.
        /// </summary>
        private static int EstimateSerializedStateEntryBytes(BattleAgentStateEntry entry)
        {
            // A mask of 0 is sized as 63 (all six groups), so an entry that was never delta-masked
            // is budgeted at the full 3+6+2+4+6+4+10 = 35 bytes.
            int mask = entry.FieldMask == 0 ? 63 : entry.FieldMask;
            int bytes = 3;
            if ((mask & 1) != 0) bytes += 6;
            if ((mask & 2) != 0) bytes += 2;
            if ((mask & 4) != 0) bytes += 4;
            if ((mask & 8) != 0) bytes += 6;
            if ((mask & 16) != 0) bytes += 4;
            if ((mask & 32) != 0) bytes += 10;
            return bytes;
        }

        /// <summary>
        /// Decides whether an agent's state is sent this tick, and with which field groups. The
        /// first state for an index, and any state after StateHeartbeatSec since the last send,
        /// goes out with mask 63 and becomes the new baseline. Otherwise each group is compared
        /// with the last broadcast value against its own threshold. If nothing crossed a threshold,
        /// the method returns false and leaves both dictionaries untouched, so the heartbeat clock
        /// keeps counting from the last real send.
        /// </summary>
        private bool TryPrepareStateEntryForBroadcast(
            BattleAgentStateEntry fullEntry,
            float now,
            out BattleAgentStateEntry wireEntry)
        {
            wireEntry = fullEntry;
            ushort idx = fullEntry.AgentIndex;
            if (!_lastBroadcastStateByIndex.TryGetValue(idx, out BattleAgentStateEntry last))
            {
                wireEntry.FieldMask = 63;
                _lastBroadcastStateByIndex[idx] = fullEntry;
                _lastStateBroadcastTimeByIndex[idx] = now;
                return true;
            }

            // A missing time reads as 0, so the heartbeat check compares now itself against
            // StateHeartbeatSec.
            _lastStateBroadcastTimeByIndex.TryGetValue(idx, out float lastTime);
            if (now - lastTime >= StateHeartbeatSec)
            {
                wireEntry.FieldMask = 63;
                _lastBroadcastStateByIndex[idx] = fullEntry;
                _lastStateBroadcastTimeByIndex[idx] = now;
                return true;
            }

            byte mask = 0;
            float dx = fullEntry.PositionX - last.PositionX;
            float dy = fullEntry.PositionY - last.PositionY;
            float dz = fullEntry.PositionZ - last.PositionZ;
            // Position and velocity are compared as squared distances, which avoids a square root.
            // Velocity ignores the vertical component.
            if (dx * dx + dy * dy + dz * dz >= StatePositionDeltaSquared) mask |= 1;
            // Yaw goes through ShortestAngleDelta, so a wrap from just under π to just over -π
            // counts as a small turn rather than nearly 2π.
            if (Math.Abs(ShortestAngleDelta(fullEntry.LookAngle, last.LookAngle)) >= StateYawDeltaRad) mask |= 2;
            float vx = fullEntry.VelocityX - last.VelocityX;
            float vy = fullEntry.VelocityY - last.VelocityY;
            if (vx * vx + vy * vy >= StateVelocityDeltaSquared) mask |= 4;
            if (fullEntry.MovementFlags != last.MovementFlags ||
                fullEntry.MoveInputX != last.MoveInputX ||
                fullEntry.MoveInputY != last.MoveInputY)
            {
                mask |= 8;
            }
            float lookDot = fullEntry.LookDirX * last.LookDirX
                          + fullEntry.LookDirY * last.LookDirY
                          + fullEntry.LookDirZ * last.LookDirZ;
            // A lower dot product with the last broadcast direction means a wider angle between
            // the two, so the group is sent once the dot falls below StateLookDirDotThreshold.
            if (lookDot < StateLookDirDotThreshold) mask |= 16;
            // MaxSpeed tolerates changes under 0.01; the walk, crouch and event flags must match
            // exactly.
            if (Math.Abs(fullEntry.MaxSpeed - last.MaxSpeed) >= 0.01f ||
                fullEntry.WalkMode != last.WalkMode ||
                fullEntry.CrouchMode != last.CrouchMode ||
                fullEntry.EventControlFlags != last.EventControlFlags)
            {
                mask |= 32;
            }

            if (mask == 0)
            {
                return false;
            }

            wireEntry.FieldMask = mask;
            // The baseline is merged rather than replaced: groups not sent keep their previously
            // broadcast values. Sub-threshold drift therefore accumulates against the old value
            // until it crosses the threshold, and is then sent.
            _lastBroadcastStateByIndex[idx] = MergeBroadcastState(last, fullEntry, mask);
            _lastStateBroadcastTimeByIndex[idx] = now;
            return true;
        }

        /// <summary>
        /// Starts from the last broadcast state and copies only the groups set in mask. FieldMask
        /// is forced to 63 because the stored baseline stands for a complete state.
        /// </summary>
        private static BattleAgentStateEntry MergeBroadcastState(
            BattleAgentStateEntry last,
            BattleAgentStateEntry fullEntry,
            byte mask)
        {
            BattleAgentStateEntry merged = last;
            merged.AgentIndex = fullEntry.AgentIndex;
            merged.FieldMask = 63;
            if ((mask & 1) != 0)
            {
                merged.PositionX = fullEntry.PositionX;
                merged.PositionY = fullEntry.PositionY;
                merged.PositionZ = fullEntry.PositionZ;
            }
            if ((mask & 2) != 0) merged.LookAngle = fullEntry.LookAngle;
            if ((mask & 4) != 0)
            {
                merged.VelocityX = fullEntry.VelocityX;
                merged.VelocityY = fullEntry.VelocityY;
            }
            if ((mask & 8) != 0)
            {
                merged.MovementFlags = fullEntry.MovementFlags;
                merged.MoveInputX = fullEntry.MoveInputX;
                merged.MoveInputY = fullEntry.MoveInputY;
            }
            if ((mask & 16) != 0)
            {
                merged.LookDirX = fullEntry.LookDirX;
                merged.LookDirY = fullEntry.LookDirY;
                merged.LookDirZ = fullEntry.LookDirZ;
            }
            if ((mask & 32) != 0)
            {
                merged.MaxSpeed = fullEntry.MaxSpeed;
                merged.WalkMode = fullEntry.WalkMode;
                merged.CrouchMode = fullEntry.CrouchMode;
                merged.EventControlFlags = fullEntry.EventControlFlags;
            }
            return merged;
        }

        /// <summary>
        /// Wraps a - b into [-π, π] by repeatedly adding or subtracting 2π. Example: a = 3.1 and b
        /// = -3.1 give 6.2; one subtraction of 2π yields about -0.083.
        /// </summary>
        private static float ShortestAngleDelta(float a, float b)
        {
            float delta = a - b;
            while (delta > Math.PI) delta -= 2f * MathF.PI;
            while (delta < -Math.PI) delta += 2f * MathF.PI;
            return delta;
        }

        /// <summary>
        /// Host-only broadcast of each active agent's current target (Agent.GetTargetAgent()).
        /// </summary>
        private void BroadcastTargetDiagnostics(float dt)
        {
            // The accumulator resets only once the relay-pressure-adjusted interval has passed. If
            // it fires while the server or mission is missing, that interval is consumed without
            // sending anything.
            _targetDiagnosticAccumulator += dt;
            if (_targetDiagnosticAccumulator < GetSteamRelayPressureAdjustedInterval(TargetDiagnosticIntervalSec))
            {
                return;
            }
            _targetDiagnosticAccumulator = 0f;

            if (CoopSession.Server == null || Mission == null)
            {
                return;
            }

            try
            {
                _targetDiagScratch.Clear();
                int withTarget = 0;
                foreach (Agent agent in Mission.Agents)
                {
                    if (agent == null || !agent.IsActive() || agent.Character == null)
                    {
                        continue;
                    }

                    // Negative agent indices are clamped to 0 before the ushort cast.
                    ushort agentIndex = (ushort)Math.Max(0, agent.Index);
                    ushort targetIndex = BattleAgentTargetEntry.NoTargetAgentIndex;
                    try
                    {
                        Agent target = agent.GetTargetAgent();
                        if (target != null
                            && target.IsActive()
                            && target.Character != null
                            && target.Index >= 0)
                        {
                            // Target indices are capped at 65534. withTarget counts only targets
                            // that pass the active, character and index checks.
                            targetIndex = (ushort)Math.Min(65534, target.Index);
                            withTarget++;
                        }
                    }
                    catch
                    {
                        // A failing target lookup is treated as no target for this snapshot.
                    }

                    // Every active agent with a character gets an entry, including agents with no
                    // target, which carry NoTargetAgentIndex.
                    _targetDiagScratch.Add(new BattleAgentTargetEntry
                    {
                        AgentIndex = agentIndex,
                        TargetAgentIndex = targetIndex
                    });
                }

                // No eligible agents means no packet and no sequence increment.
                if (_targetDiagScratch.Count == 0)
                {
                    return;
                }

                // All packets of one snapshot share a single sequence number. totalPackets is a
                // ceiling division: for example, 130 entries at 64 per batch gives (130 + 63) / 64
                // = 3.
                ushort sequence = ++_targetDiagnosticSequence;
                int packetIndex = 0;
                int totalPackets = (_targetDiagScratch.Count + MaxEntriesPerTargetBatch - 1) / MaxEntriesPerTargetBatch;
                for (int offset = 0; offset < _targetDiagScratch.Count; offset += MaxEntriesPerTargetBatch)
                {
                    int entryCount = Math.Min(MaxEntriesPerTargetBatch, _targetDiagScratch.Count - offset);
                    var entriesArr = new BattleAgentTargetEntry[entryCount];
                    for (int i = 0; i < entryCount; i++)
                    {
                        entriesArr[i] = _targetDiagScratch[offset + i];
                    }

                    var pkt = new BattleAgentTargetPacket
                    {
                        SequenceNumber = sequence,
                        Entries = entriesArr
                    };
                    byte[] raw = PacketSerializer.SerializeSpNativeBattleAgentTarget(pkt);
                    // The last argument samples size logging to sequences that are multiples of 5
                    // for this packet type.
                    LogUnreliablePacketSizeIfNeeded(
                        "SpNativeBattleAgentTarget",
                        pkt.SequenceNumber,
                        packetIndex + 1,
                        totalPackets,
                        entryCount,
                        _targetDiagScratch.Count,
                        raw.Length,
                        5);
                    CoopSession.Server.BroadcastRaw(raw);
                    packetIndex++;
                    // Called once per packet sent, with that packet's byte size and the whole
                    // snapshot's entry and target counts.
                    RecordPressureTargetChunk(totalPackets, raw.Length, _targetDiagScratch.Count, withTarget);
                }

                if (CoopSession.EnableVerboseLogging)
                {
                    DiagnosticLog2.DiagnosticOnly(
                        $"[HOST SPNATIVE TARGET-AUTH] seq={sequence} " +
                        $"agents={_targetDiagScratch.Count} withTarget={withTarget} packets={packetIndex}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE TARGET-AUTH] broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Every CompositionDiagnosticIntervalSec, reads the side scoreboard. It logs a composition
        /// summary and an agent telemetry snapshot only when LeftTotal is nonzero and differs from
        /// the last logged total, so an unchanged count logs once.
        /// </summary>
        private void BroadcastCompositionDiagnostics(float dt)
        {
            _compositionDiagnosticAccumulator += dt;
            if (_compositionDiagnosticAccumulator < CompositionDiagnosticIntervalSec)
            {
                return;
            }
            _compositionDiagnosticAccumulator = 0f;
            var stats = AgentSpawnBinder.GetSideScoreboard();
            if (stats.LeftTotal == 0 || stats.LeftTotal == _compositionDiagnosticLastTotal)
            {
                return;
            }

            _compositionDiagnosticLastTotal = stats.LeftTotal;
            DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE COMPOSITION] tick " + AgentSpawnBinder.GetSummary());
            // The first callback labels each agent with its owner byte from _agentOwnerByIndex, or
            // "unknown". The second callback reports whether any owner is recorded for that agent.
            AgentTelemetry.SnapshotBattleAgents(
                "HOST",
                CoopSession.SpNativeBattleId ?? "",
                $"composition-spawn-total-{stats.LeftTotal}",
                Mission,
                agent =>
                {
                    ushort index = (ushort)Math.Max(0, agent.Index);
                    return _agentOwnerByIndex.TryGetValue(index, out byte owner)
                        ? owner.ToString()
                        : "unknown";
                },
                agent => _agentOwnerByIndex.ContainsKey((ushort)Math.Max(0, agent.Index)));
        }

        /// <summary>
        /// Broadcast compact host-authoritative rider/mount topology so clients can
        /// fix up mount topology from the host simulation.
        /// </summary>
        private void BroadcastMountTopologySnapshot(float dt)
        {
            // Same accumulator pattern as the target broadcast: the interval goes through
            // GetSteamRelayPressureAdjustedInterval, and a missing server or mission consumes the
            // tick.
            _mountTopologyAccumulator += dt;
            if (_mountTopologyAccumulator < GetSteamRelayPressureAdjustedInterval(MountTopologyBroadcastIntervalSec))
            {
                return;
            }
            _mountTopologyAccumulator = 0f;

            if (CoopSession.Server == null || Mission == null)
            {
                return;
            }

            try
            {
                _mountTopologyScratch.Clear();
                foreach (Agent agent in Mission.Agents)
                {
                    if (agent == null || !agent.IsActive() || agent.Character == null)
                    {
                        continue;
                    }

                    // Records the rider last seen on each mount index; a later rider of the same
                    // mount overwrites the earlier entry.
                    if (agent.HasMount && agent.MountAgent != null)
                    {
                        _riderIndexByMountIndex[agent.MountAgent.Index] =
                            (ushort)Math.Max(0, agent.Index);
                    }

                    _mountTopologyScratch.Add(BuildMountTopologyEntry(agent));
                }

                // Nothing is sent, and the sequence is not advanced, when no agent qualified.
                if (_mountTopologyScratch.Count == 0)
                {
                    return;
                }

                // RelayRemoteControlMountTopology also advances this counter, so snapshot and
                // relay packets share one increasing sequence.
                ushort sequence = ++_mountTopologySequence;
                int packetIndex = 0;
                int totalPackets = (_mountTopologyScratch.Count + MaxEntriesPerMountTopologyBatch - 1)
                    / MaxEntriesPerMountTopologyBatch;
                for (int offset = 0; offset < _mountTopologyScratch.Count; offset += MaxEntriesPerMountTopologyBatch)
                {
                    int entryCount = Math.Min(MaxEntriesPerMountTopologyBatch, _mountTopologyScratch.Count - offset);
                    var entriesArr = new BattleAgentMountTopologyEntry[entryCount];
                    for (int i = 0; i < entryCount; i++)
                    {
                        entriesArr[i] = _mountTopologyScratch[offset + i];
                    }

                    var pkt = new BattleAgentMountTopologyPacket
                    {
                        SequenceNumber = sequence,
                        Entries = entriesArr
                    };
                    byte[] raw = PacketSerializer.SerializeSpNativeBattleAgentMountTopology(pkt);
                    // Size logging for this packet type is sampled to sequences that are multiples
                    // of 10.
                    LogUnreliablePacketSizeIfNeeded(
                        "SpNativeBattleAgentMountTopology",
                        pkt.SequenceNumber,
                        packetIndex + 1,
                        totalPackets,
                        entryCount,
                        _mountTopologyScratch.Count,
                        raw.Length,
                        10);
                    CoopSession.Server.BroadcastRaw(raw);
                    packetIndex++;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE MOUNT-TOPO] broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A rider whose mount is missing or inactive is reported as unmounted with
        /// NoMountAgentIndex. The mount coordinates then repeat the rider's own position, so every
        /// field is filled.
        /// </summary>
        private static BattleAgentMountTopologyEntry BuildMountTopologyEntry(Agent agent)
        {
            Vec3 agentPosition = agent.Position;
            Agent mount = agent.HasMount ? agent.MountAgent : null;
            bool hasMount = mount != null && mount.IsActive();
            Vec3 mountPosition = hasMount ? mount.Position : agentPosition;
            return new BattleAgentMountTopologyEntry
            {
                AgentIndex = (ushort)Math.Max(0, agent.Index),
                HasMount = hasMount,
                MountAgentIndex = hasMount
                    ? (ushort)Math.Min(65534, Math.Max(0, mount.Index))
                    : BattleAgentMountTopologyEntry.NoMountAgentIndex,
                AgentX = agentPosition.x,
                AgentY = agentPosition.y,
                AgentZ = agentPosition.z,
                LookAngle = agent.MovementDirectionAsAngle,
                MountX = mountPosition.x,
                MountY = mountPosition.y,
                MountZ = mountPosition.z
            };
        }

        /// <summary>
        /// Runs only on the host while in a native battle, and reads only the first entry. The
        /// rider is resolved for the sending peer through TryResolveRemoteControlAgent. A stale
        /// packet is dropped before any change. An accepted one records its sequence first, then is
        /// applied to the host agent and relayed.
        /// </summary>
        public void HandleClientMountTopology(BattleAgentMountTopologyPacket packet, int peerId = -1)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (packet.Entries == null || packet.Entries.Length == 0)
            {
                return;
            }

            try
            {
                BattleAgentMountTopologyEntry entry = packet.Entries[0];
                if (!TryResolveRemoteControlAgent(
                        entry.AgentIndex,
                        "mount-topology",
                        peerId,
                        out Agent rider,
                        out bool fromSpectator,
                        out SpectatorControlState directorBinding))
                {
                    return;
                }

                if (fromSpectator)
                {
                    if (directorBinding == null)
                    {
                        return;
                    }

                    // Spectator-control packets are ordered per director binding, with the last
                    // sequence kept in its TargetIndex. The first packet for a binding is accepted
                    // because HasTargetIndex is still false.
                    if (directorBinding.HasTargetIndex
                        && IsSequenceStale(packet.SequenceNumber, directorBinding.TargetIndex))
                    {
                        return;
                    }

                    directorBinding.TargetIndex = packet.SequenceNumber;
                    directorBinding.HasTargetIndex = true;
                }
                else
                {
                    // Non-spectator packets share one sequence slot; the first one is accepted
                    // because _clientMountTopologySequenceSeen starts unset.
                    if (_clientMountTopologySequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedClientMountTopologySequence))
                    {
                        return;
                    }

                    _lastAppliedClientMountTopologySequence = packet.SequenceNumber;
                    _clientMountTopologySequenceSeen = true;
                }

                ApplyClientMountTopology(rider, entry);
                RelayRemoteControlMountTopology(rider, entry, fromSpectator, peerId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE MOUNT-TOPO] remote topology apply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Changes made under spectator control go reliably to every peer. Changes from ordinary
        /// client control go only to spectators, and nothing is sent when there are none. The
        /// entry's AgentIndex is rewritten to the host's own index, clamped to 0..65534, so
        /// receivers address the host's agent.
        /// </summary>
        private void RelayRemoteControlMountTopology(
            Agent rider,
            BattleAgentMountTopologyEntry entry,
            bool fromSpectatorControl,
            int sourcePeerId)
        {
            if (CoopSession.Server == null || rider == null || !rider.IsActive())
            {
                return;
            }

            if (!fromSpectatorControl && !CoopSession.Server.HasSpectators)
            {
                return;
            }

            ushort hostIndex = (ushort)Math.Min(65534, Math.Max(0, rider.Index));
            var relayEntry = entry;
            relayEntry.AgentIndex = hostIndex;
            // Relay state is checked before anything is sent and recorded only after the mount or
            // dismount packet has gone out.
            if (!ShouldRelayRemoteControlMountTopology(
                    hostIndex,
                    relayEntry,
                    fromSpectatorControl,
                    sourcePeerId,
                    out string relayReason))
            {
                return;
            }

            // Send the topology before the corresponding body/dismount packet.
            var pkt = new BattleAgentMountTopologyPacket
            {
                SequenceNumber = ++_mountTopologySequence,
                Entries = new[] { relayEntry }
            };
            byte[] raw = PacketSerializer.SerializeSpNativeBattleAgentMountTopology(pkt);
            if (fromSpectatorControl)
            {
                CoopSession.Server.BroadcastRawReliable(raw);
            }
            else if (CoopSession.Server.HasSpectators)
            {
                CoopSession.Server.BroadcastRawReliableToSpectators(raw);
            }

            // A mounted entry is followed by a mount packet, an unmounted one by a dismount
            // packet. Both carry the same positions and look angle as the topology entry.
            if (relayEntry.HasMount)
            {
                var mountPkt = new BattleAgentMountPacket
                {
                    AgentIndex = hostIndex,
                    AgentX = relayEntry.AgentX,
                    AgentY = relayEntry.AgentY,
                    AgentZ = relayEntry.AgentZ,
                    LookAngle = relayEntry.LookAngle,
                    MountX = relayEntry.MountX,
                    MountY = relayEntry.MountY,
                    MountZ = relayEntry.MountZ
                };
                byte[] mountRaw = PacketSerializer.SerializeSpNativeBattleAgentMount(mountPkt);
                if (fromSpectatorControl)
                {
                    CoopSession.Server.BroadcastRawReliable(mountRaw);
                }
                else if (CoopSession.Server.HasSpectators)
                {
                    CoopSession.Server.BroadcastRawReliableToSpectators(mountRaw);
                }

                MarkRemoteControlMountTopologyRelayed(
                    hostIndex,
                    relayEntry,
                    fromSpectatorControl,
                    sourcePeerId);
                DiagnosticLog2.DiagnosticOnly(
                    "[BT SPECTATOR MOUNT] relayed " +
                    (fromSpectatorControl ? "spectator" : "client") +
                    " remount " +
                    $"hostIdx={hostIndex} mountIdx={relayEntry.MountAgentIndex} reason={relayReason}");
                return;
            }

            var dismountPkt = new BattleAgentDismountPacket
            {
                AgentIndex = hostIndex,
                AgentX = relayEntry.AgentX,
                AgentY = relayEntry.AgentY,
                AgentZ = relayEntry.AgentZ,
                LookAngle = relayEntry.LookAngle,
                MountX = relayEntry.MountX,
                MountY = relayEntry.MountY,
                MountZ = relayEntry.MountZ
            };
            byte[] dismountRaw = PacketSerializer.SerializeSpNativeBattleAgentDismount(dismountPkt);
            if (fromSpectatorControl)
            {
                CoopSession.Server.BroadcastRawReliable(dismountRaw);
            }
            else if (CoopSession.Server.HasSpectators)
            {
                CoopSession.Server.BroadcastRawReliableToSpectators(dismountRaw);
            }

            MarkRemoteControlMountTopologyRelayed(
                hostIndex,
                relayEntry,
                fromSpectatorControl,
                sourcePeerId);
            DiagnosticLog2.DiagnosticOnly(
                "[BT SPECTATOR MOUNT] relayed " +
                (fromSpectatorControl ? "spectator" : "client") +
                " dismount " +
                $"hostIdx={hostIndex} reason={relayReason}");
        }

        /// <summary>
        /// Returns true when this host index has no relay state, when mounted-ness or the mount
        /// index differs from the last relay, when the source kind or peer differs, or when
        /// RemoteControlMountRelayRefreshSec has elapsed; the reason names which case applied. In
        /// the stored state, IsRelayActive holds the last HasMount, HostIndex the last mount index,
        /// HasPendingMountState whether the relay came from spectator control, and MountIndex the
        /// source peer id.
        /// </summary>
        private bool ShouldRelayRemoteControlMountTopology(
            ushort hostIndex,
            BattleAgentMountTopologyEntry entry,
            bool fromSpectatorControl,
            int sourcePeerId,
            out string reason)
        {
            float now = Mission?.CurrentTime ?? 0f;
            ushort mountIndex = entry.HasMount
                ? entry.MountAgentIndex
                : BattleAgentMountTopologyEntry.NoMountAgentIndex;

            if (!_remoteControlMountRelayByHostIndex.TryGetValue(hostIndex, out MountRelayState state))
            {
                reason = "initial";
                return true;
            }

            if (state.IsRelayActive != entry.HasMount || state.HostIndex != mountIndex)
            {
                // If mounted-ness matches, only the mount index can have changed.
                reason = state.IsRelayActive == entry.HasMount
                    ? "mount-index-changed"
                    : "mount-state-changed";
                return true;
            }

            if (state.HasPendingMountState != fromSpectatorControl || state.MountIndex != sourcePeerId)
            {
                reason = "source-changed";
                return true;
            }

            if (now - state.LastRelayTime >= RemoteControlMountRelayRefreshSec)
            {
                reason = $"refresh-{now - state.LastRelayTime:F1}s";
                return true;
            }

            // Unchanged repeats inside the refresh window are suppressed. A log line is written on
            // the first suppression and then every RemoteControlMountRelaySuppressLogInterval
            // attempts.
            state.RelayAttempts++;
            if (state.RelayAttempts == 1
                || state.RelayAttempts % RemoteControlMountRelaySuppressLogInterval == 0)
            {
                DiagnosticLog2.DiagnosticOnly(
                    "[BT SPECTATOR MOUNT] suppressed unchanged " +
                    (fromSpectatorControl ? "spectator" : "client") +
                    " topology " +
                    $"hostIdx={hostIndex} hasMount={(entry.HasMount ? 1 : 0)} " +
                    "mountIdx=" + (entry.HasMount ? mountIndex.ToString() : "none") + " " +
                    $"suppressed={state.RelayAttempts} refreshIn={5f - (now - state.LastRelayTime):F1}s");
            }

            reason = "unchanged-suppressed";
            return false;
        }

        private void MarkRemoteControlMountTopologyRelayed(
            ushort hostIndex,
            BattleAgentMountTopologyEntry entry,
            bool fromSpectatorControl,
            int sourcePeerId)
        {
            ushort mountIndex = entry.HasMount
                ? entry.MountAgentIndex
                : BattleAgentMountTopologyEntry.NoMountAgentIndex;
            // Replaces the whole entry, resetting RelayAttempts and starting a new refresh window
            // at the current mission time, or 0 when there is no mission.
            _remoteControlMountRelayByHostIndex[hostIndex] = new MountRelayState
            {
                IsRelayActive = entry.HasMount,
                HostIndex = mountIndex,
                HasPendingMountState = fromSpectatorControl,
                MountIndex = sourcePeerId,
                LastRelayTime = Mission?.CurrentTime ?? 0f,
                RelayAttempts = 0
            };
        }

        /// <summary>
        /// Clears only the old index, and only when control actually moved to a different agent.
        /// </summary>
        private void ClearRemoteControlMountRelayStateForRetarget(
            ushort previousHostIndex,
            ushort nextHostIndex,
            string reason)
        {
            if (previousHostIndex == nextHostIndex)
            {
                return;
            }

            ClearRemoteControlMountRelayState(previousHostIndex, reason);
        }

        private void ClearRemoteControlMountRelayState(ushort hostIndex, string reason)
        {
            // ushort.MaxValue is treated as "no agent" and ignored. A removal is logged only when
            // state existed.
            if (hostIndex == ushort.MaxValue)
            {
                return;
            }

            if (_remoteControlMountRelayByHostIndex.Remove(hostIndex))
            {
                DiagnosticLog2.Info(
                    $"[BT SPECTATOR MOUNT] cleared relay state hostIdx={hostIndex} reason={reason}");
            }
        }

        /// <summary>
        /// Changes the host agent only when mounted-ness differs: a mounted report for a rider who
        /// already has a live mount, or an unmounted report for a rider without one, returns
        /// without moving anything. On mounting it picks a nearby riderless mount, attaches it,
        /// teleports the mount and then the rider, and faces the rider along LookAngle. On
        /// dismounting it saves the old mount's position under the rider's index, detaches, and
        /// teleports both.
        /// </summary>
        private void ApplyClientMountTopology(Agent rider, BattleAgentMountTopologyEntry entry)
        {
            Agent currentMount = rider.MountAgent;
            bool hadMount = rider.HasMount
                && currentMount != null
                && currentMount.IsActive();
            Vec3 riderPosition = new Vec3(entry.AgentX, entry.AgentY, entry.AgentZ, -1f);
            Vec3 mountPosition = new Vec3(entry.MountX, entry.MountY, entry.MountZ, -1f);

            if (entry.HasMount)
            {
                if (hadMount)
                {
                    return;
                }

                // hadMount is always false here, so the mount is the closest active riderless
                // mount within a squared distance of 16 (4 units) of the reported mount position.
                // If none is in range, the rider stays unmounted.
                Agent mount = hadMount ? currentMount : FindNearestRiderlessMount(mountPosition, 16f);
                if (mount == null || !mount.IsActive())
                {
                    return;
                }

                AttachMountTopology(rider, mount, entry.AgentIndex, "client-mounted");
                // Teleport failures are swallowed; the attachment made above stays in place.
                try
                {
                    mount.TeleportToPosition(mountPosition);
                    rider.TeleportToPosition(riderPosition);
                    rider.SetMovementDirection(Vec2.FromRotation(entry.LookAngle));
                }
                catch
                {
                }
                return;
            }

            if (!hadMount)
            {
                return;
            }

            ushort riderIndex = (ushort)Math.Max(0, rider.Index);
            if (currentMount != null)
            {
                // The mount's position is saved before detaching, keyed by the rider's index.
                _lastMountPositionByIndex[riderIndex] = currentMount.Position;
            }

            DetachMountTopology(rider, entry.AgentIndex, "client-dismounted");
            try
            {
                rider.TeleportToPosition(riderPosition);
                rider.SetMovementDirection(Vec2.FromRotation(entry.LookAngle));
                if (currentMount != null && currentMount.IsActive())
                {
                    currentMount.TeleportToPosition(mountPosition);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing unless the reflected SetMountAgentMethod is available. After the call,
        /// agent stats are refreshed and _lastMountedByIndex stores rider.HasMount as read back, so
        /// it reflects whether the attach took effect. Exceptions, including those from the
        /// reflective call, are logged and swallowed.
        /// </summary>
        private void AttachMountTopology(Agent rider, Agent mount, ushort sourceIndex, string reason)
        {
            try
            {
                if (SetMountAgentMethod == null)
                {
                    return;
                }

                NativeBreadcrumbs.LogCall(
                    "host",
                    "MountTopology.SetMountAgent(mount)",
                    rider,
                    sourceIndex,
                    $"reason={reason} mountLocalIdx={mount.Index}",
                    true);
                SetMountAgentMethod.Invoke(rider, new object[] { mount });
                rider.UpdateAgentStats();
                _lastMountedByIndex[(ushort)Math.Max(0, rider.Index)] = rider.HasMount;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE MOUNT-TOPO] attach failed reason=" + reason + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Mirror of AttachMountTopology that passes null as the mount; _lastMountedByIndex again
        /// records the HasMount value read back after the call.
        /// </summary>
        private void DetachMountTopology(Agent rider, ushort sourceIndex, string reason)
        {
            try
            {
                if (SetMountAgentMethod == null)
                {
                    return;
                }

                NativeBreadcrumbs.LogCall(
                    "host",
                    "MountTopology.SetMountAgent(null)",
                    rider,
                    sourceIndex,
                    "reason=" + reason,
                    true);
                SetMountAgentMethod.Invoke(rider, new object[] { null });
                rider.UpdateAgentStats();
                _lastMountedByIndex[(ushort)Math.Max(0, rider.Index)] = rider.HasMount;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE MOUNT-TOPO] detach failed reason=" + reason + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Linear scan over Mission.Current's agents, taking only active mounts without a rider.
        /// maxDistanceSq is a squared distance and serves as the starting best, so only strictly
        /// closer candidates win. Returns null when none qualify.
        /// </summary>
        private Agent FindNearestRiderlessMount(Vec3 position, float maxDistanceSq)
        {
            Agent best = null;
            float bestDistanceSq = maxDistanceSq;
            Mission mission = Mission.Current;
            if (mission == null)
            {
                return null;
            }

            foreach (Agent agent in mission.Agents)
            {
                if (agent == null || !agent.IsActive() || !agent.IsMount || agent.RiderAgent != null)
                {
                    continue;
                }

                Vec3 delta = agent.Position - position;
                float distanceSq = delta.x * delta.x + delta.y * delta.y + delta.z * delta.z;
                if (distanceSq >= bestDistanceSq)
                {
                    continue;
                }

                bestDistanceSq = distanceSq;
                best = agent;
            }

            return best;
        }

        /// <summary>
        /// Logs only packets at or above UnreliablePacketNearMtuBytes. When sampleEverySequences is
        /// above 1, it also requires the sequence to be a multiple of it; with 10, sequences 10, 20
        /// and so on are logged. The status reads "over" when the size exceeds
        /// UnreliablePacketSafeMtuBytes and "near" otherwise.
        /// </summary>
        private static void LogUnreliablePacketSizeIfNeeded(
            string packetName,
            ushort sequenceNumber,
            int chunkIndex,
            int totalChunks,
            int entriesInChunk,
            int totalEntries,
            int byteCount,
            int sampleEverySequences)
        {
            if (byteCount < UnreliablePacketNearMtuBytes)
            {
                return;
            }

            if (sampleEverySequences > 1 && sequenceNumber % sampleEverySequences != 0)
            {
                return;
            }

            string status = byteCount > UnreliablePacketSafeMtuBytes
                ? "over-unreliable-safe-mtu"
                : "near-unreliable-safe-mtu";
            DiagnosticLog2.DiagnosticOnly(
                $"[HOST SPNATIVE PACKET-SIZE] packet={packetName} seq={sequenceNumber} " +
                $"chunk={chunkIndex}/{totalChunks} entries={entriesInChunk}/{totalEntries} " +
                $"bytes={byteCount} threshold={UnreliablePacketSafeMtuBytes} status={status}");
        }

        /// <summary>
        /// Ignored while _clientPlayerDown is set or when the sequence is stale against the last
        /// applied one. Only the sequence number is read from the packet. Pending movement, look,
        /// position and facing are reset to neutral values, both pending flags are cleared, and
        /// buffered transform samples are dropped before EnsureClientProxyManagedPuppet runs.
        /// </summary>
        public void ApplyClientInput(BattleInputPacket packet)
        {
            if (_clientPlayerDown)
            {
                return;
            }

            if (_inputSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedInputSequence))
            {
                return;
            }

            _lastAppliedInputSequence = packet.SequenceNumber;
            _inputSequenceSeen = true;
            _pendingMovementInput = Vec2.Zero;
            _pendingMovementFlags = Agent.MovementControlFlag.None;
            _pendingEventControlFlags = Agent.EventControlFlag.None;
            _pendingLookDirection = Vec3.Forward;
            _pendingPosition = Vec3.Zero;
            _pendingBodyFacing = 0f;
            _hasPendingInput = false;
            _hasPendingPosition = false;
            _clientTransformSamples.Clear();
            EnsureClientProxyManagedPuppet();
        }
    }
}
