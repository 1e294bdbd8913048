// Stand-in for the game's API: where a mission agent comes from (a party, whose battle roster counts its
// casualties, or a plain character), focusable objects and walking modes.
using System.Linq;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.AgentOrigins
{
    public enum HumanWalkingMovementMode
    {
        Walk,
        Run,
    }

    /// <summary>Something an agent can focus on in a mission.</summary>
    public interface IFocusable
    {
    }

    /// <summary>The text shown for the focused object.</summary>
    public class FocusableObjectInformation
    {
        public bool IsActive { get; set; }
        public TextObject PrimaryInteractionText { get; set; }
        public TextObject SecondaryInteractionText { get; set; }
    }

    /// <summary>Where a mission agent comes from.</summary>
    public interface IAgentOriginBase
    {
        BasicCharacterObject Troop { get; }

        /// <summary>The party (or other side member) the agent fights for; none by default.</summary>
        object BattleCombatant => null;
    }

    /// <summary>An agent from a party's roster.</summary>
    public class PartyAgentOrigin : IAgentOriginBase
    {
        private readonly PartyBase _party;
        private readonly CharacterObject _troop;
        private readonly int _rank;
        private UniqueTroopDescriptor _descriptor;
        private readonly bool _alwaysWounded;
        private readonly bool _isUnderPlayersCommand;

        public PartyAgentOrigin(PartyBase partyBase, CharacterObject character, int rank = -1, UniqueTroopDescriptor uniqueNo = default,
            bool alwaysWounded = false, bool isUnderPlayersCommand = false)
        {
            _party = partyBase;
            _troop = character;
            _rank = rank;
            _descriptor = uniqueNo;
            _alwaysWounded = alwaysWounded;
            _isUnderPlayersCommand = isUnderPlayersCommand;
        }

        public PartyBase Party => _party;
        public BasicCharacterObject Troop => _troop;
        public UniqueTroopDescriptor UniqueSeed => _descriptor;
        public object BattleCombatant => _party;

        /// <summary>The troop fell in the mission: its party's battle roster counts it.</summary>
        public void SetKilled() => BattleParty?.OnTroopKilled(_descriptor);
        public void SetWounded() => BattleParty?.OnTroopWounded(_descriptor);
        public void SetRouted() => BattleParty?.OnTroopRouted(_descriptor);

        private MapEventParty BattleParty => _party?.MapEventSide?.Parties.FirstOrDefault(p => p.Party == _party);
    }

    /// <summary>An agent made from a character only.</summary>
    public class SimpleAgentOrigin : IAgentOriginBase
    {
        private readonly BasicCharacterObject _troop;

        public SimpleAgentOrigin(BasicCharacterObject character, int rank = -1, Banner banner = null, UniqueTroopDescriptor descriptor = default)
        {
            _troop = character;
            UniqueSeed = descriptor;
        }

        public BasicCharacterObject Troop => _troop;
        public UniqueTroopDescriptor UniqueSeed { get; private set; }
        public object BattleCombatant => null;
    }
}
