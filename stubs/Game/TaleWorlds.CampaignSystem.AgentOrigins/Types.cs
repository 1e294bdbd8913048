// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.AgentOrigins that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.AgentOrigins
{
    public class FocusableObjectInformation
    {
    }

    public enum HumanWalkingMovementMode
    {
        Walk,
    }

    public interface IAgentOriginBase
    {
    }

    public interface IFocusable
    {
    }

    public class PartyAgentOrigin
    {
    }

    public class SimpleAgentOrigin
    {
    }
}
