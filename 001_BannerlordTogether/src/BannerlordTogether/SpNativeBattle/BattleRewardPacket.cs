/*
 * Value types for a battle's rewards: gold, item stacks, member and prisoner troops split into
 * healthy and wounded counts, and per-troop XP. BattleRewardSource labels which rule produced the
 * reward.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public enum BattleRewardSource : byte
    {
        None = 0,
        VanillaGhostShare = 1,
        SyntheticBattleRewardModel = 2,
        PartySizeShare = 3,
        FriendlyPvpTraining = 4
    }

    public struct BattleRewardPacket
    {
        public string BattleId;
        public string MapEventId;
        /// <summary>
        /// Stored as a byte rather than as BattleRewardSource, so it needs a cast. A default of 0
        /// reads as None, and values above 4 are not rejected.
        /// </summary>
        public byte Source;
        public int GoldGain;
        public BattleRewardItemEntry[] Items;
        public BattleRewardTroopEntry[] MemberRewards;
        public BattleRewardTroopEntry[] PrisonerRewards;
        public BattleRewardXpEntry[] TroopXp;
    }

    public struct BattleRewardItemEntry
    {
        public string ItemStringId;
        public string ItemModifierId;
        public ushort Count;
    }

    public struct BattleRewardTroopEntry
    {
        public string TroopStringId;
        public ushort HealthyCount;
        public ushort WoundedCount;
    }

    public struct BattleRewardXpEntry
    {
        public string TroopStringId;
        public int Xp;
    }
}
