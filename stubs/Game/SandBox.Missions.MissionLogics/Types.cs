// Stand-in for the game's API: the types of SandBox.Missions.MissionLogics that the modules use (members still to fill).
namespace SandBox.Missions.MissionLogics
{
    public class BattleAgentLogic
    {
    }

    public class StealthAreaMissionLogic
    {
    }

}
