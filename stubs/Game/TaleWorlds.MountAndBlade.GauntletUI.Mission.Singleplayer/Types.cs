// Stand-in for the game's API: the mission view that shows the order of battle screen during deployment.
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle;

namespace TaleWorlds.MountAndBlade.GauntletUI.Mission.Singleplayer
{
    public class MissionGauntletOrderOfBattleUIHandler : MissionView
    {
        private OrderOfBattleVM _dataSource;

        public override void OnMissionScreenInitialize()
        {
            _dataSource = new OrderOfBattleVM();
            _dataSource.Initialize(Mission);
        }

        public bool IsReady()
        {
            return _dataSource != null;
        }
    }
}
