// Stand-in for the game's API: the base of every character.
namespace TaleWorlds.Core
{
    public enum BattleSideEnum
    {
        None = -1,
        Defender = 0,
        Attacker = 1
    }

    public class BasicCharacterObject
    {
    }
}
