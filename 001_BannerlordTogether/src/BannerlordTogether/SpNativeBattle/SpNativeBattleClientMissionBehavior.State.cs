/*
 * Holds the per-instance and static state of the client mission behavior that mirrors a host's
 * battle, plus the small data classes that state stores. Most mirrored data sits in dictionaries
 * and sets keyed by the host's ushort agent index, while _hostIndexByAgent and several Agent-keyed
 * maps work from local Agent objects instead. Many scalar fields start at values no real reading
 * matches before first assignment: -128, -1, -1000, ushort.MaxValue and DateTime.MinValue. Static
 * reflection handles to non-public engine members are resolved once at type initialization and
 * shared by every instance, like the static ActionIndexCache cache. DriftBucket resets its window
 * counters in place, and RosterSnapshot and CasualtyApplyReport build themselves from their
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.DotNet;
namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Client-side mission behavior that mirrors the host's single-player
    /// battle, keyed by host agent index.
    /// </summary>
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Maps a host agent index to the local Agent standing for it; _hostIndexByAgent holds the
        /// opposite direction.
        /// </summary>
        private readonly Dictionary<ushort, Agent> _agentsByHostIndex = new Dictionary<ushort, Agent>();
        /// <summary>
        /// Despite its name, this is a plain set of Agent references with no host-index key.
        /// </summary>
        private readonly HashSet<Agent> _boundAgentsByHostIndex = new HashSet<Agent>();
        private readonly HashSet<Agent> _clientOwnedAgents = new HashSet<Agent>();
        /// <summary>
        /// Last observed local player wield state (main hand, off hand, usage).
        /// Sentinel `-128` means "hasn't been observed yet".
        /// </summary>
        private sbyte _lastClientPlayerEquipmentMain = -128;
        private sbyte _lastClientPlayerEquipmentOff = -128;
        private sbyte _lastClientPlayerEquipmentUsage = -128;
        /// <summary>
        /// A single PlayerCombatSync instance is created with the "CLIENT" label and kept for the
        /// whole life of this behavior.
        /// </summary>
        private readonly PlayerCombatSync _playerPresentationMirror = new PlayerCombatSync("CLIENT");
        /// <summary>
        /// Per-agent dismount intent tracking.
        /// </summary>
        private readonly Dictionary<Agent, DismountIntent> _dismountIntent = new Dictionary<Agent, DismountIntent>();
        /// <summary>
        /// Keyed by rider Agent, with the mount Agent as the value.
        /// </summary>
        private readonly Dictionary<Agent, Agent> _lastDetachedMountByRider = new Dictionary<Agent, Agent>();
        /// <summary>
        /// Keyed by mount Agent, with a world position as the value.
        /// </summary>
        private readonly Dictionary<Agent, Vec3> _detachedMountHoldPosition = new Dictionary<Agent, Vec3>();
        /// <summary>
        /// Per-agent mount intent tracking.
        /// </summary>
        private readonly Dictionary<Agent, MountIntent> _mountIntent = new Dictionary<Agent, MountIntent>();
        /// <summary>
        /// Keyed by rider Agent; a new ForceRemountMarker starts with Active set to true.
        /// </summary>
        private readonly Dictionary<Agent, ForceRemountMarker> _forceRemountedRiders = new Dictionary<Agent, ForceRemountMarker>();
        /// <summary>
        /// Holds one float time value per host index, read against the same clock the other *Sec
        /// fields use.
        /// </summary>
        private readonly Dictionary<ushort, float> _missileWieldVisualDelayUntilByHostIndex = new Dictionary<ushort, float>();
        private readonly Dictionary<ushort, PendingWieldRefresh> _pendingWieldVisualRefreshByHostIndex =
            new Dictionary<ushort, PendingWieldRefresh>();
        private readonly Dictionary<ushort, VisualWieldState>
            _visualWieldStateByHostIndex = new Dictionary<ushort, VisualWieldState>();
        /// <summary>
        /// Starts at ushort.MaxValue rather than 0, so a comparison against host index 0 does not
        /// match before a real index has been stored.
        /// </summary>
        private ushort _lastClientMountTopologyMountIndex = ushort.MaxValue;
        private readonly Dictionary<ushort, float> _latestLookAngle =
            new Dictionary<ushort, float>();
        private readonly Dictionary<ushort, ReplicatedInput> _latestReplicatedInput =
            new Dictionary<ushort, ReplicatedInput>();
        private readonly Dictionary<ushort, AgentPoseSnapshot>     _latestPositionSnapshot =
            new Dictionary<ushort, AgentPoseSnapshot>();
        /// <summary>
        /// Latest merged host agent state per host index.
        /// </summary>
        private readonly Dictionary<ushort, BattleAgentStateEntry>      _latestMergedStateByHostIndex =
            new Dictionary<ushort, BattleAgentStateEntry>();
        /// <summary>
        /// Foot and mounted AgentStateRecord entries are kept in separate maps, so one host index
        /// can hold one of each at the same time.
        /// </summary>
        private readonly Dictionary<ushort, AgentStateRecord>   _latestTaldarixFootReplayByHostIndex =
            new Dictionary<ushort, AgentStateRecord>();
        private readonly Dictionary<ushort, AgentStateRecord> _latestTaldarixMountedReplayByHostIndex =
            new Dictionary<ushort, AgentStateRecord>();
        private readonly Dictionary<ushort, SoftCorrectionState> _taldarixSoftCorrectionByHostIndex =
            new Dictionary<ushort, SoftCorrectionState>();
        /// <summary>
        /// These two sets record host indices only, one for foot and one for mounted claims, and
        /// mirror the split between the two replay maps above.
        /// </summary>
        private readonly HashSet<ushort> _taldarixFootPuppetControllerClaims = new HashSet<ushort>();
        private readonly HashSet<ushort> _taldarixMountedPuppetControllerClaims = new HashSet<ushort>();
        private readonly Dictionary<ushort, float> _lastFootDriftSqByHostIndex =
            new Dictionary<ushort, float>();
        /// <summary>
        /// Per-agent pending emergency glide.
        /// </summary>
        private readonly Dictionary<Agent, EmergencyGlide> _pendingEmergencyGlides =
            new Dictionary<Agent, EmergencyGlide>();
        private readonly HashSet<int> _weaponVisualsEnsured = new HashSet<int>();
        /// <summary>
        /// These four times start at -1, below any non-negative clock reading, so the first
        /// elapsed-time check sees no earlier event.
        /// </summary>
        private float _localMainPseudoDeathLastDiagTime = -1f;
        private float _localMainPseudoDeathLastMessageTime = -1f;
        private float _localMainPseudoDeathLastSergeantReleaseTime = -1f;
        private float _localMainPseudoDeathLastMountDetachLogTime = -1f;
        /// <summary>
        /// Host agent indices confirmed dead.
        /// </summary>
        private readonly HashSet<ushort> _deadHostAgentIndices = new HashSet<ushort>();
        /// <summary>
        /// Kept apart from _deadHostAgentIndices, so a host index can be marked pending without yet
        /// being in the confirmed-dead set.
        /// </summary>
        private readonly HashSet<ushort> _deathPendingHostAgentIndices = new HashSet<ushort>();
        /// <summary>
        /// Mapping from local Agent back to its host index.
        /// </summary>
        private readonly Dictionary<Agent, ushort> _hostIndexByAgent = new Dictionary<Agent, ushort>();
        /// <summary>
        /// Owner client player id per host agent.
        /// </summary>
        private readonly Dictionary<ushort, byte> _ownerPlayerIdByHostIndex = new Dictionary<ushort, byte>();
        /// <summary>
        /// Controlling client player id per host agent.
        /// </summary>
        private readonly Dictionary<ushort, byte> _controllingPlayerIdByHostIndex = new Dictionary<ushort, byte>();
        private readonly Dictionary<ushort, BattleSideEnum> _teamSideByHostIndex = new Dictionary<ushort, BattleSideEnum>();
        private readonly HashSet<int> _suppressedSpectatorClientProxyLocalAgentIndices = new HashSet<int>();
        private readonly HashSet<int> _suppressedSpectatorShellStandInLocalAgentIndices = new HashSet<int>();
        /// <summary>
        /// The set of host indices goes with a per-index last-seen time in the next map, and both
        /// are keyed the same way.
        /// </summary>
        private readonly HashSet<ushort> _spectatorControlledHostAgentIndices = new HashSet<ushort>();
        private readonly Dictionary<ushort, float> _spectatorControlledHostAgentLastSeenSec = new Dictionary<ushort, float>();
        private readonly Dictionary<ushort, SpectatorControlLabel> _spectatorControlLabelsByHostIndex = new Dictionary<ushort, SpectatorControlLabel>();
        /// <summary>
        /// Both this map and _hostTargetAuthorityTargetByAgentIndex go from one host index to
        /// another host index, the agent and its target.
        /// </summary>
        private readonly Dictionary<ushort, ushort> _latestHostTargetByAgentIndex = new Dictionary<ushort, ushort>();
        private readonly HashSet<Agent> _hostTargetAuthorityAgents = new HashSet<Agent>();
        private readonly HashSet<Agent> _localMainThreatTargetAgents = new HashSet<Agent>();
        /// <summary>
        /// Holds a per-Agent time value that pairs with the _localMainThreatTargetAgents set above.
        /// </summary>
        private readonly Dictionary<Agent, float> _localMainThreatHoldUntil = new Dictionary<Agent, float>();
        private readonly Dictionary<ushort, ushort> _hostTargetAuthorityTargetByAgentIndex = new Dictionary<ushort, ushort>();
        private readonly Dictionary<ushort, RecentDeathRecord> _recentDeathByHostIndex = new Dictionary<ushort, RecentDeathRecord>();
        private readonly HashSet<ushort> _reportedLocalMountDownRiderIndices = new HashSet<ushort>();
        private readonly Dictionary<Agent, float> _authoritativeHealthByAgent = new Dictionary<Agent, float>();
        /// <summary>
        /// One DriftBucket is created and reused; DriftBucket.Reset clears it in place for each new
        /// window.
        /// </summary>
        private readonly DriftBucket _driftBucket = new DriftBucket();
        private float _playerRoleRepairLastLogSec = -1f;
        /// <summary>
        /// Starts at -1000 instead of -1, so at clock time 0 the elapsed time already reads 0 -
        /// (-1000) = 1000 seconds.
        /// </summary>
        private float _lastSuppressedHostRepresentationHitOnLocalMainTime = -1000f;
        private float _clientMainSpawnPacketFirstSeenTime = -1f;
        /// <summary>
        /// Holds one first-seen time per host index, where _clientMainSpawnPacketFirstSeenTime
        /// holds a single value.
        /// </summary>
        private readonly Dictionary<ushort, float> _ownedSpawnPacketFirstSeenTime =
            new Dictionary<ushort, float>();
        /// <summary>
        /// ushort.MaxValue is the starting value, the same as _lastClientMountTopologyMountIndex.
        /// </summary>
        private ushort _spectatorBattleControlHostIndex = ushort.MaxValue;
        private readonly HashSet<string> _spectatorHeroEligibilityRejectLogs = new HashSet<string>();
        private readonly HashSet<string> _spectatorTakeoverPreflightRejectLogs = new HashSet<string>();
        private readonly Dictionary<int, AgentNamePair> _spectatorStandingPointRisksByAgentIndex =
            new Dictionary<int, AgentNamePair>();
        /// <summary>
        /// -1000 start value, the same as _lastSuppressedHostRepresentationHitOnLocalMainTime.
        /// </summary>
        private float _spectatorStandingPointRiskRefreshTime = -1000f;
        /// <summary>
        /// DateTime.MinValue is earlier than any real UTC time, so the first check against the
        /// current time passes at once; the two later DateTime fields start the same way.
        /// </summary>
        private DateTime _nextZeroMaskOrderLogUtc = DateTime.MinValue;
        private string _lastFormationMembershipSignature = "";
        private DateTime _nextCommandAssignmentAckLogUtc = DateTime.MinValue;
        private DateTime _nextCommandAssignmentReplayRequestUtc = DateTime.MinValue;
        private float _lastEarlyRemoteHostRelocationSec = -1f;
        private float _lastSelectionVisualRefreshSec = -1f;
        private readonly HashSet<Agent> _clientSelectionContourAgents = new HashSet<Agent>();
        private float _lastSelectionContourRefreshSec = -1f;
        /// <summary>
        /// The queue keeps spawn packets in arrival order, and _pendingSpawnLookupHostIndices gives
        /// constant-time membership tests for their host indices without scanning the queue.
        /// </summary>
        private readonly Queue<BattleAgentSpawnPacket> _pendingSpawnLookups = new Queue<BattleAgentSpawnPacket>();
        private readonly HashSet<ushort> _pendingSpawnLookupHostIndices = new HashSet<ushort>();
        private readonly HashSet<ushort> _reinforcementTraceQueuedHostIndices = new HashSet<ushort>();
        private readonly HashSet<ushort> _reinforcementTracePendingHostIndices = new HashSet<ushort>();
        private readonly HashSet<ushort> _reinforcementTraceBoundHostIndices = new HashSet<ushort>();
        private readonly HashSet<ushort> _teamRouteUnresolvedLoggedHostIndices = new HashSet<ushort>();
        /// <summary>
        /// Each entry pairs a missile spawn packet with a float. A List is used here rather than a
        /// Queue, so entries can be removed from any position.
        /// </summary>
        private readonly List<(BattleMissileSpawnPacket, float)> _pendingMissiles =
            new List<(BattleMissileSpawnPacket, float)>();
        /// <summary>
        /// Same pattern as the spawn lookups: the dictionary finds a pending death by host index,
        /// and _pendingDeathOrder keeps the order in which host indices arrived.
        /// </summary>
        private readonly Dictionary<ushort, PendingDeath> _pendingDeathsByHostIndex = new Dictionary<ushort, PendingDeath>();
        private readonly Queue<ushort> _pendingDeathOrder = new Queue<ushort>();
        private readonly HashSet<int> _act1NonReloadSeen = new HashSet<int>();
        /// <summary>
        /// Reflection lookup of the non-public Agent.SetMountAgent(Agent) overload. GetMethod
        /// returns null when no such member exists, so this field can be null.
        /// </summary>
        private static readonly MethodInfo SetMountAgentMethod = typeof(Agent).GetMethod(
            "SetMountAgent",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(Agent) },
            null);
        /// <summary>
        /// Looks up the non-public ActionIndexCache(int) constructor. GetConstructor returns null
        /// when it is not found.
        /// </summary>
        private static readonly ConstructorInfo ActionIndexCacheIntCtor = typeof(ActionIndexCache).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(int) },
            null);
        /// <summary>
        /// Static, so this int-to-ActionIndexCache cache is shared by every instance of the
        /// behavior and lasts beyond a single mission.
        /// </summary>
        private static readonly Dictionary<int, ActionIndexCache> _actionIndexCacheCache =
            new Dictionary<int, ActionIndexCache>();
        /// <summary>
        /// Spam gate for archer-state diagnostics. Defaults off.
        /// </summary>
        private static readonly bool EnableArcherDiagnostics = false;
        /// <summary>
        /// Spam gate for the per-agent drift diagnostic. Defaults off.
        /// </summary>
        private static readonly bool EnableDriftDiagnostics = false;
        /// <summary>
        /// Gate for the drift bucket diagnostics. Defaults on.
        /// </summary>
        private static readonly bool EnableDriftBucketDiagnostics = true;
        /// <summary>
        /// Both FieldInfo handles point at the private _units2D field, one on LineFormation and one
        /// on ColumnFormation. Each is null if the field is not present.
        /// </summary>
        private static readonly FieldInfo LineFormationUnits2DField = typeof(LineFormation).GetField(
            "_units2D", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ColumnFormationUnits2DField = typeof(ColumnFormation).GetField(
            "_units2D", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Resolved by name only, with no parameter types given, unlike SetMountAgentMethod.
        /// </summary>
        private static readonly MethodInfo MapEventPartyCommitXpGainMethod = typeof(TaleWorlds.CampaignSystem.MapEvents.MapEventParty).GetMethod(
            "CommitXpGain",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Contour color for client-selected agents.
        /// </summary>
        private static readonly uint ClientSelectionContourColor =
            new Color(0.44f, 0.83f, 0.26f, 1f).ToUnsignedInteger();
        /// <summary>
        /// Pending cleanup reason for the client hideout mission.
        /// </summary>
        private static string _deferredClientHideoutCleanupReason = string.Empty;

        private static readonly ConstructorInfo _aicIntCtor = typeof(ActionIndexCache).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(int) },
            null);

        /// <summary>IsHostOwnedCompanionAgent guarded by null and activity checks.</summary>
        private bool IsActiveHostOwnedCompanionAgent(Agent agent)
        {
            // The && short-circuits, so IsHostOwnedCompanionAgent is never called for a null agent
            // or one that is not active.
            return agent != null && agent.IsActive() && this.IsHostOwnedCompanionAgent(agent);
        }

        /// <summary>
        /// Rider and its host index are fixed at creation, but Mount can be replaced later. Timing,
        /// hold and status fields start at 0, false or a zero vector until set.
        /// </summary>
        private sealed class DismountIntent
        {
            public readonly ushort RiderHostIndex;
            public readonly Agent Rider;
            public Agent Mount;
            public float StartedAtSec;
            public float LastDriftSec;
            public int Attempts;
            public bool Confirmed;
            public Vec3 HoldPosition;
            public float HoldUntilSec;
            public bool Released;

            public DismountIntent(ushort riderHostIndex, Agent rider, Agent mount)
            {
                RiderHostIndex = riderHostIndex;
                Rider = rider;
                Mount = mount;
            }
        }

        /// <summary>
        /// Unlike DismountIntent, Rider and Mount are both readonly. ExpiresAtSec, ElapsedSec,
        /// Attempts and Accepted start at their defaults, which are 0 and false.
        /// </summary>
        private sealed class MountIntent
        {
            public readonly ushort RiderHostIndex;
            public readonly Agent Rider;
            public readonly Agent Mount;
            public Vec3 TargetPosition;
            public Vec3 MountPosition;
            public float RequestedAtSec;
            public float ExpiresAtSec;
            public float ElapsedSec;
            public int Attempts;
            public bool Accepted;

            public MountIntent(ushort riderHostIndex, Agent rider, Agent mount, Vec3 targetPosition, Vec3 mountPosition, float requestedAtSec)
            {
                RiderHostIndex = riderHostIndex;
                Rider = rider;
                Mount = mount;
                TargetPosition = targetPosition;
                MountPosition = mountPosition;
                RequestedAtSec = requestedAtSec;
            }
        }

        private sealed class ForceRemountMarker
        {
            public float StartSec;
            public float EndSec;
            public bool Active = true;
        }

        /// <summary>
        /// Holds two separate weapon indices, active and visual, plus a wielded flag, so the two
        /// indices can differ for one agent.
        /// </summary>
        private sealed class VisualWieldState
        {
            public int ActiveWeaponIndex;
            public int VisualWeaponIndex;
            public bool Wielded;
        }

        /// <summary>
        /// Holds the main and off hand slot indices, with DueSec as the time at which a refresh is
        /// due.
        /// </summary>
        private sealed class PendingWieldRefresh
        {
            public readonly ushort HostIndex;
            public readonly Agent Agent;
            public int MainHandIndex;
            public int OffHandIndex;
            public float DueSec;
            public int Attempts;

            public PendingWieldRefresh(ushort hostIndex, Agent agent, int mainHandIndex, int offHandIndex, float dueSec)
            {
                HostIndex = hostIndex;
                Agent = agent;
                MainHandIndex = mainHandIndex;
                OffHandIndex = offHandIndex;
                DueSec = dueSec;
                // Attempts starts at 1 rather than 0, so creating the refresh counts as the first
                // attempt.
                Attempts = 1;
            }
        }

        /// <summary>
        /// The constructor does not set HeightDrop, MaxSpeed or Lift, so they stay 0 until assigned
        /// after construction.
        /// </summary>
        private sealed class EmergencyGlide
        {
            public readonly Agent Agent;
            public ushort HostIndex;
            public Vec3 StartPosition;
            public Vec3 TargetPosition;
            public Vec3 Velocity;
            public float StartSec;
            public float DurationSec;
            public float ElapsedSec;
            public float HeightDrop;
            public float MaxSpeed;
            public float Lift;
            public string Reason;

            public EmergencyGlide(Agent agent, ushort hostIndex, Vec3 startPosition, Vec3 targetPosition, Vec3 velocity, float startSec, float durationSec, float elapsedSec, string reason)
            {
                Agent = agent;
                HostIndex = hostIndex;
                StartPosition = startPosition;
                TargetPosition = targetPosition;
                Velocity = velocity;
                StartSec = startSec;
                DurationSec = durationSec;
                ElapsedSec = elapsedSec;
                Reason = reason;
            }
        }

        private sealed class SpectatorControlLabel
        {
            public ushort HostIndex;
            public bool Visible;
            public bool Pinned;
            public string Text = "";
        }

        /// <summary>
        /// Gathers statistics for one time window. Each metric keeps a sum, a maximum and, for
        /// most, a count, and Samples keeps the individual drift values.
        /// </summary>
        private sealed class DriftBucket
        {
            public bool HasWindow;
            public float WindowStartSec;
            public float WindowEndSec;
            public int SampleCount;
            public float DriftSum;
            public float DriftMax;
            public int OverCount;
            public int ResyncCount;
            public int SnapCount;
            public int SkipCount;
            public int HoldCount;
            public int FadeCount;
            public float ErrorSum;
            public float ErrorMax;
            public int ErrorCount;
            public float PositionSum;
            public float PositionMax;
            public int PositionCount;
            public float SpeedSum;
            public float SpeedMax;
            public int SpeedCount;
            public float YawSum;
            public float YawMax;
            public int YawCount;
            public float HeightSum;
            public float HeightMax;
            public int HeightCount;
            public int StallCount;
            public int RecoverCount;
            public int RetryCount;
            public int ReplayCount;
            public int LandCount;
            public int LandRetryCount;
            public int ClampCount;
            public float ClampSum;
            public float ClampMax;
            public readonly List<float> Samples = new List<float>();

            /// <summary>
            /// Sets the new window bounds and HasWindow, empties Samples, and returns every
            /// counter, sum and maximum to 0. The Samples list is cleared and reused, not
            /// reallocated.
            /// </summary>
            public void Reset(float windowStartSec, float windowEndSec)
            {
                HasWindow = true;
                WindowStartSec = windowStartSec;
                WindowEndSec = windowEndSec;
                Samples.Clear();
                SampleCount = 0;
                DriftSum = 0f;
                DriftMax = 0f;
                OverCount = 0;
                ResyncCount = 0;
                SnapCount = 0;
                SkipCount = 0;
                HoldCount = 0;
                FadeCount = 0;
                ErrorSum = 0f;
                ErrorMax = 0f;
                ErrorCount = 0;
                PositionSum = 0f;
                PositionMax = 0f;
                PositionCount = 0;
                SpeedSum = 0f;
                SpeedMax = 0f;
                SpeedCount = 0;
                YawSum = 0f;
                YawMax = 0f;
                YawCount = 0;
                HeightSum = 0f;
                HeightMax = 0f;
                HeightCount = 0;
                StallCount = 0;
                RecoverCount = 0;
                RetryCount = 0;
                ReplayCount = 0;
                LandCount = 0;
                LandRetryCount = 0;
                ClampCount = 0;
                ClampSum = 0f;
                ClampMax = 0f;
            }
        }

        private sealed class CompanionIdentitySnapshot
        {
            public int ReinforcementAttempts;
            public int ReinforcementBound;
            public int ReplayAttempts;
            public int ReplayBound;
            public int LastSequence;
            public string Note = "";
        }

        /// <summary>
        /// A copy of a TroopRoster's non-hero troops, merged by character StringId.
        /// </summary>
        private sealed class RosterSnapshot
        {
            public readonly Dictionary<string, TroopRecord> troopsById = new Dictionary<string, TroopRecord>();

            /// <summary>
            /// Both totals have private setters, so only FromRoster changes them. They add up only
            /// the elements that pass its filters.
            /// </summary>
            public int TotalNumber { get; private set; }

            public int TotalWounded { get; private set; }

            /// <summary>
            /// Counts distinct troop ids, not soldiers. For example, two elements with the same
            /// StringId give a TroopTypeCount of 1.
            /// </summary>
            public int TroopTypeCount => troopsById.Count;

            public static RosterSnapshot FromRoster(TroopRoster roster)
            {
                RosterSnapshot snapshot = new RosterSnapshot();
                // A null roster gives an empty snapshot with both totals at 0 instead of an
                // exception.
                if (roster == null)
                {
                    return snapshot;
                }
                int count = roster.Count;
                for (int index = 0; index < count; index++)
                {
                    TroopRosterElement element = roster.GetElementCopyAtIndex(index);
                    CharacterObject character = element.Character;
                    // Heroes and elements with no character are skipped, so they add nothing to
                    // the map or the totals.
                    if (character == null || character.IsHero)
                    {
                        continue;
                    }
                    // A null StringId becomes "", and the next check then skips that element along
                    // with any element whose id is already empty.
                    string troopId = character.StringId ?? "";
                    if (string.IsNullOrEmpty(troopId))
                    {
                        continue;
                    }
                    // Repeated elements with the same id are merged by adding to the stored
                    // record. For example, Number 5 followed by Number 3 for the same id stores 8.
                    snapshot.troopsById.TryGetValue(troopId, out TroopRecord existing);
                    snapshot.troopsById[troopId] = new TroopRecord(
                        existing.Number + element.Number,
                        existing.WoundedNumber + element.WoundedNumber,
                        existing.Xp + element.Xp);
                    snapshot.TotalNumber += element.Number;
                    snapshot.TotalWounded += element.WoundedNumber;
                }
                return snapshot;
            }
        }

        private struct CasualtyApplyReport
        {
            public string Mode;
            public string Source;
            public int Sum;
            public int Baseline;
            public int HostCount;
            public int LocalCount;
            public int Pending;
            public int PendingBaseline;
            public int Previous;
            public int PreviousBaseline;
            public int Missing;
            public int Extra;
            public int Stale;
            public int Late;
            public int Retries;

            /// <summary>
            /// Sum is hostCount + localCount. For example, host 3 and local 2 give a Sum of 5.
            /// Baseline, Previous and PreviousBaseline are set to -1, in line with the
            /// "incremental-no-baseline" mode. Pending and PendingBaseline keep their default of 0.
            /// </summary>
            public static CasualtyApplyReport Create(int hostCount, int localCount, int missing, int extra, int stale, int late)
            {
                return new CasualtyApplyReport
                {
                    Mode = "incremental-no-baseline",
                    Source = "host-packet",
                    Sum = hostCount + localCount,
                    Baseline = -1,
                    HostCount = hostCount,
                    LocalCount = localCount,
                    Previous = -1,
                    PreviousBaseline = -1,
                    Missing = missing,
                    Extra = extra,
                    Stale = stale,
                    Late = late,
                    Retries = 0
                };
            }
        }

        /// <summary>
        /// Holds a received death packet with its arrival time and a retry counter, which starts at
        /// 0.
        /// </summary>
        private sealed class PendingDeath
        {
            public BattleAgentDeathPacket DeathPacket;
            public float ReceivedSec;
            public int Retries;
        }
    }
}
