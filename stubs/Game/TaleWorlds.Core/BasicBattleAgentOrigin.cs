// Stand-in for the game's API: where a battle agent comes from: a plain character with no party.
using TaleWorlds.CampaignSystem.AgentOrigins;

namespace TaleWorlds.Core
{
    public class BasicBattleAgentOrigin : IAgentOriginBase
    {
        public BasicBattleAgentOrigin(BasicCharacterObject troop)
        {
            Troop = troop;
        }

        public BasicCharacterObject Troop { get; }

        public UniqueTroopDescriptor UniqueSeed { get; set; }
    }
}
