// Stand-in for the game's API: the use point that calls a stealth area's reinforcements.
using TaleWorlds.MountAndBlade;

namespace SandBox.Objects.Usables
{
    public class StealthAreaUsePoint : UsableMissionObject
    {
        private bool _isAlreadyUsed;
    }
}
