/*
 * Mirrors a host-driven battle on the client: it applies relayed player equipment and combat
 * presentation, ORs host agent event flags into local agents, sends the local player's own shots
 * to the host and replays host-announced missiles locally, and logs ranged-unit diagnostics. Host
 * agent indices map to local agents through _agentsByHostIndex, with _hostIndexByAgent as the
 * reverse map used when sending. A missile whose shooter is not mapped yet waits in
 * _pendingMissiles and is replayed only when DrainPendingMissiles runs. A replayed missile also
 * sets a per-shooter wield-visual delay in _missileWieldVisualDelayUntilByHostIndex.
 */
using System;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Applies one relayed equipment snapshot to the mapped host agent after a chain of gates.
        /// Any gate that fails drops the packet silently. The puppet claim and the mirror apply run
        /// only when every gate passes.
        /// </summary>
        public void HandleHostPlayerEquipmentState(BattlePlayerEquipmentStatePacket packet)
        {
            // Spectator may mirror PID=0/PID=1 (relayed player presentation) and PID=2 (own control).
            bool isSpectatorOwnControl = packet.PlayerId == 2;
            // Accepted player ids: a spectator takes 0, 1 and 2, and any other peer takes 0 and 2.
            // For example, PID=1 reaching a non-spectator returns at the else branch.
            if (CoopSession.IsSpectator)
            {
                if (packet.PlayerId != 0 && packet.PlayerId != 1 && !isSpectatorOwnControl)
                    return;
            }
            else if (packet.PlayerId != 0 && !isSpectatorOwnControl)
                return;
            // Host agents with no local counterpart yet are dropped here, not queued. Only
            // missiles get a pending queue.
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out var agent) || agent == null)
                return;
            if (!agent.IsActive())
                return;
            // The local main agent is driven by local input, so presentation snapshots never
            // overwrite it.
            if (ReferenceEquals(GetLocalMainAgentForHostDrivenSkip(Mission.Current), agent))
                return;
            if (ShouldSkipLocalSpectatorControlPresentationEcho(agent, packet.AgentIndex, packet.PlayerId, "equipment"))
                return;
            // A PID=2 packet marks the agent as spectator-controlled and skips the replicator
            // ownership check below.
            if (isSpectatorOwnControl)
                MarkSpectatorControlledHostAgent(packet.AgentIndex);

            if (!isSpectatorOwnControl)
            {
                // The packet's PID must match the recorded controlling PID. A spectator expects
                // the packet's own PID (0 or 1), and any other peer expects 0. For example, on a
                // non-spectator, an agent whose recorded controller is 1 rejects a PID=0 snapshot,
                // and so does an agent with no recorded controller.
                byte expectedReplicatorPid = CoopSession.IsSpectator ? packet.PlayerId : (byte)0;
                if (!_controllingPlayerIdByHostIndex.TryGetValue(packet.AgentIndex, out var controllingPid)
                    || controllingPid != expectedReplicatorPid)
                    return;
            }
            // The puppet claim comes before the apply so that the mirrored state lands on an agent
            // whose controller is None and whose AI is unpaused.
            EnsurePlayerPresentationPuppet(agent, packet.AgentIndex);
            _playerPresentationMirror.ApplyEquipmentState(agent, packet);
        }

        /// <summary>
        /// Uses the same filtering chain as HandleHostPlayerEquipmentState, but hands the packet to
        /// the combat-state mirror. A change to one gate usually needs the same change in the other
        /// handler.
        /// </summary>
        public void HandleHostPlayerCombatState(BattlePlayerCombatStatePacket packet)
        {
            bool isSpectatorOwnControl = packet.PlayerId == 2;
            if (CoopSession.IsSpectator)
            {
                if (packet.PlayerId != 0 && packet.PlayerId != 1 && !isSpectatorOwnControl)
                    return;
            }
            else if (packet.PlayerId != 0 && !isSpectatorOwnControl)
                return;
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out var agent) || agent == null)
                return;
            if (!agent.IsActive())
                return;
            if (ReferenceEquals(GetLocalMainAgentForHostDrivenSkip(Mission.Current), agent))
                return;
            // The "combat" tag only labels the log line written when an echo is skipped.
            if (ShouldSkipLocalSpectatorControlPresentationEcho(agent, packet.AgentIndex, packet.PlayerId, "combat"))
                return;
            if (isSpectatorOwnControl)
                MarkSpectatorControlledHostAgent(packet.AgentIndex);

            if (!isSpectatorOwnControl)
            {
                byte expectedReplicatorPid = CoopSession.IsSpectator ? packet.PlayerId : (byte)0;
                if (!_controllingPlayerIdByHostIndex.TryGetValue(packet.AgentIndex, out var controllingPid)
                    || controllingPid != expectedReplicatorPid)
                    return;
            }
            EnsurePlayerPresentationPuppet(agent, packet.AgentIndex);
            _playerPresentationMirror.ApplyCombatState(agent, packet);
        }

        // Spectator's own free-control body streams PID=2 packets back; applying them on top
        // of the locally driven body would double-apply the same input.
        private bool ShouldSkipLocalSpectatorControlPresentationEcho(Agent agent, ushort hostIndex, byte playerId, string packetKind)
        {
            // Only PID=2 packets can be echoes. Relayed PID=0 or PID=1 presentation always passes
            // this check.
            if (playerId != 2)
                return false;
            if (!IsSpectatorLocalBattleControlBody(agent, hostIndex))
                return false;
            DiagnosticLog2.WriteLine($"[BT SPECTATOR CONTROL] skipped echoed {packetKind} presentation for local controlled body " +
                                   $"localIdx={agent.Index} hostIdx={hostIndex}");
            return true;
        }

        // The player presentation mirrors only call state setters; they never assign agent.Controller.
        // Claim the agent and any current mount explicitly: controller None and AI unpaused.
        private static void EnsurePlayerPresentationPuppet(Agent agent, ushort hostIndex)
        {
            // The whole claim is wrapped so that a failing controller or AI setter is only logged.
            // The caller then still applies the mirrored state.
            try
            {
                // The controller is written only when it differs, so repeated snapshots log a
                // transition only the first time.
                if (agent.Controller != AgentControllerType.None)
                {
                    var oldController = agent.Controller;
                    agent.Controller = AgentControllerType.None;
                    DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE CTRL] hostIdx={0} ", hostIndex)
                        + string.Format("controller {0} -> {1} (player presentation snapshot owner)", oldController, agent.Controller));
                }
                agent.SetIsAIPaused(false);
                var mount = agent.MountAgent;
                // A missing or inactive mount is left untouched, and only the rider is claimed.
                if (mount != null && mount.IsActive())
                {
                    if (mount.Controller != AgentControllerType.None)
                    {
                        var oldMountController = mount.Controller;
                        mount.Controller = AgentControllerType.None;
                        DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE CTRL] mount of hostIdx={0} ", hostIndex)
                            + string.Format("controller {0} -> {1} (player presentation snapshot owner)", oldMountController, mount.Controller));
                    }
                    mount.SetIsAIPaused(false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE CTRL] player presentation puppet failed hostIdx={0}: {1}", hostIndex, ex.Message));
            }
        }

        /// <summary>
        /// Sets the agent's firing order from a visual primary slot index and returns a short
        /// status string for logging. Exceptions are caught and reported in that string instead of
        /// being thrown.
        /// </summary>
        private static string MirrorFiringOrderFromVisualPrimary(Agent agent, ushort hostIndex, int visualPrimary)
        {
            if (agent == null || !agent.IsActive())
                return "skip-inactive";
            // Only slot indices 0 through 4 are considered. Any other value, such as -1, returns
            // "skip-no-primary" without touching the agent.
            if (visualPrimary < 0 || visualPrimary > 4)
                return "skip-no-primary";
            try
            {
                var primaryIdx = (EquipmentIndex)visualPrimary;
                MissionWeapon primary = agent.Equipment[primaryIdx];
                if (primary.IsEmpty)
                    return "skip-empty";
                var usage = primary.CurrentUsageItem;
                // A ranged, non-consumable usage (a launcher) gets FireAtWill. Thrown consumables,
                // melee weapons and a null usage all get HoldYourFire.
                var want = (usage != null && usage.IsRangedWeapon && !usage.IsConsumable)
                    ? FiringOrder.RangedWeaponUsageOrderEnum.FireAtWill
                    : FiringOrder.RangedWeaponUsageOrderEnum.HoldYourFire;
                int current = agent.GetFiringOrder();
                if (current != (int)want)
                {
                    agent.SetFiringOrder(want);
                }
                // current is read before the set, so the result reports the previous order. For
                // example, if the order was not FireAtWill and a bow is wielded, the result is
                // "set-FireAtWill-was-" followed by the old numeric order.
                return current == (int)want ? $"already-{want}" : $"set-{want}-was-{current}";
            }
            catch (Exception ex)
            {
                return "failed-" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Writes one diagnostic line per mapped, active agent that carries at least one ranged,
        /// non-consumable item in slots 0 to 4. Agents with only thrown or melee weapons are
        /// skipped.
        /// </summary>
        private void DumpArcherDiagnostics()
        {
            if (Mission.Current == null) return;
            foreach (var kvp in _agentsByHostIndex)
            {
                var agent = kvp.Value;
                if (agent == null || !agent.IsActive()) continue;
                bool anyRanged = false;
                // The loop stops at the first launcher found, because one is enough to qualify the
                // agent.
                for (int s = 0; s <= 4 && !anyRanged; s++)
                {
                    var w = agent.Equipment[(EquipmentIndex)s];
                    if (!w.IsEmpty && w.CurrentUsageItem != null && w.CurrentUsageItem.IsRangedWeapon && !w.CurrentUsageItem.IsConsumable)
                        anyRanged = true;
                }
                if (!anyRanged) continue;
                // Each agent's dump is wrapped separately, so one failing agent does not stop the
                // lines for the rest.
                try
                {
                    DumpOneAgentArcherDiag(kvp.Key, agent, "TICK");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine($"[ARCHER-DIAG] dump failed for hostIdx={kvp.Key}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a single log line describing one agent. The line covers its controller and
        /// ownership, wielded indices, the contents of slots 0 to 4, the primary's bound ammo,
        /// current actions, formation, target, and enemy-team counts. The source tag tells a
        /// periodic dump apart from a missile attempt.
        /// </summary>
        private void DumpOneAgentArcherDiag(ushort hostIdx, Agent agent, string source)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[ARCHER-DIAG src={source}] hostIdx={hostIdx} char={agent.Character?.StringId ?? "?"} ");
            sb.Append($"controller={agent.Controller} clientOwned={_clientOwnedAgents.Contains(agent)} ");
            sb.Append($"wieldedPrimary={agent.GetPrimaryWieldedItemIndex()} ");
            sb.Append($"wieldedOffhand={agent.GetOffhandWieldedItemIndex()} ");
            sb.Append("slots=[");
            for (int s = 0; s <= 4; s++)
            {
                var w = agent.Equipment[(EquipmentIndex)s];
                if (s > 0) sb.Append(", ");
                if (w.IsEmpty)
                {
                    sb.Append($"{s}:EMPTY");
                    continue;
                }
                var usage = w.CurrentUsageItem;
                bool isRanged = usage != null && usage.IsRangedWeapon;
                bool isConsumable = usage != null && usage.IsConsumable;
                sb.Append($"{s}:{w.Item?.StringId ?? "?"}(amt={w.Amount},ranged={isRanged},consumable={isConsumable})");
            }
            sb.Append("] ");
            var primaryIdx = agent.GetPrimaryWieldedItemIndex();
            // The ammo part is appended only for a wielded primary index inside 0 to 4. Any other
            // index leaves it out.
            if ((int)primaryIdx >= 0 && (int)primaryIdx <= 4)
            {
                var primary = agent.Equipment[primaryIdx];
                if (!primary.IsEmpty)
                {
                    var ammoW = primary.AmmoWeapon;
                    if (ammoW.IsEmpty)
                    {
                        sb.Append("primary.AmmoWeapon=EMPTY ");
                    }
                    else
                    {
                        sb.Append($"primary.AmmoWeapon={ammoW.Item?.StringId ?? "?"}(amt={ammoW.Amount}) ");
                    }
                }
            }
            // The action probe swallows its own failure, so the rest of the line is still written.
            try
            {
                int act0 = agent.GetCurrentAction(0).Index;
                int act1 = agent.GetCurrentAction(1).Index;
                sb.Append($"action0={act0}/{agent.GetCurrentActionType(0)} action1={act1}/{agent.GetCurrentActionType(1)} stage1={agent.GetCurrentActionStage(1)} ");
            }
            catch { }

            // Formation / target diagnostics.
            try
            {
                var aiTeam = agent.Team;
                sb.Append("team=" + (aiTeam != null ? aiTeam.Side.ToString() : "null") + " ");
                var f = agent.Formation;
                if (f == null)
                {
                    sb.Append("formation=null ");
                }
                else
                {
                    string behName = "?";
                    // Each formation, behavior and target query has its own try, so a single
                    // failing getter leaves "?" or "null" in place of the value rather than
                    // aborting the probe.
                    try { behName = f.AI?.ActiveBehavior?.GetType().Name ?? "null"; } catch { }
                    string movOrderType = "?";
                    try { var mo = f.GetReadonlyMovementOrderReference(); movOrderType = mo.OrderType.ToString(); } catch { }
                    sb.Append($"formation={f.FormationIndex} count={f.CountOfUnits} aiCtrl={f.IsAIControlled} behavior={behName} mov={movOrderType} ");
                }
                Agent tgt = null;
                try { tgt = agent.GetTargetAgent(); } catch { }
                sb.Append("target=" + (tgt != null ? tgt.Index.ToString() : "null") + " ");

                // Team + enemy diagnostics via public API: are there enemy teams with alive agents?
                var m = Mission.Current;
                if (m != null && aiTeam != null)
                {
                    int teamsCount = 0, enemyTeams = 0, enemyAgents = 0;
                    // Every mission team is counted. A team other than the agent's own is counted
                    // as an enemy only when IsEnemyOf returns true, and its active agents are
                    // added to enemyAgentsAlive.
                    foreach (var other in m.Teams)
                    {
                        teamsCount++;
                        if (other != aiTeam)
                        {
                            bool enemy = false;
                            try { enemy = aiTeam.IsEnemyOf(other); } catch { }
                            if (enemy)
                            {
                                enemyTeams++;
                                try { enemyAgents += other.ActiveAgents.Count; } catch { }
                            }
                        }
                    }
                    sb.Append($"teams={teamsCount} enemyTeams={enemyTeams} enemyAgentsAlive={enemyAgents} ");
                }
            }
            catch (Exception ex) { sb.Append("FORMATION-PROBE-ERR: " + ex.Message); }

            DiagnosticLog2.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Applies host agent event flags to the mapped local agent. The new flags are ORed into
        /// EventControlFlags, so they add to any flags already set and never clear one.
        /// </summary>
        public void HandleAgentEvent(BattleAgentEventPacket packet)
        {
            // Late event packets for the agent's own death must NOT resurrect it (see
            // _deadHostAgentIndices). Same pattern as HandleMissileSpawn's death guard.
            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
                return;
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out var agent) || agent == null)
                return;
            if (!agent.IsActive())
                return;
            // The local client's own hero is not driven by host agent events.
            if (IsLocalClientHero(packet.AgentIndex, agent))
                return;
            try
            {
                // The raw packet value is reinterpreted as the flag enum without validation. A
                // failure is logged with the flags in hex, and the agent is left as it was.
                var flag = (Agent.EventControlFlag)packet.EventFlags;
                agent.EventControlFlags |= flag;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] HandleAgentEvent idx={0} flags=0x{1:X4} failed: {2}", packet.AgentIndex, packet.EventFlags, ex.Message));
            }
        }

        /// <summary>
        /// Runs for every missile the local mission spawns. Only a shot by the local main agent,
        /// when this peer may send missile packets and the shooter has a host index, is forwarded
        /// to the host as a reliable, unordered packet.
        /// </summary>
        public override void OnAgentShootMissile(Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Mat3 orientation, bool hasRigidBody, int forcedMissileIndex)
        {
            // The base call runs first, so other behaviors see the shot even when no packet is
            // sent.
            base.OnAgentShootMissile(shooterAgent, weaponIndex, position, velocity, orientation, hasRigidBody, forcedMissileIndex);
            if (!CanLocalPeerSendBattleMissilePackets)
                return;
            if (shooterAgent == null)
                return;
            if (Mission.Current?.MainAgent != shooterAgent)
                return;
            // A pseudo-dead local main agent sends no missiles.
            if (IsLocalMainPseudoDead)
                return;
            if (!_hostIndexByAgent.TryGetValue(shooterAgent, out var hostIdx))
                return;
            float damageBonus = MissileSpawnHelper.GetRangedThrustBonus(shooterAgent, weaponIndex);
            // When no missile index is forced, the newest entry in MissilesList is taken as the
            // missile this shot produced. If the lookup throws, the negative index is sent as is.
            var resolvedMissileIndex = forcedMissileIndex;
            try
            {
                var msl = Mission.Current?.MissilesList;
                if (resolvedMissileIndex < 0 && msl != null && msl.Count > 0)
                    resolvedMissileIndex = msl[msl.Count - 1].Index;
            }
            catch { /* fall back to unresolved missile index */ }

            var packet = new BattleMissileSpawnPacket
            {
                MissileIndex = resolvedMissileIndex,
                ShooterAgentIndex = hostIdx,
                WeaponIndex = (byte)weaponIndex,
                PositionX = position.x, PositionY = position.y, PositionZ = position.z,
                VelocityX = velocity.x, VelocityY = velocity.y, VelocityZ = velocity.z,
                OrientationSx = orientation.s.x, OrientationSy = orientation.s.y, OrientationSz = orientation.s.z,
                OrientationFx = orientation.f.x, OrientationFy = orientation.f.y, OrientationFz = orientation.f.z,
                OrientationUx = orientation.u.x, OrientationUy = orientation.u.y, OrientationUz = orientation.u.z,
                HasRigidBody = hasRigidBody,
                // This packet is the clientPlayerShooting native-spawn path. Never ask the host
                // to call native SpawnMissile for the returned index; that recursively asks the
                // client to spawn the same shot again.
                IsPrimaryWeaponShot = false,
                DamageBonus = damageBonus
            };
            // Sending does not wait for the host. The shot already exists locally through the
            // native spawn that raised this callback.
            var data = PacketSerializer.SerializeSpNativeBattleMissileSpawn(packet);
            CoopSession.Client.SendRawReliableUnordered(data);
            // The log counter is shared with the echo-skip log in HandleMissileSpawnInternal and
            // advances only when a line is written, so the first 20 logged sends come from either
            // path.
            if (_clientPlayerMissileSendLogCount < 20 || (_clientPlayerMissileSendLogCount % 60) == 0)
            {
                _clientPlayerMissileSendLogCount++;
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MISSILE] sent local-player missile to host "
                    + $"hostIdx={hostIdx} missileIdx={resolvedMissileIndex} weaponIdx={(byte)weaponIndex} "
                    + $"speed={velocity.Length:F2} damageBonus={damageBonus:F2}");
            }
        }

        /// <summary>
        /// Keeps the pending queue bounded at PendingMissileMaxQueued. When it is full, the oldest
        /// entry at index 0 is dropped before the new packet and its arrival time are appended.
        /// </summary>
        private void EnqueuePendingMissile(BattleMissileSpawnPacket packet, float now)
        {
            if (_pendingMissiles.Count >= PendingMissileMaxQueued)
                _pendingMissiles.RemoveAt(0);  // drop oldest if full
            _pendingMissiles.Add((packet, now));
        }

        /// <summary>
        /// Retries queued missiles whose shooter has since appeared. Expired entries are removed,
        /// ready ones are removed and replayed, and the rest stay for a later call.
        /// </summary>
        private void DrainPendingMissiles()
        {
            if (_pendingMissiles.Count == 0)
                return;
            // With no mission, now0 is 0 and the age is never positive, so nothing expires on that
            // call.
            var now0 = Mission.Current?.CurrentTime ?? 0f;
            // Iterate backwards so RemoveAt is safe.
            for (int i = _pendingMissiles.Count - 1; i >= 0; i--)
            {
                var entry = _pendingMissiles[i];
                // Age is measured in mission time. For example, an entry queued at 10.0 is dropped
                // at 10.0 + PendingMissileMaxAgeSec plus any further time.
                if (now0 - entry.Item2 > PendingMissileMaxAgeSec)
                {
                    _pendingMissiles.RemoveAt(i);
                    continue;
                }
                // Because the walk runs from the end, newer queued missiles are replayed before
                // older ones within a single drain.
                if (_agentsByHostIndex.TryGetValue(entry.Item1.ShooterAgentIndex, out var agent)
                    && agent != null
                    && agent.IsActive())
                {
                    _pendingMissiles.RemoveAt(i);
                    // The entry is removed before replay. Since a retry never enqueues, the replay
                    // cannot change the list during the loop.
                    HandleMissileSpawnInternal(entry.Item1, isRetry: true);
                }
            }
        }

        public void HandleMissileSpawn(BattleMissileSpawnPacket packet)
        {
            HandleMissileSpawnInternal(packet, isRetry: false);
        }

        /// <summary>
        /// Replays one host-announced missile locally. The steps are: resolve the shooter, drop
        /// spectator echoes, validate the slot, resolve the ammo item and damage bonus, rebuild the
        /// position, direction and orientation, optionally bind ammo to a thrown weapon, then spawn
        /// natively with a fallback. The stage string records which step threw.
        /// </summary>
        private void HandleMissileSpawnInternal(BattleMissileSpawnPacket packet, bool isRetry)
        {
            var mission = Mission.Current;
            if (mission == null)
                return;

            if (!_agentsByHostIndex.TryGetValue(packet.ShooterAgentIndex, out var shooter) || shooter == null)
            {
                // Only the first attempt queues an unknown shooter. A retry that still finds no
                // agent is logged and dropped.
                if (!isRetry)
                {
                    EnqueuePendingMissile(packet, mission.CurrentTime);
                    return;
                }
                DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE MISSILE] miss: no agent for hostIdx={0} (missileIdx={1})",
                    packet.ShooterAgentIndex, packet.MissileIndex));
                return;
            }

            // Inactive shooters are dropped without queueing.
            if (!shooter.IsActive())
                return;

            // While a spectator drives a body, the host echoes that body's shots back. If the
            // shooter is the local main agent and resolves to the packet's host index, the shot
            // already exists locally and is skipped.
            if (CoopSession.IsSpectator && IsSpectatorBattleControlActive)
            {
                if (ReferenceEquals(Mission.Current?.MainAgent, shooter)
                    && TryResolveLocalBattleControlHostIndex(shooter, out var localHostIndex)
                    && localHostIndex == packet.ShooterAgentIndex)
                {
                    if (_clientPlayerMissileSendLogCount < 20 || (_clientPlayerMissileSendLogCount % 60) == 0)
                    {
                        _clientPlayerMissileSendLogCount++;
                        DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MISSILE] skipped echoed spectator missile "
                            + $"hostIdx={packet.ShooterAgentIndex} missileIdx={packet.MissileIndex}");
                    }
                    return;
                }
            }

            if (EnableArcherDiagnostics)
            {
                try
                {
                    DumpOneAgentArcherDiag(packet.ShooterAgentIndex, shooter,
                        string.Format("MISSILE-ATTEMPT mIdx={0} wIdx={1}", packet.MissileIndex, packet.WeaponIndex));
                }
                catch { /* diag must never break */ }
            }

            string stage = "init";
            try
            {
                var weaponEquipmentIndex = (EquipmentIndex)packet.WeaponIndex;
                // The slot index must be in 0 to 4. Anything else is rejected before the equipment
                // is indexed.
                if ((int)weaponEquipmentIndex < 0 || (int)weaponEquipmentIndex > 4)
                {
                    DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE MISSILE] reject: bad weaponIdx={0} for hostIdx={1}",
                        (byte)weaponEquipmentIndex, packet.ShooterAgentIndex));
                    return;
                }
                stage = "shooter.Equipment[weaponEquipmentIndex]";
                MissionWeapon weapon = shooter.Equipment[weaponEquipmentIndex];
                stage = "ammo resolution";

                // Unless the weapon is itself a ranged consumable, the native spawn needs the ammo item
                // rather than the launcher: use the launcher's AmmoWeapon, or else the first consumable
                // slot of the launcher's ammo class that still carries ammo.
                MissionWeapon weaponForNative = weapon;
                // The damage bonus comes from the packet; packets without one (0) fall back to
                // the weapon's own thrust damage.
                float clientDamageBonus = packet.DamageBonus;
                var weaponUsageForResolve = weapon.CurrentUsageItem;
                // A ranged consumable, such as a thrown weapon, is spawned as itself. A launcher,
                // a melee item or a null usage goes through ammo resolution instead.
                if (weaponUsageForResolve == null || !weaponUsageForResolve.IsRangedWeapon
                    || !weaponUsageForResolve.IsConsumable)
                {
                    // The thrust-damage fallback needs a non-null usage. With a null usage the
                    // bonus stays at the packet value.
                    if (clientDamageBonus <= 0f && weaponUsageForResolve != null)
                    {
                        clientDamageBonus = weapon.GetModifiedThrustDamageForCurrentUsage();
                    }
                    weaponForNative = weapon.AmmoWeapon;
                    if (weaponForNative.IsEmpty)
                    {
                        // Fallback: the first consumable slot of the launcher's ammo class that
                        // still carries ammo.
                        for (int ai = 0; ai <= 4; ai++)
                        {
                            var candidate = shooter.Equipment[(EquipmentIndex)ai];
                            if (candidate.IsEmpty || candidate.Amount <= 0)
                                continue;
                            var cu = candidate.CurrentUsageItem;
                            // The slot's weapon class is compared with the launcher's ammo class.
                            // When the usage is null the right side is null, so no slot matches
                            // and the missile is rejected below.
                            if (cu != null && cu.IsConsumable && cu.WeaponClass == weaponUsageForResolve?.AmmoClass)
                            {
                                weaponForNative = candidate;
                                break;
                            }
                        }
                    }
                }
                if (weaponForNative.IsEmpty)
                {
                    DiagnosticLog2.WriteLine(string.Format(
                        "[CLIENT SPNATIVE MISSILE] reject: ammo empty for hostIdx={0} weaponIdx={1} (carrier={2} carrierAmmoEmpty={3})",
                        packet.ShooterAgentIndex,
                        (byte)weaponEquipmentIndex,
                        weapon.Item?.StringId ?? "null",
                        weapon.AmmoWeapon.IsEmpty));
                    return;
                }

                stage = "compose vectors";
                var pos = new Vec3(packet.PositionX, packet.PositionY, packet.PositionZ);
                var vel = new Vec3(packet.VelocityX, packet.VelocityY, packet.VelocityZ);
                // Normalize leaves vel as a unit direction, and its returned length becomes the
                // speed. For example, a velocity of (30, 0, 40) gives a speed of 50 and a
                // direction of (0.6, 0, 0.8).
                float launchSpeed = vel.Normalize();
                stage = "missile replay speed";
                // The base speed passed to the native spawn is the launch speed itself.
                float baseSpeed = launchSpeed;
                stage = "compose orientation";
                var orientation = new Mat3
                {
                    s = new Vec3(packet.OrientationSx, packet.OrientationSy, packet.OrientationSz),
                    f = new Vec3(packet.OrientationFx, packet.OrientationFy, packet.OrientationFz),
                    u = new Vec3(packet.OrientationUx, packet.OrientationUy, packet.OrientationUz)
                };

                // If the wielded weapon is a ranged consumable with no ammo bound, bind the first
                // consumable slot that still carries ammo onto it before spawning.
                stage = "AmmoWeapon pre-bind check";
                // The same slot is read again by the raw byte index, after the range check above
                // has passed.
                var wielded = shooter.Equipment[packet.WeaponIndex];
                if (!wielded.IsEmpty && wielded.CurrentUsageItem != null
                    && wielded.CurrentUsageItem.IsRangedWeapon && wielded.CurrentUsageItem.IsConsumable)
                {
                    var ammoAttached = wielded.AmmoWeapon;
                    if (ammoAttached.IsEmpty)
                    {
                        // -1 means no source was found. The first non-empty consumable slot with
                        // ammo is taken, whatever its weapon class.
                        EquipmentIndex foundSource = (EquipmentIndex)(-1);
                        short foundAmount = 0;
                        for (int ai = 0; ai <= 4; ai++)
                        {
                            var cand = shooter.Equipment[(EquipmentIndex)ai];
                            if (cand.IsEmpty || cand.Amount <= 0) continue;
                            var cu = cand.CurrentUsageItem;
                            if (cu != null && cu.IsConsumable)
                            {
                                foundSource = (EquipmentIndex)ai;
                                foundAmount = cand.Amount;
                                break;
                            }
                        }
                        if (foundSource != (EquipmentIndex)(-1))
                        {
                            try
                            {
                                // A failed bind is only logged, and the spawn still goes ahead.
                                shooter.Equipment.SetReloadedAmmoOfSlot(weaponEquipmentIndex, foundSource, foundAmount);
                            }
                            catch (Exception bindEx)
                            {
                                DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE MISSILE] AmmoWeapon pre-bind failed idx={0}: {1}",
                                    packet.ShooterAgentIndex, bindEx.Message));
                            }
                        }
                    }
                }

                stage = "AddMissileWithDamageBonus";
                // Diagnostic gate: when client missile spawning is disabled for the session,
                // log the suppressed missile and skip the native spawn.
                if (CoopSession.DisableSpNativeClientMissileSpawn)
                {
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE DEBUG-GATE] missile-spawn suppressed "
                        + $"missileIdx={packet.MissileIndex} hostIdx={packet.ShooterAgentIndex} "
                        + $"char={shooter.Character?.StringId ?? "?"} weaponIdx={(byte)weaponEquipmentIndex}");
                    return;
                }
                NativeBreadcrumbs.LogCall("client", "Missile.AddMissileWithDamageBonus", shooter, packet.ShooterAgentIndex, "", true);
                NativeBreadcrumbs.LogBefore("client", "Missile.AddMissileWithDamageBonus", shooter, packet.ShooterAgentIndex,
                    $"missileIdx={packet.MissileIndex} weaponIdx={(byte)weaponEquipmentIndex} speed={launchSpeed:F2} baseSpeed={baseSpeed:F2} damageBonus={clientDamageBonus:F2} hasRb={packet.HasRigidBody}", true);
                // If TryAddMissile fails, the missile is still spawned with AddCustomMissile and
                // no damage bonus. In that case the host's missile index is logged as the local
                // index, because this path yields none.
                if (!MissileSpawnHelper.TryAddMissile(
                    mission, shooter, weaponForNative, pos, vel, orientation, baseSpeed, launchSpeed, packet.HasRigidBody, packet.IsPrimaryWeaponShot, clientDamageBonus, -1, out int localMissileIndex, out string bonusFailure))
                {
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MISSILE] damage-bonus replay failed; falling back to AddCustomMissile "
                        + $"hostIdx={packet.ShooterAgentIndex} missileIdx={packet.MissileIndex} reason={bonusFailure}");
                    mission.AddCustomMissile(shooter, weaponForNative, pos, vel, orientation, baseSpeed, launchSpeed, packet.HasRigidBody, null);
                    // Preserve the existing native-ish path if that special replay is not bindable on this build.
                    localMissileIndex = packet.MissileIndex;
                }
                NativeBreadcrumbs.LogAfter("client", "Missile.AddMissileWithDamageBonus", shooter, packet.ShooterAgentIndex,
                    $"result=ok packetMissileIdx={packet.MissileIndex} localMissileIdx={localMissileIndex} weaponIdx={(byte)weaponEquipmentIndex} damageBonus={clientDamageBonus:F2}", true);
                // Records until when the shooter's wield visuals are delayed, as the current
                // mission time plus MissileWieldVisualDelaySec. For example, a shot at 12.0 with a
                // delay of 0.5 gives 12.5.
                _missileWieldVisualDelayUntilByHostIndex[packet.ShooterAgentIndex] = (Mission.Current?.CurrentTime ?? 0f) + MissileWieldVisualDelaySec;
            }
            catch (Exception ex)
            {
                // Any exception after the shooter checks is reported with the last stage reached,
                // and the missile is not spawned.
                NativeBreadcrumbs.LogAfter("client", "Missile.HandleMissileSpawn", shooter, packet.ShooterAgentIndex,
                    $"result=exception stage={stage} missileIdx={packet.MissileIndex} type={ex.GetType().Name}", true);
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE MISSILE] FAILED at stage='{stage}' missileIdx={packet.MissileIndex} hostIdx={packet.ShooterAgentIndex} weaponIdx={packet.WeaponIndex} char={shooter.Character?.StringId ?? "?"}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
