// Stand-in for the game's API: the types of TaleWorlds.GauntletUI.Data that the modules use (members still to fill).
namespace TaleWorlds.GauntletUI.Data
{
    public class ConversationManager
    {
    }
}
