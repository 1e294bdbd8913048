// Stand-in for the game's API: the types of SandBox.Objects.Usables that the modules use (members still to fill).
namespace SandBox.Objects.Usables
{
    public class StealthAreaUsePoint
    {
    }
}
