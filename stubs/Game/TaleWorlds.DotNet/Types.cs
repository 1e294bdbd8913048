// Stand-in for the game's API: the types of TaleWorlds.DotNet that the modules use (members still to fill).
namespace TaleWorlds.DotNet
{
    public enum DeploymentFormationClass
    {
        Any,
    }
}
