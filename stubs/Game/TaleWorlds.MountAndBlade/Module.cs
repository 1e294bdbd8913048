// Stand-in for the game's API: the running game module with its main-menu (initial state) options.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade
{
    public class Module
    {
        private readonly List<InitialStateOption> _initialStateOptions = new List<InitialStateOption>();

        /// <summary>The running module; the launcher sets it.</summary>
        public static Module CurrentModule { get; set; }

        public GameStateManager GlobalGameStateManager { get; set; }
        public bool IsOnlyCoreContentEnabled { get; set; }

        public void AddInitialStateOption(InitialStateOption initialStateOption)
        {
            _initialStateOptions.Add(initialStateOption);
        }

        /// <summary>Puts the option in place of the one with that id, or adds it when there is none.</summary>
        public void OverrideInitialStateOption(string id, InitialStateOption newOption)
        {
            int index = _initialStateOptions.FindIndex(option => option.Id == id);
            if (index >= 0) _initialStateOptions[index] = newOption;
            else _initialStateOptions.Add(newOption);
        }

        /// <summary>The options in menu order.</summary>
        public IEnumerable<InitialStateOption> GetInitialStateOptions()
        {
            return _initialStateOptions.OrderBy(option => option.OrderIndex);
        }
    }

    /// <summary>The main menu's game state.</summary>
    public class InitialState : GameState
    {
    }

    /// <summary>The game state shown while a game loads.</summary>
    public class GameLoadingState : GameState
    {
    }
}
