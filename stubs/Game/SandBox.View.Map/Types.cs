// Stand-in for the game's API: the campaign map screen. Nothing is drawn.
using TaleWorlds.CampaignSystem.Party;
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
    }
}
