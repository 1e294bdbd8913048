/*
 * Matches battle agents announced by the host in spawn packets to agents in the local mission and
 * keeps the host-index bindings in step. A bound host-command agent can be moved onto the command
 * team its packet resolves to. A spectator can fall back to a side-and-owner match. The
 * `_agentsByHostIndex` map, the `_boundAgentsByHostIndex` set and the per-purpose log counters are
 * shared with the rest of the behavior and change only through these helpers. Ownership is read
 * from an agent's origin party, where byte 0xFF means no known owner. Most other helpers build
 * lookup keys or write throttled diagnostics.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Authority;
using TestCommands;
using Spectating;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Moves an already bound host-command agent onto the team that `TeamRouter` resolves for
        /// the packet's role and side. It returns true only when the move completed, so false
        /// covers both "not applicable" and "nothing to do", and in those cases the agent is left
        /// untouched.
        /// </summary>
        private bool TryRelocateHostCommandAgentForBind(
            Mission mission,
            BattleAgentSpawnPacket packet,
            Agent agent,
            string reason)
        {
            // Applies only on a gameplay client that is not presenting as spectator, and only when
            // the packet and the local origin-party classification both say owner 0.
            if (agent == null ||
                !agent.IsActive() ||
                this.IsSpectatorPresentation ||
                !CoopSession.IsClient ||
                packet.CommandTeamRole != (byte)SpNativeCommandTeamRole.HostPlayerCommand ||
                packet.OwnerPlayerId != (byte)0 ||
                ClassifyLocalOwnerPlayerId(agent) != (byte)0)
            {
                return false;
            }

            // `route` is kept only for the failure and proof log lines below.
            if (!TeamRouter.TryResolveCommandTeam(
                    mission,
                    packet.CommandTeamRole,
                    packet.TeamSide,
                    out Team target,
                    out string route) ||
                target == null ||
                target == Team.Invalid)
            {
                return false;
            }

            // An agent already on the target team needs no move, so this reports false rather than
            // success.
            if (agent.Team == target)
            {
                return false;
            }

            if (agent.Team == null || agent.Team == Team.Invalid)
            {
                return false;
            }

            // TeamSide 1 means Defender and every other byte means Attacker, so a value of 2 also
            // maps to Attacker. The move is refused unless the source team and the target team
            // both sit on that side, so an agent never changes battle side here.
            BattleSideEnum requiredSide = packet.TeamSide == (byte)1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;
            if (agent.Team.Side != requiredSide || target.Side != requiredSide)
            {
                return false;
            }

            Formation sourceFormation = agent.Formation;
            // The agent's current formation index wins over the packet's index. The packet value
            // is used only when the agent has no formation.
            if (!TryGetFormationClassForRelocation(
                    sourceFormation,
                    packet.FormationIndex,
                    out FormationClass targetFormationClass))
            {
                return false;
            }

            Formation targetFormation;
            Team sourceTeam;
            try
            {
                // An exception from the lookup is logged with the target-formation tag and ends
                // the attempt before the agent is changed.
                targetFormation = target.GetFormation(targetFormationClass);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE TEAM-ROUTE] host-command relocation failed hostIdx={packet.AgentIndex} " +
                    $"localIdx={agent.Index} reason={reason}:target-formation error={ex.GetType().Name}:{ex.Message} " +
                    $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} route={route} " +
                    $"source={TeamRouter.DescribeTeamRouting(mission, agent.Team)} target={TeamRouter.DescribeTeamRouting(mission, target)}");
                return false;
            }

            if (targetFormation == null)
            {
                return false;
            }

            sourceTeam = agent.Team;
            try
            {
                // Both team descriptions are taken before the move, so the proof log shows the
                // source team as it was.
                string sourceTeamDescription = TeamRouter.DescribeTeamRouting(mission, sourceTeam);
                string targetTeamDescription = TeamRouter.DescribeTeamRouting(mission, target);
                int oldFormationIndex = sourceFormation != null ? (int)sourceFormation.FormationIndex : -1;
                // Detaching from the old formation before `SetTeam`, then attaching to the target
                // team's formation, keeps the agent from being left in a formation that belongs to
                // its previous team.
                agent.Formation = null;
                agent.SetTeam(target, false);
                agent.Formation = targetFormation;
                // Counts successful moves only and feeds the milestone check in
                // `ShouldLogHostCommandRelocationProof`.
                int movedTotal = ++this._hostCommandRelocationTotal;
                if (ShouldLogHostCommandRelocationProof(movedTotal))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE TEAM-ROUTE] host-command bind relocation hostIdx={packet.AgentIndex} " +
                        $"localIdx={agent.Index} char={agent.Character?.StringId ?? ""} owner={packet.OwnerPlayerId} " +
                        $"ctrl={packet.ControllingPlayerId} side={packet.TeamSide} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                        $"route={route} reason={reason} movedTotal={movedTotal} " +
                        $"form={oldFormationIndex}->{(int)targetFormation.FormationIndex} " +
                        $"source={sourceTeamDescription} target={targetTeamDescription} " +
                        $"origin={DescribeAgentOriginParty(agent)}");
                }

                return true;
            }
            catch (Exception ex)
            {
                // If one of the three assignments throws partway, nothing is rolled back. The
                // agent can stay on the target team with no formation.
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE TEAM-ROUTE] host-command relocation failed hostIdx={packet.AgentIndex} " +
                    $"localIdx={agent.Index} reason={reason}:move error={ex.GetType().Name}:{ex.Message} " +
                    $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} route={route} " +
                    $"source={TeamRouter.DescribeTeamRouting(mission, sourceTeam)} target={TeamRouter.DescribeTeamRouting(mission, target)}");
                return false;
            }
        }

        /// <summary>
        /// Accepts indexes 0 through 9 as `FormationClass` values. For example, a null source
        /// formation with packet index 3 gives class 3, while packet index 12 gives false with
        /// Infantry in the out value. A negative index can come only from a source formation.
        /// </summary>
        private static bool TryGetFormationClassForRelocation(
            Formation sourceFormation,
            byte packetFormationIndex,
            out FormationClass formationClass)
        {
            formationClass = FormationClass.Infantry;
            int index = sourceFormation != null
                ? (int)sourceFormation.FormationIndex
                : packetFormationIndex;
            if (index < 0 || index >= 10)
            {
                return false;
            }

            formationClass = (FormationClass)index;
            return true;
        }

        /// <summary>
        /// The first `HostCommandRelocationProofLogLimit` calls always log. After that, only move
        /// totals of 50, 100, 250, 500, 750 and 1000 do. The call counter advances on every call,
        /// even past the limit.
        /// </summary>
        private bool ShouldLogHostCommandRelocationProof(int movedTotal)
        {
            if (this._hostCommandRelocationProofLogs++ < HostCommandRelocationProofLogLimit)
            {
                return true;
            }

            return movedTotal == 50 ||
                movedTotal == 100 ||
                movedTotal == 250 ||
                movedTotal == 500 ||
                movedTotal == 750 ||
                movedTotal == 1000;
        }

        /// <summary>
        /// Spectator fallback for a gameplay-client-command packet owned by player 1. It returns
        /// the first active, not yet bound agent on the packet's side whose character id is a
        /// candidate and whose origin classifies as owner 1. The strict team and route policy do
        /// not affect the match; they appear only in the log. When several agents qualify,
        /// enumeration order of `mission.Agents` picks the one returned.
        /// </summary>
        private Agent FindSpectatorGameplayClientProxyBySideAndOwner(
            Mission mission,
            BattleAgentSpawnPacket packet,
            HashSet<string> targetCharacters,
            Team strictTargetTeam,
            string teamRoutePolicy)
        {
            if (!this.IsSpectatorPresentation ||
                packet.CommandTeamRole != (byte)SpNativeCommandTeamRole.GameplayClientCommand ||
                packet.OwnerPlayerId != (byte)1)
            {
                return null;
            }

            BattleSideEnum targetSide = packet.TeamSide == (byte)1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;
            foreach (Agent agent in mission.Agents)
            {
                // Skipping agents already in the bound set keeps one local agent from being
                // claimed by two host indices.
                if (agent == null || !agent.IsActive() || agent.Team?.Side != targetSide || this._boundAgentsByHostIndex.Contains(agent))
                {
                    continue;
                }

                string characterId = agent.Character?.StringId ?? "";
                if (!targetCharacters.Contains(characterId))
                {
                    continue;
                }

                if (ClassifyLocalOwnerPlayerId(agent) != (byte)1)
                {
                    continue;
                }

                // The log budget is spent once per successful match; the match itself is returned
                // whether or not it logs.
                if (this._spectatorSideOwnerBindLogs++ < SpectatorSideOwnerBindLogLimit)
                {
                    DiagnosticLog2.WriteLine(
                        $"[BT SPECTATOR BIND] side-owner compatibility bind hostIdx={packet.AgentIndex} " +
                        $"localIdx={agent.Index} char={characterId} owner={packet.OwnerPlayerId} " +
                        $"ctrl={packet.ControllingPlayerId} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                        $"side={packet.TeamSide} strictRoute={teamRoutePolicy} " +
                        $"strictTeam={TeamRouter.DescribeTeamRouting(mission, strictTargetTeam)} actualTeam={TeamRouter.DescribeTeamRouting(mission, agent.Team)} " +
                        $"origin={DescribeAgentOriginParty(agent)}");
                }

                return agent;
            }

            return null;
        }

        /// <summary>
        /// Same condition as the guard at the top of
        /// `FindSpectatorGameplayClientProxyBySideAndOwner`.
        /// </summary>
        private bool IsSpectatorGameplayClientPresentationBind(BattleAgentSpawnPacket packet)
        {
            return this.IsSpectatorPresentation &&
                packet.CommandTeamRole == (byte)SpNativeCommandTeamRole.GameplayClientCommand &&
                packet.OwnerPlayerId == (byte)1;
        }

        /// <summary>
        /// Updates the host-index map and the bound set together. When a host index is rebound to a
        /// different agent, the previous agent leaves the bound set. Rebinding the same agent
        /// changes nothing. Binding null stores a null entry and frees the previous agent. Only the
        /// previous agent of this host index is released, so an agent bound under another index
        /// keeps that entry.
        /// </summary>
        private void BindHostAgentIndex(ushort hostAgentIndex, Agent localAgent)
        {
            if (this._agentsByHostIndex.TryGetValue(hostAgentIndex, out Agent previousAgent) &&
                previousAgent != null &&
                previousAgent != localAgent)
            {
                this._boundAgentsByHostIndex.Remove(previousAgent);
            }

            this._agentsByHostIndex[hostAgentIndex] = localAgent;
            if (localAgent != null)
            {
                this._boundAgentsByHostIndex.Add(localAgent);
            }
        }

        private static bool ShouldTraceLikelyReinforcementSpawn(BattleAgentSpawnPacket packet)
        {
            // Reinforcement tracing is produced only with verbose logging on.
            if (!CoopSession.EnableVerboseLogging)
            {
                return false;
            }

            return IsLikelyReinforcementSpawnPacket(packet);
        }

        private static bool IsLikelyReinforcementSpawnPacket(BattleAgentSpawnPacket packet)
        {
            // With no current mission the time counts as 0. A packet then qualifies only if
            // `ReinforcementTraceLikelyMissionTimeFloor` is not above 0 and its spawn context is
            // `Normal`.
            float missionTime = Mission.Current?.CurrentTime ?? 0f;
            return missionTime >= ReinforcementTraceLikelyMissionTimeFloor && packet.SpawnContext == BattleAgentSpawnContexts.Normal;
        }

        /// <summary>
        /// Each of the three roles has its own budget of `FormationRouteProofPerRoleLogLimit` log
        /// lines, and every call spends one from that role's counter. Any other role never logs.
        /// </summary>
        private bool ShouldLogFormationRouteProof(SpNativeCommandTeamRole role)
        {
            switch (role)
            {
                case SpNativeCommandTeamRole.HostPlayerCommand:
                    return this._formationRouteProofHostLogs++ < FormationRouteProofPerRoleLogLimit;
                case SpNativeCommandTeamRole.GameplayClientCommand:
                    return this._formationRouteProofClientLogs++ < FormationRouteProofPerRoleLogLimit;
                case SpNativeCommandTeamRole.PlayerSideAiAlly:
                    return this._formationRouteProofAiAllyLogs++ < FormationRouteProofPerRoleLogLimit;
                default:
                    return false;
            }
        }

        private void LogTeamRouteUnresolved(string logPrefix, BattleAgentSpawnPacket packet, string routePolicy)
        {
            // `HashSet.Add` returns false for a repeat, so each host agent index is reported once
            // for as long as the set holds it.
            if (!this._teamRouteUnresolvedLoggedHostIndices.Add(packet.AgentIndex))
            {
                return;
            }

            // A blank policy drops the route field entirely instead of printing an empty value.
            string route = string.IsNullOrWhiteSpace(routePolicy)
                ? ""
                : $" route={routePolicy}";
            DiagnosticLog2.WriteLine(
                $"[{logPrefix} TEAM-ROUTE] unresolved hostIdx={packet.AgentIndex} " +
                $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole}{route} side={packet.TeamSide} " +
                $"owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} formHost={packet.FormationIndex} action=skip");
        }

        private static string DescribeAgentOriginParty(Agent agent)
        {
            // Agents with no origin, or whose combatant is not a `PartyBase`, are reported as
            // "none". Otherwise the mobile party id is used, falling back to the party's text and
            // then to "party".
            PartyBase party = agent?.Origin?.BattleCombatant as PartyBase;
            if (party == null)
            {
                return "none";
            }

            return party.MobileParty?.StringId ?? party.ToString() ?? "party";
        }

        private static int CountActiveHumanAgentsSafe(Mission mission)
        {
            // -1 marks a missing mission or an exception while enumerating, so callers can tell it
            // from a real count of 0.
            if (mission == null)
            {
                return -1;
            }

            int count = 0;
            try
            {
                foreach (Agent agent in mission.Agents)
                {
                    // Counts active agents that have a character and are not mounts.
                    if (agent != null && agent.IsActive() && agent.Character != null && !agent.IsMount)
                    {
                        count++;
                    }
                }
            }
            catch
            {
                return -1;
            }

            return count;
        }

        private void LogNativeMissionRosterList(string stage)
        {
            // The second delegate marks agents that already have a host index, using the reverse
            // map.
            AgentTelemetry.SnapshotBattleAgents(
                "CLIENT",
                CoopSession.SpNativeBattleId ?? "",
                stage,
                Mission.Current,
                agent => DescribeAgentOriginParty(agent),
                agent => this._hostIndexByAgent.ContainsKey(agent));
        }

        /// <summary>
        /// Gathers every character id a local agent may carry for this packet, always including the
        /// packet's character id (empty string when null). Comparison is ordinal, so ids differing
        /// only in case stay distinct.
        /// </summary>
        private static HashSet<string> BuildLocalCharacterIdentityCandidates(
            BattleAgentSpawnPacket packet,
            out string hostOwnedRemoteMirrorCharacterId)
        {
            hostOwnedRemoteMirrorCharacterId = "";
            HashSet<string> candidates = new HashSet<string>(StringComparer.Ordinal)
            {
                packet.CharacterStringId ?? ""
            };

            if (string.IsNullOrWhiteSpace(packet.HeroStringId))
            {
                return candidates;
            }

            // For a host-owned hero (owner 0) that resolves locally, the hero's own character id
            // is added and also handed out, so the caller can later tell whether that id was used.
            // For example, packet character "a" with a hero whose character is "b" yields {a, b}
            // and out "b".
            if (packet.OwnerPlayerId == (byte)0 &&
                CompanionHeroGuard.TryResolveHero(packet.HeroStringId, out Hero ownerHero) &&
                ownerHero?.CharacterObject != null)
            {
                hostOwnedRemoteMirrorCharacterId = ownerHero.CharacterObject.StringId ?? "";
                if (!string.IsNullOrEmpty(hostOwnedRemoteMirrorCharacterId))
                {
                    candidates.Add(hostOwnedRemoteMirrorCharacterId);
                }

                return candidates;
            }

            // Otherwise, only a spectator handling owner 1 adds the locally mirrored hero's
            // character id. Every other case keeps the packet id alone.
            if (!CoopSession.IsSpectator ||
                packet.OwnerPlayerId != (byte)1 ||
                !CompanionMirror.TryGetMirror(packet.HeroStringId, out Hero localHero) ||
                localHero?.CharacterObject == null)
            {
                return candidates;
            }

            string canonicalCharacterId = localHero.CharacterObject.StringId ?? "";
            if (!string.IsNullOrEmpty(canonicalCharacterId))
            {
                candidates.Add(canonicalCharacterId);
            }

            return candidates;
        }

        /// <summary>
        /// Logs only when the bound agent actually carries the host-owned mirror id, and that id
        /// differs from the packet's own character id.
        /// </summary>
        private static void LogHostOwnedRemoteMirrorAdoptionIfNeeded(
            BattleAgentSpawnPacket packet,
            Agent agent,
            string hostOwnedRemoteMirrorCharacterId)
        {
            if (packet.OwnerPlayerId != (byte)0 ||
                string.IsNullOrEmpty(hostOwnedRemoteMirrorCharacterId) ||
                string.Equals(hostOwnedRemoteMirrorCharacterId, packet.CharacterStringId ?? "", StringComparison.Ordinal))
            {
                return;
            }

            if (!string.Equals(
                    agent.Character?.StringId ?? "",
                    hostOwnedRemoteMirrorCharacterId,
                    StringComparison.Ordinal))
            {
                return;
            }

            LogSpawnGuardDetail(
                "[CLIENT SPNATIVE OWNER-SPAWN-GUARD] adopted host-owned remote mirror " +
                $"hostIdx={packet.AgentIndex} original={packet.HeroStringId} " +
                $"mirrorChar={hostOwnedRemoteMirrorCharacterId} localIdx={agent.Index} " +
                $"origin={(agent.Origin?.BattleCombatant as PartyBase)?.MobileParty?.StringId ?? "none"}");
        }

        /// <summary>
        /// Derives the owner byte from the agent's origin mobile party, and the numbering flips
        /// with spectator mode. As a spectator, the local main party is 0 and a ghost party is 1.
        /// Otherwise the main party is 1 and a ghost party is 0. 0xFF means no party or an
        /// unrecognised party.
        /// </summary>
        private static byte ClassifyLocalOwnerPlayerId(Agent agent)
        {
            MobileParty party = (agent?.Origin?.BattleCombatant as PartyBase)?.MobileParty;
            if (party == null)
            {
                return 0xFF;
            }

            if (CoopSession.IsSpectator)
            {
                if (party == MobileParty.MainParty)
                {
                    return 0;
                }

                string partyId = party.StringId ?? "";
                // Cohort proxy party ids are excluded first. A ghost is then any id in
                // `CoopSession.GhostPartyIds` or any id starting with "bt_ghost_".
                if (!string.IsNullOrEmpty(partyId) &&
                    !GhostPartyChecker.IsCohortProxyPartyStringId(partyId) &&
                    (CoopSession.GhostPartyIds.Contains(partyId) ||
                     partyId.StartsWith("bt_ghost_", StringComparison.Ordinal)))
                {
                    return 1;
                }

                return 0xFF;
            }

            if (party == MobileParty.MainParty)
            {
                return 1;
            }

            // Outside spectator mode only the `GhostPartyIds` set is consulted; the id prefix
            // plays no part.
            string remotePartyId = party.StringId ?? "";
            if (!string.IsNullOrEmpty(remotePartyId) &&
                CoopSession.GhostPartyIds.Contains(remotePartyId))
            {
                return 0;
            }

            return 0xFF;
        }

        private static Agent FindLocalHeroAgent(Mission mission, byte controllingPlayerId)
        {
            // Picks the hero id with the same flip as `ClassifyLocalOwnerPlayerId`. A spectator
            // maps controller 0 to the main hero, while a gameplay client maps controller 1 to it.
            // Any other controller value maps to the ghost hero.
            string targetHeroStringId = CoopSession.IsSpectator
                ? controllingPlayerId == (byte)0
                    ? Hero.MainHero?.StringId ?? ""
                    : CoopSession.GhostHeroStringId ?? ""
                : controllingPlayerId == (byte)1
                    ? Hero.MainHero?.StringId ?? ""
                    : CoopSession.GhostHeroStringId ?? "";
            if (!string.IsNullOrEmpty(targetHeroStringId))
            {
                foreach (Agent agent in mission.Agents)
                {
                    if (agent == null || !agent.IsActive())
                    {
                        continue;
                    }

                    // The first active agent whose character's hero has that string id is
                    // returned.
                    if (agent.Character is CharacterObject character &&
                        character.HeroObject != null &&
                        character.HeroObject.StringId == targetHeroStringId)
                    {
                        return agent;
                    }
                }
            }

            // When the id search finds nothing, a spectator in a friendly PvP duel looking for
            // controller 1 falls back to the client proxy hero, matched by reference. Otherwise
            // the result is null.
            if (CoopSession.IsSpectator &&
                CoopSession.InFriendlyPvpDuel &&
                controllingPlayerId == (byte)1 &&
                SpectatorBattleController.TryGetClientProxyHero(out Hero expectedGameplayHero) &&
                expectedGameplayHero != null)
            {
                foreach (Agent agent in mission.Agents)
                {
                    if (agent == null || !agent.IsActive())
                    {
                        continue;
                    }

                    if (agent.Character is CharacterObject character &&
                        character.HeroObject == expectedGameplayHero)
                    {
                        return agent;
                    }
                }
            }

            return null;
        }
    }
}
