/*
 * Byte-sized mission kind with values 0 to 4, where the default 0 means FieldBattle.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum SpNativeMissionKind : byte
    {
        FieldBattle = 0,
        SiegeWithDeployment = 1,
        Hideout = 2,
        SiegeLordsHall = 3,
        VillageBattle = 4,
    }
}
