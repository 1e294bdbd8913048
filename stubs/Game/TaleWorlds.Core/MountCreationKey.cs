// Stand-in for the game's API: the key that picks a mount's look when a mounted agent is built.
using System.Globalization;

namespace TaleWorlds.Core
{
    public class MountCreationKey
    {
        public static string GetRandomMountKeyString(ItemObject mountItem, int randomSeed)
        {
            return randomSeed.ToString(CultureInfo.InvariantCulture);
        }
    }
}
