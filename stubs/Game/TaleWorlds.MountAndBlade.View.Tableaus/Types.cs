// Stand-in for the game's API: character creation's game state, loading a save from its file
// info, and the thumbnail cache.
using System;
using TaleWorlds.Core;
using TaleWorlds.SaveSystem;
using TaleWorlds.SaveSystem.Load;

namespace TaleWorlds.MountAndBlade.View.Tableaus
{
    public class CharacterCreationState : GameState
    {
    }

    public static class SandBoxSaveHelper
    {
        /// <summary>Loads the save; a good load starts the game through onStartGame, a failed one calls onCancel.</summary>
        public static void TryLoadSave(SaveGameFileInfo saveInfo, Action<LoadResult> onStartGame, Action onCancel = null)
        {
            LoadResult result = saveInfo == null ? null : MBSaveLoad.LoadSaveGameData(saveInfo.Name);
            if (result != null && result.Successful) onStartGame?.Invoke(result);
            else onCancel?.Invoke();
        }
    }

    /// <summary>Caches rendered thumbnails; the launcher sets Current.</summary>
    public class ThumbnailCacheManager
    {
        public static ThumbnailCacheManager Current { get; set; }
    }
}
