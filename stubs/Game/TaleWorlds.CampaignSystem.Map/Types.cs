// Stand-in for the game's API: the campaign map's points, scene, markers and periodic events.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Map
{
    /// <summary>Something a party can interact with on the map.</summary>
    public interface IInteractablePoint
    {
        bool CanPartyInteract(Party.MobileParty mobileParty, float dt);
        CampaignVec2 GetInteractionPosition(Party.MobileParty interactingParty);
        void OnPartyInteraction(Party.MobileParty engagingParty);
    }

    /// <summary>A settlement or party on the map.</summary>
    public interface IMapPoint
    {
        TextObject Name { get; }
        CampaignVec2 Position { get; }
        IFaction MapFaction { get; }
        bool IsActive { get; }
    }

    /// <summary>The map scene's navigation queries.</summary>
    public interface IMapScene
    {
        PathFaceRecord GetFaceIndex(ref CampaignVec2 position);
        PathFaceRecord GetFaceIndex(CampaignVec2 position);
        TerrainType GetFaceTerrainType(PathFaceRecord face);
        MapPatchData GetMapPatchAtPosition(ref CampaignVec2 position);
        CampaignVec2 GetAccessiblePointNearPosition(ref CampaignVec2 position, float radius);
        CampaignVec2 GetAccessiblePointNearPosition(CampaignVec2 position, float radius);
    }

    public enum TerrainType
    {
        Plain,
    }

    /// <summary>A face of the map's navigation mesh.</summary>
    public struct PathFaceRecord
    {
        public int FaceIndex;
        public int FaceGroupIndex;
        public int FaceIslandIndex;

        public PathFaceRecord(int index, int groupIndex, int islandIndex)
        {
            FaceIndex = index;
            FaceGroupIndex = groupIndex;
            FaceIslandIndex = islandIndex;
        }

        public static PathFaceRecord NullFaceRecord => new PathFaceRecord(-1, -1, -1);
        public bool IsValid() => FaceIndex >= 0;
    }

    /// <summary>The battle scene patch of a map position.</summary>
    public struct MapPatchData
    {
        public int sceneIndex;
        public Vec2 normalizedCoordinates;
    }

    /// <summary>A periodic campaign event; deleting it stops it.</summary>
    public class MBCampaignEvent
    {
        public MBCampaignEvent(float triggerPeriod) { TriggerPeriod = triggerPeriod; }

        public float TriggerPeriod { get; private set; }
        public bool IsDeleted { get; private set; }

        public void DeletePeriodicEvent() { IsDeleted = true; }
    }

    /// <summary>A marker on the map, tracked by its quest id.</summary>
    public class MapMarker
    {
        public MapMarker(Banner banner, TextObject name, Vec3 position, bool isVisibleOnMap, string questId)
        {
            Banner = banner;
            Name = name;
            Position = position;
            IsVisibleOnMap = isVisibleOnMap;
            QuestId = questId;
        }

        public Banner Banner { get; private set; }
        public TextObject Name { get; private set; }
        public Vec3 Position { get; private set; }
        public bool IsVisibleOnMap { get; set; }
        public string QuestId { get; private set; }

        public Vec3 GetPosition() => Position;
    }
}
