/*
 * Mirrors siege ladder state from the host onto the matching ladders of clients during SP-native
 * battles. On the host, the first active mission tick sends a snapshot of every ladder and a full
 * re-broadcast follows every half second. BroadcastStateEdge sends a single ladder when it is told
 * of a change, and ReplayCurrentBaselineToSpectatorPeer sends every ladder to one spectator peer.
 * On clients, HandlePacket drops packets from another battle and either applies them or parks them
 * in a static queue until an active instance drains it. Applying writes the ladder state, private
 * animation fields, entity frame and skeleton pose through reflection while _applyingRemote is
 * set, so BroadcastStateEdge stays silent during the writes. The static _instance links the static
 * entry points to the live behavior, and one sequence counter orders all of the host's ladder
 * packets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using Diagnostics;
using Spectating;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Host-authoritative siege ladder sync for SP-native battles.
    ///
    /// Ladders are regular Mission objects created by the native map setup. Do not inject or destroy
    /// ladder objects; only mirror native ladder state onto the client's matching Mission object.
    /// </summary>
    public sealed partial class SpNativeSiegeLadderSyncBehavior : MissionLogic
    {
        /// <summary>
        /// A full re-broadcast of every ladder fires each time this much tick time has accumulated,
        /// so clients are refreshed even when no edge is sent.
        /// </summary>
        private const float HeartbeatIntervalSec = 0.5f;
        /// <summary>
        /// The live behavior is set in OnBehaviorInitialize. It is cleared on removal or mission
        /// end only if it still refers to this object, so a newer instance is never cleared by an
        /// older one.
        /// </summary>
        private static SpNativeSiegeLadderSyncBehavior _instance;
        /// <summary>
        /// True only while ApplyPacket writes to a local ladder. It is static because the static
        /// BroadcastStateEdge checks it to avoid re-sending state that came from the network.
        /// </summary>
        private static bool _applyingRemote;

        /// <summary>
        /// Reflection handles to private SiegeLadder members. Any of them is null if the member is
        /// not found; most uses go through ?. so that part of an apply or read is skipped, while
        /// StateField is checked explicitly.
        /// </summary>
        private static readonly FieldInfo AnimationStateField =
            typeof(SiegeLadder).GetField("_animationState", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FallAngularSpeedField =
            typeof(SiegeLadder).GetField("_fallAngularSpeed", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo StateField =
            typeof(SiegeLadder).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo LadderObjectField =
            typeof(SiegeLadder).GetField("_ladderObject", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo LadderSkeletonField =
            typeof(SiegeLadder).GetField("_ladderSkeleton", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo CalculateNavigationAndPhysicsMethod =
            typeof(SiegeLadder).GetMethod("CalculateNavigationAndPhysics", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Static so that packets arriving before any instance exists are kept. Entries are applied
        /// by DrainPendingPackets; on the host, draining just empties the queue, because
        /// ApplyPacket ignores packets there.
        /// </summary>
        private static readonly Queue<BattleSiegeLadderStatePacket> PendingPackets = new Queue<BattleSiegeLadderStatePacket>();
        /// <summary>
        /// Used only to suppress repeated "edge" sends of an unchanged state. Initial and heartbeat
        /// sends always go out but still record the state.
        /// </summary>
        private readonly Dictionary<int, SiegeLadder.LadderState> _lastBroadcastStateById = new Dictionary<int, SiegeLadder.LadderState>();
        /// <summary>
        /// Client-side highest accepted sequence per ladder id, compared with IsNewerSequence to
        /// drop old or duplicate packets.
        /// </summary>
        private readonly Dictionary<int, ushort> _lastAppliedSequenceById = new Dictionary<int, ushort>();

        private float _heartbeatAccumulator;
        /// <summary>
        /// One counter shared by all ladders and by both broadcast and per-peer sends. It wraps
        /// from 65535 to 0.
        /// </summary>
        private ushort _sequence;
        private bool _initialSnapshotSent;
        private bool _loggedLadderList;

        public static bool IsApplyingRemote => _applyingRemote;

        /// <summary>
        /// Resets all per-mission state, then applies any packets buffered while no instance
        /// existed, if the mission is already active.
        /// </summary>
        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();
            _instance = this;
            _heartbeatAccumulator = 0f;
            _sequence = 0;
            _initialSnapshotSent = false;
            _loggedLadderList = false;
            _lastBroadcastStateById.Clear();
            _lastAppliedSequenceById.Clear();
            LogLaddersOnce("init");
            DrainPendingPackets();
        }

        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            if (!IsActiveForThisMission()) return;

            LogLaddersOnce("tick");
            // Buffered packets are drained before the host-only part so that clients apply queued
            // state on their first active tick.
            DrainPendingPackets();

            // Clients stop here; only the host sends.
            if (!CoopSession.IsHost || CoopSession.Server == null) return;

            // The flag is set before sending, so the full snapshot goes out once per behavior
            // lifetime.
            if (!_initialSnapshotSent)
            {
                _initialSnapshotSent = true;
                BroadcastAllLadders("initial");
            }

            _heartbeatAccumulator += dt;
            if (_heartbeatAccumulator < HeartbeatIntervalSec) return;
            // The accumulator is reset rather than reduced, so overshoot is dropped. For example,
            // with dt=0.3 it goes 0.3, then 0.6, which triggers a broadcast and resets it to 0.
            _heartbeatAccumulator = 0f;
            BroadcastAllLadders("heartbeat");
        }

        public override void OnRemoveBehavior()
        {
            base.OnRemoveBehavior();
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        protected override void OnEndMission()
        {
            base.OnEndMission();
            _lastBroadcastStateById.Clear();
            _lastAppliedSequenceById.Clear();
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>
        /// The state argument is only range-checked; the packet carries ladder.State as read at
        /// send time. Calls made while a remote packet is being applied, or outside host SP-native
        /// battles, are ignored.
        /// </summary>
        public static void BroadcastStateEdge(SiegeLadder ladder, SiegeLadder.LadderState state)
        {
            if (_applyingRemote) return;
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle || CoopSession.Server == null) return;
            if (ladder == null || !IsValidState(state)) return;

            var behavior = _instance;
            if (behavior == null || !behavior.IsActiveForThisMission()) return;
            behavior.BroadcastLadder(ladder, "edge");
        }

        /// <summary>
        /// The checks run in a fixed order and each maps to a distinct outcome. A partial send is
        /// reported as Blocked before the zero-attempt case, and when no ladder has a valid state,
        /// sent and attempted are both 0, which yields Skipped.
        /// </summary>
        internal static ShellOutcome ReplayCurrentBaselineToSpectatorPeer(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
                return ShellOutcome.Failed("not-host");

            if (!CoopSession.Server.IsSpectatorPeer(peerId))
                return ShellOutcome.Failed("not-spectator");

            if (!CoopSession.InSpNativeBattle)
                return ShellOutcome.Failed("not-spnative-battle");

            var behavior = _instance;
            if (behavior == null || behavior.Mission == null)
            {
                DiagnosticLog2.LogToFile(
                    $"[HOST SPNATIVE SIEGE BASELINE] replay ladders skipped peerId={peerId} " +
                    $"battleId={CoopSession.SpNativeBattleId ?? "(none)"} reason=no-instance");
                return ShellOutcome.Blocked("no-instance");
            }

            if (!behavior.HasAnyLadder())
                return ShellOutcome.Skipped("no-ladders");

            string replayReason = "spectator-scene-open-replay:" + (reason ?? "unknown");
            int sent = behavior.SendAllLaddersToPeer(peerId, replayReason, out int attempted);
            if (sent < attempted)
                return ShellOutcome.Blocked($"ladder-send-failed sent={sent}/{attempted}");

            if (attempted == 0)
                return ShellOutcome.Skipped("no-valid-ladders");

            return ShellOutcome.Success("sent", 0, 0, sent);
        }

        /// <summary>
        /// The battle-id filter applies only when both the packet id and the current id are
        /// non-empty; an empty id on either side lets the packet through.
        /// </summary>
        public static void HandlePacket(BattleSiegeLadderStatePacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (!string.IsNullOrEmpty(packet.BattleId) &&
                !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.LogToFile(
                    $"[SPNATIVE SIEGE LADDER] ignored stale battleId={packet.BattleId} " +
                    $"current={CoopSession.SpNativeBattleId ?? "(none)"} id={packet.MissionObjectId}");
                return;
            }

            var behavior = _instance;
            if (behavior == null)
            {
                // No behavior exists yet, so the packet waits in the static queue until
                // OnBehaviorInitialize or OnMissionTick drains it.
                PendingPackets.Enqueue(packet);
                DiagnosticLog2.LogToFile(
                    $"[SPNATIVE SIEGE LADDER] buffered packet id={packet.MissionObjectId} " +
                    $"state={packet.State} seq={packet.SequenceNumber} queue={PendingPackets.Count}");
                return;
            }

            behavior.ApplyPacket(packet);
        }

        private void DrainPendingPackets()
        {
            if (PendingPackets.Count == 0) return;
            // Clients keep the queue while the mission is inactive. The host skips this check and
            // empties the queue, since ApplyPacket ignores packets on the host.
            if (!CoopSession.IsHost && !IsActiveForThisMission()) return;
            int drained = 0;
            while (PendingPackets.Count > 0)
            {
                ApplyPacket(PendingPackets.Dequeue());
                drained++;
            }
            DiagnosticLog2.LogToFile($"[SPNATIVE SIEGE LADDER] drained buffered packets count={drained}");
        }

        private void BroadcastAllLadders(string reason)
        {
            foreach (var ladder in EnumerateLadders())
                BroadcastLadder(ladder, reason);
        }

        /// <summary>
        /// Only "edge" sends are deduplicated against the last broadcast state. Every send,
        /// whatever the reason, takes the next sequence number and records the state.
        /// </summary>
        private void BroadcastLadder(SiegeLadder ladder, string reason)
        {
            if (ladder == null || CoopSession.Server == null) return;
            if (!IsValidState(ladder.State)) return;

            int id = ladder.Id.Id;
            if (string.Equals(reason, "edge", StringComparison.Ordinal) &&
                _lastBroadcastStateById.TryGetValue(id, out var lastState) &&
                lastState == ladder.State)
            {
                return;
            }

            _lastBroadcastStateById[id] = ladder.State;
            // Sequence numbers wrap: with _sequence at 65535, unchecked addition gives 0, which
            // IsNewerSequence on clients still treats as newer.
            var packet = BuildPacket(ladder, unchecked((ushort)(_sequence + 1)), reason);
            _sequence = packet.SequenceNumber;
            var payload = BannerlordTogether.Network.PacketSerializer.SerializeSpNativeBattleSiegeLadderState(packet);
            CoopSession.Server.BroadcastRawReliable(payload);

            // Heartbeats are not logged; every other send reason is.
            if (!string.Equals(reason, "heartbeat", StringComparison.Ordinal))
            {
                DiagnosticLog2.LogToFile(
                    $"[HOST SPNATIVE SIEGE LADDER] sent reason={reason} seq={packet.SequenceNumber} " +
                    $"id={packet.MissionObjectId} state={(SiegeLadder.LadderState)packet.State} " +
                    $"createdAtRuntime={packet.CreatedAtRuntime} anim={packet.AnimationIndex} " +
                    $"progress={packet.AnimationProgress:0.000} bytes={payload.Length}");
            }
        }

        /// <summary>
        /// Each ladder with a valid state counts as attempted, and only sends the server accepts
        /// count as sent. The shared _sequence is advanced so these packets stay ordered with later
        /// broadcasts, but the edge-dedupe table is left untouched.
        /// </summary>
        private int SendAllLaddersToPeer(int peerId, string reason, out int attempted)
        {
            attempted = 0;
            if (CoopSession.Server == null) return 0;

            int sent = 0;
            foreach (var ladder in EnumerateLadders())
            {
                if (ladder == null || !IsValidState(ladder.State))
                    continue;

                attempted++;
                var packet = BuildPacket(ladder, unchecked((ushort)(_sequence + 1)), reason);
                _sequence = packet.SequenceNumber;
                var payload = BannerlordTogether.Network.PacketSerializer.SerializeSpNativeBattleSiegeLadderState(packet);
                if (CoopSession.Server.SendToPeerReliableOrdered(peerId, payload))
                    sent++;
            }

            DiagnosticLog2.LogToFile(
                $"[HOST SPNATIVE SIEGE BASELINE] replay ladders peerId={peerId} sent={sent} attempted={attempted} " +
                $"scene={Mission?.SceneName ?? "(none)"} reason={reason}");
            return sent;
        }

        /// <summary>
        /// Filters run in order: host, then inactive mission (re-queued), scene, state range,
        /// sequence, and local ladder lookup. Only a packet that passes all of them records its
        /// sequence and is applied.
        /// </summary>
        private void ApplyPacket(BattleSiegeLadderStatePacket packet)
        {
            if (CoopSession.IsHost) return;
            if (!IsActiveForThisMission())
            {
                PendingPackets.Enqueue(packet);
                return;
            }

            // The scene comparison ignores case, and a packet with an empty scene name skips the
            // check.
            if (!string.IsNullOrEmpty(packet.SceneName) &&
                !string.Equals(packet.SceneName, Mission?.SceneName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE SIEGE LADDER] ignored scene mismatch packetScene={packet.SceneName} " +
                    $"localScene={Mission?.SceneName ?? "(none)"} id={packet.MissionObjectId}");
                return;
            }

            if (!IsValidState((SiegeLadder.LadderState)packet.State))
            {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE SIEGE LADDER] ignored invalid state={packet.State} id={packet.MissionObjectId}");
                return;
            }

            // A packet is dropped when its sequence is not newer than the last one applied to this
            // ladder id. Ids with no recorded sequence accept any packet.
            if (_lastAppliedSequenceById.TryGetValue(packet.MissionObjectId, out var previousSequence) &&
                !IsNewerSequence(packet.SequenceNumber, previousSequence))
            {
                return;
            }

            var ladder = FindLadder(packet.MissionObjectId, packet.CreatedAtRuntime);
            if (ladder == null)
            {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE SIEGE LADDER] no local ladder id={packet.MissionObjectId} " +
                    $"createdAtRuntime={packet.CreatedAtRuntime} seq={packet.SequenceNumber}");
                return;
            }

            // The sequence is recorded only after the ladder is found, so packets for a ladder
            // that is not present locally do not advance it.
            _lastAppliedSequenceById[packet.MissionObjectId] = packet.SequenceNumber;
            // Set before the state setter runs, so any edge broadcast triggered by the setter is
            // suppressed; the finally block clears it on every path.
            _applyingRemote = true;
            string stage = "state";
            try
            {
                var desiredState = (SiegeLadder.LadderState)packet.State;
                if (ladder.State != desiredState)
                {
                    stage = "state-setter";
                    ladder.State = desiredState;

                    // If the public setter did not reach the desired state, the private _state
                    // field is written directly so the client still matches the host.
                    if (ladder.State != desiredState)
                    {
                        if (StateField == null)
                        {
                            DiagnosticLog2.LogToFile(
                                $"[CLIENT SPNATIVE SIEGE LADDER] skipped state apply; private _state field missing " +
                                $"id={packet.MissionObjectId} seq={packet.SequenceNumber} desired={desiredState} actual={ladder.State}");
                        }
                        else
                        {
                            stage = "state-field-correction";
                            StateField.SetValue(ladder, desiredState);
                        }
                    }
                }

                stage = "animation-state";
                // Both writes are skipped when their reflected field was not found.
                AnimationStateField?.SetValue(ladder, (SiegeLadder.LadderAnimationState)packet.AnimationState);
                FallAngularSpeedField?.SetValue(ladder, packet.FallAngularSpeed);

                stage = "frame";
                if (packet.HasFrame && TryGetLadderObject(ladder, out var ladderObject))
                {
                    var frame = BuildFrame(packet);
                    // The rotation is orthonormalized after rebuilding it from serialized floats,
                    // before it is written to the entity.
                    frame.rotation.Orthonormalize();
                    ladderObject.GameEntity.SetGlobalFrame(ref frame, true);
                }

                stage = "skeleton";
                if (TryGetLadderSkeleton(ladder, out var skeleton))
                {
                    // A non-negative index replays that animation on channel 0 at the host's
                    // clamped progress and forces bone frames to update. A negative index, which
                    // is the packet default, clears channel 0.
                    if (packet.AnimationIndex >= 0)
                    {
                        skeleton.SetAnimationAtChannel(packet.AnimationIndex, 0, 1f, -1f, 0f);
                        skeleton.SetAnimationParameterAtChannel(0, Clamp01(packet.AnimationProgress));
                        skeleton.ForceUpdateBoneFrames();
                    }
                    else
                    {
                        skeleton.SetAnimationAtChannel(-1, 0, 1f, -1f, 0f);
                    }
                }

                stage = "navigation";
                // Navigation and physics are recalculated after the state and pose writes, so they
                // reflect the new ladder position.
                CalculateNavigationAndPhysicsMethod?.Invoke(ladder, null);

                if (!string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal))
                {
                    DiagnosticLog2.LogToFile(
                        $"[CLIENT SPNATIVE SIEGE LADDER] applied reason={packet.Reason} " +
                        $"seq={packet.SequenceNumber} id={packet.MissionObjectId} state={desiredState} " +
                        $"anim={packet.AnimationIndex} progress={packet.AnimationProgress:0.000}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogToFile(
                    $"[CLIENT SPNATIVE SIEGE LADDER] apply failed stage={stage} id={packet.MissionObjectId} " +
                    $"seq={packet.SequenceNumber}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _applyingRemote = false;
            }
        }

        /// <summary>
        /// AnimationIndex starts at -1. Frame fields are filled only when the ladder object
        /// resolves, and progress only when channel 0 has an animation.
        /// </summary>
        private BattleSiegeLadderStatePacket BuildPacket(SiegeLadder ladder, ushort sequence, string reason)
        {
            var packet = new BattleSiegeLadderStatePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                SceneName = Mission?.SceneName ?? string.Empty,
                SequenceNumber = sequence,
                MissionObjectId = ladder.Id.Id,
                CreatedAtRuntime = ladder.Id.CreatedAtRuntime,
                State = (byte)ladder.State,
                InitialState = (byte)ladder.initialState,
                AnimationState = (byte)GetAnimationState(ladder),
                FallAngularSpeed = GetFallAngularSpeed(ladder),
                AnimationIndex = -1,
                Reason = reason ?? string.Empty
            };

            if (TryGetLadderObject(ladder, out var ladderObject))
            {
                var frame = ladderObject.GameEntity.GetGlobalFrame();
                packet.HasFrame = true;
                packet.FrameOriginX = frame.origin.x;
                packet.FrameOriginY = frame.origin.y;
                packet.FrameOriginZ = frame.origin.z;
                packet.FrameRotationSx = frame.rotation.s.x;
                packet.FrameRotationSy = frame.rotation.s.y;
                packet.FrameRotationSz = frame.rotation.s.z;
                packet.FrameRotationFx = frame.rotation.f.x;
                packet.FrameRotationFy = frame.rotation.f.y;
                packet.FrameRotationFz = frame.rotation.f.z;
                packet.FrameRotationUx = frame.rotation.u.x;
                packet.FrameRotationUy = frame.rotation.u.y;
                packet.FrameRotationUz = frame.rotation.u.z;
            }

            if (TryGetLadderSkeleton(ladder, out var skeleton))
            {
                packet.AnimationIndex = skeleton.GetAnimationIndexAtChannel(0);
                if (packet.AnimationIndex >= 0)
                    packet.AnimationProgress = skeleton.GetAnimationParameterAtChannel(0);
            }

            return packet;
        }

        /// <summary>
        /// Lazy filter over the mission's objects; it yields nothing when there is no mission or
        /// object list.
        /// </summary>
        private IEnumerable<SiegeLadder> EnumerateLadders()
        {
            var missionObjects = Mission?.MissionObjects;
            if (missionObjects == null) yield break;

            foreach (var missionObject in missionObjects)
            {
                if (missionObject is SiegeLadder ladder)
                    yield return ladder;
            }
        }

        /// <summary>
        /// Matches on both the id and the CreatedAtRuntime flag and returns the first hit, or null.
        /// </summary>
        private SiegeLadder FindLadder(int missionObjectId, bool createdAtRuntime)
        {
            foreach (var ladder in EnumerateLadders())
            {
                if (ladder.Id.Id == missionObjectId && ladder.Id.CreatedAtRuntime == createdAtRuntime)
                    return ladder;
            }
            return null;
        }

        /// <summary>
        /// Logs the ladder list at most once per behavior lifetime, and only once the mission is
        /// active. A failing GUID read is logged as its exception type instead of stopping the
        /// loop.
        /// </summary>
        private void LogLaddersOnce(string reason)
        {
            if (_loggedLadderList || !IsActiveForThisMission()) return;
            _loggedLadderList = true;

            int count = 0;
            foreach (var ladder in EnumerateLadders())
            {
                count++;
                var entity = ladder.GameEntity;
                string guid = string.Empty;
                try
                {
                    guid = entity.IsValid ? entity.GetGuid() ?? string.Empty : string.Empty;
                }
                catch (Exception ex)
                {
                    guid = "guid-error:" + ex.GetType().Name;
                }

                DiagnosticLog2.LogToFile(
                    $"[SPNATIVE SIEGE LADDER] {RoleTag()} {reason} ladder id={ladder.Id.Id} " +
                    $"createdAtRuntime={ladder.Id.CreatedAtRuntime} name={(entity.IsValid ? entity.Name ?? "" : "")} " +
                    $"guid={guid} state={ladder.State} initial={ladder.initialState} " +
                    $"disabled={ladder.IsDisabled} side={ladder.WeaponSide} onWallNavMesh={ladder.OnWallNavMeshId}");
            }

            DiagnosticLog2.LogToFile(
                $"[SPNATIVE SIEGE LADDER] {RoleTag()} {reason} ladderCount={count}");
        }

        /// <summary>
        /// The behavior does nothing outside SP-native battles, during friendly PvP duels, or in a
        /// mission without any ladder.
        /// </summary>
        private bool IsActiveForThisMission()
        {
            return CoopSession.InSpNativeBattle && !CoopSession.InFriendlyPvpDuel &&
                   Mission != null && HasAnyLadder();
        }

        private bool HasAnyLadder()
        {
            foreach (var _ in EnumerateLadders())
                return true;
            return false;
        }

        /// <summary>
        /// Returns the enum default when the field is missing or holds another type.
        /// </summary>
        private static SiegeLadder.LadderAnimationState GetAnimationState(SiegeLadder ladder)
        {
            var raw = AnimationStateField?.GetValue(ladder);
            return raw is SiegeLadder.LadderAnimationState state ? state : default(SiegeLadder.LadderAnimationState);
        }

        private static float GetFallAngularSpeed(SiegeLadder ladder)
        {
            var raw = FallAngularSpeedField?.GetValue(ladder);
            return raw is float value ? value : 0f;
        }

        /// <summary>
        /// Succeeds only when the private ladder object exists and has a GameEntity, which is
        /// needed for both reading and writing the frame.
        /// </summary>
        private static bool TryGetLadderObject(SiegeLadder ladder, out SynchedMissionObject ladderObject)
        {
            ladderObject = LadderObjectField?.GetValue(ladder) as SynchedMissionObject;
            return ladderObject != null && ladderObject.GameEntity != null;
        }

        private static bool TryGetLadderSkeleton(SiegeLadder ladder, out Skeleton skeleton)
        {
            skeleton = LadderSkeletonField?.GetValue(ladder) as Skeleton;
            return skeleton != null;
        }

        /// <summary>
        /// Rebuilds the frame from the side, forward and up axes and the origin copied in
        /// BuildPacket.
        /// </summary>
        private static MatrixFrame BuildFrame(BattleSiegeLadderStatePacket packet)
        {
            var frame = MatrixFrame.Identity;
            frame.origin = new Vec3(packet.FrameOriginX, packet.FrameOriginY, packet.FrameOriginZ);
            frame.rotation = new Mat3
            {
                s = new Vec3(packet.FrameRotationSx, packet.FrameRotationSy, packet.FrameRotationSz),
                f = new Vec3(packet.FrameRotationFx, packet.FrameRotationFy, packet.FrameRotationFz),
                u = new Vec3(packet.FrameRotationUx, packet.FrameRotationUy, packet.FrameRotationUz)
            };
            return frame;
        }

        /// <summary>
        /// Guards against out-of-range values, including casts from a packet byte.
        /// </summary>
        private static bool IsValidState(SiegeLadder.LadderState state)
            => state >= 0 && state < SiegeLadder.LadderState.NumberOfStates;

        /// <summary>
        /// Wrap-around comparison: a sequence is newer when it is ahead by 1 to 32767. For example,
        /// previous 65530 and sequence 3 give (ushort)(3-65530)=9, which is newer; previous 10 and
        /// sequence 5 give 65531, which is not. Equal values are never newer.
        /// </summary>
        private static bool IsNewerSequence(ushort sequence, ushort previous)
            => sequence != previous && (ushort)(sequence - previous) < 0x8000;

        /// <summary>
        /// Keeps the animation progress written to the skeleton within 0 to 1.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>
        /// Labels log lines by role, checking host first, then spectator, then client.
        /// </summary>
        private static string RoleTag()
        {
            if (CoopSession.IsHost) return "host";
            if (CoopSession.IsSpectator) return "spectator";
            if (CoopSession.IsClient) return "client";
            return "unknown";
        }
    }
}
