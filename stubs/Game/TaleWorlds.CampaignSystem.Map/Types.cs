// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Map that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Map
{
    public interface IInteractablePoint
    {
    }

    public interface IMapPoint
    {
    }

    public interface IMapScene
    {
    }

    public class MBCampaignEvent
    {
    }

    public class MapMarker
    {
    }

    public class MapPatchData
    {
    }
}
