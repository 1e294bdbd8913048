// Stand-in for the game's API: the base of every character.
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public enum BattleSideEnum
    {
        None = -1,
        Defender = 0,
        Attacker = 1
    }

    public class BasicCharacterObject : MBObjectBase
    {
        public virtual TextObject Name { get; set; }
        public virtual bool IsHero { get; set; }
        public virtual bool IsPlayerCharacter { get; set; }
        public virtual bool IsInfantry { get; set; }
        public virtual bool IsRanged { get; set; }
        public virtual bool IsMounted { get; set; }
    }
}
