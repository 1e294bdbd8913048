/*
 * Runs the client-side local mount and dismount transitions for the battle session, defers
 * weapon-wield visual updates while a missile delay window is open, and reports the local main
 * agent's mount topology to the host. Dismount and mount intents are advanced once per tick by
 * their Tick methods: each tick first lets the native Mount call act, then falls back to a
 * reflected SetMountAgent call through the TryForce methods, and always ends in the matching
 * Finish method. Those steps share the detached-mount dictionaries, so the force and finish paths
 * must clear or fill them in step. Wield refreshes deferred by ApplyWieldVisualRefresh sit in a
 * per-host-index queue until TickPendingMissileWieldVisualRefreshes finds the delay has passed.
 * Topology packets go out reliably on a change and otherwise unreliably at a fixed interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using BannerlordTogether.Network;
using Diagnostics;
using TestCommands;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle {
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior {
        /// <summary>
        /// Writes one debug line with the rider's state and, when a mount is given, its activity,
        /// pause flag, rider index (-1 when riderless), speed and channel-0 action.
        /// EventControlFlags is printed as hex so the individual flag bits can be read directly.
        /// </summary>
        private static void LogMountState(
            string stage,
            ushort hostIdx,
            Agent agent,
            Agent mount) {
            var mountDescription = "mount=null";
            if (mount != null) {
                var velocity = mount.MovementVelocity;
                mountDescription =
                    $"mountActive={mount.IsActive()} mountPaused={mount.IsPaused} " +
                    $"mountRiderIdx={mount.RiderAgent?.Index ?? -1} " +
                    $"mountSpeed={velocity.Length:F2} " +
                    $"mountAction0={mount.GetCurrentActionType(0)}";
            }
            var agentAction = agent.GetCurrentActionType(0).ToString();
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE MOUNT] {stage} hostIdx={hostIdx} localIdx={agent.Index} " +
                $"char={agent.Character?.StringId ?? "?"} active={agent.IsActive()} " +
                $"hasMount={agent.HasMount} riderPaused={agent.IsPaused} " +
                $"riderAction0={agentAction} " +
                $"events={(uint)agent.EventControlFlags:X} {mountDescription}");
        }

        /// <summary>
        /// Advances one dismount intent by a single tick. Both timers grow by dt on every call, so
        /// they hold elapsed time, not timestamps. The rider is stopped with its AI left running
        /// and the mount is stopped with its AI paused. While the rider still reports a mount, the
        /// native Mount call on that same mount is repeated once every DismountRetryIntervalSec,
        /// and Attempts counts these retries.
        /// </summary>
        private void TickPendingDismount(DismountIntent pending, float dt) {
            var rider = pending.Rider;
            pending.StartedAtSec += dt;
            pending.LastDriftSec += dt;

            // Prefers the mount the rider currently has and falls back to the stored one, then
            // writes the result back so later steps work on the same agent.
            var mount = rider.MountAgent ?? pending.Mount;
            pending.Mount = mount;
            StopAgentForDismount(rider, pauseAi: false);
            if (mount != null && mount.IsActive()) {
                StopAgentForDismount(mount, pauseAi: true);
            }

            // LastDriftSec is reset only when a retry fires, so retries are spaced by the interval
            // and not fired every tick.
            if (mount != null && rider.HasMount && pending.LastDriftSec >= DismountRetryIntervalSec) {
                pending.LastDriftSec = 0f;
                pending.Attempts++;
                rider.Mount(mount);
                LogDismountState($"retry-{pending.Attempts}", pending.RiderHostIndex, rider);
            }
        }

        /// <summary>
        /// Detaches the rider by invoking the reflected SetMountAgent with null, skipping the
        /// native dismount animation. Returns false at once when the reflected method is missing.
        /// Any other failure is logged, and the result is then read from rider.HasMount, so a
        /// partial success still counts.
        /// </summary>
        private bool TryForceDetachDismount(DismountIntent pending, string reason) {
            var rider = pending.Rider;
            var mount = rider.MountAgent ?? pending.Mount;
            pending.Mount = mount;
            LogDismountState($"{reason}-force-before", pending.RiderHostIndex, rider);
            try {
                if (SetMountAgentMethod == null) {
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE DISMOUNT] force detach unavailable hostIdx={pending.RiderHostIndex}: " +
                        "SetMountAgent reflection missing");
                    return false;
                }

                // Both agents are stopped before the detach, the same way as in
                // TickPendingDismount, so the pair is at rest when the link is cut.
                StopAgentForDismount(rider, pauseAi: false);
                if (mount != null && mount.IsActive()) {
                    StopAgentForDismount(mount, pauseAi: true);
                }
                NativeBreadcrumbs.LogCall(
                    "client",
                    "DismountForce.SetMountAgent(null)",
                    rider,
                    pending.RiderHostIndex,
                    force: true);
                SetMountAgentMethod.Invoke(rider, new object[] { null });
                // The follow-up runs only when the detach took effect. Clearing the Dismount bit
                // drops any dismount request still set from the native retries, now that the rider
                // is already off.
                if (!rider.HasMount) {
                    rider.EventControlFlags &= ~Agent.EventControlFlag.Dismount;
                    // Only a released intent puts the rider back at the stored hold position and
                    // turns it. HoldUntilSec is passed to Vec2.FromRotation, so it acts as the
                    // facing angle here.
                    if (pending.Released) {
                        NativeBreadcrumbs.LogCall(
                            "client",
                            "DismountForce.TeleportToLastHostPosition",
                            rider,
                            pending.RiderHostIndex,
                            $"pos=({pending.HoldPosition.x:F1},{pending.HoldPosition.y:F1},{pending.HoldPosition.z:F1})", force: true);
                        rider.TeleportToPosition(pending.HoldPosition);
                        NativeBreadcrumbs.LogCall(
                            "client",
                            "DismountForce.SetMovementDirection",
                            rider,
                            pending.RiderHostIndex,
                            $"look={pending.HoldUntilSec:F3}");
                        rider.SetMovementDirection(
                            new Vec2(Vec2.FromRotation(pending.HoldUntilSec)));
                    }
                }
            } catch (Exception ex) {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE DISMOUNT] force detach failed hostIdx={pending.RiderHostIndex}: {ex.Message}");
            }
            LogDismountState($"{reason}-force-after", pending.RiderHostIndex, rider);
            return !rider.HasMount;
        }

        /// <summary>
        /// Ends a dismount intent whether or not it succeeded. The rider and the mount are restored
        /// in separate try blocks, so a failure on the rider still lets the mount be handled.
        /// </summary>
        private void FinishPendingDismount(
            DismountIntent pending,
            string stage,
            bool riderPaused) {
            var rider = pending.Rider;
            try {
                RestoreAgentAfterDismountIntent(rider, pausedForHide: riderPaused);
            } catch (Exception ex) {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE DISMOUNT] restore rider failed hostIdx={pending.RiderHostIndex}: {ex.Message}");
            }

            var mount = pending.Mount;
            if (mount != null && mount.IsActive()) {
                try {
                    // If the rider is still mounted, the mount is simply restored with
                    // pausedForHide set. If the rider got off, the mount is recorded as this
                    // rider's last detached mount and pinned at its current position through
                    // HoldDetachedMount.
                    if (rider.HasMount) {
                        RestoreAgentAfterDismountIntent(mount, pausedForHide: true);
                    } else {
                        _lastDetachedMountByRider[rider] = mount;
                        _detachedMountHoldPosition[mount] = mount.Position;
                        HoldDetachedMount(mount, mount.Position);
                    }
                } catch (Exception ex) {
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE DISMOUNT] restore mount failed hostIdx={pending.RiderHostIndex}: {ex.Message}");
                }
            }

            LogDismountState(stage, pending.RiderHostIndex, rider);
        }

        /// <summary>
        /// Advances one mount intent by a single tick. ExpiresAtSec accumulates dt, so it measures
        /// total time since the intent began. ElapsedSec is a poll timer that is reset every 0.1 s.
        /// If either agent is no longer active, the intent is dropped without calling
        /// FinishPendingMount.
        /// </summary>
        private void TickPendingMount(MountIntent pending, float dt) {
            var rider = pending.Rider;
            var mount = pending.Mount;
            pending.ExpiresAtSec += dt;
            pending.ElapsedSec += dt;
            if (!rider.IsActive() || !mount.IsActive()) {
                _mountIntent.Remove(rider);
                return;
            }
            // Checked before any attempt, so an intent the native code already completed is closed
            // without teleporting anyone.
            if (rider.HasMount) {
                FinishPendingMount(pending, "native-completed", forceRecovery: false);
                _mountIntent.Remove(rider);
                return;
            }

            // The full setup runs only on the first tick: release the mount, unpause the rider,
            // teleport it to the anchor, face it, clear channel 0, then call the native Mount.
            // Later ticks only poll and log.
            if (pending.Attempts == 0) {
                pending.Attempts = 1;
                ReleaseMountForRemount(mount);
                // RequestedAtSec is used below as the rotation angle handed to Vec2.FromRotation.
                RestoreAgentAfterDismountIntent(rider, pausedForHide: false);
                NativeBreadcrumbs.LogCall(
                    "client",
                    "MountAttempt.TeleportRiderToAnchor",
                    rider,
                    pending.RiderHostIndex,
                    $"pos=({pending.TargetPosition.x:F1},{pending.TargetPosition.y:F1},{pending.TargetPosition.z:F1})", force: true);
                rider.TeleportToPosition(pending.TargetPosition);
                NativeBreadcrumbs.LogCall(
                    "client",
                    "MountAttempt.SetMovementDirection",
                    rider,
                    pending.RiderHostIndex,
                    $"look={pending.RequestedAtSec:F3}");
                rider.SetMovementDirection(new Vec2(Vec2.FromRotation(pending.RequestedAtSec)));
                // Channel 0 is reset to act_none only when another action is playing, so an idle
                // rider gets no redundant action call.
                if (rider.GetCurrentAction(0) != ActionIndexCache.act_none) {
                    NativeBreadcrumbs.LogCall(
                        "client",
                        "MountAttempt.SetActionChannel(act_none)",
                        rider,
                        pending.RiderHostIndex,
                        "",
                        force: true);
                    rider.SetActionChannel(
                        0,
                        ActionIndexCache.act_none,
                        true,
                        default(AnimFlags),
                        0f,
                        1f,
                        -0.2f,
                        0.4f,
                        0f,
                        false,
                        -0.2f,
                        0,
                        true);
                }
                NativeBreadcrumbs.LogCall(
                    "client",
                    "MountAttempt.Mount",
                    rider,
                    pending.RiderHostIndex,
                    $"mountLocalIdx={mount.Index}", force: true);
                rider.Mount(mount);
                LogMountState("attempt-1", pending.RiderHostIndex, rider, mount);
            } else if (pending.ElapsedSec >= 0.1f) {
                pending.ElapsedSec = 0f;
                LogMountState($"poll-{pending.ExpiresAtSec:F1}s", pending.RiderHostIndex, rider, mount);
            }

            // Checked again because the first-attempt Mount call may attach the rider within the
            // same tick.
            if (rider.HasMount) {
                FinishPendingMount(pending, "native-completed", forceRecovery: false);
                _mountIntent.Remove(rider);
                return;
            }

            // Allow native completion first in the first 1.25s, then force the
            // local agent pair into the mounted state after that retry window.
            if (!pending.Accepted && pending.ExpiresAtSec >= MountForceAttachAfterSec) {
                pending.Accepted = true;
                if (TryForceAttachMount(pending, "retry-window")) {
                    FinishPendingMount(pending, "force-completed", forceRecovery: true);
                    _mountIntent.Remove(rider);
                    return;
                }
            } else if (pending.ExpiresAtSec >= MountTimeoutSec) {
                FinishPendingMount(pending, "timeout", forceRecovery: false);
                _mountIntent.Remove(rider);
            }
        }

        /// <summary>
        /// Attaches the rider by reflection when the native Mount has not finished. The mount is
        /// removed from the detached-hold map, teleported to its anchor and unpaused together with
        /// the rider, and then linked to the rider through SetMountAgent. The rider is placed and
        /// turned only when the link held. Exceptions are logged, and the result is rider.HasMount.
        /// </summary>
        private bool TryForceAttachMount(MountIntent pending, string reason) {
            var rider = pending.Rider;
            var mount = pending.Mount;
            LogMountState($"{reason}-force-before", pending.RiderHostIndex, rider, mount);
            try {
                if (SetMountAgentMethod == null) {
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE MOUNT] force attach unavailable hostIdx={pending.RiderHostIndex}: " +
                        "SetMountAgent reflection missing");
                    return false;
                }
                // Removed first so the mount is no longer listed with a hold position once it is
                // about to carry a rider again.
                _detachedMountHoldPosition.Remove(mount);
                NativeBreadcrumbs.LogCall(
                    "client",
                    "MountForce.TeleportMountToAnchor",
                    mount,
                    pending.RiderHostIndex,
                    $"pos=({pending.MountPosition.x:F1},{pending.MountPosition.y:F1},{pending.MountPosition.z:F1})", force: true);
                mount.TeleportToPosition(pending.MountPosition);
                RestoreAgentAfterDismountIntent(mount, pausedForHide: false);
                RestoreAgentAfterDismountIntent(rider, pausedForHide: false);
                NativeBreadcrumbs.LogCall(
                    "client",
                    "MountForce.SetMountAgent(mount)",
                    rider,
                    pending.RiderHostIndex,
                    $"mountLocalIdx={mount.Index}", force: true);
                SetMountAgentMethod.Invoke(rider, new object[] { mount });
                if (rider.HasMount) {
                    NativeBreadcrumbs.LogCall(
                        "client",
                        "MountForce.TeleportRiderToAnchor",
                        rider,
                        pending.RiderHostIndex,
                        $"pos=({pending.TargetPosition.x:F1},{pending.TargetPosition.y:F1},{pending.TargetPosition.z:F1})", force: true);
                    rider.TeleportToPosition(pending.TargetPosition);
                    NativeBreadcrumbs.LogCall(
                        "client",
                        "MountForce.SetMovementDirection",
                        rider,
                        pending.RiderHostIndex,
                        $"look={pending.RequestedAtSec:F3}");
                    rider.SetMovementDirection(new Vec2(Vec2.FromRotation(pending.RequestedAtSec)));
                }
            } catch (Exception ex) {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE MOUNT] force attach failed hostIdx={pending.RiderHostIndex}: {ex.Message}");
            }
            LogMountState($"{reason}-force-after", pending.RiderHostIndex, rider, mount);
            return rider.HasMount;
        }

        /// <summary>
        /// Closes a mount intent in every outcome: native completion, force completion or timeout.
        /// The detached-mount bookkeeping is cleared and both agents are unpaused in all cases. The
        /// puppet controller and the force-remount marker are only touched when the rider really
        /// ended up mounted.
        /// </summary>
        private void FinishPendingMount(
            MountIntent pending,
            string stage,
            bool forceRecovery) {
            var rider = pending.Rider;
            var mount = pending.Mount;
            try {
                _lastDetachedMountByRider.Remove(rider);
                _detachedMountHoldPosition.Remove(mount);
                RestoreAgentAfterDismountIntent(mount, pausedForHide: false);
                RestoreAgentAfterDismountIntent(rider, pausedForHide: false);
                if (rider.HasMount) {
                    EnsureMountedPuppetController(rider);
                    // A forced recovery leaves a ForceRemountMarker for the rider, and a native
                    // completion removes any old marker, so the map only reflects the most recent
                    // mount.
                    if (forceRecovery) {
                        _forceRemountedRiders[rider] = new ForceRemountMarker();
                    } else {
                        _forceRemountedRiders.Remove(rider);
                    }
                }
            } catch (Exception ex) {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE MOUNT] finish failed hostIdx={pending.RiderHostIndex}: {ex.Message}");
            }
            LogMountState(stage, pending.RiderHostIndex, rider, mount);
        }

        /// <summary>
        /// Applies deferred wield-visual refreshes once their host index's missile delay has
        /// passed, then clears delay entries that are both expired and unused. Both dictionaries
        /// are copied with ToArray so entries can be removed inside the loops. When both are empty
        /// the method returns at once.
        /// </summary>
        private void TickPendingMissileWieldVisualRefreshes(float missionNow) {
            if (_pendingWieldVisualRefreshByHostIndex.Count == 0 &&
                _missileWieldVisualDelayUntilByHostIndex.Count == 0) {
                return;
            }

            if (_pendingWieldVisualRefreshByHostIndex.Count > 0) {
                foreach (var kvp in _pendingWieldVisualRefreshByHostIndex.ToArray()) {
                    var hostIndex = kvp.Key;
                    var pending = kvp.Value;
                    // Pending refreshes for a missing or inactive agent are discarded, not kept,
                    // so a stale agent is never touched.
                    if (pending.Agent == null || !pending.Agent.IsActive()) {
                        DiagnosticLog2.Debug(
                            $"[CLIENT SPNATIVE WIELD-VIS-DEFER] drop inactive hostIdx={hostIndex}");
                        _pendingWieldVisualRefreshByHostIndex.Remove(hostIndex);
                        continue;
                    }
                    // A host index with no delay entry, or one whose delay has passed, falls
                    // through and is applied.
                    if (_missileWieldVisualDelayUntilByHostIndex.TryGetValue(hostIndex, out var until) &&
                        missionNow < until) {
                        continue;
                    }

                    _pendingWieldVisualRefreshByHostIndex.Remove(hostIndex);
                    DiagnosticLog2.Normal(
                        $"[CLIENT SPNATIVE WIELD-VIS-DEFER] applying hostIdx={hostIndex} " +
                        $"age={missionNow - pending.DueSec:F3}s primary={pending.MainHandIndex} " +
                        $"offhand={pending.OffHandIndex} deferrals={pending.Attempts}");
                    // allowMissileDelay is false so the deferred refresh is applied now and cannot
                    // queue itself again.
                    ApplyWieldVisualRefresh(
                        pending.Agent,
                        pending.HostIndex,
                        pending.MainHandIndex,
                        pending.OffHandIndex,
                        "deferred-missile-window",
                        allowMissileDelay: false);
                }
            }

            if (_missileWieldVisualDelayUntilByHostIndex.Count > 0) {
                foreach (var kvp in _missileWieldVisualDelayUntilByHostIndex.ToArray()) {
                    // A delay is kept while it is still running or while a refresh for that index
                    // waits. Since the first loop has already removed the refreshes it applied,
                    // their delays are cleared in this same tick.
                    if (missionNow < kvp.Value || _pendingWieldVisualRefreshByHostIndex.ContainsKey(kvp.Key)) {
                        continue;
                    }
                    _missileWieldVisualDelayUntilByHostIndex.Remove(kvp.Key);
                }
            }
        }

        /// <summary>
        /// Pushes the wielded main-hand and off-hand indices into the agent's visuals and asks for
        /// a lazy renderer update. Returns true only when both calls complete. It returns false
        /// when the session flag turns it off, when the call is deferred, when there are no
        /// visuals, or when an exception is thrown.
        /// </summary>
        private bool ApplyWieldVisualRefresh(
            Agent agent,
            ushort hostIndex,
            int primaryWielded,
            int offhandWielded,
            string source,
            bool allowMissileDelay = true,
            bool debugLog = false) {
            if (CoopSession.DisableSpNativeWieldVisualRefresh) {
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE DEBUG-GATE] wield-visual-refresh suppressed hostIdx={hostIndex} " +
                    $"source={source} primary={primaryWielded} offhand={offhandWielded}");
                return false;
            }

            // Uses 0 as the time when there is no current mission, so a stored delay end above 0
            // still defers the call.
            var missionNow = Mission.Current?.CurrentTime ?? 0f;
            if (allowMissileDelay &&
                _missileWieldVisualDelayUntilByHostIndex.TryGetValue(hostIndex, out var delayUntil) &&
                missionNow < delayUntil) {
                // Deferred calls are merged per host index: the first one creates the entry, and
                // later ones overwrite the hand indices and count one more deferral, so only the
                // latest wield state gets applied.
                if (!_pendingWieldVisualRefreshByHostIndex.TryGetValue(hostIndex, out var pending)) {
                    pending = new PendingWieldRefresh(
                        hostIndex,
                        agent,
                        primaryWielded,
                        offhandWielded,
                        missionNow);
                    _pendingWieldVisualRefreshByHostIndex[hostIndex] = pending;
                } else {
                    pending.MainHandIndex = primaryWielded;
                    pending.OffHandIndex = offhandWielded;
                    pending.Attempts++;
                }
                DiagnosticLog2.Normal(
                    $"[CLIENT SPNATIVE WIELD-VIS-DEFER] hostIdx={hostIndex} source={source} " +
                    $"remaining={delayUntil - missionNow:F3}s primary={primaryWielded} " +
                    $"offhand={offhandWielded} deferrals={pending.Attempts}");
                return false;
            }

            try {
                var visuals = agent.AgentVisuals;
                if (visuals == null) {
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE WIELD-VIS] hostIdx={hostIndex} source={source} " +
                        $"visuals=NULL — bone-swap impossible from managed");
                    return false;
                }
                // Each native visuals call is wrapped with call, before and after breadcrumbs, so
                // a crash inside the call leaves its last before entry without a matching after
                // entry.
                NativeBreadcrumbs.LogCall(
                    "client",
                    "Wield.Visuals.SetWieldedWeaponIndices",
                    agent,
                    hostIndex,
                    $"primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                NativeBreadcrumbs.LogBefore(
                    "client",
                    "Wield.Visuals.SetWieldedWeaponIndices",
                    agent,
                    hostIndex,
                    $"primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                visuals.SetWieldedWeaponIndices(primaryWielded, offhandWielded);
                NativeBreadcrumbs.LogAfter(
                    "client",
                    "Wield.Visuals.SetWieldedWeaponIndices",
                    agent,
                    hostIndex,
                    $"result=ok primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                NativeBreadcrumbs.LogCall(
                    "client",
                    "Wield.Visuals.LazyUpdateAgentRendererData",
                    agent,
                    hostIndex,
                    $"primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                NativeBreadcrumbs.LogBefore(
                    "client",
                    "Wield.Visuals.LazyUpdateAgentRendererData",
                    agent,
                    hostIndex,
                    $"primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                visuals.LazyUpdateAgentRendererData();
                NativeBreadcrumbs.LogAfter(
                    "client",
                    "Wield.Visuals.LazyUpdateAgentRendererData",
                    agent,
                    hostIndex,
                    $"result=ok primary={primaryWielded} offhand={offhandWielded} source={source}", force: true);
                if (CoopSession.EnableSpNativeWieldVisualSuccessLogging) {
                    DiagnosticLog2.Debug(
                        $"[CLIENT SPNATIVE WIELD-VIS] hostIdx={hostIndex} source={source} " +
                        $"SetWieldedWeaponIndices(primary={primaryWielded}, offhand={offhandWielded}) " +
                        $"+ LazyUpdateRendererData visuals=OK");
                }
                return true;
            } catch (Exception ex) {
                NativeBreadcrumbs.LogAfter(
                    "client",
                    "Wield.Visuals.Refresh",
                    agent,
                    hostIndex,
                    "result=exception type=" + ex.GetType().Name + " source=" + source, force: true);
                DiagnosticLog2.Debug(
                    $"[CLIENT SPNATIVE WIELD-VIS] hostIdx={hostIndex} source={source} " +
                    $"SetWieldedWeaponIndices failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends the local main agent's mount state to the host. A change in mounted state or mount
        /// index is sent at once over reliable unordered delivery. When nothing changed, the same
        /// entry is resent unreliably once the accumulator reaches
        /// ClientMountTopologySendIntervalSec. It returns early when sending is not allowed, when
        /// there is no agent, or when no host index resolves for it.
        /// </summary>
        private void SendClientMountTopologyIfNeeded(Agent localMain, float dt) {
            if (!CanLocalPeerSendBattleMountTopologyPackets) {
                return;
            }
            if (localMain == null) {
                return;
            }
            if (!TryResolveLocalBattleControlHostIndex(localMain, out var agentHostIndex)) {
                return;
            }

            var hasMount = localMain.HasMount &&
                           localMain.MountAgent != null &&
                           localMain.MountAgent.IsActive();
            // The local index is clamped into 0..65534, e.g. -1 becomes 0 and 70000 becomes 65534,
            // so it fits a ushort below its maximum.
            var mountIndex = hasMount
                ? (ushort)Math.Min(65534, Math.Max(0, localMain.MountAgent.Index))
                : BattleAgentMountTopologyEntry.NoMountAgentIndex;
            var changed = hasMount != _lastClientMountTopologyHasMount ||
                          mountIndex != _lastClientMountTopologyMountIndex;

            // Time is added even when the method returns below, so a heartbeat becomes due as soon
            // as the interval has passed.
            _clientMountTopologyAccumulator += dt;
            if (!changed && _clientMountTopologyAccumulator < ClientMountTopologySendIntervalSec) {
                return;
            }

            // The timer and the last sent values are updated before the send, so the next tick
            // compares against this state.
            _clientMountTopologyAccumulator = 0f;
            _lastClientMountTopologyHasMount = hasMount;
            _lastClientMountTopologyMountIndex = mountIndex;

            try {
                // The sequence number is incremented in an unchecked context, so it wraps around
                // on overflow and never throws.
                var packet = new BattleAgentMountTopologyPacket {
                    SequenceNumber = unchecked(++_clientMountTopologySequence),
                    Entries = new[] {
                        BuildMountTopologyEntry(localMain, agentHostIndex)
                    }
                };
                var raw = PacketSerializer.SerializeSpNativeBattleAgentMountTopology(packet);
                if (changed) {
                    CoopSession.Client.SendRawReliableUnordered(raw);
                } else {
                    CoopSession.Client.SendRawUnreliable(raw);
                }
            } catch (Exception ex) {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE MOUNT-TOPO] send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the topology entry for one agent, keyed by its host index, not its local index.
        /// Without an active mount the entry carries NoMountAgentIndex and copies the agent's own
        /// position into the mount coordinates, so those fields are always set. The mount index is
        /// clamped the same way as in SendClientMountTopologyIfNeeded.
        /// </summary>
        private static BattleAgentMountTopologyEntry BuildMountTopologyEntry(
            Agent agent,
            ushort agentHostIndex) {
            var agentPosition = agent.Position;
            var mount = agent.HasMount ? agent.MountAgent : null;
            var hasMount = mount != null && mount.IsActive();
            var mountPosition = hasMount ? mount.Position : agentPosition;
            return new BattleAgentMountTopologyEntry {
                AgentIndex = agentHostIndex,
                HasMount = hasMount,
                MountAgentIndex = hasMount
                    ? (ushort)Math.Min(65534, Math.Max(0, mount.Index))
                    : BattleAgentMountTopologyEntry.NoMountAgentIndex,
                AgentX = agentPosition.x,
                AgentY = agentPosition.y,
                AgentZ = agentPosition.z,
                LookAngle = agent.MovementDirectionAsAngle,
                MountX = mountPosition.x,
                MountY = mountPosition.y,
                MountZ = mountPosition.z
            };
        }
    }
}
