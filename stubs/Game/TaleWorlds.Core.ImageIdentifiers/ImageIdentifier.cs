// Stand-in for the game's API: what an image in a UI element shows.
namespace TaleWorlds.Core.ImageIdentifiers
{
    public class ImageIdentifier
    {
    }
}
