/*
 * Five battle outcomes as byte values 0 to 4; HostSideWon is 0, the default.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum BattleOutcomeKind : byte
    {
        HostSideWon = 0,
        HostSideLost = 1,
        HostSideRetreated = 2,
        EnemyRetreated = 3,
        DefenderPushedBack = 4
    }
}
