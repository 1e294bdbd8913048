// Stand-in for the game's API: the diplomatic barters between clans (no AI barter runs in the stand-in).
namespace TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors
{
    public class DiplomaticBartersBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }

        private void DailyTickClan(Clan clan) { }
    }
}
