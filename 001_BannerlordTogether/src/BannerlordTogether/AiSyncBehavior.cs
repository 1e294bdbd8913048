/*
 * Mirrors AI mobile parties from the host to clients over two reliable streams: a frequent stream
 * of positions and behavior, and a slower stream of troop rosters. On the host, OnTick calls
 * HostTick, which groups parties into distance bands around a reference point and skips parties
 * that have not changed until a keepalive runs out. It then broadcasts a numbered AiPositionBatch,
 * and HostCompositionTick sends rosters under an estimated byte budget, either as they fall due or
 * as a chunked full sweep. On the client, ApplyBatch and ApplyCompositionBatch drop stale
 * sequences, resolve host parties to local ones through key and id caches, and apply settlement,
 * position, move target, behavior and roster; they also despawn or clean up parties the host no
 * longer reports. ClientTick then advances the per-party interpolation that ApplyBatch seeds. The
 * sequence counters, caches and distance bands are shared by these paths, and
 * ClearRuntimeStateForResync resets most of them together.
 */
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TestCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Network;
using HarmonyLib;
using SandBox.View.Map.Managers;
using SandBox.View.Map.Visuals;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    /// <summary>
    /// One behavior instance serves both roles; OnTick picks the host path or the client path each
    /// tick, so host-only fields stay unused on a client and client-only fields stay unused on the
    /// host.
    /// </summary>
    public class AiSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host counter, pre-incremented for each position batch that is actually sent, so the
        /// first batch carries 1. A tick that finds no entries does not use up a number.
        /// </summary>
        private uint _sequenceNumber;
        /// <summary>
        /// Client side: the sequence of the last position batch that passed the staleness check. It
        /// starts at 0 and is set back to 0 by ClearRuntimeStateForResync.
        /// </summary>
        private uint _lastAppliedSequence;

        /// <summary>
        /// Aggregates the suppressed battle-mutation records from LogSuppressedBattleMutation under
        /// one label instead of logging each one, configured with a 30-second span.
        /// </summary>
        private readonly EventSummary _suppressedBattleMutationSummary =
            new EventSummary(
                "[CLIENT AISYNC] ApplySuppressedSummary",
                TimeSpan.FromSeconds(30),
                5,
                5,
                2048);
        /// <summary>
        /// Time of the last position send. MinValue lets the first eligible tick send at once;
        /// afterwards sends are spaced by BroadcastIntervalSec.
        /// </summary>
        private DateTime _lastBroadcast = DateTime.MinValue;
        /// <summary>
        /// Last log time per "eventName:reason" key, so each kind of rejection is logged at most
        /// once per BatchRejectedLogIntervalSeconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _batchRejectedLogTimes =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Last log time per "source:party:battle" key for the preserved-guard message, throttled
        /// to StaleBattleGuardPreserveLogIntervalSeconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _staleBattleGuardPreserveLogTimes =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Moment each party was first found battle-suppressed in the current run of suppression.
        /// The entry is removed as soon as the party is no longer tracked or is recovered, so the
        /// recovery delay is measured from a fresh start.
        /// </summary>
        private readonly Dictionary<string, DateTime> _battleMutationSuppressedSinceUtc =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Time of the last SendHealth info line; MinValue makes the first send log straight away.
        /// </summary>
        private DateTime _lastHostSendHealthLogTime = DateTime.MinValue;
        /// <summary>
        /// MaxValue means the session has not ticked yet. OnTick stamps the first active tick, and
        /// HostTick waits StartupDelaySec from that moment.
        /// </summary>
        private DateTime _startupTime = DateTime.MaxValue;
        /// <summary>
        /// Rate-limit window for LogBatchRejected, applied per event and reason.
        /// </summary>
        private const double BatchRejectedLogIntervalSeconds = 30.0;
        /// <summary>
        /// Rate-limit window for LogStaleBattleGuardPreserved, applied per source, party and
        /// battle.
        /// </summary>
        private const double StaleBattleGuardPreserveLogIntervalSeconds = 10.0;
        /// <summary>
        /// A client party must have been battle-suppressed for at least this long before
        /// TryRecoverStaleBattleGuardForHostAiSync tries to clear its guard.
        /// </summary>
        private const double StaleBattleGuardRecoveryDelaySeconds = 2.0;
        /// <summary>
        /// Minimum gap between position sends, which gives at most five batches per second.
        /// </summary>
        private const double BroadcastIntervalSec = 0.2;
        /// <summary>
        /// Minimum gap between SendHealth log lines.
        /// </summary>
        private const double HostSendHealthLogIntervalSeconds = 60.0;
        /// <summary>
        /// Squared in ApplyPositionCorrectionLerpState to 64; a correction whose squared distance
        /// exceeds that snaps instead of lerping.
        /// </summary>
        private const float LegacyPositionHardSnapDistance = 8.0f;
        /// <summary>
        /// Lower bound for a lerp duration, and the fallback when no usable sample interval is
        /// given.
        /// </summary>
        private const double LegacyPositionMinLerpSeconds = 0.35;
        /// <summary>
        /// Upper bound for a lerp duration, so a slow band never spreads one correction over more
        /// than this time.
        /// </summary>
        private const double LegacyPositionMaxLerpSeconds = 1.25;
        /// <summary>
        /// Visual update rate for band 0 when the interpolation limiter flag is on: 1/30 s, about
        /// 33 ms between updates.
        /// </summary>
        private const double ClientInterpTier0VisualHz = 30.0;
        /// <summary>
        /// Visual update rate for band 1 under the limiter: 1/15 s, about 67 ms between updates.
        /// </summary>
        private const double ClientInterpTier1VisualHz = 15.0;
        /// <summary>
        /// Squared threshold for the tiny-move skip; 0.0004 equals a move of 0.02 map units.
        /// </summary>
        private const float ClientInterpTinyMoveDistanceSquared = 0.0004f;
        /// <summary>
        /// Host grace period after the first active tick before any position or composition data is
        /// sent.
        /// </summary>
        private const double StartupDelaySec = 5.0;

        // Composition sync (changes rarely — own cadence)
        private DateTime _lastCompositionBroadcast = DateTime.MinValue;
        /// <summary>
        /// Start time of the latest full composition sweep. MinValue makes the first composition
        /// tick start a sweep.
        /// </summary>
        private DateTime _lastCompositionFullSweepStart = DateTime.MinValue;
        /// <summary>
        /// Host record of each party's last composition send and the band it was in, used by
        /// BuildDueCompositionEntries to decide when it is due again.
        /// </summary>
        private readonly Dictionary<string, (DateTime LastSent, int LastTier)> _lastCompositionByParty =
            new Dictionary<string, (DateTime LastSent, int LastTier)>();
        /// <summary>
        /// Ordered ids of the sweep in progress, read from _compositionFullSweepIndex onward. A
        /// non-empty list means a sweep is active, and the list is cleared when the sweep
        /// completes.
        /// </summary>
        private List<string> _compositionFullSweepPartyIds = new List<string>();
        /// <summary>
        /// Client accumulator for local party ids matched across all batches of one sweep; used
        /// only when that sweep's final batch arrives.
        /// </summary>
        private readonly HashSet<string> _compositionSweepMatchedClientIds = new HashSet<string>();
        /// <summary>
        /// Client accumulator for host party ids matched across all batches of one sweep, used to
        /// prune _hostIdToClientParty.
        /// </summary>
        private readonly HashSet<string> _compositionSweepMatchedHostIds = new HashSet<string>();
        /// <summary>
        /// Host record of each party's last position send and its band at that moment. The band's
        /// Weight is the minimum resend gap in seconds.
        /// </summary>
        private readonly Dictionary<string, (DateTime LastSent, int LastTier)> _lastBroadcastByParty =
            new Dictionary<string, (DateTime LastSent, int LastTier)>();
        /// <summary>
        /// Host ids that have already had an introduction entry. HashSet.Add returns true only the
        /// first time, which marks the introduction.
        /// </summary>
        private readonly HashSet<string> _hasBeenIntroduced =
            new HashSet<string>();

        // Change detection: snapshot of last sent state for interpolation-only updates.
        private readonly Dictionary<string, SentSnapshot> _lastSentSnapshot =
            new Dictionary<string, SentSnapshot>();

        /// <summary>
        /// Copy of the fields last sent for a party. Positions and targets count as changed only
        /// when an axis moves by 0.05 or more.
        /// </summary>
        private struct SentSnapshot
        {
            public float LastX, LastY;
            public float TargetX, TargetY;
            public string CurrentSettlementId;
            public byte DefaultBehavior, ShortTermBehavior;
        }

        /// <summary>
        /// Host map from party id to a compact ushort key sent in every entry in place of the id
        /// string.
        /// </summary>
        private readonly Dictionary<string, ushort> _hostPartyKeys =
            new Dictionary<string, ushort>();
        /// <summary>
        /// Host time at which each party last carried its full id string, for the
        /// PartyIdRefreshIntervalSec refresh.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastPartyIdRefreshByParty =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Starts at 1 because the client treats key 0 as "no key".
        /// </summary>
        private ushort _nextHostPartyKey = 1;
        /// <summary>
        /// Client map from host key to host party id, learned from entries that carry both. It lets
        /// later entries that carry only a key be resolved.
        /// </summary>
        private readonly Dictionary<ushort, string> _partyIdByHostKey =
            new Dictionary<ushort, string>();
        /// <summary>
        /// Client shortcut from host key straight to the local party, checked before any id-based
        /// lookup.
        /// </summary>
        private readonly Dictionary<ushort, MobileParty> _hostKeyToClientParty =
            new Dictionary<ushort, MobileParty>();
        /// <summary>
        /// The host attaches the id string again at least this often per party, so a client that
        /// missed the introduction can still learn the key.
        /// </summary>
        private const double PartyIdRefreshIntervalSec = 15.0;
        /// <summary>
        /// Keepalive for an unchanged party is max(band Weight × 3, 3) seconds.
        /// </summary>
        private const double KeepAliveMultiplier = 3.0;
        /// <summary>
        /// Floor for that keepalive, so near bands with small weights still wait at least 3
        /// seconds.
        /// </summary>
        private const double MinKeepAliveSeconds = 3.0;
        /// <summary>
        /// Client time each local party was last confirmed by the host. ApplyBatch's stale despawn
        /// destroys eligible parties that have no entry or an entry that is too old.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastSeenByParty =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Client cache from host party id to local party, filled by DiagnoseMatch results and by
        /// composition matches, and pruned after each full sweep.
        /// </summary>
        private readonly Dictionary<string, MobileParty> _hostIdToClientParty =
            new Dictionary<string, MobileParty>();
        /// <summary>
        /// Set once a full composition sweep has completed. ApplyBatch runs no stale despawn before
        /// this, so parties are not destroyed before the client has a complete view.
        /// </summary>
        private bool _firstCompositionReceived;
        /// <summary>
        /// Makes the "position sync disabled" message appear once per behavior instance, whatever
        /// path hits it first.
        /// </summary>
        private bool _disableAiPositionPerfLogged;

        // Client interpolation state
        private readonly Dictionary<string, InterpolationState> _interpByParty =
            new Dictionary<string, InterpolationState>();

        /// <summary>
        /// A point on the interpolation path with the time it applies to. ClientTick interpolates
        /// between two of these.
        /// </summary>
        private struct PositionSample
        {
            public float X;
            public float Y;
            public DateTime Timestamp;

            /// <summary>
            /// Stamps the sample with the current UTC time.
            /// </summary>
            public PositionSample(float x, float y)
            {
                X = x;
                Y = y;
                Timestamp = DateTime.UtcNow;
            }

            /// <summary>
            /// Used to backdate the starting sample so a lerp begins at the current visual
            /// position.
            /// </summary>
            public PositionSample(float x, float y, DateTime timestamp)
            {
                X = x;
                Y = y;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Per-party client interpolation data. ApplyPositionCorrectionLerpState writes it,
        /// ClientTick reads and advances it, and ClearInterpState removes it.
        /// </summary>
        private sealed class InterpolationState
        {
            /// <summary>
            /// Start of the current segment; together with LatestSample it sets the lerp duration.
            /// </summary>
            public PositionSample? PreviousSample;
            /// <summary>
            /// End of the current segment, normally the authoritative position from the host.
            /// </summary>
            public PositionSample? LatestSample;
            /// <summary>
            /// Reference point for measuring motion in TryComputeDesiredDir, updated only when a
            /// direction is produced.
            /// </summary>
            public Vec2? LastPosition;
            /// <summary>
            /// Last position pushed to visuals, compared by the tiny-move skip.
            /// </summary>
            public Vec2? LastVisualPosition;
            /// <summary>
            /// Normalized direction toward the last correction; TryComputeDesiredDir prefers it
            /// over measured motion.
            /// </summary>
            public Vec2? MoveDirection;
            public Vec2? AuthoritativeMoveTarget;
            public Vec2? CorrectionDirection;
            /// <summary>
            /// Party reference reused by ResolveInterpolationParty while it passes
            /// IsValidCachedInterpolationParty, which avoids a scan of all parties.
            /// </summary>
            public MobileParty CachedParty;
            /// <summary>
            /// Earliest time of the next visual update under the Hz limiter; MinValue means no
            /// wait.
            /// </summary>
            public DateTime NextVisualUpdateTime = DateTime.MinValue;
        }

        /// <summary>
        /// Last facing direction computed by ClientTick per party, exposed through
        /// TryGetClientBearing and dropped with the interpolation state.
        /// </summary>
        private readonly Dictionary<string, Vec2> _clientBearingByParty =
            new Dictionary<string, Vec2>();

        // Cached reflection
        private static readonly MethodInfo BearingSetter =
            AccessTools.PropertySetter(typeof(MobileParty), "Bearing");
        /// <summary>
        /// Private members of MobileParty, found once through Harmony's AccessTools.
        /// ApplyBehaviorState calls them with ?., so a handle that came back null is skipped.
        /// </summary>
        private static readonly FieldInfo DefaultBehaviorField =
            AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
        private static readonly FieldInfo TargetPartyField =
            AccessTools.Field(typeof(MobileParty), "_targetParty");
        private static readonly FieldInfo TargetSettlementField =
            AccessTools.Field(typeof(MobileParty), "_targetSettlement");
        private static readonly MethodInfo ShortTermBehaviorSetter =
            AccessTools.PropertySetter(typeof(MobileParty), "ShortTermBehavior");

        // Composition tuning
        private const double CompositionSendIntervalSec = 0.5;
        /// <summary>
        /// Interval between the starts of full sweeps; measured from the previous start, so a sweep
        /// that takes longer than this is followed at once by the next one.
        /// </summary>
        private const double CompositionFullSweepIntervalSec = 60.0;
        /// <summary>
        /// Estimated byte cap per composition batch: 24 × 1024 = 24,576. The first entry is always
        /// taken even if it exceeds the cap.
        /// </summary>
        private const int CompositionEstimatedByteBudget = 24 * 1024;
        /// <summary>
        /// Host counter for composition batches, separate from the position sequence.
        /// </summary>
        private uint _compositionSequence;
        /// <summary>
        /// Host counter identifying each full sweep. Normal batches send 0 in its place.
        /// </summary>
        private uint _compositionSweepSequence;
        /// <summary>
        /// Next position in _compositionFullSweepPartyIds; it survives across ticks so one sweep
        /// spans several batches.
        /// </summary>
        private int _compositionFullSweepIndex;
        /// <summary>
        /// Client side: last composition sequence accepted.
        /// </summary>
        private uint _lastAppliedCompositionSequence;
        /// <summary>
        /// Client side: the sweep whose matches are being accumulated; 0 when none is in progress.
        /// </summary>
        private uint _activeCompositionSweepSequence;
        /// <summary>
        /// Composition resend interval per distance band, in seconds; GetCompositionTierInterval
        /// clamps indexes beyond either end.
        /// </summary>
        private static readonly double[] CompositionTierIntervalsSec =
        {
            5.0,
            15.0,
            30.0,
            45.0,
            60.0,
            60.0
        };

        // Tiered distance tables
        private DistanceBand[] _tiers;

        /// <summary>
        /// Set by RegisterEvents. ResolveTargetParty reads this instance's host-id cache from a
        /// static context.
        /// </summary>
        public static AiSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Publishes this instance and hooks the campaign tick; nothing is saved, so SyncData is
        /// empty.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public override void SyncData(IDataStore dataStore) { }

        /// <summary>
        /// Runs every campaign tick and dispatches by session role; it does nothing outside an
        /// active co-op session.
        /// </summary>
        private void OnTick(float dt)
        {
            using (PerfProbe.BeginScope("AiSyncBehavior.OnTick"))
            {
                if (!CoopSession.IsActive) return;

            // Stamped only once, on the first active tick, so the host startup delay counts from
            // session start rather than campaign load.
            if (_startupTime == DateTime.MaxValue) _startupTime = DateTime.UtcNow;

                if (CoopSession.IsHost)
                    HostTick();
                else if (CoopSession.IsClient)
                    ClientTick();
            }
        }

        /// <summary>
        /// The order matters: startup delay, battle suppression, lazy band creation, the
        /// composition tick, the perf switch, then the position throttle and send.
        /// </summary>
        private void HostTick()
        {
            if ((DateTime.UtcNow - _startupTime).TotalSeconds < StartupDelaySec) return;

            // While the host is in a native single-player battle, nothing is sent; the rejection
            // log is throttled per reason.
            if (CoopSession.InSpNativeBattle)
            {
                LogBatchRejected("HostSendSuppressed", _sequenceNumber, _sequenceNumber, "in-spnative-battle", 0);
                return;
            }

            // Bands are built lazily from the map diagonal, since the campaign may not exist on
            // early ticks.
            if (_tiers == null)
            {
                if (Campaign.Current == null) return;
                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            // The composition tick runs before the perf switch and before the 0.2 s throttle, so
            // rosters still flow when position sync is disabled and keep their own 0.5 s cadence.
            HostCompositionTick();

            if (CoopSession.DisableAiPositionSyncForPerf)
            {
                LogAiPositionPerfDisabled("host-send");
                return;
            }

            // The timestamp is taken before building the batch, so a tick with nothing to send
            // still resets the interval.
            if ((DateTime.UtcNow - _lastBroadcast).TotalSeconds < BroadcastIntervalSec) return;
            _lastBroadcast = DateTime.UtcNow;

            var now = DateTime.UtcNow;
            // The host's own party is excluded; an empty string matches no party when there is no
            // main party.
            var hostPartyId = MobileParty.MainParty?.StringId ?? "";
            // The distance bands are measured from a ghost party if one exists, otherwise from the
            // host main party.
            var lodReference = GetLodReferencePosition();
            var entries = new List<AiPartyEntry>();
            // Per-band counters feed only the debug and health logs.
            var tierCounts = new int[_tiers.Length];
            var tierEstimatedBytes = new int[_tiers.Length];

            foreach (var party in Campaign.Current.MobileParties)
            {
                // Parties skipped here are player parties, parties without a faction, garrisons
                // and militia, and parties handled by the party-map rewrite path.
                if (party.StringId == hostPartyId) continue;
                if (party.PartyComponent is CoopPartyComponent) continue;
                if (party.MapFaction == null) continue;
                if (IsResidentSettlementParty(party)) continue;
                if (PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(party)) continue;

                // --- Distance check ---
                float distSq = (party.Position.ToVec2() - lodReference).LengthSquared;
                // Bands are picked by squared distance, so no square root is taken per party.
                int tier = BandTable.FindBandIndex(distSq, _tiers);

                // The gap uses the band recorded at the last send, not the current one. If that
                // band's Weight is 1.0 and the party was sent at t=10.0 s, it is not considered
                // again before t=11.0 s even if it has moved into a nearer band.
                if (_lastBroadcastByParty.TryGetValue(party.StringId, out var lastSent)
                    && (now - lastSent.LastSent).TotalSeconds < _tiers[lastSent.LastTier].Weight)
                    continue;

                // --- Change detection (skip heavy serialization if nothing significant changed) ---
                var currState = new
                {
                    X = party.Position.X,
                    Y = party.Position.Y,
                    TargetX = party.MoveTargetPoint.X,
                    TargetY = party.MoveTargetPoint.Y,
                    SettlementId = party.CurrentSettlement?.StringId ?? "",
                    DefaultBehavior = (byte)party.DefaultBehavior,
                    ShortTermBehavior = (byte)party.ShortTermBehavior,
                };

                // When there is no snapshot, prevState is the default struct, and every changed
                // flag below is forced true through !hasPrev.
                bool hasPrev = _lastSentSnapshot.TryGetValue(party.StringId, out var prevState);
                // The threshold is checked per axis: a move of 0.04 on X and 0.04 on Y counts as
                // unchanged, while 0.05 on either axis counts as changed.
                bool posChanged = !hasPrev || Math.Abs(party.Position.X - prevState.LastX) >= 0.05f || Math.Abs(party.Position.Y - prevState.LastY) >= 0.05f;
                bool targetChanged = !hasPrev || Math.Abs(party.MoveTargetPoint.X - prevState.TargetX) >= 0.05f || Math.Abs(party.MoveTargetPoint.Y - prevState.TargetY) >= 0.05f;
                bool settlementChanged = !hasPrev || currState.SettlementId != prevState.CurrentSettlementId;
                bool behaviorChanged = !hasPrev || currState.DefaultBehavior != prevState.DefaultBehavior || currState.ShortTermBehavior != prevState.ShortTermBehavior;

                // Skip if nothing participating in the entry changed AND keepalive hasn't expired.
                if (!posChanged && !targetChanged && !settlementChanged && !behaviorChanged)
                {
                    // Despite the name, this is a time in seconds. A band Weight of 0.5 gives
                    // max(1.5, 3) = 3 s, and a Weight of 2 gives max(6, 3) = 6 s. Unchanged
                    // parties are resent only after that time, which keeps the client's last-seen
                    // times fresh.
                    double keepAliveHz = Math.Max((_tiers[tier].Weight * KeepAliveMultiplier), MinKeepAliveSeconds);
                    // An unchanged party with no recorded send is skipped rather than sent.
                    if (!_lastBroadcastByParty.TryGetValue(party.StringId, out var lastBroadcast))
                        continue;
                    if ((now - lastBroadcast.LastSent).TotalSeconds < keepAliveHz)
                    {
                        continue;
                    }
                }

                // --- Build entry ---
                RecruitmentGuard.CheckPartySanity(party);
                // Parties with a world-party identity also carry their sync id and kind so the
                // client can match them without strings; otherwise both are 0.
                bool hasWorldPartyIdentity =
                    WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                        party,
                        out var worldPartySyncId,
                        out var worldPartyKind);
                // Player caravans are reported with the host hero as owner, or "main_hero" when
                // there is no main hero.
                bool isPlayerCaravan = PartyLookup.TryGetPlayerCaravan(party, out PartyLookup.CaravanAsset _);
                // Add must run only here: it marks this entry as the one-time introduction that
                // carries leader, village, caravan and militia ids.
                bool isIntro = _hasBeenIntroduced.Add(party.StringId);
                ushort partyKey = GetHostPartyKey(party.StringId);
                // The id string is attached on introduction and at least every
                // PartyIdRefreshIntervalSec; other entries rely on the key.
                bool includePartyId = ShouldIncludePartyId(party.StringId, now, isIntro);
                // These three flags are set to true here, so every host entry carries a move
                // target, a settlement, behavior and full target detail.
                bool hasMoveTarget = true;
                bool hasSettlement = true;
                bool hasBehavior = true;

                var entry = new AiPartyEntry
                {
                    IsIntroductionEntry = isIntro,
                    HasPartyId = includePartyId,
                    PartyKey = partyKey,
                    WorldPartySyncId = hasWorldPartyIdentity ? worldPartySyncId : 0UL,
                    WorldPartyKind = hasWorldPartyIdentity ? (byte)worldPartyKind : (byte)0,
                    PartyId = includePartyId ? party.StringId : "",
                    LeaderHeroId = isIntro ? PartyIdResolver.ResolveLeaderHeroId(party) : "",
                    VillageStringId = isIntro
                        ? (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? ""
                        : "",
                    CaravanOwnerHeroId =
                        isIntro
                            ? (isPlayerCaravan
                                ? Hero.MainHero?.StringId ?? "main_hero"
                                : party.PartyComponent is CaravanPartyComponent caravan
                                    ? caravan.Owner?.StringId ?? ""
                                    : "")
                            : "",
                    CaravanHomeSettlementId =
                        isIntro
                            ? (party.PartyComponent as CaravanPartyComponent)?.Settlement?.StringId ?? ""
                            : "",
                    MilitiaHomeSettlementId =
                        isIntro
                            ? (party.PartyComponent as MilitiaPartyComponent)?.Settlement.StringId ?? ""
                            : "",
                    X = party.Position.X,
                    Y = party.Position.Y,
                    HasMoveTarget = hasMoveTarget,
                    MoveTargetX = hasMoveTarget ? party.MoveTargetPoint.X : 0f,
                    MoveTargetY = hasMoveTarget ? party.MoveTargetPoint.Y : 0f,
                    HasCurrentSettlement = hasSettlement,
                    CurrentSettlementId = hasSettlement ? (settlementChanged ? currState.SettlementId : (prevState.CurrentSettlementId ?? "")) : "",
                    HasBehavior = hasBehavior,
                    DefaultBehavior = hasBehavior ? (byte)party.DefaultBehavior : (byte)0,
                    ShortTermBehavior = hasBehavior ? (byte)party.ShortTermBehavior : (byte)0,
                    TargetPartyId = hasBehavior ? (party.TargetParty?.StringId ?? "") : "",
                    ShortTermTargetPartyId = hasBehavior ? (party.ShortTermTargetParty?.StringId ?? "") : "",
                    TargetSettlementId = hasBehavior ? (party.TargetSettlement?.StringId ?? "") : "",
                    ShortTermTargetSettlementId = hasBehavior ? (party.ShortTermTargetSettlement?.StringId ?? "") : "",
                    TargetPartyIsPlayer = hasBehavior && party.TargetParty == MobileParty.MainParty,
                    ShortTermTargetPartyIsPlayer = hasBehavior && party.ShortTermTargetParty == MobileParty.MainParty,
                    FullDetail = hasBehavior
                };

                // Each entry's estimated size is tallied per band, for logging only; the real size
                // comes from the serializer.
                entries.Add(entry);
                tierCounts[tier]++;
                tierEstimatedBytes[tier] += EstimateAiPositionEntryBytes(entry);

                // The send time and the current band are recorded together; the band stored here
                // sets the next resend gap.
                _lastBroadcastByParty[party.StringId] = (now, tier);
                // The snapshot is updated only when an entry is actually queued, so skipped
                // parties are compared against what the client last received.
                _lastSentSnapshot[party.StringId] = new SentSnapshot
                {
                    LastX = currState.X,
                    LastY = currState.Y,
                    TargetX = currState.TargetX,
                    TargetY = currState.TargetY,
                    CurrentSettlementId = currState.SettlementId,
                    DefaultBehavior = currState.DefaultBehavior,
                    ShortTermBehavior = currState.ShortTermBehavior,
                };
            }

            // An empty tick sends nothing and does not use up a sequence number.
            if (entries.Count == 0) return;

            // The number is allocated only once there is something to send, so clients see
            // consecutive numbers unless packets are lost.
            uint seq = ++_sequenceNumber;
            var batch = new AiPositionBatch
            {
                SequenceNumber = seq,
                Parties = entries.ToArray()
            };

            var bytes = PacketSerializer.SerializeAiPositionBatch(batch);
            // Throttled to one line per minute; the debug line below logs every batch.
            LogHostSendHealth(seq, batch.Parties.Length, bytes.Length, tierCounts);
            DiagnosticLog2.Debug(
                $"[AI] AI_SEND seq={seq} " +
                $"count={batch.Parties.Length} " +
                $"bytes={bytes.Length} " +
                $"rawEstimate={tierEstimatedBytes.Sum()} " +
                $"tiers={FormatTierStats(tierCounts, tierEstimatedBytes)} " +
                $"worldParties={batch.Parties.Count(IsWorldPartyEntry)} " +
                $"lords={batch.Parties.Count(entry => ClassifyFamily(entry) == "lord")} " +
                $"militia={batch.Parties.Count(entry => ClassifyFamily(entry) == "militia")} " +
                $"bandits={batch.Parties.Count(entry => ClassifyFamily(entry) == "bandit")} " +
                $"deserters={batch.Parties.Count(entry => ClassifyFamily(entry) == "deserter")} " +
                $"other={batch.Parties.Count(entry => ClassifyFamily(entry) == "other")}");
            // Sent reliably to all clients; nothing happens if there is no server.
            CoopSession.Server?.BroadcastRawReliable(bytes);
        }

        /// <summary>
        /// Hands out a stable key the first time an id is seen and returns the same key afterwards.
        /// Once the ushort counter wraps past 65535 to 0, numbering restarts at 1, so 0 is never
        /// issued.
        /// </summary>
        private ushort GetHostPartyKey(string partyId)
        {
            if (_hostPartyKeys.TryGetValue(partyId, out var key)) return key;

            key = _nextHostPartyKey++;
            if (_nextHostPartyKey == 0)
            {
                _nextHostPartyKey = 1;
            }
            _hostPartyKeys[partyId] = key;
            return key;
        }

        /// <summary>
        /// Returns true on introduction, when the id has never been sent, or when 15 s have passed,
        /// and records the time only when it returns true. Example: an introduction at t=0 returns
        /// true, t=14 returns false, and t=15 returns true again.
        /// </summary>
        private bool ShouldIncludePartyId(string partyId, DateTime now, bool isIntro)
        {
            if (isIntro || !_lastPartyIdRefreshByParty.TryGetValue(partyId, out var lastRefresh)
                || (now - lastRefresh).TotalSeconds >= PartyIdRefreshIntervalSec)
            {
                _lastPartyIdRefreshByParty[partyId] = now;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Approximates the serialized size of a position entry, field by field, to report byte use
        /// per band. An entry without an id and with all strings empty comes to 12 + 4 + 4 + 2 + 2
        /// + (4×2 + 2) = 34 bytes.
        /// </summary>
        private static int EstimateAiPositionEntryBytes(AiPartyEntry entry)
        {
            int bytes = 1; // flags
            bytes += 2;    // stable host PartyKey
            bytes += 8;    // WorldPartySyncId
            bytes += 1;    // WorldPartyKind

            // The id string counts when it is flagged or when the entry is an introduction.
            if (entry.HasPartyId || entry.IsIntroductionEntry)
            {
                bytes += EstimateStringBytes(entry.PartyId);
            }

            if (entry.IsIntroductionEntry)
            {
                bytes += EstimateStringBytes(entry.LeaderHeroId);
                bytes += EstimateStringBytes(entry.VillageStringId);
                bytes += EstimateStringBytes(entry.CaravanOwnerHeroId);
                bytes += EstimateStringBytes(entry.CaravanHomeSettlementId);
                bytes += EstimateStringBytes(entry.MilitiaHomeSettlementId);
            }

            bytes += 4; // X/Y
            if (entry.HasMoveTarget)
            {
                bytes += 4;
            }

            if (entry.HasCurrentSettlement)
            {
                bytes += EstimateStringBytes(entry.CurrentSettlementId);
            }

            if (entry.HasBehavior)
            {
                bytes += 2; // default + short term behavior
            }

            if (entry.FullDetail)
            {
                bytes += EstimateStringBytes(entry.TargetPartyId);
                bytes += EstimateStringBytes(entry.ShortTermTargetPartyId);
                bytes += EstimateStringBytes(entry.TargetSettlementId);
                bytes += EstimateStringBytes(entry.ShortTermTargetSettlementId);
                bytes += 2; // target-party-is-player flags
            }
            else if (entry.HasBehavior
                && (!string.IsNullOrEmpty(entry.TargetPartyId)
                    || !string.IsNullOrEmpty(entry.TargetSettlementId)
                    || entry.TargetPartyIsPlayer))
            {
                // With FullDetail off, only the two main targets and one flag byte are counted,
                // and only when a target is present.
                bytes += EstimateStringBytes(entry.TargetPartyId);
                bytes += EstimateStringBytes(entry.TargetSettlementId);
                bytes += 1; // player flags
            }

            return bytes;
        }

        /// <summary>
        /// Counts characters rather than encoded bytes, plus a 2-byte length prefix; null counts as
        /// empty. "town_A1" gives 2 + 7 = 9.
        /// </summary>
        private static int EstimateStringBytes(string value)
        {
            return 2 + (value?.Length ?? 0); // ushort length prefix
        }

        /// <summary>
        /// Formats each band as "t{index}:{count}/{bytes}", joined by commas, for example
        /// "t0:3/120,t1:5/200".
        /// </summary>
        private static string FormatTierStats(int[] counts, int[] bytes)
        {
            return string.Join(
                ",",
                counts.Select(
                    (count, index) => $"t{index}:{count}/{bytes[index]}"));
        }

        /// <summary>
        /// Runs at most every 0.5 s, and the send time is updated only when a batch goes out. It
        /// either continues the active full sweep or sends the parties due by band.
        /// </summary>
        private void HostCompositionTick()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastCompositionBroadcast).TotalSeconds < CompositionSendIntervalSec) return;

            // Bands are needed for tiering; they are built in HostTick, which calls this method
            // only after that.
            if (_tiers == null) return;

            // Composition eligibility is broader than in the position sender: garrisons, militia
            // and rewrite candidates are included here.
            var allParties = GetEligibleCompositionParties().ToArray();
            // Pruning runs before the empty check, and it also prunes the position-send caches, so
            // those are cleaned at composition cadence from this set of eligible parties.
            CleanupHostCompositionCaches(allParties);
            if (allParties.Length == 0) return;

            var activeFullSweep = _compositionFullSweepPartyIds.Count > 0;
            // A new sweep starts only when none is in progress and either no sweep has ever run or
            // 60 s have passed since the last one started.
            if (!activeFullSweep
                && (_lastCompositionFullSweepStart == DateTime.MinValue
                    || (now - _lastCompositionFullSweepStart).TotalSeconds >= CompositionFullSweepIntervalSec))
            {
                StartCompositionFullSweep(allParties, now);
            }

            // Re-read because StartCompositionFullSweep may have just filled the list.
            activeFullSweep = _compositionFullSweepPartyIds.Count > 0;
            bool fullSweepComplete = false;
            // Normal batches carry sweep number 0; clients only use the sweep number when
            // IsFullSweep is set.
            var sweepSequence = activeFullSweep ? _compositionSweepSequence : 0;
            var entries = activeFullSweep
                ? BuildFullSweepCompositionEntries(allParties, now, out fullSweepComplete)
                : BuildDueCompositionEntries(allParties, now);
            // An empty batch is still sent when it completes a sweep, for example when all
            // remaining ids have vanished, so clients receive the completion flag and run their
            // cleanup.
            if (entries.Count == 0 && !(activeFullSweep && fullSweepComplete)) return;

            _lastCompositionBroadcast = now;
            var batch = new AiPartyCompositionBatch
            {
                SequenceNumber = ++_compositionSequence,
                SweepSequenceNumber = sweepSequence,
                IsFullSweep = activeFullSweep,
                IsFullSweepComplete = fullSweepComplete,
                Parties = entries.ToArray()
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeAiCompositionBatch(batch));
        }

        /// <summary>
        /// Every party except the host's own, player-run parties, and parties without a faction.
        /// </summary>
        private IEnumerable<MobileParty> GetEligibleCompositionParties()
        {
            string mainPartyId = MobileParty.MainParty?.StringId ?? "";
            return Campaign.Current.MobileParties.Where(party =>
                party.StringId != mainPartyId
                && party.PartyComponent is not CoopPartyComponent
                && party.MapFaction != null);
        }

        /// <summary>
        /// Captures all eligible ids in one ordered list, nearest band first and then by id, and
        /// resets the cursor. The ids are fixed at this moment; later batches skip ids whose party
        /// has gone.
        /// </summary>
        private void StartCompositionFullSweep(IEnumerable<MobileParty> parties, DateTime now)
        {
            var lodReference = GetLodReferencePosition();
            _compositionSweepSequence++;
            _lastCompositionFullSweepStart = now;
            _compositionFullSweepIndex = 0;
            _compositionFullSweepPartyIds = parties
                .Select(party => new { PartyId = party.StringId, Tier = GetCompositionTier(party, lodReference) })
                .OrderBy(entry => entry.Tier)
                .ThenBy(entry => entry.PartyId)
                .Select(entry => entry.PartyId)
                .ToList();
        }

        /// <summary>
        /// Resumes the sweep at the stored index and fills one batch up to the byte budget. It
        /// reports completion once the cursor reaches the end, then clears the list for the next
        /// sweep.
        /// </summary>
        private List<AiPartyTroopEntry> BuildFullSweepCompositionEntries(
            IEnumerable<MobileParty> parties,
            DateTime now,
            out bool isFullSweepComplete)
        {
            // Maps the current ids to parties; duplicate ids keep the first party, and empty ids
            // are dropped.
            var partiesById = parties
                .Where(party => !string.IsNullOrEmpty(party.StringId))
                .GroupBy(party => party.StringId)
                .ToDictionary(group => group.Key, group => group.First());
            var lodReference = GetLodReferencePosition();
            var entries = new List<AiPartyTroopEntry>();
            var estimatedBytes = 0;

            while (_compositionFullSweepIndex < _compositionFullSweepPartyIds.Count)
            {
                string partyId = _compositionFullSweepPartyIds[_compositionFullSweepIndex++];
                // An id whose party no longer exists is consumed silently and does not count
                // against the budget.
                if (!partiesById.TryGetValue(partyId, out var party)) continue;

                var entry = BuildCompositionEntry(party);
                int entryBytes = EstimateAiCompositionEntryBytes(entry);
                // The budget is checked only after at least one entry has been taken. Example:
                // with 24,000 bytes queued, a 700-byte entry would make 24,700 > 24,576, so the
                // cursor steps back and that party leads the next batch.
                if (entries.Count > 0 && estimatedBytes + entryBytes > CompositionEstimatedByteBudget)
                {
                    _compositionFullSweepIndex--;
                    break;
                }

                int tier = GetCompositionTier(party, lodReference);
                entries.Add(entry);
                estimatedBytes += entryBytes;
                // Full-sweep sends also reset the party's due timer, so it is not sent again by
                // the due path right after the sweep.
                _lastCompositionByParty[party.StringId] = (now, tier);
            }

            isFullSweepComplete = _compositionFullSweepIndex >= _compositionFullSweepPartyIds.Count;
            if (isFullSweepComplete)
            {
                _compositionFullSweepPartyIds.Clear();
                _compositionFullSweepIndex = 0;
            }

            return entries;
        }

        /// <summary>
        /// Picks parties that have never been sent or whose band interval has elapsed. They are
        /// ordered nearest band first, then oldest send, then id, and taken until the byte budget
        /// is reached.
        /// </summary>
        private List<AiPartyTroopEntry> BuildDueCompositionEntries(
            IEnumerable<MobileParty> parties,
            DateTime now)
        {
            var lodReference = GetLodReferencePosition();
            var dueParties = parties
                .Select(party => new
                {
                    Party = party,
                    Tier = GetCompositionTier(party, lodReference),
                    LastSent = _lastCompositionByParty.TryGetValue(party.StringId, out var last)
                        ? last.LastSent
                        : DateTime.MinValue
                })
                .Where(entry => entry.LastSent == DateTime.MinValue
                    || (now - entry.LastSent).TotalSeconds >= GetCompositionTierInterval(entry.Tier))
                .OrderBy(entry => entry.Tier)
                .ThenBy(entry => entry.LastSent)
                .ThenBy(entry => entry.Party.StringId)
                .ToArray();

            var entries = new List<AiPartyTroopEntry>();
            var estimatedBytes = 0;
            foreach (var dueParty in dueParties)
            {
                var entry = BuildCompositionEntry(dueParty.Party);
                int entryBytes = EstimateAiCompositionEntryBytes(entry);
                // Parties past the budget are not marked as sent, so they stay due and lead a
                // later batch.
                if (entries.Count > 0 && estimatedBytes + entryBytes > CompositionEstimatedByteBudget)
                {
                    break;
                }

                entries.Add(entry);
                estimatedBytes += entryBytes;
                _lastCompositionByParty[dueParty.Party.StringId] = (now, dueParty.Tier);
            }

            return entries;
        }

        /// <summary>
        /// Builds a full roster entry with identity fields for matching. The three troop arrays are
        /// parallel: index i in each describes the same roster element.
        /// </summary>
        private static AiPartyTroopEntry BuildCompositionEntry(MobileParty party)
        {
            RecruitmentGuard.CheckPartySanity(party);
            var elements = party.MemberRoster.GetTroopRoster().ToList();
            bool hasWorldPartyIdentity =
                WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                    party,
                    out var worldPartySyncId,
                    out var worldPartyKind);
            bool isPlayerCaravan = PartyLookup.TryGetPlayerCaravan(party, out PartyLookup.CaravanAsset _);
            return new AiPartyTroopEntry
            {
                WorldPartySyncId = hasWorldPartyIdentity ? worldPartySyncId : 0UL,
                WorldPartyKind = hasWorldPartyIdentity ? (byte)worldPartyKind : (byte)0,
                PartyId = party.StringId,
                LeaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party),
                CaravanOwnerHeroId = isPlayerCaravan
                    ? Hero.MainHero?.StringId ?? "main_hero"
                    : (party.PartyComponent as CaravanPartyComponent)?.Owner?.StringId ?? "",
                CaravanHomeSettlementId = (party.PartyComponent as CaravanPartyComponent)?.Settlement?.StringId ?? "",
                VillageStringId = (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? "",
                MilitiaHomeSettlementId = (party.PartyComponent as MilitiaPartyComponent)?.Settlement.StringId ?? "",
                TroopTypeIds = elements.Select(e => e.Character?.StringId ?? "").ToArray(),
                TroopCounts = elements.Select(e => e.Number).ToArray(),
                TroopWounded = elements.Select(e => e.WoundedNumber).ToArray()
            };
        }

        /// <summary>
        /// Approximates a composition entry's size: 9 bytes of header, six strings, a 4-byte count,
        /// then per troop its id string plus 8 bytes. One troop "imperial_recruit" adds 2 + 16 + 8
        /// = 26.
        /// </summary>
        private static int EstimateAiCompositionEntryBytes(AiPartyTroopEntry entry)
        {
            int bytes = 1 + 8; // flags + WorldPartySyncId
            bytes += EstimateStringBytes(entry.PartyId);
            bytes += EstimateStringBytes(entry.LeaderHeroId);
            bytes += EstimateStringBytes(entry.CaravanOwnerHeroId);
            bytes += EstimateStringBytes(entry.CaravanHomeSettlementId);
            bytes += EstimateStringBytes(entry.VillageStringId);
            bytes += EstimateStringBytes(entry.MilitiaHomeSettlementId);
            bytes += 4; // troop count
            var count = entry.TroopTypeIds?.Length ?? 0;
            for (int i = 0; i < count; i++)
            {
                bytes += EstimateStringBytes(entry.TroopTypeIds[i]) + 8;
            }
            return bytes;
        }

        /// <summary>
        /// The same band lookup as positions, but measured from the LOD reference point, which may
        /// be a ghost party.
        /// </summary>
        private int GetCompositionTier(MobileParty party, Vec2 lodReference)
        {
            Vec2 diff = party.Position.ToVec2() - lodReference;
            return BandTable.FindBandIndex(diff.LengthSquared, _tiers);
        }

        /// <summary>
        /// Clamps the band index into the interval table. Example: band -1 gives 5 s, and band 9
        /// gives 60 s, the last entry.
        /// </summary>
        private static double GetCompositionTierInterval(int tier)
        {
            if (tier < 0)
            {
                return CompositionTierIntervalsSec[0];
            }

            if (tier >= CompositionTierIntervalsSec.Length)
            {
                return CompositionTierIntervalsSec[CompositionTierIntervalsSec.Length - 1];
            }

            return CompositionTierIntervalsSec[tier];
        }

        /// <summary>
        /// Drops every host-side per-party record whose id is not currently eligible. A party that
        /// reappears therefore gets a new introduction, a new key and immediate sends.
        /// </summary>
        private void CleanupHostCompositionCaches(IEnumerable<MobileParty> activeParties)
        {
            var activeIds = new HashSet<string>(activeParties.Select(party => party.StringId));

            foreach (var staleId in _lastBroadcastByParty.Keys.ToList())
            {
                if (!activeIds.Contains(staleId))
                {
                    _lastBroadcastByParty.Remove(staleId);
                }
            }

            foreach (var staleId in _lastSentSnapshot.Keys.ToList())
            {
                if (!activeIds.Contains(staleId))
                {
                    _lastSentSnapshot.Remove(staleId);
                }
            }

            foreach (var staleId in _hostPartyKeys.Keys.ToList())
            {
                if (!activeIds.Contains(staleId))
                {
                    _hostPartyKeys.Remove(staleId);
                }
            }

            foreach (var staleId in _lastPartyIdRefreshByParty.Keys.ToList())
            {
                if (!activeIds.Contains(staleId))
                {
                    _lastPartyIdRefreshByParty.Remove(staleId);
                }
            }

            foreach (var staleId in _lastCompositionByParty.Keys.ToList())
            {
                if (!activeIds.Contains(staleId))
                {
                    _lastCompositionByParty.Remove(staleId);
                }
            }

            // Removing an id here makes its next position entry an introduction again.
            _hasBeenIntroduced.RemoveWhere(partyId => !activeIds.Contains(partyId));
        }

        /// <summary>
        /// Applies one host position batch on the client. Steps run in a fixed order: the perf
        /// switch, lazy bands, the staleness check, the map check, resolution and application of
        /// each entry, and then, once a full composition sweep has completed, a stale-party despawn
        /// pass. Each exit records one perf sample labeled with its result.
        /// </summary>
        public void ApplyBatch(AiPositionBatch batch)
        {
            long perfStart = PerfProbe.StartTimestamp();
            int perfInputCount = batch.Parties?.Length ?? 0;
            int perfResident = 0;
            int perfBattleSuppressed = 0;
            int perfRewriteIgnored = 0;
            int perfGhostSkipped = 0;
            int perfMainSkipped = 0;
            int perfSettlementChanges = 0;
            int perfNavSkips = 0;
            int perfLerps = 0;
            int perfSnaps = 0;
            int perfMoveTargets = 0;
            int perfBehaviorApplied = 0;
            int perfStaleScanned = 0;
            int perfStaleDestroyed = 0;

            // When disabled, the batch is ignored without touching the sequence, so sync resumes
            // from whatever arrives next.
            if (CoopSession.DisableAiPositionSyncForPerf)
            {
                LogAiPositionPerfDisabled("client-apply");
                RecordAiPositionApplyPerf(
                    perfStart,
                    "disabled",
                    batch.SequenceNumber,
                    perfInputCount,
                    0,
                    0,
                    perfResident,
                    perfBattleSuppressed,
                    perfRewriteIgnored,
                    perfGhostSkipped,
                    perfMainSkipped,
                    perfSettlementChanges,
                    perfNavSkips,
                    perfLerps,
                    perfSnaps,
                    perfMoveTargets,
                    perfBehaviorApplied,
                    perfStaleScanned,
                    perfStaleDestroyed);
                return;
            }

            // Built lazily here as well, in case a batch arrives before the first ClientTick.
            if (_tiers == null)
            {
                if (Campaign.Current == null)
                {
                    RecordAiPositionApplyPerf(
                        perfStart,
                        "no-campaign",
                        batch.SequenceNumber,
                        perfInputCount,
                        0,
                        0,
                        perfResident,
                        perfBattleSuppressed,
                        perfRewriteIgnored,
                        perfGhostSkipped,
                        perfMainSkipped,
                        perfSettlementChanges,
                        perfNavSkips,
                        perfLerps,
                        perfSnaps,
                        perfMoveTargets,
                        perfBehaviorApplied,
                        perfStaleScanned,
                        perfStaleDestroyed);
                    return;
                }

                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            // A batch whose sequence is not newer than the last applied one is dropped before any
            // party is touched. The wrap-aware comparison lives in BandTable.
            if (BandTable.IsStaleSequence(batch.SequenceNumber, _lastAppliedSequence))
            {
                LogBatchRejected("ClientBatchRejected", batch.SequenceNumber, _lastAppliedSequence, "stale", batch.Parties?.Length ?? 0);
                RecordAiPositionApplyPerf(
                    perfStart,
                    "stale",
                    batch.SequenceNumber,
                    perfInputCount,
                    0,
                    0,
                    perfResident,
                    perfBattleSuppressed,
                    perfRewriteIgnored,
                    perfGhostSkipped,
                    perfMainSkipped,
                    perfSettlementChanges,
                    perfNavSkips,
                    perfLerps,
                    perfSnaps,
                    perfMoveTargets,
                    perfBehaviorApplied,
                    perfStaleScanned,
                    perfStaleDestroyed);
                return;
            }
            // The sequence is accepted before the map check, so a batch rejected below as
            // map-not-ready still advances it.
            _lastAppliedSequence = batch.SequenceNumber;

            var now = DateTime.UtcNow;

            var mapScene = Campaign.Current.MapSceneWrapper;
            if (mapScene == null)
            {
                LogBatchRejected("ClientBatchRejected", batch.SequenceNumber, _lastAppliedSequence, "map-not-ready", batch.Parties?.Length ?? 0);
                RecordAiPositionApplyPerf(
                    perfStart,
                    "map-not-ready",
                    batch.SequenceNumber,
                    perfInputCount,
                    0,
                    0,
                    perfResident,
                    perfBattleSuppressed,
                    perfRewriteIgnored,
                    perfGhostSkipped,
                    perfMainSkipped,
                    perfSettlementChanges,
                    perfNavSkips,
                    perfLerps,
                    perfSnaps,
                    perfMoveTargets,
                    perfBehaviorApplied,
                    perfStaleScanned,
                    perfStaleDestroyed);
                return;
            }

            // With no main party, the distance bands fall back to the farthest band in
            // GetTierForPosition.
            var mainParty = MobileParty.MainParty;
            var mainPos = mainParty?.Position.ToVec2() ?? Vec2.Zero;

            // Diagnostic: count matched vs unmatched
            int matched = 0, unmatched = 0;
            // Unmatched entries are counted per family only to build the summary log line.
            var unmatchedFamilyCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var batchEntry in batch.Parties)
            {
                // The entry's PartyId may be filled in from the key cache below.
                var entry = batchEntry;
                // An entry that carries both id and key teaches the key; later key-only entries of
                // the same party are then resolved through _partyIdByHostKey.
                if (entry.HasPartyId && !string.IsNullOrEmpty(entry.PartyId) && entry.PartyKey != 0)
                {
                    _partyIdByHostKey[entry.PartyKey] = entry.PartyId;
                }
                else if (string.IsNullOrEmpty(entry.PartyId)
                    && entry.PartyKey != 0
                    && _partyIdByHostKey.TryGetValue(entry.PartyKey, out var cachedPartyId))
                {
                    entry.PartyId = cachedPartyId;
                }

                // A key-only entry whose key has not been learned cannot be placed. It is counted
                // and skipped until a later entry for that key carries the id, which the host
                // sends at least every 15 s.
                if (string.IsNullOrEmpty(entry.PartyId))
                {
                    unmatched++;
                    IncrementFamilyCount(unmatchedFamilyCounts, "unknown-key");
                    DiagnosticLog2.Debug(
                        $"[AI] AI_UNKNOWN_PARTY_KEY seq={batch.SequenceNumber} key={entry.PartyKey} " +
                        $"worldPartySyncId={entry.WorldPartySyncId} " +
                        $"worldPartyKind={(WorldPartyKind)entry.WorldPartyKind}");
                    continue;
                }

                MobileParty party;
                // Resolution order: the key cache, then the id cache (skipped for introduction
                // entries, which always re-resolve), then the full DiagnoseMatch. Only a
                // successful full match fills the id cache.
                if (entry.PartyKey != 0 && _hostKeyToClientParty.TryGetValue(entry.PartyKey, out party))
                {
                    // Stable party key resolved the AI position target without per-batch identity string lookup.
                }
                else if (!entry.IsIntroductionEntry
                    && _hostIdToClientParty.TryGetValue(entry.PartyId, out party))
                {
                }
                else
                {
                    var match = DiagnoseMatch(entry);
                    party = match.ResolvedParty;
                    if (party == null)
                    {
                        unmatched++;
                        IncrementFamilyCount(unmatchedFamilyCounts, match.GetSyncKey());
                        LogAiUnmatchedDetail(batch.SequenceNumber, entry, match);
                        continue;
                    }

                    _hostIdToClientParty[entry.PartyId] = party;
                }

                // The key is bound to the party however it was resolved, so later batches take the
                // first branch.
                if (entry.PartyKey != 0)
                {
                    _hostKeyToClientParty[entry.PartyKey] = party;
                }

                // Ghost parties are skipped before the last-seen update, so they never feed the
                // stale despawn timer.
                if (CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    perfGhostSkipped++;
                    continue;
                }

                // Garrison and militia parties only refresh last-seen and get their in-settlement
                // state repaired; positions are never applied to them.
                if (IsResidentSettlementParty(party))
                {
                    perfResident++;
                    _lastSeenByParty[party.StringId] = now;
                    ClearInterpState(party.StringId);
                    TryRepairResidentSettlementInvariant(party, "AiPositionBatch");
                    continue;
                }

                // A party tracked in a battle keeps its last-seen time fresh but receives no
                // position or behavior change, and its interpolation is dropped.
                if (ShouldSuppressBattleTrackedMutation(party, "AiPosition"))
                {
                    perfBattleSuppressed++;
                    _lastSeenByParty[party.StringId] = now;
                    ClearInterpState(party.StringId);
                    continue;
                }

                _lastSeenByParty[party.StringId] = now;

                // The local main party is marked as seen but never moved by host AI data.
                if (party == MobileParty.MainParty)
                {
                    perfMainSkipped++;
                    continue;
                }

                // When the party-map rewrite path owns the party, legacy interpolation is handed
                // over and this entry is ignored.
                if (PartyMapSyncRuntime.Instance?.ShouldIgnoreLegacyAiPositionForActivePartyMapRewriteOwner(party) == true)
                {
                    perfRewriteIgnored++;

                    if (ReleaseLegacyInterpolationToPartyMapRewrite(party.StringId))
                    {
                        DiagnosticLog2.Trace(
                            "[CLIENT PARTYREWRITE] LegacyInterpolationReleased " +
                            $"party={party.StringId} source=apply-batch reason=active-party-map-rewrite-owner");
                    }

                    PartyMapSyncRuntime.Instance.RecordLegacyAiPositionIgnored(party.StringId);
                    if (DiagnosticLog2.IsDebugEnabled())
                    {
                        DiagnosticLog2.Debug(
                            "[CLIENT PARTYREWRITE] LegacyAiPositionIgnored " +
                            $"party={party.StringId} reason=active-party-map-rewrite-owner " +
                            "oldOwner=bypassed:AiPositionBatch newOwner=PartyMapSyncRewrite");
                    }

                    continue;
                }

                // An empty settlement id means the host party is outside any settlement, so a
                // local party inside one is made to leave.
                if (entry.HasCurrentSettlement)
                {
                    var targetSettlement = string.IsNullOrEmpty(entry.CurrentSettlementId)
                        ? null
                        : Settlement.Find(entry.CurrentSettlementId);

                    // Settlement actions run only on an actual change, which avoids re-entering
                    // every batch.
                    if (party.CurrentSettlement != targetSettlement)
                    {
                        perfSettlementChanges++;
                        try
                        {
                            // The settlement scope wraps the game actions so other code can tell
                            // that they are driven by this sync.
                            using (SettlementAuthority.BeginSettlementScope("AiSyncBehavior.ApplyBatch"))
                            {
                                if (targetSettlement != null)
                                {
                                    try
                                    {
                                        // The party's move goal is pointed at the settlement
                                        // before entering it; a failure here is logged and the
                                        // entry still goes ahead.
                                        party.SetMoveGoToSettlement(
                                            targetSettlement,
                                            MobileParty.NavigationType.Default,
                                            false);
                                    }
                                    catch (Exception ex)
                                    {
                                        DiagnosticLog2.Log($"AiSync SetMoveGoToSettlement pre-align failed party={party.StringId} settlement={targetSettlement.StringId}: {ex.Message}");
                                    }
                                    EnterSettlementAction.ApplyForParty(party, targetSettlement);
                                }
                                else
                                {
                                    LeaveSettlementAction.ApplyForParty(party);
                                }
                            }
                            party.Party.SetVisualAsDirty();
                        }
                        catch (Exception ex)
                        {
                            // Settlement errors are shown in red in the game message log rather
                            // than thrown, so the rest of the batch still applies.
                            InformationManager.DisplayMessage(new InformationMessage(
                                $"[BT] AiSync: settlement error ({party.StringId}): {ex.Message}",
                                TaleWorlds.Library.Colors.Red));
                        }
                    }
                }

                // A party inside a settlement, whether it was there already or just entered above,
                // keeps no interpolation and gets no map position.
                bool stoppedOrResident =
                    party.CurrentSettlement != null;

                if (stoppedOrResident)
                {
                    ClearInterpState(party.StringId);
                }
                else
                {
                    var authPos = new CampaignVec2(new Vec2(entry.X, entry.Y), true);
                    // A position that finds no navigation mesh face (negative index) skips this
                    // party's position, move target, behavior and AI freeze, and does not count as
                    // matched.
                    if (mapScene.GetFaceIndex(ref authPos).FaceIndex < 0)
                    {
                        perfNavSkips++;
                    }
                    else
                    {
                        matched++;
                        // The band is measured from the local main party to the host position, not
                        // from the LOD reference used on the host.
                        int tier = GetTierForPosition(mainParty, mainPos, entry.X, entry.Y);
                        // The two nearest bands lerp over the band Weight clamped to 0.35–1.25 s:
                        // a Weight of 0.2 gives 0.35 s and a Weight of 2 gives 1.25 s. Farther
                        // bands snap.
                        if (tier <= 1)
                        {
                            perfLerps++;
                            double sampleInterval = _tiers != null
                                ? Math.Min(LegacyPositionMaxLerpSeconds, Math.Max(LegacyPositionMinLerpSeconds, _tiers[tier].Weight))
                                : LegacyPositionMinLerpSeconds;
                            ApplyPositionCorrectionLerpState(party, authPos, null, false, sampleInterval, out _);
                        }
                        else
                        {
                            // A snap writes the position directly and drops any interpolation, so
                            // ClientTick leaves this party alone.
                            perfSnaps++;
                            party.Position = authPos;
                            ClearInterpState(party.StringId);
                        }

                        if (entry.HasMoveTarget)
                        {
                            var moveTargetPos = new CampaignVec2(
                                new Vec2(entry.MoveTargetX, entry.MoveTargetY), true);
                            // The move target is applied only when it lies on the navigation mesh;
                            // otherwise the previous target stays.
                            if (mapScene.GetFaceIndex(ref moveTargetPos).FaceIndex >= 0)
                            {
                                perfMoveTargets++;
                                party.MoveTargetPoint = moveTargetPos;
                            }
                        }

                        if (entry.HasBehavior || entry.FullDetail)
                        {
                            perfBehaviorApplied++;
                            ApplyBehaviorState(party, entry);
                        }

                        // Stops the local AI from choosing new goals, so the host-driven behavior
                        // written above persists between batches.
                        try { party.Ai?.SetDoNotMakeNewDecisions(true); }
                        catch (Exception ex) { DiagnosticLog2.Log($"SetDoNotMakeNewDecisions failed party={party.StringId}: {ex.Message}"); }
                    }
                }
            }

            // The matched count includes only entries whose position was on the navigation mesh.
            if (unmatched > 0 || matched > 0)
            {
                if (DiagnosticLog2.IsDebugEnabled())
                {
                    DiagnosticLog2.Debug($"[AI] Batch seq={batch.SequenceNumber}: {matched} matched, {unmatched} unmatched");
                }
            }

            if (unmatched > 0 && DiagnosticLog2.IsDebugEnabled())
            {
                DiagnosticLog2.Debug(
                    $"[AI] AI_UNMATCHED_SUMMARY seq={batch.SequenceNumber} " +
                    $"lords={GetFamilyCount(unmatchedFamilyCounts, "lord")} " +
                    $"militia={GetFamilyCount(unmatchedFamilyCounts, "militia")} " +
                    $"patrol={GetFamilyCount(unmatchedFamilyCounts, "patrol")} " +
                    $"villager={GetFamilyCount(unmatchedFamilyCounts, "villager")} " +
                    $"caravan={GetFamilyCount(unmatchedFamilyCounts, "caravan")} " +
                    $"deserter={GetFamilyCount(unmatchedFamilyCounts, "deserter")} " +
                    $"other={GetFamilyCount(unmatchedFamilyCounts, "other") + GetFamilyCount(unmatchedFamilyCounts, "bandit")}");
            }

            // Revert-check only after first composition batch received
            if (!_firstCompositionReceived)
            {
                // Until a full composition sweep has completed, the batch ends here with
                // "no-composition" and no stale despawn runs.
                RecordAiPositionApplyPerf(
                    perfStart,
                    "no-composition",
                    batch.SequenceNumber,
                    perfInputCount,
                    matched,
                    unmatched,
                    perfResident,
                    perfBattleSuppressed,
                    perfRewriteIgnored,
                    perfGhostSkipped,
                    perfMainSkipped,
                    perfSettlementChanges,
                    perfNavSkips,
                    perfLerps,
                    perfSnaps,
                    perfMoveTargets,
                    perfBehaviorApplied,
                    perfStaleScanned,
                    perfStaleDestroyed);
                return;
            }

            // ToList copies the party collection because DestroyPartyAction changes it during the
            // loop.
            var mainPartyLocal = MobileParty.MainParty;
            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                perfStaleScanned++;
                if (party == mainPartyLocal) continue;
                if (CoopSession.GhostPartyIds.Contains(party.StringId)) continue;
                if (party.PartyComponent is CoopPartyComponent) continue;
                if (party.MapFaction == null) continue;
                // Parties exempt from despawn: world-party kinds, registered parties, lord-led
                // parties, parties in map events or battle tracking, parties in settlements,
                // garrisons, militia and bandits.
                if (WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party))) continue;
                if (Diagnostics.PartyRegistry.IsRegistered(party)) continue;
                if (party.LeaderHero != null) continue;
                if (party.MapEvent != null) continue;
                if (ShouldSuppressBattleTrackedMutation(party, "AiStaleDespawn")) continue;
                if (party.CurrentSettlement != null) continue;
                if (IsResidentSettlementParty(party)) continue;
                if (party.IsBandit) continue;
                if (party.PartyComponent is MilitiaPartyComponent) continue;

                // Distance from the local main party, or 0 when there is none, which puts the
                // party in the nearest band.
                var mainDistSq = mainPartyLocal != null ? (party.Position.ToVec2() - mainPartyLocal.Position.ToVec2()).LengthSquared : 0f;
                int tierIdx = BandTable.FindBandIndex(mainDistSq, _tiers);
                // The band cost is the allowed silence in seconds. A party never seen is destroyed
                // at once; with a cost of 6, a party last seen 6.1 s ago is destroyed.
                double timeout = BandTable.GetBandCost(_tiers, tierIdx);

                if (!_lastSeenByParty.TryGetValue(party.StringId, out var seenTime)
                    || (now - seenTime).TotalSeconds > timeout)
                {
                    perfStaleDestroyed++;
                    double age = _lastSeenByParty.TryGetValue(party.StringId, out var ageSeen)
                        ? (now - ageSeen).TotalSeconds
                        : -1.0;
                    DiagnosticLog2.Debug($"[CLIENT AI] Stale despawn: {party.StringId} tier={tierIdx} timeout={timeout:F1}s age={age:F1}s");
                    try
                    {
                        DestroyPartyAction.Apply(null, party);
                    }
                    catch (Exception ex)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] DestroyParty error ({party.StringId}): {ex.Message}",
                            TaleWorlds.Library.Colors.Red));
                    }
                    // Interpolation is cleared even when destruction threw, so ClientTick stops
                    // touching the party.
                    ClearInterpState(party.StringId);
                }
            }

            RecordAiPositionApplyPerf(
                perfStart,
                "applied",
                batch.SequenceNumber,
                perfInputCount,
                matched,
                unmatched,
                perfResident,
                perfBattleSuppressed,
                perfRewriteIgnored,
                perfGhostSkipped,
                perfMainSkipped,
                perfSettlementChanges,
                perfNavSkips,
                perfLerps,
                perfSnaps,
                perfMoveTargets,
                perfBehaviorApplied,
                perfStaleScanned,
                perfStaleDestroyed);
        }

        /// <summary>
        /// Records one ApplyBatch sample with all counters; it does nothing unless the perf probe
        /// is enabled.
        /// </summary>
        private static void RecordAiPositionApplyPerf(
            long perfStart,
            string result,
            uint sequenceNumber,
            int entries,
            int matched,
            int missed,
            int resident,
            int battleSuppressed,
            int rewriteIgnored,
            int ghostSkipped,
            int mainSkipped,
            int settlementChanges,
            int navSkips,
            int lerps,
            int snaps,
            int moveTargets,
            int behaviorApplied,
            int staleScanned,
            int staleDestroyed)
        {
            if (!PerfProbe.IsEnabled())
            {
                return;
            }

            PerfProbe.applyBatchStats.Record(
                perfStart,
                entries,
                result,
                $"matched={matched}|missed={missed}",
                $"seq={sequenceNumber} entries={entries} matched={matched} missed={missed} " +
                $"resident={resident} battleSup={battleSuppressed} rewrite={rewriteIgnored} " +
                $"ghost={ghostSkipped} main={mainSkipped} settlement={settlementChanges} navSkip={navSkips} " +
                $"lerp={lerps} snap={snaps} moveTarget={moveTargets} behavior={behaviorApplied} " +
                $"staleScan={staleScanned} staleDestroy={staleDestroyed}");
        }

        /// <summary>
        /// Treats garrison and militia parties, by flag or component, as settlement residents that
        /// never move on the map. Null gives false.
        /// </summary>
        private static bool IsResidentSettlementParty(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }

            return party.IsGarrison
                || party.IsMilitia
                || party.PartyComponent is GarrisonPartyComponent
                || party.PartyComponent is MilitiaPartyComponent;
        }

        /// <summary>
        /// A resident's home is the settlement of its militia or garrison component, falling back
        /// to its current settlement.
        /// </summary>
        private static Settlement ResolveResidentSettlement(MobileParty party)
        {
            if (party == null)
            {
                return null;
            }

            if (party.PartyComponent is MilitiaPartyComponent militia)
            {
                return militia.Settlement;
            }

            if (party.PartyComponent is GarrisonPartyComponent garrison)
            {
                return garrison.Settlement;
            }

            return party.CurrentSettlement;
        }

        /// <summary>
        /// Puts a resident party back inside its home settlement. It does nothing when the party is
        /// already in a settlement or takes part in a map event.
        /// </summary>
        private static void TryRepairResidentSettlementInvariant(MobileParty party, string source)
        {
            if (party.CurrentSettlement != null
                || party.MapEvent != null
                || party.Party?.MapEventSide != null)
            {
                return;
            }

            var settlement = ResolveResidentSettlement(party);
            // With no home settlement the repair is logged and skipped; there is nothing to enter.
            if (settlement == null)
            {
                DiagnosticLog2.Log(
                    "[CLIENT AI] ResidentSettlementRepairSkipped " +
                    $"party={party.StringId ?? "none"} source={source} reason=no-home " +
                    $"component={party.PartyComponent?.GetType().Name ?? "none"}");
                return;
            }

            try
            {
                // Same sequence as ApplyBatch: point the move goal at the settlement, then enter,
                // inside the settlement scope.
                using (SettlementAuthority.BeginSettlementScope("AiSyncBehavior.ResidentSettlementRepair"))
                {
                    try
                    {
                        party.SetMoveGoToSettlement(
                            settlement,
                            MobileParty.NavigationType.Default,
                            false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.Log(
                            "[CLIENT AI] ResidentSettlementRepair pre-align failed " +
                            $"party={party.StringId}: {ex.Message}");
                    }

                    EnterSettlementAction.ApplyForParty(party, settlement);
                }

                party.Party?.SetVisualAsDirty();
                DiagnosticLog2.Log(
                    "[CLIENT AI] ResidentSettlementRepair " +
                    $"party={party.StringId ?? "none"} source={source} " +
                    $"settlement={settlement.StringId} component={party.PartyComponent?.GetType().Name ?? "none"}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    "[CLIENT AI] ResidentSettlementRepairFailed " +
                    $"party={party.StringId ?? "none"} source={source} settlement={settlement.StringId} " +
                    $"ex={ex.GetBaseException().Message}");
            }
        }

        // ---------------- Composition batch apply ----------------

        public void ApplyCompositionBatch(AiPartyCompositionBatch batch)
        {
            // Composition batches use their own sequence; a stale one is dropped silently before
            // any party is touched.
            if (BandTable.IsStaleSequence(batch.SequenceNumber, _lastAppliedCompositionSequence)) return;
            _lastAppliedCompositionSequence = batch.SequenceNumber;

            var now = DateTime.UtcNow;
            // Matches of this batch alone, added to the sweep accumulators below when the batch
            // belongs to a full sweep.
            var matchedCompositionClientIds = new HashSet<string>();
            var matchedCompositionHostIds = new HashSet<string>();
            foreach (var entry in batch.Parties)
            {
                // A position-style entry with no key is built only to reuse DiagnoseMatch, so
                // composition always does a full match.
                var entryForMatch = new AiPartyEntry
                {
                    WorldPartySyncId = entry.WorldPartySyncId,
                    WorldPartyKind = entry.WorldPartyKind,
                    PartyId = entry.PartyId,
                    LeaderHeroId = entry.LeaderHeroId,
                    CaravanOwnerHeroId = entry.CaravanOwnerHeroId,
                    CaravanHomeSettlementId = entry.CaravanHomeSettlementId,
                    VillageStringId = entry.VillageStringId,
                    MilitiaHomeSettlementId = entry.MilitiaHomeSettlementId
                };
                var matchResult = DiagnoseMatch(entryForMatch);
                var party = matchResult.ResolvedParty;
                // A militia the client lacks is created locally from its home settlement so it can
                // receive the roster.
                if (party == null && !string.IsNullOrEmpty(entry.MilitiaHomeSettlementId))
                {
                    party = TryCreateMissingMilitiaMirrorFromComposition(entry);
                }

                // A matched party counts as seen and stays in the sweep even when battle
                // suppression then blocks its roster update.
                if (party != null
                    && !CoopSession.GhostPartyIds.Contains(party.StringId)
                    && party != MobileParty.MainParty)
                {
                    _lastSeenByParty[party.StringId] = now;
                    matchedCompositionClientIds.Add(party.StringId);
                    matchedCompositionHostIds.Add(entry.PartyId);
                    _hostIdToClientParty[entry.PartyId] = party;

                    // Suppress ALL visual mutations while tracked in any battle/encounter path.
                    if (ShouldSuppressBattleTrackedMutation(party, "AiComposition")) continue;

                    // Rosters are restored for militia even when empty, and for other parties only
                    // when the host sent troops.
                    if (party.PartyComponent is MilitiaPartyComponent || (entry.TroopTypeIds != null && entry.TroopTypeIds.Length > 0))
                    {
                        PartyRosters.RestoreRosterCounts(party, entry.TroopTypeIds, entry.TroopCounts, entry.TroopWounded, entry.LeaderHeroId, false);
                        PartyRosters.RestoreLeader(party, entry.LeaderHeroId, "[AISYNC]");
                        party.Party.SetVisualAsDirty();
                    }
                }
            }

            // Only full-sweep batches go on to the cleanup below.
            if (!batch.IsFullSweep)
            {
                return;
            }

            // A batch from a new sweep resets the accumulators, so matches from an unfinished
            // earlier sweep are discarded. Example: sweep 4 ends without its final batch, and the
            // first batch of sweep 5 starts fresh.
            if (_activeCompositionSweepSequence != batch.SweepSequenceNumber)
            {
                _activeCompositionSweepSequence = batch.SweepSequenceNumber;
                _compositionSweepMatchedClientIds.Clear();
                _compositionSweepMatchedHostIds.Clear();
            }

            foreach (var id in matchedCompositionClientIds)
            {
                _compositionSweepMatchedClientIds.Add(id);
            }

            foreach (var id in matchedCompositionHostIds)
            {
                _compositionSweepMatchedHostIds.Add(id);
            }

            // Cleanup waits for the sweep's final batch, because only then is the full set of host
            // parties known.
            if (!batch.IsFullSweepComplete)
            {
                return;
            }

            // From now on, ApplyBatch runs its stale despawn.
            _firstCompositionReceived = true;

            // Revert-check: only parties in the completed sweep that were NOT matched.
            foreach (var id in _lastSeenByParty.Keys.ToList())
            {
                // Unmatched parties lose their last-seen time, so the next position batch destroys
                // any eligible one that it does not refresh.
                if (_compositionSweepMatchedClientIds.Contains(id)) continue;
                _lastSeenByParty.Remove(id);
            }

            // Unmatched mirrors created locally are preserved or removed according to their kind.
            CleanupObservedOnlyClientPartiesAfterComposition(_compositionSweepMatchedClientIds);

            // Clean interp state for parties not matched in completed sweep.
            foreach (var id in _interpByParty.Keys.ToList())
            {
                // Interpolation survives only for parties that the host still reports.
                if (_compositionSweepMatchedClientIds.Contains(id)) continue;
                ClearInterpState(id);
            }

            // Clean host→client mapping for parties not matched in completed sweep.
            foreach (var partyId in _hostIdToClientParty.Keys.ToList())
            {
                // The host-id cache keeps only the ids present in the completed sweep.
                if (_compositionSweepMatchedHostIds.Contains(partyId)) continue;
                _hostIdToClientParty.Remove(partyId);
            }

            // Reset for the next sweep; 0 means no sweep in progress.
            _compositionSweepMatchedClientIds.Clear();
            _compositionSweepMatchedHostIds.Clear();
            _activeCompositionSweepSequence = 0;
        }

        /// <summary>
        /// Client-only: finds or creates the local militia of the entry's home settlement. An
        /// existing active militia is returned as is; otherwise one is created at the settlement
        /// gate. It returns null when the settlement is unknown or creation throws.
        /// </summary>
        private MobileParty TryCreateMissingMilitiaMirrorFromComposition(AiPartyTroopEntry entry)
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(entry.MilitiaHomeSettlementId))
            {
                return null;
            }

            var settlement = Settlement.Find(entry.MilitiaHomeSettlementId);
            if (settlement == null)
            {
                DiagnosticLog2.Log(
                    "[CLIENT AI] Militia mirror create skipped " +
                    $"home={entry.MilitiaHomeSettlementId} hostParty={entry.PartyId} reason=settlement-missing");
                return null;
            }

            var existingParty = settlement.MilitiaPartyComponent?.MobileParty;
            if (existingParty != null && existingParty.IsActive && existingParty.Party?.IsActive == true)
            {
                return existingParty;
            }

            try
            {
                // The new party's id is the settlement id wrapped in a fixed prefix and suffix.
                string stringId = $"militias_of_{settlement.StringId}_aaa1";
                MobileParty party;
                using (SettlementAuthority.BeginSettlementScope("AiSyncBehavior.TryCreateMissingMilitiaMirrorFromComposition"))
                {
                    party = MilitiaPartyComponent.CreateMilitiaParty(stringId, settlement);
                }

                if (party != null)
                {
                    // The party is placed at the gate with its move target there as well, so it
                    // does not walk off before host positions arrive.
                    party.Position = settlement.GatePosition;
                    party.MoveTargetPoint = settlement.GatePosition;
                    party.Party.SetVisualAsDirty();
                    DiagnosticLog2.Log(
                        "[CLIENT AI] Militia mirror created " +
                        $"home={settlement.StringId} party={party.StringId} hostParty={entry.PartyId} source=AiComposition");
                }

                return party;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    "[CLIENT AI] Militia mirror create failed " +
                    $"home={settlement.StringId} hostParty={entry.PartyId} ex={ex.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>
        /// After a completed sweep, visits every local party the sweep did not match and that
        /// passes the safety filter. World-party kinds are handed to WorldPartySyncBehavior to
        /// keep, bandits are destroyed through BanditSyncBehavior, militia are destroyed here, and
        /// other kinds are left alone.
        /// </summary>
        private void CleanupObservedOnlyClientPartiesAfterComposition(
            HashSet<string> matchedClientIds)
        {
            // Client-created mirrors are observed-only; after a full authoritative composition
            // sweep, only safe non-player AI mirrors that were not matched should be removed.
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            var mainParty = MobileParty.MainParty;
            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                if (party == null
                    || string.IsNullOrEmpty(party.StringId)
                    || matchedClientIds.Contains(party.StringId))
                {
                    continue;
                }

                // The safety filter keeps the player, ghost, co-op, lord and battle-related
                // parties out of this cleanup.
                if (!IsSafeObservedOnlyCompositionCleanupCandidate(party, mainParty))
                {
                    continue;
                }

                if (WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party)))
                {
                    WorldPartySyncBehavior.Instance?.PreserveObservedOnlyCompositionCandidate(
                        party,
                        "ai-composition-host-absent");
                    ClearInterpState(party.StringId);
                }
                else if (party.IsBandit)
                {
                    if (BanditSyncBehavior.Instance?.TryDestroyObservedOnlyBanditParty(
                        party,
                        "ai-composition-host-absent") == true)
                    {
                        ClearInterpState(party.StringId);
                    }
                }
                else if (party.PartyComponent is MilitiaPartyComponent)
                {
                    TryDestroyObservedOnlyMilitiaParty(party, "ai-composition-host-absent");
                    ClearInterpState(party.StringId);
                }
            }
        }

        /// <summary>
        /// Returns true only for an active party that is not the player, a ghost, co-op,
        /// faction-less, lord-led, in a map event or battle tracking, or in an army, attached or
        /// besieging.
        /// </summary>
        private static bool IsSafeObservedOnlyCompositionCleanupCandidate(
            MobileParty party,
            MobileParty mainParty)
        {
            if (party == mainParty || party.IsMainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }

            if (party.PartyComponent is CoopPartyComponent)
            {
                return false;
            }

            if (party.MapFaction == null)
            {
                return false;
            }

            if (party.LeaderHero != null
                || party.IsLordParty
                || party.PartyComponent is LordPartyComponent)
            {
                return false;
            }

            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                return false;
            }

            if (BattleMembership.IsTrackedParty(party.StringId)
                || BattleMembership.IsExcluded(party.StringId))
            {
                return false;
            }

            if (party.Army != null || party.AttachedTo != null || party.BesiegerCamp != null)
            {
                return false;
            }

            // Either the mobile party or its underlying party must still be active.
            return party.IsActive || party.Party?.IsActive == true;
        }

        /// <summary>
        /// Destroys a militia and logs the outcome; exceptions are logged, not thrown.
        /// </summary>
        private static void TryDestroyObservedOnlyMilitiaParty(MobileParty party, string reason)
        {
            try
            {
                DestroyPartyAction.Apply(null, party);
                DiagnosticLog2.Log(
                    "[CLIENT AI] Observed-only militia cleanup " +
                    $"party={party.StringId} reason={reason}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    "[CLIENT AI] Observed-only militia cleanup failed " +
                    $"party={party.StringId} reason={reason} ex={ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Returns true while the party is tracked or excluded in battle membership. It starts a
        /// suppression timer on first sight, gives TryRecoverStaleBattleGuardForHostAiSync a chance
        /// to clear a stale guard, and logs each suppression it keeps.
        /// </summary>
        private bool ShouldSuppressBattleTrackedMutation(MobileParty party, string source)
        {
            bool tracked = BattleMembership.IsTrackedParty(party.StringId);
            bool frozen = BattleMembership.IsExcluded(party.StringId);
            if (!tracked && !frozen)
            {
                _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                return false;
            }

            var nowUtc = DateTime.UtcNow;
            if (!_battleMutationSuppressedSinceUtc.TryGetValue(party.StringId, out var suppressedSinceUtc))
            {
                suppressedSinceUtc = nowUtc;
                _battleMutationSuppressedSinceUtc[party.StringId] = suppressedSinceUtc;
            }

            // A successful recovery clears the timer and lets this update through at once.
            if (TryRecoverStaleBattleGuardForHostAiSync(
                party,
                source,
                tracked,
                frozen,
                nowUtc,
                suppressedSinceUtc))
            {
                _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                return false;
            }

            LogSuppressedBattleMutation(source, party, tracked, frozen);
            return true;
        }

        /// <summary>
        /// On a client, clears battle tracking for a party that has been suppressed for at least 2
        /// s while neither it nor the player is in any encounter, map event or mission and the map
        /// state is active. Returns true only when the tracking was removed here.
        /// </summary>
        private bool TryRecoverStaleBattleGuardForHostAiSync(
            MobileParty party,
            string source,
            bool tracked,
            bool frozen,
            DateTime nowUtc,
            DateTime suppressedSinceUtc)
        {
            // Only clients recover; the host's battle tracking is never released by this path.
            if (!CoopSession.IsClient)
            {
                return false;
            }

            if (CoopSession.InSpNativeBattle)
            {
                return false;
            }

            // Only the two sync sources apply; the stale-despawn check never triggers a recovery.
            if (source != "AiPosition" && source != "AiComposition")
            {
                return false;
            }

            // Example: suppression began 1.5 s ago, so recovery waits; at 2.0 s it goes ahead.
            double suppressedSeconds = (nowUtc - suppressedSinceUtc).TotalSeconds;
            if (suppressedSeconds < StaleBattleGuardRecoveryDelaySeconds)
            {
                return false;
            }

            if (party == MobileParty.MainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }

            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                return false;
            }

            // Any active player encounter, player map event or mission blocks recovery.
            if (PlayerEncounter.Current != null
                || MapEvent.PlayerMapEvent != null
                || Mission.Current != null)
            {
                return false;
            }

            // The map must be the active, enabled game state.
            var gameStateManager = GameStateManager.Current;
            if (!(gameStateManager?.ActiveState is MapState)
                || gameStateManager.ActiveStateDisabledByUser)
            {
                return false;
            }

            string battleId = BattleMembership.TryGetBattle(party.StringId, out uint debugBattleId)
                ? debugBattleId.ToString()
                : "none";
            // An emergency release returns false, so this call still suppresses, but the timer is
            // cleared; the next update starts a fresh timer or passes if the tracking is gone.
            if (BattleSyncBehavior.Instance?.TryEmergencyReleaseClientRemoteAuthorityBattleTracking(
                party.StringId,
                source,
                suppressedSeconds,
                out uint emergencyBattleId,
                out string emergencyReason) == true)
            {
                DiagnosticLog2.Info(
                    "[CLIENT AISYNC EMERGENCY] StaleBattleGuardEmergencyReleased " +
                    $"source={source} party={party.StringId} " +
                    $"leader={party.LeaderHero?.StringId ?? "none"} " +
                    $"battleId={emergencyBattleId} suppressedSec={suppressedSeconds:F1} reason={emergencyReason}");
                _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                return false;
            }

            // When the battle sync wants the tracking kept, the guard stays and a throttled
            // message is logged.
            if (BattleSyncBehavior.Instance?.ShouldPreserveClientRemoteAuthorityBattleTracking(
                party.StringId,
                out uint preserveBattleId,
                out string preserveReason) == true)
            {
                LogStaleBattleGuardPreserved(
                    source,
                    party,
                    tracked,
                    frozen,
                    preserveBattleId,
                    preserveReason,
                    suppressedSeconds,
                    gameStateManager.ActiveState.GetType().Name);
                return false;
            }

            // Removes the party from all battle tracking, then marks its visual dirty so it
            // redraws at its current state.
            BattleMembership.RemovePartyEverywhere(party.StringId);

            try
            {
                party.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    "StaleBattleGuardRecovered visual dirty failed " +
                    $"party={party.StringId}: {ex.Message}");
            }

            DiagnosticLog2.Info(
                "[CLIENT AISYNC] StaleBattleGuardRecovered " +
                $"source={source} party={party.StringId} " +
                $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                $"battleId={battleId} mapEvent=none mapEventSide=0 " +
                $"suppressedSec={suppressedSeconds:F1} activeState={gameStateManager.ActiveState.GetType().Name}");
            return true;
        }

        /// <summary>
        /// Logs a preserved guard at most once per 10 s for each source, party and battle.
        /// </summary>
        private void LogStaleBattleGuardPreserved(
            string source,
            MobileParty party,
            bool tracked,
            bool frozen,
            uint battleId,
            string preserveReason,
            double suppressedSeconds,
            string activeStateName)
        {
            string key = $"{source}:{party.StringId}:{battleId}";
            var now = DateTime.UtcNow;
            if (_staleBattleGuardPreserveLogTimes.TryGetValue(key, out var lastLogUtc)
                && (now - lastLogUtc).TotalSeconds < StaleBattleGuardPreserveLogIntervalSeconds)
            {
                return;
            }

            _staleBattleGuardPreserveLogTimes[key] = now;
            DiagnosticLog2.Info(
                "[CLIENT AISYNC] StaleBattleGuardPreserved " +
                $"source={source} party={party.StringId} " +
                $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                $"battleId={battleId} mapEvent=none mapEventSide=0 " +
                $"suppressedSec={suppressedSeconds:F1} activeState={activeStateName} " +
                $"reason={preserveReason}");
        }

        /// <summary>
        /// Every suppression goes to the aggregated summary; the detailed line with positions and
        /// targets is written only with verbose logging on.
        /// </summary>
        private void LogSuppressedBattleMutation(
            string source,
            MobileParty party,
            bool tracked,
            bool frozen)
        {
            string battleId = BattleMembership.TryGetBattle(party.StringId, out uint trackedBattleId)
                ? trackedBattleId.ToString()
                : "none";
            string mapEvent = party.MapEvent?.EventType.ToString() ?? "none";
            string side = party.Party?.MapEventSide != null ? "1" : "0";
            _suppressedBattleMutationSummary.Record(
                party.StringId,
                source,
                $"battleId={battleId}",
                $"{party.StringId}:tracked={tracked}:frozen={frozen}:mapEvent={mapEvent}:side={side}");

            if (!CoopSession.EnableVerboseLogging)
            {
                return;
            }

            string targetPartyId = party.TargetParty?.StringId
                ?? party.ShortTermTargetParty?.StringId
                ?? "none";
            string targetSettlementId = party.TargetSettlement?.StringId
                ?? party.ShortTermTargetSettlement?.StringId
                ?? "none";
            DiagnosticLog2.Debug(
                "[CLIENT AISYNC] ApplySuppressed " +
                $"source={source} party={party.StringId} " +
                $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                $"battleId={battleId} mapEvent={mapEvent} mapEventSide={side} " +
                $"settlement={party.CurrentSettlement?.StringId ?? "none"} " +
                $"localPos=({party.Position.X:F2},{party.Position.Y:F2}) " +
                $"targetParty={targetPartyId} targetSettlement={targetSettlementId}");
        }

        /// <summary>
        /// Logs at most once per 30 s per event and reason. Example: stale rejections at 0, 5 and
        /// 31 s log at 0 and 31 s. Host suppression gets its own wording.
        /// </summary>
        private void LogBatchRejected(string eventName, uint sequence, uint lastSequence, string reason, int partyCount)
        {
            string key = $"{eventName}:{reason}";
            var now = DateTime.UtcNow;
            if (_batchRejectedLogTimes.TryGetValue(key, out var lastLogUtc)
                && (now - lastLogUtc).TotalSeconds < BatchRejectedLogIntervalSeconds)
            {
                return;
            }

            _batchRejectedLogTimes[key] = now;
            if (eventName == "HostSendSuppressed")
            {
                DiagnosticLog2.Info($"[HOST AISYNC] SendSuppressed seq={sequence} reason={reason} partyCount={partyCount}");
                return;
            }

            DiagnosticLog2.Info($"[CLIENT AISYNC] BatchRejected seq={sequence} lastSeq={lastSequence} reason={reason} partyCount={partyCount}");
        }

        /// <summary>
        /// One host health line per minute with per-band counts and the composition sequence.
        /// </summary>
        private void LogHostSendHealth(uint sequence, int partyCount, int bytes, int[] tierCounts)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastHostSendHealthLogTime).TotalSeconds < HostSendHealthLogIntervalSeconds)
            {
                return;
            }

            _lastHostSendHealthLogTime = now;
            string tiers = string.Join(",", Enumerable.Range(0, tierCounts.Length).Select(index => $"t{index}:{tierCounts[index]}"));
            DiagnosticLog2.Info(
                $"[HOST AISYNC] SendHealth seq={sequence} count={partyCount} bytes={bytes} tiers={tiers} " +
                $"compositionSeq={_compositionSequence} inSpNativeBattle={CoopSession.InSpNativeBattle}");
        }

        /// <summary>
        /// Reference point for distance bands: the first ghost party found, else the local main
        /// party, else the map origin.
        /// </summary>
        private static Vec2 GetLodReferencePosition()
        {
            if (Campaign.Current != null && CoopSession.GhostPartyIds.Count > 0)
            {
                var ghostParty = Campaign.Current.MobileParties
                    .FirstOrDefault(party => CoopSession.GhostPartyIds.Contains(party.StringId));
                if (ghostParty != null)
                {
                    return ghostParty.Position.ToVec2();
                }
            }

            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                return Vec2.Zero;
            }

            return mainParty.Position.ToVec2();
        }

        /// <summary>
        /// Passes every identity field of the entry to PartyResolver and returns its detailed
        /// result, including the reason for a failed match.
        /// </summary>
        private static PartyResolver.ResolutionResult DiagnoseMatch(AiPartyEntry entry)
        {
            return PartyResolver.ResolveDetailed(
                entry.WorldPartySyncId,
                entry.WorldPartyKind,
                entry.PartyId,
                entry.LeaderHeroId,
                entry.CaravanOwnerHeroId,
                entry.CaravanHomeSettlementId,
                entry.VillageStringId,
                entry.MilitiaHomeSettlementId);
        }

        /// <summary>
        /// Family label used for counts in the send and unmatched logs.
        /// </summary>
        private static string ClassifyFamily(AiPartyEntry entry)
        {
            return PartyResolver.PartyKindLabel(
                entry.WorldPartySyncId,
                entry.WorldPartyKind,
                entry.PartyId,
                entry.LeaderHeroId,
                entry.CaravanOwnerHeroId,
                entry.CaravanHomeSettlementId,
                entry.VillageStringId,
                entry.MilitiaHomeSettlementId);
        }

        /// <summary>
        /// An entry counts as a world party only with a non-zero sync id and a tracked kind.
        /// </summary>
        private static bool IsWorldPartyEntry(AiPartyEntry entry)
        {
            return entry.WorldPartySyncId != 0UL
                && WorldPartyRegistry.IsTrackedKind((WorldPartyKind)entry.WorldPartyKind);
        }

        /// <summary>
        /// Missing families count as 0.
        /// </summary>
        private static int GetFamilyCount(
            IReadOnlyDictionary<string, int> counts,
            string family)
        {
            return counts.TryGetValue(family, out var count) ? count : 0;
        }

        /// <summary>
        /// Adds one to the family's count, starting at 1.
        /// </summary>
        private static void IncrementFamilyCount(
            IDictionary<string, int> counts,
            string family)
        {
            counts[family] = counts.TryGetValue(family, out var count) ? count + 1 : 1;
        }

        /// <summary>
        /// Static and shared across instances, hence the lock; it maps each unmatched family to the
        /// last sequence bucket logged.
        /// </summary>
        private static readonly Dictionary<string, uint> _lastAiUnmatchedDetailBucketByKey =
            new Dictionary<string, uint>();
        /// <summary>
        /// Sequences are grouped in tens for throttling the unmatched detail log.
        /// </summary>
        private const uint AiUnmatchedDetailBucketSize = 10;

        private static void LogAiUnmatchedDetail(
            uint sequenceNumber,
            AiPartyEntry entry,
            PartyResolver.ResolutionResult match)
        {
            // Example: sequence 123 falls in bucket 12, so each family logs one detail line for
            // sequences 120–129.
            uint bucket = sequenceNumber / AiUnmatchedDetailBucketSize;
            string family = PartyResolver.JoinSyncKey(
                entry.WorldPartySyncId,
                entry.WorldPartyKind,
                entry.PartyId,
                entry.LeaderHeroId,
                entry.CaravanOwnerHeroId,
                entry.CaravanHomeSettlementId,
                entry.VillageStringId,
                entry.MilitiaHomeSettlementId);
            string key = $"ai-unmatched:{family}";
            lock (_lastAiUnmatchedDetailBucketByKey)
            {
                if (_lastAiUnmatchedDetailBucketByKey.TryGetValue(key, out uint lastBucket)
                    && lastBucket == bucket)
                {
                    return;
                }

                _lastAiUnmatchedDetailBucketByKey[key] = bucket;
            }

            DiagnosticLog2.Debug(
                $"[AI] AI_UNMATCHED_DETAIL seq={sequenceNumber} " +
                $"family={match.GetSyncKey()} " +
                $"partyId={entry.PartyId} worldPartySyncId={entry.WorldPartySyncId} " +
                $"worldPartyKind={(WorldPartyKind)entry.WorldPartyKind} " +
                $"leaderHeroId={ValueOrNone(entry.LeaderHeroId)} " +
                $"villageId={ValueOrNone(entry.VillageStringId)} " +
                $"caravanOwnerId={ValueOrNone(entry.CaravanOwnerHeroId)} " +
                $"caravanHomeId={ValueOrNone(entry.CaravanHomeSettlementId)} " +
                $"militiaSettlementId={ValueOrNone(entry.MilitiaHomeSettlementId)} " +
                $"currentSettlementId={ValueOrNone(entry.CurrentSettlementId)} " +
                $"pos=({entry.X:F2},{entry.Y:F2}) reason={match.GetBlockReason()} " +
                $"candidates={match.GetDetail()}");
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// Logs the disabled state once; later calls return at once.
        /// </summary>
        private void LogAiPositionPerfDisabled(string source)
        {
            if (_disableAiPositionPerfLogged)
            {
                return;
            }

            _disableAiPositionPerfLogged = true;
            DiagnosticLog2.Log(
                $"[PERF EXPERIMENT] AiPositionSyncDisabled source={source} " +
                "reason=--bt-perf-disable-ai-position-sync gameplay=ai-party-map-convergence-disabled");
        }

        // ---------------- Client interpolation tick ----------------

        private void ClientTick()
        {
            // Advances client interpolation each tick. Parties that can no longer be interpolated
            // are collected and removed after the loop; the rest get a lerped position, a bearing
            // and visual frame updates.
            if (Campaign.Current == null)
            {
                return;
            }

            // With sync disabled, pending interpolation is discarded so no party keeps drifting
            // toward an old target.
            if (CoopSession.DisableAiPositionSyncForPerf)
            {
                LogAiPositionPerfDisabled("client-interp");
                if (_interpByParty.Count > 0)
                {
                    _interpByParty.Clear();
                }

                return;
            }

            if (_tiers == null)
            {
                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            var mapScene = Campaign.Current.MapSceneWrapper;
            if (mapScene == null)
            {
                return;
            }

            var mainParty = MobileParty.MainParty;
            var mainPos = mainParty?.Position.ToVec2() ?? Vec2.Zero;
            var now = DateTime.UtcNow;

            // Nothing to advance when no party has interpolation state.
            if (_interpByParty.Count == 0)
            {
                return;
            }

            long perfStart = PerfProbe.StartTimestamp();
            int perfEntries = _interpByParty.Count;
            int perfLookupMiss = 0;
            int perfNotOnMap = 0;
            int perfRewriteIgnored = 0;
            int perfTierSkip = 0;
            int perfNavSkip = 0;
            int perfApplied = 0;
            int perfVisualWrites = 0;
            // Removals are deferred because changing the dictionary while it is being enumerated
            // would throw.
            List<string> perfRemoveIds = new List<string>();
            // Allocated only when a rewrite-owned party appears.
            HashSet<string> rewriteIgnoredIds = null;

            foreach (var kvp in _interpByParty)
            {
                var partyId = kvp.Key;
                var state = kvp.Value;

                var party = ResolveInterpolationParty(partyId, state);
                if (party == null)
                {
                    perfLookupMiss++;
                    perfRemoveIds.Add(partyId);
                    continue;
                }

                // The player's own and ghost parties are never interpolated.
                if (party == MobileParty.MainParty
                    || CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    perfNotOnMap++;
                    perfRemoveIds.Add(partyId);
                    continue;
                }

                // Rewrite-owned parties are removed through the release path after the loop, which
                // also logs the handover.
                if (PartyMapSyncRuntime.Instance?.ShouldIgnoreLegacyAiPositionForActivePartyMapRewriteOwner(party) == true)
                {
                    perfNotOnMap++;
                    perfRewriteIgnored++;
                    perfRemoveIds.Add(partyId);
                    if (rewriteIgnoredIds == null)
                    {
                        rewriteIgnoredIds = new HashSet<string>();
                    }

                    rewriteIgnoredIds.Add(partyId);
                    continue;
                }

                // A party that entered a settlement or a map event stops interpolating.
                if (party.CurrentSettlement != null || party.MapEvent != null)
                {
                    perfNotOnMap++;
                    perfRemoveIds.Add(partyId);
                    continue;
                }

                // State without both samples is kept but not advanced.
                if (!state.PreviousSample.HasValue || !state.LatestSample.HasValue)
                {
                    continue;
                }

                // The band uses the party's current local position; parties that drift beyond band
                // 1 are dropped.
                int tier = GetTierForPosition(mainParty, mainPos, party.Position.X, party.Position.Y);
                if (tier > 1)
                {
                    perfTierSkip++;
                    perfRemoveIds.Add(partyId);
                    continue;
                }

                // Under the perf limiter, updates wait until the time set by
                // ScheduleNextInterpolationVisualUpdate.
                if (CoopSession.EnableAiInterpolationHzLimiterForPerf
                    && now < state.NextVisualUpdateTime)
                {
                    continue;
                }

                var anchor = state.PreviousSample.Value;
                var target = state.LatestSample.Value;
                // Progress counts from the latest sample's timestamp and is capped at 1.1, so the
                // party may overshoot by 10%. Example: a 0.5 s segment from (0,0) to (1,0) gives
                // x=0.5 at 0.25 s and x=1.1 from 0.55 s on. Segments shorter than 1 ms jump to the
                // target.
                double dur = (target.Timestamp - anchor.Timestamp).TotalSeconds;
                double elapsed = (now - target.Timestamp).TotalSeconds;
                float frac = dur < 0.001
                    ? 1f
                    : (float)Math.Min(Math.Max(elapsed / dur, 0.0), 1.1);

                float x = anchor.X + (target.X - anchor.X) * frac;
                float y = anchor.Y + (target.Y - anchor.Y) * frac;

                var authPos = new CampaignVec2(new Vec2(x, y), true);
                var visualDir = authPos.ToVec2();
                // Under the perf flag, moves of 0.02 units or less skip the write and only
                // reschedule.
                if (CoopSession.EnableAiInterpolationSkipTinyMoveForPerf
                    && state.LastVisualPosition.HasValue)
                {
                    Vec2 delta = visualDir - state.LastVisualPosition.Value;
                    if (delta.LengthSquared <= ClientInterpTinyMoveDistanceSquared)
                    {
                        ScheduleNextInterpolationVisualUpdate(state, tier, now);
                        continue;
                    }
                }

                // Verify on-land before applying.
                if (mapScene.GetFaceIndex(ref authPos).FaceIndex < 0)
                {
                    perfNavSkip++;
                    continue;
                }

                // Writes the interpolated position to the game party.
                party.Position = authPos;
                perfApplied++;

                bool clientVisualApplied = false;
                bool movementDirectionApplied = false;
                // Up to three visual frame pushes can happen: after the position, after the
                // bearing, and as a fallback. Single-write mode allows at most one.
                if (!CoopSession.EnableAiInterpolationSingleVisualWriteForPerf)
                {
                    clientVisualApplied = TryApplyClientMapVisualPosition(party);
                    if (clientVisualApplied)
                    {
                        perfVisualWrites++;
                    }
                }

                // A usable direction updates the stored bearing, the party's next target point and
                // its Bearing, then pushes the frame again so the facing shows.
                if (TryComputeDesiredDir(party, state, visualDir, out Vec2 desiredDir))
                {
                    _clientBearingByParty[party.StringId] = desiredDir;
                    ApplyPartyBearing(party, desiredDir, visualDir);

                    movementDirectionApplied = TryApplyClientMapVisualPosition(party);
                    if (movementDirectionApplied)
                    {
                        perfVisualWrites++;
                    }
                }
                else if (CoopSession.EnableAiInterpolationSingleVisualWriteForPerf
                    && TryApplyClientMapVisualPosition(party))
                {
                    perfVisualWrites++;
                }

                // The fallback push runs only when neither earlier push succeeded.
                if (!CoopSession.EnableAiInterpolationSingleVisualWriteForPerf
                    && !clientVisualApplied
                    && !movementDirectionApplied
                    && TryApplyClientMapVisualPosition(party))
                {
                    perfVisualWrites++;
                }

                state.LastVisualPosition = visualDir;
                ScheduleNextInterpolationVisualUpdate(state, tier, now);
            }

            // Released rewrite parties use ReleaseLegacyInterpolationToPartyMapRewrite for its log
            // line; all others are simply cleared.
            foreach (var partyId in perfRemoveIds)
            {
                if (rewriteIgnoredIds?.Contains(partyId) == true)
                {
                    if (ReleaseLegacyInterpolationToPartyMapRewrite(partyId))
                    {
                        DiagnosticLog2.Trace(
                            "[CLIENT PARTYREWRITE] LegacyInterpolationReleased " +
                            $"party={partyId} source=client-tick reason=active-party-map-rewrite-owner");
                    }

                    continue;
                }

                ClearInterpState(partyId);
            }

            if (PerfProbe.IsEnabled())
            {
                PerfProbe.interpolationStats.Record(
                    perfStart,
                    perfEntries,
                    $"applied={perfApplied}",
                    $"removed={perfRemoveIds.Count}|lookupMiss={perfLookupMiss}",
                    $"entries={perfEntries} applied={perfApplied} lookupMiss={perfLookupMiss} " +
                    $"removed={perfNotOnMap} rewriteRemoved={perfRewriteIgnored} tierRemoved={perfTierSkip} navSkip={perfNavSkip} " +
                    $"visualWrites={perfVisualWrites}");
            }
        }

        /// <summary>
        /// Returns band 0 when bands are not built, the farthest band when there is no main party,
        /// and otherwise the band of the squared distance to the main party.
        /// </summary>
        private int GetTierForPosition(
            MobileParty mainParty,
            Vec2 mainPos,
            float x,
            float y)
        {
            if (_tiers == null) return 0;
            if (mainParty == null) return _tiers.Length - 1;

            float distSq = (new Vec2(x, y) - mainPos).LengthSquared;
            return BandTable.FindBandIndex(distSq, _tiers);
        }

        /// <summary>
        /// With the cache flag on, a still-valid cached party is returned; otherwise all parties
        /// are scanned by id, and the result is cached only if it passes the same validity check.
        /// </summary>
        private MobileParty ResolveInterpolationParty(string partyId, InterpolationState state)
        {
            if (CoopSession.UseAiInterpolationPartyCache
                && IsValidCachedInterpolationParty(state.CachedParty, partyId))
            {
                return state.CachedParty;
            }

            if (CoopSession.UseAiInterpolationPartyCache)
            {
                state.CachedParty = null;
            }

            MobileParty party = Campaign.Current?.MobileParties
                .FirstOrDefault(p => p.StringId == partyId);

            if (CoopSession.UseAiInterpolationPartyCache
                && IsValidCachedInterpolationParty(party, partyId))
            {
                state.CachedParty = party;
            }

            return party;
        }

        /// <summary>
        /// The cached party counts as valid only while it is active, keeps its id, and is neither
        /// the player, a ghost, in a settlement nor in a map event.
        /// </summary>
        private static bool IsValidCachedInterpolationParty(MobileParty party, string partyId)
        {
            return party != null
                && party.StringId == partyId
                && party.IsActive
                && party.Party?.IsActive == true
                && party != MobileParty.MainParty
                && !CoopSession.GhostPartyIds.Contains(party.StringId)
                && party.CurrentSettlement == null
                && party.MapEvent == null
                && party.Party.MapEventSide == null;
        }

        /// <summary>
        /// Clears the per-party maps, the interpolation state, the applied sequences, the broadcast
        /// timers and the bands, so the next data is treated as a fresh start. The host send
        /// counters and the composition sweep list are not touched here.
        /// </summary>
        internal void ClearRuntimeStateForResync(string reason)
        {
            _lastBroadcastByParty.Clear();
            _hasBeenIntroduced.Clear();
            _lastSentSnapshot.Clear();
            _hostPartyKeys.Clear();
            _lastPartyIdRefreshByParty.Clear();
            _partyIdByHostKey.Clear();
            _hostKeyToClientParty.Clear();
            _lastSeenByParty.Clear();
            _hostIdToClientParty.Clear();
            _interpByParty.Clear();
            _clientBearingByParty.Clear();
            _firstCompositionReceived = false;
            _lastAppliedSequence = 0;
            _lastAppliedCompositionSequence = 0;
            _lastBroadcast = DateTime.MinValue;
            _lastCompositionBroadcast = DateTime.MinValue;
            _tiers = null;
            DiagnosticLog2.Log($"[AISYNC] Cleared runtime state reason={reason}");
        }

        /// <summary>
        /// Without the limiter, no wait is stored. With it, band 0 waits 1/30 s and other bands
        /// 1/15 s; the Max guard keeps the divisor at 1 or more.
        /// </summary>
        private static void ScheduleNextInterpolationVisualUpdate(
            InterpolationState state,
            int tier,
            DateTime now)
        {
            if (!CoopSession.EnableAiInterpolationHzLimiterForPerf)
            {
                state.NextVisualUpdateTime = DateTime.MinValue;
                return;
            }

            double visualHz = tier <= 0 ? ClientInterpTier0VisualHz : ClientInterpTier1VisualHz;
            state.NextVisualUpdateTime = now.AddSeconds(1.0 / Math.Max(1.0, visualHz));
        }

        /// <summary>
        /// Returns a party's interpolation state, creating and storing an empty one on first use.
        /// </summary>
        private InterpolationState GetOrCreateInterpState(string partyId)
        {
            if (!_interpByParty.TryGetValue(partyId, out var state))
            {
                state = new InterpolationState();
                _interpByParty[partyId] = state;
            }

            return state;
        }

        /// <summary>
        /// Seeds interpolation toward a host position in one of four modes. It snaps when
        /// stoppedPresentation is set or the squared gap exceeds 64, records arrival when the gap
        /// is at most 0.01 units, and otherwise starts a lerp from the current visual position.
        /// </summary>
        private void ApplyPositionCorrectionLerpState(
            MobileParty party,
            CampaignVec2 authoritativePosition,
            Vec2? authoritativeMoveTarget,
            bool stoppedPresentation,
            double sampleIntervalSeconds,
            out string interpolationMode)
        {
            Vec2 visualPosition = party.Position.ToVec2();
            Vec2 authoritativeVec = authoritativePosition.ToVec2();
            Vec2 visualDelta = authoritativeVec - visualPosition;

            // 8 × 8 = 64 squared map units.
            const float hardSnapDistanceSquared =
                LegacyPositionHardSnapDistance * LegacyPositionHardSnapDistance;

            var state = GetOrCreateInterpState(party.StringId);
            if (CoopSession.UseAiInterpolationPartyCache)
            {
                state.CachedParty = party;
            }
            state.AuthoritativeMoveTarget = authoritativeMoveTarget;
            // The limiter wait is cleared so the next ClientTick renders this correction at once.
            state.NextVisualUpdateTime = DateTime.MinValue;

            if (stoppedPresentation)
            {
                party.Position = authoritativePosition;
                var arrived = new PositionSample(authoritativeVec.x, authoritativeVec.y);
                state.PreviousSample = arrived;
                state.LatestSample = arrived;
                state.LastPosition = authoritativeVec;
                state.LastVisualPosition = authoritativeVec;
                state.CorrectionDirection = null;
                state.MoveDirection = null;
                interpolationMode = "snap-stopped";
                return;
            }

            // Example: a gap of (6,6) is 72 > 64 and snaps, while (5,5) is 50 and lerps.
            if (visualDelta.LengthSquared > hardSnapDistanceSquared)
            {
                party.Position = authoritativePosition;
                var snapped = new PositionSample(authoritativeVec.x, authoritativeVec.y);
                state.PreviousSample = snapped;
                state.LatestSample = snapped;
                state.LastPosition = authoritativeVec;
                state.LastVisualPosition = authoritativeVec;
                state.CorrectionDirection = null;
                state.MoveDirection = null;
                interpolationMode = "snap-hard";
                return;
            }

            // Within 0.01 units the party is treated as arrived: both samples become the target
            // and the position is left as it is.
            if (visualDelta.LengthSquared <= 0.0001f)
            {
                var arrived = new PositionSample(authoritativeVec.x, authoritativeVec.y);
                state.PreviousSample = arrived;
                state.LatestSample = arrived;
                state.LastPosition = authoritativeVec;
                state.LastVisualPosition = authoritativeVec;
                state.MoveDirection = null;
                interpolationMode = "lerp-arrived";
                return;
            }

            // A missing or tiny interval falls back to the minimum, then the value is clamped to
            // 0.35–1.25 s.
            double lerpSeconds = sampleIntervalSeconds > 0.001
                ? sampleIntervalSeconds
                : LegacyPositionMinLerpSeconds;
            lerpSeconds = Math.Min(
                LegacyPositionMaxLerpSeconds,
                Math.Max(LegacyPositionMinLerpSeconds, lerpSeconds));

            // Do not move the current visual yet. The lerp runs from the current
            // visual position over one sample interval towards the authoritative position.
            var now = DateTime.UtcNow;
            // The start sample is backdated by the lerp duration and the target is stamped now.
            // ClientTick therefore starts at the current visual position (progress 0) and reaches
            // the target after one lerp duration.
            state.PreviousSample = new PositionSample(
                visualPosition.x,
                visualPosition.y,
                now - TimeSpan.FromSeconds(lerpSeconds));
            state.LatestSample = new PositionSample(
                authoritativeVec.x,
                authoritativeVec.y,
                now);
            state.LastPosition = visualPosition;
            // The correction direction becomes the preferred facing in TryComputeDesiredDir.
            state.MoveDirection = visualDelta.Normalized();
            interpolationMode = "lerp-catchup";
        }

        /// <summary>
        /// Lets the party-map rewrite path take over a party by dropping its legacy interpolation;
        /// returns whether there was any.
        /// </summary>
        internal bool ReleaseLegacyInterpolationToPartyMapRewrite(string partyId)
        {
            return ClearInterpState(partyId);
        }

        /// <summary>
        /// Removes the interpolation state and the stored bearing together; returns true only if
        /// interpolation state existed.
        /// </summary>
        private bool ClearInterpState(string partyId)
        {
            bool removed = _interpByParty.Remove(partyId);
            _clientBearingByParty.Remove(partyId);
            return removed;
        }

        /// <summary>
        /// Client-only: copies the party visual's current position into its strategic entity's
        /// frame so the map model moves this tick. Returns false when there is no visual or on an
        /// exception.
        /// </summary>
        private static bool TryApplyClientMapVisualPosition(MobileParty party)
        {
            if (!CoopSession.IsClient || party?.Party == null)
            {
                return false;
            }

            try
            {
                if (MobilePartyVisualManager.Current?.GetVisualOfEntity(party.Party) is not MobilePartyVisual visual)
                {
                    return false;
                }

                GameEntity strategicEntity = visual.StrategicEntity;
                if (visual == null || strategicEntity == null)
                {
                    return false;
                }

                MatrixFrame frame = strategicEntity.GetFrame();
                frame.origin = visual.GetVisualPosition();
                strategicEntity.SetFrame(ref frame);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[CLIENT PARTYREWRITE] VisualFrameApply failed party={party.StringId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gives other code the last facing computed by ClientTick; false when the party has none.
        /// </summary>
        internal bool TryGetClientBearing(string partyId, out Vec2 dir)
        {
            return _clientBearingByParty.TryGetValue(partyId, out dir);
        }

        // ---------------- Behavior apply ----------------

        private void ApplyBehaviorState(MobileParty party, AiPartyEntry entry)
        {
            // Writes host behavior into the local AI. Behaviors that need a target the client
            // cannot resolve fall back to point movement, and the values are written through
            // reflection.
            if (party.Ai == null) return;

            var defaultBehavior = (AiBehavior)entry.DefaultBehavior;
            var shortTerm = (AiBehavior)entry.ShortTermBehavior;

            // Short-term targets are resolved only for full-detail entries; otherwise they stay
            // null.
            var targetParty = ResolveTargetParty(entry.TargetPartyId, entry.TargetPartyIsPlayer);
            var shortTermParty = entry.FullDetail
                ? ResolveTargetParty(entry.ShortTermTargetPartyId, entry.ShortTermTargetPartyIsPlayer)
                : null;
            var targetSettlement = ResolveTargetSettlement(entry.TargetSettlementId);
            var shortTermSettlement = entry.FullDetail
                ? ResolveTargetSettlement(entry.ShortTermTargetSettlementId)
                : null;

            // Example: EngageParty with a target party that is not found locally becomes
            // GoToPoint; behaviors not listed pass unchanged.
            bool defaultValid = defaultBehavior switch
            {
                AiBehavior.GoAroundParty or AiBehavior.EngageParty or AiBehavior.EscortParty => targetParty != null,
                AiBehavior.DefendSettlement or AiBehavior.RaidSettlement or AiBehavior.BesiegeSettlement
                    or AiBehavior.GoToSettlement or AiBehavior.PatrolAroundPoint => targetSettlement != null,
                _ => true
            };
            if (!defaultValid) defaultBehavior = AiBehavior.GoToPoint;

            bool shortValid = shortTerm switch
            {
                AiBehavior.EngageParty or AiBehavior.GoAroundParty or AiBehavior.EscortParty => shortTermParty != null,
                AiBehavior.GoToSettlement or AiBehavior.DefendSettlement or AiBehavior.RaidSettlement
                    or AiBehavior.BesiegeSettlement => shortTermSettlement != null,
                _ => true
            };
            if (!shortValid) shortTerm = AiBehavior.GoToPoint;
            // FleeToParty without a resolvable party becomes FleeToPoint.
            if (shortTerm == AiBehavior.FleeToParty && shortTermParty == null) shortTerm = AiBehavior.FleeToPoint;

            // Write fields directly.
            try
            {
                // Field writes bypass the game's setters; any exception is swallowed and the
                // remaining writes in the block are skipped.
                DefaultBehaviorField?.SetValue(party, defaultBehavior);
                TargetPartyField?.SetValue(party, targetParty);
                TargetSettlementField?.SetValue(party, targetSettlement);
                if (entry.FullDetail) ShortTermBehaviorSetter?.Invoke(party, new object[] { shortTerm });
            }
            catch { /* swallow — best effort */ }

            // The interactable prefers the short-term party over the short-term settlement, and is
            // null when neither resolved.
            if (entry.FullDetail)
            {
                IInteractablePoint interactable = null;
                if (shortTermParty != null) interactable = shortTermParty.Party;
                else if (shortTermSettlement != null) interactable = shortTermSettlement.Party;
                party.Ai.AiBehaviorInteractable = interactable;
            }
        }

        /// <summary>
        /// For the player flag, returns the first ghost party if any, else the local main party.
        /// Otherwise it tries the cached host-id mapping while that party is active, then scans all
        /// parties by id.
        /// </summary>
        private static MobileParty ResolveTargetParty(string partyId, bool isPlayer)
        {
            if (isPlayer)
            {
                if (Campaign.Current != null && CoopSession.GhostPartyIds.Count > 0)
                {
                    var ghostParty = Campaign.Current.MobileParties
                        .FirstOrDefault(party => CoopSession.GhostPartyIds.Contains(party.StringId));
                    if (ghostParty != null)
                    {
                        return ghostParty;
                    }
                }

                return MobileParty.MainParty;
            }
            if (string.IsNullOrEmpty(partyId) || Campaign.Current == null) return null;
            if (Instance?._hostIdToClientParty.TryGetValue(partyId, out var cached) == true
                && cached != null
                && cached.IsActive
                && cached.Party?.IsActive == true)
            {
                return cached;
            }
            return Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == partyId);
        }

        /// <summary>
        /// Empty ids give null without a lookup.
        /// </summary>
        private static Settlement ResolveTargetSettlement(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId)) return null;
            return Settlement.Find(settlementId);
        }

        // ---------------- Bearing + visual push ----------------

        private static bool TryComputeDesiredDir(MobileParty party, InterpolationState state, Vec2 currentPos, out Vec2 dir)
        {
            // Direction priority: the stored correction direction, then the motion since
            // LastPosition, then toward the party's move target. Each counts only if its squared
            // length exceeds 0.0001, that is a length above 0.01.
            dir = Vec2.Zero;

            if (state.MoveDirection.HasValue)
            {
                dir = state.MoveDirection.Value;
            }
            else if (state.LastPosition.HasValue)
            {
                dir = currentPos - state.LastPosition.Value;
            }

            // Fall back to host's authoritative MoveTargetPoint when we can't yet measure motion.
            if (dir.LengthSquared <= 0.0001f)
            {
                dir = party.MoveTargetPoint.ToVec2() - party.Position.ToVec2();
            }

            if (dir.LengthSquared <= 0.0001f)
            {
                return false;
            }

            // LastPosition advances only when a direction is returned, so the next motion is
            // measured from here.
            state.LastPosition = currentPos;
            dir = dir.Normalized();
            return true;
        }

        private static void ApplyPartyBearing(MobileParty party, Vec2 dir, Vec2 currentPos)
        {
            // Because the direction is normalized, the next target point lies one map unit ahead
            // of the current position.
            var forwardPoint = currentPos + dir;
            party.NextTargetPosition = new CampaignVec2(forwardPoint, party.Position.IsOnLand);

            try
            {
                // Bearing has no public setter in use here, so it is set through reflection; a
                // failure is logged at debug level.
                BearingSetter?.Invoke(party, new object[] { dir });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[CLIENT AISYNC] Bearing apply failed party={party.StringId}: {ex.Message}");
            }
        }
    }
}
