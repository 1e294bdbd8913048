// Stand-in for the game's API: keyboard input. There is no keyboard: the launcher's `keys CHORD` line
// holds the chord's keys down for one frame, its last key pressed in that frame and released in the next.
using System.Collections.Generic;

namespace TaleWorlds.InputSystem
{
    public enum InputKey
    {
        Invalid = -1,
        D1, D2, D3,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Enter, Space, Escape,
        LeftControl, RightControl, LeftShift, RightShift,
        ControllerRLeft,
    }

    public class Key
    {
    }

    public static class Input
    {
        private static readonly HashSet<InputKey> Down = new HashSet<InputKey>();
        private static List<InputKey> _queued;
        private static InputKey _pressed = InputKey.Invalid;
        private static InputKey _released = InputKey.Invalid;

        public static bool IsKeyPressed(InputKey key) => key != InputKey.Invalid && key == _pressed;
        public static bool IsKeyReleased(InputKey key) => key != InputKey.Invalid && key == _released;
        public static bool IsKeyDown(InputKey key) => Down.Contains(key);
        public static bool IsGameKeyDown(int gameKey) => false;

        /// <summary>Holds the chord's keys down in the next frame, its last key pressed (the launcher's `keys CHORD`).</summary>
        public static void PressChord(List<InputKey> keys) { _queued = keys; }

        /// <summary>Starts a frame: a chord held in the last frame is let go (its last key released), a queued one goes down.</summary>
        public static void NextFrame()
        {
            _released = _pressed;
            _pressed = InputKey.Invalid;
            Down.Clear();
            if (_queued == null || _queued.Count == 0) return;
            Down.UnionWith(_queued);
            _pressed = _queued[_queued.Count - 1];
            _queued = null;
        }
    }

    /// <summary>A named set of hot keys.</summary>
    public class GameKeyContext
    {
        public GameKeyContext(string gameKeyCategoryId)
        {
            GameKeyCategoryId = gameKeyCategoryId;
        }

        public string GameKeyCategoryId { get; }
    }

    /// <summary>The input a layer or view reads: the keyboard's keys, and the hot keys of its registered categories.</summary>
    public class InputContext
    {
        // The hot keys the stand-in knows, by category: the generic panel's Exit and Confirm.
        private static readonly Dictionary<string, Dictionary<string, InputKey>> HotKeys = new Dictionary<string, Dictionary<string, InputKey>>
        {
            ["GenericPanelGameKeyCategory"] = new Dictionary<string, InputKey> { ["Exit"] = InputKey.Escape, ["Confirm"] = InputKey.Enter },
        };

        private readonly List<GameKeyContext> _categories = new List<GameKeyContext>();

        public void RegisterHotKeyCategory(GameKeyContext category)
        {
            if (category != null && !_categories.Contains(category))
            {
                _categories.Add(category);
            }
        }

        public bool IsHotKeyReleased(string hotKeyId)
        {
            foreach (GameKeyContext category in _categories)
            {
                if (HotKeys.TryGetValue(category.GameKeyCategoryId, out var keys) && keys.TryGetValue(hotKeyId, out InputKey key) && Input.IsKeyReleased(key)) return true;
            }
            return false;
        }

        public bool IsGameKeyDown(int gameKey) => Input.IsGameKeyDown(gameKey);
        public bool IsKeyPressed(InputKey key) => Input.IsKeyPressed(key);
        public bool IsKeyDown(InputKey key) => Input.IsKeyDown(key);
    }
}
