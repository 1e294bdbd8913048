/*
 * Host-side bookkeeping for the native battle mission: per-agent state caches, throttled and
 * interval-based pressure diagnostics, and the spawn broadcast that runs as each agent is built.
 * The RecordPressure* methods raise counters and running maxima. LogSpNativePressureInterval reads
 * those counters once per interval, logs them only when some threshold was crossed, and then
 * clears them. OnAgentBuild builds a spawn packet with BuildSpawnPacket and adjusts it for hideout
 * reinforcements and duplicate client heroes. It then records, serializes and reliably broadcasts
 * the packet, and registers a wield-change handler keyed by agent index. Nested types hold
 * distance aggregates, mount relay state, spectator control state and client transform samples.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using Diagnostics;
using Spectating;
using TestCommands;
using CampaignMainParty = TaleWorlds.CampaignSystem.Party.MobileParty;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// -128 is sbyte.MinValue and serves as the starting value for these three equipment fields
        /// before anything is stored in them.
        /// </summary>
        private sbyte _lastHostPlayerEquipmentMain = -128;
        private sbyte _lastHostPlayerEquipmentOff = -128;
        private sbyte _lastHostPlayerEquipmentUsage = -128;
        /// <summary>
        /// One presentation mirror per behavior instance, constructed with the "HOST" label.
        /// </summary>
        private readonly PlayerCombatSync _playerPresentationMirror = new PlayerCombatSync("HOST");

        /// <summary>
        /// Scratch lists are reused between passes; the capacities are only initial sizes, and the
        /// lists grow past them if needed.
        /// </summary>
        private readonly List<BattleAgentStateEntry> _stateScratch = new List<BattleAgentStateEntry>(64);
        private readonly List<BattleAgentTargetEntry> _targetDiagScratch = new List<BattleAgentTargetEntry>(64);
        private readonly List<BattleAgentMountTopologyEntry> _mountTopologyScratch = new List<BattleAgentMountTopologyEntry>(64);
        private readonly List<BattleAgentEventPacket> _eventScratch = new List<BattleAgentEventPacket>(32);
        /// <summary>
        /// Both dictionaries are keyed by ushort agent index and hold the last broadcast state and
        /// the time it was sent.
        /// </summary>
        private readonly Dictionary<ushort, BattleAgentStateEntry> _lastBroadcastStateByIndex = new Dictionary<ushort, BattleAgentStateEntry>();
        private readonly Dictionary<ushort, float> _lastStateBroadcastTimeByIndex = new Dictionary<ushort, float>();
        private string _pressureLastHostOrderType = "";

        /// <summary>
        /// Preallocated at 1024 so that large battles need not regrow these buffers every pass.
        /// </summary>
        private readonly List<float> _lodDistanceScratch = new List<float>(1024);
        private readonly DistanceAggregate _lodHostDistanceAggregate = new DistanceAggregate();
        private readonly DistanceAggregate _lodClientDistanceAggregate = new DistanceAggregate();
        private readonly DistanceAggregate _lodSampleInfantryDistanceAggregate = new DistanceAggregate();
        private readonly DistanceAggregate _lodSampleArcherDistanceAggregate = new DistanceAggregate();
        private readonly DistanceAggregate _lodSampleCavalryDistanceAggregate = new DistanceAggregate();
        private readonly LodAgentMetricAggregate _lodNearestEnemyAggregate = new LodAgentMetricAggregate();
        private readonly LodAgentMetricAggregate _lodTargetDistanceAggregate = new LodAgentMetricAggregate();
        private readonly LodAgentMetricAggregate _lodNearestHostOwnedAggregate = new LodAgentMetricAggregate();
        private readonly LodAgentMetricAggregate _lodNearestClientOwnedAggregate = new LodAgentMetricAggregate();
        private readonly List<Agent> _lodAgentScratch = new List<Agent>(1024);
        private readonly List<float> _lodNearestEnemyScratch = new List<float>(1024);
        private readonly List<float> _lodTargetDistanceScratch = new List<float>(1024);
        private readonly List<float> _lodNearestHostOwnedScratch = new List<float>(1024);
        private readonly List<float> _lodNearestClientOwnedScratch = new List<float>(1024);
        /// <summary>
        /// Holds the exact delegate instance subscribed in OnAgentBuild; only that same instance
        /// can be removed again with -=, because a fresh lambda would not match it.
        /// </summary>
        private readonly Dictionary<ushort, Action> _wieldChangeHandlers = new Dictionary<ushort, Action>();
        private readonly Dictionary<ushort, byte> _lastBroadcastPrimarySlot = new Dictionary<ushort, byte>();
        private readonly Dictionary<ushort, byte> _lastBroadcastOffhandSlot = new Dictionary<ushort, byte>();
        private readonly Dictionary<int, bool> _lastEquipmentSlotPopulatedByAgentSlot = new Dictionary<int, bool>();
        private readonly Dictionary<ushort, bool> _lastMountedByIndex = new Dictionary<ushort, bool>();
        private readonly Dictionary<ushort, Vec3> _lastMountPositionByIndex = new Dictionary<ushort, Vec3>();
        private readonly Dictionary<ushort, MountRelayState> _remoteControlMountRelayByHostIndex = new Dictionary<ushort, MountRelayState>();
        private readonly Dictionary<ushort, uint> _lastBroadcastEventFlags = new Dictionary<ushort, uint>();
        /// <summary>
        /// DateTime.MinValue lets the very first skipped zero-mask order log immediately.
        /// </summary>
        private DateTime _nextZeroMaskHostOrderLogUtc = DateTime.MinValue;
        private readonly ConcurrentDictionary<int, SpectatorControlState> _spectatorControlByPeerId = new ConcurrentDictionary<int, SpectatorControlState>();
        /// <summary>
        /// These start at their type's maximum value rather than at the zero default.
        /// </summary>
        private ushort _lastClientCommandAssignmentMask = ushort.MaxValue;
        private byte _lastClientCommandAssignmentSide = byte.MaxValue;
        private byte _lastClientCommandAssignmentRole = byte.MaxValue;
        private ushort _clientPlayerDownAgentIndex = ushort.MaxValue;
        private ushort _hostPreBattleWoundedAgentIndex = ushort.MaxValue;
        /// <summary>
        /// -1000 lies far before a mission time of zero, so any elapsed-time comparison treats
        /// these events as long past.
        /// </summary>
        private float _lastSuppressedClientProxyHitOnHostMainTime = -1000f;
        private float _lastClientProxyNativeMissileTime = -1000f;
        /// <summary>
        /// Filled in OnAgentBuild with the packet's owner: 0 for the main party, 1 for a ghost
        /// party, 255 otherwise.
        /// </summary>
        private readonly Dictionary<ushort, byte> _agentOwnerByIndex = new Dictionary<ushort, byte>();
        private readonly HashSet<ushort> _pendingClientCommandTeamRelocations = new HashSet<ushort>();
        private readonly Dictionary<ushort, float> _lastKnownHostHealthByAgentIndex = new Dictionary<ushort, float>();
        private readonly AgentStateCounter _casualtyLedger = new AgentStateCounter();
        private readonly Dictionary<int, ushort> _riderIndexByMountIndex = new Dictionary<int, ushort>();
        private string _lastNativeReinforcementDetail = "";
        /// <summary>
        /// With -1, IsReinforcementTraceActive stays false for any non-negative mission time until
        /// a later value is stored here.
        /// </summary>
        private float _reinforcementTraceUntilMissionTime = -1f;
        private BattleSideEnum _reinforcementTraceSide = BattleSideEnum.None;
        private readonly List<ClientTransformSample> _clientTransformSamples = new List<ClientTransformSample>(ClientTransformMaxBufferedSamples);
        private float _lastHostGhostTeleportDiagTime = -1f;
        /// <summary>
        /// A set, so each integer pair is recorded once; Add returns false for repeats.
        /// </summary>
        private readonly HashSet<(int, int)> _loggedForceChargeForFormation = new HashSet<(int, int)>();

        /// <summary>
        /// Band edges in metres, in ascending order.
        /// </summary>
        private static readonly float[] LodDistanceBandMeters = new float[] { 10f, 25f, 50f, 75f, 100f, 150f, 200f, 300f };
        /// <summary>
        /// Looked up once when the type initializes; GetMethod returns null if no non-public
        /// instance SetMountAgent(Agent) overload exists.
        /// </summary>
        private static readonly MethodInfo SetMountAgentMethod = typeof(Agent).GetMethod(
            "SetMountAgent",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(Agent) },
            null);

        /// <summary>
        /// Static, so the values outlive any single behavior instance; they can only be set from
        /// inside this class.
        /// </summary>
        public static string LastObservedNativeReinforcementDetail { get; private set; } = "";
        public static string LastObservedNativeReinforcementBattleId { get; private set; } = "";

        /// <summary>
        /// Counts every skipped order but writes at most one log line per 10 seconds of UTC
        /// wall-clock time. The line reports how many were skipped since the last write, together
        /// with the details of the call that triggered it. Example: 25 calls within 10 s log
        /// count=1 on the first call. The next 24 only accumulate, and the first call after the
        /// window logs count=25.
        /// </summary>
        private void RecordSkippedZeroMaskHostOrder(
            OrderType orderType,
            BattleOrderVariant variant,
            bool issuedDuringDeployment,
            byte targetForm,
            ushort targetNumber)
        {
            _skippedZeroMaskHostOrdersSinceLog++;
            var now = DateTime.UtcNow;
            if (now < _nextZeroMaskHostOrderLogUtc)
            {
                return;
            }

            // The window is measured in wall-clock UTC time, independent of mission time.
            _nextZeroMaskHostOrderLogUtc = now.AddSeconds(10.0);
            var count = _skippedZeroMaskHostOrdersSinceLog;
            _skippedZeroMaskHostOrdersSinceLog = 0;
            DiagnosticLog2.WriteLine(
                $"[HOST SPNATIVE ORDER] suppressed zero-mask order count={count} " +
                $"variant={variant} orderType={orderType} deployment={issuedDuringDeployment} " +
                $"targetForm={targetForm} targetNumber={targetNumber}");
        }

        /// <summary>
        /// Keeps a batch count and running maxima, not totals; ResetPressureCounters clears them
        /// after each interval.
        /// </summary>
        private void RecordPressureStateBatch(int chunks, int maxEntries, int maxBytes)
        {
            _pressureStateBatches++;
            _pressureStateMaxChunks = Math.Max(_pressureStateMaxChunks, chunks);
            _pressureStateMaxEntries = Math.Max(_pressureStateMaxEntries, maxEntries);
            _pressureStateMaxBytes = Math.Max(_pressureStateMaxBytes, maxBytes);
        }

        /// <summary>
        /// Note the parameter order (chunks, bytes, entries, withTarget), which differs from
        /// RecordPressureStateBatch's (chunks, maxEntries, maxBytes); callers must match it.
        /// </summary>
        private void RecordPressureTargetChunk(int chunks, int bytes, int entries, int withTarget)
        {
            _pressureTargetBatches++;
            _pressureTargetMaxChunks = Math.Max(_pressureTargetMaxChunks, chunks);
            _pressureTargetMaxEntries = Math.Max(_pressureTargetMaxEntries, entries);
            _pressureTargetMaxBytes = Math.Max(_pressureTargetMaxBytes, bytes);
            _pressureTargetMaxWithTarget = Math.Max(_pressureTargetMaxWithTarget, withTarget);
        }

        private void RecordPressureHostOrder(OrderType orderType, bool duringDeployment)
        {
            // Each order counts once in the total, and deployment-phase orders also count in the
            // second counter; only the type of the latest order is kept.
            _pressureHostOrders++;
            if (duringDeployment)
            {
                _pressureHostDeploymentOrders++;
            }

            _pressureLastHostOrderType = orderType.ToString();
        }

        /// <summary>
        /// Accumulates frame time and does work only once PressureDiagnosticIntervalSec is reached.
        /// On reset, any overshoot is discarded: an accumulator of 4.99 plus dt 0.02 gives 5.01,
        /// which then resets to 0, so 0.01 is lost. Over long runs the effective interval therefore
        /// drifts slightly above the nominal one.
        /// </summary>
        private void LogSpNativePressureInterval(float dt)
        {
            _pressureDiagnosticAccumulator += dt;
            if (_pressureDiagnosticAccumulator < PressureDiagnosticIntervalSec)
            {
                return;
            }

            _pressureDiagnosticAccumulator = 0f;
            var agents = 0;
            // If enumerating the agents throws, the count becomes -1. That reports bucket
            // "unknown" and cannot by itself meet the 300-agent threshold.
            try
            {
                if (Mission != null)
                {
                    foreach (var agent in Mission.Agents)
                    {
                        // Unlike CountActiveHumanAgentsSafe, this count has no IsMount filter.
                        if (agent?.IsActive() == true && agent.Character != null)
                        {
                            agents++;
                        }
                    }
                }
            }
            catch
            {
                agents = -1;
            }

            // Any one of these conditions is enough to log: a large battle, multi-chunk batches,
            // any host order, or a batch at or above the near-MTU byte size.
            var hasPressure =
                agents >= 300 ||
                _pressureStateMaxChunks > 1 ||
                _pressureTargetMaxChunks > 1 ||
                _pressureHostOrders > 0 ||
                _pressureStateMaxBytes >= UnreliablePacketNearMtuBytes ||
                _pressureTargetMaxBytes >= UnreliablePacketNearMtuBytes;
            // Quiet intervals still clear the counters, so maxima never carry over into the next
            // interval.
            if (!hasPressure)
            {
                ResetPressureCounters();
                return;
            }

            // Examples: 450 agents gives "300-599" and -1 gives "unknown". "<300" appears only
            // when some other condition triggered the log.
            var agentBucket = agents < 0
                ? "unknown"
                : agents < 300
                    ? "<300"
                    : agents < 600
                        ? "300-599"
                        : "600+";
            // The queued reliable figures read 0 when there is no server.
            DiagnosticLog2.WriteLine(
                $"[SPNATIVE PRESSURE] HostInterval missionTime={Mission?.CurrentTime.ToString("F1") ?? "none"} " +
                $"agents={agents} bucket={agentBucket} " +
                $"stateBatches={_pressureStateBatches} stateMaxChunks={_pressureStateMaxChunks} " +
                $"stateMaxBytes={_pressureStateMaxBytes} stateMaxEntries={_pressureStateMaxEntries} " +
                $"targetBatches={_pressureTargetBatches} targetMaxChunks={_pressureTargetMaxChunks} " +
                $"targetMaxBytes={_pressureTargetMaxBytes} targetMaxEntries={_pressureTargetMaxEntries} " +
                $"targetWithTarget={_pressureTargetMaxWithTarget} hostOrders={_pressureHostOrders} " +
                $"deploymentOrders={_pressureHostDeploymentOrders} lastOrder={(string.IsNullOrEmpty(_pressureLastHostOrderType) ? "none" : _pressureLastHostOrderType)} " +
                $"queuedReliableMessages={CoopSession.Server?.SteamReliableQueuedMessages ?? 0} " +
                $"queuedReliableBytes={CoopSession.Server?.SteamReliableQueuedBytes ?? 0}");

            ResetPressureCounters();
        }

        private void ResetPressureCounters()
        {
            _pressureStateBatches = 0;
            _pressureStateMaxChunks = 0;
            _pressureStateMaxBytes = 0;
            _pressureStateMaxEntries = 0;
            _pressureTargetBatches = 0;
            _pressureTargetMaxChunks = 0;
            _pressureTargetMaxBytes = 0;
            _pressureTargetMaxEntries = 0;
            _pressureTargetMaxWithTarget = 0;
            _pressureHostOrders = 0;
            _pressureHostDeploymentOrders = 0;
            _pressureLastHostOrderType = "";
        }

        /// <summary>
        /// Clamps any convertible numeric value into 0..65535 and returns true. Examples: -5
        /// becomes 0, 70000 becomes 65535, and 12.7 rounds to 13 through Convert.ToInt64. It
        /// returns false for null, for values that cannot be converted (InvalidCastException or
        /// FormatException), and for values outside the long range (OverflowException). Such values
        /// are rejected rather than clamped.
        /// </summary>
        internal static bool TryExtractTransferCount(object value, out ushort count)
        {
            count = 0;
            if (value == null)
            {
                return false;
            }

            try
            {
                long converted = Convert.ToInt64(value);
                if (converted < 0)
                {
                    converted = 0;
                }
                if (converted > ushort.MaxValue)
                {
                    converted = ushort.MaxValue;
                }

                count = (ushort)converted;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only on the host, during a native battle, with a live server and an agent that has
        /// a Character; every other case returns silently after the base call.
        /// </summary>
        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (CoopSession.Server == null)
            {
                return;
            }

            if (agent == null)
            {
                return;
            }

            if (agent.Character == null)
            {
                return;
            }

            try
            {
                // The packet starts with Normal context and area -1; a hideout ambush spawn
                // recorded for this index overrides both.
                var packet = BuildSpawnPacket(agent);
                if (HideoutAmbushReinforcementContext.TryRecordCurrentSpawn(
                        packet.AgentIndex,
                        out int hideoutReinforcementAreaIndex,
                        out string hideoutSource))
                {
                    packet.SpawnContext = BattleAgentSpawnContexts.HideoutAmbushReinforcement;
                    packet.HideoutReinforcementAreaIndex = hideoutReinforcementAreaIndex;
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE HIDEOUT REINF] spawn packet area={hideoutReinforcementAreaIndex} " +
                        $"idx={packet.AgentIndex} char={packet.CharacterStringId} hero={packet.HeroStringId} " +
                        $"owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} source={hideoutSource}");
                }
                // Only one active client-controlled agent is kept. A second, different agent
                // resolving to controller 1 is demoted to 255 while the existing one is still
                // active.
                if (packet.ControllingPlayerId == 1 &&
                    _clientControlledAgent != null &&
                    !ReferenceEquals(_clientControlledAgent, agent) &&
                    _clientControlledAgent.IsActive())
                {
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE HIDEOUT REINF] duplicate client hero spawn demoted " +
                        $"hostIdx={packet.AgentIndex} hero={packet.HeroStringId} existingIdx={_clientControlledAgent.Index}");
                    packet.ControllingPlayerId = 255;
                }
                // Formation and command role are re-resolved here so the role reflects any
                // ControllingPlayerId demotion made just above.
                if (agent.Formation != null) packet.FormationIndex = (byte)agent.Formation.FormationIndex;
                packet.CommandTeamRole = TeamRouter.ResolveRelation(
                    Mission,
                    agent.Team,
                    packet.OwnerPlayerId,
                    packet.ControllingPlayerId);
                // The trace is written only inside the reinforcement trace window and with verbose
                // logging on; see IsReinforcementTraceActive.
                if (IsReinforcementTraceActive())
                {
                    var missionTime = Mission?.CurrentTime.ToString("F1", CultureInfo.InvariantCulture) ?? "none";
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE REINFORCEMENT TRACE] spawn wave={_reinforcementTraceWaveId} " +
                        $"waveSide={_reinforcementTraceSide} missionTime={missionTime} " +
                        $"idx={packet.AgentIndex} char={packet.CharacterStringId} hero={packet.HeroStringId} " +
                        $"team={packet.TeamSide} owner={packet.OwnerPlayerId} ctrl={packet.ControllingPlayerId} " +
                        $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} form={packet.FormationIndex} " +
                        $"teamRoute={TeamRouter.DescribeTeamRouting(Mission, agent.Team)} origin={DescribeAgentOriginParty(agent)} " +
                        $"mounted={packet.IsMounted} mountIdx={(agent.MountAgent?.Index ?? -1)} " +
                        $"activeHumans={CountActiveHumanAgentsSafe(Mission)}");
                }
                // Order matters: the binder records the packet, then the serialized bytes are
                // stored for replay and the same bytes are broadcast reliably and in order.
                AgentSpawnBinder.Record(packet);
                var bytes = PacketSerializer.SerializeSpNativeBattleAgentSpawn(packet);
                SpNativeBattleBehavior.RecordHostAgentSpawnForReplay(packet, bytes);
                CoopSession.Server.BroadcastRawReliableOrdered(bytes);

                // The owner is cached only after a successful broadcast; an exception earlier
                // skips this and every later step.
                _agentOwnerByIndex[packet.AgentIndex] = packet.OwnerPlayerId;
                // Negative indices clamp to 0. Capturing locals ties the handler to this specific
                // agent and index.
                var capturedIdx = (ushort)Math.Max(0, agent.Index);
                var capturedAgent = agent;
                Action del = () => OnHostAgentWieldedItemChange(capturedIdx, capturedAgent);
                capturedAgent.OnAgentWieldedItemChange += del;
                _wieldChangeHandlers[capturedIdx] = del;

                // Controller 1 marks the client's hero; it becomes the tracked client-controlled
                // agent, and a managed puppet is ensured for it.
                if (packet.ControllingPlayerId == 1)
                {
                    _clientControlledAgent = agent;
                    EnsureClientProxyManagedPuppet();
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE] Captured client-controlled agent idx={packet.AgentIndex} hero={packet.HeroStringId}");
                }

                // Agents merely owned by the client, not only the one it controls, are queued for
                // command-team relocation.
                if (packet.OwnerPlayerId == 1 || packet.ControllingPlayerId == 1)
                {
                    QueueClientCommandTeamRelocation(agent, "spawn-bind");
                }

                if (CoopSession.EnableVerboseLogging)
                {
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Spawn idx={packet.AgentIndex} char={packet.CharacterStringId} " +
                        $"hero={packet.HeroStringId} team={packet.TeamSide} ctrlPlayer={packet.ControllingPlayerId} owner={packet.OwnerPlayerId} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} formIdx={packet.FormationIndex} " +
                        $"teamRoute={TeamRouter.DescribeTeamRouting(Mission, agent.Team)} " +
                        $"pos=({packet.SpawnPositionX:F1},{packet.SpawnPositionY:F1},{packet.SpawnPositionZ:F1}) mounted={packet.IsMounted}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE] OnAgentBuild broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True only with verbose logging, a mission, and a mission time at or before the trace
        /// end; the default of -1 keeps it false.
        /// </summary>
        private bool IsReinforcementTraceActive()
        {
            return CoopSession.EnableVerboseLogging &&
                   Mission != null &&
                   Mission.CurrentTime <= _reinforcementTraceUntilMissionTime;
        }

        /// <summary>
        /// Prefers the mobile party's StringId, then the party's ToString(), then the literal
        /// "party"; it returns "none" when the origin is not a PartyBase.
        /// </summary>
        private static string DescribeAgentOriginParty(Agent agent)
        {
            var party = agent?.Origin?.BattleCombatant as PartyBase;
            if (party == null)
            {
                return "none";
            }

            return party.MobileParty?.StringId ?? party.ToString() ?? "party";
        }

        /// <summary>
        /// Counts active, non-mount agents that have a Character. Both a null mission and an
        /// enumeration failure return -1.
        /// </summary>
        private static int CountActiveHumanAgentsSafe(Mission mission)
        {
            if (mission == null)
            {
                return -1;
            }

            var count = 0;
            try
            {
                foreach (var agent in mission.Agents)
                {
                    if (agent != null && agent.IsActive() && agent.Character != null && !agent.IsMount)
                    {
                        count++;
                    }
                }
            }
            catch
            {
                return -1;
            }

            return count;
        }

        /// <summary>
        /// Builds the spawn packet from the agent's current state. Owner is 0 for the main party, 1
        /// for a ghost party and 255 otherwise. Controller is 0 for the main hero, 1 for the ghost
        /// hero (unless the agent is a companion mirror) and 255 otherwise. Equipment lists only
        /// non-empty slots.
        /// </summary>
        private static BattleAgentSpawnPacket BuildSpawnPacket(Agent agent)
        {
            ushort idx = (ushort)Math.Max(0, agent.Index);
            string characterId = agent.Character?.StringId ?? "";

            string heroId = "", heroName = "", heroFirst = "";
            Hero spawnedHero = null;
            if (agent.Character is CharacterObject co && co.HeroObject != null)
            {
                var h = co.HeroObject;
                spawnedHero = h;
                heroId = h.StringId ?? "";
                heroName = h.Name?.ToString() ?? "";
                heroFirst = h.FirstName?.ToString() ?? "";
            }

            // Defender maps to 1; attacker, any other side, and no team all map to 0.
            byte teamSide = agent.Team == null ? (byte)0 : (byte)(agent.Team.Side == BattleSideEnum.Defender ? 1 : 0);

            // 0xFF marks an agent without a formation.
            byte formIdx = 0xFF;
            if (agent.Formation != null) formIdx = (byte)agent.Formation.FormationIndex;

            var pos = agent.Position;
            float dir = agent.MovementDirectionAsAngle;

            // A mounted agent whose MountAgent is null still reports IsMounted with an empty mount
            // id.
            bool mounted = agent.HasMount;
            string mountId = "";
            if (mounted && agent.MountAgent != null)
            {
                mountId = agent.MountAgent.Character?.StringId ?? "";
            }

            byte ownerPlayerId = 255;
            var originParty = agent.Origin?.BattleCombatant as PartyBase;
            if (originParty?.MobileParty != null)
            {
                var mp = originParty.MobileParty;
                if (mp == CampaignMainParty.MainParty)
                {
                    ownerPlayerId = 0;
                }
                else if (CoopSession.GhostPartyIds != null &&
                         !string.IsNullOrEmpty(mp.StringId) &&
                         CoopSession.GhostPartyIds.Contains(mp.StringId))
                {
                    ownerPlayerId = 1;
                }
            }

            string originalCompanionHeroId = null;
            // The companion lookup runs only for client-owned agents, because && short-circuits
            // when ownerPlayerId is not 1.
            bool isClientCompanionMirror =
                ownerPlayerId == 1 &&
                CoopClientPlayerStateBehavior.TryGetRemoteBattleCompanionOriginalHeroId(
                    spawnedHero,
                    out originalCompanionHeroId);
            if (isClientCompanionMirror)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE] Remapped client companion mirror spawn identity " +
                    $"mirrorHero={heroId} mirrorChar={characterId} original={originalCompanionHeroId} ghostHero={CoopSession.GhostHeroStringId}");
                // Both hero id and character id become the original companion's id, while HeroName
                // and HeroFirstName keep the mirror's values.
                heroId = originalCompanionHeroId;
                characterId = originalCompanionHeroId;
            }

            byte controllingPlayerId = 255;
            if (!string.IsNullOrEmpty(heroId))
            {
                // The main-hero test still applies to mirrors; only the ghost-hero match to
                // controller 1 is blocked for them.
                if (Hero.MainHero != null && heroId == Hero.MainHero.StringId)
                {
                    controllingPlayerId = 0;
                }
                else if (!isClientCompanionMirror &&
                         !string.IsNullOrEmpty(CoopSession.GhostHeroStringId) &&
                         heroId == CoopSession.GhostHeroStringId)
                {
                    controllingPlayerId = 1;
                }
            }

            var equipment = new List<BattleEquipmentSlot>(12);
            var eq = agent.SpawnEquipment;
            if (eq != null)
            {
                // Scans the first 12 EquipmentIndex values. SlotIndex keeps the original index, so
                // empty slots leave gaps instead of shifting later items down.
                for (int i = 0; i < 12; i++)
                {
                    var element = eq[(EquipmentIndex)i];
                    if (element.IsEmpty || element.Item == null) continue;
                    equipment.Add(new BattleEquipmentSlot
                    {
                        SlotIndex       = (byte)i,
                        ItemStringId    = element.Item.StringId ?? "",
                        ItemModifierId  = element.ItemModifier?.StringId ?? ""
                    });
                }
            }

            // CommandTeamRole here uses the static Mission.Current, because this method is static
            // and has no instance Mission.
            return new BattleAgentSpawnPacket
            {
                BattleId             = CoopSession.SpNativeBattleId ?? "",
                AgentIndex           = idx,
                CharacterStringId    = characterId,
                HeroStringId         = heroId,
                HeroName             = heroName,
                HeroFirstName        = heroFirst,
                TeamSide             = teamSide,
                FormationIndex       = formIdx,
                CommandTeamRole      = TeamRouter.ResolveRelation(
                    Mission.Current,
                    agent.Team,
                    ownerPlayerId,
                    controllingPlayerId),
                SpawnPositionX       = pos.x,
                SpawnPositionY       = pos.y,
                SpawnPositionZ       = pos.z,
                SpawnDirection       = dir,
                IsMounted            = mounted,
                MountCharacterStringId = mountId,
                ControllingPlayerId  = controllingPlayerId,
                OwnerPlayerId        = ownerPlayerId,
                SpawnContext         = BattleAgentSpawnContexts.Normal,
                HideoutReinforcementAreaIndex = -1,
                Equipment            = equipment.ToArray()
            };
        }

        /// <summary>
        /// Distance statistics for one group of agents. MinDistance starts at float.MaxValue so the
        /// first sample always lowers it, and Reset restores that same starting state.
        /// </summary>
        private sealed class DistanceAggregate
        {
            public readonly List<float> Samples = new List<float>(4096);
            public readonly int[] BandHistogram = new int[LodDistanceBandCount];
            public int SampleCount;
            public int InRangeCount;
            public int ClosestCount;
            public int FarCount;
            public int OutOfRangeCount;
            public float SumDistance;
            public float MinDistance = float.MaxValue;
            public float MaxDistance;

            public void Reset()
            {
                Samples.Clear();
                Array.Clear(BandHistogram, 0, BandHistogram.Length);
                SampleCount = 0;
                InRangeCount = 0;
                ClosestCount = 0;
                FarCount = 0;
                OutOfRangeCount = 0;
                SumDistance = 0f;
                MinDistance = float.MaxValue;
                MaxDistance = 0f;
            }
        }

        /// <summary>
        /// Same sample, histogram and count layout as DistanceAggregate, but without sum, minimum
        /// or maximum.
        /// </summary>
        private sealed class LodAgentMetricAggregate
        {
            public readonly List<float> Samples = new List<float>(4096);
            public readonly int[] BandHistogram = new int[LodDistanceBandCount];
            public int SampleCount;
            public int InRangeCount;
            public int ClosestCount;
            public int FarCount;
            public int OutOfRangeCount;

            public void Reset()
            {
                Samples.Clear();
                Array.Clear(BandHistogram, 0, BandHistogram.Length);
                SampleCount = 0;
                InRangeCount = 0;
                ClosestCount = 0;
                FarCount = 0;
                OutOfRangeCount = 0;
            }
        }

        /// <summary>
        /// Per host index: whether a mount relay is active, a pending mount index, and the time and
        /// number of relay attempts.
        /// </summary>
        private sealed class MountRelayState
        {
            public bool IsRelayActive;
            public ushort HostIndex;
            public bool HasPendingMountState;
            public int MountIndex;
            public float LastRelayTime;
            public int RelayAttempts;
        }

        /// <summary>
        /// Each optional index is paired with a Has flag rather than a sentinel. PendingIndex and
        /// LastIndex start at ushort.MaxValue and ControlTime starts at -1.
        /// </summary>
        private sealed class SpectatorControlState
        {
            public Agent Agent;
            public bool HasPrimaryIndex;
            public ushort PrimaryIndex;
            public bool HasSecondaryIndex;
            public ushort SecondaryIndex;
            public bool HasMountIndex;
            public ushort MountIndex;
            public bool HasRiderIndex;
            public ushort RiderIndex;
            public bool HasFormationIndex;
            public ushort FormationIndex;
            public bool HasTargetIndex;
            public ushort TargetIndex;
            public bool IsGhostControlled;
            public bool IsClientControlled;
            public ushort PendingIndex = ushort.MaxValue;
            public float ControlTime = -1f;
            public ushort LastIndex = ushort.MaxValue;
            public string LastDetail = "";
        }

        /// <summary>
        /// Immutable once constructed; all fields are readonly and set only by the constructor.
        /// </summary>
        private struct ClientTransformSample
        {
            public readonly Vec3 Position;
            public readonly float BodyFacing;
            public readonly float Time;
            public readonly bool IsStopped;

            public ClientTransformSample(Vec3 position, float bodyFacing, float time, bool isStopped)
            {
                Position = position;
                BodyFacing = bodyFacing;
                Time = time;
                IsStopped = isStopped;
            }
        }

        /// <summary>
        /// Explicit values; Unset is 0 and is therefore the enum's default value.
        /// </summary>
        private enum EquipmentSlotKind
        {
            Unset = 0,
            Main = 1,
            Off = 2,
            Usage = 3,
            Spare = 4
        }
    }
}
