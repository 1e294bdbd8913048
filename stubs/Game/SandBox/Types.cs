// Stand-in for the game's API: the types of SandBox that the modules use (members still to fill).
namespace SandBox
{
    public class CampaignAgentComponent
    {
    }

    public class Conversation
    {
    }

    public class MBGameManager
    {
    }

    public class SandBoxGameManager
    {
    }
}
