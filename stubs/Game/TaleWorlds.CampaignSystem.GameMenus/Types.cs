// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.GameMenus that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class GameMenu
    {
    }

    public class GameMenuOption
    {
    }

    public class MenuCallbackArgs
    {
    }

    public class MenuContext
    {
    }

    public class TransientGovernorAction
    {
    }
}
