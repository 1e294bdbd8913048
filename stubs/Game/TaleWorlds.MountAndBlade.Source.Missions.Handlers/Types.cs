// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.Source.Missions.Handlers that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.Source.Missions.Handlers
{
    public class ClanState
    {
    }

    public class LordsHallFightMissionController
    {
    }
}
