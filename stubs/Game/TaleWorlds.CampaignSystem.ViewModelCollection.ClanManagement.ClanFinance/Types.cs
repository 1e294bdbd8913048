// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance
{
    public class ClanFinanceWorkshopItemVM
    {
    }

    public class InventoryLogic
    {
    }
}
