// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.GameState that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.GameState
{
    public class AgentFlag
    {
    }

    public class InventoryState
    {
    }

    public class MapState
    {
    }

    public class PartyScreenLogic
    {
    }

    public class PartyState
    {
    }
}
