/*
 * Provides the shared receive side for a LiteNetLib event listener. Incoming packets are copied
 * into thread-safe queues, and the game loop drains them with the Try methods. Received packets
 * are routed by type into three queues: an out-of-band queue for a few latest-state packets, a
 * control queue for save transfer, session role and character setup traffic, and a main queue for
 * everything else. A fourth queue holds notification strings. Subclasses call Poll to pump
 * LiteNetLib events, feed packets from other transports through EnqueueReceivedPacket, and may
 * filter LiteNetLib input by overriding ShouldAcceptIncomingPacket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BannerlordTogether.Packets;
using LiteNetLib;
using LiteNetLib.Utils;
using Diagnostics;
using BannerlordTogether.Diagnostics;

namespace BannerlordTogether.Network
{
    public abstract class CoopNetworkBase : INetEventListener
    {
        /// <summary>
        /// Created and stopped by subclasses. When it is null there is no LiteNetLib transport and
        /// Poll does nothing.
        /// </summary>
        protected NetManager _netManager;
        /// <summary>
        /// Main queue. DropQueuedIncomingPackets clears only this queue and leaves the other two
        /// alone.
        /// </summary>
        readonly ConcurrentQueue<NetworkEnvelope> _packetQueue = new ConcurrentQueue<NetworkEnvelope>();
        readonly ConcurrentQueue<NetworkEnvelope> _latestPacketQueue = new ConcurrentQueue<NetworkEnvelope>();
        readonly ConcurrentQueue<NetworkEnvelope> _controlPacketQueue = new ConcurrentQueue<NetworkEnvelope>();
        readonly ConcurrentQueue<string>  _notificationQueue = new ConcurrentQueue<string>();

        public abstract void OnConnectionRequest(ConnectionRequest request);
        public abstract void OnPeerConnected(NetPeer peer);
        public abstract void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo);

        /// <summary>
        /// LiteNetLib listener callbacks are raised from inside PollEvents, so packets appear in
        /// the queues only when this runs.
        /// </summary>
        public virtual void Poll()
        {
            if (_netManager != null)
                _netManager.PollEvents();
        }

        /// <summary>
        /// Reads from the main queue only. On false, data is null.
        /// </summary>
        public bool TryDequeue(out byte[] data)
        {
            NetworkEnvelope envelope;
            if (_packetQueue.TryDequeue(out envelope))
            {
                data = envelope.Data;
                return true;
            }
            data = null;
            return false;
        }

        public bool TryDequeueEnvelope(out NetworkEnvelope envelope)
        {
            return _packetQueue.TryDequeue(out envelope);
        }

        public int DropQueuedIncomingPackets()
        {
            int ignored;
            return DropQueuedIncomingPackets(null, out ignored);
        }

        /// <summary>
        /// Drains the main queue, keeps the envelopes the predicate accepts and returns the number
        /// discarded. For example, with [A, B, C] and B kept, it returns 2, sets preserved to 1 and
        /// leaves [B]. With a null predicate every envelope is dropped.
        /// </summary>
        public int DropQueuedIncomingPackets(Func<NetworkEnvelope, bool> shouldPreserve, out int preserved)
        {
            int dropped = 0;
            preserved = 0;
            List<NetworkEnvelope> kept = null;
            NetworkEnvelope envelope;
            while (_packetQueue.TryDequeue(out envelope))
            {
                if (shouldPreserve != null && shouldPreserve(envelope))
                {
                    if (kept == null)
                        kept = new List<NetworkEnvelope>();
                    kept.Add(envelope);
                    preserved++;
                    continue;
                }

                dropped++;
            }

            // Kept envelopes return in their original relative order, but behind any packet
            // enqueued while the drain was running.
            if (kept != null)
            {
                foreach (NetworkEnvelope keptEnvelope in kept)
                    _packetQueue.Enqueue(keptEnvelope);
            }

            return dropped;
        }

        public bool TryDequeueOutOfBand(out byte[] data)
        {
            NetworkEnvelope envelope;
            if (_latestPacketQueue.TryDequeue(out envelope))
            {
                data = envelope.Data;
                return true;
            }
            data = null;
            return false;
        }

        public bool TryDequeueOutOfBandEnvelope(out NetworkEnvelope envelope)
        {
            return _latestPacketQueue.TryDequeue(out envelope);
        }

        public bool TryDequeueControl(out byte[] data)
        {
            NetworkEnvelope envelope;
            if (_controlPacketQueue.TryDequeue(out envelope))
            {
                data = envelope.Data;
                return true;
            }
            data = null;
            return false;
        }

        public bool TryDequeueControlEnvelope(out NetworkEnvelope envelope)
        {
            return _controlPacketQueue.TryDequeue(out envelope);
        }

        public bool TryDequeueNotification(out string message)
        {
            return _notificationQueue.TryDequeue(out message);
        }

        /// <summary>
        /// Adds locally produced bytes straight to the main queue, skipping type routing and
        /// incoming stats. No peer sent them, so the envelope gets peer id -1, ReliableOrdered and
        /// channel 0.
        /// </summary>
        protected void EnqueuePacket(byte[] data)
        {
            _packetQueue.Enqueue(new NetworkEnvelope(data, -1, DeliveryMethod.ReliableOrdered, 0));
        }

        protected void EnqueuePacket(NetworkEnvelope envelope)
        {
            _packetQueue.Enqueue(envelope);
        }

        protected void EnqueueNotification(string msg)
        {
            _notificationQueue.Enqueue(msg);
        }

        protected void EnqueueReceivedPacket(byte[] data)
        {
            EnqueueReceivedPacket(new NetworkEnvelope(data, -1, DeliveryMethod.ReliableOrdered, 0));
        }

        /// <summary>
        /// Routes by the type the envelope reports: out-of-band types first, then control types,
        /// and everything else to the main queue. Empty data is discarded before stats are
        /// recorded.
        /// </summary>
        protected void EnqueueReceivedPacket(NetworkEnvelope envelope)
        {
            byte[] data = envelope.Data;
            if (data == null || data.Length == 0) return;
            PacketType packetType = envelope.Type;

            NetworkStatsLogger.RecordIncoming(data);

            switch (packetType)
            {
                // These types get their own queue so they can be read without waiting behind the
                // main backlog.
                case PacketType.PauseState:
                case PacketType.BattleLinkResult:
                case PacketType.SpNativeBattleLootDone:
                    _latestPacketQueue.Enqueue(envelope);
                    return;
            }
            if (IsControlPacket(packetType))
            {
                _controlPacketQueue.Enqueue(envelope);
                return;
            }

            _packetQueue.Enqueue(envelope);
        }

        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            // Copies the bytes because the reader may be recycled once this returns. The client
            // enables AutoRecycle.
            byte[] data = reader.GetRemainingBytes();
            if (data == null || data.Length == 0) return;
            // This filter applies only to LiteNetLib input. Packets from other transports go
            // straight to EnqueueReceivedPacket.
            if (!ShouldAcceptIncomingPacket(peer.Id, data))
                return;
            EnqueueReceivedPacket(new NetworkEnvelope(data, peer.Id, deliveryMethod, channelNumber));
        }

        /// <summary>
        /// Hook for subclasses to reject packets by peer or content. The default accepts
        /// everything.
        /// </summary>
        protected virtual bool ShouldAcceptIncomingPacket(int peerId, byte[] data)
        {
            return true;
        }

        /// <summary>
        /// Save transfer, session status and role handshake, character roster and slot selection,
        /// hero creation, and player state request and data packets all go to the control queue.
        /// </summary>
        static bool IsControlPacket(PacketType type)
        {
            return type == PacketType.SaveTransferRequest ||
                   type == PacketType.SaveTransferStart ||
                   type == PacketType.SaveTransferChunk ||
                   type == PacketType.SaveTransferComplete ||
                   type == PacketType.SaveTransferChunkAck ||
                   type == PacketType.SaveTransferAck ||
                   type == PacketType.SaveTransferError ||
                   type == PacketType.SessionStatus ||
                   type == PacketType.SessionRoleHello ||
                   type == PacketType.SessionRoleAccepted ||
                   type == PacketType.SessionRoleRejected ||
                   type == PacketType.ClientCharacterRosterSummary ||
                   type == PacketType.ClientCharacterSlotSelection ||
                   type == PacketType.ClientCharacterSlotSelectionResult ||
                   type == PacketType.HeroCreationRequest ||
                   type == PacketType.HeroCreationData ||
                   type == PacketType.ClientPlayerStateRequest ||
                   type == PacketType.ClientPlayerStateData;
        }

        /// <summary>
        /// Socket errors are only logged. Connection loss is reported separately, through
        /// OnPeerDisconnected.
        /// </summary>
        public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        {
            DiagnosticLog2.Log($"[BT] Network error socketError={socketError}");
        }

        public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
        public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
    }
}
