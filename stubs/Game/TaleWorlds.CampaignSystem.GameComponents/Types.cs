// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.GameComponents that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class ClanVariablesCampaignBehavior
    {
    }

    public class DefaultCharacterStatsModel
    {
    }

    public class DefaultClanFinanceModel
    {
    }

    public class DefaultPartySpeedCalculatingModel
    {
    }

    public class DefaultPartyWageModel
    {
    }

    public class DefaultTroopSupplierProbabilityModel
    {
    }

    public class ExplainedNumber
    {
    }
}
