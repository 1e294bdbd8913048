/*
 * Holds the state of one peer connection in a co-op session: its id, an optional live LiteNetLib
 * connection, inbound and outbound timestamps, its role, whether it was accepted, whether its
 * spectator shell is ready and a display name. Callers fill in role, acceptance and readiness
 * through the setters. The predicate methods combine these flags, so a peer counts as a spectator
 * or a gameplay client only once it has been accepted.
 */
using BannerlordTogether.Packets;
using LiteNetLib;
using System;

namespace Spectating
{
    internal sealed class PeerSession
    {
        private readonly int peerId;
        /// <summary>
        /// Null when this session was created from a peer id only.
        /// </summary>
        public LiteNetLib.NetPeer Connection { get; internal set; }
        /// <summary>
        /// Set once in either constructor and never changed afterwards.
        /// </summary>
        private readonly DateTime createdUtc;
        private DateTime lastInboundUtc;
        private DateTime lastOutboundUtc;
        private CoopSessionRole role;
        private bool accepted;
        private bool spectatorShellReady;
        private string spectatorName = "";
        /// <summary>Session backed by a live LiteNetLib peer.</summary>
        public PeerSession(NetPeer peer)
        {
            peerId = peer.Id;
            Connection = peer;
            createdUtc = System.DateTime.UtcNow;
            // Inbound time starts at creation, so any silence is measured from when the session
            // was made. Outbound starts at DateTime.MinValue to mark that nothing has been sent
            // yet.
            SetLastInboundUtc(GetCreatedUtc());
            SetLastOutboundUtc(System.DateTime.MinValue);
        }

        /// <summary>Session known only by its peer id, without a <see cref="NetPeer"/>.</summary>
        public PeerSession(int id, string label)
        {
            peerId = id;
            Connection = null;
            createdUtc = System.DateTime.UtcNow;
            SetLastInboundUtc(GetCreatedUtc());
            SetLastOutboundUtc(System.DateTime.MinValue);
        }

        public int GetPeerId() => peerId;

        public DateTime GetCreatedUtc() => createdUtc;

        public DateTime GetLastInboundUtc() => lastInboundUtc;

        internal void SetLastInboundUtc(System.DateTime value) => lastInboundUtc = value;

        public DateTime GetLastOutboundUtc() => lastOutboundUtc;

        internal void SetLastOutboundUtc(System.DateTime value) => lastOutboundUtc = value;

        public CoopSessionRole GetRole() => role;

        public void SetRole(CoopSessionRole value) => role = value;

        public bool GetAccepted() => accepted;

        public void SetAccepted(bool value) => accepted = value;

        public bool GetSpectatorShellReady() => spectatorShellReady;

        public void SetSpectatorShellReady(bool value) => spectatorShellReady = value;

        public string GetSpectatorName() => spectatorName;

        public void SetSpectatorName(string value) => spectatorName = value;

        /// <summary>
        /// The role alone is not enough: a peer whose role is Spectator but whose accepted flag is
        /// false returns false here.
        /// </summary>
        public bool IsSpectator() => GetAccepted() && GetRole() == CoopSessionRole.Spectator;

        /// <summary>
        /// Needs all three conditions, so an accepted spectator whose shell is not yet ready still
        /// returns false.
        /// </summary>
        public bool IsSpectatorReady() => IsSpectator() && GetSpectatorShellReady();

        public bool IsGameplayClient() => GetAccepted() && GetRole() == CoopSessionRole.GameplayClient;

        /// <summary>
        /// The {4:O} format writes the inbound time as a round-trip ISO 8601 string.
        /// </summary>
        public override string ToString() =>
            string.Format("Peer[{0}] role={1} accepted={2} spectatorShellReady={3} lastInbound={4:O} spectatorName='{5}'", GetPeerId(), GetRole(), GetAccepted(), GetSpectatorShellReady(), GetLastInboundUtc(), GetSpectatorName());
    }
}
