// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Roster that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Roster
{
    public class FlattenedTroopRoster
    {
    }

    public class FlattenedTroopRosterElement
    {
    }

    public class HideoutEncounter
    {
    }

    public class ItemRoster
    {
    }

    public class MBMath
    {
    }

    public class MBRandom
    {
    }

    public enum PlayerEncounterState
    {
        LootParty,
        Wait,
    }

    public class TroopRoster
    {
    }

    public class TroopRosterElement
    {
    }
}
