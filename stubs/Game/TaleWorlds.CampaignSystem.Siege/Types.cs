// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Siege that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Siege
{
    public class BesiegerCamp
    {
    }

    public enum DefaultSiegeEngineTypes
    {
        FireCatapult,
        Onager,
        Ram,
        SiegeTower,
    }

    public class HideoutEventComponent
    {
    }

    public interface ISiegeEventSide
    {
    }

    public class PlayerSiege
    {
    }

    public class SetPartyAiAction
    {
    }

    public class SiegeEngineType
    {
    }

    public class SiegeEvent
    {
    }
}
