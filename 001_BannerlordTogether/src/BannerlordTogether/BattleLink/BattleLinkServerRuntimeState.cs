/*
 * Lists the server runtime states as int values zero to five, so a default field reads Disabled.
 */
namespace BannerlordTogether.BattleLink;

internal enum BattleLinkServerRuntimeState
{
    Disabled = 0,
    Stopped = 1,
    Starting = 2,
    Ready = 3,
    CoolingDown = 4,
    Failed = 5,
}
