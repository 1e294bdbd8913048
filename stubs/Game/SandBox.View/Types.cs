// Stand-in for the game's API: creates the sandbox's screens.
using TaleWorlds.ScreenSystem;

namespace SandBox.View
{
    public static class SandBoxViewCreator
    {
        /// <summary>The screen that lists the save files to load or save over; nothing is drawn.</summary>
        public static ScreenBase CreateSaveLoadScreen(bool isSaving)
        {
            return new SaveLoadScreen(isSaving);
        }
    }

    /// <summary>The save files' list; whoever shows screens (the launcher) lists the saves and loads the one chosen.</summary>
    public class SaveLoadScreen : ScreenBase
    {
        public SaveLoadScreen(bool isSaving)
        {
            IsSaving = isSaving;
        }

        public bool IsSaving { get; }
    }
}
