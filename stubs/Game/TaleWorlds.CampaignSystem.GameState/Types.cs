// Stand-in for the game's API: the campaign's game states (map, party screen, inventory screen) and agent flags.
using System;
using Helpers;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;

namespace TaleWorlds.CampaignSystem.GameState
{
    [Flags]
    public enum AgentFlag : uint
    {
        None = 0,
        CanAttack = 256,
    }

    public static class AgentFlagExtensions
    {
        public static bool HasAnyFlag(this AgentFlag flags, AgentFlag flag) => (flags & flag) != 0;
    }

    /// <summary>The campaign map state: its menu mode and map conversation.</summary>
    public class MapState : TaleWorlds.Core.GameState
    {
        public bool AtMenu => Campaign.Current?.CurrentMenuContext != null;
        public bool MapConversationActive => Campaign.Current?.ConversationManager?.IsConversationInProgress ?? false;

        public void ExitMenuMode()
        {
            if (Campaign.Current != null) Campaign.Current.CurrentMenuContext = null;
        }

        /// <summary>The player left his army: the map menu closes.</summary>
        public void OnLeaveArmy() { ExitMenuMode(); }

        public void OnMapConversationOver()
        {
            Campaign.Current?.ConversationManager?.EndConversation();
        }
    }

    /// <summary>The party screen's rosters (left: the other side, right: the player's party) and the
    /// transfers made on it.</summary>
    public class PartyScreenLogic
    {
        public enum PartyRosterSide : byte
        {
            None = 99,
            Left = 0,
        }

        public enum TroopType
        {
            Member,
            Prisoner,
            None,
        }

        /// <summary>A transfer order of the party screen.</summary>
        public class PartyCommand
        {
            public PartyRosterSide RosterSide { get; private set; }
            public TroopType Type { get; private set; }
            public CharacterObject Character { get; private set; }
            public int TotalNumber { get; private set; }
            public int WoundedNumber { get; private set; }
            public int Index { get; private set; }

            public void FillForTransferTroop(PartyRosterSide fromSide, TroopType type, CharacterObject character, int totalNumber, int woundedNumber, int targetIndex)
            {
                RosterSide = fromSide;
                Type = type;
                Character = character;
                TotalNumber = totalNumber;
                WoundedNumber = woundedNumber;
                Index = targetIndex;
            }
        }

        public PartyScreenLogic(PartyBase leftOwnerParty, TroopRoster leftMemberRoster, TroopRoster leftPrisonerRoster,
            PartyBase rightOwnerParty, TroopRoster rightMemberRoster, TroopRoster rightPrisonerRoster)
        {
            LeftOwnerParty = leftOwnerParty;
            RightOwnerParty = rightOwnerParty;
            MemberRosters = new[] { leftMemberRoster ?? new TroopRoster(), rightMemberRoster ?? new TroopRoster() };
            PrisonerRosters = new[] { leftPrisonerRoster ?? new TroopRoster(), rightPrisonerRoster ?? new TroopRoster() };
        }

        public PartyBase LeftOwnerParty { get; private set; }
        public PartyBase RightOwnerParty { get; private set; }
        public TroopRoster[] MemberRosters { get; private set; }
        public TroopRoster[] PrisonerRosters { get; private set; }

        private TroopRoster[] RostersOf(TroopType type) => type == TroopType.Prisoner ? PrisonerRosters : MemberRosters;

        /// <summary>A transfer is valid when the source side holds that many of the troop.</summary>
        public bool ValidateCommand(PartyCommand command)
        {
            if (command == null || command.Character == null || command.Type == TroopType.None || command.RosterSide == PartyRosterSide.None) return false;
            TroopRoster from = RostersOf(command.Type)[(int)command.RosterSide];
            return command.TotalNumber > 0 && from.GetTroopCount(command.Character) >= command.TotalNumber;
        }

        /// <summary>Moves the troops from the command's side to the other side.</summary>
        public void AddCommand(PartyCommand command)
        {
            if (!ValidateCommand(command)) return;
            TroopRoster[] rosters = RostersOf(command.Type);
            int from = (int)command.RosterSide;
            int to = 1 - from;
            rosters[from].AddToCounts(command.Character, -command.TotalNumber, false, -command.WoundedNumber);
            rosters[to].AddToCounts(command.Character, command.TotalNumber, false, command.WoundedNumber);
        }
    }

    /// <summary>The party screen state.</summary>
    public class PartyState : TaleWorlds.Core.GameState
    {
        public PartyScreenLogic PartyScreenLogic { get; set; }
        public PartyScreenHelper.PartyScreenMode PartyScreenMode { get; set; }
    }

    /// <summary>The inventory screen state.</summary>
    public class InventoryState : TaleWorlds.Core.GameState
    {
        public InventoryLogic InventoryLogic { get; set; }
    }
}
