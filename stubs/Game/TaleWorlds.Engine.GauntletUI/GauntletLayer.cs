// Stand-in for the game's API: a UI layer showing a movie bound to a view model. The movie is read from the
// loaded modules' GUI/Prefabs folders; nothing is drawn (the launcher prints a layer's movie as text).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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

        /// <summary>The loaded modules' folders, where movies are looked for (set by the launcher as it loads them).</summary>
        public static List<string> ModuleFolders { get; } = new List<string>();

        public string Name { get; }
        public string MovieName { get; private set; }
        public XDocument Movie { get; private set; }
        public ViewModel DataSource { get; private set; }

        /// <summary>Loads the movie &lt;movieName&gt;.xml from a loaded module's GUI/Prefabs folder; fails when none has it.</summary>
        public void LoadMovie(string movieName, ViewModel dataSource)
        {
            string file = ModuleFolders.Select(folder => Path.Combine(folder, "GUI", "Prefabs"))
                .Where(Directory.Exists)
                .SelectMany(prefabs => Directory.GetFiles(prefabs, movieName + ".xml", SearchOption.AllDirectories))
                .FirstOrDefault();
            if (file == null) throw new FileNotFoundException("Movie " + movieName + " is not in the loaded modules' GUI/Prefabs folders.", movieName + ".xml");
            Movie = XDocument.Load(file);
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
