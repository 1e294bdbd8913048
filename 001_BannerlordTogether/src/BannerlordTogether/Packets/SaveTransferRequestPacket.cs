/*
 * Asks for a save, sending the client version and a mod list hash.
 */
namespace BannerlordTogether.Packets
{
    public struct SaveTransferRequestPacket
    {
        public string ClientVersion;
        public string ModListHash;
    }
}
