/*
 * Immutable value pairing a byte payload with a peer id, LiteNetLib delivery method and channel,
 * deriving the packet type from the bytes on request.
 */
using LiteNetLib;

namespace BannerlordTogether.Network
{
    public readonly struct NetworkEnvelope
    {
        private readonly byte[] _data;
        private readonly int _peerId;
        private readonly DeliveryMethod _delivery;
        private readonly byte _channelNumber;

        public NetworkEnvelope(byte[] data, int peerId, DeliveryMethod delivery, byte channelNumber = 0)
        {
            _data = data;
            _peerId = peerId;
            _delivery = delivery;
            _channelNumber = channelNumber;
        }

        public byte[] Data => _data;

        public int PeerId => _peerId;

        public DeliveryMethod Delivery => _delivery;

        public byte ChannelNumber => _channelNumber;

        /// <summary>
        /// Not cached: each read passes Data to PacketSerializer.Dispatch again.
        /// </summary>
        public PacketType Type => PacketSerializer.Dispatch(Data);

        /// <summary>
        /// Any negative id means no peer; 0 counts as a peer.
        /// </summary>
        public bool HasPeer => PeerId >= 0;
    }
}
