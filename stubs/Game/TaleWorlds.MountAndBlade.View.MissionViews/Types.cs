// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.View.MissionViews that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.View.MissionViews
{
    public class MBWindowManager
    {
    }

    public class MissionAgentLabelView
    {
    }

    public class MissionScreen
    {
    }

    public class MissionView
    {
    }
}
