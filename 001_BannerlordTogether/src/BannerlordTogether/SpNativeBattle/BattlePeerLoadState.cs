/*
 * Peer load states numbered from 1, so a byte of 0 matches no member.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum BattlePeerLoadState : byte
    {
        SceneOpened = 1,
        DeploymentReady = 2,
        SceneOpenFailed = 3
    }
}
