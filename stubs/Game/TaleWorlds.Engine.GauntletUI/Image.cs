// Stand-in for the game's API: an image element of the UI (named by the modules only).
namespace TaleWorlds.Engine.GauntletUI
{
    public class Image
    {
    }
}
