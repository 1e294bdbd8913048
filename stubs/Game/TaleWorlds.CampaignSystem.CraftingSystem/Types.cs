// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.CraftingSystem that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.CraftingSystem
{
    public class CraftingOrder
    {
    }

    public class MBFastRandom
    {
    }
}
