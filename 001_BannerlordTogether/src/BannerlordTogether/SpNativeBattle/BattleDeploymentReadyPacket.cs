/*
 * Deployment ready toggle for one battle by id.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleDeploymentReadyPacket
    {
        public string BattleId;
        public bool IsReady;
    }
}
