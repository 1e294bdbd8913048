// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Settlements.Locations that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Settlements.Locations
{
    public class Location
    {
    }
}
