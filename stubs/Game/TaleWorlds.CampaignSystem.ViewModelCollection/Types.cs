// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.ViewModelCollection that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.ViewModelCollection
{
    public class CampaignUIHelper
    {
    }

    public class IssueManager
    {
    }

    public class Map
    {
    }
}
