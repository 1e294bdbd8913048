using System;
using System.Linq;
using Diagnostics;
using Spectating;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle;

public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
{
    /// <summary>
    /// Returns false when there is no mission or no local agent can be found or spawned; in that
    /// case no map is written. On success the host index is mapped both ways and all per-index
    /// bookkeeping is refreshed, so a repeated packet for the same index overwrites the earlier
    /// entries.
    /// </summary>
    private bool TryBindHostIndex(BattleAgentSpawnPacket packet)
    {
        Mission mission = Mission.Current;
        if (mission == null) return false;
        Agent found;
        // In host-authoritative mode no existing agent is searched for. Player 1 always gets the
        // main-agent fallback, every other packet gets the owned-agent fallback, and the
        // main-agent fallback skips its disable flag and wait in this mode.
        if (UseHostAuthoritativeSpawn())
        {
            found = packet.ControllingPlayerId == 1
                ? TrySpawnFallbackClientMainAgent(mission, packet)
                : TrySpawnFallbackOwnedAgent(mission, packet);
            if (found == null) return false;
        }
        else if (packet.ControllingPlayerId == 0 || packet.ControllingPlayerId == 1)
        {
            // For player IDs 0 and 1 the order is: the existing local hero agent, then (spectator
            // only) an unbound agent matching the packet's identity, then a spawn fallback. Player
            // 1 uses the main-agent fallback except when spectating, where it is spawned as an
            // owned agent instead.
            found = FindLocalHeroAgent(mission, packet.ControllingPlayerId);
            if (found == null && IsSpectatorPresentation)
            {
                found = FindUnboundLocalByIdentity(mission, packet);
            }
            if (found == null && packet.ControllingPlayerId == 0)
            {
                found = TrySpawnFallbackOwnedAgent(mission, packet);
            }
            if (found == null && packet.ControllingPlayerId == 1)
            {
                found = IsSpectatorPresentation ? TrySpawnFallbackOwnedAgent(mission, packet) : TrySpawnFallbackClientMainAgent(mission, packet);
            }
            if (found == null) return false;
        }
        else
        {
            // Every other packet is matched by identity first. A spawn is attempted only when the
            // owner is 0 or 1, or, for other owners, when the agent is on side 1 and a hideout
            // battle is active.
            found = FindUnboundLocalByIdentity(mission, packet);
            if (found == null
                && (packet.OwnerPlayerId == 0 || packet.OwnerPlayerId == 1))
            {
                found = TrySpawnFallbackOwnedAgent(mission, packet);
            }
            if (found == null
                && packet.TeamSide == 1
                && packet.OwnerPlayerId != 0
                && packet.OwnerPlayerId != 1
                && HideoutMissionChecks.IsHideoutBattleActive())
            {
                found = TrySpawnFallbackOwnedAgent(mission, packet);
            }
            if (found == null) return false;
        }

        // Side, formation and owner are captured before relocation so the reinforcement trace can
        // print before/after values; -1 stands for no formation.
        BattleSideEnum localSideBefore = found.Team?.Side ?? BattleSideEnum.None;
        int localFormBefore = found.Formation != null ? (int)found.Formation.FormationIndex : -1;
        byte localOwnerBefore = ClassifyLocalOwnerPlayerId(found);
        // Relocation runs before the index is bound, so the maps below record the agent after any
        // team or formation move.
        TryRelocateHostCommandAgentForBind(mission, packet, found, "direct-bind");

        BindHostAgentIndex(packet.AgentIndex, found);
        _hostIndexByAgent[found] = packet.AgentIndex;
        _ownerPlayerIdByHostIndex[packet.AgentIndex] = packet.OwnerPlayerId;
        _controllingPlayerIdByHostIndex[packet.AgentIndex] = packet.ControllingPlayerId;
        // Only TeamSide 1 maps to Defender; any other byte, for example 0 or 2, maps to Attacker.
        _teamSideByHostIndex[packet.AgentIndex] = packet.TeamSide == 1 ? BattleSideEnum.Defender : BattleSideEnum.Attacker;

        TryApplySpectatorBoundPlayerHeroAdultPresentationClamp(found, packet);

        // Add runs only when logging is on and the packet looks like a reinforcement, and it
        // returns false for an index already traced, so each host index is traced at most once.
        if (DiagnosticLog2.IsEnabled() && ShouldTraceLikelyReinforcementSpawn(packet)
            && _reinforcementTraceBoundHostIndices.Add(packet.AgentIndex))
        {
            DiagnosticLog2.Debug(
                "[CLIENT SPNATIVE REINFORCEMENT TRACE] bound " +
                $"hostIdx={packet.AgentIndex} localIdx={found.Index} char={packet.CharacterStringId} " +
                $"localChar={found.Character?.StringId} hero={packet.HeroStringId} " +
                $"team={packet.TeamSide} localSideBefore={localSideBefore} localSideAfter={found.Team?.Side ?? BattleSideEnum.None} " +
                $"owner={packet.OwnerPlayerId} localOwnerBefore={localOwnerBefore} ctrl={packet.ControllingPlayerId} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                $"formHost={packet.FormationIndex} localFormBefore={localFormBefore} localFormAfter={(found.Formation != null ? (object)found.Formation.FormationIndex : -1)} " +
                $"teamRoute={TeamRouter.DescribeTeamRouting(mission, found.Team)} " +
                $"packetMounted={packet.IsMounted} localHasMount={found.HasMount} localMountIdx={found.MountAgent?.Index ?? -1} " +
                $"origin={DescribeAgentOriginParty(found)} activeHumans={CountActiveHumanAgentsSafe(mission)}");
        }

        SpNativeCommandTeamRole commandTeamRole = (SpNativeCommandTeamRole)packet.CommandTeamRole;
        bool commandBoundRuntime =
            commandTeamRole == SpNativeCommandTeamRole.HostPlayerCommand ||
            commandTeamRole == SpNativeCommandTeamRole.GameplayClientCommand ||
            commandTeamRole == SpNativeCommandTeamRole.PlayerSideAiAlly;
        bool reinforcementPacket = IsLikelyReinforcementSpawnPacket(packet);
        // Command-bound roles are logged when their role is selected for proof logging. Otherwise
        // reinforcement packets are logged while the counter, compared before it is incremented,
        // is below the limit; with a limit of 3, the first three qualifying packets log.
        if (commandBoundRuntime &&
            (ShouldLogFormationRouteProof(commandTeamRole) ||
             reinforcementPacket && _formationRouteProofReinforcementLogs++ < FormationRouteProofReinforcementLogLimit))
        {
            Team expectedTeam;
            string expectedRoute;
            bool expectedTeamResolved = TeamRouter.TryResolveCommandTeam(
                mission,
                packet.CommandTeamRole,
                packet.TeamSide,
                out expectedTeam,
                out expectedRoute);
            // A failed resolution counts as a mismatch even if both teams are null.
            bool teamMatches = expectedTeamResolved && found.Team == expectedTeam;
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE FORM-ROUTE] bound hostIdx={packet.AgentIndex} localIdx={found.Index} " +
                $"char={packet.CharacterStringId} owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                $"role={commandTeamRole} side={packet.TeamSide} route={expectedRoute} teamMatch={(teamMatches ? 1 : 0)} " +
                $"formHost={packet.FormationIndex} localForm={(found.Formation != null ? (object)found.Formation.FormationIndex : -1)} " +
                $"expectedTeam={TeamRouter.DescribeTeamRouting(mission, expectedTeam)} " +
                $"actualTeam={TeamRouter.DescribeTeamRouting(mission, found.Team)}");
        }

        // In a spectator friendly duel, binding the client player triggers fading out every other
        // active client proxy. The bound agent is already in _hostIndexByAgent at this point, so
        // the sweep skips it.
        if (IsSpectatorPresentation && CoopSession.InFriendlyPvpDuel && packet.ControllingPlayerId == 1)
        {
            if (SpectatorBattleController.IsClientProxyAgent(found))
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PVP] Bound client player spawn to spectator proxy " +
                    $"hostIdx={packet.AgentIndex} localIdx={found.Index} owner={packet.OwnerPlayerId}");
            }

            SuppressUnboundSpectatorClientProxyAgents(mission, $"client-player-bound:{packet.AgentIndex}");
        }

        // After the authoritative state is applied, the stored health is clamped into [1,
        // HealthLimit]. For example, Health 0 with limit 100 stores 1, and Health 150 stores 100.
        // The index is also cleared from the pending-spawn and dead sets.
        AgentSpawnBinder.ApplyAuthoritativeAgentState(packet, found);
        _ownedSpawnPacketFirstSeenTime.Remove(packet.AgentIndex);
        _authoritativeHealthByAgent[found] = Math.Max(
            1f,
            Math.Min(found.HealthLimit, found.Health));
        _deadHostAgentIndices.Remove(packet.AgentIndex);

        // Track agents controlled or owned by the local peer.
        if (!IsSpectatorPresentation)
        {
            if (packet.ControllingPlayerId == 1 || packet.OwnerPlayerId == 1)
            {
                _clientOwnedAgents.Add(found);
            }
        }

        // A replay ghost is the local peer's own agent outside spectator mode. A spectator-bound
        // hero is any bound agent whose character is a hero while spectating.
        bool isClientPeerReplayGhost = !IsSpectatorPresentation
            && packet.ControllingPlayerId == 1;
        bool isSpectatorBoundPlayerHero = IsSpectatorPresentation
            && found.Character is CharacterObject spectatorBoundCco
            && spectatorBoundCco.IsHero;

        // Apply equipment before the controller is changed.
        if (!isClientPeerReplayGhost && !isSpectatorBoundPlayerHero && packet.Equipment != null && packet.Equipment.Length > 0)
        {
            // Ordinary agents receive only the armor part of the manifest; an empty or null
            // manifest leaves equipment unchanged.
            ApplyEquipmentManifestArmorOnly(found, packet.Equipment);
        }
        else if (isSpectatorBoundPlayerHero && packet.Equipment != null && packet.Equipment.Length > 0)
        {
            // Spectator-bound heroes receive the full manifest instead. Replay ghosts get no
            // equipment change at all.
            ApplyEquipmentManifest(found, packet.Equipment);
            DiagnosticLog2.Debug($"[BT SPECTATOR EQUIP] Applied full hero manifest hostIdx={packet.AgentIndex} " +
                $"char={found.Character?.StringId ?? "?"} localIdx={found.Index} slots={packet.Equipment.Length}");
        }

        // Replicated players are driven by the host's inputs, not by local AI.
        if (packet.ControllingPlayerId == 0 ||
            (IsSpectatorPresentation && packet.ControllingPlayerId == 1))
        {
            // Player 0, and player 1 when spectating, lose their local controller and have AI
            // unpaused, mount included. A failure is only logged, so binding still completes.
            try
            {
                AgentControllerType prev = found.Controller;
                found.Controller = AgentControllerType.None;
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE CTRL] hostIdx={packet.AgentIndex} char={packet.CharacterStringId} " +
                    $"controller {prev} -> {found.Controller} (ghost driven by replicated inputs)");
                found.SetIsAIPaused(false);
                if (found.HasMount && found.MountAgent != null)
                {
                    AgentControllerType mprev = found.MountAgent.Controller;
                    found.MountAgent.Controller = AgentControllerType.None;
                    found.MountAgent.SetIsAIPaused(false);
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE CTRL] mount of hostIdx={packet.AgentIndex} " +
                        $"controller {mprev} -> {found.MountAgent.Controller}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE] Set Controller=None failed for idx={packet.AgentIndex}: {ex.Message}");
            }
        }

        try
        {
            // Position and facing come from the packet; W is passed as -1f. A teleport failure is
            // logged and does not abort the bind.
            Vec3 target = new Vec3(packet.SpawnPositionX, packet.SpawnPositionY, packet.SpawnPositionZ, -1f);
            found.TeleportToPosition(target);
            Vec2 movementDirection = Vec2.FromRotation(packet.SpawnDirection);
            found.SetMovementDirection(ref movementDirection);

            // Mounted agents get the puppet controller, except the local peer's own agent, which
            // keeps normal mount handling.
            if (packet.IsMounted && !isClientPeerReplayGhost)
            {
                EnsureMountedPuppetController(found);
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE] Attached MountedPuppetController to hostIdx={packet.AgentIndex} " +
                    $"char={packet.CharacterStringId}");
            }
        }
        catch (Exception ex)
        {
            // Best-effort.
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE] Initial teleport idx={packet.AgentIndex} failed: {ex.Message}");
        }

        // Local player binding: the local hero becomes the mission's main agent
        // and takes the player role on its team so orders can be issued.
        if (!IsSpectatorPresentation && packet.ControllingPlayerId == 1)
        {
            // The local player's agent becomes the mission's main agent under Player control, and
            // its team becomes the player team even when that team is null.
            mission.MainAgent = found;
            found.Controller = AgentControllerType.Player;
            mission.PlayerTeam = found.Team;
            if (found.Team != null)
            {
                try
                {
                    // When host command assignment is active, the hero and team fields are set
                    // before the assignment packet is built and applied. They are set again after
                    // this block on every path.
                    if (IsCommandAssignmentAuthorityActive())
                    {
                        _ourHeroAgent = found;
                        _ourPlayerTeam = found.Team;
                        ApplyHostCommandAssignmentToLocalMission(BuildCurrentCommandAssignmentPacket());
                        DiagnosticLog2.Debug("[CLIENT SPNATIVE COMMAND] Applied command role from host/AI assignment during local bind");
                    }
                    else
                    {
                        // Without host assignment, the agent takes the player role and owns the
                        // order controller and every formation, including empty ones. All
                        // formations are then deselected.
                        found.Team.SetPlayerRole(true, false);
                        if (found.Team.PlayerOrderController != null)
                        {
                            found.Team.PlayerOrderController.Owner = found;
                        }
                        foreach (Formation formation in found.Team.FormationsIncludingEmpty)
                        {
                            if (formation != null)
                            {
                                formation.PlayerOwner = found;
                            }
                        }
                        found.Team.PlayerOrderController?.SelectAllFormations(false);
                        DiagnosticLog2.Debug("[CLIENT SPNATIVE] Applied player-role: SetPlayerRole + PlayerOrderController.Owner + per-formation PlayerOwner");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug($"[CLIENT SPNATIVE] Player-role setup failed: {ex.Message}");
                }
            }
            // Per-life state for the local player is reset here: death and pseudo-death flags,
            // blow and hit sequence tracking, and camera and hold state. Time fields return to
            // their negative starting values.
            _ourHeroAgent = found;
            _ourPlayerTeam = found.Team;
            _mainAgentDeathReceived = false;
            _localMainPseudoDead = false;
            _clientPlayerDownSequence = 0;
            _clientPlayerBlowSequence = 0;
            _hostPlayerBlowSequenceSeen = false;
            _lastAppliedHostPlayerBlowSequence = 0;
            _hostControlledAgentBlowSequenceSeen = false;
            _lastAppliedHostControlledAgentBlowSequence = 0;
            _hostPlayerBlowPresentationSequenceSeen = false;
            _lastAppliedHostPlayerBlowPresentationSequence = 0;
            _lastSuppressedHostRepresentationHitOnLocalMainTime = -1000f;
            _lastAcceptedLocalControlledBodyHit = default;
            _lastAppliedHostControlledBodyHit = default;
            _authoritativePlayerBlowApplyDepth = 0;
            _localMainPseudoDeathHoldPositionSet = false;
            _localMainPseudoDeathCameraFrameSet = false;
            _localMainPseudoDeathCameraFrameVersion = 0;
            _localMainPseudoDeathSergeantsReleased = false;
            _localMainPseudoDeathAgent = null;
            _localMainPseudoDeathMountAgent = null;
            _localMainPseudoDeathLastDiagTime = -1f;
            _localMainPseudoDeathLastMessageTime = -1f;
            _localMainPseudoDeathLastSergeantReleaseTime = -1f;
            _localMainPseudoDeathLastMountDetachLogTime = -1f;

            // The order event subscription runs on every local bind; the logged formation fields
            // report -1/false when the agent has no formation.
            SubscribeOrderEventIfClient();
            int formIdx = found.Formation != null ? (int)found.Formation.FormationIndex : -1;
            bool formAI = found.Formation?.IsAIControlled ?? false;
            bool formOwn = found.Formation?.PlayerOwner == found;
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE] Bound MainAgent to local hero (idx={packet.AgentIndex} " +
                $"team={found.Team?.Side} controller={found.Controller} " +
                $"formationIdx={formIdx} formationAI={formAI} formationPlayerOwner={formOwn})");
        }

        if (CoopSession.EnableVerboseLogging)
        {
            DiagnosticLog2.Debug($"[CLIENT SPNATIVE] Mapped host idx={packet.AgentIndex} -> local agent " +
                      $"char={found.Character?.StringId ?? "?"} localIdx={found.Index} team={found.Team?.Side} " +
                      $"ctrlPlayer={packet.ControllingPlayerId}");
        }
        // A pending death for this index is dropped because the index is now bound to a live
        // agent.
        _deathPendingHostAgentIndices.Remove(packet.AgentIndex);
        return true;
    }

    /// <summary>
    /// Runs only in a spectator friendly duel. Agents are iterated over a copied list so the
    /// mission's collection can change during fade-out. Inactive agents, non-proxies and agents
    /// already bound to a host index are skipped.
    /// </summary>
    private void SuppressUnboundSpectatorClientProxyAgents(Mission mission, string reason)
    {
        if (!IsSpectatorPresentation
            || !CoopSession.InFriendlyPvpDuel
            || mission == null)
        {
            return;
        }

        foreach (Agent agent in mission.Agents.ToList())
        {
            if (agent == null || !agent.IsActive()
                || !SpectatorBattleController.IsClientProxyAgent(agent)
                || _hostIndexByAgent.ContainsKey(agent))
            {
                continue;
            }

            try
            {
                agent.Controller = AgentControllerType.None;
                agent.SetIsAIPaused(false);
                agent.FadeOut(true, true);
                // The set records suppressed local indices, so a log line is written once per
                // index even though suppression can repeat.
                if (_suppressedSpectatorClientProxyLocalAgentIndices.Add(agent.Index))
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR PVP] Suppressed unbound spectator client proxy agent " +
                        $"localIdx={agent.Index} reason={reason}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PVP] Failed to suppress unbound spectator client proxy agent " +
                    $"localIdx={agent.Index} reason={reason}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void SuppressUnboundSpectatorShellStandInAgents(Mission mission, string reason)
    {
        if (!IsSpectatorPresentation || mission == null)
        {
            return;
        }

        foreach (Agent shellStand in mission.Agents.ToList())
        {
            if (shellStand == null || !shellStand.IsActive() || !SpectatorStandinManager.IsShellAgent(shellStand)
                || _hostIndexByAgent.ContainsKey(shellStand))
            {
                continue;
            }

            try
            {
                shellStand.Controller = AgentControllerType.None;
                shellStand.SetIsAIPaused(false);
                shellStand.FadeOut(true, true);
                if (_suppressedSpectatorShellStandInLocalAgentIndices.Add(shellStand.Index))
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR STANDIN] Suppressed unbound spectator shell stand-in agent " +
                        $"localIdx={shellStand.Index} reason={reason}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR STANDIN] Failed to suppress unbound spectator shell stand-in agent " +
                    $"localIdx={shellStand.Index} reason={reason}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns a team only when routing succeeds with a non-null team that is not Team.Invalid.
    /// Otherwise it logs the unresolved route and returns null.
    /// </summary>
    private Team ResolvePacketCommandTeamOrNull(Mission mission, BattleAgentSpawnPacket packet, string logPrefix)
    {
        Team resolvedTeam;
        string route;
        if (TeamRouter.TryResolveCommandTeam(
                mission,
                packet.CommandTeamRole,
                packet.TeamSide,
                out resolvedTeam,
                out route) &&
            resolvedTeam != null &&
            resolvedTeam != Team.Invalid)
        {
            if (CoopSession.EnableVerboseLogging)
            {
                DiagnosticLog2.Debug(
                    $"[{logPrefix} TEAM-ROUTE] hostIdx={packet.AgentIndex} " +
                    $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} route={route} " +
                    $"team={TeamRouter.DescribeTeamRouting(mission, resolvedTeam)}");
            }

            return resolvedTeam;
        }

        LogTeamRouteUnresolved(logPrefix, packet, null);
        return null;
    }

    /// <summary>
    /// Creates at most one fallback hero agent per behavior instance. It returns null while waiting
    /// or on any failure, so the caller's bind fails for that packet.
    /// </summary>
    private Agent TrySpawnFallbackClientMainAgent(Mission mission, BattleAgentSpawnPacket packet)
    {
        bool useHostAuthoritativeSpawn = UseHostAuthoritativeSpawn();
        // The disable flag is honoured only outside host-authoritative mode.
        if (!useHostAuthoritativeSpawn && CoopSession.DisableSpNativeClientMainAgentFallback)
        {
            LogSpawnGuardDetail(
                $"[CLIENT SPNATIVE MAIN-SPAWN-GUARD] fallback disabled by flag hostIdx={packet.AgentIndex} " +
                $"char={packet.CharacterStringId} hero={packet.HeroStringId}");
            return null;
        }

        // After one fallback spawn, later calls look up the existing hero agent instead of
        // spawning a second one.
        if (_fallbackClientMainAgentSpawned)
        {
            return FindLocalHeroAgent(mission, 1);
        }

        // Outside host-authoritative mode the first packet only records its time and returns null.
        // Later calls keep returning null until ClientMainAgentFallbackDelaySec has passed: first
        // seen at t=10 with a delay of D, spawning is allowed from t=10+D.
        if (!useHostAuthoritativeSpawn)
        {
            float now = mission.CurrentTime;
            if (_clientMainSpawnPacketFirstSeenTime < 0f)
            {
                _clientMainSpawnPacketFirstSeenTime = now;
                LogSpawnGuardDetail(
                    "[CLIENT SPNATIVE MAIN-SPAWN-GUARD] client hero spawn packet arrived but no local MainHero agent exists yet " +
                    $"hostIdx={packet.AgentIndex}; waiting {1.25f:F2}s for vanilla spawn");
                return null;
            }

            if (now - _clientMainSpawnPacketFirstSeenTime < ClientMainAgentFallbackDelaySec)
            {
                return null;
            }
        }

        // The agent is built from the campaign's main hero, not from the packet's character ID.
        CharacterObject mainCharacter = Hero.MainHero?.CharacterObject;
        if (mainCharacter == null)
        {
            LogSpawnGuardDetail("[CLIENT SPNATIVE MAIN-SPAWN-GUARD] fallback skipped: Hero.MainHero.CharacterObject missing");
            return null;
        }

        // A null team stops the spawn here, so no agent is created without a routed team.
        Team team = ResolvePacketCommandTeamOrNull(mission, packet, "CLIENT SPNATIVE MAIN-SPAWN-GUARD");
        if (team == null || team == Team.Invalid)
        {
            LogSpawnGuardDetail(
                $"[CLIENT SPNATIVE MAIN-SPAWN-GUARD] fallback skipped: team missing sideByte={packet.TeamSide}");
            return null;
        }

        Vec3 position = new Vec3(packet.SpawnPositionX, packet.SpawnPositionY, packet.SpawnPositionZ, -1f);
        Vec2 direction = Vec2.FromRotation(packet.SpawnDirection);
        // A near-zero direction (length at most 0.01) is replaced with Vec2.Forward so the agent
        // gets a valid facing.
        if (direction.LengthSquared <= 0.0001f)
        {
            direction = Vec2.Forward;
        }

        try
        {
            // The agent uses a main party origin with the Player controller; horses are disabled
            // only when the packet says the hero is unmounted.
            AgentBuildData buildData = new AgentBuildData(
                    new PartyAgentOrigin(PartyBase.MainParty, mainCharacter))
                .Team(team)
                .InitialPosition(ref position)
                .InitialDirection(ref direction)
                .Controller(AgentControllerType.Player)
                .NoHorses(!packet.IsMounted);

            try
            {
                // The formation is chosen by troop class for the team's side. If that lookup
                // throws, the agent spawns without an explicit formation.
                FormationClass formationClass = mission.GetAgentTroopClass(team.Side, mainCharacter);
                Formation formation = team.GetFormation(formationClass);
                if (formation != null)
                {
                    buildData = buildData.Formation(formation);
                }
            }
            catch (Exception ex)
            {
                LogSpawnGuardDetail(
                    "[CLIENT SPNATIVE MAIN-SPAWN-GUARD] fallback formation assignment skipped: " +
                    ex.Message);
            }

            // The spawned flag is set only after SpawnAgent succeeds, so if spawning throws, a
            // later call may try again.
            Agent agent = mission.SpawnAgent(buildData, false);
            _fallbackClientMainAgentSpawned = true;
            AgentSpawnBinder.RegisterFallbackSpawn(packet, agent);
            LogSpawnGuardDetail(
                "[CLIENT SPNATIVE MAIN-SPAWN-GUARD] spawned fallback MainHero agent " +
                $"hostIdx={packet.AgentIndex} localIdx={agent.Index} team={team.Side} " +
                $"pos=({position.x:F1},{position.y:F1},{position.z:F1}) mountedWanted={packet.IsMounted}");
            return agent;
        }
        catch (Exception ex)
        {
            LogSpawnGuardDetail(
                "[CLIENT SPNATIVE MAIN-SPAWN-GUARD] fallback spawn failed: " +
                ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
