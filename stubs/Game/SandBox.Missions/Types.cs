// Stand-in for the game's API: the types of SandBox.Missions that the modules use (members still to fill).
namespace SandBox.Missions
{
    public class HideoutAmbushBossFightCinematicController
    {
    }

    public class StealthFailCounterMissionLogic
    {
    }
}
