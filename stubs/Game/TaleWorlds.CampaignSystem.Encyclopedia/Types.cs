// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Encyclopedia that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Encyclopedia
{
    public class EncyclopediaPage
    {
    }
}
