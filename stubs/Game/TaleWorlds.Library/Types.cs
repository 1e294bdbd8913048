// Stand-in for the game's API: the types of TaleWorlds.Library that the modules use (members still to fill).
namespace TaleWorlds.Library
{
    public class AtmosphereInfo
    {
    }
}
