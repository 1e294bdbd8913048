// Stand-in for the game's API: keyboard input. No key is ever down: there is no keyboard.
namespace TaleWorlds.InputSystem
{
    public enum InputKey
    {
        Invalid = -1,
        D1, D2, D3,
        A, B, C, E, F, G, H, I, J, K, L, M, N, O, P, R, T, U, V, W, X, Y, Z,
        Enter, Space,
        LeftControl, RightControl, LeftShift, RightShift,
        ControllerRLeft,
    }

    public class Key
    {
    }

    public static class Input
    {
        public static bool IsKeyPressed(InputKey key) => false;
        public static bool IsKeyDown(InputKey key) => false;
        public static bool IsGameKeyDown(int gameKey) => false;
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

    /// <summary>The input a layer or view reads.</summary>
    public class InputContext
    {
        private readonly System.Collections.Generic.List<GameKeyContext> _categories = new System.Collections.Generic.List<GameKeyContext>();

        public void RegisterHotKeyCategory(GameKeyContext category)
        {
            if (category != null && !_categories.Contains(category))
            {
                _categories.Add(category);
            }
        }

        public bool IsHotKeyReleased(string hotKeyId) => false;
        public bool IsGameKeyDown(int gameKey) => false;
        public bool IsKeyPressed(InputKey key) => false;
        public bool IsKeyDown(InputKey key) => false;
    }
}
