using TaleWorlds.CampaignSystem;

namespace BannerlordTogether
{
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
    }
}
