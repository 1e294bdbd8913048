/*
 * Handles the local player being downed in a co-op battle. It sends a player-down packet to the
 * host and then keeps the player's own agent in a pseudo-death: it stays alive at 1 health,
 * frozen, unmounted and parked near the battle boundary, while command passes to the AI.
 * EnterLocalMainPseudoDeath sets up the shared _localMainPseudoDeath* fields.
 * TickLocalMainPseudoDeathHold re-applies the hold on each call, and
 * ClearLocalMainPseudoDeathState resets those fields. Spectators never enter this state; their
 * controlled body is released instead. Static helpers at the end stop, release or hold agents and
 * mounts around dismount and remount, with breadcrumb logging before each native call.
 */
using BannerlordTogether.Network;
using System;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle;

public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
{
    /// <summary>
    /// Sends the packet, choosing SendRaw when forceOrderedReliable is set and
    /// SendRawReliableUnordered otherwise. healthAfterLocalHit and inflictedDamage are used only in
    /// the log line, not in the payload.
    /// </summary>
    private void TrySendClientPlayerDown(
        BattleClientPlayerDownPacket packet,
        Agent agent,
        float healthAfterLocalHit,
        int inflictedDamage,
        bool forceOrderedReliable = false)
    {
        // Each guard returns silently, so a caller gets no signal that nothing was sent when this
        // is not a client, not in a native battle, or has no connection.
        if (!CoopSession.IsClient)
            return;

        if (!CoopSession.InSpNativeBattle)
            return;

        if (CoopSession.Client == null)
            return;

        try
        {
            // Serialization sits inside the try as well, so a serializer exception is logged like
            // a send failure and never reaches the caller.
            byte[] payload = PacketSerializer.SerializeSpNativeBattleClientPlayerDown(packet);
            if (forceOrderedReliable)
                CoopSession.Client.SendRaw(payload);
            else
                CoopSession.Client.SendRawReliableUnordered(payload);

            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE PLAYER-DOWN] sent client-local down seq={packet.SequenceNumber} " +
                $"hostIdx={packet.AgentIndex} localIdx={agent.Index} " +
                $"affectorHostIdx={FormatAffectorIndex(packet.AffectorAgentIndex)} " +
                $"damage={inflictedDamage} healthAfterLocal={healthAfterLocalHit:F1}/{agent.HealthLimit:F1} " +
                $"ordered={forceOrderedReliable}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE PLAYER-DOWN] send failed hostIdx={packet.AgentIndex} " +
                $"seq={packet.SequenceNumber}: {ex.Message}");
        }
    }

    /// <summary>
    /// Acts only for spectators with a non-null agent.
    /// </summary>
    private void ReleaseSpectatorLocalBattleControlBodyForDown(
        ushort hostIndex,
        Agent agent,
        string reason)
    {
        if (!CoopSession.IsSpectator || agent == null)
            return;

        // The camera view is told first, before the control body is forgotten; if no view instance
        // exists, only the forget step runs.
        SpNativeBattleSpectatorCameraView.Instance?.ReleaseControlledAgentForLocalDown(
            agent,
            hostIndex,
            reason);
        ForgetSpectatorBattleControlBody(agent, reason);
    }

    /// <summary>
    /// Maps the agent that caused local damage to the host's agent index, with ushort.MaxValue
    /// meaning unknown. For example, a horse ridden by an agent mapped to host index 12 resolves to
    /// its rider and returns 12, and an unmapped affector returns ushort.MaxValue.
    /// </summary>
    private ushort GetHostIndexForLocalDamageAffector(Agent? affectorAgent)
    {
        if (affectorAgent == null)
            return ushort.MaxValue;

        if (affectorAgent.IsMount && affectorAgent.RiderAgent != null)
            affectorAgent = affectorAgent.RiderAgent;

        return _hostIndexByAgent.TryGetValue(affectorAgent, out var hostIndex)
            ? hostIndex
            : ushort.MaxValue;
    }

    /// <summary>
    /// True when the damage came from the local main agent, our hero agent, or a mount ridden by
    /// either of them.
    /// </summary>
    private bool IsLocalClientPlayerDamageAffector(Agent? affectorAgent)
    {
        if (affectorAgent == null)
            return false;

        // Falls back to _ourHeroAgent when the mission has no MainAgent; if both are null, no
        // affector can match.
        Agent? local = Mission.Current?.MainAgent ?? _ourHeroAgent;
        if (local == null)
            return false;

        if (ReferenceEquals(affectorAgent, local) || ReferenceEquals(affectorAgent, _ourHeroAgent))
            return true;

        return affectorAgent.IsMount &&
               affectorAgent.RiderAgent != null &&
               (ReferenceEquals(affectorAgent.RiderAgent, local) || ReferenceEquals(affectorAgent.RiderAgent, _ourHeroAgent));
    }

    /// <summary>
    /// Puts the local agent into pseudo-death. The setup runs only on the first call; repeat calls
    /// only re-mark the host index as dead, re-pin health at 1 and tick the hold again.
    /// </summary>
    private void EnterLocalMainPseudoDeath(ushort hostIndex, Agent? agent, BattleAgentDeathPacket packet)
    {
        if (agent == null)
            return;

        // Spectators are refused. Any leftover hold state is cleared so a later tick does not park
        // a body that is not the player's.
        if (CoopSession.IsSpectator)
        {
            ReleaseSpectatorLocalBattleControlBodyForDown(hostIndex, agent, "blocked-spectator-pseudo-death");
            ClearLocalMainPseudoDeathState();
            DiagnosticLog2.WriteLine(
                "[CLIENT SPNATIVE PLAYER-DOWN] blocked spectator pseudo-death path " +
                $"hostIdx={hostIndex} localIdx={agent.Index} packetState={(AgentState)packet.AgentState} " +
                $"isKilled={packet.IsKilled}");
            return;
        }

        // Timers are reset to -1, which the throttled helpers read as "never done", so the next
        // tick logs and re-releases at once. The camera frame is captured before the park position
        // is computed and before anything moves, so the frame shows where the player fell.
        if (!_localMainPseudoDead)
        {
            CaptureLocalMainPseudoDeathCameraFrame(agent);
            _localMainPseudoDeathHoldPosition = ComputeLocalMainPseudoDeathParkPosition(agent);
            _localMainPseudoDeathHoldPositionSet = true;
            _localMainPseudoDeathLastDiagTime = -1f;
            _localMainPseudoDeathLastMessageTime = -1f;
            _localMainPseudoDeathLastSergeantReleaseTime = -1f;
            _localMainPseudoDeathLastMountDetachLogTime = -1f;
            _localMainPseudoDeathSergeantsReleased = false;
            _localMainPseudoDeathAgent = agent;
            _localMainPseudoDeathMountAgent = agent.MountAgent;
            _localMainPseudoDead = true;

            float missionNow = Mission.Current?.CurrentTime ?? 0f;
            // force=true makes the first sergeant release and message bypass their throttle
            // intervals.
            EnsureLocalMainCommandReleasedToSergeants(agent, missionNow, true);
            ShowLocalMainPseudoDeathMessage(missionNow, true);
        }

        _deadHostAgentIndices.Add(hostIndex);
        // Recording 1 as the authoritative health keeps later health syncs from reporting the
        // downed agent at full health or zero.
        _authoritativeHealthByAgent[agent] = 1f;

        try
        {
            // Whenever HealthLimit is at least 1, this evaluates to exactly 1 (for example,
            // min(100, 1) = 1, then max(1, 1) = 1), keeping the agent alive. Engine exceptions are
            // swallowed.
            agent.Health = Math.Max(1f, Math.Min(agent.HealthLimit, 1f));
        }
        catch
        {
        }

        // Applies the freeze and park right away instead of waiting for the next tick.
        TickLocalMainPseudoDeathHold(Mission.Current?.CurrentTime ?? 0f);
        DiagnosticLog2.WriteLine(
            $"[CLIENT SPNATIVE PLAYER-DOWN] local MainAgent pseudo-death hostIdx={hostIndex} " +
            $"packetState={(AgentState)packet.AgentState} isKilled={packet.IsKilled} " +
            $"affectorIdx={FormatAffectorIndex(packet.AffectorAgentIndex)} " +
            $"hold=({_localMainPseudoDeathHoldPosition.x:F1},{_localMainPseudoDeathHoldPosition.y:F1},{_localMainPseudoDeathHoldPosition.z:F1}) " +
            $"health={agent.Health:F1}/{agent.HealthLimit:F1}");
    }

    /// <summary>
    /// Resets only the pseudo-death fields. Entries in _deadHostAgentIndices and
    /// _authoritativeHealthByAgent stay, and the agent is neither moved nor unpaused here.
    /// </summary>
    private void ClearLocalMainPseudoDeathState()
    {
        _localMainPseudoDead = false;
        _localMainPseudoDeathHoldPositionSet = false;
        _localMainPseudoDeathCameraFrameSet = false;
        _localMainPseudoDeathSergeantsReleased = false;
        _localMainPseudoDeathAgent = null;
        _localMainPseudoDeathMountAgent = null;
        _localMainPseudoDeathLastDiagTime = -1f;
        _localMainPseudoDeathLastMessageTime = -1f;
        _localMainPseudoDeathLastSergeantReleaseTime = -1f;
        _localMainPseudoDeathLastMountDetachLogTime = -1f;
    }

    /// <summary>
    /// The frame and version are written out even when the method returns false. The version rises
    /// with each successful capture, so a caller can spot a new snapshot.
    /// </summary>
    public bool TryGetLocalMainPseudoDeathCameraFrame(out MatrixFrame frame, out int version)
    {
        frame = _localMainPseudoDeathCameraFrame;
        version = _localMainPseudoDeathCameraFrameVersion;
        return _localMainPseudoDead && _localMainPseudoDeathCameraFrameSet;
    }

    /// <summary>
    /// Re-applies the hold on each call, but only while pseudo-dead.
    /// </summary>
    private void TickLocalMainPseudoDeathHold(float missionNow)
    {
        if (!_localMainPseudoDead)
            return;

        // Prefers the agent recorded on entry, then our hero, then the mission's MainAgent.
        Agent? agent = _localMainPseudoDeathAgent ?? _ourHeroAgent ?? Mission.Current?.MainAgent;
        if (CoopSession.IsSpectator)
        {
            // If no host mapping exists, hostIndex stays ushort.MaxValue and is logged as unknown.
            ushort hostIndex = ushort.MaxValue;
            if (agent != null)
                TryGetHostIndexForAgent(agent, out hostIndex);

            if (agent != null)
                ReleaseSpectatorLocalBattleControlBodyForDown(hostIndex, agent, "spectator-pseudo-death-tick");
            ClearLocalMainPseudoDeathState();
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] cleared spectator pseudo-death hold hostIdx={FormatAffectorIndex(hostIndex)} localIdx={(agent != null ? agent.Index.ToString() : "null")}");
            return;
        }

        // An inactive or missing agent returns without clearing state, so the hold resumes if the
        // agent becomes active again.
        if (agent == null || !agent.IsActive())
            return;

        // Non-forced calls here are throttled by their own intervals, so steady ticking does not
        // spam orders or messages.
        EnsureLocalMainCommandReleasedToSergeants(agent, missionNow, false);
        ShowLocalMainPseudoDeathMessage(missionNow, false);

        // Recomputes the park point if it was never set.
        if (!_localMainPseudoDeathHoldPositionSet)
        {
            _localMainPseudoDeathHoldPosition = ComputeLocalMainPseudoDeathParkPosition(agent);
            _localMainPseudoDeathHoldPositionSet = true;
        }

        try
        {
            // Clamps current health into [1, HealthLimit]. For example, 0.3 becomes 1, while 40
            // out of 100 stays 40.
            agent.Health = Math.Max(1f, Math.Min(agent.HealthLimit, agent.Health));
        }
        catch
        {
        }

        try
        {
            _authoritativeHealthByAgent[agent] = 1f;
        }
        catch
        {
        }

        // Zeroes movement input, movement and event flags and the speed limit, and pauses the AI,
        // for the rider and also for an active mount. The mount is remembered so it can still be
        // held after detaching.
        try
        {
            agent.DisableScriptedMovement();
            agent.MovementInputVector = Vec2.Zero;
            agent.MovementFlags = default(Agent.MovementControlFlag);
            agent.EventControlFlags = default(Agent.EventControlFlag);
            agent.SetMaximumSpeedLimit(0f, false);
            agent.SetIsAIPaused(true);
            Agent? mount = agent.MountAgent;
            if (mount != null && mount.IsActive())
            {
                _localMainPseudoDeathMountAgent = mount;
                mount.DisableScriptedMovement();
                mount.MovementInputVector = Vec2.Zero;
                mount.MovementFlags = default(Agent.MovementControlFlag);
                mount.SetMaximumSpeedLimit(0f, false);
                mount.SetIsAIPaused(true);
            }
        }
        catch
        {
        }

        // Unseats the rider so rider and mount can be parked separately.
        TryDetachLocalMainPseudoDeathMount(agent, missionNow);

        // Re-parks when either the rider or the remembered mount has drifted past the threshold.
        // Squared lengths are compared, so no square root is needed.
        Vec3 delta = agent.Position - _localMainPseudoDeathHoldPosition;
        Agent? parkedMount = _localMainPseudoDeathMountAgent;
        bool mountNeedsHold = parkedMount != null &&
                              parkedMount.IsActive() &&
                              (parkedMount.Position - GetLocalMainPseudoDeathMountHoldPosition()).LengthSquared > LocalMainPseudoDeathReparkDistanceSquared;
        if (delta.LengthSquared > LocalMainPseudoDeathReparkDistanceSquared || mountNeedsHold)
        {
            try
            {
                // Falls back to the remembered mount because after detaching, MountAgent may be
                // null. The mount is teleported first, then the rider.
                Agent? mount = agent.MountAgent ?? _localMainPseudoDeathMountAgent;
                Vec3 mountHoldPosition = GetLocalMainPseudoDeathMountHoldPosition();
                if (mount != null && mount.IsActive())
                {
                    mount.TeleportToPosition(mountHoldPosition);
                    mount.SetMaximumSpeedLimit(0f, false);
                    mount.SetIsAIPaused(true);
                }
                agent.TeleportToPosition(_localMainPseudoDeathHoldPosition);
                agent.SetMaximumSpeedLimit(0f, false);
                agent.SetIsAIPaused(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] hold teleport failed: {ex.Message}");
            }
        }

        // Logs the hold state at most once every 5 seconds of mission time; -1 forces the first
        // log.
        if (_localMainPseudoDeathLastDiagTime < 0f || missionNow - _localMainPseudoDeathLastDiagTime >= 5f)
        {
            _localMainPseudoDeathLastDiagTime = missionNow;
            Vec3 pos = agent.Position;
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE PLAYER-DOWN] hold tick health={agent.Health:F1}/{agent.HealthLimit:F1} " +
                $"pos=({pos.x:F1},{pos.y:F1},{pos.z:F1}) " +
                $"hold=({_localMainPseudoDeathHoldPosition.x:F1},{_localMainPseudoDeathHoldPosition.y:F1},{_localMainPseudoDeathHoldPosition.z:F1}) " +
                $"mountHold=({GetLocalMainPseudoDeathMountHoldPosition().x:F1},{GetLocalMainPseudoDeathMountHoldPosition().y:F1},{GetLocalMainPseudoDeathMountHoldPosition().z:F1}) " +
                $"mounted={agent.HasMount}");
        }
    }

    /// <summary>
    /// Snapshots the mission camera (identity when there is no mission) as the fixed view for the
    /// downed player.
    /// </summary>
    private void CaptureLocalMainPseudoDeathCameraFrame(Agent agent)
    {
        try
        {
            Mission? mission = Mission.Current;
            if (mission != null)
                _localMainPseudoDeathCameraFrame = mission.GetCameraFrame();
            else
                _localMainPseudoDeathCameraFrame = MatrixFrame.Identity;

            // Guard against invalid camera snapshots during unit-to-front transitions.
            // If the captured camera origin is far from the local agent,
            // replace it with a point above the dying agent's eyes.
            if (!IsFinite(_localMainPseudoDeathCameraFrame.origin) ||
                (_localMainPseudoDeathCameraFrame.origin - agent.Position).LengthSquared > 10000f)
            {
                // Example: a captured origin 150 m away gives 22500 > 10000, the square of 100 m,
                // so the frame is replaced by an identity rotation placed 2.5 above the agent's
                // eyes.
                _localMainPseudoDeathCameraFrame = MatrixFrame.Identity;
                _localMainPseudoDeathCameraFrame.origin = agent.GetEyeGlobalPosition();
                _localMainPseudoDeathCameraFrame.origin.z += 2.5f;
            }

            _localMainPseudoDeathCameraFrameSet = true;
            // The version is bumped only on success. On an exception the frame is marked unset and
            // the old version stays.
            _localMainPseudoDeathCameraFrameVersion++;
            Vec3 origin = _localMainPseudoDeathCameraFrame.origin;
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE PLAYER-DOWN] captured death camera frame " +
                $"version={_localMainPseudoDeathCameraFrameVersion} " +
                $"origin=({origin.x:F1},{origin.y:F1},{origin.z:F1}) " +
                $"agent=({agent.Position.x:F1},{agent.Position.y:F1},{agent.Position.z:F1})");
        }
        catch (Exception ex)
        {
            _localMainPseudoDeathCameraFrameSet = false;
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] capture death camera frame failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Rejects any NaN or infinite component.
    /// </summary>
    private static bool IsFinite(Vec3 value)
    {
        return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
               !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Chooses where to park the downed body. With no mission, it is the agent's own position. With
    /// no usable bounds, it is the agent's xy position dropped onto the ground. Otherwise it is one
    /// of the four bound corners, each inset by 6.
    /// </summary>
    private Vec3 ComputeLocalMainPseudoDeathParkPosition(Agent agent)
    {
        Mission? mission = Mission.Current;
        Vec3 agentPosition = agent.Position;
        if (mission == null)
            return agentPosition;

        if (!TryGetPseudoDeathParkBounds(mission, out float minX, out float minY, out float maxX, out float maxY))
            return ProjectPseudoDeathParkToGround(mission, new Vec2(agentPosition.x, agentPosition.y), agentPosition.z);

        Vec2 battleCenter = ComputePseudoDeathBattleCenter(mission, agent);
        Vec2 playerPosition = new(agentPosition.x, agentPosition.y);

        const float edgePadding = 6f;
        Vec2[] edgeCandidates = new[]
        {
            new Vec2(minX + edgePadding, minY + edgePadding),
            new Vec2(maxX - edgePadding, minY + edgePadding),
            new Vec2(maxX - edgePadding, maxY - edgePadding),
            new Vec2(minX + edgePadding, maxY - edgePadding)
        };

        Vec2 bestCandidate = edgeCandidates[0];
        float bestScore = float.MinValue;
        foreach (Vec2 candidate in edgeCandidates)
        {
            // Each corner is first pulled toward the battle center so that it lands inside the
            // boundary.
            Vec2 inside = NudgePseudoDeathParkPointInside(mission, candidate, battleCenter);
            // Prefer edges far from the battle center, with some weight on distance from the downed player.
            // This keeps the body inside the battle boundary instead of beyond it.
            float score = DistanceSquared(inside, battleCenter) + DistanceSquared(inside, playerPosition) * 0.25f;
            if (score > bestScore)
            {
                bestScore = score;
                bestCandidate = inside;
            }
        }

        // The ground projection keeps the agent's current height if no ground height can be found.
        Vec3 park = ProjectPseudoDeathParkToGround(mission, bestCandidate, agentPosition.z);
        DiagnosticLog2.WriteLine(
            $"[CLIENT SPNATIVE PLAYER-DOWN] selected boundary park " +
            $"from=({agentPosition.x:F1},{agentPosition.y:F1},{agentPosition.z:F1}) " +
            $"center=({battleCenter.x:F1},{battleCenter.y:F1}) " +
            $"bounds=({minX:F1},{minY:F1})-({maxX:F1},{maxY:F1}) " +
            $"park=({park.x:F1},{park.y:F1},{park.z:F1})");
        return park;
    }

    /// <summary>
    /// Tries the mission's oriented boundary box first, then the scene bounding box. Each attempt
    /// swallows its own exceptions. On false, all outputs are 0.
    /// </summary>
    private bool TryGetPseudoDeathParkBounds(Mission mission, out float minX, out float minY, out float maxX, out float maxY)
    {
        minX = minY = maxX = maxY = 0f;

        try
        {
            if (mission.Boundaries != null && mission.Boundaries.Count > 0)
            {
                mission.Boundaries.GetOrientedBoundariesBox(out Vec2 min, out Vec2 max, 0f);
                if (IsUsableBounds(min.x, min.y, max.x, max.y))
                {
                    minX = min.x;
                    minY = min.y;
                    maxX = max.x;
                    maxY = max.y;
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            if (mission.Scene != null)
            {
                mission.Scene.GetBoundingBox(out Vec3 min, out Vec3 max);
                if (IsUsableBounds(min.x, min.y, max.x, max.y))
                {
                    minX = min.x;
                    minY = min.y;
                    maxX = max.x;
                    maxY = max.y;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Both axes must span more than 18 so that a 6 inset on each side still leaves more than 6 of
    /// room. For example, 20 × 30 passes and 18 × 100 fails.
    /// </summary>
    private static bool IsUsableBounds(float minX, float minY, float maxX, float maxY)
    {
        if (float.IsNaN(minX) || float.IsNaN(minY) || float.IsNaN(maxX) || float.IsNaN(maxY))
            return false;

        if (float.IsInfinity(minX) || float.IsInfinity(minY) || float.IsInfinity(maxX) || float.IsInfinity(maxY))
            return false;

        return (maxX - minX > 18f) && (maxY - minY > 18f);
    }

    /// <summary>
    /// Averages the xy positions of active, non-mount agents with health above 0.01, leaving out
    /// the local agent and its mount.
    /// </summary>
    private Vec2 ComputePseudoDeathBattleCenter(Mission mission, Agent localAgent)
    {
        float sumX = 0f;
        float sumY = 0f;
        int activeCount = 0;
        Agent? localMount = localAgent.MountAgent ?? _localMainPseudoDeathMountAgent;

        try
        {
            foreach (Agent? other in mission.Agents)
            {
                if (other == null || ReferenceEquals(other, localAgent) || ReferenceEquals(other, localMount))
                    continue;

                if (!other.IsActive() || other.IsMount)
                    continue;

                if (other.Health <= 0.01f)
                    continue;

                sumX += other.Position.x;
                sumY += other.Position.y;
                activeCount++;
            }
        }
        catch
        {
        }

        // With no other agents counted, the player's own position serves as the center.
        if (activeCount == 0)
            return new Vec2(localAgent.Position.x, localAgent.Position.y);

        // If enumeration threw partway through, the agents counted so far are still averaged.
        return new Vec2(sumX / activeCount, sumY / activeCount);
    }

    /// <summary>
    /// Pulls the candidate inward by the inset. If that point is outside the boundary, it retries
    /// from the closest boundary position. If both checks fail or throw, it returns the last
    /// computed point, which may lie outside.
    /// </summary>
    private Vec2 NudgePseudoDeathParkPointInside(Mission mission, Vec2 candidate, Vec2 center)
    {
        Vec2 inside = NudgeToward(candidate, center, LocalMainPseudoDeathParkBoundaryInset);
        try
        {
            if (mission.IsPositionInsideBoundaries(inside))
                return inside;

            inside = NudgeToward(mission.GetClosestBoundaryPosition(candidate), center, LocalMainPseudoDeathParkBoundaryInset);
            if (mission.IsPositionInsideBoundaries(inside))
                return inside;
        }
        catch
        {
        }

        return inside;
    }

    /// <summary>
    /// Moves from toward to by distance. For example, from (0,0) toward (3,4) by 2 gives scale 2/5
    /// = 0.4 and the result (1.2,1.6). Points closer than about 0.03 apart return from unchanged.
    /// The step is not capped at the gap, so a distance longer than the gap moves past to.
    /// </summary>
    private static Vec2 NudgeToward(Vec2 from, Vec2 to, float distance)
    {
        float dx = to.x - from.x;
        float dy = to.y - from.y;
        float len2 = dx * dx + dy * dy;
        if (len2 <= 0.001f)
            return from;

        float scale = distance / MathF.Sqrt(len2);
        return new Vec2(from.x + dx * scale, from.y + dy * scale);
    }

    /// <summary>
    /// The height comes from the scene ground height plus an offset, or else the terrain height
    /// plus 0.35, or else fallbackZ. Exceptions keep whichever value was last set.
    /// </summary>
    private Vec3 ProjectPseudoDeathParkToGround(Mission mission, Vec2 point, float fallbackZ)
    {
        Vec3 candidate = new(point.x, point.y, fallbackZ, -1f);
        try
        {
            if (mission.Scene != null)
            {
                const BodyFlags bodyFlags = BodyFlags.CommonCollisionExcludeFlags;
                float groundHeight = mission.Scene.GetGroundHeightAtPosition(candidate, bodyFlags);
                if (!float.IsNaN(groundHeight) && !float.IsInfinity(groundHeight))
                {
                    candidate.z = groundHeight + LocalMainPseudoDeathParkGroundOffset;
                }
                else
                {
                    float terrainHeight = mission.Scene.GetTerrainHeight(point, true);
                    if (!float.IsNaN(terrainHeight) && !float.IsInfinity(terrainHeight))
                        candidate.z = terrainHeight + 0.35f;
                }
            }
        }
        catch
        {
        }

        return candidate;
    }

    /// <summary>
    /// Adds the same offset to x and y, so the mount sits diagonally from the rider at the offset
    /// times √2.
    /// </summary>
    private Vec3 GetLocalMainPseudoDeathMountHoldPosition()
    {
        Vec3 mountHold = _localMainPseudoDeathHoldPosition;
        mountHold.x += LocalMainPseudoDeathMountParkOffset;
        mountHold.y += LocalMainPseudoDeathMountParkOffset;
        return mountHold;
    }

    private static float DistanceSquared(Vec2 a, Vec2 b)
    {
        float dx = a.x - b.x;
        float dy = a.y - b.y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// The mount is remembered even when unseating cannot be attempted, so the hold keeps tracking
    /// it.
    /// </summary>
    private void TryDetachLocalMainPseudoDeathMount(Agent agent, float missionNow)
    {
        Agent? mount = agent.MountAgent;
        if (mount == null)
            return;

        _localMainPseudoDeathMountAgent = mount;
        if (SetMountAgentMethod == null)
            return;

        try
        {
            // Calls the stored method on the agent with a null argument to unseat the rider. The
            // success log is throttled to once every 2 seconds.
            SetMountAgentMethod.Invoke(agent, new object?[] { null });
            if (_localMainPseudoDeathLastMountDetachLogTime < 0f ||
                missionNow - _localMainPseudoDeathLastMountDetachLogTime >= 2f)
            {
                _localMainPseudoDeathLastMountDetachLogTime = missionNow;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE PLAYER-DOWN] detached local MainAgent mount for parking " +
                    $"localIdx={agent.Index} mountIdx={mount.Index}");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] mount detach for parking failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the downed message at most once per interval unless forced; -1 means it was never
    /// shown.
    /// </summary>
    private void ShowLocalMainPseudoDeathMessage(float missionNow, bool force)
    {
        if (!force &&
            _localMainPseudoDeathLastMessageTime >= 0f &&
            missionNow - _localMainPseudoDeathLastMessageTime < LocalMainPseudoDeathMessageIntervalSec)
        {
            return;
        }

        _localMainPseudoDeathLastMessageTime = missionNow;
        InformationManager.DisplayMessage(new InformationMessage(
            "[BT] you are dead",
            new TaleWorlds.Library.Color(1f, 0.85f, 0.35f, 1f)));
    }

    /// <summary>
    /// Hands command of the player's team to the AI, throttled unless forced.
    /// </summary>
    private void EnsureLocalMainCommandReleasedToSergeants(Agent agent, float missionNow, bool force)
    {
        if (agent == null)
            return;

        if (!force &&
            _localMainPseudoDeathLastSergeantReleaseTime >= 0f &&
            missionNow - _localMainPseudoDeathLastSergeantReleaseTime < LocalMainPseudoDeathSergeantReleaseIntervalSec)
        {
            return;
        }

        // The team comes from the agent, then our player team, then the mission's PlayerTeam; with
        // none of these, nothing is released.
        Team? team = agent.Team ?? _ourPlayerTeam ?? Mission.Current?.PlayerTeam;
        if (team == null)
            return;

        int clearedFormationOwners = 0;
        int aiControlledFormations = 0;

        // Each step has its own try, so a failing step is logged and the later steps still run.
        try
        {
            team.SetPlayerRole(false, true);
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] SetPlayerRole sergeant release failed: {ex.Message}");
        }

        try
        {
            Agent? heroAgent = _ourHeroAgent;
            foreach (Formation formation in team.FormationsIncludingEmpty)
            {
                if (formation == null)
                    continue;

                // Clears player ownership only for formations owned by this agent or the hero;
                // every non-null formation is still set to AI control.
                if (ReferenceEquals(formation.PlayerOwner, agent) ||
                    (heroAgent != null && ReferenceEquals(formation.PlayerOwner, heroAgent)))
                {
                    formation.PlayerOwner = null;
                    clearedFormationOwners++;
                }

                formation.SetControlledByAI(true, false);
                aiControlledFormations++;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] formation sergeant release failed: {ex.Message}");
        }

        try
        {
            team.DelegateCommandToAI();
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] DelegateCommandToAI failed: {ex.Message}");
        }

        // The timestamp advances even if some steps failed, so retries wait a full interval.
        _localMainPseudoDeathLastSergeantReleaseTime = missionNow;
        bool firstRelease = !_localMainPseudoDeathSergeantsReleased;
        _localMainPseudoDeathSergeantsReleased = true;
        // Logs the first release and forced ones only, not each throttled repeat.
        if (firstRelease || force)
        {
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE PLAYER-DOWN] released local command to sergeants " +
                $"team={team.Side} clearedOwners={clearedFormationOwners} aiControlled={aiControlledFormations} " +
                $"isPlayerGeneral={team.IsPlayerGeneral} isPlayerSergeant={team.IsPlayerSergeant} " +
                $"force={force}");
        }
    }

    /// <summary>
    /// Writes rider and mount state for dismount diagnostics only; it changes nothing.
    /// </summary>
    private static void LogDismountState(string stage, ushort hostIdx, Agent agent)
    {
        Agent? mount = agent.MountAgent;
        string mountInfo = "mount=null";
        if (mount != null)
        {
            Vec2 mountMoveVel = mount.MovementVelocity;
            mountInfo =
                $"mountActive={mount.IsActive()} mountPaused={mount.IsPaused} " +
                $"mountRiderIdx={mount.RiderAgent?.Index ?? -1} " +
                $"mountSpeed={mountMoveVel.Length:F2} " +
                $"mountAction0={mount.GetCurrentActionType(0)}";
        }
        DiagnosticLog2.WriteLine(
            $"[CLIENT SPNATIVE DISMOUNT] {stage} hostIdx={hostIdx} localIdx={agent.Index} " +
            $"char={agent.Character?.StringId ?? "?"} active={agent.IsActive()} " +
            $"hasMount={agent.HasMount} riderPaused={agent.IsPaused} " +
            $"events={(uint)agent.EventControlFlags:X} {mountInfo}");
    }

    /// <summary>
    /// Stops the agent's motion. pauseAi sets the pause state either way, so passing false
    /// unpauses. The speed clamp is optional.
    /// </summary>
    private static void StopAgentForDismount(Agent agent, bool pauseAi, bool clampSpeed = true)
    {
        NativeBreadcrumbs.LogCall(
            "client",
            "StopAgentForDismount.DisableScriptedMovement",
            agent,
            null,
            $"pauseAi={pauseAi} clampSpeed={clampSpeed}",
            false);
        agent.DisableScriptedMovement();
        agent.MovementInputVector = Vec2.Zero;
        agent.MovementFlags = default(Agent.MovementControlFlag);
        if (clampSpeed)
        {
            NativeBreadcrumbs.LogCall(
                "client",
                "StopAgentForDismount.SetMaximumSpeedLimit(0)",
                agent,
                null,
                $"pauseAi={pauseAi} clampSpeed={clampSpeed}",
                false);
            agent.SetMaximumSpeedLimit(0f, false);
        }
        agent.SetIsAIPaused(pauseAi);
    }

    /// <summary>
    /// Puts -1 back in place of the 0 speed clamp and sets the AI pause to pausedForHide.
    /// </summary>
    private static void RestoreAgentAfterDismountIntent(Agent agent, bool pausedForHide)
    {
        NativeBreadcrumbs.LogCall(
            "client",
            "RestoreAgentAfterDismountIntent.SetMaximumSpeedLimit(-1)",
            agent,
            null,
            $"pauseAi={pausedForHide}",
            false);
        agent.SetMaximumSpeedLimit(-1f, false);
        agent.SetIsAIPaused(pausedForHide);
    }

    /// <summary>
    /// Freezes the mount's motion and speed but leaves its AI unpaused, ready for a rider.
    /// </summary>
    private static void PrepareMountForRemount(Agent mount)
    {
        NativeBreadcrumbs.LogCall(
            "client",
            "PrepareMountForRemount.DisableScriptedMovement",
            mount,
            null,
            "",
            false);
        mount.DisableScriptedMovement();
        mount.MovementInputVector = Vec2.Zero;
        mount.MovementFlags = default(Agent.MovementControlFlag);
        NativeBreadcrumbs.LogCall(
            "client",
            "PrepareMountForRemount.SetMaximumSpeedLimit(0)",
            mount,
            null,
            "",
            false);
        mount.SetMaximumSpeedLimit(0f, false);
        mount.SetIsAIPaused(false);
    }

    /// <summary>
    /// Lifts the mount's speed clamp with -1, clears its input and keeps its AI unpaused.
    /// </summary>
    private static void ReleaseMountForRemount(Agent mount)
    {
        NativeBreadcrumbs.LogCall(
            "client",
            "ReleaseMountForRemount.SetMaximumSpeedLimit(-1)",
            mount,
            null,
            "",
            false);
        mount.SetMaximumSpeedLimit(-1f, false);
        mount.MovementInputVector = Vec2.Zero;
        mount.MovementFlags = default(Agent.MovementControlFlag);
        mount.SetIsAIPaused(false);
    }

    /// <summary>
    /// Teleports the mount first, then freezes it in place.
    /// </summary>
    private static void HoldDetachedMount(Agent mount, Vec3 holdPosition)
    {
        NativeBreadcrumbs.LogCall(
            "client",
            "HoldDetachedMount.TeleportToPosition",
            mount,
            null,
            $"pos=({holdPosition.x:F1},{holdPosition.y:F1},{holdPosition.z:F1})",
            true);
        mount.TeleportToPosition(holdPosition);
        PrepareMountForRemount(mount);
    }

    /// <summary>
    /// Adds the controller only when missing, so repeated calls never stack duplicates.
    /// </summary>
    private static void EnsureMountedPuppetController(Agent agent)
    {
        if (agent.GetController<SpNativeMountedPuppetController>() == null)
            agent.AddController(typeof(SpNativeMountedPuppetController));
    }
}
