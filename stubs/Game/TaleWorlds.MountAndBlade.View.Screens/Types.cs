// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.View.Screens that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.View.Screens
{
    public class AgingCampaignBehavior
    {
    }

    public class CompanionsCampaignBehavior
    {
    }

    public interface IBattlePowerCalculationLogic
    {
    }

    public interface IGameStarter
    {
    }

    public class MarriageOfferCampaignBehavior
    {
    }

    public class PatrolPartiesCampaignBehavior
    {
    }

    public class SallyOutsCampaignBehavior
    {
    }
}
