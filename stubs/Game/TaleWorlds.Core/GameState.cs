// Stand-in for the game's API: the stack of game states (menu, map, mission...); the top one is active.
using System.Collections.Generic;

namespace TaleWorlds.Core
{
    public class GameState
    {
        /// <summary>The state below this one on the stack.</summary>
        public GameState Predecessor { get; internal set; }
        public GameStateManager GameStateManager { get; internal set; }
        public int Level { get; internal set; }

        protected internal virtual void OnInitialize()
        {
        }

        protected internal virtual void OnActivate()
        {
        }

        protected internal virtual void OnDeactivate()
        {
        }

        protected internal virtual void OnFinalize()
        {
        }
    }

    public class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();

        /// <summary>The state manager in use; set by the launcher.</summary>
        public static GameStateManager Current { get; set; }

        public GameState ActiveState => _states.Count > 0 ? _states[_states.Count - 1] : null;
        public bool ActiveStateDisabledByUser { get; set; }

        public T CreateState<T>() where T : GameState, new()
        {
            return new T { GameStateManager = this };
        }

        public void PushState(GameState gameState, int level = 0)
        {
            GameState previous = ActiveState;
            previous?.OnDeactivate();
            gameState.GameStateManager = this;
            gameState.Predecessor = previous;
            gameState.Level = level;
            _states.Add(gameState);
            gameState.OnInitialize();
            gameState.OnActivate();
        }

        public void PopState(int level = 0)
        {
            GameState top = ActiveState;
            if (top == null)
            {
                return;
            }
            top.OnDeactivate();
            _states.RemoveAt(_states.Count - 1);
            top.OnFinalize();
            ActiveState?.OnActivate();
        }

        /// <summary>Pops every state above the given level.</summary>
        public void CleanStates(int level = 0)
        {
            while (_states.Count > 0 && ActiveState.Level >= level)
            {
                GameState top = ActiveState;
                top.OnDeactivate();
                _states.RemoveAt(_states.Count - 1);
                top.OnFinalize();
            }
        }

        /// <summary>The topmost state of the given type, or null.</summary>
        public T LastOrDefault<T>() where T : GameState
        {
            for (int i = _states.Count - 1; i >= 0; i--)
            {
                if (_states[i] is T state)
                {
                    return state;
                }
            }
            return null;
        }
    }
}
