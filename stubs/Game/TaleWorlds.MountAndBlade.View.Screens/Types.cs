// Stand-in for the game's API: the game starter a module gets at game start, the battle power
// logic, and campaign behaviors whose event registration the modules patch.
namespace TaleWorlds.MountAndBlade.View.Screens
{
    /// <summary>What the game hands a module when a game starts; a campaign's starter implements it.</summary>
    public interface IGameStarter
    {
    }

    public interface IBattlePowerCalculationLogic
    {
        float GetTotalTeamPower(Team team);
    }

    public class AgingCampaignBehavior
    {
        public void RegisterEvents()
        {
        }
    }

    public class CompanionsCampaignBehavior
    {
        public void RegisterEvents()
        {
        }
    }

    public class MarriageOfferCampaignBehavior
    {
        public void RegisterEvents()
        {
        }
    }

    public class SallyOutsCampaignBehavior
    {
        public void RegisterEvents()
        {
        }
    }

    public class PatrolPartiesCampaignBehavior
    {
        public void RegisterEvents()
        {
        }

        private void OnNewGameCreated()
        {
        }

        private void DailyTickSettlement()
        {
        }

        private void HourlyTickParty()
        {
        }

        private void AiHourlyTick()
        {
        }

        private void SettlementEntered()
        {
        }

        private void OnSettlementLeft()
        {
        }

        private void OnSettlementOwnerChangedEvent()
        {
        }

        private void MobilePartyCreated()
        {
        }

        private void MobilePartyDestroyed()
        {
        }

        private void OnBuildingLevelChanged()
        {
        }
    }
}
