// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Barterables that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Barterables
{
    public class HeroDeveloper
    {
    }

    public class PropertyObject
    {
    }
}
