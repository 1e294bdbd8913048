// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Party that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Party
{
    public class AiBehavior
    {
    }

    public class Army
    {
    }

    public class EncounterManager
    {
    }

    public class MobileParty
    {
    }

    public class PartyBase
    {
    }
}
