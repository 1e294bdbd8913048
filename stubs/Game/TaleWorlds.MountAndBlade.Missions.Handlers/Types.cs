// Stand-in for the game's API: the logic that runs siege deployment.
namespace TaleWorlds.MountAndBlade.Missions.Handlers
{
    public class SiegeDeploymentHandler : MissionLogic
    {
    }
}
