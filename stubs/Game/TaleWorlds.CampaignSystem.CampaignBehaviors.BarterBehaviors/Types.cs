// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors
{
    public class DiplomaticBartersBehavior
    {
    }
}
