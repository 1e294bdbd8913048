// Stand-in for the game's API: the sandbox model that sets up how a battle begins.
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade.ComponentInterfaces;

namespace SandBox.GameComponents
{
    public class SandboxBattleInitializationModel : BattleInitializationModel
    {
        /// <summary>The troop classes the player's side can field; the stand-in offers every class.</summary>
        public List<FormationClass> GetAllAvailableTroopTypes()
        {
            var troopTypes = new List<FormationClass>();
            foreach (FormationClass formationClass in System.Enum.GetValues(typeof(FormationClass)))
            {
                if ((int)formationClass >= 0) troopTypes.Add(formationClass);
            }
            return troopTypes;
        }
    }
}
