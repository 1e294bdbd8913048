// Stand-in for the game's API: a 3D scene: its entities and weather. Nothing is rendered.
using System;
using System.Collections.Generic;
using TaleWorlds.Library;

namespace TaleWorlds.Engine
{
    public class Scene
    {
        private readonly List<GameEntity> _entities = new List<GameEntity>();
        private float _rainDensity;
        private float _snowDensity;

        public float TimeOfDay { get; set; }
        public string AtmosphereName { get; private set; }

        public IEnumerable<GameEntity> FindEntitiesWithTag(string tag)
        {
            foreach (GameEntity entity in _entities)
            {
                if (entity.HasTag(tag))
                {
                    yield return entity;
                }
            }
        }

        public void SetAtmosphereWithName(string name)
        {
            AtmosphereName = name;
        }

        public void SetPhotoAtmosphereViaTod(float timeOfDay, bool withStorm)
        {
            TimeOfDay = timeOfDay;
        }

        /// <summary>The scene holds no terrain: its bounds are empty and its ground is flat at height 0.</summary>
        public void GetBoundingBox(out Vec3 min, out Vec3 max)
        {
            min = Vec3.Zero;
            max = Vec3.Zero;
        }

        public float GetGroundHeightAtPosition(Vec3 position, BodyFlags excludeFlags = BodyFlags.CommonCollisionExcludeFlags) => 0f;
        public float GetTerrainHeight(Vec2 position, bool checkHoles = true) => 0f;

        public float GetRainDensity() => _rainDensity;
        public void SetRainDensity(float density) => _rainDensity = density;
        public float GetSnowDensity() => _snowDensity;
        public void SetSnowDensity(float density) => _snowDensity = density;
    }

    /// <summary>A point of a scene's walkable ground.</summary>
    public struct WorldPosition
    {
        public enum WorldPositionEnforcedCache
        {
            None,
        }

        private readonly Vec3 _position;

        public WorldPosition(Scene scene, UIntPtr navMesh, Vec3 position, bool hasValidZ)
        {
            Scene = scene;
            _position = position;
        }

        public Scene Scene { get; }

        public Vec3 GetGroundVec3() => _position;
        public Vec2 AsVec2 => _position.AsVec2;
    }

    public static class SoundEvent
    {
        public static void PlaySound2D(string soundPath)
        {
        }
    }
}
