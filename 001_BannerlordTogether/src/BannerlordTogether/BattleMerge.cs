/*
 * Packets for merging a client into a host battle. The request carries the host battle id and the
 * client's troop roster snapshot, while confirm, decline and end carry only a battle id.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Localization;

namespace BannerlordTogether
{
    public struct BattleMergeRequestPacket
    {
        public uint HostBattleId;
        public TroopRosterSnapshot ClientTroopRoster;
    }
    public struct BattleMergeConfirmPacket
    {
        public uint BattleId;
    }
    public struct BattleMergeDeclinePacket
    {
        public uint HostBattleId;
    }
    public struct BattleEndPacket
    {
        public uint BattleId;
    }
}
