// Stand-in for the game's API: the game's list types, plain lists underneath.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TaleWorlds.Library
{
    public class MBReadOnlyList<T> : List<T>
    {
        public MBReadOnlyList()
        {
        }

        public MBReadOnlyList(IEnumerable<T> collection)
            : base(collection)
        {
        }
    }

    public class MBList<T> : MBReadOnlyList<T>
    {
        public MBList()
        {
        }

        public MBList(IEnumerable<T> collection)
            : base(collection)
        {
        }
    }

    public class MBBindingList<T> : Collection<T>
    {
    }
}
