// Stand-in for the game's API: an object of a mission scene, bound to its entity.
namespace TaleWorlds.Engine
{
    public struct MissionObjectId
    {
        public MissionObjectId(int id, bool createdAtRuntime = false)
        {
            Id = id;
            CreatedAtRuntime = createdAtRuntime;
        }

        public int Id { get; }
        public bool CreatedAtRuntime { get; }
    }

    public class MissionObject
    {
        private GameEntity _gameEntity;

        public MissionObjectId Id { get; set; }

        /// <summary>The entity the object sits on; setting it attaches the object to the entity as a script.</summary>
        public GameEntity GameEntity
        {
            get => _gameEntity;
            set
            {
                _gameEntity = value;
                _gameEntity?.AddScript(this);
            }
        }
    }
}
