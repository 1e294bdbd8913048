/*
 * Aborts a battle by id with a text reason.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAbortPacket
    {
        public string BattleId;
        public string Reason;
    }
}
