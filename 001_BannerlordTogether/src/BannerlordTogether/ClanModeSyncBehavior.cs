/*
 * Keeps the local and remote player-clan identity snapshots in sync and runs the host-decided
 * shared-clan join and leave flows on them. OnTick rebuilds the local snapshot at most every 250
 * ms and sends it on change or every 10 seconds; HandlePlayerClanIdentity drops stale sequence
 * numbers and stores the peer's snapshot. Preflight, join apply, leave preview and leave apply
 * each go from a Request method to the host's Handle*Request, which builds a result that may
 * change the world and sends it to the Handle*Result side. Dormant clan baselines and the
 * shared-clan probe flag are saved with the campaign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.Patches;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Runs on both host and client. The same instance sends the local identity and receives the
    /// peer's, and only on the host does it evaluate shared-clan requests. RegisterEvents publishes
    /// it through the static Instance, which is how other code reaches it.
    /// </summary>
    public class ClanModeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Unchanged snapshots are still resent once _sendTimer, fed by each tick's dt, reaches 10
        /// seconds, so a peer that missed a packet catches up. A changed snapshot is sent at the
        /// next poll regardless of the timer.
        /// </summary>
        private const float ResendIntervalSeconds = 10f;

        /// <summary>
        /// Seconds of tick time since the last send from OnTick. It keeps growing on throttled
        /// ticks and only OnTick resets it, so ForceSendLocalSnapshot does not push back the next
        /// periodic resend.
        /// </summary>
        private float _sendTimer;
        private static uint _sequenceNumber; // one count per process: the client reloads its campaign within one session
        /// <summary>
        /// Highest identity sequence accepted from the peer. A packet whose nonzero sequence is at
        /// or below it is dropped; sequence 0 always passes and sets this back to 0.
        /// HandleRemoteDisconnected also resets it, so the first packet after a reconnect passes
        /// whatever its number.
        /// </summary>
        private uint _lastRemoteSequenceNumber;
        /// <summary>
        /// Time of the last local rebuild in OnTick. MinValue means there has been none yet, so the
        /// first tick polls without waiting.
        /// </summary>
        private DateTime _lastPassiveSnapshotPollUtc = DateTime.MinValue;
        /// <summary>
        /// The _has flags, not the snapshot values, say whether a snapshot exists, and every reader
        /// checks them first. The remote pair is cleared on disconnect, while the local pair is
        /// kept.
        /// </summary>
        private bool _hasLocalSnapshot;
        private bool _hasRemoteSnapshot;
        private PartyInfo _lastLocalSnapshot;
        private PartyInfo _lastRemoteSnapshot;
        /// <summary>
        /// Serialized form of the last local snapshot that was logged. OnTick compares the new
        /// serialization with it ordinally and treats any difference as a change to log and send at
        /// once.
        /// </summary>
        private string _lastLocalSignature = "";
        /// <summary>
        /// Plays the same role for the peer's snapshot: only a differing signature logs the remote
        /// identity and refreshes the ghost party's clan identity.
        /// </summary>
        private string _lastRemoteSignature = "";
        /// <summary>
        /// LogDomainState writes a domain line only when the domain signature differs from this
        /// one. HandleRemoteDisconnected empties it so that the state after a disconnect is logged.
        /// </summary>
        private string _lastDomainSignature = "";
        /// <summary>
        /// Request ids are pre-incremented before use, so the first is 1 and 0 never names a real
        /// request. The host-only Request methods return 0 when they refuse.
        /// </summary>
        private uint _nextSharedClanPreflightRequestId;
        /// <summary>
        /// The last preflight result received by HandleSharedClanPreflightResult on any side, with
        /// its _has flag.
        /// </summary>
        private SharedClanPreflightResultPacket _lastSharedClanPreflightResult;
        private bool _hasSharedClanPreflightResult;
        /// <summary>
        /// Prompt built from that result. The test helpers gate on it just as the dialog's buttons
        /// do.
        /// </summary>
        private PreflightNotice _lastSharedClanPreflightPresentation;
        private bool _hasSharedClanPreflightPresentation;
        /// <summary>
        /// True when the last presentation was built on the host, the only side that shows the
        /// dialog.
        /// </summary>
        private bool _lastSharedClanPreflightUiTargeted;
        /// <summary>
        /// Asset list of the most recent preflight request sent from this side. It is recorded
        /// before sending, so the confirm button and RequestHostSharedClanJoinApplyForClient reuse
        /// the exact list the user saw.
        /// </summary>
        private MigrationPlan[] _lastSharedClanPreflightAssets = Array.Empty<MigrationPlan>();
        /// <summary>
        /// Compared with a presentation's RequestId: a mismatch means a newer preflight was sent
        /// and the older confirmation has expired.
        /// </summary>
        private uint _lastSharedClanPreflightRequestId;
        /// <summary>
        /// Fief policy of that request, reused by confirmations and the join apply. Before any
        /// preflight it holds the zero value, Block.
        /// </summary>
        private FiefPolicy _lastSharedClanPreflightFiefPolicy;
        /// <summary>
        /// Leave preview counterparts of the preflight fields above: an id counter, the last
        /// result, its presentation, and whether the host built it.
        /// </summary>
        private uint _nextSharedClanLeavePreviewRequestId;
        private SharedClanLeavePreviewResultPacket _lastSharedClanLeavePreviewResult;
        private bool _hasSharedClanLeavePreviewResult;
        private LeavePreview _lastSharedClanLeavePreviewPresentation;
        private bool _hasSharedClanLeavePreviewPresentation;
        private bool _lastSharedClanLeavePreviewUiTargeted;
        /// <summary>
        /// Id counter and last result for leave apply. The join apply fields below follow the same
        /// pattern.
        /// </summary>
        private uint _nextSharedClanLeaveApplyRequestId;
        private SharedClanLeaveApplyResultPacket _lastSharedClanLeaveApplyResult;
        private bool _hasSharedClanLeaveApplyResult;
        private uint _nextSharedClanJoinApplyRequestId;
        private SharedClanJoinApplyResultPacket _lastSharedClanJoinApplyResult;
        private bool _hasSharedClanJoinApplyResult;
        /// <summary>
        /// Pre-join clan baselines keyed by owner slot and character slot. Leave evaluation and
        /// restore read them, and SyncData saves them through the text field below.
        /// </summary>
        private readonly DormantBaselineStore _dormantClanBaselines = new DormantBaselineStore();
        /// <summary>
        /// Text form of the store. It is filled just before saving and read right after loading, so
        /// in between it can lag the store.
        /// </summary>
        private string _persistedDormantClanBaselines = "";
        /// <summary>
        /// When true, CurrentMode reports ScopeKind.Value2 whatever the snapshots say. It is set by
        /// a successful native join probe on the joining side or by the host's record of an applied
        /// join. It is cleared by a successful native leave restore or by the host's clear on an
        /// applied leave, and it is saved with the campaign.
        /// </summary>
        private bool _sharedClanMembershipProbeActive;
        /// <summary>
        /// DisplayKey of the clan joined under the probe. Presentation repair only reapplies while
        /// this is blank or equals the remote snapshot's DisplayKey.
        /// </summary>
        private string _sharedClanMembershipProbeLogicalClanId = "";
        /// <summary>
        /// Outcome and reason text of the last native join probe and native leave restore, and of
        /// the last spouse migrations after a join and after a leave. They are kept for the
        /// internal properties and for diagnostics.
        /// </summary>
        private bool _lastNativeJoinApplyProbeApplied;
        private string _lastNativeJoinApplyProbeReason = "";
        private bool _lastNativeLeaveRestoreProbeApplied;
        private string _lastNativeLeaveRestoreProbeReason = "";
        private bool _lastSharedClanJoinSpouseMigrationApplied;
        private string _lastSharedClanJoinSpouseMigrationReason = "";
        private bool _lastSharedClanLeaveSpouseMigrationApplied;
        private string _lastSharedClanLeaveSpouseMigrationReason = "";

        /// <summary>
        /// Pairs a kingdom with whether the remote clan was already at war with it before leave
        /// continuity ran, so a rollback only neutralizes wars this code declared.
        /// </summary>
        private readonly struct KingdomWarState
        {
            private readonly Kingdom kingdom;
            private readonly bool atWar;

            public KingdomWarState(Kingdom kingdomValue, bool atWarValue)
            {
                kingdom = kingdomValue;
                atWar = atWarValue;
            }

            public Kingdom Kingdom => kingdom;
            public bool AtWar => atWar;
        }

        /// <summary>
        /// One world party to be tied to a new clan. AssetId is always 'worldparty:' plus the sync
        /// id. Source ('join' or 'leave') ends up in the retie log and in the upsert reason.
        /// </summary>
        private readonly struct PreservedAssetRetiePlan
        {
            private readonly string assetId;
            private readonly ulong syncId;
            private readonly WorldPartyKind kind;
            private readonly Clan clan;
            private readonly string source;

            public PreservedAssetRetiePlan(string assetIdValue, ulong syncIdValue, WorldPartyKind kindValue, Clan clanValue, string sourceValue)
            {
                assetId = assetIdValue;
                syncId = syncIdValue;
                kind = kindValue;
                clan = clanValue;
                source = sourceValue;
            }

            public string AssetId => assetId;
            public ulong SyncId => syncId;
            public WorldPartyKind Kind => kind;
            public Clan Clan => clan;
            public string Source => source;
        }

        /// <summary>
        /// Planned reties plus the reasons that block them. Null lists become empty ones so callers
        /// can iterate and count without checks, and GetEmpty shares one empty instance.
        /// </summary>
        private readonly struct PreservedAssetReties
        {
            private static readonly PreservedAssetReties empty = new PreservedAssetReties(Array.Empty<PreservedAssetRetiePlan>(), Array.Empty<string>());

            private readonly IReadOnlyList<PreservedAssetRetiePlan> plans;
            private readonly IReadOnlyList<string> reasons;

            public PreservedAssetReties(IReadOnlyList<PreservedAssetRetiePlan>? plansValue, IReadOnlyList<string>? reasonsValue)
            {
                plans = plansValue ?? Array.Empty<PreservedAssetRetiePlan>();
                reasons = reasonsValue ?? Array.Empty<string>();
            }

            public IReadOnlyList<PreservedAssetRetiePlan> Plans => plans;
            public IReadOnlyList<string> Reasons => reasons;

            public static PreservedAssetReties GetEmpty()
            {
                return empty;
            }

            /// <summary>
            /// A result with no plans and one reason, for when the whole retie cannot start, such
            /// as when the remote clan is missing.
            /// </summary>
            public static PreservedAssetReties Single(string blockingReason)
            {
                return new PreservedAssetReties(Array.Empty<PreservedAssetRetiePlan>(), new[] { blockingReason });
            }
        }

        /// <summary>
        /// Set in RegisterEvents; null before the behavior registers.
        /// </summary>
        public static ClanModeSyncBehavior? Instance { get; private set; }

        /// <summary>
        /// Recomputed on every read. The probe flag wins with ScopeKind.Value2; a missing snapshot
        /// on either side gives ScopeKind.Value0; otherwise ValidationRules decides from the two
        /// snapshots. Leave evaluation, fief validation, cleanup and retie planning read it live,
        /// so setting the probe flag changes what they see.
        /// </summary>
        internal ScopeKind CurrentMode => _sharedClanMembershipProbeActive
            ? ScopeKind.Value2
            : (!_hasLocalSnapshot || !_hasRemoteSnapshot
                ? ScopeKind.Value0
                : ValidationRules.ValidateClans(_lastLocalSnapshot, _lastRemoteSnapshot, false).Status());
        internal bool HasLocalSnapshot => _hasLocalSnapshot;
        internal PartyInfo LocalSnapshot => _lastLocalSnapshot;
        internal bool HasRemoteSnapshot => _hasRemoteSnapshot;
        internal PartyInfo RemoteSnapshot => _lastRemoteSnapshot;
        internal bool HasSharedClanPreflightResult => _hasSharedClanPreflightResult;
        internal SharedClanPreflightResultPacket LastSharedClanPreflightResult => _lastSharedClanPreflightResult;
        internal bool HasSharedClanPreflightPresentation => _hasSharedClanPreflightPresentation;
        internal PreflightNotice LastSharedClanPreflightPresentation => _lastSharedClanPreflightPresentation;
        internal bool LastSharedClanPreflightUiTargeted => _lastSharedClanPreflightUiTargeted;
        internal int LastSharedClanPreflightRequestAssetCount => _lastSharedClanPreflightAssets.Length;
        internal bool HasSharedClanLeavePreviewResult => _hasSharedClanLeavePreviewResult;
        internal SharedClanLeavePreviewResultPacket LastSharedClanLeavePreviewResult => _lastSharedClanLeavePreviewResult;
        internal bool HasSharedClanLeavePreviewPresentation => _hasSharedClanLeavePreviewPresentation;
        internal LeavePreview LastSharedClanLeavePreviewPresentation => _lastSharedClanLeavePreviewPresentation;
        internal bool LastSharedClanLeavePreviewUiTargeted => _lastSharedClanLeavePreviewUiTargeted;
        internal bool HasSharedClanLeaveApplyResult => _hasSharedClanLeaveApplyResult;
        internal SharedClanLeaveApplyResultPacket LastSharedClanLeaveApplyResult => _lastSharedClanLeaveApplyResult;
        internal bool HasSharedClanJoinApplyResult => _hasSharedClanJoinApplyResult;
        internal SharedClanJoinApplyResultPacket LastSharedClanJoinApplyResult => _lastSharedClanJoinApplyResult;
        internal int DormantClanBaselineCount => _dormantClanBaselines.Count;
        internal bool LastNativeJoinApplyProbeApplied => _lastNativeJoinApplyProbeApplied;
        internal string LastNativeJoinApplyProbeReason => _lastNativeJoinApplyProbeReason;
        internal bool LastNativeLeaveRestoreProbeApplied => _lastNativeLeaveRestoreProbeApplied;
        internal string LastNativeLeaveRestoreProbeReason => _lastNativeLeaveRestoreProbeReason;
        internal bool LastSharedClanJoinSpouseMigrationApplied => _lastSharedClanJoinSpouseMigrationApplied;
        internal string LastSharedClanJoinSpouseMigrationReason => _lastSharedClanJoinSpouseMigrationReason;
        internal bool LastSharedClanLeaveSpouseMigrationApplied => _lastSharedClanLeaveSpouseMigrationApplied;
        internal string LastSharedClanLeaveSpouseMigrationReason => _lastSharedClanLeaveSpouseMigrationReason;

        /// <summary>
        /// Minimum gap between local rebuilds once a snapshot exists. With ticks of about 16 ms,
        /// roughly every sixteenth tick rebuilds.
        /// </summary>
        private static readonly TimeSpan PassiveSnapshotPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Counts assets of one kind in the list recorded at the last preflight request sent from
        /// this side.
        /// </summary>
        internal int CountLastSharedClanPreflightRequestAssetsForTest(AssetKind kind)
        {
            return (_lastSharedClanPreflightAssets ?? Array.Empty<MigrationPlan>()).Count(asset => asset.Scope == kind);
        }

        /// <summary>
        /// Rebuilds the host's view of the client's assets on each call. On a client the list is
        /// always empty.
        /// </summary>
        internal int CountHostKnownClientSharedClanPreflightAssetsForTest(AssetKind kind)
        {
            var remoteAssets = BuildHostKnownClientSharedClanPreflightAssets(
                out _,
                out _,
                out _,
                out _,
                out _,
                out _,
                out _);

            return remoteAssets.Count(asset => asset.Scope == kind);
        }

        /// <summary>
        /// Preflight for this side joining the host slot, with the fief policy fixed at Block and
        /// assets taken from local game state. The initiator and joining slot are both this side's
        /// slot, so on a client the host's handler drops the request as a non-host initiator.
        /// </summary>
        internal uint RequestLocalSharedClanPreflight(bool scaryConfirmationAccepted)
        {
            var assets = BuildLocalSharedClanPreflightAssets();
            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedPreflightLocalAssetSummary assets={assets.Length} " +
                $"confirmed={(scaryConfirmationAccepted ? 1 : 0)}");
            return RequestSharedClanPreflight(
                assets,
                scaryConfirmationAccepted,
                FiefPolicy.Block);
        }

        /// <summary>
        /// Builds the same local asset list as the preflight but goes straight to apply, with
        /// confirmation marked accepted and the native probe requested. It does not pass through a
        /// preflight.
        /// </summary>
        internal uint RequestLocalSharedClanJoinApply()
        {
            var assets = BuildLocalSharedClanPreflightAssets();
            DiagnosticLog2.Runtime($"[CLAN-MODE] SharedJoinApplyMvpLocalAssetSummary assets={assets.Length}");

            return RequestSharedClanJoinApply(
                assets,
                true,
                FiefPolicy.Block,
                true);
        }

        /// <summary>
        /// Host-only preflight for the client joining the host. The assets come from what the host
        /// can see of the client, not from a list the client sent. The request is handled
        /// in-process, with the host slot LayerKind.Value1 as initiator and target. Returns 0
        /// without sending when not the host.
        /// </summary>
        internal uint RequestHostSharedClanPreflightForClient(
            bool scaryConfirmationAccepted,
            FiefPolicy fiefPolicy = FiefPolicy.Block)
        {
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedPreflightHostOnlyRejected reason=not-host");
                return 0;
            }

            // These counts only feed the summary log below.
            var remoteAssets = BuildHostKnownClientSharedClanPreflightAssets(
                out var caravanAssets,
                out var warPartyAssets,
                out var fiefAssets,
                out var governorAssets,
                out var hostileAssets,
                out var skippedMissingParty,
                out var skippedUnverified);

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] HostSharedPreflightRemoteAssetSummary assets={remoteAssets.Length} " +
                $"caravans={caravanAssets} warParties={warPartyAssets} fiefs={fiefAssets} " +
                $"governors={governorAssets} hostileAssets={hostileAssets} " +
                $"skippedMissingParty={skippedMissingParty} skippedUnverified={skippedUnverified} " +
                $"confirmed={(scaryConfirmationAccepted ? 1 : 0)} fiefPolicy={fiefPolicy} joining=Client target=Host");

            return RequestSharedClanPreflightForSlots(
                remoteAssets,
                scaryConfirmationAccepted,
                fiefPolicy,
                initiatorSlot: LayerKind.Value1,
                joiningSlot: LayerKind.Value2,
                targetSlot: LayerKind.Value1);
        }

        /// <summary>
        /// Applies the join only if the host's current view of the client's assets still matches
        /// the list recorded at the last preflight, compared regardless of order. On drift it sends
        /// a fresh unconfirmed preflight instead and returns that preflight's id. Example: the
        /// preflight recorded two companion caravans and a third has since registered, so the lists
        /// differ and a new preflight goes out.
        /// </summary>
        internal uint RequestHostSharedClanJoinApplyForClient()
        {
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedJoinApplyHostOnlyRejected reason=not-host");
                return 0;
            }

            var preflightAssets = _lastSharedClanPreflightAssets ?? Array.Empty<MigrationPlan>();
            var currentRemoteAssets = BuildHostKnownClientSharedClanPreflightAssets(
                out _,
                out _,
                out _,
                out _,
                out _,
                out _,
                out _);

            if (!SharedClanAssetSnapshotsEqual(preflightAssets, currentRemoteAssets))
            {
                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedJoinApplyHostKnownRemoteAssetDrift preflightAssets={preflightAssets.Length} " +
                    $"currentAssets={currentRemoteAssets.Length} action=refresh-preflight");
                return RequestSharedClanPreflightForSlots(
                    currentRemoteAssets,
                    scaryConfirmationAccepted: false,
                    _lastSharedClanPreflightFiefPolicy,
                    initiatorSlot: LayerKind.Value1,
                    joiningSlot: LayerKind.Value2,
                    targetSlot: LayerKind.Value1);
            }

            // No drift: apply with the recorded list and policy, confirmation accepted and the
            // native probe requested.
            return RequestSharedClanJoinApplyForSlots(
                preflightAssets,
                scaryConfirmationAccepted: true,
                _lastSharedClanPreflightFiefPolicy,
                nativeApplyProbeRequested: true,
                initiatorSlot: LayerKind.Value1,
                joiningSlot: LayerKind.Value2,
                targetSlot: LayerKind.Value1);
        }

        /// <summary>
        /// Host-only leave preview for the client slot; returns 0 when not the host.
        /// </summary>
        internal uint RequestHostSharedClanLeavePreviewForClient()
        {
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedLeavePreviewHostOnlyRejected reason=not-host");
                return 0;
            }

            return RequestSharedClanLeavePreviewForSlots(
                initiatorSlot: LayerKind.Value1,
                leavingSlot: LayerKind.Value2);
        }

        /// <summary>
        /// Host-only leave apply for the client slot. It sets confirmation accepted and the native
        /// restore probe requested, the two flags that BuildSharedClanLeaveApplyResult requires.
        /// </summary>
        internal uint RequestHostSharedClanLeaveApplyForClient()
        {
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedLeaveApplyHostOnlyRejected reason=not-host");
                return 0;
            }

            return RequestSharedClanLeaveApplyForSlots(
                initiatorSlot: LayerKind.Value1,
                leavingSlot: LayerKind.Value2,
                scaryConfirmationAccepted: true,
                nativeRestoreProbeRequested: true);
        }

        /// <summary>
        /// Does what the dialog's confirm button does, for test commands. It needs the host, a
        /// presentation whose IsBlocking is set (logged as primaryEnabled) and whose IsActionable
        /// is set (logged as requiresConfirmation), and that presentation's RequestId still equal
        /// to the latest request. It returns true once the confirmed preflight is sent, not when
        /// the host accepts it.
        /// </summary>
        internal bool TryConfirmLastSharedClanPreflightForTest(out string error)
        {
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "host-only confirmation must run on the host";
                return false;
            }

            if (!_hasSharedClanPreflightPresentation)
            {
                error = "no shared-clan preflight presentation";
                return false;
            }

            var presentation = _lastSharedClanPreflightPresentation;
            if (!presentation.IsBlocking)
            {
                error = "shared-clan preflight primary action is disabled";
                return false;
            }

            if (!presentation.IsActionable)
            {
                error = "latest shared-clan preflight does not require confirmation";
                return false;
            }

            if (_lastSharedClanPreflightRequestId != presentation.RequestId)
            {
                error = "shared-clan confirmation expired";
                return false;
            }

            RequestHostSharedClanPreflightForClient(scaryConfirmationAccepted: true, fiefPolicy: _lastSharedClanPreflightFiefPolicy);
            return true;
        }

        /// <summary>
        /// Mirrors the dialog's join button: the primary action must be enabled and no confirmation
        /// may still be outstanding. It does not compare request ids; the drift check in
        /// RequestHostSharedClanJoinApplyForClient guards the asset list instead.
        /// </summary>
        internal bool TryApplyLastSharedClanJoinForTest(out string error)
        {
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "host-only join apply must run on the host";
                return false;
            }

            if (!_hasSharedClanPreflightPresentation)
            {
                error = "no shared-clan preflight presentation";
                return false;
            }

            var presentation = _lastSharedClanPreflightPresentation;
            if (!presentation.IsBlocking)
            {
                error = "shared-clan preflight primary action is disabled";
                return false;
            }

            if (presentation.IsActionable)
            {
                error = "shared-clan preflight still requires confirmation";
                return false;
            }

            RequestHostSharedClanJoinApplyForClient();
            return true;
        }

        /// <summary>
        /// Mirrors the leave dialog's apply button, which exists only when the presentation's
        /// CanApply is set.
        /// </summary>
        internal bool TryApplyLastSharedClanLeaveForTest(out string error)
        {
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "host-only leave apply must run on the host";
                return false;
            }

            if (!_hasSharedClanLeavePreviewPresentation)
            {
                error = "no shared-clan leave preview presentation";
                return false;
            }

            var presentation = _lastSharedClanLeavePreviewPresentation;
            if (!presentation.CanApply)
            {
                error = "shared-clan leave primary action is disabled";
                return false;
            }

            RequestHostSharedClanLeaveApplyForClient();
            return true;
        }

        /// <summary>
        /// Leave apply for this side's own slot, with both required flags set.
        /// </summary>
        internal uint RequestLocalSharedClanLeaveApply()
        {
            return RequestSharedClanLeaveApply(scaryConfirmationAccepted: true, nativeRestoreProbeRequested: true);
        }

        /// <summary>
        /// Lists everything about the local player that a shared-clan transition must account for:
        /// encounter, map event, army, captivity, fugitive state, siege or raid, one war, fiefs
        /// with their governors and hostile settlements, workshops, owned caravans, clan war
        /// parties and client companion parties. Each asset carries this side's slot, Native
        /// authority for game state or WorldPartySync for companion parties, and an id whose shape
        /// the validators depend on.
        /// </summary>
        internal MigrationPlan[] BuildLocalSharedClanPreflightAssets()
        {
            // Prefer the slot from the last local snapshot so assets carry the same side the peer
            // was told about. Before the first snapshot, fall back to the session role.
            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            var assets = new List<MigrationPlan>();
            // Holds the kind:id keys already added; see AddAssetIfMissing.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var hero = Hero.MainHero;
            var mainParty = MobileParty.MainParty;

            if (PlayerEncounter.Current != null)
            {
                AddAssetIfMissing("player-encounter:active", AssetKind.PlayerEncounter, AssetAuthority.Native);
            }

            // The id suffix is the map event's type, taken from the player map event, else from
            // the main party's event, else 'active'.
            if (MapEvent.PlayerMapEvent != null || mainParty?.MapEvent != null)
            {
                AddAssetIfMissing(
                    "main-party-map-event:" + (MapEvent.PlayerMapEvent?.EventType.ToString() ?? mainParty?.MapEvent?.EventType.ToString() ?? "active"),
                    AssetKind.MainPartyMapEvent,
                    AssetAuthority.Native);
            }

            if (mainParty?.Army != null)
            {
                AddAssetIfMissing(
                    "main-party-army:" + (mainParty.Army.LeaderParty?.StringId ?? "unknown"),
                    AssetKind.MainPartyArmy,
                    AssetAuthority.Native);
            }

            // Counted as captive when either check holds, so a hero with only a prisoner party set
            // is included.
            if (hero?.IsPrisoner == true || hero?.PartyBelongedToAsPrisoner != null)
            {
                AddAssetIfMissing(
                    "main-hero-prisoner:" + (hero.StringId ?? "unknown"),
                    AssetKind.MainHeroPrisoner,
                    AssetAuthority.Native);
            }

            if (hero?.IsFugitive == true)
            {
                AddAssetIfMissing(
                    "main-hero-fugitive:" + (hero.StringId ?? "unknown"),
                    AssetKind.MainHeroFugitive,
                    AssetAuthority.Native);
            }

            // Covers besieging, or standing in a settlement under siege or raid. The id prefers
            // the current settlement, then the besieged one, then 'active'.
            if (mainParty?.BesiegerCamp != null || mainParty?.CurrentSettlement?.SiegeEvent != null || mainParty?.CurrentSettlement?.IsUnderRaid == true)
            {
                AddAssetIfMissing(
                    "main-party-siege-raid:" + (mainParty?.CurrentSettlement?.StringId ?? mainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "active"),
                    AssetKind.MainPartySiegeRaid,
                    AssetAuthority.Native);
            }

            // Only one war asset is added: the first kingdom in Kingdom.All order that the
            // player's faction is at war with.
            if (TryGetFirstPlayerKingdomWar(out var warFactionId))
            {
                AddAssetIfMissing(
                    "war:" + warFactionId,
                    AssetKind.War,
                    AssetAuthority.Native);
            }

            // Each fief adds its settlement id as a Fief asset and a governor asset shaped
            // settlementId:governor:heroId. It also adds a hostile asset when the settlement's
            // faction is at war with the player's. Example: fief S1 governed by H1 gives 'S1' and
            // 'S1:governor:H1'.
            if (Clan.PlayerClan?.Fiefs != null)
            {
                foreach (var town in Clan.PlayerClan.Fiefs)
                {
                    var settlement = town?.Settlement;
                    var settlementId = settlement?.StringId ?? "";
                    AddAssetIfMissing(settlementId, AssetKind.Fief, AssetAuthority.Native);
                    var governor = settlement?.Town?.Governor;
                    if (governor != null)
                    {
                        AddAssetIfMissing(
                            settlementId + ":governor:" + (governor.StringId ?? "unknown"),
                            AssetKind.SettlementGovernor,
                            AssetAuthority.Native);
                    }

                    if (TryBuildHostileSettlementAssetId(settlement, settlementId, out var hostileSettlementAssetId))
                    {
                        AddAssetIfMissing(hostileSettlementAssetId, AssetKind.HostileSettlement, AssetAuthority.Native);
                    }
                }
            }

            // ToList copies the hero's workshops before the loop. A workshop's id is its
            // settlement id plus its index in the town's workshop array, for example
            // 'S1:workshop:2'. If the workshop is not found in that array, the id is
            // 'S1:workshop'. Workshops without a settlement, town array or settlement id are
            // skipped.
            foreach (var workshop in Hero.MainHero?.OwnedWorkshops?.ToList() ?? new List<Workshop>())
            {
                var settlementId = workshop?.Settlement?.StringId;
                var town = workshop?.Settlement?.Town;
                if (workshop == null || town?.Workshops == null || string.IsNullOrWhiteSpace(settlementId))
                {
                    continue;
                }

                var workshopIndex = Array.IndexOf(town.Workshops, workshop);
                AddAssetIfMissing(
                    workshopIndex >= 0 ? $"{settlementId}:workshop:{workshopIndex}" : settlementId + ":workshop",
                    AssetKind.WorkshopOrIndustry,
                    AssetAuthority.Native);

                // The hostile id uses the workshop id as its source, so a hostile workshop and the
                // hostile fief it stands in get different ids and both survive deduplication.
                if (TryBuildHostileSettlementAssetId(workshop.Settlement, workshopIndex >= 0 ? $"{settlementId}:workshop:{workshopIndex}" : settlementId + ":workshop", out var hostileWorkshopAssetId))
                {
                    AddAssetIfMissing(hostileWorkshopAssetId, AssetKind.HostileSettlement, AssetAuthority.Native);
                }
            }

            // Inactive parties and the main party are skipped. Each remaining party lands in at
            // most one of the branches below, because the first two end with continue.
            foreach (var party in MobileParty.All)
            {
                if (party == null || !party.IsActive || party == MobileParty.MainParty)
                {
                    continue;
                }

                // Client companion parties are checked first and listed under WorldPartySync as
                // 'worldparty:' plus their sync id, or as their StringId when the registry gave 0.
                // The continue keeps them from also being listed as a caravan or war party.
                if (TryClassifyBtClientCompanionAsset(party, localSlot, out var companionKind, out var companionSyncId))
                {
                    AddAssetIfMissing(
                        companionSyncId != 0
                            ? $"worldparty:{companionSyncId}"
                            : party.StringId,
                        companionKind,
                        AssetAuthority.WorldPartySync);
                    continue;
                }

                // Caravans the main hero owns come next, then lord parties led by another hero of
                // the player clan.
                if (party.PartyComponent is CaravanPartyComponent { Owner: { } owner } && owner == Hero.MainHero)
                {
                    AddAssetIfMissing(
                        party.StringId,
                        AssetKind.Caravan,
                        AssetAuthority.Native);
                    continue;
                }

                if (party.IsLordParty && party.LeaderHero != null && party.LeaderHero != Hero.MainHero && party.LeaderHero.Clan == Clan.PlayerClan)
                {
                    AddAssetIfMissing(
                        party.StringId,
                        AssetKind.WarParty,
                        AssetAuthority.Native);
                }
            }

            return assets.ToArray();

            // Adds an asset unless its id is blank or the same kind and id pair was already added.
            // The key joins kind and id, so one id can appear under different kinds. AssetKind
            // aliases with equal values produce the same key and collapse into one.
            void AddAssetIfMissing(
                string assetId,
                AssetKind kind,
                AssetAuthority authority)
            {
                if (string.IsNullOrWhiteSpace(assetId))
                {
                    return;
                }

                var key = kind + ":" + assetId;
                if (!seen.Add(key))
                {
                    return;
                }

                assets.Add(new MigrationPlan(assetId, kind, localSlot, authority));
            }
        }

        /// <summary>
        /// Returns the first kingdom, other than the player's own faction, that the player's
        /// faction is at war with. If that kingdom's id is blank it returns false without looking
        /// at later kingdoms. With no map faction it returns false.
        /// </summary>
        private static bool TryGetFirstPlayerKingdomWar(out string factionId)
        {
            factionId = "";
            var playerFaction = Clan.PlayerClan?.MapFaction;
            if (playerFaction == null)
            {
                return false;
            }

            foreach (var kingdom in Kingdom.All)
            {
                if (kingdom == null || kingdom == playerFaction || !playerFaction.IsAtWarWith(kingdom))
                {
                    continue;
                }

                factionId = kingdom.StringId ?? "";
                return !string.IsNullOrWhiteSpace(factionId);
            }

            return false;
        }

        /// <summary>
        /// Builds an id for a settlement whose faction is at war with the local player clan's
        /// faction, or returns false. The shape is
        /// hostile:source:settlement:settlementId:owner:factionId, and a blank source becomes the
        /// settlement id. Example: source 'S1:workshop:0' with settlement S1 owned by K2 gives
        /// 'hostile:S1:workshop:0:settlement:S1:owner:K2'.
        /// </summary>
        private static bool TryBuildHostileSettlementAssetId(Settlement? settlement, string sourceAssetId, out string assetId)
        {
            assetId = "";
            var playerFaction = Clan.PlayerClan?.MapFaction;
            var settlementFaction = settlement?.MapFaction;
            if (playerFaction == null || settlementFaction == null)
            {
                return false;
            }

            if (!playerFaction.IsAtWarWith(settlementFaction))
            {
                return false;
            }

            var settlementId = settlement?.StringId ?? "unknown-settlement";
            var ownerId = settlementFaction.StringId ?? "unknown-owner";
            var sourceId = string.IsNullOrWhiteSpace(sourceAssetId) ? settlementId : sourceAssetId;
            assetId = "hostile:" + sourceId + ":settlement:" + settlementId + ":owner:" + ownerId;
            return true;
        }

        /// <summary>
        /// Host-side picture of the client's assets, all tagged with the client slot
        /// LayerKind.Value2. It covers the client's last reported player state, the remote clan's
        /// wars and fiefs, and the registered client-owned companion caravans and war parties. Wars
        /// and world parties are added in ordinal id and sync id order, so two builds from the same
        /// state give the same list. The out counts feed logs only.
        /// </summary>
        private static MigrationPlan[] BuildHostKnownClientSharedClanPreflightAssets(
            out int caravanAssets,
            out int warPartyAssets,
            out int fiefAssets,
            out int governorAssets,
            out int hostileAssets,
            out int skippedMissingParty,
            out int skippedUnverified)
        {
            caravanAssets = 0;
            warPartyAssets = 0;
            fiefAssets = 0;
            governorAssets = 0;
            hostileAssets = 0;
            skippedMissingParty = 0;
            skippedUnverified = 0;

            // Empty on a client or without a campaign.
            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                return Array.Empty<MigrationPlan>();
            }

            var assets = new List<MigrationPlan>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var localSlot = LayerKind.Value2;

            // Without a remote clan, wars and fiefs are skipped, but active state and world
            // parties are still listed.
            var remoteClan = RemoteClanSync.FindRemoteClan();
            AddHostKnownClientActiveStateAssets(AddAsset);
            if (remoteClan != null)
            {
                foreach (var kingdom in Kingdom.All
                    .Where(candidate => candidate != null
                        && !string.IsNullOrEmpty(candidate.StringId)
                        && FactionManager.IsAtWarAgainstFaction(remoteClan, candidate))
                    .OrderBy(candidate => candidate.StringId, StringComparer.Ordinal))
                {
                    AddAsset("war:" + kingdom.StringId, AssetKind.War, AssetAuthority.Native);
                }
            }

            if (remoteClan?.Fiefs != null)
            {
                foreach (var town in remoteClan.Fiefs)
                {
                    var settlement = town?.Settlement;
                    var settlementId = settlement?.StringId ?? "";
                    AddAsset(settlementId, AssetKind.Fief, AssetAuthority.Native);
                    var governor = settlement?.Town?.Governor;
                    if (governor != null)
                    {
                        AddAsset(
                            settlementId + ":governor:" + (governor.StringId ?? "unknown"),
                            AssetKind.SettlementGovernor,
                            AssetAuthority.Native);
                    }

                    // These wars are judged for the remote clan, while hostility here is judged
                    // against the local player clan's faction, as in the local builder.
                    if (TryBuildHostileSettlementAssetId(settlement, settlementId, out var hostileSettlementAssetId))
                    {
                        AddAsset(hostileSettlementAssetId, AssetKind.HostileSettlement, AssetAuthority.Native);
                    }
                }
            }

            // Only entries owned by the client slot are used, ordered by sync id. Kinds other than
            // caravan and war party are skipped without being counted.
            foreach (var candidate in WorldPartyRegistry.Entries()
                .Where(candidate => candidate.Authority == LayerKind.Value2)
                .OrderBy(candidate => candidate.SyncId))
            {
                var kind = candidate.Kind switch
                {
                    WorldPartyKind.Caravan => AssetKind.CompanionCaravan,
                    WorldPartyKind.WarParty => AssetKind.CompanionWarParty,
                    _ => (AssetKind?)null,
                };

                if (kind == null)
                {
                    continue;
                }

                // A registered id whose party cannot be found counts as skippedMissingParty. One
                // that fails its kind's verification counts as skippedUnverified.
                var party = WorldPartyRegistry.FindRegisteredParty(candidate.SyncId, candidate.Kind);
                if (party == null)
                {
                    skippedMissingParty++;
                    continue;
                }

                // Caravans are verified through PartyLookup and war parties through the authority
                // party registry. The leave retie and the retie planner use the same split.
                var verified = candidate.Kind == WorldPartyKind.Caravan
                    ? PartyLookup.IsVerifiedCaravan(party)
                    : Authority.PartyRegistry.IsTracked(party);
                if (!verified)
                {
                    skippedUnverified++;
                    continue;
                }

                // Comparing the count before and after the add keeps duplicates out of the caravan
                // and war party counts.
                var before = assets.Count;
                AddAsset(
                    $"worldparty:{candidate.SyncId}",
                    kind.Value,
                    AssetAuthority.WorldPartySync);

                if (assets.Count != before)
                {
                    if (kind == AssetKind.CompanionCaravan)
                    {
                        caravanAssets++;
                    }
                    else if (kind == AssetKind.CompanionWarParty)
                    {
                        warPartyAssets++;
                    }
                }
            }

            // These counts are taken afterwards by kind. HostileSettlement shares its value with
            // Settlement, so it counts any asset of either name.
            fiefAssets = assets.Count(asset => asset.Scope == AssetKind.Fief);
            governorAssets = assets.Count(asset => asset.Scope == AssetKind.SettlementGovernor);
            hostileAssets = assets.Count(asset => asset.Scope == AssetKind.HostileSettlement);
            return assets.ToArray();

            // Same rules as AddAssetIfMissing in the local builder, with every asset tagged as the
            // client's.
            void AddAsset(
                string assetId,
                AssetKind kind,
                AssetAuthority authority)
            {
                if (string.IsNullOrWhiteSpace(assetId))
                {
                    return;
                }

                var key = kind + ":" + assetId;
                if (!seen.Add(key))
                {
                    return;
                }

                assets.Add(new MigrationPlan(assetId, kind, localSlot, authority));
            }
        }

        /// <summary>
        /// Turns the client's last stored player state into active-state assets. Ids carry a
        /// 'client-' prefix so they never equal the host's own active-state ids, and blank parts
        /// become 'none'. Nothing is added when there is no stored state.
        /// </summary>
        private static void AddHostKnownClientActiveStateAssets(Action<string, AssetKind, AssetAuthority> add)
        {
            var playerStateBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            if (playerStateBehavior == null || !playerStateBehavior.TryGetStoredPlayerStateForPreflight(out var state))
            {
                return;
            }

            if (state.ActiveEncounter)
            {
                add("client-player-encounter:" + EmptyAsNone(state.ActiveEncounterId), AssetKind.PlayerEncounter, AssetAuthority.Native);
            }

            if (state.ActiveMapEvent)
            {
                add("client-main-party-map-event:" + EmptyAsNone(state.ActiveMapEventId), AssetKind.MainPartyMapEvent, AssetAuthority.Native);
            }

            if (state.InArmy)
            {
                add("client-main-party-army:" + EmptyAsNone(state.ArmyLeaderPartyId), AssetKind.MainPartyArmy, AssetAuthority.Native);
            }

            // Captivity counts when the state marks it unsupported or reports the hero as a
            // prisoner.
            if (state.UnsupportedDueToCaptivity || state.IsPrisoner)
            {
                add("client-main-hero-prisoner:" + EmptyAsNone(state.PrisonerPartyId), AssetKind.MainHeroPrisoner, AssetAuthority.Native);
            }

            if (state.IsFugitive)
            {
                add("client-main-hero-fugitive", AssetKind.MainHeroFugitive, AssetAuthority.Native);
            }

            if (state.InSiegeOrRaid)
            {
                add("client-main-party-siege-raid:" + EmptyAsNone(state.SiegeOrRaidSettlementId), AssetKind.MainPartySiegeRaid, AssetAuthority.Native);
            }
        }

        /// <summary>
        /// Order-insensitive comparison of two asset lists by kind, slot, authority and name, where
        /// duplicates count. Example: [A, B] equals [B, A], but [A] does not equal [A, A]. A null
        /// list compares as empty.
        /// </summary>
        private static bool SharedClanAssetSnapshotsEqual(MigrationPlan[] left, MigrationPlan[] right)
        {
            static string[] Normalize(MigrationPlan[] assets)
            {
                return (assets ?? Array.Empty<MigrationPlan>())
                    .Select(asset => $"{asset.Scope}:{asset.Slot}:{asset.Phase}:{asset.Name ?? ""}")
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
            }

            return Normalize(left).SequenceEqual(Normalize(right), StringComparer.Ordinal);
        }

        /// <summary>
        /// The tick listener is non-serialized, so it is added on each registration rather than
        /// saved.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        /// <summary>
        /// On save, the store is first serialized into the text field so the same SyncData call
        /// writes it. On load, the field is read and the store is rebuilt from it. The probe flag
        /// and its clan id are saved directly.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            if (dataStore.IsSaving)
            {
                _persistedDormantClanBaselines = _dormantClanBaselines.Serialize();
            }

            dataStore.SyncData("bt_dormant_clan_baselines_v1", ref _persistedDormantClanBaselines);
            dataStore.SyncData("bt_shared_clan_mvp_active_v1", ref _sharedClanMembershipProbeActive);
            dataStore.SyncData("bt_shared_clan_mvp_logical_clan_v1", ref _sharedClanMembershipProbeLogicalClanId);

            if (dataStore.IsLoading)
            {
                // Deserialize replaces the whole store, so baselines from an earlier campaign do
                // not carry into the loaded one.
                var restored = _dormantClanBaselines.Deserialize(_persistedDormantClanBaselines);
                DiagnosticLog2.Runtime($"[CLAN-MODE] DormantBaselineRestore restored={restored} " +
                           $"sharedMvpActive={(_sharedClanMembershipProbeActive ? 1 : 0)} " +
                           $"sharedClan={EmptyAsNone(_sharedClanMembershipProbeLogicalClanId)}");
            }
        }

        /// <summary>
        /// Polls, detects change and sends. A poll is skipped while a snapshot exists and less than
        /// 250 ms have passed. A changed snapshot is logged, evaluated, offered to presentation
        /// repair and sent at once; an unchanged one is sent only when the timer reaches 10
        /// seconds. Example: with steady 16 ms ticks, an unchanged clan is rebuilt about every 250
        /// ms and sent once every 10 seconds.
        /// </summary>
        private void OnTick(float dt)
        {
            using var scope = PerfProbe.BeginScope(nameof(ClanModeSyncBehavior) + ".OnTick");
            if (!CoopSession.IsActive || Campaign.Current == null)
            {
                return;
            }

            // The timer advances on every active tick, including throttled ones, so the resend
            // interval is measured in summed dt.
            _sendTimer += dt;
            var now = DateTime.UtcNow;
            if (_hasLocalSnapshot && _lastPassiveSnapshotPollUtc != DateTime.MinValue
                && now - _lastPassiveSnapshotPollUtc < PassiveSnapshotPollInterval)
            {
                return;
            }

            _lastPassiveSnapshotPollUtc = now;
            // Nothing can be built when there is neither a hero nor a player clan. Before the
            // first snapshot the throttle does not apply, so this retries every tick.
            if (!TryBuildLocalSnapshot(out var snapshot))
            {
                return;
            }

            _hasLocalSnapshot = true;
            _lastLocalSnapshot = snapshot;
            var signature = snapshot.Serialize();
            var changed = !string.Equals(signature, _lastLocalSignature, StringComparison.Ordinal);
            if (changed)
            {
                _lastLocalSignature = signature;
                LogLocalSnapshot(snapshot);
                LogCurrentEvaluation("local-change");
                TryRepairLocalSharedClanPresentation("local-change");
            }

            // Unchanged and not yet due: skip the send but keep the timer running.
            if (!changed && _sendTimer < ResendIntervalSeconds)
            {
                return;
            }

            _sendTimer = 0f;
            SendLocalSnapshot(snapshot);
        }

        /// <summary>
        /// Accepts a peer identity packet. A nonzero sequence at or below the last accepted one is
        /// dropped: with last 7, packets 7 and 5 are dropped and 8 is taken, while 0 always passes.
        /// The ghost refresh runs only when the content changed. The evaluation, presentation
        /// repair, kingdom snapshot and pending replays run on every accepted packet, including
        /// periodic resends.
        /// </summary>
        public void HandlePlayerClanIdentity(byte[] data)
        {
            var packet = PacketSerializer.DeserializePlayerClanIdentitySnapshot(data);
            if (packet.SequenceNumber != 0 && packet.SequenceNumber <= _lastRemoteSequenceNumber)
            {
                DiagnosticLog2.Native($"[CLAN-MODE] Drop stale identity seq={packet.SequenceNumber} last={_lastRemoteSequenceNumber}");
                return;
            }

            _lastRemoteSequenceNumber = packet.SequenceNumber;
            var snapshot = FromPacket(packet);
            _hasRemoteSnapshot = true;
            _lastRemoteSnapshot = snapshot;
            var signature = snapshot.Serialize();
            if (!string.Equals(signature, _lastRemoteSignature, StringComparison.Ordinal))
            {
                _lastRemoteSignature = signature;
                LogRemoteSnapshot(packet.SequenceNumber, snapshot);
                GhostPartyController.RefreshRemoteClanIdentity("remote-identity");
            }

            LogCurrentEvaluation("remote-update");
            TryRepairLocalSharedClanPresentation("remote-update");
            TryApplyRemoteClanKingdomSnapshot(snapshot, "remote-identity");
            // Pending full kingdom syncs and settlement owner changes that wait for the remote
            // identity are flushed here, after the remote clan's kingdom snapshot has been
            // applied.
            KingdomSyncBehavior.Instance?.TryFlushPendingFullSync("remote-identity");
            TownSyncBehavior.Instance?.ReplayPendingSettlementOwnerChanges("remote-identity");
        }

        /// <summary>
        /// Forgets only the peer. The local snapshot and the probe flag stay, so CurrentMode
        /// reports ScopeKind.Value2 while the probe is active and ScopeKind.Value0 otherwise.
        /// </summary>
        public void HandleRemoteDisconnected()
        {
            _hasRemoteSnapshot = false;
            _lastRemoteSnapshot = default;
            _lastRemoteSequenceNumber = 0;
            _lastRemoteSignature = "";
            _lastDomainSignature = "";
            DiagnosticLog2.Runtime("[CLAN-MODE] RemoteIdentity cleared reason=remote-disconnected");
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogClanModeChange(
                ScopeKind.Value0.ToString(),
                "remote-disconnected",
                "remote-disconnected",
                _sharedClanMembershipProbeActive));
            LogCurrentEvaluation("remote-disconnected");
        }

        /// <summary>
        /// Sends the local snapshot now, bypassing the poll throttle and the change check. It
        /// stores the signature and poll time so the next tick sees no change and waits. It leaves
        /// the send timer alone and skips evaluation and presentation repair.
        /// </summary>
        public void ForceSendLocalSnapshot(string reason)
        {
            if (!CoopSession.IsActive || Campaign.Current == null)
            {
                return;
            }

            if (!TryBuildLocalSnapshot(out var snapshot))
            {
                return;
            }

            _hasLocalSnapshot = true;
            _lastLocalSnapshot = snapshot;
            _lastLocalSignature = snapshot.Serialize();
            _lastPassiveSnapshotPollUtc = DateTime.UtcNow;
            LogLocalSnapshot(snapshot);
            SendLocalSnapshot(snapshot);
            DiagnosticLog2.Runtime("[CLAN-MODE] Forced identity send reason=" + reason);
        }

        /// <summary>
        /// Preflight with this side as both initiator and joining slot, aimed at the host slot.
        /// </summary>
        internal uint RequestSharedClanPreflight(
            MigrationPlan[] assets,
            bool scaryConfirmationAccepted,
            FiefPolicy fiefPolicy)
        {
            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            return RequestSharedClanPreflightForSlots(
                assets,
                scaryConfirmationAccepted,
                fiefPolicy,
                localSlot,
                localSlot,
                LayerKind.Value1);
        }

        /// <summary>
        /// Shared by every preflight path. The request id, a copy of the assets and the fief policy
        /// are recorded before the packet goes out, because on the host the request is handled
        /// synchronously and its dialog may appear before this method returns. Null assets are sent
        /// as an empty list. A host handles the bytes directly, a client sends them to the host,
        /// and a session with neither role only logs.
        /// </summary>
        private uint RequestSharedClanPreflightForSlots(
            MigrationPlan[] assets,
            bool scaryConfirmationAccepted,
            FiefPolicy fiefPolicy,
            LayerKind initiatorSlot,
            LayerKind joiningSlot,
            LayerKind targetSlot)
        {
            var requestId = ++_nextSharedClanPreflightRequestId;
            var effectiveAssets = assets ?? Array.Empty<MigrationPlan>();
            var packet = new SharedClanPreflightRequestPacket
            {
                RequestId = requestId,
                InitiatorSlot = (byte)initiatorSlot,
                JoiningSlot = (byte)joiningSlot,
                TargetSlot = (byte)targetSlot,
                ScaryConfirmationAccepted = scaryConfirmationAccepted,
                FiefPolicy = (byte)fiefPolicy,
                Assets = effectiveAssets.Select(ToPacketAsset).ToArray()
            };
            // Set from the array just built so the count and the list always agree.
            packet.AssetCount = packet.Assets.Length;

            _lastSharedClanPreflightRequestId = requestId;
            _lastSharedClanPreflightAssets = effectiveAssets.ToArray();
            _lastSharedClanPreflightFiefPolicy = fiefPolicy;

            var data = PacketSerializer.SerializeSharedClanPreflightRequest(packet);
            if (CoopSession.IsHost)
            {
                HandleSharedClanPreflightRequest(data);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(data);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedPreflightRequestSent request={requestId} " +
                $"initiator={initiatorSlot} joining={joiningSlot} target={targetSlot} " +
                $"assets={packet.AssetCount} confirmed={(scaryConfirmationAccepted ? 1 : 0)}");
            return requestId;
        }

        /// <summary>
        /// Host-side evaluation. A request that reaches a non-host, or whose initiator is not the
        /// host slot, is logged and ignored, so only the host decides preflights. The result is
        /// broadcast to clients and also handled locally, so the host stores and presents it too;
        /// without a server only the local handler runs.
        /// </summary>
        public void HandleSharedClanPreflightRequest(byte[] data)
        {
            var packet = PacketSerializer.DeserializeSharedClanPreflightRequest(data);
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime($"[CLAN-MODE] SharedPreflightRequestIgnored request={packet.RequestId} reason=not-host");
                return;
            }

            if (packet.InitiatorSlot != (byte)LayerKind.Value1)
            {
                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedPreflightRequestIgnored request={packet.RequestId} " +
                    $"reason=host-only initiator={(LayerKind)packet.InitiatorSlot}");
                return;
            }

            var result = BuildSharedClanPreflightResult(packet);
            var resultData = PacketSerializer.SerializeSharedClanPreflightResult(result);
            if (CoopSession.Server != null)
            {
                CoopSession.Server.BroadcastRawReliable(resultData);
                HandleSharedClanPreflightResult(resultData);
            }
            else
            {
                HandleSharedClanPreflightResult(resultData);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedPreflightRequestEvaluated request={packet.RequestId} " +
                $"outcome={(PreflightOutcome)result.Outcome} blockers={result.BlockingReasonCount} " +
                $"cleanup={result.CleanupCandidateCount} confirmed={(packet.ScaryConfirmationAccepted ? 1 : 0)}");
        }

        /// <summary>
        /// Runs wherever a result arrives. It stores the result, marks it present and builds the
        /// presentation, which only the host turns into a dialog.
        /// </summary>
        public void HandleSharedClanPreflightResult(byte[] data)
        {
            _lastSharedClanPreflightResult = PacketSerializer.DeserializeSharedClanPreflightResult(data);
            _hasSharedClanPreflightResult = true;

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedPreflightResult request={_lastSharedClanPreflightResult.RequestId} " +
                $"outcome={(PreflightOutcome)_lastSharedClanPreflightResult.Outcome} " +
                $"authority={(LayerKind)_lastSharedClanPreflightResult.AuthoritySlot} " +
                $"blockers={_lastSharedClanPreflightResult.BlockingReasonCount} " +
                $"cleanup={_lastSharedClanPreflightResult.CleanupCandidateCount} " +
                $"preserveNativeLeaders={(_lastSharedClanPreflightResult.PreserveLocalNativeLeaders ? 1 : 0)}");
            PresentSharedClanPreflightResult(_lastSharedClanPreflightResult);
        }

        /// <summary>
        /// Leave preview with this side's own slot as both initiator and leaver.
        /// </summary>
        internal uint RequestSharedClanLeavePreview()
        {
            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            return RequestSharedClanLeavePreviewForSlots(localSlot, localSlot);
        }

        /// <summary>
        /// Same send pattern as preflight: a pre-incremented id, synchronous handling on a host,
        /// and forwarding from a client. Nothing is recorded here; the preview result is stored
        /// when it comes back.
        /// </summary>
        private uint RequestSharedClanLeavePreviewForSlots(
            LayerKind initiatorSlot,
            LayerKind leavingSlot)
        {
            var requestId = ++_nextSharedClanLeavePreviewRequestId;
            var packet = new SharedClanLeavePreviewRequestPacket
            {
                RequestId = requestId,
                InitiatorSlot = (byte)initiatorSlot,
                LeavingSlot = (byte)leavingSlot
            };
            var data = PacketSerializer.SerializeSharedClanLeavePreviewRequest(packet);

            if (CoopSession.IsHost)
            {
                HandleSharedClanLeavePreviewRequest(data);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(data);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeavePreviewRequestSent request={requestId} " +
                $"initiator={initiatorSlot} leaving={leavingSlot}");
            return requestId;
        }

        /// <summary>
        /// Leave apply for this side's own slot. The native restore probe defaults to off, and
        /// BuildSharedClanLeaveApplyResult blocks a request without it.
        /// </summary>
        internal uint RequestSharedClanLeaveApply(bool scaryConfirmationAccepted, bool nativeRestoreProbeRequested = false)
        {
            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            return RequestSharedClanLeaveApplyForSlots(
                localSlot,
                localSlot,
                scaryConfirmationAccepted,
                nativeRestoreProbeRequested);
        }

        /// <summary>
        /// Sends a leave apply request the same way as the other flows. The flags pass through
        /// unchanged; the host turns a missing confirmation or probe into blockers.
        /// </summary>
        private uint RequestSharedClanLeaveApplyForSlots(
            LayerKind initiatorSlot,
            LayerKind leavingSlot,
            bool scaryConfirmationAccepted,
            bool nativeRestoreProbeRequested)
        {
            var requestId = ++_nextSharedClanLeaveApplyRequestId;
            var packet = new SharedClanLeaveApplyRequestPacket
            {
                RequestId = requestId,
                InitiatorSlot = (byte)initiatorSlot,
                LeavingSlot = (byte)leavingSlot,
                ScaryConfirmationAccepted = scaryConfirmationAccepted,
                NativeRestoreProbeRequested = nativeRestoreProbeRequested
            };
            var data = PacketSerializer.SerializeSharedClanLeaveApplyRequest(packet);

            if (CoopSession.IsHost)
            {
                HandleSharedClanLeaveApplyRequest(data);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(data);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeaveApplyRequestSent request={requestId} " +
                $"initiator={initiatorSlot} leaving={leavingSlot} " +
                $"confirmed={(scaryConfirmationAccepted ? 1 : 0)} nativeProbe={(nativeRestoreProbeRequested ? 1 : 0)}");
            return requestId;
        }

        /// <summary>
        /// Host-side leave preview, with the same host and initiator gates as the preflight
        /// handler. The result is broadcast and also handled locally.
        /// </summary>
        public void HandleSharedClanLeavePreviewRequest(byte[] data)
        {
            var packet = PacketSerializer.DeserializeSharedClanLeavePreviewRequest(data);
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime($"[CLAN-MODE] SharedLeavePreviewRequestIgnored request={packet.RequestId} reason=not-host");
                return;
            }

            if (packet.InitiatorSlot != (byte)LayerKind.Value1)
            {
                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedLeavePreviewRequestIgnored request={packet.RequestId} " +
                    $"reason=host-only initiator={(LayerKind)packet.InitiatorSlot}");
                return;
            }

            var result = BuildSharedClanLeavePreviewResult(packet);
            var resultData = PacketSerializer.SerializeSharedClanLeavePreviewResult(result);
            if (CoopSession.Server != null)
            {
                CoopSession.Server.BroadcastRawReliable(resultData);
                HandleSharedClanLeavePreviewResult(resultData);
            }
            else
            {
                HandleSharedClanLeavePreviewResult(resultData);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeavePreviewRequestEvaluated request={packet.RequestId} " +
                $"outcome={(LeaveOutcome)result.Outcome} blockers={result.BlockingReasonCount} " +
                $"leaving={(LayerKind)result.LeavingSlot} dormantState={(FormKind)result.DormantState}");
        }

        public void HandleSharedClanLeavePreviewResult(byte[] data)
        {
            _lastSharedClanLeavePreviewResult = PacketSerializer.DeserializeSharedClanLeavePreviewResult(data);
            _hasSharedClanLeavePreviewResult = true;

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeavePreviewResult request={_lastSharedClanLeavePreviewResult.RequestId} " +
                $"outcome={(LeaveOutcome)_lastSharedClanLeavePreviewResult.Outcome} " +
                $"authority={(LayerKind)_lastSharedClanLeavePreviewResult.AuthoritySlot} " +
                $"leaving={(LayerKind)_lastSharedClanLeavePreviewResult.LeavingSlot} " +
                $"blockers={_lastSharedClanLeavePreviewResult.BlockingReasonCount} " +
                $"dormantState={(FormKind)_lastSharedClanLeavePreviewResult.DormantState}");
            PresentSharedClanLeavePreviewResult(_lastSharedClanLeavePreviewResult);
        }

        /// <summary>
        /// Host-side leave apply. Building the result may declare wars for the remote clan and
        /// retie parties. The host's probe flag is cleared before serializing, so the host's mode
        /// has changed by the time clients receive the result. With a server the result is only
        /// broadcast; without one it goes through the local result handler. Spouse migration then
        /// runs on the host directly.
        /// </summary>
        public void HandleSharedClanLeaveApplyRequest(byte[] data)
        {
            var packet = PacketSerializer.DeserializeSharedClanLeaveApplyRequest(data);
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime($"[CLAN-MODE] SharedLeaveApplyRequestIgnored request={packet.RequestId} reason=not-host");
                return;
            }

            if (packet.InitiatorSlot != (byte)LayerKind.Value1)
            {
                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedLeaveApplyRequestIgnored request={packet.RequestId} " +
                    $"reason=host-only initiator={(LayerKind)packet.InitiatorSlot}");
                return;
            }

            var result = BuildSharedClanLeaveApplyResult(packet);
            TryClearHostSharedClanMembershipProbe(result);
            var resultData = PacketSerializer.SerializeSharedClanLeaveApplyResult(result);
            if (CoopSession.Server != null)
            {
                CoopSession.Server.BroadcastRawReliable(resultData);
            }
            else
            {
                HandleSharedClanLeaveApplyResult(resultData);
            }
            TryApplySharedClanSpouseMigrationFromLeaveResult(result, "host-leave-apply");
            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeaveApplyRequestEvaluated request={packet.RequestId} " +
                $"outcome={(LeaveApplyOutcome)result.Outcome} blockers={result.BlockingReasonCount} " +
                $"leaving={(LayerKind)result.LeavingSlot} dormantState={(FormKind)result.DormantState} " +
                $"nativeProbe={(result.NativeRestoreProbeRequested ? 1 : 0)}");
        }

        /// <summary>
        /// Applies a leave result on the receiving side. The native restore probe acts only where
        /// the local slot is the leaving one, and spouse migration only when the result carries an
        /// applicable plan. The remote ghost's clan assignment is then refreshed.
        /// </summary>
        public void HandleSharedClanLeaveApplyResult(byte[] data)
        {
            _lastSharedClanLeaveApplyResult = PacketSerializer.DeserializeSharedClanLeaveApplyResult(data);
            _hasSharedClanLeaveApplyResult = true;
            TryApplyNativeLeaveRestoreProbe(_lastSharedClanLeaveApplyResult);
            TryApplySharedClanSpouseMigrationFromLeaveResult(_lastSharedClanLeaveApplyResult, "leave-result");
            CoopCampaignBehavior.Instance?.RefreshRemoteGhostClanAssignment("shared-leave-apply-result");

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeaveApplyResult request={_lastSharedClanLeaveApplyResult.RequestId} " +
                $"outcome={(LeaveApplyOutcome)_lastSharedClanLeaveApplyResult.Outcome} " +
                $"authority={(LayerKind)_lastSharedClanLeaveApplyResult.AuthoritySlot} " +
                $"leaving={(LayerKind)_lastSharedClanLeaveApplyResult.LeavingSlot} " +
                $"blockers={_lastSharedClanLeaveApplyResult.BlockingReasonCount} " +
                $"dormantState={(FormKind)_lastSharedClanLeaveApplyResult.DormantState} " +
                $"nativeProbe={(_lastSharedClanLeaveApplyResult.NativeRestoreProbeRequested ? 1 : 0)}");
        }

        /// <summary>
        /// Join apply with this side as initiator and joining slot, aimed at the host slot. The
        /// native probe defaults to off.
        /// </summary>
        internal uint RequestSharedClanJoinApply(
            MigrationPlan[] assets,
            bool scaryConfirmationAccepted,
            FiefPolicy fiefPolicy,
            bool nativeApplyProbeRequested = false)
        {
            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            return RequestSharedClanJoinApplyForSlots(
                assets,
                scaryConfirmationAccepted,
                fiefPolicy,
                nativeApplyProbeRequested,
                localSlot,
                localSlot,
                LayerKind.Value1);
        }

        /// <summary>
        /// Packs and sends a join apply request like the preflight path but records nothing
        /// locally; the asset list is whatever the caller passes.
        /// </summary>
        private uint RequestSharedClanJoinApplyForSlots(
            MigrationPlan[] assets,
            bool scaryConfirmationAccepted,
            FiefPolicy fiefPolicy,
            bool nativeApplyProbeRequested,
            LayerKind initiatorSlot,
            LayerKind joiningSlot,
            LayerKind targetSlot)
        {
            var requestId = ++_nextSharedClanJoinApplyRequestId;
            var effectiveAssets = assets ?? Array.Empty<MigrationPlan>();
            var packet = new SharedClanJoinApplyRequestPacket
            {
                RequestId = requestId,
                InitiatorSlot = (byte)initiatorSlot,
                JoiningSlot = (byte)joiningSlot,
                TargetSlot = (byte)targetSlot,
                ScaryConfirmationAccepted = scaryConfirmationAccepted,
                NativeApplyProbeRequested = nativeApplyProbeRequested,
                FiefPolicy = (byte)fiefPolicy,
                Assets = effectiveAssets.Select(ToPacketAsset).ToArray()
            };
            packet.AssetCount = packet.Assets.Length;
            var data = PacketSerializer.SerializeSharedClanJoinApplyRequest(packet);

            if (CoopSession.IsHost)
            {
                HandleSharedClanJoinApplyRequest(data);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(data);
            }

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedJoinApplyRequestSent request={requestId} " +
                $"initiator={initiatorSlot} joining={joiningSlot} target={targetSlot} assets={packet.AssetCount} " +
                $"confirmed={(scaryConfirmationAccepted ? 1 : 0)} nativeProbe={(nativeApplyProbeRequested ? 1 : 0)}");
            return requestId;
        }

        /// <summary>
        /// Host-side join apply, in an order that matters. The result is built, which may disband
        /// or retie client parties. The dormant baseline and host probe are recorded before clients
        /// hear of the join. The result is then sent, world parties are resynced and the spouse is
        /// migrated. Fiefs are transferred last; the probe flag is already set by then, so the
        /// transfer revalidates without the mode check. With a server the host does not store the
        /// result in its own result fields.
        /// </summary>
        public void HandleSharedClanJoinApplyRequest(byte[] data)
        {
            var packet = PacketSerializer.DeserializeSharedClanJoinApplyRequest(data);
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Runtime($"[CLAN-MODE] SharedJoinApplyRequestIgnored request={packet.RequestId} reason=not-host");
                return;
            }

            if (packet.InitiatorSlot != (byte)LayerKind.Value1)
            {
                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedJoinApplyRequestIgnored request={packet.RequestId} " +
                    $"reason=host-only initiator={(LayerKind)packet.InitiatorSlot}");
                return;
            }

            var result = BuildSharedClanJoinApplyResult(packet);
            TryRecordDormantBaselineFromJoinApplyResult(result, "host-apply-plan");
            TryRecordHostSharedClanMembershipProbe(result);
            var resultData = PacketSerializer.SerializeSharedClanJoinApplyResult(result);
            if (CoopSession.Server != null)
            {
                CoopSession.Server.BroadcastRawReliable(resultData);
            }
            else
            {
                HandleSharedClanJoinApplyResult(resultData);
            }

            TrySendSharedClanWorldPartyCatchup(result);
            TryApplySharedClanSpouseMigrationFromJoinResult(result, "host-join-apply");
            ExecuteSharedClanFiefTransferRemapPrototypeAfterPlannedJoin(packet, result);

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedJoinApplyRequestEvaluated request={packet.RequestId} " +
                $"outcome={(JoinApplyOutcome)result.Outcome} blockers={result.BlockingReasonCount} " +
                $"joining={(LayerKind)result.JoiningSlot} target={(LayerKind)result.TargetSlot} " +
                $"cleanup={result.CleanupCandidateCount} dormantState={(FormKind)result.DormantState}");
        }

        /// <summary>
        /// Stores a join result and applies the receiver's part. It records the dormant baseline;
        /// on a host without a server this was already done while building, and recording again
        /// replaces the same key. The native join probe runs only where the local slot is the
        /// joining one, and the spouse is migrated when the plan allows.
        /// </summary>
        public void HandleSharedClanJoinApplyResult(byte[] data)
        {
            _lastSharedClanJoinApplyResult = PacketSerializer.DeserializeSharedClanJoinApplyResult(data);
            _hasSharedClanJoinApplyResult = true;
            TryRecordDormantBaselineFromJoinApplyResult(_lastSharedClanJoinApplyResult, "result-received");
            TryApplyNativeJoinApplyProbe(_lastSharedClanJoinApplyResult);
            TryApplySharedClanSpouseMigrationFromJoinResult(_lastSharedClanJoinApplyResult, "join-result");

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedJoinApplyResult request={_lastSharedClanJoinApplyResult.RequestId} " +
                $"outcome={(JoinApplyOutcome)_lastSharedClanJoinApplyResult.Outcome} " +
                $"authority={(LayerKind)_lastSharedClanJoinApplyResult.AuthoritySlot} " +
                $"joining={(LayerKind)_lastSharedClanJoinApplyResult.JoiningSlot} " +
                $"target={(LayerKind)_lastSharedClanJoinApplyResult.TargetSlot} " +
                $"blockers={_lastSharedClanJoinApplyResult.BlockingReasonCount} " +
                $"cleanup={_lastSharedClanJoinApplyResult.CleanupCandidateCount} " +
                $"dormantState={(FormKind)_lastSharedClanJoinApplyResult.DormantState} " +
                $"nativeProbe={(_lastSharedClanJoinApplyResult.NativeApplyProbeRequested ? 1 : 0)}");
        }

        /// <summary>
        /// Builds and stores the leave preview prompt. The dialog is skipped during test auto-run
        /// and on clients, which only keep the prompt.
        /// </summary>
        private void PresentSharedClanLeavePreviewResult(SharedClanLeavePreviewResultPacket result)
        {
            var presentation = LeavePreviewBuilder.Build(result);
            _lastSharedClanLeavePreviewPresentation = presentation;
            _hasSharedClanLeavePreviewPresentation = true;
            _lastSharedClanLeavePreviewUiTargeted = CoopSession.IsHost;

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedLeavePreviewPresentation request={presentation.RequestId} " +
                $"title=\"{EscapeLogValue(presentation.Title)}\" blocked={(presentation.IsBlocked ? 1 : 0)} " +
                $"primaryEnabled={(presentation.CanApply ? 1 : 0)} lines={presentation.Lines.Count}");

            if (CoopSession.TestAutoRun)
            {
                return;
            }

            if (!CoopSession.IsHost)
            {
                return;
            }

            ShowSharedClanLeavePreviewInquiry(presentation);
        }

        /// <summary>
        /// With CanApply the inquiry shows two buttons: the first, labelled with StatusLabel,
        /// requests the leave apply, and the second, labelled with ActionLabel, does nothing.
        /// Otherwise a single ActionLabel button closes it. The apply button always targets the
        /// client slot, whatever slot was previewed.
        /// </summary>
        private void ShowSharedClanLeavePreviewInquiry(LeavePreview presentation)
        {
            if (presentation.CanApply)
            {
                InformationManager.ShowInquiry(new InquiryData(
                    presentation.Title,
                    string.Join("\n", presentation.Lines),
                    true,
                    true,
                    presentation.StatusLabel,
                    presentation.ActionLabel,
                    () =>
                    {
                        RequestHostSharedClanLeaveApplyForClient();
                        InformationManager.DisplayMessage(new InformationMessage("[BT] Shared clan leave requested.", Colors.Cyan));
                    },
                    () => { }),
                    false);
                return;
            }

            InformationManager.ShowInquiry(new InquiryData(
                presentation.Title,
                string.Join("\n", presentation.Lines),
                true,
                false,
                presentation.ActionLabel,
                "",
                () => { },
                () => { }),
                false);
        }

        /// <summary>
        /// Builds and stores the preflight prompt. The dialog is host-only and skipped during test
        /// auto-run.
        /// </summary>
        private void PresentSharedClanPreflightResult(SharedClanPreflightResultPacket result)
        {
            var presentation = SharedClanPreflight.BuildPrompt(result);
            _lastSharedClanPreflightPresentation = presentation;
            _hasSharedClanPreflightPresentation = true;
            _lastSharedClanPreflightUiTargeted = CoopSession.IsHost;

            DiagnosticLog2.Runtime(
                $"[CLAN-MODE] SharedPreflightPresentation request={presentation.RequestId} " +
                $"title=\"{EscapeLogValue(presentation.Title)}\" blocked={(presentation.IsRequired ? 1 : 0)} " +
                $"primaryEnabled={(presentation.IsBlocking ? 1 : 0)} " +
                $"requiresConfirmation={(presentation.IsActionable ? 1 : 0)} " +
                $"lines={presentation.Items.Count}");

            if (CoopSession.TestAutoRun)
            {
                return;
            }

            if (!CoopSession.IsHost)
            {
                // Buttons remain host/singleplayer-owned. Clients can observe the authority result,
                // but must not present native confirmations as if they owned remote world state.
                return;
            }

            ShowSharedClanPreflightInquiry(presentation);
        }

        /// <summary>
        /// Three shapes, chosen from the prompt. With the primary action disabled it shows
        /// information only. When confirmation is required, the button re-sends the preflight with
        /// confirmation accepted. Otherwise the button requests the join. Expiry example: a dialog
        /// for request 4 is still open when request 5 is sent, so clicking it compares 5 with 4 and
        /// shows the expired message instead.
        /// </summary>
        private void ShowSharedClanPreflightInquiry(PreflightNotice presentation)
        {
            var text = string.Join("\n", presentation.Items);
            if (!presentation.IsBlocking)
            {
                InformationManager.ShowInquiry(new InquiryData(
                    presentation.Title,
                    text,
                    true,
                    false,
                    presentation.Footnote,
                    "",
                    () => { },
                    () => { }),
                    false);
                return;
            }

            if (presentation.IsActionable)
            {
                InformationManager.ShowInquiry(new InquiryData(
                    presentation.Title,
                    text,
                    true,
                    true,
                    presentation.Subtitle,
                    presentation.Footnote,
                    () =>
                    {
                        // The lambda captures the presentation, so its RequestId is the one shown,
                        // while the field holds the latest request sent.
                        if (_lastSharedClanPreflightRequestId == presentation.RequestId)
                        {
                            RequestHostSharedClanPreflightForClient(scaryConfirmationAccepted: true, fiefPolicy: _lastSharedClanPreflightFiefPolicy);
                        }
                        else
                        {
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT] Shared clan confirmation expired. Please request preflight again.",
                                Colors.Yellow));
                        }
                    },
                    () => { }),
                    false);
                return;
            }

            InformationManager.ShowInquiry(new InquiryData(
                presentation.Title,
                text,
                true,
                true,
                presentation.Subtitle,
                presentation.Footnote,
                () =>
                {
                    RequestHostSharedClanJoinApplyForClient();
                    InformationManager.DisplayMessage(new InformationMessage("[BT] Shared clan join requested.", Colors.Cyan));
                },
                () => { }),
                false);
        }

        /// <summary>
        /// Double quotes become single quotes so a title cannot end the quoted field in the log
        /// line early.
        /// </summary>
        private static string EscapeLogValue(string value)
        {
            return (value ?? "").Replace("\"", "'");
        }

        /// <summary>
        /// A party can be a client companion asset only on the client slot. The method gathers
        /// whether the party is a synced caravan, its registry identity and kind, the owner slot of
        /// its registry entry (Value0 when there is none), and whether it mirrors a local companion
        /// caravan. The decision is left to PreflightEvaluator, and syncId is set from the registry
        /// even when the result is false.
        /// </summary>
        private static bool TryClassifyBtClientCompanionAsset(
            MobileParty party,
            LayerKind localSlot,
            out AssetKind kind,
            out ulong syncId)
        {
            kind = AssetKind.Other;
            syncId = 0;
            if (localSlot != LayerKind.Value2)
            {
                return false;
            }

            var knownCaravan = CoopSession.SyncedCaravanIds.Contains(party.StringId);
            var hasIdentity = WorldPartyRegistry.TryGetRegisteredParty(party, out var registeredSyncId, out var registeredKind);
            syncId = registeredSyncId;

            var owner = LayerKind.Value0;
            if (hasIdentity && WorldPartyRegistry.TryGetEntry(registeredSyncId, out var trackedEntry))
            {
                owner = trackedEntry.Authority;
            }

            return TestCommands.PreflightEvaluator.TryClassifyCompanion(
                localSlot,
                knownCaravan,
                hasIdentity,
                registeredKind,
                owner,
                IsLocalClientCompanionCaravanMirror(party),
                out kind);
        }

        /// <summary>
        /// True for a caravan owned by the main hero, belonging to no clan or to the player clan,
        /// and led by a hero other than the main hero who is a companion of the player clan.
        /// </summary>
        private static bool IsLocalClientCompanionCaravanMirror(MobileParty party)
        {
            if (party.PartyComponent is not CaravanPartyComponent caravan || caravan.Owner != Hero.MainHero)
            {
                return false;
            }

            if (party.ActualClan != null && party.ActualClan != Clan.PlayerClan)
            {
                return false;
            }

            var leader = party.LeaderHero;
            if (leader == null || leader == Hero.MainHero)
            {
                return false;
            }

            return leader.CompanionOf == Clan.PlayerClan || leader.IsPlayerCompanion;
        }

        /// <summary>
        /// Fails only when there is neither a main hero nor a player clan. Clan facts come from the
        /// hero's clan, falling back to the player clan, while PlayerClanId and HeroClanId are
        /// recorded separately. Missing values become empty text, zero, false or 'unknown', and the
        /// slot is the current session role.
        /// </summary>
        private static bool TryBuildLocalSnapshot(out PartyInfo snapshot)
        {
            snapshot = default;
            var hero = Hero.MainHero;
            var party = MobileParty.MainParty;
            var playerClan = Clan.PlayerClan;
            var heroClan = hero?.Clan;
            var effectiveClan = heroClan ?? playerClan;
            if (hero == null && playerClan == null)
            {
                return false;
            }

            var campaign = Campaign.Current;
            var game = Game.Current;
            var slot = GetLocalSlot();
            snapshot = new PartyInfo(
                slot,
                hero?.StringId ?? "",
                party?.StringId ?? "",
                playerClan?.StringId ?? "",
                heroClan?.StringId ?? "",
                effectiveClan?.Name?.ToString() ?? "",
                effectiveClan?.Banner?.BannerCode ?? "",
                effectiveClan?.Tier ?? 0,
                effectiveClan?.Renown ?? 0f,
                effectiveClan?.Influence ?? 0f,
                effectiveClan?.Kingdom?.StringId ?? "",
                effectiveClan?.Culture?.StringId ?? "",
                campaign?.GameMode.ToString() ?? "unknown",
                game?.GameType?.GetType().Name ?? "unknown",
                effectiveClan?.InformalName?.ToString() ?? "",
                effectiveClan?.Leader?.StringId ?? "",
                effectiveClan?.Color ?? 0,
                effectiveClan?.Color2 ?? 0,
                effectiveClan?.ClanOriginalBanner?.BannerCode ?? "",
                effectiveClan?.IsUnderMercenaryService ?? false,
                effectiveClan?.CurrentTotalStrength ?? 0f);
            return true;
        }

        /// <summary>
        /// Sequence numbers are pre-incremented, so the first packet carries 1 and does not hit the
        /// receiver's zero bypass. The host broadcasts reliably and in order, a client sends to the
        /// host, and a session with neither role only logs.
        /// </summary>
        private void SendLocalSnapshot(PartyInfo snapshot)
        {
            var packet = ToPacket(++_sequenceNumber, snapshot);
            var data = PacketSerializer.SerializePlayerClanIdentitySnapshot(packet);
            if (CoopSession.IsHost)
            {
                CoopSession.Server?.BroadcastRawReliableOrdered(data);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(data);
            }

            DiagnosticLog2.Native($"[CLAN-MODE] Sent identity seq={packet.SequenceNumber} slot={snapshot.Side} " +
                              $"rawClan={snapshot.PartyKey} logicalClan={snapshot.DisplayKey}");
        }

        /// <summary>
        /// Logs the domain state, then the mode. The probe override matches CurrentMode, so the log
        /// and the property agree. If either snapshot is missing, it logs a waiting reason and
        /// skips telemetry.
        /// </summary>
        private void LogCurrentEvaluation(string source)
        {
            LogDomainState(source);

            if (!_hasLocalSnapshot || !_hasRemoteSnapshot)
            {
                DiagnosticLog2.Runtime($"[CLAN-MODE] Mode source={source} mode={ScopeKind.Value0} " +
                           $"reason=waiting-for-peer hasLocal={_hasLocalSnapshot} hasRemote={_hasRemoteSnapshot}");
                return;
            }

            var decision = ValidationRules.ValidateClans(_lastLocalSnapshot, _lastRemoteSnapshot, false);
            if (_sharedClanMembershipProbeActive)
            {
                decision = new ValidationResult(
                    ScopeKind.Value2,
                    "native-join-apply-probe");
            }

            DiagnosticLog2.Runtime($"[CLAN-MODE] Mode source={source} mode={decision.Status()} reason={decision.Reason()} " +
                       $"localRawClan={_lastLocalSnapshot.PartyKey} remoteRawClan={_lastRemoteSnapshot.PartyKey} " +
                       $"localLogicalClan={_lastLocalSnapshot.DisplayKey} remoteLogicalClan={_lastRemoteSnapshot.DisplayKey}");
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogClanModeChange(
                decision.Status().ToString(),
                decision.Reason(),
                source,
                _sharedClanMembershipProbeActive));
        }

        /// <summary>
        /// Builds the combined domain snapshot from both identities, the ghost ids, the remote clan
        /// id and the dormant baseline. It writes the snapshot only when its signature changed, so
        /// repeated evaluations of the same state stay out of the log.
        /// </summary>
        private void LogDomainState(string source)
        {
            var domain = SyncSnapshotFactory.CreateWithIds(
                _hasLocalSnapshot,
                _lastLocalSnapshot,
                _hasRemoteSnapshot,
                _lastRemoteSnapshot,
                CoopSession.GhostHeroStringId,
                CoopSession.GhostPartyIds,
                CoopSession.RemoteClanStringId,
                false,
                BuildDormantDomainSnapshot());
            if (string.Equals(domain.Signature(), _lastDomainSignature, StringComparison.Ordinal))
            {
                return;
            }

            _lastDomainSignature = domain.Signature();
            DiagnosticLog2.Runtime($"[CLAN-DOMAIN] State source={source} mode={domain.Validation().Status()} reason={domain.Validation().Reason()} " +
                       $"localSlot={domain.LocalIdentity().Scope()} localHero={domain.LocalIdentity().PrimaryId()} localClan={domain.LocalIdentity().SecondaryId()} " +
                       $"remoteSlot={domain.RemoteIdentity().Scope()} remoteHero={domain.RemoteIdentity().PrimaryId()} remoteClan={domain.RemoteIdentity().SecondaryId()} " +
                       $"shared={(domain.ClanLink().IsSameClan() ? 1 : 0)} sharedClan={EmptyAsNone(domain.ClanLink().ClanId())} " +
                       $"authority={domain.ClanLink().ResultSide()} ghostHero={EmptyAsNone(domain.GhostList().HeroId())} " +
                       $"ghostParties={domain.GhostList().PartyIds().Length} remoteClanObject={EmptyAsNone(domain.GhostList().ClanId())} " +
                       $"dormant={domain.Session().Kind()} sharedProbe={(_sharedClanMembershipProbeActive ? 1 : 0)} " +
                       $"sharedProbeClan={EmptyAsNone(_sharedClanMembershipProbeLogicalClanId)}");
        }

        /// <summary>
        /// The client slot's baseline wins over the host's; with neither, a default session state
        /// is used.
        /// </summary>
        private SessionState BuildDormantDomainSnapshot()
        {
            if (_dormantClanBaselines.TryGet(LayerKind.Value2, out var clientBaseline))
            {
                return ToDormantClanSnapshot(clientBaseline);
            }

            if (_dormantClanBaselines.TryGet(LayerKind.Value1, out var hostBaseline))
            {
                return ToDormantClanSnapshot(hostBaseline);
            }

            return SessionState.CreateDefault();
        }

        /// <summary>
        /// Carries only the baseline's session mode, owner slot, HeroName and HeroId into the
        /// domain snapshot.
        /// </summary>
        private static SessionState ToDormantClanSnapshot(ClanSnapshot baseline)
        {
            return new SessionState(
                baseline.SessionMode,
                baseline.Slot,
                baseline.HeroName,
                baseline.HeroId);
        }

        /// <summary>
        /// Banners are logged by length only, and empty ids print as none.
        /// </summary>
        private static void LogLocalSnapshot(PartyInfo snapshot)
        {
            DiagnosticLog2.Runtime($"[CLAN-MODE] LocalIdentity role={GetRoleLabel()} slot={snapshot.Side} " +
                       $"gameMode={snapshot.GameMode} gameType={snapshot.GameType} " +
                       $"hero={snapshot.PlayerHeroId} party={snapshot.PlayerPartyId} playerClan={snapshot.PlayerClanId} " +
                       $"heroClan={snapshot.HeroClanId} effectiveClan={snapshot.PartyKey} logicalClan={snapshot.DisplayKey} " +
                       $"name=\"{snapshot.ClanName}\" informal=\"{snapshot.ClanInformalName}\" leader={EmptyAsNone(snapshot.ClanLeaderHeroId)} " +
                       $"tier={snapshot.ClanTier} renown={snapshot.ClanRenown:F1} influence={snapshot.ClanInfluence:F1} strength={snapshot.CurrentStrength:F1} " +
                       $"kingdom={EmptyAsNone(snapshot.KingdomId)} merc={(snapshot.IsUnderMercenaryService ? 1 : 0)} culture={EmptyAsNone(snapshot.CultureId)} " +
                       $"color={snapshot.ClanColor} color2={snapshot.ClanColor2} originalBannerLen={(snapshot.ClanOriginalBannerCode?.Length ?? 0)} " +
                       $"bannerLen={(snapshot.ClanBannerCode?.Length ?? 0)}");
        }

        private static void LogRemoteSnapshot(uint sequenceNumber, PartyInfo snapshot)
        {
            DiagnosticLog2.Runtime($"[CLAN-MODE] RemoteIdentity seq={sequenceNumber} slot={snapshot.Side} " +
                       $"gameMode={snapshot.GameMode} gameType={snapshot.GameType} " +
                       $"hero={snapshot.PlayerHeroId} party={snapshot.PlayerPartyId} playerClan={snapshot.PlayerClanId} " +
                       $"heroClan={snapshot.HeroClanId} effectiveClan={snapshot.PartyKey} logicalClan={snapshot.DisplayKey} " +
                       $"name=\"{snapshot.ClanName}\" informal=\"{snapshot.ClanInformalName}\" leader={EmptyAsNone(snapshot.ClanLeaderHeroId)} " +
                       $"tier={snapshot.ClanTier} renown={snapshot.ClanRenown:F1} influence={snapshot.ClanInfluence:F1} strength={snapshot.CurrentStrength:F1} " +
                       $"kingdom={EmptyAsNone(snapshot.KingdomId)} merc={(snapshot.IsUnderMercenaryService ? 1 : 0)} culture={EmptyAsNone(snapshot.CultureId)} " +
                       $"color={snapshot.ClanColor} color2={snapshot.ClanColor2} originalBannerLen={(snapshot.ClanOriginalBannerCode?.Length ?? 0)} " +
                       $"bannerLen={(snapshot.ClanBannerCode?.Length ?? 0)}");
        }

        /// <summary>
        /// Field-for-field copy of the snapshot into the wire packet. FromPacket is its inverse, so
        /// a field added to the snapshot needs both methods updated.
        /// </summary>
        private static PlayerClanIdentitySnapshotPacket ToPacket(uint sequenceNumber, PartyInfo snapshot)
        {
            return new PlayerClanIdentitySnapshotPacket
            {
                SequenceNumber = sequenceNumber,
                Slot = (byte)snapshot.Side,
                PlayerHeroId = snapshot.PlayerHeroId,
                PlayerPartyId = snapshot.PlayerPartyId,
                PlayerClanId = snapshot.PlayerClanId,
                HeroClanId = snapshot.HeroClanId,
                ClanName = snapshot.ClanName,
                ClanBannerCode = snapshot.ClanBannerCode,
                ClanTier = snapshot.ClanTier,
                ClanRenown = snapshot.ClanRenown,
                ClanInfluence = snapshot.ClanInfluence,
                KingdomId = snapshot.KingdomId,
                CultureId = snapshot.CultureId,
                GameMode = snapshot.GameMode,
                GameType = snapshot.GameType,
                ClanInformalName = snapshot.ClanInformalName,
                ClanLeaderHeroId = snapshot.ClanLeaderHeroId,
                ClanColor = snapshot.ClanColor,
                ClanColor2 = snapshot.ClanColor2,
                ClanOriginalBannerCode = snapshot.ClanOriginalBannerCode,
                IsUnderMercenaryService = snapshot.IsUnderMercenaryService,
                CurrentStrength = snapshot.CurrentStrength
            };
        }

        private static PartyInfo FromPacket(PlayerClanIdentitySnapshotPacket packet)
        {
            return new PartyInfo(
                (LayerKind)packet.Slot,
                packet.PlayerHeroId,
                packet.PlayerPartyId,
                packet.PlayerClanId,
                packet.HeroClanId,
                packet.ClanName,
                packet.ClanBannerCode,
                packet.ClanTier,
                packet.ClanRenown,
                packet.ClanInfluence,
                packet.KingdomId,
                packet.CultureId,
                packet.GameMode,
                packet.GameType,
                packet.ClanInformalName,
                packet.ClanLeaderHeroId,
                packet.ClanColor,
                packet.ClanColor2,
                packet.ClanOriginalBannerCode,
                packet.IsUnderMercenaryService,
                packet.CurrentStrength);
        }

        /// <summary>
        /// Checks host first, then client, and returns Value0 for a session with neither role. The
        /// host slot Value1 is what every host-only check here expects as initiator.
        /// </summary>
        private static LayerKind GetLocalSlot()
        {
            if (CoopSession.IsHost)
            {
                return LayerKind.Value1;
            }

            if (CoopSession.IsClient)
            {
                return LayerKind.Value2;
            }

            return LayerKind.Value0;
        }

        private static string GetRoleLabel()
        {
            if (CoopSession.IsHost)
            {
                return "host";
            }

            if (CoopSession.IsClient)
            {
                return "client";
            }

            return "solo";
        }

        /// <summary>
        /// Blank or whitespace values become 'none' in log fields.
        /// </summary>
        private static string EmptyAsNone(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "none" : value!;
        }

        /// <summary>
        /// Host-side preflight. Without both snapshots it answers Blocked with one reason and
        /// evaluates nothing. Otherwise the evaluator gets the request, both identities and the
        /// spouse plan of the joining slot. A host-initiated join of the client slot also gets a
        /// warning line appended.
        /// </summary>
        private SharedClanPreflightResultPacket BuildSharedClanPreflightResult(SharedClanPreflightRequestPacket packet)
        {
            if (!_hasLocalSnapshot || !_hasRemoteSnapshot)
            {
                return new SharedClanPreflightResultPacket
                {
                    RequestId = packet.RequestId,
                    Outcome = (byte)PreflightOutcome.Blocked,
                    AuthoritySlot = (byte)LayerKind.Value1,
                    PreserveLocalNativeLeaders = true,
                    HostNativeLeaderHeroId = _lastLocalSnapshot.PlayerHeroId,
                    ClientNativeLeaderHeroId = _lastRemoteSnapshot.PlayerHeroId,
                    FiefPolicy = packet.FiefPolicy,
                    BlockingReasonCount = 1,
                    BlockingReasons = new[]
                    {
                        new SharedClanPreflightBlockingReasonPacket
                        {
                            Code = "identity-snapshot-missing",
                            Message = "Clan details are still syncing. Try again in a moment.",
                            AssetId = "",
                            AssetKind = (byte)AssetKind.Other
                        }
                    },
                    WarningLines = new[] { "No live clan state was changed." },
                    ConfirmationLines = Array.Empty<string>(),
                    CleanupCandidateCount = 0,
                    CleanupCandidates = Array.Empty<SharedClanPreflightCleanupCandidatePacket>()
                };
            }

            var preflightPlan = TestCommands.PreflightEvaluator.Evaluate(
                PacketMapper.ToPreflightRequest(packet, _lastLocalSnapshot, _lastRemoteSnapshot)
                    .WithSpouseMigration(BuildSharedClanSpouseMigrationPlanForSlot((LayerKind)packet.JoiningSlot)));
            var result = PacketMapper.ToResultPacket(packet.RequestId, preflightPlan);
            if (packet.InitiatorSlot == (byte)LayerKind.Value1 &&
                packet.JoiningSlot == (byte)LayerKind.Value2)
            {
                var warnings = new List<string>(result.WarningLines ?? Array.Empty<string>())
                {
                    "Host-only shared-clan MVP does not collect a live client asset summary; use only on clean/no-asset client clans."
                };
                result.WarningLines = warnings.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Describes the spouse of the slot's player for the migration evaluator. The spouse comes
        /// from the resolved hero, or, on the host for the client slot, from the client's stored
        /// state, and no spouse gives a profile with everything false. The spouse is a shared-clan
        /// member when it is the ghost hero or its clan is the remote clan. It has a child when
        /// pregnant, when it has children, or when it is listed among the owner's children.
        /// </summary>
        internal SpouseMigrationResult BuildSharedClanSpouseMigrationPlanForSlot(LayerKind ownerSlot)
        {
            var ownerHero = ResolvePlayerHeroForSlot(ownerSlot);
            var spouse = ownerHero?.Spouse ?? ResolveStoredClientPlayerStateSpouseForSlot(ownerSlot);
            if (spouse == null)
            {
                return SpouseMigrationEvaluator.Evaluate(new SpouseProfile(
                    ownerSlot,
                    false,
                    "",
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false));
            }

            var party = spouse.PartyBelongedTo;
            var isSharedClanMember = string.Equals(
                    spouse.StringId ?? "",
                    CoopSession.GhostHeroStringId ?? "",
                    StringComparison.Ordinal)
                || (spouse.Clan != null && RemoteClanSync.IsRemoteKey(spouse.Clan.StringId));
            var hasChild = spouse.IsPregnant || (spouse.Children?.Count ?? 0) > 0 || (ownerHero?.Children?.Contains(spouse) ?? false);
            return SpouseMigrationEvaluator.Evaluate(new SpouseProfile(
                ownerSlot,
                true,
                spouse.StringId ?? "",
                spouse.IsHumanPlayerCharacter,
                isSharedClanMember,
                party != null && party.LeaderHero == spouse,
                party?.Army != null,
                spouse.GovernorOf != null,
                spouse.IsPrisoner || spouse.PartyBelongedToAsPrisoner != null,
                spouse.Issue?.IssueQuest?.IsOngoing == true,
                party?.MapEvent != null,
                hasChild));
        }

        /// <summary>
        /// Only a Blocked plan adds anything. Each set flag except None becomes 'spouse-migration-'
        /// plus its kebab-case name, in ascending flag order. Example: PartyLeader and Governor set
        /// give 'spouse-migration-party-leader' and 'spouse-migration-governor'.
        /// </summary>
        private static void AddSpouseMigrationApplyBlockers(List<string> blockers, SpouseMigrationResult spouseMigrationPlan)
        {
            if (spouseMigrationPlan.Outcome != SpouseMigrationOutcome.Blocked)
            {
                return;
            }

            foreach (JoinReasonCode blocker in Enum.GetValues(typeof(JoinReasonCode)))
            {
                if (blocker != JoinReasonCode.None && spouseMigrationPlan.Blockers.HasFlag(blocker))
                {
                    blockers.Add("spouse-migration-" + ToKebab(blocker.ToString()));
                }
            }
        }

        /// <summary>
        /// A Blocked spouse plan forces the preview to Blocked, appends the spouse blockers and
        /// recounts them. It also adds an explanatory line followed by the plan's non-blank
        /// reasons. Any other plan leaves the preview as built.
        /// </summary>
        private static SharedClanLeavePreviewResultPacket ApplySpouseMigrationLeavePreviewBlockers(
            SharedClanLeavePreviewResultPacket result,
            SpouseMigrationResult spouseMigrationPlan)
        {
            if (spouseMigrationPlan.Outcome != SpouseMigrationOutcome.Blocked)
            {
                return result;
            }

            var blockers = new List<string>(result.BlockingReasons ?? Array.Empty<string>());
            AddSpouseMigrationApplyBlockers(blockers, spouseMigrationPlan);
            result.Outcome = (byte)LeaveOutcome.Blocked;
            result.BlockingReasons = blockers.ToArray();
            result.BlockingReasonCount = result.BlockingReasons.Length;

            var lines = new List<string>(result.PreviewLines ?? Array.Empty<string>())
            {
                "Spouse migration is blocked. Resolve the spouse state before leaving shared clan."
            };
            foreach (var previewLine in spouseMigrationPlan.Reasons ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(previewLine))
                {
                    lines.Add(previewLine);
                }
            }

            result.PreviewLines = lines.ToArray();
            return result;
        }

        /// <summary>
        /// Clan id sent with an applied result so the receiver can migrate the spouse. It is the
        /// local player's clan when the owner is this side. On the host for the client slot it is
        /// the host's clan when joining or the remote clan when leaving; otherwise it is empty.
        /// </summary>
        private string ResolveSharedClanSpouseMigrationTargetClanId(LayerKind ownerSlot, bool joiningSharedClan)
        {
            if (ownerSlot == GetLocalSlot())
            {
                return Clan.PlayerClan?.StringId ?? "";
            }

            if (CoopSession.IsHost && ownerSlot == LayerKind.Value2)
            {
                return joiningSharedClan
                    ? Clan.PlayerClan?.StringId ?? ""
                    : RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            }

            return "";
        }

        /// <summary>
        /// Only an Applied join may migrate the spouse; the outcome and reason land in the join
        /// fields that the properties expose.
        /// </summary>
        private void TryApplySharedClanSpouseMigrationFromJoinResult(
            SharedClanJoinApplyResultPacket result,
            string source)
        {
            _lastSharedClanJoinSpouseMigrationApplied = TryApplySharedClanSpouseMigration(
                result.Outcome == (byte)JoinApplyOutcome.Applied,
                (SpouseMigrationOutcome)result.SpouseMigrationOutcome,
                (LayerKind)result.SpouseMigrationOwnerSlot,
                result.SpouseMigrationSpouseHeroId,
                result.SpouseMigrationTargetClanId,
                joiningSharedClan: true,
                source,
                out _lastSharedClanJoinSpouseMigrationReason);
        }

        private void TryApplySharedClanSpouseMigrationFromLeaveResult(
            SharedClanLeaveApplyResultPacket result,
            string source)
        {
            _lastSharedClanLeaveSpouseMigrationApplied = TryApplySharedClanSpouseMigration(
                result.Outcome == (byte)LeaveApplyOutcome.Applied,
                (SpouseMigrationOutcome)result.SpouseMigrationOutcome,
                (LayerKind)result.SpouseMigrationOwnerSlot,
                result.SpouseMigrationSpouseHeroId,
                result.SpouseMigrationTargetClanId,
                joiningSharedClan: false,
                source,
                out _lastSharedClanLeaveSpouseMigrationReason);
        }

        /// <summary>
        /// Checks in order: the result must be applied, the plan must name a spouse and be
        /// ApplySafe, and both the spouse hero and the target clan must resolve. It then sets the
        /// spouse's clan and reads it back, reporting target-clan-mismatch if the value did not
        /// stick. It runs on every side that receives a result, so a side without that hero reports
        /// spouse-missing.
        /// </summary>
        private bool TryApplySharedClanSpouseMigration(
            bool resultAllowsApply,
            SpouseMigrationOutcome outcome,
            LayerKind ownerSlot,
            string spouseHeroId,
            string targetClanId,
            bool joiningSharedClan,
            string source,
            out string reason)
        {
            if (!resultAllowsApply)
            {
                reason = "result-not-applied";
                return false;
            }

            if (outcome == SpouseMigrationOutcome.NoSpouse)
            {
                reason = "no-spouse";
                return false;
            }

            if (outcome != SpouseMigrationOutcome.ApplySafe)
            {
                reason = "spouse-plan-not-safe";
                return false;
            }

            var spouse = ResolveHeroByStringId(spouseHeroId);
            if (spouse == null)
            {
                reason = "spouse-missing";
                return false;
            }

            var targetClan = ResolveSharedClanSpouseMigrationTargetClan(ownerSlot, targetClanId, joiningSharedClan);
            if (targetClan == null)
            {
                reason = "target-clan-missing";
                return false;
            }

            var oldClanId = spouse.Clan?.StringId ?? "";
            spouse.Clan = targetClan;
            reason = spouse.Clan == targetClan ? "applied" : "target-clan-mismatch";
            DiagnosticLog2.Runtime("[CLAN-MODE] SharedSpouseMigrationApply source=" + source + " " +
                       $"owner={ownerSlot} spouse={spouse.StringId ?? ""} joiningShared={(joiningSharedClan ? 1 : 0)} " +
                       "oldClan=" + oldClanId + " targetClan=" + targetClan.StringId + " result=" + reason);
            return spouse.Clan == targetClan;
        }

        /// <summary>
        /// Resolves the target clan object on the receiving side. The local owner's spouse goes to
        /// the local player clan whatever id was sent. The host maps the client slot to its own
        /// clan on join and to the remote clan on leave. Any other receiver looks the id up as the
        /// player clan, then the remote clan, then any clan. Example: a client receiving a join
        /// result for its own slot uses its player clan.
        /// </summary>
        private Clan? ResolveSharedClanSpouseMigrationTargetClan(
            LayerKind ownerSlot,
            string targetClanId,
            bool joiningSharedClan)
        {
            if (ownerSlot == GetLocalSlot())
            {
                return Clan.PlayerClan;
            }

            if (CoopSession.IsHost && ownerSlot == LayerKind.Value2)
            {
                return joiningSharedClan
                    ? Clan.PlayerClan
                    : RemoteClanSync.FindRemoteClan();
            }

            if (!string.IsNullOrWhiteSpace(targetClanId))
            {
                if (string.Equals(Clan.PlayerClan?.StringId ?? "", targetClanId, StringComparison.Ordinal))
                {
                    return Clan.PlayerClan;
                }

                var remoteClan = RemoteClanSync.FindRemoteClan();
                if (string.Equals(remoteClan?.StringId ?? "", targetClanId, StringComparison.Ordinal))
                {
                    return remoteClan;
                }

                return Clan.FindFirst(clan => string.Equals(clan.StringId ?? "", targetClanId, StringComparison.Ordinal));
            }

            return null;
        }

        /// <summary>
        /// Lowercases the text and puts a dash before every uppercase letter after the first.
        /// Example: 'PregnancyLifecyclePending' gives 'pregnancy-lifecycle-pending', and a run of
        /// capitals gets a dash each, so 'ABc' gives 'a-bc'. Blank input gives an empty string.
        /// </summary>
        private static string ToKebab(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var chars = new List<char>(value.Length + 4);
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (char.IsUpper(ch) && i > 0)
                {
                    chars.Add('-');
                }

                chars.Add(char.ToLowerInvariant(ch));
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// The local slot resolves to the main hero. On the host, any other slot first resolves to
        /// the ghost hero. After that, a snapshot whose side matches is used, but a remote snapshot
        /// naming this side's own main hero gives null, so the local hero is never taken for the
        /// peer's.
        /// </summary>
        private Hero? ResolvePlayerHeroForSlot(LayerKind slot)
        {
            if (slot == GetLocalSlot())
            {
                return Hero.MainHero;
            }

            if (CoopSession.IsHost && !string.IsNullOrWhiteSpace(CoopSession.GhostHeroStringId))
            {
                var ghostHero = ResolveHeroByStringId(CoopSession.GhostHeroStringId);
                if (ghostHero != null)
                {
                    return ghostHero;
                }
            }

            if (_hasLocalSnapshot && _lastLocalSnapshot.Side == slot)
            {
                return ResolveHeroByStringId(_lastLocalSnapshot.PlayerHeroId);
            }

            if (_hasRemoteSnapshot && _lastRemoteSnapshot.Side == slot)
            {
                if (string.Equals(_lastRemoteSnapshot.PlayerHeroId, Hero.MainHero?.StringId ?? "", StringComparison.Ordinal))
                {
                    return null;
                }

                return ResolveHeroByStringId(_lastRemoteSnapshot.PlayerHeroId);
            }

            return null;
        }

        /// <summary>
        /// Host-only and client slot only: the spouse id from the client's stored player state.
        /// </summary>
        private static Hero? ResolveStoredClientPlayerStateSpouseForSlot(LayerKind slot)
        {
            if (!CoopSession.IsHost || slot != LayerKind.Value2 || Campaign.Current == null)
            {
                return null;
            }

            ClientPlayerStateDataPacket state = default;
            if (Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>()?.TryGetPlayerState(out state) != true)
            {
                return null;
            }

            return ResolveHeroByStringId(state.LiveSpouseHeroId);
        }

        /// <summary>
        /// Ordinal lookup by StringId over all heroes; a blank id returns null without searching.
        /// </summary>
        private static Hero? ResolveHeroByStringId(string heroId)
        {
            if (string.IsNullOrWhiteSpace(heroId))
            {
                return null;
            }

            return Hero.FindFirst(hero => string.Equals(hero.StringId ?? "", heroId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Counts distinct settlement-and-governor pairs across the local player clan's fiefs.
        /// </summary>
        private static int CountLocalPlayerGovernorAssignments()
        {
            var assignments = new HashSet<string>(StringComparer.Ordinal);
            foreach (var town in Clan.PlayerClan?.Fiefs ?? Enumerable.Empty<Town>())
            {
                var settlement = town?.Settlement;
                var governor = settlement?.Town?.Governor;
                if (governor != null)
                {
                    assignments.Add((settlement?.StringId ?? "unknown") + ":" + (governor.StringId ?? "unknown"));
                }
            }

            return assignments.Count;
        }

        /// <summary>
        /// Host-side leave preview. The evaluator sees the live mode, the leaving slot, the host as
        /// authority, and the dormant baseline for the leaver's active character slot (Empty when
        /// none). It also gets the host player clan's fief and governor counts. Spouse blockers are
        /// layered on afterwards.
        /// </summary>
        private SharedClanLeavePreviewResultPacket BuildSharedClanLeavePreviewResult(SharedClanLeavePreviewRequestPacket packet)
        {
            var leavingSlot = (LayerKind)packet.LeavingSlot;
            var runtimeState = CurrentMode;
            var authoritySlot = LayerKind.Value1;
            var dormantBaseline = FindDormantClanRestoreBaseline(leavingSlot);

            var planResult = LeaveEvaluator.Evaluate(new LeaveRequest(
                runtimeState,
                leavingSlot,
                authoritySlot,
                dormantBaseline,
                Clan.PlayerClan?.Fiefs?.Count ?? 0,
                CountLocalPlayerGovernorAssignments()));
            return ApplySpouseMigrationLeavePreviewBlockers(
                LeavePacketBuilder.BuildLeavePreview(packet.RequestId, planResult),
                BuildSharedClanSpouseMigrationPlanForSlot(leavingSlot));
        }

        /// <summary>
        /// Host-side leave apply. The checks that change nothing come first: evaluator reasons,
        /// spouse blockers, confirmation, native probe and the retie plan. Only with no blocker
        /// does it declare continuing wars for the remote clan, and only if that succeeds does it
        /// retie the parties. The returned packet carries the dormant baseline either way.
        /// </summary>
        private SharedClanLeaveApplyResultPacket BuildSharedClanLeaveApplyResult(SharedClanLeaveApplyRequestPacket packet)
        {
            var leavingSlot = (LayerKind)packet.LeavingSlot;
            var runtimeState = CurrentMode;
            var authoritySlot = LayerKind.Value1;
            var dormantBaseline = FindDormantClanRestoreBaseline(leavingSlot);

            var previewResult = LeaveEvaluator.Evaluate(new LeaveRequest(
                runtimeState,
                leavingSlot,
                authoritySlot,
                dormantBaseline,
                Clan.PlayerClan?.Fiefs?.Count ?? 0,
                CountLocalPlayerGovernorAssignments()));
            var dormantState = previewResult.Clan;
            var blockers = new List<string>(previewResult.Reasons ?? Array.Empty<string>());
            var spouseMigrationPlan = BuildSharedClanSpouseMigrationPlanForSlot(leavingSlot);

            AddSpouseMigrationApplyBlockers(blockers, spouseMigrationPlan);

            // A leave apply must arrive with confirmation accepted and the native restore probe
            // requested; a missing flag becomes a blocker.
            if (!packet.ScaryConfirmationAccepted)
            {
                blockers.Add("leave-apply-confirmation-required");
            }

            if (!packet.NativeRestoreProbeRequested)
            {
                blockers.Add("native-restore-probe-required");
            }

            // Reties are planned now, but the retie itself waits until war continuity has passed.
            var preservedAssetPlan = BuildSharedClanPreservedAssetRetiesForLeave(leavingSlot);
            blockers.AddRange(preservedAssetPlan.Reasons);
            // From here canApply gates every world change and the result. The outcome, the echoed
            // probe flag and the spouse fields are only filled for an applied leave, so receivers
            // skip the probe and the migration otherwise.
            var canApply = blockers.Count == 0;

            IReadOnlyList<string> warBlockers = Array.Empty<string>();
            if (canApply)
            {
                warBlockers = TryApplySharedClanWarContinuityForLeave(leavingSlot);
                if (warBlockers.Count > 0)
                {
                    blockers.AddRange(warBlockers);
                    canApply = false;
                }
            }

            IReadOnlyList<string> retieBlockers = Array.Empty<string>();
            if (canApply)
            {
                retieBlockers = ApplySharedClanPreservedAssetReties(preservedAssetPlan.Plans);
                if (retieBlockers.Count > 0)
                {
                    blockers.AddRange(retieBlockers);
                    canApply = false;
                }
            }

            // The spouse target is named only when the leave applies and the plan is ApplySafe;
            // receivers need it to migrate the spouse.
            var spouseMigrationTargetClanId = canApply && spouseMigrationPlan.Outcome == SpouseMigrationOutcome.ApplySafe
                ? ResolveSharedClanSpouseMigrationTargetClanId(leavingSlot, false)
                : "";

            return new SharedClanLeaveApplyResultPacket
            {
                RequestId = packet.RequestId,
                Outcome = canApply ? (byte)LeaveApplyOutcome.Applied : (byte)LeaveApplyOutcome.Blocked,
                AuthoritySlot = (byte)authoritySlot,
                LeavingSlot = (byte)leavingSlot,
                NativeRestoreProbeRequested = packet.NativeRestoreProbeRequested && canApply,
                DormantState = (byte)dormantState.SessionMode,
                DormantOwnerSlot = (byte)dormantState.Slot,
                ClanId = dormantState.HeroName,
                LogicalClanId = dormantState.HeroId,
                ClanName = dormantState.ClanName,
                ClanInformalName = dormantState.ClanStringId,
                ClanBannerCode = dormantState.TierText,
                ClanOriginalBannerCode = dormantState.ClanNote,
                ClanTier = dormantState.Tier,
                ClanRenown = dormantState.Renown,
                ClanInfluence = dormantState.Influence,
                CultureId = dormantState.Culture,
                ClanColor = dormantState.Color,
                ClanColor2 = dormantState.Color2,
                CurrentStrength = dormantState.CurrentStrength,
                BlockingReasonCount = blockers.Count,
                BlockingReasons = blockers.ToArray(),
                ResultLines = canApply
                    ? new[]
                    {
                        "Snapshot-only dormant clan restore probe is allowed.",
                        "No native clan leader, fief, companion, governor, or kingdom mutation was applied by the host.",
                        "Supported BT client companion parties were retied through owner-slot world-party sync when present.",
                        "Safe spouse migration restore payload is included when a safe spouse is present."
                    }
                    : new[]
                    {
                        "No live clan state was changed.",
                        "Leave apply is blocked until the pure planner and guarded probe gates pass."
                    },
                SpouseMigrationOutcome = canApply ? (byte)spouseMigrationPlan.Outcome : (byte)SpouseMigrationOutcome.NoSpouse,
                SpouseMigrationOwnerSlot = canApply ? (byte)spouseMigrationPlan.Slot : (byte)LayerKind.Value0,
                SpouseMigrationSpouseHeroId = canApply ? spouseMigrationPlan.SpouseName : "",
                SpouseMigrationTargetClanId = spouseMigrationTargetClanId
            };
        }

        /// <summary>
        /// Host-side join apply, built in stages. It checks identity, runs a first evaluation,
        /// validates fief transfer, executes cleanup candidates and re-evaluates without the
        /// executed assets. It then plans reties, runs a final evaluation with all collected
        /// reasons, and reties only if that clears. Cleanup disbands run before the final
        /// evaluation.
        /// </summary>
        private SharedClanJoinApplyResultPacket BuildSharedClanJoinApplyResult(SharedClanJoinApplyRequestPacket packet)
        {
            var joiningSlot = (LayerKind)packet.JoiningSlot;
            // Needs both snapshots and one for the joining slot; otherwise the answer is Blocked
            // with an empty baseline.
            if (!TryGetIdentitySnapshotForSlot(joiningSlot, out var snapshot) || !_hasLocalSnapshot || !_hasRemoteSnapshot)
            {
                return BuildBlockedJoinApplyResult(
                    packet,
                    "identity-snapshot-missing",
                    ClanSnapshot.Empty);
            }

            var requestAssets = (packet.Assets ?? Array.Empty<SharedClanTransitionAssetPacket>())
                .Select(ToTransitionAsset)
                .ToArray();
            var shell = TestCommands.PreflightEvaluator.Evaluate(new PreflightRequest(
                _lastLocalSnapshot,
                _lastRemoteSnapshot,
                joiningSlot,
                (LayerKind)packet.TargetSlot,
                requestAssets,
                packet.ScaryConfirmationAccepted,
                (FiefPolicy)packet.FiefPolicy,
                null).WithSpouseMigration(BuildSharedClanSpouseMigrationPlanForSlot(joiningSlot)));

            // Non-empty only for a Transfer policy with fief assets. Any blocker here skips
            // cleanup and retie planning, so nothing is disbanded for a join whose fiefs cannot
            // transfer.
            var fiefTransferPolicyBlockers = ValidateSharedClanFiefTransferRemapPrototype(
                requestAssets,
                joiningSlot,
                (LayerKind)packet.TargetSlot,
                (FiefPolicy)packet.FiefPolicy,
                requireSeparateMode: true);
            var cleanupExecution = fiefTransferPolicyBlockers.Count == 0
                ? TryExecuteSharedClanJoinCleanupCandidates(requestAssets, shell)
                : new ClanBlockerSet(Array.Empty<string>(), Array.Empty<string>());
            // After cleanup, the evaluation is redone with the assets in cleanupExecution.Blockers
            // removed from the request.
            if (cleanupExecution.Blockers.Count > 0 || cleanupExecution.HasNotes)
            {
                var postCleanupRequestAssets = WorldPartyIds.ExcludeListed(
                    requestAssets,
                    cleanupExecution.Blockers);
                shell = TestCommands.PreflightEvaluator.Evaluate(new PreflightRequest(
                    _lastLocalSnapshot,
                    _lastRemoteSnapshot,
                    joiningSlot,
                    (LayerKind)packet.TargetSlot,
                    postCleanupRequestAssets,
                    packet.ScaryConfirmationAccepted,
                    (FiefPolicy)packet.FiefPolicy,
                    null).WithSpouseMigration(BuildSharedClanSpouseMigrationPlanForSlot(joiningSlot)));
            }

            var preservedAssetReties = fiefTransferPolicyBlockers.Count == 0
                ? BuildSharedClanPreservedAssetReties(requestAssets, shell)
                : PreservedAssetReties.GetEmpty();
            // Final evaluation: cleanup notes, retie reasons and fief blockers are joined and
            // passed in as extra blocking reasons.
            var packetPlanResult = Marriage.PreflightEvaluator.EvaluatePreflight(new PreflightContext(
                shell,
                snapshot,
                joiningSlot,
                (LayerKind)packet.TargetSlot,
                LayerKind.Value1,
                CombineBlockingReasons(
                    CombineBlockingReasons(cleanupExecution.Notes, preservedAssetReties.Reasons),
                    fiefTransferPolicyBlockers)));
            // Reties change parties, so they run only when the plan is clear. A retie failure
            // triggers a re-evaluation with its blockers appended.
            if (packetPlanResult.IsPreflightClear)
            {
                var preservedAssetRetieBlockers = ApplySharedClanPreservedAssetReties(preservedAssetReties.Plans);
                if (preservedAssetRetieBlockers.Count > 0)
                {
                    packetPlanResult = Marriage.PreflightEvaluator.EvaluatePreflight(new PreflightContext(
                        shell,
                        snapshot,
                        joiningSlot,
                        (LayerKind)packet.TargetSlot,
                        LayerKind.Value1,
                        CombineBlockingReasons(
                            CombineBlockingReasons(
                                CombineBlockingReasons(cleanupExecution.Notes, preservedAssetReties.Reasons),
                                fiefTransferPolicyBlockers),
                            preservedAssetRetieBlockers)));
                }
            }

            // Named only for a clear plan whose spouse plan is ApplySafe.
            var spouseMigrationTargetClanId = packetPlanResult.IsPreflightClear
                && shell.SpouseMigration.HasValue
                && shell.SpouseMigration.Value.Outcome == SpouseMigrationOutcome.ApplySafe
                ? ResolveSharedClanSpouseMigrationTargetClanId(joiningSlot, true)
                : "";

            return JoinPacketBuilder.BuildJoinApplyResult(
                packet.RequestId,
                packetPlanResult,
                packet.NativeApplyProbeRequested,
                shell.SpouseMigration,
                spouseMigrationTargetClanId);
        }

        /// <summary>
        /// Returns one input unchanged, without copying, when the other is empty; otherwise it
        /// returns a new list with first then second. Example: [a] and [] give the same [a] list,
        /// while [a] and [b] give [a, b]. Null counts as empty.
        /// </summary>
        private static IReadOnlyList<string> CombineBlockingReasons(
            IReadOnlyList<string>? first,
            IReadOnlyList<string>? second)
        {
            first ??= Array.Empty<string>();
            second ??= Array.Empty<string>();
            if (first.Count == 0)
            {
                return second;
            }

            if (second.Count == 0)
            {
                return first;
            }

            var combined = new List<string>(first.Count + second.Count);
            combined.AddRange(first);
            combined.AddRange(second);
            return combined;
        }

        /// <summary>
        /// Returns nothing unless the policy is Transfer and fief assets exist. It then collects,
        /// without stopping early, every reason a fief cannot move from the client's remote clan to
        /// the host. Session-level reasons are: not the host, a mode other than ScopeKind.Value1
        /// when that is required, a direction other than client slot to host slot, and no remote
        /// clan. Per-fief reasons are wrong authority, an unresolvable settlement, another owner, a
        /// governor, a siege, a raid, a map event or hostility, each naming the asset.
        /// </summary>
        private IReadOnlyList<string> ValidateSharedClanFiefTransferRemapPrototype(
            MigrationPlan[] requestAssets,
            LayerKind joiningSlot,
            LayerKind targetSlot,
            FiefPolicy fiefPolicy,
            bool requireSeparateMode)
        {
            if (fiefPolicy != FiefPolicy.Transfer)
            {
                return Array.Empty<string>();
            }

            var fiefAssets = (requestAssets ?? Array.Empty<MigrationPlan>())
                .Where(asset => asset.Scope == AssetKind.Fief)
                .ToArray();
            if (fiefAssets.Length == 0)
            {
                return Array.Empty<string>();
            }

            var blockers = new List<string>();
            if (!CoopSession.IsHost)
            {
                blockers.Add("fief-transfer-not-host");
            }

            if (requireSeparateMode && CurrentMode != ScopeKind.Value1)
            {
                blockers.Add("fief-transfer-mode-not-separate");
            }

            if (joiningSlot != LayerKind.Value2 || targetSlot != LayerKind.Value1)
            {
                blockers.Add("fief-transfer-client-to-host-required");
            }

            var remoteClanForTransfer = RemoteClanSync.FindRemoteClan();
            if (remoteClanForTransfer == null)
            {
                blockers.Add("fief-transfer-remote-clan-missing");
            }

            foreach (var asset in fiefAssets)
            {
                if (asset.Slot != LayerKind.Value2 ||
                    asset.Phase != AssetAuthority.Native)
                {
                    blockers.Add("fief-transfer-authority-mismatch:" + asset.Name);
                    continue;
                }

                if (!TryResolveFiefTransferSettlement(asset.Name, out var settlement, out var lookupReason))
                {
                    blockers.Add("fief-transfer-settlement-invalid:" + asset.Name + ":" + lookupReason);
                    continue;
                }

                // Ownership is only checked when the remote clan exists; its absence is already a
                // blocker above.
                if (remoteClanForTransfer != null && settlement!.OwnerClan != remoteClanForTransfer)
                {
                    blockers.Add(
                        "fief-transfer-owner-mismatch:" + asset.Name + ":" +
                        (settlement.OwnerClan?.StringId ?? "none"));
                }

                if (settlement!.Town?.Governor != null)
                {
                    blockers.Add(
                        "fief-transfer-governor-present:" + asset.Name + ":" +
                        (settlement.Town.Governor.StringId ?? "unknown"));
                }

                if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
                {
                    blockers.Add("fief-transfer-siege-active:" + asset.Name);
                }

                if (settlement.IsUnderRaid)
                {
                    blockers.Add("fief-transfer-raid-active:" + asset.Name);
                }

                if (settlement.Party?.MapEvent != null)
                {
                    blockers.Add("fief-transfer-map-event-active:" + asset.Name);
                }

                if (TryBuildHostileSettlementAssetId(settlement, asset.Name, out _))
                {
                    blockers.Add("fief-transfer-hostile-settlement:" + asset.Name);
                }
            }

            return blockers;
        }

        /// <summary>
        /// Runs after the join result has gone out, so its outcome is not reported back. Only
        /// Applied joins with the Transfer policy and fief assets get here. The same checks are
        /// repeated without the mode requirement, and each transfer or refusal is only logged.
        /// </summary>
        private void ExecuteSharedClanFiefTransferRemapPrototypeAfterPlannedJoin(
            SharedClanJoinApplyRequestPacket packet,
            SharedClanJoinApplyResultPacket result)
        {
            if (result.Outcome != (byte)JoinApplyOutcome.Applied)
            {
                return;
            }

            if (packet.FiefPolicy != (byte)FiefPolicy.Transfer)
            {
                return;
            }

            var fiefAssets = (packet.Assets ?? Array.Empty<SharedClanTransitionAssetPacket>())
                .Select(ToTransitionAsset)
                .Where(asset => asset.Scope == AssetKind.Fief)
                .ToArray();
            if (fiefAssets.Length == 0)
            {
                return;
            }

            var validationBlockers = ValidateSharedClanFiefTransferRemapPrototype(
                fiefAssets,
                (LayerKind)packet.JoiningSlot,
                (LayerKind)packet.TargetSlot,
                (FiefPolicy)packet.FiefPolicy,
                requireSeparateMode: false);
            if (validationBlockers.Count > 0)
            {
                foreach (var blocker in validationBlockers)
                {
                    DiagnosticLog2.Runtime("[CLAN-MODE] SharedFiefTransferRemapPrototype blocker=" + blocker);
                }

                return;
            }

            var townBehavior = TownSyncBehavior.Instance;
            if (townBehavior == null)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedFiefTransferRemapPrototype blocker=town-sync-missing");
                return;
            }

            foreach (var asset in fiefAssets)
            {
                if (!TryResolveFiefTransferSettlement(asset.Name, out var settlement, out var lookupReason))
                {
                    DiagnosticLog2.Runtime("[CLAN-MODE] SharedFiefTransferRemapPrototype result=blocked asset=" + asset.Name + " reason=" + lookupReason);
                    continue;
                }

                var applied = townBehavior.TryApplyHostSharedClanFiefTransferRemapPrototype(settlement!, out var reason);
                DiagnosticLog2.Runtime(
                    "[CLAN-MODE] SharedFiefTransferRemapPrototype result=" + (applied ? "transferred" : "blocked") +
                    " asset=" + asset.Name +
                    " settlement=" + settlement!.StringId +
                    " reason=" + reason);
            }
        }

        /// <summary>
        /// Cuts the asset id at its first colon when that colon is not the first character, so
        /// 'S1:governor:H1' resolves to S1. The settlement must exist, have a town component, and
        /// be a town or castle.
        /// </summary>
        private static bool TryResolveFiefTransferSettlement(string assetId, out Settlement? settlement, out string reason)
        {
            settlement = null;
            reason = "";

            if (string.IsNullOrWhiteSpace(assetId))
            {
                reason = "empty-asset-id";
                return false;
            }

            var settlementId = assetId;
            var suffixMarker = settlementId.IndexOf(':');
            if (suffixMarker > 0)
            {
                settlementId = settlementId.Substring(0, suffixMarker);
            }

            var candidate = Settlement.Find(settlementId);
            if (candidate?.Town == null || (!candidate.IsTown && !candidate.IsCastle))
            {
                reason = "not-town-or-castle";
                return false;
            }

            settlement = candidate;
            return true;
        }

        /// <summary>
        /// Disbands the client companion parties that the preflight marked for cleanup. Nothing
        /// happens unless there are candidates and the outcome is Handoff, and the mode must be
        /// ScopeKind.Value1. Every candidate is validated before any is executed, so one invalid
        /// candidate stops them all. Execution failures after that are reported, but parties
        /// already disbanded stay disbanded.
        /// </summary>
        private ClanBlockerSet TryExecuteSharedClanJoinCleanupCandidates(
            MigrationPlan[] requestAssets,
            PreflightPlan preflightPlan)
        {
            var candidates = preflightPlan.CleanupCandidates ?? Array.Empty<MigrationNote>();
            if (candidates.Count == 0)
            {
                return new ClanBlockerSet(Array.Empty<string>(), Array.Empty<string>());
            }

            if (preflightPlan.Outcome != PreflightOutcome.Handoff)
            {
                return new ClanBlockerSet(Array.Empty<string>(), Array.Empty<string>());
            }

            if (CurrentMode != ScopeKind.Value1)
            {
                return new ClanBlockerSet(
                    Array.Empty<string>(),
                    new[] { "cleanup-execution-mode-not-separate" });
            }

            var blockers = new List<string>();
            var validatedCandidates = new List<(MigrationNote Candidate, ulong SyncId)>();
            foreach (var candidate in candidates)
            {
                if (!TryValidateSharedClanCleanupCandidate(
                        requestAssets,
                        candidate,
                        out var syncId,
                        out var blocker))
                {
                    blockers.Add(blocker);
                    continue;
                }

                validatedCandidates.Add((candidate, syncId));
            }

            if (blockers.Count > 0)
            {
                foreach (var blocker in blockers)
                {
                    DiagnosticLog2.Runtime("[CLAN-MODE] SharedJoinCleanupExecution blocker=" + blocker);
                }

                DiagnosticLog2.Runtime(
                    $"[CLAN-MODE] SharedJoinCleanupExecution skipped candidates={candidates.Count} " +
                    $"blockers={blockers.Count} reason=prevalidation-failed");
                return new ClanBlockerSet(Array.Empty<string>(), blockers);
            }

            var executedAssetIds = new List<string>();
            foreach (var validated in validatedCandidates)
            {
                if (TryExecuteSharedClanCleanupCandidate(
                        validated.Candidate,
                        validated.SyncId,
                        out var reason))
                {
                    // Only parties actually disbanded are collected here.
                    executedAssetIds.Add(validated.Candidate.Text);
                    DiagnosticLog2.Runtime(
                        "[CLAN-MODE] SharedJoinCleanupExecution result=executed asset=" + validated.Candidate.Text + " " +
                        $"kind={validated.Candidate.Scope} syncId={validated.SyncId} reason={reason}");
                }
                else
                {
                    blockers.Add("cleanup-execution-failed:" + validated.Candidate.Text + ":" + reason);
                    DiagnosticLog2.Runtime(
                        "[CLAN-MODE] SharedJoinCleanupExecution result=blocked asset=" + validated.Candidate.Text + " " +
                        $"kind={validated.Candidate.Scope} syncId={validated.SyncId} reason={reason}");
                }
            }

            return new ClanBlockerSet(executedAssetIds, blockers);
        }

        /// <summary>
        /// Plans the move of parties that the preflight kept for client teardown. Only a Handoff
        /// outcome with such leftovers is considered, and the mode must be ScopeKind.Value1. Each
        /// leftover is validated like a cleanup candidate, with the failure prefix renamed; for
        /// example, 'cleanup-candidate-owner-mismatch:worldparty:9' becomes
        /// 'asset-preserve-owner-mismatch:worldparty:9'.
        /// </summary>
        private PreservedAssetReties BuildSharedClanPreservedAssetReties(
            MigrationPlan[] requestAssets,
            PreflightPlan preflightPlan)
        {
            var leftovers = preflightPlan.Assets
                .Where(leftover => leftover.Kind == MigrationStepKind.PreserveForClientTeardown)
                .ToArray();
            if (leftovers.Length == 0)
            {
                return PreservedAssetReties.GetEmpty();
            }

            if (preflightPlan.Outcome != PreflightOutcome.Handoff)
            {
                return PreservedAssetReties.GetEmpty();
            }

            if (CurrentMode != ScopeKind.Value1)
            {
                return PreservedAssetReties.Single("asset-preserve-retie-mode-not-separate");
            }

            var blockers = new List<string>();
            var retiePlans = new List<PreservedAssetRetiePlan>();
            foreach (var leftover in leftovers)
            {
                var candidate = new MigrationNote(
                    leftover.Plan.Name,
                    leftover.Plan.Scope,
                    leftover.Summary);
                if (!TryValidateSharedClanCleanupCandidate(
                        requestAssets,
                        candidate,
                        out var syncId,
                        out var blocker))
                {
                    blockers.Add(blocker.Replace("cleanup-candidate-", "asset-preserve-"));
                    continue;
                }

                // Companion kinds go to the remote clan, anything else to the local player clan.
                var targetClan = ResolveSharedClanPreservedAssetEngineClan(candidate.Scope);
                if (targetClan == null)
                {
                    blockers.Add("asset-preserve-retie-failed:" + candidate.Text + ":target-clan-missing");
                    continue;
                }

                if (!TryBuildSharedClanPreservedAssetRetiePlan(
                        candidate,
                        syncId,
                        targetClan,
                        "join",
                        out var retiePlan,
                        out var plannerReason))
                {
                    blockers.Add("asset-preserve-retie-failed:" + candidate.Text + ":" + plannerReason);
                    continue;
                }

                retiePlans.Add(retiePlan);
            }

            return new PreservedAssetReties(retiePlans, blockers);
        }

        private static Clan? ResolveSharedClanPreservedAssetEngineClan(AssetKind kind)
        {
            if (kind == AssetKind.CompanionCaravan || kind == AssetKind.CompanionWarParty)
            {
                return RemoteClanSync.FindRemoteClan();
            }

            return Clan.PlayerClan;
        }

        /// <summary>
        /// Host-only, and only when the client leaves. Every active, verified caravan or war party
        /// registered to the client slot is planned to go back to the remote clan. Inactive or
        /// unverified parties are skipped without a blocker, while a planning failure adds one.
        /// </summary>
        private PreservedAssetReties BuildSharedClanPreservedAssetRetiesForLeave(LayerKind leavingSlot)
        {
            if (!CoopSession.IsHost || leavingSlot != LayerKind.Value2)
            {
                return PreservedAssetReties.GetEmpty();
            }

            var remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                return PreservedAssetReties.Single("asset-preserve-leave-retie-remote-clan-missing");
            }

            var blockers = new List<string>();
            var retiePlans = new List<PreservedAssetRetiePlan>();
            // ToArray copies the registry entries before iterating.
            foreach (var candidate in WorldPartyRegistry.Entries()
                .Where(candidate => candidate.Authority == LayerKind.Value2
                    && (candidate.Kind == WorldPartyKind.Caravan || candidate.Kind == WorldPartyKind.WarParty))
                .ToArray())
            {
                var party = WorldPartyRegistry.FindRegisteredParty(candidate.SyncId, candidate.Kind);
                if (party == null || !party.IsActive)
                {
                    continue;
                }

                var verified = candidate.Kind == WorldPartyKind.Caravan
                    ? PartyLookup.IsVerifiedCaravan(party)
                    : Authority.PartyRegistry.IsTracked(party);
                if (!verified)
                {
                    continue;
                }

                if (!TryBuildSharedClanPreservedAssetRetiePlan(
                        candidate.SyncId,
                        candidate.Kind,
                        remoteClan,
                        "leave",
                        out var retiePlan,
                        out var plannerReason))
                {
                    blockers.Add($"asset-preserve-leave-retie-failed:worldparty:{candidate.SyncId}:{plannerReason}");
                    continue;
                }

                retiePlans.Add(retiePlan);
            }

            return new PreservedAssetReties(retiePlans, blockers);
        }

        /// <summary>
        /// Keeps the leaving client's clan at war with every kingdom the host clan is fighting,
        /// declaring war for the remote clan where it has none. An exception stops the loop and
        /// rolls back only the wars declared here. Example: the host is at war with K1 and K2 and
        /// the remote clan with neither. K1 is declared, K2 throws, so K1 is set neutral and one
        /// blocker is returned.
        /// </summary>
        private IReadOnlyList<string> TryApplySharedClanWarContinuityForLeave(LayerKind leavingSlot)
        {
            if (!CoopSession.IsHost || leavingSlot != LayerKind.Value2)
            {
                return Array.Empty<string>();
            }

            var hostClan = Clan.PlayerClan;
            if (hostClan == null)
            {
                return Array.Empty<string>();
            }

            var sharedWarTargets = Kingdom.All
                .Where(kingdom => kingdom != null
                    && !string.IsNullOrEmpty(kingdom.StringId)
                    && FactionManager.IsAtWarAgainstFaction(hostClan, kingdom))
                .Distinct()
                .ToArray();
            // If the host clan is at war with no kingdom, there is nothing to continue and no
            // blocker.
            if (sharedWarTargets.Length == 0)
            {
                DiagnosticLog2.Runtime("[CLAN-DIPLOMACY] SharedWarLeaveContinuity source=leave result=no-shared-wars");
                return Array.Empty<string>();
            }

            var remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                return new[] { "shared-war-leave-remote-clan-missing" };
            }

            var blockers = new List<string>();
            // The remote clan's war state is read for all targets before any declaration, so AtWar
            // means already at war before this method ran.
            var restoredTargets = sharedWarTargets
                .Select(target => new KingdomWarState(
                    target,
                    FactionManager.IsAtWarAgainstFaction(remoteClan, target)))
                .ToArray();

            var appliedTargets = new List<KingdomWarState>();
            foreach (var target in restoredTargets)
            {
                try
                {
                    if (!target.AtWar)
                    {
                        FactionManager.DeclareWar(remoteClan, target.Kingdom);
                    }

                    appliedTargets.Add(target);
                    DiagnosticLog2.Runtime(
                        "[CLAN-DIPLOMACY] SharedWarLeaveContinuity source=leave " +
                        "remoteClan=" + remoteClan.StringId + " target=" + target.Kingdom.StringId + " " +
                        $"alreadyAtWar={target.AtWar} result=at-war");
                }
                catch (Exception exception)
                {
                    var targetId = target.Kingdom?.StringId ?? "unknown";
                    blockers.Add("shared-war-leave-apply-failed:" + targetId + ":" + exception.GetBaseException().Message);
                    DiagnosticLog2.Runtime(
                        "[CLAN-DIPLOMACY] SharedWarLeaveContinuity source=leave " +
                        "remoteClan=" + remoteClan.StringId + " target=" + targetId + " " +
                        "result=failed ex=" + exception.GetBaseException().Message);
                    break;
                }
            }

            if (blockers.Count > 0)
            {
                foreach (var target in appliedTargets.Where(target => !target.AtWar))
                {
                    try
                    {
                        FactionManager.SetNeutral(remoteClan, target.Kingdom);
                        DiagnosticLog2.Runtime(
                            "[CLAN-DIPLOMACY] SharedWarLeaveContinuityRollback source=leave " +
                            "remoteClan=" + remoteClan.StringId + " target=" + target.Kingdom.StringId + " result=neutral");
                    }
                    catch (Exception exception)
                    {
                        DiagnosticLog2.Runtime(
                            "[CLAN-DIPLOMACY] SharedWarLeaveContinuityRollback source=leave " +
                            "remoteClan=" + remoteClan.StringId + " target=" + target.Kingdom.StringId + " " +
                            "result=failed ex=" + exception.GetBaseException().Message);
                    }
                }
            }

            return blockers;
        }

        /// <summary>
        /// Maps a companion asset kind to its world party kind; any other kind is unsupported.
        /// </summary>
        private bool TryBuildSharedClanPreservedAssetRetiePlan(
            MigrationNote candidate,
            ulong syncId,
            Clan? targetClan,
            string source,
            out PreservedAssetRetiePlan retiePlan,
            out string resultReason)
        {
            retiePlan = default;
            resultReason = "";
            if (targetClan == null)
            {
                resultReason = "target-clan-missing";
                return false;
            }

            var kind = candidate.Scope == AssetKind.CompanionCaravan
                ? WorldPartyKind.Caravan
                : candidate.Scope == AssetKind.CompanionWarParty
                    ? WorldPartyKind.WarParty
                    : WorldPartyKind.None;
            if (kind == WorldPartyKind.None)
            {
                resultReason = "unsupported-kind";
                return false;
            }

            return TryBuildSharedClanPreservedAssetRetiePlan(syncId, kind, targetClan, source, out retiePlan, out resultReason);
        }

        /// <summary>
        /// At planning time the party must be registered, active and pass its kind's verification.
        /// The apply step checks its presence again.
        /// </summary>
        private bool TryBuildSharedClanPreservedAssetRetiePlan(
            ulong syncId,
            WorldPartyKind kind,
            Clan targetClan,
            string source,
            out PreservedAssetRetiePlan retiePlan,
            out string resultReason)
        {
            retiePlan = default;
            resultReason = "";

            var party = WorldPartyRegistry.FindRegisteredParty(syncId, kind);
            if (party == null || !party.IsActive)
            {
                resultReason = "party-missing";
                return false;
            }

            var verified = kind switch
            {
                WorldPartyKind.WarParty => Authority.PartyRegistry.IsTracked(party),
                WorldPartyKind.Caravan => PartyLookup.IsVerifiedCaravan(party),
                _ => false,
            };
            if (!verified)
            {
                resultReason = "unsupported-client-asset";
                return false;
            }

            retiePlan = new PreservedAssetRetiePlan(
                $"worldparty:{syncId}",
                syncId,
                kind,
                targetClan,
                source);
            return true;
        }

        /// <summary>
        /// Works in two passes. First, every planned party must still be registered and active;
        /// otherwise nothing changes and the missing ones are returned. Then each party is moved to
        /// its plan's clan, a caravan's owner is retied, an upsert is sent, and the clans before
        /// and after are logged. Owner retie failures are only logged, so the second pass never
        /// returns blockers.
        /// </summary>
        private IReadOnlyList<string> ApplySharedClanPreservedAssetReties(IReadOnlyList<PreservedAssetRetiePlan> retiePlans)
        {
            if (retiePlans.Count == 0)
            {
                return Array.Empty<string>();
            }

            var blockers = new List<string>();
            var resolvedParties = new List<(PreservedAssetRetiePlan Plan, MobileParty Party)>();
            foreach (var plan in retiePlans)
            {
                var party = WorldPartyRegistry.FindRegisteredParty(plan.SyncId, plan.Kind);
                if (party == null || !party.IsActive)
                {
                    blockers.Add("asset-preserve-retie-failed:" + plan.AssetId + ":party-missing");
                    continue;
                }

                resolvedParties.Add((plan, party));
            }

            if (blockers.Count > 0)
            {
                return blockers;
            }

            foreach (var resolved in resolvedParties)
            {
                var plan = resolved.Plan;
                var party = resolved.Party;
                var beforeActualClan = party.ActualClan?.StringId ?? "none";
                var beforeMapFaction = party.MapFaction?.StringId ?? "none";
                var beforeLeaderClan = party.LeaderHero?.Clan?.StringId ?? "none";
                var beforeOwnerClan = ResolveClientAssetOwnerClanId(party);
                var ownerRetieDetail = "not-applicable";

                // The party's clan is set before the owner retie, and the retie sets it again if
                // the ownership transfer left it elsewhere.
                if (party.ActualClan != plan.Clan)
                {
                    party.ActualClan = plan.Clan;
                }

                var ownerRetied = TryRetieClientCaravanOwnerForSharedClanPresentation(
                    plan,
                    party,
                    out ownerRetieDetail);
                // The upsert reports the party's new state to world-party sync even when the owner
                // retie changed nothing.
                WorldPartySyncBehavior.Instance?.SendPartyUpsert(party, "shared-clan-preserve-retie:" + plan.Source);

                DiagnosticLog2.Runtime(
                    $"[CLAN-ASSET-RETIE] source={plan.Source} syncId={plan.SyncId} kind={plan.Kind} ownerSlot={LayerKind.Value2} " +
                    "party=" + party.StringId + " actualClan=" + beforeActualClan + "->" + (party.ActualClan?.StringId ?? "none") +
                    " mapFaction=" + beforeMapFaction + "->" + (party.MapFaction?.StringId ?? "none") +
                    " leaderClan=" + beforeLeaderClan + "->" + (party.LeaderHero?.Clan?.StringId ?? "none") +
                    " ownerClan=" + beforeOwnerClan + "->" + ResolveClientAssetOwnerClanId(party) +
                    " " + $"ownerRetied={ownerRetied} ownerRetie={ownerRetieDetail} result=retied");
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// For caravans only. It finds a display owner and moves that owner into the plan's clan
        /// when the clan is the remote clan and the owner is not the main hero. It transfers
        /// ownership if the owner differs and marks the party visual dirty. Returns true only when
        /// the owner or its clan changed; a failed transfer returns false with the exception in the
        /// detail.
        /// </summary>
        private static bool TryRetieClientCaravanOwnerForSharedClanPresentation(
            PreservedAssetRetiePlan plan,
            MobileParty party,
            out string detail)
        {
            detail = "skipped";
            if (plan.Kind != WorldPartyKind.Caravan)
            {
                detail = "not-caravan";
                return false;
            }

            if (party.PartyComponent is not CaravanPartyComponent caravan)
            {
                detail = "component-missing";
                return false;
            }

            var homeSettlement = caravan.HomeSettlement;
            if (homeSettlement == null)
            {
                detail = "home-missing";
                return false;
            }

            var owner = ResolveClientCaravanPresentationOwner(plan, party, caravan, out var resolution);
            if (owner == null)
            {
                detail = "owner-missing:" + resolution;
                return false;
            }

            var oldOwnerId = caravan.Owner?.StringId ?? "none";
            var oldOwnerClanId = caravan.Owner?.Clan?.StringId ?? "none";
            var ownerChanged = false;
            // An owner is moved only when it is not the main hero and not yet in the plan's clan,
            // and only when that clan is the remote clan.
            if (plan.Clan != null &&
                owner != Hero.MainHero &&
                owner.Clan != plan.Clan &&
                RemoteClanSync.IsRemoteKey(plan.Clan.StringId))
            {
                owner.Clan = plan.Clan;
                ownerChanged = true;
            }

            if (caravan.Owner != owner)
            {
                try
                {
                    // The ownership transfer may throw; the detail then keeps the resolution path,
                    // the exception type and its message.
                    CaravanPartyComponent.TransferCaravanOwnership(party, owner, homeSettlement);
                    ownerChanged = true;
                }
                catch (Exception exception)
                {
                    detail = "failed:" + resolution + ":" + exception.GetType().Name + ":" + exception.Message;
                    return false;
                }
            }

            if (party.ActualClan != plan.Clan)
            {
                party.ActualClan = plan.Clan;
            }

            // Marks the party visual dirty so its map visual is rebuilt with the new owner and
            // clan.
            party.Party?.SetVisualAsDirty();
            detail = "owner=" + oldOwnerId + "->" + owner.StringId +
                     ";ownerClan=" + oldOwnerClanId + "->" + (owner.Clan?.StringId ?? "none") +
                     ";resolve=" + resolution + ";home=" + homeSettlement.StringId;
            return ownerChanged;
        }

        /// <summary>
        /// Owner preference order: the main hero when the plan's clan is the local player clan,
        /// then the owner hero id stored in the party's metadata, then the current owner unless it
        /// is the main hero, then the plan clan's leader.
        /// </summary>
        private static Hero? ResolveClientCaravanPresentationOwner(
            PreservedAssetRetiePlan plan,
            MobileParty party,
            CaravanPartyComponent caravan,
            out string resolution)
        {
            resolution = "missing";

            if (plan.Clan == Clan.PlayerClan && Hero.MainHero != null)
            {
                resolution = "shared-main-hero";
                return Hero.MainHero;
            }

            if (PartyLookup.TryReadMetadata(party, out var metadata) &&
                !string.IsNullOrWhiteSpace(metadata.OwnerHeroId))
            {
                var metadataOwner = HeroResolver.ResolveHero(metadata.OwnerHeroId, out var metadataResolution);
                if (metadataOwner != null)
                {
                    resolution = "metadata-host-owner:" + metadataResolution;
                    return metadataOwner;
                }
            }

            if (caravan.Owner != null && caravan.Owner != Hero.MainHero)
            {
                resolution = "current-owner";
                return caravan.Owner;
            }

            if (plan.Clan?.Leader != null)
            {
                resolution = "target-clan-leader";
                return plan.Clan.Leader;
            }

            resolution = "no-owner";
            return null;
        }

        /// <summary>
        /// Clan of the caravan or lord party owner; 'none' for other parties or a missing owner.
        /// </summary>
        private static string ResolveClientAssetOwnerClanId(MobileParty? party)
        {
            if (party?.PartyComponent is CaravanPartyComponent caravan)
            {
                return caravan.Owner?.Clan?.StringId ?? "none";
            }

            if (party?.PartyComponent is LordPartyComponent lordParty)
            {
                return lordParty.Owner?.Clan?.StringId ?? "none";
            }

            return "none";
        }

        /// <summary>
        /// Checks in order and returns the first failure. The candidate must be in the request with
        /// the same id and kind, belong to the client slot with WorldPartySync authority, and parse
        /// as a world party id. It must also be registered, be owned by the client slot in the
        /// registry, and have a registry kind matching its asset kind. Example: a CompanionCaravan
        /// candidate whose entry is a war party fails with kind-mismatch.
        /// </summary>
        private static bool TryValidateSharedClanCleanupCandidate(
            MigrationPlan[] requestAssets,
            MigrationNote candidate,
            out ulong syncId,
            out string blocker)
        {
            syncId = 0;
            blocker = "";

            var asset = (requestAssets ?? Array.Empty<MigrationPlan>())
                .FirstOrDefault(a => string.Equals(a.Name, candidate.Text, StringComparison.Ordinal)
                    && a.Scope == candidate.Scope);
            if (string.IsNullOrWhiteSpace(asset.Name))
            {
                blocker = "cleanup-candidate-asset-missing:" + candidate.Text;
                return false;
            }

            if (asset.Slot != LayerKind.Value2 ||
                asset.Phase != AssetAuthority.WorldPartySync)
            {
                blocker = "cleanup-candidate-authority-mismatch:" + candidate.Text;
                return false;
            }

            if (!WorldPartyIds.TryParseWorldPartyId(candidate.Text, out syncId))
            {
                blocker = "cleanup-candidate-invalid-worldparty-id:" + candidate.Text;
                return false;
            }

            if (!WorldPartyRegistry.TryGetEntry(syncId, out var tracked))
            {
                blocker = "cleanup-candidate-worldparty-missing:" + candidate.Text;
                return false;
            }

            if (tracked.Authority != LayerKind.Value2)
            {
                blocker = "cleanup-candidate-owner-mismatch:" + candidate.Text;
                return false;
            }

            if (candidate.Scope == AssetKind.CompanionCaravan &&
                tracked.Kind != WorldPartyKind.Caravan)
            {
                blocker = "cleanup-candidate-kind-mismatch:" + candidate.Text;
                return false;
            }

            if (candidate.Scope == AssetKind.CompanionWarParty &&
                tracked.Kind != WorldPartyKind.WarParty)
            {
                blocker = "cleanup-candidate-kind-mismatch:" + candidate.Text;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hands the disband to the client caravan or war party behavior. Other kinds, or a missing
        /// behavior, are refused with a reason.
        /// </summary>
        private static bool TryExecuteSharedClanCleanupCandidate(
            MigrationNote candidate,
            ulong syncId,
            out string resultReason)
        {
            resultReason = "";
            switch (candidate.Scope)
            {
                case AssetKind.CompanionCaravan:
                {
                    var caravanBehavior = ClientCaravanCreationBehavior.Instance;
                    if (caravanBehavior == null)
                    {
                        resultReason = "client-caravan-behavior-missing";
                        return false;
                    }

                    return caravanBehavior.TryDisbandHostClientCaravanForSharedClanCleanup(syncId, "shared-clan-join-cleanup", out resultReason);
                }
                case AssetKind.CompanionWarParty:
                {
                    var warPartyBehavior = ClientWarPartyCreationBehavior.Instance;
                    if (warPartyBehavior == null)
                    {
                        resultReason = "client-warparty-behavior-missing";
                        return false;
                    }

                    return warPartyBehavior.TryDisbandHostClientWarPartyForSharedClanCleanup(syncId, "shared-clan-join-cleanup", out resultReason);
                }
                default:
                    resultReason = "unsupported-cleanup-kind";
                    return false;
            }
        }

        /// <summary>
        /// Blocked answer carrying the request's slots and probe flag, the given baseline, and one
        /// reason.
        /// </summary>
        private static SharedClanJoinApplyResultPacket BuildBlockedJoinApplyResult(
            SharedClanJoinApplyRequestPacket packet,
            string reason,
            ClanSnapshot baseline)
        {
            return new SharedClanJoinApplyResultPacket
            {
                RequestId = packet.RequestId,
                Outcome = (byte)JoinApplyOutcome.Blocked,
                AuthoritySlot = (byte)LayerKind.Value1,
                JoiningSlot = packet.JoiningSlot,
                TargetSlot = packet.TargetSlot,
                NativeApplyProbeRequested = packet.NativeApplyProbeRequested,
                DormantState = (byte)baseline.SessionMode,
                DormantOwnerSlot = (byte)baseline.Slot,
                ClanId = baseline.HeroName,
                LogicalClanId = baseline.HeroId,
                ClanName = baseline.ClanName,
                ClanInformalName = baseline.ClanStringId,
                ClanBannerCode = baseline.TierText,
                ClanOriginalBannerCode = baseline.ClanNote,
                ClanTier = baseline.Tier,
                ClanRenown = baseline.Renown,
                ClanInfluence = baseline.Influence,
                CultureId = baseline.Culture,
                ClanColor = baseline.Color,
                ClanColor2 = baseline.Color2,
                CurrentStrength = baseline.CurrentStrength,
                BlockingReasonCount = 1,
                BlockingReasons = new[] { reason ?? "" },
                CleanupCandidateCount = 0,
                CleanupCandidates = Array.Empty<SharedClanPreflightCleanupCandidatePacket>()
            };
        }

        /// <summary>
        /// The local snapshot wins when both sides report the same slot.
        /// </summary>
        private bool TryGetIdentitySnapshotForSlot(LayerKind slot, out PartyInfo snapshot)
        {
            if (_hasLocalSnapshot && _lastLocalSnapshot.Side == slot)
            {
                snapshot = _lastLocalSnapshot;
                return true;
            }

            if (_hasRemoteSnapshot && _lastRemoteSnapshot.Side == slot)
            {
                snapshot = _lastRemoteSnapshot;
                return true;
            }

            snapshot = default;
            return false;
        }

        /// <summary>
        /// Baseline for the owner's active character slot. Only the client slot has a character
        /// slot id; the host's key uses an empty one.
        /// </summary>
        internal bool TryGetDormantClanRestoreBaseline(
            LayerKind ownerSlot,
            out ClanSnapshot baseline)
        {
            return _dormantClanBaselines.TryGet(
                ownerSlot,
                GetActiveCharacterSlotIdForOwner(ownerSlot),
                out baseline);
        }

        private ClanSnapshot FindDormantClanRestoreBaseline(LayerKind leavingSlot)
        {
            var characterSlotId = GetActiveCharacterSlotIdForOwner(leavingSlot);
            if (_dormantClanBaselines.TryGet(leavingSlot, characterSlotId, out var baseline))
            {
                return baseline;
            }

            return ClanSnapshot.Empty;
        }

        /// <summary>
        /// Host-only baseline for a freshly created client character, built from the creation data.
        /// It uses the fixed clan ids player_faction and Client:player_faction, falls back to the
        /// clan name for the informal name, and uses the banner for both banner fields. Tier,
        /// colors and strength are zero. Record drops the baseline if it is incomplete.
        /// </summary>
        internal bool TryRecordFreshClientCharacterDormantBaseline(HeroCreationDataPacket data, string source)
        {
            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                return false;
            }

            var characterSlotId = GetActiveCharacterSlotIdForOwner(LayerKind.Value2);
            var baseline = new ClanSnapshot(
                FormKind.Dormant,
                LayerKind.Value2,
                "player_faction",
                "Client:player_faction",
                data.ClanName,
                string.IsNullOrWhiteSpace(data.ClanInformalName) ? data.ClanName : data.ClanInformalName,
                data.ClanBannerCode,
                data.ClanBannerCode,
                0,
                data.ClanRenown,
                data.ClanInfluence,
                data.ClanCultureId,
                0u,
                0u,
                0f);
            var recorded = _dormantClanBaselines.Record(baseline, characterSlotId);

            DiagnosticLog2.Runtime($"[CLAN-MODE] DormantBaselineRecord source={source ?? ""} recorded={(recorded ? 1 : 0)} " +
                       $"owner={baseline.Slot} characterSlot={EmptyAsNone(characterSlotId)} " +
                       $"state={baseline.SessionMode} clan={EmptyAsNone(baseline.HeroId)} " +
                       $"name=\"{baseline.ClanName}\" count={_dormantClanBaselines.Count}");
            return recorded;
        }

        /// <summary>
        /// Only an Applied join records a baseline. The owner slot comes from the result and the
        /// character slot from this side's roster.
        /// </summary>
        private void TryRecordDormantBaselineFromJoinApplyResult(
            SharedClanJoinApplyResultPacket result,
            string source)
        {
            if (result.Outcome != (byte)JoinApplyOutcome.Applied)
            {
                return;
            }

            var baseline = new ClanSnapshot(
                (FormKind)result.DormantState,
                (LayerKind)result.DormantOwnerSlot,
                result.ClanId,
                result.LogicalClanId,
                result.ClanName,
                result.ClanInformalName,
                result.ClanBannerCode,
                result.ClanOriginalBannerCode,
                result.ClanTier,
                result.ClanRenown,
                result.ClanInfluence,
                result.CultureId,
                result.ClanColor,
                result.ClanColor2,
                result.CurrentStrength);
            var characterSlotId = GetActiveCharacterSlotIdForOwner(baseline.Slot);
            var recorded = _dormantClanBaselines.Record(baseline, characterSlotId);

            DiagnosticLog2.Runtime($"[CLAN-MODE] DormantBaselineRecord source={source} recorded={(recorded ? 1 : 0)} " +
                       $"owner={baseline.Slot} characterSlot={EmptyAsNone(characterSlotId)} " +
                       $"state={baseline.SessionMode} clan={EmptyAsNone(baseline.HeroId)} " +
                       $"count={_dormantClanBaselines.Count}");
        }

        /// <summary>
        /// Only the client slot has a character slot id, read from the roster behavior. Any other
        /// slot, or no campaign, gives an empty id.
        /// </summary>
        private static string GetActiveCharacterSlotIdForOwner(LayerKind ownerSlot)
        {
            if (ownerSlot != LayerKind.Value2 || Campaign.Current == null)
            {
                return "";
            }

            return Campaign.Current.GetCampaignBehavior<CoopClientCharacterRosterBehavior>()?.ActiveSlotId ?? "";
        }

        /// <summary>
        /// Runs only when the result asked for the probe; it then resets the last outcome. It
        /// requires an Applied join, this side being the joining slot, and an identity for the
        /// target slot. The target's snapshot is applied natively, and success sets the probe flag
        /// with the target's DisplayKey and refreshes map visuals. When the joining slot belongs to
        /// the other side, it stops with not-local-joining-slot.
        /// </summary>
        private void TryApplyNativeJoinApplyProbe(SharedClanJoinApplyResultPacket result)
        {
            if (!result.NativeApplyProbeRequested)
            {
                return;
            }

            _lastNativeJoinApplyProbeApplied = false;
            _lastNativeJoinApplyProbeReason = "";

            if (result.Outcome != (byte)JoinApplyOutcome.Applied)
            {
                _lastNativeJoinApplyProbeReason = "join-apply-not-planned";
                LogNativeJoinApplyProbeResult(result);
                return;
            }

            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            if ((byte)localSlot != result.JoiningSlot)
            {
                _lastNativeJoinApplyProbeReason = "not-local-joining-slot";
                LogNativeJoinApplyProbeResult(result);
                return;
            }

            if (!TryGetIdentitySnapshotForSlot((LayerKind)result.TargetSlot, out var targetSnapshot))
            {
                _lastNativeJoinApplyProbeReason = "target-identity-missing";
                LogNativeJoinApplyProbeResult(result);
                return;
            }

            _lastNativeJoinApplyProbeApplied = NativeJoinApplier.TryApply(
                targetSnapshot,
                out _lastNativeJoinApplyProbeReason);
            if (_lastNativeJoinApplyProbeApplied)
            {
                _sharedClanMembershipProbeActive = true;
                _sharedClanMembershipProbeLogicalClanId = targetSnapshot.DisplayKey;
                RefreshSharedClanMapVisuals("native-join-apply");
            }

            LogNativeJoinApplyProbeResult(result);
        }

        /// <summary>
        /// Client-side reapply after a join. It runs only while the probe is active, this side is
        /// the client slot and the peer is the host slot, and the probe's clan id is blank or
        /// matches the host's DisplayKey. Some visible clan field must also differ. Renown and
        /// influence tolerate 0.01: 100.0 against 100.005 counts as equal, while 100.02 does not.
        /// </summary>
        private void TryRepairLocalSharedClanPresentation(string source)
        {
            if (!_sharedClanMembershipProbeActive)
            {
                return;
            }

            if (!_hasLocalSnapshot || !_hasRemoteSnapshot)
            {
                return;
            }

            if (_lastLocalSnapshot.Side != LayerKind.Value2)
            {
                return;
            }

            if (_lastRemoteSnapshot.Side != LayerKind.Value1)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_sharedClanMembershipProbeLogicalClanId) &&
                !string.Equals(_sharedClanMembershipProbeLogicalClanId, _lastRemoteSnapshot.DisplayKey, StringComparison.Ordinal))
            {
                return;
            }

            var presentationUiChanged =
                !string.Equals(_lastLocalSnapshot.ClanName, _lastRemoteSnapshot.ClanName, StringComparison.Ordinal) ||
                !string.Equals(_lastLocalSnapshot.ClanInformalName, _lastRemoteSnapshot.ClanInformalName, StringComparison.Ordinal) ||
                !string.Equals(_lastLocalSnapshot.CultureId, _lastRemoteSnapshot.CultureId, StringComparison.Ordinal) ||
                !string.Equals(_lastLocalSnapshot.ClanBannerCode, _lastRemoteSnapshot.ClanBannerCode, StringComparison.Ordinal) ||
                !string.Equals(_lastLocalSnapshot.ClanOriginalBannerCode, _lastRemoteSnapshot.ClanOriginalBannerCode, StringComparison.Ordinal) ||
                _lastLocalSnapshot.ClanColor != _lastRemoteSnapshot.ClanColor ||
                _lastLocalSnapshot.ClanColor2 != _lastRemoteSnapshot.ClanColor2 ||
                _lastLocalSnapshot.ClanTier != _lastRemoteSnapshot.ClanTier ||
                Math.Abs(_lastLocalSnapshot.ClanRenown - _lastRemoteSnapshot.ClanRenown) > 0.01f ||
                Math.Abs(_lastLocalSnapshot.ClanInfluence - _lastRemoteSnapshot.ClanInfluence) > 0.01f;
            if (!presentationUiChanged)
            {
                return;
            }

            _lastNativeJoinApplyProbeApplied = NativeJoinApplier.TryApply(
                _lastRemoteSnapshot,
                out _lastNativeJoinApplyProbeReason);
            if (_lastNativeJoinApplyProbeApplied)
            {
                RefreshSharedClanMapVisuals("presentation-repair:" + source);
            }

            DiagnosticLog2.Runtime("[CLAN-MODE] SharedMvpPresentationRepair source=" + source + " " +
                       $"applied={(_lastNativeJoinApplyProbeApplied ? 1 : 0)} reason={_lastNativeJoinApplyProbeReason} " +
                       "target=" + EmptyAsNone(_lastRemoteSnapshot.DisplayKey));
        }

        /// <summary>
        /// Runs only when the result asked for the probe. The leave must be Applied and this side
        /// must be the leaving slot. The baseline in the result is restored natively, and success
        /// clears the probe flag and refreshes map visuals.
        /// </summary>
        private void TryApplyNativeLeaveRestoreProbe(SharedClanLeaveApplyResultPacket result)
        {
            if (!result.NativeRestoreProbeRequested)
            {
                return;
            }

            _lastNativeLeaveRestoreProbeApplied = false;
            _lastNativeLeaveRestoreProbeReason = "";

            if (result.Outcome != (byte)LeaveApplyOutcome.Applied)
            {
                _lastNativeLeaveRestoreProbeReason = "leave-apply-not-applied";
                LogNativeLeaveRestoreProbeResult(result);
                return;
            }

            var localSlot = _hasLocalSnapshot ? _lastLocalSnapshot.Side : GetLocalSlot();
            if ((byte)localSlot != result.LeavingSlot)
            {
                _lastNativeLeaveRestoreProbeReason = "not-local-leaving-slot";
                LogNativeLeaveRestoreProbeResult(result);
                return;
            }

            _lastNativeLeaveRestoreProbeApplied = NativeLeaveRestorer.TryRestore(
                ToDormantBaseline(result),
                out _lastNativeLeaveRestoreProbeReason);
            if (_lastNativeLeaveRestoreProbeApplied)
            {
                _sharedClanMembershipProbeActive = false;
                _sharedClanMembershipProbeLogicalClanId = "";
                RefreshSharedClanMapVisuals("native-leave-restore");
            }

            LogNativeLeaveRestoreProbeResult(result);
        }

        /// <summary>
        /// Marks every settlement and mobile party visual dirty, then refreshes nameplates,
        /// swallowing failures per item. The counters count items reached, so a party whose naval
        /// refresh throws is counted as a mobile party but not as a naval one. An error outside the
        /// loops logs once and skips the summary.
        /// </summary>
        private static void RefreshSharedClanMapVisuals(string source)
        {
            var settlements = 0;
            var mobileParties = 0;
            var navalParties = 0;
            var settlementNameplates = 0;
            var partyNameplates = 0;
            try
            {
                foreach (var settlement in Settlement.All)
                {
                    try
                    {
                        settlement.Party?.SetVisualAsDirty();
                        settlements++;
                    }
                    catch
                    {
                    }
                }

                if (Campaign.Current != null)
                {
                    foreach (var party in Campaign.Current.MobileParties)
                    {
                        try
                        {
                            party?.Party?.SetVisualAsDirty();
                            mobileParties++;
                            party?.SetNavalVisualAsDirty();
                            navalParties++;
                        }
                        catch
                        {
                            // World visual refresh remains best-effort presentation glue.
                        }
                    }
                }

                settlementNameplates = SettlementNameplateRefreshBridgePatch.RefreshLiveInstances();
                partyNameplates = PartyNameplateRefreshBridgePatch.RefreshLiveInstances();
            }
            catch (Exception exception)
            {
                DiagnosticLog2.Runtime("[CLAN-MODE] SharedClanVisualRefresh source=" + source + " result=error ex=" + exception.GetBaseException().Message);
                return;
            }

            DiagnosticLog2.Runtime($"[CLAN-MODE] SharedClanVisualRefresh source={source} settlements={settlements} " +
                       $"mobileParties={mobileParties} navalParties={navalParties} " +
                       $"settlementNameplateInstances={settlementNameplates} " +
                       $"partyNameplateInstances={partyNameplates}");
        }

        /// <summary>
        /// Host-side record of an applied join into the host slot with the probe requested. It sets
        /// the probe flag with the host's own DisplayKey, which makes CurrentMode report
        /// ScopeKind.Value2 on the host.
        /// </summary>
        private void TryRecordHostSharedClanMembershipProbe(SharedClanJoinApplyResultPacket result)
        {
            if (!CoopSession.IsHost || !result.NativeApplyProbeRequested)
            {
                return;
            }

            if (result.Outcome != (byte)JoinApplyOutcome.Applied)
            {
                return;
            }

            if (result.TargetSlot != (byte)LayerKind.Value1)
            {
                return;
            }

            if (!TryGetIdentitySnapshotForSlot(LayerKind.Value1, out var hostSnapshot))
            {
                return;
            }

            _sharedClanMembershipProbeActive = true;
            _sharedClanMembershipProbeLogicalClanId = hostSnapshot.DisplayKey;
            DiagnosticLog2.Runtime($"[CLAN-MODE] HostSharedModeProbeRecorded request={result.RequestId} " +
                       $"joining={(LayerKind)result.JoiningSlot} target={(LayerKind)result.TargetSlot} " +
                       "sharedClan=" + EmptyAsNone(_sharedClanMembershipProbeLogicalClanId));
        }

        /// <summary>
        /// After such a join, the host sends a full world-party sync so the client receives every
        /// world party again.
        /// </summary>
        private static void TrySendSharedClanWorldPartyCatchup(SharedClanJoinApplyResultPacket result)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || !result.NativeApplyProbeRequested)
            {
                return;
            }

            if (result.Outcome != (byte)JoinApplyOutcome.Applied)
            {
                return;
            }

            if (result.TargetSlot != (byte)LayerKind.Value1)
            {
                return;
            }

            WorldPartySyncBehavior.Instance?.SendFullSync("initial-or-requested");

            DiagnosticLog2.Runtime($"[CLAN-MODE] SharedJoinWorldPartyCatchup request={result.RequestId} " +
                       $"joining={(LayerKind)result.JoiningSlot} target={(LayerKind)result.TargetSlot} " +
                       "result=sent");
        }

        /// <summary>
        /// Clears the host's probe flag after an applied leave that requested the probe; this runs
        /// before the result is serialized.
        /// </summary>
        private void TryClearHostSharedClanMembershipProbe(SharedClanLeaveApplyResultPacket result)
        {
            if (!CoopSession.IsHost || !result.NativeRestoreProbeRequested)
            {
                return;
            }

            if (result.Outcome != (byte)LeaveApplyOutcome.Applied)
            {
                return;
            }

            _sharedClanMembershipProbeActive = false;
            _sharedClanMembershipProbeLogicalClanId = "";
            DiagnosticLog2.Runtime($"[CLAN-MODE] HostSharedModeProbeCleared request={result.RequestId} " +
                       $"leaving={(LayerKind)result.LeavingSlot}");
        }

        private void LogNativeJoinApplyProbeResult(SharedClanJoinApplyResultPacket result)
        {
            DiagnosticLog2.Runtime($"[CLAN-MODE] NativeJoinApplyProbeResult request={result.RequestId} " +
                       $"applied={(_lastNativeJoinApplyProbeApplied ? 1 : 0)} reason={_lastNativeJoinApplyProbeReason} " +
                       $"joining={(LayerKind)result.JoiningSlot} target={(LayerKind)result.TargetSlot}");
        }

        private void LogNativeLeaveRestoreProbeResult(SharedClanLeaveApplyResultPacket result)
        {
            DiagnosticLog2.Runtime($"[CLAN-MODE] NativeLeaveRestoreProbeResult request={result.RequestId} " +
                       $"applied={(_lastNativeLeaveRestoreProbeApplied ? 1 : 0)} reason={_lastNativeLeaveRestoreProbeReason} " +
                       $"leaving={(LayerKind)result.LeavingSlot}");
        }

        /// <summary>
        /// Inverse of the leave result's baseline fields, in ClanSnapshot's constructor order.
        /// </summary>
        private static ClanSnapshot ToDormantBaseline(SharedClanLeaveApplyResultPacket result)
        {
            return new ClanSnapshot(
                (FormKind)result.DormantState,
                (LayerKind)result.DormantOwnerSlot,
                result.ClanId,
                result.LogicalClanId,
                result.ClanName,
                result.ClanInformalName,
                result.ClanBannerCode,
                result.ClanOriginalBannerCode,
                result.ClanTier,
                result.ClanRenown,
                result.ClanInfluence,
                result.CultureId,
                result.ClanColor,
                result.ClanColor2,
                result.CurrentStrength);
        }

        /// <summary>
        /// Packet and plan fields pair up as AssetId with Name, Kind with Scope, OwnerSlot with
        /// Slot, and Authority with Phase. ToPacketAsset is the inverse.
        /// </summary>
        private static MigrationPlan ToTransitionAsset(SharedClanTransitionAssetPacket packet)
        {
            return new MigrationPlan(
                packet.AssetId,
                (AssetKind)packet.Kind,
                (LayerKind)packet.OwnerSlot,
                (AssetAuthority)packet.Authority);
        }

        private static SharedClanTransitionAssetPacket ToPacketAsset(MigrationPlan asset)
        {
            return new SharedClanTransitionAssetPacket
            {
                AssetId = asset.Name,
                Kind = (byte)asset.Scope,
                OwnerSlot = (byte)asset.Slot,
                Authority = (byte)asset.Phase
            };
        }

        /// <summary>
        /// Does nothing without a remote clan; the apply result is ignored.
        /// </summary>
        private static void TryApplyRemoteClanKingdomSnapshot(PartyInfo snapshot, string source)
        {
            var remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                return;
            }

            RemoteClanSync.TryApplyKingdomSnapshot(remoteClan, snapshot, source, out _);
        }
    }
}

namespace BannerlordTogether
{
    /// <summary>
    /// What kind of thing a shared-clan transition asset or blocking reason is about. Stored as a
    /// byte in the packets; Unknown2 is the zero value of a reason that names no asset.
    /// </summary>
    public enum AssetKind : byte
    {
        Unknown2,
        Other,
        Settlement,
        Fief,
        SettlementGovernor,
        Workshop,
        Caravan,
        CompanionCaravan,
        WarParty,
        CompanionWarParty,
        CompanionHero,
        Army,
        MapEvent,
        Encounter,
        SiegeOrRaid,
        War,
        Captive,
        Fugitive,
        // Other names the callers use for the kinds above.
        HostileSettlement = Settlement,
        /// <summary>
        /// Aliases share the value of the kind they name, so comparisons and kind:id keys cannot
        /// tell them apart. A HostileSettlement asset and a Settlement asset with the same id
        /// collapse into one, and a check for HostileSettlement also matches Settlement.
        /// </summary>
        HostileSettlementAsset = Settlement,
        Governor = SettlementGovernor,
        WorkshopOrIndustry = Workshop,
        MainPartyArmy = Army,
        MainPartyMapEvent = MapEvent,
        PlayerEncounter = Encounter,
        MainPartySiegeRaid = SiegeOrRaid,
        ActiveWar = War,
        MainHeroPrisoner = Captive,
        MainHeroFugitive = Fugitive,
    }

    /// <summary>
    /// What a shared-clan join does with the joining clan's fiefs. Stored as a byte in the
    /// packets; Block (the zero value) lets any fief block the transition, Skip2 leaves fiefs
    /// out of the join, Transfer remaps them to the target clan.
    /// </summary>
    public enum FiefPolicy : byte
    {
        Block,
        Skip2,
        Transfer,
    }

    /// <summary>
    /// Blocked and Applied are the same values as Disabled and Enabled, and the flow code uses only
    /// Blocked and Applied.
    /// </summary>
    public enum JoinApplyOutcome : byte
    {
        Disabled,
        Enabled,
        // Other names the callers use for the outcomes above.
        Blocked = Disabled,
        Applied = Enabled,
    }

    public enum LeaveOutcome : byte
    {
        Blocked,
        Clean,
    }

    /// <summary>
    /// Byte values carried in leave apply results: Blocked is 0 and Applied is 1.
    /// </summary>
    public enum LeaveApplyOutcome : byte
    {
        Blocked,
        Applied,
    }

    /// <summary>
    /// Why a hero cannot move clans with the join; several reasons can hold at once.
    /// </summary>
    [Flags]
    public enum JoinReasonCode
    {
        /// <summary>
        /// HasFlag(None) is true for any value, which is why the spouse blocker loop skips None
        /// explicitly.
        /// </summary>
        None = 0,
        PartyLeader = 1,
        ArmyMember = 2,
        Prisoner = 4,
        Governor = 8,
        Encounter = 16,
        ActiveQuest = 32,
        PregnancyLifecyclePending = 64,
        UnsafeSpouseIdentity = 128,
    }

    /// <summary>
    /// The clan each player had before a shared-clan join, kept per owner slot and character slot
    /// so a leave can restore it. It is saved with the campaign as text.
    /// </summary>
    internal sealed class DormantBaselineStore
    {
        /// <summary>
        /// Fields of a record are joined with FieldSeparator and records with RecordSeparator;
        /// Deserialize splits on the same characters.
        /// </summary>
        private const char FieldSeparator = '\u001F';
        private const char RecordSeparator = '\u001E';

        /// <summary>
        /// Keyed by the slot's byte value and the character slot id joined with '|'. Example: byte
        /// 2 with character slot c1 gives '2|c1', and a slot with no character slot ends in '|'.
        /// </summary>
        private readonly Dictionary<string, ClanSnapshot> _baselines = new Dictionary<string, ClanSnapshot>(StringComparer.Ordinal);

        internal int Count => _baselines.Count;

        /// <summary>
        /// Invariant culture keeps the number part stable across locales; a null character slot id
        /// counts as empty.
        /// </summary>
        private static string Key(LayerKind slot, string characterSlotId)
        {
            return ((byte)slot).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (characterSlotId ?? "");
        }

        /// <summary>
        /// Only a complete snapshot is kept; a later one for the same slots replaces it.
        /// </summary>
        internal bool Record(ClanSnapshot baseline, string characterSlotId)
        {
            if (!baseline.IsComplete)
            {
                return false;
            }

            string key = Key(baseline.Slot, characterSlotId);
            _baselines.Remove(key);
            _baselines[key] = baseline;
            return true;
        }

        /// <summary>
        /// Exact match on both owner slot and character slot.
        /// </summary>
        internal bool TryGet(LayerKind slot, string characterSlotId, out ClanSnapshot baseline)
        {
            return _baselines.TryGetValue(Key(slot, characterSlotId), out baseline);
        }

        /// <summary>
        /// Any character slot of the owner; the one recorded last wins.
        /// </summary>
        internal bool TryGet(LayerKind slot, out ClanSnapshot baseline)
        {
            // Scans every entry and returns Empty with false when the slot has none.
            baseline = ClanSnapshot.Empty;
            bool found = false;
            foreach (var entry in _baselines.Values)
            {
                if (entry.Slot == slot)
                {
                    baseline = entry;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Writes 16 fields per record in the order Deserialize reads them: character slot, session
        /// mode, slot, six text fields, tier, renown, influence, culture, both colors and strength.
        /// Floats use the round-trip format with invariant culture, so a renown of 12.3 reloads as
        /// the same float.
        /// </summary>
        internal string Serialize()
        {
            var records = new List<string>();
            foreach (var pair in _baselines)
            {
                var b = pair.Value;
                // The slot part of the key contains no '|', so everything after the first one is
                // the character slot id, even if that id itself contains '|'.
                string characterSlotId = pair.Key.Substring(pair.Key.IndexOf('|') + 1);
                records.Add(string.Join(FieldSeparator.ToString(), new[]
                {
                    characterSlotId,
                    ((int)b.SessionMode).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ((int)b.Slot).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.HeroName, b.HeroId, b.ClanName, b.ClanStringId, b.TierText, b.ClanNote,
                    b.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Renown.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    b.Influence.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    b.Culture,
                    b.Color.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Color2.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.CurrentStrength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                }));
            }

            return string.Join(RecordSeparator.ToString(), records);
        }

        /// <summary>
        /// Replaces the store with the saved records and returns how many were restored; a
        /// malformed record is skipped.
        /// </summary>
        internal int Deserialize(string data)
        {
            // Clearing first means a load never merges with earlier entries; empty text leaves the
            // store empty.
            _baselines.Clear();
            if (string.IsNullOrEmpty(data))
            {
                return 0;
            }

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string record in data.Split(RecordSeparator))
            {
                string[] f = record.Split(FieldSeparator);
                // A record needs exactly 16 fields, and every numeric field must parse; text
                // fields are taken as they are.
                if (f.Length != 16 ||
                    !int.TryParse(f[1], System.Globalization.NumberStyles.Integer, inv, out int sessionMode) ||
                    !int.TryParse(f[2], System.Globalization.NumberStyles.Integer, inv, out int slot) ||
                    !int.TryParse(f[9], System.Globalization.NumberStyles.Integer, inv, out int tier) ||
                    !float.TryParse(f[10], System.Globalization.NumberStyles.Float, inv, out float renown) ||
                    !float.TryParse(f[11], System.Globalization.NumberStyles.Float, inv, out float influence) ||
                    !uint.TryParse(f[13], System.Globalization.NumberStyles.Integer, inv, out uint color) ||
                    !uint.TryParse(f[14], System.Globalization.NumberStyles.Integer, inv, out uint color2) ||
                    !float.TryParse(f[15], System.Globalization.NumberStyles.Float, inv, out float currentStrength))
                {
                    continue;
                }

                var baseline = new ClanSnapshot(
                    (FormKind)sessionMode, (LayerKind)slot,
                    f[3], f[4], f[5], f[6], f[7], f[8],
                    tier, renown, influence, f[12], color, color2, currentStrength);
                // Record may still reject an incomplete snapshot, so the returned count can be
                // lower than the number of records read.
                Record(baseline, f[0]);
            }

            return _baselines.Count;
        }
    }
}
