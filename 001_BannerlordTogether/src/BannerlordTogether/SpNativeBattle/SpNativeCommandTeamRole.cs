/*
 * Byte-sized team role; the default value 0 is Unknown, which covers fields that were never set.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum SpNativeCommandTeamRole : byte
    {
        Unknown = 0,
        HostPlayerCommand = 1,
        GameplayClientCommand = 2,
        PlayerSideAiAlly = 3,
        Enemy = 4
    }
}
