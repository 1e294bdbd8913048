/*
 * Mirrors a host's battle onto this client's mission by pairing each host agent index with one
 * local agent. Spawn packets first try to claim an unbound local agent with the same team,
 * character and owner lane. After a 1.5 s grace period they spawn a replacement, and until then
 * they wait in a queue that every tick drains. State batches are merged into a per-agent cache of
 * full entries. Each batch applies intent and position, while each tick re-applies only the cached
 * intent. Health, equipment-removal and death packets act only on agents already in the index map,
 * and mission end clears all maps.
 */
using System;
using System.Collections.Generic;
using BattleLinkCommonSvMp;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Spectating;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using SdkMission = TaleWorlds.MountAndBlade.Mission;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Client-side mission behavior for the spectator (Role B).
    ///
    /// Owns the host-index -> client-agent mapping populated by spawn
    /// packets. It binds host agents to vanilla-spawned local agents where
    /// possible, spawns its own otherwise, and applies state packets so the
    /// local agents follow the host's movement and facing.
    /// </summary>
    internal sealed class SpNativeBattleSpectatorMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Set when this behavior initializes and cleared at mission end only if it still points to
        /// this instance, so a newer behavior's registration is never wiped by an older one ending.
        /// </summary>
        public static SpNativeBattleSpectatorMissionBehavior Instance { get; private set; }

        /// <summary>
        /// Host agent index to local agent. Every handler looks agents up here, and an entry is
        /// written only through BindHostAgentIndex.
        /// </summary>
        private readonly Dictionary<ushort, Agent> _agentsByHostIndex = new Dictionary<ushort, Agent>();
        /// <summary>
        /// Local agents already claimed by some host index. FindUnboundLocalByIdentity skips these,
        /// so one local agent can never be bound to two host agents.
        /// </summary>
        private readonly HashSet<Agent> _boundAgentsByHostIndex = new HashSet<Agent>();
        /// <summary>
        /// Host indices whose unresolved team route has been logged, which keeps that message to
        /// once per index per mission.
        /// </summary>
        private readonly HashSet<ushort> _teamRouteUnresolvedLoggedHostIndices = new HashSet<ushort>();
        /// <summary>
        /// Spawn packets that could neither bind nor spawn yet; OnMissionTick retries them.
        /// </summary>
        private readonly Queue<BattleAgentSpawnPacket> _pendingSpawns = new Queue<BattleAgentSpawnPacket>();
        /// <summary>
        /// Mission time at which each host index first failed to bind, used to measure the grace
        /// period before a fallback spawn.
        /// </summary>
        private readonly Dictionary<ushort, float> _pendingSpawnFirstSeen = new Dictionary<ushort, float>();
        /// <summary>
        /// Last full state per host index after merging partial updates. Entries are kept even for
        /// agents not yet bound, so intent replay can start as soon as a binding appears.
        /// </summary>
        private readonly Dictionary<ushort, BattleAgentStateEntry> _lastStateByHostIndex = new Dictionary<ushort, BattleAgentStateEntry>();
        /// <summary>
        /// How long a spawn packet waits for a natively spawned local agent to appear before this
        /// behavior spawns its own.
        /// </summary>
        private const float VanillaSpawnBindGraceSeconds = 1.5f;
        private float _nextIntentReplayErrorLogAt;
        /// <summary>
        /// Host horizontal speed at or below this counts as stopped; the code compares squared
        /// values, so the effective test is vx²+vy² ≤ 0.0225.
        /// </summary>
        private const float SpectatorStoppedSpeedMps = 0.15f;
        /// <summary>
        /// A positional error of 8 m or more (squared distance 64) is corrected by teleport instead
        /// of steering.
        /// </summary>
        private const float SpectatorHardSnapDistance = 8.0f;
        /// <summary>
        /// Seconds of host velocity added to the target position for an agent on foot; mounted
        /// agents use the longer value below.
        /// </summary>
        private const float SpectatorFootLookaheadSeconds = 0.15f;
        private const float SpectatorMountedLookaheadSeconds = 0.35f;
        /// <summary>
        /// Presentation age forced onto hero agents that the clamp selects.
        /// </summary>
        private const int SyncedCompanionAdultPresentationAge = 27;
        /// <summary>
        /// Player-hero agents whose body age is already at least this keep their own body
        /// properties.
        /// </summary>
        private const float SpectatorPlayerHeroAdultPresentationMinimumAge = 18.0f;

        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();
            Instance = this;
            DiagnosticLog2.DebugMsg("[BT SPECTATOR] Spectator mission behavior initialized");
            // Weather that was queued before the mission existed is applied here, and again every
            // tick, so it lands whenever it becomes available.
            AtmosphereSync.ApplyPendingWeather("spectator-init");
        }

        protected override void OnEndMission()
        {
            if (Instance == this) Instance = null;
            // All mappings refer to agents of this mission only, so each is emptied to avoid stale
            // bindings carrying into the next mission.
            _agentsByHostIndex.Clear();
            _boundAgentsByHostIndex.Clear();
            _teamRouteUnresolvedLoggedHostIndices.Clear();
            _pendingSpawns.Clear();
            _pendingSpawnFirstSeen.Clear();
            _lastStateByHostIndex.Clear();
            _nextIntentReplayErrorLogAt = 0f;
            base.OnEndMission();
        }

        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            AtmosphereSync.ApplyPendingWeather("spectator-tick");
            // Drain queued spawns each tick (mission may not be live at
            // packet-arrival time).
            int pendingCount = _pendingSpawns.Count;
            while (pendingCount-- > 0)
            {
                var p = _pendingSpawns.Dequeue();
                // A packet whose index got bound meanwhile, for example by a duplicate, is
                // dropped; otherwise it is bound, spawned after grace, or put back at the end of
                // the queue.
                if (!_agentsByHostIndex.ContainsKey(p.AgentIndex)
                    && !TryBindExistingAgent(p) && !TrySpawnFallbackAfterGrace(p))
                    _pendingSpawns.Enqueue(p);
            }
            // Runs after the spawn drain so agents bound this tick already receive their cached
            // intent.
            ReplayCachedMovementIntent();
        }

        public Agent GetAgentByHostIndex(ushort idx)
        {
            // Returns null for host indices that are not bound yet.
            return _agentsByHostIndex.TryGetValue(idx, out Agent a) ? a : null;
        }

        public void HandleSpawn(BattleAgentSpawnPacket packet)
        {
            // A packet for an index that is already bound is ignored, so repeated spawn packets
            // never create a second local agent.
            if (_agentsByHostIndex.ContainsKey(packet.AgentIndex)) return; // duplicate
            // On a packet's first arrival the grace call only records the time and returns false,
            // so unless an existing agent binds at once, the packet is queued for the tick loop.
            if (!TryBindExistingAgent(packet) && !TrySpawnFallbackAfterGrace(packet))
                _pendingSpawns.Enqueue(packet);
        }

        public void HandleStateBatch(BattleAgentStateBatchPacket packet)
        {
            if (packet.Entries == null) return;
            foreach (var entry in packet.Entries)
            {
                // Merging happens before the agent lookup, so state for an agent that is still
                // pending is cached and later replayed. Entries for missing or inactive agents are
                // then skipped.
                if (!TryMergeIncomingStateEntry(entry, out BattleAgentStateEntry mergedEntry)
                    || !_agentsByHostIndex.TryGetValue(mergedEntry.AgentIndex, out Agent agent)
                    || !agent.IsActive())
                    continue;
                // Each entry is guarded on its own, so one failing agent does not stop the rest of
                // the batch.
                try { ApplySpectatorState(agent, mergedEntry, updatePosition: true); }
                catch (Exception ex)
                {
                    DiagnosticLog2.DebugMsg(
                        $"[BT SPECTATOR] State apply failed hostIdx={mergedEntry.AgentIndex}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        public void HandleAgentHealth(BattleAgentHealthPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent agent)) return;
            try
            {
                // Clamped into [0, HealthLimit]. For example, with a limit of 100 a packet value
                // of 130 gives 100, and -5 gives 0.
                agent.Health = Math.Max(0f, Math.Min(agent.HealthLimit, packet.Health));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Health apply failed hostIdx={packet.AgentIndex}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public void HandleAgentEquipmentRemoved(BattleAgentEquipmentRemovedPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent agent)) return;
            // Slot indices outside 0 to ExtraWeaponSlot are ignored before the cast to
            // EquipmentIndex.
            if (packet.SlotIndex < 0 || packet.SlotIndex > (int)EquipmentIndex.ExtraWeaponSlot) return;
            try
            {
                EquipmentIndex idx = (EquipmentIndex)packet.SlotIndex;
                MissionWeapon w = agent.Equipment[idx];
                // The weapon is removed only when the slot holds something, so an already empty
                // slot is left alone.
                if (!w.IsEmpty || w.Item != null)
                {
                    agent.RemoveEquippedWeapon(idx);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Equipment remove failed hostIdx={packet.AgentIndex}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public void HandleAgentDeath(BattleAgentDeathPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent agent)) return;
            try
            {
                // Health is zeroed before the fade so the agent reads as dead even while it is
                // still fading.
                agent.Health = 0f;
                agent.FadeOut(false, true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Death apply failed hostIdx={packet.AgentIndex}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a local AI agent that matches the spawn packet and binds it to the host index.
        /// It returns false with nothing bound when there is no mission, no character, no routed
        /// team, or the spawn throws, and callers then keep the packet queued.
        /// </summary>
        private bool TrySpawn(BattleAgentSpawnPacket packet)
        {
            var mission = SdkMission.Current;
            if (mission == null) return false;

            // A hero id takes priority over the character id; see ResolveCharacter.
            CharacterObject character = ResolveCharacter(packet);
            if (character == null)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Spawn skipped hostIdx={packet.AgentIndex}: unknown character '{packet.CharacterStringId}' hero='{packet.HeroStringId}'");
                return false;
            }

            Team team = ResolvePacketCommandTeamOrNull(mission, packet, "BT SPECTATOR");
            // Without a routed team no agent is spawned; the caller keeps the packet queued.
            if (team == null || team == Team.Invalid) return false;

            Vec3 pos = new Vec3(packet.SpawnPositionX, packet.SpawnPositionY, packet.SpawnPositionZ);
            // The spawn direction is a rotation angle. A near-zero resulting vector, with squared
            // length of 0.0001 or less, is replaced by Vec2.Forward so the agent always gets a
            // usable facing.
            Vec2 dir = Vec2.FromRotation(packet.SpawnDirection);
            if (dir.LengthSquared <= 0.0001f) dir = Vec2.Forward;

            try
            {
                var build = new AgentBuildData(new BasicBattleAgentOrigin(character))
                    .Team(team)
                    .InitialPosition(ref pos)
                    .InitialDirection(ref dir)
                    .Controller(AgentControllerType.AI)
                    .NoHorses(!packet.IsMounted);
                // May replace body properties and age on the build data before the spawn, which is
                // why the build is passed by ref.
                TryApplySyncedHeroAdultPresentationClamp(ref build, character, packet);

                // Apply host equipment manifest if present so the agent
                // renders with the right weapons/armor.
                if (packet.Equipment != null && packet.Equipment.Length > 0)
                {
                    Equipment equipment = BuildEquipmentFromManifest(packet.Equipment);
                    // The manifest equipment replaces the character's default equipment for this
                    // agent only.
                    build = build.Equipment(equipment);
                }

                // Resolve formation class. The host's FormationIndex is the
                // raw FormationClass integer; pass it through so the
                // spectator agent stands in the same formation slot as the
                // host. Out-of-range values fall back to the native class
                // lookup.
                try
                {
                    // Values 0 to 9 are cast directly to FormationClass. Anything else, for
                    // example -1, asks the mission for the troop class of this character on the
                    // team's side.
                    FormationClass fc = packet.FormationIndex >= 0 && packet.FormationIndex < 10
                        ? (FormationClass)packet.FormationIndex
                        : mission.GetAgentTroopClass(team.Side, character);
                    Formation formation = team.GetFormation(fc);
                    if (formation != null) build = build.Formation(formation);
                }
                catch (Exception formEx)
                {
                    // A formation failure only drops the formation assignment, and the agent is
                    // still spawned.
                    DiagnosticLog2.DebugMsg(
                        $"[BT SPECTATOR] Formation assignment skipped hostIdx={packet.AgentIndex}: {formEx.Message}");
                }

                Agent agent = mission.SpawnAgent(build);
                // The agent is teleported to the packet position and faced along its direction
                // right after spawning.
                agent.TeleportToPosition(pos);
                agent.SetMovementDirection(ref dir);
                if (agent.IsAIControlled) agent.SetWatchState(Agent.WatchState.Alarmed);
                agent.WieldInitialWeapons(Agent.WeaponWieldActionType.Instant);

                // Binding after the spawn succeeds is what stops the tick loop and HandleSpawn
                // from retrying this index. The first-seen timestamp is cleared along with it.
                BindHostAgentIndex(packet.AgentIndex, agent);
                _pendingSpawnFirstSeen.Remove(packet.AgentIndex);

                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Spawned hostIdx={packet.AgentIndex} localIdx={agent.Index} " +
                    $"char={character.StringId} team={team.Side} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                    $"teamRoute={TeamRouter.DescribeTeamRouting(mission, team)}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR] Spawn failed hostIdx={packet.AgentIndex} char={packet.CharacterStringId}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Claims a local agent that the native mission already spawned, instead of spawning a
        /// duplicate. It binds the first suitable unbound agent and applies the player-hero age
        /// clamp to an agent that already exists.
        /// </summary>
        private bool TryBindExistingAgent(BattleAgentSpawnPacket packet)
        {
            var mission = SdkMission.Current;
            if (mission == null) return false;

            Agent agent = FindUnboundLocalByIdentity(mission, packet);
            if (agent == null) return false;

            BindHostAgentIndex(packet.AgentIndex, agent);
            _pendingSpawnFirstSeen.Remove(packet.AgentIndex);
            TryApplyBoundPlayerHeroAdultPresentationClamp(agent, packet);
            DiagnosticLog2.DebugMsg(
                $"[BT SPECTATOR] Bound vanilla agent hostIdx={packet.AgentIndex} localIdx={agent.Index} " +
                $"char={agent.Character?.StringId ?? "?"} team={agent.Team?.Side} owner={ClassifyLocalOwnerPlayerId(agent)} " +
                $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} teamRoute={TeamRouter.DescribeTeamRouting(mission, agent.Team)}");
            return true;
        }

        /// <summary>
        /// Returns the team that TeamRouter picks for the packet's command role and side. When
        /// routing fails or yields Team.Invalid it returns null and logs the index once.
        /// </summary>
        private Team ResolvePacketCommandTeamOrNull(
            Mission mission,
            BattleAgentSpawnPacket packet,
            string logPrefix)
        {
            if (TeamRouter.TryResolveCommandTeam(
                    mission,
                    packet.CommandTeamRole,
                    packet.TeamSide,
                    out Team team,
                    out string routePolicy)
                && team != null
                && team != Team.Invalid)
            {
                if (CoopSession.EnableVerboseLogging)
                {
                    DiagnosticLog2.DebugMsg(
                        $"[{logPrefix} TEAM-ROUTE] hostIdx={packet.AgentIndex} " +
                        $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} route={routePolicy} " +
                        $"team={TeamRouter.DescribeTeamRouting(mission, team)}");
                }

                return team;
            }

            LogTeamRouteUnresolved(logPrefix, packet, null);
            return null;
        }

        /// <summary>
        /// Overrides a hero's body properties and age on the build data before spawning. Heroes
        /// that only a player owns, such as companions, are always set to age 27. Player-controlled
        /// heroes are set to 27 only if their source age is under 18. For example, a companion aged
        /// 40 is shown at 27, a player hero aged 16 is shown at 27, and a player hero aged 25 is
        /// left unchanged.
        /// </summary>
        private static bool TryApplySyncedHeroAdultPresentationClamp(
            ref AgentBuildData build,
            CharacterObject character,
            BattleAgentSpawnPacket packet)
        {
            if (!ShouldClampSyncedHeroAdultPresentation(packet)
                || character?.HeroObject == null)
                return false;

            BodyProperties syncedBodyProperties = character.HeroObject.BodyProperties;
            bool playerHeroCandidate = IsPlayerHeroAdultPresentationCandidate(packet);
            if (playerHeroCandidate && syncedBodyProperties.Age >= SpectatorPlayerHeroAdultPresentationMinimumAge)
                return false;

            BodyProperties clampedBodyProperties = FaceGen.GetBodyPropertiesWithAge(
                ref syncedBodyProperties,
                SyncedCompanionAdultPresentationAge);
            build = build
                .BodyProperties(clampedBodyProperties)
                .Age(SyncedCompanionAdultPresentationAge);

            DiagnosticLog2.DebugMsg(
                $"[BT SPECTATOR AGE-CLAMP] Applied synced hero adult presentation clamp " +
                $"hostIdx={packet.AgentIndex} hero={packet.HeroStringId ?? ""} char={character.StringId ?? ""} " +
                $"owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                $"sourceAge={syncedBodyProperties.Age:F1} appliedAge={SyncedCompanionAdultPresentationAge} " +
                $"playerHero={(playerHeroCandidate ? 1 : 0)}");
            return true;
        }

        private static bool ShouldClampSyncedHeroAdultPresentation(BattleAgentSpawnPacket packet)
        {
            if (string.IsNullOrWhiteSpace(packet.HeroStringId))
                return false;

            // An owner set but no controller, where 255 marks none, selects a hero owned by a
            // player lane that is not player-controlled.
            if (packet.OwnerPlayerId != 255 &&
                packet.ControllingPlayerId == 255)
                return true;

            return IsPlayerHeroAdultPresentationCandidate(packet);
        }

        /// <summary>
        /// Does for an already spawned, bound agent what the synced clamp does at build time, but
        /// only for player-hero packets with a body age under 18. It reports false if the engine
        /// update throws.
        /// </summary>
        private static bool TryApplyBoundPlayerHeroAdultPresentationClamp(
            Agent agent,
            BattleAgentSpawnPacket packet)
        {
            if (agent == null || !IsPlayerHeroAdultPresentationCandidate(packet))
                return false;

            BodyProperties originalBodyProperties = agent.BodyPropertiesValue;
            if (originalBodyProperties.Age >= SpectatorPlayerHeroAdultPresentationMinimumAge)
                return false;

            BodyProperties clampedBodyProperties = FaceGen.GetBodyPropertiesWithAge(
                ref originalBodyProperties,
                SyncedCompanionAdultPresentationAge);

            try
            {
                agent.UpdateBodyProperties(clampedBodyProperties);
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR AGE-CLAMP] Applied bound player hero adult presentation clamp " +
                    $"hostIdx={packet.AgentIndex} localIdx={agent.Index} hero={packet.HeroStringId ?? ""} " +
                    $"char={agent.Character?.StringId ?? ""} owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                    $"sourceAge={originalBodyProperties.Age:F1} appliedAge={SyncedCompanionAdultPresentationAge}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugMsg(
                    $"[BT SPECTATOR AGE-CLAMP] Bound player hero adult presentation clamp failed " +
                    $"hostIdx={packet.AgentIndex} localIdx={agent.Index} hero={packet.HeroStringId ?? ""}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        private static bool IsPlayerHeroAdultPresentationCandidate(BattleAgentSpawnPacket packet)
        {
            // A player hero here means a packet with a hero id whose controller is player 0 or 1.
            return !string.IsNullOrWhiteSpace(packet.HeroStringId)
                && (packet.ControllingPlayerId == 0 ||
                    packet.ControllingPlayerId == 1);
        }

        /// <summary>
        /// Returns false on the first call for an index and records the time then. Later calls
        /// spawn once 1.5 s have passed. For example, if the index is first seen at t=10.0, calls
        /// at 11.2 wait and a call at 11.5 calls TrySpawn. With no current mission, time reads as
        /// 0.
        /// </summary>
        private bool TrySpawnFallbackAfterGrace(BattleAgentSpawnPacket packet)
        {
            float now = SdkMission.Current?.CurrentTime ?? 0f;
            if (!_pendingSpawnFirstSeen.TryGetValue(packet.AgentIndex, out float firstSeen))
            {
                _pendingSpawnFirstSeen[packet.AgentIndex] = now;
                return false;
            }

            if (now - firstSeen < VanillaSpawnBindGraceSeconds)
                return false;

            return TrySpawn(packet);
        }

        /// <summary>
        /// Picks an active, unbound local agent on the routed team whose character id matches the
        /// packet. An exact owner-lane match wins. When that fails for player lanes 0 or 1, the
        /// other player lane's agents are skipped and the first agent with no classified owner is
        /// taken, or null if none exists. Any other owner takes the first candidate in mission
        /// order.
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
                LogTeamRouteUnresolved("BT SPECTATOR", packet, routePolicy);
                return null;
            }

            // The id is the resolved character's id, so a hero packet matches against the hero's
            // character. It falls back to the raw packet id, then to an empty string.
            string expectedId = ResolveCharacter(packet)?.StringId ?? packet.CharacterStringId ?? "";
            var candidates = new List<Agent>();
            foreach (Agent candidate in mission.Agents)
            {
                if (candidate == null || !candidate.IsActive() || candidate.Team != expectedTeam)
                    continue;
                if (_boundAgentsByHostIndex.Contains(candidate))
                    continue;
                if (!string.Equals(candidate.Character?.StringId ?? "", expectedId, StringComparison.Ordinal))
                    continue;
                candidates.Add(candidate);
            }

            if (candidates.Count == 0) return null;

            // Production invariant: prefer the vanilla-spawned local
            // counterpart for each owner lane. A same-character ghost/joiner
            // mirror may coexist on the same team, but it owns a different
            // host OwnerPlayerId and must remain a real ghost agent.
            foreach (Agent candidate in candidates)
            {
                if (ClassifyLocalOwnerPlayerId(candidate) == packet.OwnerPlayerId)
                    return candidate;
            }

            if (packet.OwnerPlayerId == 0 ||
                packet.OwnerPlayerId == 1)
            {
                foreach (Agent candidate in candidates)
                {
                    byte localOwnerPlayerId = ClassifyLocalOwnerPlayerId(candidate);
                    if (localOwnerPlayerId == 0 ||
                        localOwnerPlayerId == 1)
                        continue;

                    // Hero or faction character-object ownership alone does
                    // not identify a native/main-hero proxy. Only concrete
                    // main/ghost party ownership may bind a player hero lane.
                    return candidate;
                }
                return null;
            }

            return candidates[0];
        }

        private void LogTeamRouteUnresolved(
            string logPrefix,
            BattleAgentSpawnPacket packet,
            string routePolicy)
        {
            // HashSet.Add returns false for an index already logged, so each unresolved index is
            // reported only once per mission.
            if (!_teamRouteUnresolvedLoggedHostIndices.Add(packet.AgentIndex))
                return;

            string detail = string.IsNullOrWhiteSpace(routePolicy) ? "" : $" route={routePolicy}";
            DiagnosticLog2.DebugMsg(
                $"[{logPrefix} TEAM-ROUTE] unresolved hostIdx={packet.AgentIndex} " +
                $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole}{detail} side={packet.TeamSide} " +
                $"owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                $"formHost={packet.FormationIndex} action=skip");
        }

        /// <summary>
        /// Keeps the two maps in step. Rebinding a host index to a different local agent releases
        /// the previous agent so it can be claimed again, and a null agent is recorded without
        /// being marked as bound.
        /// </summary>
        private void BindHostAgentIndex(ushort hostAgentIndex, Agent localAgent)
        {
            if (_agentsByHostIndex.TryGetValue(hostAgentIndex, out Agent previous) &&
                previous != null && previous != localAgent)
            {
                _boundAgentsByHostIndex.Remove(previous);
            }

            _agentsByHostIndex[hostAgentIndex] = localAgent;
            if (localAgent != null) _boundAgentsByHostIndex.Add(localAgent);
        }

        /// <summary>
        /// Re-applies cached movement intent every tick without touching position, so bound agents
        /// keep following the host's last input between state batches. Failures are logged at most
        /// once every 5 s of mission time across all agents.
        /// </summary>
        private void ReplayCachedMovementIntent()
        {
            foreach (var kvp in _lastStateByHostIndex)
            {
                if (!_agentsByHostIndex.TryGetValue(kvp.Key, out Agent agent) || agent == null || !agent.IsActive())
                    continue;

                try
                {
                    ApplySpectatorState(agent, kvp.Value, updatePosition: false);
                }
                catch (Exception ex)
                {
                    float now = SdkMission.Current?.CurrentTime ?? 0f;
                    if (now >= _nextIntentReplayErrorLogAt)
                    {
                        _nextIntentReplayErrorLogAt = now + 5.0f;
                        DiagnosticLog2.DebugMsg(
                            $"[BT SPECTATOR] Intent replay failed hostIdx={kvp.Key}: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        private bool TryMergeIncomingStateEntry(BattleAgentStateEntry incoming, out BattleAgentStateEntry merged)
        {
            return MergeStateEntry(_lastStateByHostIndex, incoming, out merged);
        }

        /// <summary>
        /// Merges a partial host state entry into the last full entry cached for its agent; the
        /// client mission behavior keeps its own cache and merges the same way.
        /// </summary>
        internal static bool MergeStateEntry(
            Dictionary<ushort, BattleAgentStateEntry> lastStateByHostIndex,
            BattleAgentStateEntry incoming,
            out BattleAgentStateEntry merged)
        {
            // The six mask bits 1, 2, 4, 8, 16 and 32 together make 63.
            const int allFields = 63;

            // The first entry for an index is stored as it arrives and marked full, even if its
            // own mask was partial, so its unmasked fields stand as given until a later update
            // overwrites them.
            if (!lastStateByHostIndex.TryGetValue(incoming.AgentIndex, out merged))
            {
                merged = incoming;
                merged.FieldMask = allFields;
                lastStateByHostIndex[incoming.AgentIndex] = merged;
                return true;
            }

            // A zero mask is treated as a full update. For example, a mask of 5 (1|4) copies only
            // position and velocity and keeps the cached look, intent, look direction and policy.
            int mask = incoming.FieldMask == 0
                ? allFields
                : incoming.FieldMask;

            // Position
            if ((mask & 1) != 0)
            {
                merged.PositionX = incoming.PositionX;
                merged.PositionY = incoming.PositionY;
                merged.PositionZ = incoming.PositionZ;
            }

            // Look angle
            if ((mask & 2) != 0)
                merged.LookAngle = incoming.LookAngle;

            // Velocity
            if ((mask & 4) != 0)
            {
                merged.VelocityX = incoming.VelocityX;
                merged.VelocityY = incoming.VelocityY;
            }

            // Movement intent
            if ((mask & 8) != 0)
            {
                merged.MovementFlags = incoming.MovementFlags;
                merged.MoveInputX = incoming.MoveInputX;
                merged.MoveInputY = incoming.MoveInputY;
                merged.LookPitchQ = incoming.LookPitchQ;
                merged.ActionStage = incoming.ActionStage;
            }

            // Look direction
            if ((mask & 16) != 0)
            {
                merged.LookDirX = incoming.LookDirX;
                merged.LookDirY = incoming.LookDirY;
                merged.LookDirZ = incoming.LookDirZ;
            }

            // Movement policy
            if ((mask & 32) != 0)
            {
                merged.MaxSpeed = incoming.MaxSpeed;
                merged.WalkMode = incoming.WalkMode;
                merged.CrouchMode = incoming.CrouchMode;
                merged.EventControlFlags = incoming.EventControlFlags;
            }

            // The cached and returned entry is always marked full, because every field now holds a
            // value that has been merged.
            merged.FieldMask = allFields;
            lastStateByHostIndex[incoming.AgentIndex] = merged;
            return true;
        }

        /// <summary>
        /// Applies intent to the rider and any active mount. When updatePosition is true it also
        /// corrects position on the physics owner, which is the mount when one is active and
        /// otherwise the agent. Errors of 8 m or more teleport both. Smaller errors steer toward
        /// the host position, pushed ahead along the host velocity unless the host is stopped.
        /// </summary>
        private static void ApplySpectatorState(Agent agent, BattleAgentStateEntry entry, bool updatePosition)
        {
            ApplySpectatorMotionIntent(agent, entry);
            Agent mount = agent.MountAgent;
            if (mount != null && mount.IsActive())
                ApplySpectatorMountMotionIntent(mount, entry);

            if (!updatePosition) return;

            Vec3 desired = new Vec3(entry.PositionX, entry.PositionY, entry.PositionZ);
            Agent physicsOwner = mount != null && mount.IsActive() ? mount : agent;
            Vec3 current = physicsOwner.Position;
            float dx = desired.x - current.x;
            float dy = desired.y - current.y;
            float dz = desired.z - current.z;
            float dist2 = dx * dx + dy * dy + dz * dz;

            // The error is measured against the mount's position when riding, since the mount is
            // what carries the rider.
            if (dist2 >= SpectatorHardSnapDistance * SpectatorHardSnapDistance)
            {
                physicsOwner.TeleportToPosition(desired);
                if (physicsOwner != agent)
                    agent.TeleportToPosition(desired);
                return;
            }

            bool hostStopped = entry.VelocityX * entry.VelocityX +
                               entry.VelocityY * entry.VelocityY <= SpectatorStoppedSpeedMps * SpectatorStoppedSpeedMps;
            // For example, a host velocity of (4, 0) moves the target 0.6 m ahead on foot and 1.4
            // m ahead when mounted. Height is taken from the host position without lookahead.
            float lookaheadSeconds = physicsOwner == agent
                ? SpectatorFootLookaheadSeconds
                : SpectatorMountedLookaheadSeconds;
            Vec3 target = hostStopped
                ? desired
                : new Vec3(
                    desired.x + entry.VelocityX * lookaheadSeconds,
                    desired.y + entry.VelocityY * lookaheadSeconds,
                    desired.z);
            Vec2 targetXy = new Vec2(target.x, target.y);
            physicsOwner.SetTargetPosition(targetXy);

            Scene scene = SdkMission.Current?.Scene;
            // Mounts also get a scripted position and direction toward the same target, using the
            // host look angle.
            if (physicsOwner != agent && scene != null)
            {
                WorldPosition worldPosition = new WorldPosition(scene, UIntPtr.Zero, target, false);
                physicsOwner.SetScriptedPositionAndDirection(
                    ref worldPosition,
                    entry.LookAngle,
                    addHumanLikeDelay: true);
            }
        }

        private static void ApplySpectatorMotionIntent(Agent agent, BattleAgentStateEntry entry)
        {
            if (agent == null) return;

            // The movement direction comes from the host look angle, while the look vector comes
            // from BuildLookDirection.
            Vec2 facing = Vec2.FromRotation(entry.LookAngle);
            agent.SetMovementDirection(ref facing);
            agent.LookDirection = BuildLookDirection(entry);

            bool hostStopped = entry.VelocityX * entry.VelocityX +
                               entry.VelocityY * entry.VelocityY <= SpectatorStoppedSpeedMps * SpectatorStoppedSpeedMps;
            // Move inputs are quantized, and dividing by 127 maps 127 to 1.0 and -64 to about
            // -0.5. A stopped host gives a zero input and has its directional move flags removed,
            // so the agent does not creep.
            agent.MovementInputVector = hostStopped
                ? Vec2.Zero
                : new Vec2(entry.MoveInputX / 127f, entry.MoveInputY / 127f);
            agent.MovementFlags = hostStopped
                ? ClearMovementControlFlags((Agent.MovementControlFlag)entry.MovementFlags)
                : (Agent.MovementControlFlag)entry.MovementFlags;
            // A stopped host locks speed at 0; otherwise the host's max speed is used, or -1 when
            // none was sent.
            agent.SetMaximumSpeedLimit(hostStopped ? 0f : ResolveMovingSpeedLimit(entry), isMultiplier: false);
            agent.SetCrouchMode(entry.CrouchMode);
            ApplyReplicatedLocomotionEventFlags(agent, entry, hostStopped);
        }

        /// <summary>
        /// Mounts get no input vector or movement flags of their own. They take only facing, Stand
        /// when stopped, and a speed limit of 0 when stopped or -1 when moving, while position
        /// steering drives them through ApplySpectatorState.
        /// </summary>
        private static void ApplySpectatorMountMotionIntent(Agent mount, BattleAgentStateEntry entry)
        {
            if (mount == null) return;

            bool hostStopped = entry.VelocityX * entry.VelocityX +
                               entry.VelocityY * entry.VelocityY <= SpectatorStoppedSpeedMps * SpectatorStoppedSpeedMps;

            Vec2 facing = Vec2.FromRotation(entry.LookAngle);
            mount.SetMovementDirection(ref facing);
            mount.MovementInputVector = Vec2.Zero;
            mount.MovementFlags = default;
            mount.EventControlFlags = hostStopped
                ? Agent.EventControlFlag.Stand
                : 0;
            mount.SetMaximumSpeedLimit(hostStopped ? 0f : -1f, isMultiplier: false);
        }

        private static float ResolveMovingSpeedLimit(BattleAgentStateEntry entry)
        {
            // Values of 0.01 or less count as not sent and map to -1.
            return entry.MaxSpeed > 0.01f ? entry.MaxSpeed : -1f;
        }

        private static Vec3 BuildLookDirection(BattleAgentStateEntry entry)
        {
            // A non-zero replicated look vector is used as it stands. Otherwise the vector is
            // built from yaw and a pitch sent in thousandths of a radian. For example, LookPitchQ
            // 500 gives a pitch of 0.5 rad, and with yaw 0 that yields about (0.878, 0, 0.479).
            if (entry.LookDirX != 0f || entry.LookDirY != 0f || entry.LookDirZ != 0f)
                return new Vec3(entry.LookDirX, entry.LookDirY, entry.LookDirZ);

            float yaw = entry.LookAngle;
            float pitch = entry.LookPitchQ / 1000f;
            float cosPitch = (float)Math.Cos(pitch);
            return new Vec3(
                (float)Math.Cos(yaw) * cosPitch,
                (float)Math.Sin(yaw) * cosPitch,
                (float)Math.Sin(pitch));
        }

        /// <summary>
        /// Only the walk, run, stand and double-tap bits are replaced, and every other event flag
        /// on the agent is kept. A stopped host forces Stand alone. A moving host whose walk mode
        /// differs from the local agent's also requests Walk or Run to switch the gait.
        /// </summary>
        private static void ApplyReplicatedLocomotionEventFlags(Agent agent, BattleAgentStateEntry entry, bool hostStopped)
        {
            const Agent.EventControlFlag locomotorOwnedFlags =
                Agent.EventControlFlag.Walk |
                Agent.EventControlFlag.Run |
                Agent.EventControlFlag.Stand |
                Agent.EventControlFlag.DoubleTapToDirectionMask;

            Agent.EventControlFlag current = agent.EventControlFlags & ~locomotorOwnedFlags;
            Agent.EventControlFlag requested =
                (Agent.EventControlFlag)(entry.EventControlFlags & (uint)locomotorOwnedFlags);
            if (hostStopped)
            {
                requested = Agent.EventControlFlag.Stand;
            }
            else if (entry.WalkMode != agent.WalkMode)
            {
                requested |= entry.WalkMode
                    ? Agent.EventControlFlag.Walk
                    : Agent.EventControlFlag.Run;
            }

            agent.EventControlFlags = current | requested;
        }

        /// <summary>
        /// Strips forward, backward, strafe and turn bits and keeps all other movement flags, such
        /// as action flags, from the host.
        /// </summary>
        private static Agent.MovementControlFlag ClearMovementControlFlags(Agent.MovementControlFlag flags)
        {
            const Agent.MovementControlFlag locomotorMoveFlags =
                Agent.MovementControlFlag.Forward |
                Agent.MovementControlFlag.Backward |
                Agent.MovementControlFlag.StrafeRight |
                Agent.MovementControlFlag.StrafeLeft |
                Agent.MovementControlFlag.TurnRight |
                Agent.MovementControlFlag.TurnLeft;
            return flags & ~locomotorMoveFlags;
        }

        /// <summary>
        /// Classifies a local agent by the mobile party of its combatant. It returns 0 for the main
        /// party and 1 for a ghost party, meaning one in the session's ghost set or with the
        /// bt_ghost_ prefix that still has a map id. Everything else, including agents with no
        /// party, returns 255.
        /// </summary>
        private static byte ClassifyLocalOwnerPlayerId(Agent agent)
        {
            var party = (agent?.Origin?.BattleCombatant as PartyBase)?.MobileParty;
            if (party == null)
                return 255;

            if (party == MobileParty.MainParty)
                return 0;

            string partyId = party.StringId ?? "";
            if (!string.IsNullOrEmpty(partyId) &&
                !GhostPartyChecker.PartyHasNoMapId(partyId) &&
                (CoopSession.GhostPartyIds.Contains(partyId) ||
                 partyId.StartsWith("bt_ghost_", StringComparison.Ordinal)))
            {
                return 1;
            }

            return 255;
        }

        /// <summary>
        /// Tries the hero first and uses its character object. It falls back to the character id
        /// when the hero is missing, and returns null when neither id is set or resolves.
        /// </summary>
        private static CharacterObject ResolveCharacter(BattleAgentSpawnPacket packet)
        {
            if (!string.IsNullOrEmpty(packet.HeroStringId))
            {
                var hero = MBObjectManager.Instance?.GetObject<Hero>(packet.HeroStringId);
                if (hero?.CharacterObject != null) return hero.CharacterObject;
            }
            if (!string.IsNullOrEmpty(packet.CharacterStringId))
                return MBObjectManager.Instance?.GetObject<CharacterObject>(packet.CharacterStringId);
            return null;
        }

        /// <summary>
        /// Build a TaleWorlds.Core.Equipment from a wire manifest. Items and
        /// item modifiers are resolved by StringId against MBObjectManager;
        /// unknown items are skipped.
        /// </summary>
        private static Equipment BuildEquipmentFromManifest(BattleEquipmentSlot[] manifest)
        {
            var equipment = new Equipment();
            if (manifest == null) return equipment;
            foreach (var slot in manifest)
            {
                // Slots 12 and above are skipped, as are unknown item ids; a modifier id that
                // fails to resolve leaves the item without a modifier.
                if (string.IsNullOrEmpty(slot.ItemStringId) || slot.SlotIndex >= 12) continue;
                var item = MBObjectManager.Instance?.GetObject<ItemObject>(slot.ItemStringId);
                if (item == null) continue;
                ItemModifier modifier = null;
                if (!string.IsNullOrEmpty(slot.ItemModifierId))
                    modifier = MBObjectManager.Instance?.GetObject<ItemModifier>(slot.ItemModifierId);
                equipment[(EquipmentIndex)slot.SlotIndex] = new EquipmentElement(item, modifier);
            }
            return equipment;
        }
    }
}
