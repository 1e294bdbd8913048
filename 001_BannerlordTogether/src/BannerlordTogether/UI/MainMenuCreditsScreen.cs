/*
 * Shows a credits panel as its own screen. Initialization builds a focused, input-restricted
 * Gauntlet layer bound to a view model that receives Close as its callback. Each frame polls the
 * Exit hotkey. Finalization drops focus, removes the layer and finalizes the view model.
 */
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether.UI
{
    internal sealed class MainMenuCreditsScreen : ScreenBase
    {
        private const string MovieName = "BTMainMenuCredits";
        private const int LayerOrder = 5100;

        private GauntletLayer _layer;
        private MainMenuCreditsVM _viewModel;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _viewModel = new MainMenuCreditsVM(Close);
            _layer = new GauntletLayer(MovieName, LayerOrder, false);
            _layer.InputRestrictions.SetInputRestrictions(true);
            _layer.IsFocusLayer = true;
            // The "Exit" hotkey polled in OnFrameTick is looked up through this registered
            // category.
            _layer.Input.RegisterHotKeyCategory(HotKeyManager.GetCategory("GenericPanelGameKeyCategory"));
            _layer.LoadMovie(MovieName, _viewModel);
            AddLayer(_layer);
            ScreenManager.TrySetFocus(_layer);
            InformationManager.HideAllMessages();
        }

        protected override void OnFrameTick(float dt)
        {
            base.OnFrameTick(dt);
            if (_layer?.Input.IsHotKeyReleased("Exit") == true)
            {
                Close();
            }
        }

        protected override void OnFinalize()
        {
            base.OnFinalize();
            if (_layer != null)
            {
                _layer.IsFocusLayer = false;
                ScreenManager.TryLoseFocus(_layer);
                RemoveLayer(_layer);
                _layer = null;
            }

            _viewModel?.OnFinalize();
            _viewModel = null;
        }

        private void Close()
        {
            // Close can be reached from both the view model and the hotkey. The TopScreen check
            // makes a call after the screen has already been popped, or while another screen is on
            // top, do nothing.
            if (ScreenManager.TopScreen == this)
            {
                ScreenManager.PopScreen();
            }
        }
    }
}
