// Stand-in for the game's API: the game model that sets how a battle begins.
namespace TaleWorlds.MountAndBlade.ComponentInterfaces
{
    public abstract class BattleInitializationModel
    {
        /// <summary>Whether the player's side arranges its troops with the order of battle screen.</summary>
        public virtual bool CanPlayerSideDeployWithOrderOfBattle()
        {
            return false;
        }
    }
}
