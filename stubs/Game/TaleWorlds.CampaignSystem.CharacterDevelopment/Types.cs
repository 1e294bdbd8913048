// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.CharacterDevelopment that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public class DefaultPerks
    {
    }

    public class DefaultSkills
    {
    }

    public class PerkObject
    {
    }

    public class SkillLevelingManager
    {
    }
}
