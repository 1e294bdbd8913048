/*
 * Processes host command assignments on a gameplay client during an SpNative battle, and keeps the
 * local mission's command state and selection visuals in line with them. HandleCommandAssignment
 * filters and caches each packet, calls ApplyHostCommandAssignmentToLocalMission to set the main
 * agent, player team, player role and per-formation ownership from a 16-bit formation mask, then
 * acknowledges it. RequestHostCommandAssignmentReplay asks the host to resend an assignment, at
 * most once per second. Agents that IsKnownOrOriginHostOwned accepts are moved out of the local
 * PlayerTeam into the HostPlayerCommand team, on each assignment and on a mission-time tick, and
 * the deployment order-of-battle UI is then refreshed through reflection. The selection ticks run
 * only after the first assignment has set _hasHostCommandAssignment: they refresh labels and
 * outline agents of selected, approved formations, tracked in _clientSelectionContourAgents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using Diagnostics;
using TestCommands;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Checks run in a fixed order: message kind, client role, battle state, spectator, player
        /// id, then battle id. A packet that passes all of them is cached, applied and always
        /// acknowledged, even when it repeats the previous assignment. Only the "received" log
        /// depends on whether anything changed.
        /// </summary>
        public void HandleCommandAssignment(BattleCommandAssignmentPacket packet)
        {
            // Acks and replay requests share this packet type, so anything but the assignment kind
            // stops here without touching state.
            if (packet.MessageKind != BattleCommandAssignmentPacket.KindAssignment)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] ignored assignment control kind={packet.MessageKind} "
                          + $"battleId={packet.BattleId} reason=not-host-assignment");
                return;
            }

            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (CoopSession.IsSpectator)
            {
                DiagnosticLog2.Debug("[BT SPECTATOR COMMAND] ignored host command assignment "
                          + $"battleId={packet.BattleId} reason=spectator-no-command-authority");
                return;
            }

            // Packets whose PlayerId is not 1 are dropped silently, before any state is read or
            // written.
            if (packet.PlayerId != 1)
            {
                return;
            }

            // A packet counts as stale only when both ids are non-empty and differ. For example,
            // packet "B2" against current "B1" is dropped, while a packet with an empty id, or a
            // session with no current id, is accepted.
            if (!string.IsNullOrEmpty(packet.BattleId)
                && !string.IsNullOrEmpty(CoopSession.SpNativeBattleId)
                && !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] ignored stale assignment battleId={packet.BattleId} " +
                          $"current={CoopSession.SpNativeBattleId}");
                return;
            }

            // This must be computed before the fields below are overwritten, so the comparison is
            // against the previous assignment. The first assignment always counts as changed
            // because _hasHostCommandAssignment starts false.
            bool assignmentChanged =
                !_hasHostCommandAssignment
                || _hostCommandAssignmentArmyMode != packet.IsArmyCommandMode
                || _hostApprovedCommandMask != packet.AllowedFormationMask
                || _hostCommandAssignmentPlayerGeneral != packet.IsPlayerGeneral
                || _hostCommandAssignmentPlayerSergeant != packet.IsPlayerSergeant
                || _hostCommandAssignmentSide != packet.Side
                || _hostCommandAssignmentRole != packet.CommandTeamRole;

            // The cache is updated before the apply step and is kept even if the apply step
            // returns early (no active hero, wrong role, unresolved team). Setting
            // _hasHostCommandAssignment here is what lets the selection ticks in this file start
            // running.
            _hasHostCommandAssignment = true;
            _hostCommandAssignmentArmyMode = packet.IsArmyCommandMode;
            _hostApprovedCommandMask = packet.AllowedFormationMask;
            _hostCommandAssignmentPlayerGeneral = packet.IsPlayerGeneral;
            _hostCommandAssignmentPlayerSergeant = packet.IsPlayerSergeant;
            _hostCommandAssignmentSide = packet.Side;
            _hostCommandAssignmentRole = packet.CommandTeamRole;

            // Uses the same hero fallback as the apply step (_ourHeroAgent, else MainAgent), so
            // the before and after snapshots describe the agent that the apply step works on.
            LogClientSelectionDiagnostics("assignment-before-apply",
                Mission.Current,
                null,
                _ourHeroAgent != null ? _ourHeroAgent : Mission.Current?.MainAgent,
                packet.AllowedFormationMask);
            ApplyHostCommandAssignmentToLocalMission(packet);
            LogClientSelectionDiagnostics("assignment-after-apply",
                Mission.Current,
                null,
                _ourHeroAgent != null ? _ourHeroAgent : Mission.Current?.MainAgent,
                packet.AllowedFormationMask);
            if (assignmentChanged)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] received assignment armyMode={packet.IsArmyCommandMode} " +
                          $"mask=0x{packet.AllowedFormationMask:X4} side={packet.Side} " +
                          $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                          $"general={packet.IsPlayerGeneral} sergeant={packet.IsPlayerSergeant}");
            }
            // The ack goes out for every accepted assignment, which lets the host see that a
            // repeated send arrived. The flag only controls logging.
            SendCommandAssignmentAck(packet, assignmentChanged);
        }

        /// <summary>
        /// Sends the assignment back with MessageKind set to KindAck; every other field is left as
        /// received. Logging is throttled to one line per 5 seconds unless the assignment changed.
        /// </summary>
        private void SendCommandAssignmentAck(BattleCommandAssignmentPacket assignment, bool logBecauseChanged)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (CoopSession.IsSpectator)
            {
                return;
            }

            if (CoopSession.Client == null)
            {
                return;
            }

            // Only MessageKind is set on ack, so battle id, side, role and mask go back exactly as
            // the host sent them.
            BattleCommandAssignmentPacket ack = assignment;
            ack.MessageKind = BattleCommandAssignmentPacket.KindAck;
            byte[] raw = PacketSerializer.SerializeSpNativeBattleCommandAssignment(ack);
            CoopSession.Client.SendRaw(raw);

            DateTime now = DateTime.UtcNow;
            // A changed assignment always logs. Otherwise the ack logs only once the 5-second
            // window has passed, and each log moves the window forward: an ack logged at t=0 s
            // suppresses unchanged acks at t=2 s and t=4 s, and the next one at t=5 s or later
            // logs again.
            if (logBecauseChanged || now >= _nextCommandAssignmentAckLogUtc)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] sent assignment ack battleId={ack.BattleId} " +
                          $"mask=0x{ack.AllowedFormationMask:X4} side={ack.Side} " +
                          $"role={(SpNativeCommandTeamRole)ack.CommandTeamRole}");
                _nextCommandAssignmentAckLogUtc = now.AddSeconds(5.0);
            }
        }

        /// <summary>
        /// Builds a KindReplayRequest packet with a zero mask and both role flags false, filled
        /// from what the client can see locally. It gives up silently if the client is not
        /// connected, is spectating, or is outside an SpNative battle.
        /// </summary>
        private void RequestHostCommandAssignmentReplay(string reason)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (CoopSession.IsSpectator)
            {
                return;
            }

            if (CoopSession.Client == null)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            // Calls arriving within one second of the last accepted request are dropped, not
            // queued, so a burst of triggers sends a single request.
            DateTime now = DateTime.UtcNow;
            if (now < _nextCommandAssignmentReplayRequestUtc)
            {
                return;
            }

            // The window is moved forward before the packet is built and sent, so the one-second
            // limit holds even if a later step throws.
            _nextCommandAssignmentReplayRequestUtc = now.AddSeconds(1.0);
            // The side byte is 1 when the hero's team is on the Defender side and 0 otherwise,
            // including when there is no hero or the hero has no team.
            byte side = 0;
            Agent localHero = _ourHeroAgent ?? Mission.Current?.MainAgent;
            if (localHero?.Team != null)
            {
                side = localHero.Team.Side == BattleSideEnum.Defender ? (byte)1 : (byte)0;
            }
            BattleCommandAssignmentPacket request = new BattleCommandAssignmentPacket
            {
                MessageKind = BattleCommandAssignmentPacket.KindReplayRequest,
                BattleId = CoopSession.SpNativeBattleId ?? "",
                PlayerId = 1,
                Side = side,
                CommandTeamRole = (byte)SpNativeCommandTeamRole.GameplayClientCommand,
                AllowedFormationMask = 0,
                IsArmyCommandMode = IsLocalArmyCommandModeLikely(),
                IsPlayerGeneral = false,
                IsPlayerSergeant = false
            };
            byte[] raw = PacketSerializer.SerializeSpNativeBattleCommandAssignment(request);
            CoopSession.Client.SendRaw(raw);
            DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] requested assignment replay reason={reason} " +
                      $"battleId={request.BattleId} side={request.Side}");
        }

        /// <summary>
        /// Makes the local mission reflect the cached assignment. It returns early if the hero is
        /// missing or inactive, if the role is not GameplayClientCommand, if the team cannot be
        /// resolved, or if the hero already belongs to another team. Otherwise, inside one try, it
        /// sets the main agent, controller, PlayerTeam, order controller owner, player role and
        /// per-formation ownership, then clears ownership on other teams.
        /// </summary>
        private void ApplyHostCommandAssignmentToLocalMission(BattleCommandAssignmentPacket packet)
        {
            Mission mission = Mission.Current;
            Agent hero = _ourHeroAgent ?? mission?.MainAgent;
            if (mission == null || hero == null || !hero.IsActive())
            {
                return;
            }

            if (packet.CommandTeamRole != (byte)SpNativeCommandTeamRole.GameplayClientCommand)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] rejected assignment role=" +
                          $"{(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                          "reason=not-gameplay-client-command");
                return;
            }

            // A resolver success that still yields null or Team.Invalid is treated as a failure
            // too, so the steps below never run against an unusable team.
            if (!TeamRouter.TryResolveCommandTeam(mission,
                    packet.CommandTeamRole,
                    packet.Side,
                    out Team team,
                    out string routeReason)
                || team == null
                || team == Team.Invalid)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] rejected assignment side={packet.Side} " +
                          $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} route={routeReason}");
                return;
            }
            // Relocation runs before the hero-team check, so host-owned agents are moved out of
            // the current PlayerTeam even when this assignment is rejected just below.
            RelocateEarlyRemoteHostCommandAgentsFromPlayerTeam(mission, "assignment");
            LogClientSelectionDiagnostics("assignment-resolved-before-mutate", mission, team, hero, packet.AllowedFormationMask);

            // A hero with no team passes this check. The hero's own team is never changed here;
            // only mission-level and team-level pointers are set.
            if (hero.Team != null && hero.Team != team)
            {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] rejected assignment hero-team mismatch " +
                          $"heroTeam={TeamRouter.DescribeTeamRouting(mission, hero.Team)} assignedTeam={TeamRouter.DescribeTeamRouting(mission, team)}");
                return;
            }

            // Each assignment is guarded by an inequality check, so a repeated identical
            // assignment leaves the mission and team properties untouched.
            try
            {
                if (mission.MainAgent != hero)
                {
                    mission.MainAgent = hero;
                }

                if (hero.Controller != AgentControllerType.Player)
                {
                    hero.Controller = AgentControllerType.Player;
                }

                if (mission.PlayerTeam != team)
                {
                    mission.PlayerTeam = team;
                }

                if (team.PlayerOrderController != null && team.PlayerOrderController.Owner != hero)
                {
                    team.PlayerOrderController.Owner = hero;
                }

                // The role flags are captured first so the log below fires only when SetPlayerRole
                // actually changed them.
                bool beforeGeneral = team.IsPlayerGeneral;
                bool beforeSergeant = team.IsPlayerSergeant;
                ResolveAssignmentPlayerRole(packet, out bool targetGeneral, out bool targetSergeant);
                // SetPlayerRole has its own try so that a failure there still lets the formation
                // ownership pass below run.
                try
                {
                    team.SetPlayerRole(targetGeneral, targetSergeant);
                    if (beforeGeneral != team.IsPlayerGeneral || beforeSergeant != team.IsPlayerSergeant)
                    {
                        DiagnosticLog2.Debug($"[CLIENT SPNATIVE COMMAND] applied player role armyMode={packet.IsArmyCommandMode} " +
                                  $"mask=0x{packet.AllowedFormationMask:X4} packetGeneral={packet.IsPlayerGeneral} " +
                                  $"packetSergeant={packet.IsPlayerSergeant} beforeGeneral={beforeGeneral} " +
                                  $"beforeSergeant={beforeSergeant} afterGeneral={team.IsPlayerGeneral} " +
                                  $"afterSergeant={team.IsPlayerSergeant}");
                    }
                }
                catch (Exception roleEx)
                {
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE COMMAND] SetPlayerRole failed: " + roleEx.Message);
                }

                // FormationsIncludingEmpty is used so that empty formations also get the right
                // owner and AI state before troops are put into them.
                foreach (object formationObject in team.FormationsIncludingEmpty)
                {
                    if (!(formationObject is Formation formation))
                    {
                        continue;
                    }

                    int formationIndex = (int)formation.FormationIndex;
                    // Bit i of the mask approves FormationIndex i, and indexes outside 0..15 are
                    // never approved. For example, mask 0x0005 approves indexes 0 and 2; a
                    // hero-owned formation at index 1 loses its PlayerOwner and is handed to AI.
                    bool approved = formationIndex >= 0
                                    && formationIndex < 16
                                    && (packet.AllowedFormationMask & (1 << formationIndex)) != 0;

                    if (approved)
                    {
                        if (formation.PlayerOwner != hero)
                        {
                            formation.PlayerOwner = hero;
                        }
                    }
                    else if (formation.PlayerOwner == hero)
                    {
                        formation.PlayerOwner = null;
                    }

                    // Only unapproved formations have their AI control switched here. Approved
                    // formations keep whatever AI-control state they already had.
                    if (!approved && !formation.IsAIControlled)
                    {
                        formation.SetControlledByAI(true, false);
                    }
                }

                // With a zero mask nothing is approved, so any leftover selection is cleared. With
                // a non-zero mask the current selection is left as it is.
                if (packet.AllowedFormationMask == 0 && team.PlayerOrderController != null)
                {
                    LogClientSelectionDiagnostics("assignment-before-zero-clear", mission, team, hero, packet.AllowedFormationMask);
                    team.PlayerOrderController.ClearSelectedFormations();
                    LogClientSelectionDiagnostics("assignment-after-zero-clear", mission, team, hero, packet.AllowedFormationMask);
                }

                // Runs last so that ownership removed elsewhere cannot undo what was just set on
                // the assigned team.
                ClearLocalHeroCommandOwnershipOutsideTeam(mission, hero, team, packet.Side);
                LogClientSelectionDiagnostics("assignment-after-mutate", mission, team, hero, packet.AllowedFormationMask);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE COMMAND] apply assignment failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Clears the hero's ownership of order controllers and formations on teams other than the
        /// assigned one. It only looks at teams whose Side casts to 0 when the side byte is 1, and
        /// to 1 for any other byte; other teams are skipped. Any exception is logged and swallowed,
        /// so the caller goes on to its final diagnostics.
        /// </summary>
        private void ClearLocalHeroCommandOwnershipOutsideTeam(
            Mission mission,
            Agent hero,
            Team assignedTeam,
            byte side)
        {
            try
            {
                foreach (object teamObject in mission.Teams)
                {
                    // The assigned team and Team.Invalid are skipped, so ownership that was just
                    // granted is never undone here.
                    if (!(teamObject is Team other) || other == null || other == Team.Invalid || other == assignedTeam)
                    {
                        continue;
                    }

                    if ((int)other.Side == (side == 1 ? 0 : 1))
                    {
                        if (other.PlayerOrderController != null && other.PlayerOrderController.Owner == hero)
                        {
                            other.PlayerOrderController.Owner = null;
                        }

                        foreach (object formationObject in other.FormationsIncludingEmpty)
                        {
                            if (formationObject is Formation formation && formation.PlayerOwner == hero)
                            {
                                formation.PlayerOwner = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE COMMAND] clear foreign ownership failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs relocation on a mission-time interval instead of every frame. A negative last-run
        /// time means it has never run, so the first eligible tick always runs.
        /// </summary>
        private void TickEarlyRemoteHostCommandRelocation()
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient || IsSpectatorPresentation)
            {
                return;
            }

            Mission mission = Mission.Current;
            if (mission == null || mission.MissionEnded)
            {
                return;
            }

            float now = mission.CurrentTime;
            if (_lastEarlyRemoteHostRelocationSec >= 0.0f
                && now - _lastEarlyRemoteHostRelocationSec < EarlyRemoteHostRelocationIntervalSec)
            {
                return;
            }

            // The timestamp is recorded before relocating, so a call that throws still waits a
            // full interval before the next attempt.
            _lastEarlyRemoteHostRelocationSec = now;
            RelocateEarlyRemoteHostCommandAgentsFromPlayerTeam(mission, "tick");
        }

        /// <summary>
        /// Moves agents from the current PlayerTeam to the HostPlayerCommand team on the same side
        /// and returns how many were moved. It returns 0 if the target cannot be resolved, is the
        /// source itself, or is on a different Side. Each agent keeps its formation class in the
        /// target team.
        /// </summary>
        private int RelocateEarlyRemoteHostCommandAgentsFromPlayerTeam(Mission mission, string reason)
        {
            if (!CoopSession.IsClient || IsSpectatorPresentation)
            {
                return 0;
            }

            Team source = mission.PlayerTeam;
            if (source == null || source == Team.Invalid)
            {
                return 0;
            }

            // The side byte comes from the source team, so the target must be on the same side as
            // the local player's team; this is checked again below with target.Side.
            byte side = SideByteForTeam(source);
            if (!TeamRouter.TryResolveCommandTeam(
                    mission,
                    (byte)SpNativeCommandTeamRole.HostPlayerCommand,
                    side,
                    out Team target,
                    out string route)
                || target == null
                || target == Team.Invalid
                || target == source
                || target.Side != source.Side)
            {
                return 0;
            }

            List<Agent> candidates = new List<Agent>();
            // Candidates are collected from a ToList snapshot, and the moves happen in a separate
            // loop, so changing teams never alters a collection that is still being enumerated.
            foreach (object item in mission.Agents.ToList())
            {
                // The main agent and the local hero are always excluded, so the player's own agent
                // never leaves PlayerTeam through this path. Mounts are excluded, as are agents
                // that IsKnownOrOriginHostOwned rejects.
                if (!(item is Agent agent)
                    || !agent.IsActive()
                    || agent.IsMount
                    || agent.Team != source
                    || agent == mission.MainAgent
                    || agent == _ourHeroAgent
                    || !IsKnownOrOriginHostOwned(agent))
                {
                    continue;
                }

                candidates.Add(agent);
            }

            if (candidates.Count == 0)
            {
                return 0;
            }

            int moved = 0;
            int skippedNoFormation = 0;
            int failed = 0;
            foreach (Agent agent in candidates)
            {
                Formation old = agent.Formation;
                if (old == null)
                {
                    skippedNoFormation++;
                    continue;
                }

                // An agent whose formation class cannot be worked out is counted with the
                // no-formation skips, not as a failure.
                if (!TryGetFormationClassForRelocation(old, 0, out FormationClass klass))
                {
                    skippedNoFormation++;
                    continue;
                }

                Formation dest;
                try
                {
                    dest = target.GetFormation(klass);
                }
                catch (Exception ex)
                {
                    failed++;
                    if (_earlyRemoteHostRelocationProofLogs++ < EarlyRemoteHostRelocationProofLogLimit)
                    {
                        DiagnosticLog2.Debug("[CLIENT SPNATIVE TEAM-ROUTE] early remote-host relocation target formation failed "
                                  + $"reason={reason} localIdx={agent.Index} class={klass} "
                                  + $"error={ex.GetType().Name}:{ex.Message}");
                    }
                    continue;
                }

                if (dest == null)
                {
                    failed++;
                    continue;
                }

                try
                {
                    // Order matters: the agent leaves its old formation first, then changes team,
                    // then joins the target team's formation of the same class, so it is never in
                    // a formation of a team it no longer belongs to.
                    agent.Formation = null;
                    agent.SetTeam(target, false);
                    agent.Formation = dest;
                    moved++;
                }
                catch (Exception ex)
                {
                    failed++;
                    if (_earlyRemoteHostRelocationProofLogs++ < EarlyRemoteHostRelocationProofLogLimit)
                    {
                        DiagnosticLog2.Debug("[CLIENT SPNATIVE TEAM-ROUTE] early remote-host relocation move failed "
                                  + $"reason={reason} localIdx={agent.Index} "
                                  + $"char={agent.Character?.StringId ?? ""} "
                                  + $"class={klass} error={ex.GetType().Name}:{ex.Message}");
                    }
                }
            }

            if (moved <= 0 && failed <= 0 && skippedNoFormation <= 0)
            {
                return 0;
            }

            // The total accumulates across calls and ticks. The order-of-battle UI is refreshed
            // only when agents actually moved.
            _earlyRemoteHostRelocationTotal += moved;
            if (moved > 0)
            {
                RefreshDeploymentOrderOfBattleAfterTeamRelocation(mission, reason, moved);
            }

            if (moved > 0 || failed > 0 || DiagnosticLog2.IsVerbose())
            {
                // The proof-log counter increases every time this condition is evaluated. Past the
                // cap, a line is logged only when the running total lands exactly on a milestone
                // (50, SpawnBindBudgetPerTick, 250, 500, 750, 1000); a jump from 48 to 52, for
                // example, logs nothing for 50.
                if (_earlyRemoteHostRelocationProofLogs++ < EarlyRemoteHostRelocationProofLogLimit
                    || _earlyRemoteHostRelocationTotal == 50
                    || _earlyRemoteHostRelocationTotal == SpawnBindBudgetPerTick
                    || _earlyRemoteHostRelocationTotal == 250
                    || _earlyRemoteHostRelocationTotal == 500
                    || _earlyRemoteHostRelocationTotal == 750
                    || _earlyRemoteHostRelocationTotal == 1000)
                {
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE TEAM-ROUTE] early remote-host relocation " +
                              $"reason={reason} route={route} moved={moved} total={_earlyRemoteHostRelocationTotal} " +
                              $"skippedNoFormation={skippedNoFormation} failed={failed} " +
                              $"source={TeamRouter.DescribeTeamRouting(mission, source)} target={TeamRouter.DescribeTeamRouting(mission, target)}");
                }
            }

            return moved;
        }

        /// <summary>
        /// Refreshes the deployment order-of-battle screen only in Deployment mode. It finds the
        /// Gauntlet handler by full type name, reads its _dataSource through reflection, refreshes
        /// the formation items, then calls RefreshValues. It stops at the first handler that
        /// refreshed at least one item, and detail keeps the last outcome for the log.
        /// </summary>
        private void RefreshDeploymentOrderOfBattleAfterTeamRelocation(
            Mission mission,
            string reason,
            int moved)
        {
            if (mission.Mode != MissionMode.Deployment)
            {
                return;
            }

            bool invoked = false;
            string detail = "handler-not-found";
            try
            {
                // Behaviours are matched by full type name string, so the search finds nothing,
                // and detail stays "handler-not-found", whenever that type is not among the
                // mission behaviours.
                foreach (MissionBehavior item in mission.MissionBehaviors.ToList())
                {
                    Type behaviorType = item.GetType();
                    if (!string.Equals(behaviorType.FullName,
                            "TaleWorlds.MountAndBlade.GauntletUI.Mission.Singleplayer.MissionGauntletOrderOfBattleUIHandler",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    object dataSource = FindInstanceField(behaviorType, "_dataSource")?.GetValue(item);
                    if (dataSource == null)
                    {
                        detail = "data-source-null";
                        continue;
                    }

                    // If a handler refreshed no items, the search moves on and RefreshValues is
                    // not called for it.
                    int refreshedItems = RefreshOrderOfBattleFormationItems(dataSource, out detail);
                    if (refreshedItems <= 0)
                    {
                        continue;
                    }

                    MethodInfo refreshValues = FindInstanceMethod(dataSource.GetType(),
                        "RefreshValues",
                        0);
                    refreshValues?.Invoke(dataSource, null);
                    invoked = true;
                    detail = $"ok refreshed={refreshedItems}";
                    break;
                }
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ":" + ex.Message;
            }

            // Logs for the first DeploymentOobRefreshProofLogLimit calls. After that, it logs only
            // in verbose mode and only when no refresh was invoked.
            if (_deploymentOobRefreshProofLogs++ < DeploymentOobRefreshProofLogLimit
                || (DiagnosticLog2.IsVerbose() && !invoked))
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE DEPLOY-OOB] refresh after remote-host relocation " +
                          $"reason={reason} moved={moved} invoked={invoked} detail={detail} " +
                          $"playerTeam={TeamRouter.DescribeTeamRouting(mission, mission.PlayerTeam)}");
            }
        }

        /// <summary>
        /// Walks the view model's _allFormations list through reflection. For each item with a
        /// non-null Formation property, it calls RefreshFormation(formation, Any, false) when a
        /// three-parameter method exists, then OnSizeChanged. Only items on which OnSizeChanged was
        /// found and invoked are counted, and the final detail reports just that count or
        /// "no-formation-items-refreshed".
        /// </summary>
        private static int RefreshOrderOfBattleFormationItems(object dataSource, out string detail)
        {
            detail = "formation-list-missing";
            IEnumerable allFormations = FindInstanceField(dataSource.GetType(), "_allFormations")
                ?.GetValue(dataSource) as IEnumerable;
            if (allFormations == null)
            {
                return 0;
            }

            int refreshed = 0;
            foreach (object item in allFormations)
            {
                if (item == null)
                {
                    continue;
                }

                Type itemType = item.GetType();
                Formation formation = FindInstanceProperty(itemType, "Formation")?.GetValue(item) as Formation;
                if (formation == null)
                {
                    continue;
                }

                // RefreshFormation is optional: when it is missing, OnSizeChanged is still tried
                // and the item can still be counted.
                MethodInfo refreshFormation = FindInstanceMethod(itemType, "RefreshFormation", 3);
                if (refreshFormation != null)
                {
                    refreshFormation.Invoke(item,
                        new object[] { formation, DeploymentFormationClass.Any, false });
                }

                MethodInfo onSizeChanged = FindInstanceMethod(itemType, "OnSizeChanged", 0);
                if (onSizeChanged == null)
                {
                    detail = "formation-item-size-method-missing";
                    continue;
                }

                onSizeChanged.Invoke(item, null);
                refreshed++;
            }

            detail = refreshed > 0 ? $"refreshed={refreshed}" : "no-formation-items-refreshed";
            return refreshed;
        }

        /// <summary>
        /// Refreshes agent-label selection visuals when the selected-formation mask changes, and
        /// otherwise at most once per SelectionVisualRefreshIntervalSec of mission time. It does
        /// nothing until an assignment has arrived.
        /// </summary>
        private void TickClientSelectionVisualRefresh()
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient || IsSpectatorPresentation || !_hasHostCommandAssignment)
            {
                return;
            }

            Mission mission = Mission.Current;
            if (mission == null || mission.MissionEnded)
            {
                return;
            }

            MBReadOnlyList<Formation> selectedFormations = mission.PlayerTeam?.PlayerOrderController?.SelectedFormations;
            ushort selectedMask = BuildSelectedFormationMask(selectedFormations);
            // Resetting the stored mask to 0 makes the next non-empty selection count as changed,
            // so it refreshes at once even if it matches the selection from before.
            if (selectedMask == 0)
            {
                _lastSelectionVisualRefreshMask = 0;
                return;
            }

            float now = mission.CurrentTime;
            bool maskChanged = selectedMask != _lastSelectionVisualRefreshMask;
            bool intervalElapsed = _lastSelectionVisualRefreshSec < 0.0f
                                   || now - _lastSelectionVisualRefreshSec >= SelectionVisualRefreshIntervalSec;
            if (!maskChanged && !intervalElapsed)
            {
                return;
            }

            _lastSelectionVisualRefreshMask = selectedMask;
            _lastSelectionVisualRefreshSec = now;
            RefreshMissionAgentLabelSelectionView(mission, $"tick maskChanged={maskChanged}");
        }

        /// <summary>
        /// Outlines every eligible agent in the selected formations that the assignment approves,
        /// and removes the outline from agents that no longer qualify. Any failed gate (inactive
        /// session, ended mission, command UI hidden, nothing selected and approved) clears all
        /// outlines instead of leaving them behind.
        /// </summary>
        private void TickClientSelectionContourBridge()
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient || IsSpectatorPresentation || !_hasHostCommandAssignment)
            {
                ClearClientSelectionContourBridge("inactive");
                return;
            }

            Mission mission = Mission.Current;
            if (mission == null || mission.MissionEnded)
            {
                ClearClientSelectionContourBridge("mission-ended");
                return;
            }

            MBReadOnlyList<Formation> selectedFormations = mission.PlayerTeam?.PlayerOrderController?.SelectedFormations;
            ushort selectedMask = BuildSelectedFormationMask(selectedFormations);
            ushort approvedMask = GetApprovedCommandMaskForCommandAssignment();
            // Only formations that are both selected and approved are outlined. For example,
            // selected 0x0003 and approved 0x0001 give 0x0001, so only formation index 0 is
            // outlined.
            ushort effectiveSelectedMask = (ushort)(selectedMask & approvedMask);
            bool commandUiActive = IsClientSelectionCommandUiActive(mission);
            if (!commandUiActive)
            {
                ClearClientSelectionContourBridge("command-ui-inactive");
                return;
            }
            if (effectiveSelectedMask == 0 || selectedFormations == null)
            {
                ClearClientSelectionContourBridge("no-selected-approved-formations");
                return;
            }

            // The refresh uses the same throttle as the label refresh, with separate timestamps.
            // After a clear, the stored time is -1, so the next active tick refreshes immediately.
            float now = mission.CurrentTime;
            bool maskChanged = effectiveSelectedMask != _lastSelectionContourMask;
            bool intervalElapsed = _lastSelectionContourRefreshSec < 0.0f
                                   || now - _lastSelectionContourRefreshSec >= SelectionVisualRefreshIntervalSec;
            if (!maskChanged && !intervalElapsed)
            {
                return;
            }

            _lastSelectionContourMask = effectiveSelectedMask;
            _lastSelectionContourRefreshSec = now;

            // The desired set is rebuilt from scratch each refresh. It iterates the selected
            // formations and keeps only approved indexes, which matches the effective mask.
            HashSet<Agent> desired = new HashSet<Agent>();
            foreach (object formationObject in selectedFormations)
            {
                if (!(formationObject is Formation formation))
                {
                    continue;
                }

                int formationIndex = (int)formation.FormationIndex;
                if (formationIndex < 0 || formationIndex >= 16
                                       || (approvedMask & (1 << formationIndex)) == 0)
                {
                    continue;
                }

                formation.ApplyActionOnEachUnit(delegate (Agent agent)
                {
                    if (IsClientSelectionContourCandidate(agent, mission))
                    {
                        desired.Add(agent);
                    }
                });
            }

            int cleared = 0;
            // A snapshot is iterated because entries are removed from the tracked set inside the
            // loop. An agent is dropped from tracking even when clearing its outline failed, for
            // example because it is no longer active.
            foreach (Agent oldAgent in _clientSelectionContourAgents.ToList())
            {
                if (!desired.Contains(oldAgent))
                {
                    if (TrySetClientSelectionContour(oldAgent, null))
                    {
                        cleared++;
                    }
                    _clientSelectionContourAgents.Remove(oldAgent);
                }
            }

            int applied = 0;
            int added = 0;
            // The colour is set again on every desired agent each refresh, not only on new ones.
            // An agent is tracked only if setting its colour succeeded, and added counts only the
            // newly tracked ones.
            foreach (Agent agent in desired)
            {
                if (TrySetClientSelectionContour(agent, ClientSelectionContourColor))
                {
                    applied++;
                    if (_clientSelectionContourAgents.Add(agent))
                    {
                        added++;
                    }
                }
            }

            if (maskChanged || added > 0 || cleared > 0 || DiagnosticLog2.IsVerbose())
            {
                if (_selectionContourProofLogs++ < SelectionVisualRefreshProofLogLimit)
                {
                    DiagnosticLog2.Proof("[CLIENT SPNATIVE SELECT-VIS] contour bridge " +
                              $"reason=tick maskChanged={maskChanged} " +
                              $"selectedMask=0x{selectedMask:X4} approvedMask=0x{approvedMask:X4} " +
                              $"effectiveMask=0x{effectiveSelectedMask:X4} " +
                              $"desired={desired.Count} applied={applied} added={added} removed={cleared}");
                }
            }
        }

        /// <summary>
        /// Treats the command UI as active when MissionAgentLabelView's
        /// MissionScreen.OrderFlag.IsVisible reads true through reflection. Only the first
        /// behaviour with that type name is checked, and a missing view, a null link, a non-bool
        /// value or an exception all give false.
        /// </summary>
        private bool IsClientSelectionCommandUiActive(Mission mission)
        {
            try
            {
                foreach (MissionBehavior missionBehavior in mission.MissionBehaviors.ToList())
                {
                    Type behaviorType = missionBehavior.GetType();
                    if (!string.Equals(behaviorType.FullName,
                            "TaleWorlds.MountAndBlade.View.MissionViews.MissionAgentLabelView",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    object missionScreen = FindInstanceProperty(behaviorType, "MissionScreen")?.GetValue(missionBehavior);
                    if (missionScreen == null)
                    {
                        return false;
                    }

                    object orderFlag = FindInstanceProperty(missionScreen.GetType(), "OrderFlag")?.GetValue(missionScreen);
                    if (orderFlag == null)
                    {
                        return false;
                    }

                    object isVisible = FindInstanceProperty(orderFlag.GetType(), "IsVisible")?.GetValue(orderFlag);
                    return isVisible is bool visible && visible;
                }
            }
            catch (Exception ex)
            {
                // This failure counter is shared with TrySetClientSelectionContour, so the two
                // together log at most 24 lines unless verbose logging is on.
                if (_selectionContourFailureLogs++ < 24 || DiagnosticLog2.IsVerbose())
                {
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE SELECT-VIS] contour bridge command-ui gate failed "
                              + $"error={ex.GetType().Name}:{ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// The main agent is excluded so the player's own hero is never outlined, even when it
        /// stands in a selected formation.
        /// </summary>
        private static bool IsClientSelectionContourCandidate(Agent agent, Mission mission)
        {
            return agent != null
                   && agent.IsActive()
                   && agent.IsHuman
                   && !agent.IsMount
                   && agent != mission.MainAgent;
        }

        /// <summary>
        /// A null colour clears the outline. Returns true only if SetContourColor returned without
        /// throwing on an active agent that has visuals; callers use this to decide which agents
        /// they track.
        /// </summary>
        private bool TrySetClientSelectionContour(Agent agent, uint? color)
        {
            try
            {
                if (agent == null || !agent.IsActive() || agent.AgentVisuals == null)
                {
                    return false;
                }

                agent.AgentVisuals.SetContourColor(color, true);
                return true;
            }
            catch (Exception ex)
            {
                if (_selectionContourFailureLogs++ < 24 || DiagnosticLog2.IsVerbose())
                {
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE SELECT-VIS] contour bridge set failed "
                              + $"agentIdx={agent?.Index ?? -1} colorSet={color.HasValue} "
                              + $"error={ex.GetType().Name}:{ex.Message}");
                }
                return false;
            }
        }

        /// <summary>
        /// Removes outlines from every tracked agent and resets the mask and timestamp. The -1
        /// timestamp makes the next active tick refresh at once. Tracking is emptied even for
        /// agents whose clear failed, so cleared can be lower than tracked.
        /// </summary>
        private void ClearClientSelectionContourBridge(string reason)
        {
            // With nothing tracked, only the throttle state is reset. This path runs on every
            // inactive tick, and returning here keeps it from writing a log line each time.
            if (_clientSelectionContourAgents.Count == 0)
            {
                _lastSelectionContourMask = 0;
                _lastSelectionContourRefreshSec = -1.0f;
                return;
            }

            int cleared = 0;
            foreach (Agent agent in _clientSelectionContourAgents.ToList())
            {
                if (TrySetClientSelectionContour(agent, null))
                {
                    cleared++;
                }
            }

            int tracked = _clientSelectionContourAgents.Count;
            _clientSelectionContourAgents.Clear();
            _lastSelectionContourMask = 0;
            _lastSelectionContourRefreshSec = -1.0f;
            if (_selectionContourProofLogs++ < SelectionVisualRefreshProofLogLimit || DiagnosticLog2.IsVerbose())
            {
                DiagnosticLog2.Proof("[CLIENT SPNATIVE SELECT-VIS] contour bridge cleared "
                          + $"reason={reason} tracked={tracked} cleared={cleared}");
            }
        }
    }
}
