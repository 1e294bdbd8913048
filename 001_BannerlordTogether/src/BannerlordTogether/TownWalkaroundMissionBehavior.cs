/*
 * Mirrors two co-op players who share a town scene, and reports the local player's presence, pose
 * and time-of-day to the TownWalkaroundSyncBehavior singleton. Each tick it sends the local pose
 * at most 15 times a second and drives an AI-controlled proxy agent toward the other player's
 * latest pose. Remote poses are buffered as a from/to pair stamped when consumed, then
 * interpolated. The blended pose is applied through steering targets, teleport corrections,
 * mounted sliding, weapon wielding, jump animations and stuck recovery. The proxy is rebuilt when
 * the remote hero data version or the mount state changes, and DespawnRemoteAgent resets all
 * per-proxy tracking together. The scene's time of day follows the remote player unless the local
 * entry owns it. Focusing the proxy replaces the conversation prompt with a trade prompt, and
 * interacting with it opens the trade menu.
 */
using System;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Packets;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    /// <summary>
    /// Its fields live for one mission and are reset in groups by DespawnRemoteAgent (proxy
    /// tracking) and RestoreLocalSceneTimeOfDayIfNeeded (time-of-day ownership).
    /// </summary>
    public class TownWalkaroundMissionBehavior : MissionLogic
    {
        public override MissionBehaviorType BehaviorType => MissionBehaviorType.Logic;

        /// <summary>
        /// A send interval of 1/15 s gives at most 15 pose packets per second. The timer is reset
        /// to zero rather than reduced by the interval, so leftover time is dropped and real
        /// intervals round up to whole frames.
        /// </summary>
        private const float PoseSendIntervalSeconds = 1f / 15f;
        /// <summary>
        /// These animation actions are played on the proxy's action channel 0 when a remote jump
        /// starts or ends. The forward variants are used while the pose reports movement.
        /// </summary>
        private static readonly ActionIndexCache JumpAction = ActionIndexCache.Create("act_jump");
        private static readonly ActionIndexCache JumpForwardAction = ActionIndexCache.Create("act_jump_forward");
        private static readonly ActionIndexCache JumpEndAction = ActionIndexCache.Create("act_jump_end");
        private static readonly ActionIndexCache JumpForwardEndAction = ActionIndexCache.Create("act_jump_forward_end");
        private const float SnapDistanceSquared = 3f * 3f;
        /// <summary>
        /// Squared distances avoid a square root per tick. 36 means a 6 m gap: at or beyond it the
        /// proxy is teleported, or, when sliding mounted, placed straight on the target instead of
        /// eased.
        /// </summary>
        private const float LargeCorrectionDistanceSquared = 6f * 6f;
        /// <summary>
        /// Stuck watching starts at 1.5 m (2.25 squared). Progress means the squared distance fell
        /// by more than 0.01 since the previous check, and 0.9 s without progress triggers a
        /// teleport.
        /// </summary>
        private const float StuckCorrectionDistanceSquared = 1.5f * 1.5f;
        private const float StuckProgressEpsilonSquared = 0.01f;
        private const float StuckTimeoutSeconds = 0.9f;
        /// <summary>
        /// This value is already squared, so 6 corresponds to about 2.45 m. If a run pose is shown
        /// with walk visuals beyond that gap for 0.35 s, stuck recovery teleports the proxy.
        /// </summary>
        private const float RunModeMismatchDistanceSquared = 6f;
        private const float RunModeMismatchTimeoutSeconds = 0.35f;
        /// <summary>
        /// Per-second easing rate for mounted sliding: each tick moves min(1, dt*8) of the
        /// remaining way. At 60 fps that is about 0.133.
        /// </summary>
        private const float MountedSlideLerpRate = 8f;
        /// <summary>
        /// Length of the entry window. If no active remote walkaround is seen within it, the local
        /// entry stops waiting to claim time-of-day ownership.
        /// </summary>
        private const float TimeOfDayEntryDecisionWindowSeconds = 1.25f;

        private Agent _remoteAgent;
        /// <summary>
        /// Interpolation endpoints: _toPose is the newest consumed remote pose and _fromPose the
        /// one before it. Both are null after a despawn.
        /// </summary>
        private TimedPose? _fromPose;
        private TimedPose? _toPose;
        private Vec3? _lastLocalPosition;
        private float _poseSendTimer;
        /// <summary>
        /// Sequence of the last remote packet copied into _toPose. It is compared by inequality, so
        /// any different sequence value advances the buffer, not only a larger one.
        /// </summary>
        private uint _lastConsumedRemotePoseSequence;
        /// <summary>
        /// Read only by the log throttle in ApplyRemotePose.
        /// </summary>
        private uint _lastAppliedRemotePoseSequence;
        /// <summary>
        /// These counters rise once per local jump start and once per mount or dismount. Many
        /// packets carry the same flags, and the counters let the receiver act once per event.
        /// </summary>
        private uint _localJumpSequence;
        private uint _localMountTransitionSequence;
        /// <summary>
        /// Holds the mount transition sequence whose mounted spawn came back without a horse. It
        /// blocks repeated rebuilds for that same sequence.
        /// </summary>
        private uint _lastFailedRemoteMountTransitionSequence;
        private uint _lastAppliedRemoteJumpSequence;
        /// <summary>
        /// int.MinValue means nothing has been applied yet, so the first pose always issues a wield
        /// or sheathe for each hand.
        /// </summary>
        private int _appliedPrimaryWieldedSlot = int.MinValue;
        private int _appliedOffhandWieldedSlot = int.MinValue;
        private int _appliedRemoteHeroDataVersion;
        /// <summary>
        /// -1 marks "no previous sample", which the next stuck check counts as progress.
        /// </summary>
        private float _lastRemoteTargetDistanceSquared = -1f;
        private float _remoteStuckTimer;
        private float _remoteRunMismatchTimer;
        private bool _loggedWaitingForRemotePose;
        private bool _wasLocalJumping;
        private bool _wasLocalMounted;
        private bool _remoteAgentSpawnedMounted;
        private bool _remoteJumpPresentationActive;
        /// <summary>
        /// Records whether the player is looking at the proxy as a trade target.
        /// UpdateRemoteTradeFocusState keeps it and conversation suppression in step.
        /// </summary>
        private bool _remoteTradeTargetFocused;
        /// <summary>
        /// Mirrors the last value passed to DisableStartConversation, so the call is only made when
        /// the wanted state changes.
        /// </summary>
        private bool _conversationSuppressedForRemoteTrade;
        /// <summary>
        /// Recomputed every tick from the settlement context, and cleared whenever the proxy is
        /// despawned.
        /// </summary>
        private bool _currentContextAllowsTradeInteraction;
        /// <summary>
        /// Set by OnRemoveBehavior or OnEndMission. Afterwards, focus updates and despawns only
        /// reset fields and make no engine calls on the proxy or the conversation logic.
        /// </summary>
        private bool _isMissionTearingDown;
        private bool _clearedRemoteTimeOfDayCacheForCurrentMission;
        /// <summary>
        /// Time-of-day ownership is decided once per mission entry in OnMissionTick. While the
        /// local entry owns it, remote time-of-day packets are not applied.
        /// </summary>
        private bool _localTimeOfDayOwnsCurrentMission;
        private bool _timeOfDayOwnershipResolvedForCurrentMission;
        /// <summary>
        /// True while the scene shows a remote time. RestoreLocalSceneTimeOfDayIfNeeded does
        /// nothing unless this is set.
        /// </summary>
        private bool _remoteTimeOfDayOverrideActive;
        private float _timeOfDayEntryDecisionTimer;
        private uint _lastAppliedRemoteTimeOfDaySequence;
        /// <summary>
        /// float.MinValue keeps the first remote packet from ever matching the duplicate check in
        /// ApplyRemoteSceneTimeOfDay.
        /// </summary>
        private float _lastAppliedRemoteTimeOfDayHours = float.MinValue;
        private bool _lastAppliedRemoteWithStorm;

        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();
            // Registers the callback that fills the focus prompt when the player looks at the
            // proxy.
            Mission?.FocusableObjectInformationProvider?.AddInfoCallback(GetRemoteTradeInteractionInfoTexts);
        }

        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);

            // With no active settlement context, or no sync singleton, everything remote is torn
            // down: trade focus is cleared, local scene time is restored and the proxy is removed.
            // Both branches do the same.
            if (!TownWalkaroundSyncBehavior.TryGetActiveMissionContext(out SettlementContext context))
            {
                _currentContextAllowsTradeInteraction = false;
                UpdateRemoteTradeFocusState(false);
                RestoreLocalSceneTimeOfDayIfNeeded();
                DespawnRemoteAgent("unknown");
                return;
            }

            TownWalkaroundSyncBehavior sync = TownWalkaroundSyncBehavior.Instance;
            if (sync == null)
            {
                _currentContextAllowsTradeInteraction = false;
                UpdateRemoteTradeFocusState(false);
                RestoreLocalSceneTimeOfDayIfNeeded();
                DespawnRemoteAgent("unknown");
                return;
            }

            _currentContextAllowsTradeInteraction = context.IsPlayerAllowed();
            bool remoteWalkaroundActive = sync.IsRemoteWalkaroundActiveFor(context.SettlementId(), context.LocationId(), context.SceneName());
            // Clients drop any remote time-of-day cached before this entry, once per entry.
            // RestoreLocalSceneTimeOfDayIfNeeded clears the flag again.
            if (!CoopSession.IsHost && !_clearedRemoteTimeOfDayCacheForCurrentMission)
            {
                sync.ClearRemoteTimeOfDayCache();
                _clearedRemoteTimeOfDayCacheForCurrentMission = true;
                DiagnosticLog2.LogFile("[TOWN-WALK] Cleared stale remote time-of-day cache for new mission entry");
            }

            sync.ReportActiveMissionPresence(context.SettlementId(), context.LocationId(), context.SceneName(), dt);
            // While the 1.25 s window is open, seeing an active remote walkaround settles
            // ownership. The local scene owns time only if ReportActiveMissionTimeOfDay returns
            // true. If the window closes first, local time is not owned, and remote time is
            // applied once it arrives. At 60 fps the window lasts about 75 ticks.
            if (!_timeOfDayOwnershipResolvedForCurrentMission)
            {
                _timeOfDayEntryDecisionTimer += dt;
                if (remoteWalkaroundActive)
                {
                    if (sync.ReportActiveMissionTimeOfDay(context.SettlementId(), context.LocationId(), context.SceneName(), remoteWalkaroundActive))
                    {
                        _localTimeOfDayOwnsCurrentMission = true;
                        RestoreLocalSceneTimeOfDayIfNeeded();
                        DiagnosticLog2.LogFile("[TOWN-WALK] Local mission entry owns time-of-day for this shared session");
                    }
                    _timeOfDayOwnershipResolvedForCurrentMission = true;
                }
                else if (_timeOfDayEntryDecisionTimer >= TimeOfDayEntryDecisionWindowSeconds)
                {
                    _localTimeOfDayOwnsCurrentMission = false;
                    _timeOfDayOwnershipResolvedForCurrentMission = true;
                    DiagnosticLog2.LogFile("[TOWN-WALK] Local mission entered first; waiting for remote time-of-day if another player joins later");
                }
            }
            // The local pose is sent, then the proxy is moved, then scene time is updated, all
            // with the same settlement, location and scene identifiers.
            SendLocalPoseIfNeeded(sync, context.SettlementId(), context.LocationId(), context.SceneName(), dt);
            UpdateRemoteAgent(sync, context.SettlementId(), context.LocationId(), context.SceneName(), dt);
            UpdateRemoteSceneTimeOfDay(sync, context);
        }

        public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            base.OnAgentRemoved(affectedAgent, affectorAgent, agentState, blow);
            // When the engine removes the proxy itself, only the reference, the mounted flag and
            // trade focus are cleared. The pose buffers stay, and UpdateRemoteAgent spawns a new
            // proxy next tick because _remoteAgent is null.
            if (_remoteAgent != null && affectedAgent == _remoteAgent)
            {
                UpdateRemoteTradeFocusState(false);
                _remoteAgentSpawnedMounted = false;
                _remoteAgent = null;
            }
        }

        public override void OnFocusGained(Agent agent, IFocusable focusableObject, bool isInteractable)
        {
            base.OnFocusGained(agent, focusableObject, isInteractable);
            // Recomputed on every focus gain, so gaining focus on any other object sets it false
            // and lifts conversation suppression.
            UpdateRemoteTradeFocusState(IsRemoteTradeFocusable(agent, focusableObject, isInteractable));
        }

        public override void OnFocusLost(Agent agent, IFocusable focusableObject)
        {
            base.OnFocusLost(agent, focusableObject);
            // Clears when the lost object is the proxy, or whenever a trade focus is recorded,
            // even if the lost object is something else.
            if (focusableObject == _remoteAgent || _remoteTradeTargetFocused)
            {
                UpdateRemoteTradeFocusState(false);
            }
        }

        public override void OnAgentInteraction(Agent userAgent, Agent agent, sbyte agentBoneIndex)
        {
            // When the main agent interacts with the proxy, the trade action menu opens aimed at
            // the other side: the host targets the client and the client targets the host. It
            // returns without calling the base, so no default interaction runs.
            if (userAgent == Mission?.MainAgent && agent == _remoteAgent)
            {
                TradePeerSide peerSide = CoopSession.IsHost
                    ? TradePeerSide.Client
                    : TradePeerSide.Host;
                PlayerTradeBehavior.Instance?.ShowBtActionMenuFromInteraction(peerSide, out _);
                return;
            }

            base.OnAgentInteraction(userAgent, agent, agentBoneIndex);
        }

        public override void OnRemoveBehavior()
        {
            // The flag is set before the base call, so any focus change during removal only zeroes
            // flags and leaves the conversation logic alone.
            _isMissionTearingDown = true;
            _currentContextAllowsTradeInteraction = false;
            DiagnosticLog2.LogFile("[TOWN-WALK] OnRemoveBehavior: mission teardown started; skipping focus callback cleanup");
            base.OnRemoveBehavior();
        }

        protected override void OnEndMission()
        {
            // The flag is set before DespawnRemoteAgent, so the proxy is forgotten without calling
            // ClearTargetFrame, DisableScriptedMovement or FadeOut on it. Ownership is dropped
            // before the restore call.
            _isMissionTearingDown = true;
            _currentContextAllowsTradeInteraction = false;
            _localTimeOfDayOwnsCurrentMission = false;
            DiagnosticLog2.LogFile("[TOWN-WALK] OnEndMission: mission teardown started");
            RestoreLocalSceneTimeOfDayIfNeeded();
            DespawnRemoteAgent("unknown");
            base.OnEndMission();
        }

        private void SendLocalPoseIfNeeded(TownWalkaroundSyncBehavior sync, string settlementId, string locationId, string sceneName, float dt)
        {
            // Nothing is sent while the main agent is missing or inactive. The send timer does not
            // advance then either.
            Agent mainAgent = Mission?.MainAgent;
            if (mainAgent == null || !mainAgent.IsActive())
            {
                return;
            }

            _poseSendTimer += dt;
            if (_poseSendTimer < PoseSendIntervalSeconds)
            {
                return;
            }

            _poseSendTimer = 0f;

            // When mounted, GetLocalPoseOwner returns the horse, so position, look and speed come
            // from it. The rider still supplies walk mode, jumps and wielded slots.
            bool mounted = mainAgent.MountAgent != null;
            Agent poseOwner = GetLocalPoseOwner(mainAgent);
            Vec3 position = poseOwner.Position;
            Vec3 look = poseOwner.Frame.rotation.f;
            Vec2 moveDir = Vec2.Zero;
            float moveSpeed = 0f;
            bool isMoving = false;
            if (mounted)
            {
                // Mounted movement uses the engine's movement direction and speed. A direction
                // length squared of 0.0001 or less, or a speed of 0.05 or less, counts as
                // standing. If a call throws, the defaults stand.
                try
                {
                    Vec2 movementDirection = poseOwner.GetMovementDirection();
                    moveSpeed = GetAgentMoveSpeed(poseOwner);
                    if (movementDirection.LengthSquared > 0.0001f && moveSpeed > 0.05f)
                    {
                        moveDir = movementDirection.Normalized();
                        isMoving = true;
                    }
                }
                catch
                {
                }
            }
            else if (_lastLocalPosition.HasValue)
            {
                // On foot, direction comes from the displacement since the last send, and must
                // exceed 2 cm horizontally (0.0004 squared) to count as moving. The first send has
                // no previous position and reports standing.
                Vec3 delta = position - _lastLocalPosition.Value;
                Vec2 deltaXY = delta.AsVec2;
                if (deltaXY.LengthSquared > 0.0004f)
                {
                    moveDir = deltaXY.Normalized();
                    isMoving = true;
                }
            }

            if (!mounted)
            {
                // On-foot speed is the main agent's velocity length, independent of the
                // displacement check. A pose can therefore carry a speed while IsMoving is false.
                Vec2 currentVelocity = mainAgent.GetCurrentVelocity();
                moveSpeed = currentVelocity.Length;
            }

            // Walk mode is reported when the agent is set to walk, or moves no faster than 5%
            // above its walking limit. For example, a limit of 1.8 gives a threshold of 1.89, so a
            // speed of 2.0 reports run. Without a monster the limit is taken as 1.
            float walkingLimit = mainAgent.Monster?.WalkingSpeedLimit ?? 1f;
            bool useWalkMode = mainAgent.WalkMode || moveSpeed <= walkingLimit * 1.05f;

            // A jump action on channel 0 or 1 counts. The sequence rises only on the tick the jump
            // starts, so a jump spanning several sends keeps one number.
            bool isJumping = IsJumpAction(mainAgent.GetCurrentActionType(0)) || IsJumpAction(mainAgent.GetCurrentActionType(1));
            if (isJumping && !_wasLocalJumping)
            {
                _localJumpSequence++;
            }

            _wasLocalJumping = isJumping;
            // The mount transition sequence rises on each change between mounted and on foot,
            // detected by comparing with the previous send.
            if (mounted != _wasLocalMounted)
            {
                _localMountTransitionSequence++;
            }

            _wasLocalMounted = mounted;

            // Stored after the direction is derived, so the next on-foot send measures
            // displacement over one send interval.
            _lastLocalPosition = position;
            TownWalkaroundPosePacket pose = new TownWalkaroundPosePacket
            {
                SettlementId = settlementId,
                LocationId = locationId,
                SceneName = sceneName,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                LookX = look.x,
                LookY = look.y,
                LookZ = look.z,
                MoveX = moveDir.x,
                MoveY = moveDir.y,
                MoveSpeed = moveSpeed,
                UseWalkMode = useWalkMode,
                IsMoving = isMoving,
                IsJumping = isJumping,
                IsMounted = mounted,
                PrimaryWieldedSlot = (int)mainAgent.GetPrimaryWieldedItemIndex(),
                OffhandWieldedSlot = (int)mainAgent.GetOffhandWieldedItemIndex(),
                JumpSequence = _localJumpSequence,
                MountTransitionSequence = _localMountTransitionSequence,
                SequenceNumber = sync.NextLocalPoseSequence()
            };
            sync.SendLocalPose(pose);
        }

        private void UpdateRemoteAgent(TownWalkaroundSyncBehavior sync, string settlementId, string locationId, string sceneName, float dt)
        {
            // If the remote walkaround is not in this settlement, location and scene, the proxy is
            // removed and its tracking reset, on every such tick.
            if (!sync.IsRemoteWalkaroundActiveFor(settlementId, locationId, sceneName))
            {
                UpdateRemoteTradeFocusState(false);
                DespawnRemoteAgent("unknown");
                return;
            }

            // The waiting message is logged once per gap, and the flag resets as soon as a pose
            // arrives.
            if (!sync.TryGetLatestRemotePose(settlementId, locationId, sceneName, out TownWalkaroundPosePacket latestPose))
            {
                if (!_loggedWaitingForRemotePose)
                {
                    DiagnosticLog2.LogFile($"[TOWN-WALK] Waiting for remote pose settlement={settlementId} location={locationId} scene={sceneName}");
                    _loggedWaitingForRemotePose = true;
                }

                UpdateRemoteTradeFocusState(false);
                DespawnRemoteAgent("no-remote-pose");
                return;
            }

            _loggedWaitingForRemotePose = false;

            // Each new packet shifts the old target into _fromPose. On the first packet both ends
            // hold the same pose, so interpolation returns it unchanged.
            if (latestPose.SequenceNumber != _lastConsumedRemotePoseSequence)
            {
                _fromPose = _toPose ?? new TimedPose(latestPose);
                _toPose = new TimedPose(latestPose);
                _lastConsumedRemotePoseSequence = latestPose.SequenceNumber;
            }

            int latestHeroDataVersion = sync.RemoteHeroDataVersion;
            // Spawn info, including equipment and mount resolution, is rebuilt every tick. The
            // mounted-fallback message is logged only while no proxy exists, which is just before
            // a spawn.
            RemoteSpawnInfo requestedSpawnInfo = BuildRemoteSpawnInfo(sync, latestPose, logMountedFallback: _remoteAgent == null);
            // A mount-change rebuild is allowed when going on foot, or when the sender's
            // transition sequence differs from the failed one. Example: sequence 4 asks for
            // mounted and the spawn yields no horse, so _lastFailedRemoteMountTransitionSequence
            // becomes 4. While packets keep sequence 4 no rebuild happens; sequence 6, after a
            // dismount and remount, permits one.
            bool allowForcedMountRebuild = !requestedSpawnInfo.IsMounted
                || latestPose.MountTransitionSequence != _lastFailedRemoteMountTransitionSequence;

            if (_remoteAgent == null)
            {
                SpawnRemoteAgent(sync, latestPose, requestedSpawnInfo);
            }
            else if (latestHeroDataVersion != _appliedRemoteHeroDataVersion)
            {
                DespawnRemoteAgent("hero-data-version-changed");
                SpawnRemoteAgent(sync, latestPose, requestedSpawnInfo);
            }
            else if (_remoteAgentSpawnedMounted != requestedSpawnInfo.IsMounted && allowForcedMountRebuild)
            {
                string rebuildReason = requestedSpawnInfo.IsMounted
                    ? $"mount-transition seq={latestPose.MountTransitionSequence} -> mounted"
                    : $"mount-transition seq={latestPose.MountTransitionSequence} -> on-foot";
                DespawnRemoteAgent(rebuildReason);
                SpawnRemoteAgent(sync, latestPose, requestedSpawnInfo);
            }

            // Spawning can fail or the engine can deactivate the agent. The reference is dropped,
            // and spawning is tried again next tick.
            if (_remoteAgent == null || !_remoteAgent.IsActive())
            {
                UpdateRemoteTradeFocusState(false);
                _remoteAgent = null;
                return;
            }

            // After a despawn-and-rebuild in this tick both buffers are null. Seeding both ends
            // with the latest pose resumes playback at once.
            if (!_toPose.HasValue)
            {
                _fromPose = _toPose = new TimedPose(latestPose);
                _lastConsumedRemotePoseSequence = latestPose.SequenceNumber;
            }

            TownWalkaroundPosePacket pose = GetInterpolatedPose();
            ApplyRemotePose(pose, dt);
        }

        /// <summary>
        /// Blends the previous pose toward the newest by the time since the newest was consumed,
        /// divided by the gap between the two consumptions. Playback therefore trails by about one
        /// packet: poses 66 ms apart, with 33 ms elapsed, give t = 0.5. t is clamped to 0..1.15,
        /// allowing 15% extrapolation, and gaps under 1 ms use the newest pose. Only position,
        /// look, direction and speed are blended; flags, slots and sequences come from the newest
        /// pose.
        /// </summary>
        private TownWalkaroundPosePacket GetInterpolatedPose()
        {
            if (!_toPose.HasValue)
            {
                return default;
            }

            if (!_fromPose.HasValue)
            {
                return _toPose.Value.Pose;
            }

            TimedPose from = _fromPose.Value;
            TimedPose to = _toPose.Value;
            double spacing = (to.CapturedAtUtc - from.CapturedAtUtc).TotalSeconds;
            double elapsed = (DateTime.UtcNow - to.CapturedAtUtc).TotalSeconds;
            float t = spacing < 0.001
                ? 1f
                : (float)Math.Min(Math.Max(elapsed / spacing, 0.0), 1.15);

            TownWalkaroundPosePacket result = to.Pose;
            result.PositionX = MathF.Lerp(from.Pose.PositionX, to.Pose.PositionX, t, 1E-05f);
            result.PositionY = MathF.Lerp(from.Pose.PositionY, to.Pose.PositionY, t, 1E-05f);
            result.PositionZ = MathF.Lerp(from.Pose.PositionZ, to.Pose.PositionZ, t, 1E-05f);
            result.LookX = MathF.Lerp(from.Pose.LookX, to.Pose.LookX, t, 1E-05f);
            result.LookY = MathF.Lerp(from.Pose.LookY, to.Pose.LookY, t, 1E-05f);
            result.LookZ = MathF.Lerp(from.Pose.LookZ, to.Pose.LookZ, t, 1E-05f);
            result.MoveX = MathF.Lerp(from.Pose.MoveX, to.Pose.MoveX, t, 1E-05f);
            result.MoveY = MathF.Lerp(from.Pose.MoveY, to.Pose.MoveY, t, 1E-05f);
            result.MoveSpeed = MathF.Lerp(from.Pose.MoveSpeed, to.Pose.MoveSpeed, t, 1E-05f);
            result.UseWalkMode = to.Pose.UseWalkMode;
            result.IsMoving = to.Pose.IsMoving;
            result.IsJumping = to.Pose.IsJumping;
            result.IsMounted = to.Pose.IsMounted;
            result.PrimaryWieldedSlot = to.Pose.PrimaryWieldedSlot;
            result.OffhandWieldedSlot = to.Pose.OffhandWieldedSlot;
            result.JumpSequence = to.Pose.JumpSequence;
            result.MountTransitionSequence = to.Pose.MountTransitionSequence;
            return result;
        }

        /// <summary>
        /// Distance is measured from the horse when mounted (GetRemotePositionOwner), but controls
        /// always go to the rider.
        /// </summary>
        private void ApplyRemotePose(TownWalkaroundPosePacket pose, float dt)
        {
            Agent positionOwner = GetRemotePositionOwner();
            Agent controlOwner = GetRemoteControlOwner();
            if (_remoteAgent == null || positionOwner == null || controlOwner == null)
            {
                return;
            }

            Vec3 target = new Vec3(pose.PositionX, pose.PositionY, pose.PositionZ);
            Vec3 look = new Vec3(pose.LookX, pose.LookY, pose.LookZ);
            // A zero look vector from the packet becomes world forward; otherwise it is
            // normalised.
            if (look.LengthSquared <= 0.0001f)
            {
                look = Vec3.Forward;
            }
            else
            {
                look.Normalize();
            }

            float distanceSquared = positionOwner.Position.DistanceSquared(target);
            // There are three modes. Mounted sliding applies when sender and proxy both ride. At 6
            // m or more the proxy is teleported and steered with the stronger recovery lead.
            // Otherwise it is steered only.
            if (ShouldUseMountedSlidePlayback(pose))
            {
                ApplyMountedSlideMovement(pose, controlOwner, positionOwner, target, look, distanceSquared, dt);
            }
            else if (distanceSquared >= LargeCorrectionDistanceSquared)
            {
                controlOwner.ClearTargetFrame();
                controlOwner.TeleportToPosition(target);
                ApplyRemoteMovementControls(pose, target, look, distanceSquared, forceRecoveryLead: true);
            }
            else
            {
                ApplyRemoteMovementControls(pose, target, look, distanceSquared, forceRecoveryLead: false);
            }

            ApplyRemoteEquipmentState(pose);
            ApplyRemoteJumpState(pose);
            // Stuck recovery is skipped while sliding, because sliding already places the proxy by
            // teleport every tick.
            if (!ShouldUseMountedSlidePlayback(pose))
            {
                HandleRemoteStuckRecovery(pose, target, distanceSquared, dt);
            }

            // Logs the first three sequences, then each pose at least 60 past the last logged one,
            // which is about every 4 s at 15 Hz.
            if (pose.SequenceNumber <= 3u || pose.SequenceNumber >= _lastAppliedRemotePoseSequence + 60u)
            {
                _lastAppliedRemotePoseSequence = pose.SequenceNumber;
                HumanWalkingMovementMode? visualMode = null;
                try
                {
                    visualMode = controlOwner.AgentVisuals?.GetMovementMode();
                }
                catch
                {
                }
                DiagnosticLog2.LogFile(
                    $"[TOWN-WALK] Applied remote pose seq={pose.SequenceNumber} target=({target.x:0.0},{target.y:0.0},{target.z:0.0}) actual=({positionOwner.Position.x:0.0},{positionOwner.Position.y:0.0},{positionOwner.Position.z:0.0}) distSq={distanceSquared:0.00} moving={pose.IsMoving} jumping={pose.IsJumping} mounted={pose.IsMounted} walk={pose.UseWalkMode} main={pose.PrimaryWieldedSlot} off={pose.OffhandWieldedSlot} jump={pose.JumpSequence} mount={pose.MountTransitionSequence} visualMode={(visualMode?.ToString() ?? "unknown")}");
            }
        }

        /// <summary>
        /// Steers the rider by giving it a target point led ahead of the reported position along
        /// the move direction. It also sets a speed cap and exactly one of the walk, run or stand
        /// flags. Standing poses target the reported position itself.
        /// </summary>
        private void ApplyRemoteMovementControls(TownWalkaroundPosePacket pose, Vec3 targetPosition, Vec3 look, float distanceSquared, bool forceRecoveryLead = false)
        {
            Agent controlOwner = GetRemoteControlOwner();
            if (_remoteAgent == null || controlOwner == null)
            {
                return;
            }

            Vec2 moveDir = new Vec2(pose.MoveX, pose.MoveY);
            bool hasMoveDir = pose.IsMoving && moveDir.LengthSquared > 0.0001f;
            Vec3 descentTarget = targetPosition;
            if (hasMoveDir)
            {
                Vec2 normalized = moveDir.Normalized();
                // Lead distance in metres. Walk: speed*0.1, kept within 0.1..0.45. Recovery run:
                // speed*0.24, within 0.6..1.2. Normal run: speed*0.18 plus 8% of the current gap,
                // within 0.3..1. Example: a normal run at speed 5 with a 2 m gap gives 0.9 + 0.16
                // = 1.06, capped to 1.
                float lead = pose.UseWalkMode
                    ? MathF.Min(MathF.Max(pose.MoveSpeed * 0.1f, 0.1f), 0.45f)
                    : forceRecoveryLead
                        ? MathF.Min(MathF.Max(pose.MoveSpeed * 0.24f, 0.6f), 1.2f)
                        : MathF.Min(MathF.Max((pose.MoveSpeed * 0.18f) + (MathF.Sqrt(distanceSquared) * 0.08f), 0.3f), 1f);
                descentTarget.x += normalized.x * lead;
                descentTarget.y += normalized.y * lead;
            }

            // -1 removes the speed cap. Walking is capped at the walking limit, or up to 15% above
            // it when the sender is faster. Example: limit 1.8 and speed 3 give max(1.8, min(3,
            // 2.07)) = 2.07. Without a monster the limit is taken as 1.8.
            if (!hasMoveDir)
            {
                controlOwner.SetMaximumSpeedLimit(-1f, false);
            }
            else if (pose.UseWalkMode)
            {
                float walkingLimit = controlOwner.Monster?.WalkingSpeedLimit ?? 1.8f;
                controlOwner.SetMaximumSpeedLimit(MathF.Max(walkingLimit, MathF.Min(pose.MoveSpeed, walkingLimit * 1.15f)), false);
            }
            else
            {
                controlOwner.SetMaximumSpeedLimit(-1f, false);
            }

            // Jump is cleared here along with the movement flags. ApplyRemoteJumpState runs after
            // this in ApplyRemotePose and sets it again only on a new jump sequence.
            Agent.EventControlFlag controlFlags = controlOwner.EventControlFlags;
            controlFlags &= ~(Agent.EventControlFlag.Walk
                | Agent.EventControlFlag.Run
                | Agent.EventControlFlag.Stand
                | Agent.EventControlFlag.Jump);

            if (hasMoveDir)
            {
                controlFlags |= pose.UseWalkMode ? Agent.EventControlFlag.Walk : Agent.EventControlFlag.Run;
            }
            else
            {
                controlFlags |= Agent.EventControlFlag.Stand;
            }

            controlOwner.EventControlFlags = controlFlags;
            // Only the x and y of the led target are passed, together with the full look vector.
            controlOwner.SetTargetPositionAndDirection(descentTarget.AsVec2, look);
        }

        /// <summary>
        /// True only when the sender is mounted and the proxy was spawned with a horse that is
        /// still attached. A proxy that fell back to on foot never slides.
        /// </summary>
        private bool ShouldUseMountedSlidePlayback(TownWalkaroundPosePacket pose)
        {
            return pose.IsMounted && _remoteAgentSpawnedMounted && _remoteAgent?.MountAgent != null;
        }

        /// <summary>
        /// Moves a mounted proxy by teleport every tick instead of AI steering, with movement flags
        /// set as in steering and no speed cap. Below 6 m the position eases by min(1, dt*8) of the
        /// gap. At 6 m or more it lands on the target. Look direction is forced on rider and horse,
        /// and failures there are ignored.
        /// </summary>
        private void ApplyMountedSlideMovement(
            TownWalkaroundPosePacket pose,
            Agent controlOwner,
            Agent positionOwner,
            Vec3 targetPosition,
            Vec3 look,
            float distanceSquared,
            float dt)
        {
            controlOwner.SetMaximumSpeedLimit(-1f, false);
            Agent.EventControlFlag controlFlags = controlOwner.EventControlFlags;
            controlFlags &= ~(Agent.EventControlFlag.Walk
                | Agent.EventControlFlag.Run
                | Agent.EventControlFlag.Stand
                | Agent.EventControlFlag.Jump);
            controlFlags |= pose.IsMoving
                ? (pose.UseWalkMode ? Agent.EventControlFlag.Walk : Agent.EventControlFlag.Run)
                : Agent.EventControlFlag.Stand;
            controlOwner.EventControlFlags = controlFlags;

            Vec3 slideTarget = targetPosition;
            if (distanceSquared < LargeCorrectionDistanceSquared)
            {
                float t = MathF.Min(1f, dt * MountedSlideLerpRate);
                slideTarget.x = MathF.Lerp(positionOwner.Position.x, targetPosition.x, t, 1E-05f);
                slideTarget.y = MathF.Lerp(positionOwner.Position.y, targetPosition.y, t, 1E-05f);
                slideTarget.z = MathF.Lerp(positionOwner.Position.z, targetPosition.z, t, 1E-05f);
            }

            controlOwner.TeleportToPosition(slideTarget);
            try
            {
                controlOwner.LookDirection = look;
            }
            catch
            {
            }

            try
            {
                if (controlOwner.MountAgent != null)
                {
                    controlOwner.MountAgent.LookDirection = look;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing while a proxy exists, so every rebuild path despawns first.
        /// </summary>
        private void SpawnRemoteAgent(TownWalkaroundSyncBehavior sync, TownWalkaroundPosePacket initialPose, RemoteSpawnInfo spawnInfo)
        {
            if (Mission == null || _remoteAgent != null)
            {
                return;
            }

            Vec3 position = new Vec3(initialPose.PositionX, initialPose.PositionY, initialPose.PositionZ);
            // Initial facing uses only the horizontal look components, and zero falls back to
            // forward.
            Vec2 direction = new Vec2(initialPose.LookX, initialPose.LookY);
            if (direction.LengthSquared <= 0.0001f)
            {
                direction = Vec2.Forward;
            }
            else
            {
                direction = direction.Normalized();
            }

            // Built from the ghost hero's character when there is one, otherwise from the chosen
            // template.
            AgentBuildData buildData = spawnInfo.GhostHero?.CharacterObject != null
                ? new AgentBuildData(new SimpleAgentOrigin(spawnInfo.GhostHero.CharacterObject))
                : new AgentBuildData(spawnInfo.Template);

            // The proxy is AI-controlled on Team.Invalid, wears the resolved equipment as fixed
            // equipment and takes its race from the template. Horses are suppressed unless a mount
            // was resolved.
            buildData = buildData
                .Team(Team.Invalid)
                .InitialPosition(ref position)
                .InitialDirection(ref direction)
                .Controller(AgentControllerType.AI)
                .CivilianEquipment(spawnInfo.IsCivilian)
                .Equipment(spawnInfo.Equipment2)
                .FixedEquipment(true)
                .NoHorses(!spawnInfo.IsMounted)
                .NoWeapons(false)
                .IsFemale(spawnInfo.IsFemale2)
                .Race(spawnInfo.Template.Race);

            if (spawnInfo.IsMounted && !string.IsNullOrWhiteSpace(spawnInfo.MountKey))
            {
                buildData = buildData.MountKey(spawnInfo.MountKey);
            }

            // A banner code in the hero data supplies the banner and both clothing colours. A code
            // that throws is ignored, and the proxy spawns without them.
            if (!string.IsNullOrWhiteSpace(spawnInfo.HeroData.BannerCode))
            {
                try
                {
                    Banner banner = new Banner(spawnInfo.HeroData.BannerCode);
                    buildData = buildData
                        .Banner(banner)
                        .ClothingColor1(banner.GetPrimaryColor())
                        .ClothingColor2(banner.GetSecondaryColor());
                }
                catch
                {
                }
            }

            // Appearance comes from the body properties XML when it parses. The age is rounded and
            // raised to at least 18, so 16.6 becomes 17 and then 18.
            if (!string.IsNullOrWhiteSpace(spawnInfo.HeroData.BodyPropertiesXml)
                && BodyProperties.FromString(spawnInfo.HeroData.BodyPropertiesXml, out BodyProperties bodyProperties))
            {
                buildData = buildData
                    .BodyProperties(bodyProperties)
                    .Age(Math.Max(18, (int)Math.Round(bodyProperties.Age)));
            }

            try
            {
                // After a successful spawn the per-proxy tracking is reset to match a fresh agent.
                // The mounted flag is read from the actual agent, not the request, because a
                // mounted spawn can come back without a horse.
                _remoteAgent = Mission.SpawnAgent(buildData);
                _appliedRemoteHeroDataVersion = sync.RemoteHeroDataVersion;
                _lastAppliedRemotePoseSequence = 0u;
                _lastAppliedRemoteJumpSequence = 0u;
                _appliedPrimaryWieldedSlot = int.MinValue;
                _appliedOffhandWieldedSlot = int.MinValue;
                _remoteStuckTimer = 0f;
                _remoteRunMismatchTimer = 0f;
                _lastRemoteTargetDistanceSquared = -1f;
                _remoteJumpPresentationActive = false;
                _remoteAgentSpawnedMounted = _remoteAgent.MountAgent != null;
                StabilizeRemoteMountedVisuals();
                // Records the failed transition so UpdateRemoteAgent does not rebuild again for
                // the same sequence. Otherwise it is 0.
                _lastFailedRemoteMountTransitionSequence = spawnInfo.IsMounted && !_remoteAgentSpawnedMounted
                    ? initialPose.MountTransitionSequence
                    : 0u;
                float mainDistanceSquared = Mission.MainAgent?.Position.DistanceSquared(_remoteAgent.Position) ?? -1f;
                // On spawn, weapons are placed instantly instead of with animation.
                ApplyRemoteEquipmentState(initialPose, true);
                if (spawnInfo.IsMounted && !_remoteAgentSpawnedMounted)
                {
                    DiagnosticLog2.LogFile($"[TOWN-WALK] Mounted proxy spawn fell back to on-foot seq={initialPose.MountTransitionSequence}; suppressing repeat rebuilds until the next mount transition");
                }
                DiagnosticLog2.LogFile(
                    $"[TOWN-WALK] Spawned remote agent culture={spawnInfo.CultureId} female={spawnInfo.IsFemale2} source={spawnInfo.SourceLabel} equip={(spawnInfo.IsCivilian ? "civilian" : "battle")} mounted={_remoteAgentSpawnedMounted} requestedMounted={initialPose.IsMounted} scene={Mission.SceneName ?? "null"} pos=({_remoteAgent.Position.x:0.0},{_remoteAgent.Position.y:0.0},{_remoteAgent.Position.z:0.0}) distToMainSq={mainDistanceSquared:0.00}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile("[TOWN-WALK] Failed to spawn remote agent: " + ex);
                _remoteAgent = null;
                _remoteAgentSpawnedMounted = false;
            }
        }

        /// <summary>
        /// Resets all per-proxy state even when no proxy exists, including trade permission, which
        /// stays off until the next tick recomputes it. Outside teardown, scripted movement is
        /// released on rider and horse and the agent is faded out. Each engine call is wrapped
        /// separately, so one failure does not skip the rest. The reason is only logged.
        /// </summary>
        private void DespawnRemoteAgent(string reason = "unknown")
        {
            _fromPose = null;
            _toPose = null;
            _lastConsumedRemotePoseSequence = 0u;
            _lastAppliedRemotePoseSequence = 0u;
            _lastFailedRemoteMountTransitionSequence = 0u;
            _lastAppliedRemoteJumpSequence = 0u;
            _appliedPrimaryWieldedSlot = int.MinValue;
            _appliedOffhandWieldedSlot = int.MinValue;
            _remoteStuckTimer = 0f;
            _remoteRunMismatchTimer = 0f;
            _lastRemoteTargetDistanceSquared = -1f;
            _remoteJumpPresentationActive = false;
            _remoteAgentSpawnedMounted = false;
            _currentContextAllowsTradeInteraction = false;
            if (!_isMissionTearingDown)
            {
                UpdateRemoteTradeFocusState(false);
            }
            if (_remoteAgent == null)
            {
                return;
            }

            if (!_isMissionTearingDown)
            {
                try
                {
                    _remoteAgent.ClearTargetFrame();
                }
                catch
                {
                }

                try
                {
                    _remoteAgent.DisableScriptedMovement();
                }
                catch
                {
                }

                try
                {
                    _remoteAgent.MountAgent?.ClearTargetFrame();
                }
                catch
                {
                }

                try
                {
                    _remoteAgent.MountAgent?.DisableScriptedMovement();
                }
                catch
                {
                }

                try
                {
                    _remoteAgent.FadeOut(true, true);
                }
                catch
                {
                }
            }

            DiagnosticLog2.LogFile($"[TOWN-WALK] Despawned remote agent reason={reason}");
            _remoteAgent = null;
        }

        /// <summary>
        /// Remote time applies only while the remote walkaround shares this scene, the local entry
        /// does not own time, and a remote packet exists. In every other case the local time is
        /// restored if it was overridden.
        /// </summary>
        private void UpdateRemoteSceneTimeOfDay(TownWalkaroundSyncBehavior sync, SettlementContext context)
        {
            if (!sync.IsRemoteWalkaroundActiveFor(context.SettlementId(), context.LocationId(), context.SceneName()))
            {
                _localTimeOfDayOwnsCurrentMission = false;
                RestoreLocalSceneTimeOfDayIfNeeded();
                return;
            }

            if (_localTimeOfDayOwnsCurrentMission)
            {
                RestoreLocalSceneTimeOfDayIfNeeded();
                return;
            }

            if (!sync.TryGetLatestRemoteTimeOfDay(context.SettlementId(), context.LocationId(), context.SceneName(), out TownWalkaroundTimeOfDayPacket packet))
            {
                RestoreLocalSceneTimeOfDayIfNeeded();
                return;
            }

            ApplyRemoteSceneTimeOfDay(packet);
        }

        private void ApplyRemoteSceneTimeOfDay(TownWalkaroundTimeOfDayPacket packet)
        {
            if (Mission?.Scene == null)
            {
                return;
            }

            // Skips reapplying while the override is active, the hour differs by less than 0.01
            // and the storm flag is unchanged. The threshold is the same 0.01 constant used for
            // stuck progress.
            if (_remoteTimeOfDayOverrideActive
                && MathF.Abs(packet.TimeOfDayHours - _lastAppliedRemoteTimeOfDayHours) < StuckProgressEpsilonSquared
                && packet.WithStorm == _lastAppliedRemoteWithStorm)
            {
                return;
            }

            try
            {
                // State is recorded only after the call succeeds, so a failed apply is tried again
                // on the next tick.
                Mission.Scene.SetPhotoAtmosphereViaTod(packet.TimeOfDayHours, packet.WithStorm);
                _remoteTimeOfDayOverrideActive = true;
                _lastAppliedRemoteTimeOfDaySequence = packet.SequenceNumber;
                _lastAppliedRemoteTimeOfDayHours = packet.TimeOfDayHours;
                _lastAppliedRemoteWithStorm = packet.WithStorm;
                DiagnosticLog2.LogFile($"[TOWN-WALK] Applied remote time-of-day seq={packet.SequenceNumber} tod={packet.TimeOfDayHours:0.00} storm={packet.WithStorm}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile("[TOWN-WALK] Failed to apply remote time-of-day: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless a remote override was applied, or if local campaign time cannot be
        /// read. Once local time is read, the scene is set back to it. Whether or not that call
        /// throws, the override and the per-entry ownership state are cleared, so ownership is
        /// decided again. Clients also drop the remote cache.
        /// </summary>
        private void RestoreLocalSceneTimeOfDayIfNeeded()
        {
            if (!_remoteTimeOfDayOverrideActive || Mission?.Scene == null)
            {
                return;
            }

            if (!TownWalkaroundSyncBehavior.TryGetCurrentWalkaroundTimeOfDay(out float localTimeOfDayHours, out bool localWithStorm))
            {
                return;
            }

            try
            {
                Mission.Scene.SetPhotoAtmosphereViaTod(localTimeOfDayHours, localWithStorm);
                DiagnosticLog2.LogFile($"[TOWN-WALK] Restored local time-of-day tod={localTimeOfDayHours:0.00} storm={localWithStorm}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile("[TOWN-WALK] Failed to restore local time-of-day: " + ex.Message);
            }

            _remoteTimeOfDayOverrideActive = false;
            _lastAppliedRemoteTimeOfDaySequence = 0u;
            _lastAppliedRemoteTimeOfDayHours = float.MinValue;
            _lastAppliedRemoteWithStorm = false;
            _clearedRemoteTimeOfDayCacheForCurrentMission = false;
            _localTimeOfDayOwnsCurrentMission = false;
            _timeOfDayOwnershipResolvedForCurrentMission = false;
            _timeOfDayEntryDecisionTimer = 0f;
            if (!CoopSession.IsHost)
            {
                TownWalkaroundSyncBehavior.Instance?.ClearRemoteTimeOfDayCache();
            }
        }

        /// <summary>
        /// Every condition must hold: the requester is the main agent, the settlement context
        /// allows the player, the engine marks the object interactable, and the focused object is
        /// the active proxy.
        /// </summary>
        private bool IsRemoteTradeFocusable(Agent agent, IFocusable focusableObject, bool isInteractable)
        {
            return agent == Mission?.MainAgent
                && _currentContextAllowsTradeInteraction
                && isInteractable
                && focusableObject == _remoteAgent
                && _remoteAgent != null
                && _remoteAgent.IsActive();
        }

        /// <summary>
        /// During teardown the flags are only zeroed, and the conversation logic is not touched.
        /// </summary>
        private void UpdateRemoteTradeFocusState(bool focused)
        {
            if (_isMissionTearingDown)
            {
                _remoteTradeTargetFocused = false;
                _conversationSuppressedForRemoteTrade = false;
                return;
            }

            _remoteTradeTargetFocused = focused;
            SetConversationSuppressedForRemoteTrade(focused);
        }

        private void SetConversationSuppressedForRemoteTrade(bool suppress)
        {
            if (_isMissionTearingDown)
            {
                _conversationSuppressedForRemoteTrade = false;
                return;
            }

            // The call is made only when the state changes. On failure the flag is set false, so a
            // later request to suppress tries again, while a request to unsuppress is skipped.
            if (_conversationSuppressedForRemoteTrade == suppress)
            {
                return;
            }

            try
            {
                Mission?.GetMissionBehavior<SandBox.Conversation.MissionLogics.MissionConversationLogic>()
                    ?.DisableStartConversation(suppress);
                _conversationSuppressedForRemoteTrade = suppress;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile($"[TOWN-WALK] Failed to toggle conversation suppression suppress={suppress}: {ex.Message}");
                _conversationSuppressedForRemoteTrade = false;
            }
        }

        /// <summary>
        /// Focus-prompt callback. For anything other than the trade-focusable proxy it reports
        /// inactive. For the proxy it shows the agent's name and a line built from the game's
        /// key-action text, using the use key and a Trade action.
        /// </summary>
        private void GetRemoteTradeInteractionInfoTexts(
            Agent requesterAgent,
            IFocusable focusableObject,
            bool isInteractable,
            out FocusableObjectInformation focusableObjectInformation)
        {
            focusableObjectInformation = default;
            if (!IsRemoteTradeFocusable(requesterAgent, focusableObject, isInteractable))
            {
                focusableObjectInformation.IsActive = false;
                return;
            }

            focusableObjectInformation.PrimaryInteractionText = _remoteAgent?.NameTextObject ?? new TextObject("");
            focusableObjectInformation.SecondaryInteractionText = GameTexts.FindText("str_key_action");
            focusableObjectInformation.SecondaryInteractionText.SetTextVariable("KEY", GameTexts.FindText("str_ui_agent_interaction_use"));
            focusableObjectInformation.SecondaryInteractionText.SetTextVariable("ACTION", new TextObject("{=bt_town_trade}Trade"));
            focusableObjectInformation.IsActive = true;
        }

        private void ApplyRemoteEquipmentState(TownWalkaroundPosePacket pose, bool instant = false)
        {
            if (_remoteAgent == null)
            {
                return;
            }

            ApplyRemoteHandState(pose.PrimaryWieldedSlot, Agent.HandIndex.MainHand, ref _appliedPrimaryWieldedSlot, instant);
            ApplyRemoteHandState(pose.OffhandWieldedSlot, Agent.HandIndex.OffHand, ref _appliedOffhandWieldedSlot, instant);
        }

        /// <summary>
        /// A negative slot sheathes the hand; otherwise that equipment slot is wielded. The applied
        /// value is updated only if the call does not throw, so an exception leads to another
        /// attempt on the next pose.
        /// </summary>
        private void ApplyRemoteHandState(int desiredSlotValue, Agent.HandIndex hand, ref int appliedSlotValue, bool instant)
        {
            if (_remoteAgent == null || desiredSlotValue == appliedSlotValue)
            {
                return;
            }

            Agent.WeaponWieldActionType actionType = instant
                ? Agent.WeaponWieldActionType.Instant
                : Agent.WeaponWieldActionType.WithAnimation;

            try
            {
                if (desiredSlotValue < 0)
                {
                    _remoteAgent.TryToSheathWeaponInHand(hand, actionType);
                }
                else
                {
                    _remoteAgent.TryToWieldWeaponInSlot((EquipmentIndex)desiredSlotValue, actionType, false);
                }

                appliedSlotValue = desiredSlotValue;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile($"[TOWN-WALK] Failed to apply remote {(hand == Agent.HandIndex.MainHand ? "main" : "off")} hand state slot={desiredSlotValue}: {ex.Message}");
            }
        }

        private static bool IsJumpAction(Agent.ActionCodeType actionType)
        {
            return actionType == Agent.ActionCodeType.JumpStart
                || actionType == Agent.ActionCodeType.Jump
                || actionType == Agent.ActionCodeType.JumpEnd
                || actionType == Agent.ActionCodeType.JumpEndHard;
        }

        /// <summary>
        /// Starts a jump once per remote jump sequence: it sets the Jump flag and plays the jump
        /// action, the forward one if moving. When poses stop reporting a jump, it clears the flag
        /// and plays the matching end action, once. Sequence 0 never triggers a jump.
        /// </summary>
        private void ApplyRemoteJumpState(TownWalkaroundPosePacket pose)
        {
            if (_remoteAgent == null)
            {
                return;
            }

            if (!pose.IsJumping)
            {
                if (_remoteJumpPresentationActive)
                {
                    try
                    {
                        Agent.EventControlFlag controlFlags = _remoteAgent.EventControlFlags;
                        controlFlags &= ~Agent.EventControlFlag.Jump;
                        _remoteAgent.EventControlFlags = controlFlags;
                    }
                    catch
                    {
                    }

                    try
                    {
                        ActionIndexCache endAction = pose.IsMoving ? JumpForwardEndAction : JumpEndAction;
                        _remoteAgent.SetActionChannel(0, in endAction, false, default(AnimFlags), 0f, 1f, -0.2f, 0.4f, 0f, false, -0.2f, 0, true);
                    }
                    catch
                    {
                    }

                    _remoteJumpPresentationActive = false;
                    DiagnosticLog2.LogFile($"[TOWN-WALK] Applied remote jump end seq={pose.JumpSequence}");
                }

                return;
            }

            if (pose.JumpSequence == 0u || pose.JumpSequence == _lastAppliedRemoteJumpSequence)
            {
                return;
            }

            _lastAppliedRemoteJumpSequence = pose.JumpSequence;
            _remoteJumpPresentationActive = true;

            try
            {
                Agent.EventControlFlag controlFlags = _remoteAgent.EventControlFlags;
                controlFlags |= Agent.EventControlFlag.Jump;
                _remoteAgent.EventControlFlags = controlFlags;
            }
            catch
            {
            }

            try
            {
                ActionIndexCache jumpAction = pose.IsMoving ? JumpForwardAction : JumpAction;
                _remoteAgent.SetActionChannel(0, in jumpAction, false, default(AnimFlags), 0f, 1f, -0.2f, 0.4f, 0f, false, -0.2f, 0, true);
                DiagnosticLog2.LogFile($"[TOWN-WALK] Applied remote jump seq={pose.JumpSequence}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile($"[TOWN-WALK] Failed to apply remote jump seq={pose.JumpSequence}: {ex.Message}");
            }
        }

        /// <summary>
        /// Watching happens only while the remote moves, is not jumping, and the proxy is 1.5 m or
        /// more away; outside that, tracking resets. There are two triggers: no progress for 0.9 s,
        /// or a run pose shown with walk visuals at a squared distance of 6 or more for 0.35 s.
        /// Either one teleports the rider to the target and reapplies controls.
        /// </summary>
        private void HandleRemoteStuckRecovery(TownWalkaroundPosePacket pose, Vec3 targetPosition, float distanceSquared, float dt)
        {
            Agent positionOwner = GetRemotePositionOwner();
            Agent controlOwner = GetRemoteControlOwner();
            if (_remoteAgent == null || positionOwner == null || controlOwner == null)
            {
                return;
            }

            HumanWalkingMovementMode? visualMode = null;
            try
            {
                visualMode = controlOwner.AgentVisuals?.GetMovementMode();
            }
            catch
            {
            }

            bool shouldWatchStuck = pose.IsMoving
                && !pose.IsJumping
                && distanceSquared >= StuckCorrectionDistanceSquared;
            if (!shouldWatchStuck)
            {
                ResetRemoteStuckTracking();
                return;
            }

            // Example: with a previous value of 4.00, a squared distance of 3.95 is progress
            // because it is below 3.99. A value of 3.995 is not, and dt is added to the stuck
            // timer.
            bool progressed = _lastRemoteTargetDistanceSquared < 0f
                || distanceSquared < (_lastRemoteTargetDistanceSquared - StuckProgressEpsilonSquared);
            if (progressed)
            {
                _remoteStuckTimer = 0f;
            }
            else
            {
                _remoteStuckTimer += dt;
            }

            _lastRemoteTargetDistanceSquared = distanceSquared;

            bool runModeMismatch = !pose.UseWalkMode
                && visualMode == HumanWalkingMovementMode.Walk;
            if (runModeMismatch && distanceSquared >= RunModeMismatchDistanceSquared)
            {
                _remoteRunMismatchTimer += dt;
            }
            else
            {
                _remoteRunMismatchTimer = 0f;
            }

            bool mismatchRecovery = _remoteRunMismatchTimer >= RunModeMismatchTimeoutSeconds;
            bool timeoutRecovery = _remoteStuckTimer >= StuckTimeoutSeconds;
            if (!timeoutRecovery && !mismatchRecovery)
            {
                return;
            }

            try
            {
                controlOwner.ClearTargetFrame();
                controlOwner.TeleportToPosition(targetPosition);
                Vec3 look = new Vec3(pose.LookX, pose.LookY, pose.LookZ);
                if (look.LengthSquared <= 0.0001f)
                {
                    look = Vec3.Forward;
                }
                else
                {
                    look.Normalize();
                }
                // Distance 0 reflects the proxy standing on the target after the teleport.
                // Recovery lead is used only for run poses.
                ApplyRemoteMovementControls(pose, targetPosition, look, 0f, forceRecoveryLead: !pose.UseWalkMode);
                DiagnosticLog2.LogFile($"[TOWN-WALK] Stuck recovery teleport target=({targetPosition.x:0.0},{targetPosition.y:0.0},{targetPosition.z:0.0}) distSq={distanceSquared:0.00} stuckTimer={_remoteStuckTimer:0.00} runMismatchTimer={_remoteRunMismatchTimer:0.00} visualMode={(visualMode?.ToString() ?? "unknown")} walk={pose.UseWalkMode}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogFile("[TOWN-WALK] Failed stuck recovery teleport: " + ex.Message);
            }

            // The last distance is set to 0 rather than -1, so the next watched tick cannot count
            // as progress and the stuck timer starts counting at once.
            _remoteStuckTimer = 0f;
            _remoteRunMismatchTimer = 0f;
            _lastRemoteTargetDistanceSquared = 0f;
        }

        /// <summary>
        /// The local pose is read from the horse when mounted.
        /// </summary>
        private static Agent GetLocalPoseOwner(Agent mainAgent)
        {
            return mainAgent.MountAgent ?? mainAgent;
        }

        /// <summary>
        /// Position checks use the horse when present, while GetRemoteControlOwner always returns
        /// the rider.
        /// </summary>
        private Agent GetRemotePositionOwner()
        {
            return _remoteAgent?.MountAgent ?? _remoteAgent;
        }

        private Agent GetRemoteControlOwner()
        {
            return _remoteAgent;
        }

        /// <summary>
        /// Tries MovementVelocity, then the current velocity, and returns 0 if both throw.
        /// </summary>
        private static float GetAgentMoveSpeed(Agent agent)
        {
            try
            {
                return agent.MovementVelocity.Length;
            }
            catch
            {
                try
                {
                    return agent.GetCurrentVelocity().Length;
                }
                catch
                {
                    return 0f;
                }
            }
        }

        /// <summary>
        /// Forces LOD and visibility on the rider and, when present, the horse. Each part can fail
        /// independently without affecting the other.
        /// </summary>
        private void StabilizeRemoteMountedVisuals()
        {
            if (_remoteAgent == null)
            {
                return;
            }

            try
            {
                _remoteAgent.AgentVisuals?.SetAgentLodZeroOrMax(true);
                _remoteAgent.AgentVisuals?.SetVisible(true);
            }
            catch
            {
            }

            Agent mountAgent = _remoteAgent.MountAgent;
            if (mountAgent == null)
            {
                return;
            }

            try
            {
                mountAgent.AgentVisuals?.SetAgentLodZeroOrMax(true);
                mountAgent.AgentVisuals?.SetVisible(true);
            }
            catch
            {
            }
        }

        private void ResetRemoteStuckTracking()
        {
            _remoteStuckTimer = 0f;
            _remoteRunMismatchTimer = 0f;
            _lastRemoteTargetDistanceSquared = -1f;
        }

        /// <summary>
        /// Chooses appearance, equipment and mount for the proxy. It uses the ghost hero from
        /// CoopCampaignBehavior when present, otherwise the packet's hero data with a lord
        /// template. Civilian equipment is chosen when the mission requires it or there is no
        /// mission. A mounted request needs a horse in that set; if the horse slot is empty, horse
        /// and harness are copied from battle equipment and resolution is tried once more. Without
        /// a horse the proxy is requested on foot.
        /// </summary>
        private RemoteSpawnInfo BuildRemoteSpawnInfo(TownWalkaroundSyncBehavior sync, TownWalkaroundPosePacket pose, bool logMountedFallback)
        {
            sync.TryGetRemoteHeroData(out PlayerHeroDataPacket heroData);
            bool heroIsFemale = heroData.IsFemale;
            // A null culture becomes empty, so template matching compares against a string.
            string heroCultureId = heroData.CultureId ?? "";
            Hero remoteGhostHero = CoopCampaignBehavior.Instance?.RemoteGhostHero;
            CharacterObject heroTemplate = remoteGhostHero?.CharacterObject
                ?? PickHeroTemplate(heroIsFemale, heroCultureId);
            bool shouldSpawnCivilianEquipment = Mission?.DoesMissionRequireCivilianEquipment ?? true;
            Equipment spawnEquipment = shouldSpawnCivilianEquipment
                ? TryGetRemoteCivilianEquipment(remoteGhostHero, heroData, heroTemplate)
                : TryGetRemoteBattleEquipment(remoteGhostHero, heroData, heroTemplate);
            string heroSource = remoteGhostHero != null ? "ghost-hero" : "packet-template";
            heroSource += shouldSpawnCivilianEquipment ? "+civilian" : "+battle";

            bool requestedMounted = false;
            string mountKey = null;
            if (pose.IsMounted)
            {
                if (TryResolveRemoteMountKey(remoteGhostHero, heroTemplate, spawnEquipment, out string resolvedMountKey, out string failureReason))
                {
                    requestedMounted = true;
                    mountKey = resolvedMountKey;
                }
                else
                {
                    if (failureReason == "horse-slot-empty"
                        && TryPatchMountedSlotsFromBattleEquipment(
                            ref spawnEquipment,
                            remoteGhostHero,
                            heroData,
                            heroTemplate,
                            out string patchSource))
                    {
                        heroSource += "+" + patchSource;
                        if (TryResolveRemoteMountKey(remoteGhostHero, heroTemplate, spawnEquipment, out resolvedMountKey, out failureReason))
                        {
                            requestedMounted = true;
                            mountKey = resolvedMountKey;
                        }
                    }

                    if (!requestedMounted && logMountedFallback)
                    {
                        DiagnosticLog2.LogFile("[TOWN-WALK] Remote pose requested mounted proxy but no valid horse was available; falling back to on-foot reason=" + failureReason);
                    }
                }
            }

            return new RemoteSpawnInfo
            {
                HeroData = heroData,
                GhostHero = remoteGhostHero,
                Template = heroTemplate,
                Equipment2 = spawnEquipment,
                IsCivilian = shouldSpawnCivilianEquipment,
                IsFemale2 = heroIsFemale,
                CultureId = heroCultureId,
                IsMounted = requestedMounted,
                MountKey = mountKey,
                SourceLabel = heroSource
            };
        }

        /// <summary>
        /// Fails with a reason when the horse slot is empty or holds an item without a horse
        /// component. BuildRemoteSpawnInfo retries only in the empty case. The key seed comes from
        /// the ghost hero's character, else from the template.
        /// </summary>
        private static bool TryResolveRemoteMountKey(Hero remoteGhostHero, CharacterObject template, Equipment equipment, out string mountKey, out string failureReason)
        {
            mountKey = "";
            failureReason = "";
            EquipmentElement horseElement = equipment[EquipmentIndex.Horse];
            if (horseElement.IsEmpty || horseElement.Item == null)
            {
                failureReason = "horse-slot-empty";
                return false;
            }

            if (horseElement.Item.HorseComponent == null)
            {
                failureReason = "horse-slot-item-is-not-mount";
                return false;
            }

            int seed = remoteGhostHero?.CharacterObject?.GetMountKeySeed() ?? template.GetMountKeySeed();
            mountKey = MountCreationKey.GetRandomMountKeyString(horseElement.Item, seed);
            return true;
        }

        /// <summary>
        /// Searches lords by gender and culture, then by gender only, then any lord, and finally
        /// the character with id "looter".
        /// </summary>
        private static CharacterObject PickHeroTemplate(bool isFemale, string cultureId)
        {
            CharacterObject match = CharacterObject.FindFirst(d => d.Occupation == Occupation.Lord && d.IsFemale == isFemale && d.Culture?.StringId == cultureId);
            if (match != null)
            {
                return match;
            }

            match = CharacterObject.FindFirst(d => d.Occupation == Occupation.Lord && d.IsFemale == isFemale);
            if (match != null)
            {
                return match;
            }

            return CharacterObject.FindFirst(d => d.Occupation == Occupation.Lord)
                ?? CharacterObject.Find("looter");
        }

        /// <summary>
        /// Decodes the packet's civilian equipment code. A blank or undecodable code falls back to
        /// a copy of the template's first civilian set, or to the set itself if cloning throws.
        /// </summary>
        private static Equipment TryDecodeCivilianEquipment(PlayerHeroDataPacket heroData, CharacterObject template)
        {
            string code = heroData.CivilianEquipmentCode;
            if (!string.IsNullOrWhiteSpace(code))
            {
                try
                {
                    return Equipment.CreateFromEquipmentCode(code);
                }
                catch
                {
                }
            }

            try
            {
                return template.FirstCivilianEquipment.Clone(false);
            }
            catch
            {
                return template.FirstCivilianEquipment;
            }
        }

        /// <summary>
        /// Follows the same fallback chain as the civilian decoder, using the battle code and the
        /// template's first battle set.
        /// </summary>
        private static Equipment TryDecodeBattleEquipment(PlayerHeroDataPacket heroData, CharacterObject template)
        {
            string code = heroData.BattleEquipmentCode;
            if (!string.IsNullOrWhiteSpace(code))
            {
                try
                {
                    return Equipment.CreateFromEquipmentCode(code);
                }
                catch
                {
                }
            }

            try
            {
                return template.FirstBattleEquipment.Clone(false);
            }
            catch
            {
                return template.FirstBattleEquipment;
            }
        }

        /// <summary>
        /// Preference order: the ghost hero's civilian equipment, then its character's first
        /// civilian set, then the packet code or template. Copies are returned where Clone
        /// succeeds, and TryPatchMountedSlotsFromBattleEquipment writes horse slots into the
        /// result. If Clone throws, the original object is returned.
        /// </summary>
        private static Equipment TryGetRemoteCivilianEquipment(Hero remoteGhostHero, PlayerHeroDataPacket heroData, CharacterObject template)
        {
            if (remoteGhostHero?.CivilianEquipment != null)
            {
                try
                {
                    return remoteGhostHero.CivilianEquipment.Clone(false);
                }
                catch
                {
                    return remoteGhostHero.CivilianEquipment;
                }
            }

            if (remoteGhostHero?.CharacterObject?.FirstCivilianEquipment != null)
            {
                try
                {
                    return remoteGhostHero.CharacterObject.FirstCivilianEquipment.Clone(false);
                }
                catch
                {
                    return remoteGhostHero.CharacterObject.FirstCivilianEquipment;
                }
            }

            return TryDecodeCivilianEquipment(heroData, template);
        }

        /// <summary>
        /// Uses the same preference order as the civilian lookup, with battle equipment at each
        /// step.
        /// </summary>
        private static Equipment TryGetRemoteBattleEquipment(Hero remoteGhostHero, PlayerHeroDataPacket heroData, CharacterObject template)
        {
            if (remoteGhostHero?.BattleEquipment != null)
            {
                try
                {
                    return remoteGhostHero.BattleEquipment.Clone(false);
                }
                catch
                {
                    return remoteGhostHero.BattleEquipment;
                }
            }

            if (remoteGhostHero?.CharacterObject?.FirstBattleEquipment != null)
            {
                try
                {
                    return remoteGhostHero.CharacterObject.FirstBattleEquipment.Clone(false);
                }
                catch
                {
                    return remoteGhostHero.CharacterObject.FirstBattleEquipment;
                }
            }

            return TryDecodeBattleEquipment(heroData, template);
        }

        /// <summary>
        /// Copies the battle set's horse and harness into the given equipment, which
        /// BuildRemoteSpawnInfo passes as the chosen civilian set. It returns false and leaves that
        /// set unchanged when the battle set has no mount. The source label depends only on whether
        /// the ghost hero has battle equipment.
        /// </summary>
        private static bool TryPatchMountedSlotsFromBattleEquipment(
            ref Equipment civilianEquipment,
            Hero remoteGhostHero,
            PlayerHeroDataPacket heroData,
            CharacterObject template,
            out string source)
        {
            source = "";
            Equipment battleEquipment = TryGetRemoteBattleEquipment(remoteGhostHero, heroData, template);
            EquipmentElement horse = battleEquipment[EquipmentIndex.Horse];
            if (horse.IsEmpty || horse.Item?.HorseComponent == null)
            {
                return false;
            }

            // Slots are written through the ref parameter, so the caller's spawnEquipment, and any
            // object it shares, is modified.
            civilianEquipment[EquipmentIndex.Horse] = horse;
            civilianEquipment[EquipmentIndex.HorseHarness] = battleEquipment[EquipmentIndex.HorseHarness];
            source = remoteGhostHero?.BattleEquipment != null ? "ghost-hero-battle" : "packet-battle";
            return true;
        }

        /// <summary>
        /// Pairs a pose with the UTC time this behavior consumed it, not the sender's time.
        /// Interpolation spacing therefore reflects arrival as seen from mission ticks.
        /// </summary>
        private struct TimedPose
        {
            public TownWalkaroundPosePacket Pose;
            public DateTime CapturedAtUtc;

            public TimedPose(TownWalkaroundPosePacket pose)
            {
                Pose = pose;
                CapturedAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Result of BuildRemoteSpawnInfo handed to SpawnRemoteAgent. IsMounted is true only when a
        /// mount key was resolved, and SourceLabel appears only in the spawn log.
        /// </summary>
        private struct RemoteSpawnInfo
        {
            public PlayerHeroDataPacket HeroData;
            public Hero GhostHero;
            public CharacterObject Template;
            public Equipment Equipment2;
            public bool IsCivilian;
            public bool IsFemale2;
            public string CultureId;
            public bool IsMounted;
            public string MountKey;
            public string SourceLabel;
        }
    }
}
