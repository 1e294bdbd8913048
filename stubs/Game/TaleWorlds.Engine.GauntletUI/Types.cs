// Stand-in for the game's API: the types of TaleWorlds.Engine.GauntletUI that the modules use (members still to fill).
namespace TaleWorlds.Engine.GauntletUI
{
    public class Image
    {
    }
}
