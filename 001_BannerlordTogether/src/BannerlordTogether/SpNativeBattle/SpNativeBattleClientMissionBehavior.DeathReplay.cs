/*
 * Handles, on the client, agents whose deaths are replicated from a host-indexed battle, and
 * applies equipment manifests to spawned agents. A death can be shown through a synthetic killing
 * blow from a hostile, visible human affector. When that can't be done, MarkDeathApplyFallback
 * marks the agent dead, zeroes its health and detaches it as main agent. Both routes rely on
 * QuarantineDeadAgent and the stale-target scan. These purge every per-host-index and per-agent
 * cache and release target authority held by attackers of the dead agent. Most steps swallow
 * exceptions and write to the diagnostic log, so a failed cleanup step does not stop the death
 * from being processed.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BannerlordTogether.Patches;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle {
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior {
        /// <summary>
        /// Decides whether a candidate may be named as the source of a synthetic fatal blow on the
        /// victim. The checks run from cheapest to costliest, and the enemy test comes last. Null
        /// input, the victim itself, inactive or non-human agents, agents without a character, and
        /// agents whose visuals are invalid are all rejected.
        /// </summary>
        private static bool IsUsableSyntheticDeathAffector(Agent victim, Agent candidate) {
            if (victim == null || candidate == null) {
                return false;
            }
            if (candidate == victim) {
                return false;
            }
            if (!candidate.IsActive()) {
                return false;
            }
            if (!candidate.IsHuman) {
                return false;
            }
            if (candidate.Character == null) {
                return false;
            }
            if (!HasUsableDeathReplayVisuals(candidate)) {
                return false;
            }

            // IsEnemyOf is guarded so that an exception from team or side lookups turns into a
            // rejection instead of aborting the caller's death handling.
            try {
                return candidate.IsEnemyOf(victim);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the agent's visuals object exists and reports itself valid.
        /// Reading the visuals or calling IsValid may throw. In that case the agent is logged by
        /// local index (or "null") and treated as unusable.
        /// </summary>
        private static bool HasUsableDeathReplayVisuals(Agent agent) {
            try {
                MBAgentVisuals visuals = agent.AgentVisuals;
                return visuals != null && visuals.IsValid();
            }
            catch (Exception ex) {
                DiagnosticLog2.LogToFile(
                    "[CLIENT SPNATIVE DEATH-GUARD] affector visuals unusable localIdx=" +
                    (agent == null ? "null" : agent.Index.ToString()) + ": " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Drops only the wield-visual and target caches for one host index ahead of a death
        /// replay. It leaves the host map, motion caches and per-agent sets alone, which
        /// QuarantineDeadAgent handles separately. Two counters record how many visual entries and
        /// target entries were removed, and they are used only for the log line.
        /// </summary>
        private void ClearDeathReplayVisualRiskCaches(ushort hostIndex, Agent agent, string reason) {
            int visualEntries = 0;
            int targetEntries = 0;
            if (_missileWieldVisualDelayUntilByHostIndex.Remove(hostIndex)) {
                visualEntries++;
            }
            if (_pendingWieldVisualRefreshByHostIndex.Remove(hostIndex)) {
                visualEntries++;
            }
            if (_visualWieldStateByHostIndex.Remove(hostIndex)) {
                visualEntries++;
            }
            // The target maps are keyed by an attacker's host index and hold the target's host
            // index. This removes the dying agent's own entry as an attacker.
            if (_latestHostTargetByAgentIndex.Remove(hostIndex)) {
                targetEntries++;
            }
            if (_hostTargetAuthorityTargetByAgentIndex.Remove(hostIndex)) {
                targetEntries++;
            }
            // Also removes every attacker whose recorded target is the dying agent. The keys are
            // copied with ToArray first, because removing from a dictionary while enumerating it
            // throws.
            foreach (ushort targetingHostIndex in _latestHostTargetByAgentIndex
                .Where(kvp => kvp.Value == hostIndex)
                .Select(kvp => kvp.Key)
                .ToArray()) {
                _latestHostTargetByAgentIndex.Remove(targetingHostIndex);
                targetEntries++;
            }
            foreach (ushort targetingHostIndex in _hostTargetAuthorityTargetByAgentIndex
                .Where(kvp => kvp.Value == hostIndex)
                .Select(kvp => kvp.Key)
                .ToArray()) {
                _hostTargetAuthorityTargetByAgentIndex.Remove(targetingHostIndex);
                targetEntries++;
            }

            // Nothing is logged when no cache held an entry for this index, which keeps repeated
            // calls for the same index quiet.
            if (visualEntries > 0 || targetEntries > 0) {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE DEATH-GUARD] cleared pre-replay caches hostIdx={hostIndex} " +
                    $"localIdx={(agent == null ? "null" : agent.Index.ToString())} reason={reason} " +
                    $"pendingVisual={visualEntries} targetEntries={targetEntries}");
            }
        }

        /// <summary>
        /// ushort.MaxValue is the "no affector" value used in this file, for example the one passed
        /// by MarkDeathApplyFallback to RecordRecentDeathDiagnostic. It is printed as "none" and
        /// not as 65535.
        /// </summary>
        private static string FormatAffectorIndex(ushort affectorIndex) {
            return affectorIndex == ushort.MaxValue ? "none" : affectorIndex.ToString();
        }

        /// <summary>
        /// Builds a one-line snapshot of an agent for death logs, tagged with the caller's stage
        /// label. The outer catch turns any failure, including a null agent, into a
        /// "describeFailed" line, so logging never throws into death handling.
        /// </summary>
        private static string DescribeDeathAgent(Agent agent, string stage) {
            try {
                Mission current = Mission.Current;
                string visualState;
                // Visual state is read in its own try so that broken visuals only mark that field
                // as an error and do not discard the rest of the description.
                try {
                    MBAgentVisuals visuals = agent.AgentVisuals;
                    visualState = visuals == null
                        ? "visuals=null"
                        : $"visualsValid={visuals.IsValid()}";
                }
                catch (Exception ex) {
                    visualState = "visuals=error:" + ex.GetType().Name;
                }

                return
                    $"stage={stage} localIdx={agent.Index} char={(agent.Character as MBObjectBase)?.StringId ?? "?"} " +
                    $"active={agent.IsActive()} state={agent.State} health={agent.Health:F1}/{agent.HealthLimit:F1} " +
                    $"controller={agent.Controller} isAI={agent.IsAIControlled} paused={agent.IsPaused} " +
                    $"human={agent.IsHuman} mount={agent.IsMount} hasMount={agent.HasMount} " +
                    $"team={agent.Team?.Side.ToString() ?? "null"} formation={agent.Formation?.Index.ToString() ?? "null"} " +
                    $"file={((IFormationUnit)agent).FormationFileIndex} rank={((IFormationUnit)agent).FormationRankIndex} " +
                    $"main={ReferenceEquals(current?.MainAgent, agent)} pos=({agent.Position.x:F1},{agent.Position.y:F1},{agent.Position.z:F1}) " +
                    $"vel={agent.Velocity.Length:F2} {visualState}";
            }
            catch (Exception ex) {
                return $"stage={stage} describeFailed={ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// Kills or knocks out the agent by registering a fabricated melee blow credited to
        /// affectorAgent. affectorAgent is dereferenced for its index, so it must not be null, and
        /// a candidate accepted by IsUsableSyntheticDeathAffector meets that. There is no try here,
        /// so an exception from RegisterBlow reaches the caller.
        /// </summary>
        private static void ApplySyntheticFatalBlow(
            Agent agent,
            Agent affectorAgent,
            bool isKilled,
            int finalBlowDamage) {
            // A positive host-reported damage is used as is. Otherwise the damage is one more than
            // current health, rounded up, with a floor of 1. Health 37.2 gives ceil(38.2) = 39,
            // and health -5 gives ceil(-4) = -4, which is raised to 1.
            int synthesizedDamage = finalBlowDamage > 0
                ? finalBlowDamage
                : Math.Max(1, (int)Math.Ceiling(agent.Health + 1f));
            int ownerIndex = affectorAgent.Index;
            // The damage type follows isKilled: Cut for a kill, Blunt otherwise.
            DamageTypes damageType = isKilled
                ? DamageTypes.Cut
                : DamageTypes.Blunt;
            BoneBodyPartType victimBodyPart = BoneBodyPartType.Head;
            // The blow is aimed at the head bone along the victim's look direction and marked
            // DamageCalculated. It carries the synthesized damage as both base magnitude and
            // inflicted damage.
            Blow blow = new Blow(ownerIndex)
            {
                DamageType = damageType,
                BoneIndex = agent.Monster.HeadLookDirectionBoneIndex,
                VictimBodyPart = victimBodyPart,
                GlobalPosition = agent.Position,
                BaseMagnitude = synthesizedDamage,
                InflictedDamage = synthesizedDamage,
                SwingDirection = agent.LookDirection,
                Direction = agent.LookDirection,
                DamageCalculated = true,
            };

            // Raises the blow's position from the agent's feet to eye height, matching the head
            // hit location.
            blow.GlobalPosition.z += agent.GetEyeGlobalHeight();
            // Fills the weapon record as a melee blow with no weapon item.
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);

            // Builds collision data for a normal agent strike to the same bone and body part,
            // using the blow's direction and position and the victim's current velocity. The
            // damage type is passed as its integer value so it matches the blow.
            AttackCollisionData collisionData = AttackCollisionData.GetAttackCollisionDataForDebugPurpose(
                false,
                false,
                false,
                true,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                CombatCollisionResult.StrikeAgent,
                -1,
                0,
                (int)damageType,
                blow.BoneIndex,
                victimBodyPart,
                -1,
                Agent.UsageDirection.AttackLeft,
                -1,
                CombatHitResultFlags.NormalHit,
                0.5f,
                1f,
                0f,
                0f,
                0f,
                0f,
                0f,
                0f,
                Vec3.Up,
                blow.Direction,
                blow.GlobalPosition,
                Vec3.Zero,
                Vec3.Zero,
                agent.Velocity,
                Vec3.Up);

            // The breadcrumbs bracket the native call. LogAfter is reached only if RegisterBlow
            // returns, so a crash inside it leaves a "before" entry without an "after".
            NativeBreadcrumbs.LogCall("client", "Death.RegisterBlow", agent, null,
                $"damage={blow.InflictedDamage} owner={blow.OwnerId}", true);
            NativeBreadcrumbs.LogBefore("client", "Death.RegisterBlow", agent, null,
                $"damage={blow.InflictedDamage} owner={blow.OwnerId} affectorLocalIdx={affectorAgent.Index}",
                true);
            agent.RegisterBlow(blow, ref collisionData);
            NativeBreadcrumbs.LogAfter("client", "Death.RegisterBlow", agent, null,
                $"result=ok damage={blow.InflictedDamage} owner={blow.OwnerId} affectorLocalIdx={affectorAgent.Index}",
                true);
        }

        /// <summary>
        /// Marks a death as handled without playing a blow. The host index goes into the dead set
        /// and out of the pending set, a diagnostic with no affector is recorded, and all caches
        /// are then cleared.
        /// </summary>
        private void MarkDeathApplyFallback(
            ushort hostIndex,
            Agent agent,
            bool isLocalMain,
            string reason) {
            _deadHostAgentIndices.Add(hostIndex);
            _deathPendingHostAgentIndices.Remove(hostIndex);
            RecordRecentDeathDiagnostic(hostIndex, agent, ushort.MaxValue, "fallback");
            // The stale-target scan must run before QuarantineDeadAgent. The scan resolves native
            // targets through _hostIndexByAgent, and quarantine removes the dead agent from that
            // map, so a later scan could never find a native-target match.
            LogTargetAuthorityStaleOnDeath(hostIndex, agent, "fallback");
            QuarantineDeadAgent(hostIndex, agent, "fallback");
            // Health is forced to 0 even though no blow was registered. A failing setter is
            // ignored.
            try { agent.Health = 0f; } catch { }
            // For the local player's own agent, the flag records that its death arrived. The
            // mission's main agent is cleared only if it is still this agent, and the wielded-item
            // callback is detached from it.
            if (isLocalMain) {
                _mainAgentDeathReceived = true;
                try {
                    if (Mission.Current?.MainAgent == agent) {
                        Mission.Current.MainAgent = null;
                    }
                    agent.OnMainAgentWieldedItemChange = null;
                }
                catch { }
            }
            DiagnosticLog2.LogToFile(
                $"[CLIENT SPNATIVE DEATH] fallback hostIdx={hostIndex} char={(agent.Character as MBObjectBase)?.StringId ?? "?"} " +
                $"localMain={isLocalMain} reason={reason}");
        }

        /// <summary>
        /// Removes every trace of a dead host index and its local agent from the behaviour's
        /// caches. The counters serve only the summary log. When the session's debug switch
        /// disables quarantine, nothing is removed, including the dead and pending set updates made
        /// here.
        /// </summary>
        private void QuarantineDeadAgent(ushort hostIndex, Agent agent, string reason) {
            if (CoopSession.DisableSpNativeDeadAgentQuarantine) {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE DEBUG-GATE] dead-agent-quarantine suppressed hostIdx={hostIndex} " +
                    $"reason={reason} localIdx={(agent == null ? "null" : agent.Index.ToString())}");
                return;
            }

            int removedHostMap = 0;
            int removedReverseMap = 0;
            int targetEntries = 0;
            int releasedLiveAttackers = 0;
            int visualEntries = 0;
            int motionCaches = 0;
            int agentCaches = 0;
            int mountCaches = 0;

            try {
                // These set updates repeat those in MarkDeathApplyFallback so that callers
                // reaching quarantine by another route still leave the index marked dead and not
                // pending.
                _deadHostAgentIndices.Add(hostIndex);
                _deathPendingHostAgentIndices.Remove(hostIndex);

                // The host-index map and the reverse agent map are removed together, so later
                // lookups by either key no longer resolve to the dead agent.
                if (_agentsByHostIndex.Remove(hostIndex)) removedHostMap++;
                if (agent != null && _hostIndexByAgent.Remove(agent)) removedReverseMap++;
                if (_latestLookAngle.Remove(hostIndex)) motionCaches++;
                if (_latestReplicatedInput.Remove(hostIndex)) motionCaches++;
                if (_latestPositionSnapshot.Remove(hostIndex)) motionCaches++;
                if (_latestTaldarixFootReplayByHostIndex.Remove(hostIndex)) motionCaches++;
                if (_latestTaldarixMountedReplayByHostIndex.Remove(hostIndex)) motionCaches++;
                if (_taldarixSoftCorrectionByHostIndex.Remove(hostIndex)) motionCaches++;
                if (_latestMergedStateByHostIndex.Remove(hostIndex)) motionCaches++;
                if (_lastFootDriftSqByHostIndex.Remove(hostIndex)) motionCaches++;
                if (_latestHostTargetByAgentIndex.Remove(hostIndex)) targetEntries++;
                if (_hostTargetAuthorityTargetByAgentIndex.Remove(hostIndex)) targetEntries++;
                if (_missileWieldVisualDelayUntilByHostIndex.Remove(hostIndex)) visualEntries++;
                if (_pendingWieldVisualRefreshByHostIndex.Remove(hostIndex)) visualEntries++;
                if (_visualWieldStateByHostIndex.Remove(hostIndex)) visualEntries++;

                // Entries naming the dead agent as a target are removed after a ToArray snapshot,
                // so the dictionary is not changed while it is being enumerated.
                foreach (ushort targetingHostIndex in _latestHostTargetByAgentIndex
                    .Where(kvp => kvp.Value == hostIndex)
                    .Select(kvp => kvp.Key)
                    .ToArray()) {
                    _latestHostTargetByAgentIndex.Remove(targetingHostIndex);
                    targetEntries++;
                }

                // An attacker that is still mapped and active goes through
                // ReleaseHostTargetAuthority, and a successful release is counted. An attacker
                // that is missing, inactive, or not released has its entry removed directly. Every
                // matching entry counts toward targetEntries either way.
                foreach (ushort targetingHostIndex in _hostTargetAuthorityTargetByAgentIndex
                    .Where(kvp => kvp.Value == hostIndex)
                    .Select(kvp => kvp.Key)
                    .ToArray()) {
                    if (_agentsByHostIndex.TryGetValue(targetingHostIndex, out Agent attacker) &&
                        attacker != null &&
                        attacker.IsActive() &&
                        ReleaseHostTargetAuthority(
                            attacker,
                            $"dead-agent-quarantine:{reason}:hostIdx={hostIndex}")) {
                        releasedLiveAttackers++;
                    } else {
                        _hostTargetAuthorityTargetByAgentIndex.Remove(targetingHostIndex);
                    }
                    targetEntries++;
                }

                // The per-agent sets and maps are keyed by the Agent object, so they can only be
                // cleared when an agent was passed in.
                if (agent != null) {
                    if (_hostTargetAuthorityAgents.Remove(agent)) agentCaches++;
                    if (_localMainThreatTargetAgents.Remove(agent)) agentCaches++;
                    if (_localMainThreatHoldUntil.Remove(agent)) agentCaches++;
                    if (_clientOwnedAgents.Remove(agent)) agentCaches++;
                    if (_authoritativeHealthByAgent.Remove(agent)) agentCaches++;
                    if (_dismountIntent.Remove(agent)) mountCaches++;
                    if (_mountIntent.Remove(agent)) mountCaches++;
                    if (_lastDetachedMountByRider.Remove(agent)) mountCaches++;
                    if (_detachedMountHoldPosition.Remove(agent)) mountCaches++;
                    if (_forceRemountedRiders.Remove(agent)) mountCaches++;

                    // Clears riders whose last detached mount was the dead agent, in addition to
                    // the dead agent's own entry as a rider.
                    foreach (Agent rider in _lastDetachedMountByRider
                        .Where(kvp => ReferenceEquals(kvp.Value, agent))
                        .Select(kvp => kvp.Key)
                        .ToArray()) {
                        _lastDetachedMountByRider.Remove(rider);
                        mountCaches++;
                    }

                    // Clears pending mount intents of riders whose current mount is the dead
                    // agent.
                    foreach (Agent rider in _mountIntent
                        .Where(kvp => ReferenceEquals(kvp.Key.MountAgent, agent))
                        .Select(kvp => kvp.Key)
                        .ToArray()) {
                        _mountIntent.Remove(rider);
                        mountCaches++;
                    }
                }

                foreach (int nonReloadHost in _act1NonReloadSeen
                    .Where(v => v >= 0 && v <= hostIndex)
                    .ToArray()) {
                    _act1NonReloadSeen.Remove(nonReloadHost);
                    motionCaches++;
                }

                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE DEAD-QUARANTINE] hostIdx={hostIndex} " +
                    $"reason={reason} removedHostMap={removedHostMap} removedReverseMap={removedReverseMap} " +
                    $"targetEntries={targetEntries} releasedLiveAttackers={releasedLiveAttackers} " +
                    $"pendingVisual={visualEntries} motionCaches={motionCaches} " +
                    $"agentCaches={agentCaches} mountCaches={mountCaches}");
            }
            catch (Exception ex) {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE DEAD-QUARANTINE] failed hostIdx={hostIndex} " +
                    $"reason={reason}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds attackers holding host target authority that still aim at the dead host index, and
        /// releases their authority. A match comes either from the cached authority target or from
        /// the attacker's native target agent mapped back to a host index. Attackers with no host
        /// index mapping are skipped.
        /// </summary>
        private void LogTargetAuthorityStaleOnDeath(ushort deadHostIndex, Agent deadAgent, string source) {
            try {
                if (_hostTargetAuthorityAgents.Count == 0) {
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE TARGET-STALE] deathHostIdx={deadHostIndex} " +
                        $"source={source} attackers=0");
                    return;
                }

                int attackersClearedByHostCache = 0;
                int nativeTargetMatches = 0;
                // The authority set is copied first, because ReleaseHostTargetAuthority may change
                // it during the loop.
                Agent[] attackers = _hostTargetAuthorityAgents.ToArray();
                foreach (Agent attacker in attackers) {
                    if (attacker == null || !_hostIndexByAgent.TryGetValue(attacker, out ushort attackerHostIndex)) {
                        continue;
                    }

                    bool cachedMatch = _hostTargetAuthorityTargetByAgentIndex.TryGetValue(attackerHostIndex, out ushort cachedTargetHostIndex)
                        && cachedTargetHostIndex == deadHostIndex;
                    bool nativeMatch = false;
                    ushort nativeTargetHostIndex = ushort.MaxValue;
                    // Reading the native target is guarded. A throw leaves nativeMatch false and
                    // the native target printed as "none".
                    try {
                        Agent nativeTarget = attacker.GetTargetAgent();
                        if (nativeTarget != null &&
                            _hostIndexByAgent.TryGetValue(nativeTarget, out nativeTargetHostIndex)) {
                            nativeMatch = nativeTargetHostIndex == deadHostIndex;
                        }
                    }
                    catch { }

                    if (!cachedMatch && !nativeMatch) {
                        continue;
                    }

                    // This counts every attacker matched by either route, while
                    // nativeTargetMatches only counts those whose release returned true, so the
                    // two totals can differ.
                    attackersClearedByHostCache++;
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE TARGET-STALE] deathHostIdx={deadHostIndex} " +
                        $"source={source} attackerHostIdx={attackerHostIndex} " +
                        $"cachedTarget={(_hostTargetAuthorityTargetByAgentIndex.TryGetValue(attackerHostIndex, out ushort staleCachedTarget) ? staleCachedTarget.ToString() : "unknown")} " +
                        $"nativeTarget={(nativeTargetHostIndex == ushort.MaxValue ? "none" : nativeTargetHostIndex.ToString())} " +
                        $"attacker={DescribeTargetAuthorityAgent(attacker)} dead={DescribeTargetAuthorityAgent(deadAgent)}");
                    bool released = ReleaseHostTargetAuthority(
                        attacker,
                        $"dead-target:{source}:hostIdx={deadHostIndex}");
                    if (released) {
                        nativeTargetMatches++;
                    }
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE TARGET-STALE-CLEARED] deathHostIdx={deadHostIndex} " +
                        $"source={source} attackerHostIdx={attackerHostIndex} " +
                        $"cachedMatch={cachedMatch} nativeMatch={nativeMatch} released={released}");
                }

                // The summary compares the authority set size before the loop with its size
                // afterwards, which shows how many agents the releases removed.
                if (attackersClearedByHostCache == 0) {
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE TARGET-STALE] deathHostIdx={deadHostIndex} " +
                        $"source={source} attackers=0 authorityAgents={attackers.Length}");
                }
                else {
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE TARGET-STALE-CLEARED] deathHostIdx={deadHostIndex} " +
                        $"source={source} attackers={attackersClearedByHostCache} " +
                        $"cleared={nativeTargetMatches} authorityAgentsBefore={attackers.Length} " +
                        $"authorityAgentsAfter={_hostTargetAuthorityAgents.Count}");
                }
            }
            catch (Exception ex) {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE TARGET-STALE] scan failed deathHostIdx={deadHostIndex} " +
                    $"source={source}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the latest death seen for a host index, replacing any earlier record. The record
        /// holds the tick count, the local index, the character id, health, agent state, whether
        /// the agent is active, the affector host index and the source label. A null agent stores
        /// -1, "?" and None. Any failure is ignored, so this never affects death handling.
        /// </summary>
        private void RecordRecentDeathDiagnostic(ushort hostIndex, Agent agent, ushort affectorHostIndex, string source) {
            try {
                _recentDeathByHostIndex[hostIndex] = new RecentDeathRecord {
                    StateIndex = Environment.TickCount,
                    ActionIndex = agent?.Index ?? -1,
                    ItemName = agent?.Character?.StringId ?? "?",
                    ElapsedTime = agent?.Health ?? -1f,
                    CurrentState = agent?.State ?? AgentState.None,
                    IsCurrent = agent != null && agent.IsActive(),
                    TargetSideIndex = affectorHostIndex,
                    TargetName = source,
                };
            }
            catch {
            }
        }

        /// <summary>
        /// Build an Equipment from a manifest slot array.
        /// </summary>
        private static Equipment BuildEquipmentFromManifest(BattleEquipmentSlot[] manifest, string context) {
            // A null manifest yields an empty Equipment. Slots with an empty item id or an index
            // at or beyond NumEquipmentSetSlots are skipped silently.
            var eq = new Equipment();
            if (manifest == null) return eq;
            foreach (var slot in manifest) {
                if (string.IsNullOrEmpty(slot.ItemStringId)) continue;
                if (slot.SlotIndex >= (ushort)EquipmentIndex.NumEquipmentSetSlots) continue;

                // An id the object manager does not know is logged with its context and slot and
                // then skipped, leaving that slot empty.
                ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(slot.ItemStringId);
                if (item == null) {
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE] BuildEquipmentFromManifest unknown item '{slot.ItemStringId}' context={context} slot={slot.SlotIndex}");
                    continue;
                }
                ItemModifier modifier = null;
                // A modifier is looked up only when an id is given. Its result is passed on as
                // found, and null means an unmodified item.
                if (!string.IsNullOrEmpty(slot.ItemModifierId)) {
                    modifier = MBObjectManager.Instance.GetObject<ItemModifier>(slot.ItemModifierId);
                }
                // If two manifest entries share a slot index, the later one wins.
                eq[(EquipmentIndex)slot.SlotIndex] = new EquipmentElement(item, modifier);
            }
            return eq;
        }

        /// <summary>
        /// Apply a manifest to an agent's spawn equipment and refresh its visuals.
        /// </summary>
        private static void ApplyEquipmentManifest(Agent agent, BattleEquipmentSlot[] manifest) {
            // Any failure, including a null agent, is logged with index -1 in that case and is not
            // rethrown. The agent then keeps its previous equipment.
            try {
                Equipment eq = BuildEquipmentFromManifest(manifest, $"agent idx={agent.Index}");
                NativeBreadcrumbs.LogCall("client", "Equipment.UpdateSpawnEquipmentAndRefreshVisuals", agent, null,
                    $"slots={(manifest != null ? manifest.Length : 0)}", true);
                // The breadcrumb before this call records the slot count, with 0 for a null
                // manifest. A null manifest still replaces the spawn equipment with an empty set.
                agent.UpdateSpawnEquipmentAndRefreshVisuals(eq);
            } catch (Exception ex) {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE] ApplyEquipmentManifest agent idx={agent?.Index ?? -1} failed: {ex.Message}");
            }
        }
    }
}
