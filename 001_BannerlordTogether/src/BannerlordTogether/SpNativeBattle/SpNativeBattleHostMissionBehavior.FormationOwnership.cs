/*
 * Host-side battle logic that covers four jobs: it undoes missile damage dealt by the agent a
 * remote client controls, it cleans up per-agent state when agents leave the mission, it
 * broadcasts death and mount-down packets, and it manages which formations the client or the host
 * commands. _agentOwnerByIndex marks each agent index as client-owned (1) or host-owned (0), and
 * most formation checks read that map. _lastKnownHostHealthByAgentIndex holds snapshot health,
 * which the damage guard uses to restore victims. Team relocation runs in two steps: queue agents
 * first, then drain the queue, and the drain re-claims formation ownership whenever at least one
 * agent actually moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Restores a victim's health after a missile hit from the client-controlled proxy agent
        /// and returns true when it did. It returns false and changes nothing when no proxy exists,
        /// the attacker is someone else, neither the blow nor the collision is a missile, or the
        /// proxy hit itself.
        /// </summary>
        private bool TrySuppressClientProxyMissileGameplayDamage(
            Agent affectedAgent,
            Agent affectorAgent,
            in Blow blow,
            in AttackCollisionData attackCollisionData)
        {
            if (_clientControlledAgent == null)
                return false;

            if (!ReferenceEquals(affectorAgent, _clientControlledAgent))
                return false;

            if (!blow.IsMissile && !attackCollisionData.IsMissile)
                return false;

            if (ReferenceEquals(affectedAgent, _clientControlledAgent))
                return false;

            // The agent's health here already includes the hit, so it is logged as healthAfterHit.
            float currentHealth = affectedAgent.Health;
            // Negative indices are clamped to 0 before the ushort cast, the same keying used by
            // SnapshotCurrentHostAgentHealth and OnAgentRemoved.
            ushort victimIdx = (ushort)Math.Max(0, affectedAgent.Index);
            // A snapshot value wins when one exists. Without one, the damage is added back, capped
            // at HealthLimit. For example, 40 health after a 25-damage hit with a limit of 100
            // restores 65.
            if (!_lastKnownHostHealthByAgentIndex.TryGetValue(victimIdx, out float restoreHealth))
            {
                restoreHealth = currentHealth;
                if (blow.InflictedDamage > 0)
                    restoreHealth = Math.Min(affectedAgent.HealthLimit, currentHealth + blow.InflictedDamage);
            }

            // Restored health is never below 1, even when the snapshot or the estimate came out at
            // zero or below.
            restoreHealth = Math.Max(1f, restoreHealth);
            affectedAgent.Health = restoreHealth;
            // The snapshot is updated to the restored value, so a later suppressed hit on the same
            // victim restores to the same level.
            _lastKnownHostHealthByAgentIndex[victimIdx] = restoreHealth;

            _clientProxyMissileDamageSuppressLogCount++;
            // The log is throttled: the first 20 suppressions are logged, then only every 60th
            // (60, 120, 180 and so on).
            if (_clientProxyMissileDamageSuppressLogCount <= 20 ||
                _clientProxyMissileDamageSuppressLogCount % 60 == 0)
            {
                DiagnosticLog2.Log(
                    "[HOST SPNATIVE MISSILE] suppressed client-proxy missile gameplay damage " +
                    $"victimIdx={affectedAgent.Index} victim={affectedAgent.Character?.StringId ?? "?"} " +
                    $"damage={blow.InflictedDamage} healthAfterHit={currentHealth:F1}/{affectedAgent.HealthLimit:F1} " +
                    $"restoreHealth={restoreHealth:F1} missileSlot={blow.WeaponRecord.AffectorWeaponSlotOrMissileIndex}");
            }
            return true;
        }

        /// <summary>
        /// Records the current health of every active agent with a Character, keyed by clamped
        /// index. These values are the restore targets for the missile damage guard, and any
        /// existing entry for the same index is overwritten.
        /// </summary>
        private void SnapshotCurrentHostAgentHealth()
        {
            var mission = Mission.Current;
            if (mission == null)
                return;

            foreach (var agent in mission.Agents)
            {
                if (agent == null || !agent.IsActive() || agent.Character == null)
                    continue;

                ushort idx = (ushort)Math.Max(0, agent.Index);
                _lastKnownHostHealthByAgentIndex[idx] = agent.Health;
            }
        }

        /// <summary>
        /// Runs for every agent removal. On the host in a single-player-native battle with a live
        /// server, it clears per-agent state, handles the client proxy and spectator proxies
        /// specially, records casualties and broadcasts a death packet.
        /// </summary>
        public override void OnAgentRemoved(Agent affectedAgent, Agent? affectorAgent,
                                             AgentState agentState, KillingBlow blow)
        {
            base.OnAgentRemoved(affectedAgent, affectorAgent, agentState, blow);

            if (!CoopSession.IsHost) return;
            if (!CoopSession.InSpNativeBattle) return;
            if (CoopSession.Server == null) return;
            if (affectedAgent == null) return;

            // A mount gets only a mount-down broadcast and its rider mapping is forgotten. None of
            // the human cleanup, casualty recording or death broadcast below runs for mounts.
            if (affectedAgent.IsMount)
            {
                TryBroadcastMountDown(affectedAgent, affectorAgent, agentState);
                _riderIndexByMountIndex.Remove(affectedAgent.Index);
                return;
            }

            if (affectedAgent.Character == null) return;

            // Every per-agent map below is keyed by this same clamped index, so the removal must
            // use it to match the entries written elsewhere.
            ushort idx = (ushort)Math.Max(0, affectedAgent.Index);
            _lastKnownHostHealthByAgentIndex.Remove(idx);

            // Clean up per-agent tracking.
            if (_wieldChangeHandlers.TryGetValue(idx, out var wieldHandler))
            {
                // The wield handler is detached before its entry is dropped, so the removed agent
                // keeps no reference back into this behavior.
                affectedAgent.OnAgentWieldedItemChange -= wieldHandler;
                _wieldChangeHandlers.Remove(idx);
            }
            _lastBroadcastPrimarySlot.Remove(idx);
            _lastBroadcastOffhandSlot.Remove(idx);
            _lastMountedByIndex.Remove(idx);
            _lastMountPositionByIndex.Remove(idx);
            ClearRemoteControlMountRelayState(idx, "agent-removed");
            // Equipment-slot keys pack the agent index above the slot number: for agent 3, slot 2
            // the key is (3 << 8) | 2 = 770. Slots 0 through 4 are cleared.
            for (int slot = 0; slot <= 4; slot++)
                _lastEquipmentSlotPopulatedByAgentSlot.Remove((idx << 8) | (slot & 0xFF));

            // If the removed agent was client-controlled, clear the proxy state.
            bool removedClientProxy = affectedAgent == _clientControlledAgent;
            // Removing the client proxy only logs and clears the proxy reference. It returns
            // before casualty recording and before any death packet is sent.
            if (removedClientProxy)
            {
                DiagnosticLog2.Log(
                    "[HOST SPNATIVE CLIENT-DAMAGE-GUARD] host proxy removed " +
                    $"idx={idx} char={affectedAgent.Character?.StringId ?? "?"} " +
                    $"state={agentState} clientLocalDown={_clientPlayerDown} " +
                    $"affectorIdx={affectorAgent?.Index.ToString() ?? "none"} affector={affectorAgent?.Character?.StringId ?? "none"}");
                _clientControlledAgent = null;
                return;
            }

            // An agent counts as a spectator proxy when a spectator state exists for its index and
            // either that state's Agent is this agent or the index is currently
            // spectator-controlled.
            bool removedSpectatorOnHost = TryGetSpectatorStateForHostIndex(idx,
                out int spectatorSlot,
                out SpectatorControlState? spectatorState) &&
                spectatorState != null &&
                (ReferenceEquals(affectedAgent, spectatorState.Agent) ||
                 IsCurrentSpectatorControlledHostIndex(idx));
            // When no spectator local-down apply is in progress (depth 0 or below), the removal is
            // swallowed: the agent reference and label are cleared, PendingIndex is left as it is,
            // and nothing is broadcast.
            if (removedSpectatorOnHost && _spectatorLocalDownApplyDepth <= 0)
            {
                DiagnosticLog2.Log(
                    "[HOST SPNATIVE SPECTATOR-DAMAGE-GUARD] spectator proxy removed without broadcast " +
                    $"idx={idx} char={affectedAgent.Character?.StringId ?? "?"} state={agentState} " +
                    $"affectorIdx={affectorAgent?.Index.ToString() ?? "none"} affector={affectorAgent?.Character?.StringId ?? "none"}");
                spectatorState!.Agent = null;
                ClearSpectatorControlLabel(spectatorSlot, spectatorState, "agent-removed-without-broadcast");
                return;
            }
            // Inside a local-down apply, the spectator state is fully reset, PendingIndex
            // included, and execution continues to casualty recording and the death broadcast.
            if (removedSpectatorOnHost)
            {
                ClearSpectatorControlLabel(spectatorSlot, spectatorState, "agent-removed");
                spectatorState!.Agent = null;
                spectatorState.PendingIndex = ushort.MaxValue;
            }

            var character = affectedAgent.Character as CharacterObject;
            // The main hero's down transition is logged as a milestone only once, guarded by
            // _hostMainPlayerDownTransitionLogged.
            if (character is { HeroObject: { } mainHero } && mainHero == Hero.MainHero &&
                !_hostMainPlayerDownTransitionLogged)
            {
                _hostMainPlayerDownTransitionLogged = true;
                DiagnosticLog2.LogMilestone(
                    "[HOST SPNATIVE PLAYER DOWN TRANSITION] " +
                    $"battleId={CoopSession.SpNativeBattleId} " +
                    $"agentIdx={idx} state={agentState} " +
                    $"missionTime={Mission?.CurrentTime.ToString("F1", CultureInfo.InvariantCulture) ?? "none"} " +
                    $"affectorIdx={affectorAgent?.Index.ToString(CultureInfo.InvariantCulture) ?? "none"} " +
                    $"reinforcementWaves={_nativeReinforcementWaveCount} reinforcementTroops={_nativeReinforcementTroopCount} " +
                    $"queuedReliableMessages={CoopSession.Server?.SteamReliableQueuedMessages ?? 0} " +
                    $"queuedReliableBytes={CoopSession.Server?.SteamReliableQueuedBytes ?? 0}");
            }
            // Casualties are recorded before the broadcast, and the recorder catches its own
            // exceptions, so a ledger problem cannot stop the death packet.
            RecordRegularTroopCasualty(affectedAgent, agentState, idx);

            // Broadcast death event to client.
            try
            {
                var deathPos = affectedAgent.Position;
                // AffectorAgentIndex is 65535 when there is no credited affector, and the debug
                // log below prints that value as "none".
                var deathPkt = new BattleAgentDeathPacket
                {
                    AgentIndex        = (ushort)Math.Max(0, affectedAgent.Index),
                    AffectorAgentIndex = GetDeathAffectorHostIndex(affectorAgent),
                    AgentState        = (byte)agentState,
                    IsKilled          = agentState == AgentState.Killed,
                    FinalBlowDamage   = GetDeathFinalBlowDamage(blow, affectedAgent),
                    BattleId          = CoopSession.SpNativeBattleId ?? "",
                    HasDeathPosition  = true,
                    DeathPositionX    = deathPos.x,
                    DeathPositionY    = deathPos.y,
                    DeathPositionZ    = deathPos.z,
                };
                var data = BannerlordTogether.Network.PacketSerializer.SerializeSpNativeBattleAgentDeath(deathPkt);
                // Death packets use the reliable ordered broadcast. Any exception from building or
                // sending the packet is caught and logged, so the removal callback itself never
                // throws from this block.
                CoopSession.Server.BroadcastRawReliableOrdered(data);
                if (DiagnosticLog2.IsDebugEnabled())
                {
                    DiagnosticLog2.Log(
                        $"[HOST SPNATIVE DEATH] sent idx={deathPkt.AgentIndex} " +
                        $"char={affectedAgent.Character?.StringId ?? "?"} " +
                        $"state={agentState} killed={deathPkt.IsKilled} " +
                        $"battleId={deathPkt.BattleId} finalDamage={deathPkt.FinalBlowDamage} " +
                        $"clientProxy={removedClientProxy} affectorIdx={(deathPkt.AffectorAgentIndex == 65535 ? "none" : deathPkt.AffectorAgentIndex.ToString())} affector={affectorAgent?.Character?.StringId ?? "none"}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[HOST SPNATIVE] OnAgentRemoved broadcast failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a mount-down packet credited to the mount's rider. It returns false when no rider
        /// index can be resolved or when building or sending the packet throws.
        /// </summary>
        private bool TryBroadcastMountDown(Agent mount, Agent? affectorAgent, AgentState agentState)
        {
            if (!TryResolveRiderIndexForMount(mount, out ushort riderIndex))
            {
                DiagnosticLog2.LogSkip(
                    $"[HOST SPNATIVE MOUNT-DOWN] skipped mountIdx={mount.Index} " +
                    $"reason=no-rider-index " +
                    $"state={agentState}");
                return false;
            }

            // The rider may already be gone. In that case the rider position and facing fall back
            // to the mount's own values.
            Agent? rider = Mission.Current?.FindAgentWithIndex(riderIndex);
            Vec3 riderPos = rider?.Position ?? mount.Position;
            Vec3 mountPos = mount.Position;
            float lookAngle = rider?.MovementDirectionAsAngle ?? mount.MovementDirectionAsAngle;

            try
            {
                // The sequence counter is incremented inside the initializer, so it advances even
                // if serialization later throws. Mount indices are clamped to 0 through 65534.
                var pkt = new BattleAgentMountDownPacket
                {
                    SequenceNumber = ++_hostMountDownSequence,
                    RiderAgentIndex = riderIndex,
                    MountAgentIndex = (ushort)Math.Min(65534, Math.Max(0, mount.Index)),
                    AffectorAgentIndex = GetDeathAffectorHostIndex(affectorAgent),
                    AgentState = (byte)agentState,
                    IsKilled = agentState == AgentState.Killed,
                    RiderX = riderPos.x,
                    RiderY = riderPos.y,
                    RiderZ = riderPos.z,
                    LookAngle = lookAngle,
                    MountX = mountPos.x,
                    MountY = mountPos.y,
                    MountZ = mountPos.z,
                };

                var data = BannerlordTogether.Network.PacketSerializer.SerializeSpNativeBattleAgentMountDown(pkt);
                // Unlike death packets, this uses BroadcastRawReliable, and the call is skipped
                // when Server is null.
                CoopSession.Server?.BroadcastRawReliable(data);
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE MOUNT-DOWN] sent seq={pkt.SequenceNumber} " +
                    $"riderIdx={pkt.RiderAgentIndex} rider={rider?.Character?.StringId ?? "?"} " +
                    $"mountIdx={mount.Index} state={agentState} killed={pkt.IsKilled} " +
                    $"affectorIdx={(pkt.AffectorAgentIndex == 65535 ? "none" : pkt.AffectorAgentIndex.ToString())} affector={affectorAgent?.Character?.StringId ?? "none"}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE MOUNT-DOWN] broadcast failed riderIdx={riderIndex} " +
                    $"mountIdx={mount.Index}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resolves the rider index in three steps: the mount's current RiderAgent, then the cached
        /// _riderIndexByMountIndex entry, then a scan for an agent whose MountAgent is this mount.
        /// Each live hit refreshes the cache.
        /// </summary>
        private bool TryResolveRiderIndexForMount(Agent mount, out ushort riderIndex)
        {
            Agent? rider = mount.RiderAgent;
            if (rider != null && rider.Character != null)
            {
                riderIndex = (ushort)Math.Max(0, rider.Index);
                _riderIndexByMountIndex[mount.Index] = riderIndex;
                return true;
            }

            // The cache covers a rider who has already dismounted or been removed before the
            // mount's own removal.
            if (_riderIndexByMountIndex.TryGetValue(mount.Index, out riderIndex))
                return true;

            var mission = Mission.Current;
            if (mission != null)
            {
                foreach (var agent in mission.Agents)
                {
                    if (agent == null || agent.Character == null)
                        continue;

                    if (ReferenceEquals(agent.MountAgent, mount))
                    {
                        riderIndex = (ushort)Math.Max(0, agent.Index);
                        _riderIndexByMountIndex[mount.Index] = riderIndex;
                        return true;
                    }
                }
            }

            // Zero is only a placeholder here, and callers must check the false return.
            riderIndex = 0;
            return false;
        }

        /// <summary>
        /// Uses the killing blow's damage when the blow is valid and positive. Otherwise it reports
        /// the victim's HealthLimit rounded up, at least 1; for example, a limit of 87.5 gives 88.
        /// </summary>
        private static int GetDeathFinalBlowDamage(KillingBlow blow, Agent affectedAgent)
        {
            if (blow.IsValid && blow.InflictedDamage > 0)
                return blow.InflictedDamage;

            float fallbackHealth = 1f;
            // Any exception from reading HealthLimit is ignored, and the fallback stays at 1.
            try { fallbackHealth = Math.Max(1f, affectedAgent?.HealthLimit ?? 1f); } catch { }
            return Math.Max(1, (int)Math.Ceiling(fallbackHealth));
        }


        /// <summary>
        /// Adds non-hero human deaths to the casualty ledger under the string id of the victim's
        /// mobile party. It skips the victim when either id is empty and logs failures without
        /// rethrowing.
        /// </summary>
        private void RecordRegularTroopCasualty(Agent affectedAgent, AgentState agentState, ushort removedIdx)
        {
            try
            {
                if (!affectedAgent.IsHuman)
                    return;
                if (!(affectedAgent.Character is CharacterObject troop) || troop.IsHero)
                    return;

                // The party id only exists when the origin's battle combatant is a PartyBase with
                // a MobileParty. Anything else gives an empty string, which leads to a skip.
                var partyStr = (affectedAgent.Origin?.BattleCombatant as PartyBase)?.MobileParty?.StringId ?? "";
                string troopStr = troop.StringId ?? "";
                if (string.IsNullOrEmpty(partyStr) || string.IsNullOrEmpty(troopStr))
                {
                    DiagnosticLog2.Log($"[HOST SPNATIVE CASUALTY] skipped idx={removedIdx} troop={troopStr} state={agentState} reason=missing-party-or-troop party={partyStr}");
                    return;
                }

                _casualtyLedger.Record(partyStr, troopStr, agentState);
                // The owner value is used only for logging, and 255 there means the index had no
                // owner entry.
                byte ownerSide = _agentOwnerByIndex.TryGetValue(removedIdx, out var owner) ? owner : (byte)255;
                DiagnosticLog2.Log($"[HOST SPNATIVE CASUALTY] removed party={partyStr} troop={troopStr} state={agentState} owner={ownerSide} agent={removedIdx}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[HOST SPNATIVE CASUALTY] record failed idx={removedIdx}: {ex.Message}");
            }
        }




        /// <summary>
        /// Hands every formation tied to the client back to AI control across all teams, empty
        /// formations included. A formation is tied when the client agent is its PlayerOwner or it
        /// contains any client-owned unit.
        /// </summary>
        private void ReleaseClientOwnedFormationsToAi(Agent clientAgent, string reason)
        {
            int released = 0;
            int clearedOwners = 0;
            try
            {
                foreach (var team in Mission.Teams)
                {
                    foreach (var formation in team.FormationsIncludingEmpty)
                    {
                        if (formation == null)
                            continue;
                        bool owned = ReferenceEquals(formation.PlayerOwner, clientAgent) ||
                                     FormationHasClientOwnedUnit(formation);
                        if (!owned)
                            continue;
                        // PlayerOwner is cleared only when it is the client agent. Formations
                        // included only because of client units keep their current owner but still
                        // switch to AI.
                        if (ReferenceEquals(formation.PlayerOwner, clientAgent))
                        {
                            formation.PlayerOwner = null;
                            clearedOwners++;
                        }
                        formation.SetControlledByAI(true, false);
                        released++;
                    }
                }

                DiagnosticLog2.Log(
                    "[HOST SPNATIVE CLIENT-DOWN] released client-owned formations to AI " +
                    $"reason={reason} clearedOwners={clearedOwners} released={released}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[HOST SPNATIVE CLIENT-DOWN] release formations failed reason=" + reason + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true as soon as one non-detached unit has owner byte 1. Exceptions during the
        /// scan are swallowed and the method returns false.
        /// </summary>
        private bool FormationHasClientOwnedUnit(Formation formation)
        {
            try
            {
                foreach (var unit in formation.GetUnitsWithoutDetachedOnes())
                {
                    if (unit == null)
                        continue;
                    ushort unitIdx = (ushort)Math.Max(0, unit.Index);
                    if (_agentOwnerByIndex.TryGetValue(unitIdx, out byte ownerSide) && ownerSide == 1)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Mirrors FormationHasClientOwnedUnit for owner byte 0, except that a scan failure is
        /// logged before it returns false.
        /// </summary>
        private bool FormationHasHostOwnedUnit(Formation formation)
        {
            try
            {
                foreach (var unit in formation.GetUnitsWithoutDetachedOnes())
                {
                    if (unit == null)
                        continue;
                    ushort unitIdx = (ushort)Math.Max(0, unit.Index);
                    if (_agentOwnerByIndex.TryGetValue(unitIdx, out byte ownerSide) && ownerSide == 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[HOST SPNATIVE PRE-WOUNDED] host-owned formation scan failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Queues an agent for relocation into the client's command team, but only if it is active
        /// and marked client-owned (1). The reason argument is not stored.
        /// </summary>
        private void QueueClientCommandTeamRelocation(Agent agent, string reason)
        {
            if (agent == null || !agent.IsActive())
                return;

            ushort idx = (ushort)Math.Max(0, agent.Index);
            if (!_agentOwnerByIndex.TryGetValue(idx, out byte owner) || owner != 1)
                return;

            _pendingClientCommandTeamRelocations.Add(idx);
        }

        /// <summary>
        /// Processes queued relocations in one pass, counts the outcomes and re-claims formation
        /// ownership when any agent moved.
        /// </summary>
        private void DrainClientCommandTeamRelocations(string reason)
        {
            var mission = Mission;
            if (mission == null || _pendingClientCommandTeamRelocations.Count == 0)
                return;

            // The queue is copied and cleared before the loop, so the loop works on a fixed
            // snapshot and the queue starts empty.
            var pending = new List<ushort>(_pendingClientCommandTeamRelocations);
            _pendingClientCommandTeamRelocations.Clear();

            int moved = 0;
            int already = 0;
            int skipped = 0;
            int failed = 0;
            int unresolved = 0;
            string firstMove = "";
            string firstFailure = "";
            string firstUnresolved = "";
            foreach (ushort idx in pending)
            {
                Agent? queuedAgent = mission.FindAgentWithIndex(idx);
                // Agent state can change between queueing and draining, so being active and
                // client-owned is checked again here.
                if (queuedAgent == null || !queuedAgent.IsActive())
                {
                    skipped++;
                    continue;
                }

                if (!_agentOwnerByIndex.TryGetValue(idx, out byte owner) || owner != 1)
                {
                    skipped++;
                    continue;
                }

                // The returned EquipmentSlotKind acts as an outcome code: Off means moved, Main
                // means already in place, Usage means no matching command team, Spare means a
                // failed move, and any other value counts as skipped.
                var relocation = TryRelocateClientCommandAgent(queuedAgent, reason, out string detail);
                switch (relocation)
                {
                    case EquipmentSlotKind.Off:
                        moved++;
                        if (firstMove.Length == 0)
                            firstMove = detail;
                        break;
                    case EquipmentSlotKind.Main:
                        already++;
                        break;
                    case EquipmentSlotKind.Usage:
                        unresolved++;
                        if (firstUnresolved.Length == 0)
                            firstUnresolved = detail;
                        break;
                    case EquipmentSlotKind.Spare:
                        failed++;
                        if (firstFailure.Length == 0)
                            firstFailure = detail;
                        break;
                    default:
                        skipped++;
                        break;
                }
            }

            // A move can leave the agent in a target formation the client does not yet own, so
            // ownership is re-derived right after.
            if (moved > 0)
                EnsureClientCommandFormationOwnership("team-relocation");

            // Runs that only found agents already in place or skipped them produce no log.
            if (moved > 0 || unresolved > 0 || failed > 0)
            {
                DiagnosticLog2.Log(
                    "[HOST SPNATIVE TEAM-ROUTE] client-command team relocation reason=" + reason + " " +
                    $"pending={pending.Count} moved={moved} already={already} skipped={skipped} " +
                    $"unresolved={unresolved} failed={failed} " +
                    "firstMove=" + ValueOrNone(firstMove) + " " +
                    "firstUnresolved=" + ValueOrNone(firstUnresolved) + " " +
                    "firstFailed=" + ValueOrNone(firstFailure));
            }
        }

        /// <summary>
        /// Moves one client-owned agent from its current team into the command team resolved for
        /// its side, keeping the same formation class. The result is an EquipmentSlotKind outcome
        /// code, and detail explains it.
        /// </summary>
        private EquipmentSlotKind TryRelocateClientCommandAgent(Agent agent, string reason, out string detail)
        {
            detail = "";
            var mission = Mission;
            if (mission == null || agent == null || !agent.IsActive())
            {
                detail = "inactive";
                return EquipmentSlotKind.Unset;
            }

            Team? sourceTeam = agent.Team;
            if (sourceTeam == null || ReferenceEquals(sourceTeam, Team.Invalid))
            {
                detail = $"idx={agent?.Index ?? -1}:no-source-team";
                return EquipmentSlotKind.Unset;
            }

            // A team with side None takes the mission player team's side, or Attacker when there
            // is no player team. The side byte is 1 for Defender and 0 otherwise.
            BattleSideEnum sourceSide = sourceTeam.Side == BattleSideEnum.None
                ? mission.PlayerTeam?.Side ?? BattleSideEnum.Attacker
                : sourceTeam.Side;
            byte side = (byte)(sourceSide == BattleSideEnum.Defender ? 1 : 0);
            string sourceSummary = TeamRouter.DescribeTeamRouting(mission, sourceTeam);

            if (!TeamRouter.TryResolveCommandTeam(mission, 2, side, out Team? targetTeam, out string pickReason) ||
                targetTeam == null || ReferenceEquals(targetTeam, Team.Invalid))
            {
                detail = $"idx={agent.Index}:route={pickReason}:source={sourceSummary}";
                return EquipmentSlotKind.Usage;
            }

            // A resolved team on the other side is treated as unresolved rather than moved into.
            if (targetTeam.Side != sourceSide)
            {
                detail = $"idx={agent.Index}:side-mismatch sourceSide={sourceSide} target={TeamRouter.DescribeTeamRouting(mission, targetTeam)}";
                return EquipmentSlotKind.Usage;
            }

            Formation? sourceFormation = agent.Formation;
            // The formation class is read before the same-team check, but an agent already in the
            // target team returns Main even when it has no usable formation.
            bool hasSourceClass = TryGetRelocationFormationClass(sourceFormation, out FormationClass formationClass);
            if (ReferenceEquals(sourceTeam, targetTeam))
            {
                detail = $"idx={agent.Index}:already target={TeamRouter.DescribeTeamRouting(mission, targetTeam)}";
                return EquipmentSlotKind.Main;
            }

            if (!hasSourceClass)
            {
                detail = $"idx={agent.Index}:no-formation source={sourceSummary} target={TeamRouter.DescribeTeamRouting(mission, targetTeam)} route={pickReason}";
                return EquipmentSlotKind.Unset;
            }

            Formation? targetFormation;
            try
            {
                targetFormation = targetTeam.GetFormation(formationClass);
            }
            catch (Exception ex)
            {
                detail = $"idx={agent.Index}:target-formation-failed class={(int)formationClass} route={pickReason} error={ex.GetType().Name}:{ex.Message}";
                return EquipmentSlotKind.Spare;
            }

            if (targetFormation == null)
            {
                detail = $"idx={agent.Index}:target-formation-null class={(int)formationClass} route={pickReason}";
                return EquipmentSlotKind.Spare;
            }

            try
            {
                string beforeSource = TeamRouter.DescribeTeamRouting(mission, sourceTeam);
                string afterTarget = TeamRouter.DescribeTeamRouting(mission, targetTeam);
                // Both routing descriptions and the source formation index are captured before the
                // move changes the teams.
                int sourceFormationIndex = sourceFormation != null ? (int)sourceFormation.FormationIndex : -1;
                // The formation is cleared first, then the team changes, then the target formation
                // is assigned, so the agent is never attached to a formation belonging to a team
                // it is not in.
                agent.Formation = null;
                agent.SetTeam(targetTeam, false);
                agent.Formation = targetFormation;
                // The source formation may have lost its last client unit, so the client's owner
                // or captain handle on it is dropped.
                ClearStaleClientOwnerOnSourceFormation(sourceFormation);
                detail =
                    $"idx={agent.Index}:form={sourceFormationIndex}->{(int)targetFormation.FormationIndex} " +
                    $"source={beforeSource} target={afterTarget} route={pickReason}";
                return EquipmentSlotKind.Off;
            }
            catch (Exception ex)
            {
                detail =
                    $"idx={agent.Index}:move-failed route={pickReason} " +
                    $"source={TeamRouter.DescribeTeamRouting(mission, sourceTeam)} target={TeamRouter.DescribeTeamRouting(mission, targetTeam)} " +
                    $"error={ex.GetType().Name}:{ex.Message}";
                return EquipmentSlotKind.Spare;
            }
        }

        /// <summary>
        /// Treats the formation index as a class only in the range 0 through 9. A null formation or
        /// any index outside that range gives false, and formationClass stays Infantry.
        /// </summary>
        private static bool TryGetRelocationFormationClass(Formation? formation, out FormationClass formationClass)
        {
            formationClass = FormationClass.Infantry;
            if (formation == null)
                return false;

            int classIndex = (int)formation.FormationIndex;
            if (classIndex < 0 || classIndex >= 10)
                return false;

            formationClass = (FormationClass)classIndex;
            return true;
        }

        /// <summary>
        /// Removes the client agent as PlayerOwner and as Captain of a formation that no longer
        /// holds any client-owned unit. If one client unit remains, both handles are kept.
        /// </summary>
        private void ClearStaleClientOwnerOnSourceFormation(Formation? sourceFormation)
        {
            Agent? clientAgent = _clientControlledAgent;
            if (sourceFormation == null || clientAgent == null)
                return;

            if (!ReferenceEquals(sourceFormation.PlayerOwner, clientAgent) &&
                !ReferenceEquals(sourceFormation.Captain, clientAgent))
            {
                return;
            }

            if (FormationHasClientOwnedUnit(sourceFormation))
                return;

            if (ReferenceEquals(sourceFormation.PlayerOwner, clientAgent))
                sourceFormation.PlayerOwner = null;
            if (ReferenceEquals(sourceFormation.Captain, clientAgent))
                sourceFormation.Captain = null;
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// Makes the client agent the PlayerOwner of each non-empty formation on its side that
        /// holds client units or already has the client as owner or captain, as long as the
        /// formation has no host-owned units.
        /// </summary>
        private void EnsureClientCommandFormationOwnership(string reason)
        {
            var mission = Mission;
            var clientAgent = _clientControlledAgent;
            if (mission == null || clientAgent == null || !clientAgent.IsActive())
                return;

            // The side comes from the client's team, falling back to the player team and then
            // Attacker. The byte form is used only in the log.
            BattleSideEnum clientSide = clientAgent.Team?.Side ?? mission.PlayerTeam?.Side ?? BattleSideEnum.Attacker;
            byte side = clientSide == BattleSideEnum.Defender ? (byte)1 : (byte)0;
            int considered = 0;
            int claimed = 0;
            int already = 0;
            int skippedMixedOwnership = 0;
            int teamsConsidered = 0;

            foreach (var team in mission.Teams)
            {
                if (team == null || ReferenceEquals(team, Team.Invalid) || team.Side != clientSide)
                    continue;

                teamsConsidered++;
                foreach (var formation in team.FormationsIncludingEmpty)
                {
                    if (formation == null || formation.CountOfUnits <= 0)
                        continue;

                    bool hasClientUnits = FormationHasClientOwnedUnit(formation);
                    bool hasHostUnits = FormationHasHostOwnedUnit(formation);
                    bool hasClientHandle = ReferenceEquals(formation.PlayerOwner, clientAgent) ||
                                           ReferenceEquals(formation.Captain, clientAgent);
                    if (!hasClientUnits && !hasClientHandle)
                        continue;

                    considered++;
                    // Formations mixing host and client units are never claimed, so the host keeps
                    // the ability to command them.
                    if (hasHostUnits)
                    {
                        skippedMixedOwnership++;
                    }
                    else if (ReferenceEquals(formation.PlayerOwner, clientAgent))
                    {
                        already++;
                    }
                    else
                    {
                        formation.PlayerOwner = clientAgent;
                        claimed++;
                    }
                }
            }

            // Only runs that claimed at least one formation are logged.
            if (claimed > 0)
            {
                DiagnosticLog2.Log(
                    "[HOST SPNATIVE COMMAND-AUTH] ensured client-command formation owners " +
                    $"reason={reason} route=owner-derived-same-side teams={teamsConsidered} " +
                    $"side={side} considered={considered} claimed={claimed} " +
                    $"already={already} skippedMixed={skippedMixedOwnership} " +
                    $"clientAgent={clientAgent.Index}");
            }
        }

        /// <summary>
        /// Decides whether a host order applies to a formation. It excludes null formations,
        /// formations whose team is not on the command side, and any formation the active client
        /// agent owns, captains or has a unit in, mixed formations included.
        /// </summary>
        private bool ShouldIncludeHostOrderFormation(Formation? formation, byte side, out string reason)
        {
            reason = "";
            if (formation == null)
            {
                reason = "null";
                return false;
            }
            if (!TeamRouter.IsTeamOnCommandSide(Mission, formation.Team, 1, side))
            {
                reason = "wrong-command-team";
                return false;
            }

            var clientAgent = _clientControlledAgent;
            if (clientAgent != null && clientAgent.IsActive() &&
                (ReferenceEquals(formation.PlayerOwner, clientAgent) ||
                 ReferenceEquals(formation.Captain, clientAgent) ||
                 FormationHasClientOwnedUnit(formation)))
            {
                reason = "client-command-formation";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps an attacker to a host agent index for packets, using 65535 for none. Mounts with a
        /// rider credit the rider, agents without a Character give 65535, and so does any index
        /// outside 0 through 65534.
        /// </summary>
        private static ushort GetDeathAffectorHostIndex(Agent? affectorAgent)
        {
            if (affectorAgent == null)
                return ushort.MaxValue;

            if (affectorAgent.IsMount && affectorAgent.RiderAgent != null)
                affectorAgent = affectorAgent.RiderAgent;

            if (affectorAgent.Character == null)
                return ushort.MaxValue;

            int index = affectorAgent.Index;
            if (index < 0 || index >= ushort.MaxValue)
                return ushort.MaxValue;

            return (ushort)index;
        }
    }
}
