/*
 * Carries a change in clan renown as a single float delta rather than an absolute value.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerClanRenownPacket
    {
        public float DeltaRenown;
    }
}
