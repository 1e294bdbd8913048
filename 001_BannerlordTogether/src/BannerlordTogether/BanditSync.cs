/*
 * Describes bandit parties for sync. A spawn packet gives a party's ids, clan, home hideout, boss
 * flag, map position, and troop type ids with counts. A full-sync packet wraps an array of spawn
 * packets.
 */
using System.Collections.Concurrent;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using HarmonyLib;
using TaleWorlds.Localization;

namespace BannerlordTogether
{
    public struct BanditSpawnPacket
    {
        public string StringId;
        public string ClanStringId;
        public string HomeHideoutStringId;
        public bool IsBossParty;
        public float X;
        public float Y;
        public string[] TroopTypeIds;
        public int[] TroopCounts;
    }

    public struct BanditFullSyncPacket
    {
        public BanditSpawnPacket[] Parties;
    }
}
