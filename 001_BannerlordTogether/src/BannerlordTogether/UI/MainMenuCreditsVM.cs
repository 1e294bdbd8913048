using System;
using TaleWorlds.Library;

namespace BannerlordTogether.UI
{
    /// <summary>View model of the credits screen; closing is left to the screen that owns it.</summary>
    internal sealed class MainMenuCreditsVM : ViewModel
    {
        private readonly Action _onClose;

        public MainMenuCreditsVM(Action onClose)
        {
            _onClose = onClose;
        }

        public void ExecuteClose()
        {
            _onClose?.Invoke();
        }
    }
}
