// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Election that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Election
{
    public class DecisionOutcome
    {
    }

    public interface IAllianceCampaignBehavior
    {
    }

    public class KingdomDecision
    {
    }

    public class PolicyObject
    {
    }

    public class SettlementClaimantDecision
    {
    }

    public class StanceLink
    {
    }

    public class Supporter
    {
    }
}
