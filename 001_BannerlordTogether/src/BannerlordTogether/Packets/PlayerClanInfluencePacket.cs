/*
 * Carries a change in clan influence as a single float delta rather than an absolute value.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerClanInfluencePacket
    {
        public float DeltaInfluence;
    }
}
