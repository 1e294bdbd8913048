// Stand-in for the game's API: the types of TaleWorlds.InputSystem that the modules use (members still to fill).
namespace TaleWorlds.InputSystem
{
    public class Input
    {
    }

    public class InputKey
    {
    }

    public class Key
    {
    }
}
