using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Patches;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Spawn binding queue, pending deaths, emergency glides, local-main threat targets, the foot
    /// replay tick, formation membership snapshots and the client's shadow encounter.
    /// </summary>
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        // ── Spawns ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Binds a host spawn to a local agent at once, or queues it for DrainPendingSpawnLookups.
        /// A spawn for an index already bound to an active agent, or already dead, is ignored.
        /// </summary>
        public void HandleSpawn(BattleAgentSpawnPacket packet)
        {
            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
                return;
            if (_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent bound) && bound != null && bound.IsActive())
                return;
            if (TryBindHostIndex(packet))
                return;
            if (!_pendingSpawnLookupHostIndices.Add(packet.AgentIndex))
                return;
            _pendingSpawnLookups.Enqueue(packet);
            if (ShouldTraceLikelyReinforcementSpawn(packet) && _reinforcementTraceQueuedHostIndices.Add(packet.AgentIndex))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE REINFORCEMENT TRACE] queued " +
                    $"hostIdx={packet.AgentIndex} char={packet.CharacterStringId} hero={packet.HeroStringId} " +
                    $"team={packet.TeamSide} owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                    $"pending={_pendingSpawnLookups.Count}");
            }
        }

        /// <summary>
        /// Retries queued spawns, at most SpawnBindBudgetPerTick per tick; a spawn that still
        /// finds no local agent goes back to the end of the queue.
        /// </summary>
        private void DrainPendingSpawnLookups()
        {
            if (_pendingSpawnLookups.Count == 0)
            {
                _spawnBindBudgetWasActive = false;
                return;
            }

            int queued = _pendingSpawnLookups.Count;
            int budget = Math.Min(queued, SpawnBindBudgetPerTick);
            int bound = 0;
            for (int i = 0; i < budget; i++)
            {
                BattleAgentSpawnPacket packet = _pendingSpawnLookups.Dequeue();
                bool alreadyBound = _agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent existing)
                    && existing != null && existing.IsActive();
                if (alreadyBound || _deadHostAgentIndices.Contains(packet.AgentIndex))
                {
                    _pendingSpawnLookupHostIndices.Remove(packet.AgentIndex);
                    continue;
                }

                if (TryBindHostIndex(packet))
                {
                    _pendingSpawnLookupHostIndices.Remove(packet.AgentIndex);
                    bound++;
                    continue;
                }

                _pendingSpawnLookups.Enqueue(packet);
                if (ShouldTraceLikelyReinforcementSpawn(packet) && _reinforcementTracePendingHostIndices.Add(packet.AgentIndex))
                {
                    DiagnosticLog2.Debug(
                        "[CLIENT SPNATIVE REINFORCEMENT TRACE] still pending " +
                        $"hostIdx={packet.AgentIndex} char={packet.CharacterStringId} team={packet.TeamSide}");
                }
            }

            bool budgetLimited = queued > SpawnBindBudgetPerTick;
            float now = Mission.Current?.CurrentTime ?? 0f;
            if (budgetLimited && (!_spawnBindBudgetWasActive || now - _lastSpawnBindBudgetLogSec >= SpawnBindBudgetLogIntervalSec))
            {
                _lastSpawnBindBudgetLogSec = now;
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE SPAWN-BUDGET] queued={queued} budget={SpawnBindBudgetPerTick} " +
                    $"bound={bound} remaining={_pendingSpawnLookups.Count}");
            }
            _spawnBindBudgetWasActive = budgetLimited;
        }

        /// <summary>
        /// The client spawns every agent from host packets instead of binding vanilla spawns.
        /// </summary>
        private static bool UseHostAuthoritativeSpawn()
        {
            return SpNativeClientSpawnAuthority.Active;
        }

        private static float ClampFloat(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        private static void LogSpawnGuardDetail(string message)
        {
            if (CoopSession.EnableSpNativeSpawnGuardDetailLogging)
                DiagnosticLog2.Debug(message);
        }

        /// <summary>
        /// Finds an active, not yet bound local agent on the routed team whose character is one of
        /// the packet's identity candidates. An agent of the packet's owner lane is preferred; a
        /// player lane (owner 0 or 1) never takes another player lane's agent.
        /// </summary>
        private Agent FindUnboundLocalByIdentity(Mission mission, BattleAgentSpawnPacket packet)
        {
            if (!TeamRouter.TryResolveCommandTeam(
                    mission,
                    packet.CommandTeamRole,
                    packet.TeamSide,
                    out Team expectedTeam,
                    out string routePolicy)
                || expectedTeam == null
                || expectedTeam == Team.Invalid)
            {
                LogTeamRouteUnresolved("CLIENT SPNATIVE", packet, routePolicy);
                return null;
            }

            HashSet<string> identities = BuildLocalCharacterIdentityCandidates(packet, out string mirrorCharacterId);
            var candidates = new List<Agent>();
            foreach (Agent candidate in mission.Agents)
            {
                if (candidate == null || !candidate.IsActive() || candidate.IsMount || candidate.Team != expectedTeam)
                    continue;
                if (_boundAgentsByHostIndex.Contains(candidate))
                    continue;
                if (!identities.Contains(candidate.Character?.StringId ?? ""))
                    continue;
                candidates.Add(candidate);
            }

            if (candidates.Count == 0)
                return null;

            Agent chosen = candidates.FirstOrDefault(c => ClassifyLocalOwnerPlayerId(c) == packet.OwnerPlayerId);
            if (chosen == null)
            {
                if (packet.OwnerPlayerId == 0 || packet.OwnerPlayerId == 1)
                {
                    chosen = candidates.FirstOrDefault(c =>
                    {
                        byte owner = ClassifyLocalOwnerPlayerId(c);
                        return owner != 0 && owner != 1;
                    });
                }
                else
                {
                    chosen = candidates[0];
                }
            }

            if (chosen != null)
                LogHostOwnedRemoteMirrorAdoptionIfNeeded(packet, chosen, mirrorCharacterId);
            return chosen;
        }

        /// <summary>
        /// Spawns a local agent for a host spawn no local agent matched. Without host-authoritative
        /// spawning (a host-placed hideout defender or ambush troop is one) the first packet only starts an
        /// OwnedAgentFallbackDelaySec grace window for the vanilla spawn; the owner lane's debug flag
        /// can turn the fallback off.
        /// </summary>
        private Agent TrySpawnFallbackOwnedAgent(Mission mission, BattleAgentSpawnPacket packet)
        {
            bool useHostAuthoritativeSpawn = UseHostAuthoritativeSpawn()
                || SpNativeClientSpawnAuthority.IsHostAuthoritativeDefender(packet.TeamSide)
                || SpNativeClientSpawnAuthority.IsHostAuthoritativeAmbushPlayerRepresentation(packet)
                || SpNativeClientSpawnAuthority.IsHostAuthoritativeAmbushReinforcement(packet);
            bool clientOwned = packet.OwnerPlayerId == 1;
            bool disabled = clientOwned
                ? CoopSession.DisableSpNativeClientOwnedFallback
                : CoopSession.DisableSpNativeHostOwnedFallback;
            if (!useHostAuthoritativeSpawn && disabled)
            {
                LogSpawnGuardDetail(
                    $"[CLIENT SPNATIVE OWNER-SPAWN-GUARD] fallback disabled by flag hostIdx={packet.AgentIndex} " +
                    $"owner={packet.OwnerPlayerId} char={packet.CharacterStringId}");
                return null;
            }

            if (!useHostAuthoritativeSpawn)
            {
                float now = mission.CurrentTime;
                if (!_ownedSpawnPacketFirstSeenTime.TryGetValue(packet.AgentIndex, out float firstSeen))
                {
                    _ownedSpawnPacketFirstSeenTime[packet.AgentIndex] = now;
                    LogSpawnGuardDetail(
                        $"[CLIENT SPNATIVE OWNER-SPAWN-GUARD] no local agent for hostIdx={packet.AgentIndex} " +
                        $"owner={packet.OwnerPlayerId}; waiting {OwnedAgentFallbackDelaySec:F2}s for vanilla spawn");
                    return null;
                }

                if (now - firstSeen < OwnedAgentFallbackDelaySec)
                    return null;
            }

            CharacterObject character = null;
            if (!string.IsNullOrEmpty(packet.HeroStringId))
                character = MBObjectManager.Instance?.GetObject<Hero>(packet.HeroStringId)?.CharacterObject;
            if (character == null && !string.IsNullOrEmpty(packet.CharacterStringId))
                character = MBObjectManager.Instance?.GetObject<CharacterObject>(packet.CharacterStringId);
            if (character == null)
            {
                LogSpawnGuardDetail(
                    $"[CLIENT SPNATIVE OWNER-SPAWN-GUARD] fallback skipped: unknown character hostIdx={packet.AgentIndex} " +
                    $"char={packet.CharacterStringId} hero={packet.HeroStringId}");
                return null;
            }

            Team team = ResolvePacketCommandTeamOrNull(mission, packet, "CLIENT SPNATIVE OWNER-SPAWN-GUARD");
            if (team == null || team == Team.Invalid)
                return null;

            Vec3 position = new Vec3(packet.SpawnPositionX, packet.SpawnPositionY, packet.SpawnPositionZ, -1f);
            Vec2 direction = Vec2.FromRotation(packet.SpawnDirection);
            if (direction.LengthSquared <= 0.0001f)
                direction = Vec2.Forward;

            try
            {
                PartyBase ownerParty = ResolveLocalOwnerParty(packet.OwnerPlayerId);
                IAgentOriginBase origin = ownerParty != null
                    ? new PartyAgentOrigin(ownerParty, character)
                    : new BasicBattleAgentOrigin(character);
                AgentBuildData buildData = new AgentBuildData(origin)
                    .Team(team)
                    .InitialPosition(ref position)
                    .InitialDirection(ref direction)
                    .Controller(AgentControllerType.AI)
                    .NoHorses(!packet.IsMounted);
                if (packet.Equipment != null && packet.Equipment.Length > 0)
                    buildData = buildData.Equipment(BuildEquipmentFromManifest(packet.Equipment, "owned-fallback"));

                try
                {
                    FormationClass formationClass = packet.FormationIndex >= 0 && packet.FormationIndex < 10
                        ? (FormationClass)packet.FormationIndex
                        : mission.GetAgentTroopClass(team.Side, character);
                    Formation formation = team.GetFormation(formationClass);
                    if (formation != null)
                        buildData = buildData.Formation(formation);
                }
                catch (Exception ex)
                {
                    LogSpawnGuardDetail(
                        "[CLIENT SPNATIVE OWNER-SPAWN-GUARD] fallback formation assignment skipped: " + ex.Message);
                }

                Agent agent = mission.SpawnAgent(buildData, false);
                agent.WieldInitialWeapons(Agent.WeaponWieldActionType.Instant);
                AgentSpawnBinder.RegisterFallbackSpawn(packet, agent);
                LogSpawnGuardDetail(
                    "[CLIENT SPNATIVE OWNER-SPAWN-GUARD] spawned fallback agent " +
                    $"hostIdx={packet.AgentIndex} localIdx={agent.Index} owner={packet.OwnerPlayerId} " +
                    $"char={character.StringId} team={team.Side} mountedWanted={packet.IsMounted}");
                return agent;
            }
            catch (Exception ex)
            {
                LogSpawnGuardDetail(
                    "[CLIENT SPNATIVE OWNER-SPAWN-GUARD] fallback spawn failed hostIdx=" + packet.AgentIndex + ": " +
                    ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The party an owner id stands for on this peer, the inverse of ClassifyLocalOwnerPlayerId:
        /// the local player's main party or the other player's ghost party; null for any other
        /// owner.
        /// </summary>
        private static PartyBase ResolveLocalOwnerParty(byte ownerPlayerId)
        {
            byte localOwner = CoopSession.IsSpectator ? (byte)0 : (byte)1;
            byte remoteOwner = CoopSession.IsSpectator ? (byte)1 : (byte)0;
            if (ownerPlayerId == localOwner)
                return PartyBase.MainParty;
            if (ownerPlayerId != remoteOwner)
                return null;
            return MobileParty.All.FirstOrDefault(p => p != null && CoopSession.GhostPartyIds.Contains(p.StringId ?? ""))?.Party;
        }

        /// <summary>
        /// A spectator shows bound player heroes at an adult age: a hero younger than
        /// SpectatorPlayerHeroAdultPresentationMinimumAge is raised to
        /// SyncedCompanionAdultPresentationAge.
        /// </summary>
        private bool TryApplySpectatorBoundPlayerHeroAdultPresentationClamp(Agent agent, BattleAgentSpawnPacket packet)
        {
            if (!IsSpectatorPresentation || agent == null ||
                string.IsNullOrWhiteSpace(packet.HeroStringId) ||
                (packet.ControllingPlayerId != 0 && packet.ControllingPlayerId != 1))
                return false;

            BodyProperties original = agent.BodyPropertiesValue;
            if (original.Age >= SpectatorPlayerHeroAdultPresentationMinimumAge)
                return false;

            try
            {
                agent.UpdateBodyProperties(FaceGen.GetBodyPropertiesWithAge(ref original, SyncedCompanionAdultPresentationAge));
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR AGE-CLAMP] Applied bound player hero adult presentation clamp " +
                    $"hostIdx={packet.AgentIndex} localIdx={agent.Index} hero={packet.HeroStringId} " +
                    $"sourceAge={original.Age:F1} appliedAge={SyncedCompanionAdultPresentationAge}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[BT SPECTATOR AGE-CLAMP] Bound player hero adult presentation clamp failed hostIdx={packet.AgentIndex}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        // ── Pending deaths ─────────────────────────────────────────────────────

        /// <summary>
        /// Holds a death whose host index is not bound yet; a newer death for the same index
        /// replaces the held packet. The oldest is dropped past PendingDeathMaxQueued.
        /// </summary>
        private void EnqueuePendingDeath(BattleAgentDeathPacket packet, string reason)
        {
            float now = Mission.Current?.CurrentTime ?? 0f;
            if (_pendingDeathsByHostIndex.TryGetValue(packet.AgentIndex, out PendingDeath held))
            {
                held.DeathPacket = packet;
                return;
            }

            while (_pendingDeathsByHostIndex.Count >= PendingDeathMaxQueued && _pendingDeathOrder.Count > 0)
                _pendingDeathsByHostIndex.Remove(_pendingDeathOrder.Dequeue());

            _pendingDeathsByHostIndex[packet.AgentIndex] = new PendingDeath { DeathPacket = packet, ReceivedSec = now };
            _pendingDeathOrder.Enqueue(packet.AgentIndex);
            DiagnosticLog2.Log(
                $"[CLIENT SPNATIVE DEATH] queued hostIdx={packet.AgentIndex} reason={reason} " +
                $"pending={_pendingDeathsByHostIndex.Count}");
        }

        private void RemovePendingDeath(ushort hostIndex)
        {
            _pendingDeathsByHostIndex.Remove(hostIndex);
        }

        /// <summary>
        /// Applies held deaths whose index is now bound, in arrival order; deaths held longer than
        /// PendingDeathMaxAgeSec are dropped.
        /// </summary>
        private void DrainPendingDeaths()
        {
            if (_pendingDeathOrder.Count == 0)
                return;

            float now = Mission.Current?.CurrentTime ?? 0f;
            int count = _pendingDeathOrder.Count;
            for (int i = 0; i < count; i++)
            {
                ushort hostIndex = _pendingDeathOrder.Dequeue();
                if (!_pendingDeathsByHostIndex.TryGetValue(hostIndex, out PendingDeath pending))
                    continue;

                if (_agentsByHostIndex.TryGetValue(hostIndex, out Agent agent) && agent != null)
                {
                    _pendingDeathsByHostIndex.Remove(hostIndex);
                    ApplyAgentDeathNow(pending.DeathPacket, agent);
                    continue;
                }

                if (now - pending.ReceivedSec > PendingDeathMaxAgeSec)
                {
                    _pendingDeathsByHostIndex.Remove(hostIndex);
                    DiagnosticLog2.Log(
                        $"[CLIENT SPNATIVE DEATH] dropped unbound death hostIdx={hostIndex} " +
                        $"age={now - pending.ReceivedSec:F1}s retries={pending.Retries}");
                    continue;
                }

                pending.Retries++;
                _pendingDeathOrder.Enqueue(hostIndex);
            }
        }

        // ── State merge and catch-up targets ───────────────────────────────────

        private bool TryMergeIncomingStateEntry(BattleAgentStateEntry incoming, out BattleAgentStateEntry merged)
        {
            return SpNativeBattleSpectatorMissionBehavior.MergeStateEntry(_latestMergedStateByHostIndex, incoming, out merged);
        }

        /// <summary>
        /// Seconds of host velocity a foot target leads by: ScriptedLookaheadSec, growing to twice
        /// that while catching up as the drift goes from FootCatchupStartDistance to
        /// FootCatchupStrongDistance.
        /// </summary>
        private static float ComputeFootLookahead(float driftSq, bool useCatchup)
        {
            if (!useCatchup)
                return ScriptedLookaheadSec;
            float drift = (float)Math.Sqrt(driftSq);
            float strength = ClampFloat(
                (drift - FootCatchupStartDistance) / (FootCatchupStrongDistance - FootCatchupStartDistance), 0f, 1f);
            return ScriptedLookaheadSec * (1f + strength);
        }

        /// <summary>
        /// The host position led by ScriptedLookaheadSec of host velocity, pushed further along the
        /// drift direction by the drift beyond MountedCatchupStartDistance, capped at
        /// MountedCatchupMaxPullMeters.
        /// </summary>
        private static Vec3 ComputeMountedCatchupTarget(
            Vec3 hostPosition,
            float velocityX,
            float velocityY,
            float driftSq,
            float driftX,
            float driftY)
        {
            Vec3 target = new Vec3(
                hostPosition.x + velocityX * ScriptedLookaheadSec,
                hostPosition.y + velocityY * ScriptedLookaheadSec,
                hostPosition.z,
                -1f);
            float drift = (float)Math.Sqrt(driftSq);
            float push = ClampFloat(drift - MountedCatchupStartDistance, 0f, MountedCatchupMaxPullMeters);
            if (drift > 0.001f && push > 0f)
            {
                target.x += driftX / drift * push;
                target.y += driftY / drift * push;
            }
            return target;
        }

        // ── Emergency glides ───────────────────────────────────────────────────

        /// <summary>
        /// Queues a glide that carries an agent (with its mount) to the host position over a few
        /// frames instead of one teleport. Drift past LargeDriftEmergencySnapDistance snaps at
        /// once. Past LargeDriftCorrectionLeadStartDistance the target leads the host along its
        /// velocity (at most LargeDriftCorrectionMaxLeadSec and LargeDriftCorrectionMaxLeadMeters),
        /// or, when the host stands still, LargeDriftCorrectionFallbackLeadMeters along its
        /// facing. A glide already running for the agent takes the new target.
        /// </summary>
        private void QueueEmergencyGlide(
            Agent agent,
            ushort hostIndex,
            Vec3 hostPosition,
            float lookAngle,
            float velocityX,
            float velocityY,
            string reason)
        {
            if (agent == null || !agent.IsActive())
                return;

            float now = Mission.Current?.CurrentTime ?? 0f;
            Agent physicsOwner = agent.MountAgent != null && agent.MountAgent.IsActive() ? agent.MountAgent : agent;
            Vec3 start = physicsOwner.Position;
            float dx = hostPosition.x - start.x;
            float dy = hostPosition.y - start.y;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            if (distance >= LargeDriftEmergencySnapDistance)
            {
                _pendingEmergencyGlides.Remove(agent);
                NativeBreadcrumbs.LogCall("client", "EmergencyGlide.Snap.TeleportToPosition", agent, hostIndex, "reason=" + reason, false);
                physicsOwner.TeleportToPosition(hostPosition);
                if (physicsOwner != agent)
                    agent.TeleportToPosition(hostPosition);
                RecordDriftBucketEmergencySnap(now);
                return;
            }

            float hostSpeed = (float)Math.Sqrt(velocityX * velocityX + velocityY * velocityY);
            Vec3 target = hostPosition;
            if (distance > LargeDriftCorrectionLeadStartDistance)
            {
                if (hostSpeed > 0.1f)
                {
                    float lead = Math.Min(hostSpeed * LargeDriftCorrectionMaxLeadSec, LargeDriftCorrectionMaxLeadMeters);
                    target = new Vec3(hostPosition.x + velocityX / hostSpeed * lead, hostPosition.y + velocityY / hostSpeed * lead, hostPosition.z);
                    RecordDriftBucketPredictiveLead(now, "predictive", lead);
                }
                else
                {
                    Vec2 facing = Vec2.FromRotation(lookAngle);
                    target = new Vec3(
                        hostPosition.x + facing.x * LargeDriftCorrectionFallbackLeadMeters,
                        hostPosition.y + facing.y * LargeDriftCorrectionFallbackLeadMeters,
                        hostPosition.z);
                    RecordDriftBucketPredictiveLead(now, "fallback-look", LargeDriftCorrectionFallbackLeadMeters);
                }
            }

            float speed = ClampFloat(hostSpeed + LargeDriftCorrectionTroopRunSpeedMps, LargeDriftCorrectionSlowSpeedMps, LargeDriftCorrectionMaxSpeedMps);
            if (physicsOwner != agent)
                speed = Math.Min(speed * LargeDriftMountedSpeedMultiplier, LargeDriftCorrectionMaxSpeedMps);
            var glide = new EmergencyGlide(agent, hostIndex, start, target, new Vec3(velocityX, velocityY, 0f), now, Math.Max(0.1f, distance / speed), 0f, reason)
            {
                MaxSpeed = speed
            };
            _pendingEmergencyGlides[agent] = glide;
        }

        /// <summary>
        /// Moves each queued glide along its eased path toward the host position, which keeps
        /// moving at the host velocity, and drops glides that finished or whose agent is gone.
        /// </summary>
        private void TickPendingEmergencyGlides(float dt)
        {
            if (_pendingEmergencyGlides.Count == 0)
                return;

            foreach (EmergencyGlide glide in _pendingEmergencyGlides.Values.ToArray())
            {
                Agent agent = glide.Agent;
                if (agent == null || !agent.IsActive())
                {
                    _pendingEmergencyGlides.Remove(agent);
                    continue;
                }

                glide.ElapsedSec += dt;
                float t = ClampFloat(glide.ElapsedSec / glide.DurationSec, 0f, 1f);
                float eased = t * t * (3f - 2f * t);
                Vec3 start = glide.StartPosition;
                Vec3 position = new Vec3(
                    start.x + (glide.TargetPosition.x + glide.Velocity.x * glide.ElapsedSec - start.x) * eased,
                    start.y + (glide.TargetPosition.y + glide.Velocity.y * glide.ElapsedSec - start.y) * eased,
                    start.z + (glide.TargetPosition.z - start.z) * eased);
                try
                {
                    Agent physicsOwner = agent.MountAgent != null && agent.MountAgent.IsActive() ? agent.MountAgent : agent;
                    physicsOwner.TeleportToPosition(position);
                    if (physicsOwner != agent)
                        agent.TeleportToPosition(position);
                }
                catch (Exception ex)
                {
                    _pendingEmergencyGlides.Remove(agent);
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE GLIDE] failed hostIdx={glide.HostIndex} reason={glide.Reason}: {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                if (t >= 1f)
                    _pendingEmergencyGlides.Remove(agent);
            }
        }

        // ── Local-main threat targets ──────────────────────────────────────────

        /// <summary>
        /// True when the host's latest target for this agent is the local main agent.
        /// </summary>
        private bool IsHostTargetingLocalMain(ushort sourceHostIndex)
        {
            return _latestHostTargetByAgentIndex.TryGetValue(sourceHostIndex, out ushort targetHostIndex)
                && TargetHostIndexIsLocalMain(targetHostIndex);
        }

        /// <summary>
        /// Points a held local-main threat at the local main agent, with its own target selection
        /// off, so local AI fights the player it threatens.
        /// </summary>
        private void ApplyLocalMainThreatTarget(Agent agent, ushort hostIndex, string reason)
        {
            Agent mainAgent = CoopSession.IsSpectator
                ? GetLocalMainAgentForHostDrivenSkip(Mission.Current)
                : Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (agent == null || !agent.IsActive() || mainAgent == null || !mainAgent.IsActive())
                return;

            try
            {
                if (agent.GetTargetAgent() != mainAgent)
                {
                    NativeBreadcrumbs.LogCall("client", "LocalThreat.SetTargetAgent(main)", agent, hostIndex, "reason=" + reason, false);
                    agent.SetAutomaticTargetSelection(false);
                    agent.SetTargetAgent(mainAgent);
                }
                _localMainThreatTargetAgents.Add(agent);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE LOCAL-THREAT] target apply failed hostIdx={hostIndex} reason={reason}: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Hands a local-main threat back to native target selection and ends its hold.
        /// </summary>
        private void ReleaseLocalMainThreatTarget(Agent agent, string reason)
        {
            if (agent == null)
                return;
            _localMainThreatHoldUntil.Remove(agent);
            if (!_localMainThreatTargetAgents.Remove(agent))
                return;

            try
            {
                NativeBreadcrumbs.LogCall("client", "LocalThreat.Release.SetTargetAgent(null)", agent, null, "reason=" + reason, false);
                agent.SetTargetAgent(null);
                agent.SetAutomaticTargetSelection(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE LOCAL-THREAT] release failed localIdx={agent.Index} reason={reason}: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void ResetLocalMainThreatTargets(string reason)
        {
            Agent[] held = _localMainThreatTargetAgents.ToArray();
            foreach (Agent agent in held)
                ReleaseLocalMainThreatTarget(agent, reason);
            _localMainThreatTargetAgents.Clear();
            _localMainThreatHoldUntil.Clear();
            if (held.Length > 0)
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE LOCAL-THREAT] reset count={held.Length} reason={reason}");
        }

        /// <summary>
        /// Stops scripted movement and any glide on a local-main threat (and its mount), so local
        /// AI moves it from here on.
        /// </summary>
        private void ReleaseLocalThreatScriptedMovement(Agent agent, ushort hostIndex, string reason)
        {
            if (agent == null || !agent.IsActive())
                return;

            _pendingEmergencyGlides.Remove(agent);
            try
            {
                NativeBreadcrumbs.LogCall("client", "LocalThreat.DisableScriptedMovement", agent, hostIndex, "reason=" + reason, false);
                agent.DisableScriptedMovement();
                Agent mount = agent.MountAgent;
                if (mount != null && mount.IsActive())
                    mount.DisableScriptedMovement();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE LOCAL-THREAT] scripted movement release failed hostIdx={hostIndex} reason={reason}: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ── Foot replay ────────────────────────────────────────────────────────

        /// <summary>
        /// Replays the latest host state onto each host-driven foot agent every tick, the foot
        /// counterpart of TickTaldarixMountedLocomotionReplay. Records older than
        /// TaldarixFootReplayTtlSec are dropped.
        /// </summary>
        private void TickTaldarixFootLocomotionReplay()
        {
            Mission mission = Mission.Current;
            if (mission == null || _latestTaldarixFootReplayByHostIndex.Count == 0)
                return;

            float nowSec = mission.CurrentTime;
            int appliedCount = 0;
            int softCorrectedCount = 0;
            int hardCorrectedCount = 0;
            float worstCorrectionDistance = 0f;
            float maxReceiveAgeSec = 0f;
            foreach (KeyValuePair<ushort, AgentStateRecord> kv in _latestTaldarixFootReplayByHostIndex.ToArray())
            {
                ushort agentIndex = kv.Key;
                if (!_agentsByHostIndex.TryGetValue(agentIndex, out Agent agent) || agent == null ||
                    !IsTaldarixFootLocomotionTarget(agent, _clientOwnedAgents))
                {
                    _latestTaldarixFootReplayByHostIndex.Remove(agentIndex);
                    _taldarixSoftCorrectionByHostIndex.Remove(agentIndex);
                    continue;
                }

                if (mission.MainAgent != null && ReferenceEquals(agent, mission.MainAgent))
                    continue;

                float receiveAgeSec = MathF.Max(0f, nowSec - kv.Value.StateTimer);
                if (receiveAgeSec > TaldarixFootReplayTtlSec)
                {
                    _latestTaldarixFootReplayByHostIndex.Remove(agentIndex);
                    _taldarixSoftCorrectionByHostIndex.Remove(agentIndex);
                    continue;
                }

                EnsureTaldarixFootPuppetController(agent, agentIndex);
                ApplyTaldarixFootLocomotion(
                    agent,
                    kv.Value.StateEntry,
                    receiveAgeSec,
                    nowSec,
                    out bool softCorrected,
                    out bool hardCorrected,
                    out float correctionDistance);
                appliedCount++;
                if (softCorrected) softCorrectedCount++;
                if (hardCorrected) hardCorrectedCount++;
                if (correctionDistance > worstCorrectionDistance)
                    worstCorrectionDistance = correctionDistance;
                if (receiveAgeSec > maxReceiveAgeSec)
                    maxReceiveAgeSec = receiveAgeSec;
            }

            if (appliedCount > 0 && nowSec - _taldarixFootTickSummaryLastLogSec >= 1f)
            {
                _taldarixFootTickSummaryLastLogSec = nowSec;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE TALDARIX-FOOT-TICK] " +
                    $"applied={appliedCount} soft={softCorrectedCount} hard={hardCorrectedCount} " +
                    $"worstCorrection={worstCorrectionDistance:F2}m maxAge={maxReceiveAgeSec:F2}s");
            }
        }

        // ── Formation membership ───────────────────────────────────────────────

        /// <summary>
        /// Tells the host which formation each client-owned troop is in. An unchanged membership is
        /// sent again only when forced.
        /// </summary>
        private void SendFormationMembershipSnapshot(string reason, bool forceConnectedAgents, byte packetFlags)
        {
            var sessionClient = CoopSession.Client;
            Mission mission = Mission.Current;
            if (sessionClient == null || mission == null || IsSpectatorPresentation)
                return;

            var entries = new List<BattleFormationMembershipEntry>();
            foreach (KeyValuePair<ushort, Agent> kv in _agentsByHostIndex)
            {
                Agent agent = kv.Value;
                if (agent == null || !agent.IsActive() || agent.IsMount || agent.Formation == null)
                    continue;
                if (!_ownerPlayerIdByHostIndex.TryGetValue(kv.Key, out byte owner) || owner != 1)
                    continue;
                entries.Add(new BattleFormationMembershipEntry
                {
                    HostAgentIndex = kv.Key,
                    FormationClass = (byte)agent.Formation.FormationIndex
                });
            }

            entries.Sort((a, b) => a.HostAgentIndex.CompareTo(b.HostAgentIndex));
            string signature = string.Join(",", entries.Select(e => e.HostAgentIndex + ":" + e.FormationClass));
            if (!forceConnectedAgents && signature == _lastFormationMembershipSignature)
                return;
            _lastFormationMembershipSignature = signature;

            Agent localHero = _ourHeroAgent ?? mission.MainAgent;
            var packet = new BattleFormationMembershipPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                SequenceNumber = ++_outgoingFormationMembershipSequence,
                IssuerPlayerId = 1,
                Side = localHero?.Team?.Side == BattleSideEnum.Defender ? (byte)1 : (byte)0,
                CommandTeamRole = TeamRouter.ToSideRelationCode(1),
                ContextFlags = packetFlags,
                Entries = entries.ToArray()
            };
            sessionClient.SendRaw(PacketSerializer.SerializeSpNativeBattleFormationMembership(packet));
            if (CoopSession.EnableVerboseLogging)
            {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE FORM-MEMBER] sent reason={reason} seq={packet.SequenceNumber} " +
                    $"entries={entries.Count} flags=0x{packetFlags:X2} forced={forceConnectedAgents}");
            }
        }

        // ── Shadow encounter and hideout cleanup ───────────────────────────────

        /// <summary>
        /// Ends the client's local (shadow) PlayerEncounter once the host's result is in or the
        /// battle is over, so the campaign leaves the battle; once finalized before teardown it is
        /// not finished again.
        /// </summary>
        private void FinalizeShadowEncounter(string reason, bool allyOnlySideSucceeded)
        {
            if (_shadowEncounterPreEndFinalized)
                return;

            bool hadEncounter = PlayerEncounter.Current != null;
            try
            {
                if (hadEncounter)
                    PlayerEncounter.Finish(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE END] shadow encounter finish failed reason=" + reason + ": " +
                    ex.GetType().Name + ": " + ex.Message);
            }

            DiagnosticLog2.Debug(
                "[CLIENT SPNATIVE END] shadow encounter finalized reason=" + reason +
                $" hadEncounter={hadEncounter} allyOnlySideSucceeded={allyOnlySideSucceeded} " +
                $"resultApplied={_resultApplied}");
        }

        /// <summary>
        /// Takes the client out of a finished hideout: the hideout location encounter, encounter,
        /// settlement and (when asked) the hideout menu. While a mission runs this waits for
        /// TickDeferredClientHideoutCampaignStateCleanup.
        /// </summary>
        internal static void CleanupClientHideoutCampaignState(string reason, bool exitMenu)
        {
            if (Mission.Current != null)
            {
                _deferredClientHideoutCleanupReason = reason ?? "";
                _deferredClientHideoutCleanupExitMenu |= exitMenu;
                DiagnosticLog2.Debug("[CLIENT SPNATIVE HIDEOUT] cleanup deferred until mission ends reason=" + reason);
                return;
            }

            _deferredClientHideoutCleanupReason = string.Empty;
            _deferredClientHideoutCleanupExitMenu = false;
            try
            {
                if (PlayerEncounter.LocationEncounter is HideoutEncounter)
                    PlayerEncounter.LocationEncounter = null;

                MapEvent battle = PlayerEncounter.Battle;
                if (PlayerEncounter.Current != null &&
                    (battle == null || battle.EventType == MapEvent.BattleTypes.Hideout))
                    PlayerEncounter.Finish(false);

                MobileParty mainParty = MobileParty.MainParty;
                if (mainParty?.CurrentSettlement != null && mainParty.CurrentSettlement.IsHideout)
                    LeaveSettlementAction.ApplyForParty(mainParty);

                string menu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
                if (exitMenu && menu.StartsWith("hideout_", StringComparison.Ordinal))
                    GameMenu.ExitToLast();

                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE HIDEOUT] cleaned client hideout campaign state reason=" + reason +
                    " exitMenu=" + exitMenu + " menuBefore=" + menu);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE HIDEOUT] cleanup failed reason=" + reason + ": " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static void TickDeferredClientHideoutCampaignStateCleanup()
        {
            if (string.IsNullOrEmpty(_deferredClientHideoutCleanupReason) || Mission.Current != null)
                return;
            CleanupClientHideoutCampaignState("deferred:" + _deferredClientHideoutCleanupReason, _deferredClientHideoutCleanupExitMenu);
        }

        // ── Casualty and XP helpers ────────────────────────────────────────────

        /// <summary>One troop id's totals in a roster snapshot.</summary>
        private readonly struct TroopRecord
        {
            public readonly int Number;
            public readonly int WoundedNumber;
            public readonly int Xp;

            public TroopRecord(int number, int woundedNumber, int xp)
            {
                Number = number;
                WoundedNumber = woundedNumber;
                Xp = xp;
            }

            public int GetXp() => Xp;
        }

        /// <summary>What one troop type should hold after casualties: men and wounded.</summary>
        private readonly struct TroopTarget
        {
            private readonly int _total;
            private readonly int _wounded;

            public TroopTarget(int total, int wounded)
            {
                _total = total;
                _wounded = wounded;
            }

            public int GetTotal() => _total;

            public int GetWounded() => _wounded;
        }

        private sealed partial class RosterHolder
        {
            public RosterSnapshot Roster;
        }

        private static class CasualtyCalculator
        {
            public static int GetTotal(BattleResultTroopCasualty[] entries)
            {
                return entries?.Sum(e => (int)e.Count) ?? 0;
            }

            /// <summary>
            /// Baseline minus casualties per troop id, over the baseline ids and every casualty
            /// id: killed men leave, wounded men stay but are wounded, capped at the men left.
            /// </summary>
            public static Dictionary<string, TroopTarget> ApplyCasualties(
                Dictionary<string, TroopRecord> baseline,
                BattleResultTroopCasualty[] killed,
                BattleResultTroopCasualty[] wounded)
            {
                Dictionary<string, int> killedById = SumById(killed);
                Dictionary<string, int> woundedById = SumById(wounded);
                var target = new Dictionary<string, TroopTarget>(StringComparer.Ordinal);
                foreach (string troopId in baseline.Keys.Concat(killedById.Keys).Concat(woundedById.Keys).Distinct(StringComparer.Ordinal))
                {
                    baseline.TryGetValue(troopId, out TroopRecord record);
                    killedById.TryGetValue(troopId, out int killedCount);
                    woundedById.TryGetValue(troopId, out int woundedCount);
                    int total = Math.Max(0, record.Number - killedCount);
                    target[troopId] = new TroopTarget(total, Math.Min(total, record.WoundedNumber + woundedCount));
                }
                return target;
            }

            /// <summary>
            /// When the casualties this client saw itself (baseline against the roster now) add up
            /// to the host's total, the client's own split per troop replaces the host's, so the
            /// casualties fall on the troops that fell here.
            /// </summary>
            public static bool TryNormalizeHostCasualtiesToClientBaseline(
                Dictionary<string, TroopRecord> baseline,
                Dictionary<string, TroopRecord> current,
                BattleResultTroopCasualty[] hostKilled,
                BattleResultTroopCasualty[] hostWounded,
                out BattleResultTroopCasualty[] normalizedKilled,
                out BattleResultTroopCasualty[] normalizedWounded,
                out int normalizedTotal,
                out int localTotal)
            {
                var killed = new List<BattleResultTroopCasualty>();
                var wounded = new List<BattleResultTroopCasualty>();
                localTotal = 0;
                foreach (KeyValuePair<string, TroopRecord> kv in baseline)
                {
                    current.TryGetValue(kv.Key, out TroopRecord now);
                    int lost = Math.Max(0, kv.Value.Number - now.Number);
                    int newlyWounded = Math.Max(0, now.WoundedNumber - kv.Value.WoundedNumber);
                    if (lost > 0)
                        killed.Add(new BattleResultTroopCasualty { TroopStringId = kv.Key, Count = (ushort)Math.Min(lost, ushort.MaxValue) });
                    if (newlyWounded > 0)
                        wounded.Add(new BattleResultTroopCasualty { TroopStringId = kv.Key, Count = (ushort)Math.Min(newlyWounded, ushort.MaxValue) });
                    localTotal += lost + newlyWounded;
                }

                normalizedTotal = GetTotal(hostKilled) + GetTotal(hostWounded);
                normalizedKilled = killed.ToArray();
                normalizedWounded = wounded.ToArray();
                return localTotal > 0 && localTotal == normalizedTotal;
            }

            private static Dictionary<string, int> SumById(BattleResultTroopCasualty[] entries)
            {
                var byId = new Dictionary<string, int>(StringComparer.Ordinal);
                if (entries == null)
                    return byId;
                foreach (BattleResultTroopCasualty entry in entries)
                {
                    if (string.IsNullOrEmpty(entry.TroopStringId))
                        continue;
                    byId.TryGetValue(entry.TroopStringId, out int sum);
                    byId[entry.TroopStringId] = sum + entry.Count;
                }
                return byId;
            }
        }

        /// <summary>
        /// Whose hit detection decides a blow on a body this client controls: the host's for blows
        /// from the remote player, this client's own for blows from AI and troops.
        /// </summary>
        private static class HostBlowPolicy
        {
            public static bool ShouldApplyHostControlledAgentBlow(bool attackerIsRemotePlayerControlled)
            {
                return attackerIsRemotePlayerControlled;
            }
        }

        /// <summary>
        /// Matches a hit against a recorded controlled-body hit: same attacker, victim and damage
        /// type within PvpReactionDuplicateSuppressSeconds of it.
        /// </summary>
        private static class BodyHitMatcher
        {
            public static bool IsRecentLocalControlledBodyHit(
                BodyHitRecord record,
                ushort attackerHostIndex,
                ushort victimHostIndex,
                byte damageType,
                float now)
            {
                return record.InflictedDamage > 0
                    && record.AttackerHostIndex == attackerHostIndex
                    && record.VictimHostIndex == victimHostIndex
                    && record.DamageType == damageType
                    && Math.Abs(now - record.MissionTime) <= PvpReactionDuplicateSuppressSeconds;
            }
        }
    }
}
