// Stand-in for the game's API: the types of TaleWorlds.ScreenSystem that the modules use (members still to fill).
namespace TaleWorlds.ScreenSystem
{
    public class InitialStateOption
    {
    }

    public class ScreenBase
    {
    }

    public class ScreenManager
    {
    }
}
