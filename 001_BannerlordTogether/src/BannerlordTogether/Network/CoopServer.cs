/*
 * Runs the host side of a co-op session. Clients reach it either over a LiteNetLib UDP socket or
 * over a Steam P2P relay listen socket, and the first transport that accepts a client locks
 * CoopSession.ActiveTransport so the other transport turns clients away. Each connection becomes a
 * PeerSession in _clients. It can send nothing but a SessionRoleHello until HandleSessionRoleHello
 * accepts it as the single gameplay client or as one of up to 32 spectators. Outgoing packets pass
 * through the battle gate, the spectator routing policy and the spectator scene gate, then go to a
 * NetPeer or a Steam connection. Reliable Steam traffic waits in per-peer queues that Poll drains
 * in bounded batches. Spectators whose transport has died are pruned whenever spectator id lists
 * are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Packets;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using LiteNetLib;
using LiteNetLib.Utils;
using Spectating;
using Steamworks;
using TestCommands;

namespace BannerlordTogether.Network
{
    /// <summary>
    /// Members used here but not declared in this class (_netManager, EnqueuePacket,
    /// EnqueueReceivedPacket, EnqueueNotification, base Poll) come from CoopNetworkBase, because
    /// the class is not partial.
    /// </summary>
    public class CoopServer : CoopNetworkBase
    {
        /// <summary>
        /// Start binds LiteNetLib to this UDP port. The Steam relay listen socket does not use it;
        /// it is created on virtual port 0.
        /// </summary>
        private const int HostPort = 47770;
        /// <summary>
        /// HandleSessionRoleHello rejects a spectator hello once 32 other spectators are counted.
        /// The requester itself is left out of that count.
        /// </summary>
        private const int MaxSpectators = 32;
        /// <summary>
        /// Holds all connected peers under either transport. Direct peers are keyed by NetPeer.Id
        /// and relay peers by ids from CreateSteamRelayClientHandleLocked, so both id spaces share
        /// one dictionary. It is not guarded by _steamRelayGate.
        /// </summary>
        private readonly ConcurrentDictionary<int, PeerSession> _clients = new();
        /// <summary>
        /// Guards the four Steam dictionaries below and the reset of the handle counter. Every read
        /// or write of those dictionaries in this class happens inside lock on this object.
        /// </summary>
        private readonly object _steamRelayGate = new object();
        /// <summary>
        /// This map and the next are kept in step. GetOrCreateSteamRelayClient adds both entries,
        /// and TryRemoveSteamRelayClient and RemoveSteamRelayClientByPeerId remove both, so a peer
        /// id and its raw connection handle always map to each other.
        /// </summary>
        private readonly Dictionary<int, HSteamNetConnection> _steamRelayClientsByPeerId = new();
        private readonly Dictionary<uint, int> _steamRelayPeerIdsByConnection = new();
        /// <summary>
        /// A queue exists for every relay peer from the moment it is created.
        /// HasSteamRelayReliableSendCapacity and the enqueue path treat a missing queue as a
        /// disconnected peer.
        /// </summary>
        private readonly Dictionary<int, PeerSendQueue> _steamReliableSendQueuesByPeerId = new();
        /// <summary>
        /// Stores the earliest time at which the next health line may be logged for a peer, not the
        /// time of the last one.
        /// </summary>
        private readonly Dictionary<int, DateTime> _steamQueueHealthLoggedAt = new();
        /// <summary>
        /// Dedupe set for the suppression log line. A key is added once per battle, peer, packet
        /// type and reason, so each such combination is logged only once.
        /// </summary>
        private readonly HashSet<string> _spNativeBattleSpectatorAdmissionSuppressed = new();
        /// <summary>
        /// Tab-separated counts of suppressed host-to-spectator packets, read and removed by
        /// DrainSuppressionSummary. When it grows past 512 entries, both this and the dedupe set
        /// are wiped.
        /// </summary>
        private readonly Dictionary<string, int> _spNativeBattleSpectatorAdmissionSuppressCounts = new();
        private readonly SpectatorCadenceGate _spectatorCadenceGate = new SpectatorCadenceGate();
        private static readonly TimeSpan SteamReliableBackpressureLogInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SteamQueueHealthLogInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SteamRelaySpBattleThrottleDuration = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan SteamRelaySpBattleThrottleLogInterval = TimeSpan.FromSeconds(5);
        internal static readonly TimeSpan SpectatorStaleThreshold = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Pushed 10 seconds ahead every time Steam answers LimitExceeded during a single-player
        /// native battle. IsSteamRelayBattleThrottleActive simply compares the current time against
        /// it.
        /// </summary>
        private DateTime _steamRelaySpBattlePressureUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Like _steamQueueHealthLoggedAt, this holds the next time a throttle line may be logged,
        /// not the last time one was.
        /// </summary>
        private DateTime _steamRelaySpBattleThrottleLastLoggedAt = DateTime.MinValue;
        /// <summary>
        /// Stamped on world snapshots with a pre-increment, so the first snapshot carries 1.
        /// </summary>
        private uint _seq;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment yields peer id 0. ClearSteamRelayClients
        /// puts it back to -1.
        /// </summary>
        private int _steamRelayClientHandleCounter = -1;
        private HSteamListenSocket _steamRelayListenSocket;
        private Callback<SteamNetConnectionStatusChangedCallback_t>? _steamRelayConnectionStatusChanged;

        /// <summary>
        /// The listen socket handle is 0 both in the default struct and after StopSteamRelay or a
        /// failed start, so a non-zero handle means the socket is live.
        /// </summary>
        public bool IsSteamRelayReady => _steamRelayListenSocket.m_HSteamListenSocket != 0;
        /// <summary>
        /// Counts relay peers from the moment they are mapped at accept time, which is before they
        /// send a role hello.
        /// </summary>
        public bool IsSteamRelayConnected
        {
            get
            {
                lock (_steamRelayGate)
                {
                    return _steamRelayClientsByPeerId.Count > 0;
                }
            }
        }
        public bool HasConnectedClient => _clients.Count > 0;
        public int ConnectedPeerCount => _clients.Count;
        /// <summary>
        /// Returns an ascending snapshot of every key, including peers that have not yet been
        /// accepted for a role.
        /// </summary>
        public int[] ConnectedPeerIds => _clients.Keys.OrderBy(id => id).ToArray();
        public int[] GameplayPeerIds =>
            _clients.Values.Where(x => x.IsGameplayClient()).Select(x => x.GetPeerId()).OrderBy(id => id).ToArray();

        /// <summary>
        /// Takes one Values snapshot and counts all three groups from it without pruning. Telemetry
        /// counts can therefore still include spectators whose transport is already down.
        /// </summary>
        internal void CountPeersByRole(out int gameplayCount, out int spectatorCount, out int readySpectatorCount)
        {
            var clients = _clients.Values;
            gameplayCount = clients.Count(x => x.IsGameplayClient());
            spectatorCount = clients.Count(x => x.IsSpectator());
            readySpectatorCount = clients.Count(x => x.IsSpectatorReady());
        }

        /// <summary>
        /// Reading this property prunes spectators with a dead transport as a side effect. It can
        /// remove sessions, clear their Steam mappings and emit telemetry.
        /// </summary>
        public int[] SpectatorPeerIds => GetSpectatorPeerIds(false, "spectator-snapshot");
        /// <summary>
        /// Also prunes before listing. Every broadcast to spectators reads it, so each broadcast
        /// also prunes.
        /// </summary>
        public int[] ReadySpectatorPeerIds => GetSpectatorPeerIds(true, "ready-spectator-snapshot");
        public bool HasGameplayClient => _clients.Values.Any(x => x.IsGameplayClient());
        /// <summary>
        /// Goes through SpectatorPeerIds, so this check prunes as well.
        /// </summary>
        public bool HasSpectators => SpectatorPeerIds.Length > 0;
        public bool HasReadySpectators => ReadySpectatorPeerIds.Length > 0;

        /// <summary>
        /// Only checks the transport; a spectator with a dead transport gives false here but is not
        /// removed.
        /// </summary>
        public bool IsSpectatorPeer(int peerId)
        {
            return _clients.TryGetValue(peerId, out var client)
                && client.IsSpectator()
                && CheckTransportConnected(client, out _);
        }

        internal bool TryGetPeer(int peerId, out PeerSession client)
        {
            return _clients.TryGetValue(peerId, out client);
        }

        /// <summary>
        /// Returns false for non-spectators and also for spectators whose sanitized name is blank.
        /// The out value is then "" or that blank name.
        /// </summary>
        public bool TryGetSpectatorDisplayName(int peerId, out string displayName)
        {
            displayName = "";
            if (!_clients.TryGetValue(peerId, out var client)
                || !client.IsSpectator())
            {
                return false;
            }

            displayName = client.GetSpectatorName() ?? "";
            return !string.IsNullOrWhiteSpace(displayName);
        }

        internal static string SanitizeDisplayName(string value)
        {
            return SpectatorNameSanitizer.SanitizeName(value);
        }

        /// <summary>
        /// Called when a spectator's client shell is ready. A spectator whose transport is already
        /// down is dropped instead of being marked.
        /// </summary>
        public bool MarkSpectatorShellReady(int peerId)
        {
            if (!_clients.TryGetValue(peerId, out var client)
                || !client.IsSpectator())
            {
                return false;
            }

            if (!CheckTransportConnected(client, out var inactiveReason))
            {
                DropSpectatorClient(peerId, client, "mark-shell-ready:" + inactiveReason);
                return false;
            }

            // Inbound and outbound timestamps are set to the same instant, so the two-minute
            // activity window in EvaluateActivityWindow restarts from now.
            client.SetSpectatorShellReady(true);
            client.SetLastOutboundUtc(DateTime.UtcNow);
            client.SetLastInboundUtc(client.GetLastOutboundUtc());
            DiagnosticLog2.LogDiag(string.Format("[BT SPECTATOR] Spectator shell marked ready peerId={0}", peerId));
            RaiseSpectatorStateChanged("spectator-shell-ready");
            return true;
        }

        /// <summary>
        /// Uses only the transport check, not the activity window. A connected but silent spectator
        /// therefore survives this pass.
        /// </summary>
        public int PruneStaleSpectatorPeers(string reason)
        {
            int pruned = 0;
            // Iterates a copied array so that DropSpectatorClient can remove entries during the
            // loop. Only removals that actually happened are counted.
            foreach (PeerSession client in _clients.Values.ToArray())
            {
                if (client.IsSpectator()
                    && !CheckTransportConnected(client, out string inactiveReason)
                    && DropSpectatorClient(client.GetPeerId(), client, reason + ":" + inactiveReason))
                {
                    pruned++;
                }
            }
            return pruned;
        }

        /// <summary>
        /// A stricter pass for battle start. It looks only at ready spectators and applies the
        /// activity window, so a ready spectator is dropped when its transport is down, or when its
        /// last activity is over two minutes old and the transport shows no recent traffic.
        /// </summary>
        public int PruneStaleSpectatorPeersForBattleStart(string reason)
        {
            int pruned = 0;
            DateTime nowUtc = DateTime.UtcNow;
            foreach (PeerSession client in _clients.Values.ToArray())
            {
                if (client.IsSpectatorReady()
                    && IsStaleSpectatorClient(client, nowUtc, out string inactiveReason)
                    && DropSpectatorClient(client.GetPeerId(), client, reason + ":" + inactiveReason))
                {
                    pruned++;
                }
            }
            return pruned;
        }

        /// <summary>
        /// Prunes before listing, so the returned ids never include a spectator whose transport
        /// check failed during this call.
        /// </summary>
        private int[] GetSpectatorPeerIds(bool readyOnly, string reason)
        {
            bool Matches(PeerSession client)
            {
                return readyOnly ? client.IsSpectatorReady() : client.IsSpectator();
            }

            PruneStaleSpectatorPeers(reason);
            return _clients.Values.Where(Matches).Select(x => x.GetPeerId()).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Removes a spectator only if the id still maps to the same PeerSession object the caller
        /// inspected and that session is still a spectator. A session that has since been replaced
        /// under the same id is left alone.
        /// </summary>
        private bool DropSpectatorClient(int peerId, PeerSession client, string reason)
        {
            if (!_clients.TryGetValue(peerId, out PeerSession current)
                || !ReferenceEquals(current, client)
                || !current.IsSpectator())
            {
                return false;
            }

            // TryRemove can still fail if another caller removed the entry first. Returning false
            // keeps prune counts from counting the same peer twice.
            if (!_clients.TryRemove(peerId, out PeerSession removed))
            {
                return false;
            }

            // Cleanup order is Steam maps first, then save transfer, deployment gate and mission
            // control recovery, so later sends by this id find no relay connection.
            RemoveSteamRelayClientByPeerId(peerId);
            SaveTransferCoordinator.OnPeerDisconnected(peerId, true, reason);
            DeploymentGate.RemovePeerFromGate(peerId, reason);
            SpNativeBattleHostMissionBehavior.RecoverSpectatorControlForPeer(peerId, reason);
            DiagnosticLog2.LogDiag(
                $"[BT SPECTATOR] Pruned stale spectator peerId={peerId} role={removed.GetRole()} "
                + $"reason={reason}");
            RaiseSpectatorStateChanged("stale-spectator-pruned");
            return true;
        }

        /// <summary>
        /// Returns true when the spectator counts as stale. The transport and activity checks are
        /// evaluated up front and EvaluateActivityWindow combines them with the last activity time.
        /// </summary>
        private bool IsStaleSpectatorClient(PeerSession client, DateTime nowUtc, out string reason)
        {
            bool transportConnected = CheckTransportConnected(client, out string transportReason);
            bool activityRecent = CheckActivityRecent(client, out string activityReason);
            DateTime activityAtUtc = GetSpectatorActivityAtUtc(client);
            return EvaluateActivityWindow(
                transportConnected,
                transportReason,
                activityRecent,
                activityReason,
                activityAtUtc,
                nowUtc,
                SpectatorStaleThreshold,
                out reason);
        }

        /// <summary>
        /// For Steam, readiness needs both a mapped connection and a live Connected state from
        /// GetConnectionInfo. It stays null under other transports, and EvaluateTransportConnection
        /// ignores it there.
        /// </summary>
        private bool CheckTransportConnected(PeerSession client, out string reason)
        {
            bool? steamReady = null;
            if (CoopSession.ActiveTransport == CoopTransportKind.SteamRelay)
            {
                steamReady = TryGetSteamRelayConnectionStatus(client.GetPeerId(), out ESteamNetworkingConnectionState steamState)
                    && steamState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            }

            return EvaluateTransportConnection(
                CoopSession.ActiveTransport,
                client.Connection != null,
                client.Connection?.ConnectionState,
                IsSteamRelayClientConnected(client.GetPeerId()),
                steamReady,
                out reason);
        }

        /// <summary>
        /// Under Steam this reports only the current connection state, because no packet age is
        /// available. Under direct transport it uses the NetPeer's time since the last packet.
        /// </summary>
        private bool CheckActivityRecent(PeerSession client, out string reason)
        {
            if (CoopSession.ActiveTransport == CoopTransportKind.SteamRelay)
            {
                if (!TryGetSteamRelayConnectionStatus(client.GetPeerId(), out ESteamNetworkingConnectionState state))
                {
                    reason = "steam-info-unavailable";
                    return false;
                }

                reason = $"steam-state-{state}";
                return state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            }

            if (client.Connection == null)
            {
                reason = "direct-peer-missing";
                return false;
            }

            // The cast to int keeps the value within the range CheckDirectPeerFreshness expects.
            int millisecondsSincePacket = (int)client.Connection.TimeSinceLastPacket;
            return CheckDirectPeerFreshness(
                client.Connection.ConnectionState,
                millisecondsSincePacket,
                SpectatorStaleThreshold,
                out reason);
        }

        /// <summary>
        /// Example with a two-minute timeout of 120000 ms: Connected with 150000 ms since the last
        /// packet gives false, reason "direct-last-packet-stale-ms-150000". Exactly 120000 ms still
        /// passes, because the test is strictly greater than. A negative age is rejected outright.
        /// </summary>
        internal static bool CheckDirectPeerFreshness(
            ConnectionState state,
            int millisecondsSincePacket,
            TimeSpan activityTimeout,
            out string reason)
        {
            if (state != ConnectionState.Connected)
            {
                reason = $"direct-state-{state}";
                return false;
            }

            if (millisecondsSincePacket < 0)
            {
                reason = $"direct-last-packet-ms-{millisecondsSincePacket}";
                return false;
            }

            if (millisecondsSincePacket > activityTimeout.TotalMilliseconds)
            {
                reason = $"direct-last-packet-stale-ms-{millisecondsSincePacket}";
                return false;
            }

            reason = $"direct-last-packet-recent-ms-{millisecondsSincePacket}";
            return true;
        }

        /// <summary>
        /// Returns true for stale. A dead transport is always stale. An activity age within the
        /// timeout is never stale. Past the timeout, stale depends on whether the transport saw
        /// recent traffic. Example: last activity 180 s ago with activityRecent false gives true,
        /// reason "activity-stale-seconds=180;" followed by the activity reason.
        /// </summary>
        internal static bool EvaluateActivityWindow(
            bool transportConnected,
            string transportReason,
            bool activityRecent,
            string activityReason,
            DateTime activityAtUtc,
            DateTime nowUtc,
            TimeSpan activityTimeout,
            out string reason)
        {
            if (!transportConnected)
            {
                reason = transportReason;
                return true;
            }

            // An activity time in the future yields age zero and so counts as recent.
            TimeSpan age = nowUtc >= activityAtUtc
                ? nowUtc - activityAtUtc
                : TimeSpan.Zero;
            if (age <= activityTimeout)
            {
                reason = $"activity-recent-seconds={(int)age.TotalSeconds}";
                return false;
            }

            if (activityRecent)
            {
                reason = $"{activityReason};activity-stale-seconds={(int)age.TotalSeconds}";
                return false;
            }

            reason = $"activity-stale-seconds={(int)age.TotalSeconds};{activityReason}";
            return true;
        }

        /// <summary>
        /// Takes the latest of inbound, outbound and creation time, so a new session has at least
        /// the full two-minute window before it can be judged stale.
        /// </summary>
        private static DateTime GetSpectatorActivityAtUtc(PeerSession client)
        {
            DateTime activityAtUtc = client.GetLastInboundUtc();
            if (client.GetLastOutboundUtc() > activityAtUtc)
                activityAtUtc = client.GetLastOutboundUtc();
            if (client.GetCreatedUtc() > activityAtUtc)
                activityAtUtc = client.GetCreatedUtc();
            return activityAtUtc;
        }

        /// <summary>
        /// Called for every incoming packet before filtering, so even packets that
        /// ShouldAcceptIncomingPacket later drops keep a peer's activity fresh.
        /// </summary>
        private void TouchClientActivity(int peerId)
        {
            if (_clients.TryGetValue(peerId, out PeerSession client))
            {
                client.SetLastInboundUtc(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Fails with state None when the peer has no relay mapping or when Steam cannot return
        /// info for the handle.
        /// </summary>
        private bool TryGetSteamRelayConnectionStatus(int peerId, out ESteamNetworkingConnectionState state)
        {
            state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None;
            if (!TryGetSteamRelayConnection(peerId, out HSteamNetConnection connection))
            {
                return false;
            }

            if (!SteamNetworkingSockets.GetConnectionInfo(connection, out SteamNetConnectionInfo_t info))
            {
                return false;
            }

            state = info.m_eState;
            return true;
        }

        /// <summary>
        /// Example reasons: Steam with no mapping gives "steam-connection-missing"; Steam with a
        /// mapping but an unknown state gives "steam-state-unconfirmed". When no transport is
        /// chosen yet and the peer is missing, the interpolated name gives
        /// "transport-None-direct-peer-missing".
        /// </summary>
        internal static bool EvaluateTransportConnection(
            CoopTransportKind transport,
            bool directPeerExists,
            ConnectionState? directState,
            bool steamConnectionExists,
            bool? steamConnected,
            out string reason)
        {
            if (transport == CoopTransportKind.SteamRelay)
            {
                if (!steamConnectionExists)
                {
                    reason = "steam-connection-missing";
                    return false;
                }

                if (steamConnected != true)
                {
                    reason = steamConnected.HasValue
                        ? "steam-state-not-connected"
                        : "steam-state-unconfirmed";
                    return false;
                }

                reason = "steam-connected";
                return true;
            }

            // Every transport other than SteamRelay, including None, is judged through the direct
            // NetPeer fields.
            if (!directPeerExists)
            {
                reason = transport == CoopTransportKind.LiteNetLibDirect
                    ? "direct-peer-missing"
                    : $"transport-{transport}-direct-peer-missing";
                return false;
            }

            if (directState != ConnectionState.Connected)
            {
                reason = $"direct-state-{(directState?.ToString() ?? "unknown")}";
                return false;
            }

            reason = "direct-connected";
            return true;
        }

        public int SteamReliableQueuedMessages
        {
            get
            {
                lock (_steamRelayGate)
                {
                    // Sums every relay peer's queue under the gate, so the total matches one
                    // consistent view of the queues.
                    return _steamReliableSendQueuesByPeerId.Values.Sum(x => x.messages.Count);
                }
            }
        }

        public int SteamReliableQueuedBytes
        {
            get
            {
                lock (_steamRelayGate)
                {
                    return _steamReliableSendQueuesByPeerId.Values.Sum(x => x.QueuedBytes);
                }
            }
        }

        public bool IsSteamRelayBattleThrottleActive => DateTime.UtcNow < _steamRelaySpBattlePressureUntilUtc;

        /// <summary>
        /// Empties every relay queue and resets its backpressure stats, but keeps the peers mapped
        /// and connected.
        /// </summary>
        public void ClearSteamReliableSendQueue()
        {
            ClearSteamReliableSendQueues();
        }

        public void Start()
        {
            // DisconnectTimeout matches the spectator stale threshold, so LiteNetLib times out
            // peers whose network died silently. Spectator staleness is also handled by the prune logic.
            _netManager = new NetManager(this)
            {
                AutoRecycle = true,
                DisconnectTimeout = (int)SpectatorStaleThreshold.TotalMilliseconds
            };
            bool started = _netManager.Start(HostPort);
            DiagnosticLog2.LogDiag($"[BT] Host network start port={HostPort} started={started}");
        }

        public void Stop()
        {
            // Steam is shut down first so its connections can still be enumerated from the maps
            // before they are cleared. The session table is emptied last.
            StopSteamRelay();
            _netManager?.Stop();
            _netManager = null;
            _clients.Clear();
        }

        public override void Poll()
        {
            base.Poll();
            // Base polling handles LiteNetLib events. Then each relay peer's queue is flushed and
            // its incoming messages are read.
            PollSteamRelay();
        }

        /// <summary>
        /// Returns true at once if the listen socket already exists. The status callback is created
        /// only once because of ??=.
        /// </summary>
        public bool StartSteamRelay()
        {
            if (IsSteamRelayReady)
            {
                return true;
            }

            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
                CoopSession.BeginActiveSession("host");
                _steamRelayConnectionStatusChanged ??= Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnSteamConnectionStatusChanged);
                // Creates a P2P listen socket on virtual port 0 with no extra options. A zero
                // handle back from Steam leaves IsSteamRelayReady false.
                _steamRelayListenSocket = SteamNetworkingSockets.CreateListenSocketP2P(0, 0, null);
                bool ready = IsSteamRelayReady;
                DiagnosticLog2.LogDiag($"[STEAM RELAY] Host listen start ready={ready} socket={_steamRelayListenSocket.m_HSteamListenSocket}");
                return ready;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDiag($"[STEAM RELAY] Host listen start failed error={ex}");
                // Resetting to default makes IsSteamRelayReady report false after a partial
                // failure.
                _steamRelayListenSocket = default;
                return false;
            }
        }

        /// <summary>
        /// Closes every mapped connection with linger off, then the listen socket. Exceptions are
        /// logged, and local state is cleared either way so that a later StartSteamRelay begins
        /// fresh with peer ids from 0.
        /// </summary>
        private void StopSteamRelay()
        {
            try
            {
                foreach (HSteamNetConnection connection in GetSteamRelayConnections())
                {
                    SteamNetworkingSockets.CloseConnection(connection, 0, "BT host shutdown", false);
                }

                if (_steamRelayListenSocket.m_HSteamListenSocket != 0)
                {
                    SteamNetworkingSockets.CloseListenSocket(_steamRelayListenSocket);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDiag("[STEAM RELAY] Host stop failed error=" + ex.Message);
            }

            _steamRelayListenSocket = default;
            ClearSteamRelayClients();
            // The callback is disposed and nulled so StartSteamRelay's ??= registers a new one.
            _steamRelayConnectionStatusChanged?.Dispose();
            _steamRelayConnectionStatusChanged = null;
        }

        public void BroadcastWorldSnapshot(WorldSnapshot snap)
        {
            // The sequence advances before the battle gate, so numbers are used up even for
            // snapshots that are then dropped.
            snap.SequenceNumber = ++_seq;
            byte[] data = PacketSerializer.SerializeWorldSnapshot(snap);
            if (DropSpNativeBattleRuntimePacket(data)) return;

            // The two-argument overload sends only to gameplay peers and never forwards to
            // spectators.
            BroadcastToGameplay(data, DeliveryMethod.Unreliable);
        }

        /// <summary>
        /// Unreliable broadcast in three gated steps: drop if spectator-only battle rules say so,
        /// drop if a battle is running and the type is outside the battle whitelist, send only to
        /// ready spectators if the routing policy says so. Anything left goes to gameplay peers,
        /// plus spectators when the policy marks it safe for them.
        /// </summary>
        public void BroadcastRaw(byte[] data)
        {
            if (DropsSpectatorOnlyBattlePacket(data))
            {
                return;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return;
            }

            if (RoutesOnlyToSpectators(data))
            {
                BroadcastToReadySpectators(data, DeliveryMethod.Unreliable);
                return;
            }

            BroadcastToGameplay(data, DeliveryMethod.Unreliable, SpectatorPacketPolicy.IsHostToSpectatorSafe(data));
        }

        /// <summary>
        /// Same routing as BroadcastRaw but reliable and unordered. Under Steam this means it is
        /// queued per peer and drained by Poll.
        /// </summary>
        public void BroadcastRawReliable(byte[] data)
        {
            if (DropsSpectatorOnlyBattlePacket(data))
            {
                return;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return;
            }

            if (RoutesOnlyToSpectators(data))
            {
                BroadcastToReadySpectators(data, DeliveryMethod.ReliableUnordered);
                return;
            }

            BroadcastToGameplay(data, DeliveryMethod.ReliableUnordered, SpectatorPacketPolicy.IsHostToSpectatorSafe(data));
        }

        /// <summary>
        /// The priority flag reaches TrySendSteamRelayReliableNowOrDropQueue, which throws away
        /// each peer's queued reliable backlog so this packet goes out first.
        /// </summary>
        public void BroadcastRawReliablePriority(byte[] data)
        {
            if (DropsSpectatorOnlyBattlePacket(data))
            {
                return;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return;
            }

            if (RoutesOnlyToSpectators(data))
            {
                BroadcastToReadySpectators(
                    data,
                    DeliveryMethod.ReliableUnordered,
                    false,
                    true);
                return;
            }

            BroadcastToGameplay(
                data,
                DeliveryMethod.ReliableUnordered,
                SpectatorPacketPolicy.IsHostToSpectatorSafe(data),
                priority: true);
        }

        /// <summary>
        /// Same routing as BroadcastRaw with reliable ordered delivery.
        /// </summary>
        public void BroadcastRawReliableOrdered(byte[] data)
        {
            if (DropsSpectatorOnlyBattlePacket(data))
            {
                return;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return;
            }

            if (RoutesOnlyToSpectators(data))
            {
                BroadcastToReadySpectators(data, DeliveryMethod.ReliableOrdered);
                return;
            }

            BroadcastToGameplay(data, DeliveryMethod.ReliableOrdered, SpectatorPacketPolicy.IsHostToSpectatorSafe(data));
        }

        /// <summary>
        /// Despite the name of the callee, every per-peer send, including those to spectators, goes
        /// through SendToGameplayPeer.
        /// </summary>
        public bool SendToPeer(int peerId, byte[] data, DeliveryMethod method)
        {
            return SendToGameplayPeer(peerId, data, method);
        }

        private bool SendToGameplayPeer(int peerId, byte[] data, DeliveryMethod method, bool bypassBattleGate = false)
        {
            return SendToGameplayPeer(peerId, data, method, bypassBattleGate, false);
        }

        /// <summary>
        /// Returns true for empty data, for packets dropped by a gate and for every Steam-path
        /// send, even to an unmapped peer. False comes only from the direct path when the peer has
        /// no session or NetPeer.
        /// </summary>
        private bool SendToGameplayPeer(
            int peerId,
            byte[] data,
            DeliveryMethod method,
            bool bypassBattleGate,
            bool priority)
        {
            if (data == null || data.Length == 0)
            {
                return true;
            }

            if (!bypassBattleGate && DropSpNativeBattleRuntimePacket(data))
            {
                return true;
            }

            // The spectator scene gate runs even when bypassBattleGate is set, so bypass sends
            // still skip spectators whose battle scene is not open.
            if (TryDropSpNativeBattleRuntimePacketForGameplayPeer(peerId, data, out string dropReason))
            {
                RecordDroppedSpNativeBattleSpectatorPacket(peerId, data, dropReason);
                return true;
            }

            // Under Steam, non-priority reliable packets are queued behind any backlog. Unreliable
            // ones are tried at once and the result is ignored.
            if (CoopSession.ActiveTransport == CoopTransportKind.SteamRelay)
            {
                if (!priority)
                {
                    return TryFlushSteamRelayReliableQueueBeforeSend(peerId, data, GetSteamRelaySendFlags(method));
                }

                return TrySendSteamRelayReliableNowOrDropQueue(peerId, data, GetSteamRelaySendFlags(method));
            }

            if (!_clients.TryGetValue(peerId, out PeerSession client) || client.Connection == null)
            {
                return false;
            }

            // Traffic is recorded in the stats before the LiteNetLib send.
            NetworkStatsLogger.RecordOutgoing(data);
            client.Connection.Send(data, method);
            return true;
        }

        public bool SendToPeerReliable(int peerId, byte[] data)
        {
            return SendToPeer(peerId, data, DeliveryMethod.ReliableUnordered);
        }

        public bool SendToPeerReliableOrdered(int peerId, byte[] data)
        {
            return SendToPeer(peerId, data, DeliveryMethod.ReliableOrdered);
        }

        public bool SendToPeerUnreliable(int peerId, byte[] data)
        {
            return SendToPeer(peerId, data, DeliveryMethod.Unreliable);
        }

        /// <summary>
        /// Targets every connected peer except the excluded id, including peers not yet accepted
        /// for a role. It counts only sends that return true.
        /// </summary>
        public int BroadcastExcept(int excludePeerId, byte[] data, DeliveryMethod method)
        {
            if (data == null || data.Length == 0)
            {
                return 0;
            }

            int sent = 0;
            foreach (int peerId in IntCollectionUtils.DistinctOrderedExcluding(ConnectedPeerIds, excludePeerId))
            {
                if (SendToPeer(peerId, data, method))
                {
                    sent++;
                }
            }

            return sent;
        }

        public int BroadcastExceptReliable(int excludePeerId, byte[] data)
        {
            return BroadcastExcept(excludePeerId, data, DeliveryMethod.ReliableUnordered);
        }

        public int BroadcastExceptReliableOrdered(int excludePeerId, byte[] data)
        {
            return BroadcastExcept(excludePeerId, data, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Skips only the runtime battle gate. The spectator scene gate in SendToGameplayPeer still
        /// applies.
        /// </summary>
        public bool SendToPeerReliableBypassBattleGate(int peerId, byte[] data)
        {
            return SendToGameplayPeer(peerId, data, DeliveryMethod.ReliableUnordered, bypassBattleGate: true);
        }

        public bool SendToPeerReliableOrderedBypassBattleGate(int peerId, byte[] data)
        {
            return SendToGameplayPeer(peerId, data, DeliveryMethod.ReliableOrdered, bypassBattleGate: true);
        }

        public int BroadcastRawReliableToSpectators(byte[] data)
        {
            return BroadcastToReadySpectators(data, DeliveryMethod.ReliableUnordered);
        }

        public int BroadcastRawReliableOrderedToSpectators(byte[] data)
        {
            return BroadcastToReadySpectators(data, DeliveryMethod.ReliableOrdered);
        }

        public int BroadcastRawToSpectators(byte[] data)
        {
            return BroadcastToReadySpectators(data, DeliveryMethod.Unreliable);
        }

        public int BroadcastRawReliableToSpectatorsBypassBattleGate(byte[] data)
        {
            return BroadcastToReadySpectators(data, DeliveryMethod.ReliableUnordered, bypassBattleGate: true);
        }

        public int BroadcastRawToSpectatorsBypassBattleGate(byte[] data)
        {
            return BroadcastToReadySpectators(data, DeliveryMethod.Unreliable, bypassBattleGate: true);
        }

        private int BroadcastToReadySpectators(byte[] data, DeliveryMethod method)
        {
            return BroadcastToReadySpectators(data, method, false);
        }

        private int BroadcastToReadySpectators(byte[] data, DeliveryMethod method, bool bypassBattleGate)
        {
            return BroadcastToReadySpectators(data, method, bypassBattleGate, false);
        }

        /// <summary>
        /// All the spectator broadcast overloads end here. ReadySpectatorPeerIds prunes dead
        /// spectators before the loop, and each send goes through the same per-peer gates as
        /// gameplay sends.
        /// </summary>
        private int BroadcastToReadySpectators(byte[] data, DeliveryMethod method, bool bypassBattleGate, bool priority)
        {
            int sent = 0;
            foreach (int peerId in ReadySpectatorPeerIds)
            {
                if (SendToGameplayPeer(peerId, data, method, bypassBattleGate, priority))
                {
                    sent++;
                }
            }

            return sent;
        }

        /// <summary>
        /// Sends only to gameplay peers via SendToPeer, with no priority and no spectator
        /// forwarding.
        /// </summary>
        private int BroadcastToGameplay(byte[] data, DeliveryMethod method)
        {
            int sent = 0;
            foreach (int peerId in GameplayPeerIds)
            {
                if (SendToPeer(peerId, data, method))
                {
                    sent++;
                }
            }

            return sent;
        }

        private int BroadcastToGameplay(byte[] data, DeliveryMethod method, bool spectatorSafe)
        {
            return BroadcastToGameplay(data, method, spectatorSafe, false);
        }

        /// <summary>
        /// Gameplay peers are served first. Spectators are added only when the packet is marked
        /// spectator-safe, ready spectators exist and the cadence gate lets this packet type
        /// through.
        /// </summary>
        private int BroadcastToGameplay(byte[] data, DeliveryMethod method, bool spectatorSafe, bool priority)
        {
            if (data == null || data.Length == 0)
            {
                return 0;
            }

            int sent = 0;
            foreach (int peerId in GameplayPeerIds)
            {
                if (SendToGameplayPeer(peerId, data, method, false, priority))
                {
                    sent++;
                }
            }

            // The Length check comes first, so the cadence gate is only consulted, and its state
            // only moves, when there is a ready spectator to receive the packet.
            if (spectatorSafe && ReadySpectatorPeerIds.Length > 0 && ShouldForwardHostToSpectator(data))
            {
                sent += BroadcastToReadySpectators(data, method, false, priority);
            }

            return sent;
        }

        /// <summary>
        /// Decodes the packet type and asks the shared cadence gate whether this host-to-spectator
        /// packet should be forwarded now.
        /// </summary>
        private bool ShouldForwardHostToSpectator(byte[] data)
        {
            HostToSpectatorCadence cadence = SpectatorPacketPolicy.GetHostToSpectatorCadence(data);
            PacketType packetType = PacketSerializer.Dispatch(data);
            return _spectatorCadenceGate.ShouldForward(packetType, cadence);
        }

        /// <summary>
        /// Returns true only for a spectator whose battle scene the DeploymentGate does not yet
        /// report as open, and only for packet types that need an open scene. Gameplay peers,
        /// undecodable packets and other types pass.
        /// </summary>
        private bool TryDropSpNativeBattleRuntimePacketForGameplayPeer(int peerId, byte[] data, out string reason)
        {
            reason = "";
            if (data == null || data.Length == 0)
            {
                return false;
            }

            if (!_clients.TryGetValue(peerId, out PeerSession client) || !client.IsSpectator())
            {
                return false;
            }

            PacketType packetType;
            try
            {
                packetType = PacketSerializer.Dispatch(data);
            }
            catch
            {
                return false;
            }

            if (!SpectatorPacketPolicy.RequiresSpectatorSceneOpened(packetType))
            {
                return false;
            }

            if (DeploymentGate.IsPeerSceneOpened(peerId))
            {
                return false;
            }

            reason = "spectator-scene-not-opened";
            return true;
        }

        /// <summary>
        /// The count is always bumped. The log line is written only the first time this battle,
        /// peer, type and reason combination is seen, using a colon-joined key in the dedupe set.
        /// </summary>
        private void RecordDroppedSpNativeBattleSpectatorPacket(int peerId, byte[] data, string reason)
        {
            PacketType packetType;
            try
            {
                packetType = PacketSerializer.Dispatch(data);
            }
            catch
            {
                // An undecodable packet is recorded under the enum's default value.
                packetType = default(PacketType);
            }

            RecordDroppedSpNativeBattleSpectator(peerId, packetType, reason);
            string dedupeKey = $"{CoopSession.SpNativeBattleId ?? ""}:{peerId}:{packetType}:{reason}";
            if (!_spNativeBattleSpectatorAdmissionSuppressed.Add(dedupeKey))
            {
                return;
            }

            DiagnosticLog2.LogDiag("[BT SPECTATOR ADMIT] suppressed host->spectator battle packet "
                + $"peerId={peerId} type={packetType} battleId={CoopSession.SpNativeBattleId ?? "(none)"} reason={reason}");
        }

        private void RecordDroppedSpNativeBattleSpectator(int peerId, PacketType packetType, string reason)
        {
            // Once more than 512 count keys exist, all counts and dedupe keys are discarded, so
            // earlier totals are lost and suppressed combinations log again.
            if (_spNativeBattleSpectatorAdmissionSuppressCounts.Count > 512)
            {
                _spNativeBattleSpectatorAdmissionSuppressCounts.Clear();
                _spNativeBattleSpectatorAdmissionSuppressed.Clear();
                DiagnosticLog2.LogDiag(
                    "[BT SPECTATOR ADMIT] cleared oversized suppression counters battleId="
                    + (CoopSession.SpNativeBattleId ?? "(none)"));
            }

            string key = MakeSpectatorSuppressCountKey(
                CoopSession.SpNativeBattleId ?? string.Empty,
                peerId,
                packetType,
                reason);

            _spNativeBattleSpectatorAdmissionSuppressCounts.TryGetValue(key, out int count);
            _spNativeBattleSpectatorAdmissionSuppressCounts[key] = count + 1;
        }

        /// <summary>
        /// Returns and removes the counts for one battle and peer. Example: keys "b\t7\tX\tr" with
        /// count 3 drain to "X:3:r". A peer id 70 key is not matched because the prefix "b\t7\t"
        /// ends in a tab. Returns "none" when nothing is pending.
        /// </summary>
        internal string DrainSuppressionSummary(int peerId, string battleId)
        {
            string prefix = $"{battleId ?? string.Empty}\t{peerId}\t";
            var keys = _spNativeBattleSpectatorAdmissionSuppressCounts.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .ToArray();
            if (keys.Length == 0)
            {
                return "none";
            }

            var parts = new List<string>();
            foreach (string key in keys.OrderBy(item => item, StringComparer.Ordinal))
            {
                int count = _spNativeBattleSpectatorAdmissionSuppressCounts[key];
                _spNativeBattleSpectatorAdmissionSuppressCounts.Remove(key);
                string[] fields = key.Split('\t');
                string packetType = fields.Length > 2 ? fields[2] : "unknown";
                string reason = fields.Length > 3 ? fields[3] : "unknown";
                parts.Add($"{packetType}:{count}:{reason}");
            }

            return string.Join(",", parts);
        }

        /// <summary>
        /// Tab separators keep the key splittable in DrainSuppressionSummary. A null battle id or
        /// reason becomes an empty field.
        /// </summary>
        private static string MakeSpectatorSuppressCountKey(string battleId, int peerId, PacketType packetType, string reason)
        {
            return $"{battleId ?? string.Empty}\t{peerId}\t{packetType}\t{reason ?? string.Empty}";
        }

        /// <summary>
        /// Both static checks read CoopSession.SpNativeBattleSpectatorOnly at call time, so the
        /// same packet can route differently once that flag changes.
        /// </summary>
        internal static bool RoutesOnlyToSpectators(byte[] data)
        {
            return SpectatorPacketPolicy.ShouldRouteSpNativeBattleOnlyToSpectators(
                CoopSession.SpNativeBattleSpectatorOnly,
                data);
        }

        internal static bool DropsSpectatorOnlyBattlePacket(byte[] data)
        {
            return SpectatorPacketPolicy.ShouldDropSpectatorOnlySpNativeBattlePacket(
                CoopSession.SpNativeBattleSpectatorOnly,
                data);
        }

        /// <summary>
        /// Without Steam this is a plain reliable ordered broadcast that always succeeds. Under
        /// Steam it sends to every connected peer, with no spectator routing or scene gate. It
        /// stops at the first peer without queue capacity, and peers visited earlier in ascending
        /// order keep the copy already enqueued.
        /// </summary>
        public bool TryBroadcastRawReliableOrderedForBulk(
            byte[] data,
            out string blockedReason)
        {
            blockedReason = "";
            if (data == null || data.Length == 0)
            {
                return true;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return true;
            }

            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                BroadcastRawReliableOrdered(data);
                return true;
            }

            if (!IsSteamRelayConnected)
            {
                blockedReason = "steam-disconnected";
                return false;
            }

            foreach (int peerId in ConnectedPeerIds)
            {
                if (!TrySendToPeerReliableOrderedForBulk(
                    peerId,
                    data,
                    out blockedReason))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Under Steam the message is only queued after a capacity check; PollSteamRelay sends it
        /// later. Without Steam it sends directly and returns that send's result.
        /// </summary>
        public bool TrySendToPeerReliableOrderedForBulk(
            int peerId,
            byte[] data,
            out string blockedReason)
        {
            blockedReason = "";
            if (data == null || data.Length == 0)
            {
                return true;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return true;
            }

            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                return SendToPeerReliableOrdered(peerId, data);
            }

            if (!IsSteamRelayClientConnected(peerId))
            {
                blockedReason = "steam-disconnected";
                return false;
            }

            int length = data.Length;
            if (!HasSteamRelayReliableSendCapacity(peerId, length, out blockedReason))
            {
                return false;
            }

            EnqueueSteamRelayReliableSend(peerId, data);
            return true;
        }

        /// <summary>
        /// Peer ids are cleaned (-1 removed, duplicates removed, sorted). Every peer is then
        /// checked before any send, so either all listed peers get the message or none do.
        /// </summary>
        public bool TrySendToPeersReliableOrderedForBulk(
            IEnumerable<int> peerIds,
            byte[] data,
            out string blockedReason)
        {
            blockedReason = "";
            if (data == null || data.Length == 0)
            {
                return true;
            }

            if (DropSpNativeBattleRuntimePacket(data))
            {
                return true;
            }

            int[] stablePeerIds = (peerIds ?? Enumerable.Empty<int>())
                .Where(x => x != -1)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
            if (stablePeerIds.Length == 0)
            {
                return true;
            }

            // Direct path: the first loop fails fast on any missing peer before the second loop
            // sends. The results of the actual sends are not checked.
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                foreach (int peerId in stablePeerIds)
                {
                    if (!_clients.TryGetValue(peerId, out PeerSession client) || client.Connection == null)
                    {
                        blockedReason = $"peer-missing-{peerId}";
                        return false;
                    }
                }

                foreach (int peerId in stablePeerIds)
                {
                    SendToPeerReliableOrdered(peerId, data);
                }

                return true;
            }

            foreach (int peerId in stablePeerIds)
            {
                if (!IsSteamRelayClientConnected(peerId))
                {
                    blockedReason = $"steam-disconnected-peer-{peerId}";
                    return false;
                }
            }

            foreach (int peerId in stablePeerIds)
            {
                if (!HasSteamRelayReliableSendCapacity(
                    peerId,
                    data.Length,
                    out string peerBlockedReason))
                {
                    blockedReason = $"peer-{peerId}:{peerBlockedReason}";
                    return false;
                }
            }

            foreach (int peerId in stablePeerIds)
            {
                EnqueueSteamRelayReliableSend(peerId, data);
            }

            return true;
        }

        /// <summary>
        /// Reliable sends are enqueued instead of sent so they stay behind any backlog already
        /// queued. The capacity limits of the bulk paths are not applied here. An unmapped peer
        /// silently gets nothing and the call still returns true.
        /// </summary>
        private bool TryFlushSteamRelayReliableQueueBeforeSend(int peerId, byte[] data, int sendFlags)
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                return false;
            }

            if (!IsSteamRelayClientConnected(peerId))
            {
                return true;
            }

            if ((sendFlags & Constants.k_nSteamNetworkingSend_Reliable) != 0)
            {
                EnqueueSteamRelayReliableSend(peerId, data);
                return true;
            }

            TrySendSteamRelayReliable(peerId, data, sendFlags, true, out _);
            return true;
        }

        /// <summary>
        /// Unreliable data is sent at once. Reliable data first clears the peer's whole backlog. If
        /// Steam then refuses the immediate send, the packet is enqueued into the now-empty queue,
        /// so it becomes the head for the next flush.
        /// </summary>
        private bool TrySendSteamRelayReliableNowOrDropQueue(int peerId, byte[] data, int sendFlags)
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
            {
                return false;
            }

            if (!IsSteamRelayClientConnected(peerId))
            {
                return true;
            }

            if ((sendFlags & Constants.k_nSteamNetworkingSend_Reliable) == 0)
            {
                TrySendSteamRelayReliable(peerId, data, sendFlags, true, out _);
                return true;
            }

            DropSteamRelayReliableQueue(peerId, data);

            if (!TrySendSteamRelayReliable(peerId, data, sendFlags, true, out _))
            {
                EnqueueSteamRelayReliableSend(peerId, data);
            }

            return true;
        }

        /// <summary>
        /// Any delivery method other than Unreliable, ordered or not, maps to Steam's reliable
        /// flag.
        /// </summary>
        private static int GetSteamRelaySendFlags(DeliveryMethod method)
        {
            return method == DeliveryMethod.Unreliable
                ? Constants.k_nSteamNetworkingSend_Unreliable
                : Constants.k_nSteamNetworkingSend_Reliable;
        }

        /// <summary>
        /// Handles both reliable and unreliable flags. The managed array is pinned so Steam can
        /// read it through a raw pointer, and the handle is always freed in finally. A missing
        /// mapping returns false with result Fail.
        /// </summary>
        private bool TrySendSteamRelayReliable(int peerId, byte[] data, int sendFlags, bool log, out EResult result)
        {
            result = EResult.k_EResultFail;
            if (data == null || data.Length == 0)
            {
                return true;
            }

            if (!TryGetSteamRelayConnection(peerId, out HSteamNetConnection connection))
            {
                return false;
            }

            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                result = SteamNetworkingSockets.SendMessageToConnection(
                    connection,
                    handle.AddrOfPinnedObject(),
                    (uint)data.Length,
                    sendFlags,
                    out long _);
                if (result != EResult.k_EResultOK)
                {
                    // LimitExceeded is the only result that starts the battle throttle window.
                    if (result == EResult.k_EResultLimitExceeded)
                    {
                        LogSteamRelayBattleThrottle(peerId, data, sendFlags, result);
                    }

                    if (log)
                    {
                        DiagnosticLog2.LogDiag($"[STEAM RELAY] Host send failed peerId={peerId} result={result} "
                            + $"type={DescribeSteamDeferralTypeOnly(data)} bytes={data.Length} status={DescribeSteamRelayConnectionStatus(connection)}");
                    }

                    return false;
                }

                NetworkStatsLogger.RecordOutgoing(data);
                return true;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Outside a single-player native battle nothing happens. Inside one, each call extends the
        /// throttle window to now plus 10 s, but a log line is written at most once every 5 s.
        /// </summary>
        private void LogSteamRelayBattleThrottle(int peerId, byte[] data, int sendFlags, EResult result)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            _steamRelaySpBattlePressureUntilUtc = now + SteamRelaySpBattleThrottleDuration;
            if (now < _steamRelaySpBattleThrottleLastLoggedAt)
            {
                return;
            }

            _steamRelaySpBattleThrottleLastLoggedAt = now + SteamRelaySpBattleThrottleLogInterval;
            string reliability = (sendFlags & Constants.k_nSteamNetworkingSend_Reliable) != 0
                ? "reliable"
                : "unreliable";
            DiagnosticLog2.LogDiag($"[STEAM RELAY] Host battle throttle active peerId={peerId} result={result} "
                + $"durationMs={(long)SteamRelaySpBattleThrottleDuration.TotalMilliseconds} reliability={reliability} "
                + $"type={DescribeSteamDeferralTypeOnly(data)} bytes={data.Length}");
        }

        /// <summary>
        /// Returns true when the packet must be dropped. Outside a single-player native battle
        /// nothing is dropped. Inside one, only the battle packet range, the battle lifecycle
        /// packets, kingdom decisions, PlayerSync and test commands get through. The type is read
        /// straight from the first byte, without decoding.
        /// </summary>
        private static bool DropSpNativeBattleRuntimePacket(byte[] data)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return false;
            }

            if (data == null || data.Length == 0)
            {
                return false;
            }

            byte packetType = data[0];
            if (PacketTypeRanges.IsSpNativeBattlePacket(packetType))
            {
                return false;
            }

            if (packetType == (byte)PacketType.BattleFinished
                || packetType == (byte)PacketType.BattleReady
                || packetType == (byte)PacketType.BattleEndResolved)
            {
                return false;
            }

            if (packetType == (byte)PacketType.KingdomDecisionResolved)
            {
                return false;
            }

            if (packetType == (byte)PacketType.PlayerSync)
            {
                return false;
            }

            // The harness's commands to the client go on in a battle (its in-battle checks).
            if (packetType == (byte)PacketType.TestCommand)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// These typed broadcasts each serialize their payload and go through BroadcastRawReliable,
        /// so the battle gate and spectator routing apply to them too.
        /// </summary>
        public void BroadcastTownSnapshot(TownSnapshot snap)
        {
            BroadcastRawReliable(PacketSerializer.SerializeTownSnapshot(snap));
        }

        public void BroadcastVillageSnapshot(VillageSnapshot snap)
        {
            BroadcastRawReliable(PacketSerializer.SerializeVillageSnapshot(snap));
        }

        public void BroadcastRaidEventChanged(RaidEventChangedPacket packet)
        {
            BroadcastRawReliable(PacketSerializer.SerializeRaidEventChanged(packet));
        }

        public void BroadcastRaidSnapshot(RaidSnapshot snapshot)
        {
            BroadcastRawReliable(PacketSerializer.SerializeRaidSnapshot(snapshot));
        }

        public void BroadcastArmySnapshot(ArmySnapshot snap)
        {
            BroadcastRawReliable(PacketSerializer.SerializeArmySnapshot(snap));
        }

        public void BroadcastTestCommand(Testing.TestCommandPacket cmd)
        {
            BroadcastRawReliable(PacketSerializer.SerializeTestCommand(cmd));
        }

        public void BroadcastGhostComposition(GhostCompositionPacket packet)
        {
            BroadcastRawReliable(PacketSerializer.SerializeGhostComposition(packet));
        }

        public void BroadcastGhostHeroStats(GhostHeroStatsPacket packet)
        {
            BroadcastRawReliable(PacketSerializer.SerializeGhostHeroStats(packet));
        }

        public void BroadcastSiegeSnapshot(SiegeSnapshot snap)
        {
            BroadcastRawReliable(PacketSerializer.SerializeSiegeSnapshot(snap));
        }

        public void BroadcastSiegeFullSync(SiegeSnapshot[] snaps)
        {
            BroadcastRawReliable(PacketSerializer.SerializeSiegeFullSync(snaps));
        }

        public void BroadcastSiegeEventChanged(SiegeEventChangedPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializeSiegeEventChanged(pkt));
        }

        public void BroadcastKingdomFullSync(BannerlordTogether.Packets.KingdomFullSyncPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializeKingdomFullSync(pkt));
        }

        public void BroadcastWarDeclaration(BannerlordTogether.Packets.WarDeclarationPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializeWarDeclaration(pkt));
        }

        public void BroadcastPeaceDeclaration(BannerlordTogether.Packets.PeaceDeclarationPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializePeaceDeclaration(pkt));
        }

        public void BroadcastPlayerClanAction(BannerlordTogether.Packets.PlayerClanActionPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializePlayerClanAction(pkt));
        }

        public void BroadcastPlayerClanRenown(BannerlordTogether.Packets.PlayerClanRenownPacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializePlayerClanRenown(pkt));
        }

        public void BroadcastPlayerClanInfluence(BannerlordTogether.Packets.PlayerClanInfluencePacket pkt)
        {
            BroadcastRawReliable(PacketSerializer.SerializePlayerClanInfluence(pkt));
        }

        public override void OnConnectionRequest(ConnectionRequest request)
        {
            // LiteNetLib accepts the request only if the client's connection key string matches
            // this one. Otherwise it rejects it.
            request.AcceptIfKey("BTCoop");
        }

        /// <summary>
        /// The first transport to connect a client wins. A direct peer arriving while Steam relay
        /// is active is disconnected. With no transport yet, this peer selects LiteNetLib.
        /// </summary>
        public override void OnPeerConnected(NetPeer peer)
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.None && CoopSession.ActiveTransport != CoopTransportKind.LiteNetLibDirect)
            {
                peer.Disconnect();
                DiagnosticLog2.LogDiag($"[BT] Direct client rejected; activeTransport={CoopSession.ActiveTransport}");
                return;
            }

            if (CoopSession.ActiveTransport == CoopTransportKind.None)
            {
                CoopSession.ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            }

            // The new session starts unaccepted, so ShouldAcceptIncomingPacket lets through only
            // its SessionRoleHello. The indexer replaces any existing entry with this id.
            _clients[peer.Id] = new PeerSession(peer);
            EnqueueNotification("[BT] Client connected");
            DiagnosticLog2.LogDiag($"[BT] Peer connected id={peer.Id}; waiting for role hello");
        }

        /// <summary>
        /// The session is removed only if it belongs to this exact NetPeer. A relay session that
        /// shares the id in _clients is logged and left untouched.
        /// </summary>
        public override void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            bool wasGameplay = false;
            bool wasSpectator = false;
            bool removedClient = false;
            if (_clients.TryGetValue(peer.Id, out PeerSession client)
                && ReferenceEquals(client.Connection, peer)
                && _clients.TryRemove(peer.Id, out client))
            {
                removedClient = true;
                wasGameplay = client.IsGameplayClient();
                wasSpectator = client.IsSpectator();
            }
            else if (client != null)
            {
                DiagnosticLog2.LogDiag(
                    $"[BT] Ignored direct disconnect for non-direct peer id={peer.Id} "
                    + $"record={client} reason={disconnectInfo.Reason}");
            }

            // From here on, cleanup runs only for sessions actually removed. A peer that never
            // sent a hello is neither gameplay nor spectator, but still produces the notification,
            // log and telemetry.
            if (!removedClient)
            {
                return;
            }

            if (wasGameplay)
            {
                SaveTransferCoordinator.OnPeerDisconnected(peer.Id, false, "direct-gameplay-disconnect");
                SaveTransferCoordinator.ReleaseCharacterSlotLocks(peer.Id, "direct-disconnect");
                DeploymentGate.RemovePeerFromGate(peer.Id, "direct-gameplay-disconnect");
                PacketDispatcher.GetInstance().RemovePeer(peer.Id, "direct-gameplay-disconnect");
                // Queues a player-despawn packet through the base class once the gameplay peer's
                // save transfer, slot locks, gate entry and dispatcher state are released.
                EnqueuePacket(PacketSerializer.SerializePlayerDespawn());
            }

            if (wasSpectator)
            {
                SaveTransferCoordinator.OnPeerDisconnected(peer.Id, true, "direct-spectator-disconnect");
                DeploymentGate.RemovePeerFromGate(peer.Id, "direct-spectator-disconnect");
                SpNativeBattleHostMissionBehavior.RecoverSpectatorControlForPeer(
                    peer.Id,
                    "direct-disconnect");
            }

            EnqueueNotification($"[BT] Client disconnected ({disconnectInfo.Reason})");
            DiagnosticLog2.LogDiag($"[BT] Peer disconnected id={peer.Id} role={(wasGameplay ? "gameplay" : (wasSpectator ? "spectator" : "unknown"))} reason={disconnectInfo.Reason}");
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                "GameplayFlow",
                new KeyValuePair<string, object>[]
                {
                    TelemetryLog.CreateField("flow", "peer-disconnected"),
                    TelemetryLog.CreateField("role", wasGameplay ? "GameplayClient" : (wasSpectator ? "Spectator" : "Unknown")),
                    TelemetryLog.CreateField("peerId", peer.Id),
                    TelemetryLog.CreateField("transport", CoopTransportKind.LiteNetLibDirect),
                    TelemetryLog.CreateField("reason", disconnectInfo.Reason)
                }));
            RaiseSpectatorStateChanged("direct-disconnect");
        }

        /// <summary>
        /// Runs before any incoming packet is queued for handling. Empty data is refused. Ids with
        /// no session pass unchanged. An unaccepted peer may send only SessionRoleHello. Gameplay
        /// peers send anything. Accepted spectators are limited to the types the spectator policy
        /// allows.
        /// </summary>
        protected override bool ShouldAcceptIncomingPacket(int peerId, byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            // Activity is touched before any filtering, so even rejected packets keep the session
            // fresh.
            TouchClientActivity(peerId);

            if (!_clients.TryGetValue(peerId, out PeerSession client))
            {
                return true;
            }

            PacketType packetType;
            try
            {
                packetType = PacketSerializer.Dispatch(data);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDiag($"[BT SPECTATOR] Dropped undecodable packet peerId={peerId} bytes={data.Length}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }

            if (!client.GetAccepted())
            {
                return packetType == PacketType.SessionRoleHello;
            }

            if (!client.IsSpectator())
            {
                return true;
            }

            if (SpectatorPacketPolicy.IsAcceptedSpectatorToHostAllowed(data))
            {
                return true;
            }

            DiagnosticLog2.LogDiag(
                $"[BT SPECTATOR] Dropped spectator->host packet peerId={peerId} type={packetType}");
            return false;
        }

        /// <summary>
        /// Decides a peer's role once per connection. A rejected hello sends a rejection packet but
        /// leaves the peer connected and unaccepted, so a later hello can still succeed. Each
        /// outcome also records role-result telemetry.
        /// </summary>
        internal void HandleSessionRoleHello(SessionRoleHelloPacket pkt, int peerId)
        {
            DiagnosticLog2.LogDiag(
                $"[BT MODULE PARITY] JoinManifest side=host phase=session-role peerId={peerId} role={pkt.Role} "
                + "clientVersion=" + pkt.ClientVersion + " modHash=missing moduleCount=unknown reason=no-session-role-manifest");

            // With no session there is no safe path to reply, so only telemetry is recorded.
            if (peerId < 0 || !_clients.TryGetValue(peerId, out PeerSession client))
            {
                DiagnosticLog2.LogDiag($"[BT SESSION ROLE] Reject role={pkt.Role} reason=unknown-peer peerId={peerId}");
                SendSessionRoleResult(peerId, pkt.Role, default(CoopSessionRole), false, "unknown-peer", pkt.DisplayName);
                return;
            }

            // A role is locked once accepted. Repeating the same role re-sends the accepted
            // packet. Asking for a different role is rejected and the lock is kept.
            if (client.GetAccepted())
            {
                if (pkt.Role == client.GetRole())
                {
                    SendToGameplayPeer(
                        peerId,
                        PacketSerializer.SerializeSessionRoleAccepted(
                            new SessionRoleAcceptedPacket
                            {
                                Role = client.GetRole(),
                                Message = client.GetRole() == CoopSessionRole.Spectator
                                    ? "Connected as spectator. Waiting for the next live co-op battle."
                                    : "Connected as gameplay client."
                            }),
                        DeliveryMethod.ReliableOrdered);

                    DiagnosticLog2.LogDiag($"[BT SESSION ROLE] Ignored duplicate role hello peerId={peerId} role={pkt.Role}");
                    SendSessionRoleResult(peerId, pkt.Role, client.GetRole(), true, "duplicate-role-hello", pkt.DisplayName);
                    return;
                }

                SendToGameplayPeer(
                    peerId,
                    PacketSerializer.SerializeSessionRoleRejected(
                        new SessionRoleRejectedPacket
                        {
                            Role = pkt.Role,
                            Reason = "Session role is already locked for this connection."
                        }),
                    DeliveryMethod.ReliableOrdered);

                DiagnosticLog2.LogDiag($"[BT SESSION ROLE] Rejected role change peerId={peerId} existing={client.GetRole()} requested={pkt.Role}");
                SendSessionRoleResult(peerId, pkt.Role, client.GetRole(), false, "role-change-rejected", pkt.DisplayName);
                return;
            }

            if (pkt.Role != CoopSessionRole.GameplayClient && pkt.Role != CoopSessionRole.Spectator)
            {
                SendToGameplayPeer(
                    peerId,
                    PacketSerializer.SerializeSessionRoleRejected(
                        new SessionRoleRejectedPacket
                        {
                            Role = pkt.Role,
                            Reason = "Unknown co-op session role."
                        }),
                    DeliveryMethod.ReliableOrdered);

                SendSessionRoleResult(peerId, pkt.Role, default(CoopSessionRole), false, "unknown-role", pkt.DisplayName);
                return;
            }

            // Only one gameplay client is allowed. The requester is excluded from the check,
            // although its session is not yet accepted as gameplay at this point anyway.
            if (pkt.Role == CoopSessionRole.GameplayClient && GameplayPeerIds.Any(id => id != peerId))
            {
                SendToGameplayPeer(
                    peerId,
                    PacketSerializer.SerializeSessionRoleRejected(
                        new SessionRoleRejectedPacket
                        {
                            Role = pkt.Role,
                            Reason = "A gameplay client is already connected."
                        }),
                    DeliveryMethod.ReliableOrdered);

                SendSessionRoleResult(peerId, pkt.Role, CoopSessionRole.GameplayClient, false, "gameplay-slot-full", pkt.DisplayName);
                return;
            }

            // SpectatorPeerIds prunes dead spectators first, so their slots are freed before
            // counting. Example: 32 other live spectators cause the 33rd hello to be rejected.
            if (pkt.Role == CoopSessionRole.Spectator && SpectatorPeerIds.Count(id => id != peerId) >= MaxSpectators)
            {
                SendToGameplayPeer(
                    peerId,
                    PacketSerializer.SerializeSessionRoleRejected(
                        new SessionRoleRejectedPacket
                        {
                            Role = pkt.Role,
                            Reason = "The spectator slots are full."
                        }),
                    DeliveryMethod.ReliableOrdered);

                SendSessionRoleResult(peerId, pkt.Role, CoopSessionRole.Spectator, false, "spectator-slots-full", pkt.DisplayName);
                return;
            }

            client.SetRole(pkt.Role);
            client.SetAccepted(true);
            // The display name is sanitized and stored only for spectators; gameplay clients get
            // an empty name.
            client.SetSpectatorName(
                pkt.Role == CoopSessionRole.Spectator ? SanitizeDisplayName(pkt.DisplayName) : "");

            SendToGameplayPeer(
                peerId,
                PacketSerializer.SerializeSessionRoleAccepted(
                    new SessionRoleAcceptedPacket
                    {
                        Role = pkt.Role,
                        Message = pkt.Role == CoopSessionRole.Spectator
                            ? "Connected as spectator. Waiting for the next live co-op battle."
                            : "Connected as gameplay client."
                    }),
                DeliveryMethod.ReliableOrdered);

            if (pkt.Role == CoopSessionRole.GameplayClient)
            {
                // Queues a one-byte PlayerSync envelope addressed to the new gameplay peer on the
                // reliable ordered channel.
                EnqueuePacket(new NetworkEnvelope(new byte[] { (byte)PacketType.PlayerSync }, peerId, DeliveryMethod.ReliableOrdered, 0));

                DiagnosticLog2.LogDiag($"[BT SESSION ROLE] Accepted gameplay client peerId={peerId}");
                SendSessionRoleResult(peerId, pkt.Role, client.GetRole(), true, "accepted", pkt.DisplayName);
                RaiseSpectatorStateChanged("gameplay-role-accepted");
                return;
            }

            EnqueueNotification("[BT] Spectator " + client.GetSpectatorName() + " connected");
            DiagnosticLog2.LogDiag($"[BT SPECTATOR] Accepted spectator peerId={peerId} displayName='{client.GetSpectatorName()}'");
            SendSessionRoleResult(peerId, pkt.Role, client.GetRole(), true, "accepted", pkt.DisplayName);
            RaiseSpectatorStateChanged("spectator-role-accepted");
        }

        /// <summary>
        /// Records role-result telemetry only. The display name is reduced to a present or absent
        /// flag, so the name itself is not logged.
        /// </summary>
        private void SendSessionRoleResult(int peerId, CoopSessionRole requestedRole, CoopSessionRole resultRole, bool accepted, string reason, string displayName)
        {
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogOnceEvent(
                "RoleResult",
                $"host|{peerId}|{requestedRole}|{resultRole}|{accepted}|{reason}",
                new KeyValuePair<string, object>[]
                {
                    TelemetryLog.CreateField("side", "host"),
                    TelemetryLog.CreateField("peerId", peerId),
                    TelemetryLog.CreateField("requestedRole", requestedRole),
                    TelemetryLog.CreateField("resultRole", resultRole),
                    TelemetryLog.CreateField("accepted", accepted),
                    TelemetryLog.CreateField("reason", reason),
                    TelemetryLog.CreateField("displayNamePresent", !string.IsNullOrWhiteSpace(displayName))
                }));
        }

        /// <summary>
        /// Player counts come from CountPeersByRole, which does not prune. Any exception from
        /// telemetry is left to SafeInvoke.
        /// </summary>
        private void RaiseSpectatorStateChanged(string reason)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                CountPeersByRole(out int gameplayCount, out int spectatorCount, out int readyCount);
                TelemetryLog.LogPlayerCounts(gameplayCount, spectatorCount, readyCount, reason);
            });
        }

        /// <summary>
        /// Handles only callbacks for this listen socket or for connections already mapped.
        /// Connecting triggers the accept. Connected only confirms the mapping. ClosedByPeer and
        /// ProblemDetectedLocally remove the peer and release what it held, in the same order as a
        /// direct disconnect.
        /// </summary>
        private void OnSteamConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t callback)
        {
            bool knownConnection = HasSteamRelayClientConnection(callback.m_hConn);
            if (callback.m_info.m_hListenSocket.m_HSteamListenSocket != _steamRelayListenSocket.m_HSteamListenSocket
                && !knownConnection)
            {
                return;
            }

            ESteamNetworkingConnectionState steamState = callback.m_info.m_eState;
            if (steamState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
            {
                // Steam clients are refused while the direct transport is active.
                if (CoopSession.ActiveTransport != CoopTransportKind.None && CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
                {
                    DiagnosticLog2.LogDiag($"[STEAM RELAY] Host rejected connection; activeTransport={CoopSession.ActiveTransport}");
                    SteamNetworkingSockets.CloseConnection(callback.m_hConn, 0, "BT active transport already selected", false);
                    return;
                }

                EResult acceptResult = SteamNetworkingSockets.AcceptConnection(callback.m_hConn);
                if (acceptResult == EResult.k_EResultOK)
                {
                    // The transport is locked and the peer id assigned at accept time, so the
                    // session already exists when the later Connected callback arrives.
                    CoopSession.ActiveTransport = CoopTransportKind.SteamRelay;
                    ulong remoteSteamId = callback.m_info.m_identityRemote.GetSteamID64();
                    int acceptedPeerId = GetOrCreateSteamRelayClient(callback.m_hConn, remoteSteamId);
                    EnqueueNotification("[BT] Steam relay client connected");
                    DiagnosticLog2.LogDiag($"[STEAM RELAY] Host accepted connection={callback.m_hConn.m_HSteamNetConnection} "
                        + $"peerId={acceptedPeerId} remote={remoteSteamId}; waiting for role hello");
                    return;
                }

                DiagnosticLog2.LogDiag($"[STEAM RELAY] Host accept failed result={acceptResult}");
                SteamNetworkingSockets.CloseConnection(callback.m_hConn, 0, "BT accept failed", false);
                return;
            }

            if (steamState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
            {
                CoopSession.ActiveTransport = CoopTransportKind.SteamRelay;
                ulong remoteSteamId = callback.m_info.m_identityRemote.GetSteamID64();
                // For a connection accepted above, GetOrCreateSteamRelayClient returns the
                // existing peer id instead of making a second session.
                int connectedPeerId = GetOrCreateSteamRelayClient(callback.m_hConn, remoteSteamId);
                DiagnosticLog2.LogDiag($"[STEAM RELAY] Host connected connection={callback.m_hConn.m_HSteamNetConnection} "
                    + $"peerId={connectedPeerId} remote={remoteSteamId}");
                return;
            }

            if (steamState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
                || steamState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally)
            {
                // False means the connection was never mapped or was already removed, so no
                // cleanup or notification is repeated.
                if (!TryRemoveSteamRelayClient(callback.m_hConn, out int peerId, out bool wasGameplay, out bool wasSpectator))
                {
                    return;
                }

                if (wasGameplay)
                {
                    SaveTransferCoordinator.OnPeerDisconnected(peerId, false, "steam-gameplay-disconnect");
                    SaveTransferCoordinator.ReleaseCharacterSlotLocks(peerId, "steam-disconnect");
                    DeploymentGate.RemovePeerFromGate(peerId, "steam-gameplay-disconnect");
                    PacketDispatcher.GetInstance().RemovePeer(peerId, "steam-gameplay-disconnect");
                    EnqueuePacket(PacketSerializer.SerializePlayerDespawn());
                }

                if (wasSpectator)
                {
                    SaveTransferCoordinator.OnPeerDisconnected(peerId, true, "steam-spectator-disconnect");
                    DeploymentGate.RemovePeerFromGate(peerId, "steam-spectator-disconnect");
                    SpNativeBattleHostMissionBehavior.RecoverSpectatorControlForPeer(peerId, "steam-disconnect");
                }

                EnqueueNotification($"[BT] Steam relay client disconnected ({steamState})");
                DiagnosticLog2.LogDiag($"[STEAM RELAY] Host disconnected peerId={peerId} "
                    + "role=" + (wasGameplay ? "gameplay" : (wasSpectator ? "spectator" : "unknown")) + " "
                    + $"state={steamState} reason={callback.m_info.m_eEndReason}");
                TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                    "GameplayFlow",
                    new KeyValuePair<string, object>[]
                    {
                        TelemetryLog.CreateField("flow", "peer-disconnected"),
                        TelemetryLog.CreateField("role", wasGameplay ? "GameplayClient" : (wasSpectator ? "Spectator" : "Unknown")),
                        TelemetryLog.CreateField("peerId", peerId),
                        TelemetryLog.CreateField("transport", CoopTransportKind.SteamRelay),
                        TelemetryLog.CreateField("reason", steamState)
                    }));
                RaiseSpectatorStateChanged("steam-disconnect");
            }
        }

        /// <summary>
        /// Works on a snapshot of relay peers taken under the gate. For each peer it first drains
        /// up to four queued reliable messages, then reads incoming messages in batches of 32.
        /// Every native message is released in finally, even when it is skipped or rejected.
        /// </summary>
        private void PollSteamRelay()
        {
            const int maxMessages = 32;
            foreach (SteamConnectionEntry entry in GetSteamRelayPeers())
            {
                FlushSteamReliableSendQueue(entry.PeerId);
                var messageHandles = new IntPtr[maxMessages];

                int received;
                do
                {
                    received = SteamNetworkingSockets.ReceiveMessagesOnConnection(entry.Connection, messageHandles, messageHandles.Length);
                    for (int index = 0; index < received; index++)
                    {
                        SteamNetworkingMessage_t message = Marshal.PtrToStructure<SteamNetworkingMessage_t>(messageHandles[index]);
                        try
                        {
                            if (message.m_cbSize <= 0 || message.m_pData == IntPtr.Zero)
                            {
                                continue;
                            }

                            // The payload is copied into a managed array before the native message
                            // is released.
                            byte[] data = new byte[message.m_cbSize];
                            Marshal.Copy(message.m_pData, data, 0, message.m_cbSize);
                            if (!ShouldAcceptIncomingPacket(entry.PeerId, data))
                            {
                                continue;
                            }

                            // Every relay message is tagged ReliableOrdered whatever flag the
                            // client used to send it.
                            EnqueueReceivedPacket(new NetworkEnvelope(data, entry.PeerId, DeliveryMethod.ReliableOrdered, 0));
                        }
                        finally
                        {
                            SteamNetworkingMessage_t.Release(messageHandles[index]);
                        }
                    }
                }
                while (received == messageHandles.Length);

                LogSteamQueueHealth(entry.PeerId);
            }
        }

        /// <summary>
        /// Logs only during a single-player native battle, at most once every 5 s per peer. Queue
        /// figures are read under the gate; the Steam status query and the log write happen outside
        /// it.
        /// </summary>
        private void LogSteamQueueHealth(int peerId)
        {
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            int queuedMessages = 0;
            int queuedBytes = 0;
            string queueHead = "none";
            long queueHeadAgeMs = 0;

            lock (_steamRelayGate)
            {
                if (!_steamRelayClientsByPeerId.ContainsKey(peerId))
                {
                    return;
                }

                if (_steamQueueHealthLoggedAt.TryGetValue(peerId, out DateTime lastLoggedAt)
                    && now < lastLoggedAt)
                {
                    return;
                }

                _steamQueueHealthLoggedAt[peerId] = now + SteamQueueHealthLogInterval;

                if (_steamReliableSendQueuesByPeerId.TryGetValue(peerId, out PeerSendQueue queue))
                {
                    queuedMessages = queue.messages.Count;
                    queuedBytes = queue.QueuedBytes;
                    if (queue.messages.Count > 0)
                    {
                        QueuedReliableMessage head = queue.messages.Peek();
                        queueHead = DescribeSteamDeferralTypeOnly(head.Payload);
                        queueHeadAgeMs = (long)(now - head.EnqueuedUtc).TotalMilliseconds;
                    }
                }
            }

            string status = TryAppendSteamRelayStatus(peerId, out SteamNetConnectionRealTimeStatus_t realTime)
                ? FormatSteamRelayRealTimeStatus(realTime)
                : "unavailable";
            string role = _clients.TryGetValue(peerId, out PeerSession client)
                ? (client.IsGameplayClient() ? "gameplay" : (client.IsSpectator() ? "spectator" : "unknown"))
                : "unknown";

            DiagnosticLog2.LogDiag($"[STEAM RELAY] Host health peerId={peerId} role={role} inBattle=1 "
                + $"queuedReliableMessages={queuedMessages} queuedReliableBytes={queuedBytes} "
                + $"headType={queueHead} headAgeMs={queueHeadAgeMs} steam={status}");
        }

        /// <summary>
        /// Sends at most four messages and 32 KiB per poll, but the first message is always tried
        /// even if it is larger than 32 KiB. Example: two 20 KiB messages: the first is sent, then
        /// 40 KiB would exceed the limit, so the second waits. The head is only peeked before
        /// sending, so a refused message stays queued for the next poll.
        /// </summary>
        private void FlushSteamReliableSendQueue(int peerId)
        {
            const int maxMessagesPerPoll = 4;
            const int maxClientBytesPerPoll = 32 * 1024;
            int sentBytes = 0;
            for (int sends = 0; sends < maxMessagesPerPoll; sends++)
            {
                QueuedReliableMessage queued;
                PeerSendQueue queue;
                lock (_steamRelayGate)
                {
                    if (!_steamReliableSendQueuesByPeerId.TryGetValue(peerId, out queue)
                        || queue.messages.Count == 0)
                    {
                        return;
                    }

                    queued = queue.messages.Peek();
                }

                if (sends > 0 && sentBytes + queued.Payload.Length > maxClientBytesPerPoll)
                {
                    return;
                }

                // Steam is called outside the gate. A refusal records backpressure and ends this
                // peer's flush for this poll.
                if (!TrySendSteamRelayReliable(peerId, queued.Payload, Constants.k_nSteamNetworkingSend_Reliable, false, out EResult result))
                {
                    LogSteamReliableSendBackpressure(peerId, queued, result);
                    return;
                }

                string reliableRecovery;
                bool log;
                lock (_steamRelayGate)
                {
                    // The queue is checked again after the send because it may have been cleared
                    // or removed while the gate was released.
                    if (!_steamReliableSendQueuesByPeerId.TryGetValue(peerId, out queue) || queue.messages.Count == 0)
                    {
                        return;
                    }

                    log = TryGetSteamRelayReliableRecovery(peerId, queue, out reliableRecovery);
                    QueuedReliableMessage dequeued = queue.messages.Dequeue();
                    // Clamped at zero so the byte total cannot go negative.
                    queue.QueuedBytes = Math.Max(0, queue.QueuedBytes - dequeued.Payload.Length);
                }

                if (log)
                {
                    DiagnosticLog2.LogDiag(reliableRecovery);
                }

                sentBytes += queued.Payload.Length;
            }
        }

        /// <summary>
        /// The first failure starts a backpressure episode and zeroes its peak stats. Each failure
        /// then raises the peaks. A line is logged at the first failure and afterwards no more than
        /// once every 5 s. Steam status is fetched before taking the gate.
        /// </summary>
        private void LogSteamReliableSendBackpressure(int peerId, QueuedReliableMessage queued, EResult result)
        {
            DateTime now = DateTime.UtcNow;
            string status;
            int pendingReliable;
            long queueTimeUs;

            if (TryAppendSteamRelayStatus(peerId, out SteamNetConnectionRealTimeStatus_t realTime))
            {
                status = FormatSteamRelayRealTimeStatus(realTime);
                pendingReliable = realTime.m_cbPendingReliable;
                queueTimeUs = (long)realTime.m_usecQueueTime;
            }
            else
            {
                status = "unavailable";
                pendingReliable = 0;
                queueTimeUs = 0;
            }

            bool shouldLog = false;
            string message = "";
            lock (_steamRelayGate)
            {
                if (!_steamReliableSendQueuesByPeerId.TryGetValue(peerId, out PeerSendQueue queue))
                {
                    return;
                }

                if (!queue.hasBackpressure)
                {
                    queue.hasBackpressure = true;
                    queue.backpressureStartedUtc = now;
                    queue.lastBackpressureLogUtc = DateTime.MinValue;
                    queue.failureCount = 0;
                    queue.maxQueuedMessages = 0;
                    queue.maxQueuedBytes = 0;
                    queue.maxSteamPendingReliable = 0;
                    queue.maxSteamQueueTimeUs = 0;
                }

                queue.failureCount++;
                queue.maxQueuedMessages = Math.Max(queue.maxQueuedMessages, queue.messages.Count);
                queue.maxQueuedBytes = Math.Max(queue.maxQueuedBytes, queue.QueuedBytes);
                queue.maxSteamPendingReliable = Math.Max(queue.maxSteamPendingReliable, pendingReliable);
                queue.maxSteamQueueTimeUs = Math.Max(queue.maxSteamQueueTimeUs, queueTimeUs);

                if (queue.lastBackpressureLogUtc == DateTime.MinValue
                    || now - queue.lastBackpressureLogUtc >= SteamReliableBackpressureLogInterval)
                {
                    queue.lastBackpressureLogUtc = now;
                    shouldLog = true;
                    long blockedMs = (long)(now - queue.backpressureStartedUtc).TotalMilliseconds;
                    long queuedAgeMs = (long)(now - queued.EnqueuedUtc).TotalMilliseconds;
                    message =
                        $"[STEAM RELAY] Host reliable send backpressure peerId={peerId} "
                        + $"result={result} blockedMs={blockedMs} failures={queue.failureCount} "
                        + $"queued={queue.messages.Count} queuedBytes={queue.QueuedBytes} "
                        + $"headType={DescribeSteamDeferralTypeOnly(queued.Payload)} headBytes={queued.Payload.Length} headAgeMs={queuedAgeMs} "
                        + $"steam={status}";
                }
            }

            if (shouldLog)
            {
                DiagnosticLog2.LogDiag(message);
            }
        }

        /// <summary>
        /// On the first successful send after backpressure, builds a summary of the episode's peaks
        /// and resets them. A queue without backpressure gives no message.
        /// </summary>
        private static bool TryGetSteamRelayReliableRecovery(
            int peerId,
            PeerSendQueue queue,
            out string message)
        {
            if (!queue.hasBackpressure)
            {
                message = "";
                return false;
            }

            long blockedMs = (long)(DateTime.UtcNow - queue.backpressureStartedUtc).TotalMilliseconds;
            message = $"[STEAM RELAY] Host reliable send recovered peerId={peerId} "
                + $"blockedMs={blockedMs} failures={queue.failureCount} "
                + $"maxQueued={queue.maxQueuedMessages} maxQueuedBytes={queue.maxQueuedBytes} "
                + $"maxSteamPendingReliable={queue.maxSteamPendingReliable} "
                + $"maxSteamQueueTimeUs={queue.maxSteamQueueTimeUs}";
            ResetBackpressure(queue);
            return true;
        }

        /// <summary>
        /// Looks up the peer's relay connection and returns its real-time status, or false when the
        /// peer is unmapped or Steam returns no status.
        /// </summary>
        private bool TryAppendSteamRelayStatus(int peerId, out SteamNetConnectionRealTimeStatus_t realTime)
        {
            realTime = default;
            if (!TryGetSteamRelayConnection(peerId, out HSteamNetConnection connection))
            {
                return false;
            }

            return TryGetSteamRelayRealTimeStatus(connection, out realTime);
        }

        /// <summary>
        /// Asks for zero lanes. Any exception or non-OK result is reported as no status.
        /// </summary>
        private static bool TryGetSteamRelayRealTimeStatus(
            HSteamNetConnection connection,
            out SteamNetConnectionRealTimeStatus_t realTime)
        {
            realTime = default;
            var laneStatus = new SteamNetConnectionRealTimeLaneStatus_t();
            try
            {
                return SteamNetworkingSockets.GetConnectionRealTimeStatus(connection, ref realTime, 0, ref laneStatus) == EResult.k_EResultOK;
            }
            catch
            {
                realTime = default;
                return false;
            }
        }

        private static string DescribeSteamRelayConnectionStatus(HSteamNetConnection connection)
        {
            if (!TryGetSteamRelayRealTimeStatus(connection, out SteamNetConnectionRealTimeStatus_t realTime))
            {
                return "unavailable";
            }

            return FormatSteamRelayRealTimeStatus(realTime);
        }

        private static string FormatSteamRelayRealTimeStatus(SteamNetConnectionRealTimeStatus_t realTime)
        {
            return $"state={realTime.m_eState} ping={realTime.m_nPing} "
                + $"pendingRel={realTime.m_cbPendingReliable} pendingUnrel={realTime.m_cbPendingUnreliable} "
                + $"sentUnackedRel={realTime.m_cbSentUnackedReliable} sendRate={realTime.m_nSendRateBytesPerSecond} "
                + $"queueTimeUs={(long)realTime.m_usecQueueTime} outBps={realTime.m_flOutBytesPerSec:0} "
                + $"inBps={realTime.m_flInBytesPerSec:0} qualityLocal={realTime.m_flConnectionQualityLocal:0.00} "
                + $"qualityRemote={realTime.m_flConnectionQualityRemote:0.00}";
        }

        /// <summary>
        /// Produces "TypeName(firstByte)" for logs. It falls back to "undecodable(firstByte)" when
        /// Dispatch throws, and "empty" for no data.
        /// </summary>
        private static string DescribeSteamDeferralTypeOnly(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "empty";
            }

            try
            {
                PacketType packetType = PacketSerializer.Dispatch(data);
                return $"{packetType}({data[0]})";
            }
            catch
            {
                return $"undecodable({data[0]})";
            }
        }

        /// <summary>
        /// Allows at most 64 queued messages and 256 KiB per peer. Example: 250 KiB already queued
        /// plus an 8 KiB message totals 258 KiB and is blocked with "steam-local-queue-bytes".
        /// </summary>
        private bool HasSteamRelayReliableSendCapacity(int peerId, int nextBytes, out string blockedReason)
        {
            blockedReason = "";

            lock (_steamRelayGate)
            {
                if (!_steamReliableSendQueuesByPeerId.TryGetValue(
                    peerId,
                    out PeerSendQueue queue))
                {
                    blockedReason = "steam-disconnected";
                    return false;
                }

                if (queue.messages.Count >= 64)
                {
                    blockedReason = "steam-local-queue-messages";
                    return false;
                }

                if (queue.QueuedBytes + nextBytes > 256 * 1024)
                {
                    blockedReason = "steam-local-queue-bytes";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Peers without a queue, meaning unmapped ones, are silently skipped. Each entry records
        /// its enqueue time for the head-age figures in the logs.
        /// </summary>
        private void EnqueueSteamRelayReliableSend(int peerId, byte[] data)
        {
            if (data == null)
            {
                return;
            }

            lock (_steamRelayGate)
            {
                if (!_steamReliableSendQueuesByPeerId.TryGetValue(
                    peerId,
                    out PeerSendQueue queue))
                {
                    return;
                }

                queue.messages.Enqueue(new QueuedReliableMessage(data));
                queue.QueuedBytes += data.Length;
            }
        }

        /// <summary>
        /// Does nothing when the queue is already empty. Otherwise it resets the backpressure stats
        /// along with the messages, so no recovery line follows for the discarded backlog.
        /// </summary>
        private void DropSteamRelayReliableQueue(int peerId, byte[] priorityData)
        {
            lock (_steamRelayGate)
            {
                if (!_steamReliableSendQueuesByPeerId.TryGetValue(
                    peerId,
                    out PeerSendQueue queue))
                {
                    return;
                }

                int droppedMessages = queue.messages.Count;
                int droppedBytes = queue.QueuedBytes;
                if (droppedMessages == 0 && droppedBytes == 0)
                {
                    return;
                }

                queue.messages.Clear();
                queue.QueuedBytes = 0;
                ResetBackpressure(queue);

                DiagnosticLog2.LogDiag($"[STEAM RELAY] priority reliable send dropped queued reliable traffic "
                    + $"peerId={peerId} droppedMessages={droppedMessages} droppedBytes={droppedBytes} "
                    + $"priorityType={DescribeSteamDeferralTypeOnly(priorityData)} "
                    + $"priorityBytes={priorityData?.Length ?? 0}");
            }
        }

        /// <summary>
        /// Unlike ClearSteamRelayClients, this keeps every mapping and queue object and only
        /// empties them.
        /// </summary>
        private void ClearSteamReliableSendQueues()
        {
            lock (_steamRelayGate)
            {
                foreach (PeerSendQueue queue in _steamReliableSendQueuesByPeerId.Values)
                {
                    queue.messages.Clear();
                    queue.QueuedBytes = 0;
                    ResetBackpressure(queue);
                }
            }
        }

        private static void ResetBackpressure(PeerSendQueue queue)
        {
            queue.hasBackpressure = false;
            queue.backpressureStartedUtc = DateTime.MinValue;
            queue.lastBackpressureLogUtc = DateTime.MinValue;
            queue.failureCount = 0;
            queue.maxQueuedMessages = 0;
            queue.maxQueuedBytes = 0;
            queue.maxSteamPendingReliable = 0;
            queue.maxSteamQueueTimeUs = 0;
        }

        private bool IsSteamRelayClientConnected(int peerId)
        {
            lock (_steamRelayGate)
            {
                return _steamRelayClientsByPeerId.ContainsKey(peerId);
            }
        }

        private bool TryGetSteamRelayConnection(int peerId, out HSteamNetConnection connection)
        {
            lock (_steamRelayGate)
            {
                return _steamRelayClientsByPeerId.TryGetValue(peerId, out connection);
            }
        }

        private bool HasSteamRelayClientConnection(HSteamNetConnection connection)
        {
            uint connectionHandle = GetSteamRelayConnectionHandle(connection);
            if (connectionHandle == 0)
            {
                return false;
            }

            lock (_steamRelayGate)
            {
                return _steamRelayPeerIdsByConnection.ContainsKey(connectionHandle);
            }
        }

        /// <summary>
        /// Idempotent per connection handle. The first call creates the peer id, both map entries,
        /// an empty send queue and an unaccepted PeerSession whose address is "steam:" plus the
        /// SteamID64, or "steam-connection:" plus the handle when the identity is 0.
        /// </summary>
        private int GetOrCreateSteamRelayClient(HSteamNetConnection connection, ulong remoteSteamId)
        {
            uint connectionHandle = GetSteamRelayConnectionHandle(connection);
            lock (_steamRelayGate)
            {
                if (_steamRelayPeerIdsByConnection.TryGetValue(connectionHandle, out int existingPeerId))
                {
                    return existingPeerId;
                }

                int peerId = CreateSteamRelayClientHandleLocked();
                _steamRelayPeerIdsByConnection[connectionHandle] = peerId;
                _steamRelayClientsByPeerId[peerId] = connection;
                _steamReliableSendQueuesByPeerId[peerId] = new PeerSendQueue();
                string address = remoteSteamId != 0
                    ? $"steam:{remoteSteamId}"
                    : $"steam-connection:{connectionHandle}";
                _clients[peerId] = new PeerSession(peerId, address);
                return peerId;
            }
        }

        /// <summary>
        /// Must be called with the gate held. It skips any id already present in _clients or the
        /// relay map. Example: counter at -1 with id 0 taken by another session gives 1.
        /// </summary>
        private int CreateSteamRelayClientHandleLocked()
        {
            int handle;
            do
            {
                handle = Interlocked.Increment(ref _steamRelayClientHandleCounter);
            }
            while (_clients.ContainsKey(handle) || _steamRelayClientsByPeerId.ContainsKey(handle));

            return handle;
        }

        /// <summary>
        /// The maps are cleared under the gate and the session is removed outside it. The result is
        /// still true when the session was already gone, with both role flags left false.
        /// </summary>
        private bool TryRemoveSteamRelayClient(
            HSteamNetConnection connection,
            out int peerId,
            out bool wasGameplay,
            out bool wasSpectator)
        {
            peerId = -1;
            wasGameplay = false;
            wasSpectator = false;
            uint connectionHandle = GetSteamRelayConnectionHandle(connection);

            lock (_steamRelayGate)
            {
                if (!_steamRelayPeerIdsByConnection.TryGetValue(connectionHandle, out peerId))
                {
                    return false;
                }

                _steamRelayPeerIdsByConnection.Remove(connectionHandle);
                _steamRelayClientsByPeerId.Remove(peerId);
                _steamReliableSendQueuesByPeerId.Remove(peerId);
                _steamQueueHealthLoggedAt.Remove(peerId);
            }

            if (_clients.TryRemove(peerId, out PeerSession client))
            {
                wasGameplay = client.IsGameplayClient();
                wasSpectator = client.IsSpectator();
            }

            return true;
        }

        /// <summary>
        /// Used when a spectator is pruned. It drops the maps, queue and health timer for the id,
        /// but does not touch _clients, which the caller has already handled.
        /// </summary>
        private void RemoveSteamRelayClientByPeerId(int peerId)
        {
            lock (_steamRelayGate)
            {
                if (_steamRelayClientsByPeerId.TryGetValue(peerId, out HSteamNetConnection connection))
                {
                    _steamRelayClientsByPeerId.Remove(peerId);
                    _steamRelayPeerIdsByConnection.Remove(GetSteamRelayConnectionHandle(connection));
                }

                _steamReliableSendQueuesByPeerId.Remove(peerId);
                _steamQueueHealthLoggedAt.Remove(peerId);
            }
        }

        /// <summary>
        /// Resets the counter to -1 so relay peer ids start again at 0 after a stop.
        /// </summary>
        private void ClearSteamRelayClients()
        {
            lock (_steamRelayGate)
            {
                _steamRelayClientsByPeerId.Clear();
                _steamRelayPeerIdsByConnection.Clear();
                _steamReliableSendQueuesByPeerId.Clear();
                _steamQueueHealthLoggedAt.Clear();
                _steamRelayClientHandleCounter = -1;
            }
        }

        private HSteamNetConnection[] GetSteamRelayConnections()
        {
            lock (_steamRelayGate)
            {
                return _steamRelayClientsByPeerId.Values.ToArray();
            }
        }

        private SteamConnectionEntry[] GetSteamRelayPeers()
        {
            lock (_steamRelayGate)
            {
                return _steamRelayClientsByPeerId
                    .Select(x => new SteamConnectionEntry(x.Key, x.Value))
                    .ToArray();
            }
        }

        private static uint GetSteamRelayConnectionHandle(HSteamNetConnection connection)
        {
            return connection.m_HSteamNetConnection;
        }

        /// <summary>
        /// Per-peer reliable backlog. QueuedBytes is a running total kept alongside the queue, and
        /// the remaining fields track one backpressure episode from the first refused send until
        /// TryGetSteamRelayReliableRecovery or ResetBackpressure clears it.
        /// </summary>
        private sealed class PeerSendQueue
        {
            public readonly Queue<QueuedReliableMessage> messages = new Queue<QueuedReliableMessage>();
            public int QueuedBytes;
            public bool hasBackpressure;
            public DateTime backpressureStartedUtc;
            public DateTime lastBackpressureLogUtc;
            public int failureCount;
            public int maxQueuedMessages;
            public int maxQueuedBytes;
            public int maxSteamPendingReliable;
            public long maxSteamQueueTimeUs;
        }

        /// <summary>
        /// A queued payload with the time it was queued, used to report head age in the health and
        /// backpressure logs.
        /// </summary>
        private sealed class QueuedReliableMessage
        {
            public QueuedReliableMessage(byte[] payload)
            {
                Payload = payload;
                EnqueuedUtc = DateTime.UtcNow;
            }

            public byte[] Payload { get; }

            public DateTime EnqueuedUtc { get; }
        }

        /// <summary>
        /// A peer id and connection pair copied out under the gate, so PollSteamRelay can loop
        /// without holding the lock.
        /// </summary>
        private readonly struct SteamConnectionEntry
        {
            public SteamConnectionEntry(int peerId, HSteamNetConnection connection)
            {
                PeerId = peerId;
                Connection = connection;
            }

            public int PeerId { get; }

            public HSteamNetConnection Connection { get; }
        }
    }
}
