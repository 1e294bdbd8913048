// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.MapEvents that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.MapEvents
{
    public class BattleEndLogic
    {
    }

    public class FieldBattleEventComponent
    {
    }

    public class MapEvent
    {
    }

    public class MapEventComponent
    {
    }

    public class MapEventManager
    {
    }

    public class MapEventParty
    {
    }

    public class MapEventSide
    {
    }

    public class RaidEventComponent
    {
    }
}
