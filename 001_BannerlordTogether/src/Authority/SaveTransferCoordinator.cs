/*
 * Moves a live campaign save from the host to co-op clients and spectators, driven once per frame
 * by TickSaveTransfer, which drains control packets first and then runs the client and host send
 * steps. On the host a request is admitted, queued or refused through SaveTransferGuard. A
 * gameplay client then picks a character slot, and the host pauses, may wait for a fresh client
 * player-state, saves to a fixed file and streams it in fixed-size chunks with an SHA-256 check.
 * The client rebuilds, verifies and loads the bytes, waits for a stable map and acknowledges; the
 * host may then ask for hero creation, whose result feeds a new capture. In-session resync first
 * reloads the host from its captured bytes and can fan out to ready spectators, and every capture
 * bumps an epoch so packets carrying an older nonzero epoch are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using SandBox;
using SandBox.View.Map;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Tableaus;
using TaleWorlds.SaveSystem;
using TaleWorlds.SaveSystem.Load;
using TaleWorlds.ScreenSystem;

namespace Authority
{
    internal static class SaveTransferCoordinator
    {
        /// <summary>
        /// Bytes per save chunk: 256 * 32 = 8192. A 20,000-byte save therefore goes out as (20000 +
        /// 8191) / 8192 = 3 chunks, the last one holding 20000 - 16384 = 3,616 bytes.
        /// </summary>
        private const int ChunkSize = 256 * 32;
        /// <summary>
        /// SaveAs is given this name, while TickHostSend and ReloadHostForResync read or delete
        /// "bt_host_transfer.sav", so the two spellings must stay in step or the capture is never
        /// found.
        /// </summary>
        private const string HostTransferSaveName = "bt_host_transfer";
        /// <summary>
        /// LoadReceivedSave looks up this name after ProcessSaveTransferComplete writes
        /// "bt_received_host.sav"; changing one without the other makes the load fail with "Save
        /// file not found after write".
        /// </summary>
        private const string ReceivedSaveName = "bt_received_host";
        /// <summary>
        /// How long a client may keep failing the readiness check before its save request is
        /// abandoned with an Error state; time spent waiting for role acceptance is not counted
        /// toward it.
        /// </summary>
        private const double SaveRequestTimeoutSeconds = 60.0;
        /// <summary>
        /// Delay before a client sends its save request again after the host answers with a
        /// retryable busy error.
        /// </summary>
        private const double BusySaveRetryDelaySeconds = 2.0;
        /// <summary>
        /// Minimum spacing of the log line written while a scheduled hero creation is still waiting
        /// for the campaign, main hero and game state manager.
        /// </summary>
        private const double HeroCreationLaunchLogIntervalSeconds = 2.0;
        /// <summary>
        /// Number of consecutive ticks the map must pass IsClientMapReady before the load ACK is
        /// sent; a single failing tick restarts the count from zero.
        /// </summary>
        private const int LoadReadyStableTicks = 3;

        /// <summary>
        /// Client: set once the save request has gone out or has been given up, so TickClientSend
        /// stops trying; cleared again on role acceptance and when a busy error rearms the request.
        /// </summary>
        private static bool _clientSaveRequested;
        /// <summary>
        /// Host: a peer has been admitted and still needs a save; TickHostSend keeps calling
        /// BeginHostJoinFlow while this holds and no capture, send, player-state wait or ACK wait
        /// is running.
        /// </summary>
        private static bool _hostSavePending;
        /// <summary>
        /// Host: SaveAs has been issued and TickHostSend polls each tick until the written file
        /// appears with content.
        /// </summary>
        private static bool _hostCaptureInProgress;
        /// <summary>
        /// Host: chunks are being streamed by SendHostSaveChunks.
        /// </summary>
        private static bool _hostSendingSave;
        /// <summary>
        /// Host: every chunk has been sent and the host is waiting for load ACKs from its targets.
        /// </summary>
        private static bool _hostWaitingLoadAck;
        /// <summary>
        /// Host: a fresh player-state was requested before capture; _hostPlayerStateDeadlineUtc
        /// bounds how long the host waits for it.
        /// </summary>
        private static bool _hostWaitingClientPlayerState;
        /// <summary>
        /// Host: a roster summary is out and the gameplay client must pick a slot before any
        /// capture can begin.
        /// </summary>
        private static bool _hostWaitingCharacterSlot;
        /// <summary>
        /// Host resync: the host is reloading its own captured save; IsLoadInProgress reports this
        /// to other code.
        /// </summary>
        private static bool _hostHardResyncLoading;
        /// <summary>
        /// Host resync: once the host's reload reaches OnCampaignLoaded, the bytes held in
        /// _hostSaveData are streamed to the targets.
        /// </summary>
        private static bool _hostHardResyncTransferAfterLoad;
        /// <summary>
        /// Epoch of the last resync that reached full completion, read through
        /// GetLastCompletedEpoch.
        /// </summary>
        private static int _lastCompletedResyncEpoch;
        /// <summary>
        /// Captured save bytes; kept across the host reload in a resync and released when the last
        /// chunk has been sent or when a transfer fails.
        /// </summary>
        private static byte[] _hostSaveData;
        /// <summary>
        /// Start metadata of the current send; its Sha256 is echoed in the complete packet and
        /// checked against incoming chunk ACKs.
        /// </summary>
        private static SaveTransferStartPacket _hostTransferStart;
        /// <summary>
        /// Send cursor, chunk total and acknowledged count; only Steam relay chunk ACKs advance
        /// _hostAckedChunks, and in fanout it is recomputed as the slowest peer's count.
        /// </summary>
        private static int _hostNextChunkIndex;
        private static int _hostTotalChunks;
        private static int _hostAckedChunks;
        /// <summary>
        /// Incremented by every BeginHostCapture and stamped on start, chunk, complete, error and
        /// status packets, so each side can tell a packet from an earlier transfer apart from the
        /// current one.
        /// </summary>
        private static int _hostTransferEpoch;
        /// <summary>
        /// Whether the single target peer is a spectator receiving a save shell; spectator targets
        /// skip slot selection, player-state refresh, ghost-party cleanup and hero creation.
        /// </summary>
        private static bool _hostTargetIsSpectator;
        /// <summary>
        /// True only for an in-session resync that also sends the save to ready spectators; through
        /// IsSpectatorFanout it switches sending, acknowledgement and completion to multi-peer
        /// handling.
        /// </summary>
        private static bool _hostResyncIncludesSpectators;
        /// <summary>
        /// Set when the gameplay client has acknowledged a fanout resync; CanSkipSpectatorWait
        /// requires it before any spectator may be skipped.
        /// </summary>
        private static bool _hostResyncGameplayClientLoaded;
        /// <summary>
        /// Request id and roster epoch advance together with each roster summary sent; a selection
        /// must echo both, plus _rosterHash, to be accepted.
        /// </summary>
        private static int _rosterRequestId;
        private static int _rosterEpoch;
        /// <summary>
        /// Set when the chosen slot had no occupant, so the transfer metadata marks the slot as
        /// empty; cleared once that client reports a player-state.
        /// </summary>
        private static bool _selectedSlotIsEmpty;
        /// <summary>
        /// Client: chunks are being received into _clientSaveBuffer.
        /// </summary>
        private static bool _clientReceiving;
        /// <summary>
        /// Client: metadata of the current transfer; later steps read ChunkSize, TotalBytes, Sha256
        /// and the selected slot id from it.
        /// </summary>
        private static SaveTransferStartPacket? _clientTransferStart;
        private static byte[] _clientSaveBuffer;
        private static int _clientChunksReceived;
        private static int _clientTotalChunks;
        /// <summary>
        /// Client: the received save is loading and OnCampaignLoaded will consume this flag.
        /// </summary>
        private static bool _clientLoadStarted;
        /// <summary>
        /// Client: the load finished and TickClientLoadAck is waiting for a stable map before
        /// sending the success ACK.
        /// </summary>
        private static bool _clientReadyAckPending;
        private static int _clientReadyStableTicks;
        /// <summary>
        /// Client: epoch from the last start packet; chunk, complete and error packets carrying a
        /// different nonzero epoch are dropped.
        /// </summary>
        private static int _clientTransferEpoch;
        private static bool _clientChoosingCharacter;
        private static ClientCharacterRosterSummaryPacket? _clientRosterSummary;
        /// <summary>
        /// Client hero creation runs through three flags: a request that arrived before the
        /// campaign was ready, a launch scheduled for a later tick, and the character creation
        /// state being open.
        /// </summary>
        private static bool _clientHeroCreationRequestPending;
        private static bool _clientHeroCreationScheduled;
        /// <summary>
        /// Ticks still to wait before a scheduled hero creation is launched.
        /// </summary>
        private static int _clientHeroCreationDelayTicks;
        private static bool _clientHeroCreationActive;
        /// <summary>
        /// Client: the transfer metadata said a fresh hero is needed, so stored hero and player
        /// data are not applied after load.
        /// </summary>
        private static bool _clientRequiresHeroCreation;
        /// <summary>
        /// Party position and clan presentation recorded just before character creation opens and
        /// restored once it finishes.
        /// </summary>
        private static HeroBaseline? _clientHeroBaseline;
        /// <summary>
        /// Private Clan fields resolved by reflection in EnsureClanFields and written by
        /// RestoreClanHome; any field that is not found stays null and is skipped.
        /// </summary>
        private static FieldInfo _clanHomeField;
        private static FieldInfo _clanMidSettlementField;
        private static FieldInfo _clanInitialHomeField;

        /// <summary>
        /// DateTime.MinValue in these timestamp fields means unset; the log timestamps throttle
        /// messages that would otherwise repeat every tick.
        /// </summary>
        private static DateTime _hostPlayerStateDeadlineUtc = DateTime.MinValue;
        private static DateTime _hostNextJoinWaitLogUtc = DateTime.MinValue;
        private static DateTime _hostLastProgressUtc = DateTime.MinValue;
        private static DateTime _hostNextProgressLogUtc = DateTime.MinValue;
        private static DateTime _hostNextPacingLogUtc = DateTime.MinValue;
        private static SaveTransferMode _hostTransferMode = SaveTransferMode.InitialJoin;
        /// <summary>
        /// -1 means no target peer; several sends then broadcast to every peer instead of one.
        /// </summary>
        private static int _hostTargetPeerId = -1;
        /// <summary>
        /// Ready spectators included in a fanout resync; entries are removed as spectators are
        /// skipped.
        /// </summary>
        private static int[] _hostSpectatorTargets = Array.Empty<int>();
        /// <summary>
        /// Fanout load tracking: peers that still owe a load ACK, and peers that are done because
        /// they acknowledged or were skipped.
        /// </summary>
        private static readonly HashSet<int> _pendingLoadAckPeers = new HashSet<int>();
        private static readonly HashSet<int> _completedLoadAckPeers = new HashSet<int>();
        /// <summary>
        /// Per-peer chunk ACK counts, filled only on Steam relay; in fanout the minimum over these
        /// peers is the acknowledged total used for pacing.
        /// </summary>
        private static readonly Dictionary<int, int> _peerChunkAcks = new Dictionary<int, int>();
        private static string _rosterHash = "";
        private static string _selectedSlotId = "";
        /// <summary>
        /// Slot id to locking peer id, compared ordinally; passed to the roster behavior so
        /// summaries and selections see which slots connected players already hold.
        /// </summary>
        private static readonly Dictionary<string, int> _slotLocks = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Spectator requests waiting in arrival order; _queuedPeerIds mirrors the queue for
        /// duplicate checks and is kept in step on every enqueue and removal.
        /// </summary>
        private static readonly Queue<JoinQueueEntry> _joinQueue = new Queue<JoinQueueEntry>();
        private static readonly HashSet<int> _queuedPeerIds = new HashSet<int>();
        private static DateTime _clientNextLoadAckLogUtc = DateTime.MinValue;
        private static DateTime _clientNextSaveRequestLogUtc = DateTime.MinValue;
        private static DateTime _clientSaveRequestWaitStartUtc = DateTime.MinValue;
        private static DateTime _clientSaveRequestRetryUtc = DateTime.MinValue;
        private static DateTime _clientNextProgressLogUtc = DateTime.MinValue;
        private static SaveTransferMode _clientTransferMode = SaveTransferMode.InitialJoin;
        private static DateTime _clientNextHeroCreationLogUtc = DateTime.MinValue;

        /// <summary>
        /// Runs once per frame: packets are processed first, so any state they change is already
        /// visible to the same tick's client and host send steps.
        /// </summary>
        public static void TickSaveTransfer()
        {
            ProcessControlPackets();
            if (CoopSession.IsClient)
            {
                TickClientSend();
            }

            if (CoopSession.IsHost)
            {
                TickHostSend();
            }
        }

        /// <summary>
        /// Returns every static field to its initial value, including queue, slot locks and epochs.
        /// It sends nothing and does not change the pause or the session state, which stay as they
        /// were.
        /// </summary>
        public static void ResetTransferState()
        {
            _clientSaveRequested = false;
            _hostSavePending = false;
            _hostCaptureInProgress = false;
            _hostSendingSave = false;
            _hostWaitingLoadAck = false;
            _hostWaitingClientPlayerState = false;
            _hostWaitingCharacterSlot = false;
            _hostHardResyncLoading = false;
            _hostHardResyncTransferAfterLoad = false;
            _hostPlayerStateDeadlineUtc = DateTime.MinValue;
            _hostNextJoinWaitLogUtc = DateTime.MinValue;
            _lastCompletedResyncEpoch = 0;
            _hostSaveData = null;
            _hostTransferStart = default(SaveTransferStartPacket);
            _hostNextChunkIndex = 0;
            _hostTotalChunks = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.MinValue;
            _hostNextProgressLogUtc = DateTime.MinValue;
            _hostNextPacingLogUtc = DateTime.MinValue;
            _hostTransferMode = SaveTransferMode.InitialJoin;
            _hostTransferEpoch = 0;
            _hostTargetPeerId = -1;
            _hostTargetIsSpectator = false;
            _hostResyncIncludesSpectators = false;
            _hostSpectatorTargets = Array.Empty<int>();
            _hostResyncGameplayClientLoaded = false;
            _pendingLoadAckPeers.Clear();
            _completedLoadAckPeers.Clear();
            _peerChunkAcks.Clear();
            _rosterRequestId = 0;
            _rosterEpoch = 0;
            _rosterHash = "";
            _selectedSlotId = "";
            _selectedSlotIsEmpty = false;
            _slotLocks.Clear();
            _joinQueue.Clear();
            _queuedPeerIds.Clear();
            _clientReceiving = false;
            _clientTransferStart = default(SaveTransferStartPacket?);
            _clientSaveBuffer = null;
            _clientChunksReceived = 0;
            _clientTotalChunks = 0;
            _clientLoadStarted = false;
            _clientReadyAckPending = false;
            _clientReadyStableTicks = 0;
            _clientNextLoadAckLogUtc = DateTime.MinValue;
            _clientNextSaveRequestLogUtc = DateTime.MinValue;
            _clientSaveRequestWaitStartUtc = DateTime.MinValue;
            _clientSaveRequestRetryUtc = DateTime.MinValue;
            _clientNextProgressLogUtc = DateTime.MinValue;
            _clientTransferMode = SaveTransferMode.InitialJoin;
            _clientTransferEpoch = 0;
            _clientChoosingCharacter = false;
            _clientRosterSummary = default(ClientCharacterRosterSummaryPacket?);
            _clientHeroCreationRequestPending = false;
            _clientHeroCreationScheduled = false;
            _clientHeroCreationDelayTicks = 0;
            _clientHeroCreationActive = false;
            _clientRequiresHeroCreation = false;
            _clientHeroBaseline = default(HeroBaseline?);
            _clientNextHeroCreationLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// True while any host or client stage between capture and load ACK is running.
        /// _hostSavePending alone does not count, so a peer that is only admitted and waiting for
        /// the host to become ready leaves this false.
        /// </summary>
        internal static bool IsTransferActive()
        {
            return _hostCaptureInProgress || _hostSendingSave || _hostWaitingLoadAck || _hostWaitingClientPlayerState ||
                _hostWaitingCharacterSlot || _hostHardResyncLoading || _hostHardResyncTransferAfterLoad ||
                _clientReceiving || _clientLoadStarted || _clientReadyAckPending;
        }

        /// <summary>
        /// Also counts a client that has asked for a save and is waiting for it, which
        /// IsTransferActive leaves out because no receive has started yet.
        /// </summary>
        internal static bool IsSessionTransferBusy()
        {
            return IsTransferActive() || CoopSession.IsClient && CoopSession.State == CoopSessionState.Client_WaitingSave;
        }

        internal static bool IsLoadInProgress()
        {
            // A client reports its own received-save load; the host reports only a resync reload
            // of its own save.
            return CoopSession.IsClient && _clientLoadStarted || CoopSession.IsHost && _hostHardResyncLoading;
        }

        internal static int GetLastCompletedEpoch()
        {
            return _lastCompletedResyncEpoch;
        }

        /// <summary>
        /// Checks in order: host role, ready session, a connected gameplay client, no running
        /// transfer or hero creation, no co-op battle, a loaded campaign on a ready map screen, and
        /// no local blocker. The first failure sets a user-facing message; on success a save health
        /// scan runs before the caller starts capture.
        /// </summary>
        internal static bool TryBeginResync(out string message)
        {
            message = "";
            if (!CoopSession.IsHost)
            {
                message = "Only the host can resync the session.";
                return false;
            }

            if (CoopSession.State != CoopSessionState.Ready)
            {
                message = "The co-op session is not ready.";
                return false;
            }

            // Only the existence of one gameplay peer matters here; the id found is discarded and
            // chosen again in StartResync.
            if (CoopSession.Server == null || !FirstValueFinder.TryGetFirstValid(CoopSession.Server.GameplayPeerIds, out _))
            {
                message = "No gameplay client is connected.";
                return false;
            }

            if (IsTransferActive())
            {
                message = "A save transfer is already running.";
                return false;
            }

            if (_clientHeroCreationActive || _clientHeroCreationRequestPending || _clientHeroCreationScheduled)
            {
                message = "Client hero creation is still active.";
                return false;
            }

            if (CoopSession.BattleLinkPending || CoopSession.InSpNativeBattle)
            {
                message = "Cannot resync during a co-op battle.";
                return false;
            }

            if (Campaign.Current == null || Hero.MainHero == null || MobileParty.MainParty == null)
            {
                message = "Campaign is not ready.";
                return false;
            }

            if (!(GameStateManager.Current?.ActiveState is MapState))
            {
                message = "The campaign map is not ready.";
                return false;
            }

            if (MapScreen.Instance?.IsReady != true)
            {
                message = "The campaign map is still loading.";
                return false;
            }

            // The blocker text is passed straight out as the message, so its "Cannot resync"
            // wording is what the user sees.
            if (TryGetLocalResyncBlocker(out message))
            {
                return false;
            }

            SaveHealthScanner.Scan("host-resync-preflight", true);
            return true;
        }

        internal static int GetReadySpectatorCount()
        {
            return CoopSession.IsHost && CoopSession.Server != null
                ? CoopSession.Server.ReadySpectatorPeerIds.Length
                : 0;
        }

        /// <summary>
        /// Adds one requirement to TryBeginResync: TryGetFirstAndOthers, asked to include
        /// spectators, must find a gameplay peer together with ready spectators.
        /// </summary>
        internal static bool TryBeginSpectatorResync(out string message)
        {
            if (!TryBeginResync(out message))
            {
                return false;
            }

            if (CoopSession.Server == null ||
                !FirstValueFinder.TryGetFirstAndOthers(
                    CoopSession.Server.GameplayPeerIds,
                    CoopSession.Server.ReadySpectatorPeerIds,
                    true,
                    out _,
                    out _))
            {
                message = "No ready spectators are connected.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both entry points share StartResync; the flag decides whether ready spectators receive
        /// the save as well.
        /// </summary>
        internal static bool TryStartGameplayResync(out string message) => StartResync(false, out message);

        internal static bool TryStartFullResync(out string message) => StartResync(true, out message);

        /// <summary>
        /// Reports pending peers only while a skip is allowed, so a nonzero result means
        /// SkipSpectatorResyncWait would currently act.
        /// </summary>
        internal static int GetPendingSpectatorCount()
        {
            return CanSkipSpectatorWait(out _) ? _pendingLoadAckPeers.Count : 0;
        }

        /// <summary>
        /// Skipping is allowed only during a spectator fanout once the save has been fully sent,
        /// the gameplay client has loaded, and every still-pending peer is a spectator target; the
        /// gameplay client can therefore never be skipped.
        /// </summary>
        internal static bool CanSkipSpectatorWait(out string message)
        {
            if (!CoopSession.IsHost)
            {
                message = "Only the host can skip spectator resync waiting.";
                return false;
            }

            if (!IsSpectatorFanout())
            {
                message = "No spectator-inclusive resync is waiting.";
                return false;
            }

            if (!_hostWaitingLoadAck)
            {
                message = "The host is not waiting for resync load acknowledgements.";
                return false;
            }

            if (_hostSendingSave)
            {
                message = "The resync save is still transferring.";
                return false;
            }

            if (!_hostResyncGameplayClientLoaded)
            {
                message = "The gameplay client has not loaded yet.";
                return false;
            }

            if (_pendingLoadAckPeers.Count == 0)
            {
                message = "No spectator acknowledgements are pending.";
                return false;
            }

            if (_pendingLoadAckPeers.Contains(_hostTargetPeerId))
            {
                message = "The gameplay client is still pending.";
                return false;
            }

            // A pending peer outside the spectator target list would not be released by a skip, so
            // any such peer blocks it.
            foreach (int pendingPeerId in _pendingLoadAckPeers)
            {
                if (!_hostSpectatorTargets.Contains(pendingPeerId))
                {
                    message = "Pending peer " + pendingPeerId + " is not a spectator resync target.";
                    return false;
                }
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Prunes stale spectators first and checks again, then marks every pending spectator as
        /// skipped and tries to finish the resync.
        /// </summary>
        internal static bool SkipSpectatorResyncWait(out string message)
        {
            if (!CanSkipSpectatorWait(out message))
            {
                return false;
            }

            int pruned = CoopSession.Server?.PruneStaleSpectatorPeers("resync-wait-skip-precheck") ?? 0;
            // When pruning removed peers and the recheck then refuses, the method still returns
            // success with an empty message instead of the recheck's reason.
            if (pruned > 0 &&
                !CanSkipSpectatorWait(out message))
            {
                message = "";
                return true;
            }

            // The pending set is copied and sorted first because CompleteSpectatorResyncWait
            // removes entries from it while the loop runs.
            int[] peerIds = _pendingLoadAckPeers.OrderBy(peerId => peerId).ToArray();
            DiagnosticLog2.WriteLine(
                "[BT RESYNC] SpectatorWaitSkipped epoch=" + _hostTransferEpoch + " " +
                "pending=" + string.Join(",", peerIds));
            foreach (int peerId in peerIds)
            {
                CompleteSpectatorResyncWait(
                    peerId,
                    false,
                    "Host skipped waiting for spectator resync.");
            }

            PublishHostFacingLog(
                "[BT] Host skipped waiting for spectator resync. Resuming campaign.",
                Colors.Yellow);
            // With nothing pending this sends the full sync, records the epoch and resumes the
            // game, unless a queued join starts instead.
            CompleteSpectatorResyncWaitIfReady();
            message = "";
            return true;
        }

        /// <summary>
        /// Validates, fixes the resync target set and starts a capture in InSessionResync mode.
        /// </summary>
        private static bool StartResync(bool includeSpectators, out string message)
        {
            bool ok = includeSpectators ? TryBeginSpectatorResync(out message) : TryBeginResync(out message);
            if (!ok)
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] Blocked reason=" + message);
                return false;
            }

            _hostTransferMode = SaveTransferMode.InSessionResync;
            // Picks the first gameplay peer as the target and, when spectators are included, the
            // ready spectators as extra targets; the bool result is ignored because the preflight
            // already found a gameplay peer.
            FirstValueFinder.TryGetFirstAndOthers(
                CoopSession.Server?.GameplayPeerIds ?? Array.Empty<int>(),
                CoopSession.Server?.ReadySpectatorPeerIds ?? Array.Empty<int>(),
                includeSpectators,
                out _hostTargetPeerId,
                out _hostSpectatorTargets);
            _hostTargetIsSpectator = false;
            // Fanout is enabled only when at least one spectator target was found; otherwise this
            // runs as a plain gameplay resync.
            _hostResyncIncludesSpectators = includeSpectators && _hostSpectatorTargets.Length != 0;
            DiagnosticLog2.WriteLine(
                "[BT RESYNC] Requested currentEpoch=" + _hostTransferEpoch + " " +
                "includeSpectators=" + (_hostResyncIncludesSpectators ? 1 : 0) + " " +
                "spectatorTargets=" + string.Join(",", _hostSpectatorTargets));
            BeginHostCapture(SaveTransferMode.InSessionResync);
            message = "";
            return true;
        }

        /// <summary>
        /// Called after a campaign finishes loading on either side. On the host it ends a resync
        /// reload by streaming the captured bytes, resumes a waiting join, or announces that
        /// hosting is ready. On the client it applies per-player data and then either schedules
        /// hero creation or waits for a stable map before acknowledging.
        /// </summary>
        public static void OnCampaignLoaded()
        {
            if (CoopSession.IsHost)
            {
                if (_hostHardResyncLoading || _hostHardResyncTransferAfterLoad)
                {
                    DiagnosticLog2.WriteLine("[BT RESYNC] HostReloadCampaignLoaded epoch=" + _hostTransferEpoch);
                }

                // The host now holds a loaded campaign, so the session is marked as having a save
                // in shared mode.
                _hostHardResyncLoading = false;
                CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
                CoopSession.SharedSaveMode = true;
                // During a resync the game stays paused through the coming transfer; any other
                // load unpauses it.
                if (_hostHardResyncTransferAfterLoad)
                {
                    CoopSubModule.SetPaused(true, "SaveSync", true);
                }
                else
                {
                    CoopSubModule.SetPaused(false, "SaveSync", true);
                }

                // The flag is cleared before sending so a later load does not stream the same
                // bytes again, and packets queued before the reload are dropped so they are not
                // applied to the reloaded campaign.
                if (_hostHardResyncTransferAfterLoad && _hostSaveData != null)
                {
                    _hostHardResyncTransferAfterLoad = false;
                    DropQueuedHostPackets("host-reload-complete");
                    StartHostSaveTransfer(_hostSaveData);
                    return;
                }

                // Reaching here with the flag still set means the captured bytes are gone, so the
                // resync is abandoned with a message.
                if (_hostHardResyncTransferAfterLoad)
                {
                    FailHostResyncReload(
                        "host-reload-missing-save-bytes",
                        "Host reloaded the resync save, but the captured save bytes were missing.");
                    return;
                }

                // A peer admitted while no campaign was loaded starts its join flow now.
                if (_hostSavePending && !_hostCaptureInProgress && Campaign.Current != null)
                {
                    BeginHostJoinFlow("campaign-loaded");
                    return;
                }

                SaveHealthScanner.Scan("host-campaign-loaded", true);
                PublishHostFacingLog("[BT] Hosting ready. You can play while waiting for a client.", Colors.Yellow);
                return;
            }

            if (CoopSession.IsClient && _clientLoadStarted)
            {
                _clientLoadStarted = false;
                // In a resync, packets that queued up during the load and volatile runtime state
                // are discarded once more, in addition to the clears at transfer start and before
                // load.
                if (_clientTransferMode == SaveTransferMode.InSessionResync)
                {
                    DropQueuedClientPackets("campaign-loaded");
                    CoopSession.ClearVolatileRuntimeStateForResyncLoad("save-transfer-campaign-loaded");
                }

                // Spectators use the save only as a mission shell: they skip slot activation,
                // player data and hero creation, become Ready and acknowledge at once.
                if (CoopSession.IsSpectator)
                {
                    _clientRequiresHeroCreation = false;
                    _clientReadyAckPending = false;
                    _clientReadyStableTicks = 0;
                    CoopSession.SharedSaveMode = false;
                    CoopSession.State = CoopSessionState.Ready;
                    SendClientAck(true, "");
                    PublishHostFacingLog(
                        "[BT] Spectator save shell loaded. Waiting for live battle.",
                        Colors.Cyan);
                    DiagnosticLog2.WriteLine("[BT SPECTATOR] Save shell loaded; hero creation and campaign sync skipped");
                    return;
                }

                // Activates the slot named in the transfer metadata before any stored hero or
                // player data is applied.
                ApplyClientSelectedCharacterSlotAfterLoad();
                string message;
                // A transfer flagged for a fresh hero has no stored data to restore, so only hero
                // creation follows.
                if (_clientRequiresHeroCreation)
                {
                    SaveTransferStartPacket start = _clientTransferStart.GetValueOrDefault();
                    DiagnosticLog2.WriteLine("[BT CHARACTER] Skipped stored client restore for fresh selected slot slot=" + start.SelectedCharacterSlotId);
                }
                else
                {
                    ApplyStoredClientHeroData();
                    ApplyStoredClientPlayerState();
                    RestoreClientQuestsAfterLoadedSave();
                }

                // When a hero is still needed the ACK goes out at once, without the stable-map
                // wait, so the host can move on to its hero creation request.
                if (RequiresClientHeroCreation(out message))
                {
                    CoopSession.State = CoopSessionState.Client_HeroCreation;
                    SendClientAck(true, "");
                    PublishHostFacingLog("[BT] Save loaded. Waiting for host to request hero creation.", Colors.Cyan);
                    DiagnosticLog2.WriteLine(
                        "[BT] Client load ACK sent before map ready for hero creation reason=" +
                        message + " transferRequiresHeroCreation=" + _clientRequiresHeroCreation);
                    if (!_clientHeroCreationActive && !_clientHeroCreationScheduled)
                    {
                        // Both sources passed here make ScheduleClientHeroCreation use zero delay
                        // ticks.
                        ScheduleClientHeroCreation(_clientRequiresHeroCreation ? "transfer-metadata" : "load-verified");
                    }
                    return;
                }
                // Otherwise TickClientLoadAck sends the ACK after LoadReadyStableTicks consecutive
                // ready ticks.
                _clientRequiresHeroCreation = false;
                _clientReadyAckPending = true;
                _clientReadyStableTicks = 0;
                _clientNextLoadAckLogUtc = DateTime.MinValue;
                CoopSession.State = CoopSessionState.Client_Loading;
                PublishHostFacingLog("[BT] Save loaded. Finalizing map load...", Colors.Cyan);
            }
        }

        /// <summary>
        /// The host drains every queued control envelope each tick. The client drains nothing while
        /// a hero creation launch is scheduled, and stops after the packet that schedules or opens
        /// creation, leaving later packets for a following tick.
        /// </summary>
        private static void ProcessControlPackets()
        {
            CoopServer server = CoopSession.Server;
            if (CoopSession.IsHost && server != null)
            {
                while (server.TryDequeueControlEnvelope(out NetworkEnvelope envelope))
                {
                    ProcessControlPacket(envelope, true);
                }
            }

            CoopClient client = CoopSession.Client;
            if (CoopSession.IsClient && client != null)
            {
                if (_clientHeroCreationScheduled)
                {
                    return;
                }
                // The condition is checked after each packet, so one packet that starts hero
                // creation ends the drain.
                do
                {
                    if (!client.TryDequeueControlEnvelope(out NetworkEnvelope envelope))
                    {
                        break;
                    }

                    ProcessControlPacket(envelope, false);
                }
                while (!_clientHeroCreationScheduled && !_clientHeroCreationActive);
            }
        }

        /// <summary>
        /// Wraps raw bytes in a reliable-ordered envelope with peer id -1 for the envelope-based
        /// handler.
        /// </summary>
        private static void ProcessControlPacket(byte[] data, bool fromHost)
        {
            ProcessControlPacket(new NetworkEnvelope(data, -1, LiteNetLib.DeliveryMethod.ReliableOrdered, 0), fromHost);
        }

        /// <summary>
        /// fromHost is true for envelopes dequeued by the host's server, so cases guarded by
        /// fromHost handle client-to-host messages and cases guarded by !fromHost handle
        /// host-to-client ones; a packet on the wrong side is ignored. Exceptions are caught and
        /// logged with type and length, so one bad packet does not stop the drain loop.
        /// </summary>
        private static void ProcessControlPacket(NetworkEnvelope envelope, bool fromHost)
        {
            PacketType type = default(PacketType);
            byte[] data = envelope.Data;
            try
            {
                // type keeps its default when Dispatch itself throws, and the error log then shows
                // that default.
                type = PacketSerializer.Dispatch(data);
                switch (type)
                {
                    case PacketType.SessionRoleHello:
                        if (fromHost)
                        {
                            CoopSession.Server?.HandleSessionRoleHello(PacketSerializer.DeserializeSessionRoleHello(data), envelope.PeerId);
                        }
                        return;
                    case PacketType.SessionRoleAccepted:
                        if (!fromHost)
                        {
                            ProcessSessionRoleAccepted(PacketSerializer.DeserializeSessionRoleAccepted(data));
                        }
                        return;
                    case PacketType.SessionRoleRejected:
                        if (!fromHost)
                        {
                            ProcessSessionRoleRejected(PacketSerializer.DeserializeSessionRoleRejected(data));
                        }
                        return;
                    case PacketType.SaveTransferRequest:
                        if (fromHost)
                        {
                            ProcessSaveTransferRequest(PacketSerializer.DeserializeSaveTransferRequest(data), envelope.PeerId);
                        }
                        return;
                    case PacketType.ClientCharacterRosterSummary:
                        if (!fromHost)
                        {
                            ProcessClientCharacterRosterSummary(PacketSerializer.DeserializeClientCharacterRosterSummary(data));
                        }
                        return;
                    case PacketType.ClientCharacterSlotSelection:
                        if (fromHost)
                        {
                            ProcessClientCharacterSlotSelection(PacketSerializer.DeserializeClientCharacterSlotSelection(data), envelope.PeerId);
                        }
                        return;
                    case PacketType.ClientCharacterSlotSelectionResult:
                        if (!fromHost)
                        {
                            ProcessClientCharacterSlotSelectionResult(PacketSerializer.DeserializeClientCharacterSlotSelectionResult(data));
                        }
                        return;
                    case PacketType.SaveTransferStart:
                        if (!fromHost)
                        {
                            ProcessSaveTransferStart(PacketSerializer.DeserializeSaveTransferStart(data));
                        }
                        return;
                    case PacketType.SaveTransferChunk:
                        if (!fromHost)
                        {
                            ProcessSaveTransferChunk(PacketSerializer.DeserializeSaveTransferChunk(data));
                        }
                        return;
                    case PacketType.SaveTransferComplete:
                        if (!fromHost)
                        {
                            ProcessSaveTransferComplete(PacketSerializer.DeserializeSaveTransferComplete(data));
                        }
                        return;
                    case PacketType.SaveTransferChunkAck:
                        if (fromHost)
                        {
                            ProcessSaveTransferChunkAck(PacketSerializer.DeserializeSaveTransferChunkAck(data), envelope.PeerId);
                        }
                        return;
                    case PacketType.SaveTransferAck:
                        if (fromHost)
                        {
                            ProcessSaveTransferAck(PacketSerializer.DeserializeSaveTransferAck(data), envelope.PeerId);
                        }
                        return;
                    // Error packets are handled on both sides; ProcessSaveTransferError branches
                    // on the local role.
                    case PacketType.SaveTransferError:
                        ProcessSaveTransferError(PacketSerializer.DeserializeSaveTransferError(data), envelope.PeerId);
                        return;
                    // Status text from the host is shown on whichever side receives it.
                    case PacketType.SessionStatus:
                        SessionStatusPacket status = PacketSerializer.DeserializeSessionStatus(data);
                        PublishHostFacingLog("[BT] " + status.Message, Colors.Cyan);
                        return;
                    case PacketType.HeroCreationRequest:
                        if (!fromHost)
                        {
                            ProcessHeroCreationRequest(PacketSerializer.DeserializeHeroCreationRequest(data));
                        }
                        return;
                    case PacketType.HeroCreationData:
                        if (fromHost)
                        {
                            ProcessHeroCreationData(PacketSerializer.DeserializeHeroCreationData(data));
                        }
                        return;
                    case PacketType.ClientPlayerStateRequest:
                        if (!fromHost)
                        {
                            ProcessClientPlayerStateRequest(PacketSerializer.DeserializeClientPlayerStateRequest(data));
                        }
                        return;
                    case PacketType.ClientPlayerStateData:
                        if (fromHost)
                        {
                            ProcessClientPlayerStateData(PacketSerializer.DeserializeClientPlayerStateData(data));
                        }
                        return;
                    // Trade packets reach this dispatcher but are deliberately ignored here.
                    case PacketType.PlayerTradeRequest:
                        return;
                    case PacketType.PlayerTradeResponse:
                        return;
                    case PacketType.PlayerTradeOffer:
                        return;
                    case PacketType.PlayerTradeReady:
                        return;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"Control packet error role={(fromHost ? "host" : "client")} type={type} " +
                    $"len={(data == null ? -1 : data.Length)} ex={ex}");
            }
        }

        /// <summary>
        /// Runs one client stage per tick in priority order: hero creation launch, load ACK, parked
        /// hero creation request, then the initial save request. The save request first honours a
        /// busy-retry time, then the readiness check; readiness failures other than a missing role
        /// count toward SaveRequestTimeoutSeconds, after which the client stops asking and enters
        /// Error.
        /// </summary>
        private static void TickClientSend()
        {
            CoopClient client = CoopSession.Client;
            if (client == null)
            {
                return;
            }

            if (_clientHeroCreationScheduled)
            {
                TickClientHeroCreationLaunch();
                return;
            }

            if (_clientReadyAckPending)
            {
                TickClientLoadAck();
                return;
            }

            if (_clientHeroCreationRequestPending)
            {
                TickClientHeroCreationRequest();
                return;
            }

            if (!_clientSaveRequested && client.IsConnected)
            {
                // A busy error sets a retry time, and no request is sent before it passes.
                if (_clientSaveRequestRetryUtc != DateTime.MinValue && DateTime.UtcNow < _clientSaveRequestRetryUtc)
                {
                    return;
                }

                _clientSaveRequestRetryUtc = DateTime.MinValue;
                if (!CanSendClientSaveRequest(out string saveRequestReason))
                {
                    DateTime now = DateTime.UtcNow;
                    // Waiting for the host to accept the role resets the timer, so a slow role
                    // acceptance does not use up the readiness limit.
                    if (string.Equals(saveRequestReason, "role-not-accepted", StringComparison.Ordinal))
                    {
                        _clientSaveRequestWaitStartUtc = DateTime.MinValue;
                    }
                    else if (_clientSaveRequestWaitStartUtc == DateTime.MinValue)
                    {
                        _clientSaveRequestWaitStartUtc = now;
                    }

                    // Example: a first failure at t=0 s sets the start; a failure at t=60.5 s
                    // gives 60.5 seconds, which reaches SaveRequestTimeoutSeconds and fails the
                    // request.
                    double saveRequestWaitSeconds = _clientSaveRequestWaitStartUtc == DateTime.MinValue
                        ? 0.0
                        : (now - _clientSaveRequestWaitStartUtc).TotalSeconds;
                    if (_clientSaveRequestWaitStartUtc != DateTime.MinValue &&
                        saveRequestWaitSeconds >= SaveRequestTimeoutSeconds)
                    {
                        // Marking the request as sent stops further attempts, so this error is
                        // final unless a role acceptance rearms the request.
                        _clientSaveRequested = true;
                        CoopSession.SharedSaveMode = false;
                        CoopSession.State = CoopSessionState.Error;
                        string message = $"Spectator frontend was not ready for save-shell request after {saveRequestWaitSeconds:F1}s ({saveRequestReason}).";
                        DiagnosticLog2.WriteLine($"[BT SPECTATOR] Spectator save-shell request failed reason=frontend-not-ready-timeout lastReason={saveRequestReason} waitSeconds={saveRequestWaitSeconds:F1}");
                        PublishHostFacingLog("[BT] " + message, Colors.Red);
                    }
                    else if (now >= _clientNextSaveRequestLogUtc)
                    {
                        // Deferral is logged at most once every two seconds.
                        _clientNextSaveRequestLogUtc = now.AddSeconds(2.0);
                        if (CoopSession.IsSpectator)
                        {
                            DiagnosticLog2.WriteLine($"[BT SPECTATOR] Spectator save-shell request deferred reason={saveRequestReason} waitSeconds={saveRequestWaitSeconds:F1}");
                        }
                        else
                        {
                            DiagnosticLog2.WriteLine($"[BT SESSION ROLE] Initial save request deferred reason={saveRequestReason} waitSeconds={saveRequestWaitSeconds:F1}");
                        }
                    }
                    return;
                }

                // Request timers are reset before sending so a later busy error starts a clean
                // retry cycle.
                _clientSaveRequested = true;
                _clientNextSaveRequestLogUtc = DateTime.MinValue;
                _clientSaveRequestWaitStartUtc = DateTime.MinValue;
                _clientSaveRequestRetryUtc = DateTime.MinValue;
                CoopSession.SharedSaveMode = true;
                CoopSession.State = CoopSessionState.Client_WaitingSave;
                // The request carries the local save version; the mod list hash is left empty and
                // is logged as missing.
                SaveTransferRequestPacket saveRequest = new SaveTransferRequestPacket
                {
                    ClientVersion = MBSaveLoad.CurrentVersion.ToString(),
                    ModListHash = ""
                };
                CoopSession.Client.SendRaw(PacketSerializer.SerializeSaveTransferRequest(saveRequest));
                DiagnosticLog2.WriteLine($"[BT MODULE PARITY] JoinManifest side=client phase=save-request role={CoopSession.AcceptedSessionRole} " +
                    "clientVersion=" + saveRequest.ClientVersion + " " +
                    "modHash=" + (string.IsNullOrEmpty(saveRequest.ModListHash) ? "missing" : saveRequest.ModListHash) + " " +
                    "moduleCount=unknown reason=no-save-request-manifest");
                if (CoopSession.IsSpectator)
                {
                    DiagnosticLog2.WriteLine("[BT SPECTATOR] Role accepted; requesting host save for spectator mission shell");
                }
                PublishHostFacingLog("[BT] Requested host save...", Colors.Cyan);
            }
        }

        /// <summary>
        /// Readiness combines the spectator flag, whether the accepted role matches the requested
        /// one, a thumbnail cache, a game state manager and the active state's type name;
        /// ActiveStateValidator decides and names the reason.
        /// </summary>
        private static bool CanSendClientSaveRequest(out string reason)
        {
            string activeState = GameStateManager.Current?.ActiveState?.GetType().Name ?? "";
            CoopSessionRole requestedRole = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            return ActiveStateValidator.TryValidateReadiness(
                CoopSession.IsSpectator,
                CoopSession.AcceptedSessionRole == requestedRole,
                ThumbnailCacheManager.Current != null,
                GameStateManager.Current != null,
                activeState,
                out reason);
        }

        /// <summary>
        /// Sends the success ACK only after IsClientMapReady holds for LoadReadyStableTicks ticks
        /// in a row. Example: ready, ready, not ready, ready, ready, ready sends on the sixth tick,
        /// because the failure reset the count to 0.
        /// </summary>
        private static void TickClientLoadAck()
        {
            if (!CoopSession.IsClient || CoopSession.Client == null || !CoopSession.Client.IsConnected)
            {
                return;
            }

            if (!IsClientMapReady(out string reason))
            {
                _clientReadyStableTicks = 0;
                if (DateTime.UtcNow >= _clientNextLoadAckLogUtc)
                {
                    // Deferral is logged at most once every five seconds.
                    _clientNextLoadAckLogUtc = DateTime.UtcNow.AddSeconds(5.0);
                    DiagnosticLog2.WriteLine("[BT] Client load ACK deferred reason=" + reason);
                }
                return;
            }

            _clientReadyStableTicks++;
            if (_clientReadyStableTicks < LoadReadyStableTicks)
            {
                return;
            }

            _clientReadyAckPending = false;
            _clientReadyStableTicks = 0;
            SaveHealthScanner.Scan("client-load-ready-ack", true);
            // Ready is set before SendClientAck because that method records the run-ready
            // telemetry only when the state is already Ready.
            CoopSession.State = CoopSessionState.Ready;
            SendClientAck(true, "");
            PublishHostFacingLog("[BT] Save loaded. Waiting for host to resume.", Colors.Cyan);
            DiagnosticLog2.WriteLine("[BT] Client load ACK sent after map ready.");
        }

        /// <summary>
        /// Checks in order: campaign, main hero, main party, map scene, MapState as the active
        /// state, the state not disabled by the user, and a ready MapScreen. reason names the first
        /// failing step for logs, for example active-state-CharacterCreationState.
        /// </summary>
        private static bool IsClientMapReady(out string reason)
        {
            reason = "";
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }
            if (Hero.MainHero == null)
            {
                reason = "main-hero-null";
                return false;
            }
            if (MobileParty.MainParty == null)
            {
                reason = "main-party-null";
                return false;
            }
            if (Campaign.Current.MapSceneWrapper == null)
            {
                reason = "map-scene-null";
                return false;
            }

            GameStateManager gameState = GameStateManager.Current;
            if (!(gameState?.ActiveState is MapState))
            {
                reason = "active-state-" + (gameState?.ActiveState?.GetType().Name ?? "null");
                return false;
            }

            if (gameState.ActiveStateDisabledByUser)
            {
                reason = "map-state-disabled";
                return false;
            }

            MapScreen mapScreen = MapScreen.Instance;
            if (mapScreen == null)
            {
                reason = "map-screen-null";
                return false;
            }
            if (!mapScreen.IsReady)
            {
                reason = "map-screen-not-ready";
                return false;
            }

            reason = "ready";
            return true;
        }

        /// <summary>
        /// One host stage per tick: restart a pending join when nothing else is running, watch the
        /// player-state deadline, poll a running capture for its file, then send chunks.
        /// </summary>
        private static void TickHostSend()
        {
            if (_hostSavePending && !_hostCaptureInProgress && !_hostSendingSave && !_hostWaitingClientPlayerState && !_hostWaitingLoadAck && Campaign.Current != null)
            {
                BeginHostJoinFlow("host-tick");
            }

            if (_hostWaitingClientPlayerState)
            {
                // Inside the deadline the host simply waits; ProcessClientPlayerStateData clears
                // the flag and captures as soon as the reply arrives.
                if (DateTime.UtcNow < _hostPlayerStateDeadlineUtc)
                {
                    return;
                }
                // After the two-second deadline the capture is cancelled with a client
                // notification instead of saving possibly stale client data.
                _hostWaitingClientPlayerState = false;
                CancelHostCapture(
                    "client-player-state-refresh-timeout",
                    "Client did not provide a fresh player-state snapshot; save transfer was cancelled to avoid stale client inventory/clan data.",
                    true);
                return;
            }

            if (_hostCaptureInProgress)
            {
                if (Campaign.Current == null)
                {
                    return;
                }

                // The file is read only after the save handler has stopped saving.
                if (Campaign.Current.SaveHandler?.IsSaving ?? false)
                {
                    return;
                }

                PlatformFilePath outPath = FileDriver.GetSaveFilePath("bt_host_transfer.sav");
                byte[] data = FileHelper.GetFileContent(outPath);
                // An absent or empty file means the save has not landed yet, so polling continues
                // next tick.
                if (data == null || data.Length == 0)
                {
                    return;
                }

                _hostCaptureInProgress = false;
                // A resync keeps the file for the host's own reload, which deletes it later; an
                // initial join deletes it now because the bytes are already in memory.
                if (_hostTransferMode == SaveTransferMode.InSessionResync)
                {
                    ReloadHostForResync(data);
                    return;
                }

                FileHelper.DeleteFile(outPath);
                StartHostSaveTransfer(data);
                return;
            }

            if (_hostSendingSave)
            {
                SendHostSaveChunks();
            }
        }

        /// <summary>
        /// Admits the requesting peer when the guard allows, otherwise queues it if it is a
        /// spectator, otherwise refuses with a busy error that the client retries. Admitted peers
        /// start their join flow immediately when a campaign is loaded.
        /// </summary>
        private static void ProcessSaveTransferRequest(SaveTransferRequestPacket request, int peerId)
        {
            bool spectator = CoopSession.Server?.IsSpectatorPeer(peerId) ?? false;
            DiagnosticLog2.WriteLine(
                "[BT MODULE PARITY] JoinManifest side=host phase=save-request peerId=" + peerId + " " +
                "role=" + (spectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient) + " " +
                "clientVersion=" + (request.ClientVersion ?? "") + " hostSaveVersion=" + MBSaveLoad.CurrentVersion + " " +
                "clientModHash=" + (string.IsNullOrEmpty(request.ModListHash) ? "missing" : request.ModListHash) + " " +
                "hostModHash=missing moduleCount=unknown transferActive=" + (_hostSendingSave ? 1 : 0) + " " +
                "captureInProgress=" + (_hostCaptureInProgress ? 1 : 0) + " paused=" + (CoopSession.IsPaused ? 1 : 0));
            // TryStartTransferForPeer performs the admission itself; the guard call further down
            // runs only after it has refused, to obtain the busy reason.
            if (TryStartTransferForPeer(peerId, spectator, "request"))
            {
                return;
            }

            // Only spectators can be queued; a gameplay client that cannot be admitted falls
            // through to the busy path.
            if (spectator && TryQueueTransferRequest(peerId, spectator, out int position))
            {
                string kind = spectator ? "SpectatorShell" : "GameplayInitialJoin";
                // Position 0 means the peer was already queued or is the current target, so
                // nothing was added.
                string positionText = position > 0 ? "position=" + position : "already-queued=1";
                DiagnosticLog2.WriteLine(
                    "[BT JOIN QUEUE] Queued save transfer request peerId=" + peerId + " kind=" + kind + " " +
                    positionText + " queued=" + _joinQueue.Count);
                LogSaveTransfer(
                    "requested",
                    "host",
                    spectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient,
                    "queued",
                    peerId,
                    SaveTransferMode.InitialJoin,
                    _hostTransferEpoch,
                    reason: "initial-join-queued");
                PublishJoinQueueStatus("enqueue", "queued-peer-" + peerId);
                return;
            }

            // The state is captured again and the guard is asked once more; when it refuses,
            // busyState becomes both the log reason and the client's error text.
            if (!SaveTransferGuard.TryBeginTransfer(CaptureTransferState(), peerId, spectator, out SaveTransferState nextState, out string busyState))
            {
                string kind = spectator ? "SpectatorShell" : "GameplayInitialJoin";
                DiagnosticLog2.WriteLine(
                    "[BT JOIN] Rejected save transfer request peerId=" + peerId + " kind=" + kind + " " +
                    "reason=transfer-busy state=" + busyState);
                LogSaveTransfer(
                    "requested",
                    "host",
                    spectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient,
                    "busy",
                    peerId,
                    SaveTransferMode.InitialJoin,
                    _hostTransferEpoch,
                    reason: busyState);
                SendTransferErrorToPeer(peerId, SaveTransferGuard.BuildBusyError(busyState));
                return;
            }

            ApplyTransferState(nextState);
            CoopSession.SharedSaveMode = true;
            DiagnosticLog2.WriteLine("[BT] Save transfer requested peerId=" + peerId + " spectator=" + _hostTargetIsSpectator);
            LogSaveTransfer(
                "requested",
                "host",
                spectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient,
                "admitted",
                peerId,
                SaveTransferMode.InitialJoin,
                _hostTransferEpoch,
                reason: "request");
            // With no campaign loaded the peer stays pending, and OnCampaignLoaded resumes its
            // join.
            if (Campaign.Current == null)
            {
                CoopSession.State = CoopSessionState.Hosting_NoSave;
                PublishHostFacingLog("[BT] Client connected. Waiting for host save...", Colors.Yellow);
                BroadcastSessionStatus("Host waiting for save load");
                return;
            }

            if (!_hostCaptureInProgress)
            {
                BeginHostJoinFlow("client-request");
            }
        }

        /// <summary>
        /// Admits a peer through SaveTransferGuard and starts its join flow; on refusal it returns
        /// false without logging, so callers choose between queueing and a busy error.
        /// </summary>
        private static bool TryStartTransferForPeer(int peerId, bool spectator, string source)
        {
            if (!SaveTransferGuard.TryBeginTransfer(CaptureTransferState(), peerId, spectator, out SaveTransferState nextState, out _))
            {
                return false;
            }

            ApplyTransferState(nextState);
            CoopSession.SharedSaveMode = true;
            DiagnosticLog2.WriteLine("[BT] Save transfer requested peerId=" + peerId + " spectator=" + _hostTargetIsSpectator + " source=" + source);
            LogSaveTransfer(
                "requested",
                "host",
                spectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient,
                "admitted",
                peerId,
                SaveTransferMode.InitialJoin,
                _hostTransferEpoch,
                reason: source);
            if (Campaign.Current == null)
            {
                CoopSession.State = CoopSessionState.Hosting_NoSave;
                PublishHostFacingLog("[BT] Client connected. Waiting for host save...", Colors.Yellow);
                BroadcastSessionStatus("Host waiting for save load");
                return true;
            }

            if (!_hostCaptureInProgress)
            {
                BeginHostJoinFlow(source);
            }
            return true;
        }

        /// <summary>
        /// Queues a spectator behind the active transfer. Duplicates return true without being
        /// enqueued again; unknown peers, gameplay clients and any resync return false, which leads
        /// to the busy path.
        /// </summary>
        private static bool TryQueueTransferRequest(int peerId, bool spectator, out int position)
        {
            position = 0;
            if (peerId == -1)
            {
                return false;
            }

            if (!spectator)
            {
                return false;
            }

            if (_hostTransferMode == SaveTransferMode.InSessionResync || _hostHardResyncLoading || _hostHardResyncTransferAfterLoad)
            {
                return false;
            }

            if (_hostTargetPeerId == peerId || _queuedPeerIds.Contains(peerId))
            {
                return true;
            }

            _joinQueue.Enqueue(new JoinQueueEntry(peerId, spectator));
            _queuedPeerIds.Add(peerId);
            position = _joinQueue.Count;
            return true;
        }

        /// <summary>
        /// Removes a peer from the waiting queue while keeping everyone else's order, then
        /// republishes positions. Queue&lt;T&gt; cannot remove by value, so the remaining entries
        /// pass through a second queue and back.
        /// </summary>
        internal static void RemoveQueuedTransfer(int peerId, string reason)
        {
            if (!_queuedPeerIds.Remove(peerId))
            {
                return;
            }

            Queue<JoinQueueEntry> remaining = new Queue<JoinQueueEntry>();
            while (_joinQueue.Count > 0)
            {
                JoinQueueEntry entry = _joinQueue.Dequeue();
                if (entry.GetPeerId() != peerId)
                {
                    remaining.Enqueue(entry);
                }
            }

            while (remaining.Count > 0)
            {
                _joinQueue.Enqueue(remaining.Dequeue());
            }

            DiagnosticLog2.WriteLine(
                "[BT JOIN QUEUE] Removed queued save transfer peerId=" + peerId + " reason=" + reason + " " +
                "remaining=" + _joinQueue.Count);
            PublishJoinQueueStatus("remove-" + reason, "removed-peer-" + peerId);
        }

        /// <summary>
        /// The leaving peer drops out of the queue. A fanout spectator is skipped so the resync can
        /// finish without it; if the peer was the active target its transfer fails without
        /// notification and the next queued peer gets a turn.
        /// </summary>
        internal static void OnPeerDisconnected(int peerId, bool spectator, string reason)
        {
            RemoveQueuedTransfer(peerId, reason);
            if (IsSpectatorFanout() && spectator && _hostSpectatorTargets.Contains(peerId))
            {
                SkipSpectatorTarget(peerId, reason, "Spectator disconnected during resync.");
                CompleteSpectatorResyncWaitIfReady();
                return;
            }

            if (_hostTargetPeerId != peerId)
            {
                return;
            }

            string message = spectator ? "Spectator disconnected during save shell transfer." : "Client disconnected during save transfer.";
            if (spectator)
            {
                FailSpectatorShellTransfer(reason, message, false);
            }
            else
            {
                FailHostTransfer(reason, message, false);
            }

            TryStartNextQueuedTransfer("active-disconnect-" + reason);
        }

        /// <summary>
        /// Removes the spectator from the targets, pending ACKs and chunk ACKs and counts it as
        /// completed, then recomputes the acknowledged minimum, so a dropped spectator no longer
        /// holds back the Steam send window.
        /// </summary>
        private static void SkipSpectatorTarget(int peerId, string reason, string message)
        {
            _hostSpectatorTargets = _hostSpectatorTargets.Where(candidate => candidate != peerId).ToArray();
            _pendingLoadAckPeers.Remove(peerId);
            _completedLoadAckPeers.Add(peerId);
            _peerChunkAcks.Remove(peerId);
            _hostAckedChunks = GetAckedChunkCount();
            string skipMessage = message ?? "Spectator skipped during resync.";
            DiagnosticLog2.WriteLine(
                "[BT RESYNC] SpectatorSkipped peerId=" + peerId + " epoch=" + _hostTransferEpoch + " " +
                "reason=" + reason + " message=" + skipMessage);
            PublishHostFacingLog("[BT] " + skipMessage + " peer=" + peerId, Colors.Yellow);
        }

        /// <summary>
        /// Dequeues until a peer starts. Missing, unaccepted or non-spectator peers are dropped
        /// with a log entry. If the host is still busy, the peer goes back at the tail and the loop
        /// stops, so a busy host does not cycle through the whole queue.
        /// </summary>
        private static bool TryStartNextQueuedTransfer(string source)
        {
            while (_joinQueue.Count > 0)
            {
                JoinQueueEntry entry = _joinQueue.Dequeue();
                int peerId = entry.GetPeerId();
                _queuedPeerIds.Remove(peerId);
                PeerSession peer = default;
                if (CoopSession.Server?.TryGetPeer(peerId, out peer) != true || !peer.GetAccepted())
                {
                    DiagnosticLog2.WriteLine("[BT JOIN QUEUE] Skipped queued peer peerId=" + peerId + " reason=peer-missing-or-unaccepted source=" + source);
                    PublishJoinQueueStatus("skip-" + source, "skipped-peer-" + peerId);
                    continue;
                }

                bool spectator = peer.IsSpectator();
                if (!spectator)
                {
                    DiagnosticLog2.WriteLine("[BT JOIN QUEUE] Skipped queued peer peerId=" + peerId + " reason=not-spectator source=" + source);
                    PublishJoinQueueStatus("skip-" + source, "skipped-peer-" + peerId);
                    continue;
                }

                if (TryStartTransferForPeer(peerId, spectator, "queued-" + source))
                {
                    DiagnosticLog2.WriteLine(
                        "[BT JOIN QUEUE] Started queued save transfer peerId=" + peerId + " " +
                        "spectator=" + spectator + " remaining=" + _joinQueue.Count + " source=" + source);
                    PublishJoinQueueStatus("start-" + source, "started-peer-" + peerId);
                    return true;
                }

                _joinQueue.Enqueue(new JoinQueueEntry(peerId, spectator));
                _queuedPeerIds.Add(peerId);
                DiagnosticLog2.WriteLine(
                    "[BT JOIN QUEUE] Could not start queued save transfer peerId=" + peerId + " " +
                    "source=" + source + "; host still busy");
                PublishJoinQueueStatus("busy-" + source, "waiting-peer-" + peerId);
                return false;
            }

            return false;
        }

        /// <summary>
        /// A gameplay client on an initial join must pick a character slot before capture; the
        /// roster goes out once and the flow then waits for the selection. Spectators, resyncs and
        /// joins with a chosen slot go straight to the transfer attempt.
        /// </summary>
        private static void BeginHostJoinFlow(string source)
        {
            if (!_hostSavePending)
            {
                return;
            }

            if (!_hostTargetIsSpectator && _hostTransferMode == SaveTransferMode.InitialJoin && string.IsNullOrWhiteSpace(_selectedSlotId))
            {
                if (!_hostWaitingCharacterSlot)
                {
                    SendCharacterRosterSummary(source);
                }
                return;
            }

            TryBeginInitialJoinTransfer(source);
        }

        /// <summary>
        /// Nothing happens while a slot choice is outstanding. When the host is not ready the state
        /// falls back to Hosting_SaveLoaded and the reason is logged, shown and broadcast at most
        /// every five seconds, while TickHostSend keeps retrying.
        /// </summary>
        private static void TryBeginInitialJoinTransfer(string source)
        {
            if (!_hostSavePending)
            {
                return;
            }

            if (_hostWaitingCharacterSlot)
            {
                return;
            }

            if (!CanStartHostTransfer(out string reason))
            {
                CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
                if (DateTime.UtcNow >= _hostNextJoinWaitLogUtc)
                {
                    _hostNextJoinWaitLogUtc = DateTime.UtcNow.AddSeconds(5.0);
                    DiagnosticLog2.WriteLine("[BT] Initial join waiting source=" + source + " reason=" + reason);
                    PublishHostFacingLog("[BT] Client is waiting to join: " + reason, Colors.Yellow);
                    BroadcastSessionStatus("Client waiting: " + reason);
                }
                return;
            }

            _hostNextJoinWaitLogUtc = DateTime.MinValue;
            PublishHostFacingLog("[BT] Client is joining. Pausing to transfer the host save...", Colors.Cyan);
            BeginHostCapture(SaveTransferMode.InitialJoin);
        }

        /// <summary>
        /// Sends the roster to the target and marks the host as waiting for a slot. Each send
        /// increments request id and epoch and recomputes the hash, so a selection made from an
        /// older summary is refused as stale.
        /// </summary>
        private static void SendCharacterRosterSummary(string source)
        {
            if (!CoopSession.IsHost || Campaign.Current == null || _hostTargetIsSpectator)
            {
                return;
            }

            CoopClientCharacterRosterBehavior roster = Campaign.Current.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            if (roster == null)
            {
                // Without the roster behavior no slot can be chosen, so the targets receive an
                // error packet and the host does not start waiting.
                SendTransferErrorToTargets("Host character roster is unavailable.");
                return;
            }

            _hostWaitingCharacterSlot = true;
            _rosterRequestId++;
            _rosterEpoch++;
            ClientCharacterRosterSlotSummaryPacket[] slots = roster.ListSummaries(_slotLocks)
                .Select(slot => CreateSlotSummaryPacket(slot))
                .ToArray();
            _rosterHash = ComputeRosterHash(slots);
            ClientCharacterRosterSummaryPacket summary = new ClientCharacterRosterSummaryPacket
            {
                ProtocolVersion = 1,
                RequestId = _rosterRequestId,
                RosterEpoch = _rosterEpoch,
                RosterHash = _rosterHash,
                Slots = slots
            };
            // The summary goes only to the single target peer.
            CoopSession.Server?.SendToPeerReliableOrdered(_hostTargetPeerId, PacketSerializer.SerializeClientCharacterRosterSummary(summary));
            CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
            PublishHostFacingLog("[BT] Client is choosing a character slot.", Colors.Cyan);
            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Sent roster summary peerId=" + _hostTargetPeerId + " " +
                "source=" + source + " requestId=" + summary.RequestId + " epoch=" + summary.RosterEpoch + " hash=" + summary.RosterHash);
        }

        /// <summary>
        /// IsUnsafe merges an unsafe player-state with a suppressed restore, so the client disables
        /// both kinds of slot; RestoreSuppressed is also sent on its own.
        /// </summary>
        private static ClientCharacterRosterSlotSummaryPacket CreateSlotSummaryPacket(SlotSummary slot)
        {
            return new ClientCharacterRosterSlotSummaryPacket
            {
                DisplayIndex = slot.Index(),
                SlotId = slot.SlotId(),
                IsPopulated = slot.IsOccupied(),
                IsUnsafe = slot.HasUnsafePlayerState() || slot.RestoreSuppressed(),
                RestoreSuppressed = slot.RestoreSuppressed(),
                IsLocked = slot.IsLocked(),
                LockedByPeerId = slot.LockedBy(),
                DisplayName = slot.DisplayName(),
                Gold = slot.Gold(),
                ClanTier = slot.ClanTier()
            };
        }

        /// <summary>
        /// Hashes the visible summary fields in display order, each slot as pipe-separated values
        /// ended by a semicolon, then SHA-256 as Base64. Example: a slot at index 0 with id a,
        /// unpopulated, safe, unlocked, lock owner 0, no name, 0 gold and tier 0 adds
        /// 0|a|0|0|0|0||0|0; to the hashed text.
        /// </summary>
        private static string ComputeRosterHash(ClientCharacterRosterSlotSummaryPacket[] slots)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ClientCharacterRosterSlotSummaryPacket slot in slots.OrderBy(slot => slot.DisplayIndex))
            {
                builder.Append(slot.DisplayIndex).Append('|')
                    .Append(slot.SlotId ?? "").Append('|')
                    .Append(slot.IsPopulated ? 1 : 0).Append('|')
                    .Append(slot.IsUnsafe ? 1 : 0).Append('|')
                    .Append(slot.IsLocked ? 1 : 0).Append('|')
                    .Append(slot.LockedByPeerId).Append('|')
                    .Append(slot.DisplayName ?? "").Append('|')
                    .Append(slot.Gold).Append('|')
                    .Append(slot.ClanTier).Append(';');
            }

            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())));
            }
        }

        /// <summary>
        /// Client stores the summary and either auto-selects in test mode or shows the slot picker;
        /// spectators ignore rosters entirely.
        /// </summary>
        private static void ProcessClientCharacterRosterSummary(ClientCharacterRosterSummaryPacket summary)
        {
            if (!CoopSession.IsClient || CoopSession.IsSpectator)
            {
                return;
            }

            _clientChoosingCharacter = true;
            _clientRosterSummary = summary;
            CoopSession.State = CoopSessionState.Client_WaitingSave;
            if (CoopSession.IsTestMode && TryAutoSelectTestSlot(summary))
            {
                return;
            }

            ShowCharacterSlotInquiry(summary);
            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Received roster summary requestId=" + summary.RequestId + " " +
                "epoch=" + summary.RosterEpoch + " hash=" + summary.RosterHash + " slots=" + (summary.Slots?.Length ?? 0));
        }

        /// <summary>
        /// Test mode takes the lowest display index among populated, unlocked, safe slots; a blank
        /// SlotId in the result means none qualified, and the picker is shown instead.
        /// </summary>
        private static bool TryAutoSelectTestSlot(ClientCharacterRosterSummaryPacket summary)
        {
            ClientCharacterRosterSlotSummaryPacket[] slots = summary.Slots ?? Array.Empty<ClientCharacterRosterSlotSummaryPacket>();
            ClientCharacterRosterSlotSummaryPacket slot = slots
                .Where(candidate => !candidate.IsLocked && !candidate.IsUnsafe && candidate.IsPopulated)
                .OrderBy(candidate => candidate.DisplayIndex)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(slot.SlotId))
            {
                DiagnosticLog2.WriteLine(
                    "[BT CHARACTER] Test auto-select skipped requestId=" + summary.RequestId + " " +
                    "epoch=" + summary.RosterEpoch + " reason=no-safe-populated-slot slots=" + slots.Length);
                return false;
            }

            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Test auto-select slot=" + slot.SlotId + " displayIndex=" + slot.DisplayIndex + " " +
                "requestId=" + summary.RequestId + " epoch=" + summary.RosterEpoch);
            SendCharacterSlotSelection(summary, slot, false);
            return true;
        }

        /// <summary>
        /// Locked and unsafe slots are listed but disabled. The picker asks for exactly one choice;
        /// Cancel sends the first slot as a cancel, which the host treats as abandoning the join.
        /// </summary>
        private static void ShowCharacterSlotInquiry(ClientCharacterRosterSummaryPacket summary)
        {
            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (ClientCharacterRosterSlotSummaryPacket slot in (summary.Slots ?? Array.Empty<ClientCharacterRosterSlotSummaryPacket>()).OrderBy(slot => slot.DisplayIndex))
            {
                string label = FormatSlotLabel(slot);
                bool enabled = !slot.IsLocked && !slot.IsUnsafe;
                elements.Add(new InquiryElement(slot.SlotId ?? "", label, (ImageIdentifier)null, enabled, (string)null));
            }

            // With no slots there is nothing to pick and no selection is sent, so the host stays
            // waiting for one.
            if (elements.Count == 0)
            {
                PublishHostFacingLog("[BT] Host sent no character slots.", Colors.Red);
                return;
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "Select Character",
                    "Choose a co-op character slot.",
                    elements,
                    true,
                    1,
                    1,
                    "Join",
                    "Cancel",
                    selected =>
                    {
                        if (selected == null || selected.Count == 0)
                        {
                            return;
                        }

                        // The identifier is the slot id string set when the elements were built,
                        // used to find the full summary again.
                        string slotId = selected[0].Identifier as string ?? "";
                        ClientCharacterRosterSlotSummaryPacket chosen = (summary.Slots ?? Array.Empty<ClientCharacterRosterSlotSummaryPacket>())
                            .FirstOrDefault(slot => string.Equals(slot.SlotId, slotId, StringComparison.Ordinal));
                        SendCharacterSlotSelection(summary, chosen, false);
                    },
                    cancelled =>
                    {
                        ClientCharacterRosterSlotSummaryPacket first = (summary.Slots ?? Array.Empty<ClientCharacterRosterSlotSummaryPacket>()).FirstOrDefault();
                        SendCharacterSlotSelection(summary, first, true);
                    },
                    "",
                    false),
                false,
                false);
        }

        /// <summary>
        /// Unnamed slots read as "Create new character"; lock and unsafe notes take priority over
        /// the gold and clan tier line.
        /// </summary>
        private static string FormatSlotLabel(ClientCharacterRosterSlotSummaryPacket slot)
        {
            string name = string.IsNullOrWhiteSpace(slot.DisplayName) ? "Create new character" : slot.DisplayName;
            if (slot.IsLocked)
            {
                return name + "\nLocked by connected player";
            }

            if (slot.IsUnsafe)
            {
                return name + "\nUnavailable: unsafe state";
            }

            if (!slot.IsPopulated)
            {
                return name + "\nEmpty slot";
            }

            return string.Format("{0}\nGold {1} | Clan Tier {2}", name, slot.Gold, slot.ClanTier);
        }

        /// <summary>
        /// Echoes request id, epoch and hash so the host can detect a stale choice. The kind is
        /// Cancel, Select for a populated slot, or CreateNew for an empty one.
        /// </summary>
        private static void SendCharacterSlotSelection(ClientCharacterRosterSummaryPacket summary, ClientCharacterRosterSlotSummaryPacket slot, bool cancel)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null)
            {
                return;
            }

            ClientCharacterSlotSelectionPacket selection = new ClientCharacterSlotSelectionPacket
            {
                RequestId = summary.RequestId,
                RosterEpoch = summary.RosterEpoch,
                RosterHash = summary.RosterHash ?? "",
                DisplayIndex = slot.DisplayIndex,
                SlotId = slot.SlotId ?? "",
                Kind = cancel
                    ? ClientCharacterSlotSelectionKind.Cancel
                    : slot.IsPopulated ? ClientCharacterSlotSelectionKind.Select : ClientCharacterSlotSelectionKind.CreateNew
            };
            CoopSession.Client.SendRaw(PacketSerializer.SerializeClientCharacterSlotSelection(selection));
            _clientChoosingCharacter = !cancel;
            PublishHostFacingLog(
                cancel ? "[BT] Character selection cancelled." : "[BT] Character selected. Waiting for host save...",
                cancel ? Colors.Yellow : Colors.Cyan);
            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Sent slot selection requestId=" + selection.RequestId + " " +
                "slot=" + selection.SlotId + " kind=" + selection.Kind);
        }

        /// <summary>
        /// Validates the client's pick in order: sender is the target, target is not a spectator,
        /// pick is not a cancel, host is waiting, roster unchanged, roster available, slot exists,
        /// not locked by another peer, safe, and accepted by the roster behavior. Every refusal
        /// sends a result, and where the list may have moved on, a fresh summary. On success the
        /// slot is locked to the peer and capture is attempted.
        /// </summary>
        private static void ProcessClientCharacterSlotSelection(ClientCharacterSlotSelectionPacket selection, int peerId)
        {
            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                return;
            }

            if (!IsFromTransferTarget(peerId, "character-slot-selection"))
            {
                return;
            }

            if (_hostTargetIsSpectator)
            {
                return;
            }

            // A cancel ends the join attempt and releases this peer's slot locks through
            // CancelHostCapture.
            if (selection.Kind == ClientCharacterSlotSelectionKind.Cancel)
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Cancelled, false, "Character selection cancelled.");
                CancelHostCapture("client-character-selection-cancelled", "Client cancelled character selection.", false);
                return;
            }

            if (!_hostWaitingCharacterSlot)
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Busy, false, "Host is not waiting for character selection.");
                return;
            }

            // Example: a pick carrying request 3 after the host has sent request 4 is refused as
            // stale, and a new summary with request 5 goes out.
            if (selection.RequestId != _rosterRequestId ||
                selection.RosterEpoch != _rosterEpoch ||
                !string.Equals(selection.RosterHash ?? "", _rosterHash ?? "", StringComparison.Ordinal))
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.StaleRoster, false, "Character list changed; choose again.");
                SendCharacterRosterSummary("stale-selection");
                return;
            }

            CoopClientCharacterRosterBehavior roster = Campaign.Current.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            if (roster == null)
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Rejected, false, "Host roster is unavailable.");
                return;
            }

            SlotSummary slot = roster.ListSummaries(_slotLocks)
                .FirstOrDefault(summary => string.Equals(summary.SlotId(), selection.SlotId ?? "", StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(slot.SlotId()))
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Rejected, false, "Selected slot no longer exists.");
                SendCharacterRosterSummary("missing-selection");
                return;
            }

            // A slot already locked by this same peer is allowed, so a repeated pick does not lock
            // the peer out of its own slot.
            if (slot.IsLocked() && slot.LockedBy() != peerId)
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Busy, false, "Selected character is already taken.");
                SendCharacterRosterSummary("locked-selection");
                return;
            }

            if (slot.HasUnsafePlayerState() || slot.RestoreSuppressed())
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.UnsafeSlot, false, "Selected character is in an unsafe state.");
                SendCharacterRosterSummary("unsafe-selection");
                return;
            }

            if (!roster.TrySelectActiveSlot(selection.SlotId ?? "", _slotLocks, peerId, out string rejectReason))
            {
                SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Rejected, false, "Selected character was rejected: " + rejectReason);
                SendCharacterRosterSummary("rejected-selection");
                return;
            }

            // An unoccupied slot means the client must create a hero, and the roster marks the
            // slot as pending creation.
            bool requiresHeroCreation = !slot.IsOccupied();
            if (requiresHeroCreation)
            {
                roster.TryMarkPendingCreation(selection.SlotId ?? "");
            }

            _selectedSlotId = selection.SlotId ?? "";
            _selectedSlotIsEmpty = requiresHeroCreation;
            // The lock is recorded before capture so roster summaries sent to other peers show the
            // slot as taken.
            _slotLocks[_selectedSlotId] = peerId;
            _hostWaitingCharacterSlot = false;
            SendSlotSelectionResult(peerId, selection, ClientCharacterSlotSelectionStatus.Accepted, requiresHeroCreation, "Character selected.");
            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Accepted slot selection peerId=" + peerId + " " +
                "slot=" + _selectedSlotId + " requiresHeroCreation=" + requiresHeroCreation);
            TryBeginInitialJoinTransfer("character-slot-selected");
        }

        /// <summary>
        /// The result echoes the request and carries the host's current roster epoch and hash.
        /// </summary>
        private static void SendSlotSelectionResult(int peerId, ClientCharacterSlotSelectionPacket selection, ClientCharacterSlotSelectionStatus status, bool requiresHeroCreation, string message)
        {
            ClientCharacterSlotSelectionResultPacket result = new ClientCharacterSlotSelectionResultPacket
            {
                RequestId = selection.RequestId,
                Status = status,
                DisplayIndex = selection.DisplayIndex,
                SlotId = selection.SlotId ?? "",
                RequiresClientHeroCreation = requiresHeroCreation,
                RosterEpoch = _rosterEpoch,
                RosterHash = _rosterHash ?? "",
                Message = message ?? ""
            };
            CoopSession.Server?.SendToPeerReliableOrdered(peerId, PacketSerializer.SerializeClientCharacterSlotSelectionResult(result));
        }

        /// <summary>
        /// Accepted or not, the client stops choosing; on refusal the host has already sent a fresh
        /// summary where one applies, which reopens the picker.
        /// </summary>
        private static void ProcessClientCharacterSlotSelectionResult(ClientCharacterSlotSelectionResultPacket result)
        {
            if (!CoopSession.IsClient || CoopSession.IsSpectator)
            {
                return;
            }

            if (result.Status == ClientCharacterSlotSelectionStatus.Accepted)
            {
                _clientChoosingCharacter = false;
                PublishHostFacingLog(
                    result.RequiresClientHeroCreation
                        ? "[BT] Empty character slot selected. Save transfer starting..."
                        : "[BT] Character slot selected. Save transfer starting...",
                    Colors.Cyan);
                return;
            }

            _clientChoosingCharacter = false;
            string message = string.IsNullOrWhiteSpace(result.Message) ? "Character selection rejected." : result.Message;
            PublishHostFacingLog("[BT] " + message, Colors.Yellow);
            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Slot selection result status=" + result.Status + " " +
                "slot=" + result.SlotId + " message=" + message);
        }

        /// <summary>
        /// Same gates as a resync plus a check that the campaign is not already saving; a local
        /// blocker's message is reworded to talk about the save transfer.
        /// </summary>
        internal static bool CanStartHostTransfer(out string message)
        {
            message = "";
            if (!CoopSession.IsHost)
            {
                message = "Only the host can transfer the save.";
                return false;
            }

            if (IsTransferActive())
            {
                message = "A save transfer is already running.";
                return false;
            }

            if (_clientHeroCreationActive || _clientHeroCreationRequestPending || _clientHeroCreationScheduled)
            {
                message = "Client hero creation is still active.";
                return false;
            }

            if (CoopSession.BattleLinkPending || CoopSession.InSpNativeBattle)
            {
                message = "Cannot transfer the save during a co-op battle.";
                return false;
            }

            if (Campaign.Current == null || Hero.MainHero == null || MobileParty.MainParty == null)
            {
                message = "Campaign is not ready.";
                return false;
            }

            if (Campaign.Current.SaveHandler?.IsSaving ?? false)
            {
                message = "The campaign is already saving.";
                return false;
            }

            if (!(GameStateManager.Current?.ActiveState is MapState))
            {
                message = "Finish the current menu or loading screen before save transfer.";
                return false;
            }

            if (MapScreen.Instance?.IsReady != true)
            {
                message = "The campaign map is still loading.";
                return false;
            }

            if (TryGetLocalResyncBlocker(out message))
            {
                message = message.Replace("Cannot resync", "Cannot transfer the save");
                return false;
            }

            SaveHealthScanner.Scan("host-initial-transfer-preflight", true);
            return true;
        }

        /// <summary>
        /// Starts one capture cycle: increments the epoch, pauses, and enters Transferring. When a
        /// gameplay client was in a ready session, the host first asks it for a fresh player-state
        /// with a two-second deadline; otherwise it saves immediately. Calls made during a capture
        /// or player-state wait do nothing.
        /// </summary>
        private static void BeginHostCapture(SaveTransferMode mode = SaveTransferMode.InitialJoin)
        {
            if (Campaign.Current == null)
            {
                return;
            }

            if (_hostCaptureInProgress || _hostWaitingClientPlayerState)
            {
                return;
            }

            // The previous state is read before Transferring is set, so the readiness test below
            // reflects the session as it was when the capture began.
            CoopSessionState previousState = CoopSession.State;
            _hostTransferMode = mode;
            _hostTransferEpoch++;
            CoopSession.State = CoopSessionState.Transferring;
            CoopSession.SharedSaveMode = true;
            CoopSubModule.SetPaused(true, "SaveSync", true);
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] CaptureStarted epoch=" + _hostTransferEpoch);
                // Packets queued before a resync capture are dropped so they are not applied while
                // the save is being taken.
                DropQueuedHostPackets("capture-start");
            }

            if (!_hostTargetIsSpectator && SessionGate.IsSessionReady(previousState) && RequestClientPlayerState())
            {
                _hostWaitingClientPlayerState = true;
                _hostPlayerStateDeadlineUtc = DateTime.UtcNow.AddSeconds(2.0);
                return;
            }

            CaptureHostSave();
        }

        /// <summary>
        /// Requests a forced fresh player-state from the target, or from every peer when no target
        /// is set. It returns true whenever the host server exists, so callers then always start
        /// waiting.
        /// </summary>
        private static bool RequestClientPlayerState()
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return false;
            }

            byte[] data = PacketSerializer.SerializeClientPlayerStateRequest(new ClientPlayerStateRequestPacket { ForceFresh = true });
            if (_hostTargetPeerId >= 0)
            {
                CoopSession.Server.SendToPeerReliableOrdered(_hostTargetPeerId, data);
            }
            else
            {
                CoopSession.Server.BroadcastRawReliableOrdered(data);
            }
            return true;
        }

        /// <summary>
        /// Issues the save. SaveAs only starts it; TickHostSend picks up the finished file on a
        /// later tick. A resync drops queued packets first, and gameplay captures strip ghost
        /// parties before saving.
        /// </summary>
        private static void CaptureHostSave()
        {
            if (Campaign.Current == null)
            {
                return;
            }

            CoopSession.State = CoopSessionState.Transferring;
            CoopSession.SharedSaveMode = true;
            CoopSubModule.SetPaused(true, "SaveSync", true);
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                DropQueuedHostPackets("before-save");
            }

            SaveHealthScanner.Scan(
                _hostTransferMode == SaveTransferMode.InSessionResync ? "host-resync-capture-before-save" : "host-transfer-capture-before-save",
                true);
            if (!_hostTargetIsSpectator)
            {
                CleanupGhostPartiesBeforeSave();
            }
            else
            {
                DiagnosticLog2.WriteLine("[BT SPECTATOR] Skipped ghost-party save cleanup for spectator shell capture");
            }

            PublishHostFacingLog(
                _hostTransferMode == SaveTransferMode.InSessionResync ? "[BT] Resync saving current campaign..." : "[BT] Capturing save for transfer...",
                Colors.Yellow);
            Campaign.Current.SaveHandler?.SaveAs(HostTransferSaveName);
            // The flag is set after the save call so TickHostSend begins polling for the file from
            // the next tick.
            _hostCaptureInProgress = true;
        }

        /// <summary>
        /// Builds the start metadata, computes the chunk count and resets per-peer tracking, then
        /// sends the start packet; chunks follow on later ticks through SendHostSaveChunks.
        /// </summary>
        private static void StartHostSaveTransfer(byte[] saveData)
        {
            _hostSaveData = saveData;
            string sha = ComputeSha256(saveData);
            string uniqueGameId = ReadUniqueGameId(saveData);
            // Evaluated on the host, so only stored hero data and player-state decide; the
            // client-side flag counts only when running as a client.
            bool requiresHeroCreation = RequiresClientHeroCreation(out string reason);
            _hostTransferStart = new SaveTransferStartPacket
            {
                SaveName = HostTransferSaveName,
                TotalBytes = saveData.Length,
                ChunkSize = ChunkSize,
                Sha256 = sha,
                UniqueGameId = uniqueGameId,
                RequiresClientHeroCreation = requiresHeroCreation,
                TransferMode = _hostTransferMode,
                TransferEpoch = _hostTransferEpoch,
                SelectedCharacterSlotId = _selectedSlotId ?? "",
                SelectedCharacterSlotIsEmpty = _selectedSlotIsEmpty
            };
            DiagnosticLog2.WriteLine(
                $"[BT] Save transfer metadata requiresClientHeroCreation={requiresHeroCreation} " +
                $"reason={reason} mode={_hostTransferMode} epoch={_hostTransferEpoch} " +
                $"slot={_hostTransferStart.SelectedCharacterSlotId} slotEmpty={_hostTransferStart.SelectedCharacterSlotIsEmpty}");
            // Ceiling division: a save of exactly 8192 bytes is one chunk, while 8193 bytes makes
            // two.
            _hostTotalChunks = (saveData.Length + ChunkSize - 1) / ChunkSize;
            _hostNextChunkIndex = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.UtcNow;
            _hostNextProgressLogUtc = DateTime.UtcNow.AddSeconds(1.0);
            _hostNextPacingLogUtc = DateTime.MinValue;
            _hostSendingSave = true;
            // Run after the target and mode are fixed, because GetTransferTargetPeerIds decides
            // which peers start pending.
            ResetFanoutAckTracking();
            LogSaveTransfer(
                "started",
                "host",
                GetHostTargetRole(),
                "sending",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                requiresHeroCreation,
                _hostTotalChunks,
                saveData.Length,
                reason);
            SendToTransferTargets(PacketSerializer.SerializeSaveTransferStart(_hostTransferStart));
            BroadcastSessionStatus(_hostTransferMode == SaveTransferMode.InSessionResync ? "Host resync sending save..." : "Host sending save...");
            PublishHostFacingLog(
                _hostTransferMode == SaveTransferMode.InSessionResync
                    ? $"[BT] Resync sending save ({saveData.Length / 1024f / 1024f:F1} MB)..."
                    : $"[BT] Sending save ({saveData.Length / 1024f / 1024f:F1} MB)...",
                Colors.Cyan);
        }

        /// <summary>
        /// Fanout sends to each target and returns true only if every send succeeded; with no
        /// target the data is broadcast and counted as sent.
        /// </summary>
        private static bool SendToTransferTargets(byte[] data)
        {
            CoopServer server = CoopSession.Server;
            if (server == null)
            {
                return false;
            }

            if (IsSpectatorFanout())
            {
                bool all = true;
                foreach (int peerId in GetTransferTargetPeerIds())
                {
                    // &= keeps sending to the remaining peers after one send fails.
                    all &= server.SendToPeerReliableOrdered(peerId, data);
                }
                return all;
            }

            if (_hostTargetPeerId < 0)
            {
                server.BroadcastRawReliableOrdered(data);
                return true;
            }

            return server.SendToPeerReliableOrdered(_hostTargetPeerId, data);
        }

        /// <summary>
        /// Bulk variant used for chunks on Steam relay or in fanout; the server may refuse and give
        /// a reason, which SendHostSaveChunks uses to pace, skip a spectator or fail.
        /// </summary>
        private static bool TrySendToTransferTargetsForBulk(byte[] data, out string reason)
        {
            reason = "";
            CoopServer server = CoopSession.Server;
            if (server == null)
            {
                reason = "server-null";
                return false;
            }

            if (IsSpectatorFanout())
            {
                return server.TrySendToPeersReliableOrderedForBulk(GetTransferTargetPeerIds(), data, out reason);
            }

            return _hostTargetPeerId < 0
                ? server.TryBroadcastRawReliableOrderedForBulk(data, out reason)
                : server.TrySendToPeerReliableOrderedForBulk(_hostTargetPeerId, data, out reason);
        }

        private static bool IsSpectatorFanout() => _hostTransferMode == SaveTransferMode.InSessionResync && _hostResyncIncludesSpectators;

        /// <summary>
        /// Target ids in ascending order without duplicates or negatives. Example: target 3 with
        /// spectators 5, 3 and -1 gives 3, 5.
        /// </summary>
        private static int[] GetTransferTargetPeerIds()
        {
            if (!IsSpectatorFanout())
            {
                return _hostTargetPeerId < 0 ? Array.Empty<int>() : new[] { _hostTargetPeerId };
            }

            return new[] { _hostTargetPeerId }
                .Concat(_hostSpectatorTargets)
                .Where(peerId => peerId != -1 && peerId >= 0)
                .Distinct()
                .OrderBy(peerId => peerId)
                .ToArray();
        }

        /// <summary>
        /// Every target starts out pending a load ACK; per-peer chunk counters start at zero only
        /// on Steam relay, since only that path updates them.
        /// </summary>
        private static void ResetFanoutAckTracking()
        {
            _pendingLoadAckPeers.Clear();
            _completedLoadAckPeers.Clear();
            _peerChunkAcks.Clear();
            _hostResyncGameplayClientLoaded = false;
            foreach (int peerId in GetTransferTargetPeerIds())
            {
                _pendingLoadAckPeers.Add(peerId);
                if (CoopSession.ActiveTransport == CoopTransportKind.SteamRelay)
                {
                    _peerChunkAcks[peerId] = 0;
                }
            }

            _hostAckedChunks = 0;
        }

        private static void SendTransferErrorToPeer(int peerId, string returnReason)
        {
            SendTransferErrorToPeer(peerId, new SaveTransferErrorPacket
            {
                Error = returnReason ?? "",
                TransferEpoch = _hostTransferEpoch
            });
        }

        /// <summary>
        /// Spectator errors bypass the battle gate so a spectator inside a battle still learns that
        /// its transfer failed.
        /// </summary>
        private static void SendTransferErrorToPeer(int peerId, SaveTransferErrorPacket error)
        {
            CoopServer server = CoopSession.Server;
            if (server == null || peerId < 0)
            {
                return;
            }

            if (CoopSession.Server?.IsSpectatorPeer(peerId) ?? false)
            {
                server.SendToPeerReliableOrderedBypassBattleGate(
                    peerId,
                    PacketSerializer.SerializeSaveTransferError(error));
                return;
            }

            server.SendToPeerReliableOrdered(peerId, PacketSerializer.SerializeSaveTransferError(error));
        }

        /// <summary>
        /// Sends the error to each fanout target, to the single target, or broadcasts it when there
        /// is no target.
        /// </summary>
        private static void SendTransferErrorToTargets(string returnReason)
        {
            CoopServer server = CoopSession.Server;
            if (server == null)
            {
                return;
            }

            SaveTransferErrorPacket error = new SaveTransferErrorPacket
            {
                Error = returnReason ?? "",
                TransferEpoch = _hostTransferEpoch
            };
            byte[] data = PacketSerializer.SerializeSaveTransferError(error);

            if (IsSpectatorFanout())
            {
                foreach (int peerId in GetTransferTargetPeerIds())
                {
                    SendTransferErrorToPeer(peerId, error);
                }
                return;
            }

            if (_hostTargetPeerId >= 0)
            {
                SendTransferErrorToPeer(_hostTargetPeerId, error);
                return;
            }

            server.BroadcastRawReliableOrdered(data);
        }

        /// <summary>
        /// Forgets the target, spectator list, fanout tracking and slot selection state; slot locks
        /// are kept and must be released separately.
        /// </summary>
        private static void ClearTransferTarget()
        {
            _hostTargetPeerId = -1;
            _hostTargetIsSpectator = false;
            _hostResyncIncludesSpectators = false;
            _hostSpectatorTargets = Array.Empty<int>();
            _hostResyncGameplayClientLoaded = false;
            _pendingLoadAckPeers.Clear();
            _completedLoadAckPeers.Clear();
            _peerChunkAcks.Clear();
            ClearCharacterSelectionState();
        }

        /// <summary>
        /// Releases every slot this peer holds and clears any pending creation mark on it. The keys
        /// are collected into an array first because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        internal static void ReleaseCharacterSlotLocks(int peerId, string reason)
        {
            string[] releasedSlotIds = _slotLocks
                .Where(pair => pair.Value == peerId)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (string slotId in releasedSlotIds)
            {
                _slotLocks.Remove(slotId);
                ClearPendingCharacterCreation(slotId, reason);
            }

            if (releasedSlotIds.Length != 0)
            {
                DiagnosticLog2.WriteLine("[BT CHARACTER] Released slot locks peerId=" + peerId +
                    " reason=" + (reason ?? "") +
                    " slots=" + string.Join(",", releasedSlotIds));
            }
        }

        /// <summary>
        /// Clears a slot's pending creation mark and logs only when the roster actually had one.
        /// </summary>
        private static void ClearPendingCharacterCreation(string slotId, string reason)
        {
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return;
            }

            CoopClientCharacterRosterBehavior roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            if (roster == null || !roster.TryClearPendingCreation(slotId))
            {
                return;
            }

            DiagnosticLog2.WriteLine(
                "[BT CHARACTER] Cleared pending character creation slot=" + slotId +
                " reason=" + reason);
        }

        private static void ReleaseTargetSlotLocks(string reason)
        {
            if (_hostTargetPeerId >= 0)
            {
                ReleaseCharacterSlotLocks(_hostTargetPeerId, reason);
            }
        }

        private static void ClearCharacterSelectionState()
        {
            _hostWaitingCharacterSlot = false;
            _rosterRequestId = 0;
            _rosterEpoch = 0;
            _rosterHash = "";
            _selectedSlotId = "";
            _selectedSlotIsEmpty = false;
        }

        /// <summary>
        /// Snapshot of host flags and target handed to SaveTransferGuard, which decides admission
        /// and returns the next state.
        /// </summary>
        private static SaveTransferState CaptureTransferState()
        {
            return new SaveTransferState(
                _hostSavePending,
                _hostCaptureInProgress,
                _hostSendingSave,
                _hostWaitingLoadAck,
                _hostWaitingCharacterSlot,
                _hostWaitingClientPlayerState,
                _hostHardResyncLoading,
                _hostHardResyncTransferAfterLoad,
                _hostTransferMode,
                _hostTargetPeerId,
                _hostTargetIsSpectator);
        }

        /// <summary>
        /// Copies the guard's resulting state back into the host fields.
        /// </summary>
        private static void ApplyTransferState(SaveTransferState state)
        {
            _hostSavePending = state.IsPendingRequest();
            _hostCaptureInProgress = state.IsCaptureInProgress();
            _hostSendingSave = state.IsTransferActive();
            _hostWaitingLoadAck = state.IsWaitingLoadAck();
            _hostWaitingCharacterSlot = state.IsWaitingCharacterSlot();
            _hostWaitingClientPlayerState = state.IsWaitingClientPlayerState();
            _hostHardResyncLoading = state.IsHostHardResyncLoad();
            _hostHardResyncTransferAfterLoad = state.IsHostHardResyncTransferAfterLoad();
            _hostTransferMode = state.GetTransferMode();
            _hostTargetPeerId = state.GetTransferEpoch();
            _hostTargetIsSpectator = state.IncludesHero();
        }

        /// <summary>
        /// Hard resync: the host loads the save it just captured so it continues from the same
        /// bytes it sends. Flags are set before loading so OnCampaignLoaded streams _hostSaveData
        /// afterwards; queued packets and volatile runtime state are cleared before the load.
        /// </summary>
        private static void ReloadHostForResync(byte[] saveData)
        {
            _hostSaveData = saveData;
            _hostHardResyncLoading = true;
            _hostHardResyncTransferAfterLoad = true;
            _hostSendingSave = false;
            _hostWaitingLoadAck = false;
            CoopSession.State = CoopSessionState.Transferring;
            CoopSession.SharedSaveMode = true;
            CoopSubModule.SetPaused(true, "SaveSync", true);
            DropQueuedHostPackets("host-before-hard-load");
            CoopSession.ClearVolatileRuntimeStateForResyncLoad("host-hard-resync-before-load");
            PublishHostFacingLog("[BT] Resync reloading host campaign...", Colors.Cyan);
            DiagnosticLog2.WriteLine("[BT RESYNC] HostReloadStarted epoch=" + _hostTransferEpoch);
            try
            {
                LoadResult result = MBSaveLoad.LoadSaveGameData(HostTransferSaveName);
                if (result == null)
                {
                    FailHostResyncReload(
                        "host-load-result-null",
                        "Host could not reload the resync save.");
                    return;
                }

                // The bytes live on in _hostSaveData, so the file is removed once the load data
                // has been read.
                FileHelper.DeleteFile(FileDriver.GetSaveFilePath("bt_host_transfer.sav"));
                StartLoadedGame(result);
            }
            catch (Exception ex)
            {
                FailHostResyncReload(
                    "host-load-exception",
                    "Host resync reload failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Aborts a resync reload: clears capture and send state and the captured bytes, returns to
        /// Ready (Hosting_NoSave without a campaign), unpauses and clears the target. Clients learn
        /// of it only through the session status broadcast.
        /// </summary>
        private static void FailHostResyncReload(string reason, string returnReason)
        {
            _hostHardResyncLoading = false;
            _hostHardResyncTransferAfterLoad = false;
            _hostCaptureInProgress = false;
            _hostSendingSave = false;
            _hostWaitingLoadAck = false;
            _hostWaitingClientPlayerState = false;
            _hostPlayerStateDeadlineUtc = DateTime.MinValue;
            _hostSaveData = null;
            _hostNextChunkIndex = 0;
            _hostTotalChunks = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.MinValue;
            _hostNextProgressLogUtc = DateTime.MinValue;
            _hostNextPacingLogUtc = DateTime.MinValue;
            CoopSession.State = Campaign.Current == null
                ? CoopSessionState.Hosting_NoSave
                : CoopSessionState.Ready;
            CoopSubModule.SetPaused(false, "SaveSync", true);
            string message = returnReason ?? "Host resync reload failed.";
            DiagnosticLog2.WriteLine("[BT RESYNC] Failed epoch=" + _hostTransferEpoch + " reason=" + reason + " message=" + message);
            PublishHostFacingLog("[BT] Resync cancelled: " + message, Colors.Red);
            BroadcastSessionStatus("Resync cancelled. Session ready");
            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
        }

        /// <summary>
        /// Sends up to the transport's per-tick burst of chunks. On Steam relay each chunk must
        /// also pass CoopTransportRules' window check against the acknowledged count, and
        /// completion waits until every chunk is acknowledged; other transports complete right
        /// after the last chunk. Steam stalls are checked against a 180-second no-progress limit.
        /// </summary>
        private static void SendHostSaveChunks()
        {
            if (_hostSaveData == null || !_hostSendingSave)
            {
                return;
            }

            bool steamRelay = CoopSession.ActiveTransport == CoopTransportKind.SteamRelay;
            // A lost Steam relay connection fails the transfer before any chunk is attempted this
            // tick.
            if (steamRelay && CoopSession.Server?.IsSteamRelayConnected != true)
            {
                FailHostTransfer("steam-disconnected", "Steam relay disconnected during save transfer.", false);
                return;
            }

            // Example: with a burst of 4 and 10 chunks and no acknowledgement gate, ticks send
            // chunks 0-3, 4-7 and 8-9, and the third tick also completes the send.
            int chunkBurst = CoopTransportRules.GetPeerLimit(CoopSession.ActiveTransport);
            int chunksSentThisTick = 0;
            while (_hostNextChunkIndex < _hostTotalChunks && chunksSentThisTick < chunkBurst)
            {
                int ackedChunks = GetAckedChunkCount();
                if (steamRelay && !CoopTransportRules.IsWithinSyncWindow(_hostNextChunkIndex, ackedChunks))
                {
                    LogSendPacing("receiver-window");
                    LogHostSendProgress();
                    CheckSteamTransferTimeout();
                    return;
                }

                int offset = _hostNextChunkIndex * ChunkSize;
                // The last chunk is shorter: for a 20,000-byte save, chunk 2 starts at offset
                // 16,384 and holds 3,616 bytes.
                int chunkLen = Math.Min(ChunkSize, _hostSaveData.Length - offset);
                byte[] chunk = new byte[chunkLen];
                Buffer.BlockCopy(_hostSaveData, offset, chunk, 0, chunkLen);

                byte[] chunkPacket = PacketSerializer.SerializeSaveTransferChunk(new SaveTransferChunkPacket
                {
                    Index = _hostNextChunkIndex,
                    Data = chunk,
                    TransferEpoch = _hostTransferEpoch
                });
                if (steamRelay || IsSpectatorFanout())
                {
                    // A refusal is handled in order: a disconnected fanout spectator is skipped, a
                    // Steam disconnect fails the transfer, any other refusal off Steam relay fails
                    // it with a notification, and remaining Steam refusals count as backpressure
                    // and retry the same index next tick.
                    if (!TrySendToTransferTargetsForBulk(chunkPacket, out string transportReason))
                    {
                        if (TrySkipDisconnectedSpectator(transportReason))
                        {
                            return;
                        }

                        if ((transportReason ?? "").IndexOf("steam-disconnected", StringComparison.Ordinal) >= 0)
                        {
                            FailHostTransfer("steam-disconnected", "Steam relay disconnected during save transfer.", false);
                            return;
                        }

                        if (!steamRelay)
                        {
                            FailHostTransfer("send-blocked", "Could not send save transfer data: " + transportReason, true);
                            return;
                        }

                        LogSendPacing(string.IsNullOrEmpty(transportReason) ? "steam-backpressure" : transportReason);
                        LogHostSendProgress();
                        CheckSteamTransferTimeout();
                        return;
                    }
                }
                else
                {
                    // Plain sends on other transports ignore the send result and always advance.
                    SendToTransferTargets(chunkPacket);
                }

                // The cursor moves only after a send was accepted, so a refused chunk is retried.
                _hostNextChunkIndex++;
                chunksSentThisTick++;
                // Sending a chunk counts as progress for the Steam timeout, as do new ACKs.
                _hostLastProgressUtc = DateTime.UtcNow;
            }

            LogHostSendProgress();
            if (_hostNextChunkIndex >= _hostTotalChunks)
            {
                // On Steam relay the complete packet waits until the acknowledged count reaches
                // the total.
                if (steamRelay && GetAckedChunkCount() < _hostTotalChunks)
                {
                    LogSendPacing("waiting-client-chunk-ack");
                    CheckSteamTransferTimeout();
                    return;
                }

                CompleteHostSaveSend();
            }
        }

        /// <summary>
        /// Reads the peer id that follows steam-disconnected-peer- or peer-missing- in the
        /// transport reason. Example: a reason containing peer-missing-12 skips spectator 12 if it
        /// is a fanout target. Anything else, including the gameplay client, returns false.
        /// </summary>
        private static bool TrySkipDisconnectedSpectator(string returnReason)
        {
            if (!IsSpectatorFanout() ||
                string.IsNullOrWhiteSpace(returnReason))
            {
                return false;
            }

            string prefix = "steam-disconnected-peer-";
            int start = returnReason.IndexOf(prefix, StringComparison.Ordinal);
            if (start < 0)
            {
                prefix = "peer-missing-";
                start = returnReason.IndexOf(prefix, StringComparison.Ordinal);
            }

            if (start < 0)
            {
                return false;
            }

            start += prefix.Length;
            int end = start;
            while (end < returnReason.Length && char.IsDigit(returnReason[end]))
            {
                end++;
            }

            if (end == start ||
                !int.TryParse(returnReason.Substring(start, end - start), out int peerId) ||
                !_hostSpectatorTargets.Contains(peerId))
            {
                return false;
            }

            SkipSpectatorTarget(peerId, returnReason, "Spectator disconnected during resync.");
            CompleteSpectatorResyncWaitIfReady();
            return true;
        }

        /// <summary>
        /// In fanout the slowest peer's acknowledged count paces sending; with no tracked peers the
        /// result is 0.
        /// </summary>
        private static int GetAckedChunkCount()
        {
            if (!IsSpectatorFanout())
            {
                return _hostAckedChunks;
            }

            if (_peerChunkAcks.Count == 0)
            {
                return 0;
            }

            return _peerChunkAcks.Values.Min();
        }

        /// <summary>
        /// All chunks are out: the bytes are released, the host waits for load ACKs, and the
        /// complete packet carries the chunk count and hash for the client's final check.
        /// </summary>
        private static void CompleteHostSaveSend()
        {
            _hostSendingSave = false;
            _hostWaitingLoadAck = true;
            _hostSaveData = null;
            _hostNextProgressLogUtc = DateTime.MinValue;
            SendToTransferTargets(PacketSerializer.SerializeSaveTransferComplete(new SaveTransferCompletePacket
            {
                TotalChunks = _hostTotalChunks,
                Sha256 = _hostTransferStart.Sha256,
                TransferEpoch = _hostTransferEpoch
            }));
            CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
            BroadcastSessionStatus(_hostTransferMode == SaveTransferMode.InSessionResync ? "Host resync waiting for client to load" : "Host waiting for client to load");
            PublishHostFacingLog(
                _hostTransferMode == SaveTransferMode.InSessionResync
                    ? "[BT] Resync save transfer complete. Waiting for client load..."
                    : "[BT] Save transfer complete. Waiting for client load...",
                Colors.Cyan);
        }

        /// <summary>
        /// Progress appears at most once a second; bytes sent are capped at the save size because
        /// the last chunk is short.
        /// </summary>
        private static void LogHostSendProgress()
        {
            if (!_hostSendingSave || _hostSaveData == null || _hostTotalChunks <= 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < _hostNextProgressLogUtc)
            {
                return;
            }

            int bytesSent = Math.Min(_hostSaveData.Length, _hostNextChunkIndex * ChunkSize);
            PublishHostFacingLog(
                BuildResyncProgressLine(
                    _hostTransferMode == SaveTransferMode.InSessionResync ? "Resync sending save" : "Sending save",
                    bytesSent,
                    _hostSaveData.Length),
                Colors.Cyan);
            _hostNextProgressLogUtc = now.AddSeconds(1.0);
        }

        /// <summary>
        /// Client-side progress uses chunks received times the announced chunk size, capped at the
        /// announced total, shown at most once a second.
        /// </summary>
        private static void LogClientReceiveProgress()
        {
            if (!_clientReceiving || !_clientTransferStart.HasValue || _clientTotalChunks <= 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < _clientNextProgressLogUtc)
            {
                return;
            }

            SaveTransferStartPacket start = _clientTransferStart.Value;
            int bytesReceived = Math.Min(start.TotalBytes, _clientChunksReceived * start.ChunkSize);
            string title = _clientTransferMode == SaveTransferMode.InSessionResync
                ? "Resync receiving save"
                : "Receiving save";
            PublishHostFacingLog(BuildResyncProgressLine(title, bytesReceived, start.TotalBytes), Colors.Cyan);
            _clientNextProgressLogUtc = now.AddSeconds(1.0);
        }

        /// <summary>
        /// The percentage is clamped to 0-100 and a zero or negative total reads as 100%. Example:
        /// 1,048,576 of 4,194,304 bytes gives "title: 25% (1.0/4.0 MB)".
        /// </summary>
        private static string BuildResyncProgressLine(string title, int bytesReceived, int totalBytes)
        {
            float progress = totalBytes <= 0
                ? 100f
                : Math.Min(100f, Math.Max(0f, bytesReceived * 100f / totalBytes));
            float receivedMb = bytesReceived / 1024f / 1024f;
            float totalMb = Math.Max(0, totalBytes) / 1024f / 1024f;
            return $"[BT] {title}: {progress:F0}% ({receivedMb:F1}/{totalMb:F1} MB)";
        }

        /// <summary>
        /// Steam pacing is logged at most every five seconds, with the relay's queued message and
        /// byte counts.
        /// </summary>
        private static void LogSendPacing(string reason)
        {
            if (DateTime.UtcNow < _hostNextPacingLogUtc)
            {
                return;
            }

            CoopServer server = CoopSession.Server;
            DiagnosticLog2.WriteLine(
                "[BT] Steam save transfer pacing reason=" + reason +
                " nextChunk=" + _hostNextChunkIndex + "/" + _hostTotalChunks +
                " acked=" + _hostAckedChunks +
                " queuedMessages=" + (server?.SteamReliableQueuedMessages ?? 0) +
                " queuedBytes=" + (server?.SteamReliableQueuedBytes ?? 0));
            _hostNextPacingLogUtc = DateTime.UtcNow.AddSeconds(5.0);
        }

        /// <summary>
        /// Steam relay only: fails the transfer with a notification after 180 seconds without a
        /// sent chunk or new ACK. An unset progress time never times out.
        /// </summary>
        private static void CheckSteamTransferTimeout()
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                return;
            }

            if (_hostLastProgressUtc == DateTime.MinValue)
            {
                return;
            }

            if ((DateTime.UtcNow - _hostLastProgressUtc).TotalSeconds < 180.0)
            {
                return;
            }

            FailHostTransfer("steam-transfer-timeout", "Steam relay save transfer timed out waiting for transfer progress.", true);
        }

        /// <summary>
        /// Client: records mode and epoch, validates sizes, allocates the buffer and starts
        /// receiving. Invalid sizes fail the transfer before anything is allocated. A resync drops
        /// queued packets and clears volatile runtime state now, ahead of the incoming save.
        /// </summary>
        private static void ProcessSaveTransferStart(SaveTransferStartPacket start)
        {
            CoopSession.SharedSaveMode = true;
            _clientTransferMode = start.TransferMode;
            _clientTransferEpoch = start.TransferEpoch;
            // A zero-byte save passes this check; it yields zero chunks and an empty buffer.
            if (start.TotalBytes < 0 || start.ChunkSize <= 0)
            {
                FailClientTransfer($"Invalid save transfer metadata: totalBytes={start.TotalBytes} chunkSize={start.ChunkSize}");
                return;
            }

            if (_clientTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine(
                    "[BT RESYNC UI] ClientResyncStart epoch=" + _clientTransferEpoch + " " +
                    PartyScreenInteractionGuard.BuildResyncUiSnapshot());
                DropQueuedClientPackets("start");
                CoopSession.ClearVolatileRuntimeStateForResyncLoad("save-transfer-start");
            }

            _clientTransferStart = start;
            _clientSaveBuffer = new byte[start.TotalBytes];
            _clientChunksReceived = 0;
            // Computed in long so a TotalBytes near int.MaxValue plus ChunkSize cannot overflow
            // before the division.
            _clientTotalChunks = (int)((start.TotalBytes + (long)start.ChunkSize - 1) / start.ChunkSize);
            _clientReceiving = true;
            // A start packet also counts as the request being answered, so no further request is
            // sent.
            _clientSaveRequested = true;
            _clientSaveRequestRetryUtc = DateTime.MinValue;
            // This flag later makes OnCampaignLoaded skip restoring stored data and schedule hero
            // creation.
            _clientRequiresHeroCreation = start.RequiresClientHeroCreation;
            _clientNextProgressLogUtc = DateTime.UtcNow.AddSeconds(1.0);
            CoopSession.State = CoopSessionState.Transferring;
            DiagnosticLog2.WriteLine(
                $"[BT] Save transfer start metadata requiresClientHeroCreation={start.RequiresClientHeroCreation} " +
                $"mode={start.TransferMode} epoch={start.TransferEpoch} " +
                $"slot={start.SelectedCharacterSlotId ?? ""} slotEmpty={start.SelectedCharacterSlotIsEmpty}");
            LogSaveTransfer(
                "started",
                "client",
                GetClientRole(),
                "receiving",
                -1,
                start.TransferMode,
                start.TransferEpoch,
                start.RequiresClientHeroCreation,
                _clientTotalChunks,
                start.TotalBytes,
                start.SelectedCharacterSlotIsEmpty ? "empty-slot" : "existing-slot");

            if (_clientTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine($"[BT RESYNC] ClientLoadStarted epoch={_clientTransferEpoch}");
            }
            PublishHostFacingLog(
                _clientTransferMode == SaveTransferMode.InSessionResync
                    ? $"[BT] Host is resyncing the session. Receiving save ({start.TotalBytes / 1024f / 1024f:F1} MB)..."
                    : $"[BT] Receiving save ({start.TotalBytes / 1024f / 1024f:F1} MB)...",
                Colors.Cyan);
        }

        /// <summary>
        /// Client: copies one chunk into place. Chunks with another nonzero epoch are ignored while
        /// epoch 0 is accepted. Chunks must arrive strictly in order; any gap or repeat fails the
        /// whole transfer.
        /// </summary>
        private static void ProcessSaveTransferChunk(SaveTransferChunkPacket chunk)
        {
            if (!_clientReceiving || !_clientTransferStart.HasValue || _clientSaveBuffer == null)
            {
                return;
            }

            if (chunk.TransferEpoch != 0 &&
                chunk.TransferEpoch != _clientTransferEpoch)
            {
                DiagnosticLog2.WriteLine(
                    $"[BT] Ignored stale save chunk epoch={chunk.TransferEpoch} expected={_clientTransferEpoch} index={chunk.Index}");
                return;
            }

            if (chunk.Data == null)
            {
                return;
            }

            if (chunk.Index != _clientChunksReceived)
            {
                FailClientTransfer($"Out-of-order chunk: got {chunk.Index}, expected {_clientChunksReceived}");
                return;
            }

            // The offset is computed in long and checked against the buffer, so a bad index or
            // oversized chunk fails the transfer instead of overflowing or writing past the
            // buffer.
            long offset = (long)chunk.Index * _clientTransferStart.Value.ChunkSize;
            if (offset < 0 || offset + chunk.Data.Length > _clientSaveBuffer.Length)
            {
                FailClientTransfer("Chunk overflow");
                return;
            }

            Buffer.BlockCopy(chunk.Data, 0, _clientSaveBuffer, (int)offset, chunk.Data.Length);
            _clientChunksReceived++;
            LogClientReceiveProgress();
            // The ACK is sent after the copy so its count includes this chunk.
            SendChunkAck();
        }

        /// <summary>
        /// Chunk ACKs go out only when CoopTransportRules allows it for the active transport and
        /// counts; they carry the hash so the host can match them to its transfer.
        /// </summary>
        private static void SendChunkAck()
        {
            if (!_clientTransferStart.HasValue)
            {
                return;
            }

            if (!CoopTransportRules.IsChunkSendable(CoopSession.ActiveTransport, _clientChunksReceived, _clientTotalChunks))
            {
                return;
            }

            SaveTransferChunkAckPacket ack = new SaveTransferChunkAckPacket
            {
                ChunksReceived = _clientChunksReceived,
                TotalChunks = _clientTotalChunks,
                Sha256 = _clientTransferStart.Value.Sha256,
                TransferEpoch = _clientTransferEpoch
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSaveTransferChunkAck(ack));
        }

        /// <summary>
        /// Host, Steam relay only: accepts an ACK from a target of the current epoch whose chunk
        /// total and hash match, and never lets a count go down. In fanout each peer's counter is
        /// updated and the minimum becomes the acknowledged total.
        /// </summary>
        private static void ProcessSaveTransferChunkAck(SaveTransferChunkAckPacket ack, int peerId)
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                return;
            }

            if (!_hostSendingSave)
            {
                return;
            }

            if (!IsFromTransferTarget(peerId, "chunk-ack"))
            {
                return;
            }

            if (ack.TransferEpoch != 0 &&
                ack.TransferEpoch != _hostTransferEpoch)
            {
                DiagnosticLog2.WriteLine(
                    $"[BT] Ignored stale save chunk ACK epoch={ack.TransferEpoch} expected={_hostTransferEpoch}");
                return;
            }

            // The hash is compared ignoring case since both sides format it as hex.
            if (ack.TotalChunks != _hostTotalChunks ||
                !string.Equals(ack.Sha256 ?? "", _hostTransferStart.Sha256 ?? "", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog2.WriteLine(
                    $"[BT] Ignored stale save chunk ACK chunks={ack.ChunksReceived}/{ack.TotalChunks} " +
                    $"expectedTotal={_hostTotalChunks}");
                return;
            }

            // An ACK above the total cannot be right for this transfer and is dropped.
            if (ack.ChunksReceived > _hostTotalChunks)
            {
                DiagnosticLog2.WriteLine($"[BT] Ignored impossible save chunk ACK chunks={ack.ChunksReceived}/{_hostTotalChunks}");
                return;
            }

            if (IsSpectatorFanout())
            {
                if (!_peerChunkAcks.ContainsKey(peerId))
                {
                    DiagnosticLog2.WriteLine($"[BT] Ignored save chunk ACK from non-tracked fanout peerId={peerId}");
                    return;
                }

                if (ack.ChunksReceived <= _peerChunkAcks[peerId])
                {
                    return;
                }

                _peerChunkAcks[peerId] = Math.Max(_peerChunkAcks[peerId], ack.ChunksReceived);
                _hostAckedChunks = GetAckedChunkCount();
                _hostLastProgressUtc = DateTime.UtcNow;
                return;
            }

            if (ack.ChunksReceived <= _hostAckedChunks)
            {
                return;
            }

            _hostAckedChunks = Math.Max(_hostAckedChunks, ack.ChunksReceived);
            _hostLastProgressUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Client: verifies the chunk count and the SHA-256 of the whole buffer, writes the save
        /// file and starts loading. Any mismatch fails the transfer with an error packet to the
        /// host.
        /// </summary>
        private static void ProcessSaveTransferComplete(SaveTransferCompletePacket completePacket)
        {
            if (!_clientReceiving || !_clientTransferStart.HasValue || _clientSaveBuffer == null)
            {
                return;
            }

            if (completePacket.TransferEpoch != 0 &&
                completePacket.TransferEpoch != _clientTransferEpoch)
            {
                DiagnosticLog2.WriteLine(
                    $"[BT] Ignored stale save complete epoch={completePacket.TransferEpoch} expected={_clientTransferEpoch}");
                return;
            }

            if (_clientChunksReceived != _clientTotalChunks)
            {
                FailClientTransfer($"Chunk count mismatch: got {_clientChunksReceived}, expected {_clientTotalChunks}");
                return;
            }

            if (!string.Equals(ComputeSha256(_clientSaveBuffer), completePacket.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                FailClientTransfer("Save hash mismatch");
                return;
            }

            // The written name must match ReceivedSaveName for LoadReceivedSave to find the file.
            FileHelper.SaveFile(FileDriver.GetSaveFilePath("bt_received_host.sav"), _clientSaveBuffer);
            if (_clientTransferMode == SaveTransferMode.InSessionResync)
            {
                DropQueuedClientPackets("before-load");
                CoopSession.ClearVolatileRuntimeStateForResyncLoad("save-transfer-before-load");
            }

            _clientReceiving = false;
            _clientNextProgressLogUtc = DateTime.MinValue;
            // The load flag is set before loading starts so OnCampaignLoaded recognises the result
            // as this transfer's save.
            _clientLoadStarted = true;
            CoopSession.State = CoopSessionState.Client_Loading;
            PublishHostFacingLog("[BT] Save received. Loading...", Colors.Cyan);
            LoadReceivedSave();
        }

        /// <summary>
        /// Finds the written save through the save system and loads it; success starts the game,
        /// while a cancel fails the transfer.
        /// </summary>
        private static void LoadReceivedSave()
        {
            SaveGameFileInfo receivedSave = MBSaveLoad.GetSaveFileWithName(ReceivedSaveName);
            if (receivedSave == null)
            {
                FailClientTransfer("Save file not found after write");
                return;
            }

            SandBoxSaveHelper.TryLoadSave(receivedSave, result => StartLoadedGame(result), () => FailClientTransfer("Save load canceled"));
        }

        /// <summary>
        /// Tears down a running game (pops its screen, empties states, returns to the module's
        /// global state manager) before starting a sandbox game from the load result; both the
        /// client load and the host resync reload use it.
        /// </summary>
        private static void StartLoadedGame(LoadResult result)
        {
            if (Game.Current != null)
            {
                ScreenManager.PopScreen();
                GameStateManager.Current.CleanStates(0);
                GameStateManager.Current = TaleWorlds.MountAndBlade.Module.CurrentModule.GlobalGameStateManager;
            }

            MBSaveLoad.OnStartGame(result);
            MBGameManager.StartNewGame(new SandBoxGameManager(result));
        }

        /// <summary>
        /// Client: handles a host request for hero creation. If the campaign is not ready the
        /// request is parked for TickClientHeroCreationRequest. If the slot is not fresh and stored
        /// hero data exists, that data is sent instead of opening character creation.
        /// </summary>
        private static void ProcessHeroCreationRequest(HeroCreationRequestPacket request)
        {
            if (_clientHeroCreationActive)
            {
                return;
            }

            if (Campaign.Current == null || Hero.MainHero == null)
            {
                CoopSession.State = CoopSessionState.Client_HeroCreation;
                _clientHeroCreationRequestPending = true;
                PublishHostFacingLog("[BT] Hero creation requested, but campaign is not ready.", Colors.Yellow);
                return;
            }

            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            if (!_clientRequiresHeroCreation &&
                heroDataBehavior != null &&
                heroDataBehavior.TryGetHeroData(out HeroCreationDataPacket heroData))
            {
                CoopSession.State = CoopSessionState.Client_HeroCreation;
                _clientHeroCreationRequestPending = false;
                SendHeroCreationData(heroData);
                PublishHostFacingLog("[BT] Sent stored hero data to host.", Colors.Cyan);
                return;
            }

            _clientHeroCreationRequestPending = false;
            ScheduleClientHeroCreation("request");
        }

        /// <summary>
        /// Retries a parked request each tick until a campaign and main hero exist, then sends
        /// stored data or schedules creation, the same choice ProcessHeroCreationRequest makes.
        /// </summary>
        private static void TickClientHeroCreationRequest()
        {
            if (!CoopSession.IsClient || CoopSession.Client == null || !CoopSession.Client.IsConnected)
            {
                return;
            }

            if (_clientHeroCreationActive)
            {
                _clientHeroCreationRequestPending = false;
                return;
            }
            if (Campaign.Current == null || Hero.MainHero == null)
            {
                DiagnosticLog2.WriteLine("[BT] Client hero creation request still waiting reason=campaign-or-hero-null");
                return;
            }
            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            if (!_clientRequiresHeroCreation &&
                heroDataBehavior != null &&
                heroDataBehavior.TryGetHeroData(out HeroCreationDataPacket heroData))
            {
                CoopSession.State = CoopSessionState.Client_HeroCreation;
                _clientHeroCreationRequestPending = false;
                _clientHeroCreationScheduled = false;
                SendHeroCreationData(heroData);
                PublishHostFacingLog("[BT] Sent stored hero data to host.", Colors.Cyan);
                return;
            }

            _clientHeroCreationRequestPending = false;
            ScheduleClientHeroCreation("pending-request");
        }

        /// <summary>
        /// Marks creation as scheduled and sets the delay: 0 ticks after a load or transfer
        /// metadata, otherwise 2 ticks on Steam relay and 1 on other transports. While scheduled,
        /// the client drains no control packets.
        /// </summary>
        private static void ScheduleClientHeroCreation(string source)
        {
            if (_clientHeroCreationActive || _clientHeroCreationScheduled)
            {
                return;
            }

            CoopSession.State = CoopSessionState.Client_HeroCreation;
            _clientHeroCreationScheduled = true;
            _clientHeroCreationDelayTicks =
                string.Equals(source, "transfer-metadata", StringComparison.Ordinal) ||
                string.Equals(source, "load-verified", StringComparison.Ordinal)
                    ? 0
                    : CoopSession.ActiveTransport == CoopTransportKind.SteamRelay ? 2 : 1;
            _clientNextHeroCreationLogUtc = DateTime.MinValue;
            GameStateManager gameState = GameStateManager.Current;
            DiagnosticLog2.WriteLine(
                "[BT] Scheduling client hero creation source=" + source + " " +
                $"transport={CoopSession.ActiveTransport} activeState={gameState?.ActiveState?.GetType().Name ?? "null"} " +
                $"hasMapState={(gameState?.LastOrDefault<MapState>() != null)} mapScreenReady={(MapScreen.Instance?.IsReady ?? false)} " +
                $"delayTicks={_clientHeroCreationDelayTicks}");
        }

        /// <summary>
        /// Counts the delay down, then waits for campaign, main hero and game state before opening
        /// character creation; clears the schedule if creation is already open.
        /// </summary>
        private static void TickClientHeroCreationLaunch()
        {
            if (!CoopSession.IsClient || CoopSession.Client == null || !CoopSession.Client.IsConnected)
            {
                return;
            }

            if (_clientHeroCreationActive)
            {
                _clientHeroCreationScheduled = false;
                _clientHeroCreationDelayTicks = 0;
                return;
            }

            if (_clientHeroCreationDelayTicks > 0)
            {
                _clientHeroCreationDelayTicks--;
                return;
            }

            GameStateManager gameState = GameStateManager.Current;
            if (Campaign.Current == null || Hero.MainHero == null || gameState == null)
            {
                if (DateTime.UtcNow >= _clientNextHeroCreationLogUtc)
                {
                    _clientNextHeroCreationLogUtc = DateTime.UtcNow.AddSeconds(HeroCreationLaunchLogIntervalSeconds);
                    DiagnosticLog2.WriteLine($"[BT] Client hero creation launch waiting activeState={gameState?.ActiveState?.GetType().Name ?? "null"} campaign={(Campaign.Current != null)} hero={(Hero.MainHero != null)}");
                }
                return;
            }

            _clientHeroCreationScheduled = false;
            _clientHeroCreationDelayTicks = 0;
            _clientNextHeroCreationLogUtc = DateTime.MinValue;
            StartClientHeroCreation();
        }

        /// <summary>
        /// Host: stores the client's new hero and records a dormant baseline for a fresh character.
        /// A gameplay target is then asked for fresh player-state, whose arrival triggers the
        /// capture; otherwise a capture starts here. The hero-creation pause is lifted in both
        /// cases.
        /// </summary>
        private static void ProcessHeroCreationData(HeroCreationDataPacket data)
        {
            if (Campaign.Current == null)
            {
                return;
            }

            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            if (heroDataBehavior == null)
            {
                PublishHostFacingLog("[BT] Hero data behavior missing; cannot save client hero.", Colors.Red);
                return;
            }

            heroDataBehavior.SetHeroData(data);
            ClanModeSyncBehavior.Instance?.TryRecordFreshClientCharacterDormantBaseline(data, "hero-creation-data");

            PublishHostFacingLog("[BT] Client hero received. Saving updated save...", Colors.Cyan);
            if (!_hostTargetIsSpectator && RequestClientPlayerState())
            {
                _hostWaitingClientPlayerState = true;
                _hostPlayerStateDeadlineUtc = DateTime.UtcNow.AddSeconds(2.0);
                DiagnosticLog2.WriteLine("[BT] Waiting for fresh client player-state after hero creation before save capture");
                CoopSubModule.SetPaused(false, "HeroCreation", true);
                return;
            }

            if (!_hostCaptureInProgress)
            {
                BeginHostCapture(SaveTransferMode.InitialJoin);
            }

            CoopSubModule.SetPaused(false, "HeroCreation", true);
        }

        /// <summary>
        /// Client: asks the player-state behavior to send its current state, forcing a fresh one
        /// when the request says so.
        /// </summary>
        private static void ProcessClientPlayerStateRequest(ClientPlayerStateRequestPacket request)
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            CoopClientPlayerStateBehavior playerStateBehavior = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            if (playerStateBehavior == null)
            {
                PublishHostFacingLog("[BT] Client player-state behavior missing; cannot refresh save capture state.", Colors.Red);
                return;
            }

            playerStateBehavior.TrySendCurrentPlayerState(request.ForceFresh);
        }

        /// <summary>
        /// Host: stores a client's player-state. Outside any capture or send, updates may be
        /// suppressed after a terminal defeat. An unsupported state cancels a capture waiting for
        /// it; in a resync an unsafe client state cancels the capture; otherwise a waiting capture
        /// proceeds now.
        /// </summary>
        private static void ProcessClientPlayerStateData(ClientPlayerStateDataPacket stateData)
        {
            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                return;
            }

            CoopClientPlayerStateBehavior playerStateBehavior = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            if (playerStateBehavior == null)
            {
                PublishHostFacingLog("[BT] Client player-state behavior missing; cannot store client state.", Colors.Red);
                return;
            }

            string oldSignature = playerStateBehavior.StoredPlayerStateSignature ?? "";
            if (!_hostWaitingClientPlayerState &&
                !_hostCaptureInProgress &&
                !_hostSendingSave &&
                SpNativeBattleBehavior.ShouldSuppressHostTerminalDefeatRemoteRosterSync("ClientPlayerStateData"))
            {
                return;
            }

            if (PlayerStateRestorer.IsCaptivityUnsupported(stateData))
            {
                playerStateBehavior.SetPlayerState(stateData);
                LogPlayerStateReceipt(stateData, playerStateBehavior, oldSignature);
                PublishHostFacingLog("[BT] Client player-state capture failed: the client reported an unsupported state.", Colors.Red);
                if (_hostWaitingClientPlayerState && !_hostCaptureInProgress)
                {
                    CancelHostCapture("client-unsupported-player-state", "Client player-state is unsupported; save transfer was cancelled.", true);
                    return;
                }
            }
            else
            {
                playerStateBehavior.SetPlayerState(stateData);
                LogPlayerStateReceipt(stateData, playerStateBehavior, oldSignature);
                // Once the client has reported state the slot is no longer flagged as empty in
                // later start metadata.
                if (_selectedSlotIsEmpty)
                {
                    _selectedSlotIsEmpty = false;
                    DiagnosticLog2.WriteLine("[BT CHARACTER] Selected empty slot now has client player-state slot=" + _selectedSlotId);
                }
            }

            // Resync checks the reported state for encounters, map events, armies, captivity,
            // fugitive status and sieges before capturing.
            if (_hostTransferMode == SaveTransferMode.InSessionResync &&
                _hostWaitingClientPlayerState &&
                TryGetClientStateBlocker(stateData, out string blocker))
            {
                CancelHostCapture("client-active-state", "Client is in an unsafe state for resync: " + blocker, true);
                return;
            }

            if (_hostWaitingClientPlayerState && !_hostCaptureInProgress && Campaign.Current != null)
            {
                _hostWaitingClientPlayerState = false;
                CaptureHostSave();
            }

            // Unless a cancel returned earlier, the trade behavior is told about the update,
            // including updates that did not trigger a capture.
            PlayerTradeBehavior.Instance?.NotifyClientPlayerStateUpdated(stateData);
        }

        /// <summary>
        /// Logs only when the stored signature changed, a capture is waiting or running, or the
        /// state is unsupported, keeping routine updates out of the log.
        /// </summary>
        private static void LogPlayerStateReceipt(
            ClientPlayerStateDataPacket stateData,
            CoopClientPlayerStateBehavior playerState,
            string oldSignatureText)
        {
            string newSignatureText = playerState.StoredPlayerStateSignature ?? "";
            bool signatureChanged = !string.Equals(
                newSignatureText,
                oldSignatureText ?? "",
                StringComparison.Ordinal);
            if (!signatureChanged &&
                !_hostWaitingClientPlayerState &&
                !_hostCaptureInProgress &&
                !stateData.UnsupportedDueToCaptivity)
            {
                return;
            }

            DiagnosticLog2.WriteLine(
                $"[HOST PLAYERSTATE] ClientStateReceived seq={playerState.StoredPlayerStateSequence} " +
                $"sig={PlayerStateSignatureText(newSignatureText)} changed={(signatureChanged ? 1 : 0)} " +
                $"unsupported={(stateData.UnsupportedDueToCaptivity ? 1 : 0)} " +
                $"activeEncounter={(stateData.ActiveEncounter ? 1 : 0)} activeMapEvent={(stateData.ActiveMapEvent ? 1 : 0)} " +
                $"inArmy={(stateData.InArmy ? 1 : 0)} isPrisoner={(stateData.IsPrisoner ? 1 : 0)} " +
                $"members={NonZeroPlayerStateUnits(stateData.PartyMemberTroopIds, stateData.PartyMemberCounts)}/{TotalPlayerStateUnits(stateData.PartyMemberCounts)}/{TotalPlayerStateUnits(stateData.PartyMemberWounded)} " +
                $"memberXp={RowsWithPlayerStateXp(stateData.PartyMemberXpTroopIds, stateData.PartyMemberXp)}/{TotalPlayerStateUnits(stateData.PartyMemberXp)} " +
                $"prisoners={NonZeroPlayerStateUnits(stateData.PartyPrisonerTroopIds, stateData.PartyPrisonerCounts)}/{TotalPlayerStateUnits(stateData.PartyPrisonerCounts)}/{TotalPlayerStateUnits(stateData.PartyPrisonerWounded)} " +
                $"items={NonZeroPlayerStateUnits(stateData.PartyItemIds, stateData.PartyItemCounts)}/{TotalPlayerStateUnits(stateData.PartyItemCounts)} " +
                $"waitingFresh={(_hostWaitingClientPlayerState ? 1 : 0)} captureInProgress={(_hostCaptureInProgress ? 1 : 0)}");
        }

        /// <summary>
        /// Keeps the first 12 characters of the signature for log readability.
        /// </summary>
        private static string PlayerStateSignatureText(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
            {
                return "";
            }

            return signature.Length > 12 ? signature.Substring(0, 12) : signature;
        }

        /// <summary>
        /// Counts rows with a non-blank id and a positive count over the shorter array; null arrays
        /// count as empty.
        /// </summary>
        private static int NonZeroPlayerStateUnits(string[] ids, int[] counts)
        {
            int count = Math.Min(ids != null ? ids.Length : 0, counts != null ? counts.Length : 0);
            int nonZero = 0;
            for (int i = 0; i < count; i++)
            {
                if (!string.IsNullOrWhiteSpace(ids[i]) && counts[i] > 0)
                {
                    nonZero++;
                }
            }
            return nonZero;
        }

        /// <summary>
        /// Counts non-blank ids over the length shared with the xp array; the xp values themselves
        /// are not inspected.
        /// </summary>
        private static int RowsWithPlayerStateXp(string[] ids, int[] xp)
        {
            int count = Math.Min(ids != null ? ids.Length : 0, xp != null ? xp.Length : 0);
            int nonEmptyRows = 0;
            for (int i = 0; i < count; i++)
            {
                if (!string.IsNullOrWhiteSpace(ids[i]))
                {
                    nonEmptyRows++;
                }
            }
            return nonEmptyRows;
        }

        /// <summary>
        /// Sums counts with negative values treated as zero.
        /// </summary>
        private static int TotalPlayerStateUnits(int[] counts)
        {
            int total = 0;
            foreach (int count in counts ?? Array.Empty<int>())
            {
                total += Math.Max(0, count);
            }

            return total;
        }

        /// <summary>
        /// Aborts a capture before sending. Spectator shells and resyncs go to their own handlers;
        /// an initial join releases the target's slot locks, returns to Hosting_SaveLoaded,
        /// unpauses, optionally notifies the targets and lets the next queued peer start.
        /// </summary>
        private static void CancelHostCapture(string reason, string returnReason, bool notifyClient)
        {
            if (_hostTargetIsSpectator)
            {
                FailSpectatorShellTransfer(reason, returnReason, notifyClient);
                return;
            }

            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                CancelHostResync(reason, returnReason);
                return;
            }

            _hostWaitingClientPlayerState = false;
            _hostPlayerStateDeadlineUtc = DateTime.MinValue;
            _hostCaptureInProgress = false;
            _hostSavePending = false;
            _hostWaitingLoadAck = false;
            _hostWaitingCharacterSlot = false;
            _hostNextProgressLogUtc = DateTime.MinValue;
            ReleaseTargetSlotLocks(reason);
            CoopSession.SharedSaveMode = false;
            CoopSession.State = Campaign.Current == null ? CoopSessionState.Hosting_NoSave : CoopSessionState.Hosting_SaveLoaded;
            CoopSubModule.SetPaused(false, "SaveSync", true);
            string message = returnReason ?? "Save transfer was cancelled.";
            DiagnosticLog2.WriteLine("[BT] Save transfer cancelled reason=" + reason + " message=" + message);
            LogSaveTransfer(
                "cancelled",
                "host",
                GetHostTargetRole(),
                "cancelled",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: reason);
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] Failed epoch=" + _hostTransferEpoch + " reason=" + reason + " message=" + message);
            }

            PublishHostFacingLog("[BT] Save transfer cancelled: " + message, Colors.Red);
            BroadcastSessionStatus("Save transfer cancelled");
            if (notifyClient)
            {
                SendTransferErrorToTargets(message);
            }

            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
            TryStartNextQueuedTransfer("abort-capture-" + reason);
        }

        /// <summary>
        /// Cancels a resync: clears capture and send state but keeps shared save mode because the
        /// session itself carries on; slot locks are not touched here.
        /// </summary>
        private static void CancelHostResync(string reason, string returnReason)
        {
            _hostWaitingClientPlayerState = false;
            _hostPlayerStateDeadlineUtc = DateTime.MinValue;
            _hostCaptureInProgress = false;
            _hostSavePending = false;
            _hostWaitingLoadAck = false;
            _hostSaveData = null;
            _hostNextChunkIndex = 0;
            _hostTotalChunks = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.MinValue;
            _hostNextProgressLogUtc = DateTime.MinValue;
            _hostNextPacingLogUtc = DateTime.MinValue;
            CoopSession.SharedSaveMode = true;
            CoopSession.State = Campaign.Current == null ? CoopSessionState.Hosting_NoSave : CoopSessionState.Ready;
            CoopSubModule.SetPaused(false, "SaveSync", true);
            string message = returnReason ?? "Resync was cancelled.";
            DiagnosticLog2.WriteLine("[BT RESYNC] Blocked epoch=" + _hostTransferEpoch + " reason=" + reason + " message=" + message);
            LogSaveTransfer(
                "cancelled",
                "host",
                GetHostTargetRole(),
                "cancelled",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: reason);
            PublishHostFacingLog("[BT] Resync cancelled: " + message, Colors.Yellow);
            BroadcastSessionStatus("Resync cancelled. Session ready");
            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
        }

        /// <summary>
        /// Fails a running transfer: Steam relay's queued reliable sends are cleared so no leftover
        /// chunks are delivered, slot locks are released and the session enters Error before the
        /// next queued peer is tried.
        /// </summary>
        private static void FailHostTransfer(string reason, string returnReason, bool notifyClient)
        {
            if (_hostTargetIsSpectator)
            {
                FailSpectatorShellTransfer(reason, returnReason, notifyClient);
                return;
            }

            _hostSavePending = false;
            _hostCaptureInProgress = false;
            _hostWaitingClientPlayerState = false;
            _hostSendingSave = false;
            _hostWaitingLoadAck = false;
            _hostWaitingCharacterSlot = false;
            _hostSaveData = null;
            _hostNextChunkIndex = 0;
            _hostTotalChunks = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.MinValue;
            _hostNextProgressLogUtc = DateTime.MinValue;
            _hostNextPacingLogUtc = DateTime.MinValue;
            if (CoopSession.ActiveTransport == CoopTransportKind.SteamRelay)
            {
                CoopSession.Server?.ClearSteamReliableSendQueue();
            }

            ReleaseTargetSlotLocks(reason);
            CoopSession.State = CoopSessionState.Error;
            CoopSubModule.SetPaused(false, "SaveSync", true);
            string message = returnReason ?? "Save transfer failed.";
            DiagnosticLog2.WriteLine("[BT] Save transfer failed reason=" + reason + " message=" + message);
            LogSaveTransfer(
                "failed",
                "host",
                GetHostTargetRole(),
                "failed",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: reason);
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] Failed epoch=" + _hostTransferEpoch + " reason=" + reason + " message=" + message);
            }

            PublishHostFacingLog("[BT] Save transfer failed: " + message, Colors.Red);
            BroadcastSessionStatus("Save transfer failed");
            if (notifyClient)
            {
                SendTransferErrorToTargets(message);
            }

            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
            TryStartNextQueuedTransfer("abort-transfer-" + reason);
        }

        /// <summary>
        /// A failed spectator shell leaves the session usable: the state returns to Ready
        /// (Hosting_NoSave without a campaign), shared save mode is switched off and the game
        /// unpauses.
        /// </summary>
        private static void FailSpectatorShellTransfer(string reason, string returnReason, bool notifyClient)
        {
            _hostWaitingClientPlayerState = false;
            _hostPlayerStateDeadlineUtc = DateTime.MinValue;
            _hostCaptureInProgress = false;
            _hostSavePending = false;
            _hostSendingSave = false;
            _hostWaitingLoadAck = false;
            _hostWaitingCharacterSlot = false;
            _hostSaveData = null;
            _hostNextChunkIndex = 0;
            _hostTotalChunks = 0;
            _hostAckedChunks = 0;
            _hostLastProgressUtc = DateTime.MinValue;
            _hostNextProgressLogUtc = DateTime.MinValue;
            _hostNextPacingLogUtc = DateTime.MinValue;
            CoopSession.SharedSaveMode = false;
            CoopSession.State = Campaign.Current == null ? CoopSessionState.Hosting_NoSave : CoopSessionState.Ready;
            CoopSubModule.SetPaused(false, "SaveSync", true);
            string message = returnReason ?? "Spectator save shell transfer failed.";
            DiagnosticLog2.WriteLine("[BT SPECTATOR] Spectator save shell transfer failed reason=" + reason + " message=" + message);
            LogSaveTransfer(
                "failed",
                "host",
                CoopSessionRole.Spectator,
                "failed",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: reason);
            PublishHostFacingLog("[BT] Spectator save shell failed: " + message, Colors.Yellow);
            BroadcastSessionStatus("Spectator save shell failed. Session ready");
            if (notifyClient)
            {
                SendTransferErrorToTargets(message);
            }

            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
            TryStartNextQueuedTransfer("abort-spectator-" + reason);
        }

        /// <summary>
        /// Client: called when character creation ends. The sandbox hook gets the first chance;
        /// otherwise, if this client opened creation, the new hero is captured, stored and sent to
        /// the host together with a forced player-state.
        /// </summary>
        public static void OnCharacterCreationFinished()
        {
            if (CoopSubModule.NotifyFreshSandboxCharacterCreationFinished())
            {
                return;
            }

            if (!CoopSession.IsClient || !_clientHeroCreationActive)
            {
                return;
            }

            _clientHeroCreationActive = false;
            Hero hero = Hero.MainHero;
            if (hero == null)
            {
                return;
            }

            HeroCreationDataPacket data = CaptureHeroCreationData(hero);
            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            heroDataBehavior?.SetHeroData(data);

            bool freshCharacter = _clientRequiresHeroCreation;
            // For an existing character the old clan name, culture, renown and homes are put back;
            // a fresh character keeps what it just chose. The party position is restored in both
            // cases.
            RestoreClientHeroBaseline(!freshCharacter);
            CoopClientPlayerStateBehavior playerStateBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            // Fresh defaults are set before the forced player-state send below, so the host
            // receives them.
            playerStateBehavior?.InitializeFreshCharacterDefaults();
            _clientHeroBaseline = default(HeroBaseline?);
            _clientRequiresHeroCreation = false;
            CoopSession.State = CoopSessionState.Client_HeroCreation;
            SendHeroCreationData(data);
            playerStateBehavior?.TrySendCurrentPlayerState(true);
            PublishHostFacingLog("[BT] Hero created. Sending to host...", Colors.Cyan);
            DiagnosticLog2.WriteLine("[BT] Client hero creation finalized and data sent freshCharacter=" + (freshCharacter ? 1 : 0));
        }

        /// <summary>
        /// Records position and clan presentation before pushing CharacterCreationState so they can
        /// be restored afterwards; nothing is pushed without a GameStateManager.
        /// </summary>
        private static void StartClientHeroCreation()
        {
            if (_clientHeroCreationActive)
            {
                return;
            }

            MobileParty party = MobileParty.MainParty;
            Clan clan = Clan.PlayerClan;
            _clientHeroBaseline = new HeroBaseline
            {
                Position = party?.Position ?? CampaignVec2.Invalid,
                BaselineSettlement = party?.CurrentSettlement,
                Renown = clan?.Renown ?? 0f,
                Culture = clan?.Culture,
                ClanName = clan?.Name,
                ClanInformalName = clan?.InformalName,
                HomeSettlement = clan?.HomeSettlement,
                InitialHomeSettlement = clan?.InitialHomeSettlement,
                MidSettlement = clan?.FactionMidSettlement
            };
            GameStateManager gameState = GameStateManager.Current;
            if (gameState == null)
            {
                PublishHostFacingLog("[BT] Character creation unavailable (no GameStateManager).", Colors.Red);
                return;
            }

            CoopSession.State = CoopSessionState.Client_HeroCreation;
            _clientHeroCreationActive = true;
            CharacterCreationState creationState = gameState.CreateState<CharacterCreationState>();
            DiagnosticLog2.WriteLine(
                "[BT] Starting client hero creation activeState=" + (gameState.ActiveState?.GetType().Name ?? "null") + " " +
                $"hasMapState={(gameState.LastOrDefault<MapState>() != null)} mapScreenReady={(MapScreen.Instance?.IsReady ?? false)}");
            gameState.PushState(creationState, 0);
        }

        /// <summary>
        /// Returns the party to its recorded settlement gate or map position and clears its
        /// destination, optionally restores clan presentation, and marks the party visual dirty so
        /// the map redraws it.
        /// </summary>
        private static void RestoreClientHeroBaseline(bool restoreClanPresentation)
        {
            if (!_clientHeroBaseline.HasValue)
            {
                return;
            }

            HeroBaseline baseline = _clientHeroBaseline.Value;
            MobileParty party = MobileParty.MainParty;
            if (party != null)
            {
                if (baseline.BaselineSettlement != null)
                {
                    MovePartyToSettlementGate(party, baseline.BaselineSettlement, baseline.Position);
                }
                else
                {
                    if (party.CurrentSettlement != null)
                    {
                        try
                        {
                            LeaveSettlementAction.ApplyForParty(party);
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog2.WriteLine(
                                "[SAVE-XFER] RestoreClientHeroBaseline leave settlement failed party=" + (party.StringId ?? "null") +
                                " settlement=" + (party.CurrentSettlement?.StringId ?? "null") +
                                " error=" + ex.GetType().Name + ": " + ex.Message);
                        }
                        // CurrentSettlement is cleared even when leaving threw, so the party ends
                        // up detached either way.
                        party.CurrentSettlement = null;
                    }

                    if (baseline.Position.IsValid())
                    {
                        party.Position = baseline.Position;
                    }
                }

                // Setting the move target to the current position leaves the party with no pending
                // destination after being moved.
                party.MoveTargetPoint = party.Position;
                StaleSettlementCloser.CloseStaleSettlementState("[BT] Client baseline restore");
            }

            Clan clan = Clan.PlayerClan;
            if (clan != null && restoreClanPresentation)
            {
                clan.Renown = baseline.Renown;
                if (baseline.Culture != null)
                {
                    clan.Culture = baseline.Culture;
                }

                if (baseline.ClanName != null)
                {
                    // The informal name falls back to the formal name when none was recorded.
                    clan.ChangeClanName(baseline.ClanName, baseline.ClanInformalName ?? baseline.ClanName);
                }

                RestoreClanHome(clan, baseline.HomeSettlement, baseline.MidSettlement, baseline.InitialHomeSettlement);
            }
            else if (clan != null)
            {
                DiagnosticLog2.WriteLine(
                    "[BT] Preserved newly created client clan presentation clan=" + (clan.StringId ?? "null") +
                    " name=\"" + clan.Name?.ToString() + "\"");
            }

            PartyBase.MainParty?.SetVisualAsDirty();
        }

        /// <summary>
        /// Leaves the current settlement, logging any failure, then places the party at the
        /// target's gate, or at the fallback position when the gate position is invalid.
        /// </summary>
        private static void MovePartyToSettlementGate(MobileParty party, Settlement settlement, CampaignVec2 fallbackPosition)
        {
            if (party.CurrentSettlement != null)
            {
                try
                {
                    LeaveSettlementAction.ApplyForParty(party);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine(
                        "[SAVE-XFER] MovePartyToSettlementGate leave settlement failed party=" + (party.StringId ?? "null") +
                        " settlement=" + (party.CurrentSettlement?.StringId ?? "null") +
                        " targetSettlement=" + settlement.StringId +
                        " error=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            party.CurrentSettlement = null;
            CampaignVec2 position = settlement.GatePosition;
            if (!position.IsValid() && fallbackPosition.IsValid())
            {
                position = fallbackPosition;
            }

            party.Position = position;
            StaleSettlementCloser.CloseStaleSettlementState("[BT] Client baseline restore");
        }

        /// <summary>
        /// Writes home, mid and initial-home settlements through private fields; a missing field is
        /// skipped and any exception is logged rather than thrown.
        /// </summary>
        private static void RestoreClanHome(Clan clan, Settlement home, Settlement midSettlement, Settlement initialHome)
        {
            EnsureClanFields();
            try
            {
                if (_clanHomeField != null)
                {
                    _clanHomeField.SetValue(clan, home);
                }

                if (_clanMidSettlementField != null)
                {
                    _clanMidSettlementField.SetValue(clan, midSettlement);
                }

                if (_clanInitialHomeField != null)
                {
                    _clanInitialHomeField.SetValue(clan, initialHome);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[SAVE-XFER] RestoreClanHome failed clan=" + (clan?.StringId ?? "null") +
                    " home=" + (home?.StringId ?? "null") +
                    " mid=" + (midSettlement?.StringId ?? "null") +
                    " initial=" + (initialHome?.StringId ?? "null") +
                    " error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Fields are looked up once, but the cache check uses only _home, so if that field is not
        /// found the lookup repeats on every call.
        /// </summary>
        private static void EnsureClanFields()
        {
            if (_clanHomeField != null)
            {
                return;
            }

            Type clanType = typeof(Clan);
            _clanHomeField = clanType.GetField("_home", BindingFlags.Instance | BindingFlags.NonPublic);
            _clanMidSettlementField = clanType.GetField("_midSettlement", BindingFlags.Instance | BindingFlags.NonPublic);
            _clanInitialHomeField = clanType.GetField("<InitialHomeSettlement>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Sends a forced hero creation request to the target, or broadcasts it when there is none.
        /// </summary>
        private static void SendHeroCreationRequest()
        {
            HeroCreationRequestPacket request = new HeroCreationRequestPacket { Force = true };
            CoopServer server = CoopSession.Server;
            if (server == null)
            {
                return;
            }

            byte[] data = PacketSerializer.SerializeHeroCreationRequest(request);
            if (_hostTargetPeerId >= 0)
            {
                server.SendToPeerReliableOrdered(_hostTargetPeerId, data);
                return;
            }

            server.BroadcastRawReliableOrdered(data);
        }

        private static void SendHeroCreationData(HeroCreationDataPacket data)
        {
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeHeroCreationData(data));
        }

        /// <summary>
        /// Packs the hero for the host: identity, culture, body, age, equipment codes, clan
        /// presentation, unspent points, and parallel id and value arrays for every entry of
        /// Attributes.All and Skills.All in their list order.
        /// </summary>
        private static HeroCreationDataPacket CaptureHeroCreationData(Hero hero)
        {
            int attributeCount = Attributes.All.Count;
            string[] attributeIds = new string[attributeCount];
            int[] attributeValues = new int[attributeCount];
            for (int i = 0; i < attributeCount; i++)
            {
                CharacterAttribute attribute = Attributes.All[i];
                attributeIds[i] = attribute.StringId;
                attributeValues[i] = hero.GetAttributeValue(attribute);
            }

            int skillCount = Skills.All.Count;
            string[] skillIds = new string[skillCount];
            int[] skillValues = new int[skillCount];
            int[] skillFocuses = new int[skillCount];
            for (int i = 0; i < skillCount; i++)
            {
                SkillObject skill = Skills.All[i];
                skillIds[i] = skill.StringId;
                skillValues[i] = hero.GetSkillValue(skill);
                skillFocuses[i] = hero.HeroDeveloper?.GetFocus(skill) ?? 0;
            }

            string battleCode = hero.BattleEquipment?.CalculateEquipmentCode() ?? "";
            string civilianCode = hero.CivilianEquipment?.CalculateEquipmentCode() ?? "";
            string battleItems = DescribeEquipment(hero.BattleEquipment);
            string civilianItems = DescribeEquipment(hero.CivilianEquipment);
            // Clan data falls back to the player clan when the hero has none, and the culture and
            // banner fall back to the hero's own.
            Clan clan = hero.Clan ?? Clan.PlayerClan;
            string clanName = clan?.Name?.ToString() ?? "";
            string clanInformalName = clan?.InformalName?.ToString() ?? clanName;
            string clanCultureId = clan?.Culture?.StringId ?? hero.Culture?.StringId ?? "";
            string clanBannerCode = clan?.Banner?.BannerCode ?? hero.ClanBanner?.BannerCode ?? "";
            try
            {
                CharacterObject playerCharacter = CharacterObject.PlayerCharacter;
                if (playerCharacter != null)
                {
                    string playerBattleItems = DescribeEquipment(playerCharacter.Equipment);
                    string playerCivilianItems = DescribeEquipment(playerCharacter.FirstCivilianEquipment);
                    // When the hero's own equipment gives no code, PlayerCharacter's equipment is
                    // used; failures in this block are only logged.
                    if (string.IsNullOrWhiteSpace(battleCode))
                    {
                        battleCode = playerCharacter.Equipment?.CalculateEquipmentCode() ?? "";
                    }

                    if (string.IsNullOrWhiteSpace(civilianCode))
                    {
                        civilianCode = playerCharacter.FirstCivilianEquipment?.CalculateEquipmentCode() ?? "";
                    }

                    DiagnosticLog2.WriteLine("[HERO] CC capture playerChar battleItems=" + playerBattleItems + " civItems=" + playerCivilianItems);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HERO] CC capture playerChar sync failed hero=" + hero.StringId + " error=" + ex.GetType().Name + ": " + ex.Message);
            }

            DiagnosticLog2.WriteLine($"[HERO] CC capture hero battleItems={battleItems} civItems={civilianItems} battleCodeLen={battleCode.Length} civCodeLen={civilianCode.Length}");
            DiagnosticLog2.WriteLine(
                "[CLAN-BOOTSTRAP] CC capture clanId=" + (clan?.StringId ?? "null") + " name=\"" + clanName + "\" " +
                $"culture={clanCultureId} renown={clan?.Renown ?? 0f:F1} influence={clan?.Influence ?? 0f:F1} " +
                $"bannerLen={clanBannerCode.Length}");
            return new HeroCreationDataPacket
            {
                FullName = hero.Name?.ToString() ?? "",
                ShortName = hero.FirstName?.ToString() ?? "",
                IsFemale = hero.IsFemale,
                CultureId = hero.Culture?.StringId ?? "",
                BodyPropertiesXml = hero.BodyProperties.ToString(),
                Age = hero.Age,
                BattleEquipmentCode = battleCode,
                CivilianEquipmentCode = civilianCode,
                BannerCode = hero.ClanBanner?.BannerCode ?? "",
                ClanName = clanName,
                ClanInformalName = clanInformalName,
                ClanCultureId = clanCultureId,
                ClanBannerCode = clanBannerCode,
                ClanRenown = clan?.Renown ?? 0f,
                ClanInfluence = clan?.Influence ?? 0f,
                UnspentAttributePoints = hero.HeroDeveloper?.UnspentAttributePoints ?? 0,
                UnspentFocusPoints = hero.HeroDeveloper?.UnspentFocusPoints ?? 0,
                AttributeIds = attributeIds,
                AttributeValues = attributeValues,
                SkillIds = skillIds,
                SkillValues = skillValues,
                SkillFocuses = skillFocuses
            };
        }

        /// <summary>
        /// Lists item ids from the first 12 equipment slots for logs; null equipment gives "null"
        /// and no items gives "empty".
        /// </summary>
        private static string DescribeEquipment(Equipment equipment)
        {
            if (equipment == null)
            {
                return "null";
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < 12; i++)
            {
                ItemObject item = equipment[i].Item;
                if (item != null)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(",");
                    }

                    builder.Append(item.StringId);
                }
            }

            return builder.Length != 0 ? builder.ToString() : "empty";
        }

        /// <summary>
        /// Applies the stored hero; the flag passed is true only when no usable stored player-state
        /// exists, and the message tells identity-only from full data.
        /// </summary>
        private static void ApplyStoredClientHeroData()
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            if (heroDataBehavior == null)
            {
                return;
            }

            bool hasPlayerState = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>()?.HasUsableStoredPlayerState() ?? false;
            if (heroDataBehavior.ApplyHeroDataToMainHero(!hasPlayerState))
            {
                PublishHostFacingLog(
                    hasPlayerState ? "[BT] Applied stored co-op hero identity." : "[BT] Applied stored co-op hero data.",
                    Colors.Cyan);
            }
        }

        /// <summary>
        /// Activates the slot named in the transfer metadata on the client's own roster with no
        /// lock table and peer -1; failures are only logged.
        /// </summary>
        private static void ApplyClientSelectedCharacterSlotAfterLoad()
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            string slotId = _clientTransferStart.GetValueOrDefault().SelectedCharacterSlotId ?? "";
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return;
            }

            CoopClientCharacterRosterBehavior roster = Campaign.Current.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            if (roster == null)
            {
                DiagnosticLog2.WriteLine("[BT CHARACTER] Client transfer slot activation skipped reason=missing-roster slot=" + slotId);
                return;
            }

            if (roster.TrySelectActiveSlot(slotId, null, -1, out string reason))
            {
                DiagnosticLog2.WriteLine("[BT CHARACTER] Client transfer slot activated slot=" + slotId);
                return;
            }

            DiagnosticLog2.WriteLine("[BT CHARACTER] Client transfer slot activation failed slot=" + slotId + " reason=" + reason);
        }

        /// <summary>
        /// Applies stored player-state, then repairs local marriages whether or not anything was
        /// applied.
        /// </summary>
        private static void ApplyStoredClientPlayerState()
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            CoopClientPlayerStateBehavior playerStateBehavior = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            if (playerStateBehavior == null)
            {
                return;
            }

            if (playerStateBehavior.ApplyPlayerStateToMainHero())
            {
                PublishHostFacingLog("[BT] Applied stored client player state.", Colors.Cyan);
            }

            MarriageClanRepair.RepairClientLocalMarriages("save-transfer-client-player-state");
        }

        private static void RestoreClientQuestsAfterLoadedSave()
        {
            if (!CoopSession.IsClient || Campaign.Current == null)
            {
                return;
            }

            Campaign.Current.GetCampaignBehavior<QuestSyncBehavior>()?.TryRestoreClientQuests();
        }

        /// <summary>
        /// A client handling a fresh-slot transfer always needs a hero. Otherwise a hero is needed
        /// when SessionGate.NeitherFlagSet holds for stored hero data and usable player-state;
        /// reason names what was found.
        /// </summary>
        private static bool RequiresClientHeroCreation(out string reason)
        {
            reason = "";
            if (Campaign.Current == null)
            {
                return false;
            }

            if (CoopSession.IsClient && _clientRequiresHeroCreation)
            {
                reason = "transfer-selected-empty-character-slot";
                return true;
            }

            CoopClientHeroDataBehavior heroDataBehavior = Campaign.Current.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            bool hasHeroData = heroDataBehavior != null && heroDataBehavior.TryGetHeroData(out HeroCreationDataPacket _);
            bool hasPlayerState = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>()?.HasUsableStoredPlayerState() ?? false;
            if (SessionGate.NeitherFlagSet(hasHeroData, hasPlayerState))
            {
                reason = heroDataBehavior == null ? "missing-hero-data-behavior" : "missing-hero-data-and-client-player-state";
                return true;
            }

            reason = hasHeroData ? "hero-data-present" : "legacy-client-player-state-present";
            return false;
        }

        /// <summary>
        /// Host: handles a load ACK from a target of the current epoch. Failures skip a fanout
        /// spectator, fail a spectator shell, or end a gameplay transfer in Error. Successes ready
        /// spectators and replay battles to them; a gameplay client may first be asked for hero
        /// creation; otherwise the full sync is sent, the resync epoch recorded, the target cleared
        /// and play resumes unless a queued peer starts.
        /// </summary>
        private static void ProcessSaveTransferAck(SaveTransferAckPacket ack, int peerId)
        {
            if (ack.TransferEpoch != 0 && ack.TransferEpoch != _hostTransferEpoch)
            {
                DiagnosticLog2.WriteLine($"[BT] Ignored stale save transfer ACK epoch={ack.TransferEpoch} expected={_hostTransferEpoch}");
                return;
            }

            if (!IsFromTransferTarget(peerId, "ack"))
            {
                return;
            }

            // A spectator peer is told apart by the server, since in fanout both the gameplay
            // client and spectators send ACKs.
            bool spectatorPeer = CoopSession.Server?.IsSpectatorPeer(peerId) ?? false;
            if (!ack.Success)
            {
                if (IsSpectatorFanout() && spectatorPeer)
                {
                    CompleteSpectatorResyncWait(
                        peerId,
                        false,
                        string.IsNullOrWhiteSpace(ack.Error) ? "Spectator failed to load the resync save." : ack.Error);
                    CompleteSpectatorResyncWaitIfReady();
                    return;
                }

                if (_hostTargetIsSpectator)
                {
                    FailSpectatorShellTransfer(
                        "spectator-ack-error",
                        string.IsNullOrWhiteSpace(ack.Error) ? "Spectator failed to load save shell." : ack.Error,
                        false);
                    return;
                }

                // A gameplay load failure ends the transfer in Error, releases the slot locks and
                // lets a queued peer start.
                _hostSavePending = false;
                _hostWaitingLoadAck = false;
                ReleaseTargetSlotLocks("client-ack-error");
                CoopSession.State = CoopSessionState.Error;
                LogSaveTransfer(
                    "hostComplete",
                    "host",
                    GetHostTargetRole(),
                    "failed",
                    peerId,
                    _hostTransferMode,
                    _hostTransferEpoch,
                    reason: string.IsNullOrWhiteSpace(ack.Error) ? "client-ack-error" : ack.Error);
                PublishHostFacingLog("[BT] Client failed to load save: " + ack.Error, Colors.Red);
                if (_hostTransferMode == SaveTransferMode.InSessionResync)
                {
                    DiagnosticLog2.WriteLine("[BT RESYNC] Failed epoch=" + _hostTransferEpoch + " reason=client-ack-error message=" + ack.Error);
                }

                CoopSubModule.SetPaused(false, "SaveSync", true);
                _hostTransferMode = SaveTransferMode.InitialJoin;
                ClearTransferTarget();
                TryStartNextQueuedTransfer("client-ack-error");
                return;
            }

            if (IsSpectatorFanout() && spectatorPeer)
            {
                CompleteSpectatorResyncWait(peerId, true, "");
                CompleteSpectatorResyncWaitIfReady();
                return;
            }

            if (_hostTargetIsSpectator)
            {
                // A spectator shell ACK readies the spectator, sends it a read-only full sync and
                // replays any active battle.
                CoopSession.Server?.MarkSpectatorShellReady(peerId);
                CoopCampaignBehavior.SendSpectatorReadOnlyFullSync(peerId, "spectator-save-transfer-ack");
                SpNativeBattleBehavior.ReplayActiveBattleToReadySpectator(peerId);
                CoopSession.State = CoopSessionState.Ready;
                _hostSavePending = false;
                _hostWaitingLoadAck = false;
                DiagnosticLog2.WriteLine("[BT SPECTATOR] Spectator save-transfer ACK accepted; skipped hero creation and sent read-only full sync");
                LogSaveTransfer(
                    "hostComplete",
                    "host",
                    CoopSessionRole.Spectator,
                    "success",
                    peerId,
                    _hostTransferMode,
                    _hostTransferEpoch,
                    reason: "spectator-shell-ready");
                LogRunReady("host", "spectator-ack", _hostTransferMode);
                _hostTransferMode = SaveTransferMode.InitialJoin;
                ClearTransferTarget();
                // If a queued peer starts, the game stays paused for its transfer.
                if (TryStartNextQueuedTransfer("spectator-ack"))
                {
                    return;
                }

                CoopSubModule.SetPaused(false, "SaveSync", true);
                PublishHostFacingLog("[BT] Spectator save shell ready. Resuming game.", Colors.Green);
                BroadcastSessionStatus("Spectator ready. Waiting for live battle");
                return;
            }

            if (CoopSession.IsHost)
            {
                // A hero is still missing: the host pauses for hero creation and asks the client,
                // returning without clearing the pending and ACK-wait flags.
                if (RequiresClientHeroCreation(out string heroReason))
                {
                    // In a fanout this case aborts the whole transfer with a notification to every
                    // target.
                    if (IsSpectatorFanout())
                    {
                        FailHostTransfer(
                            "fanout-hero-creation-required",
                            "Client hero creation was required after the spectator resync transfer; use the client-only resync path first.",
                            true);
                        return;
                    }

                    CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
                    CoopSubModule.SetPaused(true, "HeroCreation", true);
                    SendHeroCreationRequest();
                    DiagnosticLog2.WriteLine("[BT] Requesting client hero creation reason=" + heroReason);
                    PublishHostFacingLog("[BT] Waiting for client hero creation...", Colors.Yellow);
                    return;
                }

                DiagnosticLog2.WriteLine("[BT] Client hero creation skipped reason=" + heroReason);
            }

            CoopSession.State = CoopSessionState.Ready;
            _hostSavePending = false;
            _hostWaitingLoadAck = false;
            bool resync = _hostTransferMode == SaveTransferMode.InSessionResync;
            // In fanout the gameplay client's ACK is only one of several; waiting continues until
            // every spectator has acknowledged or been skipped.
            if (IsSpectatorFanout())
            {
                _hostResyncGameplayClientLoaded = true;
                MarkPeerLoadComplete(peerId);
                if (!CompleteSpectatorResyncWaitIfReady())
                {
                    CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
                    _hostWaitingLoadAck = true;
                    PublishHostFacingLog(
                        $"[BT] Client loaded. Waiting for {_pendingLoadAckPeers.Count} spectator(s). Use the Skip Resync Wait button or press Ctrl+Shift+R.",
                        Colors.Cyan);
                }
                return;
            }

            // A single-target transfer ends with a full campaign sync before the target is
            // cleared.
            CoopCampaignBehavior.SendInitialFullSync("save-transfer-ack");
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                _lastCompletedResyncEpoch = _hostTransferEpoch;
                DiagnosticLog2.WriteLine("[BT RESYNC] Completed epoch=" + _hostTransferEpoch);
            }

            LogSaveTransfer(
                "hostComplete",
                "host",
                CoopSessionRole.GameplayClient,
                "success",
                peerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: resync ? "resync-complete" : "initial-join-complete");
            LogRunReady("host", resync ? "resync-complete" : "client-ack", _hostTransferMode);
            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
            if (TryStartNextQueuedTransfer("client-ack"))
            {
                return;
            }

            CoopSubModule.SetPaused(false, "SaveSync", true);
            PublishHostFacingLog(resync ? "[BT] Resync complete. Resuming game." : "[BT] Client ready. Resuming game.", Colors.Green);
            BroadcastSessionStatus(resync ? "Resync complete. Session ready" : "Session ready");
        }

        /// <summary>
        /// Records one spectator's outcome: an ACK readies and syncs it, a skip only logs; either
        /// way the peer stops being pending.
        /// </summary>
        private static void CompleteSpectatorResyncWait(int peerId, bool acked, string reason)
        {
            if (acked)
            {
                CoopSession.Server?.MarkSpectatorShellReady(peerId);
                CoopCampaignBehavior.SendSpectatorReadOnlyFullSync(peerId, "spectator-resync-ack");
                SpNativeBattleBehavior.ReplayActiveBattleToReadySpectator(peerId);
                DiagnosticLog2.WriteLine("[BT RESYNC] SpectatorAck peerId=" + peerId + " epoch=" + _hostTransferEpoch);
            }
            else
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] SpectatorSkipped peerId=" + peerId + " epoch=" + _hostTransferEpoch + " reason=" + (reason ?? ""));
                PublishHostFacingLog("[BT] Spectator resync skipped peer " + peerId + ": " + reason, Colors.Yellow);
            }

            MarkPeerLoadComplete(peerId);
        }

        private static void MarkPeerLoadComplete(int peerId)
        {
            _pendingLoadAckPeers.Remove(peerId);
            _completedLoadAckPeers.Add(peerId);
        }

        /// <summary>
        /// Finishes a fanout resync once no peer is pending: sends the full sync, records the
        /// epoch, clears the target and resumes unless a queued peer starts. While peers remain it
        /// broadcasts how many and returns false.
        /// </summary>
        private static bool CompleteSpectatorResyncWaitIfReady()
        {
            if (!IsSpectatorFanout())
            {
                return false;
            }

            if (_pendingLoadAckPeers.Count > 0)
            {
                _hostWaitingLoadAck = true;
                BroadcastSessionStatus($"Host resync waiting for {_pendingLoadAckPeers.Count} peer(s) to load");
                return false;
            }

            CoopSession.State = CoopSessionState.Ready;
            _hostSavePending = false;
            _hostWaitingLoadAck = false;
            CoopCampaignBehavior.SendInitialFullSync("save-transfer-fanout-ack");
            _lastCompletedResyncEpoch = _hostTransferEpoch;
            DiagnosticLog2.WriteLine("[BT RESYNC] Completed epoch=" + _hostTransferEpoch + " spectators=" + _hostSpectatorTargets.Length);
            LogSaveTransfer(
                "hostComplete",
                "host",
                CoopSessionRole.GameplayClient,
                "success",
                _hostTargetPeerId,
                _hostTransferMode,
                _hostTransferEpoch,
                reason: "resync-fanout-complete");
            LogRunReady("host", "resync-fanout-complete", _hostTransferMode);
            _hostTransferMode = SaveTransferMode.InitialJoin;
            ClearTransferTarget();
            if (TryStartNextQueuedTransfer("client-spectator-resync-ack"))
            {
                return true;
            }

            CoopSubModule.SetPaused(false, "SaveSync", true);
            PublishHostFacingLog("[BT] Resync complete. Client and spectators ready. Resuming game.", Colors.Green);
            BroadcastSessionStatus("Resync complete. Session ready");
            return true;
        }

        /// <summary>
        /// Handles an error packet on either side. A nonzero epoch must match the local epoch. A
        /// client receiving a busy error during an active flow ignores it, otherwise rearms the
        /// request after BusySaveRetryDelaySeconds. The host skips fanout spectators, fails
        /// spectator shells and fails gameplay transfers; other errors put a client into Error.
        /// </summary>
        private static void ProcessSaveTransferError(SaveTransferErrorPacket error, int peerId)
        {
            if (error.TransferEpoch != 0)
            {
                int expectedEpoch = CoopSession.IsHost ? _hostTransferEpoch : _clientTransferEpoch;
                if (error.TransferEpoch != expectedEpoch)
                {
                    DiagnosticLog2.WriteLine($"[BT] Ignored stale save transfer error epoch={error.TransferEpoch} expected={expectedEpoch}");
                    return;
                }
            }

            if (CoopSession.IsHost && !IsFromTransferTarget(peerId, "error"))
            {
                return;
            }

            if (CoopSession.IsClient && SaveTransferGuard.IsBusyError(error))
            {
                // When AllClear does not report the receive, start, load and ACK flags as clear,
                // the busy error is ignored and no request is resent.
                if (!SaveTransferGuard.AllClear(_clientReceiving, _clientTransferStart.HasValue, _clientLoadStarted, _clientReadyAckPending))
                {
                    _clientSaveRequested = true;
                    DiagnosticLog2.WriteLine(
                        "[BT JOIN] Ignored retryable save transfer busy error during active client flow " +
                        $"transferActive={_clientReceiving} transferStarted={_clientTransferStart.HasValue} " +
                        $"loadStarted={_clientLoadStarted} readyAckPending={_clientReadyAckPending} " +
                        "message=" + error.Error);
                    return;
                }

                _clientSaveRequested = false;
                _clientReceiving = false;
                _clientLoadStarted = false;
                _clientReadyAckPending = false;
                _clientHeroCreationRequestPending = false;
                _clientHeroCreationScheduled = false;
                // The retry time makes TickClientSend hold the next request for two seconds.
                _clientSaveRequestRetryUtc = DateTime.UtcNow.AddSeconds(BusySaveRetryDelaySeconds);
                _clientNextProgressLogUtc = DateTime.MinValue;
                CoopSession.SharedSaveMode = true;
                CoopSession.State = CoopSessionState.Client_WaitingSave;
                PublishHostFacingLog("[BT] Save transfer busy; retrying shortly. " + error.Error, Colors.Yellow);
                DiagnosticLog2.WriteLine($"[BT JOIN] Retryable save transfer busy error accepted; request rearmed delaySeconds={BusySaveRetryDelaySeconds:F1} message={error.Error}");
                return;
            }

            if (CoopSession.IsHost && IsSpectatorFanout())
            {
                if (CoopSession.Server?.IsSpectatorPeer(peerId) ?? false)
                {
                    CompleteSpectatorResyncWait(
                        peerId,
                        false,
                        string.IsNullOrWhiteSpace(error.Error) ? "Spectator reported a resync transfer error." : error.Error);
                    CompleteSpectatorResyncWaitIfReady();
                    return;
                }
            }

            if (CoopSession.IsHost && _hostTargetIsSpectator)
            {
                FailSpectatorShellTransfer(
                    "spectator-transfer-error-peer-" + peerId,
                    string.IsNullOrWhiteSpace(error.Error) ? "Spectator reported a save shell transfer error." : error.Error,
                    false);
                return;
            }

            // Error is set before branching so both roles end in it, although FailHostTransfer
            // sets it again.
            CoopSession.State = CoopSessionState.Error;
            if (CoopSession.IsHost)
            {
                _hostWaitingLoadAck = false;
                _hostNextProgressLogUtc = DateTime.MinValue;
                FailHostTransfer(
                    "client-transfer-error-peer-" + peerId,
                    string.IsNullOrWhiteSpace(error.Error) ? "Client reported a save transfer error." : error.Error,
                    false);
                return;
            }
            else if (CoopSession.IsClient)
            {
                _clientNextProgressLogUtc = DateTime.MinValue;
            }

            PublishHostFacingLog("[BT] Save transfer error: " + error.Error, Colors.Red);
            LogSaveTransfer(
                "failed",
                CoopSession.IsHost ? "host" : "client",
                CoopSession.IsHost ? GetHostTargetRole() : GetClientRole(),
                "failed",
                peerId,
                CoopSession.IsHost ? _hostTransferMode : _clientTransferMode,
                CoopSession.IsHost ? _hostTransferEpoch : _clientTransferEpoch,
                reason: error.Error);
            if (CoopSession.IsHost && _hostTransferMode == SaveTransferMode.InSessionResync ||
                CoopSession.IsClient && _clientTransferMode == SaveTransferMode.InSessionResync)
            {
                DiagnosticLog2.WriteLine(
                    "[BT RESYNC] Failed epoch=" + (CoopSession.IsHost ? _hostTransferEpoch : _clientTransferEpoch) + " " +
                    "reason=transfer-error message=" + error.Error);
            }
        }

        /// <summary>
        /// Clients accept everything; the host accepts fanout targets, otherwise only the single
        /// target, and logs every ignored sender.
        /// </summary>
        private static bool IsFromTransferTarget(int peerId, string kind)
        {
            if (!CoopSession.IsHost)
            {
                return true;
            }

            if (IsSpectatorFanout() && GetTransferTargetPeerIds().Contains(peerId))
            {
                return true;
            }

            if (_hostTargetPeerId == -1)
            {
                DiagnosticLog2.WriteLine($"[BT] Ignored save transfer {kind} from peerId={peerId} reason=no-active-target");
                return false;
            }

            if (peerId == _hostTargetPeerId)
            {
                return true;
            }

            DiagnosticLog2.WriteLine(
                $"[BT] Ignored save transfer {kind} from non-target peerId={peerId} " +
                $"targetPeer={_hostTargetPeerId} targetSpectator={_hostTargetIsSpectator}");
            return false;
        }

        /// <summary>
        /// The ACK always carries an empty UniqueGameId and the client's current epoch.
        /// </summary>
        private static void SendClientAck(bool success, string error)
        {
            SaveTransferAckPacket ack = new SaveTransferAckPacket
            {
                Success = success,
                UniqueGameId = "",
                Error = error ?? "",
                TransferEpoch = _clientTransferEpoch
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSaveTransferAck(ack));
            LogSaveTransfer(
                "clientAck",
                "client",
                GetClientRole(),
                success ? "success" : "failed",
                -1,
                _clientTransferMode,
                _clientTransferEpoch,
                _clientRequiresHeroCreation,
                reason: success ? "load-complete" : error);
            // Run-ready telemetry is recorded only when the ACK is sent from the Ready state.
            if (success && CoopSession.State == CoopSessionState.Ready)
            {
                LogRunReady("client", "client-ack", _clientTransferMode);
            }

            if (_clientTransferMode == SaveTransferMode.InSessionResync && success)
            {
                DiagnosticLog2.WriteLine("[BT RESYNC] ClientAck epoch=" + _clientTransferEpoch);
            }
        }

        /// <summary>
        /// Tells the host the transfer failed, enters Error and shows the message.
        /// </summary>
        private static void FailClientTransfer(string message)
        {
            SaveTransferErrorPacket error = new SaveTransferErrorPacket
            {
                Error = message ?? "",
                TransferEpoch = _clientTransferEpoch
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSaveTransferError(error));
            CoopSession.State = CoopSessionState.Error;
            _clientNextProgressLogUtc = DateTime.MinValue;
            LogSaveTransfer(
                "failed",
                "client",
                GetClientRole(),
                "failed",
                -1,
                _clientTransferMode,
                _clientTransferEpoch,
                reason: message);
            PublishHostFacingLog("[BT] Save transfer error: " + message, Colors.Red);
        }

        /// <summary>
        /// The state goes out as its byte value along with the current host epoch.
        /// </summary>
        private static void BroadcastSessionStatus(string message)
        {
            SessionStatusPacket status = new SessionStatusPacket
            {
                State = (byte)CoopSession.State,
                Message = message ?? "",
                TransferEpoch = _hostTransferEpoch
            };
            CoopSession.Server?.BroadcastRawReliableOrdered(PacketSerializer.SerializeSessionStatus(status));
        }

        /// <summary>
        /// Peer -1 is skipped.
        /// </summary>
        private static void SendSessionStatusToPeer(int peerId, string message)
        {
            if (peerId == -1)
            {
                return;
            }

            SessionStatusPacket status = new SessionStatusPacket
            {
                State = (byte)CoopSession.State,
                Message = message ?? "",
                TransferEpoch = _hostTransferEpoch
            };
            CoopSession.Server?.SendToPeerReliableOrdered(peerId, PacketSerializer.SerializeSessionStatus(status));
        }

        /// <summary>
        /// Logs the queue, shows and broadcasts a summary, then tells each queued peer its own
        /// position. Example: peers 7 and 9 waiting behind an active join give order
        /// 1:7:spectator,2:9:spectator and the messages "position 1 of 2" and "position 2 of 2".
        /// </summary>
        private static void PublishJoinQueueStatus(string source, string action)
        {
            JoinQueueEntry[] entries = _joinQueue.ToArray();
            int waiting = entries.Length;
            bool active = HasActiveInitialJoinTransfer();
            string order = waiting == 0
                ? "<empty>"
                : string.Join(",", entries.Select((entry, index) =>
                    string.Format("{0}:{1}:{2}", index + 1, entry.GetPeerId(), entry.GetSpectatorFlag() ? "spectator" : "client")));
            DiagnosticLog2.WriteLine(
                "[BT JOIN QUEUE] Status source=" + source + " action=" + action + " " +
                "active=" + (active ? 1 : 0) + " activePeer=" + DescribeActiveTransfer() + " " +
                "waiting=" + waiting + " order=" + order);
            string activeText = active ? "1 active transfer" : "0 active transfers";
            string status = $"Join queue: {activeText}, {waiting} waiting.";
            PublishHostFacingLog("[BT] " + status, Colors.Cyan);
            BroadcastSessionStatus(status);
            for (int i = 0; i < entries.Length; i++)
            {
                int position = i + 1;
                SendSessionStatusToPeer(
                    entries[i].GetPeerId(),
                    $"Join queue: you are position {position} of {waiting} waiting ({activeText}).");
            }
        }

        /// <summary>
        /// Counts as active only for an initial join with a target and any stage from pending
        /// through waiting for slot or ACK; resyncs never count.
        /// </summary>
        private static bool HasActiveInitialJoinTransfer()
        {
            return _hostTransferMode == SaveTransferMode.InitialJoin &&
                _hostTargetPeerId != -1 &&
                (_hostSavePending || _hostCaptureInProgress || _hostSendingSave || _hostWaitingLoadAck || _hostWaitingCharacterSlot);
        }

        private static string DescribeActiveTransfer()
        {
            if (!HasActiveInitialJoinTransfer())
            {
                return "none";
            }

            return _hostTargetPeerId + ":" + (_hostTargetIsSpectator ? "spectator" : "client");
        }

        /// <summary>
        /// Strips ghost parties before a capture; in a resync the remote projection is also reset
        /// using the cleanup counts.
        /// </summary>
        private static void CleanupGhostPartiesBeforeSave()
        {
            CleanupCounts counts = GhostPartyCleaner.StripGhostParties("save-transfer");
            if (_hostTransferMode == SaveTransferMode.InSessionResync)
            {
                CoopCampaignBehavior.Instance?.ResetRemoteProjectionAfterSaveTransferCleanup("save-transfer-resync", counts);
            }
        }

        /// <summary>
        /// Asks the client to drop queued incoming packets, passing IsClanIdentityPacket as the
        /// filter; logs only when something was dropped.
        /// </summary>
        private static void DropQueuedClientPackets(string source)
        {
            int preserved = 0;
            int dropped = CoopSession.Client?.DropQueuedIncomingPackets(IsClanIdentityPacket, out preserved) ?? 0;
            if (dropped <= 0)
            {
                return;
            }

            DiagnosticLog2.WriteLine(
                "[BT] Dropped queued client campaign packets source=" + source + " " +
                $"state={CoopSession.State} epoch={_clientTransferEpoch} dropped={dropped} preserved={preserved}");
        }

        /// <summary>
        /// Entry point for dropping queued packets by role; does nothing unless a transfer is busy.
        /// </summary>
        internal static void DropQueuedPacketsForRole(string source)
        {
            if (!IsSessionTransferBusy())
            {
                return;
            }

            if (CoopSession.IsHost)
            {
                DropQueuedHostPackets(source);
                return;
            }

            if (CoopSession.IsClient)
            {
                DropQueuedClientPackets(source);
            }
        }

        private static void DropQueuedHostPackets(string source)
        {
            int preserved = 0;
            int dropped = CoopSession.Server?.DropQueuedIncomingPackets(IsClanIdentityPacket, out preserved) ?? 0;
            if (dropped <= 0)
            {
                return;
            }

            DiagnosticLog2.WriteLine(
                "[BT] Dropped queued host campaign packets source=" + source + " " +
                $"state={CoopSession.State} epoch={_hostTransferEpoch} dropped={dropped} preserved={preserved}");
        }

        /// <summary>
        /// Matches non-empty envelopes whose type is PlayerClanIdentity.
        /// </summary>
        private static bool IsClanIdentityPacket(NetworkEnvelope envelope)
        {
            return envelope.Data != null &&
                envelope.Data.Length != 0 &&
                PacketSerializer.Dispatch(envelope.Data) == PacketType.PlayerClanIdentity;
        }

        /// <summary>
        /// Returns true with a message when the host's own hero or party is in an encounter, map
        /// event, army, captivity, fugitive state, siege or raid; both resync and transfer
        /// preflights use it.
        /// </summary>
        private static bool TryGetLocalResyncBlocker(out string message)
        {
            message = "";
            Hero hero = Hero.MainHero;
            MobileParty party = MobileParty.MainParty;
            if (PlayerEncounter.Current != null)
            {
                message = "Cannot resync during a player encounter.";
                return true;
            }

            if (MapEvent.PlayerMapEvent != null || party?.MapEvent != null)
            {
                message = "Cannot resync during a map event or battle.";
                return true;
            }

            if (party?.Army != null)
            {
                message = "Cannot resync while the player party is in an army.";
                return true;
            }

            if (hero?.IsPrisoner == true || hero?.PartyBelongedToAsPrisoner != null)
            {
                message = "Cannot resync while the player is captive.";
                return true;
            }

            if (hero?.IsFugitive == true)
            {
                message = "Cannot resync while the player is fugitive.";
                return true;
            }

            if (party?.BesiegerCamp != null ||
                party?.CurrentSettlement?.SiegeEvent != null ||
                party != null && party.CurrentSettlement?.IsUnderRaid == true)
            {
                message = "Cannot resync during a siege or raid.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the same kinds of checks to the client's reported state; each reason includes
        /// the reported id when one is present.
        /// </summary>
        private static bool TryGetClientStateBlocker(ClientPlayerStateDataPacket stateData, out string reason)
        {
            if (stateData.ActiveEncounter)
            {
                reason = string.IsNullOrWhiteSpace(stateData.ActiveEncounterId)
                    ? "active encounter"
                    : "active encounter " + stateData.ActiveEncounterId;
                return true;
            }

            if (stateData.ActiveMapEvent)
            {
                reason = string.IsNullOrWhiteSpace(stateData.ActiveMapEventId)
                    ? "active map event"
                    : "active map event " + stateData.ActiveMapEventId;
                return true;
            }

            if (stateData.InArmy)
            {
                reason = string.IsNullOrWhiteSpace(stateData.ArmyLeaderPartyId)
                    ? "in army"
                    : "in army led by " + stateData.ArmyLeaderPartyId;
                return true;
            }

            if (stateData.IsPrisoner || stateData.UnsupportedDueToCaptivity)
            {
                reason = string.IsNullOrWhiteSpace(stateData.PrisonerPartyId)
                    ? "captive"
                    : "captive in " + stateData.PrisonerPartyId;
                return true;
            }

            if (stateData.IsFugitive)
            {
                reason = "fugitive";
                return true;
            }

            if (stateData.InSiegeOrRaid)
            {
                reason = string.IsNullOrWhiteSpace(stateData.SiegeOrRaidSettlementId)
                    ? "active siege or raid"
                    : "active siege or raid at " + stateData.SiegeOrRaidSettlementId;
                return true;
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Reads UniqueGameId from the metadata at the start of the save bytes; any exception is
        /// logged and gives an empty string.
        /// </summary>
        private static string ReadUniqueGameId(byte[] saveData)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(saveData))
                {
                    return TaleWorlds.SaveSystem.MetaData.Deserialize(stream)?["UniqueGameId"] ?? "";
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[BT] Save transfer UniqueGameId metadata read failed bytes=" + (saveData != null ? saveData.Length : 0) + " " +
                    "error=" + ex.GetType().Name + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Client: records the accepted role and aligns the requested role with it. The save
        /// request is rearmed so TickClientSend sends it once the frontend is ready; spectators
        /// also reset the readiness timers.
        /// </summary>
        private static void ProcessSessionRoleAccepted(SessionRoleAcceptedPacket accepted)
        {
            CoopSession.AcceptedSessionRole = accepted.Role;
            CoopSession.RequestedSessionRole = accepted.Role == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogOnceEvent(
                "RoleResult",
                string.Format("client|{0}|accepted", accepted.Role),
                new[]
                {
                    TelemetryLog.CreateField("side", "client"),
                    TelemetryLog.CreateField("requestedRole", CoopSession.RequestedSessionRole),
                    TelemetryLog.CreateField("resultRole", accepted.Role),
                    TelemetryLog.CreateField("accepted", true),
                    TelemetryLog.CreateField("reason", "accepted"),
                    TelemetryLog.CreateField("state", CoopSession.State),
                    TelemetryLog.CreateField("sharedSaveMode", CoopSession.SharedSaveMode)
                }));
            if (accepted.Role == CoopSessionRole.Spectator)
            {
                PublishHostFacingLog("[BT] " + accepted.Message, Colors.Cyan);
                _clientSaveRequested = false;
                _clientSaveRequestWaitStartUtc = DateTime.MinValue;
                _clientNextSaveRequestLogUtc = DateTime.MinValue;
                CoopSession.SharedSaveMode = true;
                CoopSession.State = CoopSessionState.Client_WaitingSave;
                DiagnosticLog2.WriteLine("[BT SPECTATOR] Role accepted; waiting for frontend before spectator mission shell request");
                return;
            }

            PublishHostFacingLog("[BT] " + accepted.Message, Colors.Cyan);
            _clientSaveRequested = false;
            CoopSession.SharedSaveMode = true;
            CoopSession.State = CoopSessionState.Client_WaitingSave;
            DiagnosticLog2.WriteLine("[BT SESSION ROLE] Gameplay client role accepted");
        }

        /// <summary>
        /// Clearing the accepted role makes the readiness check's role comparison fail, so
        /// TickClientSend does not send a save request.
        /// </summary>
        private static void ProcessSessionRoleRejected(SessionRoleRejectedPacket rejected)
        {
            CoopSession.AcceptedSessionRole = CoopSessionRole.Unknown;
            CoopSession.State = CoopSessionState.Error;
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogOnceEvent(
                "RoleResult",
                string.Format("client|{0}|rejected|{1}", rejected.Role, NormalizeReason(rejected.Reason)),
                new[]
                {
                    TelemetryLog.CreateField("side", "client"),
                    TelemetryLog.CreateField("requestedRole", CoopSession.RequestedSessionRole),
                    TelemetryLog.CreateField("resultRole", rejected.Role),
                    TelemetryLog.CreateField("accepted", false),
                    TelemetryLog.CreateField("reason", NormalizeReason(rejected.Reason)),
                    TelemetryLog.CreateField("state", CoopSession.State),
                    TelemetryLog.CreateField("sharedSaveMode", CoopSession.SharedSaveMode)
                }));
            PublishHostFacingLog("[BT] Connection rejected: " + rejected.Reason, Colors.Red);
            DiagnosticLog2.WriteLine($"[BT SESSION ROLE] Role rejected role={rejected.Role} reason={rejected.Reason}");
        }

        /// <summary>
        /// Turns free text into a short telemetry key: four known phrase pairs map to fixed keys,
        /// anything else becomes lowercase letters and digits joined by single hyphens. Example:
        /// "Bad handshake!" becomes bad-handshake.
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "none";
            }

            string lowered = reason.Trim().ToLowerInvariant();
            if (lowered.Contains("gameplay client") && lowered.Contains("already"))
            {
                return "gameplay-slot-full";
            }

            if (lowered.Contains("spectator") && lowered.Contains("full"))
            {
                return "spectator-slots-full";
            }

            if (lowered.Contains("unknown") && lowered.Contains("role"))
            {
                return "unknown-role";
            }

            if (lowered.Contains("locked"))
            {
                return "role-locked";
            }

            // A run of other characters collapses into one hyphen, and leading or trailing hyphens
            // are trimmed at the end.
            StringBuilder builder = new StringBuilder(lowered.Length);
            foreach (char character in lowered)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(character);
                }
                else if (builder.Length == 0 || builder[builder.Length - 1] != '-')
                {
                    builder.Append('-');
                }
            }

            return builder.ToString().Trim('-');
        }

        private static CoopSessionRole GetHostTargetRole()
        {
            return _hostTargetIsSpectator ? CoopSessionRole.Spectator : CoopSessionRole.GameplayClient;
        }

        /// <summary>
        /// The spectator flag wins, then an accepted role, then the requested role.
        /// </summary>
        private static CoopSessionRole GetClientRole()
        {
            if (CoopSession.IsSpectator)
            {
                return CoopSessionRole.Spectator;
            }

            if (CoopSession.AcceptedSessionRole != CoopSessionRole.Unknown)
            {
                return CoopSession.AcceptedSessionRole;
            }

            return CoopSession.RequestedSessionRole != CoopSessionRole.Spectator
                ? CoopSessionRole.GameplayClient
                : CoopSessionRole.Spectator;
        }

        /// <summary>
        /// Emits a once-only telemetry event keyed by every argument, so identical reports are
        /// deduplicated. Optional fields are added only when given: peerId after result, the others
        /// just before reason.
        /// </summary>
        private static void LogSaveTransfer(
            string stage,
            string side,
            CoopSessionRole role,
            string result,
            int peerId = -1,
            SaveTransferMode? mode = null,
            int epoch = 0,
            bool? requiresHeroCreation = null,
            int? chunkCount = null,
            int? totalBytes = null,
            string reason = "")
        {
            TelemetryLog.SafeInvoke(() =>
            {
                string normalizedReason = NormalizeReason(reason);
                string key = string.Join("|", new object[]
                {
                    stage ?? "",
                    side ?? "",
                    role,
                    result ?? "",
                    peerId,
                    mode.HasValue ? mode.Value.ToString() : "",
                    epoch,
                    requiresHeroCreation.HasValue ? (requiresHeroCreation.Value ? "1" : "0") : "",
                    chunkCount.HasValue ? chunkCount.Value.ToString(CultureInfo.InvariantCulture) : "",
                    totalBytes.HasValue ? totalBytes.Value.ToString(CultureInfo.InvariantCulture) : "",
                    normalizedReason
                });
                List<KeyValuePair<string, object>> fields = new List<KeyValuePair<string, object>>
                {
                    TelemetryLog.CreateField("stage", stage),
                    TelemetryLog.CreateField("side", side),
                    TelemetryLog.CreateField("role", role),
                    TelemetryLog.CreateField("result", result),
                    TelemetryLog.CreateField("mode", mode),
                    TelemetryLog.CreateField("epoch", epoch),
                    TelemetryLog.CreateField("reason", normalizedReason)
                };
                if (peerId != -1)
                {
                    // Index 4 places peerId right after result. Example order with a peer and a
                    // chunk count: stage, side, role, result, peerId, mode, epoch, chunkCount,
                    // reason.
                    fields.Insert(4, TelemetryLog.CreateField("peerId", peerId));
                }

                if (requiresHeroCreation.HasValue)
                {
                    fields.Insert(fields.Count - 1, TelemetryLog.CreateField("requiresHeroCreation", requiresHeroCreation.Value));
                }

                if (chunkCount.HasValue)
                {
                    fields.Insert(fields.Count - 1, TelemetryLog.CreateField("chunkCount", chunkCount.Value));
                }

                if (totalBytes.HasValue)
                {
                    fields.Insert(fields.Count - 1, TelemetryLog.CreateField("totalBytes", totalBytes.Value));
                }

                TelemetryLog.LogOnceEvent("SaveTransfer", key, fields.ToArray());
            });
        }

        /// <summary>
        /// Once-only ready event keyed by side, role, state, transport, shared mode, peer counts
        /// per role, mode and reason; the host always reports its role as GameplayClient.
        /// </summary>
        private static void LogRunReady(string side, string source, SaveTransferMode? mode)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                int gameplayClients = 0;
                int spectators = 0;
                int readySpectators = 0;
                CoopServer server = CoopSession.Server;
                if (server != null)
                {
                    server.CountPeersByRole(out gameplayClients, out spectators, out readySpectators);
                }

                CoopSessionRole role = CoopSession.IsHost ? CoopSessionRole.GameplayClient : GetClientRole();
                string normalizedReason = NormalizeReason(source);
                string key = string.Join("|", new object[]
                {
                    side ?? "",
                    role,
                    CoopSession.State,
                    CoopSession.ActiveTransport,
                    CoopSession.SharedSaveMode ? "1" : "0",
                    gameplayClients,
                    spectators,
                    readySpectators,
                    mode.HasValue ? mode.Value.ToString() : "",
                    normalizedReason
                });
                TelemetryLog.LogOnceEvent("RunReady", key, new[]
                {
                    TelemetryLog.CreateField("side", side),
                    TelemetryLog.CreateField("role", role),
                    TelemetryLog.CreateField("state", CoopSession.State),
                    TelemetryLog.CreateField("transport", CoopSession.ActiveTransport),
                    TelemetryLog.CreateField("sharedSaveMode", CoopSession.SharedSaveMode),
                    TelemetryLog.CreateField("gameplayClients", gameplayClients),
                    TelemetryLog.CreateField("spectators", spectators),
                    TelemetryLog.CreateField("readySpectators", readySpectators),
                    TelemetryLog.CreateField("transferMode", mode),
                    TelemetryLog.CreateField("reason", normalizedReason)
                });
            });
        }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters; the client compares it ignoring case.
        /// </summary>
        private static string ComputeSha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// On a client in character creation, messages go only to the log so nothing is drawn over
        /// the creation screen.
        /// </summary>
        private static void PublishHostFacingLog(string message, Color color)
        {
            if (CoopSession.IsClient &&
                (_clientHeroCreationActive || GameStateManager.Current?.ActiveState is CharacterCreationState))
            {
                DiagnosticLog2.WriteLine(message + " display=suppressed-character-creation");
                return;
            }

            InformationManager.DisplayMessage(new InformationMessage(message, color));
            DiagnosticLog2.WriteLine(message);
        }

        /// <summary>
        /// Queue record of a waiting peer and whether it joined as a spectator.
        /// </summary>
        private readonly struct JoinQueueEntry
        {
            private readonly int _peerId;
            private readonly bool _spectator;

            public JoinQueueEntry(int peerId, bool spectator)
            {
                _peerId = peerId;
                _spectator = spectator;
            }

            public int GetPeerId()
            {
                return _peerId;
            }

            public bool GetSpectatorFlag()
            {
                return _spectator;
            }
        }

        /// <summary>
        /// Snapshot taken by StartClientHeroCreation and consumed by RestoreClientHeroBaseline.
        /// </summary>
        private struct HeroBaseline
        {
            public CampaignVec2 Position;
            public Settlement BaselineSettlement;
            public float Renown;
            public CultureObject Culture;
            public TextObject ClanName;
            public TextObject ClanInformalName;
            public Settlement HomeSettlement;
            public Settlement InitialHomeSettlement;
            public Settlement MidSettlement;
        }
    }
}
