// Stand-in for the game's API: where a battle agent comes from: a plain character with no party.
namespace TaleWorlds.Core
{
    public class BasicBattleAgentOrigin
    {
        public BasicBattleAgentOrigin(BasicCharacterObject troop)
        {
            Troop = troop;
        }

        public BasicCharacterObject Troop { get; }
    }
}
