/*
 * Mirrors the state of siege objects from the host to the other players in a co-op native battle.
 * The host reads destructibles, castle gates, battering rams, siege towers, ranged siege engines
 * and stone piles, plus which weapon sits on each deployment point and each missile a siege engine
 * fires, and sends them as packets; clients apply these packets to their own copies of the same
 * objects. On the host, OnMissionTick sends the deployment mapping and a forced full object
 * snapshot once, then runs a heartbeat every 0.25 s that sends only objects whose quantized
 * snapshot changed. The static Handle* entry points take incoming packets and buffer them in
 * static queues while no instance exists or the mission is not an active siege, and the tick
 * drains those queues. Stale packets are dropped by 16-bit sequence numbers compared with
 * wraparound, and a deployment mapping is checked against the local siege-weapon controllers
 * before any deployment point is changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.FormationAI;
using TaleWorlds.MountAndBlade.Missions;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// One live instance is published through the static _instance so the static packet handlers
    /// can reach it. The same class runs on host and client: the build and send methods run on the
    /// host, and every Apply* entry point returns at once when CoopSession.IsHost is true.
    /// </summary>
    public sealed class SpNativeSiegeObjectSyncBehavior : MissionLogic
    {
        /// <summary>
        /// Heartbeat period. Because the accumulator is reset to zero rather than reduced, a
        /// heartbeat pass runs at most once per tick and at most about four times per second.
        /// </summary>
        private const float HeartbeatIntervalSec = 0.25f;
        /// <summary>
        /// Minimum gap between host batch logs, and between a client's move-progress logs for one
        /// object on plain heartbeats.
        /// </summary>
        private const float LogHeartbeatIntervalSec = 5f;

        /// <summary>
        /// Kind codes written to ObjectKind by the builders and switched on by ApplyPacket and
        /// FindObject, so host and client must use the same values. ObjectKey includes the kind, so
        /// one mission object id seen under two kinds keeps separate sequence tracking.
        /// </summary>
        private const byte KindDestructible = 1;
        private const byte KindCastleGate = 2;
        private const byte KindBatteringRam = 3;
        private const byte KindSiegeTower = 4;
        private const byte KindRangedSiegeWeapon = 5;
        private const byte KindStonePile = 6;
        /// <summary>
        /// Caps for the two bounded pending queues. When a queue is full, the oldest packet is
        /// dropped to make room for the new one.
        /// </summary>
        private const int MaxPendingProjectiles = 128;
        private const int MaxPendingDeploymentPackets = 8;
        /// <summary>
        /// A replay key is disabled after this many NullReferenceException failures in the
        /// add-missile stage with no successful replay in between, because a success removes the
        /// failure record.
        /// </summary>
        private const int ProjectileReplayDisableFailureThreshold = 2;
        private const float ProjectileReplaySkipAggregateLogIntervalSec = 5f;

        /// <summary>
        /// The most recently initialized behavior. Static handlers apply packets through it and
        /// buffer them while it is null; only the instance stored here may clear it.
        /// </summary>
        private static SpNativeSiegeObjectSyncBehavior _instance;
        /// <summary>
        /// Static, so packets that arrive before a behavior exists, or between missions, are kept.
        /// The handlers filter them by battle id on arrival, and the apply methods filter them by
        /// scene.
        /// </summary>
        private static readonly Queue<BattleSiegeObjectStatePacket> PendingPackets =
            new Queue<BattleSiegeObjectStatePacket>();
        private static readonly Queue<BattleSiegeProjectileSpawnPacket> PendingProjectilePackets =
            new Queue<BattleSiegeProjectileSpawnPacket>();
        private static readonly Queue<BattleSiegeDeploymentStatePacket> PendingDeploymentPackets =
            new Queue<BattleSiegeDeploymentStatePacket>();
        /// <summary>
        /// Non-public engine members reached by reflection. A lookup may yield null; every use
        /// below goes through ?. or an explicit null check and falls back to a default (0, -1, 0f)
        /// or to a rejection.
        /// </summary>
        private static readonly FieldInfo DestructibleCurrentStateIndexField =
            typeof(DestructableComponent).GetField(
                "_currentStateIndex",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DestructibleOnDestroyedField =
            typeof(DestructableComponent).GetField(
                "OnDestroyed",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SiegeTowerFallAngularSpeedField =
            typeof(SiegeTower).GetField(
                "_fallAngularSpeed",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponStateField =
            typeof(RangedSiegeWeapon).GetField(
                "_state",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponProjectileIndexField =
            typeof(RangedSiegeWeapon).GetField(
                "_projectileIndex",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponTargetDirectionField =
            typeof(RangedSiegeWeapon).GetField(
                "TargetDirection",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponTargetReleaseAngleField =
            typeof(RangedSiegeWeapon).GetField(
                "TargetReleaseAngle",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponCurrentDirectionField =
            typeof(RangedSiegeWeapon).GetField(
                "CurrentDirection",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RangedWeaponCurrentReleaseAngleField =
            typeof(RangedSiegeWeapon).GetField(
                "CurrentReleaseAngle",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// During deployment preflight, the controller's undeployed list is counted per side and
        /// engine id, and its deployed map is checked before a disband is planned.
        /// </summary>
        private static readonly FieldInfo SiegeControllerUndeployedWeaponsField =
            typeof(MissionSiegeWeaponsController).GetField(
                "_undeployedWeapons",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SiegeControllerDeployedWeaponsField =
            typeof(MissionSiegeWeaponsController).GetField(
                "_deployedWeapons",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Called after the current direction and release angle are overwritten, to push them onto
        /// the weapon's entity.
        /// </summary>
        private static readonly MethodInfo RangedWeaponApplyCurrentDirectionToEntityMethod =
            typeof(RangedSiegeWeapon).GetMethod(
                "ApplyCurrentDirectionToEntity",
                BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Host side: the last snapshot sent per object. ShouldSend compares against it, so a
        /// heartbeat skips objects that have not changed.
        /// </summary>
        private readonly Dictionary<ObjectKey, ObjectSnapshot> _lastSentByObject =
            new Dictionary<ObjectKey, ObjectSnapshot>();
        /// <summary>
        /// Client side: the last sequence applied per object. A later packet is applied only if
        /// IsNewerSequence says it follows this one.
        /// </summary>
        private readonly Dictionary<ObjectKey, ushort> _lastAppliedSequenceByObject =
            new Dictionary<ObjectKey, ushort>();
        /// <summary>
        /// Client side: the last projectile sequence applied per source weapon. It is kept apart
        /// from object state because projectiles have their own host counter.
        /// </summary>
        private readonly Dictionary<ObjectKey, ushort> _lastAppliedProjectileSequenceByObject =
            new Dictionary<ObjectKey, ushort>();
        /// <summary>
        /// Mission time of the last move-progress log per ram or tower, used to throttle heartbeat
        /// logs to one per LogHeartbeatIntervalSec.
        /// </summary>
        private readonly Dictionary<ObjectKey, float> _lastMovementProgressLogTimeByObject =
            new Dictionary<ObjectKey, float>();
        /// <summary>
        /// Client side: NullReferenceException replay failures per source, item and scene, used to
        /// stop replaying a combination that keeps failing.
        /// </summary>
        private readonly Dictionary<ProjectileReplayKey, ProjectileReplayFailure> _projectileReplayFailures =
            new Dictionary<ProjectileReplayKey, ProjectileReplayFailure>();

        /// <summary>
        /// _heartbeatAccumulator gates heartbeat sends. _logAccumulator gates the host batch log
        /// and is reset only when a batch is actually logged.
        /// </summary>
        private float _heartbeatAccumulator;
        private float _logAccumulator;
        /// <summary>
        /// Host sequence counters, each wrapping at 65535. _sequence is shared by broadcasts and
        /// per-peer replays of object state, so a replaying spectator keeps receiving increasing
        /// numbers.
        /// </summary>
        private ushort _sequence;
        private ushort _projectileSequence;
        private ushort _deploymentSequence;
        /// <summary>
        /// Counters that throttle diagnostic log volume; they affect logging only, never what is
        /// sent or applied.
        /// </summary>
        private int _projectileSendLogCount;
        private int _projectileApplyLogCount;
        private int _movementHardCorrectionLogCount;

        /// <summary>
        /// Result and detail text of the last client deployment preflight, set to "accepted" or
        /// "rejected" by ApplyDeploymentPacket and reset to empty on each initialization.
        /// </summary>
        public static string E2ELastDeploymentPreflightStatus { get; private set; } = "";
        public static string E2ELastDeploymentPreflightDetail { get; private set; } = "";
        /// <summary>
        /// Each flag lets a one-time host send happen once per behavior. _deploymentSnapshotSent is
        /// set only after a broadcast that carried at least one slot.
        /// </summary>
        private bool _initialSnapshotSent;
        private bool _deploymentSnapshotSent;
        private bool _loggedObjectList;
        /// <summary>
        /// Zero means no mapping has been applied yet, so the first mapping is accepted whatever
        /// its sequence number.
        /// </summary>
        private ushort _lastAppliedDeploymentSequence;
        private int _arrivalApplyLogCount;
        private int _gateApplyLogCount;
        private int _hostObjectEdgeLogCount;
        private int _destructibleApplyLogCount;
        private int _hostDestructibleParityLogCount;
        private int _clientDestructibleParityLogCount;
        /// <summary>
        /// A heartbeat whose distance error is below this many units is corrected softly. An error
        /// at or above it, or any packet that is not a heartbeat, resets the path tracker hard.
        /// </summary>
        private const float MoveableSiegeWeaponHardCorrectionDistance = 3f;
        /// <summary>
        /// Squared origin error (0.25, so 0.5 units) and horizontal forward dot (0.996, about 5
        /// degrees) beyond which a soft correction also snaps the entity frame.
        /// </summary>
        private const float MoveableSiegeWeaponFrameCorrectionDistanceSquared = 0.25f;
        private const float MoveableSiegeWeaponFrameCorrectionForwardDot = 0.996f;
        /// <summary>
        /// Squared radius (9, so 3 units) within which a deployment point with a different id can
        /// still be matched by its position.
        /// </summary>
        private const float DeploymentPointFallbackMatchDistanceSquared = 9f;
        /// <summary>
        /// Set on the client while a replayed missile is being added. During that call
        /// TryBroadcastProjectileFromHost returns early, and IsReplayingSiegeProjectile reports the
        /// flag to other code.
        /// </summary>
        private static bool _isReplayingSiegeProjectile;

        public static bool IsReplayingSiegeProjectile => _isReplayingSiegeProjectile;

        /// <summary>
        /// Claims _instance and clears all per-mission counters, dictionaries and the static
        /// preflight strings. It then logs the object list once and drains the buffered packets,
        /// but only if the mission is already an active siege.
        /// </summary>
        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();
            _instance = this;
            E2ELastDeploymentPreflightStatus = "";
            E2ELastDeploymentPreflightDetail = "";
            _heartbeatAccumulator = 0f;
            _logAccumulator = 0f;
            _sequence = 0;
            _projectileSequence = 0;
            _deploymentSequence = 0;
            _projectileSendLogCount = 0;
            _projectileApplyLogCount = 0;
            _movementHardCorrectionLogCount = 0;
            _initialSnapshotSent = false;
            _deploymentSnapshotSent = false;
            _loggedObjectList = false;
            _lastAppliedDeploymentSequence = 0;
            _arrivalApplyLogCount = 0;
            _gateApplyLogCount = 0;
            _hostObjectEdgeLogCount = 0;
            _destructibleApplyLogCount = 0;
            _hostDestructibleParityLogCount = 0;
            _clientDestructibleParityLogCount = 0;
            _lastSentByObject.Clear();
            _lastAppliedSequenceByObject.Clear();
            _lastAppliedProjectileSequenceByObject.Clear();
            _lastMovementProgressLogTimeByObject.Clear();
            _projectileReplayFailures.Clear();
            LogObjectsOnce("init");
            // While inactive, each drain would put every packet straight back in its queue and
            // never end; the tick drains them once the mission is active.
            if (!IsActiveForThisMission())
            {
                return;
            }

            // Deployment mapping first, then object state, then projectiles; OnMissionTick drains
            // them in the same order.
            DrainPendingDeploymentPackets();
            DrainPendingPackets();
            DrainPendingProjectiles();
        }

        /// <summary>
        /// Runs on every player. First it drains buffered packets; then, on the host only, it sends
        /// the one-time deployment mapping and full snapshot, followed by periodic heartbeats of
        /// changed objects.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            if (!IsActiveForThisMission())
            {
                return;
            }

            // Logs the inventory here if initialization ran before the mission was active; after
            // the first call this does nothing.
            LogObjectsOnce("tick");
            // The host drains too, but every Apply* method returns at once for the host, so
            // packets buffered on the host are discarded here.
            DrainPendingDeploymentPackets();
            DrainPendingPackets();
            DrainPendingProjectiles();

            // Everything below produces state, so only the host with a running server continues.
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            // Retried every tick until BuildDeploymentSlots finds at least one deployed point,
            // because TryBroadcastDeploymentState returns false when there are no slots.
            if (!_deploymentSnapshotSent && TryBroadcastDeploymentState("initial"))
            {
                _deploymentSnapshotSent = true;
            }

            // The forced pass sends every object and records each snapshot, so later heartbeats
            // carry only changes. The flag is set before sending, so this pass is not repeated
            // even if some sends are skipped.
            if (!_initialSnapshotSent)
            {
                _initialSnapshotSent = true;
                BroadcastAllObjects("initial", force: true);
            }

            _heartbeatAccumulator += dt;
            _logAccumulator += dt;
            // Example: with dt = 0.1 s, the third tick reaches 0.3 ≥ 0.25 and runs a heartbeat.
            // The 0.05 surplus is lost by the reset below.
            if (_heartbeatAccumulator < HeartbeatIntervalSec)
            {
                return;
            }

            _heartbeatAccumulator = 0f;
            BroadcastAllObjects("heartbeat", force: false);
        }

        /// <summary>
        /// Clears _instance only if it still points here, so a behavior from a newer mission keeps
        /// its registration.
        /// </summary>
        public override void OnRemoveBehavior()
        {
            base.OnRemoveBehavior();
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Drops send and apply tracking and replay failures, then unregisters. The static queues
        /// are not touched, so packets buffered from now on wait for the next instance.
        /// </summary>
        protected override void OnEndMission()
        {
            base.OnEndMission();
            _lastSentByObject.Clear();
            _lastAppliedSequenceByObject.Clear();
            _lastAppliedProjectileSequenceByObject.Clear();
            _projectileReplayFailures.Clear();
            _lastAppliedDeploymentSequence = 0;
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Receives object-state packets. A packet is ignored outside a native battle, and dropped
        /// as stale when both battle ids are non-empty and differ. If no instance exists it is
        /// buffered; otherwise it goes to ApplyPacket, which may still buffer it.
        /// </summary>
        public static void HandlePacket(BattleSiegeObjectStatePacket packet)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            // An empty battle id on either side skips the stale check, so such a packet is
            // accepted.
            if (!string.IsNullOrEmpty(packet.BattleId) &&
                !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    "[SPNATIVE SIEGE OBJECT] ignored stale battleId=" +
                    packet.BattleId +
                    " " +
                    $"current={CoopSession.SpNativeBattleId ?? "(none)"} kind={packet.ObjectKind} id={packet.MissionObjectId}");
                return;
            }

            SpNativeSiegeObjectSyncBehavior instance = _instance;
            if (instance == null)
            {
                // Buffered without a size cap and drained in arrival order.
                PendingPackets.Enqueue(packet);
                DiagnosticLog2.WriteLine(
                    $"[SPNATIVE SIEGE OBJECT] buffered packet kind={packet.ObjectKind} id={packet.MissionObjectId} " +
                    $"state={packet.State} seq={packet.SequenceNumber} queue={PendingPackets.Count}");
                return;
            }

            instance.ApplyPacket(packet);
        }

        /// <summary>
        /// Same routing as HandlePacket, except that buffering goes through
        /// EnqueuePendingDeployment, which keeps only the newest MaxPendingDeploymentPackets
        /// packets.
        /// </summary>
        public static void HandleDeploymentPacket(BattleSiegeDeploymentStatePacket packet)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (!string.IsNullOrEmpty(packet.BattleId) &&
                !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    "[SPNATIVE SIEGE DEPLOY] ignored stale battleId=" +
                    packet.BattleId +
                    " " +
                    $"current={CoopSession.SpNativeBattleId ?? "(none)"} slots={packet.Slots?.Length ?? 0}");
                return;
            }

            SpNativeSiegeObjectSyncBehavior instance = _instance;
            if (instance == null)
            {
                EnqueuePendingDeployment(packet);
                DiagnosticLog2.WriteLine(
                    $"[SPNATIVE SIEGE DEPLOY] buffered slots={packet.Slots?.Length ?? 0} " +
                    $"seq={packet.SequenceNumber} queue={PendingDeploymentPackets.Count}");
                return;
            }

            instance.ApplyDeploymentPacket(packet);
        }

        /// <summary>
        /// Same routing as HandlePacket, except that buffering goes through
        /// EnqueuePendingProjectile, which keeps only the newest MaxPendingProjectiles packets.
        /// </summary>
        public static void HandleProjectilePacket(BattleSiegeProjectileSpawnPacket packet)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (!string.IsNullOrEmpty(packet.BattleId) &&
                !string.IsNullOrEmpty(CoopSession.SpNativeBattleId) &&
                !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    "[SPNATIVE SIEGE PROJECTILE] ignored stale battleId=" +
                    packet.BattleId +
                    " " +
                    $"current={CoopSession.SpNativeBattleId ?? "(none)"} id={packet.SourceMissionObjectId}");
                return;
            }

            SpNativeSiegeObjectSyncBehavior instance = _instance;
            if (instance == null)
            {
                EnqueuePendingProjectile(packet);
                DiagnosticLog2.WriteLine(
                    $"[SPNATIVE SIEGE PROJECTILE] buffered id={packet.SourceMissionObjectId} " +
                    $"item={packet.MissileItemStringId ?? ""} seq={packet.SequenceNumber} queue={PendingProjectilePackets.Count}");
                return;
            }

            instance.ApplyProjectilePacket(packet);
        }

        /// <summary>
        /// Host only. Sends the current deployment mapping and every object's state straight to one
        /// spectator peer. Failed covers a wrong role or mode, Blocked covers a missing instance or
        /// any failed send, Skipped covers a mission that is not a siege or has nothing to send,
        /// and Success returns the counts.
        /// </summary>
        internal static ShellOutcome ReplayCurrentBaselineToSpectatorPeer(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return ShellOutcome.Failed("not-host");
            }

            if (!CoopSession.Server.IsSpectatorPeer(peerId))
            {
                return ShellOutcome.Failed("not-spectator");
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return ShellOutcome.Failed("not-spnative-battle");
            }

            SpNativeSiegeObjectSyncBehavior instance = _instance;
            if (instance == null || instance.Mission == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE BASELINE] replay skipped peerId={peerId} " +
                    $"battleId={CoopSession.SpNativeBattleId ?? "(none)"} reason=no-instance");
                return ShellOutcome.Blocked("no-instance");
            }

            if (!instance.IsSiegeMission())
            {
                return ShellOutcome.Skipped("not-siege-mission");
            }

            // The reason text carries a fixed prefix so the peer's apply logs show these packets
            // came from a replay rather than a heartbeat.
            string replayReason = "spectator-scene-open-replay:" + (reason ?? "unknown");
            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE SIEGE BASELINE] replay start peerId={peerId} " +
                $"battleId={CoopSession.SpNativeBattleId ?? "(none)"} " +
                $"scene={instance.Mission?.SceneName ?? "(none)"} " +
                $"reason={replayReason}");

            // Deployment goes before objects, both reliable and ordered to this peer only. Objects
            // are sent without the change filter, and _lastSentByObject is not updated, so
            // broadcast heartbeats are unaffected.
            int deploymentSent = instance.SendDeploymentStateToPeer(
                peerId,
                replayReason,
                out bool hadDeploymentSlots,
                out bool deploymentSendFailed);
            int objectsSent = instance.SendAllObjectsToPeer(peerId, replayReason, out int objectAttempts);
            // Any failed send marks the whole replay Blocked even if others went through. Example:
            // 12 of 14 object sends succeed, giving Blocked with objects=12/14.
            if (deploymentSendFailed || objectsSent < objectAttempts)
            {
                return ShellOutcome.Blocked(
                    $"send-failed deploymentSlots={deploymentSent} hadDeploymentSlots={hadDeploymentSlots} " +
                    $"objects={objectsSent}/{objectAttempts}");
            }

            // Reached only when every attempted send succeeded; with no slots and no objects there
            // was nothing to replay.
            if (!hadDeploymentSlots && objectAttempts == 0)
            {
                return ShellOutcome.Skipped("no-object-baseline");
            }

            return ShellOutcome.Success("sent", deploymentSent, objectsSent, 0);
        }

        /// <summary>
        /// Host only: turns a missile just added on the host into a projectile-spawn packet and
        /// broadcasts it reliably. It returns silently when there is no instance, no server, or the
        /// mission is not this behavior's active siege, or while a client replay is running. It
        /// logs and returns when no ranged siege weapon can be traced, the weapon is empty, or
        /// speed or direction is degenerate.
        /// </summary>
        public static void TryBroadcastProjectileFromHost(
            Mission mission,
            Agent shooterAgent,
            MissionWeapon missileWeapon,
            Vec3 position,
            Vec3 direction,
            Mat3 orientation,
            float baseSpeed,
            float speed,
            bool addRigidBody,
            MissionObject missionObjectToIgnore)
        {
            SpNativeSiegeObjectSyncBehavior instance = _instance;
            if (instance == null || !CoopSession.IsHost || !CoopSession.InSpNativeBattle ||
                CoopSession.Server == null || _isReplayingSiegeProjectile)
            {
                return;
            }

            // The mission passed in must be the one this behavior is attached to, so a missile
            // from another mission is not announced.
            if (!instance.IsActiveForThisMission() || !ReferenceEquals(mission, instance.Mission))
            {
                return;
            }

            // The missile is attributed to a ranged siege weapon found from the object the missile
            // ignores. The client needs that weapon's id to find its local source.
            if (!TryResolveRangedSource(missionObjectToIgnore, out RangedSiegeWeapon source) || source == null)
            {
                DiagnosticLog2.WriteLine(
                    "[HOST SPNATIVE SIEGE PROJECTILE] skipped reason=no-ranged-source ignore=" +
                    DescribeMissionObject(missionObjectToIgnore) + " shooter=" + DescribeAgent(shooterAgent));
                return;
            }

            ItemObject item = missileWeapon.Item;
            if (missileWeapon.IsEmpty || item == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE PROJECTILE] skipped source={source.Id.Id} reason=empty-missile-weapon");
                return;
            }

            // Speed must exceed 0.01 and the direction's length must be at least 0.01 (squared
            // 0.0001); the client repeats the same test before replaying.
            if (speed <= 0.01f || direction.LengthSquared < 0.0001f)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE PROJECTILE] skipped source={source.Id.Id} reason=bad-speed speed={speed:0.00}");
                return;
            }

            var packet = new BattleSiegeProjectileSpawnPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                SceneName = mission.SceneName ?? string.Empty,
                SequenceNumber = ++instance._projectileSequence,
                SourceMissionObjectId = source.Id.Id,
                SourceCreatedAtRuntime = source.Id.CreatedAtRuntime,
                ShooterAgentIndex = shooterAgent != null ? (ushort)Math.Max(0, Math.Min(65534, shooterAgent.Index)) : ushort.MaxValue,
                MissileItemStringId = item.StringId ?? string.Empty,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                DirectionX = direction.x,
                DirectionY = direction.y,
                DirectionZ = direction.z,
                OrientationSx = orientation.s.x,
                OrientationSy = orientation.s.y,
                OrientationSz = orientation.s.z,
                OrientationFx = orientation.f.x,
                OrientationFy = orientation.f.y,
                OrientationFz = orientation.f.z,
                OrientationUx = orientation.u.x,
                OrientationUy = orientation.u.y,
                OrientationUz = orientation.u.z,
                BaseSpeed = baseSpeed,
                Speed = speed,
                AddRigidBody = addRigidBody,
                Reason = "host-add-custom-missile"
            };

            CoopSession.Server.BroadcastRawReliable(
                PacketSerializer.SerializeSpNativeBattleSiegeProjectileSpawn(packet));

            if (instance._projectileSendLogCount < 20 || instance._projectileSendLogCount % 60 == 0)
            {
                instance._projectileSendLogCount++;
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE PROJECTILE] sent seq={packet.SequenceNumber} source={packet.SourceMissionObjectId} " +
                    $"createdAtRuntime={packet.SourceCreatedAtRuntime} {DescribeRangedWeapon(source)} " +
                    $"shooter={packet.ShooterAgentIndex} item={packet.MissileItemStringId} speed={packet.Speed:0.00}");
            }
        }

        /// <summary>
        /// Applies every buffered object packet in arrival order. ApplyPacket requeues only while
        /// the mission is inactive, and callers drain only while it is active, so the loop ends.
        /// </summary>
        private void DrainPendingPackets()
        {
            if (PendingPackets.Count == 0)
            {
                return;
            }

            int drained = 0;
            while (PendingPackets.Count > 0)
            {
                ApplyPacket(PendingPackets.Dequeue());
                drained++;
            }

            DiagnosticLog2.WriteLine(
                $"[SPNATIVE SIEGE OBJECT] drained buffered packets count={drained}");
        }

        /// <summary>
        /// Replays buffered missiles in arrival order, under the same termination reasoning as
        /// DrainPendingPackets.
        /// </summary>
        private void DrainPendingProjectiles()
        {
            if (PendingProjectilePackets.Count == 0)
            {
                return;
            }

            int drained = 0;
            while (PendingProjectilePackets.Count > 0)
            {
                ApplyProjectilePacket(PendingProjectilePackets.Dequeue());
                drained++;
            }

            DiagnosticLog2.WriteLine(
                $"[SPNATIVE SIEGE PROJECTILE] drained buffered packets count={drained}");
        }

        /// <summary>
        /// Applies buffered deployment mappings oldest first; the sequence check inside
        /// ApplyDeploymentPacket drops any older one that follows a newer one.
        /// </summary>
        private void DrainPendingDeploymentPackets()
        {
            if (PendingDeploymentPackets.Count == 0)
            {
                return;
            }

            int drained = 0;
            while (PendingDeploymentPackets.Count > 0)
            {
                ApplyDeploymentPacket(PendingDeploymentPackets.Dequeue());
                drained++;
            }

            DiagnosticLog2.WriteLine(
                $"[SPNATIVE SIEGE DEPLOY] drained buffered packets count={drained}");
        }

        /// <summary>
        /// Broadcasts the current deployment mapping to all peers. It returns false, sending
        /// nothing, when there is no server or no point holds a weapon, which makes the caller
        /// retry on the next tick.
        /// </summary>
        private bool TryBroadcastDeploymentState(string reason)
        {
            if (CoopSession.Server == null)
            {
                return false;
            }

            SiegeDeploymentSlotEntry[] slots = BuildDeploymentSlots();
            if (slots.Length == 0)
            {
                return false;
            }

            BattleSiegeDeploymentStatePacket packet = BuildDeploymentPacket(slots, reason);
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeSpNativeBattleSiegeDeploymentState(packet));
            DiagnosticLog2.WriteLine(
                "[HOST SPNATIVE SIEGE DEPLOY] sent mapping reason=" +
                packet.Reason +
                " " +
                $"seq={packet.SequenceNumber} slots={slots.Length} scene={packet.SceneName}");
            // Each slot is logged with its enums decoded, for comparison with the client's
            // deployment logs.
            foreach (SiegeDeploymentSlotEntry slot in slots)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE DEPLOY] slot side={(BattleSideEnum)slot.BattleSide} " +
                    $"pointType={(DeploymentPoint.DeploymentPointType)slot.DeploymentPointType} " +
                    $"weaponSide={(BehaviorSide)slot.WeaponSide} type={slot.WeaponTypeName ?? ""} " +
                    $"engine={slot.SiegeEngineTypeId ?? ""} dp={slot.DeploymentPointMissionObjectId} " +
                    $"weapon={slot.DeployedWeaponMissionObjectId}");
            }
            return true;
        }

        /// <summary>
        /// Each call takes a new deployment sequence number, whether the packet is broadcast or
        /// sent to one peer.
        /// </summary>
        private BattleSiegeDeploymentStatePacket BuildDeploymentPacket(SiegeDeploymentSlotEntry[] slots, string reason)
        {
            return new BattleSiegeDeploymentStatePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                SceneName = Mission?.SceneName ?? string.Empty,
                SequenceNumber = ++_deploymentSequence,
                Slots = slots,
                Reason = reason ?? string.Empty
            };
        }

        /// <summary>
        /// Sends the deployment mapping to one peer. It returns the number of slots delivered, or 0
        /// when there were none or the send failed. hadDeploymentSlots and sendFailed let the
        /// caller tell those two cases apart.
        /// </summary>
        private int SendDeploymentStateToPeer(
            int peerId,
            string reason,
            out bool hadDeploymentSlots,
            out bool sendFailed)
        {
            hadDeploymentSlots = false;
            sendFailed = false;
            if (CoopSession.Server == null)
            {
                return 0;
            }

            SiegeDeploymentSlotEntry[] slots = BuildDeploymentSlots();
            hadDeploymentSlots = slots.Length != 0;
            if (slots.Length == 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE SIEGE BASELINE] replay deployment peerId={peerId} sent=0 " +
                    $"slots=0 seq=0 reason={reason}");
                return 0;
            }

            BattleSiegeDeploymentStatePacket packet = BuildDeploymentPacket(slots, reason);
            bool sent = CoopSession.Server.SendToPeerReliableOrdered(
                peerId,
                PacketSerializer.SerializeSpNativeBattleSiegeDeploymentState(packet));
            // An empty mapping returns before this point with sendFailed left false, so having
            // nothing to send is not a failure.
            sendFailed = !sent;
            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE SIEGE BASELINE] replay deployment peerId={peerId} sent={(sent ? 1 : 0)} " +
                $"slots={slots.Length} seq={packet.SequenceNumber} reason={packet.Reason ?? ""}");
            return sent ? slots.Length : 0;
        }

        /// <summary>
        /// Builds one entry per active deployment point that holds a weapon. Each entry records
        /// both objects' ids, the point's position, the weapon's type name, engine id and side, so
        /// the client can match by id or fall back to position plus weapon description.
        /// </summary>
        private SiegeDeploymentSlotEntry[] BuildDeploymentSlots()
        {
            var slots = new List<SiegeDeploymentSlotEntry>();
            Mission mission = Mission;
            if (mission == null)
            {
                return Array.Empty<SiegeDeploymentSlotEntry>();
            }

            foreach (DeploymentPoint point in mission.ActiveMissionObjects.FindAllWithType<DeploymentPoint>())
            {
                SynchedMissionObject deployedWeapon = point.DeployedWeapon;
                if (deployedWeapon == null)
                {
                    continue;
                }

                Vec3 pointPosition = point.GameEntity.GlobalPosition;
                slots.Add(new SiegeDeploymentSlotEntry
                {
                    BattleSide = (byte)point.Side,
                    DeploymentPointType = (byte)point.GetDeploymentPointType(),
                    WeaponSide = (byte)GetWeaponSide(deployedWeapon),
                    WeaponTypeName = MissionSiegeWeaponsController.GetWeaponType(deployedWeapon)?.Name ?? deployedWeapon.GetType().Name,
                    SiegeEngineTypeId = deployedWeapon is SiegeWeapon siege ? siege.GetSiegeEngineType()?.StringId ?? string.Empty : string.Empty,
                    DeploymentPointMissionObjectId = point.Id.Id,
                    DeploymentPointCreatedAtRuntime = point.Id.CreatedAtRuntime,
                    DeployedWeaponMissionObjectId = deployedWeapon.Id.Id,
                    DeployedWeaponCreatedAtRuntime = deployedWeapon.Id.CreatedAtRuntime,
                    DeploymentPointX = pointPosition.x,
                    DeploymentPointY = pointPosition.y,
                    DeploymentPointZ = pointPosition.z
                });
            }

            return slots.ToArray();
        }

        /// <summary>
        /// Client only. The mapping is buffered while the mission is inactive and ignored on a
        /// scene mismatch or an old sequence. Otherwise it is validated in full, points not in the
        /// mapping are disbanded, each slot is deployed, and the sequence is recorded.
        /// </summary>
        private void ApplyDeploymentPacket(BattleSiegeDeploymentStatePacket packet)
        {
            if (CoopSession.IsHost)
            {
                return;
            }

            if (!IsActiveForThisMission())
            {
                EnqueuePendingDeployment(packet);
                return;
            }

            // The scene name is compared ignoring case, and an empty packet scene skips the check.
            if (!string.IsNullOrEmpty(packet.SceneName) &&
                !string.Equals(packet.SceneName, Mission?.SceneName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE SIEGE DEPLOY] ignored scene mismatch packetScene=" +
                    packet.SceneName +
                    " " +
                    $"localScene={Mission?.SceneName ?? "(none)"} slots={packet.Slots?.Length ?? 0}");
                return;
            }

            // Example: last applied 40, incoming 39, gives (ushort)(39 - 40) = 65535, not below
            // 32768, so the packet is dropped; incoming 41 is applied.
            if (_lastAppliedDeploymentSequence != 0 && !IsNewerSequence(packet.SequenceNumber, _lastAppliedDeploymentSequence))
            {
                return;
            }

            try
            {
                // Validation runs before any point changes, so a mapping that cannot be applied in
                // full leaves the local deployment as it was.
                DeploymentValidation preflight = ValidateDeploymentPacketBeforeMutation(packet);
                if (!preflight.IsValid)
                {
                    E2ELastDeploymentPreflightStatus = "rejected";
                    E2ELastDeploymentPreflightDetail =
                        $"seq={packet.SequenceNumber};reason={preflight.FailureReason};scene={Mission?.SceneName ?? "(none)"};" +
                        $"slots={packet.Slots?.Length ?? 0};topology={preflight.Topology}";
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE DEPLOY] preflight rejected seq={packet.SequenceNumber} " +
                        "reason=" + preflight.FailureReason + " scene=" + (Mission?.SceneName ?? "(none)") + " " +
                        $"slots={packet.Slots?.Length ?? 0} topology={preflight.Topology}");
                    return;
                }

                E2ELastDeploymentPreflightStatus = "accepted";
                E2ELastDeploymentPreflightDetail =
                    $"seq={packet.SequenceNumber};reason={packet.Reason ?? ""};scene={Mission?.SceneName ?? "(none)"};" +
                    $"slots={packet.Slots?.Length ?? 0};disbandCount={preflight.DisbandCount};" +
                    $"deployCount={preflight.DeployCount};topology={preflight.Topology}";
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] preflight accepted seq={packet.SequenceNumber} " +
                    "reason=" + packet.Reason + " scene=" + (Mission?.SceneName ?? "(none)") + " " +
                    $"slots={packet.Slots?.Length ?? 0} disbandCount={preflight.DisbandCount} " +
                    $"deployCount={preflight.DeployCount} topology={preflight.Topology}");
                // Disbanding first returns engines to the controllers before the slots deploy. The
                // preflight counted in the same order, adding disbanded engines back before
                // subtracting deploys.
                DisbandUnexpectedDeploymentPoints(packet, preflight.DesiredPoints);
                int applied = 0;
                foreach (SiegeDeploymentSlotEntry slot in packet.Slots ?? Array.Empty<SiegeDeploymentSlotEntry>())
                {
                    if (ApplyDeploymentSlot(slot))
                    {
                        applied++;
                    }
                }

                // Recorded only after a full apply, so a rejected or failing packet does not block
                // a later packet that carries the same or a lower number.
                _lastAppliedDeploymentSequence = packet.SequenceNumber;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE SIEGE DEPLOY] applied mapping reason=" +
                    packet.Reason + " " +
                    $"seq={packet.SequenceNumber} slots={packet.Slots?.Length ?? 0} applied={applied}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] apply failed seq={packet.SequenceNumber} " +
                    $"slots={packet.Slots?.Length ?? 0}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Simulates the whole mapping on counts alone. It tallies the undeployed engines per side
        /// and engine id, resolves each slot to a unique local point and weapon, and plans a
        /// disband for each deployed point that must change, adding its engine back. It then spends
        /// one engine for each deploy that is not already in place. The first shortfall rejects the
        /// mapping with a reason.
        /// </summary>
        private DeploymentValidation ValidateDeploymentPacketBeforeMutation(BattleSiegeDeploymentStatePacket packet)
        {
            var preflight = new DeploymentValidation();
            if (Mission == null)
            {
                return preflight.Reject("missing-mission", "");
            }

            MissionSiegeEnginesLogic logic = Mission.GetMissionBehavior<MissionSiegeEnginesLogic>();
            if (logic == null)
            {
                return preflight.Reject("missing-siege-engines-logic", "");
            }

            // Keys have the form "Side:engineId" (BuildControllerEngineKey), and values count
            // engines that can still be deployed.
            var availableByControllerState = new Dictionary<string, int>(StringComparer.Ordinal);
            var controllerDetails = new List<string>();
            // Both sides' controllers must be readable, even when the packet has slots for only
            // one side.
            foreach (BattleSideEnum side in new[] { BattleSideEnum.Attacker, BattleSideEnum.Defender })
            {
                if (!TryGetControllerState(logic, side, availableByControllerState, controllerDetails, out string controllerFailure))
                {
                    return preflight.Reject(controllerFailure, string.Join("|", controllerDetails));
                }
            }

            // Maps each resolved point to its slot. A second slot resolving to the same point, for
            // instance through the position fallback, is rejected as a duplicate.
            var desiredPoints = new Dictionary<DeploymentPoint, SiegeDeploymentSlotEntry>();
            foreach (SiegeDeploymentSlotEntry slot in packet.Slots ?? Array.Empty<SiegeDeploymentSlotEntry>())
            {
                DeploymentPoint point = FindDeploymentPoint(slot);
                if (point == null)
                {
                    return preflight.Reject(
                        "missing-point:" + DescribeDeploymentSlot(slot),
                        string.Join("|", controllerDetails));
                }

                if (desiredPoints.ContainsKey(point))
                {
                    return preflight.Reject(
                        "duplicate-point:" + DescribeDeploymentPoint(point),
                        string.Join("|", controllerDetails));
                }

                SiegeWeapon weapon = FindDeployableWeapon(point, slot);
                if (weapon == null)
                {
                    return preflight.Reject(
                        "missing-local-weapon:" + DescribeDeploymentSlot(slot),
                        string.Join("|", controllerDetails));
                }

                preflight.DesiredPoints.Add(point);
                desiredPoints.Add(point, slot);
            }

            // A deployed point is planned for disband when it is in the mapping with a different
            // weapon, or when it is absent from the mapping while the packet has slots for its
            // side. Points on a side the packet does not mention are left alone.
            var plannedDisbandWeapons = new List<SiegeWeapon>();
            foreach (MissionObject missionObject in Mission.ActiveMissionObjects)
            {
                if (!(missionObject is DeploymentPoint point) ||
                    !point.IsDeployed ||
                    point.DeployedWeapon == null)
                {
                    continue;
                }

                if (desiredPoints.TryGetValue(point, out SiegeDeploymentSlotEntry desired))
                {
                    SiegeWeapon desiredWeapon = FindDeployableWeapon(point, desired);
                    if (ReferenceEquals(point.DeployedWeapon, desiredWeapon))
                    {
                        continue;
                    }
                }
                else if (!PacketIncludesSide(packet, point.Side))
                {
                    continue;
                }

                if (point.DeployedWeapon is SiegeWeapon currentWeapon)
                {
                    plannedDisbandWeapons.Add(currentWeapon);
                }
            }

            // Each disband must be one the controller knows as deployed, and it returns one engine
            // of its type to the pool before deploys are counted.
            foreach (SiegeWeapon currentWeapon in plannedDisbandWeapons)
            {
                if (!TryValidatePlannedDisband(
                    logic,
                    currentWeapon,
                    availableByControllerState,
                    out string disbandFailure))
                {
                    return preflight.Reject(disbandFailure, string.Join("|", controllerDetails));
                }

                preflight.DisbandCount++;
            }

            // Points already holding the desired weapon cost nothing. Each other desired point
            // spends one engine of its side and type from the pool.
            foreach (KeyValuePair<DeploymentPoint, SiegeDeploymentSlotEntry> pair in desiredPoints)
            {
                DeploymentPoint point = pair.Key;
                SiegeDeploymentSlotEntry slot = pair.Value;
                SiegeWeapon desiredWeapon = FindDeployableWeapon(point, slot);
                if (desiredWeapon == null)
                {
                    return preflight.Reject(
                        "missing-local-weapon:" + DescribeDeploymentSlot(slot),
                        string.Join("|", controllerDetails));
                }

                if (point.IsDeployed && ReferenceEquals(point.DeployedWeapon, desiredWeapon))
                {
                    continue;
                }

                string engineId = GetSiegeEngineId(desiredWeapon);
                if (string.IsNullOrWhiteSpace(engineId))
                {
                    return preflight.Reject(
                        "missing-engine:" + DescribeDeploymentSlot(slot),
                        string.Join("|", controllerDetails));
                }

                string engineKey = BuildControllerEngineKey(point.Side, engineId);
                // Example: the pool holds Attacker:X = 1. One point disbanded with an engine of X
                // raises it to 2, and two new deploys of X bring it to 0, which is accepted. A
                // third deploy would find 0 and reject with controller-undeployed-missing.
                if (!availableByControllerState.TryGetValue(engineKey, out int available) || available <= 0)
                {
                    return preflight.Reject(
                        $"controller-undeployed-missing:{point.Side}:{engineId}",
                        string.Join("|", controllerDetails));
                }

                availableByControllerState[engineKey] = available - 1;
                preflight.DeployCount++;
            }

            preflight.IsValid = true;
            preflight.Topology = BuildDeploymentTopologySummary(controllerDetails, preflight.DisbandCount, preflight.DeployCount);
            return preflight;
        }

        /// <summary>
        /// Adds one to available[side:engineId] for each undeployed controller entry with a
        /// non-blank engine id, and appends an undeployed/deployed summary to details. It fails
        /// with a reason if the reflected fields are missing or the controller or its list cannot
        /// be read.
        /// </summary>
        private static bool TryGetControllerState(
            MissionSiegeEnginesLogic logic,
            BattleSideEnum side,
            Dictionary<string, int> available,
            List<string> details,
            out string reason)
        {
            reason = "";
            if (SiegeControllerUndeployedWeaponsField == null ||
                SiegeControllerDeployedWeaponsField == null)
            {
                reason = "controller-reflection-missing";
                return false;
            }

            IMissionSiegeWeaponsController controller = logic.GetSiegeWeaponsController(side);
            if (controller == null)
            {
                reason = $"controller-missing:{side}";
                return false;
            }

            if (!(SiegeControllerUndeployedWeaponsField.GetValue(controller) is IEnumerable<MissionSiegeWeapon> undeployed))
            {
                reason = $"controller-undeployed-unavailable:{side}";
                return false;
            }

            int undeployedCount = 0;
            foreach (MissionSiegeWeapon weapon in undeployed)
            {
                string stringId = weapon?.Type?.StringId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(stringId))
                {
                    continue;
                }

                string key = BuildControllerEngineKey(side, stringId);
                available.TryGetValue(key, out int current);
                available[key] = current + 1;
                undeployedCount++;
            }

            int deployedCount = 0;
            // The deployed count feeds only the topology summary, not the availability pool.
            if (SiegeControllerDeployedWeaponsField.GetValue(controller) is System.Collections.IDictionary deployed)
            {
                deployedCount = deployed.Count;
            }

            details.Add($"{side}:undeployed={undeployedCount}:deployed={deployedCount}");
            return true;
        }

        /// <summary>
        /// Checks that the weapon's controller lists its destruction component as deployed and that
        /// it has an engine id, then returns that engine to the pool. The side comes from the
        /// destruction component and is None when there is none.
        /// </summary>
        private static bool TryValidatePlannedDisband(
            MissionSiegeEnginesLogic logic,
            SiegeWeapon weapon,
            Dictionary<string, int> available,
            out string reason)
        {
            reason = "";
            BattleSideEnum side = weapon.DestructionComponent?.BattleSide ?? BattleSideEnum.None;
            IMissionSiegeWeaponsController controller = logic.GetSiegeWeaponsController(side);
            if (controller == null)
            {
                reason = $"controller-missing-for-disband:{side}:{DescribeMissionObject(weapon)}";
                return false;
            }

            if (!(SiegeControllerDeployedWeaponsField?.GetValue(controller) is System.Collections.IDictionary deployed))
            {
                reason = $"controller-deployed-unavailable-for-disband:{side}:{DescribeMissionObject(weapon)}";
                return false;
            }

            if (weapon.DestructionComponent == null || !deployed.Contains(weapon.DestructionComponent))
            {
                reason = $"controller-deployed-missing-for-disband:{side}:{DescribeMissionObject(weapon)}";
                return false;
            }

            string engineId = GetSiegeEngineId(weapon);
            if (string.IsNullOrWhiteSpace(engineId))
            {
                reason = $"missing-engine-for-disband:{side}:{DescribeMissionObject(weapon)}";
                return false;
            }

            string key = BuildControllerEngineKey(side, engineId);
            available.TryGetValue(key, out int current);
            available[key] = current + 1;
            return true;
        }

        /// <summary>
        /// True if any slot in the packet belongs to the side; a null slot array counts as none.
        /// </summary>
        private static bool PacketIncludesSide(BattleSiegeDeploymentStatePacket packet, BattleSideEnum side)
        {
            foreach (SiegeDeploymentSlotEntry slot in packet.Slots ?? Array.Empty<SiegeDeploymentSlotEntry>())
            {
                if (slot.BattleSide == (byte)side)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With BattleSideEnum.Attacker and engine id X, the key is "Attacker:X"; a null id gives
        /// "Attacker:".
        /// </summary>
        private static string BuildControllerEngineKey(BattleSideEnum side, string engineId)
        {
            return $"{side}:{engineId ?? ""}";
        }

        /// <summary>
        /// An empty result means no engine type. Preflight rejects both deploys and disbands that
        /// have one.
        /// </summary>
        private static string GetSiegeEngineId(SiegeWeapon weapon)
        {
            return weapon.GetSiegeEngineType()?.StringId ?? "";
        }

        private static string DescribeDeploymentSlot(SiegeDeploymentSlotEntry slot)
        {
            return string.Format(
                "side={0},pointType={1},dp={2},weaponSide={3},engine={4},type={5}",
                (BattleSideEnum)slot.BattleSide,
                (DeploymentPoint.DeploymentPointType)slot.DeploymentPointType,
                slot.DeploymentPointMissionObjectId,
                (BehaviorSide)slot.WeaponSide,
                slot.SiegeEngineTypeId ?? "",
                slot.WeaponTypeName ?? "");
        }

        private static string DescribeDeploymentPoint(DeploymentPoint point)
        {
            return $"side={point.Side},pointType={point.GetDeploymentPointType()},dp={point.Id.Id}";
        }

        private static string BuildDeploymentTopologySummary(List<string> controllerDetails, int disbandCount, int deployCount)
        {
            return $"controllers=[{string.Join(",", controllerDetails)}];plannedDisbands={disbandCount};plannedDeploys={deployCount}";
        }

        /// <summary>
        /// Disbands each deployed point whose side appears in the packet but which is not among the
        /// validated desired points. Points on sides the packet does not mention keep their
        /// weapons.
        /// </summary>
        private void DisbandUnexpectedDeploymentPoints(
            BattleSiegeDeploymentStatePacket packet,
            HashSet<DeploymentPoint> desiredPoints)
        {
            Mission mission = Mission;
            if (mission == null)
            {
                return;
            }

            var desiredSides = new HashSet<byte>();
            foreach (SiegeDeploymentSlotEntry slot in packet.Slots ?? Array.Empty<SiegeDeploymentSlotEntry>())
            {
                desiredSides.Add(slot.BattleSide);
            }

            foreach (DeploymentPoint point in mission.ActiveMissionObjects.FindAllWithType<DeploymentPoint>())
            {
                if (!point.IsDeployed ||
                    point.DeployedWeapon == null ||
                    !desiredSides.Contains((byte)point.Side) ||
                    desiredPoints.Contains(point))
                {
                    continue;
                }

                SynchedMissionObject currentWeapon = point.DeployedWeapon;
                point.Disband();
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] disbanded unexpected point side={point.Side} " +
                    $"pointType={point.GetDeploymentPointType()} weaponSide={GetWeaponSide(currentWeapon)} " +
                    $"weapon={DescribeMissionObject(currentWeapon)}");
            }
        }

        /// <summary>
        /// Makes one point hold the slot's weapon. It returns true when the point already holds it
        /// or after swapping, and false when the point or a matching deployable weapon cannot be
        /// found.
        /// </summary>
        private bool ApplyDeploymentSlot(SiegeDeploymentSlotEntry slot)
        {
            DeploymentPoint point = FindDeploymentPoint(slot);
            if (point == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] missing deployment point side={(BattleSideEnum)slot.BattleSide} " +
                    $"pointType={(DeploymentPoint.DeploymentPointType)slot.DeploymentPointType} " +
                    $"weaponSide={(BehaviorSide)slot.WeaponSide} dp={slot.DeploymentPointMissionObjectId}");
                return false;
            }

            SiegeWeapon desiredWeapon = FindDeployableWeapon(point, slot);
            if (desiredWeapon == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] missing deployable weapon dp={point.Id.Id} " +
                    $"type={slot.WeaponTypeName} engine={slot.SiegeEngineTypeId} " +
                    $"weaponSide={(BehaviorSide)slot.WeaponSide}");
                return false;
            }

            if (point.IsDeployed && ReferenceEquals(point.DeployedWeapon, desiredWeapon))
            {
                return true;
            }

            // A different weapon is disbanded first, so the point is empty before Deploy.
            if (point.IsDeployed && point.DeployedWeapon != null)
            {
                SynchedMissionObject currentWeapon = point.DeployedWeapon;
                point.Disband();
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DEPLOY] disbanded mismatched point dp={point.Id.Id} " +
                    $"old={DescribeMissionObject(currentWeapon)}");
            }

            point.Deploy(desiredWeapon);
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE SIEGE DEPLOY] deployed dp={point.Id.Id} side={point.Side} " +
                $"pointType={point.GetDeploymentPointType()} weaponSide={GetWeaponSide(desiredWeapon)} " +
                $"weapon={DescribeMissionObject(desiredWeapon)}");
            return true;
        }

        /// <summary>
        /// Builds a packet for every siege object. A forced pass sends them all, while a heartbeat
        /// sends only those ShouldSend reports as changed. The batch log is written on forced
        /// passes or after LogHeartbeatIntervalSec, and only when something was sent.
        /// </summary>
        private void BroadcastAllObjects(string reason, bool force)
        {
            int sent = 0;
            foreach (BattleSiegeObjectStatePacket packet in EnumerateObjectPackets(reason))
            {
                if (force || ShouldSend(packet))
                {
                    SendPacket(packet, reason);
                    sent++;
                }
            }

            if (force || _logAccumulator >= LogHeartbeatIntervalSec)
            {
                if (sent > 0)
                {
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE SIEGE OBJECT] sent batch reason={reason} count={sent} " +
                        "scene=" + (Mission?.SceneName ?? "(none)"));
                    _logAccumulator = 0f;
                }
            }
        }

        /// <summary>
        /// Compares the packet's quantized snapshot with the last one sent for the same key, and
        /// records it when it differs. Frame fields are not in the snapshot, so a frame change
        /// alone does not trigger a heartbeat send.
        /// </summary>
        private bool ShouldSend(BattleSiegeObjectStatePacket packet)
        {
            var key = ObjectKey.FromPacket(packet);
            var snapshot = ObjectSnapshot.FromPacket(packet);
            if (_lastSentByObject.TryGetValue(key, out ObjectSnapshot last) && last.Equals(snapshot))
            {
                return false;
            }

            _lastSentByObject[key] = snapshot;
            return true;
        }

        /// <summary>
        /// Stamps a fresh sequence number and the reason, records the snapshot, broadcasts
        /// reliably, then writes the edge and parity logs.
        /// </summary>
        private void SendPacket(BattleSiegeObjectStatePacket packet, string reason)
        {
            if (CoopSession.Server == null)
            {
                return;
            }

            packet.SequenceNumber = ++_sequence;
            packet.Reason = reason ?? string.Empty;
            // Recorded again here because forced sends bypass ShouldSend; without this the first
            // heartbeat would resend every object.
            _lastSentByObject[ObjectKey.FromPacket(packet)] = ObjectSnapshot.FromPacket(packet);
            byte[] payload = PacketSerializer.SerializeSpNativeBattleSiegeObjectState(packet);
            CoopSession.Server.BroadcastRawReliable(payload);
            LogHostObjectEdge(packet);
            LogHostDestructibleParity(packet);
        }

        /// <summary>
        /// Sends every object to one peer without the change filter. It returns the count
        /// delivered, and attempted counts all packets built, so the caller can detect partial
        /// failure.
        /// </summary>
        private int SendAllObjectsToPeer(int peerId, string reason, out int attempted)
        {
            attempted = 0;
            if (CoopSession.Server == null)
            {
                return 0;
            }

            int sent = 0;
            foreach (BattleSiegeObjectStatePacket packet in EnumerateObjectPackets(reason))
            {
                attempted++;
                if (SendPacketToPeer(peerId, packet, reason))
                {
                    sent++;
                }
            }

            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE SIEGE BASELINE] replay objects peerId={peerId} sent={sent} attempted={attempted} " +
                "scene=" + (Mission?.SceneName ?? "(none)") + " reason=" + reason);
            return sent;
        }

        /// <summary>
        /// Takes its number from the same _sequence as broadcasts, but does not touch
        /// _lastSentByObject.
        /// </summary>
        private bool SendPacketToPeer(int peerId, BattleSiegeObjectStatePacket packet, string reason)
        {
            if (CoopSession.Server == null)
            {
                return false;
            }

            packet.SequenceNumber = ++_sequence;
            packet.Reason = reason ?? string.Empty;
            byte[] payload = PacketSerializer.SerializeSpNativeBattleSiegeObjectState(packet);
            return CoopSession.Server.SendToPeerReliableOrdered(peerId, payload);
        }

        /// <summary>
        /// Logs the host's send of a ram, gate or destructible. Non-heartbeat sends and interesting
        /// states are logged every time. Other heartbeat sends are logged for the first 40, then
        /// once every 120 packets.
        /// </summary>
        private void LogHostObjectEdge(BattleSiegeObjectStatePacket packet)
        {
            if (packet.ObjectKind != KindBatteringRam &&
                packet.ObjectKind != KindCastleGate &&
                packet.ObjectKind != KindDestructible)
            {
                return;
            }

            // "Interesting" means a ram that has arrived, a gate that is open or destroyed, or a
            // destructible that is destroyed or past state 0.
            bool shouldLog =
                !string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal) ||
                (packet.ObjectKind == KindBatteringRam && packet.Bool1) ||
                (packet.ObjectKind == KindCastleGate && (packet.Bool1 || packet.Bool2)) ||
                (packet.ObjectKind == KindDestructible && (packet.Bool2 || packet.State > 0));

            if (!shouldLog && _hostObjectEdgeLogCount >= 40 && _hostObjectEdgeLogCount % 120 != 0)
            {
                _hostObjectEdgeLogCount++;
                return;
            }

            _hostObjectEdgeLogCount++;
            string detail = DescribePacketObject(packet);
            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE SIEGE OBJECT] edge kind={packet.ObjectKind} id={packet.MissionObjectId} " +
                $"createdAtRuntime={packet.CreatedAtRuntime} reason={packet.Reason ?? ""} " +
                $"state={packet.State} open={packet.Bool1} destroyed={packet.Bool2} " +
                $"hp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} distance={packet.Distance:0.00} " +
                $"arrived={packet.Bool1} forceId={packet.ForceMissionObjectId} {detail}");
        }

        /// <summary>
        /// Client only. Packets are buffered while the mission is inactive, dropped on a scene
        /// mismatch or a non-newer per-object sequence, and otherwise applied to the local object
        /// of the same id, runtime flag and kind. The sequence is recorded only after the
        /// kind-specific apply succeeds.
        /// </summary>
        private void ApplyPacket(BattleSiegeObjectStatePacket packet)
        {
            if (CoopSession.IsHost)
            {
                return;
            }

            if (!IsActiveForThisMission())
            {
                PendingPackets.Enqueue(packet);
                return;
            }

            if (!string.IsNullOrEmpty(packet.SceneName) &&
                !string.Equals(packet.SceneName, Mission?.SceneName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE OBJECT] ignored scene mismatch packetScene={packet.SceneName} " +
                    $"localScene={Mission?.SceneName ?? "(none)"} kind={packet.ObjectKind} id={packet.MissionObjectId}");
                return;
            }

            // The key includes the kind, so a destructible and a gate sharing an id keep
            // independent sequences.
            var key = ObjectKey.FromPacket(packet);
            if (_lastAppliedSequenceByObject.TryGetValue(key, out ushort lastSequence) &&
                !IsNewerSequence(packet.SequenceNumber, lastSequence))
            {
                return;
            }

            MissionObject missionObject = FindObject(packet);
            if (missionObject == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE OBJECT] no local object kind={packet.ObjectKind} " +
                    $"id={packet.MissionObjectId} createdAtRuntime={packet.CreatedAtRuntime} seq={packet.SequenceNumber}");
                LogMissingLocalDestructibleParity(packet);
                return;
            }

            // stage names the step that was running, so the failure log shows which kind-specific
            // apply threw.
            string stage = "start";
            try
            {
                switch (packet.ObjectKind)
                {
                    case KindDestructible:
                        stage = "destructible";
                        ApplyDestructible((DestructableComponent)missionObject, packet);
                        break;
                    case KindCastleGate:
                        stage = "gate";
                        ApplyGate((CastleGate)missionObject, packet);
                        break;
                    case KindBatteringRam:
                        stage = "ram";
                        ApplyRam((BatteringRam)missionObject, packet);
                        break;
                    case KindSiegeTower:
                        stage = "tower";
                        ApplyTower((SiegeTower)missionObject, packet);
                        break;
                    case KindRangedSiegeWeapon:
                        stage = "ranged";
                        ApplyRangedSiegeWeapon((RangedSiegeWeapon)missionObject, packet);
                        break;
                    case KindStonePile:
                        stage = "stonePile";
                        ApplyStonePile((StonePile)missionObject, packet);
                        break;
                    default:
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE SIEGE OBJECT] ignored unknown kind={packet.ObjectKind} id={packet.MissionObjectId}");
                        return;
                }

                // Not reached when the apply throws, so a failed packet does not raise the bar for
                // the next one.
                _lastAppliedSequenceByObject[key] = packet.SequenceNumber;
                if (!string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE OBJECT] applied reason={packet.Reason ?? ""} seq={packet.SequenceNumber} " +
                        $"kind={packet.ObjectKind} id={packet.MissionObjectId} createdAtRuntime={packet.CreatedAtRuntime} " +
                        $"state={packet.State} forceId={packet.ForceMissionObjectId} " +
                        $"hp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} dist={packet.Distance:0.00}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE OBJECT] apply failed stage={stage} kind={packet.ObjectKind} " +
                    $"id={packet.MissionObjectId} seq={packet.SequenceNumber} {DescribePacketObject(packet)}: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Lazily yields one packet per siege object in mission order. The type tests run in a
        /// fixed order and the first match wins, so an object that passes several tests is sent
        /// under one kind only.
        /// </summary>
        private IEnumerable<BattleSiegeObjectStatePacket> EnumerateObjectPackets(string reason)
        {
            foreach (MissionObject missionObject in EnumerateMissionObjects())
            {
                if (missionObject is DestructableComponent destructible)
                {
                    yield return BuildDestructiblePacket(destructible, reason);
                    continue;
                }

                if (missionObject is CastleGate gate)
                {
                    yield return BuildGatePacket(gate, reason);
                    continue;
                }

                if (missionObject is BatteringRam ram)
                {
                    yield return BuildRamPacket(ram, reason);
                    continue;
                }

                if (missionObject is SiegeTower tower)
                {
                    yield return BuildTowerPacket(tower, reason);
                    continue;
                }

                if (missionObject is RangedSiegeWeapon rangedSiegeWeapon)
                {
                    yield return BuildRangedSiegeWeaponPacket(rangedSiegeWeapon, reason);
                    continue;
                }

                if (missionObject is StonePile stonePile)
                {
                    yield return BuildStonePilePacket(stonePile, reason);
                }
            }
        }

        /// <summary>
        /// State is the reflected destruction state index, and ForceMissionObjectId the runtime id
        /// of the current state entity's script, or -1.
        /// </summary>
        private BattleSiegeObjectStatePacket BuildDestructiblePacket(DestructableComponent destructible, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(destructible, KindDestructible, reason);
            packet.State = GetDestructionState(destructible);
            packet.ForceMissionObjectId = GetCurrentStateMissionObjectId(destructible);
            packet.Bool2 = destructible.IsDestroyed;
            packet.HitPoint = destructible.HitPoint;
            packet.MaxHitPoint = destructible.MaxHitPoint;
            return packet;
        }

        /// <summary>
        /// Bool1 carries open and Bool2 destroyed. Hit points come from the gate's destruction
        /// component when present and stay 0 otherwise.
        /// </summary>
        private BattleSiegeObjectStatePacket BuildGatePacket(CastleGate gate, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(gate, KindCastleGate, reason);
            packet.State = (int)gate.State;
            packet.Bool1 = gate.IsGateOpen;
            packet.Bool2 = gate.IsDestroyed;
            DestructableComponent destructible = gate.DestructionComponent;
            if (destructible != null)
            {
                packet.HitPoint = destructible.HitPoint;
                packet.MaxHitPoint = destructible.MaxHitPoint;
            }
            return packet;
        }

        /// <summary>
        /// Bool1 carries arrival and Distance the path-tracker distance (0 without a movement
        /// component). The global frame is included so the client can snap position.
        /// </summary>
        private BattleSiegeObjectStatePacket BuildRamPacket(BatteringRam ram, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(ram, KindBatteringRam, reason);
            packet.State = (int)ram.State;
            packet.Bool1 = ram.HasArrivedAtTarget;
            packet.Bool2 = ram.IsDestroyed;
            packet.Distance = ram.MovementComponent?.GetTotalDistanceTraveledForPathTracker() ?? 0f;
            DestructableComponent destructible = ram.DestructionComponent;
            if (destructible != null)
            {
                packet.HitPoint = destructible.HitPoint;
                packet.MaxHitPoint = destructible.MaxHitPoint;
            }
            SetFrame(ref packet, ram);
            return packet;
        }

        /// <summary>
        /// Like the ram packet, plus the reflected fall angular speed.
        /// </summary>
        private BattleSiegeObjectStatePacket BuildTowerPacket(SiegeTower tower, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(tower, KindSiegeTower, reason);
            packet.State = (int)tower.State;
            packet.Bool1 = tower.HasArrivedAtTarget;
            packet.Bool2 = tower.IsDestroyed;
            packet.Distance = tower.MovementComponent?.GetTotalDistanceTraveledForPathTracker() ?? 0f;
            packet.FallAngularSpeed = GetTowerFallAngularSpeed(tower);
            DestructableComponent destructible = tower.DestructionComponent;
            if (destructible != null)
            {
                packet.HitPoint = destructible.HitPoint;
                packet.MaxHitPoint = destructible.MaxHitPoint;
            }
            SetFrame(ref packet, tower);
            return packet;
        }

        /// <summary>
        /// Carries state, ammo, the reflected projectile index (-1 if unreadable) and the target
        /// direction and release angle (0 if unreadable).
        /// </summary>
        private BattleSiegeObjectStatePacket BuildRangedSiegeWeaponPacket(RangedSiegeWeapon weapon, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(weapon, KindRangedSiegeWeapon, reason);
            packet.State = (int)weapon.State;
            packet.Bool2 = weapon.IsDestroyed;
            packet.AmmoCount = weapon.AmmoCount;
            packet.ProjectileIndex = GetRangedProjectileIndex(weapon);
            packet.TargetDirection = GetReflectedFloat(RangedWeaponTargetDirectionField, weapon);
            packet.TargetReleaseAngle = GetReflectedFloat(RangedWeaponTargetReleaseAngleField, weapon);
            DestructableComponent destructible = weapon.DestructionComponent;
            if (destructible != null)
            {
                packet.HitPoint = destructible.HitPoint;
                packet.MaxHitPoint = destructible.MaxHitPoint;
            }
            return packet;
        }

        private BattleSiegeObjectStatePacket BuildStonePilePacket(StonePile stonePile, string reason)
        {
            BattleSiegeObjectStatePacket packet = BuildBasePacket(stonePile, KindStonePile, reason);
            packet.Bool2 = stonePile.IsDestroyed;
            packet.AmmoCount = stonePile.AmmoCount;
            return packet;
        }

        /// <summary>
        /// Common header. ForceMissionObjectId defaults to -1, meaning none, for kinds that do not
        /// use it.
        /// </summary>
        private BattleSiegeObjectStatePacket BuildBasePacket(MissionObject missionObject, byte kind, string reason)
        {
            return new BattleSiegeObjectStatePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                SceneName = Mission?.SceneName ?? string.Empty,
                MissionObjectId = missionObject.Id.Id,
                CreatedAtRuntime = missionObject.Id.CreatedAtRuntime,
                ObjectKind = kind,
                ForceMissionObjectId = -1,
                Reason = reason ?? string.Empty
            };
        }

        /// <summary>
        /// Copies hit points first. If the packet says state &gt; 0 and setting the hit points just
        /// made the object destroyed, the destroyed callback is fired. The destruction level is
        /// then set when the packet's state is above 0 and differs. A state of 0 never reverts the
        /// level.
        /// </summary>
        private void ApplyDestructible(DestructableComponent destructible, BattleSiegeObjectStatePacket packet)
        {
            int beforeState = GetDestructionState(destructible);
            int beforeForceId = GetCurrentStateMissionObjectId(destructible);
            bool beforeDestroyed = destructible.IsDestroyed;
            float beforeHp = destructible.HitPoint;

            destructible.HitPoint = packet.HitPoint;

            bool invokedOnDestroyedSideEffects = false;
            // IsDestroyed is read again after the hit points are set, so the callback runs only on
            // the transition this packet caused.
            if (packet.State > 0 && !beforeDestroyed && destructible.IsDestroyed)
            {
                invokedOnDestroyedSideEffects = TryInvokeDestructibleOnDestroyed(destructible, packet);
            }

            if (packet.State > 0 && packet.State != beforeState)
            {
                // Uses the packet's force id and a maximum blow magnitude with zero vectors, so
                // the level change carries no hit direction.
                destructible.SetDestructionLevel(
                    packet.State,
                    packet.ForceMissionObjectId,
                    DestructableComponent.MaxBlowMagnitude,
                    Vec3.Zero,
                    Vec3.Zero,
                    true);
            }

            int afterState = GetDestructionState(destructible);
            int afterForceId = GetCurrentStateMissionObjectId(destructible);
            bool afterDestroyed = destructible.IsDestroyed;
            LogClientDestructibleParity(
                packet,
                destructible,
                beforeState,
                beforeForceId,
                beforeDestroyed,
                beforeHp,
                afterState,
                afterForceId,
                afterDestroyed);

            if (ShouldLogDestructibleApply(packet, beforeState, beforeDestroyed, beforeHp, afterState, afterDestroyed))
            {
                _destructibleApplyLogCount++;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DESTRUCTIBLE] apply seq={packet.SequenceNumber} id={packet.MissionObjectId} " +
                    $"createdAtRuntime={packet.CreatedAtRuntime} reason={packet.Reason ?? ""} " +
                    $"packetState={packet.State} packetDestroyed={packet.Bool2} " +
                    $"packetHp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} " +
                    $"beforeState={beforeState} beforeDestroyed={beforeDestroyed} beforeHp={beforeHp:0.0} beforeForceId={beforeForceId} " +
                    $"afterState={afterState} afterDestroyed={afterDestroyed} afterHp={destructible.HitPoint:0.0} afterForceId={afterForceId} " +
                    $"destroyedEvent={invokedOnDestroyedSideEffects} " +
                    $"name={GetEntityName(destructible)} guid={GetEntityGuid(destructible)}");
            }
        }

        /// <summary>
        /// Reads the non-public OnDestroyed delegate and calls it with null and empty arguments,
        /// since the client has no real blow. It returns false when the delegate is absent or
        /// throws, and logs the failure instead of propagating it.
        /// </summary>
        private bool TryInvokeDestructibleOnDestroyed(DestructableComponent destructible, BattleSiegeObjectStatePacket packet)
        {
            try
            {
                if (!(DestructibleOnDestroyedField?.GetValue(destructible) is DestructableComponent.OnHitTakenAndDestroyedDelegate onDestroyed))
                {
                    return false;
                }

                MissionWeapon weapon = MissionWeapon.Invalid;
                onDestroyed(destructible, null, ref weapon, null, 0);
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE SIEGE DESTRUCTIBLE] invoked destroyed side-effects " +
                    $"id={packet.MissionObjectId} state={packet.State} hp={packet.HitPoint:0.0} " +
                    $"reason={packet.Reason} name={GetEntityName(destructible)} guid={GetEntityGuid(destructible)}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE DESTRUCTIBLE] destroyed side-effects failed " +
                    $"id={packet.MissionObjectId} state={packet.State} hp={packet.HitPoint:0.0}: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens or closes the door toward the packet's state. Any desired state other than Open or
        /// Closed triggers no door call.
        /// </summary>
        private void ApplyGate(CastleGate gate, BattleSiegeObjectStatePacket packet)
        {
            var desired = (CastleGate.GateState)packet.State;
            CastleGate.GateState current = gate.State;

            // Destroyed gates are not toggled; the destructible packet carries their damage state.
            if (packet.Bool2)
            {
                if (_gateApplyLogCount < 40 || _gateApplyLogCount % 120 == 0)
                {
                    _gateApplyLogCount++;
                    DiagnosticLog2.WriteLine(
                        "[CLIENT SPNATIVE SIEGE GATE] skip native door toggle for destroyed gate " +
                        $"id={packet.MissionObjectId} current={current} desired={desired} hp={packet.HitPoint:0.0}");
                }
                return;
            }

            if (desired == current)
            {
                return;
            }

            if (desired == CastleGate.GateState.Open)
            {
                gate.OpenDoor();
            }
            else if (desired == CastleGate.GateState.Closed)
            {
                gate.CloseDoor();
            }
            if (_gateApplyLogCount < 40 || _gateApplyLogCount % 120 == 0)
            {
                _gateApplyLogCount++;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE GATE] applied gate state id={packet.MissionObjectId} " +
                    $"current={current} desired={desired} destroyed={packet.Bool2} hp={packet.HitPoint:0.0}");
            }
        }

        /// <summary>
        /// Sets the ram state (out-of-range values become Stable), corrects the travelled distance,
        /// then mirrors arrival. previousArrival is read before any change so the arrival mirror
        /// can detect a flip.
        /// </summary>
        private void ApplyRam(BatteringRam ram, BattleSiegeObjectStatePacket packet)
        {
            bool previousArrival = ram.HasArrivedAtTarget;
            ram.State = ClampRamState(packet.State);
            ApplyMoveableSiegeWeaponDistance(ram, ram.MovementComponent, packet);
            ApplyClientMovableSiegeArrival(ram, ram.MovementComponent, previousArrival, packet);
        }

        /// <summary>
        /// Same steps as ApplyRam, with the fall angular speed written first and the state assigned
        /// last.
        /// </summary>
        private void ApplyTower(SiegeTower tower, BattleSiegeObjectStatePacket packet)
        {
            bool previousArrival = tower.HasArrivedAtTarget;
            SiegeTowerFallAngularSpeedField?.SetValue(tower, packet.FallAngularSpeed);
            ApplyMoveableSiegeWeaponDistance(tower, tower.MovementComponent, packet);
            ApplyClientMovableSiegeArrival(tower, tower.MovementComponent, previousArrival, packet);
            tower.State = ClampTowerState(packet.State);
        }

        /// <summary>
        /// Copies the host's arrival flag through the native setter, only when it differs from the
        /// value before this packet. A stopwatch times the setter, and a slow call (10 ms or more)
        /// is always logged, as is any arrival.
        /// </summary>
        private void ApplyClientMovableSiegeArrival(
            MissionObject missionObject,
            SiegeWeaponMovementComponent movement,
            bool previousArrival,
            BattleSiegeObjectStatePacket packet)
        {
            if (previousArrival == packet.Bool1)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            string path = "native-setter";
            try
            {
                if (missionObject is BatteringRam ram)
                {
                    ram.HasArrivedAtTarget = packet.Bool1;
                    return;
                }

                if (missionObject is SiegeTower tower)
                {
                    tower.HasArrivedAtTarget = packet.Bool1;
                    return;
                }

                // Reached only for a type that is neither ram nor tower; the finally block still
                // logs the path.
                path = "unsupported";
            }
            finally
            {
                sw.Stop();
                if (packet.Bool1 || _arrivalApplyLogCount < 20 || sw.ElapsedMilliseconds >= 10)
                {
                    _arrivalApplyLogCount++;
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE OBJECT] arrival-mirror kind={packet.ObjectKind} " +
                        $"id={packet.MissionObjectId} path={path} previous={previousArrival} arrived={packet.Bool1} " +
                        $"distance={movement?.GetTotalDistanceTraveledForPathTracker() ?? 0f:0.00} " +
                        $"elapsedMs={sw.ElapsedMilliseconds}");
                }
            }
        }

        /// <summary>
        /// Without a movement component only the frame is copied. A plain heartbeat with a small
        /// error sets the client distance and snaps the frame only if it drifted; otherwise the
        /// tracker distance and target frame are reset and the frame is forced. Example: client
        /// 10.0, host 14.5 gives error 4.5 ≥ 3, a hard correction.
        /// </summary>
        private void ApplyMoveableSiegeWeaponDistance(
            MissionObject missionObject,
            SiegeWeaponMovementComponent movement,
            BattleSiegeObjectStatePacket packet)
        {
            if (movement == null)
            {
                ApplyFrame(missionObject, packet);
                return;
            }

            float beforeDistance = movement.GetTotalDistanceTraveledForPathTracker();
            float error = packet.Distance - beforeDistance;
            // The soft path needs all four conditions: not arrived, not destroyed, reason
            // "heartbeat", and an error below MoveableSiegeWeaponHardCorrectionDistance.
            if (!packet.Bool1 &&
                !packet.Bool2 &&
                string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal) &&
                Math.Abs(error) < MoveableSiegeWeaponHardCorrectionDistance)
            {
                movement.SetDistanceTraveledAsClient(packet.Distance);
                bool softFrameApplied = ApplyMovableSiegeFrameIfDrifted(
                    missionObject,
                    packet,
                    false,
                    out float softOriginError,
                    out float softForwardDot);
                LogMovableSiegeProgress(
                    packet,
                    beforeDistance,
                    movement.GetTotalDistanceTraveledForPathTracker(),
                    softFrameApplied ? "soft-distance-frame" : "soft-distance",
                    softFrameApplied,
                    softOriginError,
                    softForwardDot);
                return;
            }

            var sw = Stopwatch.StartNew();
            string path = packet.Bool1 ? "arrival-distance-frame" : "set-distance-frame";

            // The distance is set before the target frame is recomputed, so the path tracker's
            // frame reflects the host's distance before the host frame is forced on top.
            movement.SetTotalDistanceTraveledForPathTracker(packet.Distance);
            movement.SetTargetFrameForPathTracker();
            bool frameApplied = ApplyMovableSiegeFrameIfDrifted(
                missionObject,
                packet,
                true,
                out float frameOriginError,
                out float frameForwardDot);
            sw.Stop();
            float afterDistance = movement.GetTotalDistanceTraveledForPathTracker();

            if (_movementHardCorrectionLogCount < 20 || _movementHardCorrectionLogCount % 60 == 0)
            {
                _movementHardCorrectionLogCount++;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE OBJECT] hard-correct movement kind={packet.ObjectKind} " +
                    $"id={packet.MissionObjectId} reason={packet.Reason ?? ""} arrived={packet.Bool1} " +
                    $"destroyed={packet.Bool2} current={beforeDistance:0.00} host={packet.Distance:0.00} " +
                    $"error={error:0.00} path={path} elapsedMs={sw.ElapsedMilliseconds}");
            }

            LogMovableSiegeProgress(
                packet,
                beforeDistance,
                afterDistance,
                path,
                frameApplied,
                frameOriginError,
                frameForwardDot);
        }

        /// <summary>
        /// Logs distance before and after correction for rams and towers only. A plain heartbeat
        /// for a moving, intact object is logged at most once per LogHeartbeatIntervalSec, while
        /// arrivals, destructions and other reasons are always logged.
        /// </summary>
        private void LogMovableSiegeProgress(
            BattleSiegeObjectStatePacket packet,
            float distanceBefore,
            float distanceAfter,
            string path,
            bool frameApplied = false,
            float frameOriginError = 0f,
            float frameForwardDot = 1f)
        {
            if (packet.ObjectKind != KindBatteringRam && packet.ObjectKind != KindSiegeTower)
            {
                return;
            }

            var key = ObjectKey.FromPacket(packet);
            float now = Mission?.CurrentTime ?? 0f;
            if (string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal) &&
                !packet.Bool1 &&
                !packet.Bool2 &&
                _lastMovementProgressLogTimeByObject.TryGetValue(key, out float lastLog) &&
                now - lastLog < LogHeartbeatIntervalSec)
            {
                return;
            }

            _lastMovementProgressLogTimeByObject[key] = now;
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE SIEGE OBJECT] move-progress kind={packet.ObjectKind} " +
                $"id={packet.MissionObjectId} reason={packet.Reason ?? ""} path={path} " +
                $"arrived={packet.Bool1} destroyed={packet.Bool2} state={packet.State} " +
                $"before={distanceBefore:0.00} after={distanceAfter:0.00} host={packet.Distance:0.00} " +
                $"errorBefore={packet.Distance - distanceBefore:0.00} errorAfter={packet.Distance - distanceAfter:0.00} " +
                $"hasFrame={packet.HasFrame} frameApplied={frameApplied} frameOriginError={frameOriginError:0.00} " +
                $"frameForwardDot={frameForwardDot:0.000}");
        }

        /// <summary>
        /// Writes state (out-of-range values become 0), target direction and angle, and also sets
        /// the current direction and angle to those targets so no rotation is left to run. The
        /// entity is then updated, ammo is clamped to 0..StartingAmmoCount, and the projectile
        /// entity is swapped if the index exists locally.
        /// </summary>
        private static void ApplyRangedSiegeWeapon(RangedSiegeWeapon weapon, BattleSiegeObjectStatePacket packet)
        {
            int state = ClampRangedState(packet.State);
            RangedWeaponStateField?.SetValue(weapon, (RangedSiegeWeapon.WeaponState)state);
            RangedWeaponTargetDirectionField?.SetValue(weapon, packet.TargetDirection);
            RangedWeaponTargetReleaseAngleField?.SetValue(weapon, packet.TargetReleaseAngle);
            RangedWeaponCurrentDirectionField?.SetValue(weapon, packet.TargetDirection);
            RangedWeaponCurrentReleaseAngleField?.SetValue(weapon, packet.TargetReleaseAngle);
            RangedWeaponApplyCurrentDirectionToEntityMethod?.Invoke(weapon, Array.Empty<object>());

            // Example: starting ammo 5 and packet ammo 7 gives 5; a negative starting ammo is
            // treated as 0.
            int startingAmmo = Math.Max(0, weapon.StartingAmmoCount);
            weapon.SetAmmo(ClampInt(packet.AmmoCount, 0, startingAmmo));
            // A negative index (unread on the host) or one beyond the local projectile entity
            // count leaves the current projectile as it is.
            if (packet.ProjectileIndex >= 0 && packet.ProjectileIndex < CountProjectileEntities(weapon))
            {
                weapon.ChangeProjectileEntityClient(packet.ProjectileIndex);
            }
        }

        /// <summary>
        /// Only ammo is copied, clamped to 0..StartingAmmoCount; the destroyed flag in the packet
        /// is not applied.
        /// </summary>
        private static void ApplyStonePile(StonePile stonePile, BattleSiegeObjectStatePacket packet)
        {
            int startingAmmo = Math.Max(0, stonePile.StartingAmmoCount);
            stonePile.SetAmmo(ClampInt(packet.AmmoCount, 0, startingAmmo));
        }

        /// <summary>
        /// Client only. Buffered while inactive; dropped on scene mismatch, an old per-source
        /// sequence, a disabled replay key or a missing local source. It then rebuilds the
        /// missile's item, position, direction and orientation and adds it locally with no shooter
        /// and no impact script, and records success or counts the failure.
        /// </summary>
        private void ApplyProjectilePacket(BattleSiegeProjectileSpawnPacket packet)
        {
            if (CoopSession.IsHost)
            {
                return;
            }

            if (!IsActiveForThisMission())
            {
                EnqueuePendingProjectile(packet);
                return;
            }

            if (!string.IsNullOrEmpty(packet.SceneName) &&
                !string.Equals(packet.SceneName, Mission?.SceneName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE PROJECTILE] ignored scene mismatch packetScene={packet.SceneName} " +
                    $"localScene={Mission?.SceneName ?? "(none)"} id={packet.SourceMissionObjectId}");
                return;
            }

            // Kind 5 matches KindRangedSiegeWeapon. The key lives in a separate dictionary from
            // object-state sequences, so the two counters never compare against each other.
            var key = new ObjectKey
            {
                Kind = 5,
                MissionObjectId = packet.SourceMissionObjectId,
                CreatedAtRuntime = packet.SourceCreatedAtRuntime
            };
            if (_lastAppliedProjectileSequenceByObject.TryGetValue(key, out ushort lastSequence) &&
                !IsNewerSequence(packet.SequenceNumber, lastSequence))
            {
                return;
            }

            ProjectileReplayKey replayKey = ProjectileReplayKey.FromPacket(packet, Mission?.SceneName ?? string.Empty);
            if (IsProjectileReplayDisabled(replayKey, packet))
            {
                return;
            }

            RangedSiegeWeapon source = FindRangedWeapon(packet.SourceMissionObjectId, packet.SourceCreatedAtRuntime);
            if (source == null)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE PROJECTILE] no local source id={packet.SourceMissionObjectId} " +
                    $"createdAtRuntime={packet.SourceCreatedAtRuntime} seq={packet.SequenceNumber}");
                return;
            }

            string stage = "resolve-item";
            try
            {
                ItemObject item = Game.Current?.ObjectManager.GetObject<ItemObject>(packet.MissileItemStringId);
                if (item == null)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE PROJECTILE] reject missing item={packet.MissileItemStringId} " +
                        $"source={packet.SourceMissionObjectId}");
                    return;
                }

                var position = new Vec3(packet.PositionX, packet.PositionY, packet.PositionZ);
                var direction = new Vec3(packet.DirectionX, packet.DirectionY, packet.DirectionZ);
                // Same degenerate-speed test as the host, plus BaseSpeed must exceed 0.01.
                if (packet.Speed <= 0.01f || direction.LengthSquared < 0.0001f)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE PROJECTILE] reject bad speed={packet.Speed:0.00} " +
                        $"source={packet.SourceMissionObjectId}");
                    return;
                }

                if (packet.BaseSpeed <= 0.01f)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE PROJECTILE] reject bad baseSpeed={packet.BaseSpeed:0.00} " +
                        $"source={packet.SourceMissionObjectId} seq={packet.SequenceNumber}");
                    return;
                }

                stage = "resolve-shooter";
                // The resolved shooter is used only in the log; AddCustomMissile below receives a
                // null shooter.
                Agent resolvedShooter = ResolveSiegeProjectileShooter(packet, source);
                bool resolvedShooterUsable = resolvedShooter != null && resolvedShooter.IsActive();
                var orientation = new Mat3
                {
                    s = new Vec3(packet.OrientationSx, packet.OrientationSy, packet.OrientationSz),
                    f = new Vec3(packet.OrientationFx, packet.OrientationFy, packet.OrientationFz),
                    u = new Vec3(packet.OrientationUx, packet.OrientationUy, packet.OrientationUz)
                };
                // Orthonormalized because the nine floats come from the network and need not form
                // a clean rotation.
                orientation.Orthonormalize();

                stage = "add-custom-missile";
                // Set just before the native call and cleared in finally, so the broadcast hook
                // stays off for exactly this call even if it throws.
                _isReplayingSiegeProjectile = true;
                bool logProjectileApply = _projectileApplyLogCount < 20 || _projectileApplyLogCount % 60 == 0;
                if (logProjectileApply)
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE PROJECTILE] replay-enter seq={packet.SequenceNumber} " +
                        $"source={packet.SourceMissionObjectId} {DescribeRangedWeapon(source)} item={packet.MissileItemStringId} " +
                        $"baseSpeed={packet.BaseSpeed:0.00} speed={packet.Speed:0.00} addRigidBody={packet.AddRigidBody} " +
                        "mode=visual-only impactScript=null");
                }

                Mission.AddCustomMissile(
                    null,
                    new MissionWeapon(item, null, null, 1),
                    position,
                    direction,
                    orientation,
                    packet.BaseSpeed,
                    packet.Speed,
                    packet.AddRigidBody,
                    null);

                // A success removes the failure record, so two failures must occur without a
                // success between them to disable the key.
                _lastAppliedProjectileSequenceByObject[key] = packet.SequenceNumber;
                _projectileReplayFailures.Remove(replayKey);
                if (logProjectileApply)
                {
                    _projectileApplyLogCount++;
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE SIEGE PROJECTILE] replayed seq={packet.SequenceNumber} " +
                        $"source={packet.SourceMissionObjectId} {DescribeRangedWeapon(source)} shooter={packet.ShooterAgentIndex} " +
                        $"resolvedShooter={(resolvedShooter != null ? resolvedShooter.Index.ToString() : "null")} " +
                        $"resolvedShooterUsable={resolvedShooterUsable} mode=visual-only impactScript=null " +
                        $"item={packet.MissileItemStringId} speed={packet.Speed:0.00}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE PROJECTILE] replay failed stage={stage} " +
                    $"source={packet.SourceMissionObjectId} seq={packet.SequenceNumber} item={packet.MissileItemStringId} " +
                    $"scene={replayKey.SceneName}: {ex.GetType().Name}: {ex.Message}");
                // Only a NullReferenceException from the add-missile stage counts toward
                // disabling; other failures are logged and retried on later packets.
                if (stage == "add-custom-missile" && ex is NullReferenceException)
                {
                    NoteProjectileReplayFailure(replayKey, packet, source, ex);
                }
            }
            finally
            {
                _isReplayingSiegeProjectile = false;
            }
        }

        /// <summary>
        /// Returns true and counts a skip when the key is disabled. Skips are logged on the 1st,
        /// the 10th, every 60th, or once mission time passes NextSkipLogTime, which then moves 5 s
        /// ahead.
        /// </summary>
        private bool IsProjectileReplayDisabled(
            ProjectileReplayKey key,
            BattleSiegeProjectileSpawnPacket packet)
        {
            if (!_projectileReplayFailures.TryGetValue(key, out ProjectileReplayFailure state) ||
                !state.IsDisabled)
            {
                return false;
            }

            state.SkipCount++;
            float now = Mission?.CurrentTime ?? 0f;
            if (state.SkipCount == 1 || state.SkipCount == 10 || state.SkipCount % 60 == 0 || now >= state.NextSkipLogTime)
            {
                state.NextSkipLogTime = now + ProjectileReplaySkipAggregateLogIntervalSec;
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE SIEGE PROJECTILE] replay skipped disabled " +
                    $"source={packet.SourceMissionObjectId} createdAtRuntime={packet.SourceCreatedAtRuntime} " +
                    $"sourceDetail={state.SourceDetail ?? "unknown"} item={packet.MissileItemStringId} " +
                    $"scene={key.SceneName} seq={packet.SequenceNumber} skips={state.SkipCount} " +
                    $"failures={state.FailureCount} disabledAt={state.DisabledAtTime:0.00}");
            }

            // ProjectileReplayFailure is a struct, so the changed copy must be stored back or the
            // skip count and log time would be lost.
            _projectileReplayFailures[key] = state;
            return true;
        }

        /// <summary>
        /// Increments the failure count and records times and a source description. When the count
        /// reaches ProjectileReplayDisableFailureThreshold (2), it marks the key disabled, logs
        /// once, and schedules the first skip log 5 s later.
        /// </summary>
        private void NoteProjectileReplayFailure(
            ProjectileReplayKey key,
            BattleSiegeProjectileSpawnPacket packet,
            RangedSiegeWeapon source,
            Exception ex)
        {
            // A missing key yields a default struct with all counts at zero, so the first failure
            // starts from 0.
            _projectileReplayFailures.TryGetValue(key, out ProjectileReplayFailure state);
            state.FailureCount++;
            state.LastFailureTime = Mission?.CurrentTime ?? 0f;
            if (state.FirstFailureTime <= 0f)
            {
                state.FirstFailureTime = state.LastFailureTime;
            }

            state.SourceDetail = source != null ? DescribeRangedWeapon(source) : "source=null";
            if (state.IsDisabled || state.FailureCount < ProjectileReplayDisableFailureThreshold)
            {
                _projectileReplayFailures[key] = state;
                return;
            }

            state.IsDisabled = true;
            state.DisabledAtTime = state.LastFailureTime;
            state.NextSkipLogTime = state.DisabledAtTime + ProjectileReplaySkipAggregateLogIntervalSec;
            _projectileReplayFailures[key] = state;

            DiagnosticLog2.WriteLine(
                "[CLIENT SPNATIVE SIEGE PROJECTILE] replay disabled " +
                $"source={packet.SourceMissionObjectId} createdAtRuntime={packet.SourceCreatedAtRuntime} " +
                $"sourceDetail={state.SourceDetail} item={packet.MissileItemStringId} scene={key.SceneName} " +
                $"mission={Mission?.SceneName ?? "(none)"} battleId={packet.BattleId ?? ""} " +
                $"failures={state.FailureCount} lastSeq={packet.SequenceNumber} reason={ex.GetType().Name}:{ex.Message}");
        }

        /// <summary>
        /// Maps the host's agent index through the client behavior, then the spectator behavior.
        /// 65535, or an index neither knows, falls back to the source weapon's pilot, which may be
        /// null.
        /// </summary>
        private static Agent ResolveSiegeProjectileShooter(
            BattleSiegeProjectileSpawnPacket packet,
            RangedSiegeWeapon source)
        {
            if (packet.ShooterAgentIndex != ushort.MaxValue)
            {
                Agent resolved = SpNativeBattleClientMissionBehavior.Instance?.GetAgentByHostIndex(packet.ShooterAgentIndex);
                if (resolved != null)
                {
                    return resolved;
                }

                resolved = SpNativeBattleSpectatorMissionBehavior.Instance?.GetAgentByHostIndex(packet.ShooterAgentIndex);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            return source.PilotAgent;
        }

        /// <summary>
        /// Linear scan over all mission objects for a matching id and runtime flag whose type fits
        /// the packet's kind. A same-id object of another type is skipped.
        /// </summary>
        private MissionObject FindObject(BattleSiegeObjectStatePacket packet)
        {
            foreach (MissionObject missionObject in EnumerateMissionObjects())
            {
                if (missionObject.Id.Id != packet.MissionObjectId ||
                    missionObject.Id.CreatedAtRuntime != packet.CreatedAtRuntime)
                {
                    continue;
                }

                switch (packet.ObjectKind)
                {
                    case KindDestructible:
                        if (missionObject is DestructableComponent) return missionObject;
                        break;
                    case KindCastleGate:
                        if (missionObject is CastleGate) return missionObject;
                        break;
                    case KindBatteringRam:
                        if (missionObject is BatteringRam) return missionObject;
                        break;
                    case KindSiegeTower:
                        if (missionObject is SiegeTower) return missionObject;
                        break;
                    case KindRangedSiegeWeapon:
                        if (missionObject is RangedSiegeWeapon) return missionObject;
                        break;
                    case KindStonePile:
                        if (missionObject is StonePile) return missionObject;
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a log fragment naming the local object; any exception becomes a short error tag
        /// so logging cannot break an apply.
        /// </summary>
        private string DescribePacketObject(BattleSiegeObjectStatePacket packet)
        {
            try
            {
                MissionObject missionObject = FindObject(packet);
                if (missionObject == null)
                {
                    return "object=missing";
                }

                string stateId = missionObject is DestructableComponent destructible
                    ? GetCurrentStateMissionObjectId(destructible).ToString()
                    : "n/a";
                return
                    "objectName=" + GetEntityName(missionObject) +
                    " objectGuid=" + GetEntityGuid(missionObject) +
                    " currentStateId=" + stateId;
            }
            catch (Exception ex)
            {
                return "object=describe-error:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// For the first 80 logged applies, a destructible apply is logged if it is not a
        /// heartbeat, is past state 0, is destroyed, or changed state, destroyed flag or hit points
        /// by more than 0.01. After that, only destroyed packets or state and destroyed-flag
        /// changes are logged.
        /// </summary>
        private bool ShouldLogDestructibleApply(
            BattleSiegeObjectStatePacket packet,
            int beforeState,
            bool beforeDestroyed,
            float beforeHp,
            int afterState,
            bool afterDestroyed)
        {
            if (_destructibleApplyLogCount < 80)
            {
                return packet.ObjectKind == KindDestructible &&
                    (!string.Equals(packet.Reason, "heartbeat", StringComparison.Ordinal) ||
                        packet.State > 0 ||
                        packet.Bool2 ||
                        beforeState != afterState ||
                        beforeDestroyed != afterDestroyed ||
                        Math.Abs(beforeHp - packet.HitPoint) > 0.01f);
            }

            return packet.Bool2 || beforeDestroyed != afterDestroyed || beforeState != afterState;
        }

        /// <summary>
        /// The host passes the packet's own values as both before and after, so only the focus
        /// test, a destroyed flag or a state above 0 can make this log.
        /// </summary>
        private void LogHostDestructibleParity(BattleSiegeObjectStatePacket packet)
        {
            if (packet.ObjectKind != KindDestructible)
            {
                return;
            }

            if (!(FindObject(packet) is DestructableComponent destructible))
            {
                return;
            }

            if (!ShouldLogDestructibleParity(
                packet,
                destructible,
                packet.State,
                packet.Bool2,
                packet.HitPoint,
                packet.State,
                packet.Bool2))
            {
                return;
            }

            _hostDestructibleParityLogCount++;
            string focus = GetDestructibleFocusTag(packet, destructible);
            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE SIEGE DESTRUCTIBLE PARITY] send seq={packet.SequenceNumber} reason={packet.Reason ?? ""} " +
                $"focus={focus} id={packet.MissionObjectId} createdAtRuntime={packet.CreatedAtRuntime} " +
                $"packetState={packet.State} packetDestroyed={packet.Bool2} " +
                $"packetHp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} " +
                $"packetForceId={packet.ForceMissionObjectId} local={DescribeDestructibleState(destructible)} " +
                $"object={DescribeMissionObject(destructible)} battleId={CoopSession.SpNativeBattleId ?? "(none)"} " +
                $"time={(Mission != null ? Mission.CurrentTime.ToString("0.000") : "none")} " +
                $"scene={Mission?.SceneName ?? "(none)"}");
        }

        /// <summary>
        /// Logs the client's before and after values for one destructible apply, under the shared
        /// parity cap.
        /// </summary>
        private void LogClientDestructibleParity(
            BattleSiegeObjectStatePacket packet,
            DestructableComponent destructible,
            int beforeState,
            int beforeForceId,
            bool beforeDestroyed,
            float beforeHp,
            int afterState,
            int afterForceId,
            bool afterDestroyed)
        {
            if (!ShouldLogDestructibleParity(
                packet,
                destructible,
                beforeState,
                beforeDestroyed,
                beforeHp,
                afterState,
                afterDestroyed))
            {
                return;
            }

            _clientDestructibleParityLogCount++;
            string focus = GetDestructibleFocusTag(packet, destructible);
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE SIEGE DESTRUCTIBLE PARITY] apply seq={packet.SequenceNumber} reason={packet.Reason ?? ""} " +
                $"focus={focus} id={packet.MissionObjectId} createdAtRuntime={packet.CreatedAtRuntime} " +
                $"packetState={packet.State} packetDestroyed={packet.Bool2} " +
                $"packetHp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} " +
                $"packetForceId={packet.ForceMissionObjectId} beforeState={beforeState} beforeDestroyed={beforeDestroyed} " +
                $"beforeHp={beforeHp:0.0} beforeForceId={beforeForceId} afterState={afterState} afterDestroyed={afterDestroyed} " +
                $"afterHp={destructible.HitPoint:0.0}/{destructible.MaxHitPoint:0.0} afterForceId={afterForceId} " +
                $"object={DescribeMissionObject(destructible)} battleId={CoopSession.SpNativeBattleId ?? "(none)"} " +
                $"time={(Mission != null ? Mission.CurrentTime.ToString("0.000") : "none")} " +
                $"scene={Mission?.SceneName ?? "(none)"}");
        }

        /// <summary>
        /// Logs a packet that found no local object, but only for the fixed report ids and while
        /// the client parity count is under 240.
        /// </summary>
        private void LogMissingLocalDestructibleParity(BattleSiegeObjectStatePacket packet)
        {
            if (packet.ObjectKind != KindDestructible ||
                !IsKnownReportDestructibleId(packet.MissionObjectId) ||
                _clientDestructibleParityLogCount >= 240)
            {
                return;
            }

            _clientDestructibleParityLogCount++;
            DiagnosticLog2.WriteLine(
                $"[CLIENT SPNATIVE SIEGE DESTRUCTIBLE PARITY] missing-local seq={packet.SequenceNumber} reason={packet.Reason ?? ""} " +
                $"focus=report-id id={packet.MissionObjectId} createdAtRuntime={packet.CreatedAtRuntime} " +
                $"packetState={packet.State} packetDestroyed={packet.Bool2} " +
                $"packetHp={packet.HitPoint:0.0}/{packet.MaxHitPoint:0.0} " +
                $"packetForceId={packet.ForceMissionObjectId} battleId={CoopSession.SpNativeBattleId ?? "(none)"} " +
                $"time={(Mission != null ? Mission.CurrentTime.ToString("0.000") : "none")} " +
                $"scene={Mission?.SceneName ?? "(none)"}");
        }

        /// <summary>
        /// Capped at 240 logs per role. Below the cap, a focused object or any meaningful change is
        /// logged.
        /// </summary>
        private bool ShouldLogDestructibleParity(
            BattleSiegeObjectStatePacket packet,
            DestructableComponent destructible,
            int beforeState,
            bool beforeDestroyed,
            float beforeHp,
            int afterState,
            bool afterDestroyed)
        {
            int logCount = CoopSession.IsHost ? _hostDestructibleParityLogCount : _clientDestructibleParityLogCount;
            if (logCount >= 240)
            {
                return false;
            }

            bool focused = IsFocusedDestructible(packet, destructible);
            bool meaningfulStateChange =
                packet.Bool2 ||
                packet.State > 0 ||
                beforeState != afterState ||
                beforeDestroyed != afterDestroyed ||
                Math.Abs(beforeHp - packet.HitPoint) > 0.01f;

            return focused || meaningfulStateChange;
        }

        /// <summary>
        /// Focused means one of the fixed report ids, or an entity name containing barricade,
        /// battlement or merlon, ignoring case.
        /// </summary>
        private static bool IsFocusedDestructible(BattleSiegeObjectStatePacket packet, DestructableComponent destructible)
        {
            if (IsKnownReportDestructibleId(packet.MissionObjectId))
            {
                return true;
            }

            string name = GetEntityName(destructible);
            return ContainsIgnoreCase(name, "barricade") ||
                ContainsIgnoreCase(name, "battlement") ||
                ContainsIgnoreCase(name, "merlon");
        }

        /// <summary>
        /// Returns the same categories as IsFocusedDestructible as a tag, and "edge" for everything
        /// else.
        /// </summary>
        private static string GetDestructibleFocusTag(BattleSiegeObjectStatePacket packet, DestructableComponent destructible)
        {
            if (IsKnownReportDestructibleId(packet.MissionObjectId))
            {
                return "report-id";
            }

            string name = GetEntityName(destructible);
            if (ContainsIgnoreCase(name, "barricade")) return "barricade";
            if (ContainsIgnoreCase(name, "battlement")) return "battlement";
            if (ContainsIgnoreCase(name, "merlon")) return "merlon";
            return "edge";
        }

        /// <summary>
        /// Fixed set of three ids used only to steer parity logging.
        /// </summary>
        private static bool IsKnownReportDestructibleId(int id)
        {
            return id == 631 || id == 637 || id == 643;
        }

        /// <summary>
        /// A null value never matches.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string fragment)
        {
            return value != null && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string DescribeDestructibleState(DestructableComponent destructible)
        {
            return $"state={GetDestructionState(destructible)} " +
                $"destroyed={destructible.IsDestroyed} " +
                $"hp={destructible.HitPoint:0.0}/{destructible.MaxHitPoint:0.0} " +
                $"forceId={GetCurrentStateMissionObjectId(destructible)}";
        }

        /// <summary>
        /// Linear scan for the ranged weapon with this id and runtime flag; null when absent.
        /// </summary>
        private RangedSiegeWeapon FindRangedWeapon(int id, bool createdAtRuntime)
        {
            foreach (MissionObject missionObject in EnumerateMissionObjects())
            {
                if (missionObject is RangedSiegeWeapon weapon &&
                    missionObject.Id.Id == id &&
                    missionObject.Id.CreatedAtRuntime == createdAtRuntime)
                {
                    return weapon;
                }
            }

            return null;
        }

        /// <summary>
        /// Only points of the slot's side and point type are considered. An exact id and runtime
        /// match returns at once; otherwise the nearest point with a matching deployable weapon is
        /// taken if its squared distance is at most 9. Example: slot at (10,0,0) and local point at
        /// (12,1,0) gives 5, a match; a point at (13,1,0) gives 10, no match.
        /// </summary>
        private DeploymentPoint FindDeploymentPoint(SiegeDeploymentSlotEntry slot)
        {
            Mission mission = Mission;
            if (mission == null)
            {
                return null;
            }

            DeploymentPoint bestPoint = null;
            float bestDistance = float.MaxValue;
            var packetPosition = new Vec3(slot.DeploymentPointX, slot.DeploymentPointY, slot.DeploymentPointZ);
            foreach (DeploymentPoint point in mission.ActiveMissionObjects.FindAllWithType<DeploymentPoint>())
            {
                if ((int)point.Side != slot.BattleSide ||
                    (byte)point.GetDeploymentPointType() != slot.DeploymentPointType)
                {
                    continue;
                }

                if (point.Id.Id == slot.DeploymentPointMissionObjectId &&
                    point.Id.CreatedAtRuntime == slot.DeploymentPointCreatedAtRuntime)
                {
                    return point;
                }

                if (FindDeployableWeapon(point, slot) == null)
                {
                    continue;
                }

                float distance = point.GameEntity.GlobalPosition.DistanceSquared(packetPosition);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestPoint = point;
                }
            }

            return bestPoint != null && bestDistance <= DeploymentPointFallbackMatchDistanceSquared ? bestPoint : null;
        }

        /// <summary>
        /// Returns the first deployable weapon matching the slot, cast to SiegeWeapon. A matching
        /// entry that is not a SiegeWeapon yields null without checking later entries.
        /// </summary>
        private static SiegeWeapon FindDeployableWeapon(DeploymentPoint point, SiegeDeploymentSlotEntry slot)
        {
            foreach (SynchedMissionObject weapon in point.DeployableWeapons)
            {
                if (weapon != null && WeaponMatchesSlot(weapon, slot))
                {
                    return weapon as SiegeWeapon;
                }
            }

            return null;
        }

        /// <summary>
        /// Requires an ordinally equal type name, an equal engine id when the slot has one, and an
        /// equal weapon side unless the slot's side is BehaviorSideNotSet, which matches any side.
        /// </summary>
        private static bool WeaponMatchesSlot(SynchedMissionObject weapon, SiegeDeploymentSlotEntry slot)
        {
            string weaponType = MissionSiegeWeaponsController.GetWeaponType(weapon)?.Name ?? weapon.GetType().Name;
            if (!string.Equals(weaponType, slot.WeaponTypeName ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(slot.SiegeEngineTypeId))
            {
                string engineId = (weapon as SiegeWeapon)?.GetSiegeEngineType()?.StringId ?? string.Empty;
                if (!string.Equals(engineId, slot.SiegeEngineTypeId, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            BehaviorSide weaponSide = GetWeaponSide(weapon);
            var expectedSide = (BehaviorSide)slot.WeaponSide;
            return expectedSide == BehaviorSide.BehaviorSideNotSet || weaponSide == expectedSide;
        }

        /// <summary>
        /// Iterates Mission.MissionObjects, yielding nothing when there is no mission. The
        /// deployment code uses ActiveMissionObjects instead.
        /// </summary>
        private IEnumerable<MissionObject> EnumerateMissionObjects()
        {
            var objects = base.Mission?.MissionObjects;
            if (objects == null)
            {
                yield break;
            }

            foreach (MissionObject missionObject in objects)
            {
                yield return missionObject;
            }
        }

        /// <summary>
        /// Logs every siege object once per behavior, the first time the mission is active. The
        /// type tests have no else, so an object that passes several tests is logged and counted
        /// under each.
        /// </summary>
        private void LogObjectsOnce(string reason)
        {
            if (_loggedObjectList || !IsActiveForThisMission())
            {
                return;
            }

            _loggedObjectList = true;
            int destructibles = 0;
            int gates = 0;
            int rams = 0;
            int towers = 0;
            int ranged = 0;
            int stonePiles = 0;

            foreach (MissionObject missionObject in EnumerateMissionObjects())
            {
                if (missionObject is DestructableComponent destructible)
                {
                    destructibles++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} destructible id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} hp={destructible.HitPoint:0.0}/{destructible.MaxHitPoint:0.0} " +
                        $"state={GetDestructionState(destructible)} destroyed={destructible.IsDestroyed} " +
                        $"currentStateId={GetCurrentStateMissionObjectId(destructible)}");
                }

                if (missionObject is CastleGate gate)
                {
                    gates++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} gate id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} state={gate.State} open={gate.IsGateOpen} " +
                        $"destroyed={gate.IsDestroyed}");
                }

                if (missionObject is BatteringRam ram)
                {
                    rams++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} ram id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} side={ram.WeaponSide} state={ram.State} " +
                        $"arrived={ram.HasArrivedAtTarget} distance={ram.MovementComponent?.GetTotalDistanceTraveledForPathTracker() ?? 0f:0.00} " +
                        $"destroyed={ram.IsDestroyed}");
                }

                if (missionObject is SiegeTower tower)
                {
                    towers++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} tower id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} side={tower.WeaponSide} state={tower.State} " +
                        $"arrived={tower.HasArrivedAtTarget} distance={tower.MovementComponent?.GetTotalDistanceTraveledForPathTracker() ?? 0f:0.00} " +
                        $"destroyed={tower.IsDestroyed}");
                }

                if (missionObject is RangedSiegeWeapon rangedSiegeWeapon)
                {
                    ranged++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} ranged id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} type={rangedSiegeWeapon.GetType().Name} " +
                        $"engine={rangedSiegeWeapon.GetSiegeEngineType()?.StringId ?? ""} state={rangedSiegeWeapon.State} " +
                        $"side={SafeSide(rangedSiegeWeapon)} pilot={DescribeAgent(rangedSiegeWeapon.PilotAgent)} " +
                        $"ammo={rangedSiegeWeapon.AmmoCount} destroyed={rangedSiegeWeapon.IsDestroyed}");
                }

                if (missionObject is StonePile stonePile)
                {
                    stonePiles++;
                    DiagnosticLog2.WriteLine(
                        $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} stonePile id={missionObject.Id.Id} " +
                        $"createdAtRuntime={missionObject.Id.CreatedAtRuntime} name={GetEntityName(missionObject)} " +
                        $"guid={GetEntityGuid(missionObject)} ammo={stonePile.AmmoCount} destroyed={stonePile.IsDestroyed}");
                }
            }

            DiagnosticLog2.WriteLine(
                $"[SPNATIVE SIEGE OBJECT] {RoleTag()} {reason} scene={Mission?.SceneName ?? "(none)"} " +
                $"destructibles={destructibles} gates={gates} rams={rams} towers={towers} " +
                $"ranged={ranged} stonePiles={stonePiles}");
        }

        /// <summary>
        /// Requires a native battle that is not a friendly duel, a mission with siege logic, and at
        /// least one syncable object. Sending, applying and draining all depend on this.
        /// </summary>
        private bool IsActiveForThisMission()
        {
            return CoopSession.InSpNativeBattle &&
                !CoopSession.InFriendlyPvpDuel &&
                Mission != null &&
                IsSiegeMission() &&
                HasAnyObject();
        }

        /// <summary>
        /// Either siege-engine logic or a siege deployment controller marks the mission as a siege.
        /// </summary>
        private bool IsSiegeMission()
        {
            return Mission?.GetMissionBehavior<MissionSiegeEnginesLogic>() != null ||
                Mission?.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
        }

        /// <summary>
        /// Stops at the first object of any synced type; a siege mission without any stays
        /// inactive.
        /// </summary>
        private bool HasAnyObject()
        {
            foreach (MissionObject missionObject in EnumerateMissionObjects())
            {
                if (missionObject is DestructableComponent ||
                    missionObject is CastleGate ||
                    missionObject is BatteringRam ||
                    missionObject is SiegeTower ||
                    missionObject is RangedSiegeWeapon ||
                    missionObject is StonePile)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops the oldest buffered missile until there is room. Example: with 128 queued, one is
        /// dropped and the new one makes 128 again.
        /// </summary>
        private static void EnqueuePendingProjectile(BattleSiegeProjectileSpawnPacket packet)
        {
            while (PendingProjectilePackets.Count >= MaxPendingProjectiles)
            {
                PendingProjectilePackets.Dequeue();
            }

            PendingProjectilePackets.Enqueue(packet);
        }

        /// <summary>
        /// Same drop-oldest rule with a cap of 8; the sequence check discards older mappings
        /// anyway.
        /// </summary>
        private static void EnqueuePendingDeployment(BattleSiegeDeploymentStatePacket packet)
        {
            while (PendingDeploymentPackets.Count >= MaxPendingDeploymentPackets)
            {
                PendingDeploymentPackets.Dequeue();
            }

            PendingDeploymentPackets.Enqueue(packet);
        }

        /// <summary>
        /// Finds the ranged weapon behind the ignored object, trying each step in turn: the object
        /// itself, a script on its entity, a script on the root entity, any script under the root,
        /// then any mission object whose root guid matches. Any exception is logged and counts as
        /// not found.
        /// </summary>
        private static bool TryResolveRangedSource(MissionObject missionObjectToIgnore, out RangedSiegeWeapon weapon)
        {
            weapon = null;
            if (missionObjectToIgnore == null)
            {
                return false;
            }

            if (missionObjectToIgnore is RangedSiegeWeapon direct)
            {
                weapon = direct;
                return true;
            }

            try
            {
                weapon = missionObjectToIgnore.GameEntity.GetFirstScriptOfType<RangedSiegeWeapon>();
                if (weapon != null)
                {
                    return true;
                }

                if (missionObjectToIgnore.GameEntity.Root.IsValid)
                {
                    weapon = missionObjectToIgnore.GameEntity.Root.GetFirstScriptOfType<RangedSiegeWeapon>();
                    if (weapon != null)
                    {
                        return true;
                    }

                    foreach (RangedSiegeWeapon candidate in missionObjectToIgnore.GameEntity.Root
                                 .CollectScriptComponentsIncludingChildrenRecursive<RangedSiegeWeapon>())
                    {
                        if (candidate != null)
                        {
                            weapon = candidate;
                            return true;
                        }
                    }
                }

                string rootGuid = GetRootGuid(missionObjectToIgnore);
                if (!string.IsNullOrEmpty(rootGuid))
                {
                    // Uses _instance because this method is static; with no instance the search is
                    // empty.
                    foreach (MissionObject missionObject in _instance?.EnumerateMissionObjects() ?? Array.Empty<MissionObject>())
                    {
                        if (missionObject is RangedSiegeWeapon candidate &&
                            string.Equals(GetRootGuid(candidate), rootGuid, StringComparison.Ordinal))
                        {
                            weapon = candidate;
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[SPNATIVE SIEGE PROJECTILE] source resolve failed id={missionObjectToIgnore.Id.Id}: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the reflected state index; 0 when the field is missing or not an int.
        /// </summary>
        private static int GetDestructionState(DestructableComponent destructible)
        {
            object value = DestructibleCurrentStateIndexField?.GetValue(destructible);
            return value is int state ? state : 0;
        }

        /// <summary>
        /// -1 when unreadable, which the client treats as leaving the projectile unchanged.
        /// </summary>
        private static int GetRangedProjectileIndex(RangedSiegeWeapon weapon)
        {
            object value = RangedWeaponProjectileIndexField?.GetValue(weapon);
            return value is int state ? state : -1;
        }

        private static float GetReflectedFloat(FieldInfo field, object instance)
        {
            object value = field?.GetValue(instance);
            return value is float state ? state : 0f;
        }

        /// <summary>
        /// Counts entities under the weapon tagged "projectile"; an exception counts as 0, so no
        /// index is applied.
        /// </summary>
        private static int CountProjectileEntities(RangedSiegeWeapon weapon)
        {
            try
            {
                return weapon.GameEntity
                    .CollectScriptComponentsWithTagIncludingChildrenRecursive<SynchedMissionObject>("projectile")
                    .Count;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE SIEGE OBJECT] projectile entity count failed id={weapon.Id.Id}: " +
                    ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the id of the first MissionObject script on the current state entity, but only
        /// if that object was created at runtime; otherwise -1.
        /// </summary>
        private static int GetCurrentStateMissionObjectId(DestructableComponent destructible)
        {
            MissionObject current = destructible.CurrentState?.GetFirstScriptOfType<MissionObject>();
            return current != null && current.Id.CreatedAtRuntime ? current.Id.Id : -1;
        }

        private static float GetTowerFallAngularSpeed(SiegeTower tower)
        {
            object value = SiegeTowerFallAngularSpeedField?.GetValue(tower);
            return value is float speed ? speed : 0f;
        }

        /// <summary>
        /// An invalid entity gives an empty name, and an exception gives a tagged string, so log
        /// lines can always be built.
        /// </summary>
        private static string GetEntityName(MissionObject missionObject)
        {
            try
            {
                return missionObject.GameEntity.IsValid ? missionObject.GameEntity.Name ?? "" : "";
            }
            catch (Exception ex)
            {
                return "name-error:" + ex.GetType().Name;
            }
        }

        private static string GetEntityGuid(MissionObject missionObject)
        {
            try
            {
                return missionObject.GameEntity.IsValid ? missionObject.GameEntity.GetGuid() ?? "" : "";
            }
            catch (Exception ex)
            {
                return "guid-error:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// An empty result means no root guid, which TryResolveRangedSource treats as unusable;
        /// failures are logged.
        /// </summary>
        private static string GetRootGuid(MissionObject missionObject)
        {
            try
            {
                if (missionObject.GameEntity.IsValid && missionObject.GameEntity.Root.IsValid)
                {
                    return missionObject.GameEntity.Root.GetGuid() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[SPNATIVE SIEGE OBJECT] root-guid lookup failed objectType=" +
                                 missionObject.GetType().Name + " error=" + ex.GetType().Name +
                                 ": " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds one log fragment from the weapon's class, engine id, side and pilot; a null
        /// weapon gives "source=null".
        /// </summary>
        private static string DescribeRangedWeapon(RangedSiegeWeapon weapon)
        {
            if (weapon == null)
            {
                return "source=null";
            }

            return "sourceType=" + weapon.GetType().Name +
                " engine=" + weapon.GetSiegeEngineType()?.StringId +
                " side=" + SafeSide(weapon) +
                " pilot=" + DescribeAgent(weapon.PilotAgent);
        }

        private static string SafeSide(RangedSiegeWeapon weapon)
        {
            try
            {
                return weapon.Side.ToString();
            }
            catch (Exception ex)
            {
                return "side-error:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Non-primary weapons report BehaviorSideNotSet, which the slot matcher treats as matching
        /// any side.
        /// </summary>
        private static BehaviorSide GetWeaponSide(SynchedMissionObject weapon)
        {
            return weapon is IPrimarySiegeWeapon primary ? primary.WeaponSide : BehaviorSide.BehaviorSideNotSet;
        }

        /// <summary>
        /// Log fragment with both ids, type, entity name, guid and root guid; a null object gives
        /// "null".
        /// </summary>
        private static string DescribeMissionObject(MissionObject missionObject)
        {
            if (missionObject == null)
            {
                return "null";
            }

            return $"id={missionObject.Id.Id} createdAtRuntime={missionObject.Id.CreatedAtRuntime} " +
                "type=" + missionObject.GetType().Name +
                " name=" + GetEntityName(missionObject) +
                " guid=" + GetEntityGuid(missionObject) +
                " rootGuid=" + GetRootGuid(missionObject);
        }

        /// <summary>
        /// Any exception while reading the agent becomes a tag, so log lines can always be built.
        /// </summary>
        private static string DescribeAgent(Agent agent)
        {
            if (agent == null)
            {
                return "null";
            }

            try
            {
                return $"idx={agent.Index} side={agent.Team?.Side.ToString() ?? "none"} " +
                    "char=" + (agent.Character?.StringId ?? "?");
            }
            catch (Exception ex)
            {
                return "agent-error:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Copies the entity's global frame, origin and three rotation axes, into the packet and
        /// sets HasFrame so the client knows the fields are valid.
        /// </summary>
        private static void SetFrame(ref BattleSiegeObjectStatePacket packet, MissionObject missionObject)
        {
            MatrixFrame frame = missionObject.GameEntity.GetGlobalFrame();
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

        /// <summary>
        /// Snaps the entity to the packet frame with its rotation orthonormalized; without a frame,
        /// nothing changes.
        /// </summary>
        private static void ApplyFrame(MissionObject missionObject, BattleSiegeObjectStatePacket packet)
        {
            if (!packet.HasFrame)
            {
                return;
            }

            MatrixFrame frame = BuildFrame(packet);
            frame.rotation.Orthonormalize();
            missionObject.GameEntity.SetGlobalFrame(frame);
        }

        /// <summary>
        /// Measures the origin distance and horizontal heading agreement between the entity and the
        /// packet frame. It snaps when forced or when either exceeds the thresholds. Example:
        /// origin off by 0.6 gives 0.36 ≥ 0.25, a snap; off by 0.4 with dot 0.999 gives no snap.
        /// </summary>
        private static bool ApplyMovableSiegeFrameIfDrifted(
            MissionObject missionObject,
            BattleSiegeObjectStatePacket packet,
            bool force,
            out float originError,
            out float forwardDot)
        {
            originError = 0f;
            forwardDot = 1f;
            if (!packet.HasFrame)
            {
                return false;
            }

            MatrixFrame current = missionObject.GameEntity.GetGlobalFrame();
            MatrixFrame desired = BuildFrame(packet);
            desired.rotation.Orthonormalize();
            originError = Distance(current.origin, desired.origin);
            forwardDot = HorizontalForwardDot(current.rotation.f, desired.rotation.f);

            if (!force &&
                originError * originError < MoveableSiegeWeaponFrameCorrectionDistanceSquared &&
                forwardDot >= MoveableSiegeWeaponFrameCorrectionForwardDot)
            {
                return false;
            }

            missionObject.GameEntity.SetGlobalFrame(desired);
            return true;
        }

        /// <summary>
        /// Starts from identity and fills origin and axes from the packet; callers orthonormalize
        /// the rotation before use.
        /// </summary>
        private static MatrixFrame BuildFrame(BattleSiegeObjectStatePacket packet)
        {
            MatrixFrame frame = MatrixFrame.Identity;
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
        /// Plain Euclidean distance; for example (0,0,0) to (3,4,0) gives 5.
        /// </summary>
        private static float Distance(Vec3 a, Vec3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Compares the forward vectors on the x-y plane only, so pitch is ignored. A near-vertical
        /// vector gives 1, treated as aligned. Example: (1,0,0.5) against (0,1,0) gives 0. The
        /// result is clamped to -1..1 against rounding.
        /// </summary>
        private static float HorizontalForwardDot(Vec3 a, Vec3 b)
        {
            double ax = a.x;
            double ay = a.y;
            double bx = b.x;
            double by = b.y;
            double ah = Math.Sqrt((ax * ax) + (ay * ay));
            double bh = Math.Sqrt((bx * bx) + (by * by));
            if (ah < 0.0001 || bh < 0.0001)
            {
                return 1f;
            }

            double dot = (ax * bx + ay * by) / (ah * bh);
            if (dot < -1.0)
            {
                return -1f;
            }

            if (dot > 1.0)
            {
                return 1f;
            }

            return (float)dot;
        }

        /// <summary>
        /// Out-of-range values fall back to Stable, so a corrupt value cannot produce an undefined
        /// enum.
        /// </summary>
        private static BatteringRam.RamState ClampRamState(int state)
        {
            return state < 0 || state >= 3 ? BatteringRam.RamState.Stable : (BatteringRam.RamState)state;
        }

        /// <summary>
        /// Values outside 0..3 fall back to Open.
        /// </summary>
        private static SiegeTower.GateState ClampTowerState(int state)
        {
            return state < 0 || state >= 4 ? SiegeTower.GateState.Open : (SiegeTower.GateState)state;
        }

        /// <summary>
        /// Values outside 0..8 fall back to 0 before the cast to WeaponState.
        /// </summary>
        private static int ClampRangedState(int state)
        {
            return state < 0 || state >= 9 ? 0 : state;
        }

        private static int ClampInt(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Treats the newer half of the 16-bit ring as ahead, so counters can wrap. Example:
        /// previous 65535 and incoming 2 gives (ushort)(2 - 65535) = 3 &lt; 32768, so newer;
        /// previous 200 and incoming 100 gives 65436, so older. Equal values are never newer.
        /// </summary>
        private static bool IsNewerSequence(ushort sequence, ushort previous)
        {
            return sequence != previous && unchecked((ushort)(sequence - previous)) < 32768;
        }

        /// <summary>
        /// Host is checked first, so a host that also reports spectator or client is logged as
        /// host.
        /// </summary>
        private static string RoleTag()
        {
            if (CoopSession.IsHost)
            {
                return "host";
            }

            if (CoopSession.IsSpectator)
            {
                return "spectator";
            }

            if (CoopSession.IsClient)
            {
                return "client";
            }

            return "unknown";
        }

        /// <summary>
        /// Identity of a synced object: kind, mission object id and runtime-created flag. It keys
        /// both the host's sent snapshots and the client's applied sequences.
        /// </summary>
        private struct ObjectKey : IEquatable<ObjectKey>
        {
            public byte Kind;
            public int MissionObjectId;
            public bool CreatedAtRuntime;

            public static ObjectKey FromPacket(BattleSiegeObjectStatePacket packet)
            {
                return new ObjectKey
                {
                    Kind = packet.ObjectKind,
                    MissionObjectId = packet.MissionObjectId,
                    CreatedAtRuntime = packet.CreatedAtRuntime
                };
            }

            public bool Equals(ObjectKey other)
            {
                return Kind == other.Kind && MissionObjectId == other.MissionObjectId && CreatedAtRuntime == other.CreatedAtRuntime;
            }

            public override bool Equals(object obj)
            {
                return obj is ObjectKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = Kind.GetHashCode();
                    hash = (hash * 397) ^ MissionObjectId;
                    hash = (hash * 397) ^ CreatedAtRuntime.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Identity for projectile replay failures. The scene name is compared and hashed ignoring
        /// case, so equal keys always hash equally.
        /// </summary>
        private struct ProjectileReplayKey : IEquatable<ProjectileReplayKey>
        {
            public int SourceMissionObjectId;
            public bool SourceCreatedAtRuntime;
            public string MissileItemStringId;
            public string SceneName;

            /// <summary>
            /// A packet without a scene name uses the local mission's scene, so failures still
            /// group per scene.
            /// </summary>
            public static ProjectileReplayKey FromPacket(BattleSiegeProjectileSpawnPacket packet, string fallbackSceneName)
            {
                return new ProjectileReplayKey
                {
                    SourceMissionObjectId = packet.SourceMissionObjectId,
                    SourceCreatedAtRuntime = packet.SourceCreatedAtRuntime,
                    MissileItemStringId = packet.MissileItemStringId ?? string.Empty,
                    SceneName = string.IsNullOrEmpty(packet.SceneName) ? (fallbackSceneName ?? string.Empty) : packet.SceneName
                };
            }

            public bool Equals(ProjectileReplayKey other)
            {
                return SourceMissionObjectId == other.SourceMissionObjectId &&
                    SourceCreatedAtRuntime == other.SourceCreatedAtRuntime &&
                    string.Equals(MissileItemStringId, other.MissileItemStringId, StringComparison.Ordinal) &&
                    string.Equals(SceneName, other.SceneName, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                return obj is ProjectileReplayKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = SourceMissionObjectId;
                    hash = (hash * 397) ^ SourceCreatedAtRuntime.GetHashCode();
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(MissileItemStringId ?? string.Empty);
                    hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(SceneName ?? string.Empty);
                    return hash;
                }
            }
        }

        /// <summary>
        /// Mutable per-key failure record. Being a struct, each change must be written back to the
        /// dictionary.
        /// </summary>
        private struct ProjectileReplayFailure
        {
            public int FailureCount;
            public int SkipCount;
            public bool IsDisabled;
            public float FirstFailureTime;
            public float LastFailureTime;
            public float DisabledAtTime;
            public float NextSkipLogTime;
            public string SourceDetail;
        }

        /// <summary>
        /// Result of the deployment preflight. Reject fills in the reason and topology and returns
        /// the same object, so failures can be returned in one expression. DesiredPoints is handed
        /// to the disband step.
        /// </summary>
        private sealed class DeploymentValidation
        {
            public bool IsValid;
            public int DisbandCount;
            public int DeployCount;
            public readonly HashSet<DeploymentPoint> DesiredPoints = new HashSet<DeploymentPoint>();
            public string FailureReason = "";
            public string Topology = "";

            public DeploymentValidation Reject(string reason, string topology)
            {
                IsValid = false;
                FailureReason = reason ?? "";
                Topology = topology ?? "";
                return this;
            }
        }

        /// <summary>
        /// Quantized copy of the packet fields that decide whether a heartbeat must resend an
        /// object; frame fields are left out.
        /// </summary>
        private struct ObjectSnapshot : IEquatable<ObjectSnapshot>
        {
            public int State;
            public int ForceMissionObjectId;
            public bool IsArrivedOrOpen;
            public bool IsDestroyed;
            public int HitPointUnits;
            public int MaxHitPointUnits;
            public int DistanceUnits;
            public int FallAngularSpeedUnits;
            public int AmmoCount;
            public int ProjectileIndex;
            public int TargetDirectionUnits;
            public int TargetReleaseAngleUnits;

            /// <summary>
            /// Resolutions: hit points 0.1, distance 0.05, fall speed 0.01, direction and release
            /// angle 0.001. Example: hit points 123.46 becomes 1235, so a change to 123.44 (1234)
            /// triggers a send while 123.48 (1235) does not.
            /// </summary>
            public static ObjectSnapshot FromPacket(BattleSiegeObjectStatePacket packet)
            {
                return new ObjectSnapshot
                {
                    State = packet.State,
                    ForceMissionObjectId = packet.ForceMissionObjectId,
                    IsArrivedOrOpen = packet.Bool1,
                    IsDestroyed = packet.Bool2,
                    HitPointUnits = Quantize(packet.HitPoint, 10f),
                    MaxHitPointUnits = Quantize(packet.MaxHitPoint, 10f),
                    DistanceUnits = Quantize(packet.Distance, 20f),
                    FallAngularSpeedUnits = Quantize(packet.FallAngularSpeed, 100f),
                    AmmoCount = packet.AmmoCount,
                    ProjectileIndex = packet.ProjectileIndex,
                    TargetDirectionUnits = Quantize(packet.TargetDirection, 1000f),
                    TargetReleaseAngleUnits = Quantize(packet.TargetReleaseAngle, 1000f)
                };
            }

            public bool Equals(ObjectSnapshot other)
            {
                return State == other.State &&
                    ForceMissionObjectId == other.ForceMissionObjectId &&
                    IsArrivedOrOpen == other.IsArrivedOrOpen &&
                    IsDestroyed == other.IsDestroyed &&
                    HitPointUnits == other.HitPointUnits &&
                    MaxHitPointUnits == other.MaxHitPointUnits &&
                    DistanceUnits == other.DistanceUnits &&
                    FallAngularSpeedUnits == other.FallAngularSpeedUnits &&
                    AmmoCount == other.AmmoCount &&
                    ProjectileIndex == other.ProjectileIndex &&
                    TargetDirectionUnits == other.TargetDirectionUnits &&
                    TargetReleaseAngleUnits == other.TargetReleaseAngleUnits;
            }

            public override bool Equals(object obj)
            {
                return obj is ObjectSnapshot other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = State;
                    hash = (hash * 397) ^ ForceMissionObjectId;
                    hash = (hash * 397) ^ IsArrivedOrOpen.GetHashCode();
                    hash = (hash * 397) ^ IsDestroyed.GetHashCode();
                    hash = (hash * 397) ^ HitPointUnits;
                    hash = (hash * 397) ^ MaxHitPointUnits;
                    hash = (hash * 397) ^ DistanceUnits;
                    hash = (hash * 397) ^ FallAngularSpeedUnits;
                    hash = (hash * 397) ^ AmmoCount;
                    hash = (hash * 397) ^ ProjectileIndex;
                    hash = (hash * 397) ^ TargetDirectionUnits;
                    hash = (hash * 397) ^ TargetReleaseAngleUnits;
                    return hash;
                }
            }

            /// <summary>
            /// Scales, then rounds to the nearest whole unit.
            /// </summary>
            private static int Quantize(float value, float scale)
            {
                return MathF.Round(value * scale);
            }
        }
    }
}
