// Stand-in for the game's API: the types of SandBox.View.Map that the modules use (members still to fill).
namespace SandBox.View.Map
{
    public class MapScreen
    {
    }
}
