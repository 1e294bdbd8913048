// Stand-in for the game's API: the marriage barter between two heroes.
using TaleWorlds.CampaignSystem.Actions;

namespace TaleWorlds.CampaignSystem.BarterSystem.Barterables
{
    public class MarriageBarterable
    {
        public Hero HeroBeingProposedTo { get; private set; }
        public Hero ProposingHero { get; private set; }

        /// <summary>The barter is accepted: the two heroes marry.</summary>
        public void Apply()
        {
            MarriageAction.Apply(HeroBeingProposedTo, ProposingHero);
        }
    }
}
