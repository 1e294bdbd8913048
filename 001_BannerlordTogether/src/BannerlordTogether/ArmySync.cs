/*
 * Carries army membership snapshots with a sequence number and an IsPartial flag. Each army names
 * its leader, member and merged parties twice, as plain ids and as ArmyPartyRef records. Bool
 * fields and arrays beside the leader and each list carry remote-player-proxy flags.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using BannerlordTogether;

namespace BannerlordTogether
{
    public struct ArmyEntry
    {
        public string LeaderPartyId;
        public byte ArmyType;
        public string KingdomId;
        public string[] MemberPartyIds;
        public string[] MergedPartyIds;
        public ArmyPartyRef LeaderPartyRef;
        public ArmyPartyRef[] MemberPartyRefs;
        public ArmyPartyRef[] MergedPartyRefs;
        public bool LeaderIsRemotePlayerProxy;
        public bool[] MemberIsRemotePlayerProxy;
        public bool[] MergedIsRemotePlayerProxy;
    }

    /// <summary>
    /// Holds the same identity fields as the AI party entries, plus IsPlayerParty.
    /// </summary>
    public struct ArmyPartyRef
    {
        public ulong WorldPartySyncId;
        public byte WorldPartyKind;
        public string PartyId;
        public string LeaderHeroId;
        public string CaravanOwnerHeroId;
        public string CaravanHomeSettlementId;
        public string VillageStringId;
        public string MilitiaHomeSettlementId;
        public bool IsPlayerParty;
    }

    public struct ArmySnapshot
    {
        public uint SequenceNumber;
        public bool IsPartial;
        public ArmyEntry[] Armies;
    }
}
