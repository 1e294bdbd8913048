// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.GauntletUI that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.GauntletUI
{
    public class GauntletDefaultLoadingWindowManager
    {
    }

    public class GauntletInitialScreen
    {
    }

    public interface ILoadingWindowManager
    {
    }

    public class LoadingWindow
    {
    }
}
