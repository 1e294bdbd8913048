/*
 * Applies host-sent agent state batches on the client, moving each locally bound agent toward the
 * host's position, heading and input through one of several correction paths. A batch is dropped
 * whole when there is no mission, no entry array, or a stale sequence number. Otherwise each entry
 * is merged, looked up by host index in _agentsByHostIndex, filtered, and then corrected. The
 * paths share per-host-index caches (pose snapshots, look angles, replicated input, replay
 * records, foot drift) and per-agent mount, dismount, force-remount and pending-glide maps, so a
 * path switch has to clear what the other path wrote. Counters gathered in the loop feed throttled
 * diagnostic lines after it.
 */
using System;
using System.Collections.Generic;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Applies one host state batch to locally bound agents. Entries are handled in array order
        /// and each one is routed down exactly one path: skipped, client-owned correction, Taldarix
        /// puppet replay, mounted correction or foot correction. Per-path counters feed the
        /// throttled summaries after the loop, and failures inside one entry are logged and do not
        /// stop the rest of the batch.
        /// </summary>
        public void HandleStateBatch(BattleAgentStateBatchPacket packet)
        {
            // Nothing is recorded for a batch dropped here, so its sequence number does not
            // advance _lastAppliedStateSequence.
            if (Mission.Current == null) return;
            if (packet.Entries == null) return;

            // The staleness test runs only after a first batch has been accepted, so the very
            // first batch is taken whatever its number. A stale batch is dropped whole, before any
            // agent or cache is touched.
            if (_stateSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedStateSequence))
                return;
            // The sequence is recorded before the entries are applied, so the next batch is judged
            // against this one even if every entry below fails.
            _lastAppliedStateSequence = packet.SequenceNumber;
            _stateSequenceSeen = true;

            // Every 20th sequence number (0, 20, 40, ...) writes one sampling line with the entry
            // count, whether host index 21 is present, and how many host indices are bound.
            if (packet.SequenceNumber % 20 == 0)
            {
                int cnt = packet.Entries.Length;
                bool found21 = false;
                for (int i = 0; i < cnt; i++)
                { if (packet.Entries[i].AgentIndex == 21) { found21 = true; break; } }
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE BATCH] seq={packet.SequenceNumber} entries={cnt} has_idx21={found21} bound_count={_agentsByHostIndex.Count}");
            }
            // Resolved once per batch. Entries bound to this agent are still sampled for drift,
            // but host state never moves it.
            Agent localMainAgent = GetLocalMainAgentForHostDrivenSkip(Mission.Current);
            Scene missionScene = Mission.Current?.Scene;
            // The mounted accumulator is reset as soon as it reaches the interval. Within such a
            // batch only the first mounted entry that reaches the log point writes the [CLIENT
            // SPNATIVE MOUNTED] line.
            bool logMountedBatchDiag = _mountedDiagAccumulator >= MountedDiagIntervalSec;
            if (logMountedBatchDiag)
                _mountedDiagAccumulator = 0f;
            bool mountedBatchLogged = false;
            // Every per-entry timestamp, replay record and log throttle in this batch uses this
            // one mission time, which falls back to 0 when there is no mission.
            float missionNowForBatchDiagnostics = Mission.Current?.CurrentTime ?? 0f;
            // Drift lines are printed only while the diagnostic window is open. Samples are also
            // captured when bucket diagnostics are on, so driftSamples is non-null in either case.
            bool logDriftThisBatch = EnableDriftDiagnostics &&
                missionNowForBatchDiagnostics <= _driftDiagnosticWindowUntil;
            bool captureDriftDiagnostics = logDriftThisBatch || EnableDriftBucketDiagnostics;
            // Post-apply drift checks and emergency glides for non-Taldarix paths run only inside
            // this window. Outside it, large leftover drift is not escalated.
            bool shouldTrackDriftCorrections =
                missionNowForBatchDiagnostics <= _driftCorrectionWindowUntil;
            // Sized to the entry count because each entry adds at most one sample.
            List<DriftSample> driftSamples = captureDriftDiagnostics
                ? new List<DriftSample>(packet.Entries.Length)
                : null;
            // These counters are local to one batch and only feed the summary lines after the
            // loop. None of them changes how an entry is applied.
            int applied = 0;
            int missing = 0;
            int skippedLocalMain = 0;
            int catchupApplied = 0;
            int catchupCombatSkipped = 0;
            int catchupSuppressed = 0;
            int catchupRunApplied = 0;
            int taldarixFootApplied = 0;
            int taldarixFootClientOwned = 0;
            int taldarixFootSoft = 0;
            int taldarixFootHard = 0;
            float taldarixFootWorst = 0f;
            int taldarixMountedApplied = 0;
            int taldarixMountedClientOwned = 0;
            int taldarixMountedSoft = 0;
            int taldarixMountedHard = 0;
            float taldarixMountedWorst = 0f;
            int stateMovementSuppressed = 0;
            int deploymentClientOwnedSkipped = 0;
            int localMainThreatsRouted = 0;
            int largeDriftDirectSnaps = 0;
            int mountedDirectionSamples = 0;
            // Starts below zero so that the first mounted sample, even one with zero drift,
            // becomes the worst one.
            float mountedWorstDriftMeters = -1f;
            string mountedWorstDriftDetails = string.Empty;

            // Entries are processed in array order. A later entry for the same host index
            // overwrites the per-index caches written by an earlier one.
            for (int batchEntryIndex = 0; batchEntryIndex < packet.Entries.Length; batchEntryIndex++)
            {
                BattleAgentStateEntry incomingEntry = packet.Entries[batchEntryIndex];
                // The dead-agent check uses the raw incoming index, while everything after it uses
                // the merged entry returned by TryMergeIncomingStateEntry. An entry that the merge
                // rejects is dropped without being counted.
                if (_deadHostAgentIndices.Contains(incomingEntry.AgentIndex) ||
                    !TryMergeIncomingStateEntry(incomingEntry, out BattleAgentStateEntry entry))
                    continue;
                // An index with no bound agent, or one bound to null, counts as missing. An
                // inactive bound agent is skipped just below without any count.
                if (!_agentsByHostIndex.TryGetValue(entry.AgentIndex, out Agent agent)
                    || agent == null)
                {
                    missing++;
                    continue;
                }
                if (!agent.IsActive())
                    continue;

                // Drift is sampled before any of the skips below, so the local main agent and
                // agents whose movement is suppressed still appear in drift diagnostics.
                if (captureDriftDiagnostics && driftSamples != null)
                {
                    Vec3 hostPosition = new Vec3(
                        entry.PositionX,
                        entry.PositionY,
                        entry.PositionZ);
                    CaptureDriftDiagnostic(
                        driftSamples,
                        entry,
                        agent,
                        hostPosition,
                        localMainAgent != null && agent == localMainAgent);
                }

                // The local main agent is never corrected from host state, and unlike the
                // suppressed cases below, its cached state is left as it is.
                if (localMainAgent != null && agent == localMainAgent)
                {
                    skippedLocalMain++;
                    continue;
                }
                // For a host index mapped to controlling player id 0, all cached replicated state
                // is cleared and the agent is left alone for this batch.
                if (_controllingPlayerIdByHostIndex.TryGetValue(entry.AgentIndex, out byte controllingPlayerId) &&
                    controllingPlayerId == 0)
                {
                    ForgetReplicatedState(entry);
                    continue;
                }
                // Each suppression below clears the agent's cached state, so stale host data is
                // not replayed once the suppression ends.
                if (CoopSession.DisableSpNativeStateMovementApply)
                {
                    stateMovementSuppressed++;
                    ForgetReplicatedState(entry);
                    continue;
                }
                // During deployment, client-owned agents keep their local placement and the host
                // positions for them are discarded.
                if (DeploymentGate.IsDeploymentMode() && _clientOwnedAgents.Contains(agent))
                {
                    deploymentClientOwnedSkipped++;
                    ForgetReplicatedState(entry);
                    continue;
                }
                // Host indices driven by a spectator are suppressed the same way as the global
                // switch and are counted in the same tally.
                if (_spectatorControlledHostAgentIndices.Contains(entry.AgentIndex))
                {
                    stateMovementSuppressed++;
                    ForgetReplicatedState(entry);
                    continue;
                }

                // Client-owned agents take their own path, which always ends with continue, so
                // nothing after this block runs for them. An exception in one entry is logged and
                // the batch goes on.
                if (_clientOwnedAgents.Contains(agent))
                {
                    try
                    {
                        // Taldarix replay is used only when no mount, dismount or force-remount
                        // transition is pending. Otherwise the puppet would fight the transition
                        // logic.
                        bool noPendingMountChange = !_mountIntent.ContainsKey(agent) &&
                            !_dismountIntent.ContainsKey(agent) &&
                            !_forceRemountedRiders.ContainsKey(agent);
                        // The mounted replay is tried before the foot replay. In this client-owned
                        // path, whichever replay runs removes the other's replay record for the
                        // host index.
                        if (noPendingMountChange && IsTaldarixMountedLocomotionTarget(entry.AgentIndex, agent))
                        {
                            // The puppet controller is ensured before every replay apply, and the
                            // replay receives the batch mission time.
                            EnsureTaldarixMountedPuppetController(agent, entry.AgentIndex);
                            ApplyTaldarixMountedLocomotion(
                                agent,
                                entry,
                                0f,
                                missionNowForBatchDiagnostics,
                                out bool ownedMountedSoft,
                                out bool ownedMountedHard,
                                out float ownedMountedCorrection);
                            // The stored record stamps this entry with the batch mission time. The
                            // non-client-owned replay paths below read these records to measure
                            // the gap between receives.
                            _latestTaldarixFootReplayByHostIndex.Remove(entry.AgentIndex);
                            _latestTaldarixMountedReplayByHostIndex[entry.AgentIndex] = new AgentStateRecord
                            {
                                StateEntry = entry,
                                StateTimer = missionNowForBatchDiagnostics
                            };
                            // A client-owned replay counts toward both the total and the
                            // client-owned tally of its kind, and the largest correction seen in
                            // the batch is kept for the summary.
                            taldarixMountedApplied++;
                            taldarixMountedClientOwned++;
                            if (ownedMountedSoft)
                                taldarixMountedSoft++;
                            if (ownedMountedHard)
                                taldarixMountedHard++;
                            if (ownedMountedCorrection > taldarixMountedWorst)
                                taldarixMountedWorst = ownedMountedCorrection;
                            applied++;
                            continue;
                        }
                        if (noPendingMountChange && IsTaldarixFootLocomotionTarget(agent, _clientOwnedAgents))
                        {
                            EnsureTaldarixFootPuppetController(agent, entry.AgentIndex);
                            ApplyTaldarixFootLocomotion(
                                agent,
                                entry,
                                0f,
                                missionNowForBatchDiagnostics,
                                out bool ownedFootSoft,
                                out bool ownedFootHard,
                                out float ownedFootCorrection);
                            _latestTaldarixMountedReplayByHostIndex.Remove(entry.AgentIndex);
                            _latestTaldarixFootReplayByHostIndex[entry.AgentIndex] = new AgentStateRecord
                            {
                                StateEntry = entry,
                                StateTimer = missionNowForBatchDiagnostics
                            };
                            taldarixFootApplied++;
                            taldarixFootClientOwned++;
                            if (ownedFootSoft)
                                taldarixFootSoft++;
                            if (ownedFootHard)
                                taldarixFootHard++;
                            if (ownedFootCorrection > taldarixFootWorst)
                                taldarixFootWorst = ownedFootCorrection;
                            applied++;
                            continue;
                        }

                        // From here, client-owned agents are steered by a scripted target instead
                        // of being teleported. Drift is measured on the XY plane only and height
                        // is not compared. Example: host (10,5) and local (7,1) give drift (3,4)
                        // and ownedDriftSq 25, a 5 m gap.
                        Vec3 ownedHostPosition = new Vec3(
                            entry.PositionX,
                            entry.PositionY,
                            entry.PositionZ,
                            -1f);
                        // Host planar speed squared. The 4 used for mountedBoost below is 2 m/s
                        // squared.
                        float hostSpeedSq = entry.VelocityX * entry.VelocityX +
                            entry.VelocityY * entry.VelocityY;
                        Vec3 ownedLocalPosition = agent.Position;
                        float driftX = ownedHostPosition.x - ownedLocalPosition.x;
                        float driftY = ownedHostPosition.y - ownedLocalPosition.y;
                        float ownedDriftSq = driftX * driftX + driftY * driftY;
                        // The combat envelope holds back foot catch-up below, except when the
                        // agent trails a fast-moving host by a wide margin.
                        bool inCombat = IsAgentInCombatEnvelope(agent);
                        // A missing previous value reads as 0. The current drift is stored right
                        // after, so the next batch compares against this one.
                        _lastFootDriftSqByHostIndex.TryGetValue(entry.AgentIndex, out float previousDriftSq);
                        bool promoteRun = !agent.HasMount && ShouldPromoteFootRunForDrift(
                            ownedDriftSq,
                            previousDriftSq,
                            driftX,
                            driftY,
                            entry.VelocityX,
                            entry.VelocityY,
                            inCombat);
                        _lastFootDriftSqByHostIndex[entry.AgentIndex] = ownedDriftSq;
                        float forcedGaitSpeed = promoteRun ? ForcedRunGaitSpeedMps : 0f;
                        // When run is promoted, the gait gets at least the forced run speed
                        // squared, even if the host reports a slower or zero speed. Otherwise the
                        // host's planar speed squared is used.
                        ApplyGaitEventFromSpeedSquared(agent, Math.Max(hostSpeedSq, forcedGaitSpeed * forcedGaitSpeed));
                        if (promoteRun)
                            catchupRunApplied++;
                        // 36 is 6 m squared. In combat, catch-up still applies once the agent
                        // trails by more than 6 m while the host moves faster than the catch-up
                        // run speed.
                        bool farBehindInCombat = inCombat && ownedDriftSq > 36f && hostSpeedSq > FootCatchupRunSpeedSquared;
                        // Catch-up needs a scene, an unmounted agent, host speed above the run
                        // threshold and drift above 1.25 m (1.5625 is 1.25 squared). The session
                        // flag can veto it, and a vetoed request is counted as suppressed.
                        bool wantsCatchup = missionScene != null &&
                            !agent.HasMount &&
                            (!inCombat || farBehindInCombat) &&
                            hostSpeedSq > FootCatchupRunSpeedSquared &&
                            ownedDriftSq > 1.5625f;
                        bool useCatchup = wantsCatchup && !CoopSession.DisableSpNativeFootCatchup;
                        if (wantsCatchup && CoopSession.DisableSpNativeFootCatchup)
                            catchupSuppressed++;
                        // The target is led ahead along the host velocity. Example: velocity (4,0)
                        // with a lookahead of 0.25 s puts the target 1 m ahead of the host
                        // position on X, while Z stays at the host height.
                        float lookahead = ComputeFootLookahead(ownedDriftSq, useCatchup);
                        Vec3 ownedTarget = new Vec3(
                            ownedHostPosition.x + entry.VelocityX * lookahead,
                            ownedHostPosition.y + entry.VelocityY * lookahead,
                            ownedHostPosition.z,
                            -1f);
                        // Mounted client-owned agents replace the led target with the mounted
                        // catch-up target and get rider and mount motion intent here. mountedBoost
                        // (drift over 6 m and host speed over 2 m/s) only feeds the catch-up
                        // count.
                        if (agent.HasMount)
                        {
                            ownedTarget = ComputeMountedCatchupTarget(
                                ownedHostPosition,
                                entry.VelocityX,
                                entry.VelocityY,
                                ownedDriftSq,
                                driftX,
                                driftY);
                            bool mountedBoost = ownedDriftSq > 36f && hostSpeedSq > 4f;
                            ApplyReplicatedRiderMotionIntent(agent, entry);
                            if (agent.MountAgent != null && agent.MountAgent.IsActive())
                                ApplyReplicatedMountMotionIntent(agent.MountAgent, entry, 0f);
                            if (mountedBoost)
                                catchupApplied++;
                        }
                        else if (useCatchup)
                        {
                            // The push moves the target past the host along the local-to-host
                            // direction, by 0.6 m per metre of drift beyond 1.25 m, capped at 4 m.
                            // Example: a 3 m drift gives (3-1.25)*0.6 = 1.05 m, and a 9 m drift
                            // gives 4.65, clamped to 4.
                            float drift = (float)Math.Sqrt(ownedDriftSq);
                            float push = ClampFloat((drift - 1.25f) * 0.6f, 0f, 4f);
                            // This guard keeps the direction normalisation from dividing by a
                            // near-zero length.
                            if (drift > 0.001f && push > 0f)
                            {
                                ownedTarget.x += driftX / drift * push;
                                ownedTarget.y += driftY / drift * push;
                            }
                            catchupApplied++;
                        }
                        else if (ownedDriftSq > 25f && inCombat)
                        {
                            // An agent more than 5 m behind in combat, with no catch-up applied,
                            // is only counted here and not corrected.
                            catchupCombatSkipped++;
                        }
                        // The forced gait speed is passed through so that a promoted run also
                        // reaches the motion intent. It is 0 when run was not promoted.
                        ApplyReplicatedAgentMotionIntent(agent, entry, forcedGaitSpeed);
                        // Without a scene, no scripted target is set for either rider or mount.
                        if (missionScene != null)
                        {
                            WorldPosition ownedWp = new WorldPosition(
                                missionScene, UIntPtr.Zero, ownedTarget, false);
                            NativeBreadcrumbs.LogCall(
                                "client",
                                "StateBatch.ClientOwned.SetScriptedPositionAndDirection",
                                agent,
                                entry.AgentIndex,
                                "",
                                false);
                            agent.SetScriptedPositionAndDirection(
                                ref ownedWp, entry.LookAngle, false);
                            // The mount gets the same world position and heading as its rider, so
                            // the pair is steered together.
                            if (agent.HasMount && agent.MountAgent != null && agent.MountAgent.IsActive())
                            {
                                NativeBreadcrumbs.LogCall(
                                    "client",
                                    "StateBatch.ClientOwnedMount.SetScriptedPositionAndDirection",
                                    agent.MountAgent,
                                    entry.AgentIndex,
                                    "",
                                    false);
                                agent.MountAgent.SetScriptedPositionAndDirection(
                                    ref ownedWp, entry.LookAngle, false);
                            }
                        }
                        // The check re-reads the position after scripting and compares it with the
                        // host position itself, not the led target. Beyond the large-drift
                        // threshold an emergency glide is queued. When the session disables
                        // emergency teleports, the case is only logged and the entry is counted
                        // before moving on.
                        if (shouldTrackDriftCorrections)
                        {
                            ownedLocalPosition = agent.Position;
                            float ownedPostDx = ownedLocalPosition.x - ownedHostPosition.x;
                            float ownedPostDy = ownedLocalPosition.y - ownedHostPosition.y;
                            float ownedPostDriftSq = ownedPostDx * ownedPostDx + ownedPostDy * ownedPostDy;
                            if (ownedPostDriftSq > LargeDriftThresholdSquared)
                            {
                                if (CoopSession.DisableSpNativeEmergencyTeleport)
                                {
                                    DiagnosticLog2.WriteLine(
                                        $"[CLIENT SPNATIVE DEBUG-GATE] emergency-teleport suppressed hostIdx={entry.AgentIndex} " +
                                        $"reason=client-owned-emergency dist={(float)Math.Sqrt(ownedPostDriftSq):F1}m");
                                    // The early continue keeps the count at one, because it skips
                                    // the applied increment at the end of this block.
                                    applied++;
                                    continue;
                                }
                                QueueEmergencyGlide(
                                    agent,
                                    entry.AgentIndex,
                                    ownedHostPosition,
                                    entry.LookAngle,
                                    entry.VelocityX,
                                    entry.VelocityY,
                                    "client-owned-emergency");
                                largeDriftDirectSnaps++;
                            }
                        }
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged, and the entry is not counted as
                        // applied.
                        DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE] client-owned position sync idx={entry.AgentIndex} failed: {ex.Message}");
                    }
                    continue;
                }

                // Sampling log for incoming action indices other than 1577. The key packs the host
                // index into the upper 16 bits and the action index into the lower 16, so host
                // index 3 with action 200 gives 3*65536+200 = 196808.
                if (entry.Action1Idx >= 0 && entry.Action1Idx != 1577)
                {
                    int actionKey = (entry.AgentIndex << 16) | (entry.Action1Idx & 0xFFFF);
                    // Each key is logged at most once and no more than 30 lines are written in
                    // total. Progress is carried scaled by 65535, so 32768 prints as 0.50.
                    if (_act1NonReloadSeen.Add(actionKey) && _act1NonReloadLogCount < 30L)
                    {
                        _act1NonReloadLogCount++;
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE ANIM-RECV] hostIdx={entry.AgentIndex} " +
                            $"char={agent.Character?.StringId ?? "?"} " +
                            $"action1Idx={entry.Action1Idx} " +
                            $"progress={entry.Action1ProgressQ / 65535f:F2} " +
                            $"stage={entry.ActionStage}");
                    }
                }

                try
                {
                    // This is the unled host position. Every later step on this path, including
                    // the post-correction checks, compares against this point.
                    Vec3 hostPosition = new Vec3(
                        entry.PositionX,
                        entry.PositionY,
                        entry.PositionZ,
                        -1f);
                    // Read before any change, so the snapshot and post-drift branches below follow
                    // the mount state as it was when the entry arrived.
                    bool hasMountedAgent = agent.HasMount;
                    bool isForceRemounted =
                        _forceRemountedRiders.TryGetValue(agent, out ForceRemountMarker _);
                    bool hardCorrectionQueued = false;
                    bool usedTaldarixFoot = false;
                    bool usedTaldarixMounted = false;
                    // A pending mount intent takes over the entry: its fields are refreshed from
                    // the entry and the entry counts as applied, with no motion, caching or threat
                    // release for this agent.
                    if (_mountIntent.TryGetValue(agent, out MountIntent mountIntent))
                    {
                        mountIntent.TargetPosition = hostPosition;
                        mountIntent.RequestedAtSec = entry.LookAngle;
                        applied++;
                        continue;
                    }

                    // Runs for every entry that passes the mount-intent check, before a correction
                    // path is chosen.
                    ReleaseLocalMainThreatTarget(agent, "state-batch-not-threat");

                    if (hasMountedAgent)
                    {
                        // The rider and mount state captured here is used only by the
                        // mounted-direction diagnostics and the POS-MOUNT line.
                        Vec3 beforeRider = agent.Position;
                        Agent beforeMount = agent.MountAgent;
                        Vec3 beforeMountPosition = beforeMount?.Position ?? Vec3.Zero;
                        float beforeRiderYaw = agent.MovementDirectionAsAngle;
                        float beforeMountYaw = beforeMount?.MovementDirectionAsAngle ?? 0f;
                        float riderSpeedBefore = PlanarSpeed(agent.MovementVelocity);
                        float mountSpeedBefore = beforeMount != null
                            ? PlanarSpeed(beforeMount.MovementVelocity)
                            : 0f;
                        // mountedPath and the torch boost flag only label diagnostics and do not
                        // change which correction runs.
                        string mountedPath = "none";
                        bool usedTorchCatchupBoost = false;

                        // A dismount intent also takes over the entry and is marked released.
                        // Nothing else is applied to the rider this batch.
                        if (_dismountIntent.TryGetValue(agent, out DismountIntent dismountIntent))
                        {
                            dismountIntent.HoldPosition = hostPosition;
                            dismountIntent.HoldUntilSec = entry.LookAngle;
                            dismountIntent.Released = true;
                            applied++;
                            continue;
                        }

                        if (logMountedBatchDiag && !mountedBatchLogged)
                        {
                            mountedBatchLogged = true;
                            Vec2 hostVelocity = new Vec2(entry.VelocityX, entry.VelocityY);
                            float hostSpeedBatch = (float)Math.Sqrt(
                                hostVelocity.x * hostVelocity.x +
                                hostVelocity.y * hostVelocity.y);
                            DiagnosticLog2.WriteLine(
                                $"[CLIENT SPNATIVE MOUNTED] hostIdx={entry.AgentIndex} " +
                                $"char={agent.Character?.StringId ?? "?"} " +
                                $"controller={agent.Controller} isAI={agent.IsAIControlled} " +
                                $"hasMount={agent.HasMount} " +
                                $"mountAlive={agent.MountAgent?.IsActive() ?? false} " +
                                $"hostSpeed={hostSpeedBatch:F2}m/s " +
                                $"localPos=({agent.Position.x:F1},{agent.Position.y:F1}) " +
                                $"hostPos=({hostPosition.x:F1},{hostPosition.y:F1})");
                        }

                        // Planar drift, host minus local. driftSq is measured once here and drives
                        // the choice of mounted path.
                        Vec3 currentMountedPosition = agent.Position;
                        float d1x = hostPosition.x - currentMountedPosition.x;
                        float d1y = hostPosition.y - currentMountedPosition.y;
                        float driftSq = d1x * d1x + d1y * d1y;
                        Vec2 mountedHostVelocity = new Vec2(entry.VelocityX, entry.VelocityY);
                        float mountedHostSpeedSq = mountedHostVelocity.x * mountedHostVelocity.x +
                            mountedHostVelocity.y * mountedHostVelocity.y;
                        // Scripted catch-up needs a scene, a controller other than None, and no
                        // force-remount marker. Without these, the fallback branches below are
                        // used.
                        bool canUseMountedScript = missionScene != null &&
                            agent.Controller != AgentControllerType.None &&
                            !isForceRemounted;

                        // Mount and dismount intents have already ended the entry above, so only
                        // the locomotion-target test selects this replay path.
                        if (IsTaldarixMountedLocomotionTarget(entry.AgentIndex, agent))
                        {
                            usedTaldarixMounted = true;
                            mountedPath = "taldarix-mounted";
                            EnsureTaldarixMountedPuppetController(agent, entry.AgentIndex);
                            ApplyTaldarixMountedLocomotion(
                                agent,
                                entry,
                                0f,
                                missionNowForBatchDiagnostics,
                                out bool softMountedCorrection,
                                out bool hardMountedCorrection,
                                out float mountedCorrection);
                            // The receive gap is the time since the previous record for this host
                            // index. Gaps of 0.35 s or more are logged, at most once per second
                            // across all mounted agents. Example: a previous record at 10.0 s and
                            // now 10.5 s give a 0.5 s gap, logged if the last such line was at or
                            // before 9.5 s.
                            if (_latestTaldarixMountedReplayByHostIndex.TryGetValue(
                                    entry.AgentIndex,
                                    out AgentStateRecord previousMounted))
                            {
                                float receiveGap = Math.Max(
                                    0f,
                                    missionNowForBatchDiagnostics - previousMounted.StateTimer);
                                if (receiveGap >= 0.35f &&
                                    missionNowForBatchDiagnostics -
                                    _taldarixMountedReceiveGapLastLogSec >= 1f)
                                {
                                    _taldarixMountedReceiveGapLastLogSec =
                                        missionNowForBatchDiagnostics;
                                    float localSpeed = PlanarSpeed(agent.MovementVelocity);
                                    float mountSpeed = agent.MountAgent != null
                                        ? PlanarSpeed(agent.MountAgent.MovementVelocity)
                                        : 0f;
                                    float hostSpeed = PlanarSpeed(new Vec2(
                                        entry.VelocityX,
                                        entry.VelocityY));
                                    DiagnosticLog2.WriteLine(
                                        $"[CLIENT SPNATIVE TALDARIX-MOUNTED-GAP] hostIdx={entry.AgentIndex} " +
                                        $"char={agent.Character?.StringId ?? "?"} gap={receiveGap:F2}s " +
                                        $"seq={packet.SequenceNumber} " +
                                        $"drift={PlanarDistance(agent.Position, hostPosition):F2}m " +
                                        $"yawErr={NormalizeAngleRadians(agent.MovementDirectionAsAngle - entry.LookAngle):F2} " +
                                        $"localSpeed={localSpeed:F2} mountSpeed={mountSpeed:F2} hostSpeed={hostSpeed:F2} " +
                                        $"hostVel=({entry.VelocityX:F2},{entry.VelocityY:F2}) " +
                                        $"mvi=({entry.MoveInputX / 127f:F2},{entry.MoveInputY / 127f:F2}) " +
                                        $"flags=0x{entry.MovementFlags:X} events=0x{entry.EventControlFlags:X}");
                                }
                            }
                            // The record is overwritten only after the gap check, so each gap is
                            // measured against the previous receive.
                            _latestTaldarixMountedReplayByHostIndex[entry.AgentIndex] = new AgentStateRecord
                            {
                                StateEntry = entry,
                                StateTimer = missionNowForBatchDiagnostics
                            };
                            taldarixMountedApplied++;
                            if (softMountedCorrection)
                                taldarixMountedSoft++;
                            if (hardMountedCorrection)
                                taldarixMountedHard++;
                            if (mountedCorrection > taldarixMountedWorst)
                                taldarixMountedWorst = mountedCorrection;
                        }
                        else
                        {
                            // Leaving the Taldarix mounted path drops its replay and
                            // soft-correction state so it cannot be resumed with stale data.
                            _latestTaldarixMountedReplayByHostIndex.Remove(entry.AgentIndex);
                            _taldarixSoftCorrectionByHostIndex.Remove(entry.AgentIndex);
                            // On large drift, an emergency glide is queued toward the unled host
                            // position, and rider and mount still receive the host motion intent.
                            if (driftSq > LargeDriftThresholdSquared && !CoopSession.DisableSpNativeEmergencyTeleport)
                            {
                                mountedPath = "large-drift";
                                QueueEmergencyGlide(
                                    agent,
                                    entry.AgentIndex,
                                    hostPosition,
                                    entry.LookAngle,
                                    entry.VelocityX,
                                    entry.VelocityY,
                                    "mounted-micro-catchup");
                                hardCorrectionQueued = true;
                                ApplyReplicatedRiderMotionIntent(agent, entry);
                                if (agent.MountAgent != null && agent.MountAgent.IsActive())
                                    ApplyReplicatedMountMotionIntent(agent.MountAgent, entry, 0f);
                                largeDriftDirectSnaps++;
                            }
                            else if (canUseMountedScript)
                            {
                                // Normal mounted correction: rider and mount are scripted to the
                                // same catch-up target and heading, then given the host motion
                                // intent.
                                mountedPath = "scripted";
                                Vec3 catchupTarget = ComputeMountedCatchupTarget(
                                    hostPosition,
                                    entry.VelocityX,
                                    entry.VelocityY,
                                    driftSq,
                                    d1x,
                                    d1y);
                                WorldPosition catchupWp = new WorldPosition(
                                    missionScene, UIntPtr.Zero, catchupTarget, false);
                                NativeBreadcrumbs.LogCall(
                                    "client",
                                    "StateBatch.Mounted.SetScriptedPositionAndDirection",
                                    agent,
                                    entry.AgentIndex,
                                    "",
                                    false);
                                agent.SetScriptedPositionAndDirection(
                                    ref catchupWp, entry.LookAngle, false);
                                if (agent.MountAgent != null && agent.MountAgent.IsActive())
                                {
                                    NativeBreadcrumbs.LogCall(
                                        "client",
                                        "StateBatch.MountedMount.SetScriptedPositionAndDirection",
                                        agent.MountAgent,
                                        entry.AgentIndex,
                                        "",
                                        false);
                                    agent.MountAgent.SetScriptedPositionAndDirection(
                                        ref catchupWp, entry.LookAngle, false);
                                }
                                ApplyReplicatedRiderMotionIntent(agent, entry);
                                if (agent.MountAgent != null && agent.MountAgent.IsActive())
                                    ApplyReplicatedMountMotionIntent(agent.MountAgent, entry, 0f);
                                usedTorchCatchupBoost = driftSq > 36f && mountedHostSpeedSq > 4f;
                            }
                            else if (driftSq > LargeDriftThresholdSquared && !CoopSession.DisableSpNativeEmergencyTeleport)
                            {
                                mountedPath = "direct-large-drift";
                                QueueEmergencyGlide(
                                    agent,
                                    entry.AgentIndex,
                                    hostPosition,
                                    entry.LookAngle,
                                    entry.VelocityX,
                                    entry.VelocityY,
                                    "mounted-direct-catchup");
                                hardCorrectionQueued = true;
                                ApplyReplicatedRiderMotionIntent(agent, entry);
                                if (agent.MountAgent != null &&
                                    agent.MountAgent.IsActive())
                                    ApplyReplicatedMountMotionIntent(agent.MountAgent, entry, 0f);
                                largeDriftDirectSnaps++;
                            }
                            else
                            {
                                // Fallback without scripting: the rider, and its mount if present,
                                // are teleported straight onto the host position.
                                mountedPath = "direct-teleport";
                                agent.TeleportToPosition(hostPosition);
                                ApplyReplicatedRiderMotionIntent(agent, entry);
                                if (agent.MountAgent != null)
                                {
                                    agent.MountAgent.TeleportToPosition(hostPosition);
                                    ApplyReplicatedMountMotionIntent(agent.MountAgent, entry, 0f);
                                }
                            }
                        }

                        // Only the entry with the largest drift in the batch is kept. The variable
                        // postDrift is the planar gap measured before the path ran, while the
                        // logged postDrift field is measured after it.
                        if (EnableMountedDirectionDiagnostics)
                        {
                            mountedDirectionSamples++;
                            float postDrift = (float)Math.Sqrt(driftSq);
                            if (postDrift > mountedWorstDriftMeters)
                            {
                                Agent afterMount = agent.MountAgent;
                                Vec3 afterRider = agent.Position;
                                Vec3 afterMountPosition = afterMount?.Position ?? Vec3.Zero;
                                float afterRiderYaw = agent.MovementDirectionAsAngle;
                                float afterMountYaw = afterMount?.MovementDirectionAsAngle ?? 0f;
                                float riderSpeedAfter = PlanarSpeed(agent.MovementVelocity);
                                float mountSpeedAfter = afterMount != null
                                    ? PlanarSpeed(afterMount.MovementVelocity)
                                    : 0f;
                                mountedWorstDriftMeters = postDrift;
                                mountedWorstDriftDetails =
                                    $"hostIdx={entry.AgentIndex} " +
                                    $"char={agent.Character?.StringId ?? "?"} " +
                                    $"path={mountedPath} boost={usedTorchCatchupBoost} " +
                                    $"controller={agent.Controller} " +
                                    $"drift={postDrift:F2}m postDrift={PlanarDistance(agent.Position, hostPosition):F2}m " +
                                    $"hostLook={entry.LookAngle:F2} " +
                                    $"riderYawErr={NormalizeAngleRadians(beforeRiderYaw - entry.LookAngle):F2}->{NormalizeAngleRadians(afterRiderYaw - entry.LookAngle):F2} " +
                                    $"mountYawErr={(beforeMount != null ? NormalizeAngleRadians(beforeMountYaw - entry.LookAngle).ToString("F2") : "na")}->{(afterMount != null ? NormalizeAngleRadians(afterMountYaw - entry.LookAngle).ToString("F2") : "na")} " +
                                    $"riderSpeed={riderSpeedBefore:F2}->{riderSpeedAfter:F2} " +
                                    $"mountSpeed={mountSpeedBefore:F2}->{mountSpeedAfter:F2} " +
                                    $"hostVel=({entry.VelocityX:F2},{entry.VelocityY:F2}) " +
                                    $"riderBefore=({beforeRider.x:F1},{beforeRider.y:F1}) " +
                                    $"riderAfter=({afterRider.x:F1},{afterRider.y:F1}) " +
                                    $"mountBefore=({beforeMountPosition.x:F1},{beforeMountPosition.y:F1}) " +
                                    $"mountAfter=({afterMountPosition.x:F1},{afterMountPosition.y:F1}) " +
                                    $"host=({hostPosition.x:F1},{hostPosition.y:F1})";
                            }
                        }
                        // Per-entry line written on every 20th sequence. Once the MOUNTED line has
                        // been written in a batch, it is skipped for every later mounted entry in
                        // that batch.
                        if (packet.SequenceNumber % 20 == 0 && !mountedBatchLogged)
                        {
                            DiagnosticLog2.WriteLine(
                                $"[CLIENT SPNATIVE POS-MOUNT] hostIdx={entry.AgentIndex} " +
                                $"char={agent.Character?.StringId ?? "?"} " +
                                $"path={mountedPath} " +
                                $"hostPos=({hostPosition.x:F2},{hostPosition.y:F2},{hostPosition.z:F2}) " +
                                $"localBefore=({beforeRider.x:F2},{beforeRider.y:F2}) " +
                                $"localAfter=({agent.Position.x:F2},{agent.Position.y:F2}) " +
                                $"hostLook={entry.LookAngle:F2} " +
                                $"yawErr={NormalizeAngleRadians(beforeRiderYaw - entry.LookAngle):F2}->{NormalizeAngleRadians(agent.MovementDirectionAsAngle - entry.LookAngle):F2} " +
                                $"hasMount={agent.HasMount} seq={packet.SequenceNumber}");
                        }
                        // The force-remount marker is cleared once the rider has lost its mount,
                        // so later batches stop treating it as force-remounted.
                        if (isForceRemounted && agent.MountAgent == null)
                            _forceRemountedRiders.Remove(agent);
                    }
                    else if (IsTaldarixFootLocomotionTarget(agent, _clientOwnedAgents))
                    {
                        // Foot replay path for unmounted agents. Like the mounted replay, it
                        // records the receive time and logs gaps of 0.35 s or more, at most once
                        // per second.
                        usedTaldarixFoot = true;
                        EnsureTaldarixFootPuppetController(agent, entry.AgentIndex);
                        ApplyTaldarixFootLocomotion(
                            agent,
                            entry,
                            0f,
                            missionNowForBatchDiagnostics,
                            out bool softFootCorrection,
                            out bool hardFootCorrection,
                            out float footCorrection);
                        if (_latestTaldarixFootReplayByHostIndex.TryGetValue(
                                entry.AgentIndex,
                                out AgentStateRecord previousFoot))
                        {
                            float receiveGap = Math.Max(
                                0f,
                                missionNowForBatchDiagnostics - previousFoot.StateTimer);
                            if (receiveGap >= 0.35f &&
                                missionNowForBatchDiagnostics -
                                _taldarixFootReceiveGapLastLogSec >= 1f)
                            {
                                _taldarixFootReceiveGapLastLogSec =
                                    missionNowForBatchDiagnostics;
                                float localSpeed = PlanarSpeed(agent.MovementVelocity);
                                float hostSpeed = PlanarSpeed(new Vec2(
                                    entry.VelocityX,
                                    entry.VelocityY));
                                DiagnosticLog2.WriteLine(
                                    $"[CLIENT SPNATIVE TALDARIX-FOOT-GAP] hostIdx={entry.AgentIndex} " +
                                    $"char={agent.Character?.StringId ?? "?"} gap={receiveGap:F2}s " +
                                    $"seq={packet.SequenceNumber} " +
                                    $"drift={PlanarDistance(agent.Position, hostPosition):F2}m " +
                                    $"yawErr={NormalizeAngleRadians(agent.MovementDirectionAsAngle - entry.LookAngle):F2} " +
                                    $"localSpeed={localSpeed:F2} hostSpeed={hostSpeed:F2} " +
                                    $"hostVel=({entry.VelocityX:F2},{entry.VelocityY:F2}) " +
                                    $"mvi=({entry.MoveInputX / 127f:F2},{entry.MoveInputY / 127f:F2}) " +
                                    $"flags=0x{entry.MovementFlags:X} events=0x{entry.EventControlFlags:X}");
                            }
                        }
                        _latestTaldarixFootReplayByHostIndex[entry.AgentIndex] = new AgentStateRecord
                        {
                            StateEntry = entry,
                            StateTimer = missionNowForBatchDiagnostics
                        };
                        taldarixFootApplied++;
                        if (softFootCorrection)
                            taldarixFootSoft++;
                        if (hardFootCorrection)
                            taldarixFootHard++;
                        if (footCorrection > taldarixFootWorst)
                            taldarixFootWorst = footCorrection;
                    }
                    else
                    {
                        // Leaving the Taldarix foot path drops its replay and soft-correction
                        // state.
                        _latestTaldarixFootReplayByHostIndex.Remove(entry.AgentIndex);
                        _taldarixSoftCorrectionByHostIndex.Remove(entry.AgentIndex);
                        // Plain foot path: within the large-drift threshold, the agent is
                        // teleported onto the host position. Beyond it an emergency glide is
                        // queued, unless the session disables emergency teleports, in which case
                        // the agent is teleported as well.
                        Vec3 localPosition = agent.Position;
                        float foot_dx = hostPosition.x - localPosition.x;
                        float foot_dy = hostPosition.y - localPosition.y;
                        float footDriftSq = foot_dx * foot_dx + foot_dy * foot_dy;
                        if (footDriftSq > LargeDriftThresholdSquared && !CoopSession.DisableSpNativeEmergencyTeleport)
                        {
                            QueueEmergencyGlide(
                                agent,
                                entry.AgentIndex,
                                hostPosition,
                                entry.LookAngle,
                                entry.VelocityX,
                                entry.VelocityY,
                                "foot-direct-catchup");
                            hardCorrectionQueued = true;
                            // The host motion intent is applied alongside the queued glide.
                            ApplyReplicatedAgentMotionIntent(agent, entry, 0f);
                            largeDriftDirectSnaps++;
                        }
                        else
                        {
                            NativeBreadcrumbs.LogCall(
                                "client",
                                "StateBatch.TeleportToPosition",
                                agent,
                                entry.AgentIndex,
                                "",
                                false);
                            agent.TeleportToPosition(hostPosition);
                            ApplyReplicatedAgentMotionIntent(agent, entry, 0f);
                        }
                    }

                    // Only unmounted agents get a pose snapshot. Its Speed and Heading fields
                    // receive the host velocity X and Y, and Elevation receives the current
                    // mission time.
                    if (!hasMountedAgent)
                        _latestPositionSnapshot[entry.AgentIndex] = new AgentPoseSnapshot
                        {
                            Position = hostPosition,
                            Speed = entry.VelocityX,
                            Heading = entry.VelocityY,
                            Elevation = Mission.Current?.CurrentTime ?? 0f
                        };

                    // The post-apply check covers only the non-replay paths, only inside the
                    // correction window, and only when no glide was already queued for this entry.
                    // Drift is re-read after the path has run.
                    if (!usedTaldarixFoot && !usedTaldarixMounted &&
                        shouldTrackDriftCorrections &&
                        !hardCorrectionQueued)
                    {
                        Vec3 currentPosition = agent.Position;
                        float dx_post = currentPosition.x - hostPosition.x;
                        float dy_post = currentPosition.y - hostPosition.y;
                        float postDriftSq = dx_post * dx_post + dy_post * dy_post;
                        // Beyond the small threshold, each kind of agent is handled separately:
                        // mounted riders, force-remounted riders through their mount, and all
                        // others only once past the large threshold.
                        if (postDriftSq > DriftThresholdSquared)
                        {
                            if (hasMountedAgent && missionScene != null && !isForceRemounted)
                            {
                                if (postDriftSq > LargeDriftThresholdSquared)
                                {
                                    if (CoopSession.DisableSpNativeEmergencyTeleport)
                                    {
                                        DiagnosticLog2.WriteLine(
                                            $"[CLIENT SPNATIVE DEBUG-GATE] emergency-teleport suppressed hostIdx={entry.AgentIndex} " +
                                            $"reason=mounted-emergency dist={(float)Math.Sqrt(postDriftSq):F1}m");
                                    }
                                    else
                                    {
                                        QueueEmergencyGlide(
                                            agent,
                                            entry.AgentIndex,
                                            hostPosition,
                                            entry.LookAngle,
                                            entry.VelocityX,
                                            entry.VelocityY,
                                            "mounted-emergency");
                                        hardCorrectionQueued = true;
                                        largeDriftDirectSnaps++;
                                    }
                                }
                                else if (!_pendingEmergencyGlides.ContainsKey(agent))
                                {
                                    // A scripted snap to the exact host position is sent only
                                    // while no emergency glide is pending for the agent, so it
                                    // does not cut across the glide.
                                    WorldPosition wp = new WorldPosition(
                                        missionScene, UIntPtr.Zero, hostPosition, false);
                                    NativeBreadcrumbs.LogCall(
                                        "client",
                                        "StateBatch.MountedSnap.SetScriptedPositionAndDirection",
                                        agent,
                                        entry.AgentIndex,
                                        "",
                                        false);
                                    agent.SetScriptedPositionAndDirection(
                                        ref wp, entry.LookAngle, true);
                                }
                            }
                            else if (isForceRemounted && missionScene != null &&
                                agent.MountAgent != null)
                            {
                                // For a force-remounted rider, both the glide and the snap act on
                                // the mount agent instead of the rider.
                                if (postDriftSq > LargeDriftThresholdSquared && !CoopSession.DisableSpNativeEmergencyTeleport)
                                {
                                    QueueEmergencyGlide(
                                        agent,
                                        entry.AgentIndex,
                                        hostPosition,
                                        entry.LookAngle,
                                        entry.VelocityX,
                                        entry.VelocityY,
                                        "force-remounted-emergency");
                                    hardCorrectionQueued = true;
                                    largeDriftDirectSnaps++;
                                }
                                else if (!_pendingEmergencyGlides.ContainsKey(agent))
                                {
                                    WorldPosition wp = new WorldPosition(
                                        missionScene, UIntPtr.Zero, hostPosition, false);
                                    NativeBreadcrumbs.LogCall(
                                        "client",
                                        "StateBatch.ForceRemountedMount.SetScriptedPositionAndDirection",
                                        agent.MountAgent,
                                        entry.AgentIndex,
                                        "",
                                        true);
                                    agent.MountAgent.SetScriptedPositionAndDirection(
                                        ref wp, entry.LookAngle, true);
                                }
                            }
                            else if (postDriftSq > LargeDriftThresholdSquared)
                            {
                                // Other agents are corrected only past the large threshold. When
                                // emergency teleports are disabled, this continue also skips the
                                // look-angle and input caching and the applied count for this
                                // entry.
                                if (CoopSession.DisableSpNativeEmergencyTeleport)
                                {
                                    DiagnosticLog2.WriteLine(
                                        $"[CLIENT SPNATIVE DEBUG-GATE] emergency-teleport suppressed hostIdx={entry.AgentIndex} " +
                                        $"reason=emergency dist={(float)Math.Sqrt(postDriftSq):F1}m");
                                    continue;
                                }
                                QueueEmergencyGlide(
                                    agent,
                                    entry.AgentIndex,
                                    hostPosition,
                                    entry.LookAngle,
                                    entry.VelocityX,
                                    entry.VelocityY,
                                    "emergency");
                                hardCorrectionQueued = true;
                                ApplyReplicatedAgentMotionIntent(agent, entry, 0f);
                                largeDriftDirectSnaps++;
                            }
                        }
                    }

                    // Taldarix paths manage look and input themselves, so these caches are written
                    // only for the other paths.
                    if (!usedTaldarixFoot && !usedTaldarixMounted)
                    {
                        _latestLookAngle[entry.AgentIndex] = entry.LookAngle;
                    }

                    // Host input is written straight onto the agent and cached per host index.
                    // Move input is carried scaled by 127, so 127 maps to 1.0 and -64 to about
                    // -0.50.
                    if (!_clientOwnedAgents.Contains(agent) && !usedTaldarixFoot && !usedTaldarixMounted)
                    {
                        Agent.MovementControlFlag replicatedFlags =
                            (Agent.MovementControlFlag)(int)entry.MovementFlags;
                        Vec2 replicatedMoveInput = new Vec2(
                            entry.MoveInputX / 127f,
                            entry.MoveInputY / 127f);
                        Vec3 replicatedLookDirection;
                        // An all-zero look vector means no vector was sent, so the direction is
                        // rebuilt from the yaw and a pitch sent in thousandths of a radian.
                        // Example: yaw 0 and LookPitchQ 500 give a pitch of 0.5 rad and a
                        // direction of about (0.88, 0, 0.48).
                        if (entry.LookDirX != 0f || entry.LookDirY != 0f || entry.LookDirZ != 0f)
                        {
                            replicatedLookDirection = new Vec3(
                                entry.LookDirX,
                                entry.LookDirY,
                                entry.LookDirZ,
                                -1f);
                        }
                        else
                        {
                            float yawRecv = entry.LookAngle;
                            float pitchRecv = entry.LookPitchQ / 1000f;
                            float cosPRecv = (float)Math.Cos(pitchRecv);
                            replicatedLookDirection = new Vec3(
                                (float)Math.Cos(yawRecv) * cosPRecv,
                                (float)Math.Sin(yawRecv) * cosPRecv,
                                (float)Math.Sin(pitchRecv),
                                -1f);
                        }
                        if (_controllingPlayerIdByHostIndex.TryGetValue(
                                entry.AgentIndex,
                                out byte replicatedControllingPlayerId) &&
                            replicatedControllingPlayerId == 0)
                        {
                            continue;
                        }
                        // Flags, move input and look direction are set together, and the same
                        // values are cached, so the cache matches what was last written to the
                        // agent.
                        agent.MovementFlags = replicatedFlags;
                        agent.MovementInputVector = replicatedMoveInput;
                        agent.LookDirection = replicatedLookDirection;
                        _latestReplicatedInput[entry.AgentIndex] = new ReplicatedInput
                        {
                            ControlFlags = replicatedFlags,
                            Direction2D = replicatedMoveInput,
                            Direction3D = replicatedLookDirection
                        };

                        // A verbose check on every 10th sequence compares the agent's current
                        // actions with the host's. Any error while reading them is swallowed so
                        // that logging cannot fail the entry.
                        if (CoopSession.EnableVerboseLogging &&
                            packet.SequenceNumber % 10 == 0)
                        {
                            try
                            {
                                var ca0 = agent.GetCurrentAction(0);
                                int a0Idx = ca0.Index;
                                ca0 = agent.GetCurrentAction(1);
                                int a1Idx = ca0.Index;
                                DiagnosticLog2.WriteLine(
                                    $"[NET] [CLIENT SPNATIVE VERIFY] hostIdx={entry.AgentIndex} " +
                                    $"controller={agent.Controller} " +
                                    $"flags=0x{(uint)(int)replicatedFlags:X4} " +
                                    $"mvi=({replicatedMoveInput.x:F2},{replicatedMoveInput.y:F2}) " +
                                    $"a0={a0Idx}(want={entry.Action0Idx}) " +
                                    $"a1={a1Idx}(want={entry.Action1Idx}) " +
                                    $"actionType0={agent.GetCurrentActionType(0)} " +
                                    $"actionType1={agent.GetCurrentActionType(1)} " +
                                    $"actionStage1={agent.GetCurrentActionStage(1)} " +
                                    $"events=0x{(uint)(int)agent.EventControlFlags:X4} " +
                                    $"hasMount={agent.HasMount}");
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Counts entries that completed one of the paths after the intent checks.
                    applied++;
                }
                catch (Exception ex)
                {
                    // An exception skips the rest of this entry, including its applied count, and
                    // the batch continues with the next entry.
                    DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE] State apply idx={entry.AgentIndex} failed: {ex.Message}");
                }
            }

            // The bucket accumulation receives this batch's samples together with its catch-up and
            // glide counts.
            if (driftSamples != null &&
                EnableDriftBucketDiagnostics)
            {
                AccumulateDriftBucket(
                    missionNowForBatchDiagnostics,
                    packet.SequenceNumber,
                    driftSamples,
                    catchupApplied,
                    catchupRunApplied,
                    catchupCombatSkipped,
                    catchupSuppressed,
                    largeDriftDirectSnaps);
            }

            // Per-sample drift lines are written only while the drift window is open, after the
            // bucket step has seen the same samples.
            if (driftSamples != null && logDriftThisBatch)
                LogDriftDiagnostics(packet.SequenceNumber, driftSamples);

            // The debug-gate summaries are written only on every 20th sequence, and only when
            // something was suppressed.
            if (stateMovementSuppressed > 0 && packet.SequenceNumber % 20 == 0)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DEBUG-GATE] state-movement suppressed seq={packet.SequenceNumber} " +
                    $"count={stateMovementSuppressed} skippedMain={skippedLocalMain} missing={missing} " +
                    $"bound={_agentsByHostIndex.Count}");
            }
            if (CoopSession.DisableSpNativeFootCatchup && catchupSuppressed > 0 && packet.SequenceNumber % 20 == 0)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DEBUG-GATE] foot-catchup suppressed seq={packet.SequenceNumber} " +
                    $"count={catchupSuppressed}");
            }
            // The Taldarix summaries are throttled by mission time to one line per second.
            if (taldarixFootApplied > 0 &&
                missionNowForBatchDiagnostics - _taldarixFootSummaryLastLogSec >= 1f)
            {
                _taldarixFootSummaryLastLogSec = missionNowForBatchDiagnostics;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE TALDARIX-FOOT] seq={packet.SequenceNumber} " +
                    $"applied={taldarixFootApplied} clientOwned={taldarixFootClientOwned} " +
                    $"soft={taldarixFootSoft} hard={taldarixFootHard} worstCorrection={taldarixFootWorst:F2}m");
            }
            if (taldarixMountedApplied > 0 &&
                missionNowForBatchDiagnostics - _taldarixMountedSummaryLastLogSec >= 1f)
            {
                _taldarixMountedSummaryLastLogSec = missionNowForBatchDiagnostics;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE TALDARIX-MOUNTED] seq={packet.SequenceNumber} " +
                    $"applied={taldarixMountedApplied} clientOwned={taldarixMountedClientOwned} " +
                    $"soft={taldarixMountedSoft} " +
                    $"hard={taldarixMountedHard} worstCorrection={taldarixMountedWorst:F2}m");
            }
            // Aggregate the per-entry correction churn into one ~1s summary.
            bool correctionOccurred = catchupApplied > 0 || catchupCombatSkipped > 0 ||
                catchupSuppressed > 0 || catchupRunApplied > 0 ||
                largeDriftDirectSnaps > 0;
            // Written only inside the correction window, when at least one catch-up, run
            // promotion, combat skip, suppression or queued glide happened, and at most once per
            // CatchupSummaryLogIntervalSec.
            if (shouldTrackDriftCorrections && correctionOccurred &&
                missionNowForBatchDiagnostics - _catchupSummaryLastLogSec >= CatchupSummaryLogIntervalSec)
            {
                _catchupSummaryLastLogSec = missionNowForBatchDiagnostics;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE CATCHUP] seq={packet.SequenceNumber} " +
                    $"soft={catchupApplied} gaitRun={catchupRunApplied} " +
                    $"combatSkip={catchupCombatSkipped} " +
                    $"catchupSuppressed={catchupSuppressed} largeQueued={largeDriftDirectSnaps} " +
                    $"pendingLarge={_pendingEmergencyGlides.Count}");
            }
            // Unlike the catch-up summary, this line has no time throttle and is written for every
            // qualifying batch.
            if (EnableDriftDiagnostics &&
                shouldTrackDriftCorrections)
            {
                if (correctionOccurred || localMainThreatsRouted > 0)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE DRIFT-CORR] seq={packet.SequenceNumber} " +
                        $"soft={catchupApplied} " +
                        $"combatSkip={catchupCombatSkipped} catchupSuppressed={catchupSuppressed} " +
                        $"localMainThreats={localMainThreatsRouted} hardSnaps={largeDriftDirectSnaps}");
                }
            }
            // Reports the single worst mounted sample kept above, on every 20th sequence.
            if (EnableMountedDirectionDiagnostics &&
                mountedDirectionSamples > 0 &&
                !string.IsNullOrEmpty(mountedWorstDriftDetails) &&
                packet.SequenceNumber % 20 == 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[NET] [CLIENT SPNATIVE MOUNT-DIR] seq={packet.SequenceNumber} " +
                    $"samples={mountedDirectionSamples} worst={mountedWorstDriftDetails}");
            }
            // Overall batch counts, written every 50th sequence in verbose mode.
            if (CoopSession.EnableVerboseLogging && packet.SequenceNumber % 50 == 0)
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE] State batch seq={packet.SequenceNumber} applied={applied} " +
                    $"skippedMain={skippedLocalMain} missing={missing} " +
                    $"stateMoveSuppressed={stateMovementSuppressed} " +
                    $"deploymentClientOwnedSkipped={deploymentClientOwnedSkipped}");

            // Clears every per-host-index cache that the replay and snapshot code reads, so a
            // suppressed or skipped agent resumes from fresh host data. The foot drift history and
            // the agent binding are kept.
            void ForgetReplicatedState(BattleAgentStateEntry stateEntry)
            {
                _latestPositionSnapshot.Remove(stateEntry.AgentIndex);
                _latestLookAngle.Remove(stateEntry.AgentIndex);
                _latestReplicatedInput.Remove(stateEntry.AgentIndex);
                _latestTaldarixFootReplayByHostIndex.Remove(stateEntry.AgentIndex);
                _latestTaldarixMountedReplayByHostIndex.Remove(stateEntry.AgentIndex);
                _taldarixSoftCorrectionByHostIndex.Remove(stateEntry.AgentIndex);
            }
        }
    }
}
