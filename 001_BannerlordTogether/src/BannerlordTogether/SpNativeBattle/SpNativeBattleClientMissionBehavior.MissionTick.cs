/*
 * Runs the client's per-frame work for a shared native battle. It applies queued remaps and
 * weather, runs recovery and test hooks, and tears the local mission down once, either when the
 * host drops or when a battle result arrives. It then drains queued spawn, death and missile work
 * and advances pending dismounts and mounts. Outside deployment it replays the host's look angle
 * and movement input onto host-driven agents and re-pins MainAgent to our hero. Last, if the peer
 * may send, it streams the local main agent's presentation, combat and equipment state, plus a
 * sequenced unreliable input packet. Most timed steps share dt through their own accumulators.
 */
using BannerlordTogether;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Step order matters. Teardown requests come before the drains, and the deployment-mode
        /// early return further down skips look and input replay, the MainAgent rebind and every
        /// outgoing packet for as long as deployment lasts.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            if (CoopSession.InSpNativeBattle)
            {
                // Queued remaps are applied only while the session reports a native battle, so
                // remaps queued outside one wait until the next battle tick.
                SpNativeOwnerRemap.ApplyQueuedRemaps();
            }
            TickEarlyRemoteHostCommandRelocation();
            TickClientSelectionVisualRefresh();
            TickClientSelectionContourBridge();
            // These hooks run only in test mode; the null-conditional call does nothing when no
            // client test behavior instance exists.
            if (CoopSession.IsTestMode)
            {
                BannerlordTogether.Testing.ClientTestBehavior.Instance?.TickActiveCommandFromMission(dt);
                BattleJoinStateFixture.PulseOrderDriver(dt);
            }
            AtmosphereSync.ApplyPendingWeather("client-tick");
            DeploymentGate.RequestSpectatorRecovery();
            SpNativeBattleBehavior.CaptureClientHideoutComposition();

            // M43 deviation 8: poll the regular-assault boss-dialog preparation
            // timer as a fallback for the timer tick the engine should drive
            // before SkipCurrentCinematicMission stops OnMissionTick. Connected
            // clients spend a stretch of ticks in conversation cinematic where
            // the preparation timer's last tick may not promote the session.
            HideoutStageSyncBehavior.PollBossDialogRecoveryIfStuck();
            HideoutStageSyncBehavior.PollRegularAssaultCinematicStartIfPending();

            // If host departed mid-battle, end our local mission immediately.
            // Without this, the client gets stranded in a dead battle.
            if (CoopSession.HostDisconnectedMidBattle && CoopSession.InSpNativeBattle && !_missionEndRequested)
            {
                // The flag is cleared and _missionEndRequested is set before teardown. Later ticks
                // therefore skip this block, and the result-driven block below can no longer
                // request EndMission a second time.
                CoopSession.HostDisconnectedMidBattle = false;
                _missionEndRequested = true;
                DiagnosticLog2.Debug("[CLIENT SPNATIVE END] host disconnected mid-battle; forcing mission teardown");
                FinalizeShadowEncounter("host-disconnect", false);
                Mission.Current?.EndMission();
            }

            // A received result is applied exactly once; _resultApplied keeps it from being
            // reapplied on later ticks while _pendingResult still holds a value.
            if (_pendingResult.HasValue && !_resultApplied)
            {
                ApplyPendingBattleResult(_pendingResult.Value);
                _resultApplied = true;
            }
            if (_resultApplied && !_missionEndRequested)
            {
                // _missionEndRequested makes this pre-teardown sequence run once. It first
                // finalizes the shadow encounter and checks scoreboard release, and only then asks
                // the engine to end the mission.
                _missionEndRequested = true;
                DiagnosticLog2.Debug("[CLIENT SPNATIVE END] pre-teardown shadow encounter before Mission.EndMission");
                FinalizeShadowEncounter("pre-EndMission", allyOnlySideSucceeded: false);
                // Records that the shadow encounter was finalized before EndMission was requested.
                _shadowEncounterPreEndFinalized = true;
                LogScoreboardReleaseIfReady();
                DiagnosticLog2.Debug("[CLIENT SPNATIVE END] requesting Mission.EndMission after pre-teardown");
                Mission.Current?.EndMission();
                // Logs whether the engine reports the mission as ended right after the call, or
                // "none" when no current mission exists.
                DiagnosticLog2.Debug("[CLIENT SPNATIVE END] Mission.EndMission returned missionEnded=" + (Mission.Current?.MissionEnded.ToString() ?? "none"));
            }

            DrainPendingSpawnLookups();
            DrainPendingDeaths();
            DrainPendingMissiles();
            // Both suppression passes run every tick, including during deployment, and use the
            // current mission (which may be null).
            SuppressUnboundSpectatorClientProxyAgents(Mission.Current, "mission-tick");
            SuppressUnboundSpectatorShellStandInAgents(Mission.Current, "mission-tick");
            LogCompositionDiagnostics(dt);
            ReportE2ECompositionEvidence(dt);
            ReportE2ELiveSiegeDeploymentEvidence();
            ReportE2ELiveSiegeKeepEvidence();
            TickSiegeMachinePlayerUseGuard(dt);
            // Falls back to 0 when no mission exists; the hold, wield-refresh and drift-window
            // timings below all use this value.
            float missionTime = Mission.Current?.CurrentTime ?? 0f;
            TickLocalMainPseudoDeathHold(missionTime);
            TickPendingMissileWieldVisualRefreshes(missionTime);
            TickPendingEmergencyGlides(dt);
            TickSpectatorBattleControlState();

            // Opens a short drift-diagnostic window roughly once per second.
            if (EnableDriftDiagnostics)
            {
                // The accumulator is reset to zero rather than reduced by the interval, so
                // overshoot is dropped. With dt 0.3 and a 1.0 s interval it fires at 1.2 s and
                // then restarts counting from 0.
                _driftDiagnosticAccumulator += dt;
                if (_driftDiagnosticAccumulator >= DriftDiagnosticIntervalSec)
                {
                    _driftDiagnosticAccumulator = 0f;
                    // The window end is absolute mission time: at missionTime 40 the window stays
                    // open until 40 + DriftCheckWindowSec.
                    _driftDiagnosticWindowUntil = missionTime + DriftCheckWindowSec;
                }
            }

            // Opens a short drift-correction window every 200 ms.
            _driftCorrectionAccumulator += dt;
            // Unlike the diagnostic window, this correction window opens regardless of
            // EnableDriftDiagnostics.
            if (_driftCorrectionAccumulator >= DriftCorrectionIntervalSec)
            {
                _driftCorrectionAccumulator = 0f;
                _driftCorrectionWindowUntil = missionTime + DriftCheckWindowSec;
            }

            _mountedDiagAccumulator += dt;
            if (_dismountIntent.Count > 0)
            {
                // The dismount diagnostic timer advances only while some dismount is pending.
                // doPeriodicDiag is computed once per tick, so every pending rider logs on the
                // same tick.
                _dismountDiagAccumulator += dt;
                bool doPeriodicDiag = _dismountDiagAccumulator >= DismountDiagIntervalSec;
                if (doPeriodicDiag)
                {
                    _dismountDiagAccumulator = 0f;
                }
                // Finished riders are collected and removed after the loop, because removing
                // entries from the dictionary while enumerating it would throw.
                var toDrop = new List<Agent>();
                foreach (var kv in _dismountIntent)
                {
                    DismountIntent intent = kv.Value;
                    Agent rider = intent.Rider;
                    // A null rider is skipped but never added to toDrop, so its entry stays in the
                    // map.
                    if (rider == null)
                    {
                        continue;
                    }
                    if (!rider.IsActive())
                    {
                        // An inactive rider is dropped without FinishPendingDismount, so no
                        // completion handling runs for it.
                        DiagnosticLog2.Debug("[CLIENT SPNATIVE DISMOUNT] drop inactive hostIdx=" + intent.RiderHostIndex);
                        toDrop.Add(rider);
                        continue;
                    }
                    if (!rider.HasMount)
                    {
                        // The engine already shows the rider unmounted, so the intent is finished
                        // as completed and the rider stays paused.
                        FinishPendingDismount(intent, "completed", riderPaused: true);
                        toDrop.Add(rider);
                        continue;
                    }

                    // After this tick the checks below compare intent.StartedAtSec against the
                    // force-detach and timeout thresholds, treating it as seconds elapsed in the
                    // dismount.
                    TickPendingDismount(intent, dt);

                    // Retry-window force-detach: at 0.75s into the dismount, if the
                    // engine still reports HasMount=True, detach the mount directly.
                    if (!intent.Confirmed && intent.StartedAtSec >= DismountForceDetachAfterSec && rider.HasMount)
                    {
                        // Confirmed is set before the attempt, so force-detach is tried at most
                        // once per intent. If it fails, the intent stays pending until the mount
                        // drops or the timeout is reached.
                        intent.Confirmed = true;
                        if (TryForceDetachDismount(intent, "retry-window"))
                        {
                            FinishPendingDismount(intent, "force-completed", riderPaused: true);
                            toDrop.Add(rider);
                            continue;
                        }
                    }

                    if (intent.StartedAtSec >= DismountTimeoutSec)
                    {
                        // On timeout the rider is paused only if the mount has actually gone. A
                        // rider still mounted is released unpaused.
                        FinishPendingDismount(intent, "timeout", riderPaused: !rider.HasMount);
                        toDrop.Add(rider);
                    }
                    else if (doPeriodicDiag)
                    {
                        LogDismountState("pending", intent.RiderHostIndex, rider);
                    }
                }
                foreach (var rider in toDrop)
                {
                    _dismountIntent.Remove(rider);
                }
            }

            if (_mountIntent.Count > 0)
            {
                // Iterates a copy of the values, so TickPendingMount can add or remove intents
                // without breaking the enumeration.
                foreach (var intent in _mountIntent.Values.ToArray())
                {
                    TickPendingMount(intent, dt);
                }
            }

            if (_lastDetachedMountByRider.Count > 0)
            {
                // Distinct ensures a mount recorded for several riders is held or stopped only
                // once per tick. Null and inactive mounts are skipped.
                foreach (Agent mount in _lastDetachedMountByRider.Values.Distinct())
                {
                    if (mount == null || !mount.IsActive())
                    {
                        continue;
                    }
                    // A mount with a recorded hold position is pinned there. Otherwise it is
                    // stopped in place, with its AI paused and its speed clamped.
                    if (_detachedMountHoldPosition.TryGetValue(mount, out Vec3 heldPosition))
                    {
                        HoldDetachedMount(mount, heldPosition);
                    }
                    else
                    {
                        StopAgentForDismount(mount, pauseAi: true, clampSpeed: true);
                    }
                }
            }

            // Gate the per-tick placement / proxy-drift corrections OUT while the native deployment
            // showcase is active, so they don't drag freshly-deployed agents back toward the spawn point.
            bool deploymentModeActive = DeploymentGate.IsDeploymentMode();
            if (deploymentModeActive)
            {
                // During deployment only the formation-membership snapshot and a cache clear run.
                // The early return skips replay, MainAgent restoration and all sending below.
                TickFormationMembershipSnapshot(dt);
                ClearLiveBattlePresentationCachesDuringDeployment("tick");
                return;
            }
            // These replays run before the look and input replay, and agents they target are
            // excluded from both loops below so that two paths never write the same agent.
            TickTaldarixFootLocomotionReplay();
            TickTaldarixMountedLocomotionReplay();

            // Apply the last replicated look angle to host-driven foot agents.
            // Skip the local main: the user's mouse drives their facing.
            Mission mission = Mission.Current;
            // The loop walks every host-indexed agent but touches only active, non-local,
            // non-replay, unmounted agents that have a stored angle.
            if (mission != null && _latestLookAngle.Count > 0)
            {
                Agent localMainForLookReplay = GetLocalMainAgentForHostDrivenSkip(mission);
                foreach (var kv in _agentsByHostIndex)
                {
                    Agent a = kv.Value;
                    if (a == null || !a.IsActive())
                    {
                        continue;
                    }
                    if (localMainForLookReplay != null && a == localMainForLookReplay)
                    {
                        continue;
                    }
                    // For an agent whose controlling player id is 0, the stored angle is deleted
                    // rather than applied.
                    if (_controllingPlayerIdByHostIndex.TryGetValue(kv.Key, out byte controllingPlayerId) &&
                        controllingPlayerId == 0)
                    {
                        _latestLookAngle.Remove(kv.Key);
                        continue;
                    }
                    if (IsTaldarixFootLocomotionTarget(a, _clientOwnedAgents))
                    {
                        continue;
                    }
                    if (IsTaldarixMountedLocomotionTarget(kv.Key, a))
                    {
                        continue;
                    }
                    if (a.HasMount)
                    {
                        continue;
                    }
                    if (_latestLookAngle.TryGetValue(kv.Key, out float angle))
                    {
                        try
                        {
                            // The angle becomes a unit direction. Exceptions are swallowed so that
                            // one failing agent does not stop the loop for the rest.
                            Vec2 v = Vec2.FromRotation(angle);
                            a.SetMovementDirection(ref v);
                        }
                        catch { }
                    }
                }
            }

            // Replicate full movement-input packet per agent every tick.
            // Skip the local main agent — the user is driving them via keyboard
            // and the engine's standard controller-driven movement path. Forcing
            // MovementInputVector here fights the mouse-driven facing.
            Mission _missionForInput = Mission.Current;
            // This pass differs from the look pass. It also skips client-owned agents, does not
            // skip mounted agents, and for controlling player id 0 it leaves the stored input in
            // place instead of removing it.
            if (_missionForInput != null && _latestReplicatedInput.Count > 0)
            {
                Agent localMainForMvmReplay = GetLocalMainAgentForHostDrivenSkip(_missionForInput);
                foreach (var kv in _agentsByHostIndex)
                {
                    Agent a = kv.Value;
                    if (a == null || !a.IsActive())
                    {
                        continue;
                    }
                    if (localMainForMvmReplay != null && a == localMainForMvmReplay)
                    {
                        continue;
                    }
                    if (_clientOwnedAgents.Contains(a))
                    {
                        continue;
                    }
                    if (IsTaldarixFootLocomotionTarget(a, _clientOwnedAgents))
                    {
                        continue;
                    }
                    if (IsTaldarixMountedLocomotionTarget(kv.Key, a))
                    {
                        continue;
                    }
                    if (_controllingPlayerIdByHostIndex.TryGetValue(kv.Key, out byte controllingPlayerId) &&
                        controllingPlayerId == 0)
                    {
                        continue;
                    }
                    if (_latestReplicatedInput.TryGetValue(kv.Key, out ReplicatedInput ci))
                    {
                        try
                        {
                            // The latest replicated flags, input vector and look direction are
                            // written every tick, so they persist until a newer packet replaces
                            // them. Failures are swallowed per agent.
                            a.MovementFlags = ci.ControlFlags;
                            a.MovementInputVector = ci.Direction2D;
                            a.LookDirection = ci.Direction3D;
                        }
                        catch { }
                    }
                }
            }

            if (EnableArcherDiagnostics)
            {
                _archerDiagAccumulator += dt;
                // Archer diagnostics run on their own interval and only when enabled; overshoot is
                // dropped as with the other accumulators.
                if (_archerDiagAccumulator >= ArcherDiagIntervalSec)
                {
                    _archerDiagAccumulator = 0f;
                    DumpArcherDiagnostics();
                }
            }

            Mission mission3 = Mission.Current;
            // Restore MainAgent if the engine cleared it (e.g., TryRecoverMainAgent
            // fabricated a spectator and replaced ours). Keeping MainAgent pinned to
            // our hero is what makes PlayerController continue to drive the rider
            // visually after a mount change, and what lets hotkeys target us.
            if (!_mainAgentDeathReceived && mission3 != null && _ourHeroAgent != null && _ourHeroAgent.IsActive())
            {
                if (mission3.MainAgent != _ourHeroAgent)
                {
                    mission3.MainAgent = _ourHeroAgent;
                    // The controller and player team are corrected only when they differ, so a
                    // rebind changes only what the engine replaced.
                    if (_ourHeroAgent.Controller != AgentControllerType.Player)
                    {
                        _ourHeroAgent.Controller = AgentControllerType.Player;
                    }
                    if (_ourPlayerTeam != null && mission3.PlayerTeam != _ourPlayerTeam)
                    {
                        mission3.PlayerTeam = _ourPlayerTeam;
                    }
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE] Re-bound MainAgent (engine had reset it)");
                }
                // This runs on every tick that passes the guard, not only after a rebind.
                EnsureClientPlayerRoleStable(mission3);
            }

            // Everything below sends to the host. It requires presentation permission, no
            // processed death, no pseudo-death hold, and an active MainAgent.
            if (!CanLocalPeerSendBattlePresentationPackets)
            {
                return;
            }

            // Once we have already processed our own BattleMainAgentDeathPacket,
            // stop sending routine state.
            if (_mainAgentDeathReceived)
            {
                return;
            }
            // Don't send a late state while the pseudo-dead hold is
            // enforcing the death posture.
            if (_localMainPseudoDead)
            {
                return;
            }

            Mission mission4 = Mission.Current;
            if (mission4?.MainAgent == null)
            {
                return;
            }
            Agent agent = mission4.MainAgent;
            if (!agent.IsActive())
            {
                return;
            }

            _diagAccumulator += dt;
            // MainAgent state is logged about once per second of accumulated dt, with overshoot
            // dropped.
            if (_diagAccumulator >= 1.0f)
            {
                _diagAccumulator = 0f;
                // A formation index of -1 in the log means the agent has no formation.
                int formationIdx = agent.Formation != null ? (int)agent.Formation.FormationIndex : -1;
                bool formationAI = agent.Formation?.IsAIControlled ?? false;
                bool formationPlayerOwner = agent.Formation?.PlayerOwner == agent;
                Vec2 mvi = agent.MovementInputVector;
                Vec3 pos = agent.Position;
                Vec3 mountPos = agent.MountAgent?.Position ?? Vec3.Zero;
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE DIAG] MainAgent state controller={agent.Controller} " +
                    $"active={agent.IsActive()} state={agent.State} health={agent.Health:F1}/{agent.HealthLimit:F1} " +
                    $"pos=({pos.x:F1},{pos.y:F1},{pos.z:F1}) mounted={agent.HasMount} " +
                    $"mountPos=({mountPos.x:F1},{mountPos.y:F1},{mountPos.z:F1}) " +
                    $"mvi=({mvi.x:F2},{mvi.y:F2}) flags={(uint)agent.MovementFlags:X} " +
                    $"events={(uint)agent.EventControlFlags:X} " +
                    $"formationIdx={formationIdx} formationAI={formationAI} formationPlayerOwner={formationPlayerOwner} " +
                    $"nativeLast=\"{NativeBreadcrumbs.GetLastBreadcrumb()}\"");
            }

            // Mount-topology replication: reports mount/dismount transitions of the
            // local MainAgent to the host.
            SendClientMountTopologyIfNeeded(agent, dt);
            // Presentation runs its own interval and equipment-change checks, so calling it every
            // tick here does not send a packet every tick.
            SendClientPlayerPresentation(agent, dt);

            // Control packets need a separate permission, so a peer can send presentation state
            // while its input stream stays off.
            if (!CanLocalPeerSendBattleControlPackets)
            {
                return;
            }

            _inputAccumulator += dt;
            // Input is sent at most once per InputSendIntervalSec; ticks in between just
            // accumulate dt.
            if (_inputAccumulator < InputSendIntervalSec)
            {
                return;
            }
            _inputAccumulator = 0f;

            try
            {
                Vec3 look = agent.LookDirection;
                // The bearing is measured from +y toward +x: look (1,0,0) gives π/2 and (0,1,0)
                // gives 0. The elevation is the angle above the horizontal plane: (0,0,1) gives
                // π/2 and any flat direction gives 0.
                float lookBearing = (float)System.Math.Atan2(look.x, look.y);
                float lookElevation = (float)System.Math.Atan2(look.z, (float)System.Math.Sqrt(look.x * look.x + look.y * look.y));
                Vec2 mvi = agent.MovementInputVector;
                Vec3 pos = agent.Position;
                // The sequence is incremented before use, so each serialized input packet carries
                // a new number even when the previous send failed.
                byte[] bytes = PacketSerializer.SerializeSpNativeBattleInput(new BattleInputPacket
                {
                    SequenceNumber = ++_inputSequence,
                    MovementInputX = mvi.x,
                    MovementInputY = mvi.y,
                    LookBearing = lookBearing,
                    LookElevation = lookElevation,
                    MovementFlags = (uint)agent.MovementFlags,
                    EventControlFlags = (uint)agent.EventControlFlags,
                    PositionX = pos.x,
                    PositionY = pos.y,
                    PositionZ = pos.z,
                    BodyFacingAngle = agent.MovementDirectionAsAngle,
                });
                // Input goes out unreliably. A lost or failed packet is not resent; the next
                // interval's packet replaces it.
                CoopSession.Client.SendRawUnreliable(bytes);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE] Input send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the local player's combat state each presentation interval, or immediately when
        /// forceReliable is set. Equipment is sent only when it changed, a heartbeat is due, or
        /// forceReliable is set. forceOrderedReliable only picks the ordered reliable channel and
        /// does not bypass the interval gate. Combat otherwise goes unreliable under the interval
        /// and reliable-unordered under forceReliable; equipment never goes unreliable.
        /// </summary>
        private void SendClientPlayerPresentation(Agent agent, float dt, bool forceReliable = false, bool forceOrderedReliable = false)
        {
            if (!CanLocalPeerSendBattlePresentationPackets)
            {
                return;
            }
            if (agent == null || !agent.IsActive())
            {
                return;
            }

            // Without a resolved host index there is nothing to address the packets to, so both
            // sends are skipped.
            if (!TryResolveLocalBattleControlHostIndex(agent, out ushort localHostIndex))
            {
                return;
            }

            // Both accumulators advance on every accepted call, so the equipment heartbeat keeps
            // counting across interval-gated returns.
            _clientPlayerPresentationAccumulator += dt;
            _clientPlayerEquipmentHeartbeatAccumulator += dt;
            if (!forceReliable && _clientPlayerPresentationAccumulator < PlayerPresentationIntervalSec)
            {
                return;
            }
            _clientPlayerPresentationAccumulator = 0f;

            try
            {
                byte localPlayerId = LocalBattleControlPlayerId;
                BattlePlayerCombatStatePacket playerCombat = PlayerCombatSync.BuildCombatPacket(
                    agent,
                    localPlayerId,
                    ++_clientPlayerCombatSequence);
                // The index from the build is replaced with the host-side index, so the host can
                // match the packet to its own agent.
                playerCombat.AgentIndex = localHostIndex;
                byte[] playerCombatBytes = PacketSerializer.SerializeSpNativeBattlePlayerCombatState(playerCombat);
                if (forceOrderedReliable)
                {
                    CoopSession.Client.SendRaw(playerCombatBytes);
                }
                else if (forceReliable)
                {
                    CoopSession.Client.SendRawReliableUnordered(playerCombatBytes);
                }
                else
                {
                    CoopSession.Client.SendRawUnreliable(playerCombatBytes);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE PLAYER-COMBAT] send failed: " + ex.Message);
            }

            try
            {
                byte localPlayerId = LocalBattleControlPlayerId;
                BattlePlayerEquipmentStatePacket playerEquipment = PlayerCombatSync.BuildEquipmentPacket(
                    agent,
                    localPlayerId,
                    (ushort)(_clientPlayerEquipmentSequence + 1));
                playerEquipment.AgentIndex = localHostIndex;

                // The comparison is against the last snapshot sent, not the last one built.
                // Skipped snapshots therefore never become the comparison baseline.
                bool equipmentRosterChanged = PlayerCombatSync.EquipmentChanged(
                    _lastClientPlayerEquipmentState,
                    playerEquipment.Equipment,
                    _lastClientPlayerEquipmentMain,
                    _lastClientPlayerEquipmentOff,
                    _lastClientPlayerEquipmentUsage,
                    playerEquipment.WieldedMainSlot,
                    playerEquipment.WieldedOffSlot,
                    playerEquipment.WieldedMainUsageIndex);

                // Keep routine state reliable-unordered through the battle, but
                // refresh the full inventory/wield snapshot periodically and on
                // explicit trigger transitions. This avoids carrying the entire
                // equipment payload on every 30Hz update while still healing any
                // missed client snapshot.
                bool equipmentHeartbeatDue = _clientPlayerEquipmentHeartbeatAccumulator >= PlayerEquipmentHeartbeatSec;
                // Equipment is sent only when forced, when the roster or wield changed, or when
                // the heartbeat has elapsed. Any send resets the heartbeat.
                if (!forceReliable && !equipmentRosterChanged && !equipmentHeartbeatDue)
                {
                    return;
                }

                playerEquipment.SequenceNumber = ++_clientPlayerEquipmentSequence;
                _clientPlayerEquipmentHeartbeatAccumulator = 0f;

                // The sent snapshot becomes the baseline for the next EquipmentChanged check.
                _lastClientPlayerEquipmentState = playerEquipment.Equipment;
                _lastClientPlayerEquipmentMain = playerEquipment.WieldedMainSlot;
                _lastClientPlayerEquipmentOff = playerEquipment.WieldedOffSlot;
                _lastClientPlayerEquipmentUsage = playerEquipment.WieldedMainUsageIndex;
                byte[] equipmentBytes = PacketSerializer.SerializeSpNativeBattlePlayerEquipmentState(playerEquipment);
                if (forceOrderedReliable)
                {
                    // When forced ordered, equipment uses the same ordered reliable channel as the
                    // combat packet sent just before it.
                    CoopSession.Client.SendRaw(equipmentBytes);
                }
                else
                {
                    CoopSession.Client.SendRawReliableUnordered(equipmentBytes);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE PLAYER-EQUIP] send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the composition summary at most once per interval, and only when the left-side
        /// total is nonzero and differs from the last logged total. For totals 0, 12, 12, 15 over
        /// four intervals, it logs at 12 and at 15.
        /// </summary>
        private void LogCompositionDiagnostics(float dt)
        {
            _compositionDiagnosticAccumulator += dt;
            if (_compositionDiagnosticAccumulator < CompositionDiagnosticIntervalSec)
            {
                return;
            }
            _compositionDiagnosticAccumulator = 0f;

            SideScoreboard model = AgentSpawnBinder.GetSideScoreboard();
            if (model.LeftTotal == 0 || model.LeftTotal == _compositionDiagnosticLastTotal)
            {
                return;
            }

            _compositionDiagnosticLastTotal = model.LeftTotal;
            DiagnosticLog2.Debug("[CLIENT SPNATIVE COMPOSITION] tick " + AgentSpawnBinder.GetSummary());
            // The native roster list is dumped when the total differs from the last total it was
            // dumped for, and is labelled with that total.
            if (model.LeftTotal != _nativeRosterDiagnosticLastMappedTotal)
            {
                _nativeRosterDiagnosticLastMappedTotal = model.LeftTotal;
                LogNativeMissionRosterList($"composition-mapped-total-{model.LeftTotal}");
            }
        }

        /// <summary>
        /// Test-only evidence reporter. Within the reporting window it sends a scene-active report
        /// every 0.5 s. Once the client's spawn composition matches the expected counts, it also
        /// sends a composition report and companion identity checks every reporting interval.
        /// </summary>
        private void ReportE2ECompositionEvidence(float dt)
        {
            if (!CoopSession.IsTestMode || !TryGetE2ECompositionPrefix(out string prefix, out int expectedHostFriendly, out int expectedHostEnemy, out int expectedClientFriendly, out int expectedClientEnemy))
            {
                return;
            }

            if (CoopSession.Client == null || Mission.Current == null)
            {
                return;
            }

            _e2eCompositionReportElapsed += dt;
            // Once the elapsed time passes the window, the method returns before doing anything
            // else, so all reports from it stop for the rest of the mission.
            if (_e2eCompositionReportElapsed > E2ECompositionReportWindowSec)
            {
                return;
            }

            _e2eSceneReportAccumulator += dt;
            if (_e2eSceneReportAccumulator >= 0.5f)
            {
                _e2eSceneReportAccumulator = 0f;
                // Only the first scene report is logged locally; later ones are sent without a log
                // line.
                if (!_e2eSceneReportLogged)
                {
                    _e2eSceneReportLogged = true;
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE E2E] sending scene report testId=" + prefix + "_ClientSceneActive suite=" + CoopSession.TestSuiteName);
                }
                SendE2EReport(
                    prefix + "_ClientSceneActive",
                    passed: true,
                    observed:
                        "inSpNative=" + (CoopSession.InSpNativeBattle ? "1" : "0") + ";" +
                        "mission=" + (Mission.Current != null ? "1" : "0") + ";" +
                        "missionName=" + Mission.Current?.SceneName,
                    phase: "client-mission",
                    expected: "1");
            }

            // Negative expectations are clamped to zero before summing. Host friendly 3 and client
            // friendly 2 give 1 + 3 + 2 = 6 expected friendly agents; host enemy -1 and client
            // enemy 4 give 1 + 0 + 4 = 5 enemy agents.
            int expectedFriendlyAgents =
                1 +
                Math.Max(0, expectedHostFriendly) +
                Math.Max(0, expectedClientFriendly);
            int expectedEnemyAgents =
                1 +
                Math.Max(0, expectedHostEnemy) +
                Math.Max(0, expectedClientEnemy);
            // These companion expectations use only the host counts: host friendly 3 gives 4, and
            // host enemy 0 gives 1.
            int expectedR0Companions = 1 + Math.Max(0, expectedHostFriendly);
            int expectedR1Companions = 1 + Math.Max(0, expectedHostEnemy);

            // Until the binder reports a match, nothing past this point is reported. detail
            // becomes the observed value of the composition report.
            if (!AgentSpawnBinder.MatchesExpectedFromClient(expectedFriendlyAgents, expectedEnemyAgents, expectedR0Companions, expectedR1Companions, out string detail))
            {
                return;
            }

            // The composition accumulator advances only on ticks where composition matches, so
            // reports begin one interval after the first match.
            _e2eCompositionReportAccumulator += dt;
            if (_e2eCompositionReportAccumulator < E2ECompositionReportIntervalSec)
            {
                return;
            }

            _e2eCompositionReportAccumulator = 0f;

            if (!_e2eCompositionReportLogged)
            {
                _e2eCompositionReportLogged = true;
                DiagnosticLog2.Debug("[CLIENT SPNATIVE E2E] sending composition report testId=" + prefix + "_ClientSpawnComposition suite=" + CoopSession.TestSuiteName + " detail=" + detail);
            }
            SendE2EReport(
                prefix + "_ClientSpawnComposition",
                passed: true,
                observed: detail,
                phase: "client-mission",
                expected: "1");

            // For client-owned companions, ReinforcementAttempts and ReinforcementBound must equal
            // expectedHostEnemy, ReplayAttempts and ReplayBound must be zero, and LastSequence
            // must be at least expectedHostEnemy. The unclamped expectedHostEnemy is used here.
            CompanionIdentitySnapshot clientCompanionSnapshot = BuildClientOwnedCompanionIdentitySnapshot();
            SendE2EReport(
                prefix + "_ClientOwnedCompanionAgentCount",
                clientCompanionSnapshot.ReinforcementAttempts == expectedHostEnemy,
                clientCompanionSnapshot.Note,
                phase: "client-mission",
                expected: expectedHostEnemy.ToString());
            SendE2EReport(
                prefix + "_ClientOwnedCompanionDistinctHeroIds",
                clientCompanionSnapshot.ReinforcementBound == expectedHostEnemy,
                clientCompanionSnapshot.Note,
                phase: "client-mission",
                expected: expectedHostEnemy.ToString());
            SendE2EReport(
                prefix + "_ClientOwnedCompanionNoRawDisplayNames",
                clientCompanionSnapshot.ReplayAttempts == 0,
                clientCompanionSnapshot.Note,
                phase: "client-mission",
                expected: "0");
            SendE2EReport(
                prefix + "_ClientOwnedCompanionNoDuplicateCharacterIds",
                clientCompanionSnapshot.ReplayBound == 0,
                clientCompanionSnapshot.Note,
                phase: "client-mission",
                expected: "0");
            SendE2EReport(
                prefix + "_ClientCompanionCountAfterSpawn",
                clientCompanionSnapshot.LastSequence >= expectedHostEnemy,
                clientCompanionSnapshot.Note,
                phase: "client-mission",
                expected: expectedHostEnemy.ToString());

            // The host-owned snapshot gets the same attempt, bound and replay checks against
            // expectedHostFriendly, but has no LastSequence check.
            CompanionIdentitySnapshot hostCompanionSnapshot = BuildHostOwnedCompanionIdentitySnapshot();
            SendE2EReport(
                prefix + "_HostOwnedCompanionAgentCount",
                hostCompanionSnapshot.ReinforcementAttempts == expectedHostFriendly,
                hostCompanionSnapshot.Note,
                phase: "client-mission",
                expected: expectedHostFriendly.ToString());
            SendE2EReport(
                prefix + "_HostOwnedCompanionDistinctHeroIds",
                hostCompanionSnapshot.ReinforcementBound == expectedHostFriendly,
                hostCompanionSnapshot.Note,
                phase: "client-mission",
                expected: expectedHostFriendly.ToString());
            SendE2EReport(
                prefix + "_HostOwnedCompanionNoRawDisplayNames",
                hostCompanionSnapshot.ReplayAttempts == 0,
                hostCompanionSnapshot.Note,
                phase: "client-mission",
                expected: "0");
            SendE2EReport(
                prefix + "_HostOwnedCompanionNoDuplicateCharacterIds",
                hostCompanionSnapshot.ReplayBound == 0,
                hostCompanionSnapshot.Note,
                phase: "client-mission",
                expected: "0");
        }

        /// <summary>
        /// Sends one siege-deployment scene report per behavior instance. It fires once a native
        /// battle mission has all three siege behaviors and a scene name that does not start with
        /// "battle_terrain", compared case-insensitively.
        /// </summary>
        private void ReportE2ELiveSiegeDeploymentEvidence()
        {
            if (!CoopSession.IsTestMode ||
                _e2eLiveSiegeDeploymentReportLogged ||
                CoopSession.Client == null)
            {
                return;
            }

            if (!TryGetE2ELiveSiegeDeploymentPrefix(out string prefix))
            {
                return;
            }

            Mission mission = Mission.Current;
            bool inSpNative = CoopSession.InSpNativeBattle;
            // A null mission gives an empty scene name, which counts as a non-field scene, but the
            // mission null check below still blocks the report.
            string sceneName = mission?.SceneName ?? string.Empty;
            bool hasSiegeDeployment =
                mission?.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
            bool hasSiegeDeploymentHandler =
                mission?.GetMissionBehavior<TaleWorlds.MountAndBlade.Missions.Handlers.SiegeDeploymentHandler>() != null;
            bool hasSiegeEngines =
                mission?.GetMissionBehavior<MissionSiegeEnginesLogic>() != null;
            bool isFieldScene =
                sceneName.StartsWith("battle_terrain", StringComparison.OrdinalIgnoreCase);

            if (inSpNative &&
                mission != null &&
                hasSiegeDeployment &&
                hasSiegeDeploymentHandler &&
                hasSiegeEngines &&
                !isFieldScene)
            {
                string detail =
                    "inSpNative=" + (inSpNative ? "1" : "0") + ";" +
                    "mission=" + (mission != null ? "1" : "0") + ";" +
                    "scene=" + sceneName + ";" +
                    "fieldScene=" + (isFieldScene ? "1" : "0") + ";" +
                    "siegeDeployment=" + (hasSiegeDeployment ? "1" : "0") + ";" +
                    "siegeDeploymentHandler=" + (hasSiegeDeploymentHandler ? "1" : "0") + ";" +
                    "siegeEngines=" + (hasSiegeEngines ? "1" : "0");

                // The flag is set before sending, so the report is attempted at most once, even if
                // the send fails.
                _e2eLiveSiegeDeploymentReportLogged = true;
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE E2E] sending live siege deployment report testId=" +
                    prefix +
                    "_ClientSiegeDeploymentSceneActive suite=" +
                    CoopSession.TestSuiteName + " detail=" + detail);

                SendE2EReport(
                    prefix + "_ClientSiegeDeploymentSceneActive",
                    passed: true,
                    observed: detail,
                    phase: "client-mission",
                    expected: "1");
            }
        }

        /// <summary>
        /// Sends one keep-scene report per behavior instance. It requires a native battle mission
        /// with neither siege deployment behavior and a non-field scene, plus either a lords-hall
        /// fight controller or a keep-like scene name. Siege engines are reported but not required.
        /// </summary>
        private void ReportE2ELiveSiegeKeepEvidence()
        {
            if (!CoopSession.IsTestMode ||
                _e2eLiveSiegeKeepReportLogged ||
                CoopSession.Client == null)
            {
                return;
            }

            if (!TryGetE2ELiveSiegeDeploymentPrefix(out string prefix))
            {
                return;
            }

            Mission mission = Mission.Current;
            bool inSpNative = CoopSession.InSpNativeBattle;
            string sceneName = mission?.SceneName ?? string.Empty;
            bool hasSiegeDeployment =
                mission?.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
            bool hasSiegeDeploymentHandler =
                mission?.GetMissionBehavior<TaleWorlds.MountAndBlade.Missions.Handlers.SiegeDeploymentHandler>() != null;
            bool hasSiegeEngines =
                mission?.GetMissionBehavior<MissionSiegeEnginesLogic>() != null;
            bool hasLordsHallFight =
                mission?.GetMissionBehavior<
                    TaleWorlds.MountAndBlade.Source.Missions.Handlers.LordsHallFightMissionController>() != null;
            bool isFieldScene =
                sceneName.StartsWith("battle_terrain", StringComparison.OrdinalIgnoreCase);
            // The substring checks are case-insensitive, so a scene name containing "Hall" or
            // "KEEP" also matches. Any name containing "lord" matches, even one unrelated to a
            // keep.
            bool looksLikeKeepScene =
                sceneName.IndexOf("lord", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sceneName.IndexOf("hall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sceneName.IndexOf("keep", StringComparison.OrdinalIgnoreCase) >= 0;

            if (inSpNative &&
                mission != null &&
                !hasSiegeDeployment &&
                !hasSiegeDeploymentHandler &&
                !isFieldScene &&
                (hasLordsHallFight || looksLikeKeepScene))
            {
                string detail =
                    "inSpNative=" + (inSpNative ? "1" : "0") + ";" +
                    "mission=" + (mission != null ? "1" : "0") + ";" +
                    "scene=" + sceneName + ";" +
                    "fieldScene=" + (isFieldScene ? "1" : "0") + ";" +
                    "siegeDeployment=" + (hasSiegeDeployment ? "1" : "0") + ";" +
                    "siegeDeploymentHandler=" + (hasSiegeDeploymentHandler ? "1" : "0") + ";" +
                    "siegeEngines=" + (hasSiegeEngines ? "1" : "0") + ";" +
                    "lordsHallController=" + (hasLordsHallFight ? "1" : "0");

                // As with the deployment report, the flag is set before sending, so this report is
                // attempted only once.
                _e2eLiveSiegeKeepReportLogged = true;
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE E2E] sending live siege keep report testId=" +
                    prefix +
                    "_ClientKeepSceneActive suite=" +
                    CoopSession.TestSuiteName + " detail=" + detail);

                SendE2EReport(
                    prefix + "_ClientKeepSceneActive",
                    passed: true,
                    observed: detail,
                    phase: "client-mission",
                    expected: "1");
            }
        }
    }
}
