// Stand-in for the game's API: the campaign map screen. Nothing is drawn; its time keys set the campaign's
// time control.
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.InputSystem;
using TaleWorlds.ScreenSystem;
using SandBox.View.Map.Managers;

namespace SandBox.View.Map
{
    public class MapScreen : ScreenBase
    {
        /// <summary>The open map screen; the launcher sets it.</summary>
        public static MapScreen Instance { get; set; }

        public bool IsReady { get; set; }
        public MapCameraView MapCameraView { get; set; } = new MapCameraView();

        private void StepSounds(MobileParty party)
        {
        }

        /// <summary>The map's time keys: Space pauses or plays, 1 plays, 2 and 3 fast-forward.</summary>
        protected override void OnFrameTick(float dt)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;
            bool stopped = campaign.TimeControlMode == CampaignTimeControlMode.Stop || campaign.TimeControlMode == CampaignTimeControlMode.FastForwardStop;
            if (Input.IsKeyPressed(InputKey.Space)) campaign.TimeControlMode = stopped ? CampaignTimeControlMode.StoppablePlay : CampaignTimeControlMode.Stop;
            else if (Input.IsKeyPressed(InputKey.D1)) campaign.TimeControlMode = CampaignTimeControlMode.StoppablePlay;
            else if (Input.IsKeyPressed(InputKey.D2) || Input.IsKeyPressed(InputKey.D3)) campaign.TimeControlMode = CampaignTimeControlMode.StoppableFastForward;
        }
    }
}
