// Stand-in for the game's API: an agent's rendered body and the weapon data handed to it. Nothing is rendered.
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.Engine;

namespace TaleWorlds.ObjectSystem
{
    public struct WeaponData
    {
        public static readonly WeaponData InvalidWeaponData = default(WeaponData);

        public void DeinitializeManagedPointers()
        {
        }
    }

    public struct WeaponStatsData
    {
    }

    public class MBAgentVisuals
    {
        public bool IsValid() => true;

        public void AddWeaponToAgentEntity(int slotIndex, ref WeaponData agentEntityData, WeaponStatsData[] weaponStatsData, ref WeaponData agentEntityAmmoData, WeaponStatsData[] ammoWeaponStatsData, GameEntity cachedEntity)
        {
        }

        public void SetWieldedWeaponIndices(int slotIndexRightHand, int slotIndexLeftHand)
        {
        }

        public void LazyUpdateAgentRendererData()
        {
        }

        public void SetVisible(bool value)
        {
        }

        public void SetAgentLodZeroOrMax(bool makeZero)
        {
        }

        public void SetContourColor(uint? color, bool alwaysVisible = true)
        {
        }

        public HumanWalkingMovementMode GetMovementMode() => HumanWalkingMovementMode.Walk;
    }
}
