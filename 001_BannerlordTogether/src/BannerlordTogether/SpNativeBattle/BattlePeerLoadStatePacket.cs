/*
 * Reports a peer's load state for one battle as a raw byte.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattlePeerLoadStatePacket
    {
        public string BattleId;
        public byte State;
    }
}
