// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy
{
    public class BasicCultureObject
    {
    }

    public class KingdomDiplomacyVM
    {
    }
}
