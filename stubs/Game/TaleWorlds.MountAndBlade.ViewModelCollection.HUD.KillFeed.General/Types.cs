// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.ViewModelCollection.HUD.KillFeed.General that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.ViewModelCollection.HUD.KillFeed.General
{
    public class CampaignSiegeStateHandler
    {
    }

    public class OrderOfBattleCampaignBehavior
    {
    }

    public class OrderOfBattleFormationItemVM
    {
    }

    public class OrderOfBattleHeroItemVM
    {
    }

    public class OrderOfBattleVM
    {
    }

    public class SPGeneralKillNotificationItemVM
    {
    }

    public class SandboxBattleInitializationModel
    {
    }
}
