// Stand-in for the game's API: creates the sandbox's screens.
using TaleWorlds.ScreenSystem;

namespace SandBox.View
{
    public static class SandBoxViewCreator
    {
        /// <summary>The screen that lists the save files to load or save over; nothing is drawn.</summary>
        public static ScreenBase CreateSaveLoadScreen(bool isSaving)
        {
            return new ScreenBase();
        }
    }
}
