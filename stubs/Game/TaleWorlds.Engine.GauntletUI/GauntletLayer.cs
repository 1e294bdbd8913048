// Stand-in for the game's API: a UI layer showing a movie bound to a view model. Nothing is drawn.
using System.Collections.Generic;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.Engine.GauntletUI
{
    public class GauntletLayer : ScreenLayer
    {
        public GauntletLayer(string name, int localOrder, bool shouldClear = false)
        {
            Name = name;
        }

        public string Name { get; }
        public string MovieName { get; private set; }
        public ViewModel DataSource { get; private set; }

        public void LoadMovie(string movieName, ViewModel dataSource)
        {
            MovieName = movieName;
            DataSource = dataSource;
        }
    }

    public static class HotKeyManager
    {
        private static readonly Dictionary<string, GameKeyContext> Categories = new Dictionary<string, GameKeyContext>();

        public static GameKeyContext GetCategory(string categoryId)
        {
            if (!Categories.TryGetValue(categoryId, out GameKeyContext category))
            {
                category = new GameKeyContext(categoryId);
                Categories[categoryId] = category;
            }
            return category;
        }
    }
}
