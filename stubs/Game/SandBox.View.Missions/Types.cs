// Stand-in for the game's API: the sets of views each sandbox mission opens with.
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;

namespace SandBox.View.Missions
{
    public static class SandBoxMissionViews
    {
        public static MissionView[] OpenBattleMission(Mission mission)
        {
            return new MissionView[0];
        }

        public static MissionView[] OpenSiegeMissionWithDeployment(Mission mission)
        {
            return new MissionView[0];
        }

        public static MissionView[] OpenHideoutBattleMission(Mission mission)
        {
            return new MissionView[0];
        }

        public static MissionView[] OpenHideoutAmbushMission(Mission mission)
        {
            return new MissionView[0];
        }
    }
}
