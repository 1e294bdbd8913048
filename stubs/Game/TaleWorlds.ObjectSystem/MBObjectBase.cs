// Stand-in for the game's API: the base of every game object registered by its string id.
namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public MBObjectBase()
        {
        }

        public MBObjectBase(string stringId)
        {
            StringId = stringId;
        }

        public string StringId { get; set; }
    }
}
