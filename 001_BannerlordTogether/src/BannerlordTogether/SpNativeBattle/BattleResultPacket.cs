/*
 * Nested value types for a battle outcome: one entry per party with killed and wounded troop
 * lists, and one per hero with a health fraction and wounded and died flags. Every array defaults
 * to null. Nothing here stops a hero from being marked both Wounded and Died.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleResultHeroEntry
    {
        public string HeroStringId;
        public float HpFraction;
        public bool Wounded;
        public bool Died;
    }

    public struct BattleResultPacket
    {
        public string BattleId;
        public byte Outcome;
        public bool HostSideWasAttacker;
        public BattleResultPartyEntry[] PartyResults;
        public BattleResultHeroEntry[] HeroResults;
    }

    public struct BattleResultPartyEntry
    {
        public string PartyStringId;
        public byte SideIndex;
        public BattleResultTroopCasualty[] Killed;
        public BattleResultTroopCasualty[] Wounded;
    }

    public struct BattleResultTroopCasualty
    {
        public string TroopStringId;
        /// <summary>
        /// Because this is a ushort, a single entry holds at most 65535 troops.
        /// </summary>
        public ushort Count;
    }
}
