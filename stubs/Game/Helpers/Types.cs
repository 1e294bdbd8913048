// Stand-in for the game's API: the types of Helpers that the modules use (members still to fill).
namespace Helpers
{
    public class ChangeRelationAction
    {
    }

    public class FactionHelper
    {
    }

    public class InventoryScreenHelper
    {
    }

    public class MakeHeroFugitiveAction
    {
    }

    public class MobilePartyHelper
    {
    }

    public class PartyScreenHelper
    {
    }

    public class SettlementHelper
    {
    }
}
