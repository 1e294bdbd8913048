// Stand-in for the game's API: the lists of attributes and skills, trackable objects and map markers.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Extensions
{
    /// <summary>The character attributes of the game.</summary>
    public static class Attributes
    {
        /// <summary>The attributes registered with the object manager.</summary>
        public static MBReadOnlyList<CharacterAttribute> All => TaleWorlds.ObjectSystem.MBObjectManager.Instance?.GetObjectTypeList<CharacterAttribute>() ?? new MBReadOnlyList<CharacterAttribute>();
    }

    /// <summary>The skills of the game.</summary>
    public static class Skills
    {
        public static MBReadOnlyList<SkillObject> All => DefaultSkills.All;
    }

    /// <summary>Something the player can track on the map.</summary>
    public interface ITrackableBase
    {
        TextObject GetName();
        Vec3 GetPosition();
    }

    public interface ITrackableCampaignObject : ITrackableBase
    {
        Banner GetBanner();
    }

    /// <summary>The map markers of the campaign.</summary>
    public class MapMarkerManager
    {
        private readonly MBList<MapMarker> _mapMarkers = new MBList<MapMarker>();

        public MBReadOnlyList<MapMarker> MapMarkers => _mapMarkers;

        public MapMarker CreateMapMarker(Banner banner, TextObject name, Vec3 position, bool isVisibleOnMap, string questId)
        {
            var marker = new MapMarker(banner, name, position, isVisibleOnMap, questId);
            _mapMarkers.Add(marker);
            return marker;
        }

        public IEnumerable<MapMarker> GetMapMarkersByQuestId(string questId) => _mapMarkers.Where(m => m.QuestId == questId);

        public void RemoveMapMarker(MapMarker marker)
        {
            _mapMarkers.Remove(marker);
            Campaign.Current?.VisualTrackerManager?.RemoveTrackedObject(marker);
        }
    }
}
