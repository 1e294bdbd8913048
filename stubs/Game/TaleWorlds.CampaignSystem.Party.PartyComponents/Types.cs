// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Party.PartyComponents that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public class BanditPartyComponent
    {
    }

    public class CaravanPartyComponent
    {
    }

    public class GarrisonPartyComponent
    {
    }

    public class LordPartyComponent
    {
    }

    public class MilitiaPartyComponent
    {
    }

    public class PartyComponent
    {
    }

    public class PatrolPartyComponent
    {
    }

    public class VillagerPartyComponent
    {
    }

    public class WarPartyComponent
    {
    }
}
