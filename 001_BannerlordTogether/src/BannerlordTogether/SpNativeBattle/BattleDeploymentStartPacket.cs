/*
 * Starts deployment for one battle, named by id.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleDeploymentStartPacket
    {
        public string BattleId;
    }
}
