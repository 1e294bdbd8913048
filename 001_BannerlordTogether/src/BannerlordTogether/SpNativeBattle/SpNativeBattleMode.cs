/*
 * Byte-sized battle mode; the default 0 is CampaignCoop, so an unset value reads as co-op.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public enum SpNativeBattleMode : byte
    {
        CampaignCoop = 0,
        FriendlyPvpDuel = 1
    }
}
