// Stand-in for the game's API: the locations of a settlement (center, lord's hall, ...) and their scenes.
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.CampaignSystem.Settlements.Locations
{
    /// <summary>A location of a settlement, with its scene name per upgrade level.</summary>
    public class Location
    {
        private readonly Dictionary<int, string> _sceneNames = new Dictionary<int, string>();

        public string StringId { get; private set; }

        public string GetSceneName(int upgradeLevel) =>
            _sceneNames.TryGetValue(upgradeLevel, out string name) ? name : _sceneNames.Values.FirstOrDefault() ?? "";
    }

    /// <summary>The locations of a settlement.</summary>
    public class LocationComplex
    {
        private readonly List<Location> _locations = new List<Location>();

        public static LocationComplex Current => Settlement.CurrentSettlement?.LocationComplex;

        public Location GetLocationWithId(string id) => _locations.FirstOrDefault(l => l.StringId == id);

        public string GetScene(string stringId, int upgradeLevel) => GetLocationWithId(stringId)?.GetSceneName(upgradeLevel) ?? "";
    }
}
