/*
 * Decides which local agent a spectator drives as its battle body, tracks host indices that other
 * spectators have claimed (with a time-to-live), and filters local damage so each hit is forwarded
 * to the host, suppressed as a duplicate, or rolled back. HandleClientLocalDamageAfterHit is the
 * hub. It sends mounts to their own handler. For the local control body it handles pseudo-death,
 * PvP and duplicate suppression, and down packets. For other host-mapped agents it defers fatal
 * hits to the host by restoring health. The spectator latch is set by
 * RememberSpectatorBattleControlBody and cleared by ForgetSpectatorBattleControlBody.
 * IsLocalBattleControlBody only recognises a spectator body after that latch is set.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether.Patches;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Logs only in spectator sessions, only for hero agents, and at most once per lane, host
        /// index and reason. Logging stops for good once the set holds
        /// MaxSpectatorHeroEligibilityRejectLogs keys.
        /// </summary>
        private void LogSpectatorHeroEligibilityRejectOnce(string lane, Agent agent, ushort hostIndex, string reason)
        {
            if (!(CoopSession.IsSpectator && agent != null && agent.Character?.IsHero == true) ||
                _spectatorHeroEligibilityRejectLogs.Count >= MaxSpectatorHeroEligibilityRejectLogs)
                return;

            // Lane "a", host index 12 and reason "r" give the key "a:12:r". HashSet.Add returns
            // false when the key is already present, so a repeated rejection stays silent.
            string key = $"{lane}:{hostIndex}:{reason}";
            if (!_spectatorHeroEligibilityRejectLogs.Add(key))
                return;

            DiagnosticLog2.WriteLine(
                "[BT SPECTATOR] Hero " + lane + " candidate rejected " +
                $"localIdx={agent.Index} hostIdx={hostIndex} " +
                "team=" + (agent.Team?.Side.ToString() ?? "null") +
                " char=" + (agent.Character?.StringId ?? "?") +
                " reason=" + reason);
        }

        /// <summary>
        /// True when the host has marked this hostIdx as controlled by another
        /// spectator and the claim is neither our own nor stale.
        /// </summary>
        private bool IsHostIndexControlledByAnotherSpectator(ushort hostIndex)
        {
            // Checks run in order: an index with no claim, our own latched index, and a claim that
            // has gone stale each return false. Only a live claim from someone else returns true.
            if (!_spectatorControlledHostAgentIndices.Contains(hostIndex))
                return false;

            // ForgetSpectatorBattleControlBody removes the latched index from the claimed set, so
            // our own index can appear there. This exclusion keeps us from rejecting our own body.
            if (IsRememberedSpectatorBattleControlHostIndex(hostIndex))
                return false;

            if (IsStaleSpectatorControlClaim(hostIndex))
                return false;

            return true;
        }

        /// <summary>
        /// A claim with no recorded last-seen time is never stale. A stale claim is also purged
        /// from both collections, so this check has a side effect. When there is no current
        /// mission, now equals lastSeenAt and the gap is 0, so the claim is kept.
        /// </summary>
        private bool IsStaleSpectatorControlClaim(ushort hostIndex)
        {
            if (!_spectatorControlledHostAgentLastSeenSec.TryGetValue(hostIndex, out float lastSeenAt))
                return false;

            float now = Mission.Current?.CurrentTime ?? lastSeenAt;
            // The gap must be strictly greater than the TTL. A claim last seen at 10.0 with a TTL
            // of 2 survives at exactly 12.0 and is purged at 12.1.
            if (now - lastSeenAt <= SpectatorRemoteControlClaimTtlSec)
                return false;

            _spectatorControlledHostAgentIndices.Remove(hostIndex);
            _spectatorControlledHostAgentLastSeenSec.Remove(hostIndex);
            return true;
        }

        /// <summary>
        /// Returns null when there is no mission, or when a spectator has no active battle control.
        /// Otherwise it returns the mission's MainAgent, which may itself be null.
        /// </summary>
        private Agent GetLocalMainAgentForHostDrivenSkip(Mission mission)
        {
            if (mission == null)
                return null;

            if (CoopSession.IsSpectator)
            {
                if (!IsSpectatorBattleControlActive)
                    return null;

                return mission.MainAgent;
            }

            return mission.MainAgent;
        }

        /// <summary>
        /// Keeps a spectator's body in two cases: it is the current MainAgent while control is
        /// active, or it is player-controlled and passes the eligibility check. Non-spectators
        /// always get false.
        /// </summary>
        private bool ShouldPreserveSpectatorBattleControlBody(Agent agent)
        {
            if (!CoopSession.IsSpectator)
                return false;

            if (IsSpectatorBattleControlActive &&
                Mission.Current?.MainAgent == agent)
                return true;

            return agent.Controller == AgentControllerType.Player &&
                   IsSpectatorBattleControlEligible(agent, out _, out _);
        }

        /// <summary>
        /// Logs once per activation. The flag is cleared whenever the session is not a spectator or
        /// control is inactive, so the next activation logs and sends a presentation again.
        /// </summary>
        private void TickSpectatorBattleControlState()
        {
            if (!CoopSession.IsSpectator)
            {
                _spectatorBattleControlLogged = false;
                return;
            }

            Agent mainAgent = Mission.Current?.MainAgent;
            if (!IsSpectatorBattleControlActive)
            {
                _spectatorBattleControlLogged = false;
                return;
            }

            if (_spectatorBattleControlLogged)
                return;

            // Besides finding the index, this call latches the body through
            // RememberSpectatorBattleControlBody. If it fails, hostIndex stays 0, and the owner
            // and controller lookups below use 0.
            TryResolveLocalBattleControlHostIndex(mainAgent, out ushort hostIndex);
            SendClientPlayerPresentation(
                mainAgent,
                PlayerPresentationIntervalSec,
                true,
                false);

            // An index with no recorded owner or controller is logged as byte.MaxValue (255).
            byte owner = _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out byte ownerValue)
                ? ownerValue
                : byte.MaxValue;
            byte controller = _controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out byte controllerValue)
                ? controllerValue
                : byte.MaxValue;

            DiagnosticLog2.WriteLine(
                $"[BT SPECTATOR CONTROL] Local battle body active localIdx={mainAgent.Index} " +
                $"hostIdx={hostIndex} owner={owner} ctrl={controller} hero={mainAgent.Character?.IsHero == true} " +
                "team=" + (mainAgent.Team?.Side.ToString() ?? "null") +
                " char=" + (mainAgent.Character?.StringId ?? "?") +
                "; presentationDamageAndMountSync=enabled ordersAndResults=blocked");
            _spectatorBattleControlLogged = true;
        }

        private byte LocalBattleControlPlayerId =>
            CoopSession.IsSpectator
                ? (byte)2
                : (byte)1;

        /// <summary>
        /// Spectators take the index from the eligibility check. If that check fails, the agent
        /// must already be the latched body and pass the continuation check. Either way the latch
        /// is refreshed. Non-spectators use the host mapping, and with no mapping they fall back to
        /// the local index, so they always get true once the agent is non-null.
        /// </summary>
        private bool TryResolveLocalBattleControlHostIndex(Agent agent, out ushort hostIndex)
        {
            hostIndex = 0;
            if (agent == null)
                return false;

            if (CoopSession.IsSpectator)
            {
                if (!IsSpectatorBattleControlEligible(agent, out hostIndex, out _))
                {
                    if (!IsRememberedSpectatorBattleControlBody(agent) ||
                        !IsSpectatorBattleControlContinuationEligible(agent, out hostIndex, out _))
                        return false;
                }

                // Re-latching on every successful resolve also re-marks the host index as claimed.
                RememberSpectatorBattleControlBody(agent, hostIndex);
                return true;
            }

            if (TryGetHostIndexForAgent(agent, out hostIndex))
                return true;

            // The clamp keeps the fallback within 0..65534, so ushort.MaxValue, which other code
            // here treats as "no host index", is never produced. Index -1 becomes 0, and 70000
            // becomes 65534.
            hostIndex = (ushort)Math.Min(ushort.MaxValue - 1, Math.Max(0, agent.Index));
            return true;
        }

        /// <summary>
        /// Overwrites any earlier latch: the agent, its host index and the set flag. It then marks
        /// that index as claimed. Non-spectators and null agents are ignored.
        /// </summary>
        public void RememberSpectatorBattleControlBody(Agent agent, ushort hostIndex)
        {
            if (!CoopSession.IsSpectator || agent == null)
                return;

            _spectatorBattleControlAgent = agent;
            _spectatorBattleControlHostIndex = hostIndex;
            _spectatorBattleControlHostIndexSet = true;
            MarkSpectatorControlledHostAgent(hostIndex);
        }

        /// <summary>
        /// Clears only when the latch is set and points at this exact agent instance. Calls for any
        /// other agent do nothing.
        /// </summary>
        public void ForgetSpectatorBattleControlBody(Agent agent, string reason)
        {
            if (!CoopSession.IsSpectator || agent == null)
                return;

            if (!_spectatorBattleControlHostIndexSet ||
                !ReferenceEquals(_spectatorBattleControlAgent, agent))
                return;

            DiagnosticLog2.WriteLine(
                "[BT SPECTATOR CONTROL] cleared local battle body latch " +
                $"localIdx={agent.Index} hostIdx={_spectatorBattleControlHostIndex} reason={reason}");
            // Removes the latched index from both claim collections, then resets the latch to the
            // ushort.MaxValue sentinel. The logged flag is cleared too, so
            // TickSpectatorBattleControlState announces the next body.
            _spectatorControlledHostAgentIndices.Remove(_spectatorBattleControlHostIndex);
            _spectatorControlledHostAgentLastSeenSec.Remove(_spectatorBattleControlHostIndex);
            _spectatorBattleControlAgent = null;
            _spectatorBattleControlHostIndex = ushort.MaxValue;
            _spectatorBattleControlHostIndexSet = false;
            _spectatorBattleControlLogged = false;
        }

        /// <summary>
        /// Matches by object reference against the latched agent, not by index.
        /// </summary>
        private bool IsRememberedSpectatorBattleControlBody(Agent agent)
        {
            return CoopSession.IsSpectator &&
                   agent != null &&
                   _spectatorBattleControlHostIndexSet &&
                   ReferenceEquals(_spectatorBattleControlAgent, agent);
        }

        /// <summary>
        /// Matches by host index only, so another agent carrying the same index also counts.
        /// </summary>
        private bool IsRememberedSpectatorBattleControlHostIndex(ushort hostIndex)
        {
            return CoopSession.IsSpectator &&
                   _spectatorBattleControlHostIndexSet &&
                   _spectatorBattleControlHostIndex == hostIndex;
        }

        /// <summary>
        /// The mission MainAgent or _ourHeroAgent counts in any session. The spectator latch counts
        /// only when both the host index and the agent instance match.
        /// </summary>
        private bool IsLocalBattleControlBody(Agent victim, ushort hostIndex)
        {
            if (Mission.Current?.MainAgent == victim ||
                victim == _ourHeroAgent)
                return true;

            return CoopSession.IsSpectator &&
                   _spectatorBattleControlHostIndexSet &&
                   _spectatorBattleControlHostIndex == hostIndex &&
                   ReferenceEquals(_spectatorBattleControlAgent, victim);
        }

        /// <summary>
        /// A narrower form of IsLocalBattleControlBody that accepts only the spectator latch and
        /// ignores MainAgent and _ourHeroAgent.
        /// </summary>
        private bool IsSpectatorLocalBattleControlBody(Agent victim, ushort hostIndex)
        {
            return CoopSession.IsSpectator &&
                   _spectatorBattleControlHostIndexSet &&
                   _spectatorBattleControlHostIndex == hostIndex &&
                   ReferenceEquals(_spectatorBattleControlAgent, victim);
        }

        private void HandleClientLocalDamageAfterHit(
            Agent victim,
            Agent affectorAgent,
            in MissionWeapon affectorWeapon,
            in Blow blow,
            in AttackCollisionData attackCollisionData)
        {
            // While an authoritative death or mount-down is being applied (depth counter above 0),
            // the hits it raises are not processed again here.
            if (_authoritativeDeathApplyDepth > 0)
                return;

            if (_authoritativeMountDownApplyDepth > 0)
                return;

            if (victim == null || !victim.IsActive())
                return;

            if (victim.IsMount)
            {
                HandleClientLocalMountDamageAfterHit(victim, affectorAgent, blow);
                return;
            }

            // Agents with no host-index mapping are left with whatever health the native hit gave
            // them.
            if (!_hostIndexByAgent.TryGetValue(victim, out ushort hostIndex))
                return;

            float healthAfterLocalHit = victim.Health;
            // A 20-damage hit that leaves 0.4 health counts as fatal or down. The same 0.4 after a
            // 0-damage blow does not.
            bool fatalOrDown = healthAfterLocalHit < 1f && blow.InflictedDamage > 0;
            bool localMainHost = IsLocalBattleControlBody(victim, hostIndex);

            // While pseudo-dead, every hit on the local body resets health to exactly 1, because
            // Max(1, Min(limit, 1)) is 1 for any HealthLimit. Nothing else happens.
            if (_localMainPseudoDead && localMainHost)
            {
                try
                {
                    victim.Health = Math.Max(1f, Math.Min(victim.HealthLimit, 1f));
                    _authoritativeHealthByAgent[victim] = 1f;
                    if (fatalOrDown)
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE PLAYER-DOWN] restored local fatal hit while pseudo-dead hostIdx={hostIndex} " +
                            $"localIdx={victim.Index} damage={blow.InflictedDamage} " +
                            $"healthAfterLocal={healthAfterLocalHit:F1}");
                }
                catch (Exception err)
                {
                    DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] pseudo-dead restore failed hostIdx={hostIndex}: {err.Message}");
                }
                return;
            }

            // PvP suppression is tried before duplicate suppression. A hit from the remote
            // player's agent is undone here and left for the host's blow packet.
            if (localMainHost &&
                TrySuppressFriendlyPvpHostRepresentationHitOnLocalMain(
                    victim,
                    affectorAgent,
                    blow,
                    hostIndex,
                    healthAfterLocalHit))
            {
                return;
            }

            // Undoes a local hit that matches the host blow most recently applied to this body, so
            // the damage is not counted twice.
            if (localMainHost &&
                TrySuppressLocalControlledBodyHitAlreadyAppliedByHost(
                    victim,
                    affectorAgent,
                    blow,
                    hostIndex,
                    healthAfterLocalHit))
            {
                return;
            }

            // Negative inflicted damage is reported as 0 in packets and logs.
            int localDamage = Math.Max(0, blow.InflictedDamage);
            if (localMainHost)
            {
                var healthAfterLocalClamp = Math.Max(0f, Math.Min(victim.HealthLimit, healthAfterLocalHit));
                if (fatalOrDown || blow.InflictedDamage > 0)
                {
                    DiagnosticLog2.WriteLine(BuildLocalMainHitDiagnostic(
                        hostIndex,
                        victim,
                        affectorAgent,
                        affectorWeapon,
                        blow,
                        attackCollisionData,
                        healthAfterLocalHit,
                        fatalOrDown));
                }

                // Stores this hit in _lastAcceptedLocalControlledBodyHit. Self-hits, hits from
                // local or remote players, hits from attackers with no host index, and hits from
                // non-enemies are not recorded.
                NoteAcceptedLocalControlledBodyHit(
                    victim,
                    affectorAgent,
                    blow,
                    hostIndex);

                if (fatalOrDown)
                {
                    // TryBuildControlledBodyHitRecord treats ushort.MaxValue from this call as no
                    // host index. Here the value goes into the packet unchanged.
                    ushort affectorHostIndex = GetHostIndexForLocalDamageAffector(affectorAgent);
                    // The sequence is pre-incremented, so the first down packet carries 1. The
                    // body is reported as unconscious, not killed.
                    BattleClientPlayerDownPacket downPacket = new BattleClientPlayerDownPacket
                    {
                        SequenceNumber = ++_clientPlayerDownSequence,
                        AgentIndex = hostIndex,
                        AffectorAgentIndex = affectorHostIndex,
                        AgentState = (byte)AgentState.Unconscious,
                        IsKilled = false,
                    };

                    // A latched spectator body goes down natively. It sends a final presentation
                    // and the down packet, releases the body, and drops its cached health. No
                    // pseudo-death follows.
                    if (IsSpectatorLocalBattleControlBody(victim, hostIndex))
                    {
                        SendClientPlayerPresentation(
                            victim,
                            PlayerPresentationIntervalSec,
                            true,
                            true);
                        TrySendClientPlayerDown(downPacket, victim, healthAfterLocalHit, localDamage, true);
                        ReleaseSpectatorLocalBattleControlBodyForDown(
                            hostIndex,
                            victim,
                            $"local-fatal-down damage={localDamage} rawDamage={blow.InflictedDamage} " +
                            $"healthAfterLocal={healthAfterLocalHit:F1}");
                        // With the cache entry gone, later restore paths cannot lift this agent
                        // back to an old health value.
                        _authoritativeHealthByAgent.Remove(victim);
                        DiagnosticLog2.WriteLine(
                            "[CLIENT SPNATIVE PLAYER-DOWN] spectator body down sent; native death allowed " +
                            $"hostIdx={hostIndex} localIdx={victim.Index} " +
                            $"damage={localDamage} rawDamage={blow.InflictedDamage} " +
                            $"healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1}");
                        return;
                    }

                    // Any other local body is held at 1 health and enters pseudo-death. Later hits
                    // then take the pseudo-dead branch above.
                    var downRestoreHealth = Math.Max(1f, Math.Min(victim.HealthLimit, 1f));
                    try
                    {
                        victim.Health = downRestoreHealth;
                        _authoritativeHealthByAgent[victim] = downRestoreHealth;
                    }
                    catch (Exception restoreExc)
                    {
                        DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-DOWN] local fatal clamp failed hostIdx={hostIndex}: {restoreExc.Message}");
                    }

                    TrySendClientPlayerDown(downPacket, victim, healthAfterLocalHit, localDamage, false);

                    // The death packet copies the down packet's index, affector, state and killed
                    // flag.
                    EnterLocalMainPseudoDeath(hostIndex, victim, new BattleAgentDeathPacket
                    {
                        AgentIndex = downPacket.AgentIndex,
                        AffectorAgentIndex = downPacket.AffectorAgentIndex,
                        AgentState = downPacket.AgentState,
                        IsKilled = downPacket.IsKilled,
                    });
                    return;
                }

                // The cached health for a surviving local body never drops below 1, even when the
                // clamped local value is lower.
                _authoritativeHealthByAgent[victim] = Math.Max(1f, healthAfterLocalClamp);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE DAMAGE] accepted local-main incoming hit hostIdx={hostIndex} " +
                    $"localIdx={victim.Index} damage={localDamage} rawDamage={blow.InflictedDamage} " +
                    $"healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1} " +
                    "affectorHostIdx=" + FormatAffectorIndex(GetHostIndexForLocalDamageAffector(affectorAgent)));
                return;
            }

            // Agents the host has already reported dead are left alone.
            if (_deadHostAgentIndices.Contains(hostIndex))
                return;

            // While a host death is pending, the hit is undone to the cached health, or 1 if none
            // is cached, clamped to 1..HealthLimit. A cache of 35 with a limit of 100 restores 35.
            if (_deathPendingHostAgentIndices.Contains(hostIndex))
            {
                float deathPendingRestoreHealth = 1f;
                if (_authoritativeHealthByAgent.TryGetValue(victim, out float deathPendingCachedHealth))
                    deathPendingRestoreHealth = deathPendingCachedHealth;

                deathPendingRestoreHealth = Math.Max(1f, Math.Min(victim.HealthLimit, deathPendingRestoreHealth));
                try
                {
                    victim.Health = deathPendingRestoreHealth;
                    if (fatalOrDown || blow.InflictedDamage > 0)
                    {
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE DAMAGE-GUARD] suppressed hit to death-pending hostIdx={hostIndex} " +
                            $"localIdx={victim.Index} damage={blow.InflictedDamage} " +
                            $"healthAfterLocal={healthAfterLocalHit:F1} restoreHealth={deathPendingRestoreHealth:F1} " +
                            $"ownerId={blow.OwnerId} state={victim.State}");
                    }
                }
                catch (Exception restoreExc)
                {
                    DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DAMAGE-GUARD] death-pending restore failed hostIdx={hostIndex}: {restoreExc.Message}");
                }
                return;
            }

            // A blow request is preferred. A plain damage request is sent only when no blow
            // request went out.
            bool blowRequestSent = TrySendClientPlayerBlowRequest(
                victim,
                affectorAgent,
                hostIndex,
                blow,
                attackCollisionData,
                fatalOrDown,
                healthAfterLocalHit);
            bool damageRequestSent = !blowRequestSent &&
                                     TrySendClientDamageRequest(
                                         victim,
                                         affectorAgent,
                                         hostIndex,
                                         blow,
                                         fatalOrDown);

            // The replay hold is keyed to the current blow sequence, which the blow request is
            // expected to have advanced.
            if (blowRequestSent)
                _playerPresentationMirror.HoldActionReplay(victim, "client-hit-host-representation", _clientPlayerBlowSequence);

            if (blowRequestSent || damageRequestSent)
            {
                // If the hit was fatal, the agent is held at 1 health so the host decides the
                // death. A non-fatal result is cached as is, clamped to 0..HealthLimit.
                if (fatalOrDown)
                {
                    var restoreHealth = Math.Max(1f, Math.Min(victim.HealthLimit, 1f));
                    try
                    {
                        victim.Health = restoreHealth;
                        _authoritativeHealthByAgent[victim] = restoreHealth;
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE DAMAGE-GUARD] deferred local fatal to host hostIdx={hostIndex} " +
                            $"localIdx={victim.Index} damage={blow.InflictedDamage} " +
                            $"healthAfterLocal={healthAfterLocalHit:F1} restoreHealth={restoreHealth:F1} " +
                            $"ownerId={blow.OwnerId} state={victim.State}");
                    }
                    catch (Exception restoreExc)
                    {
                        DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DAMAGE-GUARD] fatal defer restore failed hostIdx={hostIndex}: {restoreExc.Message}");
                    }
                }
                else
                {
                    _authoritativeHealthByAgent[victim] = Math.Max(0f, Math.Min(victim.HealthLimit, healthAfterLocalHit));
                }
                return;
            }

            // When nothing was sent, the hit is rolled back to the cached health. With no cache,
            // victim.Health is already the post-hit value, so it is only raised to at least 1. For
            // example, -5 becomes 1, while a cache of 60 restores 60.
            if (!_authoritativeHealthByAgent.TryGetValue(victim, out float restoreHealth1f))
                restoreHealth1f = victim.Health;

            restoreHealth1f = Math.Max(1f, Math.Min(victim.HealthLimit, restoreHealth1f));
            try
            {
                victim.Health = restoreHealth1f;
                if (fatalOrDown)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE DAMAGE-GUARD] restored local fatal hit hostIdx={hostIndex} " +
                        $"localIdx={victim.Index} damage={blow.InflictedDamage} " +
                        $"healthAfterLocal={healthAfterLocalHit:F1} restoreHealth={restoreHealth1f:F1} " +
                        $"ownerId={blow.OwnerId} state={victim.State} localMain={localMainHost}");
                }
            }
            catch (Exception restoreExc)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DAMAGE-GUARD] restore failed hostIdx={hostIndex}: {restoreExc.Message}");
            }
        }

        /// <summary>
        /// Undoes a local hit on the controlled body when BodyHitMatcher finds it matches
        /// _lastAppliedHostControlledBodyHit by attacker, victim, damage type and mission time.
        /// Returns true only when health was actually restored.
        /// </summary>
        private bool TrySuppressLocalControlledBodyHitAlreadyAppliedByHost(
            Agent victim,
            Agent affectorAgent,
            in Blow blow,
            ushort victimHostIndex,
            float healthAfterLocalHit)
        {
            // Hits raised while an authoritative player blow is being applied are never treated as
            // duplicates.
            if (_authoritativePlayerBlowApplyDepth > 0)
                return false;

            if (blow.InflictedDamage <= 0)
                return false;

            if (!TryBuildControlledBodyHitRecord(
                    victim,
                    affectorAgent,
                    blow,
                    victimHostIndex,
                    out BodyHitRecord hitRecord))
            {
                return false;
            }

            if (!BodyHitMatcher.IsRecentLocalControlledBodyHit(
                    _lastAppliedHostControlledBodyHit,
                    hitRecord.AttackerHostIndex,
                    hitRecord.VictimHostIndex,
                    hitRecord.DamageType,
                    hitRecord.MissionTime))
            {
                return false;
            }

            // With no cache, the pre-hit health is rebuilt: 30 left after 20 damage gives 50, then
            // it is clamped to 1..HealthLimit.
            if (!_authoritativeHealthByAgent.TryGetValue(victim, out float restoreHealth))
                restoreHealth = healthAfterLocalHit + Math.Max(0, blow.InflictedDamage);

            restoreHealth = Math.Max(1f, Math.Min(victim.HealthLimit, restoreHealth));
            try
            {
                victim.Health = restoreHealth;
                _authoritativeHealthByAgent[victim] = restoreHealth;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] suppressed duplicate local controlled-body hit after host blow " +
                    $"attackerHostIdx={hitRecord.AttackerHostIndex} victimHostIdx={hitRecord.VictimHostIndex} " +
                    $"damage={blow.InflictedDamage} healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1} " +
                    $"restoreHealth={restoreHealth:F1}");
                return true;
            }
            catch (Exception err)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] duplicate local controlled-body restore failed " +
                    $"victimHostIdx={victimHostIndex}: {err.GetType().Name}: {err.Message}");
                // If the restore fails, returning false lets the caller carry on with normal hit
                // handling.
                return false;
            }
        }

        private void NoteAcceptedLocalControlledBodyHit(
            Agent victim,
            Agent affectorAgent,
            in Blow blow,
            ushort victimHostIndex)
        {
            // Uses the same filters as the duplicate check, so only hits that could later be
            // matched are recorded. Each call overwrites the single stored record.
            if (_authoritativePlayerBlowApplyDepth > 0)
                return;

            if (blow.InflictedDamage <= 0)
                return;

            if (!TryBuildControlledBodyHitRecord(
                    victim,
                    affectorAgent,
                    blow,
                    victimHostIndex,
                    out BodyHitRecord hitRecord))
            {
                return;
            }

            _lastAcceptedLocalControlledBodyHit = hitRecord;
        }

        /// <summary>
        /// Builds a record only for a hit from another agent that has a host index and is on the
        /// enemy side (or the opposite PvP side). Hits from the local main or hero, or from the
        /// remote player, are excluded. If the side check throws, no record is built.
        /// </summary>
        private bool TryBuildControlledBodyHitRecord(
            Agent victim,
            Agent affectorAgent,
            in Blow blow,
            ushort victimHostIndex,
            out BodyHitRecord record)
        {
            record = default;
            if (victim == null || affectorAgent == null)
                return false;

            // A ridden mount is replaced by its rider, so mounted impacts are credited to the
            // rider.
            Agent affectorRootAgent = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            if (affectorRootAgent == null || affectorRootAgent == victim)
                return false;

            if (affectorRootAgent == Mission.Current?.MainAgent ||
                affectorRootAgent == _ourHeroAgent)
            {
                return false;
            }

            if (TryGetRemotePlayerAgent(out Agent remotePlayerAgent, out _) &&
                affectorRootAgent == remotePlayerAgent)
            {
                return false;
            }

            ushort affectorHostIndex = GetHostIndexForLocalDamageAffector(affectorRootAgent);
            if (affectorHostIndex == ushort.MaxValue)
                return false;

            try
            {
                if (!AreEnemiesOrFriendlyPvpOppositeSides(victim, affectorRootAgent))
                    return false;
            }
            catch (Exception err)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] local controlled-body enemy check failed " +
                    $"attackerHostIdx={affectorHostIndex} victimHostIdx={victimHostIndex}: " +
                    $"{err.GetType().Name}: {err.Message}");
                return false;
            }

            // With no current mission the record time is 0, and negative damage is stored as 0.
            record = new BodyHitRecord(
                affectorHostIndex,
                victimHostIndex,
                (byte)blow.DamageType,
                Mission.Current?.CurrentTime ?? 0,
                Math.Max(0, blow.InflictedDamage));
            return true;
        }

        /// <summary>
        /// Only in a friendly PvP duel: a hit from the remote player, or from a mount that player
        /// rides, on the local main is undone. The code waits for the host's blow packet instead.
        /// For example, 45 health left after 30 damage with a limit of 100 restores 75.
        /// </summary>
        private bool TrySuppressFriendlyPvpHostRepresentationHitOnLocalMain(
            Agent victim,
            Agent affectorAgent,
            in Blow blow,
            ushort victimHostIndex,
            float healthAfterLocalHit)
        {
            if (!CoopSession.InFriendlyPvpDuel)
                return false;

            if (_authoritativePlayerBlowApplyDepth > 0)
                return false;

            if (victim == null || affectorAgent == null)
                return false;

            if (blow.InflictedDamage <= 0)
                return false;

            if (!TryGetRemotePlayerAgent(out Agent remotePlayerAgent, out ushort remotePlayerHostIndex))
                return false;

            Agent affectorRootAgent = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            if (affectorRootAgent != remotePlayerAgent)
                return false;

            try
            {
                float restoreHealth = Math.Max(1f, Math.Min(victim.HealthLimit, healthAfterLocalHit + blow.InflictedDamage));
                victim.Health = restoreHealth;
                _authoritativeHealthByAgent[victim] = restoreHealth;
                // The suppression time falls back to -1000 when there is no current mission.
                _lastSuppressedHostRepresentationHitOnLocalMainTime = Mission.Current?.CurrentTime ?? -1000f;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE PVP-BLOW] suppressed local host-representation damage; waiting for host blow packet " +
                    $"localHostIdx={victimHostIndex} hostPlayerIdx={remotePlayerHostIndex} " +
                    $"damage={blow.InflictedDamage} healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1} " +
                    $"restoreHealth={restoreHealth:F1}");
                return true;
            }
            catch (Exception err)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE PVP-BLOW] suppress host-representation damage failed " +
                    $"hostIdx={victimHostIndex}: {err.GetType().Name}: {err.Message}");
                return false;
            }
        }
    }
}
