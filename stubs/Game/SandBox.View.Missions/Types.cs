// Stand-in for the game's API: the types of SandBox.View.Missions that the modules use (members still to fill).
namespace SandBox.View.Missions
{
    public class SandBoxMissionViews
    {
    }
}
