/*
 * Holds the battle-sync state for a co-op campaign and a first set of operations on it. Battles
 * are tracked by uint id, mapped from MapEvent objects through _battleIds, and grouped into sets
 * and dictionaries that record remote authority, takeover, pending results, finalization and
 * encounter holds. EnsureGhostMergedNow puts the ghost party into a MapEvent, either repairing an
 * active merge or consuming a one-shot pending merge id. On the host only, the two
 * Ensure...ForSpNativeLiveBattle methods pass the ghost party to CoopClientPlayerStateBehavior and
 * return the counts it reports. ClearMergedClientBattleState resets the merge fields as a group,
 * and ShouldPreserveClientRemoteAuthorityBattleTracking lets a client check whether a party still
 * sits in a live remote-authority battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.UI;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.MapObjects;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using SandBox.View.Map;
using SandBox.View.Missions;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Diamond;
using TaleWorlds.Core.ViewModelCollection.Information;
using LiteNetLib.Utils;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        private uint _battleSequence;
        private uint _lastAppliedHostAiEventEvidenceSequence;
        private uint _villageBattlePendingPacketSequence;
        private uint _villageBattlePendingContextIdSequence;
        private uint _activeHostVillageBattlePendingContextId;
        private MapEvent _activeHostVillageBattlePendingMapEvent;
        private uint _latestRemoteSnapshotSequence;
        private bool _latestRemoteSnapshotIsInBattle;
        private bool _latestRemoteSnapshotActiveEncounter;
        private bool _latestRemoteSnapshotActiveMapEvent;
        private bool _latestRemoteSnapshotActiveMission;
        private bool _latestRemoteSnapshotActiveConversation;
        private bool _latestRemoteSnapshotMapStateReady;
        private bool _latestRemoteSnapshotIsCaptive;
        private VillageBattlePendingContextPacket? _clientVillageBattlePendingContext;
        /// <summary>
        /// Keyed by the MapEvent object, not by its StringId. A stored id of 0 is treated as
        /// untracked by TryGetTrackedBattleId and by the stale-merge check in EnsureGhostMergedNow.
        /// </summary>
        private readonly Dictionary<MapEvent, uint> _battleIds = new Dictionary<MapEvent, uint>();
        private readonly Dictionary<MapEvent, uint> _pendingLocalBattleStarts = new Dictionary<MapEvent, uint>();
        private readonly Dictionary<uint, PendingBattleRecord> _pending = new Dictionary<uint, PendingBattleRecord>();
        private readonly List<EncounterRecord> _pendingClientEncounterRequests = new List<EncounterRecord>();
        /// <summary>
        /// A battle counts as live remote authority only while its id is in this set and absent
        /// from _finalizedRemoteBattles; IsRemoteAuthorityBattle checks this set alone, while
        /// ShouldPreserveClientRemoteAuthorityBattleTracking checks both.
        /// </summary>
        private readonly HashSet<uint> _remoteAuthorityBattles = new HashSet<uint>();
        private readonly HashSet<uint> _playerInvolvedRemoteBattles = new HashSet<uint>();
        private readonly HashSet<uint> _pendingMergeRequestBattleIds = new HashSet<uint>();
        private readonly HashSet<uint> _sentTakeoverBattleIds = new HashSet<uint>();
        private readonly Dictionary<uint, string> _pendingTakeoverEnemyPartyIds = new Dictionary<uint, string>();
        private readonly Dictionary<uint, string[]> _pendingTakeoverEnemyCarryOverPartyIds = new Dictionary<uint, string[]>();
        private readonly HashSet<uint> _clientTakeoverBattles = new HashSet<uint>();
        private readonly Dictionary<uint, string> _clientTakeoverSettlementIds = new Dictionary<uint, string>();
        private readonly HashSet<uint> _clientAwaitingHostTakeoverBattleIds = new HashSet<uint>();
        private readonly Dictionary<uint, MapEvent> _clientAwaitingHostTakeoverMapEvents = new Dictionary<uint, MapEvent>();
        private readonly Dictionary<uint, HashSet<string>> _battleAttackerPartyIds = new Dictionary<uint, HashSet<string>>();
        private readonly Dictionary<uint, HashSet<string>> _battleDefenderPartyIds = new Dictionary<uint, HashSet<string>>();
        private readonly Dictionary<uint, byte> _battleTypesById = new Dictionary<uint, byte>();
        private readonly Dictionary<uint, string[]> _pendingTakeoverFriendlyPartyIds = new Dictionary<uint, string[]>();
        private readonly Dictionary<uint, BattleRecord> _hostRemoteSettlementBattleWindows = new Dictionary<uint, BattleRecord>();
        private readonly Dictionary<uint, DateTime> _nextHostAiBattleManifestRefreshUtc = new Dictionary<uint, DateTime>();
        /// <summary>
        /// Dictionaries keyed by party or hero ids use StringComparer.Ordinal, so ids must match
        /// character for character, with no case or culture folding.
        /// </summary>
        private readonly Dictionary<string, BattleManifest> _clientRemoteHostBattleManifestByPartyId = new Dictionary<string, BattleManifest>(StringComparer.Ordinal);
        private readonly Dictionary<uint, MapEvent> _clientRemoteHostBattlePresentationMapEvents = new Dictionary<uint, MapEvent>();
        private readonly Dictionary<string, AiEventRecord> _clientHostAiEventEvidenceByPartyId = new Dictionary<string, AiEventRecord>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _clientHostAiEventEvidencePartyIdByLeaderHeroId = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<uint, ClientRemoteBattleEvidence> _clientRemoteBattleEvidenceById = new Dictionary<uint, ClientRemoteBattleEvidence>();
        private DateTime _nextClientRemoteBattleReconcileUtc = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _clientHostAiEventContactLogUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _hostSiegeEncounterDiagNextUtcByKey = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private string _activeHostVillageBattlePendingSettlementId = "";
        private DateTime _nextVillageBattlePendingContextPublishUtc = DateTime.MinValue;
        private string _lastVillageBattlePendingContextSignature = "";
        private string _latestRemoteSnapshotPartyId = "";
        private string _latestRemoteSnapshotSettlementId = "";
        private string _latestRemoteSnapshotActiveRaidSettlementId = "";
        private string _lastHostVillageBattleArrivalDecisionKey = "";
        private string _lastHostVillageBattleInvalidContextKey = "";
        private string _lastHostVillageBattlePreMapEventKey = "";
        private string _lastHostVillageBattlePendingHoldKey = "";
        private string _lastClientVillageBattlePendingLogKey = "";
        private readonly HashSet<uint> _clientLocalTakeoverTraceBattleIds = new HashSet<uint>();
        private readonly HashSet<uint> _clientLocalTakeoverMissionSeenBattleIds = new HashSet<uint>();
        private readonly HashSet<uint> _clientLocalTakeoverAfterReturnLoggedBattleIds = new HashSet<uint>();
        private readonly HashSet<string> _clientLocalTakeoverTracePhaseKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<uint, string> _battlePlayerPartyIds = new Dictionary<uint, string>();
        /// <summary>
        /// ShouldPreserveClientRemoteAuthorityBattleTracking reports whether the chosen battle id
        /// appears in this dictionary and in _receivedBattleEnds, but only remote authority and
        /// finalization decide its result.
        /// </summary>
        private readonly Dictionary<uint, BattleResultPacket> _pendingResults = new Dictionary<uint, BattleResultPacket>();
        private readonly HashSet<uint> _receivedBattleEnds = new HashSet<uint>();
        /// <summary>
        /// Membership here overrides _remoteAuthorityBattles: a finalized id is skipped when
        /// picking a candidate battle and makes the preserve check return false.
        /// </summary>
        private readonly HashSet<uint> _finalizedRemoteBattles = new HashSet<uint>();
        private readonly HashSet<uint> _outOfOrderBattleEnds = new HashSet<uint>();
        private readonly HashSet<uint> _clientUnsafeRemoteBattleFinalizeLogged = new HashSet<uint>();
        private readonly Dictionary<uint, string> _clientUnsafeRemoteBattleFinalizeReasonByBattle = new Dictionary<uint, string>();
        private readonly Dictionary<uint, DateTime> _clientUnsafeRemoteBattleFinalizeFirstUtcByBattle = new Dictionary<uint, DateTime>();
        private readonly Dictionary<uint, PendingBattleAdoption> _pendingBattleAdoptions = new Dictionary<uint, PendingBattleAdoption>();
        private readonly Dictionary<uint, int> _clientTakeoverPrematureNoWinnerFinalizations = new Dictionary<uint, int>();
        private readonly Dictionary<string, IgnoreReason> _ignoreReasons = new Dictionary<string, IgnoreReason>();
        private readonly Dictionary<string, CampaignTime> _peaceGraceExpiry = new Dictionary<string, CampaignTime>();
        private readonly Dictionary<string, DateTime> _pendingGhostSallyOutRequestsUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// The completion time, settlement id and battle id of the last local settlement battle are
        /// kept together; the 10-second constant below is in seconds and is meant to be compared
        /// against this UTC time.
        /// </summary>
        private DateTime _lastLocalSettlementBattleCompletedUtc = DateTime.MinValue;
        private string _lastLocalSettlementBattleCompletedSettlementId = "";
        private uint _lastLocalSettlementBattleCompletedBattleId;
        private const double RecentLocalSettlementBattleCompletionSeconds = 10.0;
        private DateTime _clientMergedFieldBattleWaitStartedUtc = DateTime.MinValue;
        private DateTime _clientMergedFieldBattleWaitExpiresUtc = DateTime.MinValue;
        private DateTime _clientMergedFieldBattleWaitRemoteHoldReleasedUtc = DateTime.MinValue;
        private string _clientMergedFieldBattleWaitRemoteHoldReleaseReason = "";
        /// <summary>
        /// Cap given in minutes, unlike the second- and hour-based constants elsewhere in this
        /// class.
        /// </summary>
        private const int MergedFieldBattleWaitMaxMinutes = 30;
        private MergedBattleWaitPanel _clientMergedFieldBattleWaitPanel;
        private bool _clientMergedFieldBattleWaitActive;
        private uint _clientMergedFieldBattleWaitId;
        private string _clientMergedFieldBattleWaitTitle = "";
        private string _clientMergedFieldBattleWaitBody = "";
        private const int MergedClientTroopXpMultiplier = 3;
        /// <summary>
        /// The merge fields from here down to _premergeHostTroopXp are reset as a group by
        /// ClearMergedClientBattleState; the arrays start as empty arrays rather than null.
        /// </summary>
        private bool _mergedClientParticipating;
        private uint _mergedClientBattleId;
        private string[] _mergedGhostTroopTypeIds = Array.Empty<string>();
        private int[] _mergedGhostTroopCounts = Array.Empty<int>();
        private int[] _mergedGhostTroopWounded = Array.Empty<int>();
        private bool _mergedGhostHeroCaptured;
        private string _mergedGhostCaptorId = "";
        private string[] _mergedGhostLootItemIds = Array.Empty<string>();
        private int[] _mergedGhostLootCounts = Array.Empty<int>();
        private string[] _mergedGhostLootModifierIds = Array.Empty<string>();
        private int[] _mergedGhostTroopXp = Array.Empty<int>();
        private int _mergedGhostTradeGoldSnapshot;
        private bool _mergedGhostOutcomeRecorded;
        /// <summary>
        /// The three _lastMergedClient fields are not touched by ClearMergedClientBattleState, so
        /// they outlive a merge reset.
        /// </summary>
        private uint _lastMergedClientOutcomeBattleId;
        private bool _lastMergedClientHeroCaptured;
        private string _lastMergedClientHeroCaptorPartyId = "";
        /// <summary>
        /// Not readonly, but ClearMergedClientBattleState empties it in place with Clear rather
        /// than replacing it, so any other reference to this dictionary sees the reset.
        /// </summary>
        private Dictionary<string, int> _premergeHostTroopXp = new Dictionary<string, int>();
        private bool _clientBtCapturedMainHeroActive;
        private uint _clientBtCapturedMainHeroBattleId;
        private string _clientBtCapturedMainHeroCaptorPartyId = "";
        private DateTime _clientBtCapturedMainHeroRecordedUtc = DateTime.MinValue;
        /// <summary>
        /// Zero means no merge is pending: HasPendingGhostMerge tests for a nonzero value, and
        /// EnsureGhostMergedNow consumes the id and sets it back to 0. ClearMergedClientBattleState
        /// does not reset it.
        /// </summary>
        private uint _pendingGhostMergeBattleId;
        private DateTime _pendingGhostMergeArmedUtc;
        /// <summary>
        /// Time-to-live in seconds for a pending merge, to be compared against
        /// _pendingGhostMergeArmedUtc.
        /// </summary>
        private const double GhostMergeTtlSeconds = 10.0;
        private bool _encounterHoldActive;
        private bool _hasEncounterHoldRefs;
        /// <summary>
        /// Starts as an empty array, never null, alongside the _hasEncounterHoldRefs flag.
        /// </summary>
        private BattlePartyRef[] _encounterHoldRefs = Array.Empty<BattlePartyRef>();
        private readonly Dictionary<MapEvent, DecisionBubble> _pendingDecisionBubbles = new Dictionary<MapEvent, DecisionBubble>();
        private readonly HashSet<string> _localEncounterHeldPartyIds = new HashSet<string>();
        private readonly Dictionary<string, LocalEncounterHeldEntry> _localEncounterHeldEntries = new Dictionary<string, LocalEncounterHeldEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, BlockedCooldownEntry> _blockedEncounterCooldowns = new Dictionary<string, BlockedCooldownEntry>(StringComparer.Ordinal);
        private readonly HashSet<string> _remoteEncounterHeldPartyIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, byte> _remoteEncounterHeldPartySides = new Dictionary<string, byte>(StringComparer.Ordinal);
        private readonly Dictionary<string, VillageInterruptReleaseGuard> _clientVillageInterruptReleaseGuards = new Dictionary<string, VillageInterruptReleaseGuard>(StringComparer.Ordinal);
        private readonly Dictionary<string, uint> _preEncounterTakeoverRequestByPartyId = new Dictionary<string, uint>(StringComparer.Ordinal);
        private readonly Dictionary<string, uint> _preEncounterMergeRequestByPartyId = new Dictionary<string, uint>(StringComparer.Ordinal);
        private readonly HashSet<uint> _handledPreEncounterTakeoverRequestIds = new HashSet<uint>();
        private DateTime _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
        private readonly Dictionary<string, HostMissionFreezeEntry> _hostMissionFreezeEntries = new Dictionary<string, HostMissionFreezeEntry>(StringComparer.Ordinal);
        private readonly HashSet<string> _hostMissionFrozenPartyIds = new HashSet<string>(StringComparer.Ordinal);
        private bool _hostMissionFreezeActive;
        private const double HostMissionFreezeRefreshLogIntervalSeconds = 5.0;
        private string _hostMissionFreezeKind = "none";
        private string _hostMissionFreezeMapEventId = "none";
        private string _hostMissionFreezeSettlementId = string.Empty;
        private DateTime _hostMissionFreezeLastRefreshLogUtc = DateTime.MinValue;
        private readonly HashSet<string> _heldChasers = new HashSet<string>();
        private DateTime _heldChasersReleaseAtUtc = DateTime.MinValue;
        private DateTime _clientPeaceGraceUntilUtc = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _clientRecentCaptivityCaptorGraceUntilUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _clientRecentLocalBanditBattleHoldUntilUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _pendingHostGhostPeaceGraceUntilUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Grace and hold lengths below are in seconds when named Seconds and in in-game hours when
        /// named Hours; the two Hours constants are floats.
        /// </summary>
        private const double ClientPeaceGraceSeconds = 2.5;
        private const double ClientRecentCaptivityCaptorGraceSeconds = 8.0;
        private const double ClientRecentLocalBanditBattleHoldSeconds = 60.0;
        private const float BlockedEncounterCooldownHours = 1f;
        private float _heroCaptivitySyncTimer;
        private const float HeroCaptivitySyncInterval = 1.5f;
        private readonly Dictionary<string, string> _heroCaptorById = new Dictionary<string, string>();
        private readonly Dictionary<string, DeferredCleanupEntry> _clientDeferredCleanup = new Dictionary<string, DeferredCleanupEntry>();
        private readonly Dictionary<string, QuarantinedLordShell> _quarantinedLordShells = new Dictionary<string, QuarantinedLordShell>();
        private readonly LogThrottle _frozenPartyWatchdogLiveLogGate = new LogThrottle();
        /// <summary>
        /// The four summaries are built with the same time window and limits and differ only in
        /// their label.
        /// </summary>
        private readonly EventSummary _battleResultReceiveSummary = new EventSummary(
            "[BATTLE RESULT SUMMARY]",
            TimeSpan.FromSeconds(10),
            5,
            5,
            2048);
        private readonly EventSummary _remoteBattleLifecycleClearSummary = new EventSummary(
            "[BATTLE LIFECYCLE CLEAR SUMMARY]",
            TimeSpan.FromSeconds(10),
            5,
            5,
            2048);
        private readonly EventSummary _clientDeferredCleanupAddSummary = new EventSummary(
            "[CLIENT DEFERRED CLEANUP ADD SUMMARY]",
            TimeSpan.FromSeconds(10),
            5,
            5,
            2048);
        private readonly EventSummary _clientDeferredCleanupApplySummary = new EventSummary(
            "[CLIENT DEFERRED CLEANUP APPLY SUMMARY]",
            TimeSpan.FromSeconds(10),
            5,
            5,
            2048);
        private readonly LogEventDeduper _criticalTransitionLogGate = new LogEventDeduper();
        private readonly Dictionary<string, TrackedFrozenParty> _trackedFrozenParties = new Dictionary<string, TrackedFrozenParty>(StringComparer.Ordinal);
        private DateTime _nextHostAiEventEvidenceRefreshUtc = DateTime.MinValue;
        private uint _hostAiEventEvidenceSequence;
        private int _lastHostAiEventEvidenceCount;
        private int _outOfOrderBattleEndObservedCount;
        private int _outOfOrderBattleEndRecoveredCount;
        private bool _latestRemoteAuthorityPlayerInBattle;
        private bool _latestRemotePlayerBusyForInteraction;
        private string _latestRemotePlayerBusyForInteractionReason = "";
        private DateTime _latestRemoteAuthorityBattleStateReceivedUtc = DateTime.MinValue;
        private DateTime? _latestRemoteAuthorityPlayerOutOfBattleSinceUtc;
        private const float DefaultFreezeNearGhostRadius = 2.5f;
        private const float BattlePositionSnapNormalLogDelta = 10f;
        private const float FrozenPartyWatchdogOrphanHours = 12f;
        private const uint PartySyncStaleMapEventSideE2EBattleId = 3806658562;
        private bool _isInitiatingClientBattle;
        private int _campaignThreadId;
        /// <summary>
        /// ConcurrentQueue lets actions be enqueued from any thread without an external lock;
        /// _campaignThreadId is stored just above it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queuedTakeoverTelemetry = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        private const float PeaceGraceHours = 6f;
        /// <summary>
        /// Static and shared by all instances; only this class can assign it.
        /// </summary>
        public static BattleSyncBehavior Instance { get; private set; }

        /// <summary>
        /// The coordinator receives a reference back to this behavior and exists from construction
        /// on; the property is get-only, so it cannot be replaced later.
        /// </summary>
        public BattleSyncBehavior()
        {
            ClientAiBattleJoinCoordinator = new BattleTakeoverManager(this);
        }

        internal BattleTakeoverManager ClientAiBattleJoinCoordinator { get; }

        /// <summary>
        /// Becomes false whenever ClearMergedClientBattleState runs, including through
        /// BeginBattleLinkTakeover.
        /// </summary>
        public bool IsMergedClientParticipating => _mergedClientParticipating;
        public bool HasPendingGhostMerge => _pendingGhostMergeBattleId != 0;

        /// <summary>
        /// Returns true only for a non-null MapEvent tracked with a nonzero id; a null MapEvent, an
        /// unknown MapEvent or a stored 0 all give false with battleId set to 0.
        /// </summary>
        internal bool TryGetTrackedBattleId(MapEvent mapEvent, out uint battleId)
        {
            if (mapEvent != null && _battleIds.TryGetValue(mapEvent, out battleId) && battleId != 0)
                return true;
            // TryGetValue may have written a stored 0 into battleId, so it is reset here to keep
            // the out value at 0 on every false return.
            battleId = 0;
            return false;
        }

        /// <summary>
        /// Returns true only when TryAddGhostToMapEvent reports an add. A ghost already in this
        /// MapEvent, or no pending merge, also returns false, so false means nothing was added and
        /// not always that an add failed.
        /// </summary>
        public bool EnsureGhostMergedNow(MapEvent mapEvent)
        {
            if (mapEvent == null) return false;

            // Active-merge repair path: the ghost party should already be in a merged battle, and
            // is re-added only if it has dropped out of every MapEvent.
            if (_mergedClientParticipating)
            {
                var ghostParty = FindGhostParty("");
                if (ghostParty == null)
                {
                    DiagnosticLog.Info("[HOST MERGE] EnsureGhostMergedNow: active merge repair skipped reason=no-ghost-party");
                    return false;
                }

                var currentGhostEvent = ghostParty.Party?.MapEventSide?.MapEvent;
                // Ghost is already in the requested MapEvent, so there is nothing to repair.
                if (currentGhostEvent == mapEvent)
                    return false;

                // The ghost is in a different MapEvent; it is left there, and the merge state is
                // kept.
                if (currentGhostEvent != null)
                {
                    DiagnosticLog.Info(
                        "[HOST MERGE] EnsureGhostMergedNow: active merge repair skipped reason=ghost-in-other-map-event " +
                        $"mergedBattle={_mergedClientBattleId} target={mapEvent.StringId} " +
                        $"ghostEvent={currentGhostEvent.StringId}");
                    return false;
                }

                // Stale merge, for example: merged battle 7 while this MapEvent is tracked as 9,
                // so merge state is cleared and false returned. A merged id of 0 or an untracked
                // MapEvent skips this check.
                if (_mergedClientBattleId != 0 &&
                    _battleIds.TryGetValue(mapEvent, out var targetBattleId) &&
                    targetBattleId != 0 &&
                    _mergedClientBattleId != targetBattleId)
                {
                    DiagnosticLog.Info(
                        "[HOST MERGE] EnsureGhostMergedNow: active merge repair skipped reason=stale-merged-battle " +
                        $"mergedBattle={_mergedClientBattleId} targetBattle={targetBattleId} " +
                        $"mapEvent={mapEvent.StringId}");
                    ClearMergedClientBattleState();
                    return false;
                }

                // With a merged id of 0, the MapEvent's tracked id is used instead; for example
                // merged 0 and tracked 9 gives an add under 9.
                var battleId = _mergedClientBattleId;
                if (battleId == 0 && _battleIds.TryGetValue(mapEvent, out var trackedBattleId))
                    battleId = trackedBattleId;
                var added = TryAddGhostToMapEvent(mapEvent, battleId, null);
                DiagnosticLog.Info($"[HOST MERGE] EnsureGhostMergedNow: active merge repair added={added} " +
                                   $"battleId={battleId} mapEvent={mapEvent.StringId}");
                return added;
            }

            // Pending-merge path: runs only when no merge is active and a nonzero pending id is
            // armed.
            if (_pendingGhostMergeBattleId == 0) return false;

            var battleIdForMerge = _pendingGhostMergeBattleId;
            // The pending id is cleared before the add is tried, so it is used once; a failed add
            // leaves HasPendingGhostMerge false and is not retried with this id.
            _pendingGhostMergeBattleId = 0;
            var success = TryAddGhostToMapEvent(mapEvent, battleIdForMerge, null);
            DiagnosticLog.Info($"[HOST MERGE] EnsureGhostMergedNow: added={success} battleId={battleIdForMerge}");
            return success;
        }

        /// <summary>
        /// Host only; returns 0 on a client, when no ghost party is found, or when the campaign or
        /// CoopClientPlayerStateBehavior is missing. Otherwise returns the count that behavior
        /// reports.
        /// </summary>
        public int EnsureRemoteMainPartyCompanionsForSpNativeLiveBattle(string source)
        {
            if (!CoopSession.IsHost)
                return 0;

            var ghostParty = FindGhostParty("");
            if (ghostParty == null)
            {
                DiagnosticLog.Info("[HOST MERGE] " + source + ": remote companion bridge skipped reason=no-ghost-party");
                return 0;
            }

            // The null-conditional chain falls back to 0 if Campaign.Current or the behavior
            // lookup gives null.
            var applied = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>()
                ?.ApplyRemoteMainPartyCompanionsToGhostParty(ghostParty, source) ?? 0;
            DiagnosticLog.Info("[HOST MERGE] " + source + $": remote companion bridge applied={applied}");
            return applied;
        }

        /// <summary>
        /// Applies regular troops first, then companions, to the same ghost party, and returns the
        /// sum of both counts; each falls back to 0 when the behavior is missing.
        /// </summary>
        public int EnsureRemoteMainPartyRosterForSpNativeLiveBattle(string source)
        {
            if (!CoopSession.IsHost)
                return 0;

            var ghostParty = FindGhostParty("");
            if (ghostParty == null)
            {
                DiagnosticLog.Info("[HOST MERGE] " + source + ": remote roster bridge skipped reason=no-ghost-party");
                return 0;
            }

            var playerState = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            var regularsApplied = playerState?.ApplyRemoteMainPartyRegularTroopsToGhostParty(ghostParty, source) ?? 0;
            var companionsApplied = playerState?.ApplyRemoteMainPartyCompanionsToGhostParty(ghostParty, source) ?? 0;
            // The total man count is read after both applies, so the log shows the ghost roster as
            // it stands once regulars and companions have been added.
            DiagnosticLog.Info(
                "[HOST MERGE] " + source +
                $": remote roster bridge regulars={regularsApplied} companions={companionsApplied} " +
                $"totalMembers={ghostParty.MemberRoster?.TotalManCount ?? 0}");
            return regularsApplied + companionsApplied;
        }

        /// <summary>
        /// Logs the merged battle id before clearing it, so the log records which merge was
        /// dropped.
        /// </summary>
        public void BeginBattleLinkTakeover()
        {
            DiagnosticLog.Info(
                $"[HOST MERGE] BeginBattleLinkTakeover: clearing merge state (battleId={_mergedClientBattleId})");
            ClearMergedClientBattleState();
        }

        /// <summary>
        /// Resets every active-merge field to false, 0, empty string or empty array. It leaves
        /// _pendingGhostMergeBattleId and the _lastMergedClient fields untouched, so a merge armed
        /// as pending still survives.
        /// </summary>
        private void ClearMergedClientBattleState()
        {
            _mergedClientParticipating = false;
            _mergedClientBattleId = 0;
            _mergedGhostTroopTypeIds = Array.Empty<string>();
            _mergedGhostTroopCounts = Array.Empty<int>();
            _mergedGhostTroopWounded = Array.Empty<int>();
            _mergedGhostHeroCaptured = false;
            _mergedGhostCaptorId = "";
            _mergedGhostLootItemIds = Array.Empty<string>();
            _mergedGhostLootCounts = Array.Empty<int>();
            _mergedGhostLootModifierIds = Array.Empty<string>();
            _mergedGhostTroopXp = Array.Empty<int>();
            _mergedGhostTradeGoldSnapshot = 0;
            _mergedGhostOutcomeRecorded = false;
            _premergeHostTroopXp.Clear();
        }

        public bool IsRemoteAuthorityBattle(uint battleId) =>
            _remoteAuthorityBattles.Contains(battleId);

        public bool IsPlayerInvolvedRemoteBattle(uint battleId) =>
            _playerInvolvedRemoteBattles.Contains(battleId);

        internal bool IsClientTakeoverBattle(uint battleId) =>
            _clientTakeoverBattles.Contains(battleId);

        /// <summary>
        /// Client only. Picks one of the party's tracked battles and returns true when that battle
        /// is remote authority and not yet finalized. battleId and reason are filled on most false
        /// returns too, so callers can log them.
        /// </summary>
        internal bool ShouldPreserveClientRemoteAuthorityBattleTracking(
            string partyId,
            out uint battleId,
            out string reason)
        {
            battleId = 0;
            reason = string.Empty;
            if (!CoopSession.IsClient)
            {
                reason = "not-client";
                return false;
            }

            if (string.IsNullOrWhiteSpace(partyId))
            {
                reason = "missing-party";
                return false;
            }

            // Zero ids are dropped, and the rest are ordered from highest id to lowest so the
            // choice below prefers higher ids.
            var candidates = BattleMembership.GetBattlesOf(partyId)
                .Where(id => id != 0)
                .OrderByDescending(id => id)
                .ToArray();

            if (candidates.Length == 0)
            {
                reason = "not-battle-tracked";
                return false;
            }

            // Example: a party in battles 4, 9 and 12, with 12 finalized and 9 remote authority,
            // picks 9 and returns true. If no candidate is live remote authority, the highest id,
            // here 12, is used and the result is false.
            battleId = candidates.FirstOrDefault(id => _remoteAuthorityBattles.Contains(id) &&
                                                       !_finalizedRemoteBattles.Contains(id));
            // Safe to call First here because an empty candidate list has already returned above.
            if (battleId == 0)
                battleId = candidates.First();

            var remoteAuthority = _remoteAuthorityBattles.Contains(battleId);
            var finalized = _finalizedRemoteBattles.Contains(battleId);
            var pendingResult = _pendingResults.ContainsKey(battleId);
            var receivedEnd = _receivedBattleEnds.Contains(battleId);
            // The reason string lists all four flags, every tracked id and the party count of the
            // chosen battle, whatever the result.
            reason = $"remoteAuthority={remoteAuthority} finalized={finalized} " +
                     $"pendingResult={pendingResult} receivedEnd={receivedEnd} " +
                     "trackedBattleIds=" + string.Join(",", candidates) + " " +
                     $"trackedParties={BattleMembership.GetPartiesOf(battleId).Count()}";
            return remoteAuthority && !finalized;
        }

    }
}
