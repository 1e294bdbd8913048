// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.CampaignBehaviors that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    public class AiBehaviors
    {
    }

    public class AllianceCampaignBehavior
    {
    }

    public class BuildingsCampaignBehavior
    {
    }

    public class CraftingCampaignBehavior
    {
    }

    public class DesertionCampaignBehavior
    {
    }

    public class EncounterGameMenuBehavior
    {
    }

    public class FactionDiscontinuationCampaignBehavior
    {
    }

    public class FoodConsumptionBehavior
    {
    }

    public class GarrisonRecruitmentCampaignBehavior
    {
    }

    public class GarrisonTroopsCampaignBehavior
    {
    }

    public class HideoutCampaignBehavior
    {
    }

    public interface IWorkshopWarehouseCampaignBehavior
    {
    }

    public class InfluenceGainCampaignBehavior
    {
    }

    public class KingdomDecisionProposalBehavior
    {
    }

    public class LordDefectionCampaignBehavior
    {
    }

    public class MilitiasCampaignBehavior
    {
    }

    public class PartyDiplomaticHandlerCampaignBehavior
    {
    }

    public class PartyHealCampaignBehavior
    {
    }

    public class PartyUpgraderCampaignBehavior
    {
    }

    public class PlayerTownVisitCampaignBehavior
    {
    }

    public class PregnancyCampaignBehavior
    {
    }

    public class PrisonerReleaseCampaignBehavior
    {
    }

    public class RebellionsCampaignBehavior
    {
    }

    public class RecruitPrisonersCampaignBehavior
    {
    }

    public class RecruitmentCampaignBehavior
    {
    }

    public class RomanceCampaignBehavior
    {
    }

    public class SiegeEventCampaignBehavior
    {
    }

    public class TownSecurityCampaignBehavior
    {
    }

    public class VillageGoodProductionCampaignBehavior
    {
    }

    public class VillageHealCampaignBehavior
    {
    }
}
