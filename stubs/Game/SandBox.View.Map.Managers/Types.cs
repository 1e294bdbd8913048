// Stand-in for the game's API: the types of SandBox.View.Map.Managers that the modules use (members still to fill).
namespace SandBox.View.Map.Managers
{
    public class MapCameraView
    {
    }

    public class MobilePartyVisualManager
    {
    }
}
