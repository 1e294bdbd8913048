// Stand-in for the game's API: the types of TaleWorlds.Localization that the modules use (members still to fill).
namespace TaleWorlds.Localization
{
    public class HeroCreator
    {
    }
}
