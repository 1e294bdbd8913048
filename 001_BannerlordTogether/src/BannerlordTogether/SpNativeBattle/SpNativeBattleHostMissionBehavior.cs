/*
 * Runs on the host during a co-op single-player-native battle: it holds the timing constants,
 * sequence counters and per-mission state used by battle sync, and drives the mission lifecycle
 * around them. OnBehaviorInitialize publishes the behavior through the static Instance, resets
 * counters and caches to their sentinel values, and subscribes to order and native reinforcement
 * events. OnRemoveBehavior and OnEndMission undo those subscriptions and clear Instance only if it
 * still points here. Reinforcement waves are counted into instance fields and mirrored into static
 * properties that outlive the mission. When the mission result is ready, the host mirrors it into
 * the campaign's PlayerEncounter and then tries to broadcast one terminal packet, either a
 * BattleResult or an abort. OnEndMission sends an abort if no authoritative packet went out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Seconds between agent state broadcast windows. At 0.05 s this comes to twenty windows
        /// per second.
        /// </summary>
        private const float StateBroadcastIntervalSec = 0.05f;
        /// <summary>
        /// A factor of 2 on the cadence. Applied to the 0.05 s state interval, it gives 0.1 s, or
        /// ten windows per second.
        /// </summary>
        private const float SteamRelayPressureCadenceMultiplier = 2f;
        // Reconciliation handles missed packets; command state changes need
        // only low-rate liveness so large sieges do not spend the first
        // saturated tick sending hundreds of identical set packets.
        private const float CommandAssignmentBroadcastIntervalSec = 0.5f;
        /// <summary>
        /// One thirtieth of a second, about 0.0333 s, so host player presentation can run up to
        /// thirty times per second.
        /// </summary>
        private const float PlayerPresentationIntervalSec = 1f / 30f;
        /// <summary>
        /// Seconds between equipment heartbeats for the host player. Unlike the presentation
        /// interval, this is a slow liveness resend.
        /// </summary>
        private const float PlayerEquipmentHeartbeatSec = 2f;
        /// <summary>
        /// Carries frame time between state broadcast windows so that leftover time is not lost
        /// between frames.
        /// </summary>
        private float _stateAccumulator;
        /// <summary>
        /// Wraps at 65535 back to 0, like every ushort sequence counter in this behavior.
        /// </summary>
        private ushort _stateSequence;
        private float _hostPlayerPresentationAccumulator;
        private float _hostPlayerEquipmentHeartbeatAccumulator;
        private ushort _hostPlayerCombatSequence;
        private ushort _hostPlayerEquipmentSequence;
        /// <summary>
        /// The last equipment slots sent for the host player. It is compared against the current
        /// equipment to tell whether a change packet is due.
        /// </summary>
        private BattleEquipmentSlot[] _lastHostPlayerEquipmentState;
        private bool _lastSteamRelayPressureCadenceActive;
        private const float StateHeartbeatSec = 0.5f;
        /// <summary>
        /// Caps on entries per event batch (160) and per target batch (112). They bound how large a
        /// single packet chunk can grow.
        /// </summary>
        private const int MaxEntriesPerEventBatch = 160;
        private const int MaxEntriesPerTargetBatch = 112;
        /// <summary>
        /// Byte thresholds that rise in order: near-MTU at 450, budget at 480, safe MTU at 505.
        /// Keep them in this order when tuning.
        /// </summary>
        private const int UnreliablePacketNearMtuBytes = 450;
        private const int UnreliablePacketBudgetBytes = 480;
        private const int UnreliablePacketSafeMtuBytes = 505;
        /// <summary>
        /// Squared distance threshold. 0.0025 is 0.05 squared, so a position counts as changed once
        /// it moves more than 0.05 units; comparing squares avoids a square root.
        /// </summary>
        private const float StatePositionDeltaSquared = 0.0025000002f;
        /// <summary>
        /// 0.0225 is 0.15 squared, so a velocity counts as changed once it differs by more than
        /// 0.15.
        /// </summary>
        private const float StateVelocityDeltaSquared = 0.0225f;
        /// <summary>
        /// Yaw change threshold in radians. 0.02 rad is about 1.15 degrees.
        /// </summary>
        private const float StateYawDeltaRad = 0.02f;
        /// <summary>
        /// Matches the yaw threshold. cos(0.02) is about 1 - 0.0002 = 0.9998, so a look-direction
        /// dot product below this means the direction turned more than about 0.02 rad.
        /// </summary>
        private const float StateLookDirDotThreshold = 0.9998f;
        private const float TargetDiagnosticIntervalSec = 0.2f;
        private float _targetDiagnosticAccumulator;
        private ushort _targetDiagnosticSequence;
        private const float PressureDiagnosticIntervalSec = 5f;
        private float _pressureDiagnosticAccumulator;
        /// <summary>
        /// Per-window maxima and counts for state and target batches. They are collected between
        /// pressure diagnostic reports every 5 seconds.
        /// </summary>
        private int _pressureStateBatches;
        private int _pressureStateMaxChunks;
        private int _pressureStateMaxBytes;
        private int _pressureStateMaxEntries;
        private int _pressureTargetBatches;
        private int _pressureTargetMaxChunks;
        private int _pressureTargetMaxBytes;
        private int _pressureTargetMaxEntries;
        private int _pressureTargetMaxWithTarget;
        private int _pressureHostOrders;
        private int _pressureHostDeploymentOrders;
        private const float LodDistanceDiagnosticIntervalSec = 1f;
        /// <summary>
        /// Nine distance bands are used for LOD distance diagnostics.
        /// </summary>
        private const int LodDistanceBandCount = 9;
        private float _lodDistanceDiagnosticAccumulator;
        /// <summary>
        /// Guards against flushing LOD distance diagnostics twice. OnBehaviorInitialize resets it,
        /// while OnRemoveBehavior and OnEndMission each call the flush.
        /// </summary>
        private bool _lodDistanceDiagnosticsFlushed;
        private const float CompositionDiagnosticIntervalSec = 1f;
        private float _compositionDiagnosticAccumulator;
        private int _compositionDiagnosticLastTotal;
        private const float MountTopologyBroadcastIntervalSec = 1f;
        /// <summary>
        /// Each mount topology batch holds at most 13 entries, sent at most once per second.
        /// </summary>
        private const int MaxEntriesPerMountTopologyBatch = 13;
        private const float RemoteControlMountRelayRefreshSec = 5f;
        private const int RemoteControlMountRelaySuppressLogInterval = 200;
        private float _mountTopologyAccumulator;
        private ushort _mountTopologySequence;
        private const uint NoisyRepeatedAiEventFlags = 481280u;
        /// <summary>
        /// The order controller whose events are currently subscribed. It is kept so that
        /// unsubscribing detaches from the same instance.
        /// </summary>
        private OrderController _subscribedHostOrderController;
        private ushort _outgoingHostOrderSequence;
        private int _skippedZeroMaskHostOrdersSinceLog;
        /// <summary>
        /// The host agent driven by the remote client's input. It is checked first when classifying
        /// kill-feed killers and is cleared in OnEndMission.
        /// </summary>
        private Agent _clientControlledAgent;
        private ushort _spectatorControlLabelSequence;
        private float _commandAssignmentAccumulator;
        private bool _lastClientCommandAssignmentArmyMode;
        private bool _lastClientCommandAssignmentGeneral;
        private bool _lastClientCommandAssignmentSergeant;
        /// <summary>
        /// The most recent command assignment for the client. It is paired with the has/acked flags
        /// and a replay counter so it can be resent until acknowledged.
        /// </summary>
        private BattleCommandAssignmentPacket _latestClientCommandAssignment;
        private bool _hasLatestClientCommandAssignment;
        private bool _latestClientCommandAssignmentAcked;
        private int _clientCommandAssignmentReplaySendCount;
        /// <summary>
        /// Set when the client's player is down. It is passed to BattleResultBuilder as part of the
        /// terminal result.
        /// </summary>
        private bool _clientPlayerDown;
        private bool _hostPreBattleWoundedDownApplied;
        /// <summary>
        /// Each "Seen" flag is paired with a ushort sequence. The flag tells "nothing applied yet"
        /// apart from a real sequence 0, because the counter also starts at 0.
        /// </summary>
        private bool _clientDamageSequenceSeen;
        private ushort _lastAppliedClientDamageSequence;
        private bool _clientMountDownSequenceSeen;
        private ushort _lastAppliedClientMountDownSequence;
        private ushort _hostMountDownSequence;
        private bool _clientPlayerDownSequenceSeen;
        private ushort _lastAppliedClientPlayerDownSequence;
        /// <summary>
        /// A nesting depth counter, reset to 0 at mission start and mission end.
        /// </summary>
        private int _spectatorLocalDownApplyDepth;
        private ushort _hostPlayerBlowSequence;
        private ushort _hostControlledAgentBlowSequence;
        private bool _clientPlayerBlowSequenceSeen;
        private ushort _lastAppliedClientPlayerBlowSequence;
        private bool _clientPlayerBlowPresentationSequenceSeen;
        private ushort _lastAppliedClientPlayerBlowPresentationSequence;
        private int _clientMissileReplayLogCount;
        private int _clientProxyMissileDamageSuppressLogCount;
        private int _authoritativePlayerBlowApplyDepth;
        private const float PvpReactionDuplicateSuppressSeconds = 0.35f;
        private const float ClientProxyNativeMissileDuplicateSuppressSeconds = 0.2f;
        private const float SpectatorControlLivenessTimeoutSec = 5f;
        /// <summary>
        /// The single live behavior. It is set in OnBehaviorInitialize and cleared only by the
        /// instance that set it.
        /// </summary>
        private static SpNativeBattleHostMissionBehavior _instance;
        /// <summary>
        /// The spawn logic whose OnReinforcementsSpawned event is subscribed. Null means no
        /// subscription exists.
        /// </summary>
        private MissionAgentSpawnLogic _subscribedReinforcementSpawnLogic;
        private int _nativeReinforcementWaveCount;
        private int _nativeReinforcementTroopCount;
        private bool _hostMainPlayerDownTransitionLogged;
        /// <summary>
        /// Length of the verbose trace window opened at each reinforcement wave, measured in
        /// mission seconds.
        /// </summary>
        private const float ReinforcementTraceWindowSeconds = 8f;
        private int _reinforcementTraceWaveId;
        /// <summary>
        /// Set on the first accepted OnMissionResultReady, so the result path runs at most once per
        /// mission.
        /// </summary>
        private bool _resultBroadcast;
        /// <summary>
        /// True once a BattleResult or an abort has gone out. OnEndMission reads it to decide
        /// whether a fallback abort is still needed.
        /// </summary>
        private bool _authoritativeResultBroadcast;
        private bool _missionEndRequested;
        /// <summary>
        /// Armed by the result path and read in OnEndMission to report a merged-siege lord's hall
        /// attacker victory. It travels with the two ids below.
        /// </summary>
        private bool _completeMergedSiegeLordsHallAttackerVictoryOnEndMission;
        private string _completeMergedSiegeLordsHallBattleId;
        private string _completeMergedSiegeLordsHallSettlementId;
        private ushort _lastAppliedInputSequence;
        private bool _inputSequenceSeen;
        private ushort _lastAppliedClientMountTopologySequence;
        private bool _clientMountTopologySequenceSeen;
        /// <summary>
        /// Buffered client input to apply to the controlled agent. It holds movement vector, flags,
        /// look direction and, when _hasPendingPosition is set, a position and facing.
        /// </summary>
        private bool _hasPendingInput;
        private Vec2 _pendingMovementInput;
        private Agent.MovementControlFlag _pendingMovementFlags;
        private Agent.EventControlFlag _pendingEventControlFlags;
        private Vec3 _pendingLookDirection;
        private Vec3 _pendingPosition;
        private float _pendingBodyFacing;
        private bool _hasPendingPosition;
        /// <summary>
        /// Playback target for the client proxy: position, facing, stopped state and sample age.
        /// </summary>
        private Vec3 _pendingPlaybackPosition;
        private float _pendingPlaybackBodyFacing;
        private bool _pendingPlaybackStopped;
        private float _pendingPlaybackTargetAgeSec;
        private bool _clientProxyStoppedClampActive;
        private const bool UsePlayerPresentationSnapshotForClientProxy = true;
        private int _hostGhostTeleportCountSinceDiag;
        /// <summary>
        /// Squared thresholds. 0.0001 is 0.01 squared, for input treated as stopped. 0.0025 is 0.05
        /// squared, for sample movement treated as stopped. 9 is 3 squared, the largest sample gap
        /// that is still smoothed.
        /// </summary>
        private const float ClientStoppedInputThresholdSquared = 0.0001f;
        private const float ClientStoppedSampleMoveThresholdSquared = 0.0025f;
        private const float ClientSmoothingMaxSampleGapSquared = 9f;
        /// <summary>
        /// Client transform playback timing. It plays back 0.1 s behind, accepts sample intervals
        /// up to 0.15 s, keeps samples for 0.35 s and buffers at most 8.
        /// </summary>
        private const float ClientTransformPlaybackDelaySec = 0.1f;
        private const float ClientTransformMaxSampleIntervalSec = 0.15f;
        private const float ClientTransformSampleRetentionSec = 0.35f;
        private const int ClientTransformMaxBufferedSamples = 8;
        /// <summary>
        /// Covers the four attack directions, the four defend directions and DefendBlock, so
        /// masking movement flags with it keeps only combat stance bits.
        /// </summary>
        private const Agent.MovementControlFlag PlayerCombatPresentationMask =
            Agent.MovementControlFlag.AttackLeft | Agent.MovementControlFlag.AttackRight |
            Agent.MovementControlFlag.AttackUp | Agent.MovementControlFlag.AttackDown |
            Agent.MovementControlFlag.DefendLeft | Agent.MovementControlFlag.DefendRight |
            Agent.MovementControlFlag.DefendUp | Agent.MovementControlFlag.DefendDown |
            Agent.MovementControlFlag.DefendBlock;

        internal bool TryClassifyKillFeedKiller(Agent affectorAgent, out KillFeedRole role, out ushort hostIndex, out string source)
        {
            // Defaults for every false return: no role, ushort.MaxValue as the "no index"
            // sentinel, and source "none".
            role = KillFeedRole.None;
            hostIndex = ushort.MaxValue;
            source = "none";
            if (affectorAgent == null) return false;
            // A negative agent index leaves hostIndex at MaxValue. This also skips the spectator
            // lookup below, yet hostIndex is still filled in when no role matches.
            if (affectorAgent.Index >= 0) hostIndex = (ushort)affectorAgent.Index;
            // The checks run in priority order: the client-controlled agent, then a
            // spectator-controlled host index, then the mission main agent. An agent matching more
            // than one takes the first role.
            if (affectorAgent == _clientControlledAgent)
            {
                role = KillFeedRole.CounterControlledPlayer;
                source = "host-client-controlled-agent";
                return true;
            }
            int ignoredPeerId;
            SpectatorControlState ignoredState;
            if (hostIndex != ushort.MaxValue &&
                TryGetSpectatorStateForHostIndex(hostIndex, out ignoredPeerId, out ignoredState))
            {
                role = KillFeedRole.MasterProxy;
                source = "host-spectator-control";
                return true;
            }
            // With no current mission the right side is null, and a non-null affector never equals
            // it, so this falls through to false.
            if (affectorAgent == TaleWorlds.MountAndBlade.Mission.Current?.MainAgent)
            {
                role = KillFeedRole.Player;
                source = "host-main-agent";
                return true;
            }
            return false;
        }

        public Agent ClientControlledAgent => _clientControlledAgent;
        public bool IsArmyCommandModeActive => IsArmyCommandModeBattle();
        /// <summary>
        /// Exposes the owner map as a read-only view. Callers see later changes to it but cannot
        /// write to it.
        /// </summary>
        public IReadOnlyDictionary<ushort, byte> AgentOwnerByIndex => _agentOwnerByIndex;
        public static SpNativeBattleHostMissionBehavior Instance => _instance;
        /// <summary>
        /// These static counters keep their values after the mission ends. Only
        /// OnBehaviorInitialize zeroes them.
        /// </summary>
        public static int LastObservedNativeReinforcementWaveCount { get; private set; }
        public static int LastObservedNativeReinforcementTroopCount { get; private set; }
        public int NativeReinforcementWaveCount => _nativeReinforcementWaveCount;
        public int NativeReinforcementTroopCount => _nativeReinforcementTroopCount;
        public string LastNativeReinforcementDetail => _lastNativeReinforcementDetail;

        public void CollectSpectatorControlledAgents(List<SpectatorControlledAgentMarker> agents)
        {
            // Appends to the caller's list without clearing it, so the caller owns resetting it
            // between calls.
            if (agents == null || _spectatorControlByPeerId.IsEmpty) return;
            foreach (KeyValuePair<int, SpectatorControlState> entry in _spectatorControlByPeerId)
            {
                SpectatorControlState state = entry.Value;
                // Ghost-controlled entries and entries with no pending index (MaxValue) produce no
                // marker.
                if (state.IsGhostControlled || state.PendingIndex == ushort.MaxValue) continue;
                Agent controlled = state.Agent;
                // The cached agent is trusted only if it is active, has a character and its index
                // still equals PendingIndex. Math.Max clamps a negative index to 0 before the
                // ushort cast.
                if (controlled == null || !controlled.IsActive() || controlled.Character == null ||
                    (ushort)Math.Max(0, controlled.Index) != state.PendingIndex)
                {
                    // Re-resolves the agent by PendingIndex and stores it back only when the found
                    // agent is active with a character, so a stale cache is replaced rather than
                    // emptied.
                    controlled = TaleWorlds.MountAndBlade.Mission.Current?.FindAgentWithIndex(state.PendingIndex);
                    if (controlled != null && controlled.IsActive() && controlled.Character != null)
                        state.Agent = controlled;
                }
                // Agents at or below 0.01 health count as dead and get no marker.
                if (controlled == null || !controlled.IsActive() || controlled.Health <= 0.01f) continue;
                string display = ResolveSpectatorControlDisplayName(entry.Key);
                // An unknown owner is reported as byte.MaxValue, and a missing team as
                // BattleSideEnum.None.
                byte owner = _agentOwnerByIndex.TryGetValue(state.PendingIndex, out byte ownerId)
                    ? ownerId : byte.MaxValue;
                agents.Add(new SpectatorControlledAgentMarker(
                    state.PendingIndex,
                    controlled,
                    display,
                    owner,
                    controlled.Team?.Side ?? BattleSideEnum.None));
            }
        }

        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();
            // Takes over Instance before anything else, so a previous mission's behavior that is
            // still around no longer matches in its ReferenceEquals checks.
            _instance = this;
            // Static reinforcement observations restart with each mission. The battle id falls
            // back to an empty string when none is set.
            LastObservedNativeReinforcementWaveCount = 0;
            LastObservedNativeReinforcementTroopCount = 0;
            LastObservedNativeReinforcementDetail = "";
            LastObservedNativeReinforcementBattleId =
                CoopSession.SpNativeBattleId ?? "";
            _authoritativeResultBroadcast = false;
            _missionEndRequested = false;
            _clientPlayerDownSequenceSeen = false;
            _lastAppliedClientPlayerDownSequence = 0;
            _spectatorControlByPeerId.Clear();
            _spectatorLocalDownApplyDepth = 0;
            _hostPreBattleWoundedDownApplied = false;
            // ushort.MaxValue and byte.MaxValue act as "none" sentinels for indices, masks, sides
            // and roles throughout the reset.
            _hostPreBattleWoundedAgentIndex = ushort.MaxValue;
            _hostPlayerBlowSequence = 0;
            _hostControlledAgentBlowSequence = 0;
            _clientPlayerBlowSequenceSeen = false;
            _lastAppliedClientPlayerBlowSequence = 0;
            _clientPlayerBlowPresentationSequenceSeen = false;
            _lastAppliedClientPlayerBlowPresentationSequence = 0;
            // Placing the last suppression times 1000 seconds in the past means any elapsed-time
            // check against them starts out expired, so the first event is never treated as a
            // duplicate.
            _lastSuppressedClientProxyHitOnHostMainTime = -1000.0f;
            _lastClientProxyNativeMissileTime = -1000.0f;
            _clientMissileReplayLogCount = 0;
            _clientProxyMissileDamageSuppressLogCount = 0;
            _authoritativePlayerBlowApplyDepth = 0;
            _clientMountDownSequenceSeen = false;
            _lastAppliedClientMountDownSequence = 0;
            _hostMountDownSequence = 0;
            _clientMountTopologySequenceSeen = false;
            _lastAppliedClientMountTopologySequence = 0;
            _remoteControlMountRelayByHostIndex.Clear();
            _commandAssignmentAccumulator = 0.0f;
            _lastClientCommandAssignmentMask = ushort.MaxValue;
            _lastClientCommandAssignmentArmyMode = false;
            _lastClientCommandAssignmentGeneral = false;
            _lastClientCommandAssignmentSergeant = false;
            _lastClientCommandAssignmentSide = byte.MaxValue;
            _lastClientCommandAssignmentRole = byte.MaxValue;
            _latestClientCommandAssignment =
                default(BattleCommandAssignmentPacket);
            _hasLatestClientCommandAssignment = false;
            _latestClientCommandAssignmentAcked = false;
            _clientCommandAssignmentReplaySendCount = 0;
            _lastKnownHostHealthByAgentIndex.Clear();
            _pendingClientCommandTeamRelocations.Clear();
            _lastEquipmentSlotPopulatedByAgentSlot.Clear();
            _casualtyLedger.Clear();
            _compositionDiagnosticAccumulator = 0f;
            _compositionDiagnosticLastTotal = 0;
            _lodDistanceDiagnosticAccumulator = 0f;
            _lodDistanceDiagnosticsFlushed = false;
            _lodHostDistanceAggregate.Reset();
            _lodClientDistanceAggregate.Reset();
            _lodSampleInfantryDistanceAggregate.Reset();
            _lodSampleArcherDistanceAggregate.Reset();
            _lodSampleCavalryDistanceAggregate.Reset();
            _subscribedReinforcementSpawnLogic = null;
            _nativeReinforcementWaveCount = 0;
            _nativeReinforcementTroopCount = 0;
            _lastNativeReinforcementDetail = "";
            _hostMainPlayerDownTransitionLogged = false;
            // -1 is before mission time 0, so no reinforcement trace window is open until a wave
            // starts one.
            _reinforcementTraceUntilMissionTime = -1f;
            _reinforcementTraceWaveId = 0;
            _reinforcementTraceSide = BattleSideEnum.None;
            ResetBattleLodAgentMetricAggregates();
            // Subscriptions come after all resets, so handlers never run against the previous
            // mission's counters.
            SubscribeOrderEventIfHost();
            SubscribeNativeReinforcementEventIfAvailable();
            // Pending weather is applied last, tagged "host-init" for diagnostics.
            AtmosphereSync.ApplyPendingWeather("host-init");
        }

        public override void OnRemoveBehavior()
        {
            base.OnRemoveBehavior();
            // Flushes LOD diagnostics before unsubscribing, while the aggregates still hold this
            // mission's samples.
            FlushBattleLodDistanceDiagnostics("host OnRemoveBehavior");
            UnsubscribeOrderEvent();
            UnsubscribeNativeReinforcementEvent();
            // Clears Instance only if it still refers to this behavior, so a newer behavior's
            // registration is not wiped.
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        protected override void OnEndMission()
        {
            base.OnEndMission();
            // Computed before the resets below. The abort is needed only on a host inside an
            // SP-native battle with a live server when no BattleResult or abort was sent.
            bool hostTerminalAbortNeeded =
                CoopSession.IsHost &&
                CoopSession.InSpNativeBattle &&
                !_authoritativeResultBroadcast &&
                CoopSession.Server != null;
            // Captures the battle id and merged-siege values before the fields are cleared further
            // down, because the siege notification at the end still needs them.
            string terminalBattleId = CoopSession.SpNativeBattleId ?? string.Empty;
            bool completeMergedSiegeLordsHallAttackerVictory = _completeMergedSiegeLordsHallAttackerVictoryOnEndMission;
            string mergedSiegeBattleId = _completeMergedSiegeLordsHallBattleId ?? string.Empty;
            string mergedSiegeSettlementId = _completeMergedSiegeLordsHallSettlementId ?? string.Empty;
            if (hostTerminalAbortNeeded)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] host mission ended without authoritative terminal packet; broadcasting abort battleId=" + terminalBattleId);
                // The abort is wrapped so that a failed send is only logged and the cleanup below
                // still runs.
                try
                {
                    SpNativeBattleBehavior.BroadcastBattleAbort(terminalBattleId, "host mission ended before authoritative result");
                    // Set only after the abort call returns, so a throwing broadcast leaves the
                    // flag false.
                    _authoritativeResultBroadcast = true;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("[HOST SPNATIVE END] terminal abort broadcast failed: " + ex.Message);
                }
            }
            FlushBattleLodDistanceDiagnostics("host OnEndMission");
            // Unsubscribing here and again in OnRemoveBehavior is harmless, because
            // UnsubscribeNativeReinforcementEvent returns early once the stored logic is null.
            UnsubscribeNativeReinforcementEvent();
            _clientControlledAgent = null;
            _spectatorControlByPeerId.Clear();
            _spectatorLocalDownApplyDepth = 0;
            _clientPlayerDown = false;
            _clientPlayerDownAgentIndex = ushort.MaxValue;
            _hostPreBattleWoundedDownApplied = false;
            _hostPreBattleWoundedAgentIndex = ushort.MaxValue;
            _lastAppliedClientMountTopologySequence = 0;
            _clientMountTopologySequenceSeen = false;
            _clientPlayerDownSequenceSeen = false;
            _lastAppliedClientPlayerDownSequence = 0;
            _lastEquipmentSlotPopulatedByAgentSlot.Clear();
            _hostPlayerBlowSequence = 0;
            _hostControlledAgentBlowSequence = 0;
            _clientPlayerBlowSequenceSeen = false;
            _lastAppliedClientPlayerBlowSequence = 0;
            _clientPlayerBlowPresentationSequenceSeen = false;
            _lastAppliedClientPlayerBlowPresentationSequence = 0;
            _lastSuppressedClientProxyHitOnHostMainTime = -1000.0f;
            _clientProxyMissileDamageSuppressLogCount = 0;
            _authoritativePlayerBlowApplyDepth = 0;
            _clientMountDownSequenceSeen = false;
            _lastAppliedClientMountDownSequence = 0;
            _hostMountDownSequence = 0;
            _commandAssignmentAccumulator = 0.0f;
            _lastClientCommandAssignmentMask = ushort.MaxValue;
            _lastClientCommandAssignmentArmyMode = false;
            _lastClientCommandAssignmentGeneral = false;
            _lastClientCommandAssignmentSergeant = false;
            _lastClientCommandAssignmentSide = byte.MaxValue;
            _lastClientCommandAssignmentRole = byte.MaxValue;
            _latestClientCommandAssignment =
                default(BattleCommandAssignmentPacket);
            _hasLatestClientCommandAssignment = false;
            _latestClientCommandAssignmentAcked = false;
            _clientCommandAssignmentReplaySendCount = 0;
            _wieldChangeHandlers.Clear();
            _lastBroadcastPrimarySlot.Clear();
            _lastBroadcastOffhandSlot.Clear();
            _lastBroadcastEventFlags.Clear();
            _eventScratch.Clear();
            _lastBroadcastStateByIndex.Clear();
            _lastStateBroadcastTimeByIndex.Clear();
            _lastKnownHostHealthByAgentIndex.Clear();
            _lastMountedByIndex.Clear();
            _lastMountPositionByIndex.Clear();
            _remoteControlMountRelayByHostIndex.Clear();
            _riderIndexByMountIndex.Clear();
            _targetDiagScratch.Clear();
            _targetDiagnosticAccumulator = 0f;
            _targetDiagnosticSequence = 0;
            _compositionDiagnosticAccumulator = 0f;
            _compositionDiagnosticLastTotal = 0;
            _lodDistanceDiagnosticAccumulator = 0f;
            _lodHostDistanceAggregate.Reset();
            _lodClientDistanceAggregate.Reset();
            _lodSampleInfantryDistanceAggregate.Reset();
            _lodSampleArcherDistanceAggregate.Reset();
            _lodSampleCavalryDistanceAggregate.Reset();
            ResetBattleLodAgentMetricAggregates();
            _mountTopologyScratch.Clear();
            _mountTopologyAccumulator = 0f;
            _mountTopologySequence = 0;
            _resultBroadcast = false;
            _authoritativeResultBroadcast = false;
            _missionEndRequested = false;
            _completeMergedSiegeLordsHallAttackerVictoryOnEndMission = false;
            _completeMergedSiegeLordsHallBattleId = null;
            _completeMergedSiegeLordsHallSettlementId = null;
            _agentOwnerByIndex.Clear();
            _pendingClientCommandTeamRelocations.Clear();
            _casualtyLedger.Clear();
            UnsubscribeOrderEvent();
            // Repeats the guarded Instance clear, so whichever of OnEndMission and
            // OnRemoveBehavior runs first releases it.
            if (ReferenceEquals(_instance, this)) _instance = null;
            // A friendly PvP duel's synthetic map event is cleaned up before campaign state is
            // restored.
            if (CoopSession.InFriendlyPvpDuel)
                SpNativeBattleBehavior.CleanupFriendlyPvpSyntheticMapEvent("host OnEndMission");
            SpNativeBattleBehavior.RestoreCampaignState("host OnEndMission");
            // Uses the local captured above, since
            // _completeMergedSiegeLordsHallAttackerVictoryOnEndMission was already reset to false.
            // With no SiegeSyncBehavior instance, the call is skipped.
            if (completeMergedSiegeLordsHallAttackerVictory)
            {
                SiegeSyncBehavior.Instance?.NoteHostSpNativeLordsHallAttackerVictory(
                    mergedSiegeSettlementId,
                    mergedSiegeBattleId,
                    "spnative-host-on-end-mission:battle=" + mergedSiegeBattleId);
            }
        }

        private void SubscribeNativeReinforcementEventIfAvailable()
        {
            // Prevents a second subscription. It also returns when there is no mission yet,
            // leaving the field null so a later call can still subscribe.
            if (_subscribedReinforcementSpawnLogic != null || Mission == null)
                return;
            MissionAgentSpawnLogic logic =
                Mission.GetMissionBehavior<MissionAgentSpawnLogic>();
            if (logic == null)
                return;
            // The handler is attached before the field is stored.
            // UnsubscribeNativeReinforcementEvent detaches from exactly this stored logic.
            logic.OnReinforcementsSpawned += OnNativeReinforcementsSpawned;
            _subscribedReinforcementSpawnLogic = logic;
            DiagnosticLog2.WriteLine(
                "[HOST SPNATIVE REINFORCEMENT] subscribed battleId=" +
                CoopSession.SpNativeBattleId +
                " scene=" + Mission.SceneName);
        }

        private void UnsubscribeNativeReinforcementEvent()
        {
            if (_subscribedReinforcementSpawnLogic == null)
                return;
            // Detaches from the stored logic rather than looking it up again, so the event source
            // that was subscribed is the one released.
            _subscribedReinforcementSpawnLogic.OnReinforcementsSpawned -=
                OnNativeReinforcementsSpawned;
            _subscribedReinforcementSpawnLogic = null;
        }

        private void OnNativeReinforcementsSpawned(BattleSideEnum side, int count)
        {
            // Every callback counts as a wave, even one with count 0. Negative counts add nothing
            // to the troop total: counts 30 then -5 give waves=2, troops=30.
            _nativeReinforcementWaveCount++;
            _nativeReinforcementTroopCount += Math.Max(0, count);
            // Uses the subscribed logic, or looks it up again if it was cleared. Counts that
            // cannot be read appear as -1 in the detail string.
            MissionAgentSpawnLogic logic = _subscribedReinforcementSpawnLogic ??
                Mission?.GetMissionBehavior<MissionAgentSpawnLogic>();
            // Invariant culture with one decimal keeps the log format the same on every locale.
            // With no mission, the text is "none".
            string missionTimeText = Mission?.CurrentTime.ToString(
                "F1",
                System.Globalization.CultureInfo.InvariantCulture) ?? "none";
            string detail =
                string.Format("waves={0};troops={1};", _nativeReinforcementWaveCount, _nativeReinforcementTroopCount) +
                string.Format("lastSide={0};lastCount={1};missionTime={2};", side, count, missionTimeText) +
                string.Format("agents={0};", logic?.NumberOfAgents ?? -1) +
                string.Format("activeAttacker={0};", logic?.NumberOfActiveAttackerTroops ?? -1) +
                string.Format("activeDefender={0};", logic?.NumberOfActiveDefenderTroops ?? -1) +
                string.Format("remainingAttacker={0};", logic?.NumberOfRemainingAttackerTroops ?? -1) +
                string.Format("remainingDefender={0};", logic?.NumberOfRemainingDefenderTroops ?? -1) +
                "battleId=" + CoopSession.SpNativeBattleId + ";scene=" + Mission?.SceneName;
            _lastNativeReinforcementDetail = detail;
            // Mirrors the counts and detail into the static properties, so they stay readable
            // after this behavior is gone.
            LastObservedNativeReinforcementWaveCount = _nativeReinforcementWaveCount;
            LastObservedNativeReinforcementTroopCount = _nativeReinforcementTroopCount;
            LastObservedNativeReinforcementDetail = detail;
            LastObservedNativeReinforcementBattleId =
                CoopSession.SpNativeBattleId ?? "";
            DiagnosticLog2.WriteLine("[HOST SPNATIVE REINFORCEMENT] " + detail);
            if (CoopSession.EnableVerboseLogging)
            {
                float missionTime = Mission?.CurrentTime ?? 0f;
                // Opens an 8 second trace window from the current mission time. A wave at 120.0 s
                // traces until 128.0 s, and a new wave moves the window forward.
                _reinforcementTraceUntilMissionTime =
                    missionTime + ReinforcementTraceWindowSeconds;
                _reinforcementTraceWaveId = _nativeReinforcementWaveCount;
                _reinforcementTraceSide = side;
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[HOST SPNATIVE REINFORCEMENT TRACE] wave-start wave={0} ",
                        _reinforcementTraceWaveId) +
                    string.Format(
                        "side={0} count={1} missionTime={2} ",
                        side,
                        count,
                        missionTime.ToString(
                            "F1",
                            System.Globalization.CultureInfo.InvariantCulture)) +
                    "traceSeconds=" +
                    ReinforcementTraceWindowSeconds.ToString(
                        "F1",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    " " +
                    string.Format(
                        "activeHumans={0}",
                        CountActiveHumanAgentsSafe(Mission)));
            }
        }

        public bool AuthoritativeResultBroadcast => _authoritativeResultBroadcast;

        public override void OnMissionResultReady(MissionResult missionResult)
        {
            base.OnMissionResultReady(missionResult);
            // Only the host with a live server, inside an SP-native battle and given a non-null
            // result, continues.
            if (!CoopSession.IsHost) return;
            if (!CoopSession.InSpNativeBattle) return;
            if (CoopSession.Server == null) return;
            if (missionResult == null) return;
            if (_resultBroadcast) return;
            // The flag is set before any work, so a throw later in this method still blocks a
            // second pass.
            _resultBroadcast = true;
            DiagnosticLog2.WriteLine(
                "[HOST SPNATIVE END] OnMissionResultReady fired. " +
                string.Format("BattleState={0} ", missionResult.BattleState) +
                string.Format("PlayerVictory={0} ", missionResult.PlayerVictory) +
                string.Format("PlayerDefeated={0} ", missionResult.PlayerDefeated) +
                string.Format("EnemyRetreated={0} ", missionResult.EnemyRetreated) +
                string.Format("PlayerTeamSide={0}", Mission.PlayerTeam?.Side));
            DiagnosticLog2.WriteLine("[HOST SPNATIVE COMPOSITION] result-ready " +
                AgentSpawnBinder.GetSummary());
            // The campaign mirror runs before any packet is built. If it throws, it rethrows, and
            // because it is outside the try below the method leaves without broadcasting;
            // OnEndMission then sends the abort.
            MirrorCampaignMissionResultForPlayerEncounter(missionResult);
            LogDefenderSiegeLossResultDiagnostics(missionResult, "after-campaign-mirror");
            // A friendly duel never sends a BattleResult. Training rewards are queued, an abort
            // carrying the outcome text ends the battle for clients, and both terminal flags are
            // set.
            if (CoopSession.InFriendlyPvpDuel)
            {
                string duelId = CoopSession.SpNativeBattleId ?? "";
                string outcomeText = BuildFriendlyPvpOutcomeText(missionResult);
                // The duration is clamped to zero or more, and a missing mission counts as 0
                // seconds.
                float durationSec = Math.Max(0f, Mission?.CurrentTime ?? 0f);
                DiagnosticLog2.WriteLine("[SPNATIVE PVP] Friendly PvP result-ready duelId=" + duelId + " " +
                    string.Format("outcome={0} duration={1:0.0}s; suppressing durable BattleResult and normal rewards",
                        outcomeText,
                        durationSec));
                SpNativePvpXpRewards.QueueTrainingRewards(duelId, durationSec);
                SpNativeBattleBehavior.BroadcastBattleAbort(duelId, "friendly PvP duel ended: " + outcomeText);
                _authoritativeResultBroadcast = true;
                _missionEndRequested = true;
                return;
            }
            string compositionFailure;
            // An invalid spawn composition also sends an abort instead of a BattleResult and marks
            // the mission terminal.
            if (AgentSpawnBinder.HasInvalidComposition(out compositionFailure))
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] aborting BattleResult broadcast due to invalid host spawn composition: " + compositionFailure);
                SpNativeBattleBehavior.BroadcastBattleAbort(CoopSession.SpNativeBattleId ?? "", "invalid host spawn composition");
                _authoritativeResultBroadcast = true;
                _missionEndRequested = true;
                return;
            }
            // This is not a prediction. Campaign's immutable mission result is
            // the battle-end authority. Arm the one-victim probation before
            // serialization, then validate and broadcast in the same frame.
            SpNativeBattleBehavior.ArmHostTerminalDefeatRosterGuard(
                missionResult,
                CoopSession.SpNativeBattleId ?? "");
            try
            {
                // Builds the result from the mission result, the pre-battle rosters, the casualty
                // ledger, the client's down state and the host's pre-battle wounded state.
                BattleResultPacket packet = BattleResultBuilder.Build(
                    missionResult,
                    CoopSession.SpNativeBattleId,
                    SpNativeBattleBehavior.PreBattleRosters,
                    _casualtyLedger,
                    _clientPlayerDown,
                    CoopSession.GhostHeroStringId,
                    SpNativeBattleBehavior.HostMainHeroWasPreBattleWounded,
                    SpNativeBattleBehavior.HostPreBattleWoundedHeroStringId);
                // The host reward is armed against the encounter's battle before the payload is
                // serialized and sent.
                SpNativeRewardController.ArmHostReward(
                    packet.BattleId,
                    PlayerEncounter.Battle);
                byte[] payload =
                    PacketSerializer.SerializeSpNativeBattleResult(packet);
                // Sent as a reliable priority broadcast, so it is neither dropped nor queued
                // behind ordinary traffic.
                CoopSession.Server.BroadcastRawReliablePriority(payload);
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] broadcast BattleResult battleId=" +
                    packet.BattleId + " " +
                    string.Format("outcome={0} parties={1} ",
                        (BattleOutcomeKind)packet.Outcome,
                        packet.PartyResults?.Length ?? 0) +
                    string.Format("heroes={0} size={1}B",
                        packet.HeroResults?.Length ?? 0,
                        payload.Length));
                _authoritativeResultBroadcast = true;
                // Orchestration only. The campaign rosters and authoritative
                // packet above have already completed.
                _missionEndRequested = true;
                // Runs after the broadcast. It arms the values that OnEndMission captures to
                // notify siege sync.
                ArmMergedSiegeLordsHallAttackerVictoryCompletion(
                    missionResult,
                    packet.BattleId);
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] scheduled Mission.EndMission after authoritative result broadcast");
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine(
                    string.Format("[HOST SPNATIVE END] BattleResult build/broadcast failed: {0}", e));
                // On a build or broadcast failure, it falls back to an abort. The inner catch
                // swallows a second failure, which leaves _authoritativeResultBroadcast false so
                // OnEndMission retries the abort.
                try
                {
                    SpNativeBattleBehavior.BroadcastBattleAbort(
                        CoopSession.SpNativeBattleId ?? "",
                        "host result-build failure: " + e.GetType().Name);
                    _authoritativeResultBroadcast = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// SP-native mission shutdown bypasses vanilla BattleMissionState,
        /// so PlayerEncounter.FinalizeBattle never receives the mission
        /// result. Campaign settlement reads that Encounter object, not
        /// MissionResult. Mirror the already-calculated synchronous
        /// MissionResult before Mission.EndMission so normal encounter
        /// cleanup/world tick preserves player defeat/victory and NPC
        /// relation consequences without duplicating settlement logic.
        /// </summary>
        private static void MirrorCampaignMissionResultForPlayerEncounter(MissionResult missionResult)
        {
            try
            {
                // Without an active encounter and its battle there is nothing to mirror into. It
                // logs both conditions as 1/0 and returns.
                if (!PlayerEncounter.IsActive || PlayerEncounter.Battle == null)
                {
                    DiagnosticLog2.WriteLine("[HOST SPNATIVE END] campaign result mirror skipped " +
                        string.Format("encounterActive={0} ", PlayerEncounter.IsActive ? 1 : 0) +
                        string.Format("battle={0}", PlayerEncounter.Battle != null ? 1 : 0));
                    return;
                }

                // Victory takes precedence over defender pull-back. Any other state makes neither
                // call and relies only on the CampaignBattleResult assigned below.
                if (missionResult.PlayerVictory)
                    PlayerEncounter.SetPlayerVictorious();
                else if (missionResult.BattleState == BattleState.DefenderPullBack)
                    PlayerEncounter.SetPlayerSiegeContinueWithDefenderPullBack();

                // Campaign reads the assigned CampaignBattleResult. A
                // second encounter.FinalizeBattle would double-apply clan
                // morale, mercenary service, retirement heroics, heal,
                // town rebellion, quest/ministry notifications, and
                // save-sidecar effects, so do not call it.
                PlayerEncounter.CampaignBattleResult = CampaignBattleResult.GetResult(
                    missionResult.BattleState,
                    missionResult.EnemyRetreated);
                // Reads back the assigned result so the log shows what the campaign will see. A
                // null result logs 0 for each flag.
                var mirrored = PlayerEncounter.CampaignBattleResult;
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] campaign result mirrored " +
                    string.Format("battleState={0} enemyRetreated={1} ",
                        missionResult.BattleState,
                        missionResult.EnemyRetreated ? 1 : 0) +
                    string.Format("playerVictory={0} ",
                        mirrored?.PlayerVictory ?? false ? 1 : 0) +
                    string.Format("playerDefeat={0} ",
                        mirrored?.PlayerDefeat ?? false ? 1 : 0) +
                    string.Format("resolved={0}",
                        mirrored?.BattleResolved ?? false ? 1 : 0));
            }
            catch (Exception e)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE END] campaign result mirror failed: " +
                    e.GetBaseException().Message);
                // Logs the base exception's message, then rethrows so the caller stops before
                // broadcasting a result that does not match the campaign.
                throw;
            }
        }
    }
}
