/*
 * Carries troop rosters of AI parties. Each entry identifies a party by sync id, kind and several
 * string ids, then lists troop type ids, counts and wounded counts. A batch adds a sequence number
 * and full-sweep markers.
 */
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public struct AiPartyTroopEntry
    {
        public ulong WorldPartySyncId;
        public byte WorldPartyKind;
        public string PartyId;
        public string LeaderHeroId;
        public string CaravanOwnerHeroId;
        public string CaravanHomeSettlementId;
        public string VillageStringId;
        public string MilitiaHomeSettlementId;
        /// <summary>
        /// Nothing here ties the lengths of the three troop arrays together.
        /// </summary>
        public string[] TroopTypeIds;
        public int[] TroopCounts;
        public int[] TroopWounded;
    }

    public struct AiPartyCompositionBatch
    {
        public uint SequenceNumber;
        public uint SweepSequenceNumber;
        public bool IsFullSweep;
        public bool IsFullSweepComplete;
        public AiPartyTroopEntry[] Parties;
    }
}
