using BattleLinkCommonSvMp;
using TaleWorlds.Core;
using Xunit;

namespace BannerlordTogether.Tests
{
    public class BattleLinkMessageTests
    {
        [Fact]
        public void PlayerAssignmentRoundTripsThroughItsOwnWriteAndRead()
        {
            var sent = new BLPlayerAssignmentMessage("battle_7", new BattleLinkPlayerAssignment
            {
                Slot = BattleLinkPlayerSlot.Guest,
                RuntimeCharacterId = "bt_runtime_guest",
                PartyId = "party_1",
                BaseCharacterId = "lord_1",
                TeamSide = BattleSideEnum.Defender
            });

            var received = new BLPlayerAssignmentMessage();
            Assert.True(received.Read(sent.Write()));

            var assignment = received.ToAssignment();
            Assert.Equal("battle_7", received.BattleId);
            Assert.Equal(BattleLinkPlayerSlot.Guest, assignment.Slot);
            Assert.Equal("bt_runtime_guest", assignment.RuntimeCharacterId);
            Assert.Equal("party_1", assignment.PartyId);
            Assert.Equal("lord_1", assignment.BaseCharacterId);
            Assert.Equal(BattleSideEnum.Defender, assignment.TeamSide);
        }

        [Fact]
        public void TeamSideOtherThanDefenderReadsBackAsAttacker()
        {
            var sent = new BLInitTeamMessage { BattleId = "b", PlayerSide = BattleSideEnum.None, AttackerName = "A", DefenderName = "D" };
            var received = new BLInitTeamMessage();
            Assert.True(received.Read(sent.Write()));
            Assert.Equal(BattleSideEnum.Attacker, received.PlayerSide);
            Assert.Equal("D", received.DefenderName);
        }
    }
}
