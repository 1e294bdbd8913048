// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.View.Tableaus that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.View.Tableaus
{
    public class CharacterCreationState
    {
    }

    public class SandBoxSaveHelper
    {
    }

    public class ThumbnailCacheManager
    {
    }
}
