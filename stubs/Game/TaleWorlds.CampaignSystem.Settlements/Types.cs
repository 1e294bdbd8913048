// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Settlements that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Hideout
    {
    }

    public class Settlement
    {
    }

    public class SettlementComponent
    {
    }

    public class Town
    {
    }
}
