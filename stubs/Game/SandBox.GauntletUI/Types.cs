// Stand-in for the game's API: the kingdom screen. Nothing is drawn.
using TaleWorlds.ScreenSystem;

namespace SandBox.GauntletUI
{
    public class GauntletKingdomScreen : ScreenBase
    {
        protected override void OnInitialize()
        {
            CreateDataSource();
        }

        private void CreateDataSource()
        {
        }
    }
}
