// Stand-in for the game's API: the running game, its type, its object registry and its state stack.
namespace TaleWorlds.Core
{
    public class Game
    {
        /// <summary>The running game; set by the launcher.</summary>
        public static Game Current { get; set; }

        public GameType GameType { get; set; }
        public TaleWorlds.ObjectSystem.MBObjectManager ObjectManager { get; set; } = TaleWorlds.ObjectSystem.MBObjectManager.Instance;
        public GameStateManager GameStateManager { get; set; } = new GameStateManager();
    }

    /// <summary>The kind of game being played (a campaign, a custom battle...).</summary>
    public class GameType
    {
    }

    public static class MBCommon
    {
        public enum GameType
        {
            Single,
            SingleRecord,
        }

        public static GameType CurrentGameType { get; set; }
    }
}
