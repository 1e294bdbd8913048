// Stand-in for the game's API: the locations of a settlement (center, lord's hall, ...) and their scenes.
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.CampaignSystem.Settlements.Locations
{
    /// <summary>A location of a settlement, with its scene name per upgrade level.</summary>
    public class Location
    {
        private readonly Dictionary<int, string> _sceneNames = new Dictionary<int, string>();

        internal Location(string stringId, string sceneName)
        {
            StringId = stringId;
            _sceneNames[0] = sceneName;
        }

        public string StringId { get; private set; }

        public string GetSceneName(int upgradeLevel) =>
            _sceneNames.TryGetValue(upgradeLevel, out string name) ? name : _sceneNames.Values.FirstOrDefault() ?? "";
    }

    /// <summary>The locations of a settlement, by its kind: a town's center, tavern, lord's hall, arena and
    /// prison, a castle's center, lord's hall and prison, a village's center, a hideout's center. Each has
    /// one scene, named after the settlement and the location.</summary>
    public class LocationComplex
    {
        private readonly List<Location> _locations = new List<Location>();
        private readonly Settlement _settlement;

        internal LocationComplex(Settlement settlement) { _settlement = settlement; }

        public static LocationComplex Current => Settlement.CurrentSettlement?.LocationComplex;

        public Location GetLocationWithId(string id)
        {
            if (_locations.Count == 0 && _settlement != null)
            {
                string[] ids = _settlement.IsTown ? new[] { "center", "tavern", "lordshall", "arena", "prison" }
                    : _settlement.IsCastle ? new[] { "center", "lordshall", "prison" }
                    : _settlement.IsVillage ? new[] { "village_center" }
                    : _settlement.IsHideout ? new[] { "hideout_center" } : new string[0];
                _locations.AddRange(ids.Select(locationId => new Location(locationId, _settlement.StringId + "_" + locationId)));
            }
            return _locations.FirstOrDefault(l => l.StringId == id);
        }

        public string GetScene(string stringId, int upgradeLevel) => GetLocationWithId(stringId)?.GetSceneName(upgradeLevel) ?? "";
    }
}
