/*
 * Keeps the client-side state of a battle: tuning constants, sequence counters and flags, plus
 * lookups that turn a local agent into a host-assigned index and then into owner and controlling
 * player ids. The public Try and Is members all follow one chain. They resolve the agent's host
 * index first, then read a per-index owner or controller map, and return false or null as soon as
 * a link is missing. A set of capability properties decides which packet kinds the local peer may
 * send. Ordinary clients are one case, and spectators who currently drive an eligible body are the
 * other. Selection diagnostics run only under verbose logging. They log the approved, selected and
 * applied formation masks and a per-formation owner and controller breakdown, and they catch their
 * own exceptions so logging cannot fail the caller.
 */
namespace BannerlordTogether.SpNativeBattle {
    public sealed partial class SpNativeBattleClientMissionBehavior : TaleWorlds.MountAndBlade.MissionBehavior {
        /// <summary>
        /// 0.033333335 s is one thirtieth of a second, so an accumulator measured against it trips
        /// about 30 times per second. The 2 s equipment heartbeat trips once every 60 of those
        /// intervals.
        /// </summary>
        private const float PlayerPresentationIntervalSec = 0.033333335f;
        private const float PlayerEquipmentHeartbeatSec = 2f;
        private const int SyncedCompanionAdultPresentationAge = 27;
        private float _clientPlayerPresentationAccumulator;
        private float _clientPlayerEquipmentHeartbeatAccumulator;
        /// <summary>
        /// Outgoing sequence counters are ushort, so an increment past 65535 wraps to 0. Anything
        /// that orders these sequences has to tolerate that wrap.
        /// </summary>
        private ushort _clientPlayerCombatSequence;
        private ushort _clientPlayerEquipmentSequence;
        private BattleEquipmentSlot[] _lastClientPlayerEquipmentState;
        private const float MissileWieldVisualDelaySec = 0.12f;
        /// <summary>
        /// The dismount timing has a 0.1 s retry step, a 0.75 s force-detach point and a 4 s
        /// timeout, which allows up to 40 retry intervals. The mount constants below use the same
        /// shape with a later 1.25 s force point.
        /// </summary>
        private const float DismountRetryIntervalSec = 0.1f;
        private const float DismountForceDetachAfterSec = 0.75f;
        private const float DismountTimeoutSec = 4f;
        private const float DismountDiagIntervalSec = 0.5f;
        private float _dismountDiagAccumulator;
        private const float MountRetryIntervalSec = 0.1f;
        private const float MountForceAttachAfterSec = 1.25f;
        private const float MountTimeoutSec = 4f;
        private const float ClientMountTopologySendIntervalSec = 0.25f;
        private ushort _clientMountTopologySequence;
        private float _clientMountTopologyAccumulator;
        private bool _lastClientMountTopologyHasMount;
        private const float ExtrapolationMaxAgeSec = 0.5f;
        private const float ExtrapolationMinSpeedMps = 0.1f;
        private const float ExtrapolationDiagIntervalSec = 1f;
        private float _extrapolationDiagAccumulator;
        private const bool _enablePositionExtrapolation = false;
        private const bool _enableActionChannelReplication = false;
        private const bool _enableWeaponVisualFailsafe = true;
        private const bool _enableApplyEquipmentManifest = false;
        private const bool _enableApplyArmorManifestForNonHeroes = true;
        private float _archerDiagAccumulator;
        private const float ArcherDiagIntervalSec = 1f;

        private TaleWorlds.MountAndBlade.Agent _ourHeroAgent;

        private TaleWorlds.MountAndBlade.Team _ourPlayerTeam;

        private bool _mainAgentDeathReceived;

        /// <summary>
        /// Pseudo-death state. The hold position and camera frame each have a separate Set flag
        /// because Vec3 and MatrixFrame are structs and have no null to mean "not captured yet".
        /// </summary>
        private bool _localMainPseudoDead;

        private TaleWorlds.Library.Vec3 _localMainPseudoDeathHoldPosition;

        private bool _localMainPseudoDeathHoldPositionSet;

        private TaleWorlds.Library.MatrixFrame _localMainPseudoDeathCameraFrame;

        private bool _localMainPseudoDeathCameraFrameSet;

        private int _localMainPseudoDeathCameraFrameVersion;

        private bool _localMainPseudoDeathSergeantsReleased;

        private TaleWorlds.MountAndBlade.Agent _localMainPseudoDeathAgent;

        private TaleWorlds.MountAndBlade.Agent _localMainPseudoDeathMountAgent;

        private const float LocalMainPseudoDeathParkBoundaryInset = 6f;

        private const float LocalMainPseudoDeathParkGroundOffset = 0.35f;

        private const float LocalMainPseudoDeathMountParkOffset = 2f;

        /// <summary>
        /// 25 is 5 m squared, so this value belongs in comparisons against squared distances, not
        /// metres.
        /// </summary>
        private const float LocalMainPseudoDeathReparkDistanceSquared = 25f;

        private const float LocalMainPseudoDeathMessageIntervalSec = 2f;

        private const float LocalMainPseudoDeathSergeantReleaseIntervalSec = 0.5f;

        private bool _wieldContextLogged;
        private const float CompositionDiagnosticIntervalSec = 1f;
        private float _compositionDiagnosticAccumulator;
        private int _compositionDiagnosticLastTotal;
        private int _nativeRosterDiagnosticLastMappedTotal;
        private bool _loggedNativeRosterBeforeOwnedFallback;
        private const float E2ECompositionReportIntervalSec = 0.5f;
        private const float E2ECompositionReportWindowSec = 180f;
        private float _e2eCompositionReportElapsed;
        private float _e2eSceneReportAccumulator;
        private float _e2eCompositionReportAccumulator;
        private bool _e2eSceneReportLogged;
        private bool _e2eCompositionReportLogged;
        private bool _e2eLiveSiegeDeploymentReportLogged;
        private bool _e2eLiveSiegeKeepReportLogged;
        /// <summary>
        /// Each squared threat constant is its partner squared: 6 m gives 36 and 25 m gives 625. If
        /// one distance changes, its squared twin must change with it, or linear and squared checks
        /// will disagree.
        /// </summary>
        private const bool EnableHostTargetAuthority = true;
        private const bool EnableClientLocalMainThreatTargeting = true;
        private const bool EnableClientLocalMainThreatAutonomy = false;
        private const float LocalMainThreatProximityDistance = 6f;
        private const float LocalMainThreatProximityDistanceSquared = 36f;
        private const float LocalMainThreatTetherDistance = 25f;
        private const float LocalMainThreatTetherDistanceSquared = 625f;
        private const float LocalMainThreatHoldSeconds = 1.5f;
        private const bool EnableHybridFootCatchup = true;
        /// <summary>
        /// Each last-applied sequence is paired with a Seen flag because a bare ushort cannot tell
        /// "nothing received yet" from sequence 0.
        /// </summary>
        private ushort _lastAppliedTargetDiagnosticSequence;
        private bool _targetDiagnosticSequenceSeen;
        private ushort _latestHostTargetMapSequence;
        private bool _latestHostTargetMapSequenceSeen;
        private int _authoritativeDeathApplyDepth;
        private int _authoritativeMountDownApplyDepth;
        private ushort _lastAppliedStateSequence;
        private bool _stateSequenceSeen;
        private ushort _lastAppliedMountTopologySequence;
        private bool _mountTopologySequenceSeen;
        /// <summary>
        /// DriftThresholdSquared 25 is a 5 m radius. The large-drift distances rise from a 3 m
        /// start and 2 m settle, through 10 m soft and 15 m hard boundaries, to a 20 m emergency
        /// snap.
        /// </summary>
        private const float DriftThresholdSquared = 25f;
        private const float LargeDriftCorrectionStartDistance = 3f;
        private const float LargeDriftCorrectionSettleDistance = 2f;
        private const float LargeDriftCorrectionSoftBoundaryDistance = 10f;
        private const float LargeDriftCorrectionHardBoundaryDistance = 15f;
        private const float LargeDriftEmergencySnapDistance = 20f;
        private const float LargeDriftCorrectionTroopRunSpeedMps = 4f;
        private const float LargeDriftCorrectionSlowSpeedMps = 1.8f;
        private const float LargeDriftCorrectionMediumSpeedMps = 3f;
        private const float LargeDriftCorrectionFastSpeedMps = 4.4f;
        private const float LargeDriftCorrectionVeryFastSpeedMps = 8f;
        private const float LargeDriftCorrectionMaxSpeedMps = 12f;
        /// <summary>
        /// The mounted multiplier scales the correction speed ladder. For example, the very fast 8
        /// m/s becomes 8 × 1.5 = 12 m/s, which equals LargeDriftCorrectionMaxSpeedMps.
        /// </summary>
        private const float LargeDriftMountedSpeedMultiplier = 1.5f;
        private const float LargeDriftCorrectionAccelerationMps2 = 10f;
        private const float LargeDriftCorrectionDecelerationMps2 = 14f;
        private const float LargeDriftCorrectionConservativeLeadStartDistance = 5f;
        private const float LargeDriftCorrectionConservativeMaxLeadSec = 0.35f;
        private const float LargeDriftCorrectionConservativeMaxLeadMeters = 2.5f;
        private const float LargeDriftCorrectionLeadStartDistance = 3f;
        private const float LargeDriftCorrectionMaxLeadSec = 0.55f;
        private const float LargeDriftCorrectionMaxLeadMeters = 3.75f;
        private const float LargeDriftCorrectionFallbackLeadMeters = 1.75f;
        private const float LargeDriftCorrectionPredictiveBehindDistance = 0.25f;
        private const float LargeDriftCorrectionLogIntervalSec = 0.5f;
        /// <summary>
        /// 9 is 3 m squared, the same 3 m as LargeDriftCorrectionStartDistance, so the two
        /// thresholds agree when one is checked squared and the other linearly.
        /// </summary>
        private const float LargeDriftThresholdSquared = 9f;
        private const float DriftBucketIntervalSec = 10f;
        private const float DriftDiagnosticIntervalSec = 1f;
        private const float DriftCorrectionIntervalSec = 0.2f;
        private const float DriftCheckWindowSec = 0.12f;
        private float _driftDiagnosticAccumulator;
        private float _driftCorrectionAccumulator;
        private float _driftDiagnosticWindowUntil;
        private float _driftCorrectionWindowUntil;
        private const float FootCatchupStartDistance = 1.25f;
        private const float FootCatchupStrongDistance = 3f;
        private const float MediumCatchupDistance = 6f;
        /// <summary>
        /// 36 is MediumCatchupDistance 6 m squared. The foot combat range 9 is 3 m squared, and the
        /// run speed 4 is 2 m/s squared.
        /// </summary>
        private const float MediumCatchupDistanceSquared = 36f;
        private const float FootCatchupCombatRangeSquared = 9f;
        private const float FootCatchupRunSpeedSquared = 4f;
        private const float FootCatchupMaxPullMeters = 4f;
        /// <summary>
        /// The gait thresholds are squared speeds: 0.25 is 0.5 m/s and 6.25 is 2.5 m/s.
        /// ForcedRunGaitSpeedMps 2.6 therefore sits just above the run threshold.
        /// </summary>
        private const float GaitWalkSpeedSquared = 0.25f;
        private const float GaitRunSpeedSquared = 6.25f;
        private const float ForcedRunGaitSpeedMps = 2.6f;
        private const float EarlyFootRunBehindDistance = 0.5f;
        private const float EarlyFootRunMinDriftDistance = 0.5f;
        private const float EarlyFootRunIncreasingDriftDelta = 0.15f;
        private const float TaldarixFootMaxExtrapolateSec = 0.25f;
        private const float TaldarixFootIgnoreCorrectionDistance = 0.3f;
        private const float TaldarixFootHardCorrectionDistance = 6f;
        private const float TaldarixFootSoftCorrectionRatio = 0.35f;
        private const float TaldarixFootSoftCorrectionMaxMeters = 0.8f;
        private const float TaldarixSoftCorrectionSmoothSec = 0.12f;
        private const float TaldarixFootStoppedSpeedMps = 0.08f;
        private const float TaldarixFootReplayTtlSec = 1f;
        private const float CatchupSummaryLogIntervalSec = 1f;
        private float _catchupSummaryLastLogSec;
        private float _taldarixFootSummaryLastLogSec;
        private float _taldarixFootTickSummaryLastLogSec;
        private float _taldarixFootReceiveGapLastLogSec;
        private float _taldarixMountedSummaryLastLogSec;
        private float _taldarixMountedTickSummaryLastLogSec;
        private float _taldarixMountedReceiveGapLastLogSec;
        private float _localMainThreatLastLogSec;
        private const float MountedCatchupStartDistance = 2f;
        private const float MountedCatchupMaxPullMeters = 6f;
        private const float ScriptedLookaheadSec = 1.5f;
        /// <summary>
        /// 64 is 8 m squared. The 0.75 s cooldown sits alongside it as the minimum spacing between
        /// forced remount corrections.
        /// </summary>
        private const float ForceRemountCorrectionDistanceSquared = 64f;
        private const float ForceRemountCorrectionCooldownSec = 0.75f;
        private float _mountedDiagAccumulator;
        private const float MountedDiagIntervalSec = 5f;
        private const float SpectatorRemoteControlClaimTtlSec = 2f;
        private const float InputSendIntervalSec = 0.05f;
        private const float ClientMainAgentFallbackDelaySec = 1.25f;
        private const float OwnedAgentFallbackDelaySec = 1.25f;
        private const float SpectatorPlayerHeroAdultPresentationMinimumAge = 18f;
        private float _inputAccumulator;
        private ushort _inputSequence;
        private ushort _clientDamageSequence;
        private ushort _clientPlayerBlowSequence;
        private bool _hostPlayerBlowSequenceSeen;
        private ushort _lastAppliedHostPlayerBlowSequence;
        private bool _hostControlledAgentBlowSequenceSeen;
        private ushort _lastAppliedHostControlledAgentBlowSequence;
        private bool _hostPlayerBlowPresentationSequenceSeen;
        private ushort _lastAppliedHostPlayerBlowPresentationSequence;
        private global::TestCommands.BodyHitRecord _lastAcceptedLocalControlledBodyHit;
        private global::TestCommands.BodyHitRecord _lastAppliedHostControlledBodyHit;
        private int _authoritativePlayerBlowApplyDepth;
        private const float PvpReactionDuplicateSuppressSeconds = 0.35f;
        private ushort _clientMountDownSequence;
        private ushort _clientPlayerDownSequence;
        private bool _fallbackClientMainAgentSpawned;
        private bool _isSpectatorPresentation;
        private bool _spectatorBattleControlLogged;
        private TaleWorlds.MountAndBlade.Agent _spectatorBattleControlAgent;
        private bool _spectatorBattleControlHostIndexSet;
        private const int MaxSpectatorHeroEligibilityRejectLogs = 64;
        private const int MaxSpectatorTakeoverPreflightRejectLogs = 128;
        private const float SpectatorSiegeStandingPointRiskCacheSeconds = 0.1f;
        private TaleWorlds.MountAndBlade.Mission _spectatorStandingPointRiskMission;
        private float _diagAccumulator;
        /// <summary>
        /// Static, so it is shared by every instance and can be written by the static
        /// CapturePendingOwnedRosterBaseline before any behaviour instance exists. The instance
        /// field on the next line is separate storage.
        /// </summary>
        private static RosterSnapshot _pendingOwnedRosterBaseline;
        private RosterSnapshot _ownedRosterBaseline;
        /// <summary>
        /// Nullable struct. Its HasValue is half of the AuthoritativeResultReceived test.
        /// </summary>
        private BattleResultPacket? _pendingResult;
        private bool _resultApplied;
        private bool _missionEndRequested;
        private bool _shadowEncounterPreEndFinalized;
        private bool _scoreboardReleaseLogged;
        private TaleWorlds.MountAndBlade.OrderController _subscribedOrderController;
        private ushort _outgoingOrderSequence;
        private ushort _outgoingFormationMembershipSequence;
        private int _skippedZeroMaskOrdersSinceLog;
        private float _formationMembershipSnapshotAccumulator;
        private const float FormationMembershipDeploymentIntervalSec = 1f;
        private bool _hasHostCommandAssignment;
        private bool _hostCommandAssignmentArmyMode;
        /// <summary>
        /// A 16-bit mask with one bit per formation index 0 to 15, the same layout
        /// BuildSelectedFormationMask produces. The role byte is cast to SpNativeCommandTeamRole
        /// only when logged.
        /// </summary>
        private ushort _hostApprovedCommandMask;
        private bool _hostCommandAssignmentPlayerGeneral;
        private bool _hostCommandAssignmentPlayerSergeant;
        private byte _hostCommandAssignmentSide;
        private byte _hostCommandAssignmentRole;
        private int _earlyRemoteHostRelocationTotal;
        private int _earlyRemoteHostRelocationProofLogs;
        private int _deploymentOobRefreshProofLogs;
        private ushort _lastSelectionVisualRefreshMask;
        private int _selectionVisualRefreshProofLogs;
        private int _selectionVisualRefreshFailureLogs;
        private ushort _lastSelectionContourMask;
        private int _selectionContourProofLogs;
        private int _selectionContourFailureLogs;
        private const float EarlyRemoteHostRelocationIntervalSec = 0.2f;
        private const int EarlyRemoteHostRelocationProofLogLimit = 24;
        private const float SelectionVisualRefreshIntervalSec = 0.33f;
        private const int DeploymentOobRefreshProofLogLimit = 12;
        private const int SelectionVisualRefreshProofLogLimit = 24;
        private bool _siegeMachinePlayerUseGuardApplied;
        private float _siegeMachinePlayerUseGuardRetryElapsed;
        private const float SiegeMachinePlayerUseGuardRetryIntervalSec = 0.25f;
        /// <summary>
        /// Static backing field for Instance. It is null until something assigns it.
        /// </summary>
        private static SpNativeBattleClientMissionBehavior _instance;
        private static bool _deferredClientHideoutCleanupExitMenu;
        private const int SpawnBindBudgetPerTick = 100;
        private const float SpawnBindBudgetLogIntervalSec = 0.5f;
        private const float ReinforcementTraceLikelyMissionTimeFloor = 20f;
        private int _bindCandidateRouteVerboseLogs;
        private const int BindCandidateRouteVerboseLogLimit = 64;
        private int _formationRouteProofHostLogs;
        private int _formationRouteProofClientLogs;
        private int _formationRouteProofAiAllyLogs;
        private int _formationRouteProofReinforcementLogs;
        private const int FormationRouteProofPerRoleLogLimit = 32;
        private const int FormationRouteProofReinforcementLogLimit = 128;
        private int _hostCommandRelocationProofLogs;
        private int _hostCommandRelocationTotal;
        private const int HostCommandRelocationProofLogLimit = 32;
        private int _spectatorSideOwnerBindLogs;
        private const int SpectatorSideOwnerBindLogLimit = 64;
        private bool _spawnBindBudgetWasActive;
        private float _lastSpawnBindBudgetLogSec;
        /// <summary>
        /// The pending missile and death queues are each limited twice, by entry age and by entry
        /// count. For missiles that is 2 s or 256 entries, and for deaths 5 s or 512.
        /// </summary>
        private const float PendingMissileMaxAgeSec = 2f;
        private const int PendingMissileMaxQueued = 256;
        private const float PendingDeathMaxAgeSec = 5f;
        private const int PendingDeathMaxQueued = 512;
        private long _act0ApplyCount;
        private long _act1ApplyCount;
        private long _act1FailedCount;
        private long _act1NonReloadLogCount;
        private int _clientPlayerMissileSendLogCount;

        public override TaleWorlds.MountAndBlade.MissionBehaviorType BehaviorType
        {
            // Reported as Other, so the mission does not treat this behaviour as one of its
            // specialised kinds.
            get { return TaleWorlds.MountAndBlade.MissionBehaviorType.Other; }
        }

        // True if the agent is in this client's owned set.
        public bool IsClientOwned(TaleWorlds.MountAndBlade.Agent a)
        {
            return a != null && _clientOwnedAgents.Contains(a);
        }

        public bool TryGetOwnerPlayerIdForAgent(
            TaleWorlds.MountAndBlade.Agent agent,
            out byte ownerPlayerId)
        {
            // 255 is written before any check, so a null agent or an agent with no host index
            // leaves 255. After that, the out value comes from the owner lookup itself, so callers
            // should rely on the returned bool.
            ownerPlayerId = 255;
            if (agent == null)
            {
                return false;
            }

            ushort hostIndex;
            if (!_hostIndexByAgent.TryGetValue(agent, out hostIndex))
            {
                return false;
            }

            // The result depends on both maps: the agent must have a host index, and that index
            // must have an owner entry.
            return _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out ownerPlayerId);
        }

        public bool TryGetControllingPlayerIdForAgent(
            TaleWorlds.MountAndBlade.Agent agent,
            out byte controllingPlayerId)
        {
            // Same two-step lookup as the owner query, but against the controller map. An agent
            // can have an owner entry and no controller entry, or the reverse.
            controllingPlayerId = 255;
            if (agent == null)
            {
                return false;
            }

            ushort hostIndex;
            if (!_hostIndexByAgent.TryGetValue(agent, out hostIndex))
            {
                return false;
            }

            return _controllingPlayerIdByHostIndex.TryGetValue(
                hostIndex,
                out controllingPlayerId);
        }

        // A host-owned companion is a hero owned by the host but not controlled by it; mounts are excluded.
        public bool IsHostOwnedCompanionAgent(TaleWorlds.MountAndBlade.Agent a)
        {
            // Mounts are rejected first, so a host-owned horse is never reported as a companion
            // even if its owner entry is 0.
            if (a == null || a.IsMount)
            {
                return false;
            }

            ushort hostIndex;
            if (!_hostIndexByAgent.TryGetValue(a, out hostIndex))
            {
                return false;
            }

            byte ownerPlayerId;
            // The agent must have an owner entry equal to 0. An agent with no owner entry is not
            // treated as host-owned.
            if (!_ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out ownerPlayerId) ||
                ownerPlayerId != 0)
            {
                return false;
            }

            byte controllingPlayerId;
            // Only an explicit controller of 0 excludes the agent. A missing controller entry
            // still lets a host-owned hero count as a companion.
            if (_controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out controllingPlayerId) &&
                controllingPlayerId == 0)
            {
                return false;
            }

            // The final test requires a campaign hero. A plain troop character, or a character
            // that isn't a CharacterObject, yields false through the null-conditional.
            return (a.Character as TaleWorlds.CampaignSystem.CharacterObject)?.HeroObject != null;
        }

        private static bool TryMakeActionIndexCache(
            int actionIndex,
            out TaleWorlds.MountAndBlade.ActionIndexCache cache)
        {
            // default is assigned first, so every false path below leaves the out value at its
            // default.
            cache = default(TaleWorlds.MountAndBlade.ActionIndexCache);
            // Negative indices are rejected before touching the cache, so they are never stored or
            // passed to the reflected constructor.
            if (actionIndex < 0)
            {
                return false;
            }

            // Memoised per action index. A hit skips reflection entirely.
            if (_actionIndexCacheCache.TryGetValue(actionIndex, out cache))
            {
                return true;
            }

            // Without a resolved reflective constructor every call returns false. Nothing is
            // cached in that case, so no stale default values are stored.
            if (ActionIndexCacheIntCtor == null)
            {
                return false;
            }

            try
            {
                // The reflected call takes the index boxed in a one-element argument array. Only a
                // successful result is cached. A failure is logged and left uncached, so the same
                // index is tried again on the next call.
                cache = (TaleWorlds.MountAndBlade.ActionIndexCache)ActionIndexCacheIntCtor.Invoke(
                    new object[] { actionIndex });
                _actionIndexCacheCache[actionIndex] = cache;
                return true;
            }
            catch (System.Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.Write(
                    string.Format("[CLIENT SPNATIVE ANIM] MakeActionIndexCache({0}) reflection failed: {1}", actionIndex, ex.Message));
                return false;
            }
        }

        public bool IsLocalMainPseudoDead { get { return _localMainPseudoDead; } }

        private static bool EnableMountedDirectionDiagnostics
        {
            // Read through on every access, so flipping verbose logging at runtime turns mounted
            // direction diagnostics on or off immediately.
            get { return CoopSession.EnableVerboseLogging; }
        }

        private bool IsSpectatorPresentation
        {
            // True if either the local presentation flag or the session-wide spectator flag is
            // set. Clearing only one of them is not enough to leave spectator presentation.
            get { return _isSpectatorPresentation || CoopSession.IsSpectator; }
        }

        private bool IsSpectatorBattleControlActive
        {
            get
            {
                // Recomputed on every read, with no caching. The body must be active and
                // player-controlled, and it must either pass eligibility now or be the remembered
                // body and still pass the continuation check. The out values are discarded because
                // only the bool matters here.
                TaleWorlds.MountAndBlade.Agent localMainAgent =
                    TaleWorlds.MountAndBlade.Mission.Current?.MainAgent;
                ushort unused;
                string unusedReason;
                return CoopSession.IsSpectator &&
                       CoopSession.InSpNativeBattle &&
                       localMainAgent != null &&
                       localMainAgent.IsActive() &&
                       localMainAgent.Controller == TaleWorlds.Core.AgentControllerType.Player &&
                       (IsSpectatorBattleControlEligible(
                            localMainAgent,
                            out unused,
                            out unusedReason) ||
                        (IsRememberedSpectatorBattleControlBody(localMainAgent) &&
                         IsSpectatorBattleControlContinuationEligible(
                             localMainAgent,
                             out unused,
                             out unusedReason)));
            }
        }

        private bool CanLocalPeerSendBattleControlPackets
        {
            get
            {
                // Non-spectator clients in an active battle session with a live client connection
                // may send control packets.
                return CoopSession.IsClient &&
                       CoopSession.InSpNativeBattle &&
                       CoopSession.Client != null &&
                       !CoopSession.IsSpectator;
            }
        }

        private bool CanLocalPeerSendSpectatorBattleAuthorityPackets
        {
            get
            {
                // The spectator route needs everything the control route needs except the
                // spectator flag is required, plus active battle control of an eligible body.
                return CoopSession.IsClient &&
                       CoopSession.InSpNativeBattle &&
                       CoopSession.Client != null &&
                       CoopSession.IsSpectator &&
                       IsSpectatorBattleControlActive;
            }
        }

        private bool CanLocalPeerSendBattleDamagePackets
        {
            get
            {
                // The two routes split on IsSpectator, so at most one can be true at a time.
                // Damage, mount-topology and missile sending all use this same union.
                return CanLocalPeerSendBattleControlPackets ||
                       CanLocalPeerSendSpectatorBattleAuthorityPackets;
            }
        }

        private bool CanLocalPeerSendBattleMountTopologyPackets
        {
            get
            {
                return CanLocalPeerSendBattleControlPackets ||
                       CanLocalPeerSendSpectatorBattleAuthorityPackets;
            }
        }

        private bool CanLocalPeerSendBattleMissilePackets
        {
            get
            {
                return CanLocalPeerSendBattleControlPackets ||
                       CanLocalPeerSendSpectatorBattleAuthorityPackets;
            }
        }

        // Spectators send presentation packets only while controlling an eligible body.
        private bool CanLocalPeerSendBattlePresentationPackets
        {
            get
            {
                // Written out directly, this reduces to the same condition as the damage and
                // missile properties: non-spectators always, spectators only while battle control
                // is active.
                return CoopSession.IsClient &&
                       CoopSession.InSpNativeBattle &&
                       CoopSession.Client != null &&
                       (!CoopSession.IsSpectator ||
                        IsSpectatorBattleControlActive);
            }
        }
        public bool AuthoritativeResultReceived
        {
            // True as soon as a result is queued, and also once one has been applied, so callers
            // see a received result in both phases.
            get { return _pendingResult.HasValue || _resultApplied; }
        }

        public bool CanReleaseScoreboardCallbacks
        {
            // Requires both the applied result and the pre-end finalisation. Either alone keeps
            // the scoreboard callbacks held.
            get { return _resultApplied && _shadowEncounterPreEndFinalized; }
        }

        public static SpNativeBattleClientMissionBehavior Instance
        {
            get { return _instance; }
        }

        internal static void CapturePendingOwnedRosterBaseline(string reason)
        {
            // Static so it can run without an instance. When there is no main party, the
            // null-conditional passes a null roster to FromRoster.
            _pendingOwnedRosterBaseline =
                RosterSnapshot.FromRoster(
                    TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.MemberRoster);
            // Logs the type count, total and wounded numbers of the snapshot just taken, tagged
            // with the caller's reason.
            global::Diagnostics.DiagnosticLog2.Write(
                "[CLIENT SPNATIVE END] owned roster baseline captured reason=" + reason + " " +
                string.Format(
                    "types={0} total={1} ",
                    _pendingOwnedRosterBaseline.TroopTypeCount,
                    _pendingOwnedRosterBaseline.TotalNumber) +
                string.Format("wounded={0}", _pendingOwnedRosterBaseline.TotalWounded));
        }

        public TaleWorlds.MountAndBlade.Agent GetAgentByHostIndex(ushort idx)
        {
            TaleWorlds.MountAndBlade.Agent agent;
            // An unmapped host index yields null rather than throwing.
            if (!_agentsByHostIndex.TryGetValue(idx, out agent)) return null;
            return agent;
        }

        public bool TryGetHostIndexForAgent(TaleWorlds.MountAndBlade.Agent agent, out ushort hostIndex)
        {
            // A thin wrapper over the agent-to-index map, reused by the diagnostics and count
            // helpers below.
            return _hostIndexByAgent.TryGetValue(agent, out hostIndex);
        }

        private void LogClientSelectionDiagnostics(
            string reason,
            TaleWorlds.MountAndBlade.Mission mission,
            TaleWorlds.MountAndBlade.Team team,
            TaleWorlds.MountAndBlade.Agent hero,
            ushort approvedMask,
            TaleWorlds.MountAndBlade.OrderController controller = null,
            TaleWorlds.Library.MBReadOnlyList<TaleWorlds.MountAndBlade.Formation> appliedFormations = null)
        {
            // Everything below is skipped unless verbose battle diagnostics are on, so normal play
            // pays only this check.
            if (!global::Diagnostics.DiagnosticLog2.IsVerboseBattleDiagnosticsEnabled())
            {
                return;
            }

            try
            {
                // Missing arguments are filled in order: mission, then hero, then team, then
                // controller. Each fallback reads the value resolved just before it, so reordering
                // these blocks would change what gets logged. For example, team falls back to the
                // hero's team, and controller falls back to that team's order controller.
                if (mission == null)
                {
                    mission = TaleWorlds.MountAndBlade.Mission.Current;
                }

                if (hero == null)
                {
                    hero = _ourHeroAgent ?? mission?.MainAgent;
                }

                if (team == null)
                {
                    team = mission?.PlayerTeam ?? hero?.Team;
                }

                if (controller == null)
                {
                    controller = team?.PlayerOrderController;
                }

                // Both masks use the 16-bit formation layout, and a null list gives 0x0000.
                // Logging them next to approvedMask shows selections outside the host-approved
                // bits.
                ushort selectedMask = BuildSelectedFormationMask(controller?.SelectedFormations);
                ushort appliedMask = BuildSelectedFormationMask(appliedFormations);
                string missionTeam = DescribeTeamForSelectionDiag(mission, mission?.PlayerTeam);
                string heroTeam = DescribeTeamForSelectionDiag(mission, hero?.Team);
                string diagTeam = DescribeTeamForSelectionDiag(mission, team);
                string controllerOwner = DescribeAgentForSelectionDiag(controller?.Owner);
                string heroText = DescribeAgentForSelectionDiag(hero);
                // Three separate identity checks (controller owner, Agent.Main and
                // mission.MainAgent) show which of those references actually points at the chosen
                // hero.
                bool controllerOwnerIsHero = controller?.Owner != null && hero != null && controller.Owner == hero;
                bool mainIsHero = TaleWorlds.MountAndBlade.Agent.Main != null && hero != null && TaleWorlds.MountAndBlade.Agent.Main == hero;
                bool missionMainIsHero = mission?.MainAgent != null && hero != null && mission.MainAgent == hero;

                global::Diagnostics.DiagnosticLog2.Log(
                    "[CLIENT SPNATIVE SELECT-DIAG] reason=" + reason +
                    " battleId=" + CoopSession.SpNativeBattleId + " " +
                    string.Format(
                        "approvedMask=0x{0:X4} selectedMask=0x{1:X4} appliedMask=0x{2:X4} ",
                        approvedMask,
                        selectedMask,
                        appliedMask) +
                    string.Format(
                        "hasAssignment={0} armyMode={1} ",
                        _hasHostCommandAssignment,
                        _hostCommandAssignmentArmyMode) +
                    string.Format(
                        "assignmentRole={0} assignmentSide={1} ",
                        (SpNativeCommandTeamRole)_hostCommandAssignmentRole,
                        _hostCommandAssignmentSide) +
                    "missionPlayerTeam=" + missionTeam +
                    " diagTeam=" + diagTeam +
                    " heroTeam=" + heroTeam + " " +
                    string.Format(
                        "hero={0} controllerOwner={1} controllerOwnerIsHero={2} ",
                        heroText,
                        controllerOwner,
                        controllerOwnerIsHero) +
                    string.Format(
                        "missionMainIsHero={0} agentMainIsHero={1} ",
                        missionMainIsHero,
                        mainIsHero) +
                    "deployment=" + global::TestCommands.DeploymentGate.IsDeploymentMode());

                // With no usable team there are no formations to walk, so only the summary line is
                // written.
                if (team == null || team == TaleWorlds.MountAndBlade.Team.Invalid)
                {
                    return;
                }

                // FormationsIncludingEmpty is used so that empty formations also get a line, which
                // shows approved or selected bits that have no troops.
                foreach (TaleWorlds.MountAndBlade.Formation formation in team.FormationsIncludingEmpty)
                {
                    if (formation == null)
                    {
                        continue;
                    }

                    int index = (int)formation.FormationIndex;
                    // An index outside 0 to 15 is never reported as approved, matching the range
                    // BuildSelectedFormationMask encodes.
                    bool approved = index >= 0 && index < 16 && (approvedMask & (1 << index)) != 0;
                    bool selected = controller?.SelectedFormations?.Contains(formation) == true;
                    bool applied = appliedFormations?.Contains(formation) == true;
                    string playerOwner = DescribeAgentForSelectionDiag(formation.PlayerOwner);
                    string captain = DescribeAgentForSelectionDiag(formation.Captain);
                    // Both counts fall back to -1 on exceptions so one broken formation still
                    // produces a line.
                    int count = SafeFormationCount(formation);
                    int uiCount = SafeFormationUiCount(formation, count);
                    CountFormationAgents(
                        formation,
                        out int active,
                        out int hostOwned,
                        out int clientOwned,
                        out int otherOwned,
                        out int unknownOwned,
                        out int hostControlled,
                        out int clientControlled);

                    global::Diagnostics.DiagnosticLog2.Log(
                        "[CLIENT SPNATIVE SELECT-DIAG] reason=" + reason + " " +
                        string.Format("form={0} ", (int)formation.FormationIndex) +
                        string.Format(
                            "approved={0} selected={1} applied={2} count={3} uiCount={4} ",
                            approved, selected, applied, count, uiCount) +
                        string.Format(
                            "activeAgents={0} hostOwned={1} clientOwned={2} otherOwned={3} unknownOwned={4} ",
                            active, hostOwned, clientOwned, otherOwned, unknownOwned) +
                        string.Format(
                            "hostCtrl={0} clientCtrl={1} playerOwnerIsHero={2} ",
                            hostControlled,
                            clientControlled,
                            hero != null && formation.PlayerOwner == hero) +
                        "playerOwner=" + playerOwner +
                        " captain=" + captain +
                        string.Format(" aiCtrl={0} ", formation.IsAIControlled) +
                        "class=" + formation.PhysicalClass +
                        " rep=" + formation.RepresentativeClass);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure ends the dump with one error line instead of propagating into the
                // order or selection code that called it.
                global::Diagnostics.DiagnosticLog2.Log(
                    "[CLIENT SPNATIVE SELECT-DIAG] reason=" + reason +
                    " failed error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static ushort BuildSelectedFormationMask(
            TaleWorlds.Library.MBReadOnlyList<TaleWorlds.MountAndBlade.Formation> formations)
        {
            // A null list, or one whose formations all fall outside 0 to 15, returns 0.
            ushort mask = 0;
            if (formations == null)
            {
                return mask;
            }

            foreach (TaleWorlds.MountAndBlade.Formation formation in formations)
            {
                if (formation == null)
                {
                    continue;
                }

                int index = (int)formation.FormationIndex;
                if (index >= 0 && index < 16)
                {
                    // Sets the bit for the formation's index. For example, formations 0 and 2 give
                    // 1 | 4 = 0x0005. Indices 16 and above are skipped because they don't fit the
                    // ushort.
                    mask = (ushort)(mask | (1 << index));
                }
            }

            return mask;
        }

        private static int SafeFormationCount(TaleWorlds.MountAndBlade.Formation formation)
        {
            try
            {
                return formation.CountOfUnits;
            }
            catch
            {
                // -1 marks a failed read, so it can't be mistaken for a real count of 0.
                return -1;
            }
        }

        private static int SafeFormationUiCount(TaleWorlds.MountAndBlade.Formation formation, int count)
        {
            try
            {
                // A negative count, such as the -1 from a failed SafeFormationCount, triggers one
                // fresh read.
                if (count < 0)
                {
                    count = formation.CountOfUnits;
                }
                // The UI count leaves out the player's own troop. For example, 10 units with the
                // player inside shows 9. An exception here also returns -1.
                return formation.IsPlayerTroopInFormation ? count - 1 : count;
            }
            catch
            {
                return -1;
            }
        }

        private void CountFormationAgents(
            TaleWorlds.MountAndBlade.Formation formation,
            out int active,
            out int hostOwned,
            out int clientOwned,
            out int otherOwned,
            out int unknownOwned,
            out int hostControlled,
            out int clientControlled)
        {
            active = 0;
            hostOwned = 0;
            clientOwned = 0;
            otherOwned = 0;
            unknownOwned = 0;
            hostControlled = 0;
            clientControlled = 0;

            // Without a current mission every count stays 0.
            TaleWorlds.MountAndBlade.Mission mission = TaleWorlds.MountAndBlade.Mission.Current;
            if (mission == null)
            {
                return;
            }

            foreach (TaleWorlds.MountAndBlade.Agent agent in mission.Agents)
            {
                // Only active, non-mount agents whose formation is this exact one are counted.
                // This scans every mission agent, so a full dump costs formations × agents.
                if (agent == null || !agent.IsActive() || agent.IsMount || agent.Formation != formation)
                {
                    continue;
                }

                active++;

                ushort hostIndex;
                // An agent with no host index is counted as unknownOwned, and so is an agent whose
                // host index has no owner entry.
                if (TryGetHostIndexForAgent(agent, out hostIndex))
                {
                    byte ownerPlayerId;
                    if (_ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out ownerPlayerId))
                    {
                        // Owner 0 is tallied as host and owner 1 as client. Any other id goes to
                        // otherOwned.
                        if (ownerPlayerId == 0)
                        {
                            hostOwned++;
                        }
                        else if (ownerPlayerId == 1)
                        {
                            clientOwned++;
                        }
                        else
                        {
                            otherOwned++;
                        }
                    }
                    else
                    {
                        unknownOwned++;
                    }

                    byte controllingPlayerId;
                    if (_controllingPlayerIdByHostIndex.TryGetValue(
                            hostIndex,
                            out controllingPlayerId))
                    {
                        // Controller ids other than 0 and 1 aren't tallied, so hostControlled +
                        // clientControlled can be less than active.
                        if (controllingPlayerId == 0)
                        {
                            hostControlled++;
                        }
                        else if (controllingPlayerId == 1)
                        {
                            clientControlled++;
                        }
                    }
                }
                else
                {
                    unknownOwned++;
                }
            }
        }

        private static string DescribeTeamForSelectionDiag(
            TaleWorlds.MountAndBlade.Mission mission,
            TaleWorlds.MountAndBlade.Team team)
        {
            if (team == null)
            {
                return "null";
            }

            if (team == TaleWorlds.MountAndBlade.Team.Invalid)
            {
                return "invalid";
            }

            // Defaults to -1 if TeamIndex throws. The try blocks ensure a half-torn-down team
            // still yields a description.
            int idx = -1;
            try
            {
                idx = team.TeamIndex;
            }
            catch
            {
            }

            bool playerTeam = false;
            try
            {
                playerTeam = mission?.PlayerTeam == team;
            }
            catch
            {
            }

            // Produces one colon-separated token, such as
            // idx=1:side=…:player=True:general=False:sergeant=False, that stays a single field in
            // the log line.
            return string.Format(
                "idx={0}:side={1}:player={2}:general={3}:sergeant={4}",
                idx,
                team.Side,
                playerTeam,
                team.IsPlayerGeneral,
                team.IsPlayerSergeant);
        }

        private string DescribeAgentForSelectionDiag(TaleWorlds.MountAndBlade.Agent agent)
        {
            if (agent == null)
            {
                return "null";
            }

            // A "?" marks each lookup that failed. The owner and controller stay "?" whenever the
            // host index itself is unknown.
            string hostIndexText = "?";
            string ownerText = "?";
            string controllerText = "?";
            ushort hostIndex;
            if (TryGetHostIndexForAgent(agent, out hostIndex))
            {
                hostIndexText = hostIndex.ToString();
                byte ownerPlayerId;
                if (_ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out ownerPlayerId))
                {
                    ownerText = ownerPlayerId.ToString();
                }

                byte controllingPlayerId;
                if (_controllingPlayerIdByHostIndex.TryGetValue(
                        hostIndex,
                        out controllingPlayerId))
                {
                    controllerText = controllingPlayerId.ToString();
                }
            }

            // agent.Index is the local index and hostIdx is the host-mapped one, so a mismatch
            // between the two is visible in one token.
            return string.Format(
                "idx={0}:hostIdx={1}:owner={2}:ctrl={3}:char={4}",
                agent.Index,
                hostIndexText,
                ownerText,
                controllerText,
                agent.Character?.StringId ?? "null");
        }

        public bool TryGetRemotePlayerAgent(out TaleWorlds.MountAndBlade.Agent agent, out ushort hostIndex)
        {
            // Player id 0 is the id that CountFormationAgents tallies as host, so on this client
            // the "remote player" query looks up the agent of player 0.
            return TryGetPlayerAgent(0, out agent, out hostIndex);
        }
    }
}
