/*
 * Asks for the player state; ForceFresh is the only field and defaults to false.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientPlayerStateRequestPacket
    {
        public bool ForceFresh;
    }
}
