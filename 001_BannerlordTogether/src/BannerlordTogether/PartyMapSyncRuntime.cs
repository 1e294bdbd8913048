/*
 * Keeps AI parties on the campaign map in step between a host and its clients. On the host, each
 * tick selects parties that fall in one of four movement domains, throttles them by distance band
 * and by what changed, and broadcasts a reliable batch of correction entries that carry a compact
 * party key, an activity epoch and a correction sequence; parties that leave every domain get a
 * release entry. On a client, ApplyPartyMapSyncBatch resolves each entry to a local party, filters
 * it through domain, battle-guard and settlement checks, and stores the authoritative position and
 * move target in per-party dictionaries. ClientTick then eases each party toward that position and
 * steers its bearing and move target every frame, while the same dictionaries feed the diagnostics
 * getters and an optional heading probe log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using HarmonyLib;
using SandBox.View.Map;
using SandBox.View.Map.Managers;
using SandBox.View.Map.Visuals;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether
{
    /// <summary>
    /// Campaign behaviour registered on both host and client. The last instance to register events
    /// becomes the static Instance that the static helpers and diagnostics read. All state lives in
    /// dictionaries keyed by party StringId or by a 16-bit host key, and SyncData is empty, so
    /// nothing here is written to the save.
    /// </summary>
    public class PartyMapSyncRuntime : CampaignBehaviorBase
    {
        /// <summary>
        /// Minimum seconds between two rejection log lines that share the same event name and
        /// reason.
        /// </summary>
        private const double BatchRejectedLogIntervalSeconds = 30.0;
        /// <summary>
        /// Minimum seconds between two "preserved" log lines for the same source, party and battle
        /// id.
        /// </summary>
        private const double StaleBattleGuardPreserveLogIntervalSeconds = 10.0;
        /// <summary>
        /// A client party must have had battle-tracked mutations suppressed for at least this many
        /// seconds before TryRecoverStaleBattleGuardForHostAiSync may drop its battle membership.
        /// </summary>
        private const double StaleBattleGuardRecoveryDelaySeconds = 2.0;
        /// <summary>
        /// The host builds at most one correction batch per this many seconds, however often the
        /// campaign tick fires.
        /// </summary>
        private const double PartyMapRewriteOuterIntervalSec = 0.2;
        /// <summary>
        /// Floor for each party's band interval: a band weight below this is raised to it, so one
        /// party gets at most two correction entries per second.
        /// </summary>
        private const double PartyMapRewriteMinBroadcastIntervalSec = 0.5;
        /// <summary>
        /// Client steering beacons are placed between the minimum and maximum distance ahead of the
        /// party; at or inside the minimum the beacon becomes the authoritative target itself.
        /// </summary>
        private const float PartyMapRewriteBeaconMinDistance = 0.35f;
        private const float PartyMapRewriteBeaconMaxDistance = 1.35f;
        /// <summary>
        /// Weight of the newest direction when blending the rendered bearing; the previous smoothed
        /// bearing keeps 0.72, so the two weights sum to one.
        /// </summary>
        private const float PartyMapRewritePresentationSmoothing = 0.28f;
        /// <summary>
        /// A client party that is not being interpolated and strays farther than this from its last
        /// authoritative position is pulled back onto it during maintenance.
        /// </summary>
        private const float PartyMapRewriteClientDriftClampDistance = 0.85f;
        /// <summary>
        /// A correction whose position is farther than this from the local party is applied as an
        /// instant jump rather than a lerp.
        /// </summary>
        private const float PartyMapRewriteHardSnapDistance = 8.0f;
        private const float PartyMapRewriteStoppedVisualTolerance = 0.15f;
        /// <summary>
        /// Bounds in seconds for a catch-up lerp; the measured interval between two corrections is
        /// clamped into this range before it becomes the lerp duration.
        /// </summary>
        private const double PartyMapRewriteMinLerpSeconds = 0.35;
        private const double PartyMapRewriteMaxLerpSeconds = 1.25;
        /// <summary>
        /// The heading probe only samples a looter party whose move target is at least this far
        /// from its current position.
        /// </summary>
        private const float PartyHeadingProbeMinMoveTargetDistance = 0.25f;
        /// <summary>
        /// Host batch counter; it is incremented before use, so the first batch sent carries 1 and
        /// every later batch the next number.
        /// </summary>
        private uint _partyMapRewriteSequence;
        /// <summary>
        /// Client copy of the sequence of the newest batch that passed the stale check; the next
        /// batch is compared against it.
        /// </summary>
        private uint _lastAppliedPartyMapRewriteSequence;
        /// <summary>
        /// Receives one Record call per suppressed battle-tracked mutation from
        /// LogSuppressedBattleMutation, keyed by party and source.
        /// </summary>
        private readonly EventSummary _suppressedBattleMutationSummary = new EventSummary(
            "[CLIENT AISYNC] ApplySuppressedSummary",
            TimeSpan.FromSeconds(30),
            5,
            5,
            2048);
        /// <summary>
        /// Last write time per "event:reason" key, used to throttle LogBatchRejected.
        /// </summary>
        private readonly Dictionary<string, DateTime> _batchRejectedLogTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Last write time per "source:party:battle" key, used to throttle
        /// LogStaleBattleGuardPreserved.
        /// </summary>
        private readonly Dictionary<string, DateTime> _staleBattleGuardPreserveLogTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Client: UTC time at which suppression of battle-tracked mutations began for each party.
        /// It is removed when the party is no longer tracked or frozen, or when its guard is
        /// recovered, and it is what the two-second recovery delay is measured from.
        /// </summary>
        private readonly Dictionary<string, DateTime> _battleMutationSuppressedSinceUtc = new Dictionary<string, DateTime>();
        /// <summary>
        /// Time of the last host batch pass, compared against PartyMapRewriteOuterIntervalSec;
        /// MinValue lets the first pass run at once.
        /// </summary>
        private DateTime _lastPartyMapRewriteBroadcast = DateTime.MinValue;
        /// <summary>
        /// MaxValue marks "not started"; OnTick replaces it with the time of the first tick that
        /// has an active session, and HostTick measures the startup delay from it.
        /// </summary>
        private DateTime _startupTime = DateTime.MaxValue;
        private readonly Dictionary<string, PartyMapSyncRuntime.PartySnapshot> _lastSentSnapshot =
            new Dictionary<string, PartyMapSyncRuntime.PartySnapshot>();
        /// <summary>
        /// Host: the values last broadcast for each party, compared on the next pass to detect
        /// position, move target, settlement and behavior changes.
        /// </summary>
        private readonly Dictionary<string, PartyMapSyncRuntime.PartySnapshot> _lastPartyMapRewriteSnapshot =
            new Dictionary<string, PartyMapSyncRuntime.PartySnapshot>();
        /// <summary>
        /// Host: when each party last had an entry sent and which distance band it was in at that
        /// moment.
        /// </summary>
        private readonly Dictionary<string, (DateTime lastUtc, int tier)> _lastPartyMapRewriteBroadcastByParty =
            new Dictionary<string, (DateTime lastUtc, int tier)>();
        /// <summary>
        /// Host: parties that have been sent at least one entry. HashSet.Add returning true marks
        /// the introduction entry, and members that later leave every domain are sent a release
        /// entry.
        /// </summary>
        private readonly HashSet<string> _partyMapRewriteIntroduced = new HashSet<string>();
        /// <summary>
        /// Host: when the full StringId was last attached to each party's entry, for the 15-second
        /// refresh.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastPartyMapRewritePartyIdRefreshByParty =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Activity epoch per party: the host advances it in
        /// GetOrAdvancePartyMapRewriteActivityEpoch, a client copies the value of the last applied
        /// entry. On a client, a key here is one of the four markers that mean the rewrite owns the
        /// party.
        /// </summary>
        private readonly Dictionary<string, uint> _partyMapRewriteActivityEpochByParty =
            new Dictionary<string, uint>();
        /// <summary>
        /// Correction counter per party: the host increments it for every entry sent, a client
        /// stores the value it last applied. Also an ownership marker on the client.
        /// </summary>
        private readonly Dictionary<string, uint> _partyMapRewriteCorrectionSequenceByParty =
            new Dictionary<string, uint>();
        /// <summary>
        /// Last apply decision per party, written through RecordPartyMapRewriteApplyDecision and
        /// read by the diagnostics getters; the reason map below is written alongside it.
        /// </summary>
        private readonly Dictionary<string, string> _partyMapRewriteLastCanApplyDecisionByParty =
            new Dictionary<string, string>();
        private readonly Dictionary<string, string> _partyMapRewriteLastCanApplyReasonByParty =
            new Dictionary<string, string>();
        /// <summary>
        /// Time of the last sent (host) or applied (client) correction per party; gives the
        /// correction age for telemetry and the sample interval of the next correction.
        /// </summary>
        private readonly Dictionary<string, DateTime> _partyMapRewriteCorrectionUtcByParty =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Distance band index at the last correction; read only by telemetry and the heading
        /// probe.
        /// </summary>
        private readonly Dictionary<string, int> _partyMapRewriteLastTierByParty =
            new Dictionary<string, int>();
        /// <summary>
        /// Seconds between a party's two latest corrections, 0 for its first.
        /// </summary>
        private readonly Dictionary<string, double> _partyMapRewriteLastSampleIntervalByParty =
            new Dictionary<string, double>();
        /// <summary>
        /// Number of corrections in which the party's move target moved; on the host a move of at
        /// least 0.05 on either axis counts, on a client a distance above 0.05.
        /// </summary>
        private readonly Dictionary<string, int> _partyMapRewriteTargetChangeCountByParty =
            new Dictionary<string, int>();
        /// <summary>
        /// Whether the latest correction changed the move target, for telemetry.
        /// </summary>
        private readonly Dictionary<string, bool> _partyMapRewriteLastTargetChangedByParty =
            new Dictionary<string, bool>();
        /// <summary>
        /// Label of the last presentation path taken for each party, such as "lerp-catchup",
        /// "snap-maintenance" or "deferred:off-navmesh"; read only by diagnostics.
        /// </summary>
        private readonly Dictionary<string, string> _partyMapRewriteInterpolationModeByParty =
            new Dictionary<string, string>();
        /// <summary>
        /// Authoritative move target per party; for stopped activity it is the party's own
        /// position. On a client, a key here puts the party on the list that
        /// MaintainPartyMapRewriteClientPresentation walks every tick, and it is also an ownership
        /// marker.
        /// </summary>
        private readonly Dictionary<string, Vec2> _partyMapRewriteAuthoritativeMoveTargetByParty =
            new Dictionary<string, Vec2>();
        /// <summary>
        /// Client: the navmesh-checked position from the last applied correction. Drift clamping
        /// pulls back toward it, and ClientTick keeps interpolating a far party only while it has
        /// an entry here.
        /// </summary>
        private readonly Dictionary<string, Vec2> _partyMapRewriteAuthoritativePositionByParty =
            new Dictionary<string, Vec2>();
        /// <summary>
        /// Client cache from StringId to local party; every read revalidates the cached party
        /// before use.
        /// </summary>
        private readonly Dictionary<string, MobileParty> _partyMapRewriteClientPartyById =
            new Dictionary<string, MobileParty>(StringComparer.Ordinal);
        /// <summary>
        /// Client: parties the host has released, with the release reason. While a key is here,
        /// legacy AI position updates are not ignored and diagnostics report the legacy owner; a
        /// later successful correction removes it.
        /// </summary>
        private readonly Dictionary<string, string> _partyMapRewriteReleasedToLegacyByParty =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Parties whose battle guard was cleared by the map-sync paths;
        /// RecoverPartyMapRewriteVisibility consumes one entry per party to make it visible again.
        /// </summary>
        private readonly HashSet<string> _partyMapRewriteStaleGuardRecoveredParties =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Previous heading probe reading per party, from which per-tick time, step and angle
        /// deltas are computed.
        /// </summary>
        private readonly Dictionary<string, HeadingProbeSample> _headingProbeLastByParty =
            new Dictionary<string, HeadingProbeSample>();
        /// <summary>
        /// Probe file paths already prepared in this session, so each file is deleted at most once
        /// and appended to afterwards.
        /// </summary>
        private readonly HashSet<string> _preparedHeadingProbeStreams =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// StringId of the party the heading probe is following; empty until one is chosen and
        /// after that party is released.
        /// </summary>
        private string _headingProbeFocusPartyId = "";
        /// <summary>
        /// Host: the 16-bit key given to each party id. Entries are never removed, so a party
        /// released and reintroduced keeps its key.
        /// </summary>
        private readonly Dictionary<string, ushort> _hostPartyKeys = new Dictionary<string, ushort>();
        private readonly Dictionary<string, DateTime> _lastPartyIdRefreshByParty = new Dictionary<string, DateTime>();
        /// <summary>
        /// Next key to hand out; it starts at 1 because key 0 means "no key" on the client.
        /// </summary>
        private ushort _nextHostPartyKey = 1;

        /// <summary>
        /// Client: host key to host party id, learned from entries that carry both, so later
        /// entries carrying only the key can be named.
        /// </summary>
        private readonly Dictionary<ushort, string> _partyIdByHostKey = new Dictionary<ushort, string>();
        /// <summary>
        /// Client: host key to resolved local party; the first lookup tried in
        /// ResolvePartyMapRewriteParty.
        /// </summary>
        private readonly Dictionary<ushort, MobileParty> _hostKeyToClientParty = new Dictionary<ushort, MobileParty>();

        /// <summary>
        /// Client: time each party was last touched by a resident, battle-guarded, released or
        /// applied entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastSeenByParty =
            new Dictionary<string, DateTime>();

        /// <summary>
        /// Distance bands built from Campaign.MapDiagonal on first use by either role; null until
        /// then.
        /// </summary>
        private DistanceBand[] _tiers;
        /// <summary>
        /// Client: host party id to resolved local party; the second lookup in
        /// ResolvePartyMapRewriteParty and the cache tried first by ResolveTargetParty.
        /// </summary>
        private readonly Dictionary<string, MobileParty> _hostIdToClientParty =
            new Dictionary<string, MobileParty>();
        /// <summary>
        /// After the first active tick, the host sends nothing for this many seconds.
        /// </summary>
        private const double StartupDelaySec = 5.0;
        /// <summary>
        /// After introduction, a party's full StringId is repeated in its entries at most once per
        /// this many seconds.
        /// </summary>
        private const double PartyIdRefreshIntervalSec = 15.0;
        /// <summary>
        /// An unchanged party is still resent after max(band interval × 3, 3 seconds), as a
        /// keep-alive.
        /// </summary>
        private const double KeepAliveMultiplier = 3.0;
        private const double MinKeepAliveSeconds = 3.0;

        /// <summary>
        /// Reflection handles for MobileParty members that the client writes directly. Each is null
        /// if the member is not found, and every caller checks for null or uses ?. before invoking.
        /// </summary>
        private static readonly MethodInfo BearingSetter = AccessTools.PropertySetter(typeof(MobileParty), "Bearing");
        private static readonly FieldInfo DefaultBehaviorField =
            AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
        private static readonly FieldInfo TargetPartyField =
            AccessTools.Field(typeof(MobileParty), "_targetParty");
        private static readonly FieldInfo TargetSettlementField =
            AccessTools.Field(typeof(MobileParty), "_targetSettlement");
        private static readonly MethodInfo ShortTermBehaviorSetter =
            AccessTools.PropertySetter(typeof(MobileParty), "ShortTermBehavior");

        /// <summary>
        /// Client interpolation state per party; ClientTick moves only parties that have an entry
        /// here, and MaintainPartyMapRewriteClientPresentation skips them.
        /// </summary>
        private readonly Dictionary<string, InterpState> _interpByParty =
            new Dictionary<string, InterpState>();

        /// <summary>
        /// Client: the last direction written as each party's bearing, read by TryGetClientBearing,
        /// telemetry and the heading probe.
        /// </summary>
        private readonly Dictionary<string, Vec2> _clientBearingByParty =
            new Dictionary<string, Vec2>();

        /// <summary>
        /// Set by RegisterEvents; every static reader tolerates null.
        /// </summary>
        public static PartyMapSyncRuntime Instance { get; private set; }

        /// <summary>
        /// Subscribes only to the campaign tick; no other campaign event is handled here.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        /// <summary>
        /// Nothing is saved; all state starts empty and is filled again by ticks and incoming
        /// batches.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        /// <summary>
        /// True when the party currently falls in any of the four rewrite domains on this machine.
        /// </summary>
        internal static bool IsPartyMapRewriteCandidateForDiagnostics(MobileParty party)
        {
            return GetPartyMapRewriteDomain(party) != PartyMapRewriteDomain.NotOwned;
        }

        /// <summary>
        /// Fills text fields that describe which sync path owns a party. Returns false only for a
        /// party outside every domain, leaving the legacy defaults. An owned party reports the
        /// rewrite as owner, except on a client when the host has released it or when no correction
        /// has been recorded yet, both of which report legacy ownership.
        /// </summary>
        internal static bool TryGetPartyMapRewriteDiagnostics(
            MobileParty party,
            out string oldOwner,
            out string newOwner,
            out string fallbackOwner,
            out string activityEpoch,
            out string correctionSequence,
            out string lastCanApplyDecision,
            out string lastCanApplyReason)
        {
            // Defaults describe the legacy owner and are exactly what a not-owned party reports.
            oldOwner = "AiPositionBatch";
            newOwner = "none";
            fallbackOwner = "old";
            activityEpoch = "0";
            correctionSequence = "0";
            lastCanApplyDecision = "legacy";
            lastCanApplyReason = "old-ai-position-batch";

            PartyMapRewriteDomain domain = GetPartyMapRewriteDomain(party);
            if (domain == PartyMapRewriteDomain.NotOwned)
                return false;

            PartyMapSyncRuntime instance = Instance;
            oldOwner = "bypassed:AiPositionBatch";
            newOwner = "PartyMapSyncRewrite";
            fallbackOwner = "none";
            // Without a runtime instance the owner labels stay on the rewrite while epoch,
            // sequence and decision keep their defaults.
            if (instance != null)
            {
                string releaseReason;
                if (instance._partyMapRewriteReleasedToLegacyByParty.TryGetValue(party.StringId, out releaseReason))
                {
                    oldOwner = "AiPositionBatch";
                    newOwner = "none";
                    fallbackOwner = "old";
                    lastCanApplyDecision = "legacy";
                    lastCanApplyReason = releaseReason;
                    return true;
                }

                // A client party that is in a domain locally but holds none of the four ownership
                // markers has no applied correction yet, so it is labelled as still driven by the
                // legacy batch.
                if (!CoopSession.IsHost &&
                    !instance._partyMapRewriteActivityEpochByParty.ContainsKey(party.StringId) &&
                    !instance._partyMapRewriteCorrectionSequenceByParty.ContainsKey(party.StringId) &&
                    !instance._partyMapRewriteAuthoritativeMoveTargetByParty.ContainsKey(party.StringId) &&
                    !instance._partyMapRewriteAuthoritativePositionByParty.ContainsKey(party.StringId))
                {
                    oldOwner = "AiPositionBatch";
                    newOwner = "none";
                    fallbackOwner = "old";
                    lastCanApplyDecision = "legacy";
                    lastCanApplyReason = "legacy-ai-position-batch";
                    return true;
                }

                uint epoch;
                if (instance._partyMapRewriteActivityEpochByParty.TryGetValue(party.StringId, out epoch))
                    activityEpoch = epoch.ToString();

                uint correction;
                if (instance._partyMapRewriteCorrectionSequenceByParty.TryGetValue(party.StringId, out correction))
                    correctionSequence = correction.ToString();

                // With no recorded decision, the host labels the party host-owned and a client
                // labels it pending.
                string decision;
                if (instance._partyMapRewriteLastCanApplyDecisionByParty.TryGetValue(party.StringId, out decision))
                    lastCanApplyDecision = decision;
                else
                    lastCanApplyDecision = CoopSession.IsHost ? "host-owned" : "pending";

                // With no recorded reason, the domain name is used, for example "lord-free-map".
                string values;
                if (instance._partyMapRewriteLastCanApplyReasonByParty.TryGetValue(party.StringId, out values))
                    lastCanApplyReason = values;
                else
                    lastCanApplyReason = GetPartyMapRewriteDomainReason(domain);
            }

            return true;
        }

        /// <summary>
        /// Formats per-party telemetry as invariant-culture text with up to three decimals, so
        /// 1.23456 becomes "1.235". Bearing and move target start from the party itself; the other
        /// fields stay empty or at their defaults unless the runtime holds a value for that party.
        /// </summary>
        internal static void GetPartyMapRewriteTelemetry(
            MobileParty party,
            out string syncTier,
            out string correctionAgeSeconds,
            out string sampleIntervalSeconds,
            out string bearingX,
            out string bearingY,
            out string renderDirectionX,
            out string renderDirectionY,
            out string targetChanged,
            out string targetChangeCount,
            out string interpolationMode,
            out string authoritativeMoveTargetX,
            out string authoritativeMoveTargetY,
            out string moveTargetMode)
        {
            syncTier = "";
            correctionAgeSeconds = "";
            sampleIntervalSeconds = "";
            bearingX = party.Bearing.x.ToString("0.###", CultureInfo.InvariantCulture);
            bearingY = party.Bearing.y.ToString("0.###", CultureInfo.InvariantCulture);
            renderDirectionX = "";
            renderDirectionY = "";
            targetChanged = "0";
            targetChangeCount = "0";
            interpolationMode = "legacy";
            authoritativeMoveTargetX = party.MoveTargetPoint.X.ToString("0.###", CultureInfo.InvariantCulture);
            authoritativeMoveTargetY = party.MoveTargetPoint.Y.ToString("0.###", CultureInfo.InvariantCulture);
            moveTargetMode = "authoritative";

            PartyMapSyncRuntime instance = Instance;
            // Without an instance or id only the party's own bearing and move target are reported.
            if (instance == null || string.IsNullOrEmpty(party.StringId))
                return;

            int tier;
            if (instance._partyMapRewriteLastTierByParty.TryGetValue(party.StringId, out tier))
                syncTier = tier.ToString(CultureInfo.InvariantCulture);

            DateTime correctionUtc;
            if (instance._partyMapRewriteCorrectionUtcByParty.TryGetValue(party.StringId, out correctionUtc))
                correctionAgeSeconds = (DateTime.UtcNow - correctionUtc).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

            double sampleInterval;
            if (instance._partyMapRewriteLastSampleIntervalByParty.TryGetValue(party.StringId, out sampleInterval))
                sampleIntervalSeconds = sampleInterval.ToString("0.###", CultureInfo.InvariantCulture);

            Vec2 direction;
            if (instance._clientBearingByParty.TryGetValue(party.StringId, out direction))
            {
                renderDirectionX = direction.x.ToString("0.###", CultureInfo.InvariantCulture);
                renderDirectionY = direction.y.ToString("0.###", CultureInfo.InvariantCulture);
            }

            bool changed;
            if (instance._partyMapRewriteLastTargetChangedByParty.TryGetValue(party.StringId, out changed))
                targetChanged = changed ? "1" : "0";

            int changes;
            if (instance._partyMapRewriteTargetChangeCountByParty.TryGetValue(party.StringId, out changes))
                targetChangeCount = changes.ToString(CultureInfo.InvariantCulture);

            string mode;
            if (instance._partyMapRewriteInterpolationModeByParty.TryGetValue(party.StringId, out mode))
                interpolationMode = mode;

            // A stored authoritative move target replaces the party's own in the output. On a
            // client, an ordinary free-map candidate is further labelled as stopped or as being
            // steered by a presentation beacon.
            Vec2 authoritativeMoveTarget;
            if (instance._partyMapRewriteAuthoritativeMoveTargetByParty.TryGetValue(party.StringId, out authoritativeMoveTarget))
            {
                authoritativeMoveTargetX = authoritativeMoveTarget.x.ToString("0.###", CultureInfo.InvariantCulture);
                authoritativeMoveTargetY = authoritativeMoveTarget.y.ToString("0.###", CultureInfo.InvariantCulture);
                if (CoopSession.IsClient && IsPartyMapRewriteCandidate(party))
                {
                    moveTargetMode = IsPartyMapRewriteStoppedPresentationCandidate(party)
                        ? "stopped"
                        : "presentation-beacon";
                }
            }
        }

        /// <summary>
        /// Runs every campaign tick: stamps the startup time once, runs the role's tick, and then
        /// always calls the heading probe, which applies its own gate.
        /// </summary>
        private void OnTick(float dt)
        {
            using var perfScope = PerfProbe.BeginScope("PartyMapSyncRuntime.OnTick");
            if (!CoopSession.IsActive) return;
            if (_startupTime == DateTime.MaxValue)
                _startupTime = DateTime.UtcNow;

            if (CoopSession.IsHost)
                HostTick();
            else if (CoopSession.IsClient)
                ClientTick();

            TickPartyHeadingProbe();
        }

        /// <summary>
        /// Host entry point: waits out the startup delay, suppresses sending during a single-player
        /// native battle, and builds the distance bands on first use.
        /// </summary>
        private void HostTick()
        {
            if ((DateTime.UtcNow - _startupTime).TotalSeconds < StartupDelaySec)
                return;

            if (CoopSession.InSpNativeBattle)
            {
                // Both sequence arguments are the current counter because no batch is built; the
                // throttle in LogBatchRejected keeps this to one line per 30 seconds.
                LogBatchRejected("HostSendSuppressed", _partyMapRewriteSequence, _partyMapRewriteSequence, "in-spnative-battle", 0);
                return;
            }

            if (_tiers == null)
            {
                // Bands need the campaign's map diagonal, so the host waits for a campaign before
                // building them.
                if (Campaign.Current == null)
                    return;
                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            // Distance bands are measured from a ghost party when one exists, otherwise from the
            // main party.
            HostPartyMapRewriteTick(DateTime.UtcNow, GetLodReferencePosition());
        }

        /// <summary>
        /// Builds and broadcasts one correction batch. The whole pass runs at most once per 0.2 s;
        /// within it, each owned party is sent once its band interval has passed and either
        /// something changed or its keep-alive interval has passed. Host state for a party is
        /// updated as its entry is built, and parties that left every domain are released at the
        /// end.
        /// </summary>
        private void HostPartyMapRewriteTick(DateTime now, Vec2 lodReferencePosition)
        {
            var outerInterval = now - _lastPartyMapRewriteBroadcast;
            if (outerInterval.TotalSeconds < PartyMapRewriteOuterIntervalSec)
                return;
            // The gate time is taken before any party is examined, so even a pass that sends
            // nothing waits a full interval before the next.
            _lastPartyMapRewriteBroadcast = now;

            var entries = new List<PartyMapSyncEntry>();
            // Records every party still in a domain this pass, including those skipped by
            // throttling, so the release loop below does not treat a throttled party as having
            // left.
            var candidateIds = new HashSet<string>(StringComparer.Ordinal);
            int candidateCount = 0;
            foreach (var party in Campaign.Current.MobileParties)
            {
                PartyMapRewriteDomain domain = GetPartyMapRewriteDomain(party);
                if (domain == PartyMapRewriteDomain.NotOwned)
                    continue;

                candidateCount++;
                candidateIds.Add(party.StringId);

                var pos = party.Position.ToVec2();
                var lod = pos - lodReferencePosition;
                // The band is chosen from the squared distance to the reference point, and the
                // band's Weight serves as its interval in seconds.
                int tier = BandTable.FindBandIndex(lod.LengthSquared, _tiers);
                // Example: a weight of 0.2 gives 0.5 s because of the floor; a weight of 2 gives 2
                // s.
                var desiredInterval = Math.Max(_tiers[tier].Weight, PartyMapRewriteMinBroadcastIntervalSec);

                // A party sent before is skipped until its band interval has passed since its last
                // entry.
                if (_lastPartyMapRewriteBroadcastByParty.TryGetValue(party.StringId, out var last))
                {
                    var elapsed = now - last.lastUtc;
                    if (elapsed.TotalSeconds < desiredInterval)
                        continue;
                }

                var settlementId = party.CurrentSettlement?.StringId ?? "";
                var defaultBehavior = (byte)party.DefaultBehavior;
                var shortTermBehavior = (byte)party.ShortTermBehavior;
                // Stopped means both behaviors are None; the move target sent is then the party's
                // own position, so clients do not steer toward a leftover target.
                bool isStoppedActivity = IsPartyMapRewriteStoppedActivity(defaultBehavior, shortTermBehavior);
                var moveTarget = isStoppedActivity
                    ? party.Position.ToVec2()
                    : party.MoveTargetPoint.ToVec2();

                // Changes are measured against the last sent snapshot with a threshold of 0.05 on
                // each axis; a party with no snapshot counts as changed in every respect.
                bool hasLastSnapshot = _lastPartyMapRewriteSnapshot.TryGetValue(party.StringId, out var lastSnap);
                bool posChanged = !hasLastSnapshot ||
                                  (Math.Abs(party.Position.X - lastSnap.X) >= 0.05f ||
                                   Math.Abs(party.Position.Y - lastSnap.Y) >= 0.05f);
                bool moveTargetChanged = !hasLastSnapshot ||
                                         Math.Abs(moveTarget.x - lastSnap.MoveTargetX) >= 0.05f ||
                                         Math.Abs(moveTarget.y - lastSnap.MoveTargetY) >= 0.05f;
                bool settlementChanged = !hasLastSnapshot ||
                                         settlementId != lastSnap.CurrentSettlementId;
                // && binds tighter than ||: behavior differences count only when a snapshot
                // exists, and any move target or settlement change also counts as an activity
                // change, which advances the epoch.
                bool activityChanged = (hasLastSnapshot && defaultBehavior != lastSnap.DefaultBehavior ||
                                       hasLastSnapshot && shortTermBehavior != lastSnap.ShortTermBehavior) ||
                                       moveTargetChanged ||
                                       settlementChanged;

                // When nothing changed, the entry is still sent as a keep-alive once max(interval
                // × 3, 3 s) has passed. Example: interval 0.5 gives 3 s, interval 2 gives 6 s.
                if (!posChanged && !moveTargetChanged && !settlementChanged && !activityChanged)
                {
                    double heartbeatInterval = Math.Max(desiredInterval * KeepAliveMultiplier, MinKeepAliveSeconds);
                    if (_lastPartyMapRewriteBroadcastByParty.TryGetValue(party.StringId, out var hb))
                    {
                        var elapsed = now - hb.lastUtc;
                        if (elapsed.TotalSeconds < heartbeatInterval)
                            continue;
                    }
                }

                // Epoch and correction counters advance only for parties that are actually sent
                // this pass.
                var activityEpoch = GetOrAdvancePartyMapRewriteActivityEpoch(party.StringId, activityChanged);
                var correctionSequence = GetNextPartyMapRewriteCorrectionSequence(party.StringId);
                // Add returns true only the first time, which marks this entry as the
                // introduction.
                bool isIntro = _partyMapRewriteIntroduced.Add(party.StringId);
                var partyKey = GetHostPartyKey(party.StringId);
                // The full id and the structural identity fields below are filled on introduction
                // and on each 15-second id refresh; other entries send empty strings or zero there
                // and rely on the party key.
                bool includePartyId = ShouldIncludePartyMapRewritePartyId(party.StringId, now, isIntro);
                bool introStructural = isIntro || includePartyId;
                bool hasTargetSide = party.TargetParty != null || party.ShortTermTargetParty != null;
                bool hasTargetSettlement = party.TargetSettlement != null || party.ShortTermTargetSettlement != null;

                ulong worldPartySyncId;
                WorldPartyKind worldPartyKind;
                bool hasWorldPartyIdentity = WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                    party,
                    out worldPartySyncId,
                    out worldPartyKind);
                // A player caravan tracked as a client asset reports the main hero as owner, or
                // the literal "main_hero" when there is no main hero.
                bool isPlayerAsset = PartyLookup.TryGetClientCaravanMetadata(party, out PartyLookup.CaravanAsset caravanAsset);

                // Target party and settlement prefer the long-term target and fall back to the
                // short-term one; TargetPartyIsPlayer lets a client map the host's main party onto
                // its own ghost or main party in ResolveTargetParty.
                PartyMapSyncEntry entry = new PartyMapSyncEntry
                {
                    IsIntroductionEntry = isIntro,
                    HasPartyId = includePartyId,
                    PartyKey = partyKey,
                    WorldPartySyncId = introStructural && hasWorldPartyIdentity ? worldPartySyncId : 0ul,
                    WorldPartyKind = introStructural && hasWorldPartyIdentity ? (byte)worldPartyKind : (byte)0,
                    PartyId = includePartyId ? party.StringId : "",
                    LeaderHeroId = introStructural
                        ? PartyIdResolver.ResolveLeaderHeroId(party)
                        : "",
                    CaravanOwnerHeroId = introStructural
                        ? isPlayerAsset
                            ? Hero.MainHero?.StringId ?? "main_hero"
                            : (party.PartyComponent as CaravanPartyComponent)?.Owner?.StringId ?? ""
                        : "",
                    CaravanHomeSettlementId = introStructural
                        ? (party.PartyComponent as CaravanPartyComponent)?.Settlement?.StringId ?? ""
                        : "",
                    VillageStringId = introStructural
                        ? (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? ""
                        : "",
                    MilitiaHomeSettlementId = introStructural
                        ? (party.PartyComponent as MilitiaPartyComponent)?.Settlement.StringId ?? ""
                        : "",
                    ActivityEpoch = activityEpoch,
                    CorrectionSequence = correctionSequence,
                    X = party.Position.X,
                    Y = party.Position.Y,
                    HasMoveTarget = true,
                    MoveTargetX = moveTarget.x,
                    MoveTargetY = moveTarget.y,
                    HasCurrentSettlement = true,
                    CurrentSettlementId = settlementId,
                    DefaultBehavior = defaultBehavior,
                    ShortTermBehavior = shortTermBehavior,
                    HasTargetParty = hasTargetSide,
                    TargetPartyId = party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "",
                    TargetPartyIsPlayer = party.TargetParty == MobileParty.MainParty || party.ShortTermTargetParty == MobileParty.MainParty,
                    HasTargetSettlement = hasTargetSettlement,
                    TargetSettlementId = party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? ""
                };

                entries.Add(entry);
                // The sample interval is the gap since this party's previous entry, 0 for the
                // first one; it has to be read before the line below overwrites the timestamp.
                double sampleInterval = _lastPartyMapRewriteBroadcastByParty.TryGetValue(party.StringId, out var previousTierEntry)
                    ? (now - previousTierEntry.lastUtc).TotalSeconds
                    : 0.0;
                _lastPartyMapRewriteBroadcastByParty[party.StringId] = (now, tier);
                _lastPartyMapRewriteSnapshot[party.StringId] =
                    new PartyMapSyncRuntime.PartySnapshot
                    {
                        X = party.Position.X,
                        Y = party.Position.Y,
                        MoveTargetX = moveTarget.x,
                        MoveTargetY = moveTarget.y,
                        CurrentSettlementId = settlementId,
                        DefaultBehavior = defaultBehavior,
                        ShortTermBehavior = shortTermBehavior
                    };
                // Host-side telemetry for the diagnostics getters; the host always records its own
                // decision as host-owned.
                _partyMapRewriteLastCanApplyDecisionByParty[party.StringId] = "host-owned";
                _partyMapRewriteLastCanApplyReasonByParty[party.StringId] = GetPartyMapRewriteDomainReason(domain);
                _partyMapRewriteCorrectionUtcByParty[party.StringId] = now;
                _partyMapRewriteLastTierByParty[party.StringId] = tier;
                _partyMapRewriteLastSampleIntervalByParty[party.StringId] = sampleInterval;
                _partyMapRewriteLastTargetChangedByParty[party.StringId] = moveTargetChanged;
                // A first send always has moveTargetChanged true, so the count starts at 1 there
                // and grows by one per target change.
                if (moveTargetChanged)
                {
                    _partyMapRewriteTargetChangeCountByParty[party.StringId] =
                        _partyMapRewriteTargetChangeCountByParty.TryGetValue(party.StringId, out var changes) ? changes + 1 : 1;
                }
                else if (!_partyMapRewriteTargetChangeCountByParty.ContainsKey(party.StringId))
                {
                    _partyMapRewriteTargetChangeCountByParty[party.StringId] = 0;
                }
                _partyMapRewriteInterpolationModeByParty[party.StringId] = "host-correction";
                _partyMapRewriteAuthoritativeMoveTargetByParty[party.StringId] = moveTarget;
            }

            // Iterates a copy because ReleaseHostPartyMapRewriteOwnershipToLegacy removes ids from
            // the set being walked.
            foreach (var id in _partyMapRewriteIntroduced.ToList())
            {
                if (!candidateIds.Contains(id))
                {
                    var exitParty = Campaign.Current.MobileParties.FirstOrDefault(p => string.Equals(p.StringId, id, StringComparison.Ordinal));
                    // A party no longer in the campaign gets no release entry, but its host state
                    // is cleared all the same.
                    if (exitParty != null)
                    {
                        entries.Add(BuildPartyMapRewriteReleaseEntry(exitParty));
                        DiagnosticLog2.WriteLine("[HOST PARTYREWRITE] ReleaseOwnership party=" + id + " reason=host-domain-exit");
                    }
                    ReleaseHostPartyMapRewriteOwnershipToLegacy(id);
                }
            }

            // Nothing due this pass: no batch is sent and the sequence number does not advance.
            if (entries.Count == 0)
                return;

            // Pre-increment, so numbering runs 1, 2, 3 across all batches regardless of which
            // parties they carry.
            var batch = new PartyMapSyncBatch
            {
                SequenceNumber = ++_partyMapRewriteSequence,
                Parties = entries.ToArray()
            };

            var partyBytes = PacketSerializer.SerializePartyMapSyncBatch(batch);
            DiagnosticLog2.WriteLine(
                "[HOST PARTYREWRITE] SendCorrection seq=" + batch.SequenceNumber +
                " count=" + entries.Count +
                " candidates=" + candidateCount +
                " " +
                "bytes=" + partyBytes.Length +
                " oldBypass=AiPositionBatch domain=ordinary-ai-free-map-or-settlement-transition-or-lord-army-free-map");
            // Sent reliably to every connected client through the server; with no server nothing
            // is sent.
            CoopSession.Server?.BroadcastRawReliable(partyBytes);
        }

        /// <summary>
        /// Release entries always carry the full identity, so a client can resolve the party even
        /// without having learned its key. Position and the raw move target are taken as they are,
        /// without the stopped-activity substitution used for corrections, and no epoch or
        /// correction sequence is set.
        /// </summary>
        private PartyMapSyncEntry BuildPartyMapRewriteReleaseEntry(MobileParty party)
        {
            ulong worldPartySyncId;
            WorldPartyKind worldPartyKind;
            bool hasWorldPartyIdentity = WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                party,
                out worldPartySyncId,
                out worldPartyKind);
            bool isPlayerAsset = PartyLookup.TryGetClientCaravanMetadata(party, out PartyLookup.CaravanAsset caravanAsset);
            bool hasTargetSide = party.TargetParty != null || party.ShortTermTargetParty != null;
            bool hasTargetSettlement = party.TargetSettlement != null || party.ShortTermTargetSettlement != null;
            return new PartyMapSyncEntry
            {
                IsReleaseEntry = true,
                HasPartyId = true,
                PartyKey = GetHostPartyKey(party.StringId),
                WorldPartySyncId = hasWorldPartyIdentity ? worldPartySyncId : 0ul,
                WorldPartyKind = hasWorldPartyIdentity ? (byte)worldPartyKind : (byte)0,
                PartyId = party.StringId,
                LeaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party),
                CaravanOwnerHeroId = isPlayerAsset
                    ? Hero.MainHero?.StringId ?? "main_hero"
                    : (party.PartyComponent as CaravanPartyComponent)?.Owner?.StringId ?? "",
                CaravanHomeSettlementId = (party.PartyComponent as CaravanPartyComponent)?.Settlement?.StringId ?? "",
                VillageStringId = (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? "",
                MilitiaHomeSettlementId = (party.PartyComponent as MilitiaPartyComponent)?.Settlement.StringId ?? "",
                X = party.Position.X,
                Y = party.Position.Y,
                HasMoveTarget = true,
                MoveTargetX = party.MoveTargetPoint.X,
                MoveTargetY = party.MoveTargetPoint.Y,
                HasCurrentSettlement = true,
                CurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
                DefaultBehavior = (byte)party.DefaultBehavior,
                ShortTermBehavior = (byte)party.ShortTermBehavior,
                HasTargetParty = hasTargetSide,
                TargetPartyId = party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "",
                TargetPartyIsPlayer = party.TargetParty == MobileParty.MainParty || party.ShortTermTargetParty == MobileParty.MainParty,
                HasTargetSettlement = hasTargetSettlement,
                TargetSettlementId = party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? ""
            };
        }

        /// <summary>
        /// Clears every piece of host rewrite state for a party, so that if it re-enters a domain
        /// it is introduced again with epoch 1 and correction 1. Its host key is kept and reused.
        /// </summary>
        private void ReleaseHostPartyMapRewriteOwnershipToLegacy(string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
                return;

            _partyMapRewriteIntroduced.Remove(partyId);
            _lastPartyMapRewriteBroadcastByParty.Remove(partyId);
            _lastPartyMapRewritePartyIdRefreshByParty.Remove(partyId);
            _lastPartyMapRewriteSnapshot.Remove(partyId);
            _partyMapRewriteActivityEpochByParty.Remove(partyId);
            _partyMapRewriteCorrectionSequenceByParty.Remove(partyId);
            _partyMapRewriteCorrectionUtcByParty.Remove(partyId);
            _partyMapRewriteLastTierByParty.Remove(partyId);
            _partyMapRewriteLastSampleIntervalByParty.Remove(partyId);
            _partyMapRewriteLastTargetChangedByParty.Remove(partyId);
            _partyMapRewriteTargetChangeCountByParty.Remove(partyId);
            _partyMapRewriteInterpolationModeByParty.Remove(partyId);
            _partyMapRewriteAuthoritativeMoveTargetByParty.Remove(partyId);
            _partyMapRewriteAuthoritativePositionByParty.Remove(partyId);
            _partyMapRewriteClientPartyById.Remove(partyId);
        }

        /// <summary>
        /// Returns the party's activity epoch, advancing it when its activity changed. The first
        /// call always yields 1 because a missing or zero epoch is bumped; afterwards it steps by
        /// one per change. Example: passes with no change, no change, change give 1, 1, 2.
        /// </summary>
        private uint GetOrAdvancePartyMapRewriteActivityEpoch(string partyId, bool activityChanged)
        {
            uint current;
            if (!_partyMapRewriteActivityEpochByParty.TryGetValue(partyId, out current))
                current = 0;

            if (activityChanged || current == 0)
                current++;

            _partyMapRewriteActivityEpochByParty[partyId] = current;
            return current;
        }

        /// <summary>
        /// A missing key leaves current at 0 after TryGetValue, so the first correction for a party
        /// is 1.
        /// </summary>
        private uint GetNextPartyMapRewriteCorrectionSequence(string partyId)
        {
            uint current;
            _partyMapRewriteCorrectionSequenceByParty.TryGetValue(partyId, out current);
            current++;
            _partyMapRewriteCorrectionSequenceByParty[partyId] = current;
            return current;
        }

        /// <summary>
        /// Introduction entries always carry the id; other entries carry it once 15 s have passed
        /// since the last inclusion, and each inclusion restarts that timer. Example: introduced at
        /// t=0, omitted at t=5, included again at t=16.
        /// </summary>
        private bool ShouldIncludePartyMapRewritePartyId(string partyId, DateTime now, bool isIntro)
        {
            DateTime last;
            if (!isIntro &&
                _lastPartyMapRewritePartyIdRefreshByParty.TryGetValue(partyId, out last) &&
                (now - last).TotalSeconds < PartyIdRefreshIntervalSec)
            {
                return false;
            }

            _lastPartyMapRewritePartyIdRefreshByParty[partyId] = now;
            return true;
        }

        /// <summary>
        /// Returns the party's stable 16-bit key, handing out the next number on first request.
        /// After the counter wraps past 65535 it skips 0, since the client treats key 0 as absent.
        /// </summary>
        private ushort GetHostPartyKey(string partyId)
        {
            ushort key;
            if (_hostPartyKeys.TryGetValue(partyId, out key))
                return key;

            key = _nextHostPartyKey++;
            if (_nextHostPartyKey == 0)
                _nextHostPartyKey = 1;
            _hostPartyKeys[partyId] = key;
            return key;
        }

        /// <summary>
        /// Client entry point for a received correction batch. Each entry is resolved to a local
        /// party and then passes, in order, the main/ghost fallback, resident-settlement repair,
        /// release handling, domain and entry checks, the battle guard, settlement state and the
        /// navmesh check, before lerp, activity and move target are applied. Every outcome is
        /// counted as applied, deferred or missed and recorded as an apply decision.
        /// </summary>
        public void ApplyPartyMapSyncBatch(PartyMapSyncBatch batch)
        {
            // A batch is dropped as stale whenever BandTable.IsStaleSequence reports true for the
            // incoming sequence against the last applied one. The rejection log is rate-limited
            // per event and reason, so repeated stale batches produce at most one line every 30
            // seconds.
            if (BandTable.IsStaleSequence(batch.SequenceNumber, _lastAppliedPartyMapRewriteSequence))
            {
                LogBatchRejected(
                    "ClientPartyRewriteRejected",
                    batch.SequenceNumber,
                    _lastAppliedPartyMapRewriteSequence,
                    "stale",
                    batch.Parties?.Length ?? 0);
                return;
            }
            // The sequence is recorded before the empty and map checks, so a batch dropped by
            // those later checks still raises the stale threshold.
            _lastAppliedPartyMapRewriteSequence = batch.SequenceNumber;

            if (batch.Parties == null || batch.Parties.Length == 0)
                return;

            // Bands are built here too, because a batch can arrive before ClientTick has built
            // them.
            if (_tiers == null)
            {
                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            var now = DateTime.UtcNow;
            var map = Campaign.Current.MapSceneWrapper;
            if (map == null)
            {
                LogBatchRejected(
                    "ClientPartyRewriteRejected",
                    batch.SequenceNumber,
                    _lastAppliedPartyMapRewriteSequence,
                    "map-not-ready",
                    batch.Parties.Length);
                return;
            }

            var mainParty = MobileParty.MainParty;
            // Without a main party the origin stands in here, though GetTierForPosition then
            // returns the farthest band regardless.
            var mainPos = mainParty != null ? mainParty.Position.ToVec2() : Vec2.Zero;
            int applied = 0;
            int deferred = 0;
            int missed = 0;

            foreach (var rawEntry in batch.Parties)
            {
                var entry = rawEntry;
                // An entry carrying both key and id teaches the key-to-id mapping; a later entry
                // with only a key gets its id filled in from that mapping.
                if (entry.HasPartyId && entry.PartyKey != 0 && !string.IsNullOrEmpty(entry.PartyId))
                {
                    _partyIdByHostKey[entry.PartyKey] = entry.PartyId;
                }
                else if (string.IsNullOrEmpty(entry.PartyId) && entry.PartyKey != 0)
                {
                    if (_partyIdByHostKey.TryGetValue(entry.PartyKey, out var resolvedId))
                        entry.PartyId = resolvedId;
                }
                var party = ResolvePartyMapRewriteParty(entry);
                if (party == null)
                {
                    missed++;
                    if (DiagnosticLog2.IsVerboseEnabled())
                    {
                        DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] Unmatched seq=" + batch.SequenceNumber +
                            " key=" + entry.PartyKey +
                            " partyId=" + ValueOrNone(entry.PartyId) +
                            " leader=" + ValueOrNone(entry.LeaderHeroId));
                    }
                    continue;
                }

                // Caching both the key route and the id route lets later key-only or id-only
                // entries resolve without scanning the campaign.
                if (entry.PartyKey != 0)
                    _hostKeyToClientParty[entry.PartyKey] = party;
                if (!string.IsNullOrEmpty(entry.PartyId))
                    _hostIdToClientParty[entry.PartyId] = party;

                // The player's own party and ghost parties are never moved by this path; the entry
                // is only counted as deferred.
                if (party == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    RecordPartyMapRewriteApplyDecision(party.StringId, "fallback", "main-or-ghost");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "fallback:main-or-ghost";
                    deferred++;
                    continue;
                }

                // Garrison and militia parties are never interpolated; instead the client makes
                // sure each sits inside its home settlement.
                if (IsResidentSettlementParty(party))
                {
                    _lastSeenByParty[party.StringId] = now;
                    ClearInterpState(party.StringId);
                    TryRepairResidentSettlementInvariant(party, "PartyMapSync");
                    RecordPartyMapRewriteApplyDecision(party.StringId, "defer", "resident-settlement-party");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "deferred:resident-settlement";
                    deferred++;
                    continue;
                }

                // Release entries skip the domain and entry checks, since the host sends them
                // exactly when the party has left every domain.
                if (entry.IsReleaseEntry)
                {
                    ApplyPartyMapRewriteReleaseEntry(party, entry, map);
                    if (DiagnosticLog2.IsVerboseEnabled())
                        DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ReleaseOwnership seq=" + batch.SequenceNumber + " party=" + party.StringId + " reason=host-domain-exit");
                    applied++;
                    continue;
                }

                // An entry that names a settlement, or one that would take the local party out of
                // its current settlement, is judged by the settlement-transition rules; every
                // other entry by the free-map rules.
                bool settlementTransitionEntry = IsPartyMapRewriteSettlementTransitionEntry(entry, party);
                if (!(settlementTransitionEntry
                    ? CanApplyPartyMapRewriteSettlementTransitionToClientParty(party)
                    : CanApplyPartyMapRewriteToClientParty(party)))
                {
                    RecordPartyMapRewriteApplyDecision(party.StringId, "fallback", "candidate-exited-domain");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "fallback:candidate-exited-domain";
                    deferred++;
                    continue;
                }

                if (!(settlementTransitionEntry
                    ? IsPartyMapRewriteSafeSettlementIncomingEntry(entry)
                    : IsPartyMapRewriteSafeIncomingEntry(entry)))
                {
                    RecordPartyMapRewriteApplyDecision(party.StringId, "fallback", "entry-outside-domain");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "fallback:entry-outside-domain";
                    deferred++;
                    continue;
                }

                // Authoritative movement may clear a stale battle guard at once; otherwise a
                // tracked or frozen party is deferred unless the delayed recovery inside
                // ShouldSuppressBattleTrackedMutation frees it.
                if (TryClearStaleBattleGuardForAuthoritativeHostMovement(party, entry, settlementTransitionEntry, now))
                {
                    _lastSeenByParty[party.StringId] = now;
                }
                else if (ShouldSuppressBattleTrackedMutation(party, "PartyMapSync"))
                {
                    _lastSeenByParty[party.StringId] = now;
                    ClearInterpState(party.StringId);
                    RecordPartyMapRewriteApplyDecision(party.StringId, "defer", "battle-or-frozen-guard");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "deferred:battle-or-frozen";
                    deferred++;
                    continue;
                }
                _lastSeenByParty[party.StringId] = now;
                // From this point the party carries the markers that make
                // ShouldIgnoreLegacyAiPositionForActivePartyMapRewriteOwner return true, even if a
                // later step defers the entry.
                _partyMapRewriteActivityEpochByParty[party.StringId] = entry.ActivityEpoch;
                _partyMapRewriteCorrectionSequenceByParty[party.StringId] = entry.CorrectionSequence;
                // The sample interval is the time since the previous applied correction, 0 for the
                // first; ApplyPositionCorrectionLerpState turns it into the lerp duration.
                var previousSampleInterval = _partyMapRewriteCorrectionUtcByParty.TryGetValue(party.StringId, out var previousCorrectionUtc)
                    ? (now - previousCorrectionUtc).TotalSeconds
                    : 0.0;
                _partyMapRewriteCorrectionUtcByParty[party.StringId] = now;
                _partyMapRewriteLastSampleIntervalByParty[party.StringId] = previousSampleInterval;

                // Stopped entries target their own position, matching the substitution the host
                // made before sending.
                bool stoppedPresentation = IsPartyMapRewriteStoppedActivity(entry);
                var authoritativeMoveTarget = stoppedPresentation
                    ? new Vec2(entry.X, entry.Y)
                    : new Vec2(entry.MoveTargetX, entry.MoveTargetY);
                // The change threshold is 0.05 units (0.0025 squared); a party with no stored
                // target always counts as changed.
                bool moveTargetChanged = !_partyMapRewriteAuthoritativeMoveTargetByParty.TryGetValue(party.StringId, out var previousMoveTarget) ||
                                         (authoritativeMoveTarget - previousMoveTarget).LengthSquared > 0.0025f;
                _partyMapRewriteAuthoritativeMoveTargetByParty[party.StringId] = authoritativeMoveTarget;
                _partyMapRewriteLastTargetChangedByParty[party.StringId] = moveTargetChanged;
                if (moveTargetChanged)
                {
                    _partyMapRewriteTargetChangeCountByParty[party.StringId] =
                        _partyMapRewriteTargetChangeCountByParty.TryGetValue(party.StringId, out var changes) ? changes + 1 : 1;
                }
                else if (!_partyMapRewriteTargetChangeCountByParty.ContainsKey(party.StringId))
                {
                    _partyMapRewriteTargetChangeCountByParty[party.StringId] = 0;
                }

                // Settlement state is applied before any position work; a party that ends up
                // inside a settlement gets no interpolation.
                if (!ApplyPartyMapRewriteSettlementState(party, entry))
                {
                    RecordPartyMapRewriteApplyDecision(party.StringId, "defer", "settlement-apply-failed");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "deferred:settlement";
                    deferred++;
                    continue;
                }

                // A correction that got this far takes the party back from legacy ownership.
                _partyMapRewriteReleasedToLegacyByParty.Remove(party.StringId);
                if (party.CurrentSettlement != null)
                {
                    ClearInterpState(party.StringId);
                    RecordPartyMapRewriteApplyDecision(party.StringId, "apply", "in-settlement");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "in-settlement";
                    applied++;
                    continue;
                }

                // faceResult is passed by ref, and the value it holds after the call is what gets
                // stored and lerped toward; an off-mesh position defers the entry without moving
                // the party.
                var faceResult = new CampaignVec2(new Vec2(entry.X, entry.Y), true);
                if (map.GetFaceIndex(ref faceResult).FaceIndex < 0)
                {
                    RecordPartyMapRewriteApplyDecision(party.StringId, "defer", "off-navmesh-position");
                    _partyMapRewriteInterpolationModeByParty[party.StringId] = "deferred:off-navmesh";
                    deferred++;
                    continue;
                }

                // The band here is measured from the client's main party and is kept for
                // telemetry.
                int tier = GetTierForPosition(mainParty, mainPos, entry.X, entry.Y);
                _partyMapRewriteLastTierByParty[party.StringId] = tier;
                _partyMapRewriteAuthoritativePositionByParty[party.StringId] = faceResult.ToVec2();
                ApplyPositionCorrectionLerpState(
                    party,
                    faceResult,
                    authoritativeMoveTarget,
                    stoppedPresentation,
                    previousSampleInterval,
                    out var interpolationMode);
                _partyMapRewriteInterpolationModeByParty[party.StringId] = interpolationMode;

                // Behavior fields are written before the move target; for a stopped party the
                // targets are then pinned to the corrected position, overriding both.
                ApplyPartyMapRewriteActivity(party, entry);
                TrySetPartyMapRewriteMoveTarget(party, entry, map);
                if (stoppedPresentation)
                    ApplyPartyMapRewriteStoppedPresentation(party, faceResult);
                RecoverPartyMapRewriteVisibility(party, entry);
                // Asks the local AI to make no new decisions, so the party keeps following the
                // synced targets; a failure is only logged.
                try { party.Ai?.SetDoNotMakeNewDecisions(true); } catch (Exception ex) { DiagnosticLog2.WriteLine("PartyMapSync SetDoNotMakeNewDecisions failed party=" + party.StringId + ": " + ex.Message); }
                RecordPartyMapRewriteApplyDecision(party.StringId, "apply", "host-owned-correction");
                applied++;

                if (DiagnosticLog2.IsVerboseEnabled())
                {
                    DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ApplyCorrection seq=" + batch.SequenceNumber + " party=" + party.StringId + " " +
                        "epoch=" + entry.ActivityEpoch +
                        " correction=" + entry.CorrectionSequence +
                        " tier=" + tier +
                        " pos=(" + entry.X.ToString("F2") + "," + entry.Y.ToString("F2") + ") " +
                        "moveTarget=(" + entry.MoveTargetX.ToString("F2") + "," + entry.MoveTargetY.ToString("F2") + ") " +
                        "oldOwner=bypassed:AiPositionBatch newOwner=PartyMapSyncRewrite");
                }
            }

            if ((applied > 0 || deferred > 0 || missed > 0) && DiagnosticLog2.IsVerboseEnabled())
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] Batch seq=" + batch.SequenceNumber + ": applied=" + applied + " deferred=" + deferred + " missed=" + missed);
            }
        }

        /// <summary>
        /// Returns true when a battle-tracked or frozen party must not be moved. The start of
        /// suppression is remembered on the first call; when the party is no longer tracked, or
        /// when the delayed recovery clears its guard, the timer is dropped and false is returned.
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

            var now = DateTime.UtcNow;
            if (!_battleMutationSuppressedSinceUtc.TryGetValue(party.StringId, out var suppressedSinceUtc))
            {
                suppressedSinceUtc = now;
                _battleMutationSuppressedSinceUtc[party.StringId] = suppressedSinceUtc;
            }

            if (TryRecoverStaleBattleGuardForHostAiSync(party, source, tracked, frozen, now, suppressedSinceUtc))
            {
                _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                return false;
            }

            LogSuppressedBattleMutation(source, party, tracked, frozen);
            return true;
        }

        /// <summary>
        /// Clears a client party's battle guard immediately, without the two-second delay, when the
        /// host sends movement that the move-sync rules accept and nothing local shows a live
        /// battle: no map event or side, no player encounter, map event or mission, and an enabled
        /// map state. If the battle authority asks to preserve tracking, only its emergency release
        /// can clear the guard. Returns true when the guard was cleared.
        /// </summary>
        private bool TryClearStaleBattleGuardForAuthoritativeHostMovement(
            MobileParty party,
            PartyMapSyncEntry entry,
            bool settlementEntry,
            DateTime now)
        {
            bool tracked = BattleMembership.IsTrackedParty(party.StringId);
            bool frozen = BattleMembership.IsExcluded(party.StringId);
            if (!tracked && !frozen)
                return false;
            if (!PartyMoveSyncRules.ShouldSyncMoveTarget(entry, settlementEntry))
                return false;
            if (!CoopSession.IsClient || CoopSession.InSpNativeBattle)
                return false;
            if (party == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;
            if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null || Mission.Current != null)
                return false;
            GameStateManager gameStateManager = GameStateManager.Current;
            if (gameStateManager?.ActiveState is not MapState || gameStateManager.ActiveStateDisabledByUser)
                return false;

            uint battleId;
            string battleIdText = BattleMembership.TryGetBattle(party.StringId, out battleId)
                ? battleId.ToString()
                : "none";
            double suppressedSeconds = _battleMutationSuppressedSinceUtc.TryGetValue(party.StringId, out var suppressedSinceUtc)
                ? (now - suppressedSinceUtc).TotalSeconds
                : 0.0;
            if (BattleSyncBehavior.Instance?.ShouldPreserveClientRemoteAuthorityBattleTracking(
                party.StringId,
                out uint authorityBattleId,
                out string authorityPreserveReason) == true)
            {
                if (BattleSyncBehavior.Instance.TryEmergencyReleaseClientRemoteAuthorityBattleTracking(
                    party.StringId,
                    "PartyMapSync",
                    suppressedSeconds,
                    out uint emergencyBattleId,
                    out string emergencyReason))
                {
                    _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                    _partyMapRewriteStaleGuardRecoveredParties.Add(party.StringId);
                    DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] HostMovementClearedRemoteBattleGuard party=" + party.StringId + " " +
                        "battleId=" + emergencyBattleId + " tracked=" + tracked + " frozen=" + frozen + " reason=" + emergencyReason + " " +
                        "entryBehavior=" + (AiBehavior)entry.DefaultBehavior + "/" + (AiBehavior)entry.ShortTermBehavior + " " +
                        "moveTarget=(" + entry.MoveTargetX.ToString("F2") + "," + entry.MoveTargetY.ToString("F2") + ")");
                    return true;
                }
                return false;
            }

            // Drops the party from every battle record and marks it so this correction restores
            // its visibility.
            BattleMembership.RemovePartyEverywhere(party.StringId);
            _battleMutationSuppressedSinceUtc.Remove(party.StringId);
            _partyMapRewriteStaleGuardRecoveredParties.Add(party.StringId);
            try { party.Party?.SetVisualAsDirty(); } catch (Exception ex) { DiagnosticLog2.WriteLine("PartyMapSync host movement stale guard dirty failed party=" + party.StringId + ": " + ex.Message); }
            DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] HostMovementClearedStaleBattleGuard party=" + party.StringId + " " +
                "tracked=" + tracked + " frozen=" + frozen + " battleId=" + battleIdText + " suppressedSec=" + suppressedSeconds.ToString("F1") + " " +
                "activeState=" + gameStateManager.ActiveState.GetType().Name + " " +
                "entryBehavior=" + (AiBehavior)entry.DefaultBehavior + "/" + (AiBehavior)entry.ShortTermBehavior + " " +
                "moveTarget=(" + entry.MoveTargetX.ToString("F2") + "," + entry.MoveTargetY.ToString("F2") + ")");
            return true;
        }

        /// <summary>
        /// Delayed recovery for battle guards that outlive their battle. It runs only on a client
        /// outside a native battle, only for the four sync sources, and only after two seconds of
        /// suppression with no sign of a live battle. A preserve request from the battle authority
        /// blocks it and is logged instead. Example: suppression beginning at t=0 becomes
        /// recoverable at t=2.
        /// </summary>
        private bool TryRecoverStaleBattleGuardForHostAiSync(
            MobileParty party,
            string source,
            bool tracked,
            bool frozen,
            DateTime now,
            DateTime suppressedSinceUtc)
        {
            if (!CoopSession.IsClient)
                return false;
            if (CoopSession.InSpNativeBattle)
                return false;
            if (source != "AiPosition" && source != "AiComposition" && source != "PartyMapSync" && source != "PartyMapSyncRelease")
                return false;
            double suppressedSeconds = (now - suppressedSinceUtc).TotalSeconds;
            if (suppressedSeconds < StaleBattleGuardRecoveryDelaySeconds)
                return false;
            if (party == MobileParty.MainParty)
                return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;
            if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null || Mission.Current != null)
                return false;

            GameStateManager gameStateManager = GameStateManager.Current;
            if (gameStateManager?.ActiveState is not MapState || gameStateManager.ActiveStateDisabledByUser)
                return false;

            uint battleId;
            string battleIdText = BattleMembership.TryGetBattle(party.StringId, out battleId)
                ? battleId.ToString()
                : "none";

            uint authorityBattleId = 0;
            string preserveReason = null;
            if (BattleSyncBehavior.Instance?.ShouldPreserveClientRemoteAuthorityBattleTracking(
                party.StringId,
                out authorityBattleId,
                out preserveReason) == true)
            {
                LogStaleBattleGuardPreserved(
                    source,
                    party,
                    tracked,
                    frozen,
                    authorityBattleId,
                    preserveReason,
                    suppressedSeconds,
                    gameStateManager.ActiveState.GetType().Name);
                return false;
            }

            BattleMembership.RemovePartyEverywhere(party.StringId);
            // Only the map-sync sources mark the party for visibility recovery, since only their
            // apply paths call RecoverPartyMapRewriteVisibility.
            if (source == "PartyMapSync" || source == "PartyMapSyncRelease")
                _partyMapRewriteStaleGuardRecoveredParties.Add(party.StringId);
            try { party.Party?.SetVisualAsDirty(); } catch (Exception ex) { DiagnosticLog2.WriteLine("StaleBattleGuardRecovered visual dirty failed party=" + party.StringId + ": " + ex.Message); }

            DiagnosticLog2.WriteLine("[CLIENT AISYNC] StaleBattleGuardRecovered source=" + source + " party=" + party.StringId + " " +
                "leader=" + (party.LeaderHero?.StringId ?? "none") + " tracked=" + tracked + " frozen=" + frozen + " battleId=" + battleIdText + " " +
                "mapEvent=none mapEventSide=0 suppressedSec=" + suppressedSeconds.ToString("F1") +
                " activeState=" + gameStateManager.ActiveState.GetType().Name);
            return true;
        }

        /// <summary>
        /// Throttled to one line per 10 s for each combination of source, party and battle id.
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
            string key = source + ":" + party.StringId + ":" + battleId;
            var now = DateTime.UtcNow;
            if (_staleBattleGuardPreserveLogTimes.TryGetValue(key, out var last) &&
                (now - last).TotalSeconds < StaleBattleGuardPreserveLogIntervalSeconds)
            {
                return;
            }
            _staleBattleGuardPreserveLogTimes[key] = now;

            DiagnosticLog2.WriteLine("[CLIENT AISYNC] StaleBattleGuardPreserved source=" + source + " party=" + party.StringId + " " +
                "leader=" + (party.LeaderHero?.StringId ?? "none") + " tracked=" + tracked + " frozen=" + frozen + " battleId=" + battleId + " " +
                "mapEvent=none mapEventSide=0 suppressedSec=" + suppressedSeconds.ToString("F1") +
                " activeState=" + activeStateName +
                " reason=" + preserveReason);
        }

        /// <summary>
        /// Every suppression is recorded in the summary; the detailed per-event line is written
        /// only with verbose logging.
        /// </summary>
        private void LogSuppressedBattleMutation(string source, MobileParty party, bool tracked, bool frozen)
        {
            var battleIdText = BattleMembership.TryGetBattle(party.StringId, out uint battleId)
                ? battleId.ToString()
                : "none";
            string mapEvent = party.MapEvent != null ? party.MapEvent.EventType.ToString() : "none";
            string mapEventSide = party.Party?.MapEventSide != null ? "1" : "0";
            _suppressedBattleMutationSummary.Record(
                party.StringId,
                source,
                "battleId=" + battleIdText,
                party.StringId + ":tracked=" + tracked + ":frozen=" + frozen + ":mapEvent=" + mapEvent + ":side=" + mapEventSide);

            if (CoopSession.EnableVerboseLogging)
            {
                string targetParty = party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "none";
                string targetSettlement = party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? "none";
                DiagnosticLog2.WriteLine(
                    $"[CLIENT AISYNC] ApplySuppressed source={source} party={party.StringId} " +
                    $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                    $"battleId={battleIdText} mapEvent={mapEvent} mapEventSide={mapEventSide} " +
                    $"settlement={party.CurrentSettlement?.StringId ?? "none"} " +
                    $"localPos=({party.Position.X:F2},{party.Position.Y:F2}) targetParty={targetParty} targetSettlement={targetSettlement}");
            }
        }

        private void LogBatchRejected(string eventName, uint sequence, uint lastSequence, string reason, int partyCount)
        {
            string key = eventName + ":" + reason;
            var now = DateTime.UtcNow;
            if (_batchRejectedLogTimes.TryGetValue(key, out var last) &&
                (now - last).TotalSeconds < BatchRejectedLogIntervalSeconds)
            {
                return;
            }
            _batchRejectedLogTimes[key] = now;

            // Host send suppressions use a host-tagged line; every other event is written as a
            // client batch rejection.
            if (eventName == "HostSendSuppressed")
            {
                DiagnosticLog2.WriteLine($"[HOST AISYNC] SendSuppressed seq={sequence} reason={reason} partyCount={partyCount}");
                return;
            }

            DiagnosticLog2.WriteLine($"[CLIENT AISYNC] BatchRejected seq={sequence} lastSeq={lastSequence} reason={reason} partyCount={partyCount}");
        }

        /// <summary>
        /// Reference point for distance bands: the first ghost party found in the campaign, else
        /// the main party, else the origin.
        /// </summary>
        private static Vec2 GetLodReferencePosition()
        {
            if (Campaign.Current != null && CoopSession.GhostPartyIds.Count > 0)
            {
                var ghost = Campaign.Current.MobileParties.FirstOrDefault(p => CoopSession.GhostPartyIds.Contains(p.StringId));
                if (ghost != null)
                    return ghost.Position.ToVec2();
            }

            var main = MobileParty.MainParty;
            return main != null ? main.Position.ToVec2() : Vec2.Zero;
        }

        /// <summary>
        /// Ordinary AI party: not a lord, not in or attached to an army, and doing a target-less
        /// free-map activity.
        /// </summary>
        private static bool IsPartyMapRewriteCandidate(MobileParty party)
        {
            if (!IsPartyMapRewriteOrdinaryAiBaseCandidate(party))
                return false;

            return IsPartyMapRewriteFreeMapActivityCandidate(party);
        }

        /// <summary>
        /// Lord party led by a non-player hero, outside any army and with no parties attached
        /// either way, doing a free-map activity.
        /// </summary>
        private static bool IsPartyMapRewriteLordFreeMapCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteCommonAiBaseCandidate(party))
                return false;

            if (!(party.PartyComponent is LordPartyComponent))
                return false;

            if (party.LeaderHero == null || party.LeaderHero.IsHumanPlayerCharacter)
                return false;

            if (party.Army != null || party.AttachedTo != null || (party.AttachedParties?.Count ?? 0) > 0)
                return false;

            return IsPartyMapRewriteFreeMapActivityCandidate(party);
        }

        /// <summary>
        /// Like the lord check but requires army membership, while still excluding parties attached
        /// to another party or with parties attached.
        /// </summary>
        private static bool IsPartyMapRewriteArmyFreeMapCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteCommonAiBaseCandidate(party))
                return false;

            if (!(party.PartyComponent is LordPartyComponent))
                return false;

            if (party.LeaderHero == null || party.LeaderHero.IsHumanPlayerCharacter)
                return false;

            if (party.Army == null)
                return false;

            if (party.AttachedTo != null ||
                (party.AttachedParties?.Count ?? 0) > 0 ||
                party.BesiegerCamp != null)
            {
                return false;
            }

            return IsPartyMapRewriteFreeMapActivityCandidate(party);
        }

        /// <summary>
        /// Free-map activity: not in a settlement, no party or settlement target either long- or
        /// short-term, and both behaviors among None, GoToPoint and FleeToPoint.
        /// </summary>
        private static bool IsPartyMapRewriteFreeMapActivityCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (party.CurrentSettlement != null)
                return false;

            if (party.TargetParty != null || party.ShortTermTargetParty != null)
                return false;

            if (party.TargetSettlement != null || party.ShortTermTargetSettlement != null)
                return false;

            if (!IsPartyMapRewriteSafeFreeMapBehavior(party.DefaultBehavior))
                return false;

            if (!IsPartyMapRewriteSafeFreeMapBehavior(party.ShortTermBehavior))
                return false;

            return true;
        }

        /// <summary>
        /// Ordinary AI party entering, staying in or leaving a settlement: it needs a current or
        /// target settlement, every settlement involved must be free of siege, raid and battle, it
        /// has no party target, and its behaviors are among None, GoToPoint and GoToSettlement.
        /// </summary>
        private static bool IsPartyMapRewriteSettlementTransitionCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteOrdinaryAiBaseCandidate(party))
                return false;

            if (party.TargetParty != null || party.ShortTermTargetParty != null)
                return false;

            bool hasCurrentSettlement = party.CurrentSettlement != null;
            bool hasTargetSettlement = party.TargetSettlement != null || party.ShortTermTargetSettlement != null;
            if (!hasCurrentSettlement && !hasTargetSettlement)
                return false;

            if (!IsPartyMapRewriteSafeSettlement(party.CurrentSettlement))
                return false;

            if (!IsPartyMapRewriteSafeSettlement(party.TargetSettlement))
                return false;

            if (!IsPartyMapRewriteSafeSettlement(party.ShortTermTargetSettlement))
                return false;

            if (!IsPartyMapRewriteSafeSettlementBehavior(party.DefaultBehavior))
                return false;

            if (!IsPartyMapRewriteSafeSettlementBehavior(party.ShortTermBehavior))
                return false;

            return true;
        }

        /// <summary>
        /// Common checks plus: not a lord party, not in an army, not attached to another party and
        /// with no parties attached.
        /// </summary>
        private static bool IsPartyMapRewriteOrdinaryAiBaseCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteCommonAiBaseCandidate(party))
                return false;

            if (party.PartyComponent is LordPartyComponent)
                return false;

            if (party.Army != null || party.AttachedTo != null || (party.AttachedParties?.Count ?? 0) > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Checks shared by every domain: a real, active, non-player, non-ghost party with an id, a
        /// faction and troops, not in a battle or siege, not a garrison or militia, and not a party
        /// owned by a client or the player.
        /// </summary>
        private static bool IsPartyMapRewriteCommonAiBaseCandidate(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty)
                return false;

            if (string.IsNullOrEmpty(party.StringId))
                return false;

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;

            if (party.PartyComponent is CoopPartyComponent)
                return false;

            if (!party.IsActive || party.Party?.IsActive != true)
                return false;

            if (party.MapFaction == null)
                return false;

            // With a null roster the lifted comparison is false, so such a party passes this
            // check.
            if (party.MemberRoster?.TotalManCount <= 0)
                return false;

            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;

            if (party.BesiegerCamp != null)
                return false;

            if (IsResidentSettlementParty(party))
                return false;

            if (IsPartyMapRewriteClientOwnedOrPlayerAsset(party))
                return false;

            return true;
        }

        /// <summary>
        /// A party counts as resident by either its garrison/militia flag or its component type.
        /// </summary>
        private static bool IsResidentSettlementParty(MobileParty party)
        {
            if (party == null)
                return false;

            return party.IsGarrison ||
                party.IsMilitia ||
                party.PartyComponent is GarrisonPartyComponent ||
                party.PartyComponent is MilitiaPartyComponent;
        }

        /// <summary>
        /// Home settlement comes from the militia or garrison component, otherwise it is the
        /// party's current settlement.
        /// </summary>
        private static Settlement ResolveResidentSettlement(MobileParty party)
        {
            if (party == null)
                return null;
            if (party.PartyComponent is MilitiaPartyComponent militia)
                return militia.Settlement;
            if (party.PartyComponent is GarrisonPartyComponent garrison)
                return garrison.Settlement;
            return party.CurrentSettlement;
        }

        /// <summary>
        /// For a resident party that is neither in a settlement nor in a battle, moves it toward
        /// its home settlement and enters it inside a settlement authority scope. A failing
        /// pre-alignment is logged and the enter is still attempted; any other failure is logged
        /// and the party is left as is.
        /// </summary>
        private static void TryRepairResidentSettlementInvariant(MobileParty party, string source)
        {
            if (party.CurrentSettlement != null || party.MapEvent != null || party.Party?.MapEventSide != null)
                return;

            Settlement home = ResolveResidentSettlement(party);
            if (home == null)
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ResidentSettlementRepairSkipped party=" + (party.StringId ?? "none") +
                    " source=" + source + " reason=no-home component=" + (party.PartyComponent?.GetType().Name ?? "none"));
                return;
            }

            try
            {
                using (SettlementAuthority.BeginSettlementScope("PartyMapSyncRuntime.ResidentSettlementRepair"))
                {
                    try
                    {
                        party.SetMoveGoToSettlement(home, MobileParty.NavigationType.Default, false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ResidentSettlementRepair pre-align failed party=" + party.StringId + ": " + ex.Message);
                    }
                    EnterSettlementAction.ApplyForParty(party, home);
                }
                party.Party?.SetVisualAsDirty();
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ResidentSettlementRepair party=" + (party.StringId ?? "none") +
                    " source=" + source + " settlement=" + home.StringId + " component=" + (party.PartyComponent?.GetType().Name ?? "none"));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] ResidentSettlementRepairFailed party=" + (party.StringId ?? "none") +
                    " source=" + source + " settlement=" + home.StringId + " ex=" + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The first matching domain wins, in this order; an ordinary party rejected by the
        /// free-map test, for example one in a settlement, can still match the
        /// settlement-transition domain.
        /// </summary>
        private static PartyMapRewriteDomain GetPartyMapRewriteDomain(MobileParty party)
        {
            if (IsPartyMapRewriteCandidate(party))
                return PartyMapRewriteDomain.OrdinaryAiFreeMap;
            if (IsPartyMapRewriteLordFreeMapCandidate(party))
                return PartyMapRewriteDomain.LordFreeMap;
            if (IsPartyMapRewriteArmyFreeMapCandidate(party))
                return PartyMapRewriteDomain.ArmyFreeMap;
            if (IsPartyMapRewriteSettlementTransitionCandidate(party))
                return PartyMapRewriteDomain.OrdinaryAiSettlementTransition;
            return PartyMapRewriteDomain.NotOwned;
        }

        private static string GetPartyMapRewriteDomainReason(PartyMapRewriteDomain domain)
        {
            switch (domain)
            {
                case PartyMapRewriteDomain.OrdinaryAiFreeMap:
                    return "ordinary-ai-free-map";
                case PartyMapRewriteDomain.LordFreeMap:
                    return "lord-free-map";
                case PartyMapRewriteDomain.ArmyFreeMap:
                    return "army-free-map";
                case PartyMapRewriteDomain.OrdinaryAiSettlementTransition:
                    return "ordinary-ai-settlement-transition";
                default:
                    return "not-owned";
            }
        }

        private static bool IsPartyMapRewriteSafeFreeMapBehavior(AiBehavior behavior)
        {
            switch (behavior)
            {
                case AiBehavior.None:
                case AiBehavior.GoToPoint:
                case AiBehavior.FleeToPoint:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsPartyMapRewriteStoppedActivity(byte defaultBehavior, byte shortTermBehavior)
        {
            return IsPartyMapRewriteStoppedActivity((AiBehavior)defaultBehavior, (AiBehavior)shortTermBehavior);
        }

        private static bool IsPartyMapRewriteStoppedActivity(PartyMapSyncEntry entry)
        {
            return IsPartyMapRewriteStoppedActivity((AiBehavior)entry.DefaultBehavior, (AiBehavior)entry.ShortTermBehavior);
        }

        /// <summary>
        /// Stopped means both the default and the short-term behavior are None.
        /// </summary>
        private static bool IsPartyMapRewriteStoppedActivity(AiBehavior defaultBehavior, AiBehavior shortTermBehavior)
        {
            return defaultBehavior == AiBehavior.None &&
                   shortTermBehavior == AiBehavior.None;
        }

        /// <summary>
        /// Stopped, and with no party or settlement target of either kind.
        /// </summary>
        private static bool IsPartyMapRewriteStoppedPresentationCandidate(MobileParty party)
        {
            return IsPartyMapRewriteStoppedActivity(party.DefaultBehavior, party.ShortTermBehavior) &&
                   party.TargetParty == null &&
                   party.ShortTermTargetParty == null &&
                   party.TargetSettlement == null &&
                   party.ShortTermTargetSettlement == null;
        }

        private static bool IsPartyMapRewriteSafeSettlementBehavior(AiBehavior behavior)
        {
            switch (behavior)
            {
                case AiBehavior.None:
                case AiBehavior.GoToPoint:
                case AiBehavior.GoToSettlement:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A null settlement counts as acceptable, so empty settlement slots pass.
        /// </summary>
        private static bool IsPartyMapRewriteSafeSettlement(Settlement settlement)
        {
            if (settlement == null)
                return true;

            if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
                return false;

            if (settlement.IsUnderRaid || settlement.IsRaided)
                return false;

            if (settlement.Party?.MapEvent != null)
                return false;

            return true;
        }

        /// <summary>
        /// Client-side gate: structural checks only, without the host's behavior and target tests,
        /// so a client party whose local AI picked a different activity still accepts corrections.
        /// It does not apply while the local party is in a settlement.
        /// </summary>
        private static bool CanApplyPartyMapRewriteToClientParty(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteOrdinaryAiBaseCandidate(party) &&
                !IsPartyMapRewriteLordFreeMapClientApplyCandidate(party) &&
                !IsPartyMapRewriteArmyFreeMapClientApplyCandidate(party))
                return false;

            if (party.CurrentSettlement != null)
                return false;

            return true;
        }

        /// <summary>
        /// Settlement-transition entries only need the ordinary base checks, so the local party may
        /// be inside or outside a settlement.
        /// </summary>
        private static bool CanApplyPartyMapRewriteSettlementTransitionToClientParty(MobileParty party)
        {
            return IsPartyMapRewriteOrdinaryAiBaseCandidate(party);
        }

        /// <summary>
        /// Client counterpart of the lord domain check, without the free-map activity test.
        /// </summary>
        private static bool IsPartyMapRewriteLordFreeMapClientApplyCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteCommonAiBaseCandidate(party))
                return false;

            if (!(party.PartyComponent is LordPartyComponent))
                return false;

            if (party.LeaderHero == null || party.LeaderHero.IsHumanPlayerCharacter)
                return false;

            if (party.Army != null || party.AttachedTo != null || (party.AttachedParties?.Count ?? 0) > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Client counterpart of the army domain check, without the free-map activity test.
        /// </summary>
        private static bool IsPartyMapRewriteArmyFreeMapClientApplyCandidate(MobileParty party)
        {
            if (party == null)
                return false;

            if (!IsPartyMapRewriteCommonAiBaseCandidate(party))
                return false;

            if (!(party.PartyComponent is LordPartyComponent))
                return false;

            if (party.LeaderHero == null || party.LeaderHero.IsHumanPlayerCharacter)
                return false;

            if (party.Army == null)
                return false;

            if (party.AttachedTo != null ||
                (party.AttachedParties?.Count ?? 0) > 0 ||
                party.BesiegerCamp != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parties owned by a client or the player are excluded: those tracked by the authority
        /// registry, verified caravans, clan-mode war parties, lord companion parties and caravans
        /// owned by the main hero.
        /// </summary>
        private static bool IsPartyMapRewriteClientOwnedOrPlayerAsset(MobileParty party)
        {
            if (Authority.PartyRegistry.IsTracked(party))
                return true;

            if (PartyLookup.IsVerifiedCaravan(party))
                return true;

            if (WorldPartyRegistry.IsClanModeWarParty(party))
                return true;

            if (WorldPartyRegistry.IsLordCompanionParty(party))
                return true;

            if (party.PartyComponent is CaravanPartyComponent caravan && caravan.Owner == Hero.MainHero)
                return true;

            return false;
        }

        /// <summary>
        /// Free-map entry: no current settlement id, no targets, and safe free-map behaviors. An
        /// entry with HasCurrentSettlement set but an empty id still passes.
        /// </summary>
        private static bool IsPartyMapRewriteSafeIncomingEntry(PartyMapSyncEntry entry)
        {
            if (entry.HasCurrentSettlement && !string.IsNullOrEmpty(entry.CurrentSettlementId))
                return false;

            if (entry.HasTargetParty || entry.HasTargetSettlement)
                return false;

            if (!IsPartyMapRewriteSafeFreeMapBehavior((AiBehavior)entry.DefaultBehavior))
                return false;

            if (!IsPartyMapRewriteSafeFreeMapBehavior((AiBehavior)entry.ShortTermBehavior))
                return false;

            return true;
        }

        /// <summary>
        /// Example: an entry with HasCurrentSettlement and an empty id counts as a transition when
        /// the local party is still in a settlement, since applying it means leaving.
        /// </summary>
        private static bool IsPartyMapRewriteSettlementTransitionEntry(PartyMapSyncEntry entry, MobileParty party)
        {
            return (entry.HasCurrentSettlement && (!string.IsNullOrEmpty(entry.CurrentSettlementId) || party.CurrentSettlement != null)) ||
                   entry.HasTargetSettlement;
        }

        /// <summary>
        /// Transition entry: no party target; a target flag without an id fails; every named
        /// settlement must exist locally and be safe; behaviors among None, GoToPoint and
        /// GoToSettlement.
        /// </summary>
        private static bool IsPartyMapRewriteSafeSettlementIncomingEntry(PartyMapSyncEntry entry)
        {
            if (entry.HasTargetParty)
                return false;

            if (entry.HasTargetSettlement && string.IsNullOrEmpty(entry.TargetSettlementId))
                return false;

            if (entry.HasCurrentSettlement && !string.IsNullOrEmpty(entry.CurrentSettlementId))
            {
                var currentSettlement = Settlement.Find(entry.CurrentSettlementId);
                if (currentSettlement == null || !IsPartyMapRewriteSafeSettlement(currentSettlement))
                    return false;
            }

            if (entry.HasTargetSettlement)
            {
                var targetSettlement = ResolveTargetSettlement(entry.TargetSettlementId);
                if (targetSettlement == null || !IsPartyMapRewriteSafeSettlement(targetSettlement))
                    return false;
            }

            if (!IsPartyMapRewriteSafeSettlementBehavior((AiBehavior)entry.DefaultBehavior))
                return false;

            if (!IsPartyMapRewriteSafeSettlementBehavior((AiBehavior)entry.ShortTermBehavior))
                return false;

            return true;
        }

        /// <summary>
        /// Finds the local party for an entry: host key cache, then id cache, skipped for
        /// introductions so they resolve afresh, then structural identity through PartyResolver,
        /// then a campaign scan by id, then by leader hero id. Returns null when nothing matches.
        /// </summary>
        private MobileParty ResolvePartyMapRewriteParty(PartyMapSyncEntry entry)
        {
            MobileParty party;
            if (entry.PartyKey != 0 && _hostKeyToClientParty.TryGetValue(entry.PartyKey, out party))
                return party;

            if (!entry.IsIntroductionEntry && !string.IsNullOrEmpty(entry.PartyId) &&
                _hostIdToClientParty.TryGetValue(entry.PartyId, out var directPartyById))
            {
                return directPartyById;
            }

            if (Campaign.Current == null)
                return null;

            // Any identity field beyond the bare id allows the structural resolver to be tried.
            bool hasStructuralIdentity = entry.WorldPartySyncId != 0 ||
                entry.WorldPartyKind != 0 ||
                !string.IsNullOrEmpty(entry.LeaderHeroId) ||
                !string.IsNullOrEmpty(entry.CaravanOwnerHeroId) ||
                !string.IsNullOrEmpty(entry.CaravanHomeSettlementId) ||
                !string.IsNullOrEmpty(entry.VillageStringId) ||
                !string.IsNullOrEmpty(entry.MilitiaHomeSettlementId);
            if (hasStructuralIdentity)
            {
                PartyResolver.ResolutionResult identityResolution = PartyResolver.ResolveDetailed(
                    entry.WorldPartySyncId,
                    entry.WorldPartyKind,
                    entry.PartyId,
                    entry.LeaderHeroId,
                    entry.CaravanOwnerHeroId,
                    entry.CaravanHomeSettlementId,
                    entry.VillageStringId,
                    entry.MilitiaHomeSettlementId);
                if (identityResolution.ResolvedParty != null)
                    return identityResolution.ResolvedParty;
            }

            // The scan by id returns its result even when it is null, so the leader fallback below
            // runs only for entries without an id.
            if (!string.IsNullOrEmpty(entry.PartyId))
            {
                return Campaign.Current.MobileParties.FirstOrDefault(p =>
                    p.StringId == entry.PartyId);
            }

            if (!string.IsNullOrEmpty(entry.LeaderHeroId))
            {
                return Campaign.Current.MobileParties.FirstOrDefault(p =>
                    p.LeaderHero?.StringId == entry.LeaderHeroId);
            }

            return null;
        }

        /// <summary>
        /// Moves the local party into or out of the settlement the entry names. Returns true when
        /// nothing needs doing or the change succeeded, and false, with an on-screen and logged
        /// error, when a game action throws. An id that resolves to no settlement is treated as
        /// leaving.
        /// </summary>
        private bool ApplyPartyMapRewriteSettlementState(MobileParty party, PartyMapSyncEntry entry)
        {
            if (!entry.HasCurrentSettlement)
                return true;

            Settlement targetSettlement = string.IsNullOrEmpty(entry.CurrentSettlementId)
                ? null
                : Settlement.Find(entry.CurrentSettlementId);

            if (party.CurrentSettlement == targetSettlement)
                return true;

            // Resident parties are never made to leave; they are put back into their home
            // settlement instead.
            if (targetSettlement == null && IsResidentSettlementParty(party))
            {
                TryRepairResidentSettlementInvariant(party, "PartyMapSyncSettlementState");
                return true;
            }

            try
            {
                using (SettlementAuthority.BeginSettlementScope("PartyMapSyncRuntime.ApplyPartyMapRewriteSettlementState"))
                {
                    if (targetSettlement != null)
                    {
                        try
                        {
                            // Aligning the move target with the settlement first is best effort; a
                            // failure here is logged and the enter action still runs.
                            party.SetMoveGoToSettlement(targetSettlement, MobileParty.NavigationType.Default, false);
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog2.WriteLine("PartyMapSync SetMoveGoToSettlement failed party=" + party.StringId + ": " + ex.Message);
                        }
                        EnterSettlementAction.ApplyForParty(party, targetSettlement);
                    }
                    else
                    {
                        LeaveSettlementAction.ApplyForParty(party);
                    }
                }
                // Marks the visual dirty after either action so the map shows the new state.
                party.Party.SetVisualAsDirty();
                return true;
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("[BT] PartyMapSync: settlement error (" + party.StringId + "): " + ex.Message,
                        Colors.Red));
                DiagnosticLog2.WriteLine("PartyMapSync settlement apply failed party=" + party.StringId + ": " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the entry's behaviors to the local party, downgrading any behavior that needs a
        /// target the client cannot supply to GoToPoint and FleeToGate to FleeToPoint. A
        /// GoToSettlement with a resolvable target uses the game's own settlement move and returns
        /// early. Otherwise the party and settlement target fields are always nulled, so the party
        /// moves by its move target alone.
        /// </summary>
        private static void ApplyPartyMapRewriteActivity(
            MobileParty party,
            PartyMapSyncEntry entry)
        {
            if (party.Ai == null)
                return;

            AiBehavior defaultBehavior = (AiBehavior)entry.DefaultBehavior;
            AiBehavior shortTermBehavior = (AiBehavior)entry.ShortTermBehavior;

            // Stopped entries first put the party into hold mode; the behavior write below still
            // runs.
            if (IsPartyMapRewriteStoppedActivity(defaultBehavior, shortTermBehavior))
            {
                try
                {
                    party.SetMoveModeHold();
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("PartyMapSync SetMoveModeHold activity failed party=" + party.StringId + ": " + ex.Message);
                }
            }

            if (entry.HasTargetSettlement)
            {
                Settlement targetSettlement = ResolveTargetSettlement(entry.TargetSettlementId);
                if (targetSettlement != null &&
                    (defaultBehavior == AiBehavior.GoToSettlement || shortTermBehavior == AiBehavior.GoToSettlement))
                {
                    try
                    {
                        party.SetMoveGoToSettlement(targetSettlement, MobileParty.NavigationType.Default, false);
                        return;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.WriteLine("PartyMapSync SetMoveGoToSettlement activity failed party=" + party.StringId + " settlement=" + targetSettlement.StringId + ": " + ex.Message);
                    }
                }
            }

            // Party-targeting default behaviors survive only when the entry has a target party
            // that resolves locally.
            if (entry.HasTargetParty)
            {
                MobileParty targetParty = ResolveTargetParty(entry.TargetPartyId, entry.TargetPartyIsPlayer);
                if ((defaultBehavior == AiBehavior.GoAroundParty ||
                     defaultBehavior == AiBehavior.EngageParty ||
                     defaultBehavior == AiBehavior.EscortParty) && targetParty == null)
                {
                    defaultBehavior = AiBehavior.GoToPoint;
                }
            }
            else if (defaultBehavior == AiBehavior.GoAroundParty ||
                     defaultBehavior == AiBehavior.EngageParty ||
                     defaultBehavior == AiBehavior.EscortParty)
            {
                defaultBehavior = AiBehavior.GoToPoint;
            }

            // Settlement-targeting default behaviors survive only when the entry names a
            // settlement that exists locally.
            if (entry.HasTargetSettlement)
            {
                Settlement targetSettlement = ResolveTargetSettlement(entry.TargetSettlementId);
                if ((defaultBehavior == AiBehavior.DefendSettlement ||
                     defaultBehavior == AiBehavior.RaidSettlement ||
                     defaultBehavior == AiBehavior.BesiegeSettlement ||
                     defaultBehavior == AiBehavior.GoToSettlement ||
                     defaultBehavior == AiBehavior.PatrolAroundPoint) && targetSettlement == null)
                {
                    defaultBehavior = AiBehavior.GoToPoint;
                }
            }
            else if (defaultBehavior == AiBehavior.DefendSettlement ||
                     defaultBehavior == AiBehavior.RaidSettlement ||
                     defaultBehavior == AiBehavior.BesiegeSettlement ||
                     defaultBehavior == AiBehavior.GoToSettlement ||
                     defaultBehavior == AiBehavior.PatrolAroundPoint)
            {
                defaultBehavior = AiBehavior.GoToPoint;
            }

            // Short-term behaviors that need a target are always downgraded, whatever the entry
            // carries.
            if (shortTermBehavior == AiBehavior.EngageParty ||
                shortTermBehavior == AiBehavior.GoAroundParty ||
                shortTermBehavior == AiBehavior.EscortParty ||
                shortTermBehavior == AiBehavior.GoToSettlement ||
                shortTermBehavior == AiBehavior.DefendSettlement ||
                shortTermBehavior == AiBehavior.RaidSettlement ||
                shortTermBehavior == AiBehavior.BesiegeSettlement)
            {
                shortTermBehavior = AiBehavior.GoToPoint;
            }

            if (shortTermBehavior == AiBehavior.FleeToGate)
                shortTermBehavior = AiBehavior.FleeToPoint;

            // Private fields are set by reflection; a failure is logged and the interactable is
            // still cleared below.
            try
            {
                if (DefaultBehaviorField != null)
                    DefaultBehaviorField.SetValue(party, defaultBehavior);
                if (TargetPartyField != null)
                    TargetPartyField.SetValue(party, null);
                if (TargetSettlementField != null)
                    TargetSettlementField.SetValue(party, null);
                ShortTermBehaviorSetter?.Invoke(party, new object[] { shortTermBehavior });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("PartyMapSync behavior apply failed party=" + party.StringId + ": " + ex.Message);
            }

            party.Ai.AiBehaviorInteractable = null;
        }

        /// <summary>
        /// Sets the move target to the entry's target, or to its position when the entry is
        /// stopped, only if that point lies on the navmesh.
        /// </summary>
        private static void TrySetPartyMapRewriteMoveTarget(MobileParty party, PartyMapSyncEntry entry, IMapScene mapScene)
        {
            if (!entry.HasMoveTarget)
                return;

            var target = IsPartyMapRewriteStoppedActivity(entry)
                ? new Vec2(entry.X, entry.Y)
                : new Vec2(entry.MoveTargetX, entry.MoveTargetY);
            var faceResult = new CampaignVec2(target, true);
            if (mapScene.GetFaceIndex(ref faceResult).FaceIndex >= 0)
                party.MoveTargetPoint = faceResult;
        }

        /// <summary>
        /// Pins move and next target to the corrected position, drops the bearing override, and
        /// collapses any interpolation onto that point so ClientTick holds the party still there.
        /// </summary>
        private void ApplyPartyMapRewriteStoppedPresentation(MobileParty party, CampaignVec2 authoritativePosition)
        {
            party.MoveTargetPoint = authoritativePosition;
            party.NextTargetPosition = authoritativePosition;
            _clientBearingByParty.Remove(party.StringId);
            if (_interpByParty.TryGetValue(party.StringId, out var state))
            {
                var authoritative = authoritativePosition.ToVec2();
                state.FromSample = new PartyMapSyncRuntime.TimedPosition(authoritative.x, authoritative.y);
                state.ToSample = new PartyMapSyncRuntime.TimedPosition(authoritative.x, authoritative.y);
                state.LastPosition = authoritative;
                state.LerpDirection = null;
                state.SmoothedBearing = null;
            }
            TryApplyClientMapVisualPosition(party);
        }

        /// <summary>
        /// Hands a released party back to the legacy path, then, unless it is battle-guarded or in
        /// a settlement, places it once at the host's position without interpolation and applies
        /// its move target and activity.
        /// </summary>
        private void ApplyPartyMapRewriteReleaseEntry(MobileParty party, PartyMapSyncEntry entry, IMapScene mapScene)
        {
            ReleasePartyMapRewriteOwnershipToLegacy(party, "host-domain-exit");
            _lastSeenByParty[party.StringId] = DateTime.UtcNow;

            if (ShouldSuppressBattleTrackedMutation(party, "PartyMapSyncRelease"))
                return;

            if (party.CurrentSettlement != null)
                return;

            var faceResult = new CampaignVec2(new Vec2(entry.X, entry.Y), true);
            // An off-mesh position leaves the party where it is, but target and activity are still
            // applied.
            if (mapScene.GetFaceIndex(ref faceResult).FaceIndex >= 0)
                party.Position = faceResult;

            TrySetPartyMapRewriteMoveTarget(party, entry, mapScene);
            ApplyPartyMapRewriteActivity(party, entry);
            RecoverPartyMapRewriteVisibility(party, entry);

            try { party.Ai?.SetDoNotMakeNewDecisions(true); } catch (Exception ex) { DiagnosticLog2.WriteLine("PartyMapSync release SetDoNotMakeNewDecisions failed party=" + party.StringId + ": " + ex.Message); }
        }

        /// <summary>
        /// One-shot: only a party whose battle guard was cleared by map sync is made visible again,
        /// and only once; the marker is consumed even when the party was already visible.
        /// </summary>
        private void RecoverPartyMapRewriteVisibility(MobileParty party, PartyMapSyncEntry entry)
        {
            if (party == null || party == MobileParty.MainParty)
                return;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return;
            if (!_partyMapRewriteStaleGuardRecoveredParties.Remove(party.StringId))
                return;

            bool visibilityChanged = false;
            try
            {
                if (!party.IsVisible)
                {
                    party.IsVisible = true;
                    visibilityChanged = true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("PartyMapSync visibility recovery failed party=" + party.StringId + ": " + ex.Message);
            }

            if (!visibilityChanged)
                return;

            try { party.Party?.SetVisualAsDirty(); } catch (Exception ex) { DiagnosticLog2.WriteLine("PartyMapSync visibility dirty failed party=" + party.StringId + ": " + ex.Message); }
            DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] BadStateRecovered party=" + party.StringId + " " +
                "action=restore-visible " +
                "path=PartyMapSyncBatch " +
                "epoch=" + entry.ActivityEpoch + " seq=" + entry.CorrectionSequence);
        }

        /// <summary>
        /// Shared recorder for decision and reason; empty ids are ignored.
        /// </summary>
        internal void RecordPartyMapRewriteApplyDecision(string partyId, string decision, string reason)
        {
            if (string.IsNullOrEmpty(partyId))
                return;

            _partyMapRewriteLastCanApplyDecisionByParty[partyId] = decision;
            _partyMapRewriteLastCanApplyReasonByParty[partyId] = reason;
        }

        /// <summary>
        /// Records that a legacy AI position update was set aside because the rewrite owns the
        /// party.
        /// </summary>
        internal void RecordLegacyAiPositionIgnored(string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
                return;

            RecordPartyMapRewriteApplyDecision(partyId, "defer", "active-party-map-rewrite-owner");
            _partyMapRewriteInterpolationModeByParty[partyId] = "rewrite-owned:legacy-ai-ignored";
        }

        /// <summary>
        /// True while the client holds any rewrite ownership marker for the party and the host has
        /// not released it.
        /// </summary>
        internal bool ShouldIgnoreLegacyAiPositionForActivePartyMapRewriteOwner(MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return false;

            string partyId = party.StringId;
            if (_partyMapRewriteReleasedToLegacyByParty.ContainsKey(partyId))
                return false;

            return _partyMapRewriteActivityEpochByParty.ContainsKey(partyId) ||
                _partyMapRewriteCorrectionSequenceByParty.ContainsKey(partyId) ||
                _partyMapRewriteAuthoritativeMoveTargetByParty.ContainsKey(partyId) ||
                _partyMapRewriteAuthoritativePositionByParty.ContainsKey(partyId);
        }

        /// <summary>
        /// Client-side release: records the reason and clears the ownership markers, telemetry,
        /// probe focus and interpolation. Mode and decision are set to legacy values rather than
        /// removed, so diagnostics still show the release.
        /// </summary>
        private void ReleasePartyMapRewriteOwnershipToLegacy(MobileParty party, string reason)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return;

            string partyId = party.StringId;
            _partyMapRewriteReleasedToLegacyByParty[partyId] = reason;
            _partyMapRewriteActivityEpochByParty.Remove(partyId);
            _partyMapRewriteCorrectionSequenceByParty.Remove(partyId);
            _partyMapRewriteCorrectionUtcByParty.Remove(partyId);
            _partyMapRewriteLastTierByParty.Remove(partyId);
            _partyMapRewriteLastSampleIntervalByParty.Remove(partyId);
            _partyMapRewriteAuthoritativeMoveTargetByParty.Remove(partyId);
            _partyMapRewriteAuthoritativePositionByParty.Remove(partyId);
            _partyMapRewriteClientPartyById.Remove(partyId);
            _partyMapRewriteLastTargetChangedByParty.Remove(partyId);
            _partyMapRewriteTargetChangeCountByParty.Remove(partyId);
            _partyMapRewriteInterpolationModeByParty[partyId] = "legacy-release";
            _partyMapRewriteLastCanApplyDecisionByParty[partyId] = "legacy";
            _partyMapRewriteLastCanApplyReasonByParty[partyId] = reason;
            _headingProbeLastByParty.Remove(partyId);
            if (string.Equals(_headingProbeFocusPartyId, partyId, StringComparison.Ordinal))
                _headingProbeFocusPartyId = "";
            ClearInterpState(partyId);
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// Per client tick: presentation maintenance first, then each interpolated party is
        /// advanced along its lerp and its bearing updated. Parties to drop are collected and
        /// removed after the loop, because a Dictionary cannot be modified while it is enumerated.
        /// </summary>
        private void ClientTick()
        {
            if (Campaign.Current == null) return;

            bool perfProfiling = PerfProbe.IsEnabled();
            long perfTickStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            if (_tiers == null)
            {
                _tiers = BandTable.CreateBands(Campaign.MapDiagonal);
            }

            var map = Campaign.Current.MapSceneWrapper;
            if (map == null) return;

            var mainParty = MobileParty.MainParty;
            var mainPos = mainParty != null ? mainParty.Position.ToVec2() : Vec2.Zero;
            var now = DateTime.UtcNow;
            if (perfProfiling)
                PerfProbe.RecordElapsed(perfTickStart, _interpByParty.Count, "ClientTick.Setup", "interp=" + _interpByParty.Count + " rewriteTargets=" + _partyMapRewriteAuthoritativeMoveTargetByParty.Count);

            long perfPresentationStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            MaintainPartyMapRewriteClientPresentation(map);
            if (perfProfiling)
                PerfProbe.RecordElapsed(perfPresentationStart, _partyMapRewriteAuthoritativeMoveTargetByParty.Count, "ClientTick.MaintainPresentation", "");

            // With no interpolations pending, only maintenance runs this tick.
            if (_interpByParty.Count == 0)
                return;

            var removals = new List<string>();
            int visited = 0;
            int resolveMisses = 0;
            int removed = 0;
            int faceChecks = 0;
            int visualWrites = 0;
            int presentationWrites = 0;
            int bearingWrites = 0;
            long resolveMs = 0;
            long tierMs = 0;
            long faceMs = 0;
            long visualMs = 0;
            long presentationMs = 0;
            long bearingMs = 0;
            long interpLoopStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            foreach (var pair in _interpByParty)
            {
                if (perfProfiling)
                    visited++;
                var partyId = pair.Key;
                var state = pair.Value;
                long part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                TryResolvePartyMapRewriteClientParty(partyId, out var party);
                if (perfProfiling)
                    resolveMs += PerfProbe.ElapsedSince(part);
                if (party == null)
                {
                    if (perfProfiling)
                        resolveMisses++;
                    removals.Add(partyId);
                    continue;
                }

                if (party == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    removals.Add(partyId);
                    continue;
                }

                // Parties in a settlement or battle stop interpolating.
                if (party.CurrentSettlement != null || party.MapEvent != null)
                {
                    removals.Add(partyId);
                    continue;
                }

                // State without both samples is kept but does not move the party.
                if (!state.FromSample.HasValue || !state.ToSample.HasValue) continue;

                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                int tier = GetTierForPosition(mainParty, mainPos, party.Position.X, party.Position.Y);
                if (perfProfiling)
                    tierMs += PerfProbe.ElapsedSince(part);
                // Far parties, with a band index above 1, keep interpolating only while the
                // rewrite owns them; otherwise their interpolation is dropped.
                bool rewriteOwnerCanMutate =
                    CanApplyPartyMapRewriteToClientParty(party) &&
                    _partyMapRewriteAuthoritativePositionByParty.ContainsKey(partyId);
                if (tier > 1 && !rewriteOwnerCanMutate)
                {
                    removals.Add(partyId);
                    continue;
                }

                var fromSample = state.FromSample.Value;
                var toSample = state.ToSample.Value;
                float prevX = fromSample.X;
                float prevY = fromSample.Y;
                float nextX = toSample.X;
                float nextY = toSample.Y;
                // ratio is the time since the To sample divided by the segment length, clamped to
                // [0, 1.1]. A catch-up lerp stamps From at now minus the segment and To at now, so
                // the party starts at From, reaches To one segment later and may run 10% beyond
                // it. Example: a 0.5 s segment, 0.25 s in, gives ratio 0.5, halfway. A collapsed
                // sample pair gives ratio 1, holding the target.
                double total = (toSample.Timestamp - fromSample.Timestamp).TotalSeconds;
                double elapsed = (now - toSample.Timestamp).TotalSeconds;
                float ratio = total < 0.001 ? 1f : (float)Math.Min(Math.Max(elapsed / total, 0.0), 1.1);
                float x = prevX + (nextX - prevX) * ratio;
                float y = prevY + (nextY - prevY) * ratio;

                // An interpolated point off the navmesh is skipped for this tick, leaving the
                // party where it was.
                var newPos = new CampaignVec2(new Vec2(x, y), true);
                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                var faceResult = map.GetFaceIndex(ref newPos);
                if (perfProfiling)
                {
                    faceMs += PerfProbe.ElapsedSince(part);
                    faceChecks++;
                }
                if (faceResult.FaceIndex >= 0)
                {
                    party.Position = newPos;
                    part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                    // The visual frame is pushed right after the position so the rendered entity
                    // follows it.
                    TryApplyClientMapVisualPosition(party);
                    if (perfProfiling)
                    {
                        visualMs += PerfProbe.ElapsedSince(part);
                        visualWrites++;
                    }

                    if (TryComputeDesiredDir(party, state, newPos.ToVec2(), out var dir))
                    {
                        // Rewrite-owned parties with an authoritative target get smoothed
                        // presentation with a beacon target.
                        if (CanApplyPartyMapRewriteToClientParty(party) && state.AuthoritativeMoveTarget.HasValue)
                        {
                            part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                            ApplyPartyMapRewritePresentation(party, state, dir, newPos.ToVec2());
                            if (perfProfiling)
                            {
                                presentationMs += PerfProbe.ElapsedSince(part);
                                presentationWrites++;
                            }
                        }
                        else
                        {
                            // Other parties only get the raw direction as bearing and a next
                            // target one unit ahead.
                            part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                            _clientBearingByParty[party.StringId] = dir;
                            ApplyPartyBearing(party, dir, newPos.ToVec2());
                            if (perfProfiling)
                            {
                                bearingMs += PerfProbe.ElapsedSince(part);
                                bearingWrites++;
                            }
                        }
                        part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                        TryApplyClientMapVisualPosition(party);
                        if (perfProfiling)
                        {
                            visualMs += PerfProbe.ElapsedSince(part);
                            visualWrites++;
                        }
                    }
                }
            }

            if (perfProfiling)
            {
                PerfProbe.RecordElapsed(interpLoopStart, visited, "ClientTick.InterpLoop", "visited=" + visited + " removals=" + removals.Count + " resolveMiss=" + resolveMisses + " faceChecks=" + faceChecks + " visualWrites=" + visualWrites + " presentationWrites=" + presentationWrites + " bearingWrites=" + bearingWrites);
                PerfProbe.RecordTiming(resolveMs, visited, "ClientTick.InterpResolve", "");
                PerfProbe.RecordTiming(tierMs, visited, "ClientTick.InterpTier", "");
                PerfProbe.RecordTiming(faceMs, faceChecks, "ClientTick.InterpFace", "");
                PerfProbe.RecordTiming(visualMs, visualWrites, "ClientTick.InterpVisual", "");
                PerfProbe.RecordTiming(presentationMs, presentationWrites, "ClientTick.InterpPresentation", "");
                PerfProbe.RecordTiming(bearingMs, bearingWrites, "ClientTick.InterpBearing", "");
            }

            long perfRemovalStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            foreach (var partyId in removals)
            {
                ClearInterpState(partyId);
                if (perfProfiling)
                    removed++;
            }
            if (perfProfiling)
                PerfProbe.RecordElapsed(perfRemovalStart, removed, "ClientTick.InterpRemovals", "");
        }

        /// <summary>
        /// Steers rewrite-owned free-map parties that ClientTick is not interpolating. Stopped
        /// parties get their targets pinned to their position. The rest are kept from making AI
        /// decisions, pulled back when they drift beyond 0.85 units of the authoritative position,
        /// and given a bearing and a beacon target toward the authoritative move target.
        /// </summary>
        private void MaintainPartyMapRewriteClientPresentation(IMapScene mapScene)
        {
            if (Campaign.Current == null)
                return;
            bool perfProfiling = PerfProbe.IsEnabled();
            long perfSnapshotStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            // Iterates over a snapshot list, not the live dictionary.
            var targetList = _partyMapRewriteAuthoritativeMoveTargetByParty.ToList();
            if (perfProfiling)
                PerfProbe.RecordElapsed(perfSnapshotStart, targetList.Count, "MaintainPresentation.Snapshot", "targets=" + targetList.Count);

            int visited = 0;
            int resolveMisses = 0;
            int canApplyMisses = 0;
            int stopped = 0;
            int interpOwned = 0;
            int driftChecks = 0;
            int aiDecisionGuards = 0;
            int driftClamps = 0;
            int faceChecks = 0;
            int bearingWrites = 0;
            int targetWrites = 0;
            long perfResolveMs = 0;
            long perfCanApplyMs = 0;
            long perfAiDecisionMs = 0;
            long perfDriftMs = 0;
            long perfFaceMs = 0;
            long perfBearingMs = 0;
            long perfTargetMs = 0;
            long perfLoopStart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
            foreach (var pair in targetList)
            {
                if (perfProfiling)
                    visited++;
                var partyId = pair.Key;
                long part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                TryResolvePartyMapRewriteClientParty(partyId, out var party);
                if (perfProfiling)
                    perfResolveMs += PerfProbe.ElapsedSince(part);
                if (party == null)
                {
                    if (perfProfiling)
                        resolveMisses++;
                    continue;
                }

                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                bool canApply = CanApplyPartyMapRewriteToClientParty(party);
                if (perfProfiling)
                    perfCanApplyMs += PerfProbe.ElapsedSince(part);
                if (!canApply)
                {
                    if (perfProfiling)
                        canApplyMisses++;
                    continue;
                }
                if (party.CurrentSettlement != null || party.MapEvent != null)
                    continue;
                if (party.Party?.MapEventSide != null)
                    continue;

                if (IsPartyMapRewriteStoppedActivity(party.DefaultBehavior, party.ShortTermBehavior))
                {
                    if (perfProfiling)
                        stopped++;
                    var stoppedTarget = new CampaignVec2(party.Position.ToVec2(), party.Position.IsOnLand);
                    party.MoveTargetPoint = stoppedTarget;
                    party.NextTargetPosition = stoppedTarget;
                    _clientBearingByParty.Remove(partyId);
                    _partyMapRewriteInterpolationModeByParty[partyId] = "snap-maintenance-stopped";
                    continue;
                }

                // Parties with interpolation state are driven by ClientTick instead.
                if (_interpByParty.ContainsKey(partyId))
                {
                    if (perfProfiling)
                        interpOwned++;
                    continue;
                }

                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                try
                {
                    party.Ai?.SetDoNotMakeNewDecisions(true);
                    if (perfProfiling)
                        aiDecisionGuards++;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("PartyMapSync maintenance SetDoNotMakeNewDecisions failed party=" + party.StringId + ": " + ex.Message);
                }
                if (perfProfiling)
                    perfAiDecisionMs += PerfProbe.ElapsedSince(part);

                if (_partyMapRewriteAuthoritativePositionByParty.TryGetValue(partyId, out var authoritative))
                {
                    if (perfProfiling)
                        driftChecks++;
                    part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                    // Squared comparison: 0.85² is 0.7225.
                    if ((party.Position.ToVec2() - authoritative).LengthSquared > PartyMapRewriteClientDriftClampDistance * PartyMapRewriteClientDriftClampDistance)
                    {
                        var clamp = new CampaignVec2(authoritative, party.Position.IsOnLand);
                        long perfFacePart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                        if (mapScene.GetFaceIndex(ref clamp).FaceIndex >= 0)
                        {
                            party.Position = clamp;
                            if (perfProfiling)
                                driftClamps++;
                        }
                        if (perfProfiling)
                        {
                            perfFaceMs += PerfProbe.ElapsedSince(perfFacePart);
                            faceChecks++;
                        }
                    }
                    if (perfProfiling)
                        perfDriftMs += PerfProbe.ElapsedSince(part);
                }

                Vec2 currentPos = party.Position.ToVec2();
                Vec2 desiredTarget = pair.Value;
                Vec2 delta = desiredTarget - currentPos;
                // Closer than 0.01 units to the target: nothing to steer.
                if (delta.LengthSquared <= 0.0001f)
                    continue;

                float distance = (float)Math.Sqrt(Math.Max(delta.LengthSquared, 0f));
                // Within 0.35 units, the party's targets become the authoritative target itself,
                // if it lies on the navmesh.
                if (distance <= PartyMapRewriteBeaconMinDistance)
                {
                    var arrived = new CampaignVec2(desiredTarget, party.Position.IsOnLand);
                    if (mapScene.GetFaceIndex(ref arrived).FaceIndex >= 0)
                    {
                        party.MoveTargetPoint = arrived;
                        party.NextTargetPosition = arrived;
                    }
                    _partyMapRewriteInterpolationModeByParty[partyId] = "snap-maintenance-arrived";
                    continue;
                }

                Vec2 dir = delta.Normalized();
                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                ApplyPartyBearing(party, dir, currentPos);
                _clientBearingByParty[partyId] = dir;
                if (perfProfiling)
                {
                    perfBearingMs += PerfProbe.ElapsedSince(part);
                    bearingWrites++;
                }

                // Beacon distance is the remaining distance clamped to [0.35, 1.35]. Example: 5
                // units away puts the beacon 1.35 ahead; 0.8 away puts it at the target.
                float beaconDistance = Math.Min(Math.Max(distance, PartyMapRewriteBeaconMinDistance), PartyMapRewriteBeaconMaxDistance);
                var beacon = currentPos + dir * beaconDistance;
                var beaconTarget = new CampaignVec2(beacon, party.Position.IsOnLand);
                part = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                var facePart = perfProfiling ? PerfProbe.StartTimestamp() : 0;
                if (mapScene.GetFaceIndex(ref beaconTarget).FaceIndex >= 0)
                {
                    party.MoveTargetPoint = beaconTarget;
                    party.NextTargetPosition = beaconTarget;
                    if (perfProfiling)
                        targetWrites++;
                }
                if (perfProfiling)
                {
                    perfFaceMs += PerfProbe.ElapsedSince(facePart);
                    faceChecks++;
                    perfTargetMs += PerfProbe.ElapsedSince(part);
                }
                _partyMapRewriteInterpolationModeByParty[partyId] = "snap-maintenance";
            }

            if (perfProfiling)
            {
                PerfProbe.RecordElapsed(perfLoopStart, visited, "MaintainPresentation.Loop", "visited=" + visited + " resolveMiss=" + resolveMisses + " canApplyMiss=" + canApplyMisses + " stopped=" + stopped + " interpOwned=" + interpOwned + " driftChecks=" + driftChecks + " driftClamps=" + driftClamps + " faceChecks=" + faceChecks + " aiWrites=" + aiDecisionGuards + " bearingWrites=" + bearingWrites + " targetWrites=" + targetWrites);
                PerfProbe.RecordTiming(perfResolveMs, visited, "MaintainPresentation.Resolve", "");
                PerfProbe.RecordTiming(perfCanApplyMs, visited, "MaintainPresentation.CanApply", "");
                PerfProbe.RecordTiming(perfAiDecisionMs, aiDecisionGuards, "MaintainPresentation.AiDecisionGuard", "");
                PerfProbe.RecordTiming(perfDriftMs, driftChecks, "MaintainPresentation.DriftClamp", "");
                PerfProbe.RecordTiming(perfFaceMs, faceChecks, "MaintainPresentation.Face", "");
                PerfProbe.RecordTiming(perfBearingMs, bearingWrites, "MaintainPresentation.Bearing", "");
                PerfProbe.RecordTiming(perfTargetMs, targetWrites, "MaintainPresentation.TargetWrite", "");
            }
        }

        /// <summary>
        /// Band index of a point relative to the main party: 0 before bands exist, and the farthest
        /// band when there is no main party.
        /// </summary>
        private int GetTierForPosition(MobileParty mainParty, Vec2 mainPos, float x, float y)
        {
            if (_tiers == null)
                return 0;
            if (mainParty == null)
                return _tiers.Length - 1;
            var lod = new Vec2(x, y) - mainPos;
            return BandTable.FindBandIndex(lod.LengthSquared, _tiers);
        }

        private InterpState GetOrCreateInterpState(string partyId)
        {
            InterpState state;
            if (!_interpByParty.TryGetValue(partyId, out state))
            {
                state = new InterpState();
                _interpByParty[partyId] = state;
            }
            return state;
        }

        /// <summary>
        /// Turns an authoritative position into interpolation state for ClientTick. Stopped parties
        /// and corrections more than 8 units away jump at once; corrections within 0.01 units only
        /// reset the samples; anything else becomes a catch-up lerp from the current position.
        /// </summary>
        private void ApplyPositionCorrectionLerpState(
            MobileParty party,
            CampaignVec2 authoritativePosition,
            Vec2? authoritativeMoveTarget,
            bool stoppedPresentation,
            double sampleIntervalSeconds,
            out string interpolationMode)
        {
            Vec2 start = party.Position.ToVec2();
            Vec2 target = authoritativePosition.ToVec2();
            Vec2 delta = target - start;
            var state = GetOrCreateInterpState(party.StringId);
            state.AuthoritativeMoveTarget = authoritativeMoveTarget;

            if (stoppedPresentation)
            {
                party.Position = authoritativePosition;
                var sample = new PartyMapSyncRuntime.TimedPosition(target.x, target.y);
                state.FromSample = sample;
                state.ToSample = sample;
                state.LastPosition = target;
                state.LerpDirection = null;
                state.SmoothedBearing = null;
                interpolationMode = "snap-stopped";
                return;
            }

            if (delta.LengthSquared > PartyMapRewriteHardSnapDistance * PartyMapRewriteHardSnapDistance)
            {
                party.Position = authoritativePosition;
                var sample = new PartyMapSyncRuntime.TimedPosition(target.x, target.y);
                state.FromSample = sample;
                state.ToSample = sample;
                state.LastPosition = target;
                state.LerpDirection = null;
                state.SmoothedBearing = null;
                interpolationMode = "snap-hard";
                return;
            }

            // Already there: the samples collapse onto the target while the smoothed bearing is
            // kept.
            if (delta.LengthSquared <= 0.0001f)
            {
                var sample = new PartyMapSyncRuntime.TimedPosition(target.x, target.y);
                state.FromSample = sample;
                state.ToSample = sample;
                state.LastPosition = target;
                state.LerpDirection = null;
                interpolationMode = "lerp-arrived";
                return;
            }

            // The segment is the measured correction interval clamped to [0.35, 1.25] s, with 0.35
            // when none was measured. Examples: 0 gives 0.35, 0.6 stays 0.6, 2.0 gives 1.25.
            double segmentSeconds = sampleIntervalSeconds > 0.001
                ? sampleIntervalSeconds
                : PartyMapRewriteMinLerpSeconds;
            segmentSeconds = Math.Min(PartyMapRewriteMaxLerpSeconds, Math.Max(PartyMapRewriteMinLerpSeconds, segmentSeconds));
            var now = DateTime.UtcNow;
            // From is backdated by one segment so that the ratio in ClientTick starts at 0 and
            // reaches 1 exactly one segment later.
            state.FromSample = new PartyMapSyncRuntime.TimedPosition(start.x, start.y, now - TimeSpan.FromSeconds(segmentSeconds));
            state.ToSample = new PartyMapSyncRuntime.TimedPosition(target.x, target.y, now);
            state.LastPosition = start;
            // The lerp direction drives the bearing for as long as this lerp lasts.
            state.LerpDirection = delta.Normalized();
            interpolationMode = "lerp-catchup";
        }

        /// <summary>
        /// Drops both the interpolation and the stored bearing; a dropped party is no longer moved
        /// by ClientTick.
        /// </summary>
        private void ClearInterpState(string partyId)
        {
            _interpByParty.Remove(partyId);
            _clientBearingByParty.Remove(partyId);
        }

        /// <summary>
        /// Resolves a party id to an active local party through the cache; a cached party that is
        /// inactive or has a different id is evicted and the campaign is scanned again. A
        /// performance switch bypasses the cache entirely.
        /// </summary>
        private bool TryResolvePartyMapRewriteClientParty(string partyId, out MobileParty party)
        {
            party = null;
            if (string.IsNullOrEmpty(partyId) || Campaign.Current == null) return false;

            if (CoopSession.DisablePartyMapClientPartyCacheForPerf)
            {
                party = Campaign.Current.MobileParties.FirstOrDefault(p => string.Equals(p.StringId, partyId, StringComparison.Ordinal));
                return party != null;
            }

            MobileParty cached;
            if (_partyMapRewriteClientPartyById.TryGetValue(partyId, out cached))
            {
                if (IsValidCachedPartyMapRewriteClientParty(cached, partyId))
                {
                    party = cached;
                    return true;
                }
                _partyMapRewriteClientPartyById.Remove(partyId);
            }

            party = Campaign.Current.MobileParties.FirstOrDefault(p => string.Equals(p.StringId, partyId, StringComparison.Ordinal));
            if (!IsValidCachedPartyMapRewriteClientParty(party, partyId))
            {
                party = null;
                return false;
            }

            _partyMapRewriteClientPartyById[partyId] = party;
            return true;
        }

        private static bool IsValidCachedPartyMapRewriteClientParty(MobileParty party, string partyId)
        {
            return party != null &&
                party.IsActive &&
                party.Party?.IsActive == true &&
                string.Equals(party.StringId, partyId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Client only: copies the visual's computed position into its strategic entity's frame, so
        /// the map model moves within the same frame.
        /// </summary>
        private static void TryApplyClientMapVisualPosition(MobileParty party)
        {
            if (!CoopSession.IsClient || party?.Party == null)
                return;

            try
            {
                MobilePartyVisual visual = MobilePartyVisualManager.Current?.GetVisualOfEntity(party.Party) as MobilePartyVisual;
                GameEntity entity = visual?.StrategicEntity;
                if (visual == null || entity == null)
                    return;

                MatrixFrame frame = entity.GetFrame();
                frame.origin = visual.GetVisualPosition();
                entity.SetFrame(ref frame, true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] VisualFrameApply failed party=" + party.StringId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Diagnostic run only in test mode or with verbose logging: each tick writes one JSON line
        /// for one moving looter party, with its position, targets, bearing, render direction and
        /// per-tick deltas.
        /// </summary>
        private void TickPartyHeadingProbe()
        {
            if (Campaign.Current == null || (!CoopSession.IsTestMode && !CoopSession.EnableVerboseLogging))
                return;

            MobileParty party = ResolveHeadingProbeParty();
            if (party == null)
                return;

            string role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo";
            DateTime now = DateTime.UtcNow;
            Vec2 position = party.Position.ToVec2();
            Vec2 moveTarget = party.MoveTargetPoint.ToVec2();
            Vec2 authoritativeTarget = CoopSession.IsHost
                ? moveTarget
                : _partyMapRewriteAuthoritativeMoveTargetByParty.TryGetValue(party.StringId, out var storedTarget) ? storedTarget : moveTarget;
            Vec2 toTarget = authoritativeTarget - position;
            Vec2 targetHeading = toTarget.LengthSquared > 0.0001f ? toTarget.Normalized() : party.Bearing;
            Vec2 bearing = party.Bearing;
            Vec2 nextTarget = party.NextTargetPosition.ToVec2();
            _clientBearingByParty.TryGetValue(party.StringId, out var renderDirection);
            _partyMapRewriteInterpolationModeByParty.TryGetValue(party.StringId, out var interpolationMode);
            _partyMapRewriteLastTierByParty.TryGetValue(party.StringId, out var tier);
            _partyMapRewriteCorrectionSequenceByParty.TryGetValue(party.StringId, out var correctionSequence);
            _partyMapRewriteActivityEpochByParty.TryGetValue(party.StringId, out var activityEpoch);
            double correctionAgeSeconds = _partyMapRewriteCorrectionUtcByParty.TryGetValue(party.StringId, out var correctionUtc)
                ? (now - correctionUtc).TotalSeconds
                : 0.0;
            double dtSeconds = 0.0;
            double positionStep = 0.0;
            string motionX = "";
            string motionY = "";
            double bearingDeltaDeg = 0.0;
            double targetHeadingDeltaDeg = 0.0;
            // Angle in degrees, 0 to 180, between the bearing and the direction to the
            // authoritative target.
            double bearingVsTargetDeg = Math.Abs(DeltaAngleDeg(AngleDeg(bearing), AngleDeg(targetHeading)));
            // Deltas need a previous reading; a party's first reading logs zeros and empty motion
            // fields.
            if (_headingProbeLastByParty.TryGetValue(party.StringId, out var previous))
            {
                dtSeconds = Math.Max((now - previous.Timestamp).TotalSeconds, 0.0);
                Vec2 step = position - previous.Position;
                positionStep = Math.Sqrt(step.LengthSquared);
                if (step.LengthSquared > 1e-06f)
                {
                    Vec2 motion = step.Normalized();
                    motionX = FormatFloat(motion.x);
                    motionY = FormatFloat(motion.y);
                }
                bearingDeltaDeg = Math.Abs(DeltaAngleDeg(AngleDeg(previous.Bearing), AngleDeg(bearing)));
                targetHeadingDeltaDeg = Math.Abs(DeltaAngleDeg(AngleDeg(previous.TargetHeading), AngleDeg(targetHeading)));
            }

            _headingProbeLastByParty[party.StringId] = new HeadingProbeSample
            {
                Timestamp = now,
                Position = position,
                Bearing = bearing,
                TargetHeading = targetHeading
            };

            string line = "{" +
                Json("utc", now.ToString("O")) + "," +
                Json("role", role) + "," +
                Json("partyId", party.StringId) + "," +
                Json("focusPartyId", _headingProbeFocusPartyId) + "," +
                Json("componentKind", party.PartyComponent?.GetType().Name ?? "") + "," +
                Json("defaultBehavior", party.DefaultBehavior.ToString()) + "," +
                Json("shortTermBehavior", party.ShortTermBehavior.ToString()) + "," +
                Json("interpolationMode", interpolationMode ?? "") + "," +
                JsonNumber("tier", tier) + "," +
                JsonNumber("activityEpoch", activityEpoch) + "," +
                JsonNumber("correctionSequence", correctionSequence) + "," +
                JsonNumber("dtSeconds", dtSeconds) + "," +
                JsonNumber("positionStep", positionStep) + "," +
                JsonNumber("x", position.x) + "," +
                JsonNumber("y", position.y) + "," +
                JsonNumber("moveTargetX", moveTarget.x) + "," +
                JsonNumber("moveTargetY", moveTarget.y) + "," +
                JsonNumber("authoritativeTargetX", authoritativeTarget.x) + "," +
                JsonNumber("authoritativeTargetY", authoritativeTarget.y) + "," +
                JsonNumber("nextTargetX", nextTarget.x) + "," +
                JsonNumber("nextTargetY", nextTarget.y) + "," +
                JsonNumber("bearingX", bearing.x) + "," +
                JsonNumber("bearingY", bearing.y) + "," +
                JsonNumber("targetHeadingX", targetHeading.x) + "," +
                JsonNumber("targetHeadingY", targetHeading.y) + "," +
                Json("motionX", motionX) + "," +
                Json("motionY", motionY) + "," +
                JsonNumber("renderDirectionX", renderDirection.x) + "," +
                JsonNumber("renderDirectionY", renderDirection.y) + "," +
                JsonNumber("bearingDeltaDeg", bearingDeltaDeg) + "," +
                JsonNumber("targetHeadingDeltaDeg", targetHeadingDeltaDeg) + "," +
                JsonNumber("bearingVsTargetDeg", bearingVsTargetDeg) + "," +
                JsonNumber("correctionAgeSeconds", correctionAgeSeconds) + "," +
                JsonNumber("targetDistance", Math.Sqrt(toTarget.LengthSquared)) +
                "}";
            WriteHeadingProbeRow(role, line);
        }

        /// <summary>
        /// Keeps following the focused party while it still qualifies; otherwise picks the
        /// qualifying party with the lowest StringId in ordinal order and clears its history.
        /// </summary>
        private MobileParty ResolveHeadingProbeParty()
        {
            if (!string.IsNullOrEmpty(_headingProbeFocusPartyId))
            {
                MobileParty focused = Campaign.Current?.MobileParties.FirstOrDefault(p =>
                    string.Equals(p.StringId, _headingProbeFocusPartyId, StringComparison.Ordinal));
                if (focused != null && IsMovingLooterHeadingProbeCandidate(focused))
                    return focused;
            }

            MobileParty party = Campaign.Current?.MobileParties
                .Where(IsMovingLooterHeadingProbeCandidate)
                .OrderBy(p => p.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (party == null)
                return null;

            if (!string.Equals(_headingProbeFocusPartyId, party.StringId, StringComparison.Ordinal))
            {
                _headingProbeFocusPartyId = party.StringId;
                _headingProbeLastByParty.Remove(party.StringId);
            }
            return party;
        }

        /// <summary>
        /// Probe candidate: a "looters_" party in the ordinary free-map domain, moving to a point
        /// both long- and short-term, with a nonzero epoch and correction recorded here, and at
        /// least 0.25 units from its move target.
        /// </summary>
        private bool IsMovingLooterHeadingProbeCandidate(MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return false;

            if (!party.StringId.StartsWith("looters_", StringComparison.Ordinal))
                return false;

            if (!IsPartyMapRewriteCandidate(party))
                return false;

            if (party.DefaultBehavior != AiBehavior.GoToPoint || party.ShortTermBehavior != AiBehavior.GoToPoint)
                return false;

            uint epoch;
            if (!_partyMapRewriteActivityEpochByParty.TryGetValue(party.StringId, out epoch) || epoch == 0)
                return false;

            uint correction;
            if (!_partyMapRewriteCorrectionSequenceByParty.TryGetValue(party.StringId, out correction) || correction == 0)
                return false;

            return (party.MoveTargetPoint.ToVec2() - party.Position.ToVec2()).LengthSquared >=
                PartyHeadingProbeMinMoveTargetDistance * PartyHeadingProbeMinMoveTargetDistance;
        }

        /// <summary>
        /// Writes under the directory in BT_LOG_DIR, or a logs folder under local application data;
        /// one file per role, deleted the first time it is written this session and appended to
        /// afterwards. Failures are logged, not thrown.
        /// </summary>
        private void WriteHeadingProbeRow(string role, string line)
        {
            try
            {
                string directory = Environment.GetEnvironmentVariable("BT_LOG_DIR");
                if (string.IsNullOrWhiteSpace(directory))
                    directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BannerlordTogether", "logs");

                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "bt-party-heading-probe-" + role + ".ndjson");
                if (_preparedHeadingProbeStreams.Add(path) && File.Exists(path))
                    File.Delete(path);

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[PARTY HEADING PROBE] write failed role=" + role + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Direction angle in degrees via Atan2, in the range -180 to 180.
        /// </summary>
        private static float AngleDeg(Vec2 value)
        {
            return (float)(Math.Atan2(value.y, value.x) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Wraps an angle difference into [-180, 180]. Example: from 170 to -170 gives -340,
        /// wrapped to 20.
        /// </summary>
        private static float DeltaAngleDeg(float previous, float current)
        {
            float delta = current - previous;
            while (delta > 180f)
                delta -= 360f;
            while (delta < -180f)
                delta += 360f;
            return delta;
        }

        /// <summary>
        /// Escapes backslashes and double quotes in the value; a null value becomes an empty
        /// string.
        /// </summary>
        private static string Json(string name, string value)
        {
            return "\"" + name + "\":\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Numbers use invariant culture with up to three decimals, so 0.12345 becomes 0.123.
        /// </summary>
        private static string JsonNumber(string name, double value)
        {
            return "\"" + name + "\":" + value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatFloat(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal bool TryGetClientBearing(string partyId, out Vec2 dir)
        {
            return _clientBearingByParty.TryGetValue(partyId, out dir);
        }

        /// <summary>
        /// Player targets map to this client's ghost party when one exists, else its main party.
        /// Other ids use the id cache when that party is active, then a campaign scan, which may
        /// return null.
        /// </summary>
        private static MobileParty ResolveTargetParty(string partyId, bool isPlayer)
        {
            if (isPlayer)
            {
                if (Campaign.Current != null && CoopSession.GhostPartyIds.Count > 0)
                {
                    var ghost = Campaign.Current.MobileParties.FirstOrDefault(p => CoopSession.GhostPartyIds.Contains(p.StringId));
                    if (ghost != null)
                        return ghost;
                }
                return MobileParty.MainParty;
            }

            if (string.IsNullOrEmpty(partyId) || Campaign.Current == null)
                return null;

            MobileParty targetParty = null;
            if (PartyMapSyncRuntime.Instance?._hostIdToClientParty.TryGetValue(partyId, out targetParty) == true &&
                targetParty != null &&
                targetParty.IsActive &&
                targetParty.Party?.IsActive == true)
            {
                return targetParty;
            }

            return Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == partyId);
        }

        private static Settlement ResolveTargetSettlement(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
                return null;
            return Settlement.Find(settlementId);
        }

        /// <summary>
        /// Picks a heading: the lerp direction, else the movement since the last call, else the
        /// direction to the move target. Fails when all are shorter than 0.01 units; on success it
        /// records the current position for the next call.
        /// </summary>
        private static bool TryComputeDesiredDir(MobileParty party, InterpState state, Vec2 currentPos, out Vec2 dir)
        {
            dir = Vec2.Zero;
            if (state.LerpDirection.HasValue)
                dir = state.LerpDirection.Value;
            else if (state.LastPosition.HasValue)
                dir = currentPos - state.LastPosition.Value;

            if (dir.LengthSquared <= 0.0001f)
                dir = party.MoveTargetPoint.ToVec2() - party.Position.ToVec2();

            if (dir.LengthSquared <= 0.0001f)
                return false;

            state.LastPosition = currentPos;
            dir = dir.Normalized();
            return true;
        }

        /// <summary>
        /// Sets the next target one unit ahead along dir and writes the bearing through the
        /// reflection setter.
        /// </summary>
        private static void ApplyPartyBearing(MobileParty party, Vec2 dir, Vec2 currentPos)
        {
            var next = currentPos + dir;
            party.NextTargetPosition = new CampaignVec2(next, party.Position.IsOnLand);

            try
            {
                BearingSetter?.Invoke(party, new object[] { dir });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] Bearing apply failed party=" + party.StringId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Renders a rewrite-owned party: smooths the bearing, sets a beacon move target ahead
        /// along it, and points the next target at the authoritative target. Without an
        /// authoritative target only the bearing is set.
        /// </summary>
        private void ApplyPartyMapRewritePresentation(
            MobileParty party,
            InterpState state,
            Vec2 dir,
            Vec2 currentPos)
        {
            if (!state.AuthoritativeMoveTarget.HasValue)
            {
                _clientBearingByParty[party.StringId] = dir;
                ApplyPartyBearing(party, dir, currentPos);
                return;
            }

            Vec2 renderDir = dir;
            if (state.SmoothedBearing.HasValue)
            {
                // Blends 0.72 of the old bearing with 0.28 of the new and renormalizes. Example:
                // old (1,0) and new (0,1) give (0.72, 0.28), about (0.93, 0.36).
                var blended = state.SmoothedBearing.Value * 0.72f + dir * PartyMapRewritePresentationSmoothing;
                if (blended.LengthSquared > 0.0001f)
                    renderDir = blended.Normalized();
            }
            state.SmoothedBearing = renderDir;
            _clientBearingByParty[party.StringId] = renderDir;

            var authoritativeTarget = state.AuthoritativeMoveTarget.Value;
            var authoritativeDelta = authoritativeTarget - currentPos;
            float authoritativeDistance = (float)Math.Sqrt(Math.Max(authoritativeDelta.LengthSquared, 0f));
            // Beacon at half the remaining distance, clamped to [0.35, 1.35]; when the target lies
            // within that distance it is used directly. Examples: 10 units gives 1.35, 2 gives
            // 1.0, 0.3 gives the target.
            float beaconDistance = Math.Min(
                PartyMapRewriteBeaconMaxDistance,
                Math.Max(PartyMapRewriteBeaconMinDistance, authoritativeDistance * 0.5f));
            var beaconTarget = currentPos + renderDir * beaconDistance;
            if (authoritativeDistance <= beaconDistance || authoritativeDistance <= PartyMapRewriteBeaconMinDistance)
                beaconTarget = authoritativeTarget;

            party.MoveTargetPoint = new CampaignVec2(
                beaconTarget,
                party.Position.IsOnLand);
            // With the target reached, the next target falls back to one unit ahead along the
            // rendered direction.
            party.NextTargetPosition = new CampaignVec2(
                authoritativeDistance > 0.0001f ? authoritativeTarget : currentPos + renderDir,
                party.Position.IsOnLand);

            try
            {
                BearingSetter?.Invoke(party, new object[] { renderDir });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT PARTYREWRITE] Bearing apply failed party=" + party.StringId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Position sample with a UTC time; the two-argument constructor stamps the current time.
        /// </summary>
        private struct TimedPosition
        {
            public float X;
            public float Y;
            public DateTime Timestamp;

            public TimedPosition(float x, float y)
            {
                X = x;
                Y = y;
                Timestamp = DateTime.UtcNow;
            }

            public TimedPosition(float x, float y, DateTime timestamp)
            {
                X = x;
                Y = y;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Per-party client interpolation state: From and To bound the current lerp, LastPosition
        /// and LerpDirection feed the heading, SmoothedBearing carries the bearing blend, and
        /// AuthoritativeMoveTarget turns on presentation mode.
        /// </summary>
        private sealed class InterpState
        {
            public TimedPosition? FromSample;
            public TimedPosition? ToSample;
            public Vec2? LastPosition;
            public Vec2? LerpDirection;
            public Vec2? AuthoritativeMoveTarget;
            public Vec2? SmoothedBearing;
        }

        /// <summary>
        /// Movement domains the rewrite owns; NotOwned leaves the party to the legacy path.
        /// </summary>
        private enum PartyMapRewriteDomain
        {
            NotOwned,
            OrdinaryAiFreeMap,
            LordFreeMap,
            ArmyFreeMap,
            OrdinaryAiSettlementTransition
        }

        /// <summary>
        /// One heading probe reading, kept to compute deltas on the next tick.
        /// </summary>
        private struct HeadingProbeSample
        {
            public DateTime Timestamp;
            public Vec2 Position;
            public Vec2 Bearing;
            public Vec2 TargetHeading;
        }

        /// <summary>
        /// Values last broadcast by the host, used to detect changes on the next pass.
        /// </summary>
        private struct PartySnapshot
        {
            public float X;
            public float Y;
            public float MoveTargetX;
            public float MoveTargetY;
            public string CurrentSettlementId;
            public byte DefaultBehavior;
            public byte ShortTermBehavior;
        }
    }
}
