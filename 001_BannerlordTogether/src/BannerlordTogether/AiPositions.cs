/*
 * Carries AI party map state in batches under a sequence number. Each entry has a short PartyKey
 * plus the same identity fields the troop entries use. It also holds a position, an optional move
 * target, an optional current settlement, and behavior bytes with target party and settlement ids.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using HarmonyLib;

namespace BannerlordTogether
{
    public struct AiPartyEntry
    {
        public ushort PartyKey;
        public bool HasPartyId;
        public ulong WorldPartySyncId;
        public byte WorldPartyKind;
        public string PartyId;
        public string LeaderHeroId;
        public string VillageStringId;
        public string CaravanOwnerHeroId;
        public string CaravanHomeSettlementId;
        public string MilitiaHomeSettlementId;
        public float X;
        public float Y;
        /// <summary>
        /// Nothing in the struct ties HasMoveTarget, HasCurrentSettlement, HasBehavior or
        /// HasPartyId to the fields they name. Fields left unset keep struct defaults such as 0,
        /// false and null.
        /// </summary>
        public bool HasMoveTarget;
        public float MoveTargetX;
        public float MoveTargetY;
        public bool HasCurrentSettlement;
        public string CurrentSettlementId;
        public bool HasBehavior;
        public byte DefaultBehavior;
        public byte ShortTermBehavior;
        public string TargetPartyId;
        public string ShortTermTargetPartyId;
        public string TargetSettlementId;
        public string ShortTermTargetSettlementId;
        public bool TargetPartyIsPlayer;
        public bool ShortTermTargetPartyIsPlayer;
        public bool FullDetail;
        public bool IsIntroductionEntry;
    }

    public struct AiPositionBatch
    {
        public uint SequenceNumber;
        public AiPartyEntry[] Parties;
    }
}
