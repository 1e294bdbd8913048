// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Extensions that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Extensions
{
    public class Attributes
    {
    }

    public interface ITrackableBase
    {
    }

    public interface ITrackableCampaignObject
    {
    }

    public class MapMarkerManager
    {
    }

    public class Skills
    {
    }
}
