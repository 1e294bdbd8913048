// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement
{
    public class ClanCardSelectionInfo
    {
    }

    public class ClanPartiesVM
    {
    }

    public class ClanPartyItemVM
    {
    }
}
