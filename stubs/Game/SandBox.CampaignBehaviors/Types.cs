// Stand-in for the game's API: sandbox campaign behaviors and the encounter model whose methods the
// modules patch.
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;

namespace SandBox.CampaignBehaviors
{
    public class DefaultEncounterModel
    {
        /// <summary>The hero who leads a side of a siege; the stand-in tracks no siege leaders.</summary>
        public virtual Hero GetLeaderOfSiegeEvent(SiegeEvent siegeEvent, BattleSideEnum side)
        {
            return null;
        }
    }

    public class DefaultNotificationsCampaignBehavior
    {
        private void OnHeroGainedSkill(Hero hero, SkillObject skill, int change = 1, bool shouldNotify = true)
        {
        }
    }

    public class MobilePartyTrainingBehavior
    {
        private void HourlyTickParty(MobileParty mobileParty)
        {
        }

        private void OnDailyTickParty(MobileParty mobileParty)
        {
        }
    }

    public class SiegeAmbushCampaignBehavior
    {
        private bool menu_siege_strategies_ambush_condition()
        {
            return false;
        }
    }
}
