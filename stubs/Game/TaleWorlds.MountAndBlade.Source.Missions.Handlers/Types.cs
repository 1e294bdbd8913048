// Stand-in for the game's API: the clan screen's game state and the lord's hall fight logic.
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade.Source.Missions.Handlers
{
    public class ClanState : GameState
    {
    }

    public class LordsHallFightMissionController : MissionLogic
    {
    }
}
