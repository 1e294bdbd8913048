/*
 * Runs the client side of a co-op session, which reaches the host either over a direct LiteNetLib
 * UDP connection or over a Steam relay P2P connection. Every outgoing packet is serialized and
 * passed through two filters: a spectator read-only guard and a single-player-native-battle guard.
 * When CoopSession.ActiveTransport is SteamRelay the packet goes to Steam, and otherwise it goes
 * to the LiteNetLib server peer. Reliable Steam sends wait in a queue that Poll drains in small
 * batches, and backpressure telemetry is logged whenever Steam refuses one. Poll must be called
 * regularly because it pumps both transports and pushes received bytes into the base class queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BannerlordTogether.Packets;
using Steamworks;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using Spectating;

namespace BannerlordTogether.Network
{
    /// <summary>
    /// Holds at most one host connection per transport: _serverPeer for LiteNetLib and
    /// _steamConnection for Steam. Connection events from either transport set the active
    /// transport, send the role hello and, when the connection is lost, inject a despawn packet and
    /// a notification.
    /// </summary>
    public class CoopClient : CoopNetworkBase
    {
        /// <summary>
        /// Set only when LiteNetLib reports the host connection, and cleared on disconnect or Stop.
        /// While it is null, LiteNetLib sends return without doing anything.
        /// </summary>
        LiteNetLib.NetPeer _serverPeer;
        /// <summary>
        /// Pre-incremented for each world snapshot, so the first snapshot carries 1. The number is
        /// consumed even when a filter later drops that snapshot.
        /// </summary>
        uint             _localSeq = 0;
        /// <summary>
        /// Soft byte cap per flush. The first message of a poll is always attempted, even when it
        /// alone is larger than this.
        /// </summary>
        const int        SteamReliableSendBatchMaxBytes = 32 * 1024;
        const int        SteamReliableSendMaxPerPoll = 4;
        /// <summary>
        /// FIFO of reliable payloads waiting for Steam. The head is removed only after Steam
        /// accepts it, so a refused message blocks the ones behind it and order is kept.
        /// </summary>
        readonly Queue<QueuedSteamMessage> _pendingSteamReliableSends = new Queue<QueuedSteamMessage>();
        /// <summary>
        /// While reliable sends keep failing, the backpressure warning is written at most once per
        /// this interval.
        /// </summary>
        static readonly TimeSpan SteamRelayBackpressureLogInterval = TimeSpan.FromSeconds(5.0);
        static readonly TimeSpan SteamRelayHealthLogInterval = TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// The default (zero) handle means there is no Steam connection. It is set by ConnectSteam
        /// and zeroed on shutdown, on close by the peer, or when a local problem is detected.
        /// </summary>
        HSteamNetConnection _steamConnection;
        /// <summary>
        /// Becomes true only after Steam reports Connected for the current handle. The handle is
        /// already nonzero while the connection is still being set up.
        /// </summary>
        bool _steamConnected;
        /// <summary>
        /// Created once and kept in this field so the status callback stays registered.
        /// ShutdownSteamConnection disposes it.
        /// </summary>
        Callback<SteamNetConnectionStatusChangedCallback_t> _steamStatusCallback;
        /// <summary>
        /// Marks a backpressure episode. It starts at the first refused reliable send and ends at
        /// the next accepted one, and the fields below hold that episode's counts and peaks.
        /// </summary>
        bool _steamReliableBackpressureActive;
        DateTime _steamReliableBackpressureStarted = DateTime.MinValue;
        DateTime _lastSteamReliableBackpressureLog = DateTime.MinValue;
        DateTime _nextSteamRelayHealthLog = DateTime.MinValue;
        int _steamReliableBackpressureFailures = 0;
        int _steamReliableBackpressureMaxQueued = 0;
        int _steamReliableBackpressureMaxQueuedBytes = 0;
        int _steamReliableBackpressureMaxSteamPendingReliable = 0;
        long _steamReliableBackpressureMaxSteamQueueTimeUs = 0;
        /// <summary>
        /// Running sum of the payload lengths in _pendingSteamReliableSends. It is kept in step by
        /// QueueSteamReliableSend, the dequeue in TrySendPendingSteamReliableSends and
        /// ClearPendingSteamReliableSends.
        /// </summary>
        int _queuedSteamReliableBytes = 0;
        public int SteamReliableQueuedMessages => _pendingSteamReliableSends.Count;
        public int SteamReliableQueuedBytes => _queuedSteamReliableBytes;

        public bool IsConnected
        {
            get
            {
                // True if either transport is live. A LiteNetLib peer that is still connecting
                // does not count.
                return (_serverPeer != null && _serverPeer.ConnectionState == LiteNetLib.ConnectionState.Connected) || _steamConnected;
            }
        }

        /// <summary>
        /// Starts a new LiteNetLib manager with this object as its event listener and asks to
        /// connect to ip on CoopSession.Port using the key "BTCoop". The outcome arrives later,
        /// during Poll, through OnPeerConnected or OnPeerDisconnected.
        /// </summary>
        public void Connect(string ip)
        {
            // With AutoRecycle on, LiteNetLib reuses the reader once OnNetworkReceive returns, so
            // the base class copies the bytes out first. The disconnect timeout equals the
            // server's spectator staleness threshold.
            _netManager = new LiteNetLib.NetManager(this)
            {
                AutoRecycle = true,
                DisconnectTimeout = (int)CoopServer.SpectatorStaleThreshold.TotalMilliseconds
            };
            bool started = _netManager.Start();
            DiagnosticLog2.Log($"[BT] Client network start started={started} transport=direct port={47770}");
            _netManager.Connect(ip, CoopSession.Port, "BTCoop");
            DiagnosticLog2.Log($"[BT] Client connect requested transport=direct port={47770}");
        }

        /// <summary>
        /// Opens a Steam P2P connection to the host's Steam ID on virtual port 0. The result is
        /// reported asynchronously to OnSteamConnectionStatusChanged. An exception leaves the
        /// handle zero, so polling does nothing, and any Steam-transport send is dropped.
        /// </summary>
        public void ConnectSteam(ulong hostSteamId)
        {
            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
                RelayDiagnostics.AbortJoin("client");
                // The status callback is registered only once. Later ConnectSteam calls reuse the
                // existing registration.
                if (_steamStatusCallback == null)
                {
                    _steamStatusCallback = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnSteamConnectionStatusChanged);
                }

                SteamNetworkingIdentity identity = new SteamNetworkingIdentity();
                identity.SetSteamID64(hostSteamId);
                // The handle is stored before the Connected callback arrives, so that
                // OnSteamConnectionStatusChanged can match events against it.
                _steamConnection = SteamNetworkingSockets.ConnectP2P(ref identity, 0, 0, null);
                DiagnosticLog2.Log($"[STEAM RELAY] Client connect requested hostSteamId={hostSteamId} connection={_steamConnection.m_HSteamNetConnection}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[STEAM RELAY] Client connect failed hostSteamId={hostSteamId} error={ex}");
                _steamConnection = default(HSteamNetConnection);
            }
        }

        /// <summary>
        /// Tears down Steam first, which also empties the reliable queue, and then LiteNetLib. Each
        /// step checks for null or a zero handle, so Stop can run even when neither transport was
        /// started.
        /// </summary>
        public void Stop()
        {
            ShutdownSteamConnection();
            if (_serverPeer != null)
            {
                _serverPeer.Disconnect();
            }
            if (_netManager != null)
            {
                _netManager.Stop();
                _netManager = null;
            }
            _serverPeer = null;
        }

        /// <summary>
        /// Base.Poll dispatches LiteNetLib events. PollSteamConnection then flushes queued reliable
        /// sends, drains incoming Steam messages and may write a health log line.
        /// </summary>
        public override void Poll()
        {
            base.Poll();
            PollSteamConnection();
        }

        /// <summary>
        /// Closes the Steam connection with linger disabled and then resets all Steam state:
        /// handle, connected flag, pending queue, backpressure telemetry and the status callback.
        /// If the close throws, the error is only logged, so the reset still happens.
        /// </summary>
        void ShutdownSteamConnection()
        {
            try
            {
                if (_steamConnection.m_HSteamNetConnection != 0)
                {
                    SteamNetworkingSockets.CloseConnection(_steamConnection, 0, "BT client shutdown", false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[STEAM RELAY] Client stop failed error=" + ex.Message);
            }

            _steamConnection = default(HSteamNetConnection);
            _steamConnected = false;
            ClearPendingSteamReliableSends();
            ResetSteamReliableBackpressureTelemetry();
            if (_steamStatusCallback != null)
            {
                _steamStatusCallback.Dispose();
                _steamStatusCallback = null;
            }
        }

        /// <summary>
        /// Sent unreliably. Unlike the other senders, it checks the battle guard before choosing a
        /// transport.
        /// </summary>
        public void SendWorldSnapshot(WorldSnapshot snap)
        {
            snap.SequenceNumber = ++_localSeq;
            byte[] buf = PacketSerializer.SerializeWorldSnapshot(snap);

            if (ShouldBlockSpectatorOutbound(buf, "SendWorldSnapshot")) return;
            if (ShouldBlockSpNativeBattleOutbound(buf)) return;
            if (TrySendSteamPacket(buf, Constants.k_nSteamNetworkingSend_Unreliable)) return;

            if (_serverPeer == null) return;

            NetworkStatsLogger.RecordOutgoing(buf);
            _serverPeer.Send(buf, LiteNetLib.DeliveryMethod.Unreliable);
        }

        /// <summary>
        /// Each typed sender serializes its payload and calls Send. The packet is therefore
        /// ReliableOrdered on LiteNetLib and goes through the reliable queue on Steam.
        /// </summary>
        public void SendTownStateRequest(string settlementId)
        {
            Send(PacketSerializer.SerializeTownStateRequest(settlementId));
        }

        public void SendVillageStateRequest(string settlementId)
        {
            Send(PacketSerializer.SerializeVillageStateRequest(settlementId));
        }

        public void SendTownSnapshot(TownSnapshot snap)
        {
            Send(PacketSerializer.SerializeTownSnapshot(snap));
        }

        public void SendVillageSnapshot(VillageSnapshot snap)
        {
            Send(PacketSerializer.SerializeVillageSnapshot(snap));
        }

        public void SendClientRaidEventChanged(RaidEventChangedPacket packet)
        {
            Send(PacketSerializer.SerializeClientRaidEventChanged(packet));
        }

        public void SendClientRaidSnapshot(RaidSnapshot snapshot)
        {
            Send(PacketSerializer.SerializeClientRaidSnapshot(snapshot));
        }

        public void SendTestReport(BannerlordTogether.Testing.TestReportPacket report)
        {
            Send(PacketSerializer.SerializeTestReport(report));
        }

        public void SendGhostComposition(GhostCompositionPacket packet)
        {
            Send(PacketSerializer.SerializeGhostComposition(packet));
        }

        public void SendGhostHeroStats(GhostHeroStatsPacket packet)
        {
            Send(PacketSerializer.SerializeGhostHeroStats(packet));
        }

        public void SendSiegeStateRequest(string settlementId)
        {
            Send(PacketSerializer.SerializeSiegeStateRequest(settlementId));
        }

        public void SendClientSiegeEventChanged(SiegeEventChangedPacket pkt)
        {
            Send(PacketSerializer.SerializeClientSiegeEventChanged(pkt));
        }

        public void SendClientSiegeSnapshot(SiegeSnapshot snap)
        {
            Send(PacketSerializer.SerializeClientSiegeSnapshot(snap));
        }

        public void SendPlayerClanAction(BannerlordTogether.Packets.PlayerClanActionPacket pkt)
        {
            Send(PacketSerializer.SerializePlayerClanAction(pkt));
        }

        public void SendPlayerClanRenown(BannerlordTogether.Packets.PlayerClanRenownPacket pkt)
        {
            Send(PacketSerializer.SerializePlayerClanRenown(pkt));
        }

        public void SendPlayerClanInfluence(BannerlordTogether.Packets.PlayerClanInfluencePacket pkt)
        {
            Send(PacketSerializer.SerializePlayerClanInfluence(pkt));
        }

        /// <summary>
        /// Builds the war declaration packet from the two faction ids and the detail code, then
        /// sends it reliably.
        /// </summary>
        public void SendWarDeclaration(string faction1Id, string faction2Id, int detail)
        {
            Send(PacketSerializer.SerializeWarDeclaration(new BannerlordTogether.Packets.WarDeclarationPacket {
                Faction1StringId = faction1Id,
                Faction2StringId = faction2Id,
                DeclareWarDetail = detail }));
        }

        public void SendPeaceDeclaration(string faction1Id, string faction2Id, int dailyTributeFrom1To2, int dailyTributeDuration, int detail)
        {
            Send(PacketSerializer.SerializePeaceDeclaration(new BannerlordTogether.Packets.PeaceDeclarationPacket {
                Faction1StringId = faction1Id,
                Faction2StringId = faction2Id,
                DailyTributeFrom1To2 = dailyTributeFrom1To2,
                DailyTributeDuration = dailyTributeDuration,
                MakePeaceDetail = detail }));
        }

        /// <summary>
        /// Sends bytes that are already serialized over the same reliable, ordered path as the
        /// typed senders.
        /// </summary>
        public void SendRaw(byte[] data)
        {
            Send(data);
        }

        /// <summary>
        /// Uses the same filters as Send, but LiteNetLib delivers the bytes ReliableUnordered. On
        /// Steam it behaves like Send, because any reliable flag goes through the ordered queue.
        /// </summary>
        public void SendRawReliableUnordered(byte[] data)
        {
            if (ShouldBlockSpectatorOutbound(data, "SendRawReliableUnordered")) return;
            if (TrySendSteamPacket(data, Constants.k_nSteamNetworkingSend_Reliable)) return;

            if (_serverPeer == null) return;

            if (ShouldBlockSpNativeBattleOutbound(data)) return;

            NetworkStatsLogger.RecordOutgoing(data);
            _serverPeer.Send(data, LiteNetLib.DeliveryMethod.ReliableUnordered);
        }

        /// <summary>
        /// On Steam the unreliable bytes skip the queue and are sent at once. A failure there is
        /// logged and the packet is not retried.
        /// </summary>
        public void SendRawUnreliable(byte[] data)
        {
            if (ShouldBlockSpectatorOutbound(data, "SendRawUnreliable")) return;
            if (TrySendSteamPacket(data, Constants.k_nSteamNetworkingSend_Unreliable)) return;

            if (_serverPeer == null) return;

            if (ShouldBlockSpNativeBattleOutbound(data)) return;

            NetworkStatsLogger.RecordOutgoing(data);
            _serverPeer.Send(data, LiteNetLib.DeliveryMethod.Unreliable);
        }

        /// <summary>
        /// Returns true, meaning hold back, only during a single-player native battle and only for
        /// non-empty data. Allowed types are battle packets plus loot take and done, session
        /// status, start game, cursor position, and the test scenario setup when in test mode. For
        /// example, a town snapshot sent mid-battle is blocked.
        /// </summary>
        static bool ShouldBlockSpNativeBattleOutbound(byte[] data)
        {
            if (!CoopSession.InSpNativeBattle) return false;
            if (data == null || data.Length == 0) return false;

            byte type = data[0];
            if (PacketTypeRanges.IsSpNativeBattlePacket(type)) return false;
            if (type == (byte)PacketType.SpNativeBattleLootTakeRequest || type == (byte)PacketType.SpNativeBattleLootTakeDone || type == (byte)PacketType.SpNativeBattleLootDone) return false;
            if (type == (byte)PacketType.SessionStatus || type == (byte)PacketType.StartGame) return false;
            if (CoopSession.IsTestMode && type == (byte)PacketType.TestScenarioSetup) return false;
            if (type == (byte)PacketType.PlayerCursorPosition) return false;
            return true;
        }

        /// <summary>
        /// The spectator guard runs first. Then Steam may claim the packet; otherwise the packet
        /// goes to LiteNetLib if a peer exists and the battle guard lets it through.
        /// </summary>
        void Send(byte[] data)
        {
            if (ShouldBlockSpectatorOutbound(data, "Send")) return;
            if (TrySendSteamPacket(data, Constants.k_nSteamNetworkingSend_Reliable)) return;

            if (_serverPeer == null) return;

            if (ShouldBlockSpNativeBattleOutbound(data)) return;

            NetworkStatsLogger.RecordOutgoing(data);
            _serverPeer.Send(data, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Returns false only when the active transport is not SteamRelay, so the caller falls back
        /// to LiteNetLib. In every other case it returns true, whether the packet was queued, sent
        /// or dropped (zero handle or a filter), so a packet never also goes over LiteNetLib.
        /// </summary>
        bool TrySendSteamPacket(byte[] data, int sendFlags)
        {
            if (CoopSession.ActiveTransport != CoopTransportKind.SteamRelay)
                return false;

            if (_steamConnection.m_HSteamNetConnection == 0)
                return true;

            if (ShouldBlockSpectatorOutbound(data, "TrySendSteam"))
                return true;

            if (ShouldBlockSpNativeBattleOutbound(data))
                return true;

            // Reliable packets are not sent here. They are appended to the queue so that a refused
            // send cannot reorder them, and Poll flushes them.
            if ((sendFlags & Constants.k_nSteamNetworkingSend_Reliable) != 0)
            {
                QueueSteamReliableSend(data);
                return true;
            }

            EResult result;
            TrySendSteamPacket(data, sendFlags, true, out result);
            return true;
        }

        /// <summary>
        /// For a spectator, outbound data is blocked unless SpectatorPacketPolicy allows it, and
        /// empty or undecodable data is always blocked. Non-spectators are never blocked here.
        /// Dispatch runs first so that bytes that fail to parse are rejected and the log line can
        /// name the type.
        /// </summary>
        static bool ShouldBlockSpectatorOutbound(byte[] data, string path)
        {
            if (!CoopSession.IsSpectator) return false;
            if (data == null || data.Length == 0) return true;

            PacketType type;
            try
            {
                type = PacketSerializer.Dispatch(data);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT SPECTATOR GUARD] blocked spectator outbound path=" + path +
                    $" type=undecodable bytes={data.Length} error={ex.GetType().Name} reason=read-only");
                return true;
            }

            if (SpectatorPacketPolicy.IsSpectatorOutboundAllowed(data))
                return false;

            DiagnosticLog2.Log($"[BT SPECTATOR GUARD] blocked spectator outbound type={type} " +
                "path=" + path + " reason=read-only");
            return true;
        }

        /// <summary>
        /// Pins the array so the native call gets a fixed address, and frees the pin in finally
        /// even if the call throws. Empty data returns true without sending and leaves result as
        /// Fail. A refusal returns false, which the queue flush treats as backpressure. Outgoing
        /// stats are recorded only for accepted messages.
        /// </summary>
        bool TrySendSteamPacket(byte[] data, int sendFlags, bool logFailure, out EResult result)
        {
            result = EResult.k_EResultFail;
            if (data == null || data.Length == 0)
                return true;

            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                long messageNumber;
                result = SteamNetworkingSockets.SendMessageToConnection(
                    _steamConnection,
                    pin.AddrOfPinnedObject(),
                    (uint)data.Length,
                    sendFlags,
                    out messageNumber);
                if (result != EResult.k_EResultOK)
                {
                    if (logFailure)
                    {
                        DiagnosticLog2.Log($"[STEAM RELAY] Client send failed result={result} " +
                            $"type={DescribePacket(data)} bytes={data.Length} status={DescribeSteamConnectionStatus()}");
                    }
                    return false;
                }

                NetworkStatsLogger.RecordOutgoing(data);
                return true;
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Records the peer and sets the active transport to direct, which makes TrySendSteamPacket
        /// return false so later sends go over LiteNetLib. It then announces the requested role.
        /// </summary>
        public override void OnPeerConnected(LiteNetLib.NetPeer peer)
        {
            _serverPeer = peer;
            CoopSession.ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            EnqueueNotification("[BT] Connected to host");
            SendSessionRoleHello();
        }

        public override void OnPeerDisconnected(LiteNetLib.NetPeer peer, LiteNetLib.DisconnectInfo disconnectInfo)
        {
            _serverPeer = null;
            // The despawn packet goes into the incoming queue, so game code handles the host loss
            // just as it handles a received packet.
            EnqueuePacket(PacketSerializer.SerializePlayerDespawn());
            if (CoopSession.InSpNativeBattle)
            {
                // This flag is set only when the loss happens during a single-player native
                // battle.
                CoopSession.HostDisconnectedMidBattle = true;
            }
            EnqueueNotification($"[BT] Disconnected from host ({disconnectInfo.Reason})");
            TelemetryLog.SafeInvoke(delegate
            {
                TelemetryLog.LogEvent("GameplayFlow", new KeyValuePair<string, object>[]
                {
                    TelemetryLog.CreateField("flow", "host-disconnected"),
                    TelemetryLog.CreateField("role", CoopSession.IsSpectator ? "Spectator" : "GameplayClient"),
                    TelemetryLog.CreateField("transport", CoopTransportKind.LiteNetLibDirect),
                    TelemetryLog.CreateField("inSpNativeBattle", CoopSession.InSpNativeBattle),
                    TelemetryLog.CreateField("reason", disconnectInfo.Reason)
                });
            });
        }

        public override void OnConnectionRequest(LiteNetLib.ConnectionRequest request)
        {
            // Client doesn't accept incoming connections
            request.Reject();
        }

        /// <summary>
        /// Ignores events for any handle other than the current one. Connected mirrors
        /// OnPeerConnected. ClosedByPeer and ProblemDetectedLocally mirror OnPeerDisconnected and
        /// also leave the Steam lobby when a lobby id is recorded. Any other state, such as
        /// connecting, changes nothing.
        /// </summary>
        void OnSteamConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t callback)
        {
            if (callback.m_hConn.m_HSteamNetConnection != _steamConnection.m_HSteamNetConnection)
                return;

            var state = callback.m_info.m_eState;
            if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
            {
                CoopSession.ActiveTransport = CoopTransportKind.SteamRelay;
                _steamConnected = true;
                EnqueueNotification("[BT] Connected to host using Steam relay");
                DiagnosticLog2.Log($"[STEAM RELAY] Client connected connection={callback.m_hConn.m_HSteamNetConnection} hostSteamId={callback.m_info.m_identityRemote.GetSteamID64()}");
                SendSessionRoleHello();
            }
            else if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer ||
                     state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally)
            {
                // Zeroing the handle first makes later Steam sends drop and stops
                // PollSteamConnection from reading. Clearing the queue discards reliable messages
                // that were never sent.
                _steamConnection = default(HSteamNetConnection);
                _steamConnected = false;
                ClearPendingSteamReliableSends();
                EnqueuePacket(PacketSerializer.SerializePlayerDespawn());
                if (CoopSession.InSpNativeBattle)
                {
                    CoopSession.HostDisconnectedMidBattle = true;
                }
                EnqueueNotification($"[BT] Disconnected from Steam relay host ({state})");
                DiagnosticLog2.Log($"[STEAM RELAY] Client disconnected state={state} reason={callback.m_info.m_eEndReason}");
                TelemetryLog.SafeInvoke(delegate
                {
                    TelemetryLog.LogEvent("GameplayFlow", new KeyValuePair<string, object>[]
                    {
                        TelemetryLog.CreateField("flow", "host-disconnected"),
                        TelemetryLog.CreateField("role", CoopSession.IsSpectator ? "Spectator" : "GameplayClient"),
                        TelemetryLog.CreateField("transport", CoopTransportKind.SteamRelay),
                        TelemetryLog.CreateField("inSpNativeBattle", CoopSession.InSpNativeBattle),
                        TelemetryLog.CreateField("reason", state)
                    });
                });
                if (CoopSession.SteamLobbyId != 0)
                {
                    SteamLobbyManager.LeaveLobbies();
                }
            }
        }

        /// <summary>
        /// Does nothing without a handle. It flushes pending reliable sends first, then reads
        /// messages in batches of 32. A full batch means more may be waiting, so the loop repeats
        /// until a batch comes back short.
        /// </summary>
        void PollSteamConnection()
        {
            if (_steamConnection.m_HSteamNetConnection == 0) return;

            TrySendPendingSteamReliableSends();
            const int maxMessages = 32;
            IntPtr[] outMessages = new IntPtr[maxMessages];
            int count;
            do
            {
                count = SteamNetworkingSockets.ReceiveMessagesOnConnection(_steamConnection, outMessages, outMessages.Length);
                for (int i = 0; i < count; i++)
                {
                    SteamNetworkingMessage_t msg = Marshal.PtrToStructure<SteamNetworkingMessage_t>(outMessages[i]);
                    try
                    {
                        // Every message is released in the finally block, including empty ones
                        // that are skipped. The bytes are copied into a managed array before
                        // release because the native buffer is freed.
                        if (msg.m_cbSize <= 0 || msg.m_pData == IntPtr.Zero) continue;

                        byte[] data = new byte[msg.m_cbSize];
                        Marshal.Copy(msg.m_pData, data, 0, msg.m_cbSize);
                        EnqueueReceivedPacket(data);
                    }
                    finally
                    {
                        SteamNetworkingMessage_t.Release(outMessages[i]);
                    }
                }
            }
            while (count == outMessages.Length);

            LogSteamRelayHealthIfDue();
        }

        /// <summary>
        /// Only during a single-player native battle with a live handle, it writes one line at most
        /// every 5 s with the queue depth, the type and age of the head message, and Steam's
        /// real-time status.
        /// </summary>
        void LogSteamRelayHealthIfDue()
        {
            if (!CoopSession.InSpNativeBattle || _steamConnection.m_HSteamNetConnection == 0)
                return;

            DateTime now = DateTime.UtcNow;
            if (now < _nextSteamRelayHealthLog)
                return;

            // The next line is scheduled 5 s ahead. ClearPendingSteamReliableSends resets this
            // time, so the first poll after the queue is cleared can log immediately.
            _nextSteamRelayHealthLog = now + SteamRelayHealthLogInterval;
            string headType = "none";
            long headAgeMs = 0;
            if (_pendingSteamReliableSends.Count > 0)
            {
                QueuedSteamMessage head = _pendingSteamReliableSends.Peek();
                headType = DescribePacket(head.Payload);
                headAgeMs = (long)(now - head.QueuedAtUtc).TotalMilliseconds;
            }

            string steamStatus;
            SteamNetConnectionRealTimeStatus_t status;
            if (TryGetSteamConnectionRealTimeStatus(out status))
                steamStatus = DescribeSteamRealTimeStatus(status);
            else
                steamStatus = "unavailable";

            string role = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? "spectator"
                : "gameplay";

            DiagnosticLog2.Log("[STEAM RELAY] Client health role=" + role +
                " inBattle=1 " +
                $"queuedReliableMessages={_pendingSteamReliableSends.Count} queuedReliableBytes={_queuedSteamReliableBytes} " +
                $"headType={headType} headAgeMs={headAgeMs} steam={steamStatus}");
        }

        /// <summary>
        /// Tells the host which role this client wants. Any requested role other than Spectator is
        /// sent as GameplayClient, and only spectators include a display name. It goes through
        /// SendRaw, so it is reliable and subject to the same filters.
        /// </summary>
        void SendSessionRoleHello()
        {
            CoopSessionRole requestedRole = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            SessionRoleHelloPacket packet = new SessionRoleHelloPacket
            {
                Role = requestedRole,
                ClientVersion = "BT",
                DisplayName = requestedRole == CoopSessionRole.Spectator ? CoopSession.RequestedSpectatorDisplayName : ""
            };
            SendRaw(PacketSerializer.SerializeSessionRoleHello(packet));
            DiagnosticLog2.Log($"[BT SESSION ROLE] Sent role hello role={requestedRole} " +
                "displayName='" + packet.DisplayName + "'");
            DiagnosticLog2.Log($"[BT MODULE PARITY] JoinManifest side=client phase=session-role role={requestedRole} " +
                "clientVersion=" + packet.ClientVersion + " modHash=missing moduleCount=unknown reason=no-session-role-manifest");
        }

        /// <summary>
        /// Sends at most four messages per poll and stops once the next one would push the batch
        /// past 32 KB. For example, with payloads of 20 KB and 15 KB, the first is sent, 20 + 15 =
        /// 35 KB exceeds the cap, and the second waits for the next poll.
        /// </summary>
        void TrySendPendingSteamReliableSends()
        {
            int batchBytes = 0;
            for (int sent = 0; _pendingSteamReliableSends.Count > 0 && sent < SteamReliableSendMaxPerPoll; sent++)
            {
                QueuedSteamMessage queued = _pendingSteamReliableSends.Peek();
                if (sent > 0 && batchBytes + queued.Payload.Length > SteamReliableSendBatchMaxBytes)
                    break;

                EResult result;
                // On refusal the head stays queued, the refusal is recorded, and the flush stops,
                // so later messages cannot overtake it.
                if (!TrySendSteamPacket(queued.Payload, Constants.k_nSteamNetworkingSend_Reliable, false, out result))
                {
                    RecordSteamReliableBackpressure(queued, result);
                    break;
                }

                // If a backpressure episode was active, this returns its summary and ends it.
                // Otherwise it returns an empty string and nothing is logged.
                string retryMessage = BuildSteamReliableBackpressureRecoveredMessage();
                if (!string.IsNullOrEmpty(retryMessage))
                    DiagnosticLog2.Log(retryMessage);

                QueuedSteamMessage dequeued = _pendingSteamReliableSends.Dequeue();
                // Clamped at zero so the byte total cannot go negative.
                _queuedSteamReliableBytes = Math.Max(0, _queuedSteamReliableBytes - dequeued.Payload.Length);
                batchBytes += queued.Payload.Length;
            }
        }

        /// <summary>
        /// Updates the failure count and the peaks for the current episode, and starts a new
        /// episode if none is active. It then logs at most once per 5 s, including Steam's pending
        /// reliable bytes and queue time.
        /// </summary>
        void RecordSteamReliableBackpressure(QueuedSteamMessage queued, EResult result)
        {
            DateTime now = DateTime.UtcNow;
            SteamNetConnectionRealTimeStatus_t status;
            string steamStatus;
            if (TryGetSteamConnectionRealTimeStatus(out status))
            {
                steamStatus = DescribeSteamRealTimeStatus(status);
            }
            else
            {
                steamStatus = "unavailable";
            }
            // When status is unavailable the struct is left at its default, so both peaks fall
            // back to 0 explicitly.
            int pendingReliable = steamStatus == "unavailable" ? 0 : status.m_cbPendingReliable;
            long queueTimeUs = steamStatus == "unavailable" ? 0L : (long)status.m_usecQueueTime;

            if (!_steamReliableBackpressureActive)
            {
                _steamReliableBackpressureActive = true;
                _steamReliableBackpressureStarted = now;
                _lastSteamReliableBackpressureLog = DateTime.MinValue;
                _steamReliableBackpressureFailures = 0;
                _steamReliableBackpressureMaxQueued = 0;
                _steamReliableBackpressureMaxQueuedBytes = 0;
                _steamReliableBackpressureMaxSteamPendingReliable = 0;
                _steamReliableBackpressureMaxSteamQueueTimeUs = 0;
            }

            _steamReliableBackpressureFailures++;
            _steamReliableBackpressureMaxQueued = Math.Max(_steamReliableBackpressureMaxQueued, _pendingSteamReliableSends.Count);
            _steamReliableBackpressureMaxQueuedBytes = Math.Max(_steamReliableBackpressureMaxQueuedBytes, _queuedSteamReliableBytes);
            _steamReliableBackpressureMaxSteamPendingReliable = Math.Max(_steamReliableBackpressureMaxSteamPendingReliable, pendingReliable);
            _steamReliableBackpressureMaxSteamQueueTimeUs = Math.Max(_steamReliableBackpressureMaxSteamQueueTimeUs, queueTimeUs);

            // The first failure of an episode always logs, because the last-log time starts at
            // MinValue. For example, failures at 0 s, 1 s and 5.2 s log at 0 s and 5.2 s only.
            if (_lastSteamReliableBackpressureLog != DateTime.MinValue && now - _lastSteamReliableBackpressureLog < SteamRelayBackpressureLogInterval)
                return;

            _lastSteamReliableBackpressureLog = now;
            long blockedMs = (long)(now - _steamReliableBackpressureStarted).TotalMilliseconds;
            long queuedMs = (long)(now - queued.QueuedAtUtc).TotalMilliseconds;
            DiagnosticLog2.Log($"[STEAM RELAY] Client reliable send backpressure result={result} " +
                $"blockedMs={blockedMs} failures={_steamReliableBackpressureFailures} " +
                $"queued={_pendingSteamReliableSends.Count} queuedBytes={_queuedSteamReliableBytes} " +
                $"headType={DescribePacket(queued.Payload)} headBytes={queued.Payload.Length} headAgeMs={queuedMs} " +
                "steam=" + steamStatus);
        }

        /// <summary>
        /// Reports how long sends were blocked, the number of failures and the peak values, then
        /// resets the episode. Callers treat an empty return as "no episode was active".
        /// </summary>
        string BuildSteamReliableBackpressureRecoveredMessage()
        {
            if (!_steamReliableBackpressureActive)
                return "";

            long blockedMs = (long)(DateTime.UtcNow - _steamReliableBackpressureStarted).TotalMilliseconds;
            string message = $"[STEAM RELAY] Client reliable send recovered blockedMs={blockedMs} " +
                $"failures={_steamReliableBackpressureFailures} " +
                $"maxQueued={_steamReliableBackpressureMaxQueued} maxQueuedBytes={_steamReliableBackpressureMaxQueuedBytes} " +
                $"maxSteamPendingReliable={_steamReliableBackpressureMaxSteamPendingReliable} " +
                $"maxSteamQueueTimeUs={_steamReliableBackpressureMaxSteamQueueTimeUs}";
            ResetSteamReliableBackpressureTelemetry();
            return message;
        }

        bool TryGetSteamConnectionRealTimeStatus(out SteamNetConnectionRealTimeStatus_t status)
        {
            status = default(SteamNetConnectionRealTimeStatus_t);
            if (_steamConnection.m_HSteamNetConnection == 0)
                return false;

            SteamNetConnectionRealTimeLaneStatus_t laneStatus = default(SteamNetConnectionRealTimeLaneStatus_t);
            try
            {
                // A lane count of 0 requests only the connection-wide status. Any exception from
                // the interop call is reported as unavailable, with status reset to its default.
                return SteamNetworkingSockets.GetConnectionRealTimeStatus(_steamConnection, ref status, 0, ref laneStatus) == EResult.k_EResultOK;
            }
            catch
            {
                status = default(SteamNetConnectionRealTimeStatus_t);
                return false;
            }
        }

        string DescribeSteamConnectionStatus()
        {
            SteamNetConnectionRealTimeStatus_t status;
            if (!TryGetSteamConnectionRealTimeStatus(out status))
                return "unavailable";

            return DescribeSteamRealTimeStatus(status);
        }

        static string DescribeSteamRealTimeStatus(SteamNetConnectionRealTimeStatus_t status)
        {
            return $"state={status.m_eState} ping={status.m_nPing} " +
                $"pendingRel={status.m_cbPendingReliable} pendingUnrel={status.m_cbPendingUnreliable} " +
                $"sentUnackedRel={status.m_cbSentUnackedReliable} sendRate={status.m_nSendRateBytesPerSecond} " +
                $"queueTimeUs={(long)status.m_usecQueueTime} outBps={status.m_flOutBytesPerSec:0} " +
                $"inBps={status.m_flInBytesPerSec:0} qualityLocal={status.m_flConnectionQualityLocal:0.00} " +
                $"qualityRemote={status.m_flConnectionQualityRemote:0.00}";
        }

        /// <summary>
        /// Formats the decoded type name followed by the raw first byte in parentheses. If Dispatch
        /// throws, it returns "undecodable" with that byte.
        /// </summary>
        static string DescribePacket(byte[] data)
        {
            if (data == null || data.Length == 0) return "empty";
            try
            {
                return $"{PacketSerializer.Dispatch(data)}({data[0]})";
            }
            catch
            {
                return $"undecodable({data[0]})";
            }
        }

        /// <summary>
        /// Null data is ignored. An empty array is queued, and the flush removes it because
        /// TrySendSteamPacket reports empty data as sent.
        /// </summary>
        void QueueSteamReliableSend(byte[] data)
        {
            if (data == null)
                return;
            _pendingSteamReliableSends.Enqueue(new QueuedSteamMessage(data));
            _queuedSteamReliableBytes += data.Length;
        }

        /// <summary>
        /// Empties the queue, zeroes the byte total, makes the health log due again and ends any
        /// backpressure episode.
        /// </summary>
        void ClearPendingSteamReliableSends()
        {
            _pendingSteamReliableSends.Clear();
            _queuedSteamReliableBytes = 0;
            _nextSteamRelayHealthLog = DateTime.MinValue;
            ResetSteamReliableBackpressureTelemetry();
        }

        void ResetSteamReliableBackpressureTelemetry()
        {
            _steamReliableBackpressureActive = false;
            _steamReliableBackpressureStarted = DateTime.MinValue;
            _lastSteamReliableBackpressureLog = DateTime.MinValue;
            _steamReliableBackpressureFailures = 0;
            _steamReliableBackpressureMaxQueued = 0;
            _steamReliableBackpressureMaxQueuedBytes = 0;
            _steamReliableBackpressureMaxSteamPendingReliable = 0;
            _steamReliableBackpressureMaxSteamQueueTimeUs = 0;
        }

        /// <summary>
        /// Pairs a payload with the UTC time it was queued. The time is used to report the head
        /// message's age in the backpressure and health logs.
        /// </summary>
        sealed class QueuedSteamMessage
        {
            readonly byte[] _payload;
            readonly DateTime _queuedAt;

            public QueuedSteamMessage(byte[] payload)
            {
                _payload = payload;
                _queuedAt = DateTime.UtcNow;
            }

            public byte[] Payload => _payload;
            public DateTime QueuedAtUtc => _queuedAt;
        }
    }
}
