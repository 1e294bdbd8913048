// Stand-in for the game's API: party templates (the troops a new party starts with).
using System.Collections.Generic;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Party
{
    /// <summary>A stack of a party template: a troop type with its count range.</summary>
    public struct PartyTemplateStack
    {
        public PartyTemplateStack(CharacterObject character, int minValue, int maxValue)
        {
            Character = character;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public CharacterObject Character;
        public int MinValue;
        public int MaxValue;
    }

    public class PartyTemplateObject : MBObjectBase
    {
        public PartyTemplateObject() { }
        public PartyTemplateObject(string stringId) : base(stringId) { }

        public List<PartyTemplateStack> Stacks { get; } = new List<PartyTemplateStack>();

        /// <summary>The ship hull ids of a naval template; empty for a land one.</summary>
        public List<string> ShipHulls { get; } = new List<string>();
    }
}
