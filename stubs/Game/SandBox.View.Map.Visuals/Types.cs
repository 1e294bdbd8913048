// Stand-in for the game's API: the types of SandBox.View.Map.Visuals that the modules use (members still to fill).
namespace SandBox.View.Map.Visuals
{
    public class MobilePartyVisual
    {
    }
}
