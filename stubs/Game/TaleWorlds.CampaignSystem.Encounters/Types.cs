// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Encounters that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Encounters
{
    public class CampaignBattleResult
    {
    }

    public class CampaignGameStarter
    {
    }

    public class MobilePartyAi
    {
    }

    public class PlayerEncounter
    {
    }
}
