// Stand-in for the game's API: the types of TaleWorlds.Core.ViewModelCollection.Information that the modules use (members still to fill).
namespace TaleWorlds.Core.ViewModelCollection.Information
{
    public class CaravansCampaignBehavior
    {
    }

    public class VillagerCampaignBehavior
    {
    }
}
