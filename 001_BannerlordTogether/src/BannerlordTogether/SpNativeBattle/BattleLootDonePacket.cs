/*
 * Tells that one player finished looting in a battle.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleLootDonePacket
    {
        public string BattleId;
        public byte PlayerId;
    }
}
