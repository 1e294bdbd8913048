// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Overlay that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Overlay
{
    public class DeclareWarDecision
    {
    }

    public class MakePeaceKingdomDecision
    {
    }

    public class PeaceOfferCampaignBehavior
    {
    }
}
