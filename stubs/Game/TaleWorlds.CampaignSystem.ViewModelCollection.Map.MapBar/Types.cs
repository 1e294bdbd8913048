// Stand-in for the game's API: the map bar's time control.
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar
{
    /// <summary>The time control buttons of the map bar.</summary>
    public class MapTimeControlVM : ViewModel
    {
        /// <summary>A time button was pressed: the campaign takes that time control mode.</summary>
        public void ExecuteTimeControlChange(int selectedTimeSpeed)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;
            campaign.TimeControlMode = selectedTimeSpeed <= 0 ? CampaignTimeControlMode.Stop
                : selectedTimeSpeed == 1 ? CampaignTimeControlMode.StoppablePlay
                : CampaignTimeControlMode.StoppableFastForward;
        }
    }
}
