// Stand-in for the game's API: a party's visual on the campaign map.
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace SandBox.View.Map.Visuals
{
    public class MobilePartyVisual
    {
        public MobilePartyVisual(PartyBase partyBase)
        {
            PartyBase = partyBase;
        }

        public PartyBase PartyBase { get; }
        public GameEntity StrategicEntity { get; set; }
        public Vec3 VisualPosition { get; set; }

        public Vec3 GetVisualPosition() => VisualPosition;
    }
}
