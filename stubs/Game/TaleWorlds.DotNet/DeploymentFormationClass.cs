// Stand-in for the game's API: which formation classes a deployment applies to.
namespace TaleWorlds.DotNet
{
    public enum DeploymentFormationClass
    {
        Any,
    }
}
