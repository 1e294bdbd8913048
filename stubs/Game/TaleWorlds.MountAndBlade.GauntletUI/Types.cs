// Stand-in for the game's API: the loading window and the main menu's screen. Nothing is drawn.
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade.GauntletUI
{
    public interface ILoadingWindowManager
    {
        void Initialize();
        void Destroy();
    }

    public class GauntletDefaultLoadingWindowManager : ILoadingWindowManager
    {
        public void Initialize()
        {
        }

        public void Destroy()
        {
        }
    }

    /// <summary>The window shown while the game loads, drawn by its manager.</summary>
    public static class LoadingWindow
    {
        public static ILoadingWindowManager LoadingWindowManager { get; private set; }
        public static bool IsLoadingWindowActive { get; private set; }

        public static void InitializeWith<T>() where T : ILoadingWindowManager, new()
        {
            var manager = new T();
            manager.Initialize();
            LoadingWindowManager = manager;
        }

        public static void Destroy()
        {
            LoadingWindowManager?.Destroy();
            LoadingWindowManager = null;
            IsLoadingWindowActive = false;
        }
    }

    /// <summary>The main menu screen with its layer.</summary>
    public class GauntletInitialScreen : ScreenBase
    {
        private GauntletLayer _gauntletLayer;

        protected override void OnInitialize()
        {
            _gauntletLayer = new GauntletLayer("InitialScreen", 1);
            AddLayer(_gauntletLayer);
        }
    }
}
