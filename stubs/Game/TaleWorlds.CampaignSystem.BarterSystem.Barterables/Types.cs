// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.BarterSystem.Barterables that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.BarterSystem.Barterables
{
    public class MarriageBarterable
    {
    }
}
