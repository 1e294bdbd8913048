// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.Missions.Handlers that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.Missions.Handlers
{
    public class SiegeDeploymentHandler
    {
    }
}
