// Stand-in for the game's API: the types of SandBox.View that the modules use (members still to fill).
namespace SandBox.View
{
    public class PartyCategory
    {
    }

    public class SandBoxViewCreator
    {
    }
}
