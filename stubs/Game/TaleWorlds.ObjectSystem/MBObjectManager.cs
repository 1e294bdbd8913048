// Stand-in for the game's API: the registry of game objects, found again by type and string id.
using System.Collections.Generic;
using TaleWorlds.Library;

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectManager
    {
        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();

        public static MBObjectManager Instance { get; set; } = new MBObjectManager();

        /// <summary>Registers the object; one already registered with the same type and id is replaced.</summary>
        public T RegisterObject<T>(T obj) where T : MBObjectBase
        {
            if (obj == null)
            {
                return null;
            }
            int index = _objects.FindIndex(o => o.GetType() == obj.GetType() && o.StringId == obj.StringId);
            if (index >= 0)
            {
                _objects[index] = obj;
            }
            else
            {
                _objects.Add(obj);
            }
            return obj;
        }

        public T GetObject<T>(string objectName) where T : MBObjectBase
        {
            foreach (MBObjectBase obj in _objects)
            {
                if (obj is T match && obj.StringId == objectName)
                {
                    return match;
                }
            }
            return null;
        }

        public MBReadOnlyList<T> GetObjectTypeList<T>() where T : MBObjectBase
        {
            var list = new MBList<T>();
            foreach (MBObjectBase obj in _objects)
            {
                if (obj is T match)
                {
                    list.Add(match);
                }
            }
            return list;
        }
    }
}
