// Stand-in for the game's API: the base of siege engines (rams, towers, catapults...).
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.Engine
{
    public class SiegeWeapon : UsableMachine
    {
        /// <summary>The campaign's kind of this engine; each engine names its own.</summary>
        public virtual SiegeEngineType GetSiegeEngineType() => null;
    }
}
