/*
 * Replays locomotion state sent by the host onto client agents, for mounted riders with their
 * mounts and for agents on foot. Each tick, TickTaldarixMountedLocomotionReplay walks the latest
 * stored state per host index, drops entries whose agent is gone, no longer qualifies, or is older
 * than one second, takes rider and mount off their controllers, and hands the entry to
 * ApplyTaldarixMountedLocomotion. That method and its foot counterpart extrapolate the host
 * position, then either teleport on a large error or queue a soft correction in
 * _taldarixSoftCorrectionByHostIndex. ScheduleTaldarixSoftCorrection and
 * ApplyPendingTaldarixSoftCorrection drain that correction over later ticks, and the locomotion
 * methods finally copy the host's input, flags, look and gait. The static helpers below derive
 * look vectors, gait flags, normalized angles and combat checks.
 */
#nullable disable
using Diagnostics;
using TestCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Runs once per tick and only reads and prunes _latestTaldarixMountedReplayByHostIndex.
        /// The local counters and "worst" values exist solely for the summary line, which is
        /// written at most once per second.
        /// </summary>
        private void TickTaldarixMountedLocomotionReplay()
        {
            Mission mission = Mission.Current;
            // With no mission or no stored states there is nothing to replay or prune.
            if (mission == null || _latestTaldarixMountedReplayByHostIndex.Count == 0)
                return;

            float nowSec = mission.CurrentTime;
            int appliedCount = 0;
            int softCorrectedCount = 0;
            int hardCorrectedCount = 0;
            int stalePathSkippedCount = 0;
            float worstCorrectionDistance = 0.0f;
            float maxReceiveAgeSec = 0.0f;
            int staleOver500msCount = 0;
            ushort oldestAgentIndex = 0;
            string oldestAgentId = "?";
            float oldestReceiveAgeSec = 0.0f;
            ushort worstYawAgentIndex = 0;
            string worstYawAgentId = "?";
            float worstYawDeltaRad = 0.0f;
            float worstYawAfterRad = 0.0f;
            float worstHostSpeed = 0.0f;
            float worstClientSpeed = 0.0f;

            // The loop iterates over a snapshot from ToArray because entries are removed from the
            // dictionary inside it, which would break a live enumeration.
            foreach (KeyValuePair<ushort, AgentStateRecord> kv in _latestTaldarixMountedReplayByHostIndex.ToArray())
            {
                ushort agentIndex = kv.Key;
                // Agents that are missing, inactive or no longer mounted targets lose both their
                // stored state and any pending soft correction. This keeps a later correction from
                // being applied to a different agent under the same index.
                if (!_agentsByHostIndex.TryGetValue(agentIndex, out Agent agent) || agent == null || !agent.IsActive() ||
                    !IsTaldarixMountedLocomotionTarget(agentIndex, agent))
                {
                    _latestTaldarixMountedReplayByHostIndex.Remove(agentIndex);
                    _taldarixSoftCorrectionByHostIndex.Remove(agentIndex);
                    continue;
                }

                // The local main agent is skipped but its state is kept, so replay resumes if it
                // stops being the main agent.
                if (mission.MainAgent != null && ReferenceEquals(agent, mission.MainAgent))
                    continue;

                // Age is measured from the entry's StateTimer and clamped at zero, so a timer
                // ahead of mission time counts as fresh.
                float receiveAgeSec = MathF.Max(0.0f, nowSec - kv.Value.StateTimer);
                // States older than one second are discarded rather than extrapolated further.
                if (receiveAgeSec > 1.00f)
                {
                    _latestTaldarixMountedReplayByHostIndex.Remove(agentIndex);
                    _taldarixSoftCorrectionByHostIndex.Remove(agentIndex);
                    continue;
                }
                if (receiveAgeSec >= 0.5f)
                    staleOver500msCount++;
                if (receiveAgeSec > oldestReceiveAgeSec)
                {
                    oldestReceiveAgeSec = receiveAgeSec;
                    oldestAgentIndex = agentIndex;
                    oldestAgentId = agent.Character?.StringId ?? "?";
                }

                // The yaw error is the absolute angle between the actual heading (the mount's
                // heading if mounted) and the host LookAngle, normalized to [-π, π]. It is taken
                // before and after the apply step so the log can show whether the tick reduced it.
                float riderYawBeforeTick = agent.MountAgent != null
                    ? MathF.Abs(NormalizeAngleRadians(agent.MountAgent.MovementDirectionAsAngle - kv.Value.StateEntry.LookAngle))
                    : MathF.Abs(NormalizeAngleRadians(agent.MovementDirectionAsAngle - kv.Value.StateEntry.LookAngle));
                // Controllers are cleared before applying, so the native AI does not overwrite the
                // replayed input in the same frame.
                EnsureTaldarixMountedPuppetController(agent, agentIndex);
                ApplyTaldarixMountedLocomotion(
                    agent,
                    kv.Value.StateEntry,
                    receiveAgeSec,
                    nowSec,
                    out bool softCorrected,
                    out bool hardCorrected,
                    out float correctionDistance
                );

                float riderYawAfterTick = agent.MountAgent != null
                    ? MathF.Abs(NormalizeAngleRadians(agent.MountAgent.MovementDirectionAsAngle - kv.Value.StateEntry.LookAngle))
                    : MathF.Abs(NormalizeAngleRadians(agent.MovementDirectionAsAngle - kv.Value.StateEntry.LookAngle));
                // Only the agent with the largest remaining yaw error is reported, along with the
                // host speed and the client mount speed at that moment.
                if (riderYawAfterTick > worstYawAfterRad)
                {
                    worstYawAgentIndex = agentIndex;
                    worstYawAgentId = agent.Character?.StringId ?? "?";
                    worstYawDeltaRad = riderYawBeforeTick;
                    worstYawAfterRad = riderYawAfterTick;
                    worstHostSpeed = PlanarSpeed(new Vec2(kv.Value.StateEntry.VelocityX, kv.Value.StateEntry.VelocityY));
                    worstClientSpeed = agent.MountAgent != null ? PlanarSpeed(agent.MountAgent.MovementVelocity) : 0.0f;
                }

                appliedCount++;
                if (softCorrected) softCorrectedCount++;
                if (hardCorrected) hardCorrectedCount++;
                if (correctionDistance > worstCorrectionDistance)
                    worstCorrectionDistance = correctionDistance;
                if (receiveAgeSec > maxReceiveAgeSec)
                    maxReceiveAgeSec = receiveAgeSec;
            }

            // The summary is gated on both activity and a one-second interval.
            // _taldarixMountedTickSummaryLastLogSec advances only when a line is actually written.
            if ((appliedCount > 0 || stalePathSkippedCount > 0) &&
                nowSec - _taldarixMountedTickSummaryLastLogSec >= 1.0f)
            {
                _taldarixMountedTickSummaryLastLogSec = nowSec;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE TALDARIX-MOUNTED-TICK] " +
                    $"applied={appliedCount} soft={softCorrectedCount} hard={hardCorrectedCount} " +
                    $"threatSkip={stalePathSkippedCount} worstCorrection={worstCorrectionDistance:F2}m " +
                    $"maxAge={maxReceiveAgeSec:F2}s staleOver500ms={staleOver500msCount} " +
                    $"oldest={oldestAgentIndex}:{oldestAgentId}@{oldestReceiveAgeSec:F2}s " +
                    $"worstYaw={worstYawAgentIndex}:{worstYawAgentId} {worstYawDeltaRad:F2}->{worstYawAfterRad:F2}rad " +
                    $"speed={worstClientSpeed:F2}/{worstHostSpeed:F2}"
                );
            }
        }
        /// <summary>
        /// Returns true for any active agent without a mount. The clientOwnedAgents set is not
        /// consulted.
        /// </summary>
        private static bool IsTaldarixFootLocomotionTarget(Agent agent, HashSet<Agent> clientOwnedAgents)
        {
            return agent != null &&
                   agent.IsActive() &&
                   !agent.HasMount;
        }
        /// <summary>
        /// Requires an active, non-mount rider with an active mount and a recorded controlling
        /// player id of exactly 255. An index with no recorded id fails, which makes the tick drop
        /// its state.
        /// </summary>
        private bool IsTaldarixMountedLocomotionTarget(ushort hostIndex, Agent agent)
        {
            return agent != null &&
                   agent.IsActive() &&
                   agent.HasMount &&
                   agent.MountAgent != null &&
                   agent.MountAgent.IsActive() &&
                   !agent.IsMount &&
                   _controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out byte controllingPlayerId) &&
                   controllingPlayerId == 255;
        }
        /// <summary>
        /// Hands an on-foot agent over to replay by removing it from host target authority,
        /// clearing its targeting and scripted movement, and setting its controller to None.
        /// Deployment mode, preserved spectator bodies and agents whose controller is already None
        /// are left untouched.
        /// </summary>
        private void EnsureTaldarixFootPuppetController(Agent agent, ushort hostIndex)
        {
            if (agent == null || !agent.IsActive())
                return;
            if (DeploymentGate.IsDeploymentMode())
                return;
            if (ShouldPreserveSpectatorBattleControlBody(agent))
                return;
            if (agent.Controller == AgentControllerType.None)
                return;

            AgentControllerType previousController = agent.Controller;
            try
            {
                _hostTargetAuthorityAgents.Remove(agent);
                _hostTargetAuthorityTargetByAgentIndex.Remove(hostIndex);
                agent.SetTargetAgent(null);
                agent.SetAutomaticTargetSelection(false);
                agent.DisableScriptedMovement();
                agent.Controller = AgentControllerType.None;
                // The claims set only deduplicates logging: one line per host index for as long as
                // the set keeps it.
                if (_taldarixFootPuppetControllerClaims.Add(hostIndex))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE TALDARIX-FOOT] claimed puppet controller hostIdx={hostIndex} " +
                        $"char={agent.Character?.StringId ?? "?"} clientOwned={_clientOwnedAgents.Contains(agent)} " +
                        $"previousController={previousController}"
                    );
                }
            }
            catch (Exception ex)
            {
                // A failed claim is also recorded in the set, so neither the failure nor a later
                // success for that index is logged again.
                if (_taldarixFootPuppetControllerClaims.Add(hostIndex))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE TALDARIX-FOOT] puppet controller claim failed hostIdx={hostIndex} " +
                        $"char={agent.Character?.StringId ?? "?"} clientOwned={_clientOwnedAgents.Contains(agent)} " +
                        $"previousController={previousController}: {ex.GetType().Name}: {ex.Message}"
                    );
                }
            }
        }
        /// <summary>
        /// Mounted counterpart of the foot claim, applied to both rider and mount. It returns early
        /// only when both controllers are already None, so a rider or mount whose controller has
        /// been changed again is reclaimed.
        /// </summary>
        private void EnsureTaldarixMountedPuppetController(Agent agent, ushort hostIndex)
        {
            if (agent == null || !agent.IsActive())
                return;
            if (DeploymentGate.IsDeploymentMode())
                return;
            Agent mount = agent.MountAgent;
            if (mount == null || !mount.IsActive())
                return;
            if (ShouldPreserveSpectatorBattleControlBody(agent))
                return;
            if (agent.Controller == AgentControllerType.None &&
                mount.Controller == AgentControllerType.None)
                return;

            AgentControllerType previousRiderController = agent.Controller;
            AgentControllerType previousMountController = mount.Controller;
            try
            {
                _hostTargetAuthorityAgents.Remove(agent);
                _hostTargetAuthorityTargetByAgentIndex.Remove(hostIndex);
                agent.SetTargetAgent(null);
                agent.SetAutomaticTargetSelection(false);
                agent.DisableScriptedMovement();
                mount.DisableScriptedMovement();
                // EnsureMountedPuppetController runs on each agent before its controller is forced
                // to None, and it runs inside the try, so an exception there also skips the
                // controller assignment.
                EnsureMountedPuppetController(agent);
                EnsureMountedPuppetController(mount);
                agent.Controller = AgentControllerType.None;
                mount.Controller = AgentControllerType.None;
                if (_taldarixMountedPuppetControllerClaims.Add(hostIndex))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE TALDARIX-MOUNTED] claimed puppet controller hostIdx={hostIndex} " +
                        $"char={agent.Character?.StringId ?? "?"} clientOwned={_clientOwnedAgents.Contains(agent)} " +
                        $"riderController={previousRiderController}->{agent.Controller} " +
                        $"mountController={previousMountController}->{mount.Controller}"
                    );
                }
            }
            catch (Exception ex)
            {
                if (_taldarixMountedPuppetControllerClaims.Add(hostIndex))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE TALDARIX-MOUNTED] puppet controller claim failed hostIdx={hostIndex} " +
                        $"char={agent.Character?.StringId ?? "?"} clientOwned={_clientOwnedAgents.Contains(agent)} " +
                        $"riderController={previousRiderController} mountController={previousMountController}: " +
                        $"{ex.GetType().Name}: {ex.Message}"
                    );
                }
            }
        }
        /// <summary>
        /// Puts an on-foot agent on the host state. Any pending soft correction is applied first.
        /// Then the error to the extrapolated host position decides between a hard teleport, a new
        /// soft correction, or nothing. Last, the host input is copied.
        /// </summary>
        private void ApplyTaldarixFootLocomotion(
            Agent agent,
            BattleAgentStateEntry entry,
            float receiveAgeSec,
            float nowSec,
            out bool softCorrected,
            out bool hardCorrected,
            out float correctionDistance)
        {
            softCorrected = false;
            hardCorrected = false;
            correctionDistance = 0.0f;
            if (agent == null)
                return;

            softCorrected = ApplyPendingTaldarixSoftCorrection(
                entry.AgentIndex,
                agent,
                null,
                nowSec,
                "StateBatch.TaldarixFoot.SoftSmoothTeleport"
            );
            // Extrapolation uses the receive age, capped at TaldarixFootMaxExtrapolateSec, along
            // the host velocity. For example, position x 10, velocity x 4 and age 0.25 give x 11
            // if the cap allows. Z is not extrapolated.
            float sampleAgeSec = ClampFloat(receiveAgeSec, 0.0f, TaldarixFootMaxExtrapolateSec);
            Vec3 replayPosition = new Vec3(
                entry.PositionX + entry.VelocityX * sampleAgeSec,
                entry.PositionY + entry.VelocityY * sampleAgeSec,
                entry.PositionZ
            );
            Vec3 currentPosition = agent.Position;
            float dx = replayPosition.x - currentPosition.x;
            float dy = replayPosition.y - currentPosition.y;
            // Distance is planar, so height differences never trigger a correction on their own.
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            correctionDistance = distance;
            if (distance >= TaldarixFootHardCorrectionDistance)
            {
                // A hard teleport drops any pending soft correction, whose offset would otherwise
                // be added on top of the snapped position.
                _taldarixSoftCorrectionByHostIndex.Remove(entry.AgentIndex);
                NativeBreadcrumbs.LogCall("client", "StateBatch.TaldarixFoot.HardTeleport", agent, entry.AgentIndex, "", false);
                agent.TeleportToPosition(replayPosition);
                hardCorrected = true;
            }
            else if (distance >= TaldarixFootIgnoreCorrectionDistance)
            {
                // The soft step covers only part of the error: distance times
                // TaldarixFootSoftCorrectionRatio, capped at TaldarixFootSoftCorrectionMaxMeters.
                // The remaining gap is left to later state updates.
                float correctionMagnitude = MathF.Min(distance * TaldarixFootSoftCorrectionRatio, TaldarixFootSoftCorrectionMaxMeters);
                if (distance > 0.001f && correctionMagnitude > 0.0f)
                {
                    // The planar part points along the error direction. For dx 3 and dy 4, the
                    // distance is 5 and the unit direction is (0.6, 0.8). The Z part carries the
                    // full height difference.
                    Vec3 correction = new Vec3(
                        dx / distance * correctionMagnitude,
                        dy / distance * correctionMagnitude,
                        replayPosition.z - currentPosition.z
                    );
                    // When a correction is accepted, its first slice is applied at once in this
                    // tick. The scheduler stamps it 1/60 s in the past to give that slice a
                    // nonzero elapsed time.
                    if (ScheduleTaldarixSoftCorrection(entry.AgentIndex, correction, nowSec) &&
                        ApplyPendingTaldarixSoftCorrection(entry.AgentIndex, agent, null, nowSec, "StateBatch.TaldarixFoot.SoftSmoothTeleport"))
                    {
                        softCorrected = true;
                    }
                }
            }
            NativeBreadcrumbs.LogCall("client", "StateBatch.TaldarixFoot.DisableScriptedMovement", agent, entry.AgentIndex, "", false);
            agent.DisableScriptedMovement();
            agent.SetMovementDirection(TaleWorlds.Library.Vec2.FromRotation(entry.LookAngle));
            agent.LookDirection = BuildLookDirection(entry);
            // "Stopped" means a host planar speed of at most 0.08 m/s (0.0064 is its square).
            // Below that, input, directional flags and the speed limit are zeroed so the agent
            // does not creep.
            bool hostStopped = entry.VelocityX * entry.VelocityX + entry.VelocityY * entry.VelocityY <= 0.0064f;
            // Move inputs are divided by 127, so a stored 127 becomes 1.0 and -127 becomes -1.0.
            agent.MovementInputVector = hostStopped
                ? TaleWorlds.Library.Vec2.Zero
                : new TaleWorlds.Library.Vec2(entry.MoveInputX / 127.0f, entry.MoveInputY / 127.0f);
            agent.MovementFlags = hostStopped
                ? ClearMovementControlFlags((Agent.MovementControlFlag)entry.MovementFlags)
                : (Agent.MovementControlFlag)entry.MovementFlags;
            agent.SetMaximumSpeedLimit(hostStopped ? 0.0f : entry.MaxSpeed, false);
            agent.SetCrouchMode(entry.CrouchMode);
            ApplyReplicatedLocomotionEventFlags(agent, entry, hostStopped);
        }
        /// <summary>
        /// Same flow as the foot version, but the error is measured at the mount and corrections
        /// move the mount and rider together. The rider carries the host input while the mount is
        /// left with no input of its own.
        /// </summary>
        private void ApplyTaldarixMountedLocomotion(
            Agent rider,
            BattleAgentStateEntry entry,
            float receiveAgeSec,
            float nowSec,
            out bool softCorrected,
            out bool hardCorrected,
            out float correctionDistance)
        {
            softCorrected = false;
            hardCorrected = false;
            correctionDistance = 0.0f;
            if (rider == null)
                return;

            Agent mount = rider.MountAgent;
            if (mount == null || !mount.IsActive())
                return;

            softCorrected = ApplyPendingTaldarixSoftCorrection(
                entry.AgentIndex,
                mount,
                rider,
                nowSec,
                "StateBatch.TaldarixMounted.SoftSmoothTeleport"
            );
            // The mounted path reuses the foot extrapolation cap and correction thresholds.
            float sampleAgeSec = ClampFloat(receiveAgeSec, 0.0f, TaldarixFootMaxExtrapolateSec);
            Vec3 replayPosition = new Vec3(
                entry.PositionX + entry.VelocityX * sampleAgeSec,
                entry.PositionY + entry.VelocityY * sampleAgeSec,
                entry.PositionZ
            );
            Vec3 currentPosition = mount.Position;
            float dx = replayPosition.x - currentPosition.x;
            float dy = replayPosition.y - currentPosition.y;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            correctionDistance = distance;
            if (distance >= TaldarixFootHardCorrectionDistance)
            {
                _taldarixSoftCorrectionByHostIndex.Remove(entry.AgentIndex);
                NativeBreadcrumbs.LogCall("client", "StateBatch.TaldarixMounted.HardTeleport", mount, entry.AgentIndex, "", false);
                // Mount and rider are both teleported to the same replay position, so the rider is
                // not left detached from the saddle position.
                mount.TeleportToPosition(replayPosition);
                rider.TeleportToPosition(replayPosition);
                hardCorrected = true;
            }
            else if (distance >= TaldarixFootIgnoreCorrectionDistance)
            {
                float correctionMagnitude = MathF.Min(distance * TaldarixFootSoftCorrectionRatio, TaldarixFootSoftCorrectionMaxMeters);
                if (distance > 0.001f && correctionMagnitude > 0.0f)
                {
                    Vec3 correction = new Vec3(
                        dx / distance * correctionMagnitude,
                        dy / distance * correctionMagnitude,
                        replayPosition.z - currentPosition.z
                    );
                    if (ScheduleTaldarixSoftCorrection(entry.AgentIndex, correction, nowSec) &&
                        ApplyPendingTaldarixSoftCorrection(entry.AgentIndex, mount, rider, nowSec, "StateBatch.TaldarixMounted.SoftSmoothTeleport"))
                    {
                        softCorrected = true;
                    }
                }
            }
            NativeBreadcrumbs.LogCall("client", "StateBatch.TaldarixMounted.DisableScriptedMovement", rider, entry.AgentIndex, "", false);
            rider.DisableScriptedMovement();
            mount.DisableScriptedMovement();

            // Mount and rider share one movement direction taken from the host LookAngle.
            Vec2 movementDirection = TaleWorlds.Library.Vec2.FromRotation(entry.LookAngle);
            mount.SetMovementDirection(movementDirection);
            rider.SetMovementDirection(movementDirection);
            rider.LookDirection = BuildLookDirection(entry);

            bool hostStopped = entry.VelocityX * entry.VelocityX + entry.VelocityY * entry.VelocityY <= 0.0064f;
            rider.MovementInputVector = hostStopped
                ? TaleWorlds.Library.Vec2.Zero
                : new TaleWorlds.Library.Vec2(entry.MoveInputX / 127.0f, entry.MoveInputY / 127.0f);
            rider.MovementFlags = hostStopped
                ? ClearMovementControlFlags((Agent.MovementControlFlag)entry.MovementFlags)
                : (Agent.MovementControlFlag)entry.MovementFlags;
            rider.SetMaximumSpeedLimit(hostStopped ? 0.0f : entry.MaxSpeed, false);
            rider.SetCrouchMode(entry.CrouchMode);
            ApplyReplicatedLocomotionEventFlags(rider, entry, hostStopped);

            // The mount gets no movement input or movement flags. Only a Stand event when the host
            // is stopped, plus a speed limit of 0 when stopped and -1 otherwise, are set on it.
            mount.MovementInputVector = TaleWorlds.Library.Vec2.Zero;
            mount.MovementFlags = (Agent.MovementControlFlag)0;
            mount.EventControlFlags = hostStopped
                ? Agent.EventControlFlag.Stand
                : (Agent.EventControlFlag)0;
            mount.SetMaximumSpeedLimit(hostStopped ? 0.0f : -1.0f, false);
        }

        /// <summary>
        /// Stores a new pending correction for a host index and returns whether it was accepted.
        /// Planar lengths at or below 0.001 m are rejected.
        /// </summary>
        private bool ScheduleTaldarixSoftCorrection(
            ushort hostIndex,
            Vec3 correction,
            float nowSec)
        {
            float correctionLenSq = correction.x * correction.x + correction.y * correction.y;
            if (correctionLenSq <= 0.000001f)
                return false;

            // An existing correction is replaced only if the new one points against it (negative
            // dot product) or is more than 1.5 times as long (2.25 in squared terms). For example,
            // with 0.2 m pending, 0.25 m in the same direction is rejected (0.0625 ≤ 0.09), while
            // 0.31 m is accepted.
            if (_taldarixSoftCorrectionByHostIndex.TryGetValue(hostIndex, out SoftCorrectionState existing))
            {
                float existingLenSq = existing.Location.x * existing.Location.x +
                                      existing.Location.y * existing.Location.y;
                float dot = existing.Location.x * correction.x +
                            existing.Location.y * correction.y;
                bool opposingCorrection = dot < 0.0f;
                bool materiallyLarger = correctionLenSq > existingLenSq * 2.25f;
                if (!opposingCorrection && !materiallyLarger)
                    return false;
            }

            // On this struct, Rate holds the remaining smoothing time and Yaw holds the time of
            // the last application. Setting Yaw one 60 Hz frame before now makes the immediate
            // first application move 1/60 s worth.
            _taldarixSoftCorrectionByHostIndex[hostIndex] = new SoftCorrectionState
            {
                Location = correction,
                Rate = TaldarixSoftCorrectionSmoothSec,
                Yaw = nowSec - 0.016666668f
            };
            return true;
        }

        /// <summary>
        /// Moves the primary agent (and the secondary, if active) by one time slice of the pending
        /// correction, then stores what remains. It returns true only when a move happened. An
        /// inactive primary discards the correction.
        /// </summary>
        private bool ApplyPendingTaldarixSoftCorrection(
            ushort hostIndex,
            Agent primaryAgent,
            Agent secondaryAgent,
            float nowSec,
            string traceName)
        {
            if (!_taldarixSoftCorrectionByHostIndex.TryGetValue(hostIndex, out SoftCorrectionState state))
                return false;

            if (primaryAgent == null || !primaryAgent.IsActive())
            {
                _taldarixSoftCorrectionByHostIndex.Remove(hostIndex);
                return false;
            }

            // Elapsed time since the last slice is clamped to between 1/120 s and
            // InputSendIntervalSec. A non-positive gap is treated as 1/60 s.
            float elapsedSec = nowSec - state.Yaw;
            if (elapsedSec <= 0.0f)
                elapsedSec = 0.016666668f;
            elapsedSec = ClampFloat(
                elapsedSec,
                0.008333334f,
                InputSendIntervalSec
            );

            // Each slice is the remaining offset times elapsed over remaining time, which drains
            // the correction at a constant speed. For example, 0.3 m over 0.1 s with 1/60 s
            // elapsed moves 0.05 m and leaves 0.25 m over about 0.083 s. Once the remaining time
            // is at or below the elapsed time, the ratio is 1 and everything left is applied.
            float correctionTime = MathF.Max(state.Rate, elapsedSec);
            float ratio = ClampFloat(elapsedSec / correctionTime, 0.0f, 1.0f);
            Vec3 delta = new Vec3(
                state.Location.x * ratio,
                state.Location.y * ratio,
                state.Location.z * ratio
            );
            // A negligible slice ends the correction without moving anything.
            if (delta.x * delta.x + delta.y * delta.y + delta.z * delta.z <= 0.000001f)
            {
                _taldarixSoftCorrectionByHostIndex.Remove(hostIndex);
                return false;
            }

            NativeBreadcrumbs.LogCall("client", traceName, primaryAgent, hostIndex, "", false);
            // Each agent is moved relative to its own current position, so both agents receive the
            // same offset even if they are not exactly aligned.
            TeleportAgentByDelta(primaryAgent, delta);
            if (secondaryAgent != null && secondaryAgent.IsActive())
                TeleportAgentByDelta(secondaryAgent, delta);

            state.Location = new Vec3(
                state.Location.x - delta.x,
                state.Location.y - delta.y,
                state.Location.z - delta.z
            );
            state.Rate = MathF.Max(0.0f, state.Rate - elapsedSec);
            state.Yaw = nowSec;
            float remainingLenSq = state.Location.x * state.Location.x +
                                   state.Location.y * state.Location.y +
                                   state.Location.z * state.Location.z;
            // The entry is removed once time runs out or less than 0.01 m remains. Otherwise the
            // updated struct is written back, which is required because SoftCorrectionState is
            // read by value from TryGetValue.
            if (state.Rate <= 0.0001f || remainingLenSq <= 0.0001f)
                _taldarixSoftCorrectionByHostIndex.Remove(hostIndex);
            else
                _taldarixSoftCorrectionByHostIndex[hostIndex] = state;
            return true;
        }

        /// <summary>
        /// Teleports by an offset from the position read at the moment of the call.
        /// </summary>
        private static void TeleportAgentByDelta(Agent agent, Vec3 delta)
        {
            Vec3 current = agent.Position;
            Vec3 target = new Vec3(current.x + delta.x, current.y + delta.y, current.z + delta.z);
            agent.TeleportToPosition(target);
        }
        /// <summary>
        /// Merges event flags. The agent's own non-locomotion bits are kept, and the walk, run,
        /// stand and double-tap bits come from the host entry.
        /// </summary>
        private static void ApplyReplicatedLocomotionEventFlags(Agent agent, BattleAgentStateEntry entry, bool hostStopped)
        {
            if (agent == null)
                return;

            const Agent.EventControlFlag locomotionEventFlags =
                Agent.EventControlFlag.Walk |
                Agent.EventControlFlag.Run |
                Agent.EventControlFlag.Stand |
                Agent.EventControlFlag.DoubleTapToDirectionMask;
            Agent.EventControlFlag replicatedFlags =
                agent.EventControlFlags & ~locomotionEventFlags;
            Agent.EventControlFlag locomotionFlags =
                (Agent.EventControlFlag)entry.EventControlFlags & locomotionEventFlags;

            // A stopped host forces Stand alone, dropping any host locomotion bits. Otherwise a
            // walk-mode mismatch adds Walk or Run so the agent switches gait.
            if (hostStopped)
                locomotionFlags = Agent.EventControlFlag.Stand;
            else if (entry.WalkMode != agent.WalkMode)
                locomotionFlags |= entry.WalkMode
                    ? Agent.EventControlFlag.Walk
                    : Agent.EventControlFlag.Run;

            agent.EventControlFlags = replicatedFlags | locomotionFlags;
        }

        /// <summary>
        /// Clears the six directional movement bits and leaves every other bit as it was.
        /// </summary>
        private static Agent.MovementControlFlag ClearMovementControlFlags(Agent.MovementControlFlag flags)
        {
            return flags & ~(Agent.MovementControlFlag.Forward |
                             Agent.MovementControlFlag.Backward |
                             Agent.MovementControlFlag.StrafeRight |
                             Agent.MovementControlFlag.StrafeLeft |
                             Agent.MovementControlFlag.TurnRight |
                             Agent.MovementControlFlag.TurnLeft);
        }
        /// <summary>
        /// Applies the agent motion intent with no minimum gait speed.
        /// </summary>
        private static void ApplyReplicatedRiderMotionIntent(Agent agent, BattleAgentStateEntry entry)
        {
            ApplyReplicatedAgentMotionIntent(agent, entry);
        }
        /// <summary>
        /// Sets heading and gait from the host velocity, then copies raw input, movement flags and
        /// look direction. Unlike the locomotion methods, it does no stopped-host zeroing.
        /// </summary>
        private static void ApplyReplicatedAgentMotionIntent(Agent agent, BattleAgentStateEntry entry, float minimumGaitSpeedMps = 0.0f)
        {
            if (agent == null)
                return;

            ApplyVelocityMotionIntent(agent, entry.LookAngle, entry.VelocityX, entry.VelocityY, minimumGaitSpeedMps);
            agent.MovementInputVector = new Vec2(
                entry.MoveInputX / 127.0f,
                entry.MoveInputY / 127.0f
            );
            agent.MovementFlags = (Agent.MovementControlFlag)entry.MovementFlags;
            agent.LookDirection = BuildLookDirection(entry);
        }

        /// <summary>
        /// For mounts, only heading and gait are driven from velocity. Input vector and flags are
        /// left unchanged.
        /// </summary>
        private static void ApplyReplicatedMountMotionIntent(Agent mount, BattleAgentStateEntry entry, float minimumGaitSpeedMps = 0.0f)
        {
            if (mount == null)
                return;

            ApplyVelocityMotionIntent(mount, entry.LookAngle, entry.VelocityX, entry.VelocityY, minimumGaitSpeedMps);
        }

        /// <summary>
        /// Uses the explicit look vector whenever any component is nonzero. Otherwise the vector is
        /// built from yaw and pitch.
        /// </summary>
        private static Vec3 BuildLookDirection(BattleAgentStateEntry entry)
        {
            bool hasAuthoritativeLook =
                entry.LookDirX != 0.0f ||
                entry.LookDirY != 0.0f ||
                entry.LookDirZ != 0.0f;
            if (hasAuthoritativeLook)
                return new Vec3(entry.LookDirX, entry.LookDirY, entry.LookDirZ);

            float yawRad = entry.LookAngle;
            // Pitch is stored scaled by 1000. For example, 500 gives 0.5 rad, and with yaw 0 the
            // result is about (0.878, 0, 0.479), a unit vector.
            float pitchRad = entry.LookPitchQ / 1000.0f;
            float cosPitch = MathF.Cos(pitchRad);
            return new Vec3(
                MathF.Cos(yawRad) * cosPitch,
                MathF.Sin(yawRad) * cosPitch,
                MathF.Sin(pitchRad)
            );
        }

        private static void ApplyVelocityMotionIntent(
            Agent agent,
            float lookAngle,
            float velocityX,
            float velocityY,
            float minimumGaitSpeedMps = 0.0f)
        {
            if (agent == null)
                return;

            Vec2 movementDirection = TaleWorlds.Library.Vec2.FromRotation(lookAngle);
            agent.SetMovementDirection(movementDirection);
            // A minimum gait speed raises the speed used for gait only. For example, 0.5 m/s with
            // a 2 m/s minimum is treated as 4 in squared terms.
            float speedSq = velocityX * velocityX + velocityY * velocityY;
            float minimumSpeedSq = minimumGaitSpeedMps * minimumGaitSpeedMps;
            if (minimumSpeedSq > speedSq)
                speedSq = minimumSpeedSq;
            ApplyGaitEventFromSpeedSquared(agent, speedSq);
        }

        /// <summary>
        /// Decides whether a drifting agent on foot should be pushed into running. It never does so
        /// in a combat envelope, below EarlyFootRunMinDriftDistance, or when the host moves at 0.5
        /// m/s or less.
        /// </summary>
        private static bool ShouldPromoteFootRunForDrift(
            float driftSq,
            float previousDriftSq,
            float dxHost,
            float dyHost,
            float velocityX,
            float velocityY,
            bool inCombatEnvelope)
        {
            if (inCombatEnvelope)
                return false;

            float drift = MathF.Sqrt(driftSq);
            if (drift < EarlyFootRunMinDriftDistance)
                return false;

            float hostSpeedSq = velocityX * velocityX + velocityY * velocityY;
            if (hostSpeedSq <= 0.25f)
                return false;

            float hostSpeed = MathF.Sqrt(hostSpeedSq);
            // Projects the host offset onto the host's direction of travel. For example, offset
            // (3, 0) with velocity (2, 0) gives 3.
            float diagnosticAhead = (dxHost * velocityX + dyHost * velocityY) / hostSpeed;
            if (diagnosticAhead >= EarlyFootRunBehindDistance)
                return true;

            // With no previous drift recorded, the current drift stands in for it, so growth is
            // zero and the result depends on EarlyFootRunIncreasingDriftDelta alone.
            float previousDrift = previousDriftSq > 0.0f ? MathF.Sqrt(previousDriftSq) : drift;
            return drift - previousDrift >= EarlyFootRunIncreasingDriftDelta;
        }

        /// <summary>
        /// Clears Walk and Run, then sets Run above GaitRunSpeedSquared or Walk above
        /// GaitWalkSpeedSquared, leaving neither at lower speeds. Both thresholds are compared
        /// against squared speed.
        /// </summary>
        private static void ApplyGaitEventFromSpeedSquared(Agent agent, float speedSq)
        {
            if (agent == null)
                return;

            const Agent.EventControlFlag locomotionEventFlags =
                Agent.EventControlFlag.Walk | Agent.EventControlFlag.Run;
            Agent.EventControlFlag eventFlags =
                agent.EventControlFlags & ~locomotionEventFlags;
            if (speedSq > GaitRunSpeedSquared)
                eventFlags |= Agent.EventControlFlag.Run;
            else if (speedSq > GaitWalkSpeedSquared)
                eventFlags |= Agent.EventControlFlag.Walk;
            agent.EventControlFlags = eventFlags;
        }

        private static float PlanarDistance(Vec3 a, Vec3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        private static float PlanarSpeed(Vec2 velocity)
        {
            return MathF.Sqrt(velocity.x * velocity.x + velocity.y * velocity.y);
        }

        /// <summary>
        /// Wraps the angle into [-π, π] by whole turns. For example, 4 rad becomes about -2.283
        /// rad.
        /// </summary>
        private static float NormalizeAngleRadians(float angle)
        {
            while (angle > Math.PI)
                angle -= MathF.PI * 2.0f;
            while (angle < -Math.PI)
                angle += MathF.PI * 2.0f;
            return angle;
        }

        /// <summary>
        /// Checks the action types on channels 0 and 1. Any exception from the engine is treated as
        /// no combat action.
        /// </summary>
        private static bool IsAgentUsingCombatAction(Agent agent)
        {
            try
            {
                int primaryActionType = (int)agent.GetCurrentActionType(0);
                int secondaryActionType = (int)agent.GetCurrentActionType(1);
                return IsCombatActionType(primaryActionType) ||
                       IsCombatActionType(secondaryActionType);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both ranges are inclusive.
        /// </summary>
        private static bool IsCombatActionType(int actionType)
        {
            return (actionType >= 1 && actionType <= 23) ||
                   (actionType >= 48 && actionType <= 52);
        }

        /// <summary>
        /// True when the agent is performing a combat action, or has an active target within 3 m in
        /// the plane (compared as 9 squared). Exceptions while reading the target are swallowed and
        /// the result is false.
        /// </summary>
        private static bool IsAgentInCombatEnvelope(Agent agent)
        {
            if (agent == null)
                return false;

            if (IsAgentUsingCombatAction(agent))
                return true;

            try
            {
                Agent target = agent.GetTargetAgent();
                if (target != null && target.IsActive())
                {
                    Vec3 here = agent.Position;
                    Vec3 there = target.Position;
                    float dx = here.x - there.x;
                    float dy = here.y - there.y;
                    if (dx * dx + dy * dy <= 3.0f * 3.0f)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
