// Stand-in for the game's API: the AI behaviors the modules patch (no AI runs in the stand-in).
namespace TaleWorlds.CampaignSystem.CampaignBehaviors.AiBehaviors
{
    /// <summary>How an army's member parties follow their army.</summary>
    public class AiArmyMemberBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { }
    }
}
