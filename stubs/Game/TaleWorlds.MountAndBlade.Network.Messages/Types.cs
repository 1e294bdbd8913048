// Stand-in for the game's API: the types of TaleWorlds.MountAndBlade.Network.Messages that the modules use (members still to fill).
namespace TaleWorlds.MountAndBlade.Network.Messages
{
    public interface IGameNetworkHandler
    {
    }

    public class NetworkCommunicator
    {
    }
}
