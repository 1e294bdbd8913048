// Stand-in for the game's API: the types of SandBox.CampaignBehaviors that the modules use (members still to fill).
namespace SandBox.CampaignBehaviors
{
    public class DefaultEncounterModel
    {
    }

    public class DefaultNotificationsCampaignBehavior
    {
    }

    public class MobilePartyTrainingBehavior
    {
    }

    public class SiegeAmbushCampaignBehavior
    {
    }
}
