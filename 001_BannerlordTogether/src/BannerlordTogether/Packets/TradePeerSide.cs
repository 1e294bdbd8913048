/*
 * Two trade sides; Host is zero, so an unset side field reads as Host.
 */
namespace BannerlordTogether.Packets
{
    public enum TradePeerSide : byte
    {
        Host = 0,
        Client = 1
    }
}
