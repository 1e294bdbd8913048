/*
 * Applies host-sent per-agent target assignments to this client's battle agents, and hands agents
 * that threaten the local main agent back to native AI. HandleAgentTarget drops stale batches and
 * records every entry in a per-sequence snapshot. For non-spectators it then calls
 * ApplyHostTargetAuthority, which either pins a target (automatic selection off, then
 * SetTargetAgent) or releases the agent back to automatic selection. Pinned agents are tracked in
 * _hostTargetAuthorityAgents and _hostTargetAuthorityTargetByAgentIndex, and
 * ReleaseHostTargetAuthority, ResetHostTargetAuthorityAgents and the Taldarix suppression undo
 * that tracking. The local-main-threat helpers decide whether an agent threatens the local main
 * agent, keep a timed "sticky" hold on it, and restore its AI controller while clearing replicated
 * combat state.
 */
using System;
using System.Linq;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Handles one target batch from the host. The counters only feed the periodic log lines at
        /// the end; they do not change what is applied.
        /// </summary>
        public void HandleAgentTarget(BattleAgentTargetPacket packet)
        {
            // The first packet is always accepted because _targetDiagnosticSequenceSeen starts
            // false. After that, IsSequenceStale decides whether the packet is dropped before any
            // state changes.
            if (_targetDiagnosticSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedTargetDiagnosticSequence))
                return;

            // The sequence is recorded before the deployment check, so a batch suspended during
            // deployment still moves the staleness baseline forward.
            _lastAppliedTargetDiagnosticSequence = packet.SequenceNumber;
            _targetDiagnosticSequenceSeen = true;

            // Reset the snapshot on a new host target-batch sequence, so entries
            // from a previous batch can never shadow this batch's assignments
            // (including clears).
            if (!_latestHostTargetMapSequenceSeen || packet.SequenceNumber != _latestHostTargetMapSequence)
            {
                // The snapshot is cleared only when the sequence changes. Several packets carrying
                // the same sequence therefore accumulate into one snapshot instead of wiping each
                // other.
                _latestHostTargetByAgentIndex.Clear();
                _latestHostTargetMapSequence = packet.SequenceNumber;
                _latestHostTargetMapSequenceSeen = true;
            }

            int targeted = 0;
            int applied = 0;
            int released = 0;
            int skipped = 0;
            int missing = 0;
            int targetMissing = 0;
            int localThreatTargets = 0;
            // Spectators still record entries in the snapshot but never change native agent
            // targeting.
            bool canApply = !CoopSession.IsSpectator;

            // While deployment is still active, suspend host-target authority entirely.
            if (DeploymentGate.IsDeploymentMode())
            {
                // Returning here leaves the snapshot empty for a new sequence, because it was
                // cleared above and no entries are read.
                ClearLiveBattlePresentationCachesDuringDeployment("target-batch");
                // Logs only every fifth sequence: for example, seq 10 logs and seqs 11 to 14 do
                // not.
                if (packet.SequenceNumber % 5 == 0)
                    DiagnosticLog2.Info(
                          $"[CLIENT SPNATIVE DEPLOY] target authority suspended during deployment " +
                          $"seq={packet.SequenceNumber} agents={packet.Entries?.Length ?? 0}");
                return;
            }
            // A spectator must hold no pinned targets, so any agents still tracked are handed back
            // to automatic selection before entries are processed.
            if (CoopSession.IsSpectator && _hostTargetAuthorityAgents.Count > 0)
                ResetHostTargetAuthorityAgents("spectator target metadata-only");

            if (packet.Entries != null)
            {
                foreach (BattleAgentTargetEntry entry in packet.Entries)
                {
                    // An entry for a dead attacker is dropped from both the snapshot and the
                    // pinned-target map, and the native agent is left untouched.
                    if (_deadHostAgentIndices.Contains(entry.AgentIndex))
                    {
                        _latestHostTargetByAgentIndex.Remove(entry.AgentIndex);
                        _hostTargetAuthorityTargetByAgentIndex.Remove(entry.AgentIndex);
                        skipped++;
                        continue;
                    }

                    // A surviving attacker may still hold a dead agent's host index as
                    // its target. Resolving it would put the selection back on the
                    // corpse, so treat a dead host target as no target and release any
                    // attacker that was already snapshot-owned by this client.
                    if (entry.TargetAgentIndex != BattleAgentTargetEntry.NoTargetAgentIndex
                        && _deadHostAgentIndices.Contains(entry.TargetAgentIndex))
                    {
                        // The snapshot stores no target for this attacker. Release succeeds only
                        // if the agent was tracked as pinned; otherwise only its pinned-target
                        // mapping is dropped. For spectators the tracked set was emptied above, so
                        // this path always counts as skipped for them.
                        _latestHostTargetByAgentIndex.Remove(entry.AgentIndex);
                        if (_agentsByHostIndex.TryGetValue(entry.AgentIndex, out Agent snapshotOwner)
                            && snapshotOwner != null
                            && snapshotOwner.IsActive()
                            && ReleaseHostTargetAuthority(
                                snapshotOwner,
                                $"target-dead:hostIdx={entry.TargetAgentIndex}"))
                        {
                            released++;
                        }
                        else
                        {
                            _hostTargetAuthorityTargetByAgentIndex.Remove(entry.AgentIndex);
                            skipped++;
                        }
                        continue;
                    }

                    // Recorded before the canApply check, so spectators keep the host target
                    // metadata even though nothing is applied.
                    _latestHostTargetByAgentIndex[entry.AgentIndex] = entry.TargetAgentIndex;
                    if (entry.TargetAgentIndex != BattleAgentTargetEntry.NoTargetAgentIndex) targeted++;
                    if (TargetHostIndexIsLocalMain(entry.TargetAgentIndex)) localThreatTargets++;
                    if (!canApply)
                    {
                        skipped++;
                        continue;
                    }

                    // ApplyHostTargetAuthority reports a string outcome. Unrecognised outcomes
                    // such as "debug-gate" or the default "skipped" fall into the skipped counter.
                    ApplyHostTargetAuthority(entry, out string outcome);
                    switch (outcome)
                    {
                        case "applied": applied++; break;
                        case "released": released++; break;
                        case "local-main-threat": applied++; break;
                        case "missing": missing++; break;
                        case "target-missing": targetMissing++; break;
                        default: skipped++; break;
                    }
                }
            }

            // Non-spectators log every fifth sequence. Spectators log only with verbose logging
            // on, and only every fiftieth sequence (for example, seq 100).
            if (canApply && packet.SequenceNumber % 5 == 0)
            {
                DiagnosticLog2.Info(
                      $"[CLIENT SPNATIVE TARGET-AUTH] seq={packet.SequenceNumber} " +
                      $"agents={packet.Entries?.Length ?? 0} withTarget={targeted} " +
                      $"applied={applied} released={released} skipped={skipped} " +
                      $"missing={missing} targetMissing={targetMissing} localMain={localThreatTargets}");
            }
            else if (CoopSession.IsSpectator && CoopSession.EnableVerboseLogging &&
                     packet.SequenceNumber % 50 == 0)
            {
                DiagnosticLog2.Info(
                      $"[CLIENT SPNATIVE TARGET-AUTH] spectator metadata-only seq={packet.SequenceNumber} " +
                      $"agents={packet.Entries?.Length ?? 0} withTarget={targeted} " +
                      $"skippedNative={skipped}");
            }
            else if (CoopSession.EnableVerboseLogging && packet.SequenceNumber % 50 == 0)
            {
                DiagnosticLog2.Info(
                      $"[CLIENT SPNATIVE TARGET-DIAG] seq={packet.SequenceNumber} " +
                      $"agents={packet.Entries?.Length ?? 0} withTarget={targeted}");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: mapped and active attacker, not the local main agent,
        /// Taldarix exclusions, AI controller, then target resolution. Silent returns keep the
        /// initial "skipped" outcome.
        /// </summary>
        private void ApplyHostTargetAuthority(
            BattleAgentTargetEntry entry,
            out string outcome)
        {
            outcome = "skipped";
            // An unmapped or inactive attacker is reported as "missing". Nothing is released and
            // any pinned-target mapping for it stays in place.
            if (!_agentsByHostIndex.TryGetValue(entry.AgentIndex, out Agent agent) ||
                agent == null || !agent.IsActive())
            {
                outcome = "missing";
                return;
            }

            Mission diagMission = Mission.Current;
            // The local main agent is never given a host target.
            Agent localMain = GetLocalMainAgentForHostDrivenSkip(diagMission);
            if (localMain != null && agent == localMain)
                return;

            // Taldarix foot and mounted agents are never pinned. Their target is cleared and
            // automatic selection is turned off, and the outcome is "released" only if suppression
            // actually did something.
            if (IsTaldarixFootLocomotionTarget(agent, _clientOwnedAgents))
            {
                outcome = SuppressHostTaldarixTargetAuthority(agent, entry, "Foot")
                    ? "released"
                    : "skipped";
                return;
            }

            if (IsTaldarixMountedLocomotionTarget(entry.AgentIndex, agent))
            {
                outcome = SuppressHostTaldarixTargetAuthority(agent, entry, "Mounted")
                    ? "released"
                    : "skipped";
                return;
            }

            // Only mirror target intent onto AI-controlled agents.
            if (agent.Controller != AgentControllerType.AI)
                return;

            // A host entry with no target releases a pinned agent back to automatic selection.
            if (entry.TargetAgentIndex == BattleAgentTargetEntry.NoTargetAgentIndex)
            {
                outcome = ReleaseHostTargetAuthority(agent, "no-host-target") ? "released" : "skipped";
                return;
            }

            // A host target that maps to the local main agent is not mirrored;
            // the agent is released back to native AI instead.
            if (TargetHostIndexIsLocalMain(entry.TargetAgentIndex))
            {
                outcome = ReleaseHostTargetAuthority(agent, "local-main-target-ineligible") ? "released" : "skipped";
                return;
            }

            // A target that is unmapped or no longer active is logged if it looks suspicious and
            // then released. The outcome is "target-missing" only when the agent had been tracked
            // as pinned.
            if (!_agentsByHostIndex.TryGetValue(entry.TargetAgentIndex, out Agent target) ||
                target == null || !target.IsActive())
            {
                LogTargetAuthoritySuspicionIfNeeded(
                    entry,
                    agent,
                    target,
                    "target-unmapped-or-inactive",
                    willCallNative: false);
                outcome = ReleaseHostTargetAuthority(agent, "target-unmapped") ? "target-missing" : "skipped";
                return;
            }

            // The debug gate leaves whatever targeting the agent currently has unchanged and does
            // not update the tracking structures.
            if (CoopSession.DisableSpNativeTargetAuthorityApply)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE DEBUG-GATE] target-authority suppressed hostIdx={entry.AgentIndex} " +
                      $"targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}");
                outcome = "debug-gate";
                return;
            }

            // Automatic selection is disabled before the explicit target is set, so native
            // selection does not override it. The agent is tracked only after both native calls
            // succeed.
            try
            {
                LogTargetAuthoritySuspicionIfNeeded(
                    entry,
                    agent,
                    target,
                    "pre-native-apply",
                    willCallNative: true);
                NativeBreadcrumbs.LogCall("client", "TargetAuthority.SetAutomaticTargetSelection(false)", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", false);
                NativeBreadcrumbs.LogBefore("client", "TargetAuthority.SetAutomaticTargetSelection(false)", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", true);
                agent.SetAutomaticTargetSelection(false);
                NativeBreadcrumbs.LogAfter("client", "TargetAuthority.SetAutomaticTargetSelection(false)", agent, entry.AgentIndex, $"result=ok targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", true);
                NativeBreadcrumbs.LogCall("client", "TargetAuthority.SetTargetAgent", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", false);
                NativeBreadcrumbs.LogBefore("client", "TargetAuthority.SetTargetAgent", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", true);
                agent.SetTargetAgent(target);
                NativeBreadcrumbs.LogAfter("client", "TargetAuthority.SetTargetAgent", agent, entry.AgentIndex, $"result=ok targetHostIdx={entry.TargetAgentIndex} targetLocalIdx={target.Index}", true);
                // Both structures are read later by ReleaseHostTargetAuthority and
                // SuppressHostTaldarixTargetAuthority to decide whether there is anything to undo.
                _hostTargetAuthorityAgents.Add(agent);
                _hostTargetAuthorityTargetByAgentIndex[entry.AgentIndex] = entry.TargetAgentIndex;
                outcome = "applied";
            }
            catch (Exception ex)
            {
                // On failure the outcome stays "skipped". Release only restores automatic
                // selection if the agent was already tracked from an earlier batch.
                ReleaseHostTargetAuthority(agent, "apply-failed");
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE TARGET-AUTH] apply failed hostIdx={entry.AgentIndex} " +
                      $"targetHostIdx={entry.TargetAgentIndex} char={agent.Character?.StringId ?? "?"}: " +
                      ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when anything was cleared or changed. Unlike ReleaseHostTargetAuthority, it
        /// leaves automatic target selection off rather than on.
        /// </summary>
        private bool SuppressHostTaldarixTargetAuthority(
            Agent agent,
            BattleAgentTargetEntry entry,
            string label)
        {
            if (agent == null)
                return false;

            // Untracking happens first, so a later ReleaseHostTargetAuthority for this agent
            // returns false and does not re-enable automatic selection.
            bool any = _hostTargetAuthorityAgents.Remove(agent);
            if (_hostTargetAuthorityTargetByAgentIndex.Remove(entry.AgentIndex))
                any = true;

            bool hadTarget = false;
            bool hadDynamicController = false;
            // A throw from GetTargetAgent is treated as a reason to proceed with suppression
            // rather than as a failure.
            try { hadTarget = agent.GetTargetAgent() != null; }
            catch { hadDynamicController = true; }
            // Returns early only when the agent was untracked, has no current target, probed
            // without error and has no controller.
            if (!any && !hadTarget && !hadDynamicController && agent.Controller == AgentControllerType.None)
                return false;

            try
            {
                NativeBreadcrumbs.LogCall("client", $"TargetAuthority.Taldarix{label}.SetTargetAgent(null)", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex}", false);
                agent.SetTargetAgent(null);
                NativeBreadcrumbs.LogCall("client", $"TargetAuthority.Taldarix{label}.SetAutomaticTargetSelection(false)", agent, entry.AgentIndex, $"targetHostIdx={entry.TargetAgentIndex}", false);
                agent.SetAutomaticTargetSelection(false);
                any = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE TARGET-AUTH] Taldarix {label.ToLowerInvariant()} target suppression failed " +
                      $"hostIdx={entry.AgentIndex} targetHostIdx={entry.TargetAgentIndex}: {ex.Message}");
            }

            // Both verbose flags must be on for the per-agent suppression detail to be logged.
            if (any && CoopSession.EnableVerboseLogging &&
                CoopSession.EnableSpNativeTargetAuthoritySuppressionDetailLogging)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE TARGET-AUTH] suppressed Taldarix {label.ToLowerInvariant()} target " +
                      $"hostIdx={entry.AgentIndex} targetHostIdx={entry.TargetAgentIndex}");
            }
            return any;
        }

        /// <summary>
        /// Logs only when the attacker or the target has at least one recent-death or invalid-state
        /// reason. Any exception is caught so diagnostics never interrupt the apply path.
        /// </summary>
        private void LogTargetAuthoritySuspicionIfNeeded(
            BattleAgentTargetEntry entry,
            Agent agent,
            Agent target,
            string stage,
            bool willCallNative)
        {
            try
            {
                string agentReason = BuildRecentOrInvalidAgentReason(entry.AgentIndex, agent);
                string targetReason = BuildRecentOrInvalidAgentReason(entry.TargetAgentIndex, target);
                if (string.IsNullOrWhiteSpace(agentReason) && string.IsNullOrWhiteSpace(targetReason))
                    return;

                string detail =
                    $"stage={stage} willCallNative={willCallNative} " +
                    $"agentHostIdx={entry.AgentIndex} {DescribeTargetAuthorityAgent(agent)} " +
                    $"targetHostIdx={entry.TargetAgentIndex} {DescribeTargetAuthorityAgent(target)} " +
                    "agentReason=" + NormalizeDiagReason(agentReason) +
                    " targetReason=" + NormalizeDiagReason(targetReason);

                // Log only proven-suspicious target states.
                NativeBreadcrumbs.LogCall("client", "TargetAuthority.SuspiciousTargetState", agent, entry.AgentIndex, detail, false);
                DiagnosticLog2.Debug("[CLIENT SPNATIVE TARGET-AUTH-SUSPECT] " + detail);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE TARGET-AUTH-SUSPECT] describe failed: " +
                      ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a semicolon-joined list of reasons. For example, an index marked dead whose agent
        /// is now inactive gives "markedDead;inactiveNow". With no record and a healthy agent it
        /// returns an empty string.
        /// </summary>
        private string BuildRecentOrInvalidAgentReason(ushort hostIndex, Agent agent)
        {
            string reason = "";
            if (_deadHostAgentIndices.Contains(hostIndex))
                reason = AppendDiagReason(reason, "markedDead");
            if (_recentDeathByHostIndex.TryGetValue(hostIndex, out RecentDeathRecord tombstone))
            {
                int ageMs = Environment.TickCount - tombstone.StateIndex;
                reason = AppendDiagReason(reason,
                    $"recentDeathAgeMs={ageMs} deathLocalIdx={tombstone.ActionIndex} " +
                    $"deathChar={tombstone.ItemName} deathActive={tombstone.IsCurrent} " +
                    $"deathState={tombstone.CurrentState} deathHealth={tombstone.ElapsedTime:F1} " +
                    $"deathAffector={FormatAffectorIndex(tombstone.TargetSideIndex)} " +
                    $"deathSource={tombstone.TargetName}");
            }

            // With no local agent, only the dead-marker and recent-death reasons can appear.
            if (agent == null)
                return reason;

            try
            {
                // Live-state probes are wrapped so that a throwing agent adds an error reason
                // instead of aborting the log.
                if (!agent.IsActive()) reason = AppendDiagReason(reason, "inactiveNow");
                if (agent.State != AgentState.Active) reason = AppendDiagReason(reason, $"stateNow={agent.State}");
                if (agent.Health <= 0f) reason = AppendDiagReason(reason, $"healthNow={agent.Health:F1}");
                if (agent.Character == null) reason = AppendDiagReason(reason, "characterNull");
            }
            catch (Exception ex)
            {
                reason = AppendDiagReason(reason, "currentStateError=" + ex.GetType().Name);
            }

            return reason;
        }

        /// <summary>
        /// "" plus "a" gives "a"; "a" plus "b" gives "a;b".
        /// </summary>
        private static string AppendDiagReason(string current, string next)
        {
            return string.IsNullOrWhiteSpace(current) ? next : current + ";" + next;
        }

        /// <summary>
        /// Spaces become underscores so the reason stays a single token in the space-separated
        /// key=value detail line. An empty reason is written as "none".
        /// </summary>
        private static string NormalizeDiagReason(string reason)
        {
            return string.IsNullOrWhiteSpace(reason) ? "none" : reason.Replace(' ', '_');
        }

        /// <summary>
        /// Returns a fixed placeholder for null and an error marker if any property read throws, so
        /// callers can always concatenate the result.
        /// </summary>
        private static string DescribeTargetAuthorityAgent(Agent agent)
        {
            if (agent == null)
                return "localIdx=- char=null active=false state=null health=null";

            try
            {
                return
                    $"localIdx={agent.Index} char={agent.Character?.StringId ?? "?"} " +
                    $"active={agent.IsActive()} state={agent.State} " +
                    $"health={agent.Health:F1}/{agent.HealthLimit:F1} " +
                    $"controller={agent.Controller} human={agent.IsHuman} mount={agent.IsMount} " +
                    $"hasMount={agent.HasMount}";
            }
            catch (Exception ex)
            {
                return "describeError=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Returns true only if the agent was in the tracked pinned set. Its host-index mapping is
        /// removed in every case. Untracked agents are not touched natively, so targeting set
        /// elsewhere, such as by Taldarix suppression, is not undone here.
        /// </summary>
        private bool ReleaseHostTargetAuthority(Agent agent, string reason)
        {
            if (agent == null)
                return false;

            bool wasTracked = _hostTargetAuthorityAgents.Remove(agent);
            if (_hostIndexByAgent.TryGetValue(agent, out ushort hostIndex))
                _hostTargetAuthorityTargetByAgentIndex.Remove(hostIndex);
            if (!wasTracked)
                return false;

            try
            {
                NativeBreadcrumbs.LogCall("client", "TargetAuthority.Release.SetTargetAgent(null)", agent, null, "reason=" + reason, false);
                agent.SetTargetAgent(null);
                NativeBreadcrumbs.LogCall("client", "TargetAuthority.Release.SetAutomaticTargetSelection(true)", agent, null, "reason=" + reason, false);
                agent.SetAutomaticTargetSelection(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE TARGET-AUTH] release failed reason={reason} " +
                      $"localIdx={agent.Index} char={agent.Character?.StringId ?? "?"}: " +
                      ex.GetType().Name + ": " + ex.Message);
            }
            // Still returns true if the native calls threw, because the tracking has already been
            // removed.
            return true;
        }

        /// <summary>
        /// Both structures are copied and cleared before any native call. A throwing agent
        /// therefore cannot stay tracked, and its error is swallowed.
        /// </summary>
        private void ResetHostTargetAuthorityAgents(string reason)
        {
            if (_hostTargetAuthorityAgents.Count == 0)
                return;

            Agent[] list = _hostTargetAuthorityAgents.ToArray();
            _hostTargetAuthorityAgents.Clear();
            _hostTargetAuthorityTargetByAgentIndex.Clear();
            foreach (Agent agent in list)
            {
                if (agent == null)
                    continue;
                try
                {
                    NativeBreadcrumbs.LogCall("client", "TargetAuthority.Reset.SetTargetAgent(null)", agent, null, "reason=" + reason, false);
                    agent.SetTargetAgent(null);
                    NativeBreadcrumbs.LogCall("client", "TargetAuthority.Reset.SetAutomaticTargetSelection(true)", agent, null, "reason=" + reason, false);
                    agent.SetAutomaticTargetSelection(true);
                }
                catch
                {
                    // Best-effort cleanup.
                }
            }

            DiagnosticLog2.Debug(
                  $"[CLIENT SPNATIVE TARGET-AUTH] reset count={list.Length} reason={reason}");
        }

        /// <summary>
        /// True iff the packet's TargetAgentIndex maps to the current local main
        /// mission agent. The "no target" index never matches.
        /// </summary>
        private bool TargetHostIndexIsLocalMain(ushort targetHostIndex)
        {
            if (targetHostIndex == BattleAgentTargetEntry.NoTargetAgentIndex)
                return false;
            Agent localMain = GetLocalMainAgentForHostDrivenSkip(Mission.Current);
            return localMain != null
                && _agentsByHostIndex.TryGetValue(targetHostIndex, out Agent mapped)
                && mapped == localMain;
        }

        /// <summary>
        /// Every guard must pass for a host target to count as a threat: a real target, an active
        /// non-mount attacker that is not client-owned, a target mapped to the main agent, a
        /// controlling-player record equal to 255, an AI controller, and an enemy relation to the
        /// main agent.
        /// </summary>
        private bool ShouldPromoteHostTargetToLocalMainThreat(
            BattleAgentTargetEntry entry,
            Agent agent,
            Agent mainAgent,
            out string reason)
        {
            reason = "";
            if (entry.TargetAgentIndex == BattleAgentTargetEntry.NoTargetAgentIndex)
                return false;
            if (agent == null || !agent.IsActive() || agent.IsMount)
                return false;
            if (mainAgent == null || !mainAgent.IsActive() || agent == mainAgent)
                return false;
            if (_clientOwnedAgents.Contains(agent))
                return false;

            if (!_agentsByHostIndex.TryGetValue(entry.TargetAgentIndex, out Agent hostTarget) ||
                hostTarget != mainAgent)
            {
                return false;
            }

            // A missing controlling-player record rejects the promotion just as any value other
            // than 255 does.
            if (!_controllingPlayerIdByHostIndex.TryGetValue(entry.AgentIndex, out byte controlledBy) ||
                controlledBy != 255)
            {
                return false;
            }

            // During spectator battle control, agents with no controller are also accepted. Any
            // other non-AI controller is still rejected.
            bool spectatorControl = CoopSession.IsSpectator && IsSpectatorBattleControlActive;
            if (agent.Controller != AgentControllerType.AI)
            {
                // While a spectator controls the battle, an agent without a
                // controller still counts, so the held-threat path keeps its host
                // target.
                if (!spectatorControl || agent.Controller != AgentControllerType.None)
                    return false;
            }

            try
            {
                if (!agent.IsEnemyOf(mainAgent))
                    return false;
            }
            catch
            {
                return false;
            }

            reason = "host-target";
            return true;
        }

        /// <summary>
        /// Checks run in order: sticky hold, host targeting, enemy relation, the agent's own
        /// current target, then planar proximity. The first two return true without the enemy
        /// check.
        /// </summary>
        private bool IsLocalMainThreat(ushort sourceHostIndex, Agent agent, out string reason)
        {
            reason = "";
            if (agent == null || !agent.IsActive() || agent.IsMount)
                return false;
            if (_clientOwnedAgents.Contains(agent))
                return false;

            bool spectatorControl = CoopSession.IsSpectator && IsSpectatorBattleControlActive;
            // Spectators resolve the main agent through the host-driven-skip helper. Others use
            // the mission's main agent, falling back to _ourHeroAgent.
            Agent mainAgent = CoopSession.IsSpectator
                ? GetLocalMainAgentForHostDrivenSkip(Mission.Current)
                : Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (mainAgent == null || !mainAgent.IsActive() || agent == mainAgent)
                return false;

            if (agent.Controller != AgentControllerType.AI)
            {
                // While a spectator controls the battle, an agent without a
                // controller is still treated as a local-main threat.
                if (!spectatorControl || agent.Controller != AgentControllerType.None)
                    return false;
            }

            // With no current mission the time reads as 0, so any stored hold deadline above 0
            // still counts as active.
            float missionNow = Mission.Current?.CurrentTime ?? 0f;
            if (TryHoldLocalMainThreat(agent, mainAgent, missionNow, out reason))
                return true;

            if (IsHostTargetingLocalMain(sourceHostIndex))
            {
                reason = "host-target";
                return true;
            }

            try
            {
                if (!agent.IsEnemyOf(mainAgent))
                    return false;
            }
            catch
            {
                return false;
            }

            // Exceptions when reading the agent's current target are ignored, and the check falls
            // through to the proximity test.
            try
            {
                if (agent.GetTargetAgent() == mainAgent)
                {
                    reason = "local-target";
                    return true;
                }
            }
            catch
            {
                // Ignore target probing failures.
            }

            // Only the horizontal x/y distance is compared, and it is compared squared to avoid a
            // square root; height differences are ignored.
            Vec3 threat = agent.Position;
            Vec3 main = mainAgent.Position;
            float dx = threat.x - main.x;
            float dy = threat.y - main.y;
            if ((dx * dx) + (dy * dy) <= LocalMainThreatProximityDistanceSquared)
            {
                reason = "proximity";
                return true;
            }

            return false;
        }

        /// <summary>
        /// An expired hold is simply dropped. A hold that is still in time but whose agent is no
        /// longer an enemy within tether range is dropped and its local threat target is released.
        /// </summary>
        private bool TryHoldLocalMainThreat(
            Agent agent,
            Agent mainAgent,
            float missionNow,
            out string reason)
        {
            reason = "";
            if (!_localMainThreatHoldUntil.TryGetValue(agent, out float holdUntil))
                return false;

            if (missionNow > holdUntil)
            {
                _localMainThreatHoldUntil.Remove(agent);
                return false;
            }

            if (!IsSustainedLocalMainThreat(agent, mainAgent))
            {
                _localMainThreatHoldUntil.Remove(agent);
                ReleaseLocalMainThreatTarget(agent, "sticky-threat-ended");
                return false;
            }

            reason = "sticky";
            return true;
        }

        /// <summary>
        /// Uses the tether radius, not the proximity radius, so an agent already held stays a
        /// threat while it remains within that wider distance.
        /// </summary>
        private bool IsSustainedLocalMainThreat(Agent agent, Agent mainAgent)
        {
            if (agent == null || mainAgent == null || !agent.IsActive() || !mainAgent.IsActive())
                return false;

            try
            {
                if (!agent.IsEnemyOf(mainAgent))
                    return false;
            }
            catch
            {
                return false;
            }

            Vec3 threat = agent.Position;
            Vec3 main = mainAgent.Position;
            float dx = threat.x - main.x;
            float dy = threat.y - main.y;
            return (dx * dx) + (dy * dy) <= LocalMainThreatTetherDistanceSquared;
        }

        /// <summary>
        /// Extends the hold to now plus LocalMainThreatHoldSeconds. It returns true when there was
        /// no hold or the old one had expired: for example, with a hold until 12 s and now 13 s, it
        /// returns true and the new deadline is 13 plus the hold time.
        /// </summary>
        private bool RefreshLocalMainThreatHold(Agent agent)
        {
            if (agent == null)
                return false;

            float missionNow = Mission.Current?.CurrentTime ?? 0f;
            bool newlyHeld = !_localMainThreatHoldUntil.TryGetValue(agent, out float hadHoldUntil) ||
                             missionNow > hadHoldUntil;
            _localMainThreatHoldUntil[agent] = missionNow + LocalMainThreatHoldSeconds;
            return newlyHeld;
        }

        /// <summary>
        /// Releases native attack control first. Drift correction then runs only when the caller
        /// asks for it. Drift beyond the tether radius queues a glide to the host position and
        /// increments the caller's hardSnaps counter, unless the emergency-teleport gate suppresses
        /// it.
        /// </summary>
        private void ApplyLocalMainThreatExemption(
            Agent agent,
            BattleAgentStateEntry entry,
            Vec3 hostPosition,
            string reason,
            bool runDriftCorrection,
            ref int hardSnaps)
        {
            ApplyLocalMainThreatNativeAttackRelease(agent, entry.AgentIndex, reason);

            Vec3 localPosition = agent.Position;
            bool shouldSoftTether = runDriftCorrection;
            float dx = localPosition.x - hostPosition.x;
            float dy = localPosition.y - hostPosition.y;
            float driftSq = dx * dx + dy * dy;
            if (shouldSoftTether)
            {
                if (driftSq > LocalMainThreatTetherDistanceSquared)
                {
                    if (CoopSession.DisableSpNativeEmergencyTeleport)
                    {
                        DiagnosticLog2.Debug(
                              $"[CLIENT SPNATIVE DEBUG-GATE] emergency-teleport suppressed hostIdx={entry.AgentIndex} " +
                              $"reason=local-main-threat-{reason} dist={(float)Math.Sqrt(driftSq):F1}m");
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
                            "local-main-threat:" + reason);
                        hardSnaps++;
                    }
                }
            }

            float missionNow = Mission.Current?.CurrentTime ?? 0f;
            // Throttles logging to once per mission second across all agents: with the last log at
            // 10.2 s, 11.1 s stays silent and 11.2 s logs.
            if (missionNow - _localMainThreatLastLogSec >= 1.0f)
            {
                _localMainThreatLastLogSec = missionNow;
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE LOCAL-THREAT] hostIdx={entry.AgentIndex} " +
                      $"char={agent.Character?.StringId ?? "?"} reason={reason} " +
                      $"localIdx={agent.Index} drift={(float)Math.Sqrt(driftSq):F1}m " +
                      $"tether={(float)Math.Sqrt(625.0):F1}m");
            }
        }

        /// <summary>
        /// Cached host replay data for this index is discarded so later updates do not drive the
        /// agent from stale snapshots. The order then matters: release any host target, refresh the
        /// hold, restore AI control, release scripted movement, then apply the local threat target.
        /// </summary>
        private void ApplyLocalMainThreatNativeAttackRelease(
            Agent agent,
            ushort hostIndex,
            string reason)
        {
            _latestLookAngle.Remove(hostIndex);
            _latestReplicatedInput.Remove(hostIndex);
            _latestPositionSnapshot.Remove(hostIndex);
            _latestTaldarixFootReplayByHostIndex.Remove(hostIndex);
            _latestTaldarixMountedReplayByHostIndex.Remove(hostIndex);
            _taldarixSoftCorrectionByHostIndex.Remove(hostIndex);
            _lastFootDriftSqByHostIndex.Remove(hostIndex);

            ReleaseHostTargetAuthority(agent, "local-main-threat:" + reason);
            bool newlyHeld = RefreshLocalMainThreatHold(agent);
            // Replicated combat flags are cleared only when the hold is new or the controller
            // changed, so a continuing hold does not wipe AI-issued flags on every update.
            EnsureLocalMainThreatAiController(agent, hostIndex, reason, clearReplicatedResidue: newlyHeld);
            ReleaseLocalThreatScriptedMovement(agent, hostIndex, reason);
            ApplyLocalMainThreatTarget(agent, hostIndex, reason);
        }

        /// <summary>
        /// Gives a controllerless agent, and its active mount, an AI controller and unpauses their
        /// AI. Any exception is logged rather than propagated.
        /// </summary>
        private void EnsureLocalMainThreatAiController(
            Agent agent,
            ushort hostIndex,
            string reason,
            bool clearReplicatedResidue)
        {
            if (agent == null || !agent.IsActive())
                return;

            try
            {
                bool controllerChanged = false;

                if (agent.Controller == AgentControllerType.None)
                {
                    agent.Controller = AgentControllerType.AI;
                    controllerChanged = true;

                    DiagnosticLog2.Debug(
                          $"[CLIENT SPNATIVE LOCAL-THREAT] restored AI controller for local-main threat " +
                          $"hostIdx={hostIndex} localIdx={agent.Index} char={agent.Character?.StringId ?? "?"} " +
                          $"reason={reason}");
                }

                agent.SetIsAIPaused(false);
                if (controllerChanged || clearReplicatedResidue)
                    ClearLocalThreatReplicatedCombatResidue(agent);

                Agent mount = agent.MountAgent;
                if (mount != null && mount.IsActive())
                {
                    bool mountControllerChanged = false;
                    if (mount.Controller == AgentControllerType.None)
                    {
                        mount.Controller = AgentControllerType.AI;
                        mountControllerChanged = true;

                        DiagnosticLog2.Debug(
                              $"[CLIENT SPNATIVE LOCAL-THREAT] restored mount AI controller for local-main threat " +
                              $"riderHostIdx={hostIndex} mountLocalIdx={mount.Index} char={agent.Character?.StringId ?? "?"} " +
                              $"reason={reason}");
                    }
                    mount.SetIsAIPaused(false);
                    if (mountControllerChanged || clearReplicatedResidue)
                        ClearLocalThreatReplicatedCombatResidue(mount);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE LOCAL-THREAT] AI controller restore failed " +
                      $"hostIdx={hostIndex} char={agent.Character?.StringId ?? "?"} reason={reason}: " +
                      ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the attack, defend and action bits, so movement bits in MovementFlags are
        /// kept. Event control flags are reset completely.
        /// </summary>
        private void ClearLocalThreatReplicatedCombatResidue(Agent agent)
        {
            if (agent == null || !agent.IsActive())
                return;

            try
            {
                // Remove stale replicated attack, defend and action intents only.
                const Agent.MovementControlFlag stale =
                    Agent.MovementControlFlag.AttackMask |
                    Agent.MovementControlFlag.Action |
                    Agent.MovementControlFlag.DefendMask;

                agent.MovementFlags &= ~stale;
                agent.EventControlFlags = Agent.EventControlFlag.None;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                      $"[CLIENT SPNATIVE LOCAL-THREAT] replicated combat residue clear failed " +
                      $"localIdx={agent.Index} char={agent.Character?.StringId ?? "?"}: " +
                      ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
