// Stand-in for the game's API: the types of TaleWorlds.SaveSystem that the modules use (members still to fill).
namespace TaleWorlds.SaveSystem
{
    public class MetaData
    {
    }
}
