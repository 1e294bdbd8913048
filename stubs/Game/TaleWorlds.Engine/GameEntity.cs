// Stand-in for the game's API: an object placed in a scene, with its frame and the scripts it carries.
using System.Collections.Generic;
using TaleWorlds.Library;

namespace TaleWorlds.Engine
{
    public class GameEntity
    {
        private readonly List<object> _scripts = new List<object>();
        private readonly List<string> _tags = new List<string>();
        private MatrixFrame _frame = MatrixFrame.Identity;

        public string Name { get; set; }
        public bool IsValid => true;

        /// <summary>The topmost entity of the hierarchy; entities here stand alone.</summary>
        public GameEntity Root => this;
        public Vec3 GlobalPosition => _frame.origin;

        public string GetGuid() => Name;

        public MatrixFrame GetFrame() => _frame;

        public void SetFrame(ref MatrixFrame frame, bool isTeleportation = true)
        {
            _frame = frame;
        }

        public MatrixFrame GetGlobalFrame() => _frame;

        public void SetGlobalFrame(MatrixFrame frame)
        {
            _frame = frame;
        }

        public void SetGlobalFrame(ref MatrixFrame frame, bool isTeleportation = true)
        {
            _frame = frame;
        }

        public bool HasTag(string tag) => _tags.Contains(tag);

        /// <summary>Attaches a script (a mission object) to the entity.</summary>
        public void AddScript(object script)
        {
            if (script != null && !_scripts.Contains(script))
            {
                _scripts.Add(script);
            }
        }

        public T GetFirstScriptOfType<T>() where T : class
        {
            foreach (object script in _scripts)
            {
                if (script is T match)
                {
                    return match;
                }
            }
            return null;
        }

        public List<T> CollectScriptComponentsIncludingChildrenRecursive<T>() where T : class
        {
            var result = new List<T>();
            foreach (object script in _scripts)
            {
                if (script is T match)
                {
                    result.Add(match);
                }
            }
            return result;
        }

        public List<T> CollectScriptComponentsWithTagIncludingChildrenRecursive<T>(string tag) where T : class
        {
            return HasTag(tag) ? CollectScriptComponentsIncludingChildrenRecursive<T>() : new List<T>();
        }
    }

    public struct WeakGameEntity
    {
        public static readonly WeakGameEntity Invalid = default(WeakGameEntity);
    }

    public enum BodyFlags
    {
        CommonCollisionExcludeFlags,
    }
}
