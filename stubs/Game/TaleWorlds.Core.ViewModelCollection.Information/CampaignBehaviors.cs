// Stand-in for the game's API: the campaign's villager and caravan behaviours, with the handlers the
// modules patch. The campaign is not simulated, so the handlers do nothing.
namespace TaleWorlds.Core.ViewModelCollection.Information
{
    public class VillagerCampaignBehavior
    {
        private void DailyTick()
        {
        }

        private void HourlyTickSettlement()
        {
        }

        private void HourlyTickParty()
        {
        }

        private void OnSettlementEntered()
        {
        }

        private void OnMobilePartyDestroyed()
        {
        }

        private void OnLootDistributedToParty()
        {
        }
    }

    public class CaravansCampaignBehavior
    {
        private void OnNewGameCreatedPartialFollowUpEndEvent()
        {
        }

        private void DailyTickHero()
        {
        }
    }
}
