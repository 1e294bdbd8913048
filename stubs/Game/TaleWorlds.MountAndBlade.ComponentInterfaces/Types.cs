// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.ComponentInterfaces that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.ComponentInterfaces
{
    public class BattleInitializationModel
    {
    }
}
