// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Issues that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Issues
{
    public class IssueBase
    {
    }
}
