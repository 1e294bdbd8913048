// Stand-in for the game's API: the types of SandBox.Missions.MissionLogics.Hideout that the modules use (members still to fill).
namespace SandBox.Missions.MissionLogics.Hideout
{
    public class HideoutAmbushMissionController
    {
    }

    public class HideoutCinematicController
    {
    }

    public class HideoutMissionController
    {
    }

}
