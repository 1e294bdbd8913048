/*
 * Requests hero creation data; Force is the only field and defaults to false.
 */
namespace BannerlordTogether.Packets
{
    public struct HeroCreationRequestPacket
    {
        public bool Force;
    }
}
