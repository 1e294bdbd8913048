// Stand-in for the game's API: the types of TaleWorlds.ObjectSystem that the modules use (members still to fill).
namespace TaleWorlds.ObjectSystem
{
    public class ColumnFormation
    {
    }
}
